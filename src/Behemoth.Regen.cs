using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace FennoVio {
  internal partial class Behemoth {
    // ---- regeneration: lose a part, the body refills and grows it back ---------
    // Body part ids: 0..3 limbs (L arm, R arm, L leg, R leg), 4 tail rod,
    // 5..8 torso wounds.
    private static int BoxPart(int b) {
      if (b == 8) return 0;
      if (b == 9) return 1;
      if (b == 10) return 2;
      if (b == 11) return 3;
      if (b >= 4 && b < 8) return 4;
      // Box 2 maps to torso wound 6 half the time, else 7 or 8 at a quarter each. The next line
      // does the same with 5 in place of 6.
      if (b == 2) return Random.value < .5f ? 6 : (Random.value < .5f ? 7 : 8);
      return Random.value < .5f ? 5 : (Random.value < .5f ? 7 : 8);
    }
    // random part, or the part nearest the attacker
    private int PickRegenPart(UnitRef attacker) {
      int pick;
      // A three-box burst is one meat hit, not one per box. Keep the foot/leg
      // that was struck instead of landing a separate arm wound for each copy.
      if (lastBox >= 0 && Time.time - lastBoxT < .35f) pick = BoxPart(lastBox);
      else if (attacker == null || attacker.unit == null || Random.value < 0.3f) pick = Random.Range(0, 9);
      else {
        // If every part is lost, pick stays 5 and falls through to the fallback below.
        var from = Aim(attacker); float best = float.MaxValue; pick = 5;
        for (int i = 0; i < 9; i++) { if (rLost[i]) continue; float d = (RPartPos(i) - from).sqrMagnitude; if (d < best) { best = d; pick = i; } }
      }
      if (!rLost[pick]) return pick;
      // a chosen part that's already gone falls to the first torso wound still there
      for (int i = 5; i < 9; i++) if (!rLost[i]) return i;
      // Only torso wounds are tried as a fallback, so this returns -1 once all four are gone, even
      // if limbs still stand.
      return -1;                              // nothing left to hit
    }
    private void PartDamage(float dmg, UnitRef attacker) {
      if (!RegenOn || rising || dying || dead || dmg <= 0f) return;
      int p = PickRegenPart(attacker);
      if (p >= 0) {
        rHp[p] -= dmg; lastInjury[p] = Time.time;
        var pp = RPartPos(p);
        if (Time.time >= nextHitBlood) {
          nextHitBlood = Time.time + .1f;
          Blood(pp, (pp - chest).normalized, S, 5, groundY);
        }
        if (rHp[p] <= 0f) LosePart(p, attacker);
      }
      // a hit on the tail or torso (or one that found no part) may also strike
      // the standing plate nearest the attacker
      if (Random.value < .4f && (p < 0 || p >= 4)) {
        var from = attacker != null && attacker.unit != null ? Aim(attacker) : chest + dorsal * (3f * S);
        int s = -1; float best = float.MaxValue;
        for (int i = 0; i < 12; i++) {
          // Plates that are unset, already broken or not shown cannot be struck.
          if (plateBones[i] == null || spBroken[i] || !SpineShown(i)) continue;
          float d = (spineTip[i] - from).sqrMagnitude;
          if (d < best) { best = d; s = i; }
        }
        if (s >= 0) {
          // Plates take 1.4 times the hit.
          spHp[s] -= dmg * 1.4f;
          if (spHp[s] <= 0f) BreakSpine(s);
        }
      }
    }
    // a plate snaps: the piece is whipped away and the plate is hidden until it regrows
    private void BreakSpine(int s) {
      // Clearing spRegrow also cancels a regrow already under way.
      spBroken[s] = true; spRegrow[s] = false; spGrowK[s] = 0f; spHp[s] = 0f;
      Vector3 tip = spineTip[s];
      Glyphs.Star(tip, 2f * S, BePal.RayCore, .1f);
      Fx3D.Sparks(tip, dorsal, 10, 9f, BePal.RayCore, BePal.RayDeep, .05f);
      var go = new GameObject("TAE_BeChunk"); go.transform.position = tip;
      var c = go.AddComponent<BeChunk>();
      // the piece is a capture of the plate's own surface
      if (plateBones[s] != null)
        c.capturedSurface = godzilla.Capture(go.transform, plateBones[s]);
      if (c.capturedSurface != null)
        Part("plate", c.capturedSurface, go.transform, Mats.Solid2);
      else {
        // fall back on a copy of the quill mesh if the capture is unavailable
        var copy = Part("quill", spineT[s].GetComponent<MeshFilter>().sharedMesh, go.transform, Mats.Solid2);
        copy.localScale = new Vector3(S, spineT[s].localScale.y * .7f, S);
        copy.localRotation = spineT[s].rotation;
      }
      c.v = (dorsal + Random.insideUnitSphere * .6f).normalized * Random.Range(8f, 13f);
      // Visible group s + 2 belongs to plate s.
      godzilla.SetGroupVisible(s + 2, false);
      c.spin = Random.insideUnitSphere * 400f;
      c.restY = groundY + .2f * S; c.size = .4f * S;
    }
    // a limb gives out or the tail snaps: meat flies, drops thud, a ground tremor
    private void LosePart(int p, UnitRef attacker) {
      // A part can be lost only once until it regrows.
      if (rLost[p]) return;
      rLost[p] = true; rGrowing[p] = false; rGrow[p] = 0f; rHp[p] = 0f;
      rLostAt[p] = lastInjury[p] = Time.time; bleedDue[p] = 0f; portTracked[p] = false;
      // Max keeps any later cooldown already set. A loss never brings the next regrow forward, and
      // always holds it back at least 2.5 s.
      nextRegrowAt = Mathf.Max(nextRegrowAt, Time.time + 2.5f);   // the whole body does one thing at a time
      var pp = RPartPos(p);
      var away = attacker != null && attacker.unit != null ? pp - Aim(attacker) : pp - chest;
      // The throw never points downward. A zero vector falls back to behind him.
      away.y = Mathf.Max(0f, away.y); away = away.sqrMagnitude > .0001f ? away.normalized : -fwd;
      Blood(pp, away, S, 18, groundY);
      // A failed shed is caught, so the blood, blast and stagger below still run; it warns once
      // under one key.
      try { ShedPart(p, away); } catch (System.Exception e) { Plugin.WarnOnce("beshed", "A behemoth part could not be shed: " + e.Message); }
      VfxKit.Explosion(pp, .9f * S, BlastKind.Atomic, away);
      Fx3D.Steam(pp, 6, 1.4f * S);
      Vfx.Light(pp, BePal.RayDeep, 16f * S, 4f, .6f, 0.3f);
      ScreenFx.Hitstop(.08f, .05f);
      calls.Play(KaijuCue.GodzillaPain, headPos, 1f, 1f);
      // the body sags (harder for a leg) and the head is thrown away from the blow
      sagVel -= (p == 2 || p == 3 ? 3f : 1.5f) * S;
      headVel += away * (6f * S) + Vector3.up * (3f * S);
      if (p == 4)                              // plates no longer shown with the tail gone count as broken
        for (int i = 0; i < 4; i++) if (!SpineShown(i)) { spBroken[i] = true; spRegrow[i] = false; spGrowK[i] = 0f; }
      if (p >= 5) {                            // a torso wound may take a plate along
        // Random.Range(4, Length) skips the first four slots, so plateSlots needs at least five
        // entries.
        int s = plateSlots[Random.Range(4, plateSlots.Length)];
        if (!spBroken[s] && Random.value < .5f) BreakSpine(s);
      }
      // losing a limb or the tail makes a busy body that is free to react stagger
      if (p <= 4 && busy && !Steady && !directed && !seized && !heldDown && downT <= 0 && !falling && !rising) {
        Interrupt();
        StartCoroutine(Run(Stagger(away)));
      }
    }
    // a small standing copy of a mesh: own transform/mesh/material, same scale & pose
    private static Transform CopyOf(Transform src, Transform parent) {
      var mfS = src.GetComponent<MeshFilter>();
      // Null when the source has no mesh.
      if (mfS == null) return null;
      var go = new GameObject(src.name);
      // lossyScale and a world-space SetParent keep the copy's world pose and size under any
      // parent.
      go.transform.position = src.position; go.transform.rotation = src.rotation; go.transform.localScale = src.lossyScale;
      var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = mfS.sharedMesh;
      var mr = go.AddComponent<MeshRenderer>(); mr.sharedMaterial = Mats.Solid2;
      go.transform.SetParent(parent, true);
      return go.transform;
    }
    private void ShedPart(int p, Vector3 away) {
      var pp = RPartPos(p);
      var go = new GameObject("TAE_BeChunk"); go.transform.position = pp;
      var root = go.transform;
      float kind = S;
      Mesh captured = null;
      switch (p) {
        case 0: case 1: { string sd = sides[p];
          captured = godzilla.Capture(root, sd + "Forearm", sd + "Hand");
          kind = 1.2f * S; break;
        }
        case 2: case 3: { string sd = sides[p - 2];
          captured = godzilla.Capture(root, sd + "Shin", sd + "Foot");
          kind = 1.5f * S; break;
        }
        case 4: {                            // the tail rod: a long piece of the meshed structure
          var names = new List<string>();
          for (int j = 7; j < TlN; j++) names.Add("tail" + j);
          // This takes plates 0 and 1 (9 and 7 are above 6) and skips 2 and 3.
          for (int i = 0; i < 4; i++) if (9 - i * 2 > 6) names.Add(plateBones[i]);
          captured = godzilla.Capture(root, names.ToArray());
          kind = 1.6f * S; break;
        }
        default: {
          // Torso part ids 5..8 index wounds 0..3.
          var axis = woundT[p - 5] != null ? woundT[p - 5].forward : away;
          for (int i = 0; i < 3; i++) {
            var s = new GameObject("slab");
            s.AddComponent<MeshFilter>().sharedMesh = slabMesh;
            KaijuLighting.Bind(s.AddComponent<MeshRenderer>(), slabMesh);
            s.transform.position = pp + axis * (0.3f * S) + Random.insideUnitSphere * (.5f * S);
            s.transform.rotation = Random.rotation; s.transform.localScale = Vector3.one * (Random.Range(.6f, 1f) * S);
            s.transform.SetParent(root, true);
          }
          // Slabs fly out along the wound's facing, blended with the throw.
          away = (away + axis).normalized; kind = .9f * S; break;
        }
      }
      var c = go.AddComponent<BeChunk>();
      c.flesh = true;
      // Torso wounds leave captured null, so they fly as slabs with no cut cap.
      if (captured != null) {
        c.capturedSurface = captured;
        Part("detached_surface", captured, root, Mats.Solid2);
        // the wound: a cap fitted to the severed cross-section, placed in bone space
        var bone = godzilla.Bone(shedBone[p]);
        var cap = Part("torn underside", TornFace(p), root, Mats.Solid2);
        cap.position = bone.TransformPoint(shedPort[p]);          // cut centre
        cap.rotation = Fx.Rot(-bone.forward, bone.up);
        cap.localScale = Vector3.one * CutRadius(p);
        c.cutFace = cap;
      }
      c.v = away * Random.Range(7f, 11f) + Vector3.up * Random.Range(7f, 11f);
      c.spin = Random.insideUnitSphere * 260f;
      c.restY = groundY + .45f * S; c.size = kind;
    }
    // ---- regrowth --------------------------------------------------------------
    void StartGrow(int p, float seconds) {
      if (!rLost[p] || rGrowing[p]) return;
      // Regrowth starts at .02, the same value the stumps treat as not yet grown. The .4 s floor
      // keeps dt / rDur finite and every regrow visible.
      rGrowing[p] = true; rGrow[p] = .02f; rDur[p] = Mathf.Max(.4f, seconds);
      var pp = RPartPos(p);
      calls.Play(KaijuCue.Regrow, pp, .85f, .85f);
      Glyphs.Glow(pp, S, 5f * S, Pal.A(BePal.Ray, .8f), 0.3f, true);
      Glyphs.Ring(pp, Fx.Face(pp, Vector3.up), .5f * S, 5f * S, .4f, Pal.A(BePal.RayDeep, .7f), true, .85f, .12f);
      Fx3D.Steam(pp, 8, 1.6f * S); Vfx.Light(pp, BePal.Ray, 14f * S, 3f, .5f, 0.3f);
      sagVel -= .8f * S; heat = Mathf.Max(heat, .85f);
    }
    void FinishGrow(int p) {
      rGrowing[p] = false; rLost[p] = false; rGrow[p] = 1f; rTimes[p]++; regrowths++;
      // The bonus caps at three regrowths: ×1.1 after the first, ×1.3 from the third on. The floor
      // of 1 keeps the rHp / rMax division in UpdateWounds away from zero.
      rMax[p] = Mathf.Max(1f, RShare[p] * maxHp * (1f + .1f * Mathf.Min(3, rTimes[p])));   // a part that has come back a few times earns a little more meat
      rHp[p] = rMax[p]; rScar[p] = 1f; heat = Mathf.Max(heat, .9f);
      ShowPart(p);                                                                          // limbs: back from the low-poly stump
      var pp = RPartPos(p);
      Glyphs.Glow(pp, S, 6f * S, Pal.A(BePal.RayCore, .7f), .25f, true);
      Fx3D.Steam(pp, 10, 2f * S);
      Chunks.EmitX(ChunkKind.Dome, pp, Vector3.zero, Pal.A(BePal.Ray, .6f), Color.white, .5f * S, 4f * S, 0.3f);
      // spite: a limb or the tail coming back sets off a spite burst for 6 seconds
      if (p <= 4) {
        spiteUntil = Time.time + 6f;
        Spite(pp);
      }
    }
    private void ShowPart(int p) {
      if (p == 0 || p == 1) { int s = p; for (int i = 0; i < 3; i++) { var r = armSeg[s * 3 + i].GetComponent<Renderer>(); if (r != null) r.enabled = true; } }
      else if (p == 2 || p == 3) { int s = p - 2; for (int i = 0; i < 3; i++) { var r = legSeg[s * 3 + i].GetComponent<Renderer>(); if (r != null) r.enabled = true; } }
    }
    // ---- spite: what he does when he gets it back ------------------------------
    void Spite(Vector3 at) {
      Roar(1f);
      eyeNarrow = 1f;                                // a slit
      var g = OnGround(pos);
      Glyphs.Ring(g + Vector3.up * 0.3f, Fx.Rot(Vector3.up, Vector3.forward), 2f * S, 14f * S, .5f, Pal.A(BePal.Ray, .6f), true, .88f, .08f);
      VfxKit.Skirt(g, 2.5f * S, 10f, Vfx.Dust(g), Vfx.N(16f, g, 4));   // a small visible shockwave
      Vfx.Shake(g, .9f, .35f);
      for (int i = 0; i < foes.Count; i++) {
        var f = foes[i]; if (f.unit == null || f.Dead || Titan(f)) continue;
        // Distance is measured flat, so height does not save a foe.
        var d = f.Center - pos; d.y = 0f;
        if (d.magnitude > 10f * S) continue;
        // A foe standing at his centre is pushed forward.
        Hurt(f, 60f, (d.sqrMagnitude > .0001f ? d.normalized : fwd) * 11f + Vector3.up * 8f);
      }
    }
    void RisingRoar() {
      if (!RegenOn || dying || dead) return;
      var g = OnGround(pos);
      Glyphs.Ring(g + Vector3.up * .25f, Fx.Rot(Vector3.up, Vector3.forward), 2f * S, 11f * S, .45f, Pal.A(Color.white, .6f), true, .9f, .06f);
      // This ring is smaller and weaker than spite's: 9 units against 10, 45 damage against 60.
      VfxKit.Skirt(g, 2.2f * S, 9f, Vfx.Dust(g), Vfx.N(12f, g, 3));    // the shockwave ring comes back with him
      for (int i = 0; i < foes.Count; i++) {
        var f = foes[i]; if (f.unit == null || f.Dead || Titan(f)) continue;
        var d = f.Center - pos; d.y = 0f;
        if (d.magnitude > 9f * S) continue;
        Hurt(f, 45f, (d.sqrMagnitude > .0001f ? d.normalized : fwd) * 10f + Vector3.up * 7f);
      }
    }
    // ---- per-frame: regeneration, spine regrowth, spite ---------------------------
    void RegenTick(float dt) {
      if (!RegenOn) return;
      float t = Time.time;
      // a pending rise starts as soon as nothing holds him down
      if (risePending && !seized && !heldDown && !directed && !falling && !dying && !dead) {
        risePending = false; Interrupt();
        rising = true;
        StartCoroutine(Run(RiseAgain()));
      }
      for (int i = 0; i < 9; i++) {
        // living parts pull their pool back up slowly
        if (!rLost[i] && rHp[i] < rMax[i]) rHp[i] = Mathf.Min(rMax[i], rHp[i] + rMax[i] * .02f * dt);
        // The scar glow fades from 1 to 0 over 20 s.
        if (rScar[i] > 0f) rScar[i] = Mathf.Max(0f, rScar[i] - dt / 20f);
        if (rGrowing[i]) { rGrow[i] += dt / rDur[i]; if (rGrow[i] >= 1f) FinishGrow(i); }
      }
      // one part at a time once the cooldown is up: the oldest lost limb or
      // tail first, torso wounds after them
      if (!rising && t >= nextRegrowAt) {
        int pick = -1; float oldest = float.MaxValue;
        for (int i = 0; i < 9; i++) {
          // A part must stay lost at least 2.5 s before it can start regrowing.
          if (!rLost[i] || rGrowing[i] || t - rLostAt[i] < 2.5f) continue;
          // Adding 1000 puts every lost limb or the tail ahead of the torso wounds. A torso wound
          // lost at t = 100 ranks 1100 and loses to a limb lost at t = 500, which ranks 500.
          float rank = rLostAt[i] + (i > 4 ? 1000f : 0f);
          if (rank < oldest) { oldest = rank; pick = i; }
        }
        // Torso wounds take 1.8 s, the tail 2.6 s and limbs 2.4 s. The configured cooldown is
        // floored at .5 s.
        if (pick >= 0) { StartGrow(pick, pick > 4 ? 1.8f : (pick == 4 ? 2.6f : 2.4f)); nextRegrowAt = t + Mathf.Max(.5f, Plugin.BeRegrowCooldown.Value); }
      }
      // plates: a broken one starts regrowing every 2.5s and takes 1.2s to come back
      for (int i = 0; i < 12; i++) {
        if (!spRegrow[i]) continue;
        spGrowK[i] += dt / 1.2f;
        if (spGrowK[i] >= 1f) { spGrowK[i] = 1f; spBroken[i] = false; spRegrow[i] = false; spHp[i] = spMax[i]; Glyphs.Star(spineTip[i], 1.5f * S, BePal.Ray, .12f); }
      }
      if (t >= nextSpineAt) {
        nextSpineAt = t + 2.5f;
        // Only one plate starts regrowing per 2.5 s. A plate that is not shown (with the tail
        // gone) waits.
        for (int i = 0; i < 12; i++) if (spBroken[i] && !spRegrow[i] && SpineShown(i)) { spRegrow[i] = true; break; }
      }
      // While spiteful, the next move is at most .25 s away.
      if (Spiteful && !busy && nextMoveAt > t + .25f) nextMoveAt = t + .25f;   // moves again sooner while spiteful
      GrowFx(dt);
    }
    // a regrowing part: dark red ribbons twist from its base to its tip, with a
    // glowing core, smoke and embers
    private void GrowFx(float dt) {
      if (!poseSet) return;
      float t = Time.time;
      regenFxT -= dt;
      // Smoke and embers are emitted every .06 s, not every frame.
      bool spark = regenFxT <= 0f; if (spark) regenFxT = .06f;
      for (int i = 0; i < 9; i++) {
        if (!rLost[i]) continue;
        Vector3 b = growBase[i], tip = growTip[i];
        if (rGrowing[i]) {
          float u = rGrow[i];
          // A zero axis would break the cross products below, so a short downward axis is used
          // instead.
          Vector3 axis = tip - b; if (axis.sqrMagnitude < .0001f) axis = Vector3.down * .1f;
          // A vertical axis gives a zero cross product with up, so right is used instead.
          Vector3 n1 = Vector3.Cross(axis, Vector3.up); if (n1.sqrMagnitude < .0001f) n1 = Vector3.right;
          n1.Normalize(); Vector3 n2 = Vector3.Cross(axis.normalized, n1);
          int rails = i > 4 ? 4 : 3;
          for (int r = 0; r < rails; r++) {
            int ri = Glyphs.RibbonBegin(); float a = t * 7f + r * 2.1f;
            for (int q = 0; q <= 8; q++) {
              // Span starts at 1.35 and shrinks to 1 as u reaches 1. The ribbons overshoot the tip
              // early in the regrow and settle on it at the end.
              float w = q / 8f, span = 1f + .35f * (1f - u);
              // Sin(w·π) is zero at both ends, so the wobble pins to the base and the tip.
              Vector3 c = b + axis * (w * span) + (n1 * Mathf.Sin(a + w * 6f) + n2 * Mathf.Cos(a * 1.3f + w * 5f)) * (.35f * S * Mathf.Sin(w * Mathf.PI));
              Glyphs.RibbonPoint(c, .22f * S * (1f - .7f * w), 1f);
            }
            Glyphs.RibbonEnd(ri, new Color(.55f, .08f, .06f, .95f));
            if (r == 0) {
              int core = Glyphs.RibbonBegin();
              for (int q = 0; q <= 8; q++) {
                float w = q / 8f;
                Glyphs.RibbonPoint(b + axis * w + n1 * Mathf.Sin(a + w * 6f) * (.35f * S * Mathf.Sin(w * Mathf.PI)), .1f * S, 1f - w);
              }
              Glyphs.RibbonEnd(core, Pal.A(BePal.Ray, .8f), 0f, true);
            }
          }
          Glyphs.Glow(tip, 0f, 1.6f * S, Pal.A(BePal.Ray, .6f), 0f, true);
          if (spark) {
            Chunks.EmitX(ChunkKind.Smoke, tip, Vector3.up * 2f + Random.insideUnitSphere, new Color(.9f, .9f, .9f, .4f), new Color(1f, 1f, 1f, .08f), .4f * S, 1.6f * S, Random.Range(.8f, 1.4f), -1f, 1.5f, float.NaN, .8f);
            Chunks.EmitX(ChunkKind.Ember, tip, Random.insideUnitSphere * 3f + Vector3.up * 2f, BePal.RayCore, BePal.RayDeep, .06f, .015f, Random.Range(.5f, 1f), 2f, 1f, float.NaN, .4f);
          }
        }
      }
      UpdateWounds(t);
    }
    // Each torso wound shows one of four wound meshes by how hurt or how far
    // gone it is; an open wound bleeds and marks where its regrow starts.
    private void UpdateWounds(float t) {
      // Without wound transforms there is nothing to show or bleed from.
      if (woundT[0] == null) return;
      for (int w = 0; w < 4; w++) {
        int p = 5 + w;
        // Worked values: a lost part not regrowing gives g = 1 and mesh 3; regrowing at rGrow .5
        // gives g = .5 and mesh 2; a standing part at half hp gives .6 × .5 = .3 and mesh 1. A
        // standing part tops out at g = .6, so it never shows mesh 3.
        float g = Mathf.Max(rLost[p] ? (rGrowing[p] ? 1f - rGrow[p] : 1f) : 0f, .6f * (1f - Mathf.Clamp01(rHp[p] / rMax[p])) * (rLost[p] ? 0f : 1f));
        int k = Mathf.Clamp(Mathf.RoundToInt(g * 3f), 0, 3);
        // Exactly one of the four wound meshes is visible.
        for (int i = 0; i < 4; i++) godzilla.SetGroupVisible(20 + w * 4 + i, k == i);
        // A closed, unhurt wound neither bleeds nor moves its grow anchors.
        if (k != 0) {
          BleedFrom(p, woundT[w].position, woundT[w].forward, g);
          growBase[p] = woundT[w].position;
          growTip[p] = woundT[w].position + woundT[w].forward * (.6f * S);
        }
      }
    }
    // poses a lost or regrowing leg: side 0 = L, 1 = R. g is the regrow
    // progress (0 = the stump, 1 = the full leg).
    void LegStump(int side, Vector3 hipJ, Limb L, float g) {
      float sd = side == 0 ? -1f : 1f;
      int ls = 2 + side;                      // regen part id of this leg
      // Clearing the gait makes the leg plant a fresh step once it is whole.
      L.set = false; L.stepT = -1f;                 // the limb gait restarts fresh
      Vector3 down = (Vector3.down * .85f + fwd * 0.3f + right * (sd * .15f)).normalized;
      Renderer r1 = legSeg[side * 3 + 1].GetComponent<Renderer>(), r2 = legSeg[side * 3 + 2].GetComponent<Renderer>();
      // At .02 or below the leg is only a thigh stump. The shin and foot are hidden and parked at
      // its end.
      if (g <= .02f) {
        Vector3 stumpEnd = hipJ + down * (.9f * S);
        Seg(legSeg[side * 3], hipJ, stumpEnd, 1.05f * S);
        if (r1.enabled) r1.enabled = false; if (r2.enabled) r2.enabled = false;
        growBase[ls] = hipJ; growTip[ls] = stumpEnd;
        legSeg[side * 3 + 2].position = stumpEnd;
        legSeg[side * 3 + 1].position = stumpEnd;
        legSeg[side * 3 + 1].rotation = legSeg[side * 3].rotation;
        legSeg[side * 3 + 2].rotation = legSeg[side * 3].rotation;
        return;
      }
      if (!r1.enabled) r1.enabled = true; if (!r2.enabled) r2.enabled = true;
      Vector3 foot = Vector3.Lerp(hipJ + down * (3.35226f * S), OnGround(pos + right * (sd * 1.3f * S)) + Vector3.up * (GzAnkle * S),
        Fx.SS(.5f, 1f, g));                    // the foot reaches the ground late in the regrow
      Vector3 ankleJ = hipJ + (foot - hipJ) * g;
      // Both bone lengths scale with g, so the leg grows out from the hip.
      Vector3 knee = Hydra.Elbow(hipJ, ref ankleJ, 2.484125f * S * g, 2.26491f * S * g,
        fwd * .9f + Vector3.up * .25f);        // knee forward
      float th = S * (.6f + .4f * g);
      Seg(legSeg[side * 3], hipJ, knee, th); Seg(legSeg[side * 3 + 1], knee, ankleJ, th);
      var f = legSeg[side * 3 + 2];
      f.position = ankleJ - Vector3.up * (GzAnkle * S * g);
      f.rotation = Quaternion.Euler(0, yaw + sd * 14f, 0);
      // The .05 floor keeps the foot from reaching zero scale.
      f.localScale = Vector3.one * (1.35f * S * Mathf.Max(.05f, g));
      growBase[ls] = hipJ; growTip[ls] = ankleJ;
    }
    void ArmStump(int side, Vector3 sh, float g) {
      float sdn = side == 0 ? -1f : 1f;
      int ls = side;                          // regen part id of this arm
      Vector3 down = (Vector3.down * .8f + fwd * .35f + bRight * (sdn * 0.3f)).normalized;  // hangs down, a little forward and out
      Renderer r1 = armSeg[side * 3 + 1].GetComponent<Renderer>(), r2 = armSeg[side * 3 + 2].GetComponent<Renderer>();
      if (g <= .02f) {
        Vector3 wrist = sh + down * (1.1f * S);
        Seg(armSeg[side * 3], sh, wrist, 1.05f * S);
        if (r1.enabled) r1.enabled = false; if (r2.enabled) r2.enabled = false;
        // With no hand yet, hand tracking uses the stump end.
        handPos[side] = wrist; handSet[side] = true;    // the stump end stands in for the hand
        armSeg[side * 3 + 1].position = wrist; armSeg[side * 3 + 2].position = wrist;
        armSeg[side * 3 + 1].rotation = armSeg[side * 3].rotation; armSeg[side * 3 + 2].rotation = armSeg[side * 3].rotation;
        growBase[ls] = sh; growTip[ls] = wrist;
        return;
      }
      if (!r1.enabled) r1.enabled = true; if (!r2.enabled) r2.enabled = true;
      var hand = sh + down * (3.6f * S);
      // He reaches toward an aim target only after 70% regrown.
      if (armW[side] > .001f && g > .7f) hand = Vector3.Lerp(hand, armAim[side], Fx.SS(.7f, 1f, g) * Mathf.Clamp01(armW[side]));   // he feels for a target late in the regrow
      Vector3 wristJ = sh + (hand - sh) * g;
      Vector3 elbowJ = Hydra.Elbow(sh, ref wristJ, 2f * S * g, 2f * S * g, -fwd * .6f + right * (sdn * .7f) - Vector3.up * .2f);
      float th = S * (.6f + .4f * g);
      Seg(armSeg[side * 3], sh, elbowJ, th);
      Seg(armSeg[side * 3 + 1], elbowJ, wristJ, th);
      var hh = armSeg[side * 3 + 2]; Vector3 fd = wristJ - elbowJ;
      hh.position = wristJ;
      // The up hint switches to forward when the forearm is near vertical, where LookRotation with
      // up would fail.
      if (fd.sqrMagnitude > 1e-6f) hh.rotation = Quaternion.LookRotation(fd.normalized, Mathf.Abs(fd.normalized.y) > .95f ? fwd : Vector3.up);
      hh.localScale = Vector3.one * (.95f * S * Mathf.Max(.05f, g));
      handPos[side] = wristJ; handSet[side] = true;
      growBase[ls] = sh; growTip[ls] = wristJ;
    }
    // the tail cap and club follow how far the tail has grown back; the cap
    // glow breathes with the body heat.
    private void TailAfter() {
      float u = TailK;
      bool open = u < .999f;
      if (tailCapR != null) {
        // The cap shows below .6 and the club above .6; at exactly .6 neither shows.
        bool needCap = open && u < .6f;
        // The cap and its glow are toggled together, and only on a change.
        if (tailCapR.enabled != needCap) { tailCapR.enabled = needCap; tailCapGlowR.enabled = needCap; }
        if (needCap) {
          Vector3 cap = tailPts[13];             // the stump's end
          Vector3 d = tailPts[6] - tailPts[5];
          tailCapT.position = cap;
          if (d.sqrMagnitude > 1e-6f) tailCapT.rotation = Quaternion.LookRotation(d.normalized, Vector3.up);
          tailCapT.localScale = Vector3.one * (tailRad[6] * .95f);
          Color c = BePal.Ray * (.6f + .4f * Mathf.Sin(Time.time * 5f)) * (.5f + .7f * heat); c.a = 1f;
          mpb.SetColor(Mats.ColorId, c);
          tailCapGlowR.SetPropertyBlock(mpb);
        }
      }
      // the club shows once the tail is mostly back
      var cr = clubT.GetComponent<Renderer>();
      bool needClub = u > .6f;
      if (cr != null && cr.enabled != needClub) cr.enabled = needClub;
      if (needClub && open) clubT.localScale = Vector3.one * (.9f * S * Fx.SS(.6f, 1f, u));
      growBase[4] = tailPts[6]; growTip[4] = tailPts[13];
    }
    // one tail segment's grow factor: the base segments always show, the outer
    // ones grow in with the tail
    private float TailSegK(int i) {
      // Segments 0..6 are never part of the lost tail.
      if (i <= 6) return 1f;
      float u = TailK;
      // The .015 floor keeps outer segments from collapsing to zero scale.
      return u >= .999f ? 1f : Mathf.Max(.015f, u);  // never quite zero
    }
    // scar glow of a part, fading after a regrow
    private float ScarGlow(int p) {
      return rScar[p];
    }
    private bool TryRise() {
      if (dying || dead) return false;
      // A second death during the rise does not end him. hp is clamped to 1 and the death is
      // reported as handled.
      if (rising || risePending) {                     // a new death while rising: ride it out
        hp = Mathf.Max(hp, 1f);
        return true;
      }
      // He rises only once per life of this object. It also needs regen and the rise setting on, a
      // living unit and a running battle.
      if (risen || !RegenOn || !Plugin.BeRise.Value || u == null || u.unit == null || u.Dead || !Game.BattleRunning) return false;
      risen = true;
      hp = 1f;                                     // ONE resurrection, ever — then he stays down
      // He stays invulnerable for the whole get-up; 999 s outlasts any rise.
      invulnUntil = Time.time + 999f;
      risePending = true;
      return true;                                 // RegenTick starts the get-up
    }
  }
}
