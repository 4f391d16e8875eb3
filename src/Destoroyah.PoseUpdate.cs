/*
 * Poses a skeleton rig for one creature each frame. UpdatePose measures ground height, velocity,
 * acceleration and turn rate from frame-to-frame movement, then steps spring-smoothed channels
 * toward intent fields that Settle returns to neutral. It sets the pelvis orientation and height
 * and hands off to the pose routine for the current form, which chains bones outward from spine to
 * head, arms, wings, legs and tail. Mass absorption, emergence or absorb shrinking, wing growth
 * and broken-part scaling are then layered onto the joint and scale arrays before rig.Write.
 * ResetPoseState rebuilds the springs and leg footing, and UpdatePose also calls it to recover
 * when a spring turns NaN.
 */
using System;
using UnityEngine;

namespace FennoVio
{
    internal partial class Destoroyah : MonoBehaviour, IKaiju, IGiant, IClashRole, IClashSwatter
    {
        /// <summary>
        /// Scales bones for broken and regrowing parts by multiplying rig.boneK. It relies on
        /// UpdatePose having reset every scale to 1 earlier in the same frame; calling it anywhere
        /// else would compound the factors frame after frame.
        /// </summary>
        private void ApplyPartsBones()
        {
            if (rig == null)
            {
                return;
            }
            // Side 0 checks part 2 and side 1 checks part 3. A broken wing keeps 35% of its tip
            // bone (index 2) and 80% of its middle bone (index 1).
            for (int s = 0; s < 2; s++)
            {
                if (bWing[s] == null)
                {
                    continue;
                }
                if (PartBroken(s == 0 ? 2 : 3))
                {
                    rig.boneK[bWing[s][2]] *= 0.35f;
                    rig.boneK[bWing[s][1]] *= 0.8f;
                }
                else
                {
                    rig.boneK[bWing[s][2]] *= 1f;
                    rig.boneK[bWing[s][1]] *= 1f;
                }
            }
            for (int i = 0; i < PartN; i++)
            {
                if (regrowFx[i] <= 0f)
                {
                    continue;
                }
                // Regrow effects decay at 0.8 per second, so a value of 1 fades out in 1.25 s; Max
                // stops it going below zero.
                regrowFx[i] = Mathf.Max(0f, regrowFx[i] - Time.deltaTime * 0.8f);
                if (i == 0 && PerF(0.3f)) // the crest is growing back
                {
                    Fx.Star(HornTip, 1.5f * S, DePal.Blade, 0.1f);
                }
            }
            // Shrinks only the last tail bone, and only in Perfect form with part 6 broken and a
            // tail longer than two bones.
            if (form == DeForm.Perfect && PartBroken(6) && bTail.Length > 2)
            {
                rig.boneK[bTail[bTail.Length - 1]] *= 0.75f;
            }
        }

        /// <summary>
        /// Rebuilds all pose springs and leg footing from scratch. It reads rig.restHead, so the
        /// rig must already exist. bLeg1 and legTip must be at least as long as bLeg0, which sets
        /// the leg count.
        /// </summary>
        private void ResetPoseState()
        {
            // bankS is cleared first and then copied into every channel listed on the next line.
            pitchS = bankS = default(OrSpring);
            torsoYawS = twistS = weightS = tailAimS = liftS = swingS = raiseS = spreadS =
                jawS = headPitchS = headYawS = leanS = crouchS = bankS;
            reachS = chargeS_ = eyeS_ = mouthS_ = hornS_ = default(OrSpring);
            // flyS starts at the current airborne state, so a reset does not sweep the body
            // through a ground-to-air blend.
            flyS = new OrSpring { x = Airborne ? 1f : 0f };
            // The Flying form starts fully spread; every other form starts at 0.35 spread.
            spreadS.x = form == DeForm.Flying ? 1f : 0.35f;
            offS = default(OrSpring3);
            for (int s = 0; s < 2; s++)
            {
                armSet[s] = false;
                feet[s].set = false;
                feet[s].stepT = -1f;
                armWS[s] = default(OrSpring);
            }
            int m = bLeg0.Length;
            legFeet = new Tread[m];
            legHome = new Vector3[m];
            // Each leg's home point is the leg tip's rest position relative to the pelvis, pushed
            // 8% wider sideways and flattened to y = 0. For example, a tip 2 units to the side
            // gets a home x of 2.16.
            for (int i = 0; i < m; i++)
            {
                legFeet[i] = new Tread();
                Vector3 rest = rig.restHead[bLeg1[i]] + legTip[i] - rig.restHead[bPelvis];
                legHome[i] = new Vector3(rest.x * 1.08f, 0f, rest.z);
            }
            tailInit = false;
            // lastP is set to the current position so the next UpdatePose measures zero
            // displacement instead of a jump.
            lastP = P3;
            vel3 = Vector3.zero;
            accS = Vector3.zero;
        }

        /// <summary>
        /// Returns the per-frame intent fields to neutral so a behaviour must set them again to
        /// keep an effect. wingSpread = -1 means no override, because PoseWings only reads it when
        /// it is zero or above. wingsGrow = 1 skips the wing-growth pass.
        /// </summary>
        private void Settle()
        {
            pitchAdd = 0f;
            bankAdd = 0f;
            poseOwn = false;
            poseOwnLegs = false;
            footHeld = -1;
            noShove = false;
            lean = 0f;
            crouch = 0f;
            jawWant = 0f;
            roarK = 0f;
            hornK = 0f;
            mouthK = 0f;
            eyeK = 0f;
            charge = 0f;
            wingSpread = -1f;
            wingBeat = 0f;
            wingThrash = 0f;
            wingRaise = 0f;
            tailSwing = 0f;
            tailLift = 0f;
            tailWhip = 0f;
            tailAimW = 0f;
            legReach = 0f;
            twist = 0f;
            massK = 0f;
            wingsGrow = 1f;
            for (int s = 0; s < 2; s++)
            {
                armW[s] = 0f;
                armDir[s] = Vector3.zero;
            }
            headBusy = false;
        }

        /// <summary>
        /// Gives a lerp factor that is independent of frame rate. For example, rate 10 with dt =
        /// 1/60 gives 1 - e^-0.167 ≈ 0.154, and two half-length frames add up to the same total
        /// pull as one full frame.
        /// </summary>
        private static float Damp(float rate, float dt)
        {
            return 1f - Mathf.Exp(-rate * dt);
        }

        /// <summary>
        /// Turns yaw toward a point on the horizontal plane only, and ignores points closer than
        /// 0.2 units (squared distance 0.04). The desired rate is 3.2 times the angle error, capped
        /// at ±rate, and turnVel changes toward it by at most 5×rate per second. For example, with
        /// rate 60 and an error of 10°, want is 32; starting from rest with dt = 0.02, turnVel
        /// becomes 6 and yaw moves 0.12°.
        /// </summary>
        private void TurnTo(Vector3 at, float rate, float dt)
        {
            Vector3 d = at - pos;
            d.y = 0f;
            if (d.sqrMagnitude < 0.04f || dt <= 0f)
            {
                return;
            }
            float err = Mathf.DeltaAngle(yaw, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg);
            // heavy body: turn rate accelerates, and stops without overshooting
            float want = Mathf.Clamp(err * 3.2f, -rate, rate);
            turnVel = Mathf.MoveTowards(turnVel, want, rate * 5f * dt);
            // If this frame's step would pass the target angle, turnVel is set so that yaw lands
            // exactly on the target.
            if (Mathf.Abs(turnVel * dt) > Mathf.Abs(err))
            {
                turnVel = err / dt;
            }
            yaw += turnVel * dt;
        }

        /// <summary>
        /// Moves the body horizontally and converts the point's height into altitude above groundY.
        /// altWant is set to match and vel is cleared, so nothing pulls the body away from the new
        /// spot.
        /// </summary>
        private void Place(Vector3 at)
        {
            pos = new Vector3(at.x, pos.y, at.z);
            // Altitude never goes below RestAlt scaled by 0.3.
            alt = Mathf.Max(RestAlt * 0.3f, at.y - groundY);
            altWant = alt;
            vel = Vector3.zero;
        }

        /// <summary>
        /// Converts a world direction into the yaw-local frame. A push along local z subtracts from
        /// spasmPitch and a sideways push adds roll; UpdatePose decays both at rate 4.
        /// </summary>
        private void Jolt(Vector3 worldDir, float amount)
        {
            Vector3 local = Quaternion.Inverse(Quaternion.Euler(0f, yaw, 0f)) * worldDir;
            spasmPitch += -local.z * amount * 10f;
            spasmRoll += local.x * amount * 12f;
        }

        /// <summary>
        /// Halves the vertical part of the hit, then kicks the offset spring with a strength scaled
        /// by S, k and the square root of Girth01. It also jolts the body and snaps the head pitch.
        /// </summary>
        private void Recoil(Vector3 dir, float k)
        {
            dir.y *= 0.5f;
            offS.v += dir * (6f * S * k * Mathf.Sqrt(Girth01));
            Jolt(dir, 1.4f * k);
            headPitchS.v -= 120f * k; // neck snaps back
            // The tail is only nudged once it is initialised. Each point from index 2 is shifted
            // by a share of i / tp.Length, so the tip moves most; with 10 points, point 5 shifts
            // by 0.125·S·k.
            if (tailInit)
            {
                for (int i = 2; i < tp.Length; i++)
                {
                    tpPrev[i] -= dir * (0.25f * S * k * i / tp.Length);
                }
            }
        }

        /// <summary>
        /// Per-frame pose pass; every stage writes into the shared rig arrays in a fixed order,
        /// ending in rig.Write. A dt of zero or less is raised to 0.0001 so the divisions by dt
        /// below stay finite.
        /// </summary>
        private void UpdatePose(float dt)
        {
            if (rig == null || root == null)
            {
                return;
            }
            if (dt <= 0f)
            {
                dt = 0.0001f;
            }
            float measured = GroundAt(P3);
            // The ground height snaps to the new measurement when it differs by more than 30·S;
            // otherwise it is smoothed, more slowly while airborne (rate 3) than on the ground
            // (rate 10).
            groundY = Mathf.Abs(measured - groundY) > 30f * S ? measured
                : Mathf.Lerp(groundY, measured, Damp(Airborne ? 3f : 10f, dt));
            Vector3 cur = P3;
            Vector3 dPos = cur - lastP;
            if (dPos.magnitude > 14f * S) // teleport: no velocity spike
            {
                dPos = Vector3.zero;
            }
            lastP = cur;
            // Velocity is smoothed displacement per second. Acceleration is the change in that
            // smoothed velocity, clamped to 60·S before it is smoothed as well.
            vel3 = Vector3.Lerp(vel3, dPos / dt, Damp(8f, dt));
            bodySpeed = vel3.magnitude;
            Vector3 rawAcc = (vel3 - lastVel3) / dt;
            lastVel3 = vel3;
            accS = Vector3.Lerp(accS, Vector3.ClampMagnitude(rawAcc, 60f * S), Damp(5f, dt));
            Quaternion yawQ = Quaternion.Euler(0f, yaw, 0f);
            Quaternion toLocal = Quaternion.Inverse(yawQ);
            Vector3 velL = toLocal * vel3;
            Vector3 accL = toLocal * accS;
            // Yaw rate is in degrees per second, taken from DeltaAngle so the ±180 wrap does not
            // spike it, and clamped to ±300 before smoothing.
            float yawRaw = Mathf.DeltaAngle(lastYawP, yaw) / dt;
            lastYawP = yaw;
            yawRateS = Mathf.Lerp(yawRateS, Mathf.Clamp(yawRaw, -300f, 300f), Damp(5f, dt));

            flyS.To(Airborne ? 1f : 0f, 0.8f, 0.85f, dt);
            crouchS.To(Mathf.Clamp01(crouch), 2.6f, 0.7f, dt);
            leanS.To(lean + gripLean, 2.2f, 0.65f, dt);
            jawS.To(Mathf.Clamp01(jawWant + 0.04f * Mathf.Sin(breath)
                + (Exploiting ? 0.08f : 0f)), 4.5f, 0.75f, dt);
            swingS.To(tailSwing, 1.8f, 0.55f, dt);
            liftS.To(tailLift, 2f, 0.6f, dt);
            tailAimS.To(Mathf.Clamp01(tailAimW), 2.6f, 0.75f, dt);
            hornS_.To(Mathf.Clamp01(hornK), 2.5f, 1f, dt);
            mouthS_.To(Mathf.Clamp01(mouthK), 5f, 1f, dt);
            eyeS_.To(Mathf.Clamp01(eyeK + (target != null && target.Giant ? 0.25f : 0f)), 3f, 1f, dt);
            chargeS_.To(Mathf.Clamp01(charge), 1.6f, 1f, dt);
            twistS.To(twist, 2f, 0.55f, dt);
            reachS.To(Mathf.Clamp01(legReach), 3f, 0.8f, dt);

            // walk is local horizontal speed as a share of 80% of the current speed cap. For
            // example, with WalkSpeed 8·S, a speed of 3.2·S gives 0.5, and anything at or above
            // 6.4·S gives 1.
            float walk = Mathf.Clamp01(new Vector2(velL.x, velL.z).magnitude / (SpeedOf * 0.8f));
            walkK = Mathf.Lerp(walkK, Airborne ? 0f : walk, Damp(4f, dt));
            breath += dt * (1.2f + (Exploiting ? 0.8f : 0f) + 0.6f * roarK);
            spasmPitch = Mathf.Lerp(spasmPitch, 0f, Damp(4f, dt));
            spasmRoll = Mathf.Lerp(spasmRoll, 0f, Damp(4f, dt));
            // The five values are summed so that a NaN in any one of them shows up in the total.
            if (float.IsNaN(pitchS.x + bankS.x + offS.x.x + spreadS.x + swingS.x))
            {
                ResetPoseState(); // poisoned spring: rebuild rather than freeze the model
                return;
            }

            weightS.To(weightSide, 2f, 0.7f, dt);
            // The body offset leans sideways with weightSide while walking and shifts against
            // acceleration, with vertical acceleration halved. The acceleration term is capped at
            // 1.2·S·Girth01.
            Vector3 weight = yawQ * new Vector3(weightS.x * 0.25f * walkK * S * Girth01, 0f, 0f)
                - Vector3.ClampMagnitude(new Vector3(accS.x, accS.y * 0.5f, accS.z) * 0.025f,
                    1.2f * S * Girth01);
            if (Airborne)
            {
                weight += new Vector3(Mathf.Sin(Time.time * 0.7f) * 0.4f,
                    Mathf.Sin(flapPhase) * 0.5f, Mathf.Cos(Time.time * 0.5f) * 0.3f) * (S * Girth01);
            }
            offS.To(weight, 1.4f, 0.5f, dt);

            float pitch;
            float bank;
            // When poseOwn is set, only the additive pitch and bank are used, and the tilt from
            // motion and acceleration is skipped.
            if (poseOwn)
            {
                pitch = pitchAdd;
                bank = bankAdd;
            }
            else
            {
                // Local acceleration maps to ±1 over 12·S on each axis.
                float accP = Mathf.Clamp(accL.z / (12f * S), -1f, 1f);
                float accR = Mathf.Clamp(-accL.x / (12f * S), -1f, 1f);
                float a = flyS.x;
                float gp = (1f - a) * GroundPitch(walkK, accP);
                float ap = a * AirPitch(velL);
                pitch = leanS.x + gp + ap + pitchAdd;
                // In the air, bank follows turn rate at 0.35° per degree per second, capped at
                // 55°; for example, 100 °/s gives 35°. flyS.x blends the ground and air terms.
                float turnK = Mathf.Clamp(yawRateS * 0.35f, -55f, 55f);
                float groundRoll = weightS.x * 3f * walkK;
                float airRoll = Mathf.Sin(flapPhase * 0.5f) * 4f;
                bank = (1f - a) * (groundRoll + accR * 3f) + a * (turnK + airRoll) + bankAdd;
            }
            pitchS.To(pitch, Airborne ? 1.1f : 1.4f, 0.62f, dt);
            bankS.To(bank, 1.3f, 0.6f, dt);
            // Bank is wrapped back into ±180 only while no large deliberate bank is requested; for
            // example, 190 becomes -170.
            if (Mathf.Abs(bankAdd) < 1f && Mathf.Abs(bankS.x) > 180f)
            {
                bankS.x = Mathf.Repeat(bankS.x + 180f, 360f) - 180f; // wrap back into ±180
            }

            // Pitch, including spasms, is limited to the range -80° to 110°.
            float pAngle = Mathf.Clamp(pitchS.x + spasmPitch, -80f, 110f);
            float tYaw = twistS.x + Mathf.Sin(gaitPhase) * 6f * walkK;
            bodyQ = yawQ * Quaternion.Euler(pAngle, tYaw, -(bankS.x + spasmRoll));

            // Crouch and the walking bob lower the pelvis.
            float drop = -crouchS.x * 0.35f * RestAlt
                + (1f - flyS.x) * walkK * (Mathf.Abs(Mathf.Sin(gaitPhase)) * 0.12f - 0.06f) * RestAlt;
            // The walking bob term ranges from -0.06 to +0.06 of RestAlt and fades out as flight
            // blends in.
            Vector3 pPos = cur + Vector3.up * drop + offS.x;
            rig.world[bPelvis] = bodyQ;
            rig.joint[bPelvis] = pPos;
            // Every bone scale is reset to 1 here; each later scale pass multiplies onto this
            // value or overwrites it.
            for (int i = 0; i < rig.N; i++)
            {
                rig.boneK[i] = 1f;
            }

            // gt is 1 when no emergence is running (emergeT below zero); otherwise it comes from
            // Fx.SS over the range 0 to growDur.
            float gt = emergeT < 0f ? 1f : Fx.SS(0f, growDur, emergeT);
            // After growDur + 0.3 the emergence ends, and growDur and growFrom go back to
            // 0.7 and 0.25 for the next spawn.
            if (emergeT > growDur + 0.3f)
            {
                emergeT = -1f;
                growDur = 0.7f;
                growFrom = 0.25f;
            }
            // A fault in a form's pose routine is logged only the first time. tailInit is cleared
            // so the tail is rebuilt, and the later passes still run on whatever joints were
            // written.
            try
            {
                switch (form)
                {
                    case DeForm.Perfect:
                        PosePerfect(dt, yawQ, velL, accL);
                        break;
                    case DeForm.Flying:
                        PoseFlying(dt, yawQ, velL, accL);
                        break;
                    case DeForm.Aggregate:
                        PoseAggregate(dt, yawQ, velL, accL);
                        break;
                    default:
                        PoseCrawl(dt, yawQ, velL, accL);
                        break;
                }
            }
            catch (Exception e)
            {
                if (!poseFaultLogged)
                {
                    poseFaultLogged = true;
                    Plugin.Log.LogWarning("Destoroyah pose fault (" + form + "), recovered: " + e.Message);
                }
                tailInit = false;
            }
            // ---- mass absorption, stacked after the base pose --
            if (massK > 0.01f)
            {
                // A crawler has no chest bone; its fore stands for it, as in Chest.
                Vector3 bulkC = rig.joint[bChest >= 0 ? bChest : bFore] * 0.5f + rig.joint[bPelvis] * 0.5f;
                // The bulk centre sits halfway between the chest (or fore) joint and the pelvis.
                // Its height is pulled up to 60% of the way toward 1.2·S·Girth01 above the ground.
                bulkC.y = Mathf.Lerp(bulkC.y, groundY + 1.2f * S * Girth01, massK * 0.6f);
                // At massK = 1, every joint except bone 0 is pulled to half its distance from the
                // bulk centre, with a per-bone wobble and twist on top.
                float tuck = Mathf.Lerp(1f, 0.5f, massK);
                for (int i = 1; i < rig.N; i++)
                {
                    float wob = Mathf.Sin(Time.time * 9f + i * 1.7f);
                    rig.joint[i] = bulkC + (rig.joint[i] - bulkC) * (tuck * (1f + 0.06f * massK * wob))
                        + Vector3.up * (0.15f * S * massK * Mathf.Sin(Time.time * 6f + i));
                    rig.boneK[i] *= Mathf.Lerp(1f, 0.8f, massK) * (1f + 0.12f * massK * wob);
                    rig.world[i] = rig.world[i] * Quaternion.Euler(
                        Mathf.Sin(Time.time * 7f + i) * 25f * massK,
                        Mathf.Cos(Time.time * 6f + i * 0.7f) * 25f * massK, 0f);
                }
            }
            // appear grows from growFrom to 1 during emergence. Absorption shrinks it further,
            // down to 6% at absorbK = 1; for example, appear 1 with absorbK 0.5 gives q = 0.53.
            float appear = gt < 1f ? Mathf.Lerp(growFrom, 1f, gt) : 1f;
            float q = appear * (1f - 0.94f * Mathf.Clamp01(absorbK));
            if (q < 0.999f)
            {
                // shrink toward the absorb pivot, or toward the ground below the pelvis
                Vector3 anchor = absorbK > 0f ? absorbPivot
                    : new Vector3(rig.joint[bPelvis].x, groundY, rig.joint[bPelvis].z);
                for (int i = 0; i < rig.N; i++)
                {
                    rig.joint[i] = anchor + (rig.joint[i] - anchor) * q;
                    rig.boneK[i] *= q;
                }
            }
            // Wing growth overwrites, rather than multiplies, the three bone scales on each wing.
            // The scale has a floor of 0.02 and is then multiplied by q.
            if (wingsGrow < 0.999f)
            {
                for (int s = 0; s < 2; s++)
                {
                    if (bWing[s] == null)
                    {
                        continue;
                    }
                    for (int k = 0; k < 3; k++)
                    {
                        rig.boneK[bWing[s][k]] = Mathf.Max(0.02f, wingsGrow) * q;
                    }
                }
            }
            // Runs after the shrink and wing-growth passes, and multiplies wing bones 1 and 2,
            // so on those bones its values stack on any scale written above.
            ApplyPartsBones();
            // The rig is written only after all passes; poseSet marks that a pose exists for this
            // frame.
            rig.Write(S);
            poseSet = true;
            ShowLight(dt);
            Aura(dt);
            PlaceBoxes();
            // Tight bounds around the pelvis; the Perfect form needs the larger radius.
            rig.skin.Bounds(rig.joint[bPelvis], (form == DeForm.Perfect ? 60f : 20f) * S);
        }

        /// <summary>
        /// The speed cap switches with Airborne. UpdatePose uses it to normalise the walk factor.
        /// </summary>
        private float SpeedOf { get { return Airborne ? FlySpeed : WalkSpeed; } }

        private float WalkSpeed
        {
            get
            {
                // The base walk speed depends on form and is scaled by S. Crippled legs multiply
                // it by 0.6 and being chilled by 0.7; for example, Perfect form with both gives 6
                // × 0.6 × 0.7 = 2.52·S.
                float s = (form == DeForm.Perfect ? 6f
                    : form == DeForm.Flying ? 4f : form == DeForm.Aggregate ? 9f : 8f)
                    * S * (LegsCrippled ? 0.6f : 1f) * (Chilled ? 0.7f : 1f);
                return s;
            }
        }

        private float FlySpeed
        {
            get
            {
                // Flying form flies at 30·S and other forms at 22·S, reduced by 0.55 for crippled
                // wings and 0.7 when chilled.
                return (form == DeForm.Flying ? 30f : 22f)
                    * S * (WingsCrippled ? 0.55f : 1f) * (Chilled ? 0.7f : 1f);
            }
        }

        /// <summary>
        /// Returns the grounded pitch offset in degrees for the current form; the Flying form gets
        /// 0. For example, Perfect form walking at full speed with no acceleration tilts 20° ± 2°
        /// with the gait.
        /// </summary>
        private float GroundPitch(float walk, float accP)
        {
            switch (form)
            {
                case DeForm.Perfect:
                    return 12f + accP * 7f + walk * 8f + Mathf.Sin(gaitPhase * 2f) * 2f * walk
                        + (Exploiting ? 6f : 0f);
                case DeForm.Aggregate:
                    return 6f + accP * 6f + walk * 6f;
                case DeForm.Crawl:
                    return accP * 4f + Mathf.Sin(gaitPhase * 2f) * 3f * walk;
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Climb is normalised over 15·S and forward speed over 20·S, both clamped to ±1. Perfect
        /// form flies almost upright from a 62° base, so at full forward speed with no climb it
        /// pitches 72° ± 3°. Climbing lowers the pitch in both branches.
        /// </summary>
        private float AirPitch(Vector3 velL)
        {
            float climb = Mathf.Clamp(velL.y / (15f * S), -1f, 1f);
            float fwd = Mathf.Clamp(velL.z / (20f * S), -1f, 1f);
            if (form == DeForm.Perfect)
            {
                return 62f + 10f * fwd - 25f * climb + Mathf.Sin(flapPhase) * 3f;
            }
            return 4f * fwd - 20f * climb + Mathf.Sin(flapPhase) * 2f;
        }

        private void PosePerfect(float dt, Quaternion yawQ, Vector3 velL, Vector3 accL)
        {
            // a is the smoothed flight blend from 0 to 1. breathe is a sway in degrees whose
            // amplitude grows with roarK.
            float a = flyS.x;
            float breathe = Mathf.Sin(breath) * (1.4f + 2f * roarK);

            Vector3 look = LookPoint();
            Vector3 ld = Quaternion.Inverse(yawQ) * (look - rig.joint[bPelvis]);
            float yawErr = Mathf.Clamp(Mathf.Atan2(ld.x, ld.z) * Mathf.Rad2Deg, -100f, 100f);
            // The torso turns 30% of the look error, capped at ±26°, and the spine and chest share
            // that turn at 0.4 and 0.6.
            torsoYawS.To(Mathf.Clamp(yawErr * 0.3f, -26f, 26f), 1.4f, 0.7f, dt);

            float shift = Mathf.Sin(gaitPhase) * 6f * walkK;

            // spine — gait sway, breathing and torso yaw toward the look point.
            // roarK hauls the torso up so a stationary roar still reads.
            rig.local[bSpine] = Quaternion.Euler(-crouchS.x * 6f + breathe * 0.4f - roarK * 6f,
                -shift * 0.5f + torsoYawS.x * 0.4f, Mathf.Sin(gaitPhase) * 2f * walkK);
            rig.Chain(bSpine, S);
            rig.local[bChest] = Quaternion.Euler(crouchS.x * 10f + breathe * 0.7f - roarK * 14f,
                -shift * 0.4f + torsoYawS.x * 0.6f, 0f);
            rig.Chain(bChest, S);

            // neck/skull
            rig.local[bNeck] = Quaternion.Euler(-a * 48f, 0f, 0f);
            AimHead(dt, look, 60f, 50f);
            rig.Chain(bNeck, S);
            rig.Chain(bHead, S);
            // The jaw runs from -22° at jawS 0 to 20° at jawS 1.
            rig.local[bJaw] = Quaternion.Euler(Mathf.Lerp(-22f, 20f, Mathf.Clamp01(jawS.x)), 0f, 0f);
            rig.Chain(bJaw, S);

            for (int s = 0; s < 2; s++)
            {
                PoseArmP(s, dt, a);
            }
            PoseWings(dt, a, velL);

            // Legs take steps only when grounded, mostly out of the flight blend and not owned by
            // another pose. Otherwise gaitPhase still advances with walk speed so the sway stays
            // in time.
            if (!Airborne && a < 0.5f && !poseOwnLegs)
            {
                StepBiped(dt, yawQ);
            }
            else
            {
                gaitPhase += dt * 1.5f * walkK;
            }
            for (int side = 0; side < 2; side++)
            {
                PoseLegP(side, a);
            }
            PoseTail(dt, a);
        }

        /// <summary>Look target: what the head is aimed at.</summary>
        private Vector3 LookPoint()
        {
            if (headBusy)
            {
                return headLook;
            }
            if (glanceUntil > Time.time)
            {
                return glanceAt;
            }
            if (target != null && target.unit != null)
            {
                return Aim(target);
            }
            return rig.joint[bPelvis] + Fwd * (30f * S) + Vector3.up * RestAlt;
        }

        /// <summary>Distribute the look across neck and head: yaw capped,
        /// pitch shared.</summary>
        private void AimHead(float dt, Vector3 look, float yawMax, float pitchMax)
        {
            // The neck takes 45% of the pitch and 50% of the yaw, and the head takes 55% of the
            // pitch, 50% of the yaw and a small counter-roll. A per-instance Perlin sway adds up
            // to ±4° of yaw.
            if (bNeck < 0 || bHead < 0)
            {
                return;
            }
            int pI = rig.parent[bNeck];
            Quaternion baseQ = rig.world[pI] * rig.local[bNeck];
            Vector3 from = rig.joint[pI] + rig.world[pI] * (rig.restOff[bNeck] * S);
            Vector3 ln = Quaternion.Inverse(baseQ) * (look - from);
            float y = Neck.Yaw(ln, headYawS.x, yawMax);
            float p = Neck.Pitch(ln, pitchMax * 0.9f, pitchMax);
            if (form == DeForm.Perfect)
            {
                p += 6f + (Exploiting ? 6f : 0f); // chin up
            }
            y += (Mathf.PerlinNoise(Time.time * 0.9f, id01) - 0.5f) * 8f;
            headYawS.To(y, 2.2f, 0.72f, dt);
            headPitchS.To(Mathf.Clamp(p - roarK * 30f, -pitchMax, pitchMax), 2.2f, 0.72f, dt);
            // The smoothed yaw may overshoot the cap by 6° at most.
            headYawS.x = Mathf.Clamp(headYawS.x, -yawMax - 6f, yawMax + 6f);
            rig.local[bNeck] = rig.local[bNeck]
                * Quaternion.Euler(headPitchS.x * 0.45f, headYawS.x * 0.5f, 0f);
            rig.local[bHead] = Quaternion.Euler(headPitchS.x * 0.55f, headYawS.x * 0.5f, -headYawS.x * 0.1f);
        }

        /// <summary>
        /// The low 8 bits of the instance ID divided by 25.6 give a value from 0 to about 9.96. It
        /// is used as the Perlin row, so each instance sways differently.
        /// </summary>
        private float id01 { get { return (GetInstanceID() & 0xFF) / 25.6f; } }

        /// <summary>
        /// Sets a forward-kinematics rest pose first, then re-solves the arm as two bones toward a
        /// spring-smoothed hand target. A broken arm (part 4 or 5) hangs lower and lets only 30% of
        /// the reach weight through.
        /// </summary>
        private void PoseArmP(int s, float dt, float fly)
        {
            int[] c = bArm[s];
            float sd = Side(s);
            bool stub = PartBroken(s == 0 ? 4 : 5);
            float brz = Mathf.Sin(breath * 0.7f + s * 1.9f) * 6f;
            float step = Mathf.Sin(gaitPhase + (s == 0 ? 0f : Mathf.PI)) * 9f * walkK;
            rig.local[c[0]] = Quaternion.Euler(-30f + (stub ? 45f : 0f) + step - fly * 30f + brz * 0.5f,
                sd * -8f, sd * (6f + (stub ? 14f : 0f)));
            rig.local[c[1]] = Quaternion.Euler(-35f + (stub ? 30f : 0f) + brz + fly * 20f, 0f, 0f);
            rig.local[c[2]] = Quaternion.Euler(-15f + brz * 1.2f + (stub ? 25f : 0f), 0f, 0f);
            rig.Chain(c[0], S);
            rig.Chain(c[1], S);
            rig.Chain(c[2], S);

            // reach/grip intent blends the hand from its natural offset to the aim
            // point; snaps are driven faster.
            armWS[s].To(Mathf.Clamp01(armW[s]) * (stub ? 0.3f : 1f), 4.5f, 0.78f, dt);
            float w = Mathf.Clamp01(armWS[s].x);
            Vector3 sh = rig.joint[c[0]];
            float armL = (rig.restOff[c[1]].magnitude + rig.restOff[c[2]].magnitude) * S;
            // If the rest offsets are near zero, a fallback length of 2.5·S keeps the hand target
            // away from the shoulder.
            if (armL < 0.05f * S)
            {
                armL = 2.5f * S;
            }
            // The reference frame blends from upright yaw toward the full body rotation: 35% on
            // the ground, rising to 85% when fully flying.
            Quaternion bq = Quaternion.Slerp(Quaternion.Euler(0f, yaw, 0f), bodyQ, 0.35f + 0.5f * fly);
            float stride = Mathf.Sin(gaitPhase + (s == 0 ? 0f : Mathf.PI)) * walkK;
            float rzLog = brz / 6f;
            float reach = Mathf.Clamp01(roarK + (target != null ? 0.35f : 0f));
            Vector3 dirL = stub
                ? new Vector3(sd * 0.22f, -1f, 0.12f)
                : new Vector3(sd * (0.36f + 0.05f * rzLog + 0.12f * reach),
                    -0.72f + 0.32f * fly + 0.2f * reach, 0.5f + 0.28f * fly + 0.34f * stride + 0.15f * reach);
            Vector3 natT = bq * dirL.normalized * (armL * (stub ? 0.96f : 0.76f + 0.04f * rzLog));
            Vector3 offT = Vector3.Lerp(natT, armAim[s] - sh, w);
            // armSnap raises the spring from 2.8 (reaching) or 4.2 (idle) up to 9 and firms its
            // damping. It then decays at 3 per second.
            float flying = Mathf.Lerp(w > 0.05f ? 2.8f : 4.2f, 9f, Mathf.Clamp01(armSnap[s]));
            float damping = Mathf.Lerp(0.62f, 0.8f, Mathf.Clamp01(armSnap[s]));
            // On first use the spring starts at the natural hand target, so the hand does not fly
            // in from the origin.
            if (!armSet[s])
            {
                armS[s].x = natT;
                armS[s].v = Vector3.zero;
                armSet[s] = true;
            }
            armSnap[s] = Mathf.MoveTowards(armSnap[s], 0f, dt * 3f);
            armS[s].To(offT, flying, damping, dt);
            Vector3 tip = bodyQ * new Vector3(sd * 1.0f, -0.5f, -0.8f);
            // The target is relative to the shoulder, so the shoulder joint is added back before
            // the upper and lower arm are solved.
            rig.TwoBone(c[0], c[1], rig.restOff[c[2]], sh + armS[s].x, tip, S);
            // The hand is placed at the forearm end using its own rest offset. It is then turned
            // so its rest axis points along the blended hand direction.
            rig.joint[c[2]] = rig.joint[c[1]] + rig.world[c[1]] * (rig.restOff[c[2]] * S);
            rig.world[c[2]] = rig.world[c[1]];
            // sweep the hand down and forward with the body
            Vector3 handD = bq * new Vector3(sd * 0.15f, -0.35f + 0.15f * rzLog, 1f);
            Vector3 aimD = armDir[s].sqrMagnitude > 0.0001f && w > 0.05f
                ? Vector3.Slerp(handD.normalized, armDir[s].normalized, w) : handD.normalized;
            Vector3 curD = rig.world[c[2]] * rig.restAxis[c[2]];
            rig.world[c[2]] = Quaternion.FromToRotation(curD, aimD) * rig.world[c[2]];
        }

        /// <summary>Wings: spread and fold, flap with flight and climb, thrash,
        /// and droop when broken.</summary>
        private void PoseWings(float dt, float fly, Vector3 velL)
        {
            if (bWing[0] == null)
            {
                return;
            }
            bool flying = form == DeForm.Flying;
            // roar, horn glow or exploiting opens the wings past the gait
            float disp = Mathf.Max(roarK, Mathf.Max(hornS_.x * 0.8f, Exploiting ? 0.5f : 0f));
            // A wingSpread override is used with a floor of 0.5. Otherwise the Flying form is
            // fully spread, and other forms rest at 0.55 to 0.85 depending on display, opening
            // fully as flight blends in.
            float step = wingSpread >= 0f
                ? Mathf.Max(0.5f, wingSpread)
                : flying ? 1f : Mathf.Lerp(Mathf.Lerp(0.55f, 0.85f, disp), 1f, fly);
            spreadS.To(Mathf.Clamp01(step), 1.2f, 0.7f, dt);
            raiseS.To(wingRaise, 1.6f, 0.6f, dt);

            float climbK = Mathf.Clamp01(velL.y / (8f * S));
            // Flapping strength is the larger of wingBeat and a flight-driven value that climbing
            // raises.
            float beatK = Mathf.Clamp01(Mathf.Max(wingBeat,
                fly * (flying ? 0.75f + 0.25f * climbK : 0.55f + 0.45f * climbK)));
            float beatHz = flying ? 2.6f : 1.5f;
            // At full strength the Flying form flaps at 2.6 Hz and others at 1.5 Hz, halved when
            // beatK is 0. Crippled wings flap 30% faster.
            flapPhase += dt * Mathf.PI * 2f * beatHz * Mathf.Lerp(0.5f, 1f, beatK)
                * (WingsCrippled ? 1.3f : 1f);

            // Spread is held between 0.5 and 1, so fold never exceeds 0.5.
            float sp = Mathf.Clamp(spreadS.x, 0.5f, 1f);
            float fold = 1f - sp; // 0 stretched … 0.5 most folded

            float tDeg = (flying ? 42f : 36f) * beatK;
            float uDeg = (flying ? 28f : 24f) * beatK;
            float vDeg = 18f * beatK;
            float thrash = wingThrash > 0f ? Mathf.Sin(Time.time * 11f) * 18f * wingThrash : 0f;

            for (int s = 0; s < 2; s++)
            {
                int[] c = bWing[s];
                float sd = Side(s);
                bool stub = PartBroken(s == 0 ? 2 : 3);
                float bodyY = (1f - fly) * Mathf.Sin(gaitPhase + s * Mathf.PI) * 5f * walkK;
                float idle = Mathf.Sin(breath * 0.8f + s * 0.7f) * 3f * (1f - beatK);
                // The middle and tip phases trail the root by 0.6 and 1.1 radians, so the stroke
                // rolls out along the wing.
                float tPh = Mathf.Sin(flapPhase) * tDeg;
                float uPh = Mathf.Sin(flapPhase - 0.6f) * uDeg;
                float fPh = Mathf.Sin(flapPhase - 1.1f) * vDeg;
                float z0 = (flying ? 6f : 0f) - 40f * fold + raiseS.x + tPh + idle + bodyY + thrash
                    + (stub ? -15f : 0f);
                rig.local[c[0]] = Quaternion.Euler(0f, sd * (20f * fold + (flying ? 0f : 5f * Mathf.Sin(breath * 0.5f))
                    - tPh * 0.15f), 0f) * Quaternion.Euler(0f, 0f, sd * z0);
                rig.Chain(c[0], S);
                rig.local[c[1]] = Quaternion.Euler(0f, sd * (50f * fold - uPh * 0.2f), 0f)
                    * Quaternion.Euler(0f, 0f, sd * (-20f * fold + uPh + (stub ? -25f : 0f)));
                rig.Chain(c[1], S);
                // the wing tip lags the stroke and folds back with the wing
                rig.local[c[2]] = Quaternion.Euler(40f * fold + (flying ? 0f : fPh * 0.3f), 0f,
                    sd * (5f * fold + (flying ? fPh : 0f) + (stub ? 30f : 0f)));
                rig.Chain(c[2], S);

                if (bHind[s] != null)
                {
                    // With part 8 broken in Perfect form, the hind wings are still posed but
                    // scaled to almost nothing.
                    bool severed = form == DeForm.Perfect && PartBroken(8);
                    float hindZ = Mathf.Sin(flapPhase * 1.6f + 0.4f) * 10f * beatK
                        + Mathf.Sin(breath + s) * 4f;
                    rig.local[bHind[s][0]] = Quaternion.Euler(0f, sd * 18f * fold, 0f)
                        * Quaternion.Euler(0f, 0f, sd * (hindZ - 12f * fold));
                    rig.Chain(bHind[s][0], S);
                    rig.local[bHind[s][1]] = Quaternion.Euler(0f, 0f, sd * hindZ * 0.6f);
                    rig.Chain(bHind[s][1], S);
                    if (severed)
                    {
                        rig.boneK[bHind[s][0]] = 0.0001f;
                        rig.boneK[bHind[s][1]] = 0.0001f;
                    }
                }
            }
        }
    }
}
