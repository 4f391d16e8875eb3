using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    // Impact detector for units THROWN THROUGH THE AIR (kicks, shockwaves, etc.).
    //
    // First it waits for the body to get clearly airborne or start climbing.
    // Then it catches the landing: the torso back within a doll's height of
    // the ground and no longer rising. The impact is rendered there.
    internal class Crater : MonoBehaviour
    {
        // unit id -> detector. Per-id dedup: at most one detector, and only while
        // that unit is actively launched.
        private static readonly Dictionary<int, Crater> live = new Dictionary<int, Crater>();

        private UnitRef who;
        private float size;
        private float age;   // since tracking began
        private bool up;     // phase: true once the body has gone airborne

        /// <summary>Start watching this unit's next fall. No-op if one is already running for it.</summary>
        public static void Track(UnitRef who, float size = 1f)
        {
            if (who == null || who.unit == null || who.rigs == null) return;
            // A destroyed Unity object compares equal to null, so a stale entry left by a finished
            // detector falls through and a new one replaces it.
            if (live.TryGetValue(who.id, out Crater c) && c != null)
            {
                // Re-kick while still flying: extend the window rather than stacking.
                c.age = 0f; c.up = false;
                return;
            }
            GameObject go = new GameObject("TAE_Crater");
            c = go.AddComponent<Crater>();
            c.who = who;
            // Every threshold below scales with this size, so it is bounded to keep them in range.
            c.size = Mathf.Clamp(size, 0.6f, 4f);
            live[who.id] = c;
        }

        private void OnDestroy()
        {
            if (who == null) return;
            // Destroy is deferred, so a replacement may already own this id by now; only clear the
            // entry if it still points here.
            if (live.TryGetValue(who.id, out Crater c) && c == this) live.Remove(who.id);
        }

        private void Update()
        {
            if (who == null || who.unit == null) { Destroy(gameObject); return; }
            age += Time.deltaTime;
            // Give up on a flight that never lands.
            if (age > 5f) { Destroy(gameObject); return; }
            Rigidbody r = who.main != null ? who.main : who.torso;
            if (r == null) { Destroy(gameObject); return; }

            Vector3 c = who.Center;
            // No ground within 60 units below means skip the frame; age keeps running, so the
            // 5-second limit still ends it.
            if (!Fx.TryGround(c, 60f, out Vector3 g, out Vector3 n)) return;
            float agl = c.y - g.y;
            Vector3 v = r.velocity;

            if (!up)
            {
                // Waiting for the body to be tossed off the ground:
                // clearly airborne, or climbing.
                if (agl > 1.7f * size || (age > 0.1f && v.y > 5f)) up = true;
                else if (age > 0.7f) Destroy(gameObject);   // never flew; don't linger
                return;
            }

            // Ignore the first frames after tracking begins.
            if (age < 0.25f) return;
            // The catch to end it: within a doll's height of the terrain and
            // no longer rising.
            if (agl >= -0.2f * size && agl < 0.95f * size && v.y <= 0.5f) Land(g, n, v);
        }

        private void Land(Vector3 g, Vector3 n, Vector3 v)
        {
            // At speed 14 the factor is 1 × size; at 7 it clamps up to 0.7, and at 28 it clamps
            // down to 1.6.
            float spd = Mathf.Clamp(v.magnitude / 14f, 0.7f, 1.6f) * size;
            // Grazing slope = plough furrows; anything steeper = an impact crater.
            Vector3 flat = new Vector3(v.x, 0f, v.z);
            // Example: v = (10, -8, 0) gives 10 > 9.6, so it ploughs; at v.y = -9 it craters.
            VfxKit.Impact(g, v, 0.8f * size,
                flat.magnitude > Mathf.Abs(v.y) * 1.2f ? GroundHit.Plough : GroundHit.Fall);
            Fx.Blast(g, 3.5f * spd, 6f);
            ScreenFx.Shake(0.5f, 0.2f);
            Sfx.Play(Sfx.Thump, g, 0.9f, 0.7f);
            Sfx.GroundHit(g, 1f);
            Destroy(gameObject);
        }
    }
}
