using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace FennoVio {
    // One vertex buffer, one draw — our whole figure. Colour is all.
    internal class MB {
        public readonly List<Vector3> v = new List<Vector3>(256);
        public readonly List<Color> c = new List<Color>(256);
        public readonly List<int> t = new List<int>(512);
        public Matrix4x4 xf = Matrix4x4.identity;

        public void Clear() { v.Clear(); c.Clear(); t.Clear(); xf = Matrix4x4.identity; pieceV = 0; pieceT = 0; }

        // Colours are authored in sRGB. When Linear is set, values up to 1 go through a polynomial
        // sRGB-to-linear fit, and values above 1 are stretched so HDR colours keep their headroom.
        public static bool Linear = false;
        /// <summary>
        /// Continuous at 1: the polynomial gives 0.3053 + 0.6822 + 0.0125 ≈ 1.0 there. Above 1 the
        /// slope is 1.5, so x = 2 maps to 2.5. Inputs of zero or below clamp to 0.
        /// </summary>
        private static float Lin(float x) { return x <= 0f ? 0f : x > 1f ? 1f + (x - 1f) * 1.5f : x * (x * (x * 0.30530602f + 0.6821711f) + 0.012522878f); }
        private static Color Lin(Color k) {
            if (!Linear) return k;
            return new Color(Lin(k.r), Lin(k.g), Lin(k.b), k.a);
        }

        /// <summary>
        /// The current xf is baked in when a vertex is added, so changing xf only affects vertices
        /// added later.
        /// </summary>
        public int V(Vector3 p, Color col) { v.Add(xf.MultiplyPoint3x4(p)); c.Add(Lin(col)); return v.Count - 1; }
        public void Tri(int a, int b, int d) { t.Add(a); t.Add(b); t.Add(d); }
        public void Quad(int a, int b, int d, int e) { Tri(a, b, d); Tri(a, d, e); }
        public void TriF(Vector3 a, Vector3 b, Vector3 d, Color col) { Tri(V(a, col), V(b, col), V(d, col)); }
        public void QuadF(Vector3 a, Vector3 b, Vector3 d, Vector3 e, Color cab, Color cde) {
            int v0 = V(a, cab), v1 = V(b, cab), v2 = V(d, cde), v3 = V(e, cde); Quad(v0, v1, v2, v3);
        }

        public static Color Mul(Color col, float k) { return new Color(col.r * k, col.g * k, col.b * k, col.a); }

        // A fixed light from above so forms read; each piece is lit as one unit, under the same rig.
        static readonly Vector3 LightDir = new Vector3(0.35f, 0.85f, 0.4f).normalized;
        int pieceV, pieceT;
        public void Begin() { pieceV = v.Count; pieceT = t.Count; }

        // Turn the finished piece's faces outward from its centre and shade its colours against a light from above.
        public void End(bool light = true) {
            // Nothing added since Begin means there is nothing to orient or shade.
            int n = v.Count - pieceV; if (n <= 0) return;
            Vector3 ctr = Vector3.zero; for (int i = pieceV; i < v.Count; i++) ctr += v[i]; ctr /= n;
            var seen = new bool[n];
            for (int i = pieceT; i + 2 < t.Count; i += 3) {
                Vector3 p0 = v[t[i]], p1 = v[t[i + 1]], p2 = v[t[i + 2]];
                Vector3 nrm = Vector3.Cross(p1 - p0, p2 - p0);
                // Swapping the last two indices reverses the winding, so the normal faces away
                // from the piece's centroid. This only holds for forms that are roughly convex
                // around that centroid.
                if (Vector3.Dot(nrm, (p0 + p1 + p2) / 3f - ctr) < 0f) { int s = t[i + 1]; t[i + 1] = t[i + 2]; t[i + 2] = s; nrm = -nrm; }
                // Degenerate triangles still get oriented above, but they are left unshaded.
                if (!light || nrm.sqrMagnitude < 1e-14f) continue;
                // Facing the light gives k = 1 and lv = 1.08. Facing away gives k = 0 and lv =
                // 0.58. Blue uses lv*.88+.12, so in full shade it stays at 0.63 rather than 0.58,
                // which cools the shadows.
                float k = Vector3.Dot(nrm.normalized, LightDir) * .5f + .5f, lv = Mathf.Lerp(.58f, 1.08f, k);
                for (int j = 0; j < 3; j++) {
                    int vi = t[i + j];
                    // Each piece vertex is shaded once, by the first triangle that uses it.
                    // Vertices from before Begin are never touched here.
                    if (vi < pieceV || seen[vi - pieceV]) continue;
                    seen[vi - pieceV] = true; var col = c[vi];
                    c[vi] = new Color(col.r * lv, col.g * lv, col.b * (lv * .88f + .12f), col.a);
                }
            }
            // Moving the marks forward means the next End without a Begin only covers newer
            // geometry.
            pieceV = v.Count; pieceT = t.Count;
        }

        // A closed ring prism between two y-planes: limbs, horns etc. rx/rz let limbs be elliptical.
        public void PrismY(float y0, float y1, float rx0, float rz0, float rx1, float rz1, int n,
            Color c0, Color c1, bool caps = true, float altDark = 1f, float rot = 0f) {
            // Every segment gets its own four vertices, so End shades each facet flat. n must be
            // positive, because it is used as a divisor in the angle step.
            for (int i = 0; i < n; i++) {
                float a = rot + i * Mathf.PI * 2f / n, b = rot + (i + 1) * Mathf.PI * 2f / n;
                var p00 = new Vector3(Mathf.Sin(a) * rx0, y0, Mathf.Cos(a) * rz0);
                var p10 = new Vector3(Mathf.Sin(b) * rx0, y0, Mathf.Cos(b) * rz0);
                var p01 = new Vector3(Mathf.Sin(a) * rx1, y1, Mathf.Cos(a) * rz1);
                var p11 = new Vector3(Mathf.Sin(b) * rx1, y1, Mathf.Cos(b) * rz1);
                // Odd segments are scaled by altDark to make stripes. With an odd n, the last
                // segment and the first segment are both undarkened and sit next to each other.
                float k = (i % 2 == 1) ? altDark : 1f;
                QuadF(p00, p10, p11, p01, Mul(c0, k), Mul(c1, k));
                if (caps) {
                    TriF(new Vector3(0, y0, 0), p10, p00, Mul(c0, k));
                    TriF(new Vector3(0, y1, 0), p01, p11, Mul(c1, k));
                }
            }
        }

        // Radial ring between two radii over a full circle — halos, reactor glows, rings.
        public void RingBand(int n, Func<float, float> r0, Func<float, float> r1, Color c0, Color c1) {
            int b = v.Count;
            // Loops to n inclusive, so the pair at angle 2π duplicates the first pair. This gives
            // the seam its own vertices. r0 and r1 receive the angle in radians.
            for (int i = 0; i <= n; i++) {
                float a = i * Mathf.PI * 2f / n, cs = Mathf.Cos(a), sn = Mathf.Sin(a);
                float ra0 = r0(a), ra1 = r1(a);
                V(new Vector3(cs * ra0, sn * ra0, 0), c0);
                V(new Vector3(cs * ra1, sn * ra1, 0), c1);
            }
            // p is inner i, p+1 is outer i, p+3 is outer i+1 and p+2 is inner i+1.
            for (int i = 0; i < n; i++) { int p = b + i * 2; Quad(p, p + 1, p + 3, p + 2); }
        }

        // Polyline ribbon, for tails and frills.
        public void Line2D(IList<Vector2> pts, Func<float, float> halfWidth, Color col, Color colEnd) {
            int n = pts.Count; if (n < 2) return;
            int b = v.Count;
            for (int i = 0; i < n; i++) {
                // Uses a central difference, or one-sided at the ends. Two equal neighbours
                // normalise to a zero vector, which leaves that point with zero width.
                Vector2 dir = (pts[Mathf.Min(n - 1, i + 1)] - pts[Mathf.Max(0, i - 1)]).normalized;
                Vector2 nrm = new Vector2(-dir.y, dir.x);
                // u runs 0..1 by point index, not by length along the line.
                float u = (float)i / (n - 1), hw = halfWidth(u);
                Color cc = Color.Lerp(col, colEnd, u);
                Vector2 a = pts[i] + nrm * hw, bb = pts[i] - nrm * hw;
                V(new Vector3(a.x, a.y, 0), cc); V(new Vector3(bb.x, bb.y, 0), cc);
            }
            for (int i = 0; i < n - 1; i++) { int p = b + i * 2; Quad(p, p + 1, p + 3, p + 2); }
        }

        public Mesh ToMesh(string name = "tae") {
            var m = new Mesh { name = name, hideFlags = HideFlags.HideAndDontSave };
            Apply(m);
            return m;
        }

        // Refit an editable mesh (over 65k verts needs the wide index format the moment we exceed it).
        public void Apply(Mesh m) {
            m.Clear();
            // 16-bit indices address at most 65535 vertices, so the switch comes with a margin.
            if (v.Count > 65000) m.indexFormat = IndexFormat.UInt32;
            // Vertices go in before triangles because SetTriangles checks indices against the
            // current vertex count.
            m.SetVertices(v); m.SetColors(c); m.SetTriangles(t, 0);
            m.RecalculateBounds();
        }

        // A copy of the mesh with the same triangles, pushed out along welded vertex normals and
        // coloured flat, for an outline shell.
        public Mesh Hull(float thickness, Color col) {
            // Face normals are summed per quantised position. Split vertices at a hard edge then
            // move together and the shell does not tear.
            var welded = new Dictionary<Vector3, Vector3>();
            for (int i = 0; i + 2 < t.Count; i += 3) {
                Vector3 a = v[t[i]], b = v[t[i + 1]], d = v[t[i + 2]];
                Vector3 n = Vector3.Cross(b - a, d - a); if (n.sqrMagnitude < 1e-14f) continue;
                n.Normalize();
                for (int j = 0; j < 3; j++) {
                    Vector3 key = Key(v[t[i + j]]); welded.TryGetValue(key, out Vector3 sum);
                    welded[key] = sum + n;
                }
            }
            var nv = new List<Vector3>(v.Count); var nc = new List<Color>(v.Count); Color h = Lin(col);
            for (int i = 0; i < v.Count; i++) {
                welded.TryGetValue(Key(v[i]), out Vector3 sum);
                // A vertex touched only by degenerate faces has no summed normal, so it stays in
                // place.
                nv.Add(v[i] + (sum.sqrMagnitude > 1e-10f ? sum.normalized : Vector3.zero) * thickness); nc.Add(h);
            }
            var m = new Mesh { name = "tae_hull", hideFlags = HideFlags.HideAndDontSave };
            if (nv.Count > 65000) m.indexFormat = IndexFormat.UInt32;
            m.SetVertices(nv); m.SetColors(nc); m.SetTriangles(t, 0); m.RecalculateBounds();
            return m;
        }
        static Vector3 Key(Vector3 p) {
            // Snaps to a 1/2000 grid: x = 1.2345 becomes 2469. Points closer than about 0.0005
            // usually share a key.
            return new Vector3(Mathf.Round(p.x * 2000f), Mathf.Round(p.y * 2000f), Mathf.Round(p.z * 2000f));
        }
    }
}
