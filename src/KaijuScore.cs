/*
 * Keeps a decaying score for each unit that has a non-negative voice index and picks the highest
 * ranked one. Hit and Moment award points when damage, kills or transformations happen. Award
 * raises points for outnumbered units and adds a comeback bonus for units whose side had been
 * losing. Sample runs periodically and rebuilds team counts, strength and decaying health losses,
 * keeps records for active units and drops the rest. Rank and Best read the result. Points and
 * damage decay at 0.077 per second, a half-life of about 9 s.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal sealed class KaijuScore
    {
        readonly Dictionary<object, Team> teams = new Dictionary<object, Team>();
        /// <summary>
        /// Health each unit had at the previous Sample, used to turn health drops into team losses.
        /// </summary>
        readonly Dictionary<UnitRef, float> previous = new Dictionary<UnitRef, float>();
        readonly Dictionary<UnitRef, Record> records = new Dictionary<UnitRef, Record>();
        readonly List<UnitRef> stale = new List<UnitRef>();
        /// <summary>
        /// Set by major kills and transformations; only Clear resets it here.
        /// </summary>
        internal bool exceptionalSwitch;

        internal sealed class Record
        {
            public UnitRef unit;
            public float points;
            public float dealt;
            public float updated;
            /// <summary>
            /// peakUntil runs on game time for 10 s and accentUntil on unscaled time for 1.45 s
            /// after a major award.
            /// </summary>
            public float peakUntil;
            public float accentUntil;
            public float comebackAfter;
            public bool struggling;
            /// <summary>
            /// Lowest own-to-rival strength ratio seen during the current struggling spell.
            /// </summary>
            public float priorStrength;

            public void Decay(float now)
            {
                // Exponential decay over the time since the last update; after 9 s about half
                // remains.
                float keep = Mathf.Exp(-0.077f * (now - updated));
                points *= keep;
                dealt *= keep;
                updated = now;
            }
        }

        sealed class Team
        {
            public int count;
            public float strength;
            public float losses;
        }

        internal static int Voice(UnitRef u)
        {
            // The first kind present decides the index; units with none of these get -1 and are
            // never scored.
            if (u.beast != null) return 0;
            if (u.hydra != null) return 1;
            if (u.phoenix != null) return 2;
            if (u.orga != null) return 3;
            if (u.gigan != null) return 4;
            if (u.mothra != null) return 5;
            if (u.sgod != null) return 6;
            if (u.bio != null) return 7;
            if (u.ext != null) return u.ext.Voice;
            return -1;
        }

        internal static float Health(UnitRef u)
        {
            // Checks run in a fixed order and the first kind present wins; a unit with no kind
            // uses its generic Health while alive.
            if (u == null || u.unit == null)
                return 0;
            if (u.beast != null)
                return u.beast.MusicHealth;
            if (u.hydra != null)
                return u.hydra.TotalHp;
            if (u.phoenix != null)
                return u.phoenix.Hp;
            if (u.mech != null)
                return u.mech.Hp;
            if (u.levi != null)
                return u.levi.Hp;
            if (u.orga != null)
                return u.orga.Hp;
            if (u.gigan != null)
                return u.gigan.Hp;
            if (u.mothra != null)
                return u.mothra.Hp;
            if (u.sgod != null)
                return u.sgod.Hp;
            if (u.bio != null)
                return u.bio.Hp;
            if (u.ext != null)
                return u.ext.MusicHealth;
            if (!u.Dead)
                return Mathf.Max(0, u.Health);
            return 0;
        }

        static float Maximum(UnitRef u)
        {
            if (u.beast != null) return u.beast.MusicMaximum;
            if (u.hydra != null) return u.hydra.MusicMaximum;
            if (u.phoenix != null) return u.phoenix.MusicMaximum;
            if (u.levi != null) return u.levi.MusicMaximum;
            if (u.mech != null) return u.mech.MusicMaximum;
            if (u.orga != null) return u.orga.MusicMaximum;
            if (u.gigan != null) return u.gigan.MusicMaximum;
            if (u.mothra != null) return u.mothra.MusicMaximum;
            if (u.sgod != null) return u.sgod.MusicMaximum;
            if (u.bio != null) return u.bio.MusicMaximum;
            if (u.ext != null) return u.ext.MusicMaximum;
            // The generic fallback is at least 1, so shares computed from it never divide by zero.
            return Mathf.Max(1, u.MaxHealth);
        }

        /// <summary>
        /// Dead or detached units are inactive; a unit with no kind, or whose ext has no Fighting,
        /// counts as active.
        /// </summary>
        internal static bool Active(UnitRef u) => u != null && u.unit != null && !u.Dead && (u.beast != null ? u.beast.Fighting : u.hydra != null ? u.hydra.Fighting : u.phoenix != null ? u.phoenix.Fighting : u.orga != null ? u.orga.Fighting : u.gigan != null ? u.gigan.Fighting : u.mothra != null ? u.mothra.Fighting : u.sgod != null ? u.sgod.Fighting : u.bio != null ? u.bio.Fighting : u.ext == null || u.ext.Fighting);

        Record Get(UnitRef u)
        {
            if (!records.TryGetValue(u, out Record r))
                records.Add(u, r = new Record { unit = u });

            // Decaying on every fetch means new points are added to values already brought up to
            // now.
            r.Decay(Time.time);
            return r;
        }

        /// <summary>
        /// before is the target's health before the hit; damage is before minus current health, so
        /// the call must come after the damage is applied.
        /// </summary>
        internal void Hit(UnitRef from, UnitRef to, float before)
        {
            if (from == null || Voice(from) < 0 || !from.IsEnemyOf(to) || before <= 0)
                return;

            float after = Mathf.Max(0, Health(to));
            float dealt = Mathf.Max(0, before - after);
            if (dealt <= 0)
                return;

            float share = dealt / Mathf.Max(1, Maximum(to));
            bool major = to.Giant || Maximum(to) >= 2000;
            bool finished = after <= 0;
            Record r = Get(from);
            r.dealt += dealt;
            // Per-hit award capped at 18 before the kill bonus. 500 damage to a major target with
            // 4000 maximum gives 4.5 + 0.125·24 = 7.5; finishing it adds 28.
            float amount = Mathf.Min(18, dealt * 0.009f + share * (major ? 24 : 4));
            if (finished)
                amount += major ? 28 : 3;
            // Exceptional means a major target was finished or lost at least 16% of its maximum in
            // one hit.
            bool exceptional = finished && major || major && share >= 0.16f;
            Award(r, amount, exceptional);
            if (finished && major)
                exceptionalSwitch = true;
        }

        internal void Moment(UnitRef who, bool transformation)
        {
            if (who == null || Voice(who) < 0)
                return;

            // Transformations give 16 points and other moments 27, and both count as major.
            Award(Get(who), transformation ? 16 : 27, true);
            if (transformation)
                exceptionalSwitch = true;
        }

        /// <summary>
        /// Sums count, strength and losses over every team other than the unit's own; object.Equals
        /// also handles a null team.
        /// </summary>
        void Situation(UnitRef u, out int enemies, out float strength, out float losses)
        {
            enemies = 0;
            strength = 0;
            losses = 0;
            foreach (KeyValuePair<object, Team> p in teams)
            {
                if (object.Equals(p.Key, u.team))
                    continue;

                enemies += p.Value.count;
                strength += p.Value.strength;
                losses += p.Value.losses;
            }
        }

        void Award(Record r, float points, bool major)
        {
            if (r.unit.team != null && teams.TryGetValue(r.unit.team, out Team own))
            {
                Situation(r.unit, out int enemies, out float rival, out _);
                // Outnumbered bonus: 14% for each enemy per ally above one, up to 42%; 3 enemies
                // against 1 ally gives ×1.28.
                points *= 1 + 0.14f * Mathf.Clamp(enemies / (float)Mathf.Max(1, own.count) - 1, 0, 3);

                // A comeback bonus needs a struggling unit, the cooldown to have passed, and
                // either a major award or a 25% rise in strength ratio over its low point with at
                // least 5 points.
                if (r.struggling && (major || r.priorStrength > 0 && own.strength / Mathf.Max(0.01f, rival) > r.priorStrength * 1.25f && points >= 5) && Time.time >= r.comebackAfter)
                {
                    float share = Health(r.unit) / Mathf.Max(1, Maximum(r.unit));
                    // The bonus is 29 below 32% health and 15 otherwise; it starts a 14 s cooldown
                    // and makes the award major.
                    points += share < 0.32f ? 29 : 15;
                    r.comebackAfter = Time.time + 14;
                    major = true;
                }
            }

            r.points += points;
            if (major)
            {
                r.peakUntil = Time.time + 10;
                r.accentUntil = Time.unscaledTime + 1.45f;
            }
        }

        internal void Sample(float interval)
        {
            // With no scoring unit alive, the previous fight's figures are dropped.
            if (records.Count == 0)
            {
                bool anyLive = false;
                foreach (UnitRef u in Game.Units)
                {
                    if (u.unit != null && Voice(u) >= 0)
                    {
                        anyLive = true;
                        break;
                    }
                }

                if (!anyLive)
                {
                    previous.Clear();
                    teams.Clear();
                    return;
                }
            }

            foreach (Team t in teams.Values)
            {
                t.count = 0;
                t.strength = 0;
                // Team losses decay at the same rate as record points, over the interval passed
                // in.
                t.losses *= Mathf.Exp(-0.077f * interval);
            }

            // Entries for units whose unit is gone are dropped so previous does not keep growing.
            stale.Clear();
            foreach (UnitRef u in previous.Keys)
            {
                if (u.unit == null)
                    stale.Add(u);
            }

            foreach (UnitRef u in stale)
                previous.Remove(u);

            foreach (UnitRef u in Game.Units)
            {
                if (u.unit == null || u.team == null)
                    continue;

                if (!teams.TryGetValue(u.team, out Team t))
                    teams.Add(u.team, t = new Team());

                float hp = Mathf.Max(0, Health(u));
                if (previous.TryGetValue(u, out float before))
                    t.losses += Mathf.Max(0, before - hp);
                previous[u] = hp;

                // Dead bodies add no count or strength to their team.
                if (hp <= 0 || u.Dead)
                    continue;

                if (Voice(u) >= 0 && Active(u) && !records.ContainsKey(u))
                    Get(u);

                t.count++;
                // Strength grows with the square root of health, so 10000 hp counts 100 while 100
                // hp counts 10.
                t.strength += Mathf.Sqrt(hp);
            }

            stale.Clear();
            foreach (Record r in records.Values)
            {
                if (!Active(r.unit))
                {
                    stale.Add(r.unit);
                    continue;
                }

                r.Decay(Time.time);
                if (r.unit.team == null || !teams.TryGetValue(r.unit.team, out Team own))
                    continue;

                Situation(r.unit, out _, out float rival, out _);
                // Own strength against the summed strength of all other teams, with the divisor at
                // least 1.
                float ratio = own.strength / Mathf.Max(1, rival);
                if (ratio < 0.82f)
                {
                    if (!r.struggling || ratio < r.priorStrength)
                        r.priorStrength = ratio;
                }

                // Hysteresis: a unit starts struggling below 0.82 and stays struggling until its
                // ratio reaches 1.1.
                r.struggling = ratio < 0.82f || r.struggling && ratio < 1.1f;
            }

            // Records of units that are no longer active are removed after the loop, so the
            // dictionary is not changed while it is being enumerated.
            foreach (UnitRef u in stale)
                records.Remove(u);
        }

        internal float Rank(Record r)
        {
            if (r == null)
                return 0;

            Situation(r.unit, out _, out _, out float losses);
            // Points times up to 1.35, by damage dealt against the larger of 150, enemy losses and
            // dealt itself. 20 points with 300 dealt and 600 losses give 20·1.175 = 23.5.
            return r.points * (1 + 0.35f * Mathf.Clamp01(r.dealt / Mathf.Max(150, Mathf.Max(losses, r.dealt))));
        }

        /// <summary>
        /// Returns the highest ranked record whose voice the predicate accepts, or null when none
        /// ranks above zero; runner receives the highest rank among the others that were checked.
        /// </summary>
        internal Record Best(System.Predicate<int> available, out float runner)
        {
            Record best = null;
            float highest = 0;
            runner = 0;
            foreach (Record r in records.Values)
            {
                if (!available(Voice(r.unit)))
                    continue;

                float value = Rank(r);
                if (value > highest)
                {
                    runner = highest;
                    highest = value;
                    best = r;
                }
                else
                    runner = Mathf.Max(runner, value);
            }

            return best;
        }

        internal void Clear()
        {
            teams.Clear();
            records.Clear();
            previous.Clear();
            exceptionalSwitch = false;
        }
    }
}
