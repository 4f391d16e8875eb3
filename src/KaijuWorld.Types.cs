/*
 * Declares the fields and nested record types of the partial KaijuWorld MonoBehaviour. Debris
 * pieces are held in a reusable stack plus flying, rubble and shatter lists. Structures have voxel
 * grids split into mesh chunks, and grounds have height grids split into patches. Props sit in a
 * dictionary of lists keyed by long, plus a separate list, and are linked to solids and
 * structures. Lists of hidden renderers, disabled colliders and LOD groups, saved poses, swapped
 * terrain data and created objects and assets record what the class changes in the scene. Colors,
 * raycast buffers and lowercase word tables are static, so every instance shares them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FennoVio {
    internal sealed partial class KaijuWorld : MonoBehaviour {
        /// <summary>
        /// Piece is a sealed class, so pool, flying, rubble and shatterQ hold references: one Piece
        /// can sit in several of them at once, and a field changed through one is seen through all.
        /// </summary>
        private readonly Stack<Piece> pool = new Stack<Piece>();
        /// <summary>
        /// Capacities of 256 and 1024 only reserve storage. The lists start empty and grow past
        /// those sizes when needed.
        /// </summary>
        private readonly List<Piece> flying = new List<Piece>(256);
        private readonly List<Piece> rubble = new List<Piece>(1024);
        private readonly List<Piece> shatterQ = new List<Piece>();
        /// <summary>
        /// -1 is outside Unity's layer range of 0 to 31, so it cannot be taken for a real layer
        /// index.
        /// </summary>
        private int groundLayer = -1;
        private readonly List<Heap> heaps = new List<Heap>();

        private sealed class Piece {
            public GameObject go; public Transform tr; public MeshRenderer mr; public Rigidbody rb;
            public BoxCollider box; public MeshCollider hull; public Mesh mesh;
            public KaijuPieceHit hit; public Vox vox; public int[] cells;
            public int gen;
            public int verts;
            public float age;
            public float fx;
            public float hurtT;
            public float size;
            public float dustT;
            public bool hot, big;
            public float stillT, settledAt;
            public bool settled, queued;
            public float chainT;
            public float trailT;
            public Vector3 hitAt;
        }

        private sealed class Heap {
            public GameObject go; public Mesh mesh; public MeshCollider mc;
            public int verts; public Vox vox;
        }
        /// <summary>
        /// A fixed array of 32, so any query written into it can report at most 32 colliders.
        /// hurtSeen, as a HashSet, holds each UnitRef at most once.
        /// </summary>
        private readonly Collider[] hurtCols = new Collider[32];
        private readonly HashSet<UnitRef> hurtSeen = new HashSet<UnitRef>();

        // ---------------------------------------------------------------- motion

        private sealed class Mover {
            public int kind;
            public Transform t;
            public Prop p;
            public Vector3 pivot, axis, p0, dir;
            public Quaternion r0;
            public float ang, vel, len, maxAng, k, dur, depth, tilt, fx;
            public Color tone;
        }
        /// <summary>
        /// Keyed by the Material reference itself, so two materials with the same settings still
        /// get separate entries.
        /// </summary>
        private readonly Dictionary<Material, Color> tones = new Dictionary<Material, Color>();
        private readonly List<Mover> movers = new List<Mover>();

        private sealed class Burn {
            public Vector3 at, local;
            public Transform t;
            public bool follows;
            public float until, size, fx, sfx, born;
        }
        private readonly List<Burn> burns = new List<Burn>();
        private readonly Dictionary<UnitRef, Vector3> pushLast = new Dictionary<UnitRef, Vector3>();

        private sealed class Mark {
            public FxObj o;
            public Vector3 at;
            public float r;
            public bool scar, thermal;
        }

        // ---------- ground ----------

        private sealed class GChunk {
            public int x0, z0, x1, z1;
            public Mesh mesh;
            public MeshCollider mc;    // this patch's own surface, rebuilt from the mesh when it changes
            public bool dirty;
        }

        private readonly List<Leaf> leaves = new List<Leaf>();
        private readonly HashSet<Transform> propTs = new HashSet<Transform>();
        private readonly Dictionary<Transform, bool> lively = new Dictionary<Transform, bool>();

        private readonly Dictionary<Transform, float> propBaseY = new Dictionary<Transform, float>();

        private sealed class Leaf {
            public MeshFilter mf;
            public Renderer r;
            public Mesh orig, copy;
            public Vector3[] v0, v;
            public bool hidden, decor, based, skip;
            public Behaviour fader;
        }

        private readonly Dictionary<GameObject, float> slabFloor = new Dictionary<GameObject, float>();

        /// <summary>
        /// reRubble, regrounds and cracks share the Later record of a point, a radius R and a time.
        /// </summary>
        private readonly List<Later> reRubble = new List<Later>();
        private readonly List<Ground> grounds = new List<Ground>();

        /// <summary>
        /// cols, ids and waiting are readonly and created with each Ground, so they are never null;
        /// only their contents change.
        /// </summary>
        private sealed class Ground {
            public Renderer r;
            public LODGroup lod;
            public Bounds b;
            public float s, ox, oz;
            public int nx, nz, cx, cz;
            public float[] h, h0, edge;
            public Color32[] pix;
            public int tw, th;
            public Texture2D tex;
            public Material mat;
            public GameObject root;
            public GameObject slabRoot;
            public GChunk[] chunks;
            public int layer;
            public bool ready, shown, failed;
            public readonly List<Collider> cols = new List<Collider>();
            public readonly HashSet<int> ids = new HashSet<int>();
            public readonly List<Dig> waiting = new List<Dig>();
        }

        /// <summary>
        /// Dig, Later, Impact, Pending, Pose, Swap, Recent and SavedLayer are value types. Reading
        /// one from a List returns a copy, so a changed field only persists once the whole value is
        /// written back through the indexer.
        /// </summary>
        private struct Dig {
            public Vector3 a, b, dir;
            public float R, depth, power;
            public int kind;
            public float seed;
        }

        private struct Later { public Vector3 at; public float R, time; }

        private readonly Dictionary<int, Ground> groundOf = new Dictionary<int, Ground>();

        private readonly List<Later> regrounds = new List<Later>();
        private readonly List<Later> cracks = new List<Later>();
        private readonly List<GameObject> slabs = new List<GameObject>();
        private readonly List<Vector3> slabSites = new List<Vector3>();

        // Reusable buffers for rebuilding a chunk's mesh and normals.
        private readonly List<Vector3> gv3 = new List<Vector3>(50 * 50), gn3 = new List<Vector3>(50 * 50);
        /// <summary>
        /// guv matches the 50 * 50 = 2500 entry capacity of gv3 and gn3, and gtri reserves 14000
        /// indices up front.
        /// </summary>
        private readonly List<Vector2> guv = new List<Vector2>(50 * 50);
        private readonly List<int> gtri = new List<int>(14000);
        private readonly List<Vector4> scarSites = new List<Vector4>();

        // ---------------------------------------------------- structural destruction

        private struct Impact {
            public Vox x;
            public Vector3 at, dir;
            public float R, power;
        }
        private readonly List<Vox> voxes = new List<Vox>();

        private sealed class Chunk {
            public int x0, y0, z0, x1, y1, z1;
            public GameObject go;
            public Mesh mesh;
            public MeshCollider mc;
            public MeshRenderer mr;
            public bool dirty;
        }

        // A cell's state in Vox.s: 1 solid, 2 hollow inside, 3 to 5 wounded (struck, burnt,
        // frozen), 6 solid but failing (it falls once its delay is over), 7 fallen away as dust.
        private enum S : byte { Solid = 1, FAlt = 6, Dust = 7 }

        /// <summary>
        /// Each Vox allocates its fixed arrays when created: five ndc matrices and five pix slots,
        /// but six entries in each of rx, ry, rw and rh.
        /// </summary>
        private sealed class Vox {
            public Struct st;
            public Quaternion q;
            public Vector3 o;
            public float v;
            public int nx, ny, nz;
            /// <summary>
            /// s holds S values as raw bytes. A freshly allocated array reads 0 in every cell,
            /// which is none of the listed states, and only 1, 6 and 7 have names in S.
            /// </summary>
            public byte[] s, d;
            public int[] ground;
            public int aw, ah;
            public int ppv;
            public Texture2D atlas;
            public readonly Matrix4x4[] ndc = new Matrix4x4[5];
            public readonly int[] rx = new int[6], ry = new int[6], rw = new int[6], rh = new int[6];
            public readonly Color32[][] pix = new Color32[5][];
            public Color tone = new Color(0.55f, 0.5f, 0.45f, 1f);
            /// <summary>
            /// Flattens a cell with x varying fastest, then y, then z. With nx = 4 and ny = 3, I(1,
            /// 2, 1) = 1 + 4 * (2 + 3 * 1) = 21. Indices are not checked, so an out-of-range i or j
            /// lands on a different cell instead of failing.
            /// </summary>
            public int I(int i, int j, int k) { return i + nx * (j + ny * k); }
            public Material mat;
            public GameObject root;
            public Chunk[] chunks;
            public int cx, cy, cz;
            public bool ready, shown;
            public readonly HashSet<int> own = new HashSet<int>();
            public bool connDirty;
            public float connT;
            public int solid0, solidNow;
            public int[] mark;
            public int stamp;
            public float ramT;
            public int layer;
        }
        private readonly Dictionary<int, Vox> colVox = new Dictionary<int, Vox>();
        /// <summary>
        /// 31 is the highest of Unity's 32 layers.
        /// </summary>
        private int isoLayer = 31;
        /// <summary>
        /// lights and savedLights start as empty arrays rather than null, so loops over them run
        /// zero times until they are filled.
        /// </summary>
        private Light[] lights = new Light[0];
        private readonly List<SavedLayer> savedLayers = new List<SavedLayer>();
        private bool[] savedLights = new bool[0];            // were they switched on?

        private struct SavedLayer { public GameObject go; public int layer; }
        private readonly List<GameObject> isoGos = new List<GameObject>();
        private readonly List<LODGroup> isoLods = new List<LODGroup>();

        private bool[] gb = new bool[0];

        private float[] gv = new float[0];
        private byte[] gc = new byte[0];

        private UnityEngine.Vector3[] cvPos = new UnityEngine.Vector3[0];
        private int[] cvStamp = new int[0];

        /// <summary>
        /// The vertex, normal and UV lists reserve 8192 entries each, and mt reserves 12288
        /// indices, which is 1.5 times 8192.
        /// </summary>
        private readonly List<UnityEngine.Vector3> mv = new List<UnityEngine.Vector3>(8192);
        private readonly List<UnityEngine.Vector3> mn = new List<UnityEngine.Vector3>(8192);
        private readonly List<UnityEngine.Vector2> mu = new List<UnityEngine.Vector2>(8192);
        private readonly List<int> mt = new List<int>(12288);
        private readonly List<int> removed = new List<int>(2048);
        private readonly List<int> cracked = new List<int>(1024);
        private readonly List<Pending> pending = new List<Pending>();
        private readonly List<Impact> impacts = new List<Impact>();
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        private int[] queue = new int[0];

        private struct Pending {
            public Struct st;
            public Vector3 a, b, dir;
            public float R, power, squash;
            public Harm harm;
            public Blow blow;
        }

        private readonly List<Failing> failing = new List<Failing>();

        private sealed class Failing {
            public Vox x;
            public List<int> comp;
            public bool buckle;
            public Vector3 gc;
            public float at;
            public float fx;
        }

        private readonly List<Prop> props = new List<Prop>(1024);
        private readonly List<Struct> structs = new List<Struct>(256);

        /// <summary>
        /// left starts at 1 and stamp at 0. solids is readonly and created with each Prop, so it is
        /// never null.
        /// </summary>
        private sealed class Prop {
            public Renderer r;
            public MeshFilter mf;
            public Transform t;
            public Bounds b;
            public string nm;
            public float size, minH, maxH;
            public bool tree, batched, movable, gone;
            public LODGroup lod;
            public Renderer[] lodOthers;
            public int stamp;
            public float touchT;
            public Struct st;
            public int uf;
            public readonly List<Solid> solids = new List<Solid>(2);
            public float left = 1f;
        }

        /// <summary>
        /// Prop.solids and Solid.props refer to each other, as do Prop.st and Struct.props, so each
        /// relation can be followed from either side.
        /// </summary>
        private sealed class Solid {
            public Collider c;
            public bool off;
            public readonly List<Prop> props = new List<Prop>(2);
        }

        /// <summary>
        /// density starts at 1, gaveT at -10 and hitStamp at 0. The props list is readonly and
        /// created with each Struct.
        /// </summary>
        private sealed class Struct {
            public Bounds b;
            public Vox vox;
            public bool failed, tree, hollow;
            public int hitStamp;
            public float size, stress, stressT;
            public readonly List<Prop> props = new List<Prop>(4);
            public float density = 1f;
            public float gaveT = -10f;
        }

        private readonly Dictionary<long, List<Prop>> grid = new Dictionary<long, List<Prop>>();
        private readonly List<Prop> huge = new List<Prop>();        // props we'd otherwise miss entirely
        private readonly Dictionary<int, Solid> solidOf = new Dictionary<int, Solid>();

        // ---------------------------------------------------------------- hiding

        private readonly List<Renderer> hidR = new List<Renderer>();
        private readonly List<Collider> offC = new List<Collider>();
        private readonly List<LODGroup> offL = new List<LODGroup>();

        /// <summary>
        /// poses is a list and can hold repeats, while posed holds each Transform at most once.
        /// </summary>
        private struct Pose { public Transform t; public Vector3 p; public Quaternion r; public Vector3 s; }
        private readonly List<Pose> poses = new List<Pose>();
        private readonly HashSet<Transform> posed = new HashSet<Transform>();

        /// <summary>
        /// GameObjects and other UnityEngine.Object assets are kept in separate lists.
        /// </summary>
        private readonly List<GameObject> made = new List<GameObject>();
        private readonly List<UnityEngine.Object> madeAssets = new List<UnityEngine.Object>();

        /// <summary>
        /// Each entry pairs a Terrain with two TerrainData references, orig and clone.
        /// </summary>
        private struct Swap { public Terrain t; public TerrainData orig, clone; }
        private readonly List<Swap> swaps = new List<Swap>();

        private struct Recent { public Vector3 at; public float time, R; }
        private readonly List<Recent> recent = new List<Recent>(16);
        private readonly Dictionary<int, float> beamNext = new Dictionary<int, float>();

        private readonly List<Prop> near = new List<Prop>(64);

        private readonly Dictionary<UnitRef, Vector3> lastAt = new Dictionary<UnitRef, Vector3>();
        /// <summary>
        /// BodyTrack is a class, so tracks holds references and fields changed through a looked-up
        /// entry persist, unlike the struct records above.
        /// </summary>
        private sealed class BodyTrack { public Vector3 carveAt; public float carveT; public float standH, vy; public bool airborne; }
        private readonly Dictionary<UnitRef, BodyTrack> tracks = new Dictionary<UnitRef, BodyTrack>();
        private readonly List<Vector3> giants = new List<Vector3>(8);

        /// <summary>
        /// Static, so every KaijuWorld instance shares this buffer of eight hits, as it does gHits
        /// (24) and downHits (32).
        /// </summary>
        private static readonly RaycastHit[] footHits = new RaycastHit[8];
        private static readonly Color DustBase = new Color(0.78f, 0.74f, 0.66f, 1f);
        private static readonly Color Grey = new Color(0.52f, 0.48f, 0.42f, 1f);
        /// <summary>
        /// marks and scars are static lists, so they are shared by all instances and keep their
        /// contents until something clears them.
        /// </summary>
        private static readonly List<Mark> marks = new List<Mark>();
        private static readonly List<FxObj> scars = new List<FxObj>();
        private static readonly Color SmokeA = new Color(0.14f, 0.13f, 0.12f, 0.6f);
        private static readonly Color SmokeB = new Color(0.34f, 0.33f, 0.32f, 0.18f);
        /// <summary>
        /// Static but not readonly, so one mutable vector is shared by all instances. It has no
        /// vertical part, and its length is sqrt(0.6² + 0.35²) ≈ 0.69.
        /// </summary>
        private static Vector3 wind = new Vector3(0.6f, 0f, 0.35f);
        /// <summary>
        /// All entries in these word tables are lowercase. Some words appear in more than one
        /// table, such as "stone" in Masonry and Rocky, "grass" in LeafWords and Rocky, and "bush"
        /// in LeafWords and Trees, so a single name can match several tables.
        /// </summary>
        private static readonly string[] Timber = { "wood", "barn", "hut", "fence", "cabin", "shed", "tent", "cart", "wagon", "crate", "barrel", "plank", "palisade", "stall", "dock", "pier", "boat", "ship", "mill" };
        private static readonly string[] Masonry = { "stone", "castle", "church", "temple", "tower", "fort", "keep", "brick", "pillar", "column", "statue", "obelisk", "pyramid", "monument", "wall", "arch", "ruin", "concrete" };
        private static readonly string[] LeafWords = { "grass", "foliage", "flower", "bush", "weed", "fern", "plant", "reed", "clover", "shrub", "leaves", "tuft", "straw", "hay", "crop", "wheat", "corn" };
        private static readonly RaycastHit[] gHits = new RaycastHit[24];
        private static readonly RaycastHit[] downHits = new RaycastHit[32];
        private static readonly Vector3[] Look = { Vector3.right, Vector3.left, Vector3.forward, Vector3.back, Vector3.down };
        /// <summary>
        /// Read together, EA[n] and EB[n] give twelve index pairs over 0 to 7. In each pair the two
        /// indices differ in exactly one bit, with four pairs for each of the three bits.
        /// </summary>
        private static readonly int[] EA = { 0, 2, 4, 6, 0, 1, 4, 5, 0, 1, 2, 3 };
        private static readonly int[] EB = { 1, 3, 5, 7, 2, 3, 6, 7, 4, 5, 6, 7 };
        private static readonly string[] SkipWords = { "water", "ocean", "lake", "river", "skybox", "skydome", "sky_", "cloud", "fog", "decal", "shadow", "godray", "lightshaft", "volume" };
        private static readonly string[] Rocky = { "rock", "cliff", "mountain", "hill", "terrain", "ground", "floor", "island", "land", "dune", "plateau", "mesa", "grass", "road", "path", "sand", "snow", "boulder", "stone" };
        private static readonly string[] Trees = { "tree", "pine", "palm", "oak", "birch", "spruce", "cypress", "bush", "shrub", "conifer", "trunk", "sapling", "willow", "maple", "cedar", "bamboo", "cactus", "hedge", "fern" };
        private static readonly string[] Built = { "house", "build", "tower", "wall", "castle", "church", "barn", "hut", "roof", "mill", "temple", "fence", "hall", "shop", "inn", "home", "cabin", "shed", "gate", "keep", "ruin", "pillar", "column", "statue", "bridge", "tent", "stall", "cart", "wagon", "crate", "barrel", "chimney", "door", "window", "brick", "plank", "fort", "palisade", "pagoda", "shrine", "tavern", "market", "well", "lamp", "pole", "post", "sign", "bench", "table", "chair", "ship", "boat", "dock", "pier", "arch", "stair", "dome", "obelisk", "pyramid", "silo", "tank", "truck", "container", "pylon", "fountain", "monument" };
        /// <summary>
        /// Every word in Rooms also appears in Built.
        /// </summary>
        private static readonly string[] Rooms = { "house", "build", "tower", "castle", "church", "barn", "hut", "mill", "temple", "hall", "shop", "inn", "home", "cabin", "shed", "keep", "fort", "pagoda", "shrine", "tavern", "market", "silo", "dome" };
        /// <summary>
        /// The assembly that contains KaijuWorld.
        /// </summary>
        private static readonly Assembly Mine = typeof(KaijuWorld).Assembly;
    }
}
