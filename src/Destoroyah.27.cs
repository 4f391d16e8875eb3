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
            Vector3 c = Aim(t);
            float reachLen = 0f;
            bool lit = false;
            // reachLen shrinks from DpReach*S toward zero as e rises. The jet and the line are
            // only lit while e is strictly between 0.3 and 0.85.
            yield return Over(0.95f, (_, e) => {
                reachLen = (1f - e) * DpReach * S;
                Vector3 p = Vector3.Lerp(HornTip, c, e * 0.55f)
                    + new Vector3(-Mathf.Cos(yaw) * reachLen * 0.6f, Mathf.Sin(e * HornPi) * MaxRiseM * S, -Mathf.Sin(yaw) * reachLen * 0.6f);
                emitters[0].position = p;
                lit = e > 0.3f && e < 0.85f;
                var em = emitters[0].emission; em.enabled = lit;
                SetBlast(lit ? DpBlast * S : 0f);
                if (lit) VfxKit.Line(HornTip, p, RayW * 2f * S, Vfx.LavaR, 6);
                if (HornBlast != null)
                {   // the live blast jet itself feathers toward the reached point
                    ParticleSystem.EmissionModule bm = Blast.emission; bm.enabled = lit; Blast.transform.position = p;
                    ParticleSystem.MainModule jm = Blast.main; jm.startSpeed = new ParticleSystem.MinMaxCurve(DpBlast * S, DpBlast * 1.6f * S);
                }
            });
            // If the target died during the wind-up, the cut ends here, before any grab is
            // attempted.
            if (!Alive(t)) yield break;
            bool giant = t.Giant;
            // Non-giants always count as a win. Only giants have to pass Wins.
            bool win = !giant || Wins(t);
            // Take is attempted only for a giant that Combat.Free reports as free. gripped is only
            // set when the take succeeded.
            bool took = giant && Combat.Free(t) && KaijuOps.Take(t);
            if (took) gripped = t;
            Vector3 g0 = Foot(t);
            float girth = giant ? KaijuOps.Girth(t) : 1f;
            Vector3 holdAt = Aim(t);
            // len is clamped to [8*S, DpGape*S]. For example, with S=1, a distance of 3 and a
            // girth of 2 give 4.2, which is raised to 8.
            float len = Mathf.Clamp((holdAt - HornTip).magnitude + girth * 0.6f, 8f * S, DpGape * S);
            Vector3 toT = Flat(holdAt - pos);
            // prevTip starts at full extension, so the first strike shears from there back to the
            // horn.
            Vector3 prevTip = HornTip + HornDir * len; Vector3 prevTipW = prevTip; bool landed = false;
            Action<float> strike = k => {
                // Each strike shears the segment swept since the previous call, then moves prevTip
                // up to the current horn tip.
                KaijuOps.Shear(t, HornTip, prevTip, HornDir, win ? SlicerLethalGiantX : SlicerTwistX, win ? 0.3f : 0.07f, false);
                prevTip = HornTip; prevTipW = HornTip;
            };
            if (arc == 0)
            {   // UNDERSWING VERTICAL — low grinding rise from near the toes straight overhead
                yield return Over(0.5f, (_, e) => {
                    // Vector3.Lerp clamps t, so the tip holds at the foot for the first 0.06 of
                    // the rise.
                    Vector3 tip = Vector3.Lerp(g0, HornTip, e - 0.06f);
                    emitters[0].position = tip; VfxKit.Line(g0, tip, RayW * 1.4f * S, Vfx.LavaR, 4);
                    KaijuOps.Shear(t, g0, tip, toT, win ? SlicerLethalGiantX : SlicerTwistX, win ? 0.55f : 0.12f, false);
                });
                Sfx.Cue(KaijuCue.DesBladeCut, HornTip, 1f);
                yield return Over(0.28f, (_, e) => {
                    Vector3 tip = HornTip + HornDir * (len * (0.75f + e * 0.25f));
                    if (e == 0f) emitters[0].position = tip;
                    VfxKit.Line(NeckTip(), tip, RayW * 1.2f * S, Vfx.LavaR, 4);
                });
                VfxKit.Furrow(OnGround(g0), Vector3.up, toT, 18f * S, 1.6f * S);
            }
            else if (arc == 1)
            {   // TWISTED CUT — upward split, then back down across the other side
                Vector3 side = Vector3.Cross(Vector3.up, toT);
                yield return Over(0.45f, (_, e) => {
                    // The side offset is 1-(e+0.12)^2. That is about 0.986 at e=0, zero at e=0.88
                    // and -0.254 at e=1, so the arc crosses over near the end. Non-giants get 0.6
                    // of the offset.
                    Vector3 tip = Vector3.Lerp(g0, HornTip, e)
                        + side * ((1f - (e + 0.12f) * (e + 0.12f)) * DpGape * 0.3f * S) * (t.Giant ? 1f : 0.6f);
                    VfxKit.Line(NeckTip(), tip, RayW * 1.4f * S, Vfx.LavaR, 5);
                    // Giants are sheared toward holdAt. Smaller units are sheared sideways.
                    KaijuOps.Shear(t, tip, prevTipW, t.Giant ? holdAt - prevTipW : side, win ? 3.5f : 0.9f, win ? 0.45f : 0.1f, t.Giant);
                    prevTipW = tip;
                });
                Sfx.Cue(KaijuCue.DesBladeCut, HornTip, 1f);
                yield return Over(growFromBud, (_, e) => {
                    Vector3 tip = Vector3.Lerp(HornTip, g0, e)
                        - side * ((1f - (e + 0.12f) * (e + 0.12f)) * DpGape * 0.3f * S) * (t.Giant ? 1f : 0.6f);
                    VfxKit.Line(NeckTip(), tip, RayW * 1.4f * S, Vfx.LavaR, 5);
                    KaijuOps.Shear(t, prevTipW, tip, t.Giant ? holdAt - prevTipW : -side, win ? 3.5f : 0.9f, win ? 0.45f : 0.1f, t.Giant);
                    prevTipW = tip;
                });
            }
            else if (arc == 2)
            {   // SLASH → FETCH — a sweeping slash, SNAP the neck back off the joint
                yield return Over(0.45f, (_, e) => {
                    Vector3 tip = Vector3.Lerp(HornTip, holdAt, e);
                    emitters[0].position = tip; VfxKit.Line(HornTip, tip, RayW * 1.4f * S, Vfx.LavaR, 5);
                    KaijuOps.Shear(t, HornTip, prevTip, HornDir, win ? SlicerLethalGiantX : SlicerTwistX, win ? 0.5f : 0.12f, false);
                    prevTip = HornTip;
                });
                Sfx.Cue(KaijuCue.DesBladeCut, HornTip, 1f);
                yield return Over(0.26f, (_, e) => {
                    float l = len * HornPossum.SnapSquash(e, 0.28f);
                    emitters[0].position = HornTip + HornDir * l;
                    VfxKit.Line(NeckTip(), HornTip + HornDir * l, RayW * 1.6f * S, Vfx.LavaR, 5);
                });
            }
            else if (arc == 3)
            {   // PINWHEEL — neck lashes out LEVEL and spins one full horizontal circle about the
                // shoulder; no rise at the midpoint, no downswing — a flat horizon slash.
                float y0 = yaw;
                // Here len can exceed the DpGape clamp so the level spin still reaches the target.
                len = Mathf.Max(len, (holdAt - pos).magnitude);
                yield return Over(0.25f, (_, e) => {
                    emitters[0].position = HornTip;
                    VfxKit.Line(NeckTip(), HornTip + HornDir * (len * e), RayW * 1.6f * S, Vfx.LavaR, 5);
                });
                Sfx.Cue(KaijuCue.DesBladeCut, HornTip, 1f);
                float hitAngle = 0f;
                yield return Over(0.75f, (k, e) => {
                    yaw = y0 + e * HornSpinTurns * (HornSpinCw ? -1f : 1f) * 2f * Mathf.PI;
                    hitAngle = e * HornSpinTurns * 2f * Mathf.PI;
                    emitters[0].position = HornTip;
                    VfxKit.Line(NeckTip(), HornTip + HornDir * len, RayW * 1.6f * S, Vfx.LavaR, 5);
                    strike(k);
                    // landed allows a single extra strike, once the spin passes a quarter turn and
                    // the height check holds.
                    if (!landed && e * HornSpinTurns >= 0.25f && pos.y * ViewCull.Mag <= DpGape * S) { landed = true; strike(k); }
                });
                // yaw is put back to y0 so the spin leaves the facing as it was.
                yaw = y0;
            }
            else
            {   // LUNGE — the blade drives out at the target, then is drawn back to the body
                Vector3 start = pos;
                Vector3 end = g0 + toT * (girth * 0.5f);
                yield return Over(0.4f, (k, e) => {
                    Vector3 tip = HornTip + HornDir * (len * e);
                    emitters[0].position = tip; VfxKit.Line(NeckTip(), tip, RayW * 1.4f * S, Vfx.LavaR, 5);
                    strike(k);
                });
                Sfx.Cue(KaijuCue.DesBladeCut, HornTip, 1f);
                float l0 = len;
                yield return Over(growFromBud, (_, e) => {
                    float l = l0 * (1f - HornPossum.SnapSquash(e, 0.28f));
                    // Max(l0, 0.01f) keeps the ratio finite if len were zero.
                    Vector3 tip = Vector3.Lerp(start, end, l / Mathf.Max(l0, 0.01f));
                    emitters[0].position = tip;
                    VfxKit.Line(NeckTip(), tip, RayW * 1.6f * S, Vfx.LavaR, 5);
                });
            }
            // The target is released before any counter, so it is never held during Countered.
            if (took)
            {
                gripped = null;
                KaijuOps.Let(t, Vector3.zero, win);
            }
            // counter / stagger when the cut lost; the horn clears before the recovery folds the neck shut
            if (!win && Alive(t)) yield return Countered(t, 0.1f);
            yield return Over(0.4f, (k, e) => {
                emitters[0].position = HornTip;
                // Both the length and the width of the line shrink to zero at e=1.
                VfxKit.Line(NeckTip(), HornTip + HornDir * len * (1f - e), RayW * 1.6f * S * (1f - e), Vfx.LavaR, 3);
            });
        }

        // ---------- Variable Slicer — a single full-strength cut, scaled by frac ----------
        IEnumerator VariableSlicerOn(UnitRef t, float frac)
        {
            Vector3 c = Aim(t);
            float reachLen = Mathf.Clamp((c - HornTip).magnitude + KaijuOps.Girth(t) * 0.6f,
                                         8f * S, DpGape * S);
            Vector3 side = Vector3.Cross(Vector3.up, Flat(c - pos));
            yield return Over(0.4f, (_, e) => {
                reachLen = (1f - e) * DpReach * S;
                Vector3 reachAt = Vector3.Lerp(HornTip, c, e * 0.55f);
                Vector3 p = reachAt + new Vector3(
                    -Mathf.Cos(yaw) * reachLen * 0.6f,
                    Mathf.Sin(e * HornPi) * MaxRiseM * S,
                    -Mathf.Sin(yaw) * reachLen * 0.6f);
                emitters[0].position = p;
                VfxKit.Line(HornTip, p, RayW * 2f * S, Vfx.LavaR, 6);
            });
            Vector3 prev = HornTip + HornDir * reachLen;
            bool cut = false;
            yield return Over(0.25f, (_, e) => {
                // Lerp clamps t, so the tip stays at the horn for the first tenth of the cut.
                Vector3 tip = Vector3.Lerp(HornTip, c, e - 0.1f)
                    + side * ((1f - (e + 0.12f) * (e + 0.12f)) * DpCutW * 0.8f * S);
                // The target's sway peaks at 6*S sideways at the midpoint e=0.5.
                KaijuVisual.Reactive(t, t.Anchor + side * (Mathf.Sin(e * HornPi) * 6f * S));
                VfxKit.Line(HornTip, tip, RayW * 1.4f * S, Vfx.LavaR, 5);
                // The cloth fragment and impact fire only once, and only against non-giants. The
                // impact scales with frac.
                if (!cut && !t.Giant)
                {
                    VfxKit.ClothFrag(t, prev, tip, RayW * 2.6f, 7);
                    HitEffects.Impact(Vector3.Lerp(prev, tip, 0.5f), tip - prev, 1.4f * frac);
                    cut = true;
                }
                prev = tip;
            });
            yield return Over(growFromBud, (_, e) => {
                float l = reachLen * (1f - HornPossum.SnapSquash(e, 0.28f));
                emitters[0].position = HornTip + HornDir * l;
                VfxKit.Line(HornTip, HornTip + HornDir * l, RayW * 1.6f * S, Vfx.LavaR, 5);
                KaijuVisual.Reactive(t);
            });
        }

        // ---------- Prehensile Bladed Wing Snap: a wing SNAPS SHUT like a straitjacket —
        // one sweep, wide forward around, then clasped tight across the front ----------
        IEnumerator WingBuffet(UnitRef t)
        {
            Use("buffet");
            yield return Over(0.45f, (_, e) => WingSpread(t, e * 0.52f));             // beats the wings OPEN first
            calls.Play(KaijuCue.Takeoff, Chest, 0.5f, 0.8f);
            // Closing from 0.52 by 0.82 ends at -0.30 when SnapSquash reaches 1. That matches the
            // start of the recovery Lerp below.
            yield return Over(0.22f, (_, e) => WingSpread(t, 0.52f - HornPossum.SnapSquash(e, 0.22f) * 0.82f));  // then SNAPS
            Vector3 blow = OnGround(pos + Fwd * (8f * S));
            Fx3D.DustBlast(blow, 3f * S * Titans.Smoke);
            VfxKit.Skirt(blow, 14f * S, DpGape * S, Vfx.Dust(blow), 24, Fwd, 0.8f);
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
            // Knockback is the flat direction away from the body scaled by DpGape, plus a fixed 10
            // upward that is not scaled by S.
            for (int i = 0; i < scratch.Count; i++) Hurt(scratch[i], Dmg(120f), Flat(scratch[i].Center - pos) * DpGape + Vector3.up * 10f);
            yield return Over(0.4f, (_, e) => WingSpread(t, Mathf.Lerp(-0.3f, 0f, e)));
        }
    }
}
