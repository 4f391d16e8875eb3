using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Biollante : MonoBehaviour, IKaiju, IClashRole
    {
        private IEnumerator Douse(UnitRef t, float seconds, float share, int zoneA, float ptsA, int zoneB, float ptsB)
        {
            // head is captured once, so losing the head mid-drain does not change the rates or the
            // jaw for the rest of this call.
            bool head = !headGone, paid = false;
            yield return Over(seconds, (tt, h) =>
            {
                jawWant = head && tt > 0.35f ? 1f : 0f;
                // per / bellyRate is therefore 1.5 with a head and 0.75 without, scaling both the
                // one-time points and the drain accrual.
                float per = bellyRate * (head ? 1.5f : 0.75f);
                if (head && tt > 0.2f) { headAim = Aim(t); MouthbestGrip(head: true); KaijuAid.Hinder(t, 5f * tt); }
                // When the target cannot be swallowed, gate falls back to 2, which skips both the
                // absorption and the drain accrual below.
                bool go = Alive(t) && Swallows(t, Virtue.Sap);
                float gate = go ? GateAt(t) : 2f;
                // Gate under 0.8 uses zone A and its points, 0.8 up to 1.5 uses zone B, and 1.5 or
                // more does nothing.
                if (gate < 1.5f)
                {
                    int z = gate < 0.8f ? zoneA : zoneB;
                    float pts = gate < 0.8f ? ptsA : ptsB;
                    // The points are added only on the first qualifying frame; later frames only
                    // re-apply H(t, z), and the result is always capped at AbsorptionCap.
                    t.core.Absorbed[Virtue.Sap] = Mathf.Min(t.core.AbsorptionCap[Virtue.Sap],
                        H(t, z) + (paid ? 0f : pts) * share * (per / bellyRate) * h);
                    paid = true;
                    if (go && gate < 0.8f) Corrosion.Add(t, 2, 9f);
                }
                if (Alive(t))
                {
                    KaijuOps.Floor(t, Flat(Foot(t) - pos), 7f * (head ? 2f : 1f));
                    // Unlike the one-time points, this accrues every frame while the gate holds,
                    // at 55% of the same rate.
                    if (gate < 1.5f) t.core.DrainAccrued[Virtue.Sap] += (gate < 0.8f ? ptsA : ptsB) * share * (per / bellyRate) * h * 0.55f;
                }
            });
            // Reopen the jaw state even when the target died partway through.
            jawWant = 0f;
        }

        private IEnumerator EarthDevours(UnitRef t)
        {
            calls.Play(KaijuCue.BioRoar, C, gap: 2.0f, vol: 0.9f);
            lastDevour = UnityEngine.Time.time;
            // Severed vines are left unclaimed.
            for (int i = 0; i < 4; i++) if (!vines[i].severed) Claim(vines[i]);
            var g0 = GroundPos;

            yield return Over(1.0f, (tt, h) =>
            {
                Vector3 gp = Alive(t) ? Vector3.Lerp(g0, Foot(t), 0.4f) : g0;
                BeginField(gp, 28f * S, 12f, 1f / 240f);
                for (int i = 0; i < 4; i++)
                    vines[i].want = pos + UnityEngine.Random.onUnitSphere * (15f * S + 20f * Mathf.Sin(tt * Mathf.PI * 2f + i * 1.6f));
                // True on the frame where tt crosses a multiple of 1/8 within the last 1/240 step,
                // so the burst fires about eight times across the phase.
                if (Mathf.FloorToInt((tt - 1f / 240f) * 8) != Mathf.FloorToInt(tt * 8))
                    VfxKit.Burst(gp + Vector3.up * 2f, Vector3.up, 7, 10f, 0.9f, BiPal.Tooth, 0.3f, 0.7f, 5f, 0.25f);
            });

            // Recomputed because the target may have moved during the windup.
            Vector3 g = Alive(t) ? Vector3.Lerp(g0, Foot(t), 0.4f) : g0;
            BeginField(g, 28f * S, 12f, 1f / 240f);
            ScreenFx.Shake(0.9f, 0.5f);
            calls.Play(KaijuCue.Stomp, C, gap: 0.5f, vol: 0.9f);
            for (int i = 0; i < 8; i++)
            {
                // The first four sprouts aim at foes in the field; the last four land at random
                // points in it.
                UnitRef v = i < 4 ? RandomFoeIn(g, fieldR) : null;
                Vector3 want;
                if (v != null) want = Foot(v) + UnityEngine.Random.insideUnitSphere * ((v.Giant ? KaijuOps.Girth(v) : 0f) + 5f * S);
                else { Vector2 gc = UnityEngine.Random.insideUnitCircle * fieldR; want = g + new Vector3(gc.x, 0f, gc.y); }
                // Sprouts too close to the body are moved outward.
                if (Hydra.Flat(want, pos) < 8.591f * S) want = pos + Flat(want - pos) * (9.591f * S);
                // Each sprout starts 0.1 s after the last and lives 0.1 s less, so all eight
                // expire together; sprouts 2 and 5 are hazards.
                Sprout(OnGround(want), 12f - 0.1f * i, hazard: i % 3 == 2);
                yield return Wait(0.1f);
            }
            yield return Wait(0.3f);
        }

        private IEnumerator Entanglement(UnitRef t)
        {
            // The cooldown is spent even when too few vines muster and the attack aborts.
            lastEntangle = UnityEngine.Time.time;
            if (Muster(false, 0f, 4) < 2) yield break;

            yield return Over(0.9f, (tt, h) =>
            {
                if (!Alive(t)) return;
                Vector3 foot = Foot(t), aim = Aim(t);
                Vector3 wr = vines[vineRope.Length - 1].tipWorld;
                // Skipped when the target stands farther than S + 12 on the flat from the last
                // vine tip.
                if (h < 0.1f || Flat(foot - wr).magnitude > (S + 12f)) return;
                Vector3 tg = Vector3.Lerp(S * 1.4f * C, wr, 0.2f);
                for (int f = 1; f <= 4; f++)
                {
                    Vector3 p = Vector3.Lerp(tg, wr, f / 4f);
                    if (Vector3.Distance(p, foot) < 1.8f * S || Vector3.Distance(p, aim) < 1.8f * S)
                        VfxKit.Strike(p, C - tg, 0.7f * S, BiPal.Ember);
                }
            });
            if (!Alive(t)) yield break;
            if (!Restrain(t)) yield break;

            yield return Over(1f, (tt, h) => { if (!Alive(t)) return; Restrain(t); });
            if (!Alive(t)) yield break;
            if (!Wins(t))
            {
                Vector3 aim = Aim(t);
                CrewTorn(2, 0.6f, aim, t);
                LetGo();
                yield return Over(0.45f, (tt, h) => { if (Alive(t)) Drag(t, Vector3.up, 4.5f, 0.25f); });
                VfxKit.Strike(C + Flat(aim - C) * (4.4728f * S) + Vector3.up * (4f * S), Flat(C - aim), 2.2f * S, BiPal.Sap);
                ScreenFx.Shake(1f, 0.3f);
                Suffer(0.09f, aim, t);
                Skid(pos - Foot(t), 0.6f);
                yield break;
            }

            float tick = 0f;
            yield return Over(1f, (tt, h) =>
            {
                if (!Alive(t)) return;
                Vector3 foot = Foot(t);
                Drag(t, Vector3.up, 4.5f, 0.25f);
                tick -= UnityEngine.Time.deltaTime;
                // tick starts at 0 and resets to 2.5 s, which outlasts the 1 s phase, so this
                // fires on the first frame only.
                if (tick <= 0f)
                {
                    tick = 2.5f;
                    VfxKit.Impact(foot, Vector3.down * 2f, 1f * S, GroundHit.Stomp);
                    if (tick > 1.5f)
                        VfxKit.Bolt(Aim(t), new Vector3((int)(tt * 8f) % 3 - 1, 0f, (int)tt % 3 - 1), 5, 0.08f, 0.03f, 0.4f, Glow.Ember);
                }
            });
            vel = Vector3.zero;
            yield return Over(0.16f, (tt, h) => { if (Alive(t)) Restrain(t); });
            if (Alive(t))
            {
                jawWant = 0f;
                ForceShare(t, headGone ? 0.05f : 0.1f);
                VfxKit.Strike(Aim(t), HeadDir, 2.2f * S, BiPal.Tooth);
                ScreenFx.Shake(1.2f, 0.35f);
                ScreenFx.Hitstop(0.10f, 0.05f);
                calls.Play(KaijuCue.Smack, Aim(t), gap: 0.5f, vol: 0.9f);
            }
            // Crew members are released one at a time, 0.12 s apart.
            for (int i = 0; i < crew.Count; i++)
            {
                Unclaim(crew[i]);
                yield return Wait(0.12f);
            }
            LetGo();
            if (Alive(t)) KaijuOps.Floor(t, Flat(Foot(t) - pos), 7f);
            yield return Over(0.4f);
        }

        private IEnumerator GeneticAbomination(UnitRef t)
        {
            yield return SeizeWith(t);
            if (!seized) yield break;
            yield return Over(0.7f, (tt, h) => { if (Alive(t)) Restrain(t, 0.6f, 11f); });
            if (!Alive(t)) yield break;
            if (!Wins(t))
            {
                CrewTorn(2, 0.7f, Aim(t), t);
                LetGo();
                headBusy = true; jawWant = 1f;
                headAim = Aim(t);
                yield return BeamInto(t, BeamStyle.Sap, 0.9f, () => Aim(t), 1.1f * S);
                Vector3 g2 = Alive(t) ? Aim(t) : C + fwd * (8f * S);
                HeadWound(0.6f, g2);
                contract = 1f;
                Suffer(0.15f, g2, t);
                // An escape costs half of rootMax in root health while rootHurt is false.
                if (!rootHurt)
                {
                    rootHp -= rootMax * 0.5f;
                    TearRoots(3);
                    SapBurst(roots[0].tip, Vector3.up, 8);
                    VfxKit.Impact(roots[0].tip, Vector3.down * 14f, 1f * S, GroundHit.Stomp);
                }
                // With the target dead this reduces to fwd, so the monster skids along its facing.
                Skid(pos - (Alive(t) ? Foot(t) : pos - fwd), 0.8f);
                yield break;
            }
            if (tendrilsLeft > 0)
            {
                Tendril tv = tendrils[0];
                tv.want = WrapPoint(t, 0, 4, 0f);
                tv.w = 1f;
                yield return HoldFor(t, 0.25f);
                if (!Alive(t)) yield break;
                ForceShare(t, 0.01f);
                VfxKit.Strike(tv.want, Flat(tv.want - C), 0.9f * S, BiPal.Tooth);
                tv.w = 0f;
            }
            ForceShare(t, 0.02f);
            for (int i = 0; i < crew.Count && i < 2; i++)
                VfxKit.Strike(crew[i].headAt, crew[i].mouthDir, 0.9f * S, BiPal.Tooth);
            yield return HeadInto(t, false, 0.07f);
            yield return Douse(t, 1.1f, 0.07f, 0, 55f, 1, 45f);
            if (Alive(t)) Corrosion.Add(t, 3, 15f);
            yield return ReleaseDown(t, true);
        }

        private IEnumerator GroundClaimsSky(UnitRef t)
        {
            lastSpecial = UnityEngine.Time.time;
            if (Muster(false, 0f, 4) < 2) yield break;

            yield return Over(0.6f, (tt, h) =>
            {
                if (!Alive(t)) return;
                // Assumes Clear returns at least FAN points.
                List<Vector3> ls = KaijuOps.Clear(t.Foot, pos, t.Adrift);
                for (int i = 0; i < FAN; i++)
                    vines[i].want = ls[i];
            });
            if (!Alive(t)) yield break;
            // Restrain is tried only after Wins succeeds.
            if (!(Wins(t) && Restrain(t)))
            {
                CrewTorn(3, 0.35f, Aim(t), t);
                LetGo();
                yield return Over(0.7f, (tt, h) => { if (Alive(t)) Drag(t, Vector3.up, 6f * S, 0.5f, 20f); });
                Vector3 g = (Alive(t) ? Aim(t) : C) + Vector3.up * (6f * S);
                if (!headGone) VfxKit.Strike(headPos, Vector3.down, 2f * S, new Color(1f, 0.6f, 0.2f));
                HeadWound(0.35f, g);
                Suffer(0.12f, g, t);
                // Regeneration is held at half rate for the next 8 s.
                regenCutUntil = UnityEngine.Time.time + 8f;
                regenCutK = 0.5f;
                yield break;
            }

            // The spear rises at least 4 * S even against a low target.
            SpearUp(OnGround(Foot(t)), Vector3.up, Mathf.Max(4f * S, Aim(t).y - GroundAt(Foot(t))), 0.5f, true);
            yield return Over(0.7f, (tt, h) => { if (Alive(t)) Drag(t, Vector3.up, 6f * S, 0.5f, 20f); });
            LetGo();
            if (Alive(t)) KaijuOps.Floor(t, Flat(pos - Foot(t)), 5f);
            yield return Wait(0.25f);
            if (Alive(t)) Restrain(t);
            yield return HeadInto(t, true, 0.06f);
            yield return Douse(t, 0.9f, 0.08f, 4, 70f, 0, 15f);
            if (Alive(t)) KaijuAid.Hinder(t, 2.5f);
            yield return ReleaseDown(t, false);
        }
    }
}
