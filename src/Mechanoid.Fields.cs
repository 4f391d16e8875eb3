using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    // The mechanoid's working state that the other parts of the class read and write: scale and
    // heading, the limb and weapon rigs, the part damage tables, the mutant flesh and the timers
    // that pace the moves.
    internal partial class Mechanoid
    {
        // Registry keyed by the host health component's instance id; the damage hook looks the
        // mechanoid up here.
        public static readonly Dictionary<int, Mechanoid> ByHealth = new Dictionary<int, Mechanoid>();

        // Body scale, from the config in Init (0.4-3).
        private float S = 1f;
        // Flat heading and its right hand, refreshed every pose; headDir is the live snout line.
        private Vector3 fwd = Vector3.forward, right = Vector3.right, headDir = Vector3.forward;

        private readonly KaijuTerrain terrain = new KaijuTerrain();
        private readonly KaijuNav nav = new KaijuNav(1.9f, 10f);   // a body about 12 tall at S = 1, the chest 3.8 wide
        private readonly Sfx.Calls calls = new Sfx.Calls();
        private static readonly System.Random cueRandom = new System.Random();

        // Foes in reach (rebuilt by RefreshFoes) and the units held in the wires or jaws, with
        // where each is held.
        private readonly List<UnitRef> foes = new List<UnitRef>();
        private readonly List<UnitRef> carry = new List<UnitRef>();
        private readonly Vector3[] carryAt = new Vector3[12];

        // Gait: the planted feet and the crutch paws.
        private readonly Limb[] legs = { new Limb(), new Limb() };
        private readonly Limb[] paws = { new Limb(), new Limb() };

        // Arm and foot overrides: a move sets the aim and its weight, the pose eases toward them.
        private readonly float[] armW = new float[2], armWNow = new float[2];
        private readonly float[] footW = new float[2], footWNow = new float[2];
        private readonly Vector3[] armAim = new Vector3[2], armAimS = new Vector3[2];
        private readonly Vector3[] footAim = new Vector3[2], footAimS = new Vector3[2];
        private readonly Vector3[] handPos = new Vector3[2], shoulderPos = new Vector3[2], footPos = new Vector3[2];
        private readonly Vector3[] ultArmDir = new Vector3[2];

        // Shoulder cannons and back jets.
        private readonly Vector3[] muzzle = new Vector3[2], nozzle = new Vector3[2];
        private readonly Vector3[] podAim = new Vector3[2], podDir = new Vector3[2], podTop = new Vector3[2];
        private readonly float[] podGlow = new float[2], recoil = new float[2], recoilNow = new float[2], gunReady = new float[2];
        private readonly Gun[] gun = new Gun[2];
        private readonly Coroutine[] gunCo = new Coroutine[2];
        private readonly List<Missile> missiles = new List<Missile>();
        private readonly List<Frost> frost = new List<Frost>();
        private readonly List<Debris> debris = new List<Debris>();
        private readonly float[] wireReady = new float[8];

        // Model pieces, per side unless noted.
        private readonly Transform[] eyeT = new Transform[2], thighT = new Transform[2], shinT = new Transform[2], metaT = new Transform[2], footT = new Transform[2];
        private readonly Transform[] upperT = new Transform[2], foreT = new Transform[2], handT = new Transform[2], bladeT = new Transform[2];
        private readonly Transform[] doorT = new Transform[2], podT = new Transform[2];
        private readonly Transform[] tipBlade = new Transform[3];
        private readonly Transform[] kiryuTail = new Transform[23];   // one cuff per KiryuRest.TailLengths entry
        private readonly Renderer[] eyeRend = new Renderer[2], bladeRend = new Renderer[2], podRend = new Renderer[2];
        private readonly bool[] eyeOn = { true, true };
        private Color eyeCol = MePal.Melee;
        private float eyeFlashT = -100f;
        private readonly Vector3[] eyeTrail = new Vector3[2];
        private readonly float[] bladeOut = new float[2], bladeNow = new float[2];
        private Quaternion liveHeadAim = Quaternion.identity;

        // The tail chain: rest layout, simulated, previous step, posed goal, and what is drawn.
        private readonly Vector3[] tailPts = new Vector3[TailN], tailSim = new Vector3[TailN], tailPrev = new Vector3[TailN];
        private readonly Vector3[] tailRest = new Vector3[TailN], tailGoal = new Vector3[TailN];
        private readonly float[] tailRad = new float[TailN];
        private float curlR = 1f;

        // World bars: backing, HP, poise, energy, gun energy, eight part bars, rage.
        private readonly Renderer[] bars = new Renderer[14];
        // The hit-shapes and the part each one reports: head, chest, back vane, hips (the
        // chassis), the two hip sections and shins (legs), the two arms and the tail.
        private readonly Rigidbody[] boxRb = new Rigidbody[BoxN];
        private readonly SphereCollider[] boxCol = new SphereCollider[BoxN];
        private static readonly int[] BoxPart = { PHead, PChest, PBack, PChest, PLegL, PLegR, PLegL, PLegR, PArmL, PArmR, PTail };

        private Mode mode = Mode.Close;
        private float energy = 100f, gunEnergy = 75f, poise = 1f;
        private float cineRoar = -1f;

        // Parts: lost, regrown as flesh, health, when they grow back and how far they have grown.
        private readonly bool[] gone = new bool[PartN], organic = new bool[PartN];
        private readonly float[] partHp = new float[PartN], partMax = new float[PartN], regrowAt = new float[PartN], growK = new float[PartN];
        // Each part's share of max health: pack, tail, arms, legs, chassis, head.
        private static readonly float[] PartShare = { 0.25f, 0.18f, 0.15f, 0.15f, 0.2f, 0.2f, 0.6f, 0.16f };
        private int lastPart = -1;
        private float lastPartT = -100f;

        // Mutant flesh.
        private readonly List<Renderer>[] oRend = new List<Renderer>[PartN];
        private readonly List<Renderer> veins = new List<Renderer>();
        private readonly Transform[] oEye = new Transform[2];
        private readonly Renderer[] oEyeR = new Renderer[2];
        private readonly MutantSkin[] mutantLimbs = new MutantSkin[4];   // arms 0-1, legs 2-3
        private readonly Transform[] spineT = new Transform[SpineN];
        private readonly Renderer[] spineR = new Renderer[SpineN], spineHalo = new Renderer[SpineN];
        private readonly float[] spineGrow = new float[SpineN], spineLit = new float[SpineN], spineNow = new float[SpineN], spineAt = new float[SpineN];
        private readonly Vector3[] spineTip = new Vector3[SpineN];

        // The behemoth apparition of the rage.
        private readonly Transform[] appArm = new Transform[6], appEye = new Transform[2], appQuill = new Transform[9];
        private readonly List<Renderer> appR = new List<Renderer>();
        private float appEyeOpen, appEyeWant;

        // Damage taken over the last seconds (time, amount) and what the ultimate dealt per unit.
        private readonly Queue<Vector2> dmgLog = new Queue<Vector2>();
        private readonly Dictionary<int, float> ultDealt = new Dictionary<int, float>();

        private Color beamCol = MePal.Beam;
        private float beamSeenAt = -100f;

        // Move timers.
        private float rageStartAt = -100f, berserkAt = -100f, ejectAt = -1f;
        private int lastImpact = -1, lastRoar = -1;
        private float lastAngry = -100f, lastBCharge = -100f, lastBite = -100f, lastBlast = -100f, lastCharge = -100f;
        private float lastDesperate = -100f, lastFeint = -100f, lastFreeze = -100f, lastGather = -100f, lastGrasp = -100f;
        private float lastGuard = -100f, lastParry = -100f, lastRageDodge = -100f, lastRush = -100f, lastStorm = -100f;
        private float lastSwing = -100f, lastTackle = -100f, lastThrow = -100f, lastWeave = -100f, lastWires = -100f, lastWrestle = -100f;

        private static readonly Color RedLock = new Color(1f, 0.12f, 0.08f);
        // The raised, tilted breast frame on the torso, at the chest landmark.
        private static readonly Vector3 ChestAt = KiryuRest.Chest;
        private const float BiteTurn = 240f;
    }
}
