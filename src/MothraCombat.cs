/*
 * Runs Mothra's cinematic holds, her death and intercession, her per-frame effects and her
 * claw-strike effects. CinemaHeld keeps her hovering in a pose for as long as CinemaPose or
 * CinemaRoar keep restamping cineAt, and it lets go 1.5 unscaled seconds after the last stamp,
 * when CinemaRelease is called or when she stops fighting. BeginDeath stops her coroutines, lets
 * go of everything she holds and hands one of three death sequences to DeathRun, which steps it
 * once per frame and then kills the host unit. Intercede puts her between a partner and an
 * attacker, takes the beam, vanishes and sets interceded, so BeginDeath picks Dispersed. Dispersed
 * runs the static Legacy on Silk.Host to bless heirs after she is gone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Mothra
    {
        /// <summary>
        /// cineAt is not set here, so the caller must stamp it before starting this coroutine, or
        /// the loop can end on its first check.
        /// </summary>
        private IEnumerator CinemaHeld()
        {
            cineHeld = true;
            staying = true;
            // The station is copied from T3 once, so the hover point does not follow later changes
            // to T3.
            Vector3 station = T3;
            if (grounded)
            {
                grounded = false;
                ResetFeet();
            }
            // Keeps the station at least HoverH above the ground: with groundY 0, HoverH 8 and
            // T3.y 3, she hovers at 8.
            station.y = Mathf.Max(station.y, groundY + HoverH);
            // Unscaled time keeps hitstop or slow motion from stretching or shrinking the 1.5 s
            // grace window.
            while (cineHeld && Fighting && Time.unscaledTime - cineAt < 1.5f)
            {
                float dt = Time.deltaTime;
                headBusy = true;
                // The station bobs by 0.6*S with a period of about 5.2 s (2π/1.2), flown toward at
                // 10*S.
                this.FlyTo(station + Vector3.up * (Mathf.Sin(Time.time * 1.2f) * 0.6f * S), 10f * S, dt, false);
                this.TurnTo(cineLook, 60f, dt);
                headLook = cineLook;
                // A negative cineRoar means no roar yet. CinemaRoar sets it to 0, and the exit
                // below sets it back to -1.
                if (cineRoar < 0f)
                {
                    // Seen head-on: a tense jut, slow shallow beats,
                    // throat dim.
                    poseOwn = true;
                    // Snarl scales the jut: snarl 0 gives 16°, snarl 1 gives 22°.
                    pitchAdd = 16f + 6f * cineSnarl;
                    bankAdd = 0f;
                    flapRate = 1.25f;
                    flapAmp = 50f;
                    flapMid = -6f;
                    eyeK = 0.3f + 0.5f * cineSnarl;
                    bodyGlow = 0.15f * cineSnarl;
                    for (int w = 0; w < 4; w++)
                        wingGlow[w] = 0.25f * cineSnarl * (0.6f + 0.4f * Mathf.Sin(Time.time * 2.5f - w));
                    wingHold = 0f;
                }
                else
                {
                    // The roar: the head rises, the wings are held up,
                    // the body and wings light, and glitter blooms around her.
                    cineRoar += dt;
                    // g is Fx.SS of the roar's age between 0 and 0.3 s. It blends pitch from 20°
                    // to 58° and drives the wing hold and the body glow.
                    float g = Fx.SS(0f, 0.3f, cineRoar);
                    poseOwn = true;
                    pitchAdd = Mathf.Lerp(20f, 58f, g);
                    bankAdd = 0f;
                    wingHold = g;
                    // The held wings tremble ±2.5° at 40 rad/s. The factor Clamp01(1.4 - cineRoar)
                    // dies out the tremble: half strength at 0.9 s, none from 1.4 s.
                    wingHoldAng = -15f + 2.5f * Mathf.Sin(cineRoar * 40f) * Mathf.Clamp01(1.4f - cineRoar);
                    eyeK = 1f;
                    bodyGlow = g;
                    for (int w = 0; w < 4; w++)
                        wingGlow[w] = Fx.SS(0.08f * w, 0.2f + 0.12f * w, cineRoar);
                    abdCurl = 8f * g;
                    // A chance of dt*30 per frame gives about thirty rays a second; at 60 fps that
                    // is a 0.5 chance per frame.
                    if (UnityEngine.Random.value < dt * 30f)
                    {
                        Vector3 wp = WingPoint(UnityEngine.Random.Range(0, 4), UnityEngine.Random.Range(0.2f, 1f));
                        // Each ray points from a spot 3*S behind C out through the wing point, so
                        // the glitter fans outward from her body.
                        Vector3 kn = (wp - (C - fwd * (3f * S))).normalized;
                        Fx.Line(wp, wp + kn * (UnityEngine.Random.Range(12f, 30f) * S), UnityEngine.Random.Range(0.3f, 0.9f) * S,
                            Pal.A(UnityEngine.Random.value < 0.5f ? Color.white : MoPal.GoldHot, 0.25f), 0.4f, true);
                    }
                    if (UnityEngine.Random.value < dt * 20f)
                        Chunks.Emit(ChunkKind.Spark, WingPoint(UnityEngine.Random.Range(0, 4), UnityEngine.Random.Range(0.2f, 1f)),
                            UnityEngine.Random.insideUnitSphere * 2f + fwd * 3f, MoPal.Any(), MoPal.Gold, 0.15f * S, 0.03f, 1.4f, 0.3f, 0.3f, groundY);
                }
                yield return null;
            }
            // Cleanup runs only when the loop ends by itself. A coroutine stopped from outside
            // skips these lines.
            cineHeld = false;
            cineRoar = -1f;
            poseOwn = false;
            staying = false;
        }
        /// <summary>
        /// Acts only during a hold. It restamps cineAt, which extends the 1.5 s window, and sets
        /// the look and the snarl. The roaring argument is not read.
        /// </summary>
        internal void CinemaPose(Vector3 look, float snarl, bool roaring)
        {
            if (!cineHeld) return;
            cineAt = Time.unscaledTime;
            cineLook = look;
            cineSnarl = snarl;
        }
        /// <summary>
        /// The roar cue plays even without a hold. The jolt, the bursts and cineRoar = 0 happen
        /// only during one, and cineRoar = 0 switches CinemaHeld to its roar branch on its next
        /// frame.
        /// </summary>
        internal void CinemaRoar()
        {
            calls.Play(KaijuCue.MothraRoar, C, 2f);
            if (!cineHeld) return;
            cineAt = Time.unscaledTime;
            cineRoar = 0f;
            Jolt(-fwd + Vector3.up * 0.3f, 0.6f);
            Fx.Star(C, 8f * S, MoPal.GoldHot, 0.3f);
            Fx3D.Flash(C, MoPal.Gold, 40f * S, 5f, 0.4f);
            Fx.Ring(C, Fx.Rot(fwd, Vector3.up), 1f * S, 20f * S, 0.6f, Pal.A(MoPal.Gold, 0.5f), true, true);
        }
        /// <summary>
        /// The hold ends at CinemaHeld's next loop check, and CinemaHeld does the cleanup.
        /// </summary>
        internal void CinemaRelease() { cineHeld = false; }

        /// <summary>
        /// One-shot bloom: a ring, a star at one random point on each of the four wings, and dust
        /// below her scaled by Titans.Smoke.
        /// </summary>
        internal void CinemaBurst()
        {
            // The gold column (world space, so it blooms with her size).
            Fx.Ring(C, Fx.Rot(fwd, Vector3.up), 1f * S, 16f * S, 0.4f, Pal.A(UnityEngine.Random.value < 0.5f ? MoPal.Gold : CinemaColor, 0.5f), true, true);
            for (int b = 0; b < 4; b++)
                Fx.Star(WingPoint(b, UnityEngine.Random.Range(0.3f, 1f)), 1.6f * S, MoPal.GoldHot, 0.12f);
            Fx3D.DustPuff(OnGround(pos) + UnityEngine.Random.insideUnitSphere * (6f * S) + Vector3.up * 0.3f, 2.4f * S * Titans.Smoke);
        }
        /// <summary>
        /// The eye direction falls back to the body's fwd while poseSet is false.
        /// </summary>
        internal void EyeView(out Vector3 eye, out Vector3 outward)
        {
            eye = HeadPos;
            outward = poseSet ? headDir : fwd;
        }

        #region Death and intercession

        /// <summary>
        /// The death cue plays before the guard, so repeated calls still sound. All other work
        /// happens once.
        /// </summary>
        private void BeginDeath()
        {
            calls.Play(KaijuCue.MothraDeath, C, 0.1f);
            if (dying || dead) return;
            // This stops every coroutine on her, including a running hold or intercession.
            // DeathRun is started after it, so it survives.
            StopAllCoroutines();
            ScreenFx.EndHitstopNow();
            ReleaseAll();
            StopTrails();
            ThreadsOff();
            Combat.EndActor(u);
            dying = true; deathT = 0f;
            busy = true; evading = false; staying = false; inSky = false;
            downT = 0f; spin = 0f; headBusy = false; deathHold = true;
            hp = 0f;
            // The UI shows what the code counts: a live Unit may never read
            // as dead mid-sequence.
            try { if (u?.unit != null && !u.Dead) u.Health = Mathf.Max(1f, u.Health); } catch (Exception) { }
            // ultDust picks Dusted. Otherwise interceded, which Intercede sets just before
            // calling, picks Dispersed. Anything else runs Dying.
            StartCoroutine(DeathRun(ultDust ? Dusted() : interceded ? Dispersed() : Dying()));
        }
        /// <summary>
        /// Steps the sequence through a stack of nested enumerators via Combat.Step, once per
        /// frame, until Step returns false or throws.
        /// </summary>
        private IEnumerator DeathRun(IEnumerator seq)
        {
            var nest = new Stack<IEnumerator>();
            nest.Push(seq);
            while (true)
            {
                bool go;
                try { go = Combat.Step(nest); }
                catch (Exception e) { Plugin.WarnOnce("modeath", "Mothra error (death): " + e); go = false; }   // the true death must always be claimed
                if (!go) break;
                yield return null;
            }
            // With the sequence done, she is marked dead and takeRaw is set. The host is then
            // brought to 1 health and given 1e6 damage from itself, so it dies through Damage.
            dying = false; dead = true; deathHold = false; takeRaw = true;
            try { if (u?.unit != null && !u.Dead) { u.Health = 1f; u.Damage(1e6f, Vector3.down, u); } }
            catch (Exception e) { Plugin.WarnOnce("modeath2", "Could not finish Mothra's host: " + e.Message); }
        }
        // The first friendly fighting beast beside her, if any.
        private UnitRef GodzillaBeside()
        {
            // When several units qualify, the order of Game.Units decides which one is returned.
            var all = Game.Units;
            for (int i = 0; i < all.Count; i++)
            {
                var o = all[i];
                if (o == null || o == u || o.unit == null || o.Dead || o.beast == null || !o.beast.Fighting || u.IsEnemyOf(o)) continue;
                return o;
            }
            return null;
        }
        private void Vanish()
        {
            // gone makes MovesTick skip all effects after its thread update.
            gone = true;
            if (skin != null) skin.SetShown(id => true, false);
        }
        /// <summary>
        /// body is the chance, from 0 to 1, that a spark starts in the body sphere rather than on a
        /// wing. Intercede passes 0, so all of its sparks come from the wings.
        /// </summary>
        private void Shed(int n, float body, Vector3 drift)
        {
            for (int i = 0; i < n; i++)
            {
                Vector3 at = UnityEngine.Random.value < body
                    ? C + UnityEngine.Random.insideUnitSphere * (2.2f * S)
                    : WingPoint(UnityEngine.Random.Range(0, 4), UnityEngine.Random.Range(0.1f, 1f));
                Chunks.Emit(ChunkKind.Spark, at,
                    drift + UnityEngine.Random.insideUnitSphere * (1.2f * S) + Vector3.up * (1.5f * S),
                    UnityEngine.Random.value < 0.75f ? MoPal.Gold : MoPal.GoldHot, MoPal.GoldDeep,
                    0.17f * S, 0.05f * S,
                    UnityEngine.Random.Range(1.4f, 2.6f), -0.6f, 0.5f, groundY - 50);
            }
        }
        /// <summary>
        /// Legacy runs on Silk.Host instead of on her, so it keeps going after DeathRun ends. This
        /// sequence waits 0.3 s and then ends, which lets DeathRun finish the host.
        /// </summary>
        private IEnumerator Dispersed()
        {
            var motes = new List<Vector3>(48);
            for (int i = 0; i < 48; i++) motes.Add(C + UnityEngine.Random.insideUnitSphere * (7f * S));
            Silk.Host.StartCoroutine(Legacy(u, motes, C, S, GodzillaBeside()));
            var wait = Wait(0.3f);
            while (wait.MoveNext()) yield return null;
        }
        // Blessing lands on an heir: a mend, Resist and Empower, bleeding
        // stopped, and a flash.
        private static void Bless(UnitRef from, UnitRef o, float share, float S, bool godzilla)
        {
            // Every amount scales with share. With two heirs, each gets Mend 0.1, Resist 0.125 and
            // Empower 0.15.
            if (o == null || o.unit == null || o.Dead) return;
            KaijuAid.Mend(o, 0.2f * share);
            KaijuStatus.Resist(o, 15f, 0.25f * share);
            KaijuStatus.Empower(o, 15f, 0.3f * share);
            Bleeding.Stop(o);
            Vector3 at = Behemoth.Aim(o);
            float s = KaijuOps.ScaleOf(o);
            Fx.Star(at + Vector3.up * (2f * s), 7f * s, MoPal.GoldHot, 0.35f);
            Fx3D.Flash(at, MoPal.Gold, 40f * s, 4f, 0.5f);
            Fx.Ring(Behemoth.Foot(o) + Vector3.up * 0.5f, Fx.Rot(Vector3.up, Vector3.forward), 1f * s, 12f * s, 0.8f, Pal.A(MoPal.Gold, 0.55f), true, true);
            Fx.Ring(at, Fx.Rot(Vector3.up, Vector3.forward), 1f * s, 8f * s, 0.6f, Pal.A(new Color(1f, 0.6f, 0.25f), 0.4f), true, true);
            // Only a heir with a beast gets beast.Bless, and Legacy passes true exactly when beast
            // is set.
            if (godzilla && o.beast != null)
                o.beast.Bless();
        }
        /// <summary>
        /// Static, so it uses only its arguments and does not depend on her surviving. Motes hang
        /// for 2.8 s. If there are heirs, they fly to them over 1.5 s and bless them. If not, they
        /// rise and fade over 2 s.
        /// </summary>
        private static IEnumerator Legacy(UnitRef self, List<Vector3> motes, Vector3 mid, float S, UnitRef only)
        {
            // An empty list gets 32 fallback motes within 6*S of mid.
            if (motes.Count == 0)
                for (int i = 0; i < 32; i++) motes.Add(mid + UnityEngine.Random.insideUnitSphere * (6f * S));
            float t = 0, hang = 2.8f;
            var vel = new Vector3[motes.Count];
            for (int i = 0; i < vel.Length; i++)
                vel[i] = UnityEngine.Random.insideUnitSphere * (0.8f * S) + Vector3.up * (0.6f * S);
            // Hanging motes show as embers, with the odd star among them.
            Action<float> show = k =>
            {
                // k scales the size of the sparks and stars. Each mote has a 50% chance of a spark
                // and a 2% chance of a star per call.
                for (int i = 0; i < motes.Count; i++)
                {
                    if (UnityEngine.Random.value < 0.5f)
                    {
                        Chunks.Emit(ChunkKind.Spark, motes[i] + UnityEngine.Random.insideUnitSphere * (0.4f * S),
                            UnityEngine.Random.insideUnitSphere * (0.5f * S),
                            UnityEngine.Random.value < 0.7f ? MoPal.Gold : MoPal.GoldHot, MoPal.GoldDeep,
                            0.2f * S * k, 0.05f * S, 0.5f, 0, 0.2f, mid.y - 200);
                    }
                    if (UnityEngine.Random.value < 0.02f)
                        Fx.Star(motes[i], 1.1f * S * k, MoPal.GoldHot, 0.2f);
                }
            };
            while (t < hang)
            {
                float dt = Time.deltaTime; t += dt;
                for (int i = 0; i < motes.Count; i++) motes[i] += vel[i] * dt;
                show(1f);
                yield return null;
            }
            // The heirs: one named, or every friendly Giant still with a host.
            // Without any, the motes rise away and fade.
            var heirs = new List<UnitRef>();
            // A living named heir wins. Otherwise the heirs are every non-enemy Giant with a host,
            // excluding self. If self has no host, the list stays empty.
            if (only != null && only.unit != null && !only.Dead) heirs.Add(only);
            else if (self?.unit != null)
            {
                var all = Game.Units;
                for (int i = 0; i < all.Count; i++)
                {
                    var o = all[i];
                    if (o == null || o == self || o.unit == null || o.Dead || !o.Giant || self.IsEnemyOf(o)) continue;
                    heirs.Add(o);
                }
            }
            if (heirs.Count == 0)
            {
                t = 0;
                while (t < 2f)
                {
                    float dt = Time.deltaTime; t += dt;
                    // The rise speeds up: the extra upward speed is 3*S*t, so 3*S at t = 1. show
                    // shrinks the motes to half size at t = 1.
                    for (int i = 0; i < motes.Count; i++) motes[i] += (vel[i] + Vector3.up * 3f * S * t) * dt;
                    show(1f - t / 2f);
                    yield return null;
                }
                yield break;
            }
            // The starting positions are snapshotted so every frame blends from them rather than
            // from the moved motes.
            var from = new List<Vector3>(motes);
            float fly = 1.5f;
            t = 0;
            while (t < fly)
            {
                float dt = Time.deltaTime; t += dt;
                // e eases k: k = 0.5 gives 0.5, k = 0.25 gives 0.15625.
                float k = Mathf.Clamp01(t / fly), e = k * k * (3f - 2f * k);
                for (int i = 0; i < motes.Count; i++)
                {
                    // Motes are dealt round-robin: with three heirs, mote 4 goes to heirs[1]. The
                    // motes of a heir that lost its host stay where they are.
                    var v = heirs[i % heirs.Count];
                    if (v.unit == null) continue;
                    Vector3 to = Behemoth.Aim(v) + Vector3.up * (1.5f * KaijuOps.ScaleOf(v));
                    // The arc peaks mid-flight at (4 + i%5)*S, between 4*S and 8*S, so motes take
                    // different heights. It is back to 0 on arrival.
                    Vector3 np = Vector3.Lerp(from[i], to, e) + Vector3.up * (Mathf.Sin(k * Mathf.PI) * (4f + (i % 5)) * S);
                    if ((np - motes[i]).sqrMagnitude > 0.01f && UnityEngine.Random.value < 0.6f)
                        Fx.Line(motes[i], np, 0.1f * S, Pal.A(MoPal.Gold, 0.5f), 0.25f, true);
                    motes[i] = np;
                }
                show(1f);
                yield return null;
            }
            // The blessing is split evenly, so more heirs each get less.
            float share = 1f / heirs.Count;
            for (int i = 0; i < heirs.Count; i++)
                Bless(self, heirs[i], share, S, heirs[i].beast != null);
        }

        // Mothra flies between the partner and the attacker, takes the
        // attacker's beam herself until it has struck long enough, then
        // bursts and is gone.
        private IEnumerator Intercede(UnitRef mark, UnitRef attacker)
        {
            headBusy = true; staying = true;
            // She is invulnerable for six seconds, and the end of the sequence clears this again
            // before BeginDeath.
            invulnUntil = Time.time + 6f;
            KaijuStatus.Resist(mark, 4.5f, 1f);   // the shield lasts through the death beat
            // The post is beyond the mark toward the attacker, at Girth + 7*S from its aim point
            // and 1.5*S up. If the attacker has no host, the post is on her own side.
            Func<Vector3> post = () => {
                Vector3 away = attacker != null && attacker.unit != null ? Flat(Foot(attacker) - Foot(mark)) : Flat(pos - Foot(mark));
                return Aim(mark) + away * (KaijuOps.Girth(mark) + 7f * S) + Vector3.up * 1.5f * S; };
            float tt = 0f;
            while (tt < 1.4f && mark.unit != null) { tt += Time.deltaTime; if (FlyTo(post(), 90f * S, Time.deltaTime, true) < 3f * S) break;
                if (UnityEngine.Random.value < 0.5f) Ghost(0.25f, Pal.A(MoPal.Gold, 0.35f)); yield return null; }
            float stood = 0f, hitAt = -1f;
            // Without an attacker host, the beam source is placed 30*S ahead of her.
            Vector3 src = attacker != null && attacker.unit != null ? Aim(attacker) : C + fwd * (30f * S);
            while (stood < 3.2f)
            {
                float dt = Time.deltaTime; stood += dt;
                if (mark.unit != null) FlyTo(post(), 20f * S, dt, false);
                if (attacker != null && attacker.unit != null) { src = Aim(attacker); TurnTo(Foot(attacker), 500f, dt); headLook = src; }
                // The draw: head up, wings drawn close as if swallowing the
                // blast, light gathering down the line from dark to beam.
                float k = Mathf.Clamp01(stood / 0.2f);
                poseOwn = true; pitchAdd = 52f * k; bankAdd = 0f; flapRate = 0f;
                wingHold = k; wingHoldAng = -12f;
                bodyGlow = 1f; eyeK = 1f;
                for (int w = 0; w < 4; w++) wingGlow[w] = 1f;
                if (UnityEngine.Random.value < dt * 40f) Shed(1, 0, Vector3.zero);
                if (UnityEngine.Random.value < dt * 6f)
                    Fx.Ring(C, Fx.Rot((src - C).normalized, Vector3.up), 2f * S, 13f * S, 0.4f, Pal.A(MoPal.Gold, 0.4f), true, true);
                // The hit starts once a beam was seen in the last 0.2 s, or after 1.6 s in any
                // case, and hitAt is set only once. Because the loop breaks 0.7 s after the hit,
                // standing ends by about 2.3 s, before the 3.2 s bound.
                if ((Time.time - lastBeamOn < 0.2f || stood > 1.6f) && hitAt < 0f) hitAt = stood;
                if (hitAt >= 0f)
                {
                    Vector3 dir = (C - src).normalized;
                    Fx.Line(src, C, 1.2f * S, Pal.A(Color.white, 0.35f), 0.06f, true);
                    Fx3D.Sparks(C, -dir + UnityEngine.Random.onUnitSphere * 0.7f, 5, 14f, Color.white, MoPal.GoldHot);
                    if (UnityEngine.Random.value < dt * 12f) Fx.Star(C + UnityEngine.Random.insideUnitSphere * (3f * S), 4f * S, Color.white, 0.1f);
                    ScreenFx.Shake(0.8f, 0.1f);
                    if (stood - hitAt > 0.7f) break;
                }
                yield return null;
            }
            // The death of it, then her removal.
            Vector3 mixC = C;
            Fx.Star(mixC, 18f * S, Color.white, 0.3f);
            Fx3D.Flash(mixC, MoPal.GoldHot, 100f * S, 9f, 0.6f);
            Vfx.Light(mixC, MoPal.Gold, 70f * S, 6f, 1.5f, 0);
            Fx.Ring(mixC, Fx.Rot(Vector3.up, Vector3.forward), 2f * S, 40f * S, 1f, Pal.A(MoPal.GoldHot, 0.6f), true, true);
            Fx.Ring(mixC, Fx.Rot((src - mixC).normalized, Vector3.up), 2f * S, 30f * S, 0.8f, Pal.A(Color.white, 0.6f), true, true);
            for (int i = 0; i < 90; i++)
                Chunks.Emit(ChunkKind.Spark, mixC + UnityEngine.Random.insideUnitSphere * (5f * S), UnityEngine.Random.insideUnitSphere * (9f * S) + Vector3.up * (2f * S),
                    UnityEngine.Random.value < 0.7f ? MoPal.Gold : MoPal.Any(), MoPal.GoldDeep, 0.22f * S, 0.05f * S, UnityEngine.Random.Range(1.2f, 2.4f), -0.4f, 1.2f, groundY - 50);
            ScreenFx.Shake(2f, 0.6f);
            ScreenFx.Impact(mixC, Element.Still, 1.4f, true, MoPal.GoldHot);
            // A brief Resist is given again to cover the mark through the burst.
            if (mark.unit != null) KaijuStatus.Resist(mark, 1.2f, 1f);
            Vanish();
            // interceded must be set before BeginDeath so that Dispersed is chosen.
            interceded = true;
            invulnUntil = 0f;
            hp = 0f;
            BeginDeath();
        }

        #endregion

        #region Visible magic

        // Per-frame effects: claw trails, carried prey, the stinger's light,
        // the downwash, wingbeat sparks and speed streaks.
        private void MovesTick(float dt)
        {
            for (int i = 0; i < 2; i++)
            {
                if (trail[i] == null) continue;
                Vector3 tip = ClawTip(i);
                // With joints four per claw from index 9, claw 0's wrist is 12 and claw 1's is 16.
                Vector3 root = joint[9 + i * 4 + 3];   // the wrist: smoke that leaves the hand
                // The ribbon ends 20% past the claw tip, along the wrist-to-tip line.
                trail[i].Push(root, tip + (tip - root) * 0.2f);
            }
            // carried prey hangs below the claws
            for (int i = 0; i < carried.Count; i++)
                carryAt[i] = ClawTip(i % 4) + Vector3.down * 0.4f * S;
            // Threads update before the dead or gone check, so they keep running after death.
            ThreadsTick(dt);
            // Dead or gone: no further effects.
            if (dead || gone) return;
            // The stinger's light while it is drawn out.
            if (poseSet && stingS.x > 0.2f)
            {
                // fe is 0 at stingS.x 0.2 and 1 at 0.8: 0.5 gives 0.5.
                float fe = Mathf.Clamp01((stingS.x - 0.2f) / 0.6f);
                Vector3 tip = StingTip, bse = StingBase;
                Fx.Line(bse, tip, 0.55f * S * fe, Pal.A(MoPal.Gold, 0.3f * fe), 0.05f, true);
                Fx.Line(bse, tip, 0.14f * S * fe, Pal.A(MoPal.GoldHot, 0.8f * fe), 0.05f, true);
                if (UnityEngine.Random.value < dt * 20f) Fx.Star(tip, 1.1f * S * fe, Color.white, 0.07f);
                if (UnityEngine.Random.value < dt * 10f)
                    Chunks.Emit(ChunkKind.Spark, tip, UnityEngine.Random.insideUnitSphere * 2f, MoPal.GoldHot, MoPal.Gold, 0.1f * S, 0.02f, 0.4f, -0.3f, 1f, groundY);
            }
            // The strongest downstroke meeting ground: a dust tide that dies
            // with her altitude (the wash)
            if (downBeat && !grounded && alt < 11f * S && wingLife > 0.5f)
            {
                Vector3 g = OnGround(pos);
                // k is 1 at the ground and 0 at 11*S altitude, so the ring's outer radius shrinks
                // from 18*S to 9*S.
                float k = 1f - alt / (11f * S);
                Fx.Ring(g + Vector3.up * 0.3f, Fx.Rot(Vector3.up, Vector3.forward), 2f * S, (9f + 9f * k) * S, 0.5f, Pal.A(BePal.Dust, 0.35f * k * Titans.Smoke), false, true);
                for (int i = 0; i < 4; i++)
                    Fx3D.DustPuff(g + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * (UnityEngine.Random.Range(3f, 8f) * S) + Vector3.up * 0.3f, (1.2f + 1.6f * k) * S * Titans.Smoke);
            }
            // Sparks shed from the wings through each downstroke.
            if (!grounded && wingLife > 0.4f && holdS.x < 0.5f && rateEff > 0.4f && StrokeVel(0f) < -0.55f)
            {
                // The countdown spaces the sparks to one per 0.045 s, about 22 a second, while the
                // downstroke lasts.
                beatFxT -= dt;
                if (beatFxT <= 0f)
                {
                    beatFxT = 0.045f;
                    int w = UnityEngine.Random.Range(0, 4);
                    Vector3 p = WingPoint(w, UnityEngine.Random.Range(0.55f, 1f));
                    Chunks.Emit(ChunkKind.Spark, p, Vector3.down * (1.2f * S) + UnityEngine.Random.insideUnitSphere * 0.6f,
                        UnityEngine.Random.value < 0.6f ? MoPal.Gold : MoPal.Sky, MoPal.GoldHot, 0.11f * S, 0.02f, UnityEngine.Random.Range(0.9f, 1.5f), -0.25f, 1.6f, groundY);
                }
            }
            // Under way, light streams back from the wing tips
            if (bodySpeed > 26f * S)
            {
                speedFxT -= dt;
                if (speedFxT <= 0f)
                {
                    // A streak is drawn every 0.03 s. aft opposes vel3, and only wings 0 and 1 are
                    // streaked.
                    speedFxT = 0.03f;
                    Vector3 aft = -vel3.normalized;
                    for (int w = 0; w < 2; w++)
                    {
                        Vector3 tip = WingPoint(w, 1f);
                        Fx.Line(tip, tip + aft * (UnityEngine.Random.Range(4f, 9f) * S), 0.1f * S, Pal.A(UnityEngine.Random.value < 0.5f ? MoPal.Sky : Color.white, 0.5f), 0.18f, true);
                    }
                    if (UnityEngine.Random.value < 0.5f) Fx.Star(WingPoint(UnityEngine.Random.Range(0, 4), UnityEngine.Random.Range(0.3f, 1f)), 0.7f * S, MoPal.Any(), 0.2f);
                }
            }
        }
        private void TrailOn(int i)
        {
            // The trail is spawned lazily, and StopTrails releases and nulls it.
            if (trail[i] == null) trail[i] = Ribbon.Spawn(Element.Divine, 0.2f);
        }
        private void StopTrails()
        {
            for (int i = 0; i < 2; i++)
                if (trail[i] != null) { trail[i].Release(); trail[i] = null; }
        }
        /// <summary>
        /// Lets go of everything she holds. carried and carryAt are cleared together so their
        /// indices stay aligned, and carried units are flung downward.
        /// </summary>
        private void ReleaseAll()
        {
            if (rays != null) { rays.Fizzle(); rays = null; }
            if (gripped != null) { if (gripped.unit != null) KaijuOps.Let(gripped, Vector3.zero); gripped = null; }
            for (int i = 0; i < carried.Count; i++)
                if (carried[i] != null && carried[i].unit != null) Hydra.Fling(carried[i], Vector3.down * 2f);
            carried.Clear();
            carryAt.Clear();
            if (bidden != null) { KaijuOps.Unbid(bidden); bidden = null; }
            frontFree = false;
        }
        private void Ghost(float life, Color tint)
        {
            if (skin != null) skin.Ghost(tint, life);
        }

        #endregion

        #region Combat

        private void Slice(UnitRef t, Vector3 at, Vector3 along, float k)
        {
            // A near-zero direction falls back to right, so the slash always has an axis.
            along = along.sqrMagnitude > 1e-4f ? along.normalized : right;
            // The outer sky-coloured line is 25% longer than the white core.
            float len = 3.6f * k * S;
            Fx.Line(at - along * len, at + along * len, 0.16f * k * S, Pal.A(Color.white, 0.95f), 0.14f, true);
            Fx.Line(at - along * len * 1.25f, at + along * len * 1.25f, 0.55f * k * S, Pal.A(MoPal.Sky, 0.55f), 0.24f, true);
            Fx.Star(at, 1.8f * k * S, Color.white, 0.1f);
            for (int i = 0; i < 4; i++)
                Chunks.Emit(ChunkKind.Spark, at, along * UnityEngine.Random.Range(-6f, 6f) + UnityEngine.Random.insideUnitSphere * 3f,
                    MoPal.Any(), MoPal.Gold, 0.1f * S, 0.02f, 0.5f, 4f, 0.2f, groundY);
            if (t != null && KaijuOps.Bleeds(t) && UnityEngine.Random.value < 0.5f)
                Chunks.Emit(ChunkKind.Blood, at, along * 5f + Vector3.up * 2f, Bleeding.Hue(Bleeding.BloodOf(t), GiPal.Blood), Bleeding.Hue(Bleeding.BloodOf(t), GiPal.BloodDark), 0.12f * k * S, 0.04f, 0.8f, 18f, 0.5f, groundY);
            ScreenFx.Shake(0.25f * k, 0.1f);
            // Hitstop grows with k: 0.05 s at k = 1.
            ScreenFx.Hitstop(0.03f + 0.02f * k, 0.06f);
        }
        private void LightBurst(Vector3 at, float k)
        {
            var q = Fx.Rot(Vector3.up, Vector3.forward);
            // Five rings are stacked upward, each wider than the last: radius 5*k*S for the first,
            // 13.8*k*S for the fifth.
            Color[] cs = { MoPal.Gold, MoPal.Sky, MoPal.Rose, MoPal.Mint, Color.white };
            for (int i = 0; i < cs.Length; i++)
                Fx.Ring(at + Vector3.up * (0.3f + 0.2f * i) * S, q, 0.5f * S, (5f + 2.2f * i) * k * S, 0.3f + 0.06f * i, Pal.A(cs[i], 0.75f), true, true);
            for (int i = 0; i < 16; i++)
            {
                // Folding y keeps the rays and sparks in the upper hemisphere.
                Vector3 d = UnityEngine.Random.onUnitSphere; d.y = Mathf.Abs(d.y);
                Fx.Line(at + d * (1f * S), at + d * UnityEngine.Random.Range(4f, 9f) * k * S, 0.14f * S, Pal.A(MoPal.Any(), 0.8f), 0.3f, true);
                Chunks.Emit(ChunkKind.Spark, at, d * UnityEngine.Random.Range(6f, 14f) * k, MoPal.Any(), MoPal.Gold, 0.16f * S, 0.03f, 0.9f, 6f, 0.3f, groundY);
            }
            Fx.Star(at, 7f * k * S, Color.white, 0.14f);
            Fx3D.Flash(at, MoPal.Gold, 30f * k * S, 5f, 0.25f);
            ScreenFx.Shake(0.9f * k, 0.25f);
        }
        private void ClawHit(UnitRef t, Vector3 at, Vector3 along, float dmg, float k)
        {
            if (t == null || t.unit == null || t.Dead) return;
            // A titan takes one hit. Otherwise up to 12 small units within 3.4*S each take 1.6×
            // damage with knockback.
            if (IsTitan(t))
            {
                Hurt(t, Dmg(dmg), Vector3.zero);
                Slice(t, at, along, k);
            }
            else
            {
                SmallIn(at, 3.4f * S, scratch, 12);
                for (int i = 0; i < scratch.Count; i++)
                {
                    UnitRef o = scratch[i];
                    Hurt(o, Dmg(dmg * 1.6f), along * 14f + Flat(o.Center - pos) * 10f + Vector3.up * 8f);
                    Slice(o, o.Center, along, 0.5f);
                }
            }
        }
        /// <summary>
        /// Returns one of four points on her side of the target: high, level, across, or low. A
        /// negative which leaves a negative remainder and falls to the low case.
        /// </summary>
        private Vector3 Section(UnitRef t, int which)
        {
            Vector3 c = Aim(t);
            float g = KaijuOps.Girth(t), big = KaijuOps.ScaleOf(t);
            Vector3 side = Flat(pos - Foot(t));
            switch (which % 4)
            {
                case 0: return c + Vector3.up * (3.2f * big) + side * (g * 0.6f);
                case 1: return c + side * g;
                case 2: return c + Vector3.Cross(Vector3.up, side) * (g * 0.9f) + side * (g * 0.4f);
                default: return c - Vector3.up * (3.5f * big) + side * (g * 0.8f);
            }
        }

        #endregion

    }
}
