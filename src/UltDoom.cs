/*
 * Combat effects for giant units: doom marks that settle a target's leftover health as harm,
 * lingering fire with harm over time, thrown arcs, a material glow fed frame by frame, a battle
 * timer and a watcher that lays wound marks after sharp health losses, plus rest-pose data and a
 * colour palette. UltDoom and BattleClock each run from one lazily created object kept across
 * scene loads, with their state in static fields. Flung keeps a static table keyed by unit id, so
 * a unit has at most one held throw. Afire and Flung live on their own objects, read the unit's
 * position every frame, and destroy themselves once the unit is gone or their time runs out.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    /// <summary>
    /// Targets an ultimate has marked to fall. A mark ends when its striker dies, stops
    /// pressing, or twelve seconds pass; the health the target still holds above the
    /// share it was left with is then handed over as harm from the striker.
    /// </summary>
    internal sealed class UltDoom : MonoBehaviour
    {
        /// <summary>
        /// Marks shared by every caller; the single runner walks them in Update.
        /// </summary>
        static readonly List<D> doomed = new List<D>();
        static UltDoom runner;

        /// <summary>
        /// One mark: by is the striker, t the target, left the lowest share of max health asked
        /// for, first the time the mark was laid and last the time of the latest Add for it.
        /// </summary>
        sealed class D
        {
            public UnitRef by, t;
            public float left, first, last;
        }

        /// <summary>
        /// Creates the persistent runner on first use. A target already marked keeps its first
        /// striker and start time; only the lowest share is kept and the striker's press time is
        /// refreshed, so repeated calls keep the mark alive.
        /// </summary>
        internal static void Add(UnitRef by, UnitRef t, float leftOfMax)
        {
            if (runner == null) { var o = new GameObject("TAE_UltDoom"); DontDestroyOnLoad(o); runner = o.AddComponent<UltDoom>(); }
            for (int i = 0; i < doomed.Count; i++)
                if (doomed[i].t == t)
                { doomed[i].left = Mathf.Min(doomed[i].left, leftOfMax); doomed[i].last = Time.time; return; }
            doomed.Add(new D { by = by, t = t, left = leftOfMax, first = Time.time, last = Time.time });
        }

        internal static bool Doomed(UnitRef t)
        {
            for (int i = 0; i < doomed.Count; i++) if (doomed[i].t == t) return true;
            return false;
        }

        void Update()
        {
            // Walks backwards so RemoveAt does not skip the next mark.
            for (int i = doomed.Count - 1; i >= 0; i--)
            {
                var d = doomed[i];
                // A target that is gone or already dead is dropped with no harm handed over.
                if (d.t == null || d.t.unit == null || d.t.Dead) { doomed.RemoveAt(i); continue; }
                bool temperDead = d.by == null || d.by.unit == null || d.by.Dead;
                // A striker who stops calling Add counts as having let go after 1 s, or after 2 s
                // if Combat.IsSteadfast holds for them.
                bool gave = (Time.time - d.last > 1f && !Combat.IsSteadfast(d.by)) || Time.time - d.last > 2f;
                // The mark stays while the striker lives, keeps pressing and fewer than 12 s have
                // passed since it was laid; any one of these failing settles it below.
                if (!temperDead && !gave && Time.time - d.first <= 12f) continue;
                doomed.RemoveAt(i);
                // Both values are floored at 1 so the division below cannot be by zero.
                float max = Mathf.Max(1f, d.t.MaxHealth), pool = Mathf.Max(1f, KaijuOps.Pool(d.t));
                // A share under 0.1 hands the whole pool over. Otherwise only the pool above left
                // * max is passed, as a fraction: with max 1000, left 0.3 and pool 500, the
                // fraction is 1 - 300/500 = 0.4. If the pool is already at or below 300, nothing
                // is handed over.
                if (d.left < 0.1f) KaijuOps.Share(d.by, d.t, 1f);
                else if (pool > d.left * max) KaijuOps.Share(d.by, d.t, Mathf.Clamp01(1f - d.left * max / pool));
            }
        }
    }

    /// <summary>
    /// Lingering fire on a unit: embers, sparks and smoke in the style of the blast that
    /// set it, with optional harm over time while it burns.
    /// </summary>
    internal sealed class Afire : MonoBehaviour
    {
        /// <summary>
        /// by is the one who set the fire and is credited with its harm; who is the burning unit.
        /// </summary>
        UnitRef by, who;
        BlastKind style;
        float life, age;
        /// <summary>
        /// fx counts down to the next burst of particles and tick to the next dose of harm; dot is
        /// harm per second.
        /// </summary>
        float fx, dot, tick;
        float size;

        /// <summary>
        /// Lays no fire on a missing, dead or warded unit. The new object is not parented to the
        /// unit; Update follows it by reading Ultimate.Mid each frame.
        /// </summary>
        internal static void On(UnitRef by, UnitRef who, float seconds, BlastKind style,
                                float dotOfLeft = 0f, float dotUnit = 0f)
        {
            if (who == null || who.unit == null || who.Dead || Ultimate.Warded(who)) return;
            var a = new GameObject("TAE_Afire").AddComponent<Afire>();
            a.by = by;
            a.who = who;
            a.life = seconds;
            a.style = style;
            // Giants burn over an area sized from their girth, at least 2; any other unit uses a
            // fixed 0.6.
            a.size = who.Giant ? Mathf.Max(2f, KaijuOps.Girth(who) * 0.8f) : 0.6f;
            // For giants, dotOfLeft is spread over the burn time, with the time floored at 0.5 s:
            // 0.3 over 6 s gives 0.05 per second. Other units take dotUnit per second as given.
            a.dot = who.Giant ? dotOfLeft / Mathf.Max(0.5f, seconds) : dotUnit;
        }

        void Update()
        {
            if (who == null || who.unit == null || who.Dead) { Destroy(gameObject); return; }
            float dt = Time.deltaTime;
            age += dt;
            // The fire ends once its age passes life; a life of 0 ends it on its first frame.
            if (age > life) { Destroy(gameObject); return; }
            // Fraction of the burn still to come, from 1 down to 0.
            float left = 1f - age / life;
            // Each burst starts at a random point within 0.6 of the fire's size around the unit's
            // middle.
            var at = Ultimate.Mid(who) + Random.insideUnitSphere * size * 0.6f;

            fx -= dt;
            if (fx <= 0f)
            {
                // Bursts come every 0.05 s on giants and every 0.1 s on other units. Since fx
                // starts at 0, the first burst comes on the first frame.
                fx = who.Giant ? 0.05f : 0.1f;
                // Embers and heat while the fire is strong; smoke for as long as it holds.
                if (left > 0.35f)
                {
                    // The style picks the particle kind; any style other than Atomic and Electric
                    // falls to Embers, with Plasma passed as a flag.
                    if (style == BlastKind.Atomic) Fx3D.AtomicEmbers(at, 3, size * 0.5f);
                    else if (style == BlastKind.Electric)
                    {
                        Fx3D.Sparks(at, Vector3.up, 3, 6f, Color.white, new Color(1f, .85f, .4f), .04f);
                        if (Random.value < .3f)
                            Glyphs.Bolt(at, at + Random.onUnitSphere * size, .06f * size,
                                        Pal.A(new Color(1f, .85f, .35f), .8f), Color.white, .3f * size, 0, .06f, 0);
                    }
                    else Fx3D.Embers(at, 3, size * 0.5f, style == BlastKind.Plasma);
                    // Heat tint by style, bluish for Atomic, pale yellow for Electric and orange
                    // otherwise, used for the rising heat puff.
                    var heat = style == BlastKind.Atomic ? new Color(.35f, .75f, 1f)
                             : style == BlastKind.Electric ? new Color(1f, .9f, .6f)
                             : new Color(1f, .5f, .12f);
                    Fx3D.Puff(at, Vector3.up * (2f + size), 0.4f * size, 1.1f * size,
                              0.45f, heat, new Color(0.25f, 0.1f, 0.05f), true);
                }
                var smoke = style == BlastKind.Electric ? new Color(.75f, .75f, .78f) : new Color(.30f, .29f, .30f);
                Fx3D.Puff(at + Vector3.up * size * 0.4f, Vector3.up * (1.5f + size * 0.6f),
                          0.35f * size, 1.4f * size, 0.9f, smoke, new Color(.12f, .12f, .13f), false);
            }

            // A fire with no harm set only shows effects.
            if (dot <= 0f) return;
            tick -= dt;
            if (tick > 0f) return;
            // Harm is dealt in half-second doses, each worth half of dot. tick starts at 0, so the
            // first dose lands on the first frame.
            tick = 0.5f;
            if (who.Giant)
            {
                // A giant with a gigan takes its share at half; others bleed it.
                if (who.gigan != null) KaijuOps.Share(by, who, dot * 0.5f * 0.5f);
                else KaijuOps.Bleed(by, who, dot * 0.5f);
            }
            else who.Damage(dot * 0.5f, Vector3.up, by);
        }
    }

    /// <summary>
    /// A giant thrown along an arc: held and posed each frame, then set down at the landing
    /// point. Any drift of its body away from the arc is pushed back through its flex or its
    /// root, easing off towards the landing.
    /// </summary>
    internal sealed class Flung : MonoBehaviour
    {
        UnitRef t;
        /// <summary>
        /// from is the foot position at the throw and to the ground landing point; mid0 is the
        /// offset from the foot to the body's middle, carried along the arc so the middle, not the
        /// foot, follows it.
        /// </summary>
        Vector3 from, to, dirN, mid0;
        /// <summary>
        /// desired is where the middle should be this frame and last its value on the frame before,
        /// used to work out speed for the trail.
        /// </summary>
        Vector3 desired, last;
        float age, dur, high, girth, lift;
        float turn, pitchK, trailT;
        /// <summary>
        /// held is true while the throw owns the unit, shifted while a root offset is waiting to be
        /// undone, and warned once the large-drift warning has been logged.
        /// </summary>
        bool held, shifted, warned;
        Transform root;
        BodyFlex flex;

        /// <summary>
        /// Active throws by unit id. Entries are removed only by the Flung that owns them, so a
        /// newer throw for the same id is never dropped by an older one.
        /// </summary>
        static readonly Dictionary<int, Flung> flying = new Dictionary<int, Flung>();
        static readonly WaitForEndOfFrame endOfFrame = new WaitForEndOfFrame();

        internal static bool Flying(UnitRef t)
        {
            // A table entry whose throw has let go does not count as flying.
            return t != null && flying.TryGetValue(t.id, out var f) && f != null && f.held;
        }

        /// <summary>
        /// Starts a throw. Non-giants and dead units are ignored, while units with bio set, units
        /// already flying and units Combat.May refuses are knocked down or left as they are
        /// instead. The direction is flattened to the ground plane, and a zero direction becomes
        /// world forward.
        /// </summary>
        internal static void Send(UnitRef t, Vector3 dir, float dist, float high, float dur)
        {
            if (t == null || t.unit == null || t.Dead || !t.Giant) return;
            dir.y = 0f;
            if (t.bio != null)
            {
                if (dir.sqrMagnitude > 0.0001f) KaijuOps.Floor(t, dir.normalized, 10f);
                return;
            }
            if (Flying(t)) return; // one throw at a time
            if (dir.sqrMagnitude < 0.0001f) dir = Vector3.forward;
            dir.Normalize();
            if (!Combat.May(t))
            {
                Plugin.Log.LogInfo("[Flung] " + t.go.name + " could not be thrown (busy): knocked down instead.");
                KaijuOps.Floor(t, dir, 10f);
                return;
            }
            // The unit is bound before KaijuOps.Take is tried, and the foot and middle are read at
            // that point to seed the arc.
            Combat.Bind(t, Combat.Kind.Hold);
            var bagFrom = Behemoth.Foot(t);
            var mid0 = Ultimate.Mid(t);
            if (!KaijuOps.Take(t))  // a body that cannot be taken up is knocked down instead
            {
                Plugin.Log.LogInfo("[Flung] " + t.go.name + " could not be taken up: knocked down instead.");
                KaijuOps.Floor(t, dir, 10f);
                return;
            }
            var f = new GameObject("TAE_Flung").AddComponent<Flung>();
            f.t = t;
            f.girth = KaijuOps.Girth(t);
            f.root = KaijuSqueeze.RootOf(t);
            // Lift grows with girth, clamped: girth 6 gives 3, girth 20 gives 6 and girth 2 gives
            // 1.8.
            f.lift = 3f * Mathf.Clamp(f.girth / 6f, 0.6f, 2f);
            f.from = bagFrom;
            f.mid0 = mid0 - bagFrom;
            f.dirN = dir;
            // Duration is kept within 0.9 to 2.2 s, and the peak height within 1.5 to 7 girths.
            f.dur = Mathf.Clamp(dur, 0.9f, 2.2f);
            f.high = Mathf.Clamp(high, f.girth * 1.5f, f.girth * 7f);
            // Lands at least 3 girths away, or at 0.8 of the asked distance if that is further.
            // The ground is probed from 60 above the point over a reach of 120.
            var landAt = bagFrom + dir * Mathf.Max(f.girth * 3f, dist * 0.8f);
            f.to = Fx.Ground(landAt + Vector3.up * 60f, 120f, out _);
            // A random spin direction, plus a pitch swing of 0.6 to 1 in a random sign.
            f.turn = Random.value < .5f ? -1f : 1f;
            f.pitchK = Random.Range(.6f, 1f) * (Random.value < .5f ? -1f : 1f);
            f.held = true;
            f.last = mid0;
            flying[t.id] = f;
            // Only units with no mech get a loose body flex, lasting 0.4 s past the throw.
            if (t.mech == null)
            {
                f.flex = BodyFlex.On(t, f.dur + 0.4f);
                if (f.flex != null) f.flex.Loose(0.9f, 0.3f);
            }
            KaijuOps.Cry(t, mid0, 1f);
        }

        /// <summary>
        /// Point on the arc for q from 0 to 1: a straight line from start to landing plus a
        /// parabola, 4·high·q·(1−q), which is 0 at both ends and equal to high at q = 0.5. The lift
        /// term is scaled by 1 minus Fx.SS(0.85, 1, q).
        /// </summary>
        Vector3 Arc(float q)
        {
            return Vector3.Lerp(from, to, q) + Vector3.up * (4f * high * q * (1f - q) + lift * (1f - Fx.SS(0.85f, 1f, q)));
        }

        void Update()
        {
            // Ends the throw if the unit is gone, dead or has been let go.
            if (t == null || t.unit == null || t.Dead || !held) { Done(); return; }
            float dt = Time.deltaTime;
            age += dt;
            float q = Mathf.Clamp01(age / dur);
            var at = Arc(q);
            // The spin reaches one full turn in the chosen direction; the pitch swings through one
            // sine cycle whose size shrinks to 0 as q reaches 1.
            var twist = turn * 360f * Fx.SS(0.08f, 0.9f, q);
            var pitch = pitchK * 35f * Mathf.Sin(q * Mathf.PI * 2f) * (1f - q);
            // The hold is bound again every frame.
            Combat.Bind(t, Combat.Kind.Hold);
            // Where the body's middle should be this frame; it is held there and the flex pivots around it.
            desired = at - Vector3.up * (lift * (1f - Fx.SS(0.85f, 1f, q))) + mid0;
            KaijuOps.Hold(t, desired, twist, pitch);
            if (flex != null) flex.Pivot(desired);
            trailT -= dt;
            // Trail puffs come every 0.05 s only between q 0.05 and 0.95 and drift opposite the
            // frame's speed; dt is floored so a zero frame cannot divide by zero.
            if (trailT <= 0f && q > 0.05f && q < 0.95f)
            {
                trailT = 0.05f;
                var spd = (desired - last) / Mathf.Max(0.0001f, dt);
                Fx3D.Puff(desired, -spd * 0.08f, girth * 0.4f, girth * 1.1f, 0.7f,
                          new Color(0.35f, 0.35f, 0.37f, 0.6f), new Color(0.15f, 0.15f, 0.15f, 0f), false);
            }
            last = desired;
            // Land runs before Done, because Done destroys this object.
            if (q >= 1f) { Land(); Done(); }
        }

        /// <summary>
        /// Runs after the frame's animation so that drift measures where the body really ended up.
        /// </summary>
        void LateUpdate()
        {
            if (!held || t == null || t.unit == null || root == null) return;
            // The correction relaxes towards the end of the throw.
            float q = Mathf.Clamp01(age / dur);
            var drift = desired - Ultimate.Mid(t);
            // Drift under about 2.45 girths (its square under 6·girth²) is eased off by
            // Fx.SS(0.72, 0.97, q) late in the throw; larger drift is always corrected in full.
            float keep = drift.sqrMagnitude < girth * girth * 6f ? 1f - Fx.SS(0.72f, 0.97f, q) : 1f;
            // Logs only once per throw, when drift passes 4 girths.
            if (!warned && drift.sqrMagnitude > girth * girth * 16f)
            {
                warned = true;
                Plugin.Log.LogWarning("[Flung] " + t.go.name + " drew itself " + drift.magnitude.ToString("0.0") +
                                      " m from its throw (" + drift.ToString("F1") + " at " + q.ToString("0.00") +
                                      "): kept on the arc.");
            }
            drift *= keep;
            if (drift.sqrMagnitude < 0.0001f) return;
            // With a flex the correction goes through it; without one the root is moved by the
            // drift and put back to zero by GiveBack at the end of the frame, with only one
            // GiveBack queued at a time.
            if (flex != null) { flex.Shift(drift); return; }
            root.position = drift;
            if (!shifted) { shifted = true; StartCoroutine(GiveBack()); }
        }

        /// <summary>
        /// Waits for the end of the frame, then puts the root back to zero, so each root offset
        /// lasts only the frame it was set in.
        /// </summary>
        System.Collections.IEnumerator GiveBack()
        {
            yield return endOfFrame;
            shifted = false;
            if (root != null) root.position = Vector3.zero;
        }

        void Land()
        {
            var at = to;
            // Impact strength from the peak height relative to girth, clamped to 0..1: high at 3
            // girths gives 0.6. Above 0.55 the heavier landing sound is picked, and area harm runs
            // from 20 to 60 over a radius of 1.3 girths.
            float speed = Mathf.Clamp01(high / (girth * 5f));
            VfxKit.Impact(at, dirN * 10f + Vector3.down * 20f, Mathf.Max(2f, girth * (0.7f + speed)), GroundHit.Crash);
            Fx3D.DustBlast(at, girth * (0.8f + speed) * Titans.Smoke);
            Fx.GroundCrack(at, Vector3.up, girth * (1.3f + speed), false, false, false);
            KaijuWorld.Hit(at, girth * 1.3f, 20f + 40f * speed, Vector3.down, Harm.Blunt, Blow.Crush);
            Sfx.ThrownLands(at, speed > .55f);
            ScreenFx.Shake(0.6f + 0.6f * speed, 0.3f);
            KaijuOps.Cry(t, Ultimate.Mid(t), 0.8f);
        }

        /// <summary>
        /// Ends the throw whichever way it stops. Only the first call, with the unit still present,
        /// releases the unit with momentum; the later steps clear the table entry, stop the flex,
        /// undo a pending root offset and destroy the object.
        /// </summary>
        void Done()
        {
            if (held && t != null && t.unit != null)
            {
                held = false;
                flying.Remove(t.id);
                // Released with the momentum of the throw.
                var speed = Vector3.Distance(from, to) / Mathf.Max(0.5f, dur);
                KaijuOps.Let(t, dirN * Mathf.Max(8f, speed * 0.5f) + Vector3.down * 6f, true);
            }
            held = false;
            if (t != null && flying.TryGetValue(t.id, out var f) && f == this) flying.Remove(t.id);
            if (flex != null) flex.Stop();
            if (shifted && root != null) root.position = Vector3.zero;
            Destroy(gameObject);
        }

        /// <summary>
        /// Clears this throw's table entry even when the object is destroyed without Done.
        /// </summary>
        void OnDestroy()
        {
            if (t != null && flying.TryGetValue(t.id, out var f) && f == this) flying.Remove(t.id);
        }
    }

    /// <summary>
    /// Makes chosen material groups of a model glow while Want is called each frame, and
    /// fades the glow out once the calls stop.
    /// </summary>
    internal sealed class SkinGlow : MonoBehaviour
    {
        ModelSkin skin;
        int[] groups;
        float until;
        bool lit;
        /// <summary>
        /// now is the glow actually shown and eases towards want; black counts as unlit.
        /// </summary>
        Color now = Color.black, want = Color.black;
        float fade = 1.5f;

        /// <summary>
        /// Returns null without a skin or root. The glow object is parented to root, so it goes
        /// when the root is destroyed; with no groups given, the groups array is empty and nothing
        /// glows.
        /// </summary>
        internal static SkinGlow On(ModelSkin skin, Transform root, params int[] groups)
        {
            if (skin == null || root == null) return null;
            var c = new GameObject("TAE_SkinGlow");
            c.transform.SetParent(root, false);
            var b = c.AddComponent<SkinGlow>();
            b.skin = skin;
            b.groups = groups;
            return b;
        }

        internal void Want(Color c, float fadeOut = 1.5f)
        {
            want = c;
            // Each call holds the glow for only 0.1 s, so it must be repeated every frame to stay
            // lit.
            until = Time.time + 0.1f;
            fade = Mathf.Max(0.05f, fadeOut);
        }

        void LateUpdate()
        {
            if (skin == null) return;
            var target = Time.time < until ? want : Color.black;
            // While wanted, the glow eases in at rate 12. Afterwards the rate is 2.5 / fade, so
            // with the 1.5 s default it is about 1.67 per second. The factor 1 − e^(−rate·dt)
            // keeps the easing the same whatever the frame rate.
            var rise = Time.time < until ? 12f : 1f / fade * 2.5f;
            now = Color.Lerp(now, target, 1f - Mathf.Exp(-rise * Time.deltaTime));
            // Once the colour's channels sum to 0.01 or less, the groups are unglowed once and now
            // snaps to black, so no faint tint is left behind.
            if (now.r + now.g + now.b > 0.01f)
            {
                for (int i = 0; i < groups.Length; i++) skin.GlowGroup(groups[i], now);
                lit = true;
            }
            else if (lit)
            {
                for (int i = 0; i < groups.Length; i++) skin.UnglowGroup(groups[i]);
                lit = false;
                now = Color.black;
            }
        }
    }

    /// <summary>
    /// Keeps a static count of battle seconds that goes up while Game.BattleRunning holds and is
    /// reset to 0 on any frame it does not. Ensure must be called once so the persistent runner
    /// exists to advance it.
    /// </summary>
    internal sealed class BattleClock : MonoBehaviour
    {
        internal static float Seconds;
        static BattleClock runner;

        internal static void Ensure()
        {
            if (runner != null) return;
            var o = new GameObject("TAE_BattleClock");
            DontDestroyOnLoad(o);
            runner = o.AddComponent<BattleClock>();
        }

        void Update()
        {
            if (Game.BattleRunning) Seconds += Time.deltaTime; else Seconds = 0f;
        }
    }

    /// <summary>
    /// Watches every live giant's health pool for sharp losses and, when one is found, lays a
    /// bleeding mark on behalf of the nearest enemy giant in reach. All three tables are cleared
    /// when no battle is running.
    /// </summary>
    internal class KaijuWounds : MonoBehaviour
    {
        const float MinShare = 0.012f; // of max health, lost inside the window, before a mark is laid
        const float Gap = 0.6f;        // the least time between two marks
        const int MaxOpen = 4;         // no new mark while this many are open

        /// <summary>
        /// last is the pool seen on the frame before, lost a decaying sum of recent losses, and
        /// nextAt the earliest time for the next mark.
        /// </summary>
        readonly Dictionary<UnitRef, float> last = new Dictionary<UnitRef, float>();
        readonly Dictionary<UnitRef, float> lost = new Dictionary<UnitRef, float>();
        readonly Dictionary<UnitRef, float> nextAt = new Dictionary<UnitRef, float>();

        void Update()
        {
            if (!Game.BattleRunning)
            {
                if (last.Count > 0) { last.Clear(); lost.Clear(); nextAt.Clear(); }
                return;
            }
            var dt = Time.deltaTime;
            var now = Time.time;
            // A frame with no time passing, such as a paused one, is skipped.
            if (dt <= 0f) return;
            var us = Game.Units;
            for (int i = 0; i < us.Count; i++)
            {
                var t = us[i];
                if (t == null || t.unit == null || !t.Giant) continue;
                // A dead giant's pool and loss are forgotten, but its nextAt entry is kept until
                // the battle ends.
                if (t.Dead) { last.Remove(t); lost.Remove(t); continue; }
                float pool;
                // A giant whose pool cannot be read is skipped for this frame.
                try { pool = KaijuOps.Pool(t); } catch { continue; }

                // The first frame a giant is seen only records its pool as a starting point.
                if (!last.TryGetValue(t, out var before)) { last[t] = pool; continue; }
                last[t] = pool;
                lost.TryGetValue(t, out var sum);
                // Older loss fades by e^(−6·dt), a half-life of about 0.12 s; only drops count, so
                // healing never lowers the sum.
                sum = sum * Mathf.Exp(-dt * 6f) + Mathf.Max(0f, before - pool);
                lost[t] = sum;

                var max = Mathf.Max(1f, t.MaxHealth);
                if (sum < MinShare * max) continue;
                // Marks are held back until nextAt; with no striker in reach the sum is kept and
                // keeps fading.
                if (nextAt.TryGetValue(t, out var after) && now < after) continue;
                var temper = Striker(t);
                if (temper == null) continue;
                // The sum is reset and the gap started even when the mark below is then withheld,
                // so a withheld mark still uses up its slot.
                lost[t] = 0f;
                nextAt[t] = now + Gap;
                // No mark from a striker with a gigan, nor past the open limit.
                if (temper.gigan == null && Bleeding.Marks(t) < MaxOpen)
                    Bleeding.Mark(t, temper, Mathf.Clamp(sum / max / 0.04f, 0.6f, 1.5f));
            }
        }

        /// <summary>
        /// Nearest living enemy giant whose distance is within reach, the two girths plus 12 times
        /// the larger of the two scales. Girths 5 and 6 at scale 1 give a reach of 23. Returns null
        /// if none is in reach.
        /// </summary>
        static UnitRef Striker(UnitRef t)
        {
            var us = Game.Units;
            UnitRef best = null;
            float bd = float.MaxValue;
            var here = t.Center;
            float gr = KaijuOps.Girth(t);
            for (int i = 0; i < us.Count; i++)
            {
                var o = us[i];
                if (o == null || o == t || o.unit == null || o.Dead || !o.Giant) continue;
                if (!o.IsEnemyOf(t)) continue;
                float reach = gr + KaijuOps.Girth(o) + 12f * Mathf.Max(KaijuOps.ScaleOf(o), KaijuOps.ScaleOf(t));
                var d = (o.Center - here).magnitude;
                if (d < reach && d < bd) { bd = d; best = o; }
            }
            return best;
        }
    }

    /// <summary>
    /// The model's rest pose: limb lengths, joint positions by name and landmarks, all in
    /// asset units.
    /// </summary>
    internal static class KiryuRest
    {
        // limb lengths, asset units
        public const float upper = 1.9982285f, fore = 1.4593053f;
        /// <summary>
        /// Feet lie at height 0, and pelvis and Rankle take their heights from hipH and ankleH, so
        /// the rest pose stands on the plane y = 0.
        /// </summary>
        public const float thigh = 1.8308607f, shin = 2.6472316f;
        public const float tail = 11.292438f;
        public const float hipH = 5.305072f;
        public const float ankleH = 0.8530946f;
        public const float HatchFrom = -1.1088f, HatchTo = 1.6632f;

        static readonly Vector3 torso = new Vector3(-0f, 6.637872f, -0.08792f), pelvis = new Vector3(0f, hipH, -0.11032f), head = new Vector3(-0f, 11.633073f, 0.5504798f), jaw = new Vector3(-0f, 11.599474f, 1.2448806f), pack = new Vector3(0f, 9.975474f, -1.9807202f), neck = new Vector3(-0f, 10.042673f, -0.0375198f), Lshoulder = new Vector3(-1.2095011f, 9.353884f, -0.2358327f), Lelbow = new Vector3(-2.097261f, 7.5637326f, -0.248248f), Lwrist = new Vector3(-2.6326184f, 6.7683916f, 0.8519327f), Lfoot = new Vector3(-1.7695625f, 0f, -0.3344132f), Lhip = new Vector3(-1.4223444f, 5.226686f, -0.1328055f), Lknee = new Vector3(-1.564618f, 3.4346914f, 0.2144054f), Lankle = new Vector3(-1.7695625f, 0.8530955f, -0.3344132f), Ldoor = new Vector3(-1.1915745f, 8.621393f, 1.273137f), Lpod = new Vector3(-1.3874629f, 10.856955f, -0.6693951f), Rshoulder = new Vector3(1.2095011f, 9.353885f, -0.2358327f), Relbow = new Vector3(2.09727f, 7.563737f, -0.248248f), Rwrist = new Vector3(2.6326313f, 6.768401f, 0.8519346f), Rfoot = new Vector3(1.7695643f, 0f, -0.3344128f), Rhip = new Vector3(1.4223444f, 5.2266865f, -0.1328054f), Rknee = new Vector3(1.5646191f, 3.4346893f, 0.2144048f), Rankle = new Vector3(1.7695643f, ankleH, -0.3344128f), Rdoor = new Vector3(1.1915416f, 8.621385f, 1.273174f), Rpod = new Vector3(1.3875045f, 10.857212f, -0.6693655f), tailbase = new Vector3(0f, 4.185071f, -1.82392f), tip = new Vector3(-4e-07f, 0.0466728f, -11.903924f);

        // Rest position of each joint by name.
        public static Vector3 At(string key)
        {
            switch (key)
            {
                case "torso": return torso;
                case "pelvis": return pelvis;
                case "head": return head;
                case "jaw": return jaw;
                case "pack": return pack;
                case "neck": return neck;
                case "Lshoulder": return Lshoulder;
                case "Lelbow": return Lelbow;
                case "Lwrist": return Lwrist;
                case "Lfoot": return Lfoot;
                case "Lhip": return Lhip;
                case "Lknee": return Lknee;
                case "Lankle": return Lankle;
                case "Ldoor": return Ldoor;
                case "Lpod": return Lpod;
                case "Rshoulder": return Rshoulder;
                case "Relbow": return Relbow;
                case "Rwrist": return Rwrist;
                case "Rfoot": return Rfoot;
                case "Rhip": return Rhip;
                case "Rknee": return Rknee;
                case "Rankle": return Rankle;
                case "Rdoor": return Rdoor;
                case "Rpod": return Rpod;
                case "tailbase": return tailbase;
                case "tip": return tip;
                // Any key not listed throws an ArgumentException naming it; the keys are
                // case-sensitive.
                default: throw new System.ArgumentException(key);
            }
        }

        // The rest pose carries no rotation at any joint.
        public static Matrix4x4 Ghost(string key)
        {
            // Returns the identity matrix for every key, including unknown ones.
            return Matrix4x4.identity;
        }

        // Landmarks, asset units relative to their joints.
        public static readonly Vector3 Chest = new Vector3(0f, 1.3580061f, 0f);
        public static readonly Vector3 ChestFront = new Vector3(0f, 1.9450748f, 1.4884782f);
        public static readonly Vector3 Collar = new Vector3(0f, 3.4048011f, 0.0504002f);
        public static readonly Vector3 Nozzle = new Vector3(1.5832442f, 1.7100137f, -2.8140101f);
        public static readonly Vector3 Visor = new Vector3(0f, 0.2087041f, 1.1648073f);
        public static readonly Vector3 HeadMid = new Vector3(0f, 0.3677013f, 1.0320001f);
        public static readonly Vector3 Mouth = new Vector3(0f, 0.1897496f, 1.5191617f);
        public static readonly Vector3 Muzzle = new Vector3(0f, 0f, 2.3760655f);
        public static readonly Vector3 PodTop = new Vector3(0f, 1.0448896f, 0.3960109f);
        public static readonly Vector3 BladeAt = new Vector3(0f, 0.8364145f, 1.1709044f);
        /// <summary>
        /// Eight back roots, paired by index with the eight BackNormals below.
        /// </summary>
        public static readonly Vector3[] BackRoots = {
            new Vector3(0f, 0.56f, -3.4004397f), new Vector3(0f, 0.9184002f, -3.4249263f),
            new Vector3(0f, 1.2768003f, -3.4249263f), new Vector3(0f, 1.6352005f, -3.3535063f),
            new Vector3(0f, 1.9936006f, -3.890485f), new Vector3(0f, 2.3520007f, -3.890485f),
            new Vector3(0f, 2.7104008f, -3.6031203f), new Vector3(0f, 3.0688012f, -3.6031203f)
        };
        public static readonly Vector3[] BackNormals = {
            new Vector3(0f, 0.355639f, -0.9346234f), new Vector3(0f, 0.3748673f, -0.9270785f),
            new Vector3(0f, 0.4480386f, -0.8940142f), new Vector3(0f, 0.0446086f, -0.9990045f),
            new Vector3(0f, 0.0003701f, -0.9999999f), new Vector3(0f, 0.5906147f, -0.8069537f),
            new Vector3(0f, 0.5906147f, -0.8069537f), new Vector3(0f, 0.3939193f, -0.919145f)
        };
        /// <summary>
        /// Twenty-three tail segment lengths.
        /// </summary>
        public static readonly float[] TailLengths = {
            0.4909755f, 0.4909755f, 0.4909755f, 0.4909755f, 0.4909755f, 0.4895774f,
            0.4909755f, 0.4909755f, 0.489358f, 0.4909755f, 0.4909755f, 0.4909755f,
            0.4903734f, 0.4909755f, 0.4909755f, 0.4909755f, 0.4907058f, 0.4909755f,
            0.4909281f, 0.4909755f, 0.4909755f, 0.4907875f, 0.4909755f
        };
    }

    /// <summary>
    /// A fixed set of colours for hide, plates, keel, belly, teeth, mouth, claws and eyes, each a
    /// readonly static colour.
    /// </summary>
    internal static class LePal
    {
        public static readonly Color Hide = new Color(0.17f, 0.29f, 0.25f);
        public static readonly Color HideDark = new Color(0.10f, 0.19f, 0.17f);
        public static readonly Color HideLight = new Color(0.27f, 0.40f, 0.33f);
        public static readonly Color Plate = new Color(0.34f, 0.41f, 0.37f);
        public static readonly Color PlateDark = new Color(0.24f, 0.30f, 0.28f);
        public static readonly Color Keel = new Color(0.66f, 0.70f, 0.58f);
        public static readonly Color Belly = new Color(0.82f, 0.77f, 0.60f);
        public static readonly Color BellyDark = new Color(0.64f, 0.60f, 0.45f);
        public static readonly Color Tooth = new Color(0.94f, 0.91f, 0.80f);
        public static readonly Color Mouth = new Color(0.62f, 0.30f, 0.30f);
        public static readonly Color MouthDark = new Color(0.36f, 0.14f, 0.16f);
        public static readonly Color Claw = new Color(0.16f, 0.15f, 0.14f);
        public static readonly Color Eye = new Color(0.98f, 0.80f, 0.25f);
    }
}
