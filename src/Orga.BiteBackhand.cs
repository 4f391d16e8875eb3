/*
 * Attack routines for Orga, each a coroutine that runs phase by phase. Most phases are an Over
 * call with a duration and a per-frame step. That step usually calls a method of a small move
 * object (TearMove, BeamMove, BiteMove and so on) built fresh for each attack to hold that
 * attack's state, and also writes her pose fields such as twist, crouch, armAim, fist and
 * headLook. Between phases the routines recheck whether the target still exists and is alive, and
 * may stop early with yield break. Bite hands its catch to Devour, ShakeTitan or ShakeAndFling,
 * Backhand can hand off to Swung, and most of the attacks end in Recover or Reel.
 */
namespace FennoVio
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using UnityEngine;
    using Random = UnityEngine.Random;

    internal partial class Orga : MonoBehaviour, IKaiju, IBeamEvader, IClashRole, IClashSwatter
    {
        private System.Collections.IEnumerator ArmTorn(UnitRef t, int side)
        {
            // Bid's result is kept so that Unbid runs at the end only when Bid returned true.
            var bid = Bid(t);
            var hand = HandPos(side);
            // The held arm trembles in the foe's grip while she roars and backs off.
            var tm = new TearMove { owner = this, t = t, side = side, bid = bid };
            Fx.Clash(hand, fwd, true); Fx.Ring(hand, Fx.Rot(fwd, Vector3.up), 1f * S, 18f * S, 0.4f, Pal.A(Color.white, 0.8f));
            Fx.Blast(hand, 10f * S, 8f); ScreenFx.Shake(1.6f, 0.3f); ScreenFx.Hitstop(0.12f, 0.05f);
            // roarK is zeroed inside every step of the 1.3-second tear and once more after it, so
            // it stays at zero through the whole phase and at its end.
            yield return Over(1.3f, (k, w) => { tm.Tear(k, w); roarK = 0f; });
            roarK = 0f;
            // The gore lands 34*S from the target's foot, along the flat direction from Orga to
            // that foot turned by a random yaw of up to 60 degrees either way, then snapped onto
            // the ground.
            var gore = OnGround(Foot(t) + Quaternion.Euler(0, Random.Range(-60f, 60f), 0) * Flat(Foot(t) - pos) * (34f * S));
            // Side 0 passes 4 to TearOff and side 1 passes 5.
            TearOff(side == 0 ? 4 : 5, gore, 1.1f);
            if (bid) Unbid(t);
            LoseShare(0.15f);
            Smack(Shoulder(side), -fwd, 2.2f);
            yield return Reel(-fwd);
        }

        private System.Collections.IEnumerator AtomicBreath(UnitRef t)
        {
            calls.Play(KaijuCue.OrgaRoar, C, 3f, 0.8f); lastBreath = Time.time; headBusy = true;
            // The beam object is built on first use and reused by every later breath.
            if (breathBeam == null) breathBeam = new BeBeam(root);
            Titans.Warn(t, u, Mouth);
            // The breath gathers, then runs to where the target stood at the flash.
            var bm = new BeamMove { owner = this, t = t, at = Aim(t) };
            bm.firstStep = bm.Charge; bm.secondStep = bm.Fire;
            // The charge lasts 2.2 seconds with the head following the target every frame, while
            // bm.at still holds the aim taken before the charge.
            yield return Over(2.2f, (k, w) => { bm.firstStep(k, w); headLook = Aim(t); });
            // If the target vanished or died during the charge, the breath ends here with no fire
            // phase.
            if (t.unit == null || t.Dead) yield break;
            var at = Aim(t);
            var evader = Titans.Evader(t);
            // A turner is sought only when no evader was found, only t.levi can be one, and only
            // if its TurnBeam call returns true for this unit and mouth.
            var turner = evader == null && t.levi != null && t.levi.TurnBeam(u, Mouth) ? t.levi : null;
            bm.at = at; bm.evader = evader; bm.turner = turner; bm.burst = false;
            ScreenFx.Hitstop(0.07f, 0.05f);
            Fx.Star(Mouth, 6f * S, BePal.RayCore, 0.14f);
            // Unlike the charge, the head stays on the fixed point at for the 1.2-second fire.
            yield return Over(1.2f, (k, w) => { bm.secondStep(k, w); headLook = at; });
            breathBeam.Off();
            yield return Recover(0.8f);
        }

        private System.Collections.IEnumerator Backhand(UnitRef t) // the swing doubles as one wide cut
        {
            calls.Play(KaijuCue.OrgaGrunt, C, 1.5f, 0.9f); lastBackhand = Time.time;
            striking = true; headBusy = true;
            // Side 0 is used whenever ArmOk(0), else side 1, and sg is -1 or +1 to mirror twist
            // and arm offsets. lost is true for any non-giant and for a giant when Wins(t) holds,
            // and hit records everything already struck.
            var side = ArmOk(0) ? 0 : 1; var sg = side == 0 ? -1f : 1f; bool gi = t.Giant, lost = !gi || Wins(t); var hit = new List<UnitRef>();
            // A giant must be within 7.5*S to end the approach, anything else within 4*S.
            var acc = 0f; var reach = (gi ? 7.5f : 4f) * S;
            // The approach lasts at most 1.6 seconds of summed frame time and stops sooner once
            // she is in reach or the target is gone.
            while (acc < 1.6f && t.unit != null && !t.Dead && Hydra.Flat(Foot(t), pos) > reach)
            {   // closes in first
                var s = Time.deltaTime; acc += s;
                // Speed ramps as 6 + 12*acc, capped at 15, times S per second: at 0.25 s she moves
                // at 9, and from 0.75 s on at 15.
                TurnTo(Foot(t), 140f, s); MoveBy(fwd * (Mathf.Min(15f, 6f + 12f * acc) * S * s), false);
                twist = -sg * 34f; lean = 30f; crouch = 0.5f; armAim[side] = Shoulder(side) + (right * (sg * 2.5f) - fwd * 4f) * S; armW[side] = 1f; fist[side] = 0f; headLook = Aim(t);
                SmallIn(C + fwd * (3 * S), 4 * S, caught, 30); // so whatever stands where she turns takes it
                // A unit caught in the sweep is hurt for Dmg(220) and flung only the first time,
                // because hit keeps it out on later frames and is handed to the swipe as well.
                for (int i = 0; i < caught.Count; i++) if (!hit.Contains(caught[i])) { hit.Add(caught[i]); Hurt(caught[i], Dmg(220f), Vector3.zero); Hydra.Fling(caught[i], fwd * 24f + right * Random.Range(-10f, 10f) + Vector3.up * 12f); }
                if (Random.value < 0.4f) Fx3D.DustPuff(OnGround(pos) + Vector3.up * 0.3f, 2.2f * S * Titans.Smoke);
                yield return null;
            }
            // Against a giant that does not win and is within 12*S, the move becomes Swung and the
            // swipe below is skipped.
            if (gi && !lost && t.unit != null && Connects(t, 12f * S)) { yield return Swung(t, side); yield break; }   // she caught her
            var bh = new BackhandMove { owner = this, side = side, sg = sg, hit = hit };
            // During the 0.22-second swipe the twist holds at 90 degrees mirrored by sg, and lean
            // is 60 at k = 0 and 30 at k = 1.
            yield return Over(0.22f, (k, w) => { twist = -sg * 90f; lean = 60f - 30f * k; crouch = 0.5f; armAim[side] = Shoulder(side) + (right * (sg * 2.5f) - fwd * 4f) * S; armW[side] = 1f; fist[side] = 0f; bh.Swipe(k, w); });
            if (gi && t.unit != null && !t.Dead && Connects(t, 12f * S))
            {
                // The knock direction is fwd turned 50 degrees about up with the sign opposite to
                // sg, then flattened: for side 0 (sg = -1) it turns by +50 degrees.
                var dir = Flat(Quaternion.AngleAxis(-sg * 50f, Vector3.up) * fwd); Share(t, 0.1f); Smack(Aim(t), dir, 2.6f);
                Fx.Ring(Aim(t), Fx.Rot(dir, Vector3.up), 1f * S, 22f * S, 0.4f, Pal.A(Color.white, 0.8f)); Fx.Blast(Aim(t), 12f * S, 12f);
                RodanBurst(t, HandPos(side));
                Shove(t, dir, 28f * S, 1.2f, true);
            }
            yield return Recover(0.7f);
        }

        private System.Collections.IEnumerator Bite(UnitRef t) // once she is into you it is her teeth
        {
            lastBite = Time.time; striking = true; headBusy = true;
            // Rear back, snap forward, chew, let go.
            var bm = new BiteMove { owner = this, t = t };
            bm.aimStep = bm.Aim; bm.lungeStep = bm.Lunge; bm.chewStep = bm.Chew; bm.releaseStep = bm.Release;
            // She rears back as crouch goes toward -0.8*k, with both hands open.
            yield return Over(0.45f, (k, w) => { bm.aimStep(k, w); crouch = -0.8f * k; fist[0] = fist[1] = 0f; });
            bm.bitAt = Aim(t);
            // The lunge length is the flat gap minus the larger of 3.2*S and the target's girth,
            // minus 7*S, clamped to 1.5*S..10*S. For example, a gap of 20*S with girth 4*S gives
            // 9*S.
            bm.closeBy = t.unit != null ? Mathf.Clamp(Hydra.Flat(Foot(t), pos) - Mathf.Max(3.2f * S, KaijuOps.Girth(t)) - 7f * S, 1.5f * S, 10f * S) : 1.5f * S;
            // The lunge time grows with its length: 0.15 + 0.02*9 = 0.33 s for 9*S, and from 0.18
            // s to 0.35 s across the clamp.
            yield return Over(0.15f + 0.02f * bm.closeBy / S, (k, w) => { bm.lungeStep(k, w); crouch = -0.2f * k; jawWant = k; });
            jawWant = 0f; Vector3 mouth = Mouth;
            if (t.Giant && Connects(t, 13f * S)) { Hurt(t, Dmg(200f), Vector3.zero); Smack(mouth, fwd, 1.3f);
                AddDna(t, 1);
                // Take is tried only after the titan kind, Combat.Free and a 45 percent roll all
                // pass, and if any of these fails she chews instead.
                if ((t.levi != null || t.phoenix != null || t.hydra != null) && Combat.Free(t) && Random.value < 0.45f && Take(t))
                    yield return ShakeTitan(t);
                else { yield return Over(0.35f, (k, w) => { bm.chewStep(k, w); crouch = -0.2f * k; }); }
            }
            else if (!t.Giant && t.unit != null && !t.Dead && (Mouth - Aim(t)).magnitude < 5f * S + 0.5f * Hydra.SizeOf(t))
            {
                // A small target whose MaxHealth is below a sixth of her hp is devoured, so with
                // hp 1200 that means anything under 200.
                if (t.MaxHealth < hp / 6f) // what fits between her teeth is gone
                    yield return Devour(t);
                else yield return ShakeAndFling(t); // clamp and pitch it so it never touches her again
            }
            yield return Over(0.45f, (k, w) => { bm.releaseStep(k, w); crouch = -0.2f * (1 - k); jawWant = 0f; });
            // The next strike may come 0.3 to 0.8 seconds after the release ends.
            nextStrikeAt = Time.time + Random.Range(0.3f, 0.8f);
        }

        /// <summary>
        /// A small one caught in the teeth: lifted, shaken and thrashed, then pitched away so it
        /// never lands on her.
        /// </summary>
        private System.Collections.IEnumerator ShakeAndFling(UnitRef t)
        {
            float rad = VictimRad(t);
            // The one in the teeth is carried at the mouth through every phase.
            System.Action carry = () => { if (t.unit != null && !t.Dead) Hydra.Carry(t, Mouth + headDir * (rad * 0.8f) - Vector3.up * (rad * 0.5f)); };
            var sh = new ShakeMove { owner = this, t = t, rad = rad };
            sh.liftStep = (k, w) => { sh.Lift(k, w); carry(); };
            sh.shakeStep = (k, w) => { sh.Shake(k, w); carry(); };
            // Lift, shake and thrash run back to back for 1.3 seconds, and each calls carry every
            // frame.
            yield return Over(0.3f, sh.liftStep);
            yield return Over(0.6f, sh.shakeStep);
            var th = new ThrashMove { owner = this };
            th.thrashStep = (k, w) => { th.Thrash(k, w); carry(); };
            yield return Over(0.4f, th.thrashStep);
            // A victim that is gone or dead after the thrash is neither hurt nor flung.
            if (t.unit == null || t.Dead) yield break;
            // Pitched out ahead, up and away, within 70 degrees either side.
            Vector3 away = Quaternion.Euler(0f, Random.Range(-70f, 70f), 0f) * fwd;
            Hurt(t, Dmg(160f), Vector3.zero);
            Hydra.Fling(t, away * 26f + Vector3.up * 14f);
            Crater.Track(t, Hydra.SizeOf(t));
        }

        private System.Collections.IEnumerator ChargedPunch(UnitRef t)
        {
            calls.Play(KaijuCue.OrgaRoar, C, 3f, 0.8f);
            // The punch takes side 1 when that arm is usable, the reverse of Backhand's choice.
            var side = ArmOk(1) ? 1 : 0; var sg = side == 0 ? -1f : 1f;
            // Charge the fist, dash, drive through and uppercut: the punch's shared state.
            var cp = new ChargePunchMove { owner = this, t = t, side = side, sg = sg };
            yield return Over(0.55f, (k, w) => { cp.Charge(k, w); twist = sg * 30f * k; armAim[side] = Shoulder(side) + (right * (sg * 2f) - fwd * 3f) * S; armW[side] = 1f; fist[side] = 1f; });
            // The direction is fixed from her position to the target's foot once the charge ends,
            // and the dash, shove, drive and throw all reuse it even if the target moves.
            var dir = Flat(Foot(t) - pos);
            cp.dir = dir;
            yield return Over(0.12f, (k, w) => { cp.Dash(k, w); twist = sg * 30f * (1 - k); armAim[side] = Shoulder(side) + dir * (6f * S); armW[side] = 1f; fist[side] = 1f; });
            Share(t, 0.15f); Smack(Aim(t), dir, 2.6f);
            VfxKit.Explosion(Aim(t), 1.2f * S, BlastKind.Electric, dir * 10f);
            Fx3D.Flash(Aim(t), OrPal.Gold, 30f * S, 6f, 0.25f);
            Shove(t, dir, 26f * S, 1.3f, false);
            yield return Over(1.2f, (k, w) => { cp.Drive(k, w); headLook = Aim(t); });
            // The uppercut and throw happen only if the target survives the 1.2-second drive.
            if (t.unit == null || t.Dead) yield break;
            yield return Over(0.25f, (k, w) => { cp.Uppercut(k, w); armAim[side] = Shoulder(side) + Vector3.up * (6f * S); armW[side] = 1f; fist[side] = 1f; });
            Smack(Aim(t), Vector3.up, 2.2f);
            // If Take succeeds the target is hurled to a grounded point 6*S past its foot along
            // dir, otherwise it is knocked down along dir.
            if (Take(t)) Hurl(t, OnGround(Foot(t) + dir * (6f * S)), 16f * S, 1.2f, 540f);
            else Floor(t, dir, 10f);
            yield return Recover(1f);
        }

        private System.Collections.IEnumerator CrystalEruption(UnitRef t) // crystal spikes burst up under the target
        {
            lastErupt = Time.time; headBusy = true;
            var psy = new Color(0.75f, 0.45f, 1f);
            // sagVel is set to -3*S on every frame of the 0.9-second windup, while crouch bobs
            // through one and a half sine cycles (k*3π).
            yield return Over(0.9f, (k, w) => { sagVel = -3f * S; crouch = -0.15f * Mathf.Sin(k * 3f * Mathf.PI); });
            if (t.unit == null || t.Dead) yield break;
            // The eruption centres on the target's foot as it stands when the windup ends, not
            // when it began.
            var at = Foot(t);
            sagVel -= 2f * S; ScreenFx.Shake(1.4f, 0.4f); Sfx.Cue(KaijuCue.SgodTk, at, 0.9f); Sfx.Cue(KaijuCue.Explosion, at, 1f);
            for (int i = 0; i < 7; i++)
            {
                // Spike 0 sits at the centre, and spikes 1 to 6 stand 2*S to 6*S out at 51-degree
                // steps, from 51 to 306 degrees.
                var p = at + Quaternion.Euler(0, i * 51f, 0) * Vector3.forward * (i == 0 ? 0f : Random.Range(2f, 6f) * S);
                var f = (Vector3.up + Random.insideUnitSphere * 0.35f).normalized;
                Glyphs.Line(p, p + f * (Random.Range(8f, 14f) * S), 1.6f * S, Pal.A(psy, 0.9f), 0.9f);
                Glyphs.Line(p, p + f * (Random.Range(6f, 10f) * S), 0.7f * S, Color.white, 0.6f);
                SpaceCrystal.Fragments(p + Vector3.up * 3f * S, f, 1.6f * S, 6);
            }
            Fx3D.Flash(at, psy, 50f * S, 6f, 0.4f); Fx.Blast(at, 12f * S, 20f);
            // SmallHit covers 9*S around the centre and pushes upward with Vector3.up*22.
            SmallHit(at, 9f * S, 650f, Vector3.up * 22f, 50);
            // a titan caught in it is hindered and knocked down
            if (t.Giant && t.unit != null && !t.Dead)
            {
                // A titan gets a 0.08 share and a 1.2 hinder, and is floored away from Orga along
                // the flat line from her to its foot.
                Share(t, 0.08f); KaijuAid.Hinder(t, 1.2f); Floor(t, Flat(Foot(t) - pos), 9f);
            }
            yield return Recover(0.8f);
        }
    }
}
