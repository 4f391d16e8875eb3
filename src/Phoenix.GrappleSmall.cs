/*
 * The class runs four close-range moves for the creature: a dive with a seized rival, a front flip
 * that sets off a fire ring, a failed grapple that ends in a crash, and a grab, shake and slam on
 * small foes. Each move sets pose fields frame by frame, such as pitch, yaw, bank, alt, wingOpen,
 * footW, footAim and crouch, mostly inside lambdas passed to Over. Sub-routines are stepped by
 * hand with MoveNext and a yield of null on each step, so they run inside the caller's own
 * coroutine and the steps stay in order. The moves share state such as footW, headBusy, alt and
 * the clutch list, and several hand off to ClimbAway or Crash at the end.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace FennoVio
{
    internal partial class Phoenix : MonoBehaviour, IKaiju, IBeamEvader
    {
        private IEnumerator FallingStar(Hydra hy, Vector3 mid, float ang)
        {
            // SkyRelease runs before SeizeBy; if SeizeBy returns false the routine calls End and
            // stops, so nothing below runs without a seized rival.
            hy.SkyRelease(); if (!hy.SeizeBy()) { End(hy); yield break; }
            headBusy = true; Cry();
            // fwd is the heading given by ang. fmid keeps the start point, so mid can be worked
            // out fresh each frame as a fall from it.
            Vector3 fwd = Quaternion.Euler(0f, ang, 0f) * Vector3.forward; Vector3 fmid = mid;
            // This is the plunge direction: straight down, tilted a quarter toward fwd. For fwd
            // (0,0,1), (0,-1,0.25) normalises to about (0,-0.970,0.243).
            Vector3 want = (Vector3.down + fwd * 0.25f).normalized;
            float tt = 0f;
            // The wind-up lasts 0.6 seconds, counted with Time.deltaTime, and f eases tt/0.6 from
            // 0 to 1.
            while (tt < 0.6f)
            {
                float dt = Time.deltaTime; tt += dt;
                float f = Fx.SS(0f, 1f, tt / 0.6f);
                // The shared midpoint sinks 5*S per second, so it is 3*S below fmid at tt = 0.6.
                mid = fmid - Vector3.up * (5f * S * tt);
                // As f goes from 0 to 1, the body swings from in front of mid to above it. On the
                // next line the rival swings from behind to below and rolls through 180 degrees.
                SetCentre(mid + Vector3.Lerp(fwd * (2.6f * S), Vector3.up * (3f * S), f));
                hy.SeizedPose(Vector3.Lerp(mid - fwd * (2.6f * S), mid - Vector3.up * (2.5f * S), f), f * 180f);
                yaw = Phoenix.YawTo(Centre, mid - fwd * 2f); pitch = Mathf.Lerp(40f, -55f, f); Flap(2.6f, 50f);
                headAim = Centre + bodyFwd * (1.6f * S) + Vector3.up * (3f * S); headLook = headAim + Vector3.up * 5f; beakWant = 1f;
                // The two feet are set either side of mid. The cross of up and fwd gives the
                // sideways axis; foot 0 takes the negative side.
                for (int i = 0; i < 2; i++) { footAim[i] = mid - Vector3.up * (1.6f * S) + Vector3.Cross(Vector3.up, fwd) * ((i == 0 ? -0.9f : 0.9f) * S); footW[i] = 1f; }
                yield return null;
            }
            headBusy = false; beakWant = 0f;
            // Sinks with the seized rival hanging below, then plunges with it.
            var seize = new SeizeScope { self = this, hy = hy, mid = mid };
            for (IEnumerator run = Over(0.4f, seize.Sink); run.MoveNext(); ) yield return null;
            // mid is read back from the scope after Sink, because the plunge start f0 is taken
            // from it.
            mid = seize.mid;
            Blaze(Centre, 3.4f);
            for (int i = 0; i < 3; i++) Fx.Ring(Centre, i == 1 ? Fx.Rot(Vector3.up, Vector3.forward) : Fx.Rot(Random.onUnitSphere, Vector3.up), (1f + i) * S, (14f + 5f * i) * S, 0.35f + 0.1f * i, Pal.A(PhPal.Fire, 0.85f - 0.2f * i), true, true);
            Fx3D.Flash(Centre, PhPal.FireCore, 50f * S, 7f, 0.3f);
            ScreenFx.Shake(2.2f, 0.5f); ScreenFx.Hitstop(0.12f, 0.05f);
            // The landing point is reached by travelling along want until the drop to groundY is
            // used up, with the divisor kept at least 0.3. For a 20-unit drop with want.y =
            // -0.970, that is about 20.6 units, or about 5 units forward.
            Vector3 f0 = mid, land = OnGround(mid + want * ((mid.y - groundY) / Mathf.Max(0.3f, -want.y)));
            // Plunge reads these scope fields, so they must be set before it is stepped.
            seize.f0 = f0; seize.land = land; seize.last = Centre; seize.fxT = 0f;
            wingOpen = 0.2f; wingSweep = 30f; flapRate = 0f; Wings(0f);
            for (IEnumerator run = Over(2f, seize.Plunge); run.MoveNext(); ) yield return null;
            Vector3 g = OnGround(land); Firework(g + Vector3.up * (2f * S)); SlamFx(g, (land - f0).normalized);
            HeatScar(g, 14f * S);
            for (int i = 0; i < 12; i++)
                Fx3D.Fireball(OnGround(g + Quaternion.Euler(0f, i * 30f, 0f) * Vector3.forward * (Random.Range(4f, 11f) * S)) + Vector3.up * S, 1.6f * S, false);
            for (int i = 0; i < 3; i++) Fx.Ring(g + Vector3.up * 0.5f, Fx.Rot(Vector3.up, Vector3.forward), (2f + i) * S, (22f + 8f * i) * S, 0.5f + 0.15f * i, Pal.A(i == 1 ? PhPal.FireCore : PhPal.Fire, 0.8f - 0.2f * i), true, i > 0);
            Smash(g, 14f * S, 380f, Vector3.up * 18f, true, null);
            ScreenFx.Shake(3f, 0.9f); ScreenFx.Hitstop(0.16f, 0.05f);
            // The music value is taken before TakeShare and passed to Hit afterwards, so this
            // order must stay.
            float before = KaijuMusic.Before(u, hy.MusicUnit); hy.TakeShare(0.15f); KaijuMusic.Hit(u, hy.MusicUnit, before);
            // The rival is released along the plunge direction. alt is raised to at least 3*S
            // before ClimbAway starts.
            hy.SeizeEnd((land - f0).normalized, true); glow = 0.4f; wingSweep = 0f; alt = Mathf.Max(alt, 3f * S);
            for (IEnumerator run = ClimbAway(); run.MoveNext(); ) yield return null;
        }

        private IEnumerator FrontFlip(UnitRef t)
        {
            lastFlip = Time.time;
            // For 0.4 seconds the creature crouches and opens its wings while turning toward the
            // target's foot.
            for (IEnumerator run = Over(0.4f, (q, h) => {
                float u = Fx.SS(0f, 1f, q);
                TurnTo(Foot(t), 200f, h);
                crouch = 1.2f * u;
                pitch = Mathf.Lerp(32f, 12f, u);
                wingOpen = u;
                Wings(65f * u);
                tailSpread = u;
            }); run.MoveNext(); ) yield return null;
            Vector3 g = OnGround(pos);
            Fx3D.DustBlast(g, 3f * S);
            Fx.Blast(g, 10f * S, 7f);
            crouch = 0f; flapRate = 0f;
            // y0 is kept so the full 360-degree spin can be snapped back to the exact starting yaw
            // once the flip ends.
            float y0 = yaw;
            bool cut = false;
            // The trail starts at the current claw midpoint.
            Vector3 lastFoot = (footPos[0] + footPos[1]) * 0.5f;
            for (IEnumerator run = Over(0.62f, (q, h) => {
                // Height rises and falls on a half sine, peaking 5.5*S above standing height
                // halfway through.
                alt = StandH * S + 5.5f * S * Mathf.Sin(q * Mathf.PI);
                flip = 360f * Fx.SS(0f, 1f, q);
                yaw = y0 + 360f * Fx.SS(0.05f, 0.95f, q);
                Wings(Mathf.Lerp(65f, -50f, Fx.SS(0f, 0.3f, q)) + 50f * Fx.SS(0.6f, 1f, q));
                pitch = 12f;
                tuck = 0f;
                for (int i = 0; i < 2; i++) { footAim[i] = C - bodyUp * (3.6f * S) + bodyFwd * (1.2f * S) + bodyRight * ((i == 0 ? -0.8f : 0.8f) * S); footW[i] = Fx.SS(0.2f, 0.45f, q) * (1f - Fx.SS(0.8f, 1f, q)); }   // claws up onto the belly, then settle for the land
                Vector3 pc = (footPos[0] + footPos[1]) * 0.5f;
                // The fire trail links the claw midpoint from the previous frame to this one. lastFoot is
                // updated every frame so the first drawn segment does not start at the body
                // centre.
                if (q > 0.3f && q < 0.85f) Fx.Line(lastFoot, pc, 1.4f * S, Pal.A(PhPal.Fire, 0.85f), 0.4f, true);
                lastFoot = pc;
                Rush(-bodyUp, 5f);
                // cut makes sure FireRing starts only once, the first time q reaches 0.55. It is
                // started as its own coroutine so the flip can go on alongside it.
                if (!cut && q >= 0.55f)
                {
                    cut = true;
                    StartCoroutine(FireRing(OnGround(pos), t));
                }
            }); run.MoveNext(); ) yield return null;
            // A 360-degree flip and spin end at the same angles, so flip and yaw are set back
            // directly.
            flip = 0f; yaw = y0; alt = StandH * S;
            footW[0] = 0f; footW[1] = 0f;
            Thud(pos, 1.2f);
            for (IEnumerator run = Over(0.5f, (q, h) => { float u = 1f - Fx.SS(0f, 1f, q); crouch = 0.9f * u; wingOpen = u; Wings(50f * u); tailSpread = u; }); run.MoveNext(); ) yield return null;
        }

        private IEnumerator GrappleLost(UnitRef t, bool bid, float tt)
        {
            // ws picks a side at random, and sg is its sign, -1 or +1. Atan2(sg, 0) below
            // therefore gives a yaw of -90 or +90 degrees.
            int ws = Random.value < 0.5f ? 0 : 1; float sg = ws == 0 ? -1f : 1f;
            // During this 0.35-second release, foot weights fade out and the body is held at
            // standing height over the ground. Bank, alt and yaw move toward their targets at
            // fixed rates.
            for (IEnumerator run = Over(0.35f, (f, _) => { footW[0] = 1f - f; footW[1] = 1f - f; wingOpen = 0.6f + 0.3f * Fx.SS(0f, 1f, f); wingSweep = 30f * (1f - 0.6f * Fx.SS(0f, 1f, f)); bank = Mathf.MoveTowards(bank, ws == 0 ? -25f : 25f, 75f * Time.deltaTime); pos = OnGround(pos) + Vector3.up * StandH * S; alt = Mathf.MoveTowards(alt, 0f, 4f * Time.deltaTime); yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(sg, 0f) * Mathf.Rad2Deg, 120f * Time.deltaTime); }); run.MoveNext(); ) yield return null;
            // This is the flat direction to the target's foot. If its squared length is 1e-4 or
            // less, fwd is used instead.
            Vector3 over = Foot(t) - pos; over.y = 0f; over = over.sqrMagnitude > 1e-4f ? over.normalized : fwd;
            // The pivot sits 2*S above the target's aim point. The swing radius is at least 7*S.
            Vector3 pivot = Aim(t) + Vector3.up * (2f * S); Vector3 lastC = Centre; float rad = Mathf.Max(7f * S, (Centre - pivot).magnitude);
            footW[0] = 0f; footW[1] = 0f; flapRate = 0f; wingOpen = 0.6f;
            for (IEnumerator run = Over(0.55f, (f, _) => {
                // The heading swings up to 55 degrees away from over, toward the side chosen by
                // sg, as f eases from 0 to 1.
                float a = Mathf.Atan2(over.x, over.z) * Mathf.Rad2Deg - 55f * sg * Fx.SS(0f, 1f, f), r = Mathf.Deg2Rad * a;
                // The position moves on a lowering arc around the pivot: the vertical factor goes
                // from 0.8 to 0.45 of rad. The result is then snapped by OnGround.
                pos = OnGround(pivot - new Vector3(Mathf.Sin(r), Mathf.Lerp(0.8f, 0.45f, f), Mathf.Cos(r)) * rad);
                alt = Mathf.MoveTowards(alt, 0f, 4f * Time.deltaTime);
                Vector3 c = Centre, v = (c - pivot).normalized;
                yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(sg, 0f) * Mathf.Rad2Deg, 120f * Time.deltaTime);
                Vector3 tgtp = pivot + Quaternion.Euler(29f * sg * f, a, 0f) * Vector3.forward * rad; float off = Vector3.Angle(v, (tgtp - pivot).normalized);
                // Pitch follows the slope of the pivot-to-centre vector. The Asin input is clamped
                // to ±0.8, about ±53 degrees, and off*sg is added. The turn rate grows with off.
                pitch = Mathf.MoveTowards(pitch, Mathf.Asin(Mathf.Clamp(-v.y, -0.8f, 0.8f)) * Mathf.Rad2Deg + off * sg, (off * 2f + 80f) * Time.deltaTime);
                bank = Mathf.MoveTowardsAngle(bank, ws == 0 ? -25f : 25f, 75f * Time.deltaTime);
                AltYield(alt);
                lastC = c;
            }); run.MoveNext(); ) yield return null;
            LoseShare(0.2f); Vector3 g0 = OnGround(pos); Thud(g0, 3f); SlamFx(g0, over); Fx.GroundCrack(g0, Vector3.up, 9f * S, false, false, false);
            // Unbid runs only when bid is set.
            ScreenFx.Hitstop(0.14f, 0.05f); if (bid) Unbid(t);
            // The crash runs along over, the direction toward the target.
            for (IEnumerator run = Crash(over, 0f); run.MoveNext(); ) yield return null;
        }

        private IEnumerator GrappleSmall()
        {
            Vector3 g = OnGround(pos);
            // Foes are grabbed around the midpoint between the feet.
            Vector3 feet = (footPos[0] + footPos[1]) * 0.5f;
            // Stops adding once 10 foes are held.
            for (int i = 0; i < foes.Count && clutch.Count < 10; i++)
            {
                UnitRef foe = foes[i];
                // Null, dead and titan units are never grabbed.
                if (foe.unit == null || foe.Dead || IsTitan(foe)) continue;
                // A foe is in reach if its flat distance is within 4*S plus 0.3 of its size and
                // its height is within 6*S of the ground. With S = 1 and size 5, the reach is 5.5.
                if (Hydra.Flat(foe.Center, feet) > 4f * S + 0.3f * Hydra.SizeOf(foe) || Mathf.Abs(foe.Center.y - g.y) > 6f * S) continue;
                clutch.Add(foe);
                Hurt(foe, 120f, Vector3.zero);
            }
            Thud(g, 1.8f);
            Fx.Clash(g + Vector3.up * S, Vector3.down, true);
            ScreenFx.Hitstop(0.08f, 0.05f);
            Flap(2.2f, 45f);
            // Hunched over the catch, then rising off it.
            for (IEnumerator run = Over(0.3f, (q, h) => { crouch = 0.6f * (1f - q); Wings(40f * q); pitch = Mathf.Lerp(10f, 28f, q); }); run.MoveNext(); ) yield return null;
            // If nothing was caught, the creature climbs away and the rest of the routine is
            // skipped.
            if (clutch.Count == 0)
            {
                for (IEnumerator run = ClimbAway(); run.MoveNext(); ) yield return null;
                yield break;
            }
            footW[0] = 0f; footW[1] = 0f;
            Flap(2f, 55f);
            // a0 is the starting height for a 12*S eased rise.
            float a0 = alt;
            // Up with the clutch.
            for (IEnumerator run = Over(0.95f, (q, h) => { alt = Mathf.Lerp(a0, a0 + 12f * S, Fx.SS(0f, 1f, q)); pitch = 24f * (1f - q); tailSpread = 1f - 0.5f * q; }); run.MoveNext(); ) yield return null;
            // Each shake drops a third of the catch, rounded up. With 10 held, per is 4: two
            // shakes drop 4 and 4, and 2 are left for the slam. With 1 held, the first shake
            // empties the list and the loop ends.
            int per = Mathf.Max(1, Mathf.CeilToInt(clutch.Count / 3f));
            float heading = Random.Range(0f, 360f);
            for (int k = 0; k < 2 && clutch.Count > 0; k++)
            {
                // Each shake turns the heading another 110 to 200 degrees from the last.
                heading += Random.Range(110f, 200f);
                Vector3 dirT = Quaternion.Euler(0f, heading, 0f) * Vector3.forward;
                Vector3 sideT = Vector3.Cross(Vector3.up, dirT);
                float yawT = Mathf.Atan2(dirT.x, dirT.z) * Mathf.Rad2Deg;
                float y0 = yaw;
                flapRate = 0f;
                // Wind the shake: swing round toward the throw, banked, wings cocked.
                for (IEnumerator run = Over(0.34f, (q, h) => { yaw = Mathf.LerpAngle(y0, yawT, Fx.SS(0f, 1f, q)); bank = 35f * Fx.SS(0f, 1f, q); Wings(50f * q); }); run.MoveNext(); ) yield return null;
                // The last foot positions are kept so Claws can rake from the previous frame's
                // talons to the current ones.
                Vector3 l0 = footPos[0], l1 = footPos[1];
                bool let = false;
                int count = per;
                // The shake: a lurch along the throw with the talons raking, letting go of per held
                // foes halfway through.
                for (IEnumerator run = Over(0.2f, (q, h) =>
                {
                    MoveBy(dirT * (6f * S * h / 0.2f));
                    Wings(Mathf.Lerp(50f, -40f, q));
                    Claws(l0, footPos[0], 0.3f * S); Claws(l1, footPos[1], 0.3f * S);
                    l0 = footPos[0]; l1 = footPos[1];
                    if (!let && q >= 0.5f)
                    {
                        let = true;
                        // Removal runs backwards from the end, so RemoveAt never shifts entries
                        // not yet visited. count goes down for null entries too.
                        for (int i = clutch.Count - 1; i >= 0 && count > 0; i--, count--)
                        {
                            UnitRef x = clutch[i];
                            clutch.RemoveAt(i);
                            if (x.unit == null) continue;
                            // Each released foe is flung 22 along the throw, up to 6 to either
                            // side, and 9 upward.
                            Hydra.Fling(x, dirT * 22f + sideT * Random.Range(-6f, 6f) + Vector3.up * 9f);
                            Hurt(x, 150f, Vector3.zero);
                        }
                    }
                }); run.MoveNext(); ) yield return null;
                Downdraft(1f);
                for (IEnumerator run = Over(0.3f, (q, h) => { bank = 35f * (1f - q); Wings(-40f * (1f - q)); }); run.MoveNext(); ) yield return null;
                Flap(1.8f, 50f);
                for (IEnumerator run = Wait(0.12f); run.MoveNext(); ) yield return null;
            }
            bank = 0f;
            Vector3 top0 = Centre;
            flapRate = 0f;
            // A last rise, folding for the dive.
            for (IEnumerator run = Over(0.32f, (q, h) => { SetCentre(top0 + Vector3.up * (3f * S * Fx.Out(q))); pitch = Mathf.Lerp(0f, -50f, q); Wings(60f * q); tuck = q; }); run.MoveNext(); ) yield return null;
            Vector3 from = Centre;
            // The dive aims 2.2*S above the ground below pos.
            Vector3 down = OnGround(pos) + Vector3.up * (2.2f * S);
            Vector3 lastC = from;
            // The slam: straight down, accelerating, trailing fire.
            for (IEnumerator run = Over(0.42f, (q, h) =>
            {
                // Using q*q makes the descent start slowly and speed up into the impact.
                Vector3 at = Vector3.Lerp(from, down, q * q);
                SetCentre(at);
                pitch = -60f;
                Streak(lastC, at, 1f * S, Pal.A(PhPal.Fire, 0.7f));
                lastC = at;
                Rush(Vector3.down, 10f);
            }); run.MoveNext(); ) yield return null;
            Vector3 hit = OnGround(pos);
            // Each foe still held takes 45% of its maximum health plus 200. At a maximum of 1000,
            // that is 650.
            for (int i = 0; i < clutch.Count; i++)
            {
                UnitRef held = clutch[i];
                if (held.unit == null) continue;
                Hurt(held, 0.45f * held.MaxHealth + 200f, Vector3.zero);
                Vector3 side = Random.insideUnitSphere; side.y = 0f;
                Hydra.Fling(held, side.normalized * 8f + Vector3.up * 10f);
                Crater.Track(held, Hydra.SizeOf(held));
            }
            // The list is cleared only after every held foe has been hurt and flung.
            clutch.Clear();
            ScreenFx.Hitstop(0.12f, 0.05f);
            Thud(hit, 3f);
            SlamFx(hit, fwd);
            Blaze(hit + Vector3.up * S, 3f);
            for (int i = 0; i < 3; i++) Fx.Ring(hit + Vector3.up * 0.5f, Fx.Rot(Vector3.up, Vector3.forward), (1f + i) * S, (10f + 4f * i) * S, 0.35f + 0.12f * i, Pal.A(i == 1 ? PhPal.FireCore : PhPal.Fire, 0.8f - 0.2f * i), true, i > 0);
            StartCoroutine(FireWaves(hit));
            HeatScar(hit, 9f * S);
            for (int i = 0; i < 8; i++)
                Fx3D.Fireball(OnGround(hit + Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * (5f * S)) + Vector3.up * S, 1.2f * S, false);
            Smash(hit, 8f * S, 300f, Vector3.up * 14f, true, null);
            // Control switches to ground mode, which stays for a random 7 to 10 seconds from now.
            aloft = false;
            modeSince = Time.time;
            groundStay = Random.Range(7f, 10f);
            alt = StandH * S;
            wingOpen = 1f;
            footW[0] = 0f; footW[1] = 0f;
            // Crouched into the impact, then up out of it.
            for (IEnumerator run = Over(0.12f, (q, h) => { crouch = 1f; pitch = 10f; tuck = 1f - q; Wings(-50f * (1f - q)); }); run.MoveNext(); ) yield return null;
            for (IEnumerator run = Wait(0.28f); run.MoveNext(); ) yield return null;
            for (IEnumerator run = Over(0.45f, (q, h) => { crouch = Mathf.Lerp(1f, 0f, Fx.SS(0f, 1f, q)); pitch = Mathf.Lerp(10f, 40f, q); }); run.MoveNext(); ) yield return null;
            // headBusy stays set for the whole cry and is cleared once the cry ends.
            headBusy = true; Cry();
            // The cry to the sky, wings thrown open.
            for (IEnumerator run = Over(1.1f, (q, h) =>
            {
                headAim = C + bodyFwd * (1.4f * S) + Vector3.up * (3.4f * S);
                headLook = C + fwd * (4f * S) + Vector3.up * (12f * S);
                beakWant = 1f;
                wingOpen = 1f;
                Wings(55f * Mathf.Sin(q * Mathf.PI));
            }); run.MoveNext(); ) yield return null;
            headBusy = false;
            for (IEnumerator run = Over(0.5f, (q, h) => { beakWant = 1f - q; pitch = Mathf.Lerp(40f, 32f, q); }); run.MoveNext(); ) yield return null;
        }
    }
}
