/*
 * Decides how SpaceGodzilla absorbs harm, and runs its moves. TakeHit and LoseShare first let a
 * lure crystal take the blow (Diverted), then the shield, then a possible counter-move; otherwise
 * they scale the damage, wear down a breakable part through HurtParts, and cut hp through Lose or
 * directly. Hp never drops below 1 while crystals remain: the overflow goes to the nearest
 * crystals through DrainToCrystals, and death begins only when none are left. Broken parts become
 * thrown physics debris through NewPiece and Throw. Every move runs inside Run, which holds busy
 * and Combat.Actor and ends with EndMove; Interrupt cancels all of it at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class SpaceGodzilla : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        /// <summary>
        /// Entry point for a single hit. A null attacker, or one without a unit, counts as not
        /// real: it cannot be diverted, glanced, or countered, and its impact point falls back to a
        /// spot ahead of the body.
        /// </summary>
        private void TakeHit(float dmg, UnitRef attacker)
        {
            // Both dying and dead ignore hits, so damage cannot restart death or go below zero.
            if (dying || dead) return;
            float now = Time.time;
            if (now < invulnUntil || gone) return;
            bool real = attacker != null && attacker.unit != null;
            // Passes the hit as a fraction of maxHp so Diverted can size the crystal's share from
            // it.
            if (real && Diverted(attacker, dmg / maxHp)) return;

            if (shieldUp)
            {
                // C + fwd * 5 * S is a point five scaled units in front of the body centre, used
                // whenever no real attacker gives an aim point.
                ShieldTakesBlow(real ? Aim(attacker) : C + fwd * 5f * S, dmg);
                return;
            }

            if (real)
            {
                lastHitBy = attacker;
                lastHitAt = now;
                // glanceAt and glanceUntil record the last real hit's aim point for 1.2 seconds.
                glanceAt = Aim(attacker);
                glanceUntil = now + 1.2f;
            }

            bool fixing = real && KaijuStatus.Beaming(attacker);
            // A hit within 0.25 s of the last part hit reuses that part, so a burst of hits stays
            // on one part. Otherwise the part closest to the attacker's aim point takes it, and
            // non-real hits go to box 1.
            int box = now - hitPartAt < 0.25f ? hitPart : (real ? NearestBox(Aim(attacker)) : 1);
            Vector3 at = real ? Aim(attacker) : C + fwd * 5f * S;

            // Reactions need a giant attacker standing within 16 * S plus its own girth, and a
            // body that is free: not beamed at, busy, down, or held.
            if (real && attacker.Giant && Hydra.Flat(Foot(attacker), pos) < 16f * S + KaijuOps.Girth(attacker) && !fixing && !busy && downT <= 0f && !held)
            {
                // structured means the hit exceeds 1% of maxHp; with maxHp 10000, only hits above
                // 100 qualify.
                bool structured = dmg > 0.01f * maxHp;
                // An angle above 110° puts the attacker mostly behind. With the 2 s cooldown and a
                // 55% roll, a weave can start, and returning here drops the damage entirely.
                if (Vector3.Angle(fwd, Flat(Foot(attacker) - pos)) > 110f && now - lastWeave > 2f && UnityEngine.Random.value < 0.55f)
                {
                    StartCoroutine(Run(Weave(attacker)));
                    return;
                }
                // The teleport counter needs a structured hit, the Cd(12) cooldown, and a 0.35 *
                // TeleK roll. Like the weave, it cancels the whole hit.
                if (structured && now - lastCounter > Cd(12f) && UnityEngine.Random.value < 0.35f * TeleK && Combat.Free(attacker))
                {
                    StartCoroutine(Run(TeleCounter(attacker)));
                    return;
                }
            }

            // Parts and hp both receive the same scaled value, so a part and the body wear down
            // together.
            dmg *= Through(fixing);
            HurtParts(dmg, box, at, real ? attacker : null);
            Lose(dmg, at, real ? attacker : null);
        }

        /// <summary>
        /// Applies damage to hp and handles the stagger build-up. It is also the fallback when a
        /// crystal cannot yet absorb damage.
        /// </summary>
        private void Lose(float dmg, Vector3 from, UnitRef by)
        {
            if (dmg <= 0f || dying || dead) return;
            if (shieldUp) { ShieldTakesBlow(from, dmg); return; }

            // hurtT and lastHurtAt are set here and read elsewhere for hurt display and timing.
            hurtT = 0.2f;
            recent += dmg;
            lastHurtAt = Time.time;
            // Recoil scales with the hit's size and saturates at 3% of maxHp. A hit of 1.5% gives
            // 0.35, and any hit of 3% or more gives 0.7.
            Recoil((C - from).normalized, Mathf.Clamp01(dmg / (0.03f * maxHp)) * 0.7f);
            // A hit above 2.5% of maxHp breaks an absorb in progress.
            if (absorbing && dmg > 0.025f * maxHp) absorbBroken = true;

            // Lethal damage is checked against 1, not 0, because hp rests at 1 while crystals soak
            // up the overflow.
            if (hp - dmg <= 1f)
            {
                SpaceCrystal.Prune(crystals);
                if (crystals.Count > 0)
                {
                    // Only the damage beyond the 1 hp floor is passed on. With hp 50 and dmg 80,
                    // over = 80 − 49 = 31 and hp becomes 1.
                    float over = dmg - Mathf.Max(0f, hp - 1f);
                    hp = 1f;
                    DrainToCrystals(over, from);
                }
                else
                {
                    hp = 0f;
                    // Returning here skips the stagger check, so a killed body is never also
                    // knocked.
                    BeginDeath(by);
                    return;
                }
            }
            else hp -= dmg;

            // recent collects damage until it exceeds 16% of maxHp. It then resets, and the body
            // either gets knocked (in flight) or staggered away from the attacker's foot, or
            // backwards when there is no attacker.
            if (!busy && downT <= 0f && recent > 0.16f * maxHp)
            {
                recent = 0f;
                if (stance == Stance.Flight) Knock(by != null ? pos - Foot(by) : -fwd);
                else StaggerBy(by != null ? pos - Foot(by) : -fwd);
            }
        }

        /// <summary>
        /// Spends overflow damage on crystals, nearest first. The guard stops the loop after 12
        /// passes. Damage left over once no unbroken crystal remains is dropped.
        /// </summary>
        private void DrainToCrystals(float over, Vector3 from)
        {
            int guard = 0;
            while (over > 0f && crystals.Count > 0 && guard++ < 12)
            {
                SpaceCrystal best = null;
                float bestDist = float.MaxValue;
                for (int i = 0; i < crystals.Count; i++)
                {
                    // Null and already-broken entries are skipped, so a stale list still gives a
                    // valid choice.
                    SpaceCrystal c = crystals[i]; if (c == null || c.broken) continue;
                    float d = Hydra.Flat(c.Base, pos);
                    if (d < bestDist)
                    {
                        bestDist = d;
                        best = c;
                    }
                }
                if (best == null) break;

                // Each crystal takes at most its hp plus 1. With over 31 and a crystal at hp 20,
                // it takes 21 and 10 carries on to the next crystal.
                float take = Mathf.Min(over, best.hp + 1f);
                Glyphs.Line(best.Top, C, 0.5f * S, Pal.A(Color.white, 0.8f), 0.3f);
                Fx.Star(best.Top, 3f * S, Color.white, 0.2f);
                best.Damage(take, null, true);
                over -= take;
                // Pruning after each crystal keeps the loop's Count check in step with crystals
                // broken in this pass.
                SpaceCrystal.Prune(crystals);
            }
        }

        /// <summary>
        /// Returns true when the attacker is lured by one of this unit's crystals. That crystal
        /// then takes the hit instead.
        /// </summary>
        private bool Diverted(UnitRef by, float frac)
        {
            SpaceCrystal victim = SpaceCrystal.LureOf(by, u);
            if (victim == null) return false;
            // The crystal takes the larger of 1.6× the body damage or 35% of its own maxHp. With
            // frac 0.01 and maxHp 10000, that is max(160, 0.35 × crystal maxHp).
            victim.Damage(Mathf.Max(frac * maxHp * 1.6f, victim.maxHp * 0.35f), by, true);
            return true;
        }

        /// <summary>
        /// Chooses among the nine hit boxes. Subtracting the squared radius favours larger boxes at
        /// equal distance. Box 1 is returned when every rigidbody is null.
        /// </summary>
        private int NearestBox(Vector3 at)
        {
            int best = 1; float bestD = float.MaxValue;
            for (int i = 0; i < 9; i++)
            {
                if (boxRb[i] == null) continue;
                float d = (boxRb[i].position - at).sqrMagnitude - BoxRadius(i) * BoxRadius(i);
                if (d < bestD)
                {
                    bestD = d;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// Part damage goes by box: 0 is the crown, 3 and 4 the shoulders, 5 and 6 the arms, 7 the
        /// tail, and 8 the spikes, then the tail. Any other box, including 1, damages no part.
        /// Nothing happens until the pose is set.
        /// </summary>
        private void HurtParts(float dmg, int box, Vector3 from, UnitRef by)
        {
            if (dmg <= 0f || !poseSet) return;
            switch (box)
            {
                case 0:
                    // Each hit has only a 40% chance of reaching the crown.
                    if (!crownGone && UnityEngine.Random.value < 0.4f)
                    {
                        crownHp -= dmg;
                        Chip(CrownTip, from, 0.5f);
                        if (crownHp <= 0f) BreakCrown(from);
                    }
                    break;
                case 3:
                case 4:
                {
                    int s = box - 3;
                    if (shoulderGone[s]) break;
                    float dampen = shieldUp ? 0.4f : 1f;
                    shHp[s] -= dmg * dampen;
                    Chip(ShoulderTip(s), from, 1f);
                    // Dividing by at least 1 keeps a zero shMax from producing infinity or NaN.
                    float frac = shHp[s] / Mathf.Max(1f, shMax[s]);
                    // Stage comes from the remaining fraction: above 0.66 is 0, above 0.33 is 1,
                    // above 0 is 2, otherwise 3. A shoulder at 250 of 900 (0.28) is stage 2.
                    int stage = frac > 0.66f ? 0 : frac > 0.33f ? 1 : frac > 0f ? 2 : 3;
                    // Fracture runs only when the stage rises, so a large hit can jump straight
                    // from 0 to 3.
                    if (stage > shoulderStage[s]) Fracture(s, stage, from);
                    break;
                }
                case 5:
                case 6:
                {
                    int s = box - 5;
                    if (armHurt[s]) break;
                    armHp[s] -= dmg;
                    if (armHp[s] <= 0f) BreakArm(s, from);
                    break;
                }
                case 7:
                    if (!tailHurt)
                    {
                        tailHp -= dmg;
                        if (tailHp <= 0f) BreakTail(from);
                    }
                    break;
                case 8:
                    if (!spikesGone)
                    {
                        // The tail spikes protect the tail. Only after they are gone does box 8
                        // pass 60% of each hit to the tail.
                        spikeHp -= dmg;
                        Chip(TailPoint(9), from, 0.6f);
                        if (spikeHp <= 0f) BreakSpikes(from);
                    }
                    else if (!tailHurt)
                    {
                        tailHp -= dmg * 0.6f;
                        if (tailHp <= 0f) BreakTail(from);
                    }
                    break;
            }
        }

        /// <summary>
        /// Chooses a part for share-based damage from LoseShare, which carries no impact point of
        /// its own.
        /// </summary>
        private void ShareParts(float dmg, UnitRef by)
        {
            if (!poseSet) return;
            int box;
            // A part hit within the last 0.3 s is reused, matching TakeHit's grouping.
            if (Time.time - hitPartAt < 0.3f) box = hitPart;
            else if (by != null && by.unit != null)
            {
                Vector3 at = Aim(by);
                float r = UnityEngine.Random.value;
                // With an attacker: 30% goes to the shoulder on the attacker's side (the sign of
                // the dot product with right), 15% to the crown, 15% to the nearest box, and 40%
                // to box 1, which damages no part.
                box = r < 0.3f ? (Vector3.Dot(at - C, right) < 0f ? 3 : 4)
                    : r < 0.45f ? 0
                    : r < 0.6f ? NearestBox(at) : 1;
            }
            else box = UnityEngine.Random.value < 0.25f ? 3 + UnityEngine.Random.Range(0, 2) : 1;
            HurtParts(dmg, box, by != null && by.unit != null ? Aim(by) : C + fwd * 5f * S, by);
        }

        private void Chip(Vector3 at, Vector3 from, float k)
        {
            Vector3 away = (at - from).normalized;
            // Emits n + 1 sparks. k = 0.5 and k = 0.6 both give 2, and k = 1 gives 4.
            int n = (int)(3f * k);
            for (int i = 0; i < n + 1; i++)
                Chunks.Emit(ChunkKind.Spark, at, (away + UnityEngine.Random.insideUnitSphere) * 5f + Vector3.up * 2f,
                    SgPal.Crystal, SgPal.Psy, 0.1f * S, 0.02f, 0.8f, 14f, 0.2f, groundY);
            // metalT moves only after it has passed, so this timer advances at most once every 0.6
            // s however fast the chips come.
            if (Time.time > metalT) metalT = Time.time + 0.6f;
        }

        private void Fracture(int s, int stage, Vector3 from)
        {
            shoulderStage[s] = stage;
            Vector3 at = ShoulderTip(s);
            Fx.Star(at, (2f + stage) * S, SgPal.Psy, 0.2f);
            // Higher stages draw more crack lines, 4 + 3 × stage, so stage 3 draws 13.
            for (int i = 0; i < 4 + stage * 3; i++)
            {
                Vector3 d = (at - from).normalized + UnityEngine.Random.insideUnitSphere;
                Glyphs.Line(at, at + d.normalized * UnityEngine.Random.Range(2f, 5f) * S, 0.12f * S, Pal.A(SgPal.Psy, 0.8f), 0.3f);
            }
            if (stage >= 3) LoseShoulder(s, from);
        }

        /// <summary>
        /// Breaks off a shoulder crystal as debris. Repeat calls do nothing once it is gone.
        /// </summary>
        private void LoseShoulder(int s, Vector3 from)
        {
            if (shoulderGone[s]) return;
            int idx = s == 0 ? ShL : ShR;
            Vector3 joint0 = joint[idx];
            Vector3 away = Flat(joint0 - from) + Vector3.up;
            try
            {
                Transform t = NewPiece(joint0);
                // The mesh is captured from the shoulder's bone alone, so the debris keeps the
                // crystal's shape at its current pose.
                Mesh mesh = skin.Capture(t, new[] { BoneName[idx] });
                Throw(t, mesh, away * 7f + UnityEngine.Random.insideUnitSphere * 2f,
                    UnityEngine.Random.insideUnitSphere * 3f);
            }
            catch (Exception e)
            {
                Plugin.WarnOnce("sgshoulder", "SpaceGodzilla: could not drop the crystal: " + e.Message);
            }
            // The shoulder is marked gone and its group (401 or 402) hidden even if the debris
            // could not be made, so the break itself always takes effect.
            shoulderGone[s] = true;
            skin.SetGroupVisible(s == 0 ? 401 : 402, false);

            Fx.Star(joint0, 7f * S, Color.white, 0.25f);
            Fx3D.Flash(joint0, SgPal.Psy, 40f * S, 6f, 0.4f);
            Fx.Ring(joint0, Fx.Rot(away, Vector3.up), 1f * S, 12f * S, 0.4f, Pal.A(SgPal.Psy, 0.6f));
            for (int i = 0; i < 24; i++)
                Chunks.Emit(ChunkKind.Spark, joint0, (away + UnityEngine.Random.insideUnitSphere) * 9f + Vector3.up * 4f,
                    SgPal.Crystal, SgPal.Psy, 0.16f * S, 0.03f, 1.6f, 14f, 0.15f, groundY);
            ScreenFx.Shake(1f, 0.3f);

            // With both shoulders lost, the shield is forced off and flight drops to levitation.
            if (ShouldersLost >= 2)
            {
                ShieldOff(true);
                if (stance == Stance.Flight) SetStance(Stance.Levitate);
            }

            // The agony reaction is skipped while dying, held, in the sky, or in a cinematic.
            // Otherwise Interrupt cancels the current move first.
            if (!dying && !dead && !held && !inSky && !cineHeld)
            {
                Interrupt();
                StartCoroutine(Run(ShoulderAgony(s, from)));
            }
        }

        private void BreakCrown(Vector3 from)
        {
            crownGone = true;
            Vector3 tip = CrownTip;
            try
            {
                // Joint 6 and group 405 form the crown. Any failure to create the debris is
                // silently ignored, and the crown still breaks.
                Transform t = NewPiece(joint[6]);
                Mesh mesh = skin.Capture(t, new[] { BoneName[6] });
                Throw(t, mesh, Flat(tip - from) * 6f + Vector3.up * 5f, UnityEngine.Random.insideUnitSphere * 4f);
            }
            catch (Exception) { }
            skin.SetGroupVisible(405, false);
            Fx.Star(tip, 4f * S, SgPal.CoronaHot, 0.2f);
            for (int i = 0; i < 12; i++)
                Chunks.Emit(ChunkKind.Spark, tip, UnityEngine.Random.insideUnitSphere * 7f + Vector3.up * 3f,
                    SgPal.CoronaHot, SgPal.Corona, 0.12f * S, 0.02f, 1.2f, 14f, 0.2f, groundY);
            Jolt(Flat(C - from), 1f);
        }

        /// <summary>
        /// Breaking an arm only sets its flag and plays effects. The reel reaction starts only when
        /// no move is running and the body is not dying.
        /// </summary>
        private void BreakArm(int s, Vector3 from)
        {
            armHurt[s] = true;
            Vector3 hn = Hand(s);
            Fx3D.Sparks(hn, Flat(hn - from) + Vector3.up, 12, 10f, SgPal.CoronaHot, SgPal.Psy, 0.06f);
            Fx.Star(hn, 3f * S, Color.white, 0.15f);
            ScreenFx.Shake(0.6f, 0.2f);
            Jolt(Flat(C - from), 1.2f);
            if (!busy && !dying) StartCoroutine(Run(Reel(Flat(C - from))));
        }

        /// <summary>
        /// A broken tail only sets its flag and plays sparks; no mesh group is hidden.
        /// </summary>
        private void BreakTail(Vector3 from)
        {
            tailHurt = true;
            Vector3 tip = TailPoint(5);
            Fx3D.Sparks(tip, Vector3.up, 12, 10f, SgPal.CoronaHot, SgPal.Psy, 0.06f);
            ScreenFx.Shake(0.5f, 0.2f);
        }

        private void BreakSpikes(Vector3 from)
        {
            spikesGone = true;
            skin.SetGroupVisible(404, false);
            // Tail points 3 through 11 each throw 3 sparks, 27 in all.
            for (int i = 3; i < 12; i++)
            {
                Vector3 p = TailPoint(i);
                for (int k = 0; k < 3; k++)
                    Chunks.Emit(ChunkKind.Spark, p, UnityEngine.Random.insideUnitSphere * 6f + Vector3.up * 4f,
                        SgPal.Crystal, SgPal.CrystalCore, 0.14f * S, 0.03f, 1.4f, 16f, 0.15f, groundY);
            }
            Fx.Star(TailPoint(8), 4f * S, SgPal.Crystal, 0.2f);
        }

        private Transform NewPiece(Vector3 at)
        {
            return new GameObject("TAE_SgDebris") { transform = { position = at } }.transform;
        }

        /// <summary>
        /// Turns a captured mesh into a short-lived physics body. If the mesh or transform is
        /// missing, the empty piece is destroyed so no bare GameObject is left behind.
        /// </summary>
        private void Throw(Transform t, Mesh m, Vector3 v, Vector3 spin)
        {
            if (m == null || t == null)
            {
                if (t != null) UnityEngine.Object.Destroy(t.gameObject);
                return;
            }
            GameObject go = t.gameObject;
            go.AddComponent<MeshFilter>().sharedMesh = m;
            Renderer r = go.AddComponent<MeshRenderer>();
            // The emission tint is set through a property block, so the material bound by
            // KaijuLighting is not modified.
            KaijuLighting.Bind(r, m);
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            block.SetColor(KaijuLighting.Emission, SgPal.PsyDeep * 0.6f);
            r.SetPropertyBlock(block);

            Bounds b = m.bounds;
            BoxCollider col = go.AddComponent<BoxCollider>();
            col.center = b.center;
            // Each collider axis is at least 0.3 * S, so a flat or tiny mesh still has a usable
            // box.
            col.size = Vector3.Max(b.size, Vector3.one * 0.3f * S);
            Rigidbody rb = go.AddComponent<Rigidbody>();
            // Mass follows the box volume at 30 per unit, clamped from 20 to 1500. A 2×2×2 box
            // gives 240.
            rb.mass = Mathf.Clamp(col.size.x * col.size.y * col.size.z * 30f, 20f, 1500f);
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.collisionDetectionMode = CollisionDetectionMode.Continuous;
            rb.velocity = v;
            rb.angularVelocity = spin;

            // The debris ignores the body's own hit-box colliders, so it does not collide with the
            // body it was thrown from.
            for (int i = 0; i < 9; i++)
                if (boxCol[i] != null) Physics.IgnoreCollision(col, boxCol[i], true);
            debris.Add(t);
            // The piece is destroyed after 40 s. Entries in debris then compare equal to null
            // under Unity's destroyed-object rules.
            UnityEngine.Object.Destroy(go, 40f);
        }

        internal void Mend(float frac)
        {
            if (!Fighting) return;
            // Heals a fraction of maxHp, capped at maxHp. Fractions are clamped to 0..1.
            hp = Mathf.Min(maxHp, hp + Mathf.Clamp01(frac) * maxHp);
        }

        internal void Bleed(float frac)
        {
            if (!Fighting || shieldUp || Lured) return;
            // Removes a share of current hp, not of maxHp, and never goes below 1. With hp 4000
            // and frac 0.25, hp becomes 3000. A shield or lure blocks it.
            hp = Mathf.Max(1f, hp * (1f - Mathf.Clamp01(frac)));
        }

        /// <summary>
        /// True when the unit now acting through Combat is lured by one of this unit's crystals.
        /// </summary>
        private bool Lured => SpaceCrystal.LureOf(Combat.Actor, u) != null;

        internal void Hinder(float seconds)
        {
            // Only delays the next move; an earlier nextMoveAt is never pulled forward.
            if (Fighting) nextMoveAt = Mathf.Max(nextMoveAt, Time.time + seconds);
        }

        internal void Freeze(float seconds)
        {
            if (!Fighting || shieldUp || Lured) return;
            // In flight, a freeze becomes a knock instead of a hold.
            if (stance == Stance.Flight) { Knock(-fwd); return; }
            Interrupt();
            StartCoroutine(Run(FrozenStill(seconds)));
        }

        /// <summary>
        /// Holds the body down for the given time. EndMove clears downT once Run finishes.
        /// </summary>
        private IEnumerator FrozenStill(float seconds)
        {
            downT = seconds;
            // Wait is stepped by hand inside this coroutine, so its tempo scaling applies.
            IEnumerator wait = Wait(seconds);
            while (wait.MoveNext()) yield return null;
        }

        /// <summary>
        /// Applies damage as a share of current hp, for effects that carry no hit point. The acting
        /// unit counts as the attacker unless it is this unit itself.
        /// </summary>
        internal void LoseShare(float frac)
        {
            if (!Fighting) return;
            UnitRef by = Combat.Actor != null && !ReferenceEquals(Combat.Actor, u) ? Combat.Actor : null;
            if (by != null && Diverted(by, frac)) return;
            // The shield is charged frac × maxHp, while body damage below uses frac × current hp.
            if (shieldUp) { ShieldTakesBlow(by != null && by.unit != null ? Aim(by) : C + fwd * 5f * S, frac * maxHp); return; }

            bool fixing = by != null && KaijuStatus.Beaming(by);
            // With hp 6000 and frac 0.1, dmg is 600 before the Through scaling.
            float dmg = Mathf.Clamp01(frac) * hp * Through(fixing);
            ShareParts(dmg, by);
            if (KaijuOps.OnLastLegs(hp, maxHp))
            {
                SpaceCrystal.Prune(crystals);
                if (crystals.Count == 0)
                {
                    hp = 0f;
                    BeginDeath(by);
                    return;
                }
                DrainToCrystals(frac * maxHp + hp, by != null && by.unit != null ? Aim(by) : C);
                hp = 1f;
                hurtT = 0.3f;
                return;
            }
            else
            {
                hp = Mathf.Max(1f, hp - dmg);
                // Below 5% of maxHp, crystals also take 60% of the share as extra, on top of the
                // hp loss.
                if (hp < 0.05f * maxHp && crystals.Count > 0)
                    DrainToCrystals(frac * maxHp * 0.6f, by != null && by.unit != null ? Aim(by) : C);
                // Recoil grows with frac and saturates at 0.1. A share of 0.05 gives strength 0.3.
                if (by != null && by.unit != null) Recoil((C - Aim(by)).normalized, Mathf.Clamp01(frac * 10f) * 0.6f);
                hurtT = 0.3f;
            }
            if (absorbing && dmg > 0.025f * maxHp) absorbBroken = true;
            if (by != null)
            {
                lastHitBy = by;
                lastHitAt = Time.time;
            }
        }

        /// <summary>
        /// Knocks the body down for 1.3 s along the flattened direction. A near-zero direction
        /// falls back to backwards.
        /// </summary>
        internal void Knock(Vector3 away)
        {
            if (!Combat.MayKnock(u)) return;
            if (!Fighting || downT > 0f || gone || shieldUp || Lured) return;
            away.y = 0f;
            Interrupt();
            StartCoroutine(Run(Down(away.sqrMagnitude > 0.0001f ? away.normalized : -fwd, 1.3f)));
        }

        /// <summary>
        /// Returns whether a stagger started. Unlike Knock, it refuses while a move is running
        /// instead of interrupting it.
        /// </summary>
        internal bool StaggerBy(Vector3 away)
        {
            if (!Combat.MayKnock(u) || !Fighting || downT > 0f || busy || shieldUp || Lured) return false;
            away.y = 0f;
            StartCoroutine(Run(Reel(away.sqrMagnitude > 0.0001f ? away.normalized : -fwd)));
            return true;
        }

        internal void Pushed(Vector3 delta)
        {
            // Only the horizontal part of a push moves the body.
            if (!Fighting || gone) return;
            delta.y = 0f;
            pos += delta;
        }

        /// <summary>
        /// Starts being carried by the acting unit. A lure crystal takes a 6% share instead and the
        /// grab fails.
        /// </summary>
        internal bool CarryBy()
        {
            if (!Fighting || held || gone || shieldUp) return false;
            if (Diverted(Combat.Actor, 0.06f)) return false;
            if (!Combat.May(u)) return false;
            Interrupt();
            held = true;
            heldAt = Time.time;
            StartCoroutine(Run(HeldOn()));
            Combat.Bind(u, Combat.Kind.Seize);
            return true;
        }

        private IEnumerator HeldOn()
        {
            // The hold lasts while CarryPose keeps refreshing heldAt. One second without a refresh
            // releases it.
            while (held && Fighting && Time.time - heldAt < 1f)
            {
                poseOwn = true;
                jawWant = 0.6f + 0.3f * Mathf.Sin(Time.time * 7f);
                tailWhip = 1f;
                psyK = 0.5f;
                yield return null;
            }
            held = false;
        }

        internal void CarryPose(Vector3 at, float rollDeg, float flipDeg)
        {
            if (!held) return;
            heldAt = Time.time;
            // The body hangs 1.1 * S below the carry point and leaves ground stance, so it is
            // posed in the air.
            Place(at - Vector3.up * 1.1f * S);
            if (stance == Stance.Ground) stance = Stance.Levitate;
            float roll = Mathf.Clamp(rollDeg, -120f, 120f);
            // flipDeg is negated before clamping to ±80°, while roll is limited to ±120°.
            float flip = Mathf.Clamp(-flipDeg, -80f, 80f);
            bankAdd = roll;
            pitchAdd = flip;
        }

        internal void CarryEnd(Vector3 vel, bool down)
        {
            if (!held) return;
            held = false;
            poseOwn = false;
            // A drop with down set knocks along the throw velocity, or backwards when the velocity
            // is near zero.
            if (down && Fighting) Knock(vel.sqrMagnitude > 0.0001f ? vel : -fwd);
        }

        /// <summary>
        /// A shield or lure counts as evading, so a beam can be treated as missed.
        /// </summary>
        public bool Evading => evading || shieldUp || Lured;

        /// <summary>
        /// Beams aim first at a luring crystal, then at the shield, then at the point stored when
        /// an evade began.
        /// </summary>
        public Vector3 Decoy
        {
            get
            {
                SpaceCrystal mine = SpaceCrystal.LureOf(Combat.Actor, u);
                if (mine != null) return mine.Mid;
                if (shieldUp) return ShieldPoint;
                return decoy;
            }
        }

        public void BeamOn(Vector3 from, Color col)
        {
            lastBeamOn = Time.time;
            SpaceCrystal mine = SpaceCrystal.LureOf(Combat.Actor, u);
            if (mine != null)
            {
                // A lure crystal loses 1.3× its maxHp per second. The frame time is clamped to
                // 0.005..0.05 s, so one call takes at most 6.5%.
                mine.Damage(mine.maxHp * 1.3f * Mathf.Clamp(Time.deltaTime, 0.005f, 0.05f),
                    Combat.Actor, false);
                return;
            }
            if (shieldUp) ShieldTakes(from, col);
        }

        /// <summary>
        /// Tells every fighting SpaceGodzilla about a beam. Errors are caught for each instance, so
        /// one failure does not stop the rest.
        /// </summary>
        internal static void BeamSeen(UnitRef mark, UnitRef attacker, Vector3 from)
        {
            for (int i = 0; i < All.Count; i++)
            {
                SpaceGodzilla g = All[i];
                if (g == null || !g.Fighting || attacker == null || attacker.unit == null) continue;
                try
                {
                    g.SeeBeam(mark, attacker, from);
                }
                catch (Exception e)
                {
                    Plugin.WarnOnce("sgsee", "SpaceGodzilla error (beam): " + e.Message);
                }
            }
        }

        /// <summary>
        /// Reactions are tried in order: clash, then shield, then charge-break. The first that
        /// starts ends the check. Only the mark of the beam can clash or shield.
        /// </summary>
        private void SeeBeam(UnitRef mark, UnitRef attacker, Vector3 from)
        {
            if (!u.IsEnemyOf(attacker)) return;
            float now = Time.time;
            bool mine = ReferenceEquals(mark, u);
            if (mine)
            {
                beamFrom = attacker;
                beamWarnAt = now;
            }

            bool free = !busy && downT <= 0f && !held && !inSky;
            if (mine && SpaceCrystal.LureOf(attacker, u) != null) return;
            if (mine && free && !MouthTied && now - lastClash > 20f && CanClash(attacker)
                && Titans.ClashRoom(Foot(attacker), pos, 0f) && UnityEngine.Random.value < 0.45f)
            {
                StartCoroutine(Run(CoronaClash(attacker)));
                return;
            }
            // && binds tighter than ||, so the shield may also cut into a running move that is not
            // staying, and Interrupt ends that move first.
            if (mine && (free || busy && !staying) && !shieldUp && !CrystalsTied
                && now - lastShield > Cd(22f) && downT <= 0f && !held && UnityEngine.Random.value < 0.85f)
            {
                if (busy) Interrupt();
                StartCoroutine(Run(PhotonShield(attacker)));
                return;
            }

            // The charge-break records its own cooldown time here, before its move runs.
            if (free && mine && now - lastInterrupt > Cd(14f) && attacker.Giant
                && Hydra.Flat(Foot(attacker), pos) < 60f * S && UnityEngine.Random.value < 0.4f)
            {
                lastInterrupt = now;
                StartCoroutine(Run(BreakCharge(attacker)));
            }
        }

        /// <summary>
        /// Returns true when the beam counts as dodged. A lure or shield always dodges, and
        /// refreshes lastBeamOn.
        /// </summary>
        internal bool EvadeNow()
        {
            if (Lured)
            {
                lastBeamOn = Time.time;
                return true;
            }
            if (shieldUp)
            {
                lastBeamOn = Time.time;
                return true;
            }
            if (evading) return true;
            if (!Fighting || downT > 0f || gone || held || inSky || stance == Stance.Ground) return false;
            if (busy && (staying || carried.Count > 0)) return false;
            // Only 30% of eligible calls start a slip.
            if (UnityEngine.Random.value > 0.3f) return false;
            // Dodges the unit that warned of a beam within the last 8 s, otherwise the current
            // target.
            UnitRef striker = beamFrom != null && Time.time - beamWarnAt < 8f ? beamFrom : target;
            Interrupt();
            // decoy keeps the pre-evade centre, which Decoy returns while evading.
            decoy = C;
            evading = true;
            lastBeamOn = Time.time;
            StartCoroutine(Run(SlipBeam(striker)));
            return true;
        }

        /// <summary>
        /// Wraps every move. It sets busy and tempo, then steps a stack of nested enumerators
        /// through Combat.Step once per frame. Combat.Actor is this unit during each step, and the
        /// finally block restores the previous value.
        /// </summary>
        private IEnumerator Run(IEnumerator move, bool physical = false, bool chosen = false)
        {
            busy = true;
            tempo = physical ? MeleeTempo : 1f;
            if (chosen)
            {
                lastWasPhysical = physical;
                lastKindSet = true;
            }
            var nest = new Stack<IEnumerator>();
            nest.Push(move);
            while (true)
            {
                bool more;
                UnitRef prior = Combat.Actor;
                Combat.Actor = u;
                try
                {
                    // Dying or dead stops the move at the next frame.
                    more = !dying && !dead && Combat.Step(nest);
                }
                catch (Exception e)
                {
                    Plugin.WarnOnce("sgmove", "SpaceGodzilla move error: " + e);
                    more = false;
                }
                finally
                {
                    Combat.Actor = prior;
                }
                if (!more) break;
                yield return null;
            }
            tempo = 1f;
            // After death no cleanup runs here, so death handling keeps control of state.
            if (!dying && !dead)
            {
                ReleaseAll();
                EndMove();
                // EndMove has just set nextMoveAt to 0.25–0.6 s from now. Physical moves add
                // 0.4–0.8 s more, for 0.65–1.4 s in total.
                if (physical) nextMoveAt += UnityEngine.Random.Range(0.4f, 0.8f);
            }
        }

        /// <summary>
        /// Puts movement state back to idle and ends any active ult. Both Run and Interrupt reach
        /// this point.
        /// </summary>
        private void EndMove()
        {
            Combat.EndActor(u);
            busy = false;
            tempo = 1f;
            evading = false;
            staying = false;
            inSky = false;
            downT = 0f;
            Settle();
            nextMoveAt = Time.time + UnityEngine.Random.Range(0.25f, 0.6f);
            if (ultOn) UltDone();
        }

        private void Interrupt()
        {
            // StopAllCoroutines also stops the Run wrapper before its own cleanup, so release and
            // EndMove are called here directly.
            StopAllCoroutines();
            beckoning = false;
            EndGauntlet();
            ScreenFx.EndHitstopNow();
            ReleaseAll();
            EndMove();
        }

        /// <summary>
        /// Waits seconds × tempo. Physical moves use MeleeTempo, and all others use 1.
        /// </summary>
        private IEnumerator Wait(float seconds)
        {
            float t = 0f;
            seconds *= tempo;
            while (t < seconds)
            {
                t += Time.deltaTime;
                yield return null;
            }
        }

        /// <summary>
        /// Calls step every frame with progress clamped to 0..1, so the last call gets exactly 1.
        /// dt is divided by tempo so step sees unscaled time. With tempo 1.5 and 2 s, it runs 3 s.
        /// When seconds is 0, step is never called.
        /// </summary>
        private IEnumerator Over(float seconds, Action<float, float> step)
        {
            float t = 0f;
            float k = tempo;
            seconds *= k;
            while (t < seconds)
            {
                float dt = Time.deltaTime;
                t += dt;
                step(Mathf.Clamp01(t / seconds), dt / k);
                yield return null;
            }
        }

        /// <summary>
        /// Crystal glow combines charge and 40% of psy, limited to 1, and fades by DeathDark.
        /// </summary>
        internal float CrystalLight => Mathf.Clamp01(chargeS.x + 0.4f * psyS.x) * (1f - DeathDark);

        private bool PickSpot(Vector3 tf, Vector3 toT, int i, out Vector3 at)
        {
            // Tries up to 10 spots, cycling sectors: front ±25°, right and left 50 to 100°,
            // behind 140 to 220°.
            for (int a = 0; a < 10; a++)
            {
                float ang;
                float r;
                // The starting sector depends on i, and each retry moves to the next one.
                switch ((i + a) % 4)
                {
                    case 0:
                        ang = UnityEngine.Random.Range(-25f, 25f);
                        r = UnityEngine.Random.Range(12f, 20f);
                        break;
                    case 1:
                        ang = UnityEngine.Random.Range(50f, 100f);
                        r = UnityEngine.Random.Range(10f, 18f);
                        break;
                    case 2:
                        ang = UnityEngine.Random.Range(-100f, -50f);
                        r = UnityEngine.Random.Range(10f, 18f);
                        break;
                    default:
                        ang = UnityEngine.Random.Range(140f, 220f);
                        r = UnityEngine.Random.Range(9f, 15f);
                        break;
                }
                // The candidate is toT turned by ang about up, placed r * S from the body and then
                // set on the ground.
                Vector3 cand = OnGround(pos + (Quaternion.AngleAxis(ang, Vector3.up) * toT) * (r * S));
                if (Placeable(cand, false)) { at = cand; return true; }
            }
            at = Vector3.zero;
            return false;
        }

        /// <summary>
        /// A spot needs 3.5 * S clear of crystals and 4 * S from this body. It must clear each
        /// other living giant by its girth plus 2.5 * S, or 0.9 * S when hugging, and lie within 3
        /// * S of the ground.
        /// </summary>
        private bool Placeable(Vector3 p, bool hug)
        {
            if (SpaceCrystal.Crowded(p, 3.5f * S)) return false;
            if (Hydra.Flat(p, pos) < 4f * S) return false;
            List<UnitRef> units = Game.Units;
            for (int i = 0; i < units.Count; i++)
            {
                UnitRef o = units[i];
                if (o == null || o.unit == null || o.Dead || !o.Giant || ReferenceEquals(o, u)) continue;
                float need = KaijuOps.Girth(o) + (hug ? 0.9f : 2.5f) * S;
                if (Hydra.Flat(Foot(o), p) < need) return false;
            }
            return Mathf.Abs(GroundAt(p) - p.y) < 3f * S;
        }

        /// <summary>
        /// New crystals go into crystals, where Lose, LoseShare and DrainToCrystals look for damage
        /// sinks.
        /// </summary>
        private SpaceCrystal Spawn(Vector3 at, float size, Vector3 lean, float tilt)
        {
            SpaceCrystal c = SpaceCrystal.Make(this, u, at, size, 0.025f * maxHp, lean, tilt);
            crystals.Add(c);
            return c;
        }
    }
}
