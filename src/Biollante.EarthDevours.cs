/*
 * Runs five of Biollante's grappling and summoning moves as Unity coroutines, each built from
 * timed phases: Over steps a small run object's method for a set time, and Wait pauses. Three
 * moves stamp a last-used time, then claim vines or muster crew, and most phases are followed by
 * an Alive(t) check because the target can die mid-move. Entanglement, GeneticAbomination and
 * GroundClaimsSky then branch on Wins(t). A lost contest tears the crew, lets go and wounds her,
 * while a won one bites, douses through Douse and releases the prey.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Biollante : MonoBehaviour, IKaiju, IClashRole
    {
        /// <summary>
        /// The whole soak shares one SoakRun object, and its head flag is copied from !headGone
        /// once, when the soak starts.
        /// </summary>
        private IEnumerator Douse(UnitRef t, float seconds, float share, int zoneA, float ptsA, int zoneB, float ptsB)
        {
            var soak = new SoakRun { bio = this, t = t, head = !headGone, seconds = seconds, share = share,
                zoneA = zoneA, ptsA = ptsA, zoneB = zoneB, ptsB = ptsB };
            soak.step = soak.Soak;
            // Stepped by hand, since it is also run from moves that step it themselves.
            IEnumerator run = Over(seconds, soak.step);
            while (run.MoveNext()) yield return null;
            // Each MoveNext of Over becomes one frame here whatever Over yields, and the jaw
            // target is cleared only after the full soak.
            jawWant = 0f;
        }

        private IEnumerator EarthDevours(UnitRef t)
        {
            calls.Play(KaijuCue.BioRoar, C, 2.0f, 0.9f);
            lastDevour = UnityEngine.Time.time;
            // Only the first four vines are considered and severed ones are skipped, so fewer than
            // four may be claimed.
            for (int i = 0; i < 4; i++) if (!vines[i].severed) Claim(vines[i]);
            var g0 = GroundPos;

            // She hunkers down and drives the claimed vines into the ground.
            var hunker = new Hunker { owner = this, g0 = g0 };
            yield return Over(1.0f, hunker.Settle);

            // The field centre sits 40% of the way from her ground point to the target's foot, so
            // a ground point at x 0 and a foot at x 50 give x 20; with a dead target the centre
            // stays at her ground point.
            Vector3 g = Alive(t) ? Vector3.Lerp(g0, Foot(t), 0.4f) : g0;
            BeginField(g, 28f * S, 12f, 1f / 240f);
            ScreenFx.Shake(0.9f, 0.5f);
            calls.Play(KaijuCue.Stomp, C, 0.5f, 0.9f);
            for (int i = 0; i < 8; i++)
            {
                // Only the first four sprouts look for a foe in the field; later ones, and any
                // that find no foe, land at a random point in the disc of radius fieldR around g.
                UnitRef v = i < 4 ? RandomFoeIn(g, fieldR) : null;
                Vector3 want;
                // The scatter radius is 5 S, plus the foe's girth when it is a giant.
                if (v != null) want = Foot(v) + UnityEngine.Random.insideUnitSphere * ((v.Giant ? KaijuOps.Girth(v) : 0f) + 5f * S);
                else { Vector2 gc = UnityEngine.Random.insideUnitCircle * fieldR; want = g + new Vector3(gc.x, 0f, gc.y); }
                // Keeps sprouts out of a ring around her: with S = 1, a point 3 units away is
                // pushed out along the same flat direction to 9.591 units.
                if (Hydra.Flat(want, pos) < 8.591f * S) want = pos + Flat(want - pos) * (9.591f * S);
                // Each sprout starts 0.1 s after the last and lives 0.1 s less, so all eight
                // expire together; sprouts 2 and 5 are crawlers.
                Sprout(OnGround(want), 12f - 0.1f * i, i % 3 == 2);
                yield return Wait(0.1f);
            }
            yield return Wait(0.3f);
        }

        private IEnumerator Entanglement(UnitRef t)
        {
            lastEntangle = UnityEngine.Time.time;
            // The time is stamped before the crew check, so an attempt with fewer than two crew
            // still records lastEntangle.
            if (Muster(false, 0f, 4) < 2) yield break;

            // The crew close on the prey, grip it, and then either lose it or chew it.
            var coil = new Constrict { prey = t, owner = this };
            yield return Over(0.9f, coil.Close);
            if (!Alive(t)) yield break;
            if (!Restrain(t)) yield break;

            yield return Over(1f, coil.Grip);
            if (!Alive(t)) yield break;
            if (!Wins(t))
            {
                // Aim is read once, so the pull, strike and damage all use where the prey was when
                // it broke free.
                Vector3 aim = Aim(t);
                CrewTorn(2, 0.6f, aim, t);
                LetGo();
                yield return Over(0.45f, coil.Pull);
                // The strike lands 4.4728 S from her centre toward the prey and 4 S up, pointing
                // back at her.
                VfxKit.Strike(C + Flat(aim - C) * (4.4728f * S) + Vector3.up * (4f * S), Flat(C - aim), 2.2f * S, BiPal.Sap);
                ScreenFx.Shake(1f, 0.3f);
                Suffer(0.09f, aim, t);
                Skid(pos - Foot(t), 0.6f);
                yield break;
            }

            // Grip and Chew share the Constrict object, so its tick is zeroed to start Chew's
            // count afresh.
            coil.tick = 0f;
            yield return Over(1f, coil.Chew);
            vel = Vector3.zero;
            yield return Over(0.16f, coil.Lunge);
            if (Alive(t))
            {
                jawWant = 0f;
                // The bite share halves from 0.1 to 0.05 once her head is gone.
                ForceShare(t, headGone ? 0.05f : 0.1f);
                VfxKit.Strike(Aim(t), HeadDir, 2.2f * S, BiPal.Tooth);
                ScreenFx.Shake(1.2f, 0.35f);
                ScreenFx.Hitstop(0.10f, 0.05f);
                calls.Play(KaijuCue.Smack, Aim(t), 0.5f, 0.9f);
            }
            // Crew are unclaimed one at a time, 0.12 s apart, before LetGo and before the prey is
            // floored away from her.
            for (int i = 0; i < crew.Count; i++)
            {
                Unclaim(crew[i]);
                yield return Wait(0.12f);
            }
            LetGo();
            if (Alive(t)) KaijuOps.Floor(t, Flat(Foot(t) - pos), 7f);
            yield return Over(0.4f, coil.Release);
        }

        private IEnumerator GeneticAbomination(UnitRef t)
        {
            yield return SeizeWith(t);
            // SeizeWith reports its outcome through the seized field, which is checked as soon as
            // it finishes.
            if (!seized) yield break;
            // She keeps it bound in the crew's coils.
            var hold = new HoldRun { bio = this, t = t };
            yield return Over(0.7f, hold.Hold);
            if (!Alive(t)) yield break;
            if (!Wins(t))
            {
                CrewTorn(2, 0.7f, Aim(t), t);
                LetGo();
                // The beam's end point is passed as a lambda, so it is recomputed from Aim(t) each
                // time it is read.
                headBusy = true; jawWant = 1f;
                headAim = Aim(t);
                // Its atomic breath pours into the side of her that faces it.
                yield return BeamInto(t, BeamStyle.Atomic, 0.9f, () => C + Flat(Aim(t) - C) * (4.4728003f * S) + Vector3.up * (4f * S), 1.1f * S);
                Vector3 g2 = Alive(t) ? Aim(t) : C + fwd * (8f * S);
                HeadWound(0.6f, g2);
                contract = 1f;
                Suffer(0.15f, g2, t);
                // Root damage applies only while rootHurt is false, and it takes half of rootMax
                // off rootHp, so a rootMax of 200 costs 100.
                if (!rootHurt)
                {
                    rootHp -= rootMax * 0.5f;
                    TearRoots(3);
                    SapBurst(roots[0].tip, Vector3.up, 8);
                    VfxKit.Impact(roots[0].tip, Vector3.down * 14f, 1f * S, GroundHit.Stomp);
                }
                // She skids away from the prey; if it has died, pos - (pos - fwd) leaves fwd, so
                // she skids forward.
                Skid(pos - (Alive(t) ? Foot(t) : pos - fwd), 0.8f);
                yield break;
            }
            // Only tendrils[0] is used, with its weight raised to 1 for the 0.25 s hold and set
            // back to 0 afterwards.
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

            // The crew reach up and wrap the flier before the contest.
            var grab = new GrabRun { bio = this, t = t };
            yield return Over(0.6f, grab.Reach);
            if (!Alive(t)) yield break;
            // Restrain is tried only when Wins succeeds, and failing either one sends her down the
            // losing path.
            if (!(Wins(t) && Restrain(t)))
            {
                CrewTorn(3, 0.35f, Aim(t), t);
                LetGo();
                // It tears free and climbs away before it strikes down at her.
                yield return Wait(0.7f);
                // The strike-down point is 6 S above the flier, or above her centre if it has
                // died.
                Vector3 g = (Alive(t) ? Aim(t) : C) + Vector3.up * (6f * S);
                if (!headGone) VfxKit.Strike(headPos, Vector3.down, 2f * S, new Color(1f, 0.6f, 0.2f));
                HeadWound(0.35f, g);
                Suffer(0.12f, g, t);
                regenCutUntil = UnityEngine.Time.time + 8f;
                regenCutK = 0.5f;
                yield break;
            }

            // The spear is at least 4 S long, or else the flier's height above the ground, so an
            // aim at y 30 over ground at y 2 gives 28.
            SpearUp(OnGround(Foot(t)), Vector3.up, Mathf.Max(4f * S, Aim(t).y - GroundAt(Foot(t))), 0.5f, true);
            // The crew haul it down out of the sky and in to her.
            yield return Over(0.7f, grab.Pull);
            LetGo();
            if (Alive(t)) KaijuOps.Floor(t, Flat(pos - Foot(t)), 5f);
            yield return Wait(0.25f);
            // Restrain's result is ignored here, and the bite and douse follow either way.
            if (Alive(t)) Restrain(t);
            yield return HeadInto(t, true, 0.06f);
            yield return Douse(t, 0.9f, 0.08f, 4, 70f, 0, 15f);
            if (Alive(t)) KaijuAid.Hinder(t, 2.5f);
            yield return ReleaseDown(t, false);
        }
    }
}
