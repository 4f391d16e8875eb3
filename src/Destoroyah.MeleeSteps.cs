/*
 * Drives the phases of Destoroyah's close-range moves, with one nested class per move: its fields
 * hold the move's geometry and its methods each run one phase. The phase methods take q, a
 * progress value whose lerps reach their end values at q = 1, and h, the elapsed time that the
 * timers count down by. They don't move bones. They write targets and weights into the shared body
 * fields: arm aims, lean, twist, tail aim, grip, wings and head. Later phases start from the
 * values earlier ones leave, so lean 12 ends the uppercut wind-up and starts its swing. Step
 * objects keep state between calls: one-shot flags such as roared and struck, countdown timers,
 * and the previous claw position for trails. TailSlamMove, TailHurlMove and GrappleShove have no
 * body field and work through the grab, grip or grapple object they wrap.
 */
using System;
using UnityEngine;
using Random = UnityEngine.Random;

namespace FennoVio
{
    internal partial class Destoroyah : MonoBehaviour, IKaiju, IGiant, IClashRole, IClashSwatter
    {
        // lift-off: drift along the launch vector while climbing, banked and nose-down
        private sealed partial class ReboundDrift
        {
            public Destoroyah body;
            /// <summary>
            /// v0 is a velocity. The drift adds v0 * ease * h each call, so distance per unit of h
            /// scales with ease.
            /// </summary>
            public Vector3 v0;
            /// <summary>
            /// a0 is the altitude the climb starts from. The target height is a0 + 5 * S *
            /// strength, so S = 1 and strength = 2 put it 10 above a0.
            /// </summary>
            public float a0;
            public float strength;
            public float roll;

            internal void Drive(float q, float h)
            {
                // ease is the launch drive that is left. Drift, bank, nose-down pitch and wing
                // thrash all scale with it, while wingBeat takes 1 - ease, so flapping takes over
                // as the launch fades. At ease 1, thrash is 0.8 and beat is 0.
                float ease = 1f - Fx.SS(0f, 1f, q);
                body.pos = body.pos + v0 * (ease * h);
                body.altWant = Mathf.Lerp(a0, a0 + 5f * body.S * strength, Fx.SS(0f, 0.6f, q));
                // alt chases altWant through Damp instead of jumping to it, so the climb stays
                // smooth while the target rises.
                body.alt = Mathf.Lerp(body.alt, body.altWant, Damp(6f, h));
                body.bankAdd = roll * ease;
                // With strength 1 and ease 1 the pitch is -20, nose down, and it falls to 0 as
                // ease does.
                body.pitchAdd = -20f * strength * ease;
                body.wingSpread = 1f;
                body.wingThrash = 0.8f * ease;
                body.wingBeat = 1f - ease;
            }
        }

        // keep the head on a target while the wings stay open
        private sealed class GazeStep
        {
            public Destoroyah body;
            public UnitRef t;

            internal void Tick(float q, float h)
            {
                // headBusy drops once q reaches 0.6 or the target dies. headLook isn't cleared, so
                // it keeps its last aim.
                body.headBusy = q < 0.6f && Alive(t);
                if (Alive(t))
                {
                    body.headLook = Aim(t);
                }
                body.wingBeat = 1f;
                body.wingSpread = 1f;
            }
        }

        // rapid chattering roar at a point
        private sealed class RoarStep
        {
            public Destoroyah body;
            public Vector3 at;
            /// <summary>
            /// next is a countdown in the units of h. A starting value of 0 roars on the first
            /// call.
            /// </summary>
            public float next;

            internal void Chatter(float q, float h)
            {
                // wave runs from -1 to 1 at 26 rad/s, about 4.1 cycles a second. The jaw uses its
                // absolute value, so it opens about 8 times a second, between 0.35 and 0.65. Over
                // the same cycle roarK swings from 0.1 to 0.3 and lean from -7.5 to -2.5.
                float wave = Mathf.Sin(Time.time * 26f);
                body.jawWant = 0.35f + 0.3f * Mathf.Abs(wave);
                body.roarK = 0.2f + 0.1f * wave;
                body.lean = -5f + 2.5f * wave;
                body.headBusy = true;
                body.headLook = at + Vector3.up * (6f * body.S);
                next -= h;
                if (next <= 0f)
                {
                    // A refill of 0.19 to 0.26 gives about four to five small roars per unit of h.
                    next = 0.19f + Random.value * 0.07f;
                    Sfx.Play(Sfx.Clip(KaijuCue.DesSmallRoar), body.Mouth, 0.45f, Random.Range(1.35f, 1.6f));
                }
            }
        }

        // charged uppercut: wind-up, rising swing, follow-through
        private sealed class UppercutMove
        {
            public Vector3 c;
            public UnitRef t;
            public Destoroyah body;
            /// <summary>
            /// s indexes the striking arm and 1 - s the other, so s must be 0 or 1. sg multiplies
            /// every sideways offset to mirror the move.
            /// </summary>
            public int s;
            public float sg;
            /// <summary>
            /// roared and struck are one-shot latches. They must start false for the roar and the
            /// hit to fire.
            /// </summary>
            public bool roared;
            public Vector3 start;
            public Vector3 stepTo;
            /// <summary>
            /// prev is the claw position from the previous Swing call. Each call draws the trail
            /// from prev to the new claw, so prev must hold a sensible point before the first
            /// Swing.
            /// </summary>
            public Vector3 prev;
            public bool struck;
            public Vector3 dir;

            internal void WindUp(float q, float h)
            {
                // c tracks the live target and freezes at its last aim once the target dies, so
                // the turn and the head aim always have a point.
                c = Alive(t) ? Aim(t) : c;
                body.TurnTo(c, 70f, h);
                body.MoveTo(Foot(t), body.WalkSpeed * 0.25f, h, true);
                float k = Fx.SS(0f, 0.7f, q);
                // The striking arm is cocked 4.5 * S back, 3 * S to its side and 1.5 * S up,
                // pointing back and down. The other arm guards in front of the chest on the
                // opposite side at 60 percent weight.
                body.armAim[s] = body.P3 + body.Right * (sg * 3f * body.S) - body.Fwd * (4.5f * body.S) + Vector3.up * (1.5f * body.S);
                body.armDir[s] = -body.Fwd - Vector3.up * 0.4f;
                body.armW[s] = k;
                body.armAim[1 - s] = body.Chest + body.Fwd * (3f * body.S) + body.Right * (-sg * 1.5f * body.S);
                body.armW[1 - s] = 0.6f * k;
                // Swing starts from these values (twist sg * 28, crouch 0.55, lean 12, wingRaise
                // 30), so the swing begins where the wind-up peaked.
                body.twist = sg * 28f * k;
                body.crouch = 0.55f * k;
                body.lean = 12f * k;
                body.wingSpread = 0.6f + 0.4f * k;
                body.wingRaise = 30f * k;
                body.headBusy = true;
                body.headLook = c;
                body.jawWant = 0.2f + 0.4f * k;
                body.eyeK = k;
                // The latch fires the roar once, on the first call past q = 0.45, though the phase
                // keeps being called.
                if (!roared && q > 0.45f)
                {
                    roared = true;
                    body.Roar(body.Chest, 0.9f, true);
                }
                Vector3 claw = body.Claw(s);
                // The claw glow grows with k, from radius 0.6 * S to 2.4 * S, while its alpha
                // rises from 0 to 0.7.
                Glyphs.Glow(claw, 0.1f * body.S, (0.6f + 1.8f * k) * body.S, Pal.A(DePal.Crimson, 0.7f * k), 0f, true);
                if (Per(0.5f * k, h))
                {
                    Glyphs.Bolt(claw, claw + Random.onUnitSphere * (2.5f * body.S), 0.07f * body.S, Pal.A(DePal.Magenta, 0.9f), DePal.Core, 0.4f * body.S, 0, 0.05f, 0);
                }
                // Cracks and dust spawn only while grounded, 2.5 * S out on the side opposite the
                // striking arm.
                if (Per(0.12f * k, h) && !body.Airborne)
                {
                    Vector3 ground = body.OnGround(body.pos + body.Right * (-sg * 2.5f * body.S));
                    Fx.GroundCrack(ground, Vector3.up, 2.5f * body.S, false, false, false);
                    Fx3D.DustPuff(ground, 1.5f * body.S * Titans.Smoke);
                }
            }

            internal void Swing(float q, float h)
            {
                // The body steps from start to stepTo during the swing. Both fields are only read
                // here, so they must be set before the first call.
                body.pos = Vector3.Lerp(start, stepTo, Fx.Out(q));
                float k = Fx.SS(0f, 1f, q);
                Vector3 low = body.P3 + body.Fwd * (3f * body.S) + body.Right * (sg * 1.5f * body.S) + Vector3.up * (1f * body.S);
                Vector3 high = body.Chest + body.Fwd * (6f * body.S) + Vector3.up * (8f * body.S);
                // The claw rises from low in front of P3 to 6 * S ahead of and 8 * S above the
                // chest, pointing straight up with armSnap at 1.
                body.armAim[s] = Vector3.Lerp(low, high, k);
                body.armDir[s] = Vector3.up;
                body.armW[s] = 1f;
                body.armSnap[s] = 1f;
                // Twist unwinds past neutral, from sg * 28 to -sg * 18, and lean goes from 12 to
                // -16, which Recover then eases out.
                body.twist = Mathf.Lerp(sg * 28f, -sg * 18f, k);
                body.crouch = 0.55f * (1f - k);
                body.lean = Mathf.Lerp(12f, -16f, k);
                body.wingRaise = Mathf.Lerp(30f, -30f, k);
                Vector3 claw = body.Claw(s);
                // Each call joins the previous claw position to the current one with a wide
                // crimson line and a thin core line, which builds a trail along the swing.
                Glyphs.Line(prev, claw, 2.2f * body.S, Pal.A(DePal.Crimson, 0.5f), 0.2f, true);
                Glyphs.Line(prev, claw, 0.7f * body.S, Pal.A(DePal.Core, 0.8f), 0.14f, true);
                prev = claw;
                // The hit lands once, on the first call past the halfway mark, at the claw's
                // current position with dir.
                if (!struck && q > 0.5f)
                {
                    struck = true;
                    body.UppercutLands(claw, dir);
                }
            }

            internal void Recover(float q, float h)
            {
                body.armAim[s] = body.Chest + body.Fwd * (4f * body.S) + Vector3.up * (8f * body.S);
                // The arm stays up for the first half of the phase and lets go over the second
                // half.
                body.armW[s] = 1f - Fx.SS(0.5f, 1f, q);
                // lean starts at -16, where Swing ended, and returns to 0 at q = 1.
                body.lean = -16f * (1f - q);
                body.jawWant = 0.6f;
                body.headBusy = true;
                body.headLook = body.Chest + body.Fwd * (20f * body.S) + Vector3.up * (30f * body.S);
            }
        }

        // tail grab: coil, sweep the pincer in, carry and lift, let go
        private sealed class TailGrabMove
        {
            public Destoroyah body;
            public UnitRef t;
            public float side;
            /// <summary>
            /// Lift calls carry every time, and TailSlamMove calls it in both its phases, so it
            /// must be set before those phases run. Carry below has the matching no-argument form.
            /// </summary>
            public Action carry;
            public Vector3 throwDir;

            internal void Coil(float q, float h)
            {
                // Coil and Sweep read t.Center directly, with no Alive check.
                body.TurnTo(t.Center, 60f, h);
                body.TailWindPose(side, q);
                body.headBusy = true;
                body.headLook = t.Center;
            }

            internal void Sweep(float q, float h)
            {
                // TailSweep takes the target center, the side and the progress from Fx.Out and
                // returns this call's pincer aim. tailSwing builds to side * 40.
                body.tailAim = body.TailSweep(t.Center, side, Fx.Out(q));
                body.tailAimW = 1f;
                body.tailSwing = side * 40f * q;
            }

            internal void Carry()
            {
                // When the target's unit is gone, the hold is skipped and the tail moves empty.
                if (t.unit != null)
                {
                    // The foe is placed 0.4 * S below the pincer tip on each call, so it follows
                    // the tail.
                    Hydra.Carry(t, body.PincerTip - Vector3.up * (0.4f * body.S));
                }
            }

            internal void Lift(float q, float h)
            {
                // The tail aims 10 * S along throwDir from P3 and climbs to 6 * S up. The swing
                // flips sides, from side * 40 in Sweep to -side * 50 here.
                body.tailAim = body.P3 + throwDir * (10f * body.S) + Vector3.up * (6f * body.S * q);
                body.tailAimW = 1f;
                body.tailSwing = -side * 50f * q;
                carry();
            }

            internal void Release(float q, float h)
            {
                // Without a carry call the foe is no longer positioned. Tail weight and swing fade
                // to 0 by q = 1.
                body.tailAimW = 1f - q;
                body.tailSwing = -side * 50f * (1f - q);
            }
        }

        // tail slam: raise the held foe, then bring it down
        private sealed class TailSlamMove
        {
            public Vector3 up;
            public float sd;
            public Vector3 down;
            public TailGrabMove grab;

            internal void Raise(float q, float h)
            {
                // This lerps from the current tailAim on each call, so the tail chases up instead
                // of following a fixed path.
                grab.body.tailAim = Vector3.Lerp(grab.body.tailAim, up, Fx.Out(q));
                grab.body.tailAimW = 1f;
                grab.body.tailSwing = sd * 30f;
                grab.body.headBusy = true;
                grab.body.headLook = grab.body.PincerTip;
                grab.carry();
            }

            internal void Slam(float q, float h)
            {
                // q * q makes the slam speed up: at q = 0.5 the tail has covered only a quarter of
                // the way from up to down.
                grab.body.tailAim = Vector3.Lerp(up, down, q * q);
                grab.body.tailAimW = 1f;
                grab.carry();
            }
        }

        // stomp: raise a foot over the target, drop it, grind, lift
        private sealed class StompMove
        {
            public Vector3 from;
            public Vector3 spot;
            public Destoroyah body;
            public int s;
            public UnitRef t;
            public Vector3 top;

            internal void Raise(float q, float h)
            {
                // The foot travels from from to spot with a lift of up to 3.2 * S added on top.
                Vector3 foot = Vector3.Lerp(from, spot, Fx.SS(0f, 1f, q)) + Vector3.up * (3.2f * body.S * Fx.Out(q));
                body.feet[s].cur = foot;
                // spot is refreshed after the foot is placed, so the foot follows the previous
                // call's ground point under the target. Once the target dies, spot stays where it
                // was.
                spot = Alive(t) ? body.OnGround(t.Center) : spot;
                body.headBusy = true;
                body.headLook = spot;
                body.lean = 14f * q;
                body.crouch = -0.1f * q;
                body.jawWant = 0.4f * q;
                body.wingSpread = 0.5f;
                for (int i = 0; i < 2; i++)
                {
                    // The arms go out 3.5 * S to each side of the chest, at up to half weight.
                    body.armAim[i] = body.Chest + body.Right * (Side(i) * 3.5f * body.S) + Vector3.up * (0.5f * body.S);
                    body.armW[i] = 0.5f * q;
                }
            }

            internal void Drop(float q, float h)
            {
                // top must hold the raised foot position before Drop runs. q * q speeds up the
                // fall, so most of the drop comes late in the phase.
                body.feet[s].cur = Vector3.Lerp(top, spot, q * q);
            }

            internal void Grind(float q, float h)
            {
                // The foot makes one full side-to-side sweep of 0.5 * S each way over the phase,
                // and the twist follows the same sine up to 10.
                body.feet[s].cur = spot + body.Right * (Mathf.Sin(q * Mathf.PI * 2f) * 0.5f * body.S);
                body.twist = Mathf.Sin(q * Mathf.PI * 2f) * 10f;
                if (Per(0.4f, h))
                {
                    Fx3D.DustPuff(spot, 1f * body.S * Titans.Smoke);
                }
            }

            internal void Lift(float q, float h)
            {
                // The foot rises to 1.2 * S at q = 0.5 and is back on spot at q = 1.
                body.feet[s].cur = spot + Vector3.up * (1.2f * body.S * Mathf.Sin(q * Mathf.PI));
                body.headLook = spot;
            }
        }

        // tail grip on the neck: coil, sweep, struggle, yank, release
        private sealed class TailGripMove
        {
            public Vector3 c;
            public Destoroyah body;
            public UnitRef t;
            public float side;
            /// <summary>
            /// win picks the struggle curve and halves gripResist, from 1 to 0.5.
            /// </summary>
            public bool win;
            /// <summary>
            /// me0, dir and hold0 are the body position, the pull direction and the grip point the
            /// struggle swings around. Struggle, Yank and Release read them but never write them.
            /// </summary>
            public Vector3 me0;
            public Vector3 dir;
            public Vector3 hold0;

            internal void Coil(float q, float h)
            {
                // The neck point is fetched again on each call, so the coil follows a moving
                // target.
                c = body.NeckOf(t);
                body.TurnTo(c, 100f, h);
                body.MoveTo(Foot(t), body.WalkSpeed * 0.4f, h, true);
                body.TailWindPose(side, q);
                body.headBusy = true;
                body.headLook = c;
                body.jawWant = 0.3f * q;
            }

            internal void Sweep(float q, float h)
            {
                c = body.NeckOf(t);
                body.tailAim = body.TailSweep(c, side, Fx.Out(q));
                body.tailAimW = 1f;
                body.tailSwing = side * 40f * q;
                body.twist = side * 14f * q;
                // tailWhip starts at 1 and falls to 0 as the sweep closes.
                body.tailWhip = 1f - q;
            }

            internal void Struggle(float q, float h)
            {
                // sin(3πq) gives one and a half back-and-forth swings and is 0 at q = 1. When
                // winning, the swing grows from 0.6 to 1.0. Otherwise it shrinks by 0.3 *
                // q.
                float pull = Mathf.Sin(q * Mathf.PI * 3f) * (win ? 0.6f + 0.4f * q : 1f - 0.3f * q);
                // The body and the grip move in opposite directions along dir. With pull 1 the
                // body backs off 1.6 * S while the hold point goes 2 * S forward and 0.3 * S up.
                // For example, winning at q = 1/6 gives pull ≈ 0.667, so the body backs off 1.07 *
                // S and the second GripDrive argument is 12.
                body.pos = me0 - dir * (pull * 1.6f * body.S);
                body.GripDrive(hold0 + dir * (pull * 2f * body.S) + Vector3.up * (0.3f * body.S * Mathf.Abs(pull)), pull * 18f, -10f, 1f);
                body.gripResist = win ? 0.5f : 1f;
                body.headBusy = true;
                body.headLook = body.GripContact;
                body.jawWant = 0.45f + 0.15f * Mathf.Sin(Time.time * 6f);
                body.eyeK = 1f;
                body.lean = -6f;
                body.wingSpread = 0.8f;
                if (Per(0.04f, h))
                {
                    KaijuOps.Cry(t, Aim(t), 0.7f);
                }
                if (Per(0.25f, h))
                {
                    Fx3D.DustPuff(body.OnGround(body.gripC), 1.5f * body.S * Titans.Smoke);
                }
            }

            internal void Yank(float q, float h)
            {
                // The yank drags the hold point back along -dir, 2 * S by q = 1, and sets
                // gripJolt.
                body.GripDrive(hold0 - dir * (2f * body.S * q), -20f * q, 0f, 1f);
                body.gripJolt = 1f;
            }

            internal void Release(float q, float h)
            {
                body.tailAimW = 1f - q;
                body.tailLift = -20f * (1f - q);
                body.tailSwing = side * 30f * (1f - q);
                body.headBusy = true;
                // The head looks at the target while it lives and at the grip point otherwise.
                body.headLook = Alive(t) ? Aim(t) : hold0;
                body.jawWant = 0.5f;
            }

            internal void Recover(float q, float h)
            {
                body.tailAimW = 1f - q;
                // Only tail weight and lift fade here. tailSwing keeps whatever the earlier phases
                // set.
                body.tailLift = 15f * (1f - q);
            }
        }

        // tail hurl: hoist the gripped foe overhead and throw it down
        private sealed class TailHurlMove
        {
            public Vector3 from;
            public Vector3 top;
            public Vector3 down;
            public TailGripMove grip;

            internal void Hoist(float q, float h)
            {
                // The held foe rises from from to top while the third GripDrive argument ramps to
                // -20. tailLift holds at 15 throughout.
                grip.body.GripDrive(Vector3.Lerp(from, top, Fx.SS(0f, 1f, q)), 0f, -20f * q, 1f);
                grip.body.headBusy = true;
                grip.body.headLook = grip.body.gripC;
                grip.body.lean = -10f * q;
                grip.body.jawWant = 0.6f;
                grip.body.tailLift = 15f;
            }

            internal void Hurl(float q, float h)
            {
                // q * q speeds up the throw toward down while the third argument goes from 0 to 45
                // and the body leans 14 into it.
                grip.body.GripDrive(Vector3.Lerp(top, down, q * q), 0f, 45f * q, 1f);
                grip.body.lean = 14f * q;
            }
        }

        // grapple: lunge, seize, lock, roar, fly up, flip over, dive, skid, lift and toss
        private sealed class GrappleMove
        {
            public Vector3 c;
            public UnitRef t;
            public Destoroyah body;
            public int s;
            public float sg;
            public Vector3 start;
            public Vector3 stop;
            public Vector3 hold;
            public bool win;
            public float next;
            public float girth;
            public Vector3 dir;
            public float top;
            public Vector3 over;
            public Vector3 from;
            public Vector3 impact;
            public Vector3 skid0;
            public Vector3 vic0;
            public Vector3 lie;
            public Vector3 throwDir;

            internal void WindUp(float q, float h)
            {
                // WindUp aims at t without an Alive check.
                c = Aim(t);
                body.TurnTo(c, 140f, h);
                body.wingSpread = 1f;
                // wingRaise reaches 45 at q = 1, the value Lunge starts from.
                body.wingRaise = 45f * q;
                body.crouch = 0.35f * q;
                body.armAim[s] = body.Chest + body.Right * (sg * 3.5f * body.S) - body.Fwd * (3f * body.S) + Vector3.up * (1f * body.S);
                body.armDir[s] = body.Fwd;
                body.armW[s] = q;
                body.headBusy = true;
                body.headLook = c;
                body.jawWant = 0.5f * q;
            }

            internal void Lunge(float q, float h)
            {
                // Only x and z come from stop and y stays at start, so the lunge never changes
                // height.
                body.pos = Vector3.Lerp(start, new Vector3(stop.x, start.y, stop.z), Fx.Out(q));
                body.wingRaise = Mathf.Lerp(45f, -50f, Fx.Out(q));
                body.crouch = 0.35f * (1f - q);
                body.lean = 22f;
                // The arm holds its cocked pose until q = 0.4, then reaches toward the target.
                body.armAim[s] = Vector3.Lerp(body.Chest + body.Right * (sg * 3.5f * body.S) - body.Fwd * (3f * body.S), Aim(t), Fx.SS(0.4f, 1f, q));
                body.armW[s] = 1f;
                body.armSnap[s] = 1f;
                if (Per(0.5f, h))
                {
                    Fx3D.DustPuff(body.OnGround(body.pos), 1.6f * body.S * Titans.Smoke);
                }
            }

            internal void Hold(float q, float h)
            {
                // The grip point jitters within 0.3 * S of hold on each call, while the second
                // argument rocks ±15 at 9 rad/s.
                body.GripDrive(hold + Random.insideUnitSphere * (0.3f * body.S), Mathf.Sin(Time.time * 9f) * 15f, 0f, 1f);
                body.gripResist = win ? 0.5f : 1f;
                body.headBusy = true;
                body.headLook = body.GripContact + Vector3.up * (3f * body.S);
                float wave = Mathf.Sin(Time.time * 24f);
                body.jawWant = 0.4f + 0.3f * Mathf.Abs(wave);
                body.roarK = 0.15f;
                body.eyeK = 1f;
                body.wingSpread = 0.9f;
                // This uses the same chatter timer as RoarStep, refilled to 0.22 to 0.32, which
                // gives about three to four and a half roars per unit of h.
                next -= h;
                if (next <= 0f)
                {
                    next = 0.22f + Random.value * 0.1f;
                    Sfx.Play(Sfx.Clip(KaijuCue.DesSmallRoar), body.Mouth, 0.4f, Random.Range(1.3f, 1.55f));
                }
                if (Per(0.05f, h))
                {
                    KaijuOps.Cry(t, Aim(t), 0.6f);
                }
            }

            internal void Lock(float q, float h)
            {
                body.GripDrive(hold, 0f, 0f, 1f);
                body.gripJolt = 1f;
                // For example, girth 10 with S = 1 and q = 1 puts each arm 3 + 3 = 6 from hold,
                // one on each side.
                for (int i = 0; i < 2; i++)
                {
                    // The arms straddle hold and spread by girth * 0.3 plus as much as 3 *
                    // S.
                    body.armAim[i] = hold + body.Right * (Side(i) * (girth * 0.3f + 3f * body.S * q));
                    body.armW[i] = 1f;
                }
                body.headBusy = true;
                body.headLook = hold;
            }

            internal void Roar(float q, float h)
            {
                // Lean reaches -14 at q = 0.5 and returns to 0, while the arm weights fade over
                // the phase.
                body.lean = -14f * Mathf.Sin(q * Mathf.PI);
                body.eyeK = 1f;
                body.jawWant = 0.7f;
                body.headBusy = true;
                // The head looks 5 * S above the target while it lives and at hold otherwise.
                body.headLook = Alive(t) ? Aim(t) + Vector3.up * (5f * body.S) : hold;
                for (int i = 0; i < 2; i++)
                {
                    body.armW[i] = 1f - q;
                }
            }

            internal void Rise(float q, float h)
            {
                // altWant and alt both get the lerped value, so target and current height stay
                // equal as they climb toward top by the Fk factor each call.
                body.altWant = body.alt = Mathf.Lerp(body.alt, top, Fk(0.08f, h));
                body.wingBeat = 1f;
                body.wingSpread = 1f;
                // The foe hangs girth + 2 * S ahead of the chest and girth * 0.5 below it, so
                // bigger foes are held further out.
                body.GripDrive(body.Chest + body.Fwd * (girth + 2f * body.S) - Vector3.up * (girth * 0.5f), Mathf.Sin(Time.time * 7f) * 10f, 10f, 1f);
                body.headBusy = true;
                body.headLook = body.gripC;
            }

            internal void Flip(float q, float h)
            {
                // This lerps from the current gripC toward over, so the flip starts from wherever
                // the grip is.
                body.GripDrive(Vector3.Lerp(body.gripC, over, Fx.SS(0f, 1f, q)), 0f, -30f * q, 1f);
                for (int i = 0; i < 2; i++)
                {
                    body.armAim[i] = body.gripC + body.Right * (Side(i) * girth * 0.3f);
                    body.armW[i] = 1f;
                }
                body.lean = -16f * q;
                body.wingRaise = 40f * q;
                body.headBusy = true;
                body.headLook = body.gripC;
            }

            internal void Dive(float q, float h)
            {
                // Both bodies fall on q * q paths. The body heads for a point girth + 4 * S behind
                // impact and DpHipY * S + girth above it. The foe heads for impact raised by half
                // its girth, so it lands beneath the body.
                Vector3 self = Vector3.Lerp(from, impact + Vector3.up * (DpHipY * body.S + girth) - body.Fwd * (girth + 4f * body.S), q * q);
                // Place is called with the new point instead of writing pos.
                body.Place(self);
                Vector3 victim = Vector3.Lerp(over, impact + Vector3.up * (girth * 0.5f), q * q);
                body.GripDrive(victim, 0f, 30f * q, 1f);
                body.pitchAdd = 30f * q;
                body.wingSpread = 0.6f;
                body.wingRaise = -30f;
                body.headBusy = true;
                body.headLook = impact;
            }

            internal void Skid(float q, float h)
            {
                float k = Fx.Out(q);
                // Body and foe slide the same 16 * S along Fwd, so the gap between skid0 and vic0
                // is kept.
                body.pos = skid0 + body.Fwd * (16f * body.S * k);
                body.GripDrive(vic0 + body.Fwd * (16f * body.S * k), 0f, 30f, 1f);
                body.crouch = 0.6f;
                body.lean = 20f;
                body.wingSpread = 0.7f;
                // The Per rate falls with 1 - q, so furrows, dust, blasts and world hits thin out
                // as the skid slows.
                if (Per(0.6f * (1f - q), h))
                {
                    Vector3 ground = body.OnGround(body.gripC);
                    VfxKit.Furrow(ground, Vector3.up, body.Fwd, 5f * body.S, 2.6f * body.S);
                    Fx3D.DustPuff(ground, 2.5f * body.S * Titans.Smoke);
                    Fx.Blast(ground, 4f * body.S, 10f);
                    // Each spawn also hits the world at the ground point with radius 4 * S, value
                    // 60 and a downward direction.
                    KaijuWorld.Hit(ground, 4f * body.S, 60f, Vector3.down, Harm.Blunt, Blow.Crush);
                }
                if (Per(0.3f * (1f - q), h))
                {
                    ScreenFx.ShakeAt(body.gripC, 0.5f, 0.1f);
                }
            }

            internal void Lift(float q, float h)
            {
                // The foe is lifted from lie to girth + 3 * S in front of the chest and 2 * S
                // above it.
                body.GripDrive(Vector3.Lerp(lie, body.Chest + body.Fwd * (girth + 3f * body.S) + Vector3.up * (2f * body.S), Fx.SS(0f, 1f, q)), 0f, -15f * q, 1f);
                body.crouch = 0.6f * (1f - q);
                body.lean = 20f * (1f - q) - 10f * q;
                body.headBusy = true;
                body.headLook = body.gripC;
            }

            internal void Toss(float q, float h)
            {
                body.twist = 25f * Mathf.Sin(q * Mathf.PI);
                // Each call offsets from the current gripC by throwDir * 2 * S * q, not from a
                // fixed start point.
                body.GripDrive(body.gripC + throwDir * (2f * body.S * q), 0f, 0f, 1f);
            }
        }

        // shove forward out of a grapple
        private sealed class GrappleShove
        {
            public Vector3 p0;
            public GrappleMove grapple;

            internal void Shove(float q, float h)
            {
                // Twist runs opposite the grapple side and peaks at 30 at q = 0.5, while the body
                // moves 3.5 * S along the grapple's dir from p0.
                grapple.body.twist = -grapple.sg * 30f * Mathf.Sin(q * Mathf.PI);
                grapple.body.pos = p0 + grapple.dir * (3.5f * grapple.body.S * Fx.Out(q));
                grapple.body.lean = 18f * q;
            }
        }

        // claw flurry: wind-up, lunge, pummel the held foe, finish
        private sealed partial class FlurryMove
        {
            public Vector3 c;
            public UnitRef t;
            public Destoroyah body;
            public int s;
            public float sg;
            public Vector3 start;
            public Vector3 stop;
            public Vector3 prev;
            public Vector3 dir;
            public Vector3 vc;
            public Vector3 v0;
            public float girth;
            /// <summary>
            /// nextHit counts down by h during Pummel. hits counts landed blows and drives the
            /// shake on every third one.
            /// </summary>
            public float nextHit;
            public int hits;
            /// <summary>
            /// fs picks the finishing arm and 1 - fs the other, so fs must be 0 or 1.
            /// </summary>
            public int fs;

            internal void WindUp(float q, float h)
            {
                c = Aim(t);
                body.TurnTo(c, 100f, h);
                body.MoveTo(Foot(t), body.WalkSpeed * 0.3f, h, true);
                float k = Fx.SS(0f, 0.8f, q);
                body.armAim[s] = body.Chest + body.Right * (sg * 3f * body.S) - body.Fwd * (5f * body.S) + Vector3.up * (2.5f * body.S);
                body.armDir[s] = -body.Fwd;
                body.armW[s] = k;
                body.twist = sg * 26f * k;
                body.lean = -8f * k;
                body.crouch = 0.3f * k;
                // roarK rises to 0.8 at q = 0.5 and falls back to 0, and the jaw copies it.
                body.roarK = 0.8f * Mathf.Sin(q * Mathf.PI);
                body.jawWant = body.roarK;
                body.wingSpread = 1f;
                body.wingRaise = 25f * k;
                body.headBusy = true;
                body.headLook = c;
                Glyphs.Glow(body.Claw(s), 0.1f * body.S, 2f * body.S * k, Pal.A(DePal.Crimson, 0.6f * k), 0f, true);
            }

            internal void Lunge(float q, float h)
            {
                body.pos = Vector3.Lerp(start, new Vector3(stop.x, start.y, stop.z), Fx.Out(q));
                // From q = 0.3 the arm leaves 5 * S behind the chest and heads for the live
                // target, or for c once the target is dead.
                body.armAim[s] = Vector3.Lerp(body.Chest - body.Fwd * (5f * body.S), Alive(t) ? Aim(t) : c, Fx.SS(0.3f, 1f, q));
                body.armW[s] = 1f;
                body.armSnap[s] = 1f;
                body.twist = Mathf.Lerp(sg * 26f, -sg * 20f, q);
                body.lean = 20f * q;
                body.crouch = 0.3f * (1f - q);
                Vector3 claw = body.Claw(s);
                Glyphs.Line(prev, claw, 1.4f * body.S, Pal.A(DePal.Crimson, 0.5f), 0.15f, true);
                prev = claw;
                body.headBusy = true;
                body.headLook = Alive(t) ? Aim(t) : c;
            }

            internal void Pummel(float q, float h)
            {
                // vc is the held foe's point. It slides 5 * S along dir from v0 over the phase and
                // bobs 0.2 * S at 30 rad/s.
                vc = v0 + dir * (5f * body.S * q) + Vector3.up * (Mathf.Sin(Time.time * 30f) * 0.2f * body.S);
                KaijuOps.Hold(t, vc, Mathf.Sin(Time.time * 17f) * 8f, -8f);
                // The body keeps girth + 4 * S behind vc along dir at its own height, moving at
                // most 6 * S per unit of h.
                body.pos = Vector3.MoveTowards(body.pos, new Vector3(vc.x, body.pos.y, vc.z) - dir * (girth + 4f * body.S), 6f * body.S * h);
                body.TurnTo(vc, 200f, h);
                float phase = Time.time * 14f;
                for (int i = 0; i < 2; i++)
                {
                    // The arms are π apart in phase, and reach cuts off the negative half of the
                    // sine. Each arm strikes for half of each 14 rad/s cycle, about 2.2 blows a
                    // second, while the other is drawn back.
                    float reach = Mathf.Max(0f, Mathf.Sin(phase + i * Mathf.PI));
                    body.armAim[i] = Vector3.Lerp(body.Chest + body.Right * (Side(i) * 2.5f * body.S) - body.Fwd * (1f * body.S), vc + body.Right * (Side(i) * girth * 0.3f) + Random.insideUnitSphere * (0.5f * body.S), reach);
                    body.armDir[i] = body.Fwd;
                    body.armW[i] = 1f;
                    body.armSnap[i] = 1f;
                }
                body.twist = Mathf.Sin(phase) * 12f;
                body.lean = 14f;
                body.jawWant = 0.6f;
                body.eyeK = 1f;
                body.headBusy = true;
                body.headLook = vc;
                nextHit -= h;
                if (nextHit <= 0f)
                {
                    // The timer resets to 0.085 instead of adding to it, so at most one blow lands
                    // per call, about 11.8 per unit of h. Each blow shares 0.0045 with t.
                    nextHit = 0.085f;
                    hits++;
                    Vector3 spot = vc + Random.insideUnitSphere * (girth * 0.4f);
                    Sfx.Cue(KaijuCue.Smack, spot, 0.55f);
                    Fx3D.Sparks(spot, -dir, 5, 9f, DePal.Crimson, DePal.Blood, 0.05f);
                    Glyphs.Star(spot, 1.5f * body.S, Pal.A(DePal.Core, 0.7f), 0.06f);
                    if (hits % 3 == 0)
                    {
                        ScreenFx.ShakeAt(spot, 0.35f, 0.08f);
                    }
                    body.Share(t, 0.0045f);
                }
                if (Per(0.04f, h))
                {
                    KaijuOps.Cry(t, vc, 0.9f);
                }
            }

            internal void Finish(float q, float h)
            {
                // The foe stays pinned at the last vc, with the second argument at 0.
                KaijuOps.Hold(t, vc, 0f, -8f);
                // The finishing arm pulls back to its side while the other drops to 0.4 weight,
                // and twist turns toward Side(fs), up to 24.
                body.armAim[fs] = body.Chest + body.Right * (Side(fs) * 3f * body.S) - body.Fwd * (4f * body.S);
                body.armW[fs] = 1f;
                body.armW[1 - fs] = 0.4f;
                body.twist = Side(fs) * 24f * q;
            }
        }
    }
}
