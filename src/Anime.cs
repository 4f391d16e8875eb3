using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FennoVio
{
    // The studio's grammar - NO movement in any of it. Flip-book cuts, lightning,
    // speed lines, impact frames over a held world, dramatic zooms, wordless
    // reaction freezes and power-up flares ( feedback_fx_reference_2026-11-23.md ).
    // Builds to flat polygons on the terrain mesh core: nothing here carries a
    // shader an exported scene won't keep, and the cut is only ANY good if it
    // survives capture to the GPU.
    // Paths and widths reused frame to frame.
    internal static class Anime
    {
        /// <summary>
        /// Bolt fills these and Ribbon reads them. Forks recurse into Bolt and overwrite them, so
        /// the parent path is copied out before forking.
        /// </summary>
        private static readonly List<Vector3> path = new List<Vector3>(40);
        private static readonly List<float> wid = new List<float>(40);

        // A FORKED, ANIMATED ARC between two points. Built once from rules the
        // studio would have drawn: a jittered midpoint run narrowing toward the
        // strike, real FORKS at points along it, a long bright TAIL and a hot
        // WHITE CORE that strobes. Cheaper to author than any texture.
        internal static void Bolt(Vector3 a, Vector3 b, float width, Color col, Color core,
            float jag, int forks, float life, int depth = 0)
        {
            Vector3 dir = b - a;
            float len = dir.magnitude;
            // A zero-length bolt has no direction to build from.
            if (len < 0.001f) return;
            // Invisible lightning is still a cost; skip it before building the path.
            if (!Vfx.Seen((a + b) * 0.5f, len * 0.5f + width * 4f)) return;
            Vector3 d = dir / len;
            Vector3 side = Vector3.Cross(d, Vector3.up);
            // A vertical bolt makes the cross with up vanish, so right is used instead.
            if (side.sqrMagnitude < 1e-4f) side = Vector3.Cross(d, Vector3.right);
            side.Normalize();
            Vector3 n2 = Vector3.Cross(d, side);

            // Segments are about 1.2*jag long, plus 5, clamped to 6..30. len 10, jag 1 gives 13;
            // jag 0.1 hits the 0.2 floor, giving 55, clamped to 30.
            int steps = Mathf.Clamp((int)(len / Mathf.Max(0.2f, jag * 1.2f)) + 5, 6, 30);
            path.Clear(); wid.Clear();
            Vector3 wob = Vector3.zero;
            for (int i = 0; i <= steps; i++)
            {
                float q = (float)i / steps;
                float taper = Mathf.Sin(q * Mathf.PI);
                float m = Random.value < 0.2f ? 2.2f : 0.9f;
                // Damped random walk: scaling by 0.7 each step keeps the offset bounded. The sine
                // taper is zero at both ends, pinning the path to a and b.
                wob += (side * Random.Range(-1f, 1f) + n2 * Random.Range(-1f, 1f)) * (jag * m);
                wob *= 0.7f;
                path.Add(a + dir * q + wob * taper * 1.7f);
                // Width runs from 0.6 at the ends to 1.0 mid-run, and narrows toward b. The main
                // bolt loses up to about 11% there, forks up to 45%.
                wid.Add(width * (0.6f + 0.4f * taper) * (1f - 0.45f * q * (depth > 0 ? 1f : 0.25f)));
            }
            // Strobes the body width between 0.7 and 1.0.
            float stutter = 0.85f + 0.15f * Mathf.Sin(Time.time * 60f);
            // Three passes over the one path: glow at 7.5x width (living 1.3x longer), body at
            // 2.6x, core at 0.8x.
            Ribbon(7.5f, Pal.A(col, 0.22f * col.a), life * 1.3f, 0.6f);            // wide outer GLOW
            Ribbon(2.6f * stutter, Pal.A(col, Mathf.Min(1f, col.a * 1.1f)), life, 0.45f);  // coloured body
            Ribbon(0.8f, Pal.A(Color.Lerp(core, Color.white, 0.6f), 1f), life * 0.85f, 0.3f); // white HOT CORE

            // Landing star, light and sparks only for top-level bolts at least 0.2 wide, not for
            // forks.
            if (depth == 0 && width >= 0.2f)
            {
                Glyphs.Star(b, width * 7f, Pal.A(core, 0.9f), Mathf.Max(0.05f, life));
                // The landing is a real LIGHT, not just brighter geometry - and
                // it flickers with the strobe.
                Glyphs.Glow(b, width * 1.5f, width * 9f, Pal.A(col, 0.5f), Mathf.Max(0.05f, life));
                if (Random.value < 0.5f) Fx3D.Sparks(b, -d, 8, 14f, Color.white, col, 0.06f);
                Vfx.Light(b, col, width * 40f + 6f, 4f, Mathf.Max(0.06f, life));
            }
            // Recursion stops at depth 2. Top-level bolts fork forks (+2 if wide), depth-1 forks
            // fork once, and each level halves the width.
            if (depth >= 2) return;

            int nf = forks + (depth == 0 && width >= 0.2f ? 2 : 0);
            Vector3[] main = path.ToArray();
            for (int f = 0; f < nf; f++)
            {
                // The integer Range excludes its max, so forks start between steps/6 and steps-2.
                // steps is at least 6, so the range is never empty.
                int at = Random.Range(steps / 6, steps - 1);
                Vector3 from = main[at];
                // Forks lean forward along the bolt by 0.2..0.8 and spread sideways. Each is
                // 18–45% of the parent's length.
                Vector3 shoot = d * Random.Range(0.2f, 0.8f)
                              + (side * Random.Range(-1f, 1f) + n2 * Random.Range(-1f, 1f)).normalized
                                  * Random.Range(0.5f, 1.2f);
                Vector3 through = shoot.normalized;
                Bolt(from, from + through * len * Random.Range(0.18f, 0.45f), width * 0.5f,
                     col, core, jag * 0.7f, depth == 0 ? 1 : 0, life, depth + 1);
            }
        }

        /// <summary>
        /// Draws the path left by the most recent Bolt call; k scales the stored widths.
        /// </summary>
        private static void Ribbon(float k, Color c, float life, float flicker)
        {
            // The whole hot bolt STROBES together - the branches flicker with
            // it, because they are children of this same draw.
            int token = Glyphs.RibbonBegin();
            for (int i = 0; i < path.Count; i++)
                Glyphs.RibbonPoint(path[i], wid[i] * k, 1f);
            Glyphs.RibbonEnd(token, c, life, true, flicker);
        }

        // THE FLARE - the studio's most-used single shot. A centred 4-point star
        // with a drawn-out horizontal streak through it, shown at the exact
        // frame of the hit. In-place; no camera shake committed to it.
        internal static void Flare(Vector3 p, Color col, float size, float life = 0f)
        {
            var cam = ScreenFx.Cam;
            // No camera, no flare, since it is built on the camera's axes to face the screen.
            if (cam == null) return;
            Vector3 right = cam.transform.right, up = cam.transform.up;
            // Streak lengths: coloured 18*size, white 8*size, vertical 4.4*size.
            Glyphs.Line(p - right * size * 9f, p + right * size * 9f, size * 0.12f, Pal.A(col, 0.75f), life);
            Glyphs.Line(p - right * size * 4f, p + right * size * 4f, size * 0.05f, Pal.A(Color.white, 0.95f), life);
            Glyphs.Line(p - up * size * 2.2f, p + up * size * 2.2f, size * 0.06f, Pal.A(col, 0.5f), life);
            Glyphs.Star(p, size * 1.4f, Pal.A(Color.white, 0.95f), life);
            Glyphs.Glow(p, size * 0.3f, size * 2.2f, Pal.A(col, 0.6f), life);
        }

        // SPEED LINES radiating from a point - short white tapered rays bursting
        // outward, the studio's way of showing an impact without moving the
        // camera.
        internal static void BurstLines(Vector3 p, Color col, float r, int n, float life)
        {
            for (int i = 0; i < n; i++)
            {
                Vector3 d = Random.onUnitSphere;
                // Rays start 15–40% of r out and end at 70–140%, leaving the centre open.
                float a = r * Random.Range(0.15f, 0.4f), b = r * Random.Range(0.7f, 1.4f);
                Glyphs.Line(p + d * a, p + d * b, r * Random.Range(0.02f, 0.06f),
                    Pal.A(Random.value < 0.4f ? Color.Lerp(col, Color.white, 0.55f) : col, 0.85f), life);
            }
        }

        // IMPACT FRAMES - a handful of WHOLLY WHITE flashes in quick succession
        // over a still world, then the colour, then a SECOND colour (the studio's
        // Goku/Vegeta technique), then pure white taking 175ms to clear. Every
        // open on a building, a body, a wing.
        // Throttled: during a grapple this would otherwise fire several times a
        // second and strobe the player. The real extra cost is that it bumps the
        // GLOBAL timescale, and ScreenFx applies it through a propagating name
        // scan - so the worst case is a visible stutter, not a crash.
        private static float lastFrames = -10f;
        internal static void ImpactFrames(Vector3 at, Color col, int beats = 3, float gap = 0.09f)
        {
            // Within 1.5 s of the last full burst, only a short hitstop plays. Unscaled time keeps
            // timescale changes from stretching this window.
            if (Time.unscaledTime - lastFrames < 1.5f)
            {
                ScreenFx.Hitstop(0.08f, 0.05f);
                return;
            }
            lastFrames = Time.unscaledTime;
            ScreenFx.Impact(at, Element.Steel, 1.3f, true, col);
            // With beats = 3, follow-ups land at gap (0.8 strength, col) and 2*gap (0.6 strength,
            // lightened). beats of 1 or less gives a single impact.
            for (int i = 1; i < beats; i++)
            {
                float k = 1f - i * 0.2f;
                var c = i % 2 == 0 ? Color.Lerp(col, Color.white, 0.5f) : col;
                // c and k are declared inside the loop, so each delayed call keeps its own values.
                Vfx.After(gap * i, () => ScreenFx.Impact(at, Element.Steel, 1f * k, true, c, k));
            }
            ScreenFx.Wash(col, 0.25f, 0.010f, 0.08f, 0.4f);
        }

        // WHEN A KAIJU IS HIT - the studio's full beat, and then MORE. Impact
        // frames over a held world, speed lines, a brief whole-screen flash,
        // embers floating off the GROUND FROM BENEATH the body, camera shake
        // with rumble, hitstop with recovery drop, and a stuck-on reaction
        // point.
        internal static void Hit(Vector3 at, float girth, Color col, Color core)
        {
            ImpactFrames(at, col, 2, 0.08f);

            // Hitstop + shake on top of the frames. ShakeAt is ScreenFx's own
            // whole-volume impact - it throws the render transform of the
            // terrain, sparks, water and VFX volumes alongside the camera, and
            // damps to a RECOVERY drop at rest rather than a snap. The rest of
            // the hit is all non-moving geometry, which is the studio grammar.
            ScreenFx.Hitstop(0.16f, 0.03f);
            ScreenFx.ShakeAt(at, 1.4f, 0.4f);

            // STUCK ON: the reaction-point burst that stays planted, so the
            // beat still reads while the world is held still.
            Glyphs.Star(at, girth * 3.5f, Pal.A(Color.Lerp(core, Color.white, 0.4f), 0.9f), 0.14f);
            BurstLines(at, col, girth * 6f, 20, 0.20f);

            // The Kamehameha ring flash: a flat disc the full size of the
            // strike, over a world this motion is not applied to.
            Glyphs.Ring(at, Quaternion.LookRotation(Vector3.up), girth * 0.6f,
                girth * 6f, 0.35f, Pal.A(col, 0.55f));
            // And one folded toward the camera, which is where most kaiju hits
            // are FROM - a sphere of white flame through the body, not a
            // poster stuck to it.
            Vector3 cf = ScreenFx.Cam != null
                ? (ScreenFx.Cam.transform.position - at).normalized : Vector3.forward;
            Glyphs.Ring(at, Quaternion.LookRotation(cf), girth * 0.5f,
                girth * 4f, 0.25f, Pal.A(core, 0.5f));

            Flare(at, col, girth * 1.6f, 0.30f);

            // LIGHTNING at the reaction point - the studio cuts to lightning when
            // a hit needs to land "in the grain". Six strikes, forked, between
            // points scattered round the body and the spot that took the hit.
            for (int i = 0; i < 6; i++)
                Bolt(at + Random.onUnitSphere * girth * 0.4f,
                     at + Random.onUnitSphere * girth * Random.Range(1.2f, 2.4f),
                     girth * 0.09f, Pal.A(col, 1f), core, girth * 0.35f, 1, 0.16f);

            // A shower of white-hot shards off the strike, raining down under
            // gravity.
            Fx3D.Sparks(at, Vector3.up, 40, 24f, Color.white, col, 0.08f);

            // EMBERS floating off the GROUND FROM BENEATH the body.
            Embers(at, col, 40, girth * 2f);

            // The hit's own light - a burst in the kaiju's colour regardless of
            // CaptureTint, and gone on its own.
            Vfx.Light(at, col, girth * 30f, 6f, 0.4f);
        }

        internal static void Embers(Vector3 p, Color col, int n, float spread)
        {
            for (int i = 0; i < n; i++)
            {
                // Embers start within spread of p and rise at 2–6 upward plus a scatter of up to
                // 2.5*spread.
                Vector3 v = Random.insideUnitSphere * spread * 2.5f + Vector3.up * Random.Range(2f, 6f);
                Particles.Emit(true, p + Random.insideUnitSphere * spread, v,
                    Color.Lerp(Color.white, col, 0.4f), col,
                    Random.Range(0.08f, 0.22f), 0.02f,
                    Random.Range(0.8f, 2f), -0.6f, 0.6f, 0f, true);
            }
        }

        // DIVINE POWER-UP - the flip-book cuts the studio uses for a
        // transformation - a held face to the camera with speed lines converging, a
        // dome flash, a climbing column, and the white spike drawn out
        // through the middle of it. Held on the still, which is the whole
        // point: this is a cut, not an ability doing 1.6x.
        internal static void Divine(Vector3 at, Vector3 ground, float sc,
            Color gold, Color hot)
        {
            ImpactFrames(at, gold, 3, 0.10f);
            ScreenFx.Wash(new Color(1f, 0.97f, 0.85f), 0.85f, 0.020f, 0.20f, 1.2f);
            // A held god shakes the camera hard at the cut.
            ScreenFx.Shake(1.6f, 0.7f);

            Flare(at, gold, 16f * sc, 0.9f);
            Fx3D.Flash(at, hot, 240f * sc, 12f, 1.4f);

            // A HUGE ring scaling up over a still world.
            VfxDome.Spawn(at, 2f * sc, 30f * sc, 0.7f, 0.5f, 1.4f, gold, Color.white, 0.9f);
            VfxDome.Spawn(at, 6f * sc, 55f * sc, 1.1f, 0.2f, 1f, new Color(1f, 0.95f, 0.75f), Color.white, 0.35f);

            // A column climbing into the sky on a held ground.
            Glyphs.Line(ground, ground + Vector3.up * 260f * sc, 9f * sc,
                Pal.A(gold, 0.5f), 1.6f);
            Glyphs.Line(ground, ground + Vector3.up * 260f * sc, 3f * sc,
                Pal.A(Color.white, 0.9f), 1.2f);

            // RADIAL SPEED LINES in both directions off the one point.
            for (int i = 0; i < 28; i++)
            {
                Vector3 d = Random.onUnitSphere;
                // Keeps y at 0.1 or more before normalizing, so every line points upward.
                d.y = Mathf.Abs(d.y) * 0.8f + 0.1f; d.Normalize();
                Glyphs.Line(at + d * 3f * sc, at + d * Random.Range(40f, 80f) * sc,
                    Random.Range(0.8f, 2.2f) * sc,
                    Pal.A(Random.value < 0.5f ? gold : Color.white, 0.35f),
                    Random.Range(0.8f, 1.4f));
            }

            // Concentric rings thrown out along each axis in turn - on flat
            // ground this reads as a cross; in flight, as geometry in space.
            for (int i = 0; i < 4; i++)
            {
                Fx.Ring(at, Fx.Rot(Vector3.up, Vector3.forward), 3f * sc,
                    (30f + 14f * i) * sc, 0.9f + 0.2f * i,
                    Pal.A(i % 2 == 0 ? gold : Color.white, 0.6f));
                Fx.Ring(at, Random.rotation, 2f * sc, (18f + 8f * i) * sc,
                    0.6f + 0.15f * i, Pal.A(hot, 0.55f));
            }
            Fx.Ring(ground + Vector3.up * 0.4f, Fx.Rot(Vector3.up, Vector3.forward),
                4f * sc, 70f * sc, 1.4f, Pal.A(gold, 0.5f));

            // Debris AND EMBERS rising off the ground.
            for (int i = 0; i < 40; i++)
            {
                Vector3 d = Random.onUnitSphere;
                Particles.Emit(true, at + d * 2f * sc, d * Random.Range(8f, 20f) * sc + Vector3.up * 3f,
                    Color.white, gold, Random.Range(4f, 9f) * sc, 2f * sc,
                    Random.Range(0.8f, 1.6f), 0f, 1.8f, 0f, true);
            }
            // CRACKS in the ground radiating from where the power is drawn up.
            for (int i = 0; i < 14; i++)
                Fx.GroundCrack(Fx.Ground(ground + Quaternion.Euler(0f, i * 25.7f, 0f)
                        * Vector3.forward * Random.Range(6f, 22f) * sc + Vector3.up * 40f, 80f, out _),
                    Vector3.up, Random.Range(3f, 6f) * sc, true, true, false);

            Fx3D.DustBlast(ground, 6f * sc * Titans.Smoke);

            // HUNDREDS OF TINY RISING PARTICLES through the whole column - one
            // batch, nothing recurring (a continuous recurring emitter is out of
            // scope and unneeded).
            for (int i = 0; i < 160; i++)
            {
                Vector3 jo = at + Random.insideUnitSphere * 40f * sc
                           + Vector3.up * Random.Range(0f, 25f) * sc;
                // The column particles drift slowly downward over 2.5–5 s.
                Particles.Emit(true, jo, Random.insideUnitSphere * 2f + Vector3.down * Random.Range(0.5f, 2f),
                    Color.white, gold,
                    Random.Range(0.15f, 0.4f) * sc, 0.05f, Random.Range(2.5f, 5f), 0.15f, 0.5f, 0f, true);
            }
            Embers(at, gold, 60, 8f * sc);

            // SPEED LINES - radial white streaks all round the burst.
            BurstLines(at, Color.white, 60f * sc, 40, 0.4f);
        }

        // THE ELEMENT OF WHOEVER TOUCHED IT - so a hit reads in the energy it
        // actually struck: an Alakazam's ray over a Meta's, Phoenix's flame over
        // Mothra's gold. Nobody to recognise falls through to a plain one.
        // The colour of whoever touched it. Settled once, in one place -
        // everyone else asks here.
        internal static void ColOf(UnitRef by, out Color col, out Color core)
        {
            // This default stands when by is null or matches none of the kinds. The first set
            // field, in this order, decides.
            col = new Color(1f, 0.9f, 0.6f); core = Color.white;
            if (by == null) return;
            if      (by.beast   != null) { col = BePal.Ray;  core = BePal.RayCore; }
            else if (by.phoenix != null) { col = PhPal.Flame; core = PhPal.Pale; }
            else if (by.mothra  != null) { col = MoPal.Gold;  core = MoPal.GoldHot; }
            else if (by.hydra   != null) { col = new Color(1f, 0.78f, 0.25f); core = new Color(1f, 0.95f, 0.72f); }
            else if (by.levi    != null) { col = new Color(1f, 0.82f, 0.45f); core = Color.white; }
        }
    }
}
