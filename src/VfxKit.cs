using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    /// <summary>
    /// The VFX toolkit: composes palettes, glyphs, chunks and lights into the
    /// game's effects — explosions, ground impacts, furrows, strikes, beam
    /// charge and muzzle punches, sonic booms, downwash, wakes and thrusters.
    ///
    /// Explosions also hand the blast to KaijuWorld (fling + damage), so
    /// nothing here registers damage twice. Every effect is rationed by
    /// Vfx.Lod and Vfx.N; RICH embellishments (condensation rings, second
    /// billows, heat haze) only appear when Vfx.Rich is on.
    /// </summary>
    internal static class VfxKit
    {
        /// <summary>A painter's palette bundle: fire = flame + scorch +
        /// fire smoke; !fire = cold smoke + dust (electric, plasma),
        /// water = wet collapse (spray + mist), air = shock cloud (boom).</summary>
        private struct BP
        {
            public Color core, hot, mid, deep, smoke0, smoke1, spark, light;
            public bool fire;
        }

        /// <summary>
        /// Laser has no explosion palette of its own and maps to Plasma. Any style not listed falls
        /// back to Atomic.
        /// </summary>
        internal static BlastKind BlastOf(BeamStyle s) => s switch
        {
            BeamStyle.Electric => BlastKind.Electric,
            BeamStyle.Plasma or BeamStyle.Laser => BlastKind.Plasma,
            BeamStyle.Crimson => BlastKind.Crimson,
            BeamStyle.Frost => BlastKind.Frost,
            _ => BlastKind.Atomic
        };

        private static BP Pals(BlastKind b)
        {
            // Every field is set in each case, so no palette keeps the zero defaults.
            var p = new BP();
            switch (b)
            {
                case BlastKind.Atomic: // the ray's own colors: the god blast
                    p.core = BePal.RayCore; p.hot = Color.Lerp(BePal.Ray, BePal.RayCore, 0.6f);
                    p.mid = BePal.Ray; p.deep = BePal.RayDeep;
                    p.smoke0 = new Color(0.14f, 0.12f, 0.11f, 0.7f);
                    p.smoke1 = new Color(0.38f, 0.35f, 0.32f, 0.35f);
                    p.spark = BePal.RayCore; p.light = BePal.Ray; p.fire = true;
                    break;
                case BlastKind.Electric:
                    p.core = HyPal.BoltCore; p.hot = HyPal.Bolt; p.mid = HyPal.Bolt; p.deep = HyPal.BoltDeep;
                    p.smoke0 = new Color(0.2f, 0.2f, 0.26f, 0.6f);
                    p.smoke1 = new Color(0.42f, 0.42f, 0.5f, 0.3f);
                    p.spark = HyPal.BoltCore; p.light = HyPal.Bolt;
                    p.fire = false;
                    break;
                case BlastKind.Plasma:
                    p.core = MePal.MouthCore; p.hot = new Color(0.85f, 0.65f, 1f); p.mid = MePal.Mouth;
                    p.deep = new Color(0.35f, 0.1f, 0.6f);
                    p.smoke0 = new Color(0.18f, 0.14f, 0.24f, 0.6f);
                    p.smoke1 = new Color(0.4f, 0.36f, 0.48f, 0.3f);
                    p.spark = MePal.MouthCore; p.light = MePal.Mouth;
                    p.fire = false;
                    break;
                case BlastKind.Ordnance: // star ordnance's own white-hot/flame ramp
                    p.core = new Color(1f, 0.95f, 0.8f); p.hot = Pal.FlameYellow;
                    p.mid = Pal.FlameOrange; p.deep = Pal.FlameRed;
                    p.smoke0 = new Color(0.08f, 0.07f, 0.07f, 0.8f);
                    p.smoke1 = new Color(0.3f, 0.29f, 0.28f, 0.4f);
                    p.spark = Pal.FlameCore; p.light = new Color(1f, 0.6f, 0.3f);
                    p.fire = true;
                    break;
                case BlastKind.Crimson:
                    p.core = new Color(1f, 0.85f, 0.8f); p.hot = MePal.Rage; p.mid = MePal.Rage; p.deep = MePal.Crimson;
                    p.smoke0 = new Color(0.16f, 0.06f, 0.06f, 0.7f);
                    p.smoke1 = new Color(0.36f, 0.24f, 0.24f, 0.35f);
                    p.spark = new Color(1f, 0.7f, 0.6f); p.light = MePal.Rage;
                    p.fire = true;
                    break;
                case BlastKind.Frost:
                    p.core = Color.white; p.hot = new Color(0.8f, 0.95f, 1f); p.mid = new Color(0.55f, 0.85f, 1f);
                    p.deep = new Color(0.25f, 0.55f, 0.95f);
                    p.smoke0 = new Color(0.85f, 0.93f, 1f, 0.55f);
                    p.smoke1 = new Color(0.95f, 0.98f, 1f, 0.25f);
                    p.spark = Color.white; p.light = new Color(0.6f, 0.85f, 1f);
                    p.fire = false;
                    break;
                case BlastKind.Water: // tsunami collapse
                    p.core = Color.white; p.hot = Pal.Foam; p.mid = Pal.WaterLight; p.deep = Pal.WaterMid;
                    p.smoke0 = new Color(0.8f, 0.92f, 1f, 0.6f);
                    p.smoke1 = new Color(1f, 1f, 1f, 0.25f);
                    p.spark = Pal.Foam; p.light = new Color(0.5f, 0.8f, 1f);
                    p.fire = false;
                    break;
                case BlastKind.Air: // shockwave boom
                    p.core = Color.white; p.hot = Color.white; p.mid = new Color(0.9f, 0.95f, 1f);
                    p.deep = new Color(0.8f, 0.85f, 0.9f);
                    p.smoke0 = new Color(0.9f, 0.92f, 0.95f, 0.45f);
                    p.smoke1 = new Color(1f, 1f, 1f, 0.2f);
                    p.spark = Color.white; p.light = Color.white;
                    p.fire = false;
                    break;
                // Any blast kind not named above gets the flame ramp and counts as fire.
                default: // Release: explosion-like defaults
                    p.core = new Color(1f, 0.95f, 0.75f); p.hot = Pal.FlameYellow;
                    p.mid = Pal.FlameOrange; p.deep = Pal.FlameRed;
                    p.smoke0 = new Color(0.1f, 0.08f, 0.08f, 0.75f);
                    p.smoke1 = new Color(0.3f, 0.28f, 0.27f, 0.4f);
                    p.spark = Pal.FlameCore; p.light = new Color(1f, 0.6f, 0.25f);
                    p.fire = true;
                    break;
            }
            return p;
        }

        /// <summary>Blasts started this frame: past the cap, escorts thin out.</summary>
        private static int blastFrame = -1, blastsThisFrame;
        /// <summary>
        /// Returns how many blasts already started this frame and counts the caller. The reset is
        /// lazy: the first call in a new frame zeroes the count, so frames with no blasts need no
        /// upkeep.
        /// </summary>
        private static int BlastCount()
        {
            if (blastFrame != Time.frameCount) { blastFrame = Time.frameCount; blastsThisFrame = 0; }
            return blastsThisFrame++;
        }

        // ---- Cadence gating -----
        //
        // Per-frame emitters check Every() so they fire at a fixed rate,
        // independent of how often they are called. The clock is keyed per
        // effect instance + layer (the callers' contract). A fresh key's
        // first Every passes immediately; the key map is cleared past 600
        // entries so callers that never come back can't grow it.
        private static readonly Dictionary<int, float> nextAt = new Dictionary<int, float>();
        /// <summary>True when the named cadence turns over:
        /// `period` after the previous pass. First call passes at once.</summary>
        public static bool Every(int key, float period)
        {
            // A key that is missing, or cleared, passes at once. A key that is present passes only
            // when Time.time has reached its stored time, and that time is then pushed one period
            // ahead of now, not ahead of the old time.
            if (nextAt.TryGetValue(key, out float at))
            {
                if (Time.time < at) return false;
            }
            // Clearing runs only on a passing call and drops every clock. Each live emitter then
            // fires once early, on its next call, and the map restarts from this one key.
            if (nextAt.Count > 600) nextAt.Clear();
            nextAt[key] = Time.time + period;
            return true;
        }

        // ============ explosions ============

        public static void Explosion(Vector3 at, float size, BlastKind style)
            => Explosion(at, size, style, Vector3.zero);

        public static void Explosion(Vector3 at, float size, BlastKind style, Vector3 push)
        {
            // The blast goes to KaijuWorld before the LOD check and the size clamp, so fling and
            // damage still happen for culled blasts and see the unclamped size. Moving this below
            // the early return would drop damage for off-screen explosions.
            KaijuWorld.Explode(at, size, style, push); // fling + damage register (shared damage truth)
            if (Vfx.Lod(at) <= 0f) return;
            size = Mathf.Clamp(size, 0.2f, 30f);
            var p = Pals(style);
            // BlastCount runs only after the LOD check, so culled blasts don't use up the
            // per-frame quota. It returns the count before incrementing, so the first three
            // visible blasts in a frame get full detail and the fourth onward run at 0.45 weight
            // with no condensation ring, second billow, secondaries or linger.
            bool capped = BlastCount() >= 3; // caps thin at sustained fire
            float effW = capped ? 0.45f : 1f;
            // ground under the burst: sets floor reach
            bool floor = Fx.TryGround(at + Vector3.up * 0.5f, 4f * size + 3f, out Vector3 hp, out Vector3 hn);
            float up = floor ? at.y - hp.y : 99f;
            // The burst counts as low when it is within 2.2 sizes above the ground found. For size
            // 2 that means under 4.4 units up. Without ground, `up` is 99 and nothing is low.
            bool low = floor && up < 2.2f * size; // reaches the floor: base surge or thin fireball
            float sq = Mathf.Sqrt(size);
            Vector3 horiz = push; horiz.y = 0f;
            // The push keeps only its horizontal direction; a missing or vertical push gives zero,
            // so nothing leans.
            horiz = horiz.sqrMagnitude > 0.0001f ? horiz.normalized : Vector3.zero;

            // 1. light + core bloom + starburst (instant, LOD-rationed)
            Vfx.Light(at + Vector3.up * (0.5f * size), p.light, 10f * size + 8f, 6f + size,
                0.3f + 0.06f * size, 0.2f);
            Glyphs.Glow(at, size * 1.4f, size * 5f, Pal.A(p.core, 0.95f), 0.11f + 0.02f * size);
            Glyphs.Glow(at, size * 0.6f, size * 2.4f, Color.white, 0.06f);
            Glyphs.Star(at, 2.6f * size, p.core, 0.12f);

            // 2. flame: components under the glow, ignites, burns down
            if (p.fire || style == BlastKind.Plasma || style == BlastKind.Electric)
                Chunks.EmitX(ChunkKind.Fire, at, Vector3.zero, p.core, p.hot,
                    0.3f * size, 1.8f * size, 0.2f);

            // 3. shockwave ring(s) and shower: upright air ring near the
            // ground, spherical in air
            if (low)
            {
                var rq = Fx.Rot(hn, Vector3.forward);
                Glyphs.Ring(hp + hn * 0.15f, rq, 0.4f * size, 8f * size, 0.4f,
                    Pal.A(Color.white, 0.8f), true, 0.9f, 0.04f, 0);
                Glyphs.Ring(hp + hn * 0.12f, rq, 0.3f * size, 6f * size, 0.75f,
                    Pal.A(Vfx.Dust(hp), 0.55f), false, 0.5f, 0.14f, 0);
                Chunks.EmitX(ChunkKind.Dome, hp, Vector3.zero,
                    Pal.A(p.mid, 0.6f), Color.white, 0.5f * size, 4.5f * size, 0.3f);
            }
            else
            {
                Glyphs.Ring(at, Fx.Face(at, Vector3.up), 0.5f * size, 6.5f * size, 0.32f,
                    Pal.A(Color.white, 0.6f), true, 0.88f, 0.05f, 0);
                Glyphs.Ring(at, Fx.Rot(Vector3.up, Vector3.forward), 0.5f * size, 5.5f * size, 0.4f,
                    Pal.A(p.mid, 0.4f), true, 0.85f, 0.05f, 0);
            }

            // condensation ring: big blasts shed a pale ring above the burst
            // a beat after it (RICH only, not for capped escorts)
            if (size >= 2.5f && Vfx.Rich && !capped)
            {
                // The ring sits 1.1 sizes above the ground point for low bursts, otherwise above
                // the burst, and appears 0.07 s later.
                var cAt = (low ? hp : at) + Vector3.up * (1.1f * size);
                float cs = size;
                Vfx.After(0.07f, () =>
                    CondensationRing(cAt, Vector3.up, cs * 1.5f, cs * 9f));
            }

            // 4. the burst: fat flame shards outward (on the floor:
            // sideways + upward)
            int flames = Mathf.Min(24, Vfx.N(10f * sq * effW, at, 3));
            for (int i = 0; i < flames; i++)
            {
                Vector3 dir = Random.onUnitSphere;
                // Low bursts fold every flame upward, giving a vertical part between 0.1 and 0.9.
                if (low) dir.y = Mathf.Abs(dir.y) * 0.8f + 0.1f;
                Vector3 vel = dir * Random.Range(2.5f, 6.5f) * sq
                    + Vector3.up * (1.5f * sq) + horiz * (2f * sq);
                // Flame life grows linearly with size while counts grow with its square root, so
                // big blasts burn longer rather than denser.
                float life = Random.Range(0.6f, 1.3f) * size;
                Color ch = p.fire ? p.hot : p.mid;
                Color cd = p.fire ? p.deep : Pal.A(p.deep, 0.6f);
                Chunks.EmitX(ChunkKind.Fire, at + dir * (0.3f * size), vel, ch, cd,
                    life * 0.35f, life, Random.Range(0.45f, 0.95f) * (0.85f + 0.12f * sq),
                    -1.8f, 2.6f, float.NaN, 1.2f, p.fire ? (byte)1 : (byte)0);
            }

            // 5. sparks: slugs; on the floor they bounce (rest at the floor height)
            float rest = floor ? hp.y + 0.03f : float.NaN;
            int sparks = Mathf.Min(60, Vfx.N(26f * sq * effW, at, 6));
            for (int i = 0; i < sparks; i++)
            {
                Vector3 dir = Random.onUnitSphere;
                if (low) dir.y = Mathf.Abs(dir.y);
                Vector3 vel = (dir + horiz * 0.4f).normalized * (Random.Range(9f, 20f) * sq);
                // Spark size stops growing past size 6.25 (root 2.5); embers stop past size 9
                // (root 3).
                float pixel = Random.Range(0.035f, 0.07f) * Mathf.Min(2.5f, sq);
                Chunks.EmitX(ChunkKind.Spark, at, vel, p.spark, p.deep,
                    pixel, pixel * 0.35f, Random.Range(0.4f, 1.1f), 14f, 0.6f, rest);
            }

            // 6. embers: thrown up, fading
            int embers = Mathf.Min(20, Vfx.N(8f * sq * effW, at, 2));
            for (int i = 0; i < embers; i++)
            {
                Vector3 dir = Random.onUnitSphere;
                // The vertical part is at least 0.3 and the push adds none, so every ember starts
                // out rising.
                dir.y = Mathf.Abs(dir.y) * 1.2f + 0.3f;
                Vector3 vel = (dir.normalized + horiz * 0.5f) * (Random.Range(6f, 14f) * sq);
                float pixel = Random.Range(0.08f, 0.16f) * Mathf.Min(3f, sq);
                Chunks.EmitX(ChunkKind.Ember, at, vel, p.hot, p.deep,
                    pixel, pixel * 0.5f, Random.Range(1.2f, 2.4f), 11f, 0.25f, rest);
            }

            // 7. debris + the ground skirt (floor bursts)
            if (low)
            {
                Fx.Debris(hp, Mathf.RoundToInt((4f + 3f * size) * effW),
                    8f * sq, horiz);
                VfxKit.Skirt(hp, size * 1.1f, 7f * sq, Vfx.Dust(hp),
                    Vfx.N(16f * sq * effW, hp, 3), horiz, 0.5f);
            }

            // 8. smoke billows over the dying flame
            Vector3 sAt = at; float sz = size; bool lo = low;
            Vfx.After(0.05f, () => VfxKit.Billow(sAt, sz, p, lo, false));
            // RICH: a second billow blooms above, after the first spreads,
            // softens and darkens
            if (Vfx.Rich && !capped)
                Vfx.After(0.3f, () => VfxKit.Billow(sAt, sz, p, lo, true));

            // 9. secondary micro-blasts inside the charge (big damage tier)
            if (size >= 1.4f && !capped)
            {
                // There are up to four micro-blasts, each 28–50% of the size, placed within 1.6
                // sizes and delayed 0.1–0.55 s. Low bursts keep them above the burst height.
                int lets = Mathf.Min(4, Vfx.N(3f, at, 1));
                for (int s = 0; s < lets; s++)
                {
                    Vector3 off = Random.insideUnitSphere * (1.6f * size);
                    if (low) off.y = Mathf.Abs(off.y) * 0.6f;
                    Vector3 at2 = at + off;
                    float s2 = size * Random.Range(0.28f, 0.5f);
                    Vfx.After(Random.Range(0.1f, 0.55f),
                        () => VfxKit.Secondary(at2, s2, p));
                }
            }

            // 10. lingering exhale: scorch + charred ground, smoke and sparks hanging
            Vector3 lAt = low ? hp : at, lN = low ? hn : Vector3.up;
            if (!capped)
            {
                Vfx.After(0.35f, () => VfxKit.Linger(lAt, lN, sz, p, lo));
            }

            // 11. the camera, shaking by the growing size
            Vfx.Shake(at, Mathf.Clamp(0.35f * size, 0.15f, 2.2f),
                0.22f + 0.05f * Mathf.Min(size, 6f));
        }

        /// <summary>One smoke billow: a quick column off the flame, or
        /// (outer) the slower, wider, lighter second wave.</summary>
        private static void Billow(Vector3 at, float size, BP p, bool low, bool outer)
        {
            float sq = Mathf.Sqrt(size);
            int n = Mathf.Min(18, Vfx.N((outer ? 6f : 8f) * sq, at, 2));
            for (int i = 0; i < n; i++)
            {
                Vector3 dir = Random.insideUnitSphere;
                if (low) dir.y = Mathf.Abs(dir.y);
                Vector3 p0 = at + dir * (size * (outer ? 1.1f : 0.6f)) + Vector3.up * (0.4f * size);
                Vector3 vel = Vector3.up * (Random.Range(1.2f, 3f) * sq * (outer ? 0.7f : 1f))
                    + new Vector3(dir.x, 0f, dir.z) * Random.Range(0.6f, 2.2f) * sq;
                float s = size * Random.Range(outer ? 2f : 1.6f, outer ? 3.2f : 2.6f);
                // The outer wave uses the colour halfway between the two smoke tones.
                Color c = outer ? Color.Lerp(p.smoke0, p.smoke1, 0.5f) : p.smoke0;
                Chunks.EmitX(ChunkKind.Smoke, p0, vel, c, p.smoke1,
                    s * 0.35f, s, Random.Range(outer ? 3.5f : 2.4f, outer ? 6f : 4.4f),
                    outer ? -0.4f : -0.85f, 1f, float.NaN, 1.2f,
                    !outer && p.fire ? (byte)8 : (byte)0);
            }
        }

        /// <summary>An inner micro-blast's own small burst + flash.</summary>
        private static void Secondary(Vector3 at, float size, BP p)
        {
            // LOD is checked again because this runs after a delay and the view may have changed.
            if (Vfx.Lod(at) <= 0f) return;
            Glyphs.Glow(at, size, size * 3.5f, Pal.A(p.core, 0.85f), 0.1f);
            Glyphs.Star(at, 2f * size, p.core, 0.1f);
            if (Vfx.Rich) Vfx.Light(at, p.light, 8f * size + 4f, 3f, 0.18f, 0.3f);
            int n = Mathf.Min(8, Vfx.N(4f, at, 2));
            for (int i = 0; i < n; i++)
            {
                Vector3 dir = Random.onUnitSphere;
                float life = Random.Range(0.7f, 1.2f) * size;
                Chunks.EmitX(ChunkKind.Fire, at + dir * (0.2f * size),
                    dir * (3f * Mathf.Sqrt(size)) + Vector3.up * 1.5f, p.hot, p.deep,
                    life * 0.4f, life, Random.Range(0.35f, 0.6f), -1.5f, 2.5f,
                    float.NaN, 1.2f, p.fire ? (byte)1 : (byte)0);
            }
            // Unlike the other counts in this method, these sparks have no upper bound.
            int sparks = Vfx.N(10f, at);
            for (int i = 0; i < sparks; i++)
                Chunks.EmitX(ChunkKind.Spark, at, Random.onUnitSphere * Random.Range(6f, 12f),
                    p.spark, p.deep, 0.05f, 0.015f, Random.Range(0.3f, 0.7f), 12f, 0.8f);
            Glyphs.Ring(at, Fx.Face(at, Vector3.up), 0.3f * size, 3.5f * size, 0.2f,
                Pal.A(Color.white, 0.5f), true, 0.88f, 0f, 0);
        }

        /// <summary>The aftermath: scorch + charred ground, embers hanging,
        /// heat haze over the ground, dust disc at the base of the column.</summary>
        private static void Linger(Vector3 at, Vector3 n, float size, BP p, bool low)
        {
            float sq = Mathf.Sqrt(size);
            // embers that drift in the air awhile
            int eb = Mathf.Min(24, Vfx.N(10f * sq, at));
            for (int i = 0; i < eb; i++)
            {
                var vel = Random.insideUnitSphere * (1.2f * sq) + Vector3.up * Random.Range(0.8f, 2.2f);
                float pixel = Random.Range(0.03f, 0.065f);
                Chunks.EmitX(ChunkKind.Ember, at + Random.insideUnitSphere * size + Vector3.up * (0.5f * size),
                    vel, p.hot, p.deep, pixel, pixel * 0.3f,
                    Random.Range(1.8f, 3.6f), -0.4f, 0.9f, float.NaN, 0.6f, 0);
            }
            // the aftermath exhale: heat haze + a dim, fading glow
            if (Vfx.Rich)
            {
                // Haze and the glow need the fire flag or a palette whose mid and deep colours
                // differ.
                if (p.fire || p.mid != p.deep)
                {
                    int hz = Mathf.Min(6, Vfx.N(4f * sq, at));
                    for (int i = 0; i < hz; i++)
                    {
                        Vector3 o = Random.insideUnitSphere * size;
                        o.y = Mathf.Abs(o.y) * 0.3f;
                        Chunks.EmitX(ChunkKind.Haze, at + o + Vector3.up * (0.6f * size),
                            Vector3.up * Random.Range(0.8f, 1.6f),
                            new Color(1f, 0.9f, 0.75f, 0.07f), Color.white,
                            size * 0.7f, size * 1.4f, Random.Range(1.8f, 3f), -0.4f, 1f, float.NaN, 0.4f, 0);
                    }
                    Vfx.Light(at + Vector3.up * size, p.deep, 7f * size + 4f, 1.4f, 1.3f, 0.35f);
                }
            }
            if (low)
            {
                // A mid colour equal to the ray colour marks the Atomic palette.
                if (p.fire || p.mid == BePal.Ray)
                {
                    Fx.Scorch(at, n, size * 1.4f);
                    Fx.GroundCrack(at, n, size * 1.8f, true, false, false);
                }
                else
                {
                    Fx.GroundCrack(at, n, size * 1.5f, p.fire, false, false);
                }
                // dust settling around the base
                var dust = Vfx.Dust(at);
                // Settling dust comes to rest just above the linger point.
                int ds = Mathf.Min(10, Vfx.N(5f * sq, at, 1));
                for (int i = 0; i < ds; i++)
                {
                    float a = Random.value * Mathf.PI * 2f;
                    Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    float s = Random.Range(1.4f, 2.4f) * size;
                    Chunks.EmitX(ChunkKind.Smoke, at + dir * (size * 0.8f) + Vector3.up * (0.5f * s),
                        dir * Random.Range(1f, 2.4f) * sq, Pal.A(Color.Lerp(dust, p.smoke1, 0.5f), 0.45f),
                        Pal.A(dust, 0.15f), s * 0.6f, s * 1.6f, Random.Range(3f, 5f), 0.15f, 0.6f,
                        at.y + 0.03f, 0.5f, 4);
                }
            }
        }

        /// <summary>A condensation ring: two pale, slow rings expanding
        /// around the given axis.</summary>
        public static void CondensationRing(Vector3 at, Vector3 axis, float r0, float r1)
        {
            // The second ring is slightly smaller, paler blue and shorter-lived than the first.
            var rot = Fx.Rot(axis, Vector3.forward);
            Glyphs.Ring(at, rot, r0, r1, 1.4f, Pal.A(Color.white, 0.32f), false, 0.55f, 0.2f, 0);
            Glyphs.Ring(at, rot, r0 * 0.9f, r1 * 0.92f, 1.1f,
                Pal.A(new Color(0.9f, 0.95f, 1f), 0.25f), false, 0.75f, 0.28f, 0);
        }

        /// <summary>A wash/flow skirt: shreds of ground dust flung radially
        /// (speed rises toward an optional bias axis).</summary>
        public static void Skirt(Vector3 g, float radius, float speed, Color dust,
            int n, Vector3 bias = default, float biasK = 0f)
        {
            // horizontal unit bias
            Vector3 horBias = bias; horBias.y = 0f;
            bool hasBias = horBias.sqrMagnitude > 0.0001f;
            if (hasBias) horBias.Normalize();
            for (int i = 0; i < n; i++)
            {
                // Each shred gets its own equal angular slot with random jitter inside it, so
                // shreds cover the circle evenly. For n 8, each slot is 45°.
                float a = (i + Random.value) * Mathf.PI * 2f / Mathf.Max(1, n);
                var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                float f = 1f;
                // With biasK 0.8, the speed factor runs from −0.28 behind, clamped to 0.25 below,
                // up to 2.28 ahead.
                if (hasBias) f = 1f + biasK * (Vector3.Dot(dir, horBias) * 1.6f);
                f = Mathf.Max(0.25f, f);
                var vel = dir * (Random.Range(0.6f, 1.1f) * speed * f)
                    + Vector3.up * Random.Range(0.3f, 1.4f)
                    + (hasBias ? horBias * (speed * 0.35f * biasK) : Vector3.zero);
                float s = Random.Range(0.7f, 1.25f) * radius * 0.7f;
                Chunks.EmitX(ChunkKind.Smoke, g + dir * (radius * 0.3f) + Vector3.up * (0.35f * s), vel,
                    Pal.A(dust, 0.78f), Pal.A(MB.Mul(dust, 0.85f), 0.3f),
                    s * 0.4f, s * Random.Range(1.7f, 2.5f), Random.Range(1.6f, 2.8f),
                    -0.15f, 1.6f, g.y + 0.03f, 0.7f, 4);
            }
        }

        // ============ contact: an impact ============
        // The aftermath of a MOVE meeting the ground: ring, skirt, plume,
        // debris, furrow and crack — by kind.
        public static void Impact(Vector3 at, Vector3 vel, float size, GroundHit kind)
        {
            // Contact may move `at` onto the terrain and supplies the surface normal. With no
            // contact the whole impact is skipped, including shake.
            if (!KaijuTerrain.Contact(ref at, out var n)) return;
            if (Vfx.Lod(at) <= 0f) return;
            size = Mathf.Clamp(size, 0.2f, 20f);
            float speed = vel.magnitude;
            Vector3 horiz = new Vector3(vel.x, 0f, vel.z);
            float hs = horiz.magnitude;
            // Below 0.5 horizontal speed there is no travel direction. That turns off the skirt
            // bias, plume and furrow.
            Vector3 fwd = hs > 0.5f ? horiz / hs : Vector3.zero;
            // Dive is the share of speed pointing down, from 0 for level travel to 1 for straight
            // down. A near-stationary contact counts as a full dive, and stomps and leaps count as
            // at least 0.8.
            float dive = speed > 0.1f ? Mathf.Clamp01(-vel.y / speed) : 1f;
            if (kind == GroundHit.Stomp || kind == GroundHit.Leap) dive = Mathf.Max(dive, 0.8f);
            // This is the impact's strength scale. Speed 12 gives factor 1; the clamp holds it
            // between 0.55 (below speed 6.6) and 2.6 (above 31.2). For example, size 2 at speed 24
            // gives v 4, and a crash makes that 5.6.
            float v = size * Mathf.Clamp(speed / 12f, 0.55f, 2.6f);
            if (kind == GroundHit.Fall) v *= 1.25f;
            if (kind == GroundHit.Crash) v *= 1.4f;
            if (kind == GroundHit.Plough || kind == GroundHit.Sweep) v *= 0.6f;
            float sq = Mathf.Sqrt(v);
            Color dust = Vfx.Dust(at);
            Quaternion q = Fx.Rot(n, Vector3.forward);
            float horiz_ = 1f - dive;

            // Ploughs and sweeps are continuous contacts, so they get no shock ring, flash or
            // condensation ring. Ploughs also get no settle or shake further down.
            if (kind != GroundHit.Plough && kind != GroundHit.Sweep)
            {
                Glyphs.Ring(at + n * 0.12f, q, 0.3f * size, 4.5f * v, 0.28f + 0.03f * sq,
                    Pal.A(Color.white, Mathf.Clamp01(0.35f + 0.12f * v)), true, 0.9f, 0.03f, 0);
                if (v > 1.2f) // heavier hits flash
                    Glyphs.Glow(at + n * (0.4f * size), size * 0.4f, size * 1.8f, Pal.A(Color.white, 0.25f), 0.08f);
                // condensation ring: heavy impacts (v > 3.5) shed a ring a
                // moment after meeting the ground, RICH only, delayed so it
                // reads as a detached event rather than part of the shockwave.
                if (v > 3.5f && Vfx.Rich)
                {
                    var cAt = at + n * (0.6f * size);
                    float r0 = v * 1.2f, r1 = v * 6.5f;
                    Vfx.After(0.05f, () => CondensationRing(cAt, n, r0, r1));
                }
            }

            // the dust ring spreading over the ground (plough: a shorter one)
            Glyphs.Ring(at + n * 0.1f, q, 0.3f * size, (kind == GroundHit.Plough ? 2.5f : 5.5f) * v,
                0.7f + 0.08f * sq, Pal.A(dust, 0.55f), false, 0.45f, 0.13f, 0);

            // the skirt: ground-dust disc flung outward (plough/sweep: biased
            // along the direction of travel; falls and crashes: wider, faster)
            int skirt = Mathf.Min(40, Vfx.N(8f + 6f * v, at, 3));
            float skirtR = size * (0.7f + 0.25f * sq) * (kind == GroundHit.Fall || kind == GroundHit.Crash ? 1.5f : 1f);
            float skirtS = (4f + 3f * sq) * (kind == GroundHit.Fall || kind == GroundHit.Crash ? 1.5f : 1f);
            // The bias is the horizontal share of travel, at least 0.8 for ploughs and sweeps, so
            // their dust throws forward even when they dive.
            Skirt(at, skirtR, skirtS, dust, skirt, fwd, Mathf.Max(horiz_, (kind == GroundHit.Plough || kind == GroundHit.Sweep) ? 0.8f : 0f));

            // a steep dive billows smoke: the dust lifts up and hangs
            if (dive > 0.55f)
            {
                int curls = Mathf.Min(14, Vfx.N(3f + 2f * v, at, 1));
                for (int i = 0; i < curls; i++)
                {
                    Vector3 dir = Random.insideUnitSphere; dir.y = 0f;
                    float s = Random.Range(0.8f, 1.4f) * size * 0.8f;
                    Chunks.EmitX(ChunkKind.Smoke, at + dir * size + Vector3.up * (0.5f * s),
                        Vector3.up * Random.Range(2.5f, 5.5f) * sq + dir * 1.5f, Pal.A(dust, 0.7f),
                        Pal.A(MB.Mul(dust, 0.8f), 0.25f), s * 0.4f, s * 2.1f,
                        Random.Range(1.3f, 2.4f), 1.2f, 1.6f, float.NaN, 0.9f);
                }
            }

            // a move with horizontal travel throws a plume of dust and clods ahead
            if (fwd != Vector3.zero && (horiz_ > 0.25f || kind == GroundHit.Plough || kind == GroundHit.Crash || kind == GroundHit.Sweep))
                Plume(at, fwd, size, v, dust, Mathf.Max(horiz_, 0.5f));

            // debris: slugs of earth kicked up by the impact
            int dn = Mathf.RoundToInt(Mathf.Clamp(2f + 2.5f * v, 2f, 26f));
            Fx.Debris(at, dn, (5f + 3f * sq) * (kind == GroundHit.Plough ? 0.6f : 1f),
                fwd * (horiz_ + (kind == GroundHit.Crash ? 1f : 0f)));
            // real 3D pebbles thrown up with dust
            var throwUp = (Vector3.up * dive + fwd * horiz_).normalized;
            Fx3D.Pebbles(at + Vector3.up * 0.2f, throwUp, Vfx.N(6f + 5f * v, at, 2), 6f + 3f * sq, Mathf.Min(3f, 0.6f + 0.3f * size));

            // furrows: the road a move carves while it ploughs or slides
            // (ploughs are rate-limited per ground cell)
            if ((kind == GroundHit.Crash || (kind == GroundHit.Fall && horiz_ > 0.4f) || kind == GroundHit.Plough) && fwd != Vector3.zero
                && (kind != GroundHit.Plough || Every(Mathf.RoundToInt(at.x * 3f) * 7919 + Mathf.RoundToInt(at.z * 3f), 0.12f)))
                Furrow(at, n, fwd, (kind == GroundHit.Plough ? 1.6f : 2.6f) * v + hs * 0.12f, (kind == GroundHit.Plough ? 0.5f : 0.8f) * size + 0.3f * v);

            // a ground crack at the point of impact; ploughs and sweeps leave none
            if (kind != GroundHit.Plough && kind != GroundHit.Sweep)
                Fx.GroundCrack(at, n, (1.1f + 0.35f * v) * Mathf.Max(1f, size * 0.6f), false, false, false);

            // the skirt's dust settles a beat behind the shock
            if (v > 1.4f && kind != GroundHit.Plough)
            {
                // Values are copied into locals so the delayed closure keeps this impact's values.
                var lAt = at; float le = v, ls = size; var ld = dust;
                Vfx.After(0.3f + 0.04f * sq, () => VfxKit.Settle(lAt, ls, le, ld));
            }

            if (kind != GroundHit.Plough)
                Vfx.Shake(at, Mathf.Clamp(0.12f * v, 0.08f, 2f), 0.2f + 0.03f * Mathf.Min(v, 8f));
        }

        // a fan of dust shards flung ahead when a move drives forward,
        // plus dark clods that bounce to rest on the ground
        private static void Plume(Vector3 g, Vector3 dir, float size, float v, Color dust, float k)
        {
            // `side` is horizontal and perpendicular to the travel direction, which is already a
            // horizontal unit vector.
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            float sq = Mathf.Sqrt(v);
            int n = Mathf.Min(24, Vfx.N(5f * v * k + 2f, g, 1));
            for (int i = 0; i < n; i++)
            {
                var vel = dir * Random.Range(4f, 10f) * sq
                    + side * Random.Range(-3.5f, 3.5f) * sq
                    + Vector3.up * Random.Range(2f, 6f) * sq;
                float life = Random.Range(0.6f, 1.2f) * size * 0.7f;
                Chunks.EmitX(ChunkKind.Smoke, g + dir * (0.6f * size) + Vector3.up * (0.4f * life), vel,
                    Pal.A(dust, 0.75f), Pal.A(MB.Mul(dust, 0.85f), 0.25f),
                    life * 0.35f, life * 2f, Random.Range(1.2f, 2.3f), 2.2f, 1.4f,
                    float.NaN, 0.8f);
            }

            // dark clods thrown ahead, coming to rest at the ground height
            int curls = Vfx.N(4f * v * k, g);
            float footY = g.y + 0.03f;
            // Clods use a darker tint of the ground dust at full opacity.
            var smoke = new Color(dust.r * 0.62f, dust.g * 0.6f, dust.b * 0.58f, 1f);
            for (int i = 0; i < curls; i++)
            {
                var vel = dir * Random.Range(6f, 14f) * sq
                    + side * Random.Range(-4f, 4f)
                    + Vector3.up * Random.Range(3f, 9f) * sq;
                float life = Random.Range(0.08f, 0.24f) * Mathf.Clamp(size, 0.6f, 3f);
                Chunks.EmitX(ChunkKind.Rock, g + Vector3.up * 0.3f, vel, smoke, dust,
                    life, life * 0.9f, Random.Range(1.4f, 2.4f), 18f, 0.15f,
                    footY, 0f, 2);
            }
        }

        // dust settling around the impact a beat after it
        private static void Settle(Vector3 g, float size, float e, Color dust)
        {
            float sq = Mathf.Sqrt(e);
            int n = Mathf.Min(12, Vfx.N(2f + 1.5f * e, g, 1));
            for (int i = 0; i < n; i++)
            {
                float a = Random.value * Mathf.PI * 2f;
                var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                float life = Random.Range(1.2f, 2f) * size * (0.6f + 0.2f * sq);
                Chunks.EmitX(ChunkKind.Smoke, g + dir * (size * Random.Range(0.4f, 1.4f)) + Vector3.up * (0.4f * life),
                    dir * Random.Range(0.6f, 1.6f) * sq + Vector3.up * 0.3f, Pal.A(dust, 0.42f),
                    Pal.A(dust, 0.1f), life * 0.7f, life * 1.8f, Random.Range(3.2f, 5.5f),
                    0.05f, 0.5f, g.y + 0.03f, 0.5f, 4);
            }
        }

        /// <summary>A furrow: the dust road cast along a move's travel — a
        /// dark centre, lighter lips and clear edges, its width swelling
        /// from a narrow start. Length from speed, width from size; it
        /// fades out toward the end of its life.</summary>
        public static void Furrow(Vector3 g, Vector3 n, Vector3 dir, float len, float width)
        {
            // Contact replaces both g and the n argument with the terrain point and normal.
            // Furrows under 0.3 long, or culled by LOD, are dropped before any mesh work.
            if (!KaijuTerrain.Contact(ref g, out n) || Vfx.Lod(g) <= 0f || len < 0.3f) return;
            Vector3 fwd = Vector3.ProjectOnPlane(dir, n);
            // A travel direction along the normal has no in-plane part, so no road is drawn.
            if (fwd.sqrMagnitude < 0.0001f) return;
            fwd.Normalize();
            Vector3 side = Vector3.Cross(n, fwd); // across the path

            Color dust = Vfx.Dust(g);
            Color deep = new Color(dust.r * 0.28f, dust.g * 0.25f, dust.b * 0.22f, 0.75f); // the dark centre line
            Color lip = new Color(dust.r * 0.85f, dust.g * 0.82f, dust.b * 0.78f, 0.7f);   // displaced soil, already dusted

            // six vertices per row: clear edge, lip, deep, deep, lip, clear edge
            var m = new MB();
            const int RInt = 10;
            const float Taper = 0.25f; // the road starts a little behind the contact
            // The road runs from a quarter of its length behind the contact to three quarters
            // ahead. With len 8, it spans 2 behind to 6 ahead.
            Vector3 fStart = g - fwd * (len * Taper);
            Color tailCol = Pal.A(lip, 0f);

            for (int i = 0; i <= RInt; i++)
            {
                float s = i / (float)RInt;
                // half-width: narrow at the start, swelling along the road,
                // with a slight ripple
                float chest = width * (0.35f + 0.65f * Mathf.Sin(Mathf.PI * Mathf.Min(1f, s * 1.15f + 0.05f)))
                    * (1f + 0.25f * Mathf.Sin(s * 23f + len));
                Vector3 p = fStart + fwd * (len * s);
                // The outermost vertices carry zero alpha, so each road edge fades to nothing.
                Color a = tailCol;
                m.V(p - side * (chest * 1.6f), a);
                m.V(p - side * (chest * 1.15f), lip);
                m.V(p - side * (chest * 0.7f), deep);
                m.V(p + side * (chest * 0.7f), deep);
                m.V(p + side * (chest * 1.15f), lip);
                m.V(p + side * (chest * 1.6f), a);
            }
            // quads: five strips across the road
            for (int i = 0; i < RInt; i++)
            {
                // Row i starts at vertex 6i. Quad j joins columns j and j+1 of rows i and i+1: 11
                // rows make 66 vertices and 50 quads.
                int a = i * 6, b = a + 6;
                for (int j = 0; j < 5; j++) m.Quad(a + j, b + j, b + j + 1, a + j + 1);
            }
            // If FitMark rejects the mesh, nothing is built or remembered.
            if (!KaijuTerrain.FitMark(m, Vector3.zero, Quaternion.identity)) return;
            Mesh mesh = m.ToMesh("tae_furrow");

            // just over the ground; fades out near the end of its life
            var mark = Fx.Make("TAE_Furrow", mesh, Mats.Alpha, n * 0.06f, Quaternion.identity,
                1f, 12f, (ob, t) => ob.Tint(new Color(1f, 1f, 1f, 1f - Fx.SS(0.65f, 1f, t))));
            // The generated mesh is handed to the mark as its owned mesh; nothing here keeps
            // another reference.
            mark.owned = mesh;
            // The mark is registered at the contact with a radius of 0.6·len.
            KaijuWorld.Remember(mark, g, len * 0.6f);
        }

        /// <summary>An untinted hit landing.</summary>
        public static void Strike(Vector3 at, Vector3 dir, float size) { Strike(at, dir, size, Color.white); }
        /// <summary>A hit landing: flash, star, two rings along the blow,
        /// sparks fanned around it, a few bright streaks and a short light.</summary>
        public static void Strike(Vector3 at, Vector3 dir, float size, Color tint)
        {
            if (Vfx.Lod(at) <= 0f) return;
            Vector3 fwd = dir.sqrMagnitude > 1e-06f ? dir.normalized : Vector3.forward;
            Glyphs.Glow(at, size * 0.6f, size * 2.6f, Pal.A(Color.Lerp(Color.white, tint, 0.3f), 0.8f), 0.09f);
            Glyphs.Star(at, 2.2f * size, Color.white, 0.1f);
            Quaternion rot = Fx.Rot(fwd, Vector3.up);
            Glyphs.Ring(at, rot, 0.3f * size, 4.5f * size, 0.22f, Pal.A(Color.white, 0.75f), true, 0.9f, 0.04f, 0);
            Glyphs.Ring(at + fwd * (0.6f * size), rot, 0.2f * size, 3f * size, 0.3f, Pal.A(tint, 0.5f), true, 0.8f, 0.06f, 0);
            if (size > 2f && Vfx.Rich)
                CondensationRing(at, fwd, size * 0.8f, size * 4.5f);
            // sparks fanned around the blow, leaning along it
            int sparks = Mathf.Min(40, Vfx.N(14f * Mathf.Sqrt(size), at, 4));
            for (int i = 0; i < sparks; i++)
            {
                Vector3 side = Vector3.ProjectOnPlane(Random.onUnitSphere, fwd);
                side = side.normalized * 1.2f + fwd * Random.Range(0.1f, 0.9f);
                Vector3 vel = side.normalized * Random.Range(8f, 18f);
                Chunks.EmitX(ChunkKind.Spark, at, vel, Color.white, tint, 0.05f, 0.015f,
                    Random.Range(0.25f, 0.6f), 9f, 1f);
            }
            int streaks = Vfx.N(10f, at);
            for (int i = 0; i < streaks; i++)
            {
                Vector3 side = Vector3.ProjectOnPlane(Random.onUnitSphere, fwd);
                Vector3 vel = (side.normalized + fwd * 0.3f) * Random.Range(10f, 20f);
                Chunks.EmitX(ChunkKind.Streak, at, vel, Pal.A(Color.white, 0.35f), Pal.A(Color.white, 0f),
                    0.15f * size, 0.05f * size, Random.Range(0.18f, 0.35f), 0f, 4f);
            }
            Vfx.Light(at, Color.Lerp(Color.white, tint, 0.4f), 6f * size + 4f, 2.5f, 0.12f, 0f);
        }

        private struct EP { public Color core, mid, outer, spark; }
        private static EP Epal(BeamStyle s) => s switch
        {
            BeamStyle.Electric => new EP { core = HyPal.BoltCore, mid = HyPal.Bolt, outer = Pal.A(HyPal.BoltDeep, 0.8f), spark = HyPal.BoltCore },
            BeamStyle.Plasma => new EP { core = MePal.MouthCore, mid = new Color(0.85f, 0.65f, 1f), outer = Pal.A(MePal.Mouth, 0.7f), spark = MePal.MouthCore },
            BeamStyle.Laser => new EP { core = MePal.BeamCore, mid = MePal.Beam, outer = Pal.A(MePal.Beam, 0.5f), spark = MePal.BeamCore },
            BeamStyle.Crimson => new EP { core = new Color(1f, 0.85f, 0.8f), mid = MePal.Rage, outer = Pal.A(MePal.Crimson, 0.7f), spark = new Color(1f, 0.7f, 0.6f) },
            BeamStyle.Frost => new EP { core = Color.white, mid = new Color(0.7f, 0.92f, 1f), outer = new Color(0.35f, 0.7f, 1f, 0.6f), spark = Color.white },
            _ => new EP { core = BePal.RayCore, mid = BePal.Ray, outer = Pal.A(BePal.RayDeep, 0.65f), spark = BePal.RayCore }
        };

        /// <summary>Gathering energy at the charge source: a flickering glow
        /// growing with k, a keyed light and converging streaks; electric
        /// adds bolts, the others spiral ribbons or rings.</summary>
        public static void Charge(Vector3 at, Vector3 dir, float k, float size, BeamStyle style, int key)
        {
            if (Vfx.Lod(at) <= 0f) return;
            var e = Epal(style);
            k = Mathf.Clamp01(k);
            float t = Time.time;
            // The flicker stays between 0.74 and 1.26 and quickens as k grows.
            float flick = 1f + 0.18f * Mathf.Sin(t * (18f + 20f * k)) + 0.08f * Mathf.Sin(t * 47f);
            // hot core + growing under-glow
            Glyphs.Glow(at, 0f, size * (0.5f + 1.6f * k) * flick, Pal.A(e.core, 0.55f + 0.45f * k));
            Glyphs.Glow(at, 0f, size * (1.2f + 3f * k) * flick, Pal.A(e.mid, 0.25f + 0.3f * k));
            if (k > 0.6f) Glyphs.Star(at, size * (1.5f + 2.5f * k) * flick, e.core);
            // dynamic light, persistent per effect instance (the caller's key)
            Vfx.KeyLight(key, at, e.mid, size * (4f + 10f * k), 1f + 4f * k,
                style == BeamStyle.Electric ? 0.6f : 0.25f);
            // the gathering field: converging streaks on a fixed cadence
            // (one cluster per 35 ms), independent of how often the caller ticks
            float rad = size * (7f - 3f * k);
            // The key drives both this cadence and the light above, so a caller that shares one
            // key across effect instances shares both.
            if (Every(key, 0.035f))
            {
                int n = Mathf.Max(1, Vfx.N(3f + 5f * k, at));
                for (int i = 0; i < n; i++)
                {
                    var dir3 = Random.onUnitSphere;
                    // Directions within 60° of the beam direction are mirrored behind the source,
                    // so nothing streams in from the side the beam fires toward.
                    if (dir.sqrMagnitude > 0.0001f && Vector3.Dot(dir3, dir) > 0.5f) dir3 = Vector3.Reflect(dir3, dir.normalized);
                    float tr = rad * Random.Range(0.6f, 1f);
                    float sp = Random.Range(10f, 18f) * size * (0.6f + 0.8f * k);
                    // Lifetime is distance over speed, so each streak reaches the source as it
                    // expires. For example, tr 6 at sp 15 lives 0.4 s.
                    Particles.Emit(true, at + dir3 * tr, -dir3 * sp,
                        Pal.A(e.core, 0.9f), Pal.A(e.mid, 0.3f), 0.07f * size, 0.03f * size, tr / sp,
                        0f, 0f, 0.035f, false);
                }
                if (style == BeamStyle.Electric)
                {
                    if (Random.value < 0.55f + 0.4f * k)
                    {
                        var o = Random.onUnitSphere * (rad * Random.Range(0.5f, 0.9f));
                        Glyphs.Bolt(at + o, at, size * 0.12f, e.outer, e.core, size * 0.5f, 1, 0.06f, 0);
                    }
                }
                else if (style == BeamStyle.Atomic || style == BeamStyle.Crimson)
                {
                    // a spiral ribbon closing in on the source
                    int handles = Glyphs.RibbonBegin();
                    Vector3 fwd = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.up;
                    Vector3 s2 = Vector3.Cross(fwd, Vector3.up);
                    // A vertical beam has no cross product with up, so the right axis is used
                    // instead.
                    if (s2.sqrMagnitude < 0.0001f) s2 = Vector3.right;
                    s2.Normalize();
                    Vector3 t3 = Vector3.Cross(fwd, s2);
                    float a0 = Random.value * Mathf.PI * 2f;
                    float cr = rad * Random.Range(0.7f, 1f);
                    // The spiral has 11 points sweeping 3.5 radians. Its radius shrinks to zero at
                    // the source while it is pulled back along the beam.
                    for (int i = 0; i <= 10; i++)
                    {
                        float v = i / 10f;
                        float a = a0 + v * 3.5f;
                        float fade = cr * (1f - v);
                        Glyphs.RibbonPoint(at + (s2 * Mathf.Cos(a) + t3 * Mathf.Sin(a)) * fade - fwd * (fade * 0.4f),
                            size * (0.05f + 0.1f * v), v);
                    }
                    Glyphs.RibbonEnd(handles, e.mid, 0.12f);
                }
                else if (Random.value < 0.5f)
                {
                    var fwd = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.up;
                    Glyphs.Ring(at, Fx.Rot(fwd, Vector3.up), rad * 0.5f, size * 0.3f, 0.18f,
                        Pal.A(e.mid, 0.6f), true, 0.88f, 0f, 1);
                }
                if (Random.value < 0.25f + 0.4f * k)
                    Glyphs.Ring(at, Fx.Face(at, Vector3.up), rad * 0.8f, size * 0.2f, 0.22f,
                        Pal.A(e.mid, 0.35f), true, 0.82f, 0.08f, 1);
            }
        }

        /// <summary>The instant + fresh-release punch at a beam muzzle.</summary>
        public static void Muzzle(Vector3 at, Vector3 dir, float width, BeamStyle style)
        {
            if (Vfx.Lod(at) <= 0f) return;
            var e = Epal(style);
            Vector3 fwd = dir.sqrMagnitude > 1e-06f ? dir.normalized : Vector3.forward;
            Quaternion rot = Fx.Rot(fwd, Vector3.up);
            Vfx.Light(at, e.mid, width * 26f + 10f, 7f, 0.4f, style == BeamStyle.Electric ? 0.6f : 0.2f);
            Glyphs.Glow(at, width * 2f, width * 11f, Pal.A(e.core, 0.95f), 0.16f);
            Glyphs.Glow(at, width, width * 5f, Color.white, 0.08f);
            Glyphs.Star(at, width * 7f, e.core, 0.14f);
            for (int i = 0; i < 4; i++) // the layering: white core -> colored outer
                Glyphs.Ring(at + fwd * (width * (1.5f + 2.5f * i)), rot, width * (0.5f + 0.3f * i),
                    width * (5f + 2.5f * i), 0.22f + 0.07f * i, Pal.A(i == 0 ? Color.white : e.mid, 0.8f - 0.15f * i),
                    true, 0.88f, 0.05f, 0);
            if (style != BeamStyle.Electric)
                Glyphs.Cone(at + fwd * (width * 0.5f), fwd, width * 9f, width * 4f, Pal.A(e.mid, 0.3f), 0.25f, true);
            else // the release cracks as a fan of bolts thrown forward
                for (int i = 0; i < 5; i++)
                    Glyphs.Bolt(at, at + (fwd * 1.2f + Random.onUnitSphere).normalized * width * Random.Range(4f, 9f),
                        width * 0.15f, e.outer, e.core, width * 0.6f, 1, 0.1f, 0);
            int flash = Mathf.Min(50, Vfx.N(28f, at, 6));
            for (int i = 0; i < flash; i++)
            {
                var vel = (fwd * 1.4f + Random.insideUnitSphere).normalized * Random.Range(12f, 30f);
                Chunks.EmitX(ChunkKind.Spark, at, vel, e.spark, e.mid, 0.06f, 0.02f,
                    Random.Range(0.3f, 0.7f), 6f, 0.8f);
            }
            int flare = Vfx.N(12f, at);
            for (int i = 0; i < flare; i++)
            {
                var vel = (fwd + Random.insideUnitSphere * 0.6f).normalized * Random.Range(14f, 26f);
                Chunks.EmitX(ChunkKind.Streak, at, vel, Pal.A(Color.white, 0.3f), Pal.A(Color.white, 0f),
                    0.3f * width, 0.1f * width, Random.Range(0.2f, 0.4f), 0f, 3f);
            }
            Vfx.Shake(at, Mathf.Clamp(0.5f * width, 0.3f, 1.6f), 0.35f);
        }

        // ============ fast movers ============
        // Sonic boom: shock cones at the nose, a condensation ring, expanding
        // rings, streaks sweeping back and a dust disc where the wave meets
        // the ground, rationed by LOD.
        public static void SonicBoom(Vector3 at, Vector3 dir, float k, float scale, float groundY)
        {
            // `s` is scale times k, so k 0 shrinks every piece to zero size.
            if (Vfx.Lod(at) <= 0f) return;
            Vector3 fwd = dir.sqrMagnitude > 1e-06f ? dir.normalized : Vector3.forward;
            float s = scale * k;
            Quaternion rot = Fx.Rot(fwd, Vector3.up);
            Glyphs.Cone(at + fwd * (2.2f * s), -fwd, 7.5f * s, 4.2f * s, Pal.A(Color.white, 0.6f), 0.4f, false);
            Glyphs.Cone(at + fwd * (1.8f * s), -fwd, 5.5f * s, 3.2f * s, Pal.A(new Color(0.85f, 0.92f, 1f), 0.4f), 0.3f, false);
            // a condensation ring shed just behind the nose
            CondensationRing(at - fwd * (2f * s), fwd, 2f * s, 15f * s);
            for (int i = 0; i < 4; i++)
                Glyphs.Ring(at - fwd * (i * 1.6f * s), rot, (0.6f + i) * s, (9f + 6f * i) * s, 0.18f + 0.08f * i,
                    Pal.A(Color.white, 0.8f - 0.17f * i), true, 0.93f, 0.03f, 0);
            Glyphs.Glow(at, s, 5f * s, Pal.A(Color.white, 0.7f), 0.1f);
            Glyphs.Star(at, 4f * s, Color.white, 0.1f);
            Vfx.Light(at, new Color(0.9f, 0.95f, 1f), 18f * s, 3f, 0.15f);
            // the bow wake: fine streaks on a swept disc
            int shards = Mathf.Min(40, Vfx.N(22f, at, 6));
            Vector3 right = Vector3.Cross(fwd, Vector3.up); if (right.sqrMagnitude < 0.0001f) right = Vector3.right; right.Normalize();
            Vector3 up = Vector3.Cross(fwd, right);
            for (int i = 0; i < shards; i++)
            {
                float a = Random.value * Mathf.PI * 2f;
                var radial = right * Mathf.Cos(a) + up * Mathf.Sin(a);
                Chunks.EmitX(ChunkKind.Streak, at + radial * Random.Range(1f, 3.5f) * s,
                    -fwd * Random.Range(18f, 34f) + radial * Random.Range(4f, 9f), Pal.A(Color.white, 0.45f),
                    Pal.A(Color.white, 0f), 0.5f * s, 0.15f * s, Random.Range(0.25f, 0.5f), 0f, 2f);
            }
            if (Vfx.Rich) // RICH: three drifting veils fall off behind the nose
                for (int i = 0; i < 3; i++) Chunks.EmitX(ChunkKind.Haze, at - fwd * (i * 2f * s), -fwd * 3f,
                    new Color(1f, 1f, 1f, 0.08f), Color.white, 1.8f * s, 3.2f * s, 0.8f, 0f, 1f);
            // the dust disc where the wave strikes ground
            float up_ = at.y - groundY;
            if (up_ < 14f * s)
            {
                // The disc appears only within 14·s of the ground. Its strength goes from 1 at the
                // ground to 0 at that height; for example, s 1 at 7 up gives 0.5.
                float far = 1f - up_ / (14f * s);
                var g = new Vector3(at.x, groundY, at.z);
                var dust = Vfx.Dust(g);
                Skirt(g, 2.2f * s, 11f * far + 4f, dust, Vfx.N(18f * far + 4f, g, 3), new Vector3(fwd.x, 0f, fwd.z), 0.8f);
                Glyphs.Ring(g + Vector3.up * 0.15f, Fx.Rot(Vector3.up, Vector3.forward),
                    1f * s, 16f * s * far, 0.6f, Pal.A(dust, 0.5f * far), false, 0.45f, 0.15f, 0);
                Fx3D.Pebbles(g + Vector3.up * 0.2f, Vector3.up, Vfx.N(10f * far, g), 9f, scale);
            }
            Vfx.Shake(at, 0.9f * k, 0.3f);
        }

        /// <summary>Downwash blooming at a diver's ground strike.</summary>
        public static void Downwash(Vector3 g, float k, float scale)
        {
            if (Vfx.Lod(g) <= 0f) return;
            var dust = Vfx.Dust(g);
            // `sq` holds scale itself; only the skirt speed takes its root.
            float sq = scale;
            Glyphs.Ring(g + Vector3.up * 0.3f, Fx.Rot(Vector3.up, Vector3.forward),
                2f * sq, (8f + 8f * k) * sq, 0.4f, Pal.A(Color.white, 0.2f + 0.25f * k),
                true, 0.93f, 0.05f, 0);
            Glyphs.Ring(g + Vector3.up * 0.15f, Fx.Rot(Vector3.up, Vector3.forward),
                1.5f * sq, (7f + 7f * k) * sq, 0.8f, Pal.A(dust, 0.3f + 0.3f * k), false, 0.4f, 0.18f, 0);
            Skirt(g, 1.6f * sq, (6f + 9f * k) * Mathf.Sqrt(sq), dust, Vfx.N(8f + 12f * k, g, 3), Vector3.zero, 0f);
            // Streaks appear even at k 0: the +2 keeps a few.
            int n = Vfx.N(10f * k + 2f, g);
            for (int i = 0; i < n; i++)
            {
                float a = Random.value * Mathf.PI * 2f;
                Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                Chunks.EmitX(ChunkKind.Streak, g + dir * Random.Range(1.5f, 4f) * sq + Vector3.up * 0.3f,
                    dir * Random.Range(12f, 22f) * (0.6f + 0.6f * k), Pal.A(Color.white, 0.25f),
                    Pal.A(dust, 0f), 0.4f * sq, 0.15f * sq, Random.Range(0.25f, 0.45f), 0f, 2.5f);
            }
            if (k > 0.5f) Fx3D.Pebbles(g + Vector3.up * 0.2f, Vector3.up, Vfx.N(6f * k, g), 8f, sq);
        }

        /// <summary>The diver's wake: dust curling out to both sides behind.</summary>
        public static void Wake(Vector3 g, Vector3 dir, float k, float scale)
        {
            if (Vfx.Lod(g) <= 0f) return;
            // The wake is horizontal only; a vertical or zero direction draws nothing.
            Vector3 fwd = dir; fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.0001f) return;
            fwd.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            Color dust = Vfx.Dust(g);
            int n = Vfx.N(3f + 4f * k, g, 1);
            for (int i = 0; i < n; i++)
            {
                // Each curl picks a side at random, so the wake spreads to both sides.
                float sg = Random.value < 0.5f ? -1f : 1f;
                var vel = side * (sg * Random.Range(4f, 9f) * k) - fwd * Random.Range(1f, 4f)
                    + Vector3.up * Random.Range(1f, 3f) * k;
                float life = Random.Range(0.8f, 1.4f) * scale;
                Chunks.EmitX(ChunkKind.Smoke, g + side * (sg * Random.Range(0.5f, 2f) * scale) + Vector3.up * (0.4f * life),
                    vel, Pal.A(dust, 0.6f * k + 0.1f), Pal.A(dust, 0.1f), life * 0.4f, life * 2f,
                    Random.Range(1.2f, 2.2f), 0.2f, 1.2f, g.y + 0.03f, 0.7f, 4);
            }
        }

        /// <summary>A thruster nozzle: an outer flame ribbon and a hot core
        /// ribbon along the jet, glows down its length, a keyed light, and on
        /// the caller's cadence a heat shimmer, exhaust smoke and, near the
        /// ground, a dust skirt, ring and occasional scorch. Rationed by LOD;
        /// nothing below a minimal power. <paramref name="flame"/> is the jet
        /// colour, <paramref name="core"/> the hot core colour.</summary>
        public static void Thruster(Vector3 at, Vector3 dir, float power, float scale,
            Color flame, Color core, int key)
        {
            // Below 0.03 power the nozzle draws nothing, including its light.
            if (power < 0.03f || Vfx.Lod(at) <= 0f) return;
            Vector3 d = dir.sqrMagnitude > 1e-06f ? dir.normalized : Vector3.down;
            float t = Time.time;
            // flicker, phase-shifted per instance
            float flick = 0.85f + 0.15f * Mathf.Sin(t * 53f + key) + 0.08f * Random.value;
            // At power 1 and scale 1 the jet is about 7 long and rad 0.8.
            float len = (1.5f + 5.5f * power) * scale * flick;
            float rad = (0.45f + 0.35f * power) * scale;

            // the outer flame: swelling out of the nozzle, then tapering away
            int oh = Glyphs.RibbonBegin();
            for (int i = 0; i <= 8; i++)
            {
                float k = i / 8f;
                // The outer flame starts at 1.76·rad, swells to about 1.97·rad halfway and tapers
                // to 0.77·rad at 1.25·len.
                Glyphs.RibbonPoint(at + d * (len * 1.25f * k),
                    rad * 2.2f * (0.8f + 0.6f * k) * (1f - 0.75f * k * k),
                    0.55f * (1f - k));
            }
            Glyphs.RibbonEnd(oh, Pal.A(flame, 0.8f));
            // the hot core: shorter and narrowing
            int ch = Glyphs.RibbonBegin();
            for (int i = 0; i <= 6; i++)
            {
                float k = i / 6f;
                Glyphs.RibbonPoint(at + d * (len * 0.6f * k), rad * 0.9f * (1f - 0.7f * k), 1f - k * 0.8f);
            }
            Glyphs.RibbonEnd(ch, core);
            // Four core glows sit at 0.2–0.8 of the core's length, shrinking and dimming outward.
            for (int i = 1; i <= 4; i++)
            {
                float tt = i / 5f;
                Glyphs.Glow(at + d * (len * 0.62f * tt), 0f, rad * (0.9f - 0.15f * i) * flick,
                    Pal.A(core, 0.85f - 0.15f * i));
            }
            Glyphs.Glow(at, 0f, rad * 2.2f, Pal.A(flame, 0.6f)); // the mouth's own radial envelope

            Vfx.KeyLight(key, at + d * (rad * 2f), flame, (5f + 6f * power) * scale, 1.2f + 2.5f * power, 0.35f);

            // particles only on the caller's cadence
            if (!Every(key, 0.04f)) return;
            var tip = at + d * len;
            if (Vfx.Rich && Random.value < 0.5f) // RICH: a whisp of shimmering heat at the jet's tip
                Chunks.EmitX(ChunkKind.Haze, tip, d * 3f + Vector3.up * 1.5f,
                    new Color(1f, 1f, 1f, 0.07f), Color.white, rad * 1.2f, rad * 2.4f, 0.5f, -1f, 1.5f);
            if (Random.value < 0.5f)
                // exhaust smoke off the tip
                Chunks.EmitX(ChunkKind.Smoke, tip, d * Random.Range(3f, 6f) + Random.insideUnitSphere,
                    new Color(0.62f, 0.62f, 0.66f, 0.35f), new Color(0.8f, 0.8f, 0.82f, 0.1f),
                    rad * 0.8f, rad * 3f, Random.Range(0.8f, 1.4f), -0.8f, 2f, float.NaN, 0.8f);

            // ground under the nozzle: dust blown out, stronger the nearer
            // the ground is
            if (Fx.TryGround(at, len * 2.2f, out var gp, out var gn))
            {
                // `near` is 1 at the ground and 0 at 2.2 jet lengths, so dust appears only within
                // 90% of that reach.
                float near = 1f - Mathf.Clamp01((at.y - gp.y) / (len * 2.2f));
                if (near > 0.1f)
                {
                    var dust = Vfx.Dust(gp);
                    Skirt(gp, rad * 2f, (6f + 8f * near) * power, dust,
                        Vfx.N(2f + 3f * near, gp, 1), Vector3.zero, 0f);
                    if (Random.value < 0.3f)
                        Glyphs.Ring(gp + gn * 0.1f, Fx.Rot(gn, Vector3.forward), rad, rad * (4f + 6f * near),
                            0.3f, Pal.A(dust, 0.4f * near), false, 0.45f, 0.15f, 0);
                    // Scorch needs the nozzle within 40% of that reach, and even then only 15% of
                    // ticks leave one.
                    if (near > 0.6f && Random.value < 0.15f) Fx.Scorch(gp, gn, rad * 1.5f); // occasional scorch when close
                }
            }
        }
    }
}
