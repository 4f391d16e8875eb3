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
      yield return Over(1.3f, (k, e) => Read(Out(start, fwd, 13f * S, 6f + 13f * k) + up * (6f * S + girth * 0.4f)));
      // GRAB - on both wings.
      yield return Over(0.6f, (k, e) => Read(start + fwd * (13f * S + girth * 0.4f) +
                                             up * (7f * S + girth * 0.3f * k)));
      // THROW - out, up, and slammed.
      bool roared = false;
      float zapT = 0f;
      yield return Over(1.8f, (k, e) => {
        Vector3 aim = Aim(t);
        Vector3 drop = OnGround(aim + fwd * (8f * S));
        Read(Hand(KaijuOps.Parabola(start + up * 12f, drop + up * (.5f * S), 20f * S, k,
                                    14f, 44f, 7f)));
        if (!roared && k > 0.55f) { roared = true; calls.Play(KaijuCue.SgodScream, C, 2.6f, .95f); }
        double bz = Graph.Beam(dna[0], dna[1], BeamDna.TIE2D);
        Vector3 hg = LipG();
        Vector3 hd = Flat(drop - hg, fwd);
        BeamLab.Laser(hg, 54f * S, hd, 3f * S, 0.7f, (float)bz, .5f + bz * 1.5f, dna[0], dna[1], Vector3.zero, 0.5f);
      });
      ForceShare(t, .07f);
      Vector3 top = Aim(t);
      Vector3 g = OnGround(top + fwd * (8f * S));
      yield return Over(0.25f, (k, e) => Read(Vector3.Lerp(top, g, MyTime.Ease(k)) + up * ((8f + 0.4f * k) * S)));
      // SLAM on the landing point.
      Unseize(t, Vector3.down * 30, true);
      KaijuWorld.Hit(g, 2.6f * girth, 44f, Vector3.down, Harm.Blunt, Blow.Crush);
      Fx.Blast(g, 6f * girth, 26f);
      Fx3D.DustBlast(g, 5f * S * Titans.Smoke);
      ScreenFx.Hitstop(0.12f, 0.05f);
      ScreenFx.Shake(1.6f, .4f);
      float boltT = 0f;
      yield return Over(1.8f, (k, e) => {
        Vector3 hg = LipG();
        Vector3 hd = Flat(g - hg, fwd);
        BeamLab.Laser(hg, 54f * S, hd, 3f * S, 0.7f, 1, 2, dna[0], dna[1], Vector3.zero, 0.5f);
        boltT += e;
        // Subtracting the period keeps the leftover time, so bolts stay on a steady 0.3 s beat
        // whatever the frame rate. At most one bolt fires per frame.
        if (boltT >= 0.3f) { boltT -= 0.3f; Bolt(g, 1.4f, 2.4f * S * Titans.Smoke, 1.6f, 9f); }
        // Envelope for the mouth glow: it ramps up over the first 10% of k, holds at 1, then fades
        // over the last 15%. For example, k = 0.05 gives 0.5 and k = 0.925 gives 0.5. The Max
        // clamps any negative value to zero.
        float eb = (k < 0.1f) ? k / 0.1f : (k > 0.85f) ? (1f - k) / 0.15f : 1f;
        mouthK = (0.12f + 2.4f * S * Titans.Smoke * 0.015f) * Mathf.Max(0f, eb);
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
      float a0 = alt;
      Vector3 from = pos;
      // Knockback is half the altitude, held between 3S and 12S.
      Vector3 to = pos + away * Mathf.Clamp(a0 * 0.5f, 3f * S, 12f * S);
      // Fall time grows with the square root of the height above standing. For example, with S = 1
      // and 20 above StandH it is sqrt(1) * 0.9 = 0.9 s, clamped to 0.3–1.1 s. The Max keeps the
      // root positive when he is already at or below standing height.
      float falldur = Mathf.Clamp(Mathf.Sqrt(Mathf.Max(.1f, a0 - StandH) / (20f * S)) * 0.9f, .3f, 1.1f);
      float side = Random.value < .5f ? -1f : 1f;
      if (stance == Stance.Flight) stance = Stance.Levitate;
      yield return Over(falldur, (k, e) => {
        Vector3 dir = (to - from).normalized;
        Vector3 ground = OnGround(Vector3.Lerp(from, to, k));
        // Ease-out: at k = 0.5 he has already covered about 78% of the drop.
        float fall = 1f - Mathf.Pow(1f - k, 2.2f);
        float alt = Mathf.Lerp(a0, StandH, fall);
        Vector3 b = ground + up * alt;
        pos = b;
        Face(-dir + side * right * 0.25f, 520f, e);
        Vector3 u = up;
        Read(b + right * (side * (1f - k) * 1.6f * S),
             Quaternion.AngleAxis(Mathf.Lerp(-side * 8f, 0f, k), up) *
             Quaternion.AngleAxis(side * 62f * (1f - k - 0.1f), right) *
             Quaternion.AngleAxis(side * (1f - k) * 18f, dir) * u, C + right * (side * -(1f - k)));
      });
      stance = Stance.Ground;
      Vector3 g = OnGround(pos);
      Fx3D.DustBlast(g, 5f * S * Titans.Smoke);
      KaijuWorld.Hit(g, 4f * S, 30f, Vector3.down, Harm.Blunt, Blow.Crush);
      ScreenFx.Shake(1.4f, .4f);
      yield return Over(lie, (k, e) => {
        calls.TickIdle(e, C, 20f * S);
        Vector3 u = up;
        Read(pos + right * (side * 2.2f * S),
             Quaternion.AngleAxis(2.5f * Mathf.Sin(k * 6f), right) * u, C + right * (side * -1f));
      });
      yield return Over(.9f, (k, e) => {
        Read(pos + right * (side * 2.2f * S * (1f - k)),
             up, C + right * (side * -1f));
      });
      // He stands back up looking like he never went down.
      poseOwn = false; poseOwnLegs = false; ResetFeet();
      downT = 0f;
    }

    // ERUPTION - crystals burst up under everything near the target.
    IEnumerator Eruption(UnitRef t) {
      calls.Play(KaijuCue.SgodRoar, C, 3f, .8f);
      // FalseKing reads this time to halve its urge for 6.5 s.
      lastErupt = Time.time;
      Vector3 c0 = Foot(t);
      yield return Over(.5f, (k, e) => Read(pos + up * (2.4f * k * S), C - right * (4f * S * k)));
      SmallIn(c0, 12f * S, scratch, 12);
      var made = new List<SpaceCrystal>();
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
      yield return Over(.3f, (k, e) => Read(c0));
      // After 1.4 s the crystals made here are thinned.
      Vfx.After(1.4f, () => SpaceCrystal.Thin(made));
    }

    // EVENT HORIZON - the ultimate, a black hole opened at a fixed point.
    IEnumerator EventHorizon(Vector3 at) {
      ultOn = true; ultUsed = true; cosmos = 0f;
      Ultimate.Ward(u, 14f);
      invulnUntil = Time.time + 2f;
      ultCast = Ultimate.Begin(u, this, SgPal.Psy, SgPal.Magenta, "Event Horizon");
      ultCast.role = this;
      staying = true;
      SetStance(Stance.Levitate);
      calls.Play(KaijuCue.SgodRoar, C, 1f);
      Sfx.Cue(KaijuCue.UltSpaceGodzilla, C, 1f);
      ScreenFx.Wash(SgPal.PsyDeep, 0.3f, 0.6f, 6f, 1.2f);
      Vector3 spin = Flat(at - pos);
      ultHole = BlackHole.Open(this, u, at, 5f * S, 115f * S, spin, S);
      IEnumerator intro = Over(1.5f, (k, e) => Read(IdleLook()));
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
      yield return Over(1.2f, (k, e) => { jawWant -= 0.2f; Read(IdleLook()); });
      UltDone();
    }

    // FALL - he topples away and lies on his side.
    IEnumerator Fall(Vector3 away) {
      // He topples toward whichever side of him the push points.
      float side = Vector3.Dot(away, right) >= 0f ? 1f : -1f;
      float a0 = alt;
      stance = Stance.Ground;
      yield return Over(1.1f, (k, e) => {
        Read(OnGround(pos) + up * Mathf.Lerp(a0, StandH, k),
             Quaternion.AngleAxis(side * 80f * k, fwd) * up, C);
      });
      Vector3 g = OnGround(pos + away * (3f * S));
      Fx3D.DustBlast(g, 6f * S * Titans.Smoke);
      KaijuWorld.Hit(g, 4.5f * S, 34f, Vector3.down, Harm.Blunt, Blow.Crush);
      ScreenFx.Shake(1.6f, .5f);
      deathFade = 0f;
      yield return Over(2.6f, (k, e) => {
        Read(OnGround(pos) + up * StandH,
             Quaternion.AngleAxis(side * 80f, fwd) * up, C);
      });
      yield return Over(1f, (k, e) => {
        Read(OnGround(pos) + up * StandH,
             Quaternion.AngleAxis(side * 80f, fwd) * up, C);
      });
    }

    // FALSE KING - a staged duel that ends in a blast at his chest and his fall.
    IEnumerator FalseKing(UnitRef g) {
      if (!KaijuOps.Bid(g)) { yield return Defiant(g); yield break; }
      Combat.TryCinematic(6f);
      int keyA = GetInstanceID() * LegR0 + 12;
      // Two distinct ring keys per instance, one for each voice.
      int keyB = keyA + 1;
      stance = Stance.Ground;
      yield return Over(1f, (k, e) => {
        Vector3 foot = Foot(g);
        Read(IdleLook((foot - C).normalized * 0.1f + right * Mathf.Sin(k * 40f) * MyTime.RampUp(k, 3f, 0f)));
      });
      float clash = 0.5f;
      yield return Over(3.2f, (k, e) => {
        Vector3 foot = Foot(g);
        Vector3 want = pos - foot;
        // Urge is halved if Eruption was used within the last 6.5 s, which lowers both tone and
        // ring volume.
        float urge = Time.time - lastErupt < 6.5f ? 0.5f : 1f;
        float rise = KaijuOps.Flute(KaijuOps.E(12f), 1.4f) * S;
        float tone = rise * urge * (g.unit != null ? g.unit.gain : 1f);
        Sfx.Ring(keyA, tone.Hz(), k * urge, flutter: 5.5f);
        Sfx.Ring(keyB, tone.Hz(), k * urge, lurch: true);
        Vector3 step = Flat(want, fwd) * (26f * S) * Time.deltaTime * k;
        // Limits the per-frame step to 16S.
        if (step.sqrMagnitude > (16f * S) * (16f * S)) step = step.normalized * 16f * S;
        pos += step; pos = OnGround(pos); heading = Quaternion.LookRotation(-Flat(want, fwd), up);
        mouthK = 0.7f * k;
        Read(IdleLook(Vector3.zero), C + right * (Mathf.Sin(k * 50f) * 1.5f * S));
      });
      mouthK = 0f;
      // The blast point is taken before the one-second pause, so it stays where his chest was when
      // the duel ended.
      Vector3 eyeA = C;
      yield return Over(1f, (k, e) => Read(IdleLook()));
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
