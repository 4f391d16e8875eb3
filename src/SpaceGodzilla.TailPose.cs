/*
 * Poses and animates the creature's rig each frame, and runs its light, aura, clash, death and
 * cinematic hooks. Tail posing builds a target pose for twelve segments plus a tip point and can
 * bend it along a curve. It then runs a damped Verlet rope toward that target, applies length,
 * giant and ground constraints, and writes rotations back into the shared joint and world arrays.
 * TwoBone solves a three-joint limb against a target and pole in the same arrays, and WriteBones
 * copies joint, world and scale onto the transforms, so it belongs after the posing steps. Death
 * and cinema holds run as coroutines that flip shared flags such as dying, dead, busy, staying and
 * cineHeld, which the other methods read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class SpaceGodzilla
    {
        /// <summary>
        /// Solves the chain a→b→c so c lands on target, or as close as reach allows, with the bend
        /// toward pole. It reads world of a's parent and local[a] for the starting frame and
        /// overwrites world and joint of a, b and c.
        /// </summary>
        void TwoBone(int a, int b, int c, Vector3 target, Vector3 pole)
        {
            int pa = Parent[a];
            // qp is a's world rotation before solving; oldUp and oldLo below are the rest segment
            // directions in that frame.
            Quaternion qp = world[pa] * local[a];
            joint[a] = joint[pa] + world[pa] * (restOff[a] * S);
            Vector3 pj = joint[a];
            float la = restOff[b].magnitude * S;
            float lb = restOff[c].magnitude * S;
            Vector3 to = target - pj;
            float d = to.magnitude;
            // If the target sits on the root, the rest direction of the upper segment is used
            // instead, avoiding a divide by zero.
            Vector3 u = d > 0.0001f ? to / d : qp * restOff[b].normalized;
            // Keeps the triangle from going fully straight or fully folded, so h stays positive
            // and the cross products below stay defined. For a target beyond reach, the foot stops
            // short of it along u.
            d = Mathf.Clamp(d, Mathf.Abs(la - lb) + 0.05f * S, la + lb - 0.02f * S);
            Vector3 oldUp = qp * restOff[b];
            Vector3 oldLo = qp * restOff[c];
            Vector3 p = Vector3.ProjectOnPlane(pole, u);
            // A pole parallel to the reach direction has no sideways part, so world up is tried
            // instead.
            if (p.sqrMagnitude < 1e-6f) p = Vector3.ProjectOnPlane(Vector3.up, u);
            p.Normalize();
            // Law of cosines gives the distance from the root, along u, to the point under the
            // knee. With la = lb = 5 and d = 6, along = 36/12 = 3 and h = sqrt(25 - 9) = 4.
            float along = (la * la - lb * lb + d * d) / (2f * d);
            float h = Mathf.Sqrt(Mathf.Max(0f, la * la - along * along));
            Vector3 knee = pj + u * along + p * h;
            Vector3 foot = pj + u * d;
            Vector3 n0 = Vector3.Cross(oldUp, oldLo);
            Vector3 n1 = Vector3.Cross(knee - pj, foot - knee);
            // Rest segments lying in one line give no bend plane, so a plane through world up is
            // used.
            if (n0.sqrMagnitude < 1e-8f) n0 = Vector3.Cross(oldUp, Vector3.up);
            if (n1.sqrMagnitude < 1e-8f) n1 = n0;
            // Carries the rest upper direction and its bend normal onto the solved knee direction
            // and new normal; applied to qp, this gives the upper bone's world rotation.
            Quaternion upA = Quaternion.LookRotation(knee - pj, n1) * Quaternion.Inverse(Quaternion.LookRotation(oldUp, n0));
            world[a] = upA * qp;
            joint[b] = pj + world[a] * (restOff[b] * S);
            Vector3 oldLo2 = world[a] * restOff[c];
            // Carries the old bend normal through the same upper rotation, so the lower alignment
            // twists consistently with the upper one.
            Vector3 newN0 = world[a] * Quaternion.Inverse(qp) * n0;
            Quaternion low = Quaternion.LookRotation(foot - joint[b], n1) * Quaternion.Inverse(Quaternion.LookRotation(oldLo2, newN0));
            // world[b] is built from world[a] alone, so no rest local rotation of b is applied. c
            // then sits lb from b, at the clamped foot, and copies b's rotation.
            world[b] = low * world[a];
            joint[c] = joint[b] + world[b] * (restOff[c] * S);
            world[c] = world[b];
        }
        float TipLen => SgTailTip * S;
        /// <summary>
        /// Runs in three stages: a target pose for segments T0..T0+11 from waves, springs and aim;
        /// then a 13-point Verlet rope that chases it; then writing the rope back as segment
        /// rotations and joints.
        /// </summary>
        void PoseTail(float dt, float lev, float fly, float fr)
        {
            // Turning swings the tail against the yaw rate.
            float swish = -yawRateS * 0.06f;
            float liftB = lev * (1f - fly) * 14f;
            float whip = Mathf.Max(tailWhip, fr * 0.8f);
            for (int i = 0; i < 12; i++)
            {
                // f runs from 1/12 at the base to 1 at the last segment and scales most amplitudes
                // up toward the tip.
                float f = (i + 1f) / 12f;
                // The per-index phase offsets (-0.45, -0.55, -0.4) delay each segment behind the
                // one before it, so every wave travels from base to tip. The idle breath sway
                // drops to 40% in full flight.
                float w = Mathf.Sin(breath * 1.1f - i * 0.45f) * (2f + 3f * f) * (1f - 0.6f * fly)
                    + fly * Mathf.Sin(flyPhase * 2f - 1.8f - i * 0.55f) * (3f + 6f * f)
                    + walkK * Mathf.Sin(gaitPhase - i * 0.4f) * 3f * (0.4f + f);
                float yaw = swingS.x / 12f * (0.6f + 0.8f * f) + (swish + w) * (0.5f + f)
                    + whip * Mathf.Sin(Time.time * 6f - i * 0.7f) * 6f * f;
                // Lift bends the first three segments up and the rest slightly down. While lev is
                // below 1, the first three also get up to 5 degrees of extra pitch.
                float pitch = -(liftS.x / 12f) * (1.4f - 0.8f * f) + liftB * (i < 3 ? 1f : -0.15f)
                    + (1f - lev) * (i < 3 ? 5f : 0f) + fly * Mathf.Cos(flyPhase * 2f - 1.8f - i * 0.55f) * 2.5f;
                // In flight, the base pitches by up to -40 degrees and segments 1 to 3 by up to
                // -6.
                if (fly > 0.01f) pitch += fly * (i == 0 ? -40f : (i < 4 ? -6f : 0f));
                local[T0 + i] = Quaternion.Euler(pitch, yaw, 0f);
                // Chain is called for each segment before the next segment's local rotation is
                // set; the flight step below reads this bone's joint and world right after it.
                Chain(T0 + i);
                if (fly > 0.01f && i > 0)
                {
                    int x = T0 + i; int up = T0 + i - 1;
                    Vector3 dir = (joint[x] - joint[up]).normalized;
                    Vector3 axis = world[x] * restAxis[x];
                    // Turns the segment's rest axis partway onto the line from the previous joint,
                    // by up to half in full flight.
                    world[x] = Quaternion.Slerp(world[x], Quaternion.FromToRotation(axis, dir) * world[x], fly * 0.5f);
                }
            }
            // Tail aim: from segment 2 outward, the rest of the tail is bent so the tip swings
            // toward tailAim, by ac times 35% of the needed turn per step, over two passes.
            float ac = Mathf.Clamp01(tailAimS.x);
            if (ac > 0.01f)
            {
                for (int pass = 0; pass < 2; pass++)
                for (int i = 2; i < 12; i++)
                {
                    int x = T0 + i;
                    // The tip is recomputed from bone 30 and TipLen for every segment.
                    Vector3 tip = joint[30] + world[30] * (restAxis[30] * TipLen);
                    Vector3 from = tip - joint[x];
                    Vector3 to = tailAim - joint[x];
                    // Skipped when the tip or aim point sits on this joint, where FromToRotation
                    // has no defined direction.
                    if (from.sqrMagnitude < 1e-4f || to.sqrMagnitude < 1e-4f) continue;
                    Quaternion add = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(from, to), ac * 0.35f);
                    for (int j = i; j < 12; j++)
                    {
                        int b = T0 + j;
                        world[b] = add * world[b];
                        // Outboard joints rotate about joint[x], which itself stays put.
                        if (j > i) joint[b] = joint[x] + add * (joint[b] - joint[x]);
                    }
                }
            }
            // The posed joints plus the tip make 13 target points; tLen stores the 12 lengths the
            // rope must keep.
            for (int i = 0; i < 12; i++) tpTarget[i] = joint[T0 + i];
            tpTarget[12] = joint[30] + world[30] * (restAxis[30] * TipLen);
            for (int i = 0; i < 12; i++) tLen[i] = (tpTarget[i + 1] - tpTarget[i]).magnitude;
            // Curving runs after tLen is taken, so it moves the targets but not the rope lengths.
            if (tailCurveW > 0.001f) CurveTarget(Mathf.Clamp01(tailCurveW));
            // Snaps the rope onto the target on first use, or when the root has jumped more than
            // 15*S (225 is 15 squared), so the rope does not whip across a teleport.
            if (!tailInit || (tp[0] - tpTarget[0]).sqrMagnitude > 225f * S * S)
            {
                for (int i = 0; i < 13; i++)
                {
                    tp[i] = tpTarget[i]; tpPrev[i] = tpTarget[i]; tGround[i] = groundY;
                }
                tailInit = true;
            }
            // One ground height is sampled per call, round robin, so each of the 13 points is
            // refreshed every 13 calls.
            tGround[tailRR] = GroundAt(tp[tailRR]);
            tailRR = (tailRR + 1) % 13;
            float stiff = Mathf.Max(0.2f, tailStiff) * (tailHurt ? 0.6f : 1f);
            // Two half steps per call, with dt capped at 0.04. At 60 fps, h = 0.0167 * 0.5 ≈
            // 0.0083.
            float h = Mathf.Min(dt, 0.04f) * 0.5f;
            for (int s = 0; s < 2; s++)
            {
                // The root is pinned to its target every substep; the constraints below only move
                // points outward from it.
                tp[0] = tpTarget[0]; tpPrev[0] = tpTarget[0];
                for (int i = 1; i < 13; i++)
                {
                    float f = i / 12f;
                    // Verlet velocity from the last position, losing 0.7% per substep.
                    Vector3 v = (tp[i] - tpPrev[i]) * 0.993f;
                    tpPrev[i] = tp[i];
                    tp[i] += v;
                    tp[i] += Vector3.down * (24f * S * h * h * (0.4f + 0.6f * f));
                    // Pull stiffness eases from 16 at the base to 1.9 at the tip, by f squared.
                    // With h ≈ 0.0083, the base closes about 12.5% of its gap per substep and the
                    // tip about 1.6%.
                    float kk = Mathf.Lerp(16f, 1.9f, f * f) * stiff;
                    tp[i] = Vector3.Lerp(tp[i], tpTarget[i], 1f - Mathf.Exp(-kk * h));
                }
                // Three forward passes set each point exactly tLen from its predecessor, leaving
                // the root fixed.
                for (int e = 0; e < 3; e++)
                    for (int i = 1; i < 13; i++)
                    {
                        Vector3 d = tp[i] - tp[i - 1];
                        float dist = d.magnitude;
                        if (dist > 1e-5f) tp[i] = tp[i - 1] + d * (tLen[i - 1] / dist);
                    }
                TailAgainstGiants();
                for (int i = 1; i < 13; i++)
                {
                    // Clearance shrinks from 0.55*S at the base to 0.15*S at the tip.
                    float clr = Mathf.Lerp(0.55f, 0.15f, i / 12f) * S;
                    float legal = tGround[i] + clr;
                    if (tp[i].y < legal)
                    {
                        // Downward speed this substep. Points from index 4 outward that hit faster
                        // than 9*S trigger a thud, at most once per 0.25 seconds.
                        float slam = (tpPrev[i].y - tp[i].y) / Mathf.Max(1e-4f, h);
                        if (i >= 4 && slam > 9f * S && Time.time > tailThudAt)
                        {
                            tailThudAt = Time.time + 0.25f;
                            Vector3 g = new Vector3(tp[i].x, tGround[i], tp[i].z);
                            Fx.Blast(g, (1.2f + 0.08f * slam / S) * S, 6f);
                            Chunks.Emit(ChunkKind.Smoke, g + Vector3.up * 0.3f, Vector3.up * (2f * S),
                                Vfx.Dust(g), Vfx.Dust(g), 1.2f * S, 0.5f * S, 1.4f, -0.3f, 0.6f);
                        }
                        tp[i].y = legal;
                        Vector3 pv = tpPrev[i];
                        // After the clamp, horizontal velocity keeps 70% and downward velocity is
                        // cancelled. A point that was already below the ground keeps its upward
                        // velocity.
                        tpPrev[i] = new Vector3(Mathf.Lerp(pv.x, tp[i].x, 0.3f), Mathf.Min(pv.y, legal), Mathf.Lerp(pv.z, tp[i].z, 0.3f));
                    }
                }
            }
            // A NaN in any x coordinate drops the frame without writing bones and forces a snap to
            // the targets on the next call.
            for (int i = 0; i < 13; i++)
                if (float.IsNaN(tp[i].x)) { tailInit = false; return; }
            for (int i = 0; i < 12; i++)
            {
                int x = T0 + i;
                // Each segment's rest offset to the next bone (its rest axis for the last one) is
                // turned onto the rope direction. Near-zero rope segments keep their rotation.
                Vector3 oa = i < 11 ? restOff[x + 1] : restAxis[x];
                Vector3 old = world[x] * oa;
                Vector3 nw = tp[i + 1] - tp[i];
                if (nw.sqrMagnitude > 1e-6f) world[x] = Quaternion.FromToRotation(old, nw) * world[x];
                joint[x] = tp[i];
            }
        }

        /// <summary>
        /// Bends the targets along a quadratic Bezier from the root through tailCtrl to
        /// tailCurveEnd. Each joint goes at its cumulative rest length along the curve, blended by
        /// w. curveS and curveL need the same size, at least two.
        /// </summary>
        void CurveTarget(float w)
        {
            Vector3 sc = tpTarget[0];
            float total = 0f;
            for (int i = 0; i < 12; i++) total += tLen[i];
            // A zero-length tail has nothing to lay out.
            if (total < 1e-3f) return;
            Vector3 c = tailCtrl;
            Vector3 end = tailCurveEnd;
            Vector3 dd = end - sc;
            float lim = total * 0.97f;
            // Pulls the end within 97% of the tail length. A tail totalling 10 with an end 12 away
            // gets its end moved to 9.7 along the same direction.
            if (dd.magnitude > lim) end = sc + dd.normalized * lim;
            int N = curveS.Length;
            curveL[0] = 0f;
            // Samples evenly in t and stores running chord length as the arc length estimate.
            for (int i = 0; i < N; i++)
            {
                float t = i / (N - 1f), m = 1f - t;
                curveS[i] = m * m * sc + 2f * m * t * c + t * t * end;
                if (i > 0) curveL[i] = curveL[i - 1] + (curveS[i] - curveS[i - 1]).magnitude;
            }
            float clen = curveL[N - 1];
            Vector3 tan = (curveS[N - 1] - curveS[N - 2]).normalized;
            float s = 0f;
            int j = 1;
            for (int i = 1; i <= 12; i++)
            {
                // s is joint i's rest distance from the root; because it only grows, the segment
                // search index j never moves back.
                s += tLen[i - 1];
                Vector3 p;
                // Past the sampled curve, the joint continues straight along the last sampled
                // direction.
                if (s >= clen)
                {
                    p = curveS[N - 1] + tan * (s - clen);
                }
                else
                {
                    while (j < N - 1 && curveL[j] < s) j++;
                    float a0 = curveL[j - 1], a1 = curveL[j];
                    p = Vector3.Lerp(curveS[j - 1], curveS[j], a1 > a0 ? (s - a0) / (a1 - a0) : 0f);
                }
                tpTarget[i] = Vector3.Lerp(tpTarget[i], p, w);
            }
        }

        /// <summary>
        /// Each other living giant acts as a vertical cylinder of 85% of its girth, topped 1.2
        /// radii above its centre. Rope points 3..12 inside it are pushed out horizontally to its
        /// surface.
        /// </summary>
        void TailAgainstGiants()
        {
            List<UnitRef> all = Game.Units;
            for (int a = 0; a < all.Count; a++)
            {
                UnitRef r = all[a];
                // Skips empty entries, u itself, non-giants, and dead or unit-less refs.
                if (r == null || r == u || !r.Giant || r.unit == null || r.Dead) continue;
                Vector3 c = r.Center;
                float rad = KaijuOps.Girth(r) * 0.85f;
                if (rad <= 0.1f) continue;
                float top = c.y + rad * 1.2f;
                for (int i = 3; i < 13; i++)
                {
                    Vector3 dd = tp[i] - c;
                    if (tp[i].y > top) continue;
                    dd.y = 0f;
                    float d2 = dd.magnitude;
                    if (d2 >= rad) continue;
                    // A point exactly on the axis is pushed along -fwd.
                    Vector3 dir = d2 > 1e-3f ? dd / d2 : -fwd;
                    tp[i] = new Vector3(c.x, tp[i].y, c.z) + dir * rad;
                    // Moving tpPrev 60% toward the new point keeps only 40% of the push as
                    // velocity.
                    tpPrev[i] = Vector3.Lerp(tpPrev[i], tp[i], 0.6f);
                }
            }
        }

        /// <summary>
        /// Copies position, world rotation times rest rotation, and a uniform scale of S times
        /// boneK onto every one of the BoneN transforms.
        /// </summary>
        void WriteBones()
        {
            for (int i = 0; i < BoneN; i++)
            {
                Transform t = boneT[i];
                t.position = joint[i];
                t.rotation = world[i] * restRot[i];
                float k = S * boneK[i];
                t.localScale = new Vector3(k, k, k);
            }
        }

        /// <summary>
        /// With set cleared, the next StepFeet snaps both feet to their targets.
        /// </summary>
        void ResetFeet() { for (int i = 0; i < 2; ++i) { feet[i].@set = false; feet[i].stepT = -1f; } }

        /// <summary>
        /// Only one foot steps at a time. Each target is the hip point led by 0.38 seconds of
        /// horizontal velocity and placed by OnGround, and a stepping foot keeps following it. When
        /// neither foot steps, the farther one starts a step once far enough and 0.1 seconds after
        /// the last start.
        /// </summary>
        void StepFeet(float dt, Quaternion yawQ)
        {
            gaitT += dt;
            // Read before the loop, so a foot landing this call does not let the other start until
            // the next one.
            bool moving = feet[0].stepT >= 0f || feet[1].stepT >= 0f;
            int pick = -1;
            float pickProg = 0f;
            Vector3 advance = new Vector3(vel3.x, 0f, vel3.z) * 0.38f;
            // Steps shorten from 0.62 to 0.42 seconds as walkK rises.
            float dur = Mathf.Lerp(0.62f, 0.42f, walkK);
            for (int i = 0; i < 2; i++)
            {
                Tread2 t = feet[i];
                Vector3 hipW = new Vector3(pos.x, groundY, pos.z) + yawQ * (new Vector3(Side(i) * SgFootX, 0f, 0.1f) * S);
                Vector3 target = OnGround(hipW + advance);
                if (!t.@set) { t.cur = target; t.@set = true; t.stepT = -1f; }
                if (t.stepT >= 0f)
                {
                    t.stepT += dt / dur;
                    float pr = Mathf.Clamp01(t.stepT);
                    t.to = target;
                    float rise = Mathf.Max(0f, t.to.y - t.from.y);
                    // Smoothstep along the path, plus a sine lift of 1*S and 60% of any climb,
                    // peaking mid-step.
                    t.cur = Vector3.Lerp(t.from, t.to, pr * pr * (3f - 2f * pr)) + Vector3.up * (Mathf.Sin(pr * Mathf.PI) * (1f * S + rise * 0.6f));
                    // Foot 0 sweeps gaitPhase over 0..π and foot 1 over π..2π.
                    gaitPhase = (i == 0 ? 0f : Mathf.PI) + pr * Mathf.PI;
                    if (t.stepT >= 1f) { t.stepT = -1f; t.cur = t.to; Footfall(t.cur, i); }
                }
                else
                {
                    // Height gaps count at 60%: a foot 1 unit off horizontally and 1 unit in
                    // height scores 1.6.
                    float dist = Hydra.Flat(t.cur, target) + Mathf.Abs(t.cur.y - target.y) * 0.6f;
                    if (dist > pickProg) { pickProg = dist; pick = i; }
                }
            }
            if (!moving && pick >= 0 && pickProg > Mathf.Lerp(1.3f, 0.9f, walkK) * S && gaitT > 0.1f)
            {
                gaitT = 0f;
                feet[pick].stepT = 0f;
                feet[pick].from = feet[pick].cur;
                // The weight goes to the foot that stays planted.
                weightSide = Side(1 - pick);
            }
        }

        void Footfall(Vector3 at, int s)
        {
            // The downward kick on offS.v grows with walkK.
            offS.v += Vector3.down * (1.6f * S * (0.5f + walkK));
            weightSide = Side(s);
            Fx3D.DustPuff(at + Vector3.up * 0.2f, 1.1f * S * Titans.Smoke);
            Fx.Blast(at, 2.6f * S, 6f);
            // Shake is throttled to once per 0.35 seconds and needs Vfx.Seen to pass.
            if (Time.time > stompT && Vfx.Seen(at, 10f))
            {
                stompT = Time.time + 0.35f;
                ScreenFx.Shake(0.1f + 0.08f * walkK, 0.1f);
            }
        }

        /// <summary>
        /// Sets emissive tints for shoulders, body, spikes, crown and eyes from charge and psy.
        /// While dying or dead, each part fades over its own Fx.SS window of deathT01, from the
        /// spikes (0 to 0.25) to the eyes (0.85 to 1). Otherwise DeathDark is 0 and the factor
        /// stays 1.
        /// </summary>
        void ShowLight(float dt)
        {
            float ch = Mathf.Clamp01(chargeS.x);
            float ps = Mathf.Clamp01(psyS.x);
            float dim = DeathDark;
            for (int i = 0; i < 2; i++)
            {
                if (shoulderGone[i]) continue;
                float stage = shoulderStage[i];
                // A damaged shoulder flickers with Perlin noise between 0.5 and 1, faster at
                // higher stages; an undamaged one uses 1.
                float crk = stage > 0f ? 0.5f + 0.5f * Mathf.PerlinNoise(Time.time * (6f + 6f * stage), i * 7f) : 1f;
                float sh = (0.35f + 1.6f * ch + 0.8f * ps + 0.5f * stage * crk) * (1f - dim * Fx.SS(0.55f, 0.75f, deathT01));
                Tint(i == 0 ? 401 : 402, 1 + i, Color.Lerp(Color.white, new Color(1.25f, 1.05f, 1.45f), ch), Color.Lerp(SgPal.PsyDeep, SgPal.Psy, ch) * sh);
            }
            Tint(403, 3, Color.Lerp(Color.white, new Color(1.2f, 1.05f, 1.4f), ch), Color.Lerp(SgPal.PsyDeep, SgPal.Psy, ch) * ((0.25f + 1.3f * ch + 0.4f * ps) * (1f - dim * Fx.SS(0.3f, 0.5f, deathT01))));
            if (!spikesGone) Tint(404, 4, Color.white, SgPal.PsyDeep * ((0.2f + 0.9f * ch) * (1f - dim * Fx.SS(0f, 0.25f, deathT01))));
            if (!crownGone) Tint(405, 5, Color.white, SgPal.CoronaHot * ((0.3f + 1.2f * ch + 1.6f * Mathf.Clamp01(mouthS.x)) * (1f - dim * Fx.SS(0.75f, 0.9f, deathT01))));
            // Eyes brighten with eyeS and gain 0.8 while hurtT is positive.
            float em = 0.9f + 2.2f * Mathf.Clamp01(eyeS.x) + (hurtT > 0f ? 0.8f : 0f);
            Tint(406, 6, Color.white, SgPal.Corona * (em * (1f - dim * Fx.SS(0.85f, 1f, deathT01))));
        }

        /// <summary>
        /// Draws glow, motes, glints, a ground ring while levitating and shoulder trails in flight.
        /// Nothing is drawn while dead, gone or dying, or before the pose is set.
        /// </summary>
        void Aura(float dt)
        {
            if (dead || gone || !poseSet || dying) return;
            float ch = Mathf.Clamp01(0.25f + 0.75f * chargeS.x + 0.5f * psyS.x);
            Glyphs.Glow(joint[2], 1.5f * S, (5f + 4f * ch) * S, Pal.A(SgPal.Psy, 0.06f + 0.1f * ch));
            moteT -= dt;
            // The timer catches up: a 0.1-second frame emits two or three motes, holding one per
            // 0.045 seconds.
            while (moteT <= 0f)
            {
                moteT += 0.045f;
                Vector3 pt = joint[1] + UnityEngine.Random.insideUnitSphere * (4.5f * S) + Vector3.up * (1.5f * S);
                float pc = UnityEngine.Random.value;
                // About 45% white, 35% Psy and 20% Magenta.
                var col = pc < 0.45f ? Color.white : (pc < 0.8f ? SgPal.Psy : SgPal.Magenta);
                Chunks.Emit(ChunkKind.Spark, pt, UnityEngine.Random.insideUnitSphere * 0.7f + Vector3.up * 0.5f,
                    col, SgPal.PsyDeep, 0.07f * S, 0.01f, UnityEngine.Random.Range(1.2f, 2.4f), -0.12f, 0.9f, groundY);
            }
            glintT -= dt;
            if (glintT <= 0f)
            {
                // Higher ch shortens the gap; at ch = 1 it is 0.0375 to 0.1125 seconds.
                glintT = UnityEngine.Random.Range(0.06f, 0.18f) / (0.6f + ch);
                // 0 and 1 pick a shoulder and 2 the crown. 3, 4, or a missing shoulder or crown
                // use one of three sail bones.
                int g = UnityEngine.Random.Range(0, 5);
                Vector3 gp;
                if (g < 2 && !shoulderGone[g]) gp = Vector3.Lerp(joint[g == 0 ? ShL : ShR], ShoulderTip(g), UnityEngine.Random.Range(0.3f, 1f));
                else if (g == 2 && !crownGone) gp = CrownTip;
                else gp = joint[Sail0 + UnityEngine.Random.Range(0, 3)] + Vector3.up * (UnityEngine.Random.Range(0.5f, 2.5f) * S) - fwd * (0.4f * S);
                Fx.Star(gp, (0.7f + 1.1f * ch) * S, Color.white, 0.12f);
            }
            // The ground ring appears every half second in the levitating range but not in full
            // flight.
            if (LevK > 0.3f && FlyK < 0.5f)
            {
                fieldT -= dt;
                if (fieldT <= 0f)
                {
                    fieldT = 0.5f;
                    Fx.Ring(GroundPos + Vector3.up * 0.3f, Fx.Rot(Vector3.up, Vector3.forward), 2f * S, (8f + 3f * ch) * S, 1f, Pal.A(SgPal.Psy, 0.22f), true);
                }
            }
            if (FlyK > 0.5f)
            {
                for (int i = 0; i < 2; i++)
                {
                    if (shoulderGone[i]) continue;
                    Vector3 t = ShoulderTip(i);
                    Glyphs.Line(t, t - vel3 * 0.08f - fwd * (2f * S), 0.22f * S, Pal.A(i == 0 ? SgPal.Psy : SgPal.Magenta, 0.35f));
                }
            }
        }

        /// <summary>
        /// Sends a tint only when a weighted colour signature moves 0.03 or more from the last one
        /// sent for that slot. Only tint.r enters the signature, so a tint change in green or blue
        /// alone is not sent.
        /// </summary>
        void Tint(int group, int slot, Color tint, Color emission)
        {
            float sig = emission.r + emission.g * 3.1f + emission.b * 7.3f + tint.r * 0.1f;
            if (Mathf.Abs(sig - shown[slot]) < 0.03f) return;
            shown[slot] = sig;
            skin.TintGroup(group, tint, emission);
        }

        /// <summary>
        /// Both sides must be free in Combat. A beast needs its ray loaded, a hydra must be free
        /// with breath or charge clash ready, and any other kind is refused.
        /// </summary>
        bool CanClash(UnitRef t)
        {
            if (t == null || t.unit == null || t.Dead) return false;
            if (!Combat.Free(t) || !Combat.Free(u)) return false;
            if (t.beast != null) return t.beast.RayLoaded;
            if (t.hydra != null) return t.hydra.Free && (t.hydra.BreathReady || t.hydra.ChargeClashReady);
            return false;
        }
        /// <summary>
        /// A behemoth gets ClashEnd and nothing more. A hydra spends its clash and takes the 0.4
        /// blast only if it was fighting and won is true.
        /// </summary>
        void EndClash(Behemoth be, Hydra hy, bool won, Vector3 push)
        {
            staying = false;
            if (be != null) { be.ClashEnd(won, push); return; }
            if (hy != null)
            {
                bool was = hy.Fighting;
                if (was) hy.ClashSpend();
                hy.Undirect();
                if (won && was) hy.TakeBlast(0.4f, push);
            }
        }

        float DeathDark => (dying || dead) ? 1f : 0f;
        /// <summary>
        /// A negative deathFade reads as 0.
        /// </summary>
        float deathT01 => deathFade < 0f ? 0f : Mathf.Clamp01(deathFade);

        /// <summary>
        /// The death cue plays on every call, before the guard; the rest runs once.
        /// </summary>
        void BeginDeath(UnitRef by)
        {
            calls.Play(KaijuCue.SgodDeath, C, 0.1f, 1f);
            if (dying || dead) return;
            // With no killer given, a hit within the last 3 seconds supplies one.
            if (by == null && lastHitBy != null && Time.time - lastHitAt < 3f) by = lastHitBy;
            StopAllCoroutines();
            ScreenFx.EndHitstopNow();
            ReleaseAll();
            ClearPrison(true);
            ShieldOff(false);
            DropClub();
            Combat.EndActor(u);
            dying = true; deathT = 0f;
            busy = true; evading = false; staying = false; inSky = false; downT = 0f; headBusy = false;
            deathHold = true; hp = 0f;
            // Keeps the host at 1 health or more so it outlives the sequence; DeathRun finishes it
            // afterward.
            try { if (u != null && u.unit != null && !u.Dead) u.Health = Mathf.Max(1f, u.Health); } catch (Exception) { }
            // FalseKing needs a living beast killer and both shoulders lost. Otherwise, 8 or more
            // crystals with at most one shoulder lost gives CosmicCollapse, and anything else
            // gives Defiant.
            IEnumerator seq = (by != null && by.beast != null && by.unit != null && !by.Dead && ShouldersLost >= 2)
                ? FalseKing(by)
                : (crystals.Count >= 8 && ShouldersLost <= 1 ? CosmicCollapse() : Defiant(by));
            StartCoroutine(DeathRun(seq));
        }
        /// <summary>
        /// Steps the sequence through Combat.Step once per frame, using a stack for nested
        /// enumerators. Combat.Actor is set to u for each step and restored even on error. An
        /// exception ends the sequence early, but the finish still runs.
        /// </summary>
        IEnumerator DeathRun(IEnumerator seq)
        {
            var nest = new Stack<IEnumerator>();
            nest.Push(seq);
            while (true)
            {
                bool more;
                UnitRef pushed = Combat.Actor;
                Combat.Actor = u;
                try { more = Combat.Step(nest); }
                catch (Exception e)
                {
                    Plugin.WarnOnce("sgdeath", "SpaceGodzilla error (death): " + e);
                    more = false;
                }
                finally { Combat.Actor = pushed; }
                if (!more) break;
                yield return null;
            }
            for (int i = 0; i < crystals.Count; i++) if (crystals[i] != null) crystals[i].Dormant();
            crystals.Clear();
            // Crystals go dormant and are cleared, the flags switch to dead, and the host is set
            // to 1 health and given 1e6 damage.
            dying = false; dead = true; deathHold = false;
            takeRaw = true; deathFade = 1f;
            try { if (u != null && u.unit != null && !u.Dead) { u.Health = 1f; u.Damage(1e6f, Vector3.down, u); } }
            catch (Exception e) { Plugin.WarnOnce("sgdeath2", "Could not finish SpaceGodzilla's host: " + e.Message); }
        }

        internal bool CinemaReady => Fighting && !busy && downT <= 0f && !cineHeld && !held && !inSky && !gone;
        internal Vector3 CinemaFace => HeadPos;

        /// <summary>
        /// Refuses when not fighting, downed, held or in the sky, or when Combat.May denies u.
        /// Otherwise it interrupts any busy action and starts the held pose.
        /// </summary>
        internal bool CinemaHold()
        {
            if (!Fighting || downT > 0f || held || inSky) return false;
            if (!Combat.May(u)) return false;
            if (busy) Interrupt();
            // A negative cineRoar means no roar yet; CinemaRoar sets it to 0.
            cineAt = Time.unscaledTime; cineRoar = -1f;
            cineLook = BodyCenter + fwd * (30f * S);
            StartCoroutine(Run(CinemaHeld(), false, false));
            Combat.Bind(u, Combat.Kind.Cinema);
            return true;
        }
        IEnumerator CinemaHeld()
        {
            cineHeld = true; staying = true;
            if (stance == default(Stance)) SetStance(Stance.Levitate);
            // Ends on CinemaRelease, on leaving the fight, or 1.5 unscaled seconds after cineAt,
            // which CinemaHold, CinemaPose and CinemaRoar refresh. Unscaled time keeps the limit
            // independent of time scale.
            while (cineHeld && Fighting && Time.unscaledTime - cineAt < 1.5f)
            {
                float dt = Time.deltaTime;
                headBusy = true;
                TurnTo(cineLook, 60f, dt);
                headLook = cineLook;
                vel = Vector3.MoveTowards(vel, Vector3.zero, 10f * S * dt);
                altWant = LevH * 0.8f;
                if (cineRoar < 0f)
                {
                    // Before the roar, charge, eye glow, jaw and arms scale with cineSnarl from
                    // CinemaPose.
                    charge = 0.3f + 0.5f * cineSnarl;
                    psyK = 0.3f * cineSnarl;
                    eyeK = 0.4f + 0.6f * cineSnarl;
                    jawWant = 0.15f * cineSnarl;
                    for (int i = 0; i < 2; i++)
                    {
                        armAim[i] = C + right * (Side(i) * 3.2f * S) + fwd * (1.5f * S);
                        armW[i] = 0.4f * cineSnarl;
                    }
                }
                else
                {
                    cineRoar += dt;
                    float k = Fx.SS(0f, 0.3f, cineRoar);
                    roarK = k; jawWant = k; charge = 1f; psyK = k; eyeK = 1f;
                    for (int i = 0; i < 2; i++)
                    {
                        armAim[i] = C + right * (Side(i) * 5f * S) + Vector3.up * (1.5f * S);
                        armW[i] = k; armDir[i] = right * Side(i);
                    }
                    // About 20 bolts and 10 rings per second at small frame times.
                    if (UnityEngine.Random.value < dt * 20f)
                    {
                        int g = UnityEngine.Random.Range(0, 2);
                        if (!shoulderGone[g])
                            Glyphs.Bolt(ShoulderTip(g), ShoulderTip(g) + UnityEngine.Random.onUnitSphere * (6f * S), 0.1f * S, Pal.A(SgPal.Corona, 0.7f), SgPal.Tip, 0.6f * S);
                    }
                    if (UnityEngine.Random.value < dt * 10f)
                        Fx.Ring(C, UnityEngine.Random.rotation, 2f * S, 16f * S, 0.5f, Pal.A(SgPal.Psy, 0.3f), true);
                }
                yield return null;
            }
            // Clears the roar state so a later hold starts without it.
            cineHeld = false; cineRoar = -1f; roarK = 0f; staying = false;
        }
        internal void CinemaPose(Vector3 look, float snarl, bool roaring)
        {
            if (!cineHeld) return;
            cineAt = Time.unscaledTime;
            cineLook = look; cineSnarl = snarl;
        }
        internal void CinemaRoar()
        {
            // The roar cue plays even with no hold active; the rest needs one.
            calls.Play(KaijuCue.SgodRoar, C, 2f);
            if (!cineHeld) return;
            cineAt = Time.unscaledTime;
            cineRoar = 0f;
            Jolt(-fwd, 0.5f);
            Fx.Star(C, 8f * S, SgPal.Psy, 0.3f);
            Fx3D.Flash(C, SgPal.Psy, 40f * S, 5f, 0.4f);
            Fx.Ring(C, Fx.Rot(fwd, Vector3.up), 1f * S, 20f * S, 0.6f, Pal.A(SgPal.Psy, 0.5f));
        }
        /// <summary>
        /// The held loop sees this on its next frame and ends.
        /// </summary>
        internal void CinemaRelease() { cineHeld = false; }
        internal void CinemaBurst()
        {
            Fx.Ring(C, Fx.Rot(fwd, Vector3.up), 1f * S, 16f * S, 0.4f,
                Pal.A(UnityEngine.Random.value < 0.5f ? SgPal.Psy : SgPal.Corona, 0.5f));
            for (int i = 0; i < 2; i++) if (!shoulderGone[i]) Fx.Star(ShoulderTip(i), 2f * S, SgPal.Crystal, 0.12f);
            Fx3D.DustPuff(GroundPos + UnityEngine.Random.insideUnitSphere * (6f * S) + Vector3.up * 0.3f,
                2.4f * S * Titans.Smoke);
        }
        internal void EyeView(out Vector3 eye, out Vector3 outward)
        {
            eye = HeadPos;
            // Uses bone 4's forward once the pose is set, else fwd.
            outward = poseSet ? (world[4] * Vector3.forward).normalized : fwd;
        }
        internal bool SkyReady => Fighting && !busy && downT <= 0f && !held && !gone && FlightAllowed;
        internal bool SkyHeld => skyHeld && Fighting;
    }
}
