// Stand-in for the Unity engine: colliders (box, sphere, capsule, mesh, terrain) with their exact shapes, which the
// physics queries and the rigidbody step test against. Written from the engine's documented behaviour.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // Where a collider's shape is placed: its transform's, or the one handed to ComputePenetration.
    internal struct PhysPose
    {
        public Vector3 p;
        public Quaternion r;
        public Vector3 s;
        public Matrix4x4 m;

        public static PhysPose At(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            return new PhysPose { p = position, r = rotation, s = scale, m = Matrix4x4.TRS(position, rotation, scale) };
        }

        public Vector3 Point(Vector3 local) { return p + r * Vector3.Scale(s, local); }

        public static float MaxAbs(Vector3 v) { return Math.Max(Math.Abs(v.x), Math.Max(Math.Abs(v.y), Math.Abs(v.z))); }
    }

    // A probe of a shape that the rigidbody step and ComputePenetration push against another shape: a segment
    // (a point when a == b) swollen by a radius.
    internal struct Probe
    {
        public Vector3 a, b;
        public float r;
        public Probe(Vector3 a, Vector3 b, float r) { this.a = a; this.b = b; this.r = r; }
    }

    public class Collider : Component
    {
        // Every collider made, pruned as they are destroyed.
        internal static readonly List<Collider> s_all = new List<Collider>();

        internal bool m_enabled = true;

        // The placement and world bounds last worked out, for the world matrix they were worked out at.
        bool m_cacheOk;
        Matrix4x4 m_cacheFor;
        PhysPose m_pose;
        Bounds m_bounds;

        public Collider() { s_all.Add(this); }

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (!value) ForgetIgnores();
            }
        }

        public bool isTrigger { get; set; }

        // The nearest Rigidbody up the hierarchy, this GameObject first.
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                {
                    var rb = t.GetComponent<Rigidbody>();
                    if (rb != null) return rb;
                }
                return null;
            }
        }

        // World bounds; empty for a disabled collider or one on an inactive GameObject.
        public Bounds bounds { get { return Active ? WorldBox : new Bounds(); } }

        public Vector3 ClosestPointOnBounds(Vector3 position) { return bounds.ClosestPoint(position); }

        // The point of the collider nearest to position; position itself when it lies inside.
        public Vector3 ClosestPoint(Vector3 position)
        {
            if (m_gameObject == null) return position;
            Vector3 onSeg, onShape, n;
            float d = Distance(Pose, position, position, float.PositiveInfinity, out onSeg, out onShape, out n);
            return d > 0f && !float.IsPositiveInfinity(d) ? onShape : position;
        }

        internal bool Active { get { return !m_destroyed && m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy; } }

        internal override void OnDeactivated() { ForgetIgnores(); }

        internal override void OnDestroying() { ForgetIgnores(); }

        // ---- Physics.IgnoreCollision pairs, kept apart from the collider so that a copy does not inherit them ----

        sealed class ByReference : IEqualityComparer<Collider>
        {
            public bool Equals(Collider a, Collider b) { return ReferenceEquals(a, b); }
            public int GetHashCode(Collider c) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(c); }
        }

        static readonly Dictionary<Collider, HashSet<Collider>> s_ignored = new Dictionary<Collider, HashSet<Collider>>(new ByReference());

        internal static void Ignore(Collider a, Collider b, bool ignore)
        {
            if (ignore) { Set(a).Add(b); Set(b).Add(a); }
            else
            {
                HashSet<Collider> set;
                if (s_ignored.TryGetValue(a, out set)) set.Remove(b);
                if (s_ignored.TryGetValue(b, out set)) set.Remove(a);
            }
        }

        static HashSet<Collider> Set(Collider c)
        {
            HashSet<Collider> set;
            if (!s_ignored.TryGetValue(c, out set)) s_ignored[c] = set = new HashSet<Collider>(new ByReference());
            return set;
        }

        internal void ForgetIgnores()
        {
            HashSet<Collider> set;
            if (!s_ignored.TryGetValue(this, out set)) return;
            s_ignored.Remove(this);
            foreach (var o in set)
            {
                HashSet<Collider> back;
                if (s_ignored.TryGetValue(o, out back)) back.Remove(this);
            }
        }

        internal bool Ignores(Collider other)
        {
            HashSet<Collider> set;
            return s_ignored.Count > 0 && s_ignored.TryGetValue(this, out set) && set.Contains(other);
        }

        // ---- placement ----

        // The shape's own settings changed: the cached bounds are stale.
        internal void Changed() { m_cacheOk = false; }

        void Refresh()
        {
            var t = transform;
            Matrix4x4 m = t.localToWorldMatrix;
            if (m_cacheOk && Same(m, m_cacheFor)) return;
            m_pose = new PhysPose { p = m.GetPosition(), r = t.rotation, s = t.lossyScale, m = m };
            m_bounds = WorldBounds(m_pose);
            m_cacheFor = m;
            m_cacheOk = true;
        }

        static bool Same(Matrix4x4 a, Matrix4x4 b)
        {
            return a.m00 == b.m00 && a.m01 == b.m01 && a.m02 == b.m02 && a.m03 == b.m03
                && a.m10 == b.m10 && a.m11 == b.m11 && a.m12 == b.m12 && a.m13 == b.m13
                && a.m20 == b.m20 && a.m21 == b.m21 && a.m22 == b.m22 && a.m23 == b.m23;
        }

        // Where the collider stands now, and its world bounds there.
        internal PhysPose Pose { get { Refresh(); return m_pose; } }

        internal Bounds WorldBox { get { Refresh(); return m_bounds; } }

        // ---- the shape; each collider kind gives its own ----

        internal virtual Bounds WorldBounds(PhysPose pose) { return new Bounds(pose.p, Vector3.zero); }

        // First entry of the ray o + d t (d unit) within [0, max]; a ray starting inside a solid shape does not hit it.
        internal virtual bool RayTest(PhysPose pose, Vector3 o, Vector3 d, float max, out float t, out Vector3 normal, out int triangle)
        {
            t = 0f; normal = Vector3.zero; triangle = -1;
            return false;
        }

        // Signed distance between segment ab and the shape (negative: depth inside), the closest points and the
        // shape's outward normal there. Beyond limit the answer may be any value >= limit.
        internal virtual float Distance(PhysPose pose, Vector3 a, Vector3 b, float limit, out Vector3 onSeg, out Vector3 onShape, out Vector3 normal)
        {
            onSeg = a; onShape = pose.p; normal = Vector3.up;
            return float.PositiveInfinity;
        }

        internal virtual void Probes(PhysPose pose, List<Probe> into) { }

        // A convex solid (the distance to it along a straight move is a convex function of the move).
        internal virtual bool ConvexShape { get { return true; } }

        // How far and along which direction shape A (at poseA) must move to leave shape B (at poseB); depth > 0
        // when they overlap, normal pointing from B towards A, point on the contact.
        internal static float Penetration(Collider a, PhysPose poseA, Collider b, PhysPose poseB, out Vector3 normal, out Vector3 point)
        {
            normal = Vector3.zero; point = Vector3.zero;
            float best = float.NegativeInfinity;
            var probes = s_probes;
            probes.Clear();
            a.Probes(poseA, probes);
            for (int i = 0; i < probes.Count; i++)
            {
                Vector3 onSeg, onShape, n;
                float d = b.Distance(poseB, probes[i].a, probes[i].b, probes[i].r + 0.1f, out onSeg, out onShape, out n);
                float pen = probes[i].r - d;
                if (pen > best) { best = pen; normal = n; point = onShape; }
            }
            probes.Clear();
            b.Probes(poseB, probes);
            for (int i = 0; i < probes.Count; i++)
            {
                Vector3 onSeg, onShape, n;
                float d = a.Distance(poseA, probes[i].a, probes[i].b, probes[i].r + 0.1f, out onSeg, out onShape, out n);
                float pen = probes[i].r - d;
                if (pen > best) { best = pen; normal = -n; point = onShape; }
            }
            probes.Clear();
            return best;
        }

        [ThreadStatic] static List<Probe> t_probes;
        static List<Probe> s_probes { get { return t_probes ?? (t_probes = new List<Probe>()); } }
    }

    public class SphereCollider : Collider
    {
        Vector3 m_center;
        float m_radius = 0.5f;

        public Vector3 center { get { return m_center; } set { m_center = value; Changed(); } }
        public float radius { get { return m_radius; } set { m_radius = value; Changed(); } }

        // Scaled by the largest absolute axis of the lossy scale.
        void World(PhysPose pose, out Vector3 c, out float r)
        {
            c = pose.Point(center);
            r = Math.Abs(radius) * PhysPose.MaxAbs(pose.s);
        }

        internal override Bounds WorldBounds(PhysPose pose)
        {
            Vector3 c; float r;
            World(pose, out c, out r);
            return new Bounds(c, Vector3.one * (2f * r));
        }

        internal override bool RayTest(PhysPose pose, Vector3 o, Vector3 d, float max, out float t, out Vector3 normal, out int triangle)
        {
            Vector3 c; float r;
            World(pose, out c, out r);
            triangle = -1; normal = Vector3.zero;
            if (!Geo.RaySphere(o, d, max, c, r, out t)) return false;
            normal = r > 0f ? (o + d * t - c) / r : -d;
            return true;
        }

        internal override float Distance(PhysPose pose, Vector3 a, Vector3 b, float limit, out Vector3 onSeg, out Vector3 onShape, out Vector3 normal)
        {
            Vector3 c; float r;
            World(pose, out c, out r);
            onSeg = Geo.ClosestOnSegment(a, b, c);
            Vector3 v = onSeg - c;
            float len = v.magnitude;
            normal = len > 1e-9f ? v / len : Vector3.up;
            onShape = c + normal * r;
            return len - r;
        }

        internal override void Probes(PhysPose pose, List<Probe> into)
        {
            Vector3 c; float r;
            World(pose, out c, out r);
            into.Add(new Probe(c, c, r));
        }
    }

    public class CapsuleCollider : Collider
    {
        Vector3 m_center;
        float m_radius = 0.5f, m_height = 2f;
        int m_direction = 1;

        public Vector3 center { get { return m_center; } set { m_center = value; Changed(); } }
        public float radius { get { return m_radius; } set { m_radius = value; Changed(); } }
        public float height { get { return m_height; } set { m_height = value; Changed(); } }
        // The axis of the capsule in local space: 0 = X, 1 = Y, 2 = Z.
        public int direction { get { return m_direction; } set { m_direction = value; Changed(); } }

        void World(PhysPose pose, out Vector3 p0, out Vector3 p1, out float r)
        {
            int axis = Mathf.Clamp(direction, 0, 2);
            Vector3 s = new Vector3(Math.Abs(pose.s.x), Math.Abs(pose.s.y), Math.Abs(pose.s.z));
            float along = s[axis];
            float across = Math.Max(s[(axis + 1) % 3], s[(axis + 2) % 3]);
            r = Math.Abs(radius) * across;
            float half = Math.Max(0f, Math.Abs(height) * along * 0.5f - r);
            Vector3 local = Vector3.zero;
            local[axis] = 1f;
            Vector3 u = pose.r * local;
            Vector3 c = pose.Point(center);
            p0 = c - u * half;
            p1 = c + u * half;
        }

        internal override Bounds WorldBounds(PhysPose pose)
        {
            Vector3 p0, p1; float r;
            World(pose, out p0, out p1, out r);
            var b = new Bounds(p0, Vector3.zero);
            b.Encapsulate(p1);
            b.Expand(2f * r);
            return b;
        }

        internal override bool RayTest(PhysPose pose, Vector3 o, Vector3 d, float max, out float t, out Vector3 normal, out int triangle)
        {
            Vector3 p0, p1; float r;
            World(pose, out p0, out p1, out r);
            triangle = -1;
            if ((Geo.ClosestOnSegment(p0, p1, o) - o).sqrMagnitude <= r * r) { t = 0f; normal = Vector3.zero; return false; }
            return Geo.RayCapsule(o, d, max, p0, p1, r, out t, out normal);
        }

        internal override float Distance(PhysPose pose, Vector3 a, Vector3 b, float limit, out Vector3 onSeg, out Vector3 onShape, out Vector3 normal)
        {
            Vector3 p0, p1, onAxis; float r;
            World(pose, out p0, out p1, out r);
            float len = Mathf.Sqrt(Geo.SegmentSegment(a, b, p0, p1, out onSeg, out onAxis));
            Vector3 v = onSeg - onAxis;
            if (len > 1e-9f) normal = v / len;
            else
            {
                // The segments cross: push out sideways from the axis.
                Vector3 axis = p1 - p0;
                normal = axis.sqrMagnitude > 1e-12f ? Vector3.Cross(axis, b - a) : Vector3.zero;
                if (normal.sqrMagnitude < 1e-12f) normal = axis.sqrMagnitude > 1e-12f ? Vector3.Cross(axis, Vector3.up) : Vector3.up;
                if (normal.sqrMagnitude < 1e-12f) normal = Vector3.right;
                normal = normal.normalized;
            }
            onShape = onAxis + normal * r;
            return len - r;
        }

        internal override void Probes(PhysPose pose, List<Probe> into)
        {
            Vector3 p0, p1; float r;
            World(pose, out p0, out p1, out r);
            into.Add(new Probe(p0, p1, r));
        }
    }

    public class BoxCollider : Collider
    {
        Vector3 m_center, m_size = Vector3.one;

        public Vector3 center { get { return m_center; } set { m_center = value; Changed(); } }
        public Vector3 size { get { return m_size; } set { m_size = value; Changed(); } }

        // An oriented box: its centre, the world rotation and the half extents scaled by the lossy scale.
        void World(PhysPose pose, out Vector3 c, out Vector3 e)
        {
            c = pose.Point(center);
            Vector3 sz = Vector3.Scale(size, pose.s);
            e = new Vector3(Math.Abs(sz.x), Math.Abs(sz.y), Math.Abs(sz.z)) * 0.5f;
        }

        internal override Bounds WorldBounds(PhysPose pose)
        {
            Vector3 c, e;
            World(pose, out c, out e);
            Vector3 ax = pose.r * new Vector3(e.x, 0f, 0f), ay = pose.r * new Vector3(0f, e.y, 0f), az = pose.r * new Vector3(0f, 0f, e.z);
            Vector3 ext = new Vector3(
                Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x),
                Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y),
                Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
            return new Bounds(c, ext * 2f);
        }

        internal override bool RayTest(PhysPose pose, Vector3 o, Vector3 d, float max, out float t, out Vector3 normal, out int triangle)
        {
            Vector3 c, e;
            World(pose, out c, out e);
            triangle = -1;
            var inv = Quaternion.Inverse(pose.r);
            Vector3 lo = inv * (o - c), ld = inv * d;
            if (Math.Abs(lo.x) <= e.x && Math.Abs(lo.y) <= e.y && Math.Abs(lo.z) <= e.z) { t = 0f; normal = Vector3.zero; return false; }
            Vector3 ln;
            if (!Geo.RayBox(lo, ld, max, e, out t, out ln)) { normal = Vector3.zero; return false; }
            normal = pose.r * ln;
            return true;
        }

        internal override float Distance(PhysPose pose, Vector3 a, Vector3 b, float limit, out Vector3 onSeg, out Vector3 onShape, out Vector3 normal)
        {
            Vector3 c, e;
            World(pose, out c, out e);
            var inv = Quaternion.Inverse(pose.r);
            Vector3 la = inv * (a - c), lb = inv * (b - c);
            // The segment lies within its own box: the gap between the two boxes is a bound from below, answer
            // enough when it is beyond the limit.
            Vector3 gap = Vector3.zero;
            for (int i = 0; i < 3; i++) gap[i] = Math.Max(0f, Math.Max(Math.Min(la[i], lb[i]) - e[i], -e[i] - Math.Max(la[i], lb[i])));
            float lower = gap.magnitude;
            if (lower > limit)
            {
                onSeg = a; normal = pose.r * (gap / lower); onShape = a - normal * lower;
                return lower;
            }
            Vector3 ob, n;
            float at = 0f;
            // The signed distance to a box is convex, so along a segment its minimum is found by a convex search.
            if ((lb - la).sqrMagnitude > 1e-12f)
                Geo.MinimizeConvex(k => Geo.BoxDistance(la + (lb - la) * k, e, out ob, out n), out at);
            Vector3 lp = la + (lb - la) * at;
            float dist = Geo.BoxDistance(lp, e, out ob, out n);
            onSeg = a + (b - a) * at;
            onShape = c + pose.r * ob;
            normal = pose.r * n;
            return dist;
        }

        internal override void Probes(PhysPose pose, List<Probe> into)
        {
            Vector3 c, e;
            World(pose, out c, out e);
            var corner = new Vector3[8];
            for (int i = 0; i < 8; i++)
                corner[i] = c + pose.r * new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z);
            // The twelve edges: corners that differ in one bit.
            for (int i = 0; i < 8; i++)
                for (int bit = 1; bit < 8; bit <<= 1)
                    if ((i & bit) == 0) into.Add(new Probe(corner[i], corner[i | bit], 0f));
        }
    }

    public class MeshCollider : Collider
    {
        Mesh m_mesh;
        // The mesh as it was when assigned (the engine cooks it then): local vertices and triangles.
        Vector3[] m_local;
        int[] m_tris;
        // World vertices for the last placement.
        Vector3[] m_world;
        Matrix4x4 m_worldFor;
        Bounds m_worldBounds;

        public Mesh sharedMesh
        {
            get { return m_mesh; }
            set
            {
                m_mesh = value;
                m_world = null;
                Changed();
                if (value == null) { m_local = null; m_tris = null; return; }
                m_local = value.vertices;
                m_tris = value.triangles;
            }
        }

        // A convex collider is solid inside its hull; a plain one is only its surface.
        public bool convex { get; set; }

        internal override bool ConvexShape { get { return convex; } }

        bool Cook(PhysPose pose)
        {
            if (m_mesh == null || m_local == null || m_tris == null || m_local.Length == 0 || m_tris.Length < 3) return false;
            if (m_world != null && m_worldFor == pose.m) return true;
            if (m_world == null || m_world.Length != m_local.Length) m_world = new Vector3[m_local.Length];
            var m = pose.m;
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
            for (int i = 0; i < m_local.Length; i++)
            {
                Vector3 w = m.MultiplyPoint3x4(m_local[i]);
                m_world[i] = w;
                min = Vector3.Min(min, w); max = Vector3.Max(max, w);
            }
            m_worldBounds = new Bounds((min + max) * 0.5f, max - min);
            m_worldFor = m;
            return true;
        }

        internal override Bounds WorldBounds(PhysPose pose)
        {
            return Cook(pose) ? m_worldBounds : new Bounds(pose.p, Vector3.zero);
        }

        internal override bool RayTest(PhysPose pose, Vector3 o, Vector3 d, float max, out float t, out Vector3 normal, out int triangle)
        {
            t = float.PositiveInfinity; normal = Vector3.zero; triangle = -1;
            if (!Cook(pose)) return false;
            if (convex && Inside(o) < 0f) return false;
            var w = m_world;
            for (int i = 0; i + 2 < m_tris.Length; i += 3)
            {
                Vector3 a = w[m_tris[i]], b = w[m_tris[i + 1]], c = w[m_tris[i + 2]];
                float ti, u, v;
                // Only front faces are hit, as for the engine's mesh colliders.
                if (Geo.RayTriangle(o, d, Math.Min(max, t), a, b, c, true, out ti, out u, out v) && ti < t)
                {
                    t = ti; triangle = i / 3;
                    normal = Vector3.Cross(b - a, c - a).normalized;
                }
            }
            return triangle >= 0;
        }

        // For a convex mesh: the largest signed distance to its faces' planes (negative inside).
        float Inside(Vector3 p) { Vector3 n; return Inside(p, out n); }

        float Inside(Vector3 p, out Vector3 normal)
        {
            float best = float.NegativeInfinity;
            normal = Vector3.up;
            var w = m_world;
            for (int i = 0; i + 2 < m_tris.Length; i += 3)
            {
                Vector3 a = w[m_tris[i]];
                Vector3 n = Vector3.Cross(w[m_tris[i + 1]] - a, w[m_tris[i + 2]] - a);
                float len = n.magnitude;
                if (len < 1e-12f) continue;
                n /= len;
                float s = Vector3.Dot(n, p - a);
                if (s > best) { best = s; normal = n; }
            }
            return best;
        }

        internal override float Distance(PhysPose pose, Vector3 a, Vector3 b, float limit, out Vector3 onSeg, out Vector3 onShape, out Vector3 normal)
        {
            onSeg = a; onShape = pose.p; normal = Vector3.up;
            if (!Cook(pose)) return float.PositiveInfinity;
            var segBounds = new Bounds(a, Vector3.zero);
            segBounds.Encapsulate(b);
            if (!Geo.Overlaps(segBounds, m_worldBounds, limit) && !convex) return limit;
            float best = float.PositiveInfinity;
            var w = m_world;
            Vector3 smin = segBounds.min, smax = segBounds.max;
            for (int i = 0; i + 2 < m_tris.Length; i += 3)
            {
                Vector3 p = w[m_tris[i]], q = w[m_tris[i + 1]], r = w[m_tris[i + 2]];
                float reach = Math.Min(best, limit);
                // A triangle whose box lies farther from the segment's box than the best so far is skipped.
                if (Math.Min(p.x, Math.Min(q.x, r.x)) > smax.x + reach || Math.Max(p.x, Math.Max(q.x, r.x)) < smin.x - reach
                    || Math.Min(p.y, Math.Min(q.y, r.y)) > smax.y + reach || Math.Max(p.y, Math.Max(q.y, r.y)) < smin.y - reach
                    || Math.Min(p.z, Math.Min(q.z, r.z)) > smax.z + reach || Math.Max(p.z, Math.Max(q.z, r.z)) < smin.z - reach) continue;
                Vector3 s1, s2;
                float d = Geo.SegmentTriangle(a, b, p, q, r, out s1, out s2);
                if (d < best)
                {
                    best = d; onSeg = s1; onShape = s2;
                    Vector3 v = s1 - s2;
                    Vector3 fn = Vector3.Cross(q - p, r - p).normalized;
                    normal = d > 1e-6f ? v / d : fn;
                }
            }
            if (convex)
            {
                // A segment reaching inside the hull: its deepest sampled point gives the depth.
                float depth = 0f;
                Vector3 n;
                for (int k = 0; k <= 4; k++)
                {
                    Vector3 x = k < 4 ? a + (b - a) * (k / 3f) : onSeg;
                    if (k == 3) x = b;
                    float s = Inside(x, out n);
                    if (s < 0f && -s > depth) { depth = -s; normal = n; onSeg = x; onShape = x + n * depth; }
                }
                if (depth > 0f) return -depth;
            }
            return best == float.PositiveInfinity ? limit : best;
        }

        internal override void Probes(PhysPose pose, List<Probe> into)
        {
            if (!Cook(pose)) return;
            // The vertices, at most 64 of them, spread over the mesh.
            int n = m_world.Length;
            int step = Math.Max(1, n / 64);
            for (int i = 0; i < n; i += step) into.Add(new Probe(m_world[i], m_world[i], 0f));
        }
    }
}
