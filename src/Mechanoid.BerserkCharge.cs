using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FennoVio
{
    partial class Mechanoid : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        // ---- arm strike -------------------------------------------
        IEnumerator ArmStrike(int side, UnitRef t, bool punch, float power)
        {
            // Rage scales power before everything below, so it also widens the hit radius and the
            // gap to the next strike: power 1 at Savage 1.5 gives 1.5 and a gap of (0.8 + 0.75) *
            // tm.
            power *= Savage;  // Rage: hit harder
            float sg = (side == 0 ? -1f : 1f) * Savage;
            float tm = Tempo; nextStrikeAt = Time.time + (0.8f + 0.5f * power) * tm; // Haste gaps
            bool blade = bladesOn && bladeOut[side] > .5f;
            var strike = new ArmStrikeStep { owner = this, t = t, sg = sg, side = side, punch = punch, blade = blade, power = power };
            // WIND-UP — glows hot, draws back
            yield return Over(0.24f * tm, strike.WindUp);
            if (power > 1.2f) Fx.Star(handPos[side], 1.6f * S, eyeCol, 0.12f);
            // Seeded with the start tip so the first frame's hit test sweeps from where the arm
            // actually began.
            strike.last = BladeTip(side); strike.hit = false; strike.swing = 0.13f * tm;
            // SLAM
            yield return Over(strike.swing, strike.Strike);
            sagVel -= 1.2f * S;   // the arm swings down
            jet = 0f;
            yield return Over(0.3f * tm, strike.Recover);
            boosted = false;
        }

        // ---- star blast: one charge, then the blast fire ----
        IEnumerator BerserkBlast(UnitRef t)
        {
            lastBlast = Time.time;
            UnitRef mark = IsTitan(t) ? t : null;
            // Only titans are tracked; anything else gets a fixed point near its feet.
            Vector3 at = mark != null ? Aim(mark) : SmallKnot(Foot(t), 14f * S);
            if (mark != null && mark.hydra != null) mark.hydra.RayWarning();
            Titans.Warn(mark, u, mouthPos);
            yield return LightSpines(0.13f, new TargetPoint { mark = mark, at = at }.Get); // eyes first
            // Re-aims after the charge-up only while the titan still has a unit; otherwise the
            // earlier point stands.
            if (mark != null && mark.unit != null) at = Aim(mark);
            yield return BlastFire(at, mark, false);
        }

        // ---- double-team charge: one arm each, whoever's free ------------
        IEnumerator BerserkCharge(UnitRef t)
        {
            lastBCharge = Time.time;
            bool gt = IsTitan(t);
            var pounce = new Pounce { owner = this, t = t };
            yield return Over(0.3f, pounce.Crouch);
            yield return QuadRush(t, (t.Giant ? 13f : 10f) * S, 2.6f, 28f * S);
            // The target can die or lose its unit during the rush, and Foot(t) is needed next.
            if (t.unit == null || t.Dead) yield break;
            // the strong hand, else the other one; with neither left, one is regrown first
            int arm = ArmOk(1) ? 1 : ArmOk(0) ? 0 : -1;
            // After this, arm is always 0 or 1, so the per-arm arrays stay in range.
            if (arm < 0)
            {
                Regrow(3);
                arm = 1;
                growK[3] = 1f;
            }
            float sg = arm == 0 ? -1f : 1f;
            // Non-titans always count as a win, so the miss branch is titans only.
            bool win = !gt || Wins(t, 0f);
            Vector3 hitAt = Foot(t);
            // a titan that outruns it gets it coming back the other way, and meets it from the front
            if (gt && !win)
            {
                // Sideways in the horizontal plane, to a random side of the line to the target.
                Vector3 side = Vector3.Cross(Vector3.up, hitAt - pos).normalized * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
                Leap(t, side * (9f * S), 0.4f);
            }
            // the white flash is the warning to move - the same beat as the lightning
            Vector3 start = pos, land = hitAt - (hitAt - pos).normalized * ((t.Giant ? 5f : 2.5f) * S);
            land.y = pos.y;
            pounce.arm = arm; pounce.sg = sg; pounce.start = start; pounce.land = land; pounce.hitAt = hitAt;
            yield return Over(0.45f, pounce.Leap);
            pounce.high = handPos[arm];
            // Only a caught titan is re-sampled here; otherwise the hand lands where the target
            // stood before the leap.
            hitAt = gt && win ? OnGround(Foot(t)) + Vector3.up * (1.5f * S) : OnGround(hitAt);
            pounce.hitAt = hitAt;
            yield return Over(0.1f, pounce.Slam);
            // SMASH — an earthquake, not a swing.
            Vector3 g = OnGround(hitAt);
            // Falls back to fwd when the hand is straight over pos, so a zero vector is never
            // normalized.
            Vector3 dir = hitAt - pos; dir.y = 0f; dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : fwd;
            if (gt && win)
            {
                // TAKE the giant
                Struck(Aim(t), dir, 3f);
                ClawQuake(g, dir, 1.1f);
                bool held = Seize(t);
                if (!held) Floor(t, dir, 2f);
                // A HELD titan is dragged through the growing crater every frame.
                pounce.held = held; pounce.g = g; pounce.ct = 0f; pounce.crater = 4f * S;
                yield return Over(1.4f, pounce.Pin);
                Sfx.MechSound(MechCue.BerserkRoar, mouthPos, 1f);
                yield return Over(0.35f, pounce.Roar);
                yield return Over(0.12f, pounce.Lift);
                // 16 * 22.5 = 360, so the bolts ring the impact with up to 8 degrees of jitter
                // each.
                for (int i = 0; i < 16; i++)   // sixteen lightning BOLTS that fork as they run - the ground cracks where each ends
                {
                    Vector3 d0 = Quaternion.Euler(0f, i * 22.5f + UnityEngine.Random.Range(-8f, 8f), 0f) * Vector3.forward;
                    Vector3 end = g;
                    for (int step = 1; step <= 5; step++)
                    {
                        Vector3 next = OnGround(g + Quaternion.Euler(0f, UnityEngine.Random.Range(-20f, 20f), 0f) * d0 * (step * UnityEngine.Random.Range(3f, 4.5f) * S)) + Vector3.up * 0.15f;
                        // Each segment thins as it runs: 0.43 * S at step 1 down to 0.15 * S at
                        // step 5.
                        Fx.Line(end, next, (0.5f - 0.07f * step) * S, Pal.A(MePal.RageHot, 0.95f), 1.4f, true);
                        end = next;
                    }
                    Fx.GroundCrack(end, Vector3.up, 2.5f * S, true, false, false);
                }
                Blast(g + Vector3.up * S, 4f, MePal.Rage);
                Fx3D.DustBlast(g, 8f * S);
                Fx.Debris(g, 40, 20f);
                for (int i = 0; i < 10; i++)
                    HyRock.Launch(this, g + Vector3.up, UnityEngine.Random.onUnitSphere * 8f + Vector3.up * UnityEngine.Random.Range(14f, 24f), UnityEngine.Random.Range(0.6f, 1.6f) * S, 120f);
                ScreenFx.Shake(3f, 0.8f); ScreenFx.Hitstop(0.14f, 0.05f);
                Share(t, 0.16f);
                Smash(g, 16f * S, 320f, Vector3.up * 14f, true, t);
                // THROWN - so it lands MOVING
                yield return Over(0.2f, pounce.Drop);
                yield return Over(0.1f, pounce.Reach);
                Struck(Aim(t), dir, 2f);
                // A held titan leaves with dir * 18 as velocity; a loose one is floored along dir
                // instead.
                if (held) Drop(t, dir * 18f, true); else Floor(t, dir, 18f);
                Share(t, .03f);
                yield return Over(0.5f, pounce.ReachRecover);
            }
            else if (gt)
            {
                // a titan that got away: the hand smashes the GROUND instead, then follows up
                ClawQuake(g, dir, 0.8f);
                Smash(g, 10f * S, 300f, Vector3.up * 12f, true, t);
                yield return BerserkMiss(t, dir, arm);
                // Leaves headBusy to BerserkMiss; headReach is reset only on the seize path.
                yield break;
            }
            else
            {
                // anything smaller than a titan just takes the quake
                ClawQuake(g, dir, 1f);
                Smash(g, 14f * S, 420f * Savage, Vector3.up * 16f + dir * 6f, true, null);
                yield return Over(0.5f, pounce.SlamRecover);
                headBusy = false;
                yield break;
            }
            headBusy = false;
            headReach = 0f;
        }

        // ---- whiffed it: to the ground - and in over the row behind ----
        // The arm did NOT stop at the floor: it came down THROUGH it.
        IEnumerator BerserkMiss(UnitRef t, Vector3 dir, int arm)
        {
            var retreat = new Retreat { owner = this, t = t, dir = dir, arm = arm };
            yield return Over(0.65f, retreat.Scramble);
            yield return QuadRush(t, (t.Giant ? 9f : 6f) * S, 1.6f, 24f * S);
            if (t.unit == null || t.Dead) yield break;
            yield return Over(0.25f, retreat.Rise);
            Vector3 away = Foot(t) - pos;
            away.y = 0f; away = away.sqrMagnitude > 1e-4f ? away.normalized : fwd;
            retreat.away = away;
            Leap(t, away * (4f * S), 0.3f);
            yield return Swipe(t, 0, false);
            MoveBy(away * (2f * S), false); yield return Swipe(t, 1, true); Share(t, 0.02f);
            Shove(t, away, 8f * S, 0.5f, false, true);
            yield return Over(0.25f, retreat.BackOff);
            yield return Swipe(t, 0, true); Share(t, 0.03f);
            Hurl(t, away, 12f * S);
            yield return Over(0.4f, retreat.Settle);
            headBusy = false;
        }
    }
}
