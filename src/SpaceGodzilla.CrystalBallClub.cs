using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio {
  // === SPACEGODZILLA-SPECIFIC METHODS ===
  internal partial class SpaceGodzilla {
    // === CORONA CLASH ===
    // Beam struggle with a rival giant. Every crystal adds 5% to his strength in the contest.
    private IEnumerator CoronaClash(UnitRef t) {
      // The cooldown and sound are stamped before the rival can refuse, so a refused clash still
      // counts as used.
      calls.Play(KaijuCue.SgodBeam, C); lastClash = Time.time;
      var be = t.beast; var hy = t.hydra;
      // A beast must accept through ClashBegin. Without a beast, a hydra must exist and accept
      // through Direct. Any refusal ends the clash before it starts.
      if (be ? !be.ClashBegin() : (hy == null || !hy.Direct())) yield break;
      if (hy != null) { hy.ClashSpend(); hy.RoarNow(); }
      if (stance == Stance.Flight) SetStance(Stance.Levitate);
      staying = true;
      var bc = new BeamClash { t = t, sg = this, be = be, hy = hy, helpers = new List<SpaceCrystal>() };
      for (int i = 0; i < crystals.Count && bc.helpers.Count < 4; i++)
        if (crystals[i] != null && !crystals[i].broken && Hydra.Flat(crystals[i].Base, pos) < 60f * S) bc.helpers.Add(crystals[i]);
      // The charge: both sides gather power facing each other; his crystals crackle.
      yield return Over(1.3f, bc.Charge);
      // If the target is gone after the wind-up, the clash ends as a loss with no direction and no
      // penalty.
      if (t.unit == null || t.Dead) { EndClash(be, hy, false, Vector3.zero); yield break; }
      // Each crystal adds 5% to his side. With hp 1000 and 6 crystals, sc is 1300. sg is at least
      // 1, so the ratio below never divides by zero.
      float sc = hp * (1f + 0.05f * crystals.Count), sg = Mathf.Max(1f, KaijuOps.Pool(t));
      // The win chance is clamped to 25–75%. At 1300 vs 1300 it is 0.5; at 3900 vs 1300 it would
      // be 0.75 and stays there.
      bool win = UnityEngine.Random.value < Mathf.Clamp(sc / (sc + sg), 0.25f, 0.75f);
      if (be != null) be.ClashFire();
      bc.win = win;
      bc.wob = UnityEngine.Random.value * 10f; bc.fxT = 0f; bc.crackT = 0f; bc.keyA = GetInstanceID() * 16 + 13;
      bc.theirCol = be != null ? BePal.Ray : HyPal.Bolt;
      bc.meet = Vector3.Lerp(Mouth, Aim(t), 0.5f);
      // The struggle: the beams meet and the meeting point drifts, then locks toward the loser.
      yield return Over(3.6f, bc.Struggle);
      // mouthK was eased toward 1 during the struggle and must be reset by hand.
      mouthK = 0f;
      Vector3 dir = Flat(Foot(t) - pos);
      if (win) Fx.Star(be != null ? be.ClashMouth : Aim(t), 10f * S, SgPal.CoronaHot, 0.3f);
      VfxKit.Explosion(win ? Aim(t) : C, 3f * S, win ? BlastKind.Fire : (be != null ? BlastKind.Plasma : BlastKind.Fire));
      ScreenFx.Shake(1.8f, 0.5f);
      EndClash(be, hy, win, dir);
      // dying is checked again because LoseContest can kill him, and a dying giant must not be
      // interrupted or knocked back.
      if (!win && !dying) { LoseContest(0.4f * hp, Aim(t), t); staying = false; if (!dying) { Interrupt(); Knock(-dir); } }
    }

    // === COSMIC COLLAPSE ===
    // The finisher: every crystal shatters at once, nearby giants are floored, smaller units
    // are blasted away, and he falls.
    private IEnumerator CosmicCollapse() {
      Combat.TryCinematic(4f);
      // The shatter loop walks this snapshot, so clearing crystals afterwards does not affect it.
      var all = new List<SpaceCrystal>(crystals);
      // The gathering: every crystal pours into him while the roar swells.
      var hm = new Harmony { sg = this, all = all };
      yield return Over(1.8f, hm.Stage);
      Fx3D.Flash(C, SgPal.Psy, 140f * S, 9f, 1f);
      ScreenFx.Wash(Color.white, 0.75f, 0.03f, 0.25f, 1.2f);
      ScreenFx.Shake(2.4f, 1f);
      ScreenFx.Hitstop(0.2f, 0.05f);
      VfxKit.Explosion(C, 6f * S, BlastKind.Electric);
      Fx.Ring(C, Fx.Rot(Vector3.up, Vector3.forward), 2f * S, 70f * S, 1f, Pal.A(SgPal.Psy, 0.7f));
      for (int i = 0; i < all.Count; i++)
        if (all[i] != null && !all[i].broken) { VfxKit.Explosion(all[i].Mid, 2f * S, BlastKind.Electric); all[i].Shatter(null, false); }
      crystals.Clear();
      // giants close by are floored and lose a share; smaller units are blasted away
      var all2 = Game.Units;
      for (int i = 0; i < all2.Count; i++) {
        var o = all2[i];
        if (o == null || o == u || o.unit == null || o.Dead) continue;
        float d = Hydra.Flat(Foot(o), pos);
        if (o.Giant) {
          if (d > 60f * S) continue;
          // The share is 0.12 up to 12·S away, then falls off with distance: 0.084 at 30·S and
          // 0.024 at the 60·S edge.
          KaijuOps.ShareOfMax(this.u, o, 0.12f * Mathf.Clamp01(1.2f - d / (60f * S)));
          KaijuOps.Floor(o, Flat(Foot(o) - pos), 14f);
        } else if (d < 45f * S) Hurt(o, Dmg(700f), Flat(o.Center - pos) * 26f + Vector3.up * 14f);
      }
      // The cinematic is released before the fall, which runs outside it.
      Combat.CinematicDone();
      roarK = 0f;
      yield return Fall(-fwd);
    }

    // === CRYSTAL BALL ===
    // Lifts the target, closes a crystal shell around it and slams it down at its own feet.
    private IEnumerator CrystalBall(UnitRef t, float girth) {
      // Both the combat check and the grab must succeed, or nothing happens.
      if (!Combat.May(t) || !KaijuOps.Take(t)) yield break;
      gripped = t; calls.Play(KaijuCue.SgodRoar, C, 0.1f);
      var pb = new PsyBallMove { t = t, owner = this };
      pb.start = Aim(t); pb.ground0 = OnGround(Foot(t)); pb.high = pb.ground0 + Vector3.up * (girth + 13f * S);
      // The lift: both hands raise him up over his own feet.
      yield return Over(1f, pb.riseStep ?? (pb.riseStep = pb.Rise));
      if (t.unit == null || t.Dead) { EndGauntlet(); yield break; }
      ballRoot = new GameObject("TAE_SgCrystalBall").transform;
      ballRoot.position = pb.high;
      // shell is the target's girth plus a margin. It sets both the ball's radius and the landing
      // height.
      pb.shell = girth * 1.05f + 1.2f * S; pb.made = 0f;
      // the shell grows in round him, fed by crystal threads drawn up from the ground
      yield return Over(1.7f, pb.chargeStep ?? (pb.chargeStep = pb.Charge));
      if (t.unit == null || t.Dead) { EndGauntlet(); yield break; }
      // The shell comes to rest shell units above the ground point under the target.
      pb.hold = ballRoot.position; pb.hit = pb.ground0 + Vector3.up * pb.shell;
      yield return Over(0.3f, pb.hurlStep ?? (pb.hurlStep = pb.Hurl));
      Vector3 hit = pb.hit;
      float shell = pb.shell;
      // The impact effects and damage centre on the ground point, not on the shell.
      Vector3 ball = pb.ground0;
      ScreenFx.Hitstop(0.18f, 0.03f);
      ScreenFx.Wash(Color.white, 0.75f, 0.02f, 0.08f, 0.4f);
      ScreenFx.Wash(SgPal.Psy, 0.4f, 0.1f, 0.6f, 1f);
      ScreenFx.Shake(1.8f, 0.6f);
      Sfx.Cue(KaijuCue.PowerBlast, ball);
      VfxKit.Explosion(ball + Vector3.up * (2f * S), 7f * S, BlastKind.Plasma);
      VfxKit.Impact(ball, Vector3.down * 40f, 5f * S, GroundHit.Crash);
      Fx3D.Flash(ball, SgPal.Psy, 120f * S, 9f, 0.6f);
      Fx.Blast(ball, 14f * S, 40f);
      for (int k = 0; k < 5; k++)   // rings stacking up from the landing point
        Fx.Ring(ball + Vector3.up * (0.4f + k * 1.5f * S), Fx.Rot(Vector3.up, Vector3.forward), 2f * S,
                (16f + 9f * k) * S, 0.5f + 0.1f * k, Pal.A(k % 2 == 0 ? SgPal.Psy : Color.white, 0.65f));
      for (int i = 0; i < 6; i++)
        SpaceCrystal.Fragments(hit + UnityEngine.Random.insideUnitSphere * shell, UnityEngine.Random.onUnitSphere + Vector3.up, 3f * S, 10);
      KaijuWorld.Hit(ball, 9f * S, 90f, Vector3.down, Harm.Blunt, Blow.Crush);
      // The ball and grip are cleared before the target is let go and floored.
      ClearBall();
      gripped = null;
      if (t.unit != null && !t.Dead) {
        KaijuOps.Let(t, Vector3.zero, true); KaijuOps.Floor(t, Flat(Foot(t) - pos), 4f);
        KaijuOps.Cry(t, Aim(t)); ForceShare(t, 0.12f);
      }
      // scratch is a shared buffer, so it is filled and used at once.
      SmallIn(ball, 18f * S, scratch, 32);
      for (int i = 0; i < scratch.Count; i++) Hurt(scratch[i], Dmg(420f), Flat(scratch[i].Center - ball) * 24f + Vector3.up * 18f);
      yield return Over(0.5f, pb.recoverStep ?? (pb.recoverStep = pb.Recover));
      yield return Over(1.2f, pb.laughStep ?? (pb.laughStep = pb.Laugh));
    }

    // === CRYSTAL CLUB ===
    // A crystal club grows in his good hand. He closes on the target and swings up to three
    // times, then hurls the club at it, where it bursts into shards.
    private IEnumerator CrystalClub(UnitRef t) {
      lastClub = Time.time;
      // Side 1 is used unless it is hurt; then side 0 is tried, and if that is hurt too the attack
      // ends. The cooldown is already stamped either way.
      clubSide = armHurt[1] ? 0 : 1;                         // favour his good side
      if (armHurt[clubSide]) yield break;
      if (stance == Stance.Flight) SetStance(Stance.Levitate);
      var go = new GameObject("TAE_SgClub"); club = go.transform;
      go.AddComponent<MeshFilter>().sharedMesh = SpaceCrystal.ClubMesh;
      var mr = go.AddComponent<MeshRenderer>(); KaijuLighting.Bind(mr, SpaceCrystal.ClubMesh);
      var mpb = new MaterialPropertyBlock(); mpb.SetColor(KaijuLighting.Emission, SgPal.Psy * 0.8f); mr.SetPropertyBlock(mpb);
      clubHp = 1f;
      int s = clubSide;
      var sw = new ClubSwingScope { owner = this, s = s, t = t };
      // The club grows out of his hand.
      yield return Over(0.5f, sw.growStep ?? (sw.growStep = sw.Grow));
      // Reach for a giant is 10·S plus its girth; for anything else it is a flat 6·S.
      var baseGirthC = (t.Giant ? 10f : 6f) * S + (t.Giant ? KaijuOps.Girth(t) : 0f);
      for (int i = 0; i < 3; i++) {
        if (t.unit == null || t.Dead || club == null) break;
        // close in for up to two seconds
        float walk = 0f;
        // The approach is capped at 2 s. The swing happens even if the target is still out of
        // reach.
        while (walk < 2f && t.unit != null && Hydra.Flat(Foot(t), pos) > baseGirthC) {
          walk += Time.deltaTime;
          MoveTo(Foot(t), 8f * S, Time.deltaTime, true);
          armW[s] = 1f;
          yield return null;
        }
        if (t.unit == null || t.Dead) break;
        // the middle swing comes from overhead
        var st = new ClubStrikeScope { swing = sw, at = Aim(t), over = i == 1, landed = false };
        yield return Over(0.35f, st.windStep ?? (st.windStep = st.WindUp));
        // The swing starts from where the wind-up left the arm; one hit per swing.
        st.a0 = armAim[s];
        yield return Over(0.22f, st.strikeStep ?? (st.strikeStep = st.Strike));
        yield return Over(0.25f, sw.settleStep ?? (sw.settleStep = sw.Settle));
      }
      if (club == null || t.unit == null || t.Dead) { DropClub(); yield break; }
      // He brandishes it overhead, eyes on the target, then throws.
      sw.to = Aim(t);
      yield return Over(0.3f, sw.brandishStep ?? (sw.brandishStep = sw.Brandish));
      Vector3 to = sw.to;
      // the throw: the club leaves his hand and arcs onto the target
      Transform thrown = club; club = null;
      Vector3 from = thrown.position;
      float flight = 0f; bool struck = false;
      while (flight < 0.6f && thrown != null) {
        flight += Time.deltaTime;
        // The throw homes on the target for as long as it lives.
        if (t.unit != null) to = Aim(t);
        float h = flight / 0.6f;
        // The arc peaks 4·S above the straight line at mid-flight (h = 0.5).
        thrown.position = Vector3.Lerp(from, to, h) + Vector3.up * (Mathf.Sin(h * Mathf.PI) * 4f * S);
        thrown.rotation = Quaternion.AngleAxis(flight * 900f, right) * Quaternion.LookRotation(fwd);
        armW[s] = 1f - h;
        // The flight ends early once within the target's girth plus 2·S, or after 0.6 s at most.
        if ((thrown.position - to).magnitude < KaijuOps.Girth(t) + 2f * S) { struck = true; break; }
        yield return null;
      }
      // If the thrown club was destroyed mid-flight, the shards burst at the last aim point.
      Vector3 end = thrown != null ? thrown.position : to;
      if (thrown != null) Destroy(thrown.gameObject);
      clubHp = 0f;
      ShardBurst(end, 1.6f, fwd);
      if (struck && t.unit != null) { ForceShare(t, 0.04f); KaijuOps.Reel(t, Flat(Foot(t) - pos)); }
      HitSmall(end, 6f * S, 280f, Vector3.up * 12f, 24);
    }
  }
}
