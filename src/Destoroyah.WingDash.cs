/*
 * Two coroutines drive a grapple attack on a giant target and the blade finisher of a wrestle.
 * WingDash winds up, lunges to a point short of the target, grips it with the claws, and then
 * branches on Wins(t): the winner carries the target up, flips, dives into a crater, skids, lifts
 * and throws it, while the loser rears back, drops the grip and shoves the target to the floor. A
 * single GrappleMove object carries the state between phases, and each of its fields is set just
 * before the phase that reads it. WrestleFinish deploys the horn blade, slashes, inflicts
 * bleeding, flings the target and then eases the pose back.
 */
using System.Collections;
using UnityEngine;

namespace FennoVio
{
    partial class Destoroyah
    {
        private enum GripBy { None, Pincer, Claws, Legs }

        private enum MMode { Emerge, Path, Leap, Run, Orbit, Hold, Attached, Gone }

        /// <summary>
        /// The dash only starts on a living giant target, with at least one claw up, wings not
        /// crippled and the body not airborne; otherwise it ends without doing anything.
        /// </summary>
        System.Collections.IEnumerator WingDash(UnitRef t)
        {
            Use("wingdash");
            if (!Alive(t) || !t.Giant || (!ClawUp(0) && !ClawUp(1)) || WingsCrippled || Airborne) yield break;
            // When both claws are up, claw 1 is preferred.
            var s = ClawUp(1) ? 1 : 0;
            var grapple = new GrappleMove { c = Aim(t), t = t, body = this, s = s, sg = Side(s) };
            var run = Over(0.4f, grapple.WindUp);
            while (run.MoveNext()) yield return null;
            Sfx.Cue(KaijuCue.KaijuDash, Chest, 1f);
            VfxKit.Downwash(GroundPos, 0.8f, 2.4f * S);
            Fx3D.DustBlast(GroundPos, 2.5f * S * Titans.Smoke);
            var c = grapple.c;
            var girth = KaijuOps.Girth(t);
            var dir = Flat(c - pos);
            grapple.girth = girth;
            grapple.dir = dir;
            grapple.start = pos;
            // The lunge stops short of the target's foot by its girth plus 5*S along the dash
            // direction; with girth 10 and S 1 that is 15 units back.
            grapple.stop = Foot(t) - dir * (girth + 5f * S);
            run = Over(0.3f, grapple.Lunge);
            while (run.MoveNext()) yield return null;
            // After the lunge the grab is abandoned if the target died, is more than girth+10*S
            // away on the flat, is not free, or cannot be taken. noShove is still unset at this
            // point, so no cleanup is needed.
            if (!Alive(t) || Hydra.Flat(Foot(t), pos) > girth + 10f * S || !Combat.Free(t) || !KaijuOps.Take(t)) yield break;
            bool win = Wins(t);
            grapple.win = win;
            // noShove is set before the grip starts, and every exit after this point sets it back
            // to false.
            noShove = true; GripStart(t, GripBy.Claws, win ? 0.5f : 1f);
            BruteImpact(Aim(t), 0.5f);
            KaijuOps.Cry(t, Aim(t), 1f);
            var hold = Aim(t);
            grapple.hold = hold;
            grapple.next = 0f;
            run = Over(1.3f, grapple.Hold);
            // The hold phase is cut short as soon as the grip is lost.
            while (run.MoveNext())
            {
                if (!GripOn) break;
                yield return null;
            }
            roarK = 0f;
            if (!GripOn) { noShove = false; yield break; }
            if (win)
            {
                calls.Play(KaijuCue.DesPowerRoar, Chest, 0.3f, 1f);
                aloft = true;
                ResetFeet();
                VfxKit.Downwash(GroundPos, 1f, 3f * S);
                Fx3D.DustBlast(GroundPos, 3.5f * S * Titans.Smoke);
                // The carry rises to 24*S above the ground plus the target's girth.
                grapple.top = 24f * S + girth;
                run = Over(1f, grapple.Rise);
                while (run.MoveNext()) yield return null;
                grapple.over = Chest + Vector3.up * (girth + 6f * S) - Fwd * (1f * S);
                run = Over(0.45f, grapple.Flip);
                while (run.MoveNext()) yield return null;
                // The dive starts from the current P3 and lands 14*S ahead on the ground.
                grapple.from = P3; var impact = OnGround(pos + Fwd * (14f * S));
                grapple.impact = impact;
                run = Over(0.45f, grapple.Dive);
                while (run.MoveNext()) yield return null;
                pitchAdd = 0f;
                Crater(impact, 6f * S);
                BruteImpact(impact, 1f);
                Anime.ImpactFrames(impact, DePal.Crimson, 3, 0.08f);
                KaijuOps.Cry(t, Aim(t), 1.2f);
                Share(t, 0.12f);
                aloft = false; ResetFeet();
                // Landing ends the flight, so the altitude and its target are both snapped back to
                // hip height.
                alt = altWant = DpHipY * S;
                grapple.skid0 = pos; grapple.vic0 = gripC;
                run = Over(0.9f, grapple.Skid);
                while (run.MoveNext()) yield return null;
                grapple.lie = gripC;
                run = Over(0.45f, grapple.Lift);
                while (run.MoveNext()) yield return null;
                var throwDir = Fwd;
                grapple.throwDir = throwDir;
                run = Over(0.2f, grapple.Toss);
                while (run.MoveNext()) yield return null;
                Sfx.Play(Sfx.Whoosh, gripC, 1f, 0.6f);
                // The grip is released before the fling so that the target is no longer held when
                // Flung.Send moves it.
                GripEnd(throwDir * (10f * S), false, 0.3f);
                Share(t, 0.08f);
                if (Alive(t)) Flung.Send(t, throwDir, 55f * S, 14f * S, 1.4f);
                noShove = false;
                // The laugh faces the target if it survived, otherwise the chest.
                run = Laugh(0.8f, Alive(t) ? Aim(t) : Chest);
                while (run.MoveNext()) yield return null;
                yield break;
            }
            // The losing branch first rears back as the arms let go, then drops the grip.
            run = Over(0.4f, grapple.Roar);
            while (run.MoveNext()) yield return null;
            DropGrip();
            Sfx.Cue(KaijuCue.Smack, hold, 0.7f);
            LoseContest(0.05f, hold, t);
            // If the target or the monster is gone, the shove and knockdown are skipped.
            if (!Alive(t) || dying) { noShove = false; yield break; }
            // He shoves forward out of the grapple, along the dash direction.
            var shove = new GrappleShove { p0 = pos, grapple = grapple };
            // The shove starts from the position held when the grip was dropped.
            run = Over(0.22f, shove.Shove);
            while (run.MoveNext()) yield return null;
            BruteImpact(Aim(t), 0.8f);
            Share(t, 0.1f);
            // The target is floored along the original dash direction, not its current facing.
            KaijuOps.Floor(t, dir, 12f);
            noShove = false;
            calls.Play(KaijuCue.DesGrowl, Chest, 0.2f, 0.9f);
        }

        System.Collections.IEnumerator WrestleFinish(UnitRef t, Vector3 them, bool answered)
        {
            if (!Alive(t)) yield break;
            // An unanswered wrestle releases the target before the blade comes out.
            if (!answered) DwRelease(t);
            // The fling direction is taken now, before the break move shifts the body.
            var awayDir = Flat(Aim(t) - pos);
            Sfx.Cue(KaijuCue.DesBladeDeploy, HornTip, 1f);
            var breakOut = new WrestleBreakMove { self = this, t = t };
            var run = Over(0.3f, breakOut.Break);
            while (run.MoveNext()) yield return null;
            Sfx.Cue(KaijuCue.DesBladeCut, HornTip, 1f);
            // prevTip is seeded so that the first slash frame draws its trail from the current
            // tip.
            breakOut.prevTip = HornTip + HornDir * (10f * S);
            run = Over(0.22f, (q, h) =>
            {
                // The blade is swung across, trailing from the last tip.
                Vector3 tip = HornTip + HornDir * (10f * S);
                DrawSlicer(10f * S, 1f);
                SlashTrail(breakOut.prevTip, tip, 1f);
                breakOut.prevTip = tip;
            });
            while (run.MoveNext()) yield return null;
            if (!Alive(t)) yield break;
            var hit = Aim(t);
            if (Sfx.IsMetal(t)) Sfx.Cue(KaijuCue.MetalClash, hit, 1f);
            // A target with sgod takes WrestleStruck instead of Share and is not flung below.
            if (t.sgod != null) t.sgod.WrestleStruck(Chest, u);
            else Share(t, 0.12f);
            Bleeding.Inflict(t, u, hit, HornDir, 1.6f, 5f);
            Anime.ImpactFrames(hit, DePal.Blade, 2, 0.07f);
            Anime.BurstLines(hit, DePal.BladeHot, 26f * S, 30, 0.25f);
            ScreenFx.Hitstop(0.16f, 0.03f);
            ScreenFx.ShakeAt(hit, 1.5f, 0.4f);
            if (t.sgod == null && Alive(t)) Flung.Send(t, awayDir, 26f * S, 8f * S, 1.1f);
            // The strike pose is held for the first half, then the blade and lean settle.
            run = Over(1f, (q, h) =>
            {
                float k = Fx.SS(0.5f, 1f, q);
                // At k=0 the horn stays fully out with a lean of -20; at k=1 both are 0.
                hornK = 1f - k;
                lean = -20f * (1f - k);
            });
            while (run.MoveNext()) yield return null;
            // headBusy is only cleared here; the early exits when the target is gone leave it
            // unchanged.
            headBusy = false;
        }
    }
}
