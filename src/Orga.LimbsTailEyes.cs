using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio {
  partial class Orga : MonoBehaviour, IKaiju, IBeamEvader, IClashRole, IClashSwatter {
    void PoseArm(int side, float dt, float runK, Quaternion yawQ) {
      // Bone chain h, h+1, h+2 is upper arm, forearm and paw; 5 is the left arm, 8 the right.
      int h = side == 0 ? 5 : 8;
      float sd = side == 0 ? -1f : 1f;
      var hand = limbs[2 + side];
      Quaternion clavQ = world[1];
      Vector3 sh = joint[1] + clavQ * ((restHead[h] - restHead[1]) * S);
      armWS[side].To(Mathf.Clamp01(armW[side]), 4.5f + 4f * armSnap[side], 0.75f, dt);
      fistS[side].To(fist[side], 5f, 0.7f, dt);
      float wk = Mathf.Clamp01(armWS[side].x);
      float amp = gaitMode == 0 ? gaitAmp : 0.3f * gaitAmp;
      // Arms swing against their own side's leg: positive = forward.
      float swing = -sd * Mathf.Sin(gaitPhase) * ((1.6f + 1.4f * sprintK) * S) * amp * (0.4f + runK);
      Vector3 walk = sh + yawQ * new Vector3(sd * (0.9f + 0.2f * runK + 0.3f * sprintK) * S, 0,
        (1.5f + 0.4f * sprintK) * S + swing) +
        Vector3.up * (-4.3f * S + 0.15f * Mathf.Sin(breath + side) * S + 0.6f * S * runK +
                      1.1f * S * sprintK - Mathf.Abs(swing) * 0.25f);
      bool gnd = support[2 + side];
      Vector3 free = gnd ? hand.cur + Vector3.up * (4.6f * S) : walk;
      Vector3 target = Vector3.Lerp(free, armAim[side], wk);
      KeepOut(ref target, 0.6f);  // never through his own body
      {
        Vector3 want = Quaternion.Inverse(clavQ) * (target - joint[1]);
        if (!armSet[side]) { armS[side].x = want; armS[side].v = Vector3.zero; armSet[side] = true; }
        float speed = (gnd && wk < 0.5f) ? 9f : 3.4f + 6f * armSnap[side];
        armS[side].To(want, speed, 0.55f, dt);
        // A snap boost fades from 1 to 0 over half a second.
        armSnap[side] = Mathf.MoveTowards(armSnap[side], 0f, dt * 2f);
        target = joint[1] + clavQ * armS[side].x;
      }
      // A planted, low-weight arm is pulled 80% back to its unsmoothed target so spring lag
      // doesn't drag the hand off its plant.
      if (gnd && wk < 0.5f) target = Vector3.Lerp(target, free, 0.8f);
      KeepOut(ref target, 0.4f);
      if (boneK[h] < 0.5f) { local[h] = Quaternion.identity; Chain(h); Chain(h + 1); Chain(h + 2); return; }
      // With the forearm gone, aim the upper arm at the target and let the rest follow.
      Vector3 funnel = yawQ * new Vector3(sd * 0.7f, 0.1f, -1f);
      if (boneK[h + 1] < 0.5f) {
        Chain(h);
        Vector3 aim = target - joint[h];
        // Turns the clavicle frame so the forearm's rest offset points at the target.
        world[h] = Quaternion.FromToRotation(world[1] * restOff[h + 1], aim) * world[1];
        local[h] = Quaternion.Inverse(world[1]) * world[h];
        Chain(h + 1); Chain(h + 2);
        return;
      }
      TwoBone(h, h + 1, h + 2, target, funnel);
      Vector3 pawAt = joint[h + 1];
      Vector3 pawAim = pawAt;  // keep the elbow out of the body too
      KeepOut(ref pawAim, 0.3f);
      // If the elbow had to move out of the body, the target shifts by the same offset and the arm
      // is solved once more.
      if ((pawAim - pawAt).sqrMagnitude > 0.0001f) {
        target += pawAim - pawAt;
        TwoBone(h, h + 1, h + 2, target, funnel);
      }
      // Paw curl: unweighted at rest 38 degrees, planted -10 (flat), fully reaching 10 plus up to
      // 60 for a fist.
      float clench = (gnd && wk < 0.5f) ? -10f : 38f * (1f - wk);
      local[h + 2] = Quaternion.Euler(clench + 60f * fistS[side].x * wk + 10f * wk,
        0f, sd * 6f * (1f - wk));
      world[h + 2] = world[h + 1] * local[h + 2];
    }

    // ---------------- head look ----------------
    void AimHead(float dt) {
      Vector3 hj = joint[1] + world[1] * (restOff[2] * S);
      // A busy head, or one with no live target, uses headLook.
      Vector3 look = headBusy || target == null || target.unit == null ? headLook : Aim(target);
      // A zero look means none: gaze 20 units ahead.
      if (look == Vector3.zero) look = hj + fwd * 20f;
      if (headLookNow == Vector3.zero) headLookNow = look;
      // The gaze glides from target to target; while busy the head turns faster.
      headLookNow = Vector3.Lerp(headLookNow, look, Damp(headBusy ? 8f : 4f, dt));
      Vector3 rel = Quaternion.Inverse(world[1]) * (headLookNow - hj);
      float wantY = FennoVio.Neck.Yaw(rel, headYawS.x, 62f);
      float wantP = FennoVio.Neck.Pitch(rel, 42f, 46f);
      float snp = headBusy ? 3.2f : 2f;
      headYawS.To(wantY, snp, 0.82f, dt);
      headPitchS.To(wantP, snp, 0.82f, dt);
      float cap = headBusy ? 300f : 150f;
      // Caps turn speed at 150 degrees/s, 300 when busy.
      headYawS.v = Mathf.Clamp(headYawS.v, -cap, cap);
      headPitchS.v = Mathf.Clamp(headPitchS.v, -cap, cap);
      float roar = -38f * roarS.x;
      // Roar tilt plus any downward pitch never goes past -56: at pitch -20 a full roar of -38 is
      // held to -36.
      roar = Mathf.Max(roar, -56f - Mathf.Min(0f, headPitchS.x));
      headYawS.x = Mathf.Clamp(headYawS.x, -68f, 68f);
      float bob = headBob.x;
      // Pitch splits 45/55 between neck and head, yaw 50/50, roar 60/40.
      local[2] = Quaternion.Euler(headPitchS.x * 0.45f + roar * 0.6f + bob * 0.5f,
        headYawS.x * 0.5f, -headYawS.x * 0.08f);
      local[3] = Quaternion.Euler(headPitchS.x * 0.55f + roar * 0.4f + bob - 6f * jawS.x,
        headYawS.x * 0.5f, 0f);
      stretch[2] = neckLen * (1f + 0.25f * reachS.x);
    }

    // ---------------- skin ----------------
    /// <summary>Drives the dressed mesh (and its gape twin) from the bones.</summary>
    void WriteBones() {
      for (int b = 0; b < BoneN; b++) {
        Quaternion q = world[b] * restRot[b];
        // Lengthwise (y) scale also carries the bone's stretch.
        Vector3 sc = new Vector3(S * boneK[b], S * boneK[b] * stretch[b], S * boneK[b]);
        var t = boneT[b];
        t.position = joint[b];
        t.rotation = q;
        t.localScale = sc;
        if (gapeSkin != null && gapeShow > 0.001f) {
          // The gape twin keeps bones 2 to 4 at full scale whatever their boneK.
          float sh = (b == 2 || b == 3 || b == 4) ? 1f : boneK[b];
          var g = gapeT[b];
          g.position = joint[b];
          g.rotation = q;
          g.localScale = new Vector3(S * sh, S * sh * stretch[b], S * sh);
        }
      }
    }

    Vector3 LimbHome(int i, Quaternion yawQ, Vector3 rootP) {
      float sd = i % 2 == 0 ? -1f : 1f;
      if (i < 2) return rootP + yawQ * new Vector3(sd * 1.75f * S, 0f, -0.3f * S);
      return rootP + yawQ * (gaitMode == 2
        ? new Vector3(sd * 3.4f * S, 0f, 4.6f * S)     // hands planted well forward
        : new Vector3(sd * 3.6f * S, 0f, 2.4f * S));   // hands alongside the body
    }

    /// <summary>Four limbs: feet trail the body and step in a lifted arc once their drift passes a
    /// threshold, and only while no other supporting limb is mid-step. Sprinting shortens the steps,
    /// lifts the arc and deepens roll, twist and bob; each landing calls Footfall.</summary>
    void StepLimbs(float dt, float runK, Quaternion yawQ, Vector3 rootP, bool airborne) {
      // Support is rebuilt every frame from the gait mode, so a limb that stops qualifying stops
      // stepping at once.
      for (int i = 0; i < 4; i++) support[i] = false;
      if (gaitMode == 0) {                 // both legs bear the weight
        support[0] = true; support[1] = true;
      } else if (gaitMode == 1) {          // one leg plants, the other side's hand helps
        // With the left leg gone the right leg plants, and the hand on the side opposite the
        // planted leg helps, but only while that arm isn't reaching.
        int wp = partGone[10] ? 1 : 0;
        support[wp] = true;
        int sw = 2 + (1 - wp);
        if (ArmOk(1 - wp) && armW[1 - wp] < 0.5f) support[sw] = true;
      } else {
        if (ArmOk(0) && armW[0] < 0.5f) support[2] = true;
        if (ArmOk(1) && armW[1] < 0.5f) support[3] = true;
      }
      // Homes lead the body by 0.28 s of velocity (0.22 s at full sprint), capped: speed 10 with
      // S=1 and no sprint gives 2.8, clipped to 2.6.
      Vector3 lead = vel * (0.28f - 0.06f * sprintK);
      float leadMax = (2.6f + 1.8f * sprintK) * S;
      if (lead.magnitude > leadMax) lead = lead.normalized * leadMax;
      int step = -1;
      for (int i = 0; i < 4; i++) {
        var l = limbs[i];
        Vector3 home = LimbHome(i, yawQ, rootP) + lead;
        Vector3 want = OnGround(home);
        if (!l.set) { l.cur = want; l.set = true; }
        if (i < 2 && partGone[i == 0 ? 10 : 11]) { l.stepT = -1f; l.cur = Vector3.Lerp(l.cur, // severed leg hangs as a stump
          joint[0] + yawQ * new Vector3((i == 0 ? -1.6f : 1.6f) * S, -2.6f * S, 0.4f * S), Damp(8f, dt)); continue; }
        if (i < 2 && legHold[i]) { l.stepT = -1f; continue; } // a leg reaching is held in the air
        if (airborne && i < 2) {             // lifted off: legs reach forward together, not walking
          l.stepT = -1f;
          float legLen = (restOff[12].magnitude + restOff[13].magnitude) * S;
          Vector3 reach = joint[0] + yawQ *
            new Vector3((i == 0 ? -1.7f : 1.7f) * S, 0f, (0.6f + 1.2f * tuckS.x) * S) -
            Vector3.up * (legLen * (1f - 0.42f * tuckS.x) + 1.04f * S);
          l.cur = Vector3.Lerp(l.cur, reach, Damp(14f, dt));
        } else if (!support[i]) {
          l.stepT = -1f;                     // not bearing weight: a hand just follows the ground
          if (i >= 2) l.cur = want;
        } else if (l.stepT >= 0f) {
          l.stepT += dt / l.dur;
          float u = Mathf.Clamp01(l.stepT);
          float arc = Mathf.Sin(u * Mathf.PI) * (i >= 2 ? 1.6f : 1.2f) * S * (0.55f + 0.32f * runK + 0.15f * sprintK);
          // The landing spot keeps easing toward the current home, so a step begun while moving
          // lands short when the body stops.
          l.to = Vector3.Lerp(l.to, want, Damp(5f, dt));  // adapt to a stop
          // Quadratic ease in-out: u 0.25 gives 0.125, u 0.75 gives 0.875.
          float e = u < 0.5f ? 2f * u * u : 1f - Mathf.Pow(-2f * u + 2f, 2f) * 0.5f;
          l.cur = Vector3.Lerp(l.from, l.to, e) + Vector3.up * arc;
          step = i;
          if (l.stepT >= 1f) { l.stepT = -1f; l.cur = l.to; Footfall(l.cur, i >= 2, runK); }
        } else {
          l.still += dt;
          float drift = Hydra.Flat(l.cur, want);
          bool allowed = true;             // at most one supporting limb lifts at a time
          for (int j = 0; j < 4; j++) {
            if (j == i || !support[j] || limbs[j].stepT < 0f) continue;
            if (sprintK > 0.5f && limbs[j].stepT > 0.88f) continue; // approaching touchdown still counts as free
            allowed = false;
          }
          // The walk threshold ranges from 1*S at rest to 2.7*S at full run and sprint.
          float thresh = (gaitMode == 0 ? 1f + 0.7f * runK + 1f * sprintK : 1.4f) * S;
          // A foot that drifted a little also steps once it has stood still a while and the body is
          // nearly at rest.
          bool tuck = drift > 0.45f * S && l.still > 0.5f && bodySpeed < 0.5f * S;
          if ((drift > thresh || tuck) && allowed) {
            l.stepT = 0f; l.from = l.cur; l.to = want; l.still = 0f;
            // Walk steps last 0.62 s, 0.45 s at full run, 0.4 s at full sprint.
            l.dur = gaitMode == 0 ? Mathf.Lerp(Mathf.Lerp(0.62f, 0.45f, runK), 0.4f, sprintK)
              : (gaitMode == 1 ? 0.42f : 0.7f);
            step = i;
          }
        }
      }
      // Surge runs from +gaitAmp at lift-off to -gaitAmp at touchdown.
      strideSurge = step >= 0 && gaitMode == 0
        ? Mathf.Cos((step >= 0 ? Mathf.Clamp01(limbs[step].stepT) : 0f) * Mathf.PI) * gaitAmp : 0f;
      float u2 = step >= 0 ? Mathf.Clamp01(limbs[step].stepT) : 0f;
      if (step >= 0) {
        // The gait phase follows the committed step; with no step under way the gait settles.
        float ph = (step % 2 == 0 ? 0f : Mathf.PI) + u2 * Mathf.PI;
        gaitPhase = Mathf.LerpAngle(gaitPhase * Mathf.Rad2Deg, ph * Mathf.Rad2Deg,
          Damp(20f, dt)) * Mathf.Deg2Rad;
        // Amplitude builds to full in 1/3 s and fades over 2/3 s.
        gaitAmp = Mathf.MoveTowards(gaitAmp, 1f, dt * 3f);
      } else {
        gaitAmp = Mathf.MoveTowards(gaitAmp, 0f, dt * 1.5f);
      }
      float s = Mathf.Sin(gaitPhase), c = Mathf.Cos(gaitPhase);
      if (gaitMode == 0) {
        gaitRoll = s * (3.5f + 3f * runK + 2f * sprintK) * gaitAmp;
        gaitTwist = s * (6f + 6f * runK + 6f * sprintK) * gaitAmp;
        gaitBob = (0.12f + 0.22f * runK + 0.3f * sprintK) * S * Mathf.Abs(c) * gaitAmp;
        gaitBobK = Mathf.Abs(s) * gaitAmp;  // power trot actually hops
        gaitLean = 0f;
      } else if (gaitMode == 1) {
        gaitRoll = s * 6f * gaitAmp;
        gaitTwist = s * 10f * gaitAmp;
        gaitBob = 0.7f * S * Mathf.Abs(c) * gaitAmp;
        gaitBobK = Mathf.Abs(s) * gaitAmp;
        gaitLean = 6f * gaitAmp; // forward step: lean into it
      } else {
        gaitRoll = s * 8f * gaitAmp;
        gaitTwist = s * 14f * gaitAmp;
        gaitBob = 0.25f * S * Mathf.Abs(c) * gaitAmp;
        gaitBobK = 0f;
        gaitLean = 4f * Mathf.Abs(s) * gaitAmp;
      }
    }

    /// <summary>One footfall: the body sags and bobs with the impact, scaled by run and sprint; dust,
    /// pebbles, ground cracks and screen shake, with a dust blast and ring at a run. A hand lands
    /// lighter than a foot.</summary>
    void Footfall(Vector3 at, bool hand, float runK) {
      sagVel -= (hand ? 1.6f : 2.4f) * S * (0.8f + 0.9f * runK + 1f * sprintK); // body takes the step
      headBob.v += 40f + 60f * runK + 50f * sprintK;
      leanS.v += (14f + 26f * sprintK) * runK;  // the run leans into the step
      bodyOff.v += new Vector3(0, 0, 0.35f * runK) * S;
      if (runK > 0.6f) {  // at a run: a real stamp
        Fx3D.DustBlast(at, (1.6f + 1.2f * sprintK) * S * Titans.Smoke);
        Fx3D.Pebbles(at, -fwd + Vector3.up, 6, 8f, 0.3f * S);
        Fx.Ring(at + Vector3.up * 0.2f, Fx.Rot(Vector3.up, fwd), 0.5f * S, (3.5f + 2f * sprintK) * S,
          0.35f, Pal.A(BePal.Dust, 0.4f * Titans.Smoke), false, true);
        ScreenFx.Shake(0.45f + 0.35f * sprintK, 0.18f);
      }
      spasmRoll += Random.Range(-1f, 1f);
      Fx3D.DustPuff(at + Vector3.up * 0.3f, (hand ? 1.6f : 2.1f) * S * Titans.Smoke + 0.4f);
      if (runK > 0.3f || Random.value < 0.35f)
        Fx.GroundCrack(at, Vector3.up, (hand ? 1.6f : 2.2f) * S);
      if (Random.value < 0.5f) Fx3D.Pebbles(at, Vector3.up, 4, 4f, 0.25f * S);
      ScreenFx.Shake(0.3f + 0.35f * runK, 0.14f);
      if (mutated[3] && Random.value < 0.3f) // mutated: extra cracks
        Fx.GroundCrack(at, Vector3.up, 1.6f * S, true);
    }

    // ---------------- tail: simulated ----------------
    // A chain of spheres follows the FK tail bones under gravity, with fixed link lengths and
    // ground collision, kept out of nearby giants. A fast-moving distal tail pushes and hurts foes.
    void SimTail(float dt) {
      for (int i = 0; i < 5; i++) {
        tailFk[i] = joint[Tail0 + i];
        tailFkRot[i] = world[Tail0 + i];
      }
      tailFk[5] = joint[21] + world[21] * (restAxis[21] * (EndLen[21] * S * stretch[21]));
      // The tail re-seeds from the bone pose on first use, or when the root sphere is more than
      // 10*S from its bone (squared compare: 100*S*S), so a teleport or snap doesn't fling the
      // chain across the map.
      if (!tailSet || (tailP[0] - tailFk[0]).sqrMagnitude > 100f * S * S) {
        for (int i = 0; i < 6; i++) { tailP[i] = tailFk[i]; tailPrev[i] = tailFk[i]; tailGround[i] = groundY; }
        tailSet = true;
      }
      tailRayT -= dt;
      if (tailRayT <= 0f) { // ground under the tail, throttled and per-sphere so it follows the terrain
        tailRayT = 0.06f;
        for (int i = 1; i < 6; i++)
          tailGround[i] = KaijuTerrain.Floor(tailP[i] + Vector3.up * (4f * S), 12f * S, out Vector3 hit, out _)
            ? hit.y : groundY;
      }
      tailP[0] = tailFk[0];
      // Substeps are one per 1/60 s of frame time, capped at 4: dt 0.05 gives 3 steps of about
      // 0.0167 s; past 1/15 s each step grows longer instead.
      int subs = Mathf.Clamp(Mathf.CeilToInt(dt * 60f), 1, 4);
      float h = dt / subs;
      float stiffMul = 1f + 2.5f * tailStiff;
      for (int s = 0; s < subs; s++) {
        for (int i = 1; i < 6; i++) {
          // Verlet step: velocity is implied by the previous position and keeps 96.5% per substep.
          Vector3 vel = (tailP[i] - tailPrev[i]) * 0.965f;
          tailPrev[i] = tailP[i];
          tailP[i] += vel + Vector3.down * (24f * S * h * h); // weighted, falls with him
          // pull back toward the bone pose, scaled per substep
          float k = Mathf.Clamp01((0.2f - 0.028f * i) * stiffMul * h * 60f);
          tailP[i] = Vector3.Lerp(tailP[i], tailFk[i], k);
        }
        // Link lengths come from the current bone pose, so bone stretch carries into the
        // simulation. Solving from the root outward leaves sphere 0 pinned to its bone.
        for (int it = 0; it < 2; it++) { // inextensible links: never tears
          for (int i = 1; i < 6; i++) {
            float want = (tailFk[i] - tailFk[i - 1]).magnitude;
            Vector3 d = tailP[i] - tailP[i - 1];
            float cur = d.magnitude;
            if (cur > 1e-4f) tailP[i] = tailP[i - 1] + d * (want / cur);
          }
        }
        for (int i = 1; i < 6; i++) {
          float minY = tailGround[i] + TailRad[i] * S;
          if (tailP[i].y < minY) {
            tailP[i].y = minY;
            Vector3 pv = tailPrev[i];
            // On ground contact the previous x/z moves 25% toward the current position, so
            // horizontal velocity keeps 75%, acting as friction.
            tailPrev[i] = new Vector3(Mathf.Lerp(pv.x, tailP[i].x, 0.25f), Mathf.Max(pv.y, minY),
              Mathf.Lerp(pv.z, tailP[i].z, 0.25f));
          }
        }
      }
      // Keep the distal tail spheres out of any nearby giant's body column.
      {
        var all = Game.Units;
        for (int ti = 0; ti < all.Count; ti++) {
          var o = all[ti];
          if (o == null || ReferenceEquals(o, u) || o.unit == null || o.Dead || !o.Giant) continue;
          Vector3 oa = Behemoth.Aim(o);
          // A cheap horizontal cull on the middle sphere skips giants more than 20*S away.
          if (Hydra.Flat(oa, tailP[3]) > 20f * S) continue;
          float orad = Hydra.SizeOf(o) * 0.35f;
          Vector3 oa2 = Behemoth.Foot(o) + Vector3.up * orad; // column from above the foot up to the aim point
          for (int i = 2; i < 6; i++) {
            // Closest point on the vertical column from one radius above the foot up to the aim
            // height.
            Vector3 near_ = new Vector3(oa2.x, Mathf.Clamp(tailP[i].y, oa2.y, oa.y), oa2.z);
            Vector3 away = tailP[i] - near_;
            float want = orad + TailRad[i] * S;
            float dd = away.magnitude;
            // A sphere exactly on the column axis has no push direction and is left in place.
            if (dd < want && dd > 1e-3f) tailP[i] = near_ + away / dd * want;
          }
        }
      }
      // Runs after collision, so the drawn tail matches the pushed spheres. The rotation maps each
      // FK segment onto its simulated one and keeps the bone's twist.
      for (int i = 0; i < 5; i++) { // the bone follows the simulated joint
        int b = Tail0 + i;
        Vector3 was = tailFk[i + 1] - tailFk[i];
        Vector3 now = tailP[i + 1] - tailP[i];
        world[b] = Quaternion.FromToRotation(was, now) * tailFkRot[i];
        joint[b] = tailP[i];
      }
      tailHitT -= dt;
      if (tailHitT <= 0f && Fighting && foes.Count > 0) {
        tailHitT = 0.1f;
        for (int i = 2; i < 6; i++) { // only the distal spheres strike
          // Speed is measured over the last substep only.
          Vector3 v = (tailP[i] - tailPrev[i]) / Mathf.Max(1e-4f, h);
          float sp = v.magnitude;
          // The tail pushes from 5*S; above 12*S it also hurts. The push is capped at 22 plus 4
          // upward, scaled by the foe's weight.
          if (sp < 5f * S) continue;
          SmallIn(tailP[i], (TailRad[i] + 0.6f) * S, tailHits, 10);
          for (int k = 0; k < tailHits.Count; k++) {
            var o = tailHits[k];
            Vector3 dir = v / sp;
            Vector3 push = dir * Mathf.Min(sp * 0.7f, 22f) + Vector3.up * 4f;
            o.Push(push * Hydra.Weight(o));
            if (sp > 12f * S) Hurt(o, 40f, Vector3.zero);
          }
        }
      }
    }

    // ---------------- eyes ----------------
    /// <summary>Tints the eye material groups: gold corneas and canthi, dark red irises.</summary>
    void TintEyes(ModelSkin s) {
      if (s == null) return;
      s.TintGroup(78, new Color(1.4f, 0.9f, 0.4f), OrPal.Eye * 2.2f);       // cornea: bright gold
      s.TintGroup(88, new Color(1.4f, 0.9f, 0.4f), OrPal.Eye * 2.2f);
      s.TintGroup(80, new Color(1.4f, 0.9f, 0.4f), OrPal.Eye * 2.2f);       // canthal triangle: gold
      s.TintGroup(79, new Color(0.25f, 0.04f, 0.02f), new Color(0.5f, 0.05f, 0.01f)); // iris: dark red
      s.TintGroup(89, new Color(0.25f, 0.04f, 0.02f), new Color(0.5f, 0.05f, 0.01f));
    }

    void BuildEyes() {
      TintEyes(skin);
      Vector3[] pupilCtr = new Vector3[2];
      for (int g = 0; g < skin.SurfaceCount; g++) { // eye centres and iris direction
        int mat = skin.MaterialAt(g);
        // Materials 78/79 belong to eye 0 and 88/89 to eye 1; 78 and 88 are corneas, 79 and 89
        // irises.
        int e = mat == 78 || mat == 79 ? 0 : mat == 88 || mat == 89 ? 1 : -1;
        if (e < 0) continue;
        var vs = skin.SourceAt(g).vertices;
        if (vs.Length == 0) continue;
        Vector3 c = Vector3.zero;
        foreach (var v in vs) c += v;
        c /= vs.Length;
        if (mat == 78 || mat == 88) {
          eyeC[e] = c;
          float r = 0f;
          foreach (var v in vs) r = Mathf.Max(r, (v - c).magnitude);
          // Radius is floored at 0.1.
          eyeR[e] = Mathf.Max(0.1f, r);
        } else {
          pupilCtr[e] = c;
        }
      }
      for (int e = 0; e < 2; e++) {
        // Fallback mesh-space centre when no cornea group was found.
        if (eyeC[e] == Vector3.zero)
          eyeC[e] = new Vector3(e == 0 ? -1.52f : 1.52f, 10.56f, 6.01f);
        Vector3 d = pupilCtr[e] != Vector3.zero ? pupilCtr[e] - eyeC[e] : new Vector3(e == 0 ? -1f : 1f, 0f, 0.3f);
        // The outward direction is tilted forward by 0.35 before normalising.
        eyeOut[e] = (d.normalized + Vector3.forward * 0.35f).normalized;
      }
      // Both shared meshes are built in this one block, keyed only on haloMesh.
      if (haloMesh == null) {
        var hm = new MB();
        // Halo: centre vertex 0, inner ring 1..20 at radius 0.35, outer ring 21..40 at radius 1
        // with alpha 0 so the glow fades out.
        int pin = hm.V(Vector3.zero, new Color(1f, 0.92f, 0.6f, 0.95f));
        for (int i = 0; i < 20; i++) {
          float a = i * Mathf.PI * 2f / 20;
          hm.V(new Vector3(Mathf.Cos(a) * 0.35f, Mathf.Sin(a) * 0.35f, 0f), new Color(1f, 0.62f, 0.12f, 0.55f));
        }
        for (int i = 0; i < 20; i++) {
          float a = i * Mathf.PI * 2f / 20;
          hm.V(new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f), new Color(1f, 0.35f, 0.02f, 0f));
        }
        for (int i = 0; i < 20; i++) {
          int a = 1 + i, b = 1 + (i + 1) % 20, c = 21 + i, d = 21 + (i + 1) % 20;
          hm.Tri(pin, a, b);
          hm.Quad(a, c, d, b);
        }
        haloMesh = hm.ToMesh("tae_or_eyehalo");
        var lm = new MB();
        // Lid is a hemisphere from pole to equator, 7 rows of 16+1 vertices; the seam column is
        // duplicated so the ring closes.
        for (int r = 0; r <= 6; r++) {
          float ph = r / 6f * Mathf.PI * 0.5f;
          for (int c = 0; c <= 16; c++) {
            float th = c / (float)16 * Mathf.PI * 2f;
            Color cc = Color.Lerp(OrPal.HideDark, OrPal.Hide, r / 6f);
            lm.V(new Vector3(Mathf.Sin(ph) * Mathf.Cos(th), Mathf.Cos(ph), Mathf.Sin(ph) * Mathf.Sin(th)), cc);
          }
        }
        for (int r = 0; r < 6; r++)
          for (int c = 0; c < 16; c++) {
            int a = r * (16 + 1) + c, b = a + 1, d = a + 16 + 1, e = d + 1;
            lm.Quad(a, b, e, d);
          }
        lidMesh = lm.ToMesh("tae_or_lid");
      }
      for (int e = 0; e < 2; e++) {
        var go = new GameObject("eye_glow");
        go.transform.SetParent(root, false);
        go.AddComponent<MeshFilter>().sharedMesh = haloMesh;
        Renderer r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = Mats.Add; // additive glow
        Fx.NoShadow(r);
        eyeHalo[e] = go.transform;
        for (int L = 0; L < 2; L++) {
          var lg = new GameObject(L == 0 ? "lid_upper" : "lid_lower");
          lg.transform.SetParent(root, false);
          lg.AddComponent<MeshFilter>().sharedMesh = lidMesh;
          KaijuLighting.Bind(lg.AddComponent<MeshRenderer>(), lidMesh); // lit like the body
          if (L == 0) lidUp[e] = lg.transform; else lidLo[e] = lg.transform;
        }
      }
      blinkAt = Time.time + Random.Range(2f, 5f);
    }

    /// <summary>
    /// Sets the eye halos and lids on the skull each frame. A blink comes every 2 to 5 s and
    /// lasts 0.18 s; now and then only one eye blinks. A lost eye (part 0 or 1) or skull shows
    /// nothing, and the lids shut in death.
    /// </summary>
    void PoseEyes(float dt) {
      if (eyeHalo[0] == null) return;
      float now = Time.time;
      if (blinkT < 0f && now >= blinkAt) {
        blinkT = 0f;
        blinkOne = Random.value < 0.2f;
        blinkAt = now + Random.Range(2f, 5f);
      }
      float shut = 0f;
      if (blinkT >= 0f) {
        blinkT += dt;
        shut = Mathf.Sin(Mathf.Clamp01(blinkT / 0.18f) * Mathf.PI);
        if (blinkT >= 0.18f) blinkT = -1f;
      }
      eyeGlow = Mathf.MoveTowards(eyeGlow, dead || dying ? 0f : 1f + 0.8f * roarK, dt * 3f);
      Quaternion head = world[Skull];
      Vector3 up = head * Vector3.up;
      for (int e = 0; e < 2; e++) {
        bool shown = eyeShown[e] && !partGone[e] && boneK[Skull] > 0.5f;
        float lid = dead || dying ? 1f : (blinkOne && e == 1 ? 0f : shut);
        Vector3 p = joint[Skull] + head * ((eyeC[e] - restHead[Skull]) * S);
        Vector3 outw = head * eyeOut[e];
        Quaternion face = Quaternion.LookRotation(outw, up);
        float r = eyeR[e] * S;
        eyeHalo[e].gameObject.SetActive(shown && eyeGlow > 0.01f);
        eyeHalo[e].position = p + outw * (0.2f * r);
        eyeHalo[e].rotation = face;
        eyeHalo[e].localScale = Vector3.one * (r * 2.2f * eyeGlow * (1f - 0.9f * lid));
        // The upper lid swings down over the eye and the lower one up to meet it.
        lidUp[e].gameObject.SetActive(shown);
        lidLo[e].gameObject.SetActive(shown);
        lidUp[e].position = p;
        lidLo[e].position = p;
        lidUp[e].rotation = face * Quaternion.Euler(Mathf.Lerp(-70f, 10f, lid), 0f, 0f);
        lidLo[e].rotation = face * Quaternion.Euler(180f + Mathf.Lerp(70f, -10f, lid), 0f, 0f);
        lidUp[e].localScale = Vector3.one * (r * 1.08f);
        lidLo[e].localScale = Vector3.one * (r * 1.05f);
      }
    }

    /// <summary>
    /// Where a close-up looks from: between the eyes on the skull, facing out along the head.
    /// Before the first pose, the head point and his facing stand in.
    /// </summary>
    internal void EyeView(out Vector3 eye, out Vector3 outward) {
      eye = poseSet ? joint[Skull] + world[Skull] * (((eyeC[0] + eyeC[1]) * 0.5f - restHead[Skull]) * S) : HeadPos;
      outward = poseSet ? headDir : fwd;
    }

    // ---------------- gape life ----------------
    void SetGape(float show, float open) {
      // Without a gape skin the gape never shows.
      gapeShow = gapeSkin != null ? Mathf.Clamp01(show) : 0f;
      engulf = Mathf.Clamp01(open);
      bool on = gapeShow > 0.5f;
      if (gapeSkin != null) {
        // Part ids 90 to 93 stay hidden on the gape skin.
        gapeSkin.SetShown(id => id < 90 || id > 93, on); // the gape omits the eyes
        gapeSkin.SetMorph(engulf);
      }
      if (membraneR != null) membraneR.forceRenderingOff = !on || memRest == null;
      // Hiding the gape also ends any wrap.
      if (!on) wrapOn = false;
    }

    /// <summary>Poses the mouth membrane from the head bone, opened by the engulf morph and, while
    /// wrapping, pulled around the axis between wrapLo and wrapHi.</summary>
    void PoseGape() {
      if (membrane == null || memRest == null) return;
      Quaternion sh = world[3];
      Vector3 shj = joint[3];
      Vector3 axis = wrapHi - wrapLo;
      float axisLen = axis.magnitude;
      // A degenerate wrap axis falls back to up.
      Vector3 axisDir = axisLen > 0.001f ? axis / axisLen : Vector3.up;
      float wrap = wrapOn ? Mathf.Clamp01(wrapK) : 0f;
      for (int i = 0; i < memRest.Length; i++) {
        Vector3 p = shj + sh * ((memRest[i] + memDelta[i] * engulf - restHead[3]) * S);
        if (wrap > 0.001f) {
          // Each vertex projects onto the wrap segment, clamped to its ends.
          float along = Mathf.Clamp(Vector3.Dot(p - wrapLo, axisDir), 0f, axisLen);
          Vector3 centre = wrapLo + axisDir * along;
          Vector3 rel = p - centre;
          float rl = rel.magnitude;
          Vector3 wrapped = centre + (rl > 0.0001f ? rel / rl : Vector3.up) *
            (wrapRad + 0.25f * S);
          // Per-vertex reach (x1.4, clamped) sets how far it wraps; wrapAll raises every vertex
          // toward full.
          float influence = wrap * Mathf.Lerp(Mathf.Clamp01(memReach[i] * 1.4f), 1f, wrapAll);
          p = Vector3.Lerp(p, wrapped, influence);
          // A ripple at 9 rad/s, amplitude 0.12*S, travels along the axis.
          p += (wrapped - centre).normalized * (Mathf.Sin(Time.time * 9f + along * 0.8f) * 0.12f * S * influence);
        }
        memNow[i] = p;
      }
      membrane.SetVertices(memNow);
      if (membraneLit != null) membraneLit.Deform(memNow);
      membrane.RecalculateBounds();
    }

    // ---------------- cinema hooks ----------------
    internal bool CinemaReady {
      get { return Fighting && !busy && downT <= 0f && !cineHeld && LegsLost == 0 && !partGone[2]; }
    }
    internal Vector3 CinemaFace {
      get { return HeadPos + Vector3.up * (0.4f * S); }
    }
    internal bool CinemaHold() {
      if (!Fighting || downT > 0f) return false;
      if (!Combat.May(u)) return false;
      if (busy) Interrupt();
      cineAt = Time.unscaledTime;
      cineRoar = -1f;
      cineLook = BodyCenter + fwd * (30f * S);
      StartCoroutine(Run(CinemaHeld()));
      Combat.Bind(u, Combat.Kind.Cinema);
      return true;
    }
    IEnumerator CinemaHeld() {
      cineHeld = true;
      headBusy = true;
      // The hold ends 1.5 s of unscaled time after the last refresh; CinemaPose and CinemaRoar
      // refresh it.
      while (cineHeld && Fighting && Time.unscaledTime - cineAt < 1.5f) {
        CinemaTick(Time.deltaTime);
        yield return null; // the hold times out on unscaled time
      }
      cineHeld = false;
      cineRoar = -1f;
      roarK = 0f;
    }
    internal void CinemaPose(Vector3 look, float snarl, bool roaring) {
      if (!cineHeld) return;
      cineAt = Time.unscaledTime;
      cineLook = look;
      cineSnarl = snarl;
    }
    internal void CinemaRoar() {
      // The roar sound plays even when no hold is active.
      calls.Play(KaijuCue.OrgaRoar, C, 2f, 1f);
      if (!cineHeld) return;
      cineAt = Time.unscaledTime;
      cineRoar = 0f;
      Kick(-fwd + Vector3.up * 0.3f, 1.2f);
      sagVel -= 2f * S;
      Fx.Star(CannonPos, 5f * S, OrPal.GoldHot, 0.25f);
      Fx3D.Flash(CannonPos, OrPal.Gold, 30f * S, 5f, 0.3f);
    }
    internal void CinemaRelease() { cineHeld = false; }
  }
}
