using System.Collections;
using UnityEngine;

namespace FennoVio {

internal partial class Biollante : MonoBehaviour, IKaiju, IClashRole {

    // bite: the head rears up, then SNAPS down on the target; a giant
    // caught in the jaws is held and bitten a few more times
    private IEnumerator HeadBite(UnitRef t) {
      // The cooldown counts from the start of the bite, even if it is cut short.
      lastBite = Time.time;
      Vector3 at = Aim(t);
      bool hissed = false;
      // wind-up: the head rears UP above the body, with a hiss at a machine
      IEnumerator step = Over(0.55f, (prog, dt) => {
        headWant = KaijuAid.Ease(prog) * HeadReach;
        if (!headGone && !hissed && KaijuAid.Machine(t) && HS(prog, 0.1f) > 0.5f) {
          hissed = true;
          calls.Play(KaijuCue.Hiss, Mouth, 10f, 1.1f);
          VfxKit.Warn(Mouth, Up, 2.5f * S);
        }
      });
      while (step.MoveNext()) {
        yield return null;
      }
      squashVel = squashVel + 1.2f;
      step = Over(0.13f, (prog, dt) => {
        headWant = (1f - prog) * HeadReach;
      });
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
        // a fighter in the jaws is bitten up to three more times
        bool machine = KaijuAid.Machine(t);
        float tick = 0f;
        int ticks = 0;
        step = Over(0.75f, (prog, dt) => {
          // The tick starts at zero, so the first extra bite lands on the first frame, then every
          // 0.25s; ticks < 3 caps it at three within the 0.75s hold.
          tick -= Time.deltaTime;
          if (tick <= 0f && Alive(t) && t.Giant && ticks < 3 && (Aim(t) - Mouth).magnitude < KaijuOps.Girth(t) + 5f * S) {
            tick = 0.25f;
            ticks++;
            ForceShare(t, 0.03f);
            if (machine) {
              Fx.SteelHit(Aim(t), HeadDir);
            } else {
              VfxKit.Strike(Aim(t), HeadDir, 1.2f * S, BiPal.Tooth);
            }
          }
        });
        // If the head is lost mid-hold, the bite ends at once and skips the 0.4s recovery.
        while (step.MoveNext()) {
          if (headGone) {
            yield break;
          }
          yield return null;
        }
      }
      step = Over(0.4f, (prog, dt) => {});
      while (step.MoveNext()) {
        yield return null;
      }
    }

  private IEnumerator HeadInto(UnitRef t, bool slam, float share) {
    IEnumerator step = Over(0.45f, (prog, dt) => {
      headWant = KaijuAid.Ease(prog) * HeadReach;
      jawWant = Mathf.Lerp(0f, slam ? 0.2f : 0f, prog);
    });
    while (step.MoveNext()) {
      if (!Alive(t)) {
        yield break;
      }
      yield return null;
    }
    // This pause does not check the target, so liveness is checked again after it.
    step = Over(0.15f, (prog, dt) => {});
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
      Fx3D.Sparks(hit, Vector3.up, SpearMax, 10f, Color.white, new Color(1f, 0.7f, 0.2f), 0.05f);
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
    IEnumerator step = Over(seconds, (prog, dt) => {
      if (Alive(t)) {
        ForceShare(t, 0f);
      }
    });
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
    // The stomp lands where the target's feet were at the roar, not where they end up after the
    // 0.6s wind-up.
    Vector3 at = Foot(t);
    IEnumerator step = Over(0.6f, (prog, dt) => {});
    while (step.MoveNext()) {
      yield return null;
    }
    squashVel = squashVel - 0.5f;
    for (int i = 0; i < 6; i++) {
      if (roots[i].stepT < 0f) {
        Fx3D.DustPuff(roots[i].tip, 0.8f * S * Titans.Smoke);
      }
    }
    Vector3 hit = OnGround(at) + Vector3.up * (1.5f * S);
    step = Over(0.2f, (prog, dt) => {
      KaijuOps.Ring(hit, Up, 4.5f * S - 60f * prog, 12f * S, 12f, new Color(0.35f, 0.85f, 0.3f, 0.5f * (1f - prog)), 8, 5f * S, 0.06f, 0.08f);
    });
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
    step = Over(clear ? 0.5f : 1.0f, (prog, dt) => {});
    while (step.MoveNext()) {
      yield return null;
    }
  }
}
}
