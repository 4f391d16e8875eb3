/*
 * Moves one kaiju and chooses its next attack. Idle runs with a time step dt. It handles the
 * stunned case, the no-target case, and then positioning by form, walking or orbiting around the
 * target's foot. Think chooses a move coroutine by form, distance and cooldowns and starts it
 * through Run. It passes the physicalPick flag, which ThinkPerfect sets as a side effect while it
 * chooses. If nothing starts, Think pushes nextMoveAt back. Idle's walking orbit and Orbit share
 * orbitDir and orbitFlipAt. TakeOff and Land switch aloft, which Idle and ThinkPerfect read.
 * DrawOxy draws a beam frame and feeds the trail buffer through BeamTrail.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace FennoVio
{
    internal partial class Destoroyah : MonoBehaviour, IKaiju, IGiant, IClashRole, IClashSwatter
    {
        /// <summary>
        /// Each stunned or target-less frame returns early. Every other path ends in Separate, so
        /// spacing between members is applied after the form-specific movement.
        /// </summary>
        private void Idle(float dt)
        {
            Settle();
            // While stunned, no targeting happens. Velocity bleeds off at 20*S per second and the
            // pose goes slack.
            if (Time.time < stunUntil)
            {
                vel = Vector3.MoveTowards(vel, Vector3.zero, 20f * S * dt);
                pos += vel * dt;
                jawWant = .3f;
                wingThrash = .15f;
                crouch = .2f;
                // Random.value < dt*6 makes sparks about six times per second at small dt,
                // whatever the frame rate.
                if (Random.value < dt * 6f)
                    Fx3D.Sparks(Chest + Random.insideUnitSphere * GirthM, Random.onUnitSphere, 2, 4f, MoPal.GoldHot, MoPal.Gold, .04f);
                return;
            }

            // Without a target, velocity decays at half the stun rate. An airborne Perfect form
            // that is neither carried nor busy clears aloft directly, with none of Land's descent
            // or impact.
            if (target == null || target.unit == null)
            {
                vel = Vector3.MoveTowards(vel, Vector3.zero, 10f * S * dt);
                pos += vel * dt;
                if (Airborne && !carriedFly && form == DeForm.Perfect && !busy)
                    aloft = false;
                return;
            }

            Vector3 foot = Foot(target);
            float dist = Hydra.Flat(foot, pos);
            bool giant = target.Giant;
            float now = Time.time;
            switch (form)
            {
                case DeForm.Perfect:
                    if (aloft)
                    {
                        // Aloft Perfect circles a giant at 30*S and smaller targets at 22*S,
                        // moving 18*S along the arc.
                        Orbit(foot, (giant ? 30f : 22f) * S, 18f * S, FlyAlt, dt);
                    }
                    else if (giant && KaijuOps.Downed(target) && dist < 20f * S + KaijuOps.Girth(target))
                    {
                        // When standing near a downed giant (within 20*S plus its girth), it halts
                        // and looms over the body. Its jaw swings between .05 and .45.
                        TurnTo(foot, 70f, dt);
                        vel = Vector3.MoveTowards(vel, Vector3.zero, 8f * S * dt);
                        pos += vel * dt;
                        wingSpread = 1f;
                        wingRaise = 12f;
                        lean = 14f;
                        crouch = .3f;
                        jawWant = .25f + .2f * Mathf.Sin(now * 3f);
                        hornK = .35f;
                        eyeK = 1f;
                        headBusy = true;
                        headLook = Aim(target);
                    }
                    else
                    {
                        // Giants add their girth to the reach. For example, with S=1 and girth 4,
                        // reach is 15, and it walks straight in only when dist is over 22.5.
                        float reach = (giant ? 11f : 6f) * S + (giant ? KaijuOps.Girth(target) : 0f);
                        if (dist > reach * 1.5f)
                        {
                            MoveTo(foot, WalkSpeed, dt, true);
                        }
                        else
                        {
                            // side is perpendicular to the flat line to the target, and orbitDir
                            // gives its sign. spot steps 3*S sideways and half the distance error
                            // toward or away from reach. Inside reach, (dist-reach) is negative,
                            // so it backs off while circling.
                            Vector3 side = Vector3.Cross(Vector3.up, Flat(foot - pos)) * orbitDir;
                            Vector3 spot = pos + side * (3f * S) + Flat(foot - pos) * ((dist - reach) * .5f);
                            MoveTo(spot, WalkSpeed * .35f, dt, false);
                            TurnTo(foot, 70f, dt);
                            // Every 3 to 6 seconds there is a coin flip to reverse the circling
                            // direction.
                            if (now > orbitFlipAt)
                            {
                                orbitFlipAt = now + Random.Range(3f, 6f);
                                if (Random.value < .5f)
                                    orbitDir = -orbitDir;
                            }
                        }
                    }
                    break;

                case DeForm.Flying:
                    Orbit(foot, (giant ? 26f : 18f) * S, 26f * S, FlyAlt, dt);
                    break;

                default:
                {
                    // For crawl forms the reach scales with Girth01. For example, with S=1 and
                    // Girth01=.5, a small target gives 1.5 and a giant of girth 4 gives 7.5.
                    float reach = (giant ? 3.5f : 1.5f) * S * Girth01 * 2f + (giant ? KaijuOps.Girth(target) : 0f);
                    if (dist > reach)
                    {
                        // KinOffset puts each swarm member in its own slot around the target, so
                        // they don't all converge on one point.
                        MoveTo(foot + KinOffset(), WalkSpeed, dt, true);
                    }
                    else
                    {
                        TurnTo(foot, 300f, dt);
                        vel = Vector3.MoveTowards(vel, Vector3.zero, 20f * S * dt);
                        pos += vel * dt;
                        // id01 shifts the phase of the chomp so members don't bite in unison.
                        jawWant = .4f + .4f * Mathf.Sin(now * 9f + id01);
                    }
                    break;
                }
            }

            Separate(dt);
        }


        /// <summary>
        /// Circles centre c at radius R. The flat offset is turned into an angle with Atan2(x,z),
        /// and Sin for x and Cos for z map it back the same way. The angle advances by speed/R
        /// radians per second, so speed is the arc speed. For example, R=30 and speed 18 gives .6
        /// rad/s.
        /// </summary>
        private void Orbit(Vector3 c, float R, float speed, float h, float dt)
        {
            // orbitFlipAt is the same timer that Idle's walking orbit uses. Here it flips with a
            // 40% chance every 4 to 8 seconds.
            if (Time.time > orbitFlipAt)
            {
                orbitFlipAt = Time.time + Random.Range(4f, 8f);
                if (Random.value < .4f)
                    orbitDir = -orbitDir;
            }

            Vector3 off = pos - c;
            off.y = 0f;
            // Max(1,R) keeps the angular step bounded when the radius is tiny or zero.
            float ang = Mathf.Atan2(off.x, off.z) + orbitDir * dt * speed / Mathf.Max(1f, R);
            // Height bobs ±2*S around groundY+h, and id01 offsets the phase.
            Vector3 want = new Vector3(
                c.x + Mathf.Sin(ang) * R,
                groundY + h + Mathf.Sin(Time.time * .6f + id01) * 2f * S,
                c.z + Mathf.Cos(ang) * R
            );
            MoveTo(want, speed, dt, true);
        }


        private Vector3 KinOffset()
        {
            // The ID modulo 12 gives one of twelve 30° slots. Negative IDs give negative
            // remainders, which still land on the same 30° lattice. For example, 7 gives 210°.
            float ang = GetInstanceID() % 12 * 30f * Mathf.Deg2Rad;
            // Around a giant, the ring sits just outside its girth. Around a small target it is a
            // fixed 1.5*S.
            float ring = target != null && target.Giant ? KaijuOps.Girth(target) + 2f * S * Girth01 : 1.5f * S;
            return new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * ring;
        }


        /// <summary>
        /// A grounded Perfect form defers to Titans.Apart and an airborne one does nothing here.
        /// Other forms push only this member away from hive mates that are living and share its
        /// airborne state.
        /// </summary>
        private void Separate(float dt)
        {
            if (form == DeForm.Perfect)
            {
                if (!Airborne)
                    pos = Titans.Apart(u, pos, GirthM, dt);
                return;
            }

            if (hive == null)
                return;

            bool air = Airborne;
            // Air spacing is wider. For example, two ground members of GirthM 2 need 3.6+1.8=5.4.
            // At a gap of 4, this member moves 1.4, capped at 4*S*dt.
            float room = GirthM * (air ? 2.6f : 1.8f);
            for (int i = 0; i < hive.members.Count; i++)
            {
                Destoroyah other = hive.members[i];
                if (other == null || other == this || !other.Living || other.Airborne != air)
                    continue;

                Vector3 away = pos - other.pos;
                away.y = 0f;
                float gap = away.magnitude;
                float need = room + other.GirthM * .9f;
                // The .001 floor avoids dividing by zero. Members at exactly the same spot get no
                // push from this loop.
                if (gap < need && gap > .001f)
                    pos += away / gap * Mathf.Min(need - gap, (air ? 10f : 4f) * S * dt);
            }
        }


        /// <summary>
        /// Chooses and starts at most one move. With no live target it retries in .4s, and while
        /// stunned it waits until stunUntil. If a move starts, nextMoveAt is left for the move's
        /// runner.
        /// </summary>
        private void Think()
        {
            float now = Time.time;
            UnitRef t = target;
            if (t == null || t.unit == null || t.Dead)
            {
                nextMoveAt = now + .4f;
                return;
            }

            if (now < stunUntil)
            {
                nextMoveAt = stunUntil;
                return;
            }

            IEnumerator move;
            bool giant = t.Giant;
            float dist = Hydra.Flat(Foot(t), pos);
            // This is reset first because ThinkPerfect sets it only on some branches. Without the
            // reset a stale true from an earlier pick would carry over.
            physicalPick = false;
            // Joining another member's active rally takes priority over every form-specific
            // choice, and always runs with the physical flag true.
            if (hive != null && hive.rallyBy != this && hive.rallyBy != null && Time.time < hive.rallyUntil)
            {
                move = JoinRally();
                if (move != null)
                {
                    StartCoroutine(Run(move, true));
                    return;
                }
            }

            switch (form)
            {
                case DeForm.Perfect:
                    move = ThinkPerfect(t, dist, giant, now);
                    break;
                case DeForm.Flying:
                    move = ThinkFlying(t, dist, giant, now);
                    break;
                case DeForm.Aggregate:
                    move = ThinkAggregate(t, dist, giant, now);
                    break;
                default:
                    move = ThinkCrawl(t, dist, giant, now);
                    break;
            }

            if (move != null)
            {
                StartCoroutine(Run(move, physicalPick));
                return;
            }

            // When no picker returns a move, for example after ThinkAloft starts a sky duel, the
            // next decision comes in .25s.
            nextMoveAt = now + .25f;
        }


        /// <summary>
        /// Gated checks in priority order, where the first that passes returns: clash, special,
        /// evolve, wrestle, aloft handling, then giant melee or ranged options, then small-target
        /// crowd logic. Each Ready(key, seconds) is a cooldown, and most checks also roll a chance.
        /// </summary>
        private IEnumerator ThinkPerfect(UnitRef t, float d, bool giant, float now)
        {
            float reach = (giant ? 10f : 6f) * S + (giant ? KaijuOps.Girth(t) : 0f);
            float hpFrac = hp / maxHp;
            if (giant && CanClash(t) && Ready("clash", 22f) && Titans.ClashRoom(Foot(t), pos, 0f) && Random.value < .6f)
                return BeamClash(t, false);

            if (giant && Ready("vs", 45f) && Combat.Free(t) && d < 70f * S && Random.value < .35f)
            {
                IEnumerator special = Special(t, d);
                if (special != null)
                    return special;
            }

            // Evolving needs HP under 60% and energy. It fires when the target is beyond 1.4 times
            // reach or on a 30% roll, and then passes a further 60% roll.
            if (hpFrac < .6f && Ready("evolve", 45f) && HasEnergy(30f)
                && (d > reach * 1.4f || Random.value < .3f) && Random.value < .6f)
                return PredatoryEvolution();

            if (giant && !aloft && Ready("wrestle", 14f) && d > 14f * S && d < 55f * S && CanDeWrestle(t) && Random.value < .4f)
                return DeWrestle(t);

            if (aloft)
                return ThinkAloft(t, d, giant, now);

            if (giant)
            {
                // Weighted melee roll. Gated-off options weigh 0, and roll falls in [0,sum). For
                // example, with only claw 2.2, bite 1.6 and buffet 1 active, sum is 4.8. A roll of
                // 3.0 leaves .8 after claw and -.8 after bite, so Bite is picked.
                if (d < reach * 1.25f)
                {
                    bool clawUp = ClawUp(0) || ClawUp(1);
                    float claw = clawUp ? 2.2f : 0f;
                    float bite = 1.6f;
                    float horn = HornUp && Ready("hornthrust", 6f) ? 1.4f : 0f;
                    float pincer = PincerUp && Ready("pincer", 5f) ? 1.6f : 0f;
                    float buffet = Ready("buffet", 9f) ? 1f : 0f;
                    float slicer = HornUp && Ready("slicer", 16f) && HasEnergy(25f) ? 2.2f : 0f;
                    float execTail = PincerUp && Ready("exectail", 30f) && Combat.Free(t) ? 1.1f : 0f;
                    float predation = PincerUp && Ready("predation", 30f) && Combat.Free(t) && Energy01 < .8f ? 1f : 0f;
                    float burst = Ready("burst", 18f) && HasEnergy(20f) ? .9f : 0f;
                    float uppercut = clawUp && Ready("uppercut", 14f) ? 1.3f : 0f;
                    float clamp = PincerUp && Ready("neckclamp", 15f) && Combat.Free(t) ? 2.8f : 0f;
                    float dash = clawUp && !WingsCrippled && Ready("wingdash", 16f) && Combat.Free(t) ? 2.6f : 0f;
                    float barrage = clawUp && Ready("barrage", 13f) && Combat.Free(t) ? 2.8f : 0f;
                    // The subtraction order below differs from this sum order. Since bite's 1.6 is
                    // always counted, sum is never zero.
                    float sum = claw + bite + horn + pincer + buffet + slicer + execTail + predation + burst + uppercut + clamp + dash + barrage;
                    float roll = Random.value * sum;
                    // physicalPick stays true for claw, bite, horn, pincer, buffet and uppercut.
                    // It is cleared before the remaining options, so those start Run with false.
                    physicalPick = true;
                    if ((roll -= claw) < 0f)
                        return Claw(t, ClawUp(0) && (!ClawUp(1) || Random.value < .5f) ? 0 : 1, Random.value < .4f);
                    if ((roll -= bite) < 0f)
                        return Bite(t);
                    if ((roll -= horn) < 0f)
                        return HornThrust(t);
                    if ((roll -= pincer) < 0f)
                        return PincerStrike(t);
                    if ((roll -= buffet) < 0f)
                        return WingBuffet(t);
                    if ((roll -= uppercut) < 0f)
                        return Uppercut(t);
                    physicalPick = false;
                    if ((roll -= clamp) < 0f)
                        return NeckClamp(t);
                    if ((roll -= dash) < 0f)
                        return WingDash(t);
                    if ((roll -= barrage) < 0f)
                        return FistBarrage(t);
                    if ((roll -= slicer) < 0f)
                        return VariableSlicer(t);
                    if ((roll -= execTail) < 0f)
                        return ExecutionersTail(t);
                    if ((roll -= predation) < 0f)
                        return EnergyPredation(t);
                    // This is reached when the roll lands in the burst band, the only weight not
                    // yet subtracted.
                    return OxyBurst();
                }

                // Out of melee range, ranged and gap-closing options are tried in fixed order
                // before Approach.
                if ((ClawUp(0) || ClawUp(1)) && !WingsCrippled && Ready("wingdash", 16f) && Combat.Free(t)
                    && d < 45f * S && Random.value < .45f)
                    return WingDash(t);

                if (Ready("annihilate", 34f) && HasEnergy(45f) && d > 20f * S && d < 110f * S && Random.value < .35f)
                    return AnnihilationRay(t);

                if (!WingsCrippled && Ready("descent", 40f) && Combat.Free(t) && d < 80f * S && !KaijuOps.Downed(t) && Random.value < .3f)
                    return PredatorsDescent(t);

                if (Ready("beam", 6f) && HasEnergy(22f) && d > 14f * S && d < 100f * S && Random.value < .6f)
                    return OxyBeam(t, 1.6f);

                if (!WingsCrippled && Ready("collide", 14f) && d > 25f * S && d < 90f * S && Random.value < .35f)
                {
                    physicalPick = true;
                    return AerialCollision(t);
                }

                if (!WingsCrippled && (t.phoenix != null || t.mothra != null || t.gigan != null)
                    && Ready("skyduel", 50f) && d < 80f * S && Random.value < .2f)
                    return TakeOff();

                physicalPick = true;
                return Approach(t, reach);
            }

            // Against small targets, crowd counts units within 14*S of the target's foot. A crowd
            // of six or more nearby favours a burst.
            int crowd = CountIn(Foot(t), 14f * S);
            if (crowd >= 6 && Ready("burst", 14f) && HasEnergy(20f) && d < 20f * S)
                return OxyBurst();

            if (Ready("beam", 4f) && HasEnergy(18f) && d > 10f * S && Random.value < .6f)
                return OxySweep(t);

            if (d < 14f * S && PincerUp && Ready("snatch", 9f) && Random.value < .35f)
            {
                physicalPick = true;
                return TailSnatch(t);
            }

            if (d < 12f * S && Ready("stomp", 7f) && Random.value < .4f)
            {
                physicalPick = true;
                return Stomp(t);
            }

            // pick below .3 only buffets if buffet is ready, and otherwise falls to the pincer
            // check. Claw 0 is preferred whenever it is up.
            if (d < 9f * S)
            {
                physicalPick = true;
                float pick = Random.value;
                if (pick < .3f && Ready("buffet", 6f))
                    return WingBuffet(t);
                if (pick < .6f && PincerUp)
                    return PincerStrike(t);
                return Claw(t, !ClawUp(0) ? 1 : 0, true);
            }

            if (!WingsCrippled && crowd >= 4 && Ready("collide", 10f) && Random.value < .3f)
            {
                physicalPick = true;
                return AerialCollision(t);
            }

            physicalPick = true;
            return Approach(t, 7f * S);
        }


        /// <summary>
        /// A sky duel is started through SkyDuel.Begin, and null is returned, so Think only
        /// schedules a retry. Use records the cooldown because no coroutine does. When nothing else
        /// fires, it lands.
        /// </summary>
        private IEnumerator ThinkAloft(UnitRef t, float d, bool giant, float now)
        {
            if (giant && (t.phoenix != null || t.mothra != null || t.gigan != null || t.sgod != null)
                && Ready("skyduel", 50f) && SkyDuel.Can(u, t) && Random.value < .35f)
            {
                Use("skyduel");
                SkyDuel.Begin(u, t);
                return null;
            }

            if (giant && Ready("collide", 10f) && Random.value < .45f)
            {
                physicalPick = true;
                return AerialCollision(t);
            }

            if (Ready("beam", 5f) && HasEnergy(20f) && Random.value < .6f)
                return giant ? OxyBeam(t, 1.4f) : OxySweep(t);

            return Land();
        }


        /// <summary>
        /// Walks toward the target for at most 2.2 seconds. It stops early once MoveTo's returned
        /// value drops under reach, or when the target dies.
        /// </summary>
        private IEnumerator Approach(UnitRef t, float reach)
        {
            float until = Time.time + 2.2f;
            while (Time.time < until && Alive(t))
            {
                float dt = Time.deltaTime;
                if (MoveTo(Foot(t), WalkSpeed, dt, true) < reach)
                    yield break;

                wingSpread = .45f;
                lean = 6f;
                headBusy = true;
                headLook = Aim(t);
                Separate(dt);
                yield return null;
            }
        }


        /// <summary>
        /// Giants take a fractional Share, bleeding and a reel away from this kaiju. Small targets
        /// take Dmg(260) and knockback. The area hit and effects at 'at' happen even when t is no
        /// longer alive.
        /// </summary>
        private void ClawLands(UnitRef t, Vector3 at, float frac)
        {
            if (Alive(t))
            {
                if (t.Giant)
                {
                    Share(t, frac);
                    Bleeding.Inflict(t, u, Aim(t), Right, 1f, 5f);
                    KaijuOps.Reel(t, Flat(Foot(t) - pos));
                }
                else
                {
                    Hurt(t, Dmg(260f), Flat(t.Center - pos) * 10f + Vector3.up * 4f);
                }
            }

            HitSmall(at, 4f * S, 200f, Flat(at - pos) * 10f + Vector3.up * 5f, 10);
            Fx3D.Sparks(at, Fwd, 6, 9f, DePal.Crimson, DePal.Blood, .05f);
            Sfx.Cue(KaijuCue.Smack, at, .7f);
            ScreenFx.ShakeAt(Chest, .35f, .12f);
        }


        private Vector3 TailWind(float side)
        {
            // The wind-up point lies 11*S to the side given by side's sign, 5*S behind and 4.5*S
            // up from P3.
            return P3 + Right * (side * 11f * S) - Fwd * (5f * S) + Vector3.up * (4.5f * S);
        }


        /// <summary>
        /// Quadratic Bézier from the wind-up point through a mid point ahead and to the side,
        /// ending at c. q=0 gives the wind-up point, q=1 gives c, and q=.5 gives .25*from + .5*mid
        /// + .25*c.
        /// </summary>
        private Vector3 TailSweep(Vector3 c, float side, float q)
        {
            Vector3 from = TailWind(side);
            Vector3 mid = P3 + Right * (side * 13f * S) + Fwd * (6f * S) + Vector3.up * (4f * S);
            float inv = 1f - q;
            return from * (inv * inv) + mid * (2f * inv * q) + c * (q * q);
        }


        /// <summary>
        /// Scales every tail channel by q. Negating side mirrors swing and twist, so both sides
        /// share one pose rule.
        /// </summary>
        private void TailWindPose(float side, float q)
        {
            tailLift = 18f * q;
            tailSwing = -side * 25f * q;
            tailAim = TailWind(side);
            tailAimW = q;
            twist = -side * 12f * q;
        }


        /// <summary>
        /// Only a grounded Perfect form with working wings takes off. Over steps are driven by
        /// MoveNext inside this coroutine, so they run in sequence without separate coroutines.
        /// </summary>
        private IEnumerator TakeOff()
        {
            if (form != DeForm.Perfect || aloft || WingsCrippled)
                yield break;

            IEnumerator step = Over(.4f, (q, dt) =>
            {
                crouch = .5f * q;
                wingSpread = 1f;
                wingRaise = 45f * q;
                lean = -4f * q;
            });
            while (step.MoveNext())
                yield return null;

            calls.Play(KaijuCue.Takeoff, Chest, .5f, 1f);
            // aloft is set after the crouch and before the flaps, so the rest of the code treats
            // it as airborne during the climb.
            aloft = true;
            ResetFeet();
            for (int k = 0; k < 3; k++)
            {
                // The ground point is sampled before each flap, so that flap's downwash and dust
                // land under where it started.
                Vector3 ground = GroundPos;
                step = Over(.32f, (q, dt) =>
                {
                    wingRaise = Mathf.Lerp(45f, -55f, Fx.Out(q));
                    wingSpread = 1f;
                    wingBeat = 0f;
                    crouch = .5f * (1f - q) * (k == 0 ? 1f : 0f);
                    // Each step eases altitude 20% toward hip height plus (k+q)*3.2*S. After the
                    // third flap this aims at 9.6*S above hip height.
                    altWant = alt = Mathf.Lerp(alt, DpHipY * S + (k + q) * 3.2f * S, .2f);
                });
                while (step.MoveNext())
                    yield return null;

                // Downwash and dust shrink with each flap, from 1 to .75 to .5 for downwash.
                VfxKit.Downwash(ground, 1f - k * .25f, 2.2f * S);
                Fx3D.DustBlast(ground, (3.2f - k * .6f) * S * Titans.Smoke);
                Fx.Blast(ground, 10f * S, 14f);
                ScreenFx.ShakeAt(Chest, .4f, .15f);
                step = Over(.2f, (q, dt) => { wingRaise = Mathf.Lerp(-55f, 45f, q); });
                while (step.MoveNext())
                    yield return null;
            }

            // Once the flaps are done, the cruising height FlyAlt takes over the altitude target.
            altWant = FlyAlt;
        }


        private IEnumerator Land()
        {
            if (!aloft)
                yield break;

            IEnumerator step = Over(1.1f, (q, dt) =>
            {
                // Over 1.1 seconds, altitude eases toward hip height at a rate scaled by dt
                // through Fk, while drift velocity bleeds off.
                altWant = Mathf.Lerp(alt, DpHipY * S, Fk(.15f, dt));
                wingSpread = 1f;
                wingBeat = .8f;
                wingRaise = 10f;
                vel = Vector3.MoveTowards(vel, Vector3.zero, 15f * S * dt);
                pos += vel * dt;
            });
            while (step.MoveNext())
                yield return null;

            // After the descent, aloft clears and altitude snaps exactly to hip height. Then the
            // touchdown deals a 5*S blunt hit at the ground point.
            aloft = false;
            ResetFeet();
            alt = altWant = DpHipY * S;
            Vector3 ground = GroundPos;
            Fx3D.DustBlast(ground, 3f * S * Titans.Smoke);
            KaijuWorld.Hit(ground, 5f * S, 24f, Vector3.down, Harm.Blunt, Blow.Crush);
            ScreenFx.ShakeAt(Chest, .7f, .25f);
            Sfx.Cue(KaijuCue.Stomp, ground, .9f);
            step = Over(.35f, (q, dt) =>
            {
                // The crouch rises and falls as sin(q*π), peaking at .5 halfway through, while the
                // wings fold to .4.
                crouch = .5f * Mathf.Sin(q * Mathf.PI);
                wingSpread = Mathf.Lerp(1f, .4f, q);
            });
            while (step.MoveNext())
                yield return null;
        }


        private void CollisionLands(UnitRef t, Vector3 dir)
        {
            Vector3 at = Aim(t);
            // A Perfect form shares 5% and other forms 4%. Giants are floored, and small targets
            // take Dmg(700) plus a strong launch.
            float frac = form == DeForm.Perfect ? .05f : .04f;
            if (t.Giant)
            {
                Share(t, frac);
                KaijuOps.Floor(t, Flat(dir), 12f);
            }
            else
            {
                Hurt(t, Dmg(700f), Flat(dir) * 20f + Vector3.up * 10f);
            }

            HitSmall(at, 6f * S * Girth01, 500f, Flat(dir) * 18f + Vector3.up * 8f, 20);
            Anime.ImpactFrames(at, DePal.Crimson, 2, .06f);
            ScreenFx.Hitstop(.1f, .04f);
            ScreenFx.ShakeAt(Chest, 1.2f * Girth01, .35f);
            VfxKit.Explosion(at, 1.6f * S * Girth01, BlastKind.Crimson);
            Sfx.Cue(KaijuCue.Smack, at, 1f);
            // Recoil pushes this kaiju opposite to the impact direction.
            Recoil(-dir, .8f);
        }


        private void DrawOxy(Vector3 from, Vector3 to, float width, float k, int key)
        {
            // The endpoint is clipped first, so length and every effect below use the shortened
            // beam.
            if (Bastion.Up)
                Bastion.Clip(from, ref to);

            Vector3 span = to - from;
            float len = span.magnitude;
            // Under .1 length nothing is drawn. This also skips KaijuWorld.Beam and the trail
            // update for this frame.
            if (len < .1f)
                return;

            Vector3 dir = span / len;
            // Two sines give a flicker between .82 and 1.18 times the width.
            float flicker = 1f + .12f * Mathf.Sin(Time.time * 37f) + .06f * Mathf.Sin(Time.time * 91f);
            float w = width * 1.45f * flicker;
            // The layers go from widest and faintest to narrowest and most opaque, and k scales
            // each alpha.
            VfxBeam.Draw(BeamStyle.Plasma, from, to, w * 1.15f, key + 7);
            Glyphs.Line(from, to, w * 3.6f, Pal.A(DePal.VioletDeep, .28f * k), 0f, true);
            Glyphs.Line(from, to, w * 2.2f, Pal.A(DePal.Violet, .6f * k), 0f, true);
            Glyphs.Line(from, to, w * 1.25f, Pal.A(DePal.Magenta, .85f * k), 0f, true);
            Glyphs.Line(from, to, w * .5f, Pal.A(DePal.Core, k), 0f, true);

            if (Vfx.Seen((from + to) * .5f, len))
            {
                // two counter-spiralling strands around the core
                Vector3 side = Vector3.Cross(dir, Mathf.Abs(dir.y) < .9f ? Vector3.up : Vector3.right).normalized;
                Vector3 lift = Vector3.Cross(dir, side);
                // There is one segment per 2.5*S, clamped to 6..40. For example, a 50*S beam gets
                // 20.
                int segs = Mathf.Clamp((int)(len / (2.5f * S)), 6, 40);
                for (int n = 0; n < 2; n++)
                {
                    float sign = n == 0 ? 1f : -1f;
                    Vector3 prev = from;
                    for (int i = 1; i <= segs; i++)
                    {
                        float r = (float)i / segs;
                        // Each strand makes one full turn per 3*S of beam and scrolls at 14 rad/s.
                        // The second strand spins the other way and starts π out of phase.
                        float phase = sign * (r * len / (3f * S) * 6.283f - Time.time * 14f) + n * 3.1416f;
                        float rad = w * (1.1f + .25f * Mathf.Sin(r * 20f + Time.time * 9f));
                        Vector3 next = from + span * r + (side * Mathf.Cos(phase) + lift * Mathf.Sin(phase)) * rad;
                        Glyphs.Line(prev, next, w * .16f, Pal.A(n == 0 ? DePal.Magenta : DePal.Violet, .75f * k), 0f, true);
                        prev = next;
                    }
                }

                for (int m = 0; m < 3; m++)
                {
                    // Three glows spaced a third of the beam apart run from source to tip 2.6
                    // times per second.
                    float x = Mathf.Repeat(Time.time * 2.6f + m / 3f, 1f);
                    Glyphs.Glow(from + span * x, .1f * S, w * 2.4f, Pal.A(DePal.Core, .5f * k), 0f, true);
                }
            }

            // There is one candidate bolt per 5*S, clamped to 2..14, and each candidate is drawn
            // on a coin flip.
            int bolts = Mathf.Clamp((int)(len / (5f * S)), 2, 14);
            for (int j = 0; j < bolts; j++)
            {
                if (Random.value > .5f)
                    continue;

                float s0 = Random.value;
                float s1 = Mathf.Clamp01(s0 + Random.Range(.05f, .2f));
                Vector3 p0 = from + span * s0 + Random.insideUnitSphere * w;
                Vector3 p1 = from + span * s1 + Random.insideUnitSphere * (w * 3f);
                Glyphs.Bolt(p0, p1, w * .16f, Pal.A(Random.value < .5f ? DePal.Violet : DePal.Magenta, .9f * k), DePal.Core,
                    w * .8f, Random.value < .3f ? 1 : 0, 0f, 0);
            }

            Glyphs.Glow(from, .1f * S, w * 4.5f, Pal.A(DePal.Violet, .65f * k), 0f, true);
            Glyphs.Star(from, w * (3f + Random.value), Pal.A(DePal.Core, .6f * k), .04f);
            Glyphs.Glow(to, .1f * S, w * 6f * flicker, Pal.A(DePal.Magenta, .7f * k), 0f, true);
            Glyphs.Glow(to, .1f * S, w * 2.5f, Pal.A(DePal.Core, .8f * k), 0f, true);
            if (PerF(.4f))
                Glyphs.Bolt(to, to + Random.onUnitSphere * (w * 6f), w * .2f, Pal.A(DePal.Magenta, k), DePal.Core, w, 1, .05f, 0);
            if (PerF(.5f))
                Fx3D.Sparks(to, -dir + Vector3.up, 5, 14f, DePal.Core, DePal.Magenta, .06f);
            if (PerF(.25f))
            {
                Vector3 ground = OnGround(to);
                // Ground debris appears only when the beam tip is within 4*S above the ground
                // under it.
                if (to.y - ground.y < 4f * S)
                {
                    Fx.Blast(ground, 3f * S, 8f);
                    Chunks.Emit(ChunkKind.Rock, ground + Vector3.up * .3f, Vector3.up * 9f + Random.insideUnitSphere * 5f,
                        Vfx.Dust(ground), Pal.Ink, .35f * S, .15f * S, 1.4f, 16f, .3f, groundY);
                }
            }

            // The world beam gets the unscaled width, while the visuals use the flickering,
            // widened w.
            KaijuWorld.Beam(BeamStyle.Plasma, from, to, width, key);
            BeamSound(from);
            BeamTrail(to, width);
            beamTrailFrom = from;
            Vfx.KeyLight(key, to, DePal.Violet, 40f * S * Mathf.Max(.4f, Girth01), 4f + 2f * k, .4f);
        }


        /// <summary>
        /// Keeps the widest width seen and a timestamp. A point is added only when it is more than
        /// 4*S from the last one (sqrMagnitude against 16*S²). The list holds at most 64 points,
        /// and later points are dropped once it is full.
        /// </summary>
        private void BeamTrail(Vector3 at, float width)
        {
            beamTrailW = Mathf.Max(beamTrailW, width);
            beamTrailAt = Time.time;
            if (beamTrail.Count == 0 || (beamTrail[beamTrail.Count - 1] - at).sqrMagnitude > 16f * S * S)
            {
                if (beamTrail.Count < 64)
                    beamTrail.Add(at);
            }
        }
    }
}
