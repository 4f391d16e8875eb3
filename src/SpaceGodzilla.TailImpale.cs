using System.Collections;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FennoVio;

partial class SpaceGodzilla
{
    // --- TailImpale — the tail rises over the back and drops its tip onto a ---
    // foe in reach. Only the tip's strike counts.

    IEnumerator TailImpale(UnitRef t)
    {
        lastImpale = Time.time; if (stance == Stance.Flight) SetStance(Stance.Levitate);
        var at = Aim(t);
        tailAimW = 0f; // this take keeps its own aim
        // the tail RISES above the body, then the lash comes DOWN hard —
        // a rise-and-drop, not a forward stab.
        yield return Over(0.55f, (k, dt) =>
        {
            tailCurveW = k;
            tailCurveEnd = Vector3.Lerp(tailCurveEnd, TailRoot + new Vector3(0, 32f * S, 0) + fwd * 8f * S, k * 0.15f);
        });
        // The rise gives the foe time to vanish or die. Reset the curve weight before leaving so
        // the tail isn't left bent.
        if (!t.unit || t.Dead) { tailCurveW = 0f; yield break; }
        // wind-up: the tip draws back and loads
        yield return Over(0.18f, (k, dt) => { tailCurveW = k; tailCurveEnd = Vector3.Lerp(tailCurveEnd, TailTip + Vector3.up * 14f * S + fwd * 8f * S, k * 0.4f); });
        // Reach is judged once, before the drop, as flat distance plus the foe's girth. Moving
        // away during the drop doesn't turn a hit into a miss.
        bool hit = Hydra.Flat(Foot(t), pos) < 14f * S + KaijuOps.Girth(t);
        // Captured so the drop blends from a fixed start. The k*k easing makes the tip speed up as
        // it falls.
        var poised = tailCurveEnd; var ctrlP = tailCtrl; // the poise held at the top
        // the DROP — the tip lashes straight back DOWN, fast
        yield return Over(0.15f, (k, dt) => { tailCurveW = k; tailCurveEnd = Vector3.Lerp(poised, TailRoot + Vector3.down * 10f * S + back * 8f * S, k * k); });
        // A miss still plays the full drop, then eases the tail back over 0.4s.
        if (!hit || t.unit == null) { yield return Over(0.4f, (k, dt) => { tailCurveW = 1f - k; }); tailCurveW = 0f; yield break; }
        bool machine = KaijuAid.Machine(t);
        var impact = TailTip;
        // Machines take a larger share, and a hurt tail halves it. A machine with a hurt tail gets
        // 0.05 * 0.5 = 0.025.
        ForceShare(t, (machine ? 0.05f : 0.035f) * (tailHurt ? 0.5f : 1f));
        ScreenFx.Hitstop(0.1f, 0.04f);
        ScreenFx.Shake(0.6f, 0.25f);
        Fx.Star(impact, 4f * S, Color.white, 0.15f);
        Fx.Ring(impact, Fx.Rot((impact - tp[10]).normalized, Vector3.up), 0.4f * S, 6f * S, 0.25f, Pal.A(SgPal.Psy, 0.7f), true, true);
        if (machine)
        {
            Fx3D.Sparks(impact, -fwd + Vector3.up, 22, 14f, Color.white, SgPal.CoronaHot, 0.06f);
            Discharge(impact, 1.2f); KaijuAid.Hinder(t, 2.5f);
            KaijuAid.SapBeam(t);
        }
        else if (KaijuOps.Bleeds(t)) Fx3D.Drops(impact, -fwd, 10, 8f, 0.1f);
        yield return Over(0.5f, (k, dt) =>
        {
            KaijuOps.Reel(t, right);
            tailCurveEnd = Vector3.Lerp(Foot(t), at, 0.4f) + Vector3.up * 0.3f + right * 0.3f + Vector3.down * 6f * S * (k * 0.55f);
        });
        KaijuOps.Reel(t, right);
        // Both later blends start from this same captured point, so the tail doesn't drift.
        var inIt = tailCurveEnd; // the tail pulls back up from the hold
        yield return Over(0.25f, (k, dt) => { tailCurveW = 1f - k; tailCurveEnd = Vector3.Lerp(inIt, TailRoot, k * 0.5f); });
        if (KaijuOps.Bleeds(t) && !machine) Fx3D.Drops(TailTip, Vector3.up, 8, 6f, 0.1f);
        yield return Over(0.45f, (k, dt) => { tailCurveEnd = Vector3.Lerp(inIt, TailRoot + back * 10f * S, k * 0.25f); });
        tailCurveW = 0f;
    }
}
