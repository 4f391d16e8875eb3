// Stand-in for the Unity engine: TerrainCollider, the terrain's heightmap (read through its TerrainData) as a solid
// ground for the physics queries. Written from the engine's documented behaviour.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Answers the physics queries against a heightfield read from terrainData, placed at the pose
    /// position and sampled by mapping x and z into the 0..1 span of its size. Normals come from
    /// central height differences one heightmap cell apart, and samples off the edge take the
    /// centre height. A ray is clipped to the terrain box, then marched in steps of about half a
    /// cell until its height above the surface drops to zero or below, then bisected 40 times to
    /// the crossing. A segment's distance samples up to 65 points along it, then refines around the
    /// closest one with Geo.MinimizeConvex.
    /// </summary>
    public class TerrainCollider : Collider
    {
        TerrainData m_data;

        public TerrainData terrainData { get { return m_data; } set { m_data = value; Changed(); } }

        internal override bool ConvexShape { get { return false; } }

        // The heightmap spans [origin, origin + size] in x and z; the terrain is neither rotated nor scaled.
        bool Height(PhysPose pose, float x, float z, out float h)
        {
            h = 0f;
            var td = terrainData;
            Vector3 size = td.size;
            if (size.x <= 0f || size.z <= 0f) return false;
            float u = (x - pose.p.x) / size.x, v = (z - pose.p.z) / size.z;
            if (u < 0f || u > 1f || v < 0f || v > 1f) return false;
            h = pose.p.y + td.GetInterpolatedHeight(u, v);
            return true;
        }

        float Cell()
        {
            var td = terrainData;
            int res = Math.Max(2, td.heightmapResolution);
            return Math.Max(1e-3f, Math.Min(td.size.x, td.size.z) / (res - 1));
        }

        Vector3 Normal(PhysPose pose, float x, float z)
        {
            float c = Cell(), hc, h0, h1, h2, h3;
            if (!Height(pose, x, z, out hc)) return Vector3.up;
            if (!Height(pose, x - c, z, out h0)) h0 = hc;
            if (!Height(pose, x + c, z, out h1)) h1 = hc;
            if (!Height(pose, x, z - c, out h2)) h2 = hc;
            if (!Height(pose, x, z + c, out h3)) h3 = hc;
            return new Vector3(h0 - h1, 2f * c, h2 - h3).normalized;
        }

        internal override Bounds WorldBounds(PhysPose pose)
        {
            if (terrainData == null) return new Bounds(pose.p, Vector3.zero);
            Vector3 size = terrainData.size;
            return new Bounds(pose.p + size * 0.5f, size);
        }

        internal override bool RayTest(PhysPose pose, Vector3 o, Vector3 d, float max, out float t, out Vector3 normal, out int triangle)
        {
            t = 0f; normal = Vector3.zero; triangle = -1;
            if (terrainData == null) return false;
            Vector3 size = terrainData.size;
            // The ray is clipped to the terrain's box (with room above and below for flat terrains).
            Vector3 e = new Vector3(size.x * 0.5f, Math.Max(size.y, 1f) * 0.5f + 1f, size.z * 0.5f);
            Vector3 c = pose.p + new Vector3(e.x, size.y * 0.5f, e.z);
            float t0 = 0f, t1 = max;
            for (int i = 0; i < 3; i++)
            {
                float oi = o[i] - c[i], di = d[i];
                if (Math.Abs(di) < 1e-12f) { if (oi < -e[i] || oi > e[i]) return false; continue; }
                float a = (-e[i] - oi) / di, b = (e[i] - oi) / di;
                if (a > b) { float tmp = a; a = b; b = tmp; }
                t0 = Math.Max(t0, a); t1 = Math.Min(t1, b);
                if (t0 > t1) return false;
            }
            float h;
            Func<float, float> gap = k =>
            {
                Vector3 p = o + d * k;
                return Height(pose, p.x, p.z, out h) ? p.y - h : float.NaN;
            };
            float g0 = gap(t0);
            // A ray starting below the surface does not hit it.
            if (g0 <= 0f) return false;
            float flat = Mathf.Sqrt(d.x * d.x + d.z * d.z);
            float step = flat < 1e-6f ? t1 - t0 : Math.Max(Cell() * 0.5f / flat, (t1 - t0) / 4096f);
            float prevT = t0, prevG = g0;
            for (float k = t0; ;)
            {
                k = Math.Min(t1, k + step);
                float g = gap(k);
                if (g <= 0f && !float.IsNaN(prevG) && prevG > 0f)
                {
                    float lo = prevT, hi = k;
                    for (int it = 0; it < 40; it++)
                    {
                        float mid = (lo + hi) * 0.5f;
                        if (gap(mid) > 0f) lo = mid; else hi = mid;
                    }
                    t = hi;
                    Vector3 p = o + d * t;
                    normal = Normal(pose, p.x, p.z);
                    return true;
                }
                prevT = k; prevG = g;
                if (k >= t1) return false;
            }
        }

        // The distance of a point to the terrain, measured to the surface's tangent plane under it (negative below).
        float PointDistance(PhysPose pose, Vector3 p, out Vector3 onShape, out Vector3 normal)
        {
            float h;
            normal = Vector3.up; onShape = p;
            if (!Height(pose, p.x, p.z, out h)) return float.PositiveInfinity;
            normal = Normal(pose, p.x, p.z);
            float dist = (p.y - h) * normal.y;
            onShape = p - normal * dist;
            return dist;
        }

        internal override float Distance(PhysPose pose, Vector3 a, Vector3 b, float limit, out Vector3 onSeg, out Vector3 onShape, out Vector3 normal)
        {
            onSeg = a; onShape = a; normal = Vector3.up;
            if (terrainData == null) return float.PositiveInfinity;
            if (Math.Min(a.y, b.y) > pose.p.y + terrainData.size.y + limit) return limit;
            float cell = Cell();
            float flat = new Vector2(b.x - a.x, b.z - a.z).magnitude;
            int n = Mathf.Clamp(Mathf.CeilToInt(flat / cell), 1, 64);
            float best = float.PositiveInfinity, bestK = 0f;
            for (int i = 0; i <= n; i++)
            {
                float k = i / (float)n;
                Vector3 os, nn;
                float dist = PointDistance(pose, a + (b - a) * k, out os, out nn);
                if (dist < best) { best = dist; bestK = k; }
            }
            if (float.IsPositiveInfinity(best)) return limit;
            if (n > 1)
            {
                // Refined around the best sample.
                float lo = Math.Max(0f, bestK - 1f / n), hi = Math.Min(1f, bestK + 1f / n);
                Vector3 os, nn;
                float at;
                Geo.MinimizeConvex(k => PointDistance(pose, a + (b - a) * (lo + (hi - lo) * k), out os, out nn), out at);
                float refined = PointDistance(pose, a + (b - a) * (lo + (hi - lo) * at), out os, out nn);
                if (refined < best) { best = refined; bestK = lo + (hi - lo) * at; }
            }
            onSeg = a + (b - a) * bestK;
            return PointDistance(pose, onSeg, out onShape, out normal);
        }
    }
}
