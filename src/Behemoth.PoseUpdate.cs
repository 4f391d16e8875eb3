/*
 * Builds the creature's pose each frame and holds the checks that start its charge and grapple
 * clashes. UpdatePose resolves terrain, smooths speed, turn rate, sag, sway and rise, then derives
 * hips, bAxis, dorsal and bRight. It places the torso and runs the leg, arm, head, tail and quill
 * updates in that order, each reading those shared vectors. Footfall pushes impulses into sagVel,
 * headVel and stompK, and later UpdatePose and UpdateHead calls use them up. The grapple helpers
 * act on whichever of a target's bio, sgod or dest members is set, and the clash starters check
 * busy, seized, falling and downT before launching a coroutine.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using BepInEx;
using HarmonyLib;

namespace FennoVio
{
    internal partial class Behemoth : MonoBehaviour, IKaiju
    {
        /// <summary>
        /// Snaps p onto terrain through KaijuTerrain.Contact and does nothing when there is no
        /// contact. Otherwise it kicks the sag spring and head velocity downward and sets stompK,
        /// which UpdatePose decays and adds to pitch. It also spawns dust, pebbles and other
        /// effects, a thump sound and a screen shake. There are three tiers: heavy gait, a fast
        /// step and a light step.
        /// </summary>
        private void Footfall(Vector3 p)
        {
            Vector3 footHit;
            if (!KaijuTerrain.Contact(ref p, out footHit))
            {
                return;
            }
            // The heavy branch returns early, so the speed test below only runs when heavyNow is
            // 0.5 or less.
            if (heavyNow > 0.5f)
            {
                sagVel -= 3.6f * S;
                surge = 1f;
                headVel += Vector3.down * (6f * S);
                stompK = 1f;
                Fx3D.DustBlast(p, 2.8f * S);
                Fx3D.Pebbles(p + Vector3.up * 0.1f, Vector3.up, 8, 9f, S);
                Fx.GroundCrack(p, Vector3.up, 3.2f * S, false, false, false);
                Fx.Debris(p, 6, 7f);
                Fx.Blast(p, 6f * S, 9f);
                Fx.Ring(p + Vector3.up * 0.3f, Fx.Rot(Vector3.up, Vector3.forward), 0.8f * S, 6f * S, 0.25f, Pal.A(Color.white, 0.35f), true, true);
                Sfx.Play(Sfx.Thump, p, 1f, 0.32f);
                ScreenFx.Shake(1f, 0.22f);
                return;
            }
            // With S = 1 and bodySpeed = 9, heavstep is true: sagVel drops by 2.3, headVel gains
            // 3.5 downward and stompK becomes 0.7; at bodySpeed 5 those are 1.7, 2.2 and 0.45.
            bool heavstep = bodySpeed > 8f * S;
            sagVel -= (heavstep ? 2.3f : 1.7f) * S;
            headVel += Vector3.down * ((heavstep ? 3.5f : 2.2f) * S);
            stompK = heavstep ? 0.7f : 0.45f;
            Fx3D.DustPuff(p + Vector3.up * 0.3f, (heavstep ? 2.6f : 1.9f) * S);
            Fx3D.Pebbles(p + Vector3.up * 0.1f, Vector3.up, heavstep ? 6 : 3, heavstep ? 7f : 5f, S);
            Fx.Blast(p, (heavstep ? 4.5f : 3.4f) * S, heavstep ? 7f : 4f);
            // A crack always appears on a fast step; on a light step it appears 45% of the time.
            if (heavstep || UnityEngine.Random.value < 0.45f)
            {
                Fx.GroundCrack(p, Vector3.up, (heavstep ? 2.2f : 1.6f) * S, false, false, false);
            }
            if (UnityEngine.Random.value < 0.35f)
            {
                Fx.Ring(p + Vector3.up * 0.2f, Fx.Rot(Vector3.up, Vector3.forward),
                    0.5f * S, 4f * S, 0.3f, Pal.A(BePal.Dust, 0.45f), false, false);
            }
            Sfx.Play(Sfx.Thump, p, heavstep ? 0.9f : 0.7f, heavstep ? 0.38f : 0.45f);
            ScreenFx.Shake(heavstep ? 0.55f : 0.35f, 0.14f);
        }
        /// <summary>
        /// True while downT is positive or any of seized, dying, dead or falling is set; arms and
        /// head then switch to hanging targets.
        /// </summary>
        private bool Limp
        {
            get { return downT > 0f || seized || dying || dead || falling; }
        }
        private void UpdatePose(float dt)
        {
            // Runs first so that pos, groundY and alt are current for everything computed below.
            terrain.Resolve(ref pos, ref groundY, ref alt, S, 1.6f, 8f, dt);
            float t = Time.time;
            // fwd and right come from yaw alone and stay horizontal; right is up crossed with fwd.
            fwd = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            right = Vector3.Cross(Vector3.up, fwd);
            // Frame-rate-independent blend factor; at dt = 1/60 it is about 0.064. The other 1 -
            // Exp(-k*dt) factors below follow the same pattern with their own rates.
            float seek = 1f - Mathf.Exp(-4f * dt);
            // Decays at 2.5 per second, so a full stomp of 1 fades out in 0.4 s.
            stompK = Mathf.MoveTowards(stompK, 0f, 2.5f * dt);
            // On the first call this seeds lastPos and lastYaw, so speed and turn rate start at
            // zero instead of jumping from a default value.
            if (!poseSet)
            {
                poseSet = true;
                lastPos = pos;
                lastYaw = yaw;
            }
            // Only horizontal motion counts toward bodySpeed; vertical terrain adjustment is
            // ignored.
            Vector3 moved = pos - lastPos;
            moved.y = 0f;
            lastPos = pos;
            bodySpeed = Mathf.Lerp(bodySpeed, moved.magnitude / dt, 1f - Mathf.Exp(-8f * dt));
            // DeltaAngle keeps the per-frame yaw change within -180..180, so going from 359 to 1
            // reads as +2 degrees, not -358.
            yawVel = Mathf.Lerp(yawVel, Mathf.DeltaAngle(lastYaw, yaw) / dt, 1f - Mathf.Exp(-5f * dt));
            lastYaw = yaw;
            // Step capped at 0.033 s so the stiff spring does not overshoot on long frames.
            float sdt = Mathf.Min(dt, 0.033f);
            // Damped spring with stiffness 55 and damping 8 pulling sag back to zero. Footfall's
            // negative kicks make a dip that springs back, and the result is clamped to
            // -1.2*S..0.6*S.
            sagVel += (-sag * 55f - sagVel * 8f) * sdt;
            sag = Mathf.Clamp(sag + sagVel * sdt, -1.2f * S, 0.6f * S);
            // Leans opposite to turn rate; for example, yawVel of 50 deg/s adds -4 degrees, and
            // the lean is capped at ±8.
            rollNow = Mathf.Lerp(rollNow, roll + Mathf.Clamp(-yawVel * 0.08f, -8f, 8f), 1f - Mathf.Exp(-rollRate * dt));
            pitch = Mathf.Lerp(pitch, wB * 46f + wQ * -6f + pitchAdd, seek);
            hipH = Mathf.Lerp(hipH, (wB * GzHipStand + wQ * 2.2f - crouch - CrawlDrop) * S, seek);
            twistNow = Mathf.Lerp(twistNow, twist, 1f - Mathf.Exp(-14f * dt));
            tailLiftS = Mathf.Lerp(tailLiftS, tailLift, 1f - Mathf.Exp(-16f * dt));
            tailStretchS = Mathf.Lerp(tailStretchS, tailStretch, 1f - Mathf.Exp(-10f * dt));
            for (int lk = 0; lk < 2; lk++)
            {
                footLiftS[lk] = Mathf.Lerp(footLiftS[lk], footLift[lk], 1f - Mathf.Exp(-22f * dt));
            }
            // lift is +1 while foot 0 steps and -1 while foot 1 steps, so it cancels when both
            // step. gait is the larger sin(stepT*PI), peaking at mid-step. Both stay zero when alt
            // is 0.5*S or more.
            float lift = 0f, gait = 0f;
            if (alt < 0.5f * S)
            {
                if (feet[0].stepT >= 0f)
                {
                    lift += 1f;
                    gait = Mathf.Max(gait, Mathf.Sin(Mathf.Clamp01(feet[0].stepT) * Mathf.PI));
                }
                if (feet[1].stepT >= 0f)
                {
                    lift -= 1f;
                    gait = Mathf.Max(gait, Mathf.Sin(Mathf.Clamp01(feet[1].stepT) * Mathf.PI));
                }
            }
            heavyNow = Mathf.Lerp(heavyNow, heavyGait, 1f - Mathf.Exp(-5f * dt));
            surge = Mathf.MoveTowards(surge, 0f, 2.2f * dt);
            // Sway follows lift faster under a heavier gait, with a rate from 7 to 10.
            swayNow = Mathf.Lerp(swayNow, lift, 1f - Mathf.Exp(-(7f + 3f * heavyNow) * dt));
            riseNow = Mathf.Lerp(riseNow, gait, 1f - Mathf.Exp(-10f * dt));
            // A slow idle sine of ±0.08*S plus a step rise; with riseNow = 1, heavyNow = 1 and S =
            // 1 the rise adds 0.9.
            float bob = Mathf.Sin(t * 0.9f) * 0.08f * S + riseNow * (0.3f + 0.6f * heavyNow) * S;
            // sag is added only when alt is below S. hips are pulled back from pos along fwd and
            // shifted sideways by sway, which widens as heavyNow grows.
            hips = new Vector3(pos.x, groundY + alt + hipH + bob + (alt < S ? sag : 0f), pos.z)
                   - fwd * ((1f * wB + 0.3f * wQ) * S)
                   + right * (swayNow * (0.55f * wB + 0.25f * wQ + 1.1f * heavyNow) * S);
            // stompK adds up to 3 degrees of pitch, or 8 under a full heavy gait.
            float pr = (pitch + stompK * (3f + 5f * heavyNow)) * Mathf.Deg2Rad;
            // Forward direction twisted about world up by twistNow, countering the sway.
            Vector3 wFwd = Quaternion.AngleAxis(twistNow - swayNow * (5f + 14f * heavyNow),
                Vector3.up) * fwd;
            // bAxis is wFwd pitched up by pr, and dorsal is its perpendicular in the same vertical
            // plane; both are then rolled about bAxis.
            bAxis = wFwd * Mathf.Cos(pr) + Vector3.up * Mathf.Sin(pr);
            dorsal = Vector3.up * Mathf.Cos(pr) - wFwd * Mathf.Sin(pr);
            Quaternion rl = Quaternion.AngleAxis(rollNow - swayNow * (6f + 18f * heavyNow), bAxis);
            dorsal = rl * dorsal;
            bRight = rl * Vector3.Cross(Vector3.up, wFwd);
            chest = hips + bAxis * (BodyLen * S);
            torsoT.position = hips;
            torsoT.rotation = Quaternion.LookRotation(bAxis, dorsal);
            torsoT.localScale = new Vector3(1.22f, 1.12f, 1f) * S;
            godzilla.Copy("torso", torsoT, S, false);
            // Order matters: limbs and head read hips, chest, bAxis, dorsal and bRight set above,
            // and quills sample tailPts, which UpdateTail fills.
            UpdateLegs(dt);
            UpdateArms(dt, t);
            UpdateHead(dt, t);
            UpdateTail(t);
            UpdateQuills(dt);
            UpdateGodzilla();
        }
        /// <summary>
        /// standing is true when the terrain reports not grounded or alt exceeds 0.5*S. Then each
        /// foot hangs at a fixed offset below its thigh joint with stepT reset to -1. A positive
        /// footLiftS raises the foot in place, and otherwise the foot walks by stepping. A leg
        /// whose LegK is under 0.999 is drawn as a stump and skipped.
        /// </summary>
        private void UpdateLegs(float dt)
        {
            bool standing = !terrain.Grounded || alt > 0.5f * S;
            for (int n = 0; n < 2; n++)
            {
                float side = n == 0 ? -1f : 1f;
                Vector3 hip = GodzillaJoint(sides[n] + "Thigh");
                Limb f = feet[n];
                float strip = LegK(n);
                if (strip < 0.999f)
                {
                    LegStump(n, hip, f, strip);
                    continue;
                }
                Vector3 rest;
                float peak;
                if (standing)
                {
                    rest = hip - Vector3.up * (3.6874862f * S) + fwd * (0.4f * S)
                           + right * (side * 0.3f * S);
                    f.set = true;
                    f.planted = OnGround(rest);
                    f.cur = rest;
                    f.stepT = -1f;
                }
                else if (footLiftS[n] > 0.01f)
                {
                    // Foot held at the ground point beside and ahead of pos, raised by up to 2.6*S
                    // as footLiftS reaches 1.
                    rest = OnGround(pos + right * (side * 1.9f * S) + fwd * (1.2f * S))
                           + Vector3.up * (2.6f * S * footLiftS[n]);
                    f.set = true;
                    f.planted = OnGround(rest);
                    f.cur = rest;
                    f.stepT = -1f;
                }
                else
                {
                    // The walking goal sits beside pos and moves back as wQ grows, plus stride.
                    // The step may begin only while the other foot's stepT is negative, which
                    // makes the feet alternate.
                    Vector3 goal = OnGround(pos + right * (side * 1.9f * S)
                        + fwd * ((0.45f - 1.3f * wQ) * S) + stride);
                    // This value falls from 0.64 to 0.36 as bodySpeed goes from 0 to 12*S, then
                    // gains 0.1*heavyNow.
                    StepLimb(f, goal, (1.8f + 1f * heavyNow) * S,
                        feet[1 - n].stepT < 0f, dt,
                        Mathf.Lerp(0.64f, 0.36f, Mathf.Clamp01(bodySpeed / (12f * S))) + 0.1f * heavyNow,
                        (0.95f + 1f * heavyNow) * S, true);
                    rest = f.cur + Vector3.up * alt;
                }
                // Ankle sits GzAnkle*S above the foot point. Hydra.Elbow takes it by ref and
                // places the knee from thigh and shin lengths using a forward and slightly upward
                // pole.
                Vector3 anklePt = rest + Vector3.up * (GzAnkle * S);
                Vector3 kneePt = Hydra.Elbow(hip, ref anklePt, GzThigh * S, GzShin * S,
                    fwd * 0.9f + Vector3.up * 0.25f);
                Seg(legSeg[n * 3], hip, kneePt, 0.96f * S);
                Seg(legSeg[n * 3 + 1], kneePt, anklePt, 1.2f * S);
                Transform foot = legSeg[n * 3 + 2];
                foot.position = anklePt - Vector3.up * (GzAnkle * S);
                // Toe pitch over a step: at stepT 0.25 it is sin(PI/4)*25, about 17.7 degrees; at
                // 0.75 it is 0.707*-9, about -6.4. It is zero when planted or standing.
                peak = f.stepT >= 0f && !standing
                    ? Mathf.Sin(Mathf.Clamp01(f.stepT) * Mathf.PI)
                      * Mathf.Lerp(42f, -26f, Mathf.Clamp01(f.stepT))
                    : 0f;
                // Each foot is turned outward by 14 degrees of yaw.
                foot.rotation = Quaternion.Euler(peak, yaw + side * 14f, 0f);
                foot.localScale = Vector3.one * (1.9f * S);
            }
        }
        private Vector3 Shoulder(int side)
        {
            return GodzillaJoint(sides[side] + "UpperArm");
        }
        /// <summary>
        /// Each hand target starts from a hanging rest point and blends toward a stepping knuckle
        /// ground point by wQ. Limp replaces it with a drooping point, and otherwise armW blends it
        /// toward armAim. The target is then kept above ground, smoothed into handPos and solved
        /// into shoulder and elbow segments. An arm whose ArmK is under 0.999 is drawn as a stump.
        /// </summary>
        private void UpdateArms(float dt, float t)
        {
            bool limp = Limp;
            for (int n = 0; n < 2; n++)
            {
                float side = n == 0 ? -1f : 1f;
                Vector3 shoulder = Shoulder(n);
                float strip = ArmK(n);
                if (strip < 0.999f)
                {
                    ArmStump(n, shoulder, strip);
                    continue;
                }
                Vector3 rest = shoulder + fwd * ((1.265f + swayNow * side * 0.7f) * S)
                               - Vector3.up * (2.4f * S) + right * (side * 0.35f * S);
                Vector3 outD = bRight.normalized * side;
                Vector3 goal = OnGround(shoulder + outD * (0.6f * S) + fwd * (1.05f * S) + stride);
                // A knuckle may step only while the other knuckle and the same-side foot are both
                // planted; the final flag is true only when wQ exceeds 0.6.
                StepLimb(knuckle[n], goal, 1.6f * S, knuckle[1 - n].stepT < 0f && feet[n].stepT < 0f,
                    dt, 0.28f, 1f * S, wQ > 0.6f);
                Vector3 h = Vector3.Lerp(rest,
                    knuckle[n].cur + Vector3.up * (GzHandDrop * S + alt), wQ);
                if (limp)
                {
                    h = shoulder - Vector3.up * (2.6f * S) + bRight * (side * 1.4f * S);
                }
                else if (armW[n] > 0.001f)
                {
                    h = Vector3.Lerp(h, armAim[n], Mathf.Clamp01(armW[n]));
                }
                // Keeps the hand at least GzHandDrop*S above ground level.
                if (h.y < groundY + GzHandDrop * S)
                {
                    h.y = groundY + GzHandDrop * S;
                }
                // The first frame seeds handPos so smoothing does not start from a zero vector.
                if (!handSet[n])
                {
                    handSet[n] = true;
                    handPos[n] = h;
                }
                // Follows faster, at rate 20, while an aim weight is active, and at 9 otherwise.
                handPos[n] = Vector3.Lerp(handPos[n], h, 1f - Mathf.Exp(-(armW[n] > 0.001f ? 20f : 9f) * dt));
                Vector3 hand = handPos[n];
                // Pushes the hand outward until it is at least 0.22*S from the shoulder along
                // outD; if that distance is 0.1*S, the hand moves out by 0.12*S.
                hand += outD * Mathf.Max(0f, 0.22f * S - Vector3.Dot(hand - shoulder, outD));
                // Upper-arm and forearm lengths come from the z component of the stored rest
                // scales, multiplied by S.
                float uL = godzilla.RestScale(sides[n] + "UpperArm").z * S;
                float fL = godzilla.RestScale(sides[n] + "Forearm").z * S;
                Vector3 gw = (hand - shoulder).normalized;
                // When outD and the reach direction are nearly parallel, their cross product
                // degenerates, so -bAxis is used as the pole.
                Vector3 pole = Vector3.Cross(outD, gw).sqrMagnitude < 1e-4f ? -bAxis : outD;
                Vector3 elbow = Hydra.Elbow(shoulder, ref hand, uL, fL, pole);
                // The hand position after IK is stored, so next frame's smoothing starts from a
                // reachable point.
                handPos[n] = hand;
                Seg(armSeg[n * 3], shoulder, elbow, 1.12f * S);
                Seg(armSeg[n * 3 + 1], elbow, hand, 1.12f * S);
                Transform hnd = armSeg[n * 3 + 2];
                Vector3 fore = hand - elbow;
                hnd.position = hand;
                if (fore.sqrMagnitude > 1e-6f)
                {
                    // When the forearm is nearly vertical, fwd replaces world up as LookRotation's
                    // up vector to avoid a degenerate frame.
                    hnd.rotation = Quaternion.LookRotation(fore.normalized,
                        Mathf.Abs(fore.normalized.y) > 0.95f ? fwd : Vector3.up);
                }
                // Turns the hand toward fwd in proportion to wQ, reduced as armW grows.
                hnd.rotation = Quaternion.Slerp(hnd.rotation,
                    Quaternion.LookRotation(fwd, Vector3.up), wQ * (1f - Mathf.Clamp01(armW[n])));
                hnd.localScale = Vector3.one * (1.07f * S);
            }
        }
        private Vector3 NeckBase
        {
            get { return GodzillaJoint("neck0"); }
        }
        /// <summary>
        /// Picks a head target: a drooping point when limp, headAim when headBusy, and otherwise an
        /// idle point with drift and gait sway. The target is capped at 2.7*S from the neck base
        /// and kept above ground. A spring moves headPos toward it, headDir is aimed and limited,
        /// and the head is pushed out of the body along bAxis. The neck tube, jaw, eyes and surface
        /// heat are then updated.
        /// </summary>
        private void UpdateHead(float dt, float t)
        {
            // While lyingFire is set, the head keeps aiming even though the body is limp.
            bool limp = Limp && !lyingFire;
            Vector3 neck = NeckBase;
            Vector3 toward = focus - neck;
            toward.y = 0f;
            // Turns halfway toward focus only when focus is more than 2 units away horizontally,
            // since a squared length of 4 is the threshold.
            Vector3 face = toward.sqrMagnitude > 4f
                ? Vector3.Slerp(fwd, toward.normalized, 0.5f) : fwd;
            Vector3 tgt;
            if (limp)
            {
                tgt = neck + fwd * (1.7f * S) - Vector3.up * (1.3f * S);
            }
            else if (headBusy)
            {
                tgt = headAim;
            }
            else
            {
                tgt = neck + Vector3.up * ((GzHeadUp * wB + 0.3f * wQ) * S)
                      + face * ((GzHeadFwd * wB + 1.9f * wQ) * S)
                      + new Vector3(Mathf.Sin(t * 0.6f), Mathf.Sin(t * 0.8f) * 0.4f, Mathf.Cos(t * 0.5f))
                      * (0.25f * S)
                      + right * (Mathf.Sin(t * 3.2f) * 0.35f * S * Mathf.Clamp01(bodySpeed / (4f * S)));
                headLook = focus;
            }
            Vector3 stretch = tgt - neck;
            float dist = stretch.magnitude;
            // Caps the reach; with S = 1, a target 4 units out is pulled in to 2.7.
            if (dist > 2.7f * S)
            {
                tgt = neck + stretch * (2.7f * S / dist);
            }
            if (tgt.y < groundY + 0.6f * S)
            {
                tgt.y = groundY + 0.6f * S;
            }
            if (!headSet)
            {
                headSet = true;
                headPos = tgt;
                headDir = fwd;
                headVel = Vector3.zero;
            }
            float sdt = Mathf.Min(dt, 0.033f);
            // Busy aiming uses stiffness 120 and damping 17, so the head locks on quickly; limp
            // and idle use softer springs.
            float stiff = limp ? 24f : (headBusy ? 120f : 26f);
            float damp = limp ? 5f : (headBusy ? 17f : 6f);
            headVel += ((tgt - headPos) * stiff - headVel * damp) * sdt;
            headPos += headVel * sdt;
            Neck.Keep(ref headPos, ref headVel, neck, bAxis, 1.55f * S, 2.35f * S, 39f);
            // Floors the head at 0.55*S above ground and clears downward velocity, so it rests
            // without bouncing.
            if (headPos.y < groundY + 0.55f * S)
            {
                headPos.y = groundY + 0.55f * S;
                if (headVel.y < 0f)
                {
                    headVel.y = 0f;
                }
            }
            Vector3 look = headLook - headPos;
            // When limp, or when the look target is within 0.2 units, the head looks along its own
            // neck direction nudged forward.
            if (limp || look.sqrMagnitude < 0.04f)
            {
                look = headPos - neck + fwd * 0.5f;
            }
            Vector3 baseDir = (headPos - neck).normalized;
            if (look.sqrMagnitude > 1e-6f)
            {
                headDir = Vector3.Slerp(headDir,
                    Neck.Aim(look, baseDir, 52f), 1f - Mathf.Exp(-9f * dt)).normalized;
            }
            // headDir is passed through Neck.Aim twice, first against the neck direction with 52,
            // then against bAxis with 72.
            headDir = Neck.Aim(Neck.Aim(headDir, baseDir, 52f), bAxis, 72f);
            jaw = Mathf.Lerp(jaw, Mathf.Clamp01(jawWant), 1f - Mathf.Exp(-12f * dt));
            // The up vector is headDir crossed with bRight, switching to dorsal when that cross
            // product is near zero.
            Quaternion lw = Quaternion.LookRotation(headDir,
                Vector3.Cross(headDir, bRight).sqrMagnitude > 1e-3f
                    ? Vector3.Cross(headDir, bRight) : dorsal);
            Quaternion maw = lw * Quaternion.Euler(JawDegrees, 0f, 0f);
            // bAxis is expressed in the head and jaw frames, and the smaller HullSupport of the
            // two sets worldTop. pierce is how far headPos along bAxis from hips falls short of
            // worldTop. A positive pierce pushes the head out and removes velocity pointing back
            // into the body.
            Vector3 skyL = Quaternion.Inverse(lw) * bAxis;
            Vector3 skyM = Quaternion.Inverse(maw) * bAxis;
            float headSk = Mathf.Min(HullSupport(headHull, skyL), HullSupport(jawHull, skyM));
            float worldTop = (6.801607f - headSk) * S;
            float pierce = worldTop - Vector3.Dot(headPos - hips, bAxis);
            if (pierce > 0f)
            {
                headPos += bAxis * pierce;
                headVel -= bAxis * Mathf.Min(0f, Vector3.Dot(headVel, bAxis));
            }
            Vector3 span = headPos - neck;
            // Two Bezier control points at 32% and 69% of the span are lifted along dorsal. Seven
            // samples at e = 0, 1/6, …, 1 taper the radius from S to 0.68*S.
            Vector3 nb0 = neck + span * 0.32f + dorsal * (0.08f * S);
            Vector3 nb1 = neck + span * 0.69f + dorsal * (0.06f * S);
            for (int q = 0; q < 7; q++)
            {
                float e = q / 6f;
                neckPts[q] = Hydra.Bez(neck, nb0, nb1, headPos, e);
                neckRad[q] = Mathf.Lerp(1f, 0.68f, e) * S;
            }
            neckTube.Set(neckPts, neckRad, dorsal, 0f);
            headT.position = headPos;
            headT.rotation = lw;
            headT.localScale = Vector3.one * (1.15f * S);
            jawT.localRotation = Quaternion.Euler(jaw * 40f, 0f, 0f);
            // Moves with both scaled and unscaled time, so the glow still changes when
            // Time.timeScale is zero.
            eyeGlow = Mathf.MoveTowards(eyeGlow, eyeWant,
                dt * 3f + Time.unscaledDeltaTime * 0.6f);
            Color eyeC = Color.Lerp(BePal.Eye, BePal.RayCore, eyeGlow);
            mpb.SetColor(Mats.ColorId, eyeC);
            for (int q = 0; q < 2; q++)
            {
                eyeR[q].SetPropertyBlock(mpb);
                eyeT[q].localScale = new Vector3(1f,
                    Mathf.Lerp(1f, 0.5f, eyeNarrow) * (1f + 0.5f * eyeGlow), 1f + 0.3f * eyeGlow);
                // Pupils show only while eyeGlow is below 0.5; the enabled check avoids setting
                // the same value every frame.
                bool watchful = eyeGlow < 0.5f;
                if (pupilR[q].enabled != watchful)
                {
                    pupilR[q].enabled = watchful;
                }
            }
            godzilla.SetSurfaceHeat(heat * (0.92f + 0.08f * Mathf.Sin(t * 12f)));
        }
        private Vector3 Mouth()
        {
            // A point 1.75*S ahead of the head along headDir.
            return headPos + headDir * (1.75f * S);
        }
        private Vector3 EyePoint(int side)
        {
            return godzilla.Bone(sides[side] + "Eye").position;
        }
        /// <summary>
        /// Builds the tail as a chain from a root behind the hips. Each point follows the previous
        /// segment's direction, biased toward a rest direction and a travelling side wave, and
        /// segments grow by TailSegK. Points are kept above ground by their radius. On the first
        /// frame the chain is laid straight along the rest direction.
        /// </summary>
        private void UpdateTail(float t)
        {
            float stretch = GzTailSeg * S * tailStretchS;
            // swing goes from 0 at rest to 1 at bodySpeed 6*S and scales the wave's speed and
            // width.
            float swing = Mathf.Clamp01(bodySpeed / (6f * S));
            Vector3 root = hips - bAxis * (0.6f * S) - dorsal * (0.1f * S);
            Vector3 trintw = (-fwd + Vector3.down * (0.35f * wB + 0.05f) + Vector3.up * tailLiftS
                             - right * (swayNow * 0.22f)).normalized;
            if (!tailSet)
            {
                tailSet = true;
                for (int q = 0; q < TlN; q++)
                {
                    tailPts[q] = root + trintw * (stretch * q);
                }
            }
            tailPts[0] = root;
            for (int q = 1; q < TlN; q++)
            {
                // f runs from 0 at the root to 1 at q = 13.
                float f = q / 13f;
                Vector3 d = tailPts[q] - tailPts[q - 1];
                d = d.sqrMagnitude > 1e-8f ? d.normalized : trintw;
                // The phase shifts by f*4 along the tail so the wave travels toward the tip. The
                // bias weight drops from 0.26 toward 0.12 down the tail and rises with
                // |tailLiftS|.
                d += (trintw + right * (Mathf.Sin(t * (1.3f + 3.2f * swing) - f * 4f)
                     * (0.35f + 1.1f * swing))) * (0.26f - 0.14f * f + 0.5f * Mathf.Abs(tailLiftS));
                // When stretched past 1.05, each segment is also pushed horizontally away from the
                // hips.
                if (tailStretchS > 1.05f)
                {
                    Vector3 away = tailPts[q - 1] - hips;
                    away.y = 0f;
                    if (away.sqrMagnitude > 1e-4f)
                    {
                        d += away.normalized * 0.4f;
                    }
                }
                Vector3 tip = tailPts[q - 1] + d.normalized * (stretch * TailSegK(q));
                // Radius tapers from 1.25*S to 0.38*S and also sets the ground clearance of each
                // point.
                float rad = Mathf.Lerp(1.25f, 0.38f, f) * S;
                if (tip.y < groundY + rad)
                {
                    tip.y = groundY + rad;
                }
                tailPts[q] = tip;
                tailRad[q] = rad;
            }
            // Set here because the loop starts at q = 1.
            tailRad[0] = 1.25f * S;
            tailTube.Set(tailPts, tailRad, dorsal, 0f);
            TailAfter();
            Vector3 clubPos = tailPts[13];
            Vector3 clubFwd = clubPos - tailPts[12];
            // The club sits 0.3*S past the last point along the final segment, or behind the body
            // along -fwd if that segment has zero length.
            clubT.position = clubPos + (clubFwd.sqrMagnitude > 1e-6f
                ? clubFwd.normalized : -fwd) * (0.3f * S);
            if (clubFwd.sqrMagnitude > 1e-6f)
            {
                // The club's up is the tail's end direction, and its forward is that direction
                // crossed with right.
                clubT.rotation = Quaternion.LookRotation(
                    Vector3.Cross(clubFwd.normalized, right).normalized, clubFwd.normalized);
            }
            clubT.localScale = Vector3.one * (0.9f * S);
        }
        /// <summary>
        /// Places 12 quills. Indices 0–3 sit on tail points 9, 7, 5 and 3, and 4–11 run along the
        /// back at distances 0.1 to 3.6 along bAxis. spNow moves toward spWant with scaled and
        /// unscaled time. That level sets lean, height, width, colour and the halo, and quillFlat
        /// damps how much it raises and tilts each quill.
        /// </summary>
        private void UpdateQuills(float dt)
        {
            for (int q = 0; q < 12; q++)
            {
                spNow[q] = Mathf.MoveTowards(spNow[q], spWant[q],
                    dt * 7f + Time.unscaledDeltaTime * 0.5f);
                Vector3 baseP;
                Vector3 upw, outw;
                if (q < 4)
                {
                    // seg is 9, 7, 5 or 3. Direction comes from the neighbouring points, and up is
                    // world up with that direction removed, falling back to dorsal.
                    int seg = 9 - q * 2;
                    Vector3 d = tailPts[seg - 1] - tailPts[seg + 1];
                    d = d.sqrMagnitude > 1e-6f ? d.normalized : fwd;
                    upw = Vector3.up - d * Vector3.Dot(Vector3.up, d);
                    upw = upw.sqrMagnitude > 1e-4f ? upw.normalized : dorsal;
                    baseP = tailPts[seg] + upw * (tailRad[seg] * 0.85f);
                    outw = -d;
                }
                else
                {
                    // Evenly spaced: q = 4 gives 0.1 and q = 11 gives 3.6.
                    float ty = 0.1f + (q - 4f) / 7f * 3.5f;
                    baseP = hips + bAxis * (ty * S) + dorsal * (TopAt(ty) * 0.92f * S);
                    upw = dorsal;
                    outw = -bAxis;
                }
                float k = spNow[q];
                float kf = k * (1f - quillFlat);
                Vector3 lean = Vector3.Slerp(upw, outw,
                    Mathf.Lerp(0.62f, 0.1f, kf) + 0.25f * quillFlat * k).normalized;
                // The sine peaks for the middle indices: q = 0 gives about 0.87, and q = 5 or 6
                // gives about 1.69, before the k and SpineLen factors.
                float hgt = (0.75f + 0.95f * Mathf.Sin(Mathf.PI * (q + 0.5f) / 12f))
                    * Mathf.Lerp(0.6f, 1.35f, Mathf.Lerp(k, 0.45f * k, quillFlat))
                    * S * SpineLen(q);
                bool open = SpineShown(q);
                if (spineR[q].enabled != open)
                {
                    spineR[q].enabled = open;
                }
                // Hidden quills drop to k = 0 and unlit ones to at most 0.15. lean and hgt are
                // already computed, so only width, colour and halo see the reduced value.
                if (!open)
                {
                    k = 0f;
                }
                if (!SpineLit(q))
                {
                    k = Mathf.Min(k, 0.15f);
                }
                Vector3 sideAx = Vector3.Cross(lean, bRight);
                sideAx = sideAx.sqrMagnitude > 1e-6f ? sideAx.normalized : fwd;
                spineT[q].position = baseP - lean * (0.12f * S);
                spineT[q].rotation = Quaternion.LookRotation(sideAx, lean);
                spineT[q].localScale = new Vector3(S * (1f + 0.3f * k), hgt, S * (1f + 0.3f * k));
                spineTip[q] = baseP + lean * hgt;
                mpb.SetColor(Mats.ColorId, Color.Lerp(BePal.Quill, Color.Lerp(BePal.RayCore, SpWhite, spiralHue), k));
                spineR[q].SetPropertyBlock(mpb);
                // The halo shows only above k = 0.03, with alpha forced to 1 so its brightness
                // comes from the colour channels.
                bool ringOn = k > 0.03f;
                if (haloR[q].enabled != ringOn)
                {
                    haloR[q].enabled = ringOn;
                }
                if (ringOn)
                {
                    Color sc = SpineColor * (0.55f * k * (0.85f + 0.15f * Mathf.Sin(Time.time * 23f + q)));
                    sc.a = 1f;
                    mpb.SetColor(Mats.ColorId, sc);
                    haloR[q].SetPropertyBlock(mpb);
                }
            }
        }
        /// <summary>
        /// Requires Fighting, no busy, seized, falling or downT state, and rayCharge above 0.75.
        /// Among foes with a clash-ready hydra, room per Titans.ClashRoom, and both sides free, it
        /// picks the nearest by squared GroundPos distance. It starts BeamClash on that foe and
        /// returns true, or returns false if none qualify.
        /// </summary>
        private bool TryChargeClash()
        {
            if (!Fighting || busy || seized || falling || downT > 0f || rayCharge <= 0.75f)
            {
                return false;
            }
            UnitRef hit = null;
            float hitD = float.PositiveInfinity;
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef f = foes[i];
                if (f == null || f.unit == null || f.Dead || f.hydra == null
                    || !f.hydra.ChargeClashReady
                    || !Titans.ClashRoom(f.hydra.GroundPos, pos, 0f)
                    || !Combat.Free(f) || !Combat.Free(u))
                {
                    continue;
                }
                float d = (f.hydra.GroundPos - pos).sqrMagnitude;
                if (d < hitD)
                {
                    hitD = d;
                    hit = f;
                }
            }
            if (hit == null)
            {
                return false;
            }
            StartCoroutine(Run(BeamClash(hit)));
            return true;
        }
        /// <summary>
        /// Fires at most once every 8 unscaled seconds; strength is power*0.3, capped at 0.55.
        /// </summary>
        private void BeImpact(Vector3 at, Element element, float power, bool force = false)
        {
            if (Time.unscaledTime < nextBeImpact)
            {
                return;
            }
            nextBeImpact = Time.unscaledTime + 8f;
            ScreenFx.Impact(at, element, Mathf.Min(0.55f, power * 0.3f), false,
                BePal.Ray, 0.25f);
        }
        /// <summary>
        /// Needs a live, free target and both arms and the legs ready. Then it asks bio, sgod and
        /// dest in that order for WrestleReady and returns false if all three are null.
        /// </summary>
        private bool CanGrapple(UnitRef t)
        {
            if (t == null || t.unit == null || t.Dead || !Combat.Free(t)
                || !ArmReady(0) || !ArmReady(1) || !LegsReady)
            {
                return false;
            }
            if (t.bio != null)
            {
                return t.bio.WrestleReady;
            }
            if (t.sgod != null)
            {
                return t.sgod.WrestleReady;
            }
            return t.dest != null && t.dest.WrestleReady;
        }
        /// <summary>
        /// Uses the same state gate as TryChargeClash and the CanGrapple test, stamps
        /// lastGrappleClash with the current time, and starts GrappleClash.
        /// </summary>
        internal bool ProvokedBy(UnitRef t)
        {
            if (!Fighting || busy || seized || falling || downT > 0f || !CanGrapple(t))
            {
                return false;
            }
            lastGrappleClash = Time.time;
            StartCoroutine(Run(GrappleClash(t)));
            return true;
        }
        /// <summary>
        /// Checks bio, then dest, then sgod for Wrestled; a null or dead target counts as not held.
        /// </summary>
        private bool GrappleHeld(UnitRef t)
        {
            if (t == null || t.unit == null || t.Dead)
            {
                return false;
            }
            if (t.bio != null)
            {
                return t.bio.Wrestled;
            }
            if (t.dest != null)
            {
                return t.dest.Wrestled;
            }
            return t.sgod != null && t.sgod.Wrestled;
        }
        /// <summary>
        /// Calls WrestleEnd on only the first non-null of bio, sgod and dest.
        /// </summary>
        private void GrappleLetGo(UnitRef t)
        {
            if (t == null || t.unit == null)
            {
                return;
            }
            if (t.bio != null)
            {
                t.bio.WrestleEnd();
                return;
            }
            if (t.sgod != null)
            {
                t.sgod.WrestleEnd();
                return;
            }
            if (t.dest != null)
            {
                t.dest.WrestleEnd();
            }
        }
        /// <summary>
        /// Poses the body for a hold. LockPose runs at the target's aim point, and shake jitters
        /// the grip point and a value passed to LockPose. pitchAdd leans the torso forward by 10
        /// degrees, the head and jaw lock toward the target, and chest and grip point go to the
        /// target's WrestlePose. The sgod target gets a grip point 1.5*S farther along line.
        /// </summary>
        private void GrappleLock(UnitRef t, Vector3 line, float shake)
        {
            Vector3 p = Aim(t);
            Vector3 gz = chest + line * (2.8f * S) + Vector3.up * (0.4f * S);
            LockPose(p, true, gz + Vector3.up * (shake * 0.2f * S), 0.6f, -shake * 3f);
            // Feeds UpdatePose's pitch target: -10 plus 1.5 per unit of shake.
            pitchAdd = -10f + shake * 1.5f;
            headBusy = true;
            headAim = NeckBase + line * (2.2f * S) + Vector3.up * (0.5f * S);
            headLook = Aim(t) + Vector3.up * (2f * S);
            jawWant = 0.55f + 0.35f * Mathf.Abs(shake);
            eyeNarrow = 1f;
            if (t.bio != null)
            {
                t.bio.WrestlePose(chest, gz, shake);
                return;
            }
            if (t.sgod != null)
            {
                t.sgod.WrestlePose(chest, gz + line * (1.5f * S), shake);
                return;
            }
            if (t.dest != null)
            {
                t.dest.WrestlePose(chest, gz, shake);
            }
        }
        /// <summary>
        /// Moves only horizontally and ignores near-zero steps. The move happens only if CanStand
        /// passes at a probe 2*S beyond the new point; pos.y is kept.
        /// </summary>
        private void GrappleStep(Vector3 d)
        {
            d.y = 0f;
            if (d.sqrMagnitude < 1e-10f)
            {
                return;
            }
            Vector3 go = pos + d;
            if (CanStand(go + d.normalized * (2f * S)))
            {
                pos = new Vector3(go.x, pos.y, go.z);
            }
        }
    }
}
