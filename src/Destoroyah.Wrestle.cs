/*
 * Holds a Destoroyah's per-instance combat state, its wrestling logic, static rig tables and the
 * horn-slicer attack. WrestleStruck handles a hit that breaks a wrestle. CanDeWrestle, DwBegin,
 * DwHeld, DwRun, DwShift, DwRelease and DwLock give one wrestle interface over six target kinds.
 * Each of them dispatches to the first non-null of beast, levi, orga, mech, sgod and bio, always
 * in that order, so a unit with several kinds set is handled as the first one. SlicerMove keeps
 * one slicer attack's state, and its phase methods write the owner's pose fields and draw the
 * blade from a progress value.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace FennoVio;

internal partial class Destoroyah
{
    private readonly Sfx.Calls calls = new Sfx.Calls();
    /// <summary>
    /// Timestamp fields like this one start far below zero, and Unity's Time.time starts at 0, so
    /// at spawn none of these moments lies in the recent past.
    /// </summary>
    private float lastHurtAt = -100f;
    /// <summary>
    /// Preallocated lists; the capacities only avoid early regrowth and are not limits.
    /// </summary>
    private readonly List<UnitRef> foes = new List<UnitRef>(64);
    private readonly List<UnitRef> friends = new List<UnitRef>(16);
    private int hitPart = 1;
    private float hitPartAt = -100f;
    private float lastShoveAt = -10f;
    private float frozenUntil = -100f;
    private float noDivideUntil = -100f;
    private float noRegenUntil = -100f;
    /// <summary>
    /// Two parallel eight-slot arrays that share an index: lateDmg[i] goes with lateAt[i].
    /// </summary>
    private readonly float[] lateDmg = new float[8], lateAt = new float[8];
    /// <summary>
    /// Ends any current wrestle and plays the hit reaction; the knock goes along the flattened line
    /// from the striker to the chest.
    /// </summary>
    internal void WrestleStruck(Vector3 from, UnitRef by)
    {
        // Cleared before the Fighting check, so the wrestle flag drops even when no reaction
        // follows.
        wrestled = false;
        if (!Fighting) return;
        // Flat drops the direction onto the ground plane; the strike effect then adds 0.3 up so it
        // tilts slightly upward.
        Vector3 hitOn = Flat(Chest - from);
        VfxKit.Strike(Chest, hitOn + Vector3.up * 0.3f, 3f * S, DePal.Crimson); ScreenFx.ShakeAt(Chest, 1.4f, 0.40f);
        Pain(Chest, 1f); LoseShare(0.12f);
        // The striker is recorded only when known; a null striker leaves the previous lastHitBy
        // and lastHitAt unchanged.
        if (by != null) { lastHitBy = by; lastHitAt = Time.time; }
        // A dying body still shows effects and pain but is neither interrupted nor knocked back.
        if (dying) return;
        // Any busy action is interrupted before Knock, so the knock does not overlap it.
        if (busy) Interrupt();
        Knock(hitOn);
    }

    private float lastHitAt = -100f;
    private float stunUntil = -100f;
    private float beamLoopAt = -100f;
    private float emergeT = -1f;
    private float tempo = 1f;
    private float evolveUntil = -100f;
    private float bloomSeenAt = -10f;
    private float chestRaySoundAt = -10f;
    private float S = 1f;
    private readonly float[] shown = new float[16];
    private readonly int[][] bArm = new int[2][];
    private readonly int[][] bWing = new int[2][];
    private readonly int[][] bHind = new int[2][];
    private readonly int[][] bScy = new int[2][];
    private readonly int[] bThigh = new int[2];
    private readonly int[] bShin = new int[2];
    private readonly int[] bFoot = new int[2];
    /// <summary>
    /// These per-leg and per-tail arrays start empty rather than null, so loops over them simply do
    /// nothing before they are filled.
    /// </summary>
    private int[] bTail = new int[0];
    private int[] bLeg0 = new int[0];
    private int[] bLeg1 = new int[0];
    private Vector3[] legTip = new Vector3[0];
    private float bodyBio = 42f;
    /// <summary>
    /// Nine rigidbodies with nine sphere colliders, paired by index.
    /// </summary>
    private readonly Rigidbody[] boxRb = new Rigidbody[9];
    private readonly SphereCollider[] boxCol = new SphereCollider[9];
    private float boxScale = 1f;
    private float cineRoar = -1f;
    private float wingsGrow = 1f;
    private float absorbSpan = 1.1f;
    private readonly List<Man> mans = new List<Man>(8);
    private readonly List<UnitRef> carried = new List<UnitRef>(8);
    private readonly List<UnitRef> struck = new List<UnitRef>(32);
    private readonly List<UnitRef> scratch = new List<UnitRef>(64);
    private readonly List<Vector3> carryAt = new List<Vector3>(8);
    private float orbitDir = 1f;
    private readonly List<Vector3> beamTrail = new List<Vector3>(64);
    private readonly Dictionary<int, float> beamContact = new Dictionary<int, float>();
    private float beamContactAt = -10f;
    private float lastBeamShove = -10f;
    private int beamShoveOn = -1;
    private float palmUntil = -10f;
    private float lastPalm = -100f;
    /// <summary>
    /// partHp, partMax, brokenAt, partStage, partCoat and regrowFx are parallel arrays of ten, the
    /// same count as PartName.
    /// </summary>
    private readonly float[] partHp = new float[10];
    private readonly float[] partMax = new float[10];
    private readonly float[] brokenAt = new float[10];
    private readonly int[] partStage = new int[10];
    private readonly object[] partCoat = new object[10];
    private readonly float[] regrowFx = new float[10];
    private float wingSpread = -1f;
    /// <summary>
    /// The arm arrays hold two slots each, indexed like ClawUp(0) and ClawUp(1).
    /// </summary>
    private readonly Vector3[] armAim = new Vector3[2];
    private readonly Vector3[] armDir = new Vector3[2];
    private readonly float[] armW = new float[2];
    private readonly float[] armSnap = new float[2];
    private readonly OrSpring[] armWS = new OrSpring[2];
    private readonly OrSpring3[] armS = new OrSpring3[2];
    private readonly bool[] armSet = new bool[2];
    private Quaternion bodyQ = Quaternion.identity;
    private int footHeld = -1;
    private readonly Tread[] feet = new Tread[] { new Tread(), new Tread() };
    private Tread[] legFeet = new Tread[0];
    private Vector3[] legHome = new Vector3[0];
    private readonly Vector3[] scyAim = new Vector3[2];
    private readonly float[] scyW = new float[2];
    private readonly float[] scyRaise = new float[2];
    private readonly OrSpring[] scyWS = new OrSpring[2];
    private Vector3[] tp = new Vector3[0];
    private Vector3[] tpPrev = new Vector3[0];
    private Vector3[] tpTarget = new Vector3[0];
    private float[] tGround = new float[0];
    private float[] tLen = new float[0];
    private float growDur = 0.7f;
    private float growFrom = 0.25f;
    /// <summary>
    /// Keyed by an int, like beamContact and ByHealth.
    /// </summary>
    private readonly Dictionary<int, float> ultBudget = new Dictionary<int, float>();
    private float bladeSeenAt = -10f;

    /// <summary>
    /// True only if both sides can wrestle. The owner must be in Perfect form, not aloft, with at
    /// least one claw up and legs not crippled. The target must be alive and free per Combat.Free.
    /// The target's own kind then has the final say. A beast answers with Ready, every other kind
    /// with WrestleReady, and a target with no kind set returns false.
    /// </summary>
    private bool CanDeWrestle(UnitRef t)
    {
        if (t == null || t.unit == null || t.Dead || form != DeForm.Perfect || aloft) return false;
        if (!ClawUp(0) && !ClawUp(1)) return false;
        if (LegsCrippled || !Combat.Free(t)) return false;
        if (t.beast != null) return t.beast.Ready;
        if (t.levi != null) return t.levi.WrestleReady;
        if (t.orga != null) return t.orga.WrestleReady;
        if (t.mech != null) return t.mech.WrestleReady;
        if (t.sgod != null) return t.sgod.WrestleReady;
        if (t.bio != null) return t.bio.WrestleReady;
        return false;
    }

    /// <summary>
    /// Asks the target to enter the wrestle and returns whether it accepted. Unlike DwHeld and
    /// DwRelease, it does not check t or t.unit for null, so it relies on an earlier CanDeWrestle.
    /// </summary>
    private bool DwBegin(UnitRef t)
    {
        if (t.beast != null) return t.beast.Direct();
        if (t.levi != null) return t.levi.WrestleBy();
        if (t.orga != null) return t.orga.WrestleBy();
        if (t.mech != null) return t.mech.WrestleBy();
        if (t.sgod != null) return t.sgod.WrestleBy();
        if (t.bio != null) return t.bio.WrestleBy();
        return false;
    }

    /// <summary>
    /// Reports whether the target is still held; a missing or dead target counts as not held, so a
    /// hold loop can end on death without a separate check.
    /// </summary>
    private bool DwHeld(UnitRef t)
    {
        if (t == null || t.unit == null || t.Dead) return false;
        if (t.beast != null) return t.beast.Directed;
        if (t.levi != null) return t.levi.Wrestled;
        if (t.orga != null) return t.orga.Wrestled;
        if (t.mech != null) return t.mech.Wrestled;
        if (t.sgod != null) return t.sgod.Wrestled;
        if (t.bio != null) return t.bio.Wrestled;
        return false;
    }

    /// <summary>
    /// Moves the held target relative to the owner's pos. A beast gets no dt; instead it gets a
    /// value of min(13, 5 + 9·tt) times its Scale. For example, tt = 0 gives 5, tt = 0.5 gives 9.5,
    /// and from about tt = 0.89 on it stays at 13.
    /// </summary>
    private void DwRun(UnitRef t, float tt, float near, float dt)
    {
        if (t.beast != null)
            t.beast.DirectRun(pos, Mathf.Min(13f, 5f + 9f * tt) * t.beast.Scale, near);
        else if (t.levi != null)
            t.levi.WrestleRun(pos, near, dt);
        else if (t.orga != null)
            t.orga.WrestleRun(pos, near, dt);
        else if (t.mech != null)
            t.mech.WrestleRun(pos, near, dt);
        else if (t.sgod != null)
            t.sgod.WrestleRun(pos, near, dt);
        else if (t.bio != null)
            t.bio.WrestleRun(pos, near, dt);
    }

    /// <summary>
    /// Applies the offset d to the held target through its kind's move call.
    /// </summary>
    private void DwShift(UnitRef t, Vector3 d)
    {
        if (t.beast != null) t.beast.DirectMove(d);
        else if (t.levi != null) t.levi.WrestleMove(d);
        else if (t.orga != null) t.orga.WrestleMove(d);
        else if (t.mech != null) t.mech.WrestleMove(d);
        else if (t.sgod != null) t.sgod.WrestleMove(d);
        else if (t.bio != null) t.bio.WrestleMove(d);
    }

    /// <summary>
    /// Null-safe, and unlike DwHeld it does not check Dead, so a target that died during the hold
    /// is still let go.
    /// </summary>
    private void DwRelease(UnitRef t)
    {
        if (t == null || t.unit == null) return;
        if (t.beast != null) t.beast.Undirect();
        else if (t.levi != null) t.levi.WrestleEnd();
        else if (t.orga != null) t.orga.WrestleEnd();
        else if (t.mech != null) t.mech.WrestleEnd();
        else if (t.sgod != null) t.sgod.WrestleEnd();
        else if (t.bio != null) t.bio.WrestleEnd();
    }

    /// <summary>
    /// Poses the owner and the target around a shared grip point. crundle is the midpoint of the
    /// owner's Chest and the target's aim point, raised by 0.4·S. The owner poses first through
    /// LockPose_, then the target mirrors it.
    /// </summary>
    private void DwLock(UnitRef t, Vector3 line, float shake)
    {
        Vector3 beastAim = Aim(t);
        Vector3 crundle = (Chest + beastAim) * 0.5f + Vector3.up * (0.4f * S);
        LockPose_(beastAim, crundle, shake, Time.deltaTime);
        // A beast receives a fixed 0.6 and the shake scaled by −3. An sgod's grip point is shifted
        // along line by 1.5·S, while the other kinds use crundle as is.
        if (t.beast != null) t.beast.DirectPose(Chest, true, crundle, 0.6f, -shake * 3f);
        else if (t.levi != null) t.levi.WrestlePose(Chest, crundle, shake);
        else if (t.orga != null) t.orga.WrestlePose(Chest, crundle, shake);
        else if (t.mech != null) t.mech.WrestlePose(Chest, crundle, shake);
        else if (t.sgod != null) t.sgod.WrestlePose(Chest, crundle + line * (1.5f * S), shake);
        else if (t.bio != null) t.bio.WrestlePose(Chest, crundle, shake);
    }

    /// <summary>
    /// Static, so these collections are shared by every Destoroyah instance rather than owned by
    /// one.
    /// </summary>
    public static readonly Dictionary<int, Destoroyah> ByHealth = new Dictionary<int, Destoroyah>();
    internal static readonly List<Destoroyah> All = new List<Destoroyah>();
    /// <summary>
    /// Static scratch list, shared by all instances at once.
    /// </summary>
    private static readonly List<UnitRef> bruteHit = new List<UnitRef>(8);
    internal static readonly Color CinemaColor = new Color(0.9f, 0.12f, 0.2f);

    /// <summary>
    /// Every name in these chains also appears in BonesF, and every name in CrawlerChains appears
    /// in BonesA. Each inner array is listed root first.
    /// </summary>
    private static readonly string[][] FlyerChains = new string[][]
    {
        new string[] { "WingL0", "WingL1", "WingL2" },
        new string[] { "WingR0", "WingR1", "WingR2" },
        new string[] { "HindL0", "HindL1" },
        new string[] { "HindR0", "HindR1" },
        new string[] { "T0", "T1", "T2", "T3", "T4", "T5" },
        new string[] { "Neck", "Head", "Jaw" }
    };
    private static readonly string[][] CrawlerChains = new string[][]
    {
        new string[] { "ScyL0", "ScyL1", "ScyL2" },
        new string[] { "ScyR0", "ScyR1", "ScyR2" },
        new string[] { "T0", "T1", "T2", "T3", "T4", "T5" },
        new string[] { "Neck", "Head", "Jaw" },
        new string[] { "Leg1L0", "Leg1L1" },
        new string[] { "Leg1R0", "Leg1R1" },
        new string[] { "Leg2L0", "Leg2L1" },
        new string[] { "Leg2R0", "Leg2R1" },
        new string[] { "Leg3L0", "Leg3L1" },
        new string[] { "Leg3R0", "Leg3R1" },
        new string[] { "Leg4L0", "Leg4L1" },
        new string[] { "Leg4R0", "Leg4R1" }
    };
    /// <summary>
    /// Ten display names, matching the ten-slot part arrays above.
    /// </summary>
    private static readonly string[] PartName = new string[] { "horn", "head", "left wing", "right wing", "left arm", "right arm", "tail", "pincer", "back wings", "armour" };

    /// <summary>
    /// Fixed local offsets grouped by name prefix. Their meaning comes from how they are used, not
    /// from the values.
    /// </summary>
    private static readonly Vector3 DpMouth = new Vector3(0f, 0.834f, 2.528f);
    private static readonly Vector3 DpHornBase = new Vector3(-0f, 0.938f, 2.038f);
    private static readonly Vector3 DpHornTip = new Vector3(-0.001f, 2.317f, 4.048f);
    private static readonly Vector3 DpEye = new Vector3(-0.001f, 0.434f, 1.589f);
    private static readonly Vector3 DpChest = new Vector3(0.013f, 0.018f, 1.68f);
    private static readonly Vector3 DpClaw = new Vector3(-1.2f, -1.197f, 0.365f);
    private static readonly Vector3 DpPincer = new Vector3(0f, -0.295f, -1.726f);
    private static readonly Vector3 DpWingTip = new Vector3(-0.476f, -5.248f, -1.788f);
    private static readonly Vector3 DpHindTip = new Vector3(-1.528f, -3.678f, -1.233f);
    private static readonly Vector3 DfMouth = new Vector3(-0f, 0.292f, 1.06f);
    private static readonly Vector3 DfHornBase = new Vector3(-0.012f, 0.583f, 0.484f);
    private static readonly Vector3 DfHornTip = new Vector3(0f, 1.288f, 1.908f);
    private static readonly Vector3 DfEye = new Vector3(0.009f, 0.144f, 0.59f);
    private static readonly Vector3 DfPincer = new Vector3(0f, 0.035f, -1.081f);
    private static readonly Vector3 DfWingTip = new Vector3(-2.449f, 0.145f, -1.5f);
    /// <summary>
    /// Eight leg tips in left/right pairs. Each odd entry is the even one before it with x negated,
    /// and the same holds in DaLegTip and DcLegTip.
    /// </summary>
    private static readonly Vector3[] DfLegTip = new Vector3[]
    {
        new Vector3(-0.026f, -0.576f, -0.153f), new Vector3(0.026f, -0.576f, -0.153f),
        new Vector3(-0.291f, -1.133f, -0.529f), new Vector3(0.291f, -1.133f, -0.529f),
        new Vector3(-0.445f, -0.926f, -0.944f), new Vector3(0.445f, -0.926f, -0.944f),
        new Vector3(-0.531f, -0.345f, -0.943f), new Vector3(0.531f, -0.345f, -0.943f)
    };
    private static readonly Vector3[] DaLegTip = new Vector3[]
    {
        new Vector3(-0.466f, -2.348f, -0.255f), new Vector3(0.466f, -2.348f, -0.255f),
        new Vector3(-0.463f, -2.429f, -0.125f), new Vector3(0.463f, -2.429f, -0.125f),
        new Vector3(-0.453f, -2.422f, -0.023f), new Vector3(0.453f, -2.422f, -0.023f),
        new Vector3(-1.765f, -2.141f, -0.535f), new Vector3(1.765f, -2.141f, -0.535f)
    };
    private static readonly Vector3[] DcLegTip = new Vector3[]
    {
        new Vector3(-0.206f, -0.118f, -0.129f), new Vector3(0.206f, -0.118f, -0.129f),
        new Vector3(-0.19f, -0.097f, -0.214f), new Vector3(0.19f, -0.097f, -0.214f),
        new Vector3(-0.176f, -0.084f, -0.203f), new Vector3(0.176f, -0.084f, -0.203f),
        new Vector3(-0.197f, -0.053f, -0.134f), new Vector3(0.197f, -0.053f, -0.134f)
    };
    private static readonly Vector3 DaMouth = new Vector3(0f, -0.237f, 1.495f);
    private static readonly Vector3 DaScytheTip = new Vector3(-0.952f, -0.891f, 3.019f);
    private static readonly Vector3 DaTailTip = new Vector3(0f, -0.282f, -1.481f);
    private static readonly Vector3 DcMouth = new Vector3(0f, 0f, 0.965f);
    private static readonly Vector3 DcClawL = new Vector3(-0.769f, -0.173f, 1.755f);
    private static readonly Vector3 DcClawR = new Vector3(0.768f, -0.173f, 1.755f);
    private static readonly Vector3 DcTailTip = new Vector3(-0f, -0.053f, -0.638f);

    /// <summary>
    /// Parallel to ParentsP: entry i names bone i's parent. An empty string marks the single root,
    /// and in each of the four table pairs every parent sits at a lower index than its child.
    /// </summary>
    private static readonly string[] BonesP = new string[] { "Pelvis", "Spine", "Chest", "Neck", "Head", "Jaw", "ArmL0", "ArmL1", "HandL", "WingL0", "WingL1", "WingL2", "ArmR0", "ArmR1", "HandR", "WingR0", "WingR1", "WingR2", "HindL0", "HindL1", "HindR0", "HindR1", "T0", "T1", "T2", "T3", "T4", "T5", "T6", "T7", "ThighL", "ShinL", "FootL", "ThighR", "ShinR", "FootR" };
    private static readonly string[] ParentsP = new string[] { "", "Pelvis", "Spine", "Chest", "Neck", "Head", "Chest", "ArmL0", "ArmL1", "Chest", "WingL0", "WingL1", "Chest", "ArmR0", "ArmR1", "Chest", "WingR0", "WingR1", "Spine", "HindL0", "Spine", "HindR0", "Pelvis", "T0", "T1", "T2", "T3", "T4", "T5", "T6", "Pelvis", "ThighL", "ShinL", "Pelvis", "ThighR", "ShinR" };
    /// <summary>
    /// This layout has four leg pairs, two wing chains and a six-bone tail, with no arms or thighs.
    /// The two tables are equal in length, 38 entries each.
    /// </summary>
    private static readonly string[] BonesF = new string[] { "Pelvis", "Spine", "Chest", "Neck", "Head", "Jaw", "WingL0", "WingL1", "WingL2", "Leg1L0", "Leg1L1", "Leg2L0", "Leg2L1", "Leg3L0", "Leg3L1", "Leg4L0", "Leg4L1", "WingR0", "WingR1", "WingR2", "Leg1R0", "Leg1R1", "Leg2R0", "Leg2R1", "Leg3R0", "Leg3R1", "Leg4R0", "Leg4R1", "HindL0", "HindL1", "HindR0", "HindR1", "T0", "T1", "T2", "T3", "T4", "T5" };
    private static readonly string[] ParentsF = new string[] { "", "Pelvis", "Spine", "Chest", "Neck", "Head", "Chest", "WingL0", "WingL1", "Chest", "Leg1L0", "Chest", "Leg2L0", "Chest", "Leg3L0", "Chest", "Leg4L0", "Chest", "WingR0", "WingR1", "Chest", "Leg1R0", "Chest", "Leg2R0", "Chest", "Leg3R0", "Chest", "Leg4R0", "Spine", "HindL0", "Spine", "HindR0", "Pelvis", "T0", "T1", "T2", "T3", "T4" };
    /// <summary>
    /// Each leg root hangs from Pelvis here, while in BonesF the leg roots hang from Chest.
    /// </summary>
    private static readonly string[] BonesA = new string[] { "Pelvis", "Spine", "Chest", "Neck", "Head", "Jaw", "ScyR0", "ScyR1", "ScyR2", "ScyL0", "ScyL1", "ScyL2", "T0", "T1", "T2", "T3", "T4", "T5", "Leg1R0", "Leg1R1", "Leg2R0", "Leg2R1", "Leg3R0", "Leg3R1", "Leg4R0", "Leg4R1", "Leg1L0", "Leg1L1", "Leg2L0", "Leg2L1", "Leg3L0", "Leg3L1", "Leg4L0", "Leg4L1" };
    private static readonly string[] ParentsA = new string[] { "", "Pelvis", "Spine", "Chest", "Neck", "Head", "Chest", "ScyR0", "ScyR1", "Chest", "ScyL0", "ScyL1", "Pelvis", "T0", "T1", "T2", "T3", "T4", "Pelvis", "Leg1R0", "Pelvis", "Leg2R0", "Pelvis", "Leg3R0", "Pelvis", "Leg4R0", "Pelvis", "Leg1L0", "Pelvis", "Leg2L0", "Pelvis", "Leg3L0", "Pelvis", "Leg4L0" };
    /// <summary>
    /// The smallest layout, rooted at Body instead of Pelvis, with 21 bones.
    /// </summary>
    private static readonly string[] BonesC = new string[] { "Body", "Fore", "T0", "T1", "T2", "Leg1R0", "Leg1R1", "Leg2R0", "Leg2R1", "Leg3R0", "Leg3R1", "Leg4R0", "Leg4R1", "Leg1L0", "Leg1L1", "Leg2L0", "Leg2L1", "Leg3L0", "Leg3L1", "Leg4L0", "Leg4L1" };
    private static readonly string[] ParentsC = new string[] { "", "Body", "Fore", "T0", "T1", "Body", "Leg1R0", "Body", "Leg2R0", "Body", "Leg3R0", "Body", "Leg4R0", "Body", "Leg1L0", "Body", "Leg2L0", "Body", "Leg3L0", "Body", "Leg4L0" };

    /// <summary>
    /// Per-instance record of one summoned body, with its transform, skin, motion state, path
    /// points and bone chains. rp and rr appear to be indexed like chains.
    /// </summary>
    private class Man
    {
        public Transform t;
        public ModelSkin sk;
        public bool flyer;
        public MMode mode;
        public Vector3 p;
        public Vector3 v;
        public Vector3 lastV;
        public float grow;
        public float scale;
        public float phase;
        public float bank;
        public float strikeT;
        public float age;
        public float done;
        public float fall;
        public Vector3 a;
        public Vector3 b1;
        public Vector3 b2;
        public Vector3 d;
        public float t0;
        public float dur;
        public float accel;
        public UnitRef aimAt;
        public Vector3 aimOff;
        public Vector3 oc;
        public float oR;
        public float oW;
        public float oH;
        public float oA;
        public Vector3 goal;
        public float speed;
        public Transform[][] chains;
        public Vector3[][] rp;
        public Quaternion[][] rr;
        public int kindOfChain0;
        public Quaternion rot = Quaternion.identity;
    }

    /// <summary>
    /// Stepping state for one foot or leg tip: current point, step start and goal, rest point, and
    /// stepT.
    /// </summary>
    private class Tread
    {
        public Vector3 cur;
        public Vector3 from;
        public Vector3 to;
        public Vector3 home;
        public bool @set;
        public float stepT = -1f;
    }

    private sealed partial class SlicerMove
    {
        /// <summary>
        /// c holds the target aim point taken in Charge.
        /// </summary>
        public Vector3 c;
        public UnitRef t;
        public Destoroyah owner;
        public bool lit;
        public float reachLen;
        public float len;
        public Vector3 prevTip;
        public bool took;
        public Vector3 holdAt;
        public bool landed;
        public bool win;
        public Vector3 prevTipW;
        public Vector3 g0;
        /// <summary>
        /// Supplied per attack. Chop and Lunge both pass their progress q to it, so the actual hit
        /// logic can differ between the two moves.
        /// </summary>
        public Action<float> strike;
        public Vector3 toT;
        public Action<float, float> step1;
        public Action<float, float> step2;
        public Action<float, float> step3;
        public Action<float, float> step4;
        public Action<float, float> step5;
        public Action<float, float> step6;
        public Action<float, float> step7;
        public Action<float, float> step8;

        /// <summary>
        /// Wind-up phase driven by progress q. rise is computed from q with edges 0 and 0.55, and
        /// lift with edges 0.55 and 1. The pose then blends from a crouched forward lean into a
        /// rearing, roaring stance.
        /// </summary>
        internal void Charge(float q, float h)
        {
            c = Aim(t);
            owner.TurnTo(c, 120f, h);
            float rise = Fx.SS(0f, 0.55f, q);
            float lift = Fx.SS(0.55f, 1f, q);
            owner.hornK = rise;
            owner.eyeK = q;
            owner.wingSpread = 0.6f + 0.4f * lift;
            owner.wingRaise = 30f * lift;
            owner.headBusy = true;
            // As lift grows, the gaze moves from the target's ground point to 10·S above it.
            owner.headLook = Vector3.Lerp(owner.OnGround(c), c + Vector3.up * (10f * owner.S), lift);
            // Crouch and forward lean peak while rise is high and lift still low. With rise 1 and
            // lift 0: crouch 0.3, lean 10. With both at 1: crouch 0, lean −14.
            owner.crouch = 0.3f * rise * (1f - lift);
            owner.lean = 10f * rise * (1f - lift) - 14f * lift;
            owner.roarK = 0.7f * lift;
            owner.jawWant = 0.2f + 0.6f * lift;
            // Sparks get rarer as lift grows and stop entirely once lift reaches 1.
            if (Per(0.9f * (1f - lift), h))
            {
                Vector3 spark = owner.HornTip + Random.onUnitSphere * (Random.Range(6f, 12f) * owner.S);
                Glyphs.Line(spark, Vector3.Lerp(spark, owner.HornTip, 0.8f), 0.12f * owner.S, Pal.A(DePal.Blade, 0.8f), 0.1f, true);
            }
            if (Per(0.5f, h))
                Glyphs.Bolt(owner.HornBase + Random.insideUnitSphere * owner.S, owner.HornTip, 0.08f * owner.S, Pal.A(DePal.BladeHot, 0.8f), Color.white, 0.4f * owner.S, 0, 0.06f, 0);
            Glyphs.Glow(owner.HornTip, 0.1f * owner.S, (0.5f + 2.5f * rise) * owner.S, Pal.A(DePal.Blade, 0.7f * rise), 0f, true);
            // Ground cracks only after rise passes 0.5, and never while airborne.
            if (rise > 0.5f && Per(0.2f, h) && !owner.Airborne)
            {
                Vector3 crack = owner.OnGround(owner.pos + Random.insideUnitSphere * owner.GirthM * 2f);
                Fx.GroundCrack(crack, Vector3.up, 2f * owner.S, false, false, false);
                Fx3D.DustPuff(crack, 1.2f * owner.S * Titans.Smoke);
            }
            // lit is set here and nowhere else in this class, so the ignite call and the roar run
            // at most once per SlicerMove, on the first call with lift above 0.
            if (!lit && lift > 0f)
            {
                lit = true;
                owner.SlicerIgnite();
                owner.calls.Play(KaijuCue.DesPowerRoar, owner.Chest, 1f, 1f);
            }
            // The blade grows from 0 to 9·S with lift. The second DrawSlicer argument never goes
            // below 0.2, so the blade still shows before lift starts.
            reachLen = Mathf.Lerp(0f, 9f * owner.S, lift);
            owner.DrawSlicer(reachLen, Mathf.Max(0.2f, lift));
        }

        /// <summary>
        /// Sweep phase at full blade length. It draws the trail from the last tip, keeps a grabbed
        /// target pinned, and on a random half of calls damages units near the blade. The trigger
        /// at k &gt; 0.55 fires once per attack.
        /// </summary>
        internal void Swing(float k)
        {
            Vector3 tip = owner.HornTip + owner.HornDir * len;
            owner.DrawSlicer(len, 1f);
            owner.SlashTrail(prevTip, tip, 1f);
            prevTip = tip;
            if (took) KaijuOps.Hold(t, holdAt, 0f, 0f);
            if (Random.value < 0.5f)
            {
                // The probe point is random along the blade, from HornTip to the tip. The shared
                // owner.scratch list is refilled on each probe, so its contents last only for this
                // loop.
                owner.SmallIn(Vector3.Lerp(owner.HornTip, tip, Random.value), 3f * owner.S, owner.scratch, 8);
                for (int i = 0; i < owner.scratch.Count; i++)
                    owner.Hurt(owner.scratch[i], owner.Dmg(900f), (owner.scratch[i].Center - owner.pos).normalized * 12f);
            }
            // landed makes the landing and the slash wave happen once, even though k stays above
            // 0.55 for the rest of the sweep.
            if (!landed && k > 0.55f)
            {
                landed = true;
                owner.SlicerLands(t, tip, win);
                if (win)
                    owner.StartCoroutine(owner.SlashWave(tip, Flat(tip - owner.pos) + (tip - prevTipW) * 0.2f, tip - prevTipW, 34f * owner.S, 5f * owner.S));
            }
            // Updated after the landing check, so the check above compares against the previous
            // call's tip.
            prevTipW = tip;
        }

        /// <summary>
        /// Rears back before the chop. The blade grows with q, and prevTip follows its tip so that
        /// the trail in the next phase starts where this one ends.
        /// </summary>
        internal void Rear(float q, float h)
        {
            owner.roarK = q * 0.6f;
            owner.lean = -22f * q;
            owner.headBusy = true;
            // The gaze target is 40·S above holdAt; Chop starts from this same point.
            owner.headLook = holdAt + Vector3.up * (40f * owner.S);
            owner.crouch = -0.1f;
            owner.wingRaise = 35f * q;
            owner.DrawSlicer(len * q, 1f);
            prevTip = owner.HornTip + owner.HornDir * len * q;
            if (took) KaijuOps.Hold(t, holdAt, 0f, 0f);
        }

        /// <summary>
        /// Downward stroke. At q = 0, the lean (−22), the wing raise (35) and the gaze match Rear's
        /// values at q = 1, so the two phases join without a jump. At q = 1 the lean is 30, the
        /// wings are at −20, and the gaze is 8·S below g0.
        /// </summary>
        internal void Chop(float q, float h)
        {
            owner.headLook = Vector3.Lerp(holdAt + Vector3.up * (40f * owner.S), g0 - Vector3.up * (8f * owner.S), Fx.Out(q));
            owner.lean = Mathf.Lerp(-22f, 30f, q);
            owner.roarK = 0f;
            owner.wingRaise = Mathf.Lerp(35f, -20f, q);
            strike(q);
        }

        /// <summary>
        /// Crouches before the lunge. The gaze moves 2·S back from g0 along toT, and the blade
        /// grows with q as in Rear.
        /// </summary>
        internal void Crouch(float q, float h)
        {
            owner.headBusy = true;
            owner.headLook = g0 - toT * (2f * owner.S);
            owner.crouch = 0.45f * q;
            owner.lean = 24f * q;
            owner.DrawSlicer(len * q, 1f);
            prevTip = owner.HornTip + owner.HornDir * len * q;
            if (took) KaijuOps.Hold(t, holdAt, 0f, 0f);
        }

        /// <summary>
        /// Starts from Crouch's final values (crouch 0.45, lean 24, gaze g0 − 2·S·toT) and springs
        /// up to lean −18, with the gaze 30·S above holdAt. The hit itself comes from strike.
        /// </summary>
        internal void Lunge(float q, float h)
        {
            owner.headLook = Vector3.Lerp(g0 - toT * (2f * owner.S), holdAt + Vector3.up * (30f * owner.S), Fx.Out(q));
            owner.crouch = 0.45f * (1f - q);
            owner.lean = Mathf.Lerp(24f, -18f, q);
            owner.roarK = q * 0.5f;
            strike(q);
        }
    }
}
