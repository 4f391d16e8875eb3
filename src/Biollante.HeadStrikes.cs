using System.Collections;
using UnityEngine;

namespace FennoVio {

internal partial class Biollante : MonoBehaviour, IKaiju, IClashRole {

    // bite: the head rears up, then SNAPS down on the target; a giant
    // caught in the jaws is held and bitten a few more times
    private IEnumerator HeadBite(UnitRef t) {
      // The cooldown counts from the start of the bite, even if it is cut short.
      lastBite = Time.time;
      // The bite's phases share one step state, which follows the target through the wind-up.
      var bite = new BiteRun { t = t, at = Aim(t), bio = this };
      // wind-up: the head draws back and the jaw opens, with a hiss of vapor halfway
      IEnumerator step = Over(0.55f, bite.WindUp);
      while (step.MoveNext()) {
        yield return null;
      }
      squashVel = squashVel + 1.2f;
      step = Over(0.13f, bite.Lunge);
      while (step.MoveNext()) {
        yield return null;
      }
      // headGone is checked only after the snap, so a head lost during the wind-up still plays
      // both phases.
      if (headGone) {
        yield break;
      }
      jawWant = 0f;
      Vector3 hit = Mouth;
      Jolt(fwd, 0.4f);
      // a lost jaw cuts less deep
      float cut = jawGone ? 0.4f : 1f;
      bool struck = false;
      // The hit test runs once, at the moment of the snap: a giant whose aim point has moved
      // beyond its girth plus 5*S from the mouth during the wind-up is missed.
      if (Alive(t) && t.Giant && (Aim(t) - hit).magnitude < KaijuOps.Girth(t) + 5f * S) {
        struck = true;
        ForceShare(t, 0.035f * cut);
        ScreenFx.Shake(0.7f, 0.25f);
        ScreenFx.Hitstop(0.06f, 0.05f);
        calls.Play(KaijuCue.Smack, hit, 0.5f, 0.8f);
        if (KaijuAid.Machine(t)) {
          Fx.SteelHit(hit, HeadDir);
        } else {
          VfxKit.Strike(hit, HeadDir, 1.6f * S, BiPal.Tooth);
        }
      }
      // Small units near the mouth are hit even when no giant was struck.
      HitSmall(hit, 4.5f * S, 420f * cut, Vector3.up * 9f, 20);
      if (struck && !jawGone) {
        // a fighter in the jaws is gnawed up to three more times, its body shaken side to side
        var gnaw = new GnawRun { bite = bite, machine = KaijuAid.Machine(t) };
        step = Over(0.75f, gnaw.Gnaw);
        // If the head is lost mid-hold, the bite ends at once and skips the 0.4s recovery.
        while (step.MoveNext()) {
          if (headGone) {
            yield break;
          }
          yield return null;
        }
      }
      step = Over(0.4f, bite.Recover);
      while (step.MoveNext()) {
        yield return null;
      }
    }

  private IEnumerator HeadInto(UnitRef t, bool slam, float share) {
    // The head winds up over the held target and drives into it.
    var crush = new CrushRun { bio = this, t = t, slam = slam };
    IEnumerator step = Over(0.45f, crush.WindUp);
    while (step.MoveNext()) {
      if (!Alive(t)) {
        yield break;
      }
      yield return null;
    }
    // This strike does not check the target, so liveness is checked again after it.
    step = Over(0.15f, crush.Strike);
    while (step.MoveNext()) {
      yield return null;
    }
    if (!Alive(t)) {
      yield break;
    }
    jawWant = slam ? 0.2f : 0f;
    // the cut: her own share; if the head died first she half-takes it
    ForceShare(t, headGone ? share * 0.5f : share);
    Vector3 hit = Aim(t);
    if (KaijuAid.Machine(t)) {
      Fx.SteelHit(hit, HeadDir);
      Fx3D.Sparks(hit, Vector3.up, 10, 10f, Color.white, new Color(1f, 0.7f, 0.2f), 0.05f);
    } else {
      VfxKit.Strike(hit, HeadDir, 2.2f * S, BiPal.Tooth);
    }
    // the slam knocks them back, away from her
    if (slam) {
      KaijuOps.Shift(t, Flat(Foot(t) - pos) * (2f * S));
    }
    ScreenFx.Shake(1.2f, 0.35f);
    ScreenFx.Hitstop(0.10f, 0.05f);
    calls.Play(KaijuCue.Smack, hit, 0.5f, 0.9f);
    Jolt(fwd, 0.6f);
    // hold the target for a beat
    step = HoldFor(t, 0.3f);
    while (step.MoveNext()) {
      yield return null;
    }
    headReach = 0.2f;
  }

  private IEnumerator HoldFor(UnitRef t, float seconds) {
    // The crew keep the target wrapped while it is held.
    var hold = new HoldRun { bio = this, t = t };
    IEnumerator step = Over(seconds, hold.Hold);
    while (step.MoveNext()) {
      if (!Alive(t)) {
        yield break;
      }
      yield return null;
    }
  }

  // stomp: a roar and wind-up, then the head slams the ground in front of
  // her; giants caught near it take her cut, are reeled and hindered
  private IEnumerator HeadSlam(UnitRef t) {
    calls.Play(KaijuCue.BioRoar, C, 4f, 0.7f);
    lastSlam = Time.time;
    // The rear follows the target's feet while it lives, so the stomp lands where they stand at
    // the end of the 0.6s wind-up.
    var slamRun = new HeadSlamRun { t = t, at = Foot(t), bio = this };
    IEnumerator step = Over(0.6f, slamRun.Rear);
    while (step.MoveNext()) {
      yield return null;
    }
    squashVel = squashVel - 0.5f;
    for (int i = 0; i < 6; i++) {
      if (roots[i].stepT < 0f) {
        Fx3D.DustPuff(roots[i].tip, 0.8f * S * Titans.Smoke);
      }
    }
    Vector3 hit = OnGround(slamRun.at) + Vector3.up * (1.5f * S);
    slamRun.hit = hit;
    step = Over(0.2f, slamRun.Strike);
    while (step.MoveNext()) {
      yield return null;
    }
    if (headGone) {
      yield break;
    }
    // The impact centre is 2*S back from the mouth along the head, dropped to the ground.
    Vector3 c = OnGround(Mouth - HeadDir * (2f * S));
    Jolt(fwd, 0.9f);
    KaijuWorld.Hit(c, 3.5f * S, 36f, Vector3.down, Harm.Blunt, Blow.Crush);
    Fx.Blast(c, 7f * S, 22f);
    VfxKit.Impact(c, Vector3.down * 22f, 1.5f * S, GroundHit.Stomp);
    Fx.GroundCrack(c, Vector3.up, 5f * S, false, false, false);
    ScreenFx.Shake(1.2f, 0.35f);
    calls.Play(KaijuCue.Stomp, c, 0.5f, 0.9f);
    bool clear = false;
    for (int i = 0; i < foes.Count; i++) {
      UnitRef f = foes[i];
      // A giant is skipped if it is dead, too far out flat, or its aim point is more than 14*S
      // above the impact.
      if (!Alive(f) || !f.Giant || Hydra.Flat(Foot(f), c) > KaijuOps.Girth(f) + 5f * S || Aim(f).y - c.y > 14f * S) {
        continue;
      }
      clear = true;
      // her cut, then the giant is reeled and hindered for a beat
      ForceShare(f, 0.045f);
      KaijuOps.Reel(f, Flat(Foot(f) - pos));
      KaijuAid.Hinder(f, 0.6f);
      ScreenFx.Hitstop(0.08f, 0.05f);
    }
    HitSmall(c, 6f * S, 380f, Vector3.up * 14f, 28);
    // Recovery is 0.5s when a giant was caught and 1.0s on a whiff.
    step = Over(clear ? 0.5f : 1.0f, slamRun.Recover);
    while (step.MoveNext()) {
      yield return null;
    }
  }
}
}
