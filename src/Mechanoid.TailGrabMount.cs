/*
 * Drives the phases of several scripted moves for a Mechanoid: a skidding kick, a tail grab with
 * its follow-ups, a vault, a carry and slam, a mount with roar, punch and claw blows, a hand brace
 * and an awakening. Each nested class holds the state of one move, and each of its methods takes a
 * progress value q and a step h. A method writes pose fields on the owning Mechanoid (twist, lean,
 * crouch, arm and tail aims) and asks for motion through MoveBy, BidMove, Pin or Ride. The end
 * values of one phase often match the start values of the next, so the phases must run in that
 * order. Fields such as moved, lastTip and lastHand carry values from one call to the next, and
 * the caller has to set them before a phase starts.
 */
using UnityEngine;
#pragma warning disable CS0618, CS1591, CS1998, CS0169, CS0414, CS0164, CS0219, CS0168

namespace FennoVio
{
    internal partial class Mechanoid : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        // Sliding a planted foot back along the push direction.
        private sealed partial class OrbitKickSkid
        {
            // The skid's own state: how far it has slid, and the kick it slides back from.
            public float moved;
            public OrbitKick kick;

            internal void Skid(float q, float h)
            {
                // Moves by increments so the total slid so far equals 7·S·Fx.Out(q), provided
                // moved starts at zero. For example, with S = 1 and moved already 2, a q where
                // Fx.Out gives 0.5 targets 3.5, so this call slides 1.5 and moved becomes 3.5.
                float step = 7f * kick.owner.S * Fx.Out(q) - moved;
                moved += step;
                kick.owner.MoveBy(-kick.dir * step, false);
                kick.owner.crouch = 1f;
                // The planted leg's foot weight fades linearly and reaches zero at q = 1.
                kick.owner.footW[kick.leg] = 1f - q;
                if (UnityEngine.Random.value < 0.6f)
                    Fx3D.Sparks(kick.owner.OnGround(kick.owner.pos) + Vector3.up * 0.2f, kick.dir + Vector3.up, 4, 10f,
                        Color.white, MePal.Hazard, 0.05f);
            }
        }

        // ── the tail grab: wind up, lash, wrap, then struggle, haul, swing or drill ──
        private sealed class TailGrabMove
        {
            public Mechanoid self;
            public UnitRef t;
            /// <summary>
            /// from is the tail aim Lash starts its Bézier curve from.
            /// </summary>
            public Vector3 from;
            public Vector3 lastTip;
            /// <summary>
            /// win chooses the Struggle rhythm and which side gets pushed back.
            /// </summary>
            public bool win;
            public Vector3 away;
            /// <summary>
            /// bid gates every BidPose call on the target.
            /// </summary>
            public bool bid;
            /// <summary>
            /// stop is the flat distance at which Haul and SpinUp stop dragging the target in. Reel
            /// stops 4·S farther out.
            /// </summary>
            public float stop;
            /// <summary>
            /// sg is a side sign. It flips twist, arm offsets and Ride's lean from left to right.
            /// </summary>
            public float sg;
            /// <summary>
            /// arm is an arm index. Haul, Fling and Swing skip all arm work when it is negative.
            /// </summary>
            public int arm;
            public Vector3 lastHand;
            public float moved;
            public Vector3 coil;
            public Vector3 thru;
            public Vector3 hitAt;

            internal void WindUp(float q, float h)
            {
                // a rises from 0 to 1, so the wind-up ends at twist 24, crouch 0.45 and lean −6.
                // Lash starts from those twist and lean values.
                float a = Fx.SS(0f, 1f, q);
                self.TurnTo(Foot(t), 240f, h);
                self.twist = 24f * a;
                self.crouch = 0.45f * a;
                self.lean = -6f * a;
                // The tail is raised above and behind the chest and off to the right, and rises
                // further as a grows. At a = 1 it sits 6.5·S up and 4.5·S back from the chest.
                self.tailAim = self.chest + (Vector3.up * (4f + 2.5f * a) - self.fwd * (2f + 2.5f * a)
                    + self.right * 2.5f) * self.S;
                self.tailW = a;
                self.tipOpen = a;
                self.headLook = self.LimbOf(t);
            }

            internal void Lash(float q, float h)
            {
                Vector3 limb = self.LimbOf(t);
                // Squaring q makes the lash start slowly and speed up as it nears the limb. The
                // control point 7·S above the chest arches the tail over before it drops onto the
                // limb.
                self.tailAim = Hydra.Bez(from, self.chest + (Vector3.up * 7f + self.fwd * 2f) * self.S,
                    limb + Vector3.up * (4f * self.S), limb, q * q);
                self.twist = Mathf.Lerp(24f, -18f, q);
                self.lean = Mathf.Lerp(-6f, 10f, q);
                self.headLook = limb;
                // Draws a trail from the tip's previous position, so lastTip must be set before
                // the first call, or the first segment starts from a stale point.
                Fx.Line(lastTip, self.TailTip(), 0.7f * self.S, Pal.A(Color.white, 0.75f), 0.22f, true);
                lastTip = self.TailTip();
            }

            internal void Wrap(float q, float h)
            {
                self.curlC = self.LimbOf(t);
                self.tailAim = self.curlC;
                self.curlW = q;
                // tipOpen closes as the wrap tightens. WindUp leaves it at 1, so it starts fully
                // open here.
                self.tipOpen = 1f - q;
                // Twist starts from Lash's final −18 and unwinds to zero.
                self.twist = -18f * (1f - q);
                if (UnityEngine.Random.value < 0.4f)
                    Fx3D.Sparks(self.curlC + UnityEngine.Random.insideUnitSphere * self.curlR, Vector3.up, 2, 6f,
                        Color.white, MePal.Hazard, 0.04f);
            }

            internal void Struggle(float q, float h)
            {
                self.curlC = self.LimbOf(t);
                // With win set, q over 0 to 1 gives one full sine cycle; without it, two and a
                // half cycles, so a losing struggle jerks faster.
                float a = Mathf.Sin(q * Mathf.PI * (win ? 2f : 5f));
                Vector3 mid = Vector3.Lerp(self.chest, self.curlC, 0.5f) + Vector3.up * (1.5f * self.S);
                self.tailAim = self.curlC + UnityEngine.Random.insideUnitSphere * (0.08f * self.S);
                // Winning moves the Mechanoid against away only while a is positive. Losing drags
                // it along away only while a is negative. At q = 0.25 with win, a = 1, so it moves
                // back 1.6·S·h.
                if (win)
                    self.MoveBy(-away * (1.6f * self.S * Mathf.Max(0f, a) * h), false);
                else
                    self.MoveBy(away * (2.6f * self.S * Mathf.Max(0f, -a) * h), false);
                // The target is pulled against away only on the positive half of the cycle,
                // whoever is winning.
                self.BidMove(t, -away * (1.2f * self.S * Mathf.Max(0f, a) * h));
                self.crouch = 0.9f;
                self.lean = -12f - 6f * a;
                self.twist = 12f * a;
                if (bid)
                    self.BidPose(t, Foot(t) + away * 10f, false, Aim(t) + away * 3f, 0.6f);
                if (UnityEngine.Random.value < 0.5f)
                    Fx3D.Sparks(self.tailPts[UnityEngine.Random.Range(3, TailN)], Vector3.up, 2, 6f,
                        Color.white, MePal.Hazard, 0.04f);
                if (UnityEngine.Random.value < 0.3f)
                    Fx3D.DustPuff(self.OnGround(self.pos) + Vector3.up * 0.3f, 2f * self.S);
                // Skid marks are drawn only when losing and only near the deepest part of the
                // backward jerk (a below −0.5).
                if (!win && a < -0.5f && UnityEngine.Random.value < 0.5f)
                    Fx.Line(self.OnGround(self.pos) + Vector3.up * 0.2f,
                        self.OnGround(self.pos) - away * (2f * self.S) + Vector3.up * 0.2f, 0.5f * self.S,
                        new Color(0.45f, 0.4f, 0.34f, 0.5f), 0.7f, false);
                if (UnityEngine.Random.value < 0.3f)
                    Fx.Line(self.chest, mid, 0.06f * self.S, Pal.A(Color.white, 0.4f), 0.05f, true);
            }

            internal void Hop(float q, float h)
            {
                // Height follows a half sine: zero at both ends, 1.6·S at q = 0.5.
                self.air = 1.6f * self.S * Mathf.Sin(q * Mathf.PI);
                // The drift along away is proportional to h, so its total depends on the sum of
                // the steps over the hop.
                self.MoveBy(away * (3f * self.S * h), false);
            }

            internal void Haul(float q, float h)
            {
                // Drags the target only while its flat distance from the Mechanoid is above stop,
                // so the pull ends once it is close enough.
                if (Hydra.Flat(Foot(t), self.pos) > stop)
                    self.BidMove(t, -away * (22f * self.S * h));
                self.curlC = self.LimbOf(t);
                self.tailAim = self.curlC;
                self.crouch = 0.6f;
                self.lean = -6f;
                // Twist grows to sg·34, which is the value Swing starts from.
                self.twist = sg * 34f * q;
                if (arm >= 0)
                {
                    // The free arm reaches back behind the shoulder, on the side sg picks, ready
                    // for Swing.
                    self.armAim[arm] = self.shoulderPos[arm]
                        + (-self.fwd * 1.7f + Vector3.up * 0.3f + self.right * (sg * 0.9f)) * self.S;
                    self.armW[arm] = q;
                }
                if (bid)
                    self.BidPose(t, self.pos, false, Aim(t), 0.8f);
                if (UnityEngine.Random.value < 0.5f)
                    Fx3D.DustPuff(self.OnGround(Foot(t)) + Vector3.up * 0.3f, 2.4f * self.S);
            }

            internal void Swing(float q, float h)
            {
                self.curlC = self.LimbOf(t);
                self.tailAim = self.curlC;
                // Twist swings from sg·34 to −sg·36, and lean goes from −6 to 13. Fling starts
                // from those same end values.
                self.twist = Mathf.Lerp(sg * 34f, -sg * 36f, q);
                self.lean = Mathf.Lerp(-6f, 13f, q);
                // Moves at 1.5·S per 0.12 of h, so if the steps over this phase sum to 0.12, the
                // forward drive totals 1.5·S.
                self.MoveBy(self.fwd * (1.5f * self.S * h / 0.12f), false);
                if (arm < 0) return;
                // The arm reaches toward the target's aim point, but never farther than 4.2·S from
                // the shoulder.
                self.armAim[arm] = self.shoulderPos[arm]
                    + Vector3.ClampMagnitude(Aim(t) - self.shoulderPos[arm], 4.2f * self.S);
                // As with lastTip in Lash, lastHand must be set to the hand's position before the
                // first call.
                Fx.Line(lastHand, self.handPos[arm], 0.8f * self.S, Pal.A(Color.white, 0.75f), 0.2f, true);
                lastHand = self.handPos[arm];
            }

            internal void Fling(float q, float h)
            {
                // Same incremental scheme as Skid: with moved starting at zero, the target is
                // thrown a total of 15·S·Fx.Out(q) along away.
                float step = 15f * self.S * Fx.Out(q) - moved;
                moved += step;
                self.BidMove(t, away * step);
                self.curlC = self.LimbOf(t);
                self.tailAim = self.curlC;
                self.twist = -sg * 36f * (1f - q);
                self.lean = 13f * (1f - q);
                if (arm >= 0)
                    self.armW[arm] = 1f - q;
                if (bid)
                    self.BidPose(t, self.pos, false, Aim(t), 0.7f);
            }

            internal void Reel(float q, float h)
            {
                // Reel pulls faster than Haul (34 against 22 per unit h) and stops 4·S sooner.
                if (Hydra.Flat(Foot(t), self.pos) > stop + 4f * self.S)
                    self.BidMove(t, -away * (34f * self.S * h));
                self.curlC = self.LimbOf(t);
                self.tailAim = self.curlC;
                self.crouch = 0.8f;
                self.lean = 8f;
                if (bid)
                    self.BidPose(t, self.pos, false, Aim(t), 0.9f);
                Vector3 streak = Aim(t) + UnityEngine.Random.insideUnitSphere * (2f * self.S);
                // Speed streaks near the target point along away, opposite to the pull.
                Fx.Line(streak, streak + away * (6f * self.S), 0.3f * self.S, Pal.A(Color.white, 0.5f), 0.1f, true);
            }

            internal void SpinUp(float q, float h)
            {
                // coil is stored because Thrust starts its lerp from it. It is recomputed every
                // call, so it follows the body.
                coil = self.chest + Vector3.up * (4f * self.S) - self.fwd * (2.5f * self.S) + self.right * (1.5f * self.S);
                self.tailAim = coil;
                // Drill spin ramps to 2600. Release starts from the same value and winds it down.
                self.drill = 2600f * q;
                self.twist = 25f * q;
                if (Hydra.Flat(Foot(t), self.pos) > stop)
                    self.BidMove(t, -away * (12f * self.S * h));
                if (bid)
                    self.BidPose(t, self.pos, false, Aim(t), 0.9f);
            }

            internal void Thrust(float q, float h)
            {
                // Moves the tail straight from coil to thru, and twist goes from SpinUp's final 25
                // to −20.
                self.tailAim = Vector3.Lerp(coil, thru, q);
                self.twist = Mathf.Lerp(25f, -20f, q);
                Fx.Line(lastTip, self.TailTip(), 0.9f * self.S, Pal.A(MePal.Gold, 0.8f), 0.25f, true);
                lastTip = self.TailTip();
            }

            internal void Grind(float q, float h)
            {
                // The tail is held at thru while sparks spray from hitAt back against away.
                self.tailAim = thru;
                if (UnityEngine.Random.value < 0.8f)
                    Fx3D.Sparks(hitAt, -away + Vector3.up, 5, 12f, Color.white, MePal.Gold, 0.05f);
            }

            internal void Release(float q, float h)
            {
                // Each value fades linearly to zero from Thrust's and Reel's end values: drill
                // 2600, twist −20, crouch 0.8 and lean 8.
                self.tailW = 1f - q;
                self.drill = 2600f * (1f - q);
                self.twist = -20f * (1f - q);
                self.crouch = 0.8f * (1f - q);
                self.lean = 8f * (1f - q);
            }
        }

        // Vaulting over the gripped limb on the tail, flipping on the way.
        private sealed class TailVaultMove
        {
            /// <summary>
            /// R is the vault radius around the gripped limb.
            /// </summary>
            public float R;
            public float lastAir;
            public float y0;
            public TailGrabMove grab;

            internal void Vault(float q, float h)
            {
                Mechanoid m = grab.self;
                // arc sweeps from 0 to π. The body starts R behind the limb (against away), passes
                // over it at arc = π/2 and lands R beyond it.
                float arc = Mathf.PI * Fx.SS(0f, 1f, q);
                Vector3 limb = m.LimbOf(grab.t);
                Vector3 at = limb - grab.away * (R * Mathf.Cos(arc));
                m.MoveBy(at - m.pos, false);
                // Height peaks at the midpoint. For example, with R = 10 and S = 1 it reaches 9.5
                // + 3 = 12.5.
                lastAir = (R * 0.95f + 3f * m.S) * Mathf.Sin(arc);
                m.air = lastAir;
                // Resetting yaw to y0 on every call keeps the heading fixed through the vault
                // while the body flips up to −170.
                m.yaw = y0;
                m.flip = -170f * Fx.SS(0.05f, 0.95f, q);
                m.curlC = limb;
                m.tailAim = limb;
                if (grab.bid)
                    m.BidPose(grab.t, m.chest, true, m.chest, 0.2f + 0.6f * q);
                for (int d = 0; d < 2; d++)
                {
                    m.armAim[d] = m.shoulderPos[d] + (Vector3.up * 2f + m.right * (d == 0 ? -2.5f : 2.5f)
                        + UnityEngine.Random.insideUnitSphere) * m.S;
                    m.armW[d] = 0.7f;
                }
                // The rush direction turns from straight up at the start to along away at the
                // peak, and then down.
                m.Rush(Vector3.up * Mathf.Cos(arc) + grab.away * Mathf.Sin(arc), 5f);
            }
        }

        // Lifting what the tail carries up in front, then stowing it.
        private sealed class CarryMove
        {
            public Mechanoid self;
            public Vector3 from;
            public int arm;
            public Vector3 g;

            internal void Lift(float q, float h)
            {
                // The curl moves from from to a point 4.6·S ahead and 1.3·S up.
                self.curlC = Vector3.Lerp(from, self.pos + self.fwd * (4.6f * self.S) + Vector3.up * (1.3f * self.S),
                    Fx.SS(0f, 1f, q));
                self.tailAim = self.curlC;
                // Carried items stack 0.3·S apart above the curl: the third (i = 2) sits 0.6·S
                // above it. carryAt must have at least carry.Count entries.
                for (int i = 0; i < self.carry.Count; i++)
                    self.carryAt[i] = self.curlC + Vector3.up * (0.3f * i * self.S);
                // Without an arm (negative index), only the curl and the carried items move.
                if (arm < 0) return;
                self.armAim[arm] = self.shoulderPos[arm] + (Vector3.up * 3.6f + self.fwd * 0.6f) * self.S;
                self.armW[arm] = q;
            }

            internal void Settle(float q, float h)
            {
                // Tail weight, curl weight, lean and crouch all fade to zero. Lean and crouch
                // start from the values Slam ends at (14 and 0.8).
                self.tailW = 1f - q;
                self.curlW = 1f - q;
                self.lean = 14f * (1f - q);
                self.crouch = 0.8f * (1f - q);
                if (arm >= 0)
                    self.armW[arm] = 1f - q;
            }
        }

        /// <summary>
        /// Slams the raised arm down to the ground point g, using the CarryMove it belongs to.
        /// </summary>
        private sealed class CarrySlamMove
        {
            public Vector3 high;
            public Vector3 lastHand;
            public CarryMove carry;

            internal void Slam(float q, float h)
            {
                Mechanoid m = carry.self;
                // Uses carry.arm as an index with no sign check, so this phase needs a valid arm.
                // Squaring q makes the arm speed up as it falls from high to 0.6·S above g.
                m.armAim[carry.arm] = Vector3.Lerp(high, carry.g + Vector3.up * (0.6f * m.S), q * q);
                m.lean = 14f * q;
                m.crouch = 0.8f * q;
                Fx.Line(lastHand, m.handPos[carry.arm], 0.8f * m.S, Pal.A(Color.white, 0.7f), 0.2f, true);
                lastHand = m.handPos[carry.arm];
            }
        }

        // ── the mount: leap on, roar, pound with a charged fist, then jump off ──
        private sealed class MountMove
        {
            public Mechanoid self;
            public UnitRef t;
            public bool held;
            public Vector3 pinAt;
            public Vector3 headWay;
            public Vector3 from;
            public float ts;
            public Vector3 face;
            public int fist;
            public float fs;
            public Vector3 hand1;
            public Vector3 lastHand;

            internal void Leap(float q, float h)
            {
                // Pins the target first so that MountSeat computes the seat from the pinned pose.
                self.Pin(t, held, pinAt, headWay, 0f);
                Vector3 seat = self.MountSeat(t, held, pinAt, headWay);
                // Moves by the difference to the lerped point, so the position lands on the seat
                // at q = 1 whatever it was at the start.
                self.MoveBy(Vector3.Lerp(from, seat, Fx.SS(0f, 1f, q)) - self.pos, true);
                self.air = 2.2f * self.S * Mathf.Sin(q * Mathf.PI);
                self.TurnTo(self.pos + headWay * (10f * self.S), 500f, h);
                self.lean = Mathf.Lerp(20f, 40f, q);
                self.Straddle(Mathf.Lerp(0.6f, self.SeatCrouch(t), q));
                for (int b = 0; b < 2; b++)
                {
                    // Both hands reach above the target's aim point, 1.6·S to either side, and
                    // their weight rises with q.
                    self.armAim[b] = Aim(t) + Vector3.up * (2f * ts) + self.right * ((b == 0 ? -1.6f : 1.6f) * self.S);
                    self.armW[b] = q;
                }
                self.headBusy = true;
                self.headLook = Aim(t);
                self.mouthOpen = q;
            }

            internal void Roar(float q, float h)
            {
                self.Ride(t, held, pinAt, headWay, 0f, h);
                // The envelope rises over the first 35% of q, holds at 1 and falls over the last
                // 20%. The rings and the screen shake fire only when it is above 0.5.
                float a = Fx.SS(0f, 0.35f, q) * (1f - Fx.SS(0.8f, 1f, q));
                self.Straddle(self.SeatCrouch(t) - 0.9f * a);
                self.lean = Mathf.Lerp(44f, 8f, a);
                self.twist = 0f;
                // Three full sine cycles of roll, scaled by the envelope so the shaking fades with
                // it.
                self.roll = Mathf.Sin(q * Mathf.PI * 6f) * 3f * a;
                for (int b = 0; b < 2; b++)
                {
                    self.armAim[b] = self.shoulderPos[b] + (self.right * ((b == 0 ? -1f : 1f) * 3.4f)
                        + Vector3.up * 1.6f - self.fwd * 0.6f) * self.S;
                    self.armW[b] = 1f;
                }
                self.headLook = self.MountStrike(t, 2, 0f);
                self.mouthOpen = a;
                self.headReach = 0.6f * a;
                self.spasmHead = UnityEngine.Random.insideUnitSphere * (0.06f * a);
                if (a > 0.5f && UnityEngine.Random.value < 0.35f)
                    Fx.Ring(self.mouthPos, Fx.Rot(self.headDir, Vector3.up), 1f * self.S, 8f * self.S, 0.25f,
                        Pal.A(MePal.Rage, 0.45f), true, true);
                if (a > 0.5f)
                    ScreenFx.Shake(0.5f, 0.1f);
            }

            internal void Unwind(float q, float h)
            {
                float a = 1f - q;
                self.crouch = 2f * a;
                self.lean = 44f * a;
                // Twist and roll are multiplied by 1 − q on every call rather than interpolated,
                // so they shrink faster than the linear fades and reach zero at q = 1.
                self.twist = self.twist * a;
                self.roll = self.roll * a;
                self.armW[0] = a;
                self.armW[1] = a;
                self.footW[0] = a;
                self.footW[1] = a;
                self.mouthOpen = a;
            }

            internal void ChargeFist(float q, float h)
            {
                self.Ride(t, held, pinAt, headWay, 0f, h);
                float a = Fx.SS(0f, 1f, q);
                // face is stored for Punch and Gloat. Gloat only reads it, so it keeps the last
                // value computed.
                face = self.MountStrike(t, 2, 0f);
                self.Straddle(self.SeatCrouch(t) - 1f * a);
                // fist must be 0 or 1, because the other hand is 1 − fist. The striking fist is
                // drawn up and back on the side fs picks, while the other hand braces on the
                // target and loosens to 0.6 weight.
                self.armAim[fist] = self.shoulderPos[fist] + (Vector3.up * 3.8f + self.right * (fs * 1f)
                    - self.fwd * 2.4f) * self.S;
                self.armW[fist] = 1f;
                self.armAim[1 - fist] = Aim(t) + Vector3.up * (0.7f * ts) + self.fwd * (1.2f * ts);
                self.armW[1 - fist] = 1f - 0.4f * a;
                self.twist = fs * 45f * a;
                self.roll = 0f;
                self.lean = Mathf.Lerp(44f, 4f, a);
                self.headLook = face;
                self.mouthOpen = a;
                // The flash on the fist grows with a, and random zaps converge on it on about 60%
                // of calls.
                Fx3D.Flash(self.handPos[fist], MePal.Rage, 10f * self.S * a, 3f, 0.06f);
                if (UnityEngine.Random.value < 0.6f)
                    Zap(self.handPos[fist] + UnityEngine.Random.onUnitSphere * (2f * self.S), self.handPos[fist],
                        0.14f * self.S, 0.06f, MePal.Rage);
            }

            internal void Punch(float q, float h)
            {
                self.Ride(t, held, pinAt, headWay, 0f, h);
                float a = q * q;
                face = self.MountStrike(t, 2, 0f);
                // Straddle crouch goes from SeatCrouch − 1 (where ChargeFist ends) to SeatCrouch +
                // 0.6. Twist goes from fs·45 to −fs·35.
                self.Straddle(self.SeatCrouch(t) - 1f + 1.6f * a);
                // hand1 must hold the fist position from the start of the punch. The fist ends
                // 1.2·S below the face point.
                self.armAim[fist] = Vector3.Lerp(hand1, face - Vector3.up * (1.2f * self.S), a);
                self.twist = Mathf.Lerp(fs * 45f, -fs * 35f, a);
                self.lean = Mathf.Lerp(4f, 58f, a);
                Fx.Line(lastHand, self.handPos[fist], 1.4f * self.S, Pal.A(MePal.RageHot, 0.8f), 0.3f, true);
                lastHand = self.handPos[fist];
            }

            internal void Gloat(float q, float h)
            {
                self.Ride(t, held, pinAt, headWay, 0f, h);
                self.Straddle(self.SeatCrouch(t) + 0.2f * (1f - q));
                // Three half cycles of sine over the phase: lean swings between 27 and 41, and
                // mouthOpen between 0.25 and 0.85.
                self.lean = 34f + 7f * Mathf.Sin(q * Mathf.PI * 3f);
                self.twist = -fs * 30f * (1f - q);
                self.mouthOpen = 0.55f + 0.3f * Mathf.Sin(q * Mathf.PI * 3f);
                self.headLook = face;
            }

            internal void JumpOff(float q, float h)
            {
                float a = 1f - q;
                // Backs off against headWay by 5·S per unit h, while every weight fades linearly
                // to zero.
                self.MoveBy(-headWay * (5f * self.S * h), true);
                self.crouch = 1.6f * a;
                self.lean = 40f * a;
                self.twist = -fs * 30f * a * 0.3f;
                self.armW[0] = a;
                self.armW[1] = a;
                self.footW[0] = a;
                self.footW[1] = a;
                self.mouthOpen = 0.6f * a;
            }
        }

        /// <summary>
        /// Pairs a blow index k with the mount being ridden. ClawMove uses it to pick the strike
        /// point and to gate its trail.
        /// </summary>
        private sealed class MountBlowMove
        {
            public int k;
            public MountMove mount;
        }

        // One raking claw blow from the saddle.
        private sealed class ClawMove
        {
            public float sg;
            public Vector3 sp;
            public int side;
            public Vector3 hand0;
            public float f;
            public MountBlowMove blow;

            internal void Raise(float q, float h)
            {
                MountMove mt = blow.mount;
                Mechanoid m = mt.self;
                // Ride's lean argument goes from 0 to sg·6 while raising. Rake holds sg·6 and
                // Recover uses −sg·4.
                m.Ride(mt.t, mt.held, mt.pinAt, mt.headWay, sg * 6f * q, h);
                float a = Fx.Out(q);
                // sp is recomputed every call so it follows the target. Recover aims from the last
                // value Rake left.
                sp = m.MountStrike(mt.t, blow.k, sg);
                m.Straddle(m.SeatCrouch(mt.t) - 0.45f * a);
                // The striking arm goes up and back on the side sg picks, and the other arm braces
                // on the target.
                m.armAim[side] = m.shoulderPos[side] + (Vector3.up * 2.8f + m.right * (sg * 1.2f) - m.fwd * 1.3f) * m.S;
                m.armW[side] = 1f;
                m.armAim[1 - side] = Aim(mt.t) + Vector3.up * (0.7f * mt.ts) + m.fwd * (1.2f * mt.ts)
                    - m.right * (sg * 0.5f * m.S);
                m.armW[1 - side] = 0.9f;
                m.twist = sg * 32f * a;
                m.roll = -sg * 8f * a;
                m.lean = Mathf.Lerp(44f, 26f, a);
                m.headLook = sp;
                m.mouthOpen = 0.3f + 0.4f * a;
            }

            internal void Rake(float q, float h)
            {
                MountMove mt = blow.mount;
                Mechanoid m = mt.self;
                m.Ride(mt.t, mt.held, mt.pinAt, mt.headWay, sg * 6f, h);
                float a = q * q;
                sp = m.MountStrike(mt.t, blow.k, sg);
                m.Straddle(m.SeatCrouch(mt.t) - 0.45f + 0.8f * a);
                // hand0 must hold the hand position before the rake. Squaring q makes the claw
                // speed up into the strike point.
                m.armAim[side] = Vector3.Lerp(hand0, sp - Vector3.up * (0.4f * m.S), a);
                m.twist = Mathf.Lerp(sg * 32f, -sg * 24f, a);
                m.roll = Mathf.Lerp(-sg * 8f, sg * 6f, a);
                m.lean = Mathf.Lerp(26f, 52f, a);
                m.mouthOpen = 0.7f;
                // The trail is drawn only for blows with k above 2. The field f widens it from
                // 0.5·S up to 1·S at f = 1.
                if (blow.k > 2)
                    Fx.Line(hand0, m.handPos[side], (0.5f + 0.5f * f) * m.S, Pal.A(MePal.RageHot, 0.55f), 0.12f, true);
            }

            internal void Recover(float q, float h)
            {
                MountMove mt = blow.mount;
                Mechanoid m = mt.self;
                m.Ride(mt.t, mt.held, mt.pinAt, mt.headWay, -sg * 4f, h);
                // The hand lifts off the strike point by up to 1.4·S, following Fx.Out(q).
                m.armAim[side] = sp + (Vector3.up * 1.4f - m.fwd * 0.4f) * (m.S * Fx.Out(q));
                m.lean = Mathf.Lerp(52f, 44f, q);
                m.twist = Mathf.Lerp(-sg * 24f, -sg * 10f, q);
            }
        }

        // Dropping onto the hands and shoving back off the ground.
        private sealed class BraceMove
        {
            public Mechanoid self;
            public UnitRef t;
            public float moved;

            internal void Lower(float q, float h)
            {
                float a = Fx.SS(0f, 1f, q);
                self.TurnTo(Foot(t), 220f, h);
                self.lean = 72f * a;
                self.crouch = 0.7f * a;
                for (int b = 0; b < 2; b++)
                {
                    // Each hand is placed on the ground 3.4·S ahead and 1.6·S to its side, then
                    // raised 0.9·S.
                    self.armAim[b] = self.OnGround(self.pos + self.fwd * (3.4f * self.S)
                        + self.right * ((b == 0 ? -1.6f : 1.6f) * self.S)) + Vector3.up * (0.9f * self.S);
                    self.armW[b] = a;
                }
                if (UnityEngine.Random.value < 0.5f)
                    Fx3D.Sparks(self.PartPos(0), Vector3.up, 4, 8f, Color.white, MePal.Hazard, 0.04f);
            }

            internal void Push(float q, float h)
            {
                // Same incremental scheme as Skid: with moved starting at zero, the body is pushed
                // back a total of 1.5·S·Fx.Out(q).
                float step = 1.5f * self.S * Fx.Out(q) - moved;
                moved += step;
                self.MoveBy(-self.fwd * step, false);
                // Lean holds at 72 until q passes 0.3, then eases to zero.
                self.lean = 72f * (1f - Fx.SS(0.3f, 1f, q));
                // Crouch bulges from 0.7 to 1.1 at q = 0.5 and returns to 0.7, which is where Rise
                // starts.
                self.crouch = 0.7f + 0.4f * Mathf.Sin(q * Mathf.PI);
                self.armW[0] = 1f - q;
                self.armW[1] = 1f - q;
            }

            internal void Rise(float q, float h)
            {
                self.crouch = 0.7f * (1f - q);
            }
        }

        // The awakening: shudders first, then a roar to the sky.
        private sealed partial class AwakeningMove
        {
            public Mechanoid self;
            public float rt;

            internal void Shudder(float q, float h)
            {
                // Crouch and lean reach 0.7 and 16 once q passes 0.3, and RoarUp starts from
                // those same values.
                self.crouch = 0.7f * Fx.SS(0f, 0.3f, q);
                self.lean = 16f * Fx.SS(0f, 0.3f, q);
                if (UnityEngine.Random.value < 0.35f)
                {
                    // New spasm offsets are drawn on only about 35% of calls. On the other calls
                    // the previous ones are kept.
                    self.spasmRoll = UnityEngine.Random.Range(-7f, 7f);
                    self.spasmYaw = UnityEngine.Random.Range(-9f, 9f);
                    self.spasmHead = UnityEngine.Random.insideUnitSphere * 0.35f;
                }
                if (UnityEngine.Random.value < 0.3f)
                    Fx3D.Sparks(self.chest + UnityEngine.Random.insideUnitSphere * (2.5f * self.S), Vector3.up, 4, 7f,
                        Color.white, MePal.Rage, 0.04f);
                // appWant switches on only after a quarter of the phase, while appEyeWant is set
                // from the first call.
                if (q > 0.25f)
                    self.appWant = 1f;
                self.appEyeWant = 1f;
                self.headBusy = true;
                self.headLook = self.visor + self.fwd * 10f - Vector3.up * 3f;
            }

            internal void RoarUp(float q, float h)
            {
                float a = Fx.SS(0f, 1f, q);
                // Lean goes from Shudder's 16 back to −22 and crouch rises from 0.7 to 1.0, so the
                // body straightens and tips back for the roar.
                self.lean = Mathf.Lerp(16f, -22f, a);
                self.crouch = 0.7f + 0.3f * a;
                self.headLook = self.visor + Vector3.up * 20f + self.fwd * 4f;
                self.mouthOpen = a;
                self.appRoar = a;
                self.appJawWant = a;
                for (int b = 0; b < 2; b++)
                {
                    // Both arms spread 3.2·S out to the sides and drop low behind the shoulders,
                    // with weight rising with a.
                    self.armAim[b] = self.shoulderPos[b] + (self.right * ((b == 0 ? -1f : 1f) * 3.2f)
                        - Vector3.up * 1.2f - self.fwd * 0.8f) * self.S;
                    self.armW[b] = a;
                }
            }
        }
    }
}
