using System.Collections.Generic;
using UnityEngine;

namespace FennoVio {
    internal partial class Orga : MonoBehaviour, IKaiju, IBeamEvader, IClashRole, IClashSwatter {
        public static readonly Dictionary<int, Orga> ByHealth = new Dictionary<int, Orga>();
        private static readonly string[] BoneName = { "Pelvis", "Thorax", "Neck", "Skull", "Mandible", "ArmL", "ForearmL", "HandL", "ArmR", "ForearmR", "HandR", "ThighL", "ShinL", "FootL", "ThighR", "ShinR", "FootR", "Tail0", "Tail1", "Tail2", "Tail3", "Tail4" };
        /// <summary>
        /// Parent bone of each index, -1 for the Pelvis root. Every parent index is lower than its
        /// child's, so walking 0..21 in order reaches a parent before any of its children.
        /// </summary>
        private static readonly int[] Parent = { -1, 0, 1, 2, 3, 1, 5, 6, 1, 8, 9, 0, 11, 12, 0, 14, 15, 0, 17, 18, 19, 20 };
        /// <summary>
        /// One radius per tail point. Six points bracket the five tail bones Tail0..Tail4, which is
        /// why tailP, tailPrev, tailFk and tailGround hold six entries and tailFkRot holds five.
        /// </summary>
        private static readonly float[] TailRad = { 1.3f, 1.1f, 0.9f, 0.7f, 0.5f, 0.35f };
        /// <summary>
        /// Times in seconds, seeded at -100 so each one lies well before any game time.
        /// </summary>
        private float lastHammer = -100f, lastBite = -100f, lastStomp = -100f, lastSweep = -100f;
        private float lastLeap = -100f, lastGrab = -100f, lastBackhand = -100f, lastAbsorb = -100f;
        private float lastWrestle = -100f, lastStagger = -100f, lastDown = -100f, lastBlock = -100f;
        private float neckLen = 1f;
        private readonly Sfx.Calls calls = new Sfx.Calls();
        private readonly List<UnitRef> foes = new List<UnitRef>(64);

        /// <summary>
        /// Index into the 13-entry part arrays below. It starts at 1, and its time starts far in
        /// the past.
        /// </summary>
        private int hitPart = 1;
        private float hitPartAt = -100f;

        /// <summary>
        /// Per-bone arrays, sized to the 22 entries of BoneName and sharing its indices.
        /// </summary>
        private readonly Transform[] boneT = new Transform[22], gapeT = new Transform[22];
        private readonly Vector3[] restHead = new Vector3[22], restOff = new Vector3[22], restAxis = new Vector3[22];
        private readonly Quaternion[] restRot = new Quaternion[22];
        private readonly Quaternion[] local = new Quaternion[22], world = new Quaternion[22];
        private readonly Vector3[] joint = new Vector3[22];
        private readonly float[] stretch = new float[22], boneK = new float[22];
        private readonly Renderer[] barDna = new Renderer[10];
        private float S = 1f; private Vector3 headDir = Vector3.forward;
        /// <summary>
        /// In the arm arrays, index 0 is the left side and 1 is the right. The attack poses push
        /// index 0 along -right.
        /// </summary>
        private readonly Vector3[] armAim = new Vector3[2]; private readonly float[] armW = new float[2], fist = new float[2], armSnap = new float[2];
        private readonly OrSpring[] armWS = new OrSpring[2], fistS = new OrSpring[2];
        private readonly OrSpring3[] armS = new OrSpring3[2];
        private readonly bool[] armSet = new bool[2];

        private class Limb {
            public Vector3 cur, from, to;
            public float stepT = -1f, still = 0f, dur = 0.5f;
            public bool set;
        }
        private readonly Limb[] limbs = new[] { new Limb(), new Limb(), new Limb(), new Limb() };
        private readonly bool[] legHold = new bool[2];
        private readonly bool[] support = new bool[4];

        private readonly KaijuTerrain terrain = new KaijuTerrain();
        private readonly KaijuNav nav = new KaijuNav(2.2f, 12f);

        private readonly Rigidbody[] boxRb = new Rigidbody[10];
        private readonly SphereCollider[] boxCol = new SphereCollider[10];

        private readonly Vector3[] tailP = new Vector3[6], tailPrev = new Vector3[6];
        private readonly Vector3[] tailFk = new Vector3[6];
        private readonly float[] tailGround = new float[6];
        private readonly Quaternion[] tailFkRot = new Quaternion[5];
        private readonly List<UnitRef> tailHits = new List<UnitRef>(10);

        private readonly Vector3[] eyeC = new Vector3[2], eyeOut = new Vector3[2];
        private readonly float[] eyeR = { 0.26f, 0.26f };
        private readonly Transform[] eyeHalo = new Transform[2], lidUp = new Transform[2], lidLo = new Transform[2];
        private float blinkT = -1f;
        private float eyeGlow = 1f;
        private float cineRoar = -1f;

        /// <summary>
        /// dna, mutated, grow and barDna share 10 slots by index.
        /// </summary>
        private readonly int[] dna = new int[10];
        private readonly bool[] mutated = new bool[10];
        private readonly float[] grow = new float[10];
        private float lastBreath = -100f, lastGravity = -100f, lastFlight = -100f, lastSpin = -100f, lastShell = -100f;
        private readonly Mesh[] gWingMesh = new Mesh[2];
        private readonly List<Vector3>[] gWingV = new List<Vector3>[2];
        private readonly KaijuLighting[] gWingLit = new KaijuLighting[2];
        private readonly Renderer[] gWingR = new Renderer[2];
        private readonly Transform[] spikeT = new Transform[10];
        private readonly Vector3[] pathP = new Vector3[7], pathU = new Vector3[7];
        private readonly Vector3[] pathP4 = new Vector3[4], pathU4 = new Vector3[4];
        private readonly Vector3[] pathP6 = new Vector3[6], pathU6 = new Vector3[6];
        private readonly float[] plateGlow = new float[12];
        private readonly HyBolt[] gravBolt = new HyBolt[1];
        private float beamSeenAt = -100f;
        private Color beamCol = Color.white;
        private float lastScythe = -100f, lastScales = -100f, lastErupt = -100f, lastSpew = -100f, lastZero = -100f;

#if ORGA_SECOND_COPIES // Graft stands in Orga.DnaMutations.cs; this copy stays out of the build.
        private sealed class Graft { public ModelSkin skin; public string[] names; public Vector3[] p; public Quaternion[] r; public Vector3[] sc; public bool shown; }
#endif
        /// <summary>
        /// Bones owned by each of the 13 parts, in the same order as PartShare and the part arrays.
        /// Parts 0 and 1 own no bones. Part 12 is Tail2..Tail4.
        /// </summary>
        private static readonly int[][] PartBones = {
            new int[0], new int[0],
            new[] { 3, 4 },
            new[] { 4 }, new[] { 5, 6, 7 }, new[] { 8, 9, 10 },
            new[] { 6, 7 }, new[] { 9, 10 }, new[] { 7 }, new[] { 10 },
            new[] { 12, 13 }, new[] { 15, 16 }, new[] { 19, 20, 21 }
        };
        /// <summary>
        /// Other part indices listed for each part. For the limbs these are the smaller parts
        /// nested inside. For example, part 4 (bones 5, 6, 7) lists part 6 (bones 6, 7) and part 8
        /// (bone 7).
        /// </summary>
        private static readonly int[][] PartWith = {
            new int[0], new int[0],
            new[] { 0, 1, 3 },
            new int[0], new[] { 6, 8 }, new[] { 7, 9 },
            new[] { 8 }, new[] { 9 }, new int[0], new int[0],
            new int[0], new int[0], new int[0]
        };
        private readonly List<Wound> wounds = new List<Wound>(48);
        private readonly List<Piece> pieces = new List<Piece>(8);

        private sealed class Wound {
            public int part;
            public int bone;
            public int kind;
            public Vector3 off;
            public Vector3 n;
            public Vector3 lp;
            public Quaternion lr;
            public float size;
            public Transform t;
            public bool onPiece, cap;
        }
        private sealed class Piece {
            public int part;
            public int bone;
            public Transform t;
            public Mesh mesh;
            public LineRenderer[] fromHim = new LineRenderer[4], fromIt = new LineRenderer[3];
            public Vector3[] seedHim = new Vector3[4], seedIt = new Vector3[3];
            public Vector3 v, spin, axis;
            public Quaternion captured;
            public float lie, age, crawl, phase, size, rad;
            public float orgaReach, ownReach;
            public float pullT, pullDur, knitT, groundAt;
            public int state;
            public bool landed, low, ready;
            public Vector3 pullFrom;
            public Wound cutFace;
        }

        /// <summary>
        /// Per-bone values, non-zero only at Skull and at the chain tips: Mandible, both hands,
        /// both feet and Tail4.
        /// </summary>
        private static readonly float[] EndLen = { 0, 0, 0, 3.23f, 2.09f, 0, 0, 4.02f, 0, 0, 4.02f, 0, 0, 6.43f, 0, 0, 6.43f, 0, 0, 0, 0, 2.4f };
        /// <summary>
        /// Per-bone radius on the same 22 indices. The tail entries here differ from TailRad, which
        /// belongs to the six tail points.
        /// </summary>
        private static readonly float[] BoneRad = { 1.6f, 2.0f, 1.2f, 1.25f, 0.8f, 0.95f, 0.8f, 0.75f, 0.95f, 0.8f, 0.75f, 1.2f, 0.9f, 0.7f, 1.2f, 0.9f, 0.7f, 1.3f, 1.1f, 0.95f, 0.8f, 0.55f };
        internal static readonly Color CinemaColor = new Color(0.10f, 0.18f, 0.55f);
        private static readonly Color OvSap = new Color(0.74f, 0.95f, 0.18f), OrPsy = new Color(0.75f, 0.45f, 1f);

        private sealed class OVine {
            public ModelSkin skin; public readonly Vector3[] p = new Vector3[11];
            public bool shown = true, set, dead;
            public UnitRef target;
            public Vector3 strikeTo, cocked;
            public float grow, regrowAt, cd, phase, side, height;
            public float st;
            public int state;
        }
        private readonly OVine[] ovines = new OVine[4];
        private float ovHpSeen = -1f;

        private float lastTkSlam = -100f, lastTkBarrage = -100f;

        /// <summary>
        /// Share for each part, by part index. Mirrored left and right parts get equal shares, and
        /// the 13 values total 1.23.
        /// </summary>
        private static readonly float[] PartShare = { 0.03f, 0.03f, 0.16f, 0.07f, 0.14f, 0.14f, 0.09f, 0.09f, 0.06f, 0.06f, 0.13f, 0.13f, 0.10f };
        /// <summary>
        /// All part arrays are indexed 0..12, like PartShare and PartBones.
        /// </summary>
        private readonly float[] partHp = new float[13], partMax = new float[13], partGrow = new float[13];
        private readonly bool[] partGone = new bool[13];
        private readonly float[] partBack = new float[13];
        private readonly int[] partStage = new int[13];
        private readonly float[] partGoneAt = new float[13];
        private float lastHurtAt = -100f;
        private readonly bool[] eyeShown = { true, true };

        private readonly List<UnitRef> caught = new List<UnitRef>(32);
        private readonly Vector3[] strandPts = new Vector3[10];
        private Vector3 hangD = Vector3.down;
        private readonly List<UnitRef> handful = new List<UnitRef>(20);
        private int handSide = 1;

        private static readonly Vector3 OrHeadOff = new Vector3(0.006f, -0.939f, 2.138f);
        private static readonly Matrix4x4 GapeFromOld = MatrixOf(new float[] { 0.69309f, 0f, 0f, 0f, 0f, 0.69309f, 0f, 0f, 0f, 0f, 0.69309f, 0f, -0f, 2.93548f, 2.96193f, 1f });
    }
}
