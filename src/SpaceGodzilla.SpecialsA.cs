/*
 * Runs SpaceGodzilla's special attacks as coroutines: a pull-and-drain charge, a crystal
 * detonation over the whole field, an aerial seize, and two beam attacks. Each attack moves
 * forward by stepping an Over(duration, callback) enumerator once per frame. Over calls back with
 * progress k and the frame's dt. The attacks share cooldown timestamps, stance changes, the
 * crystals list and the head and mouth flags. Against giants the result turns on Wins or
 * Titans.Evader, and the loser's side is settled through EnergyShare or Lose/LoseContest. The two
 * beams build a Caster and run its Windup, OnFire and Wind phases in that order, setting ev before
 * OnFire.
 */
namespace FennoVio
{
    using System.Collections;
    using UnityEngine;

    partial class SpaceGodzilla
    {
        /// <summary>
        /// Pulls the target for 0.2 s, then drains it for 0.2 s, then reels it away. The drain and
        /// the reel happen only if the target is still alive after the pull.
        /// </summary>
        private IEnumerator BreakCharge(UnitRef a)
        {
            // Taken once, so the pull keeps heading for where the target stood at the start, even
            // after it moves.
            Vector3 at = Aim(a);
            // The for loop steps the Over enumerator by hand and yields one frame per step; the
            // same pattern drives every timed phase below.
            for (var r = Over(0.2f, (k, dt) =>
            {
                TurnTo(at, 400f, dt); headBusy = true; headLook = at;
                // The target is dragged toward that starting point, at most 10*S a second, harder
                // as k rises.
                if (a.unit != null && !a.Dead) KaijuOps.Shift(a, Vector3.ClampMagnitude(at - Aim(a), 10f * S * dt) * (0.4f + 0.6f * k));
                // The beam line widens from 0.3*S at k=0 to 1.1*S at k=1.
                Glyphs.Line(Foot(a) - Vector3.up * (2f * S), Mouth + fwd * (12f * S) + Vector3.up * (6f * S), (0.3f + k * 0.8f) * S, Pal.A(new Color(0.5f, 0.6f, 1f), 0.6f), 0.1f, true);
                TeleFx(Aim(a), KaijuOps.Girth(a) * 1.4f, k);
            }); r.MoveNext();) yield return null;
            // A target that died or vanished during the pull gets no drain, reel or energy
            // transfer.
            if (a.unit == null || a.Dead) yield break;
            for (var r = Over(0.2f, (k, dt) =>
            {
                TurnTo(at, 400f, dt);
                KaijuAid.SapBeam(a);
                KaijuAid.Hinder(a, 0.8f);
            }); r.MoveNext();) yield return null;
            KaijuAid.SapBeam(a);
            KaijuAid.Hinder(a, 0.8f);
            // Direction is the flattened vector from his position to the target's foot, so the
            // reel pushes the target horizontally away from him.
            KaijuOps.Reel(a, Flat(Foot(a) - pos));
            EnergyShare(a, 0.02f);
            Fx.Star(at, 4f * S, SgPal.Tip, 0.15f);
        }

        // ----- CATACLYSM -----
        private IEnumerator Cataclysm()
        {
            calls.Play(KaijuCue.SgodRoar, C, 2f, 1f);
            // Stamped before the cinematic request, so the cooldown starts even if the attack is
            // refused.
            lastCataclysm = Time.time;
            // When no cinematic slot is granted, the stamp is moved 50 seconds into the past
            // rather than left at now.
            if (!Combat.TryCinematic(4.5f)) { lastCataclysm = Time.time - 50f; yield break; }
            staying = true;
            SetStance(Stance.Levitate);
            // A copy is used because crystals is cleared below, while the detonation and
            // gather.Settle still need the crystals.
            var all = new System.Collections.Generic.List<SpaceCrystal>(crystals);
            Vector3 high = P3 + Vector3.up * (6f * S);
            ScreenFx.Wash(SgPal.PsyDeep, 0.35f, 0.8f, 1.6f, 0.8f);
            // He rises with the roar building, every crystal tethered to him.
            var gather = new Gather { sg = this, all = all, high = high };
            for (var r = Over(2.2f, gather.Rise); r.MoveNext();) yield return null;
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
            // Caps his own losses against giants at 0.15 in total, with at most 0.08 per giant.
            // Example: the first loss takes 0.08, the second 0.07, and any further loss takes
            // nothing.
            float cataHit = 0f;
            for (int i = 0; i < foes.Count; i++)
            {
                var f = foes[i];
                if (f.unit == null || f.Dead || !f.Giant) continue;
                // Only living giants whose foot is within 75*S of him on the ground plane are
                // affected.
                if (Hydra.Flat(Foot(f), pos) > 75f * S) continue;
                CoronaArc(c, Aim(f), UnityEngine.Random.insideUnitSphere * (8f * S), 0.6f * S, 0.4f, 1f);
                // For each giant, each intact crystal has a 35% chance to add its own arc.
                for (int s = 0; s < all.Count; s++)
                    if (all[s] != null && !all[s].broken && UnityEngine.Random.value < 0.35f)
                        CoronaArc(all[s].Top, Aim(f), UnityEngine.Random.insideUnitSphere * (5f * S), 0.3f * S, 0.35f, 1f);
                // A giant that wins gets a 0.22 energy share and is floored instead of hurting
                // him.
                if (Wins(f)) { EnergyShare(f, 0.22f); KaijuOps.Floor(f, Flat(Foot(f) - pos), 16f); VfxKit.Explosion(Aim(f), 3f * S, BlastKind.Electric); }
                else if (cataHit < 0.15f)
                {
                    float g = Mathf.Min(0.08f, 0.15f - cataHit); cataHit += g;
                    Lose(g * maxHp * Through(true), Aim(f), f);
                    Glyphs.Line(Aim(f), C, 0.8f * S, Pal.A(SgPal.Magenta, 0.7f), 0.3f, true);
                }
            }
            for (int i = 0; i < foes.Count; i++)
            {
                var f = foes[i];
                // Non-giants use a 50*S radius measured from their center and take a fixed
                // Dmg(500) hit, flung outward and up.
                if (f.unit == null || f.Dead || f.Giant) continue;
                if (Hydra.Flat(f.Center, pos) > 50f * S) continue;
                Hurt(f, Dmg(500f), Flat(f.Center - pos) * 22f + Vector3.up * 14f);
            }
            // Crystals left intact are shattered before the list is emptied.
            for (int i = 0; i < all.Count; i++) if (all[i] != null && !all[i].broken) all[i].Shatter(null, false);
            crystals.Clear();
            // Genesis stays locked for 10 s and the cataclysm window lasts 15 s, both counted from
            // the detonation.
            genesisLockUntil = Time.time + 10f;
            cataclysmUntil = Time.time + 15f;
            // The cinematic is released before the 1 s settle, so the descent plays outside it.
            Combat.CinematicDone();
            for (var r = Over(1f, gather.Settle); r.MoveNext();) yield return null;
            staying = false;
        }

        // ======================================================================
        // SPECIALS
        // ======================================================================

        /// <summary>DOMINATE — take to the air, seize, hold, release.</summary>
        private IEnumerator CelestialCollision(UnitRef t)
        {
            // Stamped first, so the cooldown counts even if the attack aborts below.
            lastSpecial = Time.time;
            // A winning target switches to DominateGhidorah, which runs to its end, and none of
            // the seize below happens.
            if (Wins(t)) { for (var r = DominateGhidorah(t); r.MoveNext();) yield return null; yield break; }
            // Must be airborne.
            SetStance(Stance.Flight);
            // SetStance may not reach Flight; if it doesn't, the attack ends here.
            if (stance != Stance.Flight) yield break;
            Vector3 at0 = Aim(t);
            float keep = 0f;
            // Flies for at most 1.5 s toward a spot 16*S out from the target on his side and 6*S
            // up. The loop stops early once within 6*S of that spot or when the target unit is
            // gone.
            while (keep < 1.5f && t.unit != null
                && MoveTo(at0 + Flat(pos - at0) * (16f * S) + Vector3.up * (6f * S), 40f * S, Time.deltaTime, true) > 6f * S)
            { keep += Time.deltaTime; yield return null; }
            // A failed seize ends the attack with no cost to him.
            if (!Seize(t)) yield break;
            // Hold point fixed at the moment of the grab.
            var p = Aim(t);
            for (var r = Over(0.8f, (k, dt) =>
            {
                // He tries to pin the dragon in the air; it shakes in his hold.
                KaijuOps.Hold(t, p + Vector3.up * (2.5f * S) + UnityEngine.Random.insideUnitSphere * (0.5f * S), 0f, 0f);
                TurnTo(p, 200f, dt); headBusy = true; headLook = p;
                Fx.Star(p + Vector3.up * (6f * S), 8f * S, Pal.A(SgPal.Tip, k), 0.05f);
            }); r.MoveNext();) yield return null;
            // After the hold he drops the target downward, loses a contest worth 0.15 of max HP,
            // and is knocked backward unless dying.
            Unseize(t, Vector3.down * 4f, false);
            LoseContest(0.15f * maxHp * Through(true), Aim(t), t);
            if (!dying) Knock(-fwd);
        }

        /// <summary>
        /// Gathers up to four nearby crystals as helpers, closes in over the target during a 1.1 s
        /// windup, then fires for 2.2 s.
        /// </summary>
        private IEnumerator Convergence(UnitRef t)
        {
            lastConverge = Time.time;
            // Drops from Flight to Levitate; other stances are left alone.
            if (stance == Stance.Flight) SetStance(Stance.Levitate);
            Titans.Warn(t, u, Mouth);

            var cast = new Caster { sg = this, t = t, helpers = new System.Collections.Generic.List<SpaceCrystal>() };
            var helpers = cast.helpers;
            // Helpers are the first four intact crystals in list order whose base lies within 70*S
            // of the target's foot.
            for (int i = 0; i < crystals.Count && helpers.Count < 4; i++)
                if (crystals[i] != null && !crystals[i].broken && Hydra.Flat(crystals[i].Base, Foot(t)) < 70f * S)
                    helpers.Add(crystals[i]);

            cast.at = Aim(t);
            Vector3 at = cast.at;
            // He closes in over the target while the charge builds in his mouth and his crystals.
            for (var r = Over(1.1f, (k, dt) =>
            {
                MoveTo(at + Flat(pos - at) * (12f * S) + Vector3.up * (7f * S), 60f * S, dt, false);
                cast.Windup(k, dt);
            }); r.MoveNext();) yield return null;
            // A dead or missing target after the windup ends the attack with no fire or wind
            // phase.
            if (t.unit == null || t.Dead) yield break;
            var ev = Titans.Evader(t);
            cast.ev = ev;
            // Sound key distinct per instance and per beam, with +7 here and +5 for the corona
            // beam.
            cast.key = GetInstanceID() * 16 + 7;
            cast.sndT = 0.6f;
            // The beam: mouth, shoulders and every helper crystal arc into the target together.
            for (var r = Over(2.2f, (k, dt) =>
            {
                if (ev == null) KaijuAid.Hinder(t, 0.2f);
                // Falls back to the windup aim point if the target unit is gone.
                Vector3 aim = t.unit != null ? Aim(t) : at;
                // Standoff narrows to 8*S and speed ramps from 14*S to 44*S as k goes from 0 to 1.
                MoveTo(aim + Flat(pos - aim) * (8f * S) + Vector3.up * (6f * S), (14f + 30f * k) * S, dt, false);
                cast.OnFire(k, dt);
            }); r.MoveNext();) yield return null;
            mouthK = 0f;
            if (ev == null && t.unit != null && !t.Dead && t.Giant)
            {
                int n = 0; for (int i = 0; i < helpers.Count; i++) if (helpers[i] != null && !helpers[i].broken) n++;
                // Example: with three helpers intact and no shoulders lost, 0.1+0.06+0.02 = 0.18.
                // With one helper and two shoulders lost, 0.1+0.02+0 = 0.12. The cap is 0.18.
                float share = Mathf.Min(0.18f, 0.1f + 0.02f * n + 0.01f * (2 - ShouldersLost));
                EnergyShare(t, share);
                KaijuOps.Floor(t, Flat(Foot(t) - pos), 10f);
                VfxKit.Explosion(Aim(t), 2.4f * S, BlastKind.Electric);
            }
            for (var r = Over(0.4f, cast.Wind); r.MoveNext();) yield return null;
        }

        private IEnumerator CoronaBeam(UnitRef t)
        {
            calls.Play(KaijuCue.SgodBeam, C, 1f, 1f);
            lastCorona = Time.time;
            // Read once, so every later branch uses the target's giant status at the start.
            bool giant = t.Giant;
            if (giant) Titans.Warn(t, u, Mouth);
            // The corona beam: his mouth alone, no crystals joining it.
            var cast = new Caster { sg = this, t = t, helpers = new System.Collections.Generic.List<SpaceCrystal>() };
            cast.at = Aim(t);
            cast.key = GetInstanceID() * 16 + 5;
            cast.sndT = 0.7f;
            for (var r = Over(0.75f, cast.Windup); r.MoveNext();) yield return null;
            if (t.unit == null || t.Dead) yield break;
            Recoil(-fwd, 0.5f);
            // Only giants are checked for an evader; a smaller target takes the beam itself.
            var ev = giant ? Titans.Evader(t) : null;
            cast.ev = ev;
            for (var r = Over(1.1f, (k, dt) =>
            {
                if (giant && ev == null) KaijuAid.Hinder(t, 0.25f);
                cast.OnFire(k, dt);
            }); r.MoveNext();) yield return null;
            // Reset the mouth charge before the wind phase, as Convergence also does.
            mouthK = 0f;
            if (giant && ev == null && t.unit != null && !t.Dead)
            {
                // 0.07*0.3 gives an energy share of 0.021.
                EnergyShare(t, 0.07f * 0.3f);
                Vfx.Light(Aim(t), SgPal.Corona, 30f * S, 4f, 0.4f, 0.5f);
            }
            for (var r = Over(0.3f, cast.Wind); r.MoveNext();) yield return null;
        }
    }
}
