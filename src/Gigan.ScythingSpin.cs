/*
 * Attack coroutines for Gigan: a scything spin, a fall from the air, a held-aloft release, a
 * spinning back kick and a stomp. Each one steps its phase enumerators one frame at a time and
 * poses the body through fields such as yaw, crouch, lift, pitch, armAim and headLook. The spin
 * and back kick clear the shared struck list before hitting. The spin and stomp reuse the scratch
 * list filled by SmallIn. The striking flag is raised during active frames. The `to` field, aClaw
 * and lowerFeet serve the falling poses.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Gigan : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        /// <summary>
        /// Winds up, spins for up to 1.8 s hurting small units and one nearby giant, then ends
        /// either in a landed blast or, when that giant wins, in a parry, grab and knockdown.
        /// </summary>
        IEnumerator ScythingSpin(UnitRef t)
        {
            calls.Play(KaijuCue.SwordSwing, C, 0.3f, 1f);
            calls.Play(KaijuCue.GiganRoar, C, 3f, 0.8f);
            this.lastSpin = Time.time;
            this.headBusy = true;
            // Head height sweeps from +3*S down to -4*S across the 0.7 s wind-up.
            // The stance spreads the blades wide before the spin.
            var stance = new StanceMove { self = this, t = t };
            // Besides spreading the stance, the head target is re-aimed each frame; at k = 0.5 the
            // height term is (3 - 3.5) * S = -0.5 * S.
            IEnumerator run = Over(0.7f, (k, h) => { stance.Spread(k, h); headLook = C + fwd * (3.5f * S) + new Vector3(0f, (3f - 7f * k) * S, 0f); });
            while (run.MoveNext()) yield return null;
            // The target counts as the titan only if IsTitan accepts it; otherwise the first live
            // giant foe within 16 * S flat distance is used, and titan stays null if none is near.
            UnitRef titan = IsTitan(t) ? t : null;
            if (titan == null) for (int f = 0; f < foes.Count; f++)
                    if (foes[f].Giant && foes[f].unit != null && !foes[f].Dead && Hydra.Flat(Foot(foes[f]), pos) < 16f * S) { titan = foes[f]; break; }
            // With no titan the spin always lands. A hitAt of 99 is never reached inside the 1.8 s
            // hold, so only a losing spin gets a real parry moment, between 0.7 and 1.1 s.
            bool land = titan == null || Wins(titan);
            float hitAt = land ? 99f : Random.Range(0.7f, 1.1f), t0 = 0f, wail = 0f, trail = 0f, vy = 0f;
            TrailOn(0);
            TrailOn(1);
            striking = true;
            parryUntil = Time.time + 2f;
            // Cleared so the Cut below runs only once per unit during this spin.
            struck.Clear();
            float hold = 1.8f;
            bool parried = false;
            while (t0 < hold)
            {
                float dt = Time.deltaTime;
                t0 += dt;
                // wind eases from 0 to 1 over the first 0.4 s, ramping the turn rate from 200 to
                // 1300 degrees per second.
                float wind = Fx.SS(0f, 0.4f, t0);
                vy = Mathf.Lerp(200f, 1300f, wind);
                // The parry happens only if the titan is still alive at hitAt; if it has died by
                // then, the loop runs out the hold and the spin lands.
                if (!land && t0 >= hitAt && titan != null && titan.unit != null && !titan.Dead) { parried = true; break; }
                yaw += vy * dt;
                crouch = 0.55f;
                twist = 0f;
                for (int i = 0; i < 2; i++)
                {
                    // Each arm is held 4.8 * S out to its side, bobbing slightly; adding i offsets
                    // the two arms' phase.
                    armAim[i] = Shoulder(i) + right * ((i == 0 ? -4.8f : 4.8f) * S) + Vector3.up * (0.3f * S * Mathf.Sin(t0 * 20f + i));
                    armW[i] = 1f;
                    armSnap[i] = 1f;
                }
                headLook = C + fwd * (10f * S);
                trail -= dt;
                // Every 0.07 s it spawns a ring whose alpha grows with wind, three 30-degree
                // streak arcs at radius 7 to 14 * S, and a dust puff.
                if (trail <= 0f)
                {
                    trail = 0.07f;
                    Fx.Ring(C + Vector3.up * Random.Range(-1f, 1.5f) * S, Fx.Rot(Vector3.up, fwd), 5f * S, 15f * S, 0.25f, Pal.A(Color.white, 0.35f * wind), true, true);
                    for (int i = 0; i < 3; i++)
                    {
                        float a = Random.Range(0f, 360f), r = Random.Range(7f, 14f) * S;
                        Vector3 o = Vector3.up * Random.Range(-1f, 2f) * S;
                        Fx.Line(C + Quaternion.Euler(0f, a, 0f) * Vector3.forward * r + o, C + Quaternion.Euler(0f, a + 30f, 0f) * Vector3.forward * r + o, 0.12f * S, Pal.A(Color.white, 0.55f), 0.16f, true);
                    }
                    Fx3D.Puff(OnGround(pos) + Random.insideUnitSphere * (6f * S) + Vector3.up * 0.5f, Vector3.up * 6f, 1f * S, 3f * S, 0.8f, Pal.A(BePal.Dust, 0.4f * Titans.Smoke), Pal.A(BePal.DustDark, 0f), false);
                }
                wail -= dt;
                // Damage ticks every 0.18 s once 0.3 s have passed, about eight ticks over the
                // hold. Knock-back adds the tangent o times 14, the outward direction times 8 and
                // up times 6, so units are flung along the spin.
                if (wail <= 0f && t0 > 0.3f)
                {
                    wail = 0.18f;
                    SmallIn(C, 13f * S, scratch, 40);
                    for (int i = 0; i < scratch.Count; i++)
                    {
                        UnitRef u = scratch[i];
                        Vector3 o = Vector3.Cross(Vector3.up, Flat(u.Center - pos));
                        Hurt(u, Dmg(160f), o * 14f + Flat(u.Center - pos) * 8f + Vector3.up * 6f);
                        if (!struck.Contains(u))
                        {
                            struck.Add(u);
                            Cut(u, u.Center, o, 0.5f, Random.value < 0.3f, 0.5f);
                        }
                    }
                    // The titan takes damage each tick while it is within its girth plus 9 * S.
                    // The cut spot lies 70% of the way from C toward its aim point.
                    if (titan != null && titan.unit != null && !titan.Dead && Hydra.Flat(Foot(titan), pos) < KaijuOps.Girth(titan) + 9f * S)
                    {
                        Vector3 spot = Vector3.Lerp(C, Aim(titan), 0.7f) + Vector3.up * Random.Range(-1.5f, 1.5f) * S;
                        Hurt(titan, Dmg(70f), Vector3.zero);
                        Cut(titan, spot, Vector3.Cross(Vector3.up, Flat(Aim(titan) - C)), 1f, struck.Count < 100 && Random.value < 0.35f, 1f);
                    }
                }
                ScreenFx.Shake(0.25f * wind, 0.05f);
                yield return null;
            }
            // Trails are stopped on both the parried and the landed path.
            StopTrails();
            if (parried)
            {
                // The arm on the titan's side is used, arm 1 when the dot with right is
                // non-negative. Yaw is then offset by 90 degrees so that arm faces the titan.
                int arm = Vector3.Dot(Aim(titan) - C, right) >= 0f ? 1 : 0;
                Vector3 toT = Flat(Foot(titan) - pos);
                yaw = Mathf.Atan2(toT.x, toT.z) * Mathf.Rad2Deg + (arm == 1 ? -90f : 90f);
                Vector3 mid = BladeMid(arm);
                Fx.Ring(mid, Fx.Rot(toT, Vector3.up), 1f * S, 22f * S, 0.4f, Pal.A(Color.white, 0.8f), true, false);
                Fx.Ring(OnGround(pos) + Vector3.up * 0.3f, Fx.Rot(Vector3.up, Vector3.forward), 2f * S, 26f * S, 0.5f, Pal.A(BePal.Dust, 0.7f), false, false);
                Fx.Clash(mid, toT, true);
                ScreenFx.Hitstop(0.2f, 0.04f);
                ScreenFx.Impact(mid, Element.Steel, 1.2f, true, null, 0.9f);
                ScreenFx.Shake(1.4f, 0.3f);
                // Unbid runs after the grab only when Bid returned true.
                bool bid = Bid(titan);
                Vector3 from, to;
                // The rival catches the blade arm; he is held, then steps in on it.
                stance.titan = titan;
                var grab = new ArmGrabMove { stance = stance, arm = arm, toT = toT, bid = bid };
                run = Over(0.6f, grab.Grab);
                while (run.MoveNext()) yield return null;
                if (bid) Unbid(titan);
                from = pos;
                // The step ends girth plus 3 * S short of the titan's foot, along the line toward
                // it.
                to = Foot(titan) - toT * (KaijuOps.Girth(titan) + 3f * S);
                grab.from = from; grab.to = to;
                run = Over(0.25f, grab.Step);
                while (run.MoveNext()) yield return null;
                Smack(C, -toT, 2f, null);
                LoseShare(0.15f);
                striking = false;
                // Unlike the other phases, Down's yielded values are passed on to the caller.
                // yield break then skips the landed ending.
                run = Down(-toT, 1.1f);
                while (run.MoveNext()) yield return run.Current;
                yield break;
            }
            Fx.Ring(C, Fx.Rot(Vector3.up, fwd), 3f * S, 26f * S, 0.4f, Pal.A(Color.white, 0.8f), true, false);
            Fx.Ring(OnGround(pos) + Vector3.up * 0.3f, Fx.Rot(Vector3.up, fwd), 3f * S, 30f * S, 0.5f, Pal.A(BePal.Dust, 0.8f), false, false);
            Fx.Blast(C, 16f * S, 24f);
            ScreenFx.Impact(C, Element.Steel, 1.2f, true, GiPal.Crimson);
            ScreenFx.Shake(1.5f, 0.35f);
            // In the landed ending, each giant within its girth plus 11 * S is handled. The titan
            // gets Share(0.15) instead of 300 damage. Take then chooses between hurling the giant
            // 24 * S outward or flooring it and shoving it 12 * S.
            SmallHit(C, 15f * S, 300f, Vector3.up * 20f, 60, true);
            for (int f = 0; f < foes.Count; f++)
            {
                UnitRef u = foes[f];
                if (!u.Giant || u.unit == null || u.Dead || Hydra.Flat(Foot(u), pos) > KaijuOps.Girth(u) + 11f * S) continue;
                Vector3 o = Flat(Foot(u) - pos);
                if (u == titan) Share(u, 0.15f);
                else Hurt(u, Dmg(300f), Vector3.zero);
                if (Take(u)) Hurl(u, OnGround(Foot(u) + o * (24f * S)) + Vector3.up * (2f * S), 10f * S, 0.8f, 160f);
                else
                {
                    Floor(u, o, 12f);
                    Shove(u, o, 12f * S, 0.6f, false);
                }
            }
            striking = false;
            // Relaxes over 0.35 s; in the second half yaw turns a further 350 degrees per second.
            // The laugh aims at the titan if one is set, else 20 * S ahead.
            run = Over(0.35f, (k, h) => { stance.Relax(k, h); if (k > 0.5f) yaw += 350f * Time.deltaTime; });
            while (run.MoveNext()) yield return null;
            run = Laugh(1.4f, titan != null && titan.unit != null ? Aim(titan) : C + fwd * (20f * S));
            while (run.MoveNext()) yield return null;
        }

        /// <summary>
        /// Drops from a height with a duration of clamp(sqrt(from / (22 * S)), 0.3, 1.2). For
        /// example, from = 22 * S gives 1 s and from = 88 * S gives 2, clamped to 1.2 s. A flat dir
        /// of near-zero length falls back to -fwd.
        /// </summary>
        IEnumerator SkyCrash(Vector3 dir, float from)
        {
            downT = 4f;
            float from0 = Mathf.Clamp(Mathf.Sqrt(Mathf.Max(0.1f, from) / (22f * S)), 0.3f, 1.2f);
            dir.y = 0f;
            dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : -fwd;
            Vector3 start = pos;
            IEnumerator run = Over(from0, (k, _) =>
            {
                float f = Ease.InOut(k);
                float g = Ease.Bump(k);
                // Lift starts at 22 * S and, like pitch, fades to zero over the last 20% of the
                // fall. The spin decays to nothing, and the body sinks 1.2 * S between 45% and
                // 75%.
                pos.y = start.y + Mathf.Lerp(0f, -1.2f * S, Fx.SS(0.45f, 0.75f, k));
                yaw += 320f * Time.deltaTime * (1f - k);
                to = dir * (10f * S);
                crouch = f * 0.4f;
                lift = (22f * S * (1f - f)) * (1f - Fx.SS(0.8f, 1f, k));
                pitch = (30f * g) * (1f - Fx.SS(0.8f, 1f, k));
                roll = Mathf.Sin(k * 26f) * 1.2f * g;
                // The slerp result is multiplied by aClaw again, so the toes go from a 70-degree
                // curl at the start to 35 degrees.
                foreach (Transform n in lowerFeet) if (n != null) n.localRotation = Quaternion.Slerp(aClaw, Quaternion.identity, Fx.SS(0.1f, 0.7f, k)) * aClaw;
            });
            while (run.MoveNext()) yield return null;
            lift = 0f;
            pitch = 0f;
            roll = 0f;
            ResetFeet();
            run = Down(dir, 1.2f);
            while (run.MoveNext()) yield return run.Current;
        }

        /// <summary>
        /// Holds while skyHeld, Fighting and less than 1 s since skyAt, then releases. If lift is
        /// at most 1 * S it ends without a landing. Otherwise the descent takes from / (30 * S)
        /// seconds clamped to 0.4 to 1.2, so 15 * S takes 0.5 s, and it ends in a thud.
        /// </summary>
        IEnumerator SkyHeldOn()
        {
            while (skyHeld && Fighting && Time.time - skyAt < 1f) yield return null;
            skyHeld = false;
            if (lift <= 1f * S) yield break;
            float from = lift, p0 = pitch;
            IEnumerator run = Over(Mathf.Clamp(from / (30f * S), 0.4f, 1.2f), (k, _) =>
            {
                float f = Ease.InOut(k);
                lift = Mathf.Lerp(from, 0f, f);
                pitch = Mathf.Lerp(p0, 0f, f);
                crouch = 0.45f * Ease.Bump(k);
                foreach (Transform n in lowerFeet) if (n != null) n.localRotation = Quaternion.Slerp(aClaw, Quaternion.identity, Fx.SS(0.1f, 0.7f, k)) * aClaw;
            });
            while (run.MoveNext()) yield return null;
            lift = 0f;
            pitch = 0f;
            ResetFeet();
            Thud(pos, 1.6f);
        }

        /// <summary>
        /// leg 0 gives sg = -1 and leg 1 gives +1. yaw0 faces along the kick line and is restored
        /// after recovery. striking is raised only once the turn is done, and the last kick
        /// recovers over 0.3 s instead of 0.14 s.
        /// </summary>
        IEnumerator SpinBackKick(UnitRef t, int leg, bool last)
        {
            struck.Clear();
            float sg = leg == 0 ? -1f : 1f;
            Vector3 kd = KickLine(t, leg, 0.35f, out float tilt);
            float yaw0 = Mathf.Atan2(kd.x, kd.z) * Mathf.Rad2Deg;
            bool hit = false;
            // Turn the back, drive the heel out, hold, and come round: the back kick's state.
            var bk = new BackKickState { owner = this, t = t, leg = leg, sg = sg, kd = kd, yaw0 = yaw0, hit = hit, last = last, d1 = (kd + Vector3.up * tilt).normalized };
            IEnumerator run = Over(Dur(0.22f), bk.Turn);
            while (run.MoveNext()) yield return null;
            striking = true;
            run = Over(Dur(0.11f), bk.Extend);
            while (run.MoveNext()) yield return null;
            run = Over(Dur(0.08f), bk.Hold);
            while (run.MoveNext()) yield return null;
            run = Over(Dur(last ? 0.3f : 0.14f), bk.Recover);
            while (run.MoveNext()) yield return null;
            yaw = yaw0;
            footW[leg] = 0f;
            Fx3D.DustPuff(OnGround(pos) + Vector3.up * 0.2f, 1.6f * S * Titans.Smoke);
        }

        IEnumerator Stomp()
        {
            lastStomp = Time.time;
            int leg = Random.Range(0, 2);
            // The default spot is 2.5 * S ahead and 1.2 * S to the chosen leg's side. A unit found
            // within 7 * S of a point 2 * S ahead replaces it with that unit's grounded centre.
            Vector3 at = OnGround(pos + fwd * (2.5f * S) + right * ((leg == 0 ? -1f : 1f) * 1.2f * S));
            SmallIn(pos + fwd * (2f * S), 7f * S, scratch, 1);
            if (scratch.Count > 0) at = OnGround(scratch[0].Center);
            // Raise the foot over the spot and bring it down.
            var st = new StompState { owner = this, at = at, leg = leg };
            IEnumerator run = Over(Dur(0.35f), st.Raise);
            while (run.MoveNext()) yield return null;
            run = Over(0.08f, st.Stomp);
            while (run.MoveNext()) yield return null;
            Thud(at, 1.4f);
            // Subtracting from sagVel gives the body a downward dip on impact.
            sagVel -= 1.2f * S;
            SmallHit(at, 5f * S, 320f, Vector3.up * 12f, 40, false);
            run = Over(0.3f, st.Recover);
            while (run.MoveNext()) yield return null;
        }
    
        // Where the falling feet point, and the claw curl the toes take as he drops.
        Vector3 to;
        /// <summary>
        /// A 35-degree curl about the local x axis.
        /// </summary>
        static readonly Quaternion aClaw = Quaternion.Euler(35f, 0f, 0f);
        /// <summary>
        /// Builds a new two-element array from the FootL and FootR bones on every access.
        /// </summary>
        Transform[] lowerFeet => new[] { boneT[FootL], boneT[FootR] };
}
}
