using UnityEngine;

namespace FennoVio
{
    // A unit that launches at speed along the ground and SKIDS to a stop under
    // friction. The upper half outruns the lower half, and the lower half gets
    // a bigger hop, so the doll tips into the slide.
    //
    // When `topple`, the body TUMBLES like a thrown one. Otherwise it is braced
    // and slides with its feet under it.
    internal class Skid : MonoBehaviour
    {
        private UnitRef who;
        private Vector3 dir;
        private float age;
        private float life;
        private float speed;
        private float size;
        private float weight;
        private float puffT;
        private float pebbleT;
        private bool upright;   // braced, not tumbled: keep feet under, no dive

        /// speed: launch speed in units/SECOND at full weight; lighter units get
        /// a fraction of it. Only the horizontal motion is driven, so gravity
        /// still acts on the body.
        public static void Launch(UnitRef who, Vector3 dir, float speed, float seconds,
                                  float size, float weight, bool topple = true)
        {
            if (who == null || who.unit == null || who.rigs == null) return;
            dir.y = 0f;
            // A zero or purely vertical direction falls back to world forward.
            dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.forward;
            GameObject go = new GameObject("TAE_Skid");
            Skid s = go.AddComponent<Skid>();
            s.who = who;
            s.dir = dir;
            s.speed = speed;
            // The floor keeps age / life well away from a division by near zero.
            s.life = Mathf.Max(0.2f, seconds);
            s.size = Mathf.Clamp(size, 0.6f, 4f);
            s.weight = Mathf.Clamp01(weight);
            s.upright = !topple;
            // The pose is held longer than the slide itself, so it still applies while the body
            // comes to rest.
            if (topple) TabsBody.Topple(who, s.life + 0.8f);
            else TabsBody.Brace(who, s.life + 0.3f);
            // Split the launch: the parts above the hip move forward faster,
            // the parts below get more lift, so the doll tips into the slide.
            float hipY = who.hip != null ? who.hip.worldCenterOfMass.y : who.Center.y;
            for (int i = 0; i < who.rigs.Length; i++)
            {
                Rigidbody r = who.rigs[i];
                if (r == null || r.isKinematic) continue;
                // Parts whose mass centre sits above the hip count as the upper half.
                bool trail = r.worldCenterOfMass.y > hipY;
                if (!topple)
                {
                    // Braced: keep the doll's own vertical motion and add only
                    // the forward sweep.
                    Vector3 vel = r.velocity;
                    r.velocity = new Vector3(0f, vel.y, 0f)
                               + dir * speed * Mathf.Lerp(0.3f, 1f, s.weight);
                }
                else
                {
                    // Example: speed 20 at full weight gives the upper half 23 forward and 1.5 up,
                    // the lower half 14 forward and 3.5 up; at weight 0 the forward part drops to
                    // 30%.
                    r.velocity = dir * (speed * (trail ? 1.15f : 0.7f)) * Mathf.Lerp(0.3f, 1f, s.weight)
                               + Vector3.up * (trail ? 1.5f : 3.5f);
                }
            }
            Sfx.Play(Sfx.Dash, who.Center, 0.8f, 0.7f);
        }

        private void FixedUpdate()
        {
            if (who == null || who.unit == null || who.rigs == null) { Destroy(gameObject); return; }
            age += Time.fixedDeltaTime;
            if (age >= life) { Destroy(gameObject); return; }
            // Friction: the forward speed bleeds off on an ease curve and DIES at
            // the end of `life` — the slide stops where it's planted.
            float t = age / life;
            // Example: halfway through, 0.5^1.3 ≈ 0.41, so the target is about 41% of speed; it
            // reaches 0 at the end of life.
            float want = speed * Mathf.Pow(1f - t, 1.3f);
            // Each physics step closes between 15% (weight 0) and 50% (weight 1) of the gap to the
            // target.
            float blend = 0.5f * Mathf.Lerp(0.3f, 1f, weight);
            for (int i = 0; i < who.rigs.Length; i++)
            {
                Rigidbody r = who.rigs[i];
                if (r == null || r.isKinematic) continue;
                Vector3 v = r.velocity;
                Vector3 want3 = dir * want;
                // A tumbling slide is driven DOWN into the ground once it has
                // started; a braced slide keeps its own vertical velocity.
                want3.y = upright || age < 0.12f ? v.y : Mathf.Min(v.y, -2f * size);
                r.velocity = Vector3.Lerp(v, want3, blend);
            }
        }

        private void Update()
        {
            if (who == null || who.unit == null) return;
            float dt = Time.deltaTime;
            float frac = Mathf.Clamp01(age / life);
            puffT += dt;
            pebbleT += dt;
            if (puffT < 0.07f && pebbleT < 0.1f) return;
            // Nothing is emitted while the body is higher than 1.45 × size above ground; the
            // timers keep running.
            if (!Fx.TryGround(who.Center, 1.45f * size, out Vector3 g, out _)) return;
            if (puffT >= 0.07f)
            {
                puffT = 0f;
                // Dust stepping along the path, fading as the doll bleeds speed.
                VfxKit.Impact(g + Vector3.up * 0.2f, dir * (speed * Mathf.Pow(1f - frac, 1.3f)),
                              (0.5f + 0.4f * (1f - frac)) * size, GroundHit.Plough);
            }
            // The spray stops for the last 20% of the slide.
            if (pebbleT >= 0.1f && frac < 0.8f)
            {
                pebbleT = 0f;
                // Sand spray up-and-back off the drag — the slide's wake.
                Fx3D.Pebbles(g + Vector3.up * 0.1f, Vector3.up - dir, 3, 5f, size);
            }
        }
    }
}
