/*
 * Wraps one game unit around a component. When built, it reads the unit's data object,
 * rigidbodies, health handler and team by reflection, and it exposes health, death, team checks,
 * damage and knockback. The constructor finds body parts, falls back between main, hip, torso and
 * the heaviest rig, sums the mass and records the starting position and health. Damage checks for
 * a shield or black hole, scales damage for giants and then calls the game's TakeDamage method by
 * reflection, editing health directly if that cannot be done.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using ParticleSystem = UnityEngine.ParticleSystem;
using Light = UnityEngine.Light;

namespace FennoVio;

// a tracked unit: wraps the game's unit component, its body parts, health and team
class UnitRef {
public Component unit;
public GameObject go;
public object data;
public Component health;
public object team;
public Rigidbody[] rigs;
public Rigidbody main, head, torso, hip;
/// <summary>
/// True when any of the eleven listed references is set. arms and dest do not count.
/// </summary>
public bool Giant => hydra != null || beast != null || levi != null || phoenix != null || mech != null || orga != null || gigan != null || mothra != null || sgod != null || bio != null || ext != null;
public float startHealth;
/// <summary>
/// The constructor recomputes this from the rigs.
/// </summary>
public float totalMass = 1f;
public int id, stamp, scans;
public Vector3 firstPos;
public bool moved, decided;
public Hydra hydra;
public Behemoth beast;
public Leviathan levi;
public Phoenix phoenix;
public Mechanoid mech;
public Orga orga;
public Gigan gigan;
public Mothra mothra;
public SpaceGodzilla sgod;
public Biollante bio;
public IGiant ext;
public Rigidbody[] arms;
public Destoroyah dest;

public UnitRef(Component u)
{
    unit = u; go = u.gameObject; id = u.GetInstanceID();
    // The unit's "data" member is tried first, then a child component of Game.tData when that type
    // is known.
    data = Reflect.Get(u, "data") ?? (Game.tData != null ? go.GetComponentInChildren(Game.tData) : null);
    rigs = go.GetComponentsInChildren<Rigidbody>();

    // body parts are read from the data component first, then matched by rig name
    main = Part("mainRig");
    head = Part("head", "head");
    torso = Part("torso", "torso", "chest");
    hip = Part("hip", "hip", "pelvis");
    // If there is no mainRig, hip is used, then torso, then the heaviest rig. Missing torso and
    // hip then fall back to main.
    if (main == null) main = hip != null ? hip : torso != null ? torso : Heaviest();
    if (torso == null) torso = main;
    if (hip == null) hip = main;

    // The handler comes from data's healthHandler, else from a child component of Game.tHealth.
    health = (data != null ? Reflect.Get(data, "healthHandler") : null) as Component;
    if (health == null && Game.tHealth != null) health = go.GetComponentInChildren(Game.tHealth);

    totalMass = 0f;
    foreach (var r in rigs) if (r != null) totalMass += r.mass;
    // A near-zero mass sum is replaced by 1.
    if (totalMass < 0.01f) totalMass = 1f;
    // This must run after the parts and data are resolved, because Center and Health read them.
    firstPos = Center; startHealth = Health;
    RefreshTeam();
}

Rigidbody Heaviest()
{
    Rigidbody best = null;
    // On equal masses the first rig wins, and the result is null when there are no rigs.
    foreach (var r in rigs) if (r != null && (best == null || r.mass > best.mass)) best = r;
    return best;
}

/// <summary>
/// Accepts a Rigidbody directly, or a Component or GameObject that carries one.
/// </summary>
static Rigidbody AsRig(object o)
{
    if (o is Rigidbody r) return r;
    if (o is Component c) return c.GetComponent<Rigidbody>();
    if (o is GameObject g) return g.GetComponent<Rigidbody>();
    return null;
}

Rigidbody Part(string dataName, params string[] hints)
{
    if (data != null)
    {
        var fromData = AsRig(Reflect.Get(data, dataName));
        if (fromData != null) return fromData;
    }
    // Exact lowercase name matches for all hints are tried before any substring match, so a rig
    // named exactly "head" beats one that only contains it. Part("mainRig") has no hints, so it
    // relies on data alone.
    foreach (var h in hints)
        foreach (var r in rigs) if (r != null && r.name.ToLowerInvariant() == h) return r;
    foreach (var h in hints)
        foreach (var r in rigs) if (r != null && r.name.ToLowerInvariant().Contains(h)) return r;
    return null;
}

/// <summary>
/// Tries a member named Team, then a lookup by type name. A null result keeps the previous team.
/// </summary>
public void RefreshTeam() { var t = Reflect.Get(unit, "Team") ?? Reflect.GetByTypeName(unit, "Team"); if (t != null) team = t; }
public Vector3 Center => torso != null ? torso.worldCenterOfMass : main != null ? main.worldCenterOfMass
    : go != null ? go.transform.position : Vector3.zero;
public float Health { get => data == null ? 1f : Reflect.ToFloat(Reflect.Get(data, "health"), 1f);
    set { if (data != null) Reflect.Set(data, value, "health"); } }
/// <summary>
/// Uses data's maxHealth when it is positive, else startHealth with a floor of 1. With maxHealth 0
/// and startHealth 0.5, the result is 1.
/// </summary>
public float MaxHealth => (data != null ? Reflect.ToFloat(Reflect.Get(data, "maxHealth"), 0f) : 0f) is float m && m > 0 ? m : Mathf.Max(1f, startHealth);
public bool Dead { get {
    if (unit == null || go == null) return true;
    // A bool Dead member on data decides. Without one, health at or below zero counts as dead, and
    // a unit with no data is alive until its objects are destroyed.
    if (data != null) { var d = Reflect.Get(data, "Dead"); if (d is bool b) return b; return Health <= 0f; }
    return false; } }

/// <summary>
/// Both teams must be known, they are compared with Equals, and a unit is never its own enemy.
/// </summary>
public bool IsEnemyOf(UnitRef o) => o != null && o != this && team != null && o.team != null && !team.Equals(o.team);

public void Damage(float dmg, Vector3 dir, UnitRef attacker = null)
{
    // Dead targets are ignored before any shield or black-hole check.
    if (Dead) return;
    // an active shield may absorb the blow
    if (attacker != null && Bastion.Up && Bastion.Absorb(attacker, this, dmg)) return;
    // an active black hole may swallow the target outright
    if (attacker != null && BlackHole.Active != null && attacker != this && BlackHole.Swallows(attacker, this)) return;
    // Only giants have their damage scaled, by MicroOxygen.Taken.
    if (Giant) dmg *= MicroOxygen.Taken(this);
    // KaijuMusic is given the health from before the hit so it can compare it with the health
    // afterwards.
    float hpBefore = KaijuMusic.Before(attacker, this);
    ApplyGameDamage(dmg, dir, attacker);
    KaijuMusic.Hit(attacker, this, hpBefore);
}

// Damage through the game's own pipeline: call HealthHandler.TakeDamage*.
// If that's unavailable, fall back to editing health directly.
void ApplyGameDamage(float dmg, Vector3 dir, UnitRef attacker)
{
    if (health != null)
    {
        var m = Game.TakeDamageMethod(health.GetType());
        if (m != null)
        {
            try
            {
                var ps = m.GetParameters(); var args = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++)
                {
                    Type pt = ps[i].ParameterType;
                    // The first parameter gets dmg, a Vector3 gets dir, and a parameter that
                    // accepts the attacker's unit gets it. Any other parameter gets DefaultFor.
                    if (i == 0) args[i] = dmg;
                    else if (pt == typeof(Vector3)) args[i] = dir;
                    else if (attacker != null && attacker.unit != null && pt.IsInstanceOfType(attacker.unit)) args[i] = attacker.unit; // SourceHolder
                    else args[i] = DefaultFor(ps[i]);
                }
                // Returning here skips the direct health edit. That edit runs only when there is
                // no handler, no method, or the call threw.
                m.Invoke(health, args); return;
            }
            catch (Exception e) { Plugin.WarnOnce("dmgcall", "TakeDamage call failed, using direct health edit: " + e.Message); }
        }
    }
    Health -= dmg; // fallback
}

// Use the parameter's declared default where there is one, else a value default,
// rather than a flat null.
static object DefaultFor(System.Reflection.ParameterInfo p)
{
    Type t = p.ParameterType;
    object def = null;
    if ((p.Attributes & System.Reflection.ParameterAttributes.HasDefault) != 0)
    {
        try { def = p.DefaultValue; } catch { def = null; }
        // DBNull or Missing mean there is no usable default value.
        if (def is DBNull || def is System.Reflection.Missing) def = null;
    }
    try
    {
        // An enum gets its declared default, or 0 converted to the enum.
        if (t.IsEnum) return Enum.ToObject(t, def ?? 0);        // enum default
        if (def != null && t.IsInstanceOfType(def)) return def; // optional param default
        // Value types get a new zeroed instance, and reference types get null.
        return t.IsValueType ? Activator.CreateInstance(t) : null; // value default for the rest
    }
    catch { return t.IsValueType ? Activator.CreateInstance(t) : null; }
}

// Knock the body: a non-giant hit hard enough topples, then every
// non-kinematic rig gets the velocity change.
public void Push(Vector3 dv)
{
    if (rigs == null) return;
    float mag = dv.magnitude;
    // Only non-giants topple, and only at 7 or more: a dv of length 8 topples, 6 does not.
    bool tumble = !Giant && mag >= 7f;
    // Topple runs before the forces and Tumble after them.
    if (tumble) TabsBody.Topple(this, TabsBody.DownFor(mag));
    foreach (var r in rigs)
        if (r != null && !r.isKinematic) r.AddForce(dv, ForceMode.VelocityChange);
    if (tumble) TabsBody.Tumble(this, dv);
}
}
