/*
 * Part of the Orga class: it swings, slams and pummels a held unit during its ultimate, poses and
 * punches during a beam clash, and routes seize, carry, pose, release, knockdown and stagger calls
 * to whichever creature component a UnitRef carries. Take sets held, Hold poses only that held
 * unit, and Let or ReleaseAll clear it, so a carry must start with a successful Take. HoldSwung
 * runs each frame to find a hang direction and passes the result to Hold. ClashTick writes pose
 * fields every frame, while Swat arms a short timer that SwatPose consumes at the end of each
 * tick.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace FennoVio
{
    internal partial class Orga : MonoBehaviour, IKaiju, IBeamEvader, IClashRole, IClashSwatter
    {
        /// <summary>
        /// Hangs the held unit from one hand. The direction blends outward from a hub above the
        /// body, a trail opposite the hand's motion and a slight downward pull. It is pushed back
        /// above the ground, smoothed toward over time, and then spun.
        /// </summary>
        private void HoldSwung(UnitRef v, int side, float dt, float spinRate)
        {
            if (v == null || v.unit == null)
                return;
            Vector3 h = HandPos(side);
            // Hand velocity comes from the last frame's position. It is zero on the first call,
            // while lastHandSet is false, and when dt is 0, which avoids a divide by zero.
            Vector3 hv = lastHandSet && dt > 0f ? (h - lastHand) / dt : Vector3.zero;
            lastHand = h;
            lastHandSet = true;
            Vector3 hub = C + Vector3.up * (1.5f * S);
            Vector3 outw = h - hub;
            // When the hand sits on the hub there is no outward direction, so straight up is used
            // instead.
            outw = outw.sqrMagnitude > 0.0001f ? outw.normalized : Vector3.up;
            float sp = hv.magnitude;
            // The trail points against the hand velocity and is scaled by speed relative to 22*S,
            // capped at 1. With S=1, a hand moving at 11 gives a factor of 0.5. Speeds under 0.1
            // give no trail.
            Vector3 swingd = sp > 0.1f ? -hv / sp * Mathf.Clamp01(sp / (22f * S)) : Vector3.zero;
            Vector3 want = (outw * 1f + swingd * 0.85f + Vector3.down * 0.35f).normalized;
            // The floor is the ground under the tip of the hang line plus 45% of the target's
            // girth, so a thick body doesn't clip through the ground.
            float floor = GroundAt(h + want * hangLen) + KaijuOps.Girth(v) * 0.45f;
            if (h.y + want.y * hangLen < floor)
            {
                // When the tip would sink below the floor, want is rebuilt so its vertical part dy
                // just reaches the floor, and the horizontal part is scaled by sqrt(1-dy²) to keep
                // unit length. With hangLen 10 and a floor 3 above the hand, dy is 0.3 and the
                // horizontal weight is about 0.954.
                float dy = Mathf.Clamp((floor - h.y) / Mathf.Max(0.1f, hangLen), -1f, 1f);
                Vector3 f = want;
                f.y = 0f;
                // If want is purely vertical it has no horizontal heading, so fwd is used.
                f = f.sqrMagnitude > 0.0001f ? f.normalized : fwd;
                want = f * Mathf.Sqrt(Mathf.Max(0f, 1f - dy * dy)) + Vector3.up * dy;
            }
            // This is frame-rate independent smoothing: each step covers 1-exp(-14dt) of the gap,
            // about 21% at 60 fps.
            hangD = Vector3.Slerp(hangD, want, 1f - Mathf.Exp(-14f * dt)).normalized;
            hangSpin += spinRate * dt;
            // Hold does nothing unless v is the unit stored in held.
            Hold(v, h + hangD * hangLen, 0f);
            if (ultFlex != null)
                ultFlex.Hang(h, hangD, hangSpin);
        }

        /// <summary>
        /// Samples the floor from 8*S above the higher of p.y and groundY, so points below ground
        /// still find the surface. A NaN result falls back to groundY.
        /// </summary>
        private float GroundAt(Vector3 p)
        {
            float g = Fx3D.Floor(new Vector3(p.x,
                Mathf.Max(p.y, groundY) + 8f * S, p.z));
            return float.IsNaN(g) ? groundY : g;
        }

        /// <summary>
        /// Poses the arm that is not busy out to the side. Its height offset is 0.5-2k, so k=1
        /// drops it to -1.5*S below the shoulder line.
        /// </summary>
        private void FreeArm(int busySide, float outSign, float k)
        {
            int o = 1 - busySide;
            if (!ArmOk(o))
                return;
            armAim[o] = Shoulder(o) + (right * (outSign * 4.5f) + Vector3.up * (0.5f - 2f * k) - fwd * 0.5f)
                        * S;
            armW[o] = 0.85f;
            fist[o] = 1f;
        }

        /// <summary>
        /// Ground impact of a slammed unit, taken at 60% along the hang line. Every effect, hit
        /// radius and force grows with k. Damage is applied only when the target is still alive and
        /// share is positive, and it is added to ultDealt.
        /// </summary>
        private void SlamImpact(UnitRef v, int side, float k, float share, bool big)
        {
            Vector3 h = HandPos(side) + hangD * (hangLen * 0.6f);
            Vector3 gp = OnGround(h);
            float g = KaijuOps.Girth(v);
            Thud(gp, 2f + 1.6f * k);
            Fx3D.DustBlast(gp, (3f + 4f * k) * S * Titans.Smoke);
            Fx.GroundCrack(gp, Vector3.up, g * 1.4f + 3f * k * S);
            VfxKit.Impact(gp, Vector3.down * (25f + 20f * k),
                Mathf.Max(2.5f, g * (0.9f + 0.5f * k)), GroundHit.Crash);
            Fx.Debris(gp + Vector3.up, 10 + (int)(14f * k), 12f + 8f * k);
            // Chip count is 6+10k, so k=0.5 emits 11 rocks.
            int chips = 6 + (int)(10f * k);
            for (int n = 0; n < chips; n++)
            {
                Vector3 d = UnityEngine.Random.onUnitSphere;
                // The vertical component is forced to at least 0.6, so every chip flies upward.
                d.y = Mathf.Abs(d.y) + 0.6f;
                Chunks.Emit(ChunkKind.Rock, gp + Vector3.up * 0.5f, d * UnityEngine.Random.Range(8f, 18f + 10f * k),
                    Vfx.Dust(gp), new Color(0.27f, 0.24f, 0.22f), UnityEngine.Random.Range(0.4f, 1.3f) * S,
                    0.2f, 2.6f, 16f, 0.3f, groundY);
            }
            KaijuWorld.Hit(gp, (4f + 4f * k) * S, 60f + 80f * k,
                Vector3.down, Harm.Blunt, Blow.Crush);
            KaijuWorld.Scar(gp, (3f + 3f * k) * S, false);
            SmallHit(gp, (5f + 4f * k) * S, 300f, Vector3.up * 16f, 40);
            Kick(Vector3.down + (gp - pos).normalized * 0.3f, 0.8f + 0.6f * k);
            // Lowers sagVel to give Orga's own body a downward jolt from the recoil.
            sagVel -= (1.2f + 1.5f * k) * S;
            ScreenFx.Hitstop(0.06f + 0.06f * k, 0.04f);
            ScreenFx.Shake(1f + 1.2f * k, 0.3f);
            ScreenFx.Impact(gp, Element.Still, 0.7f + 0.6f * k, big, null,
                0.4f + 0.4f * k);
            calls.Play(KaijuCue.Smack, gp, 0.05f, 0.7f);
            Sfx.Cue(KaijuCue.UltOrgaSlam, gp, 0.8f + 0.2f * k);
            Sfx.Play(Sfx.Thump, gp, 1f, UnityEngine.Random.Range(0.55f, 0.7f));
            // The effects above fire even when the target has died or is gone; only damage, cry,
            // jolt and blood need a live unit.
            if (v != null && v.unit != null && !v.Dead)
            {
                if (share > 0f)
                {
                    Ultimate.Wound(this, u, v, share, 0f, Vector3.zero, big);
                    ultDealt += share;
                }
                KaijuOps.Cry(v, Aim(v), 0.8f);
                if (ultFlex != null)
                    ultFlex.Jolt(Vector3.up + hangD * 0.5f, 1.2f + 0.6f * k);
                if (KaijuOps.Bleeds(v) && UnityEngine.Random.value < 0.6f)
                    Chunks.Emit(ChunkKind.Blood, h, Vector3.up * 6f + UnityEngine.Random.insideUnitSphere * 4f,
                        Bleeding.Hue(Bleeding.BloodOf(v), OrPal.Flesh), Bleeding.Hue(Bleeding.BloodOf(v), OrPal.FleshDark),
                        0.3f * S, 0.06f, 0.9f, 18f, 0.4f, groundY);
            }
        }

        /// <summary>
        /// Drops any ultFlex grip, then deals up to four Hammer blows and a closing Stomp. The loop
        /// stops early once the target dies or loses its unit. v itself is assumed non-null, since
        /// only v.unit is checked.
        /// </summary>
        private IEnumerator Pummel(UnitRef v)
        {
            if (ultFlex != null)
            {
                ultFlex.Ungrip();
                ultFlex = null;
            }
            int blows = 4;
            for (int k = 0; k < blows && v.unit != null && !v.Dead; k++)
            {
                // Caps the ultimate's total damage at 0.36: with ultDealt at 0.32, this blow's
                // share is 0.04. Once the cap is reached, share is zero or negative.
                float share = Mathf.Min(0.08f, 0.36f - ultDealt);
                IEnumerator e = Hammer(v, 0.8f + 0.2f * k, share);
                // The inner coroutine is stepped by hand and each yielded value is forwarded, so
                // its waits pass through unchanged.
                while (e.MoveNext())
                    yield return e.Current;
            }
            if (v.unit != null && !v.Dead)
            {
                // The Stomp finisher runs only if the target survived all the blows.
                IEnumerator e = Stomp(v);
                while (e.MoveNext())
                    yield return e.Current;
            }
        }

        /// <summary>
        /// Brings the other hand beside the busy hand, offset 1*S along right, with the sign
        /// flipped by which side is busy, so both hands appear to grip together.
        /// </summary>
        private void TwoHands(int hs, float w)
        {
            int o = 1 - hs;
            if (!ArmOk(o))
                return;
            armAim[o] = HandPos(hs) + right * ((hs == 1 ? -1f : 1f) * 1f * S);
            armW[o] = w;
            armSnap[o] = 1f;
            fist[o] = 1f;
        }

        /// <summary>
        /// A 1.3 s roar pose. The body leans back over the first 30%, roarK fades in between 0.15
        /// and 0.35 and out after 0.85, and the arms pump and then relax.
        /// </summary>
        private IEnumerator Triumph()
        {
            IEnumerator e = Over(1.3f, (q, h) =>
            {
                lean = Mathf.Lerp(10f, -18f, Fx.SS(0f, 0.3f, q));
                crouch = 0.15f;
                roarK = Fx.SS(0.15f, 0.35f, q) * (1f - Fx.SS(0.85f, 1f, q));
                jawWant = 0.2f + 0.8f * roarK;
                headLook = C + Vector3.up * (14f * S) + fwd * (8f * S);
                // |sin(3πq)| gives three forward arm pumps over the span.
                float up = Mathf.Abs(Mathf.Sin(q * Mathf.PI * 3f));
                for (int s = 0; s < 2; s++)
                {
                    float side = s == 0 ? -1f : 1f;
                    armAim[s] = C + (fwd * (1.2f + 2f * up) + right * (side * 1.2f) + Vector3.up * 0.5f) * S;
                    // Arm weight holds at 0.9 until q reaches 0.6, then eases to 0 by the end.
                    armW[s] = q < 0.6f ? 0.9f : 0.9f * (1f - Fx.SS(0.6f, 1f, q));
                    fist[s] = 1f;
                }
                // Treating h as the step's time, q - h/1.3 is the previous progress, so the roar
                // and shake fire once, on the step where q crosses 0.15.
                if (q > 0.15f && q - h / 1.3f <= 0.15f)
                {
                    calls.Play(KaijuCue.OrgaRoar, C, 0.1f, 1f);
                    ScreenFx.Shake(0.8f, 0.6f);
                }
            });
            while (e.MoveNext())
                yield return null;
            // Clears roarK so the roar doesn't linger after the pose ends.
            roarK = 0f;
        }

        float IClashRole.ClashWeight { get { return 0.30f; } }
        /// <summary>
        /// Reach grows with Orga's own girth plus a fixed 4*S margin.
        /// </summary>
        float IClashRole.ClashReach { get { return 2.4f * KaijuOps.Girth(u) + 4f * S; } }

        /// <summary>
        /// Per-frame clash behaviour. Positive push means Orga is winning and pressing, negative
        /// means it is being driven back, and grow above 0.5 enables movement and punches.
        /// </summary>
        void IClashRole.ClashTick(UltCast me, UltCast foe, Vector3 front, float push, float grow, float dt)
        {
            // On the first tick of a clash the punch timer starts at 0.8 s. RampageClashed clears
            // clSet so the next clash starts fresh.
            if (!clSet) { clSet = true; clPunchT = 0.8f; }
            Vector3 at = foe.At;
            Vector3 ax = Flat(front - pos);

            TurnTo(front, 90f, dt);
            float onP = Mathf.Clamp01(push);
            float offP = Mathf.Clamp01(-push);
            if (grow > 0.5f)
            {
                // Orga backs off when losing. It steps forward only while the foe is farther than
                // its girth plus 6*S, so it doesn't walk into the foe.
                if (offP > 0.05f) MoveBy(-ax * (5f * S * offP * dt), true);
                else if (onP > 0.05f && Hydra.Flat(Foot(foe.who), pos) > KaijuOps.Girth(foe.who) + 6f * S)
                    MoveBy(ax * (4f * S * onP * dt), false);
            }
            crouch = 0.45f + 0.25f * offP;
            lean = 22f + 10f * onP - 18f * offP;
            roll = Mathf.Sin(Time.time * 11f) * 3f * grow;

            headLook = front;
            jawWant = 0.4f + 0.4f * Mathf.Abs(Mathf.Sin(Time.time * 2.3f));
            roarK = grow > 0.6f && Mathf.Sin(Time.time * 1.7f) > 0.7f ? 0.8f : 0f;

            clPunchT -= dt;
            // clPunchK decays at 3 per second, so each punch animates over about a third of a
            // second.
            clPunchK = Mathf.MoveTowards(clPunchK, 0f, dt * 3f);
            // The next punch comes after 0.9 s when neutral and 0.45 s at full push, and sides
            // alternate. No punches start while offP is 0.6 or more.
            if (clPunchT <= 0f && grow > 0.5f && offP < 0.6f)
            {
                clPunchT = Mathf.Lerp(0.9f, 0.45f, onP);
                clPunchSide = 1 - clPunchSide;
                clPunchK = 1f;
            }
            for (int a = 0; a < 2; a++)
            {
            if (!ArmOk(a)) continue;
            float side = a == 0 ? -1f : 1f;
            Vector3 rest = C + (fwd * 3.6f + Vector3.up * 2.4f + right * (side * 0.6f)) * S;
            Vector3 h = rest;

            if (a == clPunchSide && clPunchK > 0f)
            {
                // k runs 0 to 1 over the punch: the first 35% winds back to behind the shoulder,
                // and the rest strikes toward the clash front with easing.
                float k = 1f - clPunchK;
                Vector3 wind = Shoulder(a) - fwd * (2f * S) + Vector3.up * (0.5f * S);
                Vector3 hit = Vector3.Lerp(C, front, 0.85f);
                h = k < 0.35f
                    ? Vector3.Lerp(rest, wind, k / 0.35f)
                    : Vector3.Lerp(wind, hit, Fx.Out((k - 0.35f) / 0.65f));
                // k - dt*3 is last frame's progress, so PunchInto fires once, on the frame k
                // crosses 0.6.
                if (k > 0.6f && k - dt * 3f <= 0.6f)
                    PunchInto(front, ax, foe);
            }
            // Open hands once the enemy is close enough to grab.
            if (onP > 0.5f && a != clPunchSide)
                h = Vector3.Lerp(rest, Vector3.Lerp(front, at, 0.4f), onP);

            armAim[a] = h;
            armW[a] = 1f;
            armSnap[a] = 1f;
            // The punching hand is a fist. Other hands open while pressing hard and stay
            // half-closed otherwise.
            fist[a] = a == clPunchSide ? 1f : (onP > 0.5f ? 0.1f : 0.8f);
            }

            // The random term dithers the fractional count. At dt 1/60 and grow 1, 0.67 plus a
            // value in [0,1) rounds to 1 or 2 particles.
            int n = Mathf.RoundToInt(dt * 40f * grow + UnityEngine.Random.value);
            for (int i = 0; i < n; i++)
            {
                Vector3 p = Vector3.Lerp(C + fwd * (3f * S), front, UnityEngine.Random.Range(0.4f, 1f))
                            + UnityEngine.Random.insideUnitSphere * (2.5f * S);
                Vector3 v = Vector3.Cross(ax, Vector3.up) * UnityEngine.Random.Range(-1f, 1f)
                            + Vector3.up * UnityEngine.Random.Range(0f, 0.8f) - ax * 0.4f;
                Particles.Emit(true, p, v.normalized * UnityEngine.Random.Range(10f, 22f) * S,
                    Color.Lerp(foe.col, Color.white, 0.4f), foe.col,
                    UnityEngine.Random.Range(0.8f, 1.8f) * S, 0.2f * S, UnityEngine.Random.Range(0.2f, 0.35f), 0f, 2f, 1f);
            }
            // Chance per frame is dt*8*grow, about eight dust puffs per second at full grow.
            if (UnityEngine.Random.value < dt * 8f * grow)
                Fx3D.Puff(C + UnityEngine.Random.insideUnitSphere * (3f * S),
                    Vector3.up * (2f * S), 1f * S, 3.5f * S, 0.8f,
                    new Color(0.55f, 0.52f, 0.5f),
                    new Color(0.2f, 0.2f, 0.2f), false);

            // While being pushed back, the first two limbs plough furrows, dust and pebbles
            // opposite the clash axis.
            if (offP > 0.1f && UnityEngine.Random.value < dt * 14f)
                for (int f = 0; f < 2; f++)
                {
                    Vector3 fl = OnGround(limbs[f].cur);
                    VfxKit.Furrow(fl, Vector3.up, -ax, 3f * S * offP, 1f * S);
                    Fx3D.DustPuff(fl + Vector3.up * 0.3f, 1.8f * S * Titans.Smoke);
                    Fx3D.Pebbles(fl + Vector3.up * 0.4f, -ax + Vector3.up, 3, 8f, S * 0.6f);
                }

            // Called last so an active swat overrides the arm targets set above.
            SwatPose(dt);
        }

        /// <summary>
        /// Picks the arm on the side of the target relative to right, falling back to the other arm
        /// if that one is unusable. The swat lasts 0.28 s.
        /// </summary>
        void IClashSwatter.Swat(Vector3 at)
        {
            swatAt = at;
            swatT = 0.28f;
            swatSide = Vector3.Dot(at - pos, right) < 0f ? 0 : 1;
            if (!ArmOk(swatSide))
                swatSide = 1 - swatSide;
        }

        private void SwatPose(float dt)
        {
            if (swatT <= 0f)
                return;
            swatT -= dt;
            if (!ArmOk(swatSide))
                return;
            // a = sin(π·progress) rises from 0 to 1 at mid-swat and back to 0, so the arm reaches
            // past the target and returns.
            float a = Mathf.Sin(Mathf.Clamp01(1f - swatT / 0.28f) * Mathf.PI);
            armAim[swatSide] = Vector3.Lerp(Shoulder(swatSide) + fwd * (3f * S), swatAt + (swatAt - Shoulder(swatSide)).normalized * (2f * S), a);
            armW[swatSide] = 1f;
            armSnap[swatSide] = 1f;
            // Twists the torso toward the swinging side by up to 12 at the peak of the swat.
            twist += (swatSide == 0 ? 1f : -1f) * 12f * a;
        }

        /// <summary>
        /// Visual, camera and sound burst where a clash punch lands, coloured by the foe's cast
        /// colour. It deals no damage.
        /// </summary>
        private void PunchInto(Vector3 front, Vector3 ax, UltCast foe)
        {
            VfxKit.CondensationRing(front, -ax, 1.5f * S, 9f * S);
            Fx.Clash(front, -ax, true);
            Fx3D.Sparks(front, -ax + Vector3.up * 0.3f, 16, 18f,
                Color.white, foe.col);
            for (int i = 0; i < 14; i++)
            {
                Vector3 v = (ax + UnityEngine.Random.insideUnitSphere * 0.9f).normalized;
                Particles.Emit(true, front, v * UnityEngine.Random.Range(14f, 28f) * S, Color.white, foe.col,
                    UnityEngine.Random.Range(1f, 2.2f) * S, 0.2f * S, 0.3f, 0f, 2f, 1f);
            }
            Kick(-ax, 0.7f);
            ScreenFx.Hitstop(0.06f, 0.06f);
            ScreenFx.Shake(1f, 0.2f);
            Sfx.Play(Sfx.Thump, front, 0.9f, 0.7f);
            calls.Play(KaijuCue.Smack, front, 0.2f, 0.8f);
        }

        /// <summary>
        /// Plays a pain cue, then over 0.5 s the crouch, lean and arm weights relax to zero while
        /// the arms reach along the clash axis.
        /// </summary>
        IEnumerator IClashRole.ClashLose(UltCast me, UltCast foe, Vector3 front)
        {
            Vector3 ax = Flat(front - pos);
            calls.Play(KaijuCue.OrgaPain, C, 0.1f, 1f);
            IEnumerator e = Over(0.5f, (q, h) =>
            {
                crouch = 0.3f * (1f - q);
                lean = -10f * (1f - q);
                for (int k = 0; k < 2; k++)
                {
                    armAim[k] = Shoulder(k) + (ax * 1.4f + Vector3.up * 0.3f) * S;
                    armW[k] = 0.7f * (1f - q);
                }
            });
            while (e.MoveNext())
                yield return null;
        }

        /// <summary>
        /// Waits until the clash ends or Orga dies, then clears clSet so the next clash
        /// reinitializes, and finishes the ultimate.
        /// </summary>
        private IEnumerator RampageClashed(UltCast cast)
        {
            while (cast.clash != null && !cast.clash.Over && !dying && !dead)
                yield return null;
            clSet = false;
            UltDone();
        }

        /// <summary>
        /// A unit is reachable when it is alive and none of its listed components report it
        /// airborne or buried.
        /// </summary>
        private static bool Reachable(UnitRef o)
        {
            return o != null && o.unit != null && !o.Dead
                && (o.hydra == null || !o.hydra.Aloft)
                && (o.phoenix == null || !o.phoenix.Aloft)
                && (o.orga == null || !o.orga.Aloft)
                && (o.mothra == null || !o.mothra.Aloft)
                && (o.sgod == null || !o.sgod.Aloft)
                && (o.bio == null || !o.bio.Buried);
        }

        /// <summary>
        /// Returns the first component's health found in this order. A unit with several components
        /// uses the earliest, and one with none falls back to Health, clamped at zero.
        /// </summary>
        private static float Pool(UnitRef o)
        {
            if (o.hydra != null)
                return o.hydra.TotalHp;
            if (o.beast != null)
                return o.beast.Hp;
            if (o.levi != null)
                return o.levi.Hp;
            if (o.phoenix != null)
                return o.phoenix.Hp;
            if (o.mech != null)
                return o.mech.Hp;
            if (o.orga != null)
                return o.orga.hp;
            if (o.gigan != null)
                return o.gigan.Hp;
            if (o.mothra != null)
                return o.mothra.Hp;
            if (o.sgod != null)
                return o.sgod.Hp;
            if (o.bio != null)
                return o.bio.Hp;
            return Mathf.Max(0f, o.Health);
        }

        private bool Wins(UnitRef t)
        {
            float p = Pool(t);
            // The win chance scales with the health gap: hp 300 against 100 gives 0.5+0.6·200/400
            // = 0.8, and it is clamped to [0.15,0.85]. Max(1) avoids dividing by zero when both
            // pools are empty.
            float ours = Mathf.Clamp(0.5f + 0.6f * (hp - p) / Mathf.Max(1f, hp + p), 0.15f, 0.85f);
            return UnityEngine.Random.value < ours;
        }

        /// <summary>
        /// Deals a fraction of a target's health, scaled by Orga's corrosion output, through the
        /// target's own share method. Units with no listed component take Hurt with the fraction
        /// converted to damage and divided by the damage setting, which is floored at 0.01.
        /// </summary>
        private void Share(UnitRef t, float frac)
        {
            if (t == null || t.unit == null || t.Dead)
                return;
            // Music state is sampled before the hit only for giants, so KaijuMusic.Hit can compare
            // against it.
            float before = t.Giant ? KaijuMusic.Before(u, t) : 0f;
            frac *= Corrosion.Output(u);
            if (t.hydra != null)
                t.hydra.TakeShare(frac);
            else if (t.beast != null)
                t.beast.TakeShare(frac);
            else if (t.levi != null)
                t.levi.LoseShare(frac);
            else if (t.phoenix != null)
                t.phoenix.LoseShare(frac);
            else if (t.mech != null)
                t.mech.LoseShare(frac);
            else if (t.orga != null)
                t.orga.LoseShare(frac);
            else if (t.gigan != null)
                t.gigan.LoseShare(frac);
            else if (t.mothra != null)
                t.mothra.LoseShare(frac);
            else if (t.sgod != null)
                t.sgod.LoseShare(frac);
            else if (t.bio != null)
                t.bio.LoseShare(frac);
            else
                Hurt(t, frac * t.MaxHealth / Mathf.Max(0.01f, Plugin.OrDamage.Value), Vector3.zero);
            KaijuMusic.Hit(u, t, before);
        }

        // ----- holding -----

        private static bool Liftable(UnitRef t)
        {
            // Other orgas are never liftable. Non-giants always are; giants only when they carry
            // one of the listed components.
            return t != null && t.unit != null && !t.Dead && t.orga == null
                && (!t.Giant
                    || t.hydra != null || t.beast != null || t.levi != null || t.phoenix != null
                    || t.mech != null || t.gigan != null || t.mothra != null || t.sgod != null
                    || t.bio != null);
        }

        private bool Take(UnitRef t)
        {
            // Take handles giants only. held is set only when the target's seize or carry call
            // succeeds.
            if (!Liftable(t) || !t.Giant)
                return false;
            bool ok = false;
            if (t.hydra != null)
                ok = t.hydra.SeizeBy();
            else if (t.beast != null)
                ok = t.beast.SeizeBy();
            else if (t.levi != null)
                ok = t.levi.CarryBy();
            else if (t.phoenix != null)
                ok = t.phoenix.CarryBy();
            else if (t.mech != null)
                ok = t.mech.CarryBy();
            else if (t.gigan != null)
                ok = t.gigan.CarryBy();
            else if (t.mothra != null)
                ok = t.mothra.CarryBy();
            else if (t.sgod != null)
                ok = t.sgod.CarryBy();
            else if (t.bio != null)
                ok = t.bio.CarryBy();
            if (ok)
                held = t;
            return ok;
        }

        private void Hold(UnitRef t, Vector3 at, float rollDeg, float flipDeg = 0f)
        {
            // Poses only the unit currently held, so a stale reference after Let is ignored.
            if (t == null || t != held || t.unit == null)
                return;
            // Hydra and beast take a single angle, so roll and flip are summed; the other kinds
            // receive them separately.
            if (t.hydra != null)
                t.hydra.SeizedPose(at, rollDeg + flipDeg);
            else if (t.beast != null)
                t.beast.SeizedPose(at, rollDeg + flipDeg);
            else if (t.levi != null)
                t.levi.CarryPose(at, rollDeg, flipDeg);
            else if (t.phoenix != null)
                t.phoenix.CarryPose(at, rollDeg, flipDeg);
            else if (t.mech != null)
                t.mech.CarryPose(at, rollDeg, flipDeg);
            else if (t.gigan != null)
                t.gigan.CarryPose(at, rollDeg, flipDeg);
            else if (t.mothra != null)
                t.mothra.CarryPose(at, rollDeg, flipDeg);
            else if (t.sgod != null)
                t.sgod.CarryPose(at, rollDeg, flipDeg);
            else if (t.bio != null)
                t.bio.CarryPose(at, rollDeg, flipDeg);
        }

        private void Let(UnitRef t, Vector3 vel, bool down)
        {
            if (t == null)
                return;
            // held is cleared before the unit check, so a destroyed unit still frees the slot.
            if (held == t)
                held = null;
            if (t.unit == null)
                return;
            if (t.hydra != null)
                t.hydra.SeizeEnd(vel, down);
            else if (t.beast != null)
                t.beast.SeizeEnd(vel, down);
            else if (t.levi != null)
                t.levi.CarryEnd(vel, down);
            else if (t.phoenix != null)
                t.phoenix.CarryEnd(vel, down);
            else if (t.mech != null)
                t.mech.CarryEnd(vel, down);
            else if (t.gigan != null)
                t.gigan.CarryEnd(vel, down);
            else if (t.mothra != null)
                t.mothra.CarryEnd(vel, down);
            else if (t.sgod != null)
                t.sgod.CarryEnd(vel, down);
            else if (t.bio != null)
                t.bio.CarryEnd(vel, down);
            else
            {
                // Units without a listed component are flung directly, and a downward release also
                // tracks a crater sized to the unit.
                Hydra.Fling(t, vel);
                if (down)
                    Crater.Track(t, Hydra.SizeOf(t));
            }
        }

        /// <summary>
        /// Releases the held unit with no velocity and clears every grab state: hand, handful,
        /// mouth and wrap.
        /// </summary>
        private void ReleaseAll()
        {
            if (held != null)
                Let(held, Vector3.zero, false);
            held = null;
            handful.Clear();
            mouthful = null;
            wrapOn = false;
        }

        private void Floor(UnitRef t, Vector3 away, float speed)
        {
            if (t == null || t.unit == null || t.Dead)
                return;
            // Knockback direction is flattened to the ground plane. Only beast and the fallback
            // skid use speed.
            away.y = 0f;
            if (t.hydra != null)
                t.hydra.Knock(away);
            else if (t.beast != null)
                t.beast.Knock(away, speed, 3f);
            else if (t.levi != null)
                t.levi.Knock(away);
            else if (t.phoenix != null)
                t.phoenix.Knock(away);
            else if (t.mech != null)
                t.mech.Knock(away);
            else if (t.orga != null)
                t.orga.Knock(away);
            else if (t.gigan != null)
                t.gigan.Knock(away);
            else if (t.mothra != null)
                t.mothra.Knock(away);
            else if (t.sgod != null)
                t.sgod.Knock(away);
            else if (t.bio != null)
                t.bio.Knock(away);
            else
                Skid.Launch(t, away, speed, 1.2f, Hydra.SizeOf(t), Hydra.Weight(t), true);
        }

        /// <summary>
        /// Staggers the target away. Beast, hydra and levi report whether the stagger took; if one
        /// refuses, the unit is nudged 2.5*S instead.
        /// </summary>
        private void Reel(UnitRef t, Vector3 away)
        {
            if (t == null || t.unit == null || t.Dead)
                return;
            away.y = 0f;
            bool hooked = false;
            if (t.beast != null) { hooked = t.beast.StaggerBy(away); }
            else if (t.hydra != null) { hooked = t.hydra.StaggerBy(away); }
            else if (t.levi != null) { hooked = t.levi.StaggerBy(away); }
            else if (t.mech != null) { t.mech.Freeze(1.1f); hooked = true; }
            else if (t.phoenix != null) { t.phoenix.Freeze(1.1f, away); hooked = true; }
            else if (t.orga != null) { t.orga.StaggerSelf(away); hooked = true; }
            else if (t.gigan != null) { t.gigan.StaggerBy(away); hooked = true; }
            else if (t.mothra != null) { t.mothra.StaggerBy(away); hooked = true; }
            else if (t.sgod != null) { t.sgod.StaggerBy(away); hooked = true; }
            else if (t.bio != null) { t.bio.StaggerBy(away); hooked = true; }
            if (!hooked)
                Nudge(t, away.normalized * (2.5f * S));
        }

        private void Nudge(UnitRef t, Vector3 delta)
        {
            if (t == null || t.unit == null || t.Dead)
                return;
            // Non-giants get a single impulse of 10 along delta plus 4 upward. Giants are moved
            // over 0.3 s by a coroutine.
            if (!t.Giant)
            {
                t.Push(delta.normalized * 10f + Vector3.up * 4f);
                return;
            }
            StartCoroutine(NudgeOn(t, delta, 0.3f));
        }
    }
}
