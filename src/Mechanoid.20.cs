using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FennoVio {
internal partial class Mechanoid : MonoBehaviour, IKaiju, IBeamEvader, IClashRole {
  IEnumerator Kick(int leg, UnitRef t) {
    // Low window: sweep lead-leg into ducking crowd.
    float s = leg == 0 ? -1f : 1f, T = Tempo;
    nextStrikeAt = Time.time + GrowTime * T; // locomotion resumes after the sweep lands
    // Lift-off, then the landing leg drags through the ground.
    yield return Over(0.22f * T, (p, u) => {
      jet = 1.4f;
      jetDir = Vector3.up;
      boosted = false;
    });
    Vector3 last = footPos[leg];
    bool hit = false;
    yield return Over(0.11f * T, (p, u) => {
      Vector3 at = footPos[leg];
      // Foot speed in scaled units per second. While it stays above 4.5, the lift keeps pushing up
      // so the dragging leg doesn't sink.
      if (Vector3.Distance(last, at) / u / S > 4.5f) {
        jet = 1.8f;
        jetDir = Vector3.up;
        boosted = false;
      }
      last = at;
      if (hit) return;
      Vector3 tp = Foot(t);
      float dx = Hydra.Flat(at, chest), ry = tp.y - at.y;
      // A hit needs a live target whose feet sit 1.5 to 6 scaled units from the chest horizontally
      // and within the vertical band below; it can connect at most once per sweep.
      if (t.unit != null && !t.Dead && dx <= 6 * S && dx >= 1.5f * S && ry > -5.8f && ry < 1.5f * S) {
        hit = true;
        t.Hit(WeaponKind.Blade, S2(38), 1.2f, at);
        Sfx.MechSound(MechCue.Impact2, tp, 1f);
        Blast(new Vector3(at.x, ground.SampleHeight(at), at.z), 2.4f, MePal.Jet);
        Fx.Ring(new Vector3(at.x, ground.SampleHeight(at), at.z), Fx.Rot(fwd, Vector3.up), 1f * S, 7f * S, 0.3f, Pal.A(Color.white, 0.7f), true, true);
        t.Jolt(Vector3.up * 4f, 0.12f, at, 4f);
        Share(t, 0.14f);
      }
    });
    jet = 0;
    yield return Over(0.32f * T, (p, u) => {
    });
    boosted = false;
  }

  IEnumerator LaunchPack(UnitRef t) {
    // Close answer: the pack hurtles away on a fixed arc to a spot over the target
    // and the blast happens up there.
    BladesIn();
    yield return Over(0.6f, (p, u) => {
    });
    // The wind-up still plays, but a pack that is already off is never launched a second time.
    if (packOff) yield break;
    Sfx.MechSound(MechCue.PackLaunch, PartPos(0), 1f);
    packOff = true;
    packFrom = PartPos(0);
    packFly = new GameObject("TAE_MechanoidPack").transform;
    packFly.position = packFrom;
    // Keeping world position means the pack and both pods stay where they are when they move under
    // the flying transform.
    packT.SetParent(packFly, true);
    podT[0].SetParent(packFly, true);
    podT[1].SetParent(packFly, true);
    packMark = t;
    // With no unit to aim at, the pack flies to a spot 30 scaled units straight ahead.
    packTo = t.unit != null ? Aim(t) : packFrom + fwd * 30 * S;
    packT0 = Time.time;
    packLast = packFrom;
    Blast(packFrom, 1.6f, MePal.Jet);
    Fx.Ring(packFrom, Fx.Rot(fwd, Vector3.up), 1f * S, 9f * S, UltBefore, Pal.A(Color.white, 0.6f), true, true);
    sagVel -= 3 * S;
    ScreenFx.Shake(1f, UltBefore);
    float moved = 0;
    yield return Over(0.5f, (p, u) => {
      sagVel -= 6 * S * u;
      moved += sagVel * u;
    });           // unburden + drop
    yield return Over(UltBefore, (p, u) => {
      sagVel -= 9 * S * u;
      moved += sagVel * u;
    }); // rises
  }

  // Mount flurry: pin the target, pound it, then a finisher.
  IEnumerator MountFlurry(UnitRef t, bool held, Vector3 dir) {
    // Clears headBusy on this early exit so the head isn't left locked.
    if (t == null || t.unit == null || t.Dead) {
      headBusy = false; yield break;
    }
    float ts = TitanScale(t);
    Vector3 headWay = dir; // torso holds this line for the rest
    Vector3 pinAt = OnGround(Aim(t));
    // Missing arms are regrown and set to full growth at once, so the mount always has fists.
    for (int i = 0; i < 2; i++)
      if (!ArmOk(i)) {
        Regrow(2 + i);
        growK[2 + i] = 1;
      } // bring an arm back for the mount
    if (!held) Floor(t, dir, 1f);
    Pin(t, held, pinAt, headWay, 0f); // grapple first - only on a legit mount
    quad = 0;
    down = 0;
    Vector3 from = pos;
    yield return Over(0.38f, (p, u) => {
      // Targets a ground-level spot set back from the pin by PinOff scaled to the target. air
      // tracks the height above ground.
      pos = Vector3.Lerp(from, new Vector3(pinAt.x, 0, pinAt.z) + dir * (-PinOff * ts), p);
      air = Mathf.Max(0, pos.y - OnGround(pos));
      visor.localScale = Vector3.one * (0.1f + p * 0.9f);
    });
    // land
    air = 0;
    Thud(OnGround(pos), 1.8f);
    Jolt(t, held, 1.6f);
    Sfx.MechSound(MechCue.Impact3, Aim(t), 0.9f);
    ScreenFx.Hitstop(0.1f, 0.05f);
    // Twelve punches, single blades, alternating arms.
    int landed = 0;
    for (int k = 0; k < 12; k++) {
      // An unheld target that gets more than 9 scaled units from the body ends the flurry.
      if (t.unit == null || t.Dead || (!held && Hydra.Flat(Foot(t), pos) > 9 * S)) break;
      int side = k % 2; // two alternating arms, not four: one blade each, half the clatter and reads cleaner
      if (!ArmOk(side)) side = 1 - side;
      float sg = side == 0 ? -1f : 1f;
      // The punches speed up across the flurry. Windup goes from 0.26 at k=0 to 0.075 at k=11, so
      // at k=5 (f≈0.455) it is about 0.176. Hang eases from 0.09 to 0.045.
      float f = k / 11f, windup = Mathf.Lerp(0.26f, 0.075f, f), hang = Mathf.Lerp(0.09f, 0.045f, f);
      Vector3 sp = MountStrike(t, k, sg);
      yield return Over(windup, (p, u) => {
        bh.target = sp;
        bh.speed = 14;
        LimbFace(shoulder[side], bh.pos);
        if (p > 0.5f) Grip(side, t, held);
      });
      Vector3 hand0 = handPos[side];
      yield return Over(hang, (p, u) => {
        bh.target = sp;
        bh.speed = 10;
        LimbFace(shoulder[side], bh.pos); // hang at the peak, still glued
      });
      PunchLands(t, held, sp, dir, k, 12);
      landed++;
      yield return Over(Mathf.Lerp(0.08f, 0.04f, f), (p, u) => {
        LimbTarget(shoulder[side], Vector3.Lerp(bh.pos, hand0, p), ElbowIn * 0.9f, sg); // snap back to guard
        bh.target = Vector3.Lerp(sp, shoulder[side] + dV(0.2f, -0.5f, -0.3f) * S, p);
        bh.speed = 4;
      });
      // After the sixth punch there is a roar pause, but only while the target lives.
      if (k == 5 && t.unit != null && !t.Dead) {
        // mid-barrage tell
        Sfx.MechSound(MechCue.BerserkRoar, mouthPos, 1f);
        yield return Over(0.55f, (p, u) => {
          headReach = p * p;
        });
        headReach = 0;
        spasmHead = Vector3.zero;
      }
    }

    // falls off (shared exit) -
    if (t.unit == null || t.Dead || landed < 12) {
      yield return Over(0.4f, (p, u) => {
        jet = -Mathf.Min(3f, u * 50);
      });
      if (held && t.unit != null) Drop(t, dir * 2, true);
      footW[0] = footW[1] = 0;
      headBusy = false;
      yield break;
    }

    // TOP OFF - an arm swings wide and crosses the screen once, hit-stop.
    int fist = ArmOk(1) ? 1 : 0;
    float fs = fist == 0 ? -1f : 1f;
    // The punch index only sets the distance; the side is 0, so there is no side offset.
    Vector3 face = MountStrike(t, 2, 0); // scale only
    yield return Over(0.5f, (p, u) => {
      bh.target = Vector3.Lerp(shoulder[fist], face - fwd * 2 * S, p);
      bh.speed = Mathf.Lerp(6, 34, p);
      LimbFace(shoulder[fist], bh.pos);
      if (p > 0.85f) Grip(fist, t, held);
    });
    ScreenFx.Hitstop(0.7f, 0.18f);
    Vector3 hand1 = handPos[fist], lastHand = hand1;
    yield return Over(0.09f, (p, u) => {
      Vector3 to = fist == 0 ? chest + dV(0.8f, -1.4f, 1) * (-1.5f * S) : chest + dV(-0.8f, -1.4f, -1) * (-1.5f * S);
      Vector3 h = Vector3.Lerp(hand1, to, p) - fwd * 6 * S * u;
      bh.pos = h;
      LimbFace(shoulder[fist], h);
      Trail(lastHand, h);
      lastHand = h;
    });
    ScreenFx.EndHitstopNow();
    Vector3 land = handPos[fist], g = OnGround(face);
    Blast(land, 3.5f, MePal.Rage);
    ClawQuake(g, dir, 1.3f);
    for (int i = 0; i < 3; i++) Fx.Ring(g + Vector3.up * 0.4f, Fx.Rot(Vector3.up, Vector3.forward), (1f + i) * S, (18 + 8 * i) * S, 0.45f + 0.1f * i, Pal.A(i == 1 ? MePal.Rage : Color.white, 0.8f - 0.2f * i), true, true);
    Jolt(t, held, 3);
    sagVel -= 3 * S;
    Share(t, 0.14f);
    // crunch: a chunk flies
    HitPart(2 + fist, partHp[2 + fist] + 1);
    yield return Over(0.5f, (p, u) => {
      bh.target = Vector3.Lerp(face - fwd * 2 * S, handPos[1 - fist] + Vector3.up * 30 * S, p);
      bh.speed = Mathf.Lerp(26, 8, p);
      LimbFace(shoulder[fist], bh.pos);
    });
    if (held && t.unit != null) Drop(t, dir * 4, true);
    yield return Over(0.6f, (p, u) => {
      jet = -Mathf.Min(4f, u * 70);
    });
    footW[0] = footW[1] = 0;
    headBusy = false;
  }

  IEnumerator PackGuard(UnitRef a, float hold) {
    lastGuard = Time.time;
    Fx.Star(visor, 1.8f * S, eyeCol, 0.12f);
    yield return Over(0.2f, (p, u) => jet = -p * 1.2f); // drop height
    jet = 0;
    guardUntil = Time.time + hold;
    headBusy = true;
    yield return Over(hold, (p, u) => {
    });              // let it read
    guardUntil = 0;
    headBusy = false;
    // p*16 reaches the cap of 8 halfway through and then holds there.
    yield return Over(UltBefore, (p, u) => jet = Mathf.Clamp(p * 16, 0, 8)); // back up
  }

  IEnumerator Parry(UnitRef a) {
    int arm = Vector3.Dot(Aim(a) - chest, right) >= 0 ? 1 : 0; // which side
    if (!MechArm(arm)) arm = 1 - arm;
    // If neither arm works there is no parry.
    if (!MechArm(arm)) yield break;
    float sg = arm == 0 ? -1f : 1;
    Vector3 d = Aim(a) - chest;
    // When the attacker sits at the chest, fall back to facing forward so the result isn't a zero
    // direction.
    d = d.sqrMagnitude > 0.0001f ? d.normalized : fwd;
    Vector3 lastTip = BladeTip(arm);
    yield return Over(0.12f, (p, u) => {
      Vector3 tp = BladeTip(arm);
      parryV = Vector3.Distance(tp, lastTip) / u / S;
      lastTip = tp;
      Vector3 want = chest + d * InnerReach * S * 0.55f + dV(0.1f, 0.6f, -0.4f) * S;
      bh.target = Vector3.Lerp(shoulder[arm], want, p);
      bh.speed = 16;
      LimbFace(shoulder[arm], bh.pos);
      Grip(arm, a, false);
    });
    yield return Over(0.18f, (p, u) => {
      Vector3 tp = BladeTip(arm);
      parryV = Vector3.Distance(tp, lastTip) / u / S;
      lastTip = tp;
      LimbFace(shoulder[arm], bh.pos);
    });
  } // brace, release
}
}
