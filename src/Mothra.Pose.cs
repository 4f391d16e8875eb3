/*
 * Drives the creature's per-frame pose, hit spheres, emissive tints and a floating health/ultimate
 * bar. UpdatePose turns measured motion into spring-smoothed targets. It then fills the shared
 * world, joint and local arrays in parent-before-child order through Chain, wing posing and
 * two-bone leg IK, and writes them to the bone transforms. On grounded frames StepFeet runs before
 * PoseLeg and supplies legAim, legW and legDir. Once poseSet is true, PlaceBoxes can move the
 * probe spheres, and CinemaHold starts a held cinematic when combat allows it.
 */
namespace FennoVio
{
    using UnityEngine;

    internal partial class Mothra : MonoBehaviour, IKaiju, IBeamEvader
    {
        // ---------- bars ----------

        void UpdateBars()
        {
            if (barBg == null) return;

            Camera cam = ScreenFx.Cam;
            // Every bar is hidden when there is no camera, bars are switched off, the creature is
            // dead or dying, there is no property block, or either cinematic is running.
            if (cam == null || !Plugin.KaijuBarsOn || dead || dying || mpb == null || EyeCinema.Active || RoarCinema.Active)
            {
                barBg.enabled = false;
                barFill.enabled = false;
                UltBar.Hide(ultBar);
                return;
            }

            Transform camT = cam.transform;
            float w = 4.6f * S;
            float h = 0.3f * S;
            // Assuming hp stays within 0..maxHp, frac runs from 0 to 1. At 50 of 100 it is 0.5,
            // which puts the fill colour halfway between red and green.
            float frac = hp / maxHp;

            Vector3 anchor = C + Vector3.up * (4.5f * S);

            // The backing is 5% wider and 50% taller than the fill, so it frames it.
            PutBar(barBg, camT, anchor, w * 1.05f, h * 1.5f, 1f, Pal.A(Pal.Ink, 0.65f));
            // The fill flashes white while hurtT is positive. Otherwise it lerps from red when
            // empty to green when full.
            PutBar(barFill, camT, anchor, w, h, frac, hurtT > 0f
                ? Color.white
                : Color.Lerp(new Color(0.95f, 0.2f, 0.15f), new Color(0.35f, 0.9f, 0.4f), frac));

            float crit = 0.2f;
            // The ultimate fills fully at 20% health, or at 50% once Ultimate.Elapsed reaches 25.
            // For example, at frac 0.6 with cost 0.5 the fill is 0.4 / 0.5 = 0.8.
            float cost = Ultimate.Elapsed >= 25f ? 0.5f : crit;
            // The ultimate bar sits 1.1 bar heights below the health bar along camera up and is
            // 40% as tall. Its ready flag needs CanUlt plus either health at or under 20% or
            // Ultimate.Forced.
            UltBar.Show(ref ultBar, root, u, camT, anchor - camT.up * (h * 1.1f), w, h * 0.4f,
                Mathf.Clamp01((1f - frac) / (1f - cost)),
                CanUlt && (hp <= crit * maxHp || Ultimate.Forced(hp, maxHp, ultUsed)), ultUsed);
        }

        // ---------- hit boxes ----------

        // Seven small probe spheres that hug the head, body, abdomen and wings.
        float BoxRadius(int i)
        {
            if (i == 0) return 1.0f * S;   // head
            if (i == 1) return 1.4f * S;   // thorax
            if (i == 2) return 1.2f * S;   // abdomen
            // Indices 3 and 4 get the forewing radius; 5, 6 and anything higher fall through to
            // the hindwing radius.
            if (i < 5) return 2.6f * S;    // forewings
            return 1.5f * S;               // hindwings
        }

        void BuildBoxes()
        {
            // The spheres need the unit's GameObject as their parent.
            if (u == null || u.go == null) return;

            GameObject g = new GameObject("TAE_MothraBody");
            boxRoot = g.transform;
            // With worldPositionStays false, boxRoot adopts the parent's frame and inherits its
            // scale.
            boxRoot.SetParent(u.go.transform, false);

            // Divide by the lossy scale so the radius ends up in world units.
            Vector3 ls = boxRoot.lossyScale;
            // The largest absolute axis of the lossy scale is used, floored at 0.01. At scale 2
            // the thorax sphere gets a local radius of 0.7 S, which is 1.4 S in the world.
            float inv = Mathf.Max(0.01f, Mathf.Max(Mathf.Abs(ls.x), Mathf.Max(Mathf.Abs(ls.y), Mathf.Abs(ls.z))));

            // The spheres take the layer of the main collider's object when there is one,
            // otherwise the unit's own layer.
            int lay = u.main != null ? u.main.gameObject.layer : u.go.layer;
            Vector3 home = u.Center;
            for (int i = 0; i < 7; i++)
            {
                GameObject o = new GameObject("part" + i) { layer = lay };
                o.transform.SetParent(boxRoot, false);
                o.transform.position = home;
                // A kinematic body without gravity lets PlaceBoxes drive it with MovePosition,
                // while physics never pushes it.
                Rigidbody rb = o.AddComponent<Rigidbody>();
                rb.isKinematic = true;
                rb.useGravity = false;
                SphereCollider col = o.AddComponent<SphereCollider>();
                col.radius = BoxRadius(i) / inv;
                // HyBox tags each sphere with this owner and its part index.
                HyBox hb = o.AddComponent<HyBox>();
                hb.owner = this;
                hb.part = i;
                // boxRb and boxCol must each hold at least seven entries.
                boxRb[i] = rb;
                boxCol[i] = col;
            }
        }

        void PlaceBoxes()
        {
            // poseSet is set only at the end of UpdatePose, so the spheres never move to joints
            // that have not been built yet.
            if (boxRoot == null || !poseSet) return;
            for (int i = 0; i < 7; i++)
            {
                if (boxRb[i] == null) continue;
                // Parts 3 and 4 sample wings 0 and 1 at 0.5; parts 5 and 6 sample wings 2 and 3 at
                // 0.55.
                Vector3 pt;
                // While gone, every sphere is parked 80 units below pos.
                if (gone) pt = pos + Vector3.down * 80f;
                else if (i == 0) pt = HeadPos;
                else if (i == 1) pt = joint[0];
                else if (i == 2) pt = joint[6]; // abdomen
                else pt = WingPoint(i - 3, (i < 5) ? 0.5f : 0.55f);
                boxRb[i].MovePosition(pt);
            }
        }

        // ---------- movement helpers ----------

        // Frame-rate independent exponential ease toward a yaw/position.
        static float Damp(float rate, float dt) { return 1f - Mathf.Exp(-rate * dt); }

        /// <summary>
        /// Turns yaw toward the horizontal direction of at, by at most rate degrees per second.
        /// Targets within 0.5 units horizontally are ignored, because their direction is
        /// unreliable. Atan2(x, z) measures yaw from +Z.
        /// </summary>
        void TurnTo(Vector3 at, float rate, float dt)
        {
            Vector3 d = at - pos;
            d.y = 0f;
            if (d.sqrMagnitude > 0.25f)
                yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, rate * dt);
        }

        /// <summary>
        /// The child's world rotation is the parent's world rotation times its local rotation. Its
        /// joint is the parent's joint plus the S-scaled rest offset, rotated by the parent. The
        /// parent's slots must already hold this frame's values.
        /// </summary>
        void Chain(int i)
        {
            int p = Parent[i];
            world[i] = world[p] * local[i];
            joint[i] = joint[p] + world[p] * (restOff[i] * S);
        }

        // ---------- pose ----------

        void UpdatePose(float dt)
        {
            if (root == null || skin == null) return;
            // A floor on dt keeps the velocity and yaw-rate divisions finite.
            if (dt <= 0f) dt = 0.0001f;

            // Ground: measured every frame; re-latch on a big vertical jump
            // so she never cuts through or dangles.
            float gy = GroundAt(new Vector3(pos.x, groundY + alt, pos.z));
            // A jump of more than 30 S re-latches instantly. Otherwise groundY eases toward the
            // measured height at rate 12 when grounded and 3 in flight.
            groundY = Mathf.Abs(gy - groundY) > 30f * S ? gy : Mathf.Lerp(groundY, gy, Damp(grounded ? 12f : 3f, dt));
            // Altitude is never allowed below 60% of StandH.
            alt = Mathf.Max(alt, StandH * 0.6f);

            // Measured velocity and acceleration produce angle TARGETS that
            // feed the springs; the pose is never set from them directly.
            Vector3 t = T3;
            Vector3 dtT = t - lastT;
            // A move of more than 14 S in one frame is treated as a teleport and contributes no
            // velocity.
            if (dtT.magnitude > 14f * S) dtT = Vector3.zero;
            lastT = t;
            vel3 = Vector3.Lerp(vel3, dtT / dt, Damp(10f, dt));
            // Acceleration comes from the frame-to-frame change in smoothed velocity and is capped
            // at 160 S.
            Vector3 acc = Vector3.ClampMagnitude((vel3 - lastVel3) / dt, 160f * S);
            lastVel3 = vel3;
            bodySpeed = vel3.magnitude;
            Quaternion yawQ = Quaternion.Euler(0f, yaw, 0f);
            // lv is velocity in the yaw frame: x is sideways, y is climb, z is forward.
            Vector3 lv = Quaternion.Inverse(yawQ) * vel3;
            accS.To(Quaternion.Inverse(yawQ) * acc, 3.0f, 0.8f, dt);

            // DeltaAngle wraps, so a turn from 359 to 1 degree reads as +2, not -358.
            float yawRate = Mathf.DeltaAngle(lastYawP, yaw) / dt;
            lastYawP = yaw;
            yawRateS = Mathf.Lerp(yawRateS, Mathf.Clamp(yawRate, -400f, 400f), Damp(5f, dt));
            // Horizontal speed is normalised: 0 at rest and 1 at 24 S or more, so 12 S gives 0.5.
            float spdN = Mathf.Clamp01(new Vector2(lv.x, lv.z).magnitude / (24f * S));

            float pitchT, bankT;
            // A scripted attitude takes priority over both the grounded and the flight rules.
            if (poseOwn)
            {
                // A script owns attitude.
                pitchT = pitchAdd;
                bankT = bankAdd;
            }
            else if (grounded)
            {
                // Level on her feet, nose slightly up.
                pitchT = 6f + pitchAdd;
                bankT = bankAdd;
            }
            else
            {
                // In flight: pitch and bank follow speed, climb, turn rate and slip.
                pitchT = Mathf.Lerp(34f, 6f, spdN)
                       + Mathf.Clamp(lv.y / (20f * S), -1f, 1f) * 22f * spdN
                       + pitchAdd - Mathf.Clamp(accS.x.z * 0.02f, -14f, 14f);
                // Pitch runs from 34 degrees at rest to 6 at full speed. Climb adds up to ±22
                // scaled by speed, and forward acceleration takes off up to 14. For bank, a yaw
                // rate of 100 at spdN 0.5 gives 100 × 0.22 × 0.9 = 19.8 degrees, plus 16 per 14 S
                // of sideslip, clamped to ±62.
                bankT = Mathf.Clamp(yawRateS * 0.22f * (0.4f + spdN) + lv.x / (14f * S) * 16f, -62f, 62f) + bankAdd;
            }
            pitchS.To(pitchT, 2.6f, 0.75f, dt);
            bankS.To(bankT, 2.8f, 0.7f, dt);

            // Spasm offsets only decay here, toward zero at rate 5.
            spasmPitch = Mathf.Lerp(spasmPitch, 0f, Damp(5f, dt));
            spasmRoll = Mathf.Lerp(spasmRoll, 0f, Damp(5f, dt));
            spasmYaw = Mathf.Lerp(spasmYaw, 0f, Damp(5f, dt));

            // Sink bob: a damped spring back to zero.
            sinkVel += (-sink * 60f - sinkVel * 9f) * dt;
            // The sink spring has stiffness 60 and damping 9, and its offset is held within ±1.5
            // S.
            sink = Mathf.Clamp(sink + sinkVel * dt, -1.5f * S, 1.5f * S);

            // Hold and fold are blend weights, so their targets are clamped to 0..1.
            holdS.To(Mathf.Clamp01(wingHold), 3.2f, 0.8f, dt);
            sweepS.To(wingSweep, 3.0f, 0.8f, dt);
            foldS.To(Mathf.Clamp01(wingFold), 2.2f, 0.9f, dt);
            ampS.To(flapAmp, 3.0f, 0.9f, dt);
            midS.To(flapMid, 3.0f, 0.9f, dt);

            abdS.To(abdCurl, 3.2f, 0.7f, dt);
            // Abdomen sway trails the yaw rate and the lateral acceleration.
            abdSwayS.To(
                abdSway - yawRateS * 0.05f - accS.x.x * 0.05f,
                2.2f, 0.45f, dt);

            stingS.To(Mathf.Clamp01(stingK), 5f, 0.75f, dt);
            glowS.To(Mathf.Clamp01(bodyGlow), 3f, 1f, dt);
            eyeS.To(Mathf.Clamp01(eyeK), 4f, 1f, dt);

            // Antenna and leg lag deflect to acceleration and pitch rate,
            // never to speed.
            antLag.To(new Vector3(-accS.x.z * 0.25f + pitchS.v * 0.04f, 0f, -accS.x.x * 0.25f), 3.4f, 0.3f, dt);
            legLag.To(new Vector3(-accS.x.z * 0.12f, 0f, -accS.x.x * 0.12f), 2.6f, 0.4f, dt);
            // breath is an ever-growing phase advancing 1.6 radians per second, and it drives the
            // idle sines.
            breath += dt * 1.6f;

            // A non-finite attitude resets the spring stores so the pose
            // builds clean this frame; legs snap to fresh targets.
            if (float.IsNaN(pitchS.x + bankS.x + sink + antLag.x.x + legLag.x.x + accS.x.x + abdS.x + abdSwayS.x + holdS.x))
            {
                // Summing lets a single IsNaN test catch a NaN in any of the nine values. Only the
                // listed springs and velocities are rebuilt here.
                pitchS = new OrSpring();
                bankS = new OrSpring();
                antLag = new OrSpring3();
                legLag = new OrSpring3();
                accS = new OrSpring3();
                abdS = new OrSpring();
                abdSwayS = new OrSpring();
                holdS = new OrSpring();
                sink = 0f;
                sinkVel = 0f;
                vel3 = Vector3.zero;
                lastVel3 = Vector3.zero;
                // Clearing legSet makes PoseLeg re-latch each leg spring at its rest tip.
                for (int i = 0; i < 6; i++) legSet[i] = false;
            }
            // air is 0 on the ground. In flight it is 1 minus the hold blend, so holding the wings
            // fades the flap-driven motion.
            float air = grounded ? 0f : 1f - holdS.x;

            // Flap rates above 1.9 cycles/s are taxed so the stroke never buzzes.
            float fe = flapRate <= 1.9f ? flapRate : 1.9f + (flapRate - 1.9f) * 0.38f;
            // Above 1.9 cycles per second only 38% of the excess counts, so a rate of 3 becomes
            // 1.9 + 1.1 × 0.38 = 2.318. The effective rate then eases toward that value and is
            // never negative.
            rateEff = Mathf.Lerp(rateEff, Mathf.Max(0f, fe), Damp(2.2f, dt));
            // The phase advances 2π per cycle and is wrapped into [0, 2π).
            flapPhase = Mathf.Repeat(flapPhase + rateEff * dt * Mathf.PI * 2f, Mathf.PI * 2f);
            float sn = Stroke(0f);
            float cs = StrokeVel(0f);

            // downBeat is true only on the frame the stroke crosses above 0.97, and only while
            // mostly airborne and flapping faster than 0.3.
            downBeat = air > 0.4f && rateEff > 0.3f && lastStroke <= 0.97f && sn > 0.97f;
            lastStroke = sn;

            // Body lift pulse follows stroke VELOCITY, scaled down as she
            // flies fast.
            float bodyPulse = -cs * 0.34f * S * air * Mathf.Clamp01(ampS.x / 50f) * (1f - 0.5f * spdN);

            // Pitch is kept within ±89 degrees, short of vertical.
            float pitch = Mathf.Clamp(pitchS.x + spasmPitch, -89f, 89f);
            // Negative pitch about X raises the nose. Spasm yaw is limited to ±30, and roll is the
            // negated sum of bank, spasm and spin.
            bodyQ = yawQ * Quaternion.Euler(-pitch, Mathf.Clamp(spasmYaw, -30f, 30f), -(bankS.x + spasmRoll + spin));
            world[0] = bodyQ;
            // The root joint rides the smoothed position, raised by the flap pulse and the sink
            // offset.
            joint[0] = t + Vector3.up * (bodyPulse + sink);

            // AimHead must set local[1] before Chain(1) reads it.
            AimHead(dt);
            Chain(1);
            headDir = (world[1] * Vector3.forward).normalized;

            // Palpi forward, swaying from acceleration.
            local[2] = Quaternion.Euler(antLag.x.x + 4f * Mathf.Sin(breath * 1.3f), 0f, antLag.x.z);
            local[3] = Quaternion.Euler(antLag.x.x + 4f * Mathf.Sin(breath * 1.3f + 1f), 0f, antLag.x.z);
            Chain(2);
            Chain(3);

            // Abdomen: curls with abdCurl; in flight it counter-pitches
            // against the body, each segment a little more than the last.
            float lift = grounded ? 0f : Mathf.Clamp((pitch - 8f) * 0.2f, -4f, 9f) - pitchS.v * 0.015f;
            for (int i = 0; i < 4; i++)
            {
                // con is 0.7, 0.9, 1.1 and 1.3 for segments 4 to 7. Sway scales 0.4, 0.7, 1.0 and
                // 1.3, and the breath sine lags 0.5 radians per segment, so a wave runs down the
                // abdomen.
                float con = 0.7f + 0.2f * i;
                local[4 + i] = Quaternion.Euler(-(abdS.x + lift) * con + 1.2f * Mathf.Sin(breath - i * 0.5f), abdSwayS.x * (0.4f + 0.3f * i), 0f);
                Chain(4 + i);
            }

            // Ovipositor: rides the last abdomen segment; its scale is the
            // sting extension.
            int rear = 7;
            float ok = Mathf.Clamp01(stingS.x);
            world[8] = world[rear];
            // Bone 8 copies segment 7's rotation and sits at the rest-space offset between their
            // heads, rotated by segment 7.
            joint[8] = joint[rear] + world[rear] * ((restHead[8] - restHead[rear]) * S);
            // The scale is floored at 0.001, so a retracted sting never reaches exactly zero.
            boneK[8] = Mathf.Max(0.001f, ok);

            // Wings.
            for (int w = 0; w < 4; w++) PoseWing(w, sn, cs, air, spdN);

            // Legs and feet.
            if (grounded) StepFeet(dt, yawQ);
            // On grounded frames StepFeet refreshes each leg's aim, weight and direction before
            // the legs are posed.
            for (int i = 0; i < 6; i++) PoseLeg(i, dt);

            // Bones are written only after every joint is built. Setting poseSet then lets
            // PlaceBoxes run.
            WriteBones();
            poseSet = true;

            ShowLight();
            PlaceBoxes();
            // The skin's bounds are centred on the root joint with radius 70 S.
            skin.Bounds(joint[0], 70f * S);
        }

        // Stroke shape: a sine with a cosine phase shear.
        float Stroke(float lag)
        {
            // lag delays the sampled phase. The 0.36 cosine shear warps the sine so the rising and
            // falling halves take unequal time.
            float a = flapPhase - lag;
            return Mathf.Sin(a + 0.36f * Mathf.Cos(a));
        }

        // d(Stroke)/d(flapPhase).
        float StrokeVel(float lag)
        {
            float a = flapPhase - lag;
            // By the chain rule, the derivative of a + 0.36 cos a is 1 - 0.36 sin a. This is the
            // rate per radian of phase; multiplying by 2π × rateEff gives it per second.
            return Mathf.Cos(a + 0.36f * Mathf.Cos(a)) * (1f - 0.36f * Mathf.Sin(a));
        }

        void PoseWing(int w, float sn, float cs, float beat, float fast)
        {
            // w runs 0 to 3. Even wings get sign -1 and odd wings +1, which mirrors every angle
            // below; wings 2 and 3 are the hind pair.
            int a = WingRoot[w];
            bool even = (w % 2) == 0;
            bool hind = w >= 2;
            float sg = even ? -1f : 1f;
            // Hind wings run a phase behind the fore pair.
            float ph = hind ? 0.62f : 0f;
            // Hind wings sample the stroke 0.62 radians behind the fore pair.
            float rs = hind ? Stroke(ph) : sn;
            float rsv = hind ? StrokeVel(ph) : cs;

            // The wing stage widens the stroke.
            float stg = 1f + 0.08f * wingStage[w];
            // Hind amplitude is 62% of the fore amplitude. Each wing stage adds 8%, so stage 2
            // gives 1.16.
            float angle = ampS.x * (hind ? 0.62f : 1f) * stg;
            // Hind wings centre 6 degrees lower.
            float wStrokeA = midS.x + (hind ? -6f : 0f) + angle * rs;

            // hold: wings settle at the held angle.
            wStrokeA = Mathf.Lerp(wStrokeA, wingHoldAng + (hind ? -8f : 0f), holdS.x);

            // fold: wings tuck up over the back.
            float fold = foldS.x;
            // Fold pulls the stroke angle to 26 for hind wings, or to 30 plus a small breathing
            // sine for fore wings. The constant lift offsets are added after both blends.
            wStrokeA = Mathf.Lerp(wStrokeA, hind ? 26f : 30f + 3f * Mathf.Sin(breath * 0.8f), fold);
            wStrokeA += hind ? MoHwLift : MoFwLift;

            // The sweep about the body's up axis adds up to 22 (fore) or 34 (hind) degrees when
            // folded. Speed adds 14 degrees fore and 8.4 hind.
            float stroke = sweepS.x + (hind ? 10f : 0f) * (1f - fold) * 0f
                + Mathf.Lerp(0f, hind ? 34f : 22f, fold) + 14f * fast * (hind ? 0.6f : 1f);

            // Wing pitch about its own axis follows the stroke velocity.
            float lift = -rsv * 15f * beat * (1f - fold) + 6f * fast;
            // The rotation order is body, then sweep about up, then stroke about forward, then
            // feather about the root's rest axis.
            world[a] = bodyQ
                * Quaternion.AngleAxis(sg * stroke, Vector3.up)
                * Quaternion.AngleAxis(sg * wStrokeA, Vector3.forward)
                * Quaternion.AngleAxis(sg * lift, restAxis[a]);
            // The root joint is placed directly from the body, not through Chain.
            joint[a] = joint[0] + bodyQ * (restHead[a] * S);

            // A ripple runs out along the wing bone chain.
            float deform = angle * beat * (1f - fold) * (1f - holdS.x);
            float prev = rs;
            // Each later bone samples the stroke further behind: 0.42 radians per bone for fore
            // wings and 0.5 for hind. The sample is amplified 12% per step, and the bend is the
            // difference from the previous sample. Bones must chain in order.
            for (int o = 1; o < WingLen[w]; o++)
            {
                float os = Stroke(ph + o * (hind ? 0.5f : 0.42f)) * (1f + 0.12f * o);
                local[a + o] = Quaternion.AngleAxis(sg * deform * (os - prev) * (hind ? 0.85f : 0.75f), Vector3.forward)
                    * Quaternion.AngleAxis(sg * -rsv * 4f * o * beat * (1f - fold), restAxis[a + o]);
                prev = os;
                Chain(a + o);
            }
        }

        void PoseLeg(int i, float dt)
        {
            // Each leg owns four bones from index 9, so leg 0 is 9 to 12 and leg 5 is 29 to 32.
            // Pair 0 holds legs 0 and 1, the pair frontFree exempts.
            int a = 9 + i * 4;
            int pair = i / 2;
            float sg = (i % 2 == 0) ? -1f : 1f;

            // Coxa: swings forward/back about bind pose in flight.
            float swing = grounded ? 0f : 1f;
            Vector3 la = legLag.x;
            float fwd0;
            // In flight the coxa swings -12 degrees for pair 0, 8 for pair 1 and 14 for pair 2.
            switch (pair)
            {
                case 1: fwd0 = 8f; break;
                case 0: fwd0 = -12f; break;
                default: fwd0 = 14f; break;
            }
            local[a] = Quaternion.Euler(la.x + swing * fwd0, 0f, la.z + sg * swing * 4f);
            Chain(a);

            // Weight eases in/out so a leg never snaps to full reach.
            legWS[i].To(Mathf.Clamp01(legW[i]), 7f, 0.8f, dt);
            float w = Mathf.Clamp01(legWS[i].x);
            // Below a weight of 0.004 the leg is released. Only the bone after the coxa keeps an
            // idle swing, and the rest go to identity.
            if (w < 0.004f)
            {
                legSet[i] = false;
                for (int s = 1; s < 4; s++)
                {
                    local[a + s] = s == 1
                        ? Quaternion.Euler(swing * (pair == 0 ? -10f : 6f) + 2f * Mathf.Sin(breath + i), 0f, 0f)
                        : Quaternion.identity;
                    Chain(a + s);
                }
                return;
            }

            Vector3 ptRest = TipRest[pair];
            // TipRest holds one side, so odd legs mirror x.
            if (i % 2 == 1) ptRest.x = -ptRest.x; // mirrored sides
            Vector3 hip = joint[0] + bodyQ * (ptRest * S);
            Vector3 rest = (bodyQ * (ptRest - restHead[a + 3])).normalized;
            // The target blends from the rest tip toward legAim by the eased weight.
            Vector3 target = Vector3.Lerp(hip, legAim[i], w);

            // Per-leg spring: re-latched at the rest tip when the leg was
            // released; snaps stiffen it.
            if (!legSet[i])
            {
                legS[i].x = hip;
                legS[i].v = Vector3.zero;
                legSet[i] = true;
            }
            // A snap of 1 gives stiffness 16 and damping 0.95. The snap decays at 3 per second, so
            // it is spent in a third of a second.
            float snap = Mathf.Clamp01(legSnap[i]);
            legSnap[i] = Mathf.MoveTowards(legSnap[i], 0f, dt * 3f);
            legS[i].To(target, Mathf.Lerp(5f, 16f, snap), Mathf.Lerp(0.75f, 0.95f, snap), dt);

            // Planted legs solve to the exact target; the others follow the spring.
            Vector3 solve = grounded && (!frontFree || i >= 2) ? target : legS[i].x;

            // The foot direction blends from the rest direction toward legDir by weight. A
            // near-zero legDir is ignored.
            Vector3 dir = legDir[i].sqrMagnitude > 1e-4f
                ? Vector3.Slerp(rest, legDir[i].normalized, w)
                : rest;
            // tip is the tarsus length, so the IK places the ankle one tarsus back from the foot
            // point along dir.
            float tip = (ptRest - restHead[a + 3]).magnitude * S;
            Vector3 tipTarget = solve - dir * tip;

            // The pole leans to the leg's side and upward, and points back for pair 2 and forward
            // otherwise, which sets the knee bend.
            Vector3 pole = bodyQ * new Vector3(sg * 0.8f, 1f, pair == 2 ? -0.4f : 0.2f);

            TwoBone(a + 1, a + 2, a + 3, tipTarget, pole);
            Vector3 captureAxis = world[a + 2] * restAxis[a + 3];
            // The tarsus is turned so its rest axis points along dir, overriding the copy TwoBone
            // left there.
            world[a + 3] = Quaternion.FromToRotation(captureAxis, dir) * world[a + 2];
        }

        // Analytic two-bone IK with a pole vector: a = thigh, b = shin, c = tarsus.
        void TwoBone(int a, int b, int c, Vector3 target, Vector3 pole)
        {
            // joint[a] is rebuilt from its parent first, so its parent must already be posed this
            // frame.
            int p = Parent[a];
            Quaternion pq = world[p];

            joint[a] = joint[p] + pq * (restOff[a] * S);
            Vector3 pa = joint[a];
            float la = restOff[b].magnitude * S;
            float lb = restOff[c].magnitude * S;

            Vector3 chord = target - pa;
            float d = chord.magnitude;
            Vector3 aim = d > 1e-4f ? chord / d : pq * restOff[b].normalized;
            // The reach is clamped so the triangle is always solvable and never fully straight.
            // With la 2, lb 1.5 and S 1 it stays within 0.55..3.48.
            d = Mathf.Clamp(d, Mathf.Abs(la - lb) + 0.05f * S, la + lb - 0.02f * S);

            Vector3 ra = pq * restOff[b];
            Vector3 rb = pq * restOff[c];
            Vector3 planeRef = Vector3.ProjectOnPlane(pole, aim);
            if (planeRef.sqrMagnitude < 1e-6f) planeRef = Vector3.ProjectOnPlane(Vector3.up, aim);
            planeRef.Normalize();
            // By the law of cosines, cut is the distance along the chord to the knee's foot point
            // and h is the knee's height off the chord. With la 2, lb 1.5 and d 3 this gives cut
            // 1.79 and h 0.89.
            float cut = (la * la - lb * lb + d * d) / (2f * d);
            float h = Mathf.Sqrt(Mathf.Max(0f, la * la - cut * cut));
            Vector3 knee = pa + aim * cut + planeRef * h;
            Vector3 tip = pa + aim * d;

            // The normal of the rest bend plane falls back to a cross with up when the rest bones
            // are parallel.
            Vector3 restP = Vector3.Cross(ra, rb);
            Vector3 worldP = Vector3.Cross(knee - pa, tip - knee);
            if (restP.sqrMagnitude < 1e-8f) restP = Vector3.Cross(ra, Vector3.up);
            if (worldP.sqrMagnitude < 1e-8f) worldP = restP;

            // applyA maps the rest frame (bone direction, bend normal) onto the solved one,
            // keeping the bone's twist relative to the bend plane.
            Quaternion applyA = Quaternion.LookRotation(knee - pa, worldP) * Quaternion.Inverse(Quaternion.LookRotation(ra, restP));
            world[a] = applyA * pq;
            joint[b] = pa + world[a] * (restOff[b] * S);

            Vector3 rbW = world[a] * restOff[c];
            // The rest plane normal is carried through the thigh's new rotation.
            Vector3 rpW = world[a] * Quaternion.Inverse(pq) * restP;
            Quaternion applyB = Quaternion.LookRotation(tip - joint[b], worldP) * Quaternion.Inverse(Quaternion.LookRotation(rbW, rpW));
            world[b] = applyB * world[a];
            joint[c] = joint[b] + world[b] * (restOff[c] * S);
            // The tarsus inherits the shin rotation here.
            world[c] = world[b];
        }

        void AimHead(float dt)
        {
            // The look point comes first from headLook while headBusy. Otherwise it is the
            // target's aim point, or 20 units ahead of the body.
            Vector3 look = headBusy ? headLook : (target != null && target.unit != null
                ? Behemoth.Aim(target)
                : joint[0] + bodyQ * Vector3.forward * 20f);
            Vector3 hp = joint[0] + bodyQ * (restOff[1] * S);
            // The look vector is expressed in the body frame before the neck limits are applied.
            Vector3 loc = Quaternion.Inverse(bodyQ) * (look - hp);

            float ty = Neck.Yaw(loc, headYawS.x, 58f);
            float tp = Neck.Pitch(loc, 42f, 50f);
            headYawS.To(ty, 3.5f, 0.8f, dt);
            headPitchS.To(tp, 3.5f, 0.8f, dt);
            // After the springs step, yaw is held to ±64 degrees and pitch to -46..54.
            headYawS.x = Mathf.Clamp(headYawS.x, -64f, 64f);
            headPitchS.x = Mathf.Clamp(headPitchS.x, -46f, 54f);
            // The head rolls against its yaw by 15%.
            local[1] = Quaternion.Euler(headPitchS.x, headYawS.x, -headYawS.x * 0.15f);
        }

        void WriteBones()
        {
            for (int i = 0; i < BoneN; i++)
            {
                Transform tr = boneT[i];
                tr.position = joint[i];
                // world holds rotation relative to the bind pose, so restRot is applied after it.
                tr.rotation = world[i] * restRot[i];
                // boneK scales individual bones; bone 8's value carries the sting extension.
                float s = S * boneK[i];
                tr.localScale = i == 8 ? new Vector3(s, s, s) : new Vector3(s, s, s);
            }
        }

        // ---------- feet: velocity-predicted footfall ----------

        void ResetFeet()
        {
            // Clearing these makes the next StepFeet latch each foot at its current target, and
            // makes PoseLeg re-latch its leg spring.
            for (int i = 0; i < 6; i++)
            {
                feet[i].set = false;
                feet[i].stepT = -1f;
                legSet[i] = false;
            }
        }

        // Tripod gait: legs 0,3,4 and 1,2,5 step as two groups, re-planted
        // when a latched foot drifts more than 0.9 S from its target and no
        // foot is mid-step.
        void StepFeet(float dt, Quaternion yawQ)
        {
            gaitT += dt;

            bool anyStepping = false;
            // anyStepping is captured before the loop, so a step that finishes this frame still
            // blocks a new trigger until next frame.
            for (int i = 0; i < 6; i++) if (feet[i].stepT >= 0f) anyStepping = true;

            float worst = 0f;
            int worstGrp = 0;
            for (int i = 0; i < 6; i++)
            {
                Tread6 f = feet[i];
                int pair = i / 2;
                float sg = (i % 2 == 0) ? -1f : 1f;
                Vector3 ptRest = TipRest[pair];

                // The foot target sits 0.7 S further out than the rest tip and at 80% of its rest
                // z, rotated by yaw and led by 0.12 s of horizontal velocity. At 10 units per
                // second forward it lands 1.2 units ahead.
                Vector3 target = OnGround(new Vector3(pos.x, groundY, pos.z) + yawQ * (new Vector3(sg * (Mathf.Abs(ptRest.x) + 0.7f), 0f, ptRest.z * 0.8f) * S) + new Vector3(vel3.x, 0f, vel3.z) * 0.12f);

                if (!f.set) { f.cur = target; f.set = true; f.stepT = -1f; }

                if (f.stepT >= 0f)
                {
                    // A step lasts 0.16 s and eases with smoothstep. It chases the moving target
                    // and arcs up to 0.7 S at its midpoint.
                    f.stepT += dt / 0.16f;
                    float u = Mathf.Clamp01(f.stepT);
                    f.to = target;
                    f.cur = Vector3.Lerp(f.from, f.to, u * u * (3f - 2f * u));
                    f.cur += Vector3.up * (Mathf.Sin(u * Mathf.PI) * 0.7f * S);
                    if (f.stepT >= 1f)
                    {
                        f.stepT = -1f;
                        f.cur = f.to;
                        // Half of the landings, on average, raise a dust puff.
                        if (Random.value < 0.5f)
                            Fx3D.DustPuff(f.cur + Vector3.up * 0.1f, 0.6f * S * Titans.Smoke);
                    }
                }
                else
                {
                    float dist = Hydra.Flat(f.cur, target);
                    // (pair + i % 2) % 2 puts legs 0, 3 and 4 in group 0 and legs 1, 2 and 5 in
                    // group 1.
                    if (dist > worst) { worst = dist; worstGrp = (pair + (i % 2)) % 2; }
                }

                // frontFree: only the four rear feet plant.
                if (!frontFree || i >= 2)
                {
                    // While frontFree is set, legs 0 and 1 skip these writes, so their aim comes
                    // from elsewhere.
                    legAim[i] = f.cur;
                    legW[i] = 1f;
                    // The foot direction is mostly downward, tilted 0.35 outward and 0.3 forward,
                    // or 0.4 back for pair 2.
                    legDir[i] = (Vector3.down + yawQ * new Vector3(sg * 0.35f, 0f, pair == 2 ? -0.4f : 0.3f)).normalized;
                }
            }

            // A new step needs no foot mid-step, a worst drift over 0.9 S, and more than 0.1 s
            // since the last trigger.
            if (!anyStepping && worst > 0.9f * S && gaitT > 0.1f)
            {
                gaitT = 0f;
                for (int i = 0; i < 6; i++)
                {
                    int grp = (i / 2 + i % 2) % 2;
                    if (grp == worstGrp)
                    {
                        feet[i].stepT = 0f;
                        feet[i].from = feet[i].cur;
                    }
                }
            }
        }

        // ---------- light ----------

        void ShowLight()
        {
            float eye = eyeS.x + (hurtT > 0f ? 0.5f : 0f);
            // Each tint is re-sent only when its value moves past a threshold, so steady values
            // cost nothing per frame.
            if (Mathf.Abs(eye - eyeShown) > 0.02f)
            {
                eyeShown = eye;
                // While dying, the eye emission fades to zero over two seconds of deathT.
                // Otherwise it is 0.9 + 2.4 × eye, and being hurt adds 0.5 to eye.
                skin.TintGroup(192, Color.white,
                    MoPal.Sky * (dying ? Mathf.Max(0f, 1f - deathT * 0.5f) : 0.9f + 2.4f * eye));
            }

            float g = glowS.x;
            if (Mathf.Abs(g - bodyGlowShown) > 0.02f)
            {
                bodyGlowShown = g;
                Color bodyTint = Color.Lerp(Color.white, new Color(1.9f, 1.6f, 1f), g);
                Color bodyEm = MoPal.Gold * (1.3f * g);
                skin.TintGroup(190, bodyTint, bodyEm);
                skin.TintGroup(191, bodyTint, bodyEm);
            }

            float stg = Mathf.Clamp01(stingS.x);
            // The sting emission is zero below 0.02. Above that it pulses at 18 radians per
            // second, scales with extension and adds twice the body glow.
            float st = stg < 0.02f ? 0f : 0.9f + 2.2f * stg + 0.6f * Mathf.Sin(Time.time * 18f) * stg + 2f * g;
            if (Mathf.Abs(st - stingShown) > 0.05f)
            {
                stingShown = st;
                skin.TintGroup(193, Color.Lerp(Color.white, new Color(1.6f, 1.4f, 0.9f), stg), MoPal.GoldHot * st);
            }

            for (int w = 0; w < 4; w++)
            {
                // Each wing adds 35% of the body glow to its own glow, scaled by wingLife.
                float wg = Mathf.Clamp01(wingGlow[w] + 0.35f * g) * wingLife;
                if (Mathf.Abs(wg - glowShown[w]) < 0.02f) continue;
                glowShown[w] = wg;
                // Weathering floor: as life drains the wings grey and dim.
                Color ver = Color.Lerp(Color.white, new Color(1.7f, 1.5f, 1.15f), wg)
                    * Mathf.Lerp(0.35f, 1f, wingLife);
                ver.a = 1f;
                Color em = Color.Lerp(MoPal.Sky * 0.12f, MoPal.Gold * 1.8f, wg) * wingLife;
                // Each wing drives sixteen consecutive groups from 200 + w × 16, so wing 0 covers
                // 200 to 215 and wing 3 covers 248 to 263.
                for (int k = 0; k < 4; k++)
                    for (int cc = 0; cc < 4; cc++)
                        skin.TintGroup(200 + w * 16 + k * 4 + cc, ver, em);
                // Wing 0's glow also drives groups 280 to 283.
                if (w == 0)
                {
                    for (int q = 0; q < 4; q++)
                        skin.TintGroup(280 + q, Color.white,
                            Color.Lerp(new Color(0.2f, 0.42f, 0.36f), MoPal.GoldHot, wg) * (0.8f + 1.6f * wg) * wingLife);
                }
            }
        }

        void ShowTears(int w)
        {
            // In each of the four rows, columns 1 to 3 stay visible only while the column number
            // exceeds wingStage[w]. Stage 0 shows all three, stage 3 hides all three, and column 0
            // is never touched.
            for (int r = 0; r < 4; r++)
                for (int c = 1; c < 4; c++)
                    skin.SetGroupVisible(200 + w * 16 + r * 4 + c,
                        c > wingStage[w]);
        }

        // ---------- choreography ----------

        internal bool CinemaReady { get { return Fighting && !busy && downT <= 0f && !cineHeld && !held && !inSky && !gone; } }

        internal Vector3 CinemaFace { get { return HeadPos; } }

        internal bool CinemaHold()
        {
            // Unlike CinemaReady, this does not refuse when busy; it interrupts the current action
            // instead.
            if (!Fighting || downT > 0f || held || inSky) return false;
            if (!Combat.May(u)) return false;
            if (busy) Interrupt();
            // Unscaled time keeps the cinematic's clock independent of time scale.
            cineAt = Time.unscaledTime;
            cineRoar = -1f;
            // The look point is set 30 S ahead of the body centre.
            cineLook = BodyCenter + fwd * (30f * S);
            StartCoroutine(Run(CinemaHeld()));
            Combat.Bind(u, Combat.Kind.Cinema);
            return true;
        }
    }
}
