/*
 * Turns per-frame pose wishes into a posed skeleton for this giant and runs its cutscene holds and
 * melee move coroutines. Arms and head are driven by springs. Each arm's wrist blends a gait-swung
 * ready pose with armAim, weighted by armW. The head smooths a look point and splits yaw and pitch
 * between local[2] and local[3]. Feet are stepped from gaitPhase. The tail is a ten-point Verlet
 * chain whose result is written back into joint and world, the shared arrays that WriteBones
 * copies onto the bone transforms. Cinema and move code mostly set those wish fields (armAim,
 * armW, headLook, jawWant, footW, lift) rather than posing bones directly.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Gigan : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        // ===================================================================
        // SHOULDER POSE.  Not rotations: positions.  The wrist rides a spring
        // in chest space, blending the gait swing with whatever the current
        // move aims the arm at.
        // ===================================================================
        private void PoseArm(int side, float dt, float runK, Quaternion yawQ)
        {
            // Bone index for this arm is 8 for side 0 and ArmR otherwise; mir is -1 for side 0 and
            // +1 for side 1, so every lateral offset below is mirrored between the arms.
            int b = side == 0 ? 8 : ArmR;
            float mir = side == 0 ? -1f : 1f;
            Quaternion chest = world[1];
            // The shoulder sits at the chest joint plus the rest-pose offset from bone 1's head to
            // this arm bone's head, turned by the chest's current world rotation and scaled by S.
            Vector3 shoulder = joint[1] + chest * ((restHead[b] - restHead[1]) * S);

            // ---- is anything playing on this arm? ---------------------------
            armWS[side].To(Mathf.Clamp01(armW[side]), 7f + 6f * armSnap[side], 0.8f, dt);
            bladeRollS[side].To(bladeRoll[side], 6f, 0.7f, dt);

            // ---- the locomotion wish: the strike-ready pose, swung with the
            // gait and carried higher the harder he runs.
            float arm = Mathf.Clamp01(armWS[side].x);
            // Both arms use mir * sin(gaitPhase), so they swing in opposite directions. For
            // example, with gaitAmp 1, runK 1 and S 1 the peak forward or back swing is 0.75 * 1.4
            // = 1.05.
            float swing = mir * Mathf.Sin(gaitPhase) * (0.75f * S) * gaitAmp * (0.6f + 0.8f * runK);
            // The ready pose is GiReady in the yaw frame, mirrored on x. Height adds a breathing
            // sine, phase-shifted by side, plus up to 0.25*S when running.
            Vector3 runWish = yawQ * new Vector3(mir * GiReady.x * S, 0f, GiReady.z * S + swing)
                + Vector3.up * (GiReady.y * S + 0.12f * Mathf.Sin(breath + side) * S + 0.25f * S * runK)
                + bladeLag.x;        // what the swing just did to this blade

            // ---- place the wrist ---------------------------------------------
            Vector3 want = Vector3.Lerp(shoulder + runWish, armAim[side], arm);
            KeepOut(ref want, 0.7f);
            // The spring state is stored as a chest-local offset from joint[1], so body motion and
            // chest rotation carry the wrist along instead of leaving it to lag in world space.
            Vector3 cand = Quaternion.Inverse(chest) * (want - joint[1]);
            // The first call seeds the spring on its target with zero velocity, so the wrist does
            // not fly in from an uninitialised position.
            if (!armSet[side])
            {
                armS[side].x = cand;
                armS[side].v = Vector3.zero;
                armSet[side] = true;
            }
            // Strike reaction: armSnap stiffens the shoulder spring for a
            // snap-out and decays back to zero.
            armS[side].To(cand, 5.5f + 9f * armSnap[side], 0.62f, dt);
            // armSnap decays at 1.5 per second, so a full snap of 1 is gone in about 0.67 s.
            armSnap[side] = Mathf.MoveTowards(armSnap[side], 0f, dt * 1.5f);

            // The chest-local spring position is turned back into world space with this frame's
            // chest rotation.
            Vector3 wrist = joint[1] + chest * armS[side].x;
            KeepOut(ref wrist, 0.5f);

            // The blade points outward, slightly down and back from the wrist;
            // roll turns it about that line.
            Vector3 bladeAxis = yawQ * new Vector3(mir * 0.8f, -0.2f, -1f);
            ArmReach(b, wrist, bladeAxis, bladeRollS[side].x);
        }

        // ===================================================================
        // HEAD.  The visor tracks the target unless a move is steering the
        // look point; while a move is playing the neck is quicker.
        // ===================================================================
        private void AimHead(float dt)
        {
            // The eye point is the chest joint plus the rest offset restOff[2], rotated by the
            // chest and scaled by S.
            Vector3 eye = joint[1] + world[1] * (restOff[2] * S);
            // headLook is used when a move is steering the head or when there is no live target
            // unit; otherwise the look point is the target's aim point.
            Vector3 tgt = headBusy || target == null || (Object)target.unit == null ? headLook : Behemoth.Aim(target);
            // A zero vector means "unset" here: the look falls back to 20 units ahead. The same
            // test on the next line seeds the smoothed point so it does not sweep in from the
            // origin.
            if (tgt == Vector3.zero) tgt = eye + fwd * 20f;
            if (headLookNow == Vector3.zero) headLookNow = tgt;
            // The look point is chased twice as fast (rate 12 against 6) while a move is steering
            // the head.
            headLookNow = Vector3.Lerp(headLookNow, tgt, Damp(headBusy ? 12f : 6f, dt));

            // The look point is expressed in chest space, so yaw and pitch are measured relative
            // to the chest, not the world.
            Vector3 rel = Quaternion.Inverse(world[1]) * (headLookNow - eye);
            // The Neck helpers get the limits 72 for yaw and 46 for pitch, plus the current spring
            // yaw and the negated headPitchMin.
            float wantYaw = FennoVio.Neck.Yaw(rel, headYawS.x, 72f);
            float wantPitch = FennoVio.Neck.Pitch(rel, -headPitchMin, 46f);
            float ny = headBusy ? 4.5f : 3f;
            headYawS.To(wantYaw, ny, 0.85f, dt);
            headPitchS.To(wantPitch, ny, 0.85f, dt);
            // Spring velocities are capped at ±420 while busy and ±220 otherwise, so a sudden far
            // target cannot whip the head round.
            float vMax = headBusy ? 420f : 220f;
            headYawS.v = Mathf.Clamp(headYawS.v, -vMax, vMax);
            headPitchS.v = Mathf.Clamp(headPitchS.v, -vMax, vMax);

            // A full roar (roarS.x = 1) adds -30 of pitch.
            float roar = -30f * roarS.x;      // the thing everybody remembers
            // This caps pitch plus roar at -58 when the pitch is already negative. For example,
            // pitch -40 limits the roar to -18; with pitch 0 or above, the full -30 passes.
            roar = Mathf.Max(roar, -58f - Mathf.Min(0f, headPitchS.x));
            // The head's own yaw cap, after the springs.
            headYawS.x = Mathf.Clamp(headYawS.x, -78f, 78f);
            // The neck (local[2]) and head (local[3]) share the motion: pitch 0.4/0.6, roar
            // 0.6/0.4, yaw 0.45/0.55, tilt 0.4/0.6. Only the neck gets headLag; the head gets the
            // full bob and the laugh jitter.
            local[2] = Quaternion.Euler(headPitchS.x * 0.4f + roar * 0.6f + headBob.x * 0.5f + headLag.x.x,
                                        headYawS.x * 0.45f + headLag.x.y,
                                        tiltS.x * 0.4f);
            // The laugh term is an absolute sine at 20 rad/s, scaled by laughS.x, and bobs the
            // head by up to 8 degrees.
            local[3] = Quaternion.Euler(headPitchS.x * 0.6f + roar * 0.4f + headBob.x - 8f * laughS.x * Mathf.Abs(Mathf.Sin(Time.time * 20f)),
                                        headYawS.x * 0.55f,
                                        tiltS.x * 0.6f);
        }

        // ===================================================================
        // WRITE.  Every bone gets its pose; the saw skin shares the bind while
        // it is out or being assembled.
        // ===================================================================
        private void WriteBones()
        {
            // The saw skin's transforms copy the main bones only while sawSkin exists and the saw
            // is out or being assembled.
            bool sawBind = sawSkin != null && (sawOut || assembling);
            for (int i = 0; i < BoneN; i++)
            {
                // world[i] holds the bone's frame; restRot[i] is applied on the right to give the
                // transform's final rotation.
                Quaternion rot = world[i] * restRot[i];
                // Scale is uniform S*boneK[i], with y also multiplied by stretch[i], so a bone
                // stretches along its y axis.
                Vector3 sc = new Vector3(S * boneK[i], S * boneK[i] * stretch[i], S * boneK[i]);
                Transform t = boneT[i];
                t.position = joint[i]; t.rotation = rot; t.localScale = sc;
                if (sawBind)
                {
                    Transform s = sawT[i];
                    s.position = joint[i]; s.rotation = rot; s.localScale = sc;
                }
            }
        }

        // ===================================================================
        // FEET.  Two planted feet stepped in time with the gait phase.  Off the
        // ground they hang under the hips; a leg a move is driving is left to it.
        // ===================================================================
        private void ResetFeet()
        {
            // Clearing set makes the next StepFeet re-seed each foot at its rest spot; stepT -1
            // marks a foot that is not mid-step.
            for (int i = 0; i < 2; i++)
            {
                feet[i].set = false;
                feet[i].stepT = -1f;
                feet[i].still = 0f;
            }
            gaitAmp = 0f;
        }

        private void StepFeet(float dt, float runK, Quaternion yawQ, Vector3 rootP)
        {
            // Airborne is judged only from lift, above 1.2*S.
            bool airborne = lift > 1.2f * S;
            float speed = bodySpeed;
            float stride = Mathf.Lerp(3.4f, 5.8f, runK) * S;
            bool moving = speed > 0.6f * S;
            // Phase advances 2π for every two strides of travel. For example, with speed equal to
            // stride per second, it advances π rad/s, which is a 2 s gait cycle.
            if (moving) gaitPhase += speed * dt / (2f * stride) * Mathf.PI * 2f;
            gaitPhase = Mathf.Repeat(gaitPhase, Mathf.PI * 2f);
            // gaitAmp eases toward speed/(2.5*S), clamped to 0..1, rising at 3 per second and
            // falling to 0 at 4 per second when stopped or airborne.
            gaitAmp = Mathf.MoveTowards(gaitAmp, moving && !airborne ? Mathf.Clamp01(speed / (2.5f * S)) : 0f, dt * (moving && !airborne ? 3f : 4f));
            // cycle is the time for one full gait cycle (two strides); the 0.1 floor prevents
            // dividing by zero, and 1 is used when standing.
            float cycle = moving ? 2f * stride / Mathf.Max(0.1f, speed) : 1f;
            // swingFrac is the share of the cycle a foot spends in the air: 0.42 at a walk, 0.5 at
            // a full run.
            float swingFrac = Mathf.Lerp(0.42f, 0.5f, runK);
            for (int g = 0; g < 2; g++)
            {
                Limb foot = feet[g];
                float mir = g == 0 ? -1f : 1f;
                // Home is ±1.45*S to the side. Foot 0 is 0.45*S forward and foot 1 is 0.45*S back,
                // a stagger that shrinks to nothing as gaitAmp reaches 1.
                Vector3 home = new Vector3(mir * 1.45f * S, 0f, (g == 0 ? 0.45f : -0.45f) * S * (1f - gaitAmp));
                Vector3 rest = OnGround(rootP + yawQ * home);
                // On first use, or after ResetFeet, the foot is placed at rest with no step
                // pending.
                if (!foot.set)
                {
                    foot.cur = rest;
                    foot.from = rest;
                    foot.to = rest;
                    foot.set = true;
                    foot.stepT = -1f;
                }
                if (airborne)
                {
                    // In the air any step is cancelled and the foot hangs under the body, lowered
                    // by the ankle height, chased at rate 14.
                    foot.stepT = -1f;
                    Vector3 hang = joint[0] + bodyQ * new Vector3(mir * 1.2f * S, -4.2f * S, -0.6f * S);
                    foot.cur = Vector3.Lerp(foot.cur, hang - Vector3.up * (GiAnkle * S), Damp(14f, dt));
                }
                else if (footW[g] > 0.05f)
                {
                    // A move drives this leg when footW exceeds 0.05: the step is cancelled and
                    // the still timer reset, but foot.cur is left to the move.
                    foot.stepT = -1f;
                    foot.still = 0f;
                }
                else if (foot.stepT >= 0f)
                {
                    // Progress is normalised by the step duration, floored at 0.12 s.
                    foot.stepT += dt / Mathf.Max(0.12f, foot.dur);
                    float s = Mathf.Clamp01(foot.stepT);
                    // lead is how far ahead in time to predict the landing: the rest of this step,
                    // plus half the stance time when moving. The land spot is the home point
                    // pushed along vel by that time.
                    float lead = (1f - s) * foot.dur + (moving ? cycle * (1f - swingFrac) * 0.5f : 0f);
                    Vector3 land = OnGround(rootP + yawQ * home + vel * lead);
                    // The landing target is chased at rate 10 rather than snapped, so a change in
                    // velocity slides it smoothly.
                    foot.to = Vector3.Lerp(foot.to, land, Damp(10f, dt));
                    // The lift rises as a quarter sine over the first 40% of the step and falls as
                    // a quarter cosine over the remaining 60%. It peaks at s = 0.4 at (0.55 +
                    // 0.6*runK)*S, which is 1.15*S at a full run.
                    float rise = (s < 0.4f ? Mathf.Sin(s / 0.4f * Mathf.PI * 0.5f) : Mathf.Cos((s - 0.4f) / 0.6f * Mathf.PI * 0.5f)) * (0.55f + 0.6f * runK) * S;
                    // Smoothstep easing: the horizontal travel starts and ends with zero speed.
                    float ease = s * s * (3f - 2f * s);
                    foot.cur = Vector3.Lerp(foot.from, foot.to, ease) + Vector3.up * rise;
                    // On landing the foot snaps exactly to its target and Footfall fires once.
                    if (foot.stepT >= 1f)
                    {
                        foot.stepT = -1f;
                        foot.cur = foot.to;
                        foot.still = 0f;
                        Footfall(foot.cur, runK);
                    }
                }
                else
                {
                    // A planted foot counts time still and measures its flat distance from its
                    // rest spot.
                    foot.still += dt;
                    float off = Hydra.Flat(foot.cur, rest);
                    // A foot normally lifts only while the other one is planted, so the two never
                    // swing together.
                    bool otherDown = feet[1 - g].stepT < 0f;
                    if (moving)
                    {
                        // Foot 1's phase is offset by π, so the feet alternate.
                        float ph = Mathf.Repeat(gaitPhase - (g == 0 ? 0f : Mathf.PI), Mathf.PI * 2f);
                        // Because && binds tighter than ||, a foot lifts either within the first
                        // 0.6 rad of its swing window with the other foot down, or whenever it has
                        // drifted more than 1.4 strides, regardless. The duration shrinks by the
                        // phase already used: with ph 0.3 and a window of π, the step gets
                        // cycle*0.5*(1 - 0.3/π).
                        if ((ph < Mathf.PI * 2f * swingFrac && ph < 0.6f) && otherDown || off > stride * 1.4f)
                            Begin(foot, rest, cycle * swingFrac * (1f - ph / (Mathf.PI * 2f * swingFrac)));
                    }
                    else if (otherDown && foot.still > 0.25f)
                    {
                        if (off > 0.7f * S || off > 0.3f * S && foot.still > 0.9f) Begin(foot, rest, 0.34f);
                    }
                }
            }
        }

        /// <summary>
        /// Starts a step from wherever the foot is now; the duration is clamped to 0.18..0.6 s,
        /// whatever the caller computed.
        /// </summary>
        private void Begin(Limb L, Vector3 to, float dur)
        {
            L.stepT = 0f;
            L.from = L.cur;
            L.to = to;
            L.still = 0f;
            L.dur = Mathf.Clamp(dur, 0.18f, 0.6f);
        }

        // FOOTFALL.  Each landing sinks the hips and kicks up dust; at a run it
        // may crack the ground and shakes the screen.
        private void Footfall(Vector3 at, float runK)
        {
            // Each landing subtracts from sagVel, from 0.5*S at a walk to 1.4*S at a full run.
            sagVel -= (0.5f + 0.9f * runK) * S;
            Fx3D.DustPuff(at + Vector3.up * 0.2f, (0.9f + 0.8f * runK) * S * Titans.Smoke + 0.2f);
            // Above runK 0.6, each footfall has a 35% chance to crack the ground.
            if (runK > 0.6f && Random.value < 0.35f) Fx.GroundCrack(at, Vector3.up, 1.4f * S, false, false, false);
            if (runK > 0.3f) ScreenFx.Shake(0.08f + 0.15f * runK, 0.08f);
        }

        // ===================================================================
        // TAIL.  Position Verlet, ten points, pulled toward the animated pose,
        // kept at segment length and above the ground, pushed clear of giants,
        // and swatting small units when it moves fast.
        // ===================================================================
        private float TailRad(int i)
        {
            // The radius tapers linearly from 1*S at point 0 to 0.3*S at point 9.
            return Mathf.Lerp(1f, 0.3f, i / 9f) * S;
        }

        private void SimTail(float dt)
        {
            // FK targets come from the nine tail bones starting at Tail0. The tenth point sits
            // past bone 26, along its rest axis, at GiTailTip*S.
            for (int i = 0; i < 9; i++)
            {
                tailFk[i] = joint[Tail0 + i];
                tailFkRot[i] = world[Tail0 + i];
            }
            tailFk[9] = joint[26] + world[26] * (restAxis[26] * (GiTailTip * S));
            // The chain is re-seeded on first use or when the root has jumped more than 10*S
            // (squared distance above 100*S²) from the simulated root, so a teleport does not
            // stretch the tail.
            if (!tailSet || (tailP[0] - tailFk[0]).sqrMagnitude > 100f * S * S)
            {
                for (int i = 0; i <= 9; i++)
                {
                    tailP[i] = tailFk[i];
                    tailPrev[i] = tailFk[i];
                    tailGround[i] = groundY;
                }
                tailSet = true;
            }
            tailRayT -= dt;
            // Ground heights are refreshed every 0.07 s. Each ray starts 4*S above the point with
            // a length argument of 12*S, and groundY is used on a miss.
            if (tailRayT <= 0f)
            {
                tailRayT = 0.07f;
                for (int i = 1; i <= 9; i++)
                {
                    Vector3 hit, normal;
                    tailGround[i] = KaijuTerrain.Floor(tailP[i] + Vector3.up * (4f * S), 12f * S, out hit, out normal) ? hit.y : groundY;
                }
            }
            // The root point is pinned to the animated pose every frame.
            tailP[0] = tailFk[0];
            // One substep per 1/60 s, clamped to 1..4. For example, dt 0.05 gives 3 substeps of
            // about 0.0167 s.
            int steps = Mathf.Clamp(Mathf.CeilToInt(dt * 60f), 1, 4);
            float h = dt / steps;
            float stiff = 1f + 3f * tailStiff;
            for (int s = 0; s < steps; s++)
            {
                for (int i = 1; i <= 9; i++)
                {
                    // The Verlet velocity is the last displacement with 3.5% damping per substep;
                    // gravity adds 20*S*h².
                    Vector3 v = (tailP[i] - tailPrev[i]) * 0.965f;
                    tailPrev[i] = tailP[i];
                    tailP[i] += v + Vector3.down * (20f * S * h * h);
                    // The pull toward the animated pose falls along the chain, from 0.222 at point
                    // 1 to 0.078 at point 9 per 1/60 s. It is scaled by stiff (1 + 3*tailStiff)
                    // and clamped to 1.
                    float pull = Mathf.Clamp01((0.24f - 0.018f * i) * stiff * h * 60f);
                    Vector3 goal = tailFk[i];
                    // While gripping, points 3 and beyond blend their goal toward tailGrip and
                    // their pull toward 0.6.
                    if (tailGripK > 0.001f && i >= 3)
                    {
                        goal = Vector3.Lerp(goal, tailGrip[i], tailGripK);
                        pull = Mathf.Lerp(pull, 0.6f, tailGripK);
                    }
                    tailP[i] = Vector3.Lerp(tailP[i], goal, pull);
                }
                // Two passes restore each segment to its animated length by moving only the child
                // point, root to tip, so the pinned root is never disturbed.
                for (int pass = 0; pass < 2; pass++)
                {
                    for (int i = 1; i <= 9; i++)
                    {
                        float len = (tailFk[i] - tailFk[i - 1]).magnitude;
                        Vector3 seg = tailP[i] - tailP[i - 1];
                        float cur = seg.magnitude;
                        if (cur > 0.0001f) tailP[i] = tailP[i - 1] + seg * (len / cur);
                    }
                }
                for (int i = 1; i <= 9; i++)
                {
                    // The floor is ground height plus the point's radius. A point pushed up keeps
                    // 75% of its horizontal motion, and prev.y is raised to at least the floor so
                    // no upward rebound is injected.
                    float floor = tailGround[i] + TailRad(i);
                    if (tailP[i].y < floor)
                    {
                        tailP[i].y = floor;
                        Vector3 prev = tailPrev[i];
                        tailPrev[i] = new Vector3(Mathf.Lerp(prev.x, tailP[i].x, 0.25f), Mathf.Max(prev.y, floor), Mathf.Lerp(prev.z, tailP[i].z, 0.25f));
                    }
                }
            }
            // Pushing the tail clear of other giants is skipped while the grip weight is 0.5 or
            // more.
            if (tailGripK < 0.5f)
            {
                List<UnitRef> units = Game.Units;
                for (int n = 0; n < units.Count; n++)
                {
                    UnitRef other = units[n];
                    // Skips empty entries, this unit itself, destroyed or dead units, and anything
                    // that is not a giant.
                    if (other == null || (object)other == (object)u || (Object)other.unit == null || other.Dead || !other.Giant) continue;
                    Vector3 aim = Behemoth.Aim(other);
                    // Broad phase: the other giant is ignored if it is more than 18*S flat from
                    // tail point 4.
                    if (Hydra.Flat(aim, tailP[4]) > 18f * S) continue;
                    float rad = Hydra.SizeOf(other) * 0.35f;
                    // Each giant is treated as a vertical capsule from its foot, raised by its
                    // radius, up to its aim height. Points 2..9 inside radius plus tail radius are
                    // pushed out to the surface.
                    Vector3 foot = Behemoth.Foot(other) + Vector3.up * rad;
                    for (int i = 2; i <= 9; i++)
                    {
                        Vector3 axis = new Vector3(foot.x, Mathf.Clamp(tailP[i].y, foot.y, aim.y), foot.z);
                        Vector3 off = tailP[i] - axis;
                        float min = rad + TailRad(i);
                        float d = off.magnitude;
                        if (d < min && d > 0.001f) tailP[i] = axis + off / d * min;
                    }
                }
            }
            // Each tail bone's rotation is its animated rotation turned by the rotation from the
            // animated segment direction to the simulated one, and its position becomes the
            // simulated point.
            for (int i = 0; i < 9; i++)
            {
                int bone = Tail0 + i;
                Vector3 fkDir = tailFk[i + 1] - tailFk[i];
                Vector3 simDir = tailP[i + 1] - tailP[i];
                world[bone] = Quaternion.FromToRotation(fkDir, simDir) * tailFkRot[i];
                joint[bone] = tailP[i];
            }
            tailHitT -= dt;
            // Tail swats are checked every 0.1 s only while fighting with foes present. Points
            // 3..9 moving faster than 6*S per second count, with speed taken from the last
            // substep's displacement over h.
            if (tailHitT <= 0f && Fighting && foes.Count > 0)
            {
                tailHitT = 0.1f;
                for (int i = 3; i <= 9; i++)
                {
                    Vector3 v = (tailP[i] - tailPrev[i]) / Mathf.Max(0.0001f, h);
                    float speed = v.magnitude;
                    if (speed < 6f * S) continue;
                    // SmallIn collects nearby units into tailHits around the point, with a radius
                    // of tail radius plus 0.6*S and a cap of 10.
                    SmallIn(tailP[i], TailRad(i) + 0.6f * S, tailHits, 10);
                    for (int k = 0; k < tailHits.Count; k++)
                        tailHits[k].Push((v / speed * Mathf.Min(speed * 0.7f, 22f) + Vector3.up * 4f) * Hydra.Weight(tailHits[k]));
                }
            }
        }

        // ===================================================================
        // CINEMA.  A held pose for cutscenes: snarl while waiting, roar on cue.
        // ===================================================================
        internal bool CinemaReady
        {
            // True only while fighting, not mid-move, not downed, not already held, not hidden,
            // and partGone[1] is false.
            get { return Fighting && !busy && downT <= 0f && !cineHeld && !hidden && !partGone[1]; }
        }

        internal Vector3 CinemaFace
        {
            get { return HeadPos + Vector3.up * (0.4f * S); }
        }

        /// <summary>
        /// Returns false when not fighting, downed, or when Combat.May refuses. Otherwise it
        /// interrupts any move, starts the hold coroutine through Run and binds the unit to
        /// Combat.Kind.Cinema.
        /// </summary>
        internal bool CinemaHold()
        {
            if (!Fighting || downT > 0f) return false;
            if (!Combat.May(u)) return false;
            if (busy) Interrupt();
            // The hold times out on unscaled time, so hitstop or slow motion does not shorten or
            // stretch it.
            cineAt = Time.unscaledTime;
            cineRoar = -1f;
            // Until CinemaPose supplies a look point, he faces a point 30*S straight ahead of the
            // body centre.
            cineLook = BodyCenter + fwd * (30f * S);
            StartCoroutine(Run(CinemaHeld()));
            Combat.Bind(u, Combat.Kind.Cinema);
            return true;
        }

        private IEnumerator CinemaHeld()
        {
            cineHeld = true;
            headBusy = true;
            // The hold ends on release, on leaving the fight, or after 1.5 s without CinemaPose or
            // CinemaRoar refreshing cineAt. CinemaTick is fed the scaled deltaTime.
            while (cineHeld && Fighting && Time.unscaledTime - cineAt < 1.5f)
            {
                CinemaTick(Time.deltaTime);
                yield return null;
            }
            // On exit the roar state and roarK are cleared so normal posing resumes.
            cineHeld = false;
            cineRoar = -1f;
            roarK = 0f;
        }

        internal void CinemaPose(Vector3 look, float snarl, bool roaring)
        {
            // Only while held: it refreshes the timeout and updates the look point and snarl
            // amount.
            if (!cineHeld) return;
            cineAt = Time.unscaledTime;
            cineLook = look;
            cineSnarl = snarl;
        }

        internal void CinemaRoar()
        {
            // The roar cue plays even when no hold is active; the pose change below happens only
            // during a hold.
            calls.Play(KaijuCue.GiganRoar, C, 2f, 1f);
            if (!cineHeld) return;
            cineAt = Time.unscaledTime;
            // Setting cineRoar to 0 switches CinemaTick from the snarl branch to the roar branch.
            cineRoar = 0f;
            Kick(-fwd + Vector3.up * 0.3f, 1f);
            Fx.Star(VisorPos, 5f * S, GiPal.CrimsonHot, 0.25f);
            Fx3D.Flash(VisorPos, GiPal.Crimson, 30f * S, 5f, 0.3f);
        }

        internal void CinemaRelease()
        {
            // The hold coroutine notices this at its next loop check and exits.
            cineHeld = false;
        }

        internal void CinemaBurst()
        {
            // One-shot burst at his feet and visor: a ground ring, sparks, a chance of glints on
            // each working blade, and a dust puff.
            Vector3 ground = OnGround(pos);
            Fx.Ring(ground + Vector3.up * 0.4f, Fx.Rot(Vector3.up, fwd), 1f * S, 14f * S, 0.4f, Pal.A(CinemaColor, 0.7f), true, false);
            Fx3D.Sparks(VisorPos, Vector3.up + Random.onUnitSphere * 0.5f, 5, 12f, GiPal.CrimsonHot, GiPal.Crimson, 0.05f);
            for (int i = 0; i < 2; i++)
            {
                if (WeaponOk(i) && Random.value < 0.5f) Fx.Star(BladeTip(i), 2f * S, Color.white, 0.1f);
            }
            Fx3D.DustPuff(ground + Random.insideUnitSphere * (5f * S) + Vector3.up * 0.3f, 2.4f * S * Titans.Smoke);
        }

        private void CinemaTick(float dt)
        {
            TurnTo(cineLook, 30f, dt);
            Vector3 dir = Flat(cineLook - pos);
            // A negative cineRoar means snarling: a low crouch, blades held low and forward, the
            // jaw open by snarl, and the tail swaying.
            if (cineRoar < 0f)
            {
                lean = 2f;
                crouch = 0.1f + 0.1f * cineSnarl;
                headTilt = 14f;
                jawWant = 0.06f + 0.2f * cineSnarl;
                headLook = cineLook + Vector3.up * (2f * S);
                visorK = 0.4f + 0.4f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 3f));
                for (int i = 0; i < 2; i++)
                {
                    // Blades sit low (3.6*S down), slightly forward, and 1.5*S out to each side of
                    // the shoulder.
                    armAim[i] = Shoulder(i) + (dir * 0.8f - Vector3.up * 3.6f + right * (i == 0 ? -1.5f : 1.5f)) * S;
                    armW[i] = 0.6f;
                    bladeRoll[i] = 20f * Mathf.Sin(Time.unscaledTime * 1.3f + i);
                }
                tailSwing = Mathf.Sin(Time.unscaledTime * 1.1f) * 16f;
                // This effects timer runs on unscaled delta and fires a glint every 0.2..0.4 s on
                // blade 1.
                cineFx -= Time.unscaledDeltaTime;
                if (cineFx <= 0f)
                {
                    cineFx = Random.Range(0.2f, 0.4f);
                    if (WeaponOk(1)) Fx.Star(BladeTip(1), 1.2f * S, Color.white, 0.08f);
                }
                return;
            }
            cineRoar += dt;
            // k ramps 0 to 1 over the first 0.25 s of the roar. It drives the sail and the lean
            // back from 2 to -16, and removes the head tilt.
            float k = Fx.SS(0f, 0.25f, cineRoar);
            roarK = k;
            sailWant = k;
            visorK = 1f;
            headTilt = 14f * (1f - k);
            jawWant = 1f;
            lean = Mathf.Lerp(2f, -16f, k);
            headLook = HeadPos + dir * (8f * S) + Vector3.up * (9f * S);
            for (int i = 0; i < 2; i++)
            {
                // In the roar the blades fling wide (4.4*S to each side), slightly up and forward,
                // at full arm weight.
                armAim[i] = Shoulder(i) + (right * (i == 0 ? -4.4f : 4.4f) + Vector3.up * 1.4f + dir * 1.2f) * S;
                armW[i] = 1f;
                bladeRoll[i] = 60f;
            }
            if (Random.value < 0.25f)
                Fx.Ring(Mouth, Fx.Rot(headDir, Vector3.up), 0.6f * S, 8f * S, 0.3f, Pal.A(CinemaColor, 0.5f), true, true);
        }

        internal void EyeView(out Vector3 eye, out Vector3 outward)
        {
            eye = VisorPos;
            // Before the pose has been set, the outward direction falls back to the body's
            // forward.
            outward = poseSet ? headDir : fwd;
        }

        // ===================================================================
        // MOVES.
        // ===================================================================
        private float Dur(float d)
        {
            // Durations double with the saw out and shrink to 82% otherwise. For example, 0.5 s
            // becomes 1.0 s or 0.41 s.
            return d * (sawOut ? 2f : 0.82f);
        }

        private void MovesTick(float dt)
        {
            for (int i = 0; i < 2; i++)
            {
                // Each trail ribbon follows its blade, from a quarter of the way between wrist and
                // tip to 35% past the tip. It is released as soon as that weapon is no longer
                // usable.
                if ((Object)trail[i] == null) continue;
                if (!WeaponOk(i))
                {
                    trail[i].Release();
                    trail[i] = null;
                }
                else
                {
                    Vector3 wrist = Wristpos(i);
                    Vector3 tip = BladeTip(i);
                    trail[i].Push(Vector3.Lerp(wrist, tip, 0.25f), tip + (tip - wrist) * 0.35f);
                }
            }
            CablesTick(dt);
            // Above 16*S speed, two white streaks pointing against the velocity spawn around the
            // body every 0.03 s.
            if (bodySpeed > 16f * S)
            {
                speedFxT -= dt;
                if (speedFxT <= 0f)
                {
                    speedFxT = 0.03f;
                    Vector3 back = -vel.normalized;
                    for (int i = 0; i < 2; i++)
                    {
                        Vector3 from = C + Random.insideUnitSphere * (4f * S) + Vector3.up * Random.Range(-3f, 3f) * S;
                        Fx.Line(from, from + back * Random.Range(5f, 11f) * S, Random.Range(0.06f, 0.16f) * S, Pal.A(Color.white, 0.55f), 0.12f, true);
                    }
                }
            }
        }

        private void TrailOn(int i)
        {
            // No second ribbon is spawned on a blade that already has one or whose weapon is
            // unusable; the width is 0.16 with the saw out, 0.24 otherwise.
            if ((Object)trail[i] != null || !WeaponOk(i)) return;
            trail[i] = Ribbon.Spawn(Element.Steel, sawOut ? 0.16f : 0.24f, false);
        }

        private void StopTrails()
        {
            for (int i = 0; i < 2; i++)
            {
                if ((Object)trail[i] != null)
                {
                    trail[i].Release();
                    trail[i] = null;
                }
            }
        }

        private Vector3 Arc(float deg, float up, float reach)
        {
            // A point around C at yaw + deg, reach*S out and up*S high.
            return C + Quaternion.Euler(0f, yaw + deg, 0f) * Vector3.forward * (reach * S) + Vector3.up * (up * S);
        }

        private float Low(UnitRef t)
        {
            // Target height relative to C, in units of S and clamped to -9..2. For example, a
            // target centre 4*S below C gives -4.
            return Mathf.Clamp((t.Center.y - C.y) / Mathf.Max(0.01f, S), -9f, 2f);
        }

        private bool Connects(UnitRef t, float reach)
        {
            if (t == null || (Object)t.unit == null || t.Dead) return false;
            float girth = t.Giant ? KaijuOps.Girth(t) + 1.5f * S : 0.5f * Hydra.SizeOf(t);
            // A hit lands only within reach*S plus girth (a giant's girth plus 1.5*S, or half a
            // small unit's size) and within 75° of his facing.
            return Hydra.Flat(Foot(t), pos) < reach * S + girth && Vector3.Angle(Flat(Foot(t) - pos), fwd) < 75f;
        }

        private void SmallHit(Vector3 c, float radius, float dmg, Vector3 vel, int max, bool cut)
        {
            SmallIn(c, radius, scratch, max);
            for (int i = 0; i < scratch.Count; i++)
            {
                UnitRef victim = scratch[i];
                Vector3 away = Flat(victim.Center - c);
                // Each victim is knocked along vel plus outward at half of vel's speed; with cut
                // set, half of them are also cut across that outward line.
                Hurt(victim, Dmg(dmg), vel + away * vel.magnitude * 0.5f);
                if (cut && Random.value < 0.5f)
                    Cut(victim, victim.Center, Vector3.Cross(away, Vector3.up), 0.5f, Random.value < 0.3f, 0.5f);
            }
        }

        private IEnumerator ClawSwipes(UnitRef t)
        {
            // 35% of the time a new style 0..3 is drawn. Swipe count is 2..3 with the saw out and
            // 2..4 otherwise, since the upper bound is exclusive.
            if (Random.value < 0.35f) style = Random.Range(0, 4);
            int n = Random.Range(2, sawOut ? 4 : 5);
            headBusy = true;
            IEnumerator e;
            for (int k = 0; k < n; k++)
            {
                if ((Object)t.unit == null || t.Dead) break;
                // Sides alternate between swipes; if the chosen side's weapon is unusable the
                // other is tried, and the combo stops if neither works.
                int side = swipeSide;
                swipeSide = 1 - swipeSide;
                if (!WeaponOk(side)) side = 1 - side;
                if (!WeaponOk(side)) break;
                // Style 0 and 1 use one kind throughout; style 2 alternates kinds 2 and 3; style 3
                // gives kind 4. Low non-titan targets below -3 get kinds 1/3, and kind 4 falls
                // back to 1 unless both weapons work.
                int kind = style == 0 ? 0 : style == 1 ? 1 : style == 2 ? (k % 2 == 0 ? 2 : 3) : 4;
                if (!IsTitan(t) && Low(t) < -3f) kind = k % 2 == 0 ? 1 : 3;
                if (kind == 4 && (!WeaponOk(0) || !WeaponOk(1))) kind = 1;
                e = Swipe(t, side, kind, k == n - 1);
                while (e.MoveNext()) yield return e.Current;
                // the double swipe counts as two
                if (kind == 4) k++;
            }
            StopTrails();
            striking = false;
            nextStrikeAt = Time.time + Random.Range(0.6f, 1.3f);
            // Against giants there is a 40% chance of backing off after the combo.
            if (t.Giant && Random.value < 0.4f)
            {
                e = Backstep(t);
                while (e.MoveNext()) yield return null;
            }
        }

        private void Parry(UnitRef attacker, Vector3 from)
        {
            // The parry uses the blade the next swipe would use, or the other one if that weapon
            // is unusable; dir falls back to fwd when the attack origin sits on the blade.
            int side = WeaponOk(swipeSide) ? swipeSide : 1 - swipeSide;
            Vector3 at = BladeMid(side);
            Vector3 dir = (from - at).sqrMagnitude > 0.0001f ? (from - at).normalized : fwd;
            Fx.Clash(at, dir, true);
            Fx3D.Sparks(at, dir + Vector3.up * 0.4f, 18, 16f, Color.white, GiPal.CrimsonHot, 0.05f);
            Fx3D.Sparks(at, -dir + Vector3.up * 0.4f, 8, 10f, Color.white, GiPal.Steel, 0.04f);
            Fx.Ring(at, Fx.Rot(dir, Vector3.up), 0.5f * S, 7f * S, 0.25f, Pal.A(Color.white, 0.8f), true, true);
            Fx.Star(at, 4f * S, Color.white, 0.12f);
            ScreenFx.Hitstop(0.08f, 0.05f);
            ScreenFx.Shake(0.6f, 0.15f);
            Kick(-Flat(dir), 0.5f);
            // A live attacker is shoved away (a nudge for giants, a push for small units) and,
            // with the saw out, also cut.
            if (attacker != null && (Object)attacker.unit != null && !attacker.Dead)
            {
                if (attacker.Giant)
                    Nudge(attacker, Flat(Foot(attacker) - pos) * (1.2f * S), 0.3f);
                else
                    attacker.Push(Flat(attacker.Center - pos) * 14f + Vector3.up * 5f);
                if (sawOut)
                    Cut(attacker, Vector3.Lerp(at, Aim(attacker), 0.6f), Vector3.Cross(dir, Vector3.up), 0.6f, true, 0.6f);
            }
        }

        private IEnumerator Kicks(UnitRef t)
        {
            calls.Play(KaijuCue.GiganGrunt, C, 1.5f, 0.8f);
            // Half the time the chain is 2..3 kicks, otherwise a single kick; the starting leg is
            // random and legs alternate.
            int n = Random.value < 0.5f ? Random.Range(2, 4) : 1;
            int leg = Random.Range(0, 2);
            headBusy = true;
            int lastKind = -1;
            for (int k = 0; k < n; k++)
            {
                if ((Object)t.unit == null || t.Dead) break;
                int kind = Random.Range(0, 4);
                // A repeated kind is bumped to the next one, but against non-giants a 50% roll
                // forces a push kick even if it repeats.
                if (kind == lastKind) kind = (kind + 1) % 4;
                if (!t.Giant && Random.value < 0.5f) kind = 3;
                lastKind = kind;
                IEnumerator e;
                switch (kind)
                {
                    case 0:
                        e = Roundhouse(t, leg, k == n - 1);
                        break;
                    case 1:
                        e = SpinBackKick(t, leg, k == n - 1);
                        break;
                    case 2:
                        e = TornadoKick(t, leg, k == n - 1);
                        break;
                    default:
                        e = PushKick(t, leg, k == n - 1);
                        break;
                }
                while (e.MoveNext()) yield return e.Current;
                leg = 1 - leg;
            }
            // After the chain, leg control and lift are handed back so StepFeet resumes normal
            // stepping.
            for (int i = 0; i < 2; i++) footW[i] = 0f;
            lift = 0f;
            striking = false;
            nextStrikeAt = Time.time + Random.Range(0.7f, 1.4f);
        }

        private Vector3 Hip(int leg)
        {
            // The hip point is the thigh joint of the chosen leg.
            return joint[leg == 0 ? ThighL : ThighR];
        }

        private float LegLen
        {
            get { return 5.1f * S; }
        }

        private Vector3 KickLine(UnitRef t, int leg, float maxUp, out float up)
        {
            // Returns the flat direction from hip to target, or 10 ahead if the unit is gone. up
            // is the slope rise/run, clamped to -0.5..maxUp with a 0.1 floor on run. For example,
            // d = (0,4,8) gives up = 0.5.
            Vector3 hip = Hip(leg);
            Vector3 d = ((Object)t.unit != null ? Aim(t) : hip + fwd * 10f) - hip;
            Vector3 flat = Flat(d);
            up = Mathf.Clamp(d.y / Mathf.Max(0.1f, new Vector2(d.x, d.z).magnitude), -0.5f, maxUp);
            return flat;
        }
    }
}
