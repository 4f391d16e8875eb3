/*
 * Coroutine attacks for this kaiju. Each runs as a sequence of timed phases: it steps a helper
 * enumerator (Over, Wait, Fall or another attack) by hand with MoveNext and yields null once per
 * frame, so it can check its target between frames. Each attack first stamps its own cooldown
 * field (lastGauntlet, lastShots, lastWall or lastSpecial). Pose fields such as mouthK, psyK and
 * gripped, plus the attack timers, are shared with the rest of the class. Gauntlet and Dissection
 * decide once, through Wins(t), whether to run their winning or losing branch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class SpaceGodzilla : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        #region ── Crystal Gauntlet ──────────────────────────────────────────
        private IEnumerator CrystalGauntlet(UnitRef t)
        {
            // The cooldown is stamped before any exit, so an attempt that aborts during windup
            // still counts.
            lastGauntlet = Time.time;
            if (stance != Stance.Ground) SetStance(Stance.Ground);
            float girth = KaijuOps.Girth(t);
            calls.Play(KaijuCue.SgodRoar, C);
            KaijuMusic.Moment(u);
            // The 0.75 s windup checks the target every frame and leaves before Bind or Take if it
            // dies or vanishes. He crouches, arms low, the power drawing in.
            var wind = new Pierce { t = t, sg = this, girth = girth };
            IEnumerator step = Over(0.75f, wind.Wind);
            while (step.MoveNext())
            {
                if (t.unit == null || t.Dead) yield break;
                yield return null;
            }
            // The loop checks only before each yield, so this covers the frame between the last
            // check and the end of the windup.
            if (t.unit == null || t.Dead) yield break;
            if (!Combat.May(t)) yield break;
            // Flattened direction from him to the target's foot. It aims the shockwave, the 22*S
            // throw, the release push and the floor call.
            Vector3 line = Flat(Foot(t) - pos);
            Shockwave(line);
            Combat.Bind(t);
            // If Take refuses, the coroutine stops here, before gripped is set. None of the exits
            // before this point calls EndGauntlet.
            if (!KaijuOps.Take(t)) yield break;
            gripped = t;
            KaijuOps.Cry(t, Aim(t));
            // The throw: he hurls the foe in a spinning arc to land 22*S beyond where it stood.
            var carry = new GauntletCarryMove { owner = this, t = t, girth = girth, line = line };
            carry.from = Aim(t);
            // With S = 1, the foe lands 22 units past its own foot, along line.
            carry.land = OnGround(Foot(t) + line * (22f * S));
            carry.spin = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            carry.spears = new List<SpaceCrystal>();
            // The windup helper gets the same arc values and the very same spear list object, so
            // spears added to carry.spears later are visible through wind too.
            wind.from = carry.from; wind.land = carry.land; wind.line = line; wind.spin = carry.spin; wind.spears = carry.spears;
            step = Over(0.8f, carry.Carry);
            while (step.MoveNext()) yield return null;
            // gripped is cleared as soon as the carry ends, before the death check, so no exit
            // leaves it set.
            gripped = null;
            // From here on, every exit calls EndGauntlet.
            if (t.unit == null || t.Dead) { EndGauntlet(); yield break; }
            KaijuOps.Let(t, line * (6f * S));
            KaijuOps.Floor(t, line, 6f);
            Vector3 dig = OnGround(Foot(t));
            VfxKit.Impact(dig, Vector3.down * 30f, 3f * S, GroundHit.Crash);
            Fx3D.DustBlast(dig, 4f * S * Titans.Smoke);
            KaijuWorld.Hit(dig, 4f * S, 40f, Vector3.down, Harm.Blunt, Blow.Crush);
            ScreenFx.Shake(1.2f, 0.4f);
            KaijuOps.Cry(t, Aim(t));
            // Decided once after the slam. It sets spear size, the pull speed, the side-step,
            // spacing and the finale.
            bool win = Wins(t);
            // The foe is pinned for up to 2.6 s while downed. The laugh weight 0.6 + 0.4·sin
            // swings between 0.2 and 1.0.
            for (float hold = 0f; hold < 2.6f && KaijuOps.Downed(t) && t.unit != null && !t.Dead; hold += Time.deltaTime)
            {
                LaughPose(0.6f + 0.4f * Mathf.Sin(hold * 6f));
                Combat.Bind(t);
                yield return null;
            }
            if (t.unit == null || t.Dead) { EndGauntlet(); yield break; }
            // sp counts spears raised. The first spear comes 0.5 s in. guard caps this phase at 7
            // s even if the break below never fires.
            int sp = 0;
            float nextShatter = 0.5f;
            float guard = 0f;
            float dir = 1f, dirT = 0f;
            const int cuts = 4;
            List<SpaceCrystal> spears = carry.spears;
            while (t.unit != null && !t.Dead && guard < 7f)
            {
                float dtC = Time.deltaTime;
                guard += dtC;
                Combat.Bind(t);
                KaijuOps.Taunt(t, u);
                Vector3 inDir = Flat(pos - Foot(t));
                float gap = Hydra.Flat(Foot(t), pos) - girth;
                // The pull speed, used only when gap exceeds 6*S. When winning it shrinks as
                // spears land: sp 0 gives 5*S, sp 2 gives 3.1*S and sp 4 gives 1.2*S. When losing
                // it stays 6.5*S.
                float cd = win ? Mathf.Lerp(5f, 1.2f, sp / 4f) * S : 6.5f * S;
                // For 0.18 s after each losing spear, the foe slides sideways and inward. dir
                // flips each time, so the slides zigzag. The dust chance of dtC*30 is about 0.5
                // per frame at 60 fps.
                if (dirT > 0f)
                {
                    dirT -= dtC;
                    Vector3 apex = Aim(t);
                    KaijuOps.Shift(t, (Vector3.Cross(Vector3.up, inDir) * dir * 0.8f + inDir * 0.6f) * (38f * S * dtC));
                    Glyphs.Line(apex, Aim(t), 0.6f * girth, Pal.A(Color.white, 0.3f), 0.18f, true);
                    if (UnityEngine.Random.value < dtC * 30f) Fx3D.DustPuff(OnGround(Foot(t)) + Vector3.up * 0.3f, 1.1f * S * Titans.Smoke);
                }
                else if (gap > 6f * S) KaijuOps.Shift(t, inDir * (cd * dtC));
                CockyPose(Aim(t), C + Flat(Foot(t) - pos) * (4.4f * S) + Vector3.up * (1.2f * S), sp / 5f, dtC);
                psyK = 0.6f;
                nextShatter -= dtC;
                // Spears come every 0.8 s when winning and every 0.65 s when losing, up to four.
                if (nextShatter <= 0f && sp < cuts)
                {
                    nextShatter = win ? 0.8f : 0.65f;
                    // Each spear sprouts 0.2 girth in from the foe's foot, on his side, and points
                    // along -inDir, away from him.
                    Vector3 tip = OnGround(Foot(t) + inDir * (girth * 0.2f));
                    sp++;
                    if (win)
                    {
                        SpaceCrystal s = SpaceCrystal.Make(this, u, tip, UnityEngine.Random.Range(6f, 8f) * S + girth, 1f, -inDir, 28f);
                        if (s != null) spears.Add(s);
                        Vector3 apex = Aim(t);
                        Fx.Star(apex, 5f * S, Color.white, 0.16f);
                        Fx.Ring(apex, Fx.Rot(Vector3.up, inDir), 0.5f * S, 7f * S, 0.25f, Pal.A(SgPal.Psy, 0.7f), true);
                        SpaceCrystal.Fragments(apex, Vector3.up, 2.5f * S, 6);
                        if (KaijuOps.Bleeds(t)) Fx3D.Drops(apex, Vector3.up, 8, 7f, 0.1f);
                        KaijuOps.Cry(t, apex, 0.9f);
                        ForceShare(t, 0.02f);
                        KaijuStatus.Slow(t, 1.4f, 0.45f);
                        // Each winning spear knocks the foe 2.5*S away from him, against the pull.
                        KaijuOps.Shift(t, -inDir * (2.5f * S));
                        ScreenFx.Hitstop(0.05f);
                        ScreenFx.Shake(0.6f, 0.2f);
                        calls.Play(KaijuCue.SgodTk, C, 0.2f, 0.8f);
                    }
                    else
                    {
                        dir = -dir;
                        dirT = 0.18f;
                        SpaceCrystal s = SpaceCrystal.Make(this, u, tip, UnityEngine.Random.Range(6f, 8f) * S, 1f, -inDir, 18f);
                        if (s != null) spears.Add(s);
                        Fx.Star(tip + Vector3.up * (3f * S), 3f * S, SgPal.Crystal, 0.12f);
                        calls.Play(KaijuCue.SgodTk, C, 0.2f, 0.7f);
                    }
                }
                // After the fourth spear the timer is reset and must reach -0.25, so the phase
                // ends 1.05 s (win) or 0.9 s (lose) after it.
                if (sp >= cuts && nextShatter <= -0.25f) break;
                yield return null;
            }
            // Shattering is scheduled before the death check, so the spears break 1.6 s later on
            // every exit path.
            Vfx.After(1.6f, carry.ShatterSpears);
            if (t.unit == null || t.Dead) { EndGauntlet(); yield break; }
            if (win) step = CrystalBall(t, girth);
            else step = Overwhelmed(t, girth);
            while (step.MoveNext()) yield return null;
            EndGauntlet();
        }
        #endregion

        #region ── Crystal Shots ─────────────────────────────────────────────
        private IEnumerator CrystalShots(UnitRef t)
        {
            lastShots = Time.time;
            // giant is read once, so the scatter radius is fixed for the whole volley.
            bool giant = t.Giant;
            int count = 5;
            Vector3 at = Aim(t);
            // Charge-up over 0.4 s. mouthK hits 1 at k ≈ 0.83 and is clamped there.
            IEnumerator step = Over(0.4f, (k, dt) =>
            {
                mouthK = Mathf.Clamp01(k * 1.2f);
                charge = k; eyeK = k;
            });
            while (step.MoveNext()) yield return null;
            for (int i = 0; i < count; i++)
            {
                // A lost target cuts the volley short, but the mouth still closes below.
                if (t.unit == null || t.Dead) break;
                // Shots alternate shoulders starting at 0 and skip a missing one. If both are
                // gone, side is 1 and the shot comes from above the head.
                int side = shoulderGone[0] ? 1 : shoulderGone[1] ? 0 : i % 2;
                Vector3 from = shoulderGone[side] ? HeadPos + Vector3.up * S : ShoulderTip(side);
                Vector3 lead = giant ? UnityEngine.Random.insideUnitSphere * KaijuOps.Girth(t) * 0.7f : UnityEngine.Random.insideUnitSphere * (3f * S);
                // Each shard runs as its own coroutine, so earlier shots keep flying while later
                // ones fire. Only the fifth shot is flagged as the last.
                StartCoroutine(Shard(t, from, lead, giant, i == count - 1));
                // Between shots the mouth dips from 1 toward 0.6 over 0.14 s, so five shots take
                // about 0.7 s.
                step = Over(0.14f, (k, dt) => mouthK = 1f - k * 0.4f);
                while (step.MoveNext()) yield return null;
            }
            // Closes the mouth from 0.4 to 0.
            step = Over(0.3f, (k, dt) => mouthK = (1f - k) * 0.4f);
            while (step.MoveNext()) yield return null;
        }
        #endregion

        #region ── Crystal Wall ──────────────────────────────────────────────
        private IEnumerator CrystalWall(UnitRef t)
        {
            lastWall = Time.time;
            Vector3 tf = Foot(t), toT = Flat(tf - pos);
            Vector3 side = Vector3.Cross(Vector3.up, toT);
            float g = Hydra.Flat(tf, pos);
            // The wall is centred halfway between him and the target's foot.
            Vector3 mid = pos + toT * (g * 0.5f);
            // He reaches out toward the target, then raises the wall between them.
            var reach = new ReachBack { owner = this, tf = tf, toT = toT };
            IEnumerator step = Over(0.35f, reach.Extend);
            while (step.MoveNext()) yield return null;
            // Keeps the total near 12 crystals. With 10 already up, n is 2. With 12 or more, n is
            // zero or negative and no crystal is raised.
            int n = Mathf.Min(3, 12 - crystals.Count);
            for (int i = 0; i < n; i++)
            {
                // Crystals sit 4.5*S apart, centred on mid. n = 3 gives offsets -4.5, 0 and +4.5
                // (times S). n = 2 gives ±2.25.
                Vector3 at = OnGround(mid + side * ((i - (n - 1) * 0.5f) * 4.5f * S));
                // An unplaceable spot is skipped without the 0.08 s pause.
                if (Placeable(at, false))
                {
                    Spawn(at, UnityEngine.Random.Range(6f, 8f) * S, -toT, 10f);
                    step = Wait(0.08f);
                    while (step.MoveNext()) yield return null;
                }
            }
            bool afoot = stance == Stance.Ground;
            // Then he draws back behind it, afoot or levitating.
            reach.afoot = afoot;
            // On foot he retreats 5*S over 0.8 s. Levitating, he retreats 8*S over 0.6 s.
            reach.back = pos - toT * ((afoot ? 5f : 8f) * S);
            step = Over(afoot ? 0.8f : 0.6f, reach.Withdraw);
            while (step.MoveNext()) yield return null;
        }
        #endregion

        #region ── Defiant ───────────────────────────────────────────────────
        private IEnumerator Defiant(UnitRef by)
        {
            // With no live attacker, the roar targets a point 20*S ahead of C.
            Vector3 at = by != null && by.unit != null ? Aim(by) : C + fwd * (20f * S);
            // He roars up at the attacker, then the corona crackles from his mouth toward it.
            var tower = new Tower { sg = this, by = by, at = at };
            IEnumerator step = Over(1.4f, tower.Roar);
            while (step.MoveNext()) yield return null;
            step = Over(0.5f, tower.Act);
            while (step.MoveNext()) yield return null;
            // Reset after both Tower phases, so the fall starts with the mouth closed and headBusy
            // false.
            mouthK = 0f;
            headBusy = false;
            // He falls away from the attacker, or backward if there is none.
            step = Fall(by != null && by.unit != null ? Flat(pos - Foot(by)) : -fwd);
            while (step.MoveNext()) yield return null;
        }
        #endregion

        #region ── Dissection ────────────────────────────────────────────────
        private IEnumerator Dissection(UnitRef t)
        {
            lastSpecial = Time.time;
            // Flight drops to Levitate. Other stances are left as they are.
            if (stance == Stance.Flight) SetStance(Stance.Levitate);
            // If the seize fails, he exits with the cooldown already spent and no crystals made.
            if (!Seize(t)) yield break;
            bool win = Wins(t);
            Vector3 foot = OnGround(Foot(t));
            float g = KaijuOps.Girth(t);
            Vector3 face = KaijuOps.Facing(t);
            Vector3 side2 = Vector3.Cross(Vector3.up, face);
            List<SpaceCrystal> ring = new List<SpaceCrystal>();
            for (int i = 0; i < 4; i++)
            {
                // Four crystals box the foe: ±1.1 girth to either side and 0.5 girth front (i = 0,
                // 1) or back (i = 2, 3), each aimed at its foot.
                Vector3 at = OnGround(foot + side2 * ((i % 2 == 0 ? -1f : 1f) * g * 1.1f) + face * ((i < 2 ? 0.5f : -0.5f) * g));
                ring.Add(SpaceCrystal.Make(this, u, at, 7f * S, 1f, Flat(foot - at), 30f));
            }
            Vector3 hold = Aim(t), lift0 = hold;
            float cutT = 0f, spinA = 0f;
            int cuts = 0;
            // Lasts 2 s when winning and 1 s when losing. cutT starts at 0, so cuts land at 0,
            // 0.55 and 1.10 s. A loss gets only two cuts, and ring[3] is never cut, only
            // shattered.
            IEnumerator step = Over(win ? 2f : 1f, (k, dt) =>
            {
                float rk = k * k;
                cutT -= dt;
                if (cuts < 3 && cutT <= 0f)
                {
                    cutT = 0.55f;
                    cuts++;
                    // A null crystal falls back to the foe's foot as the cut point.
                    Vector3 tip = ring[cuts - 1] != null ? ring[cuts - 1].transform.position : foot;
                    Vector3 dir = Flat(tip - hold);
                    // Within 0.2 units of hold, the tip-to-hold direction is near zero, so the cut
                    // uses the direction from him to hold instead.
                    if ((tip - hold).sqrMagnitude < 0.04f) dir = Flat(hold - pos);
                    KaijuWorld.Hit(tip, 2.5f * S, 26f, -dir, Harm.Blunt, Blow.Swipe);
                    SpaceCrystal.Fragments(tip + Vector3.up * S, dir + Vector3.up * 0.4f, 0.3f * Mathf.Max(g, 5f * S), 6);
                    SpaceCrystal.Fragments(tip + Vector3.up * S, Quaternion.Euler(0f, 90f, 0f) * dir + Vector3.up * 0.4f, 0.3f * Mathf.Max(g, 5f * S), 6);
                    Fx.Ring(hold, Fx.Rot(Vector3.up, dir), 0.6f * S, 8f * S, 0.3f, Color.white, true);
                }
                // The seized foe is raised off its feet and turned while the cuts go in.
                spinA += 520f * k * dt;
                KaijuOps.Hold(t, lift0 + Vector3.up * (rk * 4f * S), spinA, Mathf.Sin(rk * Mathf.PI * 2.5f) * 30f);
                KaijuOps.Taunt(t, u);
                psyK = 0.55f;
                face = Vector3.Slerp(face, Flat(Aim(t) - pos), dt * 6f);
                LaughPose(rk);
                if (win)
                {
                    // The winning hold point chases the foe's aim at 7*S·(1+rk) per second.
                    hold += (Aim(t) - hold).normalized * (7f * S * dt * (1f + rk));
                    Glyphs.Line(pos + Vector3.up * (14f * S), hold, 0.45f * S, Pal.A(Color.white, 0.5f * k), 0.3f);
                    KaijuOps.Cry(t, hold, 0.7f);
                }
                else
                    KaijuOps.Shift(t, Quaternion.Euler(0f, 540f * k, 0f) * (Flat(Aim(t) - pos) * (10f * S * dt)));
            });
            while (step.MoveNext()) yield return null;
            // Surviving, unbroken ring crystals shatter on both outcomes.
            for (int i = 0; i < ring.Count; i++)
                if (ring[i] != null && !ring[i].broken) ring[i].Shatter(null, false);
            if (!win)
            {
                Unseize(t, Vector3.zero, false);
                Fx.Line(C - right * (4f * S), C + right * (4f * S), 0.4f * S, Pal.A(GiPal.CrimsonHot, 0.9f), 0.2f, true);
                // A loss costs him 12% of maxHp, scaled by Through(false), then staggers him away
                // from the foe unless he is already dying.
                LoseContest(0.12f * maxHp * Through(false), Aim(t), t);
                if (!dying) StaggerBy(Flat(pos - Foot(t)));
            }
            else { Unseize(t, Vector3.down * 6f, true); ForceShare(t, 0.14f); }
        }
        #endregion
    }
}
