using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace FennoVio
{
    // A fading, tinted copy of a mesh, gone once its life is up.
    internal class HyGhost : MonoBehaviour
    {
        private Renderer rend; private MaterialPropertyBlock mpb;
        private Color tint; private float age, life;
        private Mesh own;                       // our own copy, never the shared one
        public static void Spawn(Mesh mesh, bool copy, Vector3 pos, Quaternion rot,
            Vector3 scale, Color tint, float life)
        {
            if (mesh == null) return;
            var go = new GameObject("TAE_Ghost")
            {
                transform = { position = pos, rotation = rot, localScale = scale }
            };
            var g = go.AddComponent<HyGhost>();
            // With copy set the ghost draws a mesh of its own, destroyed with it;
            // otherwise it shares the given one and never changes it.
            if (copy) { g.own = Instantiate(mesh); g.own.hideFlags = HideFlags.HideAndDontSave; }
            go.AddComponent<MeshFilter>().sharedMesh = copy ? g.own : mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Mats.Alpha;
            Fx.NoShadow(mr);
            g.rend = mr; g.mpb = new MaterialPropertyBlock();
            // The floor on life keeps age / life finite. Alpha falls linearly, so with life 2 the
            // alpha at age 0.5 is 0.75 of tint.a.
            g.tint = tint; g.life = Mathf.Max(0.05f, life); g.Paint();
        }
        private void Paint()
        {
            // MaterialPropertyBlock colours this renderer alone without making a new instance of
            // the shared material.
            var c = tint; c.a = tint.a * (1f - age / life);
            mpb.SetColor(Mats.ColorId, c);
            rend.SetPropertyBlock(mpb);
        }
        private void Update()
        {
            // Unscaled time, so ghosts fade even while the game is paused or slowed.
            age += Time.unscaledDeltaTime;
            if (age >= life) { Destroy(gameObject); return; }
            Paint();
        }
        /// <summary>
        /// Only the copy is destroyed; a shared mesh is left to whoever owns it.
        /// </summary>
        private void OnDestroy() { if (own != null) Destroy(own); }
    }

    // Keeps a head on its neck: within a distance band from the root and inside
    // a cone about the neck's axis.
    internal static class Neck
    {
        public static void Keep(ref Vector3 head, ref Vector3 vel, Vector3 root,
            Vector3 axis, float min, float max, float degrees)
        {
            Vector3 from = head - root;
            float r = from.magnitude;
            // A head sitting on the root has no direction, so the axis is used.
            Vector3 dir = Aim(r > 0.0001f ? from / r : axis, axis, degrees);
            // Example: with min 2 and max 5, a head 7 away is pulled back to 5.
            float want = Mathf.Clamp(r, min, max);
            Vector3 kept = root + dir * want;
            Vector3 shove = kept - head;
            // A head already inside the band and cone is left as it is, and vel is untouched.
            if (shove.sqrMagnitude < 1e-8f) return;
            Vector3 back = shove.normalized;
            // Motion running against the correction is dropped.
            float push = Vector3.Dot(vel, back);
            // Only the part of vel that points against the correction is removed. With back
            // (1,0,0) and vel (-3,2,0), push is -3 and vel becomes (0,2,0).
            if (push < 0f) vel -= back * push;
            head = kept;
        }

        // Heading toward a local point, clamped to the limit. Near straight
        // behind, the head keeps the side it already leans to, and the sweep
        // narrows toward the back.
        public static float Yaw(Vector3 local, float current, float limit)
        {
            // A point straight above, below or at the head gives no heading, so only the current
            // one is clamped.
            if (new Vector2(local.x, local.z).magnitude < 1e-4f)
                return Mathf.Clamp(current, -limit, limit);
            float raw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            // Past 150 degrees the sign of Atan2 flips across straight back, so the head keeps its
            // current side rather than swinging across. Within 3 degrees of centre, the target's
            // own side is used.
            if (Mathf.Abs(raw) > 150f)
                raw = (Mathf.Abs(current) > 3f ? Mathf.Sign(current) : Mathf.Sign(raw))
                    * Mathf.Abs(raw);
            float want = Mathf.Clamp(raw, -limit, limit);
            // The sweep shrinks from full at 125 degrees to 0.45 at 180. For example, with limit
            // 90 and raw 160, side is 0.636 and the result is 90 × 0.65 = 58.5.
            float side = Mathf.InverseLerp(125f, 180f, Mathf.Abs(raw));
            return want * (1f - 0.55f * side);
        }

        public static float Pitch(Vector3 local, float up, float down)
        {
            float flat = new Vector2(local.x, local.z).magnitude;
            if (flat < 1e-4f && Mathf.Abs(local.y) < 1e-4f) return 0f;
            // A point above gives a negative pitch, clamped by up, and a point below gives a
            // positive one, clamped by down. For example, local (0,1,1) gives -45.
            float pitch = -Mathf.Atan2(local.y, flat) * Mathf.Rad2Deg;
            if (local.z < 0f)   // the far side, where the head has the least sweep
                pitch *= Mathf.Lerp(1f, 0.6f, Mathf.Clamp01(-local.z / Mathf.Max(1e-4f, local.magnitude)));
            return Mathf.Clamp(pitch, -up, down);
        }

        // Pulls a direction inside a cone of the given half-angle about the axis.
        public static Vector3 Aim(Vector3 dir, Vector3 axis, float degrees)
        {
            if (dir.sqrMagnitude < 1e-8f) return axis;
            dir = dir.normalized;
            float need = Mathf.Cos(degrees * Mathf.Deg2Rad);
            float dot = Vector3.Dot(dir, axis);
            if (dot >= need) return dir;
            // side is dir's part perpendicular to the axis, so the result lies on the cone's edge
            // in the plane of dir and axis. The axis is taken as unit length.
            Vector3 side = dir - axis * dot;
            // When dir points exactly opposite the axis there is no such plane, so any
            // perpendicular is used, built from a reference that is not near the axis.
            if (side.sqrMagnitude < 1e-6f)
                side = Vector3.Cross(axis, Mathf.Abs(axis.y) > 0.9f
                    ? Vector3.right : Vector3.up);
            side = side.normalized;
            // Max keeps rounding from giving the root of a negative number.
            float sin = Mathf.Sqrt(Mathf.Max(0f, 1f - need * need));
            return (axis * need + side * sin).normalized;
        }
    }

    // Shared checks for when several giants are on the map at once.
    internal static class Titans
    {
        internal static UnitRef Viewer;
        private static int count;

        // Tells the marked unit, and whoever listens for beams, that one is coming.
        public static void Warn(UnitRef mark, UnitRef attacker, Vector3 from)
        {
            if (attacker != null)
            {
                Silk.BeamTried(attacker);
                KaijuStatus.NoteBeam(attacker);
            }
            Mothra.BeamSeen(mark, attacker, from);
            SpaceGodzilla.BeamSeen(mark, attacker, from);
            Biollante.BeamSeen(mark, attacker, from);
            Destoroyah.BeamSeen(mark, attacker, from);
            // A null mark still reaches the listeners above. Only the first matching field hears
            // the warning.
            if (mark == null) return;
            if (mark.levi != null) mark.levi.BeamWarning(attacker, from);
            else if (mark.phoenix != null) mark.phoenix.BeamWarning(attacker, from);
            else if (mark.mech != null) mark.mech.BeamWarning(attacker, from);
            else if (mark.orga != null) mark.orga.BeamWarning(attacker, from);
            else if (mark.gigan != null) mark.gigan.BeamWarning(attacker, from);
        }

        // Who is dodging a beam at the mark right now: a wing caught in it first,
        // else the mark itself if it is evading.
        public static IBeamEvader Evader(UnitRef mark)
        {
            // The wing check runs before the null check, so it is asked even for a null mark.
            IBeamEvader wing = MothraScales.Catch(Combat.Actor, mark);
            if (wing != null) return wing;
            if (mark == null) return null;
            if (mark.levi != null && mark.levi.Evading) return mark.levi;
            if (mark.phoenix != null && mark.phoenix.Evading) return mark.phoenix;
            if (mark.mech != null && mark.mech.Evading) return mark.mech;
            if (mark.orga != null && mark.orga.Evading) return mark.orga;
            if (mark.gigan != null && mark.gigan.EvadeNow()) return mark.gigan;
            if (mark.mothra != null && mark.mothra.EvadeNow()) return mark.mothra;
            if (mark.sgod != null && mark.sgod.EvadeNow()) return mark.sgod;
            return null;
        }

        // Whether two points are far enough apart on the flat for beams to clash.
        public static bool ClashRoom(Vector3 a, Vector3 b, float floor = 0f)
        {
            // Without a bound config entry 30 is used; floor can only raise the gap. For example,
            // floor 40 with config 30 gives 40.
            float gap = Mathf.Max(floor, Plugin.BeamClashMinDistance != null
                ? Plugin.BeamClashMinDistance.Value : 30f);
            return Hydra.Flat(a, b) >= gap;
        }

        /// <summary>
        /// Starting at -10 makes the first read count at once.
        /// </summary>
        private static float countT = -10f;
        // Giants alive: not dead, with a unit, and big enough. Counted once a
        // second; a count a second stale changes nothing.
        public static int Count
        {
            get
            {
                if (Time.unscaledTime - countT >= 1f)
                {
                    countT = Time.unscaledTime;
                    int n = 0;
                    try
                    {
                        var all = Game.Units;
                        for (int i = 0; i < all.Count; i++)
                        {
                            var u = all[i];
                            if (u == null || u.unit == null || u.Dead) continue;
                            if (u.Giant || Hydra.SizeOf(u) >= 3.5f) n++;
                        }
                    }
                    catch { }
                    // If walking the units throws, the count keeps what was tallied before the
                    // throw.
                    count = n;
                }
                return count;
            }
        }

        // The size of one eruption: full with one giant about, shared out as
        // more come in, never below 0.3.
        public static float Smoke
        {
            get
            {
                int n = Count;
                // Example: three giants give 1 / 1.7 = 0.59, and from eight on the result stays at
                // 0.3.
                return n > 1 ? Mathf.Max(0.3f, 1f / (1f + 0.35f * (n - 1))) : 1f;
            }
        }

        // Half a giant's body width.
        private static float Girth(UnitRef o)
        {
            // The first matching field wins, and a unit with none gets 0.
            if (o.hydra    != null) return 4.2f * o.hydra.Scale;
            if (o.beast    != null) return 3.6f * o.beast.Scale;
            if (o.levi     != null) return 3.4f * o.levi.Scale;
            if (o.phoenix  != null) return 2.6f * o.phoenix.Scale;
            if (o.mech     != null) return 3.2f * o.mech.Scale;
            if (o.orga     != null) return 3.6f * o.orga.Scale;
            if (o.gigan    != null) return 3f * o.gigan.Scale;
            if (o.mothra   != null) return 1.4f * o.mothra.Scale;
            if (o.sgod     != null) return 3.4f * o.sgod.Scale;
            if (o.bio      != null) return 6.2f * o.bio.Scale;
            return o.ext != null ? o.ext.Room : 0f;   // giant bodies carry their own girth
        }

        // Keep one giant's body outside every other grounded giant, by spacing
        // their feet. Returns the pushed position.
        public static Vector3 Apart(UnitRef self, Vector3 at, float girth, float dt)
        {
            var all = Game.Units;
            for (int i = 0; i < all.Count; i++)
            {
                var o = all[i];
                if (o == null || o == self || o.unit == null || o.Dead) continue;
                if (!o.Giant) continue;   // giant bodies only
                if (o.hydra    != null && o.hydra.Aloft)    continue;     // they fly past it
                if (o.phoenix  != null && o.phoenix.Aloft)  continue;
                if (o.orga     != null && o.orga.Aloft)     continue;
                if (o.mothra   != null && o.mothra.Aloft)   continue;
                if (o.sgod     != null && o.sgod.Aloft)     continue;
                if (o.bio      != null && o.bio.Buried)     continue;
                if (o.ext      != null && o.ext.Aloft) continue;
                Vector3 ahead = at - Behemoth.Foot(o);
                // Height is ignored, so giants standing at different levels are still spaced.
                ahead.y = 0f;
                float want = girth + Girth(o);
                float d = ahead.magnitude;
                // Pushes add up in list order, and each later check uses the position already
                // moved.
                if (d >= want) continue;
                // A giant exactly on the other's foot is pushed along +x.
                Vector3 outward = d > 0.01f ? ahead / d : Vector3.right;
                Vector3 side = Vector3.Cross(Vector3.up, outward);
                // The fraction 1 - e^(-5dt) keeps the push the same at any frame rate. At 60 fps
                // it is about 0.08, so an overlap of 2 moves 0.16 this frame.
                float shift = (want - d) * (1f - Mathf.Exp(-5f * dt));
                // The sideways slide runs along up × outward, which points opposite ways for each
                // of the two giants, so a pair turns around each other.
                at += outward * shift + side * (shift * 0.6f);
            }
            return at;
        }
    }

    internal class HyRock : MonoBehaviour
    {
        private static Mesh mesh;
        private IKaiju owner;            // who threw it
        private Vector3 vel, spin; private float size, age, dmg;

        public static void Launch(IKaiju owner, Vector3 at, Vector3 vel, float size, float dmg = 0f)
        {
            // Built once and shared by every slab, so a slab never destroys it.
            if (mesh == null)
            {
                var b = new MB(); b.Begin();
                b.PrismY(-0.5f, 0.5f, 0.5f, 0.42f, 0.36f, 0.5f, 5,
                    new Color(0.42f, 0.36f, 0.30f), new Color(0.30f, 0.26f, 0.22f),
                    true, 0.8f, 0f);
                b.End(true);
                mesh = b.ToMesh("tae_slab");
            }
            var go = new GameObject("TAE_Slab")
            {
                transform =
                {
                    position = at,
                    rotation = Random.rotation,
                    localScale = new Vector3(size, size * Random.Range(0.45f, 0.9f),
                        size * Random.Range(0.7f, 1.2f))
                }
            };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = (Renderer)go.AddComponent<MeshRenderer>();
            r.sharedMaterial = Mats.Solid2;
            Fx.NoShadow(r);
            var t = go.AddComponent<HyRock>();
            t.owner = owner; t.vel = vel; t.size = size; t.dmg = dmg;
            t.spin = Random.onUnitSphere * Random.Range(200f, 520f);
        }

        private void Update()
        {
            // Scaled time: slabs stop while the game is paused, unlike ghosts.
            float dt = Time.deltaTime;
            age += dt;
            vel += Physics.gravity * dt;
            transform.position += vel * dt;
            transform.Rotate(spin * dt, Space.Self);

            Vector3 p = transform.position;
            // No hits in the first 0.1 s, and none without an owner or damage.
            if (age > 0.1f && owner != null && dmg > 0f)
            {
                var hit = owner.FoeAt(p, 0.5f * size, null);
                if (hit != null)
                {
                    Vector3 f = vel; f.y = 0f;
                    // Knockback is 8 along the flat direction of travel plus 4 up. A slab falling
                    // straight down pushes along world forward.
                    owner.Hurt(hit, dmg, (f.sqrMagnitude > 1e-4f ? f.normalized : Vector3.forward) * 8f + Vector3.up * 4f);
                    Burst(p);
                    // Burst destroys the slab, and returning stops a second Burst this frame.
                    return;
                }
            }
            Vector3 sg, sn;
            // The ground is probed from 2 above, only while falling after 0.15 s. The slab lands
            // once its centre is within a quarter of its size of the ground.
            if (age > 0.15f && vel.y < 0f && Fx.TryGround(p + Vector3.up * 2f, 8f, out sg, out sn)
                && p.y <= sg.y + 0.25f * size)
            {
                Burst(sg);
                return;
            }
            // Slabs that never land are removed after 7 s.
            if (age > 7f) Destroy(gameObject);
        }

        private void Burst(Vector3 p)
        {
            Fx3D.DustPuff(p + Vector3.up * 0.2f, 1.2f * size);
            Fx3D.Pebbles(p + Vector3.up * 0.1f, Vector3.up, 3, 5f, Mathf.Max(0.5f, size));
            Sfx.Play(Sfx.Thump, p, 0.4f, 1.2f);
            Destroy(gameObject);
        }
    }

    // A detached close-up: two extra cameras that look at the two beam eyes. It
    // owns its own cameras and tears itself away, so it never has to belong to
    // the beam that spawned it and never leaves a GameObject behind.
    internal class EyeCinema : MonoBehaviour
    {
        private static EyeCinema active;
        public static bool Active { get { return active != null; } }

        private Camera camA, camB;
        private System.Func<Vector3> eyeA, outA, eyeB, outB;
        private float age, life, scale;

        // Nothing is built while the option is off or another close-up runs.
        public static void Begin(System.Func<Vector3> eyeA, System.Func<Vector3> outA,
            System.Func<Vector3> eyeB, System.Func<Vector3> outB, float seconds, float scale)
        {
            // Only one close-up runs at a time.
            if (active != null || !Plugin.BeCinema.Value) return;
            var main = ScreenFx.Cam;
            if (main == null) return;
            var go = new GameObject("TAE_EyeCinema");
            var boss = go.AddComponent<EyeCinema>();
            boss.eyeA = eyeA; boss.outA = outA; boss.eyeB = eyeB; boss.outB = outB;
            boss.life = seconds; boss.scale = scale;
            try
            {
                // Two cameras drawn as bands across the screen, one per eye.
                boss.camA = boss.MakeCam("eyeA", main, main.depth + 22f,
                    new Rect(0f, 0.54f, 1f, 0.30f));
                boss.camB = boss.MakeCam("eyeB", main, main.depth + 23f,
                    new Rect(0f, 0.16f, 1f, 0.30f));
                // Place runs inside the try, so an eye delegate that throws cancels the build.
                boss.Place();
            }
            catch (Exception e)
            {
                Plugin.WarnOnce("eyecinema", "Eye close-ups unavailable: " + e);
                Destroy(go);
                return;
            }
            // active is set last, so a failed build leaves none recorded.
            active = boss;
        }

        private Camera MakeCam(string name, Camera main, float depth, Rect rect)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var c = go.AddComponent<Camera>();
            c.CopyFrom(main);
            c.depth = depth;
            c.targetTexture = null;   // draw to the screen, not into the main camera's texture
            c.rect = rect;
            // An inset does not need the main camera's HDR, MSAA or occlusion culling.
            c.allowHDR = false;
            c.allowMSAA = false;
            c.useOcclusionCulling = false;
            c.fieldOfView = 24f;             // narrow: an eye, not a scene
            c.nearClipPlane = 0.1f;
            return c;
        }

        /// <summary>
        /// Only the close-up recorded as active clears the slot.
        /// </summary>
        private void OnDestroy() { if (active == this) active = null; }

        private void Place()
        {
            // Closes in on the eyes over the first part of its life.
            float dist = Mathf.Lerp(7f, 2.6f, Fx.Out(age / Mathf.Max(0.1f, life * 0.6f))) * scale;
            Put(camA, eyeA(), outA(), dist);
            Put(camB, eyeB(), outB(), dist);
        }

        private static void Put(Camera c, Vector3 eye, Vector3 outward, float dist)
        {
            if (c == null) return;
            if (outward.sqrMagnitude < 1e-4f) outward = Vector3.forward;
            outward.Normalize();
            // A jitter of 1 percent of the distance, new each frame.
            c.transform.position = eye + outward * dist + Random.insideUnitSphere * (0.01f * dist);
            c.transform.rotation = Quaternion.LookRotation(-outward, Vector3.up);
        }

        private void LateUpdate()
        {
            age += Time.unscaledDeltaTime;
            if (age >= life) { Destroy(gameObject); return; }
            try { Place(); }
            catch (Exception e) { Plugin.WarnOnce("eyecinemarun", "Eye close-ups stopped: " + e); Destroy(gameObject); }
        }
    }

    // Draws a giant's visual root scaled about a point for one frame and gives
    // the scale and position back at the end of that frame.
    internal class KaijuSqueeze : MonoBehaviour
    {
        /// <summary>
        /// One shared host is made on first use and kept across scene loads.
        /// </summary>
        private static KaijuSqueeze inst;

        internal static Transform RootOf(UnitRef o)
        {
            if (o == null) return null;
            if (o.beast    != null) return o.beast.VisualRoot;
            if (o.hydra    != null) return o.hydra.VisualRoot;
            if (o.levi     != null) return o.levi.VisualRoot;
            if (o.phoenix  != null) return o.phoenix.VisualRoot;
            if (o.mech     != null) return o.mech.VisualRoot;
            if (o.orga     != null) return o.orga.VisualRoot;
            if (o.gigan    != null) return o.gigan.VisualRoot;
            if (o.mothra   != null) return o.mothra.VisualRoot;
            if (o.sgod     != null) return o.sgod.VisualRoot;
            if (o.bio      != null) return o.bio.VisualRoot;
            if (o.ext      != null) return o.ext.VisualRoot;
            return null;
        }
        internal static void Squeeze(UnitRef o, Vector3 about, Vector3 scale)
        { Squeeze(o, about, scale, about); }

        // The point "about" of the root is placed at moveTo while scaled.
        internal static void Squeeze(UnitRef o, Vector3 about, Vector3 scale, Vector3 moveTo)
        {
            Transform root = RootOf(o);
            if (root == null) return;
            if (inst == null)
            {
                var go = new GameObject("TAE_Squeeze");
                DontDestroyOnLoad(go);
                inst = go.AddComponent<KaijuSqueeze>();
            }
            inst.jobs.Add(new Job { root = root, about = about, scale = scale, moveTo = moveTo });
        }

        private readonly List<Job> jobs = new List<Job>(4);
        private static readonly WaitForEndOfFrame endOfFrame = new WaitForEndOfFrame();
        private struct Job { public Transform root; public Vector3 about, scale, moveTo; }

        private void LateUpdate()
        {
            if (jobs.Count == 0) return;
            for (int i = 0; i < jobs.Count; i++)
            {
                // root = moveTo - s .* about
                var j = jobs[i];
                // Roots destroyed since they were queued are skipped.
                if (j.root == null) continue;
                j.root.localScale = j.scale;
                // Example: about (0,1,0), scale (1,0.5,1) and moveTo (0,1,0) put the root at
                // (0,0.5,0).
                j.root.position   = j.moveTo - Vector3.Scale(j.scale, j.about);
            }
            // A copy is passed because jobs is cleared and refilled before the coroutine resumes.
            StartCoroutine(GiveBack(new List<Job>(jobs)));
            jobs.Clear();
        }

        private IEnumerator GiveBack(List<Job> done)
        {
            // This waits until the frame has been drawn, so the squeeze shows in this one picture
            // only.
            yield return endOfFrame;
            for (int i = 0; i < done.Count; i++)
            {
                if (done[i].root == null) continue;
                done[i].root.localScale = Vector3.one;
                done[i].root.position   = Vector3.zero;
            }
        }
    }
}
