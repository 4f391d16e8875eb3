/*
 * Two staged attack coroutines for the mech. Each one runs timed phases by stepping an inner
 * enumerator from Over or Wait, calling MoveNext and yielding null once per frame. Helper objects
 * carry data from one phase to the next, and the code fills in their fields just before the phase
 * that reads them runs. Between phases, the attack updates the mech's own pose fields. It also
 * decides, at most once per attack, whether a titan target is beaten, which leads into a strike, a
 * block, a throw-down or a slide.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FennoVio
{
    internal partial class Mechanoid : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        // POWER CHARGE — burn the boosters to 100% and ram toward the target, smashing any smaller body in the way;
        // a titan either gets leapt on and struck, or blocks the rush and shoves the mech back.
        private IEnumerator PowerCharge(UnitRef t)
        {
            // Holds the phase currently running; it is stepped inline so the attack stays one
            // coroutine.
            IEnumerator step;
            // Stamped before the first yield, so the time is when the charge began.
            lastCharge = Time.time;
            Say("Thrusters at 100%! Full speed ahead!", 0);
            bool giant = IsTitan(t);
            // An even coin flip for -1 or 1; it mirrors the coil and sets the direction of perp,
            // used for the side-leap and the knockback jitter.
            float side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            // powering up: burn brighter, crouch low and coil to one side as if gathering speed
            var dash = new JetDash { owner = this, t = t, sd = side };
            step = Over(0.55f, dash.Charge);
            while (step.MoveNext()) yield return null;
            // Flattened to the ground plane; if the target is within 0.01 squared units, it falls
            // back to fwd rather than normalizing a zero vector.
            Vector3 dir = (Foot(t) - pos); dir.y = 0f; dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : fwd;
            // Degrees from atan2(x, z): dir (0,0,1) gives 0, (1,0,0) gives 90.
            yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            dash.dir = dir;
            // Overshoots the target by 14*S, capped at 78*S. With S=1, a target 30 away gives 44,
            // and one 70 away gives 78.
            float goal = Mathf.Min(Hydra.Flat(Foot(t), pos) + 14f * S, 78f * S), gone = 0f;
            float trail = 0f, spark = 0f; Vector3 perp = Vector3.Cross(Vector3.up, dir) * side;
            // Keyed by unit id, so no foe takes charge damage twice.
            HashSet<int> hit = new HashSet<int>();
            // engaged means the titan decision has been made, run means the rush gets through, and
            // struck ends the loop early.
            bool engaged = false, run = false, struck = false;
            glide = true; jet = 1f; lean = 30f; crouch = 0.6f;
            Vector3 ign = OnGround(pos);
            Fx3D.DustBlast(ign, 4f * S);
            for (int k = 0; k < 3; k++) Fx.Ring(chest, Fx.Rot(dir, Vector3.up), (1f + k) * S, (8f + 4f * k) * S, 0.2f + 0.08f * k, Pal.A(Color.white, 0.7f - 0.2f * k), true, true);
            Fx.Blast(ign, 12f * S, 9f); ScreenFx.Shake(1f, 0.3f);
            // Ends when the distance is covered, a strike lands, or MoveBy refuses the step.
            while (gone < goal && !struck)
            {
                // The speed is 58*S per second, about 0.97*S per frame at 60 fps.
                float dt = Time.deltaTime, stepLen = 58f * S * dt;
                if (!MoveBy(dir * stepLen, false)) break;                                       // ran into terrain — ride it out
                gone += stepLen; spark += stepLen; trail -= dt;
                // A ghost is emitted every 0.045 s instead of every frame.
                if (trail <= 0f) { trail = 0.045f; Ghost(0.22f, Pal.A(MePal.Jet, 0.35f)); }
                Rush(dir, 11f); Rush(dir, 11f);
                for (int k = 0; k < 2; k++) Fx.Line(nozzle[k], nozzle[k] - dir * (9f * S), 0.7f * S, Pal.A(MePal.Jet, 0.6f), 0.08f, true);
                // Ground sparks, dust and a crack are spawned once per 2*S of distance travelled.
                if (spark > 2f * S) { spark = 0f; Vector3 g0 = OnGround(pos); Fx3D.Sparks(g0 + Vector3.up * 0.2f, -dir + Vector3.up, 8, 13f, Color.white, MePal.Hazard, 0.05f); Fx3D.DustPuff(g0 + Vector3.up * 0.3f, 2.4f * S); Fx.GroundCrack(g0, Vector3.up, 2f * S, false, false, false); }
                // close to the titan: decide once whether the rush gets through
                if (giant && !engaged && t.unit != null && Hydra.Flat(Foot(t), pos) < 15f * S)
                {
                    // Runs once because engaged is now true. If the mech loses, it leaps sideways
                    // by 9*S along perp.
                    engaged = true; run = Reachable(t) && Wins(t, 0f);
                    if (!run) Leap(t, perp * (9f * S), 0.28f);
                }
                // barrel past the others — each smaller body is hit once
                for (int k = 0; k < foes.Count; k++)
                {
                    UnitRef o = foes[k];
                    // Skips missing, dead, already hit or unreachable units.
                    if (o.unit == null || o.Dead || hit.Contains(o.id) || !Reachable(o)) continue;
                    if (IsTitan(o))
                    {
                        // Only the charge target can end the rush, and only when run is true,
                        // within 5.5*S of a Giant or 3.5*S otherwise. Other titans are passed
                        // untouched.
                        if (o == t && run && Hydra.Flat(Foot(o), pos) < (o.Giant ? 5.5f : 3.5f) * S) struck = true;
                        continue;
                    }
                    // The reach grows with size: with S=1 and size 4, the limit is 3.2 + 1.2 =
                    // 4.4.
                    if (Hydra.Flat(o.Center, pos) > 3.2f * S + 0.3f * Hydra.SizeOf(o)) continue;
                    // Marked before Hurt so a later frame cannot hit it again. The knockback
                    // combines forward, upward and a random sideways part.
                    hit.Add(o.id); Hurt(o, 300f, dir * 30f + Vector3.up * 14f + perp * UnityEngine.Random.Range(-6f, 6f));
                    Crater.Track(o, Hydra.SizeOf(o));
                    Fx.Ring(o.Center, Fx.Rot(dir, Vector3.up), 0.4f * S, 3f * S, 0.15f, Pal.A(Color.white, 0.5f), true, true);
                }
                yield return null;
            }
            // Applies to every outcome of the loop.
            jet = 0.3f;
            if (struck)
            { // LEAP-STRIKE on the titan
                // The strike lands halfway between the mech's chest and the target's aim point.
                Vector3 spot = Vector3.Lerp(chest, Aim(t), 0.5f);
                Struck(spot, dir, 2.5f); for (int k = 0; k < 3; k++) Fx.Ring(spot, Fx.Rot(dir, Vector3.up), (0.6f + k) * S, (9f + 6f * k) * S, 0.22f + 0.12f * k, Pal.A(Color.white, 0.7f - 0.18f * k), true, true);
                ScreenFx.Hitstop(0.14f, 0.04f);
                Share(t, 0.15f);
                Hurl(t, dir, 34f * S);
                step = Over(0.5f, dash.Hop);
                while (step.MoveNext()) yield return null;
            }
            else if (giant && engaged && !run && t.unit != null && !t.Dead)
            {
                // BLOCKED — the titan met the rush: the mech is shoved back along the ground
                Vector3 away = pos - Foot(t);
                // The same zero-length guard, falling back to the charge direction.
                away.y = 0f; away = away.sqrMagnitude > 1e-4f ? away.normalized : dir;
                Struck(chest, away, 2f); LoseShare(0.1f);                                         // the clash visibly costs it
                step = Over(0.9f, new JetSpinAway { dash = dash, away = away }.SpinAway);
                while (step.MoveNext()) yield return null;
                step = Wait(0.5f);
                while (step.MoveNext()) yield return null;
            }
            else
            {
                // Covers the case of no titan, a terrain stop, and a dead or missing target.
                step = Over(0.45f, dash.Slide);
                while (step.MoveNext()) yield return null;
            }
            // Cleared before Settle on all three branches.
            glide = false;
            step = Over(0.35f, dash.Settle);
            while (step.MoveNext()) yield return null;
        }

        // PREHENSILE GRASP — the tail claw lashes out and locks onto the target. A small victim is flung away;
        // a titan is either lost on a failed swing, or punched, struck through by the tail and floored.
        private IEnumerator PrehensileGrasp(UnitRef t)
        {
            IEnumerator step;
            // Stamped before the first yield, like the charge.
            lastGrasp = Time.time;
            bool titan = IsTitan(t);
            GraspPick(t);
            // The curl radius fits the victim. A Giant titan uses 0.95*S. A size-2 non-Giant titan
            // gets 0.25*2+0.3 = 0.8, and a size-2 small victim gets 0.3*2+0.4 = 1.0.
            curlR = titan ? (t.Giant ? 0.95f * S : 0.25f * Hydra.SizeOf(t) + 0.3f) : 0.3f * Hydra.SizeOf(t) + 0.4f;
            // headBusy stays set until the wrap finishes.
            curlW = 0f; tipOpen = 0f; headBusy = true;
            var grab = new TailGrabMove { self = this, t = t };
            step = Over(0.38f, grab.WindUp);
            while (step.MoveNext()) yield return null;
            // Read after WindUp, so Lash starts from the wound-back tip position.
            grab.from = TailTip(); grab.lastTip = grab.from;
            step = Over(0.17f, grab.Lash);
            while (step.MoveNext()) yield return null;
            curlC = LimbOf(t);                          // lock the grasp on the limb, and hold it
            tailAim = curlC;
            Fx.Star(curlC, 3f * S, Color.white, 0.12f);
            Fx.Ring(curlC, Fx.Rot((curlC - chest).normalized, Vector3.up), 0.3f * S, 4f * S, 0.18f, Pal.A(Color.white, 0.8f), true, true);
            Fx3D.Sparks(curlC, Vector3.up, 14, 11f, Color.white, MePal.Hazard, 0.05f);
            ScreenFx.Shake(0.6f, 0.15f);
            step = Over(0.3f, grab.Wrap);
            while (step.MoveNext()) yield return null;
            curlW = 1f; tipOpen = 0f;
            headBusy = false;                         // it can tuck its head back — the claw keeps the grip
            if (!titan)
            { // A SMALL VICTIM — it hangs from the claw and is flung away
                step = GraspSmall();
                while (step.MoveNext()) yield return null;
                yield break;
            }
            // Decided once, after the grip locks. Winning shortens the struggle from 1.3 s to 0.55
            // s.
            bool win = Reachable(t) && Wins(t, 0f);
            bool bid = Bid(t);
            // Falls back to fwd when the target is directly underfoot.
            Vector3 away = (Foot(t) - pos); away.y = 0f; away = away.sqrMagnitude > 1e-4f ? away.normalized : fwd;
            grab.win = win; grab.bid = bid; grab.away = away;
            step = Over(win ? 0.55f : 1.3f, grab.Struggle);
            while (step.MoveNext()) yield return null;
            if (!win)
            { // the titan wins the swing — the mech is thrown down
                // The vault radius is never below 5*S.
                Vector3 addr = LimbOf(t); float R = Mathf.Max(5f * S, Hydra.Flat(addr, pos));
                ScreenFx.Hitstop(0.08f, 0.05f);
                Fx.Star(addr, 2.5f * S, Color.white, 0.12f);
                var vault = new TailVaultMove { grab = grab, R = R, y0 = yaw, lastAir = 0f };
                step = Over(0.85f, vault.Vault);
                while (step.MoveNext()) yield return null;
                // Pose weights are zeroed before landing so the throw-down pose starts clean.
                air = 0f; flip = 0f; down = 1f; tailW = 0f; curlW = 0f; armW[0] = 0f; armW[1] = 0f;
                // Unbid only follows a true Bid, on both branches.
                if (bid) Unbid(t);
                Vector3 G = OnGround(pos); Thud(G, 3.5f);
                SlamFx(G, away);
                Fx.Ring(G + Vector3.up * 0.3f, Fx.Rot(Vector3.up, Vector3.forward), 1f * S, 13f * S, 0.35f, Pal.A(Color.white, 0.6f), true, true);
                ScreenFx.Hitstop(0.1f, 0.05f);
                step = Over(0.3f, grab.Hop);
                while (step.MoveNext()) yield return null;
                air = 0f; Fx3D.DustBlast(OnGround(pos), 2.6f * S); LoseShare(0.15f);
                step = Down(away, 2.2f, true);
                while (step.MoveNext()) yield return null;
                yield break;
            }
            // Prefers arm 1, then arm 0; -1 means no arm, and sg is then +1.
            int arm = ArmOk(1) ? 1 : (ArmOk(0) ? 0 : -1);
            float sg = arm == 0 ? -1f : 1f;
            // The haul stops at 9*S from a Giant and 6*S otherwise.
            grab.arm = arm; grab.sg = sg; grab.stop = (t.Giant ? 9f : 6f) * S;
            step = Over(0.55f, grab.Haul);
            while (step.MoveNext()) yield return null;
            // Without an arm, the swing starts from the chest.
            grab.lastHand = arm >= 0 ? handPos[arm] : chest;
            step = Over(0.12f, grab.Swing);
            while (step.MoveNext()) yield return null;
            Struck(Vector3.Lerp(chest, Aim(t), 0.6f), away, 2.5f);
            Fx.Ring(Aim(t), Fx.Rot(away, Vector3.up), 1f * S, 10f * S, 0.3f, Pal.A(Color.white, 0.7f), true, true);
            Share(t, 0.1f);
            // the fist keeps moving on through until the body's own weight stops it
            grab.moved = 0f;
            step = Over(0.5f, grab.Fling);
            while (step.MoveNext()) yield return null;
            Say("I'll destroy you!", 1);
            step = Over(0.4f, grab.Reel);
            while (step.MoveNext()) yield return null;
            // Releases the claw curl before the tail spins up.
            curlW = 0f;
            step = Over(0.3f, grab.SpinUp);
            while (step.MoveNext()) yield return null;
            // Aims 3.5*S beyond the target along away, so the thrust drives through instead of
            // stopping at the surface.
            grab.thru = Aim(t) + away * (3.5f * S);
            grab.lastTip = TailTip();
            step = Over(0.1f, grab.Thrust);
            while (step.MoveNext()) yield return null;
            // Re-read after the thrust, since the target may have moved during it.
            Vector3 hitAt = Aim(t);
            grab.hitAt = hitAt;
            Struck(hitAt, away, 3f);
            for (int k = 0; k < 3; k++) Fx.Ring(hitAt, Fx.Rot(away, Vector3.up), (0.5f + k) * S, (8f + 5f * k) * S, 0.22f + 0.1f * k, Pal.A(Color.white, 0.75f - 0.2f * k), true, true);
            Fx3D.Sparks(hitAt, away, 30, 18f, Color.white, MePal.Gold, 0.07f);
            ScreenFx.Hitstop(0.16f, 0.04f);
            Share(t, 0.15f);
            step = Over(0.25f, grab.Grind);
            while (step.MoveNext()) yield return null;
            // Unbid comes before Floor and the release.
            if (bid) Unbid(t);
            Floor(t, away, 10f);
            step = Over(0.45f, grab.Release);
            while (step.MoveNext()) yield return null;
        }
    }
}
