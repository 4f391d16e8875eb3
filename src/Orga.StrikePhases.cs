/*
 * Runs Orga's melee strikes, grabs, dodges and borrowed breath beam as chains of timed phases.
 * Each nested move object keeps the state for one move and exposes phase methods taking (q, h): q
 * is used as progress through the phase from 0 to 1, and h as a time step multiplied into speeds
 * and countdowns. The phase methods return nothing; they overwrite owner's shared pose fields
 * (lean, crouch, pitch, twist, roll, armAim, armW, fist, headLook, jawWant, roarK) and call owner
 * helpers such as MoveBy, TurnTo, Hold and Hurt. Several fields are read here but never assigned
 * here, so they must be filled before the phase that reads them runs. Moves that hit crowds read
 * owner.caught right after SmallIn, and they keep their own hit list so each unit is struck at
 * most once per move.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace FennoVio
{
    internal partial class Orga : MonoBehaviour, IKaiju, IBeamEvader, IClashRole, IClashSwatter
    {
        // Two-armed overhead slam: raise both arms, drive them down onto the target, recover.
        private sealed class SlamMove
        {
            public Orga owner;
            public UnitRef t;
            /// <summary>
            /// Overwritten on every WindUp call with the target's foot position, so after the
            /// wind-up it holds the last position seen; no method in this class reads it.
            /// </summary>
            public Vector3 target0;
            /// <summary>
            /// Strike reads this as the end point of the arm sweep, but nothing in this class
            /// assigns it, so it must be set before Strike runs.
            /// </summary>
            public Vector3 hitP;
            /// <summary>
            /// Delegate slots with the same (q, h) shape as the phase methods; this class neither
            /// fills nor calls them.
            /// </summary>
            public Action<float, float> windUpStep;
            public Action<float, float> strikeStep;
            public Action<float, float> recoverStep;

            /// <summary>
            /// a eases from 0 to 1 over the phase. At a = 1 the pose is lean -20, crouch -0.5 and
            /// pitch -6, so the body rears back while it keeps turning toward the target's foot.
            /// </summary>
            internal void WindUp(float q, float h)
            {
                owner.TurnTo(Orga.Foot(t), 120f, h);
                float a = Fx.SS(0f, 1f, q);
                owner.lean = Mathf.Lerp(6f, -20f, a);
                owner.crouch = -0.5f * a;
                owner.pitch = -6f * a;
                for (int i = 0; i < 2; i++)
                {
                    // Both arms are raised 7.2 up, 1.2 back and 0.8 to either side of owner.C, all
                    // scaled by owner.S; index 0 takes the -right side.
                    owner.armAim[i] = owner.C + (Vector3.up * 7.2f + owner.right * (i == 0 ? -0.8f : 0.8f) - owner.fwd * 1.2f) * owner.S;
                    // An arm whose ArmOk check fails gets weight 0, so a lost arm drops out of the
                    // pose while the other still follows a.
                    owner.armW[i] = owner.ArmOk(i) ? a : 0f;
                    owner.fist[i] = 1f;
                }
                owner.headLook = Orga.Aim(t) + Vector3.up * (4f * owner.S);
                owner.jawWant = 0.4f * a;
                owner.tailLift = -10f * a;
                target0 = Orga.Foot(t);
            }

            internal void Strike(float q, float h)
            {
                // Squaring q makes the slam start slow and speed up. At q = 0.5, a = 0.25, so lean
                // = -20 + 68 * 0.25 = -3, still well short of the final 48.
                float a = q * q;
                owner.lean = Mathf.Lerp(-20f, 48f, a);
                owner.crouch = Mathf.Lerp(-0.5f, 1.1f, a);
                owner.pitch = 0f;
                // The forward drift is 6 * S per unit of h, so it does not depend on q.
                owner.MoveBy(owner.fwd * (6f * owner.S * h), false);
                for (int i = 0; i < 2; i++)
                {
                    // Each arm travels from the overhead point to 1.2 * S above hitP, spread 0.9 *
                    // S to either side, so the fists land beside the impact point.
                    owner.armAim[i] = Vector3.Lerp(owner.C + (Vector3.up * 7.2f - owner.fwd * 1.2f) * owner.S, hitP + Vector3.up * (1.2f * owner.S) + owner.right * ((i == 0 ? -0.9f : 0.9f) * owner.S), a);
                    owner.armW[i] = owner.ArmOk(i) ? 1f : 0f;
                }
            }

            internal void Recover(float q, float h)
            {
                // a runs from 1 down to 0. The lean blend starts at 48 and the crouch at 1.1,
                // which are Strike's end values, so recovery continues from where the slam ended.
                // Halfway through, a = 0.5 gives lean 27.
                float a = 1f - Fx.SS(0f, 1f, q);
                owner.lean = 48f * a + 6f * (1f - a);
                owner.crouch = 1.1f * a;
                for (int i = 0; i < 2; i++)
                {
                    owner.armW[i] = owner.ArmOk(i) ? a : 0f;
                }
            }
        }

        // Lunging bite: rear back, snap forward, chew, let go.
        private sealed class BiteMove
        {
            public Orga owner;
            public UnitRef t;
            /// <summary>
            /// The gap the lunge closes; Lunge turns it into a speed.
            /// </summary>
            public float closeBy;
            /// <summary>
            /// Lunge points the head here, but this class does not set it.
            /// </summary>
            public Vector3 bitAt;
            public Action<float, float> aimStep;
            public Action<float, float> lungeStep;
            public Action<float, float> chewStep;
            public Action<float, float> releaseStep;

            internal void Aim(float q, float h)
            {
                owner.TurnTo(Orga.Foot(t), 150f, h);
                float a = Fx.SS(0f, 1f, q);
                // A negative reach draws the head back before the snap forward.
                owner.headReach = -0.6f * a;
                owner.lean = Mathf.Lerp(6f, -4f, a);
                owner.headLook = Orga.Aim(t) + Vector3.up * (6f * owner.S * a);
                owner.jawWant = 0.9f * a;
                owner.crouch = 0.3f * a;
            }

            internal void Lunge(float q, float h)
            {
                float a = Fx.Out(q);
                owner.headReach = Mathf.Lerp(-0.6f, 1.2f, a);
                owner.lean = Mathf.Lerp(-4f, 26f, a);
                // Speed is closeBy / (0.15 + 0.02 * closeBy / S), so longer gaps allow more time.
                // Example: closeBy 10 and S 1 give 10 / 0.35 ≈ 28.6 per unit of h. As the gap
                // grows the speed approaches 50 * S, and a zero gap gives no movement.
                owner.MoveBy(owner.fwd * (closeBy / (0.15f + 0.02f * closeBy / owner.S) * h), false);
                owner.headLook = bitAt;
                owner.jawWant = 1f;
            }

            internal void Chew(float q, float h)
            {
                owner.jawWant = 0.15f;
                owner.headLook = Orga.Aim(t);
                // spasmYaw is added to, not set, so the jitter builds up over calls. Its sign
                // flips as q advances through sin(40q).
                owner.spasmYaw += Mathf.Sin(q * 40f) * 2f;
            }

            internal void Release(float q, float h)
            {
                // The fall-off is linear, not eased. Reach and lean start from 1.2 and 26, the
                // values Lunge reaches when its a is 1.
                float a = 1f - q;
                owner.headReach = 1.2f * a;
                owner.lean = 26f * a + 6f * (1f - a);
                owner.jawWant = 0.1f;
            }
        }

        // Held in the jaws: lift the victim, then shake it side to side.
        private sealed class ShakeMove
        {
            public Orga owner;
            public UnitRef t;
            /// <summary>
            /// Scales where the victim is held: 0.8 of it along headDir and 0.5 of it below the
            /// mouth. The arms are spread 1.1 times it.
            /// </summary>
            public float rad;
            /// <summary>
            /// Countdown in h units between effect bursts in Shake.
            /// </summary>
            public float fx;
            public Action<float, float> liftStep;
            public Action<float, float> shakeStep;

            internal void Lift(float q, float h)
            {
                float a = Fx.SS(0f, 1f, q);
                owner.jawWant = 0.25f;
                owner.headReach = 0.9f;
                owner.lean = Mathf.Lerp(26f, 4f, a);
                owner.crouch = Mathf.Lerp(0.6f, 0.1f, a);
                owner.headLook = owner.HeadPos + owner.fwd * (10f * owner.S) + Vector3.up * (5f * owner.S * a);
                // The hold point hangs below and ahead of the mouth. The third Hold argument ramps
                // from 0 to 30 with the lift, so Shake's values continue from 30.
                owner.Hold(t, owner.Mouth + owner.headDir * (rad * 0.8f) - Vector3.up * (rad * 0.5f), 30f * a, 0f);
                for (int i = 0; i < 2; i++)
                {
                    // The arms close in on either side of the victim, 1.1 * rad out, at up to 0.8
                    // weight.
                    owner.armAim[i] = Orga.Aim(t) + owner.right * ((i == 0 ? -1f : 1f) * rad * 1.1f);
                    owner.armW[i] = owner.ArmOk(i) ? 0.8f * a : 0f;
                    owner.fist[i] = 0.3f;
                }
            }

            internal void Shake(float q, float h)
            {
                // sin(5πq) makes 2.5 full swings per phase and is back at 0 when q = 1, so twist
                // and roll end at zero.
                float a = Mathf.Sin(q * Mathf.PI * 5f);
                owner.jawWant = 0.2f;
                owner.headReach = 0.9f;
                owner.twist = a * 26f;
                owner.roll = a * 6f;
                // The head target swings up to 75 degrees left and right about the up axis, 12 * S
                // out from owner.C and 6 * S up.
                owner.headLook = owner.C + Quaternion.Euler(0f, a * 75f, 0f) * owner.fwd * (12f * owner.S) + Vector3.up * (6f * owner.S);
                // The third Hold argument swings between 30 - 70 = -40 and 30 + 70 = 100 in step
                // with the shake.
                owner.Hold(t, owner.Mouth + owner.headDir * (rad * 0.8f) - Vector3.up * (rad * 0.5f), 30f + a * 70f, 0f);
                for (int i = 0; i < 2; i++)
                {
                    owner.armW[i] = 0.3f;
                }
                // fx counts down by h and is reset to 0.12, so bursts come about once per 0.12 of
                // summed h however often Shake is called. If fx starts at 0, the first call fires
                // at once.
                fx -= h;
                if (fx <= 0f)
                {
                    fx = 0.12f;
                    Chunks.Emit(ChunkKind.Blood, owner.Mouth, Random.insideUnitSphere * 5f, OrPal.Flesh, OrPal.Tissue, 0.2f * owner.S, 0.05f, 0.7f, 18f, 0.5f, owner.groundY);
                    Fx3D.DustPuff(owner.OnGround(owner.pos + Random.insideUnitSphere * (3f * owner.S)) + Vector3.up * 0.3f, 2f * owner.S * Titans.Smoke);
                    ScreenFx.Shake(0.5f, 0.1f);
                }
            }
        }

        // Thrashing with the head, spraying blood.
        private sealed class ThrashMove
        {
            /// <summary>
            /// Grows by 900 per unit of h; Thrash itself never reads it.
            /// </summary>
            public float spin;
            public Orga owner;
            public Action<float, float> thrashStep;

            internal void Thrash(float q, float h)
            {
                spin += h * 900f;
                owner.jawWant = 0.12f;
                owner.headReach = 0.8f;
                // sin(6πq) gives three full swings per phase and ends at 0 when q = 1.
                owner.twist = Mathf.Sin(q * Mathf.PI * 6f) * 22f;
                owner.headLook = owner.C + Quaternion.Euler(0f, Mathf.Sin(q * Mathf.PI * 6f) * 70f, 0f) * owner.fwd * (12f * owner.S) + Vector3.up * (5f * owner.S);
                // A 30% chance per call, so the amount of blood depends on how often Thrash is
                // called, unlike ShakeMove's timer.
                if (Random.value < 0.3f)
                {
                    Chunks.Emit(ChunkKind.Blood, owner.Mouth, Random.insideUnitSphere * 5f, OrPal.Flesh, OrPal.Tissue, 0.15f * owner.S, 0.04f, 0.6f, 18f, 0.5f, owner.groundY);
                }
            }
        }

        // Stomp with one leg: raise it, bring it down, settle.
        private sealed class StompMove
        {
            /// <summary>
            /// The leg being moved; Raise and Stomp write its cur position directly.
            /// </summary>
            public Orga.Limb limb;
            public Vector3 from;
            public Vector3 down;
            public Orga owner;
            public int side;
            public Action<float, float> raiseStep;
            public Action<float, float> stompStep;
            public Action<float, float> settleStep;

            internal void Raise(float q, float h)
            {
                float a = Fx.SS(0f, 1f, q);
                // The foot slides from 'from' toward 'down' while rising 4.2 * S * a, so at a = 1
                // it sits straight above 'down', exactly where Stomp starts.
                limb.cur = Vector3.Lerp(from, down, a) + Vector3.up * (4.2f * owner.S * a);
                owner.lean = -6f * a;
                // Side 0 rolls +8 and any other side rolls -8, tilting the body off the raised
                // leg.
                owner.roll = (side == 0 ? 8f : -8f) * a;
                owner.crouch = 0.2f;
            }

            internal void Stomp(float q, float h)
            {
                // Squaring q makes the drop accelerate, so the foot is still high at q = 0.5 (75%
                // of the height left) and lands at q = 1.
                limb.cur = Vector3.Lerp(down + Vector3.up * (4.2f * owner.S), down, q * q);
            }

            internal void Settle(float q, float h)
            {
                // The roll is undone linearly from Raise's ±8 to 0, while lean moves toward 6.
                owner.roll = (side == 0 ? 8f : -8f) * (1f - q);
                owner.lean = 6f * q;
            }
        }

        // Tail sweep: coil, swing through everything small along the tail, return.
        private sealed class TailSweepMove
        {
            public Orga owner;
            /// <summary>
            /// Every angle and the push direction in this move are multiplied by sg, so its sign
            /// mirrors the whole sweep.
            /// </summary>
            public float sg;
            /// <summary>
            /// Units already struck in this sweep. It persists across calls, so each unit is hurt
            /// and flung at most once even if it is caught at several sample points or frames.
            /// </summary>
            public List<UnitRef> hit;
            public Action<float, float> coilStep;
            public Action<float, float> sweepStep;
            public Action<float, float> returnStep;

            internal void Coil(float q, float h)
            {
                float a = Fx.SS(0f, 1f, q);
                owner.tailSwing = -sg * 40f * a;
                owner.twist = sg * 14f * a;
                owner.crouch = 0.4f * a;
                owner.tailLift = 10f * a;
            }

            internal void Sweep(float q, float h)
            {
                float a = Fx.SS(0f, 1f, q);
                // Sweep starts at Coil's end values (tail -40 * sg, twist 14 * sg) and swings
                // through to 110 * sg and -30 * sg.
                owner.tailSwing = Mathf.Lerp(-sg * 40f, sg * 110f, a);
                owner.twist = Mathf.Lerp(sg * 14f, -sg * 30f, a);
                // The body also spins at 120 per unit of h, opposite to sg.
                owner.yaw += -sg * 120f * h;
                Vector3 tip = owner.TailTip;
                Vector3 mid = owner.TailMid;
                // Three sample points along the tail: i / 2 gives 0, 0.5 and 1, which are the mid
                // point, halfway, and the tip.
                for (int i = 0; i < 3; i++)
                {
                    Vector3 p = Vector3.Lerp(mid, tip, i / 2f);
                    // owner.caught is owner-wide scratch that SmallIn fills for each sample point.
                    // It is read right away, before the next sample refills it.
                    owner.SmallIn(p, 3.2f * owner.S, owner.caught, 30);
                    for (int j = 0; j < owner.caught.Count; j++)
                    {
                        UnitRef u = owner.caught[j];
                        if (!hit.Contains(u))
                        {
                            hit.Add(u);
                            // Crossing up with the offset from the body gives a horizontal
                            // direction at right angles to the tail. Scaled by sg, it knocks units
                            // along the swing.
                            Vector3 push = Vector3.Cross(Vector3.up, p - owner.pos).normalized * sg;
                            owner.Hurt(u, owner.Dmg(260f), Vector3.zero);
                            Hydra.Fling(u, push * 30f + Vector3.up * 14f);
                            Crater.Track(u, Hydra.SizeOf(u));
                        }
                    }
                }
                // Dust has a 50% chance per call, at the ground under the tail tip.
                if (Random.value < 0.5f)
                {
                    Fx3D.DustPuff(owner.OnGround(tip) + Vector3.up * 0.4f, 2.2f * owner.S * Titans.Smoke);
                }
            }

            internal void Return(float q, float h)
            {
                // Tail and twist unwind linearly from Sweep's end values to 0. The crouch also
                // drops from 0.4, which Coil set and Sweep left unchanged.
                owner.tailSwing = sg * 110f * (1f - q);
                owner.twist = -sg * 30f * (1f - q);
                owner.crouch = 0.4f * (1f - q);
            }
        }

        // Pounce: crouch, leap, slide to a stop, pin the target down.
        private sealed class PounceMove
        {
            public Orga owner;
            public UnitRef t;
            /// <summary>
            /// Direction for both Leap and Slide; this class does not set it.
            /// </summary>
            public Vector3 jumpDir;
            /// <summary>
            /// Leap speed is proportional to this value, at 0.35 of it per unit of h.
            /// </summary>
            public float across;
            /// <summary>
            /// Slide's starting speed, which falls to 0 by the end of the phase.
            /// </summary>
            public float carry;
            /// <summary>
            /// Running total of the distance Slide has asked MoveBy for; it must start at 0 to
            /// measure one slide.
            /// </summary>
            public float slid;
            public Action<float, float> crouchStep;
            public Action<float, float> leapStep;
            public Action<float, float> slideStep;
            public Action<float, float> pinStep;

            internal void Crouch(float q, float h)
            {
                owner.TurnTo(Orga.Foot(t), 120f, h);
                float a = Fx.SS(0f, 1f, q);
                owner.crouch = 1.6f * a;
                owner.lean = 30f * a;
                owner.pitch = 6f * a;
                owner.tailLift = 18f * a;
                for (int i = 0; i < 2; i++)
                {
                    // The arms are drawn back and down behind each shoulder, ±1.8 * S sideways,
                    // like limbs loading for the jump.
                    owner.armAim[i] = owner.Shoulder(i) + (-owner.fwd * 3.2f - Vector3.up * 2.2f + owner.right * (i == 0 ? -1.8f : 1.8f)) * owner.S;
                    owner.armW[i] = owner.ArmOk(i) ? a : 0f;
                    owner.fist[i] = 1f;
                }
                owner.headLook = Orga.Aim(t);
                owner.jawWant = 0.35f * a;
                // Only in the last 20% of the crouch does a random ±0.6 get added to spasmRoll
                // each call, building a tremble before the leap.
                if (q > 0.8f)
                {
                    owner.spasmRoll += Random.Range(-0.6f, 0.6f);
                }
            }

            internal void Leap(float q, float h)
            {
                // The crouch goes from 1.6 to -0.3, so the body straightens past neutral during
                // the leap.
                owner.crouch = Mathf.Lerp(1.6f, -0.3f, q);
                owner.lean = Mathf.Lerp(30f, 14f, q);
                owner.MoveBy(jumpDir * (across * 0.35f * h), true);
                for (int i = 0; i < 2; i++)
                {
                    owner.armAim[i] = owner.Shoulder(i) + (owner.fwd * 1f + Vector3.up * 2f + owner.right * (i == 0 ? -1.4f : 1.4f)) * owner.S;
                }
            }

            internal void Slide(float q, float h)
            {
                // Speed decays with the square of what is left of the phase: at q = 0.5 it is
                // carry / 4, and at q = 1 it is 0.
                float a = carry * (1f - q) * (1f - q);
                owner.MoveBy(jumpDir * (a * h), true);
                slid += a * h;
                if (Random.value < 0.5f)
                {
                    VfxKit.Furrow(owner.OnGround(owner.pos), Vector3.up, jumpDir, 2f * owner.S, 1.6f * owner.S);
                }
                owner.pitch = 8f * (1f - q);
            }

            internal void Pin(float q, float h)
            {
                // The target is held 1.2 * S above the ground point under its foot, with 90 as the
                // third Hold argument.
                owner.Hold(t, owner.OnGround(Orga.Foot(t)) + Vector3.up * (1.2f * owner.S), 90f, 0f);
            }
        }

        // Charged electric punch: charge the fist, dash, drive through, uppercut.
        private sealed class ChargePunchMove
        {
            public Orga owner;
            public UnitRef t;
            public float sg;
            /// <summary>
            /// Arm index, 0 or 1, into armAim, armW and fist; only this arm is posed in this move.
            /// </summary>
            public int side;
            /// <summary>
            /// Drive moves along this fixed direction instead of the current forward, so turning
            /// during Drive does not bend its path.
            /// </summary>
            public Vector3 dir;
            public Action<float, float> chargeStep;
            public Action<float, float> dashStep;
            public Action<float, float> driveStep;
            public Action<float, float> uppercutStep;

            internal void Charge(float q, float h)
            {
                owner.TurnTo(Orga.Foot(t), 200f, h);
                owner.twist = sg * 34f * q;
                owner.lean = 10f;
                owner.crouch = 0.6f;
                owner.armAim[side] = owner.Shoulder(side) + (owner.right * (sg * 2f) - owner.fwd * 3.4f) * owner.S;
                owner.armW[side] = 1f;
                owner.fist[side] = 1f;
                // The effect key is GetInstanceID() * 8 plus 3; BeamMove uses plus 6. With offsets
                // below 8, keys differ between effects and between Orga instances.
                VfxKit.Charge(owner.HandPos(side), owner.fwd, q, 0.6f * owner.S, BeamStyle.Electric, owner.GetInstanceID() * 8 + 3);
                owner.headLook = Orga.Aim(t);
            }

            internal void Dash(float q, float h)
            {
                owner.twist = Mathf.Lerp(sg * 34f, -sg * 26f, q);
                owner.lean = 30f;
                // Dash moves 14 * S per unit of h along the current forward while the fist tracks
                // the target's aim point.
                owner.MoveBy(owner.fwd * (14f * owner.S * h), false);
                owner.armAim[side] = Orga.Aim(t);
            }

            internal void Drive(float q, float h)
            {
                // Speed starts at 17 * S and tapers linearly to 70% of that (1 - 0.3) by q = 1.
                owner.MoveBy(dir * (17f * owner.S * h * (1f - q * 0.3f)), false);
                owner.lean = 24f;
                owner.twist = 0f;
                owner.armW[side] = 0.5f;
                owner.headLook = Orga.Aim(t);
            }

            internal void Uppercut(float q, float h)
            {
                owner.crouch = 0.9f * (1f - q);
                owner.lean = Mathf.Lerp(30f, -16f, q);
                // The fist rises from 2 * S above the ground under the target's foot to 5 * S
                // above its aim point.
                owner.armAim[side] = Vector3.Lerp(owner.OnGround(Orga.Foot(t)) + Vector3.up * (2f * owner.S), Orga.Aim(t) + Vector3.up * (5f * owner.S), q);
                owner.armW[side] = 1f;
            }
        }

        // Tumbling roll that ends clawing into the ground.
        private sealed class TumbleMove
        {
            /// <summary>
            /// Total distance of the tumble, scaled by Fx.Out(q) in Tumble.
            /// </summary>
            public float dist;
            public float moved;
            public Orga owner;
            public Vector3 dir;
            public float fx;
            public int side;
            /// <summary>
            /// The ground point the free hand claws at in Claw; this class does not set it.
            /// </summary>
            public Vector3 g;
            public Action<float, float> tumbleStep;
            public Action<float, float> clawStep;

            internal void Tumble(float q, float h)
            {
                // Each call moves only the difference between the distance due by now, dist *
                // Fx.Out(q), and the distance already moved. That keeps the total on that curve
                // however h varies, provided moved starts at 0.
                float a = dist * Fx.Out(q) - moved;
                moved += a;
                owner.MoveBy(dir * a, true);
                // q / 0.7 clamped to 1 makes pitch peak at 40 when q = 0.35 and fall back to 0
                // from q = 0.7 onward.
                owner.pitch = 40f * Mathf.Sin(Mathf.Clamp01(q / 0.7f) * Mathf.PI);
                // The roll wobbles with sin(9q), and its size shrinks with (1 - q), reaching 0 at
                // the end.
                owner.roll = 55f * Mathf.Sin(q * 9f) * (1f - q);
                owner.crouch = 1.2f;
                owner.lean = 30f;
                fx -= h;
                if (fx <= 0f)
                {
                    // A 0.06 countdown, half ShakeMove's, so dust comes about twice as often.
                    fx = 0.06f;
                    Fx3D.DustPuff(owner.OnGround(owner.C) + Vector3.up * 0.4f, 3f * owner.S * Titans.Smoke);
                }
            }

            internal void Claw(float q, float h)
            {
                owner.armAim[side] = g + Vector3.up * (1f * owner.S);
                owner.armW[side] = 1f;
                // A fist value of 0 opens the hand for clawing; elsewhere 1 is used for a closed
                // strike.
                owner.fist[side] = 0f;
                // The slide slows linearly from 4 * S per unit of h to 0 as the claws bite.
                owner.MoveBy(dir * (4f * owner.S * (1f - q) * h), true);
                if (Random.value < 0.6f)
                {
                    Fx3D.DustPuff(g + Vector3.up * 0.3f, 2f * owner.S * Titans.Smoke);
                }
            }
        }

        // Eases the pose from its saved values back to neutral.
        private sealed class EaseMove
        {
            public Orga owner;
            /// <summary>
            /// Pose values saved when the ease begins. In order they are lean, crouch, twist, roll,
            /// and the weights of arm 0 and arm 1.
            /// </summary>
            public float l0;
            public float c0;
            public float t0;
            public float r0;
            public float a0;
            public float a1;
            public Action<float, float> easeStep;

            internal void Ease(float q, float h)
            {
                // a runs from 1 to 0. At q = 0 the pose equals the saved values; at q = 1 it is
                // lean 6, crouch 0.15, and no twist, roll or arm weight.
                float a = 1f - Fx.SS(0f, 1f, q);
                owner.lean = Mathf.Lerp(6f, l0, a);
                owner.crouch = Mathf.Lerp(0.15f, c0, a);
                owner.twist = t0 * a;
                owner.roll = r0 * a;
                owner.armW[0] = a0 * a;
                owner.armW[1] = a1 * a;
                owner.jawWant = 0.1f;
                // The roar is cut at once rather than eased.
                owner.roarK = 0f;
            }
        }

        // Grab and throw: reach, scoop, lift overhead, roar, turn, toss and smash.
        private sealed class GrabThrowMove
        {
            public Orga owner;
            public UnitRef t;
            public float sg;
            public int side;
            public float lungeDist;
            public float moved;
            public Vector3 dir;
            /// <summary>
            /// When true, Scoop skips gathering small units into the hand.
            /// </summary>
            public bool titan;
            /// <summary>
            /// The unit Turn faces before the throw.
            /// </summary>
            public UnitRef other;
            /// <summary>
            /// The start and peak points of the toss; this class does not set them.
            /// </summary>
            public Vector3 hold0;
            public Vector3 top;
            /// <summary>
            /// Arm index for the free hand that hits the thrown foe in Smash. It may equal side.
            /// </summary>
            public int other2;
            public Action<float, float> reachStep;
            public Action<float, float> scoopStep;
            public Action<float, float> liftStep;
            public Action<float, float> roarStep;
            public Action<float, float> turnStep;
            public Action<float, float> tossStep;
            public Action<float, float> smashStep;

            internal void Reach(float q, float h)
            {
                owner.TurnTo(Orga.Foot(t), 160f, h);
                float a = Fx.SS(0f, 1f, q);
                owner.twist = sg * 30f * a;
                owner.crouch = 0.6f * a;
                owner.lean = 14f * a;
                // The reaching arm goes 4 * S out to its own side, 1 * S forward and 3 * S down
                // from the shoulder, with the hand open.
                owner.armAim[side] = owner.Shoulder(side) + (owner.right * (sg * 4f) + owner.fwd * 1f - Vector3.up * 3f) * owner.S;
                owner.armW[side] = a;
                owner.fist[side] = 0f;
                owner.headLook = Orga.Aim(t);
            }

            internal void Scoop(float q, float h)
            {
                float a = Fx.SS(0f, 1f, q);
                // This uses the same running-difference step as TumbleMove.Tumble, so the lunge
                // covers lungeDist overall as long as moved starts at 0.
                float step = lungeDist * Fx.Out(q) - moved;
                moved += step;
                owner.MoveBy(dir * step, false);
                owner.twist = Mathf.Lerp(sg * 30f, -sg * 30f, a);
                owner.lean = 26f;
                // The hand sweeps around the up axis from 70 degrees to one side of forward to 30
                // degrees to the other, 8 * S out from owner.C and 4.5 * S below it.
                Vector3 hand = owner.C + Quaternion.AngleAxis(Mathf.Lerp(sg * 70f, -sg * 30f, a), Vector3.up) * owner.fwd * (8f * owner.S) - Vector3.up * (4.5f * owner.S);
                owner.armAim[side] = hand;
                owner.armW[side] = 1f;
                if (!titan)
                {
                    owner.SmallIn(owner.HandPos(side), 4.5f * owner.S, owner.caught, 20);
                    // owner.handful is owner state shared across calls, capped at 20 units. Each
                    // unit is hurt once, with Dmg(80), when it is first added; units past the cap
                    // are neither added nor hurt.
                    for (int i = 0; i < owner.caught.Count && owner.handful.Count < 20; i++)
                    {
                        if (!owner.handful.Contains(owner.caught[i]))
                        {
                            owner.handful.Add(owner.caught[i]);
                            owner.Hurt(owner.caught[i], owner.Dmg(80f), Vector3.zero);
                        }
                    }
                }
                if (Random.value < 0.5f)
                {
                    Fx3D.DustPuff(owner.OnGround(owner.HandPos(side)) + Vector3.up * 0.3f, 2f * owner.S * Titans.Smoke);
                }
            }

            internal void Lift(float q, float h)
            {
                float a = Fx.SS(0f, 1f, q);
                // The overhead point is 8.5 * S up and slides from 6 * S to 0.5 * S in front of
                // owner.C as the lift completes.
                Vector3 over = owner.C + Vector3.up * (8.5f * owner.S) + owner.fwd * (Mathf.Lerp(6f, 0.5f, a) * owner.S);
                owner.armAim[side] = Vector3.Lerp(Orga.Aim(t), over, a);
                owner.armW[side] = 1f;
                owner.fist[side] = 0.5f;
                owner.lean = Mathf.Lerp(26f, -10f, a);
                owner.crouch = 0.4f * (1f - a);
                owner.twist = 0f;
                // The victim is held 2 * S above the hand. The third Hold argument ramps to 90,
                // the value that Roar and Turn then keep.
                owner.Hold(t, owner.HandPos(side) + Vector3.up * (2f * owner.S), 90f * a, 0f);
                owner.headLook = owner.HandPos(side) + Vector3.up * (4f * owner.S);
                owner.jawWant = 0.6f * a;
            }

            internal void Roar(float q, float h)
            {
                // Re-holding every call keeps the victim fixed to the hand while the arm stays
                // raised.
                owner.Hold(t, owner.HandPos(side) + Vector3.up * (2f * owner.S), 90f, 0f);
                owner.roarK = Fx.SS(0f, 0.3f, q);
                owner.jawWant = 1f;
                owner.headLook = owner.HeadPos + Vector3.up * (10f * owner.S) + owner.fwd * (4f * owner.S);
            }

            internal void Turn(float q, float h)
            {
                // A turn rate of 300 is the fastest in this file, spinning quickly toward the
                // second unit.
                owner.TurnTo(Orga.Foot(other), 300f, h);
                // Squaring q keeps the arm cocked behind the head at first, then brings it forward
                // quickly for the release.
                owner.armAim[side] = Vector3.Lerp(owner.C + (Vector3.up * 8.5f - owner.fwd * 2f) * owner.S, owner.C + (owner.fwd * 7f + Vector3.up * 3f) * owner.S, q * q);
                owner.lean = Mathf.Lerp(-10f, 30f, q);
                owner.Hold(t, owner.HandPos(side) + Vector3.up * (2f * owner.S), 90f, 0f);
            }

            internal void Toss(float q, float h)
            {
                // The victim follows Fx.Out(q) from hold0 to top. The third argument goes from 90
                // to 270, where Smash picks it up.
                owner.Hold(t, Vector3.Lerp(hold0, top, Fx.Out(q)), 90f + 180f * q, 0f);
                owner.armAim[side] = owner.C + Vector3.up * 9f * owner.S;
                owner.lean = -14f;
            }

            internal void Smash(float q, float h)
            {
                // The victim falls from top to 6 * S ahead and 3 * S up, accelerating with q * q,
                // while the third argument continues from 270 to 390.
                owner.Hold(t, Vector3.Lerp(top, owner.C + owner.fwd * (6f * owner.S) + Vector3.up * (3f * owner.S), q * q), 270f + 120f * q, 0f);
                // The striking arm starts moving only after q = 0.4.
                float a = Fx.SS(0.4f, 1f, q);
                // The twist is mirrored by the striking arm: arm 0 gives 30 down to -26, and arm 1
                // gives -30 up to 26.
                owner.twist = Mathf.Lerp(-30f, 26f, a) * (other2 == 0 ? -1f : 1f);
                owner.armAim[other2] = Vector3.Lerp(owner.Shoulder(other2) - owner.fwd * (3f * owner.S), owner.C + owner.fwd * (7.5f * owner.S) + Vector3.up * (3f * owner.S), a);
                owner.armW[other2] = 1f;
                owner.fist[other2] = 1f;
                // If the striking arm is the throwing arm, it stays at full weight; otherwise the
                // throwing arm fades out linearly by q = 1.
                owner.armW[side] = side == other2 ? 1f : 1f - q;
            }
        }

        // Wide haymaker punch.
        private sealed class HaymakerMove
        {
            public Orga owner;
            /// <summary>
            /// A fixed point to turn toward; unlike the other moves, this one does not track a
            /// unit.
            /// </summary>
            public Vector3 aimAt;
            public float sg;
            public int side;
            public Action<float, float> windUpStep;
            public Action<float, float> swingStep;

            internal void WindUp(float q, float h)
            {
                // A turn rate of 220 during the wind-up, one of the faster turns in this file.
                owner.TurnTo(aimAt, 220f, h);
                float a = Fx.SS(0f, 1f, q);
                owner.twist = sg * 40f * a;
                owner.lean = -10f * a;
                owner.armAim[side] = owner.Shoulder(side) + (owner.right * (sg * 2f) - owner.fwd * 3.5f + Vector3.up * 2.5f) * owner.S;
                owner.armW[side] = 1f;
                owner.fist[side] = 1f;
                owner.roll = -sg * 6f * a;
            }

            internal void Swing(float q, float h)
            {
                float a = Fx.Out(q);
                owner.twist = Mathf.Lerp(sg * 40f, -sg * 34f, a);
                owner.lean = Mathf.Lerp(-10f, 28f, a);
                // The fist travels from behind and above the shoulder to 8 * S in front of owner.C
                // and 1 * S up, while the body steps forward 6 * S per unit of h.
                owner.armAim[side] = Vector3.Lerp(owner.Shoulder(side) - owner.fwd * (3.5f * owner.S) + Vector3.up * (2.5f * owner.S), owner.C + owner.fwd * (8f * owner.S) + Vector3.up * (1f * owner.S), a);
                owner.MoveBy(owner.fwd * (6f * owner.S * h), false);
            }
        }

        // Wrestling a held foe: the arm trembles, she roars and backs off.
        private sealed class TearMove
        {
            public Orga owner;
            public int side;
            public UnitRef t;
            /// <summary>
            /// When true, Tear also calls owner.BidPose for the held unit each call.
            /// </summary>
            public bool bid;
            public Action<float, float> tearStep;

            internal void Tear(float q, float h)
            {
                // The tremble runs on Time.time, not q, so its rate of 32 radians per second does
                // not depend on how long the phase lasts.
                float a = Mathf.Sin(Time.time * 32f);
                owner.armAim[side] = Orga.Aim(t) + Vector3.up * (0.6f * owner.S * a);
                owner.armW[side] = 1f;
                owner.fist[side] = 1f;
                owner.lean = -14f + 3f * a;
                owner.crouch = 0.8f;
                owner.roarK = Fx.SS(0.2f, 0.5f, q);
                // The jaw opens exactly as far as the roar strength.
                owner.jawWant = owner.roarK;
                owner.headLook = owner.HeadPos + Vector3.up * (8f * owner.S) - owner.fwd * (2f * owner.S);
                if (bid)
                {
                    owner.BidPose(t, owner.pos, true, owner.HandPos(side), 0.7f);
                }
                if (Random.value < 0.3f)
                {
                    Chunks.Emit(ChunkKind.Blood, owner.Shoulder(side), Random.insideUnitSphere * 4f, OrPal.Flesh, OrPal.Tissue, 0.2f * owner.S, 0.05f, 0.7f, 18f, 0.5f, owner.groundY);
                }
                // Each call backs off along -fwd at 1.4 * S per unit of h.
                owner.MoveBy(-owner.fwd * (1.4f * owner.S * h), true);
            }
        }

        // Backhand swipe that flings everything small it meets.
        private sealed class BackhandMove
        {
            public Orga owner;
            public float sg;
            public int side;
            /// <summary>
            /// Units already struck by this swipe, so each is hurt and flung once.
            /// </summary>
            public List<UnitRef> hit;
            public Action<float, float> swipeStep;

            internal void Swipe(float q, float h)
            {
                float a = Fx.Out(q);
                owner.twist = Mathf.Lerp(-sg * 34f, sg * 46f, a);
                owner.lean = Mathf.Lerp(30f, 12f, a);
                // The hand arcs around the up axis from 120 degrees to one side of forward to 60
                // degrees to the other, 8 * S out and 1 * S up.
                owner.armAim[side] = owner.C + Quaternion.AngleAxis(Mathf.Lerp(sg * 120f, -sg * 60f, a), Vector3.up) * owner.fwd * (8f * owner.S) + Vector3.up * (1f * owner.S);
                owner.SmallIn(owner.HandPos(side), 4.5f * owner.S, owner.caught, 30);
                for (int i = 0; i < owner.caught.Count; i++)
                {
                    if (!hit.Contains(owner.caught[i]))
                    {
                        hit.Add(owner.caught[i]);
                        // The sideways knock uses -sg, the opposite sign to TailSweepMove's push,
                        // and adds 12 forward and 14 up.
                        Vector3 push = Vector3.Cross(Vector3.up, owner.caught[i].Center - owner.pos).normalized * -sg * 30f + owner.fwd * 12f + Vector3.up * 14f;
                        owner.Hurt(owner.caught[i], owner.Dmg(320f), Vector3.zero);
                        Hydra.Fling(owner.caught[i], push);
                        Crater.Track(owner.caught[i], Hydra.SizeOf(owner.caught[i]));
                    }
                }
            }
        }

        // Circles around a point dragging the held foe, then vaults off.
        private sealed class CircleMove
        {
            /// <summary>
            /// Degrees travelled around the circle so far, recomputed from q on each call.
            /// </summary>
            public float sweep;
            public float a0;
            /// <summary>
            /// Centre and radius of the circle, with a0 as the starting angle in degrees; this
            /// class does not set them.
            /// </summary>
            public Vector3 c;
            public float r;
            public Orga owner;
            public int side;
            public UnitRef t;
            public bool bid;
            public Vector3 from;
            public Vector3 to;
            public Action<float, float> circleStep;
            public Action<float, float> vaultStep;

            internal void Circle(float q, float h)
            {
                // The full phase sweeps 400 degrees, which is more than one turn. For example,
                // starting at a0 = 0, the end angle is 400, the same direction as 40.
                sweep = 400f * Fx.SS(0f, 1f, q);
                float a = (a0 + sweep) * Mathf.Deg2Rad;
                // The angle is measured with sin on x and cos on z. The height is kept from pos,
                // and lift alone raises her.
                Vector3 p = c + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * r;
                owner.pos = new Vector3(p.x, owner.pos.y, p.z);
                // The lift rises to 3 * S at q = 0.5 and returns to 0 at q = 1.
                owner.lift = Mathf.Sin(q * Mathf.PI) * 3f * owner.S;
                // Yaw is set 180 degrees from the angle used for the position.
                owner.yaw = a0 + sweep + 180f;
                owner.roll = 30f * Mathf.Sin(q * Mathf.PI);
                owner.armAim[side] = Orga.Aim(t);
                owner.armW[side] = 1f;
                if (bid)
                {
                    owner.BidPose(t, owner.pos, true, owner.HandPos(side), 0.5f);
                }
                if (Random.value < 0.5f)
                {
                    Fx3D.DustPuff(owner.OnGround(owner.pos) + Vector3.up * 0.4f, 2.4f * owner.S * Titans.Smoke);
                }
            }

            internal void Vault(float q, float h)
            {
                // The vault moves linearly from 'from' to 'to' on the ground plane; the arc comes
                // only from lift, which peaks at 7 * S halfway.
                Vector3 p = Vector3.Lerp(from, to, q);
                owner.pos = new Vector3(p.x, owner.pos.y, p.z);
                owner.lift = Mathf.Sin(q * Mathf.PI) * 7f * owner.S;
                owner.pitch = -50f * q;
                owner.roll = 60f * q;
            }
        }

        private sealed partial class BeamMove
        {
            /// <summary>
            /// The point the breath aims at. Charge refreshes it only while the target is alive, so
            /// a dead target leaves the last point.
            /// </summary>
            public Vector3 at;
            public UnitRef t;
            public Orga owner;
            public IBeamEvader evader;
            public Leviathan turner;
            /// <summary>
            /// A one-shot flag for the far-end blast. It must start false or the blast never
            /// happens.
            /// </summary>
            public bool burst;
            public Action<float, float> firstStep;
            public Action<float, float> secondStep;

            // The borrowed atomic breath gathers in the mouth while the head follows the target.
            internal void Charge(float q, float h)
            {
                // Checking for a null unit and for Dead before reading the target keeps the last
                // good aim point once the target is gone.
                if (t.unit != null && !t.Dead) at = Orga.Aim(t);
                owner.TurnTo(at, 90f, h);
                owner.headLook = at;
                owner.jawWant = 0.2f + 0.3f * q;
                owner.lean = -8f * Fx.SS(0f, 0.6f, q);
                // The effect key is GetInstanceID() * 8 plus 6, distinct from ChargePunchMove's
                // plus 3.
                VfxKit.Charge(owner.Mouth, owner.headDir, q, 0.8f * owner.S, BeamStyle.Atomic, owner.GetInstanceID() * 8 + 6);
                if (Random.value < 0.3f) Fx3D.AtomicEmbers(owner.Mouth, 2, 1.5f * owner.S);
            }

            // The breath runs from the mouth to the fixed aim, bent onto a decoy or a shield. The
            // first time it reaches full length it bursts at the far end, once.
            internal void Fire(float q, float h)
            {
                Vector3 from = owner.Mouth;
                Vector3 aim = at;
                if (evader != null) { evader.BeamOn(from, BePal.Ray); aim = evader.Decoy; }
                // A turner is checked second, so its shield point wins over a decoy.
                if (turner != null) { turner.TurnBeam(owner.u, from); aim = turner.ShieldPoint; }
                // The tip reaches the aim at 15% of the phase.
                float reach = Mathf.Clamp01(q / 0.15f);
                Vector3 tip = Vector3.Lerp(from, aim, reach);
                // The width shrinks from 1.4 * S at q = 0 to 0.84 * S at q = 1.
                owner.breathBeam.Set(from, tip, 1.4f * owner.S * (1f - 0.4f * q));
                owner.headLook = aim;
                owner.jawWant = 1f;
                owner.lean = -12f;
                // The breath pushes her backward 1.5 * S per unit of h while it fires.
                owner.MoveBy(-owner.fwd * (1.5f * owner.S * h), false);
                ScreenFx.Shake(0.9f, 0.1f);
                // Once the beam is at full length this runs on every call, not just once like the
                // burst.
                if (turner != null && reach >= 1f) turner.Turned(BePal.Ray, BePal.RayCore, 1.2f * owner.S, 0f);
                if (burst || reach < 1f) return;
                burst = true;
                // With a turner, the blast lands where the turner sends the beam; otherwise it
                // lands at the aim, which may be an evader's decoy.
                Vector3 c = turner != null ? turner.TurnedTo : aim;
                VfxKit.Explosion(c, 2f * owner.S, BlastKind.Atomic, Vector3.zero);
                Fx3D.Flash(c, BePal.Ray, 50f * owner.S, 7f, 0.3f);
                Fx.Blast(c, 14f * owner.S, 18f);
                // Small units within 9 * S of the blast all take the hit, thrown upward.
                owner.SmallHit(c, 9f * owner.S, 600f, Vector3.up * 20f, 50);
                if (turner != null)
                {
                    // Turning the beam back costs her a 0.12 share.
                    if (turner.TurnedBack) owner.LoseShare(0.12f);
                }
                else if (evader == null && t.unit != null && !t.Dead)
                {
                    // The target is affected only when there is neither a turner nor an evader. A
                    // giant target gives a 0.1 share and DNA instead of damage; any other target
                    // takes Dmg(500), knocked away from the mouth and upward.
                    if (t.Giant) { owner.Share(t, 0.1f); owner.AddDna(t, 0); }
                    else owner.Hurt(t, owner.Dmg(500f), (t.Center - from).normalized * 20f + Vector3.up * 10f);
                }
            }
        }
    }
}
