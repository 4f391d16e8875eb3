/*
 * Pose and effect steps for a set of Mechanoid moves: throwing a mouthful, charging and clashing a
 * mouth beam, pouncing, swiping, tackling, vaulting away and a spinning hurl. Each nested class
 * holds one move's state. Its step methods take q, read as the phase's 0-to-1 progress, and h,
 * used as the time step that counts down timers and scales speeds. The steps write the owner's
 * shared pose fields (quad, crouch, lean, twist, arm aims and weights, head and mouth) and spawn
 * effects through Fx, Fx3D, ScreenFx and Sfx. Fields such as start, land, high, k0, c0 and grip
 * are read but never assigned here, so they must be filled in before the steps use them.
 */
using UnityEngine;

namespace FennoVio
{
    internal partial class Mechanoid : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        /// <summary>Throwing what it carries in its mouth: wind up to one side, whip across, settle.</summary>
        private sealed partial class MouthThrow
        {
            // The throw's own state: its owner, the side it winds up to, and the way the mouthful
            // is thrown.
            internal Mechanoid owner;
            /// <summary>
            /// The sign of sd picks the side. WindUp looks toward -right*sd and twists to -25*sd,
            /// Fling sweeps over to +right*sd and Recover unwinds from 35*sd, so flipping the sign
            /// mirrors the whole throw.
            /// </summary>
            internal float sd;
            /// <summary>
            /// Only orients the white streak Fling draws, which trails 4*S from the mouth opposite
            /// to throwDir.
            /// </summary>
            internal Vector3 throwDir;

            /// <summary>
            /// As q goes from 0 to 1, quad fades from 1 to 0 and lean reaches -10. The head looks
            /// 10 units out from the mouth toward the wound-up side, a little back and up. For
            /// example, twist is -12.5*sd at q = 0.5.
            /// </summary>
            internal void WindUp(float q, float h)
            {
                owner.quad = 1f - q;
                owner.mouthOpen = 0.3f;
                owner.headReach = 0.4f;
                owner.lean = -10f * q;
                owner.headLook = owner.mouthPos + (-owner.right * sd * 0.8f - owner.fwd * 0.3f + Vector3.up * 0.4f) * 10f;
                owner.twist = -sd * 25f * q;
                // carryAt needs at least carry.Count entries. Held items jitter within 0.3*S
                // of the mouth.
                for (int i = 0; i < owner.carry.Count; i++)
                    owner.carryAt[i] = owner.mouthPos + Random.insideUnitSphere * (0.3f * owner.S);
            }

            /// <summary>
            /// The look direction slerps from the wound-up side to the other side, and twist swings
            /// from WindUp's end value -25*sd to 35*sd. Carried items are pinned to the mouth on
            /// every call, dropping the jitter WindUp gave them.
            /// </summary>
            internal void Fling(float q, float h)
            {
                owner.headLook = owner.mouthPos + (Vector3.Slerp(-owner.right * sd, owner.right * sd, q) + Vector3.up * 0.2f) * 10f;
                owner.headReach = 1f;
                owner.twist = Mathf.Lerp(-sd * 25f, sd * 35f, q);
                for (int i = 0; i < owner.carry.Count; i++)
                    owner.carryAt[i] = owner.mouthPos;
                Fx.Line(owner.mouthPos, owner.mouthPos - throwDir * (4f * owner.S), 0.6f * owner.S,
                    Pal.A(Color.white, 0.5f), 0.15f, true);
            }

            /// <summary>
            /// Every value reaches 0 at q = 1. Twist starts from Fling's 35*sd and lean from
            /// WindUp's -10, mouthOpen and headReach ramp down from 1, and quad is left alone.
            /// </summary>
            internal void Recover(float q, float h)
            {
                float rest = 1f - q;
                owner.twist = sd * 35f * rest;
                owner.lean = -10f * rest;
                owner.mouthOpen = rest;
                owner.headReach = rest;
            }
        }

        /// <summary>Aim point that follows a live mark, or falls back to a fixed spot.</summary>
        private sealed class TargetPoint
        {
            public UnitRef mark;
            public Vector3 at;

            internal Vector3 Get()
            {
                // Uses at whenever the mark is null, has no unit or is Dead. Get never refreshes
                // at, so a lost mark yields whatever was last stored.
                return mark != null && mark.unit != null && !mark.Dead ? Aim(mark) : at;
            }
        }

        /// <summary>Charging the mouth while tracking the mark, then releasing.</summary>
        private sealed class MouthCharge
        {
            public UnitRef mark;
            /// <summary>
            /// Charge overwrites this with Aim(mark) on each call while the mark is live. If the
            /// mark dies mid-charge, the turn and gaze hold its last seen aim point.
            /// </summary>
            public Vector3 at;
            public Mechanoid owner;

            /// <summary>
            /// Turns toward at with rate 140, pulls the head back to a reach of -0.3, and leans
            /// from 6 down to -4 as q runs to 1.
            /// </summary>
            internal void Charge(float q, float h)
            {
                if (mark != null && mark.unit != null && !mark.Dead)
                    at = Aim(mark);
                owner.TurnTo(at, 140f, h);
                owner.headLook = at;
                owner.headReach = -0.3f * q;
                owner.mouthOpen = 0.15f;
                owner.lean = 6f - 10f * q;
                // The ring shrinks from 3*S at q = 0 to 1*S at q = 1 and shows on about 60% of
                // calls, with zaps on about 40%, so their density follows the call rate.
                if (Random.value < 0.6f)
                    Fx.Ring(owner.mouthPos, Fx.Face(owner.mouthPos, Vector3.up), (3f - 2f * q) * owner.S,
                        0.2f * owner.S, 0.12f, Pal.A(MePal.Rage, 0.8f), true, true);
                if (Random.value < 0.4f)
                    Zap(owner.mouthPos, owner.mouthPos + Random.onUnitSphere * (2.5f * owner.S),
                        0.1f * owner.S, 0.05f, MePal.Rage);
            }

            /// <summary>
            /// Relaxes a fully open mouth, crouch 0.6 and reach 0.2 down to 0 by q = 1.
            /// </summary>
            internal void Release(float q, float h)
            {
                float rest = 1f - q;
                owner.mouthOpen = rest;
                owner.crouch = 0.6f * rest;
                owner.headReach = 0.2f * rest;
            }
        }

        /// <summary>Beam struggle: the clash point sways between mouth and attacker, then resolves.</summary>
        private sealed class BeamClash
        {
            public UnitRef att;
            public Mechanoid owner;
            /// <summary>
            /// Fraction of the way from mouthPos to beamFrom where the clash point sits; Push
            /// recomputes it on every call.
            /// </summary>
            public float k;
            /// <summary>
            /// True drifts the clash point toward beamFrom; false drifts it back toward the mouth.
            /// </summary>
            public bool win;
            public float fxT;
            /// <summary>
            /// Starting fraction that Resolve eases from.
            /// </summary>
            public float k0;

            /// <summary>
            /// Gives the attacker's aim point while its unit exists, otherwise beamFrom.
            /// </summary>
            internal Vector3 Source()
            {
                return att.unit != null ? Aim(att) : owner.beamFrom;
            }

            internal void Push(float q, float h)
            {
                // Refreshed on every call to 0.6 seconds past Time.time, so protection lasts while
                // Push or Resolve keep running, plus 0.6 seconds.
                owner.invulnUntil = Time.time + 0.6f;
                // Five half-cycles of wobble with height 0.14 that die out with 1-q, plus a
                // 0.12*q*q drift. k starts at 0.5; at q = 1 the sine and the 1-q factor are both
                // 0, leaving 0.62 on a win and 0.38 on a loss.
                k = 0.5f + 0.14f * Mathf.Sin(q * Mathf.PI * 5f) * (1f - q) + (win ? 0.12f : -0.12f) * q * q;
                owner.decoy = Vector3.Lerp(owner.mouthPos, owner.beamFrom, k);
                // The beam runs from the mouth to the clash point, its width flickering randomly
                // between 0.8 and 1.2 times 1.55*S.
                owner.blastBeam.Set(owner.mouthPos, owner.decoy, 1.55f * owner.S * (0.8f + 0.4f * Random.value));
                owner.headLook = owner.decoy;
                owner.mouthOpen = 1f;
                owner.crouch = 0.9f;
                owner.lean = 4f;
                // Pushes the owner backward by 1.4*S per unit of h for as long as the struggle
                // runs.
                owner.MoveBy(-owner.fwd * (1.4f * owner.S * h), false);
                fxT -= h;
                // The bursts below fire when the countdown runs out and then wait 0.04 of h, so
                // they do not repeat on every frame.
                if (fxT > 0f) return;
                fxT = 0.04f;
                // Burst size grows from 3*S at q = 0 to 6*S at q = 1; the two stars are 1.6 and
                // 2.4 times that size.
                float size = (3f + 3f * q) * owner.S;
                Fx.Star(owner.decoy, size * 1.6f, Color.white, 0.06f);
                Fx.Star(owner.decoy, size * 2.4f, MePal.Rage, 0.06f);
                Fx3D.Flash(owner.decoy, Color.white, 40f * owner.S, 5f, 0.06f);
                for (int b = 0; b < 3; b++)
                    Zap(owner.decoy, owner.decoy + Random.onUnitSphere * (size * 2.2f), 0.2f * owner.S, 0.06f,
                        b == 0 ? owner.beamCol : MePal.Rage);
                Fx3D.Sparks(owner.decoy, Random.onUnitSphere, 8, 16f, Color.white, MePal.Rage, 0.06f);
                if (Random.value < 0.4f)
                    Fx3D.DustPuff(owner.OnGround(owner.decoy) + Vector3.up * 0.4f, 3f * owner.S);
                ScreenFx.Shake(0.6f + 0.6f * q, 0.1f);
            }

            internal void Resolve(float q, float h)
            {
                owner.invulnUntil = Time.time + 0.6f;
                // Eases the fraction from k0 to 1 on a win or 0 on a loss along q*q, so it starts
                // slowly. With k0 = 0.62 and a win, q = 0.5 gives 0.62 + 0.25*0.38 = 0.715.
                owner.decoy = Vector3.Lerp(owner.mouthPos, owner.beamFrom, Mathf.Lerp(k0, win ? 1f : 0f, q * q));
                owner.blastBeam.Set(owner.mouthPos, owner.decoy, 1.55f * owner.S);
            }

            /// <summary>
            /// Lets crouch and lean down from Push's 0.9 and 4 to 0 by q = 1.
            /// </summary>
            internal void Settle(float q, float h)
            {
                owner.crouch = 0.9f * (1f - q);
                owner.lean = 4f * (1f - q);
            }
        }

        /// <summary>Pounce: crouch, leap onto the prey, slam it down and grind it into the ground.</summary>
        private sealed class Pounce
        {
            public Mechanoid owner;
            public UnitRef t;
            public Vector3 start;
            public Vector3 land;
            public Vector3 hitAt;
            /// <summary>
            /// Index into the owner's arm arrays for the arm that is raised, driven down and then
            /// pinned.
            /// </summary>
            public int arm;
            /// <summary>
            /// Side sign that flips twist and the raised arm's sideways offset.
            /// </summary>
            public float sg;
            /// <summary>
            /// Arm aim at the start of the slam, from which Slam eases to hitAt.
            /// </summary>
            public Vector3 high;
            /// <summary>
            /// When true, the holding steps keep the prey above g through owner.Keep; when false
            /// they leave the prey's position alone.
            /// </summary>
            public bool held;
            /// <summary>
            /// Ground point the prey is held over and the centre of the crater.
            /// </summary>
            public Vector3 g;
            public float ct;
            public float crater;

            // the charge: low crouch, mouth opening, eyes locked on the prey
            internal void Crouch(float q, float h)
            {
                owner.quad = q;
                owner.crouch = 0.6f * q;
                owner.TurnTo(Foot(t), 300f, h);
                owner.headBusy = true;
                owner.headLook = Aim(t);
                owner.mouthOpen = 0.5f * q;
            }

            internal void Leap(float q, float h)
            {
                // Fx.SS eases the ground path from start to land. MoveBy gets the difference from
                // the current position, so each call puts the owner exactly on the eased point.
                Vector3 to = Vector3.Lerp(start, land, Fx.SS(0f, 1f, q));
                owner.MoveBy(to - owner.pos, false);
                // Height follows a sine arch: 0 at both ends and 7*S at q = 0.5.
                owner.air = 7f * owner.S * Mathf.Sin(q * Mathf.PI);
                owner.quad = 1f - Fx.SS(0f, 0.3f, q);
                owner.lean = Mathf.Lerp(-10f, 30f, q);
                owner.TurnTo(hitAt, 300f, h);
                // Raises the arm 3*S above its shoulder, 1.5*S back and sg*S to the side, ready
                // for Slam.
                owner.armAim[arm] = owner.shoulderPos[arm]
                    + (Vector3.up * 3f - owner.fwd * 1.5f + owner.right * (sg * 1f)) * owner.S;
                owner.armW[arm] = 1f;
                owner.twist = sg * 30f * q;
                if (Random.value < 0.7f)
                    Zap(owner.handPos[arm] + Random.onUnitSphere * (2f * owner.S),
                        owner.handPos[arm], 0.12f * owner.S, 0.06f, MePal.Rage);
                Fx.Star(owner.handPos[arm], (1f + 2f * q) * owner.S, MePal.RageHot, 0.06f);
                if (Random.value < 0.4f) owner.Ghost(0.3f, Pal.A(MePal.Rage, 0.3f));
            }

            internal void Slam(float q, float h)
            {
                owner.air = 0f;
                // q*q makes the blow accelerate: at q = 0.5 the hand is only a quarter of the way
                // from high to hitAt.
                owner.armAim[arm] = Vector3.Lerp(high, hitAt, q * q);
                owner.lean = 40f;
                owner.crouch = 0.9f * q;
                owner.twist = Mathf.Lerp(sg * 30f, -sg * 25f, q);
            }

            /// <summary>
            /// Fades lean, crouch, arm weight and twist from the slam's end values to 0.
            /// </summary>
            internal void SlamRecover(float q, float h)
            {
                float rest = 1f - q;
                owner.lean = 40f * rest;
                owner.crouch = 0.9f * rest;
                owner.armW[arm] = rest;
                owner.twist = -sg * 25f * rest;
            }

            internal void Pin(float q, float h)
            {
                // While held, the prey sits 1.2*S above g at rate 90. Roar, Drop and Reach use the
                // same point, and Lift lowers it to 0.8*S.
                if (held)
                    owner.Keep(t, g + Vector3.up * (1.2f * owner.S), 90f);
                // The hand presses up to 0.3*S below hitAt, with 0.1*S of jitter.
                owner.armAim[arm] = hitAt - Vector3.up * (0.3f * owner.S * q)
                    + Random.insideUnitSphere * (0.1f * owner.S);
                owner.armW[arm] = 1f;
                owner.lean = 40f;
                owner.crouch = 1.1f;
                owner.headLook = Aim(t);
                // The mouth chatters between 0.2 and 0.45 on |sin(47*Time.time)|.
                owner.mouthOpen = 0.2f + 0.25f * Mathf.Abs(Mathf.Sin(Time.time * 47f));
                owner.spasmHead = Random.insideUnitSphere * 0.04f;
                if (Random.value < 0.6f)
                    Zap(owner.shoulderPos[arm], owner.handPos[arm] + Random.insideUnitSphere * owner.S,
                        0.18f * owner.S, 0.06f, MePal.Rage);
                Fx3D.Flash(owner.handPos[arm], MePal.Rage, (8f + 10f * q) * owner.S,
                    2f + 3f * Mathf.Abs(Mathf.Sin(Time.time * 18f)), 0.06f);
                // Crater pulses fire when ct runs out and then every 0.18 of h.
                ct -= h;
                if (ct > 0f) return;
                ct = 0.18f;
                // Each pulse widens the crater by 1.2*S; starting from 0 with S = 1, it reads 1.2,
                // 2.4 and 3.6 after three pulses. The ring spans 0.6 to 1 times that radius.
                crater += 1.2f * owner.S;
                Fx.Ring(g + Vector3.up * 0.2f, Fx.Rot(Vector3.up, Vector3.forward), crater * 0.6f, crater,
                    0.3f, Pal.A(MePal.Rage, 0.5f), true, true);
                Fx.GroundCrack(g, Vector3.up, crater, true, false, false);
                Fx3D.DustPuff(g + Random.insideUnitSphere * crater * 0.6f + Vector3.up * 0.3f, 2.5f * owner.S);
                ScreenFx.Shake(0.6f + 0.6f * q, 0.15f);
                // Share is called once per pulse with 0.008, not once per frame.
                owner.Share(t, 0.008f);
            }

            /// <summary>
            /// The head tips up past the visor and the mouth opens with q, while lean eases from 40
            /// to 20.
            /// </summary>
            internal void Roar(float q, float h)
            {
                if (held)
                    owner.Keep(t, g + Vector3.up * (1.2f * owner.S), 90f);
                owner.headLook = owner.visor + Vector3.up * 10f + owner.fwd * 4f;
                owner.mouthOpen = q;
                owner.lean = 40f - 20f * q;
                owner.armW[arm] = 1f;
            }

            /// <summary>
            /// Puts the hand 1.2*S below hitAt and leans forward from 20 to 45.
            /// </summary>
            internal void Lift(float q, float h)
            {
                if (held)
                    owner.Keep(t, g + Vector3.up * (0.8f * owner.S), 90f);
                owner.armAim[arm] = hitAt - Vector3.up * (1.2f * owner.S);
                owner.lean = 20f + 25f * q;
                owner.headLook = Aim(t);
            }

            /// <summary>
            /// Closes the mouth and lowers the arm weight to 0, with lean going from 45 to 30 and
            /// the head drawn back to -0.3.
            /// </summary>
            internal void Drop(float q, float h)
            {
                if (held)
                    owner.Keep(t, g + Vector3.up * (1.2f * owner.S), 90f);
                owner.headReach = -0.3f * q;
                owner.mouthOpen = 1f - q;
                owner.lean = 45f - 15f * q;
                owner.headLook = Aim(t);
                owner.armW[arm] = 1f - q;
            }

            /// <summary>
            /// Stretches the head to a reach of 1.2, aiming 2 units below the prey's aim point, and
            /// leans from 30 to 55.
            /// </summary>
            internal void Reach(float q, float h)
            {
                if (held)
                    owner.Keep(t, g + Vector3.up * (1.2f * owner.S), 90f);
                owner.headReach = 1.2f;
                owner.lean = 30f + 25f * q;
                owner.headLook = Aim(t) - Vector3.up * 2f;
            }

            /// <summary>
            /// Brings head reach down from 1, lean from 55 and crouch from Pin's 1.1, all to 0.
            /// </summary>
            internal void ReachRecover(float q, float h)
            {
                float rest = 1f - q;
                owner.headReach = rest;
                owner.lean = 55f * rest;
                owner.crouch = 1.1f * rest;
            }
        }

        /// <summary>Scrambling away on all fours, rising, then backing off while facing the target.</summary>
        private sealed class Retreat
        {
            public Mechanoid owner;
            /// <summary>
            /// Distance already covered; Scramble's step is the eased total minus this.
            /// </summary>
            public float moved;
            public Vector3 dir;
            public int arm;
            public UnitRef t;
            /// <summary>
            /// Direction BackOff walks along, independent of dir.
            /// </summary>
            public Vector3 away;

            internal void Scramble(float q, float h)
            {
                // The step is 9*S*Fx.Out(q) minus moved, so starting from moved = 0 the total
                // always equals the eased target whatever h was. With S = 1, Out values of 0.5
                // then 0.8 give steps of 4.5 then 2.7.
                float step = 9f * owner.S * Fx.Out(q) - moved;
                moved += step;
                owner.MoveBy(dir * step, false);
                owner.quad = 1f;
                owner.crouch = 0.6f;
                owner.lean = 10f;
                owner.armW[arm] = 1f - q;
                owner.headLook = Aim(t);
                // Keeps facing the prey while moving away along dir.
                owner.TurnTo(Foot(t), 200f, h);
                if (Random.value < 0.7f)
                {
                    for (int b = 0; b < 2; b++)
                        Fx3D.DustPuff(owner.OnGround(owner.handPos[b]) + Vector3.up * 0.3f, 1.6f * owner.S);
                    // A drag streak on the ground runs from under the owner 2.5*S back along -dir.
                    Fx.Line(owner.OnGround(owner.pos) + Vector3.up * 0.2f,
                        owner.OnGround(owner.pos) - dir * (2.5f * owner.S) + Vector3.up * 0.2f,
                        0.6f * owner.S, new Color(0.45f, 0.4f, 0.34f, 0.5f), 0.8f, false);
                }
            }

            /// <summary>
            /// quad goes from 1 to 0 and lean from 10 to -12, still facing the prey.
            /// </summary>
            internal void Rise(float q, float h)
            {
                owner.quad = 1f - q;
                owner.lean = Mathf.Lerp(10f, -12f, q);
                owner.headLook = Aim(t);
                owner.TurnTo(Foot(t), 300f, h);
            }

            internal void BackOff(float q, float h)
            {
                // Moves at a constant 14*S per unit of h along away while turning toward the prey,
                // so it backs off facing it.
                owner.MoveBy(away * (14f * owner.S * h), false);
                owner.TurnTo(Foot(t), 300f, h);
            }

            /// <summary>
            /// Releases both arms together and eases Rise's lean of -12 back to 0.
            /// </summary>
            internal void Settle(float q, float h)
            {
                owner.lean = -12f * (1f - q);
                owner.armW[0] = 1f - q;
                owner.armW[1] = 1f - q;
            }
        }

        /// <summary>Swipe with the free arm: cock across the body, then rake through the target.</summary>
        private sealed class SwipeStep
        {
            public Mechanoid owner;
            public UnitRef t;
            public int side;
            /// <summary>
            /// Cock swings toward +right*sg and Rake sweeps back toward -right*sg.
            /// </summary>
            public float sg;
            /// <summary>
            /// Hand position from the previous Rake call; the first trail segment starts from
            /// whatever is stored here.
            /// </summary>
            public Vector3 last;

            internal void Cock(float q, float h)
            {
                owner.TurnTo(Foot(t), 300f, h);
                // Cocks the hand 2.5*S up, 2.5*S to the sg side and 0.6*S back from the shoulder,
                // while twist builds to 40*sg.
                owner.armAim[side] = owner.shoulderPos[side]
                    + (Vector3.up * 2.5f + owner.right * (sg * 2.5f) - owner.fwd * 0.6f) * owner.S;
                owner.armW[side] = q;
                owner.twist = sg * 40f * q;
            }

            internal void Rake(float q, float h)
            {
                Vector3 target = Aim(t);
                // The reach toward the target is clamped to 4.2*S from the shoulder. It is then
                // shifted across by up to 2.5*S and down by up to 1.2*S as q grows, so the hand
                // rakes through even a prey that is out of reach.
                owner.armAim[side] = owner.shoulderPos[side]
                    + Vector3.ClampMagnitude(target - owner.shoulderPos[side], 4.2f * owner.S)
                    - owner.right * (sg * 2.5f * owner.S * q)
                    - Vector3.up * (1.2f * owner.S * q);
                owner.twist = Mathf.Lerp(sg * 40f, -sg * 45f, q);
                // Lunges at 2*S/0.12, about 16.7*S per unit of h; an h total of 0.12 carries the
                // owner 2*S forward.
                owner.MoveBy(owner.fwd * (2f * owner.S * h / 0.12f), false);
                Fx.Line(last, owner.handPos[side], 1f * owner.S, Pal.A(MePal.RageHot, 0.7f), 0.2f, true);
                last = owner.handPos[side];
                if (Random.value < 0.4f) owner.Ghost(0.25f, Pal.A(MePal.Rage, 0.3f));
            }

            /// <summary>
            /// Drops the arm weight and untwists from Rake's -45*sg to 0.
            /// </summary>
            internal void Recover(float q, float h)
            {
                owner.armW[side] = 1f - q;
                owner.twist = -sg * 45f * (1f - q);
            }
        }

        /// <summary>Tackle: dive in, plough the prey along the ground, wrestle it, then rise and roar.</summary>
        private sealed class Tackle
        {
            public Mechanoid owner;
            public float a0;
            /// <summary>
            /// When true, the prey is placed through Keep. When false, Plough and Wrestle follow
            /// its foot and move it with BidMove or Floor.
            /// </summary>
            public bool held;
            public UnitRef t;
            public float ploughed;
            /// <summary>
            /// Ground contact point of the plough, which the owner trails along -heading.
            /// </summary>
            public Vector3 c;
            public Vector3 heading;
            public float furrow;
            /// <summary>
            /// Sideways vector for the dust puffs, the prey's shudder and the arm spread.
            /// </summary>
            public Vector3 sideV;
            public bool win;
            /// <summary>
            /// Smoothed struggle value; its positive part drives the prey down and its negative
            /// part lifts it.
            /// </summary>
            public float press;
            public float beat;
            /// <summary>
            /// Sign of press at the last one-shot impact, so each swing triggers its impact only
            /// once.
            /// </summary>
            public float lastSign;
            public Vector3 dir;

            internal void Dive(float q, float h)
            {
                // Falls from a0 to 0 along 1 - q*q, slow at first: at q = 0.5 the height is still
                // 0.75*a0.
                owner.air = a0 * (1f - q * q);
                owner.lean = 40f + 25f * q;
                owner.quad = 0.7f;
                owner.mouthOpen = 1f;
                // The prey rides 2.5*S ahead of the chest and sinks 2.5*S as q grows, with the
                // hold rate rising from 0 to 80.
                if (held)
                    owner.Keep(t, owner.chest + owner.fwd * (2.5f * owner.S) - Vector3.up * (2.5f * owner.S * q), 80f * q);
            }

            internal void Plough(float q, float h)
            {
                // Uses the same eased-total step as Retreat.Scramble, here for 10*S, and advances
                // c along heading by each step.
                float step = 10f * owner.S * Fx.Out(q) - ploughed;
                ploughed += step;
                c += heading * step;
                if (held)
                    owner.Keep(t, owner.OnGround(c) + Vector3.up * (1.4f * owner.S), 90f);
                else
                {
                    // Without a hold, the prey is pushed by the step and c snaps to its foot, so
                    // the owner follows where the prey actually ends up.
                    owner.BidMove(t, heading * step);
                    c = Foot(t);
                }
                // Places the owner 2.2*S behind c along heading.
                owner.MoveBy(c - heading * (2.2f * owner.S) - owner.pos, false);
                owner.lean = 62f;
                owner.crouch = 1.2f;
                owner.quad = 0.8f;
                owner.mouthOpen = 0.7f;
                owner.headLook = Aim(t);
                furrow += step;
                // A crack, dust and debris come once per 1.8*S of travel. furrow resets to 0, so
                // 10*S of ploughing yields at most five.
                if (furrow < 1.8f * owner.S) return;
                furrow = 0f;
                Vector3 ground = owner.OnGround(c);
                Fx.GroundCrack(ground, Vector3.up, 3.5f * owner.S, false, false, false);
                for (int s = -1; s <= 1; s += 2)
                    Fx3D.DustPuff(ground + sideV * (s * 2.5f * owner.S) + Vector3.up * 0.4f, 2.6f * owner.S);
                Fx.Debris(ground, 5, 7f);
                ScreenFx.Shake(0.6f, 0.1f);
            }

            internal void Wrestle(float q, float h)
            {
                if (!held) c = Foot(t);
                // Three damped half-cycles shrink to 70% by q = 1, plus a ±0.9*q*q bias. At q = 1
                // the sine is 0, so swing ends at 0.9 on a win and -0.9 on a loss.
                float swing = Mathf.Sin(q * Mathf.PI * 3f) * (1f - 0.3f * q) + (win ? 0.9f : -0.9f) * q * q;
                // Frame-rate-independent exponential smoothing toward the clamped swing. With h =
                // 0.016 the factor 1 - e^-0.16 is about 0.148, so press closes about 15% of the
                // gap per call.
                press = Mathf.Lerp(press, Mathf.Clamp(swing, -1f, 1f), 1f - Mathf.Exp(-10f * h));
                // lift takes the negative part of press and drive the positive part, so at most
                // one of them is nonzero.
                float lift = Mathf.Max(0f, -press);
                float drive = Mathf.Max(0f, press);
                float shudder = Mathf.Sin(Time.time * 32f);
                // Held prey rises up to 1.4*S with lift and sinks 0.3*S with drive, shuddering
                // sideways, and the hold rate drops from 90 to 68 at full lift. Free prey is
                // floored with probability 2*h per call.
                if (held)
                    owner.Keep(t, owner.OnGround(c)
                        + Vector3.up * ((1.4f + 1.4f * lift - 0.3f * drive) * owner.S)
                        + sideV * (shudder * 0.15f * owner.S), 90f - 22f * lift);
                else if (Random.value < h * 2f)
                    owner.Floor(t, heading, 0.5f);
                Vector3 behind = c - heading * (2f * owner.S);
                // Closes a min(1, 10*h) fraction of the gap to the point 2*S behind c per call, so
                // it never overshoots.
                owner.MoveBy((behind - owner.pos) * Mathf.Min(1f, 10f * h), false);
                owner.air = lift * 2.6f * owner.S;
                owner.quad = 0.25f;
                owner.lean = Mathf.Lerp(48f, 70f, drive) - 18f * lift;
                owner.crouch = Mathf.Lerp(0.9f, 1.25f, drive);
                owner.roll = shudder * (2f + 4f * lift);
                for (int i = 0; i < 2; i++)
                {
                    float s = i == 0 ? -1f : 1f;
                    Vector3 low = Aim(t) + sideV * (s * 1.4f * owner.S)
                        - Vector3.up * ((0.4f + 0.6f * drive) * owner.S);
                    Vector3 high = Aim(t) + sideV * (s * 1.8f * owner.S) + Vector3.up * (0.6f * owner.S)
                        + Random.insideUnitSphere * (0.5f * owner.S * lift);
                    // Hands blend from a low grip beside the prey to a high, shaking grip as lift
                    // rises; an arm failing ArmOk gets weight 0.
                    owner.armAim[i] = Vector3.Lerp(low, high, lift);
                    owner.armW[i] = owner.ArmOk(i) ? 1f : 0f;
                }
                owner.headBusy = true;
                owner.headReach = 0.4f + 0.5f * drive;
                owner.headLook = Aim(t) + Vector3.up * (0.6f * owner.S);
                owner.mouthOpen = 0.5f + 0.4f * Mathf.Abs(shudder) * (0.4f + 0.6f * drive);
                owner.spasmHead = sideV * (shudder * 0.15f);
                // Mathf.Sign returns 1 for 0, so a press of exactly 0 counts as positive.
                float sign = Mathf.Sign(press);
                beat -= h;
                // Fires once per change of sign, and only after press passes 0.15, so wobbles near
                // zero do not retrigger it. Positive swings slam down; negative ones lift with a
                // roar.
                if (sign != lastSign && Mathf.Abs(press) > 0.15f)
                {
                    lastSign = sign;
                    Vector3 ground = owner.OnGround(c);
                    if (sign > 0f)
                    {
                        Fx.GroundCrack(ground, Vector3.up, 4f * owner.S, false, false, false);
                        Fx3D.DustBlast(ground, 2.4f * owner.S);
                        Fx.Clash(Aim(t), Vector3.down, true);
                        // Each downward slam kicks sagVel down by 2.4*S.
                        owner.sagVel -= 2.4f * owner.S;
                        Sfx.MechSound(MechCue.Impact3, Aim(t), 0.7f);
                    }
                    else
                    {
                        Fx.Clash(Aim(t) + Vector3.up * owner.S, Vector3.up, true);
                        Fx3D.DustPuff(ground + Vector3.up * 0.4f, 2.2f * owner.S);
                        Sfx.MechSound(MechCue.BerserkRoar, owner.mouthPos, 0.5f);
                    }
                    ScreenFx.Shake(0.6f, 0.15f);
                }
                // Sparks come every 0.22 of h, with an extra small crack when drive exceeds 0.3.
                if (beat <= 0f)
                {
                    beat = 0.22f;
                    Fx3D.Sparks(Aim(t) + Random.insideUnitSphere * (0.8f * owner.S), Vector3.up, 6, 9f,
                        Color.white, MePal.Rage, 0.05f);
                    if (drive > 0.3f)
                        Fx.GroundCrack(owner.OnGround(c + Random.insideUnitSphere * (2f * owner.S)), Vector3.up,
                            2.2f * owner.S, false, false, false);
                }
            }

            /// <summary>
            /// Lands, eases lean from 70 to 20 and crouch from 1.25 to 0.9, and spreads arm 0
            /// toward -right and arm 1 toward +right by 3*S. Arm weights rise with q wherever ArmOk
            /// allows.
            /// </summary>
            internal void Rise(float q, float h)
            {
                owner.air = 0f;
                owner.lean = Mathf.Lerp(70f, 20f, q);
                owner.crouch = Mathf.Lerp(1.25f, 0.9f, q);
                for (int i = 0; i < 2; i++)
                {
                    owner.armAim[i] = owner.shoulderPos[i]
                        + (owner.right * ((i == 0 ? -1f : 1f) * 3f) + Vector3.up * 1f) * owner.S;
                    owner.armW[i] = owner.ArmOk(i) ? q : 0f;
                }
                owner.mouthOpen = 1f;
                owner.headLook = owner.visor + Vector3.up * 8f + owner.fwd * 4f;
                if (held)
                    owner.Keep(t, owner.OnGround(c) + Vector3.up * (1.2f * owner.S), 90f);
            }

            internal void Roar(float q, float h)
            {
                // Staggers the roar: quad drops over q 0–0.3, lean and arm weights come in over
                // 0.2–0.4, and the mouth opens over 0.25–0.4.
                owner.quad = 1f - Fx.SS(0f, 0.3f, q);
                owner.lean = -15f * Fx.SS(0.2f, 0.4f, q);
                for (int i = 0; i < 2; i++)
                {
                    owner.armAim[i] = owner.shoulderPos[i]
                        + (owner.right * ((i == 0 ? -1f : 1f) * 3.8f) - Vector3.up * 0.4f - owner.fwd * 0.3f) * owner.S;
                    owner.armW[i] = Fx.SS(0.2f, 0.4f, q);
                }
                // The head switches from the target to the sky once q passes 0.3.
                owner.headLook = q < 0.3f ? Aim(t) : owner.visor + Vector3.up * 8f + owner.fwd * 6f;
                owner.mouthOpen = Fx.SS(0.25f, 0.4f, q);
                // Once q passes 0.35, rings appear on about 30% of calls and the screen shakes
                // every call.
                if (q > 0.35f && Random.value < 0.3f)
                    Fx.Ring(owner.mouthPos, Fx.Rot(owner.headDir, Vector3.up), 1f * owner.S, 9f * owner.S, 0.25f,
                        Pal.A(MePal.Rage, 0.45f), true, true);
                if (q > 0.35f)
                    ScreenFx.Shake(0.6f, 0.1f);
            }

            /// <summary>
            /// Fades lean from -15, both arm weights and the mouth down to 0.
            /// </summary>
            internal void Recover(float q, float h)
            {
                owner.lean = -15f * (1f - q);
                owner.armW[0] = 1f - q;
                owner.armW[1] = 1f - q;
                owner.mouthOpen = 1f - q;
            }
        }

        /// <summary>Leaving a tackle: a back-flipping vault, then a skid away on all fours.</summary>
        private sealed class TackleExit
        {
            public Vector3 from;
            public Vector3 to;
            public float moved;
            /// <summary>
            /// The tackle being left; its owner, t and dir drive both steps.
            /// </summary>
            public Tackle tackle;

            /// <summary>
            /// Travels from from to to on an Fx.SS ease under an 8*S sine arch, while flip winds to
            /// -260 by q = 1 and the head keeps tracking the prey.
            /// </summary>
            internal void Vault(float q, float h)
            {
                Mechanoid owner = tackle.owner;
                owner.MoveBy(Vector3.Lerp(from, to, Fx.SS(0f, 1f, q)) - owner.pos, false);
                owner.air = 8f * owner.S * Mathf.Sin(q * Mathf.PI);
                owner.flip = -260f * q;
                owner.TurnTo(Foot(tackle.t), 200f, h);
                owner.headLook = Aim(tackle.t);
                // Calls Rush on every Vault step with -dir and 6.
                owner.Rush(-tackle.dir, 6f);
            }

            internal void Skid(float q, float h)
            {
                Mechanoid owner = tackle.owner;
                // Uses the same eased-total step as Retreat.Scramble, covering 7*S along -dir.
                float step = 7f * owner.S * Fx.Out(q) - moved;
                moved += step;
                owner.MoveBy(-tackle.dir * step, false);
                owner.quad = 1f;
                owner.crouch = 0.6f;
                owner.headLook = Aim(tackle.t);
                owner.TurnTo(Foot(tackle.t), 300f, h);
                if (Random.value < 0.7f)
                {
                    for (int b = 0; b < 2; b++)
                        Fx3D.DustPuff(owner.OnGround(owner.handPos[b]) + Vector3.up * 0.3f, 1.6f * owner.S);
                }
            }
        }

        /// <summary>Spin with a tail sweep, grab the prey and hurl it up and over.</summary>
        private sealed partial class RageRushMove
        {
            public Mechanoid owner;
            public UnitRef t;
            public Vector3 dir;
            public float y0;
            /// <summary>
            /// Its sign sets which way the spin turns.
            /// </summary>
            public float sd;
            public Vector3 grip;
            public int arm;
            public Vector3 c0;

            /// <summary>
            /// Rises from all fours: quad and crouch fade to 0 while the head looks at the prey.
            /// </summary>
            internal void Stand(float q, float h)
            {
                owner.quad = 1f - q;
                owner.crouch = 0.7f * (1f - q);
                owner.headLook = Aim(t);
            }

            internal void Spin(float q, float h)
            {
                // Yaw is set absolutely from y0, not accumulated. With sd = 1 and Fx.SS reaching
                // 1, it ends one full turn past y0.
                owner.yaw = y0 + sd * 360f * Fx.SS(0f, 1f, q);
                owner.MoveBy(dir * (5f * owner.S * h), false);
                owner.quad = 1f - q;
                // Unit vector behind the owner at the current yaw, so the tail sweeps around with
                // the spin.
                Vector3 back = Quaternion.Euler(0f, owner.yaw, 0f) * Vector3.back;
                owner.tailW = 1f;
                // The tail aims at a ground point 9*S behind, raised 1.2*S.
                owner.tailAim = owner.OnGround(owner.pos + back * (9f * owner.S)) + Vector3.up * (1.2f * owner.S);
            }

            internal void Grab(float q, float h)
            {
                // Pulls the prey from its aim point to grip with the hold rate rising from 0 to
                // 50. Meanwhile the arm reaches 1*S above grip and the body crouches to 1.3.
                owner.Keep(t, Vector3.Lerp(Aim(t), grip, q), 50f * q);
                owner.armAim[arm] = grip + Vector3.up * (1f * owner.S);
                owner.armW[arm] = q;
                owner.crouch = 1.3f * q;
                owner.lean = 15f * q;
                owner.headLook = grip;
            }

            internal void Hurl(float q, float h)
            {
                owner.air = 9f * owner.S * Mathf.Sin(q * Mathf.PI);
                // The owner drifts 3*S along dir from c0 while a 9*S arch lifts it.
                owner.MoveBy(c0 + dir * (3f * owner.S * q) - owner.pos, false);
                owner.flip = 40f * Mathf.Sin(q * Mathf.PI);
                owner.crouch = 1.3f * (1f - Fx.SS(0f, 0.2f, q));
                // arc runs from -0.3π to 1.25π, swinging the prey in a vertical loop around the
                // chest.
                float arc = Mathf.Lerp(-0.3f, 1.25f, Fx.SS(0f, 1f, q)) * Mathf.PI;
                // Tracing with S = 1: at arc -0.3π the prey is about 3.5 behind along -dir and 3.7
                // below the chest. At 0.5π it is 9 straight above, at π it is 6 ahead and 2 up,
                // and at 1.25π about 4.2 ahead and 3 below.
                Vector3 at = owner.chest
                    + (-dir * Mathf.Cos(arc) * 6f + Vector3.up * (Mathf.Sin(arc) * 7f + 2f)) * owner.S;
                // The hold rate grows from 0 to 180 with q, and the arm aims at the same point, so
                // the hand travels with the prey.
                owner.Keep(t, at, 180f * q);
                owner.armAim[arm] = at;
                owner.armW[arm] = 1f;
                if (Random.value < 0.4f)
                    Fx.Line(at, at + dir * (4f * owner.S), 0.8f * owner.S, Pal.A(Color.white, 0.4f), 0.15f, true);
            }
        }
    }
}
