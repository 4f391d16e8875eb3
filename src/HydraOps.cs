/*
 * Drives the Hydra's scripted attacks as frame-stepped coroutines and keeps its collision plates
 * in step with its pose. Each attack coroutine advances once per frame through `yield return null`
 * and writes shared pose fields such as pos, alt, altWant, wingAct, crouch, talon and yaw as it
 * goes. The hold state in pinned, grabbed and each head's held set is checked by Taken, so one
 * target is not seized twice, and by PlaceBoxes, which turns plates off while units are held.
 * BuildBoxes must run before the other plate methods, because IgnoreOwn, IgnoreFor and PlaceBoxes
 * all rely on boxRoot, boxCol and ownCols being filled.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio {
    internal partial class Hydra : MonoBehaviour, IKaiju {
        /// <summary>
        /// Carries unit v along an arc from `from` to `to` over `seconds`, then plays an impact at
        /// `to` and releases the unit. The flight ends early if the unit is gone or dead.
        /// </summary>
        IEnumerator ThrownFar(UnitRef v, Vector3 from, Vector3 to, float height, float seconds) {
            float tt = 0f, fx = 0f;
            // This is the flat direction of travel, used only for the final release. It falls back
            // to fwd when both points share x and z, so a zero vector is never normalised.
            Vector3 dir = to - from; dir.y = 0f; dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : fwd;
            while (tt < seconds && v.unit != null && !v.Dead) {
                tt += Time.deltaTime;
                float a = Mathf.Clamp01(tt / seconds);
                // The lift is sin(a·π)·height. At a=0.5 the unit sits at the midpoint raised by
                // the full height, and at a=0 and a=1 it lies on the straight line.
                Vector3 cur = Vector3.Lerp(from, to, a) + Vector3.up * (Mathf.Sin(a * Mathf.PI) * height);
                // The last argument grows linearly from 0 at take-off to -260 at arrival.
                KaijuOps.Hold(v, cur, 0f, -260f * a);
                fx -= Time.deltaTime;
                // fx counts down, so a dust puff spawns about every 0.05 s rather than every
                // frame. At 60 fps that is roughly every third frame.
                if (fx <= 0f) { fx = 0.05f; Fx3D.Puff(cur, UnityEngine.Random.insideUnitSphere * 2f, 1.2f * S, 3.2f * S, 0.9f, Pal.A(BePal.Dust, 0.5f), Pal.A(BePal.DustDark, 0f), false); }
                yield return null;
            }
            // These impact effects play at the planned landing point even when the loop ended
            // early, not at the unit's actual position.
            Fx3D.DustBlast(to, 7f * S * Titans.Smoke);
            Fx.GroundCrack(to, Vector3.up, 8f * S, false, false, false);
            Fx.Debris(to + Vector3.up, 14, 14f);
            Fx.Blast(to, 10f * S, 10f);
            ScreenFx.Shake(1.6f, 0.4f);
            // The unit can vanish mid-flight, and the calls below need it. A dead unit that still
            // exists is still released.
            if (v.unit == null) yield break;
            KaijuOps.Share(u, v, 0.05f);
            KaijuOps.Let(v, dir, true);
        }

        /// <summary>
        /// Steps `act` once per frame on behalf of head H and marks the head solo and busy until
        /// the act ends. MoveNext sits inside try/catch because C# does not allow `yield return`
        /// inside a try block that has a catch. An exception ends the act with a single logged
        /// warning instead of breaking this coroutine.
        /// </summary>
        IEnumerator HeadSolo(HyHead H, IEnumerator act) {
            H.solo = true; H.busy = true;
            while (true) {
                bool more;
                // The && chain short-circuits, so act is not advanced on the frame the Hydra is
                // dying or dead, the head has died, or downT is positive.
                try { more = !dying && !dead && H.alive && downT <= 0f && act.MoveNext(); }
                catch (System.Exception e) { Plugin.WarnOnce("hydrasolo", "Hydra head error: " + e); more = false; }
                if (!more) break;
                yield return null;
            }
            // Clearing held frees those units for Taken and lets PlaceBoxes turn the head and neck
            // plates back on. The jaw target is reset only when beamT is negative, the same test
            // Constrict uses to treat a head as not beaming.
            H.solo = false; H.busy = false; H.held.Clear(); if (H.beamT < 0f) H.jawWant = 0f;
        }

        // Units another head or an act currently holds — free targets only.
        bool Taken(UnitRef o) {
            // pinned is the Constrict target and grabbed holds the feet's captives. The loop then
            // checks each of the three heads' held sets.
            if (o == pinned || grabbed.Contains(o)) return true;
            for (int k = 0; k < 3; k++) if (heads[k].held.Contains(o)) return true;
            return false;
        }

        /// <summary>
        /// Performs a short winged hop away from the attacker: a crouch, a lift-off blast, a 7·S
        /// arc and a talon strike on landing. If the attacker stands at the same x and z, the hop
        /// goes backwards along -fwd.
        /// </summary>
        IEnumerator HopAway(UnitRef attacker) {
            Vector3 away = pos - attacker.Center; away.y = 0f;
            away = away.sqrMagnitude > 0.0001f ? away.normalized : -fwd;
            Vector3 start = pos;
            Vector3 land = pos + away * (7f * S);
            // The hop tries straight away first, then sideways, since Cross(up, away) is `away`
            // turned 90° in the ground plane. If neither spot can be stood on, it stays put, and
            // the hop plays with zero travel.
            if (!CanStand(land)) { land = pos + Vector3.Cross(Vector3.up, away) * (7f * S); if (!CanStand(land)) land = pos; }

            // Tuck, and only then the wings catch:
            // the whole mass leaves the ground at once, in a crouch.
            float t = 0f;
            // For 0.16 s the wings and crouch ramp linearly in, reaching full wing action and a
            // crouch of 0.8.
            while (t < 0.16f) { t += Time.deltaTime; float a = Mathf.Clamp01(t / 0.16f); wingAct = a; wingSweep = -0.5f; crouch = 0.8f * a; yield return null; }
            Vector3 atGround = OnGround(start);
            Fx3D.DustBlast(atGround, 2.6f * S);
            Fx.Debris(atGround, 10, 9f);
            Fx.Blast(atGround, 8f * S, 10f);
            Fx.Ring(atGround + Vector3.up * 0.2f, Fx.Rot(Vector3.up, Vector3.forward), 1f * S, 8f * S, 0.4f, Pal.A(HyPal.BoltCore, 0.6f));
            Sfx.Play(Sfx.Whoosh, chest, 1f, 0.45f); Sfx.Play(Sfx.Dash, chest, 0.9f, 0.55f);
            ScreenFx.Shake(0.5f, 0.2f);

            // Clear the lift-off footprint first.
            List<UnitRef> crowd = Gather(atGround, 5.5f * S);
            // Units within 5.5·S of lift-off take 40 damage and are pushed outward (11 sideways, 5
            // up). A unit exactly at the centre is pushed opposite the hop direction.
            for (int k = 0; k < crowd.Count; k++) {
                Vector3 d = crowd[k].Center - atGround; d.y = 0f;
                Vector3 dir = d.sqrMagnitude > 0.0001f ? d.normalized : -away;
                Hurt(crowd[k], 40f, dir * 11f + Vector3.up * 5f);
            }

            crouch = 0f; altRate = 40f;
            t = 0f;
            while (t < 0.62f) {
                float dt=Time.deltaTime;
                t += dt;
                float a = Mathf.Clamp01(t / 0.62f);
                // Slow at the very beginning, everything arrives late: one surge.
                Vector3 gp = Vector3.Lerp(start, land, Fx.SS(0f, 1f, a));
                // Only x and z follow the path. pos.y is kept, and the height is carried in alt
                // instead.
                pos = new Vector3(gp.x, pos.y, gp.z);
                // alt peaks at 3.2·S halfway through the 0.62 s flight. altWant is matched to it
                // so both stay in step.
                alt = Mathf.Sin(a * Mathf.PI) * 3.2f * S; altWant = alt;
                // wingSweep moves from -0.5 to 0.9 over roughly the first 45% of the flight, where
                // a·2.2 reaches 1, and then holds.
                wingAct = 1f; wingSweep = Mathf.Lerp(-0.5f, 0.9f, Mathf.Clamp01(a * 2.2f));
                pitchAdd = 12f * (1f - a);
                talon = Mathf.Sin(a * Mathf.PI);
                // Keep facing the attacker.
                Vector3 d = attacker.unit != null ? attacker.Center - pos : fwd;
                // Turning is capped at 90°/s and skipped within one unit of the target point.
                // Atan2(x, z) gives a yaw where 0° faces +z.
                if (d.sqrMagnitude > 1f) yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 90f * dt);
                yield return null;
            }
            // The flight fields are zeroed so the pose returns to standing.
            alt = 0f; altWant = 0f; talon = 0f; pitchAdd = 0f;
            CanStand(pos);
            // The ground probe starts 2 units above the ground point and searches 30 units. It
            // returns the surface normal gn, which the crack uses.
            Vector3 g = Fx.Ground(OnGround(pos) + Vector3.up * 2f, 30f, out Vector3 gn);
            Fx3D.DustBlast(g, 2.6f * S);
            Fx.GroundCrack(g, gn, 4.5f * S);
            Fx.Debris(g, 12, 9f);
            Fx.Blast(g, 8f * S, 10f);
            Sfx.Play(Sfx.Thump, g, 1f, 0.42f); Sfx.GroundHit(g);
            ScreenFx.Shake(0.9f, 0.3f);
            sagVel -= 2.4f * S;      // the belly drops on landing

            // Talons strike as it lands: everything close to the landing spot
            // is hurt and knocked away.
            List<UnitRef> struckL = Gather(g, 5f * S);
            // The landing strike hits within 5·S for 140 damage, with a stronger launch than
            // lift-off. A unit dead centre is thrown along `away`.
            for (int k = 0; k < struckL.Count; k++) {
                Vector3 d = struckL[k].Center - g; d.y = 0f;
                Vector3 dir = d.sqrMagnitude > 0.0001f ? d.normalized : away;
                Hurt(struckL[k], 140f, dir * 13f + Vector3.up * 10f);
                Crater.Track(struckL[k], SizeOf(struckL[k]));
            }
            crouch = 0.9f;
            t = 0f;
            // Wings fold linearly to zero over 0.35 s while the crouch holds at 0.9.
            while (t < 0.35f) { t += Time.deltaTime; wingAct = 1f - t / 0.35f; yield return null; }
            wingAct = 0f;
        }

        /// <summary>
        /// Calls down one lightning strike. When foes exist, it aims at a random foe's centre 65%
        /// of the time; otherwise it picks a random point within 42·S of pos. Units within 3·S of
        /// the ground hit take 90 damage, are pushed up and out, and smoulder.
        /// </summary>
        void SkyBolt() {
            Vector3 aim;
            // The integer Random.Range excludes its upper bound, so the index always falls within
            // foes.
            if (foes.Count > 0 && UnityEngine.Random.value < 0.65f) aim = foes[UnityEngine.Random.Range(0, foes.Count)].Center;
            else {
                Vector2 o = UnityEngine.Random.insideUnitCircle * (42f * S);
                aim = pos + new Vector3(o.x, 0f, o.y);
            }
            // The probe drops from 12·S above groundY and searches 60·S down for the strike point
            // and its normal.
            Vector3 g = Fx.Ground(new Vector3(aim.x, groundY + 12f * S, aim.z), 60f * S, out Vector3 nrm);
            // The cloud point sits 45·S above the strike, with up to ±6·S of horizontal jitter.
            // Both forks start there and differ only in width.
            Vector3 cloud = g + Vector3.up * (45f * S) + new Vector3(UnityEngine.Random.Range(-6f, 6f), 0f, UnityEngine.Random.Range(-6f, 6f)) * S;
            Fork(cloud, g, 0.4f * S);
            Fork(cloud, g, 0.16f * S);
            Zap(g + Vector3.up * 0.4f, 2.2f * S);
            Fx3D.Flash(g + Vector3.up, HyPal.Bolt, 16f * S, 4f, 0.16f);
            Fx.GroundCrack(g, nrm, 1.8f * S); Fx.Scorch(g, nrm, 1.6f * S);
            Fx.Blast(g, 4f * S, 7f);
            List<UnitRef> hit = Gather(g, 3f * S);
            for (int k = 0; k < hit.Count; k++) {
                Vector3 d = hit[k].Center - g; d.y = 0f;
                Hurt(hit[k], 90f, (d.sqrMagnitude > 0.0001f ? d.normalized : fwd) * 5f + Vector3.up * 6f);
                HyFall.Smolder(hit[k], 1.5f, BlastKind.Electric);
            }
        }

        /// <summary>
        /// Plays a long roar in three phases: 0.9 s of intake, a 2.4 s expanding shockwave with
        /// rings, wind streaks and lightning, then a 0.5 s fade. lastRoar is stamped when the roar
        /// starts, not when it ends.
        /// </summary>
        IEnumerator SkyRoar() {
            lastRoar = Time.time;
            beamsLocked = true; // no breath on a held note
            // One beat of intake, then it speaks.
            float t = 0f;
            // The roar pose aims 30·S ahead and 3·S up. Its second argument ramps from 0 to 0.27
            // during intake, and the main loop picks up from 0.27, so the value does not jump.
            while (t < 0.9f) { t += Time.deltaTime; RoarPose(chest + fwd * (30f * S) + Vector3.up * (3f * S), t * 0.3f); yield return null; }
            // Sound falls back in order: the alpha call clip, then the roar clip, then Roar().
            if (Sfx.HydraAlphaCall != null) Sfx.HydraSound(Sfx.HydraAlphaCall, chest, root);
            else if (Sfx.RoarClip != null) Sfx.HydraSound(Sfx.RoarClip, chest, root);
            else Roar();
            Sfx.Play(Sfx.Whoosh, chest, 1f, 0.3f);
            ScreenFx.Impact(chest, Element.Steel, 1.4f, true, HyPal.BoltCore);
            ScreenFx.Shake(1.6f, 2.3f);

            // The room clears — then the arc begins at the feet.
            float R = 24f * S;
            Vector3 g0 = OnGround(pos);
            Fx3D.DustBlast(g0, 4f * S);
            Fx.Debris(g0, 16, 12f);
            // struck holds the ids of foes that already took the one-time hit. Each foe is damaged
            // once per roar and only pushed afterwards.
            HashSet<int> struck = new HashSet<int>();
            // ringT and windT start at 0, so the first ring and streaks fire on the first frame.
            // boltT starts at 0.3, which delays the first bolt.
            float ringT = 0f, windT = 0f, boltT = 0.3f;
            int bolts = 0;
            t = 0f;
            while (t < 2.4f) {
                float dt=Time.deltaTime;
                t += dt;
                // The throat stays open with the wave front — one continuous rise.
                RoarPose(chest + fwd * (30f * S) + Vector3.up * (3f * S), Mathf.Min(0.27f + t, 2f));
                ringT -= dt;
                if (ringT <= 0f) {
                    // A ring fires every 0.28 s, giving about nine over the 2.4 s wave.
                    ringT = 0.28f;
                    Fx.Ring(g0 + Vector3.up * 0.3f, Fx.Rot(Vector3.up, Vector3.forward), 2f * S, R, 0.7f, Pal.A(HyPal.BoltCore, 0.55f));
                    Fx.Ring(chest, Fx.Face(chest, Vector3.up), 1f * S, 0.6f * R, 0.5f, Pal.A(HyPal.Bolt, 0.5f));
                    Fx.Blast(g0, R * 0.8f, 9f);
                }
                windT -= dt;
                if (windT <= 0f) {
                    // Every 0.03 s, four streaks fly outward at random angles between 3·S and
                    // 0.85·R from the feet. Only the first of each set leaves a dust puff.
                    windT = 0.03f;
                    for (int j = 0; j < 4; j++) {
                        float a = UnityEngine.Random.value * Mathf.PI * 2f;
                        Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                        Vector3 p = g0 + dir * UnityEngine.Random.Range(3f * S, R * 0.85f) + Vector3.up * UnityEngine.Random.Range(0.3f, 4f * S);
                        Fx.Line(p, p + dir * (UnityEngine.Random.Range(4f, 9f) * S), 0.1f * S, Pal.A(HyPal.BoltCore, 0.5f), 0.18f);
                        if (j == 0) Fx3D.DustPuff(OnGround(p) + Vector3.up * 0.3f, 2f * S);
                    }
                }
                // The front grows from 6·S to R over the first 0.5 s, then holds. At t=0.25 it is
                // about 15·S when S=1.
                float R2 = Mathf.Lerp(6f * S, R, Mathf.Clamp01(t / 0.5f));
                for (int k = 0; k < foes.Count; k++) {
                    UnitRef o = foes[k];
                    if (o.unit == null || Taken(o)) continue;
                    Vector3 d = o.Center - pos; d.y = 0f;
                    float dist = d.magnitude;
                    // Foes closer than 0.3 are skipped, which also keeps d/dist from dividing by
                    // almost zero.
                    if (dist > R2 || dist < 0.3f) continue;
                    Vector3 dir = d / dist;
                    // The falloff runs from 1 at the centre to 0.4 at R. For example, dist=12·S
                    // with R=24·S gives g=0.7, so the hit deals 63 damage with a sideways push of
                    // 16.8.
                    float g = 1f - 0.6f * dist / R;
                    // HashSet.Add returns false for an id already present, so only a foe's first
                    // frame inside the front deals damage.
                    if (struck.Add(o.id)) { Hurt(o, 90f * g, dir * (24f * g) + Vector3.up * (10f * g)); Crater.Track(o, SizeOf(o)); }
                    else o.Push(dir * (34f * g * dt)); // the front keeps moving — in their place
                }
                boltT -= dt;
                // The first bolt comes at 0.3 s and then one every 0.14 s, so about 16 fit in 2.4
                // s. The count is capped at 14.
                if (boltT <= 0f && bolts < 14) { boltT = 0.14f; bolts++; SkyBolt(); }
                yield return null;
            }
            // …and ends, the wings folding as the note fades.
            t = 0f;
            // wingAct is only ever lowered here, via Min with a factor fading from 1 to 0 over 0.5
            // s, and is never raised.
            while (t < 0.5f) { t += Time.deltaTime; RoarPose(chest + fwd * (30f * S) + Vector3.up * (3f * S), 2.1f + t * 1.2f); float wn = 1f - Mathf.Clamp01(t / 0.5f); wingAct = Mathf.Min(wingAct, wn); yield return null; }
        }

        // The nearest large living foe within range; Giants are never coiled.
        UnitRef Giant(float within) {
            // best starts at `within`, so only foes strictly closer than that qualify. The method
            // returns null when none do.
            UnitRef bestU = null; float best = within;
            for (int k = 0; k < foes.Count; k++) {
                UnitRef o = foes[k];
                // Gone, dead, Giant-flagged and small units (under 3·S by SizeOf) are all skipped.
                if (o.unit == null || o.Dead || o.Giant || SizeOf(o) < 3f * S) continue;
                float d = Flat(o.Center, pos);
                if (d < best) { best = d; bestU = o; }
            }
            return bestU;
        }

        /// <summary>
        /// Lunges at t, pins it with the free heads and squeezes for up to 3.4 s. It then rolls
        /// whether the victim escapes, either crushes it or is thrown off, and hops back to land.
        /// </summary>
        IEnumerator Constrict(UnitRef t) {
            lastCoil = Time.time;
            beamsLocked = true;
            float tz = SizeOf(t);
            // The stand-off distance grows with target size, and perch is capped at 1.6·S. With
            // S=1 and tz=4: stand=4.8 and perch=1.6.
            float stand = 3.6f * S + 0.3f * tz, perch = Mathf.Min(1.6f * S, 0.4f * tz);
            Roar(0.7f);
            Vector3 atGround = OnGround(pos);
            Fx3D.DustBlast(atGround, 2.6f * S);
            Fx.Debris(atGround, 10, 9f);
            Fx.Blast(atGround, 7f * S, 8f);
            Sfx.Play(Sfx.Whoosh, pos, 1f, 0.5f);

            // The lunge: across the stand-off gap, talons forward.
            Vector3 start = pos;
            float tt = 0f; altRate = 40f;
            while (tt < 0.8f) {
                float dt=Time.deltaTime;
                // If the target disappears or dies mid-lunge, the loop breaks and the abort below
                // handles it.
                tt += dt; if (t.unit == null || t.Dead) break;
                float a = Mathf.Clamp01(tt / 0.8f);
                Vector3 d = t.Center - start; d.y = 0f;
                float dist = d.magnitude;
                Vector3 dir = dist > 0.001f ? d / dist : fwd;
                // The end point is recomputed each frame against the moving target and stops stand
                // units short of it. Max(0, …) keeps the lunge from reversing when the Hydra is
                // already closer than stand.
                Vector3 gp = Vector3.Lerp(start, start + dir * Mathf.Max(0f, dist - stand), Fx.SS(0f, 1f, a));
                pos = new Vector3(gp.x, pos.y, gp.z); CanStand(pos); yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg, 300f * dt);
                // alt arcs up to 4·S mid-lunge while perch ramps in, so the lunge ends hovering at
                // perch.
                alt = Mathf.Sin(a * Mathf.PI) * 4f * S + perch * a; altWant = alt;
                flapBoost = 1f; flapRate = 10f; talon = a; pitchAdd = 10f;
                yield return null;
            }
            // The abort comes before pinned or any head coil is set, so only the flight fields
            // need resetting.
            if (t.unit == null || t.Dead) { altRate = 6f; altWant = 0f; talon = 0f; yield break; }

            Sfx.Play(Sfx.Thump, t.Center, 1f, 0.6f);
            ScreenFx.Shake(0.8f, 0.3f);
            Fx3D.DustBlast(OnGround(t.Center), 2f * S);

            // While pinned is set, Taken reports t as held, and PlaceBoxes switches off the head,
            // neck and foot plates.
            pinned = t; pinAt = t.Center;
            // Every free head joins the hold.
            for (int h = 0; h < 3; h++) {
                HyHead Hh = heads[h];
                // Only heads that are alive, not running a solo act, and not beaming (beamT < 0)
                // join the hold.
                if (!Hh.alive || Hh.solo || Hh.beamT >= 0f) continue;
                Hh.busy = true; Hh.coil = t; Hh.jawWant = 0.4f;
            }
            // Squeeze in pulses while the hold lasts.
            float hold = 0f, pulse = 0.45f;
            while (hold < 3.4f) {
                float dt=Time.deltaTime;
                hold += dt;
                if (t.unit == null || t.Dead) break;
                coilPhase += dt * 0.5f;
                // squeeze ramps in over 0.6 s, then oscillates between 0.4 and 1.0.
                squeeze = Mathf.Clamp01(hold / 0.6f) * (0.7f + 0.3f * Mathf.Sin(hold * 6f));
                Vector3 d = t.Center - pos; d.y = 0f;
                float dist = d.magnitude;
                Vector3 dir = dist > 0.001f ? d / dist : fwd;
                Vector3 want = t.Center - dir * stand;
                // This is exponential smoothing at rate 6, which does not depend on frame rate. At
                // 60 fps each frame closes about 9.5% of the gap.
                pos = Vector3.Lerp(pos, new Vector3(want.x, pos.y, want.z), 1f - Mathf.Exp(-6f * dt));
                yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg, 200f * dt);
                alt = perch + Mathf.Sin(hold * 3f) * 0.15f * S; altWant = alt;
                flapBoost = 0.6f; flapRate = 7f; talon = 1f; pitchAdd = -8f;
                pulse -= dt;
                if (pulse <= 0f) {
                    // Pulses land at 0.45 s and then every 0.55 s. Over a full hold that is six
                    // pulses, each dealing 3% of max health plus 40.
                    pulse = 0.55f;
                    Vector3 p = t.Center;
                    Sfx.Play(Sfx.Crunch, p, 0.9f, UnityEngine.Random.Range(0.75f, 1.05f));
                    Hurt(t, 0.03f * t.MaxHealth + 40f, Vector3.zero);
                    Fx.Star(p, 0.8f * tz, HyPal.BoltCore, 0.08f);
                    Fx3D.Sparks(p, Vector3.up, 8, 6f, HyPal.Bone, HyPal.BoneDark, 0.05f);
                    ScreenFx.Shake(0.35f, 0.12f);
                    sagVel -= 0.3f * S; // the belly settles with each squeeze
                }
                yield return null;
            }

            bool alive = t.unit != null && !t.Dead;
            // Max(1, MaxHealth) guards the division against a zero maximum.
            float frac = alive ? Mathf.Clamp01(t.Health / Mathf.Max(1f, t.MaxHealth)) : 0f;
            // The escape chance runs from 0.15 for a victim near death to 0.7 at full health. A
            // fully healthy Hydra scales it by 0.75 and a near-dead one by 1.4. A half-health
            // victim against a full-health Hydra gives 0.425·0.75 ≈ 0.32.
            float escapeP = alive ? Mathf.Clamp01(Mathf.Lerp(0.15f, 0.7f, frac) * Mathf.Lerp(1.4f, 0.75f, HealthFrac())) : 0f;
            bool escaped = alive && UnityEngine.Random.value < escapeP;
            // off points from the victim toward the Hydra, which is the retreat direction.
            Vector3 off = alive ? (pos - t.Center) : -fwd; off.y = 0f;
            off = off.sqrMagnitude > 0.0001f ? off.normalized : -fwd;

            // Held to the end: one last crushing squeeze.
            if (alive && !escaped) {
                squeeze = 1f;
                Sfx.Play(Sfx.Crunch, t.Center, 1f, 0.6f);
                Sfx.Play(Sfx.Thump, t.Center, 1f, 0.5f);
                Hurt(t, 0.3f * t.MaxHealth + 400f, Vector3.zero);
                Fx.Star(t.Center, 1.6f * tz, HyPal.BoltCore, 0.12f);
                ScreenFx.Impact(t.Center, Element.Steel, 1.2f, true, HyPal.BoltCore);
                ScreenFx.Shake(1f, 0.3f);
                // Looping over Wait's enumerator spends its frames inside this coroutine without
                // starting another one.
                for (IEnumerator w = Wait(0.25f); w.MoveNext();) yield return null;
            }
            // Only heads with a coil are released. A solo head keeps its busy flag, because
            // HeadSolo owns that flag.
            for (int h = 0; h < 3; h++) {
                if (heads[h].coil != null) {
                    heads[h].coil = null;
                    if (!heads[h].solo) { heads[h].busy = false; heads[h].jawWant = 0.6f; }
                }
            }
            pinned = null; squeeze = 0f;

            Vector3 leave = pos, land;
            // The retreat spans 7·S after an escape and 5·S otherwise.
            Vector3 back = pos + off * ((escaped ? 7f : 5f) * S);
            if (!CanStand(back)) back = pos; // no footing behind: stay put
            if (escaped) {
                // The victim throws it off: the body and heads take the jolt,
                // and it stumbles back.
                Vector3 hit = chest;
                Fx.Clash(hit, off);
                Sfx.Play(Sfx.Thump, hit, 1f, 0.5f); ScreenFx.Impact(hit, Element.Steel, 1.3f, true, HyPal.BoltCore);
                ScreenFx.Shake(1.1f, 0.35f);
                Fx3D.DustBlast(OnGround(pos + fwd * (2f * S)), 2.2f * S);
                // The torso takes 12% of torsoMax. Each living head loses 5% of its max but is
                // held at a minimum of 1 hp, so this jolt never kills a head.
                TorsoHit(0.12f * torsoMax, hit - off);
                for (int h = 0; h < 3; h++) {
                    HyHead Hh = heads[h];
                    if (!Hh.alive) continue;
                    Hh.hp = Mathf.Max(1f, Hh.hp - 0.05f * Hh.max);
                    Hh.hurtT = 0.3f; Hh.hurtAt = Time.time;
                    Hh.vel += off * (7f * S) + Vector3.up * (4f * S);
                }
                Roar(0.7f);
            } else {
                Sfx.Play(Sfx.Whoosh, chest, 1f, 0.5f);
                Fx3D.DustBlast(OnGround(pos), 2.2f * S);
                Fx.Blast(pos, 7f * S, 7f);
            }
            // alt blends from the hover height a0 down to the ground while adding a hop arc of
            // 0.8·S after an escape and 2.2·S otherwise.
            float a0 = alt;
            float total = escaped ? 0.75f : 0.6f;
            tt = 0f;
            while (tt < total) {
                tt += Time.deltaTime; float a = Mathf.Clamp01(tt / total);
                Vector3 gp = Vector3.Lerp(leave, back, Fx.Out(a));
                pos = new Vector3(gp.x, pos.y, gp.z);
                alt = a0 * (1f - a) + Mathf.Sin(a * Mathf.PI) * (escaped ? 0.8f : 2.2f) * S; altWant = alt;
                talon = 1f - a;
                if (escaped) {
                    pitchAdd = 26f * Mathf.Sin(a * Mathf.PI); roll = Mathf.Sin(a * Mathf.PI * 2f) * 14f;
                    wingAct = Mathf.Sin(a * Mathf.PI); wingSweep = -0.5f; flapBoost = 0.3f;
                } else { flapBoost = 1f; flapRate = 10f; pitchAdd = 8f * (1f - a); }
                yield return null;
            }
            alt = 0f; altWant = 0f; talon = 0f; roll = 0f; pitchAdd = 0f; wingAct = 0f; flapBoost = 0f;
            CanStand(pos);
            land = Fx.Ground(OnGround(pos) + Vector3.up * 2f, 30f, out Vector3 lgn);
            Fx3D.DustBlast(land, 2.4f * S);
            Fx.GroundCrack(land, lgn, 3.5f * S);
            Fx.Blast(land, 6f * S, 8f);
            Sfx.Play(Sfx.Thump, land, 1f, 0.45f); Sfx.GroundHit(land);
            ScreenFx.Shake(0.8f, 0.3f);
            sagVel -= 2f * S;

            // A deeper crouch marks being thrown off.
            crouch = escaped ? 1.3f : 0.7f;
            // A crushed survivor is flung away from the body.
            if (!escaped && t.unit != null && !t.Dead) Skid.Launch(t, -off, 5f, 1.3f, tz, Weight(t), true);
            // Recovery lasts 0.9 s after an escape and 0.5 s after a crush.
            for (IEnumerator w = Wait(escaped ? 0.9f : 0.5f); w.MoveNext();) yield return null;
        }

        // ----- the collision plates laid over the body: radius of each plate.

        float BoxRadius(int i) {
            // Plate indices run 0–2 heads, 3–5 necks, 6–7 torso, 8–11 tail, and 12 on feet. The
            // tail tapers from 0.75·S at i=8 to 0.33·S at i=11.
            if (i < 3) return 1.5f * S;               // the heads
            if (i < 6) return 0.8f * S;               // the necks
            if (i < 8) return 1.25f * S;              // the torso, both ends
            if (i < 12) return (0.75f - 0.14f * (i - 8)) * S; // the tail, tapering out
            return 0.6f * S;                          // the feet
        }

        // Builds the kinematic plates under the unit's root; skipped without a unit.
        void BuildBoxes() {
            if (u == null || u.go == null) return;
            var go = new GameObject("TAE_HydraBody");
            boxRoot = go.transform;
            boxRoot.SetParent(u.go.transform, false);
            Vector3 s = boxRoot.lossyScale;
            // boxScale is the largest absolute axis of the root's world scale, floored at 0.01.
            // Because Unity scales a sphere radius by the largest axis, dividing by boxScale keeps
            // each plate's world radius equal to BoxRadius.
            boxScale = Mathf.Max(0.01f, Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))));
            int layer = u.main != null ? u.main.gameObject.layer : u.go.layer;
            Vector3 p = u.Center;
            for (int i = 0; i < BoxN; i++) {
                var part = new GameObject("part" + i) { layer = layer };
                part.transform.SetParent(boxRoot, false);
                // Every plate starts at the unit's centre until PlaceBoxes first moves it.
                part.transform.position = p;
                var rb = part.AddComponent<Rigidbody>(); rb.isKinematic = true; rb.useGravity = false;
                var col = part.AddComponent<SphereCollider>();
                col.radius = BoxRadius(i) / boxScale;
                var box = part.AddComponent<HyBox>();
                // The part id maps heads and necks to their head index (i=4 → 1) and gives every
                // other plate 3.
                box.owner = this; box.part = i < 6 ? i % 3 : 3;
                boxRb[i] = rb; boxCol[i] = col;
            }
            // IgnoreOwn runs last because it needs boxRoot and the filled boxCol array.
            IgnoreOwn();
        }

        // The plates are the Hydra's own body: collision with it never counts.
        void IgnoreOwn() {
            if (boxRoot == null || u == null || u.go == null) return;
            var cols = new List<Collider>();
            // Inactive colliders are included, and the plates themselves are excluded by checking
            // IsChildOf(boxRoot).
            foreach (var c in u.go.GetComponentsInChildren<Collider>(true)) {
                if (c == null || c.transform.IsChildOf(boxRoot)) continue;
                cols.Add(c);
            }
            // Weapons held through the weapon handler count as its own too.
            object wh = u.data != null ? Reflect.Get(u.data, "weaponHandler") : null;
            if (wh != null) {
                foreach (var key in new[] { "rightWeapon", "leftWeapon" }) {
                    var w = Reflect.Get(wh, key) as Component;
                    if (w == null) continue;
                    foreach (var c in w.GetComponentsInChildren<Collider>(true))
                        if (c != null && !cols.Contains(c)) cols.Add(c);
                }
            }
            // ownCols is cached so that IgnoreFor can re-apply the ignore for a single plate
            // later.
            ownCols = cols.ToArray();
            for (int i = 0; i < BoxN; i++) IgnoreFor(i);
        }

        void IgnoreFor(int i) {
            var c = boxCol[i];
            // Disabled or inactive colliders are skipped. Unity drops an ignore pair when a
            // collider is disabled, which is why SetBox re-applies it on enable.
            if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) return;
            for (int j = 0; j < ownCols.Length; j++) {
                var o = ownCols[j];
                if (o != null && o.enabled && o.gameObject.activeInHierarchy) Physics.IgnoreCollision(c, o, true);
            }
        }

        void SetBox(int i, bool on) {
            var c = boxCol[i];
            // The plate is changed only when its state differs, so re-ignoring runs only as a
            // plate turns on.
            if (c.enabled == on) return;
            c.enabled = on;
            if (on) IgnoreFor(i);
        }

        // Lay the plates over the rendered parts, head to heel. Called after the
        // part transforms are posed for this frame.
        void PlaceBoxes() {
            // No plate is placed before a pose exists.
            if (boxRoot == null || !poseSet) return;
            // While a victim is pinned, the head, neck and foot plates are switched off, and the
            // torso and tail plates stay on.
            bool taken = pinned != null;
            for (int i = 0; i < BoxN; i++) {
                if (boxRb[i] == null) continue;
                Vector3 to; bool on = true;
                if (i < 3) { // heads
                    var H = heads[i];
                    to = H.pos + H.dir * (0.5f * S);
                    // A growing head keeps its plate, and a head holding anything loses it.
                    on = (H.alive || H.growing) && H.held.Count == 0 && !taken;
                } else if (i < 6) { // necks
                    to = neckPts[i - 3][10];
                    on = !taken && heads[i - 3].held.Count == 0;
                } else if (i < 8) { // torso, front and rear
                    to = hips + bAxis * ((i == 6 ? 0.9f : 3.1f) * S);
                } else if (i < 12) { // tail
                    // Tail plates follow tail points 2, 6, 10 and 14.
                    to = tailPts[2 + (i - 8) * 4];
                } else { // feet
                    to = legSeg[(i - 12) * 3 + 2].position + Vector3.up * (0.5f * S);
                    on = grabbed.Count == 0 && !taken;
                }
                SetBox(i, on);
                // MovePosition on a kinematic body moves it during the physics step, so contacts
                // register along the way.
                boxRb[i].MovePosition(to);
            }
        }

        // A plate was touched: record the part, and give contact-point sparks
        // to a real blow from an enemy.
        public void NoteHit(int part, Collision c) {
            // The part is recorded before any guard, even while dead or during the effects
            // cooldown.
            hitPart = part; hitPartAt = Time.time;   // every touch counts, paced or not
            if (dead || c == null || Time.time < boxFxT) return;
            // Contacts with a relative speed under 4 (squared 16) are ignored.
            if (c.relativeVelocity.sqrMagnitude < 16f || c.contactCount == 0) return; // a brush isn't a blow
            var t = Game.UnitOf(c.collider);
            // Only enemies of the owning unit produce effects. Touches from itself or from
            // non-units are ignored.
            if (t == null || t == u || !u.IsEnemyOf(t)) return;
            // A 0.09 s cooldown limits the spark effects to about eleven bursts per second.
            boxFxT = Time.time + 0.09f;
            var cp = c.GetContact(0);
            Fx3D.Sparks(cp.point, cp.normal, 5, 6f, HyPal.BoltCore, HyPal.ScaleLight, 0.045f);
            Fx3D.DustPuff(cp.point, 0.5f);
            Sfx.Play(Sfx.Thump, cp.point, 0.35f, 1.3f);
        }
    }
}
