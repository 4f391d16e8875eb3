/*
 * Advances the creature's pose by one tick. UpdatePose turns this tick's position and yaw change
 * into smoothed speed, acceleration and turn rate. It builds the body frame (bAxis, dorsal,
 * bRight) and the hips and chest anchors, places the torso, then calls the leg, wing, neck, tail,
 * wound and final updates in a fixed order; those methods read the frame built here. UpdateLegs
 * tucks the feet in flight or steps them on the ground, and UpdateWings blends several wing
 * targets through a wrist spring and rebuilds a finger-fan membrane mesh. The neck helpers give
 * curve points: a swaying Bézier, a helix around a seized target, a latch seated on a target's
 * hull, and sampling of stored neck points.
 */
using HarmonyLib;
using UnityEngine;
namespace FennoVio
{
    /// <summary>Draconic three-headed sky kaiju: spline necks, folding bat-wings.</summary>
    internal partial class Hydra : MonoBehaviour, IKaiju
    {
        private void UpdatePose(float dt)
        {
            // Resolve takes pos, groundY and alt by ref, so it can change them before anything
            // below reads them; every later anchor is built from the resolved values.
            terrain.Resolve(ref pos, ref groundY, ref alt, S, 1.8f, 6f, dt);
            float t = Time.time;
            // fwd is the flat heading from yaw, and Cross(up, fwd) gives the horizontal right
            // vector; for fwd = (0,0,1) it is (1,0,0).
            fwd = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            right = Vector3.Cross(Vector3.up, fwd);
            // sk is a frame-rate-independent smoothing factor: at dt = 1/60 it is 1 - e^-0.1 ≈
            // 0.095, so each Lerp by sk closes about 9.5% of the gap per frame.
            float sk = 1f - Mathf.Exp(-6f * dt);
            // The first tick seeds lastPos and lastYaw from the current values, so speed and
            // yaw-rate estimates start at zero rather than measuring a jump from whatever those
            // fields held before.
            if (!poseSet) { poseSet = true; lastPos = pos; lastYaw = yaw; }
            // Only horizontal displacement counts, so vertical changes from terrain resolution or
            // altitude do not register as body speed.
            Vector3 step = pos - lastPos; step.y = 0f; lastPos = pos;
            // dt must be positive here because it divides the step; bodySpeed is in units per
            // second.
            bodySpeed = Mathf.Lerp(bodySpeed, step.magnitude / dt, 1f - Mathf.Exp(-8f * dt));
            // DeltaAngle wraps the change into -180..180, so going from 359 to 1 degree reads as
            // +2 degrees, not -358; yawVel is in degrees per second.
            yawVel = Mathf.Lerp(yawVel, Mathf.DeltaAngle(lastYaw, yaw) / dt, 1f - Mathf.Exp(-5f * dt));
            lastYaw = yaw;

            // ---- KINETIC BLENDING: the body reacts to this tick's motion — it drags and
            // recovers under its own acceleration, and the wings follow the same readout.
            float df = Mathf.Min(dt, 0.033f);
            sagVel += (-sag * 60f - sagVel * 9f) * df;          // second-order, overdamped
            // Within this method sag only springs back toward zero, and the clamp holds it between
            // -1.2*S and 0.6*S.
            sag = Mathf.Clamp(sag + sagVel * df, -1.2f * S, 0.6f * S);
            float fwdSpeed = Vector3.Dot(step, fwd) / dt;       // along-flight speed (signed)
            // Acceleration comes from the change in signed forward speed. The divisor is floored
            // at 0.008 s, so a tiny dt cannot produce a huge spike, and the result is clamped to
            // ±90*S.
            float accRaw = Mathf.Clamp((fwdSpeed - lastFwdSpeed) / Mathf.Max(dt, 0.008f), -90f * S, 90f * S);
            lastFwdSpeed = fwdSpeed;
            accS = Mathf.Lerp(accS, accRaw, 1f - Mathf.Exp(-9f * dt));
            // The heave target opposes acceleration, in degrees because heave is later added to
            // the pitch: with S = 1 and accS = 20 it is -8.4, and the ±13 clamp is reached at accS
            // ≈ 31*S. It fades to zero as wF reaches 1.
            float heaveTgt = Mathf.Clamp(-accS / S * 0.42f, -13f, 13f) * (1f - wF);
            // second-order with light damping: overshoots -> settles; bounded.
            heaveVel += ((heaveTgt - heave) * 48f - heaveVel * 7.5f) * df;
            // The ±18 clamp bounds heave even when the spring overshoots the ±13 target.
            heave = Mathf.Clamp(heave + heaveVel * df, -18f, 18f);

            // ---- ROAR STANCE: the widest-open living jaw raises the wings up above the
            // shoulders — stylised, not physical, but reads clearly as 'about to fire'.
            float headAnim = 0f;
            // Only living heads count; the widest jaw among them drives the roar stance.
            for (int hi = 0; hi < 3; hi++) if (heads[hi].alive) headAnim = Mathf.Max(headAnim, heads[hi].jaw);
            // The roar target is forced to zero while downT is positive or the creature is dying,
            // dead or seized.
            float roarTgt = (downT > 0f || dying || dead || seized) ? 0f : Fx.SS(0.55f, 0.95f, headAnim);
            // Smoothing is asymmetric: rate 7 while rising and 2.2 while falling, so the wings
            // lift quickly and lower slowly.
            roarLift = Mathf.Lerp(roarLift, roarTgt, 1f - Mathf.Exp(-(roarTgt > roarLift ? 7f : 2.2f) * dt));

            float hover = Mathf.Sin(t * 1.15f);

            // banks into turns
            float rollTgt = roll + Mathf.Clamp(-yawVel * 0.17f, -17f, 17f);
            // Bank tracking is a second-order spring: it overshoots, then oscillates back,
            // so a pull-out rolls the way a heavy dragon's wings would.
            rollVel += ((rollTgt - rollNow) * rollRate * 9f - rollVel * (2f * Mathf.Sqrt(rollRate * 9f) * 0.62f)) * df;
            // The damping is 0.62 of critical for stiffness rollRate*9, which causes the
            // overshoot. For rollRate = 4 the stiffness is 36 and the damping is 2*6*0.62 = 7.44.
            rollNow += rollVel * df;
            // When the roll error exceeds 80 degrees the spring is bypassed. Roll eases
            // exponentially and its velocity is zeroed, so a large jump does not swing through a
            // wild overshoot.
            if (Mathf.Abs(rollTgt - rollNow) > 80f) { rollNow = Mathf.Lerp(rollNow, rollTgt, 1f - Mathf.Exp(-rollRate * dt)); rollVel = 0f; }

            // Each weight adds its own pitch: 38 degrees per unit of wB, 6 for wQ and 14 for wF,
            // plus pitchAdd.
            float pitchTgt = wB * 38f + wQ * 6f + wF * 14f + pitchAdd;
            // input jumps (dive entry, coil drop) snap exponentially;
            // small changes get the spring feel
            if (Mathf.Abs(pitchTgt - pitch) > 45f) { pitch = Mathf.Lerp(pitch, pitchTgt, sk); pitchVel = 0f; }
            else { pitchVel += ((pitchTgt - pitch) * 52f - pitchVel * 9.5f) * df; pitch += pitchVel * df; }
            // The hip height target is scaled by S after crouch is subtracted; with wB = 1, the
            // other weights at 0 and crouch = 0 it settles at 3.5*S.
            hipH = Mathf.Lerp(hipH, (wB * 3.5f + wQ * 2.3f + wF * 3f - crouch) * S, sk);
            // flapPhase keeps growing and is only read through Sin and Cos in these methods.
            flapPhase += dt * flapRate;
            // These followers ease their visible values toward their targets at different rates;
            // rate 14 at dt = 1/60 closes about 21% of the gap per frame.
            twistNow = Mathf.Lerp(twistNow, twist, 1f - Mathf.Exp(-14f * dt));
            wingActS = Mathf.Lerp(wingActS, wingAct, 1f - Mathf.Exp(-12f * dt));
            wingSweepS = Mathf.Lerp(wingSweepS, wingSweep, 1f - Mathf.Exp(-14f * dt));
            talonS = Mathf.Lerp(talonS, talon, 1f - Mathf.Exp(-12f * dt));
            // wrapNow moves at a constant 2.2 per second rather than exponentially, so going from
            // 0 to 1 takes about 0.45 s.
            wrapNow = Mathf.MoveTowards(wrapNow, wrapW, dt * 2.2f);
            flapBoostS = Mathf.Lerp(flapBoostS, flapBoost, 1f - Mathf.Exp(-7f * dt));
            tailStretchS = Mathf.Lerp(tailStretchS, tailStretch, 1f - Mathf.Exp(-10f * dt));

            // stepping feet sway the body alternately while on the ground
            float sway = 0f, rise = 0f;
            // Step sway and rise apply only below 0.5*S altitude; higher up both targets stay zero
            // and the smoothed values decay.
            if (alt < 0.5f * S)
            {
                // A stepping feet[0] pushes sway +1 and feet[1] pushes -1, so two feet stepping
                // together cancel. rise is the half-sine of step progress and peaks at stepT =
                // 0.5.
                if (feet[0].stepT >= 0f) { sway += 1f; rise = Mathf.Max(rise, Mathf.Sin(Mathf.Clamp01(feet[0].stepT) * Mathf.PI)); }
                if (feet[1].stepT >= 0f) { sway -= 1f; rise = Mathf.Max(rise, Mathf.Sin(Mathf.Clamp01(feet[1].stepT) * Mathf.PI)); }
            }
            swayNow = Mathf.Lerp(swayNow, sway, 1f - Mathf.Exp(-7f * dt));
            riseNow = Mathf.Lerp(riseNow, rise, 1f - Mathf.Exp(-10f * dt));

            // bob adds a slow idle wave, roar lift weighted by wB + wQ, a flap-stroke dip weighted
            // by the larger of wF and flapBoostS, and step rise.
            float bob = Mathf.Sin(t * 1.15f) * 0.14f * S + roarLift * 0.35f * S * (wB + wQ) - Mathf.Sin(flapPhase) * 0.45f * S * Mathf.Max(wF, flapBoostS) + riseNow * 0.22f * S;
            // sag is applied only while alt < S. The hips sit 0.5*S behind pos and shift sideways
            // with swayNow.
            hips = new Vector3(pos.x, groundY + alt + hipH + bob + (alt < S ? sag : 0f), pos.z)
                - fwd * (0.5f * S) + right * (swayNow * (0.45f * wB + 0.22f * wQ) * S);
            // All pitch sources are summed in degrees and converted to radians once.
            float pitchR = (pitch + heave + roarLift * 7f * (wB + 0.5f * wQ) + hover * 1.3f * wB) * Mathf.Deg2Rad;
            // pitch about right (head-up for flight), yaw twist, turn-bank about bAxis
            Vector3 flat = Quaternion.AngleAxis(twistNow - swayNow * 4f * (wB + wQ), Vector3.up) * fwd;
            // bAxis and dorsal are flat and up rotated by pitchR in their shared vertical plane,
            // so they stay perpendicular unit vectors; positive pitch tilts bAxis upward.
            bAxis = flat * Mathf.Cos(pitchR) + Vector3.up * Mathf.Sin(pitchR);
            dorsal = Vector3.up * Mathf.Cos(pitchR) - flat * Mathf.Sin(pitchR);
            // The bank rotates about bAxis, so it turns dorsal and bRight but leaves bAxis
            // unchanged.
            Quaternion bank = Quaternion.AngleAxis(rollNow - swayNow * 5f * (wB + wQ), bAxis);
            dorsal = bank * dorsal;
            bRight = bank * Vector3.Cross(Vector3.up, flat);
            // chest lies 4*S along the pitched body axis from the hips, and UpdateWings builds its
            // shoulders from it.
            chest = hips + bAxis * (4f * S);
            torsoT.position = hips;
            // With bAxis as forward and dorsal as up, the torso's local z follows the body axis.
            torsoT.rotation = Quaternion.LookRotation(bAxis, dorsal);
            torsoT.localScale = Vector3.one * S;

            // The calls below read hips, chest, bAxis, dorsal and bRight, so these must all be set
            // before the calls.
            UpdateLegs(dt);
            UpdateWings(dt);
            UpdateNecks(dt, t);
            UpdateTail(t);
            UpdateWound();
            UpdateGhidorah(dt);
        }

        private void UpdateLegs(float dt)
        {
            // Legs count as flying when the terrain reports not grounded or when alt exceeds
            // 0.5*S.
            bool flying = !terrain.Grounded || alt > 0.5f * S;
            for (int side = 0; side < 2; side++)
            {
                // s is -1 for side 0 and +1 for side 1, and it mirrors every lateral offset.
                float s = side == 0 ? -1f : 1f;
                Vector3 hip = hips + bRight * (s * 1f * S) - dorsal * (0.25f * S);
                Limb L = feet[side];
                Vector3 tuck;
                if (flying)
                {
                    // tarsi fold back against the belly; the talons brace forward for the beam.
                    Vector3 folded = hip - Vector3.up * (2.6f * S) - fwd * (1.3f * S) + right * (s * 0.3f * S);
                    Vector3 braced = hip - Vector3.up * (3.4f * S) + fwd * (0.9f * S) + right * (s * 0.7f * S);
                    tuck = Vector3.Lerp(folded, braced, talonS);
                    // splayK pulls the foot toward a wide pose 2.8*S out to the side.
                    if (splayK > 0.001f) tuck = Vector3.Lerp(tuck, hip - Vector3.up * (2.2f * S) + right * (s * 2.8f * S) + fwd * (0.6f * S), splayK);
                    // stepT = -1 marks the limb as not mid-step, which the sway code and the other
                    // foot's stepping check both read.
                    L.set = true; L.planted = OnGround(tuck); L.cur = tuck; L.stepT = -1f;
                }
                else
                {
                    // The foot target is sampled under pos, 1.25*S to the side and (0.2 -
                    // 1.4*wQ)*S ahead plus stride; at wQ = 1 it sits 1.2*S behind.
                    Vector3 want = OnGround(pos + right * (s * 1.25f * S) + fwd * ((0.2f - 1.4f * wQ) * S) + stride);
                    // The fourth argument is true only while the other foot is not mid-step. The
                    // sixth runs from 0.48 at rest to 0.28 at bodySpeed 12*S, so 0.38 at 6*S.
                    StepLimb(L, want, 1.7f * S, feet[1 - side].stepT < 0f, dt,
                        Mathf.Lerp(0.48f, 0.28f, Mathf.Clamp01(bodySpeed / (12f * S))), 0.85f * S);
                    // On the ground the tuck is the planted position raised by alt.
                    tuck = L.cur + Vector3.up * alt;
                }
                Vector3 ankle = tuck + Vector3.up * (0.4f * S);
                // Elbow uses two 2.2*S bones and a forward-and-up hint, and it receives ankle by
                // ref, so ankle may be adjusted before the shin and foot use it.
                Vector3 knee = Elbow(hip, ref ankle, 2.2f * S, 2.2f * S, fwd * 0.9f + Vector3.up * 0.25f);
                Seg(legSeg[side * 3 + 0], hip, knee, S);
                Seg(legSeg[side * 3 + 1], knee, ankle, S);
                Transform foot = legSeg[side * 3 + 2];
                foot.position = ankle - Vector3.up * (0.4f * S);
                // During a ground step the foot pitches by sin(π·t)·lerp(42, -26, t); at stepT =
                // 0.5 that is 1·8 = 8 degrees.
                float spin = L.stepT >= 0f && !flying ? Mathf.Sin(Mathf.Clamp01(L.stepT) * Mathf.PI) * Mathf.Lerp(42f, -26f, Mathf.Clamp01(L.stepT)) : 0f;
                // In flight the foot points forward and down, and tips further down as talonS
                // rises.
                foot.rotation = flying
                    ? Quaternion.LookRotation(Vector3.Lerp(fwd - Vector3.up * 0.6f, fwd - Vector3.up * 1.6f, talonS).normalized, Vector3.up)
                    : Quaternion.Euler(spin, yaw + s * 12f, 0f);
                foot.localScale = Vector3.one * (1.25f * S);
            }
        }
        private void UpdateWings(float dt)
        {
            // ---- attitude envelope: hover-flap -> level flight geometry
            float envB = Mathf.Max(wF, flapBoostS), blend = Mathf.Clamp01(1f - envB);
            float phase = Mathf.Cos(flapPhase);
            float pUp = Mathf.Max(0f, phase), pDown = Mathf.Max(0f, -phase);
            // glide only when actually cruising, never mid-beat-siphon
            bool glideWant = wF > 0.9f && flapRate < 3.2f && flapBoostS < 0.25f;
            glideS = Mathf.MoveTowards(glideS, glideWant ? 1f : 0f, dt * 1.2f);
            // blend weights between rest / flight / ground-knuckle wings
            float wQb = (wB + wQ) > 0.001f ? blend * wB / (wB + wQ) : blend, wHb = blend - wQb;
            for (int side = 0; side < 2; side++)
            {
                float s = side == 0 ? -1f : 1f;
                Wing W = wings[side];
                Vector3 sh = chest - bAxis * (0.7f * S) + bRight * (s * 1.15f * S) + dorsal * (0.55f * S);
                Vector3 restR = sh + right * (s * 1.7f * S) + Vector3.up * (1f * S) - fwd * (1.8f * S);
                // turn lag: the wings trail the heading change
                float turnLag = Mathf.Clamp(-yawVel * 0.06f, -20f, 20f) * s;
                // Without gliding the flap angle swings between -38 and 54 degrees; gliding holds
                // it near 10 ± 3. flyR then places the wrist on an arm of length 4.9*S, shortened
                // by 1.5*S at the top of the upstroke, at that angle, and shifts it forward on the
                // downstroke and back on the upstroke.
                float flapAng = Mathf.Lerp(8f + 46f * Mathf.Sin(flapPhase),
                    10f + 3f * Mathf.Sin(Time.time * 1.3f + side * 1.1f), glideS) + turnLag;
                // the upstroke draws the wing in and back, the downstroke pushes it forward;
                // gliding holds it flat and long
                Vector3 flyR = sh + right * (s * Mathf.Lerp(4.9f - 1.5f * pUp, 5.2f, glideS) * S * Mathf.Cos(flapAng * Mathf.Deg2Rad))
                    + Vector3.up * (Mathf.Lerp(4.9f - 1.5f * pUp, 5.2f, glideS) * S * Mathf.Sin(flapAng * Mathf.Deg2Rad))
                    + fwd * ((0.4f + (1.0f * pDown - 1.3f * pUp) * (1f - glideS)) * S);
                // The wing knuckle steps like a foot, 2.9*S out and 3.3*S ahead. It is allowed to
                // step only while both the other knuckle and the same-side foot are not mid-step.
                StepLimb(W.knuckle, OnGround(pos + right * (s * 2.9f * S) + fwd * (3.3f * S) + stride), 1.7f * S,
                    wings[1 - side].knuckle.stepT < 0f && feet[side].stepT < 0f, dt, 0.3f, 1.2f * S);
                // The weights wQb + envB + wHb sum to blend + envB, which is 1 while envB is at
                // most 1.
                Vector3 want = restR * wQb + flyR * envB + (W.knuckle.cur + Vector3.up * (0.3f * S)) * wHb;
                // radT is the fan spread, 0 shut and 1 open, and it drives both finger angle and
                // finger length below.
                float radT = 0.4f * wQb + (envB * Mathf.Lerp(1f - 0.5f * pUp, 1f, glideS)) + 0.1f * wHb;
                if (wingActS > 0.001f)
                {
                    // wingSweepS goes straight into Cos and Sin, so it is an angle in radians that
                    // swings the reach point from sideways toward forward.
                    Vector3 app = sh + right * (s * 4.4f * S * Mathf.Cos(wingSweepS)) + fwd * (4.4f * S * Mathf.Sin(wingSweepS)) + Vector3.up * (1.6f * S);
                    want = Vector3.Lerp(want, app, wingActS); radT = Mathf.Lerp(radT, 1f, wingActS);
                }
                // The strike weight is clamped to 0..1 before it blends the target toward wingAim.
                if (wingStrike[side] > 0.001f) { want = Vector3.Lerp(want, wingAim[side], Mathf.Clamp01(wingStrike[side])); radT = Mathf.Lerp(radT, 0.85f, Mathf.Clamp01(wingStrike[side])); }
                if (splayK > 0.001f)
                {
                    // A fresh random offset each frame, scaled by splayK, makes the splayed wing
                    // tremble.
                    Vector3 targ = sh + right * (s * 5.6f * S) + Vector3.up * (2.2f * S) - fwd * (0.6f * S) + UnityEngine.Random.insideUnitSphere * (0.12f * S * splayK);
                    want = Vector3.Lerp(want, targ, splayK); radT = Mathf.Lerp(radT, 1f, splayK);
                }
                // hoverEnv is zero whenever any override is fully on, so idle drift and roar lift
                // only move wings that nothing else is driving.
                float hoverEnv = blend * (1f - wingActS) * (1f - Mathf.Clamp01(wingStrike[side])) * (1f - splayK);
                want += (right * (s * (0.45f + 0.3f * Mathf.Sin(Time.time * 0.63f + side * 1.7f))) + Vector3.up * (0.3f * Mathf.Sin(Time.time * 1.15f + side))) * (S * hoverEnv * wQb);
                want += (right * (s * 1.9f) + Vector3.up * 2.3f - fwd * 0.9f) * (S * roarLift * hoverEnv);
                radT = Mathf.Lerp(radT, 1f, 0.75f * roarLift * hoverEnv);
                // Kinetic coupling: turning swings the wings fore/aft, and decelerating
                // pushes them forward.
                want += fwd * (Mathf.Clamp(s * yawVel * 0.012f - accS / S * 0.045f, -1.5f, 1.5f) * S * (1f - envB));
                // On first use the wrist snaps to the target with zero velocity, so the spring
                // does not start from an unset position.
                if (!W.set) { W.set = true; W.wrist = want; W.wristVel = Vector3.zero; }
                float df = Mathf.Min(dt, 0.033f);
                // During a strong action or strike the spring stiffens from 120/11.5 to 260/21, so
                // the wing snaps to its target faster.
                bool gust = wingActS > 0.3f || wingStrike[side] > 0.3f;
                // every wing path goes through the same spring filter
                W.wristVel += ((want - W.wrist) * (gust ? 260f : 120f) - W.wristVel * (gust ? 21f : 11.5f)) * df;
                W.wrist += W.wristVel * df;
                // If the wrist lags its target by more than 8*S (squared distance above 64*S²), it
                // jumps there and the spring resets.
                if ((want - W.wrist).sqrMagnitude > 64f * S * S) { W.wrist = want; W.wristVel = Vector3.zero; }
                Vector3 wrist = W.wrist;
                // Elbow takes a copy of the wrist by ref, so any adjustment it makes shapes this
                // frame's bones and membrane without writing back into W.wrist.
                Vector3 elbow = Elbow(sh, ref wrist, 2.6f * S, 3f * S, dorsal * 0.6f + Vector3.up * 0.6f - fwd * 0.4f);
                // chord frame: 'long' is the arm axis; the whole fan derives from it, so
                // the spread pose is one continuous curve instead of three independent lerps.
                Vector3 rawFwd = (wrist - sh).normalized;
                Vector3 longD = rawFwd;
                // outward is the second axis of the finger fan. It leans away from the body axis,
                // rises on the downstroke, falls on the upstroke, and flutters slightly while
                // gliding.
                Vector3 outward = (-bAxis * (0.4f + 0.6f * envB) - fwd * (0.6f * (1f - envB))
                    - Vector3.up * (0.75f * (1f - envB))
                    + Vector3.up * (0.45f * pDown - 0.45f * pUp) * envB * (1f - glideS)
                    + Vector3.up * (0.08f * Mathf.Sin(Time.time * 9f + side) * envB * glideS)).normalized;
                // The wing's shoulder, elbow, wrist, trailing direction and spread are stored per
                // side in the gWing arrays.
                gWingSh[side] = sh; gWingEl[side] = elbow; gWingWr[side] = wrist;
                gWingTrail[side] = outward; gWingSpread[side] = radT;
                Vector3 sideBase = hips + bRight * (s * 0.8f * S) + dorsal * (0.2f * S);
                var v = W.v;
                // membrane vertices:
                //   0 shoulder        1 elbow
                //   2 wrist           3 finger A tip   4 fan web A-B   5 finger B tip
                //   6 fan web B-C     7 finger C tip   8 outer membrane   9 trunk anchor
                v[0] = sh; v[1] = elbow; v[2] = wrist;
                v[9] = sideBase;
                for (int f = 0; f < 3; f++)
                {
                    // Each finger's angle blends from shut to open by radT, and its length grows
                    // from half to full: at radT 0.5 it is 75% of fingerLen*S.
                    float ang = Mathf.Lerp(fingerShut[f], fingerOpen[f], radT) * Mathf.Deg2Rad;
                    Vector3 dir = (longD * Mathf.Cos(ang) + outward * Mathf.Sin(ang)).normalized;
                    Vector3 tip = wrist + dir * (fingerLen[f] * S * (0.5f + 0.5f * radT));
                    v[3 + f * 2] = tip;
                    Seg(W.bone[2 + f], wrist, tip, 0.6f * S);
                }
                // Each web vertex starts at the midpoint of its neighbouring tips and is pulled
                // 29% toward the wrist (28% for the outer one to the trunk anchor), which gives
                // the membrane scalloped edges.
                v[4] = Vector3.Lerp((v[3] + v[5]) * 0.5f, wrist, 0.29f);
                v[6] = Vector3.Lerp((v[5] + v[7]) * 0.5f, wrist, 0.29f);
                v[8] = Vector3.Lerp((v[7] + sideBase) * 0.5f, wrist, 0.28f);
                // PoseWingFolds runs before the upload, so the mesh and lighting receive the
                // adjusted vertices.
                PoseWingFolds(v, s);
                W.mesh.SetVertices(v);
                W.lighting.Deform(v);
                // Bounds are recomputed after the vertices move, so culling uses the new shape.
                W.mesh.RecalculateBounds();
                Seg(W.bone[0], sh, elbow, 1.2f * S);
                Seg(W.bone[1], elbow, wrist, S);
            }
        }
        /// <summary>
        /// Cubic Bézier in Bernstein form: s = 0 gives a, s = 1 gives d, and s = 0.5 gives (a + 3b
        /// + 3c + d)/8.
        /// </summary>
        internal static Vector3 Bez(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float s)
        {
            float u = 1f - s;
            return a * u * u * u + b * 3f * u * u * s + c * 3f * u * s * s + d * s * s * s;
        }

        private Vector3 NeckCurve(Vector3 b0, Vector3 p1, Vector3 p2, Vector3 hp, float s,
            float t, HyHead H, float amp, float moveK)
        {
            // travelling sway wave along the neck; the lateral deviation is zero at both
            // ends and largest mid-neck.
            float basis = Mathf.Sin(Mathf.PI * s);
            // Because s is subtracted, crests travel from base to head as time advances; with
            // moveK = 0 the phase is 1.7t - 5s + H.phase.
            float ph = t * (1.7f + 2.4f * moveK) - s * (5f + 2f * moveK) + H.phase;
            // The vertical part uses 0.4 of the amplitude at 0.76 of the phase rate, so the sway
            // traces a loop rather than a flat line.
            Vector3 sway = right * (Mathf.Sin(ph) * amp * basis)
                         + Vector3.up * (Mathf.Cos(ph * 0.76f) * amp * 0.4f * basis);
            return Bez(b0, p1, p2, hp, s) + sway;
        }

        // ---- beat-siphon coil: each neck spirals around the seized body's axis with a
        // helical offset, at its own height and winding direction.
        private static void CoilAxis(UnitRef c, out Vector3 lo, out Vector3 hi, out float rad)
        {
            // the live body
            if (c.beast != null) { c.beast.NeckAxis(out lo, out hi, out rad); return; }
            // In this case the axis runs from the hip through the head and extends below the hip
            // by 1.1 times their distance; at a distance of 5 that puts lo 5.5 below the hip and
            // gives rad = 2.1, never under 0.4.
            if (c.head != null && c.hip != null)
            {
                Vector3 hip = c.hip.worldCenterOfMass, head = c.head.worldCenterOfMass;
                hi = head; lo = hip - (head - hip) * 1.1f;
                rad = Mathf.Max(0.4f, (head - hip).magnitude * 0.42f);
                return;
            }
            // Last fallback: a vertical axis through Center spanning ±0.9 of the size, with radius
            // 0.45 of the size.
            float r = SizeOf(c);
            lo = c.Center - Vector3.up * (0.9f * r); hi = c.Center + Vector3.up * (0.9f * r);
            rad = 0.45f * r;
        }

        private Vector3 CoilPoint(HyHead H, Vector3 b0, float s)
        {
            // e1 runs along the coil axis; e2 is perpendicular to e1 and fwd, or to right when
            // those are nearly parallel, and e3 completes the frame.
            CoilAxis(H.coil, out Vector3 lo, out Vector3 hi, out float rad);
            Vector3 a = hi - lo; float len = a.magnitude;
            Vector3 e1 = len > 0.001f ? a / len : Vector3.up;
            Vector3 e2 = Vector3.Cross(e1, fwd); if (e2.sqrMagnitude < 1e-4f) e2 = Vector3.Cross(e1, right); e2.Normalize();
            Vector3 e3 = Vector3.Cross(e1, e2);
            // Heads start at 0.95, 0.72 and 0.5 of the axis length, and head 1 winds the opposite
            // way.
            float fi = H.index == 0 ? 0.95f : (H.index == 1 ? 0.72f : 0.5f);
            float turn = H.index == 1 ? -1f : 1f;
            // squeeze shrinks the coil radius by up to 22%, and 0.42*S is always added as
            // clearance.
            float R = rad * (1f - 0.22f * squeeze) + 0.42f * S;
            float w = Mathf.Clamp01((s - 0.32f) / 0.68f);
            // Over w from 0 to 1 the point descends 0.36 of the axis length and winds 3.2π
            // radians; the heads are offset by 2.1 radians each.
            float ph = coilPhase + H.index * 2.1f + turn * w * 3.2f * Mathf.PI;   // 1.6 turns
            Vector3 cc = lo + e1 * (len * Mathf.Lerp(fi, fi - 0.36f, w)) + (e2 * Mathf.Cos(ph) + e3 * Mathf.Sin(ph)) * R;
            // Below s = 0.32 a quadratic Bézier climbs from b0, through a control point 1.4*S
            // above the midpoint, to the coil's foot. At s = 0.32, u = 1, so it meets cc exactly
            // and the neck stays continuous.
            if (s >= 0.32f) return cc;
            float u = s / 0.32f, v = 1f - u;                  // quick climb to the coil's foot
            Vector3 av = (b0 + cc) * 0.5f + Vector3.up * (1.4f * S);
            return b0 * (v * v) + av * (2f * v * u) + cc * (u * u);
        }

        private void LatchNeck(HyHead H, Vector3 b0, float L, Vector3[] pts)
        {
            // seize the target's hull; the head end converges on the latch point.
            UnitRef h = H.latch;
            // bk scales every blend below, so at 0 the neck points are left as they were.
            float bk = Fx.SS(0f, 1f, H.latchK);
            // The latch normal falls back to up when it is near zero.
            Vector3 n = H.latchN.sqrMagnitude > 1e-4f ? H.latchN.normalized : Vector3.up;
            // The head's target T hovers 1.3*S off the latch point along the normal.
            Vector3 T = H.latchAt + n * (1.3f * S);
            Vector3 dHat = T - b0;
            Vector3 p1 = b0 + (bAxis * 0.5f + dorsal * 0.5f).normalized * (L * 0.45f) + Vector3.up * (0.8f * S);
            Vector3 p2 = T + n * (L * 0.3f) - dHat * 0.18f + Vector3.up * (0.6f * S);
            // Hull-aware seating: slide surface contacts onto the NECK BELT (mid body).
            // Contacts inside the hull still get one safety push-out.
            Vector3 ch = KaijuHull.Centre(h);
            float HR = Mathf.Max(1f, KaijuOps.Girth(h));
            // Starting at 1 leaves the neck base point untouched.
            for (int i = 1; i < NeckN; i++)
            {
                float s = i / (float)(NeckN - 1);
                Vector3 c = Bez(b0, p1, p2, T, s);
                float rr = neckRad[i] * 0.9f;
                float pr = KaijuHull.Out(h, ref c, rr);
                // When Out returns a non-positive value, a point closer to the hull centre than HR
                // + rr is pushed radially out to that distance.
                if (pr <= 0f)
                {
                    Vector3 d = c - ch; float m = d.magnitude;
                    if (m > 1e-3f && m < HR + rr) c = ch + d / m * (HR + rr);
                }
                // the visible snake seats on the BODY (equatorial), not the visor
                float k = Fx.SS(0.45f, 0.85f, s);
                if (k > 0f)
                {
                    Vector3 dr = c - ch;
                    if (dr.sqrMagnitude > 1e-4f)
                    {
                        Vector3 dH = dr.normalized;
                        // When Along finds a belt point, the seat radius is its distance plus rr;
                        // otherwise it is HR + rr. The point moves at most 85% of the way there.
                        float bd = KaijuHull.Along(h, ch, dH, out Vector3 belt) ? (belt - ch).magnitude + rr : HR + rr;
                        c = Vector3.Lerp(c, ch + dH * bd, k * 0.85f);
                    }
                }
                pts[i] = Vector3.Lerp(pts[i], c, bk);
            }
            // The tip lands on T at full latch.
            pts[NeckN - 1] = Vector3.Lerp(pts[NeckN - 1], T, bk);
            for (int i = 1; i < NeckN - 1; i++)
                pts[i] = Vector3.Lerp(pts[i], (pts[i - 1] + pts[i + 1]) * 0.5f, 0.35f * bk);   // de-crease
            H.pos = Vector3.Lerp(H.pos, pts[NeckN - 1], bk);
            Vector3 dObs = pts[NeckN - 1] - pts[NeckN - 3];
            Vector3 toBody = H.latchAt - pts[NeckN - 1];
            // The head faces 70% of the way from the last two neck segments toward the latch
            // point, or along -n when either vector is degenerate.
            Vector3 d2 = dObs.sqrMagnitude > 1e-6f && toBody.sqrMagnitude > 1e-6f
                ? Vector3.Slerp(dObs.normalized, toBody.normalized, 0.7f) : -n;
            H.dir = Vector3.Slerp(H.dir, d2.normalized, bk).normalized;
        }

        private Vector3 NeckAt(int h, float s)
        {
            // This samples the stored points linearly. s is clamped, and the Min keeps i + 1 in
            // range: s = 1 gives i = NeckN - 2 with fraction 1, which is exactly the last point.
            Vector3[] P = neckPts[h];
            float u = Mathf.Clamp01(s) * (NeckN - 1);
            int i = Mathf.Min((int)u, NeckN - 2);
            return Vector3.Lerp(P[i], P[i + 1], u - i);
        }
    }
}
