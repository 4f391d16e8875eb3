using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    // Who may take hold of or hit whom. A hold that is running keeps its pair,
    // the number of kaiju holding others at once is capped, and kaiju in a
    // cast are out of the fight while it plays.
    internal static class Combat
    {
        // Who is acting right now.
        internal static UnitRef Actor;

        // One frame of a kaiju's move and of the routines it waits on (Over, Wait, another move),
        // each stepped in its place until it ends: false once all have ended.
        internal static bool Step(Stack<IEnumerator> nest)
        {
            while (nest.Count > 0)
            {
                IEnumerator top = nest.Peek();
                if (!top.MoveNext()) { nest.Pop(); continue; }
                if (top.Current is IEnumerator inner) { nest.Push(inner); continue; }
                return true;
            }
            return false;
        }

        // How a hold was taken.
        internal enum Kind { Direct, Seize, Hold, Sky, Wrestle, Cinema }

        private sealed class Link
        {
            public UnitRef actor, target;
            public Kind kind;
            public float since;
        }
        /// <summary>
        /// Keyed by target, so a target has one holder at most while an actor may hold several.
        /// </summary>
        private static readonly Dictionary<int, Link> byTarget = new Dictionary<int, Link>();

        // Fights that have come off a short while back. A pair that has just
        // been broken apart cannot be picked up again at once.
        private static readonly Dictionary<long, float> pairEnded = new Dictionary<long, float>();
        private static readonly List<int> drop = new List<int>();

        // How many kaiju may hold others at once; two unless configured.
        private static int MaxInteractions
        {
            // A configured value below 1 counts as 1.
            get { return Plugin.MaxInteractions == null ? 2 : Mathf.Max(1, Plugin.MaxInteractions.Value); }
        }
        private static readonly HashSet<int> seen = new HashSet<int>();

        // Kaiju in a cast are not fought while it plays.
        internal static void CastIn(UnitRef o) { if (o != null) cast.Add(o.id); }
        internal static void CastClear() { cast.Clear(); }
        internal static bool InCast(UnitRef o) { return o != null && cast.Contains(o.id); }
        private static readonly HashSet<int> cast = new HashSet<int>();

        // Kaiju that may not be acted upon until their stamp passes. Values
        // are Time.time stamps.
        private static readonly Dictionary<int, float> steadfast = new Dictionary<int, float>();
        internal static void Steadfast(UnitRef u, float seconds)
        {
            if (u != null) steadfast[u.id] = Time.time + seconds;
        }
        internal static void Unsteadfast(UnitRef u)
        {
            if (u != null) steadfast.Remove(u.id);
        }
        internal static bool IsSteadfast(UnitRef u)
        {
            float t;
            // Expired stamps stay in the dictionary; only the time comparison retires them.
            return u != null && steadfast.TryGetValue(u.id, out t) && Time.time < t;
        }

        // Whether the current actor may take hold of this target.
        internal static bool May(UnitRef target)
        {
            var who = Actor;
            // Checks apply only between two distinct kaiju; no actor, no target or self always
            // passes.
            if (who == null || target == null || who == target) return true;
            // Steadfast or airborne targets are off limits.
            if (IsSteadfast(target) || Flung.Flying(target)) return false;
            // Swept first so holds on gone kaiju, or past MaxHold, do not block the checks below.
            Sweep();
            // Someone in a cast is not fighting during his show, whether as
            // actor or target.
            if (cast.Count > 0 && (cast.Contains(target.id) || cast.Contains(who.id))) return false;
            // This hold's own fight may go on. Anyone else's hold is not his.
            Link mine;
            // A running hold settles it: only its own actor passes, and the cap and pair rest
            // below are never consulted.
            if (byTarget.TryGetValue(target.id, out mine)) return mine.actor == who;
            // A held kaiju does not take hold of another.
            if (IsHeld(who)) return false;
            // He is not walking into another one.
            if (IsActor(target)) return false;
            // A new actor may begin only while fewer holds than the cap are running.
            if (!IsActor(who) && Running() >= MaxInteractions) return false;
            // A fight just broken off does not start up again at once.
            float end;
            // Ended pairs are cleared only when the battle stops; old stamps just fail the 1.5 s
            // test.
            if (pairEnded.TryGetValue(Pair(who, target), out end) && Time.time - end < PairRest)
                return false;
            return true;
        }

        // A knock rather than a hold: he may also hit back at whoever is
        // holding him.
        internal static bool MayKnock(UnitRef target)
        {
            var who = Actor;
            if (who == null || target == null || who == target) return true;
            // Steadfast or airborne targets are off limits.
            if (IsSteadfast(target) || Flung.Flying(target)) return false;
            Sweep();
            if (cast.Count > 0 && cast.Contains(target.id)) return false;
            Link mine;
            if (byTarget.TryGetValue(target.id, out mine)) return mine.actor == who;
            Link theirs;
            // A kaiju with a hold running is off limits, unless he is the one holding the actor,
            // who may then hit back.
            return !IsActor(target) || (byTarget.TryGetValue(who.id, out theirs) && theirs.actor == target);
        }
        internal static void Bind(UnitRef target, Kind kind = Kind.Direct)
        {
            var who = Actor;
            if (who == null || target == null || who == target) return;
            Link existing;
            // Rebinding one's own target changes only the kind and keeps since, so MaxHold still
            // counts from the first bind.
            if (byTarget.TryGetValue(target.id, out existing) && existing.actor == who)
            {
                existing.kind = kind;
                return;
            }
            byTarget[target.id] = new Link { actor = who, target = target, kind = kind, since = Time.time };
        }

        // Ends every hold this actor has.
        internal static void EndActor(UnitRef actor)
        {
            if (actor == null || byTarget.Count == 0) return;
            drop.Clear();
            // Keys are gathered first because End removes from byTarget, which cannot change while
            // being enumerated.
            foreach (var kv in byTarget) if (kv.Value.actor == actor) drop.Add(kv.Key);
            for (int i = 0; i < drop.Count; i++) End(drop[i]);
        }

        private static long Pair(UnitRef a, UnitRef b)
        {
            int lo = Mathf.Min(a.id, b.id), hi = Mathf.Max(a.id, b.id);
            // Order-free pair key: the smaller id fills the high 32 bits and the larger the low
            // 32, so (7, 3) and (3, 7) both give (3 << 32) | 7. The uint cast keeps a negative id
            // from sign-extending over the high half.
            return ((long)lo << 32) | (uint)hi;
        }

        private static bool Gone(UnitRef o)
        {
            return o == null || o.unit == null || o.Dead;
        }

        private static void End(int key)
        {
            Link l;
            if (!byTarget.TryGetValue(key, out l)) return;
            byTarget.Remove(key);
            // The pair rests before it may be picked up again.
            if (l.actor != null && l.target != null) pairEnded[Pair(l.actor, l.target)] = Time.time;
        }

        private static void Sweep()
        {
            // Outside a battle every hold, rest and cast entry is wiped; steadfast stamps are
            // kept.
            if (!Game.BattleRunning) { byTarget.Clear(); pairEnded.Clear(); cast.Clear(); return; }
            if (byTarget.Count == 0) return;
            drop.Clear();
            float now = Time.time;
            foreach (var kv in byTarget)
            {
                var l = kv.Value;
                // A hold cannot outlast its actor or its target going, and a
                // whole fight's hold is not held for ever if nothing has let go.
                if (Gone(l.actor) || Gone(l.target) || now - l.since > MaxHold) drop.Add(kv.Key);
            }
            for (int i = 0; i < drop.Count; i++) End(drop[i]);
        }
        internal static bool IsHeld(UnitRef o)
        {
            return o != null && byTarget.ContainsKey(o.id);
        }
        internal static bool IsActor(UnitRef o)
        {
            if (o == null) return false;
            foreach (var l in byTarget.Values) if (l.actor == o) return true;
            return false;
        }
        internal static bool Free(UnitRef o)
        {
            Sweep();
            return o != null && !IsHeld(o) && !IsActor(o) && !InCast(o);
        }
        private static int Running()
        {
            seen.Clear();
            foreach (var l in byTarget.Values) if (l.actor != null) seen.Add(l.actor.id);
            return seen.Count;
        }
        private const float MaxHold = 25f;
        private const float PairRest = 1.5f;

        // One cinematic at a time. A second one waits rather than playing
        // over the first.
        private static float cinemaUntil = -100f;
        internal static bool TryCinematic(float seconds)
        {
            // Unscaled time, so slowed or paused game time does not stretch the lock.
            float now = Time.unscaledTime;
            if (now < cinemaUntil || EyeCinema.Active || ClashCinema.Active || RoarCinema.Active) return false;
            cinemaUntil = now + seconds;
            return true;
        }
        internal static bool CinemaFree
        {
            get { float now = Time.unscaledTime; return now >= cinemaUntil && !EyeCinema.Active && !ClashCinema.Active && !RoarCinema.Active; }
        }
        /// <summary>
        /// Only shortens the lock, to at most one second from now; it never extends it.
        /// </summary>
        internal static void CinematicDone() { cinemaUntil = Mathf.Min(cinemaUntil, Time.unscaledTime + 1f); }
    }
}
