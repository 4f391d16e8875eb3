using System;
using System.Collections;
using UnityEngine;

namespace FennoVio
{
    partial class Destoroyah : MonoBehaviour, IKaiju, IGiant, IClashRole, IClashSwatter
    {
        // ---------- Variable Death Slicer: overhead line through a giant, or TWISTED CUT
        // to shear a mech — one of five swings ----------
        IEnumerator VariableSlicer(UnitRef t)
        {
            // Use("slicer") runs even when the gate fails. Spend(25f) is only tried when HornUp is
            // true, so nothing is charged while the horn is down.
            Use("slicer"); if (!(HornUp && Spend(25f))) yield break;
            // The int overload of Random.Range excludes its upper bound, so arc is 0 to 4. The
            // value 4 falls through to the final else (LUNGE).
            int arc = UnityEngine.Random.Range(0, 5);                  // rolled FIRST, integer draw
            calls.Play(KaijuCue.DesGrowl, HornTip, 1f, 0.8f);
            var cut = new SlicerMove { c = Aim(t), t = t, owner = this };
            for (var sub = Over(0.95f, cut.Charge); sub.MoveNext();) yield return null;
            // If the target died during the wind-up, the cut ends here, before any grab is
            // attempted.
            if (!Alive(t)) yield break;
            bool giant = t.Giant;
            // Non-giants always count as a win. Only giants have to pass Wins.
            cut.win = !giant || Wins(t);
            // Take is attempted only for a giant that Combat.Free reports as free. gripped is only
            // set when the take succeeded.
            cut.took = giant && Combat.Free(t) && KaijuOps.Take(t);
            if (cut.took) gripped = t;
            cut.g0 = Foot(t);
            float girth = giant ? KaijuOps.Girth(t) : 1f;
            cut.holdAt = Aim(t);
            // len is clamped to [8*S, 22*S]. For example, with S=1, a distance of 3 and a
            // girth of 2 give 4.2, which is raised to 8.
            cut.len = Mathf.Clamp((cut.holdAt - HornTip).magnitude + girth * 0.6f, 8f * S, 22f * S);
            cut.toT = Flat(cut.holdAt - pos);
            // prevTip starts at full extension, so the first stroke trails from there.
            cut.prevTip = cut.prevTipW = HornTip + HornDir * cut.len;
            cut.strike = cut.Swing;
            if (arc == 0)
            {   // UNDERSWING — crouched low by the target's feet, the blade rises straight overhead
                for (var sub = Over(0.5f, cut.Crouch); sub.MoveNext();) yield return null;
                Sfx.Cue(KaijuCue.DesBladeCut, HornTip, 1f);
                for (var sub = Over(0.28f, cut.Lunge); sub.MoveNext();) yield return null;
            }
            else if (arc == 1)
            {   // TWISTED CUT — wound to one side, then swept across to the other
                var sweep = new SlicerSwing { side = Vector3.Cross(Vector3.up, cut.toT), move = cut };
                for (var sub = Over(0.45f, sweep.Extend); sub.MoveNext();) yield return null;
                Sfx.Cue(KaijuCue.DesBladeCut, HornTip, 1f);
                for (var sub = Over(0.3f, sweep.Swing); sub.MoveNext();) yield return null;
            }
            else if (arc == 2)
            {   // OVERHEAD — rearing up, then the line chopped down through the target
                for (var sub = Over(0.45f, cut.Rear); sub.MoveNext();) yield return null;
                Sfx.Cue(KaijuCue.DesBladeCut, HornTip, 1f);
                for (var sub = Over(0.26f, cut.Chop); sub.MoveNext();) yield return null;
            }
            else if (arc == 3)
            {   // PINWHEEL — the blade lashes out level and he spins two full turns with it
                // Here len can exceed the 22*S clamp so the level spin still reaches the target.
                cut.len = Mathf.Max(cut.len, (cut.holdAt - pos).magnitude);
                var spin = new SlicerSpin { y0 = yaw, move = cut };
                for (var sub = Over(0.25f, cut.Extend); sub.MoveNext();) yield return null;
                Sfx.Cue(KaijuCue.DesBladeCut, HornTip, 1f);
                for (var sub = Over(0.75f, spin.Spin); sub.MoveNext();) yield return null;
                // yaw is put back to y0 so the spin leaves the facing as it was.
                yaw = spin.y0;
            }
            else
            {   // LUNGE — coiled, then the blade drives out at the target
                var lunge = new SlicerLunge { start = pos, end = cut.g0 + cut.toT * (girth * 0.5f), l0 = cut.len, move = cut };
                for (var sub = Over(0.4f, cut.Coil); sub.MoveNext();) yield return null;
                Sfx.Cue(KaijuCue.DesBladeCut, HornTip, 1f);
                for (var sub = Over(0.3f, lunge.Lunge); sub.MoveNext();) yield return null;
            }
            // The target is released before any counter, so it is never held during Countered.
            if (cut.took)
            {
                gripped = null;
                KaijuOps.Let(t, Vector3.zero, cut.win);
            }
            // counter / stagger when the cut lost; the horn clears before the recovery folds the neck shut
            if (!cut.win && Alive(t)) for (var sub = Countered(t, 0.1f); sub.MoveNext();) yield return null;
            for (var sub = Over(0.4f, cut.Retract); sub.MoveNext();) yield return null;
        }

        // ---------- Variable Slicer — a single full-strength cut, scaled by frac ----------
        IEnumerator VariableSlicerOn(UnitRef t, float frac)
        {
            Vector3 c = Aim(t);
            var slash = new SlicerSlashMove
            {
                self = this, c = c, t = t, frac = frac,
                len = Mathf.Clamp((c - HornTip).magnitude + KaijuOps.Girth(t) * 0.6f, 8f * S, 22f * S),
                side = Vector3.Cross(Vector3.up, Flat(c - pos))
            };
            for (var sub = Over(0.4f, slash.Draw); sub.MoveNext();) yield return null;
            slash.prev = HornTip + HornDir * slash.len;
            for (var sub = Over(0.25f, slash.Slash); sub.MoveNext();) yield return null;
            for (var sub = Over(0.3f, slash.Sheathe); sub.MoveNext();) yield return null;
        }

        // ---------- Prehensile Bladed Wing Snap: a wing SNAPS SHUT like a straitjacket —
        // one sweep, wide forward around, then clasped tight across the front ----------
        IEnumerator WingBuffet(UnitRef t)
        {
            Use("buffet");
            for (var sub = Over(0.45f, (e, _) => WingSpread(t, e * 0.52f)); sub.MoveNext();) yield return null;             // beats the wings OPEN first
            calls.Play(KaijuCue.Takeoff, Chest, 0.5f, 0.8f);
            // Closing from 0.52 by 0.82 ends at -0.30 when the easing reaches 1. That matches the
            // start of the recovery Lerp below.
            for (var sub = Over(0.22f, (e, _) => WingSpread(t, 0.52f - Easing.OutCubic(e) * 0.82f)); sub.MoveNext();) yield return null;  // then SNAPS
            Vector3 blow = OnGround(pos + Fwd * (8f * S));
            Fx3D.DustBlast(blow, 3f * S * Titans.Smoke);
            VfxKit.Skirt(blow, 14f * S, 22f * S, Vfx.Dust(blow), 24, Fwd, 0.8f);
            ScreenFx.ShakeAt(Chest, 0.6f, 0.25f);
            // A giant is caught within 24*S plus its girth on the flat. For example, with S=1 and
            // a girth of 6, the range is 30.
            if (Alive(t) && t.Giant && Hydra.Flat(Foot(t), pos) < 24f * S + KaijuOps.Girth(t))
            {   // the closing wing catches the giant and shoves it forward
                Share(t, 0.02f); KaijuOps.Reel(t, Fwd);
                KaijuOps.Shift(t, Fwd * (2f * S));
            }
            // Small units are gathered around the same point, 8*S ahead, that the dust blast used.
            SmallIn(pos + Fwd * (8f * S), 16f * S, scratch, 40);
            // Knockback is the flat direction away from the body scaled by 22, plus a fixed 10
            // upward that is not scaled by S.
            for (int i = 0; i < scratch.Count; i++) Hurt(scratch[i], Dmg(120f), Flat(scratch[i].Center - pos) * 22f + Vector3.up * 10f);
            for (var sub = Over(0.4f, (e, _) => WingSpread(t, Mathf.Lerp(-0.3f, 0f, e))); sub.MoveNext();) yield return null;
        }

        // The buffeting wings: above zero they are raised wide, below zero swept forward and down
        // across the front. He keeps facing the target.
        void WingSpread(UnitRef t, float open)
        {
            if (Alive(t))
            {
                TurnTo(Aim(t), 200f, Time.deltaTime);
                headBusy = true;
                headLook = Aim(t);
            }
            wingSpread = 1f;
            wingRaise = 80f * open;
        }
    }
}
