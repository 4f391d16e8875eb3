using System;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    // Grappling between kaiju, handed to whichever kind the unit is.
    internal static class Grapple
    {
        // Whether this unit's kind can be grappled at all. Each kind has its own contact rule, so callers ask
        // here rather than hard-coding one kind's requirements.
        internal static bool Can(UnitRef t)
        {
            // Only beast, levi, orga and mech kinds can grapple. Hydra, phoenix and the rest never
            // can.
            return t != null && (t.beast != null || t.levi != null || t.orga != null || t.mech != null);
        }

        // Whether it is worth starting this grapple at all right now: the unit may be perfectly able to be
        // grappled in principle but busy doing something else. Asking here lets the caller try a different
        // unit instead of holding out for this particular one.
        internal static bool Ready(UnitRef t)
        {
            // The general Free check comes before each kind's own readiness.
            if (t == null || t.unit == null || t.Dead || !Combat.Free(t)) return false;
            if (t.beast != null) return t.beast.Ready;
            if (t.levi != null) return t.levi.WrestleReady;
            if (t.orga != null) return t.orga.GrappleReady;
            return t.mech != null && t.mech.GrappleReady;
        }

        /// <summary>
        /// No null check here. The beast, levi, orga, mech order must match Ready and Still, so a
        /// unit carrying several kinds always routes to the same one.
        /// </summary>
        internal static bool Begin(UnitRef t)
        {
            if (t.beast != null) return t.beast.Direct();
            if (t.levi != null) return t.levi.WrestleBy();
            if (t.orga != null) return t.orga.GrappleBy();
            return t.mech != null && t.mech.GrappleBy();
        }

        internal static bool Still(UnitRef t)
        {
            if (t == null || t.unit == null || t.Dead) return false;
            if (t.beast != null) return t.beast.Directed;
            if (t.levi != null) return t.levi.Wrestled;
            if (t.orga != null) return t.orga.Grappled;
            return t.mech != null && t.mech.Grappled;
        }

        internal static void Run(UnitRef t, Vector3 at, float speed, float near, float dt)
        {
            // The levi kind takes no speed.
            if (t.beast != null) t.beast.DirectRun(at, speed, near);
            else if (t.levi != null) t.levi.WrestleRun(at, near, dt);
            else if (t.orga != null) t.orga.GrappleRun(at, speed, near, dt);
            else if (t.mech != null) t.mech.GrappleRun(at, speed, near, dt);
        }

        internal static void Strain(UnitRef t, Vector3 other, Vector3 handsAt, float shake)
        {
            // For the beast kind the shake is tripled and the other pose arguments are fixed at
            // true and 0.6.
            if (t.beast != null) t.beast.DirectPose(other, true, handsAt, 0.6f, shake * 3f);
            else if (t.levi != null) t.levi.WrestlePose(other, handsAt, shake);
            else if (t.orga != null) t.orga.GrapplePose(other, handsAt, shake);
            else if (t.mech != null) t.mech.GrapplePose(other, handsAt, shake);
        }

        internal static void Move(UnitRef t, Vector3 delta)
        {
            if (t.beast != null) t.beast.DirectMove(delta);
            else if (t.levi != null) t.levi.WrestleMove(delta);
            else if (t.orga != null) t.orga.GrappleMove(delta);
            else if (t.mech != null) t.mech.GrappleMove(delta);
        }

        internal static void End(UnitRef t)
        {
            // Tolerates a missing unit, so it can be called during cleanup after death.
            if (t == null || t.unit == null) return;
            if (t.beast != null) t.beast.Undirect();
            else if (t.levi != null) t.levi.WrestleEnd();
            else if (t.orga != null) t.orga.GrappleEnd();
            else if (t.mech != null) t.mech.GrappleEnd();
        }
    }

    // What one kaiju's strength does to another.
    internal static class KaijuAid
    {
        // Slows a unit for a moment, whatever its kind.
        internal static void Hinder(UnitRef t, float seconds)
        {
            if (t == null || t.unit == null) return;
            // The first kind found wins when a unit carries more than one. A unit of none of these
            // kinds is left untouched.
            if (t.beast != null) t.beast.Hinder(seconds);
            else if (t.hydra != null) t.hydra.Hinder(seconds);
            else if (t.levi != null) t.levi.Hinder(seconds);
            else if (t.phoenix != null) t.phoenix.Hinder(seconds);
            else if (t.mech != null) t.mech.Hinder(seconds);
            else if (t.orga != null) t.orga.Hinder(seconds);
            else if (t.gigan != null) t.gigan.Hinder(seconds);
            else if (t.mothra != null) t.mothra.Hinder(seconds);
            else if (t.sgod != null) t.sgod.Hinder(seconds);
            else if (t.bio != null) t.bio.Hinder(seconds);
            else if (t.ext != null) t.ext.Hinder(seconds);
        }

        // A share of a unit's own vitality back. Refused to a machine: there is no vitality for a kaiju to
        // give it, and growing new body is not how a robot is repaired. False when nothing could be done.
        internal static bool Mend(UnitRef t, float frac)
        {
            if (t == null || t.unit == null || t.Dead) return false;
            if (t.beast != null) t.beast.Mend(frac);
            else if (t.hydra != null) t.hydra.Mend(frac);
            else if (t.levi != null) t.levi.Mend(frac);
            else if (t.phoenix != null) t.phoenix.Mend(frac);
            else if (t.orga != null) t.orga.Mend(frac);
            else if (t.mothra != null) t.mothra.Mend(frac);
            else if (t.sgod != null) t.sgod.Mend(frac);
            else if (t.bio != null) t.bio.Mend(frac);
            else if (t.ext != null)
            {
                if (t.ext.Machine) return false;
                t.ext.Mend(frac);
            }
            else
            {
                // A unit of no listed kind falls back to raw health; mech and gigan are refused.
                // Example: MaxHealth 1000, Health 700, frac 0.5 gives 1000, capped rather than
                // 1200.
                if (t.mech != null || t.gigan != null) return false;
                t.Health = Mathf.Min(t.MaxHealth, t.Health + frac * t.MaxHealth);
            }
            // True means a kind took the request, not that health actually rose.
            return true;
        }

        // True for a robot or a metal kaiju: they have no vitality for a beam to drink.
        internal static bool Machine(UnitRef t)
        {
            return t != null && (t.mech != null || t.gigan != null || (t.ext != null && t.ext.Machine));
        }

        // Lets the unit show that a draining beam is on it; only the kinds that stage it respond.
        internal static void SapBeam(UnitRef t)
        {
            if (t == null) return;
            // Every other kind ignores the call.
            if (t.beast != null) t.beast.SapBeam();
            else if (t.hydra != null) t.hydra.SapBeam();
            else if (t.gigan != null) t.gigan.SapBeam();
        }

        // Paralyse: stop a unit resisting, being sent away from the point of impact as it goes, and keep it
        // unable to press back for a while. Worth a method of its own rather than reusing `Hinder` alone,
        // because that leaves a unit free to steer or strike while slow.
        internal static void Paralyse(UnitRef t, Vector3 away, float seconds)
        {
            if (t == null || t.unit == null || t.Dead) return;
            // Flattened so the knock stays horizontal. Kinds that only freeze ignore the
            // direction.
            away.y = 0f;
            // The beast kind is knocked with a fixed strength of 4.
            if (t.beast != null) { t.beast.Knock(away, 4f, seconds); t.beast.Hinder(seconds); }
            else if (t.hydra != null) { t.hydra.Knock(away); t.hydra.Hinder(seconds); }
            else if (t.levi != null) t.levi.Freeze(seconds);
            else if (t.phoenix != null) t.phoenix.Freeze(seconds, away);
            else if (t.mech != null) t.mech.Freeze(seconds);
            else if (t.orga != null) t.orga.Freeze(seconds);
            else if (t.gigan != null) t.gigan.Freeze(seconds);
            else if (t.mothra != null) t.mothra.Freeze(seconds);
            else if (t.sgod != null) t.sgod.Freeze(seconds);
            else if (t.bio != null) t.bio.Freeze(seconds);
            else if (t.ext != null) { t.ext.Knock(away); t.ext.Hinder(seconds); }
        }
    }

    // A three-dimensional outline of a kaiju, built from the body the game already shows for it.
    internal static class KaijuHull
    {
        /// <summary>
        /// Sampling aims at about this many points. The hard limit while sampling is twice this,
        /// 1400.
        /// </summary>
        const int MaxPts = 700;

        class Cloud
        {
            public Transform root;
            public readonly List<Vector3> pts = new List<Vector3>(MaxPts);
            public Vector3 centre;
            /// <summary>
            /// Starting at -10 forces a build on the first request.
            /// </summary>
            public int frame = -10;
            public int askedFrame;
            public bool ok;
        }
        static readonly Dictionary<int, Cloud> clouds = new Dictionary<int, Cloud>();
        static readonly List<Vector3> verts = new List<Vector3>(8192);
        static readonly List<Renderer> rends = new List<Renderer>(32);

        static Cloud Get(UnitRef o)
        {
            if (o == null || o.unit == null) return null;
            Transform root = KaijuOps.VisualRoot(o);
            if (root == null) return null;
            // Keyed by the visual root, so a unit whose shown body is swapped gets a fresh cloud.
            int key = root.GetInstanceID();
            Cloud c;
            if (!clouds.TryGetValue(key, out c))
            {
                // Pruning runs only when more than 24 clouds are held and a new root arrives.
                if (clouds.Count > 24) Prune();
                c = new Cloud { root = root };
                clouds[key] = c;
            }
            c.askedFrame = Time.frameCount;
            // Between builds the cached points can lag a moving body by a frame.
            if (Time.frameCount - c.frame >= 2) Build(c, o);       // at most every other frame
            return c.ok ? c : null;
        }

        // Loses both whoever has let go and whoever has finished, so the table never fills with the dead.
        static void Prune()
        {
            List<int> gone = new List<int>();
            foreach (KeyValuePair<int, Cloud> kv in clouds)
                if (kv.Value.root == null || Time.frameCount - kv.Value.askedFrame > 300) gone.Add(kv.Key);
            for (int i = 0; i < gone.Count; i++) clouds.Remove(gone[i]);
        }

        static void Build(Cloud c, UnitRef o)
        {
            c.frame = Time.frameCount;
            c.pts.Clear();
            c.ok = false;
            if (c.root == null) return;
            Vector3 centre = Behemoth.Aim(o);
            // Whichever is larger wins. Girth 5 gives 30, unless 2.5 times the hydra size is more.
            float size = Mathf.Max(KaijuOps.Girth(o) * 6f, Hydra.SizeOf(o) * 2.5f);
            rends.Clear();
            c.root.GetComponentsInChildren<Renderer>(false, rends);
            // Measured only from shapes that are actually part of what is shown, so the average is not
            // dragged toward a big invisible mesh.
            int total = 0;
            for (int i = 0; i < rends.Count; i++) total += Count(rends[i], centre, size);
            // Nothing visible leaves ok false, so callers get null.
            if (total <= 0) return;
            // Thins evenly toward MaxPts. A total of 3500 gives step 5, about 700 points; 500
            // gives step 1, every vertex.
            int step = Mathf.Max(1, total / MaxPts);
            Vector3 sum = Vector3.zero;
            for (int r = 0; r < rends.Count; r++)
            {
                Renderer rend = rends[r];
                // The same filter as the count, so sampling never takes a part the count left out.
                if (Count(rend, centre, size) <= 0) continue;
                verts.Clear();
                Matrix4x4 m;
                MeshRenderer mr = rend as MeshRenderer;
                SkinnedMeshRenderer sr = rend as SkinnedMeshRenderer;
                if (mr != null)
                {
                    MeshFilter mf = rend.GetComponent<MeshFilter>();
                    // Vertices of an unreadable mesh cannot be read from script, so that part is
                    // skipped.
                    if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
                    mf.sharedMesh.GetVertices(verts);
                    m = rend.transform.localToWorldMatrix;
                }
                else if (sr != null && sr.sharedMesh != null)
                {
                    if (baked == null) baked = new Mesh();
                    // One baked mesh is reused for every skinned part. A failed bake skips only
                    // that part.
                    try { sr.BakeMesh(baked); } catch { continue; }
                    baked.GetVertices(verts);
                    // Baked points may or may not already carry the renderer's scale: keep whichever
                    // placement lands more of them inside the renderer's bounds.
                    Matrix4x4 a = Matrix4x4.TRS(rend.transform.position, rend.transform.rotation, Vector3.one);
                    Matrix4x4 b = rend.transform.localToWorldMatrix;
                    // A tie keeps the unscaled placement.
                    Matrix4x4 chosen = Inside(rend.bounds, a) >= Inside(rend.bounds, b) ? a : b;
                    m = chosen;
                }
                else continue;
                // The start is staggered per renderer so parts do not all sample the same vertex
                // positions. With step 5, the renderer at index 3 starts at vertex 1.
                int offset = r * 7 % step;
                // The cap can bite when the rounded-down step leaves more than twice MaxPts.
                for (int i = offset; i < verts.Count && c.pts.Count < MaxPts * 2; i += step)
                {
                    Vector3 w = m.MultiplyPoint3x4(verts[i]);
                    c.pts.Add(w);
                    sum += w;
                }
            }
            // Fewer than 24 points is treated as no shape at all.
            if (c.pts.Count < 24) { c.pts.Clear(); return; }
            c.centre = sum / c.pts.Count;
            c.ok = true;
        }

        static Mesh baked;

        static int Inside(Bounds bb, Matrix4x4 m)
        {
            // Grown by 5% of the bounds' diagonal so points on the surface still count as inside.
            bb.Expand(bb.size.magnitude * 0.05f);
            int n = 0;
            // Tests about 40 evenly spread vertices, not all of them.
            for (int i = 0; i < verts.Count; i += Mathf.Max(1, verts.Count / 40))
                if (bb.Contains(m.MultiplyPoint3x4(verts[i]))) n++;
            return n;
        }

        // How many points one part of the body could give up, before taking up any of that budget. A part
        // counts only if something would be drawn for it right now: a disabled or inactive renderer gives
        // nothing, nor do particle effects, trails and lines. Transparent materials are skipped, and so is
        // anything far too big or too far from the body to be part of it.
        static int Count(Renderer r, Vector3 centre, float size)
        {
            if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) return 0;
            if (r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer) return 0;
            Material mat = r.sharedMaterial;
            // A render queue of 2900 or more is taken as transparent.
            if (mat != null && mat.renderQueue >= 2900) return 0;
            Bounds bb = r.bounds;
            // With size 30, a part whose bounds span more than 66, or whose centre is over 45 from
            // the aim point, is dropped.
            if (bb.size.magnitude > size * 2.2f || (bb.center - centre).magnitude > size * 1.5f) return 0;
            SkinnedMeshRenderer sr = r as SkinnedMeshRenderer;
            if (sr != null) return sr.sharedMesh != null ? sr.sharedMesh.vertexCount : 0;
            MeshFilter mf = r.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) return 0;
            return mf.sharedMesh.vertexCount;
        }

        // The middle of the body as shown, or the aim point when nothing is shown.
        internal static Vector3 Centre(UnitRef o)
        {
            Cloud c = Get(o);
            return c == null ? Behemoth.Aim(o) : c.centre;
        }

        // How far, along one direction, the shape extends, and where it gives way to empty space: the
        // distance arms and tentacles are reached along. False where nothing is being shown, or the direction
        // points into nothing the kaiju shows.
        internal static bool Along(UnitRef o, Vector3 from, Vector3 dir, out Vector3 skin)
        {
            skin = from;
            Cloud c = Get(o);
            if (c == null || dir.sqrMagnitude < 1e-8f) return false;
            dir.Normalize();
            float best = -1f, bestScore = -2f, bestLen = 0f;
            for (int i = 0; i < c.pts.Count; i++)
            {
                Vector3 d = c.pts[i] - from;
                float len = d.magnitude;
                if (len < 0.0001f) continue;
                float align = Vector3.Dot(d, dir) / len;
                // A dot of 0.93 is a cone of about 22 degrees. The farthest point inside it marks
                // the skin.
                if (align > 0.93f && len > best) best = len;     // any point this way at all
                // Also tracks the single best-aligned point, as a fallback.
                if (align > bestScore) { bestScore = align; bestLen = len; }
            }
            if (best > 0f) { skin = from + dir * best; return true; }
            // A dot of 0.75 is about 41 degrees; beyond that, nothing lies this way.
            if (bestScore > 0.75f) { skin = from + dir * bestLen; return true; }   // nothing cleanly this way: settle for the closest line
            return false;
        }

        // Pushes a point out of the shape until it stands at least the margin beyond its skin; returns how far
        // it was moved.
        internal static float Out(UnitRef o, ref Vector3 p, float margin)
        {
            Cloud c = Get(o);
            if (c == null) return 0f;
            Vector3 d = p - c.centre;
            float dist = d.magnitude;
            // A point at the centre has no direction to be pushed along.
            if (dist < 0.001f) return 0f;
            Vector3 skin;
            if (!Along(o, c.centre, d / dist, out skin)) return 0f;   // no shape this way
            float need = (skin - c.centre).magnitude + margin;
            if (dist >= need) return 0f;
            // Example: skin 10 from the centre, margin 2, point at 7. It moves to 12 and 5 is
            // returned.
            p = c.centre + d / dist * need;
            return need - dist;
        }
    }
}
