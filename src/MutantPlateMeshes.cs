using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal static partial class MutantPlateMeshes
    {
        /// <summary>
        /// Keyed by plate name, so each name builds its mesh once. Every caller then receives the
        /// same Mesh instance, so a change to one plate's mesh shows on all plates that share that
        /// name.
        /// </summary>
        private static readonly Dictionary<string, Mesh> cache = new Dictionary<string, Mesh>();

        /// <summary>
        /// A dorsal plate, built once per name and shared: a thin blade rising along +y, long
        /// along z at its root and narrowing to a point. "dorsal" is the tallest; "dorsal_1" and
        /// "dorsal_2" are shorter and broader.
        /// </summary>
        public static Mesh Get(string name)
        {
            Mesh m;
            // The m != null test uses Unity's overloaded equality, which also treats a destroyed
            // Mesh as null, so a cached mesh that was destroyed is rebuilt instead of returned.
            if (cache.TryGetValue(name, out m) && m != null) return m;
            // Any name other than "dorsal_1" or "dorsal_2" falls through to k = 0 and gets the
            // tallest shape, including unknown names.
            int k = name == "dorsal_1" ? 1 : name == "dorsal_2" ? 2 : 0;
            var b = new MB(); b.Begin();
            // k shapes the second and fourth arguments. For k = 0, 1 and 2 these are 1, 0.8 and
            // 0.6, and 0.4, 0.48 and 0.56, so the plate steps shorter and broader as the summary
            // describes.
            b.PrismY(0f, 1f - 0.2f * k, 0.07f, 0.4f + 0.08f * k, 0.015f, 0.04f, 4,
                BePal.Plate, BePal.PlateLight, true, 0.85f);
            b.End(true);
            m = b.ToMesh("tae_mutant_" + name);
            // The entry is stored under the name passed in, so a rebuilt mesh replaces a destroyed
            // one.
            cache[name] = m;
            return m;
        }
    }

    internal sealed class MutantSkin
    {
        // Frame along a direction: z forward, y toward world up (or toward world forward
        // when the direction runs vertical).
        private static Quaternion Frame(Vector3 d)
        {
            // A zero-length direction is replaced by +z, because LookRotation cannot build a frame
            // from a zero vector.
            if (d.sqrMagnitude < 1e-8f) d = Vector3.forward;
            // The 0.95 threshold is roughly 18 degrees from vertical. Closer to vertical than
            // that, the up hint would nearly line up with d and the roll would be ill-defined, so
            // world forward is used as the hint instead.
            return Quaternion.LookRotation(d, Mathf.Abs(Vector3.Dot(d.normalized, Vector3.up)) > 0.95f ? Vector3.forward : Vector3.up);
        }

        /// <summary>
        /// Holds one entry for each MeshFilter found under the root, in the order
        /// GetComponentsInChildren returned them.
        /// </summary>
        private readonly List<Surface> surfaces = new List<Surface>();

        // root: searched for MeshFilters; rest: the chain positions each vertex is bound to
        // (nearest segment, with its offset and normal kept in that segment's frame).
        public MutantSkin(Transform root, Vector3[] rest)
        {
            MeshFilter[] filters = root.GetComponentsInChildren<MeshFilter>();
            foreach (MeshFilter f in filters)
            {
                Surface surf = new Surface();
                surf.t = f.transform;
                // Each filter is given its own copy of its mesh, so rewriting vertices later does
                // not alter the shared asset or other objects that use it.
                surf.mesh = Object.Instantiate(f.sharedMesh);
                f.sharedMesh = surf.mesh;
                surf.mesh.MarkDynamic();
                Vector3[] v0 = surf.mesh.vertices;
                // Normals are read at the same index as vertices, so every mesh under the root
                // must carry a normal for each vertex.
                Vector3[] n0 = surf.mesh.normals;
                int count = v0.Length;
                surf.segment = new int[count];
                surf.parameter = new float[count];
                surf.offset = new Vector3[count];
                surf.normal = new Vector3[count];
                surf.v = new Vector3[count];
                surf.n = new Vector3[count];
                for (int i = 0; i < count; i++)
                {
                    float best = float.MaxValue;
                    // Tests every segment of the rest chain. A vertex is bound to the segment
                    // whose closest point is nearest, and on a tie the strict comparison keeps the
                    // earlier segment.
                    for (int j = 0; j < rest.Length - 1; j++)
                    {
                        Vector3 d = rest[j + 1] - rest[j];
                        // Projects the vertex onto the segment and clamps the result, so a point
                        // past either end binds to that endpoint. For example, rest
                        // (0,0,0)→(0,0,2) and vertex (1,0,1) give t = 2/4 = 0.5 and p = (0,0,1).
                        float t = Mathf.Clamp01(Vector3.Dot(v0[i] - rest[j], d) / Mathf.Max(d.sqrMagnitude, 1e-8f));
                        Vector3 p = rest[j] + d * t;
                        float dd = (v0[i] - p).sqrMagnitude;
                        if (dd < best)
                        {
                            best = dd;
                            surf.segment[i] = j;
                            surf.parameter[i] = t;
                            // The offset and normal are stored in the inverse of the segment's
                            // frame, so Update can turn them with the live segment. In the
                            // example, Frame((0,0,2)) is identity, so the stored offset stays
                            // (1,0,0).
                            Quaternion q = Quaternion.Inverse(Frame(d));
                            surf.offset[i] = q * (v0[i] - p);
                            surf.normal[i] = q * n0[i];
                        }
                    }
                }
                surf.mesh.vertices = surf.v;
                surf.mesh.RecalculateBounds();
                surfaces.Add(surf);
            }
        }

        public void Dispose()
        {
            foreach (Surface surf in surfaces) Object.Destroy(surf.mesh);
            surfaces.Clear();
        }

        // target: live rig positions; radius: scale of the bound offsets at growth 1;
        // growth folds the whole surface together toward the first chain point.
        public void Update(Vector3[] target, float radius, float growth)
        {
            // The lower bound of 0.02 keeps the surface from collapsing to a single point. At
            // growth 1, the chain and the offsets are used at full size.
            growth = Mathf.Clamp(growth, 0.02f, 1f);
            // Frames are built once per segment and shared by all surfaces. Segment indices come
            // from rest, so target needs at least as many points as rest did, and no fewer than
            // two.
            Quaternion[] frame = new Quaternion[target.Length - 1];
            for (int i = 0; i < frame.Length; i++) frame[i] = Frame(target[i + 1] - target[i]);
            foreach (Surface surf in surfaces)
            {
                Matrix4x4 toLocal = surf.t.worldToLocalMatrix;
                for (int i = 0; i < surf.v.Length; i++)
                {
                    int j = surf.segment[i];
                    Quaternion q = frame[j];
                    Vector3 line = Vector3.Lerp(target[j], target[j + 1], surf.parameter[i]);
                    // Pulls the bound point toward target[0] by growth. At growth 0.5, a vertex at
                    // the far end of the chain sits halfway between target[0] and that end.
                    line = Vector3.Lerp(target[0], line, growth);
                    // The bound offset turns with the live segment and is scaled by radius·growth,
                    // so radius 1 at growth 1 reproduces the rest offsets. The result is then
                    // converted from world space into the filter's local space.
                    surf.v[i] = toLocal.MultiplyPoint3x4(line + q * surf.offset[i] * (radius * growth));
                    // The normal is turned and converted like the offset, then renormalised,
                    // because MultiplyVector applies any scale in the transform.
                    surf.n[i] = toLocal.MultiplyVector(q * surf.normal[i]).normalized;
                }
                surf.mesh.vertices = surf.v;
                surf.mesh.normals = surf.n;
                // Bounds are recomputed every call, because the vertices can move anywhere the rig
                // goes.
                surf.mesh.RecalculateBounds();
            }
        }

        /// <summary>
        /// Per-vertex binding data for one mesh. The segment, parameter, offset and normal arrays
        /// are fixed at construction. The v and n arrays are scratch buffers that Update rewrites.
        /// </summary>
        private sealed class Surface
        {
            public Transform t;
            public Mesh mesh;
            public int[] segment;
            public float[] parameter;
            public Vector3[] offset;
            public Vector3[] normal;
            public Vector3[] v;
            public Vector3[] n;
        }
    }

    internal sealed class MutantHeadPose
    {
        private readonly Transform hinge;
        private readonly ModelSkin skin;

        public MutantHeadPose(Transform root)
        {
            skin = new ModelSkin("MutantJaw", root);
            // The skull is reset to identity under the root, so the hinge position below is
            // measured from the root's own frame.
            Transform skull = skin.Bone("skull");
            skull.localPosition = Vector3.zero;
            skull.localRotation = Quaternion.identity;
            skull.localScale = Vector3.one;
            hinge = skin.Bone("jaw");
            // Passing false keeps the jaw's local values instead of its world pose, so the next
            // line can set the hinge position directly in skull space.
            hinge.SetParent(skull, false);
            hinge.localPosition = MutantRest.Hinge;
            hinge.localScale = Vector3.one;
            skin.SetGroupVisible(40, true);
            // Sets the closed pose once at build time, so the jaw is correct before the first
            // Update call.
            Update(0f);
            // Every renderer gets a fixed box, 8 units on each side around its origin, in place of
            // bounds computed from the bones.
            foreach (SkinnedMeshRenderer r in skin.renderers) r.localBounds = new Bounds(Vector3.zero, Vector3.one * 8f);
        }

        public void Update(float aperture)
        {
            // Maps aperture, clamped to 0–1, onto an x rotation from 7 to 41 degrees. For example,
            // 0.5 gives 7 + 17 = 24 degrees.
            hinge.localRotation = Quaternion.Euler(7f + 34f * Mathf.Clamp01(aperture), 0f, 0f);
        }

        public void Haunt(Color aura, Color eyes)
        {
            // Tints group 40 and group 1 separately. Both calls pass black as the second colour.
            skin.TintGroup(40, aura, Color.black);
            skin.TintGroup(1, eyes, Color.black);
        }
    }

    internal static class MutantRest
    {
        /// <summary>
        /// Four rest points, giving three segments.
        /// </summary>
        public static readonly Vector3[] Arm = {
            new Vector3(1.209501f, 9.353885f, -0.235833f), new Vector3(2.09727f, 7.563737f, -0.248248f),
            new Vector3(2.632631f, 6.768401f, 0.851935f), new Vector3(3.036177f, 6.168891f, 1.681234f)
        };
        /// <summary>
        /// Five rest points, giving four segments.
        /// </summary>
        public static readonly Vector3[] Leg = {
            new Vector3(1.422344f, 5.226687f, -0.132805f), new Vector3(1.564619f, 3.434689f, 0.214405f),
            new Vector3(1.769564f, 0.853095f, -0.334413f), new Vector3(1.769564f, 0f, -0.334413f),
            new Vector3(1.769564f, 0f, 1.165587f)
        };
        public static readonly Vector3 Eye = new Vector3(0.651374f, 0.161684f, 1.897716f);
        public static readonly Vector3 Mouth = new Vector3(0f, 0.105392f, 2.740877f);
        /// <summary>
        /// Read by MutantHeadPose as the jaw's local position under the skull.
        /// </summary>
        public static readonly Vector3 Hinge = new Vector3(0f, -0.215458f, 0.700305f);
    }

    internal static class OrPal
    {
        public static readonly Color Hide = new Color(0.27f, 0.31f, 0.33f);
        public static readonly Color HideDark = new Color(0.15f, 0.17f, 0.18f);
        public static readonly Color Flesh = new Color(0.62f, 0.16f, 0.18f);
        public static readonly Color FleshDark = new Color(0.3f, 0.05f, 0.07f);
        public static readonly Color Tissue = new Color(0.86f, 0.36f, 0.4f);
        public static readonly Color Bone = new Color(0.86f, 0.8f, 0.68f);
        public static readonly Color Gold = new Color(1f, 0.8f, 0.25f);
        public static readonly Color GoldHot = new Color(1f, 0.95f, 0.62f);
        public static readonly Color GoldDeep = new Color(0.95f, 0.52f, 0.06f);
        public static readonly Color Magma = new Color(1f, 0.38f, 0.07f);
        public static readonly Color Eye = new Color(1f, 0.62f, 0.1f);
    }

    internal struct OrSpring
    {
        public float x, v;
        public void To(float target, float hz, float zeta, float dt)
        {
            if (dt <= 0f) return;
            // Splits the step into substeps of at most 0.008 s. For example, dt = 0.02 gives n = 3
            // and h ≈ 0.0067, which keeps the integration stable at high hz or after long frames.
            int n = Mathf.Max(1, Mathf.CeilToInt(dt / 0.008f));
            float h = dt / n;
            float w = 2f * Mathf.PI * hz;
            // A damped spring with natural frequency hz and damping ratio zeta, where zeta 1 is
            // critical. Velocity updates first, and position then uses the new velocity
            // (semi-implicit Euler).
            for (int i = 0; i < n; i++) { v += (w * w * (target - x) - 2f * zeta * w * v) * h; x += v * h; }
        }
    }

    internal struct OrSpring3
    {
        public Vector3 x, v;
        public void To(Vector3 target, float hz, float zeta, float dt)
        {
            if (dt <= 0f) return;
            // Uses the same substepping as OrSpring, applied to all three axes at once.
            int n = Mathf.Max(1, Mathf.CeilToInt(dt / 0.008f));
            float h = dt / n;
            float w = 2f * Mathf.PI * hz;
            for (int i = 0; i < n; i++) { v += (w * w * (target - x) - 2f * zeta * w * v) * h; x += v * h; }
        }
    }

    internal class Particles : MonoBehaviour
    {
        private struct P { public Vector3 pos, vel; public Color c0, c1; public float s0, s1, age, life, grav, drag, stretch; public bool soft; }

        /// <summary>
        /// A fixed capacity for each of the two pools. Once a pool is full, Emit drops new
        /// particles without any signal.
        /// </summary>
        private const int Max = 2600;
        private readonly P[] ps = new P[Max];
        private int count;
        private Mesh mesh;
        private readonly MB mb = new MB();

        private static Particles add;
        private static Particles alp;

        /// <summary>
        /// Lazily creates one pool for additive blending and one for alpha blending. Unity's null
        /// check means a destroyed pool object is recreated on its next use.
        /// </summary>
        private static Particles Get(bool additive)
        {
            if (additive)
            {
                if (add == null) add = Create("TAE_ParticlesAdd", true);
                return add;
            }
            if (alp == null) alp = Create("TAE_ParticlesAlpha", false);
            return alp;
        }

        private static Particles Create(string name, bool additive)
        {
            // Mats.Init runs before Mats.Add or Mats.Alpha is read below.
            Mats.Init();
            GameObject go = new GameObject(name);
            // The pool object survives scene loads, so particles and the static references stay
            // valid.
            DontDestroyOnLoad(go);
            Particles p = go.AddComponent<Particles>();
            p.mesh = new Mesh();
            p.mesh.MarkDynamic();
            p.mesh.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<MeshFilter>().sharedMesh = p.mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = additive ? Mats.Add : Mats.Alpha;
            Fx.NoShadow(mr);
            return p;
        }

        // soft: the particle fades to an invisible rim instead of ending in a hard edge.
        public static void Emit(bool additive, Vector3 pos, Vector3 vel, Color c0, Color c1, float s0, float s1, float life,
            float grav, float drag, float stretch, bool soft = false)
        {
            Particles p = Get(additive);
            if (p.count >= Max) return;
            // Life has a floor of 0.02, which keeps the age / life ratio in LateUpdate finite.
            p.ps[p.count++] = new P { pos = pos, vel = vel, c0 = c0, c1 = c1, s0 = s0, s1 = s1, age = 0f, life = Mathf.Max(0.02f, life), grav = grav, drag = drag, stretch = stretch, soft = soft };
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            Camera cam = ScreenFx.Cam;
            mb.Clear();
            // With no camera or no particles, the mesh is emptied so the last frame's particles do
            // not linger.
            if (cam == null || count == 0) { if (mesh.vertexCount > 0) mesh.Clear(); return; }
            Vector3 right = cam.transform.right;
            Vector3 up = cam.transform.up;
            Vector3 fwd = cam.transform.forward;
            int i = 0;
            while (i < count)
            {
                P p = ps[i];
                p.age += dt;
                // Swap-remove: the last particle moves into slot i, and continue skips i++, so the
                // moved particle is still aged and drawn this frame.
                if (p.age >= p.life) { ps[i] = ps[--count]; continue; }
                p.vel.y -= p.grav * dt;
                // The drag factor is floored at zero, so a large drag·dt stops the particle
                // instead of reversing it. For example, drag 2 at dt 0.02 scales velocity by 0.96.
                if (p.drag > 0f) p.vel *= Mathf.Max(0f, 1f - p.drag * dt);
                p.pos += p.vel * dt;
                ps[i] = p;
                float t = p.age / p.life;
                Color c = Color.Lerp(p.c0, p.c1, t);
                float sz = Mathf.Lerp(p.s0, p.s1, t);
                float speed = p.vel.magnitude;
                if (p.stretch > 0f && speed > 0.5f)
                {
                    // velocity streak: a ribbon aligned with travel
                    Vector3 dir = p.vel / speed;
                    Vector3 side = Vector3.Cross(dir, fwd);
                    // When travel lines up with the view direction, the cross product vanishes, so
                    // the camera's right vector serves as the streak width.
                    if (side.sqrMagnitude < 1e-6f) side = right;
                    side = side.normalized * (sz * 0.5f);
                    // The length grows with speed. For example, sz 0.2, speed 10 and stretch 0.05
                    // give a tail 0.7 behind the particle, with a short tip sz/2 ahead.
                    float len = sz + speed * p.stretch;
                    Color tail = c; tail.a = 0f;
                    int a = mb.V(p.pos + side, c);
                    int b = mb.V(p.pos - side, c);
                    int d = mb.V(p.pos - dir * len, tail);
                    int e = mb.V(p.pos + dir * (sz * 0.5f), c);
                    mb.Tri(a, b, d);
                    mb.Tri(a, e, b);
                }
                else
                {
                    Color centre = c;
                    // Despite its name, this colour goes to the six ring vertices. With soft set,
                    // the rim fades to alpha 0 while the middle keeps full colour.
                    if (p.soft) centre.a = 0f;
                    int a = mb.V(p.pos, c);
                    const int seg = 6;
                    for (int s = 0; s < seg; s++)
                    {
                        float ang = s * (2f * Mathf.PI / seg);
                        mb.V(p.pos + (right * Mathf.Cos(ang) + up * Mathf.Sin(ang)) * sz, centre);
                    }
                    // The fan addresses the ring as a+1 to a+6, and (s+1) % seg closes the last
                    // triangle back onto the first rim vertex.
                    for (int s = 0; s < seg; s++) mb.Tri(a, a + 1 + s, a + 1 + (s + 1) % seg);
                }
                i++;
            }
            mb.Apply(mesh);
            // The bounds are a 4000-unit box around the camera, so the mesh is not culled whatever
            // the particle positions are.
            mesh.bounds = new Bounds(cam.transform.position, Vector3.one * 4000f);
        }
    }

    internal static class PhPal
    {
        public static readonly Color Plume = new Color(0.8f, 0.15f, 0.09f);     // the deep rich red
        public static readonly Color PlumeDark = new Color(0.5f, 0.07f, 0.07f);
        public static readonly Color Flame = new Color(0.96f, 0.42f, 0.09f);    // orange
        public static readonly Color Gold = new Color(1f, 0.76f, 0.22f);
        public static readonly Color Pale = new Color(1f, 0.93f, 0.64f);
        public static readonly Color Breast = new Color(0.97f, 0.66f, 0.24f);   // fire-orange
        public static readonly Color Beak = new Color(0.93f, 0.7f, 0.2f);
        public static readonly Color BeakTip = new Color(0.2f, 0.15f, 0.13f);
        public static readonly Color Mouth = new Color(0.55f, 0.15f, 0.15f);
        public static readonly Color Leg = new Color(0.66f, 0.47f, 0.16f);
        public static readonly Color Talon = new Color(0.1f, 0.09f, 0.1f);
        /// <summary>
        /// Two components exceed 1. Color does not clamp them, so the values pass through above the
        /// usual 0–1 range.
        /// </summary>
        public static readonly Color Eye = new Color(1.7f, 1.3f, 0.45f);
        public static readonly Color Fire = new Color(1f, 0.34f, 0.045f);
        public static readonly Color FireCore = new Color(1f, 0.95f, 0.72f);
    }

    // Dynamic feather quads: one mesh, vertices rewritten each frame.
    internal class PhFeathers
    {
        public readonly Mesh mesh;
        public readonly Transform tf;
        public readonly int count;
        private readonly List<Vector3> verts;

        /// <summary>
        /// Root and tip colours are fixed per feather here. Only positions change afterwards.
        /// </summary>
        public PhFeathers(string name, int count, System.Func<int, Color> rootCol, System.Func<int, Color> tipCol, Transform parent)
        {
            this.count = count;
            MB mb = new MB();
            for (int i = 0; i < count; i++)
            {
                Color rc = rootCol(i), tc = tipCol(i);
                // Each feather takes four vertices in a fixed order. Positions start at zero until
                // Put fills them.
                int a = mb.V(Vector3.zero, rc), b = mb.V(Vector3.zero, rc);
                int c = mb.V(Vector3.zero, tc), d = mb.V(Vector3.zero, tc);
                mb.Quad(a, b, c, d);
            }
            mesh = mb.ToMesh(name);
            mesh.MarkDynamic();
            // A new list copied from mb.v, so later edits through Put never touch the builder.
            verts = new List<Vector3>(mb.v);
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = Mats.Solid2;
            tf = go.transform;
        }

        public void Put(int i, Vector3 rootA, Vector3 rootB, Vector3 tipB, Vector3 tipA)
        {
            // Feather i occupies vertices 4i to 4i+3, so i must be below count. Changes stay
            // invisible until Apply runs.
            int k = i * 4;
            verts[k] = rootA; verts[k + 1] = rootB; verts[k + 2] = tipB; verts[k + 3] = tipA;
        }

        public void Apply()
        {
            // Call once after all Put calls for the frame. Bounds are recomputed because the
            // feathers move freely.
            mesh.SetVertices(verts);
            mesh.RecalculateBounds();
        }
    }
}
