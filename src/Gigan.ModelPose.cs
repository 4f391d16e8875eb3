/*
 * Builds the monster's skinned model and poses it every frame, along with its floating status bars
 * and its physics hit spheres. BuildModel reads each bone's rest head, rotation, axis and
 * parent-relative offset from the skin. Chain, TwoBone and ArmReach then turn those rest arrays,
 * plus per-bone local rotations, into joint positions and world rotations. UpdatePose runs the
 * frame in a fixed order: pelvis, spine, head and jaw, fins, legs by IK, arms, tail, bone
 * write-out, then collision spheres. The point helpers fall back to fixed offsets along fwd until
 * UpdatePose has run once and set poseSet; PlaceBoxes does nothing until then.
 */
using System;
using UnityEngine;

namespace FennoVio
{
    internal partial class Gigan : UnityEngine.MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        /// <summary>
        /// Before the first pose this is a point 1.8*S ahead of C. After it, the point is
        /// GiSawFront*S rotated by the chest's world rotation and added to joint[1]. PlaceBoxes
        /// uses it as the centre of sphere 8.
        /// </summary>
        private UnityEngine.Vector3 SawFront
        {
            get
            {
                if (!poseSet)
                {
                    return C + fwd * (1.8f * S);
                }
                return joint[1] + world[1] * (GiSawFront * S);
            }
        }

        /// <summary>
        /// Side 0 uses bone 9 and the other side uses ForearmR. The wrist is that forearm's joint
        /// plus Wrist*S along its rest axis, turned by its current world rotation. There is no
        /// poseSet check, so before the first pose it reads joint and world as they stand.
        /// </summary>
        private UnityEngine.Vector3 Wristpos(int i)
        {
            int fore = (i == 0) ? 9 : ForearmR;
            return joint[fore] + world[fore] * (restAxis[fore] * (Wrist * S));
        }

        /// <summary>
        /// Before the first pose the tip is 4*S ahead of pos. After it, the rest-space tip (the saw
        /// tip while sawOut, otherwise the blade tip) is taken relative to the forearm's rest head,
        /// scaled by S and rotated into the current pose. For example, a tip 3 units from the rest
        /// head with S = 2 lies 6 units from the forearm joint.
        /// </summary>
        private UnityEngine.Vector3 BladeTip(int i)
        {
            int fore = (i == 0) ? 9 : ForearmR;
            if (!poseSet)
            {
                return pos + fwd * (4f * S);
            }
            UnityEngine.Vector3 v = sawOut ? sawTipRest[i] : bladeTipRest[i];
            return joint[fore] + world[fore] * ((v - restHead[fore]) * S);
        }

        /// <summary>
        /// Returns the point 45% of the way from the wrist to the current tip. PlaceBoxes centres
        /// spheres 3 and 4 here.
        /// </summary>
        private UnityEngine.Vector3 BladeMid(int i)
        {
            return UnityEngine.Vector3.Lerp(Wristpos(i), BladeTip(i), 0.45f);
        }

        /// <summary>
        /// After posing, returns the last simulated tail point, tailP[9]. Before that it returns a
        /// point 11*S behind pos.
        /// </summary>
        private UnityEngine.Vector3 TailTip
        {
            get
            {
                if (!poseSet)
                {
                    return pos - fwd * (11f * S);
                }
                return tailP[9];
            }
        }

        /// <summary>
        /// After posing, returns tailP[5]; before that, a point 6*S behind pos. Sphere 7 sits here.
        /// </summary>
        private UnityEngine.Vector3 TailMid
        {
            get
            {
                if (!poseSet)
                {
                    return pos - fwd * (6f * S);
                }
                return tailP[5];
            }
        }

        /// <summary>
        /// Undoes the yaw so the push is in body-local axes. Forward push adds to leanS.v (times
        /// 60), sideways push subtracts from rollS.v (times 45), and only the downward part of y
        /// feeds sagVel, because Min(0, y) drops upward pushes. Example: at yaw 0, worldDir forward
        /// with amount 0.1 adds 6 to leanS.v and leaves roll alone.
        /// </summary>
        private void Kick(UnityEngine.Vector3 worldDir, float amount)
        {
            UnityEngine.Vector3 local = UnityEngine.Quaternion.Inverse(UnityEngine.Quaternion.Euler(0f, yaw, 0f)) * worldDir;
            bodyOff.v += local * (amount * S);
            leanS.v += local.z * amount * 60f;
            rollS.v -= local.x * amount * 45f;
            sagVel += UnityEngine.Mathf.Min(0f, local.y) * amount * S;
        }

        private void BuildModel()
        {
            root = new GameObject("TAE_Gigan").transform;
            mpb = new MaterialPropertyBlock();
            skin = new ModelSkin("Gigan", root);
            // Rest head is the matrix translation, and rest rotation comes from its forward
            // (column 2) and up (column 1) columns. Stretch and boneK start at 1, so Chain applies
            // no stretch until something changes them.
            for (int i = 0; i < BoneN; i++)
            {
                boneT[i] = skin.Bone(BoneName[i]);
                Matrix4x4 w = skin.Rest(BoneName[i]);
                restHead[i] = w.GetColumn(3);
                restRot[i] = Quaternion.LookRotation(w.GetColumn(2), w.GetColumn(1));
                restAxis[i] = restRot[i] * Vector3.up;
                stretch[i] = 1f;
                boneK[i] = 1f;
                local[i] = Quaternion.identity;
                world[i] = Quaternion.identity;
            }
            // This pass is separate from the first because a parent's restHead must be filled
            // before any child offset reads it.
            for (int i = 0; i < BoneN; i++)
            {
                // A root bone keeps its absolute rest head. Every other bone stores its offset
                // from its parent's head, which Chain and TwoBone scale by S and rotate onto the
                // parent's joint.
                restOff[i] = ((Parent[i] < 0) ? restHead[i] : (restHead[i] - restHead[Parent[i]]));
            }
            // Each blade tip is the vertex of material 110 or 111 farthest from its forearm's rest
            // head.
            bladeTipRest[0] = FarPoint(skin, 110, 9);
            bladeTipRest[1] = FarPoint(skin, 111, ForearmR);
            // The saw skin is optional. If building it throws, sawSkin is set to null and a
            // warning is logged; UpdatePose checks for null before touching sawSkin.
            try
            {
                sawSkin = new ModelSkin("GiganSaw", root);
                for (int j = 0; j < BoneN; j++)
                {
                    sawT[j] = sawSkin.Bone(BoneName[j]);
                }
                sawTipRest[0] = FarPoint(sawSkin, 112, 9);
                sawTipRest[1] = FarPoint(sawSkin, 113, ForearmR);
                sawSkin.SetShown((int id) => true, false);
            }
            catch (System.Exception ex)
            {
                sawSkin = null;
                Plugin.Log.LogWarning("Gigan's chainsaws could not be built (he will keep his blades): " + ex.Message);
            }
            skin.TintGroup(105, new UnityEngine.Color(1.3f, 0.6f, 0.6f), GiPal.Crimson * 1.6f);
            // A failure in BuildSaws is logged and swallowed so that BuildBars still runs.
            try
            {
                BuildSaws();
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Gigan's running teeth could not be built: " + ex.Message);
            }
            BuildBars();
        }

        /// <summary>
        /// The vertex of one material's groups that lies furthest from the given bone's rest head.
        /// </summary>
        private UnityEngine.Vector3 FarPoint(ModelSkin s, int id, int bone)
        {
            // If no group uses the material id, the result is the default point 5 units along the
            // bone's rest axis. far starts at -1, so the first matching vertex always replaces the
            // default, even one at distance 0. Squared distances keep the ordering without a
            // square root, and on ties the earlier vertex stays.
            Vector3 best = restHead[bone] + restAxis[bone] * 5f;
            float far = -1f;
            for (int g = 0; g < s.SurfaceCount; g++)
            {
                if (s.MaterialAt(g) != id)
                {
                    continue;
                }
                Vector3[] v = s.SourceAt(g).vertices;
                for (int i = 0; i < v.Length; i++)
                {
                    float d = (v[i] - restHead[bone]).sqrMagnitude;
                    if (d > far)
                    {
                        far = d;
                        best = v[i];
                    }
                }
            }
            return best;
        }

        private void BuildBars()
        {
            // The unit quad spans -0.5 to 0.5, so a bar's scale is its size and its position is
            // its centre. The quad is built once and shared; each call still adds three new
            // renderers.
            if (barQuad == null)
            {
                MB builder = new MB();
                int bl = builder.V(new Vector3(-0.5f, -0.5f, 0f), Color.white);
                int br = builder.V(new Vector3(0.5f, -0.5f, 0f), Color.white);
                int tr = builder.V(new Vector3(0.5f, 0.5f, 0f), Color.white);
                int tl = builder.V(new Vector3(-0.5f, 0.5f, 0f), Color.white);
                builder.Quad(bl, br, tr, tl);
                barQuad = builder.ToMesh("tae_gi_bar");
            }
            barBg = Bar();
            barFill = Bar();
            barEye = Bar();
        }

        private Renderer Bar()
        {
            // Each bar is parented under root and starts disabled; PutBar enables it the first
            // time it is placed.
            GameObject gameObject = new GameObject("bar");
            gameObject.transform.SetParent(root, worldPositionStays: false);
            gameObject.AddComponent<MeshFilter>().sharedMesh = barQuad;
            Renderer renderer = gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = Mats.OverFill;
            renderer.enabled = false;
            return renderer;
        }

        private void PutBar(Renderer r, UnityEngine.Transform cam, UnityEngine.Vector3 centre, float width, float height, float frac, UnityEngine.Color col)
        {
            // The quad's width is scaled by frac and its centre is moved left by half the missing
            // width, so the left edge stays put and the bar shrinks from the right. Example: width
            // 4 and frac 0.25 give a scaled width of 1, moved 1.5 left, covering -2 to -1. The
            // full bar's left edge is also -2.
            frac = UnityEngine.Mathf.Clamp01(frac);
            UnityEngine.Transform transform = r.transform;
            transform.position = centre - cam.right * (width * (1f - frac) * 0.5f);
            // Copying the camera rotation keeps the quad facing the camera.
            transform.rotation = cam.rotation;
            // The 0.001 floor keeps the scale from reaching zero when frac is 0.
            transform.localScale = new UnityEngine.Vector3(UnityEngine.Mathf.Max(0.001f, width * frac), height, 1f);
            // One property block is shared by all bars, so the colour is set and then copied into
            // this renderer before the next bar changes it.
            mpb.SetColor(Mats.ColorId, col);
            r.SetPropertyBlock(mpb);
            if (!r.enabled)
            {
                r.enabled = true;
            }
        }

        private void UpdateBars()
        {
            if (barBg == null)
            {
                return;
            }
            UnityEngine.Camera cam = ScreenFx.Cam;
            // When the bars should not show, all three renderers and the ult bar are hidden every
            // frame, not only once.
            if (cam == null || !Plugin.KaijuBarsOn || dead || hidden || mpb == null || EyeCinema.Active || RoarCinema.Active)
            {
                barBg.enabled = false;
                barFill.enabled = false;
                barEye.enabled = false;
                UltBar.Hide(ultBar);
                return;
            }
            UnityEngine.Transform ctr = cam.transform;
            float width = 4.6f * S;
            float height = 0.3f * S;
            float frac = hp / maxHp;
            // The bars stack 8.5*S above the chest joint, or above pos before the first pose. The
            // background is 5% wider and 1.5 times taller than the fill. The eye bar sits 1.3 bar
            // heights lower and the ult bar 1.9 lower.
            UnityEngine.Vector3 head = ((poseSet ? joint[1] : pos) + UnityEngine.Vector3.up * (8.5f * S));
            PutBar(barBg, ctr, head, width * 1.05f, height * 1.5f, 1f, Pal.A(Pal.Ink, 0.65f));
            // While hurtT is positive the fill flashes white. Otherwise its colour runs from red
            // at no health to green at full health.
            PutBar(barFill, ctr, head, width, height, frac, (hurtT > 0f) ? UnityEngine.Color.white : UnityEngine.Color.Lerp(new UnityEngine.Color(0.95f, 0.2f, 0.15f), new UnityEngine.Color(0.35f, 0.9f, 0.4f), frac));
            // Repeat(time*3, 1) < 0.5 is true for half of every third of a second, so a full eye
            // charge blinks between the two crimsons three times a second.
            bool flick = eyeCharge >= 1f && UnityEngine.Mathf.Repeat(Time.time * 3f, 1f) < 0.5f;
            PutBar(barEye, ctr, head - ctr.up * (height * 1.3f), width, height * 0.45f, eyeCharge, flick ? GiPal.CrimsonHot : GiPal.Crimson);
            UltBar.Show(ref ultBar, root, u, ctr, head - ctr.up * (height * 1.9f), width, height * 0.4f, Ultimate.HpNear(hp, maxHp), Ultimate.Gate(hp, maxHp, ultUsed) || Ultimate.Answer(u, hp, maxHp, ultUsed), ultUsed);
        }

        private float BoxRadius(int i)
        {
            // Indices follow PlaceBoxes: 0 head, 1–2 body, 3–4 blades, 5–6 shins, 7 tail middle, 8
            // saw front.
            if (i == 0) return 1.5f * S;
            if (i < 3) return 2.2f * S;
            if (i < 5) return 1.3f * S;
            if (i < 7) return 1.3f * S;
            if (i == 7) return 1.2f * S;
            return 1f * S;
        }

        private void BuildBoxes()
        {
            // Without u or its game object no spheres are made, and PlaceBoxes then returns
            // because boxRoot is null.
            if (u == null || u.go == null)
            {
                return;
            }
            GameObject host = new GameObject("TAE_GiganBody");
            boxRoot = host.transform;
            boxRoot.SetParent(u.go.transform, worldPositionStays: false);
            Vector3 ls = boxRoot.lossyScale;
            // Dividing by the largest absolute axis of the parent's lossy scale keeps world radii
            // equal to BoxRadius. Example: a parent scale of 2 turns a 3-unit radius into a local
            // 1.5. The 0.01 floor avoids dividing by zero.
            float ua = Mathf.Max(0.01f, Mathf.Max(Mathf.Abs(ls.x), Mathf.Max(Mathf.Abs(ls.y), Mathf.Abs(ls.z))));
            int layer = u.main != null ? u.main.gameObject.layer : u.go.layer;
            Vector3 home = u.Center;
            for (int i = 0; i < 9; i++)
            {
                GameObject gameObject = new GameObject("part" + i) { layer = layer };
                gameObject.transform.SetParent(boxRoot, worldPositionStays: false);
                gameObject.transform.position = home;
                // The bodies are kinematic and ignore gravity, so only MovePosition in PlaceBoxes
                // moves them. All start at u.Center.
                Rigidbody rigidbody = gameObject.AddComponent<Rigidbody>();
                rigidbody.isKinematic = true;
                rigidbody.useGravity = false;
                SphereCollider sphereCollider = gameObject.AddComponent<SphereCollider>();
                sphereCollider.radius = BoxRadius(i) / ua;
                HyBox hyBox = gameObject.AddComponent<HyBox>();
                hyBox.owner = this;
                hyBox.part = i;
                boxRb[i] = rigidbody;
                boxCol[i] = sphereCollider;
            }
        }
        private void PlaceBoxes()
        {
            // Spheres stay where they are until there is a pose to follow.
            if (boxRoot == null || !poseSet)
            {
                return;
            }
            for (int i = 0; i < 9; i++)
            {
                if (boxRb[i] == null)
                {
                    continue;
                }
                Vector3 p;
                // While hidden, every sphere is parked 50 units below pos instead of being
                // disabled.
                if (hidden)
                {
                    p = (pos + Vector3.down * 50f);
                }
                else if (i == 0)
                {
                    p = HeadPos;
                }
                else if (i == 1)
                {
                    p = C;
                }
                else if (i == 2)
                {
                    p = joint[0] + Vector3.up * (0.8f * S);
                }
                else if (i < 5)
                {
                    p = BladeMid(i - 3);
                }
                else if (i < 7)
                {
                    p = joint[((i == 5) ? ShinL : ShinR)];
                }
                else if (i == 7)
                {
                    p = TailMid;
                }
                else
                {
                    p = SawFront;
                }
                // MovePosition moves a kinematic body through the physics step instead of
                // teleporting its transform.
                boxRb[i].MovePosition(p);
            }
        }

        /// <summary>dt-correct approach for values and springs alike.</summary>
        private static float Damp(float rate, float dt)
        {
            // Returns the fraction of the remaining gap to close this frame. Two steps of dt give
            // the same total as one step of 2*dt. Example: rate 12 and dt 1/60 give 1 − e^−0.2 ≈
            // 0.18.
            return 1f - Mathf.Exp(-rate * dt);
        }

        private void TurnTo(Vector3 at, float rate, float dt)
        {
            // Height is ignored. Within 0.5 units horizontally (squared 0.25) the yaw is left
            // alone, so a target almost on top of the monster cannot spin it.
            Vector3 to = (at - pos);
            to.y = 0f;
            if (!(to.sqrMagnitude <= 0.25f))
            {
                // Atan2(x, z) gives a heading with 0 along +z, and 57.29578 converts it to
                // degrees. MoveTowardsAngle turns at most rate*dt degrees and takes the short way
                // across the wrap.
                yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(to.x, to.z) * 57.29578f, rate * dt);
            }
        }

        // ====================================================================
        //  THE POSE
        // ====================================================================
        private void UpdatePose(float dt)
        {
            // BuildModel must have run first.
            if (root == null || skin == null)
            {
                return;
            }
            ApplyBoneK();
            // Terrain is resolved only for a real time step. Afterwards dt is floored at 0.0001 so
            // the velocity and rate divisions below never divide by zero.
            if (dt > 0f)
            {
                terrain.Resolve(ref pos, ref groundY, ref lift, S, 1.8f, 12f, dt);
            }
            if (dt <= 0f)
            {
                dt = 0.0001f;
            }
            Vector3 step = (pos - lastPos);
            step.y = 0f;
            // A horizontal move of more than 10*S in one frame is treated as a teleport. The step
            // is zeroed and the feet reset so velocity and acceleration do not spike.
            if (step.magnitude > 10f * S)
            {
                step = Vector3.zero;
                ResetFeet();
            }
            lastPos = pos;
            Vector3 rawVel = step / dt;
            // Velocity is smoothed, and acceleration is taken from the smoothed values, so noise
            // in pos does not reach the springs at full strength.
            vel = Vector3.Lerp(vel, rawVel, Damp(12f, dt));
            Vector3 accel = ((vel - lastVel) / dt);
            lastVel = vel;
            bodySpeed = vel.magnitude;
            // feel is 0 at or below 5*S of speed and 1 at 10*S or more. Example: with S = 1, a
            // speed of 7.5 gives 0.5.
            float feel = Mathf.Clamp01((bodySpeed - 5f * S) / (5f * S));
            Quaternion rotation = Quaternion.Euler(0f, yaw, 0f);
            Vector3 localAccel = Vector3.ClampMagnitude(Quaternion.Inverse(rotation) * accel, 120f * S);
            Vector3 lv = (Quaternion.Inverse(rotation) * vel);
            // DeltaAngle handles the wrap, so a yaw change from 350 to 10 counts as +20 degrees,
            // not −340.
            float drate = Mathf.DeltaAngle(lastYawP, yaw) / dt;
            lastYawP = yaw;
            yawRateS = Mathf.Lerp(yawRateS, drate, Damp(6f, dt));
            // Busy states make the body springs faster.
            float crate = (busy ? 4.2f : 3f);
            // Sideways speed of 6*S gives the full 4 degrees of roll. A yaw rate of 160 degrees
            // per second gives 5 degrees of turn roll, faded out below 3*S of speed.
            float sideRoll = (Mathf.Clamp(lv.x / (6f * S), -1f, 1f) * 4f);
            float turnRoll = (Mathf.Clamp(yawRateS / 160f, -1f, 1f) * 5f) * Mathf.Clamp01(bodySpeed / (3f * S));
            // The lean target adds the forward speed, clamped to −1..1.5 times 5, so speed adds at
            // most 7.5 degrees one way and 5 the other.
            leanS.To(lean + Mathf.Clamp(lv.z / (7f * S), -1f, 1.5f) * 5f, crate, 0.6f, dt);
            crouchS.To(crouch, crate * 1.1f, 0.65f, dt);
            twistS.To(twist, crate * 1.2f, 0.55f, dt);
            rollS.To(roll - sideRoll + turnRoll, crate, 0.55f, dt);
            pitchS.To(pitch, crate, 0.6f, dt);
            jawS.To(Mathf.Clamp01(jawWant), 7f, 0.5f, dt);
            roarS.To(roarK, 3.2f, 0.7f, dt);
            laughS.To(laughK, 4f, 0.7f, dt);
            tiltS.To(headTilt, 2.4f, 0.7f, dt);
            tailSwingS.To(tailSwing, 2.2f + 2f * tailStiff, 0.5f, dt);
            tailLiftS.To(tailLift, 2.2f, 0.55f, dt);
            sailS.To(Mathf.Clamp01(sailWant), 3.5f, 0.45f, dt);
            // The body offset opposes local acceleration, so the trunk lags behind pushes.
            // Example: a forward acceleration of 100 gives z = −0.7, and the limit is ±0.8 times
            // S.
            Vector3 target = new Vector3(Mathf.Clamp(0f - localAccel.x * 0.006f, -0.6f, 0.6f), 0f, Mathf.Clamp(0f - localAccel.z * 0.007f, -0.8f, 0.8f)) * S;
            bodyOff.To(target, 2.6f, 0.55f, dt);
            finJig.To(new Vector3(0f - localAccel.x, 0f - localAccel.z, yawRateS) * 0.05f, 4.5f, 0.28f, dt);
            headLag.To(new Vector3(0f - localAccel.z * 0.03f, (0f - yawRateS) * 0.04f, 0f), 3.5f, 0.5f, dt);
            bladeLag.To(new Vector3(0f - localAccel.x, 0f, 0f - localAccel.z) * (0.004f * S), 3f, 0.35f, dt);
            // Sag is its own damped spring, with stiffness 70 and damping 11. Velocity is updated
            // first and position second, and the position is clamped between −1*S and 0.4*S.
            sagVel += (((0f - sag) * 70f) - sagVel * 11f) * dt;
            sag = Mathf.Clamp(sag + sagVel * dt, -1f * S, 0.4f * S);
            spasmYaw = Mathf.Lerp(spasmYaw, 0f, Damp(6f, dt));
            spasmPitch = Mathf.Lerp(spasmPitch, 0f, Damp(6f, dt));
            spasmRoll = Mathf.Lerp(spasmRoll, 0f, Damp(6f, dt));
            headBob.To(0f, 4f, 0.5f, dt);
            breath += dt * (busy ? 2.8f : 1.3f);
            float breathSin = Mathf.Sin(breath);
            // A NaN in any term makes the sum NaN, so one test covers every spring. On NaN the
            // springs, sag, arm and tail flags and feet are all reset.
            if (float.IsNaN(leanS.x + rollS.x + pitchS.x + twistS.x + crouchS.x + bodyOff.x.x + sag + finJig.x.x + headLag.x.x + bladeLag.x.x))
            {
                leanS = default(OrSpring);
                rollS = default(OrSpring);
                pitchS = default(OrSpring);
                twistS = default(OrSpring);
                crouchS = default(OrSpring);
                bodyOff = default(OrSpring3);
                finJig = default(OrSpring3);
                headLag = default(OrSpring3);
                bladeLag = default(OrSpring3);
                sag = 0f;
                sagVel = 0f;
                armSet[0] = (armSet[1] = false);
                tailSet = false;
                ResetFeet();
            }
            // gaitPhase and gaitAmp are read only after StepFeet has run this frame.
            StepFeet(dt, feel, rotation, new Vector3(pos.x, groundY + lift, pos.z));
            float gaitSin = Mathf.Sin(gaitPhase);
            float gaitCos2 = Mathf.Cos(2f * gaitPhase);
            float amp = gaitAmp;
            float laughShake = (Mathf.Sin(Time.time * 26f) * laughS.x);
            // Pitch is clamped to ±88 degrees and roll to ±95.
            float bodyPitch = Mathf.Clamp(pitchS.x + spasmPitch - localAccel.z * 0.03f, -88f, 88f);
            float bodyRoll = (Mathf.Clamp(rollS.x + spasmRoll - localAccel.x * 0.03f, -95f, 95f));
            Quaternion bodyRot = rotation * Quaternion.Euler(bodyPitch, Mathf.Clamp(spasmYaw, -25f, 25f), -bodyRoll);
            bodyQ = bodyRot;
            Vector3 ground = new Vector3(pos.x, groundY + lift, pos.z);
            // 0.5 − 0.5cos(2φ) peaks twice per gait cycle, once per step, while sway and hip yaw
            // follow sin(φ) once per cycle. Example: feel 0, amp 1 and S 1 give a peak bounce of
            // 0.1.
            float bounce = (0.1f + 0.22f * feel) * S * amp * (0.5f - 0.5f * gaitCos2);
            float sway = gaitSin * (0.32f - 0.12f * feel) * S * amp;
            float hipYaw = gaitSin * (9f + 3f * feel) * amp;
            float hipRoll = (0f - gaitSin) * 4f * amp;
            world[0] = bodyRot * Quaternion.Euler(0f, -twistS.x * 0.25f + hipYaw, hipRoll);
            // The pelvis is the ground point plus the rotated rest head. It is lowered by crouch
            // and bounce, shifted by sag, and offset in the yaw frame by bodyOff and sideways
            // sway.
            joint[0] = (ground + bodyRot * (restHead[0] * S) + Vector3.up * (sag - crouchS.x * S - bounce) + rotation * (bodyOff.x + Vector3.right * sway));
            // The chest counters the hips: its yaw subtracts 1.5 times the hip yaw and its roll is
            // −1.4 times the hip roll. Roar takes up to 14 degrees off its pitch.
            local[1] = Quaternion.Euler(leanS.x + 1.5f * breathSin - 14f * roarS.x + laughShake * 3f + 3f * amp, twistS.x - hipYaw * 1.5f, (0f - hipRoll) * 1.4f);
            Chain(1);
            // AimHead runs after the chest is posed and before bones 2 and 3 are chained.
            AimHead(dt);
            Chain(2);
            Chain(3);
            // The jaw opens from jaw, roar and a fast laugh chatter, limited to −2..42 degrees.
            float jawAngle = (Mathf.Clamp(28f * jawS.x + 8f * roarS.x + 10f * laughS.x * Mathf.Abs(Mathf.Sin(Time.time * 18f)), -2f, 42f));
            local[4] = Quaternion.Euler(jawAngle, 0f, 0f);
            Chain(4);
            headDir = (world[3] * Vector3.forward).normalized;
            mouthP = (joint[4] + world[4] * (GiMouthOff * S));
            float sail = sailS.x;
            float flutter = Mathf.Sin(Time.time * 11f) * 2f * sail + Mathf.Sin(Time.time * 23f) * Mathf.Clamp01(bodySpeed / (20f * S)) * 3f;
            Vector3 jig = finJig.x;
            // Fins 5 and 7 are mirrored: the flutter and the ±34-degree sail roll have opposite
            // signs. Fin 6 only pitches with the sail.
            local[5] = Quaternion.Euler((0f - 12f) * sail + flutter + jig.y * 0.6f, jig.z * 0.2f, 34f * sail + jig.x * 0.6f);
            local[7] = Quaternion.Euler((0f - 12f) * sail - flutter + jig.y * 0.6f, jig.z * 0.2f, (0f - 34f) * sail + jig.x * 0.6f);
            local[6] = Quaternion.Euler((0f - 18f) * sail + jig.y * 0.8f, jig.z * 0.3f, jig.x * 0.3f);
            Chain(5);
            Chain(6);
            Chain(7);
            for (int i = 0; i < 2; i++)
            {
                // Thigh, shin and foot use consecutive indices.
                int thigh = ((i == 0) ? ThighL : ThighR);
                Limb limb = feet[i];
                footWS[i].To(Mathf.Clamp01(footW[i]), 9f, 0.7f, dt);
                // The ankle target is the foot's current position raised by GiAnkle*S, blended
                // toward footAim by the smoothed aim weight.
                Vector3 ankle = limb.cur + Vector3.up * (GiAnkle * S);
                float aimW = Mathf.Clamp01(footWS[i].x);
                if (aimW > 0.001f)
                {
                    ankle = Vector3.Lerp(ankle, footAim[i], aimW);
                }
                // The pole points forward plus a quarter unit outward toward the leg's own side
                // (−right for the left leg), which is the way the knee bends.
                Vector3 pole = bodyRot * Vector3.forward + rotation * Vector3.right * (((i == 0) ? (-1f) : 1f) * 0.25f);
                TwoBone(thigh, thigh + 1, thigh + 2, ankle, pole);
                // stepArc is sin(πt): 0 at lift-off and landing, 1 mid-step, and 0 while stepT is
                // negative.
                float stepArc = ((limb.stepT < 0f) ? 0f : Mathf.Sin(Mathf.Clamp01(limb.stepT) * Mathf.PI));
                if (aimW > 0.05f)
                {
                    Vector3 toAim = footAim[i] - joint[thigh + 1];
                    Quaternion aimRot = Quaternion.LookRotation((toAim.sqrMagnitude > 0.0001f) ? toAim : fwd, bodyRot * Vector3.up);
                    world[thigh + 2] = Quaternion.Slerp(rotation, aimRot * footPoint[i], aimW);
                }
                else
                {
                    float stepT = Mathf.Clamp01(limb.stepT);
                    // During a step the toe lifts to 28 degrees by t = 0.35, then falls to −10 by
                    // t = 1. Example: at t = 0.5, toe ≈ Lerp(28, −10, 0.23) ≈ 19.2, and stepArc is
                    // 1. A counter-pitch of −0.3 times body pitch, limited to ±20, is then added.
                    float toe = (limb.stepT >= 0f) ? ((stepT < 0.35f) ? (28f * (stepT / 0.35f)) : Mathf.Lerp(28f, -10f, (stepT - 0.35f) / 0.65f)) : 0f;
                    world[thigh + 2] = rotation * Quaternion.Euler(toe * stepArc + Mathf.Clamp(0f - bodyPitch * 0.3f, -20f, 20f), limb.yawOff, 0f);
                }
            }
            for (int j = 0; j < 2; j++)
            {
                PoseArm(j, dt, feel, rotation);
            }
            // The tail wave trails the gait phase by 0.8 radians and leans against the turn rate.
            float tailWave = (Mathf.Sin(gaitPhase - 0.8f) * (5f + 5f * feel) * amp + Mathf.Sin(breath * 0.5f) * 3f - yawRateS * 0.05f);
            for (int k = 0; k < 9; k++)
            {
                int bone = Tail0 + k;
                float along = (k + 1) / 9f;
                // along grows from 1/9 to 1, so the swing grows toward the tip by (0.3 + along).
                // The −0.6k phase offset makes the breathing ripple travel down the tail.
                local[bone] = Quaternion.Euler(0f - tailLiftS.x * 0.25f + 1.5f * Mathf.Sin(breath * 0.7f - k * 0.6f) - bodyPitch * 0.05f, (tailSwingS.x * 0.22f + tailWave * Mathf.Cos(k * 0.35f)) * (0.3f + along), 0f);
                Chain(bone);
            }
            SimTail(dt);
            // poseSet becomes true only after the bones are written, and PlaceBoxes, which returns
            // without it, runs after that.
            WriteBones();
            poseSet = true;
            PoseSaws(dt);
            PlaceBoxes();
            // Both skins get bounds centred on the pelvis with a 60*S radius.
            skin.Bounds(joint[0], 60f * S);
            if (sawSkin != null)
            {
                sawSkin.Bounds(joint[0], 60f * S);
            }
        }

        private void Chain(int i)
        {
            // The parent must already be posed this frame, and Parent[i] must be a valid index.
            int p = Parent[i];
            world[i] = world[p] * local[i];
            UnityEngine.Vector3 offset = restOff[i];
            // Only the part of the offset along the parent's rest axis is stretched. Example:
            // offset (0,2,0), axis up and stretch 1.5 give (0,3,0); the sideways part is
            // unchanged.
            if (stretch[p] != 1f)
            {
                offset += restAxis[p] * (UnityEngine.Vector3.Dot(offset, restAxis[p]) * (stretch[p] - 1f));
            }
            joint[i] = joint[p] + world[p] * (offset * S);
        }

        /// <summary>Two-bone IK; a = upper bone (its parent is already posed), b = lower, c = its tip.</summary>
        private void TwoBone(int a, int b, int c, UnityEngine.Vector3 target, UnityEngine.Vector3 pole)
        {
            // The upper joint is rebuilt from its parent, and the segment lengths come from the
            // rest offsets of b and c.
            int p = Parent[a];
            UnityEngine.Quaternion parentWorld = world[p];
            joint[a] = joint[p] + parentWorld * (restOff[a] * S);
            UnityEngine.Vector3 origin = joint[a];
            float la = restOff[b].magnitude * S;
            float lb = restOff[c].magnitude * S;
            UnityEngine.Vector3 v = target - origin;
            float d = v.magnitude;
            UnityEngine.Vector3 dir = ((d > 0.0001f) ? (v / d) : (parentWorld * restOff[b].normalized));
            // Distance is clamped to between |la−lb| + 0.05*S and la + lb − 0.02*S. This keeps the
            // triangle solvable with a slight bend; an out-of-reach target leaves the tip short of
            // it.
            d = UnityEngine.Mathf.Clamp(d, UnityEngine.Mathf.Abs(la - lb) + 0.05f * S, la + lb - 0.02f * S);
            UnityEngine.Vector3 aRest = parentWorld * restOff[b];
            UnityEngine.Vector3 bRest = parentWorld * restOff[c];
            // The knee's rest bend is its rest head's offset from the midpoint of hip and foot.
            // The pole is mixed in at 0.6, and the result is projected perpendicular to the reach,
            // falling back to up if it vanishes.
            UnityEngine.Vector3 bend = parentWorld * (restHead[b] - UnityEngine.Vector3.Lerp(restHead[a], restHead[c], 0.5f));
            UnityEngine.Vector3 bendDir = UnityEngine.Vector3.ProjectOnPlane(bend.normalized + pole.normalized * 0.6f, dir);
            if (bendDir.sqrMagnitude < 1E-06f)
            {
                bendDir = UnityEngine.Vector3.ProjectOnPlane(UnityEngine.Vector3.up, dir);
            }
            bendDir.Normalize();
            // By the law of cosines, u is how far the knee lies along the reach and f is its
            // height off that line. Example: la 3, lb 4 and d 5 give u = 1.8 and f = 2.4.
            float u = (la * la - lb * lb + d * d) / (2f * d);
            float f = UnityEngine.Mathf.Sqrt(UnityEngine.Mathf.Max(0f, la * la - u * u));
            UnityEngine.Vector3 knee = origin + dir * u + bendDir * f;
            UnityEngine.Vector3 tip = origin + dir * d;
            UnityEngine.Vector3 restNormal = UnityEngine.Vector3.Cross(aRest, bRest);
            UnityEngine.Vector3 normal = UnityEngine.Vector3.Cross(knee - origin, tip - knee);
            if (restNormal.sqrMagnitude < 1E-08f)
            {
                restNormal = UnityEngine.Vector3.Cross(aRest, UnityEngine.Vector3.up);
            }
            if (normal.sqrMagnitude < 1E-08f)
            {
                normal = restNormal;
            }
            // Each rotation maps the rest bone direction and rest bend-plane normal onto the
            // solved ones, so twist relative to the rest plane carries over.
            UnityEngine.Quaternion upperRot = (UnityEngine.Quaternion.LookRotation(knee - origin, normal) * UnityEngine.Quaternion.Inverse(UnityEngine.Quaternion.LookRotation(aRest, restNormal)));
            world[a] = upperRot * parentWorld;
            local[a] = UnityEngine.Quaternion.Inverse(parentWorld) * world[a];
            joint[b] = origin + world[a] * (restOff[b] * S);
            UnityEngine.Vector3 lowerRest = (world[a] * restOff[c]);
            UnityEngine.Vector3 lowerUp = world[a] * UnityEngine.Quaternion.Inverse(parentWorld) * restNormal;
            UnityEngine.Quaternion lowerRot = (UnityEngine.Quaternion.LookRotation(tip - joint[b], normal) * UnityEngine.Quaternion.Inverse(UnityEngine.Quaternion.LookRotation(lowerRest, lowerUp)));
            world[b] = lowerRot * world[a];
            local[b] = UnityEngine.Quaternion.Inverse(world[a]) * world[b];
            // The tip is placed at rest length along the lower bone, not at the target. The foot
            // rotation is copied from the shin here, and UpdatePose overwrites it.
            joint[c] = joint[b] + world[b] * (restOff[c] * S);
            world[c] = world[b];
        }

        /// <summary>Two-bone reach for an arm from the chest: the shoulder aims, the forearm points at the target and is rolled by rollDeg.</summary>
        private void ArmReach(int a, UnityEngine.Vector3 target, UnityEngine.Vector3 pole, float rollDeg)
        {
            int b = a + 1;
            // Unlike TwoBone, the parent is always the chest (bone 1). The forearm length is
            // Wrist*S along b's rest axis, and the bend comes from the pole alone.
            UnityEngine.Quaternion parentWorld = world[1];
            joint[a] = joint[1] + parentWorld * (restOff[a] * S);
            UnityEngine.Vector3 origin = joint[a];
            float la = restOff[b].magnitude * S;
            float lb = Wrist * S;
            UnityEngine.Vector3 v = target - origin;
            float d = v.magnitude;
            UnityEngine.Vector3 dir = ((d > 0.0001f) ? (v / d) : (parentWorld * restOff[b].normalized));
            d = UnityEngine.Mathf.Clamp(d, UnityEngine.Mathf.Abs(la - lb) + 0.05f * S, la + lb - 0.02f * S);
            UnityEngine.Vector3 aRest = parentWorld * restOff[b];
            UnityEngine.Vector3 bRest = parentWorld * (restAxis[b] * Wrist);
            UnityEngine.Vector3 bendDir = UnityEngine.Vector3.ProjectOnPlane(pole.normalized, dir);
            if (bendDir.sqrMagnitude < 1E-06f)
            {
                bendDir = UnityEngine.Vector3.ProjectOnPlane(UnityEngine.Vector3.up, dir);
            }
            bendDir.Normalize();
            float u = (la * la - lb * lb + d * d) / (2f * d);
            float f = UnityEngine.Mathf.Sqrt(UnityEngine.Mathf.Max(0f, la * la - u * u));
            UnityEngine.Vector3 elbow = origin + dir * u + bendDir * f;
            UnityEngine.Vector3 tip = origin + dir * d;
            UnityEngine.Vector3 restNormal = UnityEngine.Vector3.Cross(aRest, bRest);
            UnityEngine.Vector3 normal = UnityEngine.Vector3.Cross(elbow - origin, tip - elbow);
            if (restNormal.sqrMagnitude < 1E-08f)
            {
                restNormal = UnityEngine.Vector3.Cross(aRest, UnityEngine.Vector3.up);
            }
            if (normal.sqrMagnitude < 1E-08f)
            {
                normal = restNormal;
            }
            UnityEngine.Quaternion upperRot = (UnityEngine.Quaternion.LookRotation(elbow - origin, normal) * UnityEngine.Quaternion.Inverse(UnityEngine.Quaternion.LookRotation(aRest, restNormal)));
            world[a] = upperRot * parentWorld;
            local[a] = UnityEngine.Quaternion.Inverse(parentWorld) * world[a];
            joint[b] = origin + world[a] * (restOff[b] * S);
            UnityEngine.Vector3 lowerRest = (world[a] * (restAxis[b] * Wrist));
            UnityEngine.Vector3 lowerUp = world[a] * UnityEngine.Quaternion.Inverse(parentWorld) * restNormal;
            UnityEngine.Quaternion lowerRot = (UnityEngine.Quaternion.LookRotation(tip - joint[b], normal) * UnityEngine.Quaternion.Inverse(UnityEngine.Quaternion.LookRotation(lowerRest, lowerUp)));
            // The final forearm rotation is spun by rollDeg about the forearm's own direction. The
            // end joint is not written here.
            world[b] = UnityEngine.Quaternion.AngleAxis(rollDeg, (tip - joint[b]).normalized) * lowerRot * world[a];
            local[b] = UnityEngine.Quaternion.Inverse(world[a]) * world[b];
        }

        /// <summary>Keep the reach's output out of his own suit.</summary>
        private void KeepOut(ref UnityEngine.Vector3 p, float pad)
        {
            // The body is treated as a capsule from 0.8*S above the pelvis to joint[2]. The 0.0001
            // floor guards against a zero-length spine.
            UnityEngine.Vector3 baseP = joint[0] + UnityEngine.Vector3.up * (0.8f * S);
            UnityEngine.Vector3 spine = joint[2] - baseP;
            float t = UnityEngine.Mathf.Clamp01(UnityEngine.Vector3.Dot(p - baseP, spine) / UnityEngine.Mathf.Max(0.0001f, spine.sqrMagnitude));
            UnityEngine.Vector3 nearest = baseP + spine * t;
            UnityEngine.Vector3 away = p - nearest;
            float reach = (1.9f + pad) * S;
            float dist = away.magnitude;
            if (dist >= reach)
            {
                return;
            }
            // A point inside (1.9 + pad)*S is pushed straight out from the nearest spine point to
            // that distance. A point exactly on the axis uses the chest's forward. Example: pad
            // 0.1, S 1 and a distance of 1.5 move it to 2.0.
            p = nearest + ((dist > 0.001f) ? (away / dist) : (world[1] * UnityEngine.Vector3.forward)) * reach;
        }
    }
}
