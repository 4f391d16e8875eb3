/*
 * Spawns and runs breakable crystal props that belong to a SpaceGodzilla owner. Make builds a
 * tilted kinematic body from one of four shared procedural meshes and adds it to the static Live
 * list. Update grows it in, drives its glow from the owner's state and, once it is grown, shoves
 * enemy giants. Damage comes from that contact, from collisions with smaller enemies and from the
 * static Struck sweep over Live; it drains either a shared Pool or the crystal's own hp, and
 * Shatter or Consume take it out of Live and destroy its object. Hunt and LureOf keep per-foe
 * timers and lure records keyed by unit id.
 */
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace FennoVio
{
    // Space Godzilla's crystals. Jagged hexagonal prisms, four variants, fanned out in a
    // cluster and leaning a little. Kinematic like every other made prop, so it only ever pushes.
    internal sealed class SpaceCrystal : MonoBehaviour
    {
        /// <summary>
        /// Make adds each crystal here and Remove takes it out. Struck and Crowded scan this list,
        /// so a crystal that is removed stops taking strikes and stops blocking placement.
        /// </summary>
        internal static readonly List<SpaceCrystal> Live = new List<SpaceCrystal>();
        /// <summary>
        /// These are built once, lazily, by BuildShapes. shapes[v] and glows[v] share the variant
        /// index, so a crystal's glow shell matches its body.
        /// </summary>
        private static Mesh[] shapes, glows;
        /// <summary>
        /// This is set for the duration of Struck, so a call to Struck made while one is already
        /// resolving returns at once.
        /// </summary>
        private static bool striking;

        internal SpaceGodzilla owner;
        internal UnitRef ownerUnit;
        /// <summary>
        /// While this is set, Damage lowers pool.hp instead of hp, Obstruct does nothing, and Hunt
        /// will not pick this crystal.
        /// </summary>
        internal Pool pool;                 // non-null: a place where he is caged
        /// <summary>
        /// maxHp is floored at 1 in Make, and radius is 0.32 × size, which is the footprint used by
        /// Obstruct, Struck and Crowded.
        /// </summary>
        internal float hp, maxHp, size, radius;
        internal bool dormant, broken, lifted;
        /// <summary>
        /// grow runs from 0 to 1 over 0.45 s. flash decays by 3 per second. born holds Time.time at
        /// spawn.
        /// </summary>
        private float grow, flash, born;
        /// <summary>
        /// This countdown is shared by every giant in contact: each one subtracts dt per frame, and
        /// sparks fire when it reaches zero, after which it resets to 0.25 s.
        /// </summary>
        private float contactFx;

        internal Transform tr;
        private MeshRenderer outer, inner;
        private BoxCollider col;
        private MaterialPropertyBlock mpb;
        private Vector3 basePos;
        private Quaternion baseRot;

        internal Vector3 Base { get { return basePos; } }
        /// <summary>
        /// Top and Mid scale with grow, so they follow the current height while the crystal rises.
        /// Once Remove has nulled tr, they fall back to basePos.
        /// </summary>
        internal Vector3 Top { get { return tr != null ? tr.position + tr.up * (size * grow) : basePos; } }
        internal Vector3 Mid { get { return tr != null ? tr.position + tr.up * (size * grow * 0.5f) : basePos; } }
        /// <summary>
        /// this != null uses Unity's overloaded comparison, which turns false once the component
        /// has been destroyed.
        /// </summary>
        internal bool Standing { get { return !broken && !lifted && this != null; } }
        internal static Mesh ClubMesh { get { if (shapes == null) BuildShapes(); return shapes[0]; } }

        /// <summary>
        /// Damage to a crystal holding this Pool lowers its hp. broken latches, so
        /// owner.PrisonBroken is called only once per Pool.
        /// </summary>
        internal sealed class Pool
        {
            public float hp;
            public float max;
            public UnitRef who;
            public bool broken;
        }

        /// <summary>
        /// The crystal starts flattened to 0.01 height and sunk 0.15 × size along its axis, and
        /// Update grows it up. Spawning also throws dust and rock chunks and calls KaijuWorld.Hit
        /// at the base with radius 0.35 × size.
        /// </summary>
        internal static SpaceCrystal Make(SpaceGodzilla owner, UnitRef ownerUnit, Vector3 at, float size, float hp, Vector3 lean, float tilt)
        {
            if (shapes == null) BuildShapes();
            var go = new GameObject("TAE_SgCrystal");
            var c = go.AddComponent<SpaceCrystal>();
            c.owner = owner; c.ownerUnit = ownerUnit;
            c.size = size; c.radius = 0.32f * size;
            c.hp = c.maxHp = Mathf.Max(1f, hp);
            c.basePos = at;
            // He fans them outward: lean off vertical, or a small random tilt when there is no lean.
            Vector3 dir = Vector3.up;
            // The axis is tilted by tilt degrees within the vertical plane that contains lean. The
            // 0.0001 threshold avoids normalising a near-zero lean.
            if (lean.sqrMagnitude > 0.0001f) dir = Quaternion.AngleAxis(tilt, Vector3.Cross(Vector3.up, lean.normalized)) * Vector3.up;
            else dir = Quaternion.Euler(Random.Range(-10f, 10f), 0f, Random.Range(-10f, 10f)) * Vector3.up;
            // A random spin about the crystal's own axis makes copies of the same variant mesh
            // look different.
            c.baseRot = Quaternion.FromToRotation(Vector3.up, dir) * Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
            c.tr = go.transform;
            c.tr.position = at - dir * (0.15f * size);
            c.tr.rotation = c.baseRot;
            // The Y scale of 0.01 is the start of the growth that Update animates toward full
            // size.
            c.tr.localScale = new Vector3(size, 0.01f, size);

            // The same v selects the body mesh and its glow shell.
            int v = Random.Range(0, shapes.Length);
            go.AddComponent<MeshFilter>().sharedMesh = shapes[v];
            c.outer = go.AddComponent<MeshRenderer>();
            KaijuLighting.Bind(c.outer, shapes[v]);

            // The glow shell. Drawn over the crystal, never instead of it,
            // and switched off until it has something to say.
            var gl = new GameObject("glow");
            gl.transform.SetParent(c.tr, false);
            gl.AddComponent<MeshFilter>().sharedMesh = glows[v];
            c.inner = gl.AddComponent<MeshRenderer>();
            c.inner.sharedMaterial = Mats.Add;
            Fx.NoShadow(c.inner);

            c.mpb = new MaterialPropertyBlock();
            c.col = go.AddComponent<BoxCollider>();
            // The collider is set in local space, so it stretches with localScale as the crystal
            // grows.
            c.col.center = new Vector3(0f, 0.5f, 0f); c.col.size = new Vector3(0.5f, 1f, 0.5f);
            var rb = go.AddComponent<Rigidbody>();
            // Being kinematic, the body moves only through its transform; collisions never push
            // it, but it still pushes others.
            rb.isKinematic = true; rb.useGravity = false;

            // born lets Update keep a crystal for 1 s outside a battle before removing it.
            c.born = Time.time;
            Live.Add(c);

            Vector3 p = at;
            Fx3D.DustPuff(p + Vector3.up * 0.3f, 1.4f * size * 0.4f * Titans.Smoke);
            for (int k = 0; k < 6; k++)
                Chunks.Emit(ChunkKind.Rock, p, (Random.insideUnitSphere + Vector3.up * 1.5f) * 4f, Vfx.Dust(p), Pal.Ink,
                    0.08f * size, 0.04f * size, 2f, 18f, 0.10f, p.y);
            Fx.Star(p + dir * (0.5f * size), 0.4f * size, Color.white, 0.2f);
            KaijuWorld.Hit(p, 0.35f * size, 6f, Vector3.up, Harm.Blunt, Blow.Crush);
            return c;
        }

        /// <summary>
        /// Each of the four variants is a central prism plus 2 to 4 smaller tilted side prisms. The
        /// fixed seed gives the same four meshes on every run.
        /// </summary>
        private static void BuildShapes()
        {
            shapes = new Mesh[4]; glows = new Mesh[4];
            var rng = new System.Random(4127);   // same four on every machine
            for (int v = 0; v < 4; v++)
            {
                var mb = new MB(); var gb = new MB();
                Prism(mb, gb, Vector3.zero, Quaternion.identity, 0.17f, 0.78f, 0.22f);
                int n = 2 + rng.Next(3);
                for (int i = 0; i < n; i++)
                {
                    float az = (float)(rng.NextDouble() * 360.0);
                    float tilt = 18f + (float)(rng.NextDouble() * 30.0);
                    var q = Quaternion.Euler(0f, az, 0f) * Quaternion.Euler(tilt, 0f, 0f);
                    // Side prisms are scaled by k in [0.35, 0.70), and their radius gets a further
                    // 1.1.
                    float k = 0.35f + (float)(rng.NextDouble() * 0.35);
                    // Each side prism sits 0.10 out from the centre along the same azimuth it
                    // leans toward.
                    Vector3 off = Quaternion.Euler(0f, az, 0f) * new Vector3(0f, 0f, 0.10f);
                    Prism(mb, gb, off, q, 0.17f * k * 1.1f, 0.78f * k, 0.22f * k);
                }
                var m = mb.ToMesh("tae_sg_crystal" + v);
                // Only the body mesh gets recalculated normals.
                m.RecalculateNormals();
                shapes[v] = m;
                glows[v] = gb.ToMesh("tae_sg_crystal_glow" + v);
            }
        }

        /// <summary>
        /// The same hexagonal prism is written twice: a solid body into mb, and a shell 1.06 times
        /// wider into gb. The base ring sits at y -0.1, the top ring at h narrowed to 0.9 r, and
        /// the apex at h + tip; for example 0.78 + 0.22 = 1.0, or 0.96 in the shell.
        /// </summary>
        private static void Prism(MB mb, MB gb, Vector3 at, Quaternion q, float r, float h, float tip)
        {
            var cFloor = new Color(0.88f, 0.90f, 0.95f);
            var cMid = Color.white;
            var tipA = new Color(1f, 1f, 1f, 0.45f);
            var tipB = new Color(0.92f, 0.96f, 1f, 0.08f);
            for (int pass = 0; pass < 2; pass++)
            {
                var B = pass == 0 ? mb : gb;
                float scale = pass == 0 ? 1f : 1.06f;
                B.Begin();
                // The shell apex is lowered to 0.96 so the shell's point does not stand above the
                // body's own tip.
                Vector3 apex = at + q * new Vector3(0f, (h + tip) * (pass == 0 ? 1f : 0.96f), 0f);
                for (int i = 0; i < 6; i++)
                {
                    float a0 = i * 60f * Mathf.Deg2Rad, a1 = (i + 1) * 60f * Mathf.Deg2Rad;
                    Vector3 b0 = at + q * new Vector3(Mathf.Cos(a0) * r * scale, -0.1f, Mathf.Sin(a0) * r * scale);
                    Vector3 b1 = at + q * new Vector3(Mathf.Cos(a1) * r * scale, -0.1f, Mathf.Sin(a1) * r * scale);
                    Vector3 t0 = at + q * new Vector3(Mathf.Cos(a0) * r * scale * 0.9f, h, Mathf.Sin(a0) * r * scale * 0.9f);
                    Vector3 t1 = at + q * new Vector3(Mathf.Cos(a1) * r * scale * 0.9f, h, Mathf.Sin(a1) * r * scale * 0.9f);
                    // The body uses opaque near-white colours, and the shell uses tipA/tipB, whose
                    // alpha falls from 0.45 to 0.08.
                    if (pass == 0)
                    {
                        B.QuadF(b0, b1, t1, t0, cFloor, Color.Lerp(cFloor, cMid, 0.6f));
                        B.TriF(t0, t1, apex, cMid);
                    }
                    else
                    {
                        B.QuadF(b0, b1, t1, t0, tipA, tipB);
                        B.TriF(t0, t1, apex, tipB);
                    }
                }
                B.End(false);
            }
        }

        // ---------------------------------------------------------------- update
        private float glow = 1f, crackShown = -1f;

        private void Update()
        {
            if (tr == null) return;
            // When no battle is running, any crystal older than 1 s is removed.
            if (!Game.BattleRunning && Time.time - born > 1f) { Remove(); return; }   // outside a battle — leave no litter
            float dt = Time.deltaTime;

            if (grow < 1f && !lifted)
            {
                // grow reaches 1 after 0.45 s. The height is floored at 0.01 × size, and the
                // position rises from 0.15 × size below basePos to basePos.
                grow = Mathf.Min(1f, grow + dt / 0.45f);
                float k = Fx.Back(grow);
                tr.localScale = new Vector3(size, size * Mathf.Max(0.01f, k), size);
                tr.position = basePos - tr.up * (0.15f * size * (1f - grow));
            }

            bool fighting = owner != null && owner.Fighting;
            // The target is 0 when the crystal is dormant or its owner is not fighting; otherwise
            // it is 0.45 + 0.9 × CrystalLight.
            float target = dormant || !fighting ? 0f : 0.45f + 0.9f * owner.CrystalLight;
            // This exponential approach is frame-rate independent and closes about 63% of the gap
            // every third of a second.
            glow = Mathf.Lerp(glow, target, 1f - Mathf.Exp(-3f * dt));
            flash = Mathf.Max(0f, flash - dt * 3f);

            // A stage per breaking point, so a crystal that has been worked down is
            // recognisably not the one he started with.
            float frac = hp / Mathf.Max(1f, maxHp);
            // For example, hp 50 of 100 gives frac 0.5 and cracks 0.5, while hp 30 gives cracks 1.
            // Max(1, maxHp) guards the division.
            float cracks = frac > 0.66f ? 0f : frac > 0.33f ? 0.5f : 1f;
            // Cracked crystals flicker between 0.6 and 1.0, with Perlin noise offset by basePos.x
            // so that neighbours differ.
            float pulse = cracks > 0f ? 0.6f + 0.4f * Mathf.PerlinNoise(Time.time * 9f, basePos.x) : 1f;
            // For example, glow 0.5, pulse 0.8, cracks 0.5 and flash 0 give 0.4 + 0.1 = 0.5.
            float show = glow * pulse + flash + cracks * 0.4f * glow;

            // Every SetColor uploads, so the body is re-tinted only on actual change
            // and the glow only while it is actually visible.
            if (Mathf.Abs(show - crackShown) > 0.03f)
            {
                // crackShown caches the last value uploaded; its initial -1 forces the first
                // upload.
                crackShown = show;
                mpb.Clear(); mpb.SetColor(Mats.ColorId, Color.white);
                mpb.SetColor(KaijuLighting.Emission, new Color(0.85f, 0.9f, 1f) * (0.15f + 0.75f * show));
                outer.SetPropertyBlock(mpb);
                // The glow shell is hidden whenever show is 0.05 or less.
                inner.enabled = show > 0.05f;
                if (inner.enabled) { mpb.Clear(); mpb.SetColor(Mats.ColorId, new Color(1f, 1f, 1f, Mathf.Clamp01(0.35f + 0.6f * show))); inner.SetPropertyBlock(mpb); }
            }
            // A fully cracked crystal draws a short line outward from Mid about twice a second on
            // average.
            if (cracks >= 1f && Random.value < dt * 2f)
                Glyphs.Line(Mid, Mid + Random.onUnitSphere * (0.5f * size), 0.03f * size, Pal.A(Color.white, 0.8f), 0.2f, true);

            // Only a fully grown, standing, non-dormant crystal obstructs, and only while its
            // owner is fighting.
            if (!dormant && !lifted && !broken && fighting && grow >= 1f) Obstruct(dt);
        }

        // A grown crystal shoves enemy giants out of its footprint, and their contact
        // grinds it down, so pressing does eventually buy a way through.
        private void Obstruct(float dt)
        {
            if (pool != null) return;   // a caging crystal does not shove
            var units = Game.Units;
            for (int i = 0; i < units.Count; i++)
            {
                UnitRef g = units[i];
                if (g == null || g.unit == null || g.Dead || !g.Giant || g == ownerUnit) continue;
                // With no ownerUnit, every giant other than the owner is pushed.
                if (ownerUnit != null && !ownerUnit.IsEnemyOf(g)) continue;
                Vector3 mid = Behemoth.Foot(g);
                // Giants whose aim point is more than 1.3 × size plus their girth above the base
                // are passing over, so they are left alone.
                if (Behemoth.Aim(g).y - basePos.y > size * 1.3f + KaijuOps.Girth(g)) continue;
                Vector3 to = mid - basePos; to.y = 0f;
                // For example, girth 10 and radius 3.2 give rr 11. At d 7 the overlap is 4, and at
                // 60 fps it is moved by 4 × min(1, 8/60), about 0.53 m that frame.
                float rr = KaijuOps.Girth(g) * 0.8f + radius, d = to.magnitude;
                if (d >= rr) continue;
                // This falls back to +x when the giant is centred, which avoids dividing by a
                // near-zero distance.
                Vector3 n = d > 0.01f ? to / d : Vector3.right;
                KaijuOps.Shift(g, n * ((rr - d) * Mathf.Min(1f, 8f * dt)));
                // Contact grinds it down.
                Damage(maxHp * 0.30f * dt, g, false);
                contactFx -= dt;
                if (contactFx <= 0f) { contactFx = 0.25f; Fx3D.Sparks(basePos + n * radius + Vector3.up * (0.3f * size), n, 4, 6f, Color.white, SgPal.CrystalShade, 0.04f); }
            }
        }

        // Smaller enemy bodies that hit it hard enough chip it, scaled by their speed and mass.
        private void OnCollisionEnter(Collision c)
        {
            if (broken || lifted || c == null) return;
            UnitRef v = Game.UnitOf(c.collider);
            if (v == null || v.Giant) return;                 // giants are handled by Obstruct
            if (ownerUnit != null && !ownerUnit.IsEnemyOf(v)) return;
            float speed = c.relativeVelocity.magnitude;
            // Hits slower than 3 m/s are ignored.
            if (speed < 3f) return;
            // Mass is clamped to 0.5–50, and 2 is used without a rigidbody. For example, 10 m/s at
            // mass 5 deals 30.
            float mass = c.rigidbody != null ? Mathf.Clamp(c.rigidbody.mass, 0.5f, 50f) : 2f;
            Damage(speed * mass * 0.6f, v, false);
            if (c.contactCount > 0) Fx3D.Sparks(c.GetContact(0).point, c.GetContact(0).normal, 2, 4f, Color.white, SgPal.CrystalShade, 0.03f);
        }

        internal void Damage(float dmg, UnitRef by, bool loud)
        {
            // Damage of zero or less, or on a broken crystal, is ignored.
            if (broken || dmg <= 0f) return;
            // Under his shield they hardly give way.
            if (owner != null && owner.Fighting && owner.ShieldCovers(basePos)) dmg *= 0.1f;
            // flash rises even when the damage goes to a Pool, so caging crystals still light up
            // when struck.
            flash = Mathf.Min(1f, flash + 0.3f);
            if (pool != null)
            {
                pool.hp -= dmg;
                // The broken latch means only the first blow to take pool.hp to zero or below
                // reports to the owner.
                if (pool.hp <= 0f && !pool.broken) { pool.broken = true; if (owner != null) owner.PrisonBroken(pool, by); }
                return;
            }
            hp -= dmg;
            if (loud) Fx.Star(Mid, 0.5f * size, Color.white, 0.1f);
            // A crystal holding a Pool never reaches this line, so it cannot shatter through
            // Damage.
            if (hp <= 0f) Shatter(by, true);
        }

        /// <summary>
        /// broken is latched first, so a second call returns. The effects use Mid, which must be
        /// read before Remove nulls tr.
        /// </summary>
        internal void Shatter(UnitRef by, bool answer)
        {
            if (broken) return;
            broken = true;
            Vector3 at = Mid;
            for (int i = 0; i < 14; i++)
                Chunks.Emit(ChunkKind.Spark, at + Random.insideUnitSphere * (0.3f * size), (Random.insideUnitSphere + Vector3.up * 0.6f) * 9f, Color.white, SgPal.CrystalShade,
                    0.12f * size * 0.3f, 0.02f, 1.4f, 16f, 0.15f, basePos.y);
            for (int i = 0; i < 4; i++)
                Chunks.Emit(ChunkKind.Rock, at, (Random.insideUnitSphere + Vector3.up) * 6f, Color.white, SgPal.CrystalShade,
                    0.12f * size, 0.06f * size, 2.4f, 20f, 0.10f, basePos.y);
            Fx.Star(at, 0.8f * size, Color.white, 0.2f);
            Fragments(at, Vector3.up, size * 0.6f, 9);
            Fx3D.Flash(at, Color.white, 6f * size, 3f, 0.2f);
            // The owner is notified before Remove, so during the call the crystal is still in Live
            // and its transform is intact.
            if (owner != null) owner.CrystalBroken(this, by, answer);
            Remove();
        }

        // Loose physical shards that tumble away and fade.
        internal static void Fragments(Vector3 at, Vector3 dir, float size, int n)
        {
            if (shapes == null) BuildShapes();
            if (Vfx.Lod(at) <= 0f) return;
            n = Mathf.Min(n, 14);
            for (int i = 0; i < n; i++)
            {
                var go = new GameObject("TAE_SgShard");
                Transform t = go.transform;
                t.position = at + Random.insideUnitSphere * (0.2f * size);
                t.rotation = Random.rotation;
                float s = size * Random.Range(0.12f, 0.35f);
                t.localScale = new Vector3(s * 0.7f, s * Random.Range(0.8f, 1.6f), s * 0.7f);
                Mesh mesh = shapes[Random.Range(0, shapes.Length)];
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                Renderer rend = go.AddComponent<MeshRenderer>();
                KaijuLighting.Bind(rend, mesh);
                var block = new MaterialPropertyBlock();
                block.SetColor(KaijuLighting.Emission, new Color(0.8f, 0.85f, 1f) * 0.6f);
                rend.SetPropertyBlock(block);
                var box = go.AddComponent<BoxCollider>();
                box.center = new Vector3(0f, 0.5f, 0f); box.size = new Vector3(0.4f, 1f, 0.4f);
                var rb = go.AddComponent<Rigidbody>();
                rb.mass = 2f;
                // Velocity is mostly along dir, with random spread and an upward bias, scaled by
                // 10–22.
                rb.velocity = (dir.normalized * Random.Range(0.6f, 1.2f) + Random.insideUnitSphere * 0.8f + Vector3.up * 0.4f) * Random.Range(10f, 22f);
                rb.angularVelocity = Random.insideUnitSphere * 18f;
                // SgShardFade shrinks and then destroys each shard.
                go.AddComponent<SgShardFade>();
            }
        }

        /// <summary>
        /// Each standing live crystal whose Mid lies near the segment a–b is damaged. A beam is
        /// meant to be called every frame, while a blow is applied once.
        /// </summary>
        internal static void Struck(Vector3 a, Vector3 b, float R, float power, bool beam)
        {
            if (striking || Live.Count == 0) return;
            // Blows below power 9 are ignored; beams always count.
            if (!beam && power < 9f) return;        // a boulder rolling over one is not an attack
            // Guard against re-entry while a strike is being resolved.
            striking = true;
            try
            {
                UnitRef fired = Combat.Actor;
                const float skin = 0.25f;
                // The loop runs backwards, with the bounds check on the next line, because Damage
                // can Shatter and shrink Live mid-loop.
                for (int i = Live.Count - 1; i >= 0; i--)
                {
                    SpaceCrystal c = i < Live.Count ? Live[i] : null;
                    if (c == null || c.broken || c.lifted || c.tr == null) continue;
                    // Crystals belonging to the acting unit or to its allies are skipped.
                    if (fired != null && c.ownerUnit != null && (fired == c.ownerUnit || !c.ownerUnit.IsEnemyOf(fired))) continue;
                    if (SegDist(c.Mid, a, b) > R + c.radius + skin * c.size) continue;
                    // A beam deals its damage over time; a blow takes a share of max hp by its power.
                    float dmg = beam ? (c.maxHp * 1.1f) * Mathf.Clamp(Time.deltaTime, 0.005f, 0.05f)
                                     : c.maxHp * Mathf.Clamp(power / 26f, 0.15f, 1.2f);
                    c.Damage(dmg, fired, !beam);
                }
            }
            catch (System.Exception e) { Plugin.WarnOnce("sgcrystal", "SpaceGodzilla crystal error: " + e.Message); }
            finally { striking = false; }
        }
        /// <summary>
        /// This projects p onto the segment with the fraction clamped to [0,1]. A zero-length
        /// segment measures from a.
        /// </summary>
        private static float SegDist(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float k = ab.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            return (p - (a + ab * k)).magnitude;
        }

        // -------------------------------------------------------------- the Hunt
        private static readonly Dictionary<int, float> nextHunt = new Dictionary<int, float>();

        // A record of which crystal a given viewer was just told to look at, so a pass run once
        // a frame does not snap him back and forth between two equally good ones.
        private static readonly Dictionary<int, Lure> lures = new Dictionary<int, Lure>();
        private sealed class Lure { public SpaceCrystal c; public float until; }

        /// <summary>
        /// A lure is dropped from the dictionary and null returned once its crystal is gone,
        /// broken, lifted or owned by someone else, or once it has expired.
        /// </summary>
        internal static SpaceCrystal LureOf(UnitRef viewer, UnitRef sg)
        {
            if (viewer == null || sg == null || viewer == sg || lures.Count == 0) return null;
            Lure l;
            if (!lures.TryGetValue(viewer.id, out l)) return null;
            if (l.c == null || l.c.broken || l.c.lifted || l.c.tr == null || l.c.ownerUnit != sg || Time.time > l.until) { lures.Remove(viewer.id); return null; }
            return l.c;
        }

        /// <summary>
        /// Each eligible foe is considered at most once per 4–7 s. Lure odds rise as hpFrac falls:
        /// 0.3 at full, 0.575 at half, and 0.95 below 0.08.
        /// </summary>
        internal static void Hunt(UnitRef sg, List<UnitRef> foes, List<SpaceCrystal> mine, float hpFrac)
        {
            if (mine.Count == 0) return;
            float now = Time.time;
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef v = foes[i];
                // Foes whose sgod is set are skipped along with dead and non-giant ones.
                if (v == null || v.unit == null || v.Dead || !v.Giant || v.sgod != null) continue;
                float next; if (nextHunt.TryGetValue(v.id, out next) && now < next) continue;
                // The timer is set before the roll, so a failed roll still waits out the full
                // interval.
                nextHunt[v.id] = now + Random.Range(4f, 7f);

                // A foe that already has a live lure keeps it.
                if (LureOf(v, sg) != null) continue;
                float reach = 0.3f + 0.55f * (1f - hpFrac);
                if (hpFrac < 0.08f) reach = 0.95f;
                if (Random.value > reach) continue;
                Vector3 foot = Behemoth.Foot(v);
                // The nearest free crystal to the foe's feet, if it is not too far off.
                SpaceCrystal pick = null; float bd = float.MaxValue;
                for (int j = 0; j < mine.Count; j++)
                {
                    SpaceCrystal x = mine[j];
                    if (x == null || x.broken || x.lifted || x.pool != null) continue;
                    float dd = Hydra.Flat(x.basePos, foot);
                    if (dd < bd) { bd = dd; pick = x; }
                }
                // A crystal farther than 120 × the foe's scale on flat distance is too far to lure
                // toward.
                if (pick == null || bd > 120f * KaijuOps.ScaleOf(v)) continue;
                // The lure lasts 14 s unless LureOf drops it earlier.
                lures[v.id] = new Lure { c = pick, until = now + 14f };
            }
        }

        /// <summary>
        /// This removes null, broken and already removed entries; lifted crystals are kept.
        /// </summary>
        internal static void Prune(List<SpaceCrystal> list)
        {
            for (int i = list.Count - 1; i >= 0; i--)
                if (list[i] == null || list[i].broken || list[i].tr == null) list.RemoveAt(i);
        }

        /// <summary>
        /// Returns true when p is within r plus a crystal's radius, on flat distance, of any
        /// standing live crystal.
        /// </summary>
        internal static bool Crowded(Vector3 p, float r)
        {
            for (int i = 0; i < Live.Count; i++)
            {
                SpaceCrystal c = Live[i];
                if (c != null && !c.broken && !c.lifted && Hydra.Flat(c.basePos, p) < r + c.radius) return true;
            }
            return false;
        }

        // ---------------------------------------------------------------- lifecycle
        internal void Consume() { broken = true; Remove(); }

        /// <summary>
        /// Nulling tr makes Update return early and lets Top and Mid fall back to basePos.
        /// </summary>
        private void Remove()
        {
            Live.Remove(this);
            if (tr != null) Destroy(tr.gameObject);
            tr = null;
        }

        /// <summary>
        /// Clearing owner sets the glow target to 0, stops obstruction and turns off the shield
        /// reduction in Damage.
        /// </summary>
        internal void Dormant() { dormant = true; owner = null; }
        /// <summary>
        /// Setting grow to 1 skips the growth step, and turning off the collider stops collisions.
        /// </summary>
        internal void Lift() { lifted = true; grow = 1f; if (col != null) col.enabled = false; }

        /// <summary>
        /// With grow at 1, as Lift sets it, this places Mid exactly on at.
        /// </summary>
        internal void PlaceAt(Vector3 at, Quaternion rot)
        {
            if (tr == null) return;
            tr.position = at - rot * Vector3.up * (0.5f * size);
            tr.rotation = rot;
            tr.localScale = new Vector3(size, size, size);
        }
    }

    /// <summary>
    /// Gives each shard a 1.6–2.8 s life; it shrinks linearly to zero over the last 0.5 s and is
    /// then destroyed. For example, with life 2, at t 1.75 the scale is 0.5.
    /// </summary>
    internal sealed class SgShardFade : MonoBehaviour
    {
        private float life = 2.2f, t;
        private Vector3 scale;
        private void Start() { scale = transform.localScale; life = Random.Range(1.6f, 2.8f); }
        private void Update()
        {
            t += Time.deltaTime;
            if (t > life - 0.5f) transform.localScale = scale * Mathf.Clamp01((life - t) / 0.5f);
            if (t >= life) Destroy(gameObject);
        }
    }

    internal static class SgPal
    {
        public static readonly Color Psy = new Color(0.72f, 0.32f, 1f), PsyDeep = new Color(0.36f, 0.10f, 0.70f);
        public static readonly Color Magenta = new Color(1f, 0.30f, 0.82f), Corona = new Color(1f, 0.60f, 0.16f), CoronaHot = new Color(1f, 0.90f, 0.45f);
        public static readonly Color Tip = new Color(0.75f, 0.88f, 1f);
        public static readonly Color Crystal = new Color(1f, 1f, 1f), CrystalShade = new Color(0.86f, 0.89f, 0.95f), CrystalCore = new Color(0.90f, 0.94f, 1f);

        // A random pick weighted toward the psychic violet, then magenta, crystal white and hot corona.
        public static Color Any()
        {
            float r = Random.value;
            // The probabilities are 40% Psy, 25% Magenta, 20% Crystal and 15% CoronaHot.
            return r < 0.40f ? Psy : r < 0.65f ? Magenta : r < 0.85f ? Crystal : CoronaHot;
        }
    }
}
