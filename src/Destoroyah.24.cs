using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Destoroyah : MonoBehaviour, IKaiju, IGiant, IClashRole, IClashSwatter
    {
        #region Pincer strike: a claw swung low, hits once
        IEnumerator PincerStrike(UnitRef t)
        {
            Use("pincer"); Vector3 c = Aim(t); float sideK = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            yield return Over(0.5f, (g, e) => { sideK = Mathf.Lerp(sideK, sideK * -0.15f, g); });
            bool hit = false;
            // The hit flag limits the strike to one landing, at the window's midpoint;
            // clawsPending never drops below zero.
            yield return Over(0.22f, (g, e) => { if (!hit && g > 0.5f) { hit = true; clawsPending = Mathf.Max(0, clawsPending - 1); HandImpact(t, c, 38f, 1f);
                    // Bleed only follows a landed hit.
                    if (Hits.Arm(t, FennoVioConfig.AtkPincerDmg.Value, Harm.Blunt, c, FennoVioConfig.KbPincer.Value, Fwd, 13f)) Bleed(t.bio, 42f); } });
            yield return Over(0.4f, (g, e) => { });
        }
        #endregion

        #region Predator's descent: take off, strike from above or grab, haul up and drop
        IEnumerator PredatorsDescent(UnitRef t)
        {
            Use("descent"); if (WingsCrippled) yield break;                           // crippled wings can't carry the dive
            bool canGrip = t.bio != null;
            if (!aloft) yield return TakeOff();
            if (!Alive(t)) yield break;
            Vector3 c0 = Foot(t);
            yield return Over(1.0f, (g, e) => { Follow(t, Vector3.zero, height, 5f, 96f); });                      // mark
            if (!Alive(t)) yield break;
            float girth = KaijuOps.Girth(t);
            bool soaked = Wins(t);
            if (canGrip)
            {
                // strike down from above the target's head
                Vector3 from = P3, head = Aim(t) + Vector3.up * (girth * 0.8f);
                yield return Over(0.45f, (g, e) =>
                {
                    // Reaches the head once g*2.9 hits 1, about a third of the way in.
                    from = Vector3.Lerp(P3, head, Mathf.Min(1f, g * 2.9f));
                    // Stays 1 until g=0.55, then falls to 0 by g=1.
                    float prog = Mathf.InverseLerp(1f, 0.55f, g);
                    Require(new FlightPath { From = from, Rise = height * 0.6f, To = head, Height = 4f, Progress = prog });
                    // This second path runs 0 to 1 over g 0.55 to 0.9.
                    if (Station > 0.5f) Require(new FlightPath { From = P3, Rise = height * 0.6f, To = Foot(t), Height = 4f, Progress = Mathf.InverseLerp(0.55f, 0.9f, g) });
                });
                if (!soaked) yield return Countered(t, 0.12f);                        // the target wins the clash
                else
                {
                    Share(t, 0.09f);
                    Bleeding.Inflict(t, u, head, Vector3.down, 2f, 5f);
                    ScreenFx.Hitstop(0.1f, 0.04f); Sfx.Cue(KaijuCue.Smack, head, 1f);
                    yield return Over(0.4f, (g, e) => { });
                    yield return DescentBeam(t, 0.09f);
                    yield return Land();
                }
                yield break;
            }
            // grab her, haul her up, and drop her
            Vector3 f0 = P3;
            yield return Over(0.4f, (g, e) => { });
            // Any failure here ends the dive before a grip is taken.
            if (!Alive(t) || !Combat.Free(t) || !KaijuOps.Take(t)) yield break;
            GripStart(t, GripBy.Claws, soaked ? 0.4f : 1f);
            calls.Play(KaijuCue.Takeoff, Chest, 0.5f, 1f);
            Sfx.Cue(KaijuCue.Smack, GripSocket, 0.8f);
            Vector3 g0 = Foot(t);
            float top = 26f * S + girth;
            // 99 can never be reached because g tops out at 1, so a soaked target never breaks
            // free; otherwise she breaks between 45% and 75% of the 1.9 s haul, about 0.86 to 1.43
            // s.
            float struggleAt = soaked ? 99f : UnityEngine.Random.Range(0.45f, 0.75f);      // the point where she breaks free
            bool broke = false;
            IEnumerator haul = Over(1.9f, (g, e) =>
            {
                if (broke) return;
                if (g >= struggleAt) { broke = true; return; }
                Vector3 c = Foot(t), grip = Vector3.Lerp(c, Grip(g0), Mathf.SmoothStep(0f, 1f, g));
                float low = girth * 0.4f;
                // Adds a bow peaking at 30*S mid-haul and zero at both ends.
                float arc = 30f * S * Mathf.Sin(g * Mathf.PI);
                // Four phases: rise from g0.y to top by g=0.5, re-rise from wherever she is over
                // 0.5 to 0.62, drop to low by 0.82, settle to grip.y by 1. With S=1 and girth 2,
                // top is 28 and low is 0.8.
                float lift = g < 0.5f ? Mathf.Lerp(g0.y, top, g / 0.5f)
                    : g < 0.62f ? Mathf.Lerp(Mathf.Max(c.y, g0.y), top, (g - 0.5f) / 0.12f)   // snap tight to her pushing up
                    : g < 0.82f ? Mathf.Lerp(top, low, (g - 0.62f) / (0.82f - 0.62f))
                    : Mathf.Lerp(low, grip.y, (g - 0.82f) / (1f - 0.82f));
                Vector3 folbw = g < 0.62f ? grip : new Vector3(c.x, grip.y, c.z);           // once clamped, she gets pulled straight down
                FootTowards(t, new Vector3(folbw.x, lift + arc, folbw.z), 11f);
                if (g >= 0.62f && Bio != null) LookTo(new Vector3(Bio.position.x, grip.y, Bio.position.z));
                // The flight path completes by g=0.38.
                Require(new FlightPath { From = f0, Rise = height, To = grip, Height = 3f, Progress = Mathf.Clamp01(g / 0.38f) });
            });
            // Stepping the haul by hand lets the loop stop on the frame broke is set instead of
            // running out the full 1.9 s.
            while (haul.MoveNext())
            {
                if (broke) break;
                yield return null;
            }
            if (broke) { GripEnd(Vector3.down * 4f, true, 0.6f); yield return Countered(t, 0.12f); if (!dying && Fighting) { Interrupt(); Knock(-Fwd); } yield break; }
            // Read before GripEnd, so the fallback impact point is where the grip was at release.
            Vector3 dropAt = gripC;
            GripEnd(Vector3.down * 30f, true, 0.7f);                                          // let go and let her fall
            Share(t, 0.09f); Roar(Chest, 1f, false);
            yield return Over(0.5f, (g, e) => { });
            // If she died in the fall, the crush lands on the ground below the release point.
            Vector3 fall = Alive(t) ? Foot(t) : OnGround(dropAt);
            Fx3D.DustBlast(fall, 6f * S * Titans.Smoke); KaijuWorld.Hit(fall, girth * 1.6f, 34f, Vector3.down, Harm.Blunt, Blow.Crush);
            ScreenFx.ShakeAt(Chest, 1.6f, 0.45f);
            yield return DescentBeam(t, 0.09f);
            yield return Land();
        }

        /// <summary>
        /// height here is the parameter, not the field used by the descent.
        /// </summary>
        IEnumerator Pursue(UnitRef t, float standoff, float height, float most)
        {
            // Orbits on the side away from the target, relative to this body's right.
            float side = Vector3.Dot(Right, Flat(Foot(t) - pos)) > 0f ? -1f : 1f;
            IEnumerator chase = Over(most, (g, e) =>
            {
                if (!Alive(t)) return;
                Vector3 pay = Lead(t, 0.6f);
                if (Reached(pay, standoff, height)) return;
                // Progress never exceeds 0.12.
                Require(new FlightPath { From = P3, Rise = height, To = pay, Height = ApproachLift(pay) * 0.5f, Progress = Mathf.Min(0.12f, e / 0.35f),
                    Orbit = standoff, OrbitSide = side });
            });
            while (chase.MoveNext())
            {
                if (!Alive(t)) yield break;
                if (Reached(Lead(t, 0.6f), standoff, height)) yield break;
                yield return null;
            }
        }
        #endregion

        #region Recombine: the scattered bodies come back together as Perfect
        IEnumerator Recombine()
        {
            hive.lastTransform = Time.time;
            hive.Call("recombine", u, 8f, this);     // the whole pooled mass decides to come back as ONE body
            staying = true; Roar(Chest, 0.8f, false);
            Vector3 c = GroundPos;
            var parts = new List<Destoroyah>();
            for (int i = 0; i < hive.members.Count; i++)
            {
                var m = hive.members[i];
                if (m == null || m == this || !m.Living || m.held || Flung.Flying(m.u)) continue;
                m.Interrupt(); m.StartCoroutine(m.Run(m.Converge(this), false)); parts.Add(m);
            }
            // One factor stretches every stage: gather 4.5 s becomes 7.2 s, absorb 1.1 s becomes
            // 1.76 s.
            float hurry = AnyChilled() ? 1.6f : 1f;      // the cold slows the regrowth
            IEnumerator gather = Over(4.5f * hurry, (g, e) => { });
            while (gather.MoveNext())
            {
                bool gathered = true;
                // Null or dead parts never hold up the gather.
                for (int i = 0; i < parts.Count; i++) if (parts[i] != null && parts[i].Living && Hydra.Flat(parts[i].pos, pos) > 6f * S) gathered = false;
                if (gathered) break;
                yield return null;
            }
            if (!Fighting) yield break;              // dead or down already — don't resurrect
            var merged = new List<Destoroyah>();
            float mass = bodyBio;
            for (int i = 0; i < parts.Count; i++)
            {
                var m = parts[i];
                // The merge radius of 30*S is far looser than the 6*S gather check, so parts still
                // count after the gather times out short of the core.
                if (m == null || !m.Living || Hydra.Flat(m.pos, pos) > 30f * S) continue;
                merged.Add(m); mass += m.bodyBio;
            }
            // At least 28 biomass, counting this body's own, and at least one merged part are both
            // required.
            if (mass < 28f || merged.Count == 0)
            {
                Plugin.Log.LogInfo("Destoroyah's recombination was called off (" + mass + " biomass reached the core).");
                hive.rallyUntil = 0f;
                // Every converging part is released, not only those in range.
                for (int i = 0; i < parts.Count; i++) if (parts[i] != null) parts[i].absorbing = false;
                staying = false;
                yield break;
            }
            c = GroundPos;   // recentre where the merging bodies actually gathered
            for (int i = 0; i < merged.Count; i++) { merged[i].absorbing = true; merged[i].absorbInto = this; }   // all the scattered bodies fold into this one together
            absorbSpan = 1.1f * hurry;
            yield return Over(1.1f * hurry, (g, e) => { });
            // Mass is recounted from scratch because parts can die during the absorb wait; those
            // are skipped below.
            float hp = this.hp, energy = this.energy; mass = bodyBio;
            for (int i = 0; i < merged.Count; i++)                  // fold in the HP, reserves, and mass of the bodies that gathered
            {
                var m = merged[i];
                if (m == null || !m.Living) continue;
                hp += m.hp; energy += m.energy; mass += m.bodyBio; m.Vanish();
            }
            this.hp = hp; this.energy = energy;
            Rebuild(DeForm.Perfect, mass);
            // Clamped only after Rebuild, against the max values Rebuild leaves, so the summed HP
            // lands in 1..maxHp and energy in 0..maxEnergy.
            this.hp = Mathf.Clamp(hp, 1f, maxHp); this.energy = Mathf.Clamp(energy, 0f, maxEnergy);
            aloft = false;  KaijuMusic.Moment(u, true);
            invulnUntil = Time.time + 1.5f; growFrom = 0.35f; growDur = 1.6f * hurry;
            emergeT = 0f; massK = 0.8f;             // whole again: low, then rising on its legs
            for (int i = 0; i < 12; i++) Chunks.Emit(ChunkKind.Blood, c + UnityEngine.Random.insideUnitSphere * 4f * S + Vector3.up * (1f * S), (c - (c + UnityEngine.Random.insideUnitSphere * 4f * S)) * 1.5f + Vector3.up * 3f,
                i % 3 == 0 ? DePal.Ichor : DePal.Crimson, DePal.Black, growFromBud * S, 0.12f * S, 1f, 9f, growFromBud, groundY);
            alt = altWant = DpHipY * S * 0.35f;
            yield return Over(2.2f * hurry, (g, e) => { });
            Roar(HeadPos, 1f, true);
            Fx3D.Flash(HeadPos, DePal.EyeGlow, 25f * S, 3f, growFromBud);
            ScreenFx.ShakeAt(Chest, 0.8f, 0.35f);
            wingsGrow = 1f; massK = 0f; ResetFeet(); staying = false; hive.rallyUntil = 0f;
            Plugin.Log.LogInfo("Destoroyah recombined: Perfect Form " + Mathf.RoundToInt(this.hp) + "/" + Mathf.RoundToInt(this.maxHp) + " (" + mass + " biomass).");
        }
        #endregion

        #region Scythe stab
        IEnumerator ScytheStab(UnitRef t)
        {
            // Strikes with claw 1 whenever claw 0 is down, including when both are down.
            int s = !ClawUp(0) || (ClawUp(1) && UnityEngine.Random.value >= 0.5f) ? 1 : 0;  // a broken claw leaves the other to strike
            bool both = UnityEngine.Random.value < 0.35f && ClawUp(0) && ClawUp(1);        // sometimes both intact blades come down at once
            Vector3 c = Aim(t);
            yield return Over(growFromBud, (g, e) => { });
            bool hit = false;
            // Damage is reduced by scythePoints; bleed follows only a landed stab.
            yield return Over(0.16f, (g, e) => { if (!hit && g > 0.5f) { hit = true; if (Hits.Arm(t, ScyTipDmg - scythePoints, Harm.Pierce, c, ScyKb, Fwd, ScyLift, Blow.Wheel)) Bleed(t.bio, ScyBld); } });
            yield return Over(0.25f, (g, e) => { });
        }
        #endregion

    }
}
