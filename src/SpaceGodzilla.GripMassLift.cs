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
        // the grapple — hand to hand, the push swaying back and forth toward the winner
        var grapple = new GrappleMove { t = t, owner = this, win = win, push = 0f, line = line, grip = grip, crack = 0.4f };
        IEnumerator step = Over(2.7f, grapple.wrestleStep ?? (grapple.wrestleStep = grapple.Wrestle));
        while (step.MoveNext()) yield return null;
        grip = grapple.grip;

        // the foe slipped out of the wrestle
        if (t.bio == null || !t.bio.Wrestled) {
            if (t.bio != null) t.bio.WrestleEnd();
            EndLock();
            yield break;
        }
        if (win)
        {
            // He pulls and tears the grip apart. torn makes WrestleTorn fire at most once. If the
            // timed step finished without passing 0.5, it is called after the step instead.
            var tear = new TearMove { grapple = grapple, torn = false };
            step = Over(0.6f, tear.tearStep ?? (tear.tearStep = tear.Tear));
            while (step.MoveNext()) yield return null;
            if (!tear.torn && t.bio != null)
                t.bio.WrestleTorn(grip, u);
            // The wrestle is ended only after the tear is reported.
            if (t.bio != null) t.bio.WrestleEnd();
            if (t.unit != null && !t.Dead)
                ForceShare(t, 0.12f);
            EndLock();
            // and laughs over it
            step = Over(1.1f, grapple.laughStep ?? (grapple.laughStep = grapple.Laugh));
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
        // His arms rise and the held ones glow with his power.
        var slam = new TeleSlamScope { owner = this, held = held, home = home };
        IEnumerator step = Over(0.6f, slam.liftStep ?? (slam.liftStep = slam.Lift));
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
        // They hang in the air above where they stood, bobbing out of step.
        step = Over(1.4f, slam.hoverStep ?? (slam.hoverStep = slam.Hover));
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
        // Then they are hurled together at the meeting point.
        slam.from = from; slam.meet = meet; slam.alone = alone;
        step = Over(0.28f, slam.smashStep ?? (slam.smashStep = slam.Smash));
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
        step = Over(0.4f, slam.releaseStep ?? (slam.releaseStep = slam.Release));
        while (step.MoveNext()) yield return null;
    }


    // === OVERWHELMED — something pounced on it ===
    // Throws the attacker off, staggers back and up, lands, then recovers.
    private IEnumerator Overwhelmed(UnitRef t, float girth)
    {
        var yank = new YankMove { t = t, owner = this, girth = girth };
        yank.toMe = Flat(pos - Foot(t));
        yank.startT = Foot(t);
        // He drags the attacker in close first.
        IEnumerator step = Over(0.22f, yank.pullStep ?? (yank.pullStep = yank.Pull));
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

        // Hit backward and up: he vaults back off it in a flip.
        yank.away = away;
        yank.a0 = alt;
        yank.side = Random.value < 0.5f ? -1f : 1f;
        poseOwn = true;
        step = Over(0.85f, yank.vaultStep ?? (yank.vaultStep = yank.Vault));
        while (step.MoveNext()) yield return null;

        // lands
        ResetFeet();
        Vector3 land = GroundPos;
        Fx3D.DustBlast(land, 3f * S * Titans.Smoke);
        KaijuWorld.Hit(land, 3f * S, 24f, Vector3.down, Harm.Blunt, Blow.Crush);
        ScreenFx.Shake(0.9f, 0.3f);
        // skids to a stop, ploughing ruts, then stands
        yank.furrow = 0f;
        step = Over(0.7f, yank.skidStep ?? (yank.skidStep = yank.Skid));
        while (step.MoveNext()) yield return null;
        step = Over(0.55f, yank.riseStep ?? (yank.riseStep = yank.Rise));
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
        // He turns to the threat with his hands up while the shield gathers.
        var guard = new Roleplay { sg = this, threat = threat };
        IEnumerator step = Over(raise, guard.Stage);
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
