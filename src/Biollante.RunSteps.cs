/*
 * Per-frame step routines for the giant's scripted moves. Each nested Run object holds one move's
 * state and exposes methods taking (q, h). q is read as progress through the current phase, with
 * formulas tuned for 0 to 1, and h as the frame's elapsed seconds, used for timers and for
 * per-frame chances such as Random.value < h * 14. Most steps write pose targets on the shared
 * owner (headAim, headLift, headReach, jawWant, coreWant, tilts, tendril and vine wants) instead
 * of returning values. Damage is metered in small fractions through ForceShare and AcidShare,
 * usually behind countdowns or once-only flags.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Biollante : MonoBehaviour, IKaiju, IClashRole
    {
        private sealed partial class CarouselRun
        {
            /// <summary>
            /// Eases every unsevered vine from where it set out (from[i]) toward its wrap slot on
            /// the target, so from must hold at least crew.Count entries. Each slot is offset by i
            /// * 1.5 and the aim is the direction from the vine head to the slot. Does nothing
            /// while Alive(t) fails.
            /// </summary>
            internal void Reach(float q, float h)
            {
                if (!Alive(t)) return;
                float k = Fx.SS(0f, 1f, q);
                for (int i = 0; i < bio.crew.Count; i++)
                {
                    var v = bio.crew[i];
                    if (v.severed) continue;
                    Vector3 wrap = bio.WrapPoint(t, i, bio.crew.Count, i * 1.5f);
                    bio.VineTo(v, Vector3.Lerp(from[i], wrap, k), wrap - v.headAt, 1f, 3.5f);
                    // Clears any bend so the vine runs straight to the blended point.
                    v.bend = Vector3.zero;
                }
                bio.headBusy = true;
                bio.headAim = Aim(t);
                bio.headLift = 0.2f;
                bio.headReach = 0.3f;
                bio.jawWant = 0.8f;
            }

            internal void Squeeze(float q, float h)
            {
                // Restrain gates the whole squeeze; when it fails, no wrap, hold or pose is
                // written this frame.
                if (!bio.Restrain(t)) return;
                bio.CrewWrap(t, 1f, Fx.SS(0f, 1f, q), h);
                // Only a held target is pinned at the anchor; the third Hold argument swings
                // between -20 and 20 about 1.75 times a second.
                if (held) KaijuOps.Hold(t, anchor, 20f * Mathf.Sin(Time.time * 11f), 0f);
                bio.headBusy = true;
                bio.headAim = anchor;
                bio.jawWant = 0.6f;
                bio.coreWant = 1.1f;
                // Chance scales with h, so sparks come at roughly 14 per second whatever the frame
                // rate; at h = 1/60 the chance is about 0.23 per frame. The random index assumes
                // crew is not empty.
                if (UnityEngine.Random.value < h * 14f)
                {
                    var v = bio.crew[UnityEngine.Random.Range(0, bio.crew.Count)];
                    if (!v.severed) Fx3D.Sparks(v.headAt, Vector3.up, 2, 6f, BiPal.Tooth, BiPal.Crimson, 0.05f);
                }
            }

            internal void Struggle(float q, float h)
            {
                if (!bio.Restrain(t)) return;
                float now = Time.time;
                // Tug-of-war value: a fading three-cycle sine plus a drift of ±0.9 q² toward the
                // outcome. At q = 0.5, sin(1.5π) = -1 times 0.85 gives -0.85, then win adds 0.225
                // for -0.625 and loss subtracts it for -1.075. At q = 1 the sine is zero and pull
                // is about +0.9 or -0.9.
                float pull = Mathf.Sin(q * Mathf.PI * 3f) * (1f - 0.3f * q) + (win ? 1f : -1f) * 0.9f * q * q;
                // Positive pull moves the contest point back along -line, toward her side;
                // negative pull moves it the other way.
                Vector3 at = anchor - line * (pull * 3f * bio.S);
                // Grip tightness beats between 0.75 and 1.0.
                bio.CrewWrap(t, 1f, 0.75f + 0.25f * Mathf.Abs(Mathf.Sin(now * 9f)), h);
                // A held target is pinned at the moving contest point; otherwise it is shifted
                // against the line at a rate scaled by h.
                if (held)
                    KaijuOps.Hold(t, at, 26f * Mathf.Sin(now * 8f) + 8f * Mathf.Sin(now * 21f), 10f * pull);
                else
                    KaijuOps.Shift(t, -line * (pull * 2f * bio.S * h));
                // While losing, she herself is dragged along the line. Only x and z change, so her
                // height is kept.
                if (pull < 0f)
                {
                    Vector3 dragged = bio.pos + line * (-pull * 2.5f * bio.S * h);
                    bio.pos = new Vector3(dragged.x, bio.pos.y, dragged.z);
                }
                bio.headBusy = true;
                bio.headAim = at + Vector3.up * (2f * bio.S);
                bio.headReach = 0.3f + 0.2f * pull;
                bio.headLift = 0.2f;
                bio.jawWant = 0.6f + 0.4f * Mathf.Abs(Mathf.Sin(now * 13f));
                bio.coreWant = 1.2f;
                bio.tiltX = Mathf.Lerp(bio.tiltX, -9f * pull, Damp(6f, h));
                bio.contract = 0.5f + 0.3f * Mathf.Abs(pull);
                bio.Jolt(line * Mathf.Sin(now * 7f), 0.03f);
                // Countdown in seconds. Each time it runs out it resets to 0.35, so at most one
                // crack burst happens per frame even on a long frame.
                crack -= h;
                if (crack <= 0f)
                {
                    crack = 0.35f;
                    // Cracks land at the contest point while she is winning. While losing they
                    // land at her ground position pushed out along the line by BiGirth * S.
                    Vector3 g = bio.OnGround(pull > 0f ? at : bio.GroundPos + line * (BiGirth * bio.S));
                    Fx.GroundCrack(g, Vector3.up, 3f * bio.S, false, false, false);
                    Fx3D.DustPuff(g + Vector3.up * 0.3f, 2f * bio.S * Titans.Smoke);
                    ScreenFx.Shake(0.5f, 0.12f);
                    // Roots tear only on frames where she is losing.
                    if (pull < 0f) bio.TearRoots(1);
                    var v = bio.crew[UnityEngine.Random.Range(0, bio.crew.Count)];
                    if (!v.severed)
                    {
                        v.flash = 0.8f;
                        bio.SapBurst(v.p[6], Vector3.up, 2);
                        Fx3D.Sparks(v.headAt, Vector3.up, 3, 7f, BiPal.Tooth, BiPal.Crimson, 0.05f);
                    }
                }
                // About 1.2 cries and 0.9 roars per second on average, independent of frame rate.
                if (UnityEngine.Random.value < h * 1.2f) KaijuOps.Cry(t, at, 0.7f);
                if (UnityEngine.Random.value < h * 0.9f) bio.calls.Play(KaijuCue.BioRoar, bio.C, 1.2f, 0.6f);
            }

            internal void Lift(float q, float h)
            {
                // Keeps the wrap fully closed while the target is lifted.
                bio.CrewWrap(t, 1f, 1f, h);
                // A held target rises up to 1.5 * S above the anchor by q = 1, with the third Hold
                // argument shaking at ±45.
                if (held) KaijuOps.Hold(t, anchor + Vector3.up * (1.5f * bio.S * q), 45f * Mathf.Sin(q * 18f), 0f);
                bio.Jolt(-line, 0.05f);
            }

            internal void Roar(float q, float h)
            {
                // Because the input is clamped, the pose peaks at q ≈ 0.45, returns to zero at q ≈
                // 0.91 and stays at zero for the rest of the phase.
                bio.RoarPose(Mathf.Sin(Mathf.Clamp01(q * 1.1f) * Mathf.PI), true);
                // Tilt target peaks at 12 halfway through the phase, and Damp smooths the
                // approach.
                bio.tiltX = Mathf.Lerp(bio.tiltX, 12f * Mathf.Sin(q * Mathf.PI), Damp(5f, h));
            }

            /// <summary>
            /// Point on a horizontal circle of the given radius around her position at groundY,
            /// raised by height. The angle is in degrees about the vertical axis, starting at +Z:
            /// ang = 90 gives pos + (radius, 0, 0). Its signature matches the ring field.
            /// </summary>
            internal Vector3 RingPoint(float ang, float height)
            {
                return new Vector3(bio.pos.x, bio.groundY, bio.pos.z)
                    + Quaternion.Euler(0f, ang, 0f) * Vector3.forward * radius
                    + Vector3.up * height;
            }

            /// <summary>
            /// Clamps every unsevered vine around p. Slots are 90 degrees apart at radius girth *
            /// 0.7 and turn at 200 degrees per second, so a fifth vine would share the first one's
            /// slot. Its signature matches the vinesOn field.
            /// </summary>
            internal void WrapVines(Vector3 p, float stiff)
            {
                for (int i = 0; i < bio.crew.Count; i++)
                {
                    var v = bio.crew[i];
                    if (v.severed) continue;
                    v.bend = Vector3.zero;
                    bio.VineTo(v, p + Quaternion.Euler(0f, i * 90f + Time.time * 200f, 0f) * Vector3.forward * (girth * 0.7f), p - v.headAt, 0.1f, stiff);
                }
            }

            internal void Raise(float q, float h)
            {
                float k = Fx.SS(0f, 1f, q);
                // The carry point moves only 60% of the way from start toward the ring point at
                // ang0 and climbs by girth + 20 * S * k above that path.
                Vector3 at = Vector3.Lerp(start, ring(ang0, 0f), k * 0.6f) + Vector3.up * (girth + 20f * bio.S * k);
                // The last Hold argument ramps toward -30 as the target is raised.
                KaijuOps.Hold(t, at, 14f * Mathf.Sin(q * 12f), -30f * k);
                vinesOn(at, 3f);
                bio.headBusy = true;
                bio.headAim = at;
                bio.headLift = 0.7f * k;
                bio.headReach = 0f;
                bio.jawWant = 0.7f;
                bio.tiltX = Mathf.Lerp(bio.tiltX, 10f * k, Damp(5f, h));
            }

            internal void Slam(float q, float h)
            {
                // Drops from top to the ring point at ang0, girth * 0.6 up. The q² term makes the
                // fall accelerate into impact, and the last Hold argument swings from -30 to 40.
                Vector3 at = Vector3.Lerp(top, ring(ang0, girth * 0.6f), q * q);
                KaijuOps.Hold(t, at, 0f, Mathf.Lerp(-30f, 40f, q));
                vinesOn(at, 4f);
                bio.headAim = at;
                bio.headLift = Mathf.Lerp(0.7f, -0.2f, q);
                bio.jawWant = 1f;
                bio.tiltX = Mathf.Lerp(bio.tiltX, -12f, Damp(12f, h));
            }

            internal void Spin(float q, float h)
            {
                // Three full turns (1080 degrees) with an ease-in-out curve 3q² - 2q³. At q = 0.5
                // the curve is 0.5, so 540 degrees have been turned.
                float turned = 1080f * (q * q * (3f - 2f * q));
                float ang = ang0 + turned;
                // Her yaw chases the swing angle but turns at most 500 degrees per second, so she
                // can trail it at the fastest part.
                bio.yaw = Mathf.MoveTowardsAngle(bio.yaw, ang, 500f * h);
                Vector3 at = ring(ang, 0f);
                // The target is dragged along the ring with its height reset each frame to half
                // its girth above the ground there.
                at.y = bio.GroundAt(at) + girth * 0.5f;
                KaijuOps.Hold(t, at, turned, 35f);
                vinesOn(at, 4f);
                bio.headBusy = true;
                bio.headAim = at + Vector3.up * (2f * bio.S);
                bio.headLift = 0.1f;
                bio.headReach = 0.2f;
                bio.jawWant = 0.9f;
                bio.coreWant = 1.3f;
                bio.tiltX = Mathf.Lerp(bio.tiltX, -6f, Damp(4f, h));
                bio.tiltZ = Mathf.Lerp(bio.tiltZ, -8f, Damp(4f, h));
                // Tangent to the ring at the current angle, used as the push direction for furrows
                // and hits.
                Vector3 side = Quaternion.Euler(0f, ang + 90f, 0f) * Vector3.forward;
                hitT += h;
                // Impact effects fire at most once per 0.08 seconds of spinning.
                if (hitT < 0.08f) return;
                hitT = 0f;
                Vector3 g = bio.OnGround(at);
                VfxKit.Furrow(g, Vector3.up, side, 8f * bio.S, 2.4f * bio.S);
                Fx3D.DustPuff(g, 2.4f * bio.S * Titans.Smoke);
                Fx3D.Pebbles(g, Vector3.up + side, 6, 14f, 0.9f * bio.S);
                KaijuWorld.Hit(g, 1.6f * girth, 26f, side, Harm.Blunt, Blow.Swipe);
                bio.HitSmall(g, girth + 3f * bio.S, 300f, side * 16f + Vector3.up * 10f, 12);
                ScreenFx.Shake(0.6f, 0.12f);
                // Total damage over the spin is capped at 0.05 in steps of 0.0015. That is 33 full
                // steps reaching 0.0495, then one step of about 0.0005, roughly 34 hits or about
                // 2.7 seconds of impacts.
                if (dealt < 0.05f)
                {
                    float share = Mathf.Min(0.05f - dealt, 0.0015f);
                    dealt += share;
                    bio.ForceShare(t, share);
                }
            }

            internal void Toss(float q, float h)
            {
                // FlingStep moves the flung target f; the jaw eases from open to shut as q goes 0
                // to 1.
                bio.FlingStep(f, h);
                bio.headBusy = true;
                bio.headAim = f.to;
                bio.jawWant = 1f - q;
                bio.coreWant = 0.6f;
                bio.tiltZ = Mathf.Lerp(bio.tiltZ, 0f, Damp(4f, h));
            }

            internal void Bellow(float q, float h)
            {
                // Unlike Roar, the pose peaks at mid-phase and the second argument is false.
                bio.RoarPose(Mathf.Sin(q * Mathf.PI), false);
            }
        }

        /// <summary>
        /// State for sinking underground and resurfacing: the owner, the prey, the dig centre g0
        /// and the units caught in the upheaval.
        /// </summary>
        private sealed class BurrowRun
        {
            public Biollante bio;
            public UnitRef t;
            public Vector3 g0;
            public List<Flung> flung;
            public Action<float, float> dig;
            public Action<float, float> rise;

            internal void Dig(float q, float h)
            {
                // Velocity is zeroed each frame so she stays put while sinking.
                bio.vel = Vector3.zero;
                if (Alive(t)) bio.TurnTo(Foot(t), 90f, h);
                bio.headBusy = true;
                // When the prey is gone the head looks at a point 20 * S ahead of her.
                bio.headAim = Alive(t) ? Aim(t) : bio.C + bio.fwd * (20f * bio.S);
                bio.headLift = 0.6f * (1f - q);
                bio.jawWant = 0.6f;
                // Sink depth is driven by q with 0.1 as the lower edge of the blend.
                bio.under = Fx.SS(0.1f, 1f, q);
                // Only the first tendrilsLeft tendrils are driven. Each reaches a ground point
                // 8.591 * S out at its angle relative to her yaw, pushed 3 * S below the ground.
                for (int i = 0; i < bio.tendrilsLeft; i++)
                {
                    var td = bio.tendrils[i];
                    td.w = 1f;
                    td.want = bio.OnGround(bio.pos + Quaternion.Euler(0f, bio.yaw + td.ang, 0f) * Vector3.forward * (8.591f * bio.S)) - Vector3.up * (3f * bio.S);
                }
                // About 18 dust-and-pebble bursts per second at random ground points within 8.591
                // * S of g0.
                if (UnityEngine.Random.value < h * 18f)
                {
                    Vector3 p = bio.OnGround(g0 + UnityEngine.Random.insideUnitSphere * (8.591f * bio.S));
                    Fx3D.DustPuff(p, 1.6f * bio.S * Titans.Smoke);
                    Fx3D.Pebbles(p, Vector3.up, 4, 8f, 0.8f * bio.S);
                }
            }

            internal void Rise(float q, float h)
            {
                bio.headReach = Mathf.Lerp(0.9f, 0f, Fx.SS(0f, 0.5f, q));
                // The jaw stays shut until q reaches 0.12, then jumps to about 0.26 and closes
                // linearly to 0 by q = 1.
                bio.jawWant = q < 0.12f ? 0f : 0.3f * (1f - q);
                bio.headLift = Mathf.Lerp(-0.3f, 0f, q);
                bio.coreWant = Mathf.Lerp(1.1f, 0.4f, q);
                bio.vel = Vector3.zero;
                // Every unit in flung is stepped each frame while she rises.
                for (int i = 0; i < flung.Count; i++)
                    bio.FlingStep(flung[i], h);
            }
        }

        private sealed class ChaseRun
        {
            public UnitRef t;
            public Biollante bio;
            public float speed;
            public bool prey;
            public Action<float, float> step;

            internal void Chase(float q, float h)
            {
                if (!Alive(t)) return;
                // MoveTo heads for the target's foot at speed; the final true is passed through
                // unchanged.
                bio.MoveTo(Foot(t), speed, h, true);
                // Only prey chases track the head and open the jaw, from 0.3 at the start to 0.9
                // at the end.
                if (prey)
                {
                    bio.headBusy = true;
                    bio.headAim = Aim(t);
                    bio.headLift = -0.3f;
                    bio.jawWant = 0.3f + 0.6f * q;
                }
            }
        }

        private sealed class BiteRun
        {
            public UnitRef t;
            public Vector3 at;
            public Biollante bio;
            public bool hissed;
            public Action<float, float> windUp;
            public Action<float, float> lunge;
            public Action<float, float> recover;

            internal void WindUp(float q, float h)
            {
                // Giants are aimed at Aim(t) and others at their Center. Once the target is gone,
                // at keeps the last value, so the lunge still has a point.
                if (Alive(t)) at = t.Giant ? Aim(t) : t.Center;
                bio.TurnTo(at, 60f, h);
                bio.headBusy = true;
                bio.headAim = at;
                bio.headLift = -0.3f * q;
                bio.headReach = -0.55f * Fx.SS(0f, 1f, q);
                bio.jawWant = q * q;
                bio.coreWant = 0.4f + 0.4f * q;
                bio.vel = Vector3.MoveTowards(bio.vel, Vector3.zero, 10f * bio.S * h);
                // The hiss happens once per bite, past the halfway mark, and only while the head
                // exists.
                if (!hissed && q > 0.5f && !bio.headGone)
                {
                    hissed = true;
                    Fx3D.Puff(bio.Mouth, bio.HeadDir * 3f, 0.6f * bio.S, 2f * bio.S, 0.7f, BiPal.Vapor, BiPal.VaporEnd, false);
                }
            }

            internal void Lunge(float q, float h)
            {
                // Reach starts from -0.55, the same factor WindUp pulls the head back by. The q²
                // term makes the lunge accelerate out to 1.15.
                bio.headReach = Mathf.Lerp(-0.55f, 1.15f, q * q);
                bio.headLift = Mathf.Lerp(-0.3f, -0.15f, q);
                bio.headAim = at;
                bio.jawWant = 1f;
            }

            internal void Recover(float q, float h)
            {
                // Blends from the current value each frame with t = q, so the return speeds up and
                // reaches exactly 0 at q = 1.
                bio.headReach = Mathf.Lerp(bio.headReach, 0f, q);
                bio.headLift = Mathf.Lerp(bio.headLift, 0f, q);
            }
        }

        private sealed class GnawRun
        {
            /// <summary>
            /// machine narrows the sway from 3 * S to 0.6 * S and switches the bite effects to
            /// sparks.
            /// </summary>
            public bool machine;
            public float tick;
            public int ticks;
            public BiteRun bite;
            public Action<float, float> step;

            internal void Gnaw(float q, float h)
            {
                // Uses the BiteRun's target and owner, so bite must be set before stepping.
                if (!Alive(bite.t)) return;
                var bio = bite.bio;
                float sway = Mathf.Sin(q * 22f);
                bio.headAim = Aim(bite.t) + bio.right * (sway * (machine ? 0.6f : 3f) * bio.S);
                bio.headReach = 0.9f;
                bio.jawWant = 0.05f;
                tick += h;
                // Damage comes in at most 3 ticks, each after more than 0.24 seconds, so a gnaw
                // deals at most 0.018.
                if (tick > 0.24f && ticks < 3)
                {
                    tick = 0f;
                    ticks++;
                    bio.ForceShare(bite.t, 0.006f);
                    if (machine)
                    {
                        Fx.SteelHit(bio.Mouth, bio.right * sway);
                        Fx3D.Sparks(bio.Mouth, Vector3.up, 6, 9f, Color.white, new Color(1f, 0.7f, 0.2f), 0.04f);
                    }
                    else
                        bio.SapBurst(bio.Mouth, Vector3.up, 2);
                    // Each tick also jerks the target sideways in step with the head's sway.
                    KaijuOps.Shift(bite.t, bio.right * (sway * 0.6f * bio.S));
                }
            }
        }

        private sealed class HeadSlamRun
        {
            public UnitRef t;
            public Vector3 at;
            public Biollante bio;
            public Vector3 hit;
            public Action<float, float> rear;
            public Action<float, float> strike;
            public Action<float, float> recover;

            internal void Rear(float q, float h)
            {
                // Tracks the target's foot while alive; the head rears toward a point 6 * S ahead
                // of and 9 * S above the neck.
                if (Alive(t)) at = Foot(t);
                bio.TurnTo(at, 50f, h);
                bio.headBusy = true;
                bio.headAim = bio.neckPos + bio.fwd * (6f * bio.S) + Vector3.up * (9f * bio.S);
                bio.headLift = q;
                bio.headReach = -0.2f * q;
                bio.jawWant = 0.3f * q;
                bio.vel = Vector3.MoveTowards(bio.vel, Vector3.zero, 10f * bio.S * h);
            }

            internal void Strike(float q, float h)
            {
                bio.headAim = hit;
                // The head drops from fully raised to fully lowered, with q² making the fall
                // accelerate while reach extends linearly.
                bio.headLift = Mathf.Lerp(1f, -1f, q * q);
                bio.headReach = q;
                bio.jawWant = 0.1f;
            }

            internal void Recover(float q, float h)
            {
                // Lift returns from -1, where Strike ends, and reach from 1.
                bio.headLift = Mathf.Lerp(-1f, 0f, q * q);
                bio.headReach = Mathf.Lerp(1f, 0f, q);
            }
        }

        private sealed class LashRun
        {
            public UnitRef t;
            public Biollante bio;
            /// <summary>
            /// n is how many tendrils take part; done needs at least n entries, one hit flag per
            /// tendril.
            /// </summary>
            public int n;
            public float reach;
            public bool[] done;
            public Action<float, float> coil;
            public Action<float, float> lash;

            internal void Coil(float q, float h)
            {
                // During the coil the first n tendrils are set to weight 0 and pointed at the
                // target.
                if (Alive(t)) bio.TurnTo(Foot(t), 40f, h);
                for (int i = 0; i < n; i++)
                {
                    bio.tendrils[i].w = 0f;
                    bio.tendrils[i].want = Aim(t);
                }
            }

            internal void Lash(float q, float h)
            {
                if (!Alive(t)) return;
                // A front sweeps outward so tendril i joins only once front reaches 0.09 * i. With
                // n = 4, front tops out at 0.61 and tendril 3 joins at q ≈ 0.44.
                float front = q * (0.25f + 0.09f * n);
                for (int i = 0; i < n; i++)
                {
                    if (front < i * 0.09f) continue;
                    var td = bio.tendrils[i];
                    // Giants are struck at four wrap slots; smaller units at their Center jittered
                    // by up to 0.5.
                    Vector3 at = t.Giant ? bio.WrapPoint(t, i, 4, 0f) : t.Center + UnityEngine.Random.insideUnitSphere * 0.5f;
                    Vector3 root = bio.trunkPos + Vector3.up * (1.5f * bio.S);
                    // Targets farther than reach from the root are pulled back onto that distance
                    // along the same direction.
                    if ((at - root).magnitude > reach) at = root + (at - root).normalized * reach;
                    td.want = at;
                    td.w = 1f;
                    // Each tendril resolves its hit once, only after its actual weight wNow has
                    // reached 0.9.
                    if (done[i] || td.wNow < 0.9f) continue;
                    done[i] = true;
                    Vector3 dir = (at - root).normalized;
                    // Damage and hit effects need the struck point within 1.6 girths plus 2 * S of
                    // the giant's aim point; small units near the tip are hit either way.
                    if (t.Giant && (Aim(t) - at).magnitude < KaijuOps.Girth(t) * 1.6f + 2f * bio.S)
                    {
                        bio.ForceShare(t, 0.012f);
                        if (KaijuAid.Machine(t))
                        {
                            Fx.SteelHit(at, dir);
                            Fx3D.Sparks(at, -dir, 6, 9f, Color.white, new Color(1f, 0.7f, 0.2f), 0.04f);
                        }
                        else
                            VfxKit.Strike(at, dir, 0.8f * bio.S, BiPal.Tooth);
                        if (Corrosion.HasWings(t)) KaijuAid.Hinder(t, 0.35f);
                    }
                    bio.HitSmall(at, 2.2f * bio.S, 260f, dir * 8f + Vector3.up * 4f, 6);
                }
            }
        }

        private sealed class SprayRun
        {
            public UnitRef t;
            public Vector3 at;
            public Biollante bio;
            public bool sweep;
            public float sweepDir;
            public float have;
            public float tick;
            public float total;
            public float dur;
            public List<UnitRef> wet;
            public Action<float, float> charge;
            public Action<float, float> spray;
            public Action<float, float> close;

            internal void Charge(float q, float h)
            {
                if (Alive(t)) at = Aim(t);
                bio.TurnTo(at, 45f, h);
                bio.headBusy = true;
                // The head starts 6 * S above the aim point and lowers onto it as the charge
                // completes.
                bio.headAim = at + Vector3.up * (6f * bio.S * (1f - q));
                bio.headLift = 0.6f * Mathf.Sin(q * Mathf.PI * 0.5f);
                bio.jawWant = q * q;
                bio.coreWant = 0.5f + 0.9f * q;
                bio.vel = Vector3.MoveTowards(bio.vel, Vector3.zero, 10f * bio.S * h);
                // About 20 glows per second drift from core to head as q rises, and about 10 acid
                // drips per second fall from the mouth.
                if (UnityEngine.Random.value < h * 20f)
                    Glyphs.Glow(Vector3.Lerp(bio.CorePos, bio.headPos, q) + UnityEngine.Random.insideUnitSphere * bio.S, 0.8f * bio.S, 2.4f * bio.S, Pal.A(BiPal.Amber, 0.4f), 0.2f, true);
                if (UnityEngine.Random.value < h * 10f) bio.AcidDrip(bio.Mouth, 1.4f);
            }

            internal void Spray(float q, float h)
            {
                // Aim follows the target with Damp smoothing rather than snapping to it.
                if (Alive(t)) at = Vector3.Lerp(at, Aim(t), Damp(5f, h));
                Vector3 aim = at;
                // A sweep rotates the aim offset about her vertical axis by up to 32 degrees, one
                // full cycle per phase. At q = 0.25 the offset is sweepDir * 32.
                if (sweep)
                    aim = bio.pos + Quaternion.Euler(0f, sweepDir * Mathf.Sin(q * Mathf.PI * 2f) * 32f, 0f) * (at - bio.pos);
                else if (Alive(t) && t.Giant)
                    aim += Vector3.up * (Mathf.Sin(q * 9f) * 1.5f * KaijuOps.ScaleOf(t));
                bio.TurnTo(at, 30f, h);
                bio.headBusy = true;
                bio.headAim = aim;
                bio.headLift = 0.2f;
                bio.headReach = 0.15f + 0.05f * Mathf.Sin(q * 40f);
                bio.jawWant = 1f;
                bio.coreWant = 1.2f;
                // Acid held in the head drains linearly from have to zero over the phase.
                bio.headAcid = Mathf.Max(0f, have * (1f - q));
                Vector3 mouth = bio.Mouth;
                Vector3 dir = (aim - mouth).normalized;
                // The stream overshoots the aim by 2 * S but never exceeds 70 * S.
                float len = Mathf.Min((aim - mouth).magnitude + 2f * bio.S, 70f * bio.S);
                Vector3 end = mouth + dir * len;
                float ground = bio.GroundAt(end);
                // The end is raised to the ground there so the stream never goes below it.
                if (end.y < ground) end.y = ground;
                bio.AcidStream(mouth, end, 1.2f * bio.S, h);
                bio.Jolt(-bio.fwd, 0.02f);
                tick += h;
                // Damage is resolved in ticks of at least 0.2 seconds.
                if (tick < 0.2f) return;
                // share spreads total over dur in proportion to elapsed time: total 0.1 over dur 2
                // gives 0.01 for a 0.2 second tick, and a longer tick pays proportionally more.
                float share = total * tick / dur;
                tick = 0f;
                // wet is reused each tick, so it only holds giants touched by this tick.
                wet.Clear();
                for (int i = 0; i < bio.foes.Count; i++)
                {
                    var u = bio.foes[i];
                    if (!Alive(u)) continue;
                    Vector3 p = u.Giant ? Aim(u) : u.Center;
                    // Finds the closest point on the mouth-to-end segment; a unit is hit when it
                    // lies within r of that point.
                    float along = Mathf.Clamp(Vector3.Dot(p - mouth, dir), 0f, len);
                    float r = u.Giant ? KaijuOps.Girth(u) + 1.5f * bio.S : 2.5f * bio.S;
                    if ((p - (mouth + dir * along)).magnitude > r) continue;
                    // Giants are collected for a share of acid; smaller units take direct damage.
                    if (u.Giant) wet.Add(u);
                    else bio.Hurt(u, bio.Dmg(110f), dir * 5f);
                }
                for (int i = 0; i < wet.Count; i++)
                {
                    var u = wet[i];
                    // Each giant's acid zone is picked from its closest point on the stream.
                    Vector3 on = mouth + dir * Mathf.Clamp(Vector3.Dot(Aim(u) - mouth, dir), 0f, len);
                    bio.AcidShare(u, share, ZoneNear(u, on), 7f);
                    if (UnityEngine.Random.value < 0.5f) Corrosion.Add(u, 0, 3f);
                }
                // A puddle is left on about a quarter of ticks, and only when the end is within
                // 0.5 of the ground.
                if (end.y <= ground + 0.5f && UnityEngine.Random.value < 0.25f)
                    bio.Puddle(end, 3.5f * bio.S, 5f);
            }

            internal void Close(float q, float h)
            {
                bio.jawWant = 1f - q;
                bio.headLift = 0.2f * (1f - q);
                bio.headReach = 0f;
                // The core eases from 1.2 down to 0.4 as the jaw closes.
                bio.coreWant = 1.2f - 0.8f * q;
                if (UnityEngine.Random.value < h * 12f) bio.AcidDrip(bio.Mouth, 1.2f);
            }
        }

        private sealed class GrabRun
        {
            public UnitRef t;
            public Biollante bio;
            public Action<float, float> reach;
            public Action<float, float> pull;

            internal void Reach(float q, float h)
            {
                if (!Alive(t)) return;
                bio.TurnTo(Foot(t), 45f, h);
                bio.vel = Vector3.MoveTowards(bio.vel, Vector3.zero, 10f * bio.S * h);
                // The wrap grows as q rises, but the second blend value stays 0 until Pull takes
                // over.
                bio.CrewWrap(t, Fx.SS(0f, 1f, q), 0f, h);
                bio.headBusy = true;
                bio.headAim = Aim(t);
                bio.headLift = -0.15f * q;
                bio.jawWant = 0.3f * q;
            }

            internal void Pull(float q, float h)
            {
                if (!bio.Restrain(t)) return;
                bio.CrewWrap(t, 1f, q, h);
                // The target is dragged toward her along the flattened line only while the gap
                // exceeds 4 * S.
                if (bio.Gap(t) > 4f * bio.S)
                    KaijuOps.Shift(t, Flat(bio.pos - Foot(t)) * (3f * bio.S * h));
                bio.coreWant = 0.5f + 0.5f * q;
            }
        }

        private sealed class HoldRun
        {
            public Biollante bio;
            public UnitRef t;
            public Action<float, float> step;

            internal void Hold(float q, float h)
            {
                // Keeps the wrap fully closed only while Restrain succeeds.
                if (bio.Restrain(t)) bio.CrewWrap(t, 1f, 1f, h);
            }
        }

        private sealed class CrushRun
        {
            public Biollante bio;
            public UnitRef t;
            /// <summary>
            /// slam switches from a low biting approach to raising the head 6 * S above the target
            /// and bringing it down.
            /// </summary>
            public bool slam;
            public Action<float, float> windUp;
            public Action<float, float> strike;

            internal void WindUp(float q, float h)
            {
                if (!bio.Restrain(t)) return;
                bio.CrewWrap(t, 1f, 1f, h);
                bio.TurnTo(Foot(t), 50f, h);
                bio.headBusy = true;
                bio.headAim = Aim(t) + (slam ? Vector3.up * (6f * bio.S) : Vector3.zero);
                bio.headLift = slam ? q : -0.2f * q;
                bio.headReach = -0.3f * q;
                bio.jawWant = slam ? 0.2f : q;
            }

            internal void Strike(float q, float h)
            {
                // Unlike WindUp, the Restrain result is ignored, so the wrap and strike go ahead
                // even if it fails.
                bio.Restrain(t);
                bio.CrewWrap(t, 1f, 1f, h);
                bio.headAim = Aim(t);
                bio.headReach = Mathf.Lerp(-0.3f, 1f, q * q);
                if (slam) bio.headLift = Mathf.Lerp(1f, -0.4f, q);
            }
        }

        private sealed class SoakRun
        {
            public Biollante bio;
            public UnitRef t;
            public bool head;
            /// <summary>
            /// seconds divides the acid drain rates, so it must not be zero.
            /// </summary>
            public float seconds;
            public bool paid;
            public float share;
            public int zoneA;
            public float ptsA;
            public int zoneB;
            public float ptsB;
            public Action<float, float> step;

            internal void Soak(float q, float h)
            {
                if (!bio.Restrain(t)) return;
                bio.CrewWrap(t, 1f, 1f, h);
                Vector3 aim = Aim(t);
                if (head && !bio.headGone)
                {
                    bio.headBusy = true;
                    bio.headAim = aim + Vector3.up * (Mathf.Sin(q * 8f) * KaijuOps.ScaleOf(t));
                    bio.headLift = 0.2f;
                    bio.headReach = 0.1f;
                    bio.jawWant = 1f;
                    bio.coreWant = 1.2f;
                    // Over a full seconds-long soak the head's acid drops by 0.6 and each whole
                    // vine's by 0.7, floored at 0.
                    bio.headAcid = Mathf.Max(0f, bio.headAcid - h / seconds * 0.6f);
                    bio.AcidStream(bio.Mouth, aim, 1.1f * bio.S, h);
                }
                for (int i = 0; i < bio.crew.Count; i++)
                {
                    var v = bio.crew[i];
                    // Only whole vines spray and drain.
                    if (!v.Whole) continue;
                    v.jawWant = 0.8f;
                    v.acid = Mathf.Max(0f, v.acid - h / seconds * 0.7f);
                    if (UnityEngine.Random.value < h * 10f) bio.AcidSplash(v.MouthAt, 1f * bio.S);
                }
                // The acid share and corrosion are applied exactly once, on the first frame at or
                // past q = 0.5.
                if (paid || q < 0.5f) return;
                paid = true;
                bio.AcidShare(t, share, zoneA, ptsA);
                Corrosion.Add(t, zoneB, ptsB);
            }
        }

        private sealed partial class BeamIntoRun
        {
            public UnitRef t;
            public Func<Vector3> face;
            public Func<Vector3> onto;
            public BeamStyle style;
            public float width;
            public int key;
            public Biollante bio;
            public Action<float, float> pour;

            // One frame of the foe's beam pouring into her: drawn from its face onto the point
            // onto gives, jolting her and bursting sap where it lands.
            internal void Pour(float q, float h)
            {
                if (!Alive(t)) return;
                // Without face, the beam starts 3 times the foe's scale above its aim point; onto
                // is called without a null check.
                Vector3 from = face != null ? face() : Aim(t) + Vector3.up * (3f * KaijuOps.ScaleOf(t));
                Vector3 to = onto();
                KaijuWorld.Beam(style, from, to, width, key);
                // The jolt uses the beam's direction flattened onto the ground plane.
                bio.Jolt(Flat(to - from), 0.05f);
                // About 12 sap bursts per second at the landing point, sprayed back toward the
                // source.
                if (UnityEngine.Random.value < h * 12f) bio.SapBurst(to, from - to, 3);
            }
        }

        // The thorned carousel's shared state: its owner, the prey and the line to it, where
        // each vine set out from, the grip, the contest, the ring it is swung on and the fling.
        private sealed partial class CarouselRun
        {
            public Biollante bio;
            public UnitRef t;
            public Vector3 line;
            /// <summary>
            /// Start point of each vine for Reach, indexed like crew.
            /// </summary>
            public Vector3[] from;
            public bool held;
            public Vector3 anchor;
            public bool win;
            /// <summary>
            /// Countdown in seconds to the next crack burst during Struggle.
            /// </summary>
            public float crack;
            public float radius;
            public float girth;
            public Vector3 start;
            public Func<float, float, Vector3> ring;
            public float ang0;
            public Action<Vector3, float> vinesOn;
            public Vector3 top;
            /// <summary>
            /// Seconds accumulated toward the next Spin impact.
            /// </summary>
            public float hitT;
            /// <summary>
            /// Damage share already dealt by the spin, capped at 0.05.
            /// </summary>
            public float dealt;
            public Flung f;
        }
    }
}
