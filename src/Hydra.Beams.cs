/*
 * Drives the lightning effects, the three heads' beams and regrowth, and the choice of the next
 * attack. HeadsTick advances each head by one frame step dt. It charges heads, primes single shots
 * on the nearest foe and hands firing heads to BeamTick, which steers the beam and calls Zap and
 * Hurt on a timer. When all three heads are charged together, bigPending, bigUntil and bigAt hold
 * a one-second pooled wind-up that ends in Thunder. Think starts one coroutine per decision; the
 * stance coroutines set stance, stanceSince and the altitude targets that Think reads on its next
 * pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    // =============================================================== Dino King
    internal partial class Hydra : MonoBehaviour, IKaiju
    {
        // the lightning: a star, a face-on ring and a few forks, with sparks and
        // a puff in the bolt colours. A big one adds an electric blast and
        // late bolts running down and out from it.
        private void Zap(Vector3 p, float size, bool big = false)
        {
            // The star is 2.4 times size for a big zap and 1.4 times for a small one; the ring's
            // outer radius is 3 or 1.8 times size.
            Fx.Star(p, size * (big ? 2.4f : 1.4f), HyPal.BoltCore, 0.1f);
            Fx.Ring(p, Fx.Face(p, Vector3.up), 0.2f * size, size * (big ? 3f : 1.8f),
                big ? 0.35f : 0.22f, Pal.A(HyPal.Bolt, 0.9f), true);
            // A big zap throws 8 forks, a small one 3.
            int fk = big ? 8 : 3;
            for (int f = 0; f < fk; f++)
            {
                Vector3 d = UnityEngine.Random.onUnitSphere;
                // Folding y to abs(y)·0.7−0.1 keeps each fork between slightly downward and mostly
                // upward: y=−0.8 becomes 0.46 and y=0 becomes −0.1. After normalizing, each fork
                // runs 1 to 2.4 times size.
                d.y = Mathf.Abs(d.y) * 0.7f - 0.1f;
                Fork(p, p + d.normalized * (size * UnityEngine.Random.Range(1f, 2.4f)), 0.12f * size);
            }
            Fx3D.Sparks(p, Vector3.up, big ? 22 : 8, big ? 15f : 9f, HyPal.BoltCore, HyPal.Bolt, 0.05f);
            Fx3D.Puff(p, Vector3.up * 1.5f, 0.4f * size, 1.4f * size, 0.4f, HyPal.Bolt, HyPal.BoltDeep, true);
            if (big)
            {
                VfxKit.Explosion(p, size * 0.7f, BlastKind.Electric);
                for (int e = 0; e < 5; e++)
                {
                    Vector3 off = UnityEngine.Random.onUnitSphere * (size * UnityEngine.Random.Range(1.5f, 3f));
                    // Late bolts are forced level or downward and flattened to half their vertical
                    // reach, so they run out and down from the point.
                    off.y = -Mathf.Abs(off.y) * 0.5f;
                    // Declared inside the loop, so each delayed callback captures its own
                    // endpoints rather than the last iteration's.
                    Vector3 from = p, to = p + off;
                    // Each late bolt appears after its own random delay of 0.05 to 0.5 seconds, so
                    // the five are spread out in time.
                    Vfx.After(UnityEngine.Random.Range(0.05f, 0.5f), () =>
                        Glyphs.Bolt(from, to, 0.12f * size, Pal.A(HyPal.Bolt, 0.8f), HyPal.BoltCore, size * 0.3f, 1, 0.1f, 0));
                }
            }
            else Vfx.Light(p, HyPal.Bolt, 6f * size, 2f, 0.1f, 0.6f);
            // the bang: only a big one sounds, and the small ones keep the clock ticking
            if (Time.unscaledTime - zapSound > 0.07f || big)
            {
                // Unscaled time keeps the 0.07 s throttle independent of the game's time scale.
                zapSound = Time.unscaledTime;
                if (big) Sfx.Play(Sfx.FireBurst, p, 1f, 0.5f);
            }
        }

        // THE BIG ZAP — an electric burst. Ring, stars and forks, ground cracks
        // where it lands, and everything in the radius is hurt and left smoldering.
        private void Thunder(Vector3 g, float radius, float dmg, float pctOfMax, bool onGround)
        {
            // The centre zap sits half an S above the point with size 0.45·radius, so the 13·S
            // strike from HeadsTick gives a 5.85·S zap.
            Zap(g + Vector3.up * 0.5f * S, radius * 0.45f, true);
            // electricity has no shockwave: it's a ring of bolts running out along
            // the ground, and the air is where they were
            for (int p = 0; p < 3; p++)
                Fx.Ring(g + Vector3.up * 0.2f, onGround ? Fx.Rot(Vector3.up, Vector3.forward)
                        : Fx.Face(g, Vector3.up), 0.5f * S, radius * (0.6f + 0.3f * p),
                    0.4f + 0.12f * p, Pal.A(p == 1 ? HyPal.BoltCore : HyPal.Bolt, 0.9f), true, p > 0);
            // Seven forks drop from 2·S above the centre. They are spaced 2π/7 apart with up to
            // one radian of random twist, and each lands 0.5 to 1 radius out.
            for (int i = 0; i < 7; i++)
            {
                float a = i * Mathf.PI * 2f / 7f + UnityEngine.Random.value;
                Vector3 t = g + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (radius * UnityEngine.Random.Range(0.5f, 1f));
                Fork(g + Vector3.up * 2f * S, t + Vector3.up * 0.3f, 0.35f * S);
            }
            if (onGround)
            {
                // The ground probe starts 2 units above g; its normal orients the crack.
                Vector3 nrm; Vector3 gp = Fx.Ground(g + Vector3.up * 2f, 30f, out nrm);
                Fx.GroundCrack(gp, nrm, radius * 0.6f, false, false, false);
                Fx3D.DustBlast(gp, radius * 0.28f);
                Fx.Debris(gp, 18, 12f);
            }
            Fx.Blast(g, radius, 13f);
            ScreenFx.Impact(g + Vector3.up * S, Element.Steel, 1.5f, true, HyPal.BoltCore);
            ScreenFx.Shake(1.5f, 0.5f);
            List<UnitRef> T = Gather(g, radius);
            for (int i = 0; i < T.Count; i++)
            {
                UnitRef x = T[i];
                Vector3 dd = x.Center - g; dd.y = 0;
                // Falloff runs from 1 at the centre to 0.5 at the rim, flat distance only.
                // Example: radius 13·S, a unit 6.5·S out, 700 base and 12% of a 2000 max health
                // gives (700+240)·0.75 = 705 damage, and the knockback is scaled by the same 0.75.
                float fo = 1f - 0.5f * Mathf.Clamp01(dd.magnitude / radius);
                // A unit straight above the centre has no flat direction, so it is pushed along
                // fwd instead of a normalized zero vector.
                Vector3 dir = dd.sqrMagnitude > 1e-4f ? dd.normalized : fwd;
                Hurt(x, (dmg + pctOfMax * x.MaxHealth) * fo, (dir * 17f + Vector3.up * 15f) * fo);
                // a bolt cooks people where they stand: residual electric fire
                HyFall.Smolder(x, 2.5f, BlastKind.Electric);
                Crater.Track(x, SizeOf(x));
            }
        }

        // =============================================================== beams
        private void HeadsTick(float dt)
        {
            // Scaled game time, so charge, priming and regrowth timers pause with the game.
            float now = Time.time;
            ChargeAudioTick();
            int alive = 0, charged = 0;
            float hpSum = 0f, maxHp = 0f;
            // maxHp sums every head, dead ones included, while hpSum counts only live heads, so a
            // dead head counts fully as missing health. charged counts live heads that are full,
            // fully grown and not already firing.
            for (int i = 0; i < 3; i++)
            {
                HyHead H = heads[i];
                maxHp += H.max;
                if (H.alive) { alive++; hpSum += H.hp;
                    if (H.charge >= 1f && H.beamT < 0f && H.grow >= 1f) charged++; }
            }
            // the thirds feed each other: each dead one shortens the others' build
            float prime = 1f / Mathf.Max(3f, Plugin.HydraBeamCharge.Value)
                * (1f + 1.6f * (1f - Mathf.Clamp01(hpSum / Mathf.Max(1f, maxHp))));

            // ALL THREE CHARGE ONE THING: the wind-up, then a bolt from the sky
            if (charged == 3 && !beamsLocked && !bigPending && foes.Count > 0)
            {
                bool ready = true;
                // The pooled strike waits until no head is busy.
                for (int i = 0; i < 3; i++) ready &= !heads[i].busy;
                if (ready)
                {
                    // The pooled strike lands at the point Knot returns for focus within 30·S; the
                    // count output is not used here.
                    int n; bigAt = Knot(focus, 30f * S, out n);   // wherever they all are
                    bigPending = true;
                    // The wind-up lasts one second; BeamTick's big branch ramps its rings and
                    // shake over this window.
                    bigUntil = now + 1f;
                    for (int i = 0; i < 3; i++)
                    {
                        // beamT 0 puts each head into BeamTick's big branch, and primeT −1 drops
                        // any single shot being primed.
                        heads[i].beamT = 0f; heads[i].big = true;
                        heads[i].primeT = -1f;
                        heads[i].beamAt = bigAt;                 // hugs the falling bolt
                        HeadBeamAudio(heads[i]);
                    }
                    Roar(0.8f);
                }
            }
            // The wind-up is resolved here, not in BeamTick. Every head still flagged big is reset
            // to empty charge with its bolt off, then Thunder hits 13·S around bigAt for 700 plus
            // 12% of each unit's max health.
            if (bigPending && now >= bigUntil)
            {
                bigPending = false;
                for (int i = 0; i < 3; i++)
                {
                    if (heads[i].big) { heads[i].big = false; heads[i].beamT = -1f; heads[i].charge = 0f; heads[i].jawWant = 0f; if (heads[i].bolt != null) heads[i].bolt.Off(); }
                }                              // the rest build again from nothing
                Thunder(bigAt, 13f * S, 700f, 0.12f, true);
            }

            for (int i = 0; i < 3; i++)
            {
                HyHead H = heads[i];
                // hurtT only counts down here; it is not clamped at zero.
                if (H.hurtT > 0) H.hurtT -= dt;
                if (!H.alive)
                {
                    // with no head left the body stops making them, and any
                    // growth already under way stops too.
                    if (alive == 0) { H.regrowAt = -1f; H.growing = false; continue; }
                    // A positive regrowAt is a scheduled regrowth time, and −1 means none. It is
                    // cleared once growth starts, so the regrow cue plays once per regrowth.
                    if (!H.growing && H.regrowAt > 0 && now >= H.regrowAt)
                    {
                        H.growing = true;
                        calls.Play(KaijuCue.Regrow, H.basePos, 0.85f, 0.85f);
                        H.grow = 0f; H.regrowAt = -1f; H.zapT = 0f;
                    }
                    if (H.growing)                 // from the bolt: thicker each step
                    {
                        // Growth takes 7 s, or 3.5 s while now is before feedUntil. Example: at 60
                        // fps a normal frame adds about 0.0024.
                        H.grow = Mathf.Min(1f, H.grow + dt * (now < feedUntil ? 2f : 1f) / 7f);
                        H.zapT -= dt;
                        if (H.zapT <= 0f)
                        {                          // the throat climbing under the skin
                            // zapT doubles as the crunch timer while growing. It was zeroed at the
                            // start, so the first crunch is immediate, then one follows every 0.3
                            // s.
                            H.zapT = 0.3f;
                            Sfx.Play(Sfx.Crunch, H.pos, 0.22f, UnityEngine.Random.Range(1.35f, 1.8f));
                            Fx3D.Puff(H.pos, Vector3.up * 0.6f, 0.3f * S, 0.9f * S, 0.5f, HyPal.Sinew, HyPal.SinewDark, false);
                        }
                        if (H.grow >= 1f)
                        {                          // thick from nothing: a third again
                            H.growing = false; H.alive = true; H.grow = 1f;
                            H.hp = 0.4f * H.max;   // and not all at once: it earns the rest
                            H.charge = 0f;         // the light needs time to build again
                            H.hurtAt = now; H.evadeAt = now + 2f;
                            Fx.Star(H.pos, 2f * S, HyPal.Eye, 0.2f);
                        }
                    }
                    continue;
                }
                Vector3 mouth = Mouth(H);
                // A negative beamT means idle. Once it is 0 or more, BeamTick owns the head until
                // it writes −1 back.
                if (H.beamT >= 0f)
                {
                    BeamTick(H, mouth, dt);
                    continue;
                }
                if (H.charge < 1f)
                {
                    H.charge = Mathf.Min(1f, H.charge + prime * dt);
                    // The star fires only on the frame the charge first reaches 1.
                    if (H.charge >= 1f) Fx.Star(mouth, 1.6f * S, HyPal.BoltCore, 0.14f);
                    continue;
                }
                // held charge
                H.zapT -= dt;
                if (H.zapT <= 0f)
                {
                    // While a charge is held, a small fork crackles from the mouth every 0.12 s.
                    H.zapT = 0.12f;
                    Fork(mouth, mouth + UnityEngine.Random.onUnitSphere * (1.2f * S), 0.08f * S);
                }
                if (beamsLocked || H.busy || H.grow < 1f || bigPending)
                {                          // nothing else to fire at for now: keep it
                    // Resetting primeT means a blocked head restarts priming and picks a fresh
                    // target once it is free.
                    H.primeT = -1f; continue;
                }
                if (H.primeT < 0f)
                {
                    // No foe within 42·S leaves the head charged and not priming; it retries next
                    // frame. The warning goes out once, when priming starts.
                    UnitRef n = Nearest(H.pos, 42f * S);
                    if (n == null) continue;
                    H.primeT = 0f; H.beamTarget = n;
                    Titans.Warn(n, u, mouth);          // the one they mean, and the line it came from
                }
                H.primeT += dt;
                H.jawWant = 0.55f;
                // the spark on the snout: charges to a fixed point, opens on release
                VfxKit.Charge(mouth, H.dir, Mathf.Clamp01(H.primeT / 1.1f), 0.55f * S, BeamStyle.Electric, GetInstanceID() * 8 + 2 + H.index);
                if (H.beamTarget != null && H.beamTarget.unit != null) H.look = H.beamTarget.Center;
                // The ring appears on about 40% of frames, so its density follows the frame rate.
                if (UnityEngine.Random.value < 0.4f)
                    Fx.Ring(mouth, Fx.Face(mouth, Vector3.up), (1.4f + H.primeT * 0.4f) * S,
                        0.15f * S, 0.12f, Pal.A(HyPal.Bolt, 0.8f), true, true);
                // a head holds its shot longer while another live head is close to
                // full, so the bolts tend to leave together.

                bool waitOnPeer = false;
                // Only peers between 0.7 and full count; a peer already at 1 does not delay
                // anyone. Such a peer stretches the hold from 1.1 s to 3 s.
                for (int j = 0; j < 3; j++)
                    if (j != i && heads[j].alive && heads[j].charge >= 0.7f && heads[j].charge < 1f) waitOnPeer = true;
                if (H.primeT < (waitOnPeer ? 3f : 1.1f)) continue;
                H.primeT = -1f; H.beamT = 0f; H.big = false;
                // If the primed target is gone or dead, the nearest foe is taken instead. With
                // none in range, the beam aims 20·S straight ahead of the mouth.
                if (H.beamTarget == null || H.beamTarget.unit == null || H.beamTarget.Dead)
                    H.beamTarget = Nearest(H.pos, 42f * S);
                H.beamAt = H.beamTarget != null ? H.beamTarget.Center : mouth + H.dir * 20f * S;
                // the recorded beam shots, one head each, not a synthetic burst
                if (Sfx.HydraBeamA != null || Sfx.HydraBeamB != null) HeadBeamAudio(H);
                else Sfx.Play(Sfx.FireBurst, mouth, 0.8f, 1.5f);

            }
        }

        // one head's beam: holds, re-aims, branches, and ends. A pooled beam
        // is this with H.big and H.bolt, hugging the landing point.
        private void BeamTick(HyHead H, Vector3 mouth, float dt)
        {
            // beamT counts up from 0; the single beam ends once it passes 1.3 s.
            H.beamT += dt;
            H.jawWant = 1f;
            H.look = H.beamAt;
            if (H.big)
            {                              // the pooled beam, already broadened —
                // The pooled bolt runs from each mouth to 1·S above bigAt and deals no damage
                // itself; Thunder in HeadsTick does that.
                if (H.bolt != null) H.bolt.Set(mouth, bigAt + Vector3.up * S, 0.5f * S, 0.5f * S);
                H.zapT -= dt;              // and a screen that shakes with it
                if (H.zapT <= 0f)
                {
                    H.zapT = 0.1f;
                    // Because bigUntil is the start plus 1 s, up is the elapsed fraction. Example:
                    // 0.4 s in gives up 0.4, a 6.2·S ring and a 0.54 shake.
                    float up = Mathf.Clamp01(1f - (bigUntil - Time.time));
                    Fx.Ring(bigAt + Vector3.up * S, Fx.Face(bigAt, Vector3.up),
                        (5f + 3f * up) * S, 0.4f * S, 0.14f, Pal.A(HyPal.BoltCore, 0.9f), true);
                    Fork(bigAt + Vector3.up * S, (bigAt + Vector3.up * S) + UnityEngine.Random.onUnitSphere * ((2f + 3f * up) * S), 0.2f * S);
                    ScreenFx.Shake(0.3f + 0.6f * up, 0.12f);
                }
                // The big branch never ends the beam here; HeadsTick resets these heads when the
                // wind-up expires.
                return;
            }
            UnitRef target = H.beamTarget;
            if (target == null || target.unit == null || target.Dead)
            {
                // no arguing with a body: hold the point and finish. What's under
                // it is what gets it.
                target = Nearest(H.beamAt, 14f * S); H.beamTarget = target;
            }
            // a target that can evade a beam draws it to its decoy instead
            var evader = Titans.Evader(target);
            if (evader != null)
            {
                evader.BeamOn(mouth, HyPal.Bolt);
                // 1−exp(−9·dt) closes the same share of the gap per second at any frame rate:
                // about 14% per frame at 60 fps and 63% over 1/9 s.
                H.beamAt = Vector3.Lerp(H.beamAt, evader.Decoy, 1f - Mathf.Exp(-9f * dt));
            }
            else if (target != null)
                H.beamAt = Vector3.Lerp(H.beamAt, target.Center, 1f - Mathf.Exp(-9f * dt));
            // a Leviathan that can turn the beam takes it on its shield
            Leviathan lev = evader == null && target != null && target.levi != null
                && target.levi.TurnBeam(u, mouth) ? target.levi : null;
            // A turned beam snaps to the shield point instead of easing there.
            if (lev != null) H.beamAt = lev.ShieldPoint;
            if (H.bolt != null)
                H.bolt.Set(mouth, H.beamAt, 0.38f * S, 0.4f * S);
            // turned on a Leviathan: the light lands on its shield instead
            lev?.Turned(HyPal.Bolt, HyPal.BoltCore, 0.45f * S, 0f);
            H.zapT -= dt;
            if (H.zapT <= 0f)
            {
                // Damage ticks every 0.14 s. zapT is left over from the held-charge crackle, so
                // the first tick comes almost at once.
                H.zapT = 0.14f;
                Zap(H.beamAt, 2.2f * S, false);
                List<UnitRef> hit = Gather(H.beamAt, 3.2f * S);
                // On a turned beam nobody nearby is hurt. The shield call instead carries 120
                // times the damage setting, floored at zero.
                if (lev != null) { hit.Clear(); lev.Turned(HyPal.Bolt, HyPal.BoltCore, 0.45f * S,
                    120f * Mathf.Max(0f, Plugin.HydraDamage.Value)); }
                for (int i = 0; i < hit.Count; i++)
                {
                    UnitRef x = hit[i];
                    Vector3 d = x.Center - mouth; d.y = 0;
                    d = d.sqrMagnitude > 1e-4f ? d.normalized : H.dir;
                    // Each unit within 3.2·S of the beam point takes a flat 120 per tick, pushed
                    // flat away from the mouth, or along the head's direction if directly above
                    // it.
                    Hurt(x, 120f, d * 9f + Vector3.up * 8f);
                    HyFall.Smolder(x, 1.2f, BlastKind.Electric);
                }
                ScreenFx.Shake(0.3f, 0.1f);
            }
            // At 0.14 s per tick, a 1.3 s beam lands roughly nine or ten ticks.
            if (H.beamT < 1.3f) return;
            // Charge returns to 0, so the head rebuilds from empty at the prime rate.
            H.beamT = -1f; H.charge = 0f; H.jawWant = 0f;
            if (H.bolt != null) H.bolt.Off();
        }

        // a head answers whoever struck it: forks from its mouth to the
        // attacker, a zap and a flash there, and the hit and burn that go with it.
        private void Deflect(HyHead H, UnitRef attacker)
        {
            HeadBeamAudio(H);
            Vector3 mouth = Mouth(H);
            Vector3 at = attacker.Center;
            H.look = at;
            H.jaw = 1f;
            // Answering a strike leaves the head half charged and cancels any single shot it was
            // priming.
            H.charge = 0.5f;
            H.primeT = -1f;
            Fork(mouth, at, 0.5f * S);
            Fork(mouth, at, 0.25f * S);
            Zap(at, 2.4f * S, false);
            Fx3D.Flash(at, HyPal.Bolt, 10f * S, 4f, 0.15f);
            // Knockback points away from the body's position, not the mouth, and falls back to fwd
            // when the attacker is directly overhead.
            Vector3 d = at - pos; d.y = 0;
            d = d.sqrMagnitude > 1e-4f ? d.normalized : fwd;
            // A flat 160 damage, with the attacker left smoldering for 1.5 s.
            Hurt(attacker, 160f, d * 17f + Vector3.up * 10f);
            HyFall.Smolder(attacker, 1.5f, BlastKind.Electric);
            Crater.Track(attacker, SizeOf(attacker));
        }

        // =============================================================== AI
        private void Think()
        {
            float now = Time.time;
            // With no foes, the next decision is pushed half a second on.
            if (foes.Count == 0) { nextMoveAt = now + 0.5f; return; }
            float dFocus = Flat(focus, pos);
            IEnumerator c = null;
            // atFeet counts foes within 9·S and near within 7·S; both are read in the branches
            // below.
            int atFeet = CountIn(pos, 9f * S);
            int near = CountIn(pos, 7f * S);

            // the crown comes first whenever it's the wise call
            if (CrownWise())
            {
                // The crown outranks every other move; Think returns as soon as it starts.
                StartCoroutine(Run(ThunderCrown())); return;
            }
            // a siphon when there is one to take, nearly always when a rival
            // ultimate is about
            UnitRef prey = now - lastSiphon > 25f ? SiphonTarget() : null;
            if (prey != null && (Ultimate.Rival(u, 420f) != null || UnityEngine.Random.value < 0.6f))
            { StartCoroutine(Run(Siphon(prey))); return; }
            // anything fallen: a stoop and a kill
            UnitRef down = !grounded && now - lastPounce > 20f ? FallenAny() : null;
            if (down != null) { StartCoroutine(Run(PounceAny(down))); return; }

            if (stance == Stance.Fly)
            {
                // lights is the count Knot reports around focus within 30·S. A dive needs at least
                // 3, focus within 45·S and 11 s since the last dive.
                int lights; Knot(focus, 30f * S, out lights);
                // While flying, this branch order sets priority: plummet when grounded, land after
                // 16 s aloft, then dive, saw slam and sky drop.
                if (grounded) c = Plummet();
                else if (now - stanceSince > 16f) c = Land();
                else if (now - lastDive > 11f && lights >= 3 && dFocus < 45f * S) c = Dive();
                else if (now - lastSawSlam > 30f && UnityEngine.Random.value < 0.5f && SawAlly() != null)
                    c = SawSlam(SawAlly());
                else if (now - lastDrop > 12f && dFocus < 50f * S) c = SkyDrop();
            }
            else
            {
                // Constrict has first claim on the ground, on a giant within 24·S, at most every
                // 24 s.
                UnitRef big = now - lastCoil > 24f ? Giant(24f * S) : null;
                if (big != null) c = Constrict(big);
                else if (now - lastRoar > 26f && CountIn(pos, 20f * S) >= 4 && UnityEngine.Random.value < 0.6f)
                    c = SkyRoar();
                else if (!grounded && nav.StuckFor > 2.5f && now - lastFly > 6f)
                    c = TakeOff();
                else if (!grounded && now - lastFly > 28f && now - stanceSince > 6f)
                    c = TakeOff();
                else if (stance == Stance.Quad)
                {
                    // Crouching ends after 11 s, or 24 s when three or more foes are within 7·S.
                    if (now - stanceSince > (near >= 3 ? 24f : 11f)) c = Stand();
                    else if (now - lastBite > 5f && dFocus < 10f * S) c = Bite();
                    else if (now - lastCharge > 9f && dFocus > 8f * S && dFocus < 60f * S) c = Charge();
                }
                else
                {
                    // dense counts foes in a 10·S circle centred 9·S in front of the body.
                    int dense = CountIn(pos + fwd * 9f * S, 10f * S);
                    if (near >= 4 && now - stanceSince > 2.5f && UnityEngine.Random.value < 0.75f) c = Crouch();
                    else if (now - stanceSince > 9f && dense >= 3 && UnityEngine.Random.value < 0.5f) c = Crouch();
                    else if (now - lastStomp > 7f && atFeet >= 2) c = Stomp();
                    else if (now - nextWingAt >= 0 && WingMark() != null) { var wm = WingMark(); c = WingStrike(wm, HeadCommit(heads[1], wm)); }
                    else if (now - lastTail > 9f && CountIn(pos, 19f * S) >= 3) c = TailSwing();
                    else if (now - lastGust > 14f && dense >= 3 && dFocus < 26f * S) c = WingGust();
                    else if (now - lastLeap > 16f && dFocus < 30f * S && foes.Count >= 3) c = LeapSmash();
                    else if (now - lastStomp > 7f && atFeet >= 1 && UnityEngine.Random.value < 0.4f) c = Stomp();
                }
            }
            // With nothing chosen, the next try comes sooner, after 0.35 s.
            if (c == null) { nextMoveAt = now + 0.35f; return; }
            StartCoroutine(Run(c));
        }


        private IEnumerator TakeOff()
        {
            lastFly = Time.time;
            stance = Stance.Fly;
            calls.Play(KaijuCue.Takeoff, chest, 1.6f, 0.85f);
            stanceSince = Time.time;
            // The climb aims for 9·S of altitude at rate 1.6 with fast flapping; later branches
            // read the Fly stance and stanceSince.
            altWant = 9f * S; altRate = 1.6f; flapRate = 9f;
            Roar(0.7f);
            Fx3D.DustBlast(OnGround(pos), 3 * S);
            Fx.Debris(OnGround(pos), 10, 8f);
            Fx.Blast(pos, 8f * S, 6f);
            // Wait is stepped by hand, yielding null per step, so its timing runs inside this
            // coroutine.
            IEnumerator w = Wait(1.1f);
            while (w.MoveNext()) yield return null;
        }

        private IEnumerator Land()
        {
            lastFly = Time.time;
            altWant = 0f; altRate = 2.2f;
            float t = 0f;
            // The descent ends when altitude drops under 0.4·S, or after 4 s regardless, so a
            // blocked landing cannot stall the coroutine.
            while (alt > 0.4f * S && t < 4f) { t += Time.deltaTime; yield return null; }
            stance = Stance.Biped; stanceSince = Time.time;
            Fx3D.DustBlast(OnGround(pos), 3 * S);
            Sfx.Play(Sfx.Thump, pos, 1f, 0.45f);
            Sfx.GroundHit(pos, 1f);
            ScreenFx.Shake(0.8f, 0.3f);
            IEnumerator w = Wait(0.5f);
            while (w.MoveNext()) yield return null;
        }

        private IEnumerator Crouch()
        {
            // The stance changes at once; the dust and thump come only after half a second.
            stance = Stance.Quad; stanceSince = Time.time;
            IEnumerator w = Wait(0.5f);
            while (w.MoveNext()) yield return null;
            Fx3D.DustBlast(OnGround(pos + fwd * 3f * S), 2 * S);
            Sfx.Play(Sfx.Thump, pos, 0.9f, 0.5f);
            ScreenFx.Shake(0.5f, 0.2f);
            w = Wait(0.3f);
            while (w.MoveNext()) yield return null;
        }

        private IEnumerator Stand()
        {
            stance = Stance.Biped; stanceSince = Time.time;
            Roar(0.6f);
            IEnumerator w = Wait(0.8f);
            while (w.MoveNext()) yield return null;
        }

        private IEnumerator Stomp()
        {
            lastStomp = Time.time;
            float t = 0f, puff = 0f;
            altRate = 5f;
            // For 0.75 s the body hovers toward 3.2·S. flapBoost ramps in over 0.25 s and talon
            // over 0.6 s, with dust every 0.05 s within 5·S.
            while (t < 0.75f)
            {
                float dt = Time.deltaTime; t += dt;
                flapBoost = Mathf.Min(1f, t / 0.25f);
                flapRate = 10f; altWant = 3.2f * S;
                talon = Mathf.Clamp01(t / 0.6f);
                puff -= dt;
                if (puff <= 0)
                {                                        // the feet, stamping
                    puff = 0.05f;
                    Vector3 f = OnGround(pos + UnityEngine.Random.insideUnitSphere * 5f * S);
                    Fx3D.DustPuff(f + Vector3.up * 0.3f, 1.6f * S);
                    if (UnityEngine.Random.value < 0.5f) Fx3D.Pebbles(f + Vector3.up * 0.1f, Vector3.up, 3, 6f, S);
                }
                yield return null;
            }
            // The drop at rate 16 has no time cap; it waits until altitude is at or below 0.12·S,
            // then pins it to 0.
            altWant = 0f; altRate = 16f; flapBoost = 0f;
            while (alt > 0.12f * S) yield return null;
            alt = 0f; talon = 0f;
            Vector3 n;
            // The impact point is 1.2·S forward and 1.2·S right of the body, projected to the
            // ground.
            Vector3 g = Fx.Ground(OnGround(pos + fwd * 1.2f * S + right * 1.2f * S) + Vector3.up * 2f, 30f, out n);
            Fx3D.DustBlast(g, 2.8f * S);
            Fx.GroundCrack(g, n, 6f * S, false);
            Fx.Debris(g, 18, 12f);
            Fx.Blast(g, 10f * S, 12f);
            Fx.Ring(g + Vector3.up * 0.15f, Fx.Rot(Vector3.up, Vector3.forward), 1f * S, 10f * S,
                0.45f, Pal.A(HyPal.BoltCore, 0.8f), true);
            Sfx.Play(Sfx.Thump, g, 1f, 0.4f);
            Sfx.GroundHit(g, 1f);
            calls.Play(KaijuCue.Stomp, g, 0.55f, 0.85f);
            Sfx.Play(Sfx.FireBurst, g, 0.8f, 0.6f);
            ScreenFx.Impact(g + Vector3.up * S, Element.Steel, 1.3f, true, HyPal.BoltCore);
            ScreenFx.Shake(1.2f, 0.4f);
            List<UnitRef> hit = Gather(g, 9f * S);
            for (int i = 0; i < hit.Count; i++)
            {
                UnitRef x = hit[i];
                Vector3 d = x.Center - g; d.y = 0;
                // Damage falls from 320 at the centre to 160 at 9·S. Example: a foe 4.5·S out
                // takes 240, and its knockback is scaled the same way.
                float f = 1f - 0.5f * Mathf.Clamp01(d.magnitude / (9f * S));
                Vector3 dir = d.sqrMagnitude > 1e-4f ? d.normalized : fwd;
                Hurt(x, 320f * f, (dir * 16f + Vector3.up * 15f) * f);
                Crater.Track(x, SizeOf(x));
            }
            crouch = 0.8f;
            IEnumerator w = Wait(0.5f);
            while (w.MoveNext()) yield return null;
        }

        private IEnumerator TailSwing()
        {
            lastTail = Time.time;
            // A random sign picks the spin direction; the wind-up turns the other way.
            float sign = UnityEngine.Random.value < 0.5f ? 1f : -1f;
            float y0 = yaw, t = 0f, spun = 0f;
            while (t < 0.4f)
            {
                t += Time.deltaTime;
                // The wind-up swings 45° against the spin over 0.4 s on the Fx.Out curve, while
                // the tail stretches to 1.75 times.
                yaw = y0 - sign * 45f * Fx.Out(t / 0.4f);
                pitchAdd = -8f;
                tailStretch = 1f + 0.75f * Fx.Out(t / 0.4f);
                crouch = 0.5f * Fx.Out(t / 0.4f);
                yield return null;
            }
            if (Sfx.HydraTail != null) Sfx.HydraSound(Sfx.HydraTail, pos, root, 1f);
            else Sfx.Play(Sfx.Whoosh, pos, 1f, 0.45f);
            // Foe ids land here on their first hit, so each foe is struck at most once per swing,
            // whichever tail point reaches it.
            var done = new HashSet<int>();
            float y1 = yaw;
            float puff = 0f;
            float lastSound = 0f;
            // Spinning 500°/s to 405° takes about 0.81 s. Net yaw ends at y0 + sign·360, the
            // starting facing, give or take the last frame's overshoot.
            while (spun < 405f)
            {
                float dt = Time.deltaTime;
                spun += 500f * dt;
                yaw = y1 + sign * spun;
                // Tail points from index 2 upward are tested. Reach is the point's radius plus
                // 1.9·S plus 0.4 of the foe's size, within 4·S vertically.
                for (int i = 2; i < TailN; i++)
                {
                    Vector3 p = tailPts[i];
                    float reach = tailRad[i] + 1.9f * S;
                    for (int k = 0; k < foes.Count; k++)
                    {
                        UnitRef x = foes[k];
                        if (x.unit == null || done.Contains(x.id)) continue;
                        Vector3 c = x.Center;
                        if (Flat(c, p) > reach + 0.4f * SizeOf(x) || Mathf.Abs(c.y - p.y) > 4f * S) continue;
                        done.Add(x.id);
                        Vector3 out_ = c - pos; out_.y = 0;
                        out_ = out_.sqrMagnitude > 1e-4f ? out_.normalized : fwd;
                        // The push combines 14 outward, 10 along the spin direction and 11 up.
                        Vector3 tang = Vector3.Cross(Vector3.up, out_) * sign;
                        Hurt(x, 280f, out_ * 14f + tang * 10f + Vector3.up * 11f);
                        Crater.Track(x, SizeOf(x));
                        Fx.Star(c, 1.6f * S, HyPal.BoltCore, 0.1f);
                        Fx3D.DustPuff(OnGround(c) + Vector3.up * 0.3f, 1.4f * S);
                        // Thump and shake are throttled to one per 0.06 s when several foes are
                        // struck together.
                        if (Time.time - lastSound > 0.06f)
                        {
                            lastSound = Time.time;
                            Sfx.Play(Sfx.Thump, c, 0.9f, 0.7f);
                            ScreenFx.Shake(0.5f, 0.12f);
                        }
                    }
                }
                puff -= dt;
                if (puff <= 0)
                {
                    puff = 0.04f;
                    // Fixed indices 8, 12, 13 and 15 need TailN above 15.
                    Fx3D.DustPuff(OnGround(tailPts[15]) + Vector3.up * 0.3f, 1.5f * S);
                    Fx3D.DustPuff(OnGround(tailPts[8]) + Vector3.up * 0.3f, 1.2f * S);
                    Fx3D.Pebbles(OnGround(tailPts[13]) + Vector3.up * 0.1f, Vector3.up, 2, 7f, S);
                    Fx.Blast(tailPts[12], 3.5f * S, 10f);
                }
                yield return null;
            }
            // The wrap brings yaw back into −180 to 180 after the spin.
            yaw = Mathf.Repeat(yaw + 180f, 360f) - 180f;
            pitchAdd = 0f;
            t = 0f;
            while (t < 0.45f)
            {
                t += Time.deltaTime;
                float f = Mathf.Clamp01(t / 0.45f);
                tailStretch = Mathf.Lerp(1.75f, 1f, f);
                crouch = 0.5f * (1f - f);
                // Roll swings up to 9° against the spin on a half-sine and returns to 0 as the
                // tail eases from 1.75 back to 1 over 0.45 s.
                roll = -sign * 9f * Mathf.Sin(f * Mathf.PI);
                yield return null;
            }
            tailStretch = 1f; roll = 0f;
        }
    }
}
