/*
 * Per-frame step functions for the Mechanoid's attack moves, with each move's state held in a
 * nested class. Each method takes phase progress q, which the code treats as running from 0 to 1,
 * and frame time h. It sets pose fields on the owner (yaw, twist, lean, crouch, arm, foot and tail
 * aims and weights, jet, air) and adds movement, hits and effects. Phases of one move share state
 * through their class's fields: trail start points, once-only hit flags and running displacement
 * totals. Several moves hand over smoothly because one phase's end values are the next phase's
 * start values; ArmStrikeStep's twist, for example, ends WindUp at sg*32 and Strike at -sg*36, and
 * those are where Strike and Recover begin.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    // Step functions for the Mechanoid's moves; each takes the phase progress q and the frame time h.
    internal partial class Mechanoid : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        // eight wires hooked into the target, swung round the body and, when held, set down at the landing point
        private sealed partial class WireSweep
        {
            /// <summary>
            /// Drags the wire target round the body, carrying it through the air when held and
            /// bidding it along the ground when not. It also poses the body and arms and throws
            /// trench, streak and dust effects.
            /// </summary>
            internal void Sweep(float q, float h)
            {
                float lift = Mathf.Clamp01(q / 0.38f);
                // Swing stays 0 until q = 0.3, then rises linearly; q = 0.65 gives swing 0.5.
                float swing = Mathf.Clamp01((q - 0.3f) / 0.7f);
                // The weights 0.18 and 0.82 add to 1, so the angle reaches b0 + span only once
                // both lift and swing are full. Lift is full at q = 0.38; swing starts at q =
                // 0.3 and runs over 0.7 of q.
                float angle = b0 + span * (0.18f * Fx.SS(0f, 1f, lift) + 0.82f * Fx.SS(0f, 1f, swing));
                // The hold radius grows from r0 to rL as the swing runs, so the arc widens while
                // it turns.
                float radius = Mathf.Lerp(r0, rL, swing);
                if (held)
                {
                    // The height is 2S plus a sine hump that peaks at swing 0.5. Once swing
                    // reaches 0.5 the hump is scaled by 0.9, so at swing 0.5 the lift is 2S +
                    // 11.7S, not 15S.
                    at = owner.pos + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * radius
                        + Vector3.up * (2f * owner.S + 13f * owner.S * Mathf.Sin(swing * Mathf.PI) * (swing < 0.5f ? 1f : 0.9f));
                    // At full swing the computed arc point is dropped and the target is pinned to
                    // the landing point.
                    if (swing >= 1f) at = land;
                    // The third argument grows from 0 to 260 with swing, so the hold tightens as
                    // the swing builds.
                    owner.Keep(t, at, 260f * swing);
                }
                else
                {
                    Vector3 goal = owner.pos + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * radius;
                    // Bids the difference between the target's foot and the arc point, not an
                    // absolute position, so the move is relative to where the target stands now.
                    owner.BidMove(t, goal - Foot(t));
                    at = Aim(t);
                }
                // Yaw eases over the whole q range to 85% of the span, so the body turns slightly
                // less than the held target travels.
                owner.yaw = Mathf.LerpAngle(y0, y0 + span * 0.85f, Fx.SS(0f, 1f, q));
                owner.twist = sd * 30f * Mathf.Sin(q * Mathf.PI);
                owner.lean = Mathf.Lerp(-22f, 18f, swing);
                owner.crouch = Mathf.Lerp(1f, 0.5f, swing);
                // All eight wires run from their own anchor to the shared hold point plus a
                // per-wire offset, which keeps them fanned out instead of merged.
                for (int w = 0; w < 8; w++)
                    owner.Wire(owner.WireFrom(ks[w]), at + offs[w], true);
                for (int side = 0; side < 2; side++)
                {
                    Vector3 toHold = at - owner.shoulderPos[side];
                    // This falls back to the facing direction when the hold point is on the
                    // shoulder, since normalizing a near-zero vector gives no usable direction.
                    Vector3 reach = toHold.sqrMagnitude > 0.0001f ? toHold.normalized : owner.fwd;
                    owner.armAim[side] = owner.shoulderPos[side] + reach * (4f * owner.S) + Vector3.up * (1.5f * owner.S * swing);
                    owner.armW[side] = 1f;
                }
                // the dragged target ploughs a trench early in the swing
                trench += (at - lastAt).magnitude;
                lastAt = at;
                // Cracks only appear in the first quarter of the swing, about one every 2.2S of
                // travel, and the counter resets after each one.
                if (swing < 0.25f && trench > 2.2f * owner.S)
                {
                    trench = 0f;
                    Vector3 ground = owner.OnGround(at);
                    Fx.GroundCrack(ground, Vector3.up, 3f * owner.S, false, false, false);
                    Fx3D.DustPuff(ground + Vector3.up * 0.4f, 2.6f * owner.S);
                }
                if (swing > 0.2f && Random.value < 0.4f)
                    Fx.Line(at, at - (at - owner.pos).normalized * (5f * owner.S), 0.6f * owner.S, Pal.A(Color.white, 0.35f), 0.15f, true);
                if (Random.value < 0.3f)
                    Fx3D.DustPuff(owner.OnGround(owner.pos) + Vector3.up * 0.3f, 2f * owner.S);
            }

            internal void Recoil(float q, float h)
            {
                // Backward slide whose speed fades linearly to zero with q. Over the phase it
                // covers about half of 7S times the phase's duration.
                owner.MoveBy(dir * (7f * owner.S * h * (1f - q)), false);
                owner.lean = 18f + 8f * Mathf.Sin(q * Mathf.PI);
                for (int w = 0; w < 8; w++)
                    owner.Wire(owner.WireFrom(ks[w]), Vector3.Lerp(g + Vector3.up * owner.S, owner.WireFrom(ks[w]), q * 0.5f), false);
            }

            internal void Retract(float q, float h)
            {
                for (int w = 0; w < 8; w++)
                    owner.Wire(owner.WireFrom(ks[w]), Vector3.Lerp(g + Vector3.up * owner.S, owner.WireFrom(ks[w]), q), false);
                owner.twist = 0f;
                owner.crouch = 0.6f * (1f - q);
                owner.lean = 26f * (1f - q);
                owner.armW[0] = 1f - q;
                owner.armW[1] = 1f - q;
            }
        }

        /// <summary>
        /// A step backward taken after the wire sweep, reaching the sweep's owner through its sweep
        /// reference.
        /// </summary>
        private sealed class WireBackstep
        {
            /// <summary>
            /// The displacement already applied. It must be 0 when the phase starts, because each
            /// frame moves only the difference from this total.
            /// </summary>
            public float moved;
            public WireSweep sweep;

            internal void StepBack(float q, float h)
            {
                // The step is the target total, 4.5*S*Fx.Out(q), minus what has already been
                // moved. Frame steps therefore always sum to that curve whatever the frame rate;
                // with moved 1.0 and a target of 1.6 this frame moves 0.6.
                float step = 4.5f * sweep.owner.S * Fx.Out(q) - moved;
                moved += step;
                sweep.owner.MoveBy(-sweep.toward * step, false);
                sweep.owner.lean = -16f * (1f - q);
                sweep.owner.crouch = 0.9f * (1f - q);
                sweep.owner.armW[0] = 1f - q;
                sweep.owner.armW[1] = 1f - q;
            }
        }

        /// <summary>
        /// A single blade arc with one arm. sg picks the side the cut starts from, and d is the
        /// direction it ends toward.
        /// </summary>
        private sealed class BladeSlash
        {
            public Mechanoid owner;
            public int arm;
            public float sg;
            public Vector3 d;
            public Vector3 lastTip;

            internal void Slash(float q, float h)
            {
                // The arc starts out to one side and raised, then slerps to d, pulled half a unit
                // back across the body; sg = -1 mirrors it.
                Vector3 from = owner.right * sg + Vector3.up * 0.6f;
                Vector3 to = d - owner.right * (sg * 0.5f);
                // The direction is normalized and scaled to 4S, so the hand stays 4S from the
                // shoulder all along the arc.
                owner.armAim[arm] = owner.shoulderPos[arm] + Vector3.Slerp(from, to, q).normalized * (4f * owner.S);
                owner.armW[arm] = 1f;
                owner.twist = Mathf.Lerp(sg * 14f, -sg * 20f, q);
                // The gold trail joins last frame's tip to this frame's, so lastTip must hold a
                // real tip position before the first call.
                Fx.Line(lastTip, owner.BladeTip(arm), 0.9f * owner.S, Pal.A(MePal.Gold, 0.8f), 0.18f, true);
                lastTip = owner.BladeTip(arm);
            }

            internal void Recover(float q, float h)
            {
                // Arm weight and twist both fall linearly from the values Slash ends with.
                owner.armW[arm] = 1f - q;
                owner.twist = -sg * 20f * (1f - q);
            }
        }

        // a punch or a blade swing with one arm
        private sealed class ArmStrikeStep
        {
            public Mechanoid owner;
            public UnitRef t;
            public float sg;
            public int side;
            public bool punch;
            public float swing;
            public Vector3 last;
            public bool blade;
            public bool hit;
            public float power;

            /// <summary>
            /// Turns toward the target while cocking the arm. k eases from 0 to 1, so the arm
            /// weight and body wind-up grow smoothly.
            /// </summary>
            internal void WindUp(float q, float h)
            {
                float k = Fx.SS(0f, 1f, q);
                owner.TurnTo(Foot(t), 240f, h);
                owner.twist = sg * 32f * k;
                owner.lean = -5f * k;
                // A punch cocks low and behind the shoulder at (1.7 back, 0.2 up, 0.8 out); a
                // blade swing cocks high and wide at (0.6 back, 2.3 up, 2.3 out). Both are in
                // units of S.
                Vector3 cocked = -owner.fwd * (punch ? 1.7f : 0.6f) + Vector3.up * (punch ? 0.2f : 2.3f) + owner.right * (sg * (punch ? 0.8f : 2.3f));
                owner.armAim[side] = owner.shoulderPos[side] + cocked * owner.S;
                owner.armW[side] = k;
                if (owner.boosted) owner.BoostFx();
            }

            internal void Strike(float q, float h)
            {
                float k = Fx.SS(0f, 1f, q);
                // If the target is gone, the strike still plays out, aimed at a point 5S ahead of
                // the chest.
                Vector3 target = t.unit != null ? Aim(t) : owner.chest + owner.fwd * (5f * owner.S);
                // Clamps the reach to 4.2S. A target 10S away gives an aim 4.2S along the same
                // line, while nearer targets are aimed at directly.
                Vector3 aim = owner.shoulderPos[side] + Vector3.ClampMagnitude(target - owner.shoulderPos[side], 4.2f * owner.S);
                if (!punch)
                    aim += (-owner.right * (sg * 2f) - Vector3.up * 1.4f) * (owner.S * k);
                owner.armAim[side] = aim;
                owner.armW[side] = 1f;
                owner.twist = Mathf.Lerp(sg * 32f, -sg * 36f, k);
                owner.lean = Mathf.Lerp(-5f, 13f, k);
                // The lunge per frame is divided by swing. Frames whose h adds up to swing seconds
                // push about 1.3S forward, or 2.8S when boosted, at a constant speed.
                owner.MoveBy(owner.fwd * ((owner.boosted ? 2.8f : 1.3f) * owner.S * h / swing), false);
                Vector3 tip = owner.BladeTip(side);
                Fx.Line(last, tip, (blade ? 1f : 0.6f) * owner.S, Pal.A(blade ? MePal.Gold : Color.white, 0.75f), 0.18f, true);
                last = tip;
                if (owner.boosted) owner.BoostFx();
                // Damage lands once, on the first frame with q at or past 0.6. The hit flag must
                // be false when the move starts, and later frames skip this block.
                if (!hit && q >= 0.6f)
                {
                    hit = true;
                    owner.ArmHit(side, t, punch ? 260f : 220f, power, punch);
                }
            }

            internal void Recover(float q, float h)
            {
                // k runs from 1 to 0, unwinding from the twist and lean values Strike ends on.
                float k = 1f - Fx.SS(0f, 1f, q);
                owner.twist = -sg * 36f * k;
                owner.lean = 13f * k;
                owner.armW[side] = k;
            }
        }

        private sealed class LegKick
        {
            public Mechanoid owner;
            public UnitRef t;
            public float sg;
            public int leg;
            public Vector3 last;
            public bool hit;

            /// <summary>
            /// Turns toward the target and draws the kicking foot below and behind the hip on the
            /// sg side, easing its weight in with k.
            /// </summary>
            internal void WindUp(float q, float h)
            {
                float k = Fx.SS(0f, 1f, q);
                owner.TurnTo(Foot(t), 240f, h);
                owner.lean = -10f * k;
                owner.twist = -sg * 14f * k;
                owner.footAim[leg] = owner.hips + (owner.right * (sg * 1.1f) - owner.fwd * 0.8f - Vector3.up * 1.6f) * owner.S;
                owner.footW[leg] = k;
                if (owner.boosted) owner.BoostFx();
            }

            internal void Strike(float q, float h)
            {
                // The kick starts from a hip point 1.05S to the sg side. Without a target it aims
                // 4S straight ahead of that point.
                Vector3 hip = owner.hips + owner.right * (sg * 1.05f * owner.S);
                Vector3 target = t.unit != null ? Aim(t) : hip + owner.fwd * (4f * owner.S);
                // Limits the kick to 4.9S from the hip, so far targets are kicked at full
                // extension along their direction.
                owner.footAim[leg] = hip + Vector3.ClampMagnitude(target - hip, 4.9f * owner.S);
                owner.footW[leg] = 1f;
                owner.lean = -14f;
                Fx.Line(last, owner.footPos[leg], 0.9f * owner.S, Pal.A(Color.white, 0.7f), 0.18f, true);
                last = owner.footPos[leg];
                if (owner.boosted) owner.BoostFx();
                // One hit, from q = 0.6 on. The fourth argument is a knock vector of 19 forward
                // and 10 up, which fixes the launch direction relative to the owner's facing.
                if (!hit && q >= 0.6f)
                {
                    hit = true;
                    owner.FootHit(owner.footPos[leg], t, 280f, owner.fwd * 19f + Vector3.up * 10f, 2.3f);
                }
            }

            internal void Recover(float q, float h)
            {
                // Lean, twist and foot weight fade together from the Strike end pose to zero.
                float k = 1f - Fx.SS(0f, 1f, q);
                owner.lean = -14f * k;
                owner.twist = -sg * 14f * k;
                owner.footW[leg] = k;
            }
        }

        private sealed class StompStep
        {
            public Mechanoid owner;
            public UnitRef t;
            public int leg;
            public float sg;
            public Vector3 up0;
            public Vector3 g;

            /// <summary>
            /// Lifts the foot forward and out to the sg side, 1.8S ahead and 0.6S below the hips.
            /// </summary>
            internal void Raise(float q, float h)
            {
                float k = Fx.SS(0f, 1f, q);
                owner.TurnTo(Foot(t), 240f, h);
                owner.footAim[leg] = owner.hips + (owner.right * (sg * 1.1f) + owner.fwd * 1.8f - Vector3.up * 0.6f) * owner.S;
                owner.footW[leg] = k;
                owner.lean = -6f * k;
            }

            internal void Drop(float q, float h)
            {
                // Moving with q*q makes the foot speed up as it falls: at q = 0.5 it has covered a
                // quarter of the way from up0 to g. Both points must be set before this phase
                // runs.
                owner.footAim[leg] = Vector3.Lerp(up0, g, q * q);
                owner.lean = Mathf.Lerp(-6f, 10f, q);
                owner.crouch = 0.8f * q;
            }

            internal void Recover(float q, float h)
            {
                // Lean, crouch and foot weight ease out from the values Drop ends with.
                float k = 1f - Fx.SS(0f, 1f, q);
                owner.lean = 10f * k;
                owner.crouch = 0.8f * k;
                owner.footW[leg] = k;
            }
        }

        // a full turn with the tail low: every foe in the swept cone is struck once
        private sealed class TailSweep
        {
            public Mechanoid owner;
            public float sd;
            public float y0;
            public Vector3 last;
            public HashSet<int> done;

            /// <summary>
            /// Coils the body against the coming spin and lays the tail on the ground 10S behind,
            /// 1.3S up, with its weight growing with q.
            /// </summary>
            internal void Coil(float q, float h)
            {
                owner.twist = -sd * 30f * q;
                owner.crouch = 0.6f * q;
                owner.tailW = q;
                owner.tailAim = owner.OnGround(owner.pos - owner.fwd * (10f * owner.S)) + Vector3.up * (1.3f * owner.S);
            }

            internal void Spin(float q, float h)
            {
                // A full 360-degree turn eased over the phase. sd sets its direction and y0 is the
                // yaw it starts from.
                owner.yaw = y0 + sd * 360f * Fx.SS(0f, 1f, q);
                Vector3 back = Quaternion.Euler(0f, owner.yaw, 0f) * Vector3.back;
                // The tail tip tracks a ground point 10.5S behind the current yaw, so it sweeps a
                // full circle round the body.
                owner.tailAim = owner.OnGround(owner.pos + back * (10.5f * owner.S)) + Vector3.up * (1.3f * owner.S);
                owner.tailW = 1f;
                owner.twist = Mathf.Lerp(-sd * 30f, sd * 20f, q);
                Fx.Line(last, owner.TailTip(), 0.8f * owner.S, Pal.A(Color.white, 0.7f), 0.2f, true);
                last = owner.TailTip();
                if (owner.boosted) owner.BoostFx();
                // A horizontal push perpendicular to the tail's direction; its sign flips with sd.
                Vector3 sweepDir = Vector3.Cross(Vector3.up, back) * -sd;
                for (int i = 0; i < owner.foes.Count; i++)
                {
                    UnitRef foe = owner.foes[i];
                    // done stores the ids of foes already struck, so each foe is hit at most once
                    // per sweep. It must be empty when the move starts.
                    if (foe.unit == null || foe.Dead || done.Contains(foe.id) || !Reachable(foe)) continue;
                    Vector3 flat = Foot(foe) - owner.pos;
                    flat.y = 0f;
                    // A foe counts if its flat distance is between 2S and the reach and it lies
                    // within 30 degrees of the tail direction. The reach is 11.5S, or 14.5S for a
                    // giant; with S = 1, a giant 13 units away in that cone is hit.
                    float reach = 11.5f * owner.S + (foe.Giant ? 3f * owner.S : 0f);
                    if (flat.magnitude > reach || flat.magnitude < 2f * owner.S || Vector3.Angle(flat, back) > 30f) continue;
                    done.Add(foe.id);
                    bool titan = IsTitan(foe);
                    // done.Count is 1 only right after the first foe is added, so the impact sound
                    // plays once per sweep.
                    if (done.Count == 1) owner.ImpactSound(Aim(foe));
                    Fx.Clash(Aim(foe), sweepDir, titan);
                    // Titans take 320 damage with no knockback and are not passed to Crater.Track.
                    // Other foes take 260 and are knocked along the sweep and up.
                    owner.Hurt(foe, titan ? 320f : 260f, titan ? Vector3.zero : sweepDir * 17f + Vector3.up * 8f);
                    if (!titan) Crater.Track(foe, Hydra.SizeOf(foe));
                }
            }

            internal void Recover(float q, float h)
            {
                owner.twist = sd * 20f * (1f - q);
                owner.crouch = 0.6f * (1f - q);
                owner.tailW = 1f - q;
            }
        }

        private sealed class JetDash
        {
            public Mechanoid owner;
            public UnitRef t;
            public float sd;
            public Vector3 dir;

            /// <summary>
            /// Turns toward the target and builds crouch, lean, twist and jet linearly with q. Its
            /// random ground rings shrink from 6S to 2S as the charge fills.
            /// </summary>
            internal void Charge(float q, float h)
            {
                owner.TurnTo(Foot(t), 220f, h);
                owner.crouch = 1f * q;
                owner.lean = 18f * q;
                owner.twist = sd * 42f * q;
                owner.jet = q;
                if (Random.value < 0.4f)
                    Fx.Ring(owner.OnGround(owner.pos) + Vector3.up * 0.3f, Fx.Rot(Vector3.up, Vector3.forward), (6f - 4f * q) * owner.S, 1.5f * owner.S, 0.15f, Pal.A(MePal.Jet, 0.4f), true, true);
            }

            internal void Hop(float q, float h)
            {
                // A short hop forward whose speed fades linearly. If the phase spans 0.5 s of h,
                // the total comes to 1.5S.
                owner.MoveBy(dir * (3f * owner.S * (1f - q) * h / 0.5f), false);
                owner.lean = Mathf.Lerp(30f, 0f, q) + 12f * Mathf.Sin(q * Mathf.PI);
                owner.twist = sd * 42f * (1f - q);
                // The crouch rises from 0.6 to 1.2 in mid-hop and returns to 0.6.
                owner.crouch = 0.6f + 0.6f * Mathf.Sin(q * Mathf.PI);
            }

            internal void Slide(float q, float h)
            {
                // The same linear fade at a higher speed. If the phase spans 0.45 s, the slide
                // covers 4S, throwing sparks forward on about half the frames.
                owner.MoveBy(dir * (8f * owner.S * (1f - q) * h / 0.45f), false);
                owner.lean = 30f * (1f - q);
                owner.twist = sd * 42f * (1f - q);
                if (Random.value < 0.5f)
                    Fx3D.Sparks(owner.OnGround(owner.pos) + Vector3.up * 0.2f, dir + Vector3.up, 4, 10f, Color.white, MePal.Hazard, 0.05f);
            }

            internal void Settle(float q, float h)
            {
                // Eases the crouch from 1.2 down to zero.
                owner.crouch = 1.2f * (1f - q);
            }
        }

        private sealed class JetSpinAway
        {
            /// <summary>
            /// The displacement already applied along away; it must start at 0 for the same
            /// difference-per-frame scheme as WireBackstep.
            /// </summary>
            public float moved;
            public Vector3 away;
            public JetDash dash;

            internal void SpinAway(float q, float h)
            {
                Mechanoid owner = dash.owner;
                // Frame steps sum to 15*S*Fx.Out(q) along away whatever the frame rate.
                float step = 15f * owner.S * Fx.Out(q) - moved;
                moved += step;
                owner.MoveBy(away * step, false);
                // The spin rate starts at 260 degrees per second and fades to zero. Roll makes one
                // full sine cycle, damped by (1 - q).
                owner.yaw += 260f * (1f - q) * h;
                owner.lean = 10f * (1f - q);
                owner.roll = 16f * Mathf.Sin(q * Mathf.PI * 2f) * (1f - q);
                owner.crouch = 1.3f;
                owner.twist = dash.sd * 42f * (1f - q);
                if (Random.value < 0.6f)
                    Fx3D.Sparks(owner.OnGround(owner.pos) + Vector3.up * 0.2f, -away + Vector3.up, 4, 10f, Color.white, MePal.Hazard, 0.05f);
                if (Random.value < 0.4f)
                    Fx3D.DustPuff(owner.OnGround(owner.pos) + Vector3.up * 0.3f, 2.2f * owner.S);
            }
        }

        // grab, rise and whirl with whatever is carried
        private sealed class Cyclone
        {
            public Mechanoid owner;
            public UnitRef t;
            public bool titan;
            public Vector3 l0;
            public Vector3 l1;

            /// <summary>
            /// Closes in on the target and spreads both hands round a grip point while crouching
            /// and firing the jets.
            /// </summary>
            internal void Gather(float q, float h)
            {
                owner.TurnTo(Foot(t), 260f, h);
                owner.crouch = 0.9f * q;
                owner.lean = 14f * q;
                owner.jet = 0.4f * q;
                // Advances at 7S per second only while the horizontal gap is over 7S for giants or
                // 4S for others, then stops so the grab happens at arm's length.
                if (Hydra.Flat(Foot(t), owner.pos) > (t.Giant ? 7f : 4f) * owner.S)
                    owner.MoveBy(owner.fwd * (7f * owner.S * h), false);
                // Titans are gripped at their aim point; other units are gripped 1S above the
                // ground under their feet.
                Vector3 grip = titan ? Aim(t) : owner.OnGround(Foot(t)) + Vector3.up * (1f * owner.S);
                for (int side = 0; side < 2; side++)
                {
                    owner.armAim[side] = grip + owner.right * ((side == 0 ? -1f : 1f) * (titan ? 1.6f : 1.2f) * owner.S);
                    owner.armW[side] = q;
                }
            }

            internal void LetGo(float q, float h)
            {
                owner.crouch = 0.9f * (1f - q);
                owner.lean = 14f * (1f - q);
                owner.armW[0] = 1f - q;
                owner.armW[1] = 1f - q;
            }

            internal void Whirl(float q, float h)
            {
                // Altitude eases to 11S by q = 0.8 and holds there for the rest of the phase.
                owner.air = 11f * owner.S * Fx.SS(0f, 0.8f, q);
                // The spin rate grows with q squared from 200 to 1300 degrees per second, staying
                // slow early and whipping up at the end.
                owner.yaw += Mathf.Lerp(200f, 1300f, q * q) * h;
                owner.jet = 1f;
                for (int side = 0; side < 2; side++)
                {
                    owner.armAim[side] = owner.shoulderPos[side] + (owner.right * ((side == 0 ? -1f : 1f) * 4f) + Vector3.up * 0.5f) * owner.S;
                    owner.armW[side] = 1f;
                }
                // Each carried unit is placed at its hand point every frame, so carryAt needs at
                // least as many entries as carry.
                for (int i = 0; i < owner.carry.Count; i++)
                    owner.carryAt[i] = owner.HandFor(i);
                Fx.Line(l0, owner.handPos[0], 0.5f * owner.S, Pal.A(Color.white, 0.5f), 0.12f, true);
                Fx.Line(l1, owner.handPos[1], 0.5f * owner.S, Pal.A(Color.white, 0.5f), 0.12f, true);
                l0 = owner.handPos[0];
                l1 = owner.handPos[1];
                if (Random.value < 0.25f)
                    Fx.Ring(owner.OnGround(owner.pos) + Vector3.up * 0.4f, Fx.Rot(Vector3.up, Vector3.forward), 3f * owner.S, 9f * owner.S, 0.2f, Pal.A(Color.white, 0.25f + 0.3f * q), true, true);
            }

            internal void Descend(float q, float h)
            {
                // Altitude falls from 11S as 1 - q², slowly at first and fastest near touchdown.
                owner.air = 11f * owner.S * (1f - q * q);
                // The spin starts at 1300 degrees per second, matching Whirl's final rate, and
                // fades to zero.
                owner.yaw += 1300f * (1f - q) * h;
                owner.jet = 0.6f * (1f - q);
                owner.armW[0] = 1f - q;
                owner.armW[1] = 1f - q;
            }

            internal void Settle(float q, float h)
            {
                owner.crouch = 1f * (1f - q);
            }
        }

        // carry the target high, drive it down, flip clear
        private sealed class SkyDrop
        {
            public Mechanoid owner;
            public UnitRef t;

            /// <summary>
            /// Releases the crouch, lean and arm weights set by the grab, all linearly to zero.
            /// </summary>
            internal void Unwind(float q, float h)
            {
                owner.crouch = 0.9f * (1f - q);
                owner.lean = 14f * (1f - q);
                owner.armW[0] = 1f - q;
                owner.armW[1] = 1f - q;
            }

            internal void Lift(float q, float h)
            {
                // Rises to 30S with the target held 5.5S in front of the chest, while the spin
                // speeds up from 120 to 900 degrees per second.
                owner.air = 30f * owner.S * Fx.SS(0f, 1f, q);
                owner.yaw += Mathf.Lerp(120f, 900f, q) * h;
                owner.jet = 1f;
                for (int side = 0; side < 2; side++)
                {
                    owner.armAim[side] = owner.chest + owner.fwd * (4f * owner.S) + owner.right * ((side == 0 ? -1.5f : 1.5f) * owner.S);
                    owner.armW[side] = 1f;
                }
                Vector3 hold = owner.chest + owner.fwd * (5.5f * owner.S);
                // The target is kept 1S below the hold point. The third argument grows from 0 to
                // 30 with q, so the grip firms as the climb goes on.
                owner.Keep(t, hold - Vector3.up * (1f * owner.S), 30f * q);
                owner.Rush(Vector3.up, 9f);
                if (Random.value < 0.3f)
                    Fx.Line(hold, hold - Vector3.up * (8f * owner.S), 0.6f * owner.S, Pal.A(Color.white, 0.4f), 0.15f, true);
            }

            internal void Plunge(float q, float h)
            {
                // Falls from 32.5S to a floor of 2.5S, following 1 - q².
                owner.air = 30f * owner.S * (1f - q * q) + 2.5f * owner.S;
                owner.yaw += 1500f * h;
                owner.lean = 40f * Fx.SS(0f, 0.3f, q);
                owner.jet = 1f;
                // Drives the target below and in front of the hips, with the third argument rising
                // from 90 to 490 over the dive.
                owner.Keep(t, owner.hips + owner.fwd * (1.5f * owner.S) - Vector3.up * (3.2f * owner.S), 90f + 400f * q);
                owner.Rush(Vector3.down, 12f);
                owner.Rush(Vector3.down, 12f);
                Fx.Line(owner.chest, owner.chest + Vector3.up * (9f * owner.S), 1.2f * owner.S, Pal.A(MePal.Jet, 0.5f), 0.12f, true);
            }

            internal void Flip(float q, float h)
            {
                // One full backward flip eased over the phase. It starts from the 2.5S height
                // Plunge ends on and adds a hop of up to 5S at mid-phase.
                owner.flip = -360f * Fx.SS(0f, 1f, q);
                owner.air = 2.5f * owner.S * (1f - q) + 5f * owner.S * Mathf.Sin(q * Mathf.PI);
                // Backs off at 9S/0.6 per second, which is 9S in all if the phase spans 0.6 s of
                // h.
                owner.MoveBy(-owner.fwd * (9f * owner.S * h / 0.6f), false);
                owner.jet = 0.8f;
            }

            internal void Settle(float q, float h)
            {
                owner.crouch = 1f * (1f - q);
            }
        }

        private sealed class SkyDropDrift
        {
            public Vector3 off;
            public SkyDrop drop;

            /// <summary>
            /// An alternative descent that falls from 30S as 1 - q² while drifting opposite off at
            /// 13S/0.75 per second.
            /// </summary>
            internal void Drift(float q, float h)
            {
                Mechanoid owner = drop.owner;
                owner.air = 30f * owner.S * (1f - q * q);
                owner.MoveBy(-off * (13f * owner.S * h / 0.75f), false);
                owner.yaw += 320f * h;
                // Roll swings ±40 degrees at a fixed rate in q, and the jet flickers on and off at
                // random.
                owner.roll = 40f * Mathf.Sin(q * 9f);
                owner.jet = Random.value < 0.5f ? 0.8f : 0f;
            }
        }

        // jet round the target and land a spinning kick; a lost exchange rebounds both
        private sealed class OrbitKick
        {
            public Mechanoid owner;
            public UnitRef t;
            public float sg;
            public int arm;
            public bool bid;
            public Vector3 c0;
            public float a0;
            public float r0;
            public float ghostT;
            public float y0;
            public int leg;
            public Vector3 last;
            public bool hit;
            public bool win;
            public Vector3 dir;
            public bool met;

            /// <summary>
            /// Cocks the striking arm into the same high, wide pose ArmStrikeStep uses for a blade
            /// swing.
            /// </summary>
            internal void WindUp(float q, float h)
            {
                owner.TurnTo(Foot(t), 260f, h);
                owner.twist = sg * 32f * q;
                owner.armAim[arm] = owner.shoulderPos[arm] + (-owner.fwd * 0.6f + Vector3.up * 2.3f + owner.right * (sg * 2.3f)) * owner.S;
                owner.armW[arm] = q;
            }

            internal void Reach(float q, float h)
            {
                Vector3 midway = Vector3.Lerp(owner.shoulderPos[arm], Aim(t), 0.5f);
                // The arm eases from wherever it is toward the point halfway between shoulder and
                // target. When bid is set, the hand position is offered as a pose bid on the
                // target.
                owner.armAim[arm] = Vector3.Lerp(owner.armAim[arm], midway, q);
                owner.lean = 9f * q;
                owner.twist = sg * 32f * (1f - q);
                if (bid) owner.BidPose(t, owner.pos, true, owner.handPos[arm], 0.3f);
            }

            internal void Circle(float q, float h)
            {
                Vector3 centre = t.unit != null ? Foot(t) : c0;
                // step is the offset from the current position to a point on a circle of radius r0
                // round the centre, so moving by it places the owner exactly on the orbit. The
                // angle goes from a0 to 125 degrees further in the sg direction; c0 stands in when
                // the target is gone.
                Vector3 step = centre + Quaternion.Euler(0f, a0 + sg * 125f * Fx.Out(q), 0f) * Vector3.forward * r0 - owner.pos;
                owner.MoveBy(step, false);
                // A turn rate of 3000 degrees per second keeps the owner facing the centre almost
                // at once while circling.
                owner.TurnTo(centre, 3000f, h);
                owner.armW[arm] = 1f - q;
                owner.lean = 12f;
                owner.roll = -sg * 20f * Mathf.Sin(q * Mathf.PI);
                owner.jet = 1f;
                owner.Rush(step, 8f);
                // Countdown timer that leaves a jet-coloured afterimage about every 0.06 s of
                // frame time.
                ghostT -= h;
                if (ghostT <= 0f)
                {
                    ghostT = 0.06f;
                    owner.Ghost(0.25f, Pal.A(MePal.Jet, 0.35f));
                }
            }

            internal void Kick(float q, float h)
            {
                owner.yaw = y0 + sg * 360f * Fx.SS(0f, 1f, q);
                // The kick height follows the target's aim point but is held between 1S below and
                // 2S above the hips.
                float rise = t.unit != null ? Mathf.Clamp(Aim(t).y - owner.hips.y, -1f * owner.S, 2f * owner.S) : 0f;
                owner.footAim[leg] = owner.hips + owner.fwd * (4.6f * owner.S) + Vector3.up * rise;
                // The leg weight only ramps in between q 0.25 and 0.5, so the kick extends partway
                // into the spin.
                owner.footW[leg] = Fx.SS(0.25f, 0.5f, q);
                owner.lean = -12f;
                owner.jet = 0.7f;
                Fx.Line(last, owner.footPos[leg], 1.1f * owner.S, Pal.A(Color.white, 0.7f), 0.22f, true);
                last = owner.footPos[leg];
                // Contact happens once, on the first frame with q at or past 0.9.
                if (hit || q < 0.9f) return;

                hit = true;
                Vector3 contact = t.unit != null ? Vector3.Lerp(owner.footPos[leg], Aim(t), 0.5f) : owner.footPos[leg];
                if (bid) owner.Unbid(t);
                // On a win, the target alone is shoved 17S along dir and the move returns before
                // the exchange branch.
                if (win)
                {
                    owner.Struck(contact, dir, 3f);
                    for (int i = 0; i < 3; i++)
                        Fx.Ring(contact, Fx.Rot(dir, Vector3.up), (0.6f + i) * owner.S, (9f + 5f * i) * owner.S, 0.22f + 0.1f * i, Pal.A(Color.white, 0.75f - 0.2f * i), true, true);
                    ScreenFx.Hitstop(0.12f, 0.05f);
                    owner.Share(t, 0.15f);
                    owner.Shove(t, dir, 17f * owner.S, 1f, false, false);
                    return;
                }
                // On a lost exchange both sides take the same 0.04 share, the target is pushed
                // only 6S, and met is set so Recover also releases a crouch.
                met = true;
                owner.Struck(contact, Vector3.up, 3f);
                for (int i = 0; i < 2; i++)
                    Fx.Ring(contact, Fx.Rot(Vector3.up, Vector3.forward), (1f + i) * owner.S, (10f + 5f * i) * owner.S, 0.3f + 0.1f * i, Pal.A(Color.white, 0.7f - 0.2f * i), true, true);
                Fx3D.Flash(contact, Color.white, 30f * owner.S, 5f, 0.15f);
                ScreenFx.Hitstop(0.14f, 0.05f);
                owner.Share(t, 0.04f);
                owner.LoseShare(0.04f);
                owner.Shove(t, dir, 6f * owner.S, 0.6f, false, true);
            }

            internal void Recover(float q, float h)
            {
                float k = 1f - q;
                owner.lean = -12f * k;
                // The crouch fades from 1 only after a lost exchange; otherwise it stays 0.
                owner.crouch = (met ? 1f : 0f) * k;
                // Taking the minimum means recovery only lowers the foot weight and never raises
                // it above what Kick left.
                owner.footW[leg] = Mathf.Min(owner.footW[leg], k);
            }
        }

        private sealed partial class OrbitKickStep
        {
            public float moved;
            public OrbitKick kick;
        }
    }
}
