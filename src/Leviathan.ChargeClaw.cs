/*
 * Combat moves for the Leviathan, written as coroutines that run once per frame and nest timed
 * phases through Over and Wait. Each move poses the body by writing shared fields such as armAim,
 * armW, twist, crouch and rear, and some of them reset these fields on the way out. ChargeClash
 * closes in on a target it can direct, stages a grapple whose result comes from Wins, and
 * otherwise falls back to RampantCharge. Claw winds up, sweeps and recovers, landing one hit
 * partway through. Deflect holds a side-on guard while the armed and turn timers allow, then
 * clears the guard flags and plays a rise.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Leviathan : MonoBehaviour, IKaiju, IBeamEvader
    {
        private IEnumerator ChargeClash(UnitRef t)
        {
            var follower = t.beast;
            // The charge time is stamped before the branch, so the grapple and the RampantCharge
            // fallback both count as a charge.
            lastCharge = Time.time;
            // Only a non-null beast that accepts Direct() is grappled; anything else drops to
            // RampantCharge at the end.
            if (follower != null && follower.Direct())
            {
                headBusy = true;
                float gun = 0f;
                Vector3 gunLine = fwd;
                // The approach lasts at most 2.4 s and stops early once the flat distance falls to
                // 9.5*S.
                while (gun < 2.4f && Hydra.Flat(follower.GroundPos, pos) > 9.5f * S)
                {
                    float dt = Time.deltaTime;
                    gun += dt;
                    TurnTo(follower.GroundPos, 200f, dt);
                    gunLine = follower.GroundPos - pos;
                    gunLine.y = 0f;
                    // When the target sits on pos, fwd is used so a zero vector is never
                    // normalized.
                    gunLine = gunLine.sqrMagnitude > 0.0001f ? gunLine.normalized : fwd;
                    MoveBy(gunLine * (14f * S * dt), false);
                    float gd = Hydra.Flat(follower.GroundPos, pos);
                    // Run speed is 5 + 9*gun, capped at 13, which it reaches near gun = 0.89 s.
                    // The last argument grows from 0 at a gap of 23.5*S to 1 at 9.5*S; for
                    // example, gd = 16.5*S gives 1 - 7/14 = 0.5.
                    follower.DirectRun(pos,
                        Mathf.Min(13f, 5f + 9f * gun) * follower.Scale,
                        Mathf.Clamp01(1f - (gd - 9.5f * S) / (14f * S)));
                    crouch = 0.4f;
                    headAim = NeckBase + fwd * (2.2f * S) - Vector3.up * (0.6f * S);
                    headLook = follower.BodyCenter;
                    if (Random.value < 0.4f) Wake(14f * S);
                    yield return null;
                }
                // gunLine keeps the last approach direction, and it serves as the clash axis for
                // the effects, the knockback and the hit that follow.
                var wrestle = new BehemothWrestle { owner = this, b = follower, line = gunLine };
                yield return Over(0.3f, wrestle.Close);
                Vector3 where = (chestP + follower.BodyCenter) * 0.5f;
                Fx.Clash(where, gunLine, true);
                Sfx.GrappleMeet(where, u, t);
                Fx.Ring(where, Fx.Rot(gunLine, Vector3.up), 1f * S, 16f * S, 0.35f, Pal.A(Color.white, 0.7f), true, true);
                Thud(where, 2.5f);
                ScreenFx.Hitstop(0.14f, 0.05f);
                // The outcome is decided once, here; way then sets the shove direction to +1 for a
                // win and -1 for a loss.
                bool win = Wins(t);
                wrestle.win = win;
                wrestle.push = 0f;
                wrestle.stompT = 0.4f;
                yield return Over(2.6f, wrestle.Struggle);
                wrestle.way = win ? 1f : -1f;
                yield return Over(0.4f, wrestle.Shove);
                // The follower is released and the arms and twist are zeroed before the branch, so
                // both outcomes start from a neutral pose.
                follower.Undirect();
                armW[0] = 0f; armW[1] = 0f; twist = 0f; headBusy = false;
                ScreenFx.Hitstop(0.1f, 0.05f);
                if (win)
                {
                    Share(t, 0.12f);
                    follower.Knock(gunLine, 5f, 3.2f);
                    Thud(follower.GroundPos, 3f);
                    yield return Over(0.4f, wrestle.Rear);
                    Bellow(1f);
                    yield return Over(1f, wrestle.Roar);
                    yield break;
                }
                // On a loss the Leviathan gives up share, takes a hit from the reverse direction
                // and goes down to a random side.
                LoseShare(0.12f);
                Struck(chestP, -gunLine, 2f);
                yield return Down(Random.value < 0.5f ? -1f : 1f);
                yield break;
            }
            yield return RampantCharge(t);
        }

        // A raking claw sweep: wind up high and back, then drag a low slash across toward the target.
        // `c` scales the size, reach and recovery of the swipe.
        private IEnumerator Claw(UnitRef t, float c)
        {
            // side is the swiping paw; off is the other paw, held in guard.
            int side = Random.value < 0.5f ? 0 : 1;
            int off = 1 - side;
            float sg = side == 0 ? -1f : 1f;
            // A swipe with c of 1.25 or more shows a tell, and a target that is not a titan gets a
            // lower and deeper slash.
            bool flinches = c >= 1.25f;
            bool fightsBack = !IsTitan(t);
            // The cooldown grows with c; for example, c = 1 gives 3.2 s.
            nextClawAt = Time.time + 1f + 2.2f * c;
            Vector3 wind = new Vector3(sg * 3f, 2.4f + 0.7f * c, -0.7f * c);
            Vector3 guard = new Vector3(-sg * 0.9f, 0.5f, 2f);
            yield return Over(0.26f + 0.22f * c, (z, _) =>
            {
                armAim[off] = Rel(guard);
                armW[off] = 0.8f * z;
            });
            // A heavier swipe flashes a tell before it strikes.
            if (flinches) { Fx.Star(handPos[side], 1.8f * S, Color.white, 0.16f); yield return Wait(0.14f); }
            // The strike phase is short; with c = 1 it lasts 0.22 s.
            float t0 = 0.19f + 0.03f * c;
            float drag = (0.9f + 1.5f * c) * S;
            float low = fightsBack ? 0.56f : 0.66f;
            float dip = fightsBack ? 32f : 15f + 7f * c;
            Vector3 finish = new Vector3(-sg * 1.9f, fightsBack ? -2.6f : -1.5f, 2.3f);
            Vector3 prevHand = handPos[side];
            bool hurt = false;
            float elapsed = 0f;
            while (elapsed < t0)
            {
                float dt = Time.deltaTime;
                elapsed += dt;
                float p = Mathf.Clamp01(elapsed / t0);
                // Smoothstep of p eases the body blend in and out, while the arm path uses its own
                // curves below.
                float e = p * p * (3f - 2f * p);
                // If the target unit is gone, the aim point falls back to a spot 3*S ahead of the
                // chest.
                Vector3 grip = t.unit != null ? Aim(t) : chestP + fwd * (3f * S);
                Vector3 reach = ToRel(Reach(side, grip));
                // For the first 55% of the strike the paw moves from the wind-up to the reach
                // point, and for the rest it drags from the reach point to the low finish.
                armAim[side] = p < 0.55f
                    ? Vector3.Lerp(Rel(wind), Rel(reach), Fx.SS(0f, 1f, p / 0.55f))
                    : Vector3.Lerp(Rel(reach), Rel(finish), Fx.Out((p - 0.55f) / 0.45f));
                armW[side] = 1f;
                armAim[off] = Rel(new Vector3(-sg * 2.2f, 0.2f, -0.4f));
                armW[off] = 0.8f;
                twist = Mathf.Lerp((20f + 20f * c) * sg, (-30f - 22f * c) * sg, e);
                pitchAdd = Mathf.Lerp(7f + 6f * c, -dip, e);
                rear = Mathf.Lerp(1f, low, e);
                crouch = Mathf.Lerp(-0.3f * c, 0.35f * c, e);
                weave = Mathf.Lerp(sg * 0.7f, -sg * 1f, e) * S;
                jawWant = 0.6f;
                // The forward step per frame is scaled by dt/t0, so the body travels about drag
                // over the whole strike.
                MoveBy(fwd * (drag * dt / t0), false);
                // The claw trail runs between last frame's hand and this frame's hand, so prevHand
                // has to be updated after it.
                Claws(prevHand, handPos[side], (0.28f + 0.2f * c) * S);
                prevHand = handPos[side];
                // hurt makes sure the hit lands only once, on the first frame at or past the reach
                // point.
                if (!hurt && p >= 0.55f) { hurt = true; ClawHit(side, t, 190f, c); }
                yield return null;
            }
            sagFv -= (1.2f + 1.6f * c) * S;
            // The ground thud plays only for heavy or low swipes whose paw ends within 1.8*S of
            // the ground.
            if ((flinches | fightsBack) && handPos[side].y < groundY + 1.8f * S) Thud(handPos[side], 0.4f + 0.5f * c);
            yield return Wait(0.1f + 0.1f * c);
            yield return Over(0.32f + 0.45f * c, (z, _) =>
            {
                rear = Mathf.Lerp(low, 1f, 1f - Fx.Out(1f - (z - 0.6f) / 0.4f));
                pitchAdd = Mathf.Lerp(-dip, 2f, z);
                crouch = Mathf.Lerp(0.35f * c, 0f, z);
                weave = Mathf.Lerp(-sg * 1f, sg * 0.2f, z) * S;
                twist = Mathf.Lerp((-30f - 22f * c) * sg, 10f * sg, z);
                armW[side] = 1f - z;
                armAim[off] = Rel(new Vector3(-sg * 2.2f, 0.2f, -0.4f));
                armW[off] = 0.8f * (1f - z);
            });
        }

        // Turns side-on behind the shell until the guard window ends, then unwinds.
        private IEnumerator Deflect()
        {
            armed = true;
            // Leaving predator mode sets a cooldown before standing upright again, never shorter
            // than 5 s whatever the config holds.
            if (predator) { predator = false; nextUpright = Time.time + Mathf.Max(5f, Plugin.LeUprightCooldown.Value); }
            rear = 0f;
            shielded = true;
            // The turning side comes from which side of the right axis turnFrom lies on, and it
            // stays fixed for the whole guard and the rise.
            float side = Vector3.Dot(turnFrom - pos, right) >= 0f ? 1f : -1f;
            rollRate = 10f;
            // The guard lasts until armedUntil and, when turnUntil is set above zero, also ends at
            // turnUntil.
            while (Time.time < armedUntil && (turnUntil <= 0f || Time.time < turnUntil))
            {
                // With no turn timer, the guard drops early once the tracked unit is missing or
                // dead.
                if (turnUntil <= 0f && (turnWho == null || turnWho.unit == null || turnWho.Dead)) break;
                float dt = Time.deltaTime;
                Vector3 fl = pos - turnFrom; fl.y = 0f;
                fl = fl.sqrMagnitude > 0.0001f ? fl.normalized : -fwd;
                // The heading points away from turnFrom and is turned 90° toward side, so the
                // flank faces the threat; it turns at most 260° per second.
                yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(fl.x, fl.z) * Mathf.Rad2Deg + side * 90f, 260f * dt);
                tuck = 1f;
                crouch = 2.1f;
                roll = -side * 30f;
                tailCurl = side * 0.9f;
                if (turnUntil > 0f)
                {
                    // With turnBack set, turnTo follows the living turnWho; otherwise it drifts by
                    // turnDrift along the ground.
                    if (turnBack) { if (turnWho != null && turnWho.unit != null) turnTo = Aim(turnWho); }
                    else turnTo = OnGround(turnTo + turnDrift * dt);
                    MoveBy(fl * (1.6f * S * dt), true);
                    if (Random.value < 0.5f) Fx3D.DustPuff(OnGround(pos + Random.insideUnitSphere * (3f * S)) + Vector3.up * 0.3f, 1.8f * S);
                    ScreenFx.Shake(0.3f, 0.1f);
                }
                yield return null;
            }
            // All the guard flags are cleared and the roll rate is restored before the rise, even
            // when the loop ended early.
            armed = false;
            deflecting = false;
            shielded = false;
            rollRate = 6f;
            yield return Over(0.6f, new TumbleRise { owner = this, side = side }.Rise);
        }
    }
}
