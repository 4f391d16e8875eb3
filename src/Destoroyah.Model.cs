/*
 * Defines Destoroyah's abilities, body points, chest effects and rig construction. The two
 * abilities are coroutines. Each spends energy, animates pose fields such as crouch, charge and
 * roarK through Over, and then applies its effect. Evolution itself only opens a six-second window
 * that EvolveTick works through frame by frame. The body-point properties read world positions
 * from the rig for the current form, or estimate them from P3 while poseSet is false or there is
 * no rig. BuildModel must run for a form before those rig reads are meaningful, because it creates
 * the rig and resolves every bone index they use.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace FennoVio
{
    /// <summary>Destoroyah: one kaiju with four forms (perfect, flying, aggregate, crawling),
    /// each built on its own rig. His kit includes a chest burst, a chest ray drawn from a
    /// blooming flower on the perfect form, and an evolution phase that regrows lost parts.</summary>
    internal partial class Destoroyah : MonoBehaviour, IKaiju, IGiant, IClashRole, IClashSwatter
    {
        // ================================================================== abilities

        /// <summary>Oxygen Destroyer burst. Winds up with violet arcs drawn into the chest, then
        /// releases around the chest: every foe within range is hit. Giants take a share of
        /// damage, two oxygen-destroyer effects and a reel away from him; anything smaller is
        /// vaporised.</summary>
        private IEnumerator OxyBurst()
        {
            Use("burst");
            // Spend gates the whole ability: when it returns false the coroutine ends before any
            // wind-up, effect or damage.
            if (!Spend(20f)) yield break;
            calls.Play(KaijuCue.DesGrowl, Chest, 1f, 1f);
            // The wind-up lasts 0.7 s and uses q as a 0-to-1 ramp, so at q=1 crouch is 0.4, charge
            // is 1, mouthK is 0.6 and wingRaise is -10.
            IEnumerator e = Over(0.7f, (q, h) =>
            {
                wingSpread = 0.1f;
                wingRaise = -10f * q;
                crouch = 0.4f * q;
                charge = q;
                mouthK = q * 0.6f;
                if (Per(0.7f, h))
                    Glyphs.Bolt(Chest + Random.onUnitSphere * (6f * S * (1f - q) + GirthM), Chest,
                        0.08f * S, Pal.A(DePal.Violet, 0.8f), DePal.Core, 0.6f * S, 0, 0.04f, 0);
                // The chest glow grows from 2·S to 7·S while its alpha rises from 0.2 to 0.6 over
                // the wind-up.
                Glyphs.Glow(Chest, 0.5f * S, (2f + 5f * q) * S,
                    Pal.A(DePal.Violet, 0.2f + 0.4f * q), 0f, true);
            });
            while (e.MoveNext()) yield return null;

            // The chest position is taken once, so every effect and the range test below share the
            // same centre even if the body moves afterwards.
            Vector3 muzzle = Chest;
            float range = 20f * S;
            Sfx.Cue(KaijuCue.DesBeamExplosion, muzzle, 1f);
            Fx3D.Flash(muzzle, DePal.Violet, 60f * S, 7f, 0.4f);
            // The ring expands to 1.2 times the damage range, slightly past the edge where foes
            // are still hit.
            Fx.Ring(muzzle, Fx.Rot(Vector3.up, Vector3.forward), S, range * 1.2f,
                0.5f, Pal.A(DePal.Magenta, 0.7f), true, true);
            VfxKit.Explosion(muzzle, 2.4f * S, BlastKind.Electric);
            // Sixteen bolts alternate violet (even k) and magenta (odd k), each reaching a random
            // 40% to 100% of the range.
            for (int k = 0; k < 16; k++)
                Glyphs.Bolt(muzzle, muzzle + Random.onUnitSphere * Random.Range(range * 0.4f, range),
                    0.12f * S, Pal.A(k % 2 == 0 ? DePal.Violet : DePal.Magenta, 0.9f), DePal.Core,
                    1.2f * S, 1, 0.2f, 0);
            Fx3D.DustBlast(GroundPos, 3f * S * Titans.Smoke);
            ScreenFx.ShakeAt(Chest, 1.2f, 0.35f);
            ScreenFx.Hitstop(0.08f, 0.05f);
            for (int k = 0; k < foes.Count; k++)
            {
                UnitRef t = foes[k];
                if (!Alive(t)) continue;
                // Giants are measured to their surface by subtracting girth. For example, with
                // range 20·S, a giant of girth 5·S whose aim point is 24·S away is hit (24−5=19),
                // while a small unit at that distance is not.
                if ((Aim(t) - muzzle).magnitude - (t.Giant ? KaijuOps.Girth(t) : 0f) > range) continue;
                if (t.Giant)
                {
                    // Each giant in range receives all four calls: a 0.08 share, Oxy with indices
                    // 0 and 3, and a reel along the flat direction from his position to its foot.
                    Share(t, 0.08f);
                    Oxy(t, 0, 25f);
                    Oxy(t, 3, 15f);
                    KaijuOps.Reel(t, Flat(Foot(t) - pos));
                }
                else Vaporise(t, 1200f);
            }
            // The 0.6 s recovery eases every pose field back: wingSpread from 1 to 0.5, wingRaise
            // from 30 to 0, crouch and charge to 0, and roarK from 0.6 to 0, with jawWant copying
            // it.
            e = Over(0.6f, (q, h) =>
            {
                wingSpread = Mathf.Lerp(1f, 0.5f, q);
                wingRaise = 30f * (1f - q);
                crouch = 0.4f * (1f - q);
                charge = 1f - q;
                roarK = 0.6f * (1f - q);
                jawWant = roarK;
            });
            while (e.MoveNext()) yield return null;
        }

        /// <summary>Predatory evolution: a bleeding, sparking wind-up and a roar, then six seconds
        /// in which he regenerates and regrows lost parts one at a time (see EvolveTick).</summary>
        private IEnumerator PredatoryEvolution()
        {
            Use("evolve");
            // Evolution costs 30, against 20 for the burst, and is gated the same way.
            if (!Spend(30f)) yield break;
            calls.Play(KaijuCue.DesGrowl, Chest, 1f, 1f);
            IEnumerator e = Over(1.1f, (q, h) =>
            {
                // The sine crouch peaks at 0.45 halfway through the 1.1 s wind-up and is back at 0
                // when it ends.
                crouch = 0.45f * Mathf.Sin(q * Mathf.PI);
                wingSpread = 0.15f;
                // roarK comes from Fx.SS between q 0.7 and 0.95, and jawWant copies it so the jaw
                // opens with the roar late in the wind-up.
                roarK = Fx.SS(0.7f, 0.95f, q);
                jawWant = roarK;
                eyeK = 1f;
                charge = q;
                // The random jolt is scaled by min(1, h·60), so it reaches its full 0.04 at h of
                // 1/60 or more and shrinks for smaller h.
                Recoil(Random.onUnitSphere, 0.04f * Mathf.Min(1f, h * 60f));
                if (Per(0.5f, h))
                    Chunks.Emit(ChunkKind.Blood, Chest + Random.insideUnitSphere * GirthM,
                        Random.insideUnitSphere * 2f, DePal.Blood, DePal.Ichor,
                        0.2f * S, 0.08f * S, 1f, 6f, 0.3f, groundY);
                if (Per(0.5f, h))
                    Glyphs.Bolt(Chest + Random.insideUnitSphere * GirthM,
                        Chest + Random.insideUnitSphere * GirthM * 1.4f,
                        0.06f * S, Pal.A(DePal.Violet, 0.8f), DePal.Core, 0.4f * S, 0, 0.06f, 0);
            });
            while (e.MoveNext()) yield return null;
            Roar(Chest, 0.9f, true);
            // Only the window is opened here; EvolveTick does the healing and regrowth each frame
            // until evolveUntil passes.
            evolveUntil = Time.time + 6f;
            // Resetting the accumulator means the first regrow comes about 1.5 s into the window,
            // not at once.
            evolveT = 0f;
            Fx.Ring(Chest, Fx.Rot(Vector3.up, Vector3.forward), S, 12f * S,
                0.5f, Pal.A(DePal.Violet, 0.5f), true, true);
        }

        /// <summary>
        /// Runs every frame and returns immediately outside the window opened by
        /// PredatoryEvolution.
        /// </summary>
        private void EvolveTick(float dt)
        {
            if (Time.time >= evolveUntil) return;
            // Heals maxHp·0.1/6 per second, scaled by DeRegen with a floor of 0.2 and capped at
            // maxHp. At DeRegen 1 the full 6 s restores 10% of maxHp; at DeRegen 0 it still
            // restores 2%.
            hp = Mathf.Min(maxHp, hp + maxHp * 0.1f / 6f * dt
                * Mathf.Max(0.2f, Plugin.DeRegen.Value));
            evolveT += dt;
            // Each regrow needs 1.5 s of accumulated dt. Resetting to 0 drops any overshoot, so at
            // most about four regrows fit in one window.
            if (evolveT >= 1.5f)
            {
                evolveT = 0f;
                // Regrow one lost part per tick, in a fixed order.
                int[] order = { 0, 7, 2, 3, 6, 4, 5, 1, 8, 9 };
                // Walks the order and fully regrows (1f) the first part that exists and has
                // partStage above 0, then breaks so only one part returns per interval. When
                // nothing is damaged the interval passes with no regrowth.
                for (int k = 0; k < order.Length; k++)
                    if (HasPart(order[k]) && partStage[order[k]] > 0)
                    {
                        RegrowPart(order[k], 1f);
                        break;
                    }
            }
            // The spark chance per frame is dt·10, about ten sparks a second at any frame rate; it
            // saturates at every frame once dt reaches 0.1.
            if (poseSet && Random.value < dt * 10f)
                Chunks.Emit(ChunkKind.Spark, Chest + Random.insideUnitSphere * GirthM,
                    Vector3.up * 1.5f, DePal.Violet, DePal.Crimson, 0.1f * S, 0.02f,
                    1f, -0.3f, 0.7f, groundY);
        }

        // ==================================================================== anatomy

        private static Vector3 Bez(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float s)
        {
            // Cubic Bézier in Bernstein form: s=0 gives a, s=1 gives d, and s=0.5 gives
            // (a+3b+3c+d)/8.
            float o = 1f - s;
            return o * o * o * a + 3f * o * o * s * b + 3f * o * s * s * c + s * s * s * d;
        }

        /// <summary>Where a mover should steer to meet the foe: the foe's foot plus its smoothed
        /// horizontal velocity times <c>ahead</c>. The velocity is tracked here from position
        /// changes and restarts whenever the tracked foe changes.</summary>
        private Vector3 Lead(UnitRef t, float ahead)
        {
            Vector3 foot = Foot(t);
            // A new target restarts tracking: its current foot is returned with zero velocity, so
            // the first frame never leads on stale data.
            if (!ReferenceEquals(leadOf, t))
            {
                leadOf = t;
                leadLast = foot;
                leadVel = Vector3.zero;
                leadAt = Time.time;
                return foot;
            }
            float dt = Time.time - leadAt;
            // Updates are skipped when almost no time has passed, which avoids dividing the
            // displacement by a near-zero interval.
            if (dt > 0.001f)
            {
                Vector3 v = (foot - leadLast) / dt;
                // A jump of 10·S in one 0.1 s step is 100·S per second, over the 80·S cap. It is
                // treated as zero, so leadVel decays toward zero instead of chasing it.
                if (v.magnitude > 80f * S) v = Vector3.zero;        // a blink: re-dock, don't chase
                // The vertical part is dropped, so the lead is horizontal only, and Damp(4, dt)
                // blends the new sample into the running estimate.
                leadVel = Vector3.Lerp(leadVel, new Vector3(v.x, 0f, v.z), Damp(4f, dt));
                leadLast = foot;
                leadAt = Time.time;
            }
            // For example, a leadVel of 10·S per second with ahead 0.5 puts the steer point 5·S
            // past the foe's foot.
            return foot + leadVel * ahead;
        }

        /// <summary>Where a pass ends. With a nonzero <c>side</c> the point lies beside the foe
        /// on that side; otherwise it lies off the foe back along the approach direction.
        /// <c>up</c> adds height.</summary>
        private Vector3 PassPoint(UnitRef t, Vector3 approach, float side = 0f, float up = 0f)
        {
            Vector3 at = Aim(t);
            float g = KaijuOps.Girth(t);
            Vector3 fwd = Flat(approach);
            // In Unity's left-handed space, Cross(up, forward) points to the right of the
            // approach, so a positive side puts the point on the right.
            Vector3 rt = Vector3.Cross(Vector3.up, fwd);
            // The flank clearance counts the foe's girth and our own body width.
            float off = g * 0.55f + GirthM * 0.7f;
            // With foe girth 10 and GirthM 4, a side pass lies 8.3 to the flank and 3.5+up high. A
            // straight pass lies 7.4 short of the aim point along the approach and 4.5+up high.
            return Mathf.Abs(side) > 0.01f
                ? at + rt * (Mathf.Sign(side) * off) + Vector3.up * (g * 0.35f + up)
                : at - fwd * (g * 0.45f + GirthM * 0.6f) + Vector3.up * (g * 0.45f + up);
        }

        /// <summary>True when the horizontal distance to <c>tg</c> is within 4·S of
        /// <c>standoff</c> and the height offset is within 4·S of <c>height</c>.</summary>
        private bool Reached(Vector3 tg, float standoff, float height)
        {
            Vector3 m = P3 - tg;
            // Both tolerances are 4·S. With S=1 and standoff 20, a horizontal distance of 22
            // counts as reached, while 25 does not.
            return Mathf.Abs(new Vector2(m.x, m.z).magnitude - standoff) < 4f * S
                && Mathf.Abs(m.y - height) < 4f * S;
        }

        /// <summary>Knocked back: thrown away from the incoming direction with a random roll and
        /// the nose jerked up; <c>strength</c> scales the roll, the spasm and the throw.</summary>
        private IEnumerator Rebound(Vector3 incoming, float strength)
        {
            Vector3 dir = Flat(-incoming);
            // The roll sign is a coin flip and its size grows with strength: strength 1 gives
            // ±55°.
            float roll = (Random.value < 0.5f ? -1f : 1f) * (25f + 30f * strength);
            spasmPitch -= 25f * strength;
            Recoil(dir + Vector3.up * 0.5f, 0.6f + 0.4f * strength);
            float a0 = alt;
            // The initial horizontal throw is 16·S per unit of strength along dir; ReboundDrift
            // carries it, the start altitude and the roll through the 0.55 s drive.
            Vector3 v0 = dir * (16f * S * strength);
            var drift = new ReboundDrift { body = this, v0 = v0, a0 = a0, strength = strength, roll = roll };
            IEnumerator e = Over(0.55f, drift.Drive);
            while (e.MoveNext()) yield return null;
            // These additive offsets are cleared only after the drive runs to its end, so the
            // knockback pose does not carry into later motion.
            bankAdd = 0f;
            pitchAdd = 0f;
            wingThrash = 0f;
        }

        /// <summary>Re-approach from far out: a curved flight swinging 70° to a random side of
        /// the foe, ending <c>dist</c> away from it at flying altitude.</summary>
        private IEnumerator Recover(UnitRef t, float dist, float seconds)
        {
            // With no living foe the anchor is placed dist behind his current position, so the arc
            // still has somewhere to swing around.
            Vector3 tg0 = Alive(t) ? Foot(t) : pos - Fwd * dist;
            float side = Random.value < 0.5f ? -1f : 1f;
            Vector3 op = P3;
            Vector3 dir = Flat(pos - tg0);
            // The end point lies dist from the anchor along the anchor-to-him direction turned 70°
            // to the chosen side, raised to FlyAlt plus 4·S.
            Vector3 e0 = tg0 + Quaternion.Euler(0f, side * 70f, 0f) * dir * dist
                       + Vector3.up * (FlyAlt + 4f * S);
            // The first control point is 0.35·dist ahead of where he is now and 3·S up, so the
            // path leaves along his current heading.
            Vector3 s0 = op + Fwd * (dist * 0.35f) + Vector3.up * (3f * S);
            // The second control point is on the same turned line, 0.7·dist from the anchor. With
            // dist 40, e0 is 40 out and x0 is 28 out.
            Vector3 x0 = e0 - Quaternion.Euler(0f, side * 70f, 0f) * dir * (dist * 0.3f);
            IEnumerator e = FlyPath(s0, x0, e0, seconds, -0.6f, null);
            while (e.MoveNext()) yield return null;
            // The path ends 4·S above flying altitude; setting altWant here lets him settle back
            // to FlyAlt afterwards.
            altWant = FlyAlt;
        }

        // The chest flower faces halfway between the heading and the body's forward axis.

        private Vector3 FlowerDir
        {
            get
            {
                Vector3 bodyFwd = bodyQ * Vector3.forward;
                // When bodyQ's forward is near zero length, the heading stands in for it, and a
                // degenerate blend also falls back to Fwd.
                Vector3 d = Vector3.Slerp(Fwd,
                    bodyFwd.sqrMagnitude > 1e-4f ? bodyFwd.normalized : Fwd, 0.5f);
                return d.sqrMagnitude > 1e-4f ? d.normalized : Fwd;
            }
        }

        // The bloom's centre, set forward of the chest along the flower direction.
        private Vector3 FlowerAt => Chest + FlowerDir * (GirthM * 0.8f)
            + Vector3.up * (0.3f * S);

        /// <summary>The flower blooming from the chest: six crimson and blood-red petals with
        /// magenta core lines, opening with <c>k</c>. Only the perfect form has it; a fresh
        /// reveal plays a sound and a flash.</summary>
        private void ChestBloom(float k)
        {
            if (form != DeForm.Perfect || k <= 0.01f) return;   // only the perfect form has the flower
            // The timestamp is refreshed on every draw above k 0.01. The reveal therefore fires
            // only when k exceeds 0.2 after more than 0.8 s without any bloom being drawn, and
            // continuous drawing plays it once.
            if (Time.time - bloomSeenAt > 0.8f && k > 0.2f)     // not seen lately → this is the REVEAL
            {
                Sfx.Cue(KaijuCue.DesBladeDeploy, FlowerAt, 0.7f);
                Fx3D.Flash(FlowerAt, DePal.Magenta, 20f * S, 3f, 0.2f);
            }
            bloomSeenAt = Time.time;
            Vector3 c = FlowerAt;
            Vector3 d = FlowerDir;
            Vector3 rt = Vector3.Cross(d, Vector3.up);
            // When the flower points nearly straight up or down the cross product vanishes, so the
            // body's right axis is used to keep a valid basis for the petals.
            if (rt.sqrMagnitude < 1e-4f) rt = Right;
            rt.Normalize();
            Vector3 up = Vector3.Cross(rt, d).normalized;
            const int petals = 6;
            float span = GirthM * 0.75f;        // the bloom's radius from the chest
            // Only ang·0.2 is applied to each petal, so the fan turns at 0.12 radians per second.
            float ang = Time.time * 0.6f;       // slow rotation of the whole fan
            for (int i = 0; i < petals; i++)
            {
                float a = i * Mathf.PI * 2f / petals + ang * 0.2f;
                Vector3 radial = rt * Mathf.Cos(a) + up * Mathf.Sin(a);
                // Each petal folds back when closed (k=0) and opens forward and outward (k=1).
                Vector3 valveOut = c + radial * (span * (0.55f + 0.45f * k))
                    + d * (span * 0.55f * k) - d * (span * 0.15f * (1f - k));
                Vector3 mid = c + radial * (span * 0.45f) + d * (span * 0.2f * k);
                Glyphs.Line(c, mid, span * 0.36f, Pal.A(DePal.Crimson, 0.9f), 0f, false);
                Glyphs.Line(mid, valveOut, span * 0.22f, Pal.A(DePal.Blood, 0.9f), 0f, false);
                // Magenta core line between the petals, scaling with k.
                Vector3 core = c + (rt * Mathf.Cos(a + 0.5235988f)
                    + up * Mathf.Sin(a + 0.5235988f)) * (span * 0.7f * k);
                Glyphs.Line(c, core, span * 0.12f * k, Pal.A(DePal.Magenta, 0.8f * k), 0f, true);
            }
            // Centre: magenta glow, bright core, an occasional star and violet streak.
            Glyphs.Glow(c, 0.1f * S, span * (0.8f + 2.2f * k), Pal.A(DePal.Magenta, 0.55f * k), 0f, true);
            Glyphs.Glow(c, 0.1f * S, span * (0.4f + 1.0f * k), Pal.A(DePal.Core, 0.85f * k), 0f, true);
            if (PerF(0.5f * k)) Glyphs.Star(c, span * (1.5f + 1.5f * k), Pal.A(DePal.Core, 0.7f), 0.05f);
            if (PerF(0.8f * k))
            {
                Vector3 tip = c + Random.onUnitSphere * (span * 6f);
                Glyphs.Line(tip, Vector3.Lerp(tip, c, 0.7f), 0.12f * S,
                    Pal.A(DePal.Violet, 0.7f * k), 0.08f, true);
            }
            // The light reaches 40·S, and its intensity rises from 3 to 6 as the flower opens.
            Vfx.KeyLight(GetInstanceID() * 8 + 7, c + d * S, DePal.Magenta, 40f * S, 3f + 3f * k, 0.4f);
        }

        /// <summary>The chest ray of the perfect form: a plasma beam from the open flower with
        /// layered blood, violet, crimson, magenta and core lines, three twisting strands, rolling
        /// glows, arcs, an impact glow, ground debris, a key light and a light screen shake.</summary>
        private void ChestRay(Vector3 to, float k)
        {
            if (form != DeForm.Perfect || k <= 0.02f) return;
            // The flower is always drawn fully open while the ray is active, whatever k the ray
            // itself uses.
            ChestBloom(1f);
            // The key is allocated on first use and reused afterwards; the braid draws with
            // chestKey+7, while the world beam and the key light use chestKey.
            if (chestKey == 0) chestKey = VfxBeam.NewKey();
            Vector3 from = FlowerAt;
            // Clip the beam at the barrier while it is up.
            if (Bastion.Up) Bastion.Clip(from, ref to);
            Vector3 axis = to - from;
            float dist = axis.magnitude;
            // Very short beams are skipped, which also keeps the division for dir away from a
            // near-zero length.
            if (dist < 0.5f) return;
            Vector3 dir = axis / dist;
            // One brightness jitter from two sine terms, shared by the width and the end glow.
            float jit = 1f + 0.15f * Mathf.Sin(Time.time * 29f) + 0.08f * Mathf.Sin(Time.time * 73f);
            float width = 4.2f * S * k * jit;
            // Throttles the cue to at most once every 1.6 s, even though this method runs every
            // frame.
            if (Time.time - chestRaySoundAt > 1.6f)     // at most one cue every 1.6 s
            {
                chestRaySoundAt = Time.time;
                Sfx.Cue(KaijuCue.DesUltBeam, from, 1f);
            }
            // Core: the plasma braid.
            VfxBeam.Draw(BeamStyle.Plasma, from, to, width * 1.1f, chestKey + 7);
            // Wide layered envelope under it.
            Glyphs.Line(from, to, width * 4.2f, Pal.A(DePal.Blood, 0.22f * k), 0f, true);
            Glyphs.Line(from, to, width * 2.8f, Pal.A(DePal.VioletDeep, 0.4f * k), 0f, true);
            Glyphs.Line(from, to, width * 1.9f, Pal.A(DePal.Crimson, 0.6f * k), 0f, true);
            Glyphs.Line(from, to, width * 1.2f, Pal.A(DePal.Magenta, 0.9f * k), 0f, true);
            Glyphs.Line(from, to, width * 0.55f, Pal.A(DePal.Core, k), 0f, true);
            // The strands, rolling glows and rings are drawn only when Vfx.Seen accepts the beam's
            // midpoint and length.
            if (Vfx.Seen((from + to) * 0.5f, dist))
            {
                Vector3 rt0 = Vector3.Cross(dir,
                    Mathf.Abs(dir.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                Vector3 up0 = Vector3.Cross(dir, rt0);
                // One segment per 3·S of length, clamped to 8–48: a 60·S beam gets 20 segments and
                // a 300·S beam gets 48.
                int segs = Mathf.Clamp((int)(dist / (3f * S)), 8, 48);
                for (int strand = 0; strand < 3; strand++)
                {
                    Vector3 prev = from;
                    for (int i = 1; i <= segs; i++)
                    {
                        float s = (float)i / segs;
                        // The phase turns a full circle every 5·S along the beam and scrolls with
                        // time. Strand 1 spins the opposite way, and the 2.094 rad offsets space
                        // the three strands a third of a turn apart.
                        float ph = (s * dist / (5f * S) * 6.283f - Time.time * 11f)
                            * (strand == 1 ? -1f : 1f) + strand * 2.094f;
                        // The helix radius swings between 0.9 and 1.5 times the width along the
                        // beam.
                        float rad = width * (1.2f + 0.3f * Mathf.Sin(s * 14f + Time.time * 7f));
                        Vector3 p = from + axis * s + (rt0 * Mathf.Cos(ph) + up0 * Mathf.Sin(ph)) * rad;
                        Glyphs.Line(prev, p, width * 0.14f, Pal.A(
                            strand == 0 ? DePal.Magenta : strand == 1 ? DePal.Violet : DePal.Crimson,
                            0.8f * k), 0f, true);
                        prev = p;
                    }
                }
                // Glows rolling down the beam body.
                for (int i = 0; i < 4; i++)
                {
                    // Four glows sit a quarter of the beam apart and wrap from end to start, each
                    // pass taking about 0.56 s.
                    float s = Mathf.Repeat(Time.time * 1.8f + i * 0.25f, 1f);
                    Glyphs.Glow(from + axis * s, 0.1f * S, width * 2.6f, Pal.A(DePal.Core, 0.45f * k),
                        0f, true);
                }
                if (PerF(0.25f * k))   // rings along the body
                    Fx.Ring(from + axis * Random.value, Fx.Rot(dir, Vector3.up), width * 0.8f,
                        width * 3.2f, 0.18f, Pal.A(DePal.Magenta, 0.5f * k), true, true);
            }
            // Arcs and star-flares.
            for (int i = 0; i < 4; i++)
                if (Random.value <= 0.6f)
                {
                    float s = Random.value;
                    Glyphs.Bolt(from + axis * s + Random.insideUnitSphere * width,
                        from + axis * Mathf.Clamp01(s + 0.15f) + Random.insideUnitSphere * (width * 3f),
                        width * 0.12f, Pal.A(Random.value < 0.5f ? DePal.Violet : DePal.Magenta, 0.9f * k),
                        DePal.Core, width * 0.7f, 1, 0f, 0);
                }
            Glyphs.Glow(to, 0.1f * S, width * 5f * jit, Pal.A(DePal.Magenta, 0.75f * k),
                0f, true);
            Glyphs.Glow(to, 0.1f * S, width * 2.2f, Pal.A(DePal.Core, 0.9f * k), 0f, true);
            if (PerF(0.6f))
                Fx3D.Sparks(to, -dir + Vector3.up, 8, 18f, DePal.Core, DePal.Magenta, 0.07f);
            Vector3 ground = OnGround(to);
            // Ground blasts, dust and rock chunks appear only when the beam's end is within 6·S
            // above the floor below it.
            if (to.y - ground.y < 6f * S && PerF(0.5f * k))
            {
                Fx.Blast(ground, 5f * S * k, 12f);
                Fx3D.DustPuff(ground, 3f * S * Titans.Smoke);
                // Rock chunks kicked up where the beam meets the ground.
                Chunks.Emit(ChunkKind.Rock, ground + Vector3.up * 0.4f,
                    Vector3.up * 14f + Random.insideUnitSphere * 8f,
                    Vfx.Dust(ground), Pal.Ink, 0.5f * S, 0.2f * S, 1.8f, 16f, 0.3f, groundY);
            }
            // Violet glow and star at the source.
            Glyphs.Glow(from, 0.1f * S, width * 3.5f, Pal.A(DePal.Violet, 0.7f * k),
                0f, true);
            Glyphs.Star(from, width * (2.5f + Random.value), Pal.A(DePal.Core, 0.7f * k), 0.04f);
            KaijuWorld.Beam(BeamStyle.Plasma, from, to, width * 0.8f, chestKey);
            BeamTrail(to, width * 0.6f);
            Vfx.KeyLight(chestKey, to, DePal.Magenta, 90f * S, 6f * k, 0.4f);
            // A small chance per call gives an occasional light shake rather than a constant one.
            if (PerF(0.12f))
                ScreenFx.ShakeAt(from, 0.5f * k, 0.15f);
        }

        // ============================================================= body points

        private float FormScale =>
            form == DeForm.Perfect ? 1.3f
            : form == DeForm.Flying ? 0.75f
            : form == DeForm.Aggregate ? 0.55f
            : 0.22f;

        /// <summary>
        /// Flying form always counts as airborne, perfect form only while aloft, and any form while
        /// carriedFly is set.
        /// </summary>
        private bool Airborne =>
            form == DeForm.Flying || (form == DeForm.Perfect && aloft) || carriedFly;

        /// <summary>
        /// Crippled wings drop the flying form from 11·S to 6·S; every other form flies at 17·S.
        /// </summary>
        private float FlyAlt =>
            form == DeForm.Flying ? (WingsCrippled ? 6f : 11f) * S : 17f * S;

        private float RestAlt
        {
            get
            {
                // While carried, the form's standing body height is returned instead of flight
                // altitude.
                if (Airborne && !carriedFly) return FlyAlt;
                switch (form)
                {
                    case DeForm.Perfect: return DpHipY * S;
                    case DeForm.Flying: return DfBodyY * S;
                    case DeForm.Aggregate: return DaBodyY * S;
                    default: return DcBodyY * S;
                }
            }
        }

        /// <summary>
        /// Built from yaw alone, so Fwd and Right stay horizontal whatever the body pitch or roll.
        /// </summary>
        private Vector3 Fwd => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;

        private Vector3 Right => Quaternion.Euler(0f, yaw, 0f) * Vector3.right;

        private Vector3 P3 => new Vector3(pos.x, groundY + alt, pos.z);

        private Vector3 GroundPos => new Vector3(pos.x, groundY, pos.z);

        /// <summary>
        /// Index 0 gives −1 and any other value gives +1.
        /// </summary>
        private static float Side(int s) => s != 0 ? 1f : -1f;

        private Vector3 Chest
        {
            get
            {
                // Without a pose or rig, the chest is estimated above P3: 3.6·S for the perfect
                // form and 0.4·S for the others.
                if (!poseSet || rig == null)
                    return P3 + Vector3.up * (form == DeForm.Perfect ? 3.6f * S : 0.4f * S);
                switch (form)
                {
                    case DeForm.Perfect: return rig.At(bChest, DpChest * 0.6f, S);
                    case DeForm.Flying: return rig.joint[bSpine];
                    case DeForm.Aggregate: return rig.joint[bChest];
                    default: return rig.joint[bFore];
                }
            }
        }

        private Vector3 HeadPos
        {
            get
            {
                if (!poseSet || rig == null) return Chest + Vector3.up * S;
                switch (form)
                {
                    case DeForm.Perfect: return rig.At(bHead, DpEye, S);
                    case DeForm.Flying: return rig.At(bHead, DfEye, S);
                    case DeForm.Aggregate: return rig.joint[bHead];
                    // The crawl form has no head bone in use here, so its head is placed 0.5·S
                    // ahead of the pelvis.
                    default: return rig.joint[bPelvis] + Fwd * (0.5f * S);
                }
            }
        }

        private Vector3 Mouth
        {
            get
            {
                if (!poseSet || rig == null) return HeadPos + Fwd * S;
                switch (form)
                {
                    case DeForm.Perfect: return rig.At(bHead, DpMouth, S);
                    case DeForm.Flying: return rig.At(bHead, DfMouth, S);
                    case DeForm.Aggregate: return rig.At(bHead, DaMouth, S);
                    default: return rig.At(bPelvis, DcMouth, S);
                }
            }
        }

        private Vector3 HornBase
        {
            get
            {
                if (!poseSet) return HeadPos;
                if (form == DeForm.Perfect) return rig.At(bHead, DpHornBase, S);
                if (form == DeForm.Flying) return rig.At(bHead, DfHornBase, S);
                // For forms without a horn the base is the head and the tip is the mouth, so
                // HornDir then points from head to mouth.
                return HeadPos;
            }
        }

        private Vector3 HornTip
        {
            get
            {
                if (!poseSet) return HeadPos + Fwd * S;
                if (form == DeForm.Perfect) return rig.At(bHead, DpHornTip, S);
                if (form == DeForm.Flying) return rig.At(bHead, DfHornTip, S);
                return Mouth;
            }
        }

        private Vector3 HornDir
        {
            get
            {
                Vector3 d = HornTip - HornBase;
                // Falls back to the heading when base and tip coincide.
                return d.sqrMagnitude > 1e-4f ? d.normalized : Fwd;
            }
        }

        private Vector3 Claw(int s)
        {
            if (!poseSet) return Chest + Fwd * (2f * S);
            switch (form)
            {
                case DeForm.Perfect:
                    Vector3 claw = DpClaw;
                    // The claw offset is kept as authored for s=0 and mirrored in x for s=1; the
                    // aggregate scythe tip below is mirrored the same way.
                    claw.x *= -Side(s);
                    return rig.At(bArm[s][2], claw, S);
                case DeForm.Aggregate:
                    Vector3 scythe = DaScytheTip;
                    if (s == 1) scythe.x = -scythe.x;
                    return rig.At(bScy[s][2], scythe, S);
                case DeForm.Crawl:
                    return rig.At(bPelvis, s == 0 ? DcClawL : DcClawR, S);
                // The flying form has no claws, so the mouth stands in.
                default:
                    return Mouth;
            }
        }

        private Vector3 PincerTip
        {
            get
            {
                if (!poseSet || bTail.Length == 0) return P3 - Fwd * (6f * S);
                int last = bTail[bTail.Length - 1];
                Vector3 tip = form == DeForm.Perfect ? DpPincer
                    : form == DeForm.Flying ? DfPincer
                    : form == DeForm.Aggregate ? DaTailTip
                    : DcTailTip;
                // When tailInit is true the last element of tp is returned instead of the
                // rig-derived tip.
                return tailInit ? tp[tp.Length - 1] : rig.At(last, tip, S);
            }
        }

        private Vector3 WingTip(int s)
        {
            if (!poseSet || bWing[s] == null) return Chest + Right * (Side(s) * 4f * S);
            // Every form except the perfect one uses the flying wing-tip offset, mirrored in x for
            // s=1.
            Vector3 tip = form == DeForm.Perfect ? DpWingTip : DfWingTip;
            if (s == 1) tip.x = -tip.x;
            return rig.At(bWing[s][2], tip, S);
        }

        private Vector3 TailPoint(int i)
        {
            if (!poseSet || bTail.Length == 0) return P3 - Fwd * ((1f + i) * S);
            // The index is clamped, so values past either end return the first or last tail joint.
            return rig.joint[bTail[Mathf.Clamp(i, 0, bTail.Length - 1)]];
        }

        private float GroundAt(Vector3 p)
        {
            // The floor probe starts 6·S above the higher of p and groundY; a NaN result falls
            // back to groundY.
            float y = Fx3D.Floor(new Vector3(p.x, Mathf.Max(p.y, groundY) + 6f * S, p.z));
            return float.IsNaN(y) ? groundY : y;
        }

        private Vector3 OnGround(Vector3 p) => new Vector3(p.x, GroundAt(p), p.z);

        // ==================================================================== rig build

        private void BuildModel()
        {
            // The root and the property block are created once and reused by every rebuild.
            if (root == null) root = new GameObject("TAE_Destoroyah").transform;
            if (mpb == null) mpb = new MaterialPropertyBlock();

            string patch;
            string[] bones;
            string[] parents;
            // Each form selects its own patch name and bone and parent tables; the default branch
            // serves the crawl form.
            switch (form)
            {
                case DeForm.Perfect: patch = "DestoroyahPerfect"; bones = BonesP; parents = ParentsP; break;
                case DeForm.Flying: patch = "DestoroyahFlying"; bones = BonesF; parents = ParentsF; break;
                case DeForm.Aggregate: patch = "DestoroyahAggregate"; bones = BonesA; parents = ParentsA; break;
                default: patch = "DestoroyahCrawl"; bones = BonesC; parents = ParentsC; break;
            }
            var body = new GameObject("body_" + form).transform;
            body.SetParent(root, false);
            rig = new DeRig(patch, bones, parents, body);
            bodyT = body;

            // The pelvis is taken to be bone 0 of every rig.
            bPelvis = 0;
            bSpine = rig["Spine"];
            bChest = rig["Chest"];
            bNeck = rig["Neck"];
            bHead = rig["Head"];
            bJaw = rig["Jaw"];
            bFore = rig["Fore"];
            for (int i = 0; i < 2; i++)
            {
                string s = i == 0 ? "L" : "R";
                // Each limb chain is built only when its first bone exists (index 0 or above);
                // otherwise the slot is null, which WingTip checks for.
                bArm[i] = rig["Arm" + s + "0"] >= 0
                    ? new[] { rig["Arm" + s + "0"], rig["Arm" + s + "1"], rig["Hand" + s] } : null;
                bWing[i] = rig["Wing" + s + "0"] >= 0
                    ? new[] { rig["Wing" + s + "0"], rig["Wing" + s + "1"], rig["Wing" + s + "2"] } : null;
                bHind[i] = rig["Hind" + s + "0"] >= 0
                    ? new[] { rig["Hind" + s + "0"], rig["Hind" + s + "1"] } : null;
                bScy[i] = rig["Scy" + s + "0"] >= 0
                    ? new[] { rig["Scy" + s + "0"], rig["Scy" + s + "1"], rig["Scy" + s + "2"] } : null;
                bThigh[i] = rig["Thigh" + s];
                bShin[i] = rig["Shin" + s];
                bFoot[i] = rig["Foot" + s];
            }

            var tail = new System.Collections.Generic.List<int>();
            // Tail bones are collected from T0 upward and stop at the first missing name, so the
            // tail has at most 12 consecutive joints.
            for (int i = 0; i < 12; i++)
            {
                int idx = rig["T" + i];
                if (idx < 0) break;
                tail.Add(idx);
            }
            bTail = tail.ToArray();

            // Leg tips: per-form tables for the legged forms; the perfect form has none.
            Vector3[] x = form == DeForm.Flying ? DfLegTip : form == DeForm.Aggregate ? DaLegTip
                : form == DeForm.Crawl ? DcLegTip : null;
            if (x != null)
            {
                bLeg0 = new int[8];
                bLeg1 = new int[8];
                legTip = new Vector3[8];
                for (int i = 0; i < 8; i++)
                {
                    // Index i maps to pair i/2+1 and side L for even i, R for odd: i=5 gives
                    // "Leg3R".
                    string n = "Leg" + (i / 2 + 1) + (i % 2 == 0 ? "L" : "R");
                    bLeg0[i] = rig[n + "0"];
                    bLeg1[i] = rig[n + "1"];
                    legTip[i] = x[i];
                }
            }
            else
            {
                // The perfect form gets empty arrays rather than null, so loops over legs simply
                // do nothing.
                bLeg0 = new int[0];
                bLeg1 = new int[0];
                legTip = new Vector3[0];
            }

            // Every entry of shown is reset to −1 after a rebuild.
            for (int i = 0; i < shown.Length; i++) shown[i] = -1f;
            ResetPoseState();

            // The unit quad spans −0.5 to 0.5 and is built once, then kept across rebuilds.
            if (barQuad == null)
            {
                MB m = new MB();
                int a0 = m.V(new Vector3(-0.5f, -0.5f, 0f), Color.white);
                int b0 = m.V(new Vector3(0.5f, -0.5f, 0f), Color.white);
                int c0 = m.V(new Vector3(0.5f, 0.5f, 0f), Color.white);
                int d0 = m.V(new Vector3(-0.5f, 0.5f, 0f), Color.white);
                m.Quad(a0, b0, c0, d0);
                barQuad = m.ToMesh("tae_de_bar");
            }
            // The four bars are created together, so checking barBg alone tells whether any of
            // them exist yet.
            if (barBg == null)
            {
                barBg = Bar();
                barFill = Bar();
                barEnergy = Bar();
                barHive = Bar();
            }
            // The parts look is applied last, after the rig, bone indices and pose state are in
            // place.
            ApplyPartsLook();
        }
    }
}
