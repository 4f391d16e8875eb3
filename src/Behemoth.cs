/*
 * Behemoth drives a giant kaiju on top of an ordinary unit and provides helpers other giants use
 * to reach each other. Init sizes and heals it from the plugin config, then builds the model,
 * bars, regrowth state and a rig of kinematic hit-spheres, and registers the unit's health
 * component so damage can be routed back to this instance. UpdateGodzilla poses the skinned model
 * from control transforms each update, PlaceBoxes moves the hit-spheres onto the posed body, and
 * UpdateBars draws camera-facing health, ray-charge and ultimate bars. The static Aim, Foot and
 * InReach helpers dispatch over every kind of giant a UnitRef can carry, checked in a fixed order.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace FennoVio
{
    /// <summary>
    /// A colossal kaiju: its skinned model, hit-spheres, overhead bars and the
    /// shared helpers other giants use to aim at and reach each other.
    /// </summary>
    internal partial class Behemoth : MonoBehaviour, IKaiju
    {
        /// <summary>
        /// Skinned model whose bones are copied from the control transforms each update in
        /// UpdateGodzilla.
        /// </summary>
        private ModelSkin godzilla;
        private UnitRef u;
        private bool inited, started, dying, dead, busy, takeRaw, seized, falling, groundSeen, giantStyle;
        private float regenElapsed;
        private float hp, maxHp, lastHealth;
        private float nextMoveAt, hideT, cacheT, shoveT, invulnUntil, deathT, recent, downT, hurtT;
        private float rayCharge, heat, seizedAt, envT, slowEnd;
        private int hideTries;
        private Vector3 pos, stride, focus, gripAt;
        private UnitRef target, gripped;

        /// <summary>
        /// Unit quad shared by every instance, built once by the first BuildBars call.
        /// </summary>
        private static Mesh barQuad;
        private Renderer barBg, barFill, barRay;

        /// <summary>
        /// Hit-sphere count; BoxRadius and PlaceBoxes lay them out as 0 head, 1 neck, 2-3 body, 4-7
        /// tail, 8-9 hands and 10-11 feet.
        /// </summary>
        private const int BoxN = 12;
        private UnityEngine.Transform boxRoot;
        private float boxFxT;
        private UltBar ultBar;

        private const int NkN = 7;
        /// <summary>
        /// Number of tail points, used both for the tail path and for the per-segment tail scaling
        /// loop.
        /// </summary>
        private const int TlN = 14;
        private const int SpN = 12;

        private UnityEngine.Transform root;
        private UnityEngine.Transform torsoT, headT, jawT, clubT;
        private Tube neckTube, tailTube;
        private Renderer crackR;

        private bool tailSet, poseSet, headSet, quad, headBusy;
        private float pitchAdd, crouch, roll, rollNow, sag, sagVel, wQ;
        private float yaw, groundY, alt, altWant, bodySpeed, curSpeed, yawVel, lastYaw, tailLift;
        private float jaw, jawWant, eyeGlow, eyeWant, eyeNarrow;
        private float heavyGait, heavyNow, surge, stompK, quillFlat;
        private bool lyingFire;
        private float twist, twistNow, swayNow, riseNow, tailLiftS;
        private Vector3 hips, chest, lastPos, headPos, headVel, headAim, headLook;
        private MaterialPropertyBlock mpb;
        private Hydra chargeClashPartner;
        private Vector3 heave;
        private float steamT, heaveFxT;
        private bool firedLying;
        private float lastThud, nextClawAt, nextBiteAt, burst, burstFrom;
        private bool attacking;
        private float nextGrowlAt;
        private BeBeam beam;

        private const int RArmL = 0, RArmR = 1, RLegL = 2, RLegR = 3;
        /// <summary>
        /// RPartN is the count of the part indices above, nine in all.
        /// </summary>
        private const int RTail = 4, RChest = 5, RBelly = 6, RFlankL = 7, RFlankR = 8, RPartN = 9;

        /// <summary>Last body segment back from the tip.</summary>
        private const int TailCut = 6;
        private static Mesh woundMesh, woundGlowMesh, slabMesh, tailPiece;

        private UnityEngine.Transform tailCapT;
        private Renderer tailCapR;
        private Renderer tailCapGlowR;
        private float nextRegrowAt, nextSpineAt, spiteUntil, regenFxT;
        private int regrowths;
        private bool regenOn, risen, rising, risePending, spiralReady;
        private float spiralGlow, spiralHue;

        private float nextSnortAt, nextBreathAt, snortUntil, lashUntil;
        private float irkT, foeClosing;
        private int irkHits;
        private float giantCheckT;
        private Vector3 pendingVictory;
        private float pendingVictoryUntil;
        private bool ultUsed;
        private SkinGlow pulseGlow;
        private bool busyUlt, pulseOn;
        private int sgLit;
        private float nextHitBlood, nextImpactBlood;
        private static int nextPool, depositFrame, deposits;

        private const float collarFront = 6.756607f;
        private const float GzThigh = 2.9225f;
        private const float GzShin = 2.6646f;
        private const float GzAnkle = 1.8517f;
        private const float GzHipStand = 4.8573f;
        private const float GzTailSeg = 1.5101f;
        private const float BodyLen = 5.5044f;
        private const float GzHeadUp = 1.3539f;
        private const float GzHeadFwd = 1.5655f;
        private const float GzQuadPitch = -6f;
        private const float GzHandDrop = 0.3f;

        private bool rayCharging;
        private AudioSource rayAudio;
        private float nextBiteAudio;
        private bool heldDown;
        private float heldAt;
        private float zeroFor;

        private bool directed;
        private float directedAt;
        private UnitRef chargingAt;
        private float dirPump;

        #region the model
        /// <summary>
        /// Every renderer under root except crackR is forced off so only the skinned model shows.
        /// Plate slots below 4 hang from odd tail bones (slot 0 on tail9, 1 on tail7, 2 on tail5, 3
        /// on tail3) and all others hang from the torso.
        /// </summary>
        private void BuildGodzilla()
        {
            foreach (var r in root.GetComponentsInChildren<Renderer>())
                if (r != crackR) r.forceRenderingOff = true;
            godzilla = new ModelSkin("Godzilla", root);
            foreach (int e in plateSlots)
            {
                plateBones[e] = "Dorsal" + e.ToString("D2");
                plateParents[e] = e < 4 ? "tail" + (9 - e * 2) : "torso";
            }
        }

        /// <summary>A bone's rest point carried through Godzilla's current torso.</summary>
        private Vector3 GodzillaJoint(string bone)
        {
            // Takes the bone's rest position (column 3 of its rest matrix), expresses it in the
            // torso's rest-local space, then maps it out through the torso's current transform, so
            // the point moves rigidly with the torso even when the bone itself is not posed.
            return godzilla.Bone("torso").localToWorldMatrix.MultiplyPoint3x4(
                godzilla.Rest("torso").inverse.MultiplyPoint3x4(godzilla.Rest(bone).GetColumn(3)));
        }

        /// <summary>
        /// Maps jaw 0..1 to degrees: 0 gives -21, 1 gives 16 and 0.5 gives -2.5.
        /// </summary>
        private float JawDegrees { get { return Mathf.Lerp(-21f, 16f, jaw); } }

        /// <summary>The smallest projection of the hull's points on the axis.</summary>
        private static float HullSupport(Vector3[] hull, Vector3 axis)
        {
            // Starts at positive infinity, so an empty hull returns positive infinity.
            float min = float.PositiveInfinity;
            foreach (Vector3 p in hull)
                min = Mathf.Min(min, Vector3.Dot(p, axis));
            return min;
        }

        private void UpdateGodzilla()
        {
            godzilla.Copy("head", headT, S, false);
            godzilla.Relative("jaw", "head", 1f);
            // Right-multiplying applies the jaw opening about the jaw bone's own axes, on top of
            // the pose Relative just set.
            godzilla.Bone("jaw").rotation *= Quaternion.Euler(JawDegrees, 0f, 0f);

            godzilla.Path("neck", 13, neckPts, dorsal, S);
            godzilla.Path("tail", TlN, tailPts, Vector3.up, S);
            // Only tail bones 7 to 13 take TailSegK, on top of the scale the path already set;
            // earlier segments keep the path scale.
            for (int i = 7; i < TlN; i++)
                godzilla.Bone("tail" + i).localScale *= TailSegK(i);

            for (int lr = 0; lr < 2; lr++)
            {
                string side = sides[lr];
                // Each side's three control transforms sit consecutively in legSeg and armSeg,
                // starting at 0 for one side and 3 for the other.
                int g = lr * 3;
                GodzillaLimb(side, legSeg, g, "Thigh", "Shin", "Foot", LegK(lr));
                GodzillaLimb(side, armSeg, g, "UpperArm", "Forearm", "Hand", ArmK(lr));
                // the eyes, lids open on a cycle
                float blink = Mathf.Repeat(Time.time + lr * 0.06f + Mathf.Abs(GetInstanceID() % 17), 4.7f);
                float open = dead ? 0.015f : Mathf.Clamp(Mathf.Abs(blink - 0.1f) * 10f, 0.015f, 1f);
                godzilla.Relative(side + "Eye", "head", open);
            }

            foreach (int i in plateSlots)
            {
                string bone = plateBones[i];
                godzilla.Relative(bone, plateParents[i], 1f);
                Transform pt = godzilla.Bone(bone);
                // A hidden plate gets a tiny scale rather than zero, and its mesh group is
                // switched off once the length falls to 0.015 or below.
                float len = SpineShown(i) ? SpineLen(i) : 0.0001f;
                Vector3 sc = pt.localScale;
                sc *= len;
                // A lit plate is up to 25% taller when spNow is 1.
                sc.y *= 1f + spNow[i] * 0.25f;
                pt.localScale = sc;
                godzilla.SetGroupVisible(i + 2, len > 0.015f);
                godzilla.LightPlate(i, SpineShown(i) && SpineLit(i)
                    ? spNow[i] : 0f, SpineColor);
                // Records the plate tip in world space, one scaled height along the plate's up
                // axis.
                spineTip[i] = pt.position + pt.up * sc.y;
            }

            UpdateCutFaces();
            // Model bounds are centred on the hips with radius 65 times the scale.
            godzilla.Bounds(hips, 65f * S);
        }

        /// <summary>One limb's three segments and its growth.</summary>
        private void GodzillaLimb(string side, Transform[] controls, int start,
            string proximal, string middle, string end, float growth)
        {
            Transform j0 = controls[start];
            Transform j1 = controls[start + 1];
            Transform j2 = controls[start + 2];
            // Upper and middle segments shrink only partly while the limb regrows: growth 0 gives
            // 0.6, 0.5 gives 0.8, and 0.999 or more gives 1. The end segment scales by growth
            // itself, never below 0.015.
            float f = growth < 0.999f ? 0.6f + 0.4f * growth : 1f;
            godzilla.Copy(side + proximal, j0, S * f, true);
            godzilla.Copy(side + middle, j1, S * f, true);
            godzilla.Copy(side + end, j2, S * Mathf.Max(0.015f, growth), false);
            // A limb at or below 0.02 growth collapses its middle and end bones onto the tip of
            // the proximal control, at that control's position plus forward times its local z
            // scale, so only a stump shows.
            if (growth <= 0.02f)
            {
                Transform up = godzilla.Bone(side + proximal);
                Vector3 at = j0.position + j0.forward * j0.localScale.z;
                Transform mid = godzilla.Bone(side + middle);
                Transform end_ = godzilla.Bone(side + end);
                mid.position = at;
                mid.rotation = up.rotation;
                mid.localScale = Vector3.one * 0.0001f;
                end_.position = at;
                end_.rotation = up.rotation;
                end_.localScale = Vector3.one * 0.0001f;
            }
        }
        #endregion

        internal Vector3 BodyCenter { get { return chest; } }
        internal Vector3 GroundPos { get { return pos; } }
        internal float Scale { get { return S; } }
        internal Vector3 ThroatPoint { get { return Vector3.Lerp(NeckBase, headPos, 0.4f); } }
        internal bool Falling { get { return falling; } }
        internal Vector3 NeckUp
        {
            get { Vector3 v = headPos - NeckBase; return v.sqrMagnitude > 1e-4f ? v.normalized : Vector3.up; }
        }
        /// <summary>
        /// True only after Init and start, and before dying or death.
        /// </summary>
        internal bool Fighting { get { return inited && started && !dying && !dead; } }

        /// <summary>
        /// Reported health is the internal hp scaled by 1.3.
        /// </summary>
        internal float Hp { get { return hp * 1.3f; } }

        internal float MusicMaximum { get { return maxHp; } }
        internal float MusicHealth { get { return hp; } }
        internal UnitRef MusicUnit { get { return u; } }
        #region setup
        public void Init(UnitRef unit)
        {
            u = unit;
            // Config scale is clamped to 0.4..3 and then scaled by 0.85, so a setting of 1 gives
            // 0.85 and 5 gives 2.55.
            S = 0.85f * Mathf.Clamp(Plugin.BeScale.Value, 0.4f, 3f);
            // Health is floored at 100 and then raised by a quarter, so a setting of 2000 gives
            // 2500 and 50 gives 125.
            maxHp = Mathf.Max(100f, Plugin.BeHealth.Value) * 1.25f;
            hp = maxHp;
            // Build failures are logged rather than thrown, so setup continues. Later code tests
            // barBg, root and boxRoot for null before using them.
            try { BuildModel(); BuildBars(); }
            catch (Exception e) { Plugin.Log.LogError("The behemoth's model could not be built: " + e); }
            InitRegen();
            try { BuildBoxes(); }
            catch (Exception e) { Plugin.Log.LogError("The behemoth's hit-shapes could not be built (weapons will pass through him): " + e); }

            Component health = u.health;
            if (health != null)
            {
                // Keyed by the health component's instance ID so damage to that component can be
                // traced back to this behemoth; OnDestroy removes the entry.
                ByHealth[health.GetInstanceID()] = this;
                Plugin.HookDamage(health.GetType());
            }

            Vector3 c = u.Center;
            pos = c;
            // Ground is sampled from a point 2 units above the unit centre.
            groundY = Fx.Ground(c + Vector3.up * 2f).y;
            Vector3 f = u.torso != null ? u.torso.transform.forward : Vector3.forward;
            f.y = 0f;
            // Yaw comes from the torso's flattened forward, measured from +Z toward +X: a forward
            // of (1,0,0) gives 90. A vertical forward leaves yaw unchanged.
            if (f.sqrMagnitude > 1e-4f) yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            // The initial focus point lies 20 units straight ahead.
            focus = pos + Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * 20f;
            lastHealth = u.Health;
            inited = true;
            Plugin.Log.LogInfo("Behemoth set up on '" + u.go.name + "' (" + maxHp + " health, scale " + S + ").");
        }

        void OnDestroy()
        {
            // u can be null here if Init never ran.
            Component health = u != null ? u.health : null;
            if (health != null) ByHealth.Remove(health.GetInstanceID());
            if (chargeClashPartner != null) { chargeClashPartner.Undirect(); chargeClashPartner = null; }
            RestoreTime();
            if (beam != null) beam.Off();
            StopRayAudio();
            // root and boxRoot are separate objects this component created, so both are destroyed
            // explicitly.
            if (root != null) Destroy(root.gameObject);
            if (boxRoot != null) Destroy(boxRoot.gameObject);
        }

        /// <summary>Hides the stock model's renderers (the hit-box rig stays).</summary>
        void HideHost()
        {
            // Only renderers that are still enabled are switched off. Renderers under the
            // hit-sphere rig are skipped, and weapons are found through the weaponHandler's
            // rightWeapon and leftWeapon fields. IgnoreOwn then runs again so any weapon colliders
            // are excluded as well.
            if (u.go == null) return;
            foreach (Renderer r in u.go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || !r.enabled) continue;
                if (boxRoot != null && r.transform.IsChildOf(boxRoot)) continue;
                r.enabled = false;
            }
            object wh = u.data != null ? Reflect.Get(u.data, new[] { "weaponHandler" }) : null;
            if (wh != null)
                foreach (string side in new[] { "rightWeapon", "leftWeapon" })
                {
                    var comp = Reflect.Get(wh, new[] { side }) as Component;
                    if (comp == null) continue;
                    foreach (Renderer r in comp.GetComponentsInChildren<Renderer>(true))
                        if (r != null && r.enabled) r.enabled = false;
                }
            IgnoreOwn();
        }

        private float BoxRadius(int i)
        {
            if (i == 0) return 1.05f * S;                    // head
            if (i == 1) return 0.85f * S;                    // neck
            if (i < 4) return 1.45f * S;                     // body
            // The tail tapers by 0.13 per sphere: 0.85, 0.72, 0.59 and 0.46 times the scale.
            if (i < 8) return (0.85f - 0.13f * (i - 4)) * S; // tail base..tip
            if (i < 10) return 0.5f * S;                     // hands
            return 0.65f * S;                                // feet
        }

        /// <summary>Radii are authored in world units; the rig is a child of a
        /// scaled object, so they are divided back out.</summary>
        private void BuildBoxes()
        {
            if (u == null || u.go == null) return;
            var root = new GameObject("TAE_BehemothBody");
            boxRoot = root.transform;
            boxRoot.SetParent(u.go.transform, false);
            // A sphere collider scales with the largest absolute lossy-scale axis, so the world
            // radius is divided by it. With a parent scale of 2, the head's 1.05·S world radius
            // becomes 0.525·S locally. The 0.01 floor prevents division by zero.
            Vector3 hs = boxRoot.lossyScale;
            float hp_ = Mathf.Max(0.01f, Mathf.Max(Mathf.Abs(hs.x),
                Mathf.Max(Mathf.Abs(hs.y), Mathf.Abs(hs.z))));
            // Spheres take the layer of the unit's main part when there is one, otherwise the
            // unit's own layer.
            int layer = u.main != null ? u.main.gameObject.layer : u.go.layer;
            Vector3 c = u.Center;
            for (int i = 0; i < BoxN; i++)
            {
                var go = new GameObject("part" + i) { layer = layer };
                go.transform.SetParent(boxRoot, false);
                go.transform.position = c;
                var rb = go.AddComponent<Rigidbody>();
                // Kinematic and gravity-free, so the spheres move only through MovePosition in
                // PlaceBoxes.
                rb.isKinematic = true; rb.useGravity = false;
                var col = go.AddComponent<SphereCollider>();
                col.radius = BoxRadius(i) / hp_;
                var box = go.AddComponent<HyBox>();
                // Each sphere carries its owner and its part index.
                box.owner = this; box.part = i;
                boxRb[i] = rb; boxCol[i] = col;
            }
            IgnoreOwn();
        }

        /// <summary>Boxes must never collide with the unit's own colliders.</summary>
        private void IgnoreOwn()
        {
            if (boxRoot == null || u == null || u.go == null) return;
            var cols = new List<Collider>();
            // Gathers every collider on the unit except the rig's own, then adds weapon colliders
            // without duplicates.
            foreach (Collider c in u.go.GetComponentsInChildren<Collider>(true))
                if (c != null && !c.transform.IsChildOf(boxRoot)) cols.Add(c);
            object wh = u.data != null ? Reflect.Get(u.data, new[] { "weaponHandler" }) : null;
            if (wh != null)
                foreach (string side in new[] { "rightWeapon", "leftWeapon" })
                {
                    var wp = Reflect.Get(wh, new[] { side }) as Component;
                    if (wp == null) continue;
                    foreach (Collider c in wp.GetComponentsInChildren<Collider>(true))
                        if (c != null && !cols.Contains(c)) cols.Add(c);
                }
            ownCols = cols.ToArray();
            // Live boxes only.
            for (int i = 0; i < BoxN; i++) IgnoreFor(i);
        }

        private void IgnoreFor(int i)
        {
            SphereCollider b = boxCol[i];
            if (b == null || !b.enabled || !b.gameObject.activeInHierarchy) return;
            for (int k = 0; k < ownCols.Length; k++)
            {
                Collider oc = ownCols[k];
                if (oc != null && oc.enabled && oc.gameObject.activeInHierarchy)
                    Physics.IgnoreCollision(b, oc, true);
            }
        }

        /// <summary>Moves each hit-sphere onto its body part; head, neck and hands
        /// switch off while something is held.</summary>
        private void PlaceBoxes()
        {
            if (boxRoot == null || !poseSet) return;
            // Holding means either a gripped unit or anything in the mouth.
            bool holding = gripped != null || mouthful.Count > 0;
            for (int i = 0; i < BoxN; i++)
            {
                if (boxRb[i] == null) continue;
                Vector3 at;
                bool on = true;
                // The head sphere sits 0.8 scale units ahead along the head direction.
                if (i == 0) { at = headPos + headDir * (0.8f * S); on = !holding; }
                else if (i == 1) { at = neckPts[3]; on = !holding; }
                else if (i < 4) at = hips + bAxis * ((i == 2 ? 0.8f : 4.1f) * S);
                else if (i < 8) at = tailPts[2 + (i - 4) * 3];
                else if (i < 10) { at = handPos[i - 8]; on = !holding && ArmK(i - 8) > 0.5f; }
                else
                {
                    // Part 10 uses control 2 and part 11 uses control 5, the foot of each leg,
                    // lifted by half a scale unit.
                    at = legSeg[(i - 10) * 3 + 2].position + Vector3.up * (0.5f * S);
                    on = LegK(i - 10) > 0.5f;
                }
                SphereCollider col = boxCol[i];
                // The enabled state changes only when it differs, and a sphere turned back on has
                // its self-collision ignores applied again.
                if (col.enabled != on)
                {
                    col.enabled = on;
                    if (on) IgnoreFor(i);
                }
                boxRb[i].MovePosition(at);
            }
        }

        public void NoteHit(int part, Collision c)
        {
            // Throttled by boxFxT. Contacts slower than 4 units per second (squared 16), or with
            // no contact points, are dropped.
            if (dead || c == null || Time.time < boxFxT) return;
            if (c.relativeVelocity.sqrMagnitude < 16f || c.contactCount == 0) return;
            UnitRef other = Game.UnitOf(c.collider);
            // Blood needs a relative speed above 8 (squared 64) and comes at most every 0.18
            // seconds. It triggers for anything but the unit itself, including colliders that
            // belong to no unit.
            if (other != u && c.relativeVelocity.sqrMagnitude > 64f && Time.time >= nextImpactBlood)
            {
                nextImpactBlood = Time.time + 0.18f;
                ContactPoint hit = c.GetContact(0);
                Blood(hit.point, hit.normal, S, 6, groundY);
            }
            // The rest applies only to enemy units: the struck part and time are recorded, and
            // effects get a 0.09 second cooldown.
            if (other == null || other == u || !u.IsEnemyOf(other)) return;
            lastBox = part;
            lastBoxT = Time.time;
            boxFxT = Time.time + 0.09f;
            ContactPoint cp = c.GetContact(0);
            Fx3D.Sparks(cp.point, cp.normal, 5, 6f, Color.white, BePal.PlateLight, 0.045f);
            Fx3D.DustPuff(cp.point, 0.5f);
            Sfx.Play(Sfx.Thump, cp.point, 0.35f, 1.2f);
        }
        #endregion
        #region bars
        private void BuildBars()
        {
            if (barQuad == null)
            {
                var mb = new MB();
                // A unit square centred on the origin, from -0.5 to 0.5, so scale sets its size
                // directly.
                int bl = mb.V(new Vector3(-0.5f, -0.5f, 0f), Color.white);
                int br = mb.V(new Vector3(0.5f, -0.5f, 0f), Color.white);
                int tr = mb.V(new Vector3(0.5f, 0.5f, 0f), Color.white);
                int tl = mb.V(new Vector3(-0.5f, 0.5f, 0f), Color.white);
                mb.Quad(bl, br, tr, tl);
                barQuad = mb.ToMesh("tae_be_bar");
            }
            barBg = Bar();
            barFill = Bar();
            barRay = Bar();
            // The beam is created here and parented to root alongside the bars.
            beam = new BeBeam(root);
        }

        private Renderer Bar()
        {
            var go = new GameObject("bar");
            go.transform.SetParent(root, false);
            go.AddComponent<MeshFilter>().sharedMesh = barQuad;
            Renderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = Mats.OverFill;
            // Bars stay hidden until PutBar first places them.
            r.enabled = false;
            return r;
        }

        /// <summary>A camera-facing bar, filled from the left by <paramref name="frac"/>.</summary>
        private void PutBar(Renderer r, Transform cam, Vector3 centre, float width, float height, float frac, Color col)
        {
            if (r == null) return;
            frac = Mathf.Clamp01(frac);
            Transform t = r.transform;
            // Shifting the centre left by half the missing width keeps the left edge fixed. For
            // width 4 and frac 0.25, the scale is 1 and the shift is 1.5, so the bar spans -2 to
            // -1 about the centre. The x scale never drops below 0.001.
            t.position = centre - cam.right * (width * (1f - frac) * 0.5f);
            t.rotation = cam.rotation;
            t.localScale = new Vector3(Mathf.Max(0.001f, width * frac), height, 1f);
            // One property block is shared, so the colour is set right before each renderer takes
            // it.
            mpb.SetColor(Mats.ColorId, col);
            r.SetPropertyBlock(mpb);
            if (!r.enabled) r.enabled = true;
        }

        private void UpdateBars()
        {
            if (barBg == null) return;
            Camera cam = ScreenFx.Cam;
            // All bars hide when there is no camera, bars are turned off, the behemoth is dead,
            // the property block is missing, or the eye cinematic is running.
            if (cam == null || !Plugin.KaijuBarsOn || dead || mpb == null || EyeCinema.Active)
            {
                barBg.enabled = false;
                barFill.enabled = false;
                barRay.enabled = false;
                UltBar.Hide(ultBar);
                return;
            }
            Transform ct = cam.transform;
            float w = 4.2f * S;
            float h = 0.3f * S;
            Vector3 at = headPos + Vector3.up * (2.6f * S);
            // The backdrop is 5% wider and 2.1 times taller than the fill, shifted down, and drawn
            // in ink at 65% alpha.
            PutBar(barBg, ct, at - ct.up * (h * 0.35f), w * 1.05f, h * 2.1f, 1f, Pal.A(Pal.Ink, 0.65f));
            float frac = hp / maxHp;
            // The fill flashes white while hurtT is positive; otherwise it blends from red at
            // empty to green at full.
            PutBar(barFill, ct, at, w, h, frac, hurtT > 0f ? Color.white
                : Color.Lerp(new Color(0.95f, 0.2f, 0.15f), new Color(0.35f, 0.9f, 0.4f), frac));
            bool full = rayCharge >= 1f;
            // A full ray bar pulses toward white at 14 radians per second, about 0.45 seconds per
            // cycle.
            PutBar(barRay, ct, at - ct.up * (h * 0.95f), w, h * 0.45f, rayCharge, full
                ? Color.Lerp(BePal.Ray, Color.white, 0.5f + 0.5f * Mathf.Sin(Time.time * 14f))
                : BePal.RayDeep);
            // The ultimate bar shows the lower of Ultimate.HpNear and the ray charge. It counts as
            // ready only when UltGate holds and the charge is full.
            UltBar.Show(ref ultBar, root, u, ct, at - ct.up * (h * 1.6f), w, h * 0.4f,
                Mathf.Min(Ultimate.HpNear(hp, maxHp), rayCharge), UltGate && rayCharge >= 1f, ultUsed);
        }
        #endregion

        static float Flat(Vector3 a, Vector3 b) { return Hydra.Flat(a, b); }

        /// <summary>
        /// Kinds are tested in a fixed order and the first present one wins. For sgod, a lure
        /// crystal chosen for the viewer, or else the combat actor, takes the aim point. A unit
        /// with no giant kind falls back to its centre.
        /// </summary>
        internal static Vector3 Aim(UnitRef o)
        {
            if (o.hydra != null) return o.hydra.BodyCenter;
            if (o.beast != null) return o.beast.BodyCenter;
            if (o.levi != null) return o.levi.BodyCenter;
            if (o.phoenix != null) return o.phoenix.BodyCenter;
            if (o.mech != null) return o.mech.BodyCenter;
            if (o.orga != null) return o.orga.BodyCenter;
            if (o.gigan != null) return o.gigan.BodyCenter;
            if (o.mothra != null) return o.mothra.BodyCenter;
            if (o.sgod != null)
            {
                SpaceCrystal lure = SpaceCrystal.LureOf(Titans.Viewer ?? Combat.Actor, o);
                return lure != null ? lure.Mid : o.sgod.BodyCenter;
            }
            if (o.bio != null) return o.bio.BodyCenter;
            if (o.ext != null) return o.ext.BodyCenter;
            return o.Center;
        }

        /// <summary>Feet for ground-range checks.</summary>
        internal static Vector3 Foot(UnitRef o)
        {
            if (o.hydra != null) return o.hydra.GroundPos;
            if (o.beast != null) return o.beast.GroundPos;
            if (o.levi != null) return o.levi.GroundPos;
            if (o.phoenix != null) return o.phoenix.GroundPos;
            if (o.mech != null) return o.mech.GroundPos;
            if (o.orga != null) return o.orga.GroundPos;
            if (o.gigan != null) return o.gigan.GroundPos;
            if (o.mothra != null) return o.mothra.GroundPos;
            if (o.sgod != null)
            {
                SpaceCrystal lure = SpaceCrystal.LureOf(Titans.Viewer ?? Combat.Actor, o);
                return lure != null ? lure.Base : o.sgod.GroundPos;
            }
            if (o.bio != null) return o.bio.GroundPos;
            if (o.ext != null) return o.ext.GroundPos;
            return o.Center;
        }

        private static float FoeSize(UnitRef o)
        {
            return Hydra.SizeOf(o);
        }

        private static bool Titan(UnitRef o)
        {
            return o != null && o.Giant;
        }

        /// <summary>
        /// Big means at least three times this behemoth's scale: at S 0.85, a size of 2.55 or more.
        /// </summary>
        private bool Big(UnitRef o)
        {
            return o != null && FoeSize(o) >= 3.0f * S;
        }

        /// <summary>
        /// Missing or dead units are out of reach. Flying kinds are out of reach while aloft and
        /// bio while buried, while beast, levi and mech count whenever fighting. A unit with no
        /// giant kind at all is in reach.
        /// </summary>
        private bool InReach(UnitRef o)
        {
            if (o == null || o.unit == null || o.Dead) return false;
            if (o.hydra != null) return o.hydra.Fighting && !o.hydra.Aloft;
            if (o.beast != null) return o.beast.Fighting;
            if (o.levi != null) return o.levi.Fighting;
            if (o.phoenix != null) return o.phoenix.Fighting && !o.phoenix.Aloft;
            if (o.mech != null) return o.mech.Fighting;
            if (o.orga != null) return o.orga.Fighting && !o.orga.Aloft;
            if (o.gigan != null) return o.gigan.Fighting && !o.gigan.Aloft;
            if (o.mothra != null) return o.mothra.Fighting && !o.mothra.Aloft;
            if (o.sgod != null) return o.sgod.Fighting && !o.sgod.Aloft;
            if (o.bio != null) return o.bio.Fighting && !o.bio.Buried;
            return o.ext == null || (o.ext.Fighting && !o.ext.Aloft);
        }
    }
}
