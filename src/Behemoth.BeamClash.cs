using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FennoVio {

    // -------- The Behemoth: an armoured, furnace-hearted giant whose weapon is a ray fired from its
    //          maw. Every mesh is built in code. ---------
    internal partial class Behemoth : MonoBehaviour, IKaiju {
        private IEnumerator Blast(Vector3 g, Vector3 c, UnitRef direct) {
            float R = 90f * S; float t = 0f; float puffT = 0f, colT = 0f;
            // done makes sure each foe is hit at most once per blast. burning collects the
            // non-titans caught, and only they take the residue ticks.
            var done = new HashSet<int>(); var burning = new List<UnitRef>();
            // The direct target was already hit: the spreading blast skips it.
            if (direct != null) done.Add(direct.id);
            // Ground rings flare out from the point of impact.
            var facing = Fx.Rot(Vector3.up, Vector3.forward);
            for (int i = 0; i < 3; i++) Fx.Ring(
                g + Vector3.up * (0.3f + 0.2f * i), facing, 2f * S, R * (1f - 0.15f * i),
                1.5f + 0.3f * i, Pal.A(i == 1 ? Pal.FlameOrange : i == 0 ? Color.white : BePal.Dust, 0.6f),
                i < 2, i == 0);
            while (t < 2.6f) {
                float d = Time.deltaTime; t += d;
                // The blast radius grows with t/1.6 while the loop runs for 2.6s. Foes are tested
                // against the current radius, so one beyond it now can still be caught on a later
                // frame.
                float rr = R * Fx.Out(t / 1.6f);
                puffT -= d;
                // Puffs spawn every 0.04s, only during the first 1.7s. The shake below fades in
                // step with that.
                if (puffT <= 0f && t < 1.7f) {
                    puffT = 0.04f;
                    for (int k = 0; k < 7; k++) {
                        float ph = UnityEngine.Random.value * Mathf.PI * 2f;
                        var dir = new Vector3(Mathf.Cos(ph), 0f, Mathf.Sin(ph)); Vector3 p = g + dir * rr;
                        Fx3D.Puff(p + Vector3.up * S, dir * 9f + Vector3.up * 4f, 2.5f * S, 7f * S, 1.2f, Pal.FlameYellow, Pal.FlameRed, true);
                        Fx3D.Puff(p - dir * (3f * S) + Vector3.up * (2f * S), dir * 5f + Vector3.up * 6f, 3f * S, 9f * S, 1.8f, BePal.Dust, BePal.DustDark);
                        if (k == 0) Fx3D.Fireball(p + Vector3.up * S, 2f * S);
                    }
                    ScreenFx.Shake(1.2f * (1f - t / 1.7f) + 0.3f, 0.15f);
                }
                colT -= d;
                if (colT <= 0f) {
                    // The column climbs at 20*S per second and caps at 34*S, reached at t = 1.7s.
                    colT = 0.06f; float alt = Mathf.Min(34f * S, t * 20f * S);
                    Fx3D.Puff(c + Vector3.up * alt * UnityEngine.Random.value + UnityEngine.Random.insideUnitSphere * (2.5f * S), Vector3.up * 7f, 4f * S, 9f * S, 2f, t < 1f ? Pal.FlameOrange : new Color(0.4f, 0.34f, 0.3f), new Color(0.12f, 0.1f, 0.1f), t < 1f);
                    float ph2 = UnityEngine.Random.value * Mathf.PI * 2f; var dir2 = new Vector3(Mathf.Cos(ph2), 0.1f, Mathf.Sin(ph2));
                    Fx3D.Puff(c + Vector3.up * alt + dir2 * (3f * S), dir2 * 9f + Vector3.up * 2f, 4f * S, 11f * S, 2.2f, t < 1.2f ? Pal.FlameRed : new Color(0.36f, 0.3f, 0.28f), new Color(0.1f, 0.09f, 0.09f), t < 1.2f);
                    if (UnityEngine.Random.value < 0.5f) Fx3D.Embers(g + UnityEngine.Random.insideUnitSphere * (rr * 0.6f) + Vector3.up * (4f * S), 4, 3f * S);
                }
                for (int qi = 0; qi < foes.Count; qi++) {
                    var u = foes[qi]; if (u.unit == null || u.Dead || done.Contains(u.id)) continue;
                    Vector3 q = Foot(u) - g; q.y = 0f; float dist = q.magnitude; if (dist > rr) continue;
                    // Falloff runs from 1 at the impact point to 0.25 at the full radius R. For
                    // example, a foe with 2000 max health at half radius gets fall 0.625 and takes
                    // 150 + 437.5 + 125 = 712.5.
                    done.Add(u.id); float fall = 1f - 0.75f * Mathf.Clamp01(dist / R);
                    // A foe at the centre has no outward direction, so it is pushed along fwd
                    // instead.
                    Vector3 outD = dist > 0.01f ? q / dist : fwd;
                    // Damage falls off with distance. Weakened foes are flung and set burning; the
                    // rest are shoved down and left smouldering. Titans only take the damage.
                    HurtRay(u, 150f + 700f * fall + 0.10f * u.MaxHealth * fall, Vector3.zero);
                    // This is re-checked after HurtRay because the hit itself may have killed the
                    // foe. Titans leave here before being added to burning, so they get no residue
                    // heat.
                    if (Titan(u) || u.unit == null || u.Dead) continue; burning.Add(u);
                    // Below 55% of max health the foe is flung. Max(1, ...) keeps the threshold at
                    // least 0.55 when max health is zero.
                    if (u.Health < 0.55f * Mathf.Max(1f, u.MaxHealth)) {
                        Hydra.Fling(u, outD * (22f + 14f * fall) + Vector3.up * (12f + 10f * fall));
                        HyFall.Burn(this, u, 120f + 0.10f * u.MaxHealth, true); Crater.Track(u, FoeSize(u));
                        continue;
                    }
                    u.Push(outD * (7f * fall) + Vector3.down * 4f); HyFall.Smolder(u, 4f, BlastKind.Atomic);
                }
                yield return null;
            }
            // Atomic residue: four waves of low heat, 0.6s apart, for whoever was caught and still lives.
            for (int tick = 0; tick < 4; tick++) {
                float wt = 0f;
                // Each tick waits 0.6s, so four ticks deal at most 4 × 30 = 120 over 2.4s.
                while (wt < 0.6f) { wt += Time.deltaTime; yield return null; }
                for (int ri = 0; ri < burning.Count; ri++) { var u = burning[ri];
                    if (u.unit == null || u.Dead) continue;
                    HurtRay(u, 30f, Vector3.zero);
                    Fx3D.AtomicEmbers(u.Center, 2, 0.5f);
                }
            }
        }

        // Finisher: close in on a hydra, seize its last head, hold it before the chest and fire the
        // ray point-blank down its neck for 0.9s, then obliterate it.
        private IEnumerator Finisher(UnitRef t) {

            var hy = t.hydra; Roar(1f);
            float tt = 0f, speed = 0f;
            eyeNarrow = 1f;   // the eyes narrow as it closes in
            while (tt < 4f) {
                // Close in for up to 4s; give up if the hydra stops fighting, has no head left or
                // takes to the air, and stop short when near enough or the ground ahead is blocked.
                float dt = Time.deltaTime; tt += dt;
                if (!hy.Fighting || hy.LastHead() < 0 || hy.Aloft) yield break;
                var off = hy.GroundPos - pos; off.y = 0f;
                if (off.magnitude < 8.5f * S) break;
                // Speed rises by 18*S per second up to 15*S, reaching the cap after about 0.83s.
                speed = Mathf.Min(15f * S, speed + 18f * S * dt);
                yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(off.x, off.z) * Mathf.Rad2Deg, 90f * dt);
                var f = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                // Probes 3*S beyond the next position so it stops before stepping onto ground it
                // can't stand on.
                var np = pos + f * (speed * dt); if (!CanStand(np + f * (3f * S))) break;
                pos = new Vector3(np.x, pos.y, np.z); stride = f * (1.4f * S); curSpeed = speed;
                pitchAdd = -10f;
                armAim[0] = Shoulder(0) + f * (3.2f * S) + Vector3.up * (0.6f * S); armAim[1] = Shoulder(1) + f * (3.2f * S) + Vector3.up * (0.6f * S); armW[0] = 1f; armW[1] = 1f;
                if (UnityEngine.Random.value < 0.5f) Fx3D.DustPuff(OnGround(pos - f * (2f * S)) + Vector3.up * 0.3f, 2.2f * S);
                yield return null;
            }
            stride = Vector3.zero;
            // Whether the approach ended by closeness, a blocked step or the 4s timeout, it only
            // goes on within 12*S of flat distance.
            if (!hy.Fighting || hy.LastHead() < 0 || Flat(hy.GroundPos, pos) > 12f * S) yield break;
            // SeizeBy may refuse; if so, the finisher ends here.
            if (!hy.SeizeBy()) yield break;

            // Seized: grip the last head.
            gripped = t; int h = hy.LastHead(); if (h < 0) yield break;
            // Slowed time is held until RestoreTime after the beam.
            SlowTime(0.45f, 6f);
            Sfx.Play(Sfx.Thump, hy.NeckPoint(h, 0.7f), 1f, 0.6f);
            Fx.Clash(hy.NeckPoint(h, 0.7f), fwd, true);
            BeImpact(hy.NeckPoint(h, 0.7f), Element.Steel, 1.3f, true);
            BeginRayCharge();
            int lit = 0; headBusy = true; tt = 0f;
            while (tt < 1.1f && hy.Fighting) {
                tt += Time.deltaTime; float kFire = Mathf.Clamp01(tt / 1.1f);
                var smug = chest + fwd * (3.4f * S) + Vector3.up * (1.2f * S);
                hy.SeizedPose(OnGround(pos + fwd * (9f * S)) + Vector3.up * (4f * S), 18f * Mathf.Sin(tt * 9f));
                hy.HeadHeld(h, smug, Mouth(), 0.9f);
                armAim[0] = hy.NeckPoint(h, 0.72f); armAim[1] = hy.NeckPoint(h, 0.9f); armW[0] = 1f; armW[1] = 1f;
                headAim = NeckBase + Vector3.up * (1.6f * S) + fwd * (1f * S); headLook = smug;
                jawWant = 0.15f + 0.85f * Fx.SS(0.85f, 1f, kFire); pitchAdd = -4f;
                // want = min(12, floor(kFire * 15) + 1). All twelve quills are lit once kFire
                // reaches about 0.73, roughly 0.81s into the 1.1s charge. The inner while lights
                // any quills skipped by a long frame.
                int want = Mathf.Min(12, (int)(kFire * 1.25f * 12) + 1);
                while (lit < want) { LightQuill(lit++); }
                if (kFire > 0.85f) eyeWant = 1f;
                if (UnityEngine.Random.value < 0.3f) Fx.Ring(Mouth(), Fx.Face(Mouth(), Vector3.up), (3f - 2f * kFire) * S, 0.2f * S, 0.12f, Pal.A(BePal.Ray, 0.8f), true, true);
                yield return null;
            }
            // If the hydra stops fighting during the charge, the grip is released before any beam
            // is fired.
            if (!hy.Fighting) { gripped = null; RestoreTime(); yield break; }
            Fx.Star(Mouth(), 6f * S, BePal.RayCore, 0.14f);
            BeImpact(Mouth(), Element.Steel, 1.6f, true);
            ScreenFx.Hitstop(0.12f, 0.05f); Sfx.Play(Sfx.FireBurst, Mouth(), 1f, 0.45f);
            FireRayAudio();
            float fxT = 0f; tt = 0f;
            while (tt < 0.9f && hy.Fighting) {   // held for 0.9s
                float dt = Time.deltaTime; tt += dt; float kk = Mathf.Clamp01(tt / 0.9f);
                var smug = chest + fwd * (3.4f * S) + Vector3.up * (1.2f * S);
                hy.SeizedPose(OnGround(pos + fwd * (9f * S)) + Vector3.up * (4f * S), UnityEngine.Random.Range(-9f, 9f));
                hy.HeadHeld(h, smug, Mouth(), 1f);
                armAim[0] = hy.NeckPoint(h, 0.72f); armAim[1] = hy.NeckPoint(h, 0.9f);
                headAim = NeckBase + Vector3.up * (1.6f * S) + fwd * (1f * S); headLook = smug;
                jawWant = 1f;
                beam.Set(Mouth(), smug, 1.1f * S);
                fxT -= dt;
                if (fxT <= 0f) {
                    // The hit point slides down the neck from 1 to 0 and reaches the base at kk =
                    // 0.625. After that it stays at the base.
                    fxT = 0.03f; var tip = hy.NeckPoint(h, Mathf.Clamp01(1f - kk * 1.6f));
                    Fx.Star(tip, 3f * S, BePal.RayCore, 0.08f);
                    Fx.Ring(tip, Fx.Face(tip, Vector3.up), 0.5f * S, 3.5f * S, 0.14f, Pal.A(BePal.Ray, 0.9f), true, true);
                    // The body starts bursting only in the second half of the hold.
                    if (kk > 0.5f) {
                        var cen = hy.BodyCenter;
                        for (int q = 0; q < 3; q++) { var d = UnityEngine.Random.onUnitSphere;
                            Fx.Line(cen, cen + d * (UnityEngine.Random.Range(5f, 12f) * S * kk), 0.25f * S, BePal.RayCore, 0.1f, true);
                            Fx.Star(cen + d * (2f * S), 2f * S, BePal.Ray, 0.08f);
                        }
                        Fx3D.Flash(cen, BePal.Ray, 30f * S, 6f, 0.08f);
                    }
                    ScreenFx.Shake(0.8f + 1.2f * kk, 0.12f);
                }
                yield return null;
            }
            beam.Off(); StopRayAudio(); RestoreTime();
            // The centre is taken before Obliterate; Detonate uses this point.
            var bc = hy.BodyCenter;
            gripped = null;
            // The kill counts toward the music's standing between the two.
            float before = KaijuMusic.Before(u, hy.MusicUnit);
            hy.Obliterate();
            KaijuMusic.Hit(u, hy.MusicUnit, before);
            Detonate(bc);
            armW[0] = 0f; armW[1] = 0f; headBusy = false; eyeNarrow = 0f;
            AfterRay(); Roar(1f);
            // Wait is stepped here by hand, so the finisher keeps running 1.2s longer.
            var wait = Wait(1.2f);
            while (wait.MoveNext()) yield return null;
        }

        // Beam clash with a hydra: a 1.3s charge-up face-off, then a 3.4s head-to-head beam exchange
        // whose meeting point drifts toward the rolled loser, then the aftermath: on a win the hydra
        // takes the blast; on a loss this giant goes down.
        private IEnumerator BeamClash(UnitRef t) {
            var hy = t.hydra;
            if (hy == null || !hy.Direct()) yield break;
            chargeClashPartner = hy;
            rayCharge = 0f; hy.ClashSpend(); Roar(0.9f); hy.RoarNow();

            float tt = 0f;
            BeginRayCharge();
            int lit = 0; headBusy = true;
            // Face-off: both sides turn to each other while the quills light up.
            eyeNarrow = 1f;
            while (tt < 1.3f && hy.Fighting) {
                float dt = Time.deltaTime; tt += dt;
                var heart = hy.BodyCenter;
                Face(heart, 160f, dt); hy.Face(pos);
                hy.DirectHeads(chest, 0.5f, true);
                // One quill every 0.09s, so all twelve are lit by 0.99s, inside the 1.3s face-off.
                int want = Mathf.Min(12, (int)(tt / 0.09f) + 1);
                while (lit < want) { LightQuill(lit++); }
                if (tt > 1.1f) eyeWant = 1f;
                headAim = NeckBase + Vector3.up * (1.9f * S) - fwd * (0.5f * S); headLook = heart;
                jawWant = 0.15f; pitchAdd = 8f * Mathf.Clamp01(tt / 1.3f);
                yield return null;
            }
            // A hydra that drops out during the face-off ends the clash before any winner is
            // rolled.
            if (!hy.Fighting) yield break;

            // The winner is rolled from the health ratio, clamped to 25-75%.
            float mine = hp, tp = Mathf.Max(1f, hy.TotalHp);
            // For example, hp 3000 against 1000 gives 0.75, which is already the cap. Against 9000
            // it gives 0.1, which is raised to 0.25, so either side can always win. Max(1,
            // TotalHp) keeps the ratio defined when the hydra's total is zero.
            bool win = UnityEngine.Random.value < Mathf.Clamp(mine / (mine + tp), 0.25f, 0.75f);
            float wob = UnityEngine.Random.value * 10f;
            float fxT = 0f, crackT = 0f, frameT = 0f;
            Sfx.Play(Sfx.FireBurst, chest, 1f, 0.4f); FireRayAudio();
            BeImpact(Vector3.Lerp(chest, hy.BodyCenter, 0.5f), Element.Steel, 1.7f, true);
            ScreenFx.Hitstop(0.1f, 0.05f);
            tt = 0f;
            while (tt < 3.4f && hy.Fighting) {
                float dt = Time.deltaTime; tt += dt;
                var k = Mathf.Clamp01(tt / 3.4f);
                var o = Mouth(); var tg = hy.BodyCenter + Vector3.up * (3f * hy.Scale);
                var settle = Fx.SS(0.72f, 1f, k);
                // perlin swing that damps to zero near the end as the winner resolves
                float sw = (Mathf.PerlinNoise(wob, tt * 1.7f) - 0.5f) * 0.6f * (1f - settle);
                // tp2 is the meeting point's fraction along the mouth-to-target line. The Perlin
                // swing is at most ±0.3 around 0.5. The point then ends at 0.97, by the hydra, on
                // a win, or 0.03, by this giant's own mouth, on a loss.
                float tp2 = Mathf.Clamp(Mathf.Lerp(0.5f + sw, win ? 0.97f : 0.03f, settle), 0.03f, 0.97f);
                Vector3 imp = Vector3.Lerp(o, tg, tp2); Vector3 nrm = (tg - o).normalized;
                beam.Set(o, imp, 1f * S); hy.ClashBeams(imp, 0.55f);
                hy.DirectHeads(imp, 1f, false);
                hy.Face(pos); Face(tg, 120f, dt);
                headAim = NeckBase + (tg - NeckBase).normalized * (2.2f * S);
                headLook = imp; jawWant = 1f;
                pitchAdd = -6f + UnityEngine.Random.Range(-1.5f, 1.5f);
                crouch = 0.5f;
                // slowly pushed back while the footing behind holds.
                var stepP = pos - fwd * (0.5f * S * dt);
                // The push is 0.5*S per second, only while the ground 2*S behind the step can be
                // stood on. The feet move by the same horizontal offset as the body.
                if (CanStand(stepP - fwd * (2f * S))) { SlideFeet(new Vector3(stepP.x - pos.x, 0f, stepP.z - pos.z)); pos = new Vector3(stepP.x, pos.y, stepP.z); }
                ScreenFx.Shake(1.1f + 0.9f * k, 0.15f);
                fxT -= dt;
                if (fxT <= 0f) {
                    fxT = 0.035f; float w = (2.5f + 2.5f * k) * S;
                    var rot = Fx.Rot(nrm, Vector3.up);
                    Fx.Star(imp, w * 1.6f, UnityEngine.Random.value < 0.5f ? BePal.RayCore : HyPal.BoltCore, 0.07f);
                    Fx.Ring(imp, rot, 0.5f * S, w * 2.2f, 0.16f, Pal.A(UnityEngine.Random.value < 0.5f ? BePal.Ray : HyPal.Bolt, 0.8f), true, true);
                    for (int q = 0; q < 4; q++) { var d = UnityEngine.Random.onUnitSphere;
                        Fx.Line(imp, imp + d * (UnityEngine.Random.Range(3f, 9f) * S), 0.12f * S, q % 2 == 0 ? BePal.Ray : HyPal.Bolt, 0.1f, true); }
                    Fx3D.Sparks(imp, Vector3.up, 6, 16f, BePal.RayCore, BePal.Ray, 0.06f);
                    Fx3D.Sparks(imp, Vector3.up, 6, 16f, HyPal.BoltCore, HyPal.Bolt, 0.06f);
                    // A ring along each beam, in that beam's own colour.
                    Fx.Ring(Vector3.Lerp(o, imp, UnityEngine.Random.value), rot, 0.4f * S, 2f * S, 0.12f, Pal.A(BePal.Ray, 0.7f), true, true);
                    Fx.Ring(Vector3.Lerp(tg, imp, UnityEngine.Random.value), rot, 0.4f * S, 2f * S, 0.12f, Pal.A(HyPal.Bolt, 0.7f), true, true);
                }
                crackT -= dt;
                if (crackT <= 0f) {
                    crackT = 0.35f;
                    var gp = Fx.Ground(imp + Vector3.up * 2f, 120f, out Vector3 gn);
                    Fx.GroundCrack(gp, gn, (3f + 3f * k) * S, true, false, true);
                    Fx3D.DustBlast(gp, 2f * S); Fx.Debris(gp, 6, 12f); Fx.Blast(gp, 8f * S, 9f);
                    for (int z = 0; z < 2; z++) { var d = UnityEngine.Random.onUnitSphere; d.y = 0f; HyRock.Launch(this, gp + Vector3.up * 0.5f, d.normalized * UnityEngine.Random.Range(3f, 8f) + Vector3.up * UnityEngine.Random.Range(9f, 16f), UnityEngine.Random.Range(0.4f, 1.1f) * S); }
                    Fx3D.Flash(imp, UnityEngine.Random.value < 0.5f ? BePal.Ray : HyPal.Bolt, 40f * S, 6f, 0.2f);
                }
                frameT -= dt;
                // The interval between impacts shrinks from 0.55s to 0.20s as the exchange goes
                // on.
                if (frameT <= 0f) { frameT = Mathf.Lerp(0.55f, 0.20f, k); BeImpact(imp, Element.Steel, 1.2f + k, true); }
                yield return null;
            }

            // ---- Aftermath. ---------
            beam.Off(); StopRayAudio(); headBusy = false; eyeNarrow = 0f;
            // Whether the hydra is still fighting is read once, and the whole aftermath branches
            // on that value.
            bool live = hy.Fighting;
            Vector3 away = live ? (hy.GroundPos - pos) : fwd; away.y = 0f;
            // Falls back to fwd when the hydra is gone or stands on the same spot.
            away = away.sqrMagnitude > 1e-4f ? away.normalized : fwd;
            // ClashSpend is called again only if the hydra is still fighting.
            if (live) hy.ClashSpend();

            // The burst lands on the hydra only on a win with it still present; otherwise it lands
            // on this giant's chest.
            Burst(win && live ? hy.BodyCenter : chest, 1.3f);
            if (live) {
                hy.Undirect(); chargeClashPartner = null;
                KaijuMusic.Moment(win ? u : hy.MusicUnit);   // the side that won owns the exchange
                if (win) { float b = KaijuMusic.Before(u, hy.MusicUnit); hy.TakeBlast(0.52f, away); KaijuMusic.Hit(u, hy.MusicUnit, b); }
            }
            AfterRay();

            // A loss costs 40% of current hp and knocks this giant down away from the hydra,
            // whether or not the hydra is still fighting.
            if (!win) {
                float b = KaijuMusic.Before(hy.MusicUnit, u);
                LoseContest(0.4f * hp); KaijuMusic.Hit(hy.MusicUnit, u, b);
                lastDown = Time.time; recent = 0f;
                var e = Down(-away, 9f, 3f, false);
                while (e.MoveNext()) yield return null;
            } else {
                var e = Wait(0.8f);
                while (e.MoveNext()) yield return null;
            }
        }

        // Regrowth of lost parts runs once initialised and while enabled in the config.
        private bool RegenOn => regenOn && Plugin.BeRegrow.Value;

        /// <summary>
        /// An intact part gives 1, a lost part not yet regrowing gives 0, and a regrowing part
        /// gives its growth fraction. Indices: 0-1 arms, 2-3 legs, 4 tail, 5-8 flank wounds.
        /// </summary>
        private float PartK(int p) => rLost[p] ? (rGrowing[p] ? rGrow[p] : 0f) : 1f;
        private float ArmK(int side) => PartK(side);
        private float LegK(int side) => PartK(2 + side);
        private float TailK => PartK(4);
        private bool ArmReady(int side) => ArmK(side) > 0.85f;
        private bool AnyArm => ArmReady(0) || ArmReady(1);        // either side usable
        private bool BothArms => ArmReady(0) && ArmReady(1);
        private bool TailReady => TailK > 0.9f;
        /// <summary>
        /// Ranges from 0 to 2. For example, one leg gone and the other half regrown gives 1 + 0.5 =
        /// 1.5.
        /// </summary>
        private float LegsDown => (1f - LegK(0)) + (1f - LegK(1));
        private bool LegsReady => LegsDown < 0.15f;               // standing on all regrown legs
        // Hobbled: legs mostly lost, an arm still usable, and not directed, seized, held down,
        // floored or rising.
        private bool Hobbled => LegsDown > 0.5f && AnyArm && !directed && !seized && !heldDown && downT <= 0f && !rising;
        // How far the body sinks once more than one leg's worth is gone.
        private float CrawlDrop => Mathf.Clamp01(LegsDown - 1f) * 1.3f;
        // Gait speed factor by how much leg is lost.
        private float GaitK { get { float d = LegsDown; return d < 0.15f ? 1f : d < 1.15f ? 0.62f : 0.38f; } }
        private bool Spiteful => Time.time < spiteUntil;
        // Open wounds down the flanks (a lost part still bleeding counts; a mended one does not).
        private int OpenWounds { get { int n = 0;
            // A regrowing flank part counts as open until it is half grown.
            for (int i = 5; i < 9; i++) if (rLost[i] && (!rGrowing[i] || rGrow[i] < 0.5f)) n++; return n; } }
        // Every broken blade shortens the row by 5%, down to 40% with all twelve broken.
        private float SpineK { get { int n = 0;
            for (int i = 0; i < 12; i++) if (spBroken[i]) n++; return 1f - 0.05f * n; } }
        // A blade's length factor: a broken one follows its regrowth.
        private float SpineLen(int i) => spBroken[i] ? spGrowK[i] : 1f;
        // A blade is lit when intact or nearly regrown.
        private bool SpineLit(int i) => !spBroken[i] || spGrowK[i] > 0.9f;
        // Blades 0 and 1 show only while the tail is (nearly) grown.
        private bool SpineShown(int i) => i >= 4 || 9 - i * 2 <= 6 || TailK > 0.85f;
        private void InitRegen() {
            // Each part's pool is its RShare of max hp, never below 1.
            for (int i = 0; i < 9; i++) { rMax[i] = Mathf.Max(1f, RShare[i] * maxHp); rHp[i] = rMax[i]; rGrow[i] = 1f; }
            // Each blade's pool is 3.5% of max hp, never below 1.
            for (int i = 0; i < 12; i++) { spMax[i] = Mathf.Max(1f, 0.035f * maxHp); spHp[i] = spMax[i]; spGrowK[i] = 1f; }
            // A failure here is logged, and regrowth is still switched on.
            try { BuildWounds(); } catch (Exception e) { Plugin.Log.LogWarning("The behemoth's wounds could not be built: " + e.Message); }
            regenOn = true;
        }
        // Open-wound geometry, built once: a wound per flank part plus an ADD glow layer, and a
        // cap over the tail's cut end.
        private static Mesh WoundMesh() {
            // Vertex layout: the core at C, then three vertices per step (floor, lip, rim). The
            // stitch indices depend on that order.
            var mb = new MB(); const int n = 18;   // 18-gon
            var hide = new Color(0.07f, 0.05f, 0.04f); var ridge = new Color(0.22f, 0.07f, 0.05f);
            var under = new Color(0.5f, 0.07f, 0.05f); var fire = new Color(0.75f, 0.2f, 0.08f);
            // A sunken core fanned to an inner floor ring, then an inner lip and a hide rim, gives the
            // opening depth.
            int C = mb.V(new Vector3(0f, 0f, -0.35f), fire);
            for (int i = 0; i < n; i++) {
                float a = i * Mathf.PI * 2f / n;
                // The outline wobble keeps mj within 0.72 to 1.28. It is the same on every build,
                // so all wounds share one shape.
                float mj = 1f + 0.18f * Mathf.Sin(a * 5f + 1f) + 0.1f * Mathf.Sin(a * 11f);
                var d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                mb.V(new Vector3(d.x * 0.55f * mj, d.y * 0.55f * mj, -0.18f), under);   // inner floor ring
                mb.V(new Vector3(d.x * 0.82f * mj, d.y * 0.82f * mj, 0.02f), ridge);    // the inner lip
                mb.V(new Vector3(d.x * 1.08f * mj, d.y * 1.08f * mj, 0.05f), hide);     // hide rim
            }
            for (int i = 0; i < n; i++) {   // stitch the rings
                // i0 is the floor vertex of step i; +1 is its lip and +2 its rim. The modulo joins
                // the last step back to the first.
                int i0 = C + 1 + i * 3, i1 = C + 1 + ((i + 1) % n) * 3;
                mb.Tri(C, i0, i1);               // core -> inner floor
                mb.Quad(i0, i1, i1 + 1, i0 + 1); // inner floor -> lip
                mb.Quad(i0 + 1, i1 + 1, i1 + 2, i0 + 2); // lip -> rim
            }
            return mb.ToMesh("tae_be_wound");
        }
        private static Mesh WoundGlowMesh() {
            var mb = new MB();
            var c = new Color(1f, 0.55f, 0.15f);
            // The edge alpha is zero so the additive glow fades out toward the rim.
            var e = new Color(1f, 0.3f, 0.05f, 0f);
            int C = mb.V(new Vector3(0f, 0f, -0.2f), c);
            for (int i = 0; i < 14; i++) {
                float a = i * Mathf.PI * 2f / 14f;
                mb.V(new Vector3(Mathf.Cos(a) * 0.7f, Mathf.Sin(a) * 0.7f, -0.05f), e);
            }
            for (int i = 0; i < 14; i++) mb.Tri(C, C + 1 + i, C + 1 + (i + 1) % 14);
            return mb.ToMesh("tae_be_woundglow");
        }
        private static Mesh SlabMesh() {
            var mb = new MB();
            // A chunky flat-shaded heavy plate: thick relative to its size, blunt corners, a tilted
            // outer face and a darker back.
            Vector3[] k = { new Vector3(-0.6f, -0.2f, -0.5f), new Vector3(0.6f, -0.25f, -0.55f), new Vector3(0.65f, -0.2f, 0.5f), new Vector3(-0.55f, -0.2f, 0.6f),
                new Vector3(-0.5f, 0.25f, -0.45f), new Vector3(0.55f, 0.3f, -0.5f), new Vector3(0.6f, 0.2f, 0.45f), new Vector3(-0.5f, 0.28f, 0.55f) };
            mb.Begin();
            mb.QuadF(k[4], k[5], k[6], k[7], BePal.Plate, BePal.PlateLight);          // outer face (raised to catch light)
            mb.QuadF(k[3], k[2], k[1], k[0], new Color(0.55f, 0.1f, 0.07f), new Color(0.4f, 0.06f, 0.05f)); // inner face
            mb.QuadF(k[0], k[1], k[5], k[4], BePal.HideDark, BePal.Hide);
            mb.QuadF(k[1], k[2], k[6], k[5], BePal.HideDark, BePal.Hide);
            mb.QuadF(k[2], k[3], k[7], k[6], BePal.HideDark, BePal.Hide);
            mb.QuadF(k[3], k[0], k[4], k[7], BePal.HideDark, BePal.Hide);
            mb.End(true);
            return mb.ToMesh("tae_be_slab");
        }
        private void BuildWounds() {
            // The meshes are created only the first time and reused afterwards.
            if (woundMesh == null) { woundMesh = WoundMesh(); woundGlowMesh = WoundGlowMesh(); slabMesh = SlabMesh(); tailPiece = BLimb(0.62f, 0.4f, BePal.Plate, BePal.Hide, BePal.BellyDark); }
            for (int i = 0; i < 4; i++) {
                woundT[i] = Part("wound", woundMesh, torsoT, Mats.Solid2);
                woundT[i].localPosition = surfaceWounds[i];
                // The mesh's +z points along the wound normal, so the sunken core (negative z)
                // sits inside the body.
                woundT[i].localRotation = Quaternion.LookRotation(WoundN[i].normalized, Vector3.forward);
                woundT[i].localScale = Vector3.one * 0.95f;
                // Wounds start hidden.
                woundR[i] = woundT[i].GetComponent<Renderer>(); woundR[i].enabled = false;
                var g = Part("woundglow", woundGlowMesh, woundT[i], Mats.Add);
                woundGlowR[i] = g.GetComponent<Renderer>(); woundGlowR[i].enabled = false;
            }
            tailCapT = Part("tailcap", woundMesh, root, Mats.Solid2);
            tailCapR = tailCapT.GetComponent<Renderer>(); tailCapR.enabled = false;
            var gg = Part("tailcapglow", woundGlowMesh, tailCapT, Mats.Add);
            tailCapGlowR = gg.GetComponent<Renderer>(); tailCapGlowR.enabled = false;
        }
        // World-space centre of a regrowable part.
        private Vector3 RPartPos(int p) {
            // Before the first pose, limb positions are not set, so a point 4*S above the body is
            // used.
            if (!poseSet) return pos + Vector3.up * (4f * S);   // before the first pose
            switch (p) {
                case 0: case 1: return Vector3.Lerp(Shoulder(p), handPos[p], 0.5f);
                // Each leg has three segments; the middle one is used.
                case 2: case 3: return legSeg[(p - 2) * 3 + 1].position;
                case 4: return tailPts[8];
                // Parts 5-8 map to woundT[0..3], falling back to the chest if a wound was not
                // built.
                default: return woundT[p - 5] != null ? woundT[p - 5].position : chest;
            }
        }
    }
}
