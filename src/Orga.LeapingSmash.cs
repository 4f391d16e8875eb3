/*
 * Coroutines for Orga's leaping smash, hand throw, alternating punch and rampage ultimate. Each
 * coroutine yields `Over` tweens whose callbacks set shared pose fields every frame (`armAim`,
 * `armW`, `lean`, `tuck`, `roarK`, `eyeGlow`, tail values), with effects, damage and knockback
 * calls placed between the tweens. `LeapingSmash` works out a ballistic jump and integrates it
 * frame by frame, then branches on whether the target is a giant and whether Orga won the contest.
 * `Rampage` steps its roar by hand so a clash can take over mid-roar, and otherwise chains charge,
 * seize, slams and triumph.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FennoVio
{
    /// <summary>The Kaiju Orga: leaps, throws, punches and a rampage
    /// ultimate.</summary>
    internal partial class Orga : MonoBehaviour,
        IKaiju, IBeamEvader, IClashRole, IClashSwatter
    {
        /// <summary>A leaping smash: a roar, a ballistic jump at the target
        /// and a ground slam. A giant target is then knocked aside, hurled
        /// after a quake, or met with a charged punch.</summary>
        private IEnumerator LeapingSmash(UnitRef t)
        {
            calls.Play(KaijuCue.OrgaRoar, C, 3f, 0.9f);
            lastLeap = Time.time;
            striking = true;
            headBusy = true;
            bool big = t.Giant;
            // `halt` is true for any non-giant target, or when `Wins(t)` says Orga beats the
            // giant; a giant Orga loses to makes it overshoot and tumble instead.
            bool halt = !big || Wins(t);
            // Only a giant that Orga beats can roll a glide, on a 50% chance; a glide lands
            // farther back and ends in `ChargedPunch` rather than the hurl.
            bool glide = big && halt && UnityEngine.Random.value < 0.5f;
            // Crouch, leap, slide to a stop: the pounce's shared state.
            var pm = new PounceMove { owner = this, t = t };
            // Point each step delegate at the pounce's own method, so the tween lambdas and the
            // slide after landing call through `pm`.
            pm.crouchStep = pm.Crouch; pm.leapStep = pm.Leap; pm.slideStep = pm.Slide; pm.pinStep = pm.Pin;
            yield return Over(0.75f, (tw, k) =>
            {
                pm.crouchStep(tw, k);
                roarK = Fx.SS(0.22f, 0.4f, tw);
                eyeGlow = Mathf.Max(eyeGlow, 1f + Fx.SS(0.2f, 0.45f, tw));
            });
            Vector3 from = pos;
            // The landing point sits short of the target's foot along the line from Orga. With S=1
            // that is 8 units for a glide, 5.5 for another giant and 2 for a small target.
            Vector3 land = Foot(t) - Flat(Foot(t) - pos)
                * ((big ? (glide ? 8.0f : 5.5f) : 2f) * S);
            // After a lost contest, Orga aims 1.5*S past the target instead, overshooting it.
            if (!halt && big) land = Foot(t) + Flat(Foot(t) - pos) * (1.5f * S);
            float d = Hydra.Flat(land, from);
            Vector3 jumpDir = Flat(land - from);
            float grav = 34f * S;
            // The apex height grows with distance but is clamped to 6S..11S; with S=1 and d=20 it
            // is 4.5+3.6=8.1.
            float rise = Mathf.Clamp(4.5f * S + d * 0.18f, 6f * S, 11f * S);
            // From v² = 2·g·h, `vz` reaches exactly `rise`, and `air` is the time up and back
            // down. `across` covers `d` in that time: S=1, rise 8.1 gives vz≈23.5, air≈1.38 and
            // across≈14.5 for d=20.
            float vz = Mathf.Sqrt(2f * grav * rise);
            float air = 2f * vz / grav;
            float across = d / air;
            pm.jumpDir = jumpDir; pm.across = across;
            Fx3D.DustBlast(OnGround(pos), 4.5f * S * Titans.Smoke);
            Fx.GroundCrack(OnGround(pos), Vector3.up, 5f * S);
            Fx3D.Pebbles(OnGround(pos), -jumpDir + Vector3.up, 12, 10f, 0.35f * S);
            ScreenFx.Shake(1.2f, 0.25f);
            yield return Over(0.12f, (tw, k) => tuck = tw);
            Kick(jumpDir + Vector3.up, -1.2f);
            float at = 0f, vel = vz;
            float dust = 0f;
            bool shown = false;
            tuck = 1f;
            // The 1.2×air cap ends the flight even if per-frame integration drifts; the normal
            // exit is the landing check at the bottom of the loop.
            while (at < air * 1.2f)
            {
                float dt = Time.deltaTime;
                at += dt;
                vel -= grav * dt;
                // Clamped at zero so the body never sinks below the ground during the fall.
                lift = Mathf.Max(0f, lift + vel * dt);
                MoveBy(jumpDir * (across * dt), true);
                float arc = Mathf.Clamp01(at / air);
                TurnTo(Foot(t), 140f, dt);
                // The pitch follows the flight-path angle, negative while rising and positive
                // while falling, scaled by 0.45 and kept within -22..30 degrees.
                pitch = Mathf.Clamp(Mathf.Atan2(-vel, across)
                    * Mathf.Rad2Deg * 0.45f, -22f, 30f);
                lean = Mathf.Lerp(12f, 30f, arc);
                crouch = -0.2f;
                tailLift = Mathf.Lerp(-25f, 25f, arc);
                tailStiff = 0.3f;
                //arms thrown wide on the rise, then snapping shut in front
                //for the landing
                float open = Fx.SS(0f, 0.45f, arc);
                float wrap = Fx.SS(0.7f, 1f, arc);
                for (int i = 0; i < 2; i++)
                {
                    float sd = i == 0 ? -1f : 1f;
                    Vector3 thrown = C + (Vector3.up * 7.2f + right * (sd * 1.1f)
                        - fwd * 1.2f) * S;
                    Vector3 wrapped = C + (fwd * 5.5f - Vector3.up * 3f
                        + right * (sd * 1.2f)) * S;
                    // Blend first from a pose behind the shoulder to the thrown-up pose by `open`,
                    // then toward the wrapped landing pose by `wrap`.
                    armAim[i] = Vector3.Lerp(Vector3.Lerp(Shoulder(i)
                        + (-fwd * 2f + Vector3.up * 1f) * S, thrown, open),
                        wrapped, wrap);
                    armW[i] = ArmOk(i) ? 1f : 0f;
                    armSnap[i] = wrap;
                }
                // The roar fires once past 35% of the arc and is silenced after 65%; jaw and head
                // look follow `roarK`.
                if (!shown && arc > 0.35f)
                {
                    shown = true;
                    roarK = 1f;
                }
                if (arc > 0.65f) roarK = 0f;
                jawWant = roarK > 0f ? 1f : 0.45f;
                headLook = roarK > 0f ? HeadPos + Vector3.up * (8f * S)
                    + fwd * (8f * S) : Aim(t);
                // Only a won, non-glide giant contest reaches for the target in mid-air.
                if (big && halt && !glide && t.unit != null) Reach(t, arc);
                //a rain of grit off the body as it climbs
                dust -= dt;
                // A dust puff every 0.08 s, and only while higher than 3*S.
                if (dust <= 0f && lift > 3f * S)
                {
                    dust = 0.08f;
                    Fx3D.Puff(C, UnityEngine.Random.insideUnitSphere,
                        0.8f * S, 2.4f * S, 0.5f, Pal.A(BePal.Dust, 0.35f),
                        Pal.A(BePal.DustDark, 0f));
                }
                if (lift <= 0f && vel < 0f) break;
                yield return null;
            }
            // Reset explicitly, since the loop can end on the time cap with `lift` still above
            // zero.
            lift = 0f;
            tuck = 0f;
            // The impact point is 4*S ahead of Orga, where the planted arms and all landing
            // effects are placed.
            Vector3 ground = OnGround(pos + fwd * (4f * S));
            Kick(Vector3.down + jumpDir * 0.6f, 2.4f);
            sagVel -= 4.2f * S;
            crouch = 1.5f;
            lean = 46f;
            pitch = 8f;
            //arms planted at the point of impact
            for (int i = 0; i < 2; i++)
            {
                armAim[i] = ground + Vector3.up * (1.2f * S)
                    + right * ((i == 0 ? -1.2f : 1.2f) * S);
                armW[i] = ArmOk(i) ? 1f : 0f;
            }
            Fx3D.DustBlast(ground, 9f * S * Titans.Smoke);
            VfxKit.Impact(ground, Vector3.down * 30f, 4.4f * S,
                GroundHit.Crash);
            Fx.GroundCrack(ground, Vector3.up, 11f * S);
            Fx.Ring(ground + Vector3.up * 0.4f, Fx.Rot(Vector3.up, fwd), 1f * S,
                24f * S, 0.7f, Pal.A(BePal.Dust, 0.85f));
            Fx.Debris(ground + Vector3.up, 24, 20f);
            Fx.Blast(ground, 14f * S, 18f);
            Sfx.Cue(KaijuCue.HugeImpact, ground, 1f);
            ScreenFx.Shake(3f, 0.6f);
            ScreenFx.Hitstop(0.16f, 0.05f);
            // The slide starts at half the airborne speed and dies away to rest.
            pm.carry = across * 0.5f;
            pm.slid = 0f;
            yield return Over(0.45f, pm.slideStep);
            Vector3 slam = ground;
            if (mutated[3])
                RodanBlaze(slam + Vector3.up * S, 1.6f);
            //the landing shockwave
            SmallHit(slam, 11f * S, 520f, Vector3.up * 26f, 60);
            // A non-giant, missing or dead target ends the move after the shockwave with a plain
            // recovery.
            if (!(big && t.unit != null && !t.Dead))
            {
                yield return Recover(0.8f);
                yield break;
            }
            // Reached only for a living giant that Orga lost to, so the target leaps sideways 9*S
            // to a random side and Orga tumbles.
            if (!halt)
            {
                //lost the contest: the target steps aside and Orga tumbles
                Leap(t, right * ((UnityEngine.Random.value < 0.5f ? -1f : 1f)
                    * 9f * S) - fwd * (3f * S), 0.5f);
                yield return Tumble(fwd, 16f * S);
                LoseShare(0.15f);
                yield break;
            }
            // Won on the ground without a glide: share damage, smack, then floor nearby giants and
            // hurl the target.
            if (!glide)
            {
                //won on the ground: floor the giants nearby and hurl the target
                Share(t, 0.15f);
                Smack(Aim(t), Vector3.down, 2.4f);
                Vector3 toT = Flat(Foot(t) - pos);
                yield return Over(0.35f, (tw, k) =>
                {
                    roarK = 1f * (1f - tw);
                    eyeGlow = 1f + 0.6f * (1f - tw);
                });
                foreach (UnitRef other in Game.Units)
                {
                    // Skips null, the target itself, Orga's own unit, missing or dead units,
                    // non-giants, non-enemies and anything farther than 20*S from the slam.
                    if (other == null || other == t || other == u
                        || other.unit == null || other.Dead || !other.Giant
                        || !u.IsEnemyOf(other)
                        || Hydra.Flat(Foot(other), slam) > 20f * S) continue;
                    Vector3 away = Flat(Foot(other) - slam);
                    Floor(other, away, 14f);
                    Shove(other, away, 10f * S, 0.8f, false);
                }
                // Hurl the target to a ground point 16*S beyond it, along the line from Orga.
                Hurl(t, OnGround(Foot(t) + toT * (16f * S)), 12f * S, 1.1f, 720f);
                // `KeepDown` runs as its own coroutine, so it runs alongside the recovery rather
                // than before it.
                StartCoroutine(KeepDown(t, 1.2f, 4.5f));
                yield return Recover(1f);
                yield break;
            }
            // The glide branch always ends here.
            yield return ChargedPunch(t);
        }
        /// <summary>Wind up one arm and pitch everything held in the hand
        /// toward the crowd.</summary>
        private IEnumerator Pitch(int side)
        {
            // The throw target comes from `CrowdPoint`, searched around a spot 40*S ahead.
            Vector3 aim = CrowdPoint(pos + fwd * (40f * S), 60f * S);
            float sg = side == 0 ? -1f : 1f;
            // Wind-up: the fist closes as the arm rises behind the shoulder and the body crouches.
            yield return Over(0.55f, (tw, k) =>
            {
                fist[side] = tw;
                armAim[side] = C + (Vector3.up * 7.5f + right * (sg * 1.8f)
                    - fwd * 2.5f) * S;
                armW[side] = 1f;
                crouch += 0.5f * k;
            });
            yield return Over(0.2f, (tw, k) =>
            {
                // The fist opens fully within the first third of the release (1 - tw·3 hits 0 at
                // tw = 1/3).
                fist[side] = Mathf.Max(0f, 1f - tw * 3f);
                armAim[side] = C + (Vector3.up * (7.5f + 3.5f * tw)
                    + right * (sg * (1.8f + 0.3f * tw)) - fwd * 1.5f) * S;
                armW[side] = 1f;
                // After 70% of the release the crouch drops quickly, giving the throwing snap.
                if (tw > 0.7f) crouch -= k * 3f;
                crouch += 0.5f * k;
            });
            Vector3 pit = HandPos(side);
            //everyone in the hand is thrown
            List<UnitRef> held = new List<UnitRef>(handful);
            handful.Clear();
            fist[side] = 0f;
            // `rise` is a horizontal distance. The speed is √(d·9.81)·1.05 clamped to 16..60, so
            // d=100 gives ≈32.9.
            float rise = Hydra.Flat(aim, pit);
            float vel = Mathf.Clamp(
                Mathf.Sqrt(Mathf.Max(1f, rise) * 9.81f) * 1.05f, 16f, 60f);
            for (int i = 0; i < held.Count; i++)
            {
                UnitRef h = held[i];
                if (h.unit == null) continue;
                // Each thrown unit gets its own random scatter within 3*S of the aim; the vertical
                // part is dropped before normalising.
                Vector3 dir = aim + UnityEngine.Random.insideUnitSphere
                    * (3f * S) - pit;
                dir.y = 0f;
                // The launch vector is 0.75 of the speed forward and 0.6 upward.
                Vector3 vec = dir.normalized * vel * 0.75f + Vector3.up * vel * 0.6f;
                Hydra.Fling(h, vec);
                HyFall.Throw(this, h, Dmg(220f), held);
            }
            ScreenFx.Shake(0.6f, 0.2f);
            yield return Recover(0.6f);
        }
        /// <summary>A single overhead punch with alternating arms; a giant
        /// in reach is hurt and shoved back.</summary>
        private IEnumerator Punch(UnitRef t)
        {
            calls.Play(KaijuCue.OrgaGrunt, C, 2.5f, 0.8f);
            // Use `punchSide` if that arm works, else the other. `punchSide` flips either way, so
            // the next punch starts from the other arm.
            int side = ArmOk(punchSide) ? punchSide : 1 - punchSide;
            punchSide = 1 - punchSide;
            float sg = side == 0 ? -1f : 1f;
            striking = true;
            headBusy = true;
            // The wide haymaker: wound back, then swung through.
            var hm = new HaymakerMove { owner = this, side = side, sg = sg, aimAt = Foot(t) };
            yield return Over(0.5f, (tw, k) =>
            {
                hm.WindUp(tw, k);
                roarK = Fx.SS(0.22f, 0.4f, tw);
                eyeGlow = Mathf.Max(eyeGlow, 1f + Fx.SS(0.2f, 0.45f, tw));
                lean = Mathf.Lerp(5f, 34f, tw);
                tuck = Fx.SS(0.5f, 1f, tw);
                tailLift = Mathf.Lerp(-20f, 25f, tw);
                tailStiff = Mathf.Lerp(0.25f, 0.65f, tw);
                armW[side] = Mathf.Max(armW[side], tw);
                armAim[side] = C + (Vector3.up * (7.5f + 5.5f * tw)
                    - fwd * (2f + 1.5f * tw)) * S;
            });
            // The strike point is fixed here, at the end of the wind-up, and reused for the swing
            // and the follow-through pose.
            Vector3 at = StrikeAt(t, 0f);
            sagVel -= 1.2f * S;
            armSnap[side] = 1f;
            hm.aimAt = at;
            yield return Over(0.16f, (tw, k) =>
            {
                hm.Swing(tw, k);
                lean = Mathf.Lerp(34f, 52f, tw);
                tuck = Mathf.Lerp(1f, 0.5f, tw);
                tailStiff = Mathf.Lerp(0.65f, 0.15f, tw);
                if (t.unit != null)
                    headLook = HeadPos + Flat(t.unit.transform.position - C)
                        * (80f * S) + Vector3.up * (14f * S);
                // For a giant the fist drives to just above its foot; otherwise the arm eases
                // toward a point above the head at a rate of 6 per second.
                armAim[side] = t.Giant
                    ? Foot(t) + Vector3.up * (2.5f * S) + right * (sg * 1.5f * S)
                    : Vector3.Lerp(armAim[side],
                        HeadPos + Vector3.up * (4.5f * S), Time.deltaTime * 6f);
            });
            Vector3 grip = HandPos(side);
            // Damage, nudge and burst happen only for a giant that `Connects` within 11*S; the
            // `SmallHit` below runs on every punch.
            if (t.Giant && Connects(t, 11f * S))
            {
                //a giant in reach takes the full blow
                Hurt(t, Dmg(150f), Vector3.zero);
                Nudge(t, Flat(Foot(t) - pos) * (3.2f * S));
                Smack(grip, fwd, 1.4f);
                RodanBurst(t, grip);
            }
            SmallHit(grip, 3.2f * S, 260f, fwd * 26f + Vector3.up * 12f, 32);
            ScreenFx.Shake(0.9f, 0.15f);
            Kick(-fwd, 0.6f);
            armSnap[side] = 0f;
            yield return Over(0.55f, (tw, k) =>
            {
                roarK = Fx.SS(0.4f, 0.55f, tw) * (1f - tw);
                eyeGlow = 1f + roarK;
                lean = Mathf.Lerp(30f, 0f, Fx.SS(0f, 0.7f, tw));
                tuck = 0f;
                tailStiff = 0.15f;
                tailLift = 0f;
                armAim[side] = at - right * (sg * 1.5f * S);
            });
            // The next strike becomes possible 0.4 to 0.9 s from now.
            nextStrikeAt = Time.time + UnityEngine.Random.Range(0.4f, 0.9f);
        }
        /// <summary>Ultimate: a roar that can be clashed, then a charge,
        /// seize and slams on a victim, ending in a triumph.</summary>
        private IEnumerator Rampage(UnitRef v)
        {
            ultOn = true;
            ultUsed = true;
            ultDealt = 0f;
            Ultimate.Ward(u, 30f);
            headBusy = true;
            ultCast = Ultimate.Begin(u, this, OrPal.Gold, OrPal.GoldHot,
                "Primal Rampage", null);
            ultCast.role = this;
            //freeze look target: the victim who was there when it started
            Vector3 lookAt = v != null && v.unit != null
                ? Aim(v) : C + fwd * (20f * S);
            // The fists pound the ground once, then the body rises into the roar. The roar is
            // stepped by hand rather than yielded, so the clash check runs between every frame of
            // it.
            var pd = new PoundScope { orga = this, v = v, lookAt = lookAt };
            // Built as an enumerator and not yielded, so each frame of it can be advanced by the
            // loop below.
            IEnumerator roar = Over(1.2f, pd.Pound);
            //a clash cuts the roar short and takes over the rest of the move
            while (roar.MoveNext())
            {
                if (ultCast.clash != null) break;
                yield return null;
            }
            roarK = 0f;
            // The clash path hands the rest of the move to `RampageClashed` and returns before
            // `Ultimate.End`, `Triumph` and `UltDone` here.
            if (ultCast.clash != null)
            {
                yield return RampageClashed(ultCast);
                yield break;
            }
            Ultimate.End(ultCast);
            Combat.Steadfast(u, 20f);
            //pick a new victim if the first can no longer be lifted
            if (v == null || v.unit == null || v.Dead || !Liftable(v))
                v = Victim();
            //with no victim, fall back to what is already in hand
            if (v == null)
            {
                yield return Fistful();
            }
            else
            {
                yield return Charge(v, 4f);
                if (v.unit != null && !v.Dead)
                {
                    // `Seize` reports through the `Set` callback, and `got` is read only after the
                    // seize coroutine completes.
                    var outcome = new Outcome();
                    yield return Seize(v, outcome.Set);
                    if (outcome.got)
                    {
                        yield return Slams(v, 5);
                        //a victim still held after the slams gets the finisher
                        if (held == v) yield return LastSlamAndStomp(v);
                    }
                    else yield return Pummel(v);
                }
            }
            // Both the no-victim and victim paths end here with the triumph and `UltDone`.
            yield return Triumph();
            UltDone();
        }
    }
}
