/*
 * Runs several scripted moves as coroutines: a knockdown, a grab-and-slam fistful, a homing
 * flight, a self-destructive burst from the gape and a blinding golden flash. Each move chains
 * timed Over phases whose lambdas get a progress value k and rewrite pose fields (pitch, lean,
 * tailLift, sagVel, armW, armAim, pos) every frame. One-shot impacts, effects and damage fire
 * between phases. Fistful and GodzillaBurst keep cross-phase state in scope objects that their
 * lambdas call into. Bezier, hip and RestAim supply the arm targets the phases blend between.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FennoVio;

internal partial class Orga : MonoBehaviour, IKaiju, IBeamEvader, IClashRole, IClashSwatter
{
    /// <summary>
    /// Knockdown: she topples away along `away`, slides, lies still for `lie` seconds, then rises;
    /// downT is raised at the start and cleared at the end.
    /// </summary>
    private IEnumerator Down(Vector3 away, float lie)
    {
        calls.Play(KaijuCue.OrgaPain, C);
        downT = lie + 2f;
        striking = false;
        headBusy = true;
        // The roll side is +1 when `away` has a non-negative component along right, otherwise -1,
        // and it signs the pitch, the lean and the arm offsets below.
        float side = Vector3.Dot(away, right) >= 0f ? 1f : -1f;
        // One push speed, scaled by S, drives both the sideways shove and the sinking during the
        // fall.
        float speed = 11f * S;
        yield return Over(0.6f, (k, _) =>
        {
            pitch = side * 70f * (1f - k);
            lean = -side * 30f * (1f - k);
            tailLift = -40f * (1f - k);
            // Subtracting from sagVel every frame makes the body sink while she topples.
            sagVel -= speed * 2f * Time.deltaTime;
            pos += away * (speed * (1f - k) * Time.deltaTime);
            for (int i = 0; i < 2; i++)
            {
                armW[i] = 0.6f;
                // Each arm sweeps on a curve from its hip down past the body centre to just below
                // its shoulder, with a small random sideways jitter.
                armAim[i] = Bezier(hip(i), hip(i) + (-side * 8f + UnityEngine.Random.Range(-2, 2)) * -right + Vector3.down * 5f,
                    C + Vector3.down * 12f, Shoulder(i) + Vector3.down * 3f, k);
            }
        });
        Thud(C, 3.4f);
        Fx3D.DustBlast(OnGround(C), 6f * S * Titans.Smoke);
        ScreenFx.Shake(2f, 0.5f);
        float slide = 0f;
        yield return Over(0.7f, (k, dt) =>
        {
            // The push fades linearly with k, so the slide decelerates to a stop at the end of the
            // phase.
            slide += speed * (1f - k) * dt;
            pos += away * (speed * (1f - k) * dt);
            pitch = side * 70f * (1f - k * 0.2f);
            for (int i = 0; i < 2; i++)
                armAim[i] = Vector3.Lerp(hip(i) + Vector3.down * 5f + (-side * 8f) * -right,
                    hip(i) + Vector3.down * 2.5f + away * 4f * (1f - k) - right * side * (1f + side * 2f * k) * 1.5f, k);
        });
        yield return Wait(lie);
        // Getting up: pitch and lean return to zero while the arm weight fades and the arms curve
        // back to their rest aim.
        yield return Over(1.1f, (k, _) =>
        {
            pitch = side * 70f * (1f - k);
            lean = -side * 30f * (1f - k);
            // This multiplies tailLift by 0.95 on every frame, so the tail settles a little each
            // frame.
            tailLift *= 0.95f;
            sagVel -= speed * (1f - k) * 0.8f * Time.deltaTime;
            for (int i = 0; i < 2; i++)
            {
                armW[i] = 0.6f * (1f - k);
                armAim[i] = Vector3.Lerp(hip(i) + Vector3.down * 2.5f + away * 4f * (1f - k) - right * side * 2f, RestAim(i), k);
            }
        });
        Fx3D.DustPuff(OnGround(pos) + Vector3.up * 0.4f, 3f * S * Titans.Smoke);
        // downT is zeroed directly here, whatever value it holds by now.
        downT = 0f;
    }

    /// <summary>
    ///     The fistful: two grabs into the crowd, then the hand slams the
    ///     handful into the ground five times, swinging side to side, hurls
    ///     them away and finishes with a stomp.
    /// </summary>
    private IEnumerator Fistful()
    {
        handful.Clear();
        // Each grab closes on the crowd and rakes it into the hand; the hand is raised, then
        // slammed from side to side: the fistful's shared state.
        var sweep = new SweepScope { orga = this };
        for (int pass = 0; pass < 2; pass++)
        {
            // Picks the arm for each grab: pass 0 uses arm 0 unless it is not ok, and pass 1 uses
            // arm 1 if it is ok. With both arms ok, the left grabs first and then the right; with
            // arm 0 not ok, pass 0 uses arm 1.
            int side = (pass == 0 ? !ArmOk(0) : ArmOk(1)) ? 1 : 0;
            // sg mirrors the sideways offsets, -1 for the left arm and +1 for the right.
            float sg = side == 0 ? -1f : 1f;
            Vector3 c = CrowdPoint(pos + fwd * (12f * S), 30f * S);
            var rake = new SweepRakeScope { sweep = sweep, c = c, sg = sg, side = side };
            // Closing phase: the hand reaches from its rest aim down to just above the crowd point
            // c.
            yield return Over(0.35f, (k, h) =>
            {
                rake.Close(k, h);
                armW[side] = 0.6f * (1f - k);
                armAim[side] = Bezier(RestAim(side), c + Vector3.up * 6f + fwd * 10f, C + fwd * 9f + Vector3.up * 4f, c + Vector3.up * 2f, k);
            });
            handSide = side;
            // Raking phase: the hand lifts from c up past the chest to above its own current
            // position.
            yield return Over(0.5f, (k, h) =>
            {
                rake.Rake(k, h);
                armW[side] = 0.6f;
                armAim[side] = Bezier(c + Vector3.up * 2f, c + Vector3.up * 2f,
                    pos + fwd * (6f * S) + Vector3.up * (3f * S) + right * (sg * 5f) * S, HandPos(side) + Vector3.up * 6f, k);
            });
            fist[side] = 1f;
        }
        // When both grabs come back empty, the move ends here with no slams, throw or stomp.
        if (handful.Count == 0)
            yield break;
        // The slams use arm 1 when it is ok, otherwise arm 0. hs is copied so every lambda keeps
        // the same index.
        handSide = ArmOk(1) ? 1 : 0;
        int hs = handSide;
        float dir = 1f;
        float prevYaw = 0f;
        Vector3 h0 = HandPos(hs);
        sweep.hs = hs; sweep.h0 = h0; sweep.dir = dir;
        yield return Over(0.45f, (k, h) => { armAim[hs] = Bezier(HandPos(hs), h0 + Vector3.up * (6f * S),
            h0 + Vector3.up * (14f * S) + fwd * (5f * S), h0 + Vector3.up * (12f * S), k); sweep.Raise(k, h); });
        for (int t = 0; t < 5; t++)
        {
            float yaw = prevYaw;
            float to = dir * 108f;
            // The swings speed up: t=0 takes 0.55 s, t=2 takes 0.425 s and t=4 takes 0.3 s.
            float dur = Mathf.Lerp(0.55f, 0.3f, t / 4f);
            sweep.dir = dir;
            var arc = new SweepArcScope { sweep = sweep, f0 = yaw, to = to };
            yield return Over(dur, (k, h) =>
            {
                arc.Arc(k, h);
                // LerpAngle takes the shorter way round, so a swing from 108 to -108 turns +144
                // degrees through 180 rather than back across the front.
                float ay = Mathf.LerpAngle(yaw, to, k);
                Vector3 d = Quaternion.Euler(0f, ay, 0f) * fwd;
                armW[hs] = 0.85f;
                // The hand aims 16*S out along the swing direction and dips by up to 3*S at
                // mid-swing, where sin(k*pi) peaks.
                armAim[hs] = HandPos(hs) + d * 16f * S - Vector3.up * (3f * S) * Mathf.Sin(k * Mathf.PI);
                // The tail goes from +20 down to -25 over the first 15 percent of the swing, jumps
                // to 65, then eases back to 20.
                tailLift = (k < 0.15f ? -Mathf.Lerp(0f, 45f, k / 0.15f) : Mathf.Lerp(45f, 0f, (k - 0.15f) / 0.85f)) + 20f;
                pitch = 6f;
                // The nudge is +1 at both ends of the swing and -1 at the middle, so the body dips
                // mid-swing and rebounds at the ends.
                sagVel += Mathf.Lerp(-1f, 1f, Mathf.Abs(k - 0.5f) * 2f) * S * 0.8f * Time.deltaTime;
            });
            Vector3 at = HandPos(hs);
            Vector3 g1 = OnGround(at);
            Thud(g1, 2f + 1.5f * (t / 4f));
            Fx.Debris(g1 + Vector3.up, 10 + 10 * t, 12f);
            // The crush radius grows from 4*S on the first slam to 7*S on the fifth.
            KaijuWorld.Hit(g1, (4f + 3f * (t / 4f)) * S, 80f, Vector3.down, Harm.Blunt, Blow.Crush);
            for (int i = 0; i < handful.Count; i++)
            {
                if (handful[i].unit == null)
                    continue;
                // Every still-present held unit takes damage on each slam, from Dmg(130) on the
                // first to Dmg(190) on the fifth.
                Hurt(handful[i], Dmg(130f + 60f * (t / 4f)), Vector3.zero);
            }
            SmallHit(g1, 7f * S, 250f, Vector3.up * 14f, 40);
            Kick(Vector3.down, 1f);
            sagVel -= 1.6f * S;
            ScreenFx.Hitstop(0.06f + 0.05f * (t / 4f), 0.05f);
            ScreenFx.Shake(1.2f + t / 4f, 0.3f);
            Sfx.Play(Sfx.Thump, g1, 1f, 0.6f);
            Sfx.Cue(KaijuCue.UltOrgaSlam, g1, 0.85f + 0.15f * (t / 4f));
            if (t == 2)
                calls.Play(KaijuCue.OrgaRoar, C, 0.1f);
            prevYaw = to;
            dir = -dir;
        }
        // The held list is copied before it is cleared, so the throw loop and HyFall.Throw still
        // see every thrown unit.
        List<UnitRef> hail = new List<UnitRef>(handful);
        handful.Clear();
        Vector3 from = HandPos(hs);
        for (int i = 0; i < hail.Count; i++)
        {
            UnitRef t = hail[i];
            if (t.unit == null)
                continue;
            // Each unit leaves within 70 degrees of forward, at 20 to 38 horizontal speed plus 14
            // to 26 upward.
            Vector3 d = Quaternion.Euler(0f, UnityEngine.Random.Range(-70f, 70f), 0f) * fwd;
            Hydra.Fling(t, d * UnityEngine.Random.Range(20f, 38f) + Vector3.up * UnityEngine.Random.Range(14f, 26f));
            HyFall.Throw(this, t, Dmg(300f), hail, 1f);
        }
        ScreenFx.Shake(1f, 0.3f);
        yield return Stomp(null);
    }

    /// <summary>The flight: rises, homes on the target, strikes it and crashes back down.</summary>
    private IEnumerator Flight(UnitRef t)
    {
        // The time stamp is taken at the start, so it is set even when the flight is cut short.
        lastFlight = Time.time;
        headBusy = true;
        flying = true;
        striking = true;
        yield return Over(1f, (k, _) =>
        {
            tailLift = Mathf.Lerp(45f, -15f, k) + 20f;
            pitch = Mathf.Lerp(18f, 14f, k);
            lean = Mathf.Lerp(40f, 30f, k);
            for (int i = 0; i < 2; i++)
            {
                armW[i] = 0.6f;
                armAim[i] = Shoulder(i) + (fwd * 2f - Vector3.up * 3f + right * (i == 0 ? -2f : 2f)) * S;
            }
        });
        float T = 0f;
        // Homing lasts at most 4 seconds and stops early if the target's unit is gone or dead.
        while (T < 4f && t.unit != null && !t.Dead)
        {
            float dt = Time.deltaTime;
            T += dt;
            TurnTo(Foot(t), 140f, dt);
            Vector3 d = Foot(t) - pos;
            d.y = 0f;
            float dist = d.magnitude;
            // She changes altitude to bite: up under a high god, down to height.
            float want = Flying(t)
                ? Mathf.Max(8f * S, Aim(t).y - groundY + 2f * S)
                : 12f * S;
            // Altitude changes at no more than 10*S per second.
            lift = Mathf.MoveTowards(lift, want, 10f * S * dt);
            pitch = 14f;
            lean = 30f;
            tailLift = -15f;
            for (int i = 0; i < 2; i++)
            {
                armW[i] = 0.6f;
                armAim[i] = C + (fwd * 2f - Vector3.up * 3f + right * (i == 0 ? -2f : 2f)) * S;
            }
            // Homing stops when she is within 7*S of a flying target or 5*S of a grounded one,
            // before she moves on that frame.
            if (dist < (Flying(t) ? 7f : 5f) * S)
                break;
            // Each step is capped at 22*S per second and at the remaining distance, so she never
            // overshoots the target.
            Vector3 step = d.normalized * Mathf.Min(dist, 22f * S * dt);
            pos += step;
            headLook = Aim(t);
            if (lift < 6f * S && UnityEngine.Random.value < 0.3f)
                VfxKit.Downwash(OnGround(pos), 0.6f, S);
            yield return null;
        }
        // The aerial strike lands only on a target that is still flying. A grounded target is
        // dealt with at landing instead.
        if (t.unit != null && !t.Dead && Flying(t))
        {
            Smack(Aim(t), Vector3.down, 2.2f);
            Hurt(t, Dmg(300f), Vector3.zero);
            Floor(t, Flat(Foot(t) - pos), 10f);
            if (mutated[3])
                RodanBlaze(Aim(t), 1.4f);
        }
        float dropFrom = lift;
        // The drop starts from 60 percent of the pre-drop height and lerps to zero over 0.4
        // seconds.
        yield return Over(0.4f, (k, _) =>
        {
            lift = Mathf.Lerp(dropFrom * 0.6f, 0f, k);
            sagVel -= 25f * S * Time.deltaTime;
        });
        lift = 0f;
        flying = false;
        pitch = 0f;
        // Lands ahead; a grounded giant right under her takes the impact.
        Vector3 landAt = OnGround(pos + fwd * (3f * S));
        sagVel -= 3f * S;
        Fx3D.DustBlast(landAt, 8f * S * Titans.Smoke);
        VfxKit.Impact(landAt, Vector3.down * 30f, 4f * S, GroundHit.Crash);
        Fx.GroundCrack(landAt, Vector3.up, 10f * S, false, false, false);
        Fx.Blast(landAt, 13f * S, 16f);
        ScreenFx.Shake(2.4f, 0.5f);
        if (mutated[3])
            RodanBlaze(landAt + Vector3.up * S, 1.6f);
        SmallHit(landAt, 10f * S, 480f, Vector3.up * 24f, 60);
        // A live grounded giant whose foot is within 9*S horizontally of the landing point takes
        // Dmg(320) and is floored.
        if (t.unit != null && !t.Dead && t.Giant && !Flying(t) && Hydra.Flat(Foot(t), landAt) < 9f * S)
        {
            Hurt(t, Dmg(320f), Vector3.zero);
            Smack(Aim(t), Vector3.down, 2f);
            Floor(t, Flat(Foot(t) - pos), 10f);
        }
        yield return Recover(0.9f);
    }

    /// <summary>
    ///     The last resort: Orga settles, charges the gape and detonates it at
    ///     point blank. Everything close is blasted, her own limbs tear loose,
    ///     every remaining part is left near breaking, she loses almost half
    ///     her health and stays down for a while.
    /// </summary>
    private IEnumerator GodzillaBurst(UnitRef t, Vector3 dir)
    {
        // Drop to a stop. The one in the gape is drawn deeper, pulses with the stolen ray and
        // the body smoulders after: the burst's shared state.
        var ab = new AbsorbScope { orga = this, t = t };
        // The scope's methods are stored as delegates, and the phase lambdas call through them.
        ab.drawStep = ab.Draw; ab.pulseStep = ab.Pulse; ab.smolderStep = ab.Smolder;
        yield return Over(0.7f, (k, dt) =>
        {
            ab.drawStep(k, dt);
            pitch = Mathf.Lerp(22f, 0f, k);
            tailLift = Mathf.Lerp(45f, 0f, k);
            lean = Mathf.Lerp(-20f, 0f, k);
            sagVel -= 3f * S * dt;
        });

        // The charge.
        float pulse = 0f;
        yield return Over(1.6f, (k, dt) =>
        {
            ab.pulseStep(k, dt);
            // pulse is k squared, so the flash builds slowly and then fast: 0.25 at half charge.
            pulse = k * k;
            for (int i = 0; i < 2; i++)
                armW[i] = 0.75f * k;
            if (t.unit != null && !t.Dead)
                Fx3D.Flash(GapeHeart, BePal.Ray, (2f + 3f * k) * S, 1.5f * pulse, 0.1f);
        });

        // The burst.
        Vector3 gapeH = Vector3.Lerp(GapeHeart, C, 0.4f);
        wrapOn = false;
        SetGape(0f, 0f);
        Let(t, Vector3.zero, false);
        // The held target is released, its ray is spent, and then the explosion plays.
        t.beast.SpendRay();
        VfxKit.Explosion(gapeH, 5f * S, BlastKind.Atomic, Vector3.zero);
        for (int i = 0; i < 5; i++)
            Fx3D.Fireball(gapeH + UnityEngine.Random.insideUnitSphere * (4f * S), (6f + 3f * UnityEngine.Random.value) * S, false);
        Fx3D.Flash(gapeH, BePal.Ray, 120f * S, 12f, 0.6f);
        Fx3D.Flash(gapeH, PhPal.Fire, 90f * S, 9f, 0.8f);
        Fx.Star(gapeH, 30f * S, Color.white, 0.3f);
        Fx.Ring(gapeH, Fx.Rot(Vector3.up, fwd), 2f * S, 60f * S, 0.8f, Pal.A(BePal.Ray, 0.8f), true, false);
        Fx.Ring(OnGround(gapeH) + Vector3.up * 0.5f, Fx.Rot(Vector3.up, fwd), 2f * S, 45f * S, 1f, Pal.A(BePal.Dust, 0.9f), false, false);
        Fx3D.DustBlast(OnGround(gapeH), 14f * S * Titans.Smoke);
        Fx.GroundCrack(OnGround(gapeH), Vector3.up, 16f * S, false, false, true);
        Fx.Blast(gapeH, 30f * S, 34f);
        Fx3D.Embers(gapeH, 60, 12f * S, false);
        Fx3D.AtomicEmbers(gapeH, 40, 10f * S);
        Gouge(gapeH, Vector3.up, 2.5f);
        Gouge(gapeH, fwd, 2.5f);
        Gouge(gapeH, -fwd, 2.5f);
        ScreenFx.Shake(4.5f, 1f);
        ScreenFx.Hitstop(0.25f, 0.04f);
        SmallHit(gapeH, 20f * S, 900f, Vector3.up * 30f, 80);

        // The blast tears her own limbs loose and flings them outward.
        foreach (int part in new int[] { 2, 4, 5, 10, 11, 12 })
        {
            if (partGone[part])
                continue;
            Vector3 out_ = Stump(part) - gapeH;
            out_.y = 0f;
            // If the stump lies almost directly above or below the blast centre, a random
            // horizontal direction is used instead.
            if (out_.sqrMagnitude < 0.01f)
                out_ = UnityEngine.Random.insideUnitSphere;
            out_.y = 0f;
            Vector3 fling = out_.normalized * UnityEngine.Random.Range(24f, 34f) * S + Vector3.up * UnityEngine.Random.Range(16f, 24f) * S;
            Sever(part, fling);
            MarkLow(part);
        }
        // What is left is barely holding together.
        for (int i = 0; i < 13; i++)
        {
            if (partGone[i])
                continue;
            // Each surviving part is capped at 6 percent of its maximum, so a part with a maximum
            // of 500 keeps at most 30.
            partHp[i] = Mathf.Min(partHp[i], partMax[i] * 0.06f);
            UpdateStage(i);
        }
        // Health is cut to 55 percent but never below 1. 1000 becomes 550, while 1.5 becomes 1.
        hp = Mathf.Max(1f, hp * 0.55f);
        hurtT = 0.5f;
        Kick(-fwd + Vector3.up, 3f);
        downT = 4f;

        float smoke = 0f;
        yield return Over(3.5f, (k, dt) =>
        {
            ab.smolderStep(k, dt);
            smoke += dt;
            // A dust puff fires at most every 0.2 seconds, and it shrinks as k grows.
            if (smoke < 0.2f)
                return;
            smoke = 0f;
            Fx3D.DustPuff(OnGround(C), 3f * S * Titans.Smoke * (1f - k));
        });
    }

    /// <summary>
    ///     The scales: a golden flash from her body that blinds every giant
    ///     foe standing close by.
    /// </summary>
    private IEnumerator GoldenScales()
    {
        lastScales = Time.time;
        Color gold = new Color(1f, 0.85f, 0.35f);
        yield return Over(0.8f, (k, dt) =>
        {
            pitch = Mathf.Lerp(-6f, 0f, k);
            for (int i = 0; i < 2; i++)
            {
                armW[i] = 0.75f;
                armAim[i] = Shoulder(i) + (fwd * 4f - Vector3.up * 2f + right * (i == 0 ? -2f : 2f)) * S;
            }
        });
        sagVel -= 2f * S;
        Sfx.Cue(KaijuCue.MothraGodray, C, 0.8f);
        Fx3D.Flash(C, gold, 60f * S, 6f, 0.6f);
        Fx.Ring(C, Fx.Rot(Vector3.up, fwd), 2f * S, 30f * S, 0.8f, Pal.A(gold, 0.7f), true, false);
        for (int i = 0; i < foes.Count; i++)
        {
            UnitRef f = foes[i];
            // Only living giant foes whose foot is within 34*S horizontally are blinded, each for
            // 5.
            if (f.unit == null || f.Dead || !f.Giant || Hydra.Flat(Foot(f), pos) > 34f * S)
                continue;
            KaijuStatus.Blind(f, 5f);
        }
        // The arms relax over 1.6 seconds as their shared weight falls from 0.75 to zero.
        yield return Over(1.6f, (k, _) => armW[0] = armW[1] = 0.75f * (1f - k));
    }

    /// <summary>A point on the cubic curve from a to d, pulled toward b and c, at t in 0..1.</summary>
    private static Vector3 Bezier(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float t)
    {
        // Clamping keeps out-of-range t on the end points a or d.
        t = Mathf.Clamp01(t);
        float u = 1f - t;
        // This is the Bernstein form. At t=0.5 the weights are 1/8, 3/8, 3/8 and 1/8.
        return u * u * u * a + 3f * u * u * t * b + 3f * u * t * t * c + t * t * t * d;
    }

    /// <summary>The hip of leg i (0 left, 1 right); before the first pose, an estimate from pos.</summary>
    private Vector3 hip(int i)
    {
        // Until poseSet is true, the hip is estimated as 2*S to the side of pos and 6*S above it.
        return poseSet ? joint[i == 0 ? ThighL : ThighR] : pos + right * ((i == 0 ? -2f : 2f) * S) + Vector3.up * (6f * S);
    }

    /// <summary>Where arm i hangs at rest: low beside the body, a little forward.</summary>
    private Vector3 RestAim(int i)
    {
        // With S=1 the left arm rests 0.8 forward, 3.8 down and 1.2 to the left of its shoulder.
        return Shoulder(i) + (fwd * 0.8f - Vector3.up * 3.8f + right * (i == 0 ? -1.2f : 1.2f)) * S;
    }
}
