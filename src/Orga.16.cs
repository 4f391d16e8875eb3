using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Orga : MonoBehaviour, IKaiju, IBeamEvader, IClashRole, IClashSwatter
    {
        private IEnumerator Grab(UnitRef t)
        {
            // Stamped before any early exit, so the cooldown also counts grabs that miss or fail.
            lastGrab = Time.time;
            striking = true;
            headBusy = true;
            // Side 1 is preferred while that arm works; otherwise side 0 grabs.
            var side = ArmOk(1) ? 1 : 0; handSide = side;
            float sg = side == 0 ? -1f : 1f;
            bool titan = t.Giant;
            // Only giants test Wins; a grab on a smaller unit always counts as won.
            bool win = !titan || Wins(t);
            yield return Over(0.4f, delegate(float u, float lift)
            {
                u = Anime.RefinePrep(u);
                Anime.BodyLeanPitch(this, u);
                root.localPosition += RightV(side) * Anime.Wind(u, 0.9f, 0.1f);
                if (head != null)
                {
                    var f = Flat((t.unit != null && !t.Dead) ? Foot(t) : pos + fwd * (16f * S));
                    SetSkull((Quaternion.Slerp(headRest, Quaternion.LookRotation(f, Vector3.up), Anime.Ease(u)) * Quaternion.Euler(10f, 0f, 0f)));
                }
            });
            // The hand is emptied before the lunge, so the count checked after it reflects only
            // this grab.
            handful.Clear();
            var dir = Flat(Foot(t) - pos);
            // The lunge stops short of the foot by 7*S for giants and 3*S otherwise, clamped to
            // 2*S..12*S. With S = 1 and a giant 20 away, 13 becomes 12; a small unit 5 away gives
            // 2.
            float lungeDist = Mathf.Clamp(Hydra.Flat(Foot(t), pos) - (titan ? 7f : 3f) * S, 2f * S, 12f * S);
            float moved = 0f;
            SmallIn(Vector3.zero, 0f, caught, lid: 0);
            yield return Over(0.35f, delegate(float u, float lift)
            {
                u = Anime.Stretch(Anime.Precolor(u), 0.35f);
                Squat(1f - 0.34f * Anime.Prep(u, 0.3f) + 0.2f * Anime.Anticip(u));
                if (t.unit != null && !t.Dead)
                {
                    var d = dir * (lungeDist * Anime.StepPhase(u, overshoot: 0.2f));
                    var g = new Vector3(pos.x + d.x, OnGround(pos).y + lift, pos.z + d.z);
                    var hp = new Vector3(pos.x, hipRest.y, pos.z) + d * 0.06f - Vector3.up * ((2.3f - Anime.Stance(u)) * S) + Vector3.up * (u * 1.6f * S);
                    Reach(IK.Reach(hp, g, +1, HipR, ThighR, Vector3.up, 0.3f));
                    moved = d.magnitude;
                }
            });
            if (!titan)
            {
                fist[side] = 1f;
                // A non-giant grab that caught nothing ends in a short recovery instead of a
                // throw.
                if (handful.Count == 0) { yield return Recover(0.5f); yield break; }
                yield return Pitch(side);
                yield break;
            }
            // The order matters: the giant must still be alive and within 12*S, then win the
            // contest, and only then can Take be tried.
            if (t.unit == null || t.Dead || !Connects(t, 12f * S)) { yield return Recover(0.6f); yield break; }
            if (!win) { yield return ArmTorn(t, side); yield break; }
            // A failed Take floors the giant along the lunge direction instead of lifting it.
            if (!Take(t)) { Floor(t, dir, 10f); yield return Recover(0.6f); yield break; }
            Share(t, 0.15f);
            Smack(HandPos(side), dir, 1.4f);
            yield return Over(0.9f, delegate(float u, float lift)
            {
                u = Anime.Ease(u);
                Squat(1f - 0.05f * Anime.Drawn(u));
                BreathLung(1f + 0.24f * u);
                Reach(IK.Reach(C, hold.position, +1, HipR, ThighR, Vector3.up, 0.8f));
                Cradle(u, 0.55f);
                RovingEye(u);
                Anime.BodyLeanPitch(this, u);
            });
            yield return Over(0.6f, delegate(float u, float lift)
            {
                u = Anime.Drawn(u);
                BreathLung(1f + 0.06f * Anime.Precolor(u) - 0.3f * Anime.Ease(Anime.Phase(u, 0.55f, 0.65f)));
                Anime.BodyLeanPitch(this, u * 0.3f);
                Reach(IK.Reach(C, hold.position, +1, HipR, ThighR, Vector3.up, 0.8f));
            });
            roarK = 0f;
            // Only a second titan within 70*S turns the grab into a throw at it.
            var other = OtherTitan(t, 70f * S);
            if (other != null)
            {
                // Another titan stands close: throw the giant at it.
                Aim(other);
                yield return Over(0.35f, delegate(float u, float lift)
                {
                    u = Anime.Drawn(u);
                    Squat(1f - 0.05f * Anime.Precolor(u));
                    Reach(IK.Reach(C, hold.position, +1, HipR, ThighR, Vector3.up, 0.8f));
                    Cradle(u, 0.55f);
                    BreathLung(1f + 0.24f - 0.3f * u);
                    Anime.BodyLeanPitch(this, u);
                });
                // The thrown giant lands 3*S short of the other titan's foot, on the line from
                // this body.
                Hurl(t, OnGround(Foot(other) - Flat(Foot(other) - pos) * (3f * S)), 5f * S, 0.7f, 360f);
                StartCoroutine(Collide(other, Flat(Foot(other) - pos), 0.65f));
                yield return Recover(0.9f);
                yield break;
            }
            var top = Aim(t) + Vector3.up * (10f * S);
            var hold0 = HandPos(side) + Vector3.up * (2f * S);
            yield return Over(0.55f, delegate(float u, float lift)
            {
                u = Anime.Ease(u);
                Squat(1f - 0.1f * Anime.Drawn(u));
                var lower = hold0 + (top - hold0) * Anime.Phase(u, 0f, 0.3f);
                var raise = hold0 + (top - hold0) * Anime.Phase(u, 0.3f, 0.55f);
                var grip = Vector3.Lerp(lower, raise, Anime.Phase(u, 0.3f, 0.55f));
                Reach(IK.Reach(C, grip, +1, HipR, ThighR, Vector3.up, 0.75f));
                Hand(side).position = grip;
                RovingEye(u);
                BreathLung(1f + 0.22f * Anime.Precolor(u) - 0.35f * Anime.Ease(Anime.Phase(u, 0.5f, 0.65f)));
                Anime.BodyLeanPitch(this, 0.3f * u);
            });
            // If the other arm is unusable, the grabbing arm's side is used for both hand moves.
            var other2 = ArmOk(1 - side) ? 1 - side : side;
            yield return Over(0.45f, delegate(float u, float lift)
            {
                u = Anime.Ease(u);
                Hand(other2).position = Vector3.Lerp(HandPos(other2), hold0, u);
                Reach(IK.Reach(C, hold0, +1, HipR, ThighR, Vector3.up, 0.8f));
                Squat(1f - 0.12f * Anime.Precolor(u));
            });
            Smack(C + fwd * (7f * S) + Vector3.up * (3f * S), fwd, 2.6f);
            if (mutated[3]) RodanBlaze(C + fwd * (7f * S) + Vector3.up * (3f * S), 1.2f);
            Hurl(t, OnGround(pos + fwd * (30f * S)), 6f * S, 0.9f, 300f);
            yield return Recover(0.9f);
        }

        /// <summary>
        /// Charges a gravity bolt at the mouth, then sweeps it across the target and deals damage
        /// in timed ticks along the beam.
        /// </summary>
        private IEnumerator GravityBeams(UnitRef t)
        {
            lastGravity = Time.time;
            headBusy = true;
            // The bolt is built once and reused by later casts.
            if (gravBolt[0] == null) gravBolt[0] = new HyBolt(root);
            Titans.Warn(t, u, Mouth);
            yield return Over(1.1f, delegate(float u, float lift)
            {
                u = Titans.GatherPhase(u);
                var f = Flat(t.unit != null ? (Foot(t) - pos) : fwd);
                SetSkull((Quaternion.Slerp(headRest, Quaternion.LookRotation(f, Vector3.up), Anime.Ease(u)) * Quaternion.Euler(18f * u, Anime.Wave(u, 4f, 1), 0f)));
                BreathLung(1f + 0.04f * Anime.Precolor(u));
                gravBolt[0].Charge(u);
            });
            // If the target died during the charge, the move ends before the sweep.
            if (t.unit == null || t.Dead) yield break;
            var evader = Titans.Evader(t);
            // The sweep runs 12*S across the target, from its left side to its right side.
            var sweep0 = Aim(t) - right * (6f * S);
            var sweep1 = Aim(t) + right * (6f * S);
            float hurtT = 0f;
            yield return Over(1.6f, delegate(float u, float lift)
            {
                u = Anime.Ease(u);
                var dip = Anime.Anticip(u) * (1f - Anime.Phase(u, 0.75f, 1f));
                Squat(1f - 0.04f * dip);
                Titans.Fire(GuideBeam(Aim(t), fwd), u, evader, gravBolt[0]);
                BreathLung(1f + 0.04f * Anime.Precolor(u) - 0.3f * Anime.Ease(Anime.Wave(u, 3.3f, 1)));
                RovingEye(u);
                var hd = GuideBeam(Vector3.Lerp(sweep0, sweep1, u), fwd);
                Anime.BodyLeanPitch(this, u);
                var len = (hd - Mouth).magnitude;
                hurtT -= Time.deltaTime;
                // A beam shorter than 0.01 is switched off, so a near-zero vector is never
                // normalized.
                if (len > 0.01f)
                {
                    gravBolt[0].Active(Mouth, (hd - Mouth).normalized, len, 2.1f * S, u * 2.5f, Pal.Glow, BePal.Esca, 1f);
                    // Damage comes every 0.14 s rather than every frame, which gives about 12
                    // ticks over the 1.6 s sweep.
                    if (hurtT <= 0f) { hurtT = 0.14f; Titans.Seek(hd, 3.2f * S, new List<UnitRef>(), 1f, u, false); }
                }
                else gravBolt[0].Off();
            });
            gravBolt[0].Off();
            yield return Recover(0.6f);
        }

        /// <summary>
        /// A one-armed overhead blow on v. k scales the impact effects, and share, when positive,
        /// is dealt as ultimate damage.
        /// </summary>
        private IEnumerator Hammer(UnitRef v, float k, float share)
        {
            // A random side is picked, and it swaps to the other arm if that one is unusable.
            int side = Random.value < 0.5f ? 0 : 1; if (!ArmOk(side)) side = 1 - side;
            bool both = ArmOk(0) && ArmOk(1) && Random.value < 0.4f;
            float sg = side == 0 ? -1f : 1f;
            var at = Aim(v);
            yield return Over(0.32f, delegate(float u, float lift)
            {
                u = Anime.Stretch(Anime.Precolor(u), 0.32f);
                var hh = hipRest + Vector3.up * ((1.1f * Anime.Stance(u) + 0.3f * Anime.Prep(u, 0.6f)) * S);
                Hand(side).position = hh + Vector3.up * (4.1f * Anime.Prep(u, 0.7f) * S) + fwd * (1.8f * Anime.Prep(u, 0.9f) * S) + RightV(side) * sg * (0.6f * Anime.Prep(u, 0.8f) * S);
                var bh = hipRest + Vector3.up * ((lift + 0.18f) * Anime.Stance(u));
                Reach(IK.Reach(hipRest, hh, +1, HipR, ThighR, Vector3.up, 0.2f), IK.Reach(bh, bh - Vector3.up * (shinLen * .9f) * S, 1, ShinR, ShinR, Vector3.up));
                Squat(1f - 0.1f * Anime.Prep(u, 0.7f) - 0.12f * Anime.Strike(u));
            });
            yield return Over(0.14f, delegate(float u, float lift)
            {
                u = Anime.Ease(u);
                Anime.BodyLeanPitch(this, u);
                var hh = hipRest + Vector3.up * (1.1f * Anime.Stance(u) * S);
                Hand(side).position = Vector3.Lerp(hh + Vector3.up * (6.3f * S) + fwd * (1.8f * S) + RightV(side) * sg * (0.6f * S), at + Vector3.up * (2.6f * S), u);
                var bh = hipRest + Vector3.up * ((lift + 0.18f) * Anime.Stance(u));
                Reach(IK.Reach(hipRest, Hand(side).position, +1, HipR, ThighR, Vector3.up, 0.2f), IK.Reach(bh, bh - Vector3.up * (shinLen * .9f) * S, 1, ShinR, ShinR, Vector3.up));
                Squat(1f - 0.22f + 0.4f * Anime.Strike(u));
            });
            Smack(at, Vector3.down, 1.8f * k); Thud(OnGround(at), 1.6f * k); Kick(Vector3.down, 0.9f);
            if (v.unit != null && !v.Dead)
            {
                // ultDealt adds up the shares dealt here, and the cap on the final slam's share
                // reads it.
                if (share > 0f) { Ultimate.Wound(this, u, v, share, 0f, Vector3.zero, false); ultDealt += share; }
                var fl = BodyFlex.On(v, 0.8f); if (fl != null) fl.Jolt(Vector3.down, 1.2f);
                KaijuOps.Reel(v, Flat(at - pos)); KaijuOps.Cry(v, at, 0.8f);
            }
            ScreenFx.Hitstop(0.08f, 0.05f);
            yield return Over(0.12f, delegate(float u, float lift)
            {
                u = Anime.Ease(u);
                Hand(side).position = Vector3.Lerp(at + Vector3.up * (2.6f * S), hipRest + Vector3.up * (1.5f * S) + fwd * (14f * S) + RightV(side) * sg * (5f * S), u);
                Squat(1f - 0.34f + 0.34f * u);
                Reach(IK.Reach(hipRest, Hand(side).position, +1, HipR, ThighR, Vector3.up, 0.2f));
            });
        }
        /// <summary>
        /// A two-fisted slam that tracks the target during the windup, then locks the impact point.
        /// </summary>
        private IEnumerator Hammerfist(UnitRef t)
        {
            calls.Play(KaijuCue.OrgaGrunt, C, level: 1.5f, pitch: 0.9f);
            lastHammer = Time.time;
            striking = true;
            headBusy = true;
            var target0 = Foot(t);
            yield return Over(0.75f, delegate(float u, float lift)
            {
                u = Anime.RefinePrep(u);
                // The aim closes 10% of the remaining gap per frame, scaled by the curve, so it
                // trails a moving target rather than snapping to it.
                target0 += Flat(Foot(t) - target0) * (0.1f * Anime.Precolor(u));
                Anime.BodyLeanPitch(this, u);
                var hx = C + fwd * (2.2f * Anime.Drawn(u) * S) + Vector3.up * ((7f - 0.9f * Anime.Drawn(u)) * S);
                Hand(0).position = hx + RightV(0) * (0.6f * S);
                Hand(1).position = hx + RightV(1) * (0.6f * S);
                Squat(1f - 0.2f * Anime.Drawn(u) + 0.2f * Anime.Strike(u));
                RovingEye(u);
            });
            yield return Wait(0.12f);
            // Land on the titan's feet if it is near; else at full reach toward them.
            var hitP = OnGround(pos + Flat(target0 - pos) * Mathf.Min(Hydra.Flat(target0, pos), 9f * S));
            yield return Over(0.2f, delegate(float u, float lift)
            {
                u = Anime.Stretch(Anime.Precolor(u), 0.35f);
                // The fists hang 20*S above the impact point and fall only in the last 30% of the
                // phase.
                var vel = (hitP + Vector3.up * (1.2f * S)) + Vector3.up * ((20f) * S) * (1f - Anime.Ease(Anime.Phase(u, 0.7f, 1f)));
                Hand(0).position += vel - Hand(0).position; Hand(1).position += vel - Hand(1).position;
                Anime.BodyLeanPitch(this, u);
            });
            sagVel = sagVel - 2.6f * S;
            Kick(Vector3.down + fwd * 0.4f, 1.8f);
            Fx3D.DustBlast(hitP, 7f * S * Titans.Smoke);
            VfxKit.Impact(hitP, Vector3.down * 20f, 3.2f * S, GroundHit.Crash);
            Fx.GroundCrack(hitP, Vector3.up, 7f * S);
            Fx.Ring(hitP + Vector3.up * 0.4f, Fx.Rot(Vector3.up, fwd), 1f * S, 16f * S, 0.55f, Pal.A(BePal.Dust, 0.8f));
            Fx.Debris(hitP + Vector3.up, BePal.Granite, 16);
            Fx3D.Pebbles(hitP, Vector3.up, BePal.Granite, 12, 0.4f * S);
            Fx.Blast(hitP, 11f * S, 14f);
            ScreenFx.Shake(2f, 0.45f); ScreenFx.Hitstop(0.12f, 0.05f);
            if (mutated[3]) RodanBlaze(hitP + Vector3.up * (1f * S), 1.3f);
            // Only a giant whose foot is within 9*S of the impact takes the 260 hit. Small units
            // are handled by SmallHit whatever their distance.
            if (t.Giant && Hydra.Flat(Foot(t), hitP) < 9f * S)
            {
                Hurt(t, Dmg(260), Vector3.zero);
                Smack(Aim(t), Vector3.down, 1.8f); Reel(t, Foot(t) - pos);
            }
            SmallHit(hitP, 8f * S, 420f, Vector3.up * 22f, 40);
            yield return Wait(0.35f);
            yield return Over(0.6f, delegate(float u, float lift)
            {
                u = Anime.Drawn(u);
                Anime.BodyLeanPitch(this, u * 0.3f);
            });
            // The next strike may start 0.6 to 1.2 s after this move ends.
            nextStrikeAt = Time.time + Random.Range(0.6f, 1.2f);
        }

        /// <summary>
        /// Finishing move on the held victim: lift, slam in front, release, then stomp.
        /// </summary>
        private IEnumerator LastSlamAndStomp(UnitRef v)
        {
            int side = handSide;                 // the hand that already holds him does the killing blow
            int other = 1 - side;
            // When the other arm works, both hands follow the held one through the lift and the
            // slam.
            bool two = ArmOk(other);
            var h0 = HandPos(side);
            var back = C + Vector3.up * (8f * S) - fwd * (3.5f * S);
            calls.Play(KaijuCue.OrgaRoar, C, level: 0.1f, pitch: 1f);
            var lift0 = Over(0.55f, delegate(float u, float lift)
            {
                u = Anime.Stretch(Anime.Precolor(u), 0.18f);
                Hand(side).position = Vector3.Lerp(h0, back, Anime.Ease(u));
                if (two) Hand(other).position = Vector3.Lerp(HandPos(other), back, Anime.Ease(u));
                BreathLung(1f + 0.25f * u);
                Anime.BodyLeanPitch(this, -0.25f * u);
                Squat(1f - 0.1f * Anime.Stretch(u, 0.5f));
                RovingEye(u);
            });
            // Stepping the animation by hand lets each frame check that the victim still lives and
            // is still the one held. If either check fails, the move ends before the slam, so no
            // impact lands on a dropped or dead unit.
            while (lift0.MoveNext())
            {
                if (v.unit == null || v.Dead || !ReferenceEquals(held, v)) yield break;
                yield return null;
            }
            roarK = 0f;
            var front = OnGround(pos + fwd * (7.5f * S)) + Vector3.up * (1.8f * S);
            var b0 = HandPos(side);
            var slam = Over(0.28f, delegate(float u, float lift)
            {
                u = Anime.Ease(u);
                Hand(side).position = Vector3.Lerp(b0, front, u);
                if (two) Hand(other).position = Vector3.Lerp(HandPos(other), front, u);
                BreathLung(1f - 0.3f * u * Anime.Drawn(u));
                Squat(1f - 0.1f * Anime.Stretch(Anime.Ease(u), 0.5f));
                RovingEye(u);
                Anime.BodyLeanPitch(this, u);
            });
            // Same per-frame guard as the lift. Only a slam that runs to its end reaches
            // SlamImpact.
            while (slam.MoveNext())
            {
                if (v.unit == null || v.Dead || !ReferenceEquals(held, v)) yield break;
                yield return null;
            }
            // The killing slam.
            SlamImpact(v, side, intensity: 1.5f, ult: Mathf.Min(0.08f, 0.38f - ultDealt), scar: true);
            KaijuWorld.Scar(OnGround(front), 9f * S, inferno: true);
            Anime.ImpactFrames(OnGround(front), OrPal.Gold, 2, 0.07f);
            ScreenFx.Hitstop(0.2f, 0.03f);
            // The flex is released and cleared before Let hands the victim back, so nothing keeps
            // gripping a released unit.
            if (ultFlex != null) { ultFlex.Ungrip(); ultFlex.Stop(); ultFlex = null; }
            Let(v, default, true);
            yield return Wait(0.12f);
            yield return Stomp(v);
        }
    }
}
