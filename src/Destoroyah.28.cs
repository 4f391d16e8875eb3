using System.Collections;
using UnityEngine;

namespace FennoVio
{
    partial class Destoroyah
    {
        private enum GripBy { None, Pincer, Claws, Legs }

        private enum MMode { Emerge, Path, Leap, Run, Orbit, Hold, Attached, Gone }

        System.Collections.IEnumerator WingDash(UnitRef t)
        {
            Use("wingdash");
            // The dash needs a living giant target, at least one raised claw, usable wings and the
            // monster on the ground; otherwise nothing is played or used.
            if (!Alive(t) || !t.Giant || (!ClawUp(0) && !ClawUp(1)) || WingsCrippled || Airborne) yield break;
            // Claw 1 is preferred whenever it is up; claw 0 is used only when claw 1 is down.
            var s = ClawUp(1) ? 1 : 0;
            var sg = Side(s);
            var c = Aim(t);
            var run = Over(0.4f, (u, p) =>
            {
                if (!Alive(t)) return;
                // Phase windows of p: up to 0.25 rise, 0.25 to 0.55 reach, 0.55 to 0.8 land and
                // close, then settle.
                if (p < 0.25f) { chest.localRotation = L(P3, Vector3.right, -3.5f * u * sg); WingLift(u, 0.25f, -0.02f); alt = Mathf.Lerp(altHold, altHold + 3f * S, u); WingRim(sg, -1f, 0.5f); }
                else if (p < 0.55f)
                {
                    bud.localRotation = L(P5, Vector3.right, -2.5f * u) * L(Vector3.up, Vector3.right, -0.5f * u) * L(Vector3.forward, Vector3.right, u);
                    snout.localRotation = L(Vector3.up, Vector3.right, -0.4f * u); jawLow.localRotation = L(Vector3.right, Vector3.right, 0.3f * u);
                    pelvis.localRotation = L(Vector3.left, Vector3.right, 0.3f * u);
                    leg[0, 0].local = UnityEngine.Vector3.Lerp(baseShin[0, 0], Reanchor(c - chest.right * (3f * S)), u); SetChain(0, 0);
                    leg[1, 0].local = UnityEngine.Vector3.Lerp(baseShin[1, 0], Reanchor(c + chest.right * (3f * S)), u); SetChain(1, 0);
                    alt = altHold + 3f * S - u * 3f * S; WingRim(sg, 1f, 0.5f);
                }
                else if (p < 0.8f)
                {
                    chest.localRotation = L(P3, Vector3.right, (1f - u) * 0.8f); pelvis.localRotation = L(P3, Vector3.right, (1f - u) * 0.8f);
                    bud.localRotation = L(P5, Vector3.right, 0.7f); wrLim[sg, 0, 0].localRotation = L(P5, Vector3.right, 0.8f); wrFist[sg, 0].localRotation = L(Vector3.up, Vector3.right, -0.9f);
                    // Once altitude is back at altHold, the legs snap home and both claws close on
                    // c; until then the feet are only clamped to their home range.
                    if (alt >= altHold) { alt = altHold; leg[0, 0].local = baseShin[0, 0]; leg[1, 0].local = baseShin[1, 0]; ClawGrip(1, c, false, 0f); ClawGrip(0, c, false, 0f); }
                    else { ClampHomeRange(1, 0, p); ClampHomeRange(0, 0, p); }
                    // Over p from 0.75 to 0.8 the rim factor ramps from 0 to 1.
                    if (p > 0.75f) WingRim(sg, (p - 0.75f) / 0.05f, 0.8f);
                }
                else
                {
                    alt = altHold; leg[0, 0].local = baseShin[0, 0]; leg[1, 0].local = baseShin[1, 0]; ClampHomeRange(1, 0, 1); ClampHomeRange(0, 0, 1);
                    chest.localRotation = Quaternion.Lerp(Quaternion.identity, L(P3, Vector3.right, 7f), u);
                    pelvis.localRotation = Quaternion.Lerp(Quaternion.identity, L(P3, Vector3.right, 7f), u);
                    bud.localRotation = snout.localRotation = jawLow.localRotation = Quaternion.Slerp(bud.localRotation, Quaternion.identity, u);
                    wrLim[sg, 0, 0].localRotation = wrBay[sg].localRotation = wrFist[sg, 0].localRotation = Quaternion.Slerp(wrFist[sg, 0].localRotation, Quaternion.identity, u);
                    WingRim(sg, 0, u);
                }
            });
            while (run.MoveNext()) yield return null;
            Sfx.Cue(KaijuCue.KaijuDash, Chest, 1f);
            VfxKit.Downwash(GroundPos, 0.8f, 2.4f * S);
            Fx3D.DustBlast(GroundPos, 2.5f * S * Titans.Smoke);
            var start = pos;
            var girth = KaijuOps.Girth(t);
            var dir = Flat(c - pos);
            // The dash stops short of the foot by girth plus 5S; with girth 10 and S 1 that leaves
            // 15 units.
            var stop = Foot(t) - dir * (girth + 5f * S);
            run = Over(growFromBud, (u, p) => pos = Vector3.Lerp(start, stop, u));
            while (run.MoveNext()) yield return null;
            // The grab allows 5S more slack than the stop distance. It aborts if the target is
            // gone, has moved away, is not free, or cannot be taken.
            if (!Alive(t) || Hydra.Flat(Foot(t), pos) > girth + 10f * S || !Combat.Free(t) || !KaijuOps.Take(t)) yield break;
            bool win = Wins(t);
            // From here on, every exit resets noShove. A winning grab holds at strength 0.5 and a
            // losing one at 1.
            noShove = true; GripStart(t, GripBy.Claws, win ? 0.5f : 1f);
            BruteImpact(Aim(t), 0.5f);
            KaijuOps.Cry(t, Aim(t), 1f);
            var hold = Aim(t); var next = 0f;
            run = Over(1.3f, (u, p) =>
            {
                FingerPose(u, 0.8f); TighterPose(Mathf.InverseLerp(0.3f, 1f, u));
                SnoutAgainst(t); JawBite(u);
                JawFail(Mathf.InverseLerp(0.5f, 0.9f, p));
                // Ending the grip here clears GripOn, so the loop below breaks and noShove is
                // reset.
                if (!Alive(t)) { GripEnd(Vector3.zero); return; }
                if (p >= incoming.y)
                {
                    // Setting incoming to -9 puts it below every p, so this branch then runs every
                    // frame and hold keeps tracking Aim(t).
                    hold = Aim(t); incoming = new Vector2(-9f, -9f);
                    if (!win && wrenching && gripTarget == t && gripT < 0.7f && !answering)
                    {
                        // Reach counts only the flat distance beyond 14.4S, and next keeps the
                        // largest reach so far. An answer starts only when reach is positive and
                        // above that maximum. With S 1 and a distance of 20, reach is 5.6.
                        var reach = Mathf.Max(0f, Hydra.Flat(t.obj.transform.position, t.dragon.Chest) - 14.4f * S);
                        if (reach > next) { next = reach; wrenching = false; answering = true; StartCoroutine(WrestleAnswer(t, t.dragon.Chest)); }
                    }
                }
                // While an answer runs, wrenching is kept cleared so a second answer cannot start.
                if (!win && answering) wrenching = false;
            });
            while (run.MoveNext())
            {
                // Stop as soon as the grip ends, whether the target died or the grip was broken
                // elsewhere.
                if (!GripOn) break;
                yield return null;
            }
            roarK = 0f;
            if (!GripOn) { noShove = false; yield break; }
            if (win)
            {
                calls.Play(KaijuCue.DesPowerRoar, Chest, growFromBud, 1f);
                aloft = true;
                ResetFeet();
                VfxKit.Downwash(GroundPos, 1f, 3f * S);
                Fx3D.DustBlast(GroundPos, 3.5f * S * Titans.Smoke);
                // The lift height grows with the target's girth, so bigger foes are carried
                // higher.
                var top = 24f * S + girth;
                run = Over(1f, (u, p) =>
                {
                    if (!Alive(t)) { aloft = false; ResetFeet(); return; }
                    // With bogKith the sway radius is 0 and the monster rises straight above P0.
                    var r = bogKith ? 0f : 15f * Wind * S;
                    pos = P0 + new Vector3(r * Mathf.Sin(2f * p), 0f, r);
                    alt = Mathf.Lerp(0f, top, u);
                    // Sin(u*PI) is 0 at both ends, so the lean peaks mid-lift and is back to
                    // identity at the top.
                    chest.localRotation = Quaternion.Lerp(Quaternion.identity, L(P3, Vector3.right, 14f), Mathf.Sin(u * Mathf.PI));
                    pelvis.localRotation = Quaternion.Lerp(Quaternion.identity, L(P3, Vector3.right, 14f), Mathf.Sin(u * Mathf.PI));
                    bud.localRotation = Quaternion.Slerp(bud.localRotation, L(P5, Vector3.right, -1f), u);
                    snout.localRotation = jawLow.localRotation = Quaternion.Slerp(snout.localRotation, Quaternion.identity, u);
                    ClampHomeRange(1, 0, 1); ClampHomeRange(0, 0, 1);
                    wrLim[0, 0, 0].localRotation = wrLim[1, 0, 0].localRotation = wrBay[0].localRotation = wrBay[1].localRotation = wrFist[0, 0].localRotation = wrFist[1, 0].localRotation = Quaternion.Slerp(wrFist[0, 0].localRotation, Quaternion.identity, u);
                    Hold(t, 0.14f);
                    SongBank.Drive(KaijuSnd.Bleed, 0.4f * Mathf.Sin(u * Mathf.PI), 0f);
                    WingRim(0, 2f * Mathf.Sin(u * Mathf.PI), 0.2f);
                    WingRim(1, 2f * Mathf.Sin(u * Mathf.PI), 0.2f);
                });
                while (run.MoveNext()) yield return null;
                var over = Chest + Vector3.up * (girth + 6f * S) - Fwd * (1f * S);
                run = Over(0.45f, (u, p) => GkMouth(over, 0.1f * u, Space.World, new Vector3(3f, 1f, 95f), 0.15f));
                while (run.MoveNext()) yield return null;
                // The impact point is fixed from the position at the top, before the slam moves
                // anything.
                var from = P3; var impact = OnGround(pos + Fwd * (14f * S));
                run = Over(0.45f, (u, p) =>
                {
                    chest.localRotation = L(Vector3.right, Vector3.right, 2.6f * p) * L(P3, Vector3.right, (1f - u) * 14f);
                    pelvis.localRotation = L(Vector3.right, Vector3.right, 2.6f * p) * L(P3, Vector3.right, (1f - u) * 14f);
                    // Using u*u makes the fall speed up toward the ground.
                    alt = Mathf.Lerp(top, 0f, u * u);
                });
                while (run.MoveNext()) yield return null;
                pitchAdd = 0f;
                Crater(impact, 6f * S);
                BruteImpact(impact, 1f);
                Anime.ImpactFrames(impact, DePal.Crimson, 3, 0.08f);
                KaijuOps.Cry(t, Aim(t), 1.2f);
                Share(t, 0.12f);
                aloft = false; ResetFeet();
                // Once the monster is no longer aloft, both current and wanted altitude are set
                // back to hip height.
                alt = altWant = DpHipY * S;
                var skid0 = pos; var vic0 = gripC;
                run = Over(0.9f, (u, p) =>
                {
                    var s0 = skid0 + Fwd * (17f * S);
                    pos = Vector3.Lerp(s0, s0 - Fwd * (2.2f * S), u);
                    // k fades in over p from 0.04 to 0.34, then decays. At p 0.34, st is 1 and k
                    // is about exp(-0.72), or 0.49.
                    var st = Mathf.Clamp01((p - 0.04f) / 0.3f);
                    var k = st * Mathf.Exp(-2.4f * (p - 0.04f));
                    // Capping p at 0.35 stops the sine near its peak (0.49 PI), and the pose then
                    // blends toward 1.6 as k takes over.
                    chest.localRotation = L(Vector3.right, Vector3.right, 2.4f * Mathf.Sin(Mathf.Min(p, 0.35f) * Mathf.PI * 1.4f) * (1f - k) + 1.6f * k);
                    pelvis.localRotation = L(Vector3.right, Vector3.right, 2.4f * Mathf.Sin(Mathf.Min(p, 0.35f) * Mathf.PI * 1.4f) * (1f - k) + 1.6f * k);
                    bud.localRotation = Quaternion.Slerp(bud.localRotation, L(P5, Vector3.right, -2f), Mathf.Clamp01(p * 3f));
                    snout.localRotation = L(P5, Vector3.right, 3f);
                    jawLow.localRotation = L(P5, Vector3.right, -2f);
                    pelvis.localPosition = DpHip * S;
                    wrLim[0, 0, 0].localRotation = wrLim[1, 0, 0].localRotation = wrBay[0].localRotation = wrBay[1].localRotation = wrFist[0, 0].localRotation = wrFist[1, 0].localRotation = Quaternion.Slerp(wrFist[0, 0].localRotation, Quaternion.identity, Mathf.Clamp01(p * 4f));
                    // The victim is dragged along at 85% of the monster's travel since the skid
                    // began.
                    if (t.obj) t.obj.transform.position = vic0 + Fwd * ((pos - skid0).magnitude * 0.85f);
                    Hold(t, 0.14f);
                    SongBank.Drive(KaijuSnd.Bleed, 0.5f * k, 0f);
                    // The gust is active only during the skid's early window and leaves out the
                    // held target.
                    if (p > 0.04f && p < 0.35f) KaijuOps.Gale(pos, 26f * S, 1f, new[] { t });
                });
                while (run.MoveNext()) yield return null;
                var lie = gripC;
                run = Over(0.45f, (u, p) =>
                {
                    pos = Vector3.Lerp(skid0, lie + Fwd * (40f * S), u);
                    bud.localRotation = Quaternion.Slerp(bud.localRotation, Quaternion.identity, u);
                    jawLow.localRotation = Quaternion.Slerp(jawLow.localRotation, Quaternion.identity, u);
                    snout.localRotation = Quaternion.Slerp(snout.localRotation, Quaternion.identity, u);
                    chest.localRotation = Quaternion.Slerp(chest.localRotation, Quaternion.identity, u);
                    pelvis.localRotation = Quaternion.Slerp(pelvis.localRotation, Quaternion.identity, u);
                    t.obj.transform.position = lie;
                    SongBank.Drive(KaijuSnd.Bleed, 0.5f * (1f - u), 0f);
                });
                while (run.MoveNext()) yield return null;
                // The direction is captured before the sway, so the throw does not follow the
                // shaking.
                var throwDir = Fwd;
                run = Over(0.2f, (u, p) =>
                {
                    chest.localRotation = L(Vector3.up, Vector3.right, 25f * Mathf.Sin(u * 6f * Mathf.PI) * (1f - u));
                    pelvis.localRotation = L(Vector3.up, Vector3.right, 25f * Mathf.Sin(u * 6f * Mathf.PI) * (1f - u));
                    bud.localRotation = Quaternion.Slerp(bud.localRotation, L(P5, Vector3.right, -1f), p);
                    GripSway(p);
                    if (t.obj) t.obj.transform.position = GripPt(1, 0);
                });
                while (run.MoveNext()) yield return null;
                Sfx.Play(Sfx.Whoosh, gripC, 1f, 0.6f);
                // The grip is ended before the fling, so the target is no longer held when it is
                // launched.
                GripEnd(throwDir * (10f * S), false, growFromBud);
                Share(t, 0.08f);
                if (Alive(t)) Flung.Send(t, throwDir, 55f * S, 14f * S, 1.4f);
                noShove = false;
                run = Laugh(0.8f, Alive(t) ? Aim(t) : Chest);
                while (run.MoveNext()) yield return null;
                yield break;
            }
            // The losing branch first loosens the fingers, then drops the grip.
            run = Over(0.4f, (u, p) => { FingerPose(1f - u, 0.8f); TighterPose(1f - u); });
            while (run.MoveNext()) yield return null;
            DropGrip();
            Sfx.Cue(KaijuCue.Smack, hold, 0.7f);
            LoseContest(0.05f, hold, t);
            run = Over(growFromBud, (u, p) => chest.localRotation = Quaternion.Slerp(chest.localRotation, Quaternion.identity, u));
            while (run.MoveNext()) yield return null;
            // If the target or the monster is gone, the shove-back and knockdown are skipped.
            if (!Alive(t) || dying) { noShove = false; yield break; }
            var p0 = pos;
            // The monster is pushed 4S back along the reverse of the dash direction.
            run = Over(0.22f, (u, p) => pos = Vector3.Lerp(p0, p0 - dir * (4f * S), u));
            while (run.MoveNext()) yield return null;
            BruteImpact(Aim(t), 0.8f);
            Share(t, 0.1f);
            KaijuOps.Floor(t, dir, 12f);
            noShove = false;
            calls.Play(KaijuCue.DesGrowl, Chest, 0.2f, 0.9f);
        }

        System.Collections.IEnumerator WrestleFinish(UnitRef t, Vector3 them, bool answered)
        {
            if (!Alive(t)) yield break;
            // An answered wrestle has already released its hold, so only an unanswered one needs
            // DwRelease.
            if (!answered) DwRelease(t);
            // The fling direction is taken before the wind-up turns the body.
            var awayDir = Flat(Aim(t) - pos);
            Sfx.Cue(KaijuCue.DesBladeDeploy, HornTip, 1f);
            var run = Over(growFromBud, (u, p) =>
            {
                chest.localRotation = Quaternion.Lerp(chest.localRotation, L(P3, Vector3.right, 4.2f) * L(Vector3.up, Vector3.right, 22f), u);
                neckA.localRotation = Quaternion.Slerp(neckA.localRotation, L(P3, Vector3.right, -6f), u);
                neckB.localRotation = Quaternion.Slerp(neckB.localRotation, mane.localRotation * L(P3, Vector3.right, -3f), u);
                bud.localRotation = Quaternion.Slerp(bud.localRotation, L(P5, Vector3.right, -3.5f), u);
                jawLow.localRotation = Quaternion.Slerp(jawLow.localRotation, L(P5, Vector3.right, 3.3f), u);
                jaw.localRotation = Quaternion.Slerp(jaw.localRotation, L(P5, Vector3.right, 7f), u);
                snout.localRotation = Quaternion.Slerp(snout.localRotation, L(P7, Vector3.right, -8f) * L(P5, Vector3.right, 5.9f), u);
                headBusy = true;
            });
            while (run.MoveNext()) yield return null;
            Sfx.Cue(KaijuCue.DesBladeCut, HornTip, 1f);
            var prevTip = HornTip + HornDir * (10f * S);
            run = Over(0.22f, (u, p) =>
            {
                // Ease-out curve: at u 0.5, k is 0.75.
                var k = 1f - (1f - u) * (1f - u);
                chest.localRotation = Quaternion.Lerp(chest.localRotation, L(P3, Vector3.right, 4.2f) * L(Vector3.up, Vector3.right, -30f * Mathf.Sin(u * Mathf.PI)) * L(Vector3.up, Vector3.right, 22f), k);
                neckA.localRotation = Quaternion.Slerp(neckA.localRotation, L(P3, Vector3.right, -7f * Mathf.Sin(u * Mathf.PI)), k);
                neckB.localRotation = Quaternion.Slerp(neckB.localRotation, mane.localRotation * L(P3, Vector3.right, -4f * Mathf.Sin(u * Mathf.PI)), k);
                bud.localRotation = Quaternion.Slerp(bud.localRotation, L(P5, Vector3.right, -3.5f), k);
                snout.localRotation = Quaternion.Slerp(snout.localRotation, L(P5, Vector3.right, 0.4f * Mathf.Sin(u * 2f * Mathf.PI)), k);
                prevTip = HornTip;
            });
            while (run.MoveNext()) yield return null;
            if (!Alive(t)) yield break;
            var hit = Aim(t);
            if (Sfx.IsMetal(t)) Sfx.Cue(KaijuCue.MetalClash, hit, 1f);
            if (t.sgod != null) t.sgod.WrestleStruck(Chest, u);
            else Share(t, 0.12f);
            Bleeding.Inflict(t, u, hit, HornDir, 1.6f, 5f);
            Anime.ImpactFrames(hit, DePal.Blade, 2, 0.07f);
            Anime.BurstLines(hit, DePal.BladeHot, 26f * S, 30, 0.25f);
            ScreenFx.Hitstop(0.16f, 0.03f);
            ScreenFx.ShakeAt(hit, 1.5f, 0.4f);
            // Targets with sgod take WrestleStruck instead and are not flung.
            if (t.sgod == null && Alive(t)) Flung.Send(t, awayDir, 26f * S, 8f * S, 1.1f);
            run = Over(1f, (u, p) =>
            {
                var k = 1f - u;
                // The weight stays at 1 for the first half, so the strike pose is held exactly,
                // then keeps easing toward that same pose.
                chest.localRotation = Quaternion.Slerp(chest.localRotation, L(P3, Vector3.right, 4.2f) * L(Vector3.up, Vector3.right, 22f), Mathf.Min(1f, k * 2f));
                neckA.localRotation = Quaternion.Slerp(neckA.localRotation, L(P3, Vector3.right, -6f), Mathf.Min(1f, k * 2f));
                neckB.localRotation = Quaternion.Slerp(neckB.localRotation, mane.localRotation * L(P3, Vector3.right, -3f), Mathf.Min(1f, k * 2f));
                bud.localRotation = Quaternion.Slerp(bud.localRotation, L(P5, Vector3.right, -3.5f), Mathf.Min(1f, k * 2f));
                snout.localRotation = Quaternion.Slerp(snout.localRotation, L(P5, Vector3.right, 5.9f), Mathf.Min(1f, k * 2f));
                jawLow.localRotation = Quaternion.Slerp(jawLow.localRotation, L(P5, Vector3.right, 3.3f), Mathf.Min(1f, k * 2f));
                jaw.localRotation = Quaternion.Slerp(jaw.localRotation, L(P5, Vector3.right, 7f), Mathf.Min(1f, k * 2f));
            });
            while (run.MoveNext()) yield return null;
            headBusy = false;
        }
    }
}
