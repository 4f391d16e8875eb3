using UnityEngine;

namespace FennoVio
{
    /// <summary>
    /// Easing curves for Gigan's moves. Each takes a phase progress t (clamped to 0..1) and gives
    /// 0 at the start and 1 at the end; OutB overshoots a little before it settles.
    /// </summary>
    internal static class Ease
    {
        /// <summary>Starts slow and speeds up: t squared.</summary>
        internal static float In(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t;
        }

        /// <summary>Starts fast and settles: one minus (1 - t) squared.</summary>
        internal static float Out(float t)
        {
            t = 1f - Mathf.Clamp01(t);
            return 1f - t * t;
        }

        /// <summary>Slow at both ends: the smoothstep 3t² - 2t³.</summary>
        internal static float InOut(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        /// <summary>Out with a back swing: passes 1 by about 10% near t = 0.6, then settles.</summary>
        internal static float OutB(float t)
        {
            const float c1 = 1.70158f, c3 = c1 + 1f;
            float s = Mathf.Clamp01(t) - 1f;
            return 1f + c3 * s * s * s + c1 * s * s;
        }

        /// <summary>A bump: 0 at both ends and 1 in the middle, along a half sine.</summary>
        internal static float Bump(float t)
        {
            return Mathf.Sin(Mathf.Clamp01(t) * Mathf.PI);
        }

        /// <summary>A curve through four values along t, shaped like a cubic Bézier: it starts
        /// at a, is pulled toward b and c, and ends at d.</summary>
        internal static float Arc(float t, float a, float b, float c, float d)
        {
            t = Mathf.Clamp01(t);
            float u = 1f - t;
            return u * u * u * a + 3f * u * u * t * b + 3f * u * t * t * c + t * t * t * d;
        }
    }
}
