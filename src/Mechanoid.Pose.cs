/*
 * Poses the mechanoid each frame from its gameplay targets. UpdatePose eases every raw control
 * value toward its target with frame-rate-independent exponential smoothing, places the hips from
 * ground height, stride sway and lost-leg state, and then passes the body and chest rotations to
 * the leg, arm, head, chest, pod, tail, jet and organic passes in a fixed order. Those passes read
 * hips, torsoT and the eased values written earlier in the same call. While poseSet is false, each
 * smoothed aim snaps to its target; poseSet is set at the end of every pass. The tail keeps a
 * verlet chain between frames, and the cinema members hold the unit through a coroutine for up to
 * 1.5 s of unscaled time.
 */
using System.Collections;
using UnityEngine;
namespace FennoVio
{
    partial class Mechanoid
    {
        // ----- pose -----

        void UpdatePose(float dt)
        {
            // Terrain resolution runs before the root check, so pos, groundY and air still update
            // when there is no root to pose.
            terrain.Resolve(ref pos, ref groundY, ref air, S, 1.4f, 8.5f, dt);
            if (root == null) return;
            // Each k is 1 - e^(-rate*dt), the share of the remaining gap closed this frame, so
            // easing keeps the same speed at any frame rate; at dt = 1/60, kSpr ≈ 0.095 and kDecay
            // ≈ 0.37.
            float kSpr = 1 - Mathf.Exp(-6f * dt);
            float kArt = 1 - Mathf.Exp(-10f * dt);      // articulation targets
            float kFast = 1 - Mathf.Exp(-14f * dt);
            float kDecay = 1 - Mathf.Exp(-28f * dt);

            fwd = Quaternion.Euler(0, yaw, 0) * Vector3.forward;
            // right is fwd turned 90° in the horizontal plane: fwd (0,0,1) gives right (1,0,0).
            right = new Vector3(fwd.z, 0, -fwd.x);

            // Only horizontal displacement counts, so jumps and ground height do not add to
            // bodySpeed.
            Vector3 v = pos - lastPos; v.y = 0;
            // A near-zero dt would blow up v/dt, so bodySpeed is held for that frame.
            bodySpeed = dt > 1e-5f ? Mathf.Lerp(bodySpeed, v.magnitude / dt, kSpr) : bodySpeed;
            lastPos = pos;
            // runK targets 0 at bodySpeed 5*S and rises to 1 at 10*S; for example, 7.5*S gives
            // 0.5. Gliding forces it to 0.
            runK = Mathf.Lerp(runK, glide ? 0f : Mathf.Clamp01((bodySpeed - 5 * S) / (5 * S)), kSpr);
            int lost = LegsLost;
            // bulk means exactly two legs are lost, and the quad posture is eased out in that
            // case.
            bool bulk = lost == 2;
            quadNow = Mathf.Lerp(quadNow, bulk ? 0f : quad, kArt);
            // BerserkLife is called before the lean, crouch, twist, roll and jaw targets below are
            // built from the beast offsets.
            BerserkLife(dt);
            // The lean target adds up to 18° of run lean, which fades as quadNow rises, plus 52°
            // at full quad; running on two legs (runK 1, quadNow 0) targets lean + 18 + beastLean.
            leanNow = Mathf.Lerp(leanNow, lean + 18 * runK * (1 - quadNow) + 52 * quadNow + beastLean, kArt);
            crouchNow = Mathf.Lerp(crouchNow, crouch + 1.1f * quadNow + beastCrouch, kArt);
            twistNow = Mathf.Lerp(twistNow, twist + beastTwist, kFast);
            weaveNow = Mathf.Lerp(weaveNow, weave, kFast);
            rollNow = Mathf.Lerp(rollNow, roll + beastRoll, kArt);
            // downNow uses its own slower rate of 5 per second, not one of the shared k values.
            downNow = Mathf.Lerp(downNow, down, 1 - Mathf.Exp(-5 * dt));
            airNow = Mathf.Lerp(airNow, air, kDecay);
            chestNow = Mathf.Lerp(chestNow, chestOpen, kArt);
            // The jaw follows whichever is wider, mouthOpen or beastJaw.
            mouthNow = Mathf.Lerp(mouthNow, Mathf.Max(mouthOpen, beastJaw), kFast);
            tailWNow = Mathf.Lerp(tailWNow, tailW, kFast);
            curlWNow = Mathf.Lerp(curlWNow, curlW, 1 - Mathf.Exp(-9 * dt));
            tipOpenNow = Mathf.Lerp(tipOpenNow, tipOpen, kFast);
            headReachNow = Mathf.Lerp(headReachNow, headReach, kFast);
            throatNow = Mathf.Lerp(throatNow, throatGlow, kFast);
            // Aim vectors snap on the first pass so they do not sweep in from whatever they held
            // before.
            tailAimS = poseSet ? Vector3.Lerp(tailAimS, tailAim, kDecay) : tailAim;
            curlCS = poseSet ? Vector3.Lerp(curlCS, curlC, kDecay) : curlC;
            // Index 0 is the side with sign -1 and index 1 the side with +1, matching the side
            // values used in the limb passes.
            for (int i = 0; i < 2; i++)
            {
                armWNow[i] = Mathf.Lerp(armWNow[i], armW[i], kFast);
                footWNow[i] = Mathf.Lerp(footWNow[i], footW[i], kFast);
                bladeNow[i] = Mathf.Lerp(bladeNow[i], bladeOut[i], kFast);
                armAimS[i] = poseSet ? Vector3.Lerp(armAimS[i], armAim[i], kDecay) : armAim[i];
                footAimS[i] = poseSet ? Vector3.Lerp(footAimS[i], footAim[i], kDecay) : footAim[i];
            }
            // Spasm offsets decay multiplicatively; at 60 fps each keeps about 86% per frame and
            // halves in about 0.077 s.
            float kTw = Mathf.Exp(-9 * dt);
            spasmRoll *= kTw; 
            spasmYaw *= kTw; 
            spasmPitch *= kTw; 
            spasmHead *= kTw;                  // beast spasms settle
            // jetKick falls linearly at 3 per second, so a kick of 1 is gone after 1/3 s.
            jetKick = Mathf.MoveTowards(jetKick, 0, 3f * dt);
            // Jets are zeroed when gone[0] or packOff is set; otherwise running alone idles them,
            // e.g. runK 1 with no kick targets max(jet, 0.35).
            jetNow = gone[0] || packOff ? 0f : Mathf.Lerp(jetNow, Mathf.Max(jet, 0.35f * runK + 0.5f * jetKick), kFast);

            {
                // This is a damped spring (stiffness 60, damping 9) stepped with semi-implicit
                // Euler: velocity first, then position with the new velocity. The step is capped
                // at 0.033 so a long frame cannot overshoot, and sag stays within [-1.2*S, 0.5*S].
                float k = Mathf.Min(dt, 0.033f);
                sagVel += (-sag * 60f - sagVel * 9f) * k; sag = Mathf.Clamp(sag + sagVel * k, -1.2f * S, 0.5f * S);
            }

            // legs
            bool raised = terrain.Grounded == false || airNow > 0.4f * S || downNow > 0.5f;
            // Legs step only when planted and not gliding. Otherwise every leg and paw is cleared
            // with stepT = -1, which the sway and rise code below reads as not stepping.
            if (!raised && !glide) StepLegs(dt);
            else for (int i = 0; i < 2; i++) { legs[i].set = false; legs[i].stepT = -1; paws[i].set = false; }
            float sway = 0f, rise = 0f;
            // sway is +1 for a leg-0 step and -1 for leg 1. If both legs step, sway cancels to 0
            // and rise keeps leg 1's value because it is written last.
            if (legs[0].stepT >= 0f) { sway++; rise = Mathf.Sin(Mathf.Clamp01(legs[0].stepT) * Mathf.PI); }
            if (legs[1].stepT >= 0f) { sway--; rise = Mathf.Sin(Mathf.Clamp01(legs[1].stepT) * Mathf.PI); }
            // the crutch arm's step drives the rise
            int ca = CrutchArm;
            // A negative ca means no crutch arm. Otherwise its paw step replaces rise with a dip
            // that reaches -0.6 at mid-step.
            if (ca >= 0 && paws[ca].stepT >= 0f) rise = -0.6f * Mathf.Sin(Mathf.Clamp01(paws[ca].stepT) * Mathf.PI);
            swayNow = Mathf.Lerp(swayNow, sway, 1 - Mathf.Exp(-8 * dt));
            riseNow = Mathf.Lerp(riseNow, rise, kFast);

            // posture
            float hipY = HipH * S - crouchNow * S + sag + riseNow * 0.25f * S;
            float listD = 0, fallD = 0;
            // With one leg lost, the hips drop 0.7*S and the body lists 12°; the sign depends on
            // whether gone[4] (leg 0) is the missing one.
            if (lost == 1)
            {
                hipY -= 0.7f * S;
                listD = gone[4] ? -12f : 12f;
            }
            else if (bulk)
            {
                // With both legs lost, hip height is pinned at 1*S with only 30% of the sag, the
                // body pitches 70°, and each remaining arm (gone[2+i] false) lifts the hips by up
                // to 0.35*S at mid paw step.
                hipY = 1.0f * S + sag * 0.3f;
                fallD = 70f;
                // remaining hand plants to push, when he has them
                for (int i = 0; i < 2; i++) if (!gone[2 + i] && paws[i].stepT >= 0f)
                        hipY += 0.35f * S * Mathf.Sin(Mathf.Clamp01(paws[i].stepT) * Mathf.PI);
            }

            // As downNow goes to 1, hip height blends toward 1.1*S; airNow is added on top in
            // every case.
            float hipGround = groundY + Mathf.Lerp(hipY, 1.1f * S, downNow) + airNow;
            // The sway offset of 0.35*S per unit fades out as the body goes down, and the hips
            // slide back up to 1.5*S at full down.
            hips = new Vector3(pos.x, hipGround, pos.z) + right * (swayNow * 0.35f * S * (1 - downNow) + weaveNow) - fwd * (downNow * 1.5f * S);

            // In bulk, pitch ignores leanNow and uses 70° plus 30% of the raw lean.
            float pitch = (bulk ? fallD + lean * 0.3f : leanNow) + spasmPitch;
            // Rotations apply in the order yaw, then pitch (blended toward -82° as downNow rises,
            // plus flip), then roll. Roll sums rollNow, 3° per unit of sway, the list and the roll
            // spasm.
            Quaternion bodyRot = Quaternion.Euler(0, yaw + spasmYaw * 0.4f, 0) * Quaternion.Euler(Mathf.Lerp(pitch, -82, downNow) + flip, 0, 0)
                * Quaternion.Euler(0, 0, -(rollNow + swayNow * 3f + listD + spasmRoll));

            pelvisT.position = hips; pelvisT.rotation = bodyRot; pelvisT.localScale = Vector3.one * S;
            // chestQ adds twist to the body rotation and turns 5° against the sway.
            Quaternion chestQ = bodyRot * Quaternion.Euler(0, twistNow - swayNow * 5f + spasmYaw, 0);
            // Each joint is placed from the difference of two rest points, rotated and multiplied
            // by S, so the rest layout sets all offsets.
            torsoT.position = hips + bodyRot * ((KiryuRest.At("torso") - KiryuRest.At("pelvis")) * S);
            torsoT.rotation = chestQ; torsoT.localScale = Vector3.one * S;
            chest = torsoT.position + chestQ * (KiryuRest.Chest * S);
            chestFront = torsoT.position + chestQ * (KiryuRest.ChestFront * S);

            // Every pass after this reads torsoT.position and hips set above, so these calls must
            // stay after the torso placement. Legs and tail take bodyRot; the others take chestQ.
            UpdateLegs(bodyRot, raised);
            UpdateArms(chestQ, dt);
            UpdateHead(chestQ, kArt, dt);
            UpdateChest();
            UpdatePods(chestQ, dt);
            UpdateTail(bodyRot, dt);
            UpdateJets(chestQ, dt);
            UpdateOrganic(chestQ, dt);
            // Once this is set, the smoothed aims, head and pods lerp from their previous values
            // instead of snapping.
            poseSet = true;
        }

        // ---------------- limbs ----------------

        void UpdateLegs(Quaternion body, bool flying)
        {
            // These axes follow the pitched and rolled body, while fwd and right stay level with
            // yaw only.
            Vector3 pSide = body * Vector3.right, up2 = body * Vector3.up, fwd2 = body * Vector3.forward;
            for (int i = 0; i < 2; i++)
            {
                // A lost leg is skipped, so its transforms keep whatever they last held.
                if (gone[4 + i]) continue;
                float side = i == 0 ? -1f : 1f;
                // The hip joint is the pelvis-relative rest offset carried by the body rotation.
                Vector3 hipJ = hips + body * ((KiryuRest.At(i == 0 ? "Lhip" : "Rhip") - KiryuRest.At("pelvis")) * S);
                // foot goal: the planted step spot; raised → tucked under the hip
                Vector3 goal = legs[i].cur;
                // While gliding, the feet are staggered on the ground 1.25*S to each side, with
                // leg 0 placed 0.9*S ahead and leg 1 0.9*S behind.
                if (glide)
                {
                    Vector3 sp = new Vector3(pos.x, groundY, pos.z) + right * (side * 1.25f * S)
                        + fwd * ((i == 0 ? 0.9f : -0.9f) * S);
                    goal = OnGround(sp);
                }
                // Later assignments win: flying overrides the glide spot, going down overrides
                // flying, and the foot lock then blends over the result.
                if (flying) goal = hipJ + body * new Vector3(side * 0.25f * S, -4.3f * S, 0.9f * S);
                if (downNow > 0.5f) goal = hipJ + fwd * (2.8f * S) + Vector3.up * (1.5f * S) + pSide * (side * 0.4f * S);
                // foot lock: weight eases the goal toward the foot aim
                bool locked = footWNow[i] > 0.01f;
                // A foot weight of 0.3 puts the goal 30% of the way to the smoothed foot aim.
                if (locked) goal = Vector3.Lerp(goal, footAimS[i], footWNow[i]);
                // ankle back toward the hip when locked or airborne
                Vector3 dirF = flying || locked ? fwd2 : fwd;
                // When flying or locked, the ankle sits 0.9*S from the goal toward the hip and
                // 0.6*S back along the body. Otherwise it stands straight above the foot.
                Vector3 ankle = goal + (flying || locked
                    ? (hipJ - goal).normalized * (0.9f * S) - dirF * (0.6f * S) : Vector3.up * (0.8530946f * S));
                // The ankle is passed by ref, so the shin and metatarsal below use whatever value
                // Hydra.Elbow leaves. The bend hint points forward and slightly outward on each
                // side.
                Vector3 knee = Hydra.Elbow(hipJ, ref ankle, ThighL * S, ShinL * S, dirF + pSide * (side * 0.2f));
                footPos[i] = goal;
                Quaternion footRot;
                // A flying or heavily locked foot points along ankle-to-goal, falling back to fwd
                // when the vectors are degenerate. A planted foot stays flat with 6° toe-out and
                // pitches up to -25° at mid-step.
                if (flying || footWNow[i] > 0.5f)
                {
                    Vector3 t = (goal - ankle).sqrMagnitude > 1e-6f ? (goal - ankle).normalized : fwd;
                    footRot = Quaternion.LookRotation(Vector3.Cross(pSide, t).sqrMagnitude > 1e-4f ? Vector3.Cross(pSide, t) : fwd, -t);
                }
                else
                {
                    float lift = legs[i].stepT >= 0f ? -25f * Mathf.Sin(Mathf.Clamp01(legs[i].stepT) * Mathf.PI) : 0f;
                    footRot = Quaternion.Euler(0, yaw + side * 6f, 0) * Quaternion.Euler(lift, 0, 0);
                }
                // When OrgLeg handles this leg, the mesh transforms are left alone.
                if (OrgLeg(i, hipJ, knee, ankle, goal, footRot)) continue;
                OrientR(thighT[i], hipJ, knee, pSide); OrientR(shinT[i], knee, ankle, pSide);
                Orient(metaT[i], ankle, goal, up2);
                footT[i].position = goal; footT[i].rotation = footRot; footT[i].localScale = Vector3.one * S;
            }
        }

        void UpdateArms(Quaternion chestQ, float dt)
        {
            Vector3 up = chestQ * Vector3.up, fwd2 = chestQ * Vector3.forward, pSide = chestQ * Vector3.right;
            // The stride phase advances at 3.5 to 6.5 rad/s with runK, scaled by speed up to full
            // at 2*S; a standing body freezes the swing.
            stepPhase += dt * Mathf.Lerp(3.5f, 6.5f, runK) * Mathf.Clamp01(bodySpeed / (2f * S));
            int ca = CrutchArm;
            bool lastLeg = LegsLost == 2;
            for (int i = 0; i < 2; i++)
            {
                float side = i == 0 ? -1f : 1f;
                Vector3 shoulder = torsoT.position + chestQ * ((KiryuRest.At(i == 0 ? "Lshoulder" : "Rshoulder") - KiryuRest.At("torso")) * S);
                shoulderPos[i] = shoulder;
                // A lost arm collapses its hand point onto the shoulder, so readers of handPos
                // still get a position.
                if (gone[2 + i]) { handPos[i] = shoulder; continue; }
                // arm arc: down at his side, swinging with the stride
                float ws = swayNow * side * 18f * (berserk ? 1.6f : 1f) * (1 - runK)
                    + Mathf.Sin(stepPhase + (i == 0 ? 0 : Mathf.PI)) * 28f * runK;
                // ws is the swing angle: walking sways up to 18° (×1.6 when berserk), and running
                // uses a 28° sine with the two arms half a cycle apart. The upper arm hangs down
                // and outward (0.25, or 0.55 when berserk) and tilts by ws plus 8°.
                Vector3 dirU = Quaternion.AngleAxis(-ws - 8f, pSide)
                    * ((-up + pSide * (side * (berserk ? 0.55f : 0.25f))).normalized);
                // The forearm bends forward 35° at a walk up to 75° at a full run, plus half of
                // any forward swing.
                Vector3 dirF = (Quaternion.AngleAxis(-(35f + 40f * runK) - Mathf.Max(0f, ws) * 0.5f, pSide)) * dirU;
                if (downNow > 0.5f) { dirU = (-up + pSide * (side * 0.9f)).normalized; dirF = dirU; }
                Vector3 elbow = shoulder + dirU * (UpperL * S);
                Vector3 hand = elbow + dirF * (ForeL * S);
                // crutch poses: the posted arm reaches down to its paw spot
                if (paws[i].set && (i == ca || lastLeg || quadNow > 0.4f) && downNow < 0.5f && airNow < 0.4f * S)
                {
                    // The hand target sits 0.25*S above the paw spot.
                    Vector3 paw = paws[i].cur + Vector3.up * (0.25f * S);
                    // The crutch arm and the two-legs-lost case blend fully; otherwise weight
                    // ramps from quadNow 0.3 to 0.7 (0.5 gives 0.5). Multiplying by (1 - armWNow)
                    // lets a weapon grip take over.
                    float crutch = i == ca || lastLeg ? 1f : Mathf.Clamp01((quadNow - 0.3f) / 0.4f);
                    hand = Vector3.Lerp(hand, paw, crutch * (1f - armWNow[i]));
                    // The elbow is solved again after the hand moves, with a bend hint back,
                    // outward and up.
                    elbow = Hydra.Elbow(shoulder, ref hand, UpperL * S, ForeL * S, -fwd2 * 0.4f + pSide * (side * 0.8f) + up * 0.3f);
                }
                // weapon-grip lock: held-forward blends to the arm aim — IK blended in pose space
                if (armWNow[i] > 0.01f)
                {
                    // The grip blend runs after the crutch blend, so at full arm weight the aim
                    // overrides the paw.
                    hand = Vector3.Lerp(hand, armAimS[i], armWNow[i]);
                    elbow = Hydra.Elbow(shoulder, ref hand, UpperL * S, ForeL * S, pSide * side - fwd2 * 0.6f - up * 0.5f);
                }
                Vector3 dirH = (hand - elbow).sqrMagnitude > 1e-6f ? (hand - elbow).normalized : fwd2;
                // The reach point lies one S past the wrist along the hand direction.
                handPos[i] = hand + dirH * (1f * S);   // reach point: the claw fingertips
                // When OrgArm handles this arm, the mesh arm and its blade are not updated.
                if (OrgArm(i, shoulder, elbow, hand, dirH)) continue;
                OrientR(upperT[i], shoulder, elbow, pSide);
                OrientR(foreT[i], elbow, hand, pSide);
                OrientR(handT[i], hand, hand + dirH, pSide);

                // bayonet
                bool bladeOn = bladeNow[i] > 0.03f;
                // enabled is written only when it changes.
                if (bladeRend[i].enabled != bladeOn) bladeRend[i].enabled = bladeOn;
                if (bladeOn)
                {
                    // Blade length scales on z, with a floor of 0.02 so the scale never reaches
                    // zero.
                    bladeT[i].localScale = new Vector3(1f, 1f, Mathf.Max(0.02f, bladeNow[i]));
                    Tint(bladeRend[i], Color.Lerp(Color.white, new Color(2.2f, 1.7f, 0.5f), bladeGlow));
                }
            }
        }

        // body coords: blade edge +y, sweeping forward (+z)
        Vector3 BladeTip(int i)
        {
            // A mostly retracted blade (below 0.1) or an organic arm reports the hand point
            // instead.
            if (bladeNow[i] < 0.1f || organic[2 + i]) return handPos[i];
            // This point is fixed on the forearm from the last pose pass; its reach runs from
            // 1.3*S out to 4.9*S at full extension.
            return foreT[i].position + foreT[i].rotation
                * new Vector3(0f, 0.72f * S, (1.3f + 3.6f * bladeNow[i]) * S);
        }

        void UpdateHead(Quaternion chestQ, float k, float dt)
        {
            Vector3 fwd2 = chestQ * Vector3.forward, up2 = chestQ * Vector3.up;
            Vector3 neckJ = torsoT.position + chestQ * ((KiryuRest.At("neck") - KiryuRest.At("torso")) * S);
            // Look priority: an explicit headLook while busy, then the current target's aim point,
            // then chest forward.
            Vector3 lookDir = headBusy ? headLook - neckJ
                : target != null && target.unit != null ? Behemoth.Aim(target) - neckJ : fwd2;
            if (lookDir.sqrMagnitude < 1e-4f) lookDir = fwd2;
            // spasmHead is added after normalizing, so the offset's size is absolute, and the
            // result is normalized again below.
            lookDir = lookDir.normalized + spasmHead;                   // body spasms rattle the neck
            // 1.309 rad is 75°, so any look beyond 75° off chest forward is clamped to exactly 75°
            // in its own direction.
            if (Vector3.Angle(lookDir, fwd2) > 75f) lookDir = Vector3.RotateTowards(fwd2, lookDir.normalized, 1.309f, 0f);
            lookDir.Normalize();
            // Head reach pushes the head out along the look by up to 2.6*S.
            Vector3 headJ = neckJ + chestQ * ((KiryuRest.At("head") - KiryuRest.At("neck")) * S)
                + lookDir * (headReachNow * 2.6f * S);
            // The up vector sits halfway between chest up and world up, so the head stays partly
            // level when the body pitches.
            Quaternion headRot = Quaternion.LookRotation(lookDir, Vector3.Lerp(up2, Vector3.up, 0.5f));
            // The head trails its previous rotation by kArt; on the first pass it snaps.
            headRot = poseSet ? Quaternion.Slerp(liveHeadAim, headRot, k) : headRot;
            liveHeadAim = headRot;
            headDir = headRot * Vector3.forward;

            // The neck is only stretched here if it is still parented to root.
            if (gone[7])                                  // head gone: the points collapse onto the neck end
            {
                visor = headJ; mouthPos = headJ; headMid = headJ;
                if (neckT != null && neckT.parent == root) Stretch(neckT, neckJ, headJ, S, up2);
                return;
            }
            Stretch(neckT, neckJ, headJ, S, up2);
            // organic pass first: it tracks the head's lagged rotation and hides the mesh head while up
            if (OrgHead(headJ, headRot, out Vector3 om, out Vector3 ov))
            { mouthPos = om; visor = ov; headMid = headJ + headDir * (0.825f * S); return; }
            // The mesh head path runs only when the organic head pass declines.
            headT.position = headJ; headT.rotation = headRot; headT.localScale = Vector3.one * S;
            visor = headJ + headRot * (KiryuRest.Visor * S);
            headMid = headJ + headRot * (KiryuRest.HeadMid * S);
            // At mouthNow 1 the jaw opens 41.25°, and the mouth point swings 24° down on a 0.3*S
            // arm.
            jawT.localRotation = Quaternion.Euler(mouthNow * 41.25f, 0f, 0f);
            mouthPos = headJ + headRot * (KiryuRest.Mouth * S + Quaternion.Euler(mouthNow * 24f, 0f, 0f) * new Vector3(0f, 0f, 0.3f * S));
            for (int i = 0; i < 2; i++) Tint(eyeRend[i], eyeOn[i] ? eyeCol : new Color(0.08f, 0.08f, 0.09f));
            Tint(throatRend, Color.Lerp(new Color(0.12f, 0.1f, 0.14f), MePal.MouthCore * 2.5f, throatNow));
        }

        void UpdateChest()
        {
            // The two doors swing in opposite directions, up to 112° at chestNow 1.
            for (int i = 0; i < 2; i++)
                doorT[i].localRotation = Quaternion.Euler(0f, (i == 0 ? -112f : 112f) * chestNow, 0f);
            coreT.localScale = Vector3.one;
            Tint(coreRend, Color.Lerp(new Color(0.1f, 0.12f, 0.14f), new Color(1.6f, 2.3f, 2.6f), chestNow));
        }

        // shoulder pods: turn toward their aim, recoil back along the fire line, tint with glow and heat
        void UpdatePods(Quaternion chestQ, float dt)
        {
            // With the pack off, pods, muzzles and podTop are not updated.
            if (packOff) return;
            Vector3 up2 = chestQ * Vector3.up, fwd2 = chestQ * Vector3.forward;
            for (int i = 0; i < 2; i++)
            {
                float side = i == 0 ? -1f : 1f;
                Vector3 hubJ = torsoT.position + chestQ * ((KiryuRest.At(i == 0 ? "Lpod" : "Rpod") - KiryuRest.At("torso")) * S);
                Vector3 dir = podAim[i].sqrMagnitude > 1e-4f ? podAim[i].normalized : fwd2;
                if (downNow > 0.5f) dir = (fwd2 + up2 * 0.3f).normalized;
                // Pods on a lost pack droop in fixed, uneven directions. Otherwise an aim more
                // than about 107° behind is clamped to 1.92 rad (110°) from chest forward.
                if (gone[0])
                    dir = (fwd2 * (i == 0 ? 0.9f : 0.5f) - up2 * (i == 0 ? 0.5f : 0.9f) + chestQ * Vector3.right * (side * 0.3f)).normalized;
                else if (Vector3.Dot(dir, fwd2) < -0.3f)   // never past ~110° back
                    dir = Vector3.RotateTowards(fwd2, dir, 1.92f, 0f);
                // swing tween: turning at a fixed rate
                podDir[i] = poseSet ? Vector3.RotateTowards(podDir[i], dir, 150f * Mathf.Deg2Rad * dt, 0f) : dir;
                // recoilNow chases recoil quickly while recoil itself falls at 3 per second, so a
                // kick of 1 fades within 1/3 s.
                recoilNow[i] = Mathf.Lerp(recoilNow[i], recoil[i], 1 - Mathf.Exp(-25 * dt));
                recoil[i] = Mathf.MoveTowards(recoil[i], 0, 3f * dt);
                // Each unit of recoil pushes the pod 0.6*S back along its aim.
                podT[i].position = hubJ - podDir[i] * (recoilNow[i] * 0.6f * S);   // kick back along the fire line
                podT[i].rotation = Quaternion.LookRotation(podDir[i], up2);
                podT[i].localScale = Vector3.one * S;
                // Muzzle and podTop come from the rest offsets, so they follow the recoil and
                // swing.
                muzzle[i] = podT[i].position + podT[i].rotation * (KiryuRest.Muzzle * S);
                podTop[i] = podT[i].position + podT[i].rotation * (KiryuRest.PodTop * S);
                Color pc = gone[0] ? new Color(0.45f, 0.42f, 0.4f)
                    : Color.Lerp(Color.white, new Color(1.25f, 1.45f, 1.45f), podGlow[i]);
                // Heat is applied after glow, so at ultHeat 1 it replaces the glow tint.
                if (ultHeat > 0f && !gone[0]) pc = Color.Lerp(pc, new Color(2.4f, 0.75f, 0.35f), ultHeat);
                Tint(podRend[i], pc);
            }
        }

        // ---------------- tail ----------------

        // the drill tip: the last pose pass's tail point
        Vector3 TailTip() => tailPts[13];

        void UpdateTail(Quaternion body, float dt)
        {
            // With the tail lost, nothing here runs and tailPts keeps its last values.
            if (gone[1]) return;
            // This local shadows the organic field for the rest of the method.
            bool organic = this.organic[1];
            Vector3 back = body * Vector3.back, pSide = body * Vector3.right;
            Vector3 baseJ = hips + body * ((KiryuRest.At("tailbase") - KiryuRest.At("pelvis")) * S);
            float t0 = Time.time;
            float tipSp = 0.86864907f * S;                // rest spacing between tail nodes
            // drillAng wraps to [0, 360), so a long spin never grows without bound.
            drillAng = Mathf.Repeat(drillAng + drill * dt, 360f);
            // t reaches 1 at node 13, the node TailTip and the tip transform read.
            for (int i = 0; i < TailN; i++)
            {
                float t = i / 13f;
                // The rest curve dips 1.15*S at mid-tail (t 0.5) and rises 1.8*S at the tip. A
                // travelling sideways wave grows toward the tip and leans against the sway.
                Vector3 rest = baseJ + back * (tipSp * i)
                    + Vector3.up * ((-1.6f * Mathf.Sin(t * Mathf.PI) + 1.8f * t * t) * S)
                    + pSide * ((Mathf.Sin(t0 * 1.3f - t * 2.4f) * 0.7f - swayNow * 0.8f) * t * S);
                // The downward drop is capped so no node goes below 0.3*S above groundY.
                if (downNow > 0.5f)                            // belly-down: the tail drops toward the ground
                    rest = baseJ + back * (tipSp * i)
                        + Vector3.down * Mathf.Min(baseJ.y - groundY - 0.3f * S, tipSp * i);
                tailRest[i] = rest;
                // Radius tapers from base to tip; an organic tail is thicker.
                tailRad[i] = (organic ? Mathf.Lerp(0.72f, 0.28f, t) : Mathf.Lerp(0.3f, 0.17f, t)) * S;
            }
            // curl composes on the tail goals
            Vector3 radT = baseJ - curlCS; radT.y = 0; radT = radT.sqrMagnitude > 1e-4f ? radT.normalized : back;
            // radT is the level direction from the curl center to the tail base, falling back to
            // back; tan is level and perpendicular to it.
            Vector3 tan = Vector3.Cross(Vector3.up, radT);
            // At full curl weight, the aim becomes the point curlR from the curl center on the
            // base side.
            Vector3 aim = Vector3.Lerp(tailAimS, curlCS + radT * curlR, curlWNow);
            Vector3 ad = (baseJ - aim); ad = ad.sqrMagnitude > 1e-4f ? ad.normalized : back;
            // The Bezier lifts the tail up and back first, then comes down on the aim from the
            // base side, raised 2*S.
            Vector3 P1 = baseJ + back * (2.5f * S) + Vector3.up * (3.5f * S);                       // tail riding up
            Vector3 P2 = aim + ad * (2.5f * S) + Vector3.up * (2f * S);
            // When curling, the Bezier reaches the aim by node 8 and the last nodes wrap the
            // center; otherwise the curve spans all nodes to 13.
            int fromI = curlWNow > 0.3f ? 8 : 13;
            for (int i = 0; i < TailN; i++)
            {
                Vector3 g = Hydra.Bez(baseJ, P1, P2, aim, Mathf.Clamp01((float)i / fromI));
                // ci runs 0 to 5 for nodes 8 to 13. Node 13 sits at 0° at height -0.5*curlR, and
                // node 8 at 330° at +0.6*curlR.
                int ci = i - 8;
                if (ci >= 0 && curlWNow > 0.01f)
                {
                    // The tip (ci 5) reaches full weight at curlWNow 1/7, while node 8 needs 6/7,
                    // so the curl winds in from the tip.
                    float lw = Mathf.Clamp01(curlWNow * 7f - (5 - ci));
                    float cng = (5 - ci) * 66f * Mathf.Deg2Rad;
                    Vector3 cm = curlCS + (radT * Mathf.Cos(cng) + tan * Mathf.Sin(cng)) * curlR
                        + Vector3.up * ((5 - ci) * 0.22f * curlR - 0.5f * curlR);
                    g = Vector3.Lerp(g, cm, lw);
                }
                tailGoal[i] = g;
            }

            // verlet step: the drill trails with slight lag, underdamped so it whips when the body moves
            float stepDt = Mathf.Clamp(dt, 0.001f, 0.033f);
            // The chain resets to rest on first use and whenever no full pose pass has run yet.
            if (!tailInit || !poseSet)
            {
                tailInit = true;
                for (int i = 0; i < TailN; i++) { tailSim[i] = tailRest[i]; tailPrev[i] = tailRest[i]; }
            }
            // At 60 fps, damp is about 0.96, so each step keeps 96% of the velocity.
            float damp = Mathf.Exp(-2.4f * stepDt);          // per-step velocity fraction
            float grav = (organic ? 26f : 20f) * S;          // a detached strand hangs a little harder
            float vterm = 45f * S * stepDt;                  // per-step speed cap
            // Node 0 is skipped here and pinned to the base afterward.
            for (int i = 1; i < TailN; i++)
            {
                float t = i / 13f;
                Vector3 q = tailSim[i];
                // Velocity is implied by the last two positions, damped and then capped at 45*S
                // per second.
                Vector3 vel = Vector3.ClampMagnitude((q - tailPrev[i]) * damp, vterm);
                tailPrev[i] = q;
                // The spring back to rest runs from 60 at the base to 7 at the tip, so the tip
                // lags most, and drops to 30% when the body is down.
                float pull = Mathf.Lerp(60f, 7f, t) * (downNow > 0.5f ? 0.3f : 1f);
                // Gravity grows from 45% at the base to full at the tip.
                Vector3 accel = Vector3.down * grav * (0.45f + 0.55f * t) + (tailRest[i] - q) * pull;
                Vector3 next = q + vel + accel * (stepDt * stepDt);
                // Tail weight pulls each node toward its goal inside the simulation, not only in
                // the output blend.
                if (tailWNow > 0.01f) next = Vector3.Lerp(next, tailGoal[i], tailWNow * (1 - Mathf.Exp(-30f * stepDt)));
                tailSim[i] = next;
            }
            tailSim[0] = baseJ; tailPrev[0] = baseJ;
            // distance constraints from the base out, 5 iterations; the root link moves only its free node
            for (int w = 0; w < 5; w++)
            {
                for (int i = 1; i < TailN; i++)
                {
                    Vector3 dd = tailSim[i] - tailSim[i - 1];
                    float m = dd.magnitude;
                    if (m < 1e-5f) continue;
                    // cor restores the link to tipSp length; a link 0.1 too long gives a 0.1
                    // correction along it.
                    Vector3 cor = dd * ((m - tipSp) / m);
                    // With node 0 anchored, the first link moves only node 1; later links split
                    // the correction equally.
                    if (i == 1) tailSim[i] -= cor;     // node 0 anchored
                    else { tailSim[i - 1] += cor * 0.5f; tailSim[i] -= cor * 0.5f; }
                }
                // Node 0 is pinned again after each sweep, so no correction can drag it off the
                // base.
                tailSim[0] = baseJ;
                // floor: nodes are pushed up onto the ground, never dragged sideways
                for (int i = 1; i < TailN; i++)
                {
                    // Nodes are held 90% of their radius above ground. Setting the previous y at
                    // or below the floor removes downward velocity, and pulling the previous x and
                    // z 35% toward the node acts as ground friction.
                    float cY = groundY + tailRad[i] * 0.9f;
                    if (tailSim[i].y < cY) { tailSim[i] = new Vector3(tailSim[i].x, cY, tailSim[i].z);
                        tailPrev[i] = new Vector3(
                            Mathf.Lerp(tailPrev[i].x, tailSim[i].x, 0.35f), Mathf.Min(tailPrev[i].y, cY),
                            Mathf.Lerp(tailPrev[i].z, tailSim[i].z, 0.35f)); }
                }
            }
            // The output blends to the goals by tail weight, while the simulation keeps its own
            // state for the next frame.
            for (int i = 0; i < TailN; i++) tailPts[i] = tailWNow > 0.01f ? Vector3.Lerp(tailSim[i], tailGoal[i], tailWNow) : tailSim[i];

            // The tip direction comes from the last link, falling back to back if that link has
            // collapsed.
            Vector3 tailDir = tailPts[13] - tailPts[12];
            tailDir = tailDir.sqrMagnitude > 1e-6f ? tailDir.normalized : back;
            // When OrgTail handles the tail, the tube, segments and drill tip are not updated.
            if (OrgTail(tailDir)) return;

            tailTube.Set(tailPts, tailRad, Vector3.up, 0f);
            UpdateKiryuTail();                                 // sealed segments ride the same spine
            tipT.position = tailPts[13];
            // The up vector switches to fwd near vertical so LookRotation is never given parallel
            // axes; drillAng spins the tip about its own axis.
            tipT.rotation = Quaternion.LookRotation(tailDir, Mathf.Abs(tailDir.y) > 0.97f ? fwd : Vector3.up) * Quaternion.Euler(0, 0, drillAng);
            tipT.localScale = Vector3.one * S;
            // The three blades are 120° apart and open from 8° to -48° with tipOpenNow.
            for (int i = 0; i < 3; i++)
            {
                Quaternion az = Quaternion.Euler(0, 0, 120f * i);
                tipBlade[i].localPosition = az * new Vector3(0f, 0.2f, 0.2f);
                tipBlade[i].localRotation = az * Quaternion.Euler(Mathf.Lerp(8f, -48f, tipOpenNow), 0f, 0f);
            }
            // drilling sparks
            if (drill > 600f && Random.value < 0.6f)
                Fx3D.Sparks(tailPts[13] + tailDir * (1.2f * S), tailDir, 2, 9f, Color.white, MePal.Hazard, 0.04f);
        }

        // ---------------- jets ----------------

        void UpdateJets(Quaternion chestQ, float dt)
        {
            Vector3 up2 = chestQ * Vector3.up, fwd2 = chestQ * Vector3.forward;
            // Nozzle points are updated before the early return, so they stay current while the
            // jets are idle.
            for (int i = 0; i < 2; i++)
                nozzle[i] = torsoT.position + chestQ * (new Vector3((i == 0 ? -1f : 1f) * KiryuRest.Nozzle.x, KiryuRest.Nozzle.y, KiryuRest.Nozzle.z) * S);
            if (jetNow < 0.05f || gone[0] || packOff) return;
            // Exhaust points down and slightly back along the chest.
            Vector3 dir = (-up2 - fwd2 * 0.35f).normalized;
            // Each instance gets its own block of eight effect keys: thrusters use key+0 and
            // key+1, trails key+4 and key+5.
            int key = GetInstanceID() * 8;
            for (int i = 0; i < 2; i++)
            {
                VfxKit.Thruster(nozzle[i], dir, jetNow, S, MePal.Jet, MePal.BeamCore, key + i);
                // Trails are pushed only above 8*S of body speed.
                if (bodySpeed > 8f * S) VfxTrails.Push(key + 4 + i, nozzle[i] + dir * (2f * S), 0.5f * S, new Color(0.75f, 0.85f, 1f, 0.25f), 0.5f, false, 2.5f);
            }
            // Dust is checked at most every 0.03 s, with a 40% chance above jetNow 0.4, and only
            // when the nozzle is within 7*S above the floor point behind the body.
            jetFxT -= dt;
            if (jetFxT <= 0f)
            {
                jetFxT = 0.03f;
                if (jetNow > 0.4f && Random.value < 0.4f)
                {
                    Vector3 floor = OnGround(pos - fwd * (1.5f * S));
                    if ((nozzle[0] - floor).y < 7f * S) Fx3D.DustPuff(floor + Vector3.up * 0.3f, (1.5f + 1.5f * jetNow) * S);
                }
            }
        }

        // ---------------- worldbuilder cinema rig ----------------

        internal bool CinemaReady => Fighting && !busy && downT <= 0f && !clashing && !cineHeld;
        /// <summary>
        /// This reads the mouth point from the last head pass.
        /// </summary>
        internal Vector3 RoarMouth => mouthPos;
        /// <summary>
        /// Berserk switches the cinema color to the rage color.
        /// </summary>
        internal Color CinemaColor => berserk ? MePal.Rage : MePal.Beam;

        /// <summary>Hold him for a studio verb. True = accepted.</summary>
        internal bool CinemaHold()
        {
            // These checks mirror CinemaReady, except that busy is not refused: a busy unit is
            // interrupted instead.
            if (!Fighting || downT > 0f || clashing) return false;
            // Combat.May must also pass for u before anything changes.
            if (!Combat.May(u)) return false;
            if (busy) Interrupt();
            GunsOff();
            // Unscaled time means a slowed time scale does not stretch the 1.5 s hold.
            cineAt = Time.unscaledTime;
            cineRoar = -1f;
            // The coroutine starts before Combat.Bind, so cineHeld is set by the time Bind runs
            // only if CinemaHeld's first step has executed.
            StartCoroutine(Run(CinemaHeld()));
            Combat.Bind(u, Combat.Kind.Cinema);
            return true;
        }

        /// <summary>The studio hold: ticks the cinema until it is released, he stops
        /// fighting or 1.5 s have passed.</summary>
        IEnumerator CinemaHeld()
        {
            // Setting cineHeld here makes CinemaReady false for the whole hold.
            cineHeld = true;
            bigMove = true;
            // The hold ends when cineHeld is cleared, Fighting turns false or 1.5 s of unscaled
            // time pass; each tick still gets the scaled Time.deltaTime.
            while (cineHeld && Fighting && Time.unscaledTime - cineAt < 1.5f)
            {
                CinemaTick(Time.deltaTime);
                yield return null;
            }
            // The roar marker is reset on exit, as CinemaHold does on entry, so each hold starts
            // from -1.
            cineHeld = false;
            cineRoar = -1f;
        }
    }
}
