using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Destoroyah : UnityEngine.MonoBehaviour, IKaiju, IGiant, IClashRole, IClashSwatter
    {
        /// <summary>
        /// Needs a live giant target and at least one raised claw. The outcome is rolled once: a
        /// loss shoves the target aside and pulls back, and a win grips it, beats it with the club,
        /// then releases and floors it.
        /// </summary>
        private IEnumerator FistBarrage(UnitRef t)
        {
            Use("barrage");
            if (!Alive(t) || !t.Giant) yield break;
            if (!ClawUp(0) && !ClawUp(1)) yield break;
            // Claw 1 is preferred when both are up, and sg is the side sign used for the wind-up
            // and for the retreat.
            int s = ClawUp(1) ? 1 : 0;
            float sg = Side(s);
            var flurry = new FlurryMove { c = Aim(t), t = t, body = this, s = s, sg = sg, fs = s };
            float girth = KaijuOps.Girth(t);
            flurry.girth = girth;
            Roar(Chest, 1f, true);
            IEnumerator run = Over(0.8f, flurry.WindUp);
            while (run.MoveNext()) yield return null;
            // Rolled before the dash, so moving during the dash can't change the result.
            bool wins = Wins(t);
            Sfx.Cue(KaijuCue.KaijuDash, Chest, 0.8f);
            Vector3 dir = Flat(flurry.c - pos);
            flurry.start = pos;
            flurry.dir = dir;
            // Stops short of the foot by girth plus 5*S along dir. For example, girth 10 and S 1
            // leave the body 15 units back.
            flurry.stop = Foot(t) - dir * (girth + 5f * S);
            flurry.prev = Claw(s);
            run = Over(0.22f, flurry.Lunge);
            while (run.MoveNext()) yield return null;
            // The target can die during the dash.
            if (!Alive(t)) yield break;
            if (!wins)
            {
                // Perpendicular to the dash, with the side picked 50/50.
                Vector3 away = Vector3.Cross(Vector3.up, dir) * (UnityEngine.Random.value < 0.5f ? 1f : -1f);
                Shove.Send(t, away, girth + 6f * S, 0.3f);
                Sfx.Play(Sfx.Whoosh, Claw(s), 1f, 0.8f);
                // He pulls back out of the dash, turning off to the swinging arm's side.
                Vector3 p0 = pos;
                run = Over(1.1f, (k, L) => { pos = Vector3.Lerp(p0, p0 - dir * (6f * S), Easing.OutCubic(k)); TurnTo(pos + Quaternion.Euler(0f, sg * 90f, 0f) * dir, 280f, L); });
                while (run.MoveNext()) yield return null;
                calls.Play(KaijuCue.DesGrowl, Chest, 0.3f, 0.7f); yield break;
            }
            // A target that isn't free or can't be taken gets a light hit and a reel instead of
            // the grip.
            if (!Combat.Free(t) || !KaijuOps.Take(t))
            {
                Share(t, 0.05f); BruteImpact(Aim(t), 0.7f); KaijuOps.Reel(t, dir); yield break;
            }
            // From here on there is no early exit, so the resets below are reached even when the
            // target dies mid-barrage.
            noShove = true; gripped = t;
            Vector3 vc = Aim(t);
            BruteImpact(vc, 0.9f);
            Share(t, 0.04f);
            KaijuOps.Cry(t, vc, 1.2f);
            // v0 is the grip point at the start; the pummel drifts the held foe on from it.
            flurry.v0 = flurry.vc = vc;
            flurry.hits = 0; flurry.nextHit = 0f;
            run = Over(1.7f, flurry.Pummel);
            while (run.MoveNext())
            {
                // A death skips the rest of the barrage and goes straight to the release.
                if (!Alive(t)) break;
                yield return null;
            }
            vc = flurry.vc;
            run = Over(0.25f, flurry.Finish);
            while (run.MoveNext()) yield return null;
            run = Over(0.1f, (k, L) => { vel *= 0.85f; });
            while (run.MoveNext()) yield return null;
            gripped = null;
            KaijuOps.Let(t, dir * (10f * S), true);
            BruteImpact(vc, 1f);
            Anime.ImpactFrames(vc, DePal.Crimson, 3, 0.07f);
            Share(t, 0.04f);
            if (Alive(t)) KaijuOps.Floor(t, dir, 16f);
            noShove = false;
            run = Laugh(0.7f, Alive(t)?Aim(t):vc);
            while (run.MoveNext()) yield return null;
        }

        /// <summary>
        /// A flight along a cubic curve from here to end (or to where endAt says the end now is),
        /// eased by accel; each runs after the body is placed each frame. tuck folds the wings on
        /// a steep descent.
        /// </summary>
        private IEnumerator FlyPath(Vector3 b1, Vector3 b2, Vector3 end, float dur, float accel, Func<Vector3> endAt, Action<float,float> each = null, bool tuck = true)
        {
            var path = new FlightPath { endAt = endAt, end = end, accel = accel, a = P3, b1 = b1, b2 = b2, last = P3, first = true, owner = this, tuck = tuck, each = each };
            IEnumerator run = Over(dur, path.Fly);
            while (run.MoveNext()) yield return null;
            bankAdd = 0;
        }

        private IEnumerator FlyPincer(UnitRef t)
        {
            Use("pincer");
            // He hovers beside the target with the tail drawn up, hooks it in, and lets it go.
            GutHook(t);
            IEnumerator run = Staged(0.8f, 0.25f, 0.35f);
            while (run.MoveNext()) yield return null;
        }

        private IEnumerator Flyby(UnitRef t)
        {
            Use("flyby");
            Vector3 c = Foot(t);
            Vector3 dir = Flat(c-pos);
            float side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            Vector3 low = PassPoint(t, dir, side, t.Giant ? 0 : 1f*S);
            // Sets the goal height to FlyAlt above ground. With groundY 0, low.y 3 and FlyAlt 20,
            // the lift is 17 and goal.y is 20.
            Vector3 goal = low + dir*(25f*S) + Vector3.up*(FlyAlt-(low.y-groundY));
            Vector3 start = P3, landPos = low + dir*(10f*S);
            // b1 drops 60% of the height gap so the dive swoops down toward the pass point.
            Vector3 b1=start+dir*(8f*S)-Vector3.up*((start.y-low.y)*0.6f), b2=low-dir*(8f*S);
            // The legs reach out on the way down and sweep the target's flank on the way out.
            LegSweep(t, dir, side, low);
            Action<float, float> reach = stage[0], sweep = stage[1];
            IEnumerator run = FlyPath(b1,b2,low,0.65f,1.2f,() => Foot(t), reach, true);
            while (run.MoveNext()) yield return null;
            // Climb-out with wings forced open. The loop below also sets them between ticks.
            run = FlyPath(landPos,goal-dir*(6f*S),goal,0.6f,-0.8f,null, sweep, false);
            while (run.MoveNext())
            {
                wingBeat = 1f;
                wingSpread = 1f;
                yield return null;
            }
            vel = Vector3.zero;
        }

        private IEnumerator GardenRazed(UnitRef t)
        {
            Use("vs");
            bool wins = Wins(t);
            calls.Play(KaijuCue.DesGrowl, HornTip, 1f, 1f);
            float girth = KaijuOps.Girth(t);
            var cut = new SlicerBeamMove { c = Aim(t), t = t, self = this, girth = girth };
            IEnumerator run = Over(0.6f, cut.Draw);
            while (run.MoveNext()) yield return null;
            cut.prev = HornTip;
            for (int k2 = 0; k2 < 3; k2++)
            {
                // Each of the three slashes gets its own random yaw within ±40°.
                var sweep = new SlashSweep { a0 = UnityEngine.Random.Range(-40f, 40f), pass = new SlashPass { k = k2, move = cut } };
                run = Over(0.22f, sweep.Sweep);
                while (run.MoveNext()) yield return null;
                Chunks.Emit(ChunkKind.Blood, HornTip + HornDir * (8f * S), UnityEngine.Random.insideUnitSphere * 6f,
                    BiPal.Sap, BiPal.SapDark, 0.4f * S, 0.15f * S, 1.6f, 10f, 0.3f, groundY);
                Sfx.Cue(KaijuCue.DesBladeCut, HornTip, 0.9f);
            }
            if (!wins) {
                // The garden answers with acid.
                run = Over(0.8f, cut.Spray);
                while (run.MoveNext()) yield return null;
                Fx3D.Puff(HeadPos, Vector3.up * 2f, 2f * S, 6f * S, 1.4f, BiPal.Vapor, BiPal.VaporEnd, false);
                LoseContest(0.17f, Aim(t), t); yield break;
            }
            if (beamKey == 0) beamKey = VfxBeam.NewKey();
            // maw is fixed for the charge, then follows the target while it lives.
            cut.maw = Aim(t) + Vector3.up * (girth*0.6f);
            run = Over(0.5f, cut.Charge);
            while (run.MoveNext()) yield return null;
            run = Over(1.4f, cut.Beam);
            while (run.MoveNext()) yield return null;
            mouthK = 0f;
        }

        private IEnumerator HiveVsGarden(UnitRef t, bool lead)
        {
            // Only the leader calls the rally and sets its result and budget. Joiners just run the
            // charge.
            if (lead) { Use("garden"); hive.Call("garden", t, 5, this); hive.rallyWin = Wins(t); hive.rallyBudget = 0.15f;
                Roar(Chest, 0.7f, false);
            }
            if (!Alive(t)) yield break;
            float girth = KaijuOps.Girth(t);
            var feed = new KinFeedMove { self = this, t = t, girth = girth };
            IEnumerator run = Over(1.4f, feed.Close);
            while (run.MoveNext())
            {
                // The approach ends early once within girth plus 3*S horizontally.
                if (Hydra.Flat(Foot(t), pos) < girth+3f*S) break;
                yield return null;
            }
            run = Over(2.2f, feed.Feed);
            while (run.MoveNext()) yield return null;
        }
    }
}
