/*
 * Drives the Leviathan's rolling attacks as frame-by-frame coroutines. Each one steps through
 * timed phases by running an Over, Uncurl or Wait enumerator to the end and yielding null once per
 * frame. The phases write shared pose fields (ball, fly, air, spin, crouch, rear, jawWant,
 * headBusy), and MoveBy moves the body. RampantCharge rolls forward and hurts each small foe it
 * passes, then ends one of three ways: coasting out, driving a titan back, or bouncing off it.
 * Rebound rolls her out along a given direction and settles the spin. SkySmash launches her under
 * a quarry, carries it up, slams it down and vaults past.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;
using UnityEngine.Rendering;

namespace FennoVio
{
    internal partial class Leviathan : MonoBehaviour, IKaiju, IBeamEvader
    {
        // ================== MOVEMENT: THE ROLL ==================
        private IEnumerator RampantCharge(UnitRef t)
        {
            lastCharge = Time.time;
            headBusy = true;
            float speed = curSpeed;
            // The wind-up runs in two eased phases; the second starts again from zero and ends
            // with speed at exactly 30*S going into the roll.
            for (var run = Over(0.9f, (p, _) => speed = 30f * S * Easing.InOutSine(p)); run.MoveNext();) yield return null;
            for (var run = Over(0.22f, (p, _) => speed = 30f * S * Easing.InCubic(p)); run.MoveNext();) yield return null;
            fly = 1f; ball = 1f; crouch = 0f; pitchAdd = 0f; headBusy = false;
            Fx.Ring(midP, Fx.Rot(fwd, Vector3.up), 1f * S, 8f * S, 0.25f, Pal.A(Color.white, 0.6f), true, true);
            // Holds the ids of foes already checked this charge, so each foe is hit at most once
            // even though the sweep runs every frame.
            var strays = new HashSet<int>();
            UnitRef struck = null;
            // Timeboxed.
            float tIn = 0f, eaten = 0f;
            Vector3 dir = fwd;
            ballLast = OnGround(pos);
            ballHop = 0f;
            // SHE aims at it; the collider tests WHERE SHE POINTS.
            while (tIn < 3.4f && eaten < 95f * S && struck == null)
            {
                float dt = Time.deltaTime;
                tIn += dt;
                // Steering follows the target's foot only while it is alive; after that she keeps
                // her current heading.
                if (t.unit != null && !t.Dead) TurnTo(Foot(t), 40f, dt);
                // Any speed above or below cruise drifts toward 30*S at 26*S per second.
                speed = Mathf.MoveTowards(speed, 30f * S, 26f * S * dt);
                // She moves with her BODY.
                // MoveBy EVERY tick at her CURRENT speed.
                dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                // A move that fails ends the roll early and falls through to the coast-out branch.
                if (!MoveBy(dir * (speed * dt), false)) break;
                eaten += speed * dt;
                // The spin is A REAL SPIN.
                spin += speed * dt / (BallR * S) * (360f / (2f * Mathf.PI));
                // The effect intensity is 0 at 17*S, 0.5 at 23.5*S and 1 from 30*S up.
                BallFx(dir, speed, Mathf.Clamp01((speed - 17f * S) / (13f * S)), dt);

                // Everything in her path, in the loop -- she goes WIDE, she crosses the ground.
                for (int idx = 0; idx < foes.Count; idx++)
                {
                    var i = foes[idx];
                    if (i.unit == null || i.Dead || strays.Contains(i.id)) continue;
                    if (!Reachable(i)) continue;   // a cliff is not "in her path", it is over her head
                    // The hit radius is 5.5*S for giants and grows with size for the rest; for
                    // example, a size-2 foe is caught within 2.9*S+0.8.
                    if (Hydra.Flat(Foot(i), pos) > (i.Giant ? 5.5f * S : 2.9f * S + 0.4f * Hydra.SizeOf(i))) continue;
                    // The id is recorded before the titan check, so a titan also counts as
                    // visited.
                    strays.Add(i.id);
                    // The first titan in range stops the sweep and ends the loop; no damage is
                    // dealt to it here.
                    if (IsTitan(i)) { struck = i; break; }
                    Hurt(i, 320f, dir * 20f + Vector3.up * 13f);
                    Crater.Track(i, Hydra.SizeOf(i));
                    Fx.Ring(i.Center, Fx.Rot(dir, Vector3.up), 0.4f * S, 3f * S, 0.15f, Pal.A(Color.white, 0.5f), true, true);
                }

                yield return null;
            }

            if (struck == null)
            {
                ball = 0f; fly = 0f; spin = 0f; air = 0f;
                Thud(pos, 1.4f);
                float cutLen = 0f;
                for (var run = Over(0.7f, (p, _) =>
                {
                    // The head eases back from the ground to cruising height while she uncurls.
                    headY = Mathf.Lerp(groundY, CruiseY(), Easing.OutCubic(p));
                    // The coast-out covers HopDist*S in all, however many frames it takes.
                    float st = HopDist * S * Easing.OutCubic(p) - cutLen; cutLen += st;
                    MoveBy(fwd * st, true);
                }); run.MoveNext();) yield return null;
                yield break;
            }

            // The impact point is halfway between her middle and the titan's aim point, and every
            // clash effect is centred on it.
            Vector3 plant = Vector3.Lerp(midP, Aim(struck), 0.5f);
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            // Both outcomes are read once, before the effects, so the rest of the sequence follows
            // a single decision.
            bool wins = Wins(struck);
            bool bid = Bid(struck);
            ScreenFx.Hitstop(0.14f, 0.04f);
            // Three rings widen and fade in steps, with radii 9, 15 and 21 times S and alpha 0.7,
            // 0.52 and 0.34.
            for (int k = 0; k < 3; k++)
                Fx.Ring(plant, Fx.Rot(dir, Vector3.up), (0.6f + k) * S, (9f + 6f * k) * S, 0.22f + 0.12f * k, Pal.A(Color.white, 0.7f - 0.18f * k), true, true);
            Fx.Ring(OnGround(plant) + Vector3.up * 0.4f, Fx.Rot(Vector3.up, Vector3.forward), 2f * S, 20f * S, 0.5f, Pal.A(Color.white, 0.45f), true, true);
            Fx.Blast(plant, 20f * S, 15f);
            Fx3D.Sparks(plant, -dir + Vector3.up, 22, 15f, Color.white, LePal.Keel, 0.07f);
            // Seven dust puffs lie across the path, spaced 1.8*S apart, about 5.4*S to each side
            // of the impact.
            for (int l = -3; l <= 3; l++)
                Fx3D.DustPuff(OnGround(plant + side * (l * 1.8f * S)) + Vector3.up * 0.4f, 3f * S);
            ScreenFx.Shake(2.2f, 0.6f);
            // A loss earns less share and also costs her 0.05.
            Share(struck, wins ? 0.1f : 0.05f);
            if (!wins) LoseShare(0.05f);

            if (wins)
            {
                Fx.Line(plant, plant + dir * (40f * S), 1.2f * S, Pal.A(Color.white, 0.5f), 0.35f, true);
                if (!struck.Giant) Skid.Launch(struck, dir, 30f, 1.5f, Hydra.SizeOf(struck), Hydra.Weight(struck), true);
                // Driven runs as a separate coroutine, so the titan is pushed at the same time as
                // her carom below.
                StartCoroutine(Driven(struck, dir, 34f * S, 1.8f, bid));
                float back = 0f;
                // She caroms back off the impact, still spinning, and comes down behind it.
                for (var run = Over(0.75f, (p, _) =>
                {
                    // As in the coast-out, only the change in the eased total is applied each
                    // frame, so she moves back 6*S in all.
                    float st = 6f * S * Fx.Out(p) - back; back += st;
                    MoveBy(-dir * st, false);
                    // The hop peaks at 3*S halfway through and is back at zero at the end.
                    air = 3f * S * Mathf.Sin(p * Mathf.PI);
                    // The spin rate starts at 540 degrees per second and falls to zero.
                    spin += 540f * (1f - p) * Time.deltaTime;
                }); run.MoveNext();) yield return null;
                for (var run = Uncurl(0.2f); run.MoveNext();) yield return null;
                Thud(pos, 1.8f);
                // Reared over the driven titan, jaws wide.
                for (var run = Over(0.5f, (p, _) =>
                {
                    // r rises over the first 30% of the phase, holds at 1 and falls over the last
                    // 30%, so the rear and the open jaw start and end at zero.
                    float r = Fx.SS(0f, 0.3f, p) * (1f - Fx.SS(0.7f, 1f, p));
                    rear = r;
                    jawWant = 0.9f * r;
                    headBusy = true;
                    // If the titan is gone, she looks at a point 10*S ahead along the charge.
                    headLook = struck.unit != null ? Aim(struck) : midP + dir * (10f * S);
                }); run.MoveNext();) yield return null;
                headBusy = false;
                yield break;
            }

            float grind = speed, fur = 0f;
            // The ball grinds against the titan, spinning in place until the spin is spent.
            for (var run = Over(0.55f, (p, _) =>
            {
                float dt = Time.deltaTime;
                // Grind loses 50*S per second; from a full 30*S, about 2.5*S is still left when
                // the 0.55 second phase ends.
                grind = Mathf.MoveTowards(grind, 0f, 50f * S * dt);
                spin += grind * dt / (BallR * S) * Mathf.Rad2Deg;
                fur -= dt;
                // fur throttles sparks and dust to one burst every 0.05 seconds, however high the
                // frame rate.
                if (fur <= 0f)
                {
                    fur = 0.05f;
                    Fx3D.Sparks(plant, -dir + Vector3.up, 5, 12f, Color.white, LePal.Keel, 0.05f);
                    Fx3D.DustPuff(OnGround(pos) + Vector3.up * 0.3f, 2f * S);
                }
                if (bid) BidPose(struck, midP, false, midP, 0.3f);
            }); run.MoveNext();) yield return null;
            if (!struck.Giant) Skid.Launch(struck, dir, 7f, 0.8f, Hydra.SizeOf(struck), Hydra.Weight(struck), false);
            Fx.Ring(plant, Fx.Rot(dir, Vector3.up), 1f * S, 12f * S, 0.3f, Pal.A(Color.white, 0.6f), true, true);
            float moved = 0f, trench = 0f;
            int bounces = 0;
            // Thrown back: she bounces away three times, ploughing a trench as she goes.
            for (var run = Over(0.95f, (p, _) =>
            {
                // The eased total makes the knock-back come to 14*S, split over the frames.
                float st = 14f * S * Fx.Out(p) - moved; moved += st;
                MoveBy(-dir * st, false);
                // The spin is subtracted because she is rolling backward against the charge
                // direction.
                spin -= st / (BallR * S) * Mathf.Rad2Deg;
                // The three absolute-sine arcs shrink toward the end and touch the ground at p =
                // 1/3, 2/3 and 1.
                air = Mathf.Abs(Mathf.Sin(p * Mathf.PI * 3f)) * 2.5f * S * (1f - p);
                // A bounce lands each time the arc comes back to the ground.
                if ((int)(p * 3f) > bounces && bounces < 3) { bounces++; BallLand(-dir, 0.5f); }
                trench += st;
                // A ground crack is laid after each 2*S of travel, and the counter then starts
                // again.
                if (trench > 2f * S) { trench = 0f; Fx.GroundCrack(OnGround(pos), Vector3.up, 2f * S, false); }
            }); run.MoveNext();) yield return null;
            // Unbid runs only after the throw-back, so a bid titan stays posed through the grind.
            if (bid) Unbid(struck);
            for (var run = Uncurl(0.4f); run.MoveNext();) yield return null;
            for (var run = Wait(0.3f); run.MoveNext();) yield return null;
        }

        private IEnumerator Rebound(Vector3 away, float dist, float seconds)
        {
            ball = 1f; fly = 1f; rear = 0f;
            // The spin direction depends on whether away points ahead of or behind her facing.
            float sgn = Vector3.Dot(away, fwd) >= 0f ? 1f : -1f;
            float moved = 0f;
            int bounces = 0;
            // Rolled out along away, two shrinking bounces on the way.
            for (var run = Over(seconds, (p, _) =>
            {
                float st = dist * Fx.Out(p) - moved; moved += st;
                MoveBy(away * st, false);
                spin += sgn * st / (BallR * S) * Mathf.Rad2Deg;
                air = Mathf.Abs(Mathf.Sin(p * Mathf.PI * 2f)) * 1.5f * S * (1f - p);
                // The same crossing test as the three-bounce throw gives two landings, at p = 0.5
                // and p = 1.
                if ((int)(p * 2f) > bounces && bounces < 2) { bounces++; BallLand(away, 0.4f); }
            }); run.MoveNext();) yield return null;
            air = 0f;
            float s0 = Mathf.Repeat(spin, 360f);
            // The spin rounds to the nearer whole turn; for example, 1000 degrees wraps to 280,
            // which settles to 360 rather than turning 280 degrees back.
            float s1 = s0 > 180f ? 360f : 0f;
            // The spin settles to the whole turn as she uncurls.
            for (var run = Over(0.4f, (p, _) => { spin = Mathf.Lerp(s0, s1, Fx.Out(p)); ball = 1f - Fx.SS(0.3f, 1f, p); }); run.MoveNext();) yield return null;
            spin = 0f; ball = 0f; fly = 0f;
            // The landing sag is pushed down on both body ends.
            sagFv -= 1.5f * S;
            sagRv -= 1.5f * S;
        }

        private IEnumerator SkySmash(UnitRef t)
        {
            lastSky = Time.time;
            headBusy = true;
            if (predator)
            {
                predator = false;
                // Leaving predator mode delays the next upright by the configured cooldown, and by
                // no less than 5 seconds.
                nextUpright = Time.time + Mathf.Max(5f, Plugin.LeUprightCooldown.Value);
            }
            rear = 0f;
            // Crouched and coiled under the quarry, looking up at it.
            for (var run = Over(0.5f, (p, _) =>
            {
                crouch = 0.8f * Fx.SS(0f, 1f, p);
                pitchAdd = 10f * p;
                jawWant = 0.5f * p;
                if (t.unit != null) { TurnTo(Foot(t), 200f, Time.deltaTime); headLook = Aim(t); }
            }); run.MoveNext();) yield return null;
            if (t.unit == null || t.Dead) yield break;
            headBusy = false;

            Vector3 hang = Aim(t);
            Vector3 flat = hang - pos;
            flat.y = 0f;
            // If the quarry is within 0.1 units horizontally, she keeps her current facing.
            Vector3 way = flat.sqrMagnitude > 0.01f ? flat.normalized : fwd;
            Vector3 axis = Vector3.Cross(Vector3.up, way);
            yaw = Mathf.Atan2(way.x, way.z) * Mathf.Rad2Deg;
            bool titan = IsTitan(t);
            // sep is how far her centre stays from the quarry during the hold and the smash.
            float sep = t.hydra != null ? 5f * S : 2.4f * S + 0.4f * Hydra.SizeOf(t);
            Vector3 from = new Vector3(pos.x, groundY + BallR * S, pos.z);
            Thud(pos, 2f);
            Fx.Ring(OnGround(pos) + Vector3.up * 0.4f, Fx.Rot(Vector3.up, Vector3.forward), 2f * S, 12f * S, 0.35f, Pal.A(Color.white, 0.5f), true, true);
            fly = 1f; ball = 0.35f; crouch = 0f; pitchAdd = 0f;
            tailW = 0f; tailStiff = 0f; jawWant = 0f;
            // The launch time grows with the quarry's height; a quarry 30*S above ground gives
            // 0.76 seconds, and low targets are held to at least 0.45.
            float rise = Mathf.Clamp(0.4f + 0.012f * (hang.y - groundY) / S, 0.45f, 0.8f);
            // The launch: the ball flies up from the ground to just under the quarry.
            for (var run = Over(rise, (p, _) =>
            {
                // The end point follows hang, which is updated each frame, so the ball keeps
                // tracking a moving quarry.
                Vector3 c = Vector3.Lerp(from, hang - way * sep, Fx.Out(p));
                MoveBy(c - midP, false);
                // air is how far her centre sits above its resting height on the ground, and it is
                // never negative.
                air = Mathf.Max(0f, c.y - groundY - BallR * S);
                spin += 900f * Time.deltaTime;
                if (t.unit != null && !t.Dead) hang = Aim(t);
            }); run.MoveNext();) yield return null;

            // Whether she holds the quarry changes how it moves during the lift and the fall, and
            // how it is released.
            bool held = Seize(t);
            Vector3 n = hang - midP;
            // If the two points are almost the same, the clash faces straight up.
            n = n.sqrMagnitude > 0.0001f ? n.normalized : Vector3.up;
            Vector3 hit = Vector3.Lerp(midP, hang, 0.5f);
            Fx.Clash(hit, n, true);
            for (int j = 0; j < 2; j++)
                Fx.Ring(hit, Fx.Rot(n, way), (0.6f + j) * S, (7f + 5f * j) * S, 0.25f + 0.1f * j, Pal.A(Color.white, 0.7f - 0.2f * j), true, true);
            Fx3D.Sparks(hit, n, 20, 14f, Color.white, LePal.Keel, 0.07f);
            ScreenFx.Shake(1.4f, 0.4f);
            ScreenFx.Hitstop(0.12f, 0.05f);
            Share(t, titan ? 0.05f : 0.3f);
            Vector3 hang0 = hang;
            // Caught at the top: the pair rise a little further, locked together.
            for (var run = Over(0.4f, (p, _) =>
            {
                hang = hang0 + Vector3.up * (2f * S * Fx.Out(p));
                // While held, the quarry is carried along and its rotation ramps up to 180.
                if (held) Keep(t, hang, 180f * p);
                Vector3 c = hang - way * sep;
                MoveBy(c - midP, false);
                air = Mathf.Max(0f, c.y - groundY - BallR * S);
                spin += 720f * Time.deltaTime;
            }); run.MoveNext();) yield return null;

            Vector3 hang1 = hang;
            float floorY = groundY + (t.hydra != null ? 2.2f * S : 0.5f * Hydra.SizeOf(t));
            // The fall time grows with the drop height and is clamped to between 0.35 and 0.7
            // seconds.
            float fall = Mathf.Clamp(0.3f + 0.014f * (hang1.y - floorY) / S, 0.35f, 0.7f);
            // The smash: down onto the floor, driving the quarry ahead of her.
            for (var run = Over(fall, (p, _) =>
            {
                // Easing with p*p makes the fall speed up like a drop.
                hang = new Vector3(hang1.x, Mathf.Lerp(hang1.y, floorY, p * p), hang1.z);
                if (held) Keep(t, hang, 180f);
                // During the fall she rides sep above the quarry and drives it down, where earlier
                // she sat beside it.
                Vector3 c = hang + Vector3.up * sep;
                MoveBy(c - midP, false);
                air = Mathf.Max(0f, c.y - groundY - BallR * S);
                spin += 1080f * Time.deltaTime;
            }); run.MoveNext();) yield return null;

            Vector3 slam = OnGround(hang);
            Thud(slam, 3f);
            SlamFx(slam, way);
            Share(t, titan ? 0.1f : 0.5f);
            // A held quarry is dropped with a push along the approach; otherwise Floor knocks it
            // along that line.
            if (held) Drop(t, way * 3f, true);
            else Floor(t, way, 6f);
            // Bounced up off the smash.
            for (var run = Over(0.4f, (p, _) => { air = Mathf.Max(air, sep * Mathf.Sin(p * Mathf.PI * 0.5f)); spin += 360f * (1f - p) * Time.deltaTime; }); run.MoveNext();) yield return null;

            Vector3 top = hang + Vector3.up * sep;
            Vector3 land = new Vector3(hang.x, groundY + BallR * S, hang.z) + way * (9f * S);
            Vector3 lift0 = midP;
            // Over the top and down beyond the wreck.
            for (var run = Over(0.6f, (p, _) =>
            {
                // For the first half she rises eased to a point over the wreck, and for the second
                // she smoothsteps down to 9*S beyond it.
                Vector3 c = p < 0.5f ? Vector3.Lerp(lift0, top, Fx.Out(p * 2f)) : Vector3.Lerp(top, land, Fx.SS(0f, 1f, (p - 0.5f) * 2f));
                MoveBy(c - midP, false);
                air = Mathf.Max(0f, c.y - groundY - BallR * S);
                spin += 720f * Time.deltaTime;
            }); run.MoveNext();) yield return null;

            spin = 0f; air = 0f; fly = 0f; ball = 0f;
            for (int k = 0; k < 4; k++) legs[k].set = false;
            Thud(pos, 1.6f);
            // The landing sag here is deeper than the rebound's 1.5*S.
            sagFv -= 2.5f * S;
            sagRv -= 2.5f * S;
            // Up out of the landing crouch.
            for (var run = Over(0.4f, (p, _) => { crouch = 0.6f * (1f - p); pitchAdd = 0f; jawWant = 0.4f * (1f - p); }); run.MoveNext();) yield return null;
            headBusy = false;
        }
    }
}
