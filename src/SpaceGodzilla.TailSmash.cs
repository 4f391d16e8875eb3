using System.Collections;
using UnityEngine;

namespace FennoVio;

partial class SpaceGodzilla
{
    // --- TailSmash — a tail drop slamming a shockwave out ---------------------

    IEnumerator TailSmash(UnitRef t)
    {
        lastSmash = Time.time; if (stance == Stance.Flight) SetStance(Stance.Levitate);
        var at = Foot(t); float k = tailHurt ? 0.5f : 1f;
        tailAimW = 0f; // this take keeps its own aim
        // the tail RISES clear above the back first, held a beat high, THEN the
        // whole tail comes DOWN in a hammer drop into the ground.
        yield return Over(0.7f, (x, dt) => { tailCurveW = x; tailCurveEnd = Vector3.Lerp(tailCurveEnd, TailRoot + Vector3.up * (TailReach + 14f) * S + back * 24f * S, x * 0.15f); });
        yield return Over(0.14f, (x, dt) => { tailCurveW = x; tailCurveEnd = Vector3.Lerp(tailCurveEnd, TailRoot + Vector3.up * (TailReach + 14f) * S + back * 24f * S, x * 0.2f); });
        // The strike point sits a little short of the foe's foot, toward him, scaled by a tenth of
        // the flat distance and capped at 1.5*S.
        var hit = OnGround(at + Flat(pos - at) * Mathf.Min(1.5f * S, Hydra.Flat(at, pos) * 0.1f));
        var high = tailCurveEnd; var ctrl0 = tailCtrl;
        yield return Over(0.24f, (x, dt) => { tailCurveW = x; tailCurveEnd = Vector3.Lerp(high, hit, x * x); });
        // Waits at most 0.12s for the tip to come within 1.2*S of the ground. It ends sooner if
        // the tip is already close.
        for (float held = 0f; held < 0.12f && TailTip.y - GroundAt(TailTip) > 1.2f * S; held += Time.deltaTime) yield return null;
        // The hit lands where the tip actually came down, not where it was aimed.
        var h = OnGround(TailTip);
        Recoil(Vector3.up * 0.4f - fwd * 0.3f, 0.7f);
        KaijuWorld.Hit(h, 3.2f * S, 34f, Vector3.down, Harm.Blunt, Blow.Crush);
        // visual: a quake shockwave rolling out at the ground
        Fx.Blast(h, 7f * S, 24f);
        VfxKit.Impact(h, Vector3.down * 20f, 1.4f * S, GroundHit.Stomp);
        Fx.Ring(h + Vector3.up * 0.3f, Fx.Rot(Vector3.up, Vector3.forward), 1f * S, 12f * S, 0.4f, Pal.A(SgPal.Psy, 0.6f), true, true);
        ScreenFx.Shake(0.9f, 0.35f); ScreenFx.Hitstop(0.08f, 0.05f);
        for (int j = 0; j < foes.Count; j++)
        {
            var f = foes[j]; if (!f.unit || f.Dead) continue;
            // Giants get their girth added to the reach. Foes more than 10*S above the impact are
            // missed.
            float reach = (f.Giant ? KaijuOps.Girth(f) : 0f) + 4.5f * S; // his own tail reach
            if (Hydra.Flat(Foot(f), h) > reach || Aim(f).y - h.y > 10f * S) continue;
            // Here k halves both force and damage when the tail is hurt.
            if (f.Giant) { ForceShare(f, 0.04f * k); KaijuOps.Floor(f, Flat(Foot(f) - pos), 10f); }
            else Hurt(f, Dmg(320f * k), Vector3.up * 14f + Flat(f.Center - h) * 8f);
        }
        // the tail settles onto the ground afterwards — tpPrev is read by the
        // verlet, so the coil sinks in visibly.
        for (int j = 4; j < 13; j++) tpPrev[j] = tp[j] - Vector3.up * (0.25f * S * (j / 13f));
        yield return Over(0.7f, (x, dt) => { tailCurveW = 1f - x; });
        tailCurveW = 0f;
    }
}
