/*
 * Pose and hit logic for Gigan's close-range moves: blade swipes with one or both arms, side,
 * back, spin and front kicks, a stomp, a tail sweep, evasive steps, a taunt, a guard and a
 * counter. Each nested class holds the data for one move plus an owner reference. Its methods each
 * take q, which the poses ease on, and h, which feeds turning, damping and timers, and write
 * targets back onto owner: twist, lean, crouch, yaw, arm and foot aims with weights, and head
 * look. Fields such as stepped and moved record travel already made, so motion is applied as
 * deltas. The landed and hit flags, and owner.struck, keep a strike from repeating.
 */
using UnityEngine;

namespace FennoVio
{
    internal partial class Gigan : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        private sealed partial class SwipeState
        {
            internal void Windup(float q, float h)
            {
                // Facing only updates when t.unit is set; otherwise the body keeps its current
                // heading through the windup.
                if (t.unit != null)
                    owner.TurnTo(Gigan.Foot(t), 400f, h);
                float ease = Fx.SS(0f, 0.75f, q);
                // A two-armed swipe keeps the torso square, while a one-sided swipe twists up to
                // 30 degrees with its sign taken from sg.
                owner.twist = (both ? 0f : sg * 30f) * ease;
                // Lean eases from 4 toward -4 for kind 3 or toward 2 otherwise, then lowK adds up
                // to 10 more; for example kind 1 with lowK = 1 at full ease gives 2 + 10 = 12.
                owner.lean = Mathf.Lerp(4f, kind == 3 ? -4f : 2f, ease) + 10f * lowK * ease;
                // Crouch starts at 0.25 and reaches 0.45 at full ease, or 0.75 when lowK is 1.
                owner.crouch = 0.25f + 0.2f * ease + 0.3f * lowK * ease;
                if (t.unit != null)
                    owner.headLook = Gigan.Aim(t);
                // A one-sided swipe also raises the arm at index off forward of its shoulder at up
                // to 0.65 weight, pushed 0.4 along owner.right for arm 0 and against it for arm 1.
                if (!both)
                {
                    owner.armAim[off] = owner.Shoulder(off) + (owner.fwd * 1.8f + Vector3.up * 0.3f + owner.right * (off == 0 ? 0.4f : -0.4f)) * owner.S;
                    owner.armW[off] = 0.65f * ease;
                    owner.bladeRoll[off] = (off == 0 ? -1f : 1f) * 40f;
                }
                if (both)
                {
                    // Both arms cock back mirrored on owner.Arc, with arm 0 at +30 degrees and arm
                    // 1 at -30, at full weight with armSnap set.
                    for (int arm = 0; arm < 2; arm++)
                    {
                        owner.armAim[arm] = owner.Arc((arm == 0 ? 1f : -1f) * 30f, 1.6f, 3.4f);
                        owner.armW[arm] = ease;
                        owner.armSnap[arm] = 1f;
                        owner.bladeRoll[arm] = (arm == 0 ? -1f : 1f) * 50f;
                    }
                }
                else
                {
                    // The swinging arm starts 20 degrees past a0 in the direction of sg; kind 1
                    // raises the start height by 1 and lowK by up to 1.5 more, so kind 1 with lowK
                    // = 1 starts at h0 + 2.5.
                    owner.armAim[side] = owner.Arc(a0 + sg * 20f, h0 + (kind == 1 ? 1f : 0f) + 1.5f * lowK, r0);
                    owner.armW[side] = ease;
                    owner.armSnap[side] = 1f;
                    // Blade roll depends on kind: 90 for kind 3, -sg*30 for kind 2, otherwise
                    // sg*25.
                    owner.bladeRoll[side] = kind == 3 ? 90f : kind == 2 ? -sg * 30f : sg * 25f;
                }
            }

            internal void Swing(float q, float h)
            {
                float ease = Fx.Out(q);
                // Twist runs from sg*30, the value the windup ends on when its ease reached 1,
                // through zero to -sg*36.
                owner.twist = both ? 0f : Mathf.Lerp(sg * 30f, -sg * 36f, ease);
                // At full ease lean reaches 12 + 34*lowK, for example 46 when lowK is 1.
                owner.lean = Mathf.Lerp(2f, 12f, ease) + Mathf.Lerp(10f, 34f, ease) * lowK;
                owner.crouch = 0.45f + 0.45f * lowK * ease;
                // A low swipe with t.unit set ends 0.3 above owner.Low(t), floored at -8;
                // otherwise it ends at h1. If owner.Low returned -10, the height would be
                // max(-9.7, -8) = -8.
                float height = low && t.unit != null ? Mathf.Max(owner.Low(t) + 0.3f, -8f) : h1;
                // Each call moves only the gap between the eased target 1.4*S*ease and what
                // stepped already holds, so the moves across the phase add up to 1.4*S*ease minus
                // stepped's value on entry, whatever the frame count.
                float step = 1.4f * owner.S * ease - stepped;
                stepped += step;
                owner.MoveBy(owner.fwd * step, false);
                if (both)
                {
                    for (int arm = 0; arm < 2; arm++)
                    {
                        float mirror = arm == 0 ? -1f : 1f;
                        // mirror flips the sign per arm: as ease runs 0 to 1, arm 0 goes from
                        // angle a0 to -a1 and arm 1 from -a0 to a1.
                        owner.armAim[arm] = owner.Arc(mirror * Mathf.Lerp(-a0, a1, ease), Mathf.Lerp(h0, height, ease), Mathf.Lerp(r0, r1, ease));
                        owner.armW[arm] = 1f;
                        owner.armSnap[arm] = 1f;
                    }
                }
                else
                {
                    // Radius eases on sin(ease*pi/2) rather than ease, so it leads angle and
                    // height; at ease 0.5 radius is about 71% of the way while angle is at 50%.
                    owner.armAim[side] = owner.Arc(Mathf.Lerp(a0, a1, ease), Mathf.Lerp(h0, height, ease), Mathf.Lerp(r0, r1, Mathf.Sin(ease * Mathf.PI * 0.5f)));
                    owner.armW[side] = 1f;
                    owner.armSnap[side] = 1f;
                }
                // Without a unit the swing is purely a pose; none of the damage below runs.
                if (t.unit == null)
                    return;
                // Giants and titans take one heavy blow on this branch; every other unit goes
                // through the radius search in the else branch.
                if (t.Giant || Gigan.IsTitan(t))
                {
                    // landed limits the heavy blow to one per swing state, and it can land only
                    // after q passes 0.45; kind 3 passes 10 to owner.Connects instead of 8.5.
                    if (!landed && q > 0.45f)
                    {
                        if (owner.Connects(t, kind == 3 ? 10f : 8.5f))
                        {
                            landed = true;
                            // The impact point sits halfway between the blade tip and
                            // Gigan.Aim(t).
                            Vector3 hitAt = Vector3.Lerp(owner.BladeTip(side), Gigan.Aim(t), 0.5f);
                            // sweep is the chord from the start to the end of the arc at a fixed
                            // radius of 5, used as the cut direction.
                            Vector3 sweep = owner.Arc(a1, h1, 5f) - owner.Arc(a0, h0, 5f);
                            // Base damage is 160, or 120 while sawOut, and the 1.6 multiplier for
                            // two arms is applied after owner.Dmg.
                            owner.Hurt(t, owner.Dmg(owner.sawOut ? 120f : 160f) * (both ? 1.6f : 1f), Vector3.zero);
                            owner.Cut(t, hitAt, sweep, both ? 1.5f : 1f, true, both ? 1.3f : 1f);
                            // The second cut sits 1.5*S higher, and Vector3.Reflect about up
                            // negates the vertical part of sweep.
                            if (both)
                                owner.Cut(t, hitAt + Vector3.up * (1.5f * owner.S), Vector3.Reflect(sweep, Vector3.up), 1.2f, true, 1f);
                            // The struck unit is shifted 1.2*S along owner.fwd.
                            KaijuOps.Shift(t, owner.fwd * (1.2f * owner.S));
                            ScreenFx.Impact(hitAt, Element.Steel, 0.6f, false, GiPal.Crimson, 0.6f);
                        }
                    }
                    // Once a saw hit has landed, grinding continues for the rest of the swing:
                    // grind counts down by h and, on reaching zero, resets to 0.05 and emits
                    // sparks, possible blood, 12 damage and a shake. Resetting instead of adding
                    // back means at most one tick per call even when h is large.
                    if (owner.sawOut && landed)
                    {
                        grind -= h;
                        if (grind <= 0f)
                        {
                            grind = 0.05f;
                            Vector3 tip = owner.BladeTip(side);
                            Fx3D.Sparks(tip, Random.onUnitSphere + Vector3.up, 6, 14f, Color.white, GiPal.CrimsonHot, 0.04f);
                            // Blood chunks appear on about half of the ticks, and only when
                            // KaijuOps.Bleeds reports true for the unit.
                            if (KaijuOps.Bleeds(t) && Random.value < 0.5f)
                                Chunks.Emit(ChunkKind.Blood, tip, Random.onUnitSphere * 6f + Vector3.up * 3f, Bleeding.Hue(Bleeding.BloodOf(t), GiPal.Blood), Bleeding.Hue(Bleeding.BloodOf(t), GiPal.BloodDark), 0.14f * owner.S, 0.04f, 0.8f, 18f, 0.4f, owner.groundY);
                            owner.Hurt(t, owner.Dmg(12f), Vector3.zero);
                            ScreenFx.Shake(0.3f, 0.05f);
                        }
                    }
                }
                else
                {
                    // Two passes run when both arms swing, one per arm; otherwise one pass checks
                    // only side.
                    for (int pass = 0; pass < (both ? 2 : 1); pass++)
                    {
                        int arm = both ? pass : side;
                        // The search centres halfway between blade mid and tip with radius 3.6*S,
                        // and refills the shared owner.scratch list.
                        owner.SmallIn(Vector3.Lerp(owner.BladeMid(arm), owner.BladeTip(arm), 0.5f), 3.6f * owner.S, owner.scratch, 24);
                        for (int i = 0; i < owner.scratch.Count; i++)
                        {
                            UnitRef unit = owner.scratch[i];
                            // owner.struck keeps a unit from being hurt twice, across frames and
                            // between the two arms' passes.
                            if (!owner.struck.Contains(unit))
                            {
                                owner.struck.Add(unit);
                                // Knockback direction comes from Gigan.Flat of the arc chord at
                                // height 0, so it follows the whole swing rather than the blade's
                                // current position.
                                Vector3 dir = Gigan.Flat(owner.Arc(a1, 0f, 5f) - owner.Arc(a0, 0f, 5f));
                                // Small units take owner.Dmg(220) plus a push of 16 along dir, 10
                                // forward and 8 up.
                                owner.Hurt(unit, owner.Dmg(220f), dir * 16f + owner.fwd * 10f + Vector3.up * 8f);
                                // The fifth argument to Cut is true for about 30% of these hits,
                                // while the heavy blow always passes true.
                                owner.Cut(unit, unit.Center, dir, 0.5f, Random.value < 0.3f, 0.5f);
                            }
                        }
                    }
                }
            }

            internal void Recover(float q, float h)
            {
                // Arm weight falls to zero only when last is set; otherwise it stops at 1 - 0.4 =
                // 0.6.
                float weight = 1f - Fx.SS(0f, 1f, q) * (last ? 1f : 0.4f);
                if (both)
                {
                    for (int arm = 0; arm < 2; arm++)
                        owner.armW[arm] = weight;
                }
                else
                {
                    owner.armW[side] = weight;
                }
                // Only a final one-sided swipe rolls the blade, easing from 0 to sg*150 between q
                // 0.1 and 0.7.
                if (last && !both)
                    owner.bladeRoll[side] = Mathf.Lerp(0f, sg * 150f, Fx.SS(0.1f, 0.7f, q));
                // Twist decays by 10% per call, so its falloff depends on how many calls Recover
                // gets rather than on q.
                owner.twist = owner.twist * 0.9f;
                owner.lean = Mathf.Lerp(12f + 30f * lowK, 4f, q);
                owner.crouch = Mathf.Lerp(0.45f + 0.45f * lowK, 0.2f, q);
            }
        }

        /// <summary>
        /// Backs away from the unit with both arms lowered.
        /// </summary>
        private sealed class BackstepState
        {
            public UnitRef t;
            public Gigan owner;
            /// <summary>
            /// Distance already retreated, so Retreat moves by deltas toward a total of 4*S times
            /// Fx.Out(q).
            /// </summary>
            public float moved;

            internal void Retreat(float q, float h)
            {
                if (t.unit != null)
                    owner.TurnTo(Gigan.Foot(t), 300f, h);
                float step = 4f * owner.S * Fx.Out(q) - moved;
                moved += step;
                owner.MoveBy(-owner.fwd * step, false);
                owner.lean = -4f;
                owner.crouch = 0.2f;
                for (int arm = 0; arm < 2; arm++)
                {
                    // Both arms hang low and outward at half weight: 3.2 down, 1.2 forward and 1.6
                    // to each side, scaled by S.
                    owner.armAim[arm] = owner.Shoulder(arm) + (owner.fwd * 1.2f - Vector3.up * 3.2f + owner.right * (arm == 0 ? -1.6f : 1.6f)) * owner.S;
                    owner.armW[arm] = 0.5f;
                }
            }
        }

        /// <summary>
        /// A sideways kick in four phases: chamber, extend with a hit check, hold and retract.
        /// </summary>
        private sealed class SideKickState
        {
            public Gigan owner;
            public float yaw0;
            public float sg;
            public int leg;
            public Vector3 side;
            public Vector3 kd;
            public UnitRef t;
            public Vector3 d1;
            public bool hit;
            public bool last;

            internal void Chamber(float q, float h)
            {
                float ease = Fx.SS(0f, 1f, q);
                // The body turns 70 degrees from yaw0 against sg; Extend carries it on to 95 and
                // Retract brings it back to yaw0.
                owner.yaw = Mathf.LerpAngle(yaw0, yaw0 - sg * 70f, ease);
                owner.roll = -sg * 22f * ease;
                owner.lean = -8f * ease;
                owner.crouch = 0.15f;
                owner.footW[leg] = ease;
                owner.footAim[leg] = owner.Hip(leg) + (side * 1.6f + kd * 1.2f + Vector3.up * 0.6f) * owner.S;
                owner.KickGuard(0.8f * ease, kd);
                // With no unit the head looks 10 units along kd from the kicking hip.
                owner.headLook = t.unit != null ? Gigan.Aim(t) : owner.Hip(leg) + kd * 10f;
            }

            internal void Extend(float q, float h)
            {
                float ease = Fx.Out(q);
                owner.yaw = Mathf.LerpAngle(yaw0 - sg * 70f, yaw0 - sg * 95f, ease);
                owner.roll = -sg * Mathf.Lerp(22f, 40f, ease);
                owner.lean = Mathf.Lerp(-8f, -14f, ease);
                // The kick direction slerps from side, tilted 0.3 upward, to d1 while leg length
                // grows from 60% to all of LegLen.
                Vector3 dir = Vector3.Slerp((side + Vector3.up * 0.3f).normalized, d1, ease);
                owner.footAim[leg] = owner.Hip(leg) + dir * (owner.LegLen * Mathf.Lerp(0.6f, 1f, ease));
                owner.footW[leg] = 1f;
                // The hit test runs only after q passes 0.55 and stops once KickHits returns true;
                // last raises the fifth argument from 1 to 1.4.
                if (!hit && q > 0.55f)
                    hit = owner.KickHits(t, owner.footAim[leg], kd, 190f, last ? 1.4f : 1f, last);
                // A white trailing streak is drawn on about 60% of calls.
                if (Random.value < 0.6f)
                    Fx.Line(owner.footAim[leg], owner.footAim[leg] - dir * (2.5f * owner.S) - side * (1.5f * owner.S), 0.16f * owner.S, Pal.A(Color.white, 0.55f), 0.1f, true);
            }

            /// <summary>
            /// Hold only pins the foot weight; every other pose value stays as Extend left it.
            /// </summary>
            internal void Hold(float q, float h)
            {
                owner.footW[leg] = 1f;
            }

            internal void Retract(float q, float h)
            {
                float ease = Fx.SS(0f, 1f, q);
                // The foot travels from full extension along d1 back to the chamber point without
                // its 0.6 upward lift, while its weight fades only over the second half of q.
                owner.footAim[leg] = Vector3.Lerp(owner.Hip(leg) + d1 * owner.LegLen, owner.Hip(leg) + (side * 1.6f + kd * 1.2f) * owner.S, Fx.Out(q));
                owner.footW[leg] = 1f - Fx.SS(0.5f, 1f, q);
                owner.yaw = Mathf.LerpAngle(yaw0 - sg * 95f, yaw0, ease);
                owner.roll = -sg * 40f * (1f - ease);
                owner.lean = -14f * (1f - ease);
            }
        }

        /// <summary>
        /// A back kick that turns 180 degrees, kicks, then completes the turn.
        /// </summary>
        private sealed class BackKickState
        {
            public Gigan owner;
            public float yaw0;
            public float sg;
            public UnitRef t;
            public int leg;
            public Vector3 kd;
            public Vector3 d1;
            public bool hit;
            public bool last;

            internal void Turn(float q, float h)
            {
                float ease = Fx.SS(0f, 1f, q);
                // Yaw is set directly rather than with LerpAngle, so Recover can carry it on from
                // yaw0 + sg*180 to yaw0 + sg*360, one full turn.
                owner.yaw = yaw0 + sg * 180f * ease;
                owner.twist = -sg * 30f * (1f - ease);
                // Crouch dips with sin(q*pi), peaking at 0.3 halfway through the turn.
                owner.crouch = 0.3f * Mathf.Sin(q * Mathf.PI);
                owner.headLook = t.unit != null ? Gigan.Aim(t) : owner.Hip(leg) + kd * 10f;
                owner.headBusy = true;
                // The kicking foot gains weight only in the second half of the turn.
                owner.footW[leg] = Fx.SS(0.5f, 1f, q);
                owner.footAim[leg] = owner.Hip(leg) + (Vector3.up * -1.6f + kd * 0.6f) * owner.S;
                // This kick feeds KickGuard -kd, the reverse of the other kicks.
                owner.KickGuard(0.7f, -kd);
                if (Random.value < 0.4f)
                    owner.Ghost(0.18f, Pal.A(Color.white, 0.3f));
            }

            internal void Extend(float q, float h)
            {
                float ease = Fx.Out(q);
                owner.yaw = yaw0 + sg * 180f;
                // Lean tips forward from 5 to 55 degrees while the foot extends from 45% to all of
                // LegLen and rises by 1.2*S.
                owner.lean = Mathf.Lerp(5f, 55f, ease);
                owner.crouch = 0.1f;
                owner.footW[leg] = 1f;
                owner.footAim[leg] = owner.Hip(leg) + d1 * (owner.LegLen * Mathf.Lerp(0.45f, 1f, ease)) + Vector3.up * (1.2f * owner.S * ease);
                for (int arm = 0; arm < 2; arm++)
                {
                    // Both arms are pushed 2.5*S against kd and spread 2.4*S sideways.
                    owner.armAim[arm] = owner.Shoulder(arm) - kd * (2.5f * owner.S) + owner.right * ((arm == 0 ? -2.4f : 2.4f) * owner.S);
                    owner.armW[arm] = 0.8f;
                }
                // The hit check starts after q passes 0.5, with last raising the fifth argument
                // from 1.2 to 1.6.
                if (!hit && q > 0.5f)
                    hit = owner.KickHits(t, owner.footAim[leg], kd, 230f, last ? 1.6f : 1.2f, last);
                if (Random.value < 0.6f)
                    Fx.Line(owner.footAim[leg], owner.footAim[leg] - d1 * (3f * owner.S), 0.2f * owner.S, Pal.A(Color.white, 0.6f), 0.1f, true);
            }

            internal void Hold(float q, float h)
            {
                owner.footW[leg] = 1f;
                owner.lean = 55f;
            }

            internal void Recover(float q, float h)
            {
                float ease = Fx.SS(0f, 1f, q);
                owner.yaw = yaw0 + sg * Mathf.Lerp(180f, 360f, ease);
                owner.lean = 55f * (1f - ease);
                // The foot returns to 3.5*S below the hip, its weight fading over the last 40% of
                // q.
                owner.footAim[leg] = Vector3.Lerp(owner.Hip(leg) + d1 * owner.LegLen, owner.Hip(leg) + Vector3.down * (3.5f * owner.S), Fx.Out(q));
                owner.footW[leg] = 1f - Fx.SS(0.6f, 1f, q);
                for (int arm = 0; arm < 2; arm++)
                    owner.armW[arm] = 0.8f * (1f - ease);
            }
        }

        private sealed class SpinKickState
        {
            public Gigan owner;
            public float yaw0;
            public float sg;
            public Vector3 kd;
            public UnitRef t;
            public float hi;
            public float spun;
            public int leg;
            public float up;
            public bool hit;
            public bool last;

            internal void Crouch(float q, float h)
            {
                float ease = Fx.SS(0f, 1f, q);
                // Yaw is damped toward yaw0 at rate 12 with h; Spin then sets yaw from yaw0
                // itself.
                owner.yaw = Mathf.LerpAngle(owner.yaw, yaw0, Gigan.Damp(12f, h));
                owner.crouch = 0.75f * ease;
                owner.twist = sg * 40f * ease;
                owner.lean = 12f * ease;
                owner.KickGuard(0.6f * ease, kd);
                owner.headLook = t.unit != null ? Gigan.Aim(t) : owner.C + kd * 10f;
            }

            internal void Spin(float q, float h)
            {
                // Lift follows sin(q*pi), reaching hi halfway through and returning to zero at the
                // end.
                owner.lift = Mathf.Sin(q * Mathf.PI) * hi;
                spun = sg * 360f * Fx.SS(0f, 1f, q);
                owner.yaw = yaw0 + spun;
                owner.crouch = 0.3f * (1f - Mathf.Sin(q * Mathf.PI));
                owner.twist = sg * 40f * (1f - q);
                // The leg not kicking stays planted down and slightly forward at full weight.
                int plant = 1 - leg;
                owner.footW[plant] = 1f;
                owner.footAim[plant] = owner.Hip(plant) + (Vector3.down * 2.2f + owner.fwd * 1.4f) * owner.S;
                // reach rises between q 0.45 and 0.75 and falls between 0.85 and 1, so the leg is
                // out furthest between those spans.
                float reach = Fx.SS(0.45f, 0.75f, q) * (1f - Fx.SS(0.85f, 1f, q));
                Vector3 outward = owner.right * sg;
                // The leg slerps from down and forward to outward along right*sg, tilted up by
                // 0.35 plus 0.4*up.
                Vector3 dir = Vector3.Slerp((Vector3.down + owner.fwd * 0.6f).normalized, (outward + Vector3.up * (0.35f + 0.4f * up)).normalized, reach);
                owner.footAim[leg] = owner.Hip(leg) + dir * (owner.LegLen * Mathf.Lerp(0.5f, 1f, reach));
                owner.footW[leg] = 1f;
                owner.roll = -sg * 30f * reach;
                for (int arm = 0; arm < 2; arm++)
                {
                    owner.armAim[arm] = owner.Shoulder(arm) + (owner.right * (arm == leg ? -2.2f : 2.2f) * 0.6f + Vector3.up * 0.8f + owner.fwd * 1f) * owner.S;
                    owner.armW[arm] = 0.8f;
                }
                if (reach > 0.5f && Random.value < 0.8f)
                    Fx.Line(owner.footAim[leg], owner.footAim[leg] - owner.fwd * (2.6f * owner.S * sg), 0.18f * owner.S, Pal.A(Color.white, 0.6f), 0.12f, true);
                // Because the foot circles with the spin, the hit counts only while reach is above
                // 0.6 and the foot's direction from the hip, through Gigan.Flat, has a dot above
                // 0.6 with kd; the last flag passed is always true.
                if (!hit && reach > 0.6f && Vector3.Dot(Gigan.Flat(owner.footAim[leg] - owner.Hip(leg)), kd) > 0.6f)
                    hit = owner.KickHits(t, owner.footAim[leg], kd, 260f, last ? 1.7f : 1.3f, true);
            }

            internal void Land(float q, float h)
            {
                // Crouch, lean and guard all fade linearly to zero with q.
                owner.crouch = 0.6f * (1f - q);
                owner.lean = 8f * (1f - q);
                owner.KickGuard(0.5f * (1f - q), kd);
            }
        }

        private sealed class FrontKickState
        {
            public Gigan owner;
            public float yaw0;
            public int leg;
            public Vector3 kd;
            public bool small;
            public UnitRef t;
            public Vector3 d1;
            public bool hit;
            public bool last;

            internal void Chamber(float q, float h)
            {
                float ease = Fx.SS(0f, 1f, q);
                owner.yaw = Mathf.LerpAngle(owner.yaw, yaw0, Gigan.Damp(14f, h));
                owner.footW[leg] = ease;
                // small lowers the chamber lift from 1.2 to 0.4.
                owner.footAim[leg] = owner.Hip(leg) + (kd * 1.4f + Vector3.up * (small ? 0.4f : 1.2f)) * owner.S;
                owner.lean = -10f * ease;
                owner.KickGuard(0.7f * ease, kd);
                owner.headLook = t.unit != null ? Gigan.Aim(t) : owner.C + kd * 10f;
            }

            internal void Extend(float q, float h)
            {
                float ease = Fx.Out(q);
                owner.footAim[leg] = owner.Hip(leg) + d1 * (owner.LegLen * Mathf.Lerp(0.4f, 1f, ease));
                owner.footW[leg] = 1f;
                owner.lean = Mathf.Lerp(-10f, -22f, ease);
                // The advance is a rate, not a fixed total: 1.2*S per owner.Dur(0.1f) of h, with
                // the divisor floored at 0.01. If Dur gave 0.1 and h were 0.02, one call would
                // move 0.24*S.
                owner.MoveBy(kd * (1.2f * owner.S * h / Mathf.Max(0.01f, owner.Dur(0.1f))), false);
                // The hit check starts after q passes 0.5 and stops once KickHits returns true.
                if (!hit && q > 0.5f)
                    hit = owner.KickHits(t, owner.footAim[leg], kd, 200f, last ? 1.5f : 1.1f, last);
            }

            internal void Retract(float q, float h)
            {
                // The foot returns from full extension to 1.4*S along kd, its weight fading over
                // the second half of q.
                owner.footAim[leg] = Vector3.Lerp(owner.Hip(leg) + d1 * owner.LegLen, owner.Hip(leg) + kd * (1.4f * owner.S), Fx.Out(q));
                owner.footW[leg] = 1f - Fx.SS(0.5f, 1f, q);
                owner.lean = -22f * (1f - q);
            }
        }

        private sealed class StompState
        {
            public Gigan owner;
            public Vector3 at;
            public int leg;

            internal void Raise(float q, float h)
            {
                owner.TurnTo(at, 300f, h);
                owner.footW[leg] = Fx.SS(0f, 1f, q);
                // The foot lifts to 3.5*S above at as its weight comes in.
                owner.footAim[leg] = at + Vector3.up * (3.5f * owner.S * Fx.SS(0f, 1f, q));
                owner.lean = -6f;
                owner.crouch = 0.1f;
                owner.headLook = at;
            }

            internal void Stomp(float q, float h)
            {
                // The foot falls straight onto at as q goes to 1; none of these stomp phases deal
                // damage.
                owner.footAim[leg] = at + Vector3.up * (3.5f * owner.S * (1f - q));
            }

            internal void Recover(float q, float h)
            {
                owner.footW[leg] = 1f - q;
                owner.lean = 6f * (1f - q);
            }
        }

        private sealed class TailSweepState
        {
            public Gigan owner;
            public float dirS;
            public float yaw0;

            internal void Coil(float q, float h)
            {
                owner.twist = -dirS * 30f * q;
                owner.crouch = 0.4f * q;
                // Coil winds twist and tail against dirS, the opposite way to the sweep.
                owner.tailSwing = -dirS * 40f * q;
                owner.tailStiff = 0.5f;
            }

            internal void Sweep(float q, float h)
            {
                float ease = Fx.SS(0f, 1f, q);
                // The body makes one full turn in the direction of dirS.
                owner.yaw = yaw0 + dirS * 360f * ease;
                owner.twist = dirS * 20f;
                owner.crouch = 0.5f;
                owner.tailSwing = dirS * 90f;
                owner.tailLift = -2f;
                owner.tailStiff = 1f;
                // Segments 2, 4, 6 and 8 of tailP are sampled.
                for (int seg = 2; seg < 9; seg += 2)
                {
                    Vector3 point = owner.tailP[seg];
                    // The dust size is zero on about 80% of samples, so a visible puff appears
                    // about one time in five, scaled by Titans.Smoke.
                    Fx3D.DustPuff(owner.OnGround(point) + Vector3.up * 0.3f, 1f * owner.S * Titans.Smoke * (Random.value < 0.2f ? 1f : 0f));
                    // Each segment searches a radius of 2.6*S and refills the shared scratch list.
                    owner.SmallIn(point, 2.6f * owner.S, owner.scratch, 12);
                    for (int i = 0; i < owner.scratch.Count; i++)
                    {
                        // owner.struck keeps a unit from being hit again by later segments or
                        // frames.
                        if (!owner.struck.Contains(owner.scratch[i]))
                        {
                            owner.struck.Add(owner.scratch[i]);
                            // Knockback points away from owner.pos, with 24 outward and 12 up,
                            // along with 240 damage.
                            Vector3 away = Gigan.Flat(owner.scratch[i].Center - owner.pos);
                            owner.Hurt(owner.scratch[i], owner.Dmg(240f), away * 24f + Vector3.up * 12f);
                        }
                    }
                }
            }

            internal void Recover(float q, float h)
            {
                owner.crouch = 0.5f * (1f - q);
                owner.tailSwing = dirS * 90f * (1f - q);
                owner.tailStiff = 1f - q;
            }
        }

        private sealed class DodgeState
        {
            public int kind;
            public Gigan owner;
            public float moved;
            public float side;
            public Vector3 sideV;
            public Vector3 from;
            public int ghosts;
            public UnitRef foe;

            internal void Dodge(float q, float h)
            {
                float ease = Fx.Out(q);
                // kind 0 ducks and backs off 1.5*S, kind 1 leans back and backs off 2.5*S, and any
                // other kind slides 5*S along sideV.
                if (kind == 0)
                {
                    owner.crouch = 1.1f * Mathf.Sin(q * Mathf.PI);
                    owner.lean = 26f * Mathf.Sin(q * Mathf.PI);
                    // Each branch moves by the gap between its eased target and moved, as the
                    // backstep does.
                    float step = 1.5f * owner.S * ease - moved;
                    moved += step;
                    owner.MoveBy(-owner.fwd * step, false);
                }
                else if (kind == 1)
                {
                    owner.lean = -28f * Mathf.Sin(q * Mathf.PI);
                    owner.roll = side * 10f * Mathf.Sin(q * Mathf.PI);
                    float step = 2.5f * owner.S * ease - moved;
                    moved += step;
                    owner.MoveBy(-owner.fwd * step, false);
                }
                else
                {
                    float step = 5f * owner.S * ease - moved;
                    moved += step;
                    owner.MoveBy(sideV * step, false);
                    owner.twist = side * 30f * ease;
                    owner.roll = -side * 14f * ease;
                    owner.crouch = 0.5f * Mathf.Sin(q * Mathf.PI);
                }
                owner.headLook = from;
                for (int arm = 0; arm < 2; arm++)
                {
                    owner.armW[arm] = 0.4f;
                    owner.armAim[arm] = owner.Shoulder(arm) + (owner.fwd * 1f - Vector3.up * 3f + owner.right * (arm == 0 ? -1.8f : 1.8f)) * owner.S;
                }
                // ghosts counts afterimages already made; if it starts at 0 and q stays within 1,
                // one is added as q passes 0, 1/3 and 2/3, three in all.
                if (q * 3f > ghosts)
                {
                    ghosts++;
                    owner.Ghost(0.3f, Pal.A(Color.white, 0.35f));
                }
            }

            internal void Settle(float q, float h)
            {
                // Settle decays crouch, lean, roll and twist by 15% per call, so the falloff
                // depends on the call count.
                owner.crouch = owner.crouch * 0.85f;
                owner.lean = owner.lean * 0.85f;
                owner.roll = owner.roll * 0.85f;
                owner.twist = owner.twist * 0.85f;
                owner.headLook = Gigan.Aim(foe);
                owner.headTilt = 10f * side;
            }
        }

        private sealed class TauntState
        {
            public UnitRef t;
            public Vector3 look;
            public Gigan owner;
            public int kind;
            public int side;

            internal void Taunt(float q, float h)
            {
                // Taunt follows the unit only while t and t.unit are set; otherwise look keeps its
                // last value.
                if (t != null && t.unit != null)
                {
                    look = Gigan.Aim(t);
                    owner.TurnTo(Gigan.Foot(t), 120f, h);
                }
                // Weight fades in over the first 20% of q and out over the last 20%.
                float weight = Fx.SS(0f, 0.2f, q) * (1f - Fx.SS(0.8f, 1f, q));
                if (kind == 0)
                {
                    owner.armAim[side] = owner.Shoulder(side) + (owner.fwd * 2.4f + Vector3.up * 0.6f + owner.right * (side == 0 ? -0.6f : 0.6f)) * owner.S;
                    owner.armW[side] = weight;
                    // Blade roll runs one full sine cycle across the phase, swinging between +80
                    // and -80.
                    owner.bladeRoll[side] = Mathf.Sin(q * Mathf.PI * 2f) * 80f;
                    owner.headLook = Vector3.Lerp(look, owner.BladeTip(side), 0.5f * Mathf.Sin(q * Mathf.PI));
                    // A star flashes at the blade tip on about 8% of calls.
                    if (Random.value < 0.08f)
                        Fx.Star(owner.BladeTip(side), 1.5f * owner.S, Color.white, 0.1f);
                }
                else
                {
                    // Other kinds spread both arms wide, 3.6*S to each side.
                    for (int arm = 0; arm < 2; arm++)
                    {
                        owner.armAim[arm] = owner.Shoulder(arm) + (owner.right * (arm == 0 ? -3.6f : 3.6f) + Vector3.up * 0.2f + owner.fwd * 0.8f) * owner.S;
                        owner.armW[arm] = weight;
                        owner.bladeRoll[arm] = 40f * weight;
                    }
                    owner.headTilt = 16f * weight;
                    owner.lean = -6f * weight;
                    owner.headLook = look;
                }
                // visorK is only raised here, never lowered, so a higher value from elsewhere
                // survives.
                owner.visorK = Mathf.Max(owner.visorK, 0.5f * weight);
            }
        }

        private sealed class GuardState
        {
            public Gigan owner;
            public Vector3 toward;
            public int side;
            public UnitRef foe;

            internal void Guard(float q, float h)
            {
                // The body turns toward toward at rate 600 while the guarding arm holds its blade
                // in front of the head.
                owner.TurnTo(owner.pos + toward, 600f, h);
                // The blade sits 2.6*S along toward and 1.6*S below HeadPos, rolled to 90 degrees.
                owner.armAim[side] = owner.HeadPos + toward * (2.6f * owner.S) - Vector3.up * (1.6f * owner.S);
                owner.armW[side] = 1f;
                owner.armSnap[side] = 1f;
                owner.bladeRoll[side] = 90f;
                owner.crouch = 0.4f;
                owner.lean = -4f;
                owner.headLook = Gigan.Aim(foe);
            }
        }

        private sealed class CounterState
        {
            public int kind;
            public float sg;
            public int arm;
            public GuardState guard;

            /// <summary>
            /// Counter reads owner and foe through guard, so guard has to be set before it runs.
            /// </summary>
            internal void Counter(float q, float h)
            {
                float ease = Fx.Out(q);
                // kind 3 keeps angle near sg*20 to 0 and lengthens the reach from 1.5 to 8; other
                // kinds cross from sg*80 to -sg*60 at radius 6. Height falls from 3.5 to -2.5 for
                // kind 1, rises from -2.5 to 3.5 for kind 2, and goes from 0.5 to 0 otherwise.
                float angleFrom = kind == 3 ? sg * 20f : sg * 80f;
                float angleTo = kind == 3 ? 0f : -sg * 60f;
                float heightFrom = kind == 1 ? 3.5f : kind == 2 ? -2.5f : 0.5f;
                float heightTo = kind == 1 ? -2.5f : kind == 2 ? 3.5f : 0f;
                Gigan owner = guard.owner;
                owner.armAim[arm] = owner.Arc(Mathf.Lerp(angleFrom, angleTo, ease), Mathf.Lerp(heightFrom, heightTo, ease), kind == 3 ? Mathf.Lerp(1.5f, 8f, ease) : 6f);
                owner.armW[arm] = 1f;
                owner.armSnap[arm] = 1f;
                // The other arm stays posed at 0.6 weight.
                owner.armW[1 - arm] = 0.6f;
                // Twist unwinds from sg*30 to -sg*30 across the counter.
                owner.twist = Mathf.Lerp(sg * 30f, -sg * 30f, ease);
                owner.lean = 12f;
                owner.crouch = 0.35f;
                owner.headLook = Gigan.Aim(guard.foe);
            }
        }

        private sealed partial class EyeBlastBeam
        {
            public Vector3 at;
            public UnitRef t;
            public Gigan owner;
            public int key;
            /// <summary>
            /// Typed as IBeamEvader, the interface Gigan itself implements.
            /// </summary>
            public IBeamEvader evader;
            public Leviathan turner;
            public bool split;
            public Vector3 struckAt;
            public Vector3[] ends;
            public float[] boomAt;
        }
    }
}
