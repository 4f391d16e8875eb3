/*
 * Runs the Gigan's attacks and knockdown as coroutines: a chain of one to three dashes, the eye
 * blast, the diving floor-cut finale, and the fall, slide and rise after a knockdown. Almost every
 * phase is a nested IEnumerator stepped inline one frame at a time, so phases run strictly in
 * order inside one coroutine. Timed phases go through Over with a per-frame delegate. State that
 * must last across frames lives in fields such as striking, dashing, headBusy and downT, or in the
 * LeapMove, EyeBlastBeam and CrescentDive objects, whose fields are set before each phase that
 * reads them.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FennoVio
{
    internal partial class Gigan
    {
        // ================= STRIKE 1: TRACK DASH =================

        private IEnumerator Dash(UnitRef t)
        {
            // run holds whichever sub-routine is current. Each MoveNext step yields null, so one
            // step passes per frame and the sub-routine's own yielded values are not passed on to
            // Unity.
            IEnumerator run;
            lastDash = Time.time;
            headBusy = true;
            // Chain length odds: 1 dash 35%, 2 dashes 0.65 × 0.6 = 39%, 3 dashes 26%. The second
            // Random.value is a fresh draw.
            int dashes = Random.value < 0.35f ? 1 : Random.value < 0.6f ? 2 : 3;
            for (int k = 0; k < dashes; k++)
            {
                // A target lost mid-chain ends the chain, but the recovery and the optional laugh
                // below still play.
                if (t.unit == null || t.Dead) break;
                run = DashOnce(t, k == 0);
                while (run.MoveNext()) yield return null;
                // After any dash but the last, a 15% chance cuts the chain short.
                if (k < dashes - 1 && Random.value < 0.15f) break;
            }
            // The sail is released before the 0.6 s cooldown, during which laughK eases toward 0.4
            // at 2 per second.
            sailWant = 0f;
            run = Over(0.6f, delegate(float w, float e)
            {
                laughK = Mathf.MoveTowards(laughK, 0.4f, 2f * Time.deltaTime);
            });
            while (run.MoveNext()) yield return null;
            // Half the time he laughs toward the target, but only while its unit still exists;
            // Dead is not checked here.
            if (Random.value < 0.5f && t.unit != null)
            {
                run = Laugh(0.9f, Aim(t));
                while (run.MoveNext()) yield return null;
            }
        }

        private IEnumerator DashOnce(UnitRef t, bool first)
        {
            // The first dash winds up for 0.6 s and follow-ups for 0.35 s. Each frame he turns
            // toward the target's foot, looks 10 * S below its aim point and raises the sail to 55
            // degrees.
            IEnumerator run = Over(first ? 0.6f : 0.35f, delegate(float w, float e)
            {
                TurnTo(Foot(t), 160f, Time.deltaTime);
                headLook = Aim(t) + Vector3.down * (10f * S);
                sailWant = 55f * Mathf.Deg2Rad;
            });
            while (run.MoveNext()) yield return null;
            roarK = 0f;
            // Checked after the wind-up, so a target that died meanwhile cancels this dash before
            // any strike state is set.
            if (t.unit == null || t.Dead) yield break;
            Vector3 start = pos;
            Vector3 dir = Flat(Foot(t) - pos);
            // len doubles the flat distance plus a margin, so he overshoots as far past the target
            // as he started before it. Example: a non-titan 30 * S away gives 2 * (30 + 14) * S =
            // 88 * S.
            float len = 2f * (Hydra.Flat(Foot(t), pos) + (IsTitan(t) ? KaijuOps.Girth(t) + 12f * S : 14f * S));
            Vector3 end = start + dir * len;
            // While the end point is not standable, len shrinks by 15%, at most eight times (to
            // about 27% of the original). After the eighth shrink the end is kept even if it is
            // still unstandable.
            for (int k = 0; k < 8 && !KaijuTerrain.Standable(end, GroundAt(end), S); k++)
                end = start + dir * (len *= 0.85f);
            bool titan = IsTitan(t);
            // Non-titans always count as beaten. A titan that wins is passed to LineCuts; one that
            // loses triggers a sidestep along dir.
            bool wins = !titan || Wins(t);
            if (titan && !wins) Sidestep(t, dir);
            VfxKit.SonicBoom(C, dir, 1.2f, S, groundY);
            Sfx.Cue(KaijuCue.KaijuDash, C);
            Fx.Ring(C, Fx.Rot(dir, Vector3.up), 1f * S, 14f * S, 0.3f, Pal.A(Color.white, 0.8f), true, true);
            Fx.Ring(C, Fx.Rot(dir, Vector3.up), 0.5f * S, 9f * S, 0.25f, Pal.A(GiPal.Crimson, 0.8f), true, false);
            Fx3D.DustBlast(OnGround(pos), 3.4f * S * Titans.Smoke);
            ScreenFx.Shake(0.9f, 0.2f);
            ScreenFx.Frenzy(C + dir * (20f * S), 0.5f);
            // striking and dashing stay set through the flight, invulnerability covers the first
            // 0.5 s, and each dash starts with an empty struck set.
            striking = true;
            dashing = true;
            invulnUntil = Time.time + 0.5f;
            struck.Clear();
            TrailOn(0);
            TrailOn(1);
            // Flight runs at 110 * S per second with a 0.18 s floor. Example: 88 * S takes 0.8 s,
            // and anything under 19.8 * S takes 0.18 s.
            float travel = Mathf.Max(0.18f, len / (110f * S));
            float fly = 3.2f * S;
            int ghosts = 0;
            // Glide across in the flight pose, then touch down and skid: the leap's shared state.
            var leap = new LeapMove { self = this, start = start, end = end, dir = dir, fly = fly, ghosts = ghosts, moved = 0f };
            run = Over(travel, leap.Flight);
            while (run.MoveNext()) yield return null;
            // dashing ends at touchdown, but striking stays true until LineCuts finishes.
            dashing = false;
            StopTrails();
            Fx.Line(start + Vector3.up * (6f * S), end + Vector3.up * (6f * S), 0.2f * S, Pal.A(Color.white, 0.9f), 0.35f, true);
            // moved is zeroed between Flight and Landing, so Landing starts counting from zero.
            leap.moved = 0f;
            run = Over(0.4f, leap.Landing);
            while (run.MoveNext()) yield return null;
            // Pose values left over from the leap are cleared before the furrow is drawn 5 * S
            // behind him.
            lift = 0f;
            pitch = 0f;
            for (int i = 0; i < 2; i++) footW[i] = 0f;
            ResetFeet();
            VfxKit.Furrow(OnGround(pos - dir * (5f * S)), Vector3.up, dir, 7f * S, 1.4f * S);
            // One frame passes between touchdown and the cuts along the path.
            yield return null;
            run = LineCuts(start, end, dir, titan && wins ? t : null, false);
            while (run.MoveNext()) yield return null;
            striking = false;
        }

        // ================= KNOCKDOWN =================

        private IEnumerator Down(Vector3 away, float lie)
        {
            calls.Play(KaijuCue.GiganPain, C, 1f, 1f);
            // downT covers the lie time plus 2 s, roughly the 0.55 s fall, 0.6 s slide and 0.8 s
            // rise together. It is zeroed only at the very end.
            downT = lie + 2f;
            striking = false;
            headBusy = true;
            sailWant = 0f;
            float speed = 11f * S;
            IEnumerator run = Over(0.55f, delegate(float w, float e)
            {
                // He topples back while still carried along his facing, slowing at 32 * S per
                // second but never below 2 * S. From 11 * S it reaches the floor after about
                // 0.28 s.
                pos += V2(fwd.x, fwd.z) * (speed * Time.deltaTime);
                speed = Mathf.Max(2f * S, speed - 32f * S * Time.deltaTime);
                // k eases from 0 to 1, tipping him to -70 degrees pitch, -20 lean and 0.4 crouch,
                // with his arms half weighted and spread 3 * S to each side.
                float k = Fx.SS(0f, 1f, w);
                pitch = -70f * k;
                lean = -20f * k;
                crouch = 0.4f * k;
                for (int i = 0; i < 2; i++)
                {
                    armAim[i] = Shoulder(i) + (right * (i == 0 ? -3f : 3f) + Vector3.up * 2f) * S;
                    armW[i] = 0.6f * k;
                }
            });
            while (run.MoveNext()) yield return null;
            Thud(C - fwd * (3f * S), 3.4f);
            Fx3D.DustBlast(OnGround(C), 6f * S * Titans.Smoke);
            Fx3D.Sparks(C, Vector3.up, 12, 10, Color.white, GiPal.CrimsonHot, 0.05f);
            ScreenFx.Shake(2f, 0.5f);
            // slide is an accumulated angle, and pos moves by its change each frame. This gives
            // about 36 * S × 0.63 ≈ 22.6 * S of travel in all if w runs to 1, whatever the frame
            // count.
            float slide = 0f;
            run = Over(0.6f, delegate(float w, float e)
            {
                Vector3 p = pos;
                // Height and groundY snap to the terrain each frame, so the slide follows slopes.
                p.y = (groundY = GroundAt(pos));
                pos = p;
                // Keeps 2% of roll per second whatever the frame rate.
                roll *= Mathf.Pow(0.02f, Time.deltaTime);
                float prev = slide;
                slide = 36f * Mathf.Deg2Rad * Mathf.SmoothStep(0f, 1f, w);
                pos += V2(fwd.x, fwd.z) * (36f * S * (slide - prev));
            });
            while (run.MoveNext()) yield return null;
            // He lies still for lie seconds before rising.
            run = Wait(lie);
            while (run.MoveNext()) yield return null;
            run = Over(0.8f, delegate(float w, float e)
            {
                Vector3 p = pos;
                p.y = (groundY = GroundAt(pos));
                pos = p;
                // He rocks up off his back, overshooting a little before he stands.
                float q = Ease.OutB(w);
                // LerpUnclamped lets the eased value's overshoot carry pitch past 0 before it
                // settles.
                pitch = Mathf.LerpUnclamped(-70f, 0f, q);
                lean = -20f * (1f - w);
                crouch = 0.4f * (1f - w);
                roll *= Mathf.Pow(0.02f, Time.deltaTime);
                for (int i = 0; i < 2; i++) armW[i] = 0.6f * (1f - w);
            });
            while (run.MoveNext()) yield return null;
            Fx3D.DustPuff(OnGround(pos) + Vector3.up * 0.4f, 3f * S * Titans.Smoke);
            downT = 0f;
        }

        // ================= STRIKE 3: EYE BLAST =================

        private IEnumerator EyeBlast(UnitRef t)
        {
            calls.Play(KaijuCue.GiganCharge, C, 1f, 1f);
            eyeCharge = 0f;
            headBusy = true;
            // at is taken once here and handed to the beam.
            Vector3 at = Aim(t);
            if (t.Giant) Titans.Warn(t, u, VisorPos);
            // key combines the instance id with offset 3, so each Gigan gets its own value for
            // this strike.
            int key = GetInstanceID() * 16 + 3;
            // The visor charges on the target, then the beam splits into eight spokes where it
            // lands: the beam's shared state.
            var beam = new EyeBlastBeam { owner = this, t = t, at = at, key = key, ends = new Vector3[8], boomAt = new float[8] };
            IEnumerator run = Over(1.1f, beam.Charge);
            while (run.MoveNext()) yield return null;
            // A target gone after the charge cancels the blast before it fires, with no damage and
            // no closing pause.
            if (t.unit == null || t.Dead) yield break;
            IBeamEvader evader = t.Giant ? Titans.Evader(t) : null;
            // TurnBeam is called only when there is no evader and the target has a leviathan, and
            // only a true result makes it the turner. Both are set on the beam after the charge,
            // so the charge runs with them null.
            Leviathan turner = evader == null && t.levi != null && t.levi.TurnBeam(u, VisorPos) ? t.levi : null;
            Fx.Star(VisorPos, 6f * S, GiPal.CrimsonHot, 0.14f);
            Fx3D.Flash(VisorPos, GiPal.Crimson, 30f * S, 6f, 0.15f);
            ScreenFx.Hitstop(0.06f, 0.05f);
            beam.evader = evader;
            beam.turner = turner;
            // struckAt is where the beam first lands; the spokes are measured from that spot,
            // not from where the target is now.
            Vector3 struckAt = at;
            run = Over(0.7f, beam.Fire);
            while (run.MoveNext()) yield return null;
            // Without a split, the splash centre stays at the starting aim point.
            if (beam.split) struckAt = beam.struckAt;
            visorK = 0.3f;
            // A turner that sent the beam back blasts him and costs 0.06 share. A turner that did
            // not leaves no damage on either side.
            if (turner != null)
            {
                if (turner.TurnedBack)
                {
                    VfxKit.Explosion(C, 1.6f * S, BlastKind.Crimson, Vector3.zero);
                    LoseShare(0.06f);
                }
            }
            else if (evader == null && t.unit != null && !t.Dead)
            {
                // A giant target loses share, reels away from him and smokes for 5 s in its own
                // coroutine. A smaller target takes 400 through Dmg with an upward push.
                if (t.Giant)
                {
                    ShareMax(t, 0.07f);
                    ReelThem(t, Flat(Foot(t) - pos));
                    StartCoroutine(Smoking(t, 5f));
                }
                else
                {
                    Hurt(t, Dmg(400f), Vector3.up * 10f);
                }
                // Other live giants whose aim point is within 12 * S of struckAt take 220 splash.
                // This happens only when the beam was neither evaded nor turned.
                foreach (UnitRef o in foes)
                {
                    if (o != t && o.Giant && o.unit != null && !o.Dead && (Aim(o) - struckAt).magnitude < 12f * S)
                        Hurt(o, Dmg(220f), Vector3.zero);
                }
            }
            run = Wait(0.3f);
            while (run.MoveNext()) yield return null;
        }

        // ================= STRIKE 2: FLOOR CUT DIVE =================

        private IEnumerator Finale(UnitRef t, List<UnitRef> prey)
        {
            Vector3 r = Root;
            Vector3 tp = Where(t);
            // fwdV points flat from the target back toward him.
            Vector3 fwdV = Flat(r - tp);
            // start hangs 48 * S above his ground, raised by the target's height above its own
            // ground and set 6 * S farther from the target. Example: a target 5 * S up gives 53 *
            // S.
            Vector3 start = new Vector3(r.x, GroundAt(r) + 48f * S + Mathf.Max(0f, tp.y - GroundAt(tp)), r.z) + fwdV * (6f * S);
            Launch(r, Vector3.up);
            calls.Play(KaijuCue.GiganRoar, C, 0.1f);
            IEnumerator run = Fly(r, r + Vector3.up * (10f * S), start - Vector3.up * (12f * S), start, 0.5f, t, false, null);
            while (run.MoveNext()) yield return null;
            ScreenFx.EndFrenzy();
            ScreenFx.Hitstop(0.8f, 0.32f);
            ScreenFx.Wash(new Color(0.02f, 0f, 0.01f), 0.62f, 0.15f, 1.3f, 0.6f);
            ScreenFx.Frenzy(start, 1.1f);
            Vector3 hang = Root;
            // Gathered high over the target, then the crescent dive through it: the dive's state.
            var cd = new CrescentDive { owner = this, hang = hang, t = t, tp = tp };
            run = Over(0.95f, cd.Gather);
            while (run.MoveNext()) yield return null;
            // If the target died during the gather, PickPrey chooses another from prey. If there
            // is none, the dive is abandoned while he is still aloft.
            if (t.unit == null || t.Dead) t = PickPrey(prey, 0);
            if (t == null) yield break;
            tp = Where(t);
            float gt = Size(t);
            r = Root;
            Vector3 dive = Flat(tp - r);
            // end lies gt + 34 * S past the target along the dive, 1.5 * S above the ground there.
            Vector3 end = OnGround(tp) + dive * (gt + 34f * S);
            end.y = GroundAt(end) + 1.5f * S;
            // cutBase sits 0.6 × gt back from the target and 0.6 × gt below its position, but
            // never lower than 2 * S above ground. cutFrom lies a further gt + 16 * S back.
            Vector3 cutBase = new Vector3(tp.x, Mathf.Max(GroundAt(tp) + 2f * S, tp.y - gt * 0.6f), tp.z) - dive * (gt * 0.6f);
            ScreenFx.EndFrenzy();
            Sfx.Play(Sfx.Dash, C, 1f, 0.9f);
            VfxKit.SonicBoom(C, (tp - r).normalized, 1.4f, S, groundY);
            VfxKit.CondensationRing(C, (tp - r).normalized, 2f * S, 16f * S);
            calls.Play(KaijuCue.GiganRoar, C, 0.1f);
            TrailOn(0);
            TrailOn(1);
            Vector3 cutFrom = cutBase - dive * (gt + 16f * S);
            // The dive object is refreshed with the possibly new target before the swing. swung
            // starts false and is read each frame below.
            cd.t = t; cd.tp = tp; cd.gt = gt; cd.dive = dive; cd.cutFrom = cutFrom; cd.swung = false;
            run = Fly(r, r + (tp - r) * 0.35f + Vector3.up * (4f * S), cutBase - dive * (gt * 1.5f), end, 0.4f, t, true, cd.Release);
            cutFrom = cd.cutFrom;
            while (run.MoveNext())
            {
                // Once swung is set, both arms are forced every frame into the forward, outward
                // slash pose, with blades rolled 15 degrees outward.
                if (cd.swung)
                {
                    for (int i = 0; i < 2; i++)
                    {
                        float side = i == 0 ? -1f : 1f;
                        armAim[i] = C + (fwd * 2.4f + right * (side * 3.8f) - Vector3.up * 0.8f) * S;
                        armW[i] = 1f;
                        armSnap[i] = 1f;
                        bladeRoll[i] = side * 15f;
                    }
                }
                yield return null;
            }
            StopTrails();
            // The cut line runs from cutFrom to 6 * S short of end, with both ends dropped to the
            // ground.
            Vector3 lineA = OnGround(cutFrom);
            Vector3 lineB = OnGround(end - dive * (6f * S));
            CutLine(lineA, lineB, 0.04f);
            Vector3 land = Root;
            cd.land = land; cd.lineA = lineA; cd.lineB = lineB; cd.moved = 0f;
            run = Over(0.45f, delegate(float w, float e)
            {
                Vector3 prev = pos;
                // The horizontal offset from hang blends from the landing point toward end and
                // reaches it once e * 4 hits 1. Height climbs from 0.4 of land.y plus an 8 * S
                // hump to land.y at w = 1.
                Vector3 o = Vector3.Lerp(land - hang, (end + Vector3.up * (14f * S)) - V2(hang.x, hang.z), Mathf.Min(1f, e * 4f));
                pos = new Vector3(hang.x + o.x, land.y * (0.4f + w * 0.6f) + 8f * S * (1f - w) * (1f - w), hang.z + o.z);
                // He comes out of the dive upright, the legs swinging under him to land.
                pitch = 35f * (1f - w);
                crouch = 0.9f * (1f - w);
                for (int i = 0; i < 2; i++)
                {
                    footW[i] = 1f - w;
                    footAim[i] = Hip(i) + (Vector3.down * 3f + fwd * 1.5f) * S;
                }
                // moved adds up the flat distance covered during this recovery.
                cd.moved += Flat(pos - prev).magnitude;
            });
            while (run.MoveNext()) yield return null;
            VfxKit.Furrow(OnGround(pos - dive * (4f * S)), Vector3.up, dive, 9f * S, 1.6f * S);
            lift = 0f;
            ultAir = false;
            ResetFeet();
            ScreenFx.Wash(new Color(0f, 0f, 0f), 0.35f, 0.05f, 0.4f, 0.3f);
            // The crouch eases out over 0.5 s before the eruption runs along the cut line with all
            // prey and the final target.
            run = Over(0.5f, delegate(float w, float e) { crouch = 0.5f * (1f - w); });
            while (run.MoveNext()) yield return null;
            run = Eruption(lineA, lineB, prey, t);
            while (run.MoveNext()) yield return null;
        }
    
        /// <summary>The flat vector (x, 0, z).</summary>
        private static Vector3 V2(float x, float z) => new Vector3(x, 0f, z);
}
}
