/*
 * Runs Mothra's combat decisions, her reactions to damage and outside effects, and the bone,
 * body-point and health-bar helpers the rest of the class relies on. Think picks at most one move
 * from cooldown timestamps, distances scaled by S and random rolls, and hands it to Run. Run sets
 * busy, steps the move with Combat.Actor set to this unit, and calls EndMove when the move
 * finishes, which clears the move flags and schedules nextMoveAt. Hits arrive through
 * OnIncomingDamage, which swallows the engine's amount and applies it in TakeHit. Freezes, knocks,
 * carries and beam reactions first call Interrupt, which stops every coroutine and does the same
 * cleanup, and then start their own move through Run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FennoVio
{
    internal partial class Mothra : MonoBehaviour, IKaiju, IBeamEvader
    {
        /// <summary>
        /// The first branch whose checks pass wins, so the order of the else-if chains is the
        /// priority order; each random roll is separate, so a failed roll lets a later option run.
        /// </summary>
        private void Think()
        {
            float t = Time.time;
            UnitRef tg = target;
            IEnumerator cmd = null;

            // Healing is weighed only while airborne and only when more than 40 seconds have
            // passed since lastGrace.
            if (t - lastGrace > 40f && !grounded)
            {
                UnitRef hurt = null;
                // Starting worst at 0.4 means only friends below 40% health and within 110*S flat
                // distance qualify, and the lowest one wins; friends at 0.35 and 0.2 pick the 0.2
                // one.
                float worst = 0.4f;
                for (int i = 0; i < friends.Count; i++)
                {
                    UnitRef f = friends[i];
                    if (f.unit == null || f.Dead) continue;
                    if (Hydra.Flat(Foot(f), pos) > 110f * S) continue;
                    float h = Health01(f);
                    if (h < worst) { worst = h; hurt = f; }
                }
                // With no hurt friend she heals herself when below 40% health and the target is
                // missing or more than 14*S away.
                if (hurt != null) cmd = Grace(hurt);
                else if (hp < 0.4f * maxHp && (tg == null || Hydra.Flat(Foot(tg), pos) > 14f * S))
                    cmd = Grace(u);
            }

            // A Grace move goes ahead even without a living target; only when nothing was chosen
            // does a dead or missing target end the turn, with a recheck 0.4 seconds later.
            if (cmd == null && (tg == null || tg.unit == null || tg.Dead))
            { nextMoveAt = t + 0.4f; return; }

            bool titan = tg != null && tg.Giant;
            bool big = IsTitan(tg);
            // d falls back to 0 only when there is no target, and that happens only when cmd
            // already holds Grace, so the distance checks below never see it.
            float d = tg != null ? Hydra.Flat(Foot(tg), pos) : 0f;

            if (cmd == null && grounded)
            {
                // Taking off comes before any grounded attack once groundUntil has passed or
                // health is under 30%; strike reach is 10*S plus girth against giants and 6*S
                // otherwise, and if nothing fits, cmd stays null.
                if (t >= groundUntil || hp < 0.3f * maxHp) cmd = TakeOff();
                else if (t - lastSilk > 8f && d > 8f * S && d < 60f * S && UnityEngine.Random.value < 0.4f) cmd = SilkShot(tg);
                else if (t - lastLunge > 7f && d > 5f * S && d < 22f * S && UnityEngine.Random.value < 0.5f) cmd = Lunge(tg);
                else if (d < (titan ? 10f : 6f) * S + (titan ? KaijuOps.Girth(tg) : 0f)) cmd = GroundStrikes(tg);
            }
            else if (cmd == null)
            {
                if (titan)
                {
                    // The sky duel starts directly instead of through Run, so busy is not set
                    // here; only giants with a gigan or phoenix reference qualify, at most once
                    // per 45 seconds, within 70*S, on a 30% roll and when SkyDuel.Can agrees.
                    if ((tg.gigan != null || tg.phoenix != null) && t - lastDuel > 45f &&
                        d < 70f * S && UnityEngine.Random.value < 0.3f && SkyDuel.Can(u, tg))
                    { lastDuel = t; nextMoveAt = t + 0.5f; SkyDuel.Begin(u, tg); return; }

                    // Against giants the order runs from long-cooldown specials through gust, silk
                    // and landing down to SwoopSlash, which only needs 2.2 seconds since the last
                    // slash.
                    if (t - lastRays > 24f && d < 26f * S && UnityEngine.Random.value < 0.4f) cmd = GodRays(tg);
                    else if (t - lastSting > 26f && d < 70f * S && UnityEngine.Random.value < 0.35f && Combat.Free(tg))
                        cmd = Stinger(tg);
                    else if (t - lastEntangle > 28f && d < 60f * S && UnityEngine.Random.value < 0.35f && Combat.Free(tg))
                        cmd = SilkEntangle(tg);
                    else if (t - lastTempest > 32f && d < 50f * S && UnityEngine.Random.value < 0.3f) cmd = Tempest(tg);
                    else if (t - lastGust > 11f && d < 13f * S && (hp < 0.6f * maxHp || UnityEngine.Random.value < 0.35f)) cmd = WingGust(tg);
                    else if (t - lastSilk > 9f && d > 10f * S && UnityEngine.Random.value < 0.4f && !Silk.Bound(tg)) cmd = SilkShot(tg);
                    else if (t >= groundAt && d > 16f * S && hp > 0.45f * maxHp) cmd = Land();
                    else if (t - lastFlurry > 9f && UnityEngine.Random.value < 0.45f) cmd = ClawFlurry(tg);
                    else if (t - lastSlash > 2.2f) cmd = SwoopSlash(tg);
                }
                else
                {
                    // near is CountIn around the target's foot with radius 12*S and gates the
                    // crowd moves; with near at 7, SilkEntangle can fire but Tempest, which needs
                    // 8, cannot, and GodRays counts around her own position instead.
                    int near = CountIn(Foot(tg), 12f * S);
                    if (t - lastTempest > 26f && near >= 8 && UnityEngine.Random.value < 0.5f) cmd = Tempest(tg);
                    else if (t - lastRays > 20f && CountIn(pos, 16f * S) >= 7 && UnityEngine.Random.value < 0.5f) cmd = GodRays(tg);
                    else if (t - lastEntangle > 22f && near >= 6 && UnityEngine.Random.value < 0.5f) cmd = SilkEntangle(tg);
                    else if (t - lastPass > 10f && near >= 5 && UnityEngine.Random.value < 0.6f) cmd = LowPass(tg);
                    else if (t - lastSilk > 7f && near >= 2 && UnityEngine.Random.value < 0.45f) cmd = SilkShot(tg);
                    else if (t - lastGust > 9f && near >= 4 && d < 16f * S && UnityEngine.Random.value < 0.5f) cmd = WingGust(tg);
                    else if (t - lastGrab > 6f && UnityEngine.Random.value < 0.5f) cmd = GrabThrow(tg);
                    else if (t >= groundAt && hp > 0.45f * maxHp && near < 6) cmd = Land();
                    else if (t - lastSlash > 1.6f) cmd = SwoopSlash(tg);
                }
            }

            // When nothing is chosen, she tries again after 0.2 seconds.
            if (cmd != null) StartCoroutine(Run(cmd));
            else nextMoveAt = t + 0.2f;
        }

        /// <summary>
        /// Returns the damage the caller should apply. deathHold absorbs everything; before init,
        /// under takeRaw, while dead or dying, or outside a running battle the amount passes
        /// through; otherwise the amount is applied here and 0 is returned.
        /// </summary>
        public float OnIncomingDamage(float damage, object[] args)
        {
            if (deathHold) return 0f;
            if (takeRaw || !inited || dead || dying || !Game.BattleRunning) return damage;
            UnitRef src = null;
            if (args != null)
                for (int i = 0; i < args.Length; i++)
                {
                    Component c = args[i] as Component;
                    // The loop never breaks, so when several args are unit components, the last
                    // one becomes the source.
                    if (c != null && Game.tUnit != null && Game.tUnit.IsInstanceOfType(c)) src = Game.Lookup(c);
                }
            // Hits from herself or from a non-enemy are dropped without effect; a null source
            // still counts as a hit.
            if (src != null && (src == u || !u.IsEnemyOf(src))) return 0f;
            TakeHit(damage, src);
            return 0f;
        }

        private void TakeHit(float dmg, UnitRef attacker)
        {
            if (dying || dead) return;
            float t = Time.time;
            if (t < invulnUntil || gone) return;
            bool hasAtk = attacker != null && attacker.unit != null;
            // A part marked within the last 0.25 seconds takes the hit; otherwise the box nearest
            // the attacker's aim point takes it, and box 1 is used when there is no attacker.
            int box = t - hitPartAt < 0.25f ? hitPart : (hasAtk ? NearestBox(Aim(attacker)) : 1);
            // from is where the blow came from and sets the jolt direction and the direction the
            // tear sparks fly.
            Vector3 from = hasAtk ? Aim(attacker) : C + fwd * (5f * S);

            // A close giant that is not beaming may get a reaction instead of damage: each
            // reaction returns before hp changes, so the hit is avoided entirely.
            if (hasAtk && attacker.Giant && Hydra.Flat(Foot(attacker), pos) < 16f * S + KaijuOps.Girth(attacker) &&
                !KaijuStatus.Beaming(attacker) && !busy && downT <= 0f && !inSky)
            {
                // A heavy hit is one above 1.2% of maxHp, and only heavy hits can start the aerial
                // counter.
                bool heavy = dmg > 0.012f * maxHp;
                if (grounded)
                {
                    if (t - lastPounce > 9f && UnityEngine.Random.value < 0.5f)
                    { StartCoroutine(Run(Pounce(attacker))); return; }
                }
                else
                {
                    if (heavy && t - lastCounter > 14f && UnityEngine.Random.value < 0.3f && Combat.Free(attacker))
                    { StartCoroutine(Run(AerialCounter(attacker))); return; }
                    // WingK scales the weave chance, so weaker wing strength makes weaving rarer.
                    if (t - lastWeave > 1.2f && UnityEngine.Random.value < 0.5f * WingK)
                    { StartCoroutine(Run(Weave(attacker))); return; }
                }
            }

            float eff = 1f;
            // Boxes 3 and up are wings. The wing pool loses the full amount but hp takes only 55%.
            // Stages are 0 above 75% wing health, 1 above 50%, 2 above 25%, else 3; with wingMax
            // 100, dropping from 80 to 40 gives 0.4 and stage 2, so Tear may skip straight from
            // stage 0 to 2.
            if (box >= 3)
            {
                int w = box - 3;
                eff = 0.55f;
                wingHp[w] = Mathf.Max(0f, wingHp[w] - dmg);
                float wf = wingHp[w] / Mathf.Max(1f, wingMax[w]);
                int st = wf > 0.75f ? 0 : wf > 0.5f ? 1 : wf > 0.25f ? 2 : 3;
                if (st > wingStage[w]) Tear(w, st, from);
            }

            hp -= dmg * eff;
            hurtT = 0.2f;
            // recent builds up the raw amount rather than the reduced one, so wing hits count
            // fully toward a knockdown.
            recent += dmg;
            lastHurtAt = t;
            // The jolt reaches full strength at 3% of maxHp per hit.
            Jolt((C - from).normalized, Mathf.Clamp01(dmg / (0.03f * maxHp)));

            // When UltOnHit returns true, the death and knockdown checks below are skipped for
            // this hit.
            if (UltOnHit(attacker)) return;

            if (hp <= 0f)
            {
                hp = 0f;
                BeginDeath();
                return;
            }
            // Once the built-up damage passes 14% of maxHp while she is airborne and idle she is
            // knocked down away from the attacker, and the tally restarts.
            if (!busy && downT <= 0f && !grounded && recent > 0.14f * maxHp)
            {
                recent = 0f;
                Knock(hasAtk ? pos - Foot(attacker) : -fwd);
            }
        }

        /// <summary>
        /// Sets the new stage, shows the tears and scatters 10+6*stage sparks along the outer wing,
        /// pushed away from the hit, so stage 3 gives 28; then a star and a downward jolt.
        /// </summary>
        private void Tear(int w, int stage, Vector3 from)
        {
            wingStage[w] = stage;
            ShowTears(w);
            Vector3 at = WingPoint(w, 0.7f);
            for (int i = 0; i < 10 + 6 * stage; i++)
            {
                Vector3 p = WingPoint(w, UnityEngine.Random.Range(0.4f, 1f)) + UnityEngine.Random.insideUnitSphere * (0.8f * S);
                Chunks.Emit(ChunkKind.Spark, p, UnityEngine.Random.insideUnitSphere * 3f + Vector3.down * 1.5f + (p - from).normalized * 3f,
                    MoPal.Any(), MoPal.GoldDeep, 0.14f * S, 0.03f, 1.6f, 3f, 0.1f, groundY);
            }
            Fx.Star(at, 3f * S, MoPal.Gold, 0.15f);
            Jolt(Vector3.down, 0.6f);
        }

        /// <summary>
        /// Subtracting the squared radius favours large boxes: a box 3 away with radius 2 scores 5
        /// and beats a box 2.5 away with radius 0.5, which scores 6. Empty slots are skipped and
        /// box 1 is the default.
        /// </summary>
        private int NearestBox(Vector3 at)
        {
            int best = 1;
            float bd = float.MaxValue;
            for (int i = 0; i < 7; i++)
            {
                if (boxRb[i] == null) continue;
                float d = (boxRb[i].position - at).sqrMagnitude - BoxRadius(i) * BoxRadius(i);
                if (d < bd) { bd = d; best = i; }
            }
            return best;
        }

        internal void Mend(float frac)
        {
            if (!Fighting) return;
            // The fraction is clamped to 0..1 and taken of maxHp, and the result is capped at
            // maxHp.
            hp = Mathf.Min(maxHp, hp + Mathf.Clamp01(frac) * maxHp);
        }

        internal void Bleed(float frac)
        {
            // Removes a share of current health, not of max, and never goes below 1, so bleeding
            // alone cannot kill.
            if (Fighting) hp = Mathf.Max(1f, hp * (1f - Mathf.Clamp01(frac)));
        }

        internal void Hinder(float seconds)
        {
            // Only pushes the next decision later, never earlier than an existing wait.
            if (Fighting) nextMoveAt = Mathf.Max(nextMoveAt, Time.time + seconds);
        }

        // in the air a freeze knocks her down; on the ground it holds her still
        internal void Freeze(float seconds)
        {
            if (!Fighting) return;
            // In the air the freeze becomes a knockdown and the duration is ignored.
            if (!grounded) { Knock(-fwd); return; }
            Interrupt();
            StartCoroutine(Run(FrozenStill(seconds)));
        }

        private IEnumerator FrozenStill(float seconds)
        {
            // downT blocks knocks, staggers and counters while it is above zero; EndMove resets it
            // to 0 when Run finishes this move.
            downT = seconds;
            IEnumerator e = Wait(seconds);
            while (e.MoveNext()) yield return null;
        }

        internal void LoseShare(float frac)
        {
            if (!Fighting) return;
            // Takes a share of current health with a floor of 1, unless KaijuOps.OnLastLegs says
            // she is on her last legs, in which case hp goes straight to 0.
            hp = KaijuOps.OnLastLegs(hp, maxHp) ? 0f : Mathf.Max(1f, hp - Mathf.Clamp01(frac) * hp);
            hurtT = 0.3f;
        }

        internal void Knock(Vector3 away)
        {
            // The direction is flattened and normalized; a near-zero push falls back to backwards,
            // and the knockdown lasts 1.2.
            if (!Combat.MayKnock(u)) return;
            if (!Fighting || downT > 0f || gone) return;
            away.y = 0f;
            Interrupt();
            StartCoroutine(Run(Down(away.sqrMagnitude > 0.0001f ? away.normalized : -fwd, 1.2f)));
        }

        // a flinch along the push, not a tumble
        internal bool StaggerBy(Vector3 away)
        {
            if (!Combat.MayKnock(u)) return false;
            // Unlike Knock it does not interrupt, so it refuses while a move runs; the return
            // value tells the caller whether a reel started.
            if (!Fighting || downT > 0f || busy) return false;
            away.y = 0f;
            StartCoroutine(Run(Reel(away.sqrMagnitude > 0.0001f ? away.normalized : -fwd)));
            return true;
        }

        internal void Pushed(Vector3 delta)
        {
            if (!Fighting || gone) return;
            delta.y = 0f;
            // Only shifts her horizontal position; height is left to her own logic.
            pos += delta;
        }

        // seized: while carried she flaps in place
        internal bool CarryBy()
        {
            // Start order matters: the move is interrupted, then held and heldAt are set before
            // HeldOn starts, since HeldOn checks both on its first step.
            if (!Fighting || held || gone) return false;
            if (!Combat.May(u)) return false;
            Interrupt();
            held = true;
            heldAt = Time.time;
            StartCoroutine(Run(HeldOn()));
            Combat.Bind(u, Combat.Kind.Seize);
            return true;
        }

        private IEnumerator HeldOn()
        {
            // Each CarryPose call refreshes heldAt, so the grip lasts as long as the carrier keeps
            // posing her; one second without a pose ends it.
            while (held && Fighting && Time.time - heldAt < 1f)
            {
                poseOwn = true;
                flapRate = 5f;         // panicked beat
                flapAmp = 22f;
                flapMid = 10f;
                wingFold = 0f;
                abdCurl = 12f * Mathf.Sin(Time.time * 9f);
                // All six legs reach for jittered points around their own claw tips, so they
                // scrabble every frame.
                for (int i = 0; i < 6; i++)
                {
                    legW[i] = 0.6f;
                    legAim[i] = ClawTip(i) + UnityEngine.Random.insideUnitSphere * (0.5f * S);
                }
                yield return null;
            }
            held = false;   // out of grip
        }

        internal void CarryPose(Vector3 at, float rollDeg, float flipDeg)
        {
            if (!held) return;
            heldAt = Time.time;
            Place(at);
            grounded = false;
            // Roll is limited to ±120 degrees and pitch to ±80, with the flip angle's sign
            // reversed.
            bankAdd = Mathf.Clamp(rollDeg, -120f, 120f);
            pitchAdd = Mathf.Clamp(-flipDeg, -80f, 80f);
        }

        // let go: knocked down only when thrown down
        internal void CarryEnd(Vector3 vel, bool down)
        {
            if (!held) return;
            held = false;
            poseOwn = false;
            // A zero throw velocity still knocks her backwards.
            if (down && Fighting) Knock(vel.sqrMagnitude > 0.0001f ? vel : -fwd);
        }

        public bool Evading
        {
            get { return evading; }
        }

        public Vector3 Decoy
        {
            get { return decoy; }
        }

        public void BeamOn(Vector3 from, Color col)
        {
            // Only the time is kept; the source and colour are not used.
            lastBeamOn = Time.time;
        }

        /// <summary>
        /// Tells every fighting Mothra in All about a beam; each instance's error is caught and
        /// warned once, so one failure does not stop the rest.
        /// </summary>
        internal static void BeamSeen(UnitRef mark, UnitRef attacker, Vector3 from)
        {
            for (int i = 0; i < All.Count; i++)
            {
                Mothra m = All[i];
                if (m == null || !m.Fighting || attacker == null || attacker.unit == null) continue;
                try { m.SeeBeam(mark, attacker, from); }
                catch (Exception e) { Plugin.WarnOnce("mosee", "Mothra error (beam): " + e.Message); }
            }
        }

        private void SeeBeam(UnitRef mark, UnitRef attacker, Vector3 from)
        {
            if (!u.IsEnemyOf(attacker)) return;
            float t = Time.time;
            // Being the mark records the shooter and time; EvadeNow uses this shooter for 8
            // seconds.
            if (mark == u) { beamFrom = attacker; beamWarnAt = t; }
            bool free = !busy && downT <= 0f && !held && !inSky;

            // a friend she can reach is worth going down into the beams for
            if (mark != null && mark != u && !u.IsEnemyOf(mark) && mark.Giant &&
                hp < Crit * maxHp && !grounded && (free || (!held && !inSky && downT <= 0f)) &&
                Hydra.Flat(Foot(mark), pos) < 90f * S)
            { Interrupt(); StartCoroutine(Run(Intercede(mark, attacker))); return; }

            // A mouth shot answers a living giant within 85*S whose mouth is not bound by silk, at
            // most every 10 seconds.
            bool muzzle = attacker.Giant && attacker.unit != null && !attacker.Dead &&
                          t - lastMuzzle > 10f &&
                          !Silk.Bound(attacker, Silk.Part.Mouth) &&
                          Hydra.Flat(Foot(attacker), pos) < 85f * S &&
                          downT <= 0f && !held && !inSky && !dying;

            // A running move may be dropped for the shot only when it holds nothing: no grip, no
            // carried units, no order and not staying.
            bool answer = busy && !staying && gripped == null && carried.Count == 0 && bidden == null;
            // When Scales is available, the muzzle chance is halved to leave it room.
            bool scales = !grounded && free && t - lastScales > 38f && attacker.Giant &&
                          Hydra.Flat(Foot(attacker), pos) < 30f * S;
            if (muzzle && (free || answer))
            {
                // && binds tighter than ||, so the higher 0.6 applies when she is the mark or a
                // friend is; an ally marked with Scales ready gives 0.6*0.5 = 0.3.
                float chance = (mark == u || mark != null && !u.IsEnemyOf(mark) ? 0.6f : 0.35f)
                             * (scales ? 0.5f : 1f);
                if (UnityEngine.Random.value < chance)
                { if (busy) Interrupt(); lastMuzzle = t; StartCoroutine(Run(MuzzleShot(attacker, from))); return; }
            }

            // Scales is tried only when the muzzle shot did not start, and only while free and
            // airborne, on a 70% roll.
            if (!free || grounded) return;
            if (scales && UnityEngine.Random.value < 0.7f) { StartCoroutine(Run(Scales(attacker))); return; }
        }

        internal bool EvadeNow()
        {
            // Reports true at once if a slip is already under way, so repeated calls do not
            // restart it.
            if (evading) return true;
            if (!Fighting || downT > 0f || gone || held || inSky || grounded) return false;
            if (busy && (gripped != null || carried.Count > 0 || staying)) return false;
            // The slip succeeds on a roll of at most 0.75*WingK, so worn wings evade less often.
            if (UnityEngine.Random.value > 0.75f * WingK) return false;

            // Slips away from the recent beam shooter if warned within 8 seconds, otherwise from
            // her target; decoy holds the body centre at the moment of the slip.
            UnitRef attacker = beamFrom != null && Time.time - beamWarnAt < 8f ? beamFrom : target;
            Interrupt();
            decoy = C;
            evading = true;
            lastBeamOn = Time.time;
            StartCoroutine(Run(SlipBeam(attacker)));
            return true;
        }

        // ===== machinery =====

        private IEnumerator Run(IEnumerator move)
        {
            // busy is raised before the first step, so Think and the reaction checks treat her as
            // occupied at once.
            busy = true;
            var nest = new Stack<IEnumerator>();
            nest.Push(move);
            while (true)
            {
                bool more;
                // Combat.Actor is swapped in for each step and restored in finally, so code inside
                // the move sees this unit as the actor even when a step throws.
                var prev = Combat.Actor;
                Combat.Actor = u;
                try { more = !dying && !dead && Combat.Step(nest); }
                catch (Exception e) { Plugin.WarnOnce("momove", "Mothra move error: " + e); more = false; }
                finally { Combat.Actor = prev; }
                if (!more) break;
                yield return null;
            }
            // When she is dying or dead the cleanup is skipped.
            if (!dying && !dead) { ReleaseAll(); EndMove(); }
        }

        private void EndMove()
        {
            Combat.EndActor(u);
            busy = false;
            evading = false;
            staying = false;
            inSky = false;
            downT = 0f;
            spin = 0f;
            Settle();
            StopTrails();
            ThreadsOff();
            // The next decision comes a random 0.2 to 0.5 seconds after the move ends.
            nextMoveAt = Time.time + UnityEngine.Random.Range(0.2f, 0.5f);
        }

        private void Interrupt()
        {
            // StopAllCoroutines kills any running Run before it reaches its own cleanup, so the
            // same release and EndMove are done here, and any hitstop is ended.
            StopAllCoroutines();
            ScreenFx.EndHitstopNow();
            ReleaseAll();
            EndMove();
        }

        // ===== small helpers =====

        private IEnumerator Wait(float seconds)
        {
            float t = 0f;
            // Counts scaled frame time, so it does not advance while Time.timeScale is 0.
            while (t < seconds) { t += Time.deltaTime; yield return null; }
        }

        private IEnumerator Over(float seconds, Action<float, float> step)
        {
            float t = 0f;
            while (t < seconds)
            {
                float dt = Time.deltaTime;
                t += dt;
                // Progress is clamped, so the last call always gets 1 even when time overshoots;
                // with zero seconds step is never called.
                step(Mathf.Clamp01(t / seconds), dt);
                yield return null;
            }
        }

        private void ThreadsOff()
        {
            // Both lines are dropped and the wrap state cleared, so ThreadsTick has nothing to
            // draw afterwards.
            Silk.Drop(liveThread);
            Silk.Drop(wrapLine);
            liveThread = null;
            wrapLine = null;
            wrapOff.Clear();
            wrapOn = null;
        }

        // the wrap follows the one it's wound on, and the live strand runs from it to her mouth
        private void ThreadsTick(float dt)
        {
            if (wrapOn == null || wrapOn.unit == null || wrapLine == null) return;
            Vector3 f = Foot(wrapOn);
            // A line needs two points, so a single offset is written twice.
            wrapLine.positionCount = Mathf.Max(2, wrapOff.Count);
            for (int i = 0; i < wrapOff.Count; i++) wrapLine.SetPosition(i, f + wrapOff[i]);
            if (wrapOff.Count == 1) wrapLine.SetPosition(1, f + wrapOff[0]);
            if (liveThread != null && wrapOff.Count > 0)
            {
                Vector3 a = f + wrapOff[wrapOff.Count - 1];
                Vector3 b = Mouth;
                int n = liveThread.positionCount;
                for (int i = 0; i < n; i++)
                {
                    // The live strand sags by a sine, deepest at 0.25*S in the middle and zero at
                    // both ends.
                    float k = i / (float)(n - 1);
                    liveThread.SetPosition(i, Vector3.Lerp(a, b, k) + Vector3.down * (Mathf.Sin(k * Mathf.PI) * 0.25f * S));
                }
            }
        }

        private static IEnumerator KeepWrap(SilkThread lr, UnitRef t, List<Vector3> off, float seconds)
        {
            float tt = 0f;
            while (tt < seconds && lr != null && t != null && t.unit != null && !t.Dead)
            {
                tt += Time.deltaTime;
                Vector3 f = Behemoth.Foot(t);
                // Fade runs 0 to 1 over the last 0.6 seconds, shrinking offsets to 70% and sinking
                // the wrap by 2; with 3 seconds, at 2.7 the offsets are at 85% and sunk by 1.
                float fade = Mathf.Clamp01((tt - (seconds - 0.6f)) / 0.6f);
                lr.positionCount = Mathf.Max(2, off.Count);
                for (int i = 0; i < off.Count; i++)
                    lr.SetPosition(i, f + off[i] * (1f - fade * 0.3f) + Vector3.down * (fade * 2f));
                yield return null;
            }
            // The line is dropped whether time ran out or the target died.
            Silk.Drop(lr);
        }

        private static IEnumerator Shorted(UnitRef t, Vector3 off, float seconds)
        {
            float tt = 0f;
            while (tt < seconds && t != null && t.unit != null && !t.Dead)
            {
                tt += Time.deltaTime;
                // A per-frame chance of deltaTime*16 gives about 16 bolts a second whatever the
                // frame rate, sized by the target's scale.
                if (UnityEngine.Random.value < Time.deltaTime * 16f)
                {
                    float s = KaijuOps.ScaleOf(t);
                    Vector3 p = Behemoth.Aim(t) + off + UnityEngine.Random.insideUnitSphere * (1.5f * s);
                    Glyphs.Bolt(p, p + UnityEngine.Random.onUnitSphere * (2.5f * s), 0.1f * s, MoPal.Sky, Color.white, 0.7f, 1, 0.08f, 0);
                    Fx3D.Sparks(p, UnityEngine.Random.onUnitSphere, 3, 7f, Color.white, MoPal.Sky, 0.04f);
                }
                yield return null;
            }
        }

        private static Vector3 SkyOn(Vector3 mid, float ang, float r, float h)
        {
            // Angle 0 points along +z and 90 along +x; mid with ang 90, r 10 gives mid plus (10,
            // h, 0).
            float a = ang * Mathf.Deg2Rad;
            return new Vector3(mid.x + Mathf.Sin(a) * r, mid.y + h, mid.z + Mathf.Cos(a) * r);
        }

        // ===== skeleton =====

        private static string[] MakeNames()
        {
            // Bones 0 to 8 are body, head, antennae, four abdomen bones and the stinger; 9 to 32
            // are legs in pair, side and joint order, the layout Leg and ClawTip index into.
            string[] n = new string[BoneN];
            n[0] = "Thorax"; n[1] = "Head"; n[2] = "AntL"; n[3] = "AntR";
            for (int i = 0; i < 4; i++) n[4 + i] = "Abd" + i;
            n[8] = "Stinger";
            int k = 9;
            for (int p = 0; p < 3; p++)
                for (int s = 0; s < 2; s++)
                    for (int j = 0; j < 4; j++) n[k++] = "Leg" + (p + 1) + (s == 0 ? "L" : "R") + j;
            for (int i = 0; i < 3; i++) { n[FWL + i] = "FWL" + i; n[FWR + i] = "FWR" + i; }
            for (int i = 0; i < 2; i++) { n[HWL + i] = "HWL" + i; n[HWR + i] = "HWR" + i; }
            return n;
        }

        private static int[] MakeParents()
        {
            int[] pa = new int[BoneN];
            // Each leg root and wing root hangs off the thorax, and every later joint hangs off
            // the one before it, so each limb is a chain.
            pa[0] = -1;
            pa[1] = 0;
            pa[2] = 1; pa[3] = 1;
            pa[4] = 0;
            for (int i = 5; i <= 8; i++) pa[i] = i - 1;
            for (int leg = 0; leg < 6; leg++)
                for (int j = 0; j < 4; j++)
                    pa[9 + leg * 4 + j] = j == 0 ? 0 : 9 + leg * 4 + j - 1;
            for (int w = 0; w < 4; w++)
                for (int j = 0; j < WingLen[w]; j++)
                    pa[WingRoot[w] + j] = j == 0 ? 0 : WingRoot[w] + j - 1;
            return pa;
        }

        // pair 0 front, 1 middle, 2 rear; side 0 left, 1 right
        private static int Leg(int pair, int side)
        {
            // Pair 1, side 1 gives 9+3*4 = 21, the root of the right middle leg.
            return 9 + (pair * 2 + side) * 4;
        }

        /// <summary>
        /// Facing comes from yaw alone, so pitch and roll never change fwd or right.
        /// </summary>
        private Vector3 fwd { get { return Quaternion.Euler(0f, yaw, 0f) * Vector3.forward; } }
        private Vector3 right { get { return Quaternion.Euler(0f, yaw, 0f) * Vector3.right; } }
        /// <summary>
        /// T3 is the body spot used until the pose has been computed.
        /// </summary>
        private Vector3 T3 { get { return new Vector3(pos.x, groundY + alt, pos.z); } }

        // the body points. Beams, wing knocks, grabs, all aim somewhere real
        private Vector3 C { get { return poseSet ? joint[0] : T3; } }
        private Vector3 HeadPos { get { return poseSet ? joint[1] + world[1] * (MoHeadOff * S) : T3 + fwd * S; } }
        private Vector3 Mouth { get { return poseSet ? joint[1] + world[1] * (MoMouthOff * S) : T3 + fwd * S; } }
        private Vector3 AbdTip { get { return poseSet ? joint[7] + world[7] * (MoAbdTipOff * S) : T3 - fwd * (2.6f * S); } }
        /// <summary>
        /// stingS.x scales the stinger length and is clamped to 0..1, so at 0 the tip lies on its
        /// base.
        /// </summary>
        private Vector3 StingTip { get { return poseSet ? joint[8] + world[8] * (restAxis[8] * (MoStingLen * S * Mathf.Clamp01(stingS.x))) : AbdTip; } }
        private Vector3 StingBase { get { return poseSet ? joint[8] : AbdTip; } }

        private float StandH { get { return 2.3f * S; } }
        private float HoverH { get { return 12.1f * S; } }

        private Vector3 OnGround(Vector3 p) { return new Vector3(p.x, GroundAt(p), p.z); }

        // the floor under her, or groundY where there is none
        private float GroundAt(Vector3 p)
        {
            // Probing from 6*S above the higher of the point and groundY finds the floor under her
            // even when the point sits below it.
            float f = Fx3D.Floor(new Vector3(p.x, Mathf.Max(p.y, groundY) + 6f * S, p.z));
            return float.IsNaN(f) ? groundY : f;
        }

        // leg 0..5: pair leg / 2, odd legs on the right side (mirrored rest tip)
        private Vector3 ClawTip(int leg)
        {
            // The claw is the fourth joint of the leg chain; odd legs mirror the rest tip across
            // x.
            int tip = 9 + leg * 4 + 3;
            if (!poseSet) return T3 + fwd * (3f * S);
            Vector3 rest = TipRest[leg / 2];
            if (leg % 2 == 1) rest.x = -rest.x;
            return joint[tip] + world[tip] * ((rest - restHead[tip]) * S);
        }

        // wings 0, 1 fore, 2, 3 hind; k runs from root to tip
        private Vector3 WingPoint(int w, float k)
        {
            int id = WingRoot[w];
            int last = id + WingLen[w] - 1;
            if (!poseSet) return T3;
            float span = (w < 2 ? MoFwLen : MoHwLen) * S;
            Vector3 tip = joint[last] + world[last] * (restAxis[last] * (span * (w < 2 ? 0.32f : 0.5f)));
            if (k >= 1f) return tip;
            // k is spread across the joints: with three joints, k 0.5 gives 1.5 and a point
            // halfway from joint 1 to joint 2; past the last joint it blends toward the tip, which
            // reaches 32% of span on fore wings and 50% on hind ones.
            float idx = k * WingLen[w];
            int i = Mathf.Min(WingLen[w] - 1, Mathf.FloorToInt(idx));
            Vector3 a = joint[id + i];
            Vector3 b = i + 1 < WingLen[w] ? joint[id + i + 1] : tip;
            return Vector3.Lerp(a, b, idx - i);
        }

        private void Jolt(Vector3 worldDir, float amount)
        {
            // The push is turned into her own yaw frame: forward tips the body back, sideways
            // rolls it and vertical feeds sink velocity.
            Vector3 local = Quaternion.Inverse(Quaternion.Euler(0f, yaw, 0f)) * worldDir;
            spasmPitch += -local.z * amount * 14f;
            spasmRoll += local.x * amount * 18f;
            sinkVel += local.y * amount * 3f * S;
        }

        // ===== model =====

        private void BuildModel()
        {
            root = new GameObject("TAE_Mothra").transform;
            mpb = new MaterialPropertyBlock();
            skin = new ModelSkin("Mothra", root);
            for (int i = 0; i < BoneN; i++)
            {
                boneT[i] = skin.Bone(BoneName[i]);
                // Rest pose comes from each bone's matrix: the fourth column is the head, and the
                // z and y columns set the rest rotation.
                Matrix4x4 m = skin.Rest(BoneName[i]);
                restHead[i] = m.GetColumn(3);
                restRot[i] = Quaternion.LookRotation(m.GetColumn(2), m.GetColumn(1));
                restAxis[i] = restRot[i] * Vector3.up;
                boneK[i] = 1f;
                local[i] = Quaternion.identity;
                world[i] = Quaternion.identity;
            }
            for (int i = 0; i < BoneN; i++)
                restOff[i] = Parent[i] < 0 ? Vector3.zero : restHead[i] - restHead[Parent[i]];
            // The shared unit quad is built only when missing and centred on the origin.
            if (barQuad == null)
            {
                MB b = new MB();
                int a = b.V(new Vector3(-0.5f, -0.5f, 0f), Color.white);
                int c = b.V(new Vector3(0.5f, -0.5f, 0f), Color.white);
                int d = b.V(new Vector3(0.5f, 0.5f, 0f), Color.white);
                int e = b.V(new Vector3(-0.5f, 0.5f, 0f), Color.white);
                b.Quad(a, c, d, e);
                barQuad = b.ToMesh("tae_mo_bar");
            }
            barBg = Bar();
            barFill = Bar();
        }

        private Renderer Bar()
        {
            GameObject o = new GameObject("bar");
            o.transform.SetParent(root, false);
            o.AddComponent<MeshFilter>().sharedMesh = barQuad;
            Renderer r = o.AddComponent<MeshRenderer>();
            r.sharedMaterial = Mats.OverFill;
            // Bars start hidden and are shown on the first PutBar.
            r.enabled = false;
            return r;
        }

        private void PutBar(Renderer r, Transform cam, Vector3 centre, float width, float height, float frac, Color col)
        {
            frac = Mathf.Clamp01(frac);
            Transform t = r.transform;
            // The fill stays aligned on the left: width 2 at frac 0.25 scales to 0.5 and moves
            // left by 0.75, so both bars start at centre minus 1.
            t.position = centre - cam.right * (width * (1f - frac) * 0.5f);
            t.rotation = cam.rotation;
            // The 0.001 floor keeps the scale from reaching zero when empty.
            t.localScale = new Vector3(Mathf.Max(0.001f, width * frac), height, 1f);
            mpb.SetColor(Mats.ColorId, col);
            r.SetPropertyBlock(mpb);
            if (!r.enabled) r.enabled = true;
        }
    }
}
