using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FennoVio {
internal partial class Mechanoid : MonoBehaviour, IKaiju, IBeamEvader, IClashRole {
  IEnumerator Kick(int leg, UnitRef t) {
    // Low window: sweep lead-leg into ducking crowd.
    float s = leg == 0 ? -1f : 1f, T = Tempo;
    nextStrikeAt = Time.time + 1.4f * T; // locomotion resumes after the sweep lands
    var kick = new LegKick { owner = this, t = t, sg = s, leg = leg };
    // Draw the leg back, then drive it through the target.
    yield return Over(0.22f * T, kick.WindUp);
    kick.last = footPos[leg];
    kick.hit = false;
    yield return Over(0.11f * T, kick.Strike);
    jet = 0;
    yield return Over(0.32f * T, kick.Recover);
    boosted = false;
  }

  IEnumerator LaunchPack(UnitRef t) {
    // Close answer: the pack hurtles away on a fixed arc to a spot over the target
    // and the blast happens up there.
    BladesIn();
    var brace = new BraceMove { self = this, t = t };
    yield return Over(0.6f, brace.Lower);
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
    Fx.Ring(packFrom, Fx.Rot(fwd, Vector3.up), 1f * S, 9f * S, 0.3f, Pal.A(Color.white, 0.6f), true, true);
    sagVel -= 3 * S;
    ScreenFx.Shake(1f, 0.3f);
    brace.moved = 0f;
    yield return Over(0.5f, brace.Push);           // unburden + drop
    yield return Over(0.3f, brace.Rise); // rises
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
    var mount = new MountMove { self = this, t = t, held = held, pinAt = pinAt, headWay = headWay, from = pos, ts = ts };
    yield return Over(0.38f, mount.Leap);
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
      var claw = new ClawMove { sg = sg, side = side, f = f, blow = new MountBlowMove { k = k, mount = mount } };
      yield return Over(windup, claw.Raise);
      claw.hand0 = handPos[side];
      yield return Over(hang, claw.Rake);
      PunchLands(t, held, claw.sp, dir, k, 12);
      landed++;
      yield return Over(Mathf.Lerp(0.08f, 0.04f, f), claw.Recover);
      // After the sixth punch there is a roar pause, but only while the target lives.
      if (k == 5 && t.unit != null && !t.Dead) {
        // mid-barrage tell
        Sfx.MechSound(MechCue.BerserkRoar, mouthPos, 1f);
        yield return Over(0.55f, mount.Roar);
        headReach = 0;
        spasmHead = Vector3.zero;
      }
    }

    // falls off (shared exit) -
    if (t.unit == null || t.Dead || landed < 12) {
      yield return Over(0.4f, mount.Unwind);
      if (held && t.unit != null) Drop(t, dir * 2, true);
      footW[0] = footW[1] = 0;
      headBusy = false;
      yield break;
    }

    // TOP OFF - an arm swings wide and crosses the screen once, hit-stop.
    mount.fist = ArmOk(1) ? 1 : 0;
    mount.fs = mount.fist == 0 ? -1f : 1f;
    int fist = mount.fist;
    yield return Over(0.5f, mount.ChargeFist);
    Vector3 face = mount.face;
    ScreenFx.Hitstop(0.7f, 0.18f);
    mount.hand1 = handPos[fist]; mount.lastHand = mount.hand1;
    yield return Over(0.09f, mount.Punch);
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
    yield return Over(0.5f, mount.Gloat);
    if (held && t.unit != null) Drop(t, dir * 4, true);
    yield return Over(0.6f, mount.JumpOff);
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
    yield return Over(hold, (p, h) => {
      // Back kept to the attacker so the pack takes the blows (Behind), crouched, looking back
      // over the shoulder.
      if (a != null && a.unit != null) { TurnTo(pos + (pos - Foot(a)), 240f, h); headLook = Aim(a); }
      crouch = 0.5f; lean = 18f;
    });              // let it read
    guardUntil = 0;
    headBusy = false;
    // p*16 reaches the cap of 8 halfway through and then holds there.
    yield return Over(0.3f, (p, u) => jet = Mathf.Clamp(p * 16, 0, 8)); // back up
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
    var slash = new BladeSlash { owner = this, arm = arm, sg = sg, d = d, lastTip = BladeTip(arm) };
    yield return Over(0.12f, slash.Slash);
    yield return Over(0.18f, slash.Recover);
  } // brace, release
}
}
