using System;
using UnityEngine;

namespace FennoVio
{
    internal partial class Orga : MonoBehaviour, IKaiju, IBeamEvader, IClashRole, IClashSwatter
    {
        private sealed partial class CannonScope
        {
            public Orga orga;
            public UnitRef t;
            public Vector3 at;
            public IBeamEvader evader;
            public Leviathan turner;
            public bool burst;

            public void Charge(float q, float h)
            {
                at = Orga.Aim(this.t);
                this.orga.TurnTo(at, 90f, h);
                // The twist reaches its full value by 40% of the charge and then holds.
                this.orga.twist = -18f * Fx.SS(0f, 0.4f, q);
                this.orga.lean = 4f;
                this.orga.crouch = 0.3f;
                this.orga.headLook = at;
                this.orga.jawWant = 0.3f * q;
                // The id offsets (+1 here, +2 for the beam) keep the charge and beam effects of
                // one instance apart from each other.
                VfxKit.Charge(orga.CannonPos, this.orga.CannonDir, q, 0.9f * this.orga.S, BeamStyle.Electric, this.orga.GetInstanceID() * 8 + 1);
                if (UnityEngine.Random.value < 0.4f) Fx3D.Sparks(this.orga.CannonPos, UnityEngine.Random.onUnitSphere, 3, 9f, OrPal.GoldHot, OrPal.Gold, 0.05f);
            }

            public void Fire(float q, float h)
            {
                Vector3 from = orga.CannonPos;
                Vector3 aim = at;
                if (this.evader != null) { this.evader.BeamOn(from, OrPal.Gold); aim = this.evader.Decoy; }
                // A turner overrides the evader's decoy because it is checked second. With a
                // turner, the detonation goes to TurnedTo with no unit, and a beam sent back costs
                // a 0.12 share.
                if (this.turner != null) { this.turner.TurnBeam(this.orga.u, from); aim = this.turner.ShieldPoint; }
                // The beam tip reaches the aim point at 18% of the phase. For example, at q = 0.09
                // the tip is halfway from the cannon to the aim.
                float strike = Mathf.Clamp01(q / 0.18f);
                Vector3 tip = Vector3.Lerp(from, aim, strike);
                // The beam narrows to half its width by the end of the phase.
                this.orga.cannonBeam.Set(from, tip, 1.3f * this.orga.S * (1f - 0.5f * q));
                VfxBeam.Draw(BeamStyle.Electric, from, tip, 1.1f * this.orga.S, this.orga.GetInstanceID() * 8 + 2);
                this.orga.headLook = aim;
                this.orga.jawWant = 1f;
                this.orga.lean = -10f;
                // The recoil is 2S per unit of h, against the facing direction.
                this.orga.MoveBy(-this.orga.fwd * (2f * this.orga.S * h), false);
                ScreenFx.Shake(0.8f, 0.1f);
                if (this.turner != null && strike >= 1f) this.turner.Turned(OrPal.Gold, OrPal.GoldHot, 1.2f * this.orga.S, 0f);
                // The burst flag makes sure the detonation happens only once, on the first call
                // where the beam reaches full length.
                if (!this.burst && strike >= 1f)
                {
                    this.burst = true;
                    if (this.turner != null)
                    {
                        this.orga.Detonate(this.turner.TurnedTo, null);
                        if (this.turner.TurnedBack) this.orga.LoseShare(0.12f);
                    }
                    else this.orga.Detonate(aim, this.evader != null ? null : this.t);
                }
            }
        }

        private sealed class PoundScope
        {
            public UnitRef v;
            public Vector3 lookAt;
            public Orga orga;
            public bool pounded;

            public void Pound(float q, float h)
            {
                // The target is followed only while the unit is alive. Otherwise the last lookAt
                // is kept.
                if (this.v != null && this.v.unit != null && !this.v.Dead)
                {
                    this.lookAt = Orga.Aim(this.v);
                    this.orga.TurnTo(Orga.Foot(this.v), 120f, h);
                }
                this.orga.headLook = this.lookAt;
                if (q < 0.55f)
                {
                    float rise = Fx.SS(0f, 0.3f, q);
                    float slam = Fx.SS(0.3f, 0.45f, q);
                    for (int i = 0; i < 2; i++)
                    {
                        float k = i == 0 ? -1f : 1f;
                        Vector3 high = this.orga.Shoulder(i) + (Vector3.up * 3.5f + this.orga.right * (k * 1.2f) - this.orga.fwd * 0.5f) * this.orga.S;
                        Vector3 low = this.orga.OnGround(this.orga.pos + this.orga.fwd * (5.5f * this.orga.S) + this.orga.right * (k * 2.2f * this.orga.S)) + Vector3.up * (0.6f * this.orga.S);
                        this.orga.armAim[i] = Vector3.Lerp(high, low, slam);
                        this.orga.armW[i] = Mathf.Max(rise, slam);
                        this.orga.armSnap[i] = 1f;
                        this.orga.fist[i] = 1f;
                    }
                    this.orga.lean = Mathf.Lerp(-12f * rise, 38f, slam);
                    this.orga.crouch = Mathf.Lerp(0.1f, 0.7f, slam);
                    // The impact fires once, just before the slam ends at 0.45. The pounded flag
                    // keeps later calls from repeating the damage.
                    if (!this.pounded && q > 0.44f)
                    {
                        this.pounded = true;
                        // This is the same spot the fists land on in the slam pose, 5.5S ahead of
                        // the body.
                        Vector3 spot = this.orga.OnGround(this.orga.pos + this.orga.fwd * (5.5f * this.orga.S));
                        this.orga.Thud(spot, 2.8f);
                        Fx.GroundCrack(spot, Vector3.up, 8f * this.orga.S, false, false, false);
                        VfxKit.Skirt(spot, 3f * this.orga.S, 20f * this.orga.S, Vfx.Dust(spot), Vfx.N(18f, spot, 6), Vector3.zero, 0f);
                        KaijuWorld.Hit(spot, 6f * this.orga.S, 80f, Vector3.down, Harm.Blunt, Blow.Crush);
                        this.orga.SmallHit(spot, 9f * this.orga.S, 200f, Vector3.up * 12f, 40);
                        this.orga.Kick(Vector3.down, 1.2f);
                        this.orga.sagVel -= 2.5f * this.orga.S;
                        ScreenFx.Shake(1.6f, 0.4f);
                        this.orga.calls.Play(KaijuCue.Stomp, spot, 0.1f, 1f);
                    }
                }
                else
                {
                    // After 0.55 the body rises into the roar.
                    float k = Fx.SS(0.55f, 0.7f, q);
                    this.orga.lean = Mathf.Lerp(38f, -14f, k);
                    this.orga.crouch = Mathf.Lerp(0.7f, 0.25f, k);
                    // The roar fades to zero over the last 5% of the phase.
                    this.orga.roarK = k * (1f - Fx.SS(0.95f, 1f, q));
                    this.orga.jawWant = 0.2f + 0.8f * this.orga.roarK;
                    for (int i = 0; i < 2; i++)
                    {
                        float sg = i == 0 ? -1f : 1f;
                        this.orga.armAim[i] = this.orga.Shoulder(i) + (this.orga.right * (sg * 5f) + Vector3.up * 1.5f - this.orga.fwd) * this.orga.S;
                        this.orga.armW[i] = 1f;
                        this.orga.fist[i] = 0.9f;
                    }
                    // q - h/1.2 stands for the previous call's progress, so the roar and shake
                    // play once, on the call where q crosses 0.6. This holds when a call advances
                    // q by h/1.2.
                    if (q > 0.6f && q - h / 1.2f <= 0.6f)
                    {
                        this.orga.calls.Play(KaijuCue.OrgaRoar, this.orga.C, 0.1f, 1f);
                        ScreenFx.Shake(1f, 0.6f);
                    }
                    if (UnityEngine.Random.value < 0.5f)
                        Fx3D.DustPuff(this.orga.OnGround(this.orga.pos + UnityEngine.Random.insideUnitSphere * (8f * this.orga.S)) + Vector3.up * 0.3f, 1.5f * this.orga.S * Titans.Smoke);
                }
            }
        }

        private sealed class Outcome
        {
            public bool got;

            public void Set(bool r)
            {
                this.got = r;
            }
        }

        private sealed class GrabScope
        {
            public float lunge;
            public float moved;
            public Orga orga;
            public Vector3 dir;
            public UnitRef v;
            public float sg;
            public BodyFlex.GripAt kind;
            public int side;

            public void Lunge(float q, float h)
            {
                float k = Fx.SS(0f, 1f, q);
                // moved holds the distance already covered, so each step is only the difference.
                // After any number of calls the total equals lunge * Fx.Out(q), whatever the step
                // sizes were.
                float step = this.lunge * Fx.Out(q) - this.moved;
                this.moved += step;
                this.orga.MoveBy(this.dir * step, false);
                this.orga.TurnTo(Orga.Foot(this.v), 300f, h);
                this.orga.twist = Mathf.Lerp(this.sg * 30f, -this.sg * 10f, k);
                this.orga.lean = 30f;
                this.orga.crouch = 0.5f;
                Vector3 away = (this.orga.pos - Orga.Foot(this.v)).normalized;
                Vector3 grab = Orga.Aim(this.v) + away * (KaijuOps.Girth(this.v) * 0.6f);
                // A leg grab aims at the ground beside the foot, half a girth toward this monster,
                // and 1.5S up.
                if (this.kind == BodyFlex.GripAt.Leg)
                    grab = this.orga.OnGround(Orga.Foot(this.v) + away * (KaijuOps.Girth(this.v) * 0.5f)) + Vector3.up * (1.5f * this.orga.S);
                this.orga.armAim[this.side] = Vector3.Lerp(this.orga.Shoulder(this.side) + this.orga.right * (this.sg * 4f * this.orga.S), grab, k);
                this.orga.armW[this.side] = 1f;
                this.orga.armSnap[this.side] = 1f;
                this.orga.fist[this.side] = 0f;
                this.orga.headLook = Orga.Aim(this.v);
                if (UnityEngine.Random.value < 0.5f)
                    Fx3D.DustPuff(this.orga.OnGround(this.orga.pos + this.orga.fwd * (3f * this.orga.S)) + Vector3.up * 0.3f, 2f * this.orga.S * Titans.Smoke);
            }
        }

        private sealed class SwingScope
        {
            public Orga orga;
            public int side;
            public Vector3 h0;
            public float sideS;
            public UnitRef v;
            public float spinRate;
            public float dir;

            public void Raise(float q, float h)
            {
                float k = Fx.SS(0f, 1f, q);
                this.orga.armAim[this.side] = Vector3.Lerp(this.h0, this.orga.ArcPoint(0f), k);
                this.orga.armW[this.side] = 1f;
                this.orga.armSnap[this.side] = 1f;
                this.orga.fist[this.side] = 1f;
                this.orga.lean = Mathf.Lerp(30f, -16f, k);
                this.orga.crouch = Mathf.Lerp(0.5f, 0.2f, k);
                this.orga.twist = 0f;
                this.orga.headLook = this.orga.HandPos(this.side) + Vector3.up * (3f * this.orga.S);
                this.orga.jawWant = 0.4f + 0.4f * k;
                this.orga.FreeArm(this.side, -this.sideS, 0.5f);
                this.orga.HoldSwung(this.v, this.side, h, this.spinRate);
            }
        }

        private sealed class SwingArcScope
        {
            public float f0;
            public float to;
            public SwingScope swing;

            public void Arc(float q, float h)
            {
                Orga o = this.swing.orga;
                int side = this.swing.side;
                // q^1.7 starts the arc slowly and speeds up toward the end, like a heavy swing.
                float ang = Mathf.Lerp(this.f0, this.to, Mathf.Pow(q, 1.7f));
                o.armAim[side] = o.ArcPoint(ang);
                o.armW[side] = 1f;
                o.armSnap[side] = 1f;
                o.fist[side] = 1f;
                // Follow-through counts only on the side the swing travels toward, and only as
                // |ang| grows past 40°. Mathf.Sign returns 1 for zero, so an angle of 0 counts as
                // positive.
                float follow = Fx.SS(40f, 108f, Mathf.Abs(ang)) * (Mathf.Sign(ang) == this.swing.dir ? 1f : 0f);
                o.twist = -ang * 0.32f;
                o.roll = this.swing.dir * 16f * follow;
                o.lean = Mathf.Lerp(-14f, 34f, follow);
                o.crouch = Mathf.Lerp(0.2f, 0.75f, follow);
                o.headLook = Vector3.Lerp(o.HandPos(side) + Vector3.up * (4f * o.S), o.OnGround(o.ArcPoint(this.to)), follow);
                o.jawWant = 0.3f + 0.5f * follow;
                o.FreeArm(side, -this.swing.dir, follow);
                o.tailSwing = -ang * 0.4f;
                o.HoldSwung(this.swing.v, side, h, this.swing.spinRate);
            }

            public void Hold(float q, float h)
            {
                Orga o = this.swing.orga;
                o.armAim[this.swing.side] = o.ArcPoint(this.to);
                o.HoldSwung(this.swing.v, this.swing.side, h, this.swing.spinRate);
                o.crouch = 0.75f;
            }
        }

        private sealed class UnlatchScope
        {
            public Orga orga;

            public int side;

            public Vector3 h0;

            public Vector3 back;

            public bool two;

            public int other;

            public UnitRef v;

            public Vector3 b0;

            public Vector3 front;

            public void WindUp(float q, float h)
            {
                float k = Fx.SS(0f, 1f, q);
                this.orga.armAim[this.side] = Vector3.Lerp(this.h0, this.back, k);
                this.orga.armW[this.side] = 1f;
                this.orga.armSnap[this.side] = 1f;
                if (this.two)
                {
                    // The second hand stays 0.8S to the inside of the holding hand, and its weight
                    // rises with k, so it joins the grip during the wind-up.
                    this.orga.armAim[this.other] = this.orga.HandPos(this.side) + this.orga.right * ((this.side == 1 ? -1f : 1f) * 0.8f * this.orga.S);
                    this.orga.armW[this.other] = k;
                    this.orga.armSnap[this.other] = 1f;
                    this.orga.fist[this.other] = 1f;
                }
                this.orga.lean = Mathf.Lerp(20f, -26f, k);
                this.orga.crouch = Mathf.Lerp(0.5f, 0.15f, k);
                this.orga.twist = 0f;
                this.orga.roll = 0f;
                this.orga.roarK = Fx.SS(0.2f, 0.5f, q);
                this.orga.jawWant = 0.4f + 0.6f * this.orga.roarK;
                this.orga.headLook = this.orga.C + Vector3.up * (12f * this.orga.S) + this.orga.fwd * (6f * this.orga.S);
                this.orga.HoldSwung(this.v, this.side, h, 0f);
            }

            public void Throw(float q, float h)
            {
                float u = Mathf.Pow(q, 1.8f);
                // The hand lifts by 4S * sin(uπ). Its highest point comes at u = 0.5, which is q ≈
                // 0.68 because u = q^1.8.
                this.orga.armAim[this.side] = Vector3.Lerp(this.b0, this.front, u) + Vector3.up * (4f * this.orga.S * Mathf.Sin(u * Mathf.PI));
                if (this.two)
                {
                    this.orga.armAim[this.other] = this.orga.armAim[this.side] + this.orga.right * ((this.side == 1 ? -1f : 1f) * 0.8f * this.orga.S);
                    this.orga.armW[this.other] = 1f;
                }
                this.orga.lean = Mathf.Lerp(-26f, 46f, u);
                this.orga.crouch = Mathf.Lerp(0.15f, 0.9f, u);
                this.orga.headLook = this.front;
                this.orga.HoldSwung(this.v, this.side, h, 0f);
            }
        }

        private sealed class StompScope
        {
            public float want;
            public float moved;
            public Orga orga;
            public Vector3 dir;
            public Vector3 g;
            public Vector3 at;
            public UnitRef v;
            public Vector3 top;
            public Orga.Limb limb;
            public Vector3 from;
            public float sg;
            public Vector3 down;

            public void Approach(float q, float h)
            {
                // This uses the same running-total pattern as the lunge: the total travel is want
                // * Fx.SS(0, 1, q), and moved must start at zero.
                float step = this.want * Fx.SS(0f, 1f, q) - this.moved;
                this.moved += step;
                this.orga.MoveBy(this.dir * step, false);
                this.orga.TurnTo(this.g, 300f, h);
                this.orga.lean = 10f;
                this.orga.crouch = 0.4f;
                this.orga.headLook = this.at;
            }

            public void Raise(float q, float h)
            {
                float k = Fx.SS(0f, 1f, q);
                // The stomp target is refreshed only while the unit exists. Otherwise the last top
                // is used.
                if (this.v != null && this.v.unit != null)
                {
                    this.at = Orga.Aim(this.v);
                    this.g = this.orga.OnGround(this.at);
                    // The stomp peak is 8.5S above the target's ground point, pulled back 1S along
                    // the approach direction.
                    this.top = this.g + Vector3.up * (8.5f * this.orga.S) - this.dir * this.orga.S;
                }
                this.limb.cur = Vector3.Lerp(this.from, this.top, k);
                this.orga.lean = Mathf.Lerp(10f, -22f, k);
                this.orga.roll = -this.sg * 12f * k;
                this.orga.crouch = 0.2f;
                this.orga.roarK = Fx.SS(0.3f, 0.7f, q);
                this.orga.jawWant = 0.3f + 0.7f * this.orga.roarK;
                this.orga.headLook = this.at;
                for (int i = 0; i < 2; i++)
                {
                    float s = i == 0 ? -1f : 1f;
                    this.orga.armAim[i] = this.orga.Shoulder(i) + (this.orga.right * (s * 5f) + Vector3.up * 2f) * this.orga.S;
                    this.orga.armW[i] = 0.9f;
                    this.orga.fist[i] = 1f;
                }
            }

            public void Stamp(float q, float h)
            {
                // q² makes the foot speed up as it comes down.
                this.limb.cur = Vector3.Lerp(this.top, this.down, q * q);
                this.orga.lean = Mathf.Lerp(-22f, 24f, q);
                this.orga.roll = -this.sg * 12f * (1f - q);
            }

            public void Settle(float q, float h)
            {
                this.orga.lean = Mathf.Lerp(24f, 6f, q);
                this.orga.crouch = Mathf.Lerp(0.6f, 0.2f, q);
            }
        }

        private sealed class PunchScope
        {
            public UnitRef v;
            public Vector3 at;
            public Orga orga;
            public int side;
            public bool both;
            public float sg;

            public void Cock(float q, float h)
            {
                float k = Fx.SS(0f, 1f, q);
                // The last aim point is kept once the unit is gone.
                if (this.v.unit != null) this.at = Orga.Aim(this.v);
                this.orga.TurnTo(this.at, 200f, h);
                Vector3 cocked = this.orga.Shoulder(this.side) + (Vector3.up * 4.5f - this.orga.fwd) * this.orga.S;
                this.orga.armAim[this.side] = cocked;
                this.orga.armW[this.side] = k;
                this.orga.armSnap[this.side] = 1f;
                this.orga.fist[this.side] = 1f;
                if (this.both)
                {
                    // With both fists, the second one follows 1.2S to the side, opposite to sg.
                    this.orga.armAim[1 - this.side] = cocked + this.orga.right * (-this.sg * 1.2f * this.orga.S);
                    this.orga.armW[1 - this.side] = k;
                    this.orga.fist[1 - this.side] = 1f;
                }
                this.orga.lean = -14f * k;
                this.orga.twist = this.sg * 20f * k;
                this.orga.headLook = this.at;
            }

            public void Strike(float q, float h)
            {
                float k = q * q;
                // The blow lands 0.4 girth above the aim point.
                Vector3 hit = this.at + Vector3.up * (KaijuOps.Girth(this.v) * 0.4f);
                this.orga.armAim[this.side] = Vector3.Lerp(this.orga.Shoulder(this.side) + Vector3.up * (4.5f * this.orga.S), hit, k);
                if (this.both)
                    this.orga.armAim[1 - this.side] = this.orga.armAim[this.side] + this.orga.right * (-this.sg * 1.2f * this.orga.S);
                this.orga.lean = Mathf.Lerp(-14f, 40f, k);
                this.orga.twist = Mathf.Lerp(this.sg * 20f, -this.sg * 10f, k);
                this.orga.crouch = 0.6f * k;
            }

            public void Recover(float q, float h)
            {
                this.orga.lean = Mathf.Lerp(40f, 20f, q);
            }
        }

        private sealed class SweepScope
        {
            public Orga orga;
            public int hs;
            public Vector3 h0;
            public float dir;

            public void Raise(float q, float h)
            {
                this.orga.armAim[this.hs] = Vector3.Lerp(this.h0, this.orga.ArcPoint(0f), Fx.SS(0f, 1f, q));
                this.orga.armW[this.hs] = 1f;
                this.orga.armSnap[this.hs] = 1f;
                this.orga.fist[this.hs] = 1f;
                this.orga.lean = Mathf.Lerp(30f, -14f, q);
                this.orga.TwoHands(this.hs, 1f);
            }
        }

        private sealed class SweepRakeScope
        {
            public Vector3 c;
            public float sg;
            public int side;
            public SweepScope sweep;

            public void Close(float q, float h)
            {
                Orga o = this.sweep.orga;
                o.TurnTo(this.c, 240f, h);
                // The monster advances toward c at a rate scaled by 10S per unit of h.
                o.MoveBy(Orga.Flat(this.c - o.pos) * (10f * o.S * h), false);
            }

            public void Rake(float q, float h)
            {
                Orga o = this.sweep.orga;
                float k = Fx.SS(0f, 1f, q);
                o.twist = Mathf.Lerp(this.sg * 40f, -this.sg * 35f, k);
                o.lean = 34f;
                o.crouch = 0.65f;
                // The hand sweeps around the body from 80° on the sg side to 40° on the other
                // side, at a radius of 9S, then drops to 1S above the ground.
                Vector3 hand = o.C + Quaternion.AngleAxis(Mathf.Lerp(this.sg * 80f, -this.sg * 40f, k), Vector3.up) * o.fwd * (9f * o.S);
                hand = o.OnGround(hand) + Vector3.up * o.S;
                o.armAim[this.side] = hand;
                o.armW[this.side] = 1f;
                o.armSnap[this.side] = 1f;
                o.fist[this.side] = 0f;
                o.MoveBy(o.fwd * (5f * o.S * h), false);
                o.SmallIn(o.HandPos(this.side), 7f * o.S, o.caught, 50);
                // handful persists across calls, so each small unit is hurt only once per rake.
                // Both the query and this loop cap it at 50 units.
                for (int i = 0; i < o.caught.Count && o.handful.Count < 50; i++)
                {
                    if (o.handful.Contains(o.caught[i])) continue;
                    o.handful.Add(o.caught[i]);
                    o.Hurt(o.caught[i], o.Dmg(60f), Vector3.zero);
                }
                if (UnityEngine.Random.value < 0.6f)
                    Fx3D.DustPuff(o.OnGround(o.HandPos(this.side)) + Vector3.up * 0.3f, 2.4f * o.S * Titans.Smoke);
                if (UnityEngine.Random.value < 0.3f)
                    VfxKit.Furrow(o.OnGround(o.HandPos(this.side)), Vector3.up, Orga.Flat(Vector3.Cross(Vector3.up, o.HandPos(this.side) - o.C) * -this.sg), 4f * o.S, 1.2f * o.S);
            }
        }

        private sealed class SweepArcScope
        {
            public float f0;
            public float to;
            public SweepScope sweep;

            public void Arc(float q, float h)
            {
                Orga o = this.sweep.orga;
                int hs = this.sweep.hs;
                float ang = Mathf.Lerp(this.f0, this.to, Mathf.Pow(q, 1.7f));
                o.armAim[hs] = o.ArcPoint(ang);
                o.armW[hs] = 1f;
                o.armSnap[hs] = 1f;
                // This matches the swing arc's follow-through rule, so the two moves pose the body
                // the same way.
                float follow = Fx.SS(40f, 108f, Mathf.Abs(ang)) * (Mathf.Sign(ang) == this.sweep.dir ? 1f : 0f);
                o.twist = -ang * 0.32f;
                o.roll = this.sweep.dir * 16f * follow;
                o.lean = Mathf.Lerp(-14f, 34f, follow);
                o.crouch = Mathf.Lerp(0.2f, 0.75f, follow);
                o.TwoHands(hs, 1f);
            }
        }

        private sealed class Verdict
        {
            public bool got;

            public void Set(bool r)
            {
                this.got = r;
            }
        }

#if ORGA_SECOND_COPIES // RecoilScope stands, fuller, in Orga.RecoilPhases.cs; this copy stays out of the build.
        private sealed class RecoilScope
        {
            public Orga orga;
            public Vector3 dir;

            public void Recoil(float q, float h)
            {
                // The backward push fades linearly from 14S per unit of h down to zero at the end.
                this.orga.MoveBy(-this.dir * (14f * this.orga.S * (1f - q) * h), true);
                // The body snaps back within the first 40% of the recoil.
                this.orga.lean = Mathf.Lerp(20f, -30f, Fx.SS(0f, 0.4f, q));
                this.orga.crouch = Mathf.Lerp(0.4f, 0.9f, q);
                for (int i = 0; i < 2; i++)
                {
                    float sg = i == 0 ? -1f : 1f;
                    this.orga.armAim[i] = this.orga.Shoulder(i) + (this.orga.right * (sg * 4.5f) + Vector3.up * 2.5f - this.orga.fwd * 1.5f) * this.orga.S;
                    this.orga.armW[i] = 1f;
                    this.orga.fist[i] = 0f;
                }
                if (UnityEngine.Random.value < 0.7f)
                    Fx3D.DustPuff(this.orga.OnGround(this.orga.limbs[UnityEngine.Random.Range(0, 2)].cur) + Vector3.up * 0.3f, 2f * this.orga.S * Titans.Smoke);
            }
        }
#endif

        private sealed class WrestleScope
        {
            public Orga orga;
            public UnitRef t;
            public float meet;
            public Vector3 line;
            public bool win;
            public float push;
            public float stompT;
            public float way;

            public void Close(float q, float h)
            {
                this.orga.TurnTo(Orga.Foot(this.t), 300f, h);
                // The monster closes only while the foe is farther than meet on the flat. It holds
                // position once they meet.
                if (Hydra.Flat(Orga.Foot(this.t), this.orga.pos) > this.meet)
                    this.orga.MoveBy(this.line * (8f * this.orga.S * h), false);
                this.orga.Locked(this.t, 0f);
            }

            public void Strain(float q, float h)
            {
                // Nothing moves once the lock is lost. push then stays at its last value.
                if (!this.orga.StillLocked(this.t)) return;
                // The target oscillates through 1.5 cycles, starting with an amplitude of 2.4S and
                // ending at 70% of it. A q² drift of 2S favours the winner. At q = 1, sin(3π) = 0,
                // so the push ends at +2S for a win and -2S for a loss.
                float target = Mathf.Sin(q * Mathf.PI * 3f) * 2.4f * this.orga.S * (1f - 0.3f * q) + (this.win ? 1f : -1f) * 2f * this.orga.S * q * q;
                // Only the change since the last call is applied, and it is applied to both
                // fighters, so they move as a pair.
                float step = target - this.push;
                this.push = target;
                this.orga.MoveBy(this.line * step, true);
                this.orga.WrestleShift(this.t, this.line * step);
                this.orga.Locked(this.t, Mathf.Sin(Time.time * 30f));
                this.stompT -= h;
                // A crack, dust and shake are produced every 0.45 of h. They appear under this
                // monster while it gains ground and under the foe while it gives ground.
                if (this.stompT <= 0f)
                {
                    this.stompT = 0.45f;
                    Vector3 spot = this.orga.OnGround(step > 0f ? this.orga.pos : Orga.Foot(this.t));
                    Fx.GroundCrack(spot, Vector3.up, 3.2f * this.orga.S, false, false, false);
                    Fx3D.DustPuff(spot + Vector3.up * 0.3f, 2.6f * this.orga.S * Titans.Smoke);
                    Fx.Blast(spot, 6f * this.orga.S, 5f);
                    ScreenFx.Shake(0.6f, 0.15f);
                    if (step > 0f) this.orga.sagVel -= 1.6f * this.orga.S;
                }
            }

            public void Finish(float q, float h)
            {
                // The speed is 5S * way per 0.4 of h, so a phase lasting 0.4 shoves 5S in total in
                // the direction of way.
                Vector3 shove = this.line * (this.way * 5f * this.orga.S * h / 0.4f);
                this.orga.MoveBy(shove, true);
                this.orga.WrestleShift(this.t, shove);
                this.orga.Locked(this.t, 1f);
                this.orga.lean = this.win ? 30f + 14f * q : 30f - 34f * q;
            }
        }

        private sealed class TearScope
        {
            public Orga orga;
            public Vector3 line;
            public UnitRef t;
        }

        private sealed class TearGripScope
        {
            public Vector3 grip;
            public bool torn;
            public TearScope tear;

            public void Tear(float q, float h)
            {
                Orga o = this.tear.orga;
                // The hands first pull back until 0.45, then spread apart and up until 0.7.
                float pull = Fx.SS(0f, 0.45f, q);
                float spread = Fx.SS(0.45f, 0.7f, q);
                for (int i = 0; i < 2; i++)
                {
                    float sg = i == 0 ? -1f : 1f;
                    o.armAim[i] = this.grip - this.tear.line * (1.5f * o.S * pull) + o.right * (sg * (1.4f + 4f * spread) * o.S) + Vector3.up * (1.6f * spread * o.S);
                    o.armW[i] = 1f;
                    o.fist[i] = 1f;
                }
                o.lean = Mathf.Lerp(30f, -10f, pull) + 12f * spread;
                o.crouch = 0.8f - 0.4f * spread;
                o.jawWant = 0.5f + 0.5f * spread;
                // The tear happens once, at the halfway point. Before that the foe is posed in the
                // strain each call.
                if (!this.torn && q >= 0.5f)
                {
                    this.torn = true;
                    this.tear.t.bio.WrestleTorn(this.grip, o.u);
                }
                else if (!this.torn)
                {
                    this.tear.t.bio.WrestlePose(o.C, this.grip, Mathf.Sin(Time.time * 30f));
                }
            }
        }

        private sealed class TearShoveScope
        {
            public float sgA;
            public int arm;
            public TearScope tear;

            public void Shove(float q, float h)
            {
                Orga o = this.tear.orga;
                UnitRef t = this.tear.t;
                Vector3 raised = o.C + (o.right * (this.sgA * 2f) + Vector3.up * 4f - o.fwd) * o.S;
                // If the foe is gone or dead, the arm aims at a point 5S ahead instead.
                Vector3 target = t.unit != null && !t.Dead ? Orga.Aim(t) : o.C + o.fwd * (5f * o.S);
                o.armAim[this.arm] = Vector3.Lerp(raised, target, Fx.SS(0.45f, 0.75f, q));
                o.armW[this.arm] = 1f;
                o.fist[this.arm] = 0f;
                o.lean = Mathf.Lerp(0f, 36f, Fx.SS(0.4f, 0.8f, q));
                o.twist = Mathf.Lerp(-this.sgA * 20f, this.sgA * 20f, Fx.SS(0.4f, 0.8f, q));
                // The break is sent on every call in the first half of the phase, and never after
                // it.
                if (q < 0.5f && t.sgod != null) t.sgod.WrestleBreak(o.C);
            }
        }

        private sealed partial class axi
        {
            public Orga orga;
            public Vector3 at;
        }
    }
}
