/*
 * Runs the four vine limbs each frame. VinesTick sets Combat.Actor for the whole loop and restores
 * it afterwards, then VineTick steps each vine through a state machine. VineIdle scores the foes,
 * picks prey and starts a bite wind-up, a spit or a slap (BeginSlap). The attack states re-aim
 * every tick through AimPoint and hand their hits to VineBites, VineSlaps, Spit, AcidShare and
 * ShoveAway. ShoveAway only queues a shove in the shared shoves list, and ShoveTick later moves
 * the target by a little of it on each tick.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Biollante : MonoBehaviour, IKaiju, IClashRole
    {
        /// <summary>
        /// For a non-giant the centre is returned. For a giant the point is built around its body,
        /// using a horizontal axis toward this vine and a sideways axis. aimKind picks the spot: 0
        /// is high (or a flank for winged targets), 1 is a flank, 2 is low near the foot, and any
        /// other value is the far side. Even vines take one side and odd vines the other. With
        /// girth 2, k=1 and aimKind 1, the point is c - rt*1.9 + tr*0.8.
        /// </summary>
        Vector3 AimPoint(Vine v, UnitRef o)
        {
            var vb = VineBase(v.k);
            if (!o.Giant) return o.Center;
            var c = Aim(o); var f = Foot(o);
            var fo = KaijuOps.Facing(o); var gi = KaijuOps.Girth(o); var sc = KaijuOps.ScaleOf(o);
            // tr points flat from the target toward the vine base, so +tr is the near face and -tr
            // the far face. If the base sits straight above or below the centre, the reversed
            // facing is used instead, which keeps the normalize away from a zero vector.
            var tr = vb - c; tr.y = 0; tr = tr.sqrMagnitude > 1e-4f ? tr.normalized : -fo;
            var rt = Vector3.Cross(Vector3.up, tr);
            var side = (v.k % 2 == 0) ? 1f : -1f;
            switch (v.aimKind)
            {
                case 0:
                    // Winged targets are hit at the side of the body and lower down, rather than
                    // from above.
                    if (Corrosion.HasWings(o)) return c + rt * (side * 1.4f * gi) + Vector3.up * (0.8f * sc);
                    return c + Vector3.up * (1.6f * sc) + rt * (side * 0.6f * gi) + tr * (0.3f * gi);
                case 1: return c + rt * (side * 0.95f * gi) + tr * (0.4f * gi);
                case 2: return f + Vector3.up * (1.6f * sc) + rt * (side * 0.5f * gi) + tr * (0.5f * gi);
                default: return c - tr * (0.8f * gi) + rt * (side * 0.4f * gi) + Vector3.up * (0.6f * sc);
            }
        }

        /// <summary>
        /// Queues a push instead of moving at once. The speed is dist/seconds, so 1.4*S over 0.25 s
        /// moves 5.6*S per second. Non-giants, dead units and pushes that are purely vertical are
        /// ignored.
        /// </summary>
        void ShoveAway(UnitRef o, Vector3 dir, float dist, float seconds)
        {
            if (!Alive(o) || !o.Giant) return;
            dir.y = 0;
            if (dir.sqrMagnitude < 1e-4f) return;
            shoves.Add(new Shove { o = o, v = dir.normalized * (dist / seconds), left = seconds });
        }
        void ShoveTick(float dt)
        {
            // The loop walks backward, so RemoveAt(i) does not skip the next entry.
            for (int i = shoves.Count - 1; i >= 0; i--)
            {
                var s = shoves[i];
                if (!Alive(s.o) || s.left <= 0) { shoves.RemoveAt(i); continue; }
                // d is capped at the remaining time, so the last step does not overshoot. With
                // 0.01 s left and dt 0.016, the target moves only 0.01 s worth.
                float d = Mathf.Min(dt, s.left); s.left -= dt;
                // A unit held in combat is not pushed, unless this creature is the one gripping
                // it.
                if (!Combat.IsHeld(s.o) || gripped == s.o) KaijuOps.Shift(s.o, s.v * d);
                // The dust has about 14 chances per second, spread around the foot within half the
                // girth.
                if (Random.value < dt * 14f) Fx3D.DustPuff(Foot(s.o) + Random.insideUnitSphere * KaijuOps.Girth(s.o) * 0.5f, 0.9f * S * Titans.Smoke);
            }
        }

        /// <summary>
        /// Limits actions per unit id. It returns true and records the time on first sight, or once
        /// at least seconds have passed since the last true; otherwise it returns false and the
        /// stored time stays as it was.
        /// </summary>
        bool Every(Dictionary<int, float> at, UnitRef o, float seconds)
        {
            float last; if (at.TryGetValue(o.id, out last) && Time.time - last < seconds) return false;
            at[o.id] = Time.time; return true;
        }

        void VinesTick(float dt, bool active)
        {
            WritheTick();
            // The finally block puts the previous actor back even if a vine tick throws, so the
            // override never leaks past this loop.
            var prev = Combat.Actor; Combat.Actor = u;
            try { for (int k = 0; k < 4; k++) VineTick(vines[k], dt, active); }
            finally { Combat.Actor = prev; }
        }

        void VineTick(Vine v, float dt, bool active)
        {
            float t = Time.time;
            int k = v.k;
            // L is this vine's rest length, and the pose offsets below are scaled by it.
            float L = vineRest[k] * S;
            var baseAt = VineBase(k);
            var outD = VineFlatOut(k);
            // Regrowth runs at half speed with the core gone and triple speed while blooming. With
            // RegenK 1 and both true, the rate is 1.5.
            float regenK = RegenK * (coreGone ? 0.5f : 1f) * (blooming ? 3f : 1f);
            if (active && (v.severed || v.headGone))
            {
                // With regenK 1, a severed vine regrows in 20 s and a lost head in 12 s. The cue
                // plays once, on the tick where regrow crosses 0.2.
                float was = v.regrow; v.regrow += dt / (v.severed ? 20f : 12f) * regenK;
                if (was < 0.2f && v.regrow >= 0.2f) calls.Play(KaijuCue.Regrow, v.headAt, 1f, 0.6f);
                if (Random.value < dt * 5f) SapDrip(v.headAt, 1f);
                // Full regrowth brings back hp, head and flash and clears the acid.
                if (v.regrow >= 1f) { v.severed = false; v.headGone = false; v.regrow = 0; v.hp = v.max; v.headHp = v.headMax; v.acid = 0; v.flash = 1f; }
            }
            else if (active && !blooming) v.acid = Mathf.Min(1f, v.acid + dt / 16f * AcidRate);
            // The pulse speeds up as acid rises. The acid glow is squared, so at acid 0.5 its
            // weight is only 0.1375 times glow.
            float glow = 0.75f + 0.25f * Mathf.Sin(t * (2f + 3f * v.acid) + k);
            var tint = Color.Lerp(Color.white, new Color(1.7f, 1.7f, 1.5f), v.flash);
            skin.TintGroup(210 + k, tint, BiPal.Acid * (0.55f * v.acid * v.acid * glow) + BiPal.Amber * (0.5f * v.flash));
            // Dripping and vapour need a whole vine with acid above 0.75, and stop once under
            // reaches 0.5.
            if (v.Whole && v.acid > 0.75f && under < 0.5f)
            {
                if (Random.value < dt * 4f * v.acid) AcidDrip(v.MouthAt, 0.6f);
                if (v.acid >= 1f && Random.value < dt * 2.5f) Fx3D.Puff(v.MouthAt, Vector3.up * 1.2f + Random.insideUnitSphere * 0.6f, 0.3f * S, 1.0f * S, 1f, BiPal.Vapor, BiPal.VaporEnd);
            }
            v.swell = Mathf.MoveTowards(v.swell, 0, dt * 1.5f);
            // A claimed vine still regrows and glows above, but it drops its prey and skips the
            // whole state machine.
            if (v.claimed) { v.prey = null; return; }
            // The pose parameters go back to their defaults every tick, so each state only sets
            // what differs.
            v.reachK = 1f; v.low = false; v.bend = Vector3.zero; v.rising = false;
            v.loose = Desperate ? 1.6f : 1f; v.stiff = 1; v.slither = Desperate ? 1.7f : 1.3f;
            v.waveSpeed = Desperate ? 3.6f : 2.6f;

            // When inactive, submerged past 0.4 or in the air above 1.5*S, all attacks are dropped
            // and the vine only poses.
            if (!active || under > 0.4f || air > 1.5f * S)
            {
                v.prey = null;
                v.state = VS.Idle;
                if (air > 1.5f * S)
                {
                    // In the air, the tip trails back against leapDir and the mouth points mostly
                    // outward.
                    v.tipWant = baseAt + (outD * 0.5f - leapDir).normalized * (L * 0.7f) + Vector3.up * (L * 0.15f);
                    v.mouthDir = Vector3.Slerp(v.mouthDir, (leapDir * 0.4f + outD).normalized, Damp(4f, dt));
                    v.jawWant = 1; v.slither = 1.8f; v.waveSpeed = 6f; v.stiff = 0.7f;
                }
                else
                {
                    // When submerged, the tip sinks 2*S below a short outward point. Otherwise it
                    // sways slowly above home.
                    v.tipWant = under > 0.4f ? baseAt + outD * (L * 0.3f) + Vector3.down * (2f * S) : VineHome(v) + Vector3.up * (Mathf.Sin(t * 0.6f + k) * 0.6f * S);
                    v.mouthDir = Vector3.Slerp(v.mouthDir, VineRestFacing(k).normalized, Damp(3f, dt));
                    v.jawWant = 0.1f;
                }
                return;
            }

            v.stateT += dt;
            // p is the progress through the current state, clamped to 0..1. A state with zero
            // length reports 1 at once, so it completes on its first tick.
            float p = v.stateLen > 1e-4f ? Mathf.Clamp01(v.stateT / v.stateLen) : 1;
            bool frenz = t < v.frenzyUntil;
            // speedK shortens the cooldowns: by 1/1.2 when desperate and by 0.7 during a frenzy,
            // about 0.583 with both.
            float speedK = (Desperate ? 1f / 1.2f : 1f) * (frenz ? 0.7f : 1f);

            // Recoil ignores p and thrashes until stunUntil. The bend amplitude falls from 3.5 to
            // 1.75 as p goes from 0 to 1.
            if (v.state == VS.Recoil)
            {
                v.tipWant = baseAt + outD * (L * 0.28f) + Vector3.up * (L * 0.32f);
                v.bend = (right * Mathf.Sin(t * 11f + k) + Vector3.up * Mathf.Cos(t * 9f + k)) * (3.5f * (1f - 0.5f * p));
                v.loose = 2f; v.slither = 2f; v.waveSpeed = 7f;
                v.jawWant = 0.5f + 0.5f * Mathf.Sin(t * 14f);
                v.mouthDir = Vector3.Slerp(v.mouthDir, (Vector3.up + outD * 0.5f + right * Mathf.Sin(t * 6f + k)).normalized, Damp(6f, dt));
                if (t >= v.stunUntil)
                {
                    v.Go(VS.Idle, 0);
                    v.nextAt = t + Random.Range(0.4f, 1.2f) * speedK;
                }
                return;
            }
            // Only vines 0 and 1 guard, and only within 0.8 s of a core hit. Vine 0 runs first, so
            // if it starts guarding, vine 1 sees that and stays out.
            if (v.state == VS.Idle && k < 2 && !v.severed && !coreGone && t - coreHitAt < 0.8f &&
                !(vines[1 - k].state == VS.Guard))
            {
                // The chance grows from 0.6 at full core hp to 1 at zero, so it is 0.8 at half. A
                // desperate vine always guards.
                if (Random.value < 0.6f + 0.4f * (1f - coreHp / Mathf.Max(1f, coreMax)) || Desperate) v.Go(VS.Guard, 2.2f);
            }
            UnitRef prey = v.prey;
            // Dead prey is dropped. Any state except Idle and Guard goes to Recover.
            if (prey != null && !Alive(prey)) { prey = null; v.prey = null; if (v.state != VS.Idle && v.state != VS.Guard) v.Go(VS.Recover, 0.35f); }
            // SpitAim, SlapWind and Slap are left out here, so they keep running without prey.
            // SpitAim has its own fallback aim.
            if (prey == null && (v.state == VS.Wind || v.state == VS.Strike || v.state == VS.Hold || v.state == VS.Lift || v.state == VS.Deliver)) v.Go(VS.Recover, 0.35f);
            // A headless vine cannot bite, hold or spit, so those states are cut off. Slaps are
            // still allowed.
            if (v.headGone && (v.state == VS.Hold || v.state == VS.Lift || v.state == VS.Deliver || v.state == VS.Wind || v.state == VS.Strike || v.state == VS.SpitAim))
            {
                v.prey = null; prey = null; v.Go(VS.Recover, 0.35f);
            }
            switch (v.state)
            {
                case VS.Idle:
                    VineIdle(v, dt, baseAt, outD, L, speedK);
                    break;
                case VS.Guard:
                {
                    Vector3 cp = CorePos;
                    Vector3 ga = Flat(coreHitFrom - cp);
                    // The tip blocks between the core and the direction of the last hit, about
                    // 3.47*S out, with a small bob.
                    v.tipWant = cp + ga * (3.4744f * S) + Vector3.up * (Mathf.Sin(t * 5f) * 0.6f * S);
                    v.mouthDir = Vector3.Slerp(v.mouthDir, ga, Damp(8f, dt));
                    v.jawWant = 0.8f; v.stiff = 2.2f; v.slither = 0.3f;
                    // A new hit within 0.3 s holds stateT at 0.8 at most, which stretches the
                    // guard while the core keeps taking hits.
                    if (t - coreHitAt < 0.3f) v.stateT = Mathf.Min(v.stateT, 0.8f);
                    // After guarding, the next attack may come within 0.3 s, and the delay is
                    // never made longer.
                    if (p >= 1f) { v.Go(VS.Idle, 0); v.nextAt = Mathf.Min(v.nextAt, t + 0.3f); }
                    break;
                }
                case VS.Wind:
                {
                    var aim = AimPoint(v, prey);
                    var toAim = Flat(aim - baseAt);
                    var sideP = Vector3.Cross(Vector3.up, toAim);
                    Vector3 tip;
                    // A low aim (kind 2) coils near the ground halfway to the target, pulled back
                    // 2.5*S. The other kinds rear up and back, and kind 3 swings wider to the
                    // side.
                    if (v.aimKind == 2)
                    {
                        v.low = true;
                        tip = OnGround(Vector3.Lerp(baseAt, aim, 0.55f)) + Vector3.up * (1.6f * S) - toAim * (2.5f * S);
                    }
                    else
                    {
                        tip = baseAt + toAim * (L * 0.33f) + Vector3.up * (L * (v.aimKind == 0 ? 0.46f : 0.4f)) + sideP * ((v.aimKind == 3 ? 0.35f : 0.1f) * L * (k % 2 == 0 ? 1f : -1f));
                    }
                    v.tipWant = Vector3.Lerp(v.tipWant, tip, Damp(9f, dt));
                    v.mouthDir = Vector3.Slerp(v.mouthDir, (aim - v.headAt).normalized, Damp(12f, dt));
                    v.bend = -toAim * 3f + Vector3.up * 2f;
                    // The jaw opens over the first 35% of the wind-up, then quivers near full. At
                    // p 0.175 it is 0.5.
                    v.jawWant = p < 0.35f ? p / 0.35f : 0.85f + 0.15f * Mathf.Sin(t * 45f);
                    v.flash = Mathf.Max(v.flash, 0.45f * p);
                    v.swell = Mathf.Max(v.swell, 0.06f * p);
                    v.stiff = 1.6f; v.slither = 0.25f; v.waveSpeed = 9f;
                    // The final wind-up tip is stored in v.from, where Strike starts.
                    v.from = v.tipWant;
                    if (p >= 1f)
                    {
                        v.Go(VS.Strike, 0.13f);
                        if (v.acid > 0.6f) Fx3D.Puff(v.MouthAt, v.mouthDir * 2f, 0.4f * S, 1.2f * S, 0.6f, BiPal.Vapor, BiPal.VaporEnd);
                    }
                    break;
                }
                case VS.Strike:
                {
                    var aim = AimPoint(v, prey);
                    var tp = (aim - v.from).sqrMagnitude > 1e-4f ? (aim - v.from).normalized : v.mouthDir;
                    // The tip runs from v.from to 1.4*S past the aim, eased by p^1.4, so it speeds
                    // up. At p 0.5 it is 0.379 of the way.
                    v.tipWant = Vector3.Lerp(v.from, aim + tp * (1.4f * S), Mathf.Pow(p, 1.4f));
                    v.mouthDir = tp;
                    v.low = v.aimKind == 2;
                    // The jaw stays open until 80% of the lunge, then snaps shut before the bite
                    // resolves.
                    v.jawWant = p < 0.8f ? 1 : 0; v.stiff = 4.5f; v.slither = 0.08f;
                    if (p >= 1f)
                    {
                        // The next state is left to VineBites, which gets the aim point and the
                        // base.
                        VineBites(v, prey, aim, baseAt);
                    }
                    break;
                }
                case VS.Hold:
                {
                    var aim = AimPoint(v, prey);
                    // sq is the squared positive half of a sine at 5.5 rad/s, so a squeeze peaks
                    // about every 1.14 s and rests between peaks.
                    float sq = Mathf.Max(0f, Mathf.Sin(v.stateT * 5.5f)); sq *= sq;
                    var side = Flat(baseAt - aim);
                    v.tipWant = aim + side * (sq * 2.4f * S) + Vector3.Cross(Vector3.up, side) * (Mathf.Sin(t * 15f + k) * 0.6f * S);
                    v.mouthDir = Vector3.Slerp(v.mouthDir, (Aim(prey) - v.headAt).normalized, Damp(10f, dt));
                    v.jawWant = 0.08f + 0.06f * Mathf.Sin(t * 18f);
                    v.low = v.aimKind == 2; v.stiff = 2.6f; v.slither = 0.3f;
                    // The hold is released if the grip point drifts past 1.2 times the reach.
                    if ((aim - baseAt).magnitude > VineReach(v) * 1.2f) { v.prey = null; v.Go(VS.Recover, 0.4f); break; }
                    // Damage lands only near a squeeze peak (sq > 0.85), and at most once every
                    // 0.45 s.
                    if (t >= v.tickAt && sq > 0.85f)
                    {
                        v.tickAt = t + 0.45f;
                        ForceShare(prey, 0.003f);
                        ShoveAway(prey, side, 1.4f * S, 0.25f);
                        Jolt(-side, 0.08f);
                        if (v.acid > 0.05f)
                        {
                            // Each squeeze drains up to 0.05 acid, or 0.12 when desperate, and
                            // deals 90 times that. A take of 0.05 gives 4.5, on the zone from
                            // ZoneNear.
                            float take = Mathf.Min(v.acid, Desperate ? 0.12f : 0.05f);
                            v.acid -= take; AcidShare(prey, 0, ZoneNear(prey, aim), take * 90f); AcidSplash(aim, 0.7f * S);
                        }
                        else SapDrip(aim, 1f);
                        Fx3D.Sparks(aim, side + Vector3.up, 3, 6f, BiPal.Tooth, BiPal.Crimson, 0.045f);
                    }
                    if (p >= 1f) { v.prey = null; v.Go(VS.Recover, 0.4f); }
                    break;
                }
                case VS.Lift:
                {
                    // seat and drape come from elapsed stateT, with windows of 0 to 0.45 s and 0.4
                    // to 0.6 s. drape scales the sideways shake.
                    float seat = Fx.SS(0f, 0.45f, v.stateT), drape = Fx.SS(0.4f, 0.6f, v.stateT);
                    var tipUp = baseAt + outD * (L * 0.45f) + Vector3.up * (L * 0.48f);
                    v.tipWant = Vector3.Lerp(v.from, tipUp, seat) + Vector3.Cross(Vector3.up, outD) * (Mathf.Sin(t * 20f + k) * 2.2f * S * drape);
                    v.mouthDir = Vector3.Slerp(v.mouthDir, (Vector3.up + outD * 0.4f + Vector3.Cross(Vector3.up, outD) * Mathf.Sin(t * 20f)).normalized, Damp(8f, dt));
                    v.jawWant = 0.12f; v.stiff = 2.2f; v.slither = 0.3f;
                    // When the lift is done, BeginDeliver decides what happens next.
                    if (p >= 1f) BeginDeliver(v, baseAt, outD, L);
                    break;
                }
                case VS.Deliver:
                    VineDeliver(v, prey, baseAt, outD, L, p);
                    break;
                case VS.SlapWind:
                {
                    float coil = Fx.SS(0f, 0.7f, p);
                    // The tip pulls into the start point, and jitter rises over the last 30% of
                    // the coil.
                    v.tipWant = Vector3.Lerp(v.tipWant, v.from, Damp(12f, dt)) + Random.insideUnitSphere * (0.25f * S * Fx.SS(0.7f, 1f, p));
                    v.mouthDir = Vector3.Slerp(v.mouthDir, (v.mid - v.headAt).normalized, Damp(8f, dt));
                    v.jawWant = 0.5f * coil; v.low = v.slapKind == 3;
                    v.bend = (v.from - v.mid).normalized * 3f;
                    v.flash = Mathf.Max(v.flash, 0.35f * coil); v.stiff = 1.5f; v.slither = 0.2f;
                    // After the coil comes a 0.22 s slap along the curve set up by BeginSlap.
                    if (p >= 1f) v.Go(VS.Slap, 0.22f);
                    break;
                }
                case VS.Slap:
                {
                    // The tip follows a quadratic Bezier from → mid → to, with parameter q = p².
                    // At p 0.5, q is 0.25, so the slap starts slowly and ends fast.
                    float q = p * p;
                    Vector3 a = Vector3.Lerp(v.from, v.mid, q), b = Vector3.Lerp(v.mid, v.to, q);
                    v.tipWant = Vector3.Lerp(a, b, q);
                    v.low = v.slapKind == 3; v.stiff = 5f; v.slither = 0.05f; v.jawWant = 0.1f;
                    var Slapdir = (v.to - v.from).sqrMagnitude > 1e-4f ? (v.to - v.from).normalized : outD;
                    v.mouthDir = Vector3.Slerp(v.mouthDir, Slapdir, Damp(14f, dt));
                    // hitDone makes sure the slap hits only once, when p first reaches 0.55.
                    if (!v.hitDone && p >= 0.55f) { v.hitDone = true; VineSlaps(v, prey, Slapdir); }
                    if (p >= 1f) { v.prey = null; v.Go(VS.Recover, 0.45f); }
                    break;
                }
                case VS.SpitAim:
                {
                    // Without prey, the spit aims 30*S ahead.
                    Vector3 aim = prey != null ? Aim(prey) : baseAt + fwd * (30f * S);
                    var to = aim - baseAt;
                    // The tip rears up and draws back up to 3*S as the spit charges.
                    v.tipWant = baseAt + Flat(to) * (L * 0.42f) + Vector3.up * (L * 0.48f) - Flat(to) * (p * 3f * S);
                    // Farther targets get a higher arc. At 60*S or more, 0.65 is added to the
                    // upward part of the mouth direction, and at 30*S it is 0.4.
                    float up = Mathf.Clamp01(to.magnitude / (60f * S));
                    v.mouthDir = Vector3.Slerp(v.mouthDir, (Flat(to) + Vector3.up * (0.15f + 0.5f * up)).normalized, Damp(10f, dt));
                    v.jawWant = p; v.flash = Mathf.Max(v.flash, 0.6f * p); v.swell = Mathf.Max(v.swell, 0.32f * p);
                    v.stiff = 1.8f; v.slither = 0.15f;
                    if (p >= 1f)
                    {
                        // Up to 0.5 acid is spent, and the power is spend/0.5. With 0.3 acid, the
                        // power is 0.6.
                        float spend = Mathf.Min(v.acid, 0.5f); v.acid -= spend;
                        Spit(v.MouthAt, aim, spend / 0.5f, false, -1);
                        v.swell = 0; v.tipWant -= v.mouthDir * (4f * S);
                        // Points 5 to 10 are thrown back by a growing amount, from 0.5*S to 3*S,
                        // as recoil along the mouth direction.
                        for (int x = 5; x < 11; x++) v.p[x] -= v.mouthDir * ((x - 4) * 0.5f * S);
                        v.prey = null; v.Go(VS.Recover, 0.5f);
                    }
                    break;
                }
                case VS.Recover:
                    v.tipWant = Vector3.Lerp(v.tipWant, VineHome(v), Damp(5f, dt));
                    v.mouthDir = Vector3.Slerp(v.mouthDir, VineRestFacing(k).normalized, Damp(4f, dt));
                    v.jawWant = 0.2f;
                    // After recovering, the vine waits 0.5 to 1.3 s, scaled by speedK, before its
                    // next attack.
                    if (p >= 1f) { v.Go(VS.Idle, 0); v.nextAt = t + Random.Range(0.5f, 1.3f) * speedK; }
                    break;
            }
        }

        /// <summary>
        /// Sorts a hit point into a zone number, in this order: above centre + 1.8·scale gives 3,
        /// below foot + 2.2·scale gives 2, behind the facing gives 5, and far to the side gives 1
        /// (or 4 half the time on winged units). Otherwise it gives 0. The height checks come
        /// first.
        /// </summary>
        static int ZoneNear(UnitRef o, Vector3 at)
        {
            var c = Aim(o); var f = Foot(o); float s = KaijuOps.ScaleOf(o);
            if (at.y > c.y + 1.8f * s) return 3; if (at.y < f.y + 2.2f * s) return 2;
            var fo = KaijuOps.Facing(o); var off = at - c; off.y = 0;
            if (Vector3.Dot(off, fo) < -0.6f * KaijuOps.Girth(o)) return 5;
            if (Mathf.Abs(Vector3.Dot(off, Vector3.Cross(Vector3.up, fo))) > 0.75f * KaijuOps.Girth(o))
                return Corrosion.HasWings(o) && Random.value < 0.5f ? 4 : 1;
            return 0;
        }

        /// <summary>
        /// Scores every living foe by its distance from the base to its hold point. The score is
        /// multiplied by 0.3 when provoked, 1.6 when behind the vine's outward side and 0.85 for
        /// giants, and by 3 more for small foes already taken. The lowest score wins. A giant in
        /// front at 20 scores 17, and a taken small foe at 10 scores 30.
        /// </summary>
        void VineIdle(Vine v, float dt, Vector3 b, Vector3 outD, float L, float rate)
        {
            float t = Time.time; int k = v.k;
            UnitRef best = null; float bestScore = float.MaxValue;
            float reach = VineReach(v);
            for (int i = 0; i < foes.Count; i++)
            {
                var o = foes[i]; if (!Alive(o)) continue;
                float sc = (HoldPoint(o, b) - b).magnitude * (o == v.provoked ? 0.3f : 1f)
                         * ((Vector3.Dot(outD, Flat(Foot(o) - pos)) > -0.2f) ? 1f : 1.6f)
                         * (o.Giant ? 0.85f : 1f);
                if (!o.Giant && Taken(o)) sc *= 3f;
                if (sc < bestScore) { bestScore = sc; best = o; }
            }
            var toward = best != null ? (Aim(best) - v.headAt).normalized : (outD + fwd).normalized;

            if (t >= v.idleUntil)
            {
                // A new idle pose is chosen every 1.8 to 4.5 s, or twice as often when desperate.
                v.idleUntil = t + Random.Range(1.8f, 4.5f) * (Desperate ? 0.5f : 1f);
                v.idleKind = Random.Range(0, 4);
                var look = best != null ? Flat(Foot(best) - b) : outD;
                v.idleAt = b + Vector3.Slerp(outD, look, 0.6f) * (L * Random.Range(0.5f, 0.75f)) + Vector3.up * (Random.Range(2f, 7f) * S);
            }
            var home = VineHome(v);
            Vector3 wantIdle;
            switch (v.idleKind)
            {
                case 1:
                    v.low = true;
                    wantIdle = OnGround(b + (outD + right * (0.35f * Mathf.Sin(t * 0.5f + k))).normalized * (L * 0.72f)) + Vector3.up * (1.4f * S);
                    v.slither = 1.8f; v.waveSpeed = 3.4f;
                    v.jawWant = 0.15f;
                    break;
                case 2:
                    wantIdle = v.idleAt;
                    v.jawWant = 0.25f + 0.2f * Mathf.Sin(t * 2f + k);
                    break;
                case 3:
                {
                    // kp cycles at 0.9 per second, offset for each vine. The kick runs over the
                    // first 18% of the cycle, and the jaw snaps open for the first 9%.
                    float kp = Mathf.Repeat(t * 0.9f + k * 0.37f, 1f);
                    float kick = kp < 0.18f ? Mathf.Sin(kp / 0.18f * Mathf.PI) : 0f;
                    wantIdle = home + toward * (kick * L * 0.25f);
                    v.jawWant = kp < 0.09f ? 1f : kp < 0.2f ? 0f : 0.25f;
                    v.stiff = 1f + 2f * kick;
                    break;
                }
                default:
                    wantIdle = home + (right * Mathf.Sin(t * 0.7f + k * 1.7f) + Vector3.up * Mathf.Sin(t * 0.5f + k)) * (2.2f * S);
                    v.jawWant = 0.15f + 0.15f * Mathf.Max(0f, Mathf.Sin(t * 1.3f + k * 2f));
                    break;
            }
            // A tipWant that is still zero jumps straight to the idle target, so the vine does not
            // lerp in from the world origin.
            v.tipWant = Vector3.Lerp(v.tipWant.sqrMagnitude < 1e-4f ? wantIdle : v.tipWant, wantIdle, Damp(3f, dt));
            var rest = VineRestFacing(k).normalized;
            v.mouthDir = Vector3.Slerp(v.mouthDir, Vector3.Slerp(rest, toward, 0.65f).normalized, Damp(5f, dt));

            // Poses update every tick, but attacks wait for the cooldown and the binding, and need
            // a vine that is not severed.
            if (t < v.nextAt || t < vinesBoundUntil || v.severed) return;
            if (best == null) { v.nextAt = t + 0.6f; return; }
            float dist = (HoldPoint(best, b) - b).magnitude;
            // Provocation only affects one choice, and it is cleared once the vine acts on it.
            if (v.provoked != null) v.provoked = null;
            if (v.headGone)
            {
                // A headless vine can only slap.
                if (dist <= reach) BeginSlap(v, best, b, outD, L);
                else v.nextAt = t + 0.6f;
                return;
            }
            if (dist <= reach)
            {
                float r = Random.value;
                if (!best.Giant)
                {
                    // Small targets are slapped 45% of the time when 4 or more small foes crowd
                    // within 5*S, and always when already taken. Otherwise the vine winds up a
                    // bite.
                    if (CountSmall(best.Center, 5f * S) >= 4 && r < 0.45f) { BeginSlap(v, best, b, outD, L); return; }
                    if (Taken(best)) { BeginSlap(v, best, b, outD, L); return; }
                    v.prey = best; v.aimKind = 0; v.Go(VS.Wind, Desperate ? 0.32f : 0.42f);
                }
                else
                {
                    // The same r decides both spit and slap. With enough acid and a 0.4 spit
                    // chance, this gives 40% spit, 20% slap and 40% bite; with too little acid, it
                    // is 60% slap.
                    v.aimKind = Random.Range(0, 4);
                    if (Corrosion.HasWings(best) && Random.value < 0.5f) v.aimKind = 0;
                    if (v.acid >= 0.5f && (Desperate || dist > reach * 0.6f ? r < 0.4f : r < 0.15f))
                    { v.prey = best; v.Go(VS.SpitAim, 0.6f); return; }
                    if (r < 0.6f) { BeginSlap(v, best, b, outD, L); return; }
                    v.prey = best; v.Go(VS.Wind, Desperate ? 0.4f : 0.5f);
                }
            }
            else if (v.acid >= 0.6f && dist < 70f * S && Random.value < 0.5f)
            { v.prey = best; v.Go(VS.SpitAim, 0.6f); }
            else v.nextAt = t + 0.5f;
        }

        /// <summary>
        /// Counts living non-titan foes within the radius, boundary included.
        /// </summary>
        int CountSmall(Vector3 c, float radius)
        {
            int n = 0;
            for (int i = 0; i < foes.Count; i++)
                if (Alive(foes[i]) && !IsTitan(foes[i]) && (foes[i].Center - c).magnitude <= radius) n++;
            return n;
        }

        /// <summary>
        /// Chooses a slap kind and sets up the from, mid and to control points that Slap follows.
        /// reach is never below 4*S. latP randomly picks one side for the swing.
        /// </summary>
        void BeginSlap(Vine v, UnitRef o, Vector3 b, Vector3 outD, float L)
        {
            var aim = HoldPoint(o, b);
            var d = aim - b;
            float reach = Mathf.Max(d.magnitude, 4f * S);
            var lat = Flat(d);
            var latP = Vector3.Cross(Vector3.up, lat) * (Random.value < 0.5f ? -1f : 1f);
            // Small foes get kind 3 60% of the time and kind 1 otherwise. Giants get a random
            // kind, but airborne forms are forced to 2.
            int pref = !o.Giant ? (Random.value < 0.6f ? 3 : 1) : Random.Range(0, 4);
            if (o.Giant) { if (o.mothra != null || o.phoenix != null || (o.hydra != null && o.hydra.Aloft)) pref = 2; }
            v.slapKind = pref;
            v.prey = o;
            var aimG = OnGround(aim);
            switch (pref)
            {
                // Kind 0 sweeps across at mid height. Kind 1 comes down from above onto the
                // ground. Kind 2 swings up from the ground, through the aim and on above it. The
                // default sweeps along the ground from one side to the other.
                case 0: v.from = b + (-lat * 0.25f + latP).normalized * (reach * 0.7f) + Vector3.up * (4f * S); v.mid = aim + lat * (1.5f * S); v.to = b + (lat * 0.5f - latP).normalized * (reach * 0.95f) + Vector3.up * (1.5f * S); break;
                case 1: v.from = b + lat * (L * 0.12f) + Vector3.up * (L * 0.6f); v.mid = Vector3.Lerp(v.from, aimG, 0.5f) + lat * (reach * 0.45f) + Vector3.up * (3f * S); v.to = aimG + Vector3.up * (0.8f * S); break;
                case 2: v.from = OnGround(b + lat * (reach * 0.45f)) + Vector3.up * (1f * S) - latP * (3f * S); v.mid = aim; v.to = aim + Vector3.up * (8f * S) + lat * (2f * S); break;
                default: v.from = OnGround(b + (-lat * 0.1f + latP).normalized * (reach * 0.85f)) + Vector3.up * (1.2f * S); v.mid = aimG + Vector3.up * (1.2f * S) + lat * (1.5f * S); v.to = OnGround(b + (lat * 0.4f - latP).normalized * reach) + Vector3.up * (1.2f * S); break;
            }
            v.Go(VS.SlapWind, Desperate ? 0.36f : 0.48f);
        }
    }
}
