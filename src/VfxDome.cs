using System;
using UnityEngine;

namespace FennoVio
{
    /// <summary>An additive, rippling shell: a dome (or a full sphere)
    /// that grows to its radius, holds and fades, or is held by a
    /// caster until released.</summary>
    internal sealed class VfxDome : MonoBehaviour
    {
        private const int Lon = 48, Lat = 16;
        private Mesh mesh;
        private Vector3[] unit, verts, norms;
        private Color[] cols;
        public float Radius { get; private set; }
        private Vector3 c;
        private float r0, r1, grow, hold, fade, t;
        private Color col, core;
        private float height = 0.82f;     // shells flatten a little toward an ellipsoid
        private float alpha = 1f, arcs = 1f;
        private bool manual, dying, full;
        private float manualA = 1f;       // cast strength while held / releasing
        private float manualR, dieT, heldAt;

        /// <summary>Called every frame while the dome is still growing,
        /// with the new and the previous radius. Always caught — a
        /// handler must never take down the effect.</summary>
        public Action<float, float> edge;

        internal static VfxDome Spawn(Vector3 centre, float r0, float r1, float grow,
                                      float hold, float fade, Color col, Color core,
                                      float alpha = 1f, float arcs = 1f,
                                      float height = 0.82f, bool full = false)
        {
            Mats.Init();
            // Returns null when there is no additive material, so callers must check for it.
            if (Mats.Add == null) return null;
            var go = new GameObject("TAE_Dome");
            var d = go.AddComponent<VfxDome>();
            // Grow and fade are kept at 0.05 or more because Update divides by both.
            d.c = centre; d.r0 = r0; d.r1 = r1; d.grow = Mathf.Max(0.05f, grow);
            d.hold = hold; d.fade = Mathf.Max(0.05f, fade);
            d.col = col; d.core = core; d.alpha = alpha; d.arcs = arcs; d.height = height;
            d.full = full;
            d.Build();
            d.Radius = r0;
            return d;
        }

        /// <summary>A dome created to be <i>held</i>: same look as the
        /// fixed one, radius driven by <see cref="Hold"/> until
        /// <see cref="Release"/> (leash dropped, spell cut, timer). It
        /// un-does itself a little late if nobody holds it — see Update.</summary>
        /// <param name="full">True = full sphere (drag-sketched domes).</param>
        internal static VfxDome Held(Vector3 centre, float r, Color col, Color core,
                                     float arcs = 1f, float height = 0.82f,
                                     bool full = false)
        {
            var d = Spawn(centre, r, r, 1f, 0, 0.5f, col, core, 1f, arcs, height, full);
            if (d != null) { d.manual = true; d.manualR = r; d.heldAt = Time.time; }
            return d;
        }

        /// <summary>
        /// Must be called again within 0.4 seconds, or Update releases the dome by itself. Strength
        /// scales the dome's opacity.
        /// </summary>
        internal void Hold(Vector3 centre, float r, float strength)
        {
            c = centre; manualR = r; manualA = strength; heldAt = Time.time;
        }

        internal void Release(float seconds)
        {
            // Only held domes can be released, and a second call cannot restart a fade already
            // running.
            if (!manual || dying) return;
            dying = true; dieT = 0; fade = Mathf.Max(0.05f, seconds);
        }

        /// <summary>How far the boundary has reached at distance d:
        /// fast at the near side, easing into the far one (same
        /// easing as the spread itself).</summary>
        internal static float Reach(float d, float r0, float r1, float grow)
        {
            // Inverse of the cubic ease-out in Update: time after spawn at which the radius
            // reaches d. With r0=0, r1=10 and grow=2, d=8.75 gives a=0.875, a cube root of 0.125 =
            // 0.5, so 1 second. The first two checks also cover r0 == r1, so the division below
            // never sees zero.
            if (d <= r0) return 0f;
            if (d >= r1) return grow;
            float a = (d - r0) / (r1 - r0);
            return grow * (1f - Mathf.Pow(1f - a, 1f / 3f));
        }

        private void Build()
        {
            // Each row has Lon+1 vertices, so the seam is doubled (u=0 and u=1 at the same spot).
            // That gives 49 × 17 = 833 vertices.
            int N = (Lon + 1) * (Lat + 1);
            unit = new Vector3[N]; verts = new Vector3[N]; norms = new Vector3[N];
            cols = new Color[N];
            var uv = new Vector2[N];
            for (int y = 0; y <= Lat; y++)
            for (int x = 0; x <= Lon; x++)
            {
                float lon = (float)x / Lon * Mathf.PI * 2f;
                // A dome spans 0 to 90 degrees of latitude, and a full sphere spans -90 to 90.
                float lat = Mathf.Lerp(full ? -90 : 0, 90, (float)y / Lat) * Mathf.Deg2Rad;
                unit[y * (Lon + 1) + x] = new Vector3(
                    Mathf.Cos(lon) * Mathf.Cos(lat), Mathf.Sin(lat),
                    Mathf.Sin(lon) * Mathf.Cos(lat));
                uv[y * (Lon + 1) + x] = new Vector2((float)x / Lon, (float)y / Lat);
            }
            var tris = new int[Lat * Lon * 6];
            int t2 = 0;
            for (int y = 0; y < Lat; y++)
            for (int x = 0; x < Lon; x++)
            {
                int a = y * (Lon + 1) + x, b = a + 1, e = a + (Lon + 1), eb = e + 1;
                tris[t2++] = a; tris[t2++] = e; tris[t2++] = b;
                tris[t2++] = b; tris[t2++] = e; tris[t2++] = eb;
            }
            mesh = new Mesh { name = "TAE_Dome" };
            mesh.MarkDynamic();
            mesh.vertices = unit; mesh.uv = uv; mesh.triangles = tris;
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = (MeshRenderer)gameObject.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Mats.Add;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }

        private void Update()
        {
            float dt = Time.deltaTime; t += dt;
            // Taken before Radius changes so that edge receives the previous radius.
            float lastRaw = Radius;
            float kAge, alpha;
            if (manual)
            {
                // a dome nobody holds any more unwinds on its own a little late, never hangs
                if (!dying && Time.time - heldAt > 0.4f) Release(0.4f);
                kAge = 1f;
                // Exponential smoothing that does not depend on frame rate. At 60 fps it closes
                // about 18% of the gap each frame.
                Radius = Mathf.Lerp(Radius, manualR, 1f - Mathf.Exp(-12f * dt));
                if (dying) dieT += dt;
                alpha = manualA * (dying ? 1f - Mathf.Clamp01(dieT / fade) : 1f);
                if (dying && dieT >= fade) { Destroy(gameObject); return; }
            }
            else
            {
                kAge = Mathf.Clamp01(t / grow);
                // spread: cubic ease-out
                Radius = Mathf.Lerp(r0, r1, 1f - (1f - kAge) * (1f - kAge) * (1f - kAge));
                alpha = t < grow + hold ? 1f : 1f - Mathf.Clamp01((t - grow - hold) / fade);
            }
            // Held domes are removed only after their release fade, so a strength of zero does not
            // destroy them.
            if (alpha <= 0 && !manual) { Destroy(gameObject); return; }
            // The 0.02 s margin lets the frame that reaches r1 still report to the handler.
            if (edge != null && !manual && t <= grow + 0.02f)
                try { edge(Radius, lastRaw); } catch (Exception e) { Plugin.Log.LogWarning("Dome edge: " + e.Message); }

            var cam = Camera.main;
            // Without a camera, the rim is computed as if seen from 100 units above the centre.
            Vector3 camP = cam != null ? cam.transform.position : (c + Vector3.up * 100f);
            float front = 1f + 0.05f * Mathf.Sin(t * 40f) * (1f - kAge);   // the boundary ringing as it closes
            float heat = manual ? 0.75f + 0.25f * Mathf.Sin(t * 23f) : (1f - kAge) * 0.6f + 0.4f; // a subject's heartbeat
            // Spawn-time opacity times lifetime fade. The local alpha here shadows the field.
            float aa = this.alpha * alpha;

            for (int i = 0; i < unit.Length; i++)
            {
                var d = unit[i];
                float lon = Mathf.Atan2(d.z, d.x);
                // the boundary is a surface whose strength varies in three scales:
                // noise folds, a slow wave drifting in either direction…
                float fold = 1f + 0.07f * Mathf.Sin(lon * 7f + t * 6f + d.y * 9f)
                          + 0.05f * Mathf.Sin(lon * 13f - t * 11f + d.y * 17f)
                          + 0.04f * (Mathf.PerlinNoise(lon * 2.3f + t * 1.7f, d.y * 4f - t * 2.1f) - 0.5f);
                float rr = Radius * front * fold;
                var here = c + new Vector3(d.x * rr, d.y * rr * height, d.z * rr);
                verts[i] = here;
                // The shell is stretched by height on y, so its normal is divided by height on y.
                var n = new Vector3(unit[i].x, unit[i].y / height, unit[i].z).normalized;
                var toCam = (camP - here).normalized;
                // Zero facing the camera and one edge-on. Cubing it narrows the glow, so 0.5
                // becomes 0.125.
                float rim = 1f - Mathf.Abs(Vector3.Dot(n, toCam)); rim = rim * rim * rim;
                // the hot patches drift the other way — flow, never a blink
                float patch = Mathf.PerlinNoise(lon * 3.1f + unit[i].y * 1.3f, unit[i].y * 5f - t * 2.6f);
                // Noise below 0.32 gives no patch, and it saturates at about 0.77.
                patch = Mathf.Clamp01((patch - 0.32f) * 2.2f);
                // bands of brighter colour running up the shell
                float island = Mathf.Max(0f, Mathf.Sin(unit[i].y * 14f - t * 9f
                    + Mathf.Sin(unit[i].x * 5f + unit[i].z * 3f) * 1.5f));
                float grain = 0.8f + 0.2f * Mathf.Sin(i * 12.9898f + t * 31f);
                // a full sphere gets no extra glow at its equator; a dome does
                float bottom = full ? 0f : 1f - Mathf.Clamp01(unit[i].y * 4f);
                float facing = full ? 1f : 1f - 0.55f * Mathf.Clamp01(unit[i].y);
                float intensity = (0.03f + 0.55f * rim * (0.4f + 0.6f * patch)
                                   + 0.3f * island * island * patch
                                   + 0.45f * bottom) * grain * heat * facing;
                var c2 = Color.Lerp(col, core, Mathf.Clamp01(
                    rim * 0.7f + island * 0.4f + bottom * 0.5f));
                c2.a = Mathf.Clamp01(intensity * aa * 0.8f);
                cols[i] = c2;
            }
            // About 14 emissions a second at full opacity. At 60 fps that is a 23% chance per
            // frame.
            if (Vfx.Rich && UnityEngine.Random.value < Time.deltaTime * 14f * Mathf.Clamp01(aa))
            {
                // a little life inside the dome: haze against the skin
                Vector3 inside = OnDome(UnityEngine.Random.value,
                    full ? UnityEngine.Random.Range(0.05f, 0.95f) : UnityEngine.Random.Range(0f, 0.6f));
                Chunks.EmitX(ChunkKind.Haze, inside,
                    (inside - c).normalized * (Radius * 0.15f),
                    new Color(1, 1, 1, 0.06f), Color.white,
                    Radius * 0.15f, Radius * 0.35f, 0.8f, 0f, 0.5f, float.NaN, 0f, 0);
                Particles.Emit(true, inside,
                    (inside - c).normalized * (Radius * 0.2f) + Vector3.up * 2f,
                    core, col, Radius * 0.06f, Radius * 0.01f, 0.6f, -0.5f, 0.6f, 0f, true);
            }
            // Bounds are refreshed because the vertices move every frame, and stale bounds would
            // cull the shell wrongly.
            mesh.vertices = verts; mesh.colors = cols;
            mesh.RecalculateBounds();
            // arcs along the boundary
            if (arcs > 0f && Vfx.Rich)
            {
                // The random term lets arcs appear even when the rate alone rounds to zero. At 60
                // fps with arcs=1 this gives 1 or 2 arcs per frame.
                int n = Mathf.RoundToInt(dt * 40f * arcs * alpha + UnityEngine.Random.value);
                for (int i = 0; i < n; i++)
                {
                    var a = OnDome(UnityEngine.Random.value,
                        UnityEngine.Random.Range(0.05f, 0.95f));
                    var b2 = OnDome(UnityEngine.Random.value,
                        UnityEngine.Random.Range(0.05f, 0.95f));
                    // Endpoints more than about 0.71 × Radius apart are pulled to 30% of the way,
                    // which keeps arcs short.
                    if ((a - b2).sqrMagnitude > Radius * Radius * 0.5f)
                        b2 = Vector3.Lerp(a, b2, 0.3f);
                    Glyphs.Bolt(a, b2, Radius * 0.008f, Pal.A(col, 0.9f * alpha), core,
                        Radius * 0.04f, 1, 0.07f, 0);
                }
            }
        }

        /// <summary>A point on the boundary: a = angle around, e = in
        /// [0, 1] up from the equator to the top.</summary>
        internal Vector3 OnDome(float a, float e)
        {
            // e covers only 0 to 90 degrees, so points lie on the upper half even for a full
            // sphere. They also ignore the ripple.
            float lon = a * Mathf.PI * 2f, lat = e * Mathf.PI * 0.5f;
            return c + new Vector3(
                Mathf.Cos(lon) * Mathf.Cos(lat) * Radius,
                Mathf.Sin(lat) * Radius * height,
                Mathf.Sin(lon) * Mathf.Cos(lat) * Radius);
        }

        /// <summary>
        /// A mesh made in code is not freed along with its GameObject.
        /// </summary>
        private void OnDestroy() { if (mesh != null) Destroy(mesh); }
    }
}
