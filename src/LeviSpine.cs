using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    /// <summary>
    /// Levi's flung dorsal spine. It flies under gravity, hurts the first small unit it
    /// meets (a giant only throws sparks, and drops if it bleeds), and when it reaches the
    /// ground it sticks there for a moment, fading out, before it is gone.
    /// </summary>
    internal sealed class LeviSpine : MonoBehaviour
    {
        /// <summary>
        /// The spine only hurts through owner; with owner null it still flies, sparks and lodges,
        /// but deals no damage.
        /// </summary>
        private IKaiju owner;
        private UnitRef by;
        private Vector3 p, v;
        private float life, s;

        /// <summary>
        /// The spine drives itself from Update once added, and lives at most 0.9 s in flight; s
        /// scales every length, width and hit radius.
        /// </summary>
        internal static void Fire(IKaiju owner, UnitRef by, Vector3 at, Vector3 vel, float s)
        {
            var g = new GameObject("TAE_Spine");
            var S = g.AddComponent<LeviSpine>();
            S.owner = owner; S.by = by; S.p = at; S.v = vel; S.life = 0.9f; S.s = s;
        }

        private float stuck;

        private void Update()
        {
            float dt = Time.deltaTime;
            // While lodged, p and v are frozen and only the fading line is drawn; the alpha is
            // clamped stuck, so it stays opaque until the last second of the 1.2 s hold.
            if (stuck > 0f)
            {
                stuck -= dt;
                Glyphs.Line(p, p - v.normalized * (1.1f * s), 0.14f * s,
                    Pal.A(new Color(0.85f, 0.8f, 0.65f), Mathf.Clamp01(stuck)), 0.0f, false);
                if (stuck <= 0f) Destroy(gameObject);
                return;
            }

            life -= dt;
            if (life <= 0f) { Destroy(gameObject); return; }

            // Gravity of 9 units/s² goes into v before the step, so the drawn streak already
            // bends.
            v += Vector3.down * (9f * dt);
            Vector3 next = p + v * dt;

            Glyphs.Line(p - v.normalized * (1.2f * s), next, 0.16f * s,
                Pal.A(new Color(1f, 0.95f, 0.8f), 0.95f), 0.0f, true);
            Glyphs.Line(p - v * 0.06f, next, 0.05f * s, Pal.A(Color.white, 0.6f), 0.05f, true);

            // Only the first unit found counts; any hit ends the spine, so it never pierces.
            List<UnitRef> hit = Ultimate.Around(by, next, 0.8f * s);
            if (hit.Count > 0)
            {
                var t = hit[0];
                Fx.Star(next, 1.2f * s, Color.white, 0.08f);
                if (t.Giant)
                {
                    // a giant only takes the glancing hit - drops if it bleeds, sparks either way
                    if (KaijuOps.Bleeds(t)) Fx3D.Drops(next, -v.normalized, 3, 4f, 0.08f);
                    Fx3D.Sparks(next, -v.normalized, 3, 6f, Color.white, new Color(1f, 0.9f, 0.6f), 0.04f);
                }
                else if (owner != null) owner.Hurt(t, 380f, v.normalized * 14f + Vector3.up * 5f);
                Destroy(gameObject);
                return;
            }

            // The ground is sampled 3 units above the predicted point, and touching within 0.1 of
            // it counts as landing.
            Vector3 ground = Fx.Ground(next + Vector3.up * 3f);
            if (next.y <= ground.y + 0.1f)
            {
                // v is kept, so the lodged line keeps the angle it arrived at.
                p = ground + Vector3.up * 0.2f;
                stuck = 1.2f;
                Fx3D.DustPuff(ground + Vector3.up * 0.2f, 0.6f * s);
                return;
            }
            p = next;
        }
    }
}
