// Stand-in for the Unity engine: the physics queries (rays, casts, overlaps, penetration), computed for real over the
// enabled colliders of active GameObjects. Written from the engine's documented behaviour.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public struct RaycastHit
    {
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal float m_Distance;
        internal Collider m_Collider;
        internal int m_Triangle;

        public Vector3 point { get { return m_Point; } set { m_Point = value; } }
        public Vector3 normal { get { return m_Normal; } set { m_Normal = value; } }
        public float distance { get { return m_Distance; } set { m_Distance = value; } }
        public Collider collider { get { return m_Collider; } }
    }

    public static class Physics
    {
        // The layer the engine leaves out of rays by default ("Ignore Raycast").
        const int IgnoreRaycastLayer = 1 << 2;
        internal const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        internal const int AllLayers = ~0;

        static Vector3 s_gravity = new Vector3(0f, -9.81f, 0f);
        public static Vector3 gravity { get { return s_gravity; } set { s_gravity = value; } }

        // What UseGlobal means for triggers.
        internal static bool queriesHitTriggers = true;

        // Layer pairs that do not collide (both orders set together).
        static readonly uint[] s_layerIgnore = new uint[32];

        public static bool GetIgnoreLayerCollision(int layer1, int layer2)
        {
            if (layer1 < 0 || layer1 > 31 || layer2 < 0 || layer2 > 31) throw new ArgumentException("Layer numbers must be in the range [0...31].");
            return (s_layerIgnore[layer1] & (1u << layer2)) != 0;
        }

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if (layer1 < 0 || layer1 > 31 || layer2 < 0 || layer2 > 31) throw new ArgumentException("Layer numbers must be in the range [0...31].");
            if (ignore) { s_layerIgnore[layer1] |= 1u << layer2; s_layerIgnore[layer2] |= 1u << layer1; }
            else { s_layerIgnore[layer1] &= ~(1u << layer2); s_layerIgnore[layer2] &= ~(1u << layer1); }
        }

        // Both colliders must be enabled and on active GameObjects; the ignore is lost when either is disabled.
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null) { Debug.LogError("IgnoreCollision: a collider is null."); return; }
            if (!collider1.Active || !collider2.Active)
            {
                Debug.LogError("IgnoreCollision: both colliders must be enabled and on active GameObjects.");
                return;
            }
            Collider.Ignore(collider1, collider2, ignore);
        }

        // The queries read the transforms directly, so there is nothing to push to the physics scene.
        public static void SyncTransforms() { }

        // ---- candidates ----

        // The colliders a query sees: enabled, on active GameObjects, in the mask, triggers as asked.
        internal static List<Collider> Live(int layerMask, QueryTriggerInteraction qti)
        {
            var result = s_live;
            result.Clear();
            bool triggers = qti == QueryTriggerInteraction.Collide || (qti == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            var all = Collider.s_all;
            for (int i = all.Count - 1; i >= 0; i--)
            {
                var c = all[i];
                if (c.m_destroyed) { all.RemoveAt(i); continue; }
                if (!c.Active || (c.isTrigger && !triggers)) continue;
                if ((layerMask & (1 << c.m_gameObject.layer)) == 0) continue;
                result.Add(c);
            }
            // Oldest first, as made.
            result.Reverse();
            return result;
        }

        [ThreadStatic] static List<Collider> t_live;
        static List<Collider> s_live { get { return t_live ?? (t_live = new List<Collider>()); } }

        [ThreadStatic] static List<RaycastHit> t_hits;
        static List<RaycastHit> s_hits { get { return t_hits ?? (t_hits = new List<RaycastHit>()); } }

        static int ByDistance(RaycastHit a, RaycastHit b) { return a.m_Distance.CompareTo(b.m_Distance); }

        // ---- rays ----

        // Every collider the ray enters within maxDistance, one hit each, nearest first.
        static List<RaycastHit> RayHits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction qti)
        {
            var hits = s_hits;
            hits.Clear();
            float len = direction.magnitude;
            if (len < 1e-12f || maxDistance < 0f || float.IsNaN(maxDistance)) return hits;
            Vector3 d = direction / len;
            float max = float.IsPositiveInfinity(maxDistance) ? 1e7f : maxDistance;
            Vector3 end = origin + d * max;
            var ray = new Bounds(origin, Vector3.zero);
            ray.Encapsulate(end);
            foreach (var c in Live(layerMask, qti))
            {
                if (!Geo.Overlaps(ray, c.WorldBox, 1e-4f)) continue;
                var pose = c.Pose;
                float t; Vector3 n; int tri;
                if (!c.RayTest(pose, origin, d, max, out t, out n, out tri)) continue;
                hits.Add(new RaycastHit { m_Point = origin + d * t, m_Normal = n, m_Distance = t, m_Collider = c, m_Triangle = tri });
            }
            hits.Sort(ByDistance);
            return hits;
        }

        /// <summary>
        /// The hits come back sorted nearest first in this stub, whereas Unity leaves the order of
        /// RaycastAll results undefined.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // Because the list is sorted before the copy, a results array that is too short keeps
            // the nearest hits here; Unity leaves the order of RaycastNonAlloc results undefined.
            return Fill(RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        }

        // True when something lies on the line between start and end.
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return RayHits(start, d, d.magnitude, layerMask, queryTriggerInteraction).Count > 0;
        }

        static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            if (results == null) return 0;
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        // ---- sweeps ----

        // Sweeps the segment p0p1 swollen by radius along direction: one hit per collider where it first touches.
        // A collider already overlapping at the start reports distance 0, point zero and the normal against the sweep.
        static List<RaycastHit> SweepHits(Vector3 p0, Vector3 p1, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction qti)
        {
            var hits = s_hits;
            hits.Clear();
            float len = direction.magnitude;
            if (len < 1e-12f || maxDistance < 0f || float.IsNaN(maxDistance)) return hits;
            Vector3 d = direction / len;
            float max = float.IsPositiveInfinity(maxDistance) ? 1e7f : maxDistance;
            var swept = new Bounds(p0, Vector3.zero);
            swept.Encapsulate(p1); swept.Encapsulate(p0 + d * max); swept.Encapsulate(p1 + d * max);
            swept.Expand(2f * radius);
            foreach (var c in Live(layerMask, qti))
            {
                if (!Geo.Overlaps(swept, c.WorldBox, 1e-4f)) continue;
                var pose = c.Pose;
                Vector3 onSeg, onShape, n;
                float gap = c.Distance(pose, p0, p1, radius + 1f, out onSeg, out onShape, out n) - radius;
                if (gap <= 0f)
                {
                    hits.Add(new RaycastHit { m_Point = Vector3.zero, m_Normal = -d, m_Distance = 0f, m_Collider = c, m_Triangle = -1 });
                    continue;
                }
                float t;
                if (!Advance(c, pose, p0, p1, radius, d, max, gap, out t, out onShape, out n)) continue;
                hits.Add(new RaycastHit { m_Point = onShape, m_Normal = n, m_Distance = t, m_Collider = c, m_Triangle = -1 });
            }
            hits.Sort(ByDistance);
            return hits;
        }

        // Moves the shape along d until it touches. Each step is the gap, which cannot pass the surface; against a
        // convex shape the gap shrinks no slower than its secant says, so the secant step is taken when longer. A
        // step that still goes past is halved back to the touching point.
        static bool Advance(Collider c, PhysPose pose, Vector3 p0, Vector3 p1, float radius, Vector3 d, float max, float gap,
            out float t, out Vector3 point, out Vector3 normal)
        {
            const float Touch = 1e-4f;
            t = 0f; point = Vector3.zero; normal = Vector3.zero;
            bool secant = c.ConvexShape;
            float safe = 0f, prevT = float.NaN, prevGap = 0f;
            Vector3 onSeg;
            for (int i = 0; i < 100 && gap > Touch; i++)
            {
                float step = gap;
                if (secant && !float.IsNaN(prevT) && prevGap > gap) step = Math.Max(step, gap * (safe - prevT) / (prevGap - gap));
                float next = Math.Min(max, safe + step);
                float g = c.Distance(pose, p0 + d * next, p1 + d * next, radius + Math.Max(1f, 2f * gap), out onSeg, out point, out normal) - radius;
                if (g < -Touch)
                {
                    float lo = safe, hi = next;
                    for (int k = 0; k < 40; k++)
                    {
                        float mid = (lo + hi) * 0.5f;
                        if (c.Distance(pose, p0 + d * mid, p1 + d * mid, radius + 1f, out onSeg, out point, out normal) - radius > 0f) lo = mid; else hi = mid;
                    }
                    safe = lo;
                    gap = 0f;
                    break;
                }
                if (next >= max && g > Touch) return false;
                prevT = safe; prevGap = gap;
                safe = next; gap = g;
            }
            if (gap > Touch * 10f) return false;
            t = safe;
            c.Distance(pose, p0 + d * t, p1 + d * t, radius + 1f, out onSeg, out point, out normal);
            return true;
        }

        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return SweepHits(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(SweepHits(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        }

        // ---- overlaps ----

        static List<Collider> Overlapping(Vector3 p0, Vector3 p1, float radius, int layerMask, QueryTriggerInteraction qti)
        {
            var found = s_found;
            found.Clear();
            var box = new Bounds(p0, Vector3.zero);
            box.Encapsulate(p1);
            box.Expand(2f * radius);
            foreach (var c in Live(layerMask, qti))
            {
                if (!Geo.Overlaps(box, c.WorldBox, 1e-4f)) continue;
                var pose = c.Pose;
                Vector3 onSeg, onShape, n;
                if (c.Distance(pose, p0, p1, radius + 1f, out onSeg, out onShape, out n) <= radius) found.Add(c);
            }
            return found;
        }

        [ThreadStatic] static List<Collider> t_found;
        static List<Collider> s_found { get { return t_found ?? (t_found = new List<Collider>()); } }

        static int Fill(List<Collider> found, Collider[] results)
        {
            if (results == null) return 0;
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Overlapping(position, position, radius, layerMask, queryTriggerInteraction).ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(Overlapping(position, position, radius, layerMask, queryTriggerInteraction), results);
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(Overlapping(point0, point1, radius, layerMask, queryTriggerInteraction), results);
        }

        // ---- penetration ----

        // The shortest move of colliderA (placed at positionA/rotationA) out of colliderB (placed at
        // positionB/rotationB); each keeps its own scale. False when they do not overlap.
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0f;
            if (colliderA == null || colliderB == null) throw new ArgumentNullException(colliderA == null ? "colliderA" : "colliderB");
            var poseA = PhysPose.At(positionA, rotationA, colliderA.transform.lossyScale);
            var poseB = PhysPose.At(positionB, rotationB, colliderB.transform.lossyScale);
            if (!Geo.Overlaps(colliderA.WorldBounds(poseA), colliderB.WorldBounds(poseB), 1e-4f)) return false;
            Vector3 n, point;
            float depth = Collider.Penetration(colliderA, poseA, colliderB, poseB, out n, out point);
            if (!(depth > 0f)) return false;
            direction = n;
            distance = depth;
            return true;
        }
    }
}
