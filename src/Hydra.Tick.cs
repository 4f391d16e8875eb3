/*
 * Runs the per-frame and per-physics-step behaviour of a three-headed unit whose host health is
 * the sum of its living heads' health. Update wraps Tick. On the first battle frame Tick seeds
 * timers. On every later frame it syncs host health from the heads, refreshes a cached list of
 * living enemies and a nearest-enemy focus, runs the heads, stance blending and movement, and
 * FixedUpdate then drives the host body toward a computed point. Incoming damage goes through
 * OnIncomingDamage and TakeHit, which may dodge, hop, deflect, let a head evade, or subtract from
 * one head. A head at zero is severed, and losing every head starts death. Time-scale slowdowns
 * are tracked through slowMine, so RestoreTime undoes only a slowdown this code set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BepInEx;

namespace FennoVio
{
    // ===== Ghidorah, hatched golden =====
    //
    // Three heads, each an independent target with its own health; the host
    // unit carries their total. Stances: BIPED, QUADRUPED, FLY, with an
    // altitude above the ground that eases toward its target.
    internal partial class Hydra : MonoBehaviour, IKaiju
    {
        // ------------------------------------------------------------------
        // Foes: enemy lifeforms as UnitRefs with a centre and scale, in a
        // cached list with a cached focus. Every ability picks from it.
        // ------------------------------------------------------------------

        internal static float SizeOf(UnitRef t)
        {
            // Fixed base sizes per body kind times that body's scale, and the first matching field
            // wins. A hydra with Scale 2 gives 18.
            if (t != null && t.hydra != null) return 9.0f * t.hydra.Scale;
            if (t != null && t.beast != null) return 8.0f * t.beast.Scale;  // Biollante, whole
            if (t != null && t.levi != null) return 7.0f * t.levi.Scale;
            if (t != null && t.phoenix != null) return 5.0f * t.phoenix.Scale;
            if (t != null && t.mech != null) return 7.5f * t.mech.Scale;
            if (t != null && t.orga != null) return 8.0f * t.orga.Scale;
            if (t != null && t.gigan != null) return 7.5f * t.gigan.Scale;
            if (t != null && t.mothra != null) return 5.0f * t.mothra.Scale;
            if (t != null && t.sgod != null) return 8.0f * t.sgod.Scale;
            if (t != null && t.bio != null) return 13.0f * t.bio.Scale;
            // Fallback for ordinary units: head-to-hip distance divided by 0.75, clamped to
            // 0.4–10, so parts 1.5 apart give 2.
            if (t != null && t.head != null && t.hip != null)
                return Mathf.Clamp((t.head.worldCenterOfMass - t.hip.worldCenterOfMass).magnitude / 0.75f, 0.4f, 10f);
            // A null ref, or one with no recognised body and no head and hip, counts as size 1.
            return 1f;
        }
        /// <summary>Push weight: 1.25/sqrt(size), scaled by the shared mass curve, clamped [0.3, 1].</summary>
        internal static float Weight(UnitRef t)
        {
            // Larger size gives a smaller weight. Size 4 gives 1.25/2 = 0.625 times MassK. Sizes
            // under 0.5 are floored, so size 0.4 uses 0.5 and gives about 1.77 before the clamp to
            // 1.
            return Mathf.Clamp(1.25f / Mathf.Sqrt(Mathf.Max(0.5f, SizeOf(t))) * TabsBody.MassK(t), 0.3f, 1f);
        }

        void RefreshFoes()
        {
            // Throttled to once per 0.2 s of game time. Between refreshes foes can still hold
            // units that have since died, which is why the readers below recheck unit (and some
            // also Dead).
            if (Time.time < cacheT) return;
            cacheT = Time.time + 0.2f;
            foes.Clear();
            List<UnitRef> all = Game.Units;
            float best = float.MaxValue; UnitRef bu = null;
            for (int i = 0; i < all.Count; i++)
            {
                UnitRef t = all[i];
                // Skips null entries, this hydra's own host (compared by reference), units without
                // a live unit object, non-enemies and the dead.
                if (t == null || (object)t == (object)u || t.unit == null || !u.IsEnemyOf(t) || t.Dead) continue;
                foes.Add(t);
                float d = Flat(t.Center, pos);
                if (d < best) { best = d; bu = t; }
            }
            // With no foes the focus is a point 20 units ahead along fwd, so movement code always
            // has a target.
            focus = bu != null ? bu.Center : pos + fwd * 20f;
        }

        UnitRef Nearest(Vector3 c, float maxDist)
        {
            // maxDist is a strict upper bound, and the result is null when no foe is closer than
            // it.
            UnitRef best = null; float bd = maxDist;
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef t = foes[i];
                if (t.unit == null) continue;
                float d = Flat(t.Center, c);
                if (d < bd) { bd = d; best = t; }
            }
            return best;
        }

        int CountIn(Vector3 c, float radius)
        {
            int n = 0;
            // Radius is inclusive, and Dead is not checked here, unlike Gather.
            for (int i = 0; i < foes.Count; i++)
                if (foes[i].unit != null && Flat(foes[i].Center, c) <= radius) n++;
            return n;
        }

        List<UnitRef> Gather(Vector3 c, float radius)
        {
            // Returns the shared tmp list, which the next Gather clears. Callers must finish
            // iterating one result before calling Gather again.
            tmp.Clear();
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef t = foes[i];
                if (t.unit != null && Flat(t.Center, c) <= radius && !t.Dead) tmp.Add(t);
            }
            return tmp;
        }

        /// <summary>The densest cluster of living foes near a point.</summary>
        Vector3 Knot(Vector3 near, float within, out int size)
        {
            // For each foe within `within` of near, counts foes within 5*S of that foe (itself
            // included) and keeps the first with a strictly higher count. With three foes bunched
            // and one alone, it returns a bunched foe's centre with size 3. With none in range, it
            // returns near with size 0.
            Vector3 best = near; size = 0;
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef t = foes[i];
                if (t.unit == null) continue;
                if (Flat(t.Center, near) > within) continue;
                int n = CountIn(t.Center, 5f * S);
                if (n > size) { size = n; best = t.Center; }
            }
            return best;
        }

        /// <summary>Argument-checked hurt, scaled by the hydra damage setting;
        /// the push is weighted so heavier beasts shrug.</summary>
        public void Hurt(UnitRef t, float dmg, Vector3 vel)
        {
            // Null, unit-less or dead targets take nothing.
            if (t == null || t.unit == null || t.Dead) return;
            // With no usable velocity the hit direction defaults to straight down.
            Vector3 d = vel.sqrMagnitude > 0.0001f ? vel.normalized : Vector3.down;
            if (dmg > 0f)
                t.Damage(dmg * Mathf.Max(0f, Plugin.HydraDamage.Value), d, u);
            if (vel.sqrMagnitude > 0.0001f)
                t.Push(vel * Weight(t));
        }

        internal static void Carry(UnitRef t, Vector3 at)
        {
            if (t == null || t.unit == null || t.rigs == null) return;
            // The body is made limp first. Every non-kinematic rigidbody then gets 14 times the
            // offset, capped at 60, so a body 2 units off moves at 28. This sets the velocity
            // outright, unlike Hold's blend.
            TabsBody.Limp(t);
            Vector3 v = Vector3.ClampMagnitude((at - t.Center) * 14f, 60f);
            for (int i = 0; i < t.rigs.Length; i++)
            {
                Rigidbody r = t.rigs[i];
                if (r != null && !r.isKinematic) r.velocity = v;
            }
        }

        Vector3 TalonPoint(int i)
        {
            // i%2 picks the left or right leg's lower segment (legSeg index 2 or 5), and i/2 is
            // the slot on that foot. Slot%3 sets the forward offset to 0.6, 0.1 or -0.4 times S,
            // and slot/3 adds sideways spread. i=0 sits 0.6S forward with no side offset, while
            // i=7 sits 0.6S forward and 0.3S right.
            Transform lower = legSeg[i % 2 * 3 + 2];
            int foot = i / 2;
            return lower.position - Vector3.up * (0.5f * S)
                   + fwd * ((0.6f - 0.5f * (foot % 3)) * S)
                   + right * ((i % 2 * 2 - 1) * 0.3f * (foot / 3) * S);
        }

        void ReleaseAll()
        {
            // Talon grabs are always dropped, but a head acting solo keeps what it holds.
            grabbed.Clear();
            for (int i = 0; i < 3; i++)
                if (!heads[i].solo) heads[i].held.Clear();
        }

        float TotalMax() { return heads[0].max + heads[1].max + heads[2].max; }

        /// <summary>Health fraction that still counts.</summary>
        float HealthFrac()
        {
            float h = 0f;
            for (int i = 0; i < 3; i++) if (heads[i].alive) h += Mathf.Max(0, heads[i].hp);
            // Severed heads' hp is excluded while their max still counts. With maxes of 100 each,
            // one head dead and the others at 50 and 100, the result is 150/300 = 0.5.
            return Mathf.Clamp01(h / Mathf.Max(1, TotalMax()));
        }

        /// <summary>A foe whose body overlaps a point.</summary>
        public UnitRef FoeAt(Vector3 c, float pad, List<UnitRef> skip)
        {
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef t = foes[i];
                if (t.unit == null || t.Dead) continue;
                // The skip list lets a caller exclude foes it has already hit.
                if (skip != null && skip.Contains(t)) continue;
                // Uses full 3D distance against pad plus 0.45 of SizeOf, and returns the first
                // overlap in list order, not the closest.
                if ((t.Center - c).magnitude < pad + 0.45f * SizeOf(t)) return t;
            }
            return null;
        }


        /// <summary>A flick: every rigidbody of the foe takes the given
        /// velocity; anything short of a giant is toppled and tumbled.</summary>
        internal static void Fling(UnitRef t, Vector3 v)
        {
            if (t == null || t.unit == null || t.rigs == null) return;
            // Topple strength comes from the speed through DownFor. Giants keep their pose and
            // only take the velocity.
            if (!t.Giant) TabsBody.Topple(t, TabsBody.DownFor(v.magnitude));
            for (int i = 0; i < t.rigs.Length; i++)
            {
                Rigidbody r = t.rigs[i];
                if (r != null && !r.isKinematic) r.velocity = v;
            }
            if (!t.Giant) TabsBody.Tumble(t, v);
        }

        /// <summary>Continuous hold pulling a body to a point each fixed
        /// frame, while it hangs limp.</summary>
        internal static void Hold(UnitRef t, Vector3 at)
        {
            if (t == null || t.unit == null || t.rigs == null) return;
            TabsBody.Limp(t);
            // Gain 6 capped at 12, and the velocity is blended 55% toward it each fixed step. This
            // is softer than Carry's 14 and 60.
            Vector3 v = Vector3.ClampMagnitude((at - t.Center) * 6f, 12f);
            for (int i = 0; i < t.rigs.Length; i++)
            {
                Rigidbody r = t.rigs[i];
                if (r != null && !r.isKinematic)
                    r.velocity = Vector3.Lerp(r.velocity, v, 0.55f);
            }
        }

        void Roar(float volume = 1f)
        {
            // The intimidate cue plays at most once per 1.6 s, while the burst sound and screen
            // shake play on every call.
            if (Time.time - intimidateAt > 1.6f)
            {
                intimidateAt = Time.time;
                Sfx.Cue(KaijuCue.GhidorahIntimidate, chest, Mathf.Clamp01(volume + 0.15f));
            }
            Sfx.Play(Sfx.FireBurst, chest, volume * 0.5f, 0.42f);
            ScreenFx.Shake(0.5f * volume, 0.5f);
        }

        // ---------------- time ----------------

        void SlowTime(float factor, float seconds)
        {
            // Refuses if this code already holds a slowdown, if the scale is already under 0.9, or
            // during ClashCinema, so slowdowns never stack.
            if (slowMine > 0f || Time.timeScale < 0.9f || ClashCinema.Active) return;
            // The prior scale is kept so RestoreTime can put it back.
            slowPrev = Time.timeScale;
            slowMine = slowPrev * factor;
            Time.timeScale = slowMine;
            // Real seconds: the world's own clock may be the thing slowed.
            slowEnd = Time.unscaledTime + seconds;
        }

        void RestoreTime()
        {
            if (slowMine > 0f)
            {
                ScreenFx.EndHitstopNow();
                // The prior scale is restored only if the current scale still matches what this
                // code set. A scale changed by something else since is left alone.
                if (Mathf.Abs(Time.timeScale - slowMine) < 0.002f) Time.timeScale = slowPrev;
            }
            // Clearing slowMine to -1 marks that no slowdown is owned, even when the scale was
            // left untouched.
            slowMine = -1f;
        }

        // ---------------- the per-frame tick ----------------

        void Update()
        {
            if (!inited) return;
            // Titans.Viewer points at this host only for the span of Tick and is cleared in
            // finally, even after an exception.
            Titans.Viewer = u;
            try
            {
                Tick(Time.deltaTime);
            }
            catch (Exception e)
            {
                // Exceptions are reported through WarnOnce under the key hydratick and swallowed,
                // so Update keeps running on later frames.
                Plugin.WarnOnce("hydratick", "Hydra error: " + e);
            }
            finally { Titans.Viewer = null; }
        }

        void Tick(float dt)
        {
            // Once the host unit is gone, the component destroys itself.
            if (u == null || u.unit == null) { UnityEngine.Object.Destroy(this); return; }
            // Checked before the dt test so a slowdown still ends on real time when the game is
            // paused.
            if (slowMine > 0f && Time.unscaledTime >= slowEnd) RestoreTime();
            if (dt <= 0f || root == null) return;
            // HideHost is retried every 0.25 real seconds, up to 40 times.
            if (hideTries < 40 && Time.unscaledTime >= hideT) { hideT = Time.unscaledTime + 0.25f; hideTries++; HideHost(); }

            // Before battle the hydra only tracks the host's position, resets terrain and nav,
            // samples ground from 2 units above, and updates pose and bars. No AI runs.
            if (!Game.BattleRunning && !started)
            {
                Vector3 rp = u.Center; pos = rp; terrain.Reset();
                nav.Reset();
                groundY = Fx.Ground(rp + Vector3.up * 2f).y;
                lastHealth = u.Health;
                UpdatePose(dt);
                UpdateBars();
                return;
            }
            if (!started)
            {
                // First battle frame. The fly and roar timers are back-dated 8 and 14 s so
                // cooldowns measured from them start partly elapsed, and the first move waits 1.5
                // s.
                started = true;
                battleStart = Time.time;
                stanceSince = Time.time;
                anchor = pos;
                lastFly = Time.time - 8f;
                lastRoar = Time.time - 14f;
                nextMoveAt = Time.time + 1.5f;
                RefreshFoes();
                Vector3 f = focus - pos;
                // Yaw comes from atan2(x, z), so 0 faces +z. It is skipped when the focus is
                // within 1 unit.
                if (f.sqrMagnitude > 1f) yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
                Roar(1.0f);
            }
            // While dying, only the death animation, pose and bars advance.
            if (dead || dying) { if (dying) DeathTick(dt); UpdatePose(dt); UpdateBars(); return; }
            if (u.Dead) { BeginDeath(); return; }
            // Without the damage hook, any drop in host health over 0.5 since last frame is
            // treated as a hit from an unknown attacker.
            if (!Plugin.DamageHooked)
            {
                float lost = lastHealth - u.Health;
                if (lost > 0.5f) TakeHit(lost, null);
            }
            if (dying) return;
            // Seized, directed and held-down states end on their own timers of 0.6, 1.2 and 0.8 s.
            if (seized && Time.time - vsAt > 0.6f) SeizeEnd(-fwd, true);
            if (directed && Time.time - vsAt > 1.2f) Undirect();
            if (heldDown && Time.time - heldAt > 0.8f) HoldRelease(true);

            SyncHealth();
            RefreshFoes();     // before anything reads the REAL surroundings

            UltTick();
            HeadsTick(dt);
            HeadAttackTick(dt);
            LifeTick(dt);
            StanceTick(dt);
            // busy is rechecked after each step because Think may start an action.
            if (!busy)
            {
                if (Time.time >= nextMoveAt && Game.BattleRunning) Think();
                if (!busy) MoodTick(dt);     // the heads keep spitting regardless of movement
                if (!busy) Roam(dt);
                // Only an idle, grounded hydra is spaced away from other units, by 4.2*S.
                if (!busy && !Aloft) pos = Titans.Apart(u, pos, 4.2f * S, dt);
            }
            Shove();
            UpdatePose(dt);
            UpdateBars();
        }

        void SyncHealth()
        {
            float total = 0f;
            for (int i = 0; i < 3; i++) if (heads[i].alive) total += Mathf.Max(0, heads[i].hp);
            // When KaijuOps.StuckAtNothing reports true (tracked in zeroFor), the total is treated
            // as zero.
            if (KaijuOps.StuckAtNothing(ref zeroFor, total, TotalMax(), false, Time.deltaTime)) total = 0f;
            if (total <= 0f) { BeginDeath(); return; }
            // Differences up to 0.5 are left alone. lastHealth is set to the same total so the
            // fallback check in Tick does not read this write as damage.
            if (Mathf.Abs(u.Health - total) > 0.5f) u.Health = total;
            lastHealth = total;
        }

        void StanceTick(float dt)
        {
            // Each weight moves 1/0.7 per second, so a stance change blends over 0.7 s. The
            // weights are then normalised to sum 1, with biped as the default if all are zero.
            float spd = dt / 0.7f;
            wB = Mathf.MoveTowards(wB, stance == Stance.Biped ? 1f : 0f, spd);
            wQ = Mathf.MoveTowards(wQ, stance == Stance.Quad ? 1f : 0f, spd);
            wF = Mathf.MoveTowards(wF, stance == Stance.Fly ? 1f : 0f, spd);
            float s = wB + wQ + wF;
            if (s > 0.001f) { wB /= s; wQ /= s; wF /= s; }
            else wB = 1f;

            // Frame-rate-independent ease: at altRate 2.5 about 63% of the gap closes in 0.4 s.
            alt = Mathf.Lerp(alt, altWant, 1f - Mathf.Exp(-altRate * dt));
            // Altitude snaps to exactly zero once it is nearly down and the target is the ground.
            if (alt < 0.02f && altWant <= 0f) alt = 0f;

            bool climbing = stance == Stance.Fly || flapBoost > 0.05f || alt > 0.5f * S;
            // A glide needs fly stance with no flap boost, altitude within 1.5S of its target, and
            // the phase window (Time.time+2.7) mod 7 above 4.2, which is 2.8 s out of every 7.
            // Gliding eases flapRate toward 1.2 instead of at least 5.8.
            bool glide = stance == Stance.Fly && flapBoost < 0.05f
                         && Mathf.Abs(altWant - alt) < 1.5f * S
                         && Mathf.Repeat(Time.time + 2.7f, 7f) > 4.2f;
            flapRate = Mathf.Lerp(flapRate, climbing ? (glide ? 1.2f : Mathf.Max(5.8f, flapRate)) : 0f,
                                  1f - Mathf.Exp(-4f * dt));
        }

        bool CanStand(Vector3 p)
        {
            // Above S altitude any point counts as standable.
            if (alt > S) return true;
            return KaijuTerrain.Standable(p, groundY, S);
        }

        /// <summary>Centre MOVES, facing TURNS INDEPENDENTLY (bank-pivot turn:
        /// full speed appears at ~70 degrees off so it can be held at cruise);
        /// steers around trees over the shared ground reader.</summary>
        bool MoveToward(Vector3 target, float speed, float stop, float dt, float turnRate)
        {
            Vector3 to = target - pos; to.y = 0f;
            float f = to.magnitude;
            stride = Vector3.zero;
            float acc = (alt > S ? 30f : 10f) * S;
            // Nav steering is used only near the ground with a ground-level altitude target, and
            // only while still outside the stop distance.
            bool steering = speed > 0.01f && f > stop && alt <= S && altWant <= S;
            if (steering)
            {
                Vector3 aim = nav.Steer(pos, groundY, target, stop, S, speed);
                to = aim - pos; to.y = 0f;
            }
            terrain.AllowDrop = steering && nav.AllowDrop;
            terrain.Ghost = steering && nav.Ghost;
            terrain.Climb = steering && nav.ClimbNow(terrain.Climbing);
            float fd = to.magnitude;
            // Facing turns toward the steered aim at turnRate degrees per second, even while
            // stopping.
            if (fd > 0.5f) yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, turnRate * dt);
            // Arrival is judged on the raw distance to target, not the distance to the steered
            // aim.
            if (f <= stop)
            {
                curSpeed = Mathf.MoveTowards(curSpeed, 0f, 2f * acc * dt);
                return true;
            }
            Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            // Dot below 0.3 means facing more than about 72.5 degrees off. The hydra brakes and
            // returns false until it has turned.
            if (fd > 0.01f && Vector3.Dot(dir, to / fd) < 0.3f)
            {
                curSpeed = Mathf.MoveTowards(curSpeed, 0f, 2f * acc * dt);
                if (steering) nav.Turning(dt);
                return false;
            }
            // Speed is first capped at speed+4S, then moves toward speed at acc. The step never
            // overshoots the target distance.
            curSpeed = Mathf.MoveTowards(Mathf.Min(curSpeed, speed + 4f * S), speed, acc * dt);
            Vector3 np = pos + dir * Mathf.Min(curSpeed * dt, f);
            // No step without ground to meet it - unless the terrain is loose.
            if (!terrain.Loose && !CanStand(np + dir * (2f * S)))
            {
                curSpeed = Mathf.MoveTowards(curSpeed, 0f, 2f * acc * dt);
                if (steering) nav.Blocked();
                return false;
            }
            // Only x and z change here, and height is left to other code.
            pos = new Vector3(np.x, pos.y, np.z);
            stride = dir * (0.9f * S);
            return false;
        }

        void Roam(float dt)
        {
            // With no foes the hydra stands still. Otherwise each stance chases the focus with its
            // own speed, stop distance and turn rate.
            if (foes.Count == 0) { stride = Vector3.zero; return; }
            if (stance == Stance.Fly)
            {
                // Flight re-requests a 9S altitude every frame.
                altWant = 9f * S;
                MoveToward(focus, 13f * S, 7f * S, dt, 110f);
                return;
            }
            if (stance == Stance.Quad)
            {
                MoveToward(focus, 6.5f * S, 4.5f * S, dt, 80f);
                return;
            }
            MoveToward(focus, 4.2f * S, 7f * S, dt, 70f);
        }

        void Shove()
        {
            // Runs every 0.12 s and never while aloft. Foes within 1.5S are pushed outward at a
            // fixed 2.5, unweighted. Foes under 0.05 away are skipped since they have no
            // direction.
            if (Time.time < shoveT || alt > S) return;
            shoveT = Time.time + 0.12f;
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef t = foes[i];
                if (t.unit == null) continue;
                Vector3 d = t.Center - pos; d.y = 0f;
                float dist = d.magnitude;
                if (dist < 1.5f * S && dist > 0.05f)
                    t.Push(d / dist * 2.5f);
            }
        }

        /// <summary>Where the host body should sit: ahead of the hips, drawn
        /// toward the head nearest the focus, rising with the altitude.</summary>
        Vector3 HostTarget()
        {
            // At altitude 0 the target is a ground-level point at groundY+1.2, pulled 55% toward
            // the live head nearest the focus. From altitude 2S up it is the hips.
            Vector3 at = pos + fwd * (0.8f * S);
            HyHead near = null; float bd = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                if (!heads[i].alive) continue;
                float d = (heads[i].pos - focus).sqrMagnitude;
                if (d < bd) { bd = d; near = heads[i]; }
            }
            if (near != null) at = Vector3.Lerp(at, near.pos, 0.55f);
            return Vector3.Lerp(new Vector3(at.x, groundY + 1.2f, at.z), hips, Mathf.Clamp01(alt / (2f * S)));
        }

        void FixedUpdate()
        {
            if (!inited || u == null || u.unit == null) return;
            // Boxes are placed every physics step while alive, even before battle.
            if (!dead) PlaceBoxes();
            if (!started || dead || dying || u.rigs == null) return;
            if (pinned != null) Hold(pinned, pinAt);
            Vector3 off = HostTarget() - u.Center;
            // An offset over 10 units moves the host transform directly, and transforms are synced
            // for physics, instead of being chased by velocity.
            if (off.sqrMagnitude > 100f)
            {
                u.go.transform.position += off;
                Physics.SyncTransforms();
                off = Vector3.zero;
            }
            // Velocity gain 10, capped at 50, blended 70% per step.
            Vector3 v = Vector3.ClampMagnitude(off * 10f, 50f);
            for (int i = 0; i < u.rigs.Length; i++)
            {
                Rigidbody r = u.rigs[i];
                if (r != null && !r.isKinematic)
                    r.velocity = Vector3.Lerp(r.velocity, v, 0.7f);
            }
            // A grab's list index chooses its talon slot through TalonPoint.
            for (int i = 0; i < grabbed.Count; i++)
                Carry(grabbed[i], TalonPoint(i));
            for (int i = 0; i < 3; i++)
            {
                HyHead h = heads[i];
                for (int k = 0; k < h.held.Count; k++)
                    Carry(h.held[k], Mouth(h) - h.dir * (0.4f * S) + right * ((k * 2 - 1) * 0.35f * S));
            }
        }

        // ---------------- kaiju API ----------------

        public float OnIncomingDamage(float damage, object[] args)
        {
            // Damage passes through unchanged during the finishing blow (takeRaw), before init,
            // after death, or outside battle.
            if (takeRaw || !inited || dead || dying || !Game.BattleRunning) return damage;
            UnitRef attacker = null;
            if (args != null)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    // The attacker is the last argument that is an instance of Game.tUnit,
                    // resolved through Game.Lookup.
                    Component c = args[i] as Component;
                    if (c != null && Game.tUnit != null && Game.tUnit.IsInstanceOfType(c))
                        attacker = Game.Lookup(c);
                }
            }
            // Hits from itself or allies are cancelled. Otherwise the damage goes to the heads and
            // 0 is returned, since SyncHealth later sets host health from the heads.
            if (attacker != null && ((object)attacker == (object)u || !u.IsEnemyOf(attacker))) return 0f;
            TakeHit(damage, attacker);
            return 0f;
        }

        HyHead ChargedHead()
        {
            // Picks the first head in index order that is alive, fully charged, not beaming and
            // not busy.
            for (int i = 0; i < 3; i++)
                if (heads[i].alive && heads[i].charge >= 1f && heads[i].beamT < 0f && !heads[i].busy)
                    return heads[i];
            return null;
        }

        void TakeHit(float dmg, UnitRef attacker)
        {
            if (dying || dead) return;
            float now = Time.time;
            // Hits during an invulnerable window, such as the 0.45 s after a hop, are ignored
            // entirely.
            if (now < invulnUntil) return;
            bool known = attacker != null && attacker.unit != null;
            bool free = downT <= 0f && pinned == null && !seized && !directed;
            // Dodge: 40% chance, at most once per 5 s, while flying above 3S. An unknown attacker
            // is allowed here.
            if (free && stance == Stance.Fly && alt > 3f * S && now - lastDodge > 5f && UnityEngine.Random.value < 0.4f)
            {
                lastDodge = now;
                Dodge(attacker);
                return;
            }
            // Hop: 22% chance, once per 7 s, grounded biped only, with a known attacker within
            // 14S.
            if (free && known && !busy && !grounded && stance == Stance.Biped && alt < 0.3f * S && now - lastHop > 7f
                && UnityEngine.Random.value < 0.22f && Flat(attacker.Center, pos) < 14f * S)
            {
                lastHop = now;
                invulnUntil = now + 0.45f;
                StartCoroutine(Run(HopAway(attacker)));
                return;
            }
            // Deflect: 30% chance within 45S. The 3 s cooldown is consumed only if a charged head
            // exists, otherwise the hit falls through.
            if (free && known && now - lastDeflect > 3f && UnityEngine.Random.value < 0.3f
                && Flat(attacker.Center, pos) < 45f * S)
            {
                HyHead charged = ChargedHead();
                if (charged != null)
                {
                    lastDeflect = now;
                    Deflect(charged, attacker);
                    return;
                }
            }
            // PartHit values 0–2 are head indices, and 3 is the torso.
            int part = PartHit(attacker);
            // An unknown attacker is treated as striking from 8S ahead of the chest.
            Vector3 from = known ? attacker.Center : chest + fwd * (8f * S);
            if (part < 3)
            {
                HyHead head = heads[part];
                // A free, idle head with poise of at least 0.34 evades 55% of the time and avoids
                // the hit completely. That head then cannot evade again for 1.2 s.
                if (free && head.alive && !head.busy && !head.solo && head.beamT < 0f && head.primeT < 0f
                    && now >= head.evadeAt && head.poise >= 0.34f && UnityEngine.Random.value < 0.55f)
                {
                    head.evadeAt = now + 1.2f;
                    StartCoroutine(HeadSolo(head, Evade(head, attacker)));
                    return;
                }
            }
            recent += dmg;
            // The burst window restarts once 2 s have passed since it began. Burst damage over 15%
            // of total max staggers the hydra at most once per 4 s, so with 900 total max that is
            // 135.
            if (now - burstFrom > 2f) { burstFrom = now; burst = 0f; }
            burst += dmg;
            if (free && !busy && !heldDown && burst > 0.15f * TotalMax() && now - lastStagger > 4f)
            {
                burst = 0f;
                Vector3 away = pos - from; away.y = 0f;
                StartCoroutine(Run(Stagger(away.sqrMagnitude > 0.0001f ? away.normalized : -fwd)));
            }
            if (part == 3) TorsoHit(dmg, from);
            else
            {
                HyHead hit = heads[part];
                hit.hp -= dmg;
                hit.hurtT = 0.2f;
                hit.hurtAt = now;
                Vector3 kick = hit.pos - from;
                if (kick.sqrMagnitude > 0.0001f)
                    hit.vel += kick.normalized * (Mathf.Clamp(dmg / 60f, 2f, 9f) * S);
                if (hit.hp <= 0f) Sever(hit);
            }
            // Topple when recent damage exceeds 16% of total max, at most once per 20 s, and only
            // while free.
            if (!dying && !dead && downT <= 0f && pinned == null && !seized && !directed
                && now - lastDown > 20f && recent > 0.16f * TotalMax())
                Topple(attacker);
        }

        /// <summary>A head falls: it drops as a loose body, and a head that
        /// was charged bursts into ground forks that hurt the foes and the
        /// surviving heads.</summary>
        void Sever(HyHead H)
        {
            // A head counts as charged if full, priming or beaming, and a charged head's severing
            // releases ground forks.
            bool charged = H.charge >= 1f || H.primeT >= 0f || H.beamT >= 0f;
            StopChargeAudio(H.index);
            Sfx.HydraSound(Sfx.HydraLoss, H.pos, null, 1f);
            Vector3 at = H.pos;
            Vector3 dir = H.dir;
            H.alive = false;
            H.hp = 0f;
            H.busy = false;
            H.growing = false;
            H.grow = 0f;
            H.coil = null;
            H.latchOn = false;
            H.held.Clear();
            H.charge = 0f;
            H.primeT = -1f;
            H.beamT = -1f;
            H.big = false;
            if (H.bolt != null) H.bolt.Off();
            // Regrowth is scheduled at least 1 s out, whatever the setting.
            H.regrowAt = Time.time + Mathf.Max(1f, Plugin.HydraRegrow.Value);
            try
            {
                GameObject go = new GameObject("TAE_HydraHead");
                go.transform.position = at;
                go.transform.rotation = headT[H.index].rotation;
                // If a model head mesh is returned, the collider scales by 1.25S. Otherwise the
                // drop copies the live head's scale and lighting source mesh.
                Mesh mesh = SeverModelHead(H.index, go.transform);
                float fit = 1f;
                if (mesh == null)
                {
                    go.transform.localScale = headT[H.index].localScale;
                    mesh = headT[H.index].GetComponent<KaijuLighting>().Source;
                }
                else fit = 1.25f * S;
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                KaijuLighting.Bind(go.AddComponent<MeshRenderer>(), mesh);
                BoxCollider box = go.AddComponent<BoxCollider>();
                box.center = new Vector3(0f, 0.05f, 0.6f) * fit;
                box.size = new Vector3(0.8f, 0.6f, 1.8f) * fit;
                Rigidbody rb = go.AddComponent<Rigidbody>();
                rb.mass = 60f;
                rb.velocity = dir * 4f + Vector3.up * 5f + UnityEngine.Random.insideUnitSphere * 2f;
                rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 4f;
                // The dropped head is destroyed after 14 s.
                UnityEngine.Object.Destroy(go, 14f);
            }
            catch (Exception e)
            {
                // A failed drop is logged and the effects below still play.
                Plugin.WarnOnce("hydrahead", "Could not drop the severed head: " + e.Message);
            }
            Fx.Star(at, 3f * S, HyPal.BoltCore, 0.14f);
            for (int i = 0; i < 6; i++)
                Fx3D.Puff(at + UnityEngine.Random.insideUnitSphere * S,
                          Vector3.up * 2f + UnityEngine.Random.insideUnitSphere * 2f,
                          0.8f * S, 2.4f * S, UnityEngine.Random.Range(0.6f, 1.1f),
                          new Color(0.25f, 0.2f, 0.3f), new Color(0.08f, 0.07f, 0.1f), false);
            Fx3D.Sparks(at, Vector3.up, 20, 10f, HyPal.BoltCore, HyPal.Bolt, 0.06f);
            ScreenFx.Impact(at, Element.Steel, 1.1f, true, default(Color?), 1f);
            Roar(0.9f);
            if (charged)
            {
                Zap(at, 3f * S, true);
                for (int i = 0; i < 9; i++)
                {
                    Vector3 r = UnityEngine.Random.onUnitSphere;
                    // Directions are forced downward (y non-positive, scaled 0.6) so each of the 9
                    // forks lands 3–10S away on the ground.
                    r.y = -Mathf.Abs(r.y) * 0.6f;
                    Vector3 strike = OnGround(at + r.normalized * (UnityEngine.Random.Range(3f, 10f) * S)) + Vector3.up * 0.3f;
                    Fork(at, strike, 0.3f * S);
                    Zap(strike, 1.6f * S, false);
                    List<UnitRef> near = Gather(strike, 3f * S);
                    for (int k = 0; k < near.Count; k++)
                        Hurt(near[k], 170f, Vector3.up * 9f + (near[k].Center - at).normalized * 8f);
                }
                for (int i = 0; i < 3; i++)
                {
                    if (!heads[i].alive) continue;
                    // Surviving heads lose 8% of max but never drop below 1 hp, so this burst
                    // cannot sever them.
                    heads[i].hp = Mathf.Max(1f, heads[i].hp - 0.08f * heads[i].max);
                    heads[i].hurtT = 0.3f;
                }
            }
            bool any = false;
            for (int i = 0; i < 3; i++) any |= heads[i].alive;
            // Losing the last head starts death.
            if (!any) BeginDeath();
        }

        void BeginDeath()
        {
            // Safe to call repeatedly: only the first call does anything.
            if (dying || dead) return;
            dying = true;
            deathT = 0f;
            // Coroutines are stopped first so running actions cannot undo the resets below.
            StopAllCoroutines();
            for (int i = 0; i < 3; i++) StopChargeAudio(i);
            busy = true;
            for (int i = 0; i < 3; i++)
            {
                heads[i].solo = false;
                heads[i].coil = null;
                heads[i].latchOn = false;
                heads[i].growing = false;
            }
            pinned = null;
            squeeze = 0f;
            downT = 0f;
            roll = 0f;
            tailStretch = 1f;
            ReleaseAll();
            RestoreTime();
            for (int i = 0; i < 3; i++)
            {
                heads[i].alive = false;
                heads[i].busy = false;
                if (heads[i].bolt != null) heads[i].bolt.Off();
            }
            flapBoost = 0f;
            wingAct = 0f;
            talon = 0f;
            pitchAdd = 0f;
            stance = Stance.Biped;
            altWant = 0f;
            altRate = 2.5f;
            Roar(1f);
            // takeRaw makes OnIncomingDamage pass the finishing blow through unchanged.
            takeRaw = true;
            try
            {
                if (u != null && u.unit != null && !u.Dead)
                {
                    // Health is set to 1 and the host deals itself 1e6, so it dies through the
                    // normal damage path.
                    u.Health = 1f;
                    u.Damage(1e6f, Vector3.down, u);
                }
            }
            catch (Exception e)
            {
                Plugin.WarnOnce("hydradeath", "Could not finish the hydra's host: " + e.Message);
            }
        }
    }
}
