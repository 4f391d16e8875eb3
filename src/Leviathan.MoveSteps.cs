/*
 * Per-frame step methods for the Leviathan's attacks and grapples. Each method takes a phase
 * fraction q and a frame time h, and is written for q climbing from 0 to 1 across one phase. Small
 * state classes carry what a move needs from phase to phase: a target, a push line, a running
 * offset or one-shot flags. Each frame they write pose fields such as crouch, pitchAdd, roll and
 * tuck on their owner, so one phase's last values are where the next phase starts. ArmSlam shows
 * the driving pattern: it fills an ArmSlamState, runs Over with each of its steps in turn while
 * yielding once per frame, and fires hits and effects between the phases.
 */
using System.Collections; // IEnumerator coroutines
using System.Collections.Generic;
using UnityEngine; // Unity engine API

namespace FennoVio {

internal partial class Leviathan : MonoBehaviour, IKaiju, IBeamEvader {

  private sealed partial class StormState {
    // The spine storm's own state: its owner, the spin side, the stone ring's angle, the drift
    // of the spin-out and its furrow timer, and the ids its volleys have already struck.
    internal Leviathan owner;
    /// <summary>
    /// The sign of sd sets the sign of every yaw and roll term, so it picks the spin direction.
    /// furrowT counts down in units of h.
    /// </summary>
    internal float sd, orbit, furrowT;
    internal Vector3 drift;
    internal readonly HashSet<int> struck = new HashSet<int>();
    /// <summary>
    /// Winds the body into the spin. Yaw creeps back against the spin side at 25 per unit of h, and
    /// the stone ring's radius grows from 6*S at q=0 to 7*S at q=1.
    /// </summary>
    internal void SpinUp(float q, float h) {
      owner.crouch = 0.7f + 0.25f * q;
      owner.pitchAdd = -8f - 4f * q;
      owner.tailW = q;
      owner.tailStiff = 0.7f * q;
      owner.tailDir = (-owner.fwd * 0.2f + Vector3.up * 1.4f).normalized;
      owner.roll = sd * 8f * q;
      owner.yaw -= sd * 25f * h;
      orbit += h * 220f;
      owner.StoneRing(orbit, (6f + 1f * q) * owner.S, q, sd, h);
    }
    internal void SpinOut(float q, float h) {
      // ease falls from 1 to 0 as a square, so the spin slows smoothly. At q=0.5 ease is 0.25 and
      // yaw turns at 375 per unit of h.
      float ease = (1f - q) * (1f - q);
      owner.yaw += sd * 1500f * ease * h;
      Vector3 next = owner.pos + drift * (9f * owner.S * ease * h);
      // The drift step is taken only where CanStand accepts the spot, and the current height is
      // kept.
      if (owner.CanStand(next)) owner.pos = new Vector3(next.x, owner.pos.y, next.z);
      owner.crouch = Mathf.Lerp(0.95f, 0.5f, q);
      owner.pitchAdd = -12f * (1f - q);
      owner.roll = sd * 16f * ease;
      owner.tailW = 1f - q;
      owner.tailStiff = 0.6f * (1f - q);
      orbit += h * 400f * ease;
      // The ring shows only in the first 60% of the phase, with a weight falling linearly to 0; at
      // q=0.3 the weight is 0.5.
      if (q < 0.6f) owner.StoneRing(orbit, 7f * owner.S, 1f - q / 0.6f, sd, h);
      furrowT -= h;
      // A furrow, dust and pebbles are laid every 0.12 of h until q reaches 0.8. After that the
      // timer keeps counting down but never fires again.
      if (furrowT <= 0f && q < 0.8f) {
        furrowT = 0.12f;
        Vector3 ground = owner.OnGround(owner.pos);
        VfxKit.Furrow(ground, Vector3.up, drift, 3f * owner.S, 1.2f * owner.S);
        Fx3D.DustPuff(ground + Vector3.up * 0.3f, 2.5f * owner.S);
        Fx3D.Pebbles(ground + Vector3.up * 0.2f, drift + Vector3.up, 4, 6f, owner.S);
      }
    }
    internal void SpinEnd(float q, float h) {
      owner.crouch = 0.5f * (1f - q);
      // The jaw opens and closes once, widest at q=0.5.
      owner.jawWant = Mathf.Sin(q * Mathf.PI);
      owner.headAim = owner.Mouth() + owner.fwd * (6f * owner.S) + Vector3.up * (2f * owner.S);
    }
  }

  /// <summary>
  /// Giants are reeled and shifted 6*S along away with no damage. Other units take 300 damage with
  /// an upward knockback. A missing or dead unit is skipped.
  /// </summary>
  private sealed class ShoveHit {
    public UnitRef other;
    public Vector3 away;
    public StormState spin;
    internal void Apply() {
      if (other.unit == null || other.Dead) return;
      if (other.Giant) {
        KaijuOps.Reel(other, away);
        KaijuOps.Shift(other, away * (6f * spin.owner.S));
        Fx3D.DustPuff(spin.owner.OnGround(Foot(other)) + Vector3.up * 0.4f, 3f * spin.owner.S);
        return;
      }
      spin.owner.Hurt(other, 300f, away * 24f + Vector3.up * 8f);
    }
  }

  /// <summary>
  /// The push grows with rank: rank 0 shifts 2.5*S, and rank 2 shifts 4.9*S.
  /// </summary>
  private sealed class StrikeHit {
    public UnitRef other;
    public Vector3 away;
    public int rank;
    public StormState spin;
    internal void Apply() {
      if (other.unit == null || other.Dead) return;
      KaijuOps.Reel(other, away);
      KaijuOps.Shift(other, away * ((2.5f + 1.2f * rank) * spin.owner.S));
      // The impact point is set back from the target's middle by 0.8 of its girth against away, on
      // the side facing the blow.
      Vector3 hitP = Ultimate.Mid(other) - away * (KaijuOps.Girth(other) * 0.8f);
      Fx.Star(hitP, 2.5f * spin.owner.S, Color.white, 0.08f);
      Fx3D.Sparks(hitP, -away, 10, 10f, Color.white, SpineCol, 0.05f);
      if (KaijuOps.Bleeds(other)) Fx3D.Drops(hitP, -away + Vector3.up, 6, 6f, 0.09f);
      Fx3D.DustPuff(spin.owner.OnGround(Foot(other)) + Vector3.up * 0.4f, 2.5f * spin.owner.S);
      // The first strike on an id always makes it cry. Later strikes cry 40% of the time, because
      // struck lives on the StormState and is shared across volleys.
      if (!spin.struck.Contains(other.id) || Random.value < 0.4f) KaijuOps.Cry(other, Aim(other), 0.8f);
      spin.struck.Add(other.id);
    }
  }

  /// <summary>
  /// Unwinds tuck, crouch, roll and tail curl linearly to zero. side mirrors the roll and the curl.
  /// </summary>
  private sealed class TumbleRise {
    public Leviathan owner;
    public float side;
    internal void Rise(float q, float h) {
      owner.tuck = 1f - q;
      owner.crouch = 2.1f * (1f - q);
      owner.roll = -side * 30f * (1f - q);
      owner.tailCurl = side * 0.9f * (1f - q);
    }
  }

  private sealed class Roll {
    public Leviathan owner;
    public float speed;
    public Vector3 dir;
    public UnitRef target;
    internal void Launch(float q, float h) {
      owner.MoveBy(owner.fwd * (speed * h), false);
      owner.pitchAdd = -24f * q;
      // The hop peaks at 1.2*S when q is 0.5 and lands back at 0 when q is 1.
      owner.air = 1.2f * owner.S * Mathf.Sin(q * Mathf.PI);
      owner.fly = q;
      owner.ball = q;
      // Each frame closes a fraction 1-e^(-3h) of the gap, so the rate depends on elapsed time and
      // not on frame count. At h=1/60 that is about 4.9% per frame.
      owner.decoy = Vector3.Lerp(owner.decoy, owner.pos, 1f - Mathf.Exp(-3f * h));
    }
    internal void Unfurl(float q, float h) {
      owner.limp = 0.7f * (1f - Fx.SS(0.4f, 1f, q));
      owner.crouch = 1.3f * (1f - Fx.SS(0.5f, 1f, q));
      owner.jawWant = 0.5f * (1f - q);
    }
    internal void Coast(float q, float h) {
      // Speed fades linearly to zero over the phase.
      float step = speed * (1f - q) * h;
      owner.MoveBy(dir * step, false);
      // Turns the distance moved into ball rotation (distance over radius, in degrees) so the ball
      // rolls without sliding. With BallR*S = 2, a 1-unit step adds about 28.6 degrees.
      owner.spin += step / (BallR * owner.S) * Mathf.Rad2Deg;
      owner.air = 0.4f * owner.S * (1f - q);
    }
    internal void Face(float q, float h) {
      owner.TurnTo(Foot(target), 260f, h);
      owner.crouch = 0.6f * (1f - q);
    }
  }

  private sealed class Ricochet {
    public float moved;
    public Vector3 blast;
    public float sgn;
    public int bounces;
    public Roll roll;
    internal void Bounce(float q, float h) {
      Leviathan owner = roll.owner;
      // moved holds the distance already travelled, so after every frame the total travel equals
      // 22*S*Fx.Out(q) whatever the frame sizes were.
      float step = 22f * owner.S * Fx.Out(q) - moved;
      moved += step;
      owner.MoveBy(blast * step, false);
      owner.spin += sgn * step / (BallR * owner.S) * Mathf.Rad2Deg * 1.4f;
      // |sin(3πq)| makes three hops that shrink with (1-q). They touch the ground at q = 1/3, 2/3
      // and 1.
      owner.air = Mathf.Abs(Mathf.Sin(q * Mathf.PI * 3f)) * 4.2f * owner.S * (1f - q);
      // bounce steps 0, 1, 2 (3 at q=1) in time with those landings. The thud and furrow fire once
      // each time it goes up.
      int bounce = (int)(q * 3f);
      if (bounce > bounces) {
        bounces = bounce;
        owner.Thud(owner.pos, 2f);
        owner.Furrow(owner.OnGround(owner.pos), blast);
      }
      if (Random.value < 0.5f) Fx3D.DustPuff(owner.OnGround(owner.pos) + Vector3.up * 0.3f, 2.4f * owner.S);
    }
  }

  private sealed class BehemothWrestle {
    public Leviathan owner;
    public Behemoth b;
    public Vector3 line;
    public bool win;
    public float push;
    public float stompT;
    public float way;
    internal void Close(float q, float h) {
      owner.TurnTo(b.GroundPos, 300f, h);
      // The approach only runs while the flat gap is over 7.5*S. During the first 60% the Behemoth
      // is also run toward the owner at a speed that fades with q.
      bool far = Hydra.Flat(b.GroundPos, owner.pos) > 7.5f * owner.S;
      if (far) owner.MoveBy(line * (8f * owner.S * h), false);
      owner.Lock(b, line, 0f);
      if (far && q < 0.6f) b.DirectRun(owner.pos, 7f * b.Scale * (1f - q), 1f);
    }
    internal void Struggle(float q, float h) {
      // A three-cycle sway of 2.4*S, shrinking to 70%, plus a drift of 2*S*q² toward whichever
      // side wins. At q=1 the sway term is 0, so the struggle ends 2*S off the start along line.
      float offset = Mathf.Sin(q * Mathf.PI * 3f) * 2.4f * owner.S * (1f - 0.3f * q) + (win ? 1f : -1f) * 2f * owner.S * q * q;
      // Only the change since last frame is applied, and the same amount to both bodies, so they
      // stay locked together.
      float delta = offset - push;
      push = offset;
      owner.MoveBy(line * delta, false);
      b.DirectMove(line * delta);
      owner.Lock(b, line, Mathf.Sin(Time.time * 34f));
      stompT -= h;
      if (stompT <= 0f) {
        stompT = 0.42f;
        // Stomps every 0.42 of h at the body that is giving ground: the owner's spot when delta is
        // positive, otherwise the Behemoth's.
        Vector3 spot = owner.OnGround(delta > 0f ? owner.pos : b.GroundPos);
        Fx.GroundCrack(spot, Vector3.up, 3.2f * owner.S, false, false, false);
        Fx3D.DustPuff(spot + Vector3.up * 0.3f, 2.6f * owner.S);
        Fx.Blast(spot, 6f * owner.S, 5f);
        ScreenFx.Shake(0.6f, 0.15f);
        if (delta > 0f) owner.sagRv -= 1.5f * owner.S;
      }
      if (Random.value < 0.3f)
        Fx3D.Sparks((owner.handPos[0] + owner.handPos[1]) * 0.5f, Vector3.up, 2, 6f, Color.white, LePal.Keel, 0.04f);
    }
    internal void Shove(float q, float h) {
      // Moves 5*S*way per 0.4 of h, so a phase of h totalling 0.4 carries both bodies 5*S along
      // line.
      owner.MoveBy(line * (way * 5f * owner.S * h / 0.4f), !win);
      b.DirectMove(line * (way * 5f * owner.S * h / 0.4f));
      owner.Lock(b, line, 1f);
      owner.pitchAdd = win ? -18f * q : 14f * q;
    }
    internal void Rear(float q, float h) {
      owner.pitchAdd = Mathf.Lerp(-18f, 12f, q);
      owner.crouch = -0.3f * q;
    }
    internal void Roar(float q, float h) {
      owner.jawWant = 1f;
      owner.pitchAdd = 12f;
      owner.crouch = -0.3f;
    }
  }

  private sealed class TitanWrestle {
    public Leviathan owner;
    public UnitRef t;
    public float meet;
    public Vector3 line;
    public bool win;
    public float push;
    public float stompT;
    public float way;
    internal void Close(float q, float h) {
      owner.TurnTo(Foot(t), 300f, h);
      // Closes in only while the flat gap to the titan's foot is larger than meet.
      if (Hydra.Flat(Foot(t), owner.pos) > meet) owner.MoveBy(line * (8f * owner.S * h), false);
      owner.LockAnswer(t, line, 0f);
    }
    internal void Struggle(float q, float h) {
      // While AnswerHeld is false the struggle does nothing, and push and stompT keep their
      // values.
      if (!owner.AnswerHeld(t)) return;
      float offset = Mathf.Sin(q * Mathf.PI * 3f) * 2.4f * owner.S * (1f - 0.3f * q) + (win ? 1f : -1f) * 2f * owner.S * q * q;
      float delta = offset - push;
      push = offset;
      owner.MoveBy(line * delta, false);
      // The partner moves through bio if it has one, otherwise through sgod.
      if (t.bio != null) t.bio.WrestleMove(line * delta);
      else t.sgod.WrestleMove(line * delta);
      owner.LockAnswer(t, line, Mathf.Sin(Time.time * 34f));
      stompT -= h;
      if (stompT <= 0f) {
        stompT = 0.42f;
        Vector3 spot = owner.OnGround(delta > 0f ? owner.pos : Foot(t));
        Fx.GroundCrack(spot, Vector3.up, 3.2f * owner.S, false, false, false);
        Fx3D.DustPuff(spot + Vector3.up * 0.3f, 2.6f * owner.S);
        Fx.Blast(spot, 6f * owner.S, 5f);
        ScreenFx.Shake(0.6f, 0.15f);
        if (delta > 0f) owner.sagRv -= 1.5f * owner.S;
      }
      if (Random.value < 0.3f)
        Fx3D.Sparks((owner.handPos[0] + owner.handPos[1]) * 0.5f, Vector3.up, 2, 6f, Color.white, LePal.Keel, 0.04f);
    }
    internal void Shove(float q, float h) {
      Vector3 step = line * (way * 5f * owner.S * h / 0.4f);
      owner.MoveBy(step, !win);
      if (t.bio != null) t.bio.WrestleMove(step);
      else if (t.sgod != null) t.sgod.WrestleMove(step);
      owner.LockAnswer(t, line, 1f);
      owner.pitchAdd = win ? -18f * q : 14f * q;
    }
    internal void Sway(float q, float h) {
      owner.pitchAdd = Mathf.Lerp(-6f, 6f, q);
    }
    internal void Rear(float q, float h) {
      owner.pitchAdd = Mathf.Lerp(-18f, 12f, q);
      owner.crouch = -0.3f * q;
    }
    internal void Roar(float q, float h) {
      owner.jawWant = 1f;
      owner.pitchAdd = 12f;
      owner.crouch = -0.3f;
    }
  }

  private sealed class TearOff {
    public Vector3 grip;
    public bool torn;
    public TitanWrestle wrestle;
    internal void Tear(float q, float h) {
      Leviathan owner = wrestle.owner;
      // reach and spread are taken over the windows [0, 0.45] and [0.45, 0.7] of q. Each arm aims
      // at grip, drawn back along line by reach and spread sideways and upward by spread, mirrored
      // by side.
      float reach = Fx.SS(0f, 0.45f, q);
      float spread = Fx.SS(0.45f, 0.7f, q);
      for (int arm = 0; arm < 2; arm++) {
        float side = arm == 0 ? -1f : 1f;
        owner.armAim[arm] = grip - wrestle.line * (1.3f * owner.S * reach) + owner.right * (side * (1.2f + 3.4f * spread) * owner.S) + Vector3.up * (1.4f * spread * owner.S);
        owner.armW[arm] = 1f;
      }
      owner.pitchAdd = Mathf.Lerp(-10f, 8f, reach) - 14f * spread;
      owner.jawWant = 0.5f + 0.5f * spread;
      // The tear fires once, the first frame q reaches 0.5. Returning then skips the hold pose for
      // that frame.
      if (!torn && q >= 0.5f) {
        torn = true;
        wrestle.t.bio.WrestleTorn(grip, owner.u);
        return;
      }
      // Until the tear, the titan is posed against the chest with the same 34-per-second shake as
      // the struggle.
      if (!torn) wrestle.t.bio.WrestlePose(owner.chestP, grip, Mathf.Sin(Time.time * 34f));
    }
  }

  private sealed class Throw {
    public Leviathan owner;
    public Vector3 aim;
    public Behemoth b;
    public UnitRef t;
    public Vector3 from;
    public float high;
    public Vector3 dir;
    public bool freed;
    internal void Wind(float q, float h) {
      owner.TurnTo(aim, 400f, h);
      b.DirectPose(aim, false, aim, 0.5f * q, 30f * q);
      b.DirectLeg(1, q);
    }
    internal void Hurl(float q, float h) {
      b.DirectPose(aim, false, aim, 0.3f, Mathf.Lerp(30f, -35f, q));
      b.DirectLeg(1, 1f - q);
    }
    internal void Fly(float q, float h) {
      // The landing point follows the target's foot while it lives, so the throw tracks a moving
      // target.
      if (t.unit != null && !t.Dead) aim = Foot(t);
      Vector3 p = Vector3.Lerp(from, aim, q);
      owner.pos = new Vector3(p.x, owner.pos.y, p.z);
      // Flight moves across the ground from from toward aim while the height arc peaks at high
      // when q is 0.5.
      owner.air = high * Mathf.Sin(q * Mathf.PI);
      owner.spin += 1400f * h;
      owner.Streak(owner.midP, owner.midP - dir * (6f * owner.S), 1.6f * owner.S);
      if (Random.value < 0.3f)
        Fx.Ring(owner.midP, Fx.Rot(dir, Vector3.up), 1f * owner.S, 5f * owner.S, 0.18f, Pal.A(Color.white, 0.4f), true, true);
      // The Behemoth is let go once, just after q passes 0.3. Before that it is held in a
      // follow-through pose.
      if (!freed && q > 0.3f) {
        freed = true;
        b.Undirect();
        return;
      }
      if (!freed) b.DirectPose(aim, false, aim, 0.2f, -35f * (1f - q));
    }
  }

  private sealed class Shield {
    public Leviathan owner;
    public float yawWant;
    public float side;
    public Behemoth b;
    public UnitRef t;
    public Vector3 from;
    internal void Grab(float q, float h) {
      // Yaw swings toward yawWant at up to 260 per unit of h.
      owner.yaw = Mathf.MoveTowardsAngle(owner.yaw, yawWant, 260f * h);
      owner.tuck = 0.6f * q;
      owner.crouch = 1.5f * q;
      owner.roll = -side * 30f * q;
      b.DirectPose(Foot(t), true, b.BodyCenter + Vector3.up * (1.5f * b.Scale) - (Foot(t) - b.GroundPos).normalized * (2.5f * b.Scale), 0.4f * q, 35f * q);
    }
    internal void Kick(float q, float h) {
      b.DirectPose(Foot(t), true, Aim(t), 0.3f, Mathf.Lerp(35f, -40f, q));
    }
    internal void Release(float q, float h) {
      owner.tuck = 0.6f * (1f - q);
      owner.crouch = 1.5f * (1f - q);
      owner.roll = -side * 30f * (1f - q);
    }
    internal void Lift(float q, float h) {
      // Carries the target from from up to a point one ball radius above ShieldPoint, with an
      // extra 3*S arch that peaks when q is 0.5.
      owner.Keep(t, Vector3.Lerp(from, owner.ShieldPoint + owner.bodyUp * (BallR * owner.S), q) + Vector3.up * (Mathf.Sin(q * Mathf.PI) * 3f * owner.S), 70f);
    }
    internal void Hold(float q, float h) {
      // A 0.1*S side shake keeps the held target moving.
      owner.Keep(t, owner.ShieldPoint + owner.bodyUp * (BallR * owner.S) + owner.right * (Mathf.Sin(Time.time * 30f) * 0.1f * owner.S), 80f);
    }
    internal void Press(float q, float h) {
      owner.crouch = Mathf.Lerp(1.5f, -0.4f, q);
      owner.roll = -side * Mathf.Lerp(30f, 45f, q);
      // The held target rises by a further 2*S as the body straightens.
      owner.Keep(t, owner.ShieldPoint + owner.bodyUp * ((BallR + 2f * q) * owner.S), 80f);
    }
    internal void Settle(float q, float h) {
      owner.tuck = 0.6f * (1f - q);
      owner.crouch = -0.4f * (1f - q);
      owner.roll = -side * 45f * (1f - q);
    }
  }

  IEnumerator ArmSlam(UnitRef t, float c) {
    ArmSlamState slam = new ArmSlamState();
    slam.owner = this;
    slam.t = t;
    slam.c = c;
    // Sets the next claw time. A higher c gives a longer cooldown: c=1 gives 4 seconds.
    nextClawAt = Time.time + 1.4f + 2.6f * slam.c;
    // Damage scales as c^1.3, so c=1 gives 1 and c=1.5 gives about 1.69.
    float power = Mathf.Pow(slam.c, 1.3f);
    slam.back = 10f + 5f * slam.c;
    IEnumerator step = Over(0.36f + 0.26f * slam.c, slam.WindUp);
    while (step.MoveNext()) yield return null;
    // Slams with c of at least 1.25 flash both hands and pause 0.12 seconds before striking.
    if (slam.c >= 1.25f) {
      Fx.Star(handPos[0], 1.6f * S, Color.white, 0.16f);
      Fx.Star(handPos[1], 1.6f * S, Color.white, 0.16f);
      step = Wait(0.12f);
      while (step.MoveNext()) yield return null;
    }
    slam.g = Foot(slam.t) - pos;
    slam.g.y = 0f;
    // The strike point is the target's flat offset clamped to 7.5*S from the body and dropped onto
    // the ground.
    slam.g = OnGround(pos + Vector3.ClampMagnitude(slam.g, 7.5f * S));
    // The hand positions are captured before SlamDown runs so that the step can move from them.
    slam.l0 = handPos[0];
    slam.l1 = handPos[1];
    step = Over(0.24f, slam.SlamDown);
    while (step.MoveNext()) yield return null;
    Thud(slam.g, 1f + slam.c);
    Fx3D.Pebbles(slam.g + Vector3.up * 0.2f, Vector3.up, 12, 9f, S);
    if (slam.c >= 1.25f) ScreenFx.Hitstop(0.08f, 0.05f);
    sagFv -= 3.2f * S;
    Smash(slam.g, (2.6f + 1.2f * slam.c) * S, 240f * power, Vector3.up * 10f, true, slam.t);
    if (slam.t.unit != null && !slam.t.Dead) {
      // A direct hit lands only within 6*S of the slam point for giants, or 3.2*S for others.
      // Titans take the larger base damage with no knockback.
      if (Hydra.Flat(Foot(slam.t), slam.g) < (slam.t.Giant ? 6f : 3.2f) * S)
        Hurt(slam.t, (IsTitan(slam.t) ? 340f : 260f) * power, IsTitan(slam.t) ? Vector3.zero : Vector3.up * 10f);
    }
    // headBusy is set only for the follow-through and cleared before recovery.
    headBusy = true;
    step = Over(0.22f + 0.12f * slam.c, slam.FollowThrough);
    while (step.MoveNext()) yield return null;
    headBusy = false;
    step = Over(0.4f + 0.5f * slam.c, slam.Recover);
    while (step.MoveNext()) yield return null;
  }
}

}
