/*
 * Runs Space Godzilla's telekinetic moves as coroutines: a lift-and-throw of one foe, a
 * carry-and-fling of nearby small units, the winning side of an ultimate clash, and a grip
 * standoff. Each timed phase is an Over(duration, step) enumerator that the coroutine steps by
 * hand, yielding one frame per step, so the step runs once per frame. The gripped field marks the
 * held foe and is cleared before release. armSnap holds per-arm pose values, carried and carryAt
 * hold the lifted units between the orbit and the throw, and ClashWin either unknots or closes
 * ultHole.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class SpaceGodzilla : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        private enum Stance { Ground, Levitate, Flight }

        /// <summary>
        /// Charges for 0.35s, then tries to grip. If the grip fails, the foe is only reeled away.
        /// If it holds, the foe is lifted and one of four random throws plays out: up and dropped,
        /// slammed in place, thrown sideways, or thrown away from him.
        /// </summary>
        private IEnumerator TeleStrike(UnitRef t)
        {
            calls.Play(KaijuCue.SgodTk, C, 1f, 0.8f);
            lastTele = Time.time;
            // Arm 1 does the tether and snap pose unless armHurt[1] is set, in which case arm 0
            // does.
            int arm = armHurt[1] ? 0 : 1;
            Vector3 at = Aim(t);
            IEnumerator run = Over(0.35f, (p, e) =>
            {
                TeleFx(at, KaijuOps.Girth(t) * 1.6f, 0.2f);
                Fx.Ring(at, Fx.Rot((at - C).normalized, Vector3.up), 1f * S, p * 10f * S, 1 - p,
                    Pal.A(SgPal.Psy, 0.6f), true, true);
            });
            while (run.MoveNext()) yield return null;
            // The target may have been destroyed or killed during the charge, so he stops before
            // touching it.
            if (t.unit == null || t.Dead) yield break;
            // A failed grip gives a full-size ring, a reel along the flat line from him, and a
            // force share of 0.02 rather than the 0.05 a landed throw gives.
            if (!KaijuOps.Take(t))
            {
                Fx.Ring(at, Fx.Rot((at - C).normalized, Vector3.up), 1f * S, 10f * S, 0.35f,
                    Pal.A(SgPal.Psy, 0.6f), true, true);
                KaijuOps.Reel(t, Flat(at - pos));
                ForceShare(t, 0.02f * TeleK);
                yield break;
            }
            // gripped is set before the lift, and each hold step sets it again every frame.
            gripped = t;
            Vector3 start = Foot(t);
            float girth = KaijuOps.Girth(t);
            // The integer Random.Range excludes its maximum, so kind is 0 to 3 and 3 takes the
            // default case.
            int kind = Random.Range(0, 4);
            Vector3 dir = Flat(start - pos);
            // Crossing up with the flat direction gives a horizontal perpendicular, and its sign
            // is a coin flip.
            Vector3 side = Vector3.Cross(Vector3.up, dir) * (Random.value < 0.5f ? 1 : -1);
            Vector3 up0 = start + Vector3.up * (girth + 2f * S);
            // With S = 1, TeleK = 1 and girth 3, up0 is 5 above the foot and from is 10 above it.
            Vector3 from = up0 + Vector3.up * (5f * S * TeleK), to;
            Vector3 aim0 = Aim(t);
            // He lifts the held foe up off its feet to the throw start.
            run = Over(0.6f, (p, e) =>
            {
                TeleFx(Aim(t), girth * 1.6f, 0.5f + 0.5f * p);
                // Fx.SS eases the lift between the foe's aim point and from.
                KaijuOps.Hold(t, Vector3.Lerp(aim0, from, Fx.SS(0f, 1f, p)), 0f, 0f);
                Tether(arm, Aim(t), 1f);
                gripped = t;
            });
            while (run.MoveNext()) yield return null;
            float rise;
            // Case 0 carries the foe 12*S*TeleK higher in 0.45s. Case 1 drives it to half its
            // girth above the ground below it in 0.2s. Cases 2 and 3 carry it 16 or 20 times
            // S*TeleK sideways or away from him, landing at a girth's height.
            switch (kind)
            {
                case 0: to = from + Vector3.up * (12f * S * TeleK); rise = 0.45f; break;
                case 1: to = OnGround(start) + Vector3.up * girth * 0.5f; rise = 0.2f; break;
                case 2: to = OnGround(start + side * (16f * S * TeleK)) + Vector3.up * girth; rise = 0.4f; break;
                default: to = OnGround(start + dir * (20f * S * TeleK)) + Vector3.up * girth; rise = 0.35f; break;
            }
            run = Over(rise, (p, e) =>
            {
                TeleFx(Aim(t), girth * 1.6f, 1 - p * 0.5f);
                KaijuOps.Hold(t, Vector3.Lerp(from, to, p), 0f, 0f);
                gripped = t;
                armSnap[arm] = p;
                // The ground ring at the target only shows on throws that come down (kind 1 to 3),
                // on foes wider than 4*S, in the second half of the move.
                if (kind != 0 && girth > 4 * S && p > 0.5f)
                    Fx.Ring(to, Fx.Rot(Vector3.up), 1f * S, (3f + p * 6f) * S, 0.3f, Pal.A(SgPal.Magenta, 0.4f));
                Glyphs.Line(C, Vector3.Lerp(Aim(t), from + Vector3.up * girth * 0.5f, p), 1.5f * S, Pal.A(SgPal.Psy, 0.5f), 0.06f, true);
                if (p < 1 && Random.value < 0.5f)
                    Chunks.Emit(ChunkKind.Spark, Foot(t) + Vector3.up * (girth * 0.4f), Vector3.up * (3f * S), SgPal.Psy, SgPal.Crystal,
                        Random.Range(0.08f, 0.12f) * S, 0.02f, 0.25f, 0f, 0.2f, groundY);
            });
            while (run.MoveNext()) yield return null;
            // The upward throw brings the foe back down to from over 0.3s and then releases it
            // with a downward speed of 30.
            if (kind == 0)
            {
                run = Over(0.3f, (p, e) => { KaijuOps.Hold(t, Vector3.Lerp(to, from, p), 0f, 0f); gripped = t; });
                while (run.MoveNext()) yield return null;
                gripped = null;
                KaijuOps.Let(t, Vector3.down * 30f, true);
            }
            else
            {
                gripped = null;
                // Release speed per kind: 20 straight down, 24 along side, 28 along dir.
                Vector3 impact = kind == 1 ? Vector3.down * 20f : kind == 2 ? side * 24f : dir * 28f;
                KaijuOps.Let(t, impact, true);
            }
            // The upward throw lands back at its starting foot; the others land under to.
            Vector3 land = OnGround(kind == 0 ? start : to);
            if (kind == 1)
            {
                // Only the slam deals area damage, with a radius of 2.6 times girth.
                KaijuWorld.Hit(land, 2.6f * girth, 40f, Vector3.down, Harm.Blunt, Blow.Crush);
                Fx.Blast(land, 6f * girth, 26f);
            }
            ForceShare(t, 0.05f * TeleK);
            ScreenFx.Shake(0.9f, 0.3f);
            // Both arms ease from 1 to 0 over 0.3s, whichever arm did the throw.
            run = Over(0.3f, (p, e) => { for (int i = 0; i < 2; i++) armSnap[i] = 1f - p; });
            while (run.MoveNext()) yield return null;
        }

        /// <summary>
        /// Lifts up to the small units that SmallIn finds within 8*S of the target's foot, circles
        /// them for 1s, and flings them all at one point. He stops at once if none are found.
        /// </summary>
        private IEnumerator TeleThrow(UnitRef t)
        {
            calls.Play(KaijuCue.SgodTk, C, 1f, 1f);
            lastThrow = Time.time;
            Vector3 c0 = Foot(t);
            SmallIn(c0, 8f * S, scratch, 8);
            if (scratch.Count == 0) yield break;
            for (int i = 0; i < scratch.Count; i++)
            {
                carried.Add(scratch[i]);
                // carryAt keeps each unit's starting centre at the same index as carried.
                carryAt.Add(scratch[i].Center);
            }
            // The orbit centre is midway between him and the target's foot, 8*S up.
            Vector3 over = Vector3.Lerp(C, c0, 0.5f) + Vector3.up * (8f * S);
            // The small ones are lifted and circle over the space between him and them.
            var orbit = new CarryOrbitScope { owner = this, c0 = c0, over = over };
            IEnumerator run = Over(1f, orbit.orbitStep ?? (orbit.orbitStep = orbit.Orbit));
            while (run.MoveNext()) yield return null;
            // Default aim is 12*S past the target's foot, on the side away from him.
            Vector3 throwAt = c0 + Flat(c0 - pos) * (12f * S);
            // The foe aimed at is the non-giant, uncarried one within 60*S that has the most units
            // within 6*S. Since best starts at 0 and the test is strict, ties keep the earlier foe
            // and a count of 0 never replaces the default.
            int best = 0;
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef u = foes[i];
                if (u.unit == null || u.Dead || u.Giant || carried.Contains(u)) continue;
                if (Hydra.Flat(u.Center, pos) > 60f * S) continue;
                int n = CountIn(u.Center, 6f * S);
                if (n > best) { best = n; throwAt = u.Center; }
            }
            for (int i = 0; i < carried.Count; i++)
            {
                UnitRef u = carried[i];
                if (u.unit == null) continue;
                // Each unit flies toward the aim at speed 50 plus up to 5 of random jitter, and
                // units still alive take Dmg(220) with 0.3 of that velocity as push.
                Vector3 dst = (throwAt - u.Center).normalized * 50f + Random.insideUnitSphere * 5f;
                Hydra.Fling(u, dst);
                if (!u.Dead) Hurt(u, Dmg(220f), dst * 0.3f);
                Crater.Track(u, Hydra.SizeOf(u));
            }
            // Both lists are emptied together so they stay index-aligned for the next throw.
            carried.Clear(); carryAt.Clear();
            Fx.Ring(over, Random.rotation, 1f * S, 10f * S, 0.4f, Pal.A(SgPal.Psy, 0.6f), true, true);
            run = Over(0.3f, orbit.releaseStep ?? (orbit.releaseStep = orbit.Release));
            while (run.MoveNext()) yield return null;
        }

        /// <summary>
        /// Gathers the clash into c for 0.4s, at ultHole's point if there is a hole and otherwise
        /// at the front. He then hurls it at the foe for 0.35s and resolves the hit at the foe's
        /// middle, with one result for a knotted hole and another for everything else.
        /// </summary>
        IEnumerator IClashRole.ClashWin(UltCast me, UltCast foe, Vector3 front)
        {
            UnitRef t = foe.who;
            Vector3 c = ultHole != null ? ultHole.O : front;
            calls.Play(KaijuCue.SgodRoar, C, 0.1f, 1f);
            // He gathers the clash into his hold: the two casts' light pours into the point.
            var grab = new UltCatchScope { owner = this, foe = foe, c = c, t = t };
            IEnumerator run = Over(0.4f, grab.gatherStep ?? (grab.gatherStep = grab.Gather));
            while (run.MoveNext()) yield return null;
            // t itself is checked before t.unit. If the foe is gone, the hole implodes and is
            // dropped so it is not left open.
            if (t == null || t.unit == null || t.Dead)
            {
                if (ultHole != null) ultHole.Implode();
                ultHole = null;
                yield break;
            }
            Vector3 from = c;
            Sfx.Cue(KaijuCue.SgodTk, from, 1f);
            // and hurls it at the foe.
            grab.from = from;
            run = Over(0.35f, grab.throwStep ?? (grab.throwStep = grab.Throw));
            while (run.MoveNext()) yield return null;
            c = Ultimate.Mid(t);
            Anime.ImpactFrames(c, SgPal.Magenta, 3, 0.08f);
            ScreenFx.Hitstop(0.25f, 0.03f);
            Fx3D.Flash(c, SgPal.Psy, 160f * S, 10f, 0.8f);
            Anime.BurstLines(c, Color.white, 60f * S, 60, 0.4f);
            HitSmall(c, 16f * S, 2500f, Vector3.up * 20f, 40);
            // A knotted hole is moved 1.2 girths above the hit and unknotted, and the wound here
            // is 0.2.
            if (ultHole != null && ultHole.IsKnot)
            {
                ultHole.MoveTo(c + Vector3.up * (KaijuOps.Girth(t) * 1.2f));
                ultHole.Unknot(5f * S, 115f * S);
                Ultimate.Wound(this, u, t, 0.2f, 0f, Vector3.zero, true);
                calls.Play(KaijuCue.SgodRoar, C, 0.1f, 1f);
                Sfx.Cue(KaijuCue.UltSpaceGodzilla, c, 1f);
                ScreenFx.Wash(SgPal.PsyDeep, 0.35f, 0.3f, 5f, 1.2f);
            }
            else
            {
                // Otherwise any hole is closed, and the hit is a heavier 0.5 wound with fire and
                // an electric burst.
                if (ultHole != null) { ultHole.Close(true); ultHole = null; }
                VfxKit.Explosion(c, 5f * S, BlastKind.Electric, Vector3.zero);
                for (int i = 0; i < 40; i++)
                {
                    Vector3 dir = Random.onUnitSphere;
                    Particles.Emit(true, c, dir * Random.Range(20f, 40f) * S, Color.white,
                        Random.value < 0.5f ? foe.col : SgPal.Psy,
                        Random.Range(1.5f, 3f) * S, 0.3f * S, 0.5f, 0, 1.5f, 1, true);
                }
                Ultimate.Wound(this, u, t, 0.5f, 0f, Vector3.zero, true);
                Afire.On(u, t, 6f, BlastKind.Electric, 0, 0);
                // The fling is skipped if the wound has already killed the foe.
                if (!t.Dead) Flung.Send(t, Flat(c - C), 60f * S, 18f * S, 1.4f);
            }
        }

        /// <summary>
        /// Squares up for 0.9s, then binds and grips the foe and struggles for 2.6s, with the
        /// result fixed by Wins before the struggle starts. A win reels the foe in and tosses it
        /// down; a loss pushes it back and costs him health.
        /// </summary>
        private IEnumerator TkStandoff(UnitRef t)
        {
            calls.Play(KaijuCue.SgodRoar, C, 1f, 1f);
            KaijuMusic.Moment(u, false);
            // He squares up to the foe: a laugh first, then one hand reaching out to it.
            var clash = new ClashMove { t = t, owner = this };
            IEnumerator run = Over(0.9f, clash.squareUpStep ?? (clash.squareUpStep = clash.SquareUp));
            // The foe is checked every frame of the square-up, not only after it.
            while (run.MoveNext())
            {
                // The square-up aborts before any grip is taken, so nothing needs releasing here.
                if (t.unit == null || t.Dead) yield break;
                yield return null;
            }
            if (t.unit == null || t.Dead) yield break;
            // If the combat gate refuses, the bind fails, or the grip fails, he stops without any
            // effect.
            if (!Combat.May(t)) yield break;
            Combat.Bind(t, Combat.Kind.Hold);
            if (!KaijuOps.Take(t)) yield break;
            gripped = t;

            float girth = KaijuOps.Girth(t);
            Vector3 line = Flat(Foot(t) - pos);
            clash.girth = girth;
            clash.line = line;
            // For example, with S = 1 and girth 3, gap is held between 17 and 33, so a foe 40 away
            // is held at 33.
            clash.gap = Mathf.Clamp(Hydra.Flat(Foot(t), pos), 14f * S + girth, 30f * S + girth);
            // The hold height is never below the foe's girth, even for a foe that is low or at
            // ground level.
            clash.height = Mathf.Max(Aim(t).y - groundY, girth);
            // The palm sits 4.8*S out along the line, 1.8*S up and 0.6*S to his left.
            clash.palm = C + line * (4.8f * S) + Vector3.up * (1.8f * S) + right * (-0.6f * S);
            // The foe is held out along the line, drawn nearer the more he pushes.
            clash.Held = clash.HeldAt;
            Vector3 palm = clash.palm;
            // The impact frame points from the palm to a spot girth + 1.5*S short of where the foe
            // is held at zero push.
            Vector3 d = clash.Held(0f) - line * (girth + 1.5f * S);
            ImpactFrame(palm, d, line);

            KaijuOps.Cry(t, Aim(t), 0.9f);
            bool win = Wins(t);
            clash.win = win;
            clash.push = 0f; clash.crack = 0.3f;

            run = Over(2.6f, clash.struggleStep ?? (clash.struggleStep = clash.Struggle));
            // This uses break rather than yield break so that the cleanup below still runs.
            while (run.MoveNext())
            {
                if (t.unit == null || t.Dead) break;
                yield return null;
            }
            // A foe lost during the struggle drops the grip and turns the dome off with false,
            // unlike the true used on both finished outcomes.
            if (t.unit == null || t.Dead)
            {
                if (gripped == t) gripped = null;
                DomeOff(false);
                yield break;
            }

            if (win)
            {
                DomeOff(true);
                armSnap[0] = 1f;
                calls.Play(KaijuCue.SgodRoar, C, 0.1f, 1f);
                Sfx.Cue(KaijuCue.PowerBlast, Aim(t), 0.8f);
                // He reels the foe in close, then throws it in a high spinning arc.
                clash.start = Aim(t);
                run = Over(0.3f, clash.reelStep ?? (clash.reelStep = clash.Reel));
                while (run.MoveNext()) yield return null;
                // The toss lands 34*S past the foe's foot along the line, on the ground.
                var toss = new TossMove { clash = clash, from = Aim(t), to = OnGround(Foot(t) + line * (34f * S)) };
                run = Over(0.9f, toss.tossStep ?? (toss.tossStep = toss.Toss));
                while (run.MoveNext()) yield return null;
                gripped = null;
                if (t.unit == null || t.Dead) yield break;
                KaijuOps.Let(t, line * 8f, true);
                KaijuOps.Floor(t, line, 6f);
                VfxKit.Impact(OnGround(Foot(t)), Vector3.down * 30f, 3f * S, GroundHit.Crash);
                ScreenFx.Shake(1.6f, 0.45f);
                ScreenFx.Hitstop(0.1f, 0.05f);
                KaijuOps.Cry(t, Aim(t), 1f);
                ForceShare(t, 0.12f);
                run = Over(1.2f, clash.laughStep ?? (clash.laughStep = clash.Laugh));
                while (run.MoveNext()) yield return null;
            }
            else
            {
                DomeOff(true);
                calls.Play(KaijuCue.SgodGrunt, C, 0.1f, 1f);
                Vector3 start = Aim(t);
                // On a loss the foe slides 5*S back toward him along the line over 0.25s before it
                // breaks free.
                run = Over(0.25f, (p, e) =>
                {
                    KaijuOps.Hold(t, Vector3.Lerp(start, start - line * (5f * S), p), 0f, 0f);
                    Glyphs.Line(palm, Aim(t), 1.2f * S, Pal.A(SgPal.Psy, 0.5f), 0.05f, true);
                });
                while (run.MoveNext()) yield return null;
                gripped = null;
                if (t.unit != null && !t.Dead) KaijuOps.Let(t, -line * 4f, false);
                // Losing costs him 12% of maxHp.
                LoseContest(0.12f * maxHp, start, t);
                VfxKit.Strike(C, -line + Vector3.up * 0.3f, 3f * S, Color.white);
                ScreenFx.Hitstop(0.12f, 0.05f);
                ScreenFx.Shake(1.6f, 0.45f);
                calls.Play(KaijuCue.Smack, C, 0.1f, 1f);
                // The knockback is skipped while he is dying.
                if (!dying) Knock(-line);
            }
        }
    }
}
