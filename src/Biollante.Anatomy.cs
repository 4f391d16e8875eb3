using UnityEngine;

namespace FennoVio
{
    // ---- the rig's anatomy: a collider per part, then the pose ----
    internal partial class Biollante : MonoBehaviour, IKaiju, IClashRole
    {
        // ================= contact =================

        void BuildBoxes()
        {
            // With no unit or game object, no boxes are built and boxRoot stays null, so
            // PlaceBoxes never moves anything.
            if (u == null || u.go == null) return;
            var bodyGo = new GameObject("TAE_BiollanteBody");
            boxRoot = bodyGo.transform;
            boxRoot.SetParent(u.go.transform, false);
            // the rig is laid down in world units, so the radius is divided
            // by the scale the body sits under.
            var ls = boxRoot.lossyScale;
            // The largest absolute scale axis, floored at 0.01 so a collapsed scale cannot divide
            // into infinity. For example, a lossyScale of (2, 0.5, -3) gives w = 3, and a radius
            // of 6 becomes 2 locally.
            float w = Mathf.Max(0.01f, Mathf.Max(Mathf.Abs(ls.x), Mathf.Max(Mathf.Abs(ls.y), Mathf.Abs(ls.z))));
            // Boxes take the layer of u.main when there is one, otherwise the unit's own object's
            // layer.
            int layer = u.main != null ? u.main.gameObject.layer : u.go.layer;
            var center = u.Center;
            // There are 11 parts, going by BoxAt: 0 trunk, 1 core, 2 head, 3-6 vine heads, 7-10
            // vine stems. boxRb and boxCol must hold at least 11.
            for (int i = 0; i < 11; i++)
            {
                var box = new GameObject("part" + i) { layer = layer };
                box.transform.SetParent(boxRoot, false);
                box.transform.position = center;
                // This body is kinematic with no gravity, so only MovePosition in PlaceBoxes moves
                // it.
                var rb = box.AddComponent<Rigidbody>();
                rb.isKinematic = true;
                rb.useGravity = false;
                var col = box.AddComponent<SphereCollider>();
                col.radius = BoxRadius(i) / w;
                var hb = box.AddComponent<HyBox>();
                hb.owner = this;
                hb.part = i;
                boxRb[i] = rb;
                boxCol[i] = col;
            }
        }

        Vector3 BoxAt(int i)
        {
            // This is the parking spot, 90 below the body. NearestBox skips anything more than 50
            // below groundY, so parked boxes drop out only while pos stays within 40 of groundY.
            var deep = pos + Vector3.down * 90f;
            // Once under passes 0.8, every part is parked.
            if (under > 0.8f) return deep;
            if (i == 0) return trunkPos + Vector3.up * (1.5f * S);
            if (i == 1) return CorePos;
            if (i == 2) return headGone ? deep : headPos + HeadDir * (2.22885f * S);
            // Parts 3-6 and 7-10 both map onto vines 0-3; part 9, for example, is vine 2.
            var v = vines[(i - 3) % 4];
            if (i < 7) return (v.headGone || v.severed) ? deep : v.MouthAt; // head
            // A severed vine keeps its box on stem point 2, the stump; a whole one keeps it on
            // point 5.
            return v.severed ? v.p[2] : v.p[5];     // the living vines
        }

        void PlaceBoxes()
        {
            // Until the first full pose, the pose fields are unset, so the boxes stay put.
            if (boxRoot == null || !poseSet) return;
            for (int i = 0; i < 11; i++)
                if (boxRb[i] != null) boxRb[i].MovePosition(BoxAt(i));
        }

        // the box nearest a point, skipping those parked far below the ground
        int NearestBox(Vector3 at)
        {
            // If every box is parked, part 0 is returned.
            int best = 0; float bestD = float.MaxValue;
            for (int i = 0; i < 11; i++)
            {
                var a = BoxAt(i);
                if (a.y < groundY - 50f) continue;
                // This measures to the sphere's surface, not its centre, so a point inside a part
                // gives a negative distance and a large part can win over a nearer small one.
                float d = (a - at).magnitude - BoxRadius(i);
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }

        // ================= the growth, laid down =================
        // Every limb is a chain of points kept at their segment lengths, and
        // the mesh scales each bone along its own axis to close whatever remains.

        // an up that does not twist along the bone - falling back to another
        // axis when up and the bone agree, since then there is nothing to take
        static Vector3 Carry(Vector3 up, Vector3 t)
        {
            var p = up - t * Vector3.Dot(up, t);
            if (p.sqrMagnitude < 1e-8f) p = Vector3.Cross(t, Vector3.right);
            return p.normalized;
        }

        // a spring that carries velocity, so a turn overshoots and settles
        // instead of only easing toward its target; damping the velocity is
        // what settles it.
        static void Spring(ref float x, ref float v, float want, float k, float c, float dt)
        {
            // Velocity is updated first and position then uses the new velocity. From x = 0, v =
            // 0, want = 1, k = 40, c = 9, dt = 0.02: v = 0.8, x = 0.016.
            v += ((want - x) * k - v * c) * dt;
            x += v * dt;
        }

        // ------------- the spine -------------

        // the head's own rest pitch below level, and the rotation that points
        // a head nose where the rest pose points it.
        static float RestPitch
            => -Mathf.Asin(Mathf.Clamp(BiHeadFwd.y, -1f, 1f)) * Mathf.Rad2Deg;

        static Quaternion HeadMade
            => Quaternion.LookRotation(BiHeadFwd, Vector3.up);

        // Impact is turned into the body's own frame first, so a hit from
        // behind leans it the right way.
        void Jolt(Vector3 worldDir, float amount)
        {
            // Undoing the yaw puts local.z along the facing and local.x to the side.
            var local = Quaternion.Inverse(Quaternion.Euler(0f, yaw, 0f)) * worldDir;
            // A push along the facing pitches the body, a sideways push rolls it, and every hit
            // lowers the squash velocity so the body compresses.
            tiltXv += local.z * amount * 60f;
            tiltZv += -local.x * amount * 60f;
            squashVel -= amount * 1.2f;
        }

        void TurnTo(Vector3 at, float degPerSec, float dt)
        {
            var d = at - pos; d.y = 0f;
            // When the target is nearly on top of the body, the yaw is kept rather than taking
            // Atan2 of almost nothing.
            if (d.sqrMagnitude < 1e-4f) return;
            // Atan2(x, z) gives 0 toward +Z and 90 toward +X, matching the yaw used by
            // Quaternion.Euler.
            float want = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            // MoveTowardsAngle crosses the 360 wrap the short way.
            yaw = Mathf.MoveTowardsAngle(yaw, want, degPerSec * dt);
        }

        // the point the body stands on
        Vector3 RootPos => new Vector3(pos.x, groundY + alt + air, pos.z);

        // ------------- one frame of body, head, jaws, roots and feelers -------------

        void UpdatePose(float dt)
        {
            if (root == null || skin == null) return;
            float t = Time.time;
            var q = Quaternion.Euler(0f, yaw, 0f);
            fwd = q * Vector3.forward; right = q * Vector3.right;

            // how fast this body is actually moving, read off its own steps
            if (poseSet && dt > 1e-5f)
            {
                var dp = pos - lastPos; dp.y = 0f;
                bodySpeed = Mathf.Lerp(bodySpeed, dp.magnitude / dt, Damp(8f, dt));
                // DeltaAngle keeps the wrap out of the rate: going from 350 to 10 reads as +20,
                // not -340.
                turnRate = Mathf.Lerp(turnRate, Mathf.DeltaAngle(lastYaw, yaw) / dt, Damp(6f, dt));
            }
            // These are stored on every frame, including the first, so the next frame has a real
            // delta.
            lastPos = pos; lastYaw = yaw;
            groundY = Mathf.Lerp(groundY, GroundAt(pos), Damp(6f, dt)); // the land, delayed
            // Capping the step at 0.033 keeps one slow frame from throwing the stiff springs below
            // far past their rest.
            float sdt = Mathf.Min(dt, 0.033f);
            // the flesh: a spring, so a hit buckles it and lets it come back
            squashVel += (-squash * 60f - squashVel * 7f) * sdt; squash += squashVel * sdt;
            tiltXv += (-tiltX * 30f - tiltXv * 5f) * sdt; tiltX += tiltXv * sdt;
            tiltZv += (-tiltZ * 30f - tiltZv * 5f) * sdt; tiltZ += tiltZv * sdt;
            // The clamp comes after the spring, so even a large jolt tips the body no more than 20
            // degrees.
            tiltX = Mathf.Clamp(tiltX, -20f, 20f); tiltZ = Mathf.Clamp(tiltZ, -20f, 20f);
            // Rooting eases in over about 1.7 s and out over about 0.6 s.
            rootedK = Mathf.MoveTowards(rootedK, rooted ? 1f : 0f, dt * (rooted ? 0.6f : 1.6f));
            contract = Mathf.MoveTowards(contract, 0f, dt * 0.8f);
            float breath = Mathf.Sin(t * 1.1f) * 0.012f;
            // pulling: the whole body shivers with each pull, harder the faster it goes
            float pull = Mathf.Clamp01(bodySpeed / (3f * S));
            float shiver = Mathf.Sin(pullPhase) * 0.035f * pull;
            // squashed down by a hit, drawn in when rooted or contracting
            float e = Mathf.Clamp(squash + breath - 0.06f * rootedK - 0.1f * contract, -0.16f, 0.2f);
            var sc = new Vector3(1f - e * 0.4f + shiver * 0.2f, 1f + e - shiver * 0.15f,
                                 1f - e * 0.4f + shiver * 0.5f) * S;
            bodyRot = q * Quaternion.Euler(tiltX + 3f * pull + airPitch, 0f, tiltZ - turnRate * 0.04f);
            // At under = 1 the body sinks 17.785 * S, plus deadSink.
            alt = -under * 17.785f * S - deadSink;
            var body = RootPos;                    // on the surface
            skin.Pose("Root", body, bodyRot, sc);
            UpdateSpine(dt, body, sc, pull);

            // the core's pulse, and now and then a glow escapes it
            coreGlow = Mathf.Lerp(coreGlow, coreGone ? 0.04f : coreWant, Damp(3f, dt));
            // The pulse runs from 0.7 to 1.0, at 2 rad/s with no glow and 6 rad/s at full glow.
            float pulse = 0.85f + 0.15f * Mathf.Sin(t * (2f + 4f * coreGlow));
            skin.TintGroup(201, Color.Lerp(new Color(0.35f, 0.3f, 0.28f), new Color(1.5f, 1.2f, 0.9f), coreGlow * pulse),
                BiPal.Amber * (1.6f * coreGlow * pulse));
            // This is a chance of dt * 10 * coreGlow per frame, or about ten glows a second at
            // full glow.
            if (coreGlow > 0.5f && !coreGone && under < 0.5f && Random.value < dt * 10f * coreGlow)
                Glyphs.Glow(CorePos, 1f * S, (3f + 3f * coreGlow) * S, Pal.A(BiPal.Amber, 0.25f * coreGlow), 0.12f, true);

            // Roots, vines and feelers come after the body and spine, since they read RootPos,
            // bodyRot, yaw and the fresh turn rate.
            UpdateRoots(dt);
            for (int k = 0; k < 4; k++) PoseVine(vines[k], dt);
            UpdateTendrils(dt);

            skin.Bounds(pos + Vector3.up * (8f * S), 140f * S);
            // Set only after a full pose. Until then PlaceBoxes is idle and the spine snaps its
            // springs straight to their targets.
            poseSet = true;
        }

        void UpdateSpine(float dt, Vector3 rootPos, Vector3 sc, float going)
        {
            float t = Time.time;
            // Reach grows quickly (14) and falls back slowly (6).
            reachNow = Mathf.Lerp(reachNow, headReach, Damp(headReach > reachNow ? 14f : 6f, dt));
            liftNow = Mathf.Lerp(liftNow, headLift, Damp(7f, dt));
            // Where the head was, before it moved this frame. On the first
            // frame, above the root.
            var headWas = poseSet ? headPos : rootPos + Vector3.up * (BiHead.y * S);
            // a feed note only holds while there is a head to feed
            bool feeding = !headBusy && t < feedUntil && !headGone;
            Vector3 aim;
            if (headBusy) aim = headAim;
            else if (feeding) aim = feedAt;
            else if (Alive(target)) aim = Aim(target);
            else aim = headWas + fwd * (30f * S) + Vector3.down * (4f * S);

            var want = aim - headWas;
            // When the aim sits on the head itself, the body's facing is used in its place.
            if (want.sqrMagnitude < 1e-4f) want = fwd;
            var wantL = (Quaternion.Inverse(bodyRot) * want.normalized); // in body space
            float wyaw = Neck.Yaw(wantL, (tY + nY) / 0.55f, 80f);
            float rp = RestPitch;
            // how far the aim lies below the pitch the rest pose already faces
            float wanted = -Mathf.Asin(Mathf.Clamp(wantL.y, -1f, 1f)) * Mathf.Rad2Deg;
            // This is zero when the aim already lies where the rest pose points the head.
            float wp = wanted - rp;
            float wk = Mathf.Sin(t * 1.1f);
            float wz = Mathf.Sin(t * 0.7f) * 2.5f + Mathf.Sin(t * 1.9f) * 0.8f;  // the head's own sway

            // targets: the trunk leans toward the aim a little, the neck takes
            // most of it, and lifting the head pulls both back.
            float wantTP = Mathf.Clamp(0.22f * wp, -10f, 14f) + 16f * reachNow - 13f * liftNow + 3f * going + 1.2f * wk + 14f * contract;
            float wantTY = 0.22f * wyaw + wz * 0.4f;
            float wantNP = Mathf.Clamp(0.30f * wp, -14f, 18f) + 18f * reachNow - 24f * liftNow + 1.5f * wk + 8f * contract;
            float wantNY = 0.33f * wyaw + wz;

            // The neck is a damped spring: stiffer and quicker while the head
            // is busy, slower and rounder otherwise.
            float k = headBusy ? 110f : 40f, c = headBusy ? 16f : 9f;
            float sdt = Mathf.Min(dt, 0.033f);
            // The first frame starts the springs at their targets, so the neck does not swing in
            // from zero.
            if (!poseSet) { tP = wantTP; tY = wantTY; nP = wantNP; nY = wantNY; }
            Spring(ref tP, ref tPv, wantTP, k * 0.8f, c, sdt);
            Spring(ref tY, ref tYv, wantTY, k * 0.8f, c, sdt);
            Spring(ref nP, ref nPv, wantNP, k, c, sdt);
            Spring(ref nY, ref nYv, wantNY, k, c, sdt);

            // The neck's rotation is built on the trunk's, and the head's position on both.
            trunkRot = bodyRot * Quaternion.Euler(tP, tY, 0f);
            neckRot = trunkRot * Quaternion.Euler(nP, nY, 0f);
            trunkPos = rootPos + bodyRot * Vector3.Scale(BiTrunk, sc);
            neckPos = trunkPos + trunkRot * ((BiNeck - BiTrunk) * S);
            // Reaching stretches the neck-to-head span, by 8% at reachNow = 1.
            float grow = 1f + 0.08f * Mathf.Max(0f, reachNow);
            headPos = neckPos + neckRot * ((BiHead - BiNeck) * (S * grow));

            // the head holds the aim itself, in the neck's frame, within what
            // the neck allows.
            var dd = aim - headPos;
            if (dd.sqrMagnitude < 1e-4f) dd = neckRot * BiHeadFwd;
            dd = Neck.Aim(dd, Neck.Aim(neckRot * BiHeadFwd, bodyRot * Vector3.forward, 100f), 70f);
            // This is the rotation that carries the rest-pose nose onto dd.
            var dR = Quaternion.LookRotation(dd.normalized, Vector3.up) * Quaternion.Inverse(HeadMade);
            var local = Quaternion.Inverse(neckRot) * dR;
            float ang = Quaternion.Angle(Quaternion.identity, local);
            // The head's turn against the neck is capped at 42 degrees, keeping the same axis.
            if (ang > 42f) local = Quaternion.Slerp(Quaternion.identity, local, 42f / ang);
            // The head follows the aim quickly while busy or feeding, and slowly otherwise.
            headLocal = Quaternion.Slerp(headLocal, local, Damp(headBusy | feeding ? 16f : 6f, dt));
            headRot = neckRot * headLocal;

            // While feeding, the jaw is held open until feedSnap and shut after it.
            if (feeding) jawWant = t < feedSnap ? 1f : 0f;
            jaw = Mathf.Lerp(jaw, Mathf.Clamp01(jawWant), Damp(14f, dt));

            // the acid throat belongs to the head: a regrowing head has none
            throat = Mathf.Lerp(throat, headGone ? 0f : headAcid, Damp(3f, dt));

            // a lost head regrows from a nub
            float hk = headGone ? (headRegen <= 0 ? 0.02f : Mathf.Lerp(0.02f, 1f, Fx.SS(0.25f, 1f, headRegen))) : 1f;
            // hk stays at a 0.02 nub until headRegen rises above 0, then eases to full size by
            // Fx.SS between 0.25 and 1.
            headScale = hk;

            skin.Pose("Trunk", trunkPos, trunkRot, Vector3.Lerp(sc, Vector3.one * S, 0.4f));
            skin.Pose("Neck", neckPos, neckRot, Vector3.one * S);
            var hSc = Vector3.one * (S * hk);
            hSc.x *= 1f + 0.05f * throat; // rolling gas: the skull swells before it vents
            skin.Pose("Head", headPos, headRot, hSc);

            // a lost jaw hangs open
            float snap = jawGone ? 36f : jaw * 42f + 2f * throat;
            // A lost jaw is fixed at 36 degrees; otherwise it opens 0-42 degrees, plus up to 2 per
            // unit of throat. It is scaled by hk so it shrinks with the head.
            skin.Pose("Jaw", headPos + headRot * ((BiJaw - BiHead) * (S * hk)), headRot * Quaternion.Euler(snap, 0f, 0f), hSc);
        }

        // ------------- the limbs -------------

        // FABRIK: follow the goal from the tip, pin the root, then restore
        // each segment to its length `seg[i] * k`.
        static void Fabrik(Vector3[] p, Vector3 b, float[] seg, float k, Vector3 goal)
        {
            int n = p.Length;
            // Each pass sets the tip to the goal, walks back to the root, then pins the root and
            // restores lengths outward. The tip can therefore end short of a goal out of reach.
            for (int pass = 0; pass < 2; pass++)
            {
                p[n - 1] = goal;
                for (int i = n - 2; i >= 0; i--)
                {
                    var d = p[i] - p[i + 1]; float dm = d.magnitude;
                    // When two points coincide, they are separated straight down.
                    p[i] = p[i + 1] + (dm > 1e-6f ? d / dm : Vector3.down) * (seg[i] * k);
                }
                p[0] = b;
                ToLength(p, seg, k);
            }
        }

        /// <summary>
        /// seg must hold at least p.Length - 1 lengths. Point 0 is never moved.
        /// </summary>
        static void ToLength(Vector3[] p, float[] seg, float k)
        {
            for (int i = 1; i < p.Length; i++)
            {
                var d = p[i] - p[i - 1]; float dm = d.magnitude;
                p[i] = p[i - 1] + (dm > 1e-6f ? d / dm : Vector3.up) * (seg[i - 1] * k);
            }
        }

        // where a root stands: out from the body along its own angle
        Vector3 RootHome(RootLimb rl, float reach)
        {
            var dir = Quaternion.Euler(0f, yaw + rl.ang, 0f) * Vector3.forward;
            return pos + dir * ((4.19325f + reach) * S);
        }

        // The roots step one or two at a time toward homes set out around the
        // body and pushed ahead along its travel, dig in while planted, and
        // tuck up under it in the air.
        void UpdateRoots(float dt)
        {
            var pv = vel; pv.y = 0f;
            float speed = pv.magnitude;
            // Below 0.3 * S of speed, the body's facing stands in for the travel direction.
            var dir = speed > 0.3f * S ? pv / speed : fwd;
            pullPhase += dt * Mathf.Lerp(1.5f, 7f, Mathf.Clamp01(speed / (8f * S)));

            // no more than two roots step at a time, one while rooted
            int steppers = 0;
            // Roots already mid-step count toward the cap, and each new step started in the loop
            // adds to it.
            for (int i = 0; i < 6; i++) if (roots[i].stepT >= 0f) steppers++;
            float t = Time.time;
            bool flying = air > 1.5f * S;

            for (int i = 0; i < 6; i++)
            {
                var rl = roots[i];
                var axis = Quaternion.Euler(0f, yaw + rl.ang, 0f) * Vector3.forward;
                float onRight = Vector3.Dot(axis, right);
                // Positive for roots on the outside of a turn, clamped to -0.5..1. A turnRate of
                // 60 with onRight = -1 gives 1.
                float soutward = Mathf.Clamp(-turnRate * onRight / 60f, -0.5f, 1f);
                // roots on the outside of a turn reach further to steady it
                float reach = 5.8f + 2.2f * rootedK + 1.6f * Mathf.Max(0f, soutward);
                // The landing is pushed ahead along the travel, by up to 3.5 * S once speed
                // reaches 4 * S.
                var land = OnGround(RootHome(rl, reach) + dir * (Mathf.Clamp01(speed / (4f * S)) * 3.5f * S));
                // The first frame plants a root straight on its landing, with no step.
                if (!rl.set) { rl.set = true; rl.tip = land; rl.stepT = -1f; }

                var anchor = RootPos + axis * (2.7955f * S) + Vector3.up * (3f * S);   // up under the flank

                if (flying)
                {
                    // in the air the roots tuck up and trail behind the leap
                    var park = anchor + axis * (2.5f * S) - leapDir * (4f * S) + Vector3.down * (4.5f * S) + Vector3.up * (Mathf.Sin(t * 7f + i) * 0.8f * S);
                    rl.tip = Vector3.Lerp(rl.tip, park, Damp(9f, dt));
                    rl.stepT = -1f;
                }
                else if (rl.torn > 0f)
                {
                    rl.torn -= dt;
                    // a torn root trails before it seeks the ground again
                    var floated = pos - dir * (7.591f * S) + axis * (2.5f * S) + Vector3.up * ((1.5f + Mathf.Sin(t * 9f + i) * 0.8f) * S);
                    rl.tip = Vector3.Lerp(rl.tip, floated, Damp(7f, dt));
                    // When the tear runs out, a step starts from wherever the root trails, without
                    // checking the stepper cap.
                    if (rl.torn <= 0f) { rl.from = rl.tip; rl.to = land; rl.stepT = 0f; }
                }
                else if (rl.stepT >= 0f)
                {
                    // A step takes 0.55 s at rest and 0.22 s at a speed of 9 * S.
                    rl.stepT += dt / Mathf.Lerp(0.55f, 0.22f, Mathf.Clamp01(speed / (9f * S)));
                    // The target keeps following the landing during the step.
                    rl.to = Vector3.Lerp(rl.to, land, Damp(6f, dt));
                    float p = Mathf.Clamp01(rl.stepT);
                    // The arc peaks 2.2 * S up at the midpoint.
                    rl.tip = Vector3.Lerp(rl.from, rl.to, Fx.SS(0f, 1f, p)) + Vector3.up * (Mathf.Sin(p * Mathf.PI) * 2.2f * S);
                    if (rl.stepT >= 1f)
                    {
                        rl.stepT = -1f;   // planted: the next stance begins here
                        rl.tip = rl.to;
                        if (under < 0.3f && speed > 0.5f * S)
                        {
                            // a footfall raises dust from whatever is underfoot
                            Fx3D.DustPuff(rl.tip, 0.9f * S * Titans.Smoke);
                            if (Random.value < 0.4f) Fx3D.Pebbles(rl.tip, Vector3.up, 3, 5f, 0.5f * S);
                            // A root stepping along the travel dips the body.
                            if (Vector3.Dot(axis, dir) > 0.2f) squashVel -= 0.3f;
                        }
                    }
                }
                else
                {
                    float gap = Hydra.Flat(rl.tip, land);
                    // A root steps once it lags 2.6 * S at rest, or 1.4 * S at a speed of 9 * S. A
                    // rooted body uses 1.2 * S instead, with only one root stepping at a time.
                    if (gap > (2.6f - 1.2f * Mathf.Clamp01(speed / (9f * S))) * S && steppers < 2 && !rooted)
                    { rl.from = rl.tip; rl.to = land; rl.stepT = 0f; steppers++; }
                    else if (rooted && gap > 1.2f * S && steppers < 1)
                    { rl.from = rl.tip; rl.to = land; rl.stepT = 0f; steppers++; }
                }

                // a planted root digs in, deeper when rooted
                bool planted = rl.stepT < 0f && rl.torn <= 0f && !flying;
                // A planted root sinks 0.8 * S, plus 1.4 * S when fully rooted, plus 4.5 * S per
                // unit of ultDig.
                var foot = rl.tip - Vector3.up * ((planted ? 0.8f + 1.4f * rootedK + 4.5f * ultDig : 0f) * S);

                // the root arches up between the flank and the foot
                var top = (anchor + foot) * 0.5f + Vector3.up * ((3.2f + 0.4f * Mathf.Sin(pullPhase + i)) * S) + axis * (0.8f * S);
                var limb = rl.limb;
                // limb.p needs at least 11 points.
                for (int k = 0; k <= 10; k++)
                {
                    float a = k / 10f;
                    var pt = Hydra.Bez(anchor, Vector3.Lerp(anchor, top, 0.75f), Vector3.Lerp(foot, top, 0.55f), foot, a);
                    // The sin(a * pi) factor keeps both ends of the root from swaying.
                    pt += Vector3.Cross(Vector3.up, axis) * (Mathf.Sin(t * 2.2f - a * 5f + i) * 0.4f * S * Mathf.Sin(a * Mathf.PI));
                    limb.p[k] = pt;
                }
                bool showable = under < 0.97f;
                limb.Show(showable);
                if (showable) LayLimb(limb, rootHurt ? 0.9f : 1.15f, 1.3f);
            }
        }

        // tears up to n roots loose; each trails a while before it seeks the ground again
        void TearRoots(int n)
        {
            for (int k = 0; k < 6 && n > 0; k++)
            {
                // Since 5 and 6 share no factor, six draws visit each root once; on frame 0 the
                // order is 0, 5, 4, 3, 2, 1.
                var rl = roots[(k * 5 + Time.frameCount) % 6];
                // An already torn root is skipped and does not use up n.
                if (rl.torn > 0f) continue;
                rl.torn = Random.Range(0.5f, 1.1f);
                rl.stepT = -1f;
                if (under < 0.3f)
                {
                    Fx3D.Pebbles(rl.tip, Vector3.up, 5, 8f, 0.7f * S);
                    Fx3D.DustPuff(rl.tip, 1.3f * S * Titans.Smoke);
                }
                n--;
            }
        }

        // The feelers: a raised, swaying curl at rest, a low arc out to
        // whatever they reach for, and trailing behind a leap.
        void UpdateTendrils(float dt)
        {
            float t = Time.time;
            for (int i = 0; i < 3; i++)
            {
                var td = tendrils[i];
                // Feelers at index tendrilsLeft and beyond are hidden and drop their prey.
                bool shown = tendrilsLeft > i && under < 0.97f;
                td.limb.Show(shown);
                if (!shown) { td.prey = null; td.ownT = -1f; continue; }

                if (!busy && !dying && !dead && Fighting) TendrilOwn(td, i, dt);
                else if (td.ownT >= 0f) { td.ownT = -1f; td.prey = null; }
                // The reach rises at rate 24 and falls at rate 6.
                td.wNow = Mathf.Lerp(td.wNow, td.w, Damp(td.w > td.wNow ? 24f : 6f, dt));

                var axis = Quaternion.Euler(0f, yaw + td.ang, 0f) * Vector3.forward;
                var side = Vector3.Cross(Vector3.up, axis);
                var baseAt = RootPos + axis * (3.4664202f * S) + Vector3.up * (3.2f * S);
                // In the air this overwrites whatever the feeler was reaching for, every frame.
                if (air > 1.5f * S)
                    td.want = baseAt - leapDir * (12f * S) + axis * (4f * S) + Vector3.up * (2f * S);
                var reach = td.want - baseAt;
                // The length is floored at 1 so the arc's bulge never vanishes.
                float len = Mathf.Max(reach.magnitude, 1f);
                var limb = td.limb;
                for (int k = 0; k <= 10; k++)
                {
                    float a = k / 10f;
                    float ph = t * 2.6f - a * 6.5f + td.phase;
                    var idle = Hydra.Bez(baseAt, baseAt + Vector3.up * (6f * S) + axis * S,
                                   baseAt + Vector3.up * (9.5f * S) + axis * (5f * S),
                                   baseAt + axis * (8.5f * S) + Vector3.up * (5f * S), a)
                               + (side * Mathf.Sin(ph) * 1.4f + Vector3.up * Mathf.Sin(ph * 0.8f + 1f) * 0.6f) * (S * a);
                    var reaching = baseAt + reach * a + Vector3.up * (Mathf.Sin(a * Mathf.PI) * len * 0.08f)
                                   + side * (Mathf.Sin(ph) * 0.35f * S * Mathf.Sin(a * Mathf.PI));
                    var goal = Vector3.Lerp(idle, reaching, td.wNow);
                    // The first frame snaps to the goal. After that, points near the base follow
                    // at 28 and the tip at 14, 1.6 times faster when w is above 0.5.
                    limb.p[k] = limb.set
                        ? Vector3.Lerp(limb.p[k], goal, Damp(Mathf.Lerp(28f, 14f, a) * (td.w > 0.5f ? 1.6f : 1f), dt))
                        : goal;
                }
                // The base is pinned after smoothing so it never drifts off the body.
                limb.p[0] = baseAt;
                limb.set = true;
                LayLimb(limb, 0.62f, 1.05f);
                // This is read from the posed tip bone, so it must come after LayLimb.
                td.at = LimbTip(limb, 1.05f);
            }
        }

        void LayLimb(BiLimb l, float thick, float tipSize)
        {
            var seg = segRest[1];
            var prev = Vector3.up;
            var skin = l.skin;
            // The chain has 10 bones over points 0..10. Each bone's z is scaled by its
            // span over the rest length seg[i], floored at 0.02.
            for (int i = 0; i < 10; i++)
            {
                var d = l.p[i + 1] - l.p[i];
                float dl = d.magnitude;
                var f = dl > 1e-5f ? d / dl : Vector3.up;
                // Carrying the up vector down the chain keeps the bones from rolling between
                // neighbours.
                prev = Carry(prev, f);
                skin.Pose("T_" + i, l.p[i], Quaternion.LookRotation(f, prev),
                    new Vector3(thick * S, thick * S, Mathf.Max(0.02f, dl / seg[i])));
            }
            skin.Relative("T_10", "T_9", 1f);
            skin.Bone("T_10").localScale = Vector3.one * (tipSize * S);
            skin.Bounds(l.p[5], 80f * S);
        }

        Vector3 LimbTip(BiLimb l, float tipSize)
        {
            var tip = l.skin.Bone("T_10");
            return tip.position + tip.forward * (BiTendrilPoint * tipSize * S);
        }

        // A growing vine: the stem laid like a limb, then a head on its tip
        // facing `md`, and a jaw that opens as `jawOpen` comes up.
        void LayGrowth(BiLimb l, float thick, Vector3 md, float jawOpen, float headSize)
        {
            var seg = segRest[1];
            var prev = Vector3.up;
            var skin = l.skin;
            for (int i = 0; i < 10; i++)
            {
                var d = l.p[i + 1] - l.p[i];
                float dl = d.magnitude;
                var f = dl > 1e-5f ? d / dl : Vector3.up;
                prev = Carry(prev, f);
                skin.Pose("W_" + i, l.p[i], Quaternion.LookRotation(f, prev),
                    new Vector3(thick * S, thick * S, Mathf.Max(0.02f, dl / seg[i])));
            }
            // with no facing given, the head looks along the stem's last bone
            if (md.sqrMagnitude < 1e-6f) md = l.p[10] - l.p[9];
            md.Normalize();
            // The head's up is carried on from the stem, so the head does not roll against it.
            var hq = Quaternion.LookRotation(md, Carry(prev, md)) * headRoll[1];
            var hs = Vector3.one * (headSize * S);
            skin.Pose("W_10", l.p[10], hq, hs);
            // The jaw is derived from the head's full transform, so it follows the head's
            // position, turn and size.
            var jm = Matrix4x4.TRS(l.p[10], hq, hs) * limbJawRel;
            var jawBone = skin.Bone("W_jaw");
            jawBone.position = jm.GetColumn(3);
            // A fully open jaw adds no turn; a shut one turns back by 0.92 of BiVineGape[1]
            // degrees. jawOpen is clamped to 0..1.
            jawBone.rotation = hq * Quaternion.LookRotation(limbJawRel.GetColumn(2), limbJawRel.GetColumn(1))
                               * Quaternion.Euler(-BiVineGape[1] * 0.92f * (1f - Mathf.Clamp01(jawOpen)), 0f, 0f);
            jawBone.localScale = hs;
            skin.Bounds(l.p[5], 80f * S);
        }
    }
}
