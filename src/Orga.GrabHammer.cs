/*
 * Runs this kaiju's close-range attacks as coroutines: a grab-and-throw, a sweeping gravity bolt,
 * single or double hammer punches, a two-fisted ground slam, and a closing slam that leads into a
 * stomp. Each attack plays timed phases through Over(duration, step), and Wait or Recover fill the
 * pauses between them. Per-phase motion lives in a helper object (GrabThrowMove, PunchScope,
 * SlamMove, UnlatchScope), and the coroutine fills or reads that object's fields between phases.
 * The attacks set shared flags such as striking and headBusy and stamp cooldown times.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace FennoVio
{
    internal partial class Orga : MonoBehaviour, IKaiju, IBeamEvader, IClashRole, IClashSwatter
    {
        /// <summary>
        /// Grab runs reach and scoop for any target; from there small targets get pitched, while
        /// giants may tear the arm, be floored, be thrown at another titan or be smashed and hurled
        /// forward.
        /// </summary>
        private IEnumerator Grab(UnitRef t)
        {
            lastGrab = Time.time;
            striking = true;
            headBusy = true;
            // Side 1 is used when that arm is usable; otherwise side 0 is picked without checking
            // it.
            var side = ArmOk(1) ? 1 : 0; handSide = side;
            // sg mirrors side-dependent motion: -1 for side 0, +1 for side 1.
            float sg = side == 0 ? -1f : 1f;
            bool titan = t.Giant;
            // A non-giant target is always a win; only a giant needs Wins.
            bool win = !titan || Wins(t);
            // Reach, scoop, lift overhead, roar, turn, toss and smash share one state.
            var g = new GrabThrowMove { owner = this, t = t, side = side, sg = sg, titan = titan };
            // Step delegates are stored on the shared object, so every phase reads and writes the
            // same state.
            g.reachStep = g.Reach; g.scoopStep = g.Scoop; g.liftStep = g.Lift; g.roarStep = g.Roar;
            g.turnStep = g.Turn; g.tossStep = g.Toss; g.smashStep = g.Smash;
            yield return Over(0.4f, g.reachStep);
            // Emptied before the scoop so the count check below sees only what this grab picked
            // up.
            handful.Clear();
            var dir = Flat(Foot(t) - pos);
            // Lunge stops 7S short of a titan or 3S short of anything else, clamped to 2S..12S;
            // with S=1 a titan 20 away gives 13, clamped to 12, and a small target 4 away gives 1,
            // raised to 2.
            float lungeDist = Mathf.Clamp(Hydra.Flat(Foot(t), pos) - (titan ? 7f : 3f) * S, 2f * S, 12f * S);
            g.dir = dir; g.lungeDist = lungeDist; g.moved = 0f;
            SmallIn(Vector3.zero, 0f, caught, 0);
            yield return Over(0.35f, g.scoopStep);
            if (!titan)
            {
                // A small target ends the move here: an empty hand only recovers, and a full hand
                // is pitched.
                fist[side] = 1f;
                if (handful.Count == 0) { yield return Recover(0.5f); yield break; }
                yield return Pitch(side);
                yield break;
            }
            // The giant must still exist, be alive and connect within 12S, or the grab whiffs.
            if (t.unit == null || t.Dead || !Connects(t, 12f * S)) { yield return Recover(0.6f); yield break; }
            if (!win) { yield return ArmTorn(t, side); yield break; }
            // If the take fails, the giant is knocked to the floor along the lunge direction
            // instead of being lifted.
            if (!Take(t)) { Floor(t, dir, 10f); yield return Recover(0.6f); yield break; }
            Share(t, 0.15f);
            Smack(HandPos(side), dir, 1.4f);
            yield return Over(0.9f, g.liftStep);
            yield return Over(0.6f, g.roarStep);
            roarK = 0f;
            var other = OtherTitan(t, 70f * S);
            if (other != null)
            {
                // Another titan stands close: throw the giant at it.
                g.other = other;
                yield return Over(0.35f, g.turnStep);
                // The giant lands 3S short of the other titan's feet, on the side facing this
                // body.
                Hurl(t, OnGround(Foot(other) - Flat(Foot(other) - pos) * (3f * S)), 5f * S, 0.7f, 360f);
                StartCoroutine(Collide(other, Flat(Foot(other) - pos), 0.65f));
                yield return Recover(0.9f);
                yield break;
            }
            // The toss peaks 10S above the giant's aim point, starting from 2S above the holding
            // hand.
            var top = Aim(t) + Vector3.up * (10f * S);
            var hold0 = HandPos(side) + Vector3.up * (2f * S);
            g.top = top; g.hold0 = hold0;
            yield return Over(0.55f, g.tossStep);
            // The smash uses the free arm if it works, or the holding arm again.
            var other2 = ArmOk(1 - side) ? 1 - side : side;
            g.other2 = other2;
            yield return Over(0.45f, g.smashStep);
            // The smash lands 7S ahead at 3S height, and mutation 3 adds a blaze at the same spot.
            Smack(C + fwd * (7f * S) + Vector3.up * (3f * S), fwd, 2.6f);
            if (mutated[3]) RodanBlaze(C + fwd * (7f * S) + Vector3.up * (3f * S), 1.2f);
            // The giant is then hurled to the ground 30S ahead.
            Hurl(t, OnGround(pos + fwd * (30f * S)), 6f * S, 0.9f, 300f);
            yield return Recover(0.9f);
        }

        /// <summary>
        /// Charges for 1.1 s, then sweeps the bolt across the target for 1.6 s.
        /// </summary>
        private IEnumerator GravityBeams(UnitRef t)
        {
            lastGravity = Time.time;
            headBusy = true;
            // The bolt object is built once on first use and reused after that.
            if (gravBolt[0] == null) gravBolt[0] = new HyBolt(root);
            Titans.Warn(t, u, Mouth);
            yield return Over(1.1f, delegate(float u, float lift)
            {
                // The head turns onto the target while the bolt gathers at the mouth.
                if (t.unit != null) TurnTo(Foot(t), 120f, lift);
                headLook = t.unit != null ? Aim(t) : Mouth + fwd * (10f * S);
                jawWant = 0.3f + 0.7f * u;
                lean = -6f * u;
                VfxKit.Charge(Mouth, headDir, u, 0.7f * S, BeamStyle.Electric, GetInstanceID() * 8 + 5);
            });
            // If the target is gone after the charge, the beam never fires.
            if (t.unit == null || t.Dead) yield break;
            var evader = Titans.Evader(t);
            // The sweep runs 12S along the body's right axis, centred on the aim point.
            var sweep0 = Aim(t) - right * (6f * S);
            var sweep1 = Aim(t) + right * (6f * S);
            float hurtT = 0f;
            yield return Over(1.6f, delegate(float u, float lift)
            {
                // Smoothstep eases the sweep in and out.
                u = Fx.SS(0f, 1f, u);
                // The bolt sweeps across the target; an evader draws it onto its decoy.
                var hd = Vector3.Lerp(sweep0, sweep1, u);
                // With an evader present, the beam follows its decoy, and the damage check below
                // is skipped.
                if (evader != null) { evader.BeamOn(Mouth, HyPal.Bolt); hd = evader.Decoy; }
                headLook = hd;
                jawWant = 1f;
                lean = Mathf.Lerp(-6f, 8f, u);
                var len = (hd - Mouth).magnitude;
                hurtT -= Time.deltaTime;
                // A near-zero length skips drawing, so the spark direction never divides by zero.
                if (len > 0.01f)
                {
                    gravBolt[0].Set(Mouth, hd, 2.1f * S, 0.5f * S + u * 2.5f * S);
                    if (hurtT <= 0f)
                    {
                        // hurtT starts at 0, so the first tick is immediate; one tick every 0.14 s
                        // gives about 11 ticks over the 1.6 s sweep.
                        hurtT = 0.14f;
                        Fx3D.Sparks(hd, -(hd - Mouth) / len, 4, 10f, HyPal.BoltCore, HyPal.Bolt, 0.05f);
                        SmallHit(hd, 3.2f * S, 90f, Vector3.up * 10f, 20);
                        // A hit counts when the bolt end lies within 3.2S plus the target's girth
                        // of its aim point.
                        if (evader == null && t.unit != null && !t.Dead && (Aim(t) - hd).magnitude < 3.2f * S + KaijuOps.Girth(t))
                            Hurt(t, Dmg(45f), Vector3.zero);
                    }
                }
                else gravBolt[0].Off();
            });
            gravBolt[0].Off();
            yield return Recover(0.6f);
        }

        private IEnumerator Hammer(UnitRef v, float k, float share)
        {
            // A random side is flipped when its arm is unusable; the flipped side is not checked
            // again.
            int side = Random.value < 0.5f ? 0 : 1; if (!ArmOk(side)) side = 1 - side;
            // Both fists come down together 40% of the time, and only when both arms work.
            bool both = ArmOk(0) && ArmOk(1) && Random.value < 0.4f;
            float sg = side == 0 ? -1f : 1f;
            var at = Aim(v);
            // Cock the fist (or both) overhead, then drive it down onto the victim.
            var ps = new PunchScope { orga = this, v = v, at = at, side = side, both = both, sg = sg };
            yield return Over(0.32f, ps.Cock);
            // The cock phase can move the aim point, so it is read back before the strike.
            at = ps.at;
            yield return Over(0.14f, ps.Strike);
            Smack(at, Vector3.down, 1.8f * k); Thud(OnGround(at), 1.6f * k); Kick(Vector3.down, 0.9f);
            if (v.unit != null && !v.Dead)
            {
                // A positive share deals ultimate damage and adds to ultDealt, the total that
                // LastSlamAndStomp caps.
                if (share > 0f) { Ultimate.Wound(this, u, v, share, 0f, Vector3.zero, false); ultDealt += share; }
                var fl = BodyFlex.On(v, 0.8f); if (fl != null) fl.Jolt(Vector3.down, 1.2f);
                KaijuOps.Reel(v, Flat(at - pos)); KaijuOps.Cry(v, at, 0.8f);
            }
            ScreenFx.Hitstop(0.08f, 0.05f);
            yield return Over(0.12f, ps.Recover);
        }
        private IEnumerator Hammerfist(UnitRef t)
        {
            calls.Play(KaijuCue.OrgaGrunt, C, 1.5f, 0.9f);
            lastHammer = Time.time;
            striking = true;
            headBusy = true;
            var target0 = Foot(t);
            // Both fists rise overhead, drive down on the locked point and come back up.
            var sm = new SlamMove { owner = this, t = t, target0 = target0 };
            sm.windUpStep = sm.WindUp; sm.strikeStep = sm.Strike; sm.recoverStep = sm.Recover;
            // The wind-up keeps the aim on the target's foot until the strike.
            yield return Over(0.75f, sm.windUpStep);
            // The point locked during the wind-up is read back.
            target0 = sm.target0;
            yield return Wait(0.12f);
            // Land on the titan's feet if it is near; else at full reach toward them.
            var hitP = OnGround(pos + Flat(target0 - pos) * Mathf.Min(Hydra.Flat(target0, pos), 9f * S));
            sm.hitP = hitP;
            yield return Over(0.2f, sm.strikeStep);
            // Lowering sagVel makes the body dip with the impact.
            sagVel = sagVel - 2.6f * S;
            Kick(Vector3.down + fwd * 0.4f, 1.8f);
            Fx3D.DustBlast(hitP, 7f * S * Titans.Smoke);
            VfxKit.Impact(hitP, Vector3.down * 20f, 3.2f * S, GroundHit.Crash);
            Fx.GroundCrack(hitP, Vector3.up, 7f * S);
            Fx.Ring(hitP + Vector3.up * 0.4f, Fx.Rot(Vector3.up, fwd), 1f * S, 16f * S, 0.55f, Pal.A(BePal.Dust, 0.8f));
            Fx.Debris(hitP + Vector3.up, 16, 12f);
            Fx3D.Pebbles(hitP, Vector3.up, 12, 8f, 0.4f * S);
            Fx.Blast(hitP, 11f * S, 14f);
            ScreenFx.Shake(2f, 0.45f); ScreenFx.Hitstop(0.12f, 0.05f);
            if (mutated[3]) RodanBlaze(hitP + Vector3.up * (1f * S), 1.3f);
            // A giant takes damage only if its feet are within 9S of the impact; small units
            // within 8S are hit by SmallHit regardless.
            if (t.Giant && Hydra.Flat(Foot(t), hitP) < 9f * S)
            {
                Hurt(t, Dmg(260), Vector3.zero);
                Smack(Aim(t), Vector3.down, 1.8f); Reel(t, Foot(t) - pos);
            }
            SmallHit(hitP, 8f * S, 420f, Vector3.up * 22f, 40);
            yield return Wait(0.35f);
            yield return Over(0.6f, sm.recoverStep);
            // The next strike waits a random 0.6 to 1.2 s.
            nextStrikeAt = Time.time + Random.Range(0.6f, 1.2f);
        }

        private IEnumerator LastSlamAndStomp(UnitRef v)
        {
            int side = handSide;                 // the hand that already holds him does the killing blow
            int other = 1 - side;
            bool two = ArmOk(other);
            var h0 = HandPos(side);
            var back = C + Vector3.up * (8f * S) - fwd * (3.5f * S);
            calls.Play(KaijuCue.OrgaRoar, C, 0.1f, 1f);
            // The held one is hauled back overhead, then thrown down in front.
            var un = new UnlatchScope { orga = this, side = side, other = other, two = two, h0 = h0, back = back, v = v };
            // The phase enumerator is stepped by hand so that each frame can stop the move once
            // the victim dies or is no longer held.
            var lift0 = Over(0.55f, un.WindUp);
            while (lift0.MoveNext())
            {
                if (v.unit == null || v.Dead || !ReferenceEquals(held, v)) yield break;
                yield return null;
            }
            roarK = 0f;
            // The throw targets a point 7.5S ahead, 1.8S above the ground.
            var front = OnGround(pos + fwd * (7.5f * S)) + Vector3.up * (1.8f * S);
            var b0 = HandPos(side);
            un.b0 = b0; un.front = front;
            var slam = Over(0.28f, un.Throw);
            while (slam.MoveNext())
            {
                if (v.unit == null || v.Dead || !ReferenceEquals(held, v)) yield break;
                yield return null;
            }
            // The killing slam.
            SlamImpact(v, side, 1.5f, Mathf.Min(0.08f, 0.38f - ultDealt), true);
            KaijuWorld.Scar(OnGround(front), 9f * S, true);
            Anime.ImpactFrames(OnGround(front), OrPal.Gold, 2, 0.07f);
            ScreenFx.Hitstop(0.2f, 0.03f);
            // The flex grip is released before Let drops the victim, and the stomp follows.
            if (ultFlex != null) { ultFlex.Ungrip(); ultFlex.Stop(); ultFlex = null; }
            Let(v, default, true);
            yield return Wait(0.12f);
            yield return Stomp(v);
        }
    }
}
