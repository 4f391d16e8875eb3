/*
 * Poses the creature's bones each frame for its four forms and picks its next attack. The pose
 * methods set local bone rotations, chain them down the rig, and then bend limbs with two-bone or
 * reach solves toward foot or aim points. Two planners supply those points: StepBiped moves the
 * two biped feet one at a time, and StepLegs moves the multi-leg forms in two alternating groups.
 * They share gaitT, gaitPhase and the Tread arrays with the posers, and each planner must run
 * before the pose that reads its feet. PoseTail runs a Verlet point chain with ground contact over
 * the posed tail, and the Think methods return the attack coroutine for each form by priority.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio {
    partial class Destoroyah : MonoBehaviour, IKaiju, IGiant, IClashRole, IClashSwatter {
        // -------------------------------------------------------------- leg motion: feet and a gait

        void PoseLegP(int s, float fly) {
            // Bone indices for side s; the same s also selects the stored foot in feet.
            int th = bThigh[s], sh = bShin[s], ft = bFoot[s];
            float sd = Side(s);
            // The swing scales with fly, so a grounded leg has none. The +s offsets the two legs'
            // sine phase by one radian.
            float swing = Mathf.Sin(flapPhase + s) * 6f * fly;
            // In full flight (fly 1) the thigh pitches 35 degrees plus swing, the shin 30 and the
            // foot 45, tucking the leg. At fly 0 all three are zero apart from the thigh's small
            // side roll.
            rig.local[th] = Quaternion.Euler(fly * 35f + swing, 0f, sd * fly * 4f);
            rig.local[sh] = Quaternion.Euler(fly * 30f + swing * 0.5f, 0f, 0f);
            rig.local[ft] = Quaternion.Euler(fly * 45f, 0f, 0f);
            rig.Chain(th, S); rig.Chain(sh, S); rig.Chain(ft, S);
            // Foot planting only runs when fly is at most 0.5, the legs aren't posed elsewhere and
            // this foot has been placed by StepBiped.
            if (fly > 0.5f || poseOwnLegs || !feet[s].set) return;      // airborne, or no planted foot
            // plant fades the IK out as fly rises: fly 0 gives 1, fly 0.25 gives 0.5, and fly 0.5
            // gives 0, which matches the cutoff above so there is no pop.
            float plant = Mathf.Clamp01(1f - fly * 2f);
            Vector3 target = feet[s].cur + Vector3.up * (DpAnkle * S);  // toe tip to the ground
            // Blend from the forward-posed foot joint to the ground target by plant.
            target = Vector3.Lerp(rig.joint[ft], target, plant);
            // The pole lies in the yaw frame, mostly forward with a little outward side and lift,
            // so the knee bends forward and slightly out.
            Vector3 pole = Quaternion.Euler(0f, yaw, 0f) * new Vector3(sd * 0.25f, 0.2f, 1f);
            rig.TwoBone(th, sh, rig.restOff[ft], target, pole, S);
            // TwoBone moved the shin, so the foot joint is rebuilt from the shin's new world
            // rotation and the foot's rest offset.
            rig.joint[ft] = rig.joint[sh] + rig.world[sh] * (rig.restOff[ft] * S);
            Tread tr = feet[s];
            // A planted foot (stepT below 0) stays flat. Mid-step the heel angle is a sine
            // envelope times an angle going from 30 to -18: at stepT 0.25 it is 0.707 × 18 ≈ 12.7
            // degrees, and at 0.75 it is 0.707 × -6 ≈ -4.2.
            float heel = tr.stepT < 0f ? 0f
                : Mathf.Sin(Mathf.Clamp01(tr.stepT) * Mathf.PI) * Mathf.Lerp(30f, -18f, Mathf.Clamp01(tr.stepT));
            // With plant 1 the foot takes the yaw-level heel rotation. With plant 0 it keeps the
            // shin's rotation.
            rig.world[ft] = Quaternion.Slerp(rig.world[sh], Quaternion.Euler(heel, yaw, 0f), plant);
        }

        void ResetFeet() {
            // Clearing set makes the next step planner snap each foot to its wanted spot, and
            // stepT -1 marks it as not stepping.
            for (int s = 0; s < 2; s++) { feet[s].set = false; feet[s].stepT = -1f; }
            for (int k = 0; k < legFeet.Length; k++) { legFeet[k].set = false; legFeet[k].stepT = -1f; }
        }

        // The biped stride: one foot steps at a time, the one furthest from where it wants to be.
        void StepBiped(float dt, Quaternion yawQ) {
            // gaitT counts time since the last step started and spaces out new steps.
            gaitT += dt;
            // No new step starts while either foot is mid-step or a foot is held.
            bool stepAware = feet[0].stepT >= 0f || feet[1].stepT >= 0f || footHeld >= 0;
            int back = -1; float worst = 0f;
            // The foot target leads the body by 0.36 of the horizontal velocity, so feet land
            // ahead when moving.
            Vector3 vGain = new Vector3(vel3.x, 0f, vel3.z) * 0.36f;
            // Step duration is 0.66 s at walkK 0 and 0.46 s at walkK 1.
            float dwell = Mathf.Lerp(0.66f, 0.46f, walkK);
            for (int s = 0; s < 2; s++) {
                Tread tr = feet[s];
                // The wanted spot is beside the body by Side(s)·DpFootX and 0.15 ahead, scaled by
                // S and turned by yaw. It is then passed through OnGround after adding the
                // velocity lead.
                Vector3 want = OnGround(new Vector3(pos.x, groundY, pos.z) + yawQ * (new Vector3(Side(s) * DpFootX, 0f, 0.15f) * S) + vGain);
                if (!tr.set) { tr.cur = want; tr.set = true; tr.stepT = -1f; }
                // A held foot never steps and never votes for the next step.
                if (s == footHeld) { tr.stepT = -1f; continue; }
                if (tr.stepT >= 0f) {
                    // stepT runs from 0 to 1 over dwell seconds, so with dwell 0.5 it gains 2 per
                    // second.
                    tr.stepT += dt / dwell;
                    float u = Mathf.Clamp01(tr.stepT);
                    // The destination is updated each frame, so a stepping foot tracks the moving
                    // body.
                    tr.to = want;
                    float rise = Mathf.Max(0f, tr.to.y - tr.from.y);
                    // The u²(3−2u) ease gives 0.156 at u 0.25 and 0.5 at u 0.5. The sine arc peaks
                    // mid-step at 1.1·S plus 60% of any upward climb.
                    tr.cur = Vector3.Lerp(tr.from, tr.to, u * u * (3f - 2f * u))
                        + Vector3.up * (Mathf.Sin(u * Mathf.PI) * (1.1f * S + rise * 0.6f));
                    // gaitPhase runs 0 to π while foot 0 steps and π to 2π while foot 1 steps.
                    gaitPhase = (s == 0 ? 0f : Mathf.PI) + u * Mathf.PI;
                    if (tr.stepT >= 1f) { tr.stepT = -1f; tr.cur = tr.to; Footfall(tr.cur, s, 1f); }
                } else {
                    // The miss adds 0.6 of the vertical gap to the Hydra.Flat measure, and the
                    // foot with the largest miss is picked.
                    float miss = Hydra.Flat(tr.cur, want) + Mathf.Abs(tr.cur.y - want.y) * 0.6f;
                    if (miss > worst) { worst = miss; back = s; }
                }
            }
            // The miss must exceed 1.4·S at walkK 0 or 0.9·S at walkK 1 (1.15·S at 0.5), and at
            // least 0.1 s must pass since the last step began.
            if (!stepAware && back >= 0 && worst > Mathf.Lerp(1.4f, 0.9f, walkK) * S && gaitT > 0.1f) {
                gaitT = 0f;
                feet[back].stepT = 0f; feet[back].from = feet[back].cur;
                // The opposite side takes the weight while this foot is in the air.
                weightSide = Side(1 - back);   // the planted foot takes the weight
            }
        }

        // Landing: the body sinks a little, and only visible feet kick dust.
        void Footfall(Vector3 at, int s, float k) {
            // Each landing pushes offS.v down by an amount that grows with walkK, k and Girth01.
            // Biped steps pass k 1 and leg steps pass 0.5.
            offS.v += Vector3.down * (1.4f * S * (0.5f + walkK) * k * Girth01);
            // In the biped form the weight moves onto the landing foot, undoing the shift made at
            // step start.
            if (form == DeForm.Perfect) weightSide = Side(s);
            // The sink and weight shift apply even when the spot isn't seen by Vfx.Seen; only the
            // effects below are skipped.
            if (!Vfx.Seen(at, 8f * S * Girth01)) return;
            Fx3D.DustPuff(at + Vector3.up * 0.2f, 1.1f * S * k * Titans.Smoke * Girth01);
            if (form == DeForm.Perfect) {
                // the biped's stomp blasts the ground under the foot
                Fx.Blast(at, 2.6f * S, 6f);
                // stompT is pushed 0.35 s ahead only after it has expired, so frequent stomps
                // don't keep extending it.
                if (Time.time > stompT) stompT = Time.time + 0.35f;
            }
        }

        // ------------------------------------------------------- aerial

        void PoseFlying(float dt, Quaternion yawQ, Vector3 velL, Vector3 accL) {
            float breathe = Mathf.Sin(breath) * 1.5f;
            float undulate = Mathf.Sin(flapPhase - 0.8f) * 4f;
            // The spine yaws against the yaw rate at 0.04 per unit, clamped to ±8 degrees.
            rig.local[bSpine] = Quaternion.Euler(breathe * 0.4f + undulate * 0.5f, Mathf.Clamp(-yawRateS * 0.04f, -8f, 8f), 0f);
            rig.Chain(bSpine, S);
            // The chest pitches back by up to 10 degrees as roarK rises.
            rig.local[bChest] = Quaternion.Euler(breathe * 0.5f + undulate - roarK * 10f, Mathf.Clamp(-yawRateS * 0.04f, -8f, 8f), 0f);
            rig.Chain(bChest, S);
            rig.local[bNeck] = Quaternion.identity;
            AimHead(dt, LookPoint(), 70f, 45f);   // the eyes point where the skull points
            rig.Chain(bNeck, S); rig.Chain(bHead, S);
            // The jaw goes from -27 degrees at jawS.x 0 to 13 degrees at 1.
            rig.local[bJaw] = Quaternion.Euler(Mathf.Lerp(-27f, 13f, Mathf.Clamp01(jawS.x)), 0f, 0f);
            rig.Chain(bJaw, S);
            PoseWings(dt, 1f, velL);
            // The legs hang at a fixed stance and reach toward the aim point as reachS rises.
            float reachK = Mathf.Clamp01(reachS.x);
            for (int k = 0; k < 8; k++) {
                // Even legs are on side -1 and odd legs on side +1.
                float sd = k % 2 == 0 ? -1f : 1f;
                // Each leg's sway phase is offset by 0.8 radians from the previous one.
                float p = Time.time * 3f + k * 0.8f;
                // Hanging pitch is 30 degrees at rest and shrinks to 0 at full reach. The side
                // splay fades by the same factor.
                float th = (1f - reachK) * 30f;
                rig.local[bLeg0[k]] = Quaternion.Euler(th + Mathf.Sin(p) * 6f, 0f, sd * (-10f + Mathf.Sin(p * 0.7f) * 5f) * (1f - reachK));
                rig.Chain(bLeg0[k], S);
                rig.local[bLeg1[k]] = Quaternion.Euler(th * 0.8f + Mathf.Sin(p + 1f) * 10f, 0f, 0f);
                rig.Chain(bLeg1[k], S);
                // Targets fan out around legAim: sideways by sd·0.6·S and forward by (1.5 −
                // k/2)·0.4·S. With integer k/2, legs 0–1 sit at 0.6·S, 2–3 at 0.2·S, 4–5 at −0.2·S
                // and 6–7 at −0.6·S.
                if (reachK > 0.02f) rig.Reach(new[] { bLeg0[k], bLeg1[k] }, legTip[k],
                    legAim + Right * (sd * 0.6f * S) + Fwd * ((1.5f - k / 2) * 0.4f * S), reachK, S, 1);
            }
            PoseTail(dt, 1f);
        }

        void PoseAggregate(float dt, Quaternion yawQ, Vector3 velL, Vector3 accL) {
            float breathe = Mathf.Sin(breath * 1.3f) * 2f;
            // The spine yaws with gaitPhase by up to 4 degrees, scaled by walkK.
            rig.local[bSpine] = Quaternion.Euler(breathe * 0.4f - roarK * 8f, Mathf.Sin(gaitPhase) * 4f * walkK, 0f);
            rig.Chain(bSpine, S);
            // Crouching tips the chest forward by up to 10 degrees and roaring pulls it back by up
            // to 12.
            rig.local[bChest] = Quaternion.Euler(breathe * 0.6f + crouchS.x * 10f - roarK * 12f, 0f, 0f);
            rig.Chain(bChest, S);
            rig.local[bNeck] = Quaternion.identity;
            AimHead(dt, LookPoint(), 55f, 45f);   // the eyes point where the skull points
            rig.Chain(bNeck, S); rig.Chain(bHead, S);
            rig.local[bJaw] = Quaternion.Euler(26f * Mathf.Clamp01(jawS.x), 0f, 0f);
            rig.Chain(bJaw, S);
            // Two scythe arms; a broken one hangs limp and stops reaching.
            for (int k = 0; k < 2; k++) {
                int[] ch = bScy[k];
                float sd = Side(k);
                // The left arm checks part 4 and the right arm part 5.
                bool broken = PartBroken(k == 0 ? 4 : 5);
                // Idle sway plus gait sway, with the two arms half a cycle apart through k·π.
                float limp = Mathf.Sin(Time.time * 2.3f + k * 2f) * 5f + Mathf.Sin(gaitPhase + k * Mathf.PI) * 6f * walkK;
                // A broken arm adds 60 degrees at the upper bone and 40 at the middle bone so it
                // droops.
                rig.local[ch[0]] = Quaternion.Euler(-scyRaise[k] * 30f + limp + (broken ? 60f : 0f), 0f, sd * -5f);
                rig.Chain(ch[0], S);
                rig.local[ch[1]] = Quaternion.Euler(limp * 0.6f + (broken ? 40f : 0f), 0f, 0f);
                rig.Chain(ch[1], S);
                rig.local[ch[2]] = Quaternion.Euler(limp * 0.8f, 0f, 0f);
                rig.Chain(ch[2], S);
                // The reach weight eases toward scyW, clamped to 0–1. It eases toward 0 on a
                // broken arm, so that arm lets go gradually.
                scyWS[k].To(Mathf.Clamp01(scyW[k]) * (broken ? 0f : 1f), 5f, 0.75f, dt);
                Vector3 tip = DaScytheTip;
                // The blade tip offset is mirrored on x for the second arm.
                if (k == 1) tip.x = -tip.x;
                if (scyWS[k].x > 0.01f) rig.Reach(ch, tip, scyAim[k], Mathf.Clamp01(scyWS[k].x), S, 2);
                if (broken) rig.boneK[ch[2]] = 0.0001f;
            }
            // This form takes 0.32 s steps with a 1.1 reach length, where the crawl form uses 0.16
            // and 0.45: slower, longer strides.
            if (!poseOwnLegs) StepLegs(dt, yawQ, 0.32f, 1.1f);
            // spider true selects the taller knee pole in PoseLegs.
            PoseLegs(dt, yawQ, new Vector3(0f, 1f, 0f), true);
            PoseTail(dt, 0f);
        }

        void PoseCrawl(float dt, Quaternion yawQ, Vector3 velL, Vector3 accL) {
            float breathe = Mathf.Sin(gaitPhase * 2f) * 4f * walkK + Mathf.Sin(breath * 1.5f) * 2f;
            // Unlike the flying pose, this yaw follows the yaw rate in the same sign, at 0.05 per
            // unit clamped to ±10 degrees.
            rig.local[bFore] = Quaternion.Euler(breathe * 0.5f + crouchS.x * 6f, Mathf.Clamp(yawRateS * 0.05f, -10f, 10f), 0f);
            rig.Chain(bFore, S);
            if (!poseOwnLegs) StepLegs(dt, yawQ, 0.16f, 0.45f);
            PoseLegs(dt, yawQ, new Vector3(0f, 1f, 0f), false);
            PoseTail(dt, 0f);
        }

        // The leg wave: two phase groups step in turn with the body in stride.
        void StepLegs(float dt, Quaternion yawQ, float dur, float reachLen) {
            int n = legFeet.Length;
            if (n == 0) return;
            gaitT += dt;
            // The lead is 1.1 step durations of horizontal travel, so feet land about where the
            // body will be when the step ends.
            Vector3 vGain = new Vector3(vel3.x, 0f, vel3.z) * dur * 1.1f;
            bool anyStepping = false;
            float worst = 0f; int worstGroup = 0;
            for (int k = 0; k < n; k++) {
                Tread tr = legFeet[k];
                Vector3 want = OnGround(new Vector3(pos.x, groundY, pos.z) + yawQ * (legHome[k] * S) + vGain);
                // home is kept so the group start below can skip legs already near it.
                tr.home = want;
                if (!tr.set) { tr.cur = want; tr.set = true; tr.stepT = -1f; }
                if (tr.stepT >= 0f) {
                    anyStepping = true;
                    // Step time is 1.3·dur at walkK 0 and dur at 1.
                    tr.stepT += dt / Mathf.Lerp(dur * 1.3f, dur, walkK);
                    float u = Mathf.Clamp01(tr.stepT);
                    tr.to = want;
                    tr.cur = Vector3.Lerp(tr.from, tr.to, u * u * (3f - 2f * u))
                        + Vector3.up * (Mathf.Sin(u * Mathf.PI) * reachLen * 0.45f * S);
                    if (tr.stepT >= 1f) {
                        tr.stepT = -1f; tr.cur = tr.to;
                        // Legs 0 and 1 always land with a half-strength Footfall on side k%2. The
                        // others do so only 25% of the time.
                        if (k < 2 || UnityEngine.Random.value < 0.25f) Footfall(tr.cur, k % 2, 0.5f);
                    }
                } else {
                    float d = Hydra.Flat(tr.cur, want);
                    // Only planted legs vote, and the most displaced one decides which group moves
                    // next.
                    if (d > worst) { worst = d; worstGroup = Group(k); }
                }
            }
            // At full walk the phase gains π per dur seconds; dur 0.32 gives about 9.8 rad/s.
            gaitPhase += dt * Mathf.PI / Mathf.Max(0.05f, dur) * walkK;
            // A group starts only when no leg is stepping, the worst miss passes 0.45·reachLen·S
            // and 0.04 s have passed.
            if (!anyStepping && worst > reachLen * 0.45f * S && gaitT > 0.04f) {
                gaitT = 0f;
                legGroup = worstGroup;
                for (int k = 0; k < n; k++) if (Group(k) == legGroup) {
                    Tread tr = legFeet[k];
                    // Legs of the chosen group within 0.12·reachLen·S of home stay put.
                    if (Hydra.Flat(tr.cur, tr.home) < reachLen * 0.12f * S) continue;
                    tr.stepT = 0f; tr.from = tr.cur;
                }
            }
        }

        /// <summary>
        /// Groups alternate in a diagonal pattern: legs 0–7 map to 0,1,1,0,0,1,1,0, so each pair is
        /// split and neighbouring pairs are crossed.
        /// </summary>
        static int Group(int k) => (k / 2 + k % 2) % 2;

        void PoseLegs(float dt, Quaternion yawQ, Vector3 poleUp, bool spider) {
            for (int k = 0; k < legFeet.Length; k++) {
                int j0 = bLeg0[k], j1 = bLeg1[k];
                // Each leg starts from identity each frame before the two-bone solve bends it.
                rig.local[j0] = Quaternion.identity;
                rig.local[j1] = Quaternion.identity;
                rig.Chain(j0, S); rig.Chain(j1, S);
                Tread tr = legFeet[k];
                // A leg without a placed foot keeps its identity pose.
                if (!tr.set) continue;
                Vector3 hip = rig.joint[j0];
                Vector3 dir = Flat(tr.cur - hip);
                // The spider pole is 1.2 up plus the full Flat direction, giving a high knee. The
                // other pose uses 1 up plus 0.6 of that direction.
                Vector3 pole = spider ? Vector3.up * 1.2f + dir : Vector3.up + dir * 0.6f;
                rig.TwoBone(j0, j1, legTip[k], tr.cur, pole, S);
            }
        }

        // ------------------------------------------------------- tail: Verlet chain with contact

        Vector3 TailTipRest {
            get {
                // Any form other than the three listed uses the crawl tail tip.
                if (form == DeForm.Perfect) return DpPincer;
                if (form == DeForm.Flying) return DfPincer;
                if (form == DeForm.Aggregate) return DaTailTip;
                return DcTailTip;
            }
        }

        void PoseTail(float dt, float fly) {
            int n = bTail.Length;
            if (n == 0) return;
            // The chain has one point per tail bone plus one for the tip.
            int N = n + 1;
            // A change in bone count reallocates every array and forces a restart from the posed
            // targets.
            if (tp.Length != N) {
                tp = new Vector3[N]; tpPrev = new Vector3[N]; tpTarget = new Vector3[N];
                tGround = new float[N]; tLen = new float[N]; tailInit = false; tailRR = 0;
            }
            // curls toward direction of travel
            float curl = -yawRateS * 0.06f;
            float whip = tailWhip;
            // The crawl and aggregate forms get 1.5 times the wobble.
            float gait = form == DeForm.Crawl || form == DeForm.Aggregate ? 1.5f : 1f;
            for (int i = 0; i < n; i++) {
                // u runs from 1/n at the first bone to 1 at the last.
                float u = (i + 1f) / n;
                float wob = Mathf.Sin(breath * 1.1f - i * 0.5f) * (2f + 3f * u) * gait + walkK * Mathf.Sin(gaitPhase - i * 0.5f) * 3f * (0.4f + u) * gait
                    + fly * Mathf.Sin(flapPhase - 1.5f - i * 0.5f) * 3f * u;
                // swingS.x is spread over the bones and grows toward the tip. Curl and wobble rise
                // with u, and the whip oscillates at 7 rad/s with up to 7 degrees per unit of
                // tailWhip at the tip.
                float yawLag = swingS.x / n * (0.6f + 0.8f * u) + (curl + wob) * (0.5f + u) + whip * Mathf.Sin(Time.time * 7f - i * 0.8f) * 7f * u;
                // Lift is shared across bones but weighted toward the base: 1.4 at u 0 down to 0.6
                // at u 1.
                float pitch = liftS.x / n * (1.4f - 0.8f * u);
                rig.local[bTail[i]] = Quaternion.Euler(pitch, yawLag, 0f);
                rig.Chain(bTail[i], S);
            }
            // Aiming the tail: the bones after the base reach the tip toward tailAim.
            Vector3 tipRest = TailTipRest;
            float ik = Mathf.Clamp01(tailAimS.x);
            // The base bone is left out of the reach, so the tail keeps its root orientation; at
            // least three bones are needed.
            if (ik > 0.01f && n > 2) {
                var chain = new int[n - 1];
                for (int i = 1; i < n; i++) chain[i - 1] = bTail[i];
                rig.Reach(chain, tipRest, tailAim, ik, S, 2);
            }
            int tipBone = bTail[n - 1];
            for (int i = 0; i < n; i++) tpTarget[i] = rig.joint[bTail[i]];
            // The last target is the tip point from the tip bone and the form's rest offset.
            tpTarget[n] = rig.At(tipBone, tipRest, S);
            // Segment lengths come from this frame's posed targets and are the lengths the
            // constraint passes keep.
            for (int i = 0; i < n; i++) tLen[i] = (tpTarget[i + 1] - tpTarget[i]).magnitude;
            // A flying biped trails the tail behind and a little below the body.
            if (fly > 0.01f && form == DeForm.Perfect && tailAimS.x < 0.5f) {
                Vector3 behind = -(bodyQ * Vector3.forward);
                // The trail direction is 0.94 horizontal-behind and 0.34 down before normalising.
                Vector3 trail = new Vector3(behind.x, 0f, behind.z).normalized * 0.94f + Vector3.down * 0.34f;
                trail = trail.normalized;
                float along = 0f;
                for (int i = 1; i <= n; i++) {
                    along += tLen[i - 1];
                    // Points are laid along the trail at their summed rest lengths, plus a wave
                    // whose height grows to 0.25·S at the tip.
                    Vector3 want = tpTarget[0] + trail * along + Vector3.up * (Mathf.Sin(flapPhase - i * 0.6f) * 0.25f * S * i / n);
                    tpTarget[i] = Vector3.Lerp(tpTarget[i], want, fly * 0.85f);
                }
            }
            // (re)start the chain at the posed targets when it is new or has been left far behind
            if (!tailInit || (tp[0] - tpTarget[0]).sqrMagnitude > 225f * S * S) {
                for (int i = 0; i < N; i++) {
                    tp[i] = tpTarget[i];
                    tpPrev[i] = tpTarget[i];
                    tGround[i] = groundY;
                }
                tailInit = true;
            }
            // one ground probe per frame, round robin along the chain
            if (tailRR >= N || tailRR < 0) tailRR = 0;
            // Only one point gets a fresh ground height per frame. On a chain of ten points each
            // height is refreshed every ten frames, and the others use their last value.
            tGround[tailRR] = GroundAt(tp[tailRR]);
            tailRR = (tailRR + 1) % N;
            // Part 6 broken makes the tail 0.6 as stiff. Full aim multiplies stiffness by 3.5.
            float stiff = PartBroken(6) ? 0.6f : 1f;
            stiff *= 1f + 2.5f * ik;
            // The step is capped at 0.04 s and halved, because the loop below runs two substeps
            // per frame.
            float dtT = Mathf.Min(dt, 0.04f) * 0.5f;
            float tailS = (form == DeForm.Perfect ? 0.7f : form == DeForm.Flying ? 0.35f : form == DeForm.Aggregate ? 0.25f : 0.1f) * S;
            // Carried velocity is scaled by the ratio of this step to the last, clamped to 0.5–2,
            // so a frame-time change doesn't jolt the chain. The first frame uses 1.
            float dtRatio = tailHPrev > 0f ? Mathf.Clamp(dtT / tailHPrev, 0.5f, 2f) : 1f;
            tailHPrev = dtT;
            // Damping is 0.993 per 1/120 s, so it stays the same per second whatever the step
            // size.
            float damp = Mathf.Pow(0.993f, dtT * 120f);
            for (int it = 0; it < 2; it++) {
                // The root point is pinned to the posed base on every substep.
                tp[0] = tpTarget[0]; tpPrev[0] = tpTarget[0];
                for (int i = 1; i < N; i++) {
                    float u = (float)i / (N - 1);
                    Vector3 vel = (tp[i] - tpPrev[i]) * (damp * (it == 0 ? dtRatio : 1f));
                    tpPrev[i] = tp[i];
                    // Gravity is 22·S·dtT², stronger toward the tip, and cut by up to 80% in
                    // flight.
                    tp[i] += vel + Vector3.down * (22f * S * dtT * dtT * (0.4f + 0.6f * u) * (1f - 0.8f * fly));
                    // stiffness falls toward the tip
                    float tk = Mathf.Lerp(16f, 2f, u * u) * stiff;
                    tp[i] = Vector3.Lerp(tp[i], tpTarget[i], 1f - Mathf.Exp(-tk * dtT));
                }
                // keep the segment lengths
                for (int pass = 0; pass < 3; pass++) {
                    for (int i = 1; i < N; i++) {
                        Vector3 seg = tp[i] - tp[i - 1];
                        float len = seg.magnitude;
                        if (len > 1e-5f) tp[i] = tp[i - 1] + seg * (tLen[i - 1] / len);
                    }
                }
                for (int i = 1; i < N; i++) {
                    // ground contact: the chain rides a little above the ground, less toward the tip
                    float lift = Mathf.Lerp(tailS, tailS * 0.25f, (float)i / (N - 1));
                    float gy = tGround[i] + lift;
                    if (tp[i].y < gy) {
                        // vy is positive when falling, as previous height minus current height
                        // over the step.
                        float vy = (tpPrev[i].y - tp[i].y) / Mathf.Max(0.0001f, dtT);
                        // Only the biped form thuds, only from the fourth point on, only when
                        // falling faster than 9·S per second, and at most once per 0.25 s.
                        if (form == DeForm.Perfect && i >= 3 && vy > 9f * S && Time.time > tailThudAt) {
                            // a fast-falling tail slams the ground
                            tailThudAt = Time.time + 0.25f;
                            var hit = new Vector3(tp[i].x, tGround[i], tp[i].z);
                            // The blast grows with speed: vy 20·S gives a size of (1.2 + 1.6)·S =
                            // 2.8·S.
                            Fx.Blast(hit, (1.2f + 0.08f * vy / S) * S, 6f);
                            Fx3D.DustPuff(hit + Vector3.up * 0.3f, 1.2f * S * Titans.Smoke);
                        }
                        tp[i].y = gy;
                        // friction: the previous position is pulled along, and it can't fall below the ground
                        var pv = tpPrev[i];
                        // At dtT 1/120, sk is 0.3, so 30% of horizontal sliding is removed each
                        // substep. Capping the previous height at the ground leaves no downward
                        // velocity.
                        float sk = 1f - Mathf.Pow(0.7f, dtT * 120f);
                        tpPrev[i] = new Vector3(Mathf.Lerp(pv.x, tp[i].x, sk), Mathf.Min(pv.y, gy), Mathf.Lerp(pv.z, tp[i].z, sk));
                    }
                }
            }
            PinTail(tp, tpPrev, tLen, N);
            // orient bones along the chain, and pin
            for (int i = 0; i < N; i++) if (float.IsNaN(tp[i].x)) { tailInit = false; return; }
            for (int i = 0; i < n; i++) {
                int j = bTail[i];
                // Each bone's reference direction is the next bone's rest offset, and the tip bone
                // uses the tail tip.
                Vector3 from = i < n - 1 ? rig.restOff[bTail[i + 1]] : tipRest;
                Vector3 w = rig.world[j] * from;
                Vector3 to = tp[i + 1] - tp[i];
                if (to.sqrMagnitude > 1e-6f && w.sqrMagnitude > 1e-8f)
                    rig.world[j] = Quaternion.FromToRotation(w, to) * rig.world[j];
                rig.joint[j] = tp[i];
            }
        }

        // -------------------------------------------------------------------- brain

        IEnumerator ThinkFlying(UnitRef t, float d, bool giant, float now) {
            // Branches are tried in priority order and the first whose gates pass is returned.
            // Each random roll means a branch can be skipped even when ready.
            if (t.bio != null && hive != null && hive.Living >= 3 && Ready("garden", 35f) && UnityEngine.Random.value < 0.35f)
                return HiveVsGarden(t, true);
            if (giant) {
                if (hive != null && hive.Count(DeForm.Flying) >= 2 && Ready("twin", 28f) && Combat.Free(t) && PartnerFree(DeForm.Flying)) return TwinPredators(t);
                if (hive != null && hive.Living >= 3 && Ready("bombard", 32f) && HasEnergy(25f) && UnityEngine.Random.value < 0.4f) return Bombardment(t, true);
                if (Ready("abduct", 26f) && Combat.Free(t) && !WingsCrippled && t.bio == null && UnityEngine.Random.value < 0.25f) return Abduction(t);
                if (Ready("beam", 6f) && HasEnergy(25f) && UnityEngine.Random.value < 0.4f) return OxyBeam(t, 1.2f);
                physicalPick = true;
                // One roll serves all three moves. With r below 0.35 but the collision not ready,
                // the pincer is tried next, and anything left falls to the flyby.
                float r = UnityEngine.Random.value;
                if (r < 0.35f && Ready("collide", 9f)) return AerialCollision(t);
                if (r < 0.65f && PincerUp) return FlyPincer(t);
                return Flyby(t);
            }
            // Outside the giant case, an abduction needs at least five units within 14·S of the
            // target's foot.
            if (CountIn(Foot(t), 14f * S) >= 5 && Ready("abduct", 14f) && UnityEngine.Random.value < 0.3f)
                return Abduction(t);
            if (Ready("beam", 4f) && HasEnergy(20f) && UnityEngine.Random.value < 0.6f) return OxySweep(t);
            physicalPick = true;
            return Flyby(t);
        }

        bool PartnerFree(DeForm f) {
            if (hive == null) return false;
            for (int i = 0; i < hive.members.Count; i++) {
                var m = hive.members[i];
                // A partner must be another living hive member of that form, fighting, not busy,
                // not downed and not held.
                if (m != null && m != this && m.Fighting && m.form == f && !m.busy && m.downT <= 0f && !m.held) return true;
            }
            return false;
        }

        // The tag team: this one calls a free flying partner and dives on the target.
        IEnumerator TwinPredators(UnitRef t) {
            Use("twin");
            hive.Call("twin", t, 4f, this);
            // The rally result is decided once, at the start, and the landings share a 0.14
            // budget.
            hive.rallyWin = Wins(t);
            hive.rallyBudget = 0.14f;
            Roar(Chest, 0.8f, false);
            // The dive is stepped by hand, one MoveNext per frame; whatever it yields is replaced
            // by null.
            var dive = TwinDive(t, 1f, true);
            while (dive.MoveNext()) yield return null;
        }

        // The twin dive lands: a won rally spends budget on a bleeding, flooring hit; otherwise she is countered.
        void TwinLands(UnitRef t, Vector3 dir) {
            if (!Alive(t) || hive == null) return;
            if (hive.rallyWin) {
                // Each landing takes at most 0.07, so a 0.14 budget pays two full hits and any
                // later landing pays nothing.
                float chip = UnityEngine.Mathf.Min(hive.rallyBudget, 0.07f);
                hive.rallyBudget -= chip;
                Share(t, chip);
                Bleeding.Inflict(t, u, Aim(t), dir, 1.4f, 5f);
                KaijuOps.Floor(t, Flat(dir), 8f);
                Anime.ImpactFrames(Aim(t), DePal.Crimson, 2, 0.06f);
                ScreenFx.Hitstop(0.1f, 0.04f);
                Sfx.Cue(KaijuCue.Smack, Aim(t), 1f);
                return;
            }
            // A lost rally starts the counter coroutine instead.
            base.StartCoroutine(Run(Countered(t, 0.05f), false));
        }

        IEnumerator ThinkAggregate(UnitRef t, float d, bool giant, float now) {
            if (t.bio != null && hive != null && hive.Living >= 3 && Ready("garden", 35f) && UnityEngine.Random.value < 0.35f)
                return HiveVsGarden(t, true);
            // Reach distances are measured from the target's girth plus 3·S, or from 3·S for a
            // small target.
            float girth = giant ? KaijuOps.Girth(t) + 3f * S : 3f * S;
            if (giant) {
                if (hive != null && hive.Count(DeForm.Aggregate) >= 3 && Ready("restrain", 30f) && Combat.Free(t) && KinNear(50f * S, DeForm.Aggregate) >= 2 && UnityEngine.Random.value < 0.4f)
                    return Restraint(t);
                if (hive != null && hive.Living >= 3 && Ready("bombard", 32f) && HasEnergy(25f) && UnityEngine.Random.value < 0.25f) return Bombardment(t, true);
                if (d < girth * 1.4f && Ready("jaw", 18f) && Combat.Free(t) && UnityEngine.Random.value < 0.35f) return JawInjection(t);
                if (d > girth * 1.4f && d < 22f * S) {
                    // Lunge and spray keys include the instance ID, so each member keeps its own
                    // timer, while "jaw" and "restrain" use a shared name.
                    if (Ready("lunge" + GetInstanceID(), 6f) && UnityEngine.Random.value < 0.5f) { physicalPick = true; return Lunge(t); }
                }
                if (d < 14f * S) {
                    if (Ready("spray" + GetInstanceID(), 7f) && HasEnergy(15f) && UnityEngine.Random.value < 0.35f) return Spray(t);
                }
                if (d < girth * 1.3f) {
                    physicalPick = true;
                    if (UnityEngine.Random.value < 0.65f) return ScytheStab(t);
                    return TailSpike(t);
                }
                physicalPick = true;
                return Approach(t, girth);
            }
            // The small-target overrun needs two aggregate members and eight units within 16·S of
            // the target.
            if (hive != null && hive.Count(DeForm.Aggregate) >= 2 && CountIn(Foot(t), 16f * S) >= 8 && Ready("overrun", 24f)) return Overrun(t, true);
            if (d < 4f * S) { physicalPick = true; return ScytheStab(t); }
            if (d < 16f * S) { if (Ready("lunge" + GetInstanceID(), 4f)) { physicalPick = true; return Lunge(t); } }
            if (d < 12f * S && HasEnergy(15f) && UnityEngine.Random.value < 0.3f) return Spray(t);
            physicalPick = true;
            return Approach(t, 3f * S);
        }

        // Restraint: she takes hold of the target and holds on while the hive rallies.
        IEnumerator Restraint(UnitRef t) {
            Use("restrain");
            hive.Call("restrain", t, 5f, this);
            hive.rallyWin = Wins(t);
            hive.rallyBudget = 0.15f;
            Roar(Chest, 0.6f, false);
            // If the target can't be taken, the rally window is cleared and the coroutine ends
            // without gripping.
            if (!Combat.Free(t) || !KaijuOps.Take(t)) { hive.rallyUntil = 0f; yield break; }
            // gripped is set only after a successful take.
            gripped = t;
            var hold = HoldOn(t, true);
            while (hold.MoveNext()) yield return null;
        }

        // Overrun: she runs through the target's position and past it.
        IEnumerator Overrun(UnitRef t, bool lead) {
            if (lead) { Use("overrun"); hive.Call("overrun", t, 4f, this); Roar(Chest, 0.6f, false); }
            Vector3 foot = Foot(t);
            Vector3 dir = Flat(foot - pos);
            // The run ends 12·S past the target's foot, along the line from here.
            Vector3 end = foot + dir * (12f * S);
            var rush = new RunThrough { self = this, end = end };
            var run = Over(2f, rush.Walk);
            while (run.MoveNext()) yield return null;
        }

        IEnumerator ThinkCrawl(UnitRef t, float d, bool giant, float now) {
            if (t.bio != null && hive != null && hive.Living >= 3 && Ready("garden", 35f) && UnityEngine.Random.value < 0.35f)
                return HiveVsGarden(t, true);
            if (giant) {
                if (hive != null && hive.Count(DeForm.Crawl) >= 6 && Ready("infest", 30f) && KinNear(60f * S, DeForm.Crawl) >= 5 && UnityEngine.Random.value < 0.45f)
                    return Infestation(t, true);
                // Cling range is the target's girth plus 3·S; the bite and leg range below is
                // girth plus 2.5·S.
                if (d < KaijuOps.Girth(t) + 3f * S && Ready("cling" + GetInstanceID(), 8f) && UnityEngine.Random.value < 0.4f)
                    return Cling(t, 4f);
                if (d < 14f * S && d > 4f * S && Ready("spit" + GetInstanceID(), 4f) && UnityEngine.Random.value < 0.4f)
                    return Spit(t);
                physicalPick = true;
                if (d < KaijuOps.Girth(t) + 2.5f * S) return UnityEngine.Random.value < 0.5f ? (IEnumerator)CrawlBite(t) : LegAssault(t);
                return Approach(t, KaijuOps.Girth(t) + 2f * S);
            }
            physicalPick = true;
            // Against small targets this form bites or strikes within 2.5·S, spits inside 10·S,
            // and otherwise approaches to 2·S.
            if (d < 2.5f * S) return UnityEngine.Random.value < 0.6f ? (IEnumerator)CrawlBite(t) : LegAssault(t);
            if (d < 10f * S && Ready("spit" + GetInstanceID(), 3f) && UnityEngine.Random.value < 0.3f) return Spit(t);
            return Approach(t, 2f * S);
        }
    }
}
