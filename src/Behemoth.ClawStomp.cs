/*
 * Close-range attacks for the Behemoth, each written as a coroutine that advances one frame per
 * yield: a dragging haul that ends in a throw, claw swipes, two kinds of bite, and stomps. Each
 * attack writes shared pose fields such as headAim, armAim/armW, pitchAdd, roll, crouch, twist,
 * footLift and jawWant, and most of them zero those fields when they finish. Commit scores how
 * hard to attack, from 0.5 to 1.6. Claw, Chomp and Snap use that score to scale wind-up time,
 * lunge distance, damage, effects and cooldowns. Nested coroutines such as Swipe, StompMove and
 * Wait are driven by stepping MoveNext by hand and yielding null on each step.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;

namespace FennoVio
{
   internal partial class Behemoth : MonoBehaviour, IKaiju
    {
        /// <summary>
        /// Swings the held target through a 150° turn over 1.1 s, to a side picked at random,
        /// cutting trenches as it goes. It then holds a short upward toss pose, releases the target
        /// and applies damage.
        /// </summary>
        IEnumerator Haul(UnitRef t)
        {
            float sign = UnityEngine.Random.value < 0.5f ? 1f : -1f;
            float y0 = yaw, tt = 0f, cut = 0f;
            while (tt < 1.1f)
            {
                float dt = Time.deltaTime;
                tt += dt;
                float p = Mathf.Clamp01(tt / 1.1f);
                // Yaw is eased by Fx.SS from the starting yaw toward y0 + sign*150, so a sign of
                // -1 turns the other way.
                yaw = y0 + sign * 150f * Fx.SS(0f, 1f, p);
                Vector3 f = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                Vector3 r = Vector3.Cross(Vector3.up, f);
                // Moves forward at 7*S units per second, but only if a point 2*S beyond the new
                // position is standable. That keeps the body back from edges.
                Vector3 np = pos + f * (7f * S * dt);
                if (CanStand(np + f * (2f * S))) pos = new Vector3(np.x, pos.y, np.z);
                stride = f * (0.9f * S);
                headAim = NeckBase + f * (2.2f * S) - Vector3.up * (1.8f * S) - r * (sign * 0.8f * S);
                headLook = headAim + f * 4f;
                pitchAdd = -12f;
                Vector3 m = Mouth();
                // The held target is pinned to the mouth, but never lower than 1.2*S above
                // groundY, so it is not dragged through the floor.
                Keep(new Vector3(m.x, Mathf.Max(m.y, groundY + 1.2f * S), m.z), 80f * sign);
                // cut builds up even on frames where the move was refused. At 7*S per second a
                // trench falls about every 0.21 s (1.5/7).
                cut += 7f * S * dt;
                if (cut > 1.5f * S)
                {
                    cut = 0f;
                    Trench(OnGround(m), f);
                    Fx3D.DustPuff(OnGround(m) + Vector3.up * 0.3f, 2.2f * S);
                    ScreenFx.Shake(0.35f, 0.12f);
                }
                yield return null;
            }
            stride = Vector3.zero;
            // The throw goes forward with a 0.4 bias toward the side the turn went.
            Vector3 dirT = (fwd + right * (sign * 0.4f)).normalized;
            Sfx.Play(Sfx.Whoosh, headPos, 1f, 0.6f);
            tt = 0f;
            while (tt < 0.12f)
            {
                tt += Time.deltaTime;
                headAim = NeckBase + dirT * (2.4f * S) + Vector3.up * (2.2f * S);
                headLook = headAim + dirT * 5f;
                pitchAdd = 8f;
                Keep(Mouth(), 0f);
                yield return null;
            }
            // For a target with MaxHealth 1000 this gives 120 + 350 = 470.
            float dmg = 0.12f * t.MaxHealth + 350f;
            bool big = Titan(t);
            // Titans take the damage directly after release. Other targets carry it through
            // HyFall.Throw instead.
            Loose(t, dirT * 24f + Vector3.up * 11f, true);
            if (big) Hurt(t, dmg, Vector3.zero);
            else HyFall.Throw(this, t, dmg, null, 2.2f);
            jawWant = 1f;
            headBusy = false;
            pitchAdd = 0f;
            IEnumerator e = Wait(0.5f);
            while (e.MoveNext()) yield return null;
        }

        /// <summary>
        /// Starts at 1, adds for a big healthy target or for low own health, and subtracts when
        /// crowded, when the target is nearly dead or when struck within the last 1.5 s. It then
        /// adds ±0.2 jitter and clamps. Example: a big target at 80% health while own hp is below
        /// 40% gives 1 + 0.35 + 0.25 = 1.6 before jitter, and the result is clamped to at most 1.6.
        /// </summary>
        float Commit(UnitRef t)
        {
            float c = 1f;
            bool big = Big(t);
            // With no live target the health fraction defaults to 0.5, which counts as neither
            // healthy nor nearly dead.
            float hpF = t != null && t.unit != null ? t.Health / Mathf.Max(1f, t.MaxHealth) : 0.5f;
            if (big && hpF > 0.5f) c += 0.35f;
            if (hp < 0.4f * maxHp) c += 0.25f;
            // Three or more foes within 7*S of the Behemoth make it hold back against small
            // targets.
            if (!big && CountIn(pos, 7f * S) >= 3) c -= 0.4f;
            if (hpF < 0.2f) c -= 0.25f;
            if (Time.time - lastStruckAt < 1.5f) c -= 0.2f;
            return Mathf.Clamp(c + UnityEngine.Random.Range(-0.2f, 0.2f), 0.5f, 1.6f);
        }
        /// <summary>
        /// Runs one claw swing with one arm: wind-up, a fast arc that hits once at its midpoint,
        /// and recovery. At c = 1 the wind-up is 0.48 s and the swing 0.14 s. For side 1 the twist
        /// goes from back = 42° to through = -52°.
        /// </summary>
        IEnumerator Swipe(int side, UnitRef t, float dmg, float c)
        {
            bool heavy = c >= 1.25f;
            float sg = side == 0 ? -1f : 1f;
            // If the target is gone, the swing aims at a point 4*S in front of the chest.
            Vector3 at = t != null && t.unit != null ? Aim(t) : chest + fwd * (4f * S);
            float tt = 0f, wind = 0.2f + 0.28f * c;
            float back = sg * (16f + 26f * c), through = -sg * (22f + 30f * c);
            if (heavy)
            {
                eyeNarrow = 1f;
                Fx.Star(handPos[side], 1.8f * S, BePal.RayCore, 0.14f);
            }
            while (tt < wind)
            {
                float dt = Time.deltaTime;
                tt += dt;
                float p = Fx.SS(0f, 1f, tt / wind);
                Face(at, 240f, dt);
                twist = back * p;
                // The swinging arm is raised out to the side and pulled back, more so as c grows.
                // The other arm guards forward at 60% weight.
                armAim[side] = Shoulder(side) + right * (sg * (1.8f + 0.9f * c) * S) + Vector3.up * ((0.8f + 0.9f * c) * S) - fwd * ((0.4f + 0.8f * c) * S);
                armW[side] = p;
                armAim[1 - side] = Shoulder(1 - side) + fwd * (1.6f * S) - Vector3.up * (0.6f * S);
                armW[1 - side] = 0.6f * p;
                pitchAdd = (2f + 5f * c) * p;
                roll = sg * (3f + 5f * c) * p;
                crouch = 0.25f * c * p;
                tailLift = 0.25f * c * p;
                yield return null;
            }
            Vector3 start = pos, hand = handPos[side], prev = hand, d = at;
            Vector3 dd = at - pos;
            dd.y = 0f;
            // Lunge is the horizontal gap minus a standoff (8*S for titans, 4.2*S otherwise) plus
            // 0.2*S, capped at (0.3+1.5c)*S. Example with S = 1, c = 1 and a non-titan 10 away: 10
            // - 4.2 + 0.2 = 6, capped to 1.8.
            float lunge = Mathf.Min(Mathf.Max(0f, dd.magnitude - (Titan(t) ? 8f : 4.2f) * S) + 0.2f * S, (0.3f + 1.5f * c) * S);
            float sw = 0.09f + 0.05f * c;
            // Falls back to fwd when the target stands almost directly on the body's position.
            Vector3 dirL = dd.sqrMagnitude > 0.0001f ? dd.normalized : fwd;
            // The claw sound plays only when that clip exists and the swing is committed (c ≥
            // 0.8). Otherwise a whoosh plays, louder and lower as c rises.
            if (Sfx.BeClaw != null && c >= 0.8f) Sfx.HydraSound(Sfx.BeClaw, hand, root, 1f);
            else Sfx.Play(Sfx.Whoosh, hand, 0.5f + 0.35f * c, 1.1f - 0.35f * c);
            bool struck = false;
            tt = 0f;
            while (tt < sw)
            {
                tt += Time.deltaTime;
                float p = Mathf.Clamp01(tt / sw);
                Vector3 lp = start + dirL * (lunge * Fx.Out(p));
                if (CanStand(lp)) pos = new Vector3(lp.x, pos.y, lp.z);
                twist = Mathf.Lerp(back, through, p);
                Vector3 sh = Shoulder(side), toT = at - sh;
                // Reach is limited: the strike point is clamped to 3.8*S from the shoulder.
                d = toT.magnitude > 3.8f * S ? sh + toT.normalized * (3.8f * S) : at;
                Vector3 tip = d - right * (sg * (1.2f + 1f * c) * S) - Vector3.up * ((0.5f + 0.6f * c) * S);
                // Nested lerps trace a quadratic Bézier from the hand through d toward a tip below
                // and across it, so the claw curves through the target.
                Vector3 cur = Vector3.Lerp(Vector3.Lerp(hand, d, p), Vector3.Lerp(d, tip, p), p);
                armAim[side] = cur;
                armW[side] = 1f;
                pitchAdd = Mathf.Lerp(2f + 5f * c, -(4f + 8f * c), p);
                roll = sg * Mathf.Lerp(3f + 5f * c, -(5f + 8f * c), p);
                crouch = (0.2f + 0.4f * c) * p;
                tailLift = 0f;
                // Three parallel trail segments spaced 0.35*S apart vertically draw the slash from
                // last frame's hand point to this one.
                for (int j = -1; j <= 1; j++)
                    Fx.Line(prev + Vector3.up * (j * 0.35f * S), cur + Vector3.up * (j * 0.35f * S),
                        (0.08f + 0.12f * c) * S, heavy ? Pal.A(BePal.RayCore, 0.9f) : Pal.A(Color.white, 0.45f + 0.3f * c), 0.1f + 0.06f * c, true);
                prev = cur;
                // The hit lands once, at half the swing. Damage scales by c^1.3, so c = 1.6 gives
                // about 1.84×, or about 331 from Claw's base of 180.
                if (!struck && p >= 0.5f)
                {
                    struck = true;
                    ClawHit(d, t, dmg * Mathf.Pow(c, 1.3f), sg, c);
                }
                yield return null;
            }
            // Only swings with c ≥ 1 throw dust beside the body. Heavy swings also crack the
            // ground and blast. sagVel gets a downward kick.
            if (c >= 1f)
            {
                Vector3 g = OnGround(pos + right * (sg * 1.3f * S));
                Fx3D.DustPuff(g + Vector3.up * 0.3f, (1f + c) * S);
                if (heavy)
                {
                    Fx.GroundCrack(g, Vector3.up, 2.2f * S, false, false, false);
                    Fx.Blast(g, 4f * S, 6f);
                    ScreenFx.Shake(0.6f, 0.2f);
                }
                sagVel -= 0.6f * c * S;
            }
            float rec = 0.2f + 0.42f * c;
            tt = 0f;
            while (tt < rec)
            {
                tt += Time.deltaTime;
                // p runs from 1 to 0 so every pose term blends back out.
                float p = 1f - Fx.SS(0f, 1f, tt / rec);
                twist = through * p;
                armW[side] = p;
                armW[1 - side] = 0.6f * p;
                pitchAdd = -(4f + 8f * c) * p;
                roll = -sg * (5f + 8f * c) * p;
                crouch = (0.2f + 0.4f * c) * p;
                yield return null;
            }
            armW[side] = 0f;
            armW[1 - side] = 0f;
            twist = 0f;
            roll = 0f;
            pitchAdd = 0f;
            crouch = 0f;
            eyeNarrow = 0f;
        }
        /// <summary>
        /// Applies the swing's damage to foes around the strike point. Big foes count only if they
        /// are the intended target, in reach and within 13*S (titans) or 9.5*S horizontally. They
        /// also take an extra 2.5%×c of their max health. Small foes are hit by anyone within
        /// (2.6+c)*S of the claw, for example 3.6*S at c = 1.
        /// </summary>
        void ClawHit(Vector3 at, UnitRef t, float dmg, float sg, float c)
        {
            bool heavy = c >= 1.25f;
            // outward points away from the swinging side, so knockback carries the foe along the
            // direction of the slash.
            Vector3 outward = -right * sg;
            bool any = false;
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef u = foes[i];
                if (u.unit == null || u.Dead) continue;
                if (Big(u))
                {
                    if (u != t || !InReach(u) || Flat(Foot(u), pos) > (Titan(u) ? 13f : 9.5f) * S) continue;
                    Hurt(u, dmg + 0.025f * c * u.MaxHealth, (outward * 14f + Vector3.up * 8f) * c);
                    if (!Titan(u)) Crater.Track(u, FoeSize(u));
                    any = true;
                }
                else if ((u.Center - at).magnitude < (2.6f + 1f * c) * S)
                {
                    // Knockback scales from 0.7 at c = 0.5 to 1.2 at c = 1.6. At c = 1: 0.7 +
                    // 0.5×(0.5/1.1) ≈ 0.93.
                    Hurt(u, dmg, (outward * 15f + fwd * 8f + Vector3.up * 9f) * Mathf.Lerp(0.7f, 1.2f, (c - 0.5f) / 1.1f));
                    Crater.Track(u, FoeSize(u));
                    any = true;
                }
            }
            // Impact effects, hitstop and body sag fire once per swing, however many foes were
            // hit.
            if (any)
            {
                Fx.Clash(at, outward, heavy);
                if (c >= 0.8f) BeImpact(at, Element.Steel, heavy ? 1.5f : 1f, heavy);
                ScreenFx.Shake(0.5f + 0.7f * c, 0.25f);
                ScreenFx.Hitstop(0.03f + 0.04f * c, 0.05f);
                sagVel -= 0.6f * c * S;
                Sfx.Play(Sfx.Thump, at, 0.6f + 0.25f * c, 1f - 0.33f * c);
            }
            // Heavy swings show ring and sparks even on a miss. The extra hitstop is added only
            // when something was hit.
            if (!heavy) return;
            Fx.Ring(at, Fx.Rot(outward, Vector3.up), 0.5f * S, 6f * S, 0.25f, Pal.A(Color.white, 0.7f), true, true);
            Fx3D.Sparks(at, outward, 14, 12f, BePal.RayCore, BePal.Ray, 0.06f);
            if (any) ScreenFx.Hitstop(0.06f, 0.05f);
        }
        /// <summary>
        /// Cooldown is 0.9 + 2.2c seconds, for example 3.1 s at c = 1. The swinging arm is chosen
        /// at random.
        /// </summary>
        IEnumerator Claw(UnitRef t)
        {
            float c = Commit(t);
            lastClaw = Time.time;
            nextClawAt = Time.time + 0.9f + 2.2f * c;
            IEnumerator e = Swipe(UnityEngine.Random.value < 0.5f ? 0 : 1, t, 180f, c);
            while (e.MoveNext()) yield return null;
        }
        /// <summary>
        /// Rears back with the jaw opening, lunges at a point fixed at launch, and bites if the
        /// target is still close. It then recovers, shaking the head on heavy bites.
        /// </summary>
        IEnumerator Chomp(UnitRef t)
        {
            float c = Commit(t);
            bool heavy = c >= 1.25f;
            nextBiteAt = Time.time + 1.2f + 2.6f * c;
            headBusy = true;
            float tt = 0f, wind = 0.22f + 0.26f * c;
            if (heavy) eyeNarrow = 1f;
            while (tt < wind)
            {
                float dt = Time.deltaTime;
                tt += dt;
                float p = Fx.SS(0f, 1f, tt / wind);
                Face(Foot(t), 220f, dt);
                headAim = NeckBase + Vector3.up * ((1.6f + 0.6f * c) * S) - fwd * ((0.2f + 0.6f * c) * S);
                headLook = Aim(t);
                jawWant = p;
                pitchAdd = (3f + 6f * c) * p;
                crouch = 0.2f * c * p;
                armAim[0] = Shoulder(0) - right * (1.8f * S) - Vector3.up * (0.8f * S) - fwd * (0.6f * S);
                armAim[1] = Shoulder(1) + right * (1.8f * S) - Vector3.up * (0.8f * S) - fwd * (0.6f * S);
                armW[0] = 0.7f * p;
                armW[1] = 0.7f * p;
                yield return null;
            }
            // A target that left reach during the wind-up ends the bite here, with no lunge.
            if (!InReach(t)) yield break;
            Vector3 start = pos;
            Vector3 dd = Foot(t) - pos;
            dd.y = 0f;
            // Same lunge rule as Swipe, but with a 4.5*S standoff and a larger cap of
            // (0.5+1.8c)*S.
            float lunge = Mathf.Min(Mathf.Max(0f, dd.magnitude - (Titan(t) ? 8f : 4.5f) * S) + 0.3f * S, (0.5f + 1.8f * c) * S);
            float go = 0.1f + 0.04f * c;
            Vector3 dirL = dd.sqrMagnitude > 0.0001f ? dd.normalized : fwd;
            // The aim point is captured once. A target that moves during the lunge is bitten at
            // its old spot, and the distance check below decides the hit.
            Vector3 at = Aim(t);
            Sfx.Play(Sfx.Whoosh, headPos, 0.5f + 0.3f * c, 1f - 0.3f * c);
            tt = 0f;
            while (tt < go)
            {
                tt += Time.deltaTime;
                float p = Mathf.Clamp01(tt / go);
                Vector3 lp = start + dirL * (lunge * Fx.Out(p));
                if (CanStand(lp)) pos = new Vector3(lp.x, pos.y, lp.z);
                headAim = BiteReach(at);
                // Looks past the aim point along the neck-to-target line, so the head drives
                // through.
                headLook = at + (at - NeckBase);
                pitchAdd = Mathf.Lerp(3f + 6f * c, -(8f + 10f * c), p);
                crouch = (0.3f + 0.3f * c) * p;
                if (heavy)
                    Fx.Line(headPos, headPos - headDir * (3f * S), 0.5f * S, Pal.A(Color.white, 0.4f), 0.1f, true);
                yield return null;
            }
            jawWant = 0f;
            // The jaw is set straight to 0.15 so it closes at once, rather than easing toward
            // jawWant.
            jaw = 0.15f;
            Vector3 mo = Mouth();
            if (InReach(t) && Flat(Foot(t), pos) < (Titan(t) ? 13f : 9.5f) * S)
            {
                BiteAudio(mo);
                // For c = 1 and MaxHealth 2000: 200 + 60 = 260 damage, with knockback along the
                // lunge direction.
                Hurt(t, 200f * Mathf.Pow(c, 1.3f) + 0.03f * c * t.MaxHealth, dirL * (8f * c) + Vector3.up * (4f * c));
                Fx.Star(mo, (1.4f + 1.2f * c) * S, Color.white, 0.1f);
                Fx3D.Sparks(mo, Vector3.up, (int)(6 + 8f * c), 9f, BePal.Horn, BePal.Mouth, 0.06f);
                ScreenFx.Shake(0.3f + 0.5f * c, 0.2f);
                if (heavy)
                {
                    ScreenFx.Hitstop(0.07f, 0.05f);
                    Fx.Ring(mo, Fx.Rot(dirL, Vector3.up), 0.5f * S, 5f * S, 0.25f, Pal.A(Color.white, 0.7f), true, true);
                }
                if (!Titan(t) && t.unit != null && !t.Dead) Crater.Track(t, FoeSize(t));
            }
            sagVel -= 0.5f * c * S;
            float rec = 0.15f + 0.35f * c;
            tt = 0f;
            while (tt < rec)
            {
                tt += Time.deltaTime;
                float p = 1f - Fx.SS(0f, 1f, tt / rec);
                // Heavy bites shake the head sideways at sin(40t) during the first half of
                // recovery. After that the head eases back to rest.
                if (heavy && tt < rec * 0.5f) headAim = BiteReach(at) + right * (Mathf.Sin(tt * 40f) * 0.5f * S);
                else headAim = Vector3.Lerp(NeckBase + Vector3.up * (1.45f * S) + fwd * (1.2f * S), BiteReach(at), p);
                headLook = at;
                pitchAdd = -(8f + 10f * c) * p;
                crouch = (0.3f + 0.3f * c) * p;
                armW[0] = 0.7f * p;
                armW[1] = 0.7f * p;
                yield return null;
            }
            headBusy = false;
            eyeNarrow = 0f;
            armW[0] = 0f;
            armW[1] = 0f;
        }
        /// <summary>
        /// Shared stomp: lift a foot, optionally hop toward at, slam down, then deal area damage
        /// around the foot. Wind and k are scaled up inside, so SmallStomp's 0.26 s and 0.7 become
        /// 0.364 s and 0.805, giving a radius of 7.5×0.805 ≈ 6.04*S.
        /// </summary>
        IEnumerator StompMove(Vector3 at, int side, float wind, float k, float direct, float wave, bool lunge, UnitRef under, float underDmg)
        {
            float sg = side == 0 ? -1f : 1f;
            float tt = 0f;
            wind *= 1.4f;
            k *= 1.15f;
            while (tt < wind)
            {
                float dt = Time.deltaTime;
                tt += dt;
                float p = Fx.Out(tt / wind);
                Face(at, 200f, dt);
                footLift[side] = p;
                pitchAdd = 7f * p;
                armAim[0] = Shoulder(0) - right * (2.2f * S) - Vector3.up * (0.6f * S);
                armAim[1] = Shoulder(1) + right * (2.2f * S) - Vector3.up * (0.6f * S);
                armW[0] = 0.7f * p;
                armW[1] = 0.7f * p;
                yield return null;
            }
            Vector3 start = pos, goal = pos;
            if (lunge)
            {
                // Offsets the goal so the stomping foot, which sits 1.3*S to the side and 1.2*S
                // forward, lands on the target. The hop is capped at 5*S and cancelled if the goal
                // is not standable.
                goal = OnGround(at) - fwd * (1.2f * S) - right * (sg * 1.3f * S);
                Vector3 d = goal - pos;
                d.y = 0f;
                if (d.magnitude > 5f * S) goal = pos + d.normalized * (5f * S);
                if (!CanStand(goal)) goal = pos;
            }
            tt = 0f;
            // The slam itself lasts 0.09 s. The foot drops as the body slides to the goal.
            while (tt < 0.09f)
            {
                tt += Time.deltaTime;
                float p = Mathf.Clamp01(tt / 0.09f);
                Vector3 cur = Vector3.Lerp(start, goal, p);
                pos = new Vector3(cur.x, pos.y, cur.z);
                footLift[side] = 1f - p;
                pitchAdd = Mathf.Lerp(7f, -6f, p);
                yield return null;
            }
            footLift[side] = 0f;
            armW[0] = 0f;
            armW[1] = 0f;
            Vector3 f = OnGround(pos + right * (sg * 1.3f * S) + fwd * (1.2f * S));
            StompFx(f, k);
            List<UnitRef> got = Gather(f, 7.5f * S * k);
            for (int i = 0; i < got.Count; i++)
            {
                UnitRef u = got[i];
                // The unit passed as under is skipped here and takes its own damage after the
                // loop.
                if (u == under) continue;
                Vector3 dd = Foot(u) - f;
                dd.y = 0f;
                float d = dd.magnitude;
                // Falloff goes from 1 at the foot to 0.5 at the edge. At 3*S in a 6*S radius, fall
                // is 0.75, so a wave of 160 deals 120.
                float fall = 1f - 0.5f * Mathf.Clamp01(d / (7.5f * S * k));
                // Non-titans within 2.4*S take the direct crush, driven downward, instead of the
                // wave. This only applies when direct is positive.
                if (!Titan(u) && d < 2.4f * S && direct > 0f)
                    Hurt(u, direct, Vector3.down * 18f);
                else
                    Hurt(u, wave * fall, ((d > 0.01f ? dd / d : fwd) * 16f + Vector3.up * 14f) * fall);
                if (!Titan(u)) Crater.Track(u, FoeSize(u));
            }
            if (under != null && under.unit != null && !under.Dead) Hurt(under, underDmg, Vector3.down * 10f);
            // Crouch is left at 0.7 after impact and is not reset here.
            crouch = 0.7f;
            pitchAdd = 0f;
            IEnumerator e = Wait(0.35f);
            while (e.MoveNext()) yield return null;
        }
        /// <summary>
        /// Stomps at the nearest foe within 8*S, hopping only toward non-titans. With no foe it
        /// stomps in place 2*S ahead.
        /// </summary>
        IEnumerator SmallStomp()
        {
            lastStomp = Time.time;
            UnitRef t = Nearest(pos, 8f * S);
            Vector3 at = t != null ? Foot(t) : pos + fwd * (2f * S);
            IEnumerator e = StompMove(at, UnityEngine.Random.value < 0.5f ? 0 : 1, 0.26f, 0.7f, 260f, 160f, t != null && !Titan(t), null, 0f);
            while (e.MoveNext()) yield return null;
        }

        /// <summary>
        /// A quick bite that chases the target, clamps it in the jaw, shakes it, then flings and
        /// throws it. It ends early if the target dies or disappears.
        /// </summary>
        IEnumerator Snap(UnitRef t)
        {
            float c = Commit(t);
            nextBiteAt = Time.time + 1.2f + 2.6f * c;
            headBusy = true;
            float tt = 0f, wind = 0.1f + 0.14f * c;
            while (tt < wind)
            {
                float dt = Time.deltaTime;
                tt += dt;
                if (t.unit == null || t.Dead) yield break;
                float p = Fx.SS(0f, 1f, tt / wind);
                Face(t.Center, 240f, dt);
                headAim = NeckBase + Vector3.up * ((1.4f + 0.5f * c) * S) - fwd * (0.4f * c * S);
                headLook = t.Center;
                jawWant = p;
                pitchAdd = 4f * c * p;
                yield return null;
            }
            bool got = false;
            Vector3 start = pos;
            tt = 0f;
            while (tt < 0.32f)
            {
                float dt = Time.deltaTime;
                tt += dt;
                if (t.unit == null || t.Dead) yield break;
                Vector3 dd = t.Center - pos;
                dd.y = 0f;
                // Each frame it steps toward the target by up to (4+6c)*S*dt, but never closer
                // than 3.2*S.
                Vector3 np = pos + (dd.sqrMagnitude > 0.0001f ? dd.normalized : fwd) * Mathf.Min((4f + 6f * c) * S * dt, Mathf.Max(0f, dd.magnitude - 3.2f * S));
                // Total movement is capped at (0.6+1.6c)*S from where the chase began.
                if ((np - start).magnitude < (0.6f + 1.6f * c) * S && CanStand(np)) pos = new Vector3(np.x, pos.y, np.z);
                Face(t.Center, 240f, dt);
                headAim = BiteReach(t.Center);
                headLook = t.Center + fwd;
                jawWant = 1f;
                pitchAdd = -(12f + 6f * c);
                crouch = 0.5f + 0.4f * c;
                // The catch succeeds once the mouth is within 1.3*S of the target's center. That
                // ends the chase early.
                if ((Mouth() - t.Center).magnitude < 1.3f * S) { got = true; break; }
                yield return null;
            }
            jawWant = got ? 0.3f : 0f;
            if (got)
            {
                // The target stays in mouthful during the shake and is removed before the fling.
                mouthful.Add(t);
                BiteAudio(Mouth());
                Hurt(t, 200f * Mathf.Pow(c, 1.3f), Vector3.zero);
                Fx.Star(Mouth(), (1f + c) * S, Color.white, 0.08f);
                tt = 0f;
                while (tt < 0.25f + 0.2f * c)
                {
                    tt += Time.deltaTime;
                    headAim = NeckBase + Vector3.up * (1.6f * S) + fwd * (1.4f * S) + right * (Mathf.Sin(tt * 30f) * (0.5f + 0.5f * c) * S);
                    headLook = headAim + fwd * 4f;
                    pitchAdd = 0f;
                    crouch = 0f;
                    yield return null;
                }
                mouthful.Clear();
                jawWant = 1f;
                if (t.unit != null && !t.Dead)
                {
                    // The fling goes forward with a random sideways spread of up to ±0.5, stronger
                    // with c. Throw damage is 80 + 0.1×MaxHealth×c.
                    Hydra.Fling(t, (fwd + right * UnityEngine.Random.Range(-0.5f, 0.5f)).normalized * (10f + 8f * c) + Vector3.up * (7f + 4f * c));
                    HyFall.Throw(this, t, 80f + 0.1f * t.MaxHealth * c, null, 0.9f + 0.5f * c);
                }
            }
            headBusy = false;
            IEnumerator e = Wait(0.15f + 0.3f * c);
            while (e.MoveNext()) yield return null;
        }

        /// <summary>
        /// Hops 3*S away from the attacker over 0.22 s, then answers with a heavy lunging stomp. It
        /// uses k 1.2, direct 450 and wave 220.
        /// </summary>
        IEnumerator CounterStomp(UnitRef attacker)
        {
            lastStomp = Time.time;
            Vector3 dd = Foot(attacker) - pos;
            dd.y = 0f;
            // dd points toward the attacker, so back below lands on the opposite side.
            Vector3 away = dd.sqrMagnitude > 0.0001f ? dd.normalized : fwd;
            Vector3 start = pos, back = pos - away * (3f * S);
            if (!CanStand(back)) back = pos;
            float tt = 0f;
            // A high altRate lets the altitude follow the hop arc, which peaks at 0.6*S mid-hop.
            // The rate drops back to 2 afterward.
            altRate = 40f;
            while (tt < 0.22f)
            {
                float dt = Time.deltaTime;
                tt += dt;
                float p = Mathf.Clamp01(tt / 0.22f);
                Vector3 cur = Vector3.Lerp(start, back, Fx.Out(p));
                pos = new Vector3(cur.x, pos.y, cur.z);
                alt = Mathf.Sin(p * Mathf.PI) * 0.6f * S;
                altWant = alt;
                Face(Foot(attacker), 300f, dt);
                yield return null;
            }
            alt = 0f;
            altWant = 0f;
            altRate = 2f;
            Fx3D.DustPuff(OnGround(pos) + Vector3.up * 0.3f, 2f * S);
            Vector3 at = attacker.unit != null ? Foot(attacker) : pos + fwd * (3f * S);
            // The stomping foot is picked by which side of the body the attacker is on, using the
            // sign of its dot product with right.
            IEnumerator e = StompMove(at, Vector3.Dot(at - pos, right) >= 0f ? 1 : 0, 0.32f, 1.2f, 450f, 220f, true, null, 0f);
            while (e.MoveNext()) yield return null;
        }
    }
}
