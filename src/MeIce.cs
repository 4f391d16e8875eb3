/*
 * Spawns frost shards as child objects of one temporary GameObject and animates them until they
 * burst. Encase builds a shell that follows a live unit and lets its extension handle the actual
 * freeze, while Spikes plants a fixed cluster at a spot where a unit died. Both go through Make
 * and Add, which fill three parallel per-shard lists that Update reads every frame to grow, tint
 * and glint the shards. Shatter runs when the timer expires or the followed unit dies or is
 * destroyed. It draws the burst effects and destroys the object.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    /// <summary>
    /// Ice that freezes a unit in place and scatters on kill, as jagged crystal shards
    /// rather than boxes. Purely visual: the hold itself comes from the host's Encased().
    /// </summary>
    internal class MeIce : MonoBehaviour
    {
        /// <summary>
        /// One mesh shared by every shard of every instance. It is built lazily on first use and
        /// then reused.
        /// </summary>
        private static Mesh crystal;
        private readonly List<Transform> shards = new List<Transform>(16);
        /// <summary>
        /// The final scale of each shard, kept at the same index as its Transform and Renderer so
        /// Update can grow them together.
        /// </summary>
        private readonly List<Vector3> full = new List<Vector3>(16);
        private readonly List<Renderer> rends = new List<Renderer>(16);
        /// <summary>
        /// One block per instance. It sets the colour on each shard's renderer, so all shards can
        /// share Mats.Alpha.
        /// </summary>
        private MaterialPropertyBlock mpb;
        /// <summary>
        /// Set only by Encase. When it is null, Update leaves the object where it was spawned.
        /// </summary>
        private UnitRef follow;
        private float life, age, size, glintT;

        private static Mesh Crystal()
        {
            if (crystal != null) return crystal;
            var m = new MB();
            m.Begin();
            // A hexagonal diamond: hard waist, long tapered tips, flat near-vertical faces
            m.PrismY(0f, 1f, 0.5f, 0.5f, 0.06f, 0.06f, 6, Color.white,
                new Color(0.92f, 0.97f, 1f), true, 0.85f, 0f);
            // The mesh is built once and cached in the static field, so later calls return the
            // same instance.
            m.End(true);
            crystal = m.ToMesh("tae_me_crystal");
            return crystal;
        }

        private static MeIce Make(Vector3 at, float life, float size)
        {
            var go = new GameObject("TAE_MeIce");
            go.transform.position = at;
            var i = go.AddComponent<MeIce>();
            i.life = life; i.size = size;
            // Update uses this block every frame, so it must exist before the first Update runs.
            i.mpb = new MaterialPropertyBlock();
            return i;
        }

        private void Add(Vector3 localPos, Vector3 dir, float len, float width)
        {
            var s = new GameObject("ice");
            s.transform.SetParent(transform, false);
            s.transform.localPosition = localPos;
            // Points the shard's local up along dir and then spins it randomly about that axis. A
            // near-zero dir falls back to straight up so normalising cannot fail.
            s.transform.localRotation = Quaternion.FromToRotation(Vector3.up,
                    dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.up)
                * Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
            s.AddComponent<MeshFilter>().sharedMesh = Crystal();
            var r = s.AddComponent<MeshRenderer>();
            r.sharedMaterial = Mats.Alpha;
            Fx.NoShadow(r);
            Vector3 full = new Vector3(width, len, width);
            // Starts at 1% of full size. Update grows each shard to its stored full scale.
            s.transform.localScale = full * 0.01f;
            shards.Add(s.transform); this.full.Add(full); rends.Add(r);
        }

        public static void Encase(UnitRef u, float seconds)
        {
            if (u == null || u.unit == null) return;
            // The freeze itself is delegated. A throwing extension only logs a warning once, and
            // the visual ice is still built.
            if (u.ext != null) try { u.ext.Encased(seconds); }
                catch (System.Exception e) { Plugin.WarnOnce("encase", "Ice on a giant: " + e.Message); }

            // The minimum of 0.9 keeps the shell visible on very small units.
            float size = Mathf.Max(0.9f, Hydra.SizeOf(u));
            MeIce ice = Make(Behemoth.Aim(u), seconds, size);
            ice.follow = u;                    // the prison rides with the animal

            // The clamp gives 7 to 18 shards. For example, size 0.9 gives (int)7.08 = 7, size 2
            // gives (int)8.4 = 8, and size 10 or more gives 18.
            int n = Mathf.Clamp((int)(6f + size * 1.2f), 7, 18);
            for (int k = 0; k < n; k++)
            {
                // hemisphere around the body; long shards on the outside reach past the silhouette
                Vector3 dir = Random.onUnitSphere; dir.y = Mathf.Abs(dir.y) * 0.8f + 0.1f;
                float r = 0.32f * size * Random.Range(0.6f, 1f);
                // Shards sit at a point lowered by a quarter of the unit's size and lean outward
                // and upward, so the shell hugs the lower body.
                ice.Add(dir * r - Vector3.up * (0.25f * size), dir + Vector3.up * 0.4f,
                    size * Random.Range(0.45f, 0.85f), size * Random.Range(0.22f, 0.38f));
            }
        }

        /// <summary>Death tell: shards erupt from the ground where the animal stood.</summary>
        public static void Spikes(Vector3 ground, Vector3 dir, float size, float seconds)
        {
            MeIce ice = Make(ground, seconds, size);
            // The upper bound is exclusive, so this gives 3, 4 or 5 shards.
            int n = Random.Range(3, 6);
            for (int k = 0; k < n; k++)
            {
                Vector3 at = new Vector3(Random.Range(-0.6f, 0.6f), -0.1f, Random.Range(-0.6f, 0.6f)) * size;
                Vector3 lean = Vector3.up + dir * Random.Range(0.2f, 0.7f) + Random.insideUnitSphere * 0.35f;
                ice.Add(at, lean, size * Random.Range(0.8f, 1.8f), size * Random.Range(0.3f, 0.55f));
            }
            Fx3D.Puff(ground + Vector3.up * 0.3f, Vector3.up * 2f, 0.6f * size,
                2f * size * Titans.Smoke + 0.4f, 0.7f, new Color(0.9f, 0.97f, 1f, 0.7f),
                new Color(0.7f, 0.85f, 0.95f, 0f), false);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            age += dt;
            if (follow != null)
            {
                // A dead or destroyed target bursts the ice at once instead of leaving it hanging
                // in place.
                if (follow.unit == null || follow.Dead) { Shatter(); return; }
                // Exponential smoothing that does not depend on frame rate. At 60 fps it closes
                // about 18% of the gap each frame.
                transform.position = Vector3.Lerp(transform.position, Behemoth.Aim(follow),
                    1f - Mathf.Exp(-12f * dt));       // smooth, a touch late - ice trails a turn
            }

            // erect over the first fifth of a second, then held
            float k = Fx.Out(Mathf.Clamp01(age / 0.18f));
            // Scales each shard from 1% to full size over 0.18 s using the easing curve. The 0.01
            // floor keeps the scale from ever reaching zero.
            for (int i = 0; i < shards.Count; i++)
                if (shards[i] != null) shards[i].localScale = full[i] * Mathf.Max(0.01f, k);

            // the light working through them
            float pulse = 0.85f + 0.15f * Mathf.Sin(age * 3f);
            // The pulse swings between 0.85 and 1, dimming red and green a little while blue and
            // alpha stay fixed.
            Color c = new Color(0.72f * pulse, 0.9f * pulse, 1f, 0.58f);
            mpb.SetColor(Mats.ColorId, c);
            for (int i = 0; i < rends.Count; i++) if (rends[i] != null) rends[i].SetPropertyBlock(mpb);

            // occasional glint climbing a shard's face
            glintT -= dt;
            // The guard avoids picking an index from an empty list.
            if (glintT <= 0f && shards.Count > 0)
            {
                glintT = Random.Range(0.25f, 0.7f);
                Transform t = shards[Random.Range(0, shards.Count)];
                if (t != null)
                    Fx.Star(t.position + t.up * (t.lossyScale.y * 0.7f), 0.5f * size, Color.white, 0.1f);
            }

            // Both ways of ending the ice, timeout and loss of the followed unit, go through
            // Shatter. That keeps the burst effects identical.
            if (age >= life) Shatter();
        }

        private void Shatter()
        {
            Vector3 at = transform.position;
            for (int i = 0; i < shards.Count; i++)
            {
                Transform t = shards[i];
                if (t == null) continue;
                // Each streak starts at a point along the shard's up axis scaled by its world
                // height and flies away from the centre, with an upward bias.
                Vector3 p = t.position + t.up * (t.lossyScale.y * 0.5f);
                Vector3 dir = (p - at).normalized + Vector3.up * 0.5f;
                // the tip flies first, outward
                Fx.Line(p, p + dir * (size * Random.Range(0.6f, 1.4f)), 0.12f * size,
                    new Color(0.85f, 0.95f, 1f, 0.9f), 0.25f, true);
            }
            Fx3D.Sparks(at, Vector3.up, 10 + shards.Count, 8f, Color.white, new Color(0.62f, 0.88f, 1f), 0.05f);
            Fx3D.Puff(at, Vector3.up * 2f, 0.5f * size, 2.2f * size * Titans.Smoke + 0.4f,
                0.6f, new Color(0.9f, 0.97f, 1f, 0.7f), new Color(0.7f, 0.85f, 0.95f, 0f), false);
            Fx.Ring(at, Fx.Rot(Vector3.up, Vector3.forward), 0.3f * size, 1.6f * size, 0.25f,
                new Color(0.9f, 0.97f, 1f, 0.6f), true, true);
            Destroy(gameObject);
        }
    }
}
