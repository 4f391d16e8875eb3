/*
 * Drives the Destoroyah titan each frame and takes the harm other titans deal it. Update calls
 * Tick, which keeps the internal hp and the host unit's Health in step, runs the life, beam, ult,
 * hive and mitosis ticks, lets Think pick a move when the titan is idle, and eases altitude before
 * posing. FixedUpdate then pulls the host's rigidbodies toward the drawn body. Each move is a
 * coroutine wrapped by Run, which sets busy and tempo and marks this unit as Combat.Actor during
 * every step; EndMove clears that state afterwards, and Interrupt stops all coroutines before
 * calling it. The IGiant members forward to the damage and carry methods, and most of these do
 * nothing unless Fighting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace FennoVio
{
    // Destoroyah: a multi-form titan with a long straight horn that can be grown into a blade.
    internal partial class Destoroyah : MonoBehaviour, IKaiju, IGiant, IClashRole, IClashSwatter
    {
        /// <summary>
        /// Heals a clamped fraction of maxHp and caps at maxHp: with maxHp 1000, hp 900 and frac
        /// 0.2, min(1000, 1100) gives 1000.
        /// </summary>
        internal void Mend(float frac) { if (Fighting) hp = Mathf.Min(maxHp, hp + Mathf.Clamp01(frac) * maxHp); }
        /// <summary>
        /// Removes a fraction of current hp, not of maxHp, and floors at 1, so it cannot kill: hp
        /// 500 with frac 0.3 leaves 350, and hp 1.2 with frac 1 leaves 1.
        /// </summary>
        internal void Bleed(float frac) { if (Fighting) hp = Mathf.Max(1f, hp * (1f - Mathf.Clamp01(frac))); }
        /// <summary>
        /// Only extends the stun, never shortens a longer one, and pushes nextMoveAt past it so
        /// Tick will not call Think before the stun ends.
        /// </summary>
        internal void Hinder(float seconds) { if (!Fighting) return; stunUntil = Mathf.Max(stunUntil, Time.time + seconds); nextMoveAt = Mathf.Max(nextMoveAt, stunUntil); }
        /// <summary>
        /// In the air the freeze becomes a knockdown toward the back. On the ground the current
        /// move is interrupted and a frozen pose runs through Run, so the titan counts as busy.
        /// </summary>
        internal void Freeze(float seconds) { if (!Fighting) return; Chill(seconds, true); if (Airborne) Knock(-Fwd); else { Interrupt(); StartCoroutine(Run(FrozenStill(seconds))); } }
        internal void Encased(float seconds) { if (Fighting) Chill(seconds, true); }
        /// <summary>
        /// Setting downT makes Knock and StaggerBy refuse for the duration; when Run finishes,
        /// EndMove sets it back to zero.
        /// </summary>
        private IEnumerator FrozenStill(float seconds)
        {
            downT = seconds;
            // The pose is set again on every step of Over because Settle and other moves also
            // write these fields. Driving the enumerator by hand keeps each frame inside Run's
            // Actor bracket.
            IEnumerator e = Over(seconds, delegate(float q, float h) { poseOwn = true; crouch = 0.3f; jawWant = 0.1f; });
            while (e.MoveNext()) yield return null;
        }
        /// <summary>
        /// Damage as a share of current hp, routed through the hit location, the recent-damage log
        /// and the death checks.
        /// </summary>
        internal void LoseShare(float frac)
        {
            if (!Fighting) return;
            // Combat.Actor is used as the assailant unless it is this unit itself, so
            // self-inflicted hits carry no attacker.
            UnitRef who = Combat.Actor != null && Combat.Actor != u ? Combat.Actor : null;
            // With hp 800, frac 0.25 and Through(1) at 1, the amount is 200.
            float amount = Mathf.Clamp01(frac) * hp * Through(1);
            // PalmGuard can lower the amount before anything is applied, and only when a live
            // attacker is known.
            if (who != null && who.unit != null) amount = PalmGuard(amount, Aim(who), who);
            if (who != null && who.unit != null)
            {
                // The damage is spread over the body part nearest the attacker's aim point.
                int b = NearestBox(Aim(who));
                ShareParts(amount, b, Aim(who));
                // Recoil strength rises with frac and caps at 0.6: frac 0.05 gives
                // Clamp01(0.5)·0.6 = 0.3, and any frac of 0.1 or more gives 0.6.
                Recoil((Chest - Aim(who)).normalized, Mathf.Clamp01(frac * 10f) * 0.6f);
                lastHitBy = who; lastHitAt = Time.time;
                HiveAlarm(who);
            }
            // a regrowing hive that takes a real hit has its regrowth broken
            if (regrowing && amount > 0.03f * maxHp) regrowBroken = true;
            // A ring buffer of recent hits and their times; the index wraps on lateAt.Length, so
            // the oldest entry is overwritten.
            lateDmg[lateI] = amount; lateAt[lateI] = Time.time; lateI = (lateI + 1) % lateAt.Length;
            // In Perfect form, a hit that would leave hp at or below 10% of maxHp first offers
            // TryEmergency. If that succeeds the damage is not applied at all.
            if (form == DeForm.Perfect && hp - amount <= maxHp * 0.1f && TryEmergency(who)) return;
            // The death check runs on hp before this hit is subtracted. Otherwise hp drops but is
            // floored at 1, so this branch never reaches 0 on its own.
            if (KaijuOps.OnLastLegs(hp, maxHp))
            {
                if (TryEmergency(who)) return;
                hp = 0; BeginDeath(who);
            }
            else { hp = Mathf.Max(1f, hp - amount); hurtT = 0.3f; }
        }
        // a knockdown away from the blow (the final form stays down longer)
        internal void Knock(Vector3 away)
        {
            if (!Combat.MayKnock(u)) return;   // blast-resist
            // Knockdowns do not stack: the call is refused while already down or while held.
            if (!Fighting || downT > 0f || held) return;
            // The direction is flattened so the fall stays horizontal. Interrupt ends the running
            // move and its hitstop before Down starts.
            away.y = 0f; Interrupt();
            // A near-zero direction falls back to falling backward. The Perfect form stays down
            // for 1.4 instead of 0.9.
            StartCoroutine(Run(Down(away.sqrMagnitude > 0.0001f ? away.normalized : -Fwd, form == DeForm.Perfect ? 1.4f : 0.9f)));
        }
        /// <summary>
        /// Unlike Knock, this refuses while busy, does not interrupt anything, and reports whether
        /// the reel started.
        /// </summary>
        internal bool StaggerBy(Vector3 away) { if (!Combat.MayKnock(u)) return false; if (!Fighting || downT > 0f || busy || held) return false; away.y = 0f; StartCoroutine(Run(Reel(away.sqrMagnitude > 0.0001f ? away.normalized : -Fwd))); return true; }
        /// <summary>
        /// Only the horizontal part of the push moves the titan; altitude is left to the altitude
        /// easing in Tick.
        /// </summary>
        internal void Pushed(Vector3 delta) { if (!Fighting) return; delta.y = 0f; pos += delta; }
        // seized and carried by another titan; returns false when it can't be held.
        internal bool CarryBy() { if (!Fighting || held) return false; if (!Combat.May(u)) return false; Interrupt(); held = true; heldAt = Time.time; StartCoroutine(Run(HeldOn())); Combat.Bind(u, Combat.Kind.Seize); return true; }
        /// <summary>
        /// The hold lapses once heldAt is more than 1 second old. CarryPose refreshes heldAt, so a
        /// carrier that stops calling it lets the titan go.
        /// </summary>
        private IEnumerator HeldOn() { while (held && Fighting && Time.time - heldAt < 1.0f) { poseOwn = true; jawWant = 0.6f + 0.3f * Mathf.Sin(Time.time * 7f); tailWhip = 1f; wingThrash = 1f; yield return null; } held = false; wingThrash = 0f; }
        internal void CarryPose(Vector3 at, float rollDeg, float flipDeg)
        {
            if (!held) return;
            // Refreshing heldAt on each pose keeps HeldOn alive while the carrier keeps calling.
            heldAt = Time.time;
            // The body hangs below the carry point by 35% of the resting altitude.
            Place(at - Vector3.up * (RestAlt * 0.35f));
            // Roll is clamped to ±120 degrees; flip is negated into pitch and clamped to ±80.
            carriedFly = true; bankAdd = Mathf.Clamp(rollDeg, -120f, 120f); pitchAdd = Mathf.Clamp(-flipDeg, -80f, 80f);
        }
        internal void CarryEnd(Vector3 vel, bool down)
        {
            if (!held) return;
            held = false; poseOwn = false; carriedFly = false;
            // A release marked as thrown knocks the titan down along the throw velocity, or
            // backward if that velocity is near zero.
            if (down && Fighting) Knock(vel.sqrMagnitude > 0.0001f ? vel : -Fwd);
        }

        // ---- IGiant ----------------------------------------------------------------------------

        bool IGiant.Fighting { get { return Fighting; } }
        float IGiant.Hp { get { return hp; } }
        /// <summary>
        /// The music scale uses the configured health setting, floored at 1, rather than maxHp.
        /// </summary>
        float IGiant.MusicMaximum { get { return Mathf.Max(1f, Plugin.DeHealth.Value); } }
        float IGiant.MusicHealth { get { if (!Living) return 0f; return hp; } }
        float IGiant.Scale { get { return S * FormScale; } }
        float IGiant.Girth { get { return GirthM; } }
        /// <summary>
        /// Room is a form-scaled multiple of girth: 1.1× for Perfect and 0.9× for every other form.
        /// </summary>
        float IGiant.Room { get { return GirthM * (form == DeForm.Perfect ? 1.1f : 0.9f); } }
        /// <summary>
        /// Aloft counts only above 12·S altitude, not every airborne moment.
        /// </summary>
        bool IGiant.Aloft { get { return Fighting && Airborne && alt > 12f * S; } }
        bool IGiant.FloorDown { get { return Fighting && downT > 0f; } }
        bool IGiant.Bleeds { get { return true; } }
        bool IGiant.Machine { get { return false; } }
        Vector3 IGiant.BodyCenter { get { return Chest; } }
        Vector3 IGiant.GroundPos { get { return GroundPos; } }
        Vector3 IGiant.FacePoint { get { return HeadPos; } }
        Vector3 IGiant.Facing { get { return Fwd; } }
        Transform IGiant.VisualRoot { get { return root; } }
        int IGiant.Voice { get { return 8; } }
        void IGiant.LoseShare(float frac) { LoseShare(frac); }
        void IGiant.Bleed(float frac) { Bleed(frac); }
        void IGiant.Mend(float frac) { Mend(frac); }
        void IGiant.Hinder(float seconds) { Hinder(seconds); }
        void IGiant.Freeze(float seconds) { Freeze(seconds); }
        void IGiant.Encased(float seconds) { Encased(seconds); }
        bool IGiant.CarryBy() { return CarryBy(); }
        void IGiant.CarryPose(Vector3 at, float rollDeg, float flipDeg) { CarryPose(at, rollDeg, flipDeg); }
        void IGiant.CarryEnd(Vector3 v, bool down) { CarryEnd(v, down); }
        void IGiant.Knock(Vector3 away) { Knock(away); }
        bool IGiant.StaggerBy(Vector3 away) { return StaggerBy(away); }
        void IGiant.Pushed(Vector3 delta) { Pushed(delta); }
        /// <summary>
        /// The given position is ignored; Cry always voices from the chest.
        /// </summary>
        void IGiant.Cry(Vector3 at, float gain) { Cry(gain); }

        internal Vector3 BodyCenter { get { return Chest; } }
        internal float Scale { get { return S * FormScale; } }
        /// <summary>
        /// Girth per form: Perfect 2.6, Flying 1.9, Aggregate 1.2 and any other form 0.7, all times
        /// S.
        /// </summary>
        private float GirthM { get { return (form == DeForm.Perfect ? 2.6f : form == DeForm.Flying ? 1.9f : form == DeForm.Aggregate ? 1.2f : 0.7f) * S; } }
        private float Girth01
        {
            get
            {
                if (form == DeForm.Perfect) return 1f;
                if (form == DeForm.Flying) return 0.7f;
                if (form == DeForm.Aggregate) return 0.45f;
                return 0.25f;
            }
        }

        private void Cry(float gain)
        {
            // Cry gain is scaled per form before Pain scales it again: gain 1 in Aggregate gives
            // 0.55, and then 0.44 after the small-pain factor of 0.8.
            Pain(Chest, gain * (form == DeForm.Perfect ? 0.95f : form == DeForm.Flying ? 0.8f : 0.55f));
        }
        // hive-voice per form: Perfect/Flying use the large pain cry, the smaller forms the small one
        private void Pain(Vector3 at, float gain)
        {
            if (form == DeForm.Perfect || form == DeForm.Flying) calls.Play(KaijuCue.DesPain, at, 1.2f, gain);
            else calls.Play(KaijuCue.DesSmallPain, at, 1.5f, gain * 0.8f);
        }
        // the small forms' roar, otherwise the power roar or the plain one
        private void Roar(Vector3 at, float gain, bool power = false)
        {
            // The small roar is quieter for Crawl (0.55) than for Aggregate (0.75).
            if (form == DeForm.Aggregate || form == DeForm.Crawl) calls.Play(KaijuCue.DesSmallRoar, at, 1f, gain * (form == DeForm.Crawl ? 0.55f : 0.75f));
            else calls.Play(power ? KaijuCue.DesPowerRoar : KaijuCue.DesRoar, at, 0.5f, gain);
        }
        // the beam's continuous loop: started on first call, kept alive and moved while the beam fires
        private void BeamSound(Vector3 at)
        {
            // Each call refreshes the timestamp. BeamSoundTick stops the loop once 0.12 s pass
            // with no call.
            beamLoopAt = Time.time;
            if (beamLoop == null)
            {
                AudioClip loop = Sfx.Clip(KaijuCue.DesBeamLoop);
                // With no clip, or a volume near zero, no source is created, so the next call
                // tries again.
                if (loop == null) return;
                // The volume is fixed at creation; a change to the effect-volume setting does not
                // reach a loop that is already playing.
                float vol = Mathf.Clamp01(Plugin.SfxVol.Value * (form == DeForm.Perfect ? 0.85f : 0.6f));
                if (vol <= 0.001f) return;
                GameObject o = new GameObject("TAE_DestoroyahBeamLoop");
                beamLoop = o.AddComponent<AudioSource>();
                // A mostly 3D sound with linear falloff between 15 and 250 units and no Doppler
                // shift, so the moving beam does not bend in pitch.
                beamLoop.playOnAwake = false; beamLoop.spatialBlend = 0.8f;
                beamLoop.rolloffMode = AudioRolloffMode.Linear; beamLoop.minDistance = 15f; beamLoop.maxDistance = 250f;
                beamLoop.dopplerLevel = 0f; beamLoop.volume = vol; beamLoop.clip = loop; beamLoop.loop = true; beamLoop.Play();
            }
            beamLoop.transform.position = at;
        }
        // detonates a stale beam trail and stops the loop once the beam no longer feeds it
        private void BeamSoundTick()
        {
            // A trail that has not been fed for 0.15 s, or whose owner is dying, dead or gone, is
            // detonated before the sound check.
            if (beamTrail.Count > 0 && (Time.time - beamTrailAt > 0.15f || dying || dead || gone)) BeamDetonate();
            if (beamLoop == null) return;
            if (Time.time - beamLoopAt > 0.12f || dying || dead || gone) StopBeamSound();
        }
        private void StopBeamSound()
        {
            if (beamLoop == null) return;
            beamLoop.Stop();
            // The whole host object is destroyed, not only the AudioSource; clearing the field
            // lets BeamSound build a new one later.
            UnityEngine.Object.Destroy(beamLoop.gameObject);
            beamLoop = null;
        }

        // ---- loop ----------------------------------------------------------------------------

        private void Update()
        {
            if (!inited) return;
            // Errors are reported once per key, and the next frame runs Tick again.
            try { Tick(Time.deltaTime); }
            catch (Exception ex) { Plugin.WarnOnce("detick", "Destoroyah error: " + ex); }
        }
        /// <summary>
        /// Wraps one subsystem so an exception in it does not skip the subsystems after it in Tick.
        /// </summary>
        private void Guard(string key, Action a) { try { a(); } catch (Exception ex) { Plugin.WarnOnce(key, "Destoroyah error (" + key + "): " + ex); } }

        private void Tick(float dt)
        {
            // original unit destroyed by gameplay → clean up
            if (u == null || u.unit == null) { if (!gone) Destroy(this); return; }
            // A paused frame or a missing rig does nothing.
            if (dt <= 0f || rig == null) return;
            float now = Time.time;

            // HideHost is retried up to 40 times, every 0.25 s of unscaled time, which is about 10
            // seconds whatever the time scale.
            if (hideTries < 40 && Time.unscaledTime >= hideT) { hideT = Time.unscaledTime + 0.25f; hideTries++; HideHost(); }

            // A gone titan only keeps posing; none of the combat logic runs.
            if (gone) { Guard("depose", delegate { UpdatePose(dt); }); return; }

            // get ready (input-locked, not battle-running)
            if (!Game.BattleRunning && !started)
            {
                Vector3 c = u.Center;
                // Before battle the titan is pinned to the host centre, the ground is sampled from
                // 2 units above, and altitude and the health baseline are reset every frame.
                pos = c;
                groundY = Fx.Ground(c + Vector3.up * 2f).y;
                alt = RestAlt; altWant = alt; lastHealth = u.Health;
                Settle();
                Guard("depose", delegate { UpdatePose(dt); });
                Guard("debars", UpdateBars);
                return;
            }
            if (!started)
            {
                started = true;
                // The first battle frame delays the first move by 1.5 s and turns to face the
                // target if it is more than 1 unit away.
                nextMoveAt = now + 1.5f;
                RefreshFoes();
                if (target != null)
                {
                    Vector3 d = Foot(target) - pos;
                    if (d.sqrMagnitude > 1f) yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                }
            }

            if (dead || dying)
            {
                // While dying or dead only the death timer, altitude easing, pose and bars run.
                deathT += dt;
                alt = Mathf.Lerp(alt, altWant, Damp(4f, dt));
                Guard("depose", delegate { UpdatePose(dt); });
                Guard("debars", UpdateBars);
                return;
            }

            // killed by gameplay
            if (u.Dead) { BeginDeath(null); return; }

            if (!Plugin.DamageHooked)
            {
                // Without the damage hook, loss of host health is found by polling. Drops of 0.5
                // or less are ignored, as are gains.
                float diff = lastHealth - u.Health;
                if (diff > 0.5f) TakeHit(diff, null);
            }
            // TakeHit can start the death, and then the rest of the frame is skipped.
            if (dying) return;

            // the zero trap (see KaijuOps.StuckAtNothing)
            if (KaijuOps.StuckAtNothing(ref zeroFor, hp, maxHp, false, dt)) hp = 0f;
            if (hp <= 0f) { BeginDeath(null); return; }
            // Internal hp is the authority; the host's Health is rewritten only when it drifts by
            // more than 0.5.
            if (Mathf.Abs(u.Health - hp) > 0.5f) u.Health = hp;
            lastHealth = hp;

            // A negative emergeT means the emerge timer is not counting.
            if (emergeT >= 0f) emergeT += dt;
            RefreshFoes();
            LifeTick(dt);
            BeamSoundTick();
            Guard("deult", delegate { UltTick(dt); });
            Guard("dehive", delegate { HiveTick(dt); });
            Guard("demitosis", delegate { MitosisTick(dt); });

            if (!busy && !skyHeld)
            {
                // Think runs only while the battle is running and after nextMoveAt. Idle runs only
                // if Think did not start a move.
                if (Game.BattleRunning && now >= nextMoveAt) Guard("dethink", Think);
                if (!busy) Idle(dt);
            }
            // a sky throw that never resolved into a fall-toss settles
            if (skyHeld && Time.time - skyAt > 1.2f) { skyHeld = false; poseOwn = false; }

            // Altitude eases slowly in the air (rate 1.8) and quickly on the ground (rate 5).
            alt = Mathf.Lerp(alt, altWant, Damp(Airborne ? 1.8f : 5f, dt));
            // While idle on the ground the target altitude keeps snapping back to the resting
            // height.
            if (!busy && !Airborne) altWant = RestAlt;

            Guard("depose", delegate { UpdatePose(dt); });
            Guard("degrip", delegate { GripTick(dt); });
            // The fixed-step pin reads the drawn pose, so it runs after UpdatePose.
            if (mans.Count > 0) Guard("deman", delegate { ManTick(dt); });
            Guard("debars", UpdateBars);
        }

        // fixed-step physics pin: drags the host unit's rigidbodies toward the drawn body
        private void FixedUpdate()
        {
            if (!inited || u == null || u.unit == null) return;
            // Body boxes follow the pose even before the battle starts and while dying; only a
            // dead titan stops placing them.
            if (!dead) PlaceBoxes();
            if (!started || dead || dying || u.rigs == null) return;      // menu-screen foes and corpses integrate freely
            // The pin target is the chest once a pose exists, else 1.2 above the ground, and it is
            // never lower than that.
            Vector3 planted = poseSet ? Chest : new Vector3(pos.x, groundY + 1.2f, pos.z);
            // A gone titan's host is parked 60 units below its position.
            if (gone) planted = pos + Vector3.down * 60f;
            else if (planted.y < groundY + 1.2f) planted.y = groundY + 1.2f;
            Vector3 dev = planted - u.Center;
            // Past 10 units of drift (squared 100) the whole unit is teleported. SyncTransforms
            // makes the physics step see the new position at once.
            if (dev.sqrMagnitude > 100f)
            {
                // wild drift: snap the whole unit, then integrate normally
                u.go.transform.position += dev;
                Physics.SyncTransforms();
                dev = Vector3.zero;
            }
            // The target velocity is ten times the offset, capped at 60: 3 units off gives 30, and
            // 8 units off gives 60.
            Vector3 vWant = Vector3.ClampMagnitude(dev * 10f, 60f);
            for (int i = 0; i < u.rigs.Length; i++)
            {
                Rigidbody r = u.rigs[i];
                // Blending 70% toward the target keeps some of each body's own motion; kinematic
                // bodies are skipped.
                if (r != null && !r.isKinematic) r.velocity = Vector3.Lerp(r.velocity, vWant, 0.7f);
            }
            // carried units ride on their carry points
            for (int ci = 0; ci < carried.Count; ci++) if (carried[ci].unit != null) Hydra.Carry(carried[ci], carryAt[ci]);
        }

        private IEnumerator Run(IEnumerator move, bool physical = false)
        {
            busy = true;
            // Exploit quickens PHYSICAL moves only
            tempo = physical ? (form == DeForm.Perfect ? 1.2f : 1f) * (Exploiting ? 0.88f : 1f) : 1f;
            while (true)
            {
                bool more;
                // Combat.Actor brackets every step of THIS move, so hits it lands carry the right assailant
                UnitRef prev = Combat.Actor;
                Combat.Actor = u;
                // The move ends early once the titan is dying, dead or gone. An exception in a
                // step also ends it, and the previous Actor is restored either way.
                try { more = !dying && !dead && !gone && move.MoveNext(); }
                catch (Exception ex) { Plugin.WarnOnce("demove", "Destoroyah move error: " + ex); more = false; }
                finally { Combat.Actor = prev; }
                if (!more) break;
                yield return null;
            }
            tempo = 1f;
            // After an ordinary end, EndMove sets the next move delay and physical moves add
            // 0.3–0.7 s more, halved while Exploiting. A stop through Interrupt never reaches this
            // line; Interrupt calls EndMove itself.
            if (!dying && !dead && !gone) { ReleaseAll(); EndMove(); if (physical) nextMoveAt += Random.Range(0.3f, 0.7f) * (Exploiting ? 0.5f : 1f); }
        }
        private void EndMove()
        {
            // Clears the per-move flags and the Combat actor binding, settles the pose, and
            // schedules the next decision 0.25–0.6 s ahead (×0.6 while Exploiting).
            Combat.EndActor(u);
            busy = false; tempo = 1f;
            staying = false; downT = 0f;
            regrowing = false;
            Settle();
            nextMoveAt = Time.time + Random.Range(0.25f, 0.6f) * (Exploiting ? 0.6f : 1f);
            // An active ult is finished by any move ending.
            if (ultOn) UltDone();
        }
        private void Interrupt()
        {
            // Stops every coroutine on this titan, the beam or hold ones included, not only the
            // current move.
            StopAllCoroutines();
            ScreenFx.EndHitstopNow();   // impact pauses die with the coroutines that ran them
            ReleaseAll();
            EndMove();
        }

        // per-frame (60 Hz) chance -> a roll over this tick
        private static bool Per(float chancePerFrame, float dt)
        {
            // Rolls once per tick against the frame-rate-corrected chance.
            return Random.value < Fk(chancePerFrame, dt);
        }
        private static bool PerF(float chancePerFrame) { return Per(chancePerFrame, Time.deltaTime); }
        // per-frame (60 Hz) chance -> the probability over dt, frame-rate independent
        private static float Fk(float kPerFrame, float dt) { return 1f - Mathf.Pow(1f - Mathf.Clamp(kPerFrame, 0f, 0.999f), Mathf.Max(0f, dt) * 60f); }

        private IEnumerator Wait(float seconds)
        {
            float t = 0f;
            // Tempo is read when the wait starts, so a later change does not alter it.
            seconds *= tempo;   // Exploit quickens the physical tempo
            while (t < seconds) { t += Time.deltaTime; yield return null; }
        }
        // progress 0..1 over `seconds`, stepped with the tempo-scaled dt
        private IEnumerator Over(float seconds, Action<float, float> step)
        {
            float t = 0f;
            float k = tempo;              // Exploit: the hive's strokes quicken
            // The duration stretches by tempo, and step receives dt/k, so the step's summed dt
            // stays at the nominal seconds: 1 s at tempo 1.2 runs 1.2 s and sums to 1.
            seconds *= k;
            while (t < seconds) { float dt = Time.deltaTime; t += dt; step(Mathf.Clamp01(t / seconds), dt / k); yield return null; }
        }

        // ---- horn slicer ----------------------------------------------------------------------

        // the blade grown from the horn: base → tip, a hot core on its last stretch, sparks and embers
        // off the edge, and scorched ground where it sweeps low.
        private void DrawSlicer(float len, float k)
        {
            // Nothing is drawn with the horn down or a blade shorter than 0.05.
            if (!HornUp || len < 0.05f) return;
            Vector3 tip = HornTip, d = HornDir;
            Vector3 outer = tip + d * len;
            // Two sines give a flicker of ±0.2, so the sheath widths vary between 0.8× and 1.2×.
            float jit = 1f + 0.12f * Mathf.Sin(Time.time * 47f) + 0.08f * Mathf.Sin(Time.time * 113f);
            // The layers run from wide and faint to thin and bright: an outer sheath past the tip,
            // an inner sheath, the blade, a hot core, and a white centre line.
            Glyphs.Line(HornBase, outer + d * (0.6f * S), 2.6f * S * jit, Pal.A(DePal.Sheath, 0.18f * k));
            Glyphs.Line(HornBase, outer, 1.6f * S * jit, Pal.A(DePal.Sheath, 0.4f * k));
            // blade body + the hot core toward the tip
            Glyphs.Line(tip - d * (0.6f * S), outer, 0.95f * S, Pal.A(DePal.Blade, 0.95f * k));
            Glyphs.Line(tip - d * (0.6f * S), outer - d * (0.3f * S), 0.45f * S, Pal.A(DePal.BladeHot, k));
            Glyphs.Line(tip, outer - d * (0.6f * S), 0.16f * S, Pal.A(Color.white, k));
            for (int i = 0; i < 3; i++)
            {
                // Three glows slide from tip to outer end, spaced a third of a cycle apart.
                float ph = Mathf.Repeat(Time.time * 3.2f + i / 3f, 1f);
                Glyphs.Glow(Vector3.Lerp(tip, outer, ph), 0.1f * S, 1.3f * S, Pal.A(DePal.BladeHot, 0.6f * k));
            }
            // The spark chance scales with k, so a fading blade sparks less.
            if (PerF(0.7f * k))
            {
                Vector3 p = Vector3.Lerp(tip, outer, Random.value);
                Glyphs.Bolt(p, p + Random.onUnitSphere * (Random.Range(1.5f, 3.5f) * S), 0.07f * S, Pal.A(DePal.BladeHot, 0.9f * k), Color.white, 0.5f * S, 0, 0.05f, 0);
            }
            Glyphs.Glow(outer, 0.1f * S, 2.4f * S * jit, Pal.A(DePal.Blade, 0.6f * k));
            if (PerF(0.5f)) Fx.Star(outer, 2.2f * S * k, DePal.BladeHot, 0.06f);
            if (PerF(0.5f)) Chunks.Emit(ChunkKind.Spark, Vector3.Lerp(tip, outer, Random.value), Random.insideUnitSphere * 5f, DePal.BladeHot, DePal.Sheath, 0.12f * S, 0.03f, 0.5f, 2f, 0.4f, groundY);
            // embers sweeping the floor under the slicer (terrain-clamped)
            Vector3 low = OnGround(outer);
            // A blade tip within 2.5·S of the terrain scorches it with blasts and dust.
            if (outer.y - low.y < 2.5f * S && PerF(0.5f * k)) { Fx.Blast(low, 1.6f * S, 6f); Fx3D.DustPuff(low, 1f * S * Titans.Smoke); }
            // The light slot is keyed from the instance id, so each titan's slicer keeps its own
            // light.
            Vfx.KeyLight(GetInstanceID() * 8 + 3, Vector3.Lerp(tip, outer, 0.5f), DePal.Blade, 45f * S, 4.5f * k, 0.3f);
        }

        // a moving slice of the edge: lingering lines between the previous and current tip
        private void SlashTrail(Vector3 prevTip, Vector3 tip, float k)
        {
            Vector3 hilt = HornTip;
            // the edge lingers at the stroked positions as held lines
            Glyphs.Line(prevTip, tip, 3.2f * S, Pal.A(DePal.Sheath, 0.3f * k), 0.32f);
            Glyphs.Line(prevTip, tip, 1.9f * S, Pal.A(DePal.Blade, 0.55f * k), 0.24f);
            Glyphs.Line(prevTip, tip, 0.7f * S, Pal.A(DePal.BladeHot, 0.95f * k), 0.16f);
            Glyphs.Line(hilt, Vector3.Lerp(prevTip, tip, 0.5f), 1.4f * S, Pal.A(DePal.Sheath, 0.22f * k), 0.14f);
            Glyphs.Line(Vector3.Lerp(hilt, prevTip, 0.5f), Vector3.Lerp(hilt, tip, 0.5f), 1.1f * S, Pal.A(DePal.Blade, 0.25f * k), 0.18f);
        }

        // an out-front slash crescent riding forward as it fades, scoring the ground it passes over
        // and hurting the small units it sweeps through.
        private IEnumerator SlashWave(Vector3 from, Vector3 dir, Vector3 across, float run, float width)
        {
            dir.Normalize();
            // Without a usable across vector, the crescent spans horizontally, perpendicular to
            // dir.
            Vector3 ax = across.sqrMagnitude > 0.0001f ? across.normalized : Vector3.Cross(Vector3.up, dir);
            Sfx.Play(Sfx.Whoosh, from, 1f, 0.7f);
            float t = 0f, dur = 0.45f;
            float trench = 0f;
            Vector3 last = from;
            while (t < dur)
            {
                t += Time.deltaTime;
                float p = Mathf.Clamp01(t / dur);
                // The eased progress makes the wave run out fast and slow as it fades.
                Vector3 at = from + dir * (run * Fx.Out(p));
                // The half width shrinks to half over the wave.
                float halfW = width * (1f - 0.5f * p);
                // Both arms trail back by 0.35 of the half width, so the crescent points forward.
                Vector3 l = at + ax * halfW - dir * (halfW * 0.35f), r = at - ax * halfW - dir * (halfW * 0.35f);
                Glyphs.Line(l, at, 1.6f * S, Pal.A(DePal.Blade, 0.8f * (1f - p)), 0.05f);
                Glyphs.Line(at, r, 1.6f * S, Pal.A(DePal.Blade, 0.8f * (1f - p)), 0.05f);
                Glyphs.Line(l, r, 0.5f * S, Pal.A(DePal.BladeHot, 0.9f * (1f - p)), 0.05f);
                Glyphs.Glow(at, 0.1f * S, halfW, Pal.A(DePal.Sheath, 0.3f * (1f - p)));
                // near the ground: a furrow, a blast and a world hit every few metres
                Vector3 feetWave = OnGround(at);
                if (at.y - feetWave.y < 4f * S)
                {
                    // Distance is counted only while the wave is within 4·S of the ground; every
                    // 3·S travelled leaves one furrow, blast and world hit.
                    trench += (at - last).magnitude;
                    if (trench > 3f * S)
                    {
                        trench = 0f;
                        VfxKit.Furrow(feetWave, Vector3.up, Flat(dir), 4f * S, 1.3f * S);
                        Fx.Blast(feetWave, 2f * S, 8f);
                        KaijuWorld.Hit(feetWave, 3f * S, 70f, Vector3.down, Harm.Fire, Blow.Swipe);
                    }
                }
                // Small units inside the half width (up to 12 found) are hurt on each frame they
                // are inside the sweep.
                SmallIn(at, halfW, scratch, 12);
                for (int i = 0; i < scratch.Count; i++) Hurt(scratch[i], Dmg(1200f), dir * 14f + Vector3.up * 5f);
                last = at;
                yield return null;
            }
        }

        // the blade's ignition at the horn tip: flash, burst lines, a ring, a star, a shake and the deploy cue.
        private void SlicerIgnite()
        {
            Vector3 tip = HornTip;
            Fx3D.Flash(tip, DePal.Blade, 40f * S, 5f, 0.25f);
            Anime.BurstLines(tip, DePal.BladeHot, 16f * S, 24, 0.22f);
            Fx.Ring(tip, Fx.Rot(HornDir, Vector3.up), 0.5f * S, 9f * S, 0.3f, Pal.A(DePal.Blade, 0.6f), true, true);
            Glyphs.Star(tip, 6f * S, Pal.A(DePal.BladeHot, 0.9f), 0.12f);
            ScreenFx.ShakeAt(tip, 0.6f, 0.2f);
            Sfx.Cue(KaijuCue.DesBladeDeploy, tip, 1f);
        }

        // the slicer reaching its target: small units just take damage; a giant either takes the full
        // cut (win) or clashes the blade away.
        private void SlicerLands(UnitRef t, Vector3 tip, bool win)
        {
            // Small units take a fixed damage and a shove; only giants reach the win or clash
            // split.
            if (!Alive(t)) return;
            Vector3 at = Aim(t);
            if (!t.Giant)
            {
                Hurt(t, Dmg(1500f), (at - pos).normalized * 16f);
                return;
            }
            if (Sfx.IsMetal(t)) Sfx.Cue(KaijuCue.MetalClash, at, 1f);
            if (win)
            {
                // A winning cut takes 0.18 via Share, then adds bleeding and an extra bleed before
                // the visuals.
                Share(t, 0.18f);
                Bleeding.Inflict(t, u, at, HornDir, 2.6f, 12f);
                KaijuOps.Bleed(u, t, 0.02f);
                // the impact: frames, burst lines, hitstop, shake, a wash and a flash, then an incision line across the target
                Anime.ImpactFrames(at, DePal.Blade, 4, 0.08f);
                Anime.BurstLines(at, DePal.BladeHot, 45f * S, 56, 0.35f);
                ScreenFx.Hitstop(0.26f, 0.02f);
                ScreenFx.ShakeAt(Chest, 1.8f, 0.45f);
                ScreenFx.Wash(DePal.Blade, 0.25f, 0.02f, 0.2f, 0.35f);        // blade-white out, fast cool back
                Fx3D.Flash(at, DePal.Blade, 90f * S, 9f, 0.4f);
                // The incision runs 1.6 girths each way along the horn direction, with its low end
                // jittered by up to S.
                Vector3 incLo = at - HornDir * (KaijuOps.Girth(t) * 1.6f) + Random.onUnitSphere * S;
                Vector3 incHi = at + HornDir * (KaijuOps.Girth(t) * 1.6f);
                Glyphs.Line(incLo, incHi, 2.4f * S, Pal.A(DePal.Blade, 0.7f), 0.35f);          // the edge
                Glyphs.Line(incLo, incHi, 0.6f * S, Pal.A(Color.white, 1f), 0.3f);      // the core
                VfxKit.Explosion(at, 3f * S, BlastKind.Electric);
                for (int i = 0; i < 18; i++) Chunks.Emit(ChunkKind.Blood, at, Random.insideUnitSphere * 9f + Vector3.up * 3f, new Color(0.6f, 0.05f, 0.05f), DePal.Blood, 0.25f * S, 0.1f * S, 1.6f, 10f, 0.2f, groundY);
                Sfx.Cue(KaijuCue.SwordClang, at, 1f);
                // The target reels away from this titan's position, flattened.
                KaijuOps.Reel(t, Flat(Foot(t) - pos));
            }
            else
            {
                // A lost clash only throws sparks back along the horn, with a shorter hitstop than
                // a winning cut.
                Fx.Clash(tip, -HornDir, true);
                Fx3D.Sparks(tip, -HornDir, 20, 14f, DePal.BladeHot, DePal.Sheath, 0.06f);
                Sfx.Cue(KaijuCue.SwordClang, tip, 1f);
                ScreenFx.Hitstop(0.1f, 0.05f);
            }
        }

        // a lost contest costs a fraction of the full health setting, scaled by damage taken (and the
        // cold-damage factor while chilled), then cries out and staggers away from the source.
        private void LoseContest(float fracOfHive, Vector3 from, UnitRef by)
        {
            if (!Fighting) return;
            // With frac 0.05, a health setting of 2000, TakenK 1 and a chill factor of 1.5, the
            // loss is 150. The chill factor is floored at 1, so it never reduces damage.
            float amount = fracOfHive * Mathf.Max(1f, Plugin.DeHealth.Value) * TakenK * (Chilled ? Mathf.Max(1f, Plugin.DeColdDamage.Value) : 1f);
            if (by != null) { lastHitBy = by; lastHitAt = Time.time; }
            ShareParts(amount, NearestBox(from), from);
            Lose(amount, from, by);
            Cry(1f);
            // The stagger is skipped while busy, so a lost contest does not break a running move.
            if (!dying && !dead && !busy) StaggerBy(pos - from);
        }

        // distance from a point to a segment
        private static float DistToSeg(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            // Projects p onto the segment with t clamped to 0..1; the 0.0001 floor handles a
            // zero-length segment. For p (1,1,0) and a segment from the origin to (2,0,0), t is
            // 0.5 and the distance is 1.
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(0.0001f, ab.sqrMagnitude));
            return (a + ab * t - p).magnitude;
        }
    }
}
