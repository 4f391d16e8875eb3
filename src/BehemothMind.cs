/*
 * Drives three kinds of behaviour: a coroutine that grows a glowing core at a point, bursts it and
 * raises a plume while striking nearby foes; a per-frame temper layer that sets posture, pace,
 * roars and steam; and the charge, pulse and beam-clash hooks of the ultimate. Most routines write
 * one shared set of pose fields (crouch, pitchAdd, jawWant, tailLift, headAim, headLook, armAim,
 * armW), so whichever writes last in a frame sets the pose, and headBusy marks the head as taken.
 * TemperTick calls WatchTheFallen every time, which queues a victory point that TemperTick later
 * hands to KingRoar. UltTick builds rayCharge, which PulseWise and RayLoaded read. ClashBegin
 * calls Direct, and ClashCharge and ClashBeam return early unless directed is set.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Behemoth : MonoBehaviour, IKaiju
    {
        /// <summary>
        /// Runs in three phases: 0.7 s of growth, one burst frame, then 2.8 s of plume. A foe whose
        /// id is already in done is skipped, and every foe struck is added to it, so a set shared
        /// between calls keeps any foe from being hit twice.
        /// </summary>
        private IEnumerator SpiralSun(Vector3 c, HashSet<int> done)
        {
            Vector3 gn;
            // gp and gn come from a probe that starts 3 units above c with a range of 400; they
            // anchor the ground rings, crack, scorch, debris, area hit and rock launch below, and
            // the whole plume.
            Vector3 gp = Fx.Ground(c + Vector3.up * 3f, 400f, out gn);
            // R is the reach for striking foes, and it also sizes the ground rings and the spread
            // of the plume.
            float R = 46f * S;
            float grow = 0f;
            // grow adds frame time until it reaches 0.7 s, and k is that progress from 0 to 1, so
            // sz runs from 3*S at k=0 to 16*S at k=1.
            while (grow < 0.7f)
            {
                float dt = Time.deltaTime;
                grow += dt;
                float k = Mathf.Clamp01(grow / 0.7f);
                float sz = Mathf.Lerp(3f, 16f, Fx.Out(k)) * S;
                Glyphs.Glow(c, sz * 0.6f, sz * 1.6f,
                    Pal.A(SpWhite, 0.9f), 0f, true);
                Glyphs.Glow(c, sz, sz * 2.6f,
                    Pal.A(SpOrange, 0.6f), 0f, true);
                Fx3D.Flash(c, SpOrange, 120f * S, 8f, 0.08f);
                for (int i = 0; i < 3; i++)
                {
                    Vector3 d = Random.onUnitSphere;
                    Glyphs.Line(c + d * (sz * 3f), c + d * sz, 0.3f * S,
                        Pal.A(SpGold, 0.8f), 0.1f, true);
                }
                // The chance per frame is dt*20, which averages about twenty bolts a second; at
                // dt=0.016 the roll succeeds 32% of the time.
                if (Random.value < dt * 20f)
                {
                    Glyphs.Bolt(c, c + Random.onUnitSphere * (sz * 2.5f),
                        0.3f * S, Pal.A(SpRed, 0.9f), SpWhite, 1.6f * S, 2, 0.1f);
                }
                // Shake strength climbs from 1.2 to 2.2 as k reaches 1.
                ScreenFx.Shake(1.2f + k, 0.1f);
                yield return null;
            }
            // Everything from here to the plume loop runs once, in the frame after growth ends.
            ScreenFx.Hitstop(0.25f, 0.03f);
            ScreenFx.Wash(SpWhite, 1f, 0.03f, 0.15f, 0.9f);
            ScreenFx.Shake(3f, 1.4f);
            Sfx.Cue(KaijuCue.Explosion, c);
            Sfx.Cue(KaijuCue.PowerBlast, c);
            // Falls back to Sfx.Boom when BeBlast is null.
            Sfx.HydraSound(Sfx.BeBlast != null ? Sfx.BeBlast : Sfx.Boom, c);
            Fx.Star(c, 60f * S, SpWhite, 0.35f);
            Fx3D.Flash(c, SpWhite, 260f * S, 12f, 0.7f);
            VfxKit.Explosion(c, 9f * S, BlastKind.Fire);
            // Nine fireballs scatter within 12*S of c, with the flag alternating by even index.
            // Ring radius grows by 8*S per step, from 18*S up to 82*S at i=8, and life grows from
            // 0.5 to 1.46 s. Colour cycles white, gold, red by i%3, and the last flag is false
            // only for the first ring.
            for (int i = 0; i < 9; i++)
            {
                Fx3D.Fireball(c + Random.insideUnitSphere * (12f * S),
                    Random.Range(4f, 8f) * S, i % 2 == 0);
                Fx.Ring(c, Random.rotation, 2f * S,
                    (18f + i * 8f) * S, 0.5f + i * 0.12f,
                    Pal.A(i % 3 == 0 ? SpWhite : (i % 3 == 1 ? SpGold : SpRed), 0.9f),
                    true, i > 0);
            }
            // Four flat rings stack 0.4, 0.7, 1.0 and 1.3 above gp, with outer radius R*1.5, 1.3,
            // 1.1 and 0.9 and life 1.2 to 2.1 s. The colours run white, gold, orange, orange,
            // because every i of 2 or more is orange.
            for (int i = 0; i < 4; i++)
            {
                Vector3 rc = gp + Vector3.up * (0.4f + i * 0.3f);
                Quaternion up = Fx.Rot(Vector3.up, Vector3.forward);
                float a0 = 3f * S;
                float r1 = R * (1.5f - i * 0.2f);
                float life = 1.2f + i * 0.3f;
                Color rcol = i == 0 ? SpWhite : (i == 1 ? SpGold : SpOrange);
                Fx.Ring(rc, up, a0, r1, life,
                    Pal.A(rcol, 0.7f), true, i == 0);
            }
            // 28 rays of random length 20*S to 46*S, alternating gold and red.
            for (int i = 0; i < 28; i++)
            {
                Vector3 d = Random.onUnitSphere;
                Fx.Line(c, c + d * (Random.Range(20f, 46f) * S), 0.5f * S,
                    i % 2 == 0 ? SpGold : SpRed, 0.3f, true);
            }
            Fx3D.Sparks(c, Vector3.up, 60, 40f, SpWhite, SpOrange, 0.1f);
            Fx3D.Embers(c, 60, 16f * S, true);
            Fx.GroundCrack(gp, gn, 30f * S, true, false, false);
            Fx.Scorch(gp, gn, 26f * S); Fx.Debris(gp, 40, 26f);
            Fx.Blast(gp, R, 34f);
            // A single area hit at the ground point, pushed downward, with the Blunt harm and
            // Blast blow kinds.
            KaijuWorld.Hit(gp, 20f * S, 90f, Vector3.down,
                Harm.Blunt, Blow.Blast);
            // The 16 rocks space evenly round a full circle, since i*PI/8 steps 22.5 degrees, with
            // up to 0.3 rad of jitter each. Each starts 3*S out from gp and one unit up, with
            // outward speed 14-30 plus upward speed 18-34.
            for (int i = 0; i < 16; i++)
            {
                float an = i * Mathf.PI / 8f + Random.value * 0.3f;
                Vector3 o = new Vector3(Mathf.Cos(an), 0f, Mathf.Sin(an));
                HyRock.Launch(this, gp + o * (3f * S) + Vector3.up,
                    o * Random.Range(14f, 30f) + Vector3.up
                        * Random.Range(18f, 34f),
                    Random.Range(0.8f, 2.2f) * S);
            }
            // Giants are measured at Aim(f) and get their Girth added to the reach. For example,
            // with R=46 and a girth of 6, a giant's aim point up to 52 from c still counts.
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef f = foes[i];
                if (f == null || f.unit == null || f.Dead) { continue; }
                if (done.Contains(f.id)) { continue; }
                Vector3 fp = f.Giant ? Aim(f) : f.Center;
                if ((fp - c).magnitude > R + (f.Giant ? KaijuOps.Girth(f) : 0f)) { continue; }
                // The id is recorded before SpiralHit runs.
                done.Add(f.id);
                { Vector3 rev = fp - c;
                  // When the foe sits on c (squared distance 0.0001 or less), up is used instead,
                  // so SpiralHit never receives a zero direction.
                  Vector3 sKey = rev.sqrMagnitude > 0.0001f ? rev.normalized : Vector3.up;
                  SpiralHit(f, fp, sKey); }
            }
            // t advances every frame, but puffT lets a spawn pass run only once per 0.045 s
            // whatever the frame rate; at dt=0.016 that is every third frame.
            float t = 0f;
            float puffT = 0f;
            while (t < 2.8f)
            {
                float dt = Time.deltaTime;
                t += dt;
                puffT -= dt;
                if (puffT > 0f)
                {
                    yield return null;
                    continue;
                }
                puffT = 0.045f;
                float azi = t * 7f;
                // forkK eases from 0 to 1 over the first 1.6 s, so the ground ring radius fr
                // widens to 1.5R. The column height fy rises 34*S per second until it caps at
                // 60*S, which it reaches at about 1.76 s.
                float forkK = Fx.Out(Mathf.Clamp01(t / 1.6f));
                float fr = R * 1.5f * forkK;
                float fy = Mathf.Min(60f * S, t * 34f * S);
                for (int i = 0; i < 5; i++)
                {
                    float ag = Random.value * Mathf.PI * 2f;
                    Vector3 spoke = new Vector3(Mathf.Cos(ag), 0f, Mathf.Sin(ag));
                    // Ground-ring puffs stop after 1.7 s. In the column puffs below, the core
                    // turns from orange to smoke after 1.4 s and the cap from red to smoke after
                    // 1.6 s, and the last flag switches off at the same moments.
                    if (t < 1.7f)
                    {
                        Fx3D.Puff(gp + spoke * fr + Vector3.up * S,
                            spoke * 12f + Vector3.up * 5f, 3f * S, 9f * S, 1.3f,
                            SpGold, SpRed, true);
                        Fx3D.Puff(gp + spoke * (fr - 4f * S)
                                + Vector3.up * (3f * S),
                            spoke * 6f + Vector3.up * 7f, 4f * S, 11f * S, 2f,
                            BePal.Dust, BePal.DustDark, false);
                    }
                    Fx3D.Puff(
                        c + Vector3.up * (fy * Random.value)
                            + Random.insideUnitSphere * (4f * S),
                        Vector3.up * 10f, 5f * S, 12f * S, 2.2f,
                        t < 1.4f ? SpOrange : new Color(0.4f, 0.3f, 0.26f),
                        new Color(0.12f, 0.1f, 0.1f), t < 1.4f);
                    Fx3D.Puff(
                        c + Vector3.up * fy + new Vector3(
                            spoke.x, 0.1f, spoke.z) * (5f * S),
                        spoke * 12f + Vector3.up * 2f, 5f * S, 14f * S, 2.4f,
                        t < 1.6f ? SpRed : new Color(0.36f, 0.3f, 0.28f),
                        new Color(0.1f, 0.09f, 0.09f), t < 1.6f);
                }
                // One fireball circles the column at radius 7*S, turning 7 rad/s, at 0.8 of the
                // column height.
                Fx3D.Fireball(c + new Vector3(Mathf.Cos(azi), 0f,
                        Mathf.Sin(azi)) * (7f * S)
                            + Vector3.up * (fy * 0.8f), 2.2f * S, true);
                if (t < 2f)
                {
                    Fx3D.Embers(gp + Random.insideUnitSphere * (fr * 0.6f)
                        + Vector3.up * (5f * S), 5, 4f * S, true);
                }
                // Shake fades linearly from 1.6 at t=0 to 0.2 at t=2.8.
                ScreenFx.Shake(1.4f * (1f - t / 2.8f) + 0.2f, 0.15f);
                yield return null;
            }
        }

        // ---- THE TEMPER ---------------------------------------------------
        // Everything here comes off values that go back to their baseline
        // on their own when nobody is around, so no mode has to be turned off.
        private void TemperClear()
        {
            // Neutral values: pace and tail stretch rest at 1 because they are factors, and
            // everything else rests at 0. Timers set to 0 count as already expired, since they are
            // compared against Time.time.
            temperPace = 1f; snortUntil = 0f; lashUntil = 0f; crouch = 0f;
            pitchAdd = 0f; jawWant = 0f; eyeNarrow = 0f; heavyGait = 0f;
            tailLift = 0f; tailStretch = 1f; headBusy = false;
        }

        // A titan that keeps landing hits on it gets a tail lash.
        private void NoteIrk()
        {
            // Gaps are measured between consecutive hits, so a gap over 3 s restarts the count.
            // Hits at 0, 1, 2 and 3 s set lashUntil to 3.9; the count only resets on a lash when
            // no lash is running.
            float now = Time.time;
            if (now - irkT > 3f) { irkHits = 0; }
            irkT = now;
            irkHits++;
            if (irkHits >= 4 && now > lashUntil)
            {
                lashUntil = now + 0.9f;
                irkHits = 0;
            }
        }

        // Per-frame posture and pace: victory roars over fallen giants,
        // tail lashes, squaring up to a closing giant, challenge roars,
        // and snorts or wisps of steam when nothing big is near.
        private void TemperTick(float dt)
        {
            float now = Time.time;
            // Pace is reset every call, so only a branch that lowers it this frame slows him. The
            // fallen scan runs even when the rest is suspended.
            temperPace = 1f;
            WatchTheFallen(now);
            // While not fighting, on all fours, hobbled, with alt greater than S, downed, seized
            // or held down, the temper returns early and leaves the pose values where they were.
            if (!Fighting || quad || Hobbled || alt > S || downT > 0f
                || seized || heldDown)
            {
                return;
            }
                // The snort has ended, so the head is released.
                if (now >= snortUntil && headBusy) { headBusy = false; }
                // A queued victory waits up to 6 s for Combat.Free(u) and comes before every other
                // branch. Clearing the time first means the roar starts once.
                if (pendingVictoryUntil > now && Combat.Free(u))
                {
                    pendingVictoryUntil = 0f;
                    StartCoroutine(Run(KingRoar(pendingVictory)));
                    return;
                }
                if (now < lashUntil)
                {
                    // k = sin(remaining/0.9 * PI) is 0 at both ends of the lash and 1 halfway, at
                    // 0.45 s, where the tail reaches stretch 1.35 and lift 0.25.
                    float k = Mathf.Sin((lashUntil - now) / 0.9f * Mathf.PI);
                    tailStretch = 1f + 0.35f * k;
                    tailLift = 0.25f * k;
                    eyeNarrow = 1f;
                }
                else if (tailStretch > 1f)
                {
                    // After a lash, the tail snaps back to rest.
                    tailStretch = 1f; tailLift = 0f;
                }
                // meet is true only in giant-style fighting against a Titan target. Without a
                // target d is 999, so every distance test below fails.
                bool meet = target != null && target.unit != null
                    && giantStyle && Titan(target);
                float d = target != null && target.unit != null
                    ? Flat(Foot(target), pos) : 999f;
                // Smoothed closing speed of the current target.
                if (lastFoeDist >= 0f && dt > 0f)
                {
                    // Positive when the target approaches. The blend factor 1-exp(-4dt) is about
                    // 0.062 at dt=0.016, so the estimate settles within roughly a second whatever
                    // the frame rate.
                    foeClosing = Mathf.Lerp(foeClosing,
                        (lastFoeDist - d) / dt,
                        1f - Mathf.Exp(-4f * dt));
                }
                // A negative lastFoeDist skips smoothing for one frame; once this line runs it
                // holds d, which is never negative.
                lastFoeDist = d;

                // THE STARE-DOWN: the first time he and a hydra see each other, close-ups of both
                // pairs of eyes, then both roar. The battle's opening showdown has its turn first.
                if (!staredDown && meet && target.hydra != null && d < 90f * S && Combat.CinemaFree
                    && (RoarCinema.Tried || !Plugin.Showdowns.Value))
                {
                    // The flag is set first so the stare-down happens at most once. The delegates
                    // look up eye positions when they are called rather than now, and the
                    // follow-up roar after 2.2 s matches the cinema length and checks that each
                    // side is still fighting.
                    staredDown = true;
                    Hydra hy = target.hydra;
                    EyeCinema.Begin(() => { CinemaEye(out Vector3 e, out _); return e; }, () => { CinemaEye(out _, out Vector3 o); return o; },
                        () => { hy.EyeView(out Vector3 e, out _); return e; }, () => { hy.EyeView(out _, out Vector3 o); return o; }, 2.2f, S);
                    Vfx.After(2.2f, () => { if (Fighting) CinemaRoar(); if (hy != null && hy.Fighting) hy.CinematicRoar(); });
                }

                // Squaring up applies only while the giant closes faster than 3.5*S per second
                // between 8*S and 26*S. He stops walking, turns at 90 degrees per second and eases
                // into a crouch of 0.65 with a pitch of 7.
                if (meet && foeClosing > 3.5f * S && d < 26f * S && d > 8f * S)
                {
                    temperPace = 0f;
                    Face(Foot(target), 90f, dt);
                    crouch = Mathf.MoveTowards(crouch, 0.65f, dt * 2f);
                    pitchAdd = Mathf.MoveTowards(pitchAdd, 7f, dt * 20f);
                    tailLift = -0.3f;
                    jawWant = 0.32f;
                    eyeNarrow = 1f;
                    // An occasional light shake while a giant charges in.
                    if (UnityEngine.Random.value < dt * 2f)
                    {
                        // The chance per frame is dt*2, about two light shakes a second.
                        ScreenFx.Shake(0.15f, 0.25f);
                    }
                    return;
                }
                // MID-RANGE CHALLENGE: a giant in middle range may get
                // a challenge roar instead of a straight approach.
                if (meet && d > 15f * S && d < 45f * S
                    && now >= nextChallengeAt && Combat.Free(u))
                {
                    // The next window opens 14-22 s later whether or not the roll succeeds. A
                    // failed roll falls through to the approach branch below.
                    nextChallengeAt = now + UnityEngine.Random.Range(14f, 22f);
                    if (UnityEngine.Random.value < 0.75f)
                    {
                        StartCoroutine(Run(Challenge(target)));
                        return;
                    }
                }
                if (meet && d < 40f * S)
                {
                    // k runs from 0 at 40*S to 1 at 20*S and stays 1 nearer in. At d=30*S, k=0.5
                    // gives pace 0.86, heavyGait 0.3 and narrowed eyes. This also catches a giant
                    // between 8*S and 26*S that closes too slowly to square up.
                    float k = Mathf.Clamp01((40f * S - d) / (20f * S));
                    temperPace = Mathf.Lerp(1f, 0.72f, k);
                    heavyGait = 0.6f * k;
                    crouch = Mathf.MoveTowards(crouch, 0.3f * k, dt);
                    pitchAdd = Mathf.MoveTowards(pitchAdd, 6f * k, dt * 10f);
                    eyeNarrow = k > 0.3f ? 1f : 0f;
                    jawWant = 0.06f;
                    return;
                }

                // No giant near: gait, eyes, crouch and pitch ease back to rest, and the eyes stay
                // narrowed while a lash runs.
                heavyGait = 0f;
                if (now >= lashUntil) { eyeNarrow = 0f; }
                crouch = Mathf.MoveTowards(crouch, 0f, dt);
                pitchAdd = Mathf.MoveTowards(pitchAdd, 0f, dt * 10f);
                // a snort when a small thing is the target.
                if (!meet && target != null && target.unit != null
                    && now >= nextSnortAt)
                {
                    // A snort is rolled every 7-12 s with a 60% chance and lasts 1.3 s.
                    nextSnortAt = now + UnityEngine.Random.Range(7f, 12f);
                    if (UnityEngine.Random.value < 0.6f)
                    {
                        snortUntil = now + 1.3f;
                    }
                }
                if (now < snortUntil)
                {
                    // The head turns aside while the snort runs. Steam fires in the window where
                    // 1.05-1.1 s remain, which is 0.2-0.25 s into the snort.
                    headBusy = true;
                    Vector3 nb = NeckBase;
                    headAim = nb + (fwd * 1.1f + right * 0.9f
                        + Vector3.up * 0.7f) * S;
                    headLook = headAim + (right * 4f + fwd * 2f) * S;
                    if (snortUntil - now > 1.05f && snortUntil - now < 1.1f)
                    {
                        Steam(1.4f);
                    }
                    return;
                }
                // Idle steam comes every 3-6 s while the body moves slower than 0.6*S.
                if (bodySpeed < 0.6f * S && now >= nextBreathAt)
                {
                    // Standing still long enough gets a wisp of steam.
                    nextBreathAt = now + UnityEngine.Random.Range(3f, 6f);
                    Steam(0.7f);
                }
        }

        // One wisp, out of the mouth, so it thins and goes.
        private void Steam(float k)
        {
            // m sits 1.55*S ahead of the head and 0.25*S up. Two puffs are offset 0.18*S to either
            // side, and k scales their velocity and end size, so a snort at 1.4 is twice the idle
            // wisp at 0.7. The colour fades to transparent white.
            Vector3 m = headPos + headDir * (1.55f * S)
                + Vector3.up * (0.25f * S);
            for (int i = 0; i < 2; i++)
            {
                Vector3 side = right * ((i == 0 ? -0.18f : 0.18f) * S);
                Fx3D.Puff(m + side,
                    (headDir * 2.2f + Vector3.down * 0.6f) * S * k, 0.25f * S, 1.1f * S * k, 1.2f,
                    Pal.A(new Color(0.92f, 0.94f, 0.96f), 0.35f),
                    Pal.A(Color.white, 0f), false);
            }
        }

        // Take a note of every giant foe and where it stands; one that
        // drops out close by becomes a pending victory roar.
        private void WatchTheFallen(float now)
        {
            // The scan is throttled to one pass per 0.3 seconds.
            if (now < giantCheckT) { return; }
            // The next scan is not allowed until 0.3 s from now.
            giantCheckT = now + 0.3f;
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef gf = foes[i];
                if (gf != null && gf.unit != null && !gf.Dead && Titan(gf) && KaijuScore.Active(gf))
                {
                    // Keyed by UnitRef, so each scan overwrites a giant's last foot position.
                    giantsSeen[gf] = Foot(gf);
                }
            }
            // Departures are collected first because removing from giantsSeen while enumerating it
            // would throw InvalidOperationException.
            fallen.Clear();
            foreach (KeyValuePair<UnitRef, Vector3> e in giantsSeen)
            {
                // A giant that is gone, dead or no longer active counts as fallen.
                if (e.Key == null || e.Key.unit == null || e.Key.Dead || !KaijuScore.Active(e.Key))
                {
                    fallen.Add(e.Key);
                }
            }
            for (int i = 0; i < fallen.Count; i++)
            {
                // The last position is read before the entry is removed.
                Vector3 last = giantsSeen[fallen[i]];
                giantsSeen.Remove(fallen[i]);
                // only if it fell close by rather than across the map.
                if (Flat(last, pos) < 60f * S)
                {
                    // When several fall close by in one scan, the last one processed sets the
                    // target, with a 6 s window to act.
                    pendingVictory = last;
                    pendingVictoryUntil = now + 6f;
                }
            }
        }

        // The king's challenge: the body pulls back to look big rather
        // than low, the tail lifts, and then one roar.
        private IEnumerator Challenge(UnitRef t)
        {
            float tt = 0f;
            bool shook = false;
            // Ends after 2.4 s, or early once the target or its unit is null.
            while (tt < 2.4f && t != null && t.unit != null)
            {
                float dt = Time.deltaTime;
                tt += dt;
                Face(Foot(t), 120f, dt);
                // k is the product of two Fx.SS terms over the windows 0-0.6 s and 1.9-2.4 s. It
                // drives pitch, crouch, head height and tail lift together.
                float k = Fx.SS(0f, 0.6f, tt) * (1f - Fx.SS(1.9f, 2.4f, tt));
                pitchAdd = -12f * k;      // up on the haunches a little
                crouch = 0.2f * (1f - k);
                headBusy = true;
                Vector3 nb = NeckBase;
                Vector3 toT = Aim(t) - nb;
                toT.y = 0f;
                // This is the flat direction to the target's aim point, with fwd used when it lies
                // within 0.1 of the neck base.
                toT = toT.sqrMagnitude > 0.01f ? toT.normalized : fwd;
                headAim = nb + (toT * 1.2f + Vector3.up * (0.6f + 1.4f * k)) * S;
                headLook = headAim + (toT * 3f + Vector3.up * (4f * k)) * S;
                // The jaw is open from 0.55 s to 2 s.
                jawWant = tt > 0.55f && tt < 2f ? 1f : 0.1f;
                tailLift = 0.4f * k;
                // The shook latch makes the roar, shake, ring, eight dust puffs (every 45 degrees,
                // 5*S out) and music moment happen once, at 0.6 s.
                if (!shook && tt > 0.6f)
                {
                    shook = true;
                    Roar(1.3f);
                    ScreenFx.Shake(0.9f, 1.2f);
                    Fx.Ring(pos + Vector3.up * 0.3f,
                        Fx.Rot(Vector3.up, fwd), 2f * S, 18f * S, 1.2f,
                        Pal.A(BePal.Dust, 0.45f * Titans.Smoke), false, true);
                    for (int i = 0; i < 8; i++)
                    {
                        Fx3D.DustPuff(OnGround(pos
                            + Quaternion.Euler(0f, i * 45f, 0f)
                            * Vector3.forward * (5f * S)) + Vector3.up * 0.3f,
                            2f * S * Titans.Smoke);
                    }
                    KaijuMusic.Moment(u, false);
                }
                // Small mouth rings come about six a second while the jaw is open.
                if (tt > 0.6f && tt < 2f && UnityEngine.Random.value < dt * 6f)
                {
                    Fx.Ring(Mouth(), Fx.Rot(headDir, Vector3.up),
                        0.5f * S, 5f * S, 0.4f,
                        Pal.A(Color.white, 0.3f), true, true);
                }
                yield return null;
            }
        }

        // What the king does with a beaten giant: go to it, direct, and
        // put the head up and the roar out.
        private IEnumerator KingRoar(Vector3 at)
        {
            float tt = 0f;
            // The approach lasts up to 2.5 s or until he is within 9*S. The roar that follows
            // plays either way.
            while (tt < 2.5f && Flat(at, pos) > 9f * S)
            {
                tt += Time.deltaTime;
                MoveToward(at, 3.2f * S, 8f * S, Time.deltaTime, 60f);
                heavyGait = 0.8f;
                yield return null;
            }
            // The heavy gait set in the approach is cleared before the roar.
            heavyGait = 0f;
            tt = 0f;
            bool shook = false;
            while (tt < 3f)
            {
                float dt = Time.deltaTime;
                tt += dt;
                Face(at, 60f, dt);
                float k = Fx.SS(0f, 0.8f, tt) * (1f - Fx.SS(2.4f, 3f, tt));
                pitchAdd = -18f * k;
                headBusy = true;
                Vector3 nb = NeckBase;
                headAim = nb + (fwd * 0.6f + Vector3.up * (0.8f + 1.6f * k)) * S;
                headLook = headAim + (fwd * 1f + Vector3.up * 6f) * S;
                jawWant = tt > 0.7f && tt < 2.6f ? 1f : 0.1f;
                tailLift = 0.5f * k;
                // Both arms spread to either side of the chest, weighted by k, and are released
                // after the loop.
                armW[0] = armW[1] = 0.6f * k;
                armAim[0] = chest + (fwd * 1.4f - right * 2.2f
                    + Vector3.up * 0.4f) * S;
                armAim[1] = chest + (fwd * 1.4f + right * 2.2f
                    + Vector3.up * 0.4f) * S;
                if (!shook && tt > 0.75f)
                {
                    shook = true;
                    Roar(1.5f);
                    ScreenFx.Shake(1.1f, 1.6f);
                    Fx.Ring(pos + Vector3.up * 0.3f,
                        Fx.Rot(Vector3.up, fwd), 2f * S, 24f * S, 1.4f,
                        Pal.A(BePal.Dust, 0.5f * Titans.Smoke), false, true);
                    KaijuMusic.Moment(u, false);
                }
                yield return null;
            }
            armW[0] = armW[1] = 0f;
        }
        // ---- THE ATOMIC PULSE ---------------------------------------------
        private float PulseR
        {
            get { return 44f * S; }
        }

        private float DomeR
        {
            get { return 56f * S; }
        }

        private bool UltGate
        {
            get
            {
                // Closed while dying or dead; otherwise Ultimate.GateOrAnswer decides, given hp,
                // maxHp, ultUsed and a range of 420.
                return !dying && !dead && Ultimate.GateOrAnswer(u, hp, maxHp, ultUsed, 420f);
            }
        }

        private void UltTick(float dt)
        {
            // Returns early when not fighting, already used or with ultimates off.
            if (!Fighting || ultUsed || !Ultimate.On) { return; }
            if (!busyUlt && !Steady && !seized && !dying && !dead && Ultimate.Answer(u, hp, maxHp, ultUsed))
            {
                // busyUlt is set before the coroutine starts so the next tick cannot launch a
                // second pulse.
                busyUlt = true;
                rayCharge = 1f;
                Interrupt();
                StartCoroutine(Run(NuclearPulse()));
                return;
            }
            // A forced ultimate fills the charge outright.
            if (Ultimate.Forced(hp, maxHp, ultUsed)) { rayCharge = 1f; }
            if (Ultimate.Rival(u, 420f) != null && hp < 0.95f * maxHp
                && rayCharge < 1f)
            {
                // With a rival within 420 and hp under 95%, charge fills at 3 per second, from
                // empty to full in a third of a second.
                rayCharge = Mathf.Min(1f, rayCharge + 3f * dt);
            }
            if (UltGate && rayCharge >= 1f)
            {
                // The tell repeats every tick while the gate is open and the charge is full.
                Ultimate.Tell(u, BePal.Ray, 5f * S);
            }
        }

        private bool PulseWise()
        {
            // Needs an open gate and full charge, and is refused while Steady or busy. Any rival
            // in range decides it at once.
            if (!UltGate || rayCharge < 1f || Steady || busy) { return false; }
            if (Ultimate.Rival(u, 420f) != null) { return true; }
            int border = 0;
            int crowd = 0;
            // With PulseR at 44*S, near is 37.4*S. A Titan's girth is subtracted from its
            // distance, so a big one counts from further out.
            float near = PulseR * 0.85f;
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef f = foes[i];
                if (f.unit == null || f.Dead) { continue; }
                if (Flat(Foot(f), pos) - (Titan(f) ? KaijuOps.Girth(f) : 0f) > near) { continue; }
                if (Titan(f)) { border++; } else { crowd++; }
            }
            // Two giants decide it. One giant does when hp is under 30%, recent damage exceeds 6%
            // of maxHp, or a 75% roll passes. Otherwise it takes ten or more small foes.
            if (border >= 2) { return true; }
            if (border == 1 && (hp < 0.3f * maxHp || recent > 0.06f * maxHp
                || UnityEngine.Random.value < 0.75f)) { return true; }
            if (crowd >= 10) { return true; }
            return false;
        }

        private void HideGlow(float k, float fadeOut = 1.5f)
        {
            // Returns when there is no skin object to glow. The glow is created once and kept, and
            // its target is PulseHide*0.55*k.
            if (godzilla == null) { return; }
            if (pulseGlow == null)
            {
                pulseGlow = SkinGlow.On(godzilla, root, new int[1]);
            }
            if (pulseGlow != null) { pulseGlow.Want(PulseHide * (0.55f * k), fadeOut); }
        }

        private Vector3 BodyPoint(out Vector3 n)
        {
            // The part is chosen by one roll: 35% torso between hips and chest within 1.3*S, 15%
            // one of neck points 0-6, 20% one of tail points 0-10, and 30% one of spine tips 0-11.
            // The int Random.Range excludes its upper bound.
            float r = UnityEngine.Random.value;
            Vector3 surf;
            Vector3 c; // center of the local cross-section
            if (r < 0.35f)
            {
                surf = Vector3.Lerp(hips, chest, UnityEngine.Random.value);
                c = surf;
                surf += UnityEngine.Random.onUnitSphere * (1.3f * S);
            }
            else if (r < 0.5f)
            {
                int i = UnityEngine.Random.Range(0, 7);
                c = neckPts[i];
                surf = c + UnityEngine.Random.onUnitSphere * (0.8f * S);
            }
            else if (r < 0.7f)
            {
                int i = UnityEngine.Random.Range(0, 11);
                c = tailPts[i];
                // Tail radius tapers with the index: 0.9*S at i=0 and about 0.26*S at i=10.
                surf = c + UnityEngine.Random.onUnitSphere * (0.9f * S
                    * (1f - i / 14f));
            }
            else
            {
                int i = UnityEngine.Random.Range(0, 12);
                surf = spineTip[i];
                // For a spine tip the centre sits one dorsal*S below it, so the normal points
                // along dorsal.
                c = surf - dorsal * S;
            }
            n = surf - c;
            // The normal is the surface point minus the centre, with dorsal used when they
            // coincide.
            n = n.sqrMagnitude > 0.0001f ? n.normalized : dorsal;
            return surf;
        }

        private void PlateCrackle(int lit, float k, float dt)
        {
            if (lit <= 0) { return; }
            // Random rounding of dt*(8+60k) gives on average 8+60k arcs a second. At k=1 and
            // dt=0.016 that is 1.088 plus a value in [0,1), so one or two arcs.
            int arcs = Mathf.RoundToInt(dt * (8f + 60f * k)
                + UnityEngine.Random.value);
            for (int i = 0; i < arcs; i++)
            {
                int a = UnityEngine.Random.Range(0, lit);
                Vector3 from = spineTip[a];
                // Half the time, when more than one tip is lit, the arc jumps to a neighbouring
                // tip clamped into the lit range, which can be the same tip at an end. Otherwise
                // it reaches outward along dorsal by 1.5*S to (3.5+3k)*S.
                Vector3 to = UnityEngine.Random.value < 0.5f && lit > 1
                    ? spineTip[Mathf.Clamp(a + (UnityEngine.Random.value < 0.5f
                        ? -1 : 1), 0, lit - 1)]
                    : from + (dorsal * 1.5f + UnityEngine.Random.onUnitSphere)
                        .normalized * (UnityEngine.Random.Range(1.5f, 3.5f
                        + 3f * k) * S);
                Anime.Bolt(from, to, (0.05f + 0.08f * k) * S,
                    Pal.A(BePal.Ray, 0.95f), BePal.RayCore, 0.5f * S,
                    k > 0.6f ? 1 : 0, 0.07f);
                if (UnityEngine.Random.value < 0.15f)
                {
                    Glyphs.Star(from, (0.8f + k) * S,
                        Pal.A(BePal.RayCore, 0.8f), 0.06f);
                }
            }
            // Above k=0.75, about six strikes a second run from a lit tip to ground 5-14*S away at
            // a random heading, cracking it.
            if (k > 0.75f && UnityEngine.Random.value < dt * 6f)
            {
                Vector3 s = spineTip[UnityEngine.Random.Range(0, lit)];
                Vector3 g = OnGround(pos
                    + Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f) * Vector3.forward
                    * (UnityEngine.Random.Range(5f, 14f) * S));
                Anime.Bolt(s, g, 0.12f * S, Pal.A(BePal.Ray, 0.95f),
                    BePal.RayCore, 1.5f * S, 2, 0.1f);
                Fx.GroundCrack(g, Vector3.up, 1.5f * S, true, false, true);
            }
        }

        private static Vector3 Bez(Vector3 a, Vector3 b, Vector3 c, float t)
        {
            float u = 1f - t;
            // Quadratic Bezier: t=0 gives a, t=1 gives c, and t=0.5 gives 0.25a+0.5b+0.25c.
            return u * u * a + 2f * u * t * b + t * t * c;
        }

        // A heavy landing: dust, a crack and a shake, scaled by k.
        private void Thud(float k)
        {
            // Dust size and crack size both scale with k.
            Vector3 g = OnGround(pos);
            Fx3D.DustPuff(g + Vector3.up * 0.3f,
                3f * S * k);
            Fx.GroundCrack(g, Vector3.up, 3.5f * S * k, false, false, false);
            ScreenFx.Shake(0.5f * k, 0.2f);
        }


        private void PulseClashPose(Vector3 front, float strain)
        {
            Face(front, 90f, Time.deltaTime);
            // Called every frame of a clash; strain from 0 to 1 deepens the crouch from 0.6 to 1.
            crouch = 0.6f + 0.4f * strain;           // drops under its own weight
            pitchAdd = -6f;                            // head on, square on
            HideGlow(0.8f, 1.5f);
            eyeWant = 1f;
            // All twelve plates are asked to light, matching the twelve passed to PlateCrackle
            // below.
            for (int i = 0; i < 12; i++) { spWant[i] = 1f; }
            jawWant = 0.5f + 0.4f * strain;
            headAim = front; Vector3 fd = FlatDir(front - pos);
            for (int i = 0; i < 2; i++)
            {
                // both hands out and flat ahead.
                armAim[i] = chest + fd * (3.2f * S)
                    + right * ((i == 0 ? -1.6f : 1.6f) * S)
                    + UnityEngine.Random.insideUnitSphere * (0.15f * S * strain);
                armW[i] = 1f;
            }
            if (UnityEngine.Random.value < 0.5f)
            {
                Fx3D.AtomicEmbers(chest + UnityEngine.Random.insideUnitSphere * (3f * S),
                    2, S);
            }
            // Crackle intensity runs from 0.55 to 1 with strain.
            PlateCrackle(12, 0.55f + 0.45f * strain, Time.deltaTime);
            // the hide glow rises with `strain`.
            HideGlow(0.85f + 0.35f * strain);
            // This overrides the -6 set above: pitch drops from -6 to -12 with strain, with a
            // tremor of up to 1.5 at 17 rad/s.
            pitchAdd = -6f - 6f * strain
                + Mathf.Sin(Time.time * 17f) * 1.5f * strain;
            if (UnityEngine.Random.value < Time.deltaTime * 4f)
            {
                Fx.GroundCrack(OnGround(pos + UnityEngine.Random.insideUnitSphere * (3f * S)),
                    Vector3.up, 2f * S, true, false, true);
            }
            // A roar comes on average about 1.2 times a second.
            if (UnityEngine.Random.value < Time.deltaTime * 1.2f) { Roar(0.9f); }
        }

        private static IEnumerator UOver(float seconds,
            System.Action<float, float> step)
        {
            // step receives progress clamped to 0..1 plus the frame dt, so the last call sees
            // exactly 1. A seconds value of 0 or less never calls step.
            float t = 0f;
            while (t < seconds)
            {
                float dt = Time.deltaTime;
                t += dt;
                step(Mathf.Clamp01(t / seconds), dt);
                yield return null;
            }
        }

        private static Vector3 FlatDir(Vector3 v)
        {
            v.y = 0f;
            // Returns zero for a vertical or near-zero vector rather than a fallback direction.
            return v.sqrMagnitude > 0.000001f ? v.normalized : Vector3.zero;
        }

        private IEnumerator PulseClashed(UltCast cast)
        {
            // Ends the pulse on any exit: clash gone, clash over, dying or dead.
            while (cast.clash != null && !cast.clash.Over
                   && !dying && !dead)
            {
                yield return null;
            }
            EndPulse();
        }

        private void EndPulse()
        {
            // Clears the pulse state and steadiness, then returns every pose value and plate
            // request this pulse set back to rest.
            pulseOn = false;
            steadyUntil = 0f;
            // This only shortens the invulnerability left to at most 0.3 s from now. It never
            // extends it.
            invulnUntil = Mathf.Min(invulnUntil, Time.time + 0.3f);
            Combat.Unsteadfast(u);
            Ultimate.Unward(u);
            headBusy = false;
            for (int i = 0; i < 2; i++) { armW[i] = 0f; }
            jawWant = 0f;
            pitchAdd = 0f;
            crouch = 0f;
            for (int i = 0; i < 12; i++) { spWant[i] = 0f; }
        }

        // ---- ULTIMATE (atomic charge) ----
        internal bool RayLoaded
        {
            // Loaded at 0.75 charge, below the full charge the pulse needs, and refused when
            // seized or downed.
            get { return Fighting && !seized && downT <= 0f && rayCharge >= 0.75f; }
        }

        internal bool ClashBegin()
        {
            // Direct must succeed. The charge is spent and sgLit reset so ClashCharge relights the
            // quills from the first.
            if (!RayLoaded || !Direct()) { return false; }
            rayCharge = 0f;
            sgLit = 0;
            BeginRayCharge();
            Roar(0.9f);
            headBusy = true;
            eyeNarrow = 1f;
            return true;
        }

        internal void ClashCharge(Vector3 at, float k)
        {
            if (!directed) { return; }
            directedAt = Time.time;
            // dt is floored at 0.001 so turning still gets a positive step when time is paused.
            float dt = Mathf.Max(Time.deltaTime, 0.001f);
            Face(at, 160f, dt);
            // k=0 lights one quill, k=0.5 lights seven, and any k of about 0.917 or more lights
            // all twelve. Quills are only added, never put out, here.
            int want = Mathf.Min(12, (int)(k * 12f) + 1);
            while (sgLit < want)
            {
                LightQuill(sgLit);
                sgLit++;
            }
            if (k > 0.85f) { eyeWant = 1f; }
            headAim = NeckBase + Vector3.up * (1.9f * S) - fwd * (0.5f * S);
            headLook = at;
            jawWant = 0.15f;
            pitchAdd = 8f * k;
        }

        internal Vector3 ClashMouth
        {
            get { return Mouth(); }
        }

        internal void ClashFire()
        {
            Sfx.Play(Sfx.FireBurst, Mouth(), 1f, 0.4f);
            FireRayAudio();
        }

        internal void ClashBeam(Vector3 meet, Vector3 at)
        {
            if (!directed) { return; }
            directedAt = Time.time;
            float dt = Mathf.Max(Time.deltaTime, 0.001f);
            // The beam runs from the mouth to the meeting point.
            beam.Set(Mouth(), meet, 1f * S);
            Face(at, 120f, dt);
            headAim = NeckBase + (at - NeckBase).normalized * (2.2f * S);
            headLook = meet;
            jawWant = 1f;
            pitchAdd = -6f + UnityEngine.Random.Range(-1.5f, 1.5f);
            crouch = 0.5f;
        }

        internal void ClashEnd(bool lost, Vector3 push)
        {
            if (beam != null) { beam.Off(); }
            headBusy = false;
            eyeNarrow = 0f;
            AfterRay();
            Undirect();
            // Cleanup always runs. Only a loser still fighting and not Steady pays: 40% of current
            // hp, a reset of recent damage and a knockdown.
            if (!lost || !Fighting || Steady) { return; }
            push.y = 0f;
            // The push is flattened, with -fwd used when it is near zero.
            push = push.sqrMagnitude > 0.0001f ? push.normalized : -fwd;
            LoseContest(0.4f * hp);
            lastDown = Time.time;
            recent = 0f;
            StartCoroutine(Run(Down(push, 9f, 3f, false)));
        }

        internal void Returned(float frac)
        {
            if (dying || dead) { return; }
            // Sets hp as a fraction of maxHp, never below 1, so it can raise or lower hp but never
            // kill. frac 0.25 with maxHp 800 gives 200; frac 0 gives 1.
            hp = Mathf.Max(1f, frac * maxHp);
        }

        internal void Consumed()
        {
            if (!Fighting) { return; }
            // Only acts while fighting; hp goes to 0 before death begins.
            hp = 0f;
            BeginDeath();
        }
    }
}
