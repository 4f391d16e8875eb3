using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FennoVio {
  internal partial class SpaceGodzilla : MonoBehaviour, IKaiju, IBeamEvader, IClashRole {
    IEnumerator DominateGhidorah(UnitRef t) {
      if (stance == Stance.Flight) SetStance(Stance.Levitate);
      if (stance == default(Stance) && !CrystalsTied) SetStance(Stance.Levitate);
      float girth = KaijuOps.Girth(t);
      yield return Close(t, 12f * S + girth, 2f);
      // If the grab fails, nothing else happens and the target is never moved.
      if (!Seize(t)) yield break;
      Vector3 start = Aim(t);
      // REACH - one hand to the wings.
      yield return Over(1.3f, (k, e) => {
        Reach(start + Vector3.up * (6f * S + girth * 0.4f), k, e);
        KaijuOps.Hold(t, start, 0f, 0f);
        TeleFx(start, girth * 1.4f, k);
      });
      // GRAB - on both wings; he is lifted a little.
      yield return Over(0.6f, (k, e) => {
        Reach(start + fwd * (13f * S + girth * 0.4f) + Vector3.up * (7f * S + girth * 0.3f * k), 1f, e);
        KaijuOps.Hold(t, start + Vector3.up * (girth * 0.3f * k), 0f, -10f * k);
      });
      // THROW - out, up, and slammed, with the corona burning on him all the way.
      bool roared = false;
      Vector3 drop = OnGround(start + fwd * (8f * S));
      yield return Over(1.8f, (k, e) => {
        // A high arc from over the grip to the landing spot, peaking 20*S above the line.
        Vector3 a = start + Vector3.up * 12f, b = drop + Vector3.up * (.5f * S);
        Vector3 at = Bez(a, (a + b) * 0.5f + Vector3.up * (20f * S), b, k);
        KaijuOps.Hold(t, at, 360f * k, -40f * k);
        Reach(at, 1f, e);
        if (!roared && k > 0.55f) { roared = true; calls.Play(KaijuCue.SgodRoar, C, 2.6f, .95f); }
        mouthK = 1f; jawWant = 0.8f;
        CoronaArc(Mouth, at, UnityEngine.Random.insideUnitSphere * (3f * S), 0.35f * S, 0f, 1f);
      });
      ForceShare(t, .07f);
      Vector3 top = Aim(t);
      Vector3 g = OnGround(top + fwd * (8f * S));
      yield return Over(0.25f, (k, e) => KaijuOps.Hold(t, Vector3.Lerp(top, g, k * k) + Vector3.up * ((8f + 0.4f * k) * S), 0f, -40f));
      // SLAM on the landing point.
      Unseize(t, Vector3.down * 30, true);
      KaijuWorld.Hit(g, 2.6f * girth, 44f, Vector3.down, Harm.Blunt, Blow.Crush);
      Fx.Blast(g, 6f * girth, 26f);
      Fx3D.DustBlast(g, 5f * S * Titans.Smoke);
      ScreenFx.Hitstop(0.12f, 0.05f);
      ScreenFx.Shake(1.6f, .4f);
      float boltT = 0f;
      int key = GetInstanceID() * 16 + 8;
      // The corona beam on the fallen foe, bolts striking the ground round it.
      yield return Over(1.8f, (k, e) => {
        TurnTo(g, 120f, e); headBusy = true; headLook = g;
        Vector3 m = Mouth;
        CoronaArc(m, g, UnityEngine.Random.insideUnitSphere * (1.2f * S), 0.4f * S, 0f, 1f);
        KaijuWorld.Beam(BeamStyle.Electric, m, g, 0.9f * S, key);
        boltT += e;
        // Subtracting the period keeps the leftover time, so bolts stay on a steady 0.3 s beat
        // whatever the frame rate. At most one bolt fires per frame.
        if (boltT >= 0.3f) { boltT -= 0.3f; Discharge(g + UnityEngine.Random.insideUnitSphere * girth, 1.4f); }
        // Envelope for the mouth glow: it ramps up over the first 10% of k, holds at 1, then fades
        // over the last 15%. For example, k = 0.05 gives 0.5 and k = 0.925 gives 0.5. The Max
        // clamps any negative value to zero.
        float eb = (k < 0.1f) ? k / 0.1f : (k > 0.85f) ? (1f - k) / 0.15f : 1f;
        mouthK = Mathf.Max(0f, eb);
      });
      // Cleared after the beam loop so the last frame's glow does not linger.
      mouthK = 0f;
      // Only shared with a target that still exists and is alive after the slam.
      if (t.unit != null && !t.Dead) EnergyShare(t, 0.10f);
    }

    // DOWN - falls, and lies, and stands up.
    IEnumerator Down(Vector3 away, float lie) {
      calls.Play(KaijuCue.SgodGrunt, C, .8f, 1f);
      // How long he stays down.
      downT = lie + 2.2f;
      headBusy = false;
      var fs = new FallScope { owner = this, a0 = alt, from = pos };
      // Knockback is half the altitude, held between 3S and 12S.
      fs.to = pos + away * Mathf.Clamp(fs.a0 * 0.5f, 3f * S, 12f * S);
      // Fall time grows with the square root of the height above standing. For example, with S = 1
      // and 20 above StandH it is sqrt(1) * 0.9 = 0.9 s, clamped to 0.3–1.1 s. The Max keeps the
      // root positive when he is already at or below standing height.
      float falldur = Mathf.Clamp(Mathf.Sqrt(Mathf.Max(.1f, fs.a0 - StandH) / (20f * S)) * 0.9f, .3f, 1.1f);
      fs.side = Random.value < .5f ? -1f : 1f;
      if (stance == Stance.Flight) stance = Stance.Levitate;
      yield return Over(falldur, fs.fallStep ?? (fs.fallStep = fs.Fall));
      stance = Stance.Ground;
      Vector3 g = OnGround(pos);
      Fx3D.DustBlast(g, 5f * S * Titans.Smoke);
      KaijuWorld.Hit(g, 4f * S, 30f, Vector3.down, Harm.Blunt, Blow.Crush);
      ScreenFx.Shake(1.4f, .4f);
      yield return Over(lie, fs.lieStep ?? (fs.lieStep = fs.Lie));
      yield return Over(.9f, fs.riseStep ?? (fs.riseStep = fs.Rise));
      // He stands back up looking like he never went down.
      poseOwn = false; poseOwnLegs = false; ResetFeet();
      downT = 0f;
    }

    // ERUPTION - crystals burst up under everything near the target.
    IEnumerator Eruption(UnitRef t) {
      calls.Play(KaijuCue.SgodRoar, C, 3f, .8f);
      // FalseKing reads this time to halve its urge for 6.5 s.
      lastErupt = Time.time;
      var raise = new CrystalRaiseScope { owner = this, c0 = Foot(t), made = new List<SpaceCrystal>() };
      Vector3 c0 = raise.c0;
      // Both hands drive down at the ground under the target.
      yield return Over(.5f, raise.raiseStep ?? (raise.raiseStep = raise.Raise));
      SmallIn(c0, 12f * S, scratch, 12);
      var made = raise.made;
      for (int i = 0; i < scratch.Count; i++) {
        Vector3 g = OnGround(scratch[i].Center);
        // If the spot is crowded, no crystal is made and that target is not hurt either.
        if (!SpaceCrystal.Crowded(g, 1.5f * S)) {
          made.Add(SpaceCrystal.Make(this, u, g, Random.Range(2.2f, 3.4f) * S,
                                     1f, Vector3.zero, 0f));
          Hurt(scratch[i], Dmg(260f), Vector3.up * 22f + Random.insideUnitSphere * 4f);
        }
      }
      for (int i = 0; i < 4; i++) {
        Vector3 g = OnGround(c0 + Random.insideUnitSphere * (8f * S));
        if (!SpaceCrystal.Crowded(g, 1.5f * S)) made.Add(SpaceCrystal.Make(this, u, g, Random.Range(2f, 3f) * S,
                                                                   1f, Vector3.zero, 0f));
      }
      ScreenFx.Shake(.7f, .3f);
      yield return Over(.3f, raise.releaseStep ?? (raise.releaseStep = raise.Release));
      // After 1.4 s the crystals made here shatter.
      Vfx.After(1.4f, raise.ShatterAll);
    }

    // EVENT HORIZON - the ultimate, a black hole opened at a fixed point.
    IEnumerator EventHorizon(Vector3 at) {
      ultOn = true; ultUsed = true; cosmos = 0f;
      Ultimate.Ward(u, 14f);
      invulnUntil = Time.time + 2f;
      ultCast = Ultimate.Begin(u, this, SgPal.Psy, SgPal.Magenta, "Event Horizon", null);
      ultCast.role = this;
      staying = true;
      SetStance(Stance.Levitate);
      calls.Play(KaijuCue.SgodRoar, C, 1f);
      Sfx.Cue(KaijuCue.UltSpaceGodzilla, C, 1f);
      ScreenFx.Wash(SgPal.PsyDeep, 0.3f, 0.6f, 6f, 1.2f);
      Vector3 spin = Flat(at - pos);
      ultHole = BlackHole.Open(this, u, at, 5f * S, 115f * S, spin, S);
      // He rises over the hole with his arms reaching to it as it opens.
      var lev = new LevitateScope { owner = this, at = at };
      IEnumerator intro = Over(1.5f, lev.ascendStep ?? (lev.ascendStep = lev.Ascend));
      // The intro is stepped by hand so a clash can cut it short on any frame.
      while (intro.MoveNext()) {
        if (ultCast.clash != null) break;
        yield return null;
      }
      // A clashed cast ends in HorizonClashed and never reaches UltDone here.
      if (ultCast.clash != null) {
        if (ultHole != null) ultHole.ToKnot();
        yield return HorizonClashed(ultCast);
        yield break;
      }
      Ultimate.End(ultCast);
      Combat.Steadfast(u, 9f);
      bool mouthOnce = false;
      // Holds until the hole is gone or over, or the fight ends.
      while (ultHole != null && !ultHole.Over && Fighting) {
        float dt = Time.deltaTime;
        altWant = LevH + 10f * S;
        Reach(at, 1f, dt);
        // He roars when the hole forms.
        if (ultHole.Formed && !mouthOnce) {
          mouthOnce = true;
          calls.Play(KaijuCue.SgodRoar, C, 0.1f);
          roarK = 1f;
        }
        // After the roar, the jaw boost decays from 1 to 0 in about 0.67 s.
        roarK = Mathf.MoveTowards(roarK, 0f, dt * 1.5f);
        jawWant = 0.2f + 0.8f * roarK;
        yield return null;
      }
      yield return Over(1.2f, lev.fadeStep ?? (lev.fadeStep = lev.Fade));
      UltDone();
    }

    // FALL - he topples away and lies on his side.
    IEnumerator Fall(Vector3 away) {
      // He topples toward whichever side of him the push points.
      var fall = new Dying { sg = this, side = Vector3.Dot(away, right) >= 0f ? 1f : -1f, a0 = alt };
      stance = Stance.Ground;
      yield return Over(1.1f, fall.Slam);
      Vector3 g = OnGround(pos + away * (3f * S));
      Fx3D.DustBlast(g, 6f * S * Titans.Smoke);
      KaijuWorld.Hit(g, 4.5f * S, 34f, Vector3.down, Harm.Blunt, Blow.Crush);
      ScreenFx.Shake(1.6f, .5f);
      // He lies there as the light goes out of him.
      deathFade = 0f;
      yield return Over(2.6f, fall.Cradle);
      yield return Over(1f, fall.Lie);
    }

    // FALSE KING - a staged duel that ends in a blast at his chest and his fall.
    IEnumerator FalseKing(UnitRef g) {
      if (!KaijuOps.Bid(g)) { yield return Defiant(g); yield break; }
      Combat.TryCinematic(6f);
      var heel = new Heel { g = g, sg = this, clash = 0.5f };
      heel.keyA = GetInstanceID() * 16 + 12;
      // Two distinct beam keys per instance, one for each beam.
      heel.keyB = heel.keyA + 1;
      stance = Stance.Ground;
      // He plants himself and faces the king's glare.
      yield return Over(1f, heel.Root);
      // The beams meet; the meeting point is driven back toward his own mouth.
      yield return Over(3.2f, heel.Act);
      mouthK = 0f;
      // The blast point is taken before the last second, so it stays where his chest was when
      // the duel ended.
      Vector3 eyeA = C;
      yield return Over(1f, heel.Wind);
      VfxKit.Explosion(eyeA, 5f * S, BlastKind.Atomic);
      Fx3D.Flash(eyeA, BePal.Ray, 100f * S, 8f, 0.8f);
      ScreenFx.Shake(2f, 0.6f);
      // Paired with the Bid above; the Defiant path never bids.
      KaijuOps.Unbid(g);
      Combat.CinematicDone();
      yield return Fall(Flat(pos - Foot(g)));
    }
  }
}
