using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio;

internal partial class SpaceGodzilla : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
{
    // === GRAVITY GRIP ===
    // Close in, grapple, then either break the foe or be thrown off.
    private IEnumerator LockBio(UnitRef t)
    {
        // The timer is stamped before any check, so a refused or aborted lock still spends the
        // pacing.
        lastLockBio = Time.time;     // paces the lock
        // stand on the ground before gripping
        if (stance != Stance.Ground) SetStance(Stance.Ground);

        // This refusal exits before headBusy is set, so there is nothing to undo.
        if (!t.bio.WrestleBy()) yield break;

        float startGap = t.bio.WrestleGap + 3.5f * S;
        float t0 = 0;
        Vector3 line = fwd;

        headBusy = true;

        // CLOSE IN
        while (t0 < 2.8f && t.bio != null && t.bio.Wrestled
               && Hydra.Flat(Foot(t), pos) > startGap + 1.5f * S)
        {
            float dt = Time.deltaTime;
            t0 += dt;
            TurnTo(Foot(t), 160f, dt);
            line = Flat(Foot(t) - pos);
            float prox = Hydra.Flat(Foot(t), pos);
            // pull is 0 when the foe is 14·S beyond startGap and 1 at startGap. The loop stops at
            // startGap + 1.5·S, so pull peaks near 0.89.
            float pull = Mathf.Clamp01(1f - (prox - startGap) / (14f * S));
            MoveTo(new Vector3(Foot(t).x, groundY + StandH,
                Foot(t).z), Mathf.Min(10f, 5f + 6f * t0) * S, dt);
            lean = 6f + 12f * pull;
            crouch = 0.2f + 0.3f * pull;
            // reach in — arms out
            for (int i = 0; i < 2; i++)
            { armAim[i] = C + (fwd * (3.4f * pull) + right
                * (Side(i) * 1.8f) + Vector3.up * 0.6f) * S;
              armDir[i] = fwd; armW[i] = pull; }
            psyK = pull * 0.6f;
            headLook = Aim(t);
            t.bio.WrestleRun(pos, pull, dt);
            yield return null;
        }

        // the wrestle was lost before contact; let it go
        if (t.bio == null || !t.bio.Wrestled) {
            if (t.bio != null) t.bio.WrestleEnd();
            // headBusy was set above, so it is cleared on this exit.
            headBusy = false; yield break;
        }
        Vector3 grip = C + line * (2.8f * S) + Vector3.up * (0.4f * S);
        Fx.Clash(grip, line, true);
        Sfx.GrappleMeet(grip, u, t);
        Fx.Ring(grip, Fx.Rot(line, Vector3.up), 1f * S, 14f * S,
            0.35f, Pal.A(SgPal.Psy, 0.7f));
        ScreenFx.Hitstop(0.12f, 0.05f);
        ScreenFx.Shake(0.6f, 0.2f);
        calls.Play(KaijuCue.SgodGrunt, C, 0.5f, 1f);

        // The outcome is fixed once, before the grapple. Only a win drives the push bursts.
        bool win = Wins(t);
        // the grapple — pushes come in bursts with beats between
        float push = 0f, crack = 0.4f;
        IEnumerator step = Over(2.7f, (dur, p) => {
            TurnTo(Foot(t), 120f, Time.deltaTime);
            line = Flat(Foot(t) - pos);
            grip = C + line * (2.8f * S)
                 + Vector3.up * (0.4f * S);
            Vector3 bitePt = (C + Aim(t)) * 0.5f;
            // pounds it down near the end
            if (p > 0.75f && p < 0.9f)
            { if (crack > 0)
              {
                  // crack only drains inside this window. When won, each burst refills it to 2.5,
                  // so the pounding lasts the whole window. Otherwise the starting 0.4 s is all it
                  // gets.
                  crack -= Time.deltaTime;
                  t.unit.Call(KaijuCue.ZillaCrack, t.unit.transform.position, 1f, 1f);
                  // This is dealt on every frame while crack is above zero, not once per window.
                  Hydra.Hit(t, 0.05f * maxHp * Through(false), bitePt,
                      line, false, dur, false, Faction.Kaiju, Harm.Claw, Blow.Rend);
                  // down, heavier as it nears the slam
                  float word = p < 0.8f ? 0.8f
                      : 0.8f + (p - 0.8f) / 0.1f * 3.2f;
                  KaijuOps.Let(t, Vector3.down * word, true);
                  KaijuOps.Cry(t, Aim(t), 0.6f);
              }
            }
            // THE PUSH — bursts with beats between
            if (win && p < 0.7f) {
                // The 2.7 s grapple is cut into seven bursts of about 0.39 s. At the start of each
                // seventh, push drops back to zero and crack is refilled to 2.5. At 1.8 per
                // second, push reaches only about 0.69 by the end of a burst.
                float dt = Time.deltaTime, next = Mathf.Floor(p * 7f) / 7f;
                if (p - next < dt) { push = 0; crack = 2.5f; }
                if (push < 1f) {
                    push += 1.8f * dt;
                    float hit = push * 0.9f;
                    // hit stays at or below 0.9, so this is 12 to about 24.6 per second, scaled by
                    // frame time.
                    Hydra.Hit(t, (12f + 14f * hit) * dt, bitePt,
                        line, true, dur, false, Faction.Kaiju, Harm.Blunt, Blow.Throw);
                    KaijuOps.Cry(t, bitePt, push.S());
                    Vector3 shove = line * (0.3f * S)
                        + Vector3.up * (0.15f * S);
                    t.unit.transform.position += shove
                        * (26f * S) * dt * hit;
                }
            }
        });
        while (step.MoveNext()) yield return null;

        // the foe slipped out of the wrestle
        if (t.bio == null || !t.bio.Wrestled) {
            if (t.bio != null) t.bio.WrestleEnd();
            EndLock();
            yield break;
        }
        if (win)
        {
            // torn makes WrestleTorn fire at most once. If the timed step finished without passing
            // 0.5, it is called after the step instead.
            bool torn = false;
            step = Over(0.6f, (dd, kp) => {
                if (!torn && kp > 0.5f && t.bio != null)
                {
                    t.bio.WrestleTorn(grip, u);
                    torn = true;
                }
            });
            while (step.MoveNext()) yield return null;
            if (!torn && t.bio != null)
                t.bio.WrestleTorn(grip, u);
            // The wrestle is ended only after the tear is reported.
            if (t.bio != null) t.bio.WrestleEnd();
            if (t.unit != null && !t.Dead)
                ForceShare(t, 0.12f);
            EndLock();
            step = Over(1.1f, (dd, kp) => {
                KaijuStatus.Stunned(t, dd * 1.1f);
            });
            while (step.MoveNext()) yield return null;
            yield break;
        }

        // HELD OUT — thrown off
        Vector3 tornGo = -line;
        // The wrestle is ended before the win is reported. tornGo points from the foe back past
        // this kaiju, and Knock uses it to throw this kaiju off.
        if (t.bio != null) {
            t.bio.WrestleEnd();
            t.bio.WrestleWon(tornGo);
        }
        EndLock();
        ScreenFx.Hitstop(0.1f, 0.05f);
        LoseContest(0.12f * maxHp, grip, t);
        // This is skipped when LoseContest has left it dying or dead.
        if (!dying && !dead) Knock(tornGo);
    }

    // === MASS LIFT ===
    // Traps up to three giants and crushes them together.
    private IEnumerator MassLift()
    {
        calls.Play(KaijuCue.SgodTk, C, 1f, 1f);

        lastMass = Time.time;   // paces it
        var held = new List<UnitRef>();
        var home = new List<Vector3>();
        int maxL = 3;

        // Candidates come in foes list order, so the first three free giants within 60·S are
        // taken.
        for (int i = 0; i < foes.Count && held.Count < maxL; i++)
        {
            var u = foes[i];
            if (!u.Giant || u.unit == null || u.Dead) continue;
            if (Hydra.Flat(Foot(u), pos) > 60f * S) continue;
            if (!Combat.Free(u)) continue;
            held.Add(u);
        }
        if (held.Count == 0) yield break;
        IEnumerator step = Over(0.6f, (dur, t) => { });
        while (step.MoveNext()) yield return null;

        // CHECK again right before the lift — a foe that got away is dropped
        for (int i = held.Count - 1; i >= 0; i--)
            if (held[i].unit == null || held[i].Dead || !KaijuOps.Take(held[i]))
                held.RemoveAt(i);
        if (held.Count == 0) yield break;
        // home and grippedMany are filled only after the recheck, so home stays index-aligned with
        // held.
        foreach (var f in held) { home.Add(Aim(f)); grippedMany.Add(f); }

        Vector3 above = Vector3.zero;
        for (int i = 0; i < held.Count; i++) above += home[i];
        above /= held.Count;
        above += Vector3.up * (10f * S);
        step = Over(1.4f, (dot, pr) =>
        {
            for (int i = 0; i < held.Count; i++)
            {
                var f = held[i];
                if (f.unit == null || f.Dead) continue;
                f.gripHold += Time.deltaTime * 2.2f;
            }
        });
        while (step.MoveNext()) yield return null;

        // Each one must still be won; those that are not fight free and are dropped.
        for (int i = held.Count - 1; i >= 0; i--)
        {
            var f = held[i];
            // The loop runs backward so RemoveAt keeps the remaining indices valid. held and home
            // are removed together so they stay parallel.
            if (f.unit == null || f.Dead) { held.RemoveAt(i); home.RemoveAt(i); continue; }
            if (!Wins(f))
            {
                KaijuOps.Let(f, Vector3.down * 5f, false);
                grippedMany.Remove(f);
                Fx.Ring(Aim(f), Random.rotation, 1f * S, 12f * S, 0.35f,
                    Pal.A(SgPal.Magenta, 0.7f));
                Lose(0.03f * maxHp * Through(false), Aim(f), f);
                held.RemoveAt(i); home.RemoveAt(i);
            }
        }

        var from = new List<Vector3>();
        for (int i = 0; i < held.Count; i++) from.Add(Aim(held[i]));
        Vector3 meet = Vector3.zero;
        for (int i = 0; i < from.Count; i++) meet += from[i];
        // The guard avoids dividing by zero when every held foe was dropped. Each loop below then
        // does nothing.
        if (from.Count > 0) meet /= from.Count;
        // A lone foe is brought down to the ground instead.
        bool alone = held.Count == 1;
        // With a single foe, the meeting point is on the ground, 0.6 girth up, instead of at the
        // average of the foes.
        if (alone) meet = OnGround(from[0]) + Vector3.up * KaijuOps.Girth(held[0]) * 0.6f;
        step = Over(0.28f, (dot, pr) =>
        {
            for (int i = 0; i < held.Count; i++)
            {
                var f = held[i];
                if (f.unit == null || f.Dead) continue;
                var fr = Vector3.Lerp(from[i], meet, pr.S());
                Vector3 g = OnGround(fr);
                // The wobble circle has radius 0.25·S·Scale. The phase is offset by index so the
                // foes do not move in step.
                f.unit.transform.position = g + new Vector3(
                    Mathf.Sin(pr * 5f + i) * (0.25f * S) * f.Scale, 0f,
                    Mathf.Cos(pr * 5f + i) * (0.25f * S) * f.Scale);
            }
        });
        while (step.MoveNext()) yield return null;

        // one impact for the whole moment
        Fx.Star(meet, 10f * S, Color.white, 0.25f);
        Fx.Ring(meet, Random.rotation, 1f * S,
            20f * S, 0.4f, Pal.A(SgPal.Psy, 0.8f));
        Fx3D.Flash(meet, SgPal.Psy, 50f * S, 6f, 0.3f);
        ScreenFx.Hitstop(0.12f, 0.05f);
        ScreenFx.Shake(1.6f, 0.4f);
        for (int i = 0; i < held.Count; i++)
        {
            var f = held[i];
            // The unit is removed before the dead check so a dead one does not linger in
            // grippedMany.
            grippedMany.Remove(f);
            if (f.unit == null || f.Dead) continue;
            // A lone foe gives 0.07. Two give 0.08 each, and three give 0.10 each.
            ForceShare(f, alone ? 0.07f : 0.06f + 0.02f * (held.Count - 1));
            // every held unit is slammed down
            Vector3 tu = Flat(Aim(f) - meet);
            // Each foe is driven outward from the meeting point as well as down.
            KaijuOps.Let(f, (tu + Vector3.down) * 14f, true);
            Vector3 ground = OnGround(Aim(f));
            KaijuWorld.Hit(ground, 2.4f * KaijuOps.Girth(f), 36f,
                Vector3.down, Harm.Blunt, Blow.Crush);
            Fx.Blast(ground, 5f * KaijuOps.Girth(f), 22f);
        }
        step = Over(0.4f, (d, t) => { });
        while (step.MoveNext()) yield return null;
    }


    // === OVERWHELMED — something pounced on it ===
    // Throws the attacker off, staggers back and up, lands, then recovers.
    private IEnumerator Overwhelmed(UnitRef t, float girth)
    {
        var toMe = Flat(pos - Foot(t));
        var startT = Foot(t);
        IEnumerator step = Over(0.22f, (d, p) => {});
        while (step.MoveNext()) yield return null;
        // If the attacker is gone after the wind-up, nothing is thrown.
        if (t.unit == null || t.Dead) yield break;

        // THROWS IT OFF
        var away = -Flat(Foot(t) - pos);
        // This guards a zero direction when the attacker stands exactly on pos.
        if (away.sqrMagnitude < 0.0001f) away = -fwd;
        var psyP = C - away * (1.5f * S);
        calls.Play(KaijuCue.Smack, C, 0.1f, 1f);
        calls.Play(KaijuCue.SgodGrunt, C, 0.1f, 1f);
        VfxKit.Strike(psyP, away + Vector3.up * 0.4f, 3.5f * S, Color.white);
        ScreenFx.Hitstop(0.14f, 0.04f);
        ScreenFx.Shake(1.4f, 0.4f);
        KaijuOps.Cry(t, Aim(t), 1f);
        LoseContest(0.1f * maxHp, psyP, t);
        // LoseContest can end it here. This exit comes before poseOwn is taken, so nothing is left
        // held.
        if (dying || dead) yield break;

        // Hit backward and up.
        var a0 = alt;
        float side = Random.value < 0.5f ? -1f : 1f;
        poseOwn = true;
        step = Over(0.85f, (dd, pp) => {
            crouch = Mathf.Lerp(crouch, 0.2f, pp.S() * 0.7f);
            lean = Mathf.Lerp(lean, -4f, pp.S() * 0.8f);
            // Height rises quadratically, reaching 16·S at the end of the phase.
            alt = a0 + pp * pp * (16f * S);
            psyMode = 0;
            // The twist holds at ±4 until p = 0.55, then eases to ±2.2 at the end.
            twist = side * 4f * (1f - Mathf.Max(0f, pp - 0.55f));
            for (int i = 0; i < 2; i++) {
                // arms pulled in from the line of attack
                Vector3 frontL2 = pos + fwd * (stride * 0.6f * S);
                armAim[i] = Vector3.Lerp(armAim[i],
                    frontL2 + Vector3.up * (groundY + 2 * S),
                    Mathf.Clamp01((pp - 0.12f) / 0.12f));
                armW[i] = pp.S();
                armDir[i] = away;
            }
            psyK = 1f - pp;
            headLook = Aim(t);
            // Plant back
            if (liftLag != null)
                for (int i = 0; i < 2; i++)
                    liftLag[i] = Vector3.Lerp(liftLag[i],
                        FootFor(i, pos) + Vector3.up * groundY,
                        pp.S());
            // Feet hit the ground — dust and a thud
            if (pp > 0.5f && pp < 0.52f) {
                Fx3D.DustBlast(OnGround(Pelvis),
                    3.5f * S * Titans.Smoke);
                KaijuWorld.Hit(OnGround(Pelvis), 5f * S,
                    55f, Vector3.down, Harm.Blunt, Blow.Crush);
                ScreenFx.Shake(1.4f * S, 0.5f);
            }
        });
        while (step.MoveNext()) yield return null;

        // lands
        ResetFeet();
        Vector3 land = GroundPos;
        Fx3D.DustBlast(land, 3f * S * Titans.Smoke);
        KaijuWorld.Hit(land, 3f * S, 24f, Vector3.down, Harm.Blunt, Blow.Crush);
        ScreenFx.Shake(0.9f, 0.3f);
        float furrow = 0f;

        // 2 snap back
        step = Over(0.7f, (dd, pp) => {
            var pose = Curve.ZillaReorient;
            float s = pose[pose.Length - 1].t;
            for (int i = 0; i < 2; i++) {
                // out, then a beat, then hauled back to centre
                Vector3 scatter = Flat(fwd + right * side * 0.9f);
                Vector3 plant = pos + scatter * (stride * 0.01f * S)
                           + Vector3.up * groundY;
                Vector3 until = FootAt(i, pos + fwd * (altLz * S)) + Vector3.up * groundY;
                float u = pp / 0.25f;
                // In the first quarter the feet ease out to the plant point. Over the remaining
                // three quarters they move linearly to their stance spots.
                liftLag[i] = pp < 0.25f
                    ? Vector3.Lerp(liftLag[i], plant, Mathf.SmoothStep(0, 1, u))
                    : Vector3.Lerp(plant, until, (pp - 0.25f) / 0.75f);
            }
            alt = Mathf.Lerp((a0 + pp * 16f * S), pose.Sample(4, pp), s.S());
            crouch = Mathf.Lerp(crouch, pose[4].crouch, pp.S());
            // twist follows the struck side and squares up as it clears
            float inB = Mathf.Clamp01((pp - 0.55f) / 0.45f).S();
            // This starts from the same twist formula the previous phase ended on, then blends to
            // the pose twist after p = 0.55.
            twist = Mathf.LerpAngle(side * 4f * (1f - Mathf.Max(0f, pp - 0.55f)),
                pose[4].twist, inB);
            lean = Mathf.Lerp(lean, pose[4].lean, pp.S());
            // arms up and open, then settle back home
            float spr = Mathf.Clamp01((pp - 0.2f) / 0.35f).S() * (1f - inB);
            for (int i = 0; i < 2; i++) {
                Vector3 toHome = Vector3.Lerp(armAim[i], Home[i], pp);
                armAim[i] = toHome + Vector3.up * (1.5f * spr)
                    * S + right * (Side(i) * spr * 1.6f * S);
                armW[i] = pp.S();
                armDir[i] = fwd;
                if (pp > 0.3f) armMatchFor[i] = 0.12f;
            }
        });
        while (step.MoveNext()) yield return null;

        // 3 settle
        step = Over(0.55f, (dd, pp) => {
            // Taking the Max keeps furrow from ever decreasing, so arm weight only falls, from 1
            // to 0.
            furrow = Mathf.Max(furrow, pp.S());
            for (int i = 0; i < 2; i++)
                armW[i] = 1f - furrow;
        });
        while (step.MoveNext()) yield return null;
        poseOwn = false;
        ResetFeet();
        calls.Play(KaijuCue.SgodGrunt, C, 0.5f, 0.6f);
    }

    // === PHOTON SHIELD ===
    // Raises the shield, faces the threat and holds it while the threat is
    // beaming, for at most 14 seconds.
    private IEnumerator PhotonShield(UnitRef threat)
    {
        lastShield = Time.time;
        shieldThreat = threat;
        staying = true;

        // wind-up depends on the kind of threat
        float raise = (threat != null && threat.beast != null)
            ? 1.5f : (threat != null && threat.hydra != null) ? 0.7f : 0.35f;
        IEnumerator step = Over(raise, (d, p) => { });
        while (step.MoveNext()) yield return null;

        ShieldOn();

        // while up: face the threat, arms covering
        float shielded = 0;
        // The shield is held for at most 14 s. It also ends early if the shield drops or it starts
        // dying.
        while (shielded < 14f && shieldUp && !dying)
        {
            shielded += Time.deltaTime;
            if (threat != null && threat.unit != null)
            {
                TurnTo(Foot(threat), 120f, Time.deltaTime);
                headBusy = true;         // she looks at it
                headLook = Aim(threat);
            }
            for (int i = 0; i < 2; i++)
            {
                armAim[i] = C + fwd * (3.6f * S)
                    + right * (Side(i) * 2.2f * S)
                    + Vector3.up * (0.4f * S);
                armW[i] = 1f; armDir[i] = fwd;
            }
            psyK = 1f; charge = 1f;
            crouch = 0.25f; lean = -4f;
            // hold it until the strike ends and 2.5s pass without a hit
            bool striking = threat != null && threat.unit != null
                          && !threat.Dead && KaijuStatus.Beaming(threat);
            // The shield always stays up for at least 1.5 s.
            if (shielded > 1.5f && !striking
                && Time.time - shieldLastHit > 2.5f)
                break;
            yield return null;
        }
        // Every exit from the loop reaches this line, so staying is always cleared.
        staying = false;
        ShieldOff(false);
    }
}
