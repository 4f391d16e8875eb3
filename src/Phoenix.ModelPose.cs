/*
 * Builds the phoenix's procedural meshes and scene hierarchy once, then poses it every frame.
 * BuildModel creates the root object, the trunk and neck tubes, child parts made through Part from
 * the static mesh builders, and the wing and tail feather sheets; it must run before any posing,
 * and UpdatePose returns early while root is null. Each frame, UpdatePose resolves terrain, eases
 * every pose target toward its wanted value, advances the flap phase and derives a body frame and
 * centre C. It then calls UpdateHead, UpdateWing for each side, UpdateTail, UpdateLegs,
 * UpdateRodan and UpdateGlow in that order, and all of them read the shared frame fields. poseSet
 * stays false until the first pass ends, so that first pass snaps smoothed values instead of
 * easing them.
 */
using UnityEngine;

namespace FennoVio
{
    internal partial class Phoenix : MonoBehaviour, IKaiju, IBeamEvader
    {
        // =================================================================================
        // MODEL BUILD
        // =================================================================================
        #region the model

        static Mesh HeadMesh()
        {
            // All crown, beak, hook, side-plume and crest geometry is appended to this one builder
            // and baked into a single head mesh; each Hydra.Loft call takes four parallel arrays
            // with one entry per ring, three colours and a side count.
            MB m = new MB();
            // CROWN loft.
            Hydra.Loft(m,
                new[] { -0.9f, -0.45f, 0.15f, 0.7f, 1.05f },
                new[] { 0.42f, 0.72f, 0.78f, 0.6f, 0.4f },
                new[] { 0.45f, 0.72f, 0.74f, 0.56f, 0.36f },
                new[] { 0.4f, 0.6f, 0.56f, 0.36f, 0.14f },
                PhPal.Plume, PhPal.Plume, PhPal.Breast, 8);
            // BEAK: rings at fork(0.95)/maxilla(1.6)/culmen(2.3)/hook base(2.9).
            Hydra.Loft(m,
                new[] { 0.95f, 1.6f, 2.3f, 2.9f },
                new[] { 0.40f, 0.32f, 0.22f, 0.10f },
                new[] { 0.34f, 0.30f, 0.20f, 0.06f },
                new[] { 0.10f, 0.06f, 0.04f, 0.02f },
                PhPal.Beak, PhPal.Beak, PhPal.Mouth, 6);
            // HOOK tip.
            Hook(m, Matrix4x4.TRS(new Vector3(0f, 0.04f, 2.82f), Quaternion.Euler(18f, 0f, 0f), Vector3.one), 0.62f, 0.13f, PhPal.BeakTip);
            // side plumes behind the crown.
            for (int s = 0; s < 2; s++)
            {
                // sg mirrors the plume: -1 for s = 0 and +1 for s = 1, flipping both the x offset
                // and the yaw.
                float sg = s == 0 ? -1f : 1f;
                m.xf = Matrix4x4.TRS(new Vector3(sg * 0.55f, 0.5f, 0.4f), Quaternion.Euler(-8f, sg * 12f, 0f), Vector3.one);
                Hydra.Loft(m, new[] { -0.5f, -0.1f, 0.4f },
                    new[] { 0.05f, 0.22f, 0.06f }, new[] { 0.04f, 0.14f, 0.04f }, new[] { 0.02f, 0.04f, 0.02f },
                    PhPal.PlumeDark, PhPal.PlumeDark, PhPal.Plume, 6);
                // m.xf goes back to identity after each plume, so the next plume and the crest
                // quads are not placed with this plume's matrix.
                m.xf = Matrix4x4.identity;
            }
            // CREST: strips fanned about the dorsal line, sweeping up and back.
            float[] sa = { -34f, -17f, 0f, 17f, 34f };     // azimuth from the dorsal vertex
            // Lengths are symmetric, and the middle strip (2.6) is the longest.
            float[] lift = { 1.50f, 2.10f, 2.60f, 2.10f, 1.50f };
            for (int k = 0; k < 5; k++)
            {
                // Base points sit on an arc around the dorsal line; for azimuth 34° this gives x =
                // sin34°·0.5 ≈ 0.28 and y = 0.55 + 0.14·cos34° ≈ 0.67, while the centre strip sits
                // at (0, 0.69, -0.30).
                Vector3 belt = new Vector3(Mathf.Sin(sa[k] * Mathf.Deg2Rad) * 0.5f, 0.55f + 0.14f * Mathf.Cos(sa[k] * Mathf.Deg2Rad), -0.30f);
                // The up-and-back direction is yawed by 0.6 times the strip's azimuth, so the
                // outer strips splay further than their base positions alone would.
                Vector3 lift_d = (Quaternion.Euler(0f, sa[k] * 0.6f, 0f) * new Vector3(0f, 0.42f, -1f)).normalized;
                // across is horizontal and perpendicular to the strip, so each quad is 0.4 wide at
                // the base and 0.1 at the tip.
                Vector3 across = Vector3.Cross(Vector3.up, lift_d).normalized;
                Color c = (k == 2) ? PhPal.Flame : PhPal.Plume;
                Color d = (k % 2 == 0) ? PhPal.Gold : PhPal.Flame;
                // The corners run base-left, base-right, tip-right, tip-left; c is Flame only for
                // the centre strip, and d alternates Gold on even and Flame on odd indices.
                m.QuadF(belt - across * 0.20f, belt + across * 0.20f, belt + lift_d * lift[k] + across * 0.05f, belt + lift_d * lift[k] - across * 0.05f, c, d);
            }
            return m.ToMesh("tae_ph_head");
        }
        static Mesh JawMesh()
        {
            // animated mandible only.
            MB m = new MB();
            // The mandible is its own mesh so that jawT can rotate it alone; UpdateHead drives it
            // from beak.
            Hydra.Loft(m, new[] { 0f, 0.7f, 1.5f, 2.15f }, new[] { 0.36f, 0.28f, 0.18f, 0.06f }, new[] { 0.05f, 0.04f, 0.03f, 0.02f }, new[] { 0.20f, 0.17f, 0.11f, 0.04f }, PhPal.Mouth, PhPal.Beak, PhPal.Beak, 6);
            return m.ToMesh("tae_ph_jaw");
        }
        static Mesh EyeMesh()
        {
            MB m = new MB();
            // A three-ring lozenge that bulges at the middle ring; UpdateHead scales it with
            // glowNow.
            Hydra.Loft(m, new[] { -0.16f, 0f, 0.16f }, new[] { 0.03f, 0.13f, 0.03f }, new[] { 0.02f, 0.12f, 0.02f }, new[] { 0.02f, 0.10f, 0.02f }, PhPal.Eye, PhPal.Eye, PhPal.Eye, 6);
            return m.ToMesh("tae_ph_eye");
        }
        static Mesh FootMesh()
        {
            MB m = new MB();
            // There are four toes: three forward at -28°, 0° and 28° yaw, and one shorter toe
            // pointing back at 180°.
            float[] yaws = { -28f, 0f, 28f, 180f }; float[] lens = { 1.15f, 1.35f, 1.15f, 0.8f };
            for (int t = 0; t < 4; t++)
            {
                Quaternion qy = Quaternion.Euler(0f, yaws[t], 0f);
                // Each toe's loft runs from 0 to its length with m.xf set to the toe's yaw.
                m.xf = Matrix4x4.TRS(Vector3.zero, qy, Vector3.one);
                Hydra.Loft(m, new[] { 0f, lens[t] * 0.5f, lens[t] }, new[] { 0.20f, 0.17f, 0.13f }, new[] { 0.18f, 0.15f, 0.11f }, new[] { 0.10f, 0.08f, 0.07f }, PhPal.Leg, PhPal.Leg, MB.Mul(PhPal.Leg, 0.8f), 6);
                // The talon matrix carries the same yaw qy and sits 0.05 short of the toe's end
                // and 0.03 up.
                Hook(m, Matrix4x4.TRS(qy * new Vector3(0f, 0.03f, lens[t] - 0.05f), qy, Vector3.one), 0.75f, 0.11f, PhPal.Talon);
            }
            // Reset so the matrix does not carry into ToMesh or any later use of the builder.
            m.xf = Matrix4x4.identity;
            return m.ToMesh("tae_ph_foot");
        }
        static Mesh ClawMesh()
        {
            MB m = new MB();
            // One talon mesh, which BuildModel shares between both wing claws.
            Hook(m, Matrix4x4.identity, 0.95f, 0.14f, PhPal.Talon);
            return m.ToMesh("tae_ph_claw");
        }

        Transform Part(string name, Mesh m, Transform parent)
        {
            GameObject go = new GameObject(name);
            // Passing false keeps the new object's transform local to parent, so callers can set
            // localPosition relative to it.
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Mats.Solid2; // 2-sided body (model rule)
            return go.transform;
        }

        static Color BodyColor(int r, int s, int sides)
        {
            // Side s is banded by the sine of its angle around the ring. With sides = 8, s = 1 and
            // 2 give Plume, s = 5 and 6 give Breast, and s = 0, 3, 4 and 7 give Flame (|sin| ≤ 0.3
            // or 0.707 cases as traced). Odd rings are darkened to 0.9.
            float band = Mathf.Sin(s * Mathf.PI * 2f / sides);
            Color c = band > 0.3f ? PhPal.Plume : band < -0.3f ? PhPal.Breast : PhPal.Flame;
            if (r % 2 != 0) return MB.Mul(c, 0.9f);
            return c;
        }

        static Color WingColor(int f, bool tip)
        {
            // Strips f ≥ WingF belong to the second row. col is the index within a row, and odd
            // columns are shaded to 0.88.
            bool under = f >= WingF;
            int col = under ? f - WingF : f;
            float shade = col % 2 == 0 ? 1f : 0.88f;
            if (under) return MB.Mul(tip ? PhPal.Plume : PhPal.PlumeDark, shade);
            // The column bands (< 4, < 12, rest) match the humerus, forearm and hand strip ranges
            // that UpdateWing places for each k.
            if (col < 4) return MB.Mul(tip ? PhPal.Flame : PhPal.Plume, shade);
            if (col < 12) return MB.Mul(tip ? PhPal.Gold : PhPal.Flame, shade);
            return MB.Mul(tip ? PhPal.Pale : PhPal.Flame, shade);
        }

        void BuildModel()
        {
            GameObject broot = new GameObject("TAE_Phoenix"); root = broot.transform;
            mpb = new MaterialPropertyBlock();
            // Both tubes are built with 6 and 8; the neck passes r + 1, so its odd/even ring
            // darkening is offset by one from the trunk's.
            trunkTube = new Tube("tae_ph_trunk", 6, 8, false, (r, s) => BodyColor(r, s, 8), root, false, false);
            neckTube = new Tube("tae_ph_neck", 6, 8, false, (r, s) => BodyColor(r + 1, s, 8), root, false, false);
            headMesh = HeadMesh();
            headT = Part("head", headMesh, root);
            // Because the jaw is parented to the head, it follows headT, and only its
            // localRotation is animated.
            jawT = Part("jaw", JawMesh(), headT); jawT.localPosition = new Vector3(0f, -0.12f, 0.75f);
            Mesh eyeM = EyeMesh();
            // The eyes are mirrored at ±0.6 on x and each is yawed 14° outward.
            for (int s = 0; s < 2; s++) { eyeT[s] = Part("eye", eyeM, headT); eyeT[s].localPosition = new Vector3((s == 0 ? -1f : 1f) * 0.6f, 0.30f, 0.5f); eyeT[s].localRotation = Quaternion.Euler(0f, (s == 0 ? -1f : 1f) * 14f, 0f); }
            // Every bone and foot mesh is built once and shared by both sides: upM serves all
            // three arm segments, loM the thighs and lgM the shanks.
            Mesh upM = BoneMesh(PhPal.PlumeDark, PhPal.Plume), loM = BoneMesh(PhPal.Flame, PhPal.Breast), lgM = BoneMesh(PhPal.Leg, MB.Mul(PhPal.Leg, 0.8f)), ftM = FootMesh(), clM = ClawMesh();
            for (int z = 0; z < 2; z++)
            {
                // Per-side arrays are indexed as armT[z*3 + k], legT[z*2] for the thigh and
                // legT[z*2 + 1] for the shank, with z = 0 posed as the sg = -1 side in UpdateWing.
                wingMesh[z] = new PhFeathers("tae_ph_wing" + z, WingF * 2, f => WingColor(f, false), f => WingColor(f, true), root);
                for (int k = 0; k < 3; k++) armT[z * 3 + k] = Part("arm", upM, root);
                clawT[z] = Part("wingclaw", clM, root);
                legT[z * 2] = Part("thigh", loM, root); legT[z * 2 + 1] = Part("shank", lgM, root); footT[z] = Part("foot", ftM, root);
            }
            // There are 14 tail strips: 0–6 are the main feathers and 7–13 the shorter row,
            // matching UpdateTail's Put(i) and Put(7 + i).
            tailMesh = new PhFeathers("tae_ph_tail", 14, f => (f < 7) ? MB.Mul(PhPal.Plume, f % 2 == 0 ? 1f : .9f) : PhPal.PlumeDark, f => (f < 7) ? MB.Mul(f % 2 == 0 ? PhPal.Gold : PhPal.Flame, 1f) : PhPal.Plume, root);
            BuildRodan();
        }
        #endregion

        #region solve math

        Vector3 OnGround(Vector3 p) { return KaijuTerrain.Foot(p, groundY, S); }

        /// <summary>
        /// Seg positions a bone at a with its z axis along b − a, sets z scale to the length (at
        /// least 0.01) and x and y scale to thick. Below a length of 1e-4 the rotation from the
        /// last frame is left as it is.
        /// </summary>
        void Seg(Transform t, Vector3 a, Vector3 b, float thick, Vector3 upHint)
        {
            Vector3 d = b - a; float len = d.magnitude;
            t.position = a;
            // When the segment is within about 11° of the up hint (|dot| > 0.98), bodyFwd becomes
            // the up vector so that LookRotation never gets parallel axes.
            if (len > 1e-4f) t.rotation = Quaternion.LookRotation(d / len, Mathf.Abs(Vector3.Dot(d / len, upHint)) > .98f ? bodyFwd : upHint);
            t.localScale = new Vector3(thick, thick, Mathf.Max(.01f, len));
        }

        // span↔trailing mix by angle.
        static Vector3 Mix(Vector3 span, Vector3 back, float deg)
        {
            // At 0° the result is span and at 90° it is back; for example 14° gives about
            // 0.97·span + 0.24·back, and negative angles lean against the trailing direction.
            float a = deg * Mathf.Deg2Rad;
            return (span * Mathf.Cos(a) + back * Mathf.Sin(a)).normalized;
        }
        #endregion

        /// <summary>
        /// Each foot's home point is offset 0.85·S to its side and RdFootF·S forward, set onto the
        /// ground. The first call plants the foot there directly. A step takes 0.3 s, because stepT
        /// gains dt/0.3 per frame.
        /// </summary>
        void StepLegs(float dt)
        {
            for (int s = 0; s < 2; s++)
            {
                float sg = s == 0 ? -1f : 1f;
                Limb l = legs[s];
                Vector3 home = OnGround(pos + right * (sg * 0.85f * S) + fwd * (RdFootF * S));
                if (!l.set) { l.set = true; l.planted = home; l.cur = home; l.stepT = -1f; }
                if (l.stepT >= 0f)
                {
                    l.stepT += dt / 0.3f;
                    float p = Mathf.Clamp01(l.stepT);
                    // The lift is 1.4·S·sin(p^0.7·π), so the peak comes where p^0.7 = 0.5, at p ≈
                    // 0.37, early in the step.
                    l.cur = Vector3.Lerp(l.from, l.to, Fx.SS(0.15f, 1f, p)) + Vector3.up * (Mathf.Sin(Mathf.Pow(p, 0.7f) * Mathf.PI) * 1.4f * S);
                    if (p >= 1f)
                    {
                        l.planted = l.to; l.cur = l.to; l.stepT = -1f;
                        // Landing raises dust only above a walk speed of 1·S.
                        if (walkSpeed > 1f * S) Fx3D.DustPuff(l.to + Vector3.up * 0.2f, 1.1f * S);
                    }
                }
                else
                {
                    l.cur = l.planted;
                    Vector3 off = l.planted - home; off.y = 0f;
                    // A planted foot steps once its horizontal drift from home exceeds 1.5·S, and
                    // only while the other leg is not mid-step, so the legs alternate.
                    if (off.magnitude > 1.5f * S && legs[1 - s].stepT < 0f)
                    {
                        l.from = l.planted;
                        // The landing spot leads home by walkSpeed·0.21, the 0.3 s step duration
                        // times 0.7.
                        l.to = OnGround(home + fwd * (walkSpeed * 0.3f * 0.7f));
                        l.stepT = 0f;
                    }
                }
            }
        }

        // ---------------------------------------------------------------------
        // PER-FRAME POSE: flight ⊕ gait
        // ---------------------------------------------------------------------
        void UpdatePose(float dt)
        {
            // hover is the height above standing height. terrain.Resolve may correct it, and only
            // that correction is added back into alt.
            float hover = Mathf.Max(0f, alt - StandH * S);
            { float _ah = hover; terrain.Resolve(ref pos, ref groundY, ref _ah, S, 1.2f, 3.6f, dt); if (_ah != hover) alt += (_ah - hover); }
            // Terrain is resolved before this check, so position still stays on the ground while
            // no model exists.
            if (root == null) return;
            // These are frame-rate-independent easing factors 1 − e^(−k·dt); at dt = 1/60, k6 ≈
            // 0.095, k10 ≈ 0.154 and k16 ≈ 0.234.
            float k6 = 1f - Mathf.Exp(-6f * dt), k10 = 1f - Mathf.Exp(-10f * dt), k16 = 1f - Mathf.Exp(-16f * dt);
            pitchNow = Mathf.Lerp(pitchNow, pitch, k10);
            bankNow = Mathf.Lerp(bankNow, bank, k6);
            crouchNow = Mathf.Lerp(crouchNow, crouch, k10);
            limpNow = Mathf.Lerp(limpNow, limp, k10);
            openNow = Mathf.Lerp(openNow, wingOpen, k10);
            ampNow = Mathf.Lerp(ampNow, flapAmp, k6);
            sweepNow = Mathf.Lerp(sweepNow, wingSweep, k10);
            spreadNow = Mathf.Lerp(spreadNow, tailSpread, k6);
            tailLiftNow = Mathf.Lerp(tailLiftNow, tailLift, k10);
            glowNow = Mathf.Lerp(glowNow, glow, k6);
            tuckNow = Mathf.Lerp(tuckNow, tuck, k10);
            airNow = Mathf.Lerp(airNow, aloft ? 1f : 0f, k6);
            beak = Mathf.Lerp(beak, beakWant, k16);
            for (int z = 0; z < 2; z++)
            {
                wingAddNow[z] = Mathf.Lerp(wingAddNow[z], wingAdd[z], k16);
                wingAimWNow[z] = Mathf.Lerp(wingAimWNow[z], wingAimW[z], k16);
                footWNow[z] = Mathf.Lerp(footWNow[z], footW[z], k16);
                // On the first pass (poseSet false) the aim points snap to their targets instead
                // of easing.
                wingAimS[z] = poseSet ? Vector3.Lerp(wingAimS[z], wingAim[z], 1f - Mathf.Exp(-28f * dt)) : wingAim[z];
                footAimS[z] = poseSet ? Vector3.Lerp(footAimS[z], footAim[z], 1f - Mathf.Exp(-28f * dt)) : footAim[z];
            }
            float prevS = Mathf.Sin(flapPhase);
            // The phase wraps within [0, 2π), and flapRate is counted in cycles per second.
            flapPhase = Mathf.Repeat(flapPhase + flapRate * dt * Mathf.PI * 2f, Mathf.PI * 2f);
            // downBeat is true only on the frame the phase's sine first rises above 0.97, near
            // phase π/2, and only when flapRate > 0.3.
            downBeat = flapRate > 0.3f && prevS <= 0.97f && Mathf.Sin(flapPhase) > 0.97f;

            fwd = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            // This is fwd turned −90° about y: for fwd (0,0,1), right is (1,0,0).
            right = new Vector3(fwd.z, 0f, -fwd.x);
            // horizontal speed from ground-plane translation
            Vector3 gpV = pos - lastPos; gpV.y = 0f;
            // The speed comes from this frame's horizontal displacement; a tiny dt keeps the old
            // value instead of dividing by it.
            walkSpeed = (dt > 1e-5f) ? Mathf.Lerp(walkSpeed, gpV.magnitude / dt, k10) : walkSpeed;
            lastPos = pos;
            // walk envelope: only while grounded & uninjured & not flipping
            float wk = (airNow < 0.5f && limpNow < 0.5f && flip == 0f) ? Mathf.Clamp01(walkSpeed / (3.5f * S)) : 0f;
            float stP = -1f, stSign = 0f;
            // stP is -1 when neither leg is stepping; stSign is +1 for leg 0 and -1 for leg 1, and
            // it sets the side of the roll and twist.
            if (legs[0].stepT >= 0f) { stP = Mathf.Clamp01(legs[0].stepT); stSign = 1f; }
            else if (legs[1].stepT >= 0f) { stP = Mathf.Clamp01(legs[1].stepT); stSign = -1f; }
            float k9 = 1f - Mathf.Exp(-9f * dt), k14 = 1f - Mathf.Exp(-14f * dt);
            walkRollS = Mathf.Lerp(walkRollS, stSign * 10f * wk, k9);
            // The bob peaks mid-step at 0.38·S·wk.
            walkBobS = Mathf.Lerp(walkBobS, (stP >= 0f ? Mathf.Sin(stP * Mathf.PI) : 0f) * 0.38f * S * wk, k14);
            walkTwistS = Mathf.Lerp(walkTwistS, -stSign * 8f * wk, k9);
            // forward lean tracks the walk envelope
            walkLeanS = Mathf.Lerp(walkLeanS, 13f * wk, 1f - Mathf.Exp(-4f * dt));
            // The head target swings from +0.7·S to −0.7·S across a step, and it is tracked faster
            // (rate 34) during the first 15% of the step.
            float headAmp = (stP >= 0f) ? (0.7f - 1.4f * stP) * S * wk : 0f;
            headBobS = Mathf.Lerp(headBobS, headAmp, 1f - Mathf.Exp(-((stP >= 0f && stP < 0.15f) ? 34f : 14f) * dt));

            // When idle, barrel and flip unwind at 500°/s after DeltaAngle wraps them into [−180,
            // 180], so they take the short way back, and turn decays at 3 per second.
            if (!busy) { barrel = Mathf.MoveTowards(Mathf.DeltaAngle(0f, barrel), 0f, 500f * dt); flip = Mathf.MoveTowards(Mathf.DeltaAngle(0f, flip), 0f, 500f * dt); turn = Mathf.MoveTowards(turn, 0f, 3f * dt); }
            // The body is rotated in the order yaw, then pitch, then roll; walk lean subtracts
            // from the smoothed pitch.
            Quaternion bodyQ = Quaternion.Euler(0f, yaw + walkTwistS + turn * TurnDeg, 0f) * Quaternion.Euler(flip - (pitchNow - walkLeanS), 0f, 0f) * Quaternion.Euler(0f, 0f, -(bankNow + barrel + walkRollS));
            bodyFwd = bodyQ * Vector3.forward; bodyUp = bodyQ * Vector3.up; bodyRight = bodyQ * Vector3.right;
            // The flap bob applies only in flight, scaled by airNow and by flapRate clamped to 1.
            float bob = -Mathf.Sin(flapPhase) * 0.004f * ampNow * S * airNow * Mathf.Clamp01(flapRate);
            // Crouch lowers C only on the ground (1 − airNow).
            C = new Vector3(pos.x, groundY + alt + bob + walkBobS - crouchNow * S * (1f - airNow), pos.z);

            // ---- TRUNK tube ---------------------------------------------------------
            for (int j = 0; j < 6; j++) { trunkPts[j] = C + bodyFwd * (TZ[j] * S) + bodyUp * (TY[j] * S); trunkRad[j] = TR[j] * S; }
            // Six trunk rings follow the body frame, using the TZ, TY and TR tables times S.
            trunkTube.Set(trunkPts, trunkRad, bodyUp, 0f);

            // ---- HEAD + neck tube ---------------------------------------------------
            UpdateHead(dt, k16);
            // ---- WINGS ------------------------------------------------------------
            for (int z = 0; z < 2; z++) UpdateWing(z);
            // ---- TAIL --------------------------------------------------------------
            UpdateTail();
            // ---- LEGS --------------------------------------------------------------
            UpdateLegs(dt);
            // These run after the limbs, so they see this frame's body, head, wing and leg
            // positions.
            UpdateRodan(dt);
            UpdateGlow(dt);
            // Setting this last means easing takes effect from the second pass on.
            poseSet = true;
        }

        void UpdateHead(float dt, float k16)
        {
            Vector3 rootP = C + bodyFwd * (RdNeckF * S) + bodyUp * (RdNeckU * S);
            Vector3 bonePos = rootP + Vector3.up * (1.1647199f * S - walkBobS) + fwd * (0.60768f * S + headBobS);
            Vector3 liftP = rootP + bodyFwd * (RdHeadF * S) + bodyUp * (RdHeadU * S);
            // The head target blends from the ground pose to the flight pose as airNow goes from 0
            // to 1.
            Vector3 headTgt = Vector3.Lerp(bonePos, liftP, airNow);   // ground pose → flight pose
            Vector3 gazeP;
            // Priority runs limp first, then headBusy, then a live target, and otherwise a point
            // 10·S ahead.
            if (limpNow > 0.5f) { headTgt = rootP + bodyFwd * (1.3166399f * S) - Vector3.up * (0.20256f * S); gazeP = headTgt + bodyFwd * 5f - Vector3.up * 2f; }
            else if (headBusy) { headTgt = headAim; gazeP = headLook; }
            else if (target != null && target.unit != null)
            {
                gazeP = Behemoth.Aim(target);
            }
            else gazeP = headTgt + Vector3.Lerp(fwd, bodyFwd, airNow) * (10f * S);
            // neck reach clamped between a floor and a ceiling
            Vector3 rel = headTgt - rootP; float relD = rel.magnitude;
            // The neck length is clamped to [0.658·S, 1.823·S]; for example 3·S is scaled down to
            // 1.823·S, and a zero-length offset is pushed out along bodyFwd.
            if (relD > 1.8230399f * S) rel *= (1.8230399f * S) / relD;
            else if (relD < 0.65831995f * S) rel = (relD > 1e-4f ? rel / relD : bodyFwd) * (0.65831995f * S);
            float ahead = Vector3.Dot(rel, bodyFwd);
            if (ahead < 0.2f * S) rel += bodyFwd * (0.2f * S - ahead);       // head never drawn back behind the neck root
            headTgt = rootP + rel;
            headPos = poseSet ? Vector3.Lerp(headPos, headTgt, k16) : headTgt;
            Vector3 gazeDir = gazeP - headPos; gazeDir = gazeDir.sqrMagnitude > 1e-4f ? gazeDir.normalized : bodyFwd;
            Vector3 headFrom = (headPos - rootP).sqrMagnitude > 1e-6f ? (headPos - rootP).normalized : bodyFwd;
            // The gaze is passed through Neck.Aim twice, first against bodyFwd with 96 and then
            // against the neck direction with 82.
            gazeDir = Neck.Aim(Neck.Aim(gazeDir, bodyFwd, 96f), headFrom, 82f);
            headDir = poseSet ? Vector3.Slerp(headDir, gazeDir, k16) : gazeDir;
            // neck tube: 6-ring bezier.
            Vector3 tubeEnd = headPos - headDir * (RdHeadBack * S);
            // The Bezier starts out up-and-forward from the root and ends along headDir, so the
            // neck meets the head in line; the radius tapers from 0.82·S to 0.50·S.
            for (int j = 0; j < 6; j++) { float tt = j / 5f; neckPts[j] = Hydra.Bez(rootP, rootP + (bodyFwd * 0.5f + bodyUp * 0.9f) * (0.60768f * S), tubeEnd - headDir * (0.55704f * S), tubeEnd, tt); neckRad[j] = Mathf.Lerp(0.82f, 0.50f, tt) * S; }
            neckTube.Set(neckPts, neckRad, bodyUp, 0f);
            headT.position = headPos;
            // Near vertical, −fwd becomes the up vector. In flight the head's up tilts halfway
            // toward bodyUp.
            headT.rotation = Quaternion.LookRotation(headDir, Mathf.Abs(Vector3.Dot(headDir, Vector3.up)) > .97f ? -fwd : Vector3.Lerp(Vector3.up, bodyUp, 0.5f * airNow));
            headT.localScale = Vector3.one * S;
            // The jaw opens 34° per unit of beak.
            jawT.localRotation = Quaternion.Euler(beak * 34f, 0f, 0f);   // mandible hinge
            // At full glow the eyes grow to 2.3 times their size.
            for (int s = 0; s < 2; s++) eyeT[s].localScale = Vector3.one * (1f + 1.3f * glowNow);
        }

        Vector3 BeakTip() { return headPos + headDir * (RdBeakLen * S); }

        void UpdateWing(int i)
        {
            float sg = i == 0 ? -1f : 1f; float amp2 = Mathf.Clamp01(flapRate);
            Vector3 sh = C + bodyRight * (sg * (RdShoulder.x + 0.12f * walkBobS / S) * S) + bodyUp * (RdShoulder.y * S + walkBobS * .5f) + bodyFwd * (RdShoulder.z * S);
            // spread is in degrees. bowA adds a half-amplitude term lagging by 1.1 rad, so the
            // hand trails the arm; amp2 damps flapping at low rates.
            float spread = wingAddNow[i] + ampNow * Mathf.Sin(flapPhase) * amp2;
            float bowA = spread + ampNow * 0.5f * Mathf.Sin(flapPhase - 1.1f) * amp2;
            // openN dips by up to 22% during the half of the cycle where cos > 0.
            float openN = openNow * (1f - 0.22f * Mathf.Max(0f, Mathf.Cos(flapPhase)) * amp2 * Mathf.Clamp01(ampNow / 40f));
            // The flap angle is scaled by openNow, so a folded wing barely swings.
            Vector3 span = Quaternion.AngleAxis(sg * spread * openNow, bodyFwd) * (bodyRight * sg);
            Vector3 chord = Quaternion.AngleAxis(sg * bowA * openNow, bodyFwd) * (bodyRight * sg);

            if (wingAimWNow[i] > .01f)   // IK aim
            {
                Vector3 av = wingAimS[i] - sh;
                // The IK weight blends both span and chord toward the aim point.
                if (av.sqrMagnitude > 1e-4f) { span = Vector3.Slerp(span, av.normalized, wingAimWNow[i]); chord = Vector3.Slerp(chord, av.normalized, wingAimWNow[i]); }
            }
            Vector3 trail = (-bodyFwd - bodyUp * (0.14f * (1f - openN))).normalized;
            // Open (openN = 1), the angles are 14°, −6° and 10° from span; folded (openN = 0),
            // they are 78°, −72° and 88°, giving a zigzag tuck; sweepNow adds to all three.
            Vector3 d1 = Mix(span, trail, Mathf.Lerp(78f, 14f, openN) + sweepNow);     // humerus
            Vector3 d2 = Mix(span, trail, Mathf.Lerp(-72f, -6f, openN) + sweepNow);    // radius+ulna
            Vector3 d3 = Mix(chord, trail, Mathf.Lerp(88f, 10f, openN) + sweepNow * 1.3f); // carpus→tip
            Vector3 elb = sh + d1 * (UpperL * S); Vector3 wst = elb + d2 * (ForeL * S); Vector3 tip = wst + d3 * (HandL * S);
            Vector3 plane = Vector3.Cross(span, trail) * sg; plane = plane.sqrMagnitude > 1e-6f ? plane.normalized : bodyUp;
            elbow[i] = elb; wrist[i] = wst; wingTip[i] = tip;
            // The wing's points run evenly along shoulder, elbow, wrist and tip.
            for (int j = 0; j < wingPts[i].Length; j++)
            {
                // f runs from 0 to 3 across the points; with 7 points, j = 2 lands on the elbow
                // and j = 6 on the tip.
                float f = j * 3f / (wingPts[i].Length - 1);
                wingPts[i][j] = f < 1f ? Vector3.Lerp(sh, elb, f) : f < 2f ? Vector3.Lerp(elb, wst, f - 1f) : Vector3.Lerp(wst, tip, f - 2f);
            }
            Seg(armT[i * 3], sh, elb, 0.62f * S, plane);
            Seg(armT[i * 3 + 1], elb, wst, 0.5f * S, plane);
            // The hand bone has a fixed length of 4.36·S instead of HandL.
            Seg(armT[i * 3 + 2], wst, wst + d3 * (4.36032f * S), 0.34f * S, plane);
            clawT[i].position = wst; clawT[i].rotation = Quaternion.LookRotation(d2, plane); clawT[i].localScale = Vector3.one * S;

            // feather strips along humerus/radius/hand, upper row then lower row.
            PhFeathers sheet = wingMesh[i];
            // Folded wings shorten the feathers to 55% of their length.
            float rect = 0.55f + 0.45f * openN;
            for (int k = 0; k < WingF; k++)
            {
                Vector3 cseg, cband; float clen, cthick, wbase;
                // t is the slot centre within each band; the hand band divides by 10, and t·0.96
                // keeps the last feather short of the tip.
                if (k < 4) { float t = (k + .5f) / 4f; cseg = Vector3.Lerp(sh, elb, 0.15f + 0.85f * t); cband = d1; clen = Mathf.Lerp(2.3f, 3.1f, t); cthick = 0.12f; wbase = 0.66306376f; }
                else if (k < 12) { float t = (k - 4 + .5f) / 8f; cseg = Vector3.Lerp(elb, wst, t); cband = d2; clen = Mathf.Lerp(3.3f, 3.9f, t); cthick = Mathf.Lerp(0.08f, 0.30f, t); wbase = 0.549425f; }
                else { float t = (k - 4 - 8 + .5f) / 10f; cseg = Vector3.Lerp(wst, tip, t * 0.96f); cband = d3; clen = Mathf.Lerp(4.1f, 5.3f, Mathf.Sin(t * Mathf.PI * 0.62f)) - .9f * t * t; cthick = Mathf.Lerp(0.35f, 2.6f, t * t); wbase = 0.72672f; }
                // The feathers aim trailing, leaning toward their bone more as cthick and openness
                // grow.
                Vector3 flap = (trail + cband * (cthick * openN)).normalized;
                Vector3 uvv = Vector3.Cross(plane, flap); uvv = uvv.sqrMagnitude > 1e-6f ? uvv.normalized : cband;
                float wdt = wbase * 0.72f * S;
                // alternate strips offset off the plane so neighbours overlap.
                Vector3 shift = plane * ((k % 2 == 0 ? 0.03f : 0.07f) * S);
                Vector3 L1 = cseg + shift, R1 = L1 + flap * (clen * rect * S);
                // Each upper strip tapers to 38% of its base width at the tip.
                sheet.Put(k, L1 - uvv * wdt, L1 + uvv * wdt, R1 + uvv * (wdt * .38f), R1 - uvv * (wdt * .38f));
                // lower row: shorter, wider coverts.
                Vector3 o_seg = cseg + plane * ((k % 2 == 0 ? 0.12f : 0.16f) * S) - flap * (0.25f * S);
                Vector3 L2 = o_seg, R2 = L2 + flap * (clen * 0.42f * rect * S);
                // The lower row writes its strips at index 22 + k.
                sheet.Put(22 + k, L2 - uvv * (wdt * 1.15f), L2 + uvv * (wdt * 1.15f), R2 + uvv * (wdt * 0.6f), R2 - uvv * (wdt * 0.6f));
            }
            // Apply runs once, after all strips are written.
            sheet.Apply();
        }

        void UpdateTail()
        {
            Vector3 T0 = C - bodyFwd * (1.95f * S) + bodyUp * (0.1f * S);   // tail root
            // The fan yaws with the walk twist and lifts by tailLiftNow plus a bob term of 14° per
            // unit of walkBobS/S.
            Vector3 fan = Quaternion.AngleAxis(-walkTwistS * 2.4f, bodyUp) * Quaternion.AngleAxis(tailLiftNow + walkBobS / S * 14f, bodyRight) * -bodyFwd;
            for (int i = 0; i < 7; i++)
            {
                int r = i - 3, ar = Mathf.Abs(r);
                // Feather r from −3 to 3 splays r·(4° + 10°·spread); at spread 1 the outer
                // feathers sit at ±42°.
                Vector3 spanDir = Quaternion.AngleAxis(r * (4f + 10f * spreadNow), bodyUp) * fan;
                Vector3 side = Vector3.Cross(bodyUp, spanDir).normalized;            // radial unit
                Vector3 base_ = T0 + side * (r * 0.2f * S) + bodyUp * ((3 - ar) * 0.04f * S);
                // The centre feather is 4.6·S long and the outer ones 3.7·S.
                Vector3 spine = base_ + spanDir * ((4.6f - 0.30f * ar) * S);         // outer feathers shorter
                tailMesh.Put(i, base_ - side * (0.42f * S), base_ + side * (0.42f * S), spine + side * (0.36f * S), spine - side * (0.36f * S));
                // The coverts start 0.12·S higher and 0.5·S forward and are 2.1·S long.
                Vector3 b2 = base_ + bodyUp * (0.12f * S) + bodyFwd * (0.5f * S), tip2 = b2 + spanDir * (2.1f * S);
                tailMesh.Put(7 + i, b2 - side * (0.46f * S), b2 + side * (0.46f * S), tip2 + side * (0.30f * S), tip2 - side * (0.30f * S)); // covert row
            }
            // Apply runs once, after all 14 strips.
            tailMesh.Apply();
        }
    }
}
