using System.Collections;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FennoVio;

partial class SpaceGodzilla
{
    // --- TailSwing — a wide sweep of the tail across foes in reach -----------
    // A chained swing skips the wind-up — `chained` skips it.

    IEnumerator TailSwing(UnitRef t, bool chained = false)
    {
        // Off the ground, he first lands and spends 0.35s bracing before swinging.
        lastTail = Time.time; if (stance != Stance.Ground) { SetStance(Stance.Ground); yield return Over(0.35f, (x, dt) => crouch = 0.3f * x); }
        var at = Foot(t);
        // The side comes from which side of him the foot lies, with exactly ahead counting as
        // right. The yaw is captured so the sweep angle ignores turning mid-swing.
        float side = Vector3.Dot(at - pos, right) >= 0 ? 1f : -1f, y0 = yaw;
        float k = tailHurt ? 0.5f : 1f;
        tailStiff = 1f;
        // A chained swing skips this, so the twist jumps straight to the start angle.
        if (!chained) yield return Over(0.5f, (x, dt) => { twist = Mathf.Lerp(0f, 42 * side, x); tailStiff = 1f; });
        // the sweep: the twist carries the tail across from one side to the other
        struck.Clear(); bool any = false; float y1 = yaw; var lastTip = TailTip;
        yield return Over(0.42f, (x, dt) =>
        {
            twist = Mathf.Lerp(42 * side, -55 * side, x);
            tailStiff = 1f;
            // the tail is aimed ALONG his sweep, away from the body and out to reach
            float sa = y0 + twist * 0.5f;
            var sdir = new Vector3(Mathf.Sin(sa * Mathf.Deg2Rad), 0, Mathf.Cos(sa * Mathf.Deg2Rad)).normalized;
            tailAim = pos + Vector3.up * (TailHip * 0.4f * S) + sdir * (TailReach * 1.5f * S);
            tailAimW = 1f; // its own direction for the whole sweep
            tailWhip = 1f;
            // one clump — the whole tail sweeps at once
            if (true) { float rj = SwingChain(t); if (rj >= 0.66f) any = true; }

            // if the sweep is jammed at a creature (or the tip did not move), release the aim
            if ((any || MoverBlocked(t) || lastTip == TailTip) && x < 0.7f)
                tailAimW = 0f;
            // Trail only in the last 45% of each tenth of the sweep. At x = 0.06 it draws (0.6),
            // at x = 0.03 it doesn't (0.3). It joins last frame's tip to this one.
            if ((x * 10f % 1f) > 0.55f) Glyphs.Line(lastTip, TailTip, 0.6f * S, Pal.A(SgPal.Psy, 0.5f), 0.15f, true);
            lastTip = TailTip;
        });
        if (any) ScreenFx.Shake(0.4f, 0.2f);
        yield return Over(0.6f, (x, dt) => { twist = Mathf.Lerp(-55 * side, 0f, x); tailStiff = 1f; });
        twist = 0f; tailStiff = 1f;
    }

    // One frame of the sweep's reach: every foe the tail passes through is struck once (struck
    // holds who has been hit this swing). Giants take a share and are knocked aside, smaller ones
    // are hurt and thrown along the sweep. Returns 1 when something was struck this frame.
    float SwingChain(UnitRef t)
    {
        float k = tailHurt ? 0.5f : 1f, hitK = 0f;
        Vector3 along = Flat(TailTip - TailPoint(6));
        for (int j = 0; j < foes.Count; j++)
        {
            var f = foes[j];
            if (f.unit == null || f.Dead || struck.Contains(f)) continue;
            float reach = (f.Giant ? KaijuOps.Girth(f) : 0.6f * S) + 1.5f * S;
            bool touched = false;
            for (int i = 4; i < 12 && !touched; i += 2) touched = Hydra.Flat(Foot(f), TailPoint(i)) < reach && Aim(f).y - groundY < 14f * S;
            if (!touched) continue;
            struck.Add(f);
            hitK = 1f;
            Vector3 at = Vector3.Lerp(TailTip, Aim(f), 0.5f);
            if (f.Giant) { ForceShare(f, 0.03f * k); KaijuOps.Reel(f, along); Fx.Clash(at, along, true); ScreenFx.Hitstop(0.06f, 0.05f); }
            else Hurt(f, Dmg(280f * k), along * 22f + Vector3.up * 10f);
        }
        return hitK;
    }

    // The sweep is jammed when the tail tip is buried in the target's body.
    bool MoverBlocked(UnitRef t)
    {
        return t.unit != null && !t.Dead && t.Giant && Hydra.Flat(TailTip, Foot(t)) < KaijuOps.Girth(t) * 0.8f;
    }

    // telekinetic counter — a flash at the midpoint toward the attacker, a short
    // invulnerable beat, then the attacker is thrown away from him.

    IEnumerator TeleCounter(UnitRef a)
    {
        lastCounter = Time.time;
        var at = Aim(a);
        // the blow is caught at the midpoint between him and the attacker
        var mid = Vector3.Lerp(C, at, 0.55f);
        ScreenFx.Hitstop(0.12f, 0.03f);
        var wd = at - C;
        Fx.Ring(mid, Fx.Rot(wd.normalized, Vector3.up), 0.5f * S, 7f * S, 0.3f, Pal.A(SgPal.Psy, 0.8f), true, true);
        Fx.Star(mid, 4f * S, SgPal.Psy, 0.15f);
        Fx3D.Flash(mid, SgPal.Psy, 25f * S, 4f, 0.2f);
        // The invulnerability outlasts the 0.25s wait before the throw.
        invulnUntil = Time.time + 0.5f; // nothing registers against him for half a second
        yield return Over(0.25f, (k, dt) => { });
        if (!a.unit || a.Dead) yield break;
        // Taken after the wait, from where the attacker now stands. `at` is from before.
        var away = Flat(Foot(a) - pos);
        Fx.Ring(at, Fx.Rot(away, Vector3.up), 1f * S, 14f * S, 0.4f, Pal.A(SgPal.Psy, 0.6f), true, true);
        ForceShare(a, 0.03f * TeleK);
        KaijuOps.Floor(a, away, 14f * TeleK);
        ScreenFx.Shake(0.9f, 0.25f);
        yield return Over(0.3f, (k, dt) => { });
    }
}
