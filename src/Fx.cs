/*
 * Builds the effect shapes procedurally and spawns them as short-lived GameObjects, then layers
 * them with particle bursts into hit, stomp, pillar, projectile, ground-mark, debris and blast
 * effects. Meshes are made once on first use and kept in static fields, so every spawn shares
 * them; ground marks are the exception and get a new mesh each call. Make attaches an FxObj whose
 * tick callback receives the object and a t value that the ticks feed to Out, SS and Back, which
 * drive scale, rotation and tint. Flat particles go through Particles.Emit, depth copies through
 * Fx3D, and terrain work through KaijuTerrain and KaijuWorld.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FennoVio
{
    // ================================================================= primitives
    // Primitive tricks (thin cylinders, little spheres, streaks) are banned for
    // effects. These are the replacements: banded meshes with painted outlines.
    static class Fx
    {
        /// <summary>
        /// Cached meshes, built on first demand and then shared by every spawn through sharedMesh,
        /// so no spawn should change their data.
        /// </summary>
        static Mesh ringSoft, ringThin, ringWater, ringFlame, star,
                    curl, tongue, crescentW, crescentF, column, rock, blob, quad;

        /// <summary>
        /// Used on every effect renderer so that flat cel shapes neither cast shadows nor receive
        /// them.
        /// </summary>
        public static void NoShadow(Renderer r)
        { r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false; }

        /// <summary>Fast-out easing: snappy start, soft finish.</summary>
        public static float Out(float t)
        { t = 1f - Mathf.Clamp01(t); return 1f - t * t * t; }

        /// <summary>Smoothstep between two edges (hermite in both directions).</summary>
        public static float SS(float edge0, float edge1, float x)
        { float t = Mathf.Clamp01((x - edge0) / (edge1 - edge0)); return t * t * (3f - 2f * t); }

        /// <summary>Overshooting ease for things that should PING into place.</summary>
        public static float Back(float t)
        { t = Mathf.Clamp01(t) - 1f; return 1f + 2.70158f * t * t * t + 1.70158f * t * t; }

        /// <summary>LookRotation that never degenerates: geometry fans away from
        /// a reference so triangles never end up back-facing.</summary>
        public static Quaternion Rot(Vector3 fwd, Vector3 up = default)
        {
            // A zero forward vector would make LookRotation degenerate, so it falls back to world
            // forward.
            if (fwd.sqrMagnitude < 1e-8f) fwd = Vector3.forward;
            // The default up is the zero vector, so the cross product is zero and this branch
            // always runs when no up is given. Worked example: fwd = (0, 1, 0) is more than 0.9
            // vertical, so up becomes world forward instead of world up.
            if (Vector3.Cross(fwd, up).sqrMagnitude < 1e-8f)
                up = Mathf.Abs(fwd.normalized.y) > 0.9f ? Vector3.forward : Vector3.up;
            return Quaternion.LookRotation(fwd, up);
        }

        /// <summary>Rotation facing the current camera (back-face safe), with the
        /// given up direction.</summary>
        public static Quaternion Face(Vector3 pos, Vector3 up)
        {
            // With no camera available, the shape faces down world −Z.
            Camera cam = ScreenFx.Cam;
            // The forward axis points from the effect toward the camera, so the mesh's XY plane
            // faces the viewer.
            Vector3 toCam = cam != null ? cam.transform.position - pos : Vector3.back;
            return Rot(toCam, up);
        }

        // ------------------------------------------------------------ core spawn
        public static FxObj Make(string name, Mesh mesh, Material mat, Vector3 pos,
                                 Quaternion rot, float scale, float life,
                                 Action<FxObj, float> tick = null)
        {
            // Mats.Init runs on every spawn, before any renderer is created.
            Mats.Init();
            var go = new GameObject(name);
            go.transform.position = pos; go.transform.rotation = rot;
            // Scale is uniform; ticks that need a non-uniform scale overwrite localScale each
            // frame.
            go.transform.localScale = Vector3.one * scale;
            // A null mesh yields a bare FxObj with no renderer, useful as a pure ticker.
            if (mesh != null)
            {
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = mat; NoShadow(mr);
            }
            FxObj fx = go.AddComponent<FxObj>();
            // A null tick is allowed; most callers assign fx.tick after Make returns.
            fx.life = life; fx.tick = tick;
            return fx;
        }

        /// <summary>Extra mesh layer (second pass) parented to an FxObj. Returns
        /// the layer transform so the ticker can drive it on its own clock.</summary>
        public static Transform Layer(FxObj parent, Mesh mesh, Material mat)
        {
            // Passing worldPositionStays false puts the layer at the parent's origin with identity
            // local transform. The layer therefore inherits the parent's animated scale and
            // rotation, and its own localScale stays relative to the parent.
            var go = new GameObject("layer");
            go.transform.SetParent(parent.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat; NoShadow(mr);
            // The transform is returned so that callers can set a relative scale, as Pillar does
            // for its inner core.
            return go.transform;
        }

        // ------------------------------------------------------------ meshes
        public static float GroundHint = float.NaN;

        /// <summary>Ground query: a usable height hint gives the fallback point,
        /// then a single terrain probe supplies the actual floor.</summary>
        public static bool TryGround(Vector3 origin, float maxDown, out Vector3 point, out Vector3 normal)
        {
            // Defaults used when the hint does not apply: straight up, and at most one unit below
            // the origin.
            normal = Vector3.up;
            point = origin - Vector3.up * Mathf.Min(maxDown, 1f);
            // The hint is used only if it lies below origin + 0.5 and no more than maxDown + 3
            // under the origin. Worked example: origin y 10, maxDown 12, hint 2 gives 2 < 10.5 and
            // 8 < 15, so the fallback becomes (x, 2, z).
            if (!float.IsNaN(GroundHint) && GroundHint < origin.y + 0.5f
                && origin.y - GroundHint < maxDown + 3f)
                point = new Vector3(origin.x, GroundHint, origin.z);
            Vector3 p;
            // The probe starts 0.5 above the origin and reaches maxDown + 0.5, so a floor exactly
            // at the origin is still found. On a miss, point keeps the fallback while normal holds
            // whatever Floor wrote.
            if (!KaijuTerrain.Floor(origin + Vector3.up * 0.5f, maxDown + 0.5f, out p, out normal)) return false;
            // Only a successful probe replaces the fallback point.
            point = p;
            return true;
        }

        /// <summary>
        /// Ignores the success flag, so a miss returns the fallback point from TryGround rather
        /// than failing.
        /// </summary>
        public static Vector3 Ground(Vector3 origin, float maxDown, out Vector3 normal)
        { Vector3 p; TryGround(origin, maxDown, out p, out normal); return p; }

        /// <summary>
        /// Convenience form that looks up to 12 units down and discards the normal.
        /// </summary>
        public static Vector3 Ground(Vector3 origin)
        { Vector3 n; return Ground(origin, 12f, out n); }
        // soft banded ring: fades in from the inner edge, out at the outer edge
        static Mesh RingSoftMesh(float inner)
        {
            // Two bands make a soft ring: alpha climbs from 0 at the inner radius to 1 at the
            // midpoint, then falls back to 0 at radius 1. Worked example: inner 0.72 gives mid
            // 0.86. Radii are in unit space and the spawn scale sets the world size.
            var mb = new MB();
            float mid = (inner + 1f) * 0.5f;
            Color clear = new Color(1, 1, 1, 0);
            mb.RingBand(56, a => inner, a => mid, clear, Color.white);
            mb.RingBand(56, a => mid, a => 1f, Color.white, clear);
            return mb.ToMesh("tae_ring");
        }

        static Mesh RingWaterMesh()
        {
            var mb = new MB();
            // jag adds between 0 and 0.05 to an outer radius, repeating nine times per half-turn
            // of a, which gives the lip its scalloped edge.
            Func<float, float> jag = a => 0.05f * Mathf.Abs(Mathf.Sin(a * 9f));
            // Translucent inner wash, from alpha 0 at 0.5 up to 0.55 at 0.8.
            mb.RingBand(96, a => 0.5f, a => 0.8f, Pal.A(Pal.WaterMid, 0f), Pal.A(Pal.WaterMid, 0.55f));
            // The navy band spans 0.78 to 1.06 + jag, wider on both sides than the bands added
            // after it, so it shows as a dark outline around them.
            mb.RingBand(96, a => 0.78f, a => 1.06f + jag(a), Pal.Navy, Pal.Navy);
            mb.RingBand(96, a => 0.8f, a => 0.93f, Pal.WaterDeep, Pal.WaterLight);
            // The foam lip reaches 1.02 + jag, which stays inside the outline's 1.06 + jag.
            mb.RingBand(96, a => 0.93f, a => 1.02f + jag(a), Color.white, Pal.Foam);
            return mb.ToMesh("tae_ringW");
        }

        static Mesh RingFlameMesh()
        {
            var mb = new MB();
            // Two jagged terms: the square root of |sin 7a| gives broad tongues up to 0.1, and
            // |sin(17a + 1)| adds finer teeth up to 0.05, for a peak of 0.15.
            Func<float, float> j = a => 0.1f * Mathf.Pow(Mathf.Abs(Mathf.Sin(a * 7f)), 0.5f)
                                      + 0.05f * Mathf.Abs(Mathf.Sin(a * 17f + 1f));
            // Each later band has a smaller outer radius and scales j down (1, 1, 0.6, 0.3). This
            // leaves stepped cel bands from a dark rim in to a yellow core.
            mb.RingBand(112, a => 0.76f, a => 1.03f + j(a), Pal.FlameDark, Pal.FlameDark);
            mb.RingBand(112, a => 0.78f, a => 1.00f + j(a), Pal.FlameRed, Pal.FlameRed);
            mb.RingBand(112, a => 0.78f, a => 0.9f + 0.6f * j(a), Pal.FlameOrange, Pal.FlameOrange);
            mb.RingBand(112, a => 0.78f, a => 0.84f + 0.3f * j(a), Pal.FlameCore, Pal.FlameYellow);
            return mb.ToMesh("tae_ringF");
        }

        /// <summary>Rounded 4-point star (alternating long/short points) for the
        /// clash flash; anime flash frames are never spheres or radial streaks.</summary>
        static Mesh StarMesh()
        {
            var mb = new MB();
            // One central vertex shared by every point's triangles.
            int c = mb.V(Vector3.zero, Color.white);
            Color clear = new Color(1, 1, 1, 0), soft = new Color(1, 1, 1, 0.9f);
            for (int i = 0; i < 8; i++)
            {
                // Eight points at 45° steps; even indices reach radius 1 and odd ones 0.42, giving
                // four long and four short points.
                float a = i * Mathf.PI / 4f, r = (i % 2 == 0) ? 1.0f : 0.42f;
                // The two base vertices sit ±22.5° either side of the point's angle, close to the
                // centre at radius 0.09.
                float a0 = a - 0.5f * Mathf.PI / 4f, a1 = a + 0.5f * Mathf.PI / 4f;
                // Tip alpha 0 against base alpha 0.9 makes each point fade out toward its end.
                int o = mb.V(new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, 0), clear);
                int p = mb.V(new Vector3(Mathf.Cos(a0) * 0.09f, Mathf.Sin(a0) * 0.09f, 0), soft);
                int q = mb.V(new Vector3(Mathf.Cos(a1) * 0.09f, Mathf.Sin(a1) * 0.09f, 0), soft);
                // Two triangles per point join the centre, a base vertex and the tip.
                mb.Tri(c, p, o); mb.Tri(c, o, q);
            }
            return mb.ToMesh("tae_star");
        }

        /// <summary>Curling wave-tip comma with outline and foam.</summary>
        static Mesh CurlMesh()
        {
            var mb = new MB();
            var c = new List<Vector2>();
            // Centre of the spiral.
            Vector2 cc = new Vector2(0.30f, 0.62f);
            // lead-in onto the curled head starts behind the curl
            c.Add(new Vector2(0.75f, -0.05f));
            // 27 points turn 2.35π radians (about 1.18 turns) clockwise from straight down. The
            // radius shrinks from 0.62 to 0.62 × 0.18 ≈ 0.11, so the line winds into a tight head.
            for (int i = 0; i <= 26; i++)
            {
                float f = i / 26f, a = -Mathf.PI / 2f - f * Mathf.PI * 2.35f; // clockwise spiral
                float r = 0.62f * (1f - 0.82f * f);
                c.Add(cc + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r);
            }
            // Width along the line: 0.142 at the start (s = 0), tapering to 0.012 at the curled
            // end (s = 1).
            Func<float, float> w = s => 0.13f * Mathf.Pow(1f - s, 0.8f) + 0.012f;
            // Three passes over the same centre line: a wider navy outline (1.45× plus 0.02), the
            // white-to-foam body, then a narrow light core at 0.35×.
            mb.Line2D(c, s => w(s) * 1.45f + 0.02f, Pal.Navy, Pal.Navy);
            mb.Line2D(c, w, Color.white, Pal.Foam);
            mb.Line2D(c, s => w(s) * 0.35f, Pal.WaterLight, Pal.WaterLight);
            return mb.ToMesh("tae_curl");
        }

        /// <summary>Cel flame tongue with a stepped base and a pointed tip.</summary>
        static Mesh TongueMesh()
        {
            var mb = new MB();
            // Each layer is a 13-point line rising from y0 to y0 + sc, with a sideways sway of up
            // to 0.16·sc.
            Action<float, float, Color, Color> layer = (sc, y0, c0, c1) =>
            {
                var c = new List<Vector2>();
                for (int i = 0; i <= 12; i++)
                {
                    float f = i / 12f;
                    c.Add(new Vector2(Mathf.Sin(f * 3.6f) * 0.16f * sc, y0 + f * sc));
                }
                // Width peaks near the base and falls to 0 at s = 1. The min term cuts the base to
                // 35 % and ramps to full width by s ≈ 0.11, which makes the stepped base.
                mb.Line2D(c, s => 0.42f * sc * Mathf.Pow(1f - s, 0.75f)
                                  * Mathf.Min(1f, s * 6f + 0.35f), c0, c1); // tapers to a point at the tip
            };
            // Layers shrink in scale (1.14, 1, 0.7, 0.42) and start slightly higher each time, so
            // every inner colour sits inside the one before it.
            layer(1.14f, -0.05f, Pal.FlameDark, Pal.FlameDark);
            layer(1.00f, 0f, Pal.FlameRed, Pal.FlameMagenta);
            layer(0.70f, 0.02f, Pal.FlameOrange, Pal.FlameOrange);
            layer(0.42f, 0.04f, Pal.FlameYellow, Pal.FlameCore);
            return mb.ToMesh("tae_tongue");
        }

        /// <summary>Crescent arc with tapered ends.</summary>
        static Mesh CrescentMesh(bool flame)
        {
            var mb = new MB();
            // rOff shifts the arc radius and wScale scales the stroke width, which lets inner
            // colour bands nest inside the outline.
            Action<float, float, Color> layer = (rOff, wScale, col) =>
            {
                var c = new List<Vector2>();
                for (int i = 0; i <= 24; i++)
                {
                    // The arc spans ±72° around the top of a circle of radius 1 + rOff. It is
                    // shifted down 0.62, so its crest sits at y = 0.38 + rOff.
                    float a = Mathf.Lerp(-72f, 72f, i / 24f) * Mathf.Deg2Rad;
                    float r = 1f + rOff;
                    c.Add(new Vector2(Mathf.Sin(a) * r, Mathf.Cos(a) * r - 0.62f));
                }
                // sin(π·s)^0.7 is 0 at both ends and peaks mid-arc, giving the tapered tips; the
                // 0.004 keeps the ends from collapsing to zero width.
                mb.Line2D(c, s => 0.2f * wScale * Mathf.Pow(Mathf.Sin(Mathf.PI * s), 0.7f) + 0.004f,
                          col, col);
            };
            // Flame layers shrink in width and pull slightly inward. The water version ends with a
            // thin white stroke at rOff 0.13, outside the centre line of the others.
            if (flame)
            {
                layer(0f, 1.25f, Pal.FlameDark);
                layer(0f, 1.0f, Pal.FlameRed);
                layer(-0.03f, 0.7f, Pal.FlameOrange);
                layer(-0.06f, 0.4f, Pal.FlameYellow);
            }
            else
            {
                layer(0f, 1.25f, Pal.Navy);
                layer(0f, 1.0f, Pal.WaterMid);
                layer(-0.04f, 0.6f, Pal.WaterLight);
                layer(0.13f, 0.3f, Color.white);
            }
            return mb.ToMesh("tae_crescent");
        }

        /// <summary>Truncated cone (unit base, unit height) for water/flame pillars —
        /// an anime wall of water is a literal column of water.</summary>
        static Mesh ColumnMesh()
        {
            var mb = new MB();
            // There are 8 rings of 15 vertices each; index 14 lands at the same angle as 0, so the
            // seam has its own vertex.
            for (int ring = 0; ring <= 7; ring++)
            {
                float t = ring / 7f;
                for (int i = 0; i <= 14; i++)
                {
                    // Each ring is rotated by 2.2·t radians, twisting the column by about 126°
                    // from base to top.
                    float a = i * Mathf.PI * 2f / 14f + t * 2.2f; // twist upward
                    // The radius tapers from 1 to 0.75 at the top, with a wobble of ±0.16.
                    float r = 1f + 0.16f * Mathf.Sin(a * 3f + t * 9f) - 0.25f * t;
                    // Alpha is (1 − t)² · 0.9: 0.9 at the base, 0.225 halfway up and 0 at the top,
                    // so the column dissolves upward.
                    mb.V(new Vector3(Mathf.Cos(a) * r, t, Mathf.Sin(a) * r),
                         new Color(1, 1, 1, (1f - t) * (1f - t) * 0.9f));
                }
            }
            for (int ring = 0; ring < 7; ring++)
                for (int i = 0; i < 14; i++)
                {
                    // The row stride is 15, so a + 15 (written 14 + 1) is the same column one ring
                    // up, and a + 16 is its neighbour.
                    int a = ring * 15 + i;
                    mb.Quad(a, a + 1, a + 14 + 2, a + 14 + 1);
                }
            return mb.ToMesh("tae_column");
        }

        /// <summary>Blocky angular rock for Still blasts — never round, never smooth.</summary>
        static Mesh RockMesh()
        {
            var mb = new MB();
            // Six corner points, one top, one bottom and four around an uneven middle, give a
            // lopsided double pyramid.
            Vector3[] v =
            {
                new Vector3(0, 1, 0), new Vector3(0, -0.8f, 0),
                new Vector3(0.9f, 0.1f, 0.2f), new Vector3(-0.8f, -0.1f, 0.3f),
                new Vector3(0.2f, 0.1f, 0.9f), new Vector3(-0.1f, 0f, -1.0f)
            };
            // Eight faces: four around the top apex (0) and four around the bottom apex (1).
            int[] tris =
            {
                0,2,4, 0,4,3, 0,3,5, 0,5,2,
                1,4,2, 1,3,4, 1,5,3, 1,2,5
            };
            Color stone = new Color(0.36f, 0.33f, 0.30f);
            mb.Begin();
            // Each face gets its own shade from (i/3) % 3, multiplying stone by about 0.85, 0.95
            // or 1.05 in turn.
            for (int i = 0; i < tris.Length; i += 3)
                mb.TriF(v[tris[i]], v[tris[i + 1]], v[tris[i + 2]],
                        MB.Mul(stone, 0.85f + 0.30f * ((i / 3) % 3) * 0.33f)); // flat-shade faces
            mb.End(true);
            return mb.ToMesh("tae_rock");
        }

        /// <summary>Low-poly unit blob (sphere); callers scale it to an ellipsoid.</summary>
        public static Mesh BlobMesh()
        {
            // Public and cached, so every caller shares the same blob mesh.
            if (blob != null) return blob;
            var mb = new MB();
            // 7 rows of 9 vertices; v runs from 0 to π, so y goes from 1 at the top to −1 at the
            // bottom.
            int stacks = 6, slices = 8;
            for (int i = 0; i <= stacks; i++)
            {
                float v = i * Mathf.PI / stacks;
                for (int j = 0; j <= slices; j++)
                {
                    float u = j * Mathf.PI * 2f / slices;
                    mb.V(new Vector3(Mathf.Sin(v) * Mathf.Cos(u), Mathf.Cos(v),
                                     Mathf.Sin(v) * Mathf.Sin(u)), Color.white);
                }
            }
            for (int i = 0; i < stacks; i++)
                for (int j = 0; j < slices; j++)
                {
                    // The row stride is slices + 1, so the duplicate seam column lets each quad
                    // reach j + 1 without wrapping.
                    int a = i * (slices + 1) + j;
                    mb.Quad(a, a + 1, a + slices + 2, a + slices + 1);
                }
            blob = mb.ToMesh("tae_blob");
            return blob;
        }

        public static Mesh QuadMesh()
        {
            // Cached like the blob.
            if (quad != null) return quad;
            var mb = new MB();
            // The square spans −1..1, so the transform scale equals the half-width.
            int a = mb.V(new Vector3(-1, -1, 0), Color.white), b = mb.V(new Vector3(-1, 1, 0), Color.white);
            int c = mb.V(new Vector3(1, 1, 0), Color.white), d = mb.V(new Vector3(1, -1, 0), Color.white);
            mb.Quad(a, b, c, d);
            quad = mb.ToMesh("tae_quad");
            return quad;
        }

        // ------------------------------------------------------------ 2D particles
        public static void Sparks(Vector3 pos, Vector3 dir, int n, float speed, Color a, Color b, float size = 0.05f)
        {
            // A zero direction falls back to straight up.
            Vector3 d = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.up;
            for (int i = 0; i < n; i++)
            {
                // The 0.6 bias plus a random offset inside the unit sphere spreads sparks in a
                // loose cone around d. Speed is scaled by 40–100 %.
                Vector3 v = (d * 0.6f + UnityEngine.Random.insideUnitSphere).normalized * speed * UnityEngine.Random.Range(0.4f, 1f);
                Particles.Emit(true, pos, v, a, Pal.A(b, 0f), size, size * 0.3f,
                               UnityEngine.Random.Range(0.25f, 0.6f), 9f, 1.5f, 0.045f, false);
            }
            // Half the count, rounded up, is also spawned as 3D sparks at 1.8× size. Worked
            // example: n = 10 gives 5, and n = 0 gives 0.
            Fx3D.Sparks(pos, d, (n + 1) / 2, speed, a, b, size * 1.8f);
        }

        public static void Droplets(Vector3 pos, Vector3 dir, int n, float speed)
        {
            // Same direction fallback as Sparks.
            Vector3 d = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.up;
            for (int i = 0; i < n; i++)
            {
                // Weaker jitter (0.7) than Sparks but no forward bias factor, so droplets scatter
                // wider around d.
                Vector3 v = (d + UnityEngine.Random.insideUnitSphere * 0.7f).normalized * speed * UnityEngine.Random.Range(0.4f, 1f);
                float s = UnityEngine.Random.Range(0.035f, 0.08f);
                Particles.Emit(false, pos, v, Color.white, Pal.A(Pal.WaterLight, 0.6f), s, s * 0.5f,
                               UnityEngine.Random.Range(0.45f, 0.9f), 14f, 0.4f, 0.02f, false);
            }
            // Half the count, rounded up, also becomes 3D drops.
            Fx3D.Drops(pos, d, (n + 1) / 2, speed, 0.06f);
        }

        public static void Mist(Vector3 pos, int n, float spread, Color c, float size)
        {
            for (int i = 0; i < n; i++)
            {
                // Direction and speed are random, up to spread.
                Vector3 v = UnityEngine.Random.insideUnitSphere * spread;
                // Each puff starts 15 % of its velocity away from pos, with alpha 0.55 × the
                // colour's own alpha fading to 0.
                Particles.Emit(false, pos + v * 0.15f, v, Pal.A(c, c.a * 0.55f), Pal.A(c, 0f),
                               size * 0.5f, size * 1.6f, UnityEngine.Random.Range(0.7f, 1.4f), -0.6f, 2.2f, 0f, true);
            }
        }

        public static void Embers(Vector3 pos, int n, float spread)
        {
            for (int i = 0; i < n; i++)
            {
                // The random spread grows with spread, and an upward push of 0.8–2.4 makes embers
                // rise.
                Vector3 v = UnityEngine.Random.insideUnitSphere * (1f + spread * 3f)
                            + Vector3.up * UnityEngine.Random.Range(0.8f, 2.4f);
                Particles.Emit(true, pos + UnityEngine.Random.insideUnitSphere * spread, v,
                               Pal.FlameYellow, Pal.A(Pal.FlameRed, 0f), 0.045f, 0.010f,
                               UnityEngine.Random.Range(0.8f, 1.7f), -2.2f, 0.8f, 0f, true);
            }
            // a few embers get real depth
            if (n >= 3) Fx3D.Embers(pos, n / 3, spread, false);
            else if (UnityEngine.Random.value < 0.3f) Fx3D.Embers(pos, 1, spread, false);
        }

        public static void Glow(Vector3 pos, Color c, float size, float life)
        {
            // Zero velocity, so the glow stays in place while it grows to 1.4× and fades.
            Particles.Emit(true, pos, Vector3.zero, c, Pal.A(c, 0f), size, size * 1.4f, life, 0f, 0f, 0f, true);
        }

        public static void Mote(Vector3 pos)
        {
            // Rises slowly at 0.3–0.9 with a small random drift.
            Particles.Emit(true, pos, Vector3.up * UnityEngine.Random.Range(0.3f, 0.9f) + UnityEngine.Random.insideUnitSphere * 0.15f,
                           Pal.A(Color.white, 0.8f), Pal.A(Pal.Silver, 0f), 0.035f, 0.01f,
                           UnityEngine.Random.Range(0.9f, 1.8f), 0f, 0.3f, 0f, true);
        }

        public static void InkFlecks(Vector3 pos, int n, float speed)
        {
            for (int i = 0; i < n; i++)
            {
                // onUnitSphere gives every direction equal weight, scaled to 30–100 % of speed.
                Vector3 v = UnityEngine.Random.onUnitSphere * speed * UnityEngine.Random.Range(0.3f, 1f);
                float s = UnityEngine.Random.Range(0.03f, 0.07f);
                Particles.Emit(false, pos, v, Pal.A(Pal.Ink, 0.95f), Pal.A(Pal.Ink, 0f), s, s * 0.4f,
                               UnityEngine.Random.Range(0.3f, 0.6f), 6f, 1f, 0.03f, false);
            }
        }

        // ------------------------------------------------------------ 3D geometry fx
        /// <summary>Clash/eye star. The 3D plane burst is gone — the anime frame is
        /// a flat 4-point star on the camera-facing plane, held 2-3 frames.</summary>
        public static FxObj Star(Vector3 pos, float size, Color col, float life = 0.14f)
        {
            // Drawing is handed to Glyphs, and the method returns null, so callers of the FxObj
            // result get nothing to hold.
            Glyphs.Star(pos, size, col, life);
            return null;
        }

        /// <summary>Flat anime shockwave: banded 2D wave ring facing the camera.</summary>
        public static FxObj Ring(Vector3 pos, Quaternion rot, float r0, float r1, float life,
                                 Color col, bool additive = true, bool thin = false)
        {
            // thin raises the inner edge from 0.72 to 0.93 for a hairline ring, and non-additive
            // rings get a 0.07 spread value. Like Star, the method returns null.
            float inner = thin ? 0.93f : 0.72f, spread = additive ? 0f : 0.07f;
            Glyphs.Ring(pos, rot, r0, r1, life, col, additive, inner, spread, 0);
            return null;
        }

        /// <summary>Contained water wave disc facing along the impact axis.</summary>
        public static FxObj WaterRing(Vector3 pos, Vector3 axis, float r0, float r1, float life)
        {
            // Meshes are built on first use.
            if (ringWater == null) ringWater = RingWaterMesh();
            // The 0.04 offset along the axis places the disc just in front of the hit point. A
            // zero axis normalizes to zero, and Rot then falls back to forward.
            FxObj fx = Make("TAE_WaterRing", ringWater, Mats.Alpha, pos + axis.normalized * 0.04f,
                            Rot(axis, Vector3.forward), r0, life, null);
            fx.tick = (o, t) =>
            {
                // The radius eases from r0 to r1. Worked example: t = 0.75 gives Out ≈ 0.984,
                // nearly full size.
                o.transform.localScale = Vector3.one * Mathf.Lerp(r0, r1, Out(t));
                // Fully opaque until t = 0.5, then fades; alpha is 0.5 at t = 0.75.
                o.Tint(new Color(1, 1, 1, 1f - SS(0.5f, 1f, t)));
            };
            return fx;
        }

        /// <summary>Spinning flame ring panel with a jagged lip.</summary>
        public static FxObj FlameRing(Vector3 pos, Vector3 axis, float r0, float r1, float life)
        {
            if (ringFlame == null) ringFlame = RingFlameMesh();
            // Random total spin of up to ±60° over the life, so rings in a burst do not turn in
            // step.
            float spin = UnityEngine.Random.Range(-60f, 60f);
            Quaternion z = Rot(axis, Vector3.forward);
            FxObj fx = Make("TAE_FlameRing", ringFlame, Mats.Alpha, pos + axis.normalized * 0.05f,
                            z, r0, life, null);
            fx.tick = (o, t) =>
            {
                o.transform.localScale = Vector3.one * Mathf.Lerp(r0, r1, Out(t));
                // Rotation is rebuilt from the base z each frame rather than added on, so it
                // cannot drift.
                o.transform.rotation = z * Quaternion.Euler(0f, 0f, spin * t);
                // RGB above 1 brightens the tint; the fade starts at t = 0.55.
                o.Tint(new Color(1.2f, 1.2f, 1.2f, 1f - SS(0.55f, 1f, t)));
            };
            return fx;
        }

        /// <summary>Wave curl that pops out of a surface with an overshoot and drifts away.</summary>
        public static void WaveCurl(Vector3 pos, Vector3 tangent, Vector3 outward, float size)
        {
            if (curl == null) curl = CurlMesh();
            // The forward axis is tangent × outward, so the flat curl lies in the plane of the
            // tangent and outward directions, with its up along outward.
            Vector3 side = Vector3.Cross(tangent, outward);
            Quaternion rot = Rot(side, outward);
            float life = UnityEngine.Random.Range(0.45f, 0.65f);
            // The starting scale of 0.3·size matches the tick's value at t = 0, since Back(0) = 0.
            FxObj fx = Make("TAE_Curl", curl, Mats.Alpha, pos, rot, size * 0.3f, life, null);
            // Drifts away from the surface and along it at the same time.
            fx.vel = outward.normalized * 0.8f + tangent.normalized * 0.6f;
            fx.tick = (o, t) =>
            {
                // Back(t·2.2) overshoots and then holds at 1 once t passes about 0.45, so the
                // scale pops above 1.05·size and settles there.
                o.transform.localScale = Vector3.one * size * (0.3f + 0.75f * Back(t * 2.2f));
                o.transform.rotation = rot * Quaternion.Euler(0f, 0f, -35f * t);
                o.Tint(new Color(1, 1, 1, 1f - SS(0.55f, 1f, t)));
            };
        }

        /// <summary>Camera-facing flame tongue that swells, flickers and rises.</summary>
        public static void FlameTongue(Vector3 pos, Vector3 dir, float size, float life)
        {
            if (tongue == null) tongue = TongueMesh();
            Vector3 d = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.up;
            // The tongue faces the camera, with its local up (its growth axis) along d.
            Quaternion rot = Face(pos, d);
            float phase = UnityEngine.Random.value * 6f;
            // A random mirror on X varies the silhouette between tongues.
            float flip = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            FxObj fx = Make("TAE_Tongue", tongue, Mats.Alpha, pos, rot, size * 0.4f, life, null);
            fx.vel = d * 1.6f + Vector3.up * 1.2f;
            fx.tick = (o, t) =>
            {
                // The sine starts at about 0.45, peaks near t ≈ 0.41 and reaches 0 at t = 1, so
                // the tongue swells and then collapses to nothing.
                float s = size * Mathf.Sin(Mathf.PI * (0.15f + 0.85f * t));
                // Over the life it narrows to 60 % width and stretches to 1.4× height.
                o.transform.localScale = new Vector3(s * flip * (1f - 0.4f * t), s * (0.8f + 0.6f * t), s);
                // A ±9° flicker that runs about 2.2 cycles over the life, offset per tongue by a
                // random phase.
                o.transform.rotation = rot * Quaternion.Euler(0f, 0f, Mathf.Sin(t * 14f + phase) * 9f);
                o.Tint(new Color(1.15f, 1.15f, 1.15f, 1f - SS(0.6f, 1f, t)));
            };
        }

        /// <summary>Straight line as a thin wide quad (pillars, laser-ish bolts).</summary>
        public static FxObj Line(Vector3 a, Vector3 b, float width, Color col, float life, bool additive = true)
        {
            // Drawing is handed to Glyphs, and the method returns null.
            Glyphs.Line(a, b, width, col, life, additive);
            return null;
        }

        // ------------------------------------------------------------ hit effects
        public static void SteelHit(Vector3 pos, Vector3 dir)
        {
            // The default impact: one flash star and a spark spray.
            Star(pos, 1.1f, Color.white);
            Sparks(pos, dir, 10, 8f, Pal.FlameCore, Pal.FlameOrange);
        }

        public static void Clash(Vector3 pos, Vector3 dir, bool big = false)
        {
            // big scales sizes and speeds by 1.6 and raises the particle count from 18 to 30.
            float m = big ? 1.6f : 1f;
            Star(pos, 1.7f * m, new Color(1f, 0.95f, 0.8f), 0.16f);
            Star(pos, 1.0f * m, Color.white, 0.22f);
            // A thin additive ring faces the camera.
            Ring(pos, Face(pos, Vector3.up), 0.2f, 1.7f * m, 0.25f, Pal.A(Color.white, 0.9f), true, true);
            Vector3 d = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.forward;
            int n = big ? 30 : 18;
            for (int i = 0; i < n; i++)
            {
                // Projecting onto the plane normal to d sprays sparks sideways around the blow,
                // each with a backward kick of up to 3 along −d.
                Vector3 v = Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, d).normalized
                            * UnityEngine.Random.Range(4f, 13f) * m - d * UnityEngine.Random.Range(0f, 3f);
                Particles.Emit(true, pos, v, Pal.FlameCore, Pal.A(Pal.FlameOrange, 0f),
                               0.06f, 0.015f, UnityEngine.Random.Range(0.25f, 0.55f), 10f, 1.5f, 0.05f, false);
            }
            Glow(pos, new Color(1f, 0.9f, 0.6f, 0.9f), 0.5f * m, 0.18f);
            // 3D sparks go up and slightly back, and big doubles their count.
            Fx3D.Sparks(pos, Vector3.up - d * 0.4f, big ? 16 : 8, 11f * m, Pal.FlameCore, Pal.FlameOrange, 0.1f);
            Fx3D.Flash(pos, new Color(1f, 0.92f, 0.75f), 6f * m, 3.2f, 0.16f);
        }

        public static void WaterHit(Vector3 pos, Vector3 dir, float size)
        {
            // A zero direction falls back to forward.
            Vector3 d = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.forward;
            WaterRing(pos, d, 0.25f * size, 1.5f * size, 0.4f);
            Droplets(pos, d + Vector3.up * 0.5f, 10, 7f);
            // anime water impact: three crashing curl tips leaning outward
            Vector3 bt = Vector3.Cross(d, Vector3.up);
            if (bt.sqrMagnitude < 1e-6f) bt = Vector3.right;
            bt.Normalize();
            Vector3 bo = Vector3.Cross(bt, d);
            for (int i = 0; i < 3; i++)
            {
                // Three slots one third of a turn apart, each jittered by up to 0.2 of a turn.
                float a = (i / 3f + UnityEngine.Random.value * 0.2f) * Mathf.PI * 2f;
                // o is a unit vector in the plane perpendicular to d, the direction each curl
                // leans out.
                Vector3 o = bt * Mathf.Cos(a) + bo * Mathf.Sin(a);
                WaveCurl(pos + o * 0.3f * size, d, o, UnityEngine.Random.Range(0.4f, 0.7f) * size);
            }
            Mist(pos, 3, 1.5f, Pal.Foam, 0.5f * size);
            Fx3D.Puff(pos, d * 1.5f + Vector3.up, 0.12f * size, 0.42f * size, 0.45f,
                      Color.white, Pal.WaterLight, false);
            Fx3D.Flash(pos, Pal.WaterLight, 4.5f * size, 2f, 0.18f);
        }

        public static void FlameHit(Vector3 pos, Vector3 dir, float size)
        {
            // A zero direction falls back to forward.
            Vector3 d = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.forward;
            Star(pos, 1.5f * size, Pal.FlameYellow, 0.16f);
            FlameRing(pos, d, 0.25f * size, 1.4f * size, 0.38f);
            // 5-tongue burst clumped around the impact
            for (int i = 0; i < 5; i++)
                FlameTongue(pos + UnityEngine.Random.insideUnitSphere * 0.3f * size,
                            (UnityEngine.Random.onUnitSphere + Vector3.up + d).normalized,
                            UnityEngine.Random.Range(0.4f, 0.75f) * size, UnityEngine.Random.Range(0.3f, 0.5f));
            Sparks(pos, d, 14, 10f, Pal.FlameCore, Pal.FlameRed, 0.05f);
            Embers(pos, 4, 0.3f);
            Glow(pos, Pal.A(Pal.FlameOrange, 0.8f), 0.7f * size, 0.22f);
            // Two additive 3D puffs near the impact.
            for (int i = 0; i < 2; i++)
                Fx3D.Puff(pos + UnityEngine.Random.insideUnitSphere * 0.2f * size,
                          (UnityEngine.Random.onUnitSphere + Vector3.up) * size,
                          0.12f * size, UnityEngine.Random.Range(0.3f, 0.5f) * size, 0.4f,
                          Pal.FlameYellow, Pal.FlameDark, true);
            Fx3D.Flash(pos, Pal.FlameOrange, 5f * size, 2.6f, 0.2f);
        }

        public static void StillHit(Vector3 pos, float size)
        {
            // Still and Divine share this hit: star, thin camera-facing ring, ink flecks, motes
            // and a white flash.
            Star(pos, 2.4f * size, Color.white, 0.20f);
            Ring(pos, Face(pos, Vector3.up), 0.2f, 2.2f * size, 0.3f, Color.white, true, true);
            InkFlecks(pos, 12, 7f);
            for (int i = 0; i < 6; i++) Mote(pos + UnityEngine.Random.insideUnitSphere * 0.5f * size);
            Fx3D.Flash(pos, Color.white, 6f * size, 3f, 0.2f);
        }

        public static void HitFx(Element el, Vector3 pos, Vector3 dir, float size)
        {
            // Any Element value not named here falls through to SteelHit.
            switch (el)
            {
                case Element.Water: WaterHit(pos, dir, size); break;
                case Element.Flame: FlameHit(pos, dir, size); break;
                case Element.Still: case Element.Divine: StillHit(pos, size); break;
                default: SteelHit(pos, dir); break;
            }
        }

        // ------------------------------------------------------------ stomp bursts
        public static void Splash(Vector3 ground, float scale)
        {
            // Two rings with different sizes and lives give an echo.
            WaterRing(ground, Vector3.up, 0.4f * scale, 2.6f * scale, 0.7f);
            WaterRing(ground, Vector3.up, 0.2f * scale, 1.5f * scale, 0.9f);
            int panels = 8;
            for (int i = 0; i < panels; i++)
            {
                // Eight curls around the stomp, each shifted by up to half a slot, placed at
                // radius 0.9·scale and curling outward and upward.
                float a = (i + UnityEngine.Random.value * 0.5f) * Mathf.PI * 2f / panels;
                Vector3 o = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                WaveCurl(ground + o * 0.9f * scale, o, Vector3.up, UnityEngine.Random.Range(0.7f, 1.2f) * scale);
            }
            // Droplet speed grows with the square root of scale. Worked example: scale 4 gives 18.
            Droplets(ground + Vector3.up * 0.2f, Vector3.up, 26, 9f * Mathf.Sqrt(scale));
            Mist(ground + Vector3.up * 0.4f, 6, 2.5f * scale, Pal.Foam, 0.8f * scale);
            Fx3D.WaterBurst(ground, scale);
        }

        public static void FlameBurst(Vector3 pos, float scale)
        {
            Star(pos, 2.6f * scale, Pal.FlameYellow, 0.2f);
            // The ring's axis points at the camera, so the flame disc faces the viewer; with no
            // camera it lies flat, facing up.
            FlameRing(pos, ScreenFx.Cam != null ? ScreenFx.Cam.transform.position - pos : Vector3.up, 0.3f * scale, 2.4f * scale, 0.5f);
            for (int i = 0; i < 10; i++)
            {
                // Taking the absolute y keeps the tongues on the upper hemisphere.
                Vector3 o = UnityEngine.Random.onUnitSphere; o.y = Mathf.Abs(o.y);
                FlameTongue(pos + o * 0.5f * scale, (o + Vector3.up * 0.6f).normalized,
                            UnityEngine.Random.Range(0.6f, 1.2f) * scale, UnityEngine.Random.Range(0.35f, 0.6f));
            }
            Sparks(pos, Vector3.up, 30, 13f, Pal.FlameCore, Pal.FlameRed);
            Embers(pos, 12, 0.6f * scale);
            // A dark, near-black mist adds smoke under the fire.
            Mist(pos, 4, 2f * scale, new Color(0.1f, 0.08f, 0.08f, 0.8f), 0.9f * scale);
            Glow(pos, Pal.A(Pal.FlameOrange, 0.9f), 1.4f * scale, 0.3f);
            Fx3D.Fireball(pos, scale, false);
        }

        public static void SteamBurst(Vector3 pos, float scale)
        {
            // Steam combines both elements: white star and ring, water droplets, flame sparks and
            // grey puffs.
            Star(pos, 3f * scale, Color.white, 0.2f);
            Ring(pos, Face(pos, Vector3.up), 0.3f, 3.2f * scale, 0.45f, Color.white, true, false);
            for (int i = 0; i < 18; i++)
            {
                Vector3 v = UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(2f, 7f) * scale;
                // Flattening y to 70 % of its absolute value keeps the steam spreading outward
                // more than upward.
                v.y = Mathf.Abs(v.y) * 0.7f;
                float s = UnityEngine.Random.Range(0.5f, 1.1f) * scale;
                Particles.Emit(false, pos, v, new Color(1, 1, 1, 0.75f), new Color(0.9f, 0.95f, 1, 0f),
                               s * 0.5f, s * 1.8f, UnityEngine.Random.Range(0.7f, 1.5f), -1.2f, 2.5f, 0f, true);
            }
            Droplets(pos, Vector3.up, 12, 8f);
            Sparks(pos, Vector3.up, 16, 11f, Pal.FlameCore, Pal.FlameOrange, 0.05f);
            for (int i = 0; i < 6; i++)
            {
                Vector3 o = UnityEngine.Random.onUnitSphere; o.y = Mathf.Abs(o.y);
                Fx3D.Puff(pos + o * 0.4f * scale, o * 2.5f * scale + Vector3.up * 1.5f,
                          0.2f * scale, UnityEngine.Random.Range(0.5f, 0.9f) * scale, UnityEngine.Random.Range(0.7f, 1.1f),
                          Color.white, new Color(0.75f, 0.8f, 0.85f), false);
            }
            Fx3D.Flash(pos, Color.white, 8f * scale, 3f, 0.3f);
        }

        /// <summary>Elemental pillar: twisting column with an additive core, shedding cel fragments.</summary>
        public static void Pillar(Vector3 ground, float radius, float height, Element el, float life = 0.9f)
        {
            // anime water/flame column: one literal tapering cylinder, bright
            // core + shimmering outer shell.
            if (column == null) column = ColumnMesh();
            // The shell blends additively for flame and alpha-blended for water.
            bool flame = el == Element.Flame;
            FxObj fx = Make("TAE_Pillar", column, flame ? Mats.Add : Mats.Alpha, ground,
                            Quaternion.identity, 1f, life, null);
            // The additive core layer is 55 % as wide and 105 % as tall as the shell, so it stays
            // relative as the parent scales.
            Layer(fx, column, Mats.Add).localScale = new Vector3(0.55f, 1.05f, 0.55f);
            Color col = flame ? new Color(1.3f, 0.5f, 0.1f, 1f) : new Color(0.25f, 0.6f, 1f, 0.9f);
            // acc is captured by the tick and persists across frames to pace fragment spawns.
            float acc = 0f;
            // The flash sits 30 % up the pillar and its range grows with height.
            Fx3D.Flash(ground + Vector3.up * (height * 0.3f),
                       flame ? Pal.FlameOrange : Pal.WaterLight, height * 1.6f + 4f,
                       flame ? 4f : 2.5f, life * 0.9f);
            fx.tick = (o, t) =>
            {
                // Height shoots up with Out(t·3), reaching full height by t ≈ 0.33, then sags to
                // 70 % by the end. Worked example: t = 0.5 gives 0.9625·height.
                float h = height * Out(t * 3f) * (1f - 0.3f * t * t * t);
                // Width widens to 1.35× radius over the life.
                float w = radius * (1f + t * 0.35f);
                o.transform.localScale = new Vector3(w, h, w);
                // Absolute yaw from t: flame turns 260° one way and water 200° the other.
                o.transform.rotation = Quaternion.Euler(0f, t * (flame ? 260f : -200f), 0f);
                o.Tint(new Color(col.r, col.g, col.b, col.a * (1f - SS(0.5f, 1f, t))));
                acc += Time.deltaTime;
                // At most one fragment every 0.04 s, and none after t = 0.75, so the fading column
                // sheds nothing.
                if (acc < 0.04f || t > 0.75f) return;
                acc = 0f;
                // cel fragments cling to the column mid-life, then shrink away
                float a = UnityEngine.Random.value * Mathf.PI * 2f;
                Vector3 o2 = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // Fragments cling at 90 % of the current width, anywhere up to 70 % of the current
                // height.
                Vector3 at = o.transform.position + o2 * w * 0.9f + Vector3.up * UnityEngine.Random.Range(0f, h * 0.7f);
                if (flame)
                {
                    FlameTongue(at, Vector3.up, UnityEngine.Random.Range(0.7f, 1.4f) * radius * 0.6f, 0.5f);
                    Embers(at, 2, 0.3f);
                }
                else
                {
                    WaveCurl(at, Vector3.Cross(Vector3.up, o2), Vector3.up, UnityEngine.Random.Range(0.5f, 0.9f) * radius * 0.6f);
                    Droplets(at, o2 + Vector3.up, 3, 6f);
                }
            };
        }

        // ------------------------------------------------------------ projectile waves
        /// <summary>Slashing crescent wave projectile.</summary>
        public static void CrescentWave(Vector3 pos, Vector3 dir, float roll, Element el,
                                        float size, float speed, float range,
                                        UnitRef owner, Action<UnitRef, Vector3, Vector3> onHit)
        {
            // Each element keeps its own crescent mesh.
            bool flame = el == Element.Flame;
            if (flame) { if (crescentF == null) crescentF = CrescentMesh(true); }
            else { if (crescentW == null) crescentW = CrescentMesh(false); }
            dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.forward;
            // roll, in degrees, turns the slash plane around the travel direction.
            Vector3 up = Quaternion.AngleAxis(roll, dir) * Vector3.up;
            // Rot(up, dir) faces the mesh plane along the rolled up, with the mesh's Y axis (the
            // crest) along dir. The life range / speed makes the wave vanish after covering range.
            // Worked example: range 20 at speed 40 gives 0.5 s.
            FxObj fx = Make("TAE_Crescent", flame ? crescentF : crescentW, Mats.Alpha, pos,
                            Rot(up, dir), size, range / speed, null);
            fx.vel = dir * speed;
            // Unit ids already hit by this wave, so each unit is struck at most once.
            var hitSet = new HashSet<int>();
            float acc = 0f;
            fx.tick = (o, t) =>
            {
                // Grows by 30 % while it flies, and only fades in the last quarter.
                o.transform.localScale = Vector3.one * size * (1f + 0.3f * t);
                o.Tint(new Color(1.1f, 1.1f, 1.1f, 1f - SS(0.75f, 1f, t)));
                Vector3 at = o.transform.position;
                // cel fragments shed off the crest as the wave advances
                acc += Time.deltaTime;
                // Sheds one fragment about every 0.035 s at a random spot along the blade's width.
                if (acc > 0.035f)
                {
                    acc = 0f;
                    Vector3 x = o.transform.right * size * UnityEngine.Random.Range(-0.9f, 0.9f);
                    if (flame)
                    {
                        FlameTongue(at + x, Vector3.up, size * 0.3f, 0.4f);
                        Sparks(at + x, -dir, 2, 5f, Pal.FlameYellow, Pal.FlameRed, 0.05f);
                    }
                    else
                    {
                        Droplets(at + x, Vector3.up - dir, 2, 4f);
                        if (UnityEngine.Random.value < 0.3f) WaveCurl(at + x, dir, Vector3.up, size * 0.35f);
                    }
                }
                // Without an owner or a callback the wave is visual only.
                if (owner == null || onHit == null) return;
                // Hit radius is the wave size plus 0.6, measured from the wave's centre to each
                // unit's Center.
                float reach = size + 0.6f;
                var units = Game.Units;
                for (int i = 0; i < units.Count; i++)
                {
                    UnitRef u = units[i];
                    // Skips the owner, units without a unit object, units that are not the owner's
                    // enemies, and dead units.
                    if (u == owner || u.unit == null || !owner.IsEnemyOf(u) || u.Dead) continue;
                    if ((u.Center - at).sqrMagnitude > reach * reach) continue;
                    // HashSet.Add is false for repeats, so a unit already struck is skipped.
                    if (!hitSet.Add(u.id)) continue;
                    onHit(u, u.Center, dir);
                }
            };
        }

        // ------------------------------------------------------------ ground marks
        static void Branch(List<List<Vector2>> lines, Vector2 from, float ang, float len, int depth)
        {
            // Each crack is a five-segment wandering line from its start point.
            var line = new List<Vector2>();
            line.Add(from);
            Vector2 cur = from;
            int seg = 5;
            for (int i = 0; i < seg; i++)
            {
                // Heading wanders by up to ±0.45 radians each segment.
                ang += UnityEngine.Random.Range(-0.45f, 0.45f);
                cur += new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * (len / seg);
                line.Add(cur);
                // Only depth 0 branches, so cracks fork at most once. There is a 30 % chance per
                // segment from the second one on, at ±0.8 radians and 45 % length.
                if (depth < 1 && i >= 1 && UnityEngine.Random.value < 0.3f)
                    Branch(lines, cur, ang + (UnityEngine.Random.value < 0.5f ? 0.8f : -0.8f), len * 0.45f, depth + 1);
            }
            // Sub-branches are added before the line that spawned them; order does not matter to
            // the drawing.
            lines.Add(line);
        }

        public static void GroundCrack(Vector3 pos, Vector3 normal, float radius, bool glow = false,
                                       bool golden = false, bool atomic = false)
        {
            // While the world is scarring, the crack is handed to KaijuWorld.Scar as a hot or cold
            // scar and no mesh is made.
            if (KaijuWorld.Scarring)
            {
                KaijuWorld.Scar(pos, radius, glow || golden || atomic);
                return;
            }
            // Contact moves pos onto the terrain and replaces the normal argument; with no contact
            // nothing is drawn.
            if (!KaijuTerrain.Contact(ref pos, out normal)) return;
            var lines = new List<List<Vector2>>();
            // Random.Range with ints excludes the maximum, so 7 to 10 rays.
            int rays = UnityEngine.Random.Range(7, 11);
            for (int r = 0; r < rays; r++)
                Branch(lines, Vector2.zero, (r + UnityEngine.Random.Range(-0.3f, 0.3f)) * Mathf.PI * 2f / rays,
                       radius * UnityEngine.Random.Range(0.55f, 1f), 0);
            // Crack width grows slowly with size. Worked example: radius 4 gives 0.035·2 + 0.02 =
            // 0.09.
            float w = 0.035f * Mathf.Sqrt(radius) + 0.02f;
            // heat-scorch pool + dark fissures, painted dark with an orange glow pass
            Color scorch = new Color(0.03f, 0.02f, 0.02f, 0.6f);
            var mb = new MB();
            // A dark pool out to 55 % of the radius, fading to clear at its edge.
            mb.RingBand(20, a => 0f, a => radius * 0.55f, scorch, Pal.A(scorch, 0f));
            foreach (var l in lines)
                mb.Line2D(l, s => w * (1f - s) + 0.006f, Pal.A(Pal.Ink, 0.92f), Pal.A(Pal.Ink, 0.92f));
            Quaternion rot = Rot(normal, Vector3.forward);
            // If the mark cannot be fitted to the terrain, nothing is spawned.
            if (!KaijuTerrain.FitMark(mb, pos, rot)) return;
            Mesh m = mb.ToMesh("tae_crack");
            // The crack lasts 10 s and fades after 70 % of its life.
            FxObj fx = Make("TAE_Crack", m, Mats.Alpha, pos + normal * 0.05f, rot, 1f, 10f, (o, t) => o.Tint(
                new Color(1, 1, 1, 1f - SS(0.7f, 1f, t))));
            // Unlike the cached shapes, this mesh is new for each crack and is handed to the FxObj
            // through owned.
            fx.owned = m;
            KaijuWorld.Remember(fx, pos, radius, false, false);
            // golden and atomic only colour the glow pass, so without glow they have no effect on
            // this path.
            if (!glow) return;
            var mb2 = new MB();
            foreach (var l in lines)
                mb2.Line2D(l, s => w * 2.2f * (1f - s) + 0.01f,
                           atomic ? BePal.Ray : golden ? HyPal.Bolt : Pal.FlameOrange,
                           atomic ? BePal.RayDeep : golden ? HyPal.BoltDeep : Pal.FlameRed);
            if (!KaijuTerrain.FitMark(mb2, pos, rot)) return;
            Mesh m2 = mb2.ToMesh("tae_crackglow");
            // The glow sits 0.07 off the ground, above the dark pass at 0.05, and fades linearly
            // over 2.8 s.
            FxObj fx2 = Make("TAE_CrackGlow", m2, Mats.Add, pos + normal * 0.07f, rot, 1f, 2.8f, (o, t) => o.Tint(
                new Color(1.6f, 1.2f, 1.0f, 1f - t)));
            fx2.owned = m2;
            KaijuWorld.Remember(fx2, pos, radius, false, false);
        }

        /// <summary>Smoky scorch pool: dark blob with wavy edge (multi-element terrain fx).</summary>
        public static void Scorch(Vector3 pos, Vector3 normal, float radius)
        {
            // Snaps to terrain the same way GroundCrack does, with no contact meaning no mark.
            if (!KaijuTerrain.Contact(ref pos, out normal)) return;
            var mb = new MB();
            Color c = new Color(0.03f, 0.02f, 0.02f, 0.65f);
            // Five lobes vary the edge between 60 % and 100 % of the radius.
            mb.RingBand(16, a => 0f, a => radius * (0.8f + 0.2f * Mathf.Sin(a * 5f)),
                        c, Pal.A(c, 0f));
            if (!KaijuTerrain.FitMark(mb, pos, Rot(normal, Vector3.forward))) return;
            Mesh m = mb.ToMesh("tae_scorch");
            // The mark lasts 7 s and fades from 60 % of its life; like the crack, it owns its mesh
            // and is recorded with KaijuWorld.
            FxObj fx = Make("TAE_Scorch", m, Mats.Alpha, pos + normal * 0.05f, Rot(normal, Vector3.forward),
                            1f, 7f, (o, t) => o.Tint(new Color(1, 1, 1, 1f - SS(0.6f, 1f, t))));
            fx.owned = m; KaijuWorld.Remember(fx, pos, radius, false, false);
        }

        // ------------------------------------------------------------ debris / blast
        static readonly List<RockLife> rocks = new List<RockLife>(64);

        /// <summary>
        /// Debris with no preferred direction.
        /// </summary>
        public static void Debris(Vector3 pos, int n, float power) { Debris(pos, n, power, Vector3.zero); }

        /// <summary>Ground debris: pooled rigid rocks plus chunk tiles emitted
        /// through the chunk system.</summary>
        public static void Debris(Vector3 pos, int n, float power, Vector3 dir)
        {
            // Nothing is spawned for a zero count or where the level-of-detail weight is zero.
            if (n <= 0 || Vfx.Lod(pos) <= 0f) return;
            if (rock == null) rock = RockMesh();
            // Only the horizontal part of dir biases the scatter.
            Vector3 d = dir; d.y = 0f;
            bool biased = d.sqrMagnitude > 1e-4f; if (biased) d.Normalize();
            // Rock count is half of n scaled by detail and LOD, never below one. Worked example: n
            // 10, Detail 1, Lod 0.5 gives RoundToInt(2.5) = 2, since Unity rounds halves to even.
            // rcap caps the pool size.
            int nr = Mathf.Max(1, Mathf.RoundToInt(n * 0.5f * Vfx.Detail * Vfx.Lod(pos))), rcap = Vfx.DebrisCap;
            Color dust = Vfx.Dust(pos);
            // Rock colour is the local dust colour darkened to about 60 %.
            Color cb = new Color(dust.r * 0.62f, dust.g * 0.6f, dust.b * 0.58f, 1f);
            // Destroyed rocks compare equal to null through Unity's == and are dropped from the
            // pool.
            for (int i = rocks.Count - 1; i >= 0; i--) if (rocks[i] == null) rocks.RemoveAt(i);
            for (int i = 0; i < nr; i++)
            {
                RockLife rl = null;
                for (int j = 0; j < rocks.Count; j++)
                    if (rocks[j] != null && !rocks[j].gameObject.activeSelf) { rl = rocks[j]; break; }
                // A new rock is made only when no pooled one is free and the pool is below its
                // cap.
                if (rl == null && rocks.Count < rcap)
                {
                    var go = new GameObject("TAE_Rock");
                    go.AddComponent<MeshFilter>().sharedMesh = rock;
                    var mr = go.AddComponent<MeshRenderer>(); mr.sharedMaterial = Mats.Solid; NoShadow(mr);
                    go.AddComponent<SphereCollider>().radius = 0.8f;
                    go.AddComponent<Rigidbody>();
                    rl = go.AddComponent<RockLife>();
                    rocks.Add(rl);
                }
                // With the pool full and every rock still active, no more rocks spawn this call.
                if (rl == null) break;
                GameObject g = rl.gameObject;
                g.SetActive(true);
                g.transform.position = pos + UnityEngine.Random.insideUnitSphere * 0.6f + Vector3.up * 0.35f;
                g.transform.rotation = UnityEngine.Random.rotation;
                float s = UnityEngine.Random.Range(0.12f, 0.38f);
                g.transform.localScale = new Vector3(s, s * UnityEngine.Random.Range(0.6f, 1f), s);
                var rb = g.GetComponent<Rigidbody>();
                rb.mass = 4f * s;
                // Launch is always upward, with y of at least 0.8, plus a horizontal push when
                // biased.
                Vector3 v = UnityEngine.Random.insideUnitSphere; v.y = Mathf.Abs(v.y) + 0.8f;
                if (biased) v += d * 1.4f;
                // Speed is 50–100 % of power whatever the bias, because v is normalized.
                rb.velocity = v.normalized * power * UnityEngine.Random.Range(0.5f, 1f);
                rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 8f;
                // RockLife's until is set 3.5–6 s ahead.
                rl.until = Time.time + UnityEngine.Random.Range(3.5f, 6f);
            }
            // chunk tiles: fly, spin and land on the floor height
            int nc = Vfx.N(n * 1.4f, pos);
            // One floor height, probed from 1 above pos, is shared by every chunk as its landing
            // level.
            float gh = Fx3D.Floor(pos + Vector3.up);
            for (int i = 0; i < nc; i++)
            {
                Vector3 v = UnityEngine.Random.insideUnitSphere; v.y = Mathf.Abs(v.y) * 1.3f + 0.5f;
                if (biased) v += d * UnityEngine.Random.Range(0.6f, 1.8f);
                v = v.normalized * power * UnityEngine.Random.Range(0.45f, 1.15f);
                // Every fifth chunk is 2.2× larger, and all sizes scale with power / 9, clamped to
                // 0.6–2.5. Worked example: power 27 clamps to 2.5.
                float s = UnityEngine.Random.Range(0.06f, 0.2f) * ((i % 5) == 0 ? 2.2f : 1f)
                          * Mathf.Clamp(power / 9f, 0.6f, 2.5f);
                Chunks.EmitX(ChunkKind.Rock, pos + UnityEngine.Random.insideUnitSphere * 0.5f + Vector3.up * 0.3f,
                             v, MB.Mul(cb, UnityEngine.Random.Range(0.8f, 1.15f)), dust,
                             s, s * 0.9f, UnityEngine.Random.Range(1.4f, 2.6f), 18f, 0.15f, gh, 0f,
                             2);
            }
        }

        /// <summary>World blast: shoves loose rigidbodies, then lets the world
        /// react to the blast.</summary>
        public static void Blast(Vector3 center, float radius, float force)
        {
            // Loose rigidbodies are shoved first, then KaijuWorld applies its own response to the
            // same blast.
            Shove(center, radius, force);
            KaijuWorld.Blast(center, radius, force);
        }

        /// <summary>Pushes loose non-unit rigidbodies away from the center.</summary>
        public static void Shove(Vector3 center, float radius, float force)
        {
            // A body with several colliders appears once per collider, hence the id set below.
            var cols = Physics.OverlapSphere(center, radius);
            var done = new HashSet<int>();
            for (int i = 0; i < cols.Length; i++)
            {
                Rigidbody rb = cols[i].attachedRigidbody;
                // Kinematic bodies and bodies already pushed are skipped.
                if (rb == null || rb.isKinematic || !done.Add(rb.GetInstanceID())) continue;
                if (Game.UnitOf(cols[i]) != null) continue; // units take their own hit
                // VelocityChange ignores mass, so light and heavy debris get the same kick. An
                // upwards modifier of 0.6 lifts them as well as pushing them out.
                rb.AddExplosionForce(force, center, radius, 0.6f, ForceMode.VelocityChange);
            }
        }
    }
}
