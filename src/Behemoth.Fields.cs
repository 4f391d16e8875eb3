/*
 * Holds the fields of one partial piece of the Behemoth MonoBehaviour. Per-instance state sits
 * first: last-event timestamps, cached bone transforms and renderers, parallel per-slot arrays,
 * and orientation vectors. Static tables shared by every instance follow: offsets, colors, point
 * clouds, and bone-name lists. Many arrays only make sense side by side, because one index means
 * the same slot in each: twelve-slot spine and plate arrays, nine-slot arrays, four-slot wound
 * arrays and five-slot cut arrays. The Object alias settles the clash between System.Object and
 * UnityEngine.Object, since both namespaces are imported.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FennoVio {
  internal partial class Behemoth : MonoBehaviour, IKaiju {
    /// <summary>
    /// Twelve-slot string arrays, the same length as every spine and plate array below. readonly
    /// fixes only the array reference, so entries start null and can be overwritten freely.
    /// </summary>
    private readonly string[] plateBones = new string[12];
    private readonly string[] plateParents = new string[12];
    /// <summary>
    /// This and every other last* timestamp starts at -100. Measured against a clock that begins
    /// near zero, the time since the event then reads about 100 or more, so any wait counted from
    /// it has already run out at startup.
    /// </summary>
    private float lastDown = -100f;
    private float slowPrev = 1f;
    private float slowMine = -1f;
    private float lastCharge = -100f;
    private float lastBite = -100f;
    private float lastClaw = -100f;
    private float lastStomp = -100f;
    private float lastTail = -100f;
    private float lastCrawl = -100f;
    private float lastBrace = -100f;
    private float lastCounter = -100f;
    private float lastRayTry = -100f;
    /// <summary>
    /// The capacities 64, 32 and 8 are preallocated, so these lists do not reallocate until they
    /// hold that many units. They still grow past those counts when needed.
    /// </summary>
    private readonly List<UnitRef> foes = new(64);
    private readonly List<UnitRef> tmp = new(32);
    private readonly List<UnitRef> mouthful = new(8);
    /// <summary>
    /// A HashSet keeps each int at most once, so adding an id that is already present leaves the
    /// set unchanged.
    /// </summary>
    private readonly HashSet<int> met = new();
    /// <summary>
    /// Both arrays are sized by BoxN, so index i in boxRb and index i in boxCol refer to the same
    /// slot. Entries start null until assigned.
    /// </summary>
    private readonly Rigidbody[] boxRb = new Rigidbody[BoxN];
    private readonly SphereCollider[] boxCol = new SphereCollider[BoxN];
    /// <summary>
    /// Starts as an empty array rather than null, so a loop over it before assignment runs zero
    /// times instead of throwing.
    /// </summary>
    private Collider[] ownCols = new Collider[0];
    /// <summary>
    /// legSeg and armSeg have six slots each. spineT has twelve and lines up index for index with
    /// spineR, haloR, spNow, spWant, spineTip and the sp* plate arrays.
    /// </summary>
    private readonly Transform[] legSeg = new Transform[6];
    private readonly Transform[] armSeg = new Transform[6];
    private readonly Transform[] spineT = new Transform[12];
    private readonly Transform[] eyeT = new Transform[2];
    private readonly Renderer[] spineR = new Renderer[12];
    private readonly Renderer[] haloR = new Renderer[12];
    private readonly Renderer[] eyeR = new Renderer[2];
    private readonly Renderer[] pupilR = new Renderer[2];
    /// <summary>
    /// neckPts pairs with neckRad (seven slots each), and tailPts pairs with tailRad (fourteen
    /// each), so point i and radius i share an index.
    /// </summary>
    private readonly Vector3[] neckPts = new Vector3[7];
    private readonly Vector3[] tailPts = new Vector3[14];
    private readonly float[] neckRad = new float[7];
    private readonly float[] tailRad = new float[14];
    /// <summary>
    /// Unlike the other reference-type arrays here, feet and knuckle are filled with two Limb
    /// instances at construction, so their entries are never null from the start.
    /// </summary>
    private readonly Limb[] feet = { new Limb(), new Limb() };
    private readonly Limb[] knuckle = { new Limb(), new Limb() };
    private readonly float[] spNow = new float[12];
    private readonly float[] spWant = new float[12];
    /// <summary>
    /// Two-slot arrays; the sides table also has two entries. footLift here and footLiftS below
    /// have equal length, so one index addresses both.
    /// </summary>
    private readonly float[] footLift = new float[2];
    private readonly float[] armW = new float[2];
    private readonly Vector3[] armAim = new Vector3[2];
    private readonly Vector3[] handPos = new Vector3[2];
    private readonly Vector3[] spineTip = new Vector3[12];
    private readonly bool[] handSet = new bool[2];
    private float S = 1f;
    private float pitch = 46f;
    private float hipH = 4.8573f;
    private float rollRate = 7f;
    private float wB = 1f;
    private float altRate = 2f;
    private float tailStretch = 1f;
    private float tailStretchS = 1f;
    private readonly float[] footLiftS = new float[2];
    /// <summary>
    /// The direction vectors start as Unity unit axes, so they are valid before first written. fwd
    /// (forward), right (right) and dorsal (up) begin as a mutually perpendicular set of unit
    /// vectors.
    /// </summary>
    private Vector3 fwd = Vector3.forward;
    private Vector3 right = Vector3.right;
    private Vector3 bRight = Vector3.right;
    private Vector3 bAxis = Vector3.forward;
    private Vector3 dorsal = Vector3.up;
    private Vector3 headDir = Vector3.forward;
    /// <summary>
    /// terrain, nav and calls are built once per instance, so no two Behemoth components share
    /// them.
    /// </summary>
    private readonly KaijuTerrain terrain = new();
    private readonly KaijuNav nav = new(1.6f, 8f);
    private readonly Sfx.Calls calls = new();
    private float lastGrappleClash = -100f;
    private float lastStruckAt = -100f;
    private float lastStagger = -100f;
    private float lastSling = -100f;
    private float lastRetaliate = -100f;
    /// <summary>
    /// Nine-slot arrays that run parallel: rHp, rMax, rGrow, rDur, rLostAt, rScar, rLost, rGrowing,
    /// rTimes, growBase and growTip all use one index per slot. RShare, lastInjury, bleedDue,
    /// lastPort and portTracked are also nine long.
    /// </summary>
    private readonly float[] rHp = new float[9];
    private readonly float[] rMax = new float[9];
    private readonly float[] rGrow = new float[9];
    private readonly float[] rDur = new float[9];
    private readonly float[] rLostAt = new float[9];
    private readonly float[] rScar = new float[9];
    private readonly bool[] rLost = new bool[9];
    private readonly bool[] rGrowing = new bool[9];
    /// <summary>
    /// Counts start at zero for every slot. Being int, each one wraps past int.MaxValue only in an
    /// unchecked context.
    /// </summary>
    private readonly int[] rTimes = new int[9];
    private readonly Vector3[] growBase = new Vector3[9];
    private readonly Vector3[] growTip = new Vector3[9];
    /// <summary>
    /// The twelve plate slots line up with spineT, spineR, spNow and spWant. Bools start false and
    /// floats start 0 until set.
    /// </summary>
    private readonly float[] spHp = new float[12];
    private readonly float[] spMax = new float[12];
    private readonly float[] spGrowK = new float[12];
    private readonly bool[] spBroken = new bool[12];
    private readonly bool[] spRegrow = new bool[12];
    /// <summary>
    /// Four wound slots, aligned by index with WoundAt, WoundN, surfaceWounds, limbPort, woundBones
    /// and limbStage.
    /// </summary>
    private readonly Transform[] woundT = new Transform[4];
    private readonly Renderer[] woundR = new Renderer[4];
    private readonly Renderer[] woundGlowR = new Renderer[4];
    private float lastBoxT = -100f;
    /// <summary>
    /// -1 is never a valid array index, so it matches no box until a real index is stored.
    /// </summary>
    private int lastBox = -1;
    /// <summary>
    /// Starts at -10, already in the past for a clock beginning near zero, so a check for "before
    /// steadyUntil" fails at startup.
    /// </summary>
    private float steadyUntil = -10f;
    private float temperPace = 1f;
    private float nextChallengeAt = 8f;
    /// <summary>
    /// A distance cannot be negative, so -1 marks that no distance has been recorded yet.
    /// </summary>
    private float lastFoeDist = -1f;
    /// <summary>
    /// Keyed by UnitRef, so lookups depend on how UnitRef defines equality and hashing. Adding an
    /// existing key through the indexer overwrites its stored Vector3.
    /// </summary>
    private readonly Dictionary<UnitRef, Vector3> giantsSeen = new();
    private readonly List<UnitRef> fallen = new();
    /// <summary>
    /// Five cut slots, aligned by index with stumpPort, shedPort, cutRadius, tornFaces,
    /// retainedBone and shedBone.
    /// </summary>
    private readonly Transform[] cuts = new Transform[5];
    private readonly float[] lastInjury = new float[9];
    private readonly float[] bleedDue = new float[9];
    private readonly Vector3[] lastPort = new Vector3[9];
    private readonly bool[] portTracked = new bool[9];
    /// <summary>
    /// Four entries, matching the four names in woundBones. Values start at 0.
    /// </summary>
    private readonly int[] limbStage = new int[4];
    private float downSide = 1f;
    private float lastPin = -100f;
    // Set once the stare-down with a hydra has played.
    private bool staredDown;

    /// <summary>
    /// Nine ascending indices, each a valid index into the twelve-slot spine arrays (0 to 11),
    /// skipping 6, 8 and 10. The count of nine matches the length of the r* arrays.
    /// </summary>
    private static readonly int[] plateSlots = { 0, 1, 2, 3, 4, 5, 7, 9, 11 };
    /// <summary>
    /// These two strings are the prefixes of the side-specific names in retainedBone, shedBone and
    /// woundBones, such as "Left" in "LeftThigh".
    /// </summary>
    private static readonly string[] sides = { "Left", "Right" };

    /// <summary>
    /// Static, so one dictionary is shared by every Behemoth instance. Its entries live as long as
    /// the type does, so one stays until removed even after its component is destroyed. It is
    /// public, so code outside the class can find a Behemoth by int key.
    /// </summary>
    public static readonly Dictionary<int, Behemoth> ByHealth = new();

    private static readonly float[] BZ = { -0.8f, -0.2f, 0.6f, 1.5f, 2.5f, 3.3f, 3.9f };
    /// <summary>
    /// BRX, BUP and BDN each hold seven entries, read index by index together with BZ. BRX and BUP
    /// peak at index 4 (1.5 and 1.3), BDN at index 3 (1.3), and all three fall off toward both
    /// ends.
    /// </summary>
    private static readonly float[] BRX = { 0.6f, 1f, 1.25f, 1.4f, 1.5f, 1.25f, 0.8f };
    private static readonly float[] BUP = { 0.5f, 0.9f, 1.05f, 1.2f, 1.3f, 1.1f, 0.7f };
    private static readonly float[] BDN = { 0.5f, 0.95f, 1.2f, 1.3f, 1.25f, 1f, 0.6f };
    /// <summary>
    /// Shared across all instances. Negative infinity compares as earlier than any finite time, so
    /// a check against it passes on the first call.
    /// </summary>
    private static float nextBeImpact = float.NegativeInfinity;
    /// <summary>
    /// Nine entries, one per r* slot. They add up to 1.25, not 1, so they are not a partition of a
    /// whole.
    /// </summary>
    private static readonly float[] RShare = { 0.14f, 0.14f, 0.17f, 0.17f, 0.15f, 0.12f, 0.12f, 0.12f, 0.12f };
    /// <summary>
    /// WoundAt and WoundN pair by index with each other and with the four wound slots. Entries 2
    /// and 3 mirror across x = 0. The WoundN vectors are not all unit length: entry 0, (0, -1,
    /// 0.35), has length about 1.06.
    /// </summary>
    private static readonly Vector3[] WoundAt = {
      new Vector3(0f, -1.12f, 3f), new Vector3(0f, -1.22f, 1.3f),
      new Vector3(-1.42f, 0.1f, 2.1f), new Vector3(1.42f, 0.1f, 2.1f)
    };
    private static readonly Vector3[] WoundN = {
      new Vector3(0f, -1f, 0.35f), new Vector3(0f, -1f, 0f),
      new Vector3(-1f, 0.1f, 0f), new Vector3(1f, 0.1f, 0f)
    };
    /// <summary>
    /// Color(r, g, b) sets alpha to 1, so every color here is fully opaque. All but PulseHide have
    /// red at full strength; PulseHide has blue at full strength instead.
    /// </summary>
    private static readonly Color SpPlate = new(1f, 0.38f, 0.04f);
    private static readonly Color SpRed = new(1f, 0.16f, 0.05f);
    private static readonly Color SpOrange = new(1f, 0.5f, 0.1f);
    private static readonly Color SpGold = new(1f, 0.85f, 0.4f);
    private static readonly Color SpWhite = new(1f, 0.97f, 0.9f);
    private static readonly Color PulseHide = new(0.05f, 0.38f, 1f);
    /// <summary>
    /// Static arrays shared by every instance. Their Mesh and FxObj entries start null, so any use
    /// must expect an unfilled slot until one is assigned.
    /// </summary>
    private static readonly Mesh[] stainShapes = new Mesh[16];
    private static readonly FxObj[] pools = new FxObj[56];

    /// <summary>
    /// A fixed point cloud of Vector3 entries. Most points come in pairs that differ only in the
    /// sign of x, such as (0.243544, -0.647618, 1.169743) and (-0.243544, -0.647618, 1.169744).
    /// Several points lie on x = 0, so the set is close to mirror-symmetric.
    /// </summary>
    private static readonly Vector3[] headHull = {
      new Vector3(-0.635227f, -0.227889f, 0.395778f), new Vector3(-0.596421f, -0.264087f, 0.30877f),
      new Vector3(0.243544f, -0.647618f, 1.169743f), new Vector3(-0.107905f, 0.01858f, 0.931355f),
      new Vector3(-0.615117f, -0.0857f, 0.213701f), new Vector3(0.027059f, -0.626106f, 1.341012f),
      new Vector3(-0.298439f, -0.061117f, 0.912612f), new Vector3(0.049931f, -0.656704f, 1.337566f),
      new Vector3(0.005068f, -0.732343f, 1.294004f), new Vector3(-0.04579f, -0.640703f, 1.340156f),
      new Vector3(-0f, 0.48946f, 0.128826f), new Vector3(-0.2177f, 0.443381f, 0.121349f),
      new Vector3(0.130077f, 0.45714f, 0.143737f), new Vector3(0.231911f, -0.124364f, 1.012045f),
      new Vector3(0.300929f, -0.057255f, 0.907339f), new Vector3(0.216774f, 0.443595f, 0.123051f),
      new Vector3(-0.207169f, -0.679568f, 1.204716f), new Vector3(-0.262345f, 0.231223f, 0.577203f),
      new Vector3(0.315002f, -0.031153f, 0.866531f), new Vector3(0.343384f, 0.321203f, 0.337291f),
      new Vector3(0.511803f, 0.169173f, 0.303787f), new Vector3(0.594924f, -0.12172f, 0.403068f),
      new Vector3(-0.511333f, -0.115312f, 0.562683f), new Vector3(0.508917f, -0.197536f, 0.610913f),
      new Vector3(-0.34257f, 0.320845f, 0.337122f), new Vector3(-0.412208f, 0.359625f, 0.10918f),
      new Vector3(0.40759f, -0.327846f, 0.85852f), new Vector3(-0.406951f, -0.328084f, 0.859177f),
      new Vector3(0.000738f, -0.496549f, 1.333745f), new Vector3(0.124504f, -0.570636f, 1.330263f),
      new Vector3(0.091998f, -0.699844f, 1.301944f), new Vector3(0.105999f, -0.643417f, 1.320615f),
      new Vector3(0.23381f, -0.542299f, 1.225414f), new Vector3(0.511333f, -0.115312f, 0.562683f),
      new Vector3(-0.173027f, -0.655314f, 1.26518f), new Vector3(-0.25039f, -0.592901f, 1.21727f),
      new Vector3(0.171518f, -0.657134f, 1.265438f), new Vector3(-0.243544f, -0.647618f, 1.169744f),
      new Vector3(-0.264068f, -0.597176f, 1.176261f), new Vector3(-0.255507f, -0.661107f, 1.130747f),
      new Vector3(0.214085f, -0.625769f, 1.237961f), new Vector3(0.225694f, -0.573812f, 1.248595f),
      new Vector3(-0.601044f, -0.188834f, 0.2023f), new Vector3(-0.614794f, -0.139193f, 0.15531f),
      new Vector3(0.614793f, -0.139193f, 0.15531f), new Vector3(-0.605167f, -0.096249f, 0.124793f),
      new Vector3(0.615116f, -0.0857f, 0.213701f), new Vector3(-0.588717f, -0.027333f, 0.124767f),
      new Vector3(0.521624f, 0.186338f, 0.256392f), new Vector3(0.521412f, 0.215946f, 0.1872f),
      new Vector3(-0.521625f, 0.186338f, 0.256392f), new Vector3(-0.521412f, 0.215948f, 0.1872f),
      new Vector3(0.532312f, 0.189416f, 0.133817f), new Vector3(-0.532313f, 0.189416f, 0.133817f),
      new Vector3(-0.502234f, 0.221865f, 0.123796f), new Vector3(-0f, -0.768804f, 1.257802f),
      new Vector3(-0.064987f, -0.731474f, 1.289877f), new Vector3(-0.092302f, -0.700406f, 1.301782f),
      new Vector3(-0.091299f, -0.75329f, 1.27359f), new Vector3(0.147833f, -0.612896f, 1.313304f),
      new Vector3(0.583402f, -0.288437f, 0.36052f), new Vector3(0.588717f, -0.027333f, 0.124767f),
      new Vector3(0.182238f, 0.316453f, 0.477315f), new Vector3(0.219548f, -0.707064f, 1.147165f),
      new Vector3(-0.315086f, -0.031078f, 0.866434f), new Vector3(0.262204f, 0.231164f, 0.577392f),
      new Vector3(-0.219496f, -0.707386f, 1.147475f), new Vector3(0.412415f, 0.35952f, 0.108713f),
      new Vector3(0.502234f, 0.221865f, 0.123796f), new Vector3(0.482661f, 0.255687f, 0.211579f),
      new Vector3(0.489132f, 0.161792f, 0.351832f), new Vector3(-0.594924f, -0.12172f, 0.403068f),
      new Vector3(0.605167f, -0.096249f, 0.124792f), new Vector3(0.601044f, -0.188834f, 0.202301f),
      new Vector3(0.635114f, -0.228375f, 0.396816f), new Vector3(-0.583402f, -0.288437f, 0.360519f),
      new Vector3(-0.508917f, -0.197536f, 0.610913f), new Vector3(-0.105999f, -0.643417f, 1.320617f),
      new Vector3(-0.214086f, -0.625769f, 1.237962f), new Vector3(0.25039f, -0.592902f, 1.217269f),
      new Vector3(0.264068f, -0.597176f, 1.17626f), new Vector3(0.255507f, -0.661107f, 1.130746f),
      new Vector3(0.091299f, -0.75329f, 1.273589f), new Vector3(0.062524f, -0.729271f, 1.292973f),
      new Vector3(-0.192618f, 0.358023f, 0.400281f), new Vector3(-0.235528f, -0.542158f, 1.223819f),
      new Vector3(-0.511803f, 0.169173f, 0.303787f), new Vector3(0.10942f, 0.017599f, 0.932292f),
      new Vector3(0.207168f, -0.679568f, 1.204715f), new Vector3(0.596421f, -0.264087f, 0.308771f),
      new Vector3(0.478112f, 0.21967f, 0.300787f), new Vector3(-0.124504f, -0.570636f, 1.330263f),
      new Vector3(-0.231681f, -0.124849f, 1.011754f), new Vector3(-0.481695f, 0.256316f, 0.211722f),
      new Vector3(-0.147833f, -0.612896f, 1.313304f), new Vector3(-0.225694f, -0.573812f, 1.248597f),
      new Vector3(0.444333f, 0.243558f, 0.336026f), new Vector3(-0f, 0.421557f, 0.333927f),
      new Vector3(-0.034784f, -0.44785f, 1.306831f), new Vector3(-0f, 0.288395f, 0.595505f),
      new Vector3(0.23086f, 0.123759f, 0.741398f), new Vector3(0.000491f, 0.214176f, 0.702388f),
      new Vector3(3.2e-05f, 0.081631f, 0.876404f), new Vector3(-0.000828f, 0.028481f, 0.929802f),
      new Vector3(0.117737f, 0.109951f, 0.830962f), new Vector3(-0.489133f, 0.161792f, 0.351832f),
      new Vector3(0.015314f, -0.444086f, 1.311507f), new Vector3(0.170296f, -0.528156f, 1.298106f),
      new Vector3(-0.131252f, -0.487705f, 1.288562f), new Vector3(-0.170477f, -0.531009f, 1.298145f),
      new Vector3(-0.478112f, 0.21967f, 0.300787f), new Vector3(-0.441578f, 0.244889f, 0.339897f),
      new Vector3(0.333006f, 0.309024f, 0.385367f), new Vector3(0.000694f, 0.343927f, 0.512747f),
      new Vector3(-0f, 0.186493f, 0.741628f), new Vector3(-0.333162f, 0.309088f, 0.385026f),
      new Vector3(0.192056f, 0.357632f, 0.401455f), new Vector3(-0.11804f, 0.109993f, 0.830959f),
      new Vector3(-0.160972f, 0.261453f, 0.584765f), new Vector3(-0.230825f, 0.123588f, 0.741382f),
      new Vector3(0.084079f, -0.558273f, 0.530073f), new Vector3(-0.08408f, -0.558273f, 0.530073f),
      new Vector3(-0.046065f, -0.47569f, 0.430594f), new Vector3(0.046065f, -0.47569f, 0.430594f),
      new Vector3(-0.161302f, -0.800584f, 1.054737f), new Vector3(-0.156975f, -0.803008f, 1.059497f),
      new Vector3(0.161302f, -0.800584f, 1.054737f), new Vector3(0.156974f, -0.803008f, 1.059497f),
      new Vector3(-0.15623f, -0.802569f, 1.053913f), new Vector3(-0.142691f, -0.801989f, 1.087952f),
      new Vector3(-0.060955f, -0.825758f, 1.138633f), new Vector3(0.15623f, -0.802569f, 1.053913f),
      new Vector3(-0.208278f, -0.702298f, 0.796798f), new Vector3(-0.205767f, -0.699187f, 0.790597f),
      new Vector3(0.112269f, -0.812156f, 1.11803f), new Vector3(0.205766f, -0.699187f, 0.790597f),
      new Vector3(0.208277f, -0.702298f, 0.796798f), new Vector3(0.060954f, -0.825758f, 1.138633f),
      new Vector3(-0.060653f, -0.825423f, 1.134255f), new Vector3(0.060653f, -0.825423f, 1.134255f),
      new Vector3(-0.11227f, -0.812157f, 1.118029f), new Vector3(0.142691f, -0.801989f, 1.087952f)
    };

    /// <summary>
    /// Like headHull, most points here pair up with x negated, for example (0.168633, -0.668678,
    /// -0.006849) and (-0.168634, -0.668678, -0.006849). The order of the entries carries no
    /// visible pattern.
    /// </summary>
    private static readonly Vector3[] jawHull = {
      new Vector3(-0.722677f, -0.163122f, -0.161669f), new Vector3(-0.675391f, -0.169974f, -0.057939f),
      new Vector3(0.47638f, -0.497055f, -0.008012f), new Vector3(0.442448f, -0.448237f, -0.149134f),
      new Vector3(0.168633f, -0.668678f, -0.006849f), new Vector3(-0.168634f, -0.668678f, -0.006849f),
      new Vector3(-0f, -0.713088f, 0.075648f), new Vector3(-0.580529f, 0.130868f, -0.087516f),
      new Vector3(-0f, -0.210482f, -0.424852f), new Vector3(-0.442448f, -0.448237f, -0.149134f),
      new Vector3(0.395351f, -0.520809f, -0.090641f), new Vector3(0.653449f, -0.27084f, -0.196082f),
      new Vector3(0.493655f, -0.137603f, 0.235336f), new Vector3(0.204062f, -0.699902f, 0.651283f),
      new Vector3(-0.557268f, -0.001644f, 0.131016f), new Vector3(-0.204062f, -0.699902f, 0.651283f),
      new Vector3(-0.176046f, -0.825902f, 0.52148f), new Vector3(-0.063879f, -0.836913f, 0.760156f),
      new Vector3(0.059229f, -0.868014f, 0.721825f), new Vector3(0.058274f, -0.898164f, 0.670381f),
      new Vector3(0.086649f, -0.886677f, 0.599338f), new Vector3(-0.111624f, -0.85758f, 0.71559f),
      new Vector3(-0.145091f, -0.849644f, 0.637871f), new Vector3(-0f, -0.907722f, 0.672999f),
      new Vector3(-0.058275f, -0.898164f, 0.670381f), new Vector3(0.1691f, -0.841029f, 0.566415f),
      new Vector3(-0.172812f, -0.829821f, 0.598453f), new Vector3(-0.152148f, -0.849144f, 0.566123f),
      new Vector3(-0.124201f, -0.867531f, 0.593738f), new Vector3(0.501514f, -0.348515f, -0.199428f),
      new Vector3(0.67539f, -0.169974f, -0.057939f), new Vector3(0.615092f, -0.039134f, 0.071511f),
      new Vector3(-0.634203f, 0.076901f, -0.00125f), new Vector3(-0.620697f, -0.183293f, 0.038906f),
      new Vector3(0.634203f, 0.076902f, -0.00125f), new Vector3(-0.615092f, -0.039134f, 0.071511f),
      new Vector3(-0.651665f, -0.017304f, -0.007673f), new Vector3(0.620697f, -0.183293f, 0.038906f),
      new Vector3(0.629051f, 0.062213f, -0.121031f), new Vector3(0.614893f, 0.104467f, -0.080157f),
      new Vector3(-0.614893f, 0.104467f, -0.080156f), new Vector3(-0.601155f, 0.047127f, -0.180313f),
      new Vector3(0.15267f, -0.814419f, 0.687339f), new Vector3(0.176045f, -0.825902f, 0.52148f),
      new Vector3(-0f, -0.904464f, 0.59695f), new Vector3(0.471897f, -0.082725f, 0.236434f),
      new Vector3(-0.493655f, -0.137603f, 0.235336f), new Vector3(-0.476414f, -0.497424f, -0.00808f),
      new Vector3(-0.652246f, -0.270071f, -0.196932f), new Vector3(0.722822f, -0.162727f, -0.161637f),
      new Vector3(-0.678214f, -0.07602f, -0.224972f), new Vector3(0.145091f, -0.849645f, 0.637871f),
      new Vector3(0.580529f, 0.130868f, -0.087516f), new Vector3(0.601155f, 0.047128f, -0.180313f),
      new Vector3(0.557268f, -0.001643f, 0.131016f), new Vector3(-0.15267f, -0.814419f, 0.687339f),
      new Vector3(-0f, -0.872236f, 0.729702f), new Vector3(-0.05923f, -0.868014f, 0.721825f),
      new Vector3(-0.095085f, -0.887917f, 0.684976f), new Vector3(0.651579f, -0.017171f, -0.007713f),
      new Vector3(0.678217f, -0.075637f, -0.225009f), new Vector3(-0.632632f, 0.055764f, -0.118603f),
      new Vector3(-0.127449f, -0.805948f, 0.760701f), new Vector3(0.207148f, -0.76512f, 0.585866f),
      new Vector3(-0.395351f, -0.520809f, -0.090641f), new Vector3(0.098466f, -0.885477f, 0.688028f),
      new Vector3(-0.086649f, -0.886677f, 0.599338f), new Vector3(-0.501514f, -0.348516f, -0.199428f),
      new Vector3(0.126564f, -0.806183f, 0.760971f), new Vector3(-0.471897f, -0.082725f, 0.236434f),
      new Vector3(0.196849f, -0.803462f, 0.550267f), new Vector3(0.124201f, -0.867533f, 0.593738f),
      new Vector3(0.063979f, -0.837004f, 0.760207f), new Vector3(0.025229f, -0.4811f, 0.753476f),
      new Vector3(-0.030639f, -0.47742f, 0.752236f), new Vector3(-0.273456f, -0.283824f, 0.491936f),
      new Vector3(0.113313f, -0.68867f, 0.77178f), new Vector3(-0.113314f, -0.68867f, 0.77178f),
      new Vector3(0.214753f, -0.489793f, 0.632563f), new Vector3(0.03113f, -0.723087f, 0.77348f),
      new Vector3(-0.187406f, -0.577241f, 0.672576f), new Vector3(0.187406f, -0.577241f, 0.672576f),
      new Vector3(0.19153f, -0.592802f, 0.668051f), new Vector3(-0.03113f, -0.723087f, 0.77348f),
      new Vector3(-0.19153f, -0.592802f, 0.668051f), new Vector3(-0.214753f, -0.489793f, 0.632563f),
      new Vector3(-0.024558f, -0.752192f, 0.771924f), new Vector3(0.024558f, -0.752192f, 0.771924f)
    };

    /// <summary>
    /// Four offsets aligned with the wound slots. Entries 0 and 1 lie on x = 0, while entries 2 and
    /// 3 sit at roughly -1.43 and +1.43 with a shared z of 3.7837.
    /// </summary>
    private static readonly Vector3[] surfaceWounds = {
      new Vector3(0f, -0.169901f, 5.598817f), new Vector3(0f, -1.07639f, 3.7837f),
      new Vector3(-1.431065f, 1.063106f, 3.7837f), new Vector3(1.434768f, 1.113477f, 3.7837f)
    };
    /// <summary>
    /// Four entries on the wound-slot index. The first two are nearly identical, and the last two
    /// are near mirror images across x = 0.
    /// </summary>
    private static readonly Vector3[] limbPort = {
      new Vector3(-0f, 0.576351f, 0.62f), new Vector3(-0f, 0.576139f, 0.62f),
      new Vector3(-1.030207f, 0.250139f, 0.45f), new Vector3(1.036545f, 0.251678f, 0.45f)
    };
    /// <summary>
    /// Five entries on the cut-slot index. Entry 4 has the same x and y as shedPort entry 4 but a
    /// larger z (1.538036 against 0.022705).
    /// </summary>
    private static readonly Vector3[] stumpPort = {
      new Vector3(0.046841f, 0.088766f, 0.730849f), new Vector3(-0.053875f, 0.083302f, 0.740455f),
      new Vector3(-0.449971f, 0.018509f, 0.967669f), new Vector3(0.561778f, 0.004851f, 0.925422f),
      new Vector3(-0.001576f, 0.252619f, 1.538036f)
    };
    private static readonly Vector3[] shedPort = {
      new Vector3(0.205576f, 0.492337f, -0.023171f), new Vector3(-0.192145f, 0.478087f, -0.018052f),
      new Vector3(0.410504f, 0.206928f, 0.00761f), new Vector3(-0.488068f, 0.353425f, -0.000384f),
      new Vector3(-0.001576f, 0.252619f, 0.022705f)
    };
    /// <summary>
    /// One value per cut slot: the first two are close to 0.64, the last three fall between about
    /// 1.04 and 1.13.
    /// </summary>
    private static readonly float[] cutRadius = { 0.644f, 0.645f, 1.13f, 1.039f, 1.09f };
    /// <summary>
    /// Static and shared; one Mesh slot per cut, null until assigned.
    /// </summary>
    private static readonly Mesh[] tornFaces = new Mesh[5];
    /// <summary>
    /// Read together with shedBone: at each index the two names form a pair, for example index 2
    /// pairs "LeftThigh" with "LeftShin", and index 4 pairs "tail6" with "tail7".
    /// </summary>
    private static readonly string[] retainedBone = { "LeftUpperArm", "RightUpperArm", "LeftThigh", "RightThigh", "tail6" };
    private static readonly string[] shedBone = { "LeftForearm", "RightForearm", "LeftShin", "RightShin", "tail7" };
    /// <summary>
    /// The same four names, in the same order, as the first four entries of retainedBone, so index
    /// i here and index i there name the same bone.
    /// </summary>
    private static readonly string[] woundBones = { "LeftUpperArm", "RightUpperArm", "LeftThigh", "RightThigh" };
  }
}
