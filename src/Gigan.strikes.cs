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
            IEnumerator run;
            lastDash = Time.time;
            headBusy = true;
            // 35% one dash, about 39% two, about 26% three.
            int dashes = Random.value < 0.35f ? 1 : Random.value < 0.6f ? 2 : 3;
            for (int k = 0; k < dashes; k++)
            {
                if (t.unit == null || t.Dead) break;
                run = DashOnce(t, k == 0);
                while (run.MoveNext()) yield return null;
                // 15% chance to end the chain early. It is never rolled after the last dash.
                if (k < dashes - 1 && Random.value < 0.15f) break;
            }
            sailWant = 0f;
            run = Over(0.6f, delegate(float w, float e)
            {
                mood = Mathf.MoveTowards(mood, 0.4f, 2f * Time.deltaTime);
            });
            while (run.MoveNext()) yield return null;
            if (Random.value < 0.5f && t.unit != null)
            {
                run = Laugh(0.9f, Aim(t));
                while (run.MoveNext()) yield return null;
            }
        }

        private IEnumerator DashOnce(UnitRef t, bool first)
        {
            // The first dash winds up longer than the chained ones.
            IEnumerator run = Over(first ? 0.6f : 0.35f, delegate(float w, float e)
            {
                turn(Flat(Foot(t) - pos), 160f * S, Time.deltaTime);
                headWant = Aim(t) + Vector3.down * (10f * S);
                sailWant = 55f * Mathf.Deg2Rad;
            });
            while (run.MoveNext()) yield return null;
            roarK = 0f;
            if (t.unit == null || t.Dead) yield break;
            Vector3 start = pos;
            Vector3 dir = Flat(Foot(t) - pos);
            // Twice the flat distance plus an overshoot. A non-titan 30 units away with S = 1
            // gives 2 * (30 + 14) = 88.
            float len = 2f * (Hydra.Flat(Foot(t), pos) + (IsTitan(t) ? KaijuOps.Girth(t) + 12f * S : 14f * S));
            Vector3 end = start + dir * len;
            // Shortens the dash by 15% per try until the end point is standable, at most 8 times
            // (0.85^8 is about 0.27 of the first length). If all tries fail, the last end point is
            // kept.
            for (int k = 0; k < 8 && !KaijuTerrain.Standable(end, GroundAt(end), S); k++)
                end = start + dir * (len *= 0.85f);
            bool titan = IsTitan(t);
            // A non-titan target always counts as won.
            bool wins = !titan || Wins(t);
            if (titan && !wins) Sidestep(t, dir);
            VfxKit.SonicBoom(C, dir, 1.2f, S, groundY);
            Sfx.Cue(KaijuCue.KaijuDash, C);
            Fx.Ring(C, Fx.Rot(dir, Vector3.up), 1f * S, 14f * S, 0.3f, Pal.A(Color.white, 0.8f), true, true);
            Fx.Ring(C, Fx.Rot(dir, Vector3.up), 0.5f * S, 9f * S, 0.25f, Pal.A(GiPal.Crimson, 0.8f), true, false);
            Fx3D.DustBlast(OnGround(pos), 3.4f * S * Titans.Smoke);
            ScreenFx.Shake(0.9f, 0.2f);
            ScreenFx.Frenzy(C + dir * (20f * S), 0.5f);
            striking = true;
            dashing = true;
            invulnUntil = Time.time + 0.5f;
            // Each foe can be hit hard at most once per dash.
            struck.Clear();
            TrailOn(0);
            TrailOn(1);
            // Covers the path at 110 * S per second, never faster than 0.18 s. 88 units at S = 1
            // takes 0.8 s.
            float travel = Mathf.Max(0.18f, len / (110f * S));
            float fly = 3.2f * S;
            int ghosts = 0;
            run = Over(travel, delegate(float k, float e)
            {
                Vector3 p = Vector3.Lerp(start, end, k);
                p.y = GroundAt(p) + fly;
                pos = p;
                body.localRotation = Quaternion.Euler(Mathf.Sin(e * Mathf.PI * 2f) * 2.6f, 0f, 0f);
                femurR = 8f * Mathf.Deg2Rad;
                tibiaR = 5f * Mathf.Deg2Rad;
                femurL = 170f * Mathf.Deg2Rad;
                tibiaL = 4f * Mathf.Deg2Rad;
                TrailFrom(0, k, arc(e, 0), 1.72f);
                TrailFrom(1, k, arc(e, 1), -1.72f);
                if (ghosts < 10)
                {
                    // Ten smoke ghosts at each 10% of the path. At most one is spawned per frame,
                    // and each is placed at its own due point, so late ones still line up on the
                    // path.
                    float due = (ghosts + 1) / 10f;
                    if (k >= due)
                    {
                        Fx3D.Smoke(Vector3.Lerp(start, end, due) + Vector3.up * fly, 4.4f * S * Titans.Smoke, 0.9f, 0.30f,
                            Vector3.up * (2.2f * S), 0.6f, 0.38f);
                        ghosts++;
                    }
                }
                arma += 250f * Mathf.Deg2Rad * Time.deltaTime;
                armb = 8f * Mathf.Deg2Rad;
                armc = 12f * Mathf.Deg2Rad;
                foreach (UnitRef o in KaijuOps.Enemies(0))
                {
                    if (struck.Contains(o) || !o.Giant) continue;
                    Vector3 af = Aim(o) - C;
                    if (af.magnitude > 4f * S + KaijuOps.Girth(o) * 0.6f) continue;
                    // Only a hard hit marks the foe as struck. A soft contact stays open to the
                    // checks on later frames of the same dash.
                    bool hard = wins || Flat(C, Foot(o)) > Hydra.Flat(Foot(o), Blade(1));
                    if (hard) struck.Add(o);
                    KaijuOps.StrikeFoe(o, Dmg(320f), fwd * (4f * S));
                    // A lost clash pushes this body on and chips it, and skips the main damage.
                    if (!wins)
                    {
                        pos += dir * (1.5f * S);
                        Chip(22f);
                        continue;
                    }
                    o.unit.Hurt(Dmg(1120f), Aim(o) - C);
                    Chip(15f);
                    if (!hard)
                    {
                        Bump(o, 320f, (Flat(Foot(o) - C) + Vector3.up * 0.34f).normalized * (118f * S));
                        Fx.Ring(OnGround(Aim(o)), Vector3.up, 0.3f * S, 5.5f * S, 0.3f, Pal.A(GiPal.Crimson, 0.9f), true, false);
                        Fx.Ring(OnGround(Aim(o)), Vector3.up, 0f, 3.2f * S, 0.26f, Pal.A(Color.white, 0.95f), true, false);
                        Fx.Star(Aim(o), 4.5f * S, Pal.A(Color.white, 0.95f), 0.34f);
                        VfxKit.Cloud(Aim(o), 1.8f * S, CloudStyle.Run, new Color(1f, 0.68f, 1f, 0.45f));
                        Fellers.Blown(o, OnGround(C), f.THump);
                        TackleVfx(o);
                        Sfx.Play(Sfx.Impact, Aim(o), 0.7f, 1.4f);
                    }
                }
            });
            while (run.MoveNext()) yield return null;
            // dashing ends with the travel, but striking stays on through the coast and the line
            // cuts.
            dashing = false;
            StopTrails();
            Fx.Line(start + Vector3.up * (6f * S), end + Vector3.up * (6f * S), 0.2f * S, Pal.A(Color.white, 0.9f), 0.35f, true);
            float moved = 0f;
            run = Over(0.4f, delegate(float w, float e)
            {
                Vector3 prev = pos;
                pos += fwd * (200f * S * Time.deltaTime);
                // q is the distance past the dash end as a fraction of 110 * S, clamped to 1. At
                // 200 * S per second for 0.4 s the overrun is about 80 * S, so q rises to about
                // 0.73 and the body lifts as it coasts.
                float q = Mathf.Clamp01((pos - end).magnitude / (110f * S));
                bool dug = KaijuTerrain.Dug(pos);
                // Dug ground uses the stored groundY rather than sampling the terrain.
                pos.y = (dug ? groundY : GroundAt(pos)) + (16f * S + KaijuTerrain.Lift(pos, S)) * q;
                moved += Flat(pos - prev).magnitude;
                turn(Flat(Foot(t) - pos), 60f * S, Time.deltaTime);
            });
            while (run.MoveNext()) yield return null;
            lift = 0f;
            pitch = 0f;
            for (int i = 0; i < 2; i++) footW[i] = 0f;
            ResetFeet();
            VfxKit.Furrow(OnGround(pos - dir * (5f * S)), Vector3.up, dir, 7f * S, 1.4f * S);
            yield return null;
            // A titan target is passed to the cuts only when the dash won.
            run = LineCuts(start, end, dir, titan && wins ? t : null, false);
            while (run.MoveNext()) yield return null;
            striking = false;
        }

        // ================= KNOCKDOWN =================

        private IEnumerator Down(Vector3 away, float lie)
        {
            calls.Play(KaijuCue.GiganPain, C, 1f, 1f);
            // downT covers the lying time plus 2 s for the fall and the recovery, and is cleared
            // only at the end.
            downT = lie + 2f;
            striking = false;
            headBusy = true;
            sailWant = 0f;
            float speed = 11f * S;
            IEnumerator run = Over(0.55f, delegate(float w, float e)
            {
                feel += Vector3.down * (Mathf.Max(0f, 30f - feel.y) * Time.deltaTime);
                pos += V2(fwd.x, fwd.z) * (speed * Time.deltaTime);
                // Slows at 32 * S per second but never below 2 * S. From 11 * S it reaches the
                // floor after about 0.28 s.
                speed = Mathf.Max(2f * S, speed - 32f * S * Time.deltaTime);
                // Caps how far feel can rise. The cap is 11 * S until w nears 0.57 (36 degrees
                // over 1.1) and falls to zero at about w = 0.95.
                float land = 11f * S * Mathf.Max(0f, 1f - (w - (36f * Mathf.Deg2Rad) / 1.1f) / 0.38f);
                feel.y = Mathf.Min(feel.y, land);
            });
            while (run.MoveNext()) yield return null;
            Thud(C - fwd * (3f * S), 3.4f);
            Fx3D.DustBlast(OnGround(C), 6f * S * Titans.Smoke);
            Fx3D.Sparks(C, Vector3.up, ThighL, 10, Color.white, GiPal.CrimsonHot, 0.05f);
            ScreenFx.Shake(2f, 0.5f);
            float slide = 0f;
            run = Over(0.6f, delegate(float w, float e)
            {
                Vector3 p = pos;
                p.y = (groundY = GroundAt(pos));
                pos = p;
                // Keeps 2% of bank per second whatever the frame rate.
                bank *= Mathf.Pow(0.02f, Time.deltaTime);
                float prev = slide;
                slide = 36f * Mathf.Deg2Rad * KaijuGlide.SmoothStep(e / 0.6f);
                // Moves by the change in slide, so the total slide is 36 * S times the final
                // angle: about 22.6 * S if it reaches 36 degrees.
                pos += V2(fwd.x, fwd.z) * (36f * S * (slide - prev));
            });
            while (run.MoveNext()) yield return null;
            run = Wait(lie);
            while (run.MoveNext()) yield return null;
            run = Over(0.8f, delegate(float w, float e)
            {
                Vector3 p = pos;
                p.y = (groundY = GroundAt(pos));
                pos = p;
                float q = KaijuGlide.Bounce(e / 0.8f);
                body.localRotation = Quaternion.Euler(Mathf.Lerp(36f, 1.4f, q), 0f, 0f);
                bank *= Mathf.Pow(0.02f, Time.deltaTime);
                femurR = Mathf.Max(0f, femurR - 9f * Mathf.Deg2Rad * Time.deltaTime);
                femurL = Mathf.Max(0f, femurL - 9f * Mathf.Deg2Rad * Time.deltaTime);
                tibiaR = 20f * Mathf.Deg2Rad * (1f - q * 0.5f);
                tibiaL = 20f * Mathf.Deg2Rad * (1f - q * 0.5f);
                arma *= Mathf.Pow(0.05f, Time.deltaTime);
                federate(Time.deltaTime);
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
            Vector3 at = Aim(t);
            if (t.Giant) Titans.Warn(t, u, VisorPos);
            int key = GetInstanceID() * ShinR + 3;
            IEnumerator run = Over(1.1f, delegate(float w, float e)
            {
                Vector3 a = Aim(t);
                // Pulls the head back along the target-to-visor line, from 48 * S down to 24 * S.
                headWant = a + (VisorPos - a).normalized * (Mathf.Lerp(48f, 24f, w) * S);
                mood = Mathf.MoveTowards(mood, isEasy ? 0.3f : 1f, (isEasy ? 0.7f : 2.4f) * Time.deltaTime);
                visorK = w * w;
                if (Titans.Column(t))
                {
                    Vector3 axis = Flat(C - a);
                    Vector3 fwdAt = Vector3.Lerp(axis, Mathf.Sign(Vector3.SignedAngle(axis, fwd, Vector3.up)) * Vector3.Cross(axis, Vector3.up), f.ColumnCut);
                    Vector3 visorAt = Quaternion.AngleAxis(12f, Vector3.up) * (fwdAt.normalized * (2.35f * S)) + right * (0.034f * S) + Vector3.up * (0.618f * S);
                    headWant = (visorAt - (headTr != null ? headTr.TransformPoint(head) : C)) * KaijuOps.Scl + headWant;
                }
            });
            while (run.MoveNext()) yield return null;
            // A target lost during the charge cancels the beam before it fires.
            if (t.unit == null || t.Dead) yield break;
            UnitRef evader = t.Giant ? Titans.Evader(t) : null;
            // TurnBeam is only asked when there is no evader and the target has a levi. If it
            // returns false, the beam goes ahead as normal.
            AioLeviAttack turner = evader == null && t.levi != null && t.levi.TurnBeam(u, VisorPos) ? t.levi : null;
            Fx.Star(VisorPos, 6f * S, GiPal.CrimsonHot, 0.14f);
            Fx3D.Flash(VisorPos, GiPal.Crimson, 30f * S, 6f, 0.15f);
            ScreenFx.Hitstop(0.06f, 0.05f);
            bool split = false;
            // struckAt is where the target was aimed at before the 1.1 s charge. Branches,
            // lightning and the splash below are measured from that spot, not from where the
            // target is now.
            Vector3 struckAt = at;
            Vector3[] ends = new Vector3[8];
            float[] boomAt = new float[8];
            run = Over(0.7f, delegate(float w, float e)
            {
                UnitRef c = Titans.Find(t);
                if (turner != null)
                {
                    headWant = Aim(t);
                    visorK = 1f - w * 0.4f;
                    if (!split && turner.TurnedBack)
                    {
                        split = true;
                        VfxKit.Explosion(C, 1.6f * S, BlastKind.Crimson, Vector3.zero);
                        Fx3D.Flash(VisorPos, GiPal.CrimsonHot, 26f * S, 3.2f, 0.18f);
                        Sfx.Cue(KaijuCue.GiganCharge, C, 0.7f, 1.2f, 0.1f);
                        ScreenFx.Hitstop(0.06f, 0.06f);
                        LoseShare(0.06f);
                    }
                    // A turned beam deals no branch damage at all. The split effect fires only
                    // once, the first frame TurnedBack is seen.
                    return;
                }
                if (c == null) return;
                Vector3 a = Aim(t);
                headWant = a;
                visorK = 1f - w * 0.4f;
                if (evader != null)
                {
                    // The evader takes the lightning only once per beam.
                    if (!struck.Contains(evader))
                    {
                        ScreenFx.Hitstop(0.05f, 0.12f);
                        Hydra.Lightning(new[] { struckAt, V3(c) + Vector3.up * (26f * S), VisorPos }, 7.2f * S, IF, C);
                        KaijuOps.Flick(evader);
                        Sfx.Provoked(evader.levi);
                        ShareMax(evader, 0.07f);
                        ReelThem(evader, Flat(Foot(evader) - pos));
                        StartCoroutine(Smoking(evader, 5f));
                        struck.Add(evader);
                    }
                }
                else
                {
                    // The struck set is emptied every frame here, so it only keeps two branches
                    // from hitting the same foe in one frame. The same foe can be hit again on a
                    // later frame.
                    struck.Clear();
                    for (int j = 0; j < 8; j++)
                    {
                        // Branch j starts at w = 0.04 + 0.045 * j, so branch 7 waits until 0.355.
                        // Later branches always start later, so the first one not yet due ends the
                        // loop.
                        float delay = 0.04f + j * 0.045f;
                        if (w < delay) break;
                        float boomK = Ask(Mathf.Min(1f, (w - delay) * 5f), 0.1f);
                        // Branch slot is 0, 2, 3 or 6, plus one half, times 45 degrees: branches 0
                        // and 5 fire at 22.5, branches 1 to 3 at 112.5, branch 4 at 157.5, and
                        // branches 6 and 7 at 292.5, so several branches share a direction.
                        float angle = (((j == 0 || j == 5) ? 0f : j < 4 ? 2f : j < 6 ? 3f : 6f) + 0.5f) * 2f * Mathf.PI / 8f;
                        Vector3 far = V3(c) + Vector3.up * (1.2f * S) + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * ((8f + boomK * (60f * S)) + (GroundAt(C + (ends[j] - C) * boomK) - groundY));
                        // boomAt works as a once-per-branch flag. ends[j] keeps the endpoint from
                        // the branch's first frame, and the lines, blasts and smoke are drawn only
                        // then.
                        if (boomAt[j] == 0f)
                        {
                            boomAt[j] = 1f;
                            ends[j] = far;
                            Fx.Line(struckAt, far, 0.24f * S, GiPal.Crimson, 0.22f);
                            Fx.Line(struckAt, far, 0.11f * S, GiPal.CrimsonHot, 0.22f, false);
                            if (j % 2 == 0) VfxKit.Explosion(OnGround(Vector3.Lerp(struckAt, far, (j + 2f) / 8f)), 2f * S, BlastKind.Crimson, (far - struckAt).normalized);
                            else Fx3D.DustBlast(OnGround(Vector3.Lerp(struckAt, far, (j + 2f) / 8f)), 2.4f * S * Titans.Smoke);
                            Fx3D.SmokeTrail(struckAt, far + Vector3.up * (1f * S), 4f * S * Titans.Smoke, 10, 0.5f, Vector3.up * (3f * S), 1.2f, 0.7f);
                        }
                        foreach (UnitRef o in KaijuOps.Enemies(0))
                        {
                            if (struck.Contains(o) || !o.Giant || Hydra.Flat(Aim(o), struckAt, far) >= 4f * S + KaijuOps.Girth(o) * 0.4f) continue;
                            struck.Add(o);
                            KaijuOps.StrikeFoe(o, Dmg(300f), (Aim(o) - pos).normalized * (62f * S));
                            Fx.Ring(OnGround(Aim(o)), Vector3.up, 0.25f * S, 5f * S, 0.3f, Pal.A(GiPal.Crimson, 0.9f), true, false);
                            Fx.Ring(OnGround(Aim(o)), Vector3.up, 0f, 3f * S, 0.26f, Pal.A(Color.white, 0.95f), true, false);
                            Fx3D.DustBlast(OnGround(Aim(o)), 3f * S * Titans.Smoke);
                            Fellers.Blown(o, OnGround(C), f.THump);
                        }
                    }
                    Titans.OnHit(t, G, u);
                }
            });
            while (run.MoveNext()) yield return null;
            visorK = 0.3f;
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
                foreach (UnitRef o in foes)
                {
                    // Splash of 220 reaches other giants within 12 * S of struckAt.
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
            Vector3 fwdV = Flat(r - tp);
            // Starts 48 * S above the ground at the root, raised by however far the target stands
            // above its ground. It is then pushed 6 * S along r - tp, away from the target.
            Vector3 start = new Vector3(r.x, GroundAt(r) + 48f * S + Mathf.Max(0f, tp.y - GroundAt(tp)), r.z) + fwdV * (6f * S);
            Launch(r, Vector3.up);
            calls.Play(KaijuCue.GiganRoar, C, 0.1f);
            IEnumerator run = Fly(r, r + Vector3.up * (10f * S), start - Vector3.up * (12f * S), start, 0.5f, t);
            while (run.MoveNext()) yield return null;
            ScreenFx.EndFrenzy();
            ScreenFx.Hitstop(0.8f, 0.32f);
            ScreenFx.Wash(new Color(0.02f, 0f, 0.01f), 0.62f, 0.15f, 1.3f, 0.6f);
            ScreenFx.Frenzy(start, 1.1f);
            Vector3 hang = Root;
            run = Over(0.95f, delegate(float w, float e)
            {
                Vector3 o = Vector3.Slerp(r - hang, V2(start.x, start.z) - V2(hang.x, hang.z), w);
                // Height eases in with w cubed, so the rise is slow at first and fast at the end.
                pos = new Vector3(hang.x + o.x, Mathf.Lerp(hang.y, start.y, Pow(w, 3f)), hang.z + o.z);
                body.localRotation = Quaternion.Euler(Mathf.Lerp(-14f, 2.6f, w), 0f, 0f);
                femurR = 32f * Mathf.Deg2Rad;
                tibiaR = 26f * Mathf.Deg2Rad;
                femurL = 190f * Mathf.Deg2Rad;
                tibiaL = 20f * Mathf.Deg2Rad;
                turn(Flat(t.unit != null ? Where(t) - start : r - hang), 600f * S * Titans.TurnRate, Time.deltaTime);
            });
            while (run.MoveNext()) yield return null;
            // A target lost in the hang is replaced from prey. If none is found, the dive is
            // skipped.
            if (t.unit == null || t.Dead) t = PickPrey(prey, 0);
            if (t == null) yield break;
            tp = Where(t);
            float gt = Size(t);
            r = Root;
            Vector3 dive = Flat(tp - r);
            // Lands past the target by its size plus 34 * S.
            Vector3 end = OnGround(tp) + dive * (gt + 34f * S);
            end.y = GroundAt(end) + 1.5f * S;
            // Cut base sits no lower than 2 * S above ground, 0.6 * size below the target and 0.6
            // * size behind it.
            Vector3 cutBase = new Vector3(tp.x, Mathf.Max(GroundAt(tp) + 2f * S, tp.y - gt * 0.6f), tp.z) - dive * (gt * 0.6f);
            ScreenFx.EndFrenzy();
            Sfx.Play(Sfx.Dash, C, 1f, 0.9f);
            VfxKit.SonicBoom(C, (tp - r).normalized, 1.4f, S, groundY);
            VfxKit.CondensationRing(C, (tp - r).normalized, 2f * S, 16f * S);
            calls.Play(KaijuCue.GiganRoar, C, 0.1f);
            TrailOn(0);
            TrailOn(1);
            bool swung = false;
            Vector3 cutFrom = cutBase - dive * (gt + 16f * S);
            Vector3 cutTo = default(Vector3);
            run = Fly(r, r + (tp - r) * 0.35f + Vector3.up * (4f * S), cutBase - dive * (gt * 1.5f), end, 0.4f, t, true, delegate(float k, float e)
            {
                // cutTo trails behind the path by 5 * size plus up to 22 * S, so the hit segment
                // reaches well behind the body.
                cutTo = Vector3.Lerp(V2(cutFrom.x, cutFrom.z), V2(end.x, end.z), k) - dive * (gt * 5f + 22f * S * k);
                Crouch(0.5f);
                foreach (UnitRef o in KaijuOps.Enemies(0))
                {
                    if (o.unit == null || !Flat(Aim(o) - C, dive) || !Hydra.Hit(Aim(o), cutFrom, cutTo, 5f * S + KaijuOps.Girth(o) * 0.4f)) continue;
                    KaijuOps.StrikeFoe(o, Dmg(420f), SlamTo(o.Head - C, gt) * (55f * S));
                }
            });
            while (run.MoveNext())
            {
                if (swung)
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
            Vector3 lineA = OnGround(cutFrom);
            // The cut line stops 6 * S short of the landing point. Eruption reuses the same ends.
            Vector3 lineB = OnGround(end - dive * (6f * S));
            CutLine(lineA, lineB, 0.04f);
            Vector3 land = Root;
            float moved = 0f;
            run = Over(0.45f, delegate(float w, float e)
            {
                Vector3 prev = pos;
                Vector3 o = Vector3.Lerp(land - hang, (end + Vector3.up * (14f * S)) - V2(hang.x, hang.z), Mathf.Min(1f, e * 4f));
                // Height starts at 0.4 * land.y + 8 * S and settles to land.y at w = 1.
                pos = new Vector3(hang.x + o.x, land.y * (0.4f + w * 0.6f) + 8f * S * (1f - w) * (1f - w), hang.z + o.z);
                body.localRotation = Quaternion.Euler(2.6f * (1f - w), 0f, 0f);
                femurR = femurL = hipSpread = 36f * Mathf.Deg2Rad * (1f - w);
                tibiaR = tibiaL = 30f * Mathf.Deg2Rad * Ask(1f - w, 0.2f);
                moved += Flat(pos - prev).magnitude;
            });
            while (run.MoveNext()) yield return null;
            VfxKit.Furrow(OnGround(pos - dive * (4f * S)), Vector3.up, dive, 9f * S, 1.6f * S);
            lift = 0f;
            ultAir = false;
            ResetFeet();
            ScreenFx.Wash(new Color(0f, 0f, 0f), 0.35f, 0.05f, 0.4f, 0.3f);
            run = Over(0.5f, delegate(float w, float e) { calls.Crouch(0.5f); });
            while (run.MoveNext()) yield return null;
            run = Eruption(lineA, lineB, prey, t);
            while (run.MoveNext()) yield return null;
        }
    }
}
