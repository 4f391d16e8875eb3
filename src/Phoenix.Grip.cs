/*
 * Drives a flying kaiju's combat side with three parts. The first adds speed-driven trail, cone,
 * boom and wake effects, measured from how far the body's centre moved each frame. The second
 * applies damage, knockdowns, grabs, shoves, hurls and direct body control to many species,
 * picking the first species field set on a UnitRef, with a generic fallback when none is set. The
 * third is a beam-dodge and held-sky/cinematic pose state, whose per-frame ticks compare stored
 * timestamps against Time.time to decide when each state lapses. Coroutine helpers run per frame
 * until their time is up or the target is gone or dead, with Bid and Unbid around direct control.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Phoenix : MonoBehaviour, IKaiju, IBeamEvader
    {
        // ---------------------------------------------------------------------
        //  The sonic trail: wing-tip trails, a vapour cone, a boom when crossing
        //  the speed threshold and a low wake, measured from the body's own motion.
        // ---------------------------------------------------------------------
        void VfxTick(float dt)
        {
            // Bails out before the pose exists and on near-zero frame times, which would blow up
            // the division below, and while dying or dead.
            if (!poseSet || dt <= 1e-5f || dying || dead) return;
            // The first tick only records the centre: with no previous position there is no
            // velocity yet, so nothing is emitted.
            if (!vfxSet) { vfxSet = true; vfxLastC = C; return; }
            // Velocity comes from the centre's displacement over the frame, so scripted moves
            // count the same as flight.
            Vector3 v = (C - vfxLastC) / dt;
            vfxLastC = C;
            // 62500 is 250 squared, and S is squared too, so the test stays in squared units
            // without a square root. vfxLastC is already updated, so the next frame measures from
            // the new spot.
            if (v.sqrMagnitude > 62500f * S * S) return;   // >250 m/s = a teleport, not flight
            float raw = v.magnitude;
            // Exponential smoothing that does not depend on frame rate: at rate 10 and dt 0.016
            // the blend factor is about 0.148 per frame.
            vfxSpeed = Mathf.Lerp(vfxSpeed, raw, 1f - Mathf.Exp(-10f * dt));
            // The heading only turns above 1 unit/s, so jitter near standstill cannot swing the
            // cone, streak and wake direction.
            if (raw > 1f) vfxDir = Vector3.Slerp(vfxDir, v / raw, 1f - Mathf.Exp(-12f * dt));
            // Keys for the trail and timer systems are offsets from this instance's ID: tk and
            // tk+1 for the two wing trails, tk+3 for the streak timer.
            int tk = GetInstanceID() * 8;
            // air ramps from 0 at 22S to 1 at 48S of smoothed speed. With S=1 and speed 35, air =
            // (35-22)/26 = 0.5.
            float air = Mathf.Clamp01((vfxSpeed - 22f * S) / (26f * S));
            if (aloft && air > 0f)   // Wing-tip trails.
            {
                // At air 0.5 each trail is 0.28S wide with alpha 0.525, and the next value is
                // 1.05.
                for (int i = 0; i < 2; i++)
                    VfxTrails.Push(tk + i, wingTip[i], (0.18f + 0.2f * air) * S, new Color(1f, 1f, 1f, 0.35f + 0.35f * air), 0.7f + 0.7f * air, false, 3f);
            }
            // A clean sharp condensation cone.
            if (vfxSpeed > 36f * S)
            {
                // Cone strength ramps from 36S to 50S. At 43S, c7 = 0.5 and the cone alpha is
                // 0.11.
                float c7 = Mathf.Clamp01((vfxSpeed - 36f * S) / (14f * S));
                // The cone sits 2.6S ahead of the centre on the heading and opens backwards along
                // -vfxDir.
                Glyphs.Cone(C + vfxDir * (2.6f * S), -vfxDir, 5.5f * S, 3f * S, new Color(1f, 1f, 1f, 0.22f * c7), 0f, false);
                // Streaks are throttled to one per 0.04 s for this instance by the keyed timer.
                if (VfxKit.Every(tk + 3, 0.04f))
                {
                    Vector3 rn = Random.onUnitSphere;
                    // Flattening a random direction onto the plane across the heading puts streaks
                    // on a ring around the flight line.
                    rn = Vector3.ProjectOnPlane(rn, vfxDir).normalized;
                    // Streaks start 1.5S to 3S off the line and drift backwards at 40% of the
                    // smoothed speed.
                    Chunks.EmitX(ChunkKind.Streak, C + rn * (Random.Range(1.5f, 3f) * S), -vfxDir * (vfxSpeed * 0.4f),
                        new Color(1f, 1f, 1f, 0.35f * c7), new Color(1f, 1f, 1f, 0f), 0.35f * S, 0.1f * S, 0.3f, 0f, 2f, float.NaN, 0f, 0);
                }
            }
            // SONIC BOOM: on crossing the speed threshold, at most every 2.5 s.
            bool fast = vfxSpeed > 46f * S;
            // The boom needs a rising edge (fast now, not fast last tick) and 2.5 s since the last
            // boom from any caller, because BoomFx stamps the time.
            if (fast && !vfxFast && Time.time - vfxBoomAt > 2.5f)
                BoomFx(C, vfxDir, 1f);
            // Stored every tick, so the boom is re-armed only by dropping below 46S and crossing
            // it again.
            vfxFast = fast;
            // The wake: a soft streak on the ground below while riding low.
            float hgtM = C.y - groundY;
            // The height is taken from the centre to groundY, so the wake shows only while the
            // centre is within 9S of the ground.
            if (vfxSpeed > 18f * S && hgtM < 9f * S)
            {
                // The wake timer runs only while conditions hold and then fires every 0.05 s.
                vfxWakeT -= dt;
                if (vfxWakeT <= 0f)
                {
                    vfxWakeT = 0.05f;
                    // Speed ramp times closeness to the ground. With S=1, speed 33 and height 4.5:
                    // 0.5 * (1 - 0.5) = 0.25.
                    float k = Mathf.Clamp01((vfxSpeed - 18f * S) / (30f * S)) * (1f - hgtM / (9f * S));
                    VfxKit.Wake(OnGround(C), vfxDir, k, S);
                }
            }
        }

        // Every boom call site funnels here: VfxKit.SonicBoom, stamping the cooldown.
        void BoomFx(Vector3 at, Vector3 dir, float k)
        {
            // The cooldown is stamped before the effect, so every caller resets the 2.5 s gate in
            // VfxTick.
            vfxBoomAt = Time.time;
            VfxKit.SonicBoom(at, dir, k, S, groundY);
        }

        // ---------------------------------------------------------------------
        //  A foe is reachable while alive and not aloft.  Pools follow the
        //  species' own numbers: a hydra's total HP, everything else its Hp or
        //  health.
        // ---------------------------------------------------------------------
        static bool Reachable(UnitRef o)
        {
            // A unit must exist and be alive. For hydra, phoenix and orga the field's Aloft must
            // also be false; other species count as reachable whenever alive.
            return o != null && o.unit != null && !o.Dead && (o.hydra == null || !o.hydra.Aloft)
                && (o.phoenix == null || !o.phoenix.Aloft) && (o.orga == null || !o.orga.Aloft);
        }

        /// <summary>
        /// Returns the pool of the first species field set, in this fixed order; a unit with none
        /// falls back to Health, floored at zero.
        /// </summary>
        static float Pool(UnitRef o)
        {
            if (o.hydra != null) return o.hydra.TotalHp;
            if (o.beast != null) return o.beast.Hp;
            if (o.levi != null) return o.levi.Hp;
            if (o.phoenix != null) return o.phoenix.hp;
            if (o.mech != null) return o.mech.Hp;
            if (o.orga != null) return o.orga.Hp;
            if (o.gigan != null) return o.gigan.Hp;
            if (o.mothra != null) return o.mothra.Hp;
            if (o.sgod != null) return o.sgod.Hp;
            if (o.bio != null) return o.bio.Hp;
            return Mathf.Max(0f, o.Health);
        }

        bool Wins(UnitRef t)
        {
            float myth = Pool(t);
            // Win chance is 0.5 plus 0.6 times the relative HP gap, clamped to 0.2..0.8. For hp
            // 300 vs 100: 0.5 + 0.6*200/400 = 0.8; equal pools give 0.5. Max(1, ...) keeps the
            // divisor positive when both pools are zero.
            return Random.value < Mathf.Clamp(0.5f + 0.6f * (hp - myth) / Mathf.Max(1f, hp + myth), 0.2f, 0.8f);
        }

        // ---------------------------------------------------------------------
        //  Striking: every blow comes from the TARGET's own pool, on the species'
        //  own scale.
        // ---------------------------------------------------------------------
        void Share(UnitRef t, float frac)
        {
            // Missing or dead targets take nothing, and no music hit is reported.
            if (t == null || t.unit == null || t.Dead) return;
            // For giants the music system gets a reading taken before the hit, passed to Hit after
            // the damage; non-giants pass 0.
            float preHp = t.Giant ? KaijuMusic.Before(u, t) : 0f;
            // The share is scaled by this unit's Corrosion.Output before dispatch.
            frac *= Corrosion.Output(u);
            // Each species loses the fraction of its own pool. The fallback turns the fraction
            // into absolute damage: 0.1 of MaxHealth 500 is 50.
            if (t.hydra != null) t.hydra.TakeShare(frac);
            else if (t.beast != null) t.beast.TakeShare(frac);
            else if (t.levi != null) t.levi.LoseShare(frac);
            else if (t.phoenix != null) t.phoenix.LoseShare(frac);
            else if (t.mech != null) t.mech.LoseShare(frac);
            else if (t.orga != null) t.orga.LoseShare(frac);
            else if (t.gigan != null) t.gigan.LoseShare(frac);
            else if (t.mothra != null) t.mothra.LoseShare(frac);
            else if (t.sgod != null) t.sgod.LoseShare(frac);
            else if (t.bio != null) t.bio.LoseShare(frac);
            else Hurt(t, frac * t.MaxHealth, Vector3.zero);
            // Runs after whichever branch applied the damage.
            KaijuMusic.Hit(u, t, preHp);
        }

        // ---------------------------------------------------------------------
        //  Grapple/throw.  Hydra exposes SeizeBy/SeizedPose/SeizeEnd and
        //  TakeShare; Beast exposes the same, so the bird drives them directly
        //  while it carries them.
        // ---------------------------------------------------------------------
        bool Seize(UnitRef t)
        {
            // Only a hydra, a beast or a unit with no species field can be seized; any other
            // species field refuses.
            if (t == null || t.unit == null || t.Dead || t.levi != null || t.phoenix != null || t.mech != null || t.orga != null || t.gigan != null || t.mothra != null || t.sgod != null || t.bio != null) return false;
            // Hydra and beast can refuse SeizeBy, and then nothing is held and prey is unchanged.
            if (t.hydra != null) { if (!t.hydra.SeizeBy()) return false; }
            else if (t.beast != null) { if (!t.beast.SeizeBy()) return false; }
            // Units with no species field are held with no pose callback; only preyAt tracks them.
            prey = t; preyAt = Aim(t);
            return true;
        }

        // The grip pose: the prey hangs at `at`.
        void Keep(UnitRef t, Vector3 at, float rollDeg)
        {
            // Only the current prey is posed, so calls with a stale reference do nothing.
            if (t == null || prey != t) return;
            preyAt = at;
            if (t.hydra != null) t.hydra.SeizedPose(at, rollDeg);
            else if (t.beast != null) t.beast.SeizedPose(at, rollDeg);
        }

        // Let go: down=true the drop to earth (with a crater for flung bodies),
        // down=false the release into a fall, kicked with `vel`.
        void Drop(UnitRef t, Vector3 vel, bool down)
        {
            if (t == null) return;
            // prey is cleared before the unit check, so a destroyed unit still frees the slot.
            if (prey == t) prey = null;
            if (t.unit == null) return;
            // Species without SeizeEnd are flung by Hydra.Fling with the velocity, and a downward
            // drop also tracks a crater sized by Hydra.SizeOf.
            if (t.hydra != null) t.hydra.SeizeEnd(vel, down);
            else if (t.beast != null) t.beast.SeizeEnd(vel, down);
            else { Hydra.Fling(t, vel); if (down) Crater.Track(t, Hydra.SizeOf(t)); }
        }

        void ReleaseAll()
        {
            // Released with zero velocity as a fall (down=false), then the clutch list is emptied.
            if (prey != null) Drop(prey, Vector3.zero, false);
            prey = null;
            clutch.Clear();
        }

        internal void Pushed(Vector3 delta)
        {
            // Other kaiju's BidMove lands here; the push is dropped while not fighting, aloft or
            // crashing.
            if (Fighting && !aloft && !crashing) MoveBy(delta);
        }

        // A single strong shove along `dir`: small units are launched, giants are
        // walked over `seconds`.  `fall` ends with a knockdown.
        void Shove(UnitRef t, Vector3 dir, float dist, float seconds, bool fall, bool guard)
        {
            if (t == null || t.unit == null || t.Dead) return;
            // The shove is flattened to the ground plane, so a purely vertical direction does
            // nothing.
            dir.y = 0f;
            if (dir.sqrMagnitude < 1e-6f) return;
            dir.Normalize();
            // Non-giants get a Skid launch at dist/seconds*1.3, with seconds floored at 0.1. For
            // example, 10 over 0.8 s gives 16.25.
            if (!t.Giant) { Skid.Launch(t, dir, dist / Mathf.Max(0.1f, seconds) * 1.3f, seconds, Hydra.SizeOf(t), Hydra.Weight(t), fall); return; }
            StartCoroutine(ShoveOn(t, dir, dist, seconds, fall, guard));
        }

        IEnumerator ShoveOn(UnitRef t, Vector3 dir, float dist, float seconds, bool fall, bool guard)
        {
            // Movement applies even if direct control is refused; only the posing needs it.
            bool bid = Bid(t);
            float moved = 0f, trench = 0f, tt = 0f;
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            while (tt < seconds && t.unit != null && !t.Dead)
            {
                float dt = Time.deltaTime; tt += dt;
                float kk = Mathf.Clamp01(tt / seconds);
                // step is the increase in eased distance since last frame. kk reaches 1 on the
                // last frame, so the total comes to dist*Fx.Out(1).
                float step = dist * Fx.Out(kk) - moved;
                moved += step;
                // Every 2.2S of travel drops a ground crack under the foot and two dust puffs 2.2S
                // to either side.
                trench += step;
                BidMove(t, dir * step);
                // The target faces back against the push and reaches toward a point 4S behind it.
                // Its crouch eases from 0.9 to 0.5, or stays at 0.7 when guarding.
                if (bid) BidPose(t, Foot(t) - dir * 10f, guard, Aim(t) - dir * (4f * S), guard ? 0.7f : 0.9f - 0.4f * kk);
                if (trench > 2.2f * S)
                {
                    trench = 0f;
                    Vector3 gp = OnGround(Foot(t));
                    Fx.GroundCrack(gp, Vector3.up, 3f * S, false);
                    for (int s = -1; s <= 1; s += 2) Fx3D.DustPuff(gp + side * (s * 2.2f * S) + Vector3.up * 0.4f, 2.4f * S);
                }
                yield return null;
            }
            // Control is handed back before any knockdown so Floor acts on a free body.
            if (bid) Unbid(t);
            // The knockdown happens only for a target still alive at the end, at speed 4.
            if (fall && t.unit != null && !t.Dead) Floor(t, dir, 4f);
        }

        // Floor a kaiju with ONE blow, whatever the species: its own knockdown,
        // else the generic Skid throw.
        void Floor(UnitRef t, Vector3 away, float speed)
        {
            if (t == null || t.unit == null || t.Dead) return;
            // A beast also gets the speed and a fixed 3; other species knock with direction only.
            if (t.hydra != null) { t.hydra.Knock(away); return; }
            if (t.beast != null) { t.beast.Knock(away, speed, 3f); return; }
            if (t.levi != null) { t.levi.Knock(away); return; }
            if (t.phoenix != null) { t.phoenix.Knock(away); return; }
            if (t.mech != null) { t.mech.Knock(away); return; }
            if (t.orga != null) { t.orga.Knock(away); return; }
            if (t.gigan != null) { t.gigan.Knock(away); return; }
            if (t.mothra != null) { t.mothra.Knock(away); return; }
            if (t.sgod != null) { t.sgod.Knock(away); return; }
            if (t.bio != null) { t.bio.Knock(away); return; }
            // Units with no species field get a 1.2 s Skid throw that ends in a fall.
            Skid.Launch(t, away, speed, 1.2f, Hydra.SizeOf(t), Hydra.Weight(t), true);
        }

        // Hurl a kaiju along `dir`: small units are slammed, seizable giants
        // carried through the air, the rest floored and shoved.
        void Hurl(UnitRef t, Vector3 dir, float dist)
        {
            if (t == null || t.unit == null) return;
            if (!t.Giant)
            {
                // Non-giants are slammed and dist is ignored.
                Slam.Launch(t, dir, Hydra.SizeOf(t), Hydra.Weight(t));
                return;
            }
            // If hydra is set, its SeizeBy alone decides; otherwise only a beast that accepts is
            // carried.
            if (t.hydra != null ? t.hydra.SeizeBy() : t.beast != null && t.beast.SeizeBy())
            {
                StartCoroutine(HurlOn(t, dir, dist));
                return;
            }
            // Giants that cannot be carried are knocked at speed 14, then shoved 40% of dist over
            // 0.8 s with no fall and no guard.
            Floor(t, dir, 14f);
            Shove(t, dir, dist * 0.4f, 0.8f, false, false);
        }

        IEnumerator HurlOn(UnitRef t, Vector3 dir, float dist)
        {
            // The arc starts from the target's aim point when the hurl begins and is not re-read.
            Vector3 from = Aim(t);
            float tt = 0f;
            while (tt < 0.95f && t.unit != null && !t.Dead)
            {
                tt += Time.deltaTime;
                float k = Mathf.Clamp01(tt / 0.95f);
                // Linear travel along dir plus a sine hump peaking 7S high at k=0.5, while the
                // roll turns from 60 to 280 degrees.
                Vector3 p = from + dir * (dist * k) + Vector3.up * (Mathf.Sin(k * Mathf.PI) * 7f * S);
                if (t.hydra != null) t.hydra.SeizedPose(p, 60f + 220f * k);
                else if (t.beast != null) t.beast.SeizedPose(p, 60f + 220f * k);
                if (Random.value < 0.6f) Fx3D.Steam(p + Random.insideUnitSphere * (2f * S), 2, 2f * S);
                if (Random.value < 0.5f) Fx3D.Embers(p, 3, 3f * S);
                yield return null;
            }
            // The landing is taken from the start point plus dist, so the thud and dust play even
            // if the target died mid-arc.
            Vector3 land = OnGround(from + dir * dist);
            Thud(land, 3f);
            Fx3D.DustBlast(land, 6f * S);
            // A target that died but still exists still gets SeizeEnd, as a downward drop along
            // dir.
            if (t.unit == null) yield break;
            if (t.hydra != null) t.hydra.SeizeEnd(dir, true);
            else if (t.beast != null) t.beast.SeizeEnd(dir, true);
        }

        // Take / give direct control of a giant's body, mirroring
        // Hydra.Direct/Undirect.
        bool Bid(UnitRef t)
        {
            if (t == null || t.unit == null || t.Dead) return false;
            // Only hydra and beast can be directed; every other case returns false, so callers
            // skip posing and Unbid.
            if (t.hydra != null) return t.hydra.Direct();
            if (t.beast != null) return t.beast.Direct();
            return false;
        }

        void BidPose(UnitRef t, Vector3 face, bool hands, Vector3 handsAt, float crouchK)
        {
            if (t == null || t.unit == null) return;
            // Hydra turns and aims its heads with weight 0.8 or 0.2; crouchK is used only by the
            // beast.
            if (t.hydra != null) { t.hydra.Face(face); t.hydra.DirectHeads(handsAt, hands ? 0.8f : 0.2f, false); }
            else if (t.beast != null) t.beast.DirectPose(face, hands, handsAt, crouchK, 0f);
        }

        void BidMove(UnitRef t, Vector3 delta)
        {
            if (t == null || t.unit == null) return;
            // Directed species move their own body, and the rest are moved through Pushed; units
            // with no species field do not move.
            if (t.hydra != null) t.hydra.DirectMove(delta);
            else if (t.beast != null) t.beast.DirectMove(delta);
            else if (t.levi != null) t.levi.Pushed(delta);
            else if (t.phoenix != null) t.phoenix.Pushed(delta);
            else if (t.mech != null) t.mech.Pushed(delta);
            else if (t.orga != null) t.orga.Pushed(delta);
            else if (t.gigan != null) t.gigan.Pushed(delta);
            else if (t.mothra != null) t.mothra.Pushed(delta);
            else if (t.sgod != null) t.sgod.Pushed(delta);
            else if (t.bio != null) t.bio.Pushed(delta);
        }

        void Unbid(UnitRef t)
        {
            if (t == null || t.unit == null) return;
            // Only hydra and beast have control to give back.
            if (t.hydra != null) t.hydra.Undirect();
            else if (t.beast != null) t.beast.Undirect();
        }

        // Leap: small units are pushed, giants carried along `delta` over `seconds`.
        void Leap(UnitRef t, Vector3 delta, float seconds)
        {
            if (t == null || t.unit == null) return;
            // Giants are carried over time; delta and seconds apply only to them.
            if (t.Giant) { StartCoroutine(LeapOn(t, delta, seconds)); return; }
            // Small units get a fixed impulse of 18 along delta plus 8 up, whatever the length of
            // delta.
            t.Push(delta.normalized * 18f + Vector3.up * 8f);
        }

        IEnumerator LeapOn(UnitRef t, Vector3 delta, float seconds)
        {
            bool bid = Bid(t);
            float tt = 0f;
            // Launch dust and a blast are placed on the ground under the foot at the start.
            Vector3 start = OnGround(Foot(t));
            Fx3D.DustBlast(start, 3f * S);
            Fx.Blast(start, 8f * S, 6f);
            while (tt < seconds && t.unit != null && !t.Dead)
            {
                float dt = Time.deltaTime; tt += dt;
                // Each frame moves delta times its share of the duration.
                BidMove(t, delta * (dt / seconds));
                // The crouch rises and falls as a sine, peaking at 0.9 halfway through.
                if (bid) BidPose(t, Foot(t) + delta, false, Aim(t) + delta, 0.9f * Mathf.Sin(Mathf.Clamp01(tt / seconds) * Mathf.PI));
                if (Random.value < 0.5f) Fx3D.DustPuff(OnGround(Foot(t)) + Vector3.up * 0.3f, 2.4f * S);
                yield return null;
            }
            if (bid) Unbid(t);
        }

        // Smoke: steam and embers around the foe for `seconds`.
        IEnumerator Smoke(UnitRef t, float seconds)
        {
            // fxT starts at zero, so the first frame emits at once.
            float tt = 0f, fxT = 0f;
            while (tt < seconds && t.unit != null && !t.Dead)
            {
                float dt = Time.deltaTime; tt += dt;
                fxT -= dt;
                if (fxT <= 0f)
                {
                    // Bursts every 0.12 s; embers join about 40% of them.
                    fxT = 0.12f;
                    Fx3D.Steam(Aim(t) + Random.insideUnitSphere * (3f * S), 3, 2.4f * S);
                    if (Random.value < 0.4f) Fx3D.Embers(Aim(t), 2, 3f * S);
                }
                yield return null;
            }
        }

        // ---------------------------------------------------------------------
        //  Beam dodging.
        // ---------------------------------------------------------------------
        public bool Evading { get { return evading; } }
        /// <summary>
        /// The decoy point EvadeTick moves along the beam line.
        /// </summary>
        public Vector3 Decoy { get { return decoy; } }

        public void BeamOn(Vector3 from, Color col)
        {
            beamFrom = from;
            // Refreshed on each call; EvadeTick treats the beam as live within 0.3 s of the latest
            // call.
            beamSeenAt = Time.time;
            beamSeen = true;
        }

        // A beam warning from `attacker`: start an evade, at most once every 12 s.
        internal void BeamWarning(UnitRef attacker, Vector3 from)
        {
            // No evade starts while not fighting, already evading, crashing or downed.
            if (!Fighting || evading || crashing || downT > 0f) return;
            // The 12 s cooldown counts from the last accepted warning only.
            if (Time.time - lastBeamDodge < 12f) return;
            lastBeamDodge = Time.time;
            // Flags reset so the new evade waits for the beam before moving the decoy or dodging.
            evading = true; beamSeen = false; beamDodged = false; passSet = false;
            evadeSince = Time.time;
            beamFrom = from; beamWho = attacker;
            // The decoy starts at the body centre, or at pos before a pose exists.
            decoy = poseSet ? C : pos;
        }

        // The evade runs until the beam stops or 9 s pass; the decoy is thrown
        // along the beam line and the body dodges once.
        void EvadeTick(float dt)
        {
            if (!evading) return;
            float now = Time.time;
            bool live = now - beamSeenAt < 0.3f;
            // The evade ends once a seen beam stops for 0.3 s, or after 9 s, leaving 1.2 s of
            // invulnerability.
            if ((beamSeen && !live) || now - evadeSince > 9f)
            {
                evading = false;
                invulnUntil = now + 1.2f;
                return;
            }
            // Until the beam is seen, the decoy follows the centre.
            if (!beamSeen) { decoy = C; return; }
            // While the beam is seen, invulnerability is refreshed to 0.4 s each tick.
            invulnUntil = now + 0.4f;
            if (!passSet)
            {
                passSet = true;
                // The decoy is thrown once, away from the beam source, by 55S. If that heads
                // downward, reach stops at ground level: 20 above ground with away.y -0.5 caps it
                // at 40.
                Vector3 away = decoy - beamFrom;
                away = away.sqrMagnitude > 1e-4f ? away.normalized : fwd;
                float reach = 55f * S;
                if (away.y < -0.05f) reach = Mathf.Min(reach, (decoy.y - groundY) / -away.y);
                decoy += away * reach;
            }
            // One dodge per evade; while busy it waits for a later tick.
            if (beamDodged || busy) return;
            beamDodged = true;
            // Aloft it runs the sonic dodge; on the ground it runs a hop dodge, but only against
            // an attacker that still exists.
            if (aloft) { StartCoroutine(Run(SonicDodge(beamFrom))); return; }
            if (beamWho != null && beamWho.unit != null) StartCoroutine(Run(HopDodge(beamWho)));
        }

        internal bool SkyReady { get { return Fighting && !busy && downT <= 0f && !crashing && !carried; } }
        internal bool SkyHeld { get { return (skyHeld || staged) && Fighting; } }

        // Take the air for a held sky sequence.  self=false also interrupts the
        // current action, runs the hold and binds the combat slot.
        internal bool SkyHold(bool self)
        {
            if (!Fighting || crashing) return false;
            if (!self)
            {
                if (!Combat.May(u)) return false;
                Interrupt();
            }
            // The takeoff cue plays only on the switch from ground to air.
            if (!aloft) calls.Play(KaijuCue.Takeoff, C, 1.6f, 0.85f);
            aloft = true; inDuel = true;
            skyHeld = true; skyAt = Time.time;
            // The hold starts once it is flagged: its first step runs at once and would otherwise
            // find nothing held.
            if (!self)
            {
                // Runs after skyHeld is set, because the coroutine's first step checks it at once.
                StartCoroutine(Run(SkyHeldOn()));
                Combat.Bind(u, Combat.Kind.Sky);
            }
            return true;
        }

        // The hold lapses a second after the last SkyPose.
        IEnumerator SkyHeldOn()
        {
            // Keeps inDuel up each frame and ends when the flags clear, fighting stops, or 1 s
            // passes with no skyAt refresh.
            while ((skyHeld || staged) && Fighting && Time.time - skyAt < 1f)
            {
                inDuel = true;
                yield return null;
            }
            skyHeld = false; staged = false;
        }

        // Drive the held body's pose per frame: the bird's chest is `chest`,
        // fly blends the glide pitch, flap the flap rate, strike the beak, and
        // strikeAt is the head's look target.
        internal void SkyPose(Vector3 chest, float yawDeg, float rollDeg, float pitchDeg, float fly, float flap, float strike, Vector3 strikeAt)
        {
            // Ignored unless a sky or stage hold is active; each accepted call keeps the hold
            // alive.
            if (!skyHeld && !staged) return;
            skyAt = Time.time;
            inDuel = true;
            yaw = yawDeg;            // heading about up
            // Only the horizontal part goes to pos; height goes to alt, floored at standing
            // height.
            pos = new Vector3(chest.x, pos.y, chest.z);
            alt = Mathf.Max(StandH * S, chest.y - groundY);
            // Aloft when above 1.3 times standing height or when fly is over 0.1.
            aloft = alt > StandH * S * 1.3f || fly > 0.1f;
            // Pitch goes from 32 degrees at fly 0 to 4 at fly 1, plus pitchDeg.
            pitch = Mathf.Lerp(32f, 4f, fly) + pitchDeg;
            // Whole turns are stripped while keeping the sign: 400 gives 40, and -400 gives -40.
            float turns = Mathf.Floor(Mathf.Abs(rollDeg) / 360f) * 360f * Mathf.Sign(rollDeg);
            bank = rollDeg - turns;
            // Wings stay open but flap only while aloft.
            wingOpen = 1f; flapRate = Mathf.Lerp(0.6f, 1.5f, flap) * (aloft ? 1f : 0f); flapAmp = 38f;
            tuck = aloft ? 1f : 0f; limp = 0f;
            headBusy = true; headLook = strikeAt; beakWant = strike;
        }

        internal void SkyRelease()
        {
            skyHeld = false; staged = false;
        }

        internal void SkyFall(Vector3 dir)
        {
            skyHeld = false; staged = false; inDuel = false;
            // Invulnerability is cleared before the knockdown.
            invulnUntil = 0f;
            Knock(dir);
        }

        // ---------------------------------------------------------------------
        //  Cinematic hold: posed per frame like SkyHold, bound as a cinema round.
        // ---------------------------------------------------------------------
        internal bool StageHold()
        {
            if (!Fighting || crashing) return false;
            if (!Combat.May(u)) return false;
            Interrupt();
            staged = true; inDuel = true;
            // skyAt is stamped so SkyHeldOn's 1 s timeout counts from now.
            skyAt = Time.time;
            StartCoroutine(Run(SkyHeldOn()));
            Combat.Bind(u, Combat.Kind.Cinema);
            return true;
        }

        internal void StageEnd(Vector3 away, float stun)
        {
            // The flags clear even when not fighting; only the crash needs Fighting.
            staged = false; skyHeld = false; inDuel = false;
            if (!Fighting) return;
            away.y = 0f;
            Interrupt();
            // The crash runs along the flattened direction, or backwards when none is given.
            StartCoroutine(Run(Crash(away.sqrMagnitude > 1e-4f ? away.normalized : -fwd, stun)));
        }

        internal Vector3 BeakPoint { get { return BeakTip(); } }
        /// <summary>
        /// A taunt retargets only while fighting.
        /// </summary>
        internal void TauntedBy(UnitRef by) { if (Fighting) target = by; }
        readonly Vector3[] rodanBody = new Vector3[10];
        readonly Vector3[] rodanTail = new Vector3[4];
        readonly Vector3[] rodanWing = new Vector3[4];
        readonly float[] rodanBlinkAt = new float[] { 2.2f, 3.7f };
        readonly float[] rodanBlinkStart = new float[] { -100f, -100f };
        readonly System.Random rodanEyeRandom = new System.Random();
        float lastOutfly = -100f, lastDuel = -100f, poise = 1f, groundStay = 7f, circle = 1f,
            lastRoll = -100f, lastDive = -100f, lastGrapple = -100f, lastFlip = -100f,
            lastGust = -100f, lastHop = -100f, lastWeave = -100f, lastSonic = -100f;

        /// <summary>
        /// Preallocated capacities for the foe list and the clutch list that ReleaseAll empties.
        /// </summary>
        readonly List<UnitRef> foes = new List<UnitRef>(64), clutch = new List<UnitRef>(12);
        readonly Rigidbody[] boxRb = new Rigidbody[BoxN];
        readonly SphereCollider[] boxCol = new SphereCollider[BoxN];
        float lastSkyDuel = -100f;
        readonly PhFeathers[] wingMesh = new PhFeathers[2];
        readonly Transform[] armT = new Transform[6];
        readonly Transform[] legT = new Transform[4];
        readonly Transform[] footT = new Transform[2], clawT = new Transform[2], eyeT = new Transform[2];
        readonly float[] trunkRad = new float[6], neckRad = new float[6];
        readonly Vector3[] trunkPts = new Vector3[6], neckPts = new Vector3[6];

        readonly Limb[] legs = new Limb[] { new Limb(), new Limb() };
        /// <summary>
        /// Scale factor: every distance, width and speed threshold in this file is multiplied by
        /// it.
        /// </summary>
        float S = 1f;
        float flapAmp = 38f;
        float tailSpread = 0.3f;
        float tuck = 1f;
        readonly float[] wingAdd = new float[2], wingAimW = new float[2], footW = new float[2];
        readonly Vector3[] wingAim = new Vector3[2], footAim = new Vector3[2];
        readonly float[] wingAddNow = new float[2], wingAimWNow = new float[2], footWNow = new float[2];
        readonly Vector3[] wingAimS = new Vector3[2], footAimS = new Vector3[2];
        /// <summary>
        /// wingTip positions feed the wing-tip trails in VfxTick.
        /// </summary>
        readonly Vector3[] wingTip = new Vector3[2], wrist = new Vector3[2], elbow = new Vector3[2], footPos = new Vector3[2];
        Vector3 fwd = Vector3.forward, right = Vector3.right, bodyFwd = Vector3.forward,
            bodyUp = Vector3.up, bodyRight = Vector3.right, headDir = Vector3.forward;
        readonly KaijuTerrain terrain = new KaijuTerrain();
        readonly KaijuNav nav = new KaijuNav(1.2f, 3.6f);
        readonly Sfx.Calls calls = new Sfx.Calls();
        /// <summary>
        /// Starts far in the past so the first threshold crossing can boom.
        /// </summary>
        float vfxBoomAt = -100f;
        Vector3 vfxDir = Vector3.forward;   // the VFX chain's smoothed velocity heading
        /// <summary>
        /// Far-past starts make the 12 s dodge cooldown and the 0.3 s beam liveness test act as if
        /// both were long ago.
        /// </summary>
        float beamSeenAt = -100f, lastBeamDodge = -100f;
    }
}
