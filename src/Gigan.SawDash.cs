/*
 * Runs two melee attacks as coroutines that pass through timed phases, yielded in order through
 * Over with callbacks on a state object built from geometry worked out up front. Roundhouse finds
 * the kick line, its mirrored side vector and its lift, then chambers, extends, holds and
 * retracts. SawDash slams and grinds, plans a straight rush past the target's foot or short of it,
 * and pulls the end back onto standable ground. It damages whatever the rush gathered in struck,
 * then pushes and throws a titan it can beat, or skids on.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace FennoVio
{
    internal partial class Gigan : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        private IEnumerator Roundhouse(UnitRef t, int leg, bool last)
        {
            // struck is cleared so this kick starts with no recorded targets; sg is -1 for leg 0
            // and +1 for any other leg, mirroring the side vector.
            struck.Clear(); float sg = leg == 0 ? -1 : 1;
            Vector3 kd = KickLine(t, leg, 0.9f, out float hp);
            // Heading in degrees measured from +z, so kd=(1,0,0) gives 90.
            float yaw0 = Mathf.Atan2(kd.x, kd.z) * Mathf.Rad2Deg;
            Vector3 side = Vector3.Cross(Vector3.up, kd) * sg; bool hit = false;
            // Chamber, snap out, hold, and draw the leg back: the side kick's shared state.
            var sk = new SideKickState { owner = this, t = t, leg = leg, sg = sg, kd = kd, yaw0 = yaw0, side = side, hit = hit, last = last };
            // 振り上げる(200ms)
            yield return Over(Dur(0.2f), sk.Chamber);
            // The extend direction lifts the flat kick line by hp, the value KickLine returns,
            // before normalizing.
            striking = true; Vector3 d1 = (kd + Vector3.up * hp).normalized;
            sk.d1 = d1;
            // 蹴る(110ms) — the kick lands once, on the target it meets
            yield return Over(Dur(0.11f), sk.Extend);
            // 止める(80ms)
            yield return Over(Dur(0.08f), sk.Hold);
            // 振り下ろす(140ms; 最後は300ms)
            // The final kick of a sequence gets a 300 ms recovery instead of 140 ms.
            yield return Over(Dur(last ? 0.3f : 0.14f), sk.Retract);
            // Once the leg is down, its footW weight and the body roll are zeroed and dust puffs
            // under that foot.
            footW[leg] = 0; roll = 0; Fx3D.DustPuff(OnGround(feet[leg].cur) + Vector3.up * 0.2f, 1.3f * S * Titans.Smoke);
            yield break;
        }

        // ---- ソー・ダッシュ ----
        private IEnumerator SawDash(UnitRef t)
        {
            calls.Play(KaijuCue.GiganSaw, C, 1f, 1f);
            lastDash = Time.time;
            headBusy = true;
            // Arms up with a roar, blades driven into the ground, grinding, then the rush.
            var ch = new ChargeMove { self = this, t = t };
            yield return Over(0.5f, ch.WindUp);
            roarK = 0;
            yield return Over(0.12f, ch.Slam);
            // The slam point is 4*S ahead of pos, projected to the ground, and the crack, ring and
            // SmallHit centre on it.
            Vector3 ep = OnGround(pos + fwd * (4f * S));
            Thud(ep, 2.6f);
            Fx.GroundCrack(ep, Vector3.up, 7f * S); Fx.Ring(ep + Vector3.up * 0.4f, Fx.Rot(Vector3.up, fwd), 1f * S, 22f * S, 0.45f, Pal.A(Color.white, 0.7f));
            // Runs once for each of blades 0 and 1, spraying debris and sparks backward against
            // fwd and upward from each tip.
            for (int b = 0; b < 2; b++) { Vector3 bt = OnGround(BladeTip(b)); Fx.GroundCrack(bt, Vector3.up, 4f * S); Fx.Debris(bt + Vector3.up * 0.5f, 14, 14f, -fwd + Vector3.up); Fx3D.Sparks(bt, -fwd + Vector3.up, 30, 18, Color.white, GiPal.CrimsonHot, 0.05f); }
            ScreenFx.Impact(ep, Element.Steel, 1.1f, true, GiPal.Crimson, 0.9f); ScreenFx.Hitstop(0.10f, 0.05f); ScreenFx.Shake(1.6f, 0.4f);
            SmallHit(ep, 7f * S, 300f, Vector3.up * 14f, 30, true);
            ch.revFx = 0; ch.crackT = 0;
            yield return Over(0.9f, ch.Grind);
            // A target that is gone or dead after the grind ends the move with no rush.
            if (t.unit == null || t.Dead) yield break;
            Vector3 s = pos; Vector3 dir = Flat(Foot(t) - pos);
            bool titan = IsTitan(t), through = !titan || Wins(t);
            // 押し勝てる巨体なら手前で止まり、それ以外は向こう側まで突き抜ける
            float res = titan && through ? (Hydra.Flat(Foot(t), pos) - (KaijuOps.Girth(t) + 3f * S)) : 2f * (Hydra.Flat(Foot(t), pos) + (titan ? KaijuOps.Girth(t) + 12f * S : 16f * S));
            // At least 4*S of travel is kept even when res is small or negative.
            Vector3 endp = s + dir * Mathf.Max(4f * S, res);
            // 立てない地点なら終点を手前に引く
            for (int k = 0; k < 8 && !KaijuTerrain.Standable(endp, GroundAt(endp), S); k++) endp = s + (endp - s) * 0.85f;
            // A titan that cannot be beaten is passed via Sidestep before the rush.
            if (titan && !through) Sidestep(t, dir);
            VfxKit.SonicBoom(C, dir, 1.5f, S, groundY);
            Sfx.Cue(KaijuCue.KaijuDash, C, 1f);
            Fx.Ring(C, Fx.Rot(dir, Vector3.up), 1f * S, 18f * S, 0.3f, Pal.A(GiPal.CrimsonHot, 0.8f));
            Fx3D.DustBlast(OnGround(pos), 5f * S * Titans.Smoke);
            ScreenFx.Frenzy(C + dir * (20f * S), 0.6f);
            dashing = true;
            invulnUntil = Time.time + 0.4f;
            struck.Clear();
            float approach = 0.1f;
            // Rush speed is 130*S per second with a 0.1 s floor, so 72 units at S=1 take about
            // 0.55 s.
            float dashT = Mathf.Max(approach, (endp - s).magnitude / (130f * S));
            ch.start = s; ch.end = endp; ch.dir = dir; ch.ghosts = 0; ch.furrowT = 0f;
            yield return Over(dashT, ch.Rush);
            VfxKit.Furrow(OnGround(s), Vector3.up, dir, (endp - s).magnitude, 1.2f * S);
            // Each live unit the rush put into struck is hurt and cut, knocked back against dir,
            // to a random side and upward.
            for (int j = 0; j < struck.Count; j++)
            {
                UnitRef u = struck[j];
                if (u.unit == null || u.Dead) continue;
                Vector3 side = Vector3.Cross(Vector3.up, dir) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
                Hurt(u, Dmg(650f), -dir * 18f + side * 20f + Vector3.up * 26f);
                Cut(u, u.Center, UnityEngine.Random.onUnitSphere, 0.7f, true, 0.7f);
            }
            // Only a beatable titan still alive is pushed and thrown; a passed or dead titan falls
            // to the skid.
            if (titan && through && t.unit != null && !t.Dead)
            {
                ScreenFx.Hitstop(0.12f, 0.05f);
                ScreenFx.Impact(Aim(t), Element.Steel, 1.3f, true, GiPal.Crimson, 1f);
                Cut(t, Aim(t), Vector3.up + UnityEngine.Random.onUnitSphere * 0.3f, 2f, true, 2f);
                ShareMax(t, 0.2f);
                // held0 decides later whether the target is hurled or floored and shoved.
                bool held0 = Take(t);
                Vector3 tStart = Aim(t);
                float push = 26f * S;
                Vector3 pushEnd = tStart + dir * push;
                // The push starts at 26*S and shrinks by a quarter up to 5 times until its end is
                // standable: 26, 19.5, 14.6.
                for (int m = 0; m < 5 && !KaijuTerrain.Standable(pushEnd, GroundAt(pushEnd), S); m++) { push *= 0.75f; pushEnd = tStart + dir * push; }
                // Shove him along, then heave him skyward.
                var pm = new PushMove { charge = ch, held0 = held0, tStart = tStart, push = push, pushEnd = pushEnd, me0 = pos };
                yield return Over(0.9f, pm.Push);
                // The throw point is read after the push, 18*S further along dir.
                Vector3 throwAt = Aim(t) + dir * (18f * S);
                yield return Over(0.35f, pm.Heave);
                roarK = 0;
                if (held0) Hurl(t, OnGround(throwAt) + Vector3.up * (2f * S), 16f * S, 0.9f, -200f);
                else { Floor(t, dir, 14f); Shove(t, dir, 10f * S, 0.6f, false); }
                ScreenFx.Shake(1.2f, 0.3f);
                yield return Wait(0.9f);
            }
            else
            {
                // A miss skids on along the line.
                var skid = new SkidMove { charge = ch };
                yield return Over(0.35f, skid.Skid);
            }
            // These flags are cleared before recovery on every path that gets this far.
            dashing = false; striking = false; buzzOn = false; sailWant = 0;
            yield return Over(0.5f, ch.Recover);
            // A 60% chance of a laugh aimed at the target while its unit still exists.
            if (t.unit != null && UnityEngine.Random.value < 0.6f) yield return Laugh(1f, Aim(t));
        }
    }
}
