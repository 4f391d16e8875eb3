/*
 * Builds a procedural skeleton for the Space Godzilla kaiju, poses it every frame, and keeps its
 * hit spheres and overhead bars in step with that pose. BuildModel reads rest transforms from the
 * skinned model once and derives per-bone rest offsets, which Chain then uses to place each joint
 * relative to its parent. BuildBoxes attaches nine kinematic sphere colliders to the unit.
 * UpdatePose smooths ground height, velocity and acceleration, drives springs for pitch, bank, jaw
 * and other blends, and writes torso, head, crystals, sails, arms, legs and tail in
 * parent-before-child order. It then sets poseSet, and until that happens several accessors fall
 * back to coarse positions.
 */
using BepInEx;
using UnityEngine;

namespace FennoVio
{
    internal partial class SpaceGodzilla : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        /// <summary>
        /// Uses the cached tail point tp[12] once both pose and tail are initialised; before that
        /// it estimates a point twelve scaled units behind P3 along fwd.
        /// </summary>
        private Vector3 TailTip => poseSet && tailInit ? tp[12] : P3 - fwd * (12f * S);

        internal Vector3 HandPoint(int side) => Hand(side);
        internal Vector3 TailPointAt(int i) => TailPoint(i);
        /// <summary>
        /// Returns C for both sides until the first pose; after that it returns the shoulder joint
        /// raised by one scale unit.
        /// </summary>
        internal Vector3 ShoulderPoint(int side) => poseSet ? joint[side == 0 ? ShL : ShR] + Vector3.up * S : C;

        /// <summary>
        /// Probes from six scaled units above the higher of the point and the current groundY, so a
        /// point slightly under the smoothed ground still finds the surface. A NaN result falls
        /// back to groundY.
        /// </summary>
        private float GroundAt(Vector3 p)
        {
            float g = Fx3D.Floor(new Vector3(p.x, Mathf.Max(p.y, groundY) + 6f * S, p.z));
            return float.IsNaN(g) ? groundY : g;
        }

        private Vector3 OnGround(Vector3 p) => new Vector3(p.x, GroundAt(p), p.z);
        /// <summary>
        /// Rotates the push into the yaw-only body frame. The forward part goes into pitch with its
        /// sign negated and the sideways part goes into roll: a forward push of amount 1 adds -10
        /// to spasmPitch. UpdatePose decays both values back toward zero.
        /// </summary>
        private void Jolt(Vector3 worldDir, float amount)
        {
            Vector3 l = Quaternion.Inverse(Quaternion.Euler(0f, yaw, 0f)) * worldDir;
            spasmPitch += -l.z * amount * 10f;
            spasmRoll += l.x * amount * 12f;
        }

        /// <summary>
        /// For each bone, column 3 of the rest matrix gives the head position, and columns 2 and 1
        /// give the forward and up vectors of the rest rotation. Must run before UpdatePose,
        /// because Chain and the IK read restOff and restAxis.
        /// </summary>
        private void BuildModel()
        {
            root = new GameObject("TAE_SpaceGodzilla").transform;
            mpb = new MaterialPropertyBlock();
            skin = new ModelSkin("SpaceGodzilla", root);
            for (int i = 0; i < BoneN; i++)
            {
                boneT[i] = skin.Bone(BoneName[i]);
                Matrix4x4 m = skin.Rest(BoneName[i]);
                restHead[i] = m.GetColumn(3);
                restRot[i] = Quaternion.LookRotation(m.GetColumn(2), m.GetColumn(1));
                restAxis[i] = restRot[i] * Vector3.forward;
                boneK[i] = 1f;
                local[i] = Quaternion.identity;
                world[i] = Quaternion.identity;
            }
            // Runs as a second pass because it needs every restHead filled. Root bones (Parent
            // below zero) get a zero offset.
            for (int c = 0; c < BoneN; c++)
                restOff[c] = Parent[c] < 0 ? Vector3.zero : restHead[c] - restHead[Parent[c]];

            for (int i = 0; i < shown.Length; i++) shown[i] = -1f;
            // The unit quad is centred on the origin and built only while barQuad is still null;
            // after that it is reused.
            if (barQuad == null)
            {
                MB m = new MB();
                int i0 = m.V(new Vector3(-.5f, -.5f, 0f), Color.white);
                int i1 = m.V(new Vector3(.5f, -.5f, 0f), Color.white);
                int i2 = m.V(new Vector3(.5f, .5f, 0f), Color.white);
                int i3 = m.V(new Vector3(-.5f, .5f, 0f), Color.white);
                m.Quad(i0, i1, i2, i3);
                barQuad = m.ToMesh("tae_sg_bar");
            }
            // The bars start hidden; PutBar enables them the first time it places one.
            barBg = Bar();
            barFill = Bar();
            barEnergy = Bar();
        }

        private Renderer Bar()
        {
            GameObject g = new GameObject("bar");
            g.transform.SetParent(root, false);
            g.AddComponent<MeshFilter>().sharedMesh = barQuad;
            Renderer r = g.AddComponent<MeshRenderer>();
            r.sharedMaterial = Mats.OverFill;
            r.enabled = false;
            return r;
        }

        /// <summary>
        /// Scales the unit quad to width*frac and shifts it left along the camera's right axis by
        /// half the missing width, so the bar shrinks toward its left edge. With width 5 and frac
        /// 0.4 the quad is 2 wide and centred 1.5 left, spanning -2.5 to -0.5. The scale is floored
        /// at 0.001 so it is never zero.
        /// </summary>
        private void PutBar(Renderer r, Transform cam, Vector3 centre, float width, float height, float frac, Color col)
        {
            frac = Mathf.Clamp01(frac);
            Transform t = r.transform;
            t.position = centre - cam.right * (width * (1f - frac) * 0.5f);
            // Copies the camera rotation so the quad always faces the view.
            t.rotation = cam.rotation;
            t.localScale = new Vector3(Mathf.Max(0.001f, width * frac), height, 1f);
            mpb.SetColor(Mats.ColorId, col);
            r.SetPropertyBlock(mpb);
            if (!r.enabled) r.enabled = true;
        }

        private void UpdateBars()
        {
            if (barBg == null) return;
            Camera cam = ScreenFx.Cam;
            // Hides every bar when there is no camera, bars are switched off, the kaiju is dead or
            // dying, or a cinematic is playing.
            if (cam == null || !Plugin.KaijuBarsOn || dead || dying || mpb == null || EyeCinema.Active ||
                RoarCinema.Active)
            {
                barBg.enabled = false;
                barFill.enabled = false;
                barEnergy.enabled = false;
                if (barCosmos != null) barCosmos.enabled = false;
                UltBar.Hide(ultBar);
                return;
            }

            Transform c = cam.transform;
            float width = 5f * S;
            float height = 0.3f * S;
            float hp01 = hp / maxHp;
            // Anchors above joint 4 once posed, otherwise above C.
            Vector3 centre = (poseSet ? joint[4] : C) + Vector3.up * (3.2f * S);
            PutBar(barBg, c, centre, width * 1.05f, height * 1.5f, 1f, Pal.A(Pal.Ink, 0.65f));
            // White while hurtT is positive, lavender while healing, and otherwise a blend from
            // red toward green by health fraction.
            PutBar(barFill, c, centre, width, height, hp01,
                hurtT > 0f ? Color.white : healT > 0f ? new Color(0.85f, 0.7f, 1f) :
                Color.Lerp(new Color(0.95f, 0.2f, 0.15f), new Color(0.35f, 0.9f, 0.4f), hp01));
            // The fraction is crystals.Count / 12; PutBar clamps it, so twelve or more crystals
            // show a full bar.
            PutBar(barEnergy, c, centre - c.up * (height * 1.1f), width, height * 0.35f, crystals.Count / 12f, Pal.A(SgPal.Psy, 0.95f));
            CosmosBar(c, centre - c.up * (height * 1.1f), width, height);
        }

        /// <summary>
        /// Radius per body part, indexed the same way as BoxAt. Index 8 and anything else take the
        /// default of 0.9 S.
        /// </summary>
        private float BoxRadius(int i)
        {
            switch (i)
            {
                case 0: return 1.0f * S;
                case 1: return 1.9f * S;
                case 2: return 1.7f * S;
                case 3:
                case 4: return 1.1f * S;
                case 5:
                case 6: return 0.8f * S;
                case 7: return 1.1f * S;
                default: return 0.9f * S;
            }
        }

        private void BuildBoxes()
        {
            // Does nothing without a unit GameObject to parent to.
            if (u == null || u.go == null) return;
            GameObject holder = new GameObject("TAE_SpaceGodzillaBody");
            boxRoot = holder.transform;
            boxRoot.SetParent(u.go.transform, false);
            Vector3 s = boxRoot.lossyScale;
            // Largest absolute axis of the lossy scale, floored at 0.01. Dividing each radius by
            // it keeps the world-space radius equal to BoxRadius under a scaled parent.
            float size = Mathf.Max(0.01f, Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))));
            int layer = u.main != null ? u.main.gameObject.layer : u.go.layer;
            Vector3 at = u.Center;
            // Creates nine parts on the unit's layer, all starting at u.Center until PlaceBoxes
            // moves them. Each HyBox records this owner and its part index.
            for (int i = 0; i < 9; i++)
            {
                GameObject box = new GameObject("part" + i) { layer = layer };
                box.transform.SetParent(boxRoot, false);
                box.transform.position = at;
                Rigidbody rb = box.AddComponent<Rigidbody>();
                // Kinematic with no gravity, so the body only moves when PlaceBoxes calls
                // MovePosition.
                rb.isKinematic = true;
                rb.useGravity = false;
                SphereCollider collider = box.AddComponent<SphereCollider>();
                collider.radius = BoxRadius(i) / size;
                HyBox owner = box.AddComponent<HyBox>();
                owner.owner = this;
                owner.part = i;
                boxRb[i] = rb;
                boxCol[i] = collider;
            }
        }

        private Vector3 BoxAt(int i)
        {
            switch (i)
            {
                case 0: return HeadPos;
                // Parts 3 and 4 below sit about 0.96 S along each shoulder bone's posed rest axis
                // rather than on the joint itself.
                case 1: return joint[2] + world[2] * (new Vector3(0f, .2f, .4f) * S);
                case 2: return joint[1];
                case 3: return joint[ShL] + world[ShL] * (restAxis[ShL] * (0.9565f * S));
                case 4: return joint[ShR] + world[ShR] * (restAxis[ShR] * (0.9565f * S));
                case 5: return joint[9];
                case 6: return joint[12];
                case 7: return joint[23];
                default: return joint[28];
            }
        }

        private void PlaceBoxes()
        {
            // Skipped until the skeleton has been posed at least once, because BoxAt reads joint
            // and world.
            if (boxRoot == null || !poseSet) return;
            for (int i = 0; i < 9; i++)
            {
                if (boxRb[i] == null) continue;
                // While gone, parts are parked 80 units below pos instead of following the bones.
                boxRb[i].MovePosition(gone ? pos + Vector3.down * 80f : BoxAt(i));
            }
        }

        /// <summary>
        /// Frame-rate independent lerp factor: rate 8 at dt 1/60 gives 1 - e^-0.133, about 0.125.
        /// </summary>
        private static float Damp(float rate, float dt) => 1f - Mathf.Exp(-rate * dt);

        private void TurnTo(Vector3 at, float rate, float dt)
        {
            Vector3 d = at - pos;
            d.y = 0f;
            // Ignores targets within 0.5 units horizontally, where the heading would be unstable.
            if (d.sqrMagnitude < 0.25f || dt <= 0f) return;
            float n = Mathf.DeltaAngle(yaw, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg);
            // Desired turn speed is 3.2 times the angle error, clamped to ±rate. With a 90° error
            // and rate 120, w becomes 120 rather than 288.
            float w = Mathf.Clamp(n * 3.2f, -rate, rate);
            turnVel = Mathf.MoveTowards(turnVel, w, rate * 5f * dt);
            // Caps the step at the remaining error, so the yaw never overshoots the target heading
            // in one frame.
            if (Mathf.Abs(turnVel * dt) > Mathf.Abs(n)) turnVel = n / dt;
            yaw += turnVel * dt;
        }

        /// <summary>
        /// Requires the parent's world rotation and joint position to be already updated this
        /// frame; the rest offset is scaled by S.
        /// </summary>
        private void Chain(int i)
        {
            int p = Parent[i];
            world[i] = world[p] * local[i];
            joint[i] = joint[p] + world[p] * (restOff[i] * S);
        }

        private void Recoil(Vector3 dir, float k)
        {
            // Halves the vertical part of the hit so recoil stays mostly horizontal.
            dir.y *= 0.5f;
            offS.v += dir * (7f * S * k);
            Jolt(dir, 1.4f * k);
            headPitchS.v -= 120f * k;
            // Shifts previous tail points 2 to 12 against dir on a ramp of i/13. Point 12 moves
            // about 0.23 S k, point 2 about 0.04 S k.
            for (int i = 2; i < 13; i++)
                tpPrev[i] -= dir * (0.25f * S * k * i / 13f);
        }

        // ------------------------------------------------------------------ pose

        private void UpdatePose(float dt)
        {
            // Does nothing until BuildModel has created the root and skin.
            if (root == null || skin == null) return;
            // Keeps dt positive so the divisions by dt below stay finite.
            if (dt <= 0f) dt = 1e-4f;

            // Ground
            float floor = GroundAt(P3);
            // Snaps when the floor jumps by more than 30 S. Otherwise it eases, faster in Ground
            // stance (rate 10) than in other stances (rate 3).
            groundY = Mathf.Abs(floor - groundY) > 30f * S ? floor
                : Mathf.Lerp(groundY, floor, Damp(stance == Stance.Ground ? 10f : 3f, dt));

            // Body velocity / acceleration (body frame)
            Vector3 l = P3;
            Vector3 raw = l - lastP;
            // A jump above 14 S in one frame is treated as a teleport and contributes no velocity.
            if (raw.magnitude > 14f * S) raw = Vector3.zero;
            lastP = l;
            vel3 = Vector3.Lerp(vel3, raw / dt, Damp(8f, dt));
            bodySpeed = vel3.magnitude;
            // Acceleration comes from the already smoothed velocity and is clamped to 60 S before
            // smoothing, which keeps single-frame spikes out of lean and sway.
            Vector3 rawAcceleration = (vel3 - lastVel3) / dt;
            lastVel3 = vel3;
            accS = Vector3.Lerp(accS, Vector3.ClampMagnitude(rawAcceleration, 60f * S), Damp(5f, dt));

            Quaternion bodyRotation = Quaternion.Euler(0f, yaw, 0f), worldToBody = Quaternion.Inverse(bodyRotation);
            Vector3 bodyVelocity = worldToBody * vel3, bodyAcceleration = worldToBody * accS;
            // DeltaAngle handles wrap, so crossing 359° to 1° reads as +2° rather than -358°.
            float yawRate = Mathf.DeltaAngle(lastYawP, yaw) / dt; lastYawP = yaw;
            yawRateS = Mathf.Lerp(yawRateS, Mathf.Clamp(yawRate, -300f, 300f), Damp(5f, dt));
            float time = Time.time;

            // Blends
            levS.To(stance == Stance.Ground ? 0f : 1f, .9f, .85f, dt);
            flyS.To((stance == Stance.Flight && FlightAllowed) ? 1f : 0f, .7f, .8f, dt);
            // ground is levitation weight with flight removed: lev 1, fly 0 gives 1, and full
            // flight gives 0.
            float lev = LevK, fly = FlyK, ground = lev * (1f - fly);
            crouchS.To(Mathf.Clamp01(crouch), 2.6f, .7f, dt);
            leanS.To(lean, 2.2f, .65f, dt);
            frustS.To(Mathf.Clamp01(frustration), .8f, 1f, dt);
            float fr = Mathf.Clamp01(frustS.x);

            levStrainShown = Mathf.Lerp(levStrainShown, levStrain, Damp(2.0f, dt));

            float strain = Mathf.Clamp01(levStrainShown) * ground;

            // Walk weight approaches horizontal body speed over 6 S, clamped to 0..1, and only in
            // Ground stance with lev under 0.5; otherwise it eases to zero.
            walkK = Mathf.Lerp(walkK, stance == Stance.Ground && lev < 0.5f
                ? Mathf.Clamp01(new Vector2(bodyVelocity.x, bodyVelocity.z).magnitude / (6f * S)) : 0f, Damp(4f, dt));

            breath += dt * (1.25f + 1.4f * fr + 1.2f * strain);
            flyPhase += dt * (1.6f + 1.4f * Mathf.Clamp01(bodySpeed / (30f * S)));
            weightS.To(weightSide, 2f, 0.7f, dt);

            Vector3 carry = Vector3.zero;
            // weighted tail / balance sway, scaled down toward flight
            carry += bodyRotation * new Vector3((weightS.x * 0.34f * walkK + Mathf.Sin(breath * 0.33f) * 0.14f * (1f - walkK)) * S * (1f - lev), 0f, 0f);
            carry += new Vector3(Mathf.Sin(time * 0.61f) * 0.6f, Mathf.Sin(time * 1.07f) * (0.45f + 0.5f * strain) - strain * 1.2f,
                Mathf.Sin(time * 0.43f + 1f) * 0.45f) * (S * ground);
            // Above 0.2 strain, adds rhythmic downward sags that look like the body struggling to
            // hold up.
            if (strain > 0.2f) carry.y -= Mathf.Max(0f, Mathf.Sin(time * 2.3f)) * strain * 0.9f * S;
            // The body lags opposite its acceleration, capped at 1.4 S.
            carry -= Vector3.ClampMagnitude(new Vector3(accS.x, accS.y * 0.5f, accS.z) * 0.03f, 1.4f * S);
            offS.To(carry, 1.4f, 0.5f, dt);
            // Resets the offset spring if it has gone NaN, so one bad frame does not stick.
            if (float.IsNaN(offS.x.x)) { offS = new OrSpring3(); }

            float pt, bk;
            // When poseOwn is set, pitchAdd and bankAdd are used directly and all procedural lean
            // is bypassed.
            if (poseOwn) { pt = pitchAdd; bk = bankAdd; }
            else
            {
                float dart = Mathf.Clamp(bodyAcceleration.z / (12f * S), -1f, 1f);
                float strafeDart = Mathf.Clamp(-bodyAcceleration.x / (12f * S), -1f, 1f);
                float lean0 = (1f - lev) * (5f + dart * 8f + walkK * 6f + Mathf.Sin(gaitPhase * 2f) * 2.5f * walkK);
                float lean1 = ground * (Mathf.Clamp(bodyVelocity.z / (12f * S), -1f, 1f) * 12f + dart * 10f
                            + Mathf.Sin(time * 0.8f) * 3f + strain * 14f);
                // In flight the pitch starts from 78° forward, reduces by up to 30° while
                // climbing, and by up to 35° while moving backward.
                float lean2 = fly * (78f - Mathf.Clamp(bodyVelocity.y / (20f * S), -1f, 1f) * 30f
                            + Mathf.Sin(flyPhase * 2f) * 6f - Mathf.Clamp(-bodyVelocity.z / (15f * S), 0f, 1f) * 35f);
                pt = leanS.x + lean0 + lean1 + lean2 + pitchAdd;
                bk = (1f - lev) * (weightS.x * 4f * walkK + strafeDart * 4f)
                    + ground * (Mathf.Clamp(-bodyVelocity.x / (12f * S), -1f, 1f) * 14f + strafeDart * 8f)
                    + fly * (Mathf.Clamp(yawRateS * 0.32f, -60f, 60f) + Mathf.Sin(flyPhase) * 7f) + bankAdd;
            }
            pitchS.To(pt, 1.3f, .62f, dt); bankS.To(bk, 1.4f, .6f, dt);
            // Wraps bank into -180..180 unless bankAdd is large, so a spun-up spring does not
            // unwind through full turns.
            if (Mathf.Abs(bankAdd) < 1f && Mathf.Abs(bankS.x) > 180f) bankS.x = Mathf.Repeat(bankS.x + 180f, 360f) - 180f;
            spasmPitch = Mathf.Lerp(spasmPitch, 0f, Damp(4f, dt));
            spasmRoll = Mathf.Lerp(spasmRoll, 0f, Damp(4f, dt));

            // Mouth: gape sags low on its hinges, clamps a touch as it seizes
            float clench = fr * Mathf.Max(0f, Mathf.Sin(time * 5.3f) * Mathf.Sin(time * 2.1f));
            jawS.To(Mathf.Clamp01(jawWant + 0.35f * clench + 0.05f * Mathf.Sin(breath)), 4.5f, .75f, dt);
            swingS.To(tailSwing, 1.8f, .55f, dt); liftS.To(tailLift, 2f, .6f, dt);
            tailAimS.To(Mathf.Clamp01(tailAimW), 2.6f, .75f, dt);
            chargeS.To(Mathf.Clamp01(Mathf.Max(charge, DominionGlow)), 1.5f, 1f, dt); psyS.To(Mathf.Clamp01(psyK), 3f, 1f, dt);
            eyeS.To(Mathf.Clamp01(eyeK + 0.4f * fr), 4f, 1f, dt); mouthS.To(Mathf.Clamp01(mouthK), 5f, 1f, dt);
            twistS.To(twist, 2f, .55f, dt);
            // If any blend spring went NaN, resets the springs and velocities and clears arm, foot
            // and tail state so they re-seed from the current joints.
            if (float.IsNaN(pitchS.x + bankS.x + levS.x + flyS.x + swingS.x + liftS.x + twistS.x))
            {
                pitchS = bankS = levS = flyS = swingS = liftS = twistS = new OrSpring();
                vel3 = accS = Vector3.zero;
                for (int i = 0; i < 2; i++) { armSet[i] = false; feet[i].set = false; }
                tailInit = false;
            }

            // Torso orientation
            float pitchNow = Mathf.Clamp(pitchS.x + spasmPitch, -70f, 100f);
            float wiggle = twistS.x + Mathf.Sin(gaitPhase) * 7f * walkK + fly * Mathf.Sin(flyPhase) * 6f;
            bodyQ = bodyRotation * Quaternion.Euler(pitchNow, wiggle, -(bankS.x + spasmRoll));

            // Bob (weight) sits at the foot plane
            float bob = -crouchS.x * 0.9f * S + (1f - lev) * walkK * (Mathf.Abs(Mathf.Sin(gaitPhase)) * 0.3f - 0.15f) * S;
            Vector3 basis = l + Vector3.up * bob + offS.x;
            world[0] = bodyQ;
            // Places the root so that bone 1's head lands exactly at basis.
            joint[0] = basis - bodyQ * (restOff[1] * S);

            // Torso turns part way toward what it watches
            Vector3 look = headBusy ? headLook
                : (target != null && target.unit != null ? Aim(target) : basis + fwd * 30f);
            Vector3 intent = worldToBody * (look - basis);
            float lookYaw = Mathf.Clamp(Mathf.Atan2(intent.x, intent.z) * Mathf.Rad2Deg, -100f, 100f);
            // The torso takes 30% of the look yaw, clamped to ±28°; AimHead covers the rest.
            torsoYawS.To(Mathf.Clamp(lookYaw * 0.3f, -28f, 28f), 1.4f, .7f, dt);

            // Spine + chest carry torso yaw
            float saunter = Mathf.Sin(breath) * (1.2f + 1.5f * fr + 2f * strain);
            float flyBank = fly * Mathf.Sin(flyPhase * 2f - 0.6f) * 7f;

            // Spine and chest share crouch, breathing and turn so the bend spreads over two bones.
            local[1] = Quaternion.Euler(-crouchS.x * 8f + saunter * 0.4f + flyBank * 0.6f,
                -wiggle * 0.45f + torsoYawS.x * 0.4f + yawRateS * -0.02f, 0f);
            Chain(1);
            local[2] = Quaternion.Euler(crouchS.x * 14f + saunter * 0.7f + roarK * -14f + flyBank,
                -wiggle * 0.4f + torsoYawS.x * 0.6f + fly * Mathf.Sin(flyPhase - 1.2f) * 5f, 0f);
            Chain(2);

            local[3] = Quaternion.Euler(-fly * 55f - fly * Mathf.Sin(flyPhase * 2f - 1.3f) * 5f, 0f, 0f);
            // AimHead must run after Chain(2), since it reads joint 2 and world 2, and before
            // Chain(3), since it rewrites local[3].
            AimHead(dt, fr); Chain(3); Chain(4);

            // Jaw
            local[5] = Quaternion.Euler(Mathf.Lerp(-35.9f, 9.099998f, Mathf.Clamp01(jawS.x)), 0f, 0f);
            Chain(5);
            local[6] = Quaternion.identity; Chain(6);

            // Crystal sway springs: gust flex and yaw lag
            crystalFlexS.To(Mathf.Clamp(-bodyAcceleration.z * 0.25f, -10f, 10f)
                    + Mathf.Clamp(bodyVelocity.z * 0.15f * fly, 0f, 12f), 1.6f, 0.35f, dt);
            crystalYawS.To(Mathf.Clamp(-yawRateS * 0.08f, -12f, 12f) + 0f, 1.6f, 0.35f, dt);

            // ---- Shoulder crystals ----
            for (int i = 0; i < 2; i++)
            {
                int bi = (i == 0 ? ShL : ShR);
                float spK = fly * Mathf.Sin(flyPhase * 2f + i * .4f) * 8f;
                local[bi] = Quaternion.Euler(-62f * fly + 3f * Mathf.Sin(breath * .7f + i) - crystalFlexS.x - spK,
                    crystalYawS.x * (i == 0 ? 1f : -1f), Side(i) * (18f * fly + spK * .6f));
                Chain(bi);
                // A lost shoulder gets a boneK of 0.0001. Otherwise the value grows with flight,
                // charge and a psychic flicker.
                boneK[bi] = shoulderGone[i] ? 0.0001f : (1f + 0.65f * fly) * (1f + 0.04f * chargeS.x + 0.03f * Mathf.Sin(time * 9f) * psyS.x);
            }
            // Sail bones
            for (int i = 0; i < 3; i++)
            {
                local[Sail0 + i] = Quaternion.Euler(-28f * fly * (0.6f + 0.2f * i) - crystalFlexS.x * 0.5f,
                    crystalYawS.x * 0.5f, 0f);
                Chain(Sail0 + i);
                boneK[Sail0 + i] = 1f + 0.3f * fly;
            }

            // ---- Arms (IK) ----
            for (int i = 0; i < 2; i++) PoseArm(i, dt, lev, fly, fr);

            // ---- Legs (walk FK+planting; flight tucked) ----
            if (stance == Stance.Ground && lev < .5f && !poseOwnLegs) StepFeet(dt, bodyRotation);
            else gaitPhase += dt * 1.5f * walkK;
            legSwingL.To(Mathf.Clamp(-bodyAcceleration.z * 0.9f, -25f, 25f) + Mathf.Sin(time * 1.3f) * 6f, 1.1f, .3f, dt);
            legSwingR.To(Mathf.Clamp(-bodyAcceleration.z * 0.9f, -25f, 25f) + Mathf.Sin(time * 1.3f + 1.9f) * 6f, 1.05f, .3f, dt);
            for (int i = 0; i < 2; i++) PoseLeg(i, lev, fly, strain);

            // ---- Tail ----
            PoseTail(dt, lev, fly, fr);

            // Bones are written before poseSet becomes true, and PlaceBoxes below relies on
            // poseSet.
            WriteBones();
            poseSet = true;

            ShowLight(dt);
            Aura(dt);
            PlaceBoxes();
            skin.Bounds(joint[1], 60f * S);
        }

        private void AimHead(float dt, float fr)
        {
            // Look priority: an explicit head look, then a timed glance, then the target, then 30
            // units ahead of the chest.
            Vector3 look = headBusy ? headLook
                : (glanceUntil > Time.time ? glanceAt :
                (target != null && target.unit != null ? Aim(target) : (joint[2] + bodyQ * Vector3.forward * 30f)));
            Quaternion bayou = world[2] * local[3];
            Vector3 pivot = joint[2] + world[2] * (restOff[3] * S);
            // Expresses the look in the neck's frame before head aim is applied, so yaw and pitch
            // are relative to the neck.
            Vector3 intent = Quaternion.Inverse(bayou) * (look - pivot);
            float goalYaw = FennoVio.Neck.Yaw(intent, headYawS.x, 70f);
            float goalPch = FennoVio.Neck.Pitch(intent, 46f, 48f);
            // frustration adds a restless head shake
            goalYaw += fr * (Mathf.PerlinNoise(Time.time * 4f, 3f) - 0.5f) * 30f;
            // Roaring tilts the goal pitch back by up to 28°, with the goal floored at -58°.
            headYawS.To(goalYaw, 2.2f, .72f, dt); headPitchS.To(Mathf.Max(goalPch - roarK * 28f, -58f), 2.2f, .72f, dt);
            headYawS.x = Mathf.Clamp(headYawS.x, -76f, 76f); headPitchS.x = Mathf.Clamp(headPitchS.x, -62f, 54f);

            // Neck first absorbs most of the aim; head finishes with a snappier lag + its own jitter
            local[3] = local[3] * Quaternion.Euler(headPitchS.x * .45f, headYawS.x * .5f, 0f);
            local[4] = Quaternion.Euler(headPitchS.x * .55f, headYawS.x * .5f, -headYawS.x * .12f
                                           + fr * Mathf.Sin(Time.time * 7f) * 4f);
        }

        // ---- arm ---------------------------------------------------------

        private void PoseArm(int s, float dt, float lev, float fly, float fr)
        {
            int sh = Arm(s);
            float sd = Side(s);
            // A hurt arm adds a fixed droop to every joint and cuts the IK weight to 40%.
            bool saved = armHurt[s];
            float gait = Mathf.Sin(gaitPhase + (s == 0 ? 0f : Mathf.PI)) * 12f * walkK;
            float idleSway = lev * (1f - fly) * Mathf.Sin(Time.time * 0.9f + s * 2.2f) * 7f;
            float flyArm = fly * Mathf.Sin(flyPhase * 2f + 0.8f) * 6f;
            float windmill = fr * Mathf.Max(0f, Mathf.Sin(Time.time * 3.1f + s * 1.7f)) * 14f;
            local[sh] = Quaternion.Euler(-fly * 40f + (saved ? 35f : 0f) - armRaise[s] * 60f + 2f * Mathf.Sin(breath + s) + gait + idleSway + flyArm - windmill,
                sd * gait * 0.3f,
                sd * (fly * 12f + (saved ? 14f : 0f) + idleSway * 0.4f));
            local[sh + 1] = Quaternion.Euler(fly * 30f + (saved ? 25f : 0f) + gait * 0.5f + windmill * 0.8f, 0f, 0f);
            local[sh + 2] = Quaternion.Euler((saved ? 20f : 0f) + windmill * 1.5f, 0f, 0f);
            Chain(sh); Chain(sh + 1); Chain(sh + 2);

            armWS[s].To(Mathf.Clamp01(armW[s]) * (saved ? 0.4f : 1f), 4.5f, .78f, dt);
            float weight = Mathf.Clamp01(armWS[s].x);
            // Below this weight the IK lets go, and clearing armSet makes the next use re-seed the
            // spring at the current hand.
            if (weight < 0.004f) { armSet[s] = false; return; }

            Vector3 ikGoal = Vector3.Lerp(joint[sh + 2], armAim[s], weight);
            if (!armSet[s]) { armS[s].x = joint[sh + 2]; armS[s].v = Vector3.zero; armSet[s] = true; }
            float snap = Mathf.Clamp01(armSnap[s]);
            // Snap decays at 3 per second. While it is high the spring is stiffer and better
            // damped, so the hand reaches quickly.
            armSnap[s] = Mathf.MoveTowards(armSnap[s], 0f, dt * 3f);
            armS[s].To(ikGoal, Mathf.Lerp(2.8f, 9f, snap), Mathf.Lerp(.62f, .8f, snap), dt);
            // Arm pole: outward, down and back
            Vector3 pole = bodyQ * new Vector3(sd * 1f, -.4f, -.8f);
            TwoBone(sh, sh + 1, sh + 2, armS[s].x, pole);
            // Turn the hand along the aim direction
            Vector3 fa = armDir[s].sqrMagnitude > 0.0001f ? armDir[s].normalized : (armS[s].x - joint[sh]).normalized;
            Vector3 wrist = fa;
            // Blends the hand bone's rest axis toward that direction by the IK weight.
            Vector3 awk = world[sh + 2] * restAxis[sh + 2]; world[sh + 2] = Quaternion.Slerp(world[sh + 2], Quaternion.FromToRotation(awk, wrist) * world[sh + 2], weight);
        }

        // ---- leg ---------------------------------------------------------

        private void PoseLeg(int s, float lev, float fly, float strain)
        {
            int leg = Leg(s);
            float sd = Side(s);
            // Swing only applies while levitating and fades out in flight.
            float swing = (s == 0 ? legSwingL.x : legSwingR.x) * lev * (1f - fly);
            // plant posture: crouch for power, inward planting, leans with strain
            float plantL = lev * (1f - fly) * (-8f + strain * 10f) + swing;
            float flyT = fly * Mathf.Sin(flyPhase * 3f + s * 1.3f) * 7f;
            local[leg] = Quaternion.Euler(plantL + fly * 25f + flyT, 0f, sd * lev * (4f + strain * 4f));
            local[leg + 1] = Quaternion.Euler(lev * (16f - swing * 0.4f) + fly * 20f + flyT * 0.6f, 0f, 0f);
            local[leg + 2] = Quaternion.Euler(lev * (24f + swing * 0.3f) + fly * 35f, 0f, 0f);
            Chain(leg); Chain(leg + 1); Chain(leg + 2);

            // Foot IK is skipped while floating above 0.5, when legs are externally owned, or
            // before the foot has a planted position.
            if (lev > 0.5f || poseOwnLegs || !feet[s].set) return;
            // IK weight falls from 1 at lev 0 to 0 at lev 0.5: lev 0.25 gives 0.5.
            float weight = Mathf.Clamp01(1f - lev * 2f);
            Vector3 foot = feet[s].cur + Vector3.up * (SgAnkle * S);
            foot = Vector3.Lerp(joint[leg + 2], foot, weight);
            // plant into the ground: knees bend outward-forward
            Vector3 knee = Quaternion.Euler(0f, yaw, 0f) * new Vector3(sd * 0.25f, 0.3f, 1f);
            TwoBone(leg, leg + 1, leg + 2, foot, knee);
            Tread2 f = feet[s];
            // During a step (stepT from 0 to 1) the ankle arches by sin(πt) times a pitch easing
            // from 35° to -20°, giving 7.5° at t 0.5. A negative stepT means planted, with no
            // ankle pitch.
            float ankleStride = f.stepT >= 0f ? Mathf.Sin(Mathf.Clamp01(f.stepT) * Mathf.PI)
                * Mathf.Lerp(35f, -20f, Mathf.Clamp01(f.stepT)) : 0f;
            world[leg + 2] = Quaternion.Slerp(world[leg + 2], Quaternion.Euler(ankleStride, yaw, 0f), weight);
        }
    }
}
