/*
 * Turns the recorded beam trail into a chain of ground blasts that go off one after another. The
 * trail is copied and padded with points between the beam's start and its last point, wherever
 * those points lie near the floor. The shared trail state is then cleared, and up to 18 blasts are
 * scheduled evenly over the points, each a little later than the one before. When a blast runs, it
 * uses GroundOf to decide whether it is near the floor: grounded blasts also crack, dust and
 * strike the world, and the final blast adds a flash and a ring.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Destoroyah
    {
        /// <summary>The beam's trail along the ground goes off in a chain of blasts.</summary>
        private void BeamDetonate()
        {
            if (beamTrail.Count == 0) return;
            List<Vector3> pts = new List<Vector3>(beamTrail);
            Vector3 impact = pts[pts.Count - 1];
            float dist = (impact - beamTrailFrom).magnitude;
            // For example, a distance of 35·S gives (int)3.5 = 3 segments, so points are added at
            // 1/3 and 2/3 of the way. Under 20·S, the loop adds nothing.
            int segs = Mathf.Min(6, (int)(dist / (10f * S)));
            for (int i = 1; i < segs; i++)
            {
                Vector3 p = Vector3.Lerp(beamTrailFrom, impact, i / (float)segs);
                // Inserting at i-1 keeps the padded points in start-to-impact order ahead of the
                // recorded trail. Only points within 10·S of the floor are added.
                if (p.y - GroundOf(p).y < 10f * S) pts.Insert(Mathf.Min(i - 1, pts.Count), p);
            }
            float width = Mathf.Max(0.5f * S, beamTrailW);
            // Clearing is done here and is safe, because the blasts use the copy in pts, not the
            // shared trail.
            beamTrail.Clear(); beamTrailW = 0f;
            int burst = Mathf.Min(18, pts.Count);
            Vector3 mid = Vector3.zero;
            for (int i = 0; i < pts.Count; i++) mid += pts[i];
            mid /= pts.Count;
            // A width of 0.85·S gives a scale of 1, and the result is held between 0.6 and 1.6.
            float scale = Mathf.Clamp(width / (0.85f * S), 0.6f, 1.6f);
            float t0 = 0.18f;
            Sfx.Cue(KaijuCue.DesBeamExplosion, mid);
            for (int i = 0; i < burst; i++)
            {
                // This spreads the blasts evenly over the points. With 30 points, i=17 picks index
                // 29. The burst==1 case avoids dividing by zero.
                int idx = burst == 1 ? 0 : Mathf.RoundToInt(i * (pts.Count - 1f) / (burst - 1f));
                Vector3 p = pts[idx];
                bool last = i == burst - 1;
                float sz = (last ? 5f : 3.2f + UnityEngine.Random.value) * S * scale;
                // These are per-iteration copies, so each delayed blast captures its own point and
                // index.
                Vector3 gp = p;
                int n = i;
                // Delays step by 0.06 s from 0.18 s with up to 0.03 s of jitter, so an 18-blast
                // chain ends near 1.2 s.
                Vfx.After(t0 + 0.06f * i + UnityEngine.Random.value * 0.03f, () =>
                {
                    Vector3 g = GroundOf(gp);
                    bool down = gp.y - g.y < 8f * S;
                    Vector3 at = down ? g + Vector3.up * (0.5f * S) : gp;
                    VfxKit.Explosion(at, sz, BlastKind.Crimson, Vector3.up);
                    if (UnityEngine.Random.value < 0.6f) VfxKit.Explosion(at + UnityEngine.Random.insideUnitSphere * sz * 0.6f, sz * 0.7f, BlastKind.Electric);
                    Glyphs.Glow(at, 0.1f * S, sz * 4f, Pal.A(DePal.Magenta, 0.60f), 0.35f, true);
                    Glyphs.Star(at, sz * 2.5f, Pal.A(DePal.Core, 0.70f), 0.12f);
                    if (down)
                    {
                        Fx.GroundCrack(g, Vector3.up, sz * 1.6f, false, false, false);
                        Fx3D.DustBlast(g, sz * 0.9f * Titans.Smoke);
                        for (int k = 0; k < 6; k++)
                            Chunks.Emit(ChunkKind.Rock, g + Vector3.up * 0.5f,
                                Vector3.up * UnityEngine.Random.Range(12f, 24f) + UnityEngine.Random.insideUnitSphere * 10f,
                                Vfx.Dust(g), Pal.Ink, UnityEngine.Random.Range(0.3f, 0.9f) * S, 0.2f, 2.4f, 16f, 0.3f);
                        KaijuWorld.Hit(g, sz * 1.4f, 90f, Vector3.down, Harm.Blunt, Blow.Crush);
                        KaijuWorld.Scar(g, sz, false);
                    }
                    // Unity's overloaded equality makes a destroyed component equal null, so the
                    // unit hit is skipped if the creature is gone by then.
                    if (this != null) HitSmall(at, sz * 1.5f, 1500f, Vector3.up * 14f, 30);
                    if (last)
                    {
                        Fx3D.Flash(at, DePal.Magenta, 90f * S, 8f, 0.5f);
                        Anime.BurstLines(at, DePal.Magenta, sz * 7f, 30, 0.3f);
                        ScreenFx.ShakeAt(at, 2f, 0.6f);
                        Fx.Ring(g + Vector3.up * 0.4f, Fx.Rot(Vector3.up, Vector3.forward), sz, sz * 6f, 0.6f, Pal.A(DePal.Violet, 0.5f));
                    }
                    else if (n % 4 == 0) ScreenFx.ShakeAt(at, 0.8f, 0.2f);
                });
            }
        }

        /// <summary>The floor under a point (it can be fired from the air), else the point lowered a little.</summary>
        private static Vector3 GroundOf(Vector3 p)
        {
            // This probes from 40 units above. NaN means no floor was found, so the point is
            // simply lowered by 2.
            float f = Fx3D.Floor(p + Vector3.up * 40f);
            return float.IsNaN(f) ? new Vector3(p.x, p.y - 2f, p.z) : new Vector3(p.x, f, p.z);
        }
    }
}
