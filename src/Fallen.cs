using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace FennoVio
{
    // Remembers kaiju that died, so Mothra's revival has someone to bring back.
    internal sealed class Fallen : MonoBehaviour
    {
        internal sealed class Rec
        {
            public UnitRef u;          // the unit, while it still exists (the body to clear away)
            public object bp;          // its UnitBlueprint (the prefab it spawns from)
            public object team;        // its Team
            public Vector3 at;         // where it died (or last stood)
            public bool giant, mothra, dead;
            public float diedAt;
            public float worth;        // its Health.MaxHealth, so the strongest to fall come back first
        }

        static readonly Dictionary<int, Rec> byId = new Dictionary<int, Rec>();
        static readonly List<Rec> dead = new List<Rec>();
        static readonly List<object> usedTeams = new List<object>();   // teams Mothra has already answered

        float nextAt;
        bool wasBattle;

        void Update()
        {
            // The tables are static and outlive this component, so they are cleared once when a
            // battle ends. The next battle then starts with no fallen, and every side can be
            // answered again.
            if (!Game.BattleRunning) { if (wasBattle) { byId.Clear(); dead.Clear(); usedTeams.Clear(); wasBattle = false; } return; }
            wasBattle = true;
            if (Time.time < nextAt) return;
            // Polls about three times a second, so a death is noted up to 0.3 s late and diedAt is
            // approximate.
            nextAt = Time.time + 0.3f;
            try { Note(); } catch (Exception e) { Plugin.WarnOnce("fallen", "Fallen tracker: " + e.Message); }
        }

        static void Note()
        {
            List<UnitRef> us = Game.Units;
            for (int i = 0; i < us.Count; i++)
            {
                UnitRef u = us[i];
                if (u == null || u.unit == null || u.team == null) continue;
                Rec r;
                if (!byId.TryGetValue(u.id, out r))
                {
                    // A unit first seen already dead is never recorded, so it can never be brought
                    // back.
                    if (u.Dead) continue;
                    r = new Rec { u = u, team = u.team, giant = u.Giant, mothra = u.mothra != null };
                    r.bp = Reflect.Get(u.unit, "unitBlueprint");
                    r.worth = Mathf.Max(1f, u.MaxHealth);
                    byId[u.id] = r;
                }
                // Once marked dead a record is frozen: its giant flag and position keep their last
                // living values.
                if (r.dead) continue;
                if (u.Dead) { r.dead = true; r.diedAt = Time.time; dead.Add(r); }
                else { r.giant = u.Giant; r.mothra = u.mothra != null; r.at = u.Giant ? Behemoth.Foot(u) : u.Center; }
            }
        }

        // True when no other living unit on the field stands on Mothra's side.
        internal static bool LastOfSide(UnitRef self)
        {
            List<UnitRef> us = Game.Units;
            for (int i = 0; i < us.Count; i++)
            {
                UnitRef o = us[i];
                if (o == null || o == self || o.unit == null || o.Dead || o.team == null) continue;
                if (!self.IsEnemyOf(o)) return false;
            }
            return true;
        }

        // Picks what Mothra calls back. She answers each side only once; the latest giant to fall takes the
        // whole revival for itself, otherwise up to ten of the strongest fallen come back.
        internal static List<Rec> Choose(UnitRef self)
        {
            List<Rec> outList = new List<Rec>();
            if (self == null || self.team == null) return outList;
            // A side already answered gets an empty list before any scan.
            for (int i = 0; i < usedTeams.Count; i++) if (usedTeams[i].Equals(self.team)) return outList;
            // Refresh first, so a death since the last poll still counts.
            try { Note(); } catch (Exception) { }
            Rec big = null;
            List<Rec> rest = new List<Rec>();
            for (int i = 0; i < dead.Count; i++)
            {
                Rec r = dead[i];
                if (r.bp == null || r.team == null || !r.team.Equals(self.team) || object.ReferenceEquals(r.u, self) || r.mothra) continue;
                // Only the latest giant by diedAt is kept. When one exists, every other fallen
                // unit is passed over.
                if (r.giant) { if (big == null || r.diedAt > big.diedAt) big = r; }
                else rest.Add(r);
            }
            if (big != null) outList.Add(big);
            else { rest.Sort((a, b) => b.worth.CompareTo(a.worth)); for (int i = 0; i < rest.Count && i < 10; i++) outList.Add(rest[i]); }
            // A side is used up only when something was found, so a call that finds nobody leaves
            // it answerable.
            if (outList.Count > 0) usedTeams.Add(self.team);
            return outList;
        }

        // Clears the old body away in a puff of dust and embers, once its lingering damage-over-time
        // effects have been removed.
        static void Bury(Rec r)
        {
            UnitRef u = r.u;
            if (u == null || u.go == null) return;
            try
            {
                Vector3 c = u.Giant ? Behemoth.Foot(u) + Vector3.up * 3f : u.Center;
                float s = u.Giant ? 6f : 1.2f;
                Fx3D.Puff(c, Vector3.up * (2f * s), 0.6f * s, 2.2f * s, 1.4f, new Color(1f, 0.92f, 0.6f, 0.7f), new Color(1f, 0.85f, 0.5f, 0f), true);
                Fx3D.Embers(c, u.Giant ? 30 : 8, s, true);
                // Shed the effects still working on the body before it goes.
                foreach (MonoBehaviour m in u.go.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (m == null) continue;
                    string t = m.GetType().Name;
                    // Removed at once, not at the end of the frame as Destroy would, so they are
                    // gone before the body.
                    if (t == "DamageOverTimeEffect" || t.EndsWith("OverTimeEffect")) UnityEngine.Object.DestroyImmediate(m);
                }
                // Then the body itself.
                UnityEngine.Object.Destroy(u.go);
            }
            catch (Exception e) { Plugin.WarnOnce("bury", "Mothra's revival could not clear the old body: " + e.Message); }
        }

        // Brings the unit back, of its own kind, through whatever that kind does to arrive in a battle: every
        // unit asks the shipped UnitBlueprint to build and place it. Done by name, with its parameters read at
        // run time, because the placement method differs in number of parameters across builds.
        static MethodInfo spawn;
        static bool spawnSought;
        internal static bool Revive(Rec r)
        {
            try
            {
                if (r == null || r.bp == null) return false;
                if (!spawnSought)
                {
                    // The search runs once per process. If it finds nothing, every later revival
                    // returns false without searching again.
                    spawnSought = true;
                    MethodInfo[] ms = r.bp.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    for (int i = 0; i < ms.Length; i++)
                    {
                        if (ms[i].Name != "Spawn") continue;
                        ParameterInfo[] ps = ms[i].GetParameters();
                        if (ps.Length < 3 || ps[0].ParameterType != typeof(Vector3) || ps[1].ParameterType != typeof(Quaternion)) continue;
                        // The third parameter must accept this record's team object.
                        if (!ps[2].ParameterType.IsInstanceOfType(r.team)) continue;
                        // Among matching overloads the one with the fewest parameters wins,
                        // leaving the fewest extras to fill.
                        if (spawn == null || ps.Length < spawn.GetParameters().Length) spawn = ms[i];
                    }
                    if (spawn == null) Plugin.Log.LogWarning("Mothra's revival: this version of the game has no UnitBlueprint.Spawn(position, rotation, team) to call.");
                }
                if (spawn == null) return false;
                ParameterInfo[] p = spawn.GetParameters();
                object[] args = new object[p.Length];
                Vector3 hit;
                // Placement starts 30 above where the unit fell, and the result is raised half a
                // unit.
                Vector3 at = Fx.Ground(r.at + Vector3.up * 30f, 200f, out hit) + Vector3.up * 0.5f;
                args[0] = at; args[1] = Quaternion.identity; args[2] = r.team;
                for (int k = 3; k < p.Length; k++)
                {
                    Type t = p[k].ParameterType;
                    // Extra float parameters get 1. Other extras take their declared default, else
                    // the type's zero value or null.
                    if (t == typeof(float)) args[k] = 1f;
                    else if (p[k].HasDefaultValue && p[k].DefaultValue != null && p[k].DefaultValue != DBNull.Value) args[k] = p[k].DefaultValue;
                    else args[k] = t.IsValueType ? Activator.CreateInstance(t) : null;
                }
                spawn.Invoke(r.bp, args);
                r.dead = false;
                // The old body is cleared only after the spawn returned. A spawn that throws
                // leaves the body in place.
                Bury(r);
                return true;
            }
            catch (Exception e)
            {
                // Invoke wraps the spawn's own exception, so the inner message is the useful one.
                Plugin.WarnOnce("revive", "Mothra's revival could not spawn a unit: " + (e.InnerException != null ? e.InnerException.Message : e.Message));
                return false;
            }
        }
    }
}
