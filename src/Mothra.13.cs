using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FennoVio
{
    internal partial class Mothra : MonoBehaviour, IKaiju, IBeamEvader
    {
        private IEnumerator Tempest(UnitRef t)
        {
            calls.Play(KaijuCue.MothraRoar, C, 3f, 1f);
            lastTempest = Time.time; headBusy = true;
            Vector3 eye = t.Giant ? Foot(t) : t.Center; eye.y = GroundAt(eye);
            Vector3 station = eye + Vector3.up * (17f * S);
            float tp = 0f;
            // The climb is capped at 2 seconds; the whirlwind starts even if the station is never
            // reached.
            while (tp < 2f) { tp += Time.deltaTime; if (FlyTo(station, 44f * S, Time.deltaTime, true) < 3f * S) break; yield return null; }
            staying = true; UnitRef titan = null;
            // The contender is the first living giant in list order within 15*S of the eye, not
            // the nearest one.
            for (int i = 0; i < foes.Count; i++) if (foes[i].Giant && foes[i].unit != null && !foes[i].Dead && Hydra.Flat(Foot(foes[i]), eye) < 15f * S) { titan = foes[i]; break; }
            bool win = titan == null || Wins(titan);
            bool bid = false; float R = 17f * S; float swirl = UnityEngine.Random.value * 360f, fxT = 0f, liftT = 0f, boltT = 1.1f;
            float total = win ? 3.6f : 2.4f; var caught = new List<UnitRef>();
            float spinS = 1f;
            yield return Over(total, (x, k) =>
            {
                // On a win spinS climbs 1.3 per second and caps at 2.4 after about 1.1 s. On a
                // loss it stays at 1.
                swirl += 660f * Time.deltaTime; spinS = win ? Mathf.Min(spinS + 1.3f * Time.deltaTime, 2.4f) : 1f;
                var sd = Quaternion.Euler(0f, swirl, 0f) * Vector3.forward;
                Vector3 eT = eye + Vector3.up * 4f + sd * (17f * S);
                BendTo(eT, 52f * S); staying = true; headBusy = true;
                // Preys up the column
                for (int i = 0; i < foes.Count; i++)
                {
                    var f = foes[i]; if (f.unit == null || f.Dead) continue; var c = f.Center; Vector3 fl = Flat(c - eye);
                    // Only foes within R*1.35 across and 75*S vertically are flung. On a win the
                    // outward factor grows from 13 toward 20 as spinS ramps; the upward push grows
                    // from 34 to 48 over k.
                    if (fl.magnitude < R * 1.35f && Mathf.Abs(c.y - eye.y) < 75f * S) { Hydra.Fling(f, fl * (8f + 5f * spinS) + Vector3.up * (34f + 14f * k)); Crater.Track(f, Hydra.SizeOf(f)); }
                }
                if (k < 0.4f) MomentStep(titan, total * 0.4f);
                // THE CORE RISES IN HER CHEST: a speck of sun blooming up through her body for the first half.
                liftT += Time.deltaTime;
                // Scales the core phase to the run length: 1.6 s on a win, about 1.07 s on a loss.
                if (liftT < 1.6f * total / 3.6f)
                {
                    float rise = k < 0.5f ? k * 2f : 1f;
                    Vector3 core = Pos + Up * (-B.height * 0.02f + rise * 0.45f * bodyF * S) + C * (-0.14f * bodyF * S);
                    Fx.Bloom(core, (1f + rise * 3.2f + (win ? 1.2f : 0f)) * S, MoPal.Sun, 0.5f);
                    for (int d = 0; d < 4; d++) Fx.Dot(core + UnityEngine.Random.onUnitSphere * ((0.3f + rise * 1.4f) * S), Color.Lerp(MoPal.Sun, MoPal.Mauve, UnityEngine.Random.value), 0.3f, true, 0.5f + rise * 0.8f);
                }
                fxT += Time.deltaTime; float every = k < 0.15f ? 0.02f : 0.055f;
                // Loops so that long frames still emit every due particle. The interval is tighter
                // in the first 15%.
                while (fxT > every)
                {
                    fxT -= every; float rr = R * Mathf.Lerp(0.5f, 1.7f, UnityEngine.Random.value); float a = UnityEngine.Random.value * 360f, ht = 4f + Mathf.Pow(UnityEngine.Random.value, 0.55f) * (38f + 22f * spinS);
                    // The yaw twists 520 degrees per 70 units of height above 4, so particles
                    // spiral up the column instead of stacking straight.
                    Vector3 p = eye + Quaternion.Euler(0f, swirl + 520f * (ht - 4f) / 70f - a + 90f, 0f) * Vector3.forward * rr + Vector3.up * ht;
                    // Seeding by angle gives the same colour for the same angle.
                    Fx.TrailAdd(p, KaijuVfx.SpiritColor(new System.Random((int)(a * 100f))), null, 0.22f * S, 0.26f * S, 0.12f, true);
                }
                if (k < 0.6f) Fx.Line(eye + sd * (12f * S), eye + Vector3.up * 4f + sd * (17f * S), 0.7f * S, Pal.A(MoPal.Cream, (k < 0.15f ? 0.4f : 0f) + (k < 0.6f ? 0.3f : 0.15f)), 0.04f);
                if (k > 0.5f) { float h2 = 8f + (k - 0.5f) / 0.5f * 20f; Fx.Cone(eye + sd * (17f * S + 0.5f * S) - Vector3.up * 4f, Quaternion.Euler(0f, swirl, 0f) * Vector3.forward, 25f * (1f - k) * S, 52f * S, S, h2, Pal.A(MoPal.Cream, k < 0.96f ? 0.5f : 0.3f)); }
                if (k < 0.35f)
                {
                    foldZ = -18f * (1f - k / 0.35f);
                }
                else
                {
                    // Damped swing of 3.75 cycles over the late 65% that decays to about e^-8 by
                    // the end; foldLift is true only on the positive half-swings.
                    float t2 = (k - 0.35f) / 0.65f, fl = -Mathf.Cos(t2 * 7.5f * Mathf.PI) * Mathf.Exp(-t2 * 8f) * (7f + 2f * spinS) * win.TI(); foldZ = fl; foldLift = fl > 0f;
                }
                spin = spinS * Mathf.Sin(Crit * k * k);
                // First bolt comes after 1.1 s, later ones every 0.7 to 1.8 s, scaled by
                // total/3.6. Each bolt hits one random target in range.
                boltT -= Time.deltaTime; if (boltT <= 0f) { boltT = UnityEngine.Random.Range(0.7f, 1.8f) * total / 3.6f; var th = KaijuOps.ScanTargets(eye, 18f * S * KaijuOps.SkinSize(Skin)); if (th.Count > 0) { var th0 = th[UnityEngine.Random.Range(0, th.Count)]; Fx3D.Bolt(eye + Vector3.up * 6f * S, KaijuOps.VfxPoint(th0), 5f * S, -1, UnityEngine.Random.Range(1, 2), Quaternion.identity); Hurt(th0, Dmg(30f), Vector3.down); } }
            });
            if (bid && titan != null) { KaijuOps.Unbid(titan); bidden = null; }
            if (!win && titan != null && titan.unit != null && !titan.Dead)
            {
                Vector3 cc = Aim(titan) + Vector3.up * (3f * KaijuOps.ScaleOf(titan)); Color tc = titan.beast != null ? new Color(0.5f, 0.8f, 1f) : titan.gigan != null ? GiPal.Crimson : titan.hydra != null ? new Color(1f, 0.9f, 0.4f) : Color.white;
                Fx.Line(cc, C, 1.4f * S, Pal.A(tc, 0.8f), 0.3f, true); Fx.Line(cc, C, 0.4f * S, Pal.A(Color.white, 0.95f), Crit, true); Fx.Clash(C, (C - cc).normalized, true);
                Fx.Ring(C, Fx.Rot(Vector3.up, Vector3.forward), 1f * S, 26f * S, 0.5f, Pal.A(Color.white, 0.6f), true, true); Fx3D.Flash(C, tc, 50f * S, 6f, 0.25f); ScreenFx.Hitstop(0.14f, 0.04f); ScreenFx.Impact(C, Element.Steel, 1.2f, true, null, 0.9f);
                LoseShare(0.08f);
                for (int i = 0; i < caught.Count; i++) if (caught[i].unit != null) Hydra.Fling(caught[i], Flat(caught[i].Center - eye) * 10f + Vector3.up * 2f);
                poseOwn = false; staying = false;
                // The random offset keeps the reel direction from being zero when she stands on
                // the titan's foot.
                yield return Reel(Flat(pos - Foot(titan) + UnityEngine.Random.insideUnitSphere));
                yield break;
            }
            if (titan != null) KaijuMusic.Moment(u, false);
            yield return Over(0.35f, (x, k) => { float ef = Mathf.Clamp01(1f - k * 3f); Fx.Bloom(eye + Vector3.up * 0.6f * S, 3f * S, Pal.A(MoPal.Cream, 0.6f), ef * 0.9f); });
            yield return Over(0.12f, (x, k) => { Fx.Bloom(eye + Vector3.up * 3f * S, (4f + k * 12f) * S, MoPal.Sun, 1f - k); });
            Fx.Ring(eye + Vector3.up * S, Fx.Rot(Vector3.up, Vector3.forward), 2f * S, R * 2.2f, 0.6f, Pal.A(Color.white, 0.7f), true, true);
            Fx.Ring(eye + Vector3.up * 4f * S, Fx.Rot(Vector3.up, Vector3.forward), 2f * S, R * 1.8f, 0.5f, Pal.A(MoPal.Gold, 0.5f), true, true);
            Fx3D.DustBlast(eye, 9f * S * Titans.Smoke); Fx.Blast(eye, R * 1.4f, 16f); VfxKit.Downwash(eye, 1.4f, S);
            for (int i = 0; i < 8; i++) Wind(eye + Vector3.up * 2f * S, Quaternion.Euler(0f, i * 45f + swirl, 0f) * Vector3.forward, R * 1.3f, 0.6f);
            ScreenFx.Shake(1.8f, 0.5f); ScreenFx.Impact(eye, Element.Still, 1.2f, true, MoPal.Gold, 0.8f);
            for (int i = 0; i < caught.Count; i++)
            {
                var f = caught[i]; if (f.unit == null) continue; Vector3 d = Flat(f.Center - eye);
                // Every caught foe with a unit is flung, but only living ones take damage.
                Hydra.Fling(f, d * 30f + Vector3.up * 14f); if (!f.Dead) Hurt(f, Dmg(220f), d * 10f); Crater.Track(f, Hydra.SizeOf(f));
            }
            if (titan != null && titan.unit != null && !titan.Dead)
            {
                // The swirl offset keeps the shove direction nonzero when the eye sits on the
                // titan's own foot.
                Vector3 away = Flat(Foot(titan) - eye + Quaternion.Euler(0f, swirl, 0f) * Vector3.forward * (4f * S));
                ShareMax(titan, 0.15f); Shove(titan, away, 18f * S, 1.1f, true);
            }
            yield return Over(0.6f, (x, k) =>
            {
                foldZ = Mathf.Lerp(28f, 0f, k);
                // Dust falls at most every 0.08 s and only while foldZ is above 8, which covers
                // about the first 71%.
                if (Mathf.Abs(foldZ) > 8f && sceneT > lastDust) { lastDust = sceneT + 0.08f; FootStep(); }
                // xA goes from 28 to -16 by 55%, then jumps to -13.3 and eases to 0. mA peaks at
                // 0.4 at 15%.
                float xA = k < 0.55f ? Mathf.Lerp(28f, -16f, k / 0.55f) : Mathf.Lerp(-13.3f, 0f, (k - 0.55f) / 0.45f), mA = k < 0.15f ? Mathf.Lerp(0.1f, 0.4f, k / 0.15f) : Mathf.Lerp(0.4f, 0f, (k - 0.15f) / 0.85f);
                if (k < 0.15f) { float rr = k / 0.15f * R * 1.2f, th = k * 900f; Fx.Ring(eye + Vector3.up * 0.6f * S, Quaternion.Euler(0f, th, 0f) * Vector3.forward, rr, R * 1.2f, 0.35f, Pal.A(MoPal.Gold, 0.5f), false, true); Fx.Rainbowize(eye + Vector3.up * S, eye + Quaternion.Euler(0f, th + 180f, 0f) * Vector3.forward * rr); }
                if (k < 0.4f) { for (int i = 0; i < 3; i++) Fx.Particle(eye + Vector3.up * S + UnityEngine.Random.insideUnitSphere * 2f * S, Quaternion.Euler(0f, (i - 1) * 25f, 0f) * Vector3.forward, 70f * S * (1f - k), Pal.A(MoPal.Gold, 0.45f), 0.06f); }
                if (sceneT > lastCall) { lastCall = sceneT + 0.2f; Fx.Star(C, (1.2f + xA * 0.2f) * S, MoPal.Sky, 0.35f); }
                Pose(mA, 0f, xA); Drive(Vector3.zero, (1f - k) * 0.15f, false);
            });
            poseOwn = false; staying = false;
        }

        private IEnumerator Weave(UnitRef t)
        {
            lastWeave = Time.time; invulnUntil = Time.time + 0.45f;
            float side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            // Sidestep 7*S to a random side, 3*S up, and back away from the target.
            Vector3 from = T3, to = from + right * (side * 7f * S) + Vector3.up * (3f * S) - Flat(Foot(t) - pos) * (3f * S);
            Ghost(0.4f, Pal.A(MoPal.Sky, 0.45f)); Fx.Star(HeadPos, 1.6f * S, Color.white, 0.12f);
            // Spin peaks mid-dodge and is 0 at both ends.
            yield return Over(0.32f, (x, k) => { BendTo(Vector3.Lerp(from, to, k), 60f * S); spin = side * Mathf.Sin(k * Mathf.PI); });
            spin = 0f;
            yield return Over(Crit, (x, k) => { BendTo(to, 52f * S); Drive(Flat(Foot(t) - pos), Wings, 30f * S, 0f, 0.2f); });
        }

        private IEnumerator WingGust(UnitRef t)
        {
            lastGust = Time.time; headBusy = true; Vector3 dir = Flat(Foot(t) - pos);
            yield return Over(0.55f, (x, k) => { BendTo(Pos + dir * 14f + Up * (2f + Mathf.Sin(x * Mathf.PI) * 4f), 34f * S); Drive(dir, Wings, 30f * S, 0f, 0.2f); });
            yield return Over(0.12f, (x, k) => { foldZ = Mathf.Lerp(32, 0, k); });
            Vector3 c = C + dir * (3f * S); Wind(c, dir, 34f * S, 1f); ScreenFx.Shake(1.2f, 0.4f);
            // Cone half-angle is 38 degrees, so cos is about 0.788.
            float cos = Mathf.Cos(38f * Mathf.Deg2Rad);
            for (int i = 0; i < foes.Count; i++)
            {
                var f = foes[i]; if (f.unit == null || f.Dead) continue; Vector3 to = (f.Giant ? Foot(f) : f.Center) - pos; to.y = 0; float d = to.magnitude;
                float reach = 34f * S + (f.Giant ? KaijuOps.Girth(f) : 0f);
                // A foe exactly on pos has a zero direction, so its dot is 0 and it is skipped.
                if (d > reach || Vector3.Dot(to.normalized, dir) < cos) continue;
                // Falloff is 1 at the body and 0.4 at 34*S, e.g. 0.7 at 17*S; giants reached only
                // through their girth get less than 0.4.
                float fall = 1f - 0.6f * d / (34f * S);
                if (f.Giant) { ShareMax(f, 0.02f); Shove(f, dir, 16f * S * fall, 1.3f, false); } else Hurt(f, Dmg(120f), (dir * 34f + Vector3.up * 14f + UnityEngine.Random.insideUnitSphere * 6f) * fall);
            }
            Vector3 back = T3 - dir * (11f * S) + Vector3.up * (2f * S);
            // tt stays 0 until x passes 0.12 and reaches 1 at x = 0.37.
            yield return Over(0.6f, (x, k) => { float tt = Mathf.Clamp01((x - 0.12f) * 4f); BendTo(back, 52f * S); foldZ = Mathf.Lerp(-12f, 4f, tt); Drive(Flat(pos - Foot(t)), 0f, R + 5f * S, 2f); });
        }
    }
}
