/*
 * Runs the ultimate and two standalone moves as coroutines. Each sub-move is an IEnumerator
 * stepped by hand with MoveNext inside its caller, so the whole ultimate plays in one coroutine
 * and finishes each step before the next. Massacre charges and checks every frame whether a clash
 * has begun, then runs the strafes picked from a fixed sequence, a finale, the landing and the
 * afterglow. The moves share the struck and ultStruck lists, the eye-trail buffers and flags such
 * as headBusy. RetrieveHead builds cable renderers into headCables, animates the head back through
 * a shared state object, and then resets the head and visor part values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Gigan : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        // Cut a travelling line into the struck units and into the parts of one marked target.
        private IEnumerator LineCuts(Vector3 start, Vector3 end, Vector3 dir, UnitRef titan, bool saw)
        {
            // Both ends are raised 6*S so the effects draw above the path, while the side test
            // below still measures from the unraised start.
            Vector3 a = start + Vector3.up * (6f * S), b = end + Vector3.up * (6f * S);
            var flash = new LineFlash { self = this, a = a, b = b };
            // Over calls this for 0.18s; the leading segment runs from k to k+0.2, capped at 1.
            // For k=0.5 it spans 50% to 70% of the line, 5.25*S wide at alpha 0.5.
            IEnumerator step = Over(0.18f, delegate (float k, float lin) { flash.Draw(k, lin); Fx.Line(Vector3.Lerp(a, b, k), Vector3.Lerp(a, b, Mathf.Min(1f, k + 0.2f)), 7f * S * (1f - k * 0.5f), Pal.A(Color.white, 1f - k), 0.02f, true); });
            while (step.MoveNext()) yield return null;
            // After the sweep, a crimson line lingers 0.35s under a thinner white core that lasts
            // 0.2s.
            Fx.Line(a, b, 1.6f * S, Pal.A(GiPal.Crimson, 0.8f), 0.35f, true);
            Fx.Line(a, b, 0.5f * S, Pal.A(Color.white, 0.95f), 0.2f, true);
            for (int i = 0; i < 10; i++)
            {
                // Ten sparks land at random points on the line, white on even i and hot crimson on
                // odd.
                Vector3 p = Vector3.Lerp(a, b, UnityEngine.Random.value);
                Fx.Star(p, UnityEngine.Random.Range(2f, 4f) * S, i % 2 == 0 ? Color.white : GiPal.CrimsonHot, 0.12f);
                // The sideways horizontal axis, tilted up to 60 degrees either way about dir,
                // gives each spark a short cross-slash 6*S long.
                Vector3 pd = Quaternion.AngleAxis(UnityEngine.Random.Range(-60f, 60f), dir) * Vector3.Cross(dir, Vector3.up);
                Fx.Line(p - pd * (3f * S), p + pd * (3f * S), 0.2f * S, Pal.A(Color.white, 0.8f), 0.15f, true);
            }
            // The hitstop, impact and shake fire once per cut, before any damage is dealt.
            ScreenFx.Hitstop(0.12f, 0.05f);
            ScreenFx.Impact((a + b) * 0.5f, Element.Steel, 1.2f, true, GiPal.Crimson, 1f);
            ScreenFx.Shake(1.2f, 0.3f);
            // struck is filled elsewhere; null or dead entries are skipped.
            for (int i = 0; i < struck.Count; i++)
            {
                UnitRef t = struck[i];
                if (t.unit == null || t.Dead) continue;
                // The sign of the target's offset across the line picks which side to push it; a
                // dead-centre target (dot of 0) goes to the positive side.
                Vector3 perp = Vector3.Cross(Vector3.up, dir) * (Vector3.Dot(t.Center - start, Vector3.Cross(Vector3.up, dir)) >= 0 ? 1f : -1f);
                // The saw version deals 600 instead of 450 and knocks harder forward (30 vs 22)
                // and up (22 vs 14); the sideways push is 14 either way.
                Hurt(t, Dmg(saw ? 600f : 450f), dir * (saw ? 30f : 22f) + perp * 14f + Vector3.up * (saw ? 22f : 14f));
                Cut(t, t.Center, dir + Vector3.up * 0.3f, 0.7f, true, saw ? 0.8f : 0.6f);
            }
            // The titan is cut apart from the struck list, at its aim point and with larger
            // values; a giant's stagger runs as its own coroutine and is not waited on.
            if (titan != null && titan.unit != null && !titan.Dead)
            {
                Vector3 pos = Aim(titan);
                Cut(titan, pos, dir, 2f, true, 1.9f);
                ShareMax(titan, 0.1f);
                if (titan.Giant) StartCoroutine(StaggerAlong(titan, dir));
            }
        }

        // ----------------------------------------------------------------------- HYPERSONIC MASSACRE
        // The ultimate: a charge that a clash can cut short, then a run of strafes over the prey,
        // a finale on the first target and the wind-down.
        private IEnumerator Massacre(List<UnitRef> prey)
        {
            // Invulnerability and the ward both last 40s, enough to cover the whole ultimate;
            // ultDealt starts empty for this cast.
            ultOn = true; ultUsed = true; ultDealt.Clear(); invulnUntil = Time.time + 40f; Ultimate.Ward(u, 40f);
            headBusy = true;
            StopTrails();
            ultCast = Ultimate.Begin(u, this, GiPal.Crimson, GiPal.CrimsonHot, "Hypersonic Massacre", null);
            ultCast.role = this;
            calls.Play(KaijuCue.GiganCharge, C, 0.1f, 1f);
            // prey[0] is read without a check, so prey must hold at least one entry.
            UnitRef main = prey[0];
            ScreenFx.Wash(new Color(0.01f, 0f, 0.02f), 0.5f, 0.6f, 9f, 1.2f);
            // flick is copied into VisorRoar; the charge loop reads rise.flick, not this local.
            float flick = 0f;
            // He crouches and the visor strobes, then flares with the roar: the charge a clash can
            // cut short.
            var rise = new VisorRoar { owner = this, main = main, flick = flick };
            // His introduction: a letterboxed close-up on the visor through the charge, easing in
            // as it builds and shuddering when the roar flares.
            GiganShot shot = Combat.TryCinematic(1.25f)
                ? GiganShot.Begin(1.25f, () => VisorPos + (poseSet ? headDir : fwd) * (10f * S) + Vector3.up * (1.5f * S), () => VisorPos, 35f, GiPal.Crimson)
                : null;
            if (shot != null) shot.Push(1f);
            IEnumerator step = Over(1.25f, rise.Rise);
            while (step.MoveNext())
            {
                // When Rise makes flick positive, the shot jolts and flick is set to -1, so one
                // flare jolts only once.
                if (shot != null && rise.flick > 0f) { shot.Jolt(1f); rise.flick = -1f; }
                // The clash check runs before yielding, so a clash ends the charge on the same
                // frame.
                if (ultCast.clash != null) break;
                yield return null;
            }
            // The close-up is closed on both the clash and the normal path.
            if (shot != null) shot.End();
            // A clash during the charge hands the rest of the ultimate over to the clash.
            if (ultCast.clash != null)
            {
                // step.Current is passed upward so any wait values from the clash sequence reach
                // the runner.
                step = MassacreClashed(ultCast);
                while (step.MoveNext()) yield return step.Current;
                yield break;
            }
            // Only the unclashed path ends the cast here, then grants 20s of steadfastness.
            Ultimate.End(ultCast);
            Combat.Steadfast(u, 20f);
            visorK = 1f;
            eyeTrailOn = true;

            // Six strafes, plus one for each further prey, at most two extra.
            int n = prey.Count > 1 ? 6 + Mathf.Min(2, prey.Count - 1) : 6;
            // Codes map to 0 Streak, 1 Vault, 2 Phase and 3 Volley. With three or more prey, n=8
            // plays Streak, Volley, Phase, Vault, Streak, Phase, Volley, Phase.
            int[] seq = new[] { 0, 3, 2, 1, 0, 2, 3, 2 };
            for (int beat = 0; beat < n; beat++)
            {
                // If PickPrey finds no target, the strafes end early.
                UnitRef q = PickPrey(prey, beat); if (q == null) break;
                int v = seq[beat % seq.Length];
                // An airborne target gets the Vault instead of the Streak.
                if (Airborne(q) && v == 0) v = 1;
                step = v == 2 ? Phase(q) : v == 1 ? Vault(q) : v == 0 ? Streak(q) : Volley(q);
                while (step.MoveNext()) yield return step.Current;
            }
            // The finale goes to the first target while it is still standing, otherwise to a fresh pick.
            UnitRef fin = main.unit != null && !main.Dead ? main : PickPrey(prey, 0);
            // With no target left, the finale is skipped, but Alight and Afterglow still run,
            // Afterglow getting null.
            if (fin != null)
            {
                step = Finale(fin, prey);
                while (step.MoveNext()) yield return null;
            }
            // The order of landing, afterglow and UltDone is fixed; UltDone comes last.
            step = Alight(0.5f);
            while (step.MoveNext()) yield return step.Current;
            step = Afterglow(fin);
            while (step.MoveNext()) yield return step.Current;
            UltDone();
        }

        // A strafe visit: vanish, reappear above or beside the target, hover briefly, then fly
        // through it slashing and brake.
        private IEnumerator Phase(UnitRef t)
        {
            // He vanishes for 0.16s: teleport cue, ghost, fold, hidden.
            calls.Play(KaijuCue.GiganTeleport, C, 0.2f, 1f);
            Fx.Star(VisorPos, 3f * S, GiPal.CrimsonHot, 0.12f);
            Ghost(0.3f, Pal.A(GiPal.Void, 0.55f));
            Fold(C, true);
            Show(false);
            IEnumerator step = Wait(0.16f);
            while (step.MoveNext()) yield return null;
            // If the target died while he was hidden, he reappears where he vanished and the visit
            // ends.
            if (t.unit == null || t.Dead)
            {
                Show(true);
                yield break;
            }
            Vector3 tp = Where(t);
            float gt = Size(t);
            // The spot is above half the time, and always above when the target is airborne.
            bool above = UnityEngine.Random.value < 0.5f || Airborne(t);
            Vector3 spot;
            if (above)
            {
                // For gt=10*S the spot is 16*S+14*S-4*S=26*S above the target, plus up to 4*S of
                // jitter.
                spot = tp + Vector3.up * (gt * 1.6f + 14f * S) + UnityEngine.Random.insideUnitSphere * (4f * S) - Vector3.up * (4f * S);
            }
            else
            {
                // He comes in behind a giant (opposite its facing) and from a random side for
                // others. The flattened direction falls back to -fwd when it is nearly vertical.
                Vector3 away = t.Giant ? -KaijuOps.Facing(t) : UnityEngine.Random.onUnitSphere;
                away.y = 0f;
                away = away.sqrMagnitude > 0.001f ? away.normalized : -fwd;
                spot = tp + away * (gt + 10f * S);
                // The spot stays at least 2*S above the ground and no lower than 3*S below the
                // target.
                spot.y = Mathf.Max(GroundAt(spot) + 2f * S, tp.y - 3f * S);
            }
            Vector3 to = tp - spot;
            yaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
            SetAir(spot);
            ResetFeet();
            // The trails are cleared so the teleport draws no streak across the jump.
            eyeTrail.Clear();
            eyeTrailT.Clear();
            Show(true);
            Fold(C, false);
            ScreenFx.Hitstop(0.14f, 0.18f);
            Vector3 hold = spot;
            // Poised in the air facing the target, then the dive-cut through it.
            var dive = new DiveCut { owner = this, hold = hold, to = to, t = t, tp = tp, above = above, gt = gt };
            step = Over(0.2f, dive.Poise);
            while (step.MoveNext()) yield return null;
            // The target is checked again after the poise, and its position is refreshed because
            // it may have moved.
            if (t.unit == null || t.Dead) yield break;
            tp = Where(t);
            Vector3 a = Root;
            // The exit lies gt+18*S past the target. Its height stays 2.5*S above the ground, but
            // never above the lower of the start and target heights.
            Vector3 exit = Past(a, tp, gt + 18f * S);
            exit.y = Mathf.Max(GroundAt(exit) + 2.5f * S, Mathf.Min(a.y, tp.y));
            Launch(a, (tp - a).normalized);
            bool cut = false;
            ultStruck.Clear();
            Slash(0);
            // The dive state gets the fresh target point and a reset cut flag before Strike runs
            // in the flight.
            dive.tp = tp; dive.launch = a; dive.cut = cut;
            // The flight bends through points 40% and 80% of the way to the target, then on to the
            // exit, in 0.2s.
            step = Fly(a, Vector3.Lerp(a, tp, 0.4f), Vector3.Lerp(a, tp, 0.8f), exit, 0.2f, t, true, dive.Strike);
            while (step.MoveNext()) yield return null;
            StopTrails();
            step = Brake(0.18f, t);
            while (step.MoveNext()) yield return step.Current;
        }

        // A push kick with one leg: wind-up, strike, recovery.
        private IEnumerator PushKick(UnitRef t, int leg, bool last)
        {
            // Each kick starts with an empty struck list.
            struck.Clear();
            Vector3 kd = KickLine(t, leg, 0.5f, out float lift);
            float yaw0 = Mathf.Atan2(kd.x, kd.z) * Mathf.Rad2Deg;
            bool hit = false;
            // Non-titan units get a downward stomp line, 0.9 down; titans get the lift from
            // KickLine.
            bool small = t.unit != null && !IsTitan(t);
            // Chamber the knee, drive the foot out, and draw it back: the push kick's state.
            var fk = new FrontKickState { owner = this, t = t, leg = leg, kd = kd, yaw0 = yaw0, small = small, hit = hit, last = last };
            IEnumerator step = Over(Dur(0.18f), fk.Chamber);
            while (step.MoveNext()) yield return null;
            striking = true;
            Vector3 d1 = small ? (kd + Vector3.down * 0.9f).normalized : (kd + Vector3.up * lift).normalized;
            fk.d1 = d1;
            step = Over(Dur(0.1f), fk.Extend);
            while (step.MoveNext()) yield return null;
            // Extend records contact on the state object, so hit is read back from it.
            hit = fk.hit;
            if (hit && t.unit != null && t.Giant) Nudge(t, kd * (4f * S), 0.35f);
            if (small)
            {
                Thud(footAim[leg], 1f);
                // A small target also gets a thud and an area hit at the foot's ground point,
                // whether or not the kick connected.
                SmallHit(OnGround(footAim[leg]), 4f * S, 200f, Vector3.up * 10f, 20, false);
            }
            // The last kick recovers over 0.3s instead of 0.14s.
            step = Over(Dur(last ? 0.3f : 0.14f), fk.Retract);
            while (step.MoveNext()) yield return null;
            // Zeroing the foot weight hands the leg back to its normal pose.
            footW[leg] = 0f;
        }

        // Pulls the detached head back onto the neck along cables and restores the head parts.
        private IEnumerator RetrieveHead()
        {
            if (headPiece == null) yield break;
            headBusy = true;
            retrieving = true;
            Rigidbody rb = headPiece;
            // He reaches for the head, casts cables to it, reels it home and shakes it on.
            var re = new HeadReattach { owner = this, rb = rb };
            IEnumerator step = Over(0.4f, re.Reach);
            while (step.MoveNext()) yield return null;
            // If the head was destroyed during the reach, retrieval stops.
            if (rb == null) yield break;
            // Four cables of 10 points each, alternating colours, are built and kept in headCables
            // for the tether and restore steps to pose and for ClearCables to remove.
            for (int i = 0; i < 4; i++)
            {
                GameObject go = new GameObject("TAE_GiganWire");
                LineRenderer lr = go.AddComponent<LineRenderer>();
                lr.useWorldSpace = true;
                lr.positionCount = 10;
                lr.sharedMaterial = Mats.Solid;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                Color col = i % 2 == 0 ? GiPal.Cable : new Color(0.55f, 0.08f, 0.08f);
                lr.startColor = col;
                lr.endColor = col;
                lr.startWidth = 0.16f * S;
                lr.endWidth = 0.1f * S;
                headCables.Add(lr);
            }
            // The neck anchor is joint 2 offset along world[2] by restOff[3]*S.
            Vector3 neck = joint[2] + world[2] * (restOff[3] * S);
            re.neck = neck;
            step = Over(0.3f, re.Tether);
            while (step.MoveNext()) yield return null;
            if (rb == null)
            {
                ClearCables();
                yield break;
            }
            Fx3D.Sparks(rb.worldCenterOfMass, Vector3.up, 10, 10f, Color.white, new Color(0.5f, 0.8f, 1f), 0.04f);
            // The head is made kinematic so Restore can move it from its saved pose without
            // physics fighting it.
            rb.isKinematic = true;
            headBack = false;
            Vector3 from = rb.position;
            Quaternion fromR = rb.rotation;
            re.from = from; re.fromR = fromR;
            step = Over(1.1f, re.Restore);
            while (step.MoveNext()) yield return null;
            ClearCables();
            if (rb != null)
            {
                // The loose head object is dropped from debris and destroyed; the head part then
                // returns at half its maximum.
                debris.Remove(rb.transform);
                Destroy(rb.gameObject);
            }
            headPiece = null;
            partGone[1] = false;
            partHp[1] = 0.5f * partMax[1];
            // The visor returns to its state before the loss; if it was intact, its group is shown
            // again with at least 30% hp.
            partGone[0] = visorBefore;
            if (!visorBefore)
            {
                skin.SetGroupVisible(105, true);
                partHp[0] = Mathf.Max(partHp[0], 0.3f * partMax[0]);
            }
            ApplyBoneK();
            // Walking backward lets head stumps be removed without shifting the entries still to
            // visit.
            for (int i = stumps.Count - 1; i >= 0; i--)
            {
                if (stumps[i].head) RemoveStump(stumps[i]);
            }
            Vector3 hp = HeadPos;
            Fx.Star(hp, 6f * S, Color.white, 0.15f);
            Fx3D.Sparks(hp, Vector3.up, 20, 12f, Color.white, GiPal.CrimsonHot, 0.05f);
            Fx3D.Flash(hp, GiPal.Crimson, 20f * S, 4f, 0.2f);
            Fx.Ring(hp, Fx.Rot(Vector3.up, fwd), 0.5f * S, 7f * S, 0.3f, Pal.A(Color.white, 0.7f), true, true);
            Kick(-fwd, 0.6f);
            visorK = 1f;
            spasmPitch -= 12f;
            ScreenFx.Shake(0.6f, 0.2f);
            // retrieving is cleared before the final shake, and headTilt is reset after it.
            retrieving = false;
            step = Over(0.8f, re.Shake);
            while (step.MoveNext()) yield return null;
            headTilt = 0f;
        }
    }
}
