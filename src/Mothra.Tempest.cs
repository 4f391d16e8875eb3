/*
 * Runs three coroutine attacks on a partial MonoBehaviour: a storm that lifts small units and
 * contests a nearby giant, a quick sidestep with brief invulnerability, and a forward wing gust.
 * Each first stamps its own cooldown time, then drives motion through Over, which hands a step
 * delegate the progress q and the frame delta dt for a fixed duration. Tempest keeps its per-cast
 * state in a TempestScope whose Storm, Raise, Sweep and Settle steps read and write that state.
 * The flags headBusy, staying and poseOwn are shared with the rest of the class.
 */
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
            Mothra.TempestScope st = new Mothra.TempestScope();
            st.moth = this;
            // The eye is a giant's foot or any other target's center, snapped to ground height;
            // the station hovers 17*S above it.
            st.eye = t.Giant ? Foot(t) : t.Center; st.eye.y = GroundAt(st.eye);
            st.station = st.eye + Vector3.up * (17f * S);
            float tp = 0f;
            // The approach gives up after 2 seconds, or stops early once FlyTo returns less than
            // 3*S.
            while (tp < 2f) { tp += Time.deltaTime; if (FlyTo(st.station, 44f * S, Time.deltaTime, true) < 3f * S) break; yield return null; }
            staying = true;
            // Only the first living giant foe whose foot lies within 15*S of the eye is taken as
            // the titan.
            for (int i = 0; i < foes.Count; i++) if (foes[i].Giant && foes[i].unit != null && !foes[i].Dead && Hydra.Flat(Foot(foes[i]), st.eye) < 15f * S) { st.titan = foes[i]; break; }
            UnitRef titan = st.titan;
            // With no titan, win is true, so the storm runs the longer 3.6 seconds and always ends
            // in the burst.
            st.win = titan == null || Wins(titan);
            st.R = 17f * S; st.swirl = UnityEngine.Random.value * 360f; st.fxT = 0f; st.liftT = 0f; st.boltT = 1.1f;
            st.spinS = 1f; st.bid = false;
            st.total = st.win ? 3.6f : 2.4f; st.caught = new List<UnitRef>();
            // caught is the same list the storm step fills, so units it lifts are visible to both
            // outcomes below.
            float R = st.R; Vector3 eye = st.eye; List<UnitRef> caught = st.caught;
            // The storm itself: the column, its bolts, and the small units it lifts.
            yield return Over(st.total, st.stormStep ?? (st.stormStep = st.Storm));
            // A bid placed during the storm is withdrawn before either outcome, and bidden is
            // cleared with it.
            if (st.bid && titan != null) { KaijuOps.Unbid(titan); bidden = null; }
            // Losing path: a clash flashes between the titan and C, tinted by the titan's kind.
            // She loses 8% share and drops the caught units with a gentle fling. She then reels
            // away from the titan's foot with random jitter and ends early.
            if (!st.win && titan != null && titan.unit != null && !titan.Dead)
            {
                Vector3 cc = Aim(titan) + Vector3.up * (3f * KaijuOps.ScaleOf(titan)); Color tc = titan.beast != null ? new Color(0.5f, 0.8f, 1f) : titan.gigan != null ? GiPal.Crimson : titan.hydra != null ? new Color(1f, 0.9f, 0.4f) : Color.white;
                Fx.Line(cc, C, 1.4f * S, Pal.A(tc, 0.8f), 0.3f, true); Fx.Line(cc, C, 0.4f * S, Pal.A(Color.white, 0.95f), 0.2f, true); Fx.Clash(C, (C - cc).normalized, true);
                Fx.Ring(C, Fx.Rot(Vector3.up, Vector3.forward), 1f * S, 26f * S, 0.5f, Pal.A(Color.white, 0.6f), true, true); Fx3D.Flash(C, tc, 50f * S, 6f, 0.25f); ScreenFx.Hitstop(0.14f, 0.04f); ScreenFx.Impact(C, Element.Steel, 1.2f, true, null, 0.9f);
                LoseShare(0.08f);
                for (int i = 0; i < caught.Count; i++) if (caught[i].unit != null) Hydra.Fling(caught[i], Flat(caught[i].Center - eye) * 10f + Vector3.up * 2f);
                poseOwn = false; staying = false;
                yield return Reel(Flat(pos - Foot(titan) + UnityEngine.Random.insideUnitSphere));
                yield break;
            }
            if (titan != null) KaijuMusic.Moment(u, false);
            // The wings rise with the storm's light, then sweep down into the burst.
            yield return Over(0.35f, st.raiseStep ?? (st.raiseStep = st.Raise));
            yield return Over(0.12f, st.sweepStep ?? (st.sweepStep = st.Sweep));
            Fx.Ring(eye + Vector3.up * S, Fx.Rot(Vector3.up, Vector3.forward), 2f * S, R * 2.2f, 0.6f, Pal.A(Color.white, 0.7f), true, true);
            Fx.Ring(eye + Vector3.up * 4f * S, Fx.Rot(Vector3.up, Vector3.forward), 2f * S, R * 1.8f, 0.5f, Pal.A(MoPal.Gold, 0.5f), true, true);
            Fx3D.DustBlast(eye, 9f * S * Titans.Smoke); Fx.Blast(eye, R * 1.4f, 16f); VfxKit.Downwash(eye, 1.4f, S);
            // Eight gusts fan out at 45-degree steps, rotated by the random swirl angle chosen at
            // the start.
            for (int i = 0; i < 8; i++) Wind(eye + Vector3.up * 2f * S, Quaternion.Euler(0f, i * 45f + st.swirl, 0f) * Vector3.forward, R * 1.3f, 0.6f);
            ScreenFx.Shake(1.8f, 0.5f); ScreenFx.Impact(eye, Element.Still, 1.2f, true, MoPal.Gold, 0.8f);
            for (int i = 0; i < caught.Count; i++)
            {
                var f = caught[i]; if (f.unit == null) continue; Vector3 d = Flat(f.Center - eye);
                // Each caught unit is flung hard outward, hurt only if still alive, and tracked
                // for a crater by its size.
                Hydra.Fling(f, d * 30f + Vector3.up * 14f); if (!f.Dead) Hurt(f, Dmg(220f), d * 10f); Crater.Track(f, Hydra.SizeOf(f));
            }
            if (titan != null && titan.unit != null && !titan.Dead)
            {
                // The swirl-angled 4*S offset keeps the shove direction non-zero even if the
                // titan's foot sits exactly on the eye.
                Vector3 away = Flat(Foot(titan) - eye + Quaternion.Euler(0f, st.swirl, 0f) * Vector3.forward * (4f * S));
                ShareMax(titan, 0.15f); Shove(titan, away, 18f * S, 1.1f, true);
            }
            yield return Over(0.6f, st.settleStep ?? (st.settleStep = st.Settle));
            poseOwn = false; staying = false;
        }

        private IEnumerator Weave(UnitRef t)
        {
            lastWeave = Time.time; invulnUntil = Time.time + 0.45f;
            float side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            // The dodge target sits 7*S to a random side, 3*S up, and 3*S farther from the target.
            Vector3 from = T3, to = from + right * (side * 7f * S) + Vector3.up * (3f * S) - Flat(Foot(t) - pos) * (3f * S);
            Ghost(0.4f, Pal.A(MoPal.Sky, 0.45f)); Fx.Star(HeadPos, 1.6f * S, Color.white, 0.12f);
            // spin follows a sine, going from 0 to side and back to 0 over the move; it is then
            // forced to 0 in case the last frame missed.
            yield return Over(0.32f, (q, dt) => { FlyTo(Vector3.Lerp(from, to, q), 60f * S, dt, false); spin = side * Mathf.Sin(q * Mathf.PI); });
            spin = 0f;
            yield return Over(0.2f, (q, dt) => { FlyTo(to, 52f * S, dt, false); if (t.unit != null) TurnTo(Foot(t), 500f, dt); });
        }

        private IEnumerator WingGust(UnitRef t)
        {
            lastGust = Time.time; headBusy = true; Vector3 dir = Flat(Foot(t) - pos), p0 = T3;
            // The wind-up: she rises in on the target with big, slow strokes, then sweeps the wings
            // forward into the gust.
            yield return Over(0.55f, (q, dt) => { FlyTo(p0 + dir * 14f + Vector3.up * (2f + Mathf.Sin(q * Mathf.PI) * 4f), 34f * S, dt, false); TurnTo(pos + dir, 400f, dt); flapRate = 2.6f; flapAmp = 64f; });
            yield return Over(0.12f, (q, dt) => { wingSweep = Mathf.Lerp(32, 0, q); });
            Vector3 c = C + dir * (3f * S); Wind(c, dir, 34f * S, 1f); ScreenFx.Shake(1.2f, 0.4f);
            // Foes count as hit only within a 38-degree half-angle cone around dir.
            float cos = Mathf.Cos(38f * Mathf.Deg2Rad);
            for (int i = 0; i < foes.Count; i++)
            {
                var f = foes[i]; if (f.unit == null || f.Dead) continue; Vector3 to = (f.Giant ? Foot(f) : f.Center) - pos; to.y = 0; float d = to.magnitude;
                // Giants get extra reach by their girth, so a large body is hit at its edge and
                // not just at its foot.
                float reach = 34f * S + (f.Giant ? KaijuOps.Girth(f) : 0f);
                if (d > reach || Vector3.Dot(to.normalized, dir) < cos) continue;
                // Falloff is 1 at the wing and 0.4 at 34*S; for example, a foe at 17*S gets 0.7.
                float fall = 1f - 0.6f * d / (34f * S);
                // Giants are shoved and contested for share, while smaller units take damage with
                // a scaled knock-up.
                if (f.Giant) { ShareMax(f, 0.02f); Shove(f, dir, 16f * S * fall, 1.3f, false); } else Hurt(f, Dmg(120f), (dir * 34f + Vector3.up * 14f + UnityEngine.Random.insideUnitSphere * 6f) * fall);
            }
            Vector3 back = T3 - dir * (11f * S) + Vector3.up * (2f * S);
            // tt stays 0 until q passes 0.12 and reaches 1 at q = 0.37.
            yield return Over(0.6f, (q, dt) => { float tt = Mathf.Clamp01((q - 0.12f) * 4f); FlyTo(back, 52f * S, dt, false); wingSweep = Mathf.Lerp(-12f, 4f, tt); if (t.unit != null) TurnTo(Foot(t), 300f, dt); });
        }
    }
}
