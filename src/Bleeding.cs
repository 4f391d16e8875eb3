/*
 * Cuts wounds, blood trickles, drips, floor pools and silk coverings into a unit's own meshes, and
 * drains health while draining wounds stay open. Each entry point makes sure one hidden component
 * exists, samples the unit's renderers into a Body snapshot of world-space triangles, and builds
 * Patch meshes from subdivided triangles. Every Patch vertex is stored as a surface index, a
 * triangle and barycentric weights, so it can be re-posed later. All wounds and coats sit in one
 * list that Update walks every frame: it adds up owed damage per unit, pays it out in batches,
 * grows and dries the trickles, and destroys their renderers when they expire. Body snapshots are
 * reused for half a second and dropped once the list is empty.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace FennoVio
{
    // Blood is our own decal, coloured by what the kaiju was born as.
    internal class Bleeding : MonoBehaviour
    {
        /// <summary>
        /// Default open time, in seconds, for a wound made by Inflict.
        /// </summary>
        internal const float Seconds = 5f;
        /// <summary>
        /// Fraction of MaxHealth drained per second by each counted draining wound on a unit that
        /// is not a giant. A unit with 200 max health loses 0.0075 × 200 = 1.5 per second for each
        /// wound.
        /// </summary>
        internal const float PerSecond = 0.0075f;
        /// <summary>
        /// The same rate for giants. A giant with 1000 max health accrues 4 per second for each
        /// counted wound.
        /// </summary>
        internal const float GiantPerSecond = 0.004f;
        /// <summary>
        /// At most this many open draining wounds per unit add damage in a frame; any further
        /// wounds still show, but they drain nothing.
        /// </summary>
        internal const int MaxDraining = 3;
        /// <summary>
        /// Blood kinds. They are also used as indices into poolMesh, which has exactly four slots.
        /// </summary>
        internal const int BloodRed = 0;
        internal const int BloodBlue = 1;
        internal const int BloodGold = 2;
        internal const int BloodFire = 3;

        /// <summary>
        /// inst is the one component, created on first use by Make, Coat or Anchors. Marks, Count
        /// and Stop return zero or do nothing while it is null. payT and trailT count down to the
        /// next damage payout and the next trail check.
        /// </summary>
        static Bleeding inst;
        float payT, trailT;

        /// <summary>
        /// Rebuilt every frame in Update. It counts, per unit, how many draining wounds have
        /// already added damage that frame, so the MaxDraining cap can be applied.
        /// </summary>
        readonly Dictionary<UnitRef, int> drainCount = new Dictionary<UnitRef, int>();
        readonly List<Wound> wounds = new List<Wound>(64);
        /// <summary>
        /// Damage accrued per unit since the last payout. Update empties it every 0.25 s, and Stop
        /// removes a unit's entry so that damage is never paid.
        /// </summary>
        readonly Dictionary<UnitRef, float> owed = new Dictionary<UnitRef, float>();
        /// <summary>
        /// The by of the last draining wound counted for each unit. It is passed on as the damage
        /// source when the owed amount is paid.
        /// </summary>
        readonly Dictionary<UnitRef, UnitRef> owedBy = new Dictionary<UnitRef, UnitRef>();
        /// <summary>
        /// Centre of each unit at its last trail drop, so trail drops only fall after the unit has
        /// moved.
        /// </summary>
        readonly Dictionary<UnitRef, Vector3> lastSeen = new Dictionary<UnitRef, Vector3>();
        /// <summary>
        /// Body snapshot cache, keyed by unit. BodyOf rebuilds an entry once it is 0.5 s old, and
        /// Update clears the whole cache when no wound is left.
        /// </summary>
        readonly Dictionary<UnitRef, Body> bodies = new Dictionary<UnitRef, Body>();

        /// <summary>
        /// One shared floor-pool mesh per blood kind, built once by BuildPool. Removing a wound
        /// destroys its pool object but never these meshes.
        /// </summary>
        static readonly Mesh[] poolMesh = new Mesh[4];
        static readonly Color LavaHot = new Color(1.7f, 0.62f, 0.1f);
        static readonly Color LavaCore = new Color(2f, 1.25f, 0.45f);
        static readonly Color LavaCrust = new Color(0.13f, 0.035f, 0.02f);

        // ---------- The Silk -------------------------------------------------------------------------------
        internal const float MarkSeconds = 3.5f;
        /// <summary>
        /// Shared by every pool in PoolHeat and cleared before each use, so one pool's colour is
        /// never carried over to the next renderer.
        /// </summary>
        static MaterialPropertyBlock poolMpb;

        // ---------- What bleeds -----------------------------------------------------------------------------

        internal static int BloodOf(UnitRef t)
        {
            // The checks run in order, so a unit with phoenix set bleeds fire even if hydra or
            // mothra is also set. A null unit bleeds red.
            if (t == null) return BloodRed;
            if (t.phoenix != null) return BloodFire;
            if (t.hydra != null || t.gigan != null) return BloodBlue;
            if (t.mothra != null) return BloodGold;
            if (t.bio != null) return BloodGold;
            return BloodRed;
        }

        // Red for anything without blood of its own; otherwise that creature's own colour,
        // at whatever depth red is there.
        internal static Color Hue(int kind, Color red)
        {
            // Red passes through unchanged. Any other kind takes its own head colour, scaled by
            // how deep the given red is.
            if (kind == BloodRed) return red;
            // The red channel is measured against 0.62. An input red of 0.7 gives depth 1, and 0.4
            // gives about 0.645.
            float depth = Mathf.Clamp01(red.r / 0.62f);
            Color head;
            switch (kind)
            {
                case BloodBlue: head = new Color(0.10f, 0.32f, 0.95f); break;
                case BloodGold: head = new Color(1.00f, 0.78f, 0.18f); break;
                // Fire never falls below 45% of its head colour. A depth of 0.645 becomes 0.45 +
                // 0.55 × 0.645 ≈ 0.80.
                default: head = new Color(1.00f, 0.52f, 0.08f); depth = 0.45f + 0.55f * depth; break;
            }
            // Multiplying a Color also scales its alpha, so the caller's alpha is put back
            // afterwards. Example: blue at depth 0.645 gives about (0.065, 0.21, 0.61) with the
            // original alpha.
            Color c = head * depth; c.a = red.a;
            return c;
        }

        /// <summary>
        /// Every blood kind emits one chunk droplet. Fire blood also emits a glowing particle at
        /// 1.6× the start size and 0.8× the life.
        /// </summary>
        static void Drop(int blood, Vector3 pos, Vector3 vel, Color c0, Color c1, float s0, float s1, float life, float grav, float drag, float floor)
        {
            Chunks.Emit(ChunkKind.Drop, pos, vel, c0, c1, s0, s1, life, grav, drag, floor);
            if (blood == BloodFire) Particles.Emit(true, pos, vel, new Color(1f, 0.8f, 0.4f), new Color(1f, 0.4f, 0.05f), s0 * 1.6f, s1, life * 0.8f, grav, drag, 0f, true);
        }

        // ---------- Entry points --------------------------------------------------------------------------

        internal static void Inflict(UnitRef t, UnitRef by, Vector3 at, Vector3 dir, float size = 1f, float seconds = Seconds)
        {
            // Only units that KaijuOps.Bleeds accepts get a draining wound. Any exception while
            // building it goes to Plugin.WarnOnce and is swallowed, so the caller's own flow
            // carries on.
            if (!KaijuOps.Bleeds(t)) return;

            Make();
            try { inst.Open(t, by, at, dir, size, seconds, true); }
            catch (Exception e) { Plugin.WarnOnce("bleed", "Bleeding: " + e); }
        }

        static void Make()
        {
            // Only the first call creates the object. DontDestroyOnLoad keeps it, and its wound
            // list, across scene loads.
            if (inst != null) return;
            GameObject go = new GameObject("TAE_Bleeding");
            UnityEngine.Object.DontDestroyOnLoad(go);
            inst = go.AddComponent<Bleeding>();
        }

        // A blow leaves a short, non-draining mark where the two bodies met.
        internal static void Mark(UnitRef t, UnitRef by, float size)
        {
            // A mark needs a target that can show wounds and a striker with a unit. It is laid at
            // the closest sampled points of the two bodies, lasts MarkSeconds and never drains.
            if (!Wounds(t) || by == null || by.unit == null) return;
            Make();
            try
            {
                Body tb = inst.BodyOf(t), bb = inst.BodyOf(by);
                Vector3 on, toward;
                // If either body has no sampled points, no mark is made.
                if (!Meeting(tb.pts, bb.pts, out on, out toward)) return;
                Vector3 axis = on - toward;                                     // he was knocked away along this
                // When the two closest points coincide, the direction from the striker's centre is
                // used instead.
                if (axis.sqrMagnitude < 0.0001f) axis = on - by.Center;
                // The cut runs across the knock-back axis and level with the ground. Crossing with
                // up gives zero for a vertical axis, so the next line falls back to right.
                Vector3 along = Vector3.Cross(axis.sqrMagnitude > 0.0001f ? axis.normalized : Vector3.forward, Vector3.up);
                if (along.sqrMagnitude < 0.0001f) along = Vector3.right;
                // The cut is turned a random amount, up to 50° either way, about the knock-back
                // axis, so repeated blows do not line up.
                along = Quaternion.AngleAxis(UnityEngine.Random.Range(-50f, 50f), axis.sqrMagnitude > 0.0001f ? axis.normalized : Vector3.up) * along.normalized;
                inst.Open(t, by, on, along, size, MarkSeconds, false);
            }
            catch (Exception e) { Plugin.WarnOnce("bleedmark", "Bleeding (blow): " + e.Message); }
        }

        internal static bool Wounds(UnitRef t)
        {
            // A unit with a mech set only shows wounds while that mech's Berserk flag is on.
            return t != null && t.unit != null && !t.Dead && (t.mech == null || t.mech.Berserk);
        }

        // Recent marks from blows that are not silk and do not drain.
        internal static int Marks(UnitRef t)
        {
            // A mark is still counted for 4 seconds after it closes. A mark made at time 10 with
            // MarkSeconds 3.5 closes at 13.5 and is counted until 17.5.
            if (inst == null || t == null) return 0;
            int n = 0; float now = Time.time;
            for (int w = 0; w < inst.wounds.Count; w++)
            {
                Wound m = inst.wounds[w];
                if (m.t == t && !m.coat && !m.drains && now < m.until + 4f) n++;
            }
            return n;
        }

        // The closest pair of points between two sampled bodies.
        static bool Meeting(Vector3[] a, Vector3[] b, out Vector3 pa, out Vector3 pb)
        {
            // Brute force over both point sets, each walked with a stride. The stride is the
            // length divided by 700, floored, and at least 1, so 1400 points are walked by 2 while
            // 1399 points are walked one by one.
            pb = pa = Vector3.zero;
            if (a == null || b == null || a.Length == 0 || b.Length == 0) return false;
            int pitchA = Mathf.Max(1, a.Length / 700), pitchB = Mathf.Max(1, b.Length / 700);
            float best = float.MaxValue;
            for (int x = 0; x < a.Length; x += pitchA) for (int y = 0; y < b.Length; y += pitchB)
            {
                Vector3 d = a[x] - b[y]; float dist = d.sqrMagnitude;
                if (dist < best) { best = dist; pa = a[x]; pb = b[y]; }
            }
            // False only when an array is missing or empty, or no distance compared below
            // MaxValue.
            return best < float.MaxValue;
        }

        // How many draining wounds are still open on something.
        internal static int Count(UnitRef t)
        {
            // Counts only open draining wounds. Tick uses this number to speed up the trickle, the
            // spurts and the drips when a unit carries several.
            if (inst == null || t == null) return 0;
            int n = 0; float now = Time.time;
            for (int w = 0; w < inst.wounds.Count; w++)
                if (inst.wounds[w].t == t && !inst.wounds[w].coat && inst.wounds[w].drains && now < inst.wounds[w].until)
                    n++;
            return n;
        }

        internal static void Stop(UnitRef t)
        {
            // Closes every non-coat wound on t now and throws away its unpaid damage. The closed
            // wounds still dry, fade and get removed by Update over the next seconds.
            if (inst == null || t == null) return;
            float now = Time.time;
            for (int w = 0; w < inst.wounds.Count; w++)
                if (inst.wounds[w].t == t && !inst.wounds[w].coat && inst.wounds[w].until > now)
                    inst.wounds[w].until = now;
            inst.owed.Remove(t);
        }

        // Silk laid over the body. It is not a wound: nothing bleeds under it.
        internal static object Coat(UnitRef t, Vector3 at, float radius, Color a, Color b, float seconds)
        {
            // Returns the Wound as an opaque handle, or null when nothing could be laid. Callers
            // can pass it to Uncoat to end it early.
            if (t == null || t.unit == null) return null;
            if (inst == null) { GameObject go = new GameObject("TAE_Bleeding"); UnityEngine.Object.DontDestroyOnLoad(go); inst = go.AddComponent<Bleeding>(); }
            try { return inst.LayCoat(t, at, radius, a, b, seconds); }
            catch (Exception e) { Plugin.WarnOnce("coat", "Silk: " + e.Message); return null; }
        }

        /// <summary>
        /// Single-point form of Anchors. It returns null for an invalid unit or on error, and a
        /// null function when the point found no triangle.
        /// </summary>
        internal static Func<Vector3> Anchor(UnitRef t, Vector3 near, float reach, float lift = 0f)
        {
            Func<Vector3>[] f = Anchors(t, near, reach, new Vector3[] { near }, lift);
            return f == null ? null : f[0];
        }

        internal static Func<Vector3>[] Anchors(UnitRef t, Vector3 centre, float reach, Vector3[] points, float lift = 0f)
        {
            // Each point is snapped to the closest of up to 1600 triangles near centre, and gets a
            // function that returns its current world position.
            if (t == null || t.unit == null || points == null) return null;
            if (inst == null) { GameObject go = new GameObject("TAE_Bleeding"); UnityEngine.Object.DontDestroyOnLoad(go); inst = go.AddComponent<Bleeding>(); }
            try
            {
                Body body = inst.BodyOf(t);
                var cands = Within(body, centre, reach, 1600);
                var fs = new Func<Vector3>[points.Length];
                // When no triangle lies within reach, every slot in the returned array stays null.
                if (cands.Count == 0) return fs;
                for (int i = 0; i < points.Length; i++)
                {
                    SP s; Vector3 at;
                    if (Snap(body, cands, points[i], out s, out at))
                        fs[i] = Track(body.surfs[s.s], s, at, lift);
                }
                return fs;
            }
            catch (Exception e) { Plugin.WarnOnce("anchor", "Silk anchor: " + e.Message); return null; }
        }

        /// <summary>
        /// Follows a point on a body as the body moves.
        /// </summary>
        static Func<Vector3> Track(Surf s, SP sp, Vector3 at, float lift)
        {
            // Returns a closure that recomputes the snapped point on every call, in one of three
            // ways. Skinned surfaces re-skin the three source vertices from the bones. Dynamic
            // surfaces read the live mesh, shared once per frame through Surf.live. Other surfaces
            // keep the point in the renderer's local space. Each way keeps the last good position
            // and returns it when the renderer is gone or the result can't be used.
            int i0 = s.tris[sp.tri], i1 = s.tris[sp.tri + 1], i2 = s.tris[sp.tri + 2];
            Vector3 last = at, bary = sp.b;
            SkinnedMeshRenderer sk = s.r as SkinnedMeshRenderer;
            if (s.skinned && sk != null)
            {
                Matrix4x4[] bind = s.mesh.bindposes;
                Transform[] bones = sk.bones;
                Vector3 v0 = s.src[i0], v1 = s.src[i1], v2 = s.src[i2];
                BoneWeight w0 = s.bw[i0], w1 = s.bw[i1], w2 = s.bw[i2];
                return () =>
                {
                    // lift pushes the point along the triangle's current face normal. A NaN result
                    // leaves last unchanged.
                    if (sk == null || bones == null) return last;
                    Vector3 q0 = Skin(bones, bind, w0, v0), q1 = Skin(bones, bind, w1, v1), q2 = Skin(bones, bind, w2, v2);
                    Vector3 p = q0 * bary.x + q1 * bary.y + q2 * bary.z;
                    if (lift != 0f)
                    {
                        Vector3 n = Vector3.Cross(q1 - q0, q2 - q0);
                        if (n.sqrMagnitude > 1e-10f) p += n.normalized * lift;
                    }
                    if (!float.IsNaN(p.x)) last = p;
                    return last;
                };
            }
            if (s.dynamic)
            {
                return () =>
                {
                    if (s.r == null) return last;
                    // The live vertices are read at most once per frame for each Surf, and the
                    // same list is shared with Fill.
                    if (s.liveFrame != Time.frameCount)
                    {
                        s.liveFrame = Time.frameCount; s.live.Clear();
                        MeshFilter mf = s.r.GetComponent<MeshFilter>();
                        if (mf != null && mf.sharedMesh != null && mf.sharedMesh.vertexCount == s.src.Length)
                            mf.sharedMesh.GetVertices(s.live);
                    }
                    // If the live mesh's vertex count no longer matches the source mesh, the
                    // triangle indices are not valid for it, so the last position is kept.
                    if (s.live.Count != s.src.Length) return last;
                    Matrix4x4 l2w = s.r.transform.localToWorldMatrix;
                    Vector3 n0 = l2w.MultiplyPoint3x4(s.live[i0]), n1 = l2w.MultiplyPoint3x4(s.live[i1]), n2 = l2w.MultiplyPoint3x4(s.live[i2]);
                    last = n0 * bary.x + n1 * bary.y + n2 * bary.z;
                    return last;
                };
            }
            Renderer r = s.r;
            // Static surfaces move with their renderer, so a local offset taken once is enough.
            Vector3 local = r.transform.InverseTransformPoint(at);
            return () =>
            {
                if (r != null) last = r.transform.TransformPoint(local);
                return last;
            };
        }

        /// <summary>
        /// Linear blend skinning of a single vertex. Each bone's current localToWorld times its
        /// bindpose moves the bind-pose vertex into world space, and the results are weighted.
        /// </summary>
        static Vector3 Skin(Transform[] bones, Matrix4x4[] bind, BoneWeight w, Vector3 v)
        {
            Vector3 o = Vector3.zero; float t = 0f;
            if (w.weight0 > 0f && w.boneIndex0 < bones.Length && bones[w.boneIndex0] != null) { o += (bones[w.boneIndex0].localToWorldMatrix * bind[w.boneIndex0]).MultiplyPoint3x4(v) * w.weight0; t += w.weight0; }
            if (w.weight1 > 0f && w.boneIndex1 < bones.Length && bones[w.boneIndex1] != null) { o += (bones[w.boneIndex1].localToWorldMatrix * bind[w.boneIndex1]).MultiplyPoint3x4(v) * w.weight1; t += w.weight1; }
            if (w.weight2 > 0f && w.boneIndex2 < bones.Length && bones[w.boneIndex2] != null) { o += (bones[w.boneIndex2].localToWorldMatrix * bind[w.boneIndex2]).MultiplyPoint3x4(v) * w.weight2; t += w.weight2; }
            if (w.weight3 > 0f && w.boneIndex3 < bones.Length && bones[w.boneIndex3] != null) { o += (bones[w.boneIndex3].localToWorldMatrix * bind[w.boneIndex3]).MultiplyPoint3x4(v) * w.weight3; t += w.weight3; }
            // Null or out-of-range bones are skipped, and the sum is divided by the weight
            // actually used. So with weights 0.6 and 0.4, if the second bone is missing, the
            // vertex follows the first bone fully. If no bone is usable, v comes back unchanged.
            return t > 1e-5f ? o / t : v;
        }

        internal static void Uncoat(object coat)
        {
            Wound w = coat as Wound;
            // Can only shorten a coat, never lengthen it. Coats get no grace period in Update, so
            // the coat is removed on the next frame. Any object that is not a Wound is ignored.
            if (w != null) w.until = Mathf.Min(w.until, Time.time);
        }

        // ---------- Silk ------------------------------------------------------------------------------------

        Wound LayCoat(UnitRef t, Vector3 at, float radius, Color ca, Color cb, float seconds)
        {
            // Giants use their kaiju scale. Other units use size × 0.12, kept between 0.12 and
            // 0.6: a size of 3 gives 0.36, and a size of 10 gives 0.6.
            float sc = t.Giant ? KaijuOps.ScaleOf(t) : Mathf.Clamp(Hydra.SizeOf(t) * 0.12f, 0.12f, 0.6f);
            Body body = BodyOf(t);
            // Takes the nearest 700 triangles within the radius. If there are none, nothing is
            // laid.
            List<SP> cands = Within(body, at, radius, 700);
            if (cands.Count == 0) return null;
            Wound w = new Wound { t = t, body = body, born = Time.time, until = Time.time + seconds, size = 1f, scale = sc, coat = true };
            // Without an anchor transform, Update would drop the wound at once, so nothing is
            // built.
            w.anchor = NearestPart(t, KaijuOps.VisualRoot(t), at);
            if (w.anchor == null) return null;
            // Two random thread directions; d2 is at right angles to d1. |sin(x × freq)| repeats
            // every π/freq = 0.55 × sc, so at sc 0.5 a thread crosses every 0.275 units along each
            // direction.
            Vector3 d1 = UnityEngine.Random.onUnitSphere;
            Vector3 d2 = Vector3.Cross(d1, UnityEngine.Random.onUnitSphere).normalized;
            float freq = Mathf.PI / (0.55f * sc);
            float thick = 0.34f;
            // Pieces are split until their longest edge is below 0.22 × sc, up to four levels
            // deep.
            float maxEdge = 0.22f * sc;
            // One Patch per source surface, because each patch mesh has to follow a single
            // renderer.
            var patches = new Dictionary<int, Patch>();
            for (int i = 0; i < cands.Count; i++)
            {
                SP k = cands[i];
                Patch p;
                if (!patches.TryGetValue(k.s, out p))
                {
                    p = new Patch { surf = body.surfs[k.s] };
                    patches[k.s] = p;
                }
                // Each patch is capped at about 3600 vertices. Once it is full, further triangles
                // on that surface are skipped.
                if (p.pts.Count <= 3600)
                    Strand(p, k, Vector3.right, Vector3.up, Vector3.forward, at, radius, d1, d2, freq, thick, maxEdge, sc, ca, cb, 0);
            }
            foreach (KeyValuePair<int, Patch> kv in patches)
            {
                Patch p = kv.Value;
                // Surfaces where no piece landed on a thread get no renderer. If no surface got
                // one, the coat is not added and null is returned.
                if (p.idx.Count == 0) continue;
                MakeRenderer(w, p, "TAE_Wound");
                w.patches.Add(p);
            }
            if (w.patches.Count == 0) return null;
            wounds.Add(w);
            return w;
        }

        // Splits a triangle down to small pieces and keeps those lying on two crossing sets of threads.
        void Strand(Patch p, SP k, Vector3 u0, Vector3 u1, Vector3 u2, Vector3 o, float radius, Vector3 d1, Vector3 d2, float freq, float thick, float maxEdge, float sc, Color ca, Color cb, int depth)
        {
            // Works in barycentric corners u0, u1, u2 of one source triangle, starting from the
            // whole triangle as (1,0,0), (0,1,0), (0,0,1). The vertices come from the posed
            // snapshot taken when the Body was built.
            if (p.pts.Count > 3600) return;
            Surf surf = p.surf;
            Vector3 t0 = surf.posed[surf.tris[k.tri]], t1 = surf.posed[surf.tris[k.tri + 1]], t2 = surf.posed[surf.tris[k.tri + 2]];
            Vector3 q0 = t0 * u0.x + t1 * u0.y + t2 * u0.z;
            Vector3 q1 = t0 * u1.x + t1 * u1.y + t2 * u1.z;
            Vector3 q2 = t0 * u2.x + t1 * u2.y + t2 * u2.z;
            Vector3 mid = (q0 + q1 + q2) / 3f;
            float edge = Mathf.Max((q1 - q0).magnitude, Mathf.Max((q2 - q1).magnitude, (q0 - q2).magnitude));
            // The piece is dropped when even its farthest part cannot reach the radius: its centre
            // is farther than radius plus its longest edge.
            if ((mid - o).magnitude > radius + edge) return;
            // Large pieces are split into four at their edge midpoints. Four levels give at most
            // 256 pieces per source triangle.
            if (edge > maxEdge && depth < 4)
            {
                Vector3 m01 = (u0 + u1) * 0.5f, m12 = (u1 + u2) * 0.5f, m20 = (u2 + u0) * 0.5f;
                Strand(p, k, u0, m01, m20, o, radius, d1, d2, freq, thick, maxEdge, sc, ca, cb, depth + 1);
                Strand(p, k, m01, u1, m12, o, radius, d1, d2, freq, thick, maxEdge, sc, ca, cb, depth + 1);
                Strand(p, k, m20, m12, u2, o, radius, d1, d2, freq, thick, maxEdge, sc, ca, cb, depth + 1);
                Strand(p, k, m01, m12, m20, o, radius, d1, d2, freq, thick, maxEdge, sc, ca, cb, depth + 1);
                return;
            }
            // r is the distance from the centre, scaled so the radius is 1. The thread width is
            // 0.51 at the centre and shrinks to 0.17 at the rim.
            float r = (mid - o).magnitude / Mathf.Max(0.001f, radius);
            if (r > 1f) return;
            float width = thick * (1.5f - r);
            float s1 = Mathf.Abs(Mathf.Sin(Vector3.Dot(mid, d1) * freq));
            float s2 = Mathf.Abs(Mathf.Sin(Vector3.Dot(mid, d2) * freq));
            // A piece is kept when it lies near a thread in either direction, or inside the solid
            // core where r is below 0.22. Example: at r 0.5 the width is 0.34, so a piece with s1
            // of 0.3 is kept.
            if (!(s1 < width || s2 < width || r < 0.22f)) return;
            int n = p.pts.Count;
            Vector3[] us = { u0, u1, u2 };
            // The colour runs from ca on a thread's centre line to cb at its edge. Color.Lerp
            // clamps, so core pieces that lie off every thread take cb.
            Color col = Color.Lerp(ca, cb, Mathf.Min(s1, s2) / Mathf.Max(0.01f, width));
            for (int v = 0; v < 3; v++)
            {
                // Every kept piece adds three vertices of its own, holding barycentric corners so
                // Fill can re-pose them. eps lifts the silk 0.05 × sc off the skin.
                p.pts.Add(new SP { s = k.s, tri = k.tri, b = us[v] });
                p.eps.Add(0.05f * sc);
                p.cols.Add(col);
            }
            p.idx.Add(n); p.idx.Add(n + 1); p.idx.Add(n + 2);
        }

        // ---------- Bodies ----------------------------------------------------------------------------------

        Body BodyOf(UnitRef t)
        {
            Body body;
            // A snapshot younger than 0.5 s is reused. An older one is rebuilt from the current
            // renderers and pose, while existing patches keep the Body they were built on.
            if (bodies.TryGetValue(t, out body) && Time.time - body.at < 0.5f) return body;
            body = new Body { at = Time.time };
            var pts = new List<Vector3>(8192);
            Transform vis = KaijuOps.VisualRoot(t);
            var rends = new List<Renderer>();
            // Renderers on inactive objects are excluded by the false argument.
            if (vis != null) rends.AddRange(vis.GetComponentsInChildren<Renderer>(false));
            else if (t.go != null) rends.AddRange(t.go.GetComponentsInChildren<Renderer>(false));
            for (int i = 0; i < rends.Count; i++)
            {
                Renderer r = rends[i];
                // Skips hidden renderers, line, particle and trail renderers, this component's own
                // wound and blood meshes, and renderers using the add, alpha or glow materials. So
                // wounds are never laid on effects or on other wounds.
                if (r == null || !r.enabled || r.forceRenderingOff || !r.gameObject.activeInHierarchy) continue;
                if (r is LineRenderer || r is ParticleSystemRenderer || r is TrailRenderer) continue;
                if (r.name.StartsWith("TAE_Wound") || r.name.StartsWith("TAE_Blood")) continue;
                Material mat = r.sharedMaterial;
                if (mat == Mats.Add || mat == Mats.Alpha || mat == Mats.Glow) continue;
                try
                {
                    SkinnedMeshRenderer sk = r as SkinnedMeshRenderer;
                    Mesh mesh;
                    Surf s = new Surf { r = r };
                    if (sk != null)
                    {
                        mesh = sk.sharedMesh;
                        if (mesh == null || !mesh.isReadable) continue;
                        // BakeMesh gives the current skinned pose in renderer space. It is moved
                        // into world space here, and the temporary mesh is destroyed straight
                        // away.
                        Mesh baked = new Mesh();
                        sk.BakeMesh(baked);
                        Vector3[] bv = baked.vertices;
                        UnityEngine.Object.Destroy(baked);
                        Matrix4x4 l2w = r.transform.localToWorldMatrix;
                        s.posed = new Vector3[bv.Length];
                        for (int v = 0; v < bv.Length; v++) s.posed[v] = l2w.MultiplyPoint3x4(bv[v]);
                        s.skinned = true;
                        s.bw = mesh.boneWeights;
                        // Bone weights must cover every vertex, because Blend and Track read them
                        // by vertex index.
                        if (s.bw == null || s.bw.Length != mesh.vertexCount) continue;
                    }
                    else
                    {
                        MeshFilter mf = r.GetComponent<MeshFilter>();
                        mesh = mf != null ? mf.sharedMesh : null;
                        if (mesh == null || !mesh.isReadable) continue;
                        Vector3[] lv = mesh.vertices;
                        Matrix4x4 l2w = r.transform.localToWorldMatrix;
                        s.posed = new Vector3[lv.Length];
                        for (int v = 0; v < lv.Length; v++) s.posed[v] = l2w.MultiplyPoint3x4(lv[v]);
                        // Hydra units have their mesh vertices re-read every frame (see Track and
                        // Fill) instead of relying on parenting alone.
                        s.dynamic = t.hydra != null;
                    }
                    s.mesh = mesh;
                    s.src = mesh.vertices;
                    s.tris = mesh.triangles;
                    // posed and src must have the same length, so that one triangle index
                    // addresses both.
                    if (s.src.Length != s.posed.Length || s.tris.Length < 3) continue;
                    int nt = s.tris.Length / 3;
                    s.cen = new Vector3[nt];
                    s.rad = new float[nt];
                    // Stores each triangle's centroid and the distance to its farthest corner.
                    // Within and Corridor use these as cheap bounding spheres.
                    for (int f = 0; f < nt; f++)
                    {
                        Vector3 a = s.posed[s.tris[f * 3]], b = s.posed[s.tris[f * 3 + 1]], c = s.posed[s.tris[f * 3 + 2]];
                        Vector3 mid = (a + b + c) * (1f / 3f);
                        s.cen[f] = mid;
                        s.rad[f] = Mathf.Sqrt(Mathf.Max((a - mid).sqrMagnitude, Mathf.Max((b - mid).sqrMagnitude, (c - mid).sqrMagnitude)));
                    }
                    body.surfs.Add(s);
                    // Sample points for Meeting and Trace. The stride is the vertex count divided
                    // by 5000, floored, so 12000 vertices give stride 2 and 6000 points.
                    int pitch = Mathf.Max(1, s.posed.Length / 5000);
                    for (int v = 0; v < s.posed.Length; v += pitch) pts.Add(s.posed[v]);
                }
                catch { }
            }
            body.pts = pts.ToArray();
            bodies[t] = body;
            return body;
        }

        /// <summary>
        /// Finds triangles whose bounding sphere comes within r of p; gap is negative when p is
        /// inside the sphere. When there are more than max hits, only the max smallest gaps are
        /// kept, by sorting an index list.
        /// </summary>
        static List<SP> Within(Body b, Vector3 p, float r, int max)
        {
            var hits = new List<SP>();
            var dist = new List<float>();
            for (int f = 0; f < b.surfs.Count; f++)
            {
                Surf g = b.surfs[f];
                for (int h = 0; h < g.cen.Length; h++)
                {
                    float gap = (g.cen[h] - p).magnitude - g.rad[h];
                    if (gap < r)
                    {
                        hits.Add(new SP { s = f, tri = h * 3 });
                        dist.Add(gap);
                    }
                }
            }
            if (hits.Count <= max) return hits;
            var order = new List<int>(hits.Count);
            for (int i = 0; i < hits.Count; i++) order.Add(i);
            order.Sort((x, y) => dist[x].CompareTo(dist[y]));
            var near = new List<SP>(max);
            for (int i = 0; i < max; i++) near.Add(hits[order[i]]);
            return near;
        }

        /// <summary>
        /// Finds triangles whose bounding sphere comes within r of any path point. The path's box,
        /// grown by reach, rejects most triangles cheaply. Unlike Within, it stops at max in
        /// surface order rather than keeping the nearest. The path must hold at least one point.
        /// </summary>
        static List<SP> Corridor(Body b, List<Vector3> path, float r, int max)
        {
            var hits = new List<SP>();
            Vector3 lo = path[0], hi = path[0];
            for (int e = 1; e < path.Count; e++)
            {
                lo = Vector3.Min(lo, path[e]);
                hi = Vector3.Max(hi, path[e]);
            }
            for (int f = 0; f < b.surfs.Count && hits.Count < max; f++)
            {
                Surf g = b.surfs[f];
                for (int h = 0; h < g.cen.Length && hits.Count < max; h++)
                {
                    Vector3 c = g.cen[h];
                    float reach = r + g.rad[h];
                    if (c.x < lo.x - reach || c.y < lo.y - reach || c.z < lo.z - reach ||
                        c.x > hi.x + reach || c.y > hi.y + reach || c.z > hi.z + reach) continue;
                    for (int k = 0; k < path.Count; k++)
                    {
                        if ((c - path[k]).sqrMagnitude < reach * reach)
                        {
                            hits.Add(new SP { s = f, tri = h * 3 });
                            break;
                        }
                    }
                }
            }
            return hits;
        }

        /// <summary>
        /// Evaluates a barycentric point on the snapshot pose, not on the current pose.
        /// </summary>
        static Vector3 PosedAt(Body b, SP p)
        {
            Surf s = b.surfs[p.s];
            return s.posed[s.tris[p.tri]] * p.b.x + s.posed[s.tris[p.tri + 1]] * p.b.y + s.posed[s.tris[p.tri + 2]] * p.b.z;
        }

        /// <summary>
        /// Finds the exact closest point over all candidates. It returns false only when cands is
        /// empty, and at then stays equal to p.
        /// </summary>
        static bool Snap(Body b, List<SP> cands, Vector3 p, out SP best, out Vector3 at)
        {
            best = default(SP);
            at = p;
            float bestD = float.MaxValue;
            for (int i = 0; i < cands.Count; i++)
            {
                SP k = cands[i];
                Surf s = b.surfs[k.s];
                Vector3 a = s.posed[s.tris[k.tri]], v1 = s.posed[s.tris[k.tri + 1]], v2 = s.posed[s.tris[k.tri + 2]];
                Vector3 bary;
                Vector3 q = Closest(p, a, v1, v2, out bary);
                float d = (q - p).sqrMagnitude;
                if (d < bestD)
                {
                    bestD = d;
                    best = new SP { s = k.s, tri = k.tri, b = bary };
                    at = q;
                }
            }
            return bestD < float.MaxValue;
        }

        // Closest point on a triangle, with its barycentric weights.
        static Vector3 Closest(Vector3 p, Vector3 a, Vector3 b, Vector3 c, out Vector3 bary)
        {
            // Tests p against the regions of vertex a, vertex b, edge ab, vertex c, edge ac and
            // edge bc, and falls through to the interior. The weights always sum to 1 and rebuild
            // the returned point. A p straight above the centroid reaches the interior case with
            // weights of about one third each.
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) { bary = new Vector3(1f, 0f, 0f); return a; }
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) { bary = new Vector3(0f, 1f, 0f); return b; }
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f)
            {
                float v = d1 / (d1 - d3);
                bary = new Vector3(1f - v, v, 0f);
                return a + ab * v;
            }
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) { bary = new Vector3(0f, 0f, 1f); return c; }
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f)
            {
                float w = d2 / (d2 - d6);
                bary = new Vector3(1f - w, 0f, w);
                return a + ac * w;
            }
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f)
            {
                float w = (d4 - d3) / (d4 - d3 + (d5 - d6));
                bary = new Vector3(0f, 1f - w, w);
                return b + (c - b) * w;
            }
            float denom = 1f / (va + vb + vc);
            float vv = vb * denom, ww = vc * denom;
            bary = new Vector3(1f - vv - ww, vv, ww);
            return a + ab * vv + ac * ww;
        }

        // ---------- Wounds ----------------------------------------------------------------------------------

        void Open(UnitRef t, UnitRef by, Vector3 at, Vector3 dir, float size, float seconds, bool drains)
        {
            // Giants use KaijuOps.ScaleOf; other units use size × 0.12, kept between 0.12 and 0.6.
            // Giants measure the outward direction from Behemoth.Aim instead of the unit's centre.
            float sc = t.Giant ? KaijuOps.ScaleOf(t) : Mathf.Clamp(Hydra.SizeOf(t) * 0.12f, 0.12f, 0.6f);
            Body body = BodyOf(t);
            Vector3 centre = t.Giant ? Behemoth.Aim(t) : t.Center;
            Wound w = new Wound { t = t, by = by, body = body, born = Time.time, until = Time.time + seconds, size = size, scale = sc, drains = drains, blood = BloodOf(t) };
            // Only the 256 nearest triangles within 3 × sc of the hit are searched.
            List<SP> cands = Within(body, at, 3f * sc, 256);
            SP hit = default(SP);
            Vector3 on = at;
            // The default normal points outward from the centre to the hit. If the two coincide,
            // it points back against the blow.
            Vector3 n = (at - centre).sqrMagnitude > 0.0001f ? (at - centre).normalized : -dir.normalized;
            bool snapped = cands.Count > 0 && Snap(body, cands, at, out hit, out on);
            // On units with gigan set, a wound needs a snapped surface whose material passes
            // GiganFlesh. Otherwise there are no drops, no decal and no damage. The check on
            // snapped comes first, so hit is never read unset.
            if (t.gigan != null && (!snapped || !GiganFlesh(ModelSkin.MaterialOf(body.surfs[hit.s].mesh)))) return;
            if (snapped)
            {
                Surf s = body.surfs[hit.s];
                n = Vector3.Cross(s.posed[s.tris[hit.tri + 1]] - s.posed[s.tris[hit.tri]], s.posed[s.tris[hit.tri + 2]] - s.posed[s.tris[hit.tri]]);
                n = n.sqrMagnitude > 1e-8f ? n.normalized : (on - centre).normalized;
                // The face normal is flipped only when it points both inward and along the blow.
                // One that agrees with either the outward direction or the reversed blow is kept.
                if (Vector3.Dot(n, on - centre) < 0f && Vector3.Dot(n, -dir) < 0f) n = -n;
            }
            w.anchor = NearestPart(t, KaijuOps.VisualRoot(t), on);
            if (w.anchor == null) return;
            // The hit point and normal are stored in the anchor's local space, so spurts follow
            // the body. endLocal starts at the hit, and LayRun moves it to the end of the trickle.
            w.lp = w.anchor.InverseTransformPoint(on);
            w.ln = w.anchor.InverseTransformDirection(n);
            w.endLocal = w.anchor.InverseTransformPoint(on);
            if (snapped)
            {
                // The cut and the trickle are each guarded on their own, so a failed trickle still
                // leaves the cut.
                try { CutDecal(w, on, n, dir, sc, size); }
                catch (Exception e) { Plugin.WarnOnce("bleeddecal", "Bleeding (wound): " + e.Message); }
                try { LayRun(w, on, sc, centre); }
                catch (Exception e) { Plugin.WarnOnce("bleedrun", "Bleeding (trickle): " + e.Message); }
            }
            float floor = Fx3D.Floor(on);
            Vector3 spurt = n * 5f + Vector3.up * 2f;
            // Makes 1 + round(size) drops: 2 for size 1 and 3 for size 1.8. RoundToInt rounds
            // halves to even, so size 0.5 gives 1 drop.
            for (int i = 0; i < 1 + Mathf.RoundToInt(size); i++)
                Drop(w.blood, on, spurt * sc + UnityEngine.Random.insideUnitSphere * 2f * sc, Hue(w.blood, new Color(0.7f, 0.05f, 0.08f)), Hue(w.blood, new Color(0.4f, 0.02f, 0.04f)),
                    0.16f * sc * Mathf.Min(1.5f, size), 0.05f * sc, 0.9f, 20f, 0.4f, floor);
            if (w.blood == BloodFire)
                Particles.Emit(true, on, n * 3f + Vector3.up * 2f, LavaCore, LavaHot, 0.12f * sc, 0.02f, 0.5f, -1f, 0.5f, 0f, true);
            // The wound is added even without a decal, so it still drains and spurts.
            wounds.Add(w);
        }

        static bool GiganFlesh(int material)
        {
            // True only for material values 100 and 107.
            return material == 100 || material == 107;
        }

        void CutDecal(Wound w, Vector3 o, Vector3 n, Vector3 dir, float sc, float size)
        {
            Body body = w.body;
            // along is the blow direction flattened onto the surface, and perp runs across it. The
            // two fallbacks cover a blow that lies along the normal.
            Vector3 along = Vector3.ProjectOnPlane(dir.sqrMagnitude > 0.0001f ? dir : Vector3.right, n);
            if (along.sqrMagnitude < 0.0001f) along = Vector3.Cross(n, Vector3.up);
            if (along.sqrMagnitude < 0.0001f) along = Vector3.Cross(n, Vector3.forward);
            along.Normalize();
            Vector3 perp = Vector3.Cross(n, along);
            // A and B are the cut's half-length and half-width. At sc 1 and size 1 they are 1.1
            // and 0.24, and size is kept between 0.4 and 1.8. Triangles are gathered within 1.35 A
            // and split until their edges fall below 0.9 B.
            float A = 1.1f * sc * Mathf.Clamp(size, 0.4f, 1.8f);
            float B = 0.24f * sc * Mathf.Clamp(size, 0.4f, 1.8f);
            float reach = A * 1.35f;
            float maxEdge = B * 0.9f;
            // A random seed per wound gives each rim its own ragged outline.
            float seed = UnityEngine.Random.value * 10f;
            List<SP> cands = Within(w.body, o, reach, 400);
            var patches = new Dictionary<int, Patch>();
            for (int i = 0; i < cands.Count; i++)
            {
                SP k = cands[i];
                Surf s = body.surfs[k.s];
                Vector3 a = s.posed[s.tris[k.tri]], b = s.posed[s.tris[k.tri + 1]], c = s.posed[s.tris[k.tri + 2]];
                Vector3 mid = (a + b + c) / 3f;
                Vector3 bary;
                // Triangles are skipped when their closest point is beyond reach, when they are
                // degenerate, or when their normal makes a cosine under 0.25 in size with n. They
                // are also skipped when their centre lies more than 0.8 A off the wound's plane.
                // This keeps the cut to a thin slab around the hit.
                if ((Closest(o, a, b, c, out bary) - o).sqrMagnitude > reach * reach) continue;
                Vector3 fn = Vector3.Cross(b - a, c - a);
                if (fn.sqrMagnitude < 1e-10f) continue;
                fn.Normalize();
                if (Mathf.Abs(Vector3.Dot(fn, n)) < 0.25f || Mathf.Abs(Vector3.Dot(mid - o, n)) > A * 0.8f) continue;
                Patch p;
                if (!patches.TryGetValue(k.s, out p))
                {
                    p = new Patch { surf = s, blood = w.blood };
                    patches[k.s] = p;
                }
                // Once the current surface's patch passes 2400 vertices, the whole loop stops,
                // even for other surfaces.
                if (p.pts.Count > 2400) break;
                Split(p, k, body, Vector3.right, Vector3.up, Vector3.forward, o, along, perp, n, A, B, maxEdge, sc, seed, 0);
            }
            foreach (KeyValuePair<int, Patch> kv in patches)
            {
                Patch p = kv.Value;
                if (p.idx.Count == 0) continue;
                MakeRenderer(w, p, "TAE_Wound");
                w.patches.Add(p);
            }
        }

        /// <summary>
        /// Splits pieces the same way Strand does, but tests them in the cut's frame. Pieces lying
        /// wholly beyond 1.75 A along the cut or 4 B across it are dropped before any split.
        /// </summary>
        void Split(Patch p, SP k, Body b, Vector3 u0, Vector3 u1, Vector3 u2, Vector3 o, Vector3 along, Vector3 perp, Vector3 n, float A, float B, float maxEdge, float sc, float seed, int depth)
        {
            Surf s = p.surf;
            Vector3 t0 = s.posed[s.tris[k.tri]], t1 = s.posed[s.tris[k.tri + 1]], t2 = s.posed[s.tris[k.tri + 2]];
            Vector3 q0 = t0 * u0.x + t1 * u0.y + t2 * u0.z;
            Vector3 q1 = t0 * u1.x + t1 * u1.y + t2 * u1.z;
            Vector3 q2 = t0 * u2.x + t1 * u2.y + t2 * u2.z;
            float spill = 1.75f;
            Vector3 l0 = Local(q0, o, along, perp), l1 = Local(q1, o, along, perp), l2 = Local(q2, o, along, perp);
            if ((l0.x > A * spill && l1.x > A * spill && l2.x > A * spill) || (l0.x < -A * spill && l1.x < -A * spill && l2.x < -A * spill)) return;
            if ((l0.y > B * 4f && l1.y > B * 4f && l2.y > B * 4f) || (l0.y < -B * 4f && l1.y < -B * 4f && l2.y < -B * 4f)) return;
            float e0 = (q1 - q0).magnitude, e1 = (q2 - q1).magnitude, e2 = (q0 - q2).magnitude;
            if (p.pts.Count > 2400) return;
            float edge = Mathf.Max(e0, Mathf.Max(e1, e2));
            if (edge > maxEdge && depth < 4)
            {
                Vector3 m01 = (u0 + u1) * 0.5f, m12 = (u1 + u2) * 0.5f, m20 = (u2 + u0) * 0.5f;
                Split(p, k, b, u0, m01, m20, o, along, perp, n, A, B, maxEdge, sc, seed, depth + 1);
                Split(p, k, b, m01, u1, m12, o, along, perp, n, A, B, maxEdge, sc, seed, depth + 1);
                Split(p, k, b, m20, m12, u2, o, along, perp, n, A, B, maxEdge, sc, seed, depth + 1);
                Split(p, k, b, m01, m12, m20, o, along, perp, n, A, B, maxEdge, sc, seed, depth + 1);
                return;
            }
            // A piece is kept when its centre lies in the cut or its rim. A piece left large only
            // by the depth limit must also have all three corners inside.
            if (Shape((l0 + l1 + l2) / 3f, A, B, seed) > 1f) return;
            if (edge > maxEdge * 2f && (Shape(l0, A, B, seed) > 1f || Shape(l1, A, B, seed) > 1f || Shape(l2, A, B, seed) > 1f)) return;
            int first = p.pts.Count;
            Vector3[] us = { u0, u1, u2 };
            Vector3[] ls = { l0, l1, l2 };
            for (int v = 0; v < 3; v++)
            {
                p.pts.Add(new SP { s = k.s, tri = k.tri, b = us[v] });
                p.eps.Add(0.02f * sc);
                // Each corner is coloured from its own Shape value and then passed through Hue, so
                // colours blend smoothly across a piece.
                p.cols.Add(Hue(p.blood, WoundColour(Shape(ls[v], A, B, seed), ls[v], A, seed)));
            }
            p.idx.Add(first); p.idx.Add(first + 1); p.idx.Add(first + 2);
        }

        static Vector3 Local(Vector3 q, Vector3 o, Vector3 along, Vector3 perp)
        {
            Vector3 d = q - o;
            // Coordinates along and across the cut; z is always 0.
            return new Vector3(Vector3.Dot(d, along), Vector3.Dot(d, perp), 0f);
        }

        // Below 1 inside the cut, rising through a ragged rim beyond it.
        static float Shape(Vector3 l, float A, float B, float seed)
        {
            // x and y are measured in half-lengths and half-widths. The taper narrows the cut
            // toward its ends, never below 0.12: at x 0.5 the width is 0.75 of full.
            float x = l.x / A;
            float y = l.y / B;
            float taper = Mathf.Max(0.12f, 1f - x * x);
            float inner = Mathf.Sqrt(x * x + y * y / (taper * taper));
            // Inside the tapered ellipse the result runs from 0 to 0.5. Example: (0, 0.5 B) gives
            // 0.25.
            if (inner < 1f) return 0.5f * inner;
            float rag = 1f + 0.22f * Mathf.Sin(x * 9f + seed) + 0.14f * Mathf.Sin(y * 5f + seed * 2.3f);
            // Outside it, a wider ellipse, √1.7 longer and √4.5 wider, made ragged by the seeded
            // sines, gives 0.5 + 0.5 × outer. The result passes 1 where the rim ends.
            float outer = Mathf.Sqrt(x * x / 1.7f + y * y / 4.5f) / rag;
            return 0.5f + 0.5f * outer;
        }

        static Color WoundColour(float e, Vector3 l, float A, float seed)
        {
            Color deep = new Color(0.08f, 0.004f, 0.01f);
            Color flesh = new Color(0.42f, 0.03f, 0.05f);
            Color rim = new Color(0.55f, 0.1f, 0.11f);
            Color bruise = new Color(0.26f, 0.02f, 0.03f);
            // Bands by Shape value: dark core below 0.18, then to flesh by 0.32, to the rim colour
            // by 0.45, to bruise by 0.55, then darkening to 85% bruise at 1.
            if (e < 0.18f) return deep;
            if (e < 0.32f) return Color.Lerp(deep, flesh, (e - 0.18f) / 0.14f);
            if (e < 0.45f) return Color.Lerp(flesh, rim, (e - 0.32f) / 0.13f);
            if (e < 0.55f) return Color.Lerp(rim, bruise, (e - 0.45f) / 0.1f);
            return Color.Lerp(bruise, bruise * 0.85f, (e - 0.55f) / 0.45f);
        }

        // A trickle running down the body from the wound.
        void LayRun(Wound w, Vector3 o, float sc, Vector3 centre)
        {
            // Trace gives a coarse downhill path, and Corridor gathers up to 900 triangles within
            // sc of it. The path is then resampled every 0.14 × sc, with each sample snapped onto
            // the surface.
            Body body = w.body;
            List<Vector3> path = Trace(body.pts, o, sc, centre);
            if (path.Count < 2) return;
            List<SP> cands = Corridor(body, path, 1f * sc, 900);
            if (cands.Count == 0) return;
            var line = new List<Vector3>();
            var on = new List<SP>();
            float step = 0.14f * sc;
            Vector3 last = o;
            line.Add(o);
            SP first; Vector3 firstAt;
            // The line always starts at the wound itself, snapped onto the surface.
            if (!Snap(body, cands, o, out first, out firstAt)) return;
            on.Add(first);
            for (int i = 1; i < path.Count && line.Count < 50; i++)
            {
                Vector3 to = path[i];
                // Sub-steps needed to cover one path segment. A step of 0.4 × sc needs ceil(0.4 /
                // 0.14) = 3.
                int n = Mathf.Max(1, Mathf.CeilToInt((to - last).magnitude / step));
                Vector3 from = last;
                for (int j = 1; j <= n && line.Count < 50; j++)
                {
                    Vector3 q = Vector3.Lerp(from, to, (float)j / n);
                    SP sp; Vector3 snapped;
                    if (!Snap(body, cands, q, out sp, out snapped)) break;
                    // The line stops at 50 samples, or where a sample would snap more than 0.8 ×
                    // sc away, which means the path has left the gathered surface.
                    if ((snapped - q).magnitude > 0.8f * sc) break;
                    line.Add(snapped);
                    on.Add(sp);
                    last = snapped;
                }
            }
            if (line.Count < 2) return;
            // Half-width of the ribbon: 0.1 at sc 1 and size 1. wid narrows it from 1 to 0.55
            // along the line, with Perlin noise between 0.85 and 1.15.
            float half = (0.07f + 0.03f * w.size) * sc;
            Patch run = null;
            for (int v = 0; v < line.Count; v++)
            {
                Vector3 fwd = v < line.Count - 1 ? line[v + 1] - line[v] : line[v] - line[v - 1];
                Surf s = body.surfs[on[v].s];
                Vector3 a = s.posed[s.tris[on[v].tri]], b = s.posed[s.tris[on[v].tri + 1]], c = s.posed[s.tris[on[v].tri + 2]];
                Vector3 nrm = Vector3.Cross(b - a, c - a).normalized;
                Vector3 side = Vector3.Cross(fwd, nrm);
                side = side.sqrMagnitude > 1e-8f ? side.normalized : Vector3.Cross(Vector3.up, nrm).normalized;
                float wid = Mathf.Lerp(1f, 0.55f, (float)v / line.Count) * (0.85f + 0.3f * Mathf.PerlinNoise(v * 0.3f, w.born));
                SP left, right; Vector3 la, ra;
                // The two sides are snapped separately. A sample whose side can't be snapped is
                // skipped.
                if (!Snap(body, cands, line[v] + side * (half * wid), out left, out la) || !Snap(body, cands, line[v] - side * (half * wid), out right, out ra)) continue;
                // A ribbon patch belongs to one surface. When either side lands on a different
                // surface, this sample is skipped and the ribbon breaks. When only the centre's
                // surface changes, a new patch starts here.
                if (run == null || run.surf != s || left.s != on[v].s || right.s != on[v].s)
                {
                    if (left.s != on[v].s || right.s != on[v].s) { run = null; continue; }
                    run = new Patch { surf = s };
                    w.runs.Add(run);
                }
                int bb = run.pts.Count;
                run.pts.Add(left);
                run.pts.Add(right);
                run.eps.Add(0.03f * sc);
                run.eps.Add(0.03f * sc);
                Color col = Hue(w.blood, Color.Lerp(new Color(0.6f, 0.03f, 0.06f), new Color(0.45f, 0.02f, 0.04f), (float)v / line.Count));
                run.cols.Add(col);
                run.cols.Add(col);
                // along records each pair's sample index. Quads only join pairs from consecutive
                // samples, so a skipped sample leaves a gap.
                run.along.Add(v);
                run.along.Add(v);
                if (bb >= 2 && run.along[bb - 1] == v - 1)
                {
                    // Two triangles join the previous left and right, bb−2 and bb−1, to the new
                    // left and right, bb and bb+1.
                    run.idx.Add(bb - 2); run.idx.Add(bb - 1); run.idx.Add(bb + 1);
                    run.idx.Add(bb - 2); run.idx.Add(bb + 1); run.idx.Add(bb);
                }
            }
            // Fill reveals the ribbon up to flow samples, and flow is capped at this count.
            w.runLen = line.Count;
            // Walks backwards so RemoveAt does not shift ribbons not yet visited. Empty ribbons
            // get no renderer.
            for (int i = w.runs.Count - 1; i >= 0; i--)
            {
                if (w.runs[i].idx.Count == 0) w.runs.RemoveAt(i);
                else MakeRenderer(w, w.runs[i], "TAE_BloodRun");
            }
            // Drips fall from the last sample of the line.
            w.endLocal = w.anchor.InverseTransformPoint(line[line.Count - 1]);
        }

        void MakeRenderer(Wound w, Patch p, string name)
        {
            // Fill runs once here with first set, so the mesh has vertices before its colours and
            // triangles are set.
            Surf s = p.surf;
            GameObject go = new GameObject(name);
            p.mesh = new Mesh();
            p.mesh.MarkDynamic();
            p.buf = new Vector3[p.pts.Count];
            Fill(w, p, true);
            p.mesh.SetColors(p.cols);
            p.mesh.SetTriangles(p.idx, 0);
            // Skinned surfaces get a sibling SkinnedMeshRenderer with the same local transform,
            // bones, bindposes and per-vertex weights blended from the triangle's corners. The
            // vertices are in source mesh space, so animation moves the patch.
            if (s.skinned)
            {
                SkinnedMeshRenderer src = (SkinnedMeshRenderer)s.r;
                go.transform.SetParent(src.transform.parent, false);
                go.transform.localPosition = src.transform.localPosition;
                go.transform.localRotation = src.transform.localRotation;
                go.transform.localScale = src.transform.localScale;
                BoneWeight[] bw = new BoneWeight[p.pts.Count];
                for (int i = 0; i < p.pts.Count; i++) bw[i] = Blend(s, p.pts[i]);
                p.mesh.boneWeights = bw;
                p.mesh.bindposes = s.mesh.bindposes;
                SkinnedMeshRenderer sk = go.AddComponent<SkinnedMeshRenderer>();
                sk.bones = src.bones;
                sk.rootBone = src.rootBone;
                sk.sharedMesh = p.mesh;
                sk.updateWhenOffscreen = true;
                sk.quality = src.quality;
                p.rend = sk;
            }
            else
            {
                // Static surfaces get a child of their renderer, and the vertices are in that
                // renderer's space. Dynamic (hydra) patches stay unparented, because Fill writes
                // world positions for them every frame.
                if (!s.dynamic) go.transform.SetParent(s.r.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = p.mesh;
                p.rend = go.AddComponent<MeshRenderer>();
            }
            p.rend.sharedMaterial = Mats.Solid2;
            p.rend.shadowCastingMode = ShadowCastingMode.Off;
            p.rend.receiveShadows = false;
            if (w.blood == BloodFire) p.glow = GlowTwin(p, go);
            p.mesh.RecalculateBounds();
            // Bounds are computed once here. For non-skinned patches they are padded by 20 units
            // in each axis.
            if (!s.skinned) p.mesh.bounds = new Bounds(p.mesh.bounds.center, p.mesh.bounds.size + Vector3.one * 20f);
        }

        /// <summary>
        /// A second renderer that shares the same mesh with the add material, parented under the
        /// patch object. Colour changes from Lava show on both.
        /// </summary>
        static Renderer GlowTwin(Patch p, GameObject over)
        {
            GameObject go = new GameObject("TAE_LavaGlow");
            go.transform.SetParent(over.transform, false);
            Renderer r;
            SkinnedMeshRenderer src = p.rend as SkinnedMeshRenderer;
            if (src != null)
            {
                SkinnedMeshRenderer sk = go.AddComponent<SkinnedMeshRenderer>();
                sk.bones = src.bones;
                sk.rootBone = src.rootBone;
                sk.sharedMesh = p.mesh;
                sk.updateWhenOffscreen = true;
                r = sk;
            }
            else
            {
                go.AddComponent<MeshFilter>().sharedMesh = p.mesh;
                r = go.AddComponent<MeshRenderer>();
            }
            r.sharedMaterial = Mats.Add;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            return r;
        }

        /// <summary>
        /// Recolours every vertex from scratch on each call, and never writes to p.cols. Crust
        /// comes from drifting Perlin noise and thickens as heat falls; pulse runs between 0.6 and
        /// 1.0.
        /// </summary>
        static void Lava(Patch p, float heat, float now)
        {
            if (p.mesh == null || p.cols.Count == 0) return;
            var cols = new List<Color>(p.cols.Count);
            for (int i = 0; i < p.cols.Count; i++)
            {
                // Noise below 0.38 gives no crust, and above about 0.67 gives full crust. Full
                // heat scales the crust down to 35%.
                float crust = Mathf.Clamp01((Mathf.PerlinNoise(i * 0.37f + now * 0.21f, i * 0.13f - now * 0.17f) - 0.38f) * 3.5f) * (0.35f + 0.65f * (1f - heat));
                float pulse = 0.8f + 0.2f * Mathf.Sin(now * 4f + i * 0.9f);
                float glow = Mathf.Clamp01(heat * pulse * (1f - crust));
                // glow moves the colour from crust to hot to core. At heat 1 with no crust and a
                // pulse of 1, the vertex is LavaCore.
                Color c = Color.Lerp(LavaCrust, Color.Lerp(LavaHot, LavaCore, glow * glow), glow);
                // The vertex keeps at least 15% of its alpha even when fully crusted.
                c.a = p.cols[i].a * Mathf.Max(0.15f, glow);
                cols.Add(c);
            }
            p.mesh.SetColors(cols);
        }

        /// <summary>
        /// Sums each corner's four bone weights, scaled by that corner's barycentric weight, per
        /// bone. It keeps the four largest and rescales them to sum to 1. Example: b = (0.5, 0.5,
        /// 0), corner 0 fully on bone 2, corner 1 split evenly between bones 2 and 5 gives bone 2
        /// at 0.75 and bone 5 at 0.25.
        /// </summary>
        static BoneWeight Blend(Surf s, SP p)
        {
            var acc = new Dictionary<int, float>(8);
            for (int e = 0; e < 3; e++)
            {
                float f = e == 0 ? p.b.x : e == 1 ? p.b.y : p.b.z;
                if (f <= 0f) continue;
                BoneWeight g = s.bw[s.tris[p.tri + e]];
                Add(acc, g.boneIndex0, g.weight0 * f);
                Add(acc, g.boneIndex1, g.weight1 * f);
                Add(acc, g.boneIndex2, g.weight2 * f);
                Add(acc, g.boneIndex3, g.weight3 * f);
            }
            var sorted = new List<KeyValuePair<int, float>>(acc);
            sorted.Sort((x, y) => y.Value.CompareTo(x.Value));
            float total = 0f;
            for (int i = 0; i < sorted.Count && i < 4; i++) total += sorted[i].Value;
            // Guards against dividing by zero when no weight came through.
            if (total <= 0f) total = 1f;
            BoneWeight o = default(BoneWeight);
            if (sorted.Count > 0) { o.boneIndex0 = sorted[0].Key; o.weight0 = sorted[0].Value / total; }
            if (sorted.Count > 1) { o.boneIndex1 = sorted[1].Key; o.weight1 = sorted[1].Value / total; }
            if (sorted.Count > 2) { o.boneIndex2 = sorted[2].Key; o.weight2 = sorted[2].Value / total; }
            if (sorted.Count > 3) { o.boneIndex3 = sorted[3].Key; o.weight3 = sorted[3].Value / total; }
            return o;
        }

        static void Add(Dictionary<int, float> acc, int i, float w)
        {
            // Zero and negative weights are ignored, so unused slots of a BoneWeight never add a
            // bone.
            if (w <= 0f) return;
            float had;
            acc.TryGetValue(i, out had);
            acc[i] = had + w;
        }

        /// <summary>
        /// Writes every patch vertex into buf and onto the mesh. Dynamic surfaces use world
        /// positions from the live mesh, pushed out by eps along the current face normal. Other
        /// surfaces use source mesh space, matching how MakeRenderer parents or skins the patch.
        /// </summary>
        void Fill(Wound w, Patch p, bool first)
        {
            Surf s = p.surf;
            Vector3[] src = s.src;
            if (s.dynamic)
            {
                if (s.liveFrame != Time.frameCount)
                {
                    s.liveFrame = Time.frameCount;
                    s.live.Clear();
                    MeshFilter mf = s.r != null ? s.r.GetComponent<MeshFilter>() : null;
                    if (mf != null && mf.sharedMesh != null && mf.sharedMesh.vertexCount == s.src.Length)
                        mf.sharedMesh.GetVertices(s.live);
                }
                // If the live mesh can't be read, the first call falls back to the snapshot pose
                // without eps. Later calls keep the previous positions.
                if (s.live.Count == s.src.Length)
                {
                    Matrix4x4 l2w = s.r.transform.localToWorldMatrix;
                    for (int i = 0; i < p.pts.Count; i++)
                    {
                        SP k = p.pts[i];
                        Vector3 a = l2w.MultiplyPoint3x4(s.live[s.tris[k.tri]]);
                        Vector3 b = l2w.MultiplyPoint3x4(s.live[s.tris[k.tri + 1]]);
                        Vector3 c = l2w.MultiplyPoint3x4(s.live[s.tris[k.tri + 2]]);
                        Vector3 n = Vector3.Cross(b - a, c - a);
                        n = n.sqrMagnitude > 1e-10f ? n.normalized : Vector3.up;
                        p.buf[i] = a * k.b.x + b * k.b.y + c * k.b.z + n * p.eps[i];
                    }
                }
                else if (first)
                {
                    for (int i = 0; i < p.pts.Count; i++) p.buf[i] = PosedAt(w.body, p.pts[i]);
                }
            }
            else
            {
                for (int i = 0; i < p.pts.Count; i++)
                {
                    SP k = p.pts[i];
                    Vector3 a = src[s.tris[k.tri]], b = src[s.tris[k.tri + 1]], c = src[s.tris[k.tri + 2]];
                    Vector3 n = Vector3.Cross(b - a, c - a);
                    float len = n.magnitude;
                    n = len > 1e-12f ? n / len : Vector3.up;
                    Vector3 pa = s.posed[s.tris[k.tri]], pb = s.posed[s.tris[k.tri + 1]];
                    // eps is a world-space size, so it is converted by the ratio of a source edge
                    // to its posed length. A renderer scaled ×2 halves eps in mesh space.
                    float toLocal = (b - a).magnitude / Mathf.Max(1e-5f, (pb - pa).magnitude);
                    p.buf[i] = a * k.b.x + b * k.b.y + c * k.b.z + n * (p.eps[i] * toLocal);
                }
            }
            // Ribbons only. Pairs beyond the current flow collapse onto the midpoint of the last
            // revealed pair, so the trickle seems to grow. Example: flow 3.6 reveals pairs 0 to 3,
            // and later pairs sit on the middle of pair 3.
            if (p.along.Count == p.pts.Count && w.runLen > 0)
            {
                int reach = Mathf.FloorToInt(w.flow);
                int tip = -1;
                for (int i = 0; i + 1 < p.pts.Count; i += 2)
                    if (p.along[i] <= reach) tip = i;
                for (int i = 0; i + 1 < p.pts.Count; i += 2)
                {
                    if (p.along[i] <= reach) continue;
                    if (tip < 0)
                    {
                        p.buf[i] = p.buf[0];
                        p.buf[i + 1] = p.buf[0];
                    }
                    else
                    {
                        Vector3 mid = (p.buf[tip] + p.buf[tip + 1]) * 0.5f;
                        p.buf[i] = mid;
                        p.buf[i + 1] = mid;
                    }
                }
                // No pair revealed yet, as in a later ribbon piece whose first sample is beyond
                // the flow: every vertex collapses onto vertex 0 and the ribbon is hidden.
                if (tip < 0)
                    for (int i = 0; i < p.pts.Count; i++) p.buf[i] = p.buf[0];
            }
            p.mesh.vertices = p.buf;
        }

        static Transform NearestPart(UnitRef t, Transform vis, Vector3 at)
        {
            Transform best = null;
            float bestD = float.MaxValue;
            // Units that are not giants attach to the rigidbody whose centre of mass is nearest.
            if (!t.Giant && t.rigs != null)
            {
                for (int i = 0; i < t.rigs.Length; i++)
                {
                    if (t.rigs[i] == null) continue;
                    float d = (t.rigs[i].worldCenterOfMass - at).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = t.rigs[i].transform; }
                }
                if (best != null) return best;
            }
            // With no visual root, the unit's own object is used; with neither, the result is null
            // and the wound is not made.
            if (vis == null) return t.go != null ? t.go.transform : null;
            foreach (Transform h in vis.GetComponentsInChildren<Transform>(false))
            {
                // Each transform is treated as a segment to its first child not named TAE_, or as
                // a point if it has none. The nearest one wins. The root, TAE_ objects and
                // transforms named bar are skipped.
                if (h == vis || h.name.StartsWith("TAE_") || h.name == "bar") continue;
                Transform child = null;
                for (int k = 0; k < h.childCount; k++)
                {
                    Transform c = h.GetChild(k);
                    if (!c.name.StartsWith("TAE_")) { child = c; break; }
                }
                float d;
                if (child != null)
                {
                    Vector3 a = h.position;
                    Vector3 seg = child.position - a;
                    // Projects the point onto the segment, clamped to its two ends.
                    float u = Mathf.Clamp01(Vector3.Dot(at - a, seg) / Mathf.Max(1e-5f, seg.sqrMagnitude));
                    d = (a + seg * u - at).sqrMagnitude;
                }
                else d = (h.position - at).sqrMagnitude;
                if (d < bestD) { bestD = d; best = h; }
            }
            return best ?? vis;
        }

        // Walks downhill over the body's sampled points from the wound.
        static List<Vector3> Trace(Vector3[] surf, Vector3 start, float sc, Vector3 centre)
        {
            // The path always contains the start, so callers can test Count < 2 to mean no
            // downhill step was found.
            var path = new List<Vector3> { start };
            if (surf == null || surf.Length == 0) return path;
            // Only sample points within 12 × sc of the wound are searched.
            float reach = 12f * sc;
            var near = new List<Vector3>(2048);
            for (int i = 0; i < surf.Length; i++)
                if ((surf[i] - start).sqrMagnitude < reach * reach) near.Add(surf[i]);
            float step = 0.4f * sc;
            Vector3 at = start;
            Vector3 drift = new Vector3(UnityEngine.Random.Range(-0.3f, 0.3f), 0f, UnityEngine.Random.Range(-0.3f, 0.3f));
            for (int i = 0; i < 30; i++)
            {
                Vector3 next = at;
                float best = float.MaxValue;
                for (int l = 0; l < near.Count; l++)
                {
                    Vector3 d = near[l] - at;
                    float dd = d.sqrMagnitude;
                    // A candidate must lie between about 0.39 and 2 steps away, and be at least
                    // 0.12 of a step lower.
                    if (dd > step * step * 4f || dd < step * step * 0.15f || d.y > -0.12f * step) continue;
                    // Lower scores win. A point straight below scores −1. A point leaning toward
                    // the random horizontal drift gains up to 0.25, and a little noise breaks
                    // ties.
                    float score = d.y / Mathf.Sqrt(dd) - 0.25f * Vector3.Dot(new Vector3(d.x, 0f, d.z).normalized, drift) + 0.15f * UnityEngine.Random.value;
                    if (score < best) { best = score; next = near[l]; }
                }
                // The walk ends when no neighbour qualifies, after at most 30 steps, so the path
                // holds up to 31 points.
                if (best == float.MaxValue) break;
                at = next;
                path.Add(at);
            }
            return path;
        }

        static void PoolHeat(Wound w, float heat, float now)
        {
            if (poolMpb == null) poolMpb = new MaterialPropertyBlock();
            // flicker ranges from 0.7 to 1.0. The base goes from dark brown toward white, and the
            // glow alpha follows heat × flicker.
            float flicker = 0.85f + 0.15f * Mathf.Sin(now * 3.5f + w.born);
            if (w.poolBase != null)
            {
                poolMpb.Clear();
                poolMpb.SetColor(Mats.ColorId, Color.Lerp(new Color(0.22f, 0.12f, 0.1f), Color.white, heat * flicker));
                w.poolBase.SetPropertyBlock(poolMpb);
            }
            if (w.poolGlow != null)
            {
                poolMpb.Clear();
                poolMpb.SetColor(Mats.ColorId, new Color(1f, 1f, 1f, Mathf.Clamp01(heat * flicker)));
                w.poolGlow.SetPropertyBlock(poolMpb);
                // The glow renderer is hidden once heat drops to 0.02.
                w.poolGlow.enabled = heat > 0.02f;
            }
        }

        static void BuildPool(int kind)
        {
            // Built once per blood kind and shared by every pool of that kind.
            if (poolMesh[kind] != null) return;
            MB mb = new MB();
            // Fire pools are a 24-spoke disc: an inner ring at 0.55 of the radius with crust and
            // hot colours, and an outer rim, mostly crust. Each spoke adds three triangles.
            if (kind == BloodFire)
            {
                int centre = mb.V(Vector3.zero, LavaCore);
                int[] inner = new int[24];
                int[] outer = new int[24];
                for (int i = 0; i < 24; i++)
                {
                    float ang = i * Mathf.PI * 2f / 24f;
                    // The rim wobbles between about 0.66 and 1.34 of a unit radius. The disc lies
                    // flat at y 0, so localScale sets its size.
                    float wob = 1f + 0.22f * Mathf.Sin(ang * 3f) + 0.12f * Mathf.Sin(ang * 5f + 1f);
                    Vector3 dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                    inner[i] = mb.V(dir * (0.55f * wob), i % 3 == 0 ? LavaCrust : LavaHot);
                    outer[i] = mb.V(dir * wob, i % 4 == 1 ? new Color(0.9f, 0.3f, 0.05f) : LavaCrust);
                }
                for (int i = 0; i < 24; i++)
                {
                    int j = (i + 1) % 24;
                    mb.Tri(centre, inner[j], inner[i]);
                    mb.Tri(inner[i], inner[j], outer[j]);
                    mb.Tri(inner[i], outer[j], outer[i]);
                }
                poolMesh[kind] = mb.ToMesh("tae_bloodpool" + kind);
                return;
            }
            // Other kinds use an 18-spoke fan whose centre is darker than its rim, with both
            // colours passed through Hue.
            int mid = mb.V(Vector3.zero, Hue(kind, new Color(0.36f, 0.02f, 0.04f)));
            for (int i = 0; i < 18; i++)
            {
                float ang = i * Mathf.PI * 2f / 18f;
                float wob = 1f + 0.22f * Mathf.Sin(ang * 3f) + 0.12f * Mathf.Sin(ang * 5f + 1f);
                mb.V(new Vector3(Mathf.Cos(ang) * wob, 0f, Mathf.Sin(ang) * wob), Hue(kind, new Color(0.48f, 0.03f, 0.05f)));
            }
            for (int i = 0; i < 18; i++) mb.Tri(mid, 1 + (i + 1) % 18, 1 + i);
            poolMesh[kind] = mb.ToMesh("tae_bloodpool" + kind);
        }

        // ---------- Per frame -------------------------------------------------------------------------------

        void Update()
        {
            float now = Time.time;
            float dt = Time.deltaTime;
            // Nothing happens while time is paused, so no damage builds up.
            if (dt <= 0f) return;
            drainCount.Clear();
            for (int i = 0; i < wounds.Count; i++)
            {
                Wound w = wounds[i];
                // Pass one: each open draining wound on a living unit adds its due. Example: a
                // giant with 1000 max health and five open wounds adds 3 × 0.004 × 1000 = 12 per
                // second, because only MaxDraining are counted.
                if (w.coat || !w.drains || now >= w.until || w.t == null || w.t.unit == null || w.t.Dead) continue;
                int n;
                drainCount.TryGetValue(w.t, out n);
                if (n >= MaxDraining) continue;
                drainCount[w.t] = n + 1;
                float due = (w.t.Giant ? GiantPerSecond : PerSecond) * Mathf.Max(1f, w.t.MaxHealth) * dt;
                float had;
                owed.TryGetValue(w.t, out had);
                owed[w.t] = had + due;
                owedBy[w.t] = w.by;
            }
            payT -= dt;
            // Pass two. payT keeps falling while nothing is owed, so the first damage after a
            // quiet spell is paid on that same frame. After that, payouts come every 0.25 s.
            if (payT <= 0f && owed.Count > 0)
            {
                payT = 0.25f;
                var who = new List<UnitRef>(owed.Keys);
                for (int i = 0; i < who.Count; i++)
                {
                    UnitRef u = who[i];
                    float amount = owed[u];
                    // Owed damage is removed before it is paid. Damage for units that died in the
                    // meantime is discarded, not carried over.
                    owed.Remove(u);
                    if (u == null || u.unit == null || u.Dead || amount <= 0f) continue;
                    UnitRef by;
                    owedBy.TryGetValue(u, out by);
                    try
                    {
                        // Giants lose a fraction of KaijuOps.Pool, clamped to 1, through
                        // KaijuOps.Bleed. Other units take plain damage pointing down.
                        if (u.Giant) KaijuOps.Bleed(by, u, Mathf.Clamp01(amount / Mathf.Max(1f, KaijuOps.Pool(u))));
                        else u.Damage(amount, Vector3.down, by);
                    }
                    catch (Exception e) { Plugin.WarnOnce("bleedpay", "Bleeding damage: " + e.Message); }
                }
            }
            trailT -= dt;
            bool trailNow = trailT <= 0f;
            // Trail drops are checked at most every 0.2 s.
            if (trailNow) trailT = 0.2f;
            // Pass three walks backwards so RemoveAt is safe. A wound is removed when its anchor
            // or unit is gone, or when its unit has died and the wound closed more than a second
            // ago.
            for (int i = wounds.Count - 1; i >= 0; i--)
            {
                Wound w = wounds[i];
                if (w.anchor == null || w.t == null || w.t.unit == null || (w.t.Dead && now - w.until > 1f))
                {
                    Drop(w);
                    wounds.RemoveAt(i);
                    continue;
                }
                try { Tick(w, now, dt, trailNow); }
                catch (Exception e)
                {
                    Plugin.WarnOnce("bleedtick", "Bleeding: " + e.Message);
                    Drop(w);
                    wounds.RemoveAt(i);
                    continue;
                }
                // Open wounds stay 26 s after closing. By then the runs have faded, at 18 to 24 s,
                // and the pool has shrunk, at 20 to 25 s. Coats go as soon as they close.
                if (now > w.until + (w.coat ? 0f : 26f))
                {
                    Drop(w);
                    wounds.RemoveAt(i);
                }
            }
            // With no wound left, every Body snapshot is released.
            if (wounds.Count == 0) bodies.Clear();
        }

        void Tick(Wound w, float now, float dt, bool trailNow)
        {
            // Coats only need refilling on dynamic surfaces. Skinning or parenting moves all the
            // others.
            if (w.coat)
            {
                for (int i = 0; i < w.patches.Count; i++)
                    if (w.patches[i].surf.dynamic && w.patches[i].mesh != null) Fill(w, w.patches[i], false);
                return;
            }
            bool open = now < w.until;
            int many = Count(w.t);
            // The trickle reveals 9 + 3 × the open-wound count samples per second while open, and
            // 2 after closing. A 20-sample run on a unit with one open wound fills in about 1.7 s.
            w.flow = Mathf.Min((float)w.runLen, w.flow + dt * (open ? 9f + 3f * many : 2f));
            // dry rises from 0 to 1 over 6 s after closing. fade rises over the 6 s from 18 s to
            // 24 s after closing.
            float dry = open ? 0f : Mathf.Clamp01((now - w.until) / 6f);
            float fade = Mathf.Clamp01((now - w.until - 18f) / 6f);
            // Ribbons are refilled every frame, since the flow reveal lives in Fill.
            for (int i = 0; i < w.runs.Count; i++)
                if (w.runs[i].mesh != null) Fill(w, w.runs[i], false);
            for (int i = 0; i < w.patches.Count; i++)
                if (w.patches[i].surf.dynamic && w.patches[i].mesh != null) Fill(w, w.patches[i], false);

            if (w.blood == BloodFire)
            {
                // Lava colours are rebuilt every 0.07 s rather than every frame. When fade is
                // done, the renderer is hidden.
                if (now >= w.lavaAt)
                {
                    w.lavaAt = now + 0.07f;
                    float heat = (1f - dry) * (1f - fade);
                    for (int i = 0; i < w.runs.Count; i++)
                    {
                        Lava(w.runs[i], heat, now);
                        if (fade > 0.99f && w.runs[i].rend != null) w.runs[i].rend.enabled = false;
                    }
                    for (int i = 0; i < w.patches.Count; i++)
                    {
                        Lava(w.patches[i], heat * 0.9f, now + 3f);
                        if (fade > 0.99f && w.patches[i].rend != null) w.patches[i].rend.enabled = false;
                    }
                }
            }
            else if (Mathf.Abs(dry + fade - w.dryShown) > 0.03f)
            {
                w.dryShown = dry + fade;
                Color old = Hue(w.blood, new Color(0.22f, 0.02f, 0.03f));
                for (int i = 0; i < w.runs.Count; i++) Tint(w.runs[i], old, dry, fade);
                for (int i = 0; i < w.patches.Count; i++) Tint(w.patches[i], old, dry * 0.6f, fade);
            }

            // Wound point, normal and trickle end are taken from the anchor every tick, so effects
            // follow the moving body.
            Vector3 at = w.anchor.TransformPoint(w.lp);
            Vector3 n = w.anchor.TransformDirection(w.ln).normalized;
            Vector3 end = w.anchor.TransformPoint(w.endLocal);

            if (w.blood == BloodFire)
            {
                float heat = (1f - dry) * (1f - fade);
                // Fire wounds keep a flickering light, sparks and smoke going while heat is above
                // 0.02, and light and smoke their pool as well. Each effect fires with a chance of
                // rate × dt per frame.
                if (heat > 0.02f)
                {
                    float s = w.scale * Mathf.Min(1.5f, w.size);
                    Vfx.Light(at + n * (0.4f * w.scale), new Color(1f, 0.45f, 0.08f), 7f * s, 2.2f * heat * (0.85f + 0.15f * Mathf.Sin(now * 9f + w.born)), 0f, 0f);
                    if (w.pool != null && w.poolR > 0.05f)
                        Vfx.Light(w.pool.position + Vector3.up * (0.6f * w.scale), new Color(1f, 0.4f, 0.06f), 5f * w.poolR + 2f, 2f * heat, 0f, 0f);
                    if (UnityEngine.Random.value < dt * 6f * heat)
                        Particles.Emit(true, at, n * 1.5f + Vector3.up * 2.5f + UnityEngine.Random.insideUnitSphere, LavaCore, LavaHot, 0.07f * w.scale, 0.01f, 0.7f, -1.5f, 0.6f, 0f, true);
                    if (UnityEngine.Random.value < dt * 3f * heat)
                        Fx3D.Puff(at + n * (0.2f * w.scale), Vector3.up * (1.2f * w.scale), 0.15f * w.scale, 0.7f * w.scale, 1.4f, new Color(0.35f, 0.32f, 0.3f, 0.45f), new Color(0.2f, 0.2f, 0.2f, 0f), false);
                    if (w.pool != null && w.poolR > 0.05f && UnityEngine.Random.value < dt * 4f * heat)
                    {
                        Vector3 spot = w.pool.position + new Vector3(UnityEngine.Random.Range(-1f, 1f), 0f, UnityEngine.Random.Range(-1f, 1f)) * (w.poolR * 0.7f);
                        Fx3D.Puff(spot, Vector3.up * (1.5f * w.scale), 0.2f * w.scale, 1f * w.scale, 1.8f, new Color(0.3f, 0.28f, 0.27f, 0.4f), new Color(0.2f, 0.2f, 0.2f, 0f), false);
                        if (UnityEngine.Random.value < 0.4f)
                            Particles.Emit(true, spot, Vector3.up * 2f + UnityEngine.Random.insideUnitSphere, LavaCore, LavaHot, 0.06f * w.scale, 0.01f, 0.6f, -1.2f, 0.5f, 0f, true);
                    }
                    if (w.pool != null) PoolHeat(w, heat, now);
                }
                else if (w.pool != null) PoolHeat(w, 0f, now);
            }

            if (open)
            {
                w.beat += dt * 1.6f;
                // beat goes up 1.6 per second, so its fraction wraps every 0.625 s, and this test
                // catches the frame of the wrap. That gives three or four spurts in the first 2.5
                // s, stronger on units with more open wounds.
                if (w.beat - Mathf.Floor(w.beat) < dt * 1.6f && now - w.born < 2.5f)
                {
                    float gush = (0.6f + 0.25f * many) * Mathf.Min(1.5f, w.size);
                    Drop(w.blood, at, (n * 4f + Vector3.up * 1.5f) * w.scale * gush + UnityEngine.Random.insideUnitSphere * w.scale,
                        Hue(w.blood, new Color(0.7f, 0.05f, 0.08f)), Hue(w.blood, new Color(0.38f, 0.02f, 0.04f)),
                        0.12f * w.scale * gush, 0.04f * w.scale, 0.8f, 20f, 0.4f, Fx3D.Floor(at));
                }
            }

            // Drips start once the trickle is fully revealed and stop 3 s after closing. While
            // open they come every 0.36–0.8 s, divided by the open-wound count; after closing,
            // every 1.2–2.4 s.
            if (w.flow >= w.runLen - 0.01f && now < w.until + 3f && now >= w.nextDrip)
            {
                w.nextDrip = now + (open ? UnityEngine.Random.Range(0.36f, 0.8f) / Mathf.Max(1, many) : UnityEngine.Random.Range(1.2f, 2.4f));
                float floor = Fx3D.Floor(end);
                // A floor height of NaN skips this drip and the pool growth with it.
                if (!float.IsNaN(floor))
                {
                    Vector3 ground = new Vector3(end.x, floor, end.z);
                    Drop(w.blood, end, Vector3.down * 1.5f + UnityEngine.Random.insideUnitSphere * 0.4f,
                        Hue(w.blood, new Color(0.6f, 0.04f, 0.06f)), Hue(w.blood, new Color(0.4f, 0.02f, 0.04f)),
                        0.08f * w.scale, 0.04f * w.scale, 1.2f, 22f, 0.1f, floor);
                    // The first drip makes the pool. A later drip landing more than 2.5 × scale
                    // away horizontally moves it there with a new random turn.
                    if (!w.pooled || (Hydra.Flat(ground, w.poolAt) > 2.5f * w.scale && w.pool != null))
                    {
                        if (w.pool == null)
                        {
                            BuildPool(w.blood);
                            GameObject go = new GameObject("TAE_BloodPool");
                            go.AddComponent<MeshFilter>().sharedMesh = poolMesh[w.blood];
                            MeshRenderer mr = go.AddComponent<MeshRenderer>();
                            mr.sharedMaterial = Mats.Solid;
                            mr.shadowCastingMode = ShadowCastingMode.Off;
                            w.pool = go.transform;
                            if (w.blood == BloodFire)
                            {
                                GameObject glow = new GameObject("TAE_LavaGlow");
                                glow.transform.SetParent(go.transform, false);
                                glow.transform.localPosition = Vector3.up * 0.01f;
                                glow.AddComponent<MeshFilter>().sharedMesh = poolMesh[w.blood];
                                MeshRenderer gr = glow.AddComponent<MeshRenderer>();
                                gr.sharedMaterial = Mats.Add;
                                gr.shadowCastingMode = ShadowCastingMode.Off;
                                w.poolGlow = gr;
                                // poolBase is set only for fire pools, so PoolHeat only touches
                                // those.
                                w.poolBase = mr;
                            }
                        }
                        w.pooled = true;
                        w.poolAt = ground;
                        w.pool.position = ground + Vector3.up * 0.04f;
                        w.pool.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                    }
                    // Every drip grows the target radius by 0.06 × scale, up to 0.8 × scale ×
                    // size. That takes 14 drips at scale 1 and size 1.
                    w.poolWant = Mathf.Min(0.8f * w.scale * w.size, w.poolWant + 0.06f * w.scale);
                }
            }

            if (w.pool != null)
            {
                // The radius eases toward its target at 0.6 × scale per second. It shrinks to
                // nothing from 20 to 25 s after closing; z is 0.85 of x, giving an oval.
                w.poolR = Mathf.MoveTowards(w.poolR, w.poolWant, dt * 0.6f * w.scale);
                float shrink = 1f - Mathf.Clamp01((now - w.until - 20f) / 5f);
                w.pool.localScale = new Vector3(w.poolR * shrink, 1f, w.poolR * shrink * 0.85f);
            }

            // Units with at least three open wounds leave a drop each time they move 1.5 × scale
            // horizontally. Every such wound checks, but the first one updates lastSeen, so
            // usually one drop falls per move.
            if (trailNow && many >= 3 && open)
            {
                Vector3 centre = w.t.Center;
                Vector3 seen;
                if (!lastSeen.TryGetValue(w.t, out seen) || Hydra.Flat(seen, centre) > 1.5f * w.scale)
                {
                    lastSeen[w.t] = centre;
                    Drop(w.blood, at, Vector3.down, Hue(w.blood, new Color(0.6f, 0.04f, 0.06f)), Hue(w.blood, new Color(0.4f, 0.02f, 0.04f)),
                        0.09f * w.scale, 0.04f * w.scale, 1.2f, 22f, 0.1f, Fx3D.Floor(at));
                }
            }
        }

        static void Tint(Patch p, Color old, float dry, float fade)
        {
            if (p.mesh == null) return;
            var cols = new List<Color>(p.cols.Count);
            // Colours always start from the stored originals, so repeated tints do not build up.
            for (int i = 0; i < p.cols.Count; i++) cols.Add(Color.Lerp(p.cols[i], old, dry));
            p.mesh.SetColors(cols);
            if (fade > 0.99f && p.rend != null) p.rend.enabled = false;
        }

        static void Drop(Wound w)
        {
            // Destroying the patch objects also takes their glow children, and the pool object
            // takes its glow child. The shared pool meshes are kept.
            for (int i = 0; i < w.patches.Count; i++) Kill(w.patches[i]);
            for (int i = 0; i < w.runs.Count; i++) Kill(w.runs[i]);
            if (w.pool != null) UnityEngine.Object.Destroy(w.pool.gameObject);
        }

        static void Kill(Patch p)
        {
            if (p.rend != null) UnityEngine.Object.Destroy(p.rend.gameObject);
            if (p.mesh != null) UnityEngine.Object.Destroy(p.mesh);
        }

        // ---------- Data ------------------------------------------------------------------------------------

        sealed class Surf
        {
            /// <summary>
            /// A snapshot of one renderer's mesh. posed holds world positions from when the Body
            /// was built; src and tris come from the source mesh, and a triangle's corners sit at
            /// three consecutive entries of tris.
            /// </summary>
            public Renderer r;
            public Mesh mesh;
            public bool skinned;
            public bool dynamic;
            /// <summary>
            /// World-space vertices at snapshot time, indexed like src.
            /// </summary>
            public Vector3[] posed;
            public Vector3[] src;
            public int[] tris;
            /// <summary>
            /// Per-triangle centroid and bounding radius, indexed by the triangle offset divided by
            /// 3.
            /// </summary>
            public Vector3[] cen;
            public float[] rad;
            /// <summary>
            /// Bone weights per source vertex; used only for skinned surfaces.
            /// </summary>
            public BoneWeight[] bw;
            /// <summary>
            /// Current vertices of a dynamic surface, read at most once per frame, in the frame
            /// given by liveFrame. Track and Fill share this cache.
            /// </summary>
            public readonly List<Vector3> live = new List<Vector3>();
            public int liveFrame = -1;
        }

        sealed class Body
        {
            /// <summary>
            /// Sampled world points used by Meeting and Trace.
            /// </summary>
            public Vector3[] pts;
            /// <summary>
            /// Time the snapshot was built, checked against the 0.5 s reuse window.
            /// </summary>
            public float at;
            public List<Surf> surfs = new List<Surf>();
        }

        sealed class Patch
        {
            /// <summary>
            /// pts, eps, cols and along run in step, one entry per vertex; idx holds triangles as
            /// vertex triples.
            /// </summary>
            public Surf surf;
            public Mesh mesh;
            public Renderer rend;
            public Renderer glow;
            /// <summary>
            /// Vertex buffer reused by every Fill call, sized once in MakeRenderer.
            /// </summary>
            public Vector3[] buf;
            public int blood;
            public readonly List<SP> pts = new List<SP>();
            public readonly List<float> eps = new List<float>();
            public readonly List<Color> cols = new List<Color>();
            public readonly List<int> idx = new List<int>();
            /// <summary>
            /// Sample index for each ribbon vertex. It stays empty for cuts and coats, which is how
            /// Fill tells ribbons apart.
            /// </summary>
            public readonly List<int> along = new List<int>();
        }

        sealed class Wound
        {
            public UnitRef t;
            public UnitRef by;
            public Body body;
            /// <summary>
            /// Transform the stored local point, normal and trickle end are expressed in.
            /// </summary>
            public Transform anchor;
            public Transform pool;
            /// <summary>
            /// Number of trickle samples; flow counts toward it.
            /// </summary>
            public int runLen;
            public Vector3 lp;
            public Vector3 ln;
            public Vector3 endLocal;
            public float born;
            /// <summary>
            /// Time the wound closes. Stop and Uncoat pull it back to now.
            /// </summary>
            public float until;
            public float size;
            /// <summary>
            /// How many trickle samples are revealed, as a fraction.
            /// </summary>
            public float flow;
            public float nextDrip;
            public float beat;
            public float scale;
            public float poolR;
            public float poolWant;
            public float lavaAt;
            public Renderer poolBase;
            public Renderer poolGlow;
            /// <summary>
            /// Where the pool was last placed on the ground, used to decide whether a far drip
            /// moves it.
            /// </summary>
            public Vector3 poolAt;
            public bool pooled;
            public bool coat;
            public int blood;
            public readonly List<Patch> patches = new List<Patch>();
            public readonly List<Patch> runs = new List<Patch>();
            /// <summary>
            /// −1 forces the first Tick to write colours.
            /// </summary>
            public float dryShown = -1f;
            /// <summary>
            /// LayCoat leaves this true, so checks for draining wounds also test coat.
            /// </summary>
            public bool drains = true;
        }

        struct SP
        {
            /// <summary>
            /// s indexes Body.surfs. tri is the offset of the triangle's first corner in Surf.tris,
            /// always a multiple of 3. b holds barycentric weights for the three corners.
            /// </summary>
            public int s;
            public int tri;
            public Vector3 b;
        }
    }
}
