/*
 * Builds each mesh once through MB with every vertex at zero and keeps a copy of the vertex list.
 * Each Set call then rewrites the positions in place and recalculates bounds, so animating never
 * changes the topology. HyBolt draws a head's bolt as a jagged two-layer strip, or passes it to
 * VfxBeam when the 3D effects option is on. Tube sweeps rings of vertices along a spine, with an
 * optional row of back fins and carved faces. HyPal holds colour constants, and Limb and Wing hold
 * per-grip and per-wing state.
 */
using System.Collections.Generic;
using UnityEngine;
namespace FennoVio {
    // One head's bolt, built once: a core and a wider sheath on one mesh, and
    // painting it is one deform a frame.
    internal class HyBolt {
        private readonly Mesh mesh;
        private readonly List<Vector3> v;
        /// <summary>
        /// Points along the bolt; each gives two vertices per layer, so the mesh has 4 × 18 = 72
        /// vertices.
        /// </summary>
        private const int N = 18;
        /// <summary>
        /// Per-bolt key passed to VfxBeam.Draw, so each head's beam is drawn under its own key.
        /// </summary>
        private readonly int key = VfxBeam.NewKey();
        public readonly Renderer rend;

        public HyBolt(Transform parent) {
            var mb = new MB();
            for (int layer = 0; layer < 2; layer++) {
                // Layer 0 is the wide tinted sheath and layer 1 the bright core, which Set draws
                // at 0.3 of the sheath width.
                Color col = layer == 0 ? Pal.A(HyPal.Bolt, 0.85f) : HyPal.BoltCore;
                // Layer 1 starts at vertex 36, the index Set writes the core to.
                int b0 = layer * N * 2;
                for (int i = 0; i < N; i++) { mb.V(Vector3.zero, col); mb.V(Vector3.zero, col); }
                // Each quad joins one point's pair of vertices to the next point's pair, giving 17
                // segments per layer.
                for (int i = 0; i < N - 1; i++)
                    mb.Quad(b0 + i * 2, b0 + i * 2 + 1, b0 + i * 2 + 3, b0 + i * 2 + 2);
            }
            mesh = mb.ToMesh("tae_hy_bolt");
            mesh.MarkDynamic();
            // Working copy in the same order as the mesh, so Set can write by index and upload
            // everything at once.
            v = new List<Vector3>(mb.v);
            var go = new GameObject("bolt");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Mats.Add;
            rend = mr;
            // Hidden until the first Set decides how the bolt is shown.
            rend.enabled = false;
        }

        /// <summary>
        /// Writes enabled only when it changes, so calling this every frame costs nothing extra.
        /// </summary>
        public void Off() {
            if (rend.enabled) rend.enabled = false;
        }

        public void Set(Vector3 a, Vector3 b, float width, float jitter) {
            Camera cam = ScreenFx.Cam;
            Vector3 d = b - a;
            // The strip's width runs across both the bolt and the camera's view, so it faces the
            // viewer. If the bolt is zero length or points along the view, the cross product
            // vanishes and up is used.
            Vector3 view = cam != null ? cam.transform.forward : Vector3.forward;
            Vector3 side = Vector3.Cross(d, view);
            side = side.sqrMagnitude > 1e-6f ? side.normalized : Vector3.up;
            for (int i = 0; i < N; i++) {
                float s = i / (float)(N - 1);
                Vector3 p = Vector3.Lerp(a, b, s);
                // The ends stay exactly on a and b, and only interior points are jittered.
                if (i > 0 && i < N - 1) p += Random.insideUnitSphere * jitter;
                // Each point's half-width is random between 0.6 and 1.2 times width, redrawn every
                // call.
                float w = width * (0.6f + 0.6f * Random.value);
                v[i * 2] = p - side * w;
                v[i * 2 + 1] = p + side * w;
                v[N * 2 + i * 2] = p - side * (w * 0.3f);
                v[N * 2 + i * 2 + 1] = p + side * (w * 0.3f);
            }
            mesh.SetVertices(v);
            mesh.RecalculateBounds();
            // With Effects3D on, the mesh is hidden and VfxBeam draws the beam instead; the
            // vertices are still rewritten either way.
            bool show = !Plugin.Effects3D.Value;
            if (rend.enabled != show) rend.enabled = show;
            if (!show) VfxBeam.Draw(BeamStyle.Electric, a, b, width, key);
        }
    }
    /// <summary>
    /// Colour constants for the creature's parts; HyBolt uses Bolt and BoltCore.
    /// </summary>
    internal static class HyPal {
        public static readonly Color Scale = new Color(0.59f, 0.46f, 0.16f);
        public static readonly Color ScaleDark = new Color(0.35f, 0.27f, 0.08f);
        public static readonly Color ScaleLight = new Color(0.75f, 0.6f, 0.27f);
        public static readonly Color Belly = new Color(0.82f, 0.71f, 0.49f);
        public static readonly Color BellyDark = new Color(0.68f, 0.54f, 0.27f);
        public static readonly Color Mouth = new Color(0.3f, 0.13f, 0.1f);
        public static readonly Color Fin = new Color(0.62f, 0.48f, 0.17f);
        public static readonly Color Membrane = new Color(0.37f, 0.255f, 0.095f);
        public static readonly Color MembraneLight = new Color(0.74f, 0.55f, 0.26f);
        public static readonly Color Claw = new Color(0.88f, 0.79f, 0.58f);
        public static readonly Color Eye = new Color(1.0f, 0.72f, 0.16f);
        public static readonly Color Bone = new Color(0.86f, 0.82f, 0.72f);
        public static readonly Color BoneDark = new Color(0.62f, 0.57f, 0.5f);
        public static readonly Color Sinew = new Color(0.62f, 0.13f, 0.16f);
        public static readonly Color SinewDark = new Color(0.36f, 0.06f, 0.1f);
        public static readonly Color Organ = new Color(0.78f, 0.32f, 0.38f);
        public static readonly Color Bolt = new Color(1.0f, 0.76f, 0.12f);
        public static readonly Color BoltDeep = new Color(0.95f, 0.43f, 0.03f);
        public static readonly Color BoltCore = new Color(1.0f, 0.96f, 0.68f);
    }
    // Elongated tube along a spine that can be deformed live. It is built once
    // and animated by rewriting its vertices. Cheaper than spawning primitives
    // along the body, and it keeps the silhouette seamless.
    internal class Tube {
        public readonly int rings;
        public readonly int sides;
        public readonly Renderer rend;
        private readonly Mesh mesh;
        private readonly List<Vector3> verts;
        private readonly bool spikes;
        private readonly bool carved;
        /// <summary>
        /// Index of the first fin vertex, after the ring vertices and any carved centre vertices.
        /// </summary>
        private readonly int ridgeBase;
        private readonly KaijuLighting lighting;
        // Leveled once so reshaping the body each frame does not pay for
        // rebuilding its own silhouette.
        private readonly float[] cs = new float[32], sn = new float[32];

        public Tube(string name, int rings, int sides, bool spikes, System.Func<int, int, Color> col, Transform parent, bool carved = false, bool lit = false) {
            this.rings = rings;
            this.sides = sides;
            this.spikes = spikes;
            this.carved = carved;
            var mb = new MB();
            // Ring vertices come first, at index r × sides + s, which Set relies on.
            for (int r = 0; r < rings; r++)
                for (int s = 0; s < sides; s++) mb.V(Vector3.zero, col(r, s));
            for (int r = 0; r < rings - 1; r++) {
                for (int s = 0; s < sides; s++) {
                    // Wraps the last side back to the first to close each ring.
                    int s1 = (s + 1) % sides;
                    int a = r * sides + s, b = r * sides + s1;
                    // A carved face gets one centre vertex, about 8% brighter, with four triangles
                    // fanned to it. The centres are added in the same (r, s) order after the ring
                    // vertices, so each sits at rings × sides + a, where Set moves it.
                    if (carved) {
                        int c = mb.V(Vector3.zero, MB.Mul(col(r, s), 1.08f));
                        mb.Tri(a, b, c);
                        mb.Tri(b, b + sides, c);
                        mb.Tri(b + sides, a + sides, c);
                        mb.Tri(a + sides, a, c);
                    } else {
                        mb.Quad(a, b, b + sides, a + sides);
                    }
                }
            }
            // Both ends are closed by fans from the first vertex of the first and last rings, e.g.
            // 6 triangles each for 8 sides.
            int last = (rings - 1) * sides;
            for (int k = 1; k < sides - 1; k++) {
                mb.Tri(0, k, k + 1);
                mb.Tri(last, last + k, last + k + 1);
            }
            ridgeBase = mb.v.Count;
            if (spikes) {
                // One triangle fin per interior ring, three vertices each and shaded darker on odd
                // rings, so fin r sits at ridgeBase + (r − 1) × 3.
                for (int r = 1; r < rings - 1; r++) {
                    Color fin = r % 2 == 0 ? HyPal.Fin : MB.Mul(HyPal.Fin, 0.75f);
                    int a = mb.V(Vector3.zero, MB.Mul(fin, 0.7f));
                    int b = mb.V(Vector3.zero, MB.Mul(fin, 0.7f));
                    int c = mb.V(Vector3.zero, fin);
                    mb.Tri(a, b, c);
                }
            }
            mesh = mb.ToMesh(name);
            mesh.MarkDynamic();
            verts = new List<Vector3>(mb.v);
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Mats.Solid2;
            rend = mr;
            if (lit) lighting = KaijuLighting.Bind(mr, mesh);
            // All 32 entries are filled from sides, and Set reads only the first sides of them, so
            // sides must not exceed 32.
            for (int i = 0; i < 32; i++) {
                cs[i] = Mathf.Cos(i * Mathf.PI * 2f / sides);
                sn[i] = Mathf.Sin(i * Mathf.PI * 2f / sides);
            }
        }

        /// <summary>
        /// p and rad need at least rings entries. up0 seeds the frame at the first ring, and spikeH
        /// is the fin height as a multiple of each ring's radius.
        /// </summary>
        public void Set(Vector3[] p, float[] rad, Vector3 up0, float spikeH) {
            Vector3 up = up0;
            for (int r = 0; r < rings; r++) {
                // The tangent is a central difference inside the spine and one-sided at the two
                // ends.
                Vector3 t = p[Mathf.Min(r + 1, rings - 1)] - p[Mathf.Max(r - 1, 0)];
                t = t.sqrMagnitude > 1e-8f ? t.normalized : Vector3.forward;
                // Carries the previous ring's up forward by removing its part along the new
                // tangent, so the rings twist as little as possible along a bent spine.
                Vector3 n = up - t * Vector3.Dot(up, t);
                // If up lies along the tangent, a vector across the tangent and the x axis is used
                // instead.
                if (n.sqrMagnitude < 1e-6f) n = Vector3.Cross(t, Vector3.right);
                up = n.normalized;
                Vector3 side = Vector3.Cross(up, t);
                float rr = rad[r];
                int b0 = r * sides;
                for (int s = 0; s < sides; s++) verts[b0 + s] = p[r] + (side * cs[s] + up * sn[s]) * rr;
                if (spikes && r >= 1 && r < rings - 1) {
                    // The fin base sits 0.9 of the radius above the spine and spans that much
                    // along the tangent. Its tip rises spikeH × radius and is swept back. For
                    // example, radius 2 and spikeH 1.5 give base ends ±1.8 and a tip 3 above the
                    // base, 2.34 back.
                    int k = ridgeBase + (r - 1) * 3;
                    float half = rr * 0.9f;
                    Vector3 root = p[r] + up * (rr * 0.9f);
                    verts[k] = root - t * half;
                    verts[k + 1] = root + t * half;
                    verts[k + 2] = root + up * (spikeH * rr) - t * (half * 1.3f);
                }
            }
            if (carved) {
                for (int r = 0; r < rings - 1; r++) {
                    // Each face's centre is pushed outward from a point 36% along its segment, so
                    // the face stands out as a raised plate.
                    Vector3 mid = Vector3.Lerp(p[r], p[r + 1], 0.36f);
                    for (int s = 0; s < sides; s++) {
                        int a = r * sides + s, b = r * sides + (s + 1) % sides;
                        Vector3 face = Vector3.Lerp((verts[a] + verts[b]) * 0.5f, (verts[a + sides] + verts[b + sides]) * 0.5f, 0.36f);
                        // Faces on the underside (sn below −0.4) bulge 1.09. The rest bulge 1.16,
                        // 1.195 or 1.23; (r + 3s) % 3 equals r % 3, so this changes by ring.
                        float bulge = sn[s] < -0.4f ? 1.09f : 1.16f + 0.035f * ((r + 3 * s) % 3);
                        verts[rings * sides + a] = mid + (face - mid) * bulge;
                    }
                }
            }
            mesh.SetVertices(verts);
            // The lighting helper gets the same vertex list after the mesh upload.
            if (lighting != null) lighting.Deform(verts);
            mesh.RecalculateBounds();
        }
    }
    // A grip that usually stays planted and is lifted only when it is spent:
    // feet planting and lifting when the creature moves under them, a wing
    // knuckle drawn back and re-set each stroke. Neither state is entered on
    // distance alone, so neither can chatter.
    internal class Limb {
        /// <summary>
        /// planted is where the grip rests, from and to are the ends of a step, and cur is the
        /// solved position.
        /// </summary>
        public Vector3 planted, from, to, cur;
        public bool set;            // cur already placed this frame (wings solve once)
        public float stepT = -1f;   // <0 planted, 0..1 lifting and returning
    }
    /// <summary>
    /// Per-wing state: its own mesh and vertex list with optional lighting, five bone transforms,
    /// and one Limb for the knuckle grip.
    /// </summary>
    internal class Wing {
        public Mesh mesh;
        public List<Vector3> v;
        public KaijuLighting lighting;
        public readonly Transform[] bone = new Transform[5];
        public readonly Limb knuckle = new Limb();
        public Vector3 wrist;       // latest wrist position
        public Vector3 wristVel;    // what it is doing, for a rider's grip
        public bool set;
    }
}
