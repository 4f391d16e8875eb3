/*
 * Holds Destoroyah's coroutine moves: two quick strikes, a dive from the air, a circling pursuit,
 * and the recombination of scattered bodies into one Perfect form. Each move steps sub-coroutines
 * such as Staged, Over, TakeOff and Land by hand in a for loop and yields null per step, so the
 * whole move runs inside one coroutine. PredatorsDescent fills an AirGrab object field by field
 * before each Over phase that reads it. Recombine works through the shared hive: it sends members
 * to Converge, waits for them to gather, then folds their hp, energy and biomass into this body
 * and calls Rebuild.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Destoroyah : MonoBehaviour, IKaiju, IGiant, IClashRole, IClashSwatter
    {
        #region Pincer strike: the tail's pincer brought up and down on the target, hits once
        /// <summary>
        /// Issues the hit through TailReverse first, then waits out the Staged timing; anything
        /// Staged yields is discarded.
        /// </summary>
        IEnumerator PincerStrike(UnitRef t)
        {
            Use("pincer");
            TailReverse(t);
            for (var sub = Staged(0.5f, 0.22f, 0.4f); sub.MoveNext();) yield return null;
        }
        #endregion

        #region Predator's descent: take off, strike from above or grab, haul up and drop
        IEnumerator PredatorsDescent(UnitRef t)
        {
            Use("descent"); if (WingsCrippled) yield break;                           // crippled wings can't carry the dive
            // Only a non-null t.bio takes the pounce branch below; a null bio takes the grab, haul
            // and drop branch.
            bool canGrip = t.bio != null;
            // Takes off only when not already aloft.
            if (!aloft) for (var sub = TakeOff(); sub.MoveNext();) yield return null;
            if (!Alive(t)) yield break;
            // grab carries state across the phases: c0 here, then girth, f0, g0, top, struggleAt
            // and dropAt, each set before the Over call that uses it.
            var grab = new AirGrab { c0 = Foot(t), t = t, owner = this };
            for (var sub = Over(1.0f, grab.Approach); sub.MoveNext();) yield return null;                      // mark
            if (!Alive(t)) yield break;
            float girth = KaijuOps.Girth(t);
            grab.girth = girth;
            // The clash result decides both branches: a pounce lands only when soaked; in the haul
            // it weakens the grip to 0.4 and stops the target from breaking free.
            bool soaked = Wins(t);
            if (canGrip)
            {
                // strike down from above the target's head
                var pounce = new AirPounce { from = P3, head = Aim(t) + Vector3.up * (girth * 0.8f), grab = grab };
                for (var sub = Over(0.45f, pounce.Pounce); sub.MoveNext();) yield return null;
                if (!soaked) for (var sub = Countered(t, 0.12f); sub.MoveNext();) yield return null;                        // the target wins the clash
                else
                {
                    Share(t, 0.09f);
                    Bleeding.Inflict(t, u, pounce.head, Vector3.down, 2f, 5f);
                    ScreenFx.Hitstop(0.1f, 0.04f); Sfx.Cue(KaijuCue.Smack, pounce.head, 1f);
                    for (var sub = Over(0.4f, grab.Climb); sub.MoveNext();) yield return null;
                    for (var sub = DescentBeam(t, 0.09f); sub.MoveNext();) yield return null;
                    for (var sub = Land(); sub.MoveNext();) yield return null;
                }
                yield break;
            }
            // grab her, haul her up, and drop her
            grab.f0 = P3;
            for (var sub = Over(0.4f, grab.Dive); sub.MoveNext();) yield return null;
            // Bails before GripStart, so there is no grip to release on this exit.
            if (!Alive(t) || !Combat.Free(t) || !KaijuOps.Take(t)) yield break;
            GripStart(t, GripBy.Claws, soaked ? 0.4f : 1f);
            calls.Play(KaijuCue.Takeoff, Chest, 0.5f, 1f);
            Sfx.Cue(KaijuCue.Smack, GripSocket, 0.8f);
            grab.g0 = Foot(t);
            // Haul ceiling is 26 * S above girth; with S = 1 and girth 10, that is 36.
            grab.top = 26f * S + girth;
            // 99 can never be reached because q tops out at 1, so a soaked target never breaks
            // free; otherwise she breaks between 45% and 75% of the 1.9 s haul, about 0.86 to 1.43
            // s.
            grab.struggleAt = soaked ? 99f : UnityEngine.Random.Range(0.45f, 0.75f);      // the point where she breaks free
            // Stepping the haul by hand lets the loop stop on the very frame grab.broke is set,
            // abandoning the rest of the lift.
            IEnumerator haul = Over(1.9f, grab.Lift);
            while (haul.MoveNext())
            {
                if (grab.broke) break;
                yield return null;
            }
            // On a break-free, lets go with a light downward push, plays the counter, and, if
            // still fighting, interrupts and knocks back against its own forward.
            if (grab.broke) { GripEnd(Vector3.down * 4f, true, 0.6f); for (var sub = Countered(t, 0.12f); sub.MoveNext();) yield return null; if (!dying && Fighting) { Interrupt(); Knock(-Fwd); } yield break; }
            // Read from gripC while the grip is still held, then stored on grab for the Release
            // phase.
            Vector3 dropAt = gripC;
            grab.dropAt = dropAt;
            GripEnd(Vector3.down * 30f, true, 0.7f);                                          // let go and let her fall
            Share(t, 0.09f); Roar(Chest, 1f, false);
            for (var sub = Over(0.5f, grab.Release); sub.MoveNext();) yield return null;
            // If the target died in the fall, the impact lands on the ground under the drop point
            // instead.
            Vector3 fall = Alive(t) ? Foot(t) : OnGround(dropAt);
            Fx3D.DustBlast(fall, 6f * S * Titans.Smoke); KaijuWorld.Hit(fall, girth * 1.6f, 34f, Vector3.down, Harm.Blunt, Blow.Crush);
            ScreenFx.ShakeAt(Chest, 1.6f, 0.45f);
            for (var sub = DescentBeam(t, 0.09f); sub.MoveNext();) yield return null;
            for (var sub = Land(); sub.MoveNext();) yield return null;
        }

        /// <summary>
        /// Ends early once the lead point 0.6 ahead of the target is within reach, or when the
        /// target dies; otherwise it runs the full `most` seconds and reports nothing, so callers
        /// must check the outcome themselves.
        /// </summary>
        IEnumerator Pursue(UnitRef t, float standoff, float height, float most)
        {
            // Circles in on the side away from the target, relative to this body's right.
            float side = Vector3.Dot(Right, Flat(Foot(t) - pos)) > 0f ? -1f : 1f;
            var circle = new Circling { t = t, owner = this, side = side, standoff = standoff, height = height };
            IEnumerator chase = Over(most, circle.Circle);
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
                // Skips null members, this body, the dead, members being held, and members being
                // flung.
                if (m == null || m == this || !m.Living || m.held || Flung.Flying(m.u)) continue;
                m.Interrupt(); m.StartCoroutine(m.Run(m.Converge(this), false)); parts.Add(m);
            }
            // Stretches every phase below: the 4.5 s gather becomes 7.2 s when chilled.
            float hurry = AnyChilled() ? 1.6f : 1f;      // the cold slows the regrowth
            IEnumerator gather = Over(4.5f * hurry, (g, e) => { });
            while (gather.MoveNext())
            {
                bool gathered = true;
                // Gathering ends once every living part is within 6 * S flat distance; null or
                // dead parts never block it.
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
                // The 30 * S merge range is wider than the 6 * S gather range, so parts still on
                // their way when the gather timed out can still merge.
                if (m == null || !m.Living || Hydra.Flat(m.pos, pos) > 30f * S) continue;
                merged.Add(m); mass += m.bodyBio;
            }
            // The total includes this body's own biomass: 20 here plus 6 from one part gives 26,
            // under 28, and the merge is called off.
            if (mass < 28f || merged.Count == 0)
            {
                Plugin.Log.LogInfo("Destoroyah's recombination was called off (" + mass + " biomass reached the core).");
                hive.rallyUntil = 0f;
                // Clears absorbing on every summoned part, not only the ones that were in range.
                for (int i = 0; i < parts.Count; i++) if (parts[i] != null) parts[i].absorbing = false;
                staying = false;
                yield break;
            }
            c = GroundPos;   // recentre where the merging bodies actually gathered
            for (int i = 0; i < merged.Count; i++) { merged[i].absorbing = true; merged[i].absorbInto = this; }   // all the scattered bodies fold into this one together
            absorbSpan = 1.1f * hurry;
            for (var sub = Over(1.1f * hurry, (g, e) => { }); sub.MoveNext();) yield return null;
            // Recounts from this body alone, so a part that died during the absorb window adds no
            // hp, energy or mass.
            float hp = this.hp, energy = this.energy; mass = bodyBio;
            for (int i = 0; i < merged.Count; i++)                  // fold in the HP, reserves, and mass of the bodies that gathered
            {
                var m = merged[i];
                if (m == null || !m.Living) continue;
                hp += m.hp; energy += m.energy; mass += m.bodyBio; m.Vanish();
            }
            this.hp = hp; this.energy = energy;
            Rebuild(DeForm.Perfect, mass);
            // Clamps after Rebuild against the limits it leaves behind; a summed hp of 0.4 is
            // raised to 1.
            this.hp = Mathf.Clamp(hp, 1f, maxHp); this.energy = Mathf.Clamp(energy, 0f, maxEnergy);
            aloft = false;  KaijuMusic.Moment(u, true);
            invulnUntil = Time.time + 1.5f; growFrom = 0.35f; growDur = 1.6f * hurry;
            emergeT = 0f; massK = 0.8f;             // whole again: low, then rising on its legs
            // Twelve blood chunks, every third one ichor; the velocity uses a random sample
            // separate from the spawn offset, up to 6 * S in any direction plus 3 upward.
            for (int i = 0; i < 12; i++) Chunks.Emit(ChunkKind.Blood, c + UnityEngine.Random.insideUnitSphere * 4f * S + Vector3.up * (1f * S), (c - (c + UnityEngine.Random.insideUnitSphere * 4f * S)) * 1.5f + Vector3.up * 3f,
                i % 3 == 0 ? DePal.Ichor : DePal.Crimson, DePal.Black, 0.3f * S, 0.12f * S, 1f, 9f, 0.3f, groundY);
            // Starts low at 0.35 of hip height, matching the rising emergence.
            alt = altWant = DpHipY * S * 0.35f;
            for (var sub = Over(2.2f * hurry, (g, e) => { }); sub.MoveNext();) yield return null;
            Roar(HeadPos, 1f, true);
            Fx3D.Flash(HeadPos, DePal.EyeGlow, 25f * S, 3f, 0.3f);
            ScreenFx.ShakeAt(Chest, 0.8f, 0.35f);
            // Restores wings and footing, and releases both this body and the hive rally.
            wingsGrow = 1f; massK = 0f; ResetFeet(); staying = false; hive.rallyUntil = 0f;
            Plugin.Log.LogInfo("Destoroyah recombined: Perfect Form " + Mathf.RoundToInt(this.hp) + "/" + Mathf.RoundToInt(this.maxHp) + " (" + mass + " biomass).");
        }
        #endregion

        #region Scythe stab
        IEnumerator ScytheStab(UnitRef t)
        {
            // If claw 0 is down, uses 1; if both are up, a random value of 0.7 picks 1; if only
            // claw 0 is up, uses 0.
            int s = !ClawUp(0) || (ClawUp(1) && UnityEngine.Random.value >= 0.5f) ? 1 : 0;  // a broken claw leaves the other to strike
            // Both blades come down only when both claws are up, with a 35% chance.
            bool both = UnityEngine.Random.value < 0.35f && ClawUp(0) && ClawUp(1);        // sometimes both intact blades come down at once
            TwinDrive(t, s, both);
            for (var sub = Staged(0.3f, 0.16f, 0.25f); sub.MoveNext();) yield return null;
        }
        #endregion

    }
}
