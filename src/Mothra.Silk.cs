/*
 * Silk attacks and a beam dodge for a flying kaiju, each written as a coroutine. SilkEntangle
 * circles a giant titan to wrap it and then either pins it or is thrown off; any other target gets
 * the SilkNet strafing pass instead. SilkShot spits a silk projectile from the mouth, and SlipBeam
 * sidesteps an incoming beam. Each timed phase hands a step method from a scope object to Over and
 * yields once per MoveNext, so the phases run frame by frame in order. The coroutines share
 * component state such as headBusy, staying, poseOwn, wrapLine, wrapOff and invulnUntil.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    partial class Mothra : MonoBehaviour, IKaiju, IBeamEvader
    {
        IEnumerator SilkEntangle(UnitRef t)
        {
            Mothra.WrapScope wrap = new Mothra.WrapScope();
            wrap.t = t;
            wrap.moth = this;
            calls.Play(KaijuCue.MothraSilk, C, 0.3f, 1f);
            lastEntangle = Time.time;
            headBusy = true;
            // A target that is not a titan, or is not giant, gets the net pass. The net enumerator
            // is pumped inline, so this coroutine ends only when the net pass ends.
            if (!Mothra.IsTitan(wrap.t) || !wrap.t.Giant)
            {
                IEnumerator net = SilkNet(wrap.t);
                while (net.MoveNext())
                {
                    yield return null;
                }

                yield break;
            }

            wrap.g = KaijuOps.Girth(wrap.t);
            wrap.sc = KaijuOps.ScaleOf(wrap.t);
            // Orbit radius is girth plus 7.5*S. For example, girth 10 and S 1 give R = 17.5.
            wrap.R = wrap.g + 7.5f * S;
            float flown = 0.0f;
            // The perch sits on the horizontal line from the target's foot toward the moth, at
            // distance R, raised to the target's aim height.
            Vector3 perch = Mothra.Foot(wrap.t) + Mothra.Flat(pos - Mothra.Foot(wrap.t)) * wrap.R;
            perch.y = Mothra.Aim(wrap.t).y;
            // The approach gives up after 1.6 seconds, or ends early once FlyTo reports less than
            // 4*S left.
            while (flown < 1.6f)
            {
                flown += Time.deltaTime;
                if (FlyTo(perch, 50.0f * S, Time.deltaTime, true) < 4.0f * S)
                {
                    break;
                }

                yield return null;
            }

            // The target may have died or been freed during the approach, so the wrap stops before
            // anything is bound.
            if (wrap.t.unit == null || wrap.t.Dead)
            {
                yield break;
            }

            if (!Combat.May(wrap.t))
            {
                yield break;
            }

            Combat.Bind(wrap.t, Combat.Kind.Hold);
            // The outcome is decided once, before the orbit. It fixes the orbit length at 2.6
            // seconds for a win and 1.7 for a loss.
            bool wins = Wins(wrap.t);
            staying = true;
            wrapOn = wrap.t;
            wrapLine = Silk.NewThread(0.14f * S, 2);
            liveThread = Silk.NewThread(0.1f * S, 8);
            wrapOff.Clear();
            // Atan2 of the x and z offsets, times 57.29578, gives the moth's starting bearing
            // around the foot in degrees, measured from +z toward +x.
            wrap.ang = Mathf.Atan2(pos.x - Mothra.Foot(wrap.t).x, pos.z - Mothra.Foot(wrap.t).z) * 57.29578f;
            // The orbit runs clockwise or counterclockwise at random.
            wrap.dirS = Random.value < 0.5f ? -1.0f : 1.0f;
            wrap.turns = 2.4f;
            float time = wins ? 2.6f : 1.7f;
            wrap.laid = 0.0f;
            wrap.baseH = Mothra.Aim(wrap.t).y - Mothra.Foot(wrap.t).y;
            wrap.coats = new List<object>();
            // The target stays hindered 0.5 seconds past the orbit's end, so it cannot act the
            // moment the orbit stops.
            KaijuAid.Hinder(wrap.t, time + 0.5f);
            // The ??= assignment builds the step delegate once and caches it on the scope.
            IEnumerator step = Over(time, wrap.orbitStep ?? (wrap.orbitStep = wrap.Orbit));
            while (step.MoveNext())
            {
                yield return null;
            }

            jawWant = 0.0f;
            poseOwn = false;
            if (wrap.t.unit == null || wrap.t.Dead)
            {
                // If the target died during the orbit, every coat added to wrap.coats is removed
                // before leaving.
                for (int i = 0; i < wrap.coats.Count; i++)
                {
                    Bleeding.Uncoat(wrap.coats[i]);
                }

                yield break;
            }

            if (wins)
            {
                Mothra.PinScope pin = new Mothra.PinScope();
                pin.wrap = wrap;
                System.Func<Vector3> at;
                Silk.Part p = Silk.Pick(pin.wrap.t, out at);
                Silk.Bind(u, pin.wrap.t, 5.5f, false, p, at);
                // A second bind ties the legs, using LegsPoint for the attach position and true
                // for the flag the first bind passes as false.
                Silk.Bind(u, pin.wrap.t, 5.5f, true, Silk.Part.Legs, new System.Func<Vector3>(pin.wrap.LegsPoint));
                pin.away = Mothra.Flat(pos - Mothra.Foot(pin.wrap.t));
                // The hold point is 5*S beyond the orbit radius and 2*S above the base height, on
                // the moth's side of the target.
                pin.hold = Mothra.Foot(pin.wrap.t) + pin.away * (pin.wrap.R + 5.0f * S) +
                           Vector3.up * (pin.wrap.baseH + 2.0f * S);
                step = Over(0.35f, pin.holdStep ?? (pin.holdStep = pin.Hold));
                while (step.MoveNext())
                {
                    yield return null;
                }

                frontFree = true;
                // There are two beats of 0.32 seconds each. Each successful beat flashes a ring
                // and shakes the screen, and a dead target stops the loop early.
                for (int index = 0; index < 2; index++)
                {
                    Mothra.PinBeatScope beat = new Mothra.PinBeatScope();
                    beat.pin = pin;
                    beat.from = T3;
                    step = Over(0.32f, beat.beatStep ?? (beat.beatStep = beat.Beat));
                    while (step.MoveNext())
                    {
                        yield return null;
                    }

                    if (beat.pin.wrap.t.unit == null || beat.pin.wrap.t.Dead)
                    {
                        break;
                    }

                    Fx.Ring(Mothra.Aim(beat.pin.wrap.t), Fx.Rot(beat.pin.away, Vector3.up), 0.5f * S, 7.0f * S,
                            0.25f, Pal.A(Color.white, 0.6f), true, true);
                    ScreenFx.Shake(0.5f, 0.15f);
                }

                frontFree = false;
                poseOwn = false;
                // A target that survives the pin is floored along the away direction and hindered
                // for 5 seconds. wrapLine is handed to KeepWrap with a copy of wrapOff, so later
                // Clear calls on wrapOff cannot change the list KeepWrap gets.
                if (pin.wrap.t.unit != null && !pin.wrap.t.Dead)
                {
                    KaijuMusic.Moment(u, false);
                    ShareMax(pin.wrap.t, 0.05f);
                    KaijuOps.Floor(pin.wrap.t, pin.away, 5.0f);
                    KaijuAid.Hinder(pin.wrap.t, 5.0f);
                    Silk.Host.StartCoroutine(Mothra.KeepWrap(wrapLine, pin.wrap.t,
                                                             new List<Vector3>(wrapOff), 5.0f));
                    wrapLine = null;
                }

                staying = false;
                ThreadsOff();
                yield break;
            }

            // Losing branch: the target breaks the wrap, so its coats are removed and the silk is
            // freed.
            for (int i = 0; i < wrap.coats.Count; i++)
            {
                Bleeding.Uncoat(wrap.coats[i]);
            }

            Silk.Free(wrap.t);
            Vector3 center = Mothra.Aim(wrap.t);
            Fx.Ring(center, Fx.Rot(Vector3.up, Vector3.forward), 1.0f * S, 14.0f * S, 0.35f,
                    Pal.A(Color.white, 0.7f), true, true);
            // Twenty-four strands burst outward in random directions, each starting at the girth
            // surface and reaching 2 to 6*S beyond it.
            for (int i = 0; i < 24; i++)
            {
                Vector3 dir = Random.onUnitSphere;
                Fx.Line(center + dir * wrap.g, center + dir * (wrap.g + Random.Range(2f, 6f) * S),
                        0.08f * S, Pal.A(MoPal.Silk, 0.9f), Random.Range(0.3f, 0.6f), false);
            }

            ScreenFx.Shake(1f, 0.3f);
            if (wrapLine != null)
            {
                Silk.Drop(wrapLine);
                wrapLine = null;
            }

            // A successful bid is recorded in bidden so it can be released with Unbid after the
            // clash.
            wrap.bid = KaijuOps.Bid(wrap.t);
            if (wrap.bid)
            {
                bidden = wrap.t;
            }

            wrap.from2 = T3;
            Vector3 toward = Mothra.Flat(Mothra.Foot(wrap.t) - pos);
            // The near point is girth plus 2.5*S back from the target's aim point, on the moth's
            // side.
            wrap.near = Mothra.Aim(wrap.t) - toward * (wrap.g + 2.5f * S);
            wrapOff.Clear();
            // wrapOff is reset to one offset, 0.8 of the girth toward the moth and at base height.
            wrapOff.Add(-toward * (wrap.g * 0.8f) + Vector3.up * wrap.baseH);
            step = Over(0.3f, wrap.closeInStep ?? (wrap.closeInStep = wrap.CloseIn));
            while (step.MoveNext())
            {
                yield return null;
            }

            ThreadsOff();
            Fx.Clash(C, -toward, true);
            Fx.Ring(C, Fx.Rot(toward, Vector3.up), 0.5f * S, 9.0f * S, 0.3f,
                    Pal.A(Color.white, 0.8f), true, true);
            ScreenFx.Hitstop(0.12f, 0.05f);
            ScreenFx.Impact(C, Element.Steel, 1.1f, true, null, 0.8f);
            if (wrap.bid)
            {
                KaijuOps.Unbid(wrap.t);
                bidden = null;
            }

            poseOwn = false;
            staying = false;
            LoseShare(0.1f);
            // Setting invulnUntil to zero ends any invulnerability before the moth is knocked
            // down.
            invulnUntil = 0.0f;
            // The moth falls away from the target over 1.3 seconds.
            step = Down(-toward, 1.3f);
            while (step.MoveNext())
            {
                yield return null;
            }
        }

        IEnumerator SilkNet(UnitRef t)
        {
            Mothra.NetScope net = new Mothra.NetScope();
            net.moth = this;
            calls.Play(KaijuCue.MothraSilk, C, 0.3f, 1f);
            Vector3 center = t.Center;
            net.line = Mothra.Flat(center - pos);
            // The pass runs from 16*S before the target to 18*S past it, with both ends at groundY
            // plus 7*S.
            Vector3 start = center - net.line * (16.0f * S);
            net.end = center + net.line * (18.0f * S);
            start.y = net.end.y = groundY + 7.0f * S;
            float flown = 0.0f;
            while (flown < 1.8f)
            {
                flown += Time.deltaTime;
                if (FlyTo(start, 46.0f * S, Time.deltaTime, true) < 4.0f * S)
                {
                    break;
                }

                yield return null;
            }

            // struck is cleared so hits recorded on earlier passes do not carry into this one.
            struck.Clear();
            net.prev = null;
            net.dropT = 0.0f;
            net.p0 = T3;
            // Pass duration is distance over speed. Starting 34 units from end with S 1 gives
            // 34/26, about 1.31 seconds.
            IEnumerator step = Over((net.end - net.p0).magnitude / (26.0f * S),
                                    net.passStep ?? (net.passStep = net.Pass));
            while (step.MoveNext())
            {
                yield return null;
            }

            jawWant = 0.0f;
            // The exit point continues 10*S along the pass line and 3*S up from where the pass
            // ended.
            net.exit = T3 + net.line * (10.0f * S) + Vector3.up * (3.0f * S);
            step = Over(0.4f, net.leaveStep ?? (net.leaveStep = net.Leave));
            while (step.MoveNext())
            {
                yield return null;
            }
        }

        IEnumerator SilkShot(UnitRef t)
        {
            Mothra.SilkShotScope shot = new Mothra.SilkShotScope();
            shot.t = t;
            shot.moth = this;
            lastSilk = Time.time;
            headBusy = true;
            IEnumerator step = Over(0.4f, shot.rearStep ?? (shot.rearStep = shot.Rear));
            while (step.MoveNext())
            {
                yield return null;
            }

            // The shot is cancelled if the target died or vanished during the 0.4-second rear-up.
            if (shot.t.unit == null || shot.t.Dead)
            {
                yield break;
            }

            Jolt(-fwd, 0.5f);
            Fx.Star(Mouth, 2f * S, Color.white, 0.1f);
            // MouthPoint is passed as a delegate, so Spit can read the mouth position as the head
            // moves.
            Silk.Spit(u, new System.Func<Vector3>(shot.MouthPoint), shot.t, S);
            step = Over(0.3f, shot.followStep ?? (shot.followStep = shot.FollowThrough));
            while (step.MoveNext())
            {
                yield return null;
            }
        }

        IEnumerator SlipBeam(UnitRef by)
        {
            Mothra.SlipScope slip = new Mothra.SlipScope();
            slip.moth = this;
            evading = true;
            invulnUntil = Time.time + 0.5f;
            // With no live attacker, the beam is assumed to come from 20*S straight ahead.
            Vector3 source = by != null && by.unit != null
                                 ? Mothra.Foot(by)
                                 : pos + fwd * (20.0f * S);
            Vector3 away = Mothra.Flat(pos - source);
            // Crossing up with the away vector gives a horizontal perpendicular; the random sign
            // picks left or right.
            Vector3 a = Vector3.Cross(Vector3.up, away) * (Random.value < 0.5f ? -1f : 1f);
            // The slip target is 20*S to the side and 6*S up from the current position.
            slip.to = T3 + a * (20f * S) + Vector3.up * (6f * S);
            Ghost(0.4f, Pal.A(MoPal.Gold, 0.5f));
            IEnumerator step = Over(0.4f, slip.slipStep ?? (slip.slipStep = slip.Slip));
            while (step.MoveNext())
            {
                yield return null;
            }

            spin = 0.0f;
            float since = Time.time;
            // The moth keeps hovering at the slip point and facing the source until no beam has
            // been seen for 0.4 seconds, capped at 5 seconds.
            while (Time.time - lastBeamOn < 0.4f && Time.time - since < 5.0f)
            {
                evading = true;
                FlyTo(slip.to, 12f * S, Time.deltaTime, false);
                TurnTo(source, 300f, Time.deltaTime);
                yield return null;
            }

            evading = false;
        }
    }
}
