using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    // A hive is every Destoroyah body of one team: the biomass they are worth,
    // the cooldowns of their shared abilities and the rally orders they answer.
    internal sealed class Hive
    {
        internal const float Biomass = 42f; // what the Perfect form costs

        internal object team;

        internal float lost;
        internal float bornAt;
        internal bool ultUsed;
        internal bool extinct;

        // The current target chosen for the hive.
        internal UnitRef focus;
        internal float focusAt = -100f;

        // When each ability was last used (by key).
        private readonly Dictionary<string, float> used = new Dictionary<string, float>();

        // A rally: a kind of order on one target, open until it lapses.
        internal string rally;
        internal UnitRef rallyOn;
        internal float rallyUntil;
        internal Destoroyah rallyBy;
        internal readonly List<Destoroyah> rallied = new List<Destoroyah>(16);
        internal float lastTransform = -100f;
        internal float lastEmergency = -100f;
        internal float lastRegrow = -100f;
        internal bool rallyWin;
        internal float rallyBudget;

        internal static float Cost(DeForm f)
        {
            // Any form not named here costs as a Mini.
            switch (f) { case DeForm.Aggregate: return 7f; case DeForm.Flying: return 21; case DeForm.Perfect: return Biomass; }
            return 3f; // Mini
        }

        internal static int Most(DeForm f)
        {
            switch (f) { case DeForm.Aggregate: return 6; case DeForm.Flying: return 2; case DeForm.Perfect: return 1; }
            // Any form not named here falls under the Mini case.
            return 14; // Mini
        }

        internal float Alive
        {
            get
            {
                float n = 0f;
                for (int i = 0; i < members.Count; i++)
                    if (members[i] != null && members[i].Living) n += members[i].BodyBio;
                return n;
            }
        }

        internal float TotalHp
        {
            get
            {
                float n = 0f;
                for (int i = 0; i < members.Count; i++)
                    if (members[i] != null && members[i].Living) n += members[i].Hp;
                return n;
            }
        }

        internal int Count(DeForm f)
        {
            int n = 0;
            for (int i = 0; i < members.Count; i++)
                if (members[i] != null && members[i].Living && members[i].Form == f) n++;
            return n;
        }

        internal int Living
        {
            get { int n = 0; for (int i = 0; i < members.Count; i++) if (members[i] != null && members[i].Living) n++; return n; }
        }

        // The most grown living body (the healthiest among equals): the one that
        // answers for the hive.
        internal Destoroyah Core
        {
            get
            {
                Destoroyah best = null;
                for (int i = 0; i < members.Count; i++)
                {
                    var m = members[i];
                    if (m == null || !m.Living) continue;
                    // Ties on cost go to the higher health. Null when no member is living.
                    if (best == null || Cost(m.Form) > Cost(best.Form) || (Cost(m.Form) == Cost(best.Form) && m.Hp > best.Hp)) best = m;
                }
                return best;
            }
        }

        internal bool Ready(string key, float seconds)
        {
            float at;
            // A key never used is ready. The wait scales with the cooldown setting, floored at 5%:
            // 10 s at 0.5 is 5 s, and at 0 it is 0.5 s.
            return !used.TryGetValue(key, out at) || Time.time - at >= seconds * Mathf.Max(0.05f, Plugin.DeCooldown.Value);
        }
        internal void Use(string key) { used[key] = Time.time; }
        /// <summary>
        /// Moves the last use back by `back` seconds so the ability comes round sooner. Has no
        /// effect on a key never used.
        /// </summary>
        internal void Unuse(string key, float back) { float t; if (used.TryGetValue(key, out t)) used[key] = t - back; }

        // Changing form has its own cooldown, never shorter than three seconds.
        internal bool TransformReady { get { return Time.time - lastTransform >= Mathf.Max(3f, Plugin.DeTransformCooldown.Value); } }

        /// <summary>
        /// Open only while it is this kind, not yet lapsed, and the target still exists and is not
        /// dead.
        /// </summary>
        internal bool RallyOpen(string kind) { return rally == kind && Time.time < rallyUntil && rallyOn != null && rallyOn.unit != null && !rallyOn.Dead; }

        internal void Call(string kind, UnitRef on, float seconds, Destoroyah by)
        {
            // Replaces any earlier rally outright. The caller becomes the first rallied member.
            rally = kind; rallyOn = on; rallyUntil = Time.time + seconds; rallyBy = by;
            rallied.Clear();
            if (by != null) rallied.Add(by);
        }

        internal void Prune()
        {
            // Backwards, so RemoveAt does not skip the entry after a removed one.
            for (int i = members.Count - 1; i >= 0; i--) if (members[i] == null) members.RemoveAt(i);
        }

        /// <summary>
        /// Numbered from 1 across the whole session; the counter is not reset between battles.
        /// </summary>
        internal readonly int id = nextId++;
        internal readonly List<Destoroyah> members = new List<Destoroyah>(16);
        static int nextId = 1;
    }
}
