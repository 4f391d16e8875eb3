using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Biollante : MonoBehaviour, IKaiju, IClashRole
    {
        /// <summary>
        /// Planetary Overgrowth. She grabs every giant on her ground that
        /// she out-wrestles and floods that ground with growths. She spears
        /// the small foes, pays in sap for the grips that broke, and spits
        /// at and digests what she holds. Afterwards her meters are reset
        /// and she may not burrow for a while.
        /// </summary>
        private IEnumerator PlanetaryOvergrowth()
        {
            calls.Play(KaijuCue.BioRoar, C, 2.0f);
            lastOver = Time.time;
            // This stays set for the whole move until it is cleared just before the closing ring.
            cineHeld = true;
            if (!rooted) TakeRoot();
            // Severed vines are not claimed.
            for (int i = 0; i < 4; i++) if (!vines[i].severed) Claim(vines[i]);
            Vector3 g0 = GroundPos;
            // Every phase of the awakening runs from one shared state.
            var wake = new Awakening { kaiju = this, g0 = g0 };

            // The howl: she gathers herself while the ground cracks out around her.
            yield return Over(1.6f, wake.Gather);

            // The stamp.
            Fx3D.Flash(CorePos, BiPal.Amber, 80f * S, 6f, 0.6f);
            ScreenFx.Shake(1.6f, 1.2f);
            calls.Play(KaijuCue.Stomp, C, 0.5f);
            yield return Over(1f, wake.Rise);

            // The seizure: up to four giants on her ground. The ones she
            // out-wrestles are held and the rest break free.
            float R = 45f * S;
            List<UnitRef> caught = new List<UnitRef>(), broke =
                new List<UnitRef>();
            wake.caught = caught;
            wake.broke = broke;
            // Only giants that pass every filter count toward the cap of four. Winners and losers
            // share that cap.
            for (int n = 0; n < foes.Count
                && caught.Count + broke.Count < 4; n++)
            {
                UnitRef q = foes[n];
                if (!Alive(q) || !q.Giant || Hydra.Flat(Foot(q), pos) > R
                    || !Combat.May(q)) continue;
                if (Wins(q)) { caught.Add(q); Combat.Bind(q, Combat.Kind.Hold); }
                else broke.Add(q);
            }

            // The old growths wither. Eight new ones sprout, first around
            // the giants she reached and then scattered over her ground,
            // but never against her own body.
            for (int i = 0; i < growths.Count; i++)
                if (growths[i].on) Wither(growths[i]);
            BeginField(g0, R, 6, 0);
            int planted = 0;
            for (int qi = 0; qi < caught.Count + broke.Count && planted < 8;
                qi++)
            {
                UnitRef whose = qi < caught.Count ? caught[qi]
                    : broke[qi - caught.Count];
                // Each reached giant gets two sprouts on opposite sides, each jittered by up to
                // 40°, at its girth plus 3 * S. Four giants use all eight sprouts.
                for (int rep = 0; rep < 2 && planted < 8; rep++)
                { Sprout(OnGround(Foot(whose) + Quaternion.Euler(0,
                        180 * rep + UnityEngine.Random.Range(-40f, 40f), 0)
                        * Vector3.forward
                        * (KaijuOps.Girth(whose) + 3f * S)),
                    7, false); planted++; yield return Wait(0.08f); }
            }
            while (planted < 8)
            {
                Vector2 ring = UnityEngine.Random.insideUnitCircle * R;
                Vector3 spot = g0 + new Vector3(ring.x, 0f, ring.y);
                // Spots closer than 8.591 * S to her are re-placed from her position at 10.591 *
                // S, which keeps growths off her body.
                if (Hydra.Flat(spot, pos) < 8.591f * S)
                    spot = pos + Flat(spot - pos) * (10.591f * S);
                // planted keeps counting from the giant sprouts, so the flagged ones shift. With
                // one giant reached, counting starts at 2 and only 3 and 6 are flagged.
                Sprout(OnGround(spot), 7, planted % 3 == 0);
                planted++; yield return Wait(0.08f);
            }

            // spear the small foes on her ground
            for (int q = 0; q < 10; q++)
            {
                UnitRef p = RandomFoeIn(g0, R);
                // A null or giant draw still uses up an attempt, and the same foe can be drawn
                // twice.
                if (p == null || p.Giant) continue;
                Vector3 at = OnGround(p.Center);
                SpearUp(at, (Vector3.up + UnityEngine.Random.insideUnitSphere
                    * 0.3f).normalized, 6 * S, 0.4f);
                HitSmall(at, 4 * S, 340, Vector3.up * 15f, 10);
                // Puddles form on attempts 0, 3, 6 and so on.
                if (q % 3 == 0) Puddle(at, 3.5f * S, 5);
            }

            // The ones that broke free tear out the growths at their feet
            // and make her bleed sap for it.
            if (broke.Count > 0)
            {
                // They are dragged in across her ground as they tear loose.
                yield return Over(0.5f, wake.DragIn);
                Vector3 to = C + fwd * (8f * S);
                UnitRef took = null;
                // took and to end up as the last living giant that broke free. If none lives,
                // Suffer is skipped.
                for (int i = 0; i < broke.Count; i++)
                {
                    UnitRef whose = broke[i];
                    if (!Alive(whose)) continue;
                    took = whose;
                    to = Aim(whose);
                    for (int k = 0; k < growths.Count; k++)
                        if (growths[k].on && Hydra.Flat(growths[k].at,
                                Foot(whose)) < KaijuOps.Girth(whose) + 6f * S)
                            growths[k].hp = 0;
                    VfxKit.Strike(C + Flat(to - C) * (4.4728003f * S)
                        + Vector3.up * (4f * S), Flat(C - to), 2.2f * S,
                        BiPal.Sap);
                }
                if (took != null)
                {
                    ScreenFx.Shake(1.1f, 0.3f);
                    // The cost is 0.08 per giant that broke free, including dead ones, capped at
                    // 0.15. Two or more cost the full 0.15.
                    Suffer(Mathf.Min(0.08f * broke.Count, 0.15f), to, took);
                }
            }

            // The held ones are speared from three sides.
            if (caught.Count > 0 && !dying)
            {
                yield return Over(0.8f, wake.Bind);
                for (int i = 0; i < caught.Count; i++)
                {
                    UnitRef whose = caught[i];
                    if (!Alive(whose)) continue;
                    for (int k = 0; k < 3; k++)
                    {
                        Vector3 at = OnGround(Foot(whose)
                            + Quaternion.Euler(0, 120 * k, 0) * Vector3.forward
                            * KaijuOps.Girth(whose));
                        // Three spears 120° apart start at girth distance, and each is just long
                        // enough to reach Aim.
                        SpearUp(at, (Aim(whose) - at).normalized,
                            (Aim(whose) - at).magnitude, 1.6f);
                    }
                    ForceShare(whose, 0.06f);
                    VfxKit.Strike(Aim(whose), Vector3.up, 1.6f * S,
                        BiPal.Tooth);
                }
                ScreenFx.Shake(1.0f, 0.3f);
                yield return Wait(0.3f);

            // Each whole vine spits its stored acid at one of the held
            // ones in turn and is left empty.
            int e = 0;
            for (int k = 0; k < 4; k++)
            {
                Vine v = vines[k];
                if (!v.Whole) continue;
                // e advances even when the target is dead, so a dead giant's vine is spent on
                // nothing rather than passed on. The outer check keeps caught.Count above zero, so
                // the modulo is safe. With two held and four whole vines, each giant gets two
                // spits.
                UnitRef whose = caught[e % caught.Count]; e++;
                if (!Alive(whose)) continue;
                Spit(v.MouthAt, Aim(whose),
                    Mathf.Max(0.4f, v.acid), false);
                v.acid = 0; v.jawWant = 1;
                yield return Wait(0.12f);
            }
            for (int i = 0; i < caught.Count; i++)
                if (Alive(caught[i]))
                { AcidShare(caught[i], 0.06f, 1, 30f); Corrosion.Add(caught[i], 2, 30f);
                    Corrosion.Add(caught[i], 4, 40f); }

            // She digests them one after another. With the head gone they
            // only get an acid dose, and losing it mid-meal cuts each
            // remaining digest short.
            if (!headGone)
            {
                // 1.3 s is split across the held giants but floored at 0.6 s each. With three
                // held, 0.433 s becomes 0.6 s.
                float eat = 1.3f / caught.Count;
                for (int i = 0; i < caught.Count; i++)
                {
                    UnitRef t = caught[i];
                    if (!Alive(t)) continue;
                    // Her head sprays it down; the feed pays out once, past halfway.
                    var feed = new AcidFeed { o = t, parent = wake };
                    IEnumerator eating = Over(Mathf.Max(0.6f, eat), feed.Spray);
                    while (eating.MoveNext() && !headGone) yield return null;
                }
            }
            else
                for (int i = 0; i < caught.Count; i++)
                    if (Alive(caught[i])) AcidShare(caught[i], 0.1f, 0, 45f);

            // loose ones get up where they fell, away from her ground
            Combat.EndActor(u);
            for (int i = 0; i < caught.Count; i++)
                if (Alive(caught[i]))
                    KaijuOps.Floor(caught[i], Flat(Foot(caught[i]) - pos), 7f);
            ScreenFx.Shake(1.2f, 0.4f);
            }

            // The growths are cut short and her meters are reset.
            for (int i = 0; i < growths.Count; i++)
                if (growths[i].on) growths[i].until = Mathf.Min(
                    growths[i].until, Time.time + 1.2f + 0.15f * i);
            fieldUntil = Time.time + 1; headAcid = 0;
            for (int i = 0; i < 4; i++) vines[i].acid = 0;
            aftermathUntil = Time.time + 15f; noBurrowUntil = Time.time + 10;
            cineHeld = false;
            yield return Over(0.8f, wake.Settle);
        }

        /// <summary>
        /// Return to Nature: she claims every vine, tears up her roots and
        /// ends in a burst of spores.
        /// </summary>
        private IEnumerator ReturnToNature()
        {
            for (int i = 0; i < 4; i++) Claim(vines[i]);
            contract = 1f;
            // The throes share one state: each vine's next twitch and where it lashes, and the
            // cap on what her bursting acid deals.
            var throes = new DeathThroes { kaiju = this, next = new float[4], wild = new Vector3[4], cap = 1f };
            yield return Over(1.3f, throes.Thrash);
            ScreenFx.Shake(1.2f, 1.4f);
            yield return Over(1.7f, throes.Lift);
            coreWant = 0.03f;
            for (int i = 0; i < 4; i++)
            {
                // Each vine falls in turn, out along its own side, onto the ground.
                var fall = new VineFall { v = vines[i], k = i, parent = throes,
                    land = OnGround(VineBase(i) + VineFlatOut(i) * (VineReach(vines[i]) * 0.8f)) };
                yield return Over(0.55f, fall.Drop);
                yield return Wait(UnityEngine.Random.Range(0.1f, 0.3f));
            }
            TearRoots(6);
            rooted = false;
            yield return Over(1.4f, throes.Slam);
            yield return Wait(0.6f);
            Fx3D.Flash(CorePos, BiPal.Spore, 50f * S, 3f, 1.2f);
            yield return Over(3.2f, throes.Sink);
        }

        /// <summary>
        /// The rooted seizure. Once the squeeze is set, her roots tear. A
        /// giant that out-wrestles her beams into her core and throws her
        /// back. Otherwise she heads into it, douses it, and lets it down
        /// corroded and hindered.
        /// </summary>
        private IEnumerator RootedHydra(UnitRef t)
        {
            yield return SeizeWith(t);
            // A failed seizure ends the move with her roots left intact.
            if (!seized) yield break;
            this.TearRoots(2);
            // She keeps it wrapped while her roots tear.
            var hold = new HoldRun { bio = this, t = t };
            IEnumerator tear = Over(0.8f, hold.Hold);
            // The tear is stepped by hand so that a dead target ends the move mid-tear. The roots
            // are already torn by then.
            while (tear.MoveNext())
            {
                if (!Alive(t)) yield break;
                yield return null;
            }

            if (!Wins(t))
            {
                CrewTorn(3, 0.7f, Aim(t), t);
                LetGo();
                yield return BeamInto(t, BeamStyle.Electric, 0.6f,
                    () => C + Flat(Aim(t) - C) * (4.4728003f * S) + Vector3.up * (4f * S), 0.8f * S);
                HurtCore(coreMax * 0.35f, Alive(t) ? Aim(t) : C + fwd * (8f * S));
                yield return BeamInto(t, BeamStyle.Electric, 0.8f,
                    () => C + Flat(Aim(t) - C) * (4.4728003f * S) + Vector3.up * (4f * S), 1.3f * S);
                Vector3 from = Alive(t) ? Aim(t) : C + fwd * (8f * S);
                Suffer(0.15f, from, t);
                // If t is dead, this works out to fwd.
                Skid(pos - (Alive(t) ? Foot(t) : pos - fwd), 1.5f);
                yield break;
            }

            IEnumerator held = Over(0.7f, hold.Hold);
            while (held.MoveNext())
            {
                if (!Alive(t)) yield break;
                yield return null;
            }
            yield return this.HeadInto(t, true, 0.08f);
            yield return Douse(t, 1.2f, 0.1f, 4, 60f, 0, 25f);
            // Douse may kill t, so the corrosion and hindering need this check.
            if (Alive(t))
            {
                Corrosion.Add(t, 4, 20);
                KaijuAid.Hinder(t, 2.5f);
            }
            yield return ReleaseDown(t, true);
        }
    }
}
