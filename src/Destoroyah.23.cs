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
        /// Aerial snare: take off if able, dive at the target, then either carry it down into a
        /// ground slam or lose the contest and be knocked back.
        /// </summary>
        private IEnumerator MothSnare(UnitRef t)
        {
            IEnumerator run;
            Use("vs");
            // The contest is decided before take-off, so the outcome is fixed before the dive
            // starts.
            bool win = Wins(t);
            if (!WingsCrippled && !aloft)
            {
                run = TakeOff();
                while (run.MoveNext()) yield return null;
            }
            // The target point is taken once, so the dive heads for where the target stood at the
            // start, not where it moves to.
            Vector3 c = Aim(t);
            run = Over(0.9f, (u, k) =>
            {
                damaping = Mathf.Lerp(damaping, 220f, 0.1f);
                Vector3 g = SigmoidCurve(c - pos);
                chaseFlat = Vector3.Lerp(chaseFlat, g, 0.3f);
                vy = Mathf.Lerp(vy, 12f, 0.05f);
            });
            while (run.MoveNext()) yield return null;
            if (!Alive(t)) yield break;
            if (win)
            {
                run = Over(0.22f, (u, k) =>
                {
                    twist = Mathf.Lerp(twist, -270f, 0.1f);
                    tailSwing = Mathf.Lerp(tailSwing, -0.6f, 0.1f);
                });
                while (run.MoveNext()) yield return null;
                // Spin and tail swing are reset so the grip phase starts from a neutral pose.
                twist = 0f;
                tailSwing = 0f;
                // The target may have died, been grabbed or been taken during the dive and spin,
                // so every condition is checked again before gripping.
                if (!Alive(t) || !Combat.Free(t) || !KaijuOps.Take(t)) yield break;

                GripStart(t, GripBy.Pincer, 0.5f);
                Sfx.Cue(KaijuCue.Smack, PincerTip, 1f);
                float girth = KaijuOps.Girth(t);
                run = Over(1f, (u, k) =>
                {
                    osc = Vector3.Lerp(osc, SigmoidCurve(c - tipCore), 0.1f);
                });
                while (run.MoveNext()) yield return null;

                // The snare carries them down into the ground in front of her.
                Vector3 slam = OnGround(pos + Fwd * (14f * S)) + Vector3.up * (girth * 0.4f);
                run = Over(growFromBud, (u, k) =>
                {
                    gripC = Vector3.Lerp(gripC, slam, 0.25f);
                });
                while (run.MoveNext()) yield return null;
                GripEnd(Vector3.down * 10f, true, 0.8f);
                Recoil(Vector3.up, 0.5f);
                Share(t, 0.1f);
                Fx3D.DustBlast(OnGround(slam), 5f * S * Titans.Smoke);
                KaijuWorld.Hit(OnGround(slam), girth * 1.6f, 30f, Vector3.down, Harm.Blunt, Blow.Crush);
                ScreenFx.ShakeAt(Chest, 1.4f, 0.4f);
                ScreenFx.Hitstop(0.1f, 0.05f);
                run = DescentBeam(t, 0.06f);
                while (run.MoveNext()) yield return null;
                run = Land();
                while (run.MoveNext()) yield return null;
            }
            else
            {
                // Lost the contest: she snaps clear and is knocked back.
                run = Over(1f, (u, k) => { });
                while (run.MoveNext()) yield return null;
                LoseContest(0.14f, Aim(t), t);
                // Knockback applies only while she is still fighting and not dying.
                if (!dying && Fighting)
                {
                    Interrupt();
                    Knock(-Fwd);
                    Hinder(3.5f);
                }
            }
        }

        /// <summary>
        /// Neck grapple: wind up, grab the neck if it is in reach, then either lose the hold or
        /// slam the target twice on one side.
        /// </summary>
        private IEnumerator NeckClamp(UnitRef t)
        {
            IEnumerator run;
            Use("neckclamp");
            if (!PincerUp || !Alive(t) || !t.Giant) yield break;
            // One random side is used for both slams.
            float side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            Vector3 c = NeckOf(t);
            calls.Play(KaijuCue.DesGrowl, Chest, 1f);
            run = Over(0.5f, (u, k) =>
            {
                carapaceCh = Mathf.Lerp(carapaceCh, 0.1f, 0.1f);
            });
            while (run.MoveNext()) yield return null;
            run = Over(0.26f, (u, k) =>
            {
                carapaceCh = Mathf.Lerp(carapaceCh, 0.1f, 0.1f);
            });
            while (run.MoveNext()) yield return null;
            twist = 0f;
            // The pincer tip must be within the target's girth plus 8*S of its neck after the
            // wind-up, or the grab misses.
            if (!Alive(t) || (PincerTip - c).magnitude > KaijuOps.Girth(t) + 8f * S || !Combat.Free(t) || !KaijuOps.Take(t)) yield break;
            bool win = Wins(t);
            // Every exit after this point must clear noShove again.
            noShove = true;
            GripStart(t, GripBy.Pincer, win ? 0.45f : 1.0f);
            Sfx.Cue(KaijuCue.Smack, PincerTip);
            KaijuOps.Cry(t, Aim(t), 1.0f);
            float girth = KaijuOps.Girth(t);
            Vector3 dir = Flat(Aim(t) - pos);
            // The target and her own position are captured once, so the shake aims at a fixed
            // offset while the grip holds.
            Vector3 hold0 = Aim(t), me0 = pos;
            run = Over(1.6f, (u, k) =>
            {
                carapaceCh = Mathf.Lerp(carapaceCh, 0.1f, 0.1f);
                Vector3 g = SigmoidCurve(c - pos);
                chaseFlat = Vector3.Lerp(chaseFlat, g, 0.1f);
                osc = Vector3.Lerp(osc, SigmoidCurve(hold0 - me0), 0.1f);
            });
            while (run.MoveNext() && GripOn) yield return null;
            if (!GripOn) { noShove = false; yield break; }
            if (!win)
            {
                KaijuOps.Cry(t, Aim(t), 1.2f);
                run = Over(growFromBud, (u, k) => { carapaceCh = Mathf.Lerp(carapaceCh, 0.1f, 0.1f); });
                while (run.MoveNext()) yield return null;
                Vector3 hurt = PincerTip;
                VfxKit.Explosion(hurt, 2f * S, BlastKind.Crimson);
                Fx.Clash(hurt, -dir, true);
                BruteImpact(hurt, 0.7f);
                DropGrip();
                LoseContest(0.1f, hurt, t);
                calls.Play(KaijuCue.DesGrowl, Chest);
                tailWhip = 1f;
                run = Over(0.5f, (u, k) => { carapaceCh = Mathf.Lerp(carapaceCh, 0.1f, 0.1f); });
                while (run.MoveNext()) yield return null;
                noShove = false;
                yield break;
            }

            // Winning round: she lifts them clear and slams them into the ground twice.
            Vector3 rip = Chest + Right * (side * 9f * S) + Fwd * (4f * S) + Vector3.up * (girth + 9f * S);
            calls.Play(KaijuCue.DesRoar, Chest);
            for (int s = 0; s < 2; s++)
            {
                Vector3 from = gripC;
                // With seg at 1.35 the peak rises by 0.35 * 8 * S = 2.8 * S. With the 3 * S added
                // to rip after the first slam, the second peak is 5.8 * S above the first.
                float seg = s == 0 ? 1f : 1.35f;       // the second slam lifts higher
                Vector3 top = rip + Vector3.up * ((seg - 1f) * 8f * S);
                run = Over(s == 0 ? 0.6f : 0.5f, (u, k) =>
                {
                    Vector3 n = Vector3.Lerp(from, top, k);
                    gripC = n;
                });
                while (run.MoveNext()) yield return null;

                Vector3 floor = OnGround(Chest + Right * (side * 10f * S) + Fwd * (8f * S));
                Vector3 down = floor + Vector3.up * (girth * 0.6f);
                run = Over(s == 0 ? 0.2f : 0.16f, (u, k) =>
                {
                    // This moves 95% of the remaining distance each frame, so the target nearly
                    // snaps to the ground within a few frames.
                    Vector3 n = Vector3.Lerp(gripC, down, 0.95f);
                    gripC = n;
                });
                while (run.MoveNext()) yield return null;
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
                    GripEnd(Flat(floor - pos) * (6f * S) + Vector3.down * (4f * S), true, 0.4f);
                    if (Alive(t)) KaijuOps.Floor(t, Flat(floor - pos), 8f);
                }
            }
            noShove = false;
            run = Over(0.4f, (u, k) => { carapaceCh = Mathf.Lerp(carapaceCh, 0.1f, 0.1f); });
            while (run.MoveNext()) yield return null;
            run = Laugh(0.9f, Alive(t) ? Aim(t) : Chest);
            while (run.MoveNext()) yield return null;
        }

        /// <summary>
        /// Held breath beam. The beam stays lit only while beamUntil is refreshed each frame, so it
        /// fades about 0.1 s after the hold ends.
        /// </summary>
        private IEnumerator OxyBeam(UnitRef t, float hold)
        {
            IEnumerator run;
            Use("beam");
            // Nothing happens if the cost cannot be paid. Carnage form pays DpGape; the other
            // forms pay 30.
            if (!Spend(form == DeForm.Carnage ? DpGape : 30f)) yield break;
            calls.Play(KaijuCue.DesBeamCharge, Chest, 1f, 0.9f);
            Titans.Warn(t, u, Mouth);
            Vector3 c = Aim(t);
            run = Over(0.75f, (u, k) =>
            {
                bpSign = SbConv.AtViscosity(c - tipCore);
                bpT = Mathf.Lerp(bpT, 1f, 0.05f);
                Vector3 g = Flat(Aim(t) - pos);
                chaseFlat = Vector3.Lerp(chaseFlat, g, 0.06f);
            });
            while (run.MoveNext()) yield return null;
            if (!Alive(t)) yield break;
            // The beam key is made once and then reused by later beams.
            if (beamKey == 0) beamKey = VfxBeam.NewKey();
            // Evasion is read once, at the moment the beam fires.
            bool ev = Titans.Evader(t);
            Vector3 end = Aim(t);
            OxyFires(end);
            float width = (form == DeForm.Carnage ? 1f : form == DeForm.Flying ? 0.65f : 0.38f) * S;
            // This is divided by hold because it is applied per second. The total over the beam is
            // then the same for any hold, for example 0.07 * BreathK in Carnage form.
            float share = (form == DeForm.Carnage ? 0.07f : 0.045f) * BreathK / hold;
            run = Over(hold, (u, k) =>
            {
                bpSign = SbConv.AtViscosity(Aim(t) - tipCore);
                Vector3 g = Flat(Aim(t) - pos);
                chaseFlat = Vector3.Lerp(chaseFlat, g, ev ? EvadeChase : 0.16f);
                // The end point trails the target instead of locking on. For evaders it trails
                // more slowly.
                end = Vector3.Lerp(end, Aim(t), ev ? 0.035f : 0.06f);
                beamTarget = end;
                beamR = width;
                beamUntil = Time.time + 0.1f;
                KaijuOps.Take(t);
                Share(t, share * Time.deltaTime);
            });
            while (run.MoveNext()) yield return null;
            run = Over(growFromBud, (u, k) => { carapaceCh = Mathf.Lerp(carapaceCh, 0.1f, 0.1f); });
            while (run.MoveNext()) yield return null;
        }

        private IEnumerator OxySweep(UnitRef t)
        {
            IEnumerator run;
            Use("beam");
            if (!Spend(form == DeForm.Carnage ? 18f : 25f)) yield break;
            calls.Play(KaijuCue.DesBeamCharge, Chest, 1f, 0.8f);
            Vector3 c = Foot(t);
            run = Over(0.55f, (u, k) =>
            {
                bpSign = SbConv.AtViscosity(c - tipCore);
                bpT = Mathf.Lerp(bpT, 1f, 0.06f);
            });
            while (run.MoveNext()) yield return null;
            if (beamKey == 0) beamKey = VfxBeam.NewKey();
            Vector3 side = Vector3.Cross(Vector3.up, Flat(c - pos));
            OxyFires(c);
            // Girth01 is held to at least 0.6, so the half-span is never under 10.8 * S.
            float span = 18f * S * Mathf.Max(0.6f, Girth01);
            float width = (form == DeForm.Carnage ? 0.95f : 0.55f) * S;
            run = Over(1.2f, (u, k) =>
            {
                // Sweeps from -span to +span across the foot point. At k = 0.5 it passes through
                // c.
                float z = k * 2f * span - span;
                Vector3 f = c + side * z;
                bpSign = SbConv.AtViscosity(f - tipCore);
                beamTarget = f;
                beamR = width;
                beamUntil = Time.time + 0.2f;
            });
            while (run.MoveNext()) yield return null;
        }

        private IEnumerator PalmBlock()
        {
            IEnumerator run;
            float s = palmSide;
            calls.Play(KaijuCue.DesGrowl, Chest, 0.5f, 0.7f);
            // The wind-up roughens the pavement at 11 * S ahead for the full 1.6 s.
            run = Over(1.6f, (u, k) =>
            {
                KaijuWorld.PavementRough(Chest + Fwd * (11f * S));
            });
            while (run.MoveNext()) yield return null;
            // Matches the 1.3 s strike phase below.
            palmUntil = Time.time + 1.3f;
            float next = 0f;
            int beats = 0;
            run = Over(1.3f, (u, k) =>
            {
                if (u > next)
                {
                    Vector3 sideV = Vector3.Cross(Vector3.up, Fwd);
                    float spread = 7.5f * S;
                    Vector3 bp = Chest + Fwd * (16f * S) + sideV * (s * spread) + Vector3.down * (0.4f * S);
                    KaijuWorld.PavementStrike(bp, 0.45f, 1.5f * S, 0f);
                    beats++;
                    // The gap between strikes grows from 0.11 to 0.2 over the phase, so the
                    // strikes slow down toward the end.
                    next = u + Mathf.Lerp(0.11f, 0.2f, k);
                }
            });
            while (run.MoveNext()) yield return null;
            roarK = 0f;
        }
    }
}
