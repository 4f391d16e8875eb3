/*
 * Per-frame step bodies for Destoroyah's attacks and flights. Each nested class holds the state
 * one move needs and exposes methods taking a progress value q, which is lerped from 0 to 1, and a
 * frame time step h, which is used to integrate, damp and roll chances. The methods write pose
 * fields on the owning Destoroyah, such as crouch, lean, wings and head look, and call its
 * drawing, hit, grip and movement helpers. SlicerSwing, SlicerSpin and SlicerLunge share one
 * SlicerMove and read or write its len, prevTip and landed, so state passes between the phases of
 * a slicer attack. ThrowShake, ThrowDrag and AirPounce likewise work through a TailThrow or
 * AirGrab instance. Pose fields persist until written again, so a value one phase sets stays until
 * a later phase overwrites it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace FennoVio
{
    internal partial class Destoroyah : MonoBehaviour, IKaiju, IGiant, IClashRole, IClashSwatter
    {
        private sealed partial class SlicerMove
        {
            /// <summary>
            /// Grows the drawn slicer linearly from 0 to len as q goes from 0 to 1. While took is
            /// set, the captured target is re-held at holdAt on every frame.
            /// </summary>
            internal void Extend(float q, float h)
            {
                this.owner.crouch = 0.2f * q;
                this.owner.wingSpread = 0.4f;
                this.owner.DrawSlicer(this.len * q, 1f);
                if (this.took)
                {
                    KaijuOps.Hold(this.t, this.holdAt, 0f, 0f);
                }
            }

            /// <summary>
            /// Draws the slicer at half length scaled by q, so it reaches 0.5 * len at q = 1 while
            /// the body crouches and leans back.
            /// </summary>
            internal void Coil(float q, float h)
            {
                this.owner.headBusy = true;
                this.owner.headLook = this.holdAt;
                this.owner.crouch = 0.35f * q;
                this.owner.lean = -6f * q;
                this.owner.wingRaise = 30f * q;
                this.owner.DrawSlicer(this.len * 0.5f * q, 1f);
                if (this.took)
                {
                    KaijuOps.Hold(this.t, this.holdAt, 0f, 0f);
                }
            }

            internal void Retract(float q, float h)
            {
                // hornK runs from 1 at q = 0 down to 0 at q = 1.
                this.owner.hornK = 1f - q;
                // The stored lean is multiplied again on every frame, so the decay compounds
                // rather than staying linear. With lean 10, a frame at q = 0.5 leaves 5, and a
                // following frame at q = 0.6 leaves 2. It reaches 0 by q = 1.
                this.owner.lean = this.owner.lean * (1f - q);
                this.owner.roarK = 0f;
            }
        }

        private sealed class SlicerSwing
        {
            public Vector3 side;
            public SlicerMove move;
            /// <summary>
            /// Delegates with the same (q, h) shape as the step methods below.
            /// </summary>
            public Action<float, float> extendStep;
            public Action<float, float> swingStep;

            internal void Extend(float q, float h)
            {
                this.move.owner.headBusy = true;
                // Aims the head 1.4 * len along side from the hold point, which is the start of
                // the sweep that Swing reverses.
                this.move.owner.headLook = this.move.holdAt + this.side * (this.move.len * 1.4f);
                this.move.owner.twist = 26f * q;
                this.move.owner.wingRaise = 15f;
                this.move.owner.DrawSlicer(this.move.len * q, 1f);
                // Records where the blade tip is this frame. SlicerSpin reads move.prevTip as the
                // start of its trail segment.
                this.move.prevTip = this.move.owner.HornTip + this.move.owner.HornDir * this.move.len * q;
                if (this.move.took)
                {
                    KaijuOps.Hold(this.move.t, this.move.holdAt, 0f, 0f);
                }
            }

            internal void Swing(float q, float h)
            {
                // Moves the head target from +1.4 * len to -1.4 * len along side, eased by Fx.Out.
                this.move.owner.headLook = this.move.holdAt +
                    this.side * Mathf.Lerp(this.move.len * 1.4f, -this.move.len * 1.4f, Fx.Out(q));
                // Twist goes linearly from 26 to -30, so it is -2 at q = 0.5.
                this.move.owner.twist = Mathf.Lerp(26f, -30f, q);
                this.move.owner.lean = 10f * q;
                this.move.strike(q);
            }
        }

        private sealed class SlicerSpin
        {
            public float y0;
            public float hitAngle;
            public SlicerMove move;
            public Action<float, float> spinStep;

            internal void Spin(float q, float h)
            {
                // Adds 720 degrees scaled by Fx.SS(0, 1, q) to the starting yaw, which is two full
                // turns once that curve reaches 1.
                this.move.owner.yaw = this.y0 + 720f * Fx.SS(0f, 1f, q);
                this.move.owner.headBusy = true;
                this.move.owner.headLook = this.move.owner.P3 + this.move.owner.Right * (this.move.len * 2f) +
                    Vector3.up * (2f * this.move.owner.S);
                this.move.owner.tailSwing = 80f;
                var tip = this.move.owner.HornTip + this.move.owner.HornDir * this.move.len;
                this.move.owner.DrawSlicer(this.move.len, 1f);
                // The trail joins the previous frame's tip to this frame's tip. prevTip must be
                // updated only after this call, or the segment would have zero length.
                this.move.owner.SlashTrail(this.move.prevTip, tip, 1f);
                this.move.prevTip = tip;
                if (this.move.took)
                {
                    KaijuOps.Hold(this.move.t, this.move.holdAt, 0f, 0f);
                }

                // The small-unit hit is centred on the tip, and its knockback points outward from
                // the body at 14 units.
                this.move.owner.HitSmall(tip, 4f * this.move.owner.S, 900f, (tip - this.move.owner.pos).normalized * 14f,
                    10);
                // Accumulates frame time h on every call.
                this.hitAngle += h;
                // The landed flag makes SlicerLands fire once per move, on the first frame with q
                // past 0.4.
                if (!this.move.landed && q > 0.4f)
                {
                    this.move.landed = true;
                    this.move.owner.SlicerLands(this.move.t, tip, this.move.win);
                }
            }
        }

        private sealed class SlicerLunge
        {
            public Vector3 start;
            public Vector3 end;
            public float l0;
            public SlicerMove move;
            public Action<float, float> lungeStep;

            internal void Lunge(float q, float h)
            {
                // Slides from start toward end, kept at start's height and backed off along toT by
                // 0.4 * l0, so the body stops short of the target. With l0 = 10 it ends 4 units
                // back along toT.
                this.move.owner.pos = Vector3.Lerp(this.start, new Vector3(this.end.x, this.start.y, this.end.z) -
                    this.move.toT * (this.l0 * 0.4f), Fx.Out(q));
                // The blade stretches from 0.5 * l0 to 1.1 * l0. With l0 = 10 it is 8 at q = 0.5.
                this.move.len = this.l0 * Mathf.Lerp(0.5f, 1.1f, q);
                this.move.owner.headLook = this.move.holdAt;
                this.move.owner.lean = 26f * q;
                this.move.owner.crouch = 0.35f * (1f - q);
                this.move.owner.wingRaise = Mathf.Lerp(30f, -30f, q);
                this.move.strike(q);
            }
        }

        private sealed class TargetLine
        {
            public UnitRef t;
            public bool beam;
            public Destoroyah owner;
            public Color col;
            public Color core;
            public Action<float, float> drawStep;

            internal void Draw(float q, float h)
            {
                // The line always runs from the target's aim point to the chest. The head also
                // turns toward that point below.
                var vec = Destoroyah.Aim(this.t);
                if (this.beam)
                {
                    // In beam mode the outer line widens from 0.4 * S to 1.2 * S over the phase,
                    // and the opaque core stays at 0.25 * S.
                    Glyphs.Line(vec, this.owner.Chest, (0.4f + 0.8f * q) * this.owner.S,
                        Pal.A(this.col, 0.8f), 0f, true);
                    Glyphs.Line(vec, this.owner.Chest, 0.25f * this.owner.S, Pal.A(this.core, 1f), 0f, true);
                }
                else
                {
                    // Outside beam mode a single line fades in with alpha 0.5 * q.
                    Glyphs.Line(vec, this.owner.Chest, 1f * this.owner.S, Pal.A(this.col, 0.5f * q), 0.08f, true);
                }

                this.owner.headBusy = true;
                this.owner.headLook = vec;
            }
        }

        private sealed class TailThrow
        {
            /// <summary>
            /// Aim point of the target, refreshed each frame in Approach.
            /// </summary>
            public Vector3 c;
            public UnitRef t;
            public Destoroyah owner;
            /// <summary>
            /// Side multiplier that scales the tail sweep, tail swing and twist in the wind-up.
            /// </summary>
            public float xs;
            public float girth;
            public Vector3 c0;
            public float swing;
            public float y0;
            /// <summary>
            /// Horizontal radius from the ground point under the owner out to the swung grip in
            /// Spike.
            /// </summary>
            public float R;
            /// <summary>
            /// Last grip target written by Spike.
            /// </summary>
            public Vector3 lastWant;
            public Vector3 throwDir;
            public Action<float, float> approachStep;
            public Action<float, float> windStep;
            public Action<float, float> liftStep;
            public Action<float, float> spikeStep;
            public Action<float, float> recoverStep;

            internal void Approach(float q, float h)
            {
                // Re-aiming every frame lets the approach follow a moving target.
                this.c = Destoroyah.Aim(this.t);
                this.owner.TurnTo(this.c, 110f, h);
                // Walks toward the target's foot at 40% of walk speed.
                this.owner.MoveTo(Destoroyah.Foot(this.t), this.owner.WalkSpeed * 0.4f, h, true);
                this.owner.TailWindPose(this.xs, q);
                this.owner.headBusy = true;
                this.owner.headLook = this.c;
                this.owner.wingSpread = 0.9f;
                this.owner.jawWant = 0.4f * q;
            }

            internal void Wind(float q, float h)
            {
                this.owner.tailAim = this.owner.TailSweep(Destoroyah.Aim(this.t), this.xs, Fx.Out(q));
                this.owner.tailAimW = 1f;
                this.owner.tailSwing = this.xs * 40f * q;
                this.owner.twist = this.xs * 14f * q;
            }

            internal void Lift(float q, float h)
            {
                // Eases the grip from c0 up by 0.35 * girth and pulls it 2 * S back toward the
                // owner along Flat(c0 - pos), which lifts the target off its spot.
                var grip = Vector3.Lerp(this.c0, this.c0 + Vector3.up * (this.girth * 0.35f) -
                    Destoroyah.Flat(this.c0 - this.owner.pos) * (2f * this.owner.S), Fx.SS(0f, 1f, q));
                this.owner.GripDrive(grip, 0f, -10f * q, 0.8f);
                this.owner.lean = -6f * q;
                this.owner.crouch = 0.35f * q;
                this.owner.tailLift = 60f;
                this.owner.headBusy = true;
                this.owner.headLook = grip;
            }

            internal void Spike(float q, float h)
            {
                // Lift rises over q 0 to 0.3 to girth + 6 * S. Over q 0.45 to 0.6 it drops to 20%
                // of that once both Fx.SS terms read 1, which is the slam-down moment.
                float lift = Fx.SS(0f, 0.3f, q) * (this.girth + 6f * this.owner.S) *
                    (1f - Fx.SS(0.45f, 0.6f, q) * 0.8f);
                // The tail sweeps swing * 200 degrees, mostly between q 0.1 and 0.9.
                float arc = this.swing * 200f * Fx.SS(0.1f, 0.9f, q);
                // The yaw offset of 180 starts the swing on the side opposite the starting heading
                // y0.
                var vec = Quaternion.Euler(0f, this.y0 + 180f + arc, 0f) * Vector3.forward;
                // The grip point is the ground under the owner, pushed R out along the swing
                // direction and raised by 0.6 * girth plus lift.
                var tip = new Vector3(this.owner.pos.x, this.owner.groundY, this.owner.pos.z) + vec * this.R +
                    Vector3.up * (this.girth * 0.6f + lift);
                // sin(q * pi) peaks at q = 0.5 for roll. The doubled frequency gives pitch that is
                // positive in the first half and negative in the second.
                this.owner.GripDrive(tip, this.swing * 25f * Mathf.Sin(q * 3.14159274f),
                    30f * Mathf.Sin(q * 3.14159274f * 2f), 0.6f);
                this.lastWant = tip;
                this.owner.tailLift = 60f * (1f - q);
                // The body turns 35% of the tail arc, so the tail leads the torso.
                this.owner.yaw = this.y0 + arc * 0.35f;
                this.owner.twist = -this.swing * 18f * Mathf.Sin(q * 3.14159274f);
                this.owner.lean = 10f + 6f * Mathf.Sin(q * 3.14159274f);
                this.owner.crouch = 0.25f + 0.15f * Fx.SS(0.4f, 0.6f, q);
                this.owner.wingSpread = 1f;
                this.owner.wingRaise = 20f;
                this.owner.wingBeat = 0.4f;
                this.owner.headBusy = true;
                this.owner.headLook = this.owner.gripC;
                // Impacts can occur only in the q window 0.45 to 0.65, which brackets the drop in
                // lift. Each frame in that window rolls a random chance through Per(0.6f, h).
                if (q > 0.45f && q < 0.65f && Destoroyah.Per(0.6f, h))
                {
                    var vec2 = this.owner.OnGround(this.owner.gripC);
                    Fx3D.DustPuff(vec2, 2.4f * this.owner.S * Titans.Smoke);
                    KaijuWorld.Hit(vec2, this.girth * 1.4f, 20f, Vector3.down, Harm.Blunt, Blow.Swipe);
                    this.owner.HitSmall(vec2, this.girth * 1.6f, 400f, vec * 10f + Vector3.up * 8f, 12);
                }
            }

            internal void Recover(float q, float h)
            {
                // The tail-aim weight stays at 1 until q reaches 0.2, then fades toward 0 as
                // Fx.SS(0.2, 1, q) rises.
                this.owner.tailAimW = 1f - Fx.SS(0.2f, 1f, q);
                this.owner.tailAim = this.owner.P3 + this.throwDir * (10f * this.owner.S) + Vector3.up * (4f * this.owner.S);
                // Eases yaw back to the starting heading, with Damp(5f, h) scaling the step by
                // frame time.
                this.owner.yaw = Mathf.LerpAngle(this.owner.yaw, this.y0, Destoroyah.Damp(5f, h));
                this.owner.twist = this.swing * 10f * (1f - q);
                this.owner.lean = 14f * (1f - q);
            }
        }

        private sealed class ThrowShake
        {
            public Vector3 c1;
            public TailThrow toss;
            public Action<float, float> shakeStep;

            internal void Shake(float q, float h)
            {
                // A sine with amplitude growing from 0.4 to 1.4. At q = 0.5, sin(13) ≈ 0.42 times
                // 0.9 gives about 0.38.
                float shake = Mathf.Sin(q * 26f) * (0.4f + q);
                // Shakes the grip sideways by shake * 0.5 * girth, lifts it by the absolute shake
                // so both directions rise, and rolls 12 degrees per unit of shake.
                this.toss.owner.GripDrive(this.c1 + this.toss.owner.Right * (shake * this.toss.girth * 0.5f) +
                    Vector3.up * (this.toss.girth * 0.15f * Mathf.Abs(shake)), 12f * shake, 0f, 0.5f);
                this.toss.owner.tailWhip = 0.6f + 0.4f * q;
                this.toss.owner.lean = -8f * q;
                this.toss.owner.crouch = 0.25f;
                this.toss.owner.headBusy = true;
                this.toss.owner.headLook = this.c1;
                this.toss.owner.TurnTo(this.c1, 60f, h);
            }
        }

        private sealed class ThrowDrag
        {
            public Vector3 start;
            public Vector3 side;
            public TailThrow toss;
            public Action<float, float> dragStep;

            internal void Drag(float q, float h)
            {
                // Two-stage pull. It reaches 0.45 by q = 0.4, holds until q = 0.55, then continues
                // to 1 by q = 1 once both Fx.SS terms saturate.
                float drag = Fx.SS(0f, 0.4f, q) * 0.45f + Fx.SS(0.55f, 1f, q) * 0.55f;
                // The grip is dragged up to 14 * S along side while held half a girth above start.
                var vec = this.start + this.side * (14f * this.toss.owner.S * drag) +
                    Vector3.up * (this.toss.girth * 0.5f);
                // side.x sets the sign and size of the rolling wobble.
                this.toss.owner.GripDrive(vec, this.side.x * 10f * Mathf.Sin(q * 6f), 0f, 0.9f);
                this.toss.owner.tailLift = 30f;
                this.toss.owner.TurnTo(vec, 60f, h);
                this.toss.owner.lean = -14f - 8f * Mathf.Sin(q * 9f);
                this.toss.owner.crouch = 0.4f;
                this.toss.owner.wingSpread = 1f;
                this.toss.owner.wingBeat = 0.5f;
                if (Destoroyah.Per(0.5f, h))
                {
                    var vec2 = this.toss.owner.OnGround(this.toss.owner.gripC);
                    Fx3D.DustPuff(vec2, 2.2f * this.toss.owner.S);
                    Chunks.Emit(ChunkKind.Rock, vec2, Vector3.up * 6f + Random.insideUnitSphere * 3f,
                        Vfx.Dust(vec2), Pal.Ink, 0.3f * this.toss.owner.S,
                        0.15f * this.toss.owner.S, 1.4f, 14f, 0.3f, this.toss.owner.groundY);
                }

                // Each frame has a chance of h * 3, so while h * 3 stays below 1 furrows average
                // about 3 per unit of time.
                if (Random.value < h * 3f)
                {
                    VfxKit.Furrow(this.toss.owner.OnGround(this.toss.owner.gripC), Vector3.up,
                        this.side, 4f * this.toss.owner.S, 1.6f * this.toss.owner.S);
                }
            }
        }

        private sealed class AirGrab
        {
            public Vector3 c0;
            public UnitRef t;
            public Destoroyah owner;
            public float girth;
            /// <summary>
            /// Start point of the dive, which Dive lerps away from.
            /// </summary>
            public Vector3 f0;
            public bool broke;
            /// <summary>
            /// Final height above ground that the lift climbs toward.
            /// </summary>
            public float top;
            public Vector3 g0;
            /// <summary>
            /// Value of q past which the grab breaks and Lift stops running.
            /// </summary>
            public float struggleAt;
            /// <summary>
            /// Point the head looks at during Release once the target is no longer alive.
            /// </summary>
            public Vector3 dropAt;
            public Action<float, float> approachStep;
            public Action<float, float> climbStep;
            public Action<float, float> diveStep;
            public Action<float, float> liftStep;
            public Action<float, float> releaseStep;

            internal void Approach(float q, float h)
            {
                this.c0 = Destoroyah.Foot(this.t);
                // Hovers above the target's foot by its girth plus 14 * S.
                this.owner.MoveTo(this.c0 + Vector3.up * (KaijuOps.Girth(this.t) + 14f * this.owner.S),
                    this.owner.FlySpeed, h, true);
                this.owner.wingBeat = 1f;
                this.owner.wingSpread = 1f;
                this.owner.headBusy = true;
                this.owner.headLook = Destoroyah.Aim(this.t);
            }

            internal void Climb(float q, float h)
            {
                this.owner.altWant = this.owner.FlyAlt * 0.6f;
                this.owner.wingBeat = 1f;
            }

            internal void Dive(float q, float h)
            {
                var vec = Destoroyah.Aim(this.t) +
                    Vector3.up * (this.girth + this.owner.RestAlt * 0.4f);
                // q * q makes the dive accelerate, so at q = 0.5 only 25% of the distance is
                // covered.
                this.owner.Place(Vector3.Lerp(this.f0, vec, q * q));
                this.owner.TurnTo(Destoroyah.Aim(this.t), 200f, h);
                this.owner.poseOwn = true;
                this.owner.pitchAdd = Mathf.Lerp(50f, 20f, q);
                // Both arms reach to either side of the target, offset by Side(i) * 0.6 * girth,
                // and their weight rises with q.
                for (int i = 0; i < 2; i++)
                {
                    this.owner.armAim[i] = Destoroyah.Aim(this.t) +
                        this.owner.Right * (Destoroyah.Side(i) * this.girth * 0.6f) +
                        Vector3.up * (this.girth * 0.3f);
                    this.owner.armW[i] = q;
                    this.owner.armSnap[i] = 1f;
                }

                this.owner.wingSpread = Mathf.Lerp(0.5f, 1f, Fx.SS(0.7f, 1f, q));
                this.owner.wingRaise = 40f * (1f - q);
            }

            internal void Lift(float q, float h)
            {
                // Once broke is set, the remaining frames of this phase leave the pose as the last
                // frame wrote it.
                if (this.broke)
                {
                    return;
                }

                // A short dip in the first 18% of the phase. It peaks at 0.5 * girth at q = 0.09
                // and is 0 from q = 0.18 on, because the clamp pins the sine at pi.
                float dip = Mathf.Sin(Mathf.Clamp01(q / 0.18f) * 3.14159274f) * this.girth * 0.5f;
                float climb = Mathf.Lerp(this.girth * 0.6f, this.top, Fx.SS(0.12f, 1f, q)) - dip;
                float bob = Mathf.Sin(q * 30f);
                // The grip keeps g0's horizontal position at climb height and drifts up to 4 * S
                // forward.
                var vec = new Vector3(this.g0.x, this.owner.groundY + climb, this.g0.z) +
                    this.owner.Fwd * (4f * this.owner.S * Fx.SS(0.3f, 1f, q));
                this.owner.GripDrive(vec, Mathf.Sin(q * 14f) * 6f, 0f, 0.4f);
                // The body sits above the grip by 0.7 * girth plus 0.35 * RestAlt, with a 0.6 * S
                // bob.
                this.owner.Place(vec + Vector3.up * (this.girth * 0.7f + this.owner.RestAlt * 0.35f +
                    bob * 0.6f * this.owner.S));
                this.owner.wingBeat = 1f;
                this.owner.wingSpread = 1f;
                this.owner.wingThrash = 0.3f * (1f - q);
                this.owner.poseOwn = true;
                this.owner.pitchAdd = 30f + 8f * bob;
                this.owner.headBusy = true;
                this.owner.headLook = this.owner.gripC + this.owner.Fwd * (6f * this.owner.S);
                if (Random.value < h * 3f)
                {
                    VfxKit.Downwash(this.owner.GroundPos, 0.8f, 2f * this.owner.S);
                }

                // Checked after the pose is applied, so the frame that crosses struggleAt still
                // draws the lift.
                if (q > this.struggleAt)
                {
                    this.broke = true;
                }
            }

            internal void Release(float q, float h)
            {
                // Steers velocity toward a backward drift of 6 * S, changing by at most 50 * S * h
                // per frame. It drops the vertical part and integrates the position directly.
                this.owner.vel = Vector3.MoveTowards(this.owner.vel,
                    -this.owner.Fwd * (6f * this.owner.S), 50f * this.owner.S * h);
                this.owner.vel.y = 0f;
                this.owner.pos = this.owner.pos + this.owner.vel * h;
                // Each frame sets the wanted altitude slightly above the current one, by 14 * S *
                // h, shrinking to nothing at q = 1.
                this.owner.altWant = this.owner.alt + 14f * this.owner.S * h * (1f - q);
                this.owner.wingBeat = 1f;
                this.owner.wingSpread = 1f;
                this.owner.poseOwn = true;
                this.owner.pitchAdd = -15f * (1f - q);
                this.owner.headBusy = true;
                this.owner.headLook = Destoroyah.Alive(this.t) ? Destoroyah.Aim(this.t) : this.dropAt;
            }
        }

        private sealed class AirPounce
        {
            public Vector3 from;
            public Vector3 head;
            public AirGrab grab;
            public Action<float, float> pounceStep;

            internal void Pounce(float q, float h)
            {
                // q * q makes the pounce accelerate toward a point 0.6 * RestAlt above head.
                this.grab.owner.Place(Vector3.Lerp(this.from,
                    this.head + Vector3.up * (this.grab.owner.RestAlt * 0.6f), q * q));
                this.grab.owner.poseOwn = true;
                this.grab.owner.pitchAdd = 40f;
                for (int i = 0; i < 2; i++)
                {
                    this.grab.owner.armAim[i] = this.head;
                    this.grab.owner.armW[i] = q;
                }

                this.grab.owner.wingSpread = 0.5f;
            }
        }

        private sealed class DrainBeam
        {
            public Destoroyah owner;
            public UnitRef t;
            /// <summary>
            /// Total share meant to pass to the target over the beam.
            /// </summary>
            public float frac;
            /// <summary>
            /// Running total already passed; Fire compares it with frac.
            /// </summary>
            public float given;
            public Action<float, float> chargeStep;
            public Action<float, float> fireStep;

            internal void Charge(float q, float h)
            {
                this.owner.headBusy = true;
                this.owner.headLook = Destoroyah.Aim(this.t);
                this.owner.OxyCharge(Destoroyah.Aim(this.t), q);
                this.owner.wingBeat = 0.8f;
                // Altitude is held at least 18 * S and is never lowered.
                this.owner.altWant = Mathf.Max(this.owner.alt, 18f * this.owner.S);
            }

            internal void Fire(float q, float h)
            {
                // If the target is gone, the beam falls back to the ground under the owner.
                Vector3 aim = Destoroyah.Alive(this.t) ? Destoroyah.Aim(this.t) :
                    this.owner.OnGround(this.owner.pos);
                this.owner.headBusy = true;
                this.owner.headLook = aim;
                this.owner.mouthK = 1f;
                this.owner.jawWant = 0.9f;
                this.owner.wingBeat = 0.8f;
                KaijuStatus.NoteBeam(this.owner.u);
                this.owner.DrawOxy(this.owner.Mouth, aim, 0.9f * this.owner.S, 1f, this.owner.beamKey);
                this.owner.BeamForce(this.owner.Mouth, aim, 0.9f * this.owner.S, h, null);
                // Passes frac at a rate of frac / 1.2 per unit of h. With frac 0.3 and h 0.02 that
                // is 0.005 per frame. The check happens before adding, so the final step can push
                // given past frac by up to one share.
                float share = this.frac * h / 1.2f;
                if (Destoroyah.Alive(this.t) && this.given < this.frac)
                {
                    this.owner.Share(this.t, share);
                    this.given += share;
                    this.owner.Oxy(this.t, 0, 30f * h);
                }

                if (Random.value < h * 6f)
                {
                    Fx.Blast(this.owner.OnGround(aim), 3f * this.owner.S, 8f);
                }
            }
        }

        private sealed class OxygenSweep
        {
            public Vector3 c;
            public UnitRef t;
            public Destoroyah owner;
            public float sweep;
            public Vector3 dir0;
            public float dist;
            public Dictionary<int, float> budget;
            public Action<float, float> chargeStep;
            public Action<float, float> fireStep;
            public Action<float, float> fadeStep;

            internal void Charge(float q, float h)
            {
                // Keeps the previous aim point when the target is no longer alive.
                this.c = Destoroyah.Alive(this.t) ? Destoroyah.Aim(this.t) : this.c;
                this.owner.TurnTo(this.c, 90f, h);
                this.owner.headBusy = true;
                this.owner.headLook = this.c + Vector3.up * (4f * this.owner.S * q);
                this.owner.OxyCharge(this.c, q);
                this.owner.roarK = 0.3f * q;
                this.owner.wingSpread = 1f;
                this.owner.wingRaise = 30f * q;
                this.owner.crouch = 0.3f * q;
                // Bolts become more likely as the charge builds, since the chance scales with q.
                if (Destoroyah.Per(q * 0.8f, h))
                {
                    Glyphs.Bolt(this.owner.Chest + Random.onUnitSphere * (5f * this.owner.S), this.owner.Mouth,
                        0.1f * this.owner.S, Pal.A(DePal.Magenta, 0.8f), DePal.Core, 0.8f * this.owner.S, 1, 0.06f, 0);
                }

                if (Destoroyah.Per(0.06f, h))
                {
                    Fx.Ring(this.owner.Mouth, Fx.Rot(this.owner.Fwd, Vector3.up),
                        (5f + 2f * q) * this.owner.S, 0.5f * this.owner.S, 0.25f,
                        Pal.A(DePal.Violet, 0.35f * q), true, true);
                }
            }

            internal void Fire(float q, float h)
            {
                // Sweeps the beam from -35 to +35 degrees about up, times sweep. A sweep of 1
                // covers 70 degrees, and a negative sweep reverses the direction.
                var vec = Quaternion.AngleAxis(Mathf.Lerp(-35f, 35f, q) * this.sweep, Vector3.up) * this.dir0;
                // The beam end lies on the ground at dist along the sweep, raised by half the
                // target's girth.
                var vec2 = this.owner.OnGround(this.owner.pos + vec * this.dist) + Vector3.up * (KaijuOps.Girth(this.t) * 0.5f);
                if (Destoroyah.Alive(this.t))
                {
                    // Pulls the end onto a living target while the sweep is near dir0. The weight
                    // is 1 at 0 degrees, 0.5 at 7 degrees and 0 from 14 degrees.
                    float t = 1f - Mathf.Clamp01(Mathf.Abs(Vector3.SignedAngle(this.dir0, vec, Vector3.up)) / 14f);
                    vec2 = Vector3.Lerp(vec2, Destoroyah.Aim(this.t), t);
                }

                this.owner.TurnTo(this.owner.pos + vec * 10f, 200f, h);
                this.owner.headBusy = true;
                this.owner.headLook = vec2;
                this.owner.mouthK = 1f;
                this.owner.jawWant = 1f;
                this.owner.eyeK = 1f;
                this.owner.charge = 1f;
                this.owner.lean = 10f;
                this.owner.roarK = 0.2f;
                KaijuStatus.NoteBeam(this.owner.u);
                var vec3 = this.owner.Mouth;
                this.owner.DrawOxy(vec3, vec2, 1.5f * this.owner.S * (0.95f + 0.1f * Mathf.Sin(Time.time * 50f)), 1f,
                    this.owner.beamKey);
                this.owner.BeamForce(vec3, vec2, 1.5f * this.owner.S, h, null);
                // Every living foe along the segment from mouth to beam end is checked on every
                // frame.
                for (int i = 0; i < this.owner.foes.Count; i++)
                {
                    var uw = this.owner.foes[i];
                    if (!Destoroyah.Alive(uw))
                    {
                        continue;
                    }

                    float segDist = Destoroyah.DistToSeg(Destoroyah.Aim(uw), vec3, vec2);
                    if (uw.Giant)
                    {
                        // Giants are hit only within their girth plus 2 * S of the segment.
                        if (segDist > KaijuOps.Girth(uw) + 2f * this.owner.S)
                        {
                            continue;
                        }

                        float spent;
                        // A foe id not yet in budget reads as 0 spent.
                        this.budget.TryGetValue(uw.id, out spent);
                        // Caps each giant's total at 0.2 * BreathK, paid at 0.2 * BreathK / 0.7
                        // per unit of h. With BreathK 1 and h 0.05, a frame gives min(0.2 - spent,
                        // 0.0143).
                        float amount = Mathf.Min(0.2f * this.owner.BreathK - spent,
                            0.2f * this.owner.BreathK * h / 0.7f);
                        if (amount > 0f)
                        {
                            this.budget[uw.id] = spent + amount;
                            this.owner.Share(uw, amount);
                            this.owner.Oxy(uw, Destoroyah.ZoneNear(uw, vec2), 45f * h);
                        }
                    }
                    else if (segDist < 3f * this.owner.S)
                    {
                        // Non-giants within 3 * S of the segment are vaporised.
                        this.owner.Vaporise(uw, 2000f);
                    }
                }

                if (Random.value < h * 14f)
                {
                    var vec4 = this.owner.OnGround(Vector3.Lerp(vec3, vec2, Random.Range(0.6f, 1f)));
                    Fx.Blast(vec4, 3f * this.owner.S, 10f);
                    Fx3D.DustPuff(vec4, 2f * this.owner.S);
                }

                ScreenFx.ShakeAt(this.owner.Chest, 0.6f, 0.1f);
                // Recoil pushes the body backward along the beam direction by 0.6 * S per unit of
                // h.
                this.owner.pos = this.owner.pos - vec * (0.6f * this.owner.S * h);
            }

            internal void Fade(float q, float h)
            {
                this.owner.mouthK = 1f - q;
                this.owner.jawWant = 0.6f * (1f - q);
                this.owner.wingRaise = 30f * (1f - q);
            }
        }

        private sealed class PincerDrain
        {
            public Vector3 c;
            public UnitRef t;
            public Destoroyah owner;
            /// <summary>
            /// Side multiplier for the tail wind-up, used the same way as xs in TailThrow.
            /// </summary>
            public float ps;
            public Vector3 hold;
            /// <summary>
            /// Gates the drain and lowers the grip resistance during Squeeze.
            /// </summary>
            public bool win;
            /// <summary>
            /// Drain progress from 0 to 1, advanced by h / length.
            /// </summary>
            public float drained;
            /// <summary>
            /// Amount of accumulated h needed to drain fully.
            /// </summary>
            public float length;
            public Action<float, float> approachStep;
            public Action<float, float> windStep;
            public Action<float, float> squeezeStep;
            public Action<float, float> releaseStep;

            internal void Approach(float q, float h)
            {
                this.c = Destoroyah.Aim(this.t);
                this.owner.TurnTo(this.c, 110f, h);
                this.owner.MoveTo(Destoroyah.Foot(this.t), this.owner.WalkSpeed * 0.4f, h, true);
                this.owner.TailWindPose(this.ps, q);
                this.owner.headBusy = true;
                this.owner.headLook = this.c;
                this.owner.jawWant = 0.5f * q;
                this.owner.eyeK = q;
            }

            internal void Wind(float q, float h)
            {
                this.owner.tailAim = this.owner.TailSweep(Destoroyah.Aim(this.t), this.ps, Fx.Out(q));
                this.owner.tailAimW = 1f;
                this.owner.tailSwing = this.ps * 40f * q;
                this.owner.twist = this.ps * 14f * q;
            }

            internal void Squeeze(float q, float h)
            {
                this.owner.GripDrive(this.hold,
                    Mathf.Sin(Time.time * 20f) * 4f * (1f - 0.6f * q), -8f, 0.7f);
                // With win set, resistance falls from 0.55 to 0.275. Without it, it falls from 1
                // to 0.5.
                this.owner.gripResist = (this.win ? 0.55f : 1f) * (1f - 0.5f * q);
                this.owner.tailLift = 25f;
                this.owner.tailSwing = this.ps * 35f;
                this.owner.headBusy = true;
                this.owner.headLook = this.hold;
                this.owner.jawWant = 0.6f;
                this.owner.eyeK = 1f;
                this.owner.charge = q;
                this.owner.mouthK = 0.4f * q;
                this.owner.wingSpread = 1f;
                this.owner.wingRaise = 20f * q;
                for (int i = 0; i < 2; i++)
                {
                    float roll = Random.value;
                    // Picks a random point from tp, clamped into range. A spark is emitted only
                    // when tp has entries.
                    int idx = Mathf.Clamp((int)((1f - roll) * (this.owner.tp.Length - 1)), 0,
                        this.owner.tp.Length - 1);
                    if (this.owner.tp.Length > 0)
                    {
                        Chunks.Emit(ChunkKind.Spark, this.owner.tp[idx],
                            (this.owner.Chest - this.owner.tp[idx]).normalized * 6f,
                            Destoroyah.Per(0.5f, h) ? DePal.Violet : Color.white, DePal.Magenta,
                            0.15f * this.owner.S, 0.03f, 0.4f, 0f, 0.2f, this.owner.groundY);
                    }
                }

                if (Destoroyah.Per(0.5f, h))
                {
                    Glyphs.Bolt(this.hold + Random.onUnitSphere * KaijuOps.Girth(this.t),
                        this.owner.PincerTip, 0.08f * this.owner.S, Pal.A(DePal.Magenta, 0.8f), DePal.Core,
                        0.5f * this.owner.S, 1, 0.05f, 0);
                }

                // Each frame adds step = h / length. With length 2 and h 0.02, step is 0.01, the
                // target receives 0.001 and energy rises by 0.0035 * maxEnergy, capped at
                // maxEnergy. Draining stops once drained reaches 1.
                if (this.win && this.drained < 1f)
                {
                    float step = h / this.length;
                    this.drained += step;
                    this.owner.Share(this.t, 0.1f * step);
                    this.owner.energy = Mathf.Min(this.owner.maxEnergy,
                        this.owner.energy + this.owner.maxEnergy * 0.35f * step);
                }
            }

            internal void Release(float q, float h)
            {
                this.owner.tailAimW = 1f - q;
                this.owner.charge = 1f - q;
                this.owner.mouthK = 0f;
            }
        }

        private sealed class Circling
        {
            public UnitRef t;
            public Destoroyah owner;
            public float side;
            public float standoff;
            public float height;
            public Action<float, float> circleStep;

            internal void Circle(float q, float h)
            {
                // Does nothing while the target is not alive.
                if (!Destoroyah.Alive(this.t))
                {
                    return;
                }

                var vec = this.owner.Lead(this.t, 0.6f);
                var vec2 = Destoroyah.Flat(this.owner.pos - vec);
                // Rotates the current bearing from the target by side * 35 * (1 - q) degrees.
                // Because this is applied to the live bearing each frame, the goal keeps leading
                // the body around the target. The angle shrinks to 0 by q = 1, leaving a straight
                // hold at standoff.
                var vec3 = Quaternion.Euler(0f, this.side * 35f * (1f - q), 0f) * vec2;
                var vec4 = vec + vec3 * this.standoff + Vector3.up * this.height;
                this.owner.MoveTo(vec4, this.owner.FlySpeed, h, true);
                this.owner.wingBeat = 1f;
                this.owner.wingSpread = 1f;
                this.owner.headBusy = true;
                this.owner.headLook = Destoroyah.Aim(this.t);
            }
        }

        private sealed class FlightPath
        {
            /// <summary>
            /// Optional live end point. When null, the fixed end is used.
            /// </summary>
            public Func<Vector3> endAt;
            public Vector3 end;
            public float accel;
            public Vector3 a;
            public Vector3 b1;
            public Vector3 b2;
            public Vector3 last;
            public bool first;
            public Vector3 lastV;
            public Destoroyah owner;
            public bool tuck;
            public Action<float, float> each;
            public Action<float, float> flyStep;

            internal void Fly(float q, float h)
            {
                Vector3 endNow = this.endAt != null ? this.endAt() : this.end;
                // How far the live end has moved from the stored end. It shifts the control points
                // by 30% and 80% so the curve bends toward the new end.
                Vector3 moved = endNow - this.end;
                // A positive accel eases in as q^(1 + accel), a negative accel eases out, and 0 is
                // linear. At q = 0.5, accel 1 gives 0.25 and accel -1 gives 0.75.
                float progress = (this.accel > 0f) ? Mathf.Pow(q, 1f + this.accel) :
                    ((this.accel < 0f) ? (1f - Mathf.Pow(1f - q, 1f - this.accel)) : q);
                Vector3 p = Destoroyah.Bez(this.a, this.b1 + moved * 0.3f,
                    this.b2 + moved * 0.8f, endNow, progress);
                // Velocity and acceleration come from finite differences. h is floored at 0.0001
                // so a zero frame time cannot divide by zero.
                Vector3 vel = (p - this.last) / Mathf.Max(h, 0.0001f);
                // On the first frame there is no earlier velocity, so acceleration is zero.
                Vector3 acc = this.first ? Vector3.zero : (vel - this.lastV) / Mathf.Max(h, 0.0001f);
                this.first = false;
                this.last = p;
                this.lastV = vel;
                this.owner.Place(p);
                Vector3 flatVel = new Vector3(vel.x, 0f, vel.z);
                // Turns only when horizontal speed exceeds S, which avoids jitter while hovering.
                if (flatVel.sqrMagnitude > 1f * this.owner.S * this.owner.S)
                {
                    this.owner.TurnTo(this.owner.P3 + flatVel, 360f, h);
                }

                float lateral = Vector3.Dot(acc, this.owner.Right);
                // Banks against lateral acceleration, clamped to ±45 degrees. A lateral value of
                // -3 * S gives a target of 6 degrees, damped in over frames.
                this.owner.bankAdd = Mathf.Lerp(this.owner.bankAdd,
                    Mathf.Clamp(-lateral / (3f * this.owner.S) * 6f, -45f, 45f), Destoroyah.Damp(6f, h));
                float speed = vel.magnitude;
                // Vertical share of velocity; below -0.2 counts as diving. Dividing by at least 1
                // keeps slow motion from reading as a steep dive.
                float vert = vel.y / Mathf.Max(1f, speed);
                if (this.tuck)
                {
                    // With tuck set, a dive folds the wings from 1 toward 0.35, nearly stops
                    // beating and raises them up to 25 degrees by progress.
                    this.owner.wingSpread = ((vert < -0.2f) ? Mathf.Lerp(1f, 0.35f, Fx.SS(0.2f, 0.8f, progress)) : 1f);
                    this.owner.wingBeat = ((vert < -0.2f) ? 0.1f : 1f);
                    this.owner.wingRaise = ((vert < -0.2f) ? (25f * progress) : 0f);
                }

                // Streaks appear only above 1.6 * FlySpeed, from a randomly chosen wingtip.
                if (speed > this.owner.FlySpeed * 1.6f &&
                    Destoroyah.Per(0.35f, h))
                {
                    Chunks.Emit(ChunkKind.Streak,
                        this.owner.WingTip((Random.value < 0.5f) ? 0 : 1), -vel * 0.15f,
                        new Color(1f, 1f, 1f, 0.22f),
                        new Color(1f, 1f, 1f, 0f), 0.35f * this.owner.S * Mathf.Max(0.5f, this.owner.Girth01),
                        0.2f * this.owner.S, 0.25f, 0f, 1f, float.NaN);
                }

                // The optional callback runs last, so it can override the pose set above.
                if (this.each != null)
                {
                    this.each(q, h);
                }
            }
        }

        private sealed partial class BankTurn
        {
            public Destoroyah owner;
            public Vector3 v0;
            public float a0;
            public float strength;
            public float roll;
            public Action<float, float> bankStep;
        }
    }
}
