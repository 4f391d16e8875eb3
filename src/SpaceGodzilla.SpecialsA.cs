namespace FennoVio
{
    using System.Collections;
    using UnityEngine;

    partial class SpaceGodzilla
    {
        private IEnumerator BreakCharge(UnitRef a)
        {
            // The aim point is taken once, so the charge pulls toward where the target stood at
            // the start and not toward where it moves.
            Vector3 at = Aim(a);
            for (var r = Over(0.2f, (k, _) =>
            {
                Face(at, k * 0.7f);
                // The target is dragged up to 40% of the way toward that starting point as k
                // rises.
                if (a.unit != null && !a.Dead) HardTo(a.unit.transform.position + (at - a.unit.transform.position) * (0.4f * k), 10f * S, Time.deltaTime);
                Beam(Foot(a) - Vector3.up * (2f * S), Mouth + fwd * (12f * S) + Vector3.up * (6f * S), new Color(0.5f, 0.6f, 1f), (3f + k * 8f) * S, 0.1f);
                EnergyGrab(Mouth + fwd * (60f * S), 6f * S);
            }); r.MoveNext();) yield return null;
            // Skip the drain if the target was lost during the wind-up.
            if (a.unit == null || a.Dead) yield break;
            for (var r = Over(0.2f, (k, _) =>
            {
                Face(at, 0.7f);
                KaijuAid.SapBeam(a);
                KaijuAid.Hinder(a, 0.8f);
            }); r.MoveNext();) yield return null;
            // One last sap and hinder runs after the loop, so at least one of each applies however
            // few frames ran.
            KaijuAid.SapBeam(a);
            KaijuAid.Hinder(a, 0.8f);
            KaijuOps.Reel(a, Flat(Foot(a) - pos));
            EnergyShare(a, 0.02f);
            Fx.Star(at, 4f * S, SgPal.Tip, 0.15f);
        }

        // ----- CATACLYSM -----
        private IEnumerator Cataclysm()
        {
            calls.Play(KaijuCue.SgodRoar, C, 2f, 1f);
            lastCataclysm = Time.time;
            // When the cinematic is refused, the stamp is backdated 50 seconds, so the next
            // attempt can come 50 seconds sooner than after a completed cast.
            if (!Combat.TryCinematic(4.5f)) { lastCataclysm = Time.time - 50f; yield break; }
            staying = true;
            SetStance(Stance.Levitate);
            // This snapshot is iterated below, because crystals is cleared once the shards are
            // shattered.
            var all = new System.Collections.Generic.List<SpaceCrystal>(crystals);
            Vector3 high = P3 + Vector3.up * (6f * S);
            ScreenFx.Wash(SgPal.PsyDeep, 0.35f, 0.8f, 1.6f, 0.8f);
            for (var r = Over(2.2f, (k, _) =>
            {
                Vector3 aim = high + Vector3.up * (k * 16f * S);
                MoveTo(aim, (16f + 18f * k) * S, Time.deltaTime);
                Face((Mouth + high) * 0.5f, 0.25f);
            }); r.MoveNext();) yield return null;
            Vector3 c = C;
            Fx3D.Flash(c, SgPal.Psy, 120f * S, 8f, 0.8f);
            ScreenFx.Wash(Color.white, 0.6f, 0.05f, 0.2f, 0.9f);
            ScreenFx.Shake(2f, 0.8f);
            for (int i = 0; i < all.Count; i++)
            {
                var s = all[i];
                if (s == null || s.broken) continue;
                VfxKit.Explosion(s.Mid, 2.2f * S, BlastKind.Electric);
            }
            float cataHit = 0f;
            for (int i = 0; i < foes.Count; i++)
            {
                var f = foes[i];
                // Only giants within 75*S are affected here. Smaller foes get a separate 50*S pass
                // below.
                if (f.unit == null || f.Dead || !f.Giant) continue;
                if (Hydra.Flat(Foot(f), pos) > 75f * S) continue;
                CoronaArc(c, Aim(f), UnityEngine.Random.insideUnitSphere * (8f * S), 0.6f * S, 0.4f, 1f);
                for (int s = 0; s < all.Count; s++)
                    if (all[s] != null && !all[s].broken && UnityEngine.Random.value < 0.35f)
                        CoronaArc(all[s].Top, Aim(f), UnityEngine.Random.insideUnitSphere * (5f * S), 0.3f * S, 0.35f, 1f);
                if (Wins(f)) { EnergyShare(f, 0.22f); KaijuOps.Floor(f, Flat(Foot(f) - pos), 16f); VfxKit.Explosion(Aim(f), 3f * S, BlastKind.Electric); }
                else if (cataHit < 0.15f)
                {
                    // This caps the boss's total loss at 0.15 of maxHp across all winning giants,
                    // at most 0.08 each. For three giants that beat the roll: 0.08, then 0.07,
                    // then nothing, because cataHit is already 0.15.
                    float g = Mathf.Min(0.08f, 0.15f - cataHit); cataHit += g;
                    Lose(g * maxHp * Through(true), Aim(f), f);
                    Glyphs.Line(Aim(f), C, 0.8f * S, Pal.A(SgPal.Magenta, 0.7f), 0.3f, true);
                }
            }
            for (int i = 0; i < foes.Count; i++)
            {
                var f = foes[i];
                if (f.unit == null || f.Dead || f.Giant) continue;
                if (Hydra.Flat(f.Center, pos) > 50f * S) continue;
                Hurt(f, Dmg(500f), Flat(f.Center - pos) * 22f + Vector3.up * 14f);
            }
            for (int i = 0; i < all.Count; i++) if (all[i] != null && !all[i].broken) all[i].Shatter(null, false);
            crystals.Clear();
            // After this, genesis is locked for 10 seconds and the cataclysm state lasts 15.
            genesisLockUntil = Time.time + 10f;
            cataclysmUntil = Time.time + 15f;
            // The cinematic is released before the one-second trailing hold.
            Combat.CinematicDone();
            for (var r = Over(1f, (k, _) => Face((Mouth + high) * 0.5f, 0.25f)); r.MoveNext();) yield return null;
            staying = false;
        }

        // ======================================================================
        // SPECIALS
        // ======================================================================

        /// <summary>DOMINATE — take to the air, seize, hold, release.</summary>
        private IEnumerator CelestialCollision(UnitRef t)
        {
            // The stamp is set first, so an attempt that aborts still counts as a special.
            lastSpecial = Time.time;
            if (Wins(t)) { for (var r = DominateGhidorah(t); r.MoveNext();) yield return null; yield break; }
            // Must be airborne.
            SetStance(Stance.Flight);
            // SetStance may not take effect. Without flight the dive is abandoned.
            if (stance != Stance.Flight) yield break;
            Vector3 at0 = Aim(t);
            float keep = 0f;
            // The approach gives up after 1.5 seconds. It also stops once MoveTo returns 6*S or
            // less for a point 16*S out and 6*S above the target.
            while (keep < 1.5f && t.unit != null
                && MoveTo(at0 + Flat(pos - at0) * (16f * S) + Vector3.up * (6f * S), 40f * S, Time.deltaTime, true) > 6f * S)
            { keep += Time.deltaTime; yield return null; }
            // If the seize fails, nothing is dropped and no cost applies.
            if (!Seize(t)) yield break;
            var p = Aim(t);
            for (var r = Over(0.8f, (k, _) =>
            {
                PinAt(p + Vector3.up * (2.5f * S), 0.5f * S);
                Face(p, 0.1f);
                Fx.Star(p + Vector3.up * (6f * S), 8f * S, Pal.A(SgPal.Star, k), 0.05f);
            }); r.MoveNext();) yield return null;
            Unseize(t, Vector3.down * 4f, false);
            LoseContest(0.15f * maxHp * Through(true), Aim(t), t);
            if (!dying) Knock(-fwd);
        }

        private IEnumerator Convergence(UnitRef t)
        {
            lastConverge = Time.time;
            if (stance == Stance.Flight) SetStance(Stance.Levitate);
            Titans.Warn(t, u, Mouth);

            var helpers = new System.Collections.Generic.List<SpaceCrystal>();
            // Use at most four crystals, and only intact ones within 70*S of the target's feet.
            for (int i = 0; i < crystals.Count && helpers.Count < 4; i++)
                if (crystals[i] != null && !crystals[i].broken && Hydra.Flat(crystals[i].Base, Foot(t)) < 70f * S)
                    helpers.Add(crystals[i]);

            Vector3 at = Aim(t);
            for (var r = Over(1.1f, (k, _) =>
            {
                MoveTo(at + Flat(pos - at) * (12f * S) + Vector3.up * (7f * S), 60f * S, Time.deltaTime, true);
                Face(at, 0.35f);
                // Crystal beams join only in the second half of the wind-up.
                if (k > 0.5f) for (int i = 0; i < helpers.Count; i++)
                        if (helpers[i] != null && !helpers[i].broken)
                            Beam(helpers[i].Top, at, SgPal.Tip, 14.4f * S, 0.12f);
                Fx.Star(Mouth, (1.2f + 16f * k) * S, SgPal.Star, 0.05f);
            }); r.MoveNext();) yield return null;
            if (t.unit == null || t.Dead) yield break;
            var ev = Titans.Evader(t);
            // The offset differs from CoronaBeam's (+5), so each attack uses its own key.
            int key = GetInstanceID() * LegR0 + 7;
            float sndT = 0.6f;
            for (var r = Over(2.2f, (k, dt) =>
            {
                at = Aim(t);
                sndT -= dt;
                if (ev == null) KaijuAid.Hinder(t, 0.2f);
                // Evader and ally reactions run every 0.6 seconds, not every frame.
                if (sndT <= 0f)
                {
                    sndT = 0.6f;
                    if (ev != null)
                    {
                        if (ev.KeepAway(Aim(ev.Unit), 24f * S, 60f * S, dt)) KaijuAid.SndRaw(ev.Unit);
                    }
                    else foreach (var ally in Hydra.Help(t.Center, 44f * S, key))
                        { if (ally == null) continue; KaijuRush.RunTo(ally, Mouth, 24f * S); KaijuAid.Snd(ally, key); }
                }
                MoveTo(at + Flat(pos - at) * (8f * S) + Vector3.up * (6f * S), (14f + 30f * k) * S, dt, true);
                Face(at, 0.3f);
                Vector3 m = Mouth;
                if (k < 0.4f)
                    for (int c = 0; c < 5; c++)
                        Fx.Spark(Vector3.Lerp(m + UnityEngine.Random.insideUnitSphere * (4f * S), m, k), k > 0.3f ? 1f : 0.5f, 0.07f, Pal.A(c % 2 == 0 ? SgPal.Magenta : Color.white, k), 0.12f);
                else
                {
                    Beam(m + fwd * (2f * S), at, SgPal.Corona, 3.6f * S, 0.1f, true);
                    Beam(m + fwd * (2.5f * S), at, Color.white, 1.2f * S, 0.08f, true);
                    Fx.Spark(at, k, 0.3f * k * S, Pal.A(Color.white, k), 0.05f);
                    mouthK = UnityEngine.Mathf.Lerp(mouthK, 1f, dt * 6f);
                }
            }); r.MoveNext();) yield return null;
            // Reset the mouth so the next attack starts closed.
            mouthK = 0f;
            if (ev == null && t.unit != null && !t.Dead && t.Giant)
            {
                int n = 0; for (int i = 0; i < helpers.Count; i++) if (helpers[i] != null && !helpers[i].broken) n++;
                // Example: two live helpers and ShouldersLost 0 give 0.1 + 0.04 + 0.02 = 0.16.
                // Four helpers would give 0.20, so it is capped at 0.18. With no helpers and
                // ShouldersLost 2 it is 0.10.
                float share = Mathf.Min(0.18f, 0.1f + 0.02f * n + 0.01f * (2 - ShouldersLost));
                EnergyShare(t, share);
                KaijuOps.Floor(t, Flat(Foot(t) - pos), 10f);
                VfxKit.Explosion(Aim(t), 2.4f * S, BlastKind.Electric);
            }
            for (var r = Over(0.4f, (k, _) => { }); r.MoveNext();) yield return null;
        }

        private IEnumerator CoronaBeam(UnitRef t)
        {
            calls.Play(KaijuCue.SgodBeam, C, 1f, 1f);
            lastCorona = Time.time;
            bool giant = t.Giant;
            if (giant) Titans.Warn(t, u, Mouth);
            Vector3 at = Aim(t);
            int key = GetInstanceID() * LegR0 + 5;
            for (var r = Over(0.75f, (k, _) =>
            {
                Face(at, 0.4f + k * 0.4f);
                // This pushes the move target away from the aim point. The push shrinks from 7*S
                // to 1*S over the wind-up.
                MoveTg += Flat(pos - at) * ((7f - 6f * k) * S);
                Vector3 m = Mouth;
                Fx.Spark(Vector3.Lerp(m + UnityEngine.Random.insideUnitSphere * (8f * S), m, k), k > 0.4f ? 1f : 0.5f, 0.08f, Pal.A(SgPal.Magenta, k), 0.12f);
            }); r.MoveNext();) yield return null;
            if (t.unit == null || t.Dead) yield break;
            Recoil(-fwd, 0.5f);
            // Only giants are checked for an evader. Heroes always take the non-evader path.
            var ev = giant ? Titans.Evader(t) : null;
            var bend = new Vector3[4];
            var miss = new Vector3[4];
            var loop = new bool[4];
            for (int i = 0; i < 4; i++)
            {
                // Each bolt's sideways and upward bend is scaled by (1 - k) below, so all four
                // close onto the target by the end.
                bend[i] = (right * UnityEngine.Random.Range(-1f, 1f) + Vector3.up * UnityEngine.Random.Range(-0.3f, 1f)) * (UnityEngine.Random.Range(3f, 7f) * S);
                // Looping bolts are only rolled for giants.
                loop[i] = giant && UnityEngine.Random.value < 0.3f;
                miss[i] = UnityEngine.Random.insideUnitSphere * (UnityEngine.Random.Range(0.5f, 2.5f) * S);
            }
            int hits = 0, tries = 0;
            float tickT = 0f;
            Vector3 lastAt = at;
            for (var r = Over(1.1f, (k, dt) =>
            {
                at = Aim(t);
                if (giant)
                {
                    if (ev != null) MoveTg += (Flat(pos - Aim(ev.Unit)).normalized * (9f * S));
                    else KaijuAid.Hinder(t, 0.25f);
                }
                else if (t.unit != null) TugHero(t, pos - t.Center, k * 0.6f); // smaller gets pulled along
                if (giant)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        Vector3 end = at + (loop[i] ? bend[i] * (1f - k) + ev.Unit.up * (2f * S) * (1f - k) : bend[i] * (1f - k)) + miss[i];
                        Beam(mouth.position, end, i == 0 ? SgPal.Hot : Color.white, (i == 0 ? 5.4f : 2f) * S, 0.09f, true);
                    }
                    Lens(mouth.position, SgPal.Corona, 24f * S, 0.32f, 4f, 0.0f, 0.5f);
                    Fx.Spark(Vector3.Lerp(at + UnityEngine.Random.insideUnitSphere * (3f * S), at, k * 0.6f), k, 0.4f * S, Pal.A(Color.white, k), 0.05f);
                }
                else
                {
                    Vector3 a = unit.transform.position + fwd * (7f * S) + Vector3.up * (6f * S);
                    Beam(a, t.Center, SgPal.Hot, 3.6f * S, 0.12f, true);
                    Fx.Spark(Vector3.Lerp(t.Center + UnityEngine.Random.insideUnitSphere * (2f * S), t.Center, k * 0.6f), k, 0.4f * S, Pal.A(Color.white, k), 0.05f);
                    if (ev == null)
                    {
                        // Beyond 6*S the hero is pulled in. Only within that range does the beam
                        // hurt and push back.
                        if (Hydra.Flat(t.Center, pos) > 6f * S) TugHero(t, pos - t.Center, 2f);
                        else
                        {
                            // An exception from the hero call is swallowed, so the beam keeps
                            // running.
                            if (t.hero != null) try { t.hero.InflictDamage(Dmg(2f) * T, true, KaijuAid.Gold, Aim(t), 2); } catch { }
                            t.Recoil(t.unit.transform.position - pos, 2f, 0.4f);
                            KaijuAid.FleeRest(t, 0.8f);
                            ScreenFx.Douse(0.45f, 0.5f);
                            Lens(Aim(t), SgPal.Corona, 9f * S, 0.3f, 3.5f, k, 0.5f);
                        }
                    }
                }
                if (!giant && (ev == null) && t.unit != null && !t.Dead && t.Body != null && tries < 30)
                {
                    tickT += dt;
                    // Ticks fire every 30/45 of a second (about 0.667 s). tries stops at 30.
                    if (tickT >= 30f / 45f)
                    {
                        tickT -= 30f / 45f;
                        tries++;
                        Vector3 p = unit.transform.position + fwd * (7f * S) + Vector3.up * (6f * S);
                        // A tick counts as a hit only if the body's closest point to the beam
                        // origin is at least 1.5 above the bottom of its bounds.
                        bool hit = t.Body.ClosestPointOnBounds(p).y >= t.Body.bounds.min.y + 1.5f;
                        if (hit) { if (t.hero != null) try { t.hero.InflictDamage(Dmg(1.8f) * T, true, KaijuAid.Gold, Aim(t), 2); } catch { } hits++; }
                        lastAt = Aim(t);
                        if (t.hero != null) try { t.hero.LaserPFX(lastAt - p, 30f / 45f); } catch { }
                        if (hits > 0 && tries % 7 == 0 && t.unit != null && !t.Dead)
                        {
                            t.Recoil(t.unit.transform.position - pos, 2f, 0.4f);
                            KaijuAid.FleeRest(t, 0.8f);
                            ScreenFx.Douse(0.45f, 0.35f);
                            Lens(lastAt, SgPal.Corona, 9f * S, 0.3f, 3.5f, 1f, 0.5f);
                        }
                    }
                }
            }); r.MoveNext();) yield return null;
            mouthK = 0f;
            if (giant && ev == null && t.unit != null && !t.Dead)
            {
                float grab = tries > 0 ? (float)hits / tries : 0f;
                // With no tries, grab is 0 and the share is 0.07 × 0.3 = 0.021. The clamp holds
                // the factor at 1, so the share never exceeds 0.07.
                EnergyShare(t, 0.07f * Mathf.Clamp01(0.3f + grab));
                if (grab > 0.6f) KaijuOps.Reel(t, Flat(Foot(t) - pos));
                Vfx.Light(Aim(t), SgPal.Corona, 30f * S, 4f, 0.4f, 0.5f);
            }
            for (var r = Over(0.3f, (k, _) => { }); r.MoveNext();) yield return null;
        }
    }
}
