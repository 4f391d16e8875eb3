/*
 * Builds and animates a kaiju's skinned body. BuildModel loads the skin and reads each bone's rest
 * head, rotation and offset from its parent. It then tries to build the gaping head and eyes, and
 * makes the world-space bars; BuildBoxes hangs kinematic sphere hitboxes under the unit's own
 * object. Each frame UpdatePose turns pos, yaw and a set of damped springs into joint[], local[]
 * and world[] through Chain and TwoBone, writes the bones once, and then places eyes, wounds and
 * hitboxes from that pose. Until the first pose, poseSet is false and the point queries fall back
 * to offsets from pos; UpdateBars draws health, cannon, ultimate and dna bars facing the camera.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace FennoVio
{
    // ===== O.R.G.A. — model, motion, render =====
    internal partial class Orga : MonoBehaviour, IKaiju, IBeamEvader, IClashRole, IClashSwatter
    {
        // ---------- The bite cage ----------
        // A grab's wrap: a band along the gape around the aim point, sized to
        // the victim. As `fit` rises the band slides from the aim point to his
        // heart and tightens; a giant victim is squeezed to fit it.
        private void WrapRound(UnitRef t, float k, float squeeze, float fit = 0f)
        {
            // The wrap counts as on only above 0.001, so a strength fading toward zero switches it
            // off, while wrapK keeps the raw value.
            wrapOn = k > 0.001f;
            wrapK = k;
            // fit drives every Lerp below, so it is clamped to 0..1 first, and wrapAll stores the
            // clamped value.
            fit = Mathf.Clamp01(fit);
            wrapAll = fit;
            Vector3 aim = Aim(t);
            Vector3 want = GapeIn;

            Vector3 backPin = GapeHeart;                             // his heart: the back side, tucked to the torso
            // The squeeze cap falls as the victim grows, because 7.5*S is divided by Extent. With
            // S 1, an extent of 20 gives 0.375, and an extent of 5 gives 1.5, which is clamped to
            // 0.7. The floor of 0.28 bounds how small a huge victim can be scaled.
            float lCap = Mathf.Clamp(7.5f * S / Extent(t), 0.28f, 0.7f); // never erases him
            // At fit 0 this is squeeze as passed; at fit 1 it is the smaller of squeeze and lCap,
            // so raising fit can only tighten the squeeze, never loosen it.
            float fitSq = Mathf.Lerp(squeeze, Mathf.Min(squeeze, lCap), fit);
            // The band's centre slides in a straight line from the aim point to GapeHeart as fit
            // goes from 0 to 1.
            Vector3 aimWrap = Vector3.Lerp(aim, backPin, fit);

            // mouth band = GapeIn scaled to the victim.
            float lenWrap = Mathf.Lerp(VictimLen(t) * 0.55f, Extent(t) * fitSq * 0.55f, fit);
            // lenWrap is a half-length, moving from 0.55 of the victim's length toward 0.55 of
            // extent*fitSq. For example, at fit 1 with extent 10 and fitSq 0.5 it is 2.75, so the
            // band runs 5.5 units along GapeIn, centred on aimWrap.
            wrapLo = aimWrap - want * lenWrap;
            wrapHi = aimWrap + want * lenWrap;
            // The radius is the larger of the victim's radius and 0.22 of its extent (that second
            // term grows with fit), times fitSq, plus a pad of 0.3*S*fit. At fit 0 it is just
            // VictimRad*squeeze.
            wrapRad = Mathf.Max(VictimRad(t), Extent(t) * 0.22f * fit) * fitSq + 0.3f * S * fit;
            // Only a giant reaches KaijuSqueeze, and only when something would change: either
            // fitSq is below 0.999 or fit is above zero.
            if (t.Giant)
            {
                // Only a giant is squeezed to the wrap.
                if (fitSq < 0.999f || fit > 0f)
                {
                    // x and z take fitSq. y goes from 1 toward fitSq by 0.5+0.5*fit, so height is
                    // squeezed halfway at fit 0 and fully at fit 1: with fitSq 0.4 and fit 0, y is
                    // 0.7.
                    KaijuSqueeze.Squeeze(t, aim,
                        new Vector3(fitSq,
                            Mathf.Lerp(1f, fitSq, 0.5f + 0.5f * fit), fitSq),
                        aimWrap);
                }
            }
        }

        // Closes the gape over the given seconds.
        private IEnumerator CloseGape(float seconds)
        {
            // The scope captures this instance and engulf as it stands when closing starts (e0),
            // and its Close method is the step handed to Over.
            var sc = new CloseGapeScope { orga = this, e0 = engulf };
            sc.closeStep = sc.Close;
            {
                // Over's enumerator is stepped by hand, and each step waits exactly one frame;
                // whatever it yields through Current is not passed on.
                IEnumerator e = Over(seconds, sc.closeStep);
                while (e.MoveNext()) yield return null;
            }
            // This runs only after Over's enumerator has finished, so SetGape(0, 0) always follows
            // the last close step.
            SetGape(0f, 0f);
        }

        /// <summary>
        /// Frame times are summed until they reach `after`, then Unbid is called. When `after` is
        /// zero or negative, Unbid runs on the first MoveNext without waiting a frame.
        /// </summary>
        private IEnumerator UnbidLater(UnitRef t, float after)
        {
            float tt = 0f;
            while (tt < after) { tt += Time.deltaTime; yield return null; }
            Unbid(t);
        }

        // ---------- Terrain ----------
        private Vector3 OnGround(Vector3 p) => KaijuTerrain.Foot(p, groundY, S);

        // ---------- Queries ----------
        private Vector3 fwd => Quaternion.Euler(0, yaw, 0) * Vector3.forward;
        /// <summary>
        /// fwd and right are built from yaw alone, so they stay level whatever pitch or roll the
        /// body has.
        /// </summary>
        private Vector3 right => Quaternion.Euler(0, yaw, 0) * Vector3.right;
        /// <summary>
        /// The chest point sits 1.4 scaled units along bone 1's posed rest axis from its joint;
        /// before the first pose it is 7*S above pos.
        /// </summary>
        private Vector3 C => poseSet ? joint[1] + world[1] * (restAxis[1] * (1.4f * S)) : pos + Vector3.up * (7f * S);
        /// <summary>
        /// The head point is joint 3 plus OrHeadOff rotated by bone 3's world rotation; before the
        /// first pose it is 10*S above pos.
        /// </summary>
        private Vector3 HeadPos => poseSet ? joint[3] + world[3] * (OrHeadOff * S) : pos + Vector3.up * (10f * S);
        /// <summary>
        /// mouthP is refreshed only in UpdatePose, after the jaw bone has been chained.
        /// </summary>
        private Vector3 Mouth => mouthP;
        private Vector3 HandPos(int i)
        {
            // Hand 0 uses bone 7 and any other index uses bone 10. The point lies 0.6 of EndLen
            // along that bone's posed axis; before the first pose it is pos itself.
            int h = i == 0 ? 7 : 10;
            return poseSet ? joint[h] + world[h] * (restAxis[h] * (EndLen[h] * 0.6f * S)) : pos;
        }
        /// <summary>
        /// Shoulder 0 is joint 5 and any other index is joint 8.
        /// </summary>
        private Vector3 Shoulder(int i) => poseSet ? joint[i == 0 ? 5 : 8] : pos + Vector3.up * (10f * S);
        /// <summary>
        /// The mount is offset from joint 5 in bone 1's frame, and the firing direction is bone 1's
        /// forward tilted by -0.15 on x and 0.25 on y, then normalised.
        /// </summary>
        private Vector3 CannonPos => poseSet ? joint[5] + world[1] * (new Vector3(0.6f, 1.4f, 0.4f) * S) : pos + Vector3.up * (11f * S);
        private Vector3 CannonDir => poseSet ? (world[1] * new Vector3(-0.15f, 0.25f, 1f)).normalized : fwd;
        /// <summary>
        /// The tail points are tailP[5] and tailP[2]; before the first pose they lie 14*S and 6*S
        /// behind pos along fwd.
        /// </summary>
        private Vector3 TailTip => poseSet ? tailP[5] : pos - fwd * (14f * S);
        private Vector3 TailMid => poseSet ? tailP[2] : pos - fwd * (6f * S);

        private void Kick(Vector3 worldDir, float amount)
        {
            // The world direction is turned into yaw-local space, so z is forward and x is
            // sideways for the springs below.
            Vector3 ld = Quaternion.Inverse(Quaternion.Euler(0, yaw, 0)) * worldDir;
            // The kick feeds spring velocities, not positions, so its effect shows over the next
            // frames. A forward kick of amount 1 adds 55 to lean velocity; a sideways one takes 40
            // from roll. Only downward components reach sagVel, because Min(0, y) drops upward
            // ones.
            bodyOff.v += ld * (amount * S);
            leanS.v += ld.z * amount * 55f;
            rollS.v -= ld.x * amount * 40f;
            sagVel += Mathf.Min(0f, ld.y) * amount * S;
        }

        // ============================================================
        // =====  BUILD  ==============================================
        // ============================================================
        private void BuildModel()
        {
            // Everything made here is parented under this root, and the skin must exist before the
            // bone loop reads its bones.
            root = new GameObject("TAE_Orga").transform;
            mpb = new MaterialPropertyBlock();
            skin = new ModelSkin("Orga", root);

            for (int i = 0; i < BoneN; i++)
            {
                boneT[i] = skin.Bone(BoneName[i]);
                Matrix4x4 m = skin.Rest(BoneName[i]);
                // Column 3 of the rest matrix is the head position; columns 2 and 1 give the rest
                // forward and up. restAxis, the rest up, is the axis that stretch lengthens in
                // Chain and TwoBone.
                restHead[i] = m.GetColumn(3);
                restRot[i] = Quaternion.LookRotation(m.GetColumn(2), m.GetColumn(1));
                restAxis[i] = restRot[i] * Vector3.up;
                // A stretch of 1 is neutral; Chain and TwoBone skip the stretch term when it is
                // exactly 1.
                stretch[i] = 1f;
                boneK[i] = 1f;
                local[i] = Quaternion.identity;
                world[i] = Quaternion.identity;
            }
            // This runs as a second pass, so every parent's head is already filled whatever the
            // bone order. Root bones (Parent < 0) keep their absolute rest head.
            for (int i = 0; i < BoneN; i++)
                restOff[i] = Parent[i] < 0 ? restHead[i] : restHead[i] - restHead[Parent[i]];

            // The gaping head: a second instance of the model whose membrane
            // opens to swallow. If it does not build, a warning is logged and
            // he swallows with his own body.
            try { BuildGape(); }
            catch (Exception e) { Plugin.Log.LogWarning("Orga's gaping head could not be built (he will swallow with his own): " + e.Message); }

            // Eyes: a failure only costs the eyes.
            try { BuildEyes(); }
            catch (Exception e) { Plugin.Log.LogWarning("Orga's eyes could not be built: " + e.Message); }

            // BuildBars sits outside any try, so a failure there leaves BuildModel by exception,
            // unlike the gape and eyes.
            BuildBars();
        }

        // The gape model and its membrane mesh.
        private void BuildGape()
        {
            // The gape is a second skin under the same root, and its bones are looked up by the
            // same names into gapeT.
            gapeSkin = new ModelSkin("OrgaGape", root);
            for (int i = 0; i < BoneN; i++)
                gapeT[i] = gapeSkin.Bone(BoneName[i]);

            // Membrane = the submesh(es) on material index 90..93: their rest
            // positions, blend shape 0 deltas and vertex colours are copied out.
            var vs = new List<Vector3>();
            var rs = new List<Vector3>();
            var cs = new List<Color32>();
            for (int i = 0; i < gapeSkin.SurfaceCount; i++)
            {
                int matId = gapeSkin.MaterialAt(i);
                // Only surfaces whose material id is 90 to 93 inclusive are gathered as membrane.
                if (matId < 90 || matId > 93) continue;
                Mesh m = gapeSkin.SourceAt(i);
                Vector3[] vv = m.vertices;
                var vr = new Vector3[vv.Length];
                // vr starts all zero, so a mesh with no blend shape gives zero delta and zero
                // reach for its vertices.
                if (m.blendShapeCount > 0) m.GetBlendShapeFrameVertices(0, 0, vr, null, null);
                Color32[] cc = m.colors32;
                for (int v = 0; v < vv.Length; v++) {
                    vs.Add(vv[v]);
                    rs.Add(vr[v]);
                    // A vertex with no colour of its own takes OrPal.Tissue.
                    cs.Add(cc.Length > v ? cc[v] : (Color32)OrPal.Tissue);
                }
            }
            // The gape model hides every surface that is not membrane.
            gapeSkin.SetShown(id => id < 90 || id > 93, false);
            TintEyes(gapeSkin);
            // With no membrane vertices the gape still counts as built, but no membrane mesh or
            // renderer is created.
            if (vs.Count == 0) { gapeBuilt = true; return; }

            memRest = vs.ToArray();
            memDelta = rs.ToArray();
            memReach = new float[memRest.Length];
            // The 0.001 floor keeps the division finite. Reach is each delta's length over the
            // largest one: delta lengths 2 and 0.5 give reaches 1 and 0.25.
            float maxMag = 0.001f;               // the set's own largest field
            for (int v = 0; v < memDelta.Length; v++) maxMag = Mathf.Max(maxMag, memDelta[v].magnitude);
            for (int v = 0; v < memDelta.Length; v++) memReach[v] = Mathf.Clamp01(memDelta[v].magnitude / maxMag);
            memNow = new List<Vector3>(memRest);
            membrane = new Mesh { name = "tae_orga_membrane" };
            // Every vertex is its own index, so more than 65535 vertices needs 32-bit indices.
            if (memRest.Length > 65535) membrane.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            // MarkDynamic hints to Unity that this mesh's vertices will be rewritten often.
            membrane.MarkDynamic();
            membrane.SetVertices(memNow);
            membrane.SetColors(cs);
            // Each consecutive triple of gathered vertices becomes one triangle, in the order the
            // surfaces were read.
            var tris = new int[memRest.Length];
            for (int i = 0; i < tris.Length; i++) tris[i] = i;   // take order kept
            membrane.triangles = tris;
            membrane.RecalculateNormals();
            membrane.RecalculateBounds();

            GameObject go = new GameObject("membrane");
            go.transform.SetParent(root, false);
            go.AddComponent<MeshFilter>().sharedMesh = membrane;
            var ren = go.AddComponent<MeshRenderer>();
            membraneLit = KaijuLighting.Bind(ren, membrane);
            membraneR = ren;
            membraneR.forceRenderingOff = true;   // the head hull is the static mouth until it opens
            gapeBuilt = true;
        }

        // billboards drawn with the world-space fill bar's own material
        private void BuildBars()
        {
            // The 1x1 quad, centred on the origin, is built once and reused whenever barQuad is
            // already set.
            if (barQuad == null)
            {
                var mb = new MB();
                int a = mb.V(new Vector3(-0.5f, -0.5f, 0), Color.white);
                int b = mb.V(new Vector3(0.5f, -0.5f, 0), Color.white);
                int c = mb.V(new Vector3(0.5f, 0.5f, 0), Color.white);
                int d = mb.V(new Vector3(-0.5f, 0.5f, 0), Color.white);
                mb.Quad(a, b, c, d);
                barQuad = mb.ToMesh("tae_or_bar");
            }
            // Each bar gets its own object sharing the quad and the OverFill material; Bar leaves
            // it disabled until PutBar first places it.
            barBg = Bar(); barFill = Bar(); barCannon = Bar();
            for (int i = 0; i < barDna.Length; i++) barDna[i] = Bar();
        }

        private Renderer Bar()
        {
            GameObject go = new GameObject("bar");
            go.transform.SetParent(root, false);
            go.AddComponent<MeshFilter>().sharedMesh = barQuad;
            Renderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = Mats.OverFill;
            r.enabled = false;
            return r;
        }

        private void PutBar(Renderer r, Transform cam, Vector3 centre, float width, float height, float frac, Color col)
        {
            // The quad is scaled to width*frac and moved back along the camera's right by half the
            // empty part, so the fill stays anchored at the left end. With width 5 and frac 0.6,
            // the quad is 3 wide and shifted 1 back, spanning -2.5 to 0.5 around the centre.
            frac = Mathf.Clamp01(frac);
            Transform t = r.transform;
            t.position = centre - cam.right * (width * (1f - frac) * 0.5f);
            t.rotation = cam.rotation;
            // The 0.001 floor keeps the scale nonzero when frac is 0.
            t.localScale = new Vector3(Mathf.Max(0.001f, width * frac), height, 1f);
            // One property block is shared by all bars, so its colour is set and applied to each
            // renderer in turn, just before that renderer needs it.
            mpb.SetColor(Mats.ColorId, col);
            r.SetPropertyBlock(mpb);
            if (!r.enabled) r.enabled = true;
        }

        private void UpdateBars()
        {
            if (barBg == null) return;
            Camera cam = ScreenFx.Cam;
            bool roar = RoarCinema.Active;
            // All bars are hidden while there is no camera, bars are switched off, he is dead, mpb
            // is missing, or either cinematic is active.
            if (cam == null || !Plugin.KaijuBarsOn || dead || mpb == null || EyeCinema.Active || roar)
            {
                barBg.enabled = barFill.enabled = barCannon.enabled = false;
                UltBar.Hide(ultBar);
                for (int i = 0; i < barDna.Length; i++) barDna[i].enabled = false;
                return;
            }

            Transform c = cam.transform;
            float width = 5f * S;
            float height = 0.32f * S;
            float frac = hp / maxHp;
            // The bars sit 9.5 scaled units above joint 0, or above pos before the first pose.
            Vector3 at = (poseSet ? joint[1] : pos) + Vector3.up * (9.5f * S);

            PutBar(barBg, c, at, width * 1.05f, height * 1.5f, 1f, Pal.A(Pal.Ink, 0.65f));

            if (Drained)
            {
                bool roarBed = UnityEngine.Mathf.Repeat(UnityEngine.Time.time * 2.5f, 1f) < 0.5f;   // blinks 0.2 s dark / 0.2 s bright
                // While Drained, the fill shows PartsLeft out of 13 instead of health, blinking
                // between two reds.
                PutBar(barFill, c, at, width, height, PartsLeft / 13f,
                    roarBed ? new Color(0.6f, 0.05f, 0.08f) : new Color(0.95f, 0.2f, 0.15f));
            }
            else
            {
                // The fill is white while hurtT is positive; otherwise it blends from red at frac
                // 0 to green at frac 1.
                PutBar(barFill, c, at, width, height, frac,
                    hurtT > 0f ? Color.white : Color.Lerp(new Color(0.95f, 0.2f, 0.15f), new Color(0.35f, 0.9f, 0.4f), frac));
            }

            // cannon charge bar, second line, flashing when full
            bool cSeconds = cannon >= 1f && UnityEngine.Mathf.Repeat(UnityEngine.Time.time * 3f, 1f) < 0.5f;
            // The cannon line sits 1.3 bar heights below. It is filled by cannon, which PutBar
            // clamps to 0..1, and once full it switches to GoldHot for half of each third of a
            // second.
            PutBar(barCannon, c, at - c.up * (height * 1.3f), width, height * 0.45f, cannon,
                cSeconds ? OrPal.GoldHot : OrPal.Gold);

            // ultimate bar, above the health bar
            UltBar.Show(ref ultBar, root, u, c, at + c.up * (height * 1.2f), width, height * 0.4f,
                Ultimate.HpNear(hp, maxHp), Ultimate.Gate(hp, maxHp, ultUsed) || Ultimate.Answer(u, hp, maxHp, ultUsed), ultUsed);

            // Only dna entries above zero get a pip, and pips are stacked by the count already
            // shown, so hidden entries leave no gap. For dna values 0, 2, 3, the first is hidden,
            // the second sits 2.2 heights down at 2/3 fill, and the third sits 2.9 heights down,
            // full.
            int shown = 0;
            for (int i = 0; i < barDna.Length; i++)
            {
                if (dna[i] <= 0) { barDna[i].enabled = false; continue; }
                Vector3 pip = at - c.up * (height * (2.2f + 0.7f * shown)) - c.right * (width * 0.25f);
                PutBar(barDna[i], c, pip, width * 0.5f, height * 0.4f, dna[i] / 3f,
                    mutated[i] ? Color.white : DnaColor(i));
                shown++;
            }
        }

        // Sphere radius per hitbox part.
        private float BoxRadius(int i)
        {
            // The radii are world sizes in units of S, indexed the same way as the parts in
            // BuildBoxes and PlaceBoxes.
            if (i == 0) return 2.0f * S;      // head
            if (i < 3) return 2.7f * S;       // chest + hips
            if (i < 5) return 1.5f * S;       // upper arms
            if (i < 7) return 1.6f * S;       // hands
            if (i < 9) return 1.6f * S;       // legs
            return 1.4f * S;                  // tail
        }

        // Hitboxes live in a child of his own body; radii are divided by its
        // lossy scale so they come out in world units.
        private void BuildBoxes()
        {
            // Without a unit or its object no boxes are made, and PlaceBoxes then does nothing
            // because boxRoot stays null.
            if (u == null || u.go == null) return;
            var holder = new GameObject("TAE_OrgaBody");
            boxRoot = holder.transform;
            boxRoot.SetParent(u.go.transform, false);
            var sc = boxRoot.lossyScale;
            // inv is the largest absolute axis of the lossy scale, floored at 0.01. Under a parent
            // scale of 2, a 2.7*S world radius becomes a local radius of 1.35*S.
            float inv = Mathf.Max(0.01f, Mathf.Max(Mathf.Abs(sc.x),
                Mathf.Max(Mathf.Abs(sc.y), Mathf.Abs(sc.z))));
            // The parts take the layer of the unit's main object when there is one, otherwise the
            // layer of its root object.
            int layer = u.main != null ? u.main.gameObject.layer : u.go.layer;
            Vector3 at = u.Center;
            for (int i = 0; i < 10; i++)
            {
                GameObject go = new GameObject("part" + i);
                go.layer = layer;
                go.transform.SetParent(boxRoot, false);
                go.transform.position = at;
                Rigidbody rb = go.AddComponent<Rigidbody>();
                // The bodies are kinematic and ignore gravity, so only PlaceBoxes' MovePosition
                // calls move them.
                rb.isKinematic = true;
                rb.useGravity = false;
                SphereCollider sp = go.AddComponent<SphereCollider>();
                sp.radius = BoxRadius(i) / inv;  // world units through the lossy scale
                HyBox hb = go.AddComponent<HyBox>();
                hb.owner = this;
                // The part index stored on HyBox is the same index BoxRadius and PlaceBoxes use.
                hb.part = i;
                boxRb[i] = rb;
                boxCol[i] = sp;
            }
        }

        private void PlaceBoxes()
        {
            // Until the first pose, the boxes stay where BuildBoxes put them, at the unit's
            // centre.
            if (boxRoot == null || !poseSet) return;
            for (int i = 0; i < 10; i++)
            {
                if (boxRb[i] == null) continue;
                Vector3 at;
                // The parts map as follows: 0 head, 1 chest, 2 hips 0.6*S above joint 0, 3 and 4
                // joints 6 and 9, 5 and 6 the hands, 7 and 8 joint 12 and ShinR, and 9 TailMid.
                if (i == 0) at = HeadPos;
                else if (i == 1) at = C;
                else if (i == 2) at = joint[0] + Vector3.up * (0.6f * S);
                else if (i < 5) at = joint[i == 3 ? 6 : 9];
                else if (i < 7) at = HandPos(i - 5);
                else if (i < 9) at = joint[i == 7 ? 12 : ShinR];
                else at = TailMid;
                boxRb[i].MovePosition(at);   // kinematic wants its target in world units
            }
        }

        // ============================================================
        // =====  POSE & MOTION  ======================================
        // ============================================================
        private static float Damp(float rate, float dt) => 1f - Mathf.Exp(-rate * dt);

        private void TurnTo(Vector3 at, float rate, float dt)
        {
            Vector3 to = at - pos; to.y = 0f;
            // Yaw turns toward the flat bearing at rate degrees per second. Within 0.5 units (a
            // square of 0.25) it holds still, so standing on the target does not spin him.
            if (to.sqrMagnitude > 0.25f) yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, rate * dt);
        }

        // ---------- Pose ----------
        // Springs, spine, head, legs, arms and tail are solved into joint[],
        // local[] and world[]; WriteBones then presents them on the skin.
        private void UpdatePose(float dt)
        {
            if (root == null || skin == null) return;

            ApplyBoneK();

            // The terrain is resolved only on a real step. dt is then floored to 0.0001, so the
            // divisions by dt below stay finite when paused.
            if (dt > 0f)
                terrain.Resolve(ref pos, ref groundY, ref lift, S, 2.2f, 12f, dt);
            if (dt <= 0f) dt = 0.0001f;

            // 1. Velocity / acceleration, smoothed so wiggle never reaches the
            //    renderer. A flat jump of more than 8 scaled units in one frame
            //    counts as no motion.
            Vector3 moved = pos - lastPos;
            moved.y = 0f;
            if (moved.magnitude > 8f * S) moved = Vector3.zero;
            lastPos = pos;
            // Damp(rate, dt) is 1 - e^(-rate*dt), a blend that holds steady across frame rates: at
            // dt 0.1 and rate 10 it is about 0.63 of the way to rawVel.
            Vector3 rawVel = moved / dt;
            vel = Vector3.Lerp(vel, rawVel, Damp(10f, dt));
            // Acceleration comes from the smoothed velocity and is later clamped to 140*S in
            // yaw-local space.
            Vector3 acc = (vel - lastVel) / dt;
            lastVel = vel;

            bodySpeed = vel.magnitude;
            // thrust is speed over 6.5*S, clamped to 0..1, so a speed of 3.25*S gives 0.5.
            float thrust = Mathf.Clamp01(bodySpeed / (6.5f * S));
            // sprintK ramps toward 1 only while running above 6*S, moving 2 per second, so a full
            // swing takes half a second.
            sprintK = Mathf.MoveTowards(sprintK, running && bodySpeed > 6f * S ? 1f : 0f, dt * 2f);

            Quaternion Yq = Quaternion.Euler(0f, yaw, 0f);
            Vector3 localAcc = Quaternion.Inverse(Yq) * acc;
            localAcc = Vector3.ClampMagnitude(localAcc, 140f * S);

            // Legs lost: one leg gives a limp with a roll to one side, two sit
            // him down.
            gaitMode = LegsLost >= 2 ? 2 : (LegsLost == 1 ? 1 : 0);
            // One lost leg adds 0.7 sag, 10 degrees of sit and a 9 degree roll. The roll's sign
            // depends on partGone[10]; two lost legs add 3 sag and 46 degrees of sit.
            float gaitSag = gaitMode == 2 ? 3.0f : (gaitMode == 1 ? 0.7f : 0f);
            float gaitSit = gaitMode == 2 ? 46f : (gaitMode == 1 ? 10f : 0f);
            float gaitSpin = gaitMode == 1 ? (partGone[10] ? -9f : 9f) : 0f;

            // Springs track their targets slightly faster while busy.
            float slow = busy ? 2.6f : 2f;
            leanS.To(lean + gaitSit + gaitLean + 7f * thrust, slow, 0.55f, dt);
            crouchS.To(crouch + gaitSag, slow * 1.1f, 0.6f, dt);
            twistS.To(twist + gaitTwist, slow, 0.5f, dt);
            rollS.To(roll + gaitSpin + gaitRoll, slow * 0.9f, 0.45f, dt);
            pitchS.To(pitch, slow, 0.6f, dt);
            jawS.To(Mathf.Clamp01(jawWant), 5.5f, 0.42f, dt);
            reachS.To(headReach, 3f, 0.6f, dt);
            roarS.To(roarK, 2.4f, 0.7f, dt);
            tailSwingS.To(tailSwing, 1.5f + 1.5f * tailStiff, 0.5f, dt);
            tailLiftS.To(tailLift, 1.6f, 0.55f, dt);
            // hind legs tuck while airborne
            bool airborne = lift > 1.2f * S;
            // While lift exceeds 1.2*S, the tuck target is at least 0.5.
            tuckS.To(airborne ? Mathf.Max(0.5f, tuck) : 0f, 4f, 0.7f, dt);

            // The body offset swings against local acceleration, scaled and clamped per axis, so
            // braking or turning shifts the body.
            Vector3 yl = new Vector3(
                Mathf.Clamp(-localAcc.x * 0.01f, -1f, 1f),
                0f,
                Mathf.Clamp(-localAcc.z * 0.012f, -1.3f, 1.3f)) * S;
            bodyOff.To(yl, 1.8f, 0.45f, dt);
            // Sag is a damped spring toward 0 with stiffness 55 and damping 8+7*thrust, and is
            // clamped between -1.8*S and 0.7*S.
            sagVel += ((-sag) * 55f - sagVel * (8f + 7f * thrust)) * dt;
            sag = Mathf.Clamp(sag + sagVel * dt, -1.8f * S, 0.7f * S);

            // Spasm angles decay toward 0 at the same frame-independent rate.
            spasmYaw = Mathf.Lerp(spasmYaw, 0f, Damp(5f, dt));
            spasmPitch = Mathf.Lerp(spasmPitch, 0f, Damp(5f, dt));
            spasmRoll = Mathf.Lerp(spasmRoll, 0f, Damp(5f, dt));

            headBob.To(0f, 3.5f, 0.35f, dt);

            breath += dt * (busy ? 3f : 1.5f);
            float breathe = Mathf.Sin(breath);

            // A NaN in any summed spring, or a runaway lean or roll velocity, resets the springs,
            // sag, spasms, and the arm and tail flags together.
            if (float.IsNaN(leanS.x + rollS.x + pitchS.x + twistS.x + crouchS.x + bodyOff.x.x + bodyOff.x.z + sag)
                || Mathf.Abs(leanS.v) > 3000f || Mathf.Abs(rollS.v) > 3000f)
            {
                leanS = default; rollS = default; pitchS = default; twistS = default;
                crouchS = default; bodyOff = default; sag = 0f; sagVel = 0f;
                spasmPitch = spasmRoll = spasmYaw = 0f;
                for (int i = 0; i < 2; i++) armSet[i] = false;
                tailSet = false;
            }

            // Pitch and roll lean against local acceleration by 0.05 degrees per unit, and are
            // clamped to -60..70 and -95..95.
            float pDeg = Mathf.Clamp(pitchS.x + spasmPitch
                - localAcc.z * 0.05f, -60f, 70f);
            float rDeg = Mathf.Clamp(rollS.x + spasmRoll
                - localAcc.x * 0.05f, -95f, 95f);

            // Yaw is applied first, then pitch, the clamped spasm yaw and the negated roll.
            Quaternion body = Yq * Quaternion.Euler(pDeg, Mathf.Clamp(spasmYaw, -25f, 25f), -rDeg);
            Vector3 origin = new Vector3(pos.x, groundY + lift, pos.z);

            // ===== SPINE chain =====
            world[0] = body * Quaternion.Euler(
                -3f * thrust + 4f * gaitBobK, gaitTwist * -0.5f, 0f);
            // The pelvis joint is the scaled rest head rotated by the body, lowered by crouch and
            // gait bob, raised by sag, and shifted by the yaw-local body offset.
            joint[0] = origin
                + body * (restHead[0] * S)
                + Vector3.up * (sag - crouchS.x * S - gaitBob)
                + Yq * bodyOff.x;

            // Spine bone 1 leans with the spring, breathes by 2.5 degrees, and tips back 20
            // degrees at full roar.
            local[1] = Quaternion.Euler(
                leanS.x + 2.5f * breathe - 20f * roarS.x, twistS.x, 0f);
            Chain(1);

            // AimHead runs after bone 1 is chained and before bones 2 and 3 are.
            AimHead(dt);
            Chain(2);
            Chain(3);

            // The jaw opens 36 degrees per unit of jawS, plus 10 more scaled by roar, plus up to
            // 1.5 from breathing, then clamped to -2..52. With jawS 1 and roar 1 that is 46 to
            // 47.5 degrees.
            float jd = 36f * jawS.x
                + 10f * roarS.x * jawS.x
                + 1.5f * Mathf.Max(0f, Mathf.Sin(breath * 0.5f));
            local[4] = Quaternion.Euler(Mathf.Clamp(jd, -2f, 52f), 0f, 0f);
            Chain(4);

            headDir = (world[3] * Vector3.forward).normalized;
            // The mouth is the midpoint of joints 3 and 4, pushed OrMouth scaled units along the
            // head's forward.
            mouthP = Vector3.Lerp(joint[3], joint[4], 0.5f)
                   + headDir * (OrMouth * S);
            chestP = C;

            // Feet are stepped before the leg IK, because the IK targets read limbs[i].cur.
            StepLimbs(dt, thrust, Yq, origin, airborne);

            for (int i = 0; i < 2; i++)
            {
                // Leg i uses thigh 11 or ThighR, with the next two indices as its middle and end
                // bones. The target is OrAnkle above the foot point, and the pole is the yaw
                // forward.
                int ti = i == 0 ? 11 : ThighR;
                Limb L = limbs[i];
                Vector3 tgt = L.cur + Vector3.up * (OrAnkle * S);
                Vector3 pole = Yq * Vector3.forward;
                TwoBone(ti, ti + 1, ti + 2, tgt, pole);

                // ls rises from 0 to 1 and back over a step, pitching the foot up to 22 degrees
                // mid-step, plus 30 per unit of tuck; it overrides the rotation TwoBone copied.
                float ls = L.stepT >= 0f ? Mathf.Sin(Mathf.Clamp01(L.stepT) * Mathf.PI) : 0f;
                world[ti + 2] = Yq * Quaternion.Euler(
                    -pitchS.x * 0.3f + 22f * ls + 30f * tuckS.x, 0f, 0f);
            }

            for (int i = 0; i < 2; i++) PoseArm(i, dt, thrust, Yq);

            // The wag grows with gait phase, speed and gaitAmp, with a slow breathing sway on top.
            float wag = Mathf.Sin(gaitPhase) * (4f + 5f * thrust) * gaitAmp
                      + Mathf.Sin(breath * 0.4f) * 3f;
            for (int i = 0; i < 5; i++)
            {
                int ti = Tail0 + i;
                // k runs from 0.2 to 1 along the five segments, so swing and curl grow toward the
                // tip. Each segment is chained in order, because each one reads its parent's fresh
                // result.
                float k = (i + 1) / 5f;
                local[ti] = Quaternion.Euler(
                    -tailLiftS.x * 0.35f - 4f * crouchS.x * (i == 0 ? 1f : 0f) + 2f * Mathf.Sin(breath * 0.7f - i),
                    (tailSwingS.x * 0.3f + wag) * (0.4f + k),
                    tailCurl * k);
                Chain(ti);
            }
            SimTail(dt);

            // Chains run; bones are written at one point.
            if (gapeShow > 0.001f) PoseGape();
            // All chains are solved before WriteBones, so the skin is written once per frame from
            // a complete pose.
            WriteBones();
            UpdateMutations(dt);

            // poseSet becomes true only here, after the first full solve; the eyes, wounds and
            // boxes that follow read the new joints.
            poseSet = true;
            PoseEyes(dt);
            PoseWounds();
            PlaceBoxes();
            // The skin's bounds are centred on the pelvis with a size of 70*S.
            skin.Bounds(joint[0], 70f * S);
        }

        // Forward step of the chain: world rotation and joint position of
        // bone i from its parent, with the parent's stretch applied.
        private void Chain(int i)
        {
            // Stretch lengthens only the part of the offset that lies along the parent's rest
            // axis. An offset of 2 along that axis with stretch 1.5 becomes 3, and a sideways
            // offset is unchanged.
            int p = Parent[i];
            world[i] = world[p] * local[i];
            Vector3 off = restOff[i];
            if (stretch[p] != 1f)
                off += restAxis[p] * (Vector3.Dot(off, restAxis[p]) * (stretch[p] - 1f));
            joint[i] = joint[p] + world[p] * (off * S);
        }

        // Analytic two-bone IK aiming bone `a`'s rest child at `target`.
        private void TwoBone(int a, int b, int c, Vector3 target, Vector3 pole)
        {
            // The upper joint is placed from its parent just as in Chain, and both segment lengths
            // are scaled by their own bone's stretch.
            int p = Parent[a];
            Quaternion pr = world[p];

            Vector3 offu = restOff[a];
            if (stretch[p] != 1f)
                offu += restAxis[p] * (Vector3.Dot(offu, restAxis[p]) * (stretch[p] - 1f));
            joint[a] = joint[p] + pr * (offu * S);
            Vector3 J = joint[a];
            float lU = restOff[b].magnitude * S * stretch[a];
            float lL = restOff[c].magnitude * S * stretch[b];

            Vector3 d = target - J;
            float dist = d.magnitude;
            Vector3 dn = dist > 0.0001f ? d / dist : (pr * restOff[b].normalized);
            // The distance is clamped into the reachable range with small margins, so an
            // out-of-reach target leaves the limb nearly straight and pointing at it.
            dist = Mathf.Clamp(dist, Mathf.Abs(lU - lL) + 0.05f * S, lU + lL - 0.02f * S);

            Vector3 uRest = (pr * restOff[b]);
            Vector3 lRest = (pr * restOff[c]);
            // bendN points from the midpoint of the rest ends toward the rest middle joint, giving
            // the rest bend side. The pole is added at 0.6 weight, projected square to the reach
            // line, and falls back to world up if that leaves nothing.
            Vector3 bendN = (pr * (restHead[b] - Vector3.Lerp(restHead[a], restHead[c], 0.5f))).normalized;
            Vector3 polePlane = Vector3.ProjectOnPlane(bendN + pole.normalized * 0.6f, dn);
            if (polePlane.sqrMagnitude < 1e-6f) polePlane = Vector3.ProjectOnPlane(Vector3.up, dn);
            polePlane.Normalize();

            // By the law of cosines, ax is the distance along dn to the point below the middle
            // joint, and ay is its height off the line. With both lengths 1 and dist 1.2, ax is
            // 0.6 and ay is 0.8.
            float ax = (lU * lU - lL * lL + dist * dist) / (2f * dist);
            float ay = Mathf.Sqrt(Mathf.Max(0f, lU * lU - ax * ax));
            Vector3 E = J + dn * ax + polePlane * ay;
            Vector3 H = J + dn * dist;

            Vector3 nA = Vector3.Cross(uRest, lRest);
            Vector3 nB = Vector3.Cross(E - J, H - E);
            // When a plane normal vanishes for collinear bones, the rest normal falls back to
            // uRest×up and the solved one to the rest normal.
            if (nA.sqrMagnitude < 1e-8f) nA = Vector3.Cross(uRest, Vector3.up);
            if (nB.sqrMagnitude < 1e-8f) nB = nA;

            // The rotation maps the rest upper direction and bend plane onto the solved ones, and
            // is applied on top of the parent's world rotation.
            Quaternion wA = Quaternion.LookRotation(E - J, nB) * Quaternion.Inverse(Quaternion.LookRotation(uRest, nA));
            world[a] = wA * pr;
            local[a] = Quaternion.Inverse(pr) * world[a];
            joint[b] = J + world[a] * (restOff[b] * S * stretch[a]);

            Vector3 lRest2 = world[a] * restOff[c];
            Vector3 nB2 = world[a] * Quaternion.Inverse(pr) * nA;
            // The lower bone is turned the same way, from its rest direction after the upper
            // rotation onto the segment toward H. The end bone just copies the lower bone's world
            // rotation.
            Quaternion wB = Quaternion.LookRotation(H - joint[b], nB) * Quaternion.Inverse(Quaternion.LookRotation(lRest2, nB2));
            world[b] = wB * world[a];
            local[b] = Quaternion.Inverse(world[a]) * world[b];
            joint[c] = joint[b] + world[b] * (restOff[c] * S * stretch[b]);
            world[c] = world[b];
        }

        private void KeepOut(ref Vector3 p, float pad)
        {
            // The point is pushed out of a capsule running from 0.8*S above joint 0 to joint 2,
            // with radius (2.4+pad)*S, along the line from the nearest axis point.
            Vector3 a = joint[0] + Vector3.up * (0.8f * S);
            Vector3 b = joint[2] - a;
            float t = Mathf.Clamp01(Vector3.Dot(p - a, b) / Mathf.Max(0.0001f, b.sqrMagnitude));
            Vector3 c = a + b * t;
            Vector3 d = p - c;
            float r = (2.4f + pad) * S;
            float L = d.magnitude;
            if (L >= r) return;
            // A point lying on the axis itself is pushed along bone 1's forward.
            Vector3 n = L > 0.001f ? d / L : (world[1] * Vector3.forward);
            p = c + n * r;
        }
    }
}
