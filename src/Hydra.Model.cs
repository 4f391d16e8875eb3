/*
 * Drives the hydra's body and its procedural model: death progression, move coroutines and their
 * cleanup, charge and beam audio, mesh construction and leg stepping. BuildModel runs the static
 * mesh builders once and hangs the resulting parts under one root transform, sharing each mesh
 * between the three heads. A move runs inside Run, which advances it one step per frame with this
 * unit set as Combat.Actor and always ends through EndMove, which resets the pose and schedules
 * the next move. Interrupt kills the running coroutine and does that cleanup itself. StepLimb
 * plants and moves feet, and Footfall turns each finished step into dust, shake and sound.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FennoVio
{
    internal partial class Hydra : MonoBehaviour, IKaiju
    {
        /// <summary>
        /// Ramps t from 0 to 1 over 2.2 seconds of deathT. For example, deathT 1.1 gives t 0.5, so
        /// crouch is 1.2 and pitchAdd is -17. Between 0.2 and 2 seconds each tick has a 25% chance
        /// of a dust puff somewhere within 4*S of the body.
        /// </summary>
        void DeathTick(float dt)
        {
            deathT += dt;
            StanceTick(dt);
            float t = Mathf.Clamp01(deathT / 2.2f);
            crouch = 2.4f * t; pitchAdd = -34f * t;
            stride = Vector3.zero;
            if (deathT > 0.2f && deathT < 2f && UnityEngine.Random.value < 0.25f)
                Fx3D.DustPuff(OnGround(pos + UnityEngine.Random.insideUnitSphere * (4f * S)) + Vector3.up * 0.3f, 2f * S);
            // The switch to dead waits for both a finished ramp and an altitude of 0.1 or less. A
            // hydra that dies in the air keeps ticking with its final pose until it is down, and
            // the impact effects below fire on the tick that clears dying.
            if (t < 1f || alt > 0.1f) return;
            dying = false; dead = true;
            Fx3D.DustBlast(OnGround(pos), 3.5f * S);
            Fx.Debris(OnGround(pos), 12, 9f);
            ScreenFx.Shake(1.3f, 0.6f);
            Sfx.Play(Sfx.Thump, pos, 1f, 0.4f);
            Sfx.GroundHit(pos, 1f);
        }

        /// <summary>
        /// Marks the hydra busy and clears its mood, then advances the wrapped move by one MoveNext
        /// per frame. The move ends when it finishes, throws, or the hydra starts dying or is dead,
        /// and EndMove then runs on the way out.
        /// </summary>
        System.Collections.IEnumerator Run(IEnumerator move)
        {
            busy = true;
            MoodClear();
            while (true)
            {
                // Each step runs with this unit as the combat actor; the
                // previous actor is restored afterwards.
                UnitRef previousActor = Combat.Actor;
                bool ok;
                Combat.Actor = u;
                // Dying and dead are tested before MoveNext, so a move is never advanced once
                // death has begun. Any exception is logged once under the single key "hydramove"
                // and is treated as the move ending.
                try { ok = !dying && !dead && move.MoveNext(); }
                catch (Exception e) { Plugin.WarnOnce("hydramove", "Hydra move error: " + e); ok = false; }
                finally { Combat.Actor = previousActor; }
                if (!ok) break;
                yield return null;
            }
            EndMove();
        }

        /// <summary>
        /// Resets all per-move state: it ends the combat actor, unlocks beams, releases holds and
        /// zeroes the pose offsets. Heads flagged solo are skipped and keep their own busy, coil
        /// and latch state.
        /// </summary>
        void EndMove()
        {
            Combat.EndActor(u);
            busy = false; beamsLocked = false; ReleaseAll();
            for (int i = 0; i < 3; i++)
                if (!heads[i].solo)
                { heads[i].busy = false; heads[i].coil = null; heads[i].latchOn = false;
                  // A head whose beamT is zero or above keeps its jawWant, so an active beam is
                  // not cut off by the jaw closing.
                  if (heads[i].beamT < 0f) heads[i].jawWant = 0f; }
            pinned = null; squeeze = 0f; downT = 0f; roll = 0f; rollRate = 7f; tailStretch = 1f;
            flapBoost = 0f; wingAct = 0f; talon = 0f; pitchAdd = 0f; crouch = 0f; twist = 0f;
            wingStrike[0] = 0f; wingStrike[1] = 0f; altRate = 1.6f;
            // altWant is cleared only outside the Fly stance, so a hydra that ends a move while
            // flying stays airborne.
            if (stance != Stance.Fly) altWant = 0f;
            stride = Vector3.zero;
            // The next move may start 0.8 to 1.6 seconds from now.
            nextMoveAt = Time.time + UnityEngine.Random.Range(0.8f, 1.6f);
        }

        /// <summary>
        /// StopAllCoroutines stops Run before it reaches its own EndMove, so the cleanup is called
        /// here instead. Solo flags are cleared first so that EndMove resets every head and not
        /// just the non-solo ones.
        /// </summary>
        void Interrupt()
        {
            StopAllCoroutines();
            for (int i = 0; i < 3; i++) heads[i].solo = false;
            RestoreTime(); EndMove();
        }

        /// <summary>
        /// Sums Time.deltaTime, so the wait stretches or shrinks with the time scale. It finishes
        /// on the first frame where the total reaches seconds, and a zero or negative value yields
        /// no frames at all.
        /// </summary>
        System.Collections.IEnumerator Wait(float seconds)
        {
            float t = 0;
            while (t < seconds) { t += Time.deltaTime; yield return null; }
        }

        /// <summary>
        /// Stops the head's charge source, destroys its GameObject and empties the slot. On an
        /// empty slot it does nothing, so callers may call it every frame.
        /// </summary>
        void StopChargeAudio(int head)
        {
            if (chargeAudio[head] == null) return;
            chargeAudio[head].Stop();
            UnityEngine.Object.Destroy(chargeAudio[head].gameObject);
            chargeAudio[head] = null;
        }

        void HeadBeamAudio(HyHead head)
        {
            StopChargeAudio(head.index);
            // beamSoundSequence is post-incremented, so successive beams alternate: sequence 0
            // picks HydraBeamA, 1 picks HydraBeamB, 2 picks A again. If the chosen clip is null,
            // the next line falls back to whichever clip exists.
            AudioClip clip = beamSoundSequence++ % 2 == 0 ? Sfx.HydraBeamA : Sfx.HydraBeamB;
            if (clip == null) clip = Sfx.HydraBeamA != null ? Sfx.HydraBeamA : Sfx.HydraBeamB;
            Sfx.HydraSound(clip, Mouth(head), root, 1f);
        }

        void ChargeAudioTick()
        {
            bool playing = false;
            for (int i = 0; i < 3; i++)
            {
                HyHead head = heads[i];
                // Charge audio is cut for a head that is dead or beaming, or when the whole hydra
                // is dying or dead. A still-playing source is then moved to follow its mouth.
                if (!head.alive || head.beamT >= 0f || dying || dead) StopChargeAudio(i);
                if (chargeAudio[i] != null && chargeAudio[i].isPlaying)
                {
                    chargeAudio[i].transform.position = Mouth(head);
                    playing = true;
                }
            }
            // Starts at most one new charge sound, and only when none is playing, foes exist and
            // the cooldown has passed.
            if (playing || dying || dead || foes.Count == 0 || Time.time < nextChargeAudio) return;
            // The cooldown is rescheduled 8 to 14 seconds ahead before the random roll, so a
            // failed roll still waits out the full cooldown.
            nextChargeAudio = Time.time + 8f + (float)audioRandom.NextDouble() * 6f;
            // NextDouble above 0.55 skips, so about 55% of the checks go on to pick a head.
            if (audioRandom.NextDouble() > 0.55) return;
            // Starting from a random head and wrapping, start 2 checks heads 2, 0, 1. The first
            // head that is fully grown, idle, not beaming and holding a charge between 0.05 and
            // 0.6 gets the sound.
            int start = audioRandom.Next(3);
            for (int n = 0; n < 3; n++)
            {
                HyHead head = heads[(start + n) % 3];
                if (!head.alive || head.grow < 1f || head.busy || head.beamT >= 0f) continue;
                if (head.charge < 0.05f || head.charge > 0.6f) continue;
                chargeAudio[head.index] = Sfx.HydraSound(Sfx.HydraCharge, Mouth(head), root, 0.75f);
                return;
            }
        }

        /// <summary>
        /// Returns a point on a cross-section ring at angle a and depth z. x is cos(a)*rx, and y
        /// scales sin(a) by up on the upper half and by dn on the lower, so the top and bottom can
        /// bulge differently. For example, a=π/2 gives (0, up, z) and a=3π/2 gives (0, -dn, z).
        /// </summary>
        internal static Vector3 LP(float z, float rx, float up, float dn, float a)
        {
            float s = Mathf.Sin(a);
            return new Vector3(Mathf.Cos(a) * rx, s * (s >= 0 ? up : dn), z);
        }

        /// <summary>Loft a tapered local-space solid; per-cap dorsal/side/
        /// ventral colour and ornaments are the caller's job.</summary>
        internal static void Loft(MB mb, float[] z, float[] rx, float[] up, float[] dn,
                                  Color top, Color side, Color belly, int n)
        {
            mb.Begin();
            // Each pair of neighbouring rings is joined by n quads around the axis, so rx, up and
            // dn must be at least as long as z.
            for (int r = 0; r < z.Length - 1; r++)
                for (int s = 0; s < n; s++)
                {
                    float a = s * Mathf.PI * 2 / n, b = (s + 1) * Mathf.PI * 2 / n;
                    // The sine of the mid-angle of each quad decides its colour band. Above 0.4 it
                    // takes top, below -0.45 it takes belly, and otherwise side. Belly and side
                    // switch to the darker multiplied variant on odd rings, which gives the
                    // banding.
                    float nm = Mathf.Sin((a + b) * 0.5f);
                    Color col = nm > 0.4f ? top
                        : nm < -0.45f ? (r % 2 == 0 ? belly : MB.Mul(belly, 0.86f))
                        : r % 2 == 0 ? side : MB.Mul(side, 0.9f);
                    mb.QuadF(LP(z[r], rx[r], up[r], dn[r], a), LP(z[r], rx[r], up[r], dn[r], b),
                             LP(z[r + 1], rx[r + 1], up[r + 1], dn[r + 1], b),
                             LP(z[r + 1], rx[r + 1], up[r + 1], dn[r + 1], a), col, col);
                }
            int last = z.Length - 1;
            // Both end rings are closed with n triangles fanned from the axis point, all in the
            // side colour.
            for (int s = 0; s < n; s++)
            {
                float a = s * Mathf.PI * 2 / n, b = (s + 1) * Mathf.PI * 2 / n;
                mb.TriF(new Vector3(0, 0, z[0]), LP(z[0], rx[0], up[0], dn[0], a), LP(z[0], rx[0], up[0], dn[0], b), side);
                mb.TriF(new Vector3(0, 0, z[last]), LP(z[last], rx[last], up[last], dn[last], a),
                        LP(z[last], rx[last], up[last], dn[last], b), side);
            }
            mb.End(true);
        }

        static void Horn(MB mb, Vector3 root, Vector3 bend, Vector3 tip, float radius)
        {
            // Builds a three-segment spike running root to mid to bend to tip, with mid placed 65%
            // of the way from root to bend. The radii taper to 0.7, 0.36 and 0.006 of radius.
            Vector3 mid = Vector3.Lerp(root, bend, 0.65f);
            Vector3[] p = { root, mid, bend, tip };
            float[] rad = { radius, radius * 0.7f, radius * 0.36f, 0.006f };
            Matrix4x4 save = mb.xf;
            for (int i = 0; i < 3; i++)
            {
                Vector3 dr = p[i + 1] - p[i];
                // Each segment is a two-ring Loft along local z. mb.xf is composed with a frame at
                // the segment start that looks along it, so the Loft's z axis follows the segment.
                mb.xf = save * Matrix4x4.TRS(p[i], Quaternion.LookRotation(dr.normalized), Vector3.one);
                Loft(mb, new[] { 0, dr.magnitude }, new[] { rad[i], rad[i + 1] }, new[] { rad[i], rad[i + 1] },
                     new[] { rad[i], rad[i + 1] }, HyPal.ScaleLight, HyPal.Fin, HyPal.Claw, 7);
            }
            // mb.xf is restored so that geometry added later by the caller is not left in the last
            // segment's frame.
            mb.xf = save;
        }

        static void HeadPlate(MB mb, Vector3 centre, Vector3 along, Vector3 across, Vector3 raised)
        {
            // a to d are four rim points around centre, and e is a raised apex. Four coloured
            // triangles form the sloped faces and a dark quad closes the base.
            Vector3 a = centre - along, b = centre - across, c = centre + along, d = centre + across, e = centre + raised;
            mb.Begin();
            mb.TriF(a, b, e, HyPal.Scale); mb.TriF(b, c, e, HyPal.ScaleLight);
            mb.TriF(c, d, e, HyPal.ScaleLight); mb.TriF(d, a, e, HyPal.Fin);
            mb.QuadF(a, d, c, b, HyPal.ScaleDark, HyPal.ScaleDark);
            mb.End(true);
        }

        static Mesh TorsoMesh()
        {
            MB mb = new MB();
            // Nine rings run from z -0.9 to 4.87, widest near z 3.0, with 16 sides.
            CarvedLoft(mb, new[] { -0.9f, -0.3f, 0.6f, 1.8f, 3.0f, 3.9f, 4.55f, 4.79f, 4.87f },
                new[] { 0.45f, 0.9f, 1.12f, 1.45f, 1.6f, 1.3f, 0.7f, 0.33f, 0.06f },
                new[] { 0.4f, 0.8f, 0.95f, 1.05f, 1.15f, 1.0f, 0.6f, 0.29f, 0.05f },
                new[] { 0.4f, 0.8f, 1.0f, 1.15f, 1.2f, 0.95f, 0.55f, 0.25f, 0.05f },
                HyPal.ScaleDark, HyPal.Scale, HyPal.Belly, 16);
            // Eleven dorsal spikes are spaced 0.36 apart from z 0.05 to 3.65. Their base height
            // follows a sine bump, 0.92 at both ends and 1.12 at i=5.
            for (int i = 0; i < 11; i++)
            {
                float z = 0.05f + i * 0.36f, h = 0.92f + 0.2f * Mathf.Sin(i / 10f * Mathf.PI);
                Horn(mb, new Vector3(0, h, z), new Vector3(0, h + 0.30f, z - 0.12f),
                     new Vector3(0, h + 0.55f, z - 0.45f), 0.13f);
            }
            // side is -1 then +1, which mirrors seven flank spikes per side from z 1.5 to 3.78.
            for (int side = -1; side <= 1; side += 2)
                for (int i = 0; i < 7; i++)
                {
                    float z = 1.5f + i * 0.38f;
                    Horn(mb, new Vector3(side * 0.95f, 0.65f, z), new Vector3(side * 1.22f, 0.92f, z - 0.08f),
                         new Vector3(side * 1.43f, 1.08f, z - 0.35f), 0.16f);
                }
            return mb.ToMesh("tae_hy_torso");
        }

        static Mesh HeadMesh(bool bone)
        {
            MB mb = new MB();
            CarvedLoft(mb, new[] { -0.32f, 0.08f, 0.48f, 0.82f, 1.02f, 1.4f, 1.62f },
                new[] { 0.39f, 0.53f, 0.55f, 0.44f, 0.35f, 0.34f, 0.27f },
                new[] { 0.30f, 0.46f, 0.47f, 0.30f, 0.27f, 0.31f, 0.23f },
                new[] { 0.15f, 0.14f, 0.12f, 0.08f, 0.07f, 0.07f, 0.06f },
                HyPal.Scale, HyPal.ScaleLight, HyPal.Mouth, 8);
            // The bone variant returns before any horns, teeth or eye plates are added, so the
            // skull is only the bare loft.
            if (bone)
            {
                // Overlay skull: every third vertex in the darker bone tone.
                Mesh m = mb.ToMesh("tae_hy_skull");
                // Mesh.colors hands back a copy, so the recoloured array has to be assigned back
                // for the change to take effect.
                Color[] cs = m.colors;
                for (int i = 0; i < cs.Length; i++) cs[i] = i % 3 == 0 ? HyPal.BoneDark : HyPal.Bone;
                m.colors = cs;
                return m;
            }
            for (int side = -1; side <= 1; side += 2)
            {
                Horn(mb, new Vector3(side * 0.30f, 0.40f, 0.12f), new Vector3(side * 0.49f, 0.78f, -0.55f),
                     new Vector3(side * 0.60f, 1.02f, -1.40f), 0.21f);
                Horn(mb, new Vector3(side * 0.47f, 0.29f, -0.02f), new Vector3(side * 0.72f, 0.47f, -0.5f),
                     new Vector3(side * 0.88f, 0.55f, -1.13f), 0.16f);
                Horn(mb, new Vector3(side * 0.46f, 0.03f, -0.08f), new Vector3(side * 0.68f, 0.05f, -0.4f),
                     new Vector3(side * 0.82f, 0.12f, -0.83f), 0.12f);
                // Adds a 3×3 grid of small cheek spikes per side. Rows step down 0.15 in height
                // and columns step back 0.23 in z, and lower rows reach further out.
                for (int row = 0; row < 3; row++)
                    for (int i = 0; i < 3; i++)
                    {
                        float z = 0.38f - i * 0.23f, h = 0.22f - row * 0.15f;
                        Vector3 o = new Vector3(side * (0.48f + i * 0.025f), h, z);
                        Horn(mb, o, o + new Vector3(side * 0.17f, 0.04f, -0.2f),
                             o + new Vector3(side * (0.27f + row * 0.035f), 0.03f - row * 0.04f, -0.48f), 0.11f);
                    }
                mb.Begin();
                mb.QuadF(new Vector3(side * 0.535f, 0.27f, 0.48f), new Vector3(side * 0.457f, 0.23f, 0.83f),
                    new Vector3(side * 0.457f, 0.12f, 0.83f), new Vector3(side * 0.535f, 0.12f, 0.48f), HyPal.ScaleDark, HyPal.ScaleDark);
                mb.QuadF(new Vector3(side * 0.327f, 0.19f, 1.35f), new Vector3(side * 0.298f, 0.18f, 1.51f),
                    new Vector3(side * 0.298f, 0.12f, 1.51f), new Vector3(side * 0.327f, 0.12f, 1.35f), HyPal.ScaleDark, HyPal.ScaleDark);
                mb.End(false);
                HeadPlate(mb, new Vector3(side * 0.47f, 0.31f, 0.63f), new Vector3(0, -0.05f, 0.29f),
                    new Vector3(side * 0.12f, 0.02f, 0), new Vector3(side * 0.03f, 0.12f, -0.03f));
                for (int i = 0; i < 8; i++)
                {
                    float z = 0.5f + i * 0.145f;
                    // Tooth inset narrows toward the snout in two stretches: 0.49 to 0.36 over the
                    // first three teeth, then 0.35 to 0.26. For example, i=4 gives Lerp(0.35,
                    // 0.26, 0.25) = 0.3275.
                    float inset = i < 3 ? Mathf.Lerp(0.49f, 0.36f, i / 3f) : Mathf.Lerp(0.35f, 0.26f, (i - 3) / 4f);
                    // Teeth 2 and 5 are the long fangs at 0.27, and the rest are 0.18. These upper
                    // teeth point downward.
                    float tall = (i == 2 || i == 5) ? 0.27f : 0.18f;
                    Vector3 o = new Vector3(side * inset, -0.065f, z);
                    Tooth(mb, o, o + new Vector3(-side * 0.015f, -tall * 0.65f, -0.005f),
                          o + new Vector3(-side * 0.025f, -tall, -0.045f), 0.046f);
                }
            }
            return mb.ToMesh("tae_hy_head");
        }

        static Mesh JawMesh()
        {
            MB mb = new MB();
            CarvedLoft(mb, new[] { -0.1f, 0.32f, 0.7f, 1.1f, 1.4f },
                new[] { 0.4f, 0.45f, 0.36f, 0.3f, 0.23f },
                new[] { 0.04f, 0.04f, 0.035f, 0.03f, 0.03f },
                new[] { 0.19f, 0.24f, 0.2f, 0.15f, 0.12f },
                HyPal.Mouth, HyPal.Scale, HyPal.Belly, 8);
            for (int side = -1; side <= 1; side += 2)
                for (int i = 0; i < 7; i++)
                {
                    // Seven lower teeth per side narrow from inset 0.42 to 0.23. Every third one
                    // (i = 0, 3, 6) is taller at 0.21, and all of them point upward to meet the
                    // upper row.
                    float z = 0.35f + i * 0.16f, inset = Mathf.Lerp(0.42f, 0.23f, i / 6f), tall = i % 3 == 0 ? 0.21f : 0.15f;
                    Vector3 o = new Vector3(side * inset, 0.035f, z);
                    Tooth(mb, o, o + new Vector3(-side * 0.01f, tall * 0.65f, 0),
                          o + new Vector3(-side * 0.025f, tall, -0.035f), 0.04f);
                }
            return mb.ToMesh("tae_hy_jaw");
        }

        static Mesh LimbMesh(float r0, float r1, Color top, Color under)
        {
            MB mb = new MB();
            // Four rings span z 0 to 1 with identical profiles in all three directions, giving a
            // round limb of unit length. Seg scales local z to the actual segment length and x, y
            // to its thickness.
            CarvedLoft(mb, new[] { 0f, 0.3f, 0.7f, 1f },
                new[] { r0, r0 * 1.20f, (r0 + r1) * 0.55f, r1 },
                new[] { r0, r0 * 1.20f, (r0 + r1) * 0.55f, r1 },
                new[] { r0, r0 * 1.20f, (r0 + r1) * 0.55f, r1 },
                top, HyPal.Scale, under, 7);
            return mb.ToMesh("tae_hy_limb");
        }

        static Mesh FootMesh()
        {
            MB mb = new MB();
            float[] a = { -30, 0f, 30, 180f }; // three digits and a shorter rear one
            for (int i = 0; i < 4; i++)
            {
                // The rear digit is squashed to 0.6 length in z through the transform's scale.
                float sc = i == 3 ? 0.6f : 1f;
                mb.xf = Matrix4x4.TRS(new Vector3(0, 0.02f, 0), Quaternion.Euler(0, a[i], 0), new Vector3(1, 1, sc));
                CarvedLoft(mb, new[] { 0f, 0.55f, 1f }, new[] { 0.22f, 0.18f, 0.11f },
                    new[] { 0.34f, 0.22f, 0.12f }, new[] { 0.02f, 0.02f, 0.02f },
                    HyPal.Scale, HyPal.ScaleDark, HyPal.BellyDark, 6);
                // Each digit gets a claw loft from 0.95 to 1.5 that narrows to a point, built in
                // the same rotated frame as its digit.
                CarvedLoft(mb, new[] { 0.95f, 1.5f }, new[] { 0.10f, 0.01f }, new[] { 0.14f, 0.02f },
                    new[] { 0.02f, 0f }, HyPal.Claw, HyPal.Claw, HyPal.Claw, 5);
            }
            // xf is reset so the central pad below is not built in the last digit's rotated frame.
            mb.xf = Matrix4x4.identity;
            CarvedLoft(mb, new[] { -0.30f, 0.30f }, new[] { 0.30f, 0.30f }, new[] { 0.5f, 0.45f },
                new[] { 0.02f, 0.02f }, HyPal.Scale, HyPal.ScaleDark, HyPal.BellyDark, 6);
            return mb.ToMesh("tae_hy_foot");
        }

        static Mesh TailFinMesh()
        {
            MB mb = new MB();
            CarvedLoft(mb, new[] { -0.3f, 0.3f, 0.9f, 1.55f },
                new[] { 0.13f, 0.24f, 0.19f, 0.02f }, new[] { 0.13f, 0.24f, 0.19f, 0.02f },
                new[] { 0.13f, 0.24f, 0.19f, 0.02f }, HyPal.Scale, HyPal.ScaleLight, HyPal.BellyDark, 10);
            for (int ring = 0; ring < 3; ring++)
                for (int i = 0; i < 4; i++)
                {
                    // Each of the three rings holds four spikes 90° apart. Every ring is turned a
                    // further 0.35 rad and sits 0.4 further along z, and the spike reach shrinks
                    // 0.77, 0.66, 0.55.
                    float a = i * Mathf.PI * 0.5f + ring * 0.35f;
                    Vector3 dir = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0);
                    Vector3 root = new Vector3(0, 0, 0.15f + ring * 0.4f);
                    Horn(mb, root + dir * 0.15f, root + dir * 0.45f + Vector3.forward * 0.1f,
                         root + dir * (0.77f - ring * 0.11f) + Vector3.forward * 0.38f, 0.13f);
                }
            return mb.ToMesh("tae_hy_fin");
        }

        static Mesh GashMesh()
        {
            MB mb = new MB();
            // a and d are the two tips of a 1.2-long diamond lying flat just above y=0. The first
            // pair of triangles forms its dark outline.
            Vector3 a = new Vector3(0, 0.02f, -0.6f), d = new Vector3(0, 0.02f, 0.6f);
            mb.TriF(a, new Vector3(0.17f, 0.02f, 0), new Vector3(-0.17f, 0.02f, 0), HyPal.SinewDark);
            mb.TriF(d, new Vector3(0.17f, 0.02f, 0), new Vector3(-0.17f, 0.02f, 0), HyPal.SinewDark);
            // The inner lighter pair is scaled to 0.75 and lifted. The tip works out to y =
            // 0.02*0.75 + 0.015 = 0.03, so it sits above the dark layer.
            mb.TriF(a * 0.75f + Vector3.up * 0.015f, new Vector3(0.07f, 0.035f, 0), new Vector3(-0.07f, 0.035f, 0), HyPal.Sinew);
            mb.TriF(d * 0.75f + Vector3.up * 0.015f, new Vector3(0.07f, 0.035f, 0), new Vector3(-0.07f, 0.035f, 0), HyPal.Sinew);
            return mb.ToMesh("tae_hy_gash");
        }

        Transform Part(string name, Mesh m, Transform parent, bool lit = true)
        {
            GameObject g = new GameObject(name);
            // Passing false to SetParent keeps the new part's local transform at identity under
            // its parent.
            g.transform.SetParent(parent, false);
            g.AddComponent<MeshFilter>().sharedMesh = m;
            MeshRenderer mr = g.AddComponent<MeshRenderer>();
            if (lit) KaijuLighting.Bind(mr, m);
            else { mr.sharedMaterial = Mats.Add; Fx.NoShadow(mr); }
            return g.transform;
        }

        static Color TubeColor(int r, int s, int sides)
        {
            // The sine of the side angle picks the band. With 14 sides, s=10 sits at about 257°
            // with a sine near -0.97, which is belly, while s=3 sits at about 77° with a sine near
            // 0.97, which is dark dorsal. Odd rings take the alternate tone.
            float n = Mathf.Sin(s * Mathf.PI * 2f / sides);
            if (n < -0.4f) return r % 2 == 0 ? HyPal.Belly : HyPal.BellyDark;
            if (n > 0.5f) return r % 2 == 0 ? HyPal.ScaleDark : MB.Mul(HyPal.ScaleDark, 1.25f);
            return r % 2 == 0 ? HyPal.Scale : HyPal.ScaleLight;
        }

        void BuildModel()
        {
            // Mats.Init runs first because Part reads Mats.Add for unlit parts.
            Mats.Init();
            root = new GameObject("TAE_Hydra").transform;
            torsoT = Part("torso", TorsoMesh(), root);
            // Each of these meshes is built once and shared by all three heads, so a change to one
            // mesh's data shows on every head.
            Mesh headSkin = HeadMesh(false), headBone = HeadMesh(true), jaw = JawMesh(), gash = GashMesh();
            for (int i = 0; i < 3; i++)
            {
                neckTube[i] = new Tube("tae_hy_neck", NeckN, 14, true,
                    (r, s) => TubeColor(r, s, 14), root, true, true);
                // Heads and skulls hang from root, not from the neck tube, so their placement has
                // to be set separately each frame. The jaw is a child of the head at a fixed
                // offset, so it moves with it.
                headT[i] = Part("head", headSkin, root);
                jawT[i] = Part("jaw", jaw, headT[i]);
                jawT[i].localPosition = new Vector3(0, -0.1f, 0.18f);
                BuildEyes(i);
                // In the sinew colouring, rings 14 and up alternate bone tones. Lower rings stripe
                // by side, with every fourth ring flecked with bone.
                sinewTube[i] = new Tube("tae_hy_sinew", NeckN, 8, false, (r, s) => r >= 14
                    ? (r % 2 == 0 ? HyPal.Bone : HyPal.BoneDark)
                    : (r % 4 == 3 && s % 2 == 0 ? HyPal.Bone : s % 2 == 0 ? HyPal.Sinew : HyPal.SinewDark), root, false, true);
                sinewTube[i].rend.enabled = false;
                skullT[i] = Part("skull", headBone, root);
                skullT[i].gameObject.SetActive(false);
                // Three gash parts are made per head and stored at i*3+s, all starting hidden.
                for (int s = 0; s < 3; s++) { gashT[i * 3 + s] = Part("gash", gash, root); gashT[i * 3 + s].gameObject.SetActive(false); }
            }
            BuildWound();
            tailTube = new Tube("tae_hy_tail", TailN, 14, true, (r, s) => TubeColor(r, s, 14), root, true, true);
            finT = Part("fin", TailFinMesh(), root);
            secondTail = new Tube("ghidorah_second_tail", TailN, 14, true, (r, side) => TubeColor(r, side, 14), root, true, true);
            secondTailTip = Part("second_tail_spikes", TailFinMesh(), root);
            Mesh leg = LimbMesh(0.7f, 0.39f, HyPal.ScaleDark, HyPal.BellyDark), sho = LimbMesh(0.36f, 0.22f, HyPal.ScaleDark, HyPal.BellyDark);
            Mesh fo = FootMesh(), boneMesh = LimbMesh(0.2f, 0.09f, HyPal.ScaleDark, HyPal.Scale);
            for (int s = 0; s < 2; s++)
            {
                // legSeg holds three parts per side at s*3: thigh, shin and foot.
                legSeg[s * 3] = Part("thigh", leg, root);
                legSeg[s * 3 + 1] = Part("shin", sho, root);
                legSeg[s * 3 + 2] = Part("foot", fo, root);
                Wing w = wings[s];
                var mb = new MB();
                Color m = HyPal.Membrane, li = HyPal.MembraneLight;
                Color[] cols = { m, m, MB.Mul(m, 1.10f), MB.Mul(li, 0.8f), li, MB.Mul(li, 0.8f), li, MB.Mul(li, 0.8f), MB.Mul(li, 0.9f), m };
                // Ten vertices are seeded at the origin carrying the membrane colours. They are
                // the first ten entries of mb.v, which is copied into w.v, and MarkDynamic is set
                // on the mesh.
                for (int i = 0; i < 10; i++) mb.V(Vector3.zero, cols[i]);
                BuildWingFolds(mb);
                w.mesh = mb.ToMesh("tae_hy_wing"); w.mesh.MarkDynamic();
                w.v = new List<Vector3>(mb.v);
                GameObject wg = new GameObject("wing");
                wg.transform.SetParent(root, false);
                wg.AddComponent<MeshFilter>().sharedMesh = w.mesh;
                w.lighting = KaijuLighting.Bind(wg.AddComponent<MeshRenderer>(), w.mesh);
                for (int i = 0; i < 5; i++) w.bone[i] = Part("wingbone", boneMesh, root);
            }
            BuildGhidorah();
        }

        Vector3 OnGround(Vector3 p) => KaijuTerrain.Foot(p, groundY, S);

        void Seg(Transform t, Vector3 a, Vector3 b, float thick)
        {
            Vector3 d = b - a; float len = d.magnitude;
            t.position = a;
            // Aims local z at b. When the segment is within about 11° of vertical (|d.y| >
            // 0.98·len), fwd is used as the up hint instead of world up, since an up nearly
            // parallel to the direction gives an unstable rotation. A near-zero length keeps the
            // previous rotation, and the z scale never goes below 0.01.
            if (len > 0.0001f) t.rotation = Quaternion.LookRotation(d / len, Mathf.Abs(d.y) > 0.98f * len ? fwd : Vector3.up);
            t.localScale = new Vector3(thick, thick, Mathf.Max(0.01f, len));
        }

        /// <summary>Elbow solve with the reach clamped inside the fold range.</summary>
        internal static Vector3 Elbow(Vector3 start, ref Vector3 end, float l1, float l2, Vector3 pole)
        {
            Vector3 d = end - start;
            float dist = d.magnitude;
            Vector3 dir = dist > 1e-4f ? d / dist : Vector3.down;
            // The reach is clamped between |l1-l2|+0.01 and 98.5% of l1+l2, and end is written
            // back through the ref, so callers see the clamped target. A zero-length reach falls
            // back to pointing down.
            dist = Mathf.Clamp(dist, Mathf.Abs(l1 - l2) + 0.01f, (l1 + l2) * 0.985f);
            end = start + dir * dist;
            // x is the distance along dir to the foot of the elbow, and h is its height off that
            // line. For l1=l2=1 and dist 1.5, x = 2.25/3 = 0.75 and h = √(1-0.5625) ≈ 0.66.
            float x = (l1 * l1 - l2 * l2 + dist * dist) / (2 * dist);
            float h = Mathf.Sqrt(Mathf.Max(0, l1 * l1 - x * x));
            // pole is used as a direction: its component along dir is removed, and it falls back
            // to dir×right when nothing is left.
            Vector3 p = pole - dir * Vector3.Dot(pole, dir);
            p = p.sqrMagnitude > 1e-6f ? p.normalized : Vector3.Cross(dir, Vector3.right).normalized;
            return start + dir * x + p * h;
        }

        void StepLimb(Limb L, Vector3 rest, float maxDist, bool mayStep, float dt, float dur, float lift)
        {
            // The first call plants the limb at rest, with stepT -1 meaning no step is in
            // progress.
            if (!L.set) { L.set = true; L.planted = rest; L.cur = rest; L.stepT = -1; }
            if (L.stepT >= 0)
            {
                L.stepT += dt / dur;
                float t = Mathf.Clamp01(L.stepT);
                // The step target is reset to rest every tick, so a foot already in the air keeps
                // chasing a moving body. Lift follows sin(πt), peaking halfway. With dur 0.5 and
                // dt 0.02, a step takes 25 ticks.
                L.to = rest;
                L.cur = Vector3.Lerp(L.from, L.to, Fx.SS(0, 1, t)) + Vector3.up * (Mathf.Sin(t * Mathf.PI) * lift);
                if (t >= 1)
                {
                    L.stepT = -1; L.planted = L.to; L.cur = L.planted;
                    // Footfall runs once, on the tick the step completes.
                    Footfall(L.planted);
                }
            }
            else
            {
                L.cur = L.planted;
                // A new step starts only when allowed and when rest has drifted more than maxDist
                // from the planted point. For example, maxDist 2 with a drift of 2.5 starts a
                // step.
                if (mayStep && (L.planted - rest).sqrMagnitude > maxDist * maxDist)
                {
                    L.stepT = 0; L.from = L.planted; L.to = rest;
                }
            }
        }

        void Footfall(Vector3 p)
        {
            Vector3 n;
            // Contact may move p onto the terrain. When it reports no contact, the footfall
            // produces no effects.
            if (!KaijuTerrain.Contact(ref p, out n)) return;
            // A step counts as heavy when bodySpeed exceeds 8*S. Heavy steps get a bigger sag
            // kick, dust, blast, sound and shake, always throw pebbles (light steps do half the
            // time) and crack the ground 60% of the time.
            bool heavy = bodySpeed > 8f * S;
            sagVel -= (heavy ? 1.5f : 0.9f) * S;
            Fx3D.DustPuff(p + Vector3.up * 0.3f, (heavy ? 2f : 1.3f) * S);
            if (UnityEngine.Random.value < 0.5f || heavy)
                Fx3D.Pebbles(p + Vector3.up * 0.1f, Vector3.up, heavy ? 5 : 3, heavy ? 6f : 4f, S);
            Fx.Blast(p, (heavy ? 3.5f : 2.4f) * S, heavy ? 5f : 2.5f);
            if (heavy && UnityEngine.Random.value < 0.6f)
                Fx.GroundCrack(p, Vector3.up, 1.5f * S, false, false, false);
            Sfx.Play(Sfx.Thump, p, heavy ? 0.8f : 0.55f, heavy ? 0.45f : 0.55f);
            ScreenFx.Shake(heavy ? 0.32f : 0.18f, 0.12f);
        }
    }
}
