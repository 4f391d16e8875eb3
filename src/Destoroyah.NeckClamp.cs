/*
 * Four attack coroutines and a block for Destoroyah. Each one runs its phases by stepping a
 * sub-enumerator such as Over, Staged, Wait, TakeOff or Land with MoveNext and yielding once per
 * frame, so every phase finishes before the next line runs. Grabs decide the contest with Wins(t)
 * and then either slam the target or lose the clash. Fields such as twist, noShove, beamKey and
 * roarK are set here and shared with the rest of the class.
 */
using System;
using System.Collections;
using UnityEngine;

namespace FennoVio
{
    // ======================================================================
    // ----------------------------- Destoroyah -----------------------------
    // ======================================================================

    internal partial class Destoroyah : MonoBehaviour, IKaiju, IGiant, IClashRole, IClashSwatter
    {
        /// <summary>
        /// Dives at the target from the air. If she wins, she carries the target, slams it into the
        /// ground ahead of her, fires a descent beam and lands. If she loses, she is knocked back.
        /// </summary>
        private IEnumerator MothSnare(UnitRef t)
        {
            // One variable holds each phase's enumerator in turn, so the phases run strictly one
            // after another.
            IEnumerator run;
            Use("vs");
            // The contest is decided before the dive, so later movement of the target cannot
            // change the outcome.
            bool win = Wins(t);
            // She takes off only if her wings work and she is not already airborne; otherwise the
            // dive starts from where she is.
            if (!WingsCrippled && !aloft)
            {
                run = TakeOff();
                while (run.MoveNext()) yield return null;
            }
            // The aim point c is captured once here. The snare's phase methods are then driven by
            // Over with their durations.
            var snare = new GripSlamMove { c = Aim(t), t = t, self = this };
            run = Over(0.9f, snare.Dive);
            while (run.MoveNext()) yield return null;
            // If the target dies during the dive, neither the win nor the loss branch runs.
            if (!Alive(t)) yield break;
            if (win)
            {
                run = Over(0.22f, snare.Sweep);
                while (run.MoveNext()) yield return null;
                twist = 0f;
                tailSwing = 0f;
                // twist and tailSwing are reset before this check, so they are cleared even when
                // the grab fails and the coroutine ends.
                if (!Alive(t) || !Combat.Free(t) || !KaijuOps.Take(t)) yield break;

                GripStart(t, GripBy.Pincer, 0.5f);
                Sfx.Cue(KaijuCue.Smack, PincerTip, 1f);
                // Girth is read once and used for both the slam height and the hit radius. For
                // example, with girth 10 and S 1, the slam point is 14 ahead and 4 up, and the hit
                // radius is 16.
                float girth = KaijuOps.Girth(t);
                run = Over(1f, snare.Carry);
                while (run.MoveNext()) yield return null;

                // The snare carries them down into the ground in front of her.
                Vector3 slam = OnGround(pos + Fwd * (14f * S)) + Vector3.up * (girth * 0.4f);
                // Slam reads snare.slam, so it must be set after Carry and before Slam runs.
                snare.slam = slam;
                run = Over(0.3f, snare.Slam);
                while (run.MoveNext()) yield return null;
                GripEnd(Vector3.down * 10f, true, 0.8f);
                Recoil(Vector3.up, 0.5f);
                Share(t, 0.1f);
                Fx3D.DustBlast(OnGround(slam), 5f * S * Titans.Smoke);
                KaijuWorld.Hit(OnGround(slam), girth * 1.6f, 30f, Vector3.down, Harm.Blunt, Blow.Crush);
                ScreenFx.ShakeAt(Chest, 1.4f, 0.4f);
                ScreenFx.Hitstop(0.1f, 0.05f);
                // The descent beam and Land bring her back to the ground after the airborne grab.
                run = DescentBeam(t, 0.06f);
                while (run.MoveNext()) yield return null;
                run = Land();
                while (run.MoveNext()) yield return null;
            }
            else
            {
                // Lost the contest: her scales glint on him as she snaps clear, and he is knocked
                // back.
                run = Over(1f, snare.Glint);
                while (run.MoveNext()) yield return null;
                LoseContest(0.14f, Aim(t), t);
                // Interrupt, knockback and Hinder apply only while she is alive and still
                // fighting.
                if (!dying && Fighting)
                {
                    Interrupt();
                    Knock(-Fwd);
                    Hinder(3.5f);
                }
            }
        }

        /// <summary>
        /// Needs her pincer ready and a living giant target. The side is a coin flip between -1 and
        /// 1, and it mirrors every lateral offset below.
        /// </summary>
        private IEnumerator NeckClamp(UnitRef t)
        {
            IEnumerator run;
            Use("neckclamp");
            if (!PincerUp || !Alive(t) || !t.Giant) yield break;
            float side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            var clamp = new TailGripMove { c = NeckOf(t), body = this, t = t, side = side };
            calls.Play(KaijuCue.DesGrowl, Chest, 1f);
            run = Over(0.5f, clamp.Coil);
            while (run.MoveNext()) yield return null;
            run = Over(0.26f, clamp.Sweep);
            while (run.MoveNext()) yield return null;
            twist = 0f;
            Vector3 c = clamp.c;
            // Reach check. The pincer tip must be within the target's girth plus 8*S of the neck
            // point; for example, girth 6 and S 1 allow 14 units.
            if (!Alive(t) || (PincerTip - c).magnitude > KaijuOps.Girth(t) + 8f * S || !Combat.Free(t) || !KaijuOps.Take(t)) yield break;
            bool win = Wins(t);
            // Every return path after this point sets noShove back to false: a lost grip, the
            // losing branch and the end of the slams.
            noShove = true;
            GripStart(t, GripBy.Pincer, win ? 0.45f : 1.0f);
            Sfx.Cue(KaijuCue.Smack, PincerTip);
            KaijuOps.Cry(t, Aim(t), 1.0f);
            float girth = KaijuOps.Girth(t);
            Vector3 dir = Flat(Aim(t) - pos);
            // Struggle reads win, dir and the starting positions hold0 and me0, so all four are
            // set before it runs.
            clamp.win = win;
            clamp.dir = dir;
            clamp.hold0 = Aim(t);
            clamp.me0 = pos;
            // The struggle ends early as soon as the grip is lost.
            run = Over(1.6f, clamp.Struggle);
            while (run.MoveNext() && GripOn) yield return null;
            if (!GripOn) { noShove = false; yield break; }
            // Losing branch: the target yanks free, the pincer tip takes a crimson blast, and she
            // drops the grip and lashes her tail.
            if (!win)
            {
                KaijuOps.Cry(t, Aim(t), 1.2f);
                run = Over(0.3f, clamp.Yank);
                while (run.MoveNext()) yield return null;
                Vector3 hurt = PincerTip;
                VfxKit.Explosion(hurt, 2f * S, BlastKind.Crimson);
                Fx.Clash(hurt, -dir, true);
                BruteImpact(hurt, 0.7f);
                DropGrip();
                LoseContest(0.1f, hurt, t);
                calls.Play(KaijuCue.DesGrowl, Chest);
                tailWhip = 1f;
                run = Over(0.5f, clamp.Release);
                while (run.MoveNext()) yield return null;
                noShove = false;
                yield break;
            }

            // Winning round: she lifts them clear and slams them into the ground twice.
            Vector3 rip = Chest + Right * (side * 9f * S) + Fwd * (4f * S) + Vector3.up * (girth + 9f * S);
            calls.Play(KaijuCue.DesRoar, Chest);
            for (int s = 0; s < 2; s++)
            {
                float seg = s == 0 ? 1f : 1.35f;       // the second slam lifts higher
                // The second peak is higher by 0.35*8*S from seg plus the 3*S added to rip after
                // the first slam, so 5.8*S higher in total.
                var hurl = new TailHurlMove { from = gripC, top = rip + Vector3.up * ((seg - 1f) * 8f * S), grip = clamp };
                run = Over(s == 0 ? 0.6f : 0.5f, hurl.Hoist);
                while (run.MoveNext()) yield return null;

                // The slam floor lies 10*S to the side and 8*S forward, just outside the hoist
                // point, and is projected onto the ground.
                Vector3 floor = OnGround(Chest + Right * (side * 10f * S) + Fwd * (8f * S));
                hurl.down = floor + Vector3.up * (girth * 0.6f);
                run = Over(s == 0 ? 0.2f : 0.16f, hurl.Hurl);
                while (run.MoveNext()) yield return null;
                // The second slam leaves a larger crater (6.5*S against 4*S) and hits harder.
                Crater(floor, (s == 0 ? 4f : 6.5f) * S);
                BruteImpact(floor, s == 0 ? 0.8f : 1f);
                KaijuOps.Cry(t, Aim(t), 1.2f);
                if (s == 0)
                {
                    Share(t, 0.1f);
                    rip += Vector3.up * (3f * S);
                    run = Wait(0.12f);
                    while (run.MoveNext()) yield return null;
                }
                else
                {
                    Share(t, 0.15f);
                    Anime.ImpactFrames(floor, DePal.Crimson, 3, 0.08f);
                    // The final release throws the target outward and down. It is floored only if
                    // it survived.
                    GripEnd(Flat(floor - pos) * (6f * S) + Vector3.down * (4f * S), true, 0.4f);
                    if (Alive(t)) KaijuOps.Floor(t, Flat(floor - pos), 8f);
                }
            }
            noShove = false;
            run = Over(0.4f, clamp.Recover);
            while (run.MoveNext()) yield return null;
            // The laugh faces the target, or her own chest if the target is dead.
            run = Laugh(0.9f, Alive(t) ? Aim(t) : Chest);
            while (run.MoveNext()) yield return null;
        }

        /// <summary>
        /// hold sets how long the beam fires. The aim point is fixed at the start of the charge,
        /// and a fresh aim is taken when the beam fires.
        /// </summary>
        private IEnumerator OxyBeam(UnitRef t, float hold)
        {
            IEnumerator run;
            Use("beam");
            // Nothing happens if the cost cannot be paid. Carnage form pays 22; the other
            // forms pay 30.
            if (!Spend(form == DeForm.Perfect ? 22f : 30f)) yield break;
            calls.Play(KaijuCue.DesBeamCharge, Chest, 1f, 0.9f);
            Titans.Warn(t, u, Mouth);
            Vector3 c = Aim(t);
            run = Over(0.75f, (q, h) =>
            {
                TurnTo(c, 140f, h);
                headBusy = true;
                headLook = c;
                OxyCharge(c, q);
            });
            while (run.MoveNext()) yield return null;
            if (!Alive(t)) yield break;
            // beamKey is allocated on first use, while it is 0, and reused after that.
            if (beamKey == 0) beamKey = VfxBeam.NewKey();
            OxyFires(Aim(t));
            // The width is 1 in the perfect form, 0.65 in flying and 0.38 in any other form,
            // scaled by S.
            float width = (form == DeForm.Perfect ? 1f : form == DeForm.Flying ? 0.65f : 0.38f) * S;
            // This is divided by hold because it is applied per second. The total over the beam is
            // then the same for any hold, for example 0.07 * BreathK in the perfect form.
            float share = (form == DeForm.Perfect ? 0.07f : 0.045f) * BreathK / hold;
            BeamCommit(t, share, hold, width);
            run = Staged(hold, 0.3f);
            while (run.MoveNext()) yield return null;
        }

        private IEnumerator OxySweep(UnitRef t)
        {
            IEnumerator run;
            Use("beam");
            // A cheaper sweep aimed at the target's foot. It costs 18 in the perfect form and 25
            // otherwise.
            if (!Spend(form == DeForm.Perfect ? 18f : 25f)) yield break;
            calls.Play(KaijuCue.DesBeamCharge, Chest, 1f, 0.8f);
            Vector3 c = Foot(t);
            if (beamKey == 0) beamKey = VfxBeam.NewKey();
            // The span grows with Girth01 but has a floor of 0.6. For example, Girth01 0.3 gives
            // 18*0.6 = 10.8*S.
            float span = 18f * S * Mathf.Max(0.6f, Girth01);
            float width = (form == DeForm.Perfect ? 0.95f : 0.55f) * S;
            VaporPulse(c, span, width);
            // The charge and sweep phases are taken from stage after VaporPulse has run, then
            // played for 0.55 s and 1.2 s.
            Action<float, float> charge = stage[0], sweep = stage[1];
            run = Over(0.55f, charge);
            while (run.MoveNext()) yield return null;
            OxyFires(c);
            run = Over(1.2f, sweep);
            while (run.MoveNext()) yield return null;
        }

        private IEnumerator PalmBlock()
        {
            calls.Play(KaijuCue.DesGrowl, Chest, 0.5f, 0.7f);
            // The palm is held toward the blow for 1.6 s, then he roars in short bursts for 1.3 s.
            PrideRoar();
            IEnumerator run = Staged(1.6f, 1.3f);
            while (run.MoveNext()) yield return null;
            // roarK is cleared only after both stages have finished.
            roarK = 0f;
        }
    }
}
