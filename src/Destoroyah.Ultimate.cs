/*
 * Drives Destoroyah's late-fight behaviour: joining hive rallies, the once-per-hive Absolute
 * Extinction strike, beam clashes against other giants, type-specific special moves and the
 * wrestle. UltTick checks the UltWanted gate, claims the strike for the whole hive through
 * hive.ultUsed, and starts the strike coroutine; UltHit, HitArmy, HiveRhythm, Storm and GiantBlade
 * are its per-victim, per-part and visual helpers, and UltDone or UltCleanup end it. During a
 * clash the clash system calls ClashTick each frame, which poses the body, runs ClashHive and
 * draws foe-specific effects; Clashed waits for the clash to finish and then tears down. The
 * wrestle keeps its state in the wr* fields, which WrestleRun and WrestlePose refresh while the
 * Wrestled_ coroutine poses him, and it lets go after 1.2 s without a refresh.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Destoroyah : MonoBehaviour, IKaiju, IGiant, IClashRole, IClashSwatter
    {
        // ---- leg assault ------------------------------------------------
        /// <summary>Attacks the target's feet for 0.7 s.</summary>
        private IEnumerator LegAssault(UnitRef t)
        {
            // He hangs on and gnaws at the target's legs.
            var badger = new Badger { self = this, t = t };
            // The inner enumerator is stepped by hand, one step per frame, so ResetFeet runs only
            // after the whole 0.7 s hold has finished.
            IEnumerator stomp = Over(0.7f, badger.Hang);
            while (stomp.MoveNext()) yield return null;
            ResetFeet();
        }

        /// <summary>Knocked away from a point: the whole body skids off to a
        /// new spot.</summary>
        internal void Disperse(Vector3 from)
        {
            // Only a fighting Crawl form that is not being held can be knocked away; every other
            // state ignores the hit.
            if (!Fighting || form != DeForm.Crawl || held) return;
            // Any running action is interrupted before the skid starts, the same order UltTick and
            // WrestleBy use, so two actions never start on the same frame.
            Interrupt();
            StartCoroutine(Run(Scatter(from)));
        }

        private IEnumerator Scatter(Vector3 from)
        {
            // The offset from the impact to him is flattened and then turned by a random yaw of
            // -50 to 50 degrees, so the skid heads away from the hit but not in a straight line.
            Vector3 away = Flat(pos - from);
            away = Quaternion.Euler(0f, UnityEngine.Random.Range(-50f, 50f), 0f) * away;
            // The landing point is 8 to 14 times S along that direction, snapped to the ground and
            // then raised by RestAlt; a is the current position, kept for the start of the blend.
            Vector3 a = P3, b = OnGround(a + away * UnityEngine.Random.Range(8f, 14f) * S) + Vector3.up * RestAlt;
            // He is invulnerable for 0.5 s, the same length as the skid.
            invulnUntil = Time.time + 0.5f;
            var shift = new PhaseShift { a = a, b = b, self = this };
            IEnumerator skid = Over(0.5f, shift.Shift);
            while (skid.MoveNext()) yield return null;
            // Both the current and the wanted altitude are set to RestAlt, so he does not drift
            // after the skid ends.
            alt = altWant = RestAlt;
            ResetFeet();
        }

        /// <summary>Joins the hive's rally against its target when this form
        /// and the distance allow it.</summary>
        private IEnumerator JoinRally()
        {
            // A unit already in rallied gets null, so each member joins a given rally at most
            // once.
            if (hive == null || hive.rallied.Contains(this)) return null;
            UnitRef t = hive.rallyOn;
            if (!Alive(t)) return null;
            float dist = Hydra.Flat(Foot(t), pos);
            IEnumerator join = null;
            // Each rally kind has its own form and range rule. For example, with S = 1 a bombard
            // joins at 100 units if HasEnergy(15) passes but not at 130; garden accepts every form
            // except Perfect within 80.
            switch (hive.rally)
            {
                case "twin":
                    if (form == DeForm.Flying) join = TwinDive(t, -1f, false);
                    break;
                case "bombard":
                    if (dist < 120f * S && HasEnergy(15f)) join = Bombardment(t, false);
                    break;
                case "restrain":
                    if (form == DeForm.Aggregate && dist < 60f * S) join = HoldOn(t, false);
                    break;
                case "overrun":
                    if (form == DeForm.Aggregate && dist < 60f * S) join = Overrun(t, false);
                    break;
                case "infest":
                    if (form == DeForm.Crawl && dist < 70f * S) join = Infestation(t, false);
                    break;
                case "garden":
                    if (form != DeForm.Perfect && dist < 80f * S) join = HiveVsGarden(t, false);
                    break;
            }
            // A unit is recorded only when a move was actually chosen, so one that fails the form
            // or range check can try again on a later call.
            if (join != null) hive.rallied.Add(this);
            return join;
        }

        // ---- absolute extinction ----------------------------------------
        /// <summary>The strike gate: the right form, a full bar (or a forced
        /// trigger), once per hive.</summary>
        private bool UltWanted
        {
            get
            {
                // The strike needs the Perfect form, an active fight, no strike already running, a
                // hive whose ultUsed is still false and Ultimate.On.
                if (form != DeForm.Perfect || !Fighting || ultOn || hive == null
                    || hive.ultUsed || !Ultimate.On) return false;
                // The bar must be at least 99.9% full unless Ultimate.Forced says otherwise;
                // Mathf.Max keeps the health setting passed in at 1 or more even if it is
                // configured as zero or negative.
                if (energy < maxEnergy * 0.999f
                    && !Ultimate.Forced(hive.TotalHp, Mathf.Max(1f, Plugin.DeHealth.Value), hive.ultUsed)) return false;
                // The last word goes to GateOrAnswer, with a radius of 420.
                return Ultimate.GateOrAnswer(u, hive.TotalHp, Mathf.Max(1f, Plugin.DeHealth.Value),
                    hive.ultUsed, 420f);
            }
        }

        private void UltTick(float dt)
        {
            // Ultimate.Tell runs on every frame that the gate is open, even on frames where the
            // checks below hold the strike back.
            if (!UltWanted) return;
            Ultimate.Tell(u, DePal.Violet, 5f * S);
            // ultLookAt is pushed forward before the remaining checks, so a refused attempt waits
            // 0.3 seconds before it is checked again.
            if (Time.time < ultLookAt || downT > 0f || held) return;
            ultLookAt = Time.time + 0.3f;
            // If a rival is within 420 and he is free, the strike goes ahead even while busy;
            // otherwise he must be idle and Worth must find a target worth the strike.
            if (!(Ultimate.Rival(u, 420f) != null && Combat.Free(u)))
            {
                if (busy || !Worth()) return;
            }
            if (busy) Interrupt();
            // ultOn and hive.ultUsed are set before the coroutine starts, which closes UltWanted
            // at once for him and for every other member of the hive.
            ultOn = true;
            hive.ultUsed = true;
            StartCoroutine(Run(AbsoluteExtinction()));
        }

        /// <summary>Something giant, or twenty small, still standing near
        /// him.</summary>
        private bool Worth()
        {
            // Counts living foes within 120 times S on flat distance. For example, 19 small and no
            // giant gives false, while a single giant alone gives true.
            int big = 0, few = 0;
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef x = foes[i];
                if (!Alive(x) || Hydra.Flat(Foot(x), pos) > 120f * S) continue;
                if (x.Giant) big++; else few++;
            }
            return big > 0 || few >= 20;
        }

        /// <summary>Drives the parts around the main target: ground parts too
        /// close circle away, one leaps at the target each beat, and flyers
        /// make passes from alternating sides.</summary>
        private void HiveRhythm(UnitRef main, float q, ref int leapt, ref int passed, Vector3 dir0, Vector3 side)
        {
            // leapt and passed are passed by ref so the caller keeps them across frames; q is the
            // progress the caller supplies.
            if (!Alive(main)) return;
            Vector3 M = Ultimate.Mid(main);
            float G = KaijuOps.Girth(main);
            // The int cast truncates toward zero, so beat is -1 below q = 0.15, 0 from there up to
            // 0.45, and 2 at q = 0.62 (0.32 / 0.15 = 2.13); the q > 0.3 check below is what keeps
            // leaps from starting before 0.3.
            int beat = (int)((q - 0.3f) / 0.15f);
            int n = 0;
            for (int i = 0; i < mans.Count; i++)
            {
                Man m = mans[i];
                if (m.mode == MMode.Gone || m.flyer) continue;
                // A held ground part that has finished its move and has no strike pending, and
                // that sits within 1.6 girths of the target's middle, is run out to a point turned
                // 50 degrees around the target at girth plus 10 times S.
                if (m.mode == MMode.Hold && m.done > 0f && m.strikeT <= 0f)
                {
                    Vector3 o = m.p - M;
                    if (o.magnitude < G * 1.6f)
                    {
                        Vector3 f = Flat(m.p - M);
                        ManRun(m, OnGround(M + Quaternion.Euler(0f, 50f, 0f) * f * (G + 10f * S)), 26f * S);
                    }
                }
                // n counts the live ground parts, and the one whose count matches leapt % 4 leaps,
                // so the first four take turns. If it is not in Hold or Run, leapt does not
                // advance and the leap waits. Within one call several can fire when leapt lags
                // behind beat: with beat 2 and leapt 0, parts 0, 1 and 2 all leap.
                if (beat >= 0 && leapt <= beat && n == (leapt % 4))
                {
                    if (m.mode == MMode.Hold || m.mode == MMode.Run)
                    {
                        if (q > 0.3f && q < 0.92f)
                        {
                            // The leap aims at a point half a girth out from the target's middle,
                            // toward the part, and 0.3 girths up.
                            Vector3 maw = M + Flat(m.p - M) * (G * 0.5f) + Vector3.up * (G * 0.3f);
                            ManLeap(m, maw, 0.45f);
                            leapt++;
                        }
                    }
                }
                n++;
            }

            // The pass phase is -1 before q = 0.35, 0 until 0.6 and 1 after; a pass fires whenever
            // that phase has caught up with passed.
            if ((q < 0.35f ? -1 : (q < 0.6f ? 0 : 1)) >= passed)
            {
                int fk = 0;
                for (int i = 0; i < mans.Count; i++)
                {
                    Man m = mans[i];
                    if (m.mode == MMode.Gone || !m.flyer) continue;
                    // Flyers alternate: those with an even count go on even passes and approach
                    // from the +side, odd ones go on odd passes from the -side.
                    if ((fk++ % 2) != (passed % 2)) continue;
                    float side0 = (passed % 2 == 0) ? 1f : -1f;
                    Vector3 bite = M + side * (side0 * G * 0.6f) + Vector3.up * (G * 0.5f);
                    Vector3 back = M - side * (side0 * 30f * S) + Vector3.up * (18f * S) + dir0 * (6f * S);
                    ManPath(m, m.p + side * (side0 * 6f * S), bite + side * (side0 * 10f * S), back,
                            0.9f, 0.3f, null, default(Vector3));
                    // b2 keeps the bite point of the pass.
                    m.b2 = bite;
                }
                passed++;
            }
        }

        /// <summary>One victim of the strike: a small one is vaporised; a giant
        /// takes wounds capped at half a bar over the whole strike.</summary>
        private void UltHit(UnitRef o, float frac, float unitDmg, bool flash)
        {
            if (!Alive(o)) return;
            if (!o.Giant) { Vaporise(o, unitDmg); return; }
            // A giant not yet in ultBudget reads as 0. The cap is half a bar in total: with 0.4
            // already taken and frac 0.25, k is 0.1, the budget reaches 0.5, and later hits on
            // that giant do nothing.
            ultBudget.TryGetValue(o.id, out float got);
            float k = Mathf.Min(0.5f - got, frac);
            if (k <= 0f) return;
            ultBudget[o.id] = got + k;
            // The damage setting is clamped at zero so a negative value cannot heal; only 15% of
            // flashed hits pass the flash on, and 30% of hits also apply Oxy.
            Ultimate.Wound(this, u, o, k * Mathf.Max(0f, Plugin.DeTitanDamage.Value),
                           0f, Vector3.zero, flash && UnityEngine.Random.value < 0.15f);
            if (UnityEngine.Random.value < 0.3f) Oxy(o, 0, 20f);
        }

        /// <summary>Vaporises the small units in range and throws whatever
        /// survives.</summary>
        private void HitArmy(Vector3 at, float r)
        {
            // SmallIn fills the shared scratch list, which this loop then reads.
            SmallIn(at, r, scratch);
            for (int i = 0; i < scratch.Count; i++)
            {
                Vaporise(scratch[i], 4000f);
                if (!Alive(scratch[i])) continue;
                // Only units that survive the 4000 vaporise take the Dmg(3000) hit and are thrown
                // away from the centre.
                Hurt(scratch[i], Dmg(3000f), Ultimate.Throw(at, scratch[i], 20f, 12f));
            }
        }

        /// <summary>Ends the ultimate: closes the cast unless a clash owns it,
        /// clears the proxies and drops the ward.</summary>
        private void UltDone()
        {
            // A cast that a clash owns is left to the clash to end.
            if (ultCast != null && ultCast.clash == null) Ultimate.End(ultCast);
            ultOn = false;
            ClearProxies(false);
            // Unlike UltCleanup, this also removes the ward and the steadfast state from him.
            Ultimate.Unward(u); Combat.Unsteadfast(u);
        }

        private void UltCleanup()
        {
            if (ultCast != null && ultCast.clash == null) Ultimate.End(ultCast);
            ultOn = false;
            ClearProxies(false);
        }

        /// <summary>The storm around him: swirling red smoke, violet bolts and
        /// a glow at the chest.</summary>
        private void Storm(float k, float dt)
        {
            Vector3 c = Chest;
            // A smoke puff is emitted every 0.05 s at a random radius of 8 to 22 times S. The yaw
            // advances 2 radians per second plus a random offset, and the velocity (-sin, cos) is
            // tangent to the ring, so the smoke swirls around the chest.
            stormT -= dt;
            if (stormT <= 0f)
            {
                stormT = 0.05f;
                float yaw = Time.time * 2f + UnityEngine.Random.value * 6.28f;
                float rr = UnityEngine.Random.Range(8f, 22f) * S;
                Vector3 p = c + new Vector3(Mathf.Cos(yaw) * rr,
                    UnityEngine.Random.Range(-3f, 10f) * S, Mathf.Sin(yaw) * rr);
                Chunks.Emit(ChunkKind.Smoke, p,
                    new Vector3(-Mathf.Sin(yaw), 0.3f, Mathf.Cos(yaw)) * (8f * S),
                    new Color(0.55f, 0.07f, 0.1f, 0.4f * k), new Color(0.3f, 0.03f, 0.06f, 0f),
                    2.5f * S, 6f * S, 1.6f, -0.2f, 0.3f);
            }
            // The chance per frame is dt times 10 times k, about 10k bolts a second; 40% of bolts
            // strike the ground and the rest arc back to the chest.
            if (UnityEngine.Random.value < dt * 10f * k)
            {
                Vector3 a = c + UnityEngine.Random.onUnitSphere * (UnityEngine.Random.Range(6f, 20f) * S);
                Glyphs.Bolt(a, UnityEngine.Random.value < 0.4f ? OnGround(a + UnityEngine.Random.insideUnitSphere * 10f * S) : c,
                    0.2f * S, Pal.A(UnityEngine.Random.value < 0.5f ? DePal.Violet : DePal.Magenta, 0.9f), DePal.Core,
                    1.6f * S, 2, 0.1f, 0);
            }
            Glyphs.Glow(c, 2f * S, (10f + 6f * k) * S, Pal.A(DePal.Violet, 0.08f * k), additive: true);
            // Slot 5 of this instance's key-light ids; the blade uses slot 6, so the two lights do
            // not overwrite each other.
            Vfx.KeyLight(GetInstanceID() * 8 + 5, c, DePal.Violet, 60f * S, 3f * k, 0.5f);
        }

        /// <summary>The blade: matte sheath and glowing violet edge running the
        /// length of the star horn.</summary>
        private void GiantBlade(float len, float k)
        {
            if (!HornUp || len < 0.1f) return;
            // The deploy cue plays only when the blade has not been drawn for more than 0.6 s, so
            // it sounds once per deployment rather than every frame.
            if (Time.time - bladeSeenAt > 0.6f) Sfx.Cue(KaijuCue.DesBladeDeploy, HornTip);
            bladeSeenAt = Time.time;
            Vector3 baseP = HornTip;
            Vector3 dir = HornDir;
            Vector3 tip = baseP + dir * len;
            // Three additive layers are drawn: a wide faint sheath from the horn base, the blade
            // itself, and a hot core that stops 1 S short of the tip.
            Glyphs.Line(HornBase, tip, 4f * S, Pal.A(DePal.Sheath, 0.3f * k), additive: true);
            Glyphs.Line(baseP, tip, 1.8f * S, Pal.A(DePal.Blade, 0.85f * k), additive: true);
            Glyphs.Line(baseP, tip - dir * (1f * S), 0.7f * S, Pal.A(DePal.BladeHot, k), additive: true);
            if (PerF(0.6f)) Fx.Star(tip, 5f * S * k, DePal.BladeHot, 0.06f);
            for (int i = 0; i < 2; i++)
                if (PerF(0.5f)) Chunks.Emit(ChunkKind.Spark, Vector3.Lerp(baseP, tip, UnityEngine.Random.value),
                    UnityEngine.Random.insideUnitSphere * 6f, DePal.BladeHot, DePal.Sheath,
                    0.25f * S, 0.05f, 0.5f, 3f, 0.4f, groundY);
            Vfx.KeyLight(GetInstanceID() * 8 + 6, Vector3.Lerp(baseP, tip, 0.5f), DePal.Blade,
                60f * S, 4f * k, 0.3f);
        }

        // ---- clash role ---------------------------------------------------
        float IClashRole.ClashWeight => 1f;
        float IClashRole.ClashReach => 30f * S;

        void IClashRole.ClashTick(UltCast me, UltCast foe, Vector3 front, float push, float grow, float dt)
        {
            // The Perfect form takes off once at the start of a clash and re-seats its feet; after
            // that altWant holds him at 18 times S.
            if (!aloft && form == DeForm.Perfect)
            {
                aloft = true;
                ResetFeet();
            }
            altWant = 18f * S;
            TurnTo(front, 120f, dt);
            headBusy = true; headLook = front;
            mouthK = 1f; jawWant = 1f; charge = 1f;
            wingBeat = 0.8f; wingSpread = 1f;
            // Tension has a floor of 0.3 and rises by 0.7 per unit that push goes
            // negative, clamped to 1.
            float tense = Mathf.Clamp01(0.3f + 0.7f * Mathf.Max(0f, -push));
            // Scaling by min(1, dt * 60) makes the jitter about one step per frame at 60 fps and
            // smaller on faster frames.
            spasmPitch += UnityEngine.Random.Range(-2f, 2f) * tense * Mathf.Min(1f, dt * 60f);
            lean = -10f * tense;
            Storm(Mathf.Lerp(0.5f, 1f, grow), dt);
            ClashHive(foe, front, grow, dt);
            DeSwatPose(dt);
            // The beam key is created once and then reused on every tick.
            if (beamKey == 0) beamKey = VfxBeam.NewKey();
            ChestBloom(Mathf.Clamp01(grow * 2f));
            // The chest ray starts at grow 0.15 and reaches full strength at 0.65; the breath beam
            // starts at 0.3. Below 0.45, or without a foe unit, the foe-specific effects below are
            // skipped.
            if (grow > 0.15f) ChestRay(front, Mathf.Clamp01((grow - 0.15f) * 2f));
            if (grow > 0.3f) DrawOxy(Mouth, front, 1.4f * S, grow, beamKey);
            UnitRef F = foe.who;
            if (grow < 0.45f || F == null) return;
            // The foe's component picks the effect at the front: side rays for a beast, bolts from
            // the flower for a hydra, and random blasts for a mech that is neither phoenix nor
            // mothra.
            if (F.beast != null)
            {
                for (int i = 0; i < 2; i++)
                    if (PerF(0.5f))
                        Glyphs.Line(front, front + (Vector3.Cross(Vector3.up, (front - Chest).normalized) * (i == 0 ? 1f : -1f) * 10f + UnityEngine.Vector3.up * UnityEngine.Random.Range(-2f, 5f)) * S, 1.2f * S, Pal.A(BePal.Ray, 0.5f), 0.10f, additive: true);
            }
            else if (F.hydra != null)
            {
                if (PerF(0.6f)) Glyphs.Bolt(front, Vector3.Lerp(FlowerAt, front, UnityEngine.Random.value), 0.15f * S, Pal.A(HyPal.Bolt, 0.9f), HyPal.BoltCore, 1f * S, 1, 0f);
                if (PerF(0.4f)) Glyphs.Bolt(front, front + UnityEngine.Random.onUnitSphere * 10f * S, 0.15f * S, Pal.A(DePal.Violet, 0.9f), DePal.Core, 1f * S, 1, 0.05f);
            }
            else if (F.phoenix == null && F.mothra == null && F.mech != null && UnityEngine.Random.value < dt * 6f)
                VfxKit.Explosion(Vector3.Lerp(FlowerAt, front, UnityEngine.Random.Range(0.4f, 1f)) + UnityEngine.Random.insideUnitSphere * 3f * S, 1f * S, BlastKind.Ordnance);
            Glyphs.Glow(front, 0f, (4f + 3f * tense) * S, Pal.A(Color.Lerp(foe.core, DePal.Core, 0.5f), 0.5f), additive: true);
        }

        /// <summary>Swings a claw toward the swat, on the side it comes
        /// from.</summary>
        void IClashSwatter.Swat(Vector3 at)
        {
            if (form != DeForm.Perfect) return;
            deSwatAt = at; deSwatT = 0.3f;
            // Side 0 is chosen when the swat lands on his left of Right, side 1 otherwise; if that
            // claw is not up, the other side is used.
            deSwatSide = Vector3.Dot(at - pos, Right) < 0f ? 0 : 1;
            if (!ClawUp(deSwatSide)) deSwatSide = 1 - deSwatSide;
        }

        private void DeSwatPose(float dt)
        {
            if (deSwatT <= 0f) return;
            deSwatT -= dt;
            if (!ClawUp(deSwatSide)) return;
            // k follows a sine over the 0.3 s swing, going 0 to 1 to 0. For example, at deSwatT
            // 0.15 the progress is 0.5, so k is 1 and the claw reaches the swat point.
            float k = Mathf.Sin(Mathf.Clamp01(1f - deSwatT / 0.3f) * Mathf.PI);
            armAim[deSwatSide] = Vector3.Lerp(Chest + Fwd * (4f * S), deSwatAt, k);
            armW[deSwatSide] = 1f;
            armSnap[deSwatSide] = 1f;
        }

        /// <summary>The hive in a clash: parts circle him, then one at a time a
        /// flyer dives past the foe or a walker leaps off the chest and bursts
        /// at the clash front.</summary>
        private void ClashHive(UltCast foe, Vector3 front, float grow, float dt)
        {
            // The first tick of a clash with no parts calls Manifest, and every flyer gets its own
            // orbit radius, direction and height around the chest.
            if (mans.Count == 0)
            {
                Manifest(2, 2, 0.6f);
                // Flyers circle the chest.
                for (int i = 0; i < mans.Count; i++) if (mans[i].flyer)
                        ManOrbit(mans[i], Chest, (9f + 3f * i) * S, i % 2 == 0 ? 1.4f : -1.4f, (4f + 3f * i) * S);
            }
            // Against a phoenix or mothra, flyers bite at the foe's body instead of at the clash
            // front.
            UnitRef titan = foe != null ? foe.who : null;
            bool winged = titan != null && (titan.phoenix != null || titan.mothra != null);
            clashManT -= dt;
            if (grow < 0.4f || clashManT > 0f) return;
            // The launch interval shrinks from 0.9 s at grow 0.4 to 0.3 at grow 1. Each
            // break below launches only one part per interval.
            clashManT = Mathf.Lerp(0.9f, 0.3f, Mathf.Clamp01((grow - 0.4f) / 0.6f));
            for (int i = 0; i < mans.Count; i++)
            {
                Man m = mans[i];
                if (m.mode == MMode.Gone) continue;
                // Only an idle part may launch: one that is held, orbiting or has finished its
                // path.
                if (m.mode != MMode.Hold && m.mode != MMode.Orbit && !(m.mode == MMode.Path && m.done > 0f)) continue;
                float side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
                Vector3 sc = front - Chest;
                Vector3 circ = Vector3.Cross(Vector3.up, sc.normalized);
                if (m.flyer)
                {
                    Vector3 bite = (winged && Alive(titan)) ? Ultimate.Mid(titan) + circ * (side * KaijuOps.Girth(titan) * 0.6f) : front + circ * (side * 3f * S);
                    Vector3 back = Chest + circ * (side * 14f * S) + Vector3.up * (8f * S) - sc.normalized * (4f * S);
                    ManPath(m, m.p + circ * (side * 8f * S) + Vector3.up * (4f * S), bite - sc.normalized * (6f * S) + circ * (side * 4f * S), back,
                            1.1f, 0.4f, null, default(Vector3));
                    m.b2 = bite;
                    break;
                }
                else
                {
                    // A walker is placed on the chest surface facing the front, leaps to a point
                    // near it, and bursts 0.5 s later through BurstAtFront.
                    m.p = Chest + sc.normalized * GirthM;
                    m.grow = 0.6f;
                    ManLeap(m, front + UnityEngine.Random.insideUnitSphere * (2f * S), 0.5f);
                    StartCoroutine(BurstAtFront(m, front, 0.5f));
                    break;
                }
            }
        }

        private IEnumerator BurstAtFront(Man m, Vector3 front, float after)
        {
            float t0 = Time.time;
            while (Time.time - t0 < after && m.mode != MMode.Gone) yield return null;
            if (m.mode == MMode.Gone) yield break;
            BurstMan(m, (front - Chest).normalized * 10f * S);
            Fx3D.Sparks(front, (Chest - front).normalized, 8, 10f * S, DePal.Oxy(), DePal.VioletDeep, 0.15f * S);
            // A replacement emerges only while the ultimate runs and the count is under 10.
            if (ultOn && mans.Count < 10)
            {
                Man next = MakeMan(false, mans.Count);
                if (next != null)
                {
                    next.mode = MMode.Emerge; next.age = 0f;
                    next.v = (front - Chest).normalized * 8f * S + Vector3.up * (4f * S);
                    mans.Add(next);
                }
            }
        }

        private IEnumerator Clashed(UltCast cast)
        {
            while (cast.clash != null && !cast.clash.Over && !dying && !dead) yield return null;
            ClearProxies(true);
            UltDone();
            // The landing is stepped inline, so this coroutine finishes only after he is down.
            if (aloft && Fighting) { IEnumerator land = Land(); while (land.MoveNext()) yield return null; }
        }

        // ---- special moves ----------------------------------------------
        private bool CanClash(UnitRef t)
        {
            // A clash needs him in the Perfect form, both sides free, a living target and
            // HasEnergy(20); the target's own readiness comes next.
            if (form != DeForm.Perfect || !Alive(t) || !Combat.Free(t) || !Combat.Free(u) || !HasEnergy(20f)) return false;
            if (t.beast != null) return t.beast.RayLoaded;
            if (t.hydra != null) return t.hydra.Free && (t.hydra.BreathReady || t.hydra.ChargeClashReady);
            if (t.sgod != null) return t.sgod.DeClashReady;
            // Any other kind of foe cannot be clashed with.
            return false;
        }
        /// <summary>
        /// The same test as CanClash, passed only half the time.
        /// </summary>
        private bool CanClashLate(UnitRef t) => CanClash(t) && UnityEngine.Random.value < 0.5f;

        /// <summary>A beam is aimed at a unit: every fighting Destoroyah that
        /// is that unit may answer it with a clash.</summary>
        internal static void BeamSeen(UnitRef mark, UnitRef attacker, Vector3 from)
        {
            for (int i = 0; i < All.Count; i++)
            {
                Destoroyah m = All[i];
                // Only instances whose unit is the marked one respond, and only when the attacker
                // has a unit.
                if (m == null || !m.Fighting || !ReferenceEquals(m.u, mark) || attacker == null || attacker.unit == null) continue;
                // Each instance's failure is caught and warned about once under the key "desee",
                // so one bad instance does not stop the loop for the rest.
                try { m.SeeBeam(attacker); }
                catch (Exception e) { Plugin.WarnOnce("desee", "Destoroyah error (beam): " + e.Message); }
            }
        }

        private void SeeBeam(UnitRef attacker)
        {
            if (!u.IsEnemyOf(attacker) || busy || downT > 0f || held) return;
            // Besides CanClash, the "clash" Ready check with 18 and room for a clash between them
            // must pass, and then a coin flip decides.
            if (CanClash(attacker) && Ready("clash", 18f) && Titans.ClashRoom(Foot(attacker), pos, 0f) && UnityEngine.Random.value < 0.5f)
                StartCoroutine(Run(BeamClash(attacker)));
        }

        private void EndClash(Behemoth be, Hydra hy, SpaceGodzilla sg, bool won, Vector3 push)
        {
            staying = false;
            // A Behemoth ends its own side of the clash and nothing further runs here.
            if (be != null) { be.ClashEnd(won, push); return; }
            if (hy != null)
            {
                bool was = hy.Fighting;
                // The hydra spends its clash and takes a blast only if it was still fighting; it
                // takes the blast only when he won.
                if (was) hy.ClashSpend();
                hy.Undirect();
                if (won && was) hy.TakeBlast(0.4f, push);
            }
            else if (sg != null) sg.DeClashEnd(won, push);
        }

        /// <summary>
        /// The checks run in order and the first match wins, so a target with several components
        /// gets the earliest move; a move is returned only when the form, horn, pincer or wings
        /// allow it.
        /// </summary>
        private IEnumerator Special(UnitRef t, float d)
        {
            if (!t.Giant || form != DeForm.Perfect) return null;
            if (t.beast != null) return ApexPredation(t);
            if (t.hydra != null && !WingsCrippled) return SkyHunt(t);
            if (t.bio != null && HornUp) return GardenRazed(t);
            if (t.sgod != null) return CrystalCarnage(t);
            if (t.mech != null && (HornUp || PincerUp)) return AbsoluteZero(t);
            if (t.orga != null) return Devourer(t);
            if (t.mothra != null && PincerUp) return MothSnare(t);
            return null;
        }

        private bool Seize(UnitRef t)
        {
            // gripped is set only when KaijuOps.Take succeeds.
            if (!Alive(t) || !Combat.Free(t) || !KaijuOps.Take(t)) return false;
            gripped = t;
            return true;
        }

        private void Unseize(UnitRef t, Vector3 vel, bool down)
        {
            // gripped is cleared only if it is this target, so releasing a different unit leaves
            // the current grip alone.
            if (ReferenceEquals(gripped, t)) gripped = null;
            if (t != null && t.unit != null) KaijuOps.Let(t, vel, down);
        }

        /// <summary>Charges at the target for up to 1.6 s, stopping once it is
        /// within reach.</summary>
        private IEnumerator Rush(UnitRef t, float until)
        {
            // The rush ends after 1.6 s, when the target dies, or when the value MoveTo returns
            // falls below the target's girth plus until.
            float end = Time.time + 1.6f;
            while (Time.time < end && Alive(t))
            {
                float dt = Time.deltaTime;
                if (MoveTo(Foot(t), WalkSpeed * 1.5f, dt, true) < KaijuOps.Girth(t) + until) yield break;
                lean = 16f; wingSpread = 0.8f; wingRaise = 15f;
                headBusy = true; headLook = Aim(t);
                yield return null;
            }
        }

        // ---- the wrestle ----------------------------------------------------
        internal float WrestleGap => GirthM * 1.1f + 3f * S;
        /// <summary>
        /// Ready only when he is grounded, idle, not frozen or crippled, with at least one claw up
        /// and no strike pending.
        /// </summary>
        internal bool WrestleReady => Fighting && form == DeForm.Perfect && !busy
                                   && !aloft && downT <= 0f && !held && !Frozen
                                   && !LegsCrippled && !UltWanted
                                   && (ClawUp(0) || ClawUp(1));
        internal bool Wrestled => wrestled && Fighting && downT <= 0f;
        internal bool WrestleBy()
        {
            if (!Fighting || form != DeForm.Perfect || aloft || downT > 0f || held) return false;
            // The unit that starts the wrestle comes from Combat.Actor; he cannot wrestle himself
            // or a unit that has no body.
            UnitRef by = Combat.Actor;
            if (by == null || ReferenceEquals(by, u) || by.unit == null) return false;
            if (!Combat.May(u)) return false;
            if (busy) Interrupt();
            wrestler = by;
            // wrestledAt starts the 1.2 s timeout that Wrestled_ watches; mode 1 starts the bout
            // in the run pose, facing the other.
            wrestledAt = wrestleSince = Time.time;
            wrestleBroke = false;
            wrMode = 1; wrNear = 0f; wrShake = 0f; wrOther = Aim(by);
            StartCoroutine(Run(Wrestled_()));
            Combat.Bind(u, Combat.Kind.Wrestle);
            return true;
        }

        /// <summary>Holds the wrestling pose while the bout keeps refreshing
        /// it; lets go once it has been quiet for 1.2 s.</summary>
        private IEnumerator Wrestled_()
        {
            wrestled = true;
            staying = true;
            Roar(Chest, 0.8f, false);
            // The loop keeps running only while WrestleRun or WrestlePose keep moving wrestledAt
            // forward; after 1.2 s without a refresh he lets go.
            while (wrestled && Fighting && downT <= 0f && Time.time - wrestledAt < 1.2f)
            {
                float dt = Time.deltaTime;
                // wrMode 1 poses him for the approach and 2 for the lock; 0, set on exit, poses
                // nothing.
                if (wrMode == 1) RunPose(wrOther, wrNear, dt);
                else if (wrMode == 2) LockPose_(wrOther, wrHands, wrShake, dt);
                yield return null;
            }
            wrestled = false;
            staying = false;
            wrMode = 0;
        }

        /// <summary>Bracing as the other closes in: leaning back, arms reaching
        /// out, mouth open, tail high.</summary>
        private void RunPose(Vector3 at, float near, float dt)
        {
            TurnTo(at, 200f, dt);
            // near runs from 0 to 1 as the other closes in, and every pose weight here grows with
            // it.
            lean = 18f + 14f * near;          // leaning back AGAINST the approach
            crouch = 0.3f + 0.3f * near;     // sinking into his feet
            wingSpread = 0.6f + 0.4f * near;
            wingRaise = 30f * near;
            wingBeat = 0.2f;
            for (int i = 0; i < 2; i++)
            {
                armAim[i] = Chest + (Fwd * 6f * near + Right * (Side(i) * 3f) + Vector3.up * 1f) * S;
                // An arm whose claw is not up gets weight 0, so only working claws reach out.
                armW[i] = ClawUp(i) ? near : 0f;
                armSnap[i] = 1f;
            }
            tailLift = 30f;
            tailSwing = 20f * Mathf.Sin(Time.time * 3f);
            headBusy = true;
            headLook = at + Vector3.up * (4f * S);
            jawWant = 0.4f + 0.5f * near;
            eyeK = 1f;
        }

        /// <summary>Chest to chest: arms at the locked hands, body shuddering
        /// with the shake.</summary>
        private void LockPose_(Vector3 other, Vector3 hands, float shake, float dt)
        {
            TurnTo(other, 300f, dt);
            for (int i = 0; i < 2; i++)
            {
                armAim[i] = hands + Right * (Side(i) * 2.2f * S) + Vector3.up * (0.5f * S + shake * 0.2f * S);
                armW[i] = ClawUp(i) ? 1f : 0f;
            }
            // The lean, twist, wing raise and jaw all follow the shake, so the body shudders with
            // it.
            lean = 28f + shake * 3f;
            crouch = 0.65f;
            twist = shake * 4f;
            wingSpread = 1f;
            wingRaise = 35f + 10f * Mathf.Abs(shake);
            wingBeat = 0.7f;
            wingThrash = 0.25f;
            tailLift = 20f;
            tailSwing = 35f * Mathf.Sin(Time.time * 4.5f);
            headBusy = true;
            headLook = other + Vector3.up * (2f * S) + Right * (2f * S);
            jawWant = 0.55f + 0.35f * Mathf.Abs(shake);
            hornK = 0.4f;
            eyeK = 1f;
            if (UnityEngine.Random.value < dt * 2f)
                Chunks.Emit(ChunkKind.Spark, hands + UnityEngine.Random.insideUnitSphere * S,
                    UnityEngine.Random.insideUnitSphere * 5f, DePal.BladeHot, DePal.Violet,
                    0.1f * S, 0.03f, 0.4f, 6f, 0.4f, groundY);
        }

        // Wrestle adapter surface.

        /// <summary>Closing in on the other wrestler until within the wrestle
        /// gap.</summary>
        internal void WrestleRun(Vector3 at, float near, float dt)
        {
            if (!wrestled) return;
            wrestledAt = Time.time;
            wrMode = 1; wrOther = at; wrNear = near;
            Vector3 away = Flat(at - pos);
            // He steps toward the other only while beyond the wrestle gap plus 2 S. For example,
            // with S = 1 and GirthM 4 the gap is 7.4, so he stops at 9.4.
            if (Hydra.Flat(at, pos) > WrestleGap + 2f * S)
                pos += away * (WalkSpeed * 0.8f * near * dt);
        }

        /// <summary>The locked shove: keeps the other's chest, the hands and
        /// the shake for the lock pose.</summary>
        internal void WrestlePose(Vector3 otherChest, Vector3 handsAt, float shake)
        {
            if (!wrestled) return;
            wrestledAt = Time.time;
            wrMode = 2; wrOther = otherChest; wrHands = handsAt; wrShake = shake;
        }

        /// <summary>Each shove slides him along the ground, leaving furrows and
        /// dust.</summary>
        internal void WrestleMove(Vector3 delta)
        {
            if (!wrestled) return;
            // Height is dropped so a shove never lifts or sinks him.
            delta.y = 0f; pos += delta;
            // Only shoves longer than 0.02 S leave marks, and only 35% of those, at a random foot.
            if (delta.sqrMagnitude > 0.0004f * S * S && UnityEngine.Random.value < 0.35f)
            {
                Vector3 foot = OnGround(pos + Right * ((UnityEngine.Random.value < 0.5f ? -1.8f : 1.8f) * S));
                VfxKit.Furrow(foot, Vector3.up, Flat(delta), 3f * S, 1.4f * S);
                Fx3D.DustPuff(foot + Vector3.up * 0.3f, 1.8f * S * Titans.Smoke);
            }
        }

        internal void WrestleEnd() { wrestled = false; twist = 0f; }

        /// <summary>He won the bout: he goes on to finish the other.</summary>
        internal void WrestleWon(Vector3 them)
        {
            // The wrestler is read before the state is cleared, for the finisher that follows.
            UnitRef by = wrestler;
            wrestled = false;
            if (!Fighting) return;
            if (busy) Interrupt();
            StartCoroutine(Run(WrestleFinish(by, them, true)));
        }
    }
}
