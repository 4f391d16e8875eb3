/*
 * Runs the cable and counter attacks as coroutines, each phase a timed Over step with a per-frame
 * callback. CableShredder raises both wrists, then hands a Titan to CableTitan and any other
 * target, by a coin flip, to CableWhip or CableGrind, and drops the cables afterwards. Most phases
 * check that the target still exists and is alive, and stop the coroutine if it does not. Counter
 * parries, blinks around the foe for a flurry of cuts, then finishes with a swipe under a
 * temporary invulnerability window. The small helpers at the end supply damage, drag dust, recoil
 * strength and line tension.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FennoVio
{
    internal partial class Gigan : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        // Cable attack: a Titan is reeled in, anything else is whipped or ground.
        private System.Collections.IEnumerator CableShredder(UnitRef t)
        {
            lastCable = Time.time; headBusy = true;
            // The wrists come up and back, cable ports glowing, while he faces the target.
            yield return Over(0.6f, (q, h) =>
            {
                if (t.unit != null) { TurnTo(Foot(t), 200f, h); headLook = Aim(t); }
                for (int i = 0; i < 2; i++)
                {
                    // Arm 0 is pulled out along -right and arm 1 along +right, each raised 1.6 and
                    // drawn back 1.2, all scaled by S.
                    armAim[i] = Shoulder(i) + (right * (i == 0 ? -2.8f : 2.8f) + Vector3.up * 1.6f - fwd * 1.2f) * S;
                    armW[i] = Fx.SS(0f, 0.5f, q);
                }
                crouch = 0.3f * q;
                // About three frames in ten throw sparks from a wrist picked at random (Range(0,
                // 2) gives 0 or 1), so the glow flickers.
                if (UnityEngine.Random.value < 0.3f) Fx3D.Sparks(Wristpos(UnityEngine.Random.Range(0, 2)), fwd, 2, 6f, Color.white, GiPal.CrimsonHot, 0.03f);
            });
            for (int i = 0; i < 2; i++)
            {
                Fx.Star(Wristpos(i), 2f * S, Color.white, 0.08f);
                Fx3D.Sparks(Wristpos(i), fwd, 6, 10f, Color.white, GiPal.CrimsonHot, 0.04f);
            }
            // The flare above plays even if the target was lost during the wind-up, but then no
            // attack runs and CablesOff below is skipped.
            if (t.unit == null || t.Dead) yield break;
            // Titans always get the reel; other targets split evenly between whip and grind.
            if (IsTitan(t)) { yield return CableTitan(t); } else if (Random.value < .5f) { yield return CableWhip(t); } else { yield return CableGrind(t); }
            CablesOff();
        }
        // Reel him in; if he loses, lift and grind him overhead, otherwise get thrown off.
        private System.Collections.IEnumerator CableTitan(UnitRef t)
        {
            // Both cables shoot out and bite into him.
            yield return Over(0.25f, (q, h) =>
            {
                if (t.unit == null || t.Dead) return;
                for (int i = 0; i < 2; i++) CableOn(i, Vector3.Lerp(Wristpos(i), Aim(t), q), false);
            });
            if (t.unit == null || t.Dead) yield break;
            Fx3D.Sparks(Aim(t), Vector3.up, 10, 10f, Color.white, GiPal.CrimsonHot, 0.04f);
            Hurt(t, Dmg(80f), Vector3.zero);
            // The outcome is decided once, before the pull, so damage dealt while reeling cannot
            // change which branch runs.
            bool wins = Wins(t);
            // line points flat from him to the target's feet: the pull drags along -line, and the
            // losing branch throws him out along +line.
            Vector3 line = Flat(Foot(t) - pos);
            float pull = 0f;
            yield return Over(1.1f, (u, h) => { pull = 1.5f; KaijuOps.Shift(t, -line * (pull * S * h)); Deal(t, 30f * u); });
            if (t.unit == null || t.Dead) yield break;
            if (wins)
            {
                KaijuMusic.Moment(u); buzzOn = true;
                // If Take fails now, the lift retries it each frame; held0 later picks between Let
                // and Floor.
                var held0 = Take(t); Vector3 start = Aim(t);
                yield return Over(0.5f, (e, _) => { if (!held0) held0 = Take(t); float k = Ease.Arc(e, 0, 0.1f, 0.4f, 1); var a = Vector3.Lerp(start, Foot(t) + Vector3.up * (2.8f * S), k); Hold(t, a, 0f); DragFx(t, Flat(a - start)); Deal(t, 30f * Ease.In(k) * Time.deltaTime); });
                // tick starts at zero, so the first grind hit lands on the first frame.
                CablesOff(); float tick = 0f;
                ScreenFx.Impact(SawFront, Element.Steel, 1f, true, GiPal.Crimson, 0.8f);
                yield return Over(1.4f, (e, _) =>
                {
                    var a2 = Aim(t); Vector3 ahead = fwd; // the hold keeps up with where he's walking
                    // Each frame moves the target 35% of the way toward a point 2.8 * S above its
                    // feet, pushed ahead by up to 7 * S at e = 1, so the hold trails rather than
                    // snaps.
                    Hold(t, Vector3.Lerp(a2, Foot(t) + Vector3.up * (2.8f * S) + ahead * (e * 7f * S), 0.35f), 0f); DragFx(t, Flat(ahead * e));
                    // tick drains at 4.5 rising to 30.5 per second; with a 0.3 reset that is about
                    // 15 hits per second at first and about 100 by the end, on top of a steady 72
                    // damage per second.
                    tick -= Time.deltaTime * (4.5f + e * 26f); Deal(t, 30f * 2.4f * Time.deltaTime);
                    // Adding 0.3 instead of setting it keeps leftover time, but one frame fires at
                    // most one hit.
                    if (tick <= 0f) { tick += 0.3f; Hurt(t, Dmg(160f), Vector3.zero); Fx3D.Sparks(Wristpos(0), Vector3.up, 6, 10f, Color.white, GiPal.CrimsonHot, 0.04f); Fx3D.Sparks(Wristpos(1), Vector3.up, 6, 10f, Color.white, GiPal.CrimsonHot, 0.04f); }
                    // Recoil runs only for the first three quarters, harder as RageK grows with
                    // lost health.
                    if (e < 0.75f) Kick(-fwd, RageK() * Time.deltaTime * 0.5f);
                });
                laughK = 0f; Share(t, 0.3f);
                if (KaijuOps.Bleeds(t)) Bleeding.Inflict(t, u, SawFront + fwd * (KaijuOps.Girth(t) * .5f), Vector3.up, 1.6f, 5f);
                buzzOn = false; buzzT = 0.8f;
                if (held0) Let(t, fwd * 14f, true); else Floor(t, fwd, 8f);
                Kick(-fwd, 1f); yield return Laugh(1f, Aim(t));
            }
            else
            {
                // cut2 lies beyond the target along line by its girth plus 9 * S; from keeps his
                // position for the bid pose.
                Vector3 cut2 = Foot(t) + line * (KaijuOps.Girth(t) + 9f * S), from = pos;
                yield return Over(0.3f, (_, e) => { if (t.unit == null || t.Dead) CablesOff(); });
                if (t.beast && Bid(t))
                    KaijuOps.BidPose(t, from, true, Aim(t) + Vector3.up * (3f * S), 0.4f);
                Fx.Ring(Aim(t) + Vector3.up * (2f * S), Fx.Rot(-line, Vector3.up), 0.6f * S, 9f * S, 0.35f, Pal.A(Color.white, 0.5f), true, true);
                yield return Thrown(cut2, 12f * S, 0.85f, Aim(t));
                if (bidden != null) Unbid(bidden);
                CablesOff(); LoseShare(0.2f);
                yield return Down(line, 1f);
            }
        }
        // Net up to five nearby, thrash them, then swipe and fling them out.
        private System.Collections.IEnumerator CableWhip(UnitRef t)
        {
            SmallIn(Foot(t), 12f * S, scratch, 5);
            // t is added only if missing and there is room, so with five others already caught the
            // main target is left out of the net, though Swipe still aims at it.
            var caught = new List<UnitRef>(scratch); if (!caught.Contains(t) && caught.Count < 5) caught.Add(t);
            for (int k = 0; k < caught.Count; k++)
            {
                var o = caught[k]; if (o.unit == null) continue;
                // Even entries use arm 0, odd ones arm 1.
                int arm = k % 2; float sg = arm == 0 ? -1f : 1f;
                // The factor (e > 0.5 ? 1 - e : e) * 2 rises from 0 to 1 at e = 0.5 and back to 0,
                // so the cable flicks out and returns; e = 0.75 gives 0.5.
                CableOn(arm, o.Center + Vector3.up * 0.5f, false); yield return Over(0.12f, (e, _) => CableOn(arm, Vector3.Lerp(Wristpos(arm), o.Center + Vector3.up * 0.5f, (e > 0.5f ? 1 - e : e) * 2f), false));
                if (o.unit != null && !o.Dead) { Hurt(o, Dmg(60f), Vector3.zero); Cut(o, o.Center, UnityEngine.Random.onUnitSphere, 0.4f, UnityEngine.Random.value < 0.3f); Reeled(o, o.Center); }
            }
            // from stores each unit's centre before the thrash, so each one's lerp starts where it
            // was netted.
            float tt = 0f; var from = caught.ConvertAll(x => x.Center);
            // Each unit sways by sin(tt * 9 + i) * 0.8 * S, its index as phase, while Tensed eases
            // by 1 - exp(-16 dt), about 0.23 at 60 frames per second.
            yield return Over(0.55f, (t2, _) => { tt += (0.3f + t2 * 6f) * Time.deltaTime; for (int i = 0; i < caught.Count; i++) Tensed(caught[i], Vector3.Lerp(from[i], C + fwd * (6f * S) + Vector3.up * (2f * S) + Vector3.right * (Mathf.Sin(tt * 9f + i) * 0.8f * S), t2), Foot(caught[i]), 1 - Mathf.Exp(-16f * Time.deltaTime)); Kick(-fwd, RageK() * Time.deltaTime * 0.5f); });
            CablesOff();
            // Arm 0 leads when usable, else arm 1; variant 4 is used only when both weapons work.
            yield return Swipe(t, WeaponOk(0) ? 0 : 1, WeaponOk(0) && WeaponOk(1) ? 4 : 0, true);
            StopTrails();
            for (int i = 0; i < caught.Count; i++)
            {
                var o = caught[i]; if (o.unit == null) continue;
                // Each unit is flung along its flat direction from him and hit for 700 scaled
                // damage; dead units are not skipped here, only missing ones.
                Vector3 dir = Flat(o.Center - pos); Unreel(o, dir * 30 + Vector3.up * 14); Hurt(o, Dmg(700f), dir * 20 + Vector3.up * 10); Cut(o, o.Center, Vector3.Cross(dir, Vector3.up), 0.8f, true, 0.6f);
            }
            ScreenFx.Impact(C + fwd * (6f * S), Element.Steel, 1f, true, GiPal.Crimson, 0.8f);
        }

        // Parry with a blade, then a flurry of blinking slashes and a two-blade finale.
        private System.Collections.IEnumerator Counter(UnitRef a)
        {
            calls.Play(KaijuCue.SwordClang, C, 0.3f); lastCounter = Time.time;
            // Side 1 guards when that weapon works, otherwise side 0.
            int side = WeaponOk(1) ? 1 : 0;
            Vector3 toward = Flat(Foot(a) - pos);
            // Five seconds of invulnerability cover the whole exchange; the end cuts it back to
            // 0.3 s.
            invulnUntil = Time.time + 5f; headBusy = true;
            // The blade comes up across the blow: the guard, then the flurry from it.
            var guard = new GuardState { owner = this, toward = toward, side = side, foe = a };
            yield return Over(0.3f, guard.Guard);
            Vector3 bl0 = BladeMid(side);
            Fx.Clash(bl0, -toward); Fx3D.Sparks(bl0, -toward + Vector3.up * 0.4f, 20, 16f, Color.white, GiPal.CrimsonHot, 0.05f);
            Fx.Ring(bl0, Fx.Rot(-toward, Vector3.up), 0.6f * S, 9f * S, 0.3f, Pal.A(Color.white, 0.8f), true, true); ScreenFx.Hitstop(0.15f, 0.04f); ScreenFx.Impact(bl0, Element.Steel, 0.9f, true, GiPal.Crimson, 0.8f); Kick(-toward, 0.8f);
            // A lost or dead attacker ends the counter after the parry, leaving headBusy and
            // invulnerability as set.
            if (a.unit == null || a.Dead) yield break;
            KaijuOps.Shift(a, toward * (1.5f * S));
            yield return Roar(0.8f, Aim(a));
            if (a.unit == null || a.Dead) yield break;
            // Fourteen steps of 0.11 s give a flurry of about 1.5 s plus hitstops, ending early if
            // the foe dies.
            int steps = 14;
            float gap = 0.11f; int moved = 0;
            for (int i = 0; i < steps && a.unit != null && !a.Dead; i++)
            {
                // The yaw offset alternates sign, so even steps swing 10 to 80 degrees one way and
                // odd steps the other.
                float jit = (i % 2 == 0 ? 1f : -1f) * UnityEngine.Random.Range(10f, 80f);
                Vector3 av = Foot(a), aim = Quaternion.Euler(0f, jit, 0f) * -toward;
                // He blinks to the foe's girth plus 5 * S out along aim, keeping his own height.
                Vector3 tg = av + aim * (KaijuOps.Girth(a) + 5f * S);
                Ghost(0.35f, Pal.A(i % 3 == 0 ? GiPal.Crimson : Color.white, 0.45f)); pos = new Vector3(tg.x, pos.y, tg.z); ResetFeet();
                // Yaw from -aim turns him back toward the foe; aim = (0, 0, 1) gives 180 degrees.
                yaw = Mathf.Atan2(-aim.x, -aim.z) * Mathf.Rad2Deg;
                // Arms alternate, but an unusable arm hands the cut to the other.
                int arm = i % 2; if (!WeaponOk(arm)) arm = 1 - arm;
                int kind = UnityEngine.Random.Range(0, 4);
                float sg = arm == 0 ? -1f : 1f;
                var cut = new CounterState { guard = guard, arm = arm, sg = sg, kind = kind };
                // Each cut gets its own trail, released right after its gap, so every slash leaves
                // a separate streak.
                TrailOn(arm); yield return Over(gap, cut.Counter);
                if (trail[arm] != null) { trail[arm].Release(); trail[arm] = null; }
                Vector3 bite = Aim(a) + UnityEngine.Random.insideUnitSphere * (1.6f * S);
                Vector3 axis = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 180f), Flat(bite - C)) * Vector3.up;
                // At most three hits carry the slash flag, chosen from steps 3, 7 and 11.
                bool slash = moved < 3 && (i == 3 || i == 7 || i == 11);
                // Only the slash flag is limited; every step still deals 40 scaled damage.
                if (slash) moved++; Hurt(a, Dmg(40f), Vector3.zero);
                Cut(a, bite, axis, kind == 3 ? 0.9f : 1.2f, slash, 1.2f);
                // A short hitstop on every hit; a screen impact on steps 0, 4, 8 and 12.
                ScreenFx.Hitstop(0.03f, 0.05f); if (i % 4 == 0) ScreenFx.Impact(bite, Element.Steel, 0.7f, false, GiPal.Crimson, 0.7f);
            }
            if (a.unit == null || a.Dead) yield break;
            // edge points flat from him to the foe; he is set girth plus 5 * S back from its feet
            // along edge, facing it for the finale.
            Vector3 tf = Foot(a), edge = Flat(tf - pos); pos = new Vector3(tf.x, pos.y, tf.z) - edge * (KaijuOps.Girth(a) + 5f * S); ResetFeet();
            yaw = Mathf.Atan2(edge.x, edge.z) * Mathf.Rad2Deg;
            // Finale: both blades when both are usable
            yield return Swipe(a, 0, WeaponOk(0) && WeaponOk(1) ? 4 : 1, true);
            StopTrails();
            if (a.unit != null && !a.Dead)
            {
                ShareMax(a, 0.06f);
                ScreenFx.Impact(Aim(a), Element.Steel, 1.2f, true, GiPal.Crimson, 1f);
                Shove(a, edge, 16f * S, 0.9f, false);
            }
            // Nearby giants are caught by the swing too.
            for (int i = 0; i < foes.Count; i++)
            {
                var o = foes[i];
                // Only other giants whose feet lie within 16 * S of his flat position are hit; the
                // main foe already took the finale.
                if (o == a || o.unit == null || o.Dead || !o.Giant || Hydra.Flat(Foot(o), pos) >= 16f * S) continue;
                Hurt(o, Dmg(200f), Vector3.zero);
                Shove(o, Flat(Foot(o) - pos), 10f * S, 0.7f, false);
            }
            SmallHit(C, 12f * S, 300f, Vector3.up * 14, 40, true);
            // This replaces the five-second window set at the start.
            invulnUntil = Time.time + 0.3f;
            yield return Laugh(1f, Aim(a));
        }
    
        /// <summary>Damage dealt straight to t, scaled by the damage setting.</summary>
        private void Deal(UnitRef t, float dmg)
        {
            Hurt(t, Dmg(dmg), Vector3.zero);
        }

        /// <summary>Dust and grit thrown up at the feet of one being dragged along `moved`.</summary>
        private void DragFx(UnitRef t, Vector3 moved)
        {
            // Only about 40% of calls make dust, which thins the effect when it runs every frame.
            if (t == null || t.unit == null || UnityEngine.Random.value > 0.4f) return;
            Vector3 g = OnGround(Foot(t));
            Fx3D.DustPuff(g + Vector3.up * 0.3f, 1.6f * S * Titans.Smoke);
            // Pebbles fly back against the drag and upward, and only when the move exceeds 0.1
            // units, since a near-zero vector has no usable direction.
            if (moved.sqrMagnitude > 0.01f) Fx3D.Pebbles(g + Vector3.up * 0.2f, -moved.normalized + Vector3.up, 3, 6f, 0.3f * S);
        }

        /// <summary>How hard his recoil runs: 0.5 fresh, rising to 2 as he nears death.</summary>
        private float RageK()
        {
            // Max(1, maxHp) keeps the divisor at least 1; hp 250 of 1000 gives 0.5 + 1.5 * 0.75 =
            // 1.625.
            return 0.5f + 1.5f * (1f - Mathf.Clamp01(hp / Mathf.Max(1f, maxHp)));
        }

        /// <summary>A reeled unit held taut on its line, drawn a fraction k of the way from where
        /// it is toward `at`.</summary>
        private void Tensed(UnitRef o, Vector3 at, Vector3 foot, float k)
        {
            if (o == null || o.unit == null) return;
            Vector3 now = o.Center;
            // A unit already on the line starts from its stored reel point rather than its centre,
            // so repeated calls ease smoothly.
            int i = reeled.IndexOf(o);
            if (i >= 0) now = reelAt[i];
            // k is clamped to 0..1, so a larger factor cannot carry the unit past at.
            Reeled(o, Vector3.Lerp(now, at, Mathf.Clamp01(k)));
        }
}
}
