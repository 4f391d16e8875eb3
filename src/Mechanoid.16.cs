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
            // WIND-UP — glows hot, draws back
            yield return Over(0.24f * tm, (p, dt) => {
                seg[side].localScale = Vector3.one * (1f + 0.6f * p);
                eyeM[side].color = Pal.A(Color.white, (eyeCol.a * 2.5f + .1f) * p);
            });
            if (power > 1.2f) Fx.Star(handPos[side], 1.6f * S, eyeCol, 0.12f);
            // Seeded with the start tip so the first frame's hit test sweeps from where the arm
            // actually began.
            Vector3 last = BladeTip(side)  ; bool hit = false; float swing = 0.13f * tm;
            // SLAM
            yield return Over(swing, (p, dt) =>
            {
                if (t.Dead) return;
                Vector3 cur = BladeTip(side);
                // The hit flag keeps damage to the first contact, however many frames the tip
                // overlaps the target.
                if (t.Struck(cur, 1.5f * S * power, last) && !hit)
                {
                    hit = true;
                    t.Hurt(u, DmgVs(t, 85f * power, 35f * power), blade ? DmgKind.Blade : DmgKind.Normal, last + Vector3.up * (1.2f * S), u); t.RageOnHit(u);
                    if (blade) ScreenFx.Hitstop(0.04f, 0.05f);
                    if (!t.Giant) t.Slow(0.5f, 0.8f);
                    Rest(t, true);
                }
                // Each frame tests only the stretch swept since the previous frame.
                last = cur;
            });
            sagVel -= 1.2f * S;   // the arm swings down
            jet = 0f;
            // Undoes the wind-up swell, 1.6 back to 1.
            yield return Over(UltBefore * tm, (p, dt) => seg[side].localScale = Vector3.one * (1.6f - 0.6f * p));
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
            yield return LightSpines(0.13f, () => at); // eyes first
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
            yield return Over(UltBefore, (p, dt) => { });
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
            yield return Over(0.45f, (p, dt) => {
                pos = Vector3.Lerp(start, land, p);
                seg[arm].localScale = Vector3.one * (1f + 0.6f * p);
                eyeM[arm].color = Pal.A(Color.white, (eyeCol.a * 2.5f + .1f) * p);
                Pose();
            });
            Vector3 high = handPos[arm];
            // Only a caught titan is re-sampled here; otherwise the hand lands where the target
            // stood before the leap.
            hitAt = gt && win ? OnGround(Foot(t)) + Vector3.up * (1.5f * S) : OnGround(hitAt);
            yield return Over(0.1f, (p, dt) =>
            {
                handPos[arm] = Vector3.Lerp(high, hitAt, p);
                seg[arm].localScale = Vector3.one * (1.6f - 0.6f * p);
                Pose();
            });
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
                float crater = 4f * S, ct = 0; // a HELD titan is being dragged through it every frame
                yield return Over(GrowTime, (p, dt) => {
                    ct += Time.deltaTime;
                    // Re-quakes every 0.05 s under the held titan's feet, pointing back toward the
                    // impact point.
                    if (ct > 0.05f && held) { ct = 0; ClawQuake(OnGround(Foot(t)), -Flat(Aim(t) - g), 1.1f); }
                    seg[arm].localScale = Vector3.one * (1f + 0.35f * p);
                    Pose();
                });
                Sfx.MechSound(MechCue.BerserkRoar, mouthPos, 1f);
                yield return Over(0.35f, (p, dt) => eyeM[arm].color = Pal.A(Color.white, (eyeCol.a * 2.5f + .1f) * p));
                yield return Over(0.12f, (p, dt) => crater = Mathf.Lerp(4f * S, 16f * S, p));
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
                        Fx.Line(end, next, (0.5f - 0.07f * step) * S, Pal.A(MePal.RageHot, 0.95f), GrowTime, true);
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
                yield return Over(0.2f, (p, dt) => {
                    // An unheld titan keeps the arm at 1.35 here.
                    if (held) seg[arm].localScale = Vector3.one * (1f + 0.35f * (1f - p));
                    Pose();
                });  // a SLAM lowers the limb, so the throw READS as a slam
                yield return Over(0.1f, (p, dt) => {
                    seg[arm].localScale = Vector3.one * (1.35f + 0.3f * p);
                    Pose();
                });
                Struck(Aim(t), dir, 2f);
                // A held titan leaves with dir * 18 as velocity; a loose one is floored along dir
                // instead.
                if (held) Drop(t, dir * 18f, true); else Floor(t, dir, 18f);
                Share(t, .03f);
                yield return Over(0.5f, (p, dt) => seg[arm].localScale = Vector3.one * (1.6f - 0.6f * p));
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
                yield return Over(0.5f, (p, dt) => seg[arm].localScale = Vector3.one * (1.6f - 0.6f * p));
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
            Vector3 away; float moved = 0f;
            yield return Over(0.65f, (p, dt) => { });
            yield return QuadRush(t, (t.Giant ? 9f : 6f) * S, 1.6f, 24f * S);
            if (t.unit == null || t.Dead) yield break;
            yield return Over(0.25f, (p, dt) => { });
            away = Foot(t) - pos;
            away.y = 0f; away = away.sqrMagnitude > 1e-4f ? away.normalized : fwd;
            Leap(t, away * (4f * S), UltBefore);
            yield return Swipe(t, 0, false);
            MoveBy(away * (2f * S), false); yield return Swipe(t, 1, true); Share(t, 0.02f);
            Shove(t, away, 8f * S, 0.5f, false, true);
            yield return Over(0.25f, (p, dt) => { });
            yield return Swipe(t, 0, true); Share(t, 0.03f);
            Hurl(t, away, 12f * S);
            yield return Over(0.4f, (p, dt) => { });
            headBusy = false;
        }
    }
}
