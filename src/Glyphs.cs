/*
 * Collects spell-effect primitives into two dynamic meshes that are rebuilt each frame: one
 * additive, one straight-alpha. Glyphs is a lazily created, persistent MonoBehaviour. Its static
 * API culls each request with Vfx.Seen, packs the parameters into a G record and pushes it into a
 * fixed array. LateUpdate first ticks the pooled point lights, prunes beams and lets VfxTrails
 * emit its ribbons. It then ages every record, writes its vertices into the builder chosen by its
 * add flag, and uploads both meshes. Ribbon points live in one static ring buffer shared by every
 * ribbon, so the RibbonBegin/RibbonPoint/RibbonEnd calls for one ribbon must not be interleaved
 * with another's. Glyphs also queues delayed actions and hands out a capped pool of point lights.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    /// <summary>
    /// Standalone analytic geometry for spell effects: lines, rings, ribbons, glows, stars,
    /// cones, bolts — all interpolated in the vertex colour with NO light read, so the whole
    /// batch is one additive + one straight-alpha draw no matter how many primitives exist.
    /// Primitives carry only params; the per-frame cost is vertex emission.
    /// </summary>
    internal class Glyphs : MonoBehaviour
    {
        /// <summary>
        /// Capacity of gs. Push refuses new primitives once count reaches this, so extra requests
        /// in a busy frame are silently dropped.
        /// </summary>
        private const int Max = 6000;
        /// <summary>
        /// Live primitives occupy gs[0..count). LateUpdate removes an entry by moving the last one
        /// into its slot, so order is not preserved.
        /// </summary>
        private readonly G[] gs = new G[Max];
        private int count;
        /// <summary>
        /// Records with add set emit here. LateUpdate clears it, fills it and applies it to mAdd
        /// every frame; alp does the same for mAlp.
        /// </summary>
        private readonly MB add = new MB();
        private readonly MB alp = new MB();

        // ribbon point ring buffer (shared storage, per-trail ranges)
        private const int PMax = 1 << 16;
        /// <summary>
        /// Positions of the shared ribbon ring buffer. A ribbon refers to it only by start index
        /// and count (G.p0/G.pn), so indices wrap modulo PMax.
        /// </summary>
        private static readonly Vector3[] pts = new Vector3[PMax];
        /// <summary>
        /// Full ribbon width at each point; DrawRibbon offsets each side by half of it.
        /// </summary>
        private static readonly float[] pws = new float[PMax];
        /// <summary>
        /// Per-point alpha multiplier applied to the ribbon's centre vertex.
        /// </summary>
        private static readonly float[] pas = new float[PMax];
        /// <summary>
        /// Next write slot. It wraps from PMax-1 (65535) back to 0, and is static so every caller
        /// shares one sequence.
        /// </summary>
        private static int pHead;

        private Mesh mAdd, mAlp;
        private static Glyphs inst;

        /// <summary>
        /// Creating the object on first access means any static API call brings the runner into
        /// existence. Mats.Init runs before Mats.Add and Mats.Alpha are read. DontDestroyOnLoad
        /// keeps the object and its two child renderers across scene loads.
        /// </summary>
        public static Glyphs Runner
        {
            get
            {
                if (inst != null) return inst;
                Mats.Init();
                var go = new GameObject("TAE_Glyphs");
                DontDestroyOnLoad(go);
                inst = go.AddComponent<Glyphs>();
                inst.mAdd = NewMesh();
                inst.mAlp = NewMesh();
                Sub(go, "light", inst.mAdd, Mats.Add);
                Sub(go, "paint", inst.mAlp, Mats.Alpha);
                return inst;
            }
        }

        /// <summary>
        /// MarkDynamic hints that the mesh is rewritten often. HideAndDontSave keeps it out of the
        /// hierarchy and out of saved assets.
        /// </summary>
        private static Mesh NewMesh()
        {
            var m = new Mesh();
            m.MarkDynamic();
            m.hideFlags = HideFlags.HideAndDontSave;
            return m;
        }
        /// <summary>
        /// Builds a child object whose MeshFilter shares the given mesh, so rewriting the mesh in
        /// LateUpdate is what the renderer draws.
        /// </summary>
        private static void Sub(GameObject parent, string name, Mesh mesh, Material mat)
        {
            var o = new GameObject(name);
            o.transform.SetParent(parent.transform, false);
            o.AddComponent<MeshFilter>().sharedMesh = mesh;
            Renderer r = o.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            Fx.NoShadow(r);
        }

        /// <summary>
        /// Goes through Runner so the singleton exists even when this is the very first call.
        /// Returns false when the array is full; the callers here ignore the result. The random
        /// seed (0–100) is the phase that the draw methods feed into their sines and rotations.
        /// </summary>
        private static bool Push(ref G g)
        {
            var r = Runner;
            if (r.count >= Max) return false;
            g.seed = Random.value * 100f;
            r.gs[r.count++] = g;
            return true;
        }

        // ---------------------------------------------------------------- API

        public static void Line(Vector3 a, Vector3 b, float width, Color col, float life = 0f, bool additive = true)
        {
            Vector3 mid = (a + b) * 0.5f;
            // Culls with a bounding sphere at the midpoint, with radius equal to half the length
            // plus the width.
            if (!Vfx.Seen(mid, (a - b).magnitude * 0.5f + width)) return;
            var g = new G { kind = K.Line, add = additive, a = a, b = b, w = width, col = col, life = life };
            Push(ref g);
        }

        /// <summary>
        /// Flat ring lying in the plane of rot (its +right/+up). turb &gt; 0 wobbles radius for
        /// a liquid/reality-tear edge. inner: inner edge as a fraction of the radius.
        /// </summary>
        public static void Ring(Vector3 p, Quaternion rot, float r0, float r1, float life, Color col, bool additive = true, float inner = 0f, float turb = 0f, byte ease = 0)
        {
            // Uses the larger of the start and end radius, so a growing ring is tested at its
            // final size.
            if (!Vfx.Seen(p, Mathf.Max(r0, r1))) return;
            // Overlapping additive rings blow out to white. A new ADDITIVE ring started within
            // 0.15 s of a recent one of similar radius close by is dropped — the first one still reads.
            if (additive)
            {
                float now = Time.time;
                // Radius clamped to 0.1 so the ratio below never divides by zero.
                float rr = Mathf.Max(0.1f, Mathf.Max(r0, r1));
                for (int i = 0; i < ringP.Length; i++)
                {
                    if (now - ringT[i] > 0.15f) continue;
                    // Example: a new ring with rr = 2 against one recorded 0.1 s ago with radius
                    // 1.5 gives s = 1.33, which is inside (0.6, 1.7). It is then dropped if the
                    // centres are closer than 0.3 × 2 = 0.6 m, since 0.09·rr² is that distance
                    // squared.
                    float s = rr / Mathf.Max(0.1f, ringR[i]);
                    if (s > 0.6f && s < 1.7f && (ringP[i] - p).sqrMagnitude < 0.09f * rr * rr) return;
                }
                // Records the accepted ring in a 32-entry circular history, overwriting the oldest
                // entry.
                ringP[ringI] = p; ringT[ringI] = now; ringR[ringI] = rr;
                ringI = (ringI + 1) % ringP.Length;
                // Additive rings always wobble by at least 0.05, even when the caller passed no
                // turbulence.
                if (turb <= 0f) turb = 0.05f;
                // Near-white additive rings take 60% of the alpha.
                if (col.r > 0.8f && col.g > 0.8f && col.b > 0.8f) col.a *= 0.6f;
            }
            // Fields are reused per kind: a and b hold the ring plane's axes and w holds the
            // inner-edge ratio.
            var g = new G { kind = K.Ring, add = additive, p = p, a = rot * Vector3.right, b = rot * Vector3.up, r0 = r0, r1 = r1, w = inner, col = col, life = life, turb = turb, ease = ease };
            Push(ref g);
        }

        /// <summary>4-point star (two crossed diamonds) facing the camera — catch lightning.</summary>
        public static void Star(Vector3 p, float size, Color col, float life = 0f)
        {
            // A star within 0.08 s of a recent one and closer than half its size is skipped; the
            // history holds 16 entries.
            if (!Vfx.Seen(p, size)) return; float _t = Time.time;
            for (int i = 0; i < starP.Length; i++)
            { if (_t - starT[i] < 0.08f && (starP[i] - p).sqrMagnitude < 0.25f * size * size) return; }
            starP[starI] = p; starT[starI] = _t; starI = (starI + 1) % starP.Length;
            // Stars are always additive; there is no parameter for alpha blending.
            var g = new G { kind = K.Star, add = true, p = p, r0 = size, col = col, life = life };
            Push(ref g);
        }

        public static void Glow(Vector3 p, float r0, float r1, Color col, float life = 0f, bool additive = true)
        {
            if (!Vfx.Seen(p, Mathf.Max(r0, r1))) return;
            var g = new G { kind = K.Glow, add = additive, p = p, r0 = r0, r1 = r1, col = col, life = life };
            Push(ref g);
        }

        /// <summary>
        /// Ribbon (banner) along an already-sampled polyline.
        /// widths in metres. Pass index ranges so a trail's ribbon is contiguous.
        /// </summary>
        public static int RibbonBegin() { return pHead; }
        /// <summary>
        /// Writes one point at pHead and advances it. Nothing checks for overrun, so points written
        /// more than PMax writes ago are overwritten.
        /// </summary>
        public static void RibbonPoint(Vector3 p, float w, float a = 1f)
        {
            pts[pHead] = p; pws[pHead] = w; pas[pHead] = a;
            pHead = (pHead + 1) % PMax;
        }
        public static void RibbonEnd(int start, Color col, float life = 0f, bool additive = true, float flicker = 0f)
        {
            // Counts the points written since start, allowing for wrap. Example: start = 65530 and
            // pHead = 4 gives −65526 + 65536 = 10.
            int n = pHead - start;
            if (n < 0) n += PMax;
            // Fewer than two points make no ribbon. The written points are left in the buffer
            // unused.
            if (n < 2) return;
            var g = new G { kind = K.Ribbon, add = additive, p0 = start, pn = n, col = col, life = life, turb = flicker };
            Push(ref g);
        }

        /// <summary>Cone/funnel opening toward +axis with a ground footprint — lava pour, eruption.</summary>
        public static void Cone(Vector3 p, Vector3 axis, float len, float r, Color col, float life, bool additive = false)
        {
            if (!Vfx.Seen(p, len + r)) return;
            // A near-zero axis falls back to forward. r0 carries the length and r1 the rim radius.
            var g = new G { kind = K.Cone, add = additive, p = p, a = axis.sqrMagnitude > 1e-6f ? axis.normalized : Vector3.forward, r0 = len, r1 = r, col = col, life = life };
            Push(ref g);
        }

        /// <summary>
        /// A jagged lightning bolt with glow + core ribbons and optional forks.
        /// Purely a ribbon: the bolt and its forks are sampled into the shared trail buffer and
        /// rendered through the same pipeline as banners.
        /// </summary>
        public static void Bolt(Vector3 a, Vector3 b, float width, Color glow, Color core, float jag, int forks = 0, float life = 0f, int depth = 0)
        {
            Vector3 d = b - a;
            float len = d.magnitude;
            if (len < 0.001f) return;
            if (!Vfx.Seen((a + b) * 0.5f, len * 0.5f + width)) return;
            Vector3 n = d / len;
            // Builds a frame around the bolt direction. Cross with up degenerates for vertical
            // bolts, so right is used instead.
            Vector3 side = Vector3.Cross(n, Vector3.up);
            if (side.sqrMagnitude < 1e-4f) side = Vector3.Cross(n, Vector3.right);
            side.Normalize();
            Vector3 up = Vector3.Cross(n, side);

            // Example: len = 10, jag = 0.5 gives max(0.2, 0.7) = 0.7, then 10 / 0.7 → 14 + 4 = 18
            // segments, inside [5, 26]. The loop emits segs + 1 points.
            int segs = Mathf.Clamp((int)(len / Mathf.Max(0.2f, jag * 1.4f)) + 4, 5, 26);
            // start2 keeps the glow ribbon's first index for the core copy and for picking fork
            // origins.
            int start = RibbonBegin(), start2 = start;
            Vector3 off = Vector3.zero;
            for (int i = 0; i <= segs; i++)
            {
                float t = i / (float)segs;
                // sine envelope keeps both ends anchored; jag random walk in the middle
                float env = Mathf.Sin(t * Mathf.PI);
                off += (side * Random.Range(-1f, 1f) + up * Random.Range(-1f, 1f)) * (jag * 0.9f);
                // Damping the random walk by 0.72 each step keeps the offset bounded instead of
                // drifting with more segments.
                off *= 0.72f;
                Vector3 P = a + d * t + off * env * 1.6f;
                // Width is 0.55× at the ends and 1× mid-span. It tapers along t to 0.85× on the
                // main bolt and to 0.5× on forks, which have depth > 0.
                float w = width * (0.55f + 0.45f * env) * (1f - 0.5f * t * (depth > 0 ? 1f : 0.3f));
                RibbonPoint(P, w * 2.6f, 0.55f); // flicker base = glow
            }
            // The glow ribbon is written completely before the core begins, because the two
            // ribbons must not interleave in the buffer.
            RibbonEnd(start, glow, life, true, 0.45f);

            int core0 = RibbonBegin();
            // The core reuses the glow's exact points at 30% of the glow width (0.78 × width),
            // read back from the ring buffer modulo PMax.
            for (int i = 0; i <= segs; i++)
            {
                int idx = (start2 + i) % PMax;
                RibbonPoint(pts[idx], pws[idx] * 0.3f, 1f);
            }
            RibbonEnd(core0, core, life, true, 0.3f);

            // Forks stop at depth 2. The top bolt passes forks = 1 to its children, who each spawn
            // one depth-2 sub-fork that draws but never forks again.
            if (depth >= 2 || forks <= 0) return;
            for (int f = 0; f < forks; f++)
            {
                // The integer Random.Range excludes the maximum, so forks start between segs/5 and
                // segs−2. For 18 segments that is points 3 to 16.
                int at = Random.Range(segs / 5, segs - 1);
                Vector3 o = pts[(start2 + at) % PMax];
                Vector3 dir = n * Random.Range(0.3f, 0.9f) + (side * Random.Range(-1f, 1f) + up * Random.Range(-1f, 1f)).normalized * Random.Range(0.5f, 1.1f);
                dir = dir.normalized;
                // Fork length is 15–40% of the parent's length, divided by depth + 1, so sub-forks
                // come out shorter still.
                float L = len * Random.Range(0.15f, 0.4f) / (depth + 1);
                Bolt(o, o + dir * L, width * 0.55f, glow, core, jag * 0.6f, depth == 0 ? 1 : 0, life, depth + 1);
            }
        }

        /// <summary>
        /// at is an absolute Time.time. Once more than 400 jobs are pending, new ones are dropped
        /// without notice. This is an instance method, so callers reach it through Runner.
        /// </summary>
        public void Later(float at, System.Action a)
        {
            if (jobs.Count > 400) return;
            jobs.Add(new Job { at = at, a = a });
        }
        /// <summary>
        /// Runs every job whose time has come. A job is removed before it is invoked, so a job that
        /// throws is not retried.
        /// </summary>
        private void RunJobs()
        {
            float t = Time.time;
            // Walking backwards means RemoveAt never shifts an unvisited entry. Jobs added by a
            // callback land past i and wait for the next frame.
            for (int i = jobs.Count - 1; i >= 0; i--)
            {
                // Guards against the list having shrunk during an earlier callback.
                if (i >= jobs.Count) continue;
                var j = jobs[i];
                if (t < j.at) continue;
                jobs.RemoveAt(i);
                try { j.a(); } catch (System.Exception e) { Plugin.WarnOnce("vfxjob", "An effect layer failed: " + e.Message); }
            }
        }

        /// <summary>
        /// key −1 is a one-shot light; any other key names a persistent slot that later calls
        /// update in place. Vfx.LightCap bounds both the pool size and the number of lit slots. A
        /// cap of zero or less disables lights entirely.
        /// </summary>
        public void AddLight(Vector3 pos, Color col, float range, float intensity, float life, float flicker, int key)
        {
            int cap = Vfx.LightCap;
            if (cap <= 0) return;
            LightSlot s; int lit = 0; float fb = float.MaxValue; LightSlot weakest = null;
            if (key != -1) // persistent: one slot per key, updated in place
            {
                for (int i = 0; i < lights.Count; i++)
                {
                    var t = lights[i];
                    if (!t.on || t.key != key) continue;
                    t.light.transform.position = pos;
                    // The in-place update restarts age at 0, so a keyed light refreshed before it
                    // expires stays lit. Its colour and range reach the Light object in
                    // TickLights.
                    t.col = col; t.range = range; t.intensity = intensity; t.flicker = flicker; t.age = 0f; t.life = life;
                    return;
                }
            }
            s = null;
            // One pass finds the first unused slot and the weakest lit slot. Weakness is scored as
            // intensity·(1−e)²·range; for example intensity 2, range 5, halfway through life gives
            // 2·0.25·5 = 2.5.
            for (int i = 0; i < lights.Count; i++)
            {
                var c = lights[i];
                if (!c.on) { if (s == null) s = c; continue; }
                lit++;
                float e = Mathf.Clamp01(c.age / Mathf.Max(0.01f, c.life));
                float f = c.intensity * (1f - e) * (1f - e) * c.range;
                if (f < fb) { fb = f; weakest = c; }
            }
            // With the lit count at the cap, a free slot is ignored so the cap is respected.
            if (lit >= cap) s = null;
            // Grows the pool with a disabled, shadowless pixel point light, only while the pool is
            // below the cap.
            if (s == null && lights.Count < cap)
            {
                var go = new GameObject("TAE_Light");
                go.transform.SetParent(transform, false);
                Light lt = go.AddComponent<Light>();
                lt.type = LightType.Point;
                lt.shadows = LightShadows.None;
                lt.renderMode = LightRenderMode.ForcePixel;
                lt.enabled = false;
                s = new LightSlot { light = lt };
                lights.Add(s);
            }
            if (s == null)
            {
                // Otherwise the weakest lit slot is taken over, but only if the new light's
                // intensity·range is at least that slot's score.
                if (weakest == null || fb > intensity * range) return; // every slot burns hotter
                s = weakest;
            }
            // Life is clamped to 0.02 s so TickLights never divides by zero.
            s.on = true; s.key = key; s.age = 0f; s.life = Mathf.Max(0.02f, life);
            s.intensity = intensity; s.range = range; s.flicker = flicker;
            s.col = col; s.seed = Random.value * 50f;
            s.light.transform.position = pos; s.light.color = col; s.light.range = range; s.light.intensity = intensity;
            s.light.enabled = true;
        }

        /// <summary>
        /// Ages each lit slot and switches it off at the end of its life. It rewrites intensity,
        /// colour and range every frame, so slots updated through AddLight take effect here.
        /// </summary>
        private void TickLights(float dt)
        {
            for (int i = 0; i < lights.Count; i++)
            {
                var s = lights[i];
                if (!s.on || s.light == null) continue;
                s.age += dt;
                if (s.age >= s.life) { s.on = false; s.light.enabled = false; continue; }
                float u = s.age / s.life;
                // Torch flicker: two incommensurate sines, small amplitude.
                float fl = 1f;
                if (s.flicker > 0f)
                    fl = 1f - s.flicker * (0.5f + 0.5f * Mathf.Sin(s.seed + Time.time * 41f) * Mathf.Sin(s.seed * 1.7f + Time.time * 23f));
                // Keyed lights hold, then fade over the second half; one-shots fade out with a strong start.
                float env = (s.key != -1) ? (1f - Fx.SS(0.5f, 1f, u)) : ((1f - u) * (1f - u));
                s.light.intensity = s.intensity * env * fl;
                s.light.color = s.col;
                s.light.range = s.range;
            }
        }

        /// <summary>
        /// A pooled slot. The Light object is reused, and on marks whether the slot is in use.
        /// </summary>
        private class LightSlot
        {
            public Light light;
            public bool on;
            public int key;
            public float age, life, intensity, range, flicker, seed;
            public Color col;
        }

        // ---------------------------------------------------------------- update

        private void Update() { RunJobs(); }

        /// <summary>
        /// The order matters: VfxTrails.Draw pushes one-frame ribbon records into gs, so it must
        /// run before the emission loop below draws and drops them.
        /// </summary>
        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            TickLights(dt);
            VfxBeam.Prune();
            VfxTrails.Draw();
            add.Clear();
            alp.Clear();
            Camera cam = ScreenFx.Cam;
            // With no camera or no primitives, both meshes are emptied and count is reset. This
            // discards timed primitives as well when the camera is missing.
            if (cam == null || count == 0)
            {
                if (mAdd.vertexCount > 0) mAdd.Clear();
                if (mAlp.vertexCount > 0) mAlp.Clear();
                count = 0;
                return;
            }
            Vector3 cp = cam.transform.position;
            Vector3 cr = cam.transform.right;
            Vector3 cu = cam.transform.up;
            Vector3 cf = cam.transform.forward;

            int i = 0;
            while (i < count)
            {
                G g = gs[i];
                // One-frame primitives are drawn at t = 0 and never aged.
                bool oneFrame = g.life <= 0f; // drawn this frame only, then dropped
                float t = 0f;
                if (!oneFrame)
                {
                    g.age += dt;
                    if (g.age >= g.life)
                    {
                        // Removal moves the last record into slot i without advancing i, so the
                        // moved record is processed in this same pass.
                        gs[i] = gs[--count];
                        continue;
                    }
                    t = g.age / g.life;
                    // G is a struct copy, so the new age has to be written back.
                    gs[i] = g;
                }
                MB mb = g.add ? add : alp;
                switch (g.kind)
                {
                    case K.Line: DrawLine(mb, ref g, t, cp); break;
                    case K.Ring: DrawRing(mb, ref g, t); break;
                    case K.Star: DrawStar(mb, ref g, t, cr, cu); break;
                    case K.Glow: DrawGlow(mb, ref g, t, cr, cu); break;
                    case K.Ribbon: DrawRibbon(mb, ref g, t, cp, cf); break;
                    case K.Cone: DrawCone(mb, ref g, t, cp); break;
                }
                // One-frame records are removed with the same swap after they are drawn.
                if (oneFrame) gs[i] = gs[--count];
                else i++;
            }
            add.Apply(mAdd);
            alp.Apply(mAlp);
            // Vertices are in world space. The 5000 m bounds around the camera keep the renderers
            // from being culled by stale bounds.
            var b = new Bounds(cp, Vector3.one * 5000f);
            mAdd.bounds = b;
            mAlp.bounds = b;
        }

        // ---------------------------------------------------------------- drawing

        private static void DrawLine(MB mb, ref G g, float t, Vector3 cp)
        {
            // Draws a thin diamond. Its ends are transparent at a and b, and its full-colour side
            // vertices sit at the midpoint. The side is perpendicular to both the line and the
            // view vector, so it faces the camera; it falls back to up when the camera lies on the
            // line.
            Vector3 mid = (g.a + g.b) * 0.5f;
            Vector3 side = Vector3.Cross(g.b - g.a, cp - mid);
            side = side.sqrMagnitude > 1e-8f ? side.normalized * (g.w * 0.5f) : Vector3.up * (g.w * 0.5f);
            Color c = g.col;
            // Alpha fades as 1 − t², holding most of its strength early in life.
            c.a *= 1f - t * t;
            Color e = new Color(c.r, c.g, c.b, 0f);
            int i = mb.V(g.a, e), m = mb.V(mid + side, c), j = mb.V(g.b, e), n = mb.V(mid - side, c);
            mb.Tri(i, m, n); mb.Tri(m, j, n);
        }

        private static void DrawRing(MB mb, ref G g, float t)
        {
            // ease 1 gives linear growth from r0 to r1; any other value goes through Fx.Out.
            float e = g.ease == 1 ? t : Fx.Out(t);
            float r = Mathf.Lerp(g.r0, g.r1, e);
            if (r <= 1e-4f) return;
            Color c = g.col;
            c.a *= 1f - t * t;
            if (c.a <= 0.003f) return;
            Color z = new Color(c.r, c.g, c.b, 0f);
            float iw = g.w;              // inner ratio
            float mr = (iw + 1f) * 0.5f; // mid ratio
            // Segment count scales with radius: over 6 m uses 48, over 2 m uses 36, otherwise 24.
            int n = r > 6f ? 48 : r > 2f ? 36 : 24;
            int baseI = mb.v.Count;
            // Emits n + 1 vertex triplets, so the last duplicates the first position at 2π and
            // closes the seam without index wrap.
            for (int i = 0; i <= n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                float ca = Mathf.Cos(a), sa = Mathf.Sin(a);
                float rn = 1f;
                if (g.turb > 0f)
                    rn = 1f + g.turb * (0.6f * Mathf.Sin(a * 5f + g.seed + t * 3f) + 0.4f * Mathf.Sin(a * 11f - g.seed * 1.3f - t * 5f));
                Vector3 dir = g.a * ca + g.b * sa;
                Color cm = c;
                // Additive bands vary in strength around the ring instead of covering it evenly.
                if (g.add) cm.a *= 0.55f + 0.45f * (0.5f + 0.5f * Mathf.Sin(a * 3f + g.seed * 2f + t * 2.5f)) * (0.7f + 0.3f * Mathf.Sin(a * 7f - g.seed));
                // Each angle has three vertices: a transparent inner edge at r·inner, a coloured
                // middle at the midpoint ratio (0.5 when inner is 0), and a transparent outer
                // edge.
                mb.V(g.p + dir * (r * iw), z);
                mb.V(g.p + dir * (r * mr * rn), cm);
                mb.V(g.p + dir * (r * rn * (1f + 0.05f * g.turb)), z);
            }
            for (int i = 0; i < n; i++)
            {
                // Vertex triplets are three indices apart; the two quads fill the inner→middle and
                // middle→outer bands.
                int a0 = baseI + i * 3, b0 = a0 + 3;
                mb.Quad(a0, b0, b0 + 1, a0 + 1);
                mb.Quad(a0 + 1, b0 + 1, b0 + 2, a0 + 2);
            }
        }

        private static void DrawStar(MB mb, ref G g, float t, Vector3 cr, Vector3 cu)
        {
            // The star grows from 0.4× to 1.6× its size over its life.
            float s = g.r0 * (0.4f + 1.2f * t);
            Color c = g.col * 1.3f;
            // The caller's alpha is replaced by (1−t)²; only the RGB, scaled by 1.3, is kept.
            c.a = (1f - t) * (1f - t);
            Color edge = new Color(c.r, c.g, c.b, 0f);
            Color mid = new Color(c.r, c.g, c.b, 0.9f * c.a);
            // The seed, read as radians, gives each star a random rotation.
            float a0 = g.seed;
            int c0 = mb.V(g.p, c);
            // Eight spikes alternate long (1×) and short (0.42×). Each is two triangles from the
            // centre to a narrow base at 0.09 s and out to a transparent tip.
            for (int i = 0; i < 8; i++)
            {
                float a = a0 + i * Mathf.PI / 4f;
                float rr = (i % 2 == 0 ? 1f : 0.42f) * s;
                float am = a - Mathf.PI / 8f, ap = a + Mathf.PI / 8f;
                int tip = mb.V(g.p + (cr * Mathf.Cos(a) + cu * Mathf.Sin(a)) * rr, edge);
                int dm = mb.V(g.p + (cr * Mathf.Cos(am) + cu * Mathf.Sin(am)) * (0.09f * s), mid);
                int dp = mb.V(g.p + (cr * Mathf.Cos(ap) + cu * Mathf.Sin(ap)) * (0.09f * s), mid);
                mb.Tri(c0, dm, tip);
                mb.Tri(c0, tip, dp);
            }
        }

        private static void DrawGlow(MB mb, ref G g, float t, Vector3 cr, Vector3 cu)
        {
            // Grows from r0 to r1 with Fx.Out. Alpha falls by (1−t)(1−t/2).
            float r = Mathf.Lerp(g.r0, g.r1, Fx.Out(t));
            Color c = g.col;
            c.a *= (1f - t) * (1f - t * 0.5f);
            if (c.a <= 0.003f || r <= 1e-4f) return;
            Color z = new Color(c.r, c.g, c.b, 0f);
            Color core = new Color(c.r, c.g, c.b, c.a * 0.35f);
            // Index layout: c0 is the centre, c0+1..12 the inner ring at 0.45 r and 35% alpha, and
            // c0+13..24 the transparent outer ring. The triangles below rely on these 25 vertices
            // being consecutive.
            int c0 = mb.V(g.p, c);
            for (int i = 0; i < 12; i++)
            {
                float a = i * Mathf.PI * 2f / 12f;
                mb.V(g.p + (cr * Mathf.Cos(a) + cu * Mathf.Sin(a)) * (r * 0.45f), core);
            }
            for (int i = 0; i < 12; i++)
            {
                // The outer ring is offset by half a step so each outer vertex sits between two
                // inner ones.
                float a = (i + 0.5f) * Mathf.PI * 2f / 12f;
                mb.V(g.p + (cr * Mathf.Cos(a) + cu * Mathf.Sin(a)) * r, z);
            }
            for (int i = 0; i < 12; i++)
            {
                int inA = c0 + 1 + i, inB = c0 + 1 + (i + 1) % 12, ext = c0 + 13 + i;
                mb.Tri(c0, inA, inB);
                mb.Tri(inA, ext, inB);
                mb.Tri(ext, c0 + 13 + (i + 1) % 12, inB);
            }
        }

        private static void DrawRibbon(MB mb, ref G g, float t, Vector3 cp, Vector3 cf)
        {
            Color c = g.col;
            c.a *= 1f - t;
            // A new random dim every frame, up to the fraction turb, produces the flicker.
            if (g.turb > 0f) c.a *= 1f - g.turb * Random.value; // flicker dims per frame
            if (c.a <= 0.003f) return;
            int n = g.pn;
            int baseI = mb.v.Count;
            for (int i = 0; i < n; i++)
            {
                int idx = (g.p0 + i) % PMax;
                // The tangent uses neighbouring points, clamped at the ends so the first and last
                // points use a one-sided difference.
                int prev = (g.p0 + Mathf.Max(0, i - 1)) % PMax, next = (g.p0 + Mathf.Min(n - 1, i + 1)) % PMax;
                Vector3 P = pts[idx];
                Vector3 tang = pts[next] - pts[prev];
                // The side faces the camera. If the view vector is parallel to the tangent, it
                // falls back to crossing with the camera forward.
                Vector3 side = Vector3.Cross(tang, cp - P);
                side = side.sqrMagnitude > 1e-10f ? side.normalized : Vector3.Cross(tang, cf).normalized;
                float wd = pws[idx] * 0.5f;
                Color ce = new Color(c.r, c.g, c.b, c.a * pas[idx]), z = new Color(c.r, c.g, c.b, 0f);
                // Per point: transparent left edge, coloured centre scaled by the point's alpha,
                // transparent right edge.
                mb.V(P - side * wd, z); mb.V(P, ce); mb.V(P + side * wd, z);
            }
            for (int i = 0; i < n - 1; i++)
            {
                int a0 = baseI + i * 3, b0 = a0 + 3;
                mb.Quad(a0, b0, b0 + 1, a0 + 1);
                mb.Quad(a0 + 1, b0 + 1, b0 + 2, a0 + 2);
            }
        }

        /// <summary>Cone opening toward axis: tip at p, ground rim bulges radially (lava mound).</summary>
        private static void DrawCone(MB mb, ref G g, float t, Vector3 cp)
        {
            // Builds the same perpendicular frame as Bolt, with the right-vector fallback for a
            // vertical axis.
            Vector3 ax = g.a;
            Vector3 side = Vector3.Cross(ax, Vector3.up);
            if (side.sqrMagnitude < 1e-4f) side = Vector3.Cross(ax, Vector3.right);
            side.Normalize();
            Vector3 up = Vector3.Cross(ax, side);
            // Scales from 0.6× to 1.2× of its length and radius over its life.
            float grow = 0.6f + 0.6f * Fx.Out(t);
            float len = g.r0 * grow, rb = g.r1 * grow;
            Color c = g.col;
            c.a *= 1f - t;
            if (c.a <= 0.003f) return;
            Vector3 toCam = (cp - (g.p + ax * len)).normalized;
            // The tip at p is transparent, so the body fades toward it.
            int tip = mb.V(g.p, new Color(c.r, c.g, c.b, 0f));
            int baseI = mb.v.Count;
            const int n = 24;
            // n + 1 rim pairs close the seam. Each pair is a coloured rim vertex and a transparent
            // lip just past it.
            for (int i = 0; i <= n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                Vector3 dir = side * Mathf.Cos(a) + up * Mathf.Sin(a);
                float ripple = 1f + 0.08f * Mathf.Sin(a * 7f + g.seed + t * 6f);
                Vector3 rim = g.p + ax * len + dir * (rb * ripple);
                float facing = 1f - Mathf.Abs(Vector3.Dot(dir, toCam)); // 1 on the silhouette, 0 where the rim points at the camera
                // Rim alpha runs from 25% where the rim points at the camera up to 100% on the
                // silhouette.
                mb.V(rim, new Color(c.r, c.g, c.b, c.a * (0.25f + 0.75f * facing * facing)));
                mb.V(rim + ax * (len * 0.12f) + dir * (rb * 0.08f), new Color(c.r, c.g, c.b, 0f));
            }
            for (int i = 0; i < n; i++)
            {
                int a0 = baseI + i * 2, b0 = a0 + 2;
                mb.Tri(tip, a0, b0);
                mb.Quad(a0, b0, b0 + 1, a0 + 1);
            }
        }

        // ---------------------------------------------------------------- data

        internal enum K : byte { Line, Ring, Star, Glow, Ribbon, Cone }
        /// <summary>
        /// One primitive's parameters. a/b are line endpoints, ring plane axes, or the cone axis (a
        /// only). r0/r1 are radii, star size, or cone length/radius. w is line width or ring inner
        /// ratio. turb is ring wobble or ribbon flicker. p0/pn locate a ribbon in the shared
        /// buffer.
        /// </summary>
        private struct G
        {
            public K kind;
            public bool add;
            public Vector3 p, a, b;
            public Color col;
            public float r0, r1, w, age, life, seed, turb;
            public int p0, pn;
            public byte ease; // 0 eased-out growth, 1 linear growth
        }
        private struct Job { public float at; public System.Action a; }
        private readonly List<Job> jobs = new List<Job>(64);
        private readonly List<LightSlot> lights = new List<LightSlot>(16);
        /// <summary>
        /// Short-lived histories for suppressing duplicate additive rings (32 entries) and stars
        /// (16), each overwritten circularly.
        /// </summary>
        private static readonly Vector3[] ringP = new Vector3[32]; private static readonly float[] ringT = new float[32], ringR = new float[32]; private static int ringI;
        private static readonly Vector3[] starP = new Vector3[16]; private static readonly float[] starT = new float[16]; private static int starI;
    }

    /// <summary>
    /// Generic motion trail: contributors push the positions of a moving object, which are
    /// drawn as a tail, laid and faded through the Glyphs ribbon pipeline.
    /// </summary>
    internal static class VfxTrails
    {
        /// <summary>
        /// 40-sample ring buffer of positions and timestamps; head is the next write slot and n the
        /// filled count.
        /// </summary>
        private class Trail
        {
            public readonly Vector3[] p = new Vector3[40];
            public readonly float[] at = new float[40];
            public int head, n;
            public float width, life, grow, last;
            public Color col;
            public bool add;
        }
        /// <summary>
        /// Trails by caller key. A new key is refused once more than 120 trails exist.
        /// </summary>
        private static readonly Dictionary<int, Trail> live = new Dictionary<int, Trail>();
        /// <summary>
        /// Expired keys are collected here and removed after enumeration, since the dictionary
        /// cannot change during the foreach.
        /// </summary>
        private static readonly List<int> dead = new List<int>(16);

        /// <summary>Record a position for key. Transparent and add colours are distinct trails (alpha-coded key where needed).</summary>
        public static void Push(int key, Vector3 p, float width, Color col, float life, bool additive, float grow = 0f)
        {
            Trail t;
            if (!live.TryGetValue(key, out t))
            {
                if (live.Count > 120) return;
                t = new Trail();
                live[key] = t;
            }
            float now = Time.time;
            // Style fields are overwritten on every push, so the latest call decides width, colour
            // and blending for the whole tail.
            t.width = width; t.col = col; t.life = Mathf.Max(0.05f, life); t.add = additive; t.grow = grow; t.last = now;
            if (t.n > 0)
            {
                int last = (t.head - 1 + 40) % 40;
                // A point within 0.2 × width of the last sample and under 0.05 s after it replaces
                // that sample's position, keeping its timestamp, instead of adding a new one.
                if ((t.p[last] - p).sqrMagnitude < width * width * 0.04f && now - t.at[last] < 0.05f)
                {
                    t.p[last] = p;
                    return;
                }
            }
            t.p[t.head] = p;
            t.at[t.head] = now;
            t.head = (t.head + 1) % 40;
            // Once 40 samples exist, each push overwrites the oldest.
            if (t.n < 40) t.n++;
        }

        /// <summary>
        /// Runs from Glyphs.LateUpdate and re-emits each trail as a one-frame ribbon (life 0), so
        /// nothing persists in gs between frames.
        /// </summary>
        public static void Draw()
        {
            if (live.Count == 0) return;
            float now = Time.time;
            dead.Clear();
            foreach (var kv in live)
            {
                Trail t = kv.Value;
                // A trail with no push for longer than its life plus 0.1 s is marked for removal.
                if (now - t.last > t.life + 0.1f)
                {
                    dead.Add(kv.Key);
                    continue;
                }
                int start = Glyphs.RibbonBegin();
                int used = 0;
                for (int i = t.n - 1; i >= 0; i--)
                {
                    // Walks from oldest to newest: i = n−1 reaches head − n. Adding 80 keeps the
                    // index non-negative before the modulo.
                    int idx = (t.head - 1 - i + 80) % 40;
                    float age = (now - t.at[idx]) / t.life;
                    if (age >= 1f) continue;
                    // With grow > 0 the tail widens to (1 + grow)× at its end. Otherwise it
                    // narrows to 30% width at age 1.
                    float w = t.width * (1f + t.grow * age) * (t.grow > 0f ? 1f : 1f - age * 0.7f);
                    Glyphs.RibbonPoint(t.p[idx], w, (1f - age) * (1f - age));
                    used++;
                }
                // The points are already written. With fewer than two, the ribbon is simply not
                // submitted and those buffer slots go unused.
                if (used >= 2) Glyphs.RibbonEnd(start, t.col, 0f, t.add);
            }
            for (int i = 0; i < dead.Count; i++) live.Remove(dead[i]);
        }
    }
}
