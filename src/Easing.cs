using UnityEngine;

namespace FennoVio
{
    /// <summary>
    /// Easing curves over a phase: each maps 0..1 onto 0..1, starting at 0 and ending at 1.
    /// </summary>
    internal static class Easing
    {
        /// <summary>Slow at both ends, fastest in the middle, along a half cosine.</summary>
        internal static float InOutSine(float t)
        {
            t = Mathf.Clamp01(t);
            return 0.5f - 0.5f * Mathf.Cos(t * Mathf.PI);
        }

        /// <summary>Starts slow and speeds up: t cubed.</summary>
        internal static float InCubic(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * t;
        }

        /// <summary>Starts fast and settles: one minus (1 - t) cubed.</summary>
        internal static float OutCubic(float t)
        {
            t = 1f - Mathf.Clamp01(t);
            return 1f - t * t * t;
        }
    }
}
