/*
 * Runs a giant creature that rides on a host game unit. Update wraps Tick, which only tracks the
 * host body before battle; once battle starts it syncs health, regenerates, rescans foes, picks
 * moves, walks and pushes, then updates pose and bars. Damage arrives through OnIncomingDamage, or
 * through a health-drop check when the hook is absent, and goes to TakeHit. TakeHit scales the
 * blow and may start counter, brace, stagger or topple coroutines, or call BeginDeath at zero.
 * Every move coroutine is wrapped by Run, which holds busy and hands off to EndMove. FixedUpdate
 * pulls the host rigidbodies toward the creature and carries held units.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Behemoth : MonoBehaviour, IKaiju
    {
        /// <summary>
        /// Rebuilds the shared foes list at most every 0.2 s of game time, keeping only live
        /// enemies other than the host itself. Nearest, CountIn, Gather, Knot, FoeAt and Shove all
        /// read this list.
        /// </summary>
        private void RefreshFoes()
        {
            if (Time.time < cacheT) return; cacheT = Time.time + 0.2f;
            foes.Clear();
            var all = Game.Units;
            // With S = 1, a small foe at 10 and a big one in reach at 30 picks the big one, since
            // 30 < 70 and 30 < 10·3+12 = 42. If the big one is at 50 instead, it passes 50 < 70
            // but fails 50 < 42, so the small foe is targeted.
            float near = float.MaxValue, nearGiant = float.MaxValue;
            UnitRef nearRef = null, nearGiantRef = null;
            for (int i = 0; i < all.Count; i++)
            {
                var t = all[i];
                if (t == null || t == u || t.unit == null || !u.IsEnemyOf(t) || t.Dead) continue;
                foes.Add(t);
                float d = Flat(Foot(t), pos);
                if (d < near) { near = d; nearRef = t; }
                if (Big(t) && InReach(t) && d < nearGiant) { nearGiant = d; nearGiantRef = t; }
            }
            // A big foe in reach is a different fight than ordinary stomping — when one is close,
            // turn into it rather than waltzing off to the nearest small one.
            if (nearGiantRef != null && nearGiant < 70f * S && (nearRef == nearGiantRef || nearGiant < near * 3f + 12f * S))
            { target = nearGiantRef; giantStyle = true; }
            else { target = nearRef; giantStyle = false; }
            // With no target, focus falls back to a point 20 units straight ahead.
            focus = target != null ? Aim(target) : pos + fwd * 20f;
        }

        /// <summary>
        /// Flat distance from each foot, strict less-than, so a foe exactly at maxDist is not
        /// returned. Returns null when nothing is closer, and dead foes are not skipped here.
        /// </summary>
        private UnitRef Nearest(Vector3 c, float maxDist)
        {
            UnitRef best = null; float bestD = maxDist;
            for (int i = 0; i < foes.Count; i++)
            {
                var f = foes[i]; if (f.unit == null) continue;
                float d = Flat(Foot(f), c);
                if (d < bestD) { bestD = d; best = f; }
            }
            return best;
        }

        /// <summary>
        /// Counts non-Titan foes whose Center (not foot) lies within radius, inclusive, on flat
        /// distance.
        /// </summary>
        private int CountIn(Vector3 c, float radius)
        {
            int n = 0;
            for (int i = 0; i < foes.Count; i++) if (foes[i].unit != null && !Titan(foes[i]) && Flat(foes[i].Center, c) <= radius) n++;
            return n;
        }

        /// <summary>
        /// Always returns the same tmp list, cleared first, so a caller must finish with it before
        /// calling Gather again. Titans get 3·S of extra reach.
        /// </summary>
        private List<UnitRef> Gather(Vector3 c, float radius)
        {
            tmp.Clear();
            for (int i = 0; i < foes.Count; i++)
            {
                var f = foes[i]; if (f.unit == null || f.Dead) continue;
                if (Flat(Foot(f), c) <= radius + (Titan(f) ? 3f * S : 0f)) tmp.Add(f);
            }
            return tmp;
        }

        // Where a pileup is thickest — it orders on the biggest knot, not the nearest face.
        private Vector3 Knot(Vector3 near, float within, out int size)
        {
            // With no foe within range, near comes back unchanged with size 0.
            Vector3 best = near; size = 0;
            for (int i = 0; i < foes.Count; i++)
            {
                var f = foes[i]; if (f.unit == null || Flat(f.Center, near) > within) continue;
                // Each candidate is scored by how many non-Titan foes sit within 5·S of its
                // center. Strict > keeps the first candidate on ties.
                int n = CountIn(f.Center, 5f * S);
                if (n > size) { size = n; best = f.Center; }
            }
            return best;
        }

        // ---- Damage ----

        public void Hurt(UnitRef t, float dmg, Vector3 vel)
        {
            // Ordinary hits land at 60% and ray hits at 130%, then ApplyDamage multiplies by the
            // config factor. For example, 100 through Hurt with BeDamage 1.5 deals 100·0.6·1.5 =
            // 90.
            ApplyDamage(t, dmg * 0.6f, vel);
        }

        internal void HurtRay(UnitRef t, float dmg, Vector3 vel)
        {
            ApplyDamage(t, dmg * 1.3f, vel);
        }

        /// <summary>
        /// Dead or missing targets are ignored. The hit direction is the normalized velocity, or
        /// straight down when the velocity is near zero. A negative config factor is clamped to
        /// zero damage, and only non-Titans are pushed, scaled by Hydra.Weight.
        /// </summary>
        private void ApplyDamage(UnitRef t, float dmg, Vector3 vel)
        {
            if (t == null || t.unit == null || t.Dead) return;
            Vector3 d = vel.sqrMagnitude > 0.0001f ? vel.normalized : Vector3.down;
            if (dmg > 0f)
                t.Damage(dmg * Mathf.Max(0f, Plugin.BeDamage.Value), d, u);
            if (vel.sqrMagnitude > 0.0001f && !Titan(t))
                t.Push(vel * Hydra.Weight(t));
        }

        /// <summary>
        /// Returns the first foe in list order, not the nearest, whose aim point is within pad plus
        /// 0.45 of its size from c. The distance is full 3D, and foes already in skip are passed
        /// over.
        /// </summary>
        public UnitRef FoeAt(Vector3 c, float pad, List<UnitRef> skip)
        {
            for (int i = 0; i < foes.Count; i++)
            {
                var f = foes[i]; if (f.unit == null || f.Dead) continue;
                if (skip != null && skip.Contains(f)) continue;
                if ((Aim(f) - c).magnitude < pad + 0.45f * FoeSize(f)) return f;
            }
            return null;
        }

        /// <summary>
        /// For hp 1000 against a foe with 1300 health: 1300/(1300+1300) = 0.5. The result is always
        /// clamped to 0.2–0.85, and their health is floored at 1 so the divisor is never zero.
        /// </summary>
        private float Odds(UnitRef t)
        {
            float their = Mathf.Max(1f, t.Health);
            return Mathf.Clamp(hp * 1.3f / (hp * 1.3f + their), 0.2f, 0.85f);
        }

        // ---- Helpers ----

        private void Roar(float volume)
        {
            // Volume at 0.75 or above plays the roar with its last argument scaled from volume and
            // clamped to 0.6–1; quieter calls play the growl. The shake always scales with volume.
            if (volume >= 0.75f) calls.Play(KaijuCue.GodzillaRoar, headPos, 2.2f, Mathf.Clamp(0.6f + 0.3f * volume, 0.6f, 1f));
            else calls.Play(KaijuCue.GodzillaGrowl, headPos, 2.5f, 0.75f);
            ScreenFx.Shake(0.4f * volume, 0.5f);
        }

        /// <summary>
        /// Refuses if this creature already owns a slow, if timeScale is already under 0.9, or
        /// during ClashCinema. slowMine records the exact scale set here, and the end time is in
        /// unscaled time because scaled time is what gets slowed.
        /// </summary>
        private void SlowTime(float factor, float seconds)
        {
            if (slowMine > 0f || Time.timeScale < 0.9f || ClashCinema.Active) return;
            slowPrev = Time.timeScale; slowMine = slowPrev * factor;
            Time.timeScale = slowMine;
            slowEnd = Time.unscaledTime + seconds;
        }

        /// <summary>
        /// timeScale is put back only if it still equals our own slow within 0.002, so a scale
        /// changed meanwhile by something else is left alone. slowMine = -1 marks that no slow is
        /// owned.
        /// </summary>
        private void RestoreTime()
        {
            if (slowMine > 0f)
            {
                // The slow is over — let whatever was hitstopping run at normal time again.
                ScreenFx.EndHitstopNow();
                if (Mathf.Abs(Time.timeScale - slowMine) < 0.002f) Time.timeScale = slowPrev;
            }
            slowMine = -1f;
        }

        // ---- Per-frame brain ----

        private void Update()
        {
            if (!inited) return;
            // Titans.Viewer points at this host only for the length of Tick and is cleared in
            // finally. Exceptions are logged once per key and swallowed, so the next frame still
            // runs.
            Titans.Viewer = u;
            try { Tick(Time.deltaTime); }
            catch (Exception e) { Plugin.WarnOnce("betick", "Behemoth error: " + e); }
            finally { Titans.Viewer = null; }
        }

        private void Tick(float dt)
        {
            // The component removes itself once its host is gone.
            if (u == null || u.unit == null) { Destroy(this); return; }
            // Checked before the dt guard, so a slow still ends on frames where deltaTime is zero.
            if (slowMine > 0f && Time.unscaledTime >= slowEnd) RestoreTime();
            if (dt <= 0f || root == null) return;
            // HideHost is retried every 0.25 s of real time, up to 40 tries.
            if (hideTries < 40 && Time.unscaledTime >= hideT)
            {
                hideT = Time.unscaledTime + 0.25f; hideTries++;
                HideHost();
            }

            if (!Game.BattleRunning && !started)
            {
                // Pre-fight: never touch the host's Health.
                // Only keep an eye on the real body so the prop follows it.
                var pb = u.Center;
                // Before battle, pos just follows the host. Recording lastHealth here keeps the
                // first in-battle frame from seeing a false health drop.
                pos = pb; terrain.Reset(); nav.Reset();
                groundY = Fx.Ground(pb + Vector3.up * 2f).y;
                lastHealth = u.Health;
                UpdatePose(dt);
                UpdateBars();
                return;
            }
            // Runs once, on the first battle frame: the first move is delayed 1.5 s, the ray
            // starts a quarter charged, and the body turns to face focus if it is more than 1 unit
            // away.
            if (!started)
            {
                started = true;
                nextMoveAt = Time.time + 1.5f;
                rayCharge = 0.25f;
                RefreshFoes();
                var d0 = focus - pos;
                if (d0.sqrMagnitude > 1f) yaw = Mathf.Atan2(d0.x, d0.z) * Mathf.Rad2Deg;
                Roar(1f);
            }
            // Once dying or dead, only the death animation, pose and bars advance.
            if (dead || dying) { if (dying) DeathTick(dt); UpdatePose(dt); UpdateBars(); return; }
            if (u.Dead) { BeginDeath(); return; }
            // Used when the damage hook is not installed. Any fall in host Health over 0.5 since
            // the last frame is treated as a hit with no attacker.
            if (!Plugin.DamageHooked)
            {
                float drop = lastHealth - u.Health;
                if (drop > 0.5f) TakeHit(drop, null);
            }
            // TakeHit above may have begun the death.
            if (dying) return;

            // A seize ends on its own after 0.6 s, calling SeizeDrop with 5% of maxHp, and a
            // hold-down releases after 0.8 s.
            if (seized && !falling && Time.time - seizedAt > 0.6f) SeizeDrop(0.05f * maxHp, 1f);
            if (heldDown && Time.time - heldAt > 0.8f) HoldRelease(true);
            DirectTick();
            // zeroFor persists between frames by ref, and StuckAtNothing can force hp to zero.
            if (KaijuOps.StuckAtNothing(ref zeroFor, hp, maxHp, rising || risePending, dt)) hp = 0f;
            if (hp <= 0f) { BeginDeath(); return; }

            if (Game.BattleRunning)
            {
                regenElapsed += dt;
                // The loop catches up over long frames. With maxHp 2000, hp gains 100 every 2 s of
                // battle, capped at maxHp.
                while (regenElapsed >= 2f) { regenElapsed -= 2f; hp = Mathf.Min(maxHp, hp + maxHp * 0.05f); }
            }
            // Keep the game's own bar roughly tracking real health so anything reading it is sane.
            if (Mathf.Abs(u.Health - hp) > 0.5f) u.Health = hp;
            // Read by the health-drop fallback on the next frame, after the host bar has been
            // synced to hp.
            lastHealth = hp;

            RefreshFoes();
            LifeTick(dt);
            RegenTick(dt);

            // The biped weight eases over 0.6 s toward 0 while quad or Hobbled; wQ is its
            // complement, so the two always sum to 1.
            float xk = dt / 0.6f;
            wB = Mathf.MoveTowards(wB, quad || Hobbled ? 0f : 1f, xk);
            wQ = 1f - wB;
            // alt approaches altWant exponentially at altRate and snaps to 0 below 0.02 when
            // landing, so it never hovers just above the ground.
            alt = Mathf.Lerp(alt, altWant, 1f - Mathf.Exp(-altRate * dt));
            if (alt < 0.02f && altWant <= 0f) alt = 0f;

            // The brain acts only when no move coroutine is running. busy is rechecked after each
            // step because Think, TemperTick or Roam may start one.
            if (!busy)
            {
                if (Game.BattleRunning && !TryChargeClash() && Time.time >= nextMoveAt) Think();
                if (!busy) TemperTick(dt);
                if (!busy) Roam(dt);
                if (!busy) pos = Titans.Apart(u, pos, 3.6f * S, dt);
            }
            // Shoving, heave, pose and bars run even during moves.
            Shove();
            HeaveTick(dt);
            UpdatePose(dt);
            UpdateBars();
        }

        /// <summary>
        /// hurtT counts down, recent damage drains at 5% of maxHp per second, and heat drains one
        /// unit every 9 s.
        /// </summary>
        private void LifeTick(float dt)
        {
            if (hurtT > 0f) hurtT -= dt;
            recent = Mathf.Max(0f, recent - 0.05f * maxHp * dt);
            if (heat > 0f) heat = Mathf.Max(0f, heat - dt / 9f);
            SpiralTick(dt);
            UltTick(dt);
            SteamTick(dt);

            // The ray recharges, faster when hurt; a star flashes above the chest once it's full.
            if (rayCharge < 1f)
            {
                // Base fill time is the config value floored at 5 s, up to 1.8× faster at zero hp,
                // times SpineK. For example, at config 10 and half health the rate is 0.1·1.4 =
                // 0.14/s, about 7 s from empty with SpineK 1. The star fires only on the frame the
                // charge reaches full.
                rayCharge = Mathf.Min(1f, rayCharge + dt / Mathf.Max(5f, Plugin.BeRayCharge.Value) * (1f + 0.8f * (1f - hp / maxHp)) * SpineK);
                if (rayCharge >= 1f) Fx.Star(chest + dorsal * (2f * S), 2.4f * S, BePal.RayCore, 0.16f);
            }

            // Ground effects are throttled to every 0.12 s and happen only near the ground while
            // moving faster than 3·S or turning faster than 50°/s, using tailPts[12] as the
            // contact point.
            envT -= dt;
            if (envT > 0f) return;
            envT = 0.12f;
            // Stomp footprints and crush debris.
            if (alt < S)
            {
                if (bodySpeed > 3f * S || Mathf.Abs(yawVel) > 50f)
                {
                    var foot = OnGround(tailPts[12]);
                    Fx3D.DustPuff(foot + Vector3.up * 0.2f, 1.2f * S);
                    Fx.Blast(foot, 2.4f * S, 3f);
                }
            }
        }


        /// <summary>
        /// More than S above the ground, any point counts as standable.
        /// </summary>
        private bool CanStand(Vector3 p)
        {
            if (alt > S) return true;
            return KaijuTerrain.Standable(p, groundY, S);
        }

        /// <summary>
        /// Returns true only once within stop distance; turning in place, being blocked and taking
        /// a step all return false. stride is zeroed first and set only when a step is taken.
        /// </summary>
        private bool MoveToward(Vector3 target, float speed, float stop, float dt, float turnRate)
        {
            var toT = target - pos; toT.y = 0f;
            float dist = toT.magnitude;
            stride = Vector3.zero;

            // The nav steers around walls and ridges.
            bool nav_on = speed > 0.01f && dist > stop && alt <= S;
            // Nav steering applies only while moving, outside stop distance and near the ground.
            // The terrain flags below are rewritten on every call, so they never carry over from
            // an earlier move.
            if (nav_on) { toT = nav.Steer(pos, groundY, target, stop, S, speed) - pos; toT.y = 0f; }
            // The nav picks the way: drop, pass through or climb when that's how it stays on
            // the way to the target.
            terrain.AllowDrop = nav_on && nav.AllowDrop;
            terrain.Ghost = nav_on && nav.Ghost;
            terrain.Climb = nav_on && nav.ClimbNow(terrain.Climbing);

            float planarSteer = toT.magnitude;
            // Yaw only changes when the steer vector is longer than 0.5.
            if (planarSteer > 0.5f)
                yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(toT.x, toT.z) * Mathf.Rad2Deg, turnRate * dt);
            // Braking runs at twice the 6.5·S/s acceleration.
            if (dist <= stop)
            {
                curSpeed = Mathf.MoveTowards(curSpeed, 0f, 2f * (6.5f * S) * dt);
                return true;
            }
            Vector3 fcur = Quaternion.Euler(0, yaw, 0) * Vector3.forward;
            // When the heading is off by more than about 72° (dot < 0.3), it brakes and turns in
            // place instead of walking sideways.
            if (planarSteer > 0.01f && Vector3.Dot(fcur, toT / planarSteer) < 0.3f)
            {
                curSpeed = Mathf.MoveTowards(curSpeed, 0f, 2f * (6.5f * S) * dt);
                if (nav_on) nav.Turning(dt);
                return false;
            }

            // Speed eases toward the target: it stomps up to pace and brakes in before a turn.
            curSpeed = Mathf.MoveTowards(Mathf.Min(curSpeed, speed + 4f * S), speed, 6.5f * S * dt);
            // Speed is first clamped to speed + 4·S and then eased at 6.5·S/s. The step is capped
            // at the remaining distance, so it never overshoots.
            float step = Mathf.Min(curSpeed * dt, dist);
            Vector3 f = Quaternion.Euler(0, yaw, 0) * Vector3.forward;
            Vector3 next = pos + f * step;
            // The probe sits 2·S beyond the next step unless terrain is Loose. When blocked, it
            // brakes and reports the block to nav.
            if (!terrain.Loose && !CanStand(next + f * (2f * S)))
            {
                curSpeed = Mathf.MoveTowards(curSpeed, 0f, 2f * (6.5f * S) * dt);
                if (nav_on) nav.Blocked();
                return false;
            }
            // Only x and z move here; pos.y is kept.
            pos = new Vector3(next.x, pos.y, next.z);
            stride = f * (0.9f * S);
            return false;
        }

        private void Face(Vector3 at, float rate, float dt)
        {
            var to = at - pos; to.y = 0f;
            // Targets within 0.5 units are ignored, so yaw does not spin on a near-zero vector.
            if (to.sqrMagnitude > 0.25f) yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, rate * dt);
        }

        private void Roam(float dt)
        {
            if (foes.Count == 0 || target == null) { stride = Vector3.zero; return; }
            // Stop distance is 8.5·S from a Titan and 5.5·S from another big foe in giant style,
            // otherwise 3.2·S. Speed is 5.6·S on all fours and 4.2·S upright, scaled by gait and
            // temper, turning at 55°/s.
            float want = giantStyle ? (Titan(target) ? 8.5f : 5.5f) * S : 3.2f * S;
            MoveToward(Foot(target), (quad ? 5.6f : 4.2f) * S * GaitK * temperPace, want, dt, 55f);
        }

        private void Shove()
        {
            // Every 0.12 s while grounded, non-Titan foes inside 1.5·S are pushed flat away at
            // strength 2.5. Foes under 0.05 away are skipped to avoid dividing by near zero.
            if (Time.time < shoveT || alt > S) return;
            shoveT = Time.time + 0.12f;
            for (int i = 0; i < foes.Count; i++)
            {
                var f = foes[i]; if (f.unit == null || Titan(f)) continue;
                var d = f.Center - pos; d.y = 0f;
                float dd = d.magnitude;
                if (dd < 1.5f * S && dd > 0.05f) f.Push(d / dd * 2.5f);
            }
        }

        // ---- Fixed update: body pinning + carried bodies ----

        private Vector3 HostTarget()
        {
            // the host body rides a little ahead of the feet, and follows the hips when airborne
            var ahead = pos + fwd * ((1.6f * wB + 3f * wQ) * S);
            // As alt goes from 0 to 2·S, the target blends from a point 1.2 above the ground ahead
            // of the feet to the hips; at alt = S it sits halfway.
            return Vector3.Lerp(new Vector3(ahead.x, groundY + 1.2f, ahead.z), hips, Mathf.Clamp01(alt / (2f * S)));
        }

        private void FixedUpdate()
        {
            if (!inited || u == null || u.unit == null) return;
            // Collision boxes are placed even before battle, as long as the creature isn't dead.
            if (!dead) PlaceBoxes();
            if (!started || dead || dying || u.rigs == null) return;
            var d = HostTarget() - u.Center;
            // When the host is more than 10 units away it is teleported and transforms are synced;
            // otherwise each non-kinematic rig's velocity moves 70% of the way each step toward
            // 10× the offset, capped at 50.
            if (d.sqrMagnitude > 100f) { u.go.transform.position += d; Physics.SyncTransforms(); d = Vector3.zero; }
            var pv = Vector3.ClampMagnitude(d * 10f, 50f);
            for (int i = 0; i < u.rigs.Length; i++)
            {
                var r = u.rigs[i]; if (r == null || r.isKinematic) continue;
                r.velocity = Vector3.Lerp(r.velocity, pv, 0.7f);
            }
            if (gripped != null && !Titan(gripped)) Hydra.Carry(gripped, gripAt);
            // Swallowed bodies are carried at the mouth.
            var jaw = Mouth() - headDir * (0.6f * S);
            // Swallowed units sit in rows of three: i % 3 - 1 gives -1, 0, 1 sideways and i / 3 -
            // 1 the row. For example, i = 0 is 0.4·S left and 0.3·S down, and i = 4 sits at the
            // center.
            for (int i = 0; i < mouthful.Count; i++)
                Hydra.Carry(mouthful[i], jaw + right * ((i % 3 - 1) * 0.4f * S) + Vector3.up * ((i / 3 - 1) * 0.3f * S));
        }

        /// <summary>
        /// Outside battle, during the raw death pass, or when not initialised, damage passes
        /// through untouched. Otherwise the last argument that is a unit becomes the attacker; hits
        /// from self or allies are zeroed, and all other damage goes to TakeHit while the host
        /// itself receives 0.
        /// </summary>
        public float OnIncomingDamage(float damage, object[] args)
        {
            if (takeRaw || !inited || dead || dying || !Game.BattleRunning) return damage;
            UnitRef attacker = null;
            if (args != null) for (int i = 0; i < args.Length; i++) { var c = args[i] as Component; if (c != null && Game.tUnit != null && Game.tUnit.IsInstanceOfType(c)) attacker = Game.Lookup(c); }
            if (attacker != null) { if (attacker == u || !u.IsEnemyOf(attacker)) return 0f; }
            TakeHit(damage, attacker);
            return 0f;
        }
        private void TakeHit(float dmg, UnitRef attacker)
        {
            if (dying || dead) return;
            // Irritation is noted before the invulnerability check, so it registers even during
            // invulnerability.
            if (attacker != null && attacker.unit != null && !Titan(attacker)) NoteIrk();
            float now = Time.time;
            if (now < invulnUntil) return;
            // Every blow is cut to 75% first.
            dmg *= 0.75f;          bool hasAttacker = attacker != null && attacker.unit != null;
            bool canReact = downT <= 0f && !seized && !falling;

            // Struck by a foe: a small one up close may get a counter-stomp; a big one or a heavy
            // blow may be braced against, halving it.
            if ((canReact && !busy) && hasAttacker)
            {
                float gap = Flat(Foot(attacker), pos);
                bool itsMight = Big(attacker);
                // A small attacker within 6.5·S, with a 6 s cooldown and a 30% roll, triggers a
                // counter-stomp with 0.5 s of invulnerability, and that blow deals no damage at
                // all.
                if (!itsMight && gap < 6.5f * S && now - lastCounter > 6f && UnityEngine.Random.value < 0.3f && LegsReady)
                {
                    lastCounter = now; invulnUntil = now + 0.5f;
                    StartCoroutine(Run(CounterStomp(attacker)));
                    return;
                }
                else if (itsMight || dmg > 0.015f * maxHp)
                {
                    // A big attacker or a blow over 1.5% of maxHp is braced against 75% of the
                    // time, with a 2 s cooldown. Brace receives the unhalved amount. For example,
                    // 200 raw becomes 150, then 75; with two open wounds it becomes 75·1.16 = 87.
                    if (now - lastBrace > 2f && UnityEngine.Random.value < 0.75f)
                    {
                        lastBrace = now; float felt = dmg; dmg *= 0.5f;
                        StartCoroutine(Run(Brace(attacker, felt, itsMight && gap < 9f * S)));
                    }
                }
            }
            // open wounds make every blow land harder
            dmg *= 1f + 0.08f * OpenWounds;
            hp -= dmg; recent += dmg; hurtT = 0.2f;
            PartDamage(dmg, attacker);
            lastStruckAt = now;
            // The burst window restarts once 2 s have passed since it opened.
            if (now - burstFrom > 2f) { burstFrom = now; burst = 0f; }

            burst += dmg;
            // A burst over 15% of maxHp within the window, with a 4 s cooldown, starts a stagger
            // away from the attacker, or backward when there is none.
            if (canReact && !busy && !Steady && hp > 0f && burst > 0.15f * maxHp && now - lastStagger > 4f && !Spiteful)
            {
                // A quick burst of damage makes it stagger away, unless it is steady or spiteful.
                burst = 0f;
                var away = hasAttacker ? pos - Foot(attacker) : -fwd; away.y = 0f;
                    StartCoroutine(Run(Stagger(away.sqrMagnitude > 0.0001f ? away.normalized : -fwd)));
            }
            // The sag impulse scales as damage/250, clamped to 0.05–0.7 times S.
            sagVel -= Mathf.Clamp(dmg / 250f, 0.05f, 0.7f) * S;
            if (hp <= 0f) { hp = 0f; BeginDeath(); return; }
            // Topples are at least 20 s apart. The threshold is recent damage over 30% of maxHp
            // mid-attack, and over 18% otherwise.
            if (canReact && now - lastDown > 20f)
            {
                // Enough recent damage knocks it down, more easily in the middle of an attack.
                if (recent > (busy && attacking ? 0.3f : 0.18f) * maxHp)
                    Topple(hasAttacker ? Foot(attacker) : pos + fwd);
            }
        }

        // Takes health without ever killing.
        private void Spend(float amount)
        {
            // hp is floored at 1.
            if (dying || dead) return;
            hp = Mathf.Max(1f, hp - amount);
            hurtT = 0.25f;
        }

        // ---- Death ----

        private void BeginDeath()
        {
            if (dying || dead) return;
            // A successful rise cancels the death.
            if (TryRise()) return;
            dying = true; deathT = 0f;
            // Stopping coroutines here skips Run's EndMove, and busy stays true, so the brain
            // starts no new moves.
            StopAllCoroutines(); busy = true; seized = false; falling = false;
            ReleaseAll(); RestoreTime();
            if (beam != null) beam.Off();
            StopRayAudio();
            for (int i = 0; i < 12; i++) spWant[i] = 0f; eyeWant = 0f;
            headBusy = false; armW[0] = 0f; armW[1] = 0f; footLift[0] = 0f; footLift[1] = 0f;
            pitchAdd = 0f; tailStretch = 1f; tailLift = 0f; quad = false; altWant = 0f; altRate = 3f;
            Roar(1f);
            // Let one real lethal blow through so the vanilla pipeline (cameras, sounds, records)
            // sees a legitimate death; our own earthquake plays out during dying.
            takeRaw = true;
            // takeRaw makes OnIncomingDamage pass this damage straight through. Health is set to 1
            // first so a single huge hit finishes the host; failures are logged once.
            try { if (u != null && u.unit != null && !u.Dead) { u.Health = 1f; u.Damage(1e6f, Vector3.down, u); } }
            catch (Exception e) { Plugin.WarnOnce("bedeath", "Could not finish the behemoth's host: " + e.Message); }
        }

        private void DeathTick(float dt)
        {
            deathT += dt;
            alt = Mathf.Lerp(alt, 0f, 1f - Mathf.Exp(-3f * dt));
            // Over 2.2 s, p from 0 to 1 drives crouch to 2, pitch to -36° and roll to 70°, the
            // roll eased between p = 0.3 and 1.
            float p = Mathf.Clamp01(deathT / 2.2f);
            crouch = 2f * p;
            pitchAdd = -36f * p;
            roll = 70f * Fx.SS(0.3f, 1f, p);
            stride = Vector3.zero;

            if (deathT > 0.2f && deathT < 2f && UnityEngine.Random.value < 0.25f)
                Fx3D.DustPuff(OnGround(pos + UnityEngine.Random.insideUnitSphere * (4f * S)) + Vector3.up * 0.3f, 2f * S);
            // The death completes only when the animation is done and alt is at most 0.1; the
            // impact effects then fire once.
            if (p < 1f || alt > 0.1f) return;
            dying = false; dead = true;
            Fx3D.DustBlast(OnGround(pos), 3.5f * S);
            Fx.Debris(OnGround(pos), 12, 9f);
            Fx.Blast(OnGround(pos), 8f * S, 8f);
            ScreenFx.Shake(1.3f, 0.6f);
            Sfx.Play(Sfx.Thump, pos, 1f, 0.35f); Sfx.GroundHit(pos, 1f);
        }

        // ---- Coroutine plumbing ----

        private void ReleaseAll()
        {
            if (chargeClashPartner != null) { chargeClashPartner.Undirect(); chargeClashPartner = null; }
            // A held Titan is released through Loose; other held units are simply dropped.
            if (gripped != null && Titan(gripped)) Loose(gripped, -fwd, true);
            gripped = null;
            mouthful.Clear();
        }

        /// <summary>
        /// Each frame, the move is stepped with Combat.Actor set to this host, and the previous
        /// actor is restored afterward. An exception ends the move, and stepping stops once dying
        /// or dead; EndMove then runs. If the coroutine is stopped from outside, EndMove does not
        /// run.
        /// </summary>
        private IEnumerator Run(IEnumerator move)
        {
            busy = true;
            TemperClear();
            while (!dying && !dead)
            {
                bool next;
                var prev = Combat.Actor; Combat.Actor = u;
                try { next = move.MoveNext(); }
                catch (Exception e) { Plugin.WarnOnce("bemove", "Behemoth move error: " + e); next = false; }
                finally { Combat.Actor = prev; }
                if (!next) break;
                yield return null;
            }
            EndMove();
        }

        private void EndMove()
        {
            Combat.EndActor(u);
            // An unfinished rise is completed here.
            if (rising) { rising = false; RiseFinish(); }
            busy = false; attacking = false;
            lyingFire = false; quillFlat = 0f;
            ReleaseAll();
            heavyGait = 0f;
            headBusy = false; jawWant = 0f;
            armW[0] = 0f; armW[1] = 0f; footLift[0] = 0f; footLift[1] = 0f;
            pitchAdd = 0f; crouch = 0f; roll = 0f; rollRate = 7f; twist = 0f; chargingAt = null;
            tailStretch = 1f; tailLift = 0f;
            downT = 0f; falling = false;
            quad = false; eyeNarrow = 0f; altRate = 2f; altWant = 0f;
            stride = Vector3.zero;
            if (beam != null) beam.Off();
            StopRayAudio();
            // Spine and eye glow are cleared only while the ray is not fully charged.
            if (rayCharge < 1f)
            { for (int i = 0; i < 12; i++) spWant[i] = 0f; eyeWant = 0f; }
            // The next decision comes 0.5–1.1 s after any move ends.
            nextMoveAt = Time.time + UnityEngine.Random.Range(0.5f, 1.1f);
        }

        private void Interrupt()
        {
            if (Steady) return;
            // EndMove is called directly because the stopped Run never reaches its own.
            StopAllCoroutines(); RestoreTime(); EndMove();
        }

        private IEnumerator Wait(float seconds)
        {
            float t = 0f;
            // Uses scaled time, so slow motion stretches the wait in real seconds.
            while (t < seconds) { t += Time.deltaTime; yield return null; }
        }

        private IEnumerator After(float seconds, Action then)
        {
            float t = 0f;
            while (t < seconds) { t += Time.deltaTime; yield return null; }
            // then runs exactly once after the delay, with errors logged and swallowed.
            try { then(); } catch (Exception e) { Plugin.WarnOnce("beafter", "Behemoth effect error: " + e); }
        }

        private IEnumerator Stagger(Vector3 away)
        {
            lastStagger = Time.time;
            calls.Play(KaijuCue.GodzillaPain, headPos, 1f, 1f);
            headVel += away * (10f * S) + Vector3.up * (5f * S);
            sagVel -= 1.2f * S;
            float t = 0f, moved = 0f;
            float side = UnityEngine.Random.value < 0.5f ? 1f : -1f;
            while (t < 2f)
            {
                float dt = Time.deltaTime; t += dt;
                // The wobble decays as exp(-2.4t); at t = 1 it is about 9% of its start.
                float fade = Mathf.Exp(-2.4f * t);
                pitchAdd = 22f * fade * Mathf.Cos(t * 7f);
                roll = side * 16f * fade * Mathf.Sin(t * 5.5f);
                // the torso counter-twists with the blow, the arms flail, and the jaw goes slack for a beat
                twist = side * 20f * fade * Mathf.Sin(t * 6.5f + 0.6f);
                crouch = 0.5f * fade;
                tailLift = 0.5f * fade * Mathf.Sin(t * 6f);
                armAim[0] = Shoulder(0) - right * (2.4f * S) + Vector3.up * (0.8f * S * Mathf.Sin(t * 9f));
                armAim[1] = Shoulder(1) + right * (2.4f * S) - Vector3.up * (0.8f * S * Mathf.Sin(t * 9f));
                armW[0] = 0.85f * fade; armW[1] = 0.85f * fade;
                jawWant = 0.7f * fade;
                float goal = 5.5f * S * Fx.Out(Mathf.Clamp01(t / 1.2f));
                // The backstep eases out to 5.5·S over 1.2 s. moved advances even when a step is
                // blocked, so a blocked distance is lost rather than retried.
                float add = goal - moved; moved += add;
                Vector3 next = pos + away * add;
                if (CanStand(next + away * (2f * S))) pos = new Vector3(next.x, pos.y, next.z);
                stride = t < 1.2f ? away * (0.7f * S) : Vector3.zero;
                yield return null;
            }
        }

        private void Topple(Vector3 from)
        {
            if (Steady) return;
            // recent is reset, and the fall goes away from the source, or backward when the source
            // is on top of the creature.
            lastDown = Time.time; recent = 0f;
            var away = pos - from; away.y = 0f;
            away = away.sqrMagnitude > 0.0001f ? away.normalized : -fwd;
            Interrupt();
            StartCoroutine(Run(Down(away, 10f, 3.2f, false)));
        }
    }
}
