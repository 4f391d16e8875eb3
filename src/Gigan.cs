/*
 * Runs a large fighter drawn over a host unit. Init scales it from the plugin's settings, builds
 * its model and hit-shapes, and registers it under the host's health component, so a damage hook
 * can find it. Each frame Update runs Tick, which first hides the host's own renderers and
 * weapons. Before the battle Tick only follows the host; once it runs, Tick keeps the fighter's
 * health written back onto the host, picks a target, lets the ultimate and Think act, and walks
 * when no move holds him. Walk first calls Settle to reset the pose fields, then each branch sets
 * its own lean, arms and head for that tick.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace FennoVio
{
    // GIGAN - a cyborg kaiju built over a host unit, whose own model and weapons it hides.
    internal partial class Gigan : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        /// <summary>
        /// The host unit; if it or its unit goes missing, Tick destroys this component.
        /// </summary>
        UnitRef u;
        /// <summary>
        /// inited is set by Init and started on the first battle tick. While busy is set, Tick
        /// neither calls Think nor walks.
        /// </summary>
        bool inited, started, dying, dead, busy;
        bool takeRaw, hidden;
        /// <summary>
        /// lastHealth starts at -1 and is then the host health seen on the last tick, used to spot
        /// drops when no damage hook is installed.
        /// </summary>
        float hp, maxHp, lastHealth = -1f;
        /// <summary>
        /// nextMoveAt is the earliest time Think may run; hideT is the unscaled time of the next
        /// host-hiding pass; cacheT is when the foe list may be rebuilt.
        /// </summary>
        float nextMoveAt, hideT, cacheT, invulnUntil;
        int hideTries;
        Vector3 pos;                 // footprint on the ground

        /// <summary>
        /// Sets health to a fraction of maximum but never below 1, and is ignored once death has
        /// begun: frac 0.3 of 1000 gives 300, and frac 0 gives 1.
        /// </summary>
        internal void Returned(float frac)
        {
            if (dying || dead) return;
            hp = Mathf.Max(1f, frac * maxHp);
        }
        /// <summary>
        /// Chosen by RefreshFoes, and null when there are no living enemies.
        /// </summary>
        UnitRef target;
        /// <summary>
        /// Timers for Walk's Titan handling; closing is the smoothed rate, in units per second, at
        /// which the distance to the target shrinks.
        /// </summary>
        float circleUntil, nextCircleAt, tauntAt, backUntil, nextBackAt, closing;
        bool carried, evading;
        float carriedAt;
        Vector3 decoy;
        UnitRef beamFrom;

        /// <summary>
        /// Until the pose has been computed, the centre is taken as 7.5 scaled units above the
        /// footprint, so 7.125 at scale 0.95.
        /// </summary>
        internal Vector3 BodyCenter => poseSet ? C : pos + Vector3.up * (7.5f * S);
        internal Vector3 GroundPos => new Vector3(pos.x, groundY, pos.z);
        internal float Scale => S;
        internal float Hp => hp;
        internal float MusicMaximum => maxHp;
        /// <summary>
        /// True only between the first battle tick and the start of death.
        /// </summary>
        internal bool Fighting => inited && started && !dying && !dead;
        internal bool FloorDown => Fighting && downT > 0f;
        /// <summary>
        /// He never reports himself as airborne to the code that asks other kaiju.
        /// </summary>
        internal bool Aloft => false;

        internal Transform VisualRoot => root;

        // ---- skeleton indices ----
        const int CableN = 22;
        /// <summary>
        /// Indices into the bone arrays, in BoneName order. Tail0 is the first of TailN = 9 tail
        /// bones, so the tail fills indices 18 to 26.
        /// </summary>
        const int Pelvis = 0, Chest = 1, Neck = 2, Head = 3, Jaw = 4,
                  SailL = 5, SailM = 6, SailR = 7, ArmL = 8, ForearmL = 9, ArmR = 10,
                  ForearmR = 11, ThighL = 12, ShinL = 13, FootL = 14, ThighR = 15,
                  ShinR = 16, FootR = 17, Tail0 = 18, TailN = 9;
        /// <summary>
        /// 18 body bones plus 9 tail bones.
        /// </summary>
        const int BoneN = 27;

        // ---- state: poses --------------------------------------------------
        Transform root;
        ModelSkin skin, sawSkin;
        /// <summary>
        /// Until true, Shoulder and BodyCenter fall back to fixed heights over the footprint.
        /// </summary>
        bool poseSet;
        MaterialPropertyBlock mpb;
        /// <summary>
        /// Static, so one quad is shared by every instance.
        /// </summary>
        static Mesh barQuad;
        Renderer barBg, barFill, barEye;

        /// <summary>
        /// yaw is in degrees about the up axis, with 0 facing +z, matching the Atan2(x, z) used
        /// wherever it is set.
        /// </summary>
        float yaw, groundY;
        /// <summary>
        /// Pose targets; Settle resets these each walking tick, and moves overwrite them.
        /// </summary>
        float lift, lean, crouch, twist, roll, pitch;
        float jawWant, headTilt, roarK, laughK;
        float tailSwing, tailLift, tailStiff;
        float sailWant, visorK;
        float sag, sagVel;
        float spasmYaw, spasmPitch, spasmRoll;
        float bodySpeed, breath;
        /// <summary>
        /// recent decays by 6% of max health per second in Tick; eyeCharge fills from 0 to 1 while
        /// the visor part survives.
        /// </summary>
        float downT, hurtT, boxFxT, recent, eyeCharge;
        float deathT;

        bool headBusy;                               // the head's aim is owned by a move
        Vector3 headLook, headLookNow;
        Vector3 lastPos, vel, lastVel, mouthP;

        OrSpring leanS, crouchS, twistS, rollS, pitchS, jawS, headYawS, headPitchS, headBob;
        OrSpring roarS, laughS, tailSwingS, tailLiftS, sailS, tiltS;
        OrSpring3 bodyOff;
        float gaitPhase, gaitAmp;

        UltBar ultBar;

        // ---- hit-shapes ----------------------------------------------------
        const int BoxN = 9;
        /// <summary>
        /// Parent of the hit-shape spheres; HideHost skips any renderer or collider under it.
        /// </summary>
        Transform boxRoot;

        float lastYawP, yawRateS;
        OrSpring3 finJig, headLag, bladeLag;
        float tailGripK;
        bool tailSet;
        float tailRayT, tailHitT;
        bool cineHeld;
        float cineAt, cineSnarl, cineFx;
        Vector3 cineLook;
        float nextStrikeAt, parryUntil;
        int style, swipeSide;
        float speedFxT;

        // ---- breakable parts -----------------------------------------------
        const int PVisor = 0, PHead = 1, PTail = 2, PBladeL = 3, PBladeR = 4, PBuzz = 5, PartN = 6;
        float sawMax, metalT, smokeT;
        Rigidbody headPiece;
        bool visorBefore, headBack, retrieving;
        const float Wrist = 1.141f;
        const float GiChestMid = 1.653f;
        const float GiAnkle = 1.018f;
        const float GiTailTip = 2.498f;
        bool sawOut, assembling, buzzOn;
        float buzzT, revT;
        bool sawShown;

        // ---- ultimate ------------------------------------------------------
        bool ultUsed, ultOn, ultAir;
        UltCast ultCast;
        bool eyeTrailOn;
        float ghostT, wakeT, preyLookAt, fallV;
        int slashSide;
        const float UltShare = 0.5f;

        // ---- cluster strikes and grabs -------------------------------------
        Vector3 clA, clB, clC1, clC2, clHome;
        float clDur, clFireT;
        int clKind, clN;
        bool clHomeSet, clCut;
        UnitRef held, bidden;
        bool striking, dashing;
        float offerUntil;
        UnitRef offerTo;
        float zeroFor;
        bool skyHeld;
        float skyAt;

        // ---- the damage hook finds him by the host's health instance id ----
        public static readonly Dictionary<int, Gigan> ByHealth = new Dictionary<int, Gigan>();

        /// <summary>
        /// Scale: 0.95 times the configured value clamped to 0.4–3, so it ranges from 0.38 to 2.85.
        /// </summary>
        float S = 1f;
        /// <summary>
        /// Rebuilt by RefreshFoes no more often than every 0.2 seconds.
        /// </summary>
        readonly List<UnitRef> foes = new List<UnitRef>(64);
        readonly List<UnitRef> scratch = new List<UnitRef>(64);
        readonly List<UnitRef> struck = new List<UnitRef>(32);
        readonly KaijuTerrain terrain = new KaijuTerrain();
        readonly KaijuNav nav = new KaijuNav(1.6f, 8f);
        readonly Sfx.Calls calls = new Sfx.Calls();
        /// <summary>
        /// circleDir picks the side, ±1, for circling and backing off. lastTD at -1 means there is
        /// no earlier distance, so closing is not updated on Walk's first call.
        /// </summary>
        float circleDir = 1f, lastTD = -1f;
        Vector3 headDir = Vector3.forward;
        Quaternion bodyQ = Quaternion.identity;
        /// <summary>
        /// Settle puts this back to -45 each walking tick.
        /// </summary>
        float headPitchMin = -45f;
        float cineRoar = -1f;
        /// <summary>
        /// Starting at -100 lets every cooldown measured from these read as long expired when the
        /// battle opens.
        /// </summary>
        float lastHurtAt = -100f, lastStagger = -100f, lastWeave = -100f, lastCounter = -100f;
        float lastTeleport = -100f, lastTeleportStrike = -100f, lastDash = -100f, lastCable = -100f;
        float lastSpin = -100f, lastCombo = -100f, lastGrapple = -100f, lastSweep = -100f, lastStomp = -100f;
        float lastSkyDuel = -100f, lastSwap = -100f, sawSince = -100f;
        float lastBeamOn = -100f, beamWarnAt = -100f;
        /// <summary>
        /// Defaults to the head part; NoteHit records the part an enemy last struck and when.
        /// </summary>
        int hitPart = 1;
        float hitPartAt = -100f;

        // ---- bones: BoneName order, each parent before its children ----
        static readonly string[] BoneName = { "Pelvis", "Chest", "Neck", "Head", "Jaw", "SailL", "SailM", "SailR",
            "ArmL", "ForearmL", "ArmR", "ForearmR", "ThighL", "ShinL", "FootL", "ThighR", "ShinR", "FootR",
            "Tail0", "Tail1", "Tail2", "Tail3", "Tail4", "Tail5", "Tail6", "Tail7", "Tail8" };
        /// <summary>
        /// Parent bone per index, -1 for the pelvis root. Every parent index is lower than its
        /// child's, so one forward pass over the arrays can build world transforms; for example
        /// ForearmL (9) hangs from ArmL (8), which hangs from Chest (1).
        /// </summary>
        static readonly int[] Parent = { -1, 0, 1, 2, 3, 1, 1, 1, 1, 8, 1, 10, 0, 12, 13, 0, 15, 16,
            0, 18, 19, 20, 21, 22, 23, 24, 25 };
        readonly Transform[] boneT = new Transform[BoneN], sawT = new Transform[BoneN];
        readonly Vector3[] restHead = new Vector3[BoneN], restOff = new Vector3[BoneN], restAxis = new Vector3[BoneN];
        readonly Quaternion[] restRot = new Quaternion[BoneN];
        readonly Quaternion[] local = new Quaternion[BoneN], world = new Quaternion[BoneN];
        readonly Vector3[] joint = new Vector3[BoneN];
        readonly float[] stretch = new float[BoneN], boneK = new float[BoneN];
        // Rest-space offsets from their bones: visor and head centre on the head, the mouth on
        // the jaw, the buzz saw's front on the chest; and the arms' strike-ready place in his
        // heading frame, from the shoulder.
        static readonly Vector3 GiVisorOff = new Vector3(0f, 0.3f, 0.9f);
        static readonly Vector3 GiHeadOff = new Vector3(0f, 0.2f, 0.4f);
        static readonly Vector3 GiMouthOff = new Vector3(0f, -0.3f, 1.1f);
        static readonly Vector3 GiSawFront = new Vector3(0f, 1.4f, 1.9f);
        static readonly Vector3 GiReady = new Vector3(0.9f, -2.4f, 1.8f);
        internal static readonly Color CinemaColor = new Color(0.55f, 0.05f, 0.10f);

        // ---- arms, legs and tail ----
        readonly Vector3[] armAim = new Vector3[2], footAim = new Vector3[2];
        /// <summary>
        /// Arm and foot weights; Settle zeroes them, and walking branches set about 0.5 to 0.7.
        /// </summary>
        readonly float[] armW = new float[2], armSnap = new float[2], bladeRoll = new float[2], footW = new float[2];
        readonly OrSpring[] armWS = new OrSpring[2], bladeRollS = new OrSpring[2], footWS = new OrSpring[2];
        readonly OrSpring3[] armS = new OrSpring3[2];
        readonly bool[] armSet = new bool[2];
        /// <summary>
        /// Index 0 is the left side, matching Shoulder(0), which reads ArmL.
        /// </summary>
        readonly Limb[] feet = { new Limb(), new Limb() };
        readonly Quaternion[] footPoint = { Quaternion.identity, Quaternion.identity };
        /// <summary>
        /// Ten tail points bound the nine tail segments, hence 10 here and 9 for the segment
        /// rotations.
        /// </summary>
        readonly Vector3[] tailP = new Vector3[10], tailPrev = new Vector3[10], tailFk = new Vector3[10], tailGrip = new Vector3[10];
        readonly Quaternion[] tailFkRot = new Quaternion[9];
        readonly float[] tailGround = new float[10];
        readonly List<UnitRef> tailHits = new List<UnitRef>(16);

        // ---- weapons, cables, parts ----
        readonly Ribbon[] trail = new Ribbon[2];
        readonly Cable[] cables = { new Cable(), new Cable() };
        readonly Vector3[] sawTipRest = new Vector3[2], bladeTipRest = new Vector3[2];
        readonly List<Loop> loops = new List<Loop>();
        readonly List<Frag> swapOld = new List<Frag>(), swapNew = new List<Frag>();
        // Part shares of max health: visor, head, tail tip, left blade, right blade, buzz saw.
        static readonly float[] PartShare = { 0.05f, 0.18f, 0.12f, 0.10f, 0.10f, 0.08f };
        // The metal parts take 70% (the head is flesh under its plates).
        static readonly bool[] Mechanical = { true, false, false, true, true, true };
        /// <summary>
        /// Per-part health and its maximum, indexed by the part constants.
        /// </summary>
        readonly float[] partHp = new float[PartN], partMax = new float[PartN];
        readonly bool[] partGone = new bool[PartN];
        readonly float[] sawHp = new float[2];
        /// <summary>
        /// Per-side flags, index 0 left, for the saw halves and blades.
        /// </summary>
        readonly bool[] sawGone = new bool[2], bladeGone = new bool[2];
        // Crack sets by key: parts 0..5, then the two saw halves.
        readonly CrackSet[] cracks = new CrackSet[8];
        readonly List<StumpFx> stumps = new List<StumpFx>();
        readonly List<Transform> debris = new List<Transform>();
        readonly List<LineRenderer> headCables = new List<LineRenderer>();
        Quaternion headCapRot = Quaternion.identity;
        float headLostAt = -100f;

        // ---- holds, the ultimate's tallies ----
        readonly List<UnitRef> reeled = new List<UnitRef>(8);
        readonly List<Vector3> reelAt = new List<Vector3>(8);
        readonly List<UnitRef> ultStruck = new List<UnitRef>(64);
        readonly Dictionary<int, float> ultDealt = new Dictionary<int, float>();
        readonly List<Vector3> eyeTrail = new List<Vector3>(64);
        readonly List<float> eyeTrailT = new List<float>(64);
        float ultK;
        /// <summary>
        /// One body and sphere per hit-shape; HideHost reads boxCol when it sets collisions to be
        /// ignored.
        /// </summary>
        readonly Rigidbody[] boxRb = new Rigidbody[BoxN];
        readonly SphereCollider[] boxCol = new SphereCollider[BoxN];
        // Time since the last blade slash, and the ultimate's clash segment clock.
        float slashT, clT;

        /// <summary>A foot: where it stands, where a step goes from and to, and how it is timed.</summary>
        private sealed class Limb
        {
            public Vector3 cur, from, to;
            public bool set;
            public float stepT = -1f, still, dur = 0.5f, yawOff;
        }

        /// <summary>
        /// Builds the model and the hit-shapes each in its own try, so a failure there is logged
        /// and setup still finishes; InitParts is not guarded. The host's health component type is
        /// handed to the damage hook, and the entry in ByHealth lets the hook map that component
        /// back to this instance.
        /// </summary>
        public void Init(UnitRef unit)
        {
            u = unit;
            // A setting of 2 gives 1.9; a setting of 5 is clamped to 3, giving 2.85.
            S = 0.95f * Mathf.Clamp(Plugin.GiScale.Value, 0.4f, 3f);
            // Maximum health is at least 100, whatever is configured.
            maxHp = Mathf.Max(100f, Plugin.GiHealth.Value);
            hp = maxHp;
            try { BuildModel(); }
            catch (Exception e) { Plugin.Log.LogError("Gigan's model could not be built: " + e); }
            try { BuildBoxes(); }
            catch (Exception e) { Plugin.Log.LogError("Gigan's hit-shapes could not be built (weapons will pass through him): " + e); }
            InitParts();

            var health = u.health;
            if (health != null)
            {
                ByHealth[health.GetInstanceID()] = this;
                Plugin.HookDamage(health.GetType());
            }
            var c = u.Center;
            pos = c;
            lastPos = pos;
            // The ground is probed from 2 units above the host's centre.
            groundY = Fx.Ground(c + Vector3.up * 2f).y;
            var fwd = u.torso != null ? u.torso.transform.forward : Vector3.forward;
            fwd.y = 0f;
            // A torso forward of (1,0,0) gives a yaw of 90. If the torso faces straight up or
            // down, the flattened vector is near zero and yaw keeps its value.
            if (fwd.sqrMagnitude > 0.0001f) yaw = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
            lastHealth = u.Health;
            inited = true;
            Plugin.Log.LogInfo($"Gigan set up on '{u.go.name}' ({maxHp} health, scale {S}).");
        }

        /// <summary>
        /// Unregisters from ByHealth, then destroys the model, the hit-shapes, loose debris,
        /// stumps, cables and trails that this instance created. It tolerates a null host.
        /// </summary>
        void OnDestroy()
        {
            var health = u != null ? u.health : null;
            if (health != null) ByHealth.Remove(health.GetInstanceID());
            if (root != null) Object.Destroy(root.gameObject);
            if (boxRoot != null) Object.Destroy(boxRoot.gameObject);
            for (int i = 0; i < debris.Count; i++) if (debris[i] != null) Object.Destroy(debris[i].gameObject);
            KillStumps();
            ClearCables();
            SwapCleanup();
            for (int i = 0; i < cables.Length; i++)
                if (cables[i].lr != null) Object.Destroy(cables[i].lr.gameObject);
            StopTrails();
        }

        // The host model and its own weapons are hidden, and their colliders are
        // set to ignore his hit-shapes.
        void HideHost()
        {
            // Tick calls this up to 40 times, 0.25 seconds apart, so renderers and colliders that
            // appear after setup are hidden too. Renderers that are already off are left alone.
            if (u.go == null) return;
            foreach (var r in u.go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || !r.enabled) continue;
                if (boxRoot != null && r.transform.IsChildOf(boxRoot)) continue;
                r.enabled = false;
            }
            // The weapon handler is read by reflection; its right and left weapons are searched on
            // their own, and Contains keeps a collider from being listed twice.
            var wh = u.data != null ? Reflect.Get(u.data, "weaponHandler") : null;
            var hostCols = new List<Collider>();
            foreach (var c in u.go.GetComponentsInChildren<Collider>(true))
            {
                if (c == null) continue;
                // Keep ours out of the list so they are not set to ignore each other.
                if (boxRoot != null && c.transform.IsChildOf(boxRoot)) continue;
                hostCols.Add(c);
            }
            if (wh != null)
            {
                foreach (var field in new[] { "rightWeapon", "leftWeapon" })
                {
                    var w = Reflect.Get(wh, field) as Component;
                    if (w == null) continue;
                    foreach (var r in w.GetComponentsInChildren<Renderer>(true))
                        if (r != null && r.enabled) r.enabled = false;
                    foreach (var c in w.GetComponentsInChildren<Collider>(true))
                        if (c != null && !hostCols.Contains(c)) hostCols.Add(c);
                }
            }
            // Every hit-shape against every host collider. Cheap - nine spheres.
            for (int b = 0; b < BoxN; b++)
            {
                var bx = boxCol[b];
                // Disabled or inactive spheres are skipped on this pass and handled on a later
                // call if they are active by then.
                if (bx == null || !bx.enabled || !bx.gameObject.activeInHierarchy) continue;
                for (int i = 0; i < hostCols.Count; i++)
                {
                    var c = hostCols[i];
                    if (c != null && c.enabled && c.gameObject.activeInHierarchy)
                        Physics.IgnoreCollision(bx, c, true);
                }
            }
        }

        // Notes which part an enemy struck and throws sparks. No force here.
        public void NoteHit(int part, Collision c)
        {
            // Contacts slower than 4 units per second (squared speed 16), contacts with no points,
            // and contacts from allies or the host are ignored.
            if (dead || c == null) return;
            if (c.relativeVelocity.sqrMagnitude < 16f || c.contactCount == 0) return;
            var o = Game.UnitOf(c.collider);
            if (o == null || o == u || !u.IsEnemyOf(o)) return;
            // The part and time are recorded even when the spark throttle below returns early.
            hitPart = part;
            hitPartAt = Time.time;
            if (Time.time < boxFxT) return; // sparks for weapons and contact alike, once per beat
            boxFxT = Time.time + 0.09f;
            var pt = c.GetContact(0);
            Fx3D.Sparks(pt.point, pt.normal, 4, 9f, Color.white, GiPal.CrimsonHot, 0.04f);
        }

        // ---- helpers ---------------------------------------------------------

        static Vector3 Aim(UnitRef o) => Behemoth.Aim(o);
        static Vector3 Foot(UnitRef o) => Behemoth.Foot(o);

        /// <summary>
        /// A giant, or a unit whose size is 3.5 or more.
        /// </summary>
        static bool IsTitan(UnitRef o) => o != null && (o.Giant || Hydra.SizeOf(o) >= 3.5f);

        /// <summary>
        /// Gives the horizontal unit direction, or forward when the vector has almost no horizontal
        /// length, so callers never get a zero vector.
        /// </summary>
        static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward;
        }

        /// <summary>
        /// Scales by the damage setting, floored at 0: 40 with a setting of 1.5 gives 60, and a
        /// negative setting gives 0.
        /// </summary>
        float Dmg(float d) => d * Mathf.Max(0f, Plugin.GiDamage.Value);

        // The foes, and the nearest of them as the target; giants and the current target count closer.
        void RefreshFoes()
        {
            // Both the list and the target are reused until 0.2 seconds have passed.
            if (Time.time < cacheT) return;
            cacheT = Time.time + 0.2f;
            foes.Clear();
            var all = Game.Units;
            float best = float.MaxValue;
            UnitRef pick = null;
            for (int i = 0; i < all.Count; i++)
            {
                var o = all[i];
                if (o == null || o == u || o.unit == null || !u.IsEnemyOf(o) || o.Dead) continue;
                foes.Add(o);
                // The score is flat distance, times 0.55 for giants and 0.7 for the current
                // target. A giant at 30 scores 16.5 and beats a small foe at 20; the 0.7 keeps the
                // target from flipping between near-equal foes.
                float score = Hydra.Flat(Foot(o), pos) * (o.Giant ? 0.55f : 1f) * (o == target ? 0.7f : 1f);
                if (score < best) { best = score; pick = o; }
            }
            target = pick;
        }

        /// <summary>
        /// Damage is applied only when positive, along the velocity direction, or straight down
        /// when the velocity is near zero. The push is scaled by the victim's weight and is never
        /// applied to giants or with zero velocity.
        /// </summary>
        public void Hurt(UnitRef t, float dmg, Vector3 vel)
        {
            if (t == null || t.unit == null || t.Dead) return;
            var dir = vel.sqrMagnitude > 0.0001f ? vel.normalized : Vector3.down;
            if (dmg > 0f) t.Damage(dmg, dir, u);
            if (vel.sqrMagnitude > 0.0001f && !t.Giant) t.Push(vel * Hydra.Weight(t));
        }

        /// <summary>
        /// Returns the first foe in list order, not the nearest, whose aim point lies within pad
        /// plus 0.45 times its size of c, leaving out those in skip; it returns null if none does.
        /// </summary>
        public UnitRef FoeAt(Vector3 c, float pad, List<UnitRef> skip)
        {
            for (int i = 0; i < foes.Count; i++)
            {
                var o = foes[i];
                if (o.unit == null || o.Dead) continue;
                if (skip != null && skip.Contains(o)) continue;
                if ((Aim(o) - c).magnitude < pad + 0.45f * Hydra.SizeOf(o)) return o;
            }
            return null;
        }

        bool CanStand(Vector3 p)
        {
            // While lifted more than one scale unit off the ground, any point counts as standable.
            if (lift > S) return true;
            return KaijuTerrain.Standable(p, groundY, S);
        }

        /// <summary>
        /// Counts living non-Titan foes whose flat distance from c is within radius.
        /// </summary>
        int CountIn(Vector3 c, float radius)
        {
            int n = 0;
            for (int i = 0; i < foes.Count; i++)
            {
                var o = foes[i];
                if (o.unit != null && !o.Dead && !IsTitan(o) && Hydra.Flat(o.Center, c) <= radius) n++;
            }
            return n;
        }

        /// <summary>
        /// Clears into, then adds non-Titan foes within radius plus 0.4 times their size in full 3D
        /// distance, stopping at max.
        /// </summary>
        void SmallIn(Vector3 c, float radius, List<UnitRef> into, int max = 64)
        {
            into.Clear();
            for (int i = 0; i < foes.Count && into.Count < max; i++)
            {
                var o = foes[i];
                if (o.unit == null || o.Dead || IsTitan(o)) continue;
                if ((o.Center - c).magnitude <= radius + 0.4f * Hydra.SizeOf(o)) into.Add(o);
            }
        }

        /// <summary>
        /// Moves only horizontally and keeps pos.y. The stand check probes 2 scale units beyond the
        /// new point, and a blocked step is dropped whole rather than shortened; force skips the
        /// check.
        /// </summary>
        void MoveBy(Vector3 delta, bool force = false)
        {
            delta.y = 0f;
            if (delta.sqrMagnitude < 1e-10f) return;
            var next = pos + delta;
            if (force || CanStand(next + delta.normalized * (2f * S))) pos = new Vector3(next.x, pos.y, next.z);
        }

        // On the ground and within reach: not flying and not buried.
        static bool Reachable(UnitRef o)
        {
            // Reads the airborne flags of each other kaiju kind and the burrower's Buried flag.
            if (o == null || o.unit == null || o.Dead) return false;
            if (o.hydra != null && o.hydra.Aloft) return false;
            if (o.phoenix != null && o.phoenix.Aloft) return false;
            if (o.orga != null && o.orga.Aloft) return false;
            if (o.mothra != null && o.mothra.Aloft) return false;
            if (o.sgod != null && o.sgod.Aloft) return false;
            return o.bio == null || !o.bio.Buried;
        }

        bool Wins(UnitRef t) => KaijuOps.Wins(hp, t);
        void Share(UnitRef t, float frac) => KaijuOps.Share(u, t, frac);
        void ShareMax(UnitRef t, float frac) => KaijuOps.ShareOfMax(u, t, frac);

        // ---- upkeep ----------------------------------------------------------

        void Update()
        {
            // Titans.Viewer holds the host only for this tick, and finally clears it even when
            // Tick throws; Tick errors are logged once under one key.
            if (!inited) return;
            Titans.Viewer = u;
            try { Tick(Time.deltaTime); }
            catch (Exception e) { Plugin.WarnOnce("gitick", "Gigan error: " + e); }
            finally { Titans.Viewer = null; }
        }

        /// <summary>
        /// Each stage runs under its own key, so one failing stage neither stops the others nor
        /// logs more than once.
        /// </summary>
        void Guard(string key, Action a)
        {
            try { a(); } catch (Exception e) { Plugin.WarnOnce(key, "Gigan error (" + key + "): " + e); }
        }

        void Tick(float dt)
        {
            // The host is gone, so the component removes itself and OnDestroy cleans up what it
            // built.
            if (u == null || u.unit == null) { Destroy(this); return; }
            if (dt <= 0f || root == null) return;
            float now = Time.time;
            // With 40 tries at 0.25 seconds of real time, hiding keeps retrying for about 10
            // seconds whatever the time scale.
            if (hideTries < 40 && Time.unscaledTime >= hideT)
            {
                hideT = Time.unscaledTime + 0.25f;
                hideTries++;
                HideHost();
            }

            // Before the battle starts he follows the host and forgets the terrain and the route.
            if (!Game.BattleRunning && !started)
            {
                // The route and terrain state are reset every tick here, so nothing stale carries
                // into the battle.
                var at = u.Center;
                pos = at;
                terrain.Reset();
                nav.Reset();
                groundY = Fx.Ground(at + Vector3.up * 2f).y;
                lastHealth = u.Health;
                Guard("gipose", () => UpdatePose(dt));
                Guard("gibars", UpdateBars);
                return;
            }
            if (!started)
            {
                // First battle tick: Think is held off for 1.2 seconds and he turns to face the
                // chosen target at once.
                started = true;
                nextMoveAt = now + 1.2f;
                RefreshFoes();
                if (target != null)
                {
                    var d = Foot(target) - pos;
                    // Within 1 unit the heading is left as it is, since the direction there is
                    // unreliable.
                    if (d.sqrMagnitude > 1f) yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                }
            }

            // Once dying or dead, only death, pose, parts and bars run, so he neither thinks nor
            // walks.
            if (dead || dying)
            {
                if (dying) DeathTick(dt);
                Guard("gipose", () => UpdatePose(dt));
                Guard("giparts", () => PartsTick(dt));
                Guard("gibars", UpdateBars);
                return;
            }
            if (u.Dead) { BeginDeath(); return; }
            // Without the damage hook, any drop in host health of more than 0.5 since the last
            // tick counts as a hit from an unknown source.
            if (!Plugin.DamageHooked)
            {
                float dd = lastHealth - u.Health;
                if (dd > 0.5f) TakeHit(dd, null);
            }
            // TakeHit can start death, so the rest of the tick is skipped.
            if (dying) return;
            // Health stuck at nothing counts as a kill.
            if (KaijuOps.StuckAtNothing(ref zeroFor, hp, maxHp, false, dt)) hp = 0f;
            if (hp <= 0f) { BeginDeath(); return; }
            // His own health is the authority; it is written onto the host whenever they differ by
            // more than 0.5.
            if (Mathf.Abs(u.Health - hp) > 0.5f) u.Health = hp;
            lastHealth = hp;
            if (hurtT > 0f) hurtT -= dt;
            // With 1000 max health, recent falls by 60 per second.
            recent = Mathf.Max(0f, recent - maxHp * 0.06f * dt);
            // It fills over the configured number of seconds, never faster than 4, and stops once
            // the visor is gone.
            if (Game.BattleRunning && !partGone[0]) eyeCharge = Mathf.Min(1f, eyeCharge + dt / Mathf.Max(4f, Plugin.GiEyeCharge.Value));

            // The visor glows brighter after it flares and fades back.
            visorK = Mathf.MoveTowards(visorK, 0f, dt * 2f);
            if (!partGone[0]) // only while the visor is still on
                skin.TintGroup(105, new Color(1.3f, 0.6f, 0.6f), GiPal.Crimson * ((1.4f + 2.5f * visorK + 0.3f * Mathf.Sin(now * 3f)) * VisorFlicker));

            RefreshFoes();
            // The ultimate runs before thinking, so it can set busy or the airborne state first.
            Guard("giult", UltTick);

            // A fall from the air after the ultimate runs before walking or thinking.
            if (ultAir && !ultOn) AirFall(dt);

            if (!busy)
            {
                if (Game.BattleRunning && now >= nextMoveAt) Think();
                // Think may start a move that sets busy, so busy is checked again before walking.
                if (!busy)
                {
                    Walk(dt);
                    // Keeps him 3 scale units clear of other Titans after each walking step.
                    pos = Titans.Apart(u, pos, 3f * S, dt);
                }
            }

            Guard("gipose", () => UpdatePose(dt));
            Guard("gimoves", () => MovesTick(dt));
            Guard("giparts", () => PartsTick(dt));
            Guard("gibars", UpdateBars);
        }

        // One cautious piece of unarmed walking, taken only when nothing else is asking to move him.
        void Walk(float dt)
        {
            // Everything set below lasts only for this tick, since Settle resets it first.
            Settle();
            float now = Time.time;
            if (Headless && headPiece != null)
            {
                // Headless, the body walks to its head and stops beside it, bent over.
                var gg = HeadAt;
                var gd = gg - pos; gd.y = 0f;
                // Walks toward the head until within 6 scale units, then only turns toward it.
                if (gd.magnitude > 6f * S) Go(gg, 7f * S, 5f * S, dt);
                else TurnTo(gg, 200f, dt);
                lean = 14f; crouch = 0.3f;
                for (int i = 0; i < 2; i++)
                {
                    armAim[i] = Shoulder(i) + (fwd * 2f - Vector3.up * 2f + right * (i == 0 ? -2f : 2f)) * S;
                    armW[i] = 0.5f;
                }
                return;
            }
            if (target == null || target.unit == null) return;
            var aim = Foot(target);
            var to = aim - pos; to.y = 0f;
            float dist = to.magnitude;
            bool titan = target.Giant;
            // At scale 1 he stops 9 units from a giant and 4.5 from anything else.
            float stop = (titan ? 9f : 4.5f) * S;
            // The raw rate is the change in distance over dt: 20 to 19.9 in 0.02 seconds is 5
            // units per second, then smoothed toward that value.
            if (lastTD >= 0f && dt > 0f) closing = Mathf.Lerp(closing, (lastTD - dist) / dt, Damp(4f, dt));
            lastTD = dist;
            // Unit direction to the target; the 0.01 floor avoids dividing by zero when standing
            // on it.
            var fwdH = to / Mathf.Max(0.01f, dist);

            // Against a Titan he picks his moments: a step back to measure him, a circle.
            // He only backs off when the other is closing in.
            if (titan)
            {
                // Backing off needs the foe closing faster than 2.5 scale units per second, a
                // distance between 7 and 22, the cooldown spent and a 60% roll; it lasts 1.2–2.4
                // seconds and is not tried again for 5–9.
                if (closing > 2.5f * S && dist < 22f * S && dist > 7f * S && now >= nextBackAt && now > backUntil
                    && UnityEngine.Random.value < 0.6f)
                {
                    backUntil = now + UnityEngine.Random.Range(1.2f, 2.4f);
                    nextBackAt = now + UnityEngine.Random.Range(5f, 9f);
                }
                if (now < backUntil)
                {
                    var side = Vector3.Cross(Vector3.up, fwdH) * circleDir;
                    // Retreat speed is closing plus 1.5 scale units, clamped to 3–8: at scale 1
                    // with closing 4 he backs off at 5.5.
                    float open = Mathf.Clamp(closing + 1.5f * S, 3f * S, 8f * S);
                    var step = (-fwdH * 0.9f + side * 0.35f).normalized * open;
                    var next = pos + step * dt;
                    if (CanStand(next + step.normalized * (2f * S))) pos = new Vector3(next.x, pos.y, next.z);
                    else { backUntil = 0f; circleDir = -circleDir; }
                    TurnTo(aim, 260f, dt);
                    lean = -5f; crouch = 0.15f;
                    headTilt = 10f * circleDir;
                    // The arm on the circling side is raised forward and its blade rocks; the
                    // other hangs low.
                    int armO = circleDir > 0 ? 1 : 0;
                    armAim[armO] = Shoulder(armO) + (fwd * 2.4f + Vector3.up * 0.4f + right * (armO == 0 ? -0.8f : 0.8f)) * S;
                    armW[armO] = 0.7f;
                    bladeRoll[armO] = 30f * Mathf.Sin(now * 5f);
                    armAim[1 - armO] = Shoulder(1 - armO) + (fwd * 0.6f - Vector3.up * 3.6f + right * (armO == 0 ? 1.4f : -1.4f)) * S;
                    armW[1 - armO] = 0.5f;
                    laughK = 0.25f;
                    return;
                }
                // Between 8 and 30 scale units away, every 3–6 seconds there is a 70% chance to
                // circle for 3–6 seconds on a random side.
                if (dist < 30f * S && dist > 8f * S && now >= nextCircleAt && now > circleUntil)
                {
                    nextCircleAt = now + UnityEngine.Random.Range(3f, 6f);
                    if (UnityEngine.Random.value < 0.7f)
                    {
                        circleUntil = now + UnityEngine.Random.Range(3f, 6f);
                        circleDir = UnityEngine.Random.value < 0.5f ? -1f : 1f;
                    }
                }
                if (now < circleUntil)
                {
                    var side = Vector3.Cross(Vector3.up, fwdH) * circleDir;
                    float want = 16f * S;
                    // A sideways step of 3.4 scale units plus a radial pull toward a 16-unit ring,
                    // clamped to ±3: at scale 1 and distance 20 the pull of 3.2 is cut to 3
                    // forward.
                    var step = side * (3.4f * S) + fwdH * Mathf.Clamp((dist - want) * 0.8f, -3f * S, 3f * S);
                    var next = pos + step * dt;
                    if (CanStand(next + step.normalized * (2f * S))) pos = new Vector3(next.x, pos.y, next.z);
                    else circleDir = -circleDir;
                    TurnTo(aim, 240f, dt);
                    lean = -1f; crouch = 0.08f;
                    headTilt = 12f * circleDir;
                    for (int i = 0; i < 2; i++)
                    {
                        armAim[i] = Shoulder(i) + (fwd * 0.7f - Vector3.up * 3.7f + right * (i == 0 ? -1.4f : 1.4f)) * S;
                        armW[i] = 0.55f;
                        bladeRoll[i] = 12f * Mathf.Sin(now * 1.7f + i * 2f);
                    }
                    // While circling he may taunt every 2–3.5 seconds, with a 50% chance each
                    // time.
                    if (now >= tauntAt)
                    {
                        tauntAt = now + UnityEngine.Random.Range(2f, 3.5f);
                        if (UnityEngine.Random.value < 0.5f) StartCoroutine(Run(Taunt(target)));
                    }
                    return;
                }
            }

            // Inside the stop distance he only turns to face the target.
            if (dist <= stop) { TurnTo(aim, 220f, dt); return; }
            // Far off he runs; closer in he walks.
            float speed = (dist > 40f * S ? 10f : 4.6f) * S;
            lean = dist > 40f * S ? 12f : 5f;
            Go(aim, speed, stop, dt);
        }

        // Steers by the nav, turns toward its way and steps forward where the ground holds him.
        void Go(Vector3 goal, float speed, float stop, float dt)
        {
            // Steer returns a point to head for. Yaw turns toward it at 150 degrees per second,
            // and while he faces more than about 72 degrees away (dot below 0.3) he only turns.
            var want = nav.Steer(pos, groundY, goal, stop, S, speed) - pos;
            want.y = 0f;
            terrain.AllowDrop = nav.AllowDrop;
            terrain.Ghost = nav.Ghost;
            // The terrain helper takes its drop, ghost and climb permissions from the route before
            // the step is checked.
            terrain.Climb = nav.ClimbNow(terrain.Climbing);
            float wm = want.magnitude;
            if (wm > 0.5f) yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(want.x, want.z) * Mathf.Rad2Deg, 150f * dt);
            if (wm > 0.5f && Vector3.Dot(fwd, want / wm) < 0.3f) { nav.Turning(dt); return; }
            // The step follows his current facing, not the steering direction, so he moves only
            // where he looks. Loose terrain skips the stand check; a failed check tells the route
            // it is blocked.
            var next = pos + fwd * (speed * dt);
            if (terrain.Loose || CanStand(next + fwd * (2f * S))) pos = new Vector3(next.x, pos.y, next.z);
            else nav.Blocked();
        }

        // ---- pose ----------------------------------------------------------

        Vector3 Shoulder(int i)
        {
            // Before the pose exists, the shoulder is placed 9 scale units above the footprint;
            // index 0 is the left arm.
            if (!poseSet) return pos + Vector3.up * (9f * S);
            return joint[i == 0 ? ArmL : ArmR];
        }

        // The pose goes back to rest each tick a move does not ask for more.
        void Settle()
        {
            // Walk calls this first, so a walking branch that sets nothing leaves him in this rest
            // pose.
            lean = 3f; crouch = 0.12f; twist = 0f; roll = 0f; pitch = 0f;
            headTilt = 0f; jawWant = 0.06f; roarK = 0f; laughK = 0f;
            tailSwing = 0f; tailLift = 4f; tailStiff = 0f; sailWant = 0f;
            headBusy = false;
            for (int i = 0; i < 2; i++) { armW[i] = 0f; footW[i] = 0f; bladeRoll[i] = 0f; }
            headPitchMin = -45f;
        }
    }
}
