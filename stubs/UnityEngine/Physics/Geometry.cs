// Stand-in for the Unity engine: the geometry under the physics queries (closest points, ray and segment tests).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Static geometry helpers that answer closest-point, distance, ray-hit and overlap queries;
    /// degenerate segments, with squared length under 1e-12, are treated as single points.
    /// ClosestOnSegment builds on SegmentParam. SegmentTriangle returns 0 when the segment, cast as
    /// a ray of its own length, hits the triangle on either face. Otherwise it keeps the least of
    /// the two endpoint-to-triangle distances and the three segment-to-edge distances from
    /// SegmentSegment. RayCapsule combines two RaySphere tests at the end caps with an
    /// infinite-cylinder test, keeping the cylinder hit only where it falls between the ends and
    /// taking the earliest entry. The sphere, cylinder and box tests report no hit for a ray that
    /// starts inside the shape.
    /// </summary>
    internal static class Geo
    {
        // Parameter in [0, 1] of the point of segment ab closest to p.
        internal static float SegmentParam(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len2 = Vector3.Dot(ab, ab);
            if (len2 < 1e-12f) return 0f;
            return Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
        }

        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            return a + (b - a) * SegmentParam(a, b, p);
        }

        // Closest points c1 on p1q1 and c2 on p2q2; returns the squared distance between them.
        internal static float SegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, t;
            if (a < 1e-12f && e < 1e-12f)
            {
                c1 = p1; c2 = p2;
                return (c1 - c2).sqrMagnitude;
            }
            if (a < 1e-12f)
            {
                s = 0f;
                t = Mathf.Clamp01(f / e);
            }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e < 1e-12f)
                {
                    t = 0f;
                    s = Mathf.Clamp01(-c / a);
                }
                else
                {
                    float b = Vector3.Dot(d1, d2);
                    float denom = a * e - b * b;
                    s = denom > 1e-12f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
            return (c1 - c2).sqrMagnitude;
        }

        // Closest point of triangle abc to p (by the Voronoi regions of the triangle).
        internal static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && (d4 - d3) >= 0f && (d5 - d6) >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }

        // Ray o + d t against triangle abc, both faces unless cullBack; t within [0, max].
        internal static bool RayTriangle(Vector3 o, Vector3 d, float max, Vector3 a, Vector3 b, Vector3 c, bool cullBack, out float t, out float u, out float v)
        {
            t = u = v = 0f;
            Vector3 e1 = b - a, e2 = c - a;
            Vector3 pv = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, pv);
            if (cullBack ? det < 1e-12f : Math.Abs(det) < 1e-12f) return false;
            // A front face (clockwise seen from the ray) has det > 0 with this operand order.
            float inv = 1f / det;
            Vector3 tv = o - a;
            u = Vector3.Dot(tv, pv) * inv;
            if (u < 0f || u > 1f) return false;
            Vector3 qv = Vector3.Cross(tv, e1);
            v = Vector3.Dot(d, qv) * inv;
            if (v < 0f || u + v > 1f) return false;
            t = Vector3.Dot(e2, qv) * inv;
            return t >= 0f && t <= max;
        }

        // Closest points between segment pq and triangle abc; returns the distance.
        internal static float SegmentTriangle(Vector3 p, Vector3 q, Vector3 a, Vector3 b, Vector3 c, out Vector3 onSeg, out Vector3 onTri)
        {
            Vector3 d = q - p;
            float len = d.magnitude;
            float t, u, v;
            if (len > 1e-9f && RayTriangle(p, d / len, len, a, b, c, false, out t, out u, out v))
            {
                onSeg = onTri = p + d * (t / len);
                return 0f;
            }
            onSeg = p; onTri = ClosestOnTriangle(p, a, b, c);
            float best = (onTri - p).sqrMagnitude;
            if (len <= 1e-9f) return Mathf.Sqrt(best);
            Vector3 tq = ClosestOnTriangle(q, a, b, c);
            float dq = (tq - q).sqrMagnitude;
            if (dq < best) { best = dq; onSeg = q; onTri = tq; }
            Vector3 s1, s2;
            float de = SegmentSegment(p, q, a, b, out s1, out s2);
            if (de < best) { best = de; onSeg = s1; onTri = s2; }
            de = SegmentSegment(p, q, b, c, out s1, out s2);
            if (de < best) { best = de; onSeg = s1; onTri = s2; }
            de = SegmentSegment(p, q, c, a, out s1, out s2);
            if (de < best) { best = de; onSeg = s1; onTri = s2; }
            return Mathf.Sqrt(best);
        }

        // First entry of the ray into the sphere, t within [0, max]; false when the ray starts inside.
        internal static bool RaySphere(Vector3 o, Vector3 d, float max, Vector3 c, float r, out float t)
        {
            t = 0f;
            Vector3 m = o - c;
            float cc = Vector3.Dot(m, m) - r * r;
            if (cc <= 0f) return false;
            float b = Vector3.Dot(m, d);
            if (b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - Mathf.Sqrt(disc);
            return t >= 0f && t <= max;
        }

        // Entry of the ray into the capsule around segment p0p1 (the ray starts outside); normal at the entry.
        internal static bool RayCapsule(Vector3 o, Vector3 d, float max, Vector3 p0, Vector3 p1, float r, out float t, out Vector3 normal)
        {
            t = float.PositiveInfinity; normal = Vector3.zero;
            float ts;
            if (RaySphere(o, d, max, p0, r, out ts) && ts < t) { t = ts; normal = (o + d * ts - p0) / r; }
            if (RaySphere(o, d, max, p1, r, out ts) && ts < t) { t = ts; normal = (o + d * ts - p1) / r; }
            Vector3 axis = p1 - p0;
            float len = axis.magnitude;
            if (len > 1e-9f)
            {
                Vector3 u = axis / len;
                Vector3 m = o - p0;
                Vector3 dp = d - u * Vector3.Dot(d, u), mp = m - u * Vector3.Dot(m, u);
                float a = Vector3.Dot(dp, dp), b = Vector3.Dot(mp, dp), c = Vector3.Dot(mp, mp) - r * r;
                if (a > 1e-12f && c > 0f)
                {
                    float disc = b * b - a * c;
                    if (disc >= 0f)
                    {
                        float tc = (-b - Mathf.Sqrt(disc)) / a;
                        float s = Vector3.Dot(m + d * tc, u);
                        if (tc >= 0f && tc <= max && s >= 0f && s <= len && tc < t)
                        {
                            t = tc;
                            Vector3 hp = o + d * tc;
                            Vector3 onAxis = p0 + u * s;
                            normal = (hp - onAxis) / r;
                        }
                    }
                }
            }
            return t <= max;
        }

        // Slab test of a ray (in the box's frame) against the box of half extents e; the ray starts outside.
        internal static bool RayBox(Vector3 o, Vector3 d, float max, Vector3 e, out float t, out Vector3 normal)
        {
            float tmin = 0f, tmax = max;
            int axis = -1; float sign = 0f;
            t = 0f; normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                float oi = o[i], di = d[i], ei = e[i];
                if (Math.Abs(di) < 1e-12f)
                {
                    if (oi < -ei || oi > ei) return false;
                    continue;
                }
                float inv = 1f / di;
                float t1 = (-ei - oi) * inv, t2 = (ei - oi) * inv;
                float s = -1f;
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; s = 1f; }
                if (t1 > tmin || axis < 0 && t1 >= tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (axis < 0) return false;
            t = tmin;
            normal[axis] = sign;
            return true;
        }

        // Signed distance from p to the box of half extents e (in the box's frame), with the closest surface
        // point and the outward normal there.
        internal static float BoxDistance(Vector3 p, Vector3 e, out Vector3 onBox, out Vector3 normal)
        {
            Vector3 q = new Vector3(Math.Abs(p.x) - e.x, Math.Abs(p.y) - e.y, Math.Abs(p.z) - e.z);
            if (q.x > 0f || q.y > 0f || q.z > 0f)
            {
                onBox = new Vector3(Mathf.Clamp(p.x, -e.x, e.x), Mathf.Clamp(p.y, -e.y, e.y), Mathf.Clamp(p.z, -e.z, e.z));
                Vector3 v = p - onBox;
                float dist = v.magnitude;
                normal = dist > 1e-12f ? v / dist : Vector3.up;
                return dist;
            }
            int axis = q.x > q.y ? (q.x > q.z ? 0 : 2) : (q.y > q.z ? 1 : 2);
            normal = Vector3.zero;
            normal[axis] = p[axis] >= 0f ? 1f : -1f;
            onBox = p;
            onBox[axis] = normal[axis] * e[axis];
            return q[axis];
        }

        // Minimum over t in [0, 1] of a convex function (golden-section search).
        internal static float MinimizeConvex(Func<float, float> f, out float at)
        {
            const float g = 0.618034f;
            float lo = 0f, hi = 1f;
            float x1 = hi - g, x2 = lo + g;
            float f1 = f(x1), f2 = f(x2);
            for (int i = 0; i < 30; i++)
            {
                if (f1 <= f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - g * (hi - lo); f1 = f(x1); }
                else { lo = x1; x1 = x2; f1 = f2; x2 = lo + g * (hi - lo); f2 = f(x2); }
            }
            at = (lo + hi) * 0.5f;
            float best = f(at);
            float f0 = f(0f), fe = f(1f);
            if (f0 < best) { best = f0; at = 0f; }
            if (fe < best) { best = fe; at = 1f; }
            return best;
        }

        internal static bool Overlaps(Bounds a, Bounds b, float margin)
        {
            Vector3 amin = a.min, amax = a.max, bmin = b.min, bmax = b.max;
            return amin.x - margin <= bmax.x && amax.x + margin >= bmin.x
                && amin.y - margin <= bmax.y && amax.y + margin >= bmin.y
                && amin.z - margin <= bmax.z && amax.z + margin >= bmin.z;
        }
    }
}
