using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace FennoVio;
/// <summary>
/// Kinds with no case of their own in LateUpdate's switch are drawn as smoke.
/// </summary>
enum ChunkKind : byte { Float, Ember, Fire, Spark, Smoke, Dome, Ring, Dust, Blood, Streak, Leaf, Salt, Spray, Petal, Haze, Drop, Rock }
/// <summary>Short-lived 3D effect pieces drawn in two batched meshes (additive glow and alpha-blended).
/// Sparks are velocity-aligned needles, embers tumble, fire is a breathing ball with a hot
/// core facing the camera, smoke is a soft lobed puff shaded by the sky.</summary>
sealed class Chunks : MonoBehaviour {
    /// <summary>Fire turns into a billow of smoke when it burns out.</summary>
    public const byte ToSmoke = 1;
    /// <summary>Chunk kicks up a puff of dust when it lands hard.</summary>
    public const byte BounceDust = 2;
    /// <summary>Floats ON the ground: the puff is held above the floor. When no floor height is
    /// given, it is looked up at the spawn point.</summary>
    public const byte Hug = 4;
    /// <summary>Smoke picks up warm light from the fire on its underside while young.</summary>
    public const byte Glowing = 8;
    /// <summary>
    /// A NaN floor means none. s0/s1 and c0/c1 are blended from birth to death by age/life.
    /// </summary>
    struct C {
        public ChunkKind kind; public Vector3 pos, vel; public Color c0, c1;
        public float s0, s1, age, life, grav, drag, floor, seed;
        public bool bounced;
        public float turb;
        public byte flags;
    }
    struct Pusher { public Vector3 c, v; public float r; }
    const int Max = 3200;
    readonly C[] cs = new C[Max];
    int count;
    readonly MB add = new MB(), alp = new MB();
    Mesh meshAdd, meshAlpha;
    static readonly Vector3 Sun = new Vector3(0.35f, 0.85f, 0.4f).normalized;
    static readonly List<Pusher> pushers = new List<Pusher>(16);
    static int pushFrame = -1;

    static Chunks inst;
    static Vector3[] ico0, ico1; static int[] tri0, tri1;
    static bool wellOn; static Vector3 wellAt, wellAxis; static float wellR, wellRh, wellG;
    static void BuildBalls() {
        if (ico0 != null) return;
        // t is the golden ratio. These 12 points, once normalized, are an icosahedron's corners.
        float t = (1f + Mathf.Sqrt(5f)) * .5f;
        var v = new List<Vector3> { new(-1,t,0), new(1,t,0), new(-1,-t,0), new(1,-t,0), new(0,-1,t), new(0,1,t), new(0,-1,-t), new(0,1,-t), new(t,0,-1), new(t,0,1), new(-t,0,-1), new(-t,0,1) };
        for (int i = 0; i < v.Count; i++) v[i] = v[i].normalized;
        var tris = new List<int> { 0,11,5, 0,5,1, 0,1,7, 0,7,10, 0,10,11, 1,5,9, 5,11,4, 11,10,2, 10,7,6, 7,1,8, 3,9,4, 3,4,2, 3,2,6, 3,6,8, 3,8,9, 4,9,5, 2,4,11, 6,2,10, 8,6,7, 9,8,1 };
        ico0 = v.ToArray(); tri0 = tris.ToArray();
        var cache = new Dictionary<long, int>(); var t1 = new List<int>();
        for (int i = 0; i < tris.Count; i += 3) {
            int A = tris[i], B = tris[i + 1], C2 = tris[i + 2];
            int ab = Mid(v, cache, A, B), bc = Mid(v, cache, B, C2), ca = Mid(v, cache, C2, A);
            t1.Add(A); t1.Add(ab); t1.Add(ca);
            t1.Add(B); t1.Add(bc); t1.Add(ab);
            t1.Add(C2); t1.Add(ca); t1.Add(bc);
            t1.Add(ab); t1.Add(bc); t1.Add(ca);
        }
        // Midpoints are appended after the 12 base vertices, so ico1 begins with ico0's vertices.
        // The 20 faces become 80, and the 12 vertices become 42.
        ico1 = v.ToArray(); tri1 = t1.ToArray();
    }
    static int Mid(List<Vector3> v, Dictionary<long, int> cache, int a, int b) {
        // The key ignores the order of a and b, so the two triangles sharing an edge get one
        // shared midpoint. It stays unique while vertex indices stay under 100000.
        long k = System.Math.Min(a, b) * 100000L + System.Math.Max(a, b);
        if (cache.TryGetValue(k, out int i)) return i;
        v.Add(((v[a] + v[b]) * .5f).normalized);
        cache[k] = v.Count - 1; return cache[k];
    }

    /// <summary>0..1 of MaxChunks in use.</summary>
    public static float Fill => inst == null ? 0 : inst.count / (float)Mathf.Max(1, Vfx.ChunkCap);
    /// <summary>
    /// Created on first use and kept across scene loads.
    /// </summary>
    static Chunks Get() {
        if (inst != null) return inst;
        Mats.Init(); BuildBalls();
        var go = new GameObject("TAE_Chunks"); Object.DontDestroyOnLoad(go);
        inst = go.AddComponent<Chunks>();
        inst.meshAdd = NewMesh(); inst.meshAlpha = NewMesh();
        Sub(go, "glow", inst.meshAdd, Mats.Add); Sub(go, "solid", inst.meshAlpha, Mats.Alpha);
        return inst;
    }
    /// <summary>
    /// Marked dynamic because both meshes are rebuilt every frame.
    /// </summary>
    static Mesh NewMesh() { var m = new Mesh(); m.MarkDynamic(); m.hideFlags = HideFlags.HideAndDontSave; return m; }
    static void Sub(GameObject parent, string name, Mesh mesh, Material mat) {
        var go = new GameObject(name); go.transform.SetParent(parent.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh; var r = go.AddComponent<MeshRenderer>(); r.sharedMaterial = mat;
        Fx.NoShadow(r);
    }

    /// <summary>All of these are eye candy — the session slider scales the smoke.</summary>
    public static void Emit(ChunkKind kind, Vector3 pos, Vector3 vel,
                            Color c0, Color c1, float s0, float s1, float life, float grav = 0f, float drag = 0f, float floor = float.NaN) =>
        EmitX(kind, pos, vel, c0, c1, s0, s1, life, grav, drag, floor,
              kind == ChunkKind.Smoke ? .8f : kind == ChunkKind.Fire ? .9f : 0f, 0);
    public static void EmitX(ChunkKind kind, Vector3 pos, Vector3 vel,
                             Color c0, Color c1, float s0, float s1, float life, float grav = 0f, float drag = 0f, float floor = float.NaN,
                             float turb = 0f, byte flags = 0) {
        if (!Plugin.Effects3D.Value) return;
        if (kind == ChunkKind.Smoke) {
            var sm = Mathf.Clamp(Plugin.Smoke.Value, 0f, 1.5f) * Titans.Smoke;
            if (sm <= .01f) return;
            // The keep chance is .55 + .45 * sm. At sm .5 about 78% of puffs survive, and they are
            // .8 as big and live .85 as long.
            if (sm < 1f && UnityEngine.Random.value > .55f + .45f * sm) return;  // thin the puffs, keep the silhouette
            s0 *= .6f + .4f * sm; s1 *= .6f + .4f * sm; life *= .7f + .3f * sm;
            c0.a *= Mathf.Min(1f, sm); c1.a *= Mathf.Min(1f, sm);
        }
        var ch = Get();
        // The cap is the smaller of the array size and the setting. When full, new chunks are
        // dropped.
        int cap = Mathf.Min(Max, Vfx.ChunkCap);
        if (ch.count >= cap) return;                                            // full — the storm sheds puffs
        // A NaN floor means no floor: the chunk never lands or hugs.
        if ((flags & Hug) != 0 && float.IsNaN(floor)) floor = Fx3D.Floor(pos);  // the local lie: for this puff, this spot
        // Life is held to at least .03 so age/life stays finite.
        ch.cs[ch.count++] = new C {
            kind = kind, pos = pos, vel = vel, c0 = c0, c1 = c1, s0 = s0, s1 = s1,
            age = 0, life = Mathf.Max(.03f, life), grav = grav, drag = drag, floor = floor,
            seed = UnityEngine.Random.value * 100f, bounced = false, turb = turb, flags = flags };
    }

    /// <summary>Turns on a swirling well that pulls chunks in around an axis.</summary>
    public static void Well(Vector3 at, float r, float rh, float g, Vector3 axis) { wellOn = true; wellAt = at; wellR = r; wellRh = rh; wellG = g; wellAxis = axis; }
    public static void WellOff() { wellOn = false; }

    /// <summary>A moving body pushes smoke out of its volume and carries it along;
    /// a small fixed budget per frame.</summary>
    public static void Push(Vector3 c, float r, Vector3 v) {
        int f = Time.frameCount;
        // The first push of a new frame drops the previous frame's pushers. Pushes past 16 in one
        // frame are ignored.
        if (pushFrame != f) { pushers.Clear(); pushFrame = f; }
        if (pushers.Count < 16) pushers.Add(new Pusher { c = c, r = r, v = v });
    }

    static Vector3 Swirl(Vector3 p, float t, float seed) =>
        new Vector3(Mathf.Sin(p.y * .31f + t * 1.3f + seed) + Mathf.Sin(p.z * .17f - t * .7f),
                    .5f * Mathf.Sin(p.z * .23f + p.x * .11f + t * 1.1f + seed * 1.3f),
                    Mathf.Sin(p.x * .29f - t * 1.2f + seed * .7f) + Mathf.Sin(p.y * .13f + t * .9f));

    void LateUpdate() {
        float dt = Time.deltaTime;
        // Read the camera at draw time so what we cull against is what renders.
        var cam = ScreenFx.Cam;
        add.Clear(); alp.Clear();
        // With no camera the pass returns before the loop, so no chunk ages until a camera is
        // back.
        if (cam == null || count == 0) {
            // Clearing when nothing is drawn keeps the last frame's chunks from staying on screen.
            if (meshAdd.vertexCount > 0) meshAdd.Clear();
            if (meshAlpha.vertexCount > 0) meshAlpha.Clear();
            return;
        }
        Vector3 cp = cam.transform.position, cr = cam.transform.right, cu = cam.transform.up, cf = cam.transform.forward;
        float chunkFar = Vfx.Range;
        // Bodies that pushed this frame shove and carry the smoke around them.
        bool giants = pushFrame == Time.frameCount && pushers.Count > 0;
        // Removing a chunk swaps the last one into slot i and leaves i unchanged, so the moved
        // chunk is still stepped in this pass. Chunks appended during the pass (dust, droplets)
        // are also stepped this frame.
        for (int i = 0; i < count;) {
            // c is a copy of the struct, so every change must be written back to cs[i].
            var c = cs[i]; c.age += dt;
            if (c.age >= c.life) {
                if ((c.flags & ToSmoke) != 0 && c.kind == ChunkKind.Fire) {
                    // A burnt-out fire puff thickens into one great dark billow in its place.
                    float s = c.s1;
                    // The billow keeps position, floor and seed and starts rising at .6 times the
                    // size. It does not pass through EmitX, so its alpha follows only the smoke
                    // slider.
                    c = new C { kind = ChunkKind.Smoke, pos = c.pos, vel = c.vel * .4f + Vector3.up * (.6f * s),
                                age = 0, life = Random.Range(1.6f, 3.2f), s0 = s * .9f, s1 = s * Random.Range(1.8f, 2.6f),
                                c0 = new Color(.16f, .13f, .12f, .62f * Mathf.Clamp(Plugin.Smoke.Value, 0f, 1.5f)), c1 = new Color(.36f, .34f, .33f, .3f * Mathf.Clamp(Plugin.Smoke.Value, 0f, 1.5f)),
                                grav = -.9f, drag = 1.1f, floor = c.floor, seed = c.seed, bounced = c.bounced, turb = 1.1f, flags = 0 };
                    // i is not advanced, so the loop returns to this slot and steps and draws the
                    // new smoke in the same frame.
                    cs[i] = c;
                } else { cs[i] = cs[--count]; continue; }
            }
            else {
                // Positive grav pulls down, and negative grav, as in smoke, lifts.
                c.vel.y -= c.grav * dt;
                // Clamped at zero so a long frame cannot reverse the motion. Drag 2.5 with dt .5
                // stops the chunk instead of flipping it.
                if (c.drag > 0) c.vel *= Mathf.Max(0f, 1f - c.drag * dt);
                if (c.turb > 0) {
                    // bigger puffs get stirred harder
                    float rad = Mathf.Lerp(c.s0, c.s1, c.age / c.life);
                    // Turbulence grows with the current radius: radius 1 gets 1.5 times turb.
                    c.vel += Swirl(c.pos, Time.time, c.seed) * (c.turb * (.6f + .9f * rad) * dt);
                }
                if (wellOn) {
                    // The well: pull toward the center and spin around the axis; the core swallows chunks.
                    Vector3 toW = wellAt - c.pos;
                    if (toW.magnitude < wellR) {
                        // The core is at least .5 units across, and chunks that enter it are
                        // removed.
                        if (toW.magnitude < Mathf.Max(.5f, wellRh)) { cs[i] = cs[--count]; continue; }
                        Vector3 wv = toW / toW.magnitude;
                        // the pull grows toward the core, capped at 8x
                        float spin = wellG * Mathf.Clamp(wellR / Mathf.Max(toW.magnitude, wellRh * 1.5f), 1f, 8f) * .25f;
                        // The tangential push is the axis crossed with the inward direction, at .7
                        // of the pull.
                        Vector3 tw = Vector3.Cross(wellAxis, wv);
                        c.vel += (wv * spin + tw * (spin * .7f)) * dt;
                        c.vel *= Mathf.Max(0f, 1f - .6f * dt);
                        // A caught chunk loses its floor, so it neither lands nor hugs. Its
                        // gravity shrinks by a tenth each frame.
                        c.floor = float.NaN; c.grav *= .9f;
                        // A chunk deep in the well is held at half a second of life left. It keeps
                        // spiralling until the core removes it instead of expiring on the way in.
                        if (c.life - c.age < .5f && toW.magnitude < wellR * .7f) c.age = Mathf.Max(0f, c.life - .5f);
                    }
                }
                c.pos += c.vel * dt;
                // Pushers count only in the frame they were registered in, and only smoke is
                // moved.
                if (giants && c.kind == ChunkKind.Smoke) {
                    float rp = Mathf.Lerp(c.s0, c.s1, c.age / c.life) * .45f;
                    for (int p = 0; p < pushers.Count; p++) {
                        var pu = pushers[p];
                        Vector3 d2 = c.pos - pu.c; float need = pu.r + rp, dd2 = d2.sqrMagnitude;
                        if (dd2 >= need * need) continue;
                        float dd = Mathf.Sqrt(dd2);
                        // A chunk exactly at the body's center is pushed straight up.
                        Vector3 n = dd > .001f ? d2 / dd : Vector3.up;
                        float sh = need - dd;
                        // Min(1, 7 dt) never moves a chunk past the body's edge in one step. At 60
                        // fps about an eighth of the overlap is removed per frame.
                        c.pos += n * (sh * Mathf.Min(1f, 7f * dt));
                        c.vel += n * (sh * 3.5f * dt) + pu.v * (2.2f * dt);
                    }
                }
                // A Hug chunk with a NaN floor neither hugs nor lands.
                bool fl = (c.flags & Hug) != 0 && !float.IsNaN(c.floor);
                if (fl) {
                    // hug the surface: ease back up to the floor and turn the fall into sideways drift
                    float floorTarget = c.floor + Mathf.Lerp(c.s0, c.s1, c.age / c.life) * .55f;
                    if (c.pos.y < floorTarget) {
                        // 1 - exp(-10 dt) eases at the same rate at any frame rate, about 15% of
                        // the gap per frame at 60 fps.
                        c.pos.y = Mathf.Lerp(c.pos.y, floorTarget, 1f - Mathf.Exp(-10f * dt));
                        // The fall speed becomes extra horizontal speed of half its size:
                        // horizontal 2 with a fall of 4 becomes horizontal 4. A chunk with almost
                        // no horizontal motion just loses its fall.
                        if (c.vel.y < 0) { var hv = new Vector3(c.vel.x, 0, c.vel.z); float m = hv.magnitude; if (m > 0.001f) hv *= 1f + (-c.vel.y * .5f) / m; c.vel = new Vector3(hv.x, 0, hv.z); }
                    }
                } else if (!float.IsNaN(c.floor) && c.pos.y < c.floor && c.vel.y < 0) {
                    // Only non-hugging chunks with a known floor land, and only while moving down,
                    // so a chunk rising after a bounce is not snapped back.
                    c.pos.y = c.floor;
                    // At most one dust puff per chunk: only on the first landing, only faster than
                    // 3 downward, and only while at least two slots under the cap are free.
                    if ((c.flags & BounceDust) != 0 && !c.bounced && c.vel.y < -3f && count < Mathf.Min(Max, Vfx.ChunkCap) - 1) {
                        // A hard landing kicks up a small puff of dust. Small, fast, gone.
                        float rad = Mathf.Lerp(c.s0, c.s1, c.age / c.life);
                        Color dc = Pal.A(c.c1, .55f);
                        cs[count++] = new C { kind = ChunkKind.Smoke, pos = c.pos + Vector3.up * rad, vel = new Vector3(c.vel.x * .2f, .6f, c.vel.z * .2f),
                            c0 = dc, c1 = Pal.A(MB.Mul(c.c1, 1.1f), .2f), s0 = rad * 1.2f, s1 = rad * 5f,
                            age = 0, life = Random.Range(.7f, 1.3f), grav = -.2f, drag = 2.5f, floor = float.NaN,
                            seed = Random.value * 100f, bounced = false, turb = .6f, flags = 0 };
                    }
                    if (c.kind == ChunkKind.Blood) {
                        // Blood leaves a stain where it lands.
                        Behemoth.BloodStain(c.pos, c.vel, c.s0, c.c0);
                        cs[i] = cs[--count]; continue;
                    }
                    if (c.kind == ChunkKind.Drop) {
                        // A drop splashes on landing: two small droplets on the first hard hit, then it is gone.
                        if (!c.bounced && c.vel.y < -3f && count < 3198) {
                            // The 3198 check leaves room in the array for both droplets.
                            for (int j = 0; j < 2; j++) {
                                // Droplets copy the drop and are marked bounced, so they never
                                // splash again and are removed when they land.
                                var sp = c; sp.bounced = true; sp.age = 0; sp.life = Random.Range(.25f, .45f);
                                sp.s0 = c.s0 * .55f; sp.s1 = sp.s0 * .4f;
                                sp.vel = new Vector3(c.vel.x * .4f + Random.Range(-1.5f, 1.5f), -c.vel.y * Random.Range(.25f, .4f), c.vel.z * .4f + Random.Range(-1.5f, 1.5f));
                                cs[count++] = sp;
                            }
                        }
                        cs[i] = cs[--count]; continue;
                    }
                    // A plain bounce keeps 42% of the fall speed upward and 60% of the sideways
                    // speed, so a landing at -5 leaves at 2.1.
                    c.vel = new Vector3(c.vel.x * .6f, -c.vel.y * .42f, c.vel.z * .6f); c.bounced = true;
                }
                // Written back before drawing, since the draw methods only get the copy.
                cs[i] = c;
                float k = c.age / c.life;
                Vector3 toC = cp - c.pos; float dist = toC.magnitude; toC = dist > .0001f ? toC / dist : Vector3.up;
                // toC points from the chunk to the camera, so a dot with the forward above .3
                // means the chunk is behind the view. Such chunks beyond 8 units, and anything
                // past the range, are not drawn but are still simulated.
                if ((dist > 8f && Vector3.Dot(toC, cf) > .3f) || dist > chunkFar) { i++; continue; }
                switch (c.kind) {
                    case ChunkKind.Spark: DrawSpark(ref c, k, cr, cu, false); break;
                    case ChunkKind.Ember: DrawSpark(ref c, k, cr, cu, true); break;
                    case ChunkKind.Fire: DrawFire(ref c, k, toC, dist); break;
                    case ChunkKind.Dome: DrawDome(ref c, k, toC); break;
                    case ChunkKind.Drop: case ChunkKind.Blood: DrawDrop(ref c, k, toC); break;
                    case ChunkKind.Rock: DrawRock(ref c, k); break;
                    case ChunkKind.Streak: DrawStreak(ref c, k, toC); break;
                    case ChunkKind.Haze: DrawHaze(ref c, k, cr, cu); break;
                    default: DrawSmoke(ref c, k, toC, dist, cr, cu); break;
                }
                i++;
            }
        }
        add.Apply(meshAdd); alp.Apply(meshAlpha);
        // The vertices are in world space, and a 4000-unit box around the camera keeps Unity from
        // culling the whole batch.
        var b = new Bounds(cp, Vector3.one * 4000f); meshAdd.bounds = b; meshAlpha.bounds = b;
    }

    void DrawSpark(ref C c, float k, Vector3 cr, Vector3 cu, bool tumble) {
        float sz = Mathf.Lerp(c.s0, c.s1, k), spd = c.vel.magnitude;
        Vector3 d;
        float len;
        if (tumble) {
            // an ember doesn't ride the throw: it tumbles while the wind takes it (slow spin)
            d = new Vector3(Mathf.Sin(c.seed + c.age * 9f), Mathf.Cos(c.seed * 1.3f + c.age * 7f), Mathf.Sin(c.seed * 2.1f + c.age * 5f));
            d = d.sqrMagnitude > .0001f ? d.normalized : Vector3.up;
            len = sz;                       // a square sliver from every angle, not a thread
        } else {
            d = spd > .3f ? c.vel / spd : Vector3.up;   // thrown along where it's going
            // Example: size .1 at speed 20 gives a needle .28 long.
            len = sz * (1.4f + spd * .07f);             // long tails while they're new and fast
        }
        Vector3 a = Vector3.Cross(d, Vector3.up);
        // When d is nearly vertical its cross with up vanishes, so the right axis is used instead.
        if (a.sqrMagnitude < 1e-5f) a = Vector3.Cross(d, Vector3.right);
        a.Normalize();
        Vector3 b = Vector3.Cross(d, a);
        float w = sz * (tumble ? .7f : .42f);
        // fast flicker
        float flick = .75f + .25f * Mathf.Sin(c.seed + c.age * 60f);
        // bright at birth, fading out over its life
        float coreA = (1 - k * k) * flick;
        Color mid = Color.Lerp(c.c0, c.c1, k);
        Color hot = new Color(mid.r * 2.2f, mid.g * 2.2f, mid.b * 2.2f, coreA);   // the hot middle
        Color glow = new Color(2.4f, 2.3f, 2f, coreA);                             // the always-white head
        Color tail = new Color(mid.r, mid.g, mid.b, 0);                            // tail goes dark fast
        // the needle (additive): bright head, hot tumbling middle, ember-dark tail
        int h = add.V(c.pos + d * len, glow);
        int tl = add.V(c.pos - d * (len * .6f), tumble ? hot : tail);
        int m0 = add.V(c.pos + a * w, hot), m1 = add.V(c.pos + b * w, hot), m2 = add.V(c.pos - a * w, hot), m3 = add.V(c.pos - b * w, hot);
        // Head and tail fan over the same four middle vertices with opposite winding, closing a
        // double pyramid.
        for (int q = 0; q < 4; q++) { int n0 = m0 + q, n1 = m0 + (q + 1) % 4; add.Tri(h, n0, n1); add.Tri(tl, n1, n0); }
        // a soft camera-facing glow disc around the spark
        var ml = new Color(mid.r, mid.g, mid.b, .35f * coreA);
        var tail2 = new Color(mid.r, mid.g, mid.b, 0);
        float R = sz * 3.2f;
        int ring = add.V(c.pos, ml);
        // These six vertices follow the center directly, which the indices below rely on.
        for (int q = 0; q < 6; q++) { float p2 = q * Mathf.PI / 3; add.V(c.pos + (cr * Mathf.Cos(p2) + cu * Mathf.Sin(p2)) * R, tail2); }
        for (int q = 0; q < 6; q++) add.Tri(ring, ring + 1 + q, ring + 1 + (q + 1) % 6);
    }
    void DrawFire(ref C c, float k, Vector3 view, float vd) {
        float sz = Mathf.Lerp(c.s0, c.s1, Fx.Out(k));
        // whitish core while young, then from the start color to the end color
        Color col = k < .35f ? Color.Lerp(Color.Lerp(Color.white, c.c0, .5f), c.c0, k / .35f) : Color.Lerp(c.c0, c.c1, (k - .35f) / .65f);
        float a = (1 - k) * (1 - k);
        // finer ball only when it is big on screen
        bool hi = sz / Mathf.Max(1f, vd) > .012f;
        Vector3[] verts = hi ? ico1 : ico0; int[] tris = hi ? tri1 : tri0;
        int b = add.v.Count;
        for (int i = 0; i < verts.Length; i++) {
            Vector3 n = verts[i];
            // breathing so the edge writhes; brighter toward the camera (the hot core faces you)
            float breathe = 1f + .16f * Mathf.Sin(c.seed + i * 1.7f + c.age * 9f) + .08f * Mathf.Sin(c.seed * 2.3f + i * 4.1f - c.age * 15f);
            float f = Mathf.Max(0, Vector3.Dot(n, view));
            float glow = 1.1f + .9f * f;   // hot-spot shape, no hard cutoff
            // Alpha follows f^1.5 and is zero on vertices facing away, so the edge fades.
            add.V(c.pos + n * (sz * breathe), new Color(col.r * glow, col.g * glow, col.b * glow, f * Mathf.Sqrt(f) * a));
        }
        // Triangles whose summed normals face well away from the camera are skipped.
        for (int i = 0; i < tris.Length; i += 3)
            if (Vector3.Dot(verts[tris[i]] + verts[tris[i + 1]] + verts[tris[i + 2]], view) < -.3f) continue;
            else add.Tri(b + tris[i], b + tris[i + 1], b + tris[i + 2]);
    }
    /// <summary>A thin streak along the velocity, stretched by speed, fading in and out.</summary>
    void DrawStreak(ref C c, float k, Vector3 view) {
        float sp = c.vel.magnitude;
        Vector3 d = sp > .2f ? c.vel / sp : Vector3.up;
        float mN = Mathf.Lerp(c.s0, c.s1, k);
        float len = mN * (3f + sp * .12f);
        float wid = mN * .25f;
        Vector3 ac = Vector3.Cross(d, view);
        ac = ac.sqrMagnitude > 1e-6f ? ac.normalized * wid : Vector3.up * wid;
        // Below, sin(pi sqrt k) is zero at birth and death and peaks at a quarter of the life.
        Color col = Color.Lerp(c.c0, c.c1, k);
        // flare at birth, then dim to zero at the end
        col.a *= Mathf.Sin(Mathf.PI * Mathf.Sqrt(k));
        var colR = new Color(col.r, col.g, col.b, 0);
        int h = alp.V(c.pos + d * (len * .2f), colR), t = alp.V(c.pos + ac, col), tl = alp.V(c.pos - d * len, colR);
        int m = alp.V(c.pos - ac, col);
        alp.Tri(h, t, m); alp.Tri(t, tl, m);
    }
    /// <summary>A camera-facing ribbon of air shimmer that wavers sideways and fades in and out.</summary>
    void DrawHaze(ref C c, float k, Vector3 cr, Vector3 cu) {
        float sz = Mathf.Lerp(c.s0, c.s1, k);
        float k2 = Mathf.Sin(Mathf.PI * k);
        float a = c.c0.a * k2;
        if (a <= .003f) return;
        // Seven rows of three vertices (left edge, center, right edge), and each pair of rows
        // makes two quads.
        int b = add.v.Count, n = 6;
        for (int i = 0; i <= n; i++) {
            float l = i / (float)n;
            float w = Mathf.Sin(c.seed + l * 7f + c.age * 6f) * .25f * sz;
            // The ribbon starts .3 of its length below the chunk, so it runs mostly upward.
            Vector3 P = c.pos + cu * ((l - .3f) * 2.2f * sz) + cr * w;
            float m = sz * .5f * Mathf.Sin(Mathf.PI * Mathf.Min(1f, l * 1.2f + .05f));
            Color ak = new Color(c.c0.r, c.c0.g, c.c0.b, a * (1f - l * .6f));
            Color ak0 = new Color(c.c0.r, c.c0.g, c.c0.b, 0);
            add.V(P - cr * m, ak0);
            add.V(P,          ak);
            add.V(P + cr * m, ak0);
        }
        for (int i = 0; i < n; i++) { int p = b + i * 3, q = p + 3; add.Quad(p, q, q + 1, p + 1); add.Quad(p + 1, q + 1, q + 2, p + 2); }
    }

    void DrawDome(ref C c, float k, Vector3 view) {
        float sz = Mathf.Lerp(c.s0, c.s1, Fx.Out(k));
        float a = (1 - k) * c.c0.a;
        Vector3[] vs = ico1;
        int b = add.v.Count;
        for (int i = 0; i < vs.Length; i++) {
            Vector3 n = vs[i];
            float face = 1 - Mathf.Abs(Vector3.Dot(n, view));
            float rim = n.y < -.05f ? 0 : face * face * a;          // bottom is hidden by the floor anyway
            // The lower half is flattened onto the base, and the upper half is squashed to .32 of
            // its height.
            Vector3 p = new Vector3(n.x, Mathf.Max(n.y, 0) * .32f, n.z);   // oblate: squat, not round
            add.V(c.pos + p * sz, new Color(c.c0.r, c.c0.g, c.c0.b, rim * (.35f + .65f * (1 - Mathf.Max(n.y, 0)))));
        }
        // Triangles entirely below the base are left out.
        for (int i = 0; i < tri1.Length; i += 3)
            if (vs[tri1[i]].y < -.05f && vs[tri1[i + 1]].y < -.05f && vs[tri1[i + 2]].y < -.05f) continue;
            else add.Tri(b + tri1[i], b + tri1[i + 1], b + tri1[i + 2]);
    }

    /// <summary>Teardrop stretched along the fall, sun-shaded with a highlight; opaque.</summary>
    void DrawDrop(ref C c, float k, Vector3 view) {
        float sz = Mathf.Lerp(c.s0, c.s1, k);
        float sp = c.vel.magnitude;
        Vector3 d = sp > .3f ? c.vel / sp : Vector3.down;
        // Stretch reaches its 2.2 cap at a speed of about 24.
        float stretch = Mathf.Min(2.2f, sp * .09f);
        float a = .95f * (1 - Fx.SS(.7f, 1, k));
        int b = alp.v.Count;
        foreach (var n in ico0) {
            float lean = Vector3.Dot(n, Sun);
            // Vertices facing the sun above .82 become the highlight.
            Color tint = lean > .82f ? (c.kind == ChunkKind.Blood ? c.c0 * .85f : Color.white) : Color.Lerp(c.c0, c.c1, .5f + .5f * lean);
            tint.a = a;
            // Only vertices on the back side of the motion are pulled back, giving a teardrop
            // whose tail trails.
            Vector3 off = n * sz - d * (Mathf.Max(0, -Vector3.Dot(n, d)) * sz * stretch);
            alp.V(c.pos + off, tint);
        }
        // Only triangles facing the camera are drawn.
        for (int i = 0; i < tri0.Length; i += 3)
            if (Vector3.Dot(ico0[tri0[i]] + ico0[tri0[i + 1]] + ico0[tri0[i + 2]], view) >= 0)
                alp.Tri(b + tri0[i], b + tri0[i + 1], b + tri0[i + 2]);
    }

    /// <summary>Tumbling blocks — the one thing here that does NOT glow, so it's shaded by the sun.</summary>
    void DrawRock(ref C c, float k) {
        float sz = Mathf.Lerp(c.s0, c.s1, k);
        Vector3 d = new Vector3(Mathf.Sin(c.seed + c.age * 6f), Mathf.Cos(c.seed * 1.3f + c.age * 5f), Mathf.Sin(c.seed * 2.1f + c.age * 4f));
        d = d.sqrMagnitude > .0001f ? d.normalized : Vector3.up;
        Vector3 a = Vector3.Cross(d, Vector3.up); if (a.sqrMagnitude < 1e-5f) a = Vector3.Cross(d, Vector3.right); a.Normalize();
        Vector3 b = Vector3.Cross(d, a);
        float al = 1 - Fx.SS(.8f, 1, k);
        int i = alp.v.Count;
        // Vertex order is +d at i, -d at i+1, then a, b, -a, -b as the middle ring used below. The
        // uneven radii make an irregular block.
        RockV(c.pos, d, sz, c.c0, al); RockV(c.pos, -d, sz * .8f, c.c0, al);
        RockV(c.pos, a, sz * .9f, c.c0, al); RockV(c.pos, b, sz * .7f, c.c0, al);
        RockV(c.pos, -a, sz * .8f, c.c0, al); RockV(c.pos, -b, sz, c.c0, al);
        for (int q = 0; q < 4; q++) {
            int n0 = i + 2 + q, n1 = i + 2 + (q + 1) % 4;
            alp.Tri(i, n0, n1); alp.Tri(i + 1, n1, n0);
        }
    }
    void RockV(Vector3 pos, Vector3 n, float r, Color bc, float al) {
        // Shading runs from .55 facing away from the sun to 1.05 facing it.
        float sh = .55f + .5f * Mathf.Max(0, Vector3.Dot(n, Sun));
        alp.V(pos + n * r, new Color(bc.r * sh, bc.g * sh, bc.b * sh, al));
    }

    void DrawSmoke(ref C c, float k, Vector3 view, float vd, Vector3 cr, Vector3 cu) {
        float sz = Mathf.Lerp(c.s0, c.s1, Fx.Out(k));
        Color col = Color.Lerp(c.c0, c.c1, k);
        float a = col.a * Mathf.Sin(Mathf.PI * Mathf.Sqrt(k));   // bell: zero at birth AND death, peaked midway
        if (a <= .004f) return;
        // Example: size 1 at distance 50 gives .02, so three lobes are drawn.
        bool hi = sz / Mathf.Max(1f, vd) > .01f;
        int lobes = hi ? 3 : 1;
        bool glow = (c.flags & Glowing) != 0;
        float hot = glow ? (1f - k) * (1f - k) : 0f;   // the fire goes out before the smoke
        // Each lobe: a 10-gon frill around a shaded crown with a lively, wobbling edge.
        for (int li = 0; li < lobes; li++) {
            // 2.094 is about a third of a turn, so the lobes sit 120 degrees apart.
            float ph = c.seed * 2.3f + li * 2.094f + c.age * .3f;
            Vector3 lofs = lobes == 1 ? Vector3.zero : (cr * Mathf.Cos(ph) + cu * (.7f * Mathf.Sin(ph))) * (sz * .36f);
            float r = sz * (lobes == 1 ? 1 : li == 0 ? .82f : .64f);
            Vector3 cen = c.pos + lofs;
            const int seg = 10;
            // the upper side is lit, the underside shaded
            float bulge = lobes == 1 ? 0 : Vector3.Dot(lofs.normalized, cu) * .12f;
            float al = a * (lobes == 1 ? .8f : .62f);
            float crown = .82f + bulge;
            // The apex is followed by seg pairs of (inner, outer) vertices, which the index math
            // below depends on.
            int apex = alp.V(cen, Shade(col, crown, al, 0, hot));   // shaded crown
            for (int q = 0; q < seg; q++) {
                float ph2 = q * Mathf.PI * 2 / seg + c.seed;
                Vector3 rn = cr * Mathf.Cos(ph2) + cu * Mathf.Sin(ph2);
                float sin = Mathf.Sin(ph2);
                float n1 = 1f + .2f*Mathf.Sin(c.seed*5f + q*1.9f + c.age*1.2f) + .09f*Mathf.Sin(c.seed*3f + q*4.3f - c.age*2f);  // lively skirt
                float shade = .66f + .4f * Mathf.Max(0, sin) - .12f * Mathf.Max(0, -sin) + bulge;
                float under = Mathf.Max(0, -sin) * hot;   // the underside catches the fire's light
                int o = alp.V(cen + rn * (r * .55f * n1), Shade(col, shade, al * .75f, under, 0));            // inner ring
                alp.V(cen + rn * (r * n1 * (1.02f + .08f * Mathf.Sin(c.seed + q * 2.7f + c.age))), Shade(col, shade, 0, under, 0));          // outer edge: fully transparent
            }
            for (int q = 0; q < seg; q++) {
                // (q + 1) % seg wraps the last segment back to the first.
                int j = apex + 1 + q * 2, n0 = apex + 1 + (q + 1) % seg * 2;
                alp.Tri(apex, j, n0);
                alp.Quad(j, j + 1, n0 + 1, n0);
            }
        }
    }

    /// <summary>Base color scaled by the shading, plus warm firelight from underneath and from the glow.</summary>
    static Color Shade(Color bc, float sh, float a, float under, float glow) {
        float warm = under + glow * .3f;
        // Warmth adds mostly red, half as much green and little blue.
        return new Color(bc.r * sh + .9f * warm, bc.g * sh + .45f * warm, bc.b * sh + .1f * warm, a);
    }
}
