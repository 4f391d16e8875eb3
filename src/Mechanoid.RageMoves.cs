/*
 * Three rage-state coroutines drive a single unit through timed phases: a sideways-backward leap
 * that may turn into a counter-run and an arm strike, a rush that ends in a pounce, a charge past,
 * or a spin, seize and hurl, and the opening awakening and roar. Each step is an Over(duration,
 * callback) phase whose callback gets a 0-to-1 progress t and a frame step d, as the arc math
 * implies. These phases write shared pose fields such as air, crouch, quad and yaw. RageRush sets
 * headBusy on entry and clears it on each of its exit paths, and RageStart clears it just before
 * BeginRageState.
 */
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
            bigMove = true;
            invulnUntil = Time.time + 0.45f;

            Vector3 away = Foot(a) - pos;
            away.y = 0f;
            // The target's foot can sit on this unit's position, so a near-zero vector falls back
            // to fwd instead of being normalized.
            away = away.sqrMagnitude > 0.0001f ? away.normalized : fwd;

            float side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            // The leap mixes backing off with a sidestep. With away = (0,0,1) and side = 1,
            // Cross(up, away) is (1,0,0), so dir = (0.8,0,-0.6), which already has unit length.
            Vector3 dir = (-away * 0.6f + Vector3.Cross(Vector3.up, away) * (side * 0.8f)).normalized;

            Ghost(0.5f, Pal.A(MePal.Rage, 0.45f));
            Fx.Star(visor, 2f * S, MePal.RageHot, 0.15f);

            yield return Over(0.08f, (t, d) => air = 0.4f * S);
            Fx3D.DustBlast(OnGround(pos), 2.5f * S);
            Fx.GroundCrack(OnGround(pos), Vector3.up, 3f * S, false);

            float moved = 0f, gt = 0f;
            float dist = UnityEngine.Random.Range(8f, 11f) * S;
            yield return Over(0.34f, (t, d) =>
            {
                // The leap covers dist over the phase; its arc peaks at 6.5*S halfway.
                air = t * (1f - t) * 26f * S;
                // gt counts down to the next trail line. Adding 0.07 instead of resetting it keeps
                // the trail spacing even when a frame overshoots.
                gt -= d;
                if (gt <= 0f)
                {
                    gt += 0.07f;
                    Fx.Line(OnGround(pos), OnGround(pos) - dir * (2.2f * S), 0.16f * S, Pal.A(MePal.Rage, 0.45f), 0.2f, true);
                }
                moved += d;
                // Each step moves dist*d/0.34, so the steps sum to dist when the phase's d values
                // total 0.34.
                MoveBy(dir * (dist * d / 0.34f), false);
                crouch = 0.6f;
            });
            air = 0f;
            Fx3D.DustBlast(OnGround(pos), 2.6f * S);
            sagVel -= 2f * S;
            ScreenFx.Shake(0.7f, 0.2f);

            // It slides on a little as it lands.
            yield return Over(0.32f, (t, d) =>
            {
                // Speed falls linearly to zero, so the slide covers half of 3*S, about 1.5*S.
                MoveBy(dir * (3f * S * (1f - t) * d / 0.32f), false);
                crouch = 0.7f * (1f - t);
            });

            // The counter happens only 60% of the time, and only against a live target that
            // Reachable accepts.
            if (a.unit != null && !a.Dead && Reachable(a) && UnityEngine.Random.value < 0.6f)
            {
                Vector3 foot = Foot(a);
                float gap = Hydra.Flat(foot, pos);
                float want = (a.Giant ? 8f : 4.5f) * S;
                float run = 0f;
                // The run time scales with the excess gap and is clamped. For gap 8*S and want
                // 4.5*S it is 3.5/32 ≈ 0.11s. For gap 20*S it is 0.48s, clamped to 0.35s.
                yield return Over(Mathf.Clamp((gap - want) / (32f * S), 0.08f, 0.35f), (t, d) =>
                {
                    Vector3 target = Foot(a);
                    Vector3 mv = target - pos;
                    mv.y = 0f;
                    float not = Hydra.Flat(target, pos);
                    // It stops closing within half an S of the wanted range, so it does not jitter
                    // at the edge.
                    if (not > want + 0.5f * S)
                    {
                        TurnTo(target, 720f, d);
                        // The run closes at 36*S per second.
                        if (MoveBy(mv.normalized * (36f * S * d), false)) run += 36f * S * d;
                    }
                    quad = Mathf.Clamp01(run / (6.5f * S));
                });
                quad = 0f;
                int arm = PickArm(a);
                // The strike needs a usable arm and a target still within want + 3*S after the
                // run. Otherwise the dodge just ends in the recovery crouch.
                if (arm >= 0 && Hydra.Flat(Foot(a), pos) < want + 3f * S)
                {
                    boosted = true;
                    yield return ArmStrike(arm, a, UnityEngine.Random.value < 0.4f, 1f);
                }
            }

            yield return Over(0.2f, (t, d) => crouch = 0f);
        }

        private System.Collections.IEnumerator RageRush(UnitRef t, bool dodge)
        {
            lastRush = Time.time;
            headBusy = true;
            var rush = new RageRushMove { owner = this, t = t };
            if (dodge)
            {
                // This hops directly away from the target and falls back to -fwd when the two
                // positions coincide.
                Vector3 away = pos - Foot(t);
                away.y = 0f;
                away = away.sqrMagnitude > 0.0001f ? away.normalized : -fwd;
                Ghost(0.5f, Pal.A(MePal.Rage, 0.45f));
                var hop = new HopBackScope { outer = rush, away = away };
                yield return Over(0.32f, hop.HopBack);
                air = 0f;
                Fx3D.DustBlast(OnGround(pos), 2.4f * S);
                // The hop scope's moved counter is shared by both phases, so it is cleared before
                // Scramble starts.
                hop.moved = 0f;
                yield return Over(0.35f, hop.Scramble);
            }
            // The target can die or vanish during any phase, so it is checked after each one
            // before going on.
            if (t.unit == null || t.Dead) { headBusy = false; yield break; }

            bool titan = IsTitan(t);
            // The rush distance depends on the target: 10*S for a giant titan, 7*S for another
            // titan, 9*S for a non-titan.
            yield return QuadRush(t, (titan ? (t.Giant ? 10f : 7f) : 9f) * S, 1.8f, 26f * S);
            if (t.unit == null || t.Dead) { headBusy = false; yield break; }

            Vector3 dir = Foot(t) - pos;
            dir.y = 0f;
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : fwd;
            // The heading is fixed here, after the rush, and the phases below read it from
            // rush.dir.
            rush.dir = dir;

            if (!titan)
            {
                Vector3 g = OnGround(SmallKnot(Foot(t), 6f * S));
                // Leg 0 is preferred, then leg 1. With -1, no foot is aimed at the landing point.
                int leg = LegOk(0) ? 0 : (LegOk(1) ? 1 : -1);
                var pounce = new PounceScope { outer = rush, from = pos, g = g, leg = leg };
                yield return Over(0.42f, pounce.Pounce);
                air = 0f;
                if (leg >= 0) footAim[leg] = g;
                Fx.Ring(g + Vector3.up * 0.3f, Fx.Rot(Vector3.up, Vector3.forward), 1f * S, 13f * S, 0.35f, Pal.A(MePal.Rage, 0.6f), true);
                ClawQuake(g, dir, 0.9f);
                Smash(g, 12f * S, 380f * Savage, Vector3.up * 15f + dir * 4f, true, null);
                yield return Over(0.4f, pounce.Land);
                headBusy = false;
                yield break;
            }

            // When Wins rejects the matchup, it leaps 7*S to a random side and charges past
            // instead of grappling.
            if (!Wins(t, 0f))
            {
                Vector3 side = Vector3.Cross(Vector3.up, dir) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
                Leap(t, side * (7f * S), 0.3f);
                // It charges on past, then rises off all fours facing back.
                yield return Over(0.7f, new ChargeScope { outer = rush }.Charge);
                yield return Over(0.3f, rush.Stand);
                headBusy = false;
                yield break;
            }

            rush.y0 = yaw; rush.sd = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            float y0 = rush.y0;
            // A full spin with the tail sweeping low, ending on the heading it started from.
            yield return Over(0.32f, rush.Spin);
            // yaw is set back to y0 exactly, so the spin cannot leave a leftover turn.
            yaw = y0;
            tailW = 0f;

            Struck(Foot(t) + Vector3.up * (2f * S), dir, 2f);
            Share(t, 0.04f);
            if (Seize(t))
            {
                int arm = ArmOk(1) ? 1 : (ArmOk(0) ? 0 : -1);
                // With no usable arm, slot 3 is regrown at full growK and arm 1 is used.
                if (arm < 0) { Regrow(3); growK[3] = 1f; arm = 1; }
                rush.arm = arm;
                // The grip point sits 5*S ahead for giants or 3*S otherwise, raised 3*S.
                rush.grip = pos + dir * ((t.Giant ? 5f : 3f) * S) + Vector3.up * (3f * S);
                yield return Over(0.35f, rush.Grab);
                // Taken once, so the throw's path stays fixed while it runs.
                rush.c0 = pos;
                yield return Over(0.6f, rush.Hurl);
                air = 0f;
                flip = 0f;
                // The throw lands 6*S ahead along the fixed heading, projected onto the ground.
                Vector3 g = OnGround(pos + dir * (6f * S));
                Keep(t, g + Vector3.up * (1f * S), 180f);
                SlamFx(g, dir);
                Thud(g, 3f);
                Fx.Ring(g + Vector3.up * 0.4f, Fx.Rot(Vector3.up, Vector3.forward), 1f * S, 16f * S, 0.4f, Pal.A(MePal.Rage, 0.6f), true);
                ScreenFx.Hitstop(0.12f, 0.05f);
                Share(t, 0.16f);
                Smash(g, 10f * S, 300f, Vector3.up * 12f, true, t);
                Drop(t, dir * 16f + Vector3.up * 8f, true);
                yield return Over(0.5f, rush.RecoverArm);
                headBusy = false;
                yield break;
            }

            Floor(t, dir, 10f);
            // PickArm's choice is used when it is non-negative. Otherwise arm 1 swipes.
            yield return Swipe(t, PickArm(t) >= 0 ? PickArm(t) : 1, true);
            Share(t, 0.08f);
            headBusy = false;
        }

        private System.Collections.IEnumerator RageStart()
        {
            BladesIn();

            Say("What's going on?!", 2);
            Sfx.MechSound(MechCue.Rage, chest);
            // The awakening: it shudders as the ghost's eyes light.
            var wake = new AwakeningMove { self = this };
            yield return Over(1.1f, (t, d) =>
            {
                wake.Shudder(t, d);
                // w eases from 0 to 1 over the first 40% of the 1.1s phase (about 0.44s), then
                // holds. appFlash never drops below 0.5.
                float w = t < 0.4f ? Mathf.SmoothStep(0f, 1f, t / 0.4f) : 1f;
                appFlash = Mathf.Max(w, 0.5f);
                appEyeOpen = w;
            });

            // The eyes are told to close for 0.32s and then forced fully open together with the
            // flash.
            appEyeWant = 0f;
            yield return Wait(0.32f);
            appEyeWant = 1f;
            appEyeOpen = 1f;
            appFlash = 1f;
            for (int k = 0; k < 2; k++) if (appEye[k] != null) Fx.Star(appEye[k].position, 4f * S, MePal.RageHot, 0.25f);
            Fx3D.Flash(visor, MePal.Rage, 40f * S, 6f, 0.25f);
            Fx.Star(visor, 3f * S, MePal.RageHot, 0.25f);
            ScreenFx.Hitstop(0.22f, 0.04f);
            ScreenFx.Shake(1.2f, 0.4f);
            // Backdating by 1.3s makes any time-since-rage reading start at 1.3s already elapsed.
            rageStartAt = Time.time - 1.3f;
            yield return Wait(0.4f);

            yield return Over(0.45f, (t, d) =>
            {
                // appWant fades from 1 to 0 smoothly. The jaw opens to 0.55 at mid-phase and
                // closes by the end.
                float w = 1f - Mathf.SmoothStep(0f, 1f, t);
                appWant = w;
                appJawWant = Mathf.Sin(Mathf.PI * t) * 0.55f;
            });
            RegularRoar(mouthPos);
            RoarBlast(34f * S);
            // Then the roar to the sky.
            yield return Over(1.4f, wake.RoarUp);
            appWant = 0;
            appJawWant = 0;
            appRoar = 0;
            // Lean returns from -22 to 0 while crouch and mouth go from 1 to 0 over 0.4s, before
            // the rage state begins.
            yield return Over(0.4f, (t, d) => { lean = -22f * (1f - t); crouch = 1f - t; mouthOpen = 1f - t; });
            headBusy = false;
            BeginRageState();
        }
    }
}
