using UnityEngine;

namespace FennoVio;

/// <summary>
/// The Gravity Beam has two ways of taking a fight: to pull a titan apart where it
/// stands, and to tow it, unresisting, until the horizon has it. Whichever is done
/// to it, the titan is the one choosing nothing. No kaiju's controller is switched
/// off for this; it is simply not allowed to change its mind while it is held, which
/// is a different thing and a kinder one.
/// </summary>
internal static class Gravity
{
    // ----------------------------------------------------- the grip itself

    internal static void Begin(UnitRef t, BlackHole h)
    {
        // A dead or unbound titan is never gripped.
        if (t == null || t.unit == null || t.Dead || h == null) return;
        // Only the first controller found is gripped. The order of these checks decides which one
        // that is if more than one is set.
        if (t.beast != null) { t.beast.GravityGrip(h); return; }
        if (t.hydra != null) { t.hydra.GravityGrip(h); return; }
        if (t.levi != null) { t.levi.GravityGrip(h); return; }
        if (t.phoenix != null) { t.phoenix.GravityGrip(h); return; }
        if (t.mothra != null) { t.mothra.GravityGrip(h); return; }
        if (t.mech != null) { t.mech.GravityGrip(h); return; }
        if (t.orga != null) { t.orga.GravityGrip(h); return; }
        if (t.gigan != null) { t.gigan.GravityGrip(h); return; }
        if (t.bio != null) { t.bio.GravityGrip(h); return; }
        // Destoroyah, SpaceGodzilla and the fetched kaiju have no Gravity Beam of
        // their own to be drawn into; they keep their wits through it.
    }

    /// <summary>
    /// What the titan does when <i>it</i> has taken enough strain to stop being the
    /// master of its own flight: it cries, and the ground at its feet breaks.
    /// Nothing is thrown at it and its controller is never touched.
    /// </summary>
    internal static void Losing(UnitRef t)
    {
        if (t == null || t.unit == null) return;
        KaijuOps.Cry(t, Ultimate.Mid(t), 1f);
        Vector3 foot = Behemoth.Foot(t);
        Fx3D.DustBlast(foot, 2.5f * KaijuOps.ScaleOf(t) * Titans.Smoke);
        Fx.GroundCrack(foot, Vector3.up, 4f * KaijuOps.ScaleOf(t), false, false, false);
        Fx3D.Pebbles(foot + Vector3.up * 0.5f, Vector3.up, 10, 12f, KaijuOps.ScaleOf(t));
    }

    /// <summary>The grip lets go: nothing is carved up by it, and nothing more is done.</summary>
    internal static void End(UnitRef t)
    {
    }

    // ----------------------------------------------------- the horizon's own ending

    /// <summary>
    /// The titan is at the horizon: it is removed from play as though it were never
    /// there, which is the one true answer the base game has; everyone else's
    /// kaiju never had their numbers written for it to leave. Everything that was on
    /// the body goes with it; a <see cref="HorizonAftermath"/> cleans itself up
    /// once the event has finished so that, in the frame it ends, nothing of it is
    /// left running.
    /// </summary>
    internal static void Consume(UnitRef t, UnitRef by)
    {
        // A titan can be consumed only while alive, so the ending never runs on a corpse.
        if (t == null || t.unit == null || t.Dead) return;
        if (t.beast != null) t.beast.Consumed();
        else if (t.hydra != null) t.hydra.Consumed();
        else if (t.levi != null) t.levi.Consumed();
        else if (t.phoenix != null) t.phoenix.Consumed();
        else if (t.mothra != null) t.mothra.Consumed();
        else if (t.mech != null) t.mech.Consumed();
        else if (t.orga != null) t.orga.Consumed();
        else if (t.gigan != null) t.gigan.Consumed();
        else if (t.bio != null) t.bio.Consumed();
        else if (t.ext is Destoroyah dl) dl.Consumed();
        // Whatever kaiju it was, its model is put away here.
        Transform r = KaijuSqueeze.RootOf(t);
        // Runs after any Consumed call and for every kind of kaiju, including those with no
        // handler. If RootOf returns null, nothing is hidden.
        if (r != null) r.gameObject.SetActive(false);
    }

    // ----------------------------------------------------- the machine, for the field

    /// <summary>Current strain on a titan, 0..1; zero where there is no machine.</summary>
    internal static float Strain(BlackHole h, UnitRef t)
    {
        // With no machine there is no strain, whatever the titan.
        if (h == null) return 0f;
        return h.Strain(t);
    }

    /// <summary>The direction a thing is pulled, laid flat.</summary>
    internal static Vector3 Toward(BlackHole h, Vector3 from)
    {
        // The height is dropped so the pull is always horizontal.
        Vector3 p = h.O - from; p.y = 0f;
        // A thing at the centre gets forward instead of a zero direction.
        return p.sqrMagnitude > 1e-4f ? p.normalized : Vector3.forward;
    }
}
