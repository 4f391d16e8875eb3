/*
 * Draws and ends continuous beams that callers redraw each frame under an int key, keeping per-key
 * state in the live map between frames. Draw handles the Bastion clip and the black-hole bend,
 * then DrawOne creates or refreshes the key's state, skips detail when the beam is out of view,
 * and hands off to DrawBolt for Electric or DrawRay for the other styles, followed by Ends for the
 * origin and impact. Prune compares each state's frame stamp with the current frame to fire
 * closing bursts, and trims long-idle entries once the map holds more than 64.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    /// <summary>
    /// Atomic has no case of its own in Epal and takes the default palette.
    /// </summary>
    internal enum BeamStyle { Atomic, Electric, Plasma, Laser, Crimson, Frost }

    // One continuous-beam renderer for all six eras. Callers draw the beam every frame;
    // a beam that has not been drawn for a couple of frames is ended by Prune with a
    // closing burst. Electric is drawn as a jagged bolt channel, every other style as
    // layered ribbons built on a fixed basis so the body never flips with the aim.
    internal static class VfxBeam
    {
        /// <summary>
        /// Four colours per style: core is the innermost and brightest layer, mid the middle ribbon
        /// and lights, outer the widest ribbon, and spark the impact sparks.
        /// </summary>
        private struct EP { public Color core, mid, outer, spark; }

        /// <summary>
        /// Keys are spaced 16 apart, so the offsets used internally (key+1 to key+5 for lights and
        /// timers) stay inside one beam's slot. The first call returns 1*16+900000 = 900016 and the
        /// next returns 900032.
        /// </summary>
        public static int NewKey() { return (nextKey++) * 16 + 900000; }

        public static void Draw(BeamStyle style, Vector3 a, Vector3 b, float width, int key)
        {
            // Bastion clips the beam before any black-hole bend.
            if (Bastion.Up) Bastion.Clip(a, ref b);
            // A black hole bends the beam: a straight run up to the split point,
            // then the curved remainder along the bend path.
            int bn; int fromIdx; bool doomed;
            // Bend fills bendPath with bn points and reports the index where the curve leaves the
            // straight run, and whether the beam is swallowed.
            if (BlackHole.Active != null && BlackHole.Bend(a, b, bendPath,
                                                            out bn, out fromIdx, out doomed))
            {
                // Keeps at least one point on each side of the split. For example, fromIdx 0 with
                // bn 20 gives split 1, and fromIdx 25 with bn 20 gives 19.
                int split = Mathf.Clamp(fromIdx, 1, bn - 1);
                // noTip skips the impact effects, because the straight part ends mid-air at the
                // split point rather than at a target.
                DrawOne(style, a, bendPath[split], width, key, true);
                // The curved remainder keeps no per-key state, so it gets no impact effects,
                // timers or closing burst from Prune.
                Curve(style, split, bn, width, doomed);
                return;
            }
            DrawOne(style, a, b, width, key, false);
        }

        /// <summary>
        /// Draws bendPath[from..n) as three stacked ribbons, widest first, using the palette of the
        /// given style.
        /// </summary>
        private static void Curve(BeamStyle style, int from, int n, float width,
                                  bool swallowed)
        {
            // Fewer than two points cannot form a ribbon.
            if (n - from < 2) return;
            EP p = Epal(style);
            float t = Time.time;
            for (int pass = 0; pass < 3; pass++)
            {
                int id = Glyphs.RibbonBegin();
                float rad = pass == 0 ? 3.0f : (pass == 1 ? 1.7f : 0.7f);
                for (int i = from; i < n; i++)
                {
                    // u runs from 0 to 1 across the curve. For example, with from 5 and n 15, i=5
                    // gives 0 and i=14 gives 9/9 = 1.
                    float u = (float)(i - from) / Mathf.Max(1, n - 1 - from);
                    // A swallowed beam narrows quadratically toward a quarter of its width. At
                    // u=0.5 the factor is Lerp(1, 0.25, 0.25) = 0.8125.
                    float fall = swallowed ? Mathf.Lerp(1f, 0.25f, u * u) : 1f;
                    // Only the two outer passes ripple; the core pass stays steady.
                    float wob = pass == 2 ? 1f : 1f + 0.15f * Mathf.Sin(i * 1.3f - t * 30f);
                    Glyphs.RibbonPoint(bendPath[i], width * rad * fall * wob,
                                       pass == 0 ? 0.55f : 1f);
                }
                Glyphs.RibbonEnd(id, pass == 0 ? p.outer : (pass == 1 ? p.mid : p.core),
                                 0f, true);
            }

            Vector3 tip = bendPath[n - 1];
            Glyphs.Glow(tip, 0f, width * 3.0f, Pal.A(p.core, 0.8f), 0f, true);
            // While swallowed, about 40% of frames shed a spark at the tip.
            if (swallowed && Random.value < 0.4f)
                Particles.Emit(true, tip, Random.onUnitSphere * 4f, p.core,
                               Pal.A(p.mid, 0f), width * 0.6f, 0.02f, 0.2f, 0f, 1f, 0.3f, true);
        }

        private static void DrawOne(BeamStyle style, Vector3 a, Vector3 b, float width,
                                    int key, bool noTip)
        {
            // The beam is reported to KaijuWorld before the length check, so even a degenerate
            // beam is passed on.
            KaijuWorld.Beam(style, a, b, width, key);
            Vector3 d = b - a;
            float len = d.magnitude;
            // Returns before any state is created, so a zero-width or very short beam leaves no
            // entry for Prune to end.
            if (len < 0.05f || width <= 0f) return;

            St st;
            if (!live.TryGetValue(key, out st))
            {
                st = new St();
                // The seed is a random phase in [0,100) that keeps beams drawn at the same moment
                // from rippling in step.
                st.seed = Random.value * 100f;
                live[key] = st;
            }
            Vector3 dir = d / len;
            st.style = style;
            st.w = width;
            // on is false on a key's first draw and after Prune has ended it, so a restarted beam
            // gets a fresh start time and muzzle flash.
            if (!st.on)
            {
                st.on = true;
                st.t0 = Time.time;
                st.lastB = b;
                // Placing the last scorch 1000 units above the end point makes the first ground
                // hit pass the distance test in Ends and leave a mark.
                st.lastScorch = b + Vector3.up * 1000f;
                // Zero forces DrawBolt to build its channel on the first frame.
                st.regen = 0f;
                VfxKit.Muzzle(a, dir, width, style);
            }
            // Prune compares this stamp with the current frame to decide whether the beam has
            // stopped.
            st.frame = Time.frameCount;
            st.a = a; st.b = b;

            // A beam out of view is one sphere test instead of every segment, chunk and
            // light; it only keeps its end point current.
            if (!Vfx.Seen((a + b) * 0.5f, len * 0.5f + width * 6f))
            {
                // Keeping the end point current stops a sweep streak from spanning the whole time
                // the beam was out of view.
                st.lastB = b;
                return;
            }

            if (style == BeamStyle.Electric) DrawBolt(st, a, b, dir, len, width, key);
            else DrawRay(st, a, b, dir, len, width, key);
            Ends(st, a, b, dir, width, key, noTip);
            // Updated only after Ends, so the sweep streak in Ends still sees the previous frame's
            // end point.
            st.lastB = b;
        }

        // ---------- continuous ray (atomic, plasma, laser, crimson, frost) ----------

        // A fixed basis, so stepping along the beam never rotates the ribbon.
        private static void Basis(Vector3 dir, out Vector3 u, out Vector3 w)
        {
            // Any vector perpendicular to the beam will do. Crossing with up keeps the choice
            // fixed for a given direction.
            u = Vector3.Cross(dir, Vector3.up);
            // A near-vertical beam makes the cross with up almost zero, so right is used instead.
            if (u.sqrMagnitude < 1e-4f) u = Vector3.Cross(dir, Vector3.right);
            u.Normalize();
            // dir and u are unit length and perpendicular, so w is also unit length and completes
            // the frame.
            w = Vector3.Cross(dir, u);
        }

        private static void DrawRay(St st, Vector3 a, Vector3 b, Vector3 dir, float len,
                                    float width, int key)
        {
            EP p = Epal(st.style);
            float t = Time.time - st.t0;
            float seed = st.seed;
            Vector3 u, w;
            Basis(dir, out u, out w);

            // Hotter styles: atomic and crimson.
            bool hot = st.style == BeamStyle.Atomic || st.style == BeamStyle.Crimson;
            bool lazor = st.style == BeamStyle.Laser;
            // Segment count follows length in steps of about 1.2 widths, clamped to 8..40. For
            // example, len 30 with width 1 gives 25, and len 2 gives 1 and is raised to 8.
            int segs = Mathf.Clamp((int)(len / Mathf.Max(0.3f, width * 1.2f)), 8, 40);
            // Rolled once per frame, so hot beams pulse as a whole.
            float haw = hot ? 0.9f + 0.1f * Random.value : 1f;   // width jitter for the hot styles

            for (int pass = 0; pass < 2; pass++)
            {
                int id = Glyphs.RibbonBegin();
                float rad = pass == 0 ? 3.1f : 1.75f;
                for (int i = 0; i <= segs; i++)
                {
                    float f = (float)i / segs;
                    // arc measures distance along the beam in widths, so ripple wavelengths scale
                    // with beam width.
                    float arc = f * len / width;
                    float wob = lazor
                        ? 1f + 0.06f * Mathf.Sin(arc * 0.6f - t * 40f)
                        : 1f + 0.24f * Mathf.Sin(arc * 0.7f - t * 26f + seed + pass)
                             + 0.12f * Mathf.Sin(arc * 2.3f + t * 41f + pass * 2f);
                    // The ribbon starts at 45% width at the origin and reaches full width 2.2
                    // widths along the beam.
                    float fade = Mathf.Min(1f, 0.45f + arc * 0.25f);
                    float tipBloom = 1f + 0.5f * Fx.SS(0.85f, 1f, f);
                    Glyphs.RibbonPoint(a + dir * (len * f), width * rad * wob * fade * tipBloom
                                       * haw, pass == 0 ? 0.55f : 0.85f);
                }
                Glyphs.RibbonEnd(id, pass == 0 ? p.outer : p.mid, 0f, true);
            }

            // A whiter straight core along the inner edge.
            int ic = Glyphs.RibbonBegin();
            // Single pass with a tiny fast flicker; it has no wobble or fade.
            for (int i = 0; i <= segs; i++)
            {
                float f = (float)i / segs;
                Glyphs.RibbonPoint(a + dir * (len * f),
                                   width * 0.7f * (0.95f + 0.05f * Mathf.Sin(t * 70f + i)), 1f);
            }
            Glyphs.RibbonEnd(ic, p.core, 0f, true);

            // Spiral strands wound around the body; laser has none, atomic has three.
            {
                // Laser gets 0 strands, Atomic 3, and Plasma, Crimson and Frost 2.
                int n = lazor ? 0 : (st.style == BeamStyle.Atomic ? 3 : 2);
                for (int s2 = 0; s2 < n; s2++)
                {
                    int id = Glyphs.RibbonBegin();
                    // Strands start evenly spaced around the beam. With Atomic's 3 strands the
                    // offsets are 0, 2.09 and 4.19 rad, plus the shared seed.
                    float rate = t * (hot ? 9f : 6f) + s2 * Mathf.PI * 2f / n + seed;
                    for (int i = 0; i <= segs; i++)
                    {
                        float f = (float)i / segs;
                        float arc = f * len / width;
                        // The angle grows 0.55 rad per width of length, which winds each strand
                        // into a helix.
                        float rot = rate + arc * 0.55f;
                        float localW = width * (0.95f + 0.35f * Mathf.Sin(arc * 0.9f + t * 13f + s2)) * (hot ? 1f + 0.25f * Random.value : 1f);
                        // Offsets lie in the fixed u/w plane, so the helix keeps its shape as the
                        // aim changes.
                        Glyphs.RibbonPoint(a + dir * (len * f)
                                           + (u * Mathf.Cos(rot) + w * Mathf.Sin(rot)) * localW,
                                           width * 0.14f, 0.8f);
                    }
                    Glyphs.RibbonEnd(id, p.mid, 0f, true);
                }
            }

            // Travelling motes; laser's run faster and each carries a ring.
            int mc = lazor ? 4 : 3;
            for (int i = 0; i < mc; i++)
            {
                // Each mote loops along the beam as a 0..1 fraction, and the motes are spaced 1/mc
                // apart. At 1.7 per second a mote crosses in about 0.59 s.
                float f = Mathf.Repeat(t * (lazor ? 2.6f : 1.7f) + (float)i / mc, 1f);
                Vector3 mp = a + dir * (len * f);
                Glyphs.Glow(mp, 0f, width * (lazor ? 1.4f : 2.0f), Pal.A(p.core, 0.7f), 0f, true);
                if (lazor)
                    Glyphs.Ring(mp, Fx.Rot(dir, Vector3.up), width * 1.6f, width * 1.6f, 0f,
                                Pal.A(p.mid, 0.6f), true, 0.82f);
            }

            // A jagged arc flung off the body on a randomised cadence.
            if (hot && Time.time >= st.arcT)
            {
                // Higher detail shortens the gap. At Detail 1 arcs come every 0.03–0.08 s, and at
                // the 0.3 floor every 0.1–0.27 s.
                st.arcT = Time.time + Random.Range(0.03f, 0.08f) / Mathf.Max(0.3f, Vfx.Detail);
                float arc = Random.Range(0.08f, 0.95f);
                Vector3 side = (u * Random.Range(-1f, 1f) + w * Random.Range(-1f, 1f)).normalized;
                // The arc starts just off the body's surface, somewhere between 8% and 95% of the
                // way along.
                Vector3 orig = a + dir * (len * arc) + side * (width * 0.6f);
                Vector3 end = orig + side * (width * Random.Range(2f, 4.5f))
                              + dir * (width * Random.Range(-1f, 2.5f));
                Glyphs.Bolt(orig, end, width * 0.13f, p.outer, p.core, width * 0.4f, 1, Random.Range(0.05f, 0.1f));
                if (Random.value < 0.3f)
                    Particles.Emit(true, end, side * 6f,
                                   p.core, Pal.A(p.mid, 0f), 0.08f, 0.02f, 0.3f, 4f, 1f, 0.04f);
            }

            // Offset key+3 gives each beam its own haze timer.
            if (Vfx.Rich && VfxKit.Every(key + 3, 0.12f))
                Chunks.EmitX(ChunkKind.Haze,
                             a + dir * (len * Random.Range(0.1f, 0.9f)) + Random.insideUnitSphere * width,
                             Vector3.up * 1.5f, new Color(1f, 0.95f, 0.85f, 0.06f),
                             Color.white, width * 2f, width * 3.5f, 0.6f, -1f, 1f);
            // The light sits at the beam's middle but never more than 25 units from the origin.
            Vfx.KeyLight(key + 1, a + dir * Mathf.Min(len * 0.5f, 25f), p.mid,
                         width * 18f + 6f, 2.5f, hot ? 0.3f : 0.1f);
        }

        // ---------- jagged channel (electric) ----------

        // The channel's sideways offsets are rebuilt on a short clock; the ends stay
        // on the real start and end points.
        private static void DrawBolt(St st, Vector3 a, Vector3 b, Vector3 dir, float len, float width, int key)
        {
            EP p = Epal(st.style);
            Vector3 u, w;
            Basis(dir, out u, out w);
            // path holds 28 offsets, so last is 27.
            int last = st.path.Length - 1;
            float bulk;
            int extra;
            if (Time.time >= st.regen)
            {
                // The channel shape holds for 35–75 ms, then reshapes.
                st.regen = Time.time + Random.Range(0.035f, 0.075f);
                Vector2 pt = Vector2.zero;
                for (int i = 0; i <= last; i++)
                {
                    // Damped random walk: each step adds up to ±0.9 per axis and then shrinks by
                    // 0.75, so each axis stays within (x+0.9)*0.75 = x, i.e. ±2.7.
                    pt += new Vector2(Random.Range(-1f, 1f), Random.Range(-1f, 1f)) * 0.9f;
                    pt *= 0.75f;
                    st.path[i] = pt;
                }
                // The end flashes once on each rebuild.
                Glyphs.Glow(b, 0f, width * 6f, Pal.A(p.core, 0.8f), 0.05f, true);
            }
            // Sideways spread is capped at 2.2 widths or 8% of the length. For example, width 1
            // with len 10 gives 0.8.
            bulk = Mathf.Min(width * 2.2f, len * 0.08f);
            for (int pass = 0; pass < 3; pass++)
            {
                int id = Glyphs.RibbonBegin();
                float rad = pass == 0 ? 4.2f : (pass == 1 ? 1.7f : 0.55f);
                for (int i = 0; i <= last; i++)
                {
                    float f = (float)i / last;
                    // rise is zero at both ends, so the channel is pinned to a and b and bulges in
                    // the middle.
                    float rise = Mathf.Sin(f * Mathf.PI);
                    Vector2 pt = st.path[i];
                    // Width is re-rolled per point every frame, which makes the channel crackle
                    // between rebuilds.
                    Glyphs.RibbonPoint(a + dir * (len * f) + (u * pt.x + w * pt.y) * (bulk * rise * 1.6f), width * rad * (0.7f + 0.3f * Random.value), pass == 0 ? 0.45f : 1f);
                }
                Glyphs.RibbonEnd(id, pass == 0 ? p.outer : (pass == 1 ? p.mid : p.core), 0f, true, pass == 0 ? 0.5f : 0.25f);
            }
            // On about 60% of frames a second bolt runs beside the channel.
            if (Random.value < 0.6f)
            {
                Vector3 sw = u * Random.Range(-1f, 1f) + w * Random.Range(-1f, 1f);
                Vector3 off = sw.normalized * (width * 1.5f);
                Glyphs.Bolt(a + off * 0.3f, b + off, width * 0.35f, p.outer, p.core, bulk * 0.8f, 0, 0f);
            }

            // Side arcs branching off the channel, their count scaled by detail.
            extra = Mathf.Max(1, Mathf.RoundToInt(3f * Vfx.Detail));
            for (int i = 0; i < extra; i++)
            {
                if (Random.value > 0.7f) continue;
                // The integer Random.Range excludes its upper bound, so from lies in 2..24 and
                // stays away from the pinned ends.
                int from = Random.Range(2, last - 2);
                float f = (float)from / last;
                Vector2 pt = st.path[from];
                // Uses the same offset formula as the channel, so each branch starts on the drawn
                // bolt.
                Vector3 origin = a + dir * (len * f) + (u * pt.x + w * pt.y) * (bulk * Mathf.Sin(f * Mathf.PI) * 1.6f);
                Vector3 ahead = dir * Random.Range(0.2f, 0.8f);
                Vector3 sw = u * Random.Range(-1f, 1f) + w * Random.Range(-1f, 1f);
                // Adding a forward part makes branches lean toward the target.
                Vector3 arc = (ahead + sw.normalized).normalized;
                Glyphs.Bolt(origin, origin + arc * (len * Random.Range(0.08f, 0.22f)), width * 0.3f, p.outer, p.core, bulk * 0.5f, 1, 0f);
            }
            // Offset key+5 is this beam's spark timer.
            if (VfxKit.Every(key + 5, 0.05f))
                Particles.Emit(true, a + dir * (len * Random.value), Random.onUnitSphere * 7f,
                               p.core, Pal.A(p.mid, 0f), 0.07f, 0.02f, 0.25f, 3f, 1.5f, 0.04f);
            Vfx.KeyLight(key + 1, a + dir * Mathf.Min(len * 0.5f, 25f), p.mid,
                         width * 20f + 6f, 3f, 0.75f);
        }

        // ---------- origin and impact ----------

        // Origin glow and cone, then at the impact: debris, fire, smoke, ground marks,
        // a ring and a streak while the aim point moves.
        private static void Ends(St st, Vector3 a, Vector3 b, Vector3 dir, float width, int key, bool noTip = false)
        {
            EP p = Epal(st.style);
            float t = Time.time;
            // arc is true only for Electric.
            bool arc = st.style == BeamStyle.Electric;

            // Origin bloom flickers quickly.
            float breath = 1f + 0.2f * Mathf.Sin(t * 37f) + 0.1f * Random.value;
            Glyphs.Glow(a, 0f, width * 2.6f * breath, Pal.A(p.core, 0.9f), 0f, true);
            Glyphs.Glow(a, 0f, width * 5f * breath, Pal.A(p.mid, 0.35f), 0f, true);
            if (!arc) Glyphs.Cone(a, dir, width * 3.2f, width * 1.7f * breath, Pal.A(p.mid, 0.3f), 0f, true);
            Vfx.KeyLight(key + 2, a, p.core, width * 9f + 3f, 2f, 0.2f);
            // Bent beams stop here, after the origin effects.
            if (noTip) return;

            // Impact surface, sampled on a short clock. The normal travels with the
            // result into the venting, the debris and the ring.
            Vector3 g, n;
            // Impact debris and marks run on a 0.05 s clock, while the glows below draw every
            // frame. st.g and st.n carry the last sample to the ring.
            if (Time.time >= st.hitT)
            {
                st.hitT = Time.time + 0.05f;
                // Probes from just above the end point over a range that grows with width, so
                // thicker beams find ground farther off.
                st.ground = Fx.TryGround(b + Vector3.up * (width + 0.5f), width * 2.5f + 2f,
                                         out g, out n);
                st.g = g; st.n = n;
                // Without ground, debris vents back along the beam.
                Vector3 venting = st.ground ? n : -dir;

                for (int i = Vfx.N(arc ? 5f : 7f, b, 2), n2 = 0; n2 < i; n2++)
                {
                    // Sparks mix the beam's reflection, the venting normal and noise, and leave at
                    // 8–20 units per second.
                    Vector3 o = (Vector3.Reflect(dir, venting) * 0.8f + venting * 0.6f + Random.insideUnitSphere * 0.7f).normalized
                                * Random.Range(8f, 20f);
                    Chunks.EmitX(ChunkKind.Spark, b, o, p.spark, p.mid,
                                 0.06f, 0.02f, Random.Range(0.35f, 0.8f), 12f, 0.7f,
                                 st.ground ? g.y + 0.03f : float.NaN);
                }
                // Electric gets no fire.
                if (!arc)
                {
                int flame = Vfx.N(st.style == BeamStyle.Atomic ? 2.4f : 1.4f, b, 1);
                for (int i = 0; i < flame; i++)
                {
                    float sz = width * Random.Range(1.2f, 2.2f);
                    Chunks.EmitX(ChunkKind.Fire, b + venting * (width * 0.5f),
                                 venting * Random.Range(4f, 9f) + Random.insideUnitSphere * 3f + Vector3.up * (st.style == BeamStyle.Atomic ? 6f : 2f),
                                 p.core, p.outer, sz * 0.4f, sz, Random.Range(0.4f, 0.7f), -2f, 2f,
                                 float.NaN, 1.2f, (st.style == BeamStyle.Atomic || st.style == BeamStyle.Crimson) ? (byte)1 : (byte)0);
                }
                }
                // Volumetric smoke pouring up.
                if (Random.value < 0.6f)
                {
                    float sz = width * Random.Range(2f, 3.5f);
                    Chunks.EmitX(ChunkKind.Smoke,
                                 b + venting * width + Random.insideUnitSphere * width,
                                 Vector3.up * Random.Range(2f, 4.5f) + Random.insideUnitSphere,
                                 new Color(0.16f, 0.14f, 0.14f, 0.55f), new Color(0.38f, 0.36f, 0.36f, 0.25f),
                                 sz * 0.5f, sz * 2f, Random.Range(1.6f, 2.8f), -0.9f, 1f, float.NaN, 1.0f, 8);
                }
                if (st.ground)
                {
                    Color dust = Vfx.Dust(g);
                    // Debris is a darker tint of the ground dust colour.
                    Color outer = new Color(dust.r * 0.6f, dust.g * 0.58f, dust.b * 0.55f, 1f);
                    for (int i = Vfx.N(4f, g, 1), n2 = 0; n2 < i; n2++)
                    {
                        Vector3 o = (n * 1.2f + Random.insideUnitSphere - dir * 0.3f).normalized * Random.Range(6f, 15f);
                        float sz = Random.Range(0.08f, 0.22f) * Mathf.Clamp(width, 0.5f, 2.5f);
                        Chunks.EmitX(ChunkKind.Rock, g + n * 0.3f, o, outer, dust,
                                     sz, sz * 0.9f, Random.Range(1.3f, 2.2f), 18f, 0.15f, g.y + 0.03f, 0f, 2);
                    }

                    // Dust skirt, shared with the other ground impacts.
                    if (Random.value < 0.5f)
                        VfxKit.Skirt(g, width * 1.5f, 6f, dust,
                                     Vfx.N(2f, g, 1), dir, 0.6f);

                    // Electric only: about 80% of samples on ground add a surface arc.
                    if (arc && Random.value < 0.8f)
                    {
                        // Radial arcs spread on the surface plane.
                        float ang = Random.value * Mathf.PI * 2f;
                        // Projecting onto the surface plane keeps arcs flat on slopes.
                        Vector3 dirs = Vector3.ProjectOnPlane(new Vector3(Mathf.Cos(ang), 0,
                                                                          Mathf.Sin(ang)), n).normalized;
                        Glyphs.Bolt(g + n * 0.2f, g + n * 0.2f + dirs * (width * Random.Range(4f, 10f)),
                                    width * 0.2f, p.outer, p.core, width * 0.5f, 2, 0.09f);
                    }

                    // A new scorch needs the ground point to move more than about 1.18 widths from
                    // the last one. For example, width 2 needs more than 2.37 units.
                    if ((g - st.lastScorch).sqrMagnitude > width * width * 1.4f)
                    {
                        st.lastScorch = g;
                        Fx.Scorch(g, n, width * 1.6f);
                        Fx.GroundCrack(g, n, width * 2.2f, true, arc, false);
                    }
                }
            }

            // Electric adds random flicker on top of the sine pulse.
            float pulse = 1f + 0.25f * Mathf.Sin(t * 29f) + (arc ? 0.4f * Random.value : 0f);
            Glyphs.Glow(b, 0f, width * 3.4f * pulse, Pal.A(p.core, 0.9f), 0f, true);
            Glyphs.Glow(b, 0f, width * 7.5f * pulse, Pal.A(p.mid, 0.4f), 0f, true);
            if (Random.value < 0.5f) Glyphs.Star(b, width * 4f * pulse, p.core, 0f);
            // The light is pulled back one width along the beam from the impact.
            Vfx.KeyLight(key, b - dir * width, p.mid, width * 16f + 6f, 4.5f, arc ? 0.7f : 0.25f);

            // A ring in the surface plane where there is one, else facing back along the beam.
            if (Time.time >= st.ringT)
            {
                st.ringT = Time.time + (arc ? 0.1f : 0.15f);
                // On ground the ring lies in the surface plane; otherwise it faces back toward the
                // origin.
                Quaternion o = st.ground ? Fx.Rot(st.n, Vector3.forward) : Fx.Rot(-dir, Vector3.up);
                Glyphs.Ring(st.ground ? st.g + st.n * 0.2f : b, o, width * 0.8f,
                            width * 6.5f, 0.3f, Pal.A(p.mid, 0.6f), true, 0.88f, 0.08f);
            }

            // ---------- sweep streak ----------
            // While the aim point is moving, draw a streak between the last two
            // impact points so the beam reads as ploughing instead of stamping spots.
            Vector3 gap = b - st.lastB;
            // Needs a move between half a width and 50 units (2500 = 50²). For example, width 2
            // streaks gaps between 1 and 50 units; larger jumps are treated as a retarget.
            if (gap.sqrMagnitude > width * width * 0.25f && gap.sqrMagnitude < 2500f)
                Glyphs.Line(st.lastB, b, width * 2.4f, Pal.A(p.mid, 0.55f), 0.28f, true);
        }

        // ---------- dissipation ----------

        public static void Prune()
        {
            // An empty map has nothing to end.
            if (live.Count == 0) return;
            int frame = Time.frameCount;

            // Beams not drawn for more than two frames end with a closing burst.
            ending.Clear();
            foreach (KeyValuePair<int, St> pair in live)
            {
                St s = pair.Value;
                // A beam drawn on frame 100 is ended on the first Prune at frame 103 or later.
                if (s.on && frame - s.frame > 2) ending.Add(s);
            }
            for (int i = 0; i < ending.Count; i++)
            {
                St s = ending[i];
                s.on = false;
                // The beam is still marked off; only its burst is skipped.
                if (Vfx.Lod(s.b) <= 0f) continue;

                EP p = Epal(s.style);
                float w = s.w;
                Glyphs.Glow(s.b, w * 2f, w * 9f, Pal.A(p.core, 0.8f), 0.25f, true);
                Glyphs.Ring(s.b, Fx.Face(s.b, Vector3.up), w, w * 8f, 0.35f, Pal.A(p.mid, 0.6f), true, 0.85f, 0.1f);
                // Hot styles end in an explosion: Atomic as fire, Crimson through BlastOf. Other
                // styles scatter sparks instead.
                if (s.style == BeamStyle.Atomic || s.style == BeamStyle.Crimson)
                    VfxKit.Explosion(s.b, w * 1.4f, s.style == BeamStyle.Atomic ? BlastKind.Fire : VfxKit.BlastOf(s.style));
                else
                    for (int i2 = Vfx.N(14f, s.b, 3), i3 = 0; i3 < i2; i3++)
                        Chunks.EmitX(ChunkKind.Spark, s.b, Random.onUnitSphere * Random.Range(6f, 14f),
                                     p.spark, p.mid, 0.06f, 0.02f, Random.Range(0.3f, 0.7f), 10f, 0.8f);

                Glyphs.Glow(s.a, w, w * 4f, Pal.A(p.mid, 0.6f), 0.3f, true);
                // Laser leaves no smoke at the origin.
                if (s.style != BeamStyle.Laser)
                    Chunks.EmitX(ChunkKind.Smoke, s.a, Vector3.up * 2f,
                                 new Color(0.3f, 0.3f, 0.32f, 0.4f), new Color(0.5f, 0.5f, 0.5f, 0.1f),
                                 w, w * 3f, 1.4f, -0.8f, 1.5f, float.NaN, 0.8f);
            }

            // Past 64 entries, states that are off and idle for more than 600 frames are dropped.
            // A later draw with the same key creates a fresh state with a new seed.
            if (live.Count > 64)
            {
                List<int> stale = new List<int>();
                foreach (KeyValuePair<int, St> pair in live)
                    if (!pair.Value.on && frame - pair.Value.frame > 600)
                        stale.Add(pair.Key);
                for (int i = 0; i < stale.Count; i++) live.Remove(stale[i]);
            }
        }

        // Era palettes.
        private static EP Epal(BeamStyle s)
        {
            EP e;
            switch (s)
            {
                case BeamStyle.Electric:
                    e.core = HyPal.BoltCore;
                    e.mid = HyPal.Bolt;
                    e.outer = Pal.A(HyPal.BoltDeep, 0.8f);
                    e.spark = HyPal.BoltCore;
                    break;
                case BeamStyle.Plasma:
                    e.core = MePal.MouthCore;
                    e.mid = new Color(0.85f, 0.65f, 1.0f);
                    e.outer = Pal.A(MePal.Mouth, 0.7f);
                    e.spark = MePal.MouthCore;
                    break;
                case BeamStyle.Laser:
                    e.core = MePal.BeamCore;
                    e.mid = MePal.Beam;
                    e.outer = Pal.A(MePal.Beam, 0.5f);
                    e.spark = MePal.BeamCore;
                    break;
                case BeamStyle.Crimson:
                    e.core = new Color(1f, 0.85f, 0.8f);
                    e.mid = MePal.Rage;
                    e.outer = Pal.A(MePal.Crimson, 0.7f);
                    e.spark = new Color(1f, 0.7f, 0.6f);
                    break;
                case BeamStyle.Frost:
                    e.core = Color.white;
                    e.mid = new Color(0.7f, 0.92f, 1f);
                    e.outer = new Color(0.35f, 0.7f, 1f, 0.6f);
                    e.spark = Color.white;
                    break;
                // Covers Atomic.
                default:
                    e.core = BePal.RayCore;
                    e.mid = BePal.Ray;
                    e.outer = Pal.A(BePal.RayDeep, 0.65f);
                    e.spark = BePal.RayCore;
                    break;
            }
            return e;
        }

        /// <summary>
        /// Per-key beam state, kept across frames and across end and restart.
        /// </summary>
        private class St
        {
            /// <summary>
            /// True between the first draw and Prune ending the beam.
            /// </summary>
            public bool on;
            public bool ground;
            /// <summary>
            /// Frame of the latest draw.
            /// </summary>
            public int frame;
            /// <summary>
            /// Start time that DrawRay's animation phases count from.
            /// </summary>
            public float t0;
            /// <summary>
            /// Next impact sample time.
            /// </summary>
            public float hitT;
            /// <summary>
            /// Next impact ring time.
            /// </summary>
            public float ringT;
            /// <summary>
            /// Next side-arc time for hot styles.
            /// </summary>
            public float arcT;
            public float regen;      // bolt channel offsets and their glow flash are rebuilt on this clock
            public float scorchT;
            /// <summary>
            /// Last width, reused by the closing burst.
            /// </summary>
            public float w;
            public float seed;
            public Vector3 a;
            public Vector3 b;
            /// <summary>
            /// End point from the previous frame, used for the sweep streak.
            /// </summary>
            public Vector3 lastB;
            /// <summary>
            /// Where the last scorch was placed.
            /// </summary>
            public Vector3 lastScorch;
            public Vector3 g;        // surface point
            public Vector3 n;        // surface normal
            public BeamStyle style;
            /// <summary>
            /// Sideways offsets of the electric channel in the u/w basis, rebuilt by DrawBolt.
            /// </summary>
            public readonly Vector2[] path = new Vector2[28];
        }

        /// <summary>
        /// Beam states by key.
        /// </summary>
        private static readonly Dictionary<int, St> live = new Dictionary<int, St>();
        /// <summary>
        /// Reused list of beams Prune ends this call.
        /// </summary>
        private static readonly List<St> ending = new List<St>(8);
        /// <summary>
        /// Advanced by NewKey.
        /// </summary>
        private static int nextKey = 1;

        // Scratch buffer for the black-hole bend path.
        private static readonly Vector3[] bendPath = new Vector3[40];
    }
}
