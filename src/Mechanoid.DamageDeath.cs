using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Mechanoid : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        /// <summary>
        /// Berserk is checked first, so a berserk one uses 1.45 even if it is also raging.
        /// </summary>
        private float Savage => berserk ? 1.45f
            : raging ? 1.25f : 1f;               // one number, so rage makes every phase faster
        // the head's blast: enraged, the head whole, and off its cooldown
        private bool BlastReady => berserk && organic[0] && !gone[0] && HeadOk && Time.time - lastBlast > 24f;

        /// <summary>
        /// Hits are read in a fixed order: rush, rage dodge, guard, parry, then pack guard or
        /// weave. Every branch that returns avoids the whole hit, with no rage, no part damage and
        /// no health lost.
        /// </summary>
        private void TakeHit(float dmg, UnitRef attacker)
        {
            if (dying || dead) return;
            float now = Time.time;
            // Inside the invulnerable window a hit is dropped entirely, so it adds no rage either.
            if (now < invulnUntil) return;
            // A null attacker, or one without a live unit, gets no reaction at all and always
            // takes the full hit.
            bool foeParry = attacker != null && attacker.unit != null;
            // while it is standing, a hit is read before it lands
            if (downT <= 0f && foeParry && !carried && !Flung.Flying(u))
            {
                // an enraged one answers a close hit by closing the gap itself
                if (berserk && !bigMove && now - lastRush > 9f && Reachable(attacker)
                    && Hydra.Flat(Foot(attacker), pos) < 16f * S && dmg > 0.004f * maxHp
                    && UnityEngine.Random.value < 0.45f)
                {
                    // Interrupt ends with EndMove, which clears bigMove, so bigMove must be set
                    // after Interrupt or it would be lost.
                    Interrupt(); bigMove = true;
                    StartCoroutine(Run(RageRush(attacker, true)));
                    return;
                }
                // The 0.4 s gap keeps a burst of hits from starting a new dodge every frame. With
                // 0.75 and then 0.65, about half of the hits seen here get the clean dodge and
                // about a quarter get the weave.
                if (raging && !bigMove && now - lastRageDodge > 0.4f && UnityEngine.Random.value < 0.75f)
                {
                    lastRageDodge = now;
                    Interrupt();
                    if (UnityEngine.Random.value < 0.65f) { StartCoroutine(Run(RageDodge(attacker))); return; }   // the clean answer, most of the time
                    // Poise is raised to at least one weave's share (0.34), but this weave does
                    // not spend it.
                    bigMove = true; poise = Mathf.Max(poise, 0.34f);     // and the rest, caught in it
                    StartCoroutine(Run(Weave(attacker))); return;
                }
                // the guard is up and the attacker is behind it
                if (now < guardUntil && Behind(attacker)) { GuardTake(dmg); return; }
                // parried while the blades are out and parries remain
                if (bladesOn && parries > 0 && dmg > 0.003f * maxHp && now - lastParry > 0.25f)
                {
                    // The parry is spent and the hit blocked even when busy; only the parry move
                    // itself waits for a free moment.
                    parries--; lastParry = now;
                    ParryFx(attacker);
                    if (!busy) StartCoroutine(Run(Parry(attacker)));
                    return;
                }
                // The pack guard does not return, so the hit that triggers it still lands in full.
                if (!busy && GuardWorth(attacker, dmg)) StartCoroutine(Run(PackGuard(attacker, 1.5f)));
                // a giant's hit, or a heavy one, is woven away for a share of poise
                else if (!busy && (attacker.Giant || dmg > 0.015f * maxHp)
                    && poise >= 0.34f && now - lastWeave > 1.2f && UnityEngine.Random.value < 0.5f)
                { poise -= 0.34f; lastWeave = now;
                    StartCoroutine(Run(Weave(attacker))); return; }
            }
            // Rage grows by the hit's percent of max health: 50 damage against 1000 max is 5. The
            // Max with 1 keeps a zero max health from dividing by zero.
            AddRage(dmg / Mathf.Max(1f, maxHp) * 100f);
            // The part is hit before health drops, and that part hit can itself start the death.
            HitPart(PickPart(attacker), dmg);
            // If the part hit began the death, the health loss below is skipped.
            if (dying || dead) return;
            hp -= dmg; hurtT = 0.2f;
            // Example: 100 damage sags it by 0.4·S. Anything under 12.5 still gives 0.05·S, and
            // 200 or more is capped at 0.8·S.
            sagVel -= Mathf.Clamp(dmg / 250f, 0.05f, 0.8f) * S;     // the spring sags
            NoteDamage(dmg);
            if (hp <= 0f) { hp = 0f; BeginDeath(); }
        }

        /// <summary>Loses a share of the current health from outside a swing. Does nothing unless it is
        /// fighting; on its last legs the health simply runs out, otherwise it never drops below one, and a
        /// random part other than the sixth takes half of the loss.</summary>
        internal void LoseShare(float frac)
        {
            if (!Fighting) return;
            // This is a share of the current health, not the max: frac 0.25 at 800 health asks for
            // 200.
            float want = Mathf.Clamp01(frac) * hp;
            // On its last legs health goes straight to zero here, with no damage noted and no rage
            // added.
            if (KaijuOps.OnLastLegs(hp, maxHp)) { hp = 0f; hurtT = 0.3f; return; }
            // The floor of 1 means a share taken here never kills on its own.
            hp = Mathf.Max(1f, hp - want);
            hurtT = 0.3f;
            NoteDamage(want);
            AddRage(want / Mathf.Max(1f, maxHp) * 100f);
            // Range with ints excludes 8, so this picks 0 to 7. Part 6 never takes a share, and a
            // part already gone is skipped.
            int organ = UnityEngine.Random.Range(0, 8);
            if (organ != 6 && !gone[organ]) HitPart(organ, want * 0.5f);
        }

        /// <summary>Knocked down, away along the ground, or backwards when no direction is given.</summary>
        internal void Knock(Vector3 away)
        {
            // A second knock while already down is ignored, so the first knockdown keeps its
            // timing.
            if (!Combat.MayKnock(u) || !Fighting || downT > 0f) return;
            Interrupt(); away.y = 0f;
            bigMove = true;
            // A horizontal push shorter than 0.01 counts as no direction, and it falls backwards
            // instead.
            StartCoroutine(Run(Down(away.sqrMagnitude > 0.0001f ? away.normalized : -fwd, 1.8f, false)));
        }

        /// <summary>Carried along by an outside push while fighting and standing.</summary>
        internal void Pushed(Vector3 delta) { if (Fighting && downT <= 0f) MoveBy(delta, false); }

        /// <summary>Held down for the given time, its own move cut off. A no-op unless it is fighting,
        /// and while the ultimate runs.</summary>
        internal void Freeze(float seconds)
        {
            if (!Fighting || ultOn) return;
            Interrupt(); bigMove = true;
            StartCoroutine(Run(Frozen(seconds)));
        }

        private IEnumerator Frozen(float seconds)
        {
            // While downT is above zero, TakeHit skips every reaction and Knock and Pushed do
            // nothing. EndMove sets it back to zero when the move ends.
            downT = seconds;
            IEnumerator wait = Wait(seconds);
            while (wait.MoveNext()) yield return null;
        }

        /// <summary>Starts the death: everything it was doing stops, its beams go off, it explodes and
        /// the host unit is finished off.</summary>
        private void BeginDeath()
        {
            if (dying || dead) return;
            // Stopping every coroutine means no running move reaches EndMove, so the beams and
            // spines are shut off directly below.
            StopAllCoroutines();
            GunsOff(); ReleaseAll();
            dying = true; deathT = 0f; busy = true; takeRaw = true;
            appWant = 0f;
            if (appRoot != null) appRoot.gameObject.SetActive(false); SpinesOff();
            // its own beams, so none fires on through the death
            if (blastBeam != null) blastBeam.Off();
            if (mouthBeam != null) mouthBeam.Off();
            Explode();
            try
            {
                if (u != null && u.unit != null && !u.Dead)
                {
                    // Health is set to 1 first, so the single huge hit always takes the host past
                    // zero.
                    u.Health = 1f;
                    u.Damage(1000000f, Vector3.down, u);
                }
            }
            catch (Exception e) { Plugin.WarnOnce("medeath", "Could not finish the mechanoid's host: " + e.Message); }
        }

        // it stays down, sparking and steaming, then is dead
        private void DeathTick(float dt)
        {
            deathT += dt; down = 1f; jet = 0f; air = 0f;
            if (UnityEngine.Random.value < 0.4f)
                Fx3D.Sparks(chest + UnityEngine.Random.insideUnitSphere * 2f * S, Vector3.up, 6, 9f, Color.white, MePal.Hazard, 0.05f);
            if (UnityEngine.Random.value < 0.3f)
                Fx3D.Steam(chest + UnityEngine.Random.insideUnitSphere * 2f * S, 3, 2.5f * S);
            // After 2.5 s of sparks and steam it counts as dead, and the death ticks stop
            // mattering.
            if (deathT > 2.5f) { dead = true; dying = false; }
        }

        // ---------- move plumbing ----------

        /// <summary>Runs one move step by step with this one as the acting unit. A move that throws ends
        /// there; when it ends outside a death, everything is released and the pose is reset.</summary>
        private IEnumerator Run(IEnumerator move)
        {
            busy = true;
            // A move may yield another routine (yield return Over(...)); that one is stepped in
            // its place until it ends, and then the move goes on.
            var stack = new System.Collections.Generic.Stack<IEnumerator>();
            stack.Push(move);
            while (true)
            {
                bool more;
                // The acting unit is swapped in only for this one step. The finally puts the
                // previous one back even when the move throws.
                UnitRef prev = Combat.Actor; Combat.Actor = u;   // its own kills, not a bystander's
                try
                {
                    // A death is checked before each step, so a move never takes another step
                    // after the death starts.
                    more = !dying && !dead && Combat.Step(stack);
                }
                catch (Exception e)
                {
                    Plugin.WarnOnce("memove", "Mechanoid move error: " + e);
                    more = false;
                }
                finally { Combat.Actor = prev; }
                if (!more) break;
                yield return null;
            }
            // After a death the pose is not reset, so it stays down.
            if (!dying && !dead) { ReleaseAll(); EndMove(); }
        }

        private void EndMove()
        {
            Combat.EndActor(u);
            busy = false; bigMove = false; boosted = false; quad = 0f; headReach = 0f; tipOpen = 0f; throatGlow = 0f; guardUntil = 0f;
            appWant = 0f; appJawWant = 0f; appRoar = 0f; SpinesOff();
            if (blastBeam != null) blastBeam.Off();
            if (mouthBeam != null) mouthBeam.Off(); clashing = false; StormEnd(); headBusy = false; glide = false; lean = 0f;
            crouch = 0f; twist = 0f; weave = 0f; roll = 0f; down = 0f;
            jet = 0f; air = 0f; flip = 0f; chestOpen = 0f; mouthOpen = 0f; tailW = 0f;
            curlW = 0f;
            drill = 0f; downT = 0f;
            for (int i = 0; i < 2; i++) { armW[i] = 0f; footW[i] = 0f; }
            // It waits 0.25 to 0.5 s before it may pick another move.
            nextMoveAt = Time.time + UnityEngine.Random.Range(0.25f, 0.5f);
            // An ultimate ends together with whatever move carried it.
            if (ultOn) UltDone();
        }

        /// <summary>Cuts off whatever it is doing: every coroutine stops, the hitstop ends, the guns go off,
        /// everything held is released and the pose goes back to neutral.</summary>
        private void Interrupt() { StopAllCoroutines(); ScreenFx.EndHitstopNow(); GunsOff(); ReleaseAll(); EndMove(); }

        private IEnumerator Wait(float seconds)
        {
            float t = 0f;
            // A zero or negative time still costs one frame, because the check comes before the
            // first yield.
            while (t < seconds) { t += Time.deltaTime; yield return null; }
        }

        private IEnumerator Over(float seconds, Action<float, float> step)
        {
            float t = 0f;
            while (t < seconds)
            {
                float dt = Time.deltaTime; t += dt;
                // The step gets progress from 0 to 1, and the last call always gets exactly 1.
                // With a zero or negative time no step runs at all.
                step(Mathf.Clamp01(t / seconds), dt);
                yield return null;
            }
        }

        /// <summary>One of <paramref name="count"/> sounds, never the one just played. A negative
        /// <paramref name="previous"/> is a free draw; otherwise the rest are equally likely.</summary>
        private static int PickVariant(int previous, int count)
        {
            // No previous sound means a free pick among all of them.
            if (previous < 0) return cueRandom.Next(count);
            // The range is one short and skips over the previous one. With count 3 and previous 1,
            // a draw of 0 gives 0 and a draw of 1 gives 2. Once previous is set, count must be at
            // least 2.
            int v = cueRandom.Next(count - 1);
            return v < previous ? v : v + 1;
        }

        private void ImpactSound(Vector3 at)
        {
            lastImpact = PickVariant(lastImpact, 3);
            // This relies on the three impact cues sitting next to each other from Impact1 up.
            Sfx.MechSound((MechCue)((int)MechCue.Impact1 + lastImpact), at, 0.85f);
        }
        private void RegularRoar(Vector3 at)
        {
            lastRoar = PickVariant(lastRoar, 2);
            Sfx.MechSound((lastRoar == 0 ? MechCue.Roar1 : MechCue.Roar2), at, 0.85f);
        }

        private void ThrusterAudioTick()
        {
            // It counts as airborne only above 0.7·S, so small hops do not trigger a takeoff.
            bool air = this.air > 0.7f * S;
            // only the takeoff itself, not every rise in thrust
            if (air && !wasAirborne && JetsOk && jet > 0.15f)
                calls.Play(KaijuCue.Takeoff, chest, 2f, 0.85f);
            wasAirborne = air;
            // It starts firing above 0.15 and only stops below 0.03, so a flickering thrust does
            // not retrigger the sound.
            bool firing = JetsOk && jet > (thrusterAudible ? 0.03f : 0.15f);
            // The thruster sound plays once, when firing begins, not every frame.
            if (firing && !thrusterAudible) Sfx.MechSound(MechCue.Thruster, chest, 0.65f);
            thrusterAudible = firing;
        }

        // ----------------------------------------------------- body life

        private void BerserkLife(float dt)
        {
            if (!berserk || dying || dead)
            { beastLean = 0f; beastRoll = 0f; beastTwist = 0f; beastCrouch = 0f; beastJaw = 0f; beastAirWas = air; return; }
            float t = Time.time;
            // Example: bodySpeed 4·S gives 0.5, and being busy adds 0.6, capped at 1.
            float strain = Mathf.Clamp01(bodySpeed / (8f * S) + (busy ? 0.6f : 0f));
            // The breath phase runs at 2.4 rad/s when calm and 5.2 rad/s at full strain.
            beastBreath += dt * Mathf.Lerp(2.4f, 5.2f, strain);
            float breath = Mathf.Sin(beastBreath);
            // The body breathes, faster and deeper under strain: the lean and crouch follow the breath.
            beastLean = breath * Mathf.Lerp(2.5f, 4.5f, strain);
            beastCrouch = -breath * 0.08f;
            beastJaw = headBusy ? 0f : 0.10f + 0.14f * Mathf.Max(0f, breath) + 0.06f * strain;   // the face tells it, too
            beastRoll = 0f; beastTwist = 0f;
            if (quadNow > 0.5f)
            {
                // the gait phase advances with the speed it is actually covering ground at
                beastGallop += dt * Mathf.Clamp(bodySpeed / (2.6f * S), 0.5f, 9f);
                beastLean += Mathf.Sin(beastGallop) * 9f;
                beastCrouch += Mathf.Cos(beastGallop) * 0.28f;
                // Half the gallop frequency, so the roll swings once every two strides.
                beastRoll = Mathf.Sin(beastGallop * 0.5f) * 5f;
            }
            else if (!busy)
            {
                // stand is 1 at rest and falls to 0 at 3·S speed.
                float stand = 1f - Mathf.Clamp01(bodySpeed / (3f * S));
                beastRoll = swayNow * 6f;                  // weight going foot to foot
                beastTwist = -swayNow * 9f + Mathf.Sin(t * 1.1f) * 4f * stand;
                beastLean += 4f * stand;                   // standing still, it leans on its own feet
                // A chance of 0.5·dt per frame comes to about one twitch every two seconds,
                // whatever the frame rate.
                if (UnityEngine.Random.value < 0.5f * dt)
                {
                    // now and then a twitch
                    spasmYaw += UnityEngine.Random.Range(-7f, 7f);
                    spasmHead += UnityEngine.Random.insideUnitSphere * 0.08f;
                }
            }
            // a landing from height is felt in the spring
            if (beastAirWas > 1.2f * S && air < 0.25f * S) { sagVel -= 2.6f * S; spasmPitch += 4f; }
            beastAirWas = air;
        }

        // The gallop, aimed: the whole host turns for the target and runs at it, speeding up as it goes,
        // until it is close enough or the time runs out.
        private IEnumerator QuadRush(UnitRef t, float stop, float most, float speed)
        {
            float tt = 0f; float v = 0f;
            headBusy = true;
            while (tt < most && t.unit != null && !t.Dead)
            {
                float dt = Time.deltaTime; tt += dt;
                // It reaches full speed in 0.4 s, whatever that speed is.
                v = Mathf.MoveTowards(v, speed, speed * 2.5f * dt);
                Gallop(Foot(t), v, dt);
                headLook = Aim(t);
                // The distance is checked after the step, so it always takes at least one stride.
                if (Hydra.Flat(Foot(t), pos) <= stop) break;
                yield return null;
            }
        }

        private void Gallop(Vector3 goal, float speed, float dt)
        {
            Vector3 to = goal - pos; to.y = 0f;
            float d = to.magnitude;
            if (d > 0.05f)
            {
                // It aims at the goal with a ±9° wobble and turns at most 260°/s, so it runs along
                // an arc rather than snapping round.
                yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg + Mathf.Sin(Time.time * 7.3f) * 9f, 260f * dt);
                // It moves along its current facing, never more than the distance left, so it does
                // not overshoot the goal.
                MoveBy(fwd * Mathf.Min(d, speed * dt), false);
            }
            quad = 1f;
            crouch = 0.2f;           // a run is pressed down tight
            lean = 8f;
            if (UnityEngine.Random.value < 0.06f) { spasmRoll = UnityEngine.Random.Range(-9f, 9f); sagVel -= 1.2f * S; }
            Rush(fwd, 7f);
            if (UnityEngine.Random.value < 0.25f) Ghost(0.25f, Pal.A(MePal.Rage, 0.28f));
            if (UnityEngine.Random.value < 0.3f) Fx3D.DustPuff(OnGround(pos - fwd * (2f * S)) + Vector3.up * 0.3f, 2f * S * Titans.Smoke + 0.5f);
        }

        // two or three blows in a row, boosted: arms alternating, a kick, or a bite to finish
        private IEnumerator BerserkCombo(UnitRef t)
        {
            int n = UnityEngine.Random.value < 0.5f ? 2 : 3;
            for (int k = 0; k < n && t.unit != null && !t.Dead; k++)
            {
                boosted = true;
                IEnumerator move;
                int arm = PickArm(t);
                // A kick needs both legs.
                int leg = LegOk(0) && LegOk(1) ? PickLeg() : -1;
                float pick = UnityEngine.Random.value;
                if (k == n - 1 && HeadOk && pick < 0.45f) move = Bite(t);
                else if (arm >= 0 && pick < 0.8f)
                    move = ArmStrike(k % 2 == 0 ? arm : ArmOk(1 - arm) ? 1 - arm : arm, t, UnityEngine.Random.value < 0.4f, 1.3f);
                else if (leg >= 0) move = Kick(leg, t);
                else move = Bite(t);
                // Yielded whole, so Run also steps the timed phases the blow itself yields.
                yield return move;
                // The reach is 12·S against a giant and 8·S otherwise.
                if (Hydra.Flat(Foot(t), pos) > (t.Giant ? 12f : 8f) * S) break;   // out of reach, the combo ends
            }
            boosted = false;
            nextStrikeAt = Time.time + 0.5f;
        }

        // the middle of the small foes within r of the point, or the point itself when there are none
        private Vector3 SmallKnot(Vector3 around, float r)
        {
            Vector3 sum = Vector3.zero;
            int n = 0;
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef f = foes[i];
                // Titans, held units and the dead are left out of the middle.
                if (f.unit == null || f.Dead || IsTitan(f) || carry.Contains(f) || Hydra.Flat(f.Center, around) > r) continue;
                sum += f.Center;
                n++;
            }
            // With none found it returns the point itself, never a zero division.
            return n > 0 ? sum / n : around;
        }

        private IEnumerator LightSpines(float each, Func<Vector3> aim)
        {
            headBusy = true;
            for (int i = 0; i < 8; i++)
            {
                spineLit[i] = 1f;
                // each spine flares as it comes up
                Fx.Star(spineTip[i], 1.6f * S, MePal.RageHot, 0.1f);
                Fx3D.Flash(spineTip[i], MePal.Rage, 9f * S, 3f, 0.12f);
                float tt = 0f;
                while (tt < each)
                {
                    float dt = Time.deltaTime; tt += dt;
                    Vector3 look = aim();
                    TurnTo(look, 120f, dt); headLook = look;
                    // k climbs from 0 to 1 across all eight spines. Halfway through spine 3 it is
                    // 3.5/8, about 0.44.
                    float k = (i + tt / each) / 8f;
                    crouch = 0.5f * k; lean = 6f * k;
                    // it wires each one to the next as it comes up
                    if (i > 0 && UnityEngine.Random.value < 0.5f) Zap(spineTip[i - 1], spineTip[i], 0.12f * S, 0.06f, MePal.Rage);
                    if (UnityEngine.Random.value < 0.5f)
                    {
                        // The lines mostly come from level or above, since the upward part is
                        // flattened and never points down. They start 6 to 12·S out.
                        Vector3 off = UnityEngine.Random.onUnitSphere; off.y = Mathf.Abs(off.y) * 0.4f;
                        Vector3 s = chest + off.normalized * UnityEngine.Random.Range(6f, 12f) * S;
                        Fx.Line(s, Vector3.Lerp(s, chest, 0.35f), 0.08f * S, Pal.A(MePal.Rage, 0.5f), 0.14f, true);
                    }
                    yield return null;
                }
            }
        }

        private void SpinesOff()
        {
            for (int i = 0; i < 8; i++) spineLit[i] = 0f;
        }

        /// <summary>The blast goes off at the given point, in the air or on the ground: light, fire and
        /// rings, and on the ground cracks, scorch and a ring of thrown slabs. A unit hit directly takes its
        /// share, and the blast wall carries it outward to the rest.</summary>
        private void BlastDetonate(Vector3 at, UnitRef direct, bool inAir)
        {
            Sfx.MechSound(MechCue.BeamImpact, at, 1f);
            // A ground blast is centred 2·S above the ground. An air blast is centred at the point
            // itself.
            Vector3 g = OnGround(at), c = inAir ? at : g + Vector3.up * 2f * S;
            ScreenFx.Hitstop(.1f, .05f); ScreenFx.Shake(3.2f, 1f);
            Fx.Star(c, 18f * S, Color.white, 0.18f);
            Fx3D.Flash(c, MePal.Rage, 80f * S, 9f, 0.45f);
            Fx3D.Fireball(c, 5.5f * S, false);
            for (int i = 0; i < 6; i++)
            {
                Fx3D.Fireball(c + UnityEngine.Random.insideUnitSphere * 5f * S, UnityEngine.Random.Range(2f, 3.8f) * S, false);
                // The rings widen with each step: the first reaches 10·S and the sixth 32.5·S.
                Fx.Ring(c, UnityEngine.Random.rotation, 1f * S, 10f * S + 4.5f * S * i,
                        0.4f + 0.1f * i, Pal.A(i % 2 == 0 ? MePal.RageHot : MePal.Crimson, 0.85f), true, i > 0);
            }
            for (int i = 0; i < 16; i++)
            {
                Vector3 dr = UnityEngine.Random.onUnitSphere;
                Fx.Line(c, c + dr * UnityEngine.Random.Range(9f, 20f) * S, 0.3f * S, MePal.RageHot, 0.16f, true);
                if (i % 2 == 0) Zap(c, c + dr * UnityEngine.Random.Range(8f, 16f) * S, 0.25f * S, 0.25f, MePal.Rage);
            }
            Fx3D.Sparks(c, Vector3.up, 34, 24f, new Color(1f, .7f, .6f), MePal.Rage, 0.08f);
            Fx3D.Embers(c, 34, 7 * S, false);
            if (!inAir)
            {
                Fx.GroundCrack(g, Vector3.up, 18f * S, true, false, false);
                Fx.Scorch(g, Vector3.up, 16f * S);
                Fx.Debris(g, 34, 20f);
                // a ring of slabs blown outward
                for (int i = 0; i < 12; i++)
                {
                    // Twelve slabs spaced 30° apart, each nudged by up to 0.3 rad.
                    float ang = i * Mathf.PI / 6f + UnityEngine.Random.value * 0.3f;
                    Vector3 d = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                    HyRock.Launch(this, g + d * 2f * S + Vector3.up, d * UnityEngine.Random.Range(10f, 24f)
                        + Vector3.up * UnityEngine.Random.Range(14f, 28f), UnityEngine.Random.Range(0.6f, 1.8f) * S, 0f);
                }
            }
            if (direct != null && direct.unit != null && !direct.Dead)
            {
                // a Titan loses a share and is knocked down; anything else takes a heavy hit
                if (IsTitan(direct)) { Share(direct, 0.15f); Floor(direct, Foot(direct) - pos, 10f); }
                else Hurt(direct, 0.15f * direct.MaxHealth + 600f, Vector3.zero);
            }
            MeBlastWall.Launch(this, g, c, 100f * S, foes, direct);
        }

        private void ClawQuake(Vector3 g, Vector3 dir, float k)
        {
            Thud(g, 3f * k); SlamFx(g, dir);
            Fx3D.DustBlast(g, 6f * S * k);
            Fx.Debris(g, (int)(30f * k * 1), 18f);
            for (int i = 0; i < 3; i++)
                Fx.Ring(g + Vector3.up * 0.4f, Fx.Rot(Vector3.up, Vector3.forward), (1f + i) * S,
                    (14f + 6f * i) * S * k, 0.35f + 0.1f * i, Pal.A(i == 1 ? MePal.Rage : Color.white, 0.7f - .15f * i), true, true);
            Fx3D.Flash(g, MePal.Rage, 30f * S, 4f, 0.25f);
            for (int i = 0; i < 8; i++)
                HyRock.Launch(this, g + Vector3.up * .5f, UnityEngine.Random.onUnitSphere * 9f + Vector3.up * UnityEngine.Random.Range(12f, 20f), UnityEngine.Random.Range(.5f, 1.3f) * S, 100f);
            ScreenFx.Shake(2.6f * k, .6f); ScreenFx.Hitstop(.1f, .05f);
        }

        // how many legs are gone
        private int LegsLost => (gone[4] ? 1 : 0) + (gone[5] ? 1 : 0);
        private int CrutchArm
        {   // one leg left → the arm on the side that props it, while that arm is still there
            // With part 4 still standing the arm is side 1 (part 3). With part 5 standing it is
            // side 0 (part 2). It gives -1 when neither or both legs are lost, or that arm is
            // gone.
            get { if (LegsLost != 1) return -1; int side = !gone[4] ? 1 : 0; return !gone[2 + side] ? side : -1; }
        }
        // A slab of armour, its bottom and top sized apart; the bottom and front are shaded darker.
        private static void Block(MB mb, Vector3 c, Vector2 hb, Vector2 ht, float h, Color top, Color side)
        {
            mb.Begin();
            // The slab is centred on c vertically, half above and half below.
            float y0 = -h * 0.5f, y1 = h * 0.5f;
            Vector3 p0 = c + new Vector3(-hb.x, y0, -hb.y), p1 = c + new Vector3(hb.x, y0, -hb.y),
                    p2 = c + new Vector3(hb.x, y0, hb.y), p3 = c + new Vector3(-hb.x, y0, hb.y);
            Vector3 q0 = c + new Vector3(-ht.x, y1, -ht.y), q1 = c + new Vector3(ht.x, y1, -ht.y),
                    q2 = c + new Vector3(ht.x, y1, ht.y), q3 = c + new Vector3(-ht.x, y1, ht.y);
            // The darker colour, 85% of the side colour, goes on the bottom and the face toward
            // -z.
            Color deep = MB.Mul(side, 0.85f);
            mb.QuadF(q0, q1, q2, q3, top, top);
            mb.QuadF(p3, p2, p1, p0, deep, deep);
            mb.QuadF(p0, p1, q1, q0, deep, deep);
            mb.QuadF(p1, p2, q2, q1, side, side); mb.QuadF(p2, p3, q3, q2, side, side);
            mb.QuadF(p3, p0, q0, q3, side, side);
            mb.End(true);
        }
        private static void Box(MB mb, Vector3 c, Vector3 half, Color top, Color side)
            => Block(mb, c, new Vector2(half.x, half.z), new Vector2(half.x, half.z), half.y * 2f, top, side);
        private static void BoxR(MB mb, Vector3 c, Vector3 half, Quaternion rot, Color top, Color side)
        {
            Matrix4x4 keep = mb.xf;
            // The transform is composed onto the current one and restored after, so nested
            // placements keep their parent.
            mb.xf = keep * Matrix4x4.TRS(c, rot, Vector3.one);
            Box(mb, Vector3.zero, half, top, side);
            mb.xf = keep;
        }
        private static void Drum(MB mb, Vector3 at, Quaternion rot, float len, float r0, float r1, Color col)
        {
            Matrix4x4 keep = mb.xf;
            mb.xf = keep * Matrix4x4.TRS(at, rot, Vector3.one);
            Hydra.Loft(mb, new[] { 0f, len }, new[] { r0, r1 }, new[] { r0, r1 }, new[] { r0, r1 }, col, col, MB.Mul(col, 0.8f), 8);
            mb.xf = keep;
        }

        private static Mesh TorsoMesh()
        {
            MB mb = new MB();
            // the lower hull
            Block(mb, new Vector3(0f, .45f, 0f), new Vector2(.8f, .65f), new Vector2(1.05f, .8f), .9f, MePal.HullDark, MePal.HullDark);
            Matrix4x4 keep = mb.xf;
            // The breast parts are placed in this raised, tilted frame, and the earlier transform
            // is restored after.
            mb.xf = Matrix4x4.TRS(ChestAt, Quaternion.Euler(14f, 0, 0), Vector3.one);     // breast raised and tilted
            Block(mb, Vector3.zero, new Vector2(1.25f, .9f), new Vector2(1.85f, 1.15f), 2.2f, MePal.Hull, MePal.Hull);
            Box(mb, new Vector3(0f, .2f, 1.0f), new Vector3(1.25f, .7f, .05f), MePal.Joint, MePal.Joint);   // door seam
            Box(mb, new Vector3(0f, 1.0f, 1.13f), new Vector3(1.5f, .07f, .06f), MePal.Hazard, MePal.Hazard);
            mb.xf = keep;
            // plates and joints on either side
            for (int s = 0; s < 2; s++)
            {
                float sg = s == 0 ? -1f : 1f;
                BoxR(mb, new Vector3(sg * 2.15f, 2.75f, .2f), new Vector3(.8f, .45f, .95f), Quaternion.Euler(0f, 0, sg * -14f), MePal.Plate, MePal.Hull);
                BoxR(mb, new Vector3(sg * 2.2f, 2.5f, 1.12f), new Vector3(.7f, .08f, .05f), Quaternion.Euler(0f, 0, sg * -14f), MePal.Hazard, MePal.Hazard);
                Drum(mb, new Vector3(sg * 1.6f, 2.2f, .2f), Quaternion.Euler(0f, sg * 90f, 0f), .6f, .5f, .45f, MePal.Joint);
            }
            // the top block
            Block(mb, new Vector3(0f, 2.95f, .65f), new Vector2(.85f, .6f), new Vector2(.65f, .5f), .45f, MePal.HullDark, MePal.HullDark);
            return mb.ToMesh("tae_me_torso");
        }
        private static Mesh DoorMesh(float sg)
        {
            MB mb = new MB();
            Box(mb, new Vector3(-sg * 0.64f, 0f, .06f), new Vector3(.62f, .72f, .06f), MePal.Plate, MePal.Plate);
            Box(mb, new Vector3(-sg * 0.64f, 0f, .13f), new Vector3(.35f, .1f, .02f), MePal.Glow, MePal.Glow);
            Box(mb, new Vector3(-sg * 0.64f, -.5f, .13f), new Vector3(.5f, .05f, .02f), MePal.Hazard, MePal.Hazard);
            return mb.ToMesh("tae_me_door");
        }
        private static Mesh PackMesh()
        {
            MB mb = new MB();
            Block(mb, new Vector3(0f, 2.15f, -1.25f), new Vector2(1.1f, .55f), new Vector2(1.25f, .65f), 2.2f, MePal.Hull, MePal.HullDark);
            Box(mb, new Vector3(0f, 2.9f, -1.92f), new Vector3(1.0f, .08f, .04f), MePal.Hazard, MePal.Hazard);
            for (int s = 0; s < 2; s++)
            {
                float sg = s == 0 ? -1f : 1f;
                Drum(mb, new Vector3(sg * .65f, 1.2f, -1.4f), Quaternion.Euler(90f, 0, 0), .9f, .38f, .55f, MePal.Barrel);   // magazines
                Drum(mb, new Vector3(sg * .65f, 1.95f, -1.4f), Quaternion.Euler(90f, 0, 0), .12f, .6f, .6f, MePal.Glow);      // glowing rims
                Drum(mb, new Vector3(sg * .85f, 3.25f, -1.25f), Quaternion.Euler(-90f, 0, 0), .25f, .55f, .5f, MePal.Joint); // stacks
            }
            return mb.ToMesh("tae_me_pack");
        }
    }
}
