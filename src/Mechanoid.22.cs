using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx;
using UnityEngine;

namespace FennoVio
{
    internal partial class Mechanoid : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        private System.Collections.IEnumerator RageDodge(UnitRef a)
        {
            // bigMove stays set for the whole dodge; invulnerability covers only the first 0.45
            // after the call.
            bigMove = true;
            invulnUntil = Time.time + 0.45f;

            Vector3 away = Foot(a) - pos;
            away.y = 0f;
            // Guards the normalize against a zero-length vector when a stands on pos; fwd is the
            // fallback. This vector points toward a, and dir negates it.
            away = away.sqrMagnitude > 0.0001f ? away.normalized : fwd;

            float side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            // 0.6 back and 0.8 sideways on perpendicular unit vectors already have length 1, so
            // dir runs about 53° off straight back, to a random side.
            Vector3 dir = (-away * 0.6f + Vector3.Cross(Vector3.up, away) * (side * 0.8f)).normalized;

            Ghost(0.5f, Pal.A(MePal.Rage, 0.45f));
            Fx.Star(visor, 2f * S, MePal.RageHot, 0.15f);

            yield return Over(0.08f, (t, d) => air = 0.4f * S);
            Fx3D.DustBlast(OnGround(pos), 2.5f * S);
            Fx.GroundCrack(OnGround(pos), Vector3.up, 3f * S);

            float moved = 0f, gt = 0f;
            float dist = UnityEngine.Random.Range(8f, 11f) * S;
            yield return Over(0.34f, (t, d) =>
            {
                float steps = d / (dist * 0.34f / 0.42f);
                gt -= steps;
                float p = t / 0.42f;
                // Arc height peaks at p = 0.5: 0.25 * 26 = 6.5 * S. It is divided by 0.42 while
                // the phase lasts 0.34, so air is reset on the next line rather than by the arc.
                air = p * (1f - p) * 26f * S;
                if (gt <= 0f)
                {
                    gt += 0.07f;
                    Fx3D.Streak(OnGround(pos), Quaternion.LookRotation(dir), 2.2f * S, 0.16f, Pal.A(MePal.Rage, 0.45f));
                }
                moved += d;
                Place(dir * d);
                Rise(0.32f);
            });
            air = 0f;
            Fx3D.DustBlast(OnGround(pos), 2.6f * S);
            sagVel -= 2f * S;
            ScreenFx.Shake(0.7f, 0.2f);

            moved = 0f;
            yield return Over(0.32f, (t, d) =>
            {
                moved += d;
                Place(dir * d);
                Rise(0.26f);
            });

            // Counter only on a live, reachable target, and then 60% of the time.
            if (a.unit != null && !a.Dead && Reachable(a) && UnityEngine.Random.value < 0.6f)
            {
                Vector3 foot = Foot(a);
                float gap = Hydra.Flat(foot, pos);
                float want = (a.Giant ? 8f : 4.5f) * S;
                float run = 0f;
                // Run time scales with the gap. A 20*S gap with want 4.5*S gives 15.5/32 ≈ 0.48,
                // clamped to 0.35.
                yield return Over(Mathf.Clamp((gap - want) / (32f * S), 0.08f, 0.35f), (t, d) =>
                {
                    Vector3 target = Foot(a);
                    Vector3 mv = target - pos;
                    mv.y = 0f;
                    float not = Hydra.Flat(target, pos);
                    // The half-S margin stops it stepping back and forth once it is at standoff
                    // range.
                    if (not > want + 0.5f * S)
                    {
                        Turn(mv);
                        Place(Clear(mv * (d / (36f * S))));
                        run += d;
                    }
                    Rise(1f);
                    // Four-legged blend reaches full after 6.5*S of running and is cleared after
                    // the run.
                    quad = Mathf.Clamp01(run / (6.5f * S));
                });
                quad = 0f;
                int arm = PickArm(a);
                // Strikes only if an arm is available and the target is still within want + 3*S
                // after the run.
                if (arm >= 0 && Hydra.Flat(Foot(a), pos) < want + 3f * S)
                {
                    boosted = true;
                    yield return ArmStrike(arm, a, UnityEngine.Random.value < 0.4f);
                }
            }

            yield return Over(0.2f, (t, d) => Rise(1f));
        }

        private System.Collections.IEnumerator RageRush(UnitRef t, bool dodge)
        {
            lastRush = Time.time;
            // Every exit below clears headBusy; any new yield break must do the same.
            headBusy = true;
            if (dodge)
            {
                Vector3 away = pos - Foot(t);
                away.y = 0f;
                away = away.sqrMagnitude > 0.0001f ? away.normalized : -fwd;
                Ghost(0.5f, Pal.A(MePal.Rage, 0.45f));
                float moved = 0f;
                yield return Over(0.32f, (time, d) =>
                {
                    float prog = time / 0.32f;
                    air = 0.45f * S * prog;
                    Place(away * d);
                    Rise(0.45f);
                });
                air = 0f;
                Fx3D.DustBlast(OnGround(pos), 2.4f * S);
                moved = 0f;
                yield return Over(0.35f, (time, d) =>
                {
                    moved += d;
                    air = Mathf.Sin(time / 0.35f * Mathf.PI) * 30f * S;
                    Place(away * d);
                    // The ramp on moved keeps rise low at takeoff. At moved = 7*S: (0.5 + 0.315) *
                    // 1 = 0.815.
                    Rise((0.5f + moved / (10f * S) * 0.45f) * Mathf.Clamp01(moved / (7f * S)));
                });
            }
            // The target may have died or gone during the dodge.
            if (t.unit == null || t.Dead) { headBusy = false; yield break; }

            bool titan = IsTitan(t);
            // Approach distance is 10*S for a giant titan, 7*S for other titans and 9*S for
            // non-titans.
            yield return QuadRush(t, (titan ? (t.Giant ? 10f : 7f) : 9f) * S, 1.8f, 26f * S);
            if (t.unit == null || t.Dead) { headBusy = false; yield break; }

            Vector3 dir = Foot(t) - pos;
            dir.y = 0f;
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : fwd;

            if (!titan)
            {
                Vector3 g = OnGround(SmallKnot(Foot(t), 6f * S));
                Vector3 from = pos;
                // First usable leg plants on the slam point; -1 skips foot placement.
                int leg = LegOk(0) ? 0 : (LegOk(1) ? 1 : -1);
                yield return Over(0.42f, (time, d) =>
                {
                    Vector3 tar = g + Vector3.up * UltBefore;
                    // Closes 30% of the remaining gap each call instead of jumping.
                    pos = Vector3.Lerp(pos, tar, 0.3f);
                    air = 0f;
                    Land(pos);
                    if (leg >= 0) footAim[leg] = Vector3.Lerp(from, g, Mathf.SmoothStep(0f, 1f, time / 0.42f));
                    Turn(dir);
                });
                air = 0f;
                // Pins the foot exactly on g once the eased move ends.
                if (leg >= 0) footAim[leg] = g;
                Fx.Ring(g + Vector3.up * UltBefore, Fx.Rot(Vector3.up, Vector3.forward), 1f * S, 13f * S, 0.35f, Pal.A(MePal.Rage, 0.6f), true);
                ClawQuake(g, dir, 0.9f);
                Smash(g, 12f * S, 380f * Savage, Vector3.up * 15f + dir * 4f, true, null);
                yield return Over(0.4f, (time, d) => Rise(1f - Mathf.SmoothStep(0f, 1f, time / 0.4f)));
                headBusy = false;
                yield break;
            }

            // If Wins fails, it leaps aside instead of grappling.
            if (!Wins(t, 0f))
            {
                Vector3 side = Vector3.Cross(Vector3.up, dir) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
                Leap(t, side * (7f * S), UltBefore);
                float moved = 0f;
                yield return Over(0.7f, (time, d) =>
                {
                    moved += d;
                    Place(side * d * 0.35f);
                    Land(pos);
                    Turn(dir);
                });
                yield return Over(UltBefore, (time, d) => t.LandAt(t.pos, Time.deltaTime));
                headBusy = false;
                yield break;
            }

            float y0 = yaw, sd = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            yield return Over(0.32f, (time, d) => Place(Clear(fwd * (d * 0.4f * sd))));
            // Restores the heading captured before the shuffle, so the grab uses it.
            yaw = y0;
            tailW = 0f;

            Struck(Foot(t) + Vector3.up * (2f * S), dir);
            Share(t, 0.04f);
            if (Seize(t))
            {
                int arm = ArmOk(1) ? 1 : (ArmOk(0) ? 0 : -1);
                // With no usable arm it regrows and takes arm 1, so arms[arm] is never indexed
                // with -1.
                if (arm < 0) { Regrow(3); growK[3] = 1f; arm = 1; }
                Vector3 grip = pos + dir * ((t.Giant ? 5f : 3f) * S) + Vector3.up * (3f * S);
                yield return Over(0.35f, (time, d) =>
                {
                    Place(dir * d);
                    Rise(0f);
                    Hook(t, grip);
                    Turn(dir);
                });
                // Taken once, so the pull-in target stays fixed while it runs.
                Vector3 c0 = pos;
                yield return Over(0.6f, (time, d) =>
                {
                    Hook(t, Vector3.Lerp(grip, c0 + dir * ((t.Giant ? 2f : 1f) * S), Mathf.SmoothStep(0f, 1f, time / 0.6f)));
                    arms[arm].SetPosition(2, MechArmLocal(arm, true));
                });
                air = 0f;
                flip = 0f;
                Vector3 g = OnGround(pos + dir * (6f * S));
                Keep(t, g + Vector3.up * (1f * S), 180f);
                SlamFx(g, dir);
                Thud(g, 3f);
                Fx.Ring(g + Vector3.up * 0.4f, Fx.Rot(Vector3.up, Vector3.forward), 1f * S, 16f * S, 0.4f, Pal.A(MePal.Rage, 0.6f), true);
                ScreenFx.Hitstop(0.12f, 0.05f);
                Share(t, 0.16f);
                Smash(g, 10f * S, 300f, Vector3.up * 12f, true, t);
                Drop(t, dir * 16f + Vector3.up * 8f, true);
                yield return Over(0.5f, (time, d) => { Rise(time / 0.5f); Act(); });
                headBusy = false;
                yield break;
            }

            Floor(t, dir, 10f);
            // Falls back to arm 1 when PickArm finds none.
            yield return Swipe(t, PickArm(t) >= 0 ? PickArm(t) : 1, true);
            Share(t, 0.08f);
            headBusy = false;
        }

        private System.Collections.IEnumerator RageStart()
        {
            BladesIn();

            Say("What's going on?!", 2);
            Sfx.MechSound(MechCue.Rage, chest);
            yield return Over(1.1f, (t, d) =>
            {
                float w = t < 0.4f ? Mathf.SmoothStep(0f, 1f, t / 0.4f) : 1f;
                appGlow = 1f + w * 2.2f;
                appFlash = w;
                appEyeOpen = w;
                appEyeWant = 1f;
                // Flash never drops below 0.5 during the charge.
                appFlash = Mathf.Max(appFlash, 0.5f);
                if (coil != null && t < 0.4f) coil.fire[1] = Mathf.Max(coil.fire[1], 0.6f);
            });

            // Brief eye close before the full open below.
            appEyeWant = 0f;
            yield return Wait(0.32f);
            appEyeWant = 1f;
            appEyeOpen = 1f;
            appFlash = 1f;
            for (int k = 0; k < 2; k++) if (appEye[k] != null) Fx.Star(appEye[k].position, 4f * S, MePal.RageHot, 0.25f);
            Fx3D.Flash(visor, MePal.Rage, 40f * S, 6f);
            Fx.Star(visor, 3f * S, MePal.RageHot, 0.25f);
            ScreenFx.Hitstop(0.22f, 0.04f);
            ScreenFx.Shake(1.2f, 0.4f);
            // Backdated by 1.3, so timing measured from it already counts 1.3 when rage begins.
            rageStartAt = Time.time - 1.3f;
            yield return Wait(0.4f);

            yield return Over(0.45f, (t, d) =>
            {
                float w = 1f - Mathf.SmoothStep(0f, 1f, t);
                appWant = w;
                appJaw = Mathf.Sin(Mathf.PI * t) * 0.55f;
            });
            RegularRoar(mouthPos);
            RoarBlast(34f * S);
            float rt = 0f;
            // Rise reaches 1 once rt hits 1.8.
            yield return Over(GrowTime, (t, d) => { rt += d; BeamMode(); Rise(rt / 1.8f); });
            appWant = 0;
            appJawWant = 0;
            appRoar = 0;
            yield return Over(0.4f, (t, d) => { BeamMode(); Rise(1f); });
            headBusy = false;
            BeginRageState();
        }
    }
}
