namespace FennoVio;
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Timed conditions on units, applied through the game's damage path:
/// blindness (a blinded giant's hits may whiff), slowing (the giant is
/// dragged back against its own movement), weakened output, beam-time
/// empowerment and damage resistance, each with its visual tell.
/// </summary>
internal sealed class KaijuStatus : MonoBehaviour
{
    /// <summary>Damage hook: the last unit component among the args is the
    /// attacker. A blinded giant's hits may whiff; weakness, empowerment,
    /// the struck unit's resistance and Mothra's scales scale the rest.
    /// Returns the damage to actually apply.</summary>
    internal static float Incoming(Component health, float dmg, object[] args)
    {
        // Fast path: with no status and no scales or corrosion, damage passes unchanged.
        if (all.Count == 0 && !MothraScales.Any && !Corrosion.Any) return dmg;
        float now = Time.time;
        Component hit = null;
        if (args != null)
            for (int a = 0; a < args.Length; a++)
            {
                Component c = args[a] as Component;
                // Later matches overwrite earlier ones, so the last unit component in args wins.
                if (c != null && Game.tUnit != null && Game.tUnit.IsInstanceOfType(c))
                    hit = c;    // last unit-shaped component = the attacker
            }
        UnitRef hu = hit != null ? Game.Lookup(hit) : null;
        if (hu != null && hu.Giant) dmg *= Corrosion.Output(hu);
        bool beaming = false;
        St s;
        if (hu != null)
        {
            s = Of(hu, false);
            if (s != null)
            {
                beaming = now < s.beamUntil;
                if (now < s.blindUntil && hu.Giant)
                {
                    // fxT doubles as the whiff flag: a 40% roll is held for a full second, so hits
                    // in that second all miss or all land.
                    if (now > s.missT + 1f)    // reroll the whiff at most once per second
                    { s.missT = now; s.fxT = UnityEngine.Random.value < 0.4f ? 1f : 0f; }
                    // A whiff returns before weakness or resistance apply.
                    if (s.fxT > 0.5f) return 0f;
                }
                if (now < s.weakUntil) dmg *= 1f - s.weakK;
                if (beaming && now < s.energyUntil) dmg *= 1f + s.energyK;
            }
        }
        // resistance of the unit being struck
        if (health != null && byHealth.TryGetValue(health.GetInstanceID(), out s) && now < s.resistUntil)
            dmg *= 1f - s.resistK;
        // Only while the attacker is beaming. Example: 100 damage, weakK 0.25, resistK 0.5 and
        // shelter gives 100 × 0.75 × 0.5 × 0.4 = 15.
        if (beaming && MothraScales.Any && health != null && MothraScales.Shelters(health, hu))
            dmg *= 0.4f;   // Mothra's scale wings
        return dmg;
    }

    /// <summary>
    /// Keyed by the health component's instance ID; all holds the same entries for per-frame
    /// iteration.
    /// </summary>
    private static readonly Dictionary<int, St> byHealth = new Dictionary<int, St>();
    private static readonly List<St> all = new List<St>();
    private static KaijuStatus inst;

    internal sealed class St
    {
        public UnitRef u;
        public float blindUntil, slowUntil, slowK, weakUntil, weakK;
        public float resistUntil, resistK, energyUntil, energyK, beamUntil, auraUntil;
        public float fxT, missT;            // blind whiff roll
        public Vector3 last;
        public bool lastSet;
    }

    private static St Of(UnitRef u, bool make)
    {
        if (u == null || u.unit == null) return null;
        Component c = u.health;
        if (c == null) return null;
        St s;
        if (byHealth.TryGetValue(c.GetInstanceID(), out s)) return s;
        // Queries never create state, so lookups on unaffected units add nothing.
        if (!make) return null;
        if (inst == null)
        {
            GameObject go = new GameObject("TAE_Status");
            DontDestroyOnLoad(go);
            inst = go.AddComponent<KaijuStatus>();
        }
        s = new St { u = u };
        byHealth[c.GetInstanceID()] = s;
        all.Add(s);
        return s;
    }

    internal static void Blind(UnitRef u, float seconds)
    {
        St s = Of(u, true);
        // Reapplying never shortens a running blindness.
        if (s != null) s.blindUntil = Mathf.Max(s.blindUntil, Time.time + seconds);
    }

    internal static bool Blinded(UnitRef u)
    {
        St s = Of(u, false);
        return s != null && Time.time < s.blindUntil;
    }

    internal static bool Beaming(UnitRef u)
    {
        St s = Of(u, false);
        return s != null && Time.time < s.beamUntil;
    }

    /// <summary>Mark a beam as active on this unit for 5 seconds. Also
    /// ignites Silk's burn.</summary>
    internal static void NoteBeam(UnitRef u)
    {
        St s = Of(u, true);
        // Overwritten, not extended by Max: each call restarts a 5-second window.
        if (s != null) s.beamUntil = Time.time + 5f;
        Silk.Burn(u);
    }

    /// <summary>While beaming, the unit's damage is raised by k for the
    /// window.</summary>
    internal static void Empower(UnitRef u, float seconds, float k)
    {
        St s = Of(u, true);
        if (s == null) return;
        s.energyUntil = Mathf.Max(s.energyUntil, Time.time + seconds);
        // The latest k replaces the old one even if the new window is shorter.
        s.energyK = k;
        s.auraUntil = Mathf.Max(s.auraUntil, Time.time + seconds);
    }

    /// <summary>Drags a giant back against its own movement by k and cuts
    /// its damage by k for the window.</summary>
    internal static void Slow(UnitRef u, float seconds, float k)
    {
        St s = Of(u, true);
        if (s == null) return;
        s.slowUntil = Mathf.Max(s.slowUntil, Time.time + seconds);
        s.slowK = k;
        // Replaces both the weakness window and its magnitude, even a longer Weaken window.
        s.weakUntil = s.slowUntil;         // a slowed giant is weakened too
        s.weakK = k;
        // Forces a fresh foot sample so the first drag isn't measured from a stale position.
        s.lastSet = false;
    }

    /// <summary>The unit deals k less damage for the window; keeps the
    /// latest magnitude.</summary>
    internal static void Weaken(UnitRef u, float seconds, float k)
    {
        St s = Of(u, true);
        if (s == null) return;
        s.weakUntil = Mathf.Max(s.weakUntil, Time.time + seconds);
        s.weakK = k;
    }

    /// <summary>Damage taken by this unit is cut by k for the window; the
    /// strongest active k holds.</summary>
    internal static void Resist(UnitRef u, float seconds, float k)
    {
        St s = Of(u, true);
        if (s == null) return;
        s.resistK = Mathf.Max(k, Time.time < s.resistUntil ? s.resistK : 0);
        s.resistUntil = Mathf.Max(s.resistUntil, Time.time + seconds);
        s.auraUntil = Mathf.Max(s.auraUntil, Time.time + seconds);
    }

    private void Update()
    {
        float now = Time.time, dt = Time.deltaTime;
        // Backwards so RemoveAt doesn't skip entries.
        for (int i = all.Count - 1; i >= 0; i--)
        {
            St s = all[i];
            if (s.u == null || s.u.unit == null || s.u.Dead)
            {
                // Without the health component the key can't be rebuilt, so the map is scanned by
                // identity over a copy, since removing during foreach would throw.
                Component hd = s.u != null ? s.u.health : null;
                if (hd != null) byHealth.Remove(hd.GetInstanceID());
                else foreach (var kv in new List<KeyValuePair<int, St>>(byHealth))
                        if (ReferenceEquals(kv.Value, s)) byHealth.Remove(kv.Key);
                all.RemoveAt(i);
                continue;
            }
            UnitRef u = s.u;
            Vector3 ct = u.Giant ? Behemoth.Aim(u) : u.Center;
            float sc = KaijuOps.ScaleOf(u);
            if (now < s.slowUntil && u.Giant)
            {
                Vector3 pos = Behemoth.Foot(u);
                if (s.lastSet)
                {
                    Vector3 d = pos - s.last;
                    d.y = 0f;
                    // Counters the frame's own movement: slowK 0.5 halves net travel, 1 cancels
                    // it. Moves of 3×scale or more in one frame are left alone, and a shove step
                    // under that is dragged back too.
                    if (d.magnitude < 3f * sc && d.sqrMagnitude > 0.000001f)
                        KaijuOps.Shift(u, -d * s.slowK);
                }
                // Sampled after the Shift so the drag isn't counted as movement next frame.
                s.last = Behemoth.Foot(u);
                s.lastSet = true;
                // A chance of dt×5 per frame gives about five bursts a second at any frame rate.
                if (UnityEngine.Random.value < dt * 5f)
                    Fx3D.Sparks(ct + UnityEngine.Random.insideUnitSphere * (2f * sc),
                        Vector3.down, 2, 3f, MoPal.Gold, MoPal.GoldDeep, 0.03f);
            }
            else s.lastSet = false;
            if (now < s.blindUntil && UnityEngine.Random.value < dt * 14f)
            {
                Vector3 sp = ct + Vector3.up * (3.5f * sc) + UnityEngine.Random.onUnitSphere * (2.2f * sc);
                bool robot = u.mech != null || u.gigan != null;
                if (robot)
                    Glyphs.Bolt(sp, sp + UnityEngine.Random.onUnitSphere * (1.2f * sc),
                        0.06f * sc, MoPal.Sky, Color.white, 0.5f, 0, 0.08f, 0);
                else
                    Fx.Star(sp, 0.9f * sc, UnityEngine.Random.value < 0.5f ? Color.white : MoPal.Gold, 0.18f);
            }
            if (now < s.auraUntil)
            {
                if (UnityEngine.Random.value < dt * 16f)
                {
                    Vector3 g = ct + new Vector3(UnityEngine.Random.Range(-1f, 1f),
                        UnityEngine.Random.Range(-1.4f, 1f), UnityEngine.Random.Range(-1f, 1f)) * (3f * sc);
                    Fx.Line(g, g + Vector3.up * (1.6f * sc), 0.07f * sc,
                        Pal.A(UnityEngine.Random.value < 0.5f ? MoPal.Gold : MoPal.Dawn, 0.7f), 0.5f, true);
                }
                if (UnityEngine.Random.value < dt * 2f)
                    Vfx.Light(ct, MoPal.Gold, 14f * sc, 1.6f, 0.5f, 0f);
            }
            // The entry lives until every window has lapsed; one live effect keeps the whole
            // record.
            if (now > s.blindUntil && now > s.slowUntil && now > s.weakUntil
                && now > s.resistUntil && now > s.energyUntil
                && now > s.beamUntil && now > s.auraUntil)
            {
                Component hd = u.health;
                if (hd != null) byHealth.Remove(hd.GetInstanceID());
                all.RemoveAt(i);
            }
        }
    }
}
