/*
 * Three coroutines of the Leviathan's attacks: a three-strike claw flurry ending in a bite, a
 * quick backward hop, and a leap that grabs its prey. None of them returns a value. Each works by
 * writing pose and motion fields such as pitchAdd, rear, crouch, headAim, jawWant, spin, air and
 * fly, frame by frame, inside callbacks passed to Over or through its own per-frame loop. Flurry
 * and LeapGrab settle the outcome before any motion starts, using IsTitan and Wins. Against a
 * titan the creature does not beat, they end in a knockdown through Down instead of the normal
 * finish.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Leviathan : MonoBehaviour, IKaiju, IBeamEvader
    {
        private IEnumerator Flurry(UnitRef t)
        {
            // Stamped first so the cooldown counts from when the flurry starts, not from when it
            // ends.
            lastFlurry = Time.time;
            var titan = IsTitan(t);
            // Non-titans always count as won; Wins is only asked for titans.
            var win = !titan || Wins(t);
            // Because of short-circuiting, Bid is only called for a titan this creature loses to,
            // and the result later decides whether Unbid is needed.
            var bid = titan && !win && Bid(t);
            yield return Over(0.35f, (pr, _) =>
            {
                var a = Anim01(pr, 0.22f, 0.78f);
                crouch = 0.12f * a;
                tailW = -0.04f * a;
                pitchAdd = -8f * a;
                // The head is placed 30% of the way from its current spot toward the prey, plus a
                // small lift scaled by S.
                headAim = Head() + (Prey(t) - Head()) * 0.3f + Vector3.up * (0.1f * S);
                headLook = Prey(t) + Vector3.up * 0.2f;
                jawWant = 0.17f * a;
                AmbientLegs(headAim, headLook);
                move *= 0.4f;
            });
            Fx.Star(handPos[0], 1.4f * S, Color.white, 0.12f);
            Fx.Star(handPos[1], 1.4f * S, Color.white, 0.12f);
            yield return Wait(0.12f);
            // Each of the four arrays is indexed by strike number s (0 to 2): arm pose, wind-up
            // pose, arm side and body twist per strike.
            var poses = new[] { new Vector3(-0.6f, -1.4f, 1.6f), new Vector3(1.2f, 2.2f, 1.2f), new Vector3(1.2f, 3.2f, 0.6f) };
            var prep = new[] { new Vector3(2.6f, 2.4f, 1.6f), new Vector3(-2.4f, -1.6f, 1.8f), new Vector3(0.9f, -2.2f, 2.4f) };
            // Arm side per strike is 1, 0, 1, so strikes alternate arms and end on the same arm
            // they began with.
            var dir = new[] { 1, 0, 1 };
            var twists = new[] { 26f, -26f, 12f };
            for (var s = 0; s < 3; s++)
            {
                var sd = dir[s];
                // When the target has no unit, the arm aims at a point 3·S ahead of the chest
                // instead of at Aim(t).
                var goal = ToRel(Reach(sd, t.unit ? Aim(t) : chestP + fwd * (3f * S)));
                twist = twists[s];
                // Weave leans against the twist; twist 26 gives weave -0.8·S and twist -26 gives
                // +0.8·S.
                weave = Mathf.Sign(twists[s]) * -0.8f * S;
                // Pitch dips further with each strike: for a titan -5, -10, -15; for anything else
                // -15, -20, -25.
                pitchAdd = (titan ? 0f : -10f) - 5f - 5f * s;
                if (titan)
                {
                    // A titan target makes the body rear less with each strike: 0.92, 0.82, 0.72.
                    rear = 0.92f - 0.1f * s;
                }
                sagFv -= 0.8f * S;
                // Set only when the target is a titan that this creature does not beat; the ArmArc
                // callback then reports a parry.
                var parry = titan && !win;
                yield return ArmArc(sd, poses[s], goal, prep[s], 0.16f, 0.6f * S, () =>
                {
                    // A titan that is winning meets the strike head-on.
                    if (parry) Parried(sd, t);
                    // The step is deltaTime divided by the 0.16 arc time, so frames covering the
                    // 0.16-second arc add up to about 0.9·S of forward travel.
                    MoveBy(fwd * (0.9f * S * Time.deltaTime / 0.16f));
                });
                yield return Wait(0.1f);
            }
            weave = 0f;
            if (titan)
            {
                rear = 1f;
            }
            // The arm weights are cleared before the recovery, so the arms stop being posed while
            // the head takes over.
            headBusy = true;
            armW[0] = 0f;
            armW[1] = 0f;
            yield return Over(0.22f, (pr, _) =>
            {
                var a = Anim01(pr, 0.3f, 0.7f);
                // Multiplying by 1 - a on every callback shrinks twist and weave toward zero as a
                // grows.
                twist *= 1f - a;
                weave *= 1f - a;
                rear = Mathf.Lerp(rear, 0.55f, a);
                crouch = 0.12f * (1f - a);
                if (titan)
                {
                    pitchAdd = Mathf.Lerp(pitchAdd, 9f - 18f * a, a);
                    move *= 0.4f * (1f - a);
                }
                else
                {
                    // cc rises from 0.5 to 1 near mid-progress and falls back, so the head sweeps
                    // up to 1.1·S to the right and returns while it dips toward the ground.
                    var cc = 0.5f + 0.5f * Mathf.Sin(pr * 3.14f);
                    headAim = NeckBase + fwd * (2.6f * S) - Vector3.up * (2.2f * S) + right
                              * (2.2f * S * (cc - 0.5f));
                    headLook = headAim - Vector3.up * (3f * S);
                    jawWant = 0.3f + 0.7f * Fx.SS(0.6f, 0.9f, pr);
                }
            });
            // A losing titan matchup branches off here: a short lunge, a blow back onto this
            // creature, a roll, and Down; the yield break means the bite below never runs.
            if (titan && !win)
            {
                yield return Over(0.1f, (pr, _) =>
                {
                    var k = Anim01(pr, 0.15f, 0.55f);
                    rear = 0.55f + 0.45f * k;
                    pitchAdd = 9f - 25f * k;
                    headAim = t.Center + Vector3.up * (3.1f * S);
                    headLook = t.Center;
                    jawWant = Mathf.Max(jawWant, 1.35f * k);
                    tailW = -0.08f * k;
                    AmbientLegs(headAim, headLook);
                    move *= 0.7f;
                });
                // The push direction is flattened; when the horizontal offset is under 0.01 it
                // falls back to -fwd, so a near-zero vector is never normalized.
                var away = pos - Foot(t);
                away.y = 0f;
                away = away.sqrMagnitude > 1e-4f ? away.normalized : -fwd;
                Struck(headPos, away, 2.2f);
                LoseShare(0.15f);
                // Unbid runs only when Bid was called and succeeded at the start.
                if (bid)
                {
                    Unbid(t);
                }
                // A random side of -1 or 1 sets both the roll direction during the fall and the
                // side passed to Down.
                var side = Random.value < 0.5f ? -1f : 1f;
                jawWant = 0.6f;
                headBusy = false;
                yield return Over(0.35f, (pr, _) =>
                {
                    var k = Anim01(pr, 0.08f, 0.35f);
                    rear = Mathf.Lerp(1f, 0.4f, k);
                    // Pitch swings from -34 to 57 degrees, and air follows sin(pr·π), peaking at 2
                    // halfway through.
                    pitchAdd = Mathf.Lerp(-34f, 57f, k);
                    crouch = 0.12f * (1f - k);
                    roll = side * 105f * k;
                    air = 2f * Mathf.Sin(pr * Mathf.PI);
                    tailW = 0.06f * k * (1f - pr);
                    spin = 2f + 12f * Fx.SS(0.3f, 0.8f, pr);
                    headAim = Prey(t);
                    headLook = Prey(t) - fwd;
                });
                yield return Down(side);
                yield break;
            }
            yield return Over(0.12f, (pr, _) =>
            {
                var k = Anim01(pr, 0.2f, 0.7f);
                pitchAdd = 9f - 66f * k;
                rear = 1f - 0.7f * k;
                crouch = 0.12f * (1f - k);
                jawWant = 1f + 0.3f * k;
                headAim = t.Center - fwd * 1.5f;
                headLook = t.Center;
                AmbientLegs(headAim, headLook);
                move *= 0.4f * (1f - k);
            });
            // Only titans are passed as the bite's target; for anything else null is passed.
            BiteHit(1.5f, titan ? t : null);
            // The pin-down follow-up needs a titan target that still has its unit and is alive.
            if (titan && t.unit && !t.Dead)
            {
                Share(t, 0.06f);
                ScreenFx.Hitstop(0.1f, 0.05f);
                Floor(t, fwd, 9f);
                yield return Over(0.5f, (pr, _) =>
                {
                    var a = Anim01(pr, 0.3f, 0.8f);
                    // Checked on every callback, because the target can die or vanish during the
                    // hold.
                    if (!t.unit || t.Dead)
                    {
                        return;
                    }
                    var d = t.Center - Foot(t);
                    d.y = 0f;
                    // Roots the target only while it stays within 3·S horizontally (squared
                    // distance 9·S²); this first phase scales the amount by a, deltaTime and S,
                    // the later phase uses a fixed 0.35.
                    if (d.sqrMagnitude < 9f * S * S)
                    {
                        ReactApplyRoot(t, 0.35f * a * Time.deltaTime * S);
                    }
                });
                Bellow(1f);
                yield return Over(1.2f, (pr, _) =>
                {
                    if (!t.unit || t.Dead)
                    {
                        return;
                    }
                    var d = t.Center - Foot(t);
                    d.y = 0f;
                    if (d.sqrMagnitude < 9f * S * S)
                    {
                        ReactApplyRoot(t, 0.35f);
                    }
                });
            }
            yield return Over(0.45f, (pr, _) =>
            {
                var a = Anim01(pr, 0.25f, 0.7f);
                // Pitch eases from 47 back to 11 degrees while the shake strength fades to zero.
                pitchAdd = Mathf.Lerp(47f, 11f, Fx.Out(pr));
                rear = Mathf.Lerp(0.3f, 1f, a);
                crouch = 0.12f * (1f - a);
                jawWant = 1.05f * (1f - a);
                headAim = t.Center + Vector3.up * (2f * S);
                headLook = t.Center;
                ScreenFx.Shake(0.12f * (1f - pr), 0.1f);
            });
        }

        private IEnumerator HopBack(UnitRef foe)
        {
            // Hop direction is away from the foe's foot on the ground plane, falling back to -fwd
            // when the two nearly coincide.
            var away = pos - Foot(foe);
            away.y = 0f;
            away = away.sqrMagnitude > 1e-4f ? away.normalized : -fwd;
            // A random ±0.35 sideways nudge is added, then renormalized; from (0,0,1) with right
            // (1,0,0) this gives about (0.33,0,0.94), roughly 19 degrees off.
            away = (away + right * (Random.value < 0.5f ? -0.35f : 0.35f)).normalized;
            yield return Over(0.09f, (pr, _) =>
            {
                var k = Mathf.Sin(pr * 1.05f);
                pitchAdd = -10f * k;
                tailW = -0.08f * k;
                crouch = 0.12f * (1f - k);
            });
            Fx3D.DustBlast(OnGround(pos), 1.8f * S);
            Fx.Blast(OnGround(pos), 5f * S, 5f);
            // fly is raised only for the travel phase and cleared on landing, along with air and
            // pitchAdd.
            fly = 1f;
            crouch = 0f;
            var moved = 0f;
            yield return Over(0.36f, (pr, dt) =>
            {
                // Travel per frame is 1.9 times the foe's speed times dt, so the hop always
                // outpaces the foe; moved grows only when MoveBy reports success.
                var d = away * (SpeedOf(foe) * 1.9f * dt);
                if (MoveBy(d, false)) moved += d.magnitude;
            });
            air = 0f;
            fly = 0f;
            pitchAdd = 0f;
            // Clears set on all four legs on landing.
            for (var i = 0; i < 4; i++)
            {
                legs[i].set = false;
            }
            Fx3D.DustBlast(OnGround(pos), 2f * S);
            Fx.Blast(OnGround(pos), 5f * S, 4f);
            ScreenFx.Shake(0.4f, 0.15f);
            // Landing pushes the forward and side sag values down, one hit per landing.
            sagFv -= 2f * S;
            sagRv -= 2.2f * S;
            yield return Over(0.24f, (pr, _) =>
            {
                pitchAdd = 9f * (1f - pr);
                tailW = -0.04f * (1f - pr) * (1f - pr);
            });
        }

        private IEnumerator LeapGrab(UnitRef t)
        {
            // Stamped first, so even an early exit below counts toward the leap cooldown.
            lastLeap = Time.time;
            headBusy = true;
            var titan = IsTitan(t);
            var win = !titan || Wins(t);
            var caught = false;
            yield return Over(0.5f, (pr, _) =>
            {
                var k = Anim01(pr, 0.2f, 0.65f);
                crouch = 0.12f * k;
                tailW = -0.06f * k;
                pitchAdd = -12f * k;
                headAim = Prey(t);
                headLook = Prey(t);
            });
            // Checked after the wind-up, so an unreachable target ends the leap without any jump.
            if (!Reachable(t))
            {
                yield break;
            }
            if (titan)
            {
                // A titan is caught only if its aim point lies within 9·S of the mouth for a Giant
                // or 6·S otherwise; Seize is called only when that range test passes.
                caught = (Aim(t) - Mouth()).magnitude < (t.Giant ? 9f : 6f) * S && Seize(t);
            }
            else
            {
                Snatch(12, 3.4f * S);
            }
            Thud(pos, 1.8f);
            // A titan that was not caught gets a recoil in place: pitch back, sag applied over 0.5
            // seconds, a gust, and no leap.
            if (titan && !caught)
            {
                jawWant = 0f;
                yield return Over(0.5f, (pr, _) =>
                {
                    var k = Fx.Out(pr);
                    pitchAdd = Mathf.Lerp(16f, 35f, pr);
                    tailW = 0.1f * k;
                    sagFv -= 3f * S * Time.deltaTime / 0.5f;
                    sagRv -= 4f * S * Time.deltaTime / 0.5f;
                    Gust(move * 0.8f + Vector3.up * 2.5f * S);
                });
                yield break;
            }
            Fx.Ring(
                OnGround(pos) + Vector3.up * 0.4f,
                Fx.Rot(Vector3.up, Vector3.forward),
                2f * S,
                11f * S,
                0.35f,
                Pal.A(Color.white, 0.5f));
            jawWant = 0.2f;
            fly = 1f;
            crouch = 0f;
            tailW = 0f;
            // A titan leap lasts 1.7 seconds, peaks at 13·S and covers 15·S; any other target
            // gives 1.25, 10·S and 11·S.
            var dur = titan ? 1.7f : 1.25f;
            var peak = (titan ? 13f : 10f) * S;
            var run = (titan ? 15f : 11f) * S;
            var elapsed = 0f;
            // A negative snapPhase means no claw snap is running; snapCount caps the snaps at
            // three.
            var snapPhase = -1f;
            var snapArm = 0;
            var snapCount = 0;
            var snapHit = false;
            var snapOut = false;
            var reach = handPos[0];
            // A hand-run loop instead of Over, advancing by deltaTime and yielding each frame
            // until dur is reached.
            while (elapsed < dur)
            {
                var dt = Time.deltaTime;
                elapsed += dt;
                var local = Mathf.Clamp01(elapsed / dur);
                MoveBy(fwd * (run * dt / dur));
                // Height follows the parabola 4·peak·local·(1 - local): 0 at take-off and landing,
                // exactly peak at local 0.5; the vertical part of Rush is its slope.
                air = 4f * peak * local * (1f - local);
                // The somersault angle goes from -52 to 68 degrees across most of the flight.
                var somer = Mathf.Lerp(-52f, 68f, Fx.SS(0.08f, 0.92f, local));
                headAim = NeckBase + chestFwd * (2.4f * S);
                headLook = headAim + chestFwd;
                Rush(fwd * run + Vector3.up * (4f * peak * (1f - 2f * local)));
                if (Random.value < 0.4f)
                {
                    Streak(TailTip(), tailPts[15], 0.6f * S);
                }

                if (!titan)
                {
                    spin = somer;
                }
                else if (win)
                {
                    spin = somer;
                    // Snaps start at local 0.14, 0.30 and 0.46, one at a time, using arms 0, 1, 0.
                    if (snapPhase < 0f && snapCount < 3 && local >= 0.14f + 0.16f * snapCount)
                    {
                        snapPhase = 0f;
                        snapArm = snapCount % 2;
                        snapHit = false;
                        reach = handPos[snapArm];
                    }
                    if (snapPhase >= 0f)
                    {
                        snapPhase += dt;
                        // Each snap lasts 0.15 seconds; the first half swings the arm from cocked
                        // to the strike point, the second half drives it through.
                        var q = Mathf.Clamp01(snapPhase / 0.15f);
                        var side = snapArm == 0 ? -1f : 1f;
                        var cock = Rel(new Vector3(side * 2.8f, 1.8f, 0.4f));
                        var strike = Reach(snapArm, Gullet() + chestFwd * (1.4f * S));
                        var drive = Rel(new Vector3(-side * 1.6f, -1.4f, 2f));
                        armAim[snapArm] = q < 0.5f
                            ? Vector3.Lerp(cock, strike, Fx.SS(0f, 1f, q * 2f))
                            : Vector3.Lerp(strike, drive, Fx.Out((q - 0.5f) * 2f));
                        armW[snapArm] = 1f;
                        twist = -side * 16f * Mathf.Sin(q * Mathf.PI);
                        Claws(reach, handPos[snapArm], 0.5f * S);
                        reach = handPos[snapArm];
                        // The hit lands once per snap, at its midpoint, so three snaps give 3 ×
                        // 0.027 = 0.081 share.
                        if (!snapHit && q >= 0.5f)
                        {
                            snapHit = true;
                            var p = Gullet() + chestFwd * (1.2f * S);
                            Fx.Clash(p, chestFwd, true);
                            Fx3D.Sparks(p, Vector3.up, 12, 11f, Color.white, LePal.Keel, 0.06f);
                            ScreenFx.Shake(0.8f, 0.15f);
                            Share(t, 0.027f);
                        }
                        // Ending a snap frees snapPhase and clears the arm weight so the next snap
                        // can start.
                        if (q >= 1f)
                        {
                            snapPhase = -1f;
                            armW[snapArm] = 0f;
                            snapCount++;
                        }
                    }
                    // Before local 0.62 the hold value wobbles between 10 and 30; after that it
                    // rises to 85 by local 0.85.
                    Keep(t, Gullet(),
                        local < 0.62f
                            ? 20f + 10f * Mathf.Sin(Time.time * 30f)
                            : Mathf.Lerp(20f, 85f, Fx.SS(0.62f, 0.85f, local)));
                }
                else
                {
                    // For a titan that wins, dive is 0 until local 0.42 and 1 from 0.68; spin
                    // first settles from -52 to 0 and then turns toward -180 as the prey forces a
                    // flip.
                    var dive = Fx.SS(0.42f, 0.68f, local);
                    spin = Mathf.Lerp(Mathf.Lerp(-52f, 0f, Fx.SS(0.08f, 0.42f, local)), -180f, dive);
                    jawWant = Mathf.Lerp(0.2f, 1f, Fx.SS(0.15f, 0.42f, local));
                    twist = local < 0.42f ? Mathf.Sin(Time.time * 30f) * 8f : 0f;
                    if (local < 0.42f && Random.value < 0.4f)
                    {
                        Fx3D.Sparks(Mouth(), Vector3.up, 2, 7f, Color.white, LePal.Tooth, 0.04f);
                    }
                    // Fires once, at local 0.42, when the grip breaks.
                    if (!snapOut && local >= 0.42f)
                    {
                        snapOut = true;
                        var p = Mouth();
                        Fx.Clash(p, -chestFwd, true);
                        Fx.Ring(p, Fx.Rot(chestFwd, Vector3.up), 0.5f * S, 7f * S, 0.25f,
                            Pal.A(Color.white, 0.7f));
                        Fx3D.Sparks(p, Vector3.up, 14, 12f, Color.white, LePal.Tooth, 0.06f);
                        ScreenFx.Shake(1f, 0.3f);
                        hurtT = 0.3f;
                    }
                    // The held prey slides from the gullet to a point 4.5·S above midP, while the
                    // hold strength drops from 20 to 0.
                    Keep(t,
                        Vector3.Lerp(Gullet(), midP + Vector3.up * (4.5f * S), dive),
                        Mathf.Lerp(20f, 0f, dive));
                }
                yield return null;
            }
            // The flight offsets are reset before any of the three landing branches runs.
            air = 0f;
            twist = 0f;
            armW[0] = 0f;
            armW[1] = 0f;
            if (!titan)
            {
                var at = OnGround(Mouth());
                Thud(at, 2.6f);
                ScreenFx.Hitstop(0.08f, 0.05f);
                for (var i = 0; i < mouthful.Count; i++)
                {
                    if (mouthful[i].unit)
                    {
                        // Each held unit takes 35% of its max health plus 150; a unit with 1000
                        // max health takes 500.
                        Hurt(mouthful[i], 0.35f * mouthful[i].MaxHealth + 150f, Vector3.zero);
                    }
                }
                Spit(fwd * 8f + Vector3.up * 6f, 5f, true);
                Smash(at, 5f * S, 260f, Vector3.up * 10f, true, null);
                // The spin at landing is captured so it can ease to zero over 0.35 seconds, while
                // rear gets a bounce that dies off as (1 - pr)².
                var n0 = spin;
                yield return Over(0.35f, (pr, _) =>
                {
                    var k = (1f - pr) * (1f - pr);
                    spin = Mathf.Lerp(n0, 0f, pr * pr);
                    rear = 1f + 0.3f * Mathf.Sin(pr * 6.5f) * k;
                });
                fly = 0f;
                spin = 0f;
                sagFv -= 3f * S;
                sagRv -= 3f * S;
                yield return Wait(0.4f);
                yield break;
            }
            // A won titan leap lands with the prey pinned: slam effects, a 0.13 share, Drop, and a
            // bellow.
            if (win)
            {
                var n1 = OnGround(Gullet());
                Thud(n1, 3f);
                SlamFx(n1, fwd);
                ScreenFx.Hitstop(0.12f, 0.05f);
                Share(t, 0.13f);
                Drop(t, fwd, true);
                var drop = spin;
                yield return Over(0.32f, (pr, _) =>
                {
                    // fly is still 1 here, so air falls from 2.5 to 0 while the spin captured at
                    // landing unwinds.
                    air = 2.5f * (1f - pr) * fly;
                    spin = Mathf.Lerp(drop, 0f, pr);
                });
                fly = 0f;
                spin = 0f;
                sagFv -= 3f * S;
                sagRv -= 3f * S;
                Bellow(0.8f);
                // The pinned prey cries out under him.
                if (t.unit && !t.Dead) KaijuOps.Cry(t, Aim(t), 0.6f);
                yield return Wait(0.7f);
                yield break;
            }
            // A lost titan leap flips the creature: it faces the other way, rolls 180 degrees to a
            // random side with rollNow set to match, goes limp, loses a 0.2 share, and Drop pushes
            // the prey 6 units backward.
            fly = 0f;
            var toss = Random.value < 0.5f ? -1f : 1f;
            yaw += 180f;
            spin = 0f;
            roll = -toss * 180f;
            rollNow = roll;
            limp = 1f;
            limpNow = 1f;
            var at2 = OnGround(pos);
            Thud(at2, 3f);
            SlamFx(at2, fwd);
            ScreenFx.Hitstop(0.14f, 0.05f);
            LoseShare(0.2f);
            hurtT = 0.3f;
            Drop(t, -fwd * 6f, false);
            yield return Down(toss);
        }
    }
}
