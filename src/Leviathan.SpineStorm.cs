/*
 * Three coroutine sequences for the creature: a braced shield assist that may seize and toss a
 * foe, the spinning ultimate that throws spines at giants, and a sweep-and-roll after its tail is
 * caught. Each one steps through timed phases by draining an Over(duration, callback) enumerator
 * one frame per yield, with the callbacks writing pose fields such as crouch, jawWant, rear and
 * tailStiff. Shield and StormState objects carry one run's state into those callbacks and into
 * delayed hit objects. Effects, screen shake and hitstop fire at the boundaries between phases.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Leviathan : MonoBehaviour, IKaiju, IBeamEvader
    {
        // === SPIKE ASSIST ===

        /// <summary>An ally drives a foe onto him: he braces side-on,
        /// takes the blow on the shield and, if the foe is seized, hurls it
        /// off along his back.</summary>
        IEnumerator SpikeAssist(Behemoth b, UnitRef t)
        {
            // Stamped before the Direct check, so an assist that aborts still counts as the latest
            // one.
            lastSpike = Time.time;
            if (!b.Direct()) yield break;
            // If the foe stands on the same spot, the flat offset is near zero and -fwd is used
            // instead, so normalizing never divides by zero.
            var away = pos - Foot(t); away.y = 0f;
            away = away.sqrMagnitude > 1e-4f ? away.normalized : -fwd;
            // Side is taken from which side of the right axis the foe is on. For a foe straight
            // ahead the dot is zero, so side is +1. yawWant is the heading away from the foe
            // turned 90 degrees toward that side, so he ends up broadside to it.
            var side = Vector3.Dot(Foot(t) - pos, right) >= 0f ? 1f : -1f;
            var yawWant = Mathf.Atan2(away.x, away.z) * Mathf.Rad2Deg + side * 90f;
            shielded = true;
            rollRate = 12f;
            var shield = new Shield { owner = this, yawWant = yawWant, side = side, b = b, t = t };
            // Grab runs for 0.5 s and then Kick for 0.12 s, each drained frame by frame; the
            // impact effects below fire only after both have finished.
            var e = Over(0.5f, shield.Grab);
            while (e.MoveNext()) yield return null;
            e = Over(0.12f, shield.Kick);
            while (e.MoveNext()) yield return null;
            // The aim point is captured after the kick and stored on the shield, so the later
            // phases have it.
            var from = Aim(t);
            shield.from = from;
            Fx.Clash(from, (ShieldPoint - from).normalized, true);
            Fx.Star(from, 4f * S, Color.white, 0.12f);
            ScreenFx.Shake(1.5f, 0.35f);
            ScreenFx.Hitstop(0.1f, 0.05f);
            // Seize is attempted only while the unit exists and is alive; the && short-circuits
            // before calling it on a gone or dead foe.
            var seized = t.unit != null && !t.Dead && Seize(t);
            // The ally is released on both branches, after the impact and before the outcome is
            // known.
            b.Undirect();
            // On a failed seize the shield drops at once and a 0.5 s Release ends the assist.
            if (!seized)
            {
                shielded = false;
                e = Over(0.5f, shield.Release);
                while (e.MoveNext()) yield return null;
                yield break;
            }
            e = Over(0.45f, shield.Lift);
            while (e.MoveNext()) yield return null;
            var sp = ShieldPoint;
            Fx.Star(sp + bodyUp * S, 4f * S, Color.white, 0.12f);
            Fx3D.Sparks(sp, bodyUp, 20, 12f, Color.white, LePal.Keel, 0.06f);
            ScreenFx.Shake(1.6f, 0.4f);
            ScreenFx.Hitstop(0.12f, 0.05f);
            Share(t, 0.12f);
            // Both sag values are pushed down by 3*S together as the seized foe's weight comes
            // onto the shield.
            sagFv -= 3f * S;
            sagRv -= 3f * S;
            e = Over(0.7f, shield.Hold);
            while (e.MoveNext()) yield return null;
            var toss = bodyUp; toss.y = 0f;
            // The toss follows the flattened body-up axis. If he is upright, that axis is
            // vertical, so the fallback -away points back toward the foe's side.
            toss = toss.sqrMagnitude > 1e-4f ? toss.normalized : -away;
            e = Over(0.14f, shield.Press);
            while (e.MoveNext()) yield return null;
            // Launch velocity is 16 along the toss direction plus 9 upward.
            Drop(t, toss * 16f + Vector3.up * 9f, true);
            Thud(pos, 1.4f);
            shielded = false;
            // rollRate returns from the 12 set while bracing to 6 before the final settle.
            rollRate = 6f;
            e = Over(0.6f, shield.Settle);
            while (e.MoveNext()) yield return null;
        }

        // === END SPIKE ASSIST ===

        // === SPINE STORM ===

        /// <summary>The ultimate: a roar and a shockwave, a stamp, then a
        /// spin that climbs through four gears and throws volleys of spines
        /// at the nearest giant, ending in a strike on everything close.
        /// A clash during the wind-up hands over to the clash sequence.</summary>
        IEnumerator SpineStorm()
        {
            // Both flags are set on entry, so the ultimate counts as spent even if a clash
            // interrupts it.
            ultUsed = true;
            predator = false;
            // cast.clash is polled during the first three phases; once it becomes non-null, the
            // storm hands off to StormClashed and ends.
            var cast = Ultimate.Begin(u, this, SpineCol, Color.white, "Spine Storm", StormClashPose);
            var storm = new StormState { owner = this };
            cast.place = StormPlace;
            headBusy = true;
            // The wind-up: coiled low, spines raised, jaws parting.
            var e = Over(0.4f, (at, dt) =>
            {
                crouch = 0.6f * at;
                pitchAdd = -8f * at;
                jawWant = 0.7f * at;
                tailStiff = at;
                headLook = Mouth() + fwd * (10f * S) + Vector3.up * (4f * S);
            });
            // The loop can break mid-phase. The check after it then distinguishes a clash from a
            // phase that ran to completion. The same pattern guards the rear and spin-up phases.
            while (e.MoveNext())
            {
                if (cast.clash != null) break;
                yield return null;
            }
            if (cast.clash != null)
            {
                e = StormClashed(cast);
                while (e.MoveNext()) yield return null;
                yield break;
            }
            calls.Play(KaijuCue.AnguirusRoar, Mouth(), 0.1f, 1f);
            // Captured once, so the shockwave search uses the body centre from the moment of the
            // roar.
            var mid = midP;
            var ground = OnGround(pos);
            ScreenFx.Hitstop(0.06f, 0.05f);
            ScreenFx.Shake(1f, 0.4f);
            Glyphs.Ring(Mouth(), Fx.Rot(fwd, Vector3.up), 1f * S, 16f * S, 0.4f, Pal.A(Color.white, 0.5f), false, 0.9f, 0.05f, 1);
            Glyphs.Ring(ground + Vector3.up * (0.4f * S), Fx.Rot(Vector3.up, Vector3.forward), 3f * S, StormR, 0.55f, Pal.A(Color.white, 0.65f), true, 0.93f, 0.04f, 1);
            VfxKit.Skirt(ground, 3f * S, 24f * S, Vfx.Dust(ground), Vfx.N(30f, ground, 8), Vector3.zero, 0f);
            Fx.Blast(ground, StormR, 25f);
            // Each unit within 0.9*StormR gets a ShoveHit delayed by its flat distance / (60*S),
            // so the shove travels outward at 60*S per second. A unit 30*S away is shoved 0.5 s
            // later.
            var near = Ultimate.Around(u, mid, StormR * 0.9f);
            for (var i = 0; i < near.Count; i++)
            {
                var o = near[i];
                var away = FlatDir(Foot(o) - pos);
                Vfx.After(Hydra.Flat(Foot(o), pos) / (60f * S), new ShoveHit { other = o, away = away, spin = storm }.Apply);
            }
            // Reared up through the roar.
            e = Over(0.6f, (at, dt) =>
            {
                rear = Fx.SS(0f, 0.4f, at);
                crouch = 0.6f * (1f - at);
                jawWant = 1f;
                headLook = Mouth() + Vector3.up * (12f * S) + fwd * (4f * S);
            });
            while (e.MoveNext())
            {
                if (cast.clash != null) break;
                yield return null;
            }
            if (cast.clash != null)
            {
                e = StormClashed(cast);
                while (e.MoveNext()) yield return null;
                yield break;
            }
            // Down from the rear onto the front feet.
            e = Over(0.25f, (at, dt) => { rear = 1f - Fx.SS(0f, 1f, at); crouch = 0.5f * at; jawWant = 1f - 0.5f * at; });
            while (e.MoveNext()) yield return null;
            // the front feet stamp
            for (var j = 0; j < 2; j++)
            {
                // Only legs 0 and 1, the front pair, get the stamp effects.
                Fx.GroundCrack(legs[j].planted, Vector3.up, 4f * S, false, false, false);
                Fx3D.DustPuff(legs[j].planted + Vector3.up * 0.3f, 3f * S);
                Fx3D.Pebbles(legs[j].planted + Vector3.up * 0.1f, Vector3.up, 8, 8f, S);
            }
            // The stamp damage lands 2*S ahead of the body centre, pressed down into the ground.
            KaijuWorld.Hit(OnGround(midP + fwd * (2f * S)), 3f * S, 30f, Vector3.down, Harm.Blunt, Blow.Crush);
            ScreenFx.Shake(0.8f, 0.25f);
            // The spin direction is picked at random and kept in sd for the whole spin, the arcs
            // and the drift afterwards.
            storm.sd = Random.value < 0.5f ? -1f : 1f;
            var sd = storm.sd;
            e = Over(0.7f, storm.SpinUp);
            while (e.MoveNext())
            {
                if (cast.clash != null) break;
                yield return null;
            }
            if (cast.clash != null)
            {
                e = StormClashed(cast);
                while (e.MoveNext()) yield return null;
                yield break;
            }
            // The cast ends before the spin, so clashes are not checked from here on.
            Ultimate.End(cast);
            Combat.Steadfast(u, 7f);
            // the spin: four gears, each faster, the volleys tighter
            var gearSpeed = new[] { 200f, 480f, 950f, 1600f };
            // Gear start times in seconds. The spin lasts 4.3 s, so gear 3 gets the last 1.6 s.
            var gearAt = new[] { 0f, 0.9f, 1.8f, 2.7f };
            var spin = 0f;
            var elapsed = 0f;
            var ghostIn = 0f;
            // Volleys need gear 1 or higher, from 0.9 s, but this countdown starts at 1.2 s, so
            // the first volley fires at about 1.2 s.
            var volleyIn = 1.2f;
            var arcIn = 0f;
            // Starting at -1 makes the first frame count as a gear change into gear 0. That frame
            // gets the dust skirt but skips the ring, hitstop and shake, which need gear > 0.
            var gear = -1;
            var volley = 0;
            var lastTip = TailTip();
            // Death or dying cuts the spin short, and execution falls through to the finishing
            // strike.
            while (elapsed < 4.3f && !dying && !dead)
            {
                var dt = Time.deltaTime;
                elapsed += dt;
                // For example, elapsed 2.0 meets the 1.8 threshold but not 2.7, so g is 2.
                var g = elapsed >= gearAt[3] ? 3 : elapsed >= gearAt[2] ? 2 : elapsed >= gearAt[1] ? 1 : 0;
                if (g != gear)
                {
                    gear = g;
                    var gp = OnGround(pos);
                    if (gear > 0)
                    {
                        Glyphs.Ring(midP, Fx.Rot(Vector3.up, Vector3.forward), 4f * S, (10f + 5f * gear) * S, 0.3f, Pal.A(Color.white, 0.55f), true, 0.94f, 0.05f, 1);
                        ScreenFx.Hitstop(0.04f, 0.1f);
                        ScreenFx.Shake(0.4f + 0.2f * gear, 0.15f);
                    }
                    VfxKit.Skirt(gp, 4f * S, (8f + 5f * gear) * S, Vfx.Dust(gp), Vfx.N(10f + 4f * gear, gp, 4), Vector3.zero, 0f);
                    // The extra roar plays only on entering gears 2 and 3.
                    if (gear >= 2) calls.Play(KaijuCue.AnguirusRoar, Mouth(), 0.4f, 0.6f);
                }
                // Spin speed eases toward the gear's target at 300 + 500*gear degrees per second
                // per second. In gear 1 it climbs toward 480 at 800 per second.
                spin = Mathf.MoveTowards(spin, gearSpeed[gear], (300f + 500f * gear) * dt);
                // k is spin speed as a fraction of the top gear, 0 to 1, and scales the pose and
                // effects below.
                var k = Mathf.Clamp01(spin / 1600f);
                yaw += sd * spin * dt;
                // Every leg is cleared on every frame of the spin.
                for (var p = 0; p < 4; p++) legs[p].set = false;
                crouch = 0.95f;
                pitchAdd = -12f;
                roll = sd * (8f + 8f * k);
                tailW = 1f;
                tailStiff = Mathf.Lerp(0.6f, 0.85f, k);
                tailDir = (-fwd + Vector3.up * Mathf.Lerp(1.2f, 0.3f, k) + right * (sd * 0.3f * k)).normalized;
                var tip = TailTip();
                if (k > 0.15f)
                    Fx.Line(lastTip, tip, (0.4f + 0.8f * k) * S, Pal.A(Color.white, 0.25f + 0.4f * k), 0.1f + 0.1f * k, true);
                lastTip = tip;
                arcIn -= dt;
                if (arcIn <= 0f && k > 0.1f)
                {
                    // Arc spacing shrinks from 0.12 s to 0.04 s as k rises; the arcs turn against
                    // the spin (-sd).
                    arcIn = Mathf.Lerp(0.12f, 0.04f, k);
                    Arc(midP + Vector3.up * (Random.Range(0f, 1.2f) * S), Random.Range(4.5f, 5.5f) * S,
                        Random.Range(0f, 360f), -sd * Random.Range(40f, 80f) * k, 0.08f * S);
                }
                ghostIn -= dt;
                // Afterimages appear only above k 0.45, at intervals from 0.2 s down to 0.09 s.
                if (ghostIn <= 0f && k > 0.45f)
                {
                    ghostIn = Mathf.Lerp(0.2f, 0.09f, k);
                    Ghost(0.12f);
                }
                storm.orbit += dt * (220f + spin * 0.4f);
                StoneRing(storm.orbit, (6f + 4f * k) * S, 1f, sd, dt);
                volleyIn -= dt;
                if (volleyIn <= 0f && gear >= 1)
                {
                    // The volley interval is 0.7 s in gear 1, 0.5 s in gear 2 and 0.38 s in gear
                    // 3.
                    volleyIn = gear == 1 ? 0.7f : gear == 2 ? 0.5f : 0.38f;
                    // every other volley is a full ring; the rest fan at the nearest giant
                    var ring = volley % 2 == 0;
                    volley++;
                    var aim = fwd;
                    UnitRef target = null;
                    // Only living giants within 1.5*StormR are considered; the nearest one becomes
                    // the target.
                    var best = StormR * 1.5f;
                    for (var f = 0; f < foes.Count; f++)
                    {
                        var o = foes[f];
                        if (o.unit == null || o.Dead || !o.Giant) continue;
                        var dist = Hydra.Flat(Foot(o), pos);
                        if (dist < best)
                        {
                            best = dist;
                            target = o;
                        }
                    }
                    if (target != null) aim = FlatDir(Foot(target) - pos);
                    else ring = true;
                    var count = ring ? 14 : 9;
                    // In gear 1 this is 75*S*0.5 = 37.5*S per second.
                    var speed = (55f + 20f * gear) * S * 0.5f;
                    for (var n = 0; n < count; n++)
                    {
                        // A ring spaces 14 spines about 25.7 degrees apart, with up to 6 degrees
                        // of jitter. A fan centres 9 spines on the aim at 8 degrees apart, running
                        // from -32 to +32 degrees.
                        var ang = ring ? n * 360f / count + Random.Range(-6f, 6f) : (n - (count - 1) * 0.5f) * 8f;
                        var dir = Quaternion.Euler(0f, ang, 0f) * aim;
                        // A small upward component of 0.02 to 0.12 is set before normalizing,
                        // giving a low arc.
                        dir.y = Random.Range(0.02f, 0.12f);
                        ThrowSpine(dir.normalized, speed);
                    }
                    Glyphs.Ring(midP + Vector3.up * (0.6f * S), Fx.Rot(Vector3.up, Vector3.forward), 3f * S, (ring ? 14f : 10f) * S, 0.2f, Pal.A(SpineCol, 0.6f), true, 0.9f, 0.1f, 1);
                    Fx3D.Sparks(midP + Vector3.up * S, Vector3.up, 10, 9f, Color.white, SpineCol, 0.05f);
                    Sfx.Play(Sfx.Thump, midP, 0.6f, 1.2f);
                    ScreenFx.Shake(0.5f + 0.15f * gear, 0.12f);
                    // Damage does not wait for spine contact. Each giant in StormR gets a
                    // StrikeHit timed to distance / speed, matching the spine flight. In a fan
                    // only giants within about 53 degrees of the aim (dot ≥ 0.6) are struck, at a
                    // rank equal to the gear.
                    var hit = Ultimate.Around(u, midP, StormR);
                    for (var h = 0; h < hit.Count; h++)
                    {
                        var o = hit[h];
                        if (!o.Giant) continue;
                        var away = FlatDir(Foot(o) - pos);
                        if (ring || Vector3.Dot(away, aim) >= 0.6f)
                        {
                            var tier = gear;
                            Vfx.After(Hydra.Flat(Foot(o), pos) / speed, new StrikeHit { other = o, away = away, rank = tier, spin = storm }.Apply);
                        }
                    }
                }
                yield return null;
            }
            // The closing strike hits every giant within 1.1*StormR once.
            var last = Ultimate.Around(u, midP, StormR * 1.1f);
            for (var i = 0; i < last.Count; i++)
                if (last[i].Giant) Ultimate.Strike(this, u, last[i], 0f, Vector3.zero);
            ScreenFx.Shake(0.8f, 0.3f);
            // The spin-out drifts sideways in the spin direction.
            storm.drift = right * sd;
            storm.furrowT = 0f;
            e = Over(1.2f, storm.SpinOut);
            while (e.MoveNext()) yield return null;
            Fx.GroundCrack(OnGround(pos), Vector3.up, 4f * S, false, false, false);
            ScreenFx.Shake(0.6f, 0.2f);
            calls.Play(KaijuCue.AnguirusRoar, Mouth(), 0.3f, 0.9f);
            e = Over(0.5f, storm.SpinEnd);
            while (e.MoveNext()) yield return null;
            EndStorm();
        }

        // === END SPINE STORM ===

        // === TAIL CATCH ===

        IEnumerator TailCaught(UnitRef t, float sd)
        {
            // Whether a bid was held is remembered, so Unbid runs only in that case.
            var bid = Bid(t);
            var push = pos - Foot(t); push.y = 0f;
            // The push runs perpendicular to the line between them, signed by sd. When they
            // overlap, fwd is used as the base direction instead.
            push = Vector3.Cross(Vector3.up, push.sqrMagnitude > 1e-4f ? push.normalized : fwd) * sd;
            Fx.Clash(Aim(t), push, true);
            ScreenFx.Hitstop(0.1f, 0.05f);
            ScreenFx.Shake(1.4f, 0.4f);
            // Only non-giants are launched into a skid; giants are moved only by the shift below.
            if (!t.Giant) Skid.Launch(t, push, 9f, 0.6f, Hydra.SizeOf(t), Hydra.Weight(t), false);
            var moved = 0f;
            var trench = 0f;
            var e = Over(0.6f, (at, dt) =>
            {
                // The per-frame shove is scaled by the foe's weight and SizeRes; trench reaches 1
                // once 6*S has been moved and never drops back.
                var d = 9f * dt * Hydra.Weight(t) * SizeRes(t);
                KaijuOps.Shift(t, push.normalized * d);
                moved += d;
                trench = Mathf.Max(trench, Mathf.Clamp(moved / (6f * S), 0f, 1f));
            });
            while (e.MoveNext()) yield return null;
            // the spines bite as they sweep
            var c = pos - Foot(t); c.y = 0f;
            // The sweep radius is the current distance, clamped to between 9*S and 14*S.
            var rad = Mathf.Clamp(c.magnitude, 9f * S, 14f * S);
            var a0 = Mathf.Atan2(c.x, c.z) * Mathf.Rad2Deg;
            var swept = 0f;
            var cut = 0f;
            limp = 0.6f;
            jawWant = 0.5f;
            e = Over(1.2f, (at, dt) =>
            {
                // At 40 degrees per second for 1.2 s the rim sweeps 48 degrees around the foe.
                swept += 40f * dt;
                var rim = Leviathan.Foot(t) + Quaternion.Euler(0f, a0 + swept + 90f * sd, 0f) * Vector3.forward * rad;
                Fx.Line(Mouth(), rim, 0.06f * S, Pal.A(SpineCol, 0.8f), 0.1f, true);
                // A crack and blast are spawned only when the rim is at least 0.2*S farther from
                // him than at the last cut, which spaces them out along the sweep.
                if (Hydra.Flat(rim, pos) > cut + 0.2f * S)
                {
                    Fx.GroundCrack(OnGround(rim), Vector3.up, 1.2f * S, false);
                    Fx.Blast(OnGround(rim), 5f * S, 0.6f + 0.1f * S * cut);
                    cut = Hydra.Flat(rim, pos);
                }
            });
            while (e.MoveNext()) yield return null;
            // the flip: fast roll along the line out of the fan
            var tdir = Quaternion.Euler(0f, a0 + swept + 90f * sd, 0f) * Vector3.forward;
            if (bid) Unbid(t);
            LoseShare(0.2f);
            limp = 0f;
            tailW = 0f;
            tailStiff = 0f;
            crouch = 0f;
            e = Tumble(tdir, 16f * S, 5f * S, 0.8f);
            while (e.MoveNext()) yield return null;
            // Back up out of the tumble.
            e = Over(0.8f, (at, dt) => { crouch = 0.6f * (1f - at); jawWant = 0.3f * (1f - at); pitchAdd = 0f; });
            while (e.MoveNext()) yield return null;
        }

        // === END TAIL CATCH ===
    }
}
