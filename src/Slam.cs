using UnityEngine;

namespace FennoVio
{
    // A slam in three phases, never a single frame: LUNGE (the body drives
    // forward and up, off the ground), then SLAM (it brings its whole weight
    // DOWN toward the ground), then LANDING (impact effects, then a short
    // settle before the slam is cleaned up).
    internal class Slam : MonoBehaviour
    {
        private UnitRef who;
        private Vector3 dir;
        private float age;
        private float size;
        private float weight;   // 1 = whole body slams; lower weights blend the drive in more softly
        private float puffT;
        private bool landed;

        /// Launch a slam. Cheap to call repeatedly — each slam is its own GameObject.
        public static void Launch(UnitRef who, Vector3 dir, float size, float weight)
        {
            if (who == null || who.unit == null || who.rigs == null) return;
            dir.y = 0f;
            dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.forward;
            GameObject go = new GameObject("TAE_Slam");
            Slam s = go.AddComponent<Slam>();
            s.who = who;
            s.dir = dir;
            s.size = Mathf.Clamp(size, 0.6f, 4f);
            s.weight = Mathf.Clamp01(weight);
            // The body is toppled for the whole flight; 2 s covers the lunge and most of the
            // 3-second fall window.
            TabsBody.Topple(who, 2f);
            Sfx.Play(Sfx.Dash, who.Center, 0.9f, 0.6f);
        }

        /// Blend every free rig's velocity toward `want`.
        private void Drive(Vector3 want, float blend)
        {
            for (int i = 0; i < who.rigs.Length; i++)
            {
                Rigidbody r = who.rigs[i];
                if (r == null || r.isKinematic) continue;
                r.velocity = Vector3.Lerp(r.velocity, want, blend);
            }
        }

        private void FixedUpdate()
        {
            if (who == null || who.unit == null || who.rigs == null) { Destroy(gameObject); return; }
            age += Time.fixedDeltaTime;
            if (landed)
            {
                // Let the landing settle briefly before cleaning up.
                if (age > 0.5f) Destroy(gameObject);
                return;
            }
            // The blend runs from 0.195 at weight 0 to 0.65 at weight 1 each physics step.
            float blend = 0.65f * Mathf.Lerp(0.3f, 1f, weight);
            if (age < 0.18f)
            {
                // Lunge: forward and up, off the ground.
                Drive(dir * (30f * size) + Vector3.up * (10f * size), blend);
                return;
            }
            // Slam: forward and hard down until the ground is close.
            Drive(dir * (20f * size) + Vector3.down * (30f * size), blend);
            // This fires only with ground probed within 1.1 × size and the centre less than 0.75 ×
            // size above it.
            if (Fx.TryGround(who.Center, 1.1f * size, out Vector3 g, out Vector3 n)
                && who.Center.y - g.y < 0.75f * size && g.y <= who.Center.y + 0.2f * size)
            {
                Land(g, n);
                return;
            }
            // With no landing within 3 s, the slam is removed without any impact effects.
            if (age > 3f) Destroy(gameObject);
        }

        private void Update()
        {
            if (landed || who == null || who.unit == null) return;
            puffT += Time.deltaTime;
            if (puffT < 0.04f) return;
            puffT = 0f;
            Fx3D.DustPuff(who.Center, 0.5f * size);
        }

        private void Land(Vector3 g, Vector3 n)
        {
            landed = true;
            // Resetting age makes the 0.5 s settle count from the moment of impact.
            age = 0f;
            TabsBody.Topple(who, 1.6f);
            for (int i = 0; i < who.rigs.Length; i++)
            {
                Rigidbody r = who.rigs[i];
                if (r == null || r.isKinematic) continue;
                // This sets velocity outright instead of blending, so the downward drive is
                // dropped in a single step into a small forward rebound.
                r.velocity = dir * (5f * size) + Vector3.up * (2.5f * size);
            }
            VfxKit.Impact(g, dir * (20f * size) + Vector3.up * (-24f * size), 1.1f * size, GroundHit.Crash);
            Fx.Blast(g, 6f * size, 9f);
            ScreenFx.Shake(1.1f, 0.35f);
            ScreenFx.Hitstop(0.07f, 0.08f);
            Sfx.Play(Sfx.FireBurst, g, 0.9f, 0.55f);
            Sfx.Play(Sfx.Thump, g, 1f, 0.7f);
            Sfx.GroundHit(g, 1f);
        }
    }
}
