/*
 * Two flight attacks run as coroutines, and each returns at once if SetStance does not reach
 * Flight. AerialCollision flies to a launch point, charges and recoils, then rams forward for 1.2
 * s, striking each foe in range once. It homes on the target only until the first giant is hit,
 * and giants are either flung or floored. It then hovers until at least 0.9 s have passed and the
 * flung list is empty, or 4 s are up. Bombardment flies to one end of a line across the target's
 * foot and sweeps along it, then grants an energy share from what the sweep gathered.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class SpaceGodzilla : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        private System.Collections.IEnumerator AerialCollision(UnitRef t)
        {
            lastCollide = Time.time;
            SetStance(Stance.Flight);
            if (stance != Stance.Flight) yield break;
            Vector3 at = Aim(t);
            // Launch point lies 48*S horizontally from the target toward this kaiju's current
            // side, and 20*S above the aim point.
            Vector3 from = at + Flat(pos - at) * 48f * S + Vector3.up * 20f * S;
            for (float e = 0f; e < 2.2f && t.unit != null && !t.Dead; e += Time.deltaTime)
            {
                // Arrival counts as within 6*S, and the approach gives up after 2.2 s or if the
                // target dies.
                if (MoveTo(from, 38f * S, Time.deltaTime, true) < 6f * S) break;
                yield return null;
            }
            if (t.unit == null || t.Dead) yield break;

            // The charge builds: he brakes to a hover, nose up, power gathering on the target.
            var cq = new CollisionScope { owner = this, t = t, at = at };
            yield return Over(1.5f, cq.ChargeTick);

            Vector3 dir = (Aim(t) - C).normalized;
            // A short draw back before the launch.
            cq.dir = dir;
            yield return Over(0.22f, cq.RecoilTick);
            Fx.Ring(C, Fx.Rot(dir, Vector3.up), 1f * S, 14f * S, 0.35f,
                Pal.A(Color.white, 0.8f), true, true);
            Fx3D.Flash(C, SgPal.Psy, 40f * S, 5f, 0.25f);
            ScreenFx.Shake(0.6f, 0.2f);
            // A 0.3 s invulnerability window covers the launch moment.
            invulnUntil = Time.time + 0.3f;
            // These four lists are parallel, so entry i of fv, fg and fa belongs to flung[i], and
            // they must always be appended together as below.
            var flung = new List<UnitRef>();
            var fv = new List<Vector3>();
            var fg = new List<Vector3>();
            var fa = new List<float>();
            // Clearing struck lets each foe be hit at most once per tackle.
            struck.Clear();
            float speed = 100f * S;
            float tackT = 0f;

            // Counts giants hit, and steering toward the target stops after the first one.
            int cleaves = 0;
            while (tackT < 1.2f)
            {
                float dt = Time.deltaTime;
                tackT += dt;
                if (t.unit != null && !t.Dead && cleaves == 0)
                {
                    // Homing turns only part of the way each frame, a fraction of 2*dt, so fast
                    // targets can be overshot.
                    dir = Vector3.Slerp(dir, (Aim(t) - C).normalized, 2f * dt).normalized;
                }
                Vector3 tip = C;
                Vector3 step = dir * (speed * dt);
                pos += new Vector3(step.x, 0f, step.z);
                // Horizontal motion goes into pos and vertical into alt, which is floored at 3*S
                // so a downward dive cannot go below that height.
                alt = altWant = Mathf.Max(3f * S, alt + step.y);
                yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
                poseOwn = true;
                // A level dir gives 78. Straight down gives 78+90=168, clamped to 110, and
                // straight up gives -12, clamped to 30. spasmPitch is added after the clamp.
                pitchAdd = Mathf.Clamp(78f - Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg, 30f, 110f) + spasmPitch;
                psyK = 1f; charge = 1f;
                tailLift = 0f;
                Glyphs.Line(tip, tip - dir * 16f * S, 1.1f * S, Pal.A(SgPal.Psy, 0.35f), 0.2f, true);
                Glyphs.Line(tip, tip - dir * 10f * S, 0.4f * S, Pal.A(Color.white, 0.6f), 0.15f, true);
                for (int i = 0; i < foes.Count; i++)
                {
                    UnitRef u = foes[i];
                    if (u.unit == null || u.Dead || struck.Contains(u)) continue;
                    // Hit radius is the giant's girth, or 1*S for small units, plus 3*S.
                    float rr = (u.Giant ? KaijuOps.Girth(u) : 1f * S) + 3f * S;
                    if ((Aim(u) - C).magnitude > rr) continue;
                    struck.Add(u);
                    Vector3 hit = Vector3.Lerp(C, Aim(u), 0.6f);
                    if (u.Giant)
                    {
                        cleaves++;
                        ForceShare(u, 0.055f);
                        Vector3 v = Flat(dir) * 40f * S + Vector3.up * 16f * S;
                        // A giant is flung only if it is free and Take succeeds, otherwise it is
                        // knocked to the floor.
                        if (Combat.Free(u) && KaijuOps.Take(u))
                        {
                            flung.Add(u); fv.Add(v); fg.Add(Aim(u)); fa.Add(0f);
                        }
                        else KaijuOps.Floor(u, Flat(dir), 20f);
                        Recoil(-dir, 1.4f);
                        // Each giant hit slows the tackle, so 100*S becomes 55*S and then 30.25*S.
                        speed *= 0.55f;
                        dir = (dir + UnityEngine.Random.insideUnitSphere * 0.25f + Vector3.up * 0.15f).normalized;
                        spasmPitch -= 25f; spasmRoll += UnityEngine.Random.Range(-30f, 30f);
                        Fx.Ring(hit, Fx.Rot(dir, Vector3.up), 1f * S, 22f * S, 0.45f,
                            Pal.A(SgPal.Psy, 0.8f), true, true);
                        Fx.Star(hit, 10f * S, Color.white, 0.25f);
                        Fx3D.Flash(hit, SgPal.Psy, 50f * S, 7f, 0.3f);
                        SpaceCrystal.Fragments(hit, -dir, 1.2f * S, 6);
                        ScreenFx.Hitstop(0.14f, 0.04f);
                        ScreenFx.Shake(1.6f, 0.45f);
                    }
                    else Hurt(u, Dmg(500f), dir * 26f + Vector3.up * 12f);
                }
                // Small units near the path are also hit every frame.
                HitSmall(C, 6f * S, 260f, dir * 18f + Vector3.up * 8f, 24);
                StepFlung(flung, fv, fg, fa, dt);
                yield return null;
            }
            Vector3 holdP = P3 + Flat(dir) * 14f * S + Vector3.up * 8f * S;
            float hsec = 0f;
            // Runs at least 0.9 s, keeps stepping flung giants while any remain, and the break
            // below caps it near 4 s.
            while (hsec < 0.9f || flung.Count > 0)
            {
                float dt = Time.deltaTime; hsec += dt;
                if (hsec < 1.6f) MoveTo(holdP, 22f * S, dt, true);
                poseOwn = hsec < 0.9f;
                // The nose wobble fades linearly to zero at 0.9 s, when pose ownership is
                // released.
                pitchAdd = 50f + Mathf.Sin(hsec * 18f) * 6f * (1f - hsec / 0.9f);
                headBusy = true; headLook = C + fwd * 20f * S + right * Mathf.Sin(hsec * 14f) * 6f * S;
                psyK = Mathf.Max(0f, 1f - hsec);
                StepFlung(flung, fv, fg, fa, dt);
                if (hsec > 4f) break;
                yield return null;
            }
            poseOwn = false; tailLift = 0f;
        }

        private System.Collections.IEnumerator Bombardment(UnitRef t)
        {
            calls.Play(KaijuCue.SgodTk, C, 1f, 1f);
            lastBomb = Time.time;
            SetStance(Stance.Flight);
            if (stance != Stance.Flight) yield break;
            Vector3 fromP = Foot(t);
            Vector3 f = Flat(fromP - pos);
            // Points a and b sit 25*S before and past the target's foot along the approach
            // direction, at 0.9 of flight height.
            Vector3 a = fromP - f * 25f * S + Vector3.up * FlyH * 0.9f;
            Vector3 b = fromP + f * 25f * S + Vector3.up * FlyH * 0.9f;
            // Approach ends within 8*S of a, or after 2 s.
            for (float e = 0f; e < 2f && MoveTo(a, 34f * S, Time.deltaTime, true) > 8f * S; e += Time.deltaTime)
            { yield return null; }
            // The run: he sweeps from the fly-in point across the target, raining corona bolts
            // from his shoulders and mouth onto the ground along the line.
            var sweep = new CoronaSweepScope { owner = this, t = t, a = a, b = b, boltT = 0f, share = 0f };
            sweep.key = GetInstanceID() * 16 + 6;
            // The Sweep delegate is created once and cached in sweepStep.
            yield return Over(1.6f, sweep.sweepStep ?? (sweep.sweepStep = sweep.Sweep));
            float share = sweep.share;
            mouthK = 0f;
            // Only giant targets get a share, capped at 0.06 however many bolts landed near them.
            if (t.Giant && t.unit != null && share > 0f) EnergyShare(t, Mathf.Min(0.06f, share));
        }
    }
}
