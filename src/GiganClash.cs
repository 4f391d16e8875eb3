using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    /// <summary>
    /// Gigan opens up under threat — you're standing on the hook-head.
    ///
    /// His retaliation:
    ///   Weave — he slips sideways out from under you in a blur of after-images,
    ///   and may whip a blade back at you on the way (or laugh at you for reading it).
    ///
    ///   Tail sweep — both wrists out behind him, then he spins through with the lot.
    ///
    ///   Vault — boots kick to launch him; at the crest the silhouette hangs against
    ///   the sky, then he drops through you and out the far side, blades loaded.
    ///
    ///   Teleport strike — the port opens, he blinks out in his invulnerability and
    ///   lands behind you, swings, and reels you in on the hook.
    ///
    ///   Volley — he flies out to one flank and looses shots on a pass across you.
    /// </summary>
    partial class Gigan : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        System.Collections.IEnumerator TailSweep()
        {
            lastSweep = Time.time;
            // Picks the turn direction once, so the wind-up, the sweep and the unwind all turn the
            // same way.
            float dirS = Random.value < .5f ? -1f : 1f;                 // vest to his right as he turns to you
            float yaw0 = yaw;
            // Cleared before the sweep so that targets hit by an earlier sweep can be hit again.
            struck.Clear();
            // Coil, one full turn with the tail through everything small, and unwind.
            var ts = new TailSweepState { owner = this, dirS = dirS, yaw0 = yaw0 };
            yield return Over(.25f, ts.Coil);
            yield return Over(.55f, ts.Sweep);
            yield return Over(.3f, ts.Recover);
        }

        IEnumerator TeleportStrike(UnitRef t)
        {
            calls.Play(KaijuCue.GiganTeleport, C, .3f, 1f);          // the collared port opening for him — telegraphed
            lastTeleportStrike = Time.time;
            headBusy = true;
            // Read before the blink, so the laugh at the end looks back at where the target stood
            // at the start.
            Vector3 pick = Aim(t);   // the wire he drags you down on — read before he moves

            // Port on the hook-head, held wide so the vision's forming on it.
            var pa = new PounceAim { owner = this, t = t };
            yield return Over(.35f, (f, e) => { pa.WindUp(f, e); visorK = 1 - Ease.OutB(f); });
            // He is still shown here, so bailing out needs no restore.
            if (t.unit == null || t.Dead) yield break;

            Fx.Star(VisorPos, 3f * S, GiPal.CrimsonHot, .15f); Blink(pos); Show(false);
            // 0.6s covers the 0.3s wait plus the landing.
            invulnUntil = Time.time + .6f;                  // the bolt
            yield return Wait(.3f);
            // Show(false) above means every exit from here on has to call Show(true), or he stays
            // hidden.
            if (t.unit == null || t.Dead) { Show(true); yield break; }
            // With no spot behind the target, he reappears where he vanished.
            if (!BehindOf(t, out Vector3 behind)) { Show(true); Fold(C, false); yield break; }
            // Only x and z move; groundY is re-read at the new spot.
            pos = new Vector3(behind.x, pos.y, behind.z); groundY = GroundAt(behind);
            // Terrain, nav and foot state all belong to the old position and are dropped.
            terrain.Reset(); nav.Reset(); ResetFeet();
            // Yaw is taken about Y with +z as forward, so he ends up facing the target's foot.
            Vector3 away = Flat(Foot(t) - pos); yaw = Mathf.Atan2(away.x, away.z) * Mathf.Rad2Deg;
            Show(true); Fold(C, false);

            // The whip snaps out of the belt's blade slot as he lands and is already up.
            crouch = .8f; lean = 14f;
            for (int i = 0; i < 2; i++) { armAim[i] = Arc((i == 0 ? 1f : -1f) * 25f, 1.2f, 3.2f); armW[i] = 1; armSnap[i] = 1; bladeRoll[i] = (i == 0 ? -1f : 1f) * 55f; }
            visorK = 1; Fx.Star(VisorPos, 4f * S, GiPal.CrimsonHot, .3f); Fx3D.Flash(VisorPos, GiPal.Crimson, 16f * S, 5, .4f);
            yield return Over(.22f, pa.Lunge);
            if (t.unit == null || t.Dead) yield break;

            // A horizontal vector perpendicular to away; the two cuts below lean to either side of
            // it.
            Vector3 side = Vector3.Cross(Vector3.up, away);
            bool both = WeaponOk(0) && WeaponOk(1);                 // only swing what's standing
            // If both weapons are usable, arm 0 swings with 4; otherwise it is arm 0 if usable,
            // else arm 1, with 1.
            yield return Swipe(t, WeaponOk(0) ? 0 : 1, both ? 4 : 1, true);
            StopTrails();
            if (t.unit != null && !t.Dead)          // held at the collar, blade down his back
            {
                // The contact point is pulled back toward him by 0.6 of the target's girth.
                Vector3 w = Aim(t) - away * (KaijuOps.Girth(t) * .6f);
                Cut(t, w, Vector3.up + side, 1.8f, true, 1.4f); Cut(t, w, Vector3.up - side, 1.8f, true, 1.4f);  // hook to slot
                ShareMax(t, .07f);
                ScreenFx.Impact(w, Element.Steel, 1.3f, true, GiPal.Crimson);
                ReelThem(t, away);
            }
            yield return Laugh(1f, pick);                   // the read again
        }

        // Leg: 0 the inside boot (the footboard path, straight across), 1 the outside
        // one + the head wrap (across through the vest), 2 the final one with its
        // heavy blade.
        IEnumerator TornadoKick(UnitRef t, int leg, bool last)
        {
            float sg = leg == 0 ? -1f : 1f;
            struck.Clear();
            Vector3 kd = KickLine(t, leg, 1.1f, out float up);
            float yaw0 = Mathf.Atan2(kd.x, kd.z) * Mathf.Rad2Deg;
            bool hit = false;
            // Crouch and wind, one full airborne turn with the leg out, and land.
            var sp = new SpinKickState { owner = this, t = t, leg = leg, sg = sg, kd = kd, yaw0 = yaw0, up = up, hit = hit, last = last, hi = 3.6f * S };
            yield return Over(Dur(.26f), sp.Crouch);          // plant, and load the arm he winds with
            Vector3 plant = OnGround(pos);
            Fx3D.DustPuff(plant + Vector3.up * .2f, 2.4f * S * Titans.Smoke);
            Fx.Ring(plant + Vector3.up * .3f, Fx.Rot(Vector3.up, kd), .5f * S, 6f * S, .3f, Pal.A(BePal.Dust, .6f));
            sagVel += 2.5f * S;
            striking = true;
            float rollV = Dur(.55f);
            yield return Over(rollV, sp.Spin);          // one full turn at full height
            lift = 0; yaw = yaw0; roll = 0;
            for (int i = 0; i < 2; i++) footW[i] = 0;      // the legs go loose again
            // The foot weights are zeroed first, so the feet replant from the landing position.
            ResetFeet();                                    // replant off the new basis
            Thud(pos, 1.1f);
            sagVel -= 1.6f * S;
            yield return Over(Dur(last ? .35f : .15f), sp.Land);
            // Struck is cleared, so nothing is held over into the next kick.
            struck.Clear();
        }

        IEnumerator Vault(UnitRef t)
        {
            Vector3 o = Root;
            Vector3 bp = Where(t);
            // The base peak is 26 to 36 S. For example, with S=1, a roll of 5, the target 3 above
            // ground and size 2, the peak is 31+3+4=38.
            float gt = Size(t), gy = GroundAt(bp), peak = 26f * S + UnityEngine.Random.Range(0f, 10f) * S;
            peak += Mathf.Max(bp.y - gy, 0) + gt * 2f;      // well clear of him — and of anything standing higher
            Vector3 fwd = Flat(bp - o);
            // Short of the target by its size plus 8S along fwd, and peak above the target's
            // height.
            Vector3 nar = bp - fwd * (gt + 8f * S) + Vector3.up * peak;  // above the head, not on it
            Vector3 exit = Past(o, bp, gt + 22f * S);       // straight through and down the far side, at a standing pace
            // The exit is kept at least 3S above the ground there and no more than 2S below the
            // target.
            exit.y = Mathf.Max(GroundAt(exit) + 3f * S, bp.y - 2f * S); // never short: no wading through the middle of him
            Launch(o, Vector3.up);                          // his feet off the stone — launched up, read it then
            yield return Fly(o, o + Vector3.up * (peak * .5f) + fwd * (4f * S),
                nar - fwd * (10f * S) + Vector3.down * (2f * S), nar, .42f, t, false, null);
            Vector3 hang = Root;    // the crest — stopped dead, the sky behind him
            // Hung at the crest a breath, pitched over with the blades up; then the drop.
            var aerial = new AerialSlash { owner = this, hang = hang, t = t, gt = gt };
            yield return Over(.16f, aerial.Hover);         // held a breath so the silhouette's readable
            ScreenFx.Hitstop(.06f, .15f);
            Sfx.Play(Sfx.Dash, C, .9f, 1.3f);
            bool cut = false;
            // Hits from a previous vault would otherwise block this one.
            ultStruck.Clear();                    // a fresh vault — it can hit again
            aerial.cut = cut;
            yield return Fly(hang, hang + Vector3.down * (peak * .4f) + fwd * (6f * S), // the drop: one unbroken line
                bp - fwd * (gt * .4f) + Vector3.up * (gt * 1.2f), exit, .34f, t, true, aerial.Strike); // just in front of the head: the blade's driven into the stone
            StopTrails();
            Thud(Root, 1.2f);                               // the arrival
            yield return Brake(.2f, t);
        }

        IEnumerator Volley(UnitRef t)
        {
            Vector3 o = Root;
            Vector3 bp = Where(t);
            float gt = Size(t);
            Vector3 fwd0 = Flat(bp - o);
            float side = Random.value < .5f ? -1f : 1f;       // the flank he swings out to
            Vector3 sideV = Vector3.Cross(Vector3.up, fwd0) * side;
            // fwd0 points at the target, so this pulls back toward him by size plus 30S, then 18S
            // out to the flank.
            Vector3 nar = bp - fwd0 * (gt + 30f * S) + sideV * (18f * S);
            // Hovers 12 to 18S above the ground at that point.
            nar.y = GroundAt(nar) + Random.Range(12f, 18f) * S;
            yield return Fly(o, o + Vector3.up * (8f * S) + sideV * (6f * S), nar - sideV * (12f * S) + Vector3.up * (2f * S), nar,
                Mathf.Clamp((nar - o).magnitude / (110f * S), .3f, .7f), t, false, null);
            Vector3 hang = Root;    // hovers off to the side
            Vector3 tgt = hang - sideV * (16f * S) + Vector3.up * (3f * S);
            // Instance IDs can be negative, and the product wraps on overflow in the default
            // unchecked context; it is passed on as a key only.
            int key = GetInstanceID() * 16 + 9;           // this volley's id — only its own loose can nudge it
            // Passed by ref; each bolt's length is 12+6·shot S, so later rounds reach further.
            int shot = 0;                                   // rounds counted from the first — later ones can be nudged
            // The pass across him: four visor shots, each with its own key.
            var volley = new StrafeVolley { owner = this, t = t, side = side, shot = shot, key = key };
            yield return Fly(hang, hang - sideV * (5f * S), tgt + sideV * (5f * S), tgt, .62f, t, false, volley.Strafe);
            yield return Brake(.12f, t);        // held at the pose — read it
        }

        // Weave: a sidestep out from under the threat, then a swipe back or a taunt.
        IEnumerator Weave(UnitRef t)
        {
            lastWeave = Time.time;
            // 0.4s outlasts the 0.32s sidestep.
            invulnUntil = Time.time + .4f;                  // the bolt — and he's always under the arms
            int kind = Random.Range(0, 3);
            // Steps to the side away from the target's foot; an exact tie (dot of 0) goes to -1.
            float side = Vector3.Dot(Foot(t) - pos, right) >= 0 ? -1f : 1f;   // the vest side he swishes onto
            Vector3 sideV = right * side;
            Vector3 from = Aim(t);
            Fx.Star(VisorPos, 2.2f * S, GiPal.CrimsonHot, .18f);   // the vision that lets him
            ScreenFx.Hitstop(.1f, .05f);
            Ghost(.5f, Pal.A(GiPal.Crimson, .5f));
            headBusy = true;                                // the head keeps its place — the look, not the nod
            // Ducks, leans or sidesteps out from under, then settles facing the threat.
            var dodge = new DodgeState { owner = this, kind = kind, side = side, sideV = sideV, from = from, foe = t, moved = 0f, ghosts = 0 };
            yield return Over(.32f, dodge.Dodge);               // the bolt: gone in under her — you tracked him, at full burn
            Fx.Line(from - Flat(from - C) * 5f * S, from + Flat(C - from) * 2f * S, .5f * S, Pal.A(Color.white, .4f), .25f);
            Fx3D.DustPuff(OnGround(pos) + Vector3.up * .3f, 2f * S * Titans.Smoke);
            yield return Over(.35f, dodge.Settle);             // the beat you read: the head's somewhere over there
            // Swings back only if the target is alive, within 13S, and an arm is usable, and then
            // only 55% of the time.
            if (t.unit != null && !t.Dead && Hydra.Flat(Foot(t), pos) < 13f * S && (WeaponOk(0) || WeaponOk(1)) && Random.value < .55f)
            {
                // With both arms usable it is a coin flip; with only one usable, that one is
                // chosen.
                int limb = WeaponOk(0) ? (WeaponOk(1) && Random.value < .5f ? 1 : 0) : 1;
                yield return Swipe(t, limb, Random.value < .5f ? 0 : 2, true);  // the flick — he's already swinging back
                StopTrails();
            }
            else if (Random.value < .4f) yield return Taunt(t);     // laughs at her for reading it
        }
    }
}
