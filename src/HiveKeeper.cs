using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace FennoVio
{
    // Keeps the hives of the running battle and builds new bodies for them
    // through the game's own UnitBlueprint.Spawn, found by reflection. If the
    // game has no such method, or a spawn fails, the hive stops dividing.
    internal sealed class HiveKeeper : MonoBehaviour
    {
        internal static readonly List<Hive> Hives = new List<Hive>();

        // A spawn waiting to be claimed by the body it produced, matched back
        // to the hive and the form that asked for it.
        internal sealed class Claim
        {
            public Hive hive;
            public DeForm form;
            public float hp, energy, yaw, at;
            public Vector3 pos;
            public bool taken;
            public Destoroyah got;
        }
        static readonly List<Claim> claims = new List<Claim>();

        bool wasBattle;

        internal static Hive NewHive(object team)
        {
            var h = new Hive { team = team, bornAt = Time.time };
            Hives.Add(h);
            return h;
        }

        void Update()
        {
            bool battle = Game.BattleRunning;
            if (!battle)
            {
                // Clears once as the battle ends, not on every idle frame.
                if (wasBattle) { Hives.Clear(); claims.Clear(); }
                wasBattle = false;
                return;
            }
            wasBattle = true;
            for (int i = Hives.Count - 1; i >= 0; i--)
            {
                Hives[i].Prune();
                // An empty hive lingers only briefly.
                if (Hives[i].members.Count == 0 && Time.time - Hives[i].bornAt > 5f) Hives.RemoveAt(i);
            }
            for (int i = claims.Count - 1; i >= 0; i--)
            {
                // Unclaimed claims expire after 6 s with a warning. Taken ones are dropped quietly
                // on the next update.
                if (!claims[i].taken && Time.time - claims[i].at > 6f)
                    Plugin.Log.LogWarning("Destoroyah: a spawned organism never took up its share of the hive (" + claims[i].form + ", " + Mathf.RoundToInt(claims[i].hp) + " health): it is lost.");
                if (claims[i].taken || Time.time - claims[i].at > 6f)
                    claims.RemoveAt(i);
            }
        }

        // Hands the first open claim of the given team's hive to the body that
        // asks for it.
        internal static Claim Take(object team)
        {
            for (int i = 0; i < claims.Count; i++)
            {
                var c = claims[i];
                // First matching open claim in the order claims were made.
                if (!c.taken && c.hive != null && team != null && c.hive.team != null && c.hive.team.Equals(team))
                { c.taken = true; return c; }
            }
            return null;
        }

        // Whether the game's spawn method is available for this blueprint and team.
        internal static bool CanSpawn(object bp, object team)
        {
            if (broken || bp == null || team == null) return false;
            Find(bp, team);
            return spawn != null;
        }

        static MethodInfo spawn;
        static bool sought;
        static bool broken;
        static void Find(object bp, object team)
        {
            // Searched once per session, against the type of the first blueprint seen.
            if (sought) return;
            sought = true;
            foreach (var m in bp.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (m.Name != "Spawn") continue;
                var ps = m.GetParameters();
                if (ps.Length < 3 || ps[0].ParameterType != typeof(Vector3) || ps[1].ParameterType != typeof(Quaternion)) continue;
                if (!ps[2].ParameterType.IsInstanceOfType(team)) continue;
                // Among matching overloads, the one with the fewest parameters wins.
                if (spawn == null || ps.Length < spawn.GetParameters().Length) spawn = m;
            }
            if (spawn == null) Plugin.Log.LogWarning("Destoroyah: this version of the game has no UnitBlueprint.Spawn(position, rotation, team); the hive cannot divide.");
        }

        // Build one organism of the chosen form from the blueprint of `from`.
        // A claim is registered first so the new body can pick up its hive, form,
        // health and energy; the body that took it is returned in `got`.
        internal static bool Spawn(Destoroyah from, DeForm form, float hp, float energy, Vector3 at, float yaw, out Destoroyah got)
        {
            got = null;
            if (from == null || from.Unit == null || from.Unit.unit == null) return false;
            var bp = Reflect.Get(from.Unit.unit, "unitBlueprint");
            var team = from.Unit.team;
            if (!CanSpawn(bp, team)) return false;
            // Registered before spawning so the new body can Take it while it is built. `got`
            // stays null if no body claimed it by the time Spawn returns.
            var c = new Claim { hive = from.HiveOf, form = form, hp = hp, energy = energy, pos = at, yaw = yaw, at = Time.time };
            claims.Add(c);
            try
            {
                var ps = spawn.GetParameters();
                var args = new object[ps.Length];
                // Drop the body onto the ground below the requested point.
                Vector3 nrm;
                // Probes from 30 units above the point and lifts the result 0.5 above the ground.
                Vector3 drop = Fx.Ground(at + Vector3.up * 30f, 200f, out nrm) + Vector3.up * 0.5f;
                args[0] = drop; args[1] = Quaternion.Euler(0f, yaw, 0f); args[2] = team;
                for (int i = 3; i < ps.Length; i++)
                {
                    var t = ps[i].ParameterType;
                    // Extra float parameters get 1. Others get their declared default, else zero
                    // or null.
                    if (t == typeof(float)) args[i] = 1f;
                    else if (ps[i].HasDefaultValue && ps[i].DefaultValue != null && ps[i].DefaultValue != System.DBNull.Value) args[i] = ps[i].DefaultValue;
                    else args[i] = t.IsValueType ? System.Activator.CreateInstance(t) : null;
                }
                spawn.Invoke(bp, args);
                Game.Scan();
            }
            catch (System.Exception ex)
            {
                // Any failure stops all further spawning this session, and its claim is withdrawn
                // so no body picks it up.
                broken = true;
                Plugin.WarnOnce("despawn", "Destoroyah could not spawn an organism (the hive will not divide again this session): " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message));
                claims.Remove(c);
                return false;
            }
            got = c.got;
            return true;
        }
    }
}
