/*
 * Runs the lifecycle of her severed body parts and the trigger for her one-time ultimate.
 * PartsTick is the per-frame driver: it walks the 13 part slots in the shared arrays (partGone,
 * partHp, partGrow, partBack, partStage), bleeds open wounds, and advances every cut piece through
 * PieceTick's state machine. A piece lands, lies, crawls back, is pulled in and knits. Reattach
 * then restores the part and its wounds, while RegrowFromStump dissolves stray pieces and grows
 * the limb anew. UltTick decides when the ultimate may start, using Victim to choose a foe, and
 * the Charge coroutine runs her at that foe.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FennoVio
{
    // Orga: limbs that can be cut off, crawl back to her and knit on again,
    // stumps that regrow, and a one-time charging ultimate.
    internal partial class Orga : MonoBehaviour, IKaiju, IBeamEvader, IClashRole, IClashSwatter
    {
        /// <summary>
        /// Fills the matrix column by column: element i goes to row i % 4, column i / 4, so c[0..3]
        /// form the first column and c[4] lands at row 0, column 1. Fewer than 16 values throws.
        /// </summary>
        static Matrix4x4 MatrixOf(params float[] c)
        {
            var m = new Matrix4x4();
            for (int i = 0; i < 16; i++) m[i % 4, i / 4] = c[i];
            return m;
        }

        /// <summary>
        /// Asks KaijuTerrain.Floor starting 3*S above p with a range of 30*S. When it reports no
        /// hit, groundY is used instead, so callers always get a height.
        /// </summary>
        float GroundUnder(Vector3 p)
        {
            Vector3 cp, nm;
            return KaijuTerrain.Floor(p + Vector3.up * (3f * S), 30f * S, out cp, out nm) ? cp.y : groundY;
        }

        /// <summary>
        /// Order matters here: part flags are settled before ShowStumps, and pieces are ticked
        /// before the group-pull check, so a piece that becomes ready this frame is pulled in the
        /// same frame.
        /// </summary>
        void PartsTick(float dt)
        {
            float now = Time.time;
            for (int p = 0; p < 13; p++)
            {
                // partBack holds an absolute Time.time; zeroing it makes the timer one-shot. If
                // she is Drained, the timer is consumed and the part stays gone.
                if (partGone[p] && partBack[p] > 0f && now >= partBack[p])
                {
                    partBack[p] = 0f;
                    if (!Drained) Regrow(p, true);
                }
                // A regrown part swells back to full size.
                if (!partGone[p] && partGrow[p] < 1f)
                {
                    // Regrow(p, true) starts at 0.05, so at dt/2.6 per second the part reaches
                    // full size in about 2.5 s (0.95 × 2.6).
                    partGrow[p] = Mathf.Min(1f, partGrow[p] + dt / 2.6f);
                    // Parts 0 and 1 never get these growth strands, and the effect needs poseSet.
                    // The chance per frame is dt*14. The strand tip sits along the part's first
                    // bone, scaled by partGrow, so the line lengthens as the part swells.
                    if (poseSet && UnityEngine.Random.value < dt * 14f && p > 1)
                    {
                        Vector3 a = Stump(p);
                        Vector3 b = joint[FirstBone(p)] + world[FirstBone(p)] * (restAxis[FirstBone(p)] * (BoneLen(FirstBone(p)) * S * partGrow[p]));
                        Fx.Line(a + UnityEngine.Random.insideUnitSphere * 0.5f * S, b + UnityEngine.Random.insideUnitSphere * 0.6f * S,
                            0.12f * S, Color.Lerp(OrPal.Tissue, OrPal.Flesh, UnityEngine.Random.value), 0.2f, false);
                        if (UnityEngine.Random.value < 0.3f)
                            Chunks.Emit(ChunkKind.Blood, b, UnityEngine.Random.insideUnitSphere * 2f, OrPal.Flesh, OrPal.Tissue, 0.15f * S, 0.04f, 0.6f, 18f, 0.5f, groundY);
                    }
                }
                // Slow regeneration, only once she has not been hurt for a while.
                if (!partGone[p] && partHp[p] < partMax[p] && !Drained && now - lastHurtAt > 5f)
                {
                    // Heals 0.3% of max per second, so an empty part would need about 333 s to
                    // refill. This runs only after 5 s without damage since lastHurtAt.
                    partHp[p] = Mathf.Min(partMax[p], partHp[p] + partMax[p] * (0.003f) * dt);
                    HealStage(p);
                }
                // A limb gone a while grows back from the stump.
                if (partGone[p] && !Drained && partBack[p] <= 0f && !AncestorGone(p) && now - partGoneAt[p] > RegrowAfter
                    && p > 1)
                {
                    // Reached only with no timed return pending, no ancestor missing (a hand waits
                    // for its arm), and RegrowAfter elapsed since partGoneAt. Parts 0 and 1 are
                    // excluded.
                    RegrowFromStump(p);
                }
            }
            ShowStumps();
            // Open cuts bleed now and then; badly hurt parts make her spasm.
            bleedT -= dt;
            // The bleed tick runs every 0.1 s, so these chances apply per tenth of a second. A cap
            // wound has a 0.5 chance; any other wound has 0.05 + 0.06*kind, so kind 2 gives 0.17.
            // Destroyed or inactive wound transforms are skipped but kept in the list.
            if (bleedT <= 0f && poseSet)
            {
                bleedT = 0.1f;
                for (int w = 0; w < wounds.Count; w++)
                {
                    Wound wd = wounds[w];
                    if (wd.t == null || !wd.t.gameObject.activeInHierarchy) continue;
                    float rate = wd.cap ? 0.5f : 0.05f + 0.06f * wd.kind;
                    if (UnityEngine.Random.value < rate)
                        Chunks.Emit(ChunkKind.Blood, wd.t.position, wd.t.forward * 1.5f + UnityEngine.Random.insideUnitSphere + Vector3.down,
                            OrPal.Flesh, OrPal.FleshDark, 0.14f * S, 0.04f, 0.8f, 18f, 0.5f, groundY);
                }
                // Each present part at stage 3 or more has a 25% chance per tick to nudge
                // spasmRoll and spasmYaw, so more badly hurt parts mean more jitter.
                for (int p = 0; p < 13; p++)
                {
                    if (partGone[p] || partStage[p] < 3) continue;
                    if (UnityEngine.Random.value < 0.25f)
                    {
                        spasmRoll += UnityEngine.Random.Range(-1.5f, 1.5f);
                        spasmYaw += UnityEngine.Random.Range(-1f, 1f);
                    }
                }
            }
            // The cut-off pieces.
            for (int i = pieces.Count - 1; i >= 0; i--)
            {
                // Walks backwards so RemoveAt does not skip the next entry; a piece whose
                // transform was destroyed is simply dropped.
                Piece pc = pieces[i];
                if (pc.t == null) { pieces.RemoveAt(i); continue; }
                pc.age += dt;
                bool done = false;
                // An exception is logged once under its key and counts as not done, so the piece
                // stays in the list and is tried again next frame.
                try { done = PieceTick(pc, dt); } catch (Exception e) { Plugin.WarnOnce("orpiecetick", "Orga piece error: " + e); }
                if (done)
                {
                    Reattach(pc);
                    pieces.RemoveAt(i);
                }
            }
            // Once any piece has made contact, every piece close enough is pulled in together.
            bool any = false;
            // Only a piece flagged ready in state 2 starts a group pull; the flag is set in
            // PieceTick and consumed below.
            for (int i = 0; i < pieces.Count; i++) if (pieces[i].ready) { any = true; break; }
            if (any)
            {
                float dur = 0f;
                var pulling = new List<Piece>();
                // Pieces lying or crawling (states 1 or 2) join the pull: ready ones at any
                // distance, others only within 40*S. The duration is the largest over the group,
                // so all arrive together. Separations of 14*S and 35*S give 1.76 s and 2.96 s, and
                // both pieces use 2.96 s.
                for (int i = 0; i < pieces.Count; i++)
                {
                    Piece pc = pieces[i];
                    if (pc.state != 2 && pc.state != 1) continue;
                    float sep = (Stump(pc.part) - pc.t.position).magnitude;
                    if (!pc.ready && sep > 40f * S) continue;
                    pulling.Add(pc);
                    dur = Mathf.Max(dur, (1.4f + sep / (7f * S)) / 2.5f + 0.4f);
                }
                for (int i = 0; i < pulling.Count; i++)
                {
                    Piece pc = pulling[i];
                    pc.ready = false;
                    pc.state = 3;
                    pc.pullT = 0f;
                    pc.pullFrom = pc.t.position;
                    pc.pullDur = dur;
                    pc.orgaReach = 1000f;
                    Chunks.Emit(ChunkKind.Blood,
                        Vector3.Lerp(Stump(pc.part), pc.t.position, 0.5f), UnityEngine.Random.insideUnitSphere * 3f,
                        OrPal.Tissue, OrPal.Flesh, 0.2f * S, 0.05f, 0.7f, 18f, 0.5f, groundY);
                }
                // A pull of two or more pieces gets an extra body kick and a pitch jolt.
                if (pulling.Count > 1) { Kick(Vector3.down, 0.8f); spasmPitch -= 6f; }
            }
        }

        /// <summary>
        /// Any piece of this part, or of a part whose holder or holder's holder is this part, is
        /// dissolved first. If such a piece is already in state 3 or 4, the regrowth is abandoned,
        /// because that piece will reattach instead.
        /// </summary>
        void RegrowFromStump(int p)
        {
            // A piece of the same limb still out in the world goes first.
            for (int i = pieces.Count - 1; i >= 0; i--)
            {
                Piece pc = pieces[i];
                if (pc.part == p || Holder(pc.part) == p || Holder(Holder(pc.part)) == p)
                {
                    if (pc.state == 3 || pc.state == 4) return; // already being pulled back in
                    Dissolve(pc); pieces.RemoveAt(i);
                }
            }
            Regrow(p, true);
            Vector3 at = Stump(p);
            Chunks.Emit(ChunkKind.Blood, at, Vector3.up * 3f, OrPal.Flesh, OrPal.Tissue, 0.35f * S, 0.05f, 0.8f, 18f, 0.5f, groundY);
            Fx3D.Steam(at, 8, 1.8f * S);
            Kick(Vector3.down, 0.6f);
        }

        /// <summary>
        /// Leaves removal from the pieces list to the caller. Wounds parented under the piece are
        /// dropped from the list along with it, and the piece's fromHim strand objects are
        /// destroyed.
        /// </summary>
        void Dissolve(Piece pc)
        {
            if (pc.t != null)
            {
                Vector3 t = pc.t.position;
                for (int i = 0; i < 6; i++)
                    Chunks.Emit(ChunkKind.Blood, t, UnityEngine.Random.insideUnitSphere * 4f + Vector3.up * 2f, OrPal.Flesh, OrPal.FleshDark, 0.3f * S, 0.05f, 1f, 18f, 0.5f, groundY);
                Fx3D.Steam(t, 10, 2f * S); Fx3D.DustPuff(t, 2f * S * Titans.Smoke);
            }
            for (int i = wounds.Count - 1; i >= 0; i--)
                if (wounds[i].onPiece && wounds[i].t != null && pc.t != null && wounds[i].t.IsChildOf(pc.t)) wounds.RemoveAt(i);
            if (pc.t != null) Destroy(pc.t.gameObject);
            if (pc.mesh != null) Destroy(pc.mesh);
            for (int i = 0; i < pc.fromHim.Length; i++) if (pc.fromHim[i] != null) Destroy(pc.fromHim[i].gameObject);
        }

        // States: 0 falling, 1 lying, 2 crawling back, 3 pulled in, 4 knitting, 5 left to lie.
        // Returns true once the piece has knit back on.
        bool PieceTick(Piece pc, float dt)
        {
            // Draining demotes any piece in states 1–4 to state 5, even one mid-pull, and hides
            // its strands. A falling piece keeps falling and is demoted on the tick after it
            // settles.
            Transform tr = pc.t;
            Vector3 stump = Stump(pc.part);
            if (Drained && pc.state >= 1 && pc.state <= 4)
            {
                pc.state = 5;
                StrandsOff(pc);
            }
            if (pc.state == 0)
            {
                // Gravity is 26*S per second squared, and spin is applied through
                // Quaternion.Euler, so it is in degrees per second.
                pc.v += Vector3.down * (26f * S * dt);
                tr.position += pc.v * dt;
                tr.rotation = Quaternion.Euler(pc.spin * dt) * tr.rotation;
                pc.groundAt -= dt;
                float floorY = GroundUnder(tr.position);
                float restY = floorY + pc.rad;
                // Landing counts only while moving downward, and the piece is snapped to floor
                // height plus rad. Impact is downward speed over 18*S, clamped: falling at 9*S
                // gives 0.5, which draws effects and also shakes the screen (above 0.4). The first
                // landing always draws effects; later bounces draw them only above 0.3.
                if (tr.position.y <= restY && pc.v.y < 0f)
                {
                    tr.position = new Vector3(tr.position.x, restY, tr.position.z);
                    float impact = Mathf.Clamp01(-pc.v.y / (18f * S));
                    Vector3 spot = new Vector3(tr.position.x, floorY, tr.position.z);
                    if (!pc.landed || impact > 0.3f)
                    {
                        Fx3D.DustBlast(spot, (1.2f + 3f * impact) * S * pc.size * Titans.Smoke);
                        Fx.GroundCrack(spot, Vector3.up, (1.4f + 2.2f * impact) * S * pc.size, false, false, false);
                        Chunks.Emit(ChunkKind.Blood, tr.position, Vector3.up * 4f, OrPal.Flesh, OrPal.Tissue, 0.3f * S, 0.05f, 0.9f, 18f, 0.5f, groundY);
                        if (impact > 0.4f) ScreenFx.Shake(0.5f * pc.size, 0.2f);
                    }
                    pc.landed = true;
                    // Each bounce keeps 55% of horizontal speed and reverses 28% of vertical
                    // speed. Below 2.5*S total, the piece settles into state 1 for 1.2–2.2 s.
                    pc.v = new Vector3(pc.v.x * 0.55f, -pc.v.y * 0.28f, pc.v.z * 0.55f);
                    pc.spin *= 0.5f;
                    if (pc.v.magnitude < 2.5f * S)
                    {
                        pc.state = 1;
                        pc.lie = UnityEngine.Random.Range(1.2f, 2.2f);
                        pc.v = Vector3.zero;
                    }
                }
                else if (pc.landed && tr.position.y < restY + 0.3f * S)
                {
                    // Rolling along the ground.
                    pc.v.x *= 1f - 2f * dt;
                    // While it rolls near rest height, horizontal speed decays by (1 - 2dt) per
                    // frame. Spin eases toward rotation about the axis perpendicular to motion,
                    // scaled by 57/rad, with rad floored at 0.3 so small pieces stay bounded.
                    pc.v.z *= 1f - 2f * dt;
                    Vector3 roll = Vector3.Cross(Vector3.up, new Vector3(pc.v.x, 0f, pc.v.z));
                    pc.spin = Vector3.Lerp(pc.spin, roll * (57f / Mathf.Max(0.3f, pc.rad)), dt * 4f);
                }
                return false;
            }
            // When she is dead or dying, pieces in any later state just lie still without being
            // switched to state 5.
            if (pc.state == 5 || dead || dying)
            {
                LieOnGround(pc, dt);
                return false;
            }
            if (pc.state == 1)
            {
                LieOnGround(pc, dt);
                pc.lie -= dt;
                // During the last 1.2 s of lying, the piece twitches with a 12% chance per frame;
                // once lie runs out it starts crawling.
                if (pc.lie < 1.2f && UnityEngine.Random.value < 0.12f)
                {
                    tr.rotation = Quaternion.AngleAxis(UnityEngine.Random.Range(-8f, 8f), UnityEngine.Random.onUnitSphere) * tr.rotation;
                    Chunks.Emit(ChunkKind.Blood, tr.position, UnityEngine.Random.insideUnitSphere * 2f + Vector3.up * 2f, OrPal.Flesh, OrPal.FleshDark, 0.15f * S, 0.04f, 0.7f, 18f, 0.5f, groundY);
                }
                if (pc.lie <= 0f) pc.state = 2;
                return false;
            }
            // flat is the horizontal offset toward the stump and steers the crawl, while dist is
            // the full 3D gap used for the reach and ready tests.
            Vector3 flat = new Vector3(stump.x, 0f, stump.z) - tr.position;
            flat.y = 0f;
            float flatDist = flat.magnitude;
            float dist = (stump - tr.position).magnitude;
            if (pc.state == 2)
            {
                // Inching back toward her, reaching out with strands.
                pc.phase += dt * 3.6f;
                // step is the positive half of a sine at 3.6 rad/s, so the piece lurches in pulses
                // about 1.75 s apart, half of each spent nearly still. Speed is 1.4, or 3.0 once
                // the piece is over 20 s old, times 2*S*size. Forward motion stops within 2*S
                // horizontally.
                float step = Mathf.Max(0f, Mathf.Sin(pc.phase));
                float speed = (1.4f + (pc.age > 20f ? 1.6f : 0f)) * S * pc.size * 0.8f * 2.5f;
                Vector3 dir = flatDist > 0.001f ? flat / flatDist : Vector3.forward;
                if (flatDist > 2f * S) tr.position += dir * (speed * (0.25f + 1.6f * step) * dt);
                float under = GroundUnder(tr.position);
                // Rides at floor plus rad, lifted by up to 0.35*S at the peak of each lurch.
                tr.position = new Vector3(tr.position.x, under + pc.rad + step * 0.35f * S, tr.position.z);
                // Turns so pc.axis points along -dir, eased at 1.5 per second, plus a small
                // rocking roll about dir.
                Quaternion face = Quaternion.FromToRotation(tr.rotation * pc.axis, -dir) * tr.rotation;
                tr.rotation = Quaternion.Slerp(tr.rotation, face, dt * 1.5f);
                tr.rotation = Quaternion.AngleAxis(Mathf.Sin(pc.phase * 0.5f) * 25f * dt, dir) * tr.rotation;
                if (step > 0.9f && UnityEngine.Random.value < 0.2f)
                {
                    Fx3D.DustPuff(new Vector3(tr.position.x, under, tr.position.z) + Vector3.up * 0.3f, 1.1f * S * Titans.Smoke);
                    Chunks.Emit(ChunkKind.Blood, tr.position, Vector3.up * 2f, OrPal.Flesh, OrPal.FleshDark, 0.12f * S, 0.04f, 0.6f, 18f, 0.5f, groundY);
                }
                // Inside 26*S both reaches grow, toward caps of 16*S and 9*S; outside they shrink
                // to zero. Ready needs dist under 15*S and a combined reach beyond dist + 0.5*S.
                // At 12*S that means a sum over 12.5*S; at full reach (25*S) any distance under
                // 15*S passes.
                if (dist < 26f * S)
                {
                    pc.orgaReach = Mathf.Min(16f * S, pc.orgaReach + 8f * S * dt);
                    pc.ownReach = Mathf.Min(9f * S, pc.ownReach + 6f * S * dt);
                }
                else
                {
                    pc.orgaReach = Mathf.Max(0f, pc.orgaReach - 6f * S * dt);
                    pc.ownReach = Mathf.Max(0f, pc.ownReach - 4f * S * dt);
                }
                DrawSearching(pc, stump);
                if (dist < 15f * S && pc.orgaReach + pc.ownReach > dist + 0.5f * S) pc.ready = true;
                return false;
            }
            // seat is the rotation that puts the piece back at its bone's rest pose, undoing the
            // captured rotation it was cut with.
            Quaternion seat = world[pc.bone] * restRot[pc.bone] * Quaternion.Inverse(pc.captured);
            if (pc.state == 3)
            {
                // pullT advances by dt/pullDur and s is its smoothstep. The arc peaks at 1.5*S
                // halfway through, and the jitter fades to zero as s nears 1. Reaching 1 switches
                // to knitting and jolts sagVel.
                pc.pullT += dt / pc.pullDur;
                float s = pc.pullT * pc.pullT * (3f - 2f * pc.pullT);
                Vector3 arc = Vector3.up * (Mathf.Sin(Mathf.Clamp01(pc.pullT) * Mathf.PI) * 1.5f * S);
                tr.position = Vector3.Lerp(pc.pullFrom, stump, s) + arc + UnityEngine.Random.insideUnitSphere * (0.05f * S * (1f - s));
                tr.rotation = Quaternion.Slerp(tr.rotation, seat, Mathf.Clamp01(dt * (1.5f + 6f * s)));
                DrawPulled(pc, stump, s);
                if (UnityEngine.Random.value < 0.15f)
                    Chunks.Emit(ChunkKind.Blood, tr.position, Vector3.down * 2f, OrPal.Flesh, OrPal.FleshDark, 0.12f * S, 0.04f, 0.6f, 18f, 0.5f, groundY);
                if (pc.pullT >= 1f)
                {
                    pc.state = 4;
                    pc.knitT = 0f;
                    Chunks.Emit(ChunkKind.Blood, stump, UnityEngine.Random.onUnitSphere * 4f, OrPal.Flesh, OrPal.Tissue, 0.3f * S, 0.05f, 0.8f, 18f, 0.5f, groundY);
                    sagVel -= 0.8f * S;
                }
                return false;
            }
            // Knitting: strands wind round the seam and tighten.
            pc.knitT += dt;
            tr.position = stump;
            tr.rotation = Quaternion.Slerp(tr.rotation, seat, dt * 12f);
            float k = Mathf.Clamp01(pc.knitT / 0.7f);
            for (int i = 0; i < pc.fromHim.Length; i++)
            {
                float ang = i * Mathf.PI * 0.5f + pc.knitT * 9f;
                Vector3 ax = seat * pc.axis;
                Vector3 side = Vector3.Cross(ax, Vector3.up);
                // When the axis is vertical, the cross product with up vanishes, so a fixed side
                // vector is used instead.
                if (side.sqrMagnitude < 0.0001f) side = Vector3.right;
                side.Normalize();
                Vector3 over = Vector3.Cross(side, ax);
                float r = pc.rad * (1.15f - 0.3f * k);
                Vector3 root = stump - ax * (0.6f * S) + (side * Mathf.Cos(ang) + over * Mathf.Sin(ang)) * r;
                Vector3 tip = stump + ax * (0.6f * S) + (side * Mathf.Cos(ang + 2f) + over * Mathf.Sin(ang + 2f)) * r;
                DrawStrand(pc.fromHim[i], root, tip, 3f * S * (1f - k * 0.6f), 0.14f, i, 0.6f);
            }
            for (int i = 0; i < pc.fromIt.Length; i++)
                if (pc.fromIt[i] != null) pc.fromIt[i].enabled = false;
            // Returning true makes PartsTick call Reattach and remove the piece.
            return pc.knitT >= 0.7f;
        }

        /// <summary>
        /// Eases the piece down to 0.85*rad above the floor and turns its axis toward horizontal.
        /// When the axis is already vertical, there is no horizontal direction to aim for, so the
        /// turn is skipped.
        /// </summary>
        void LieOnGround(Piece pc, float dt)
        {
            Transform tr = pc.t;
            float under = GroundUnder(tr.position);
            tr.position = Vector3.Lerp(tr.position, new Vector3(tr.position.x, under + pc.rad * 0.85f, tr.position.z), dt * 6f);
            Vector3 ax = tr.rotation * pc.axis;
            Vector3 flat = new Vector3(ax.x, 0f, ax.z);
            if (flat.sqrMagnitude > 0.0001f)
            {
                Quaternion lay = Quaternion.FromToRotation(ax, flat.normalized) * tr.rotation;
                tr.rotation = Quaternion.Slerp(tr.rotation, lay, dt * 3f);
            }
            if (pc.state == 5)
            {
                pc.orgaReach = Mathf.Max(0f, pc.orgaReach - 6f * S * dt);
                pc.ownReach = Mathf.Max(0f, pc.ownReach - 4f * S * dt);
                StrandsOff(pc);
            }
        }

        /// <summary>
        /// Only disables renderers that are still enabled; nothing is destroyed, so the strands can
        /// be drawn again.
        /// </summary>
        void StrandsOff(Piece pc)
        {
            for (int i = 0; i < pc.fromHim.Length; i++)
                if (pc.fromHim[i] != null && pc.fromHim[i].enabled) pc.fromHim[i].enabled = false;
            for (int i = 0; i < pc.fromIt.Length; i++)
                if (pc.fromIt[i] != null && pc.fromIt[i].enabled) pc.fromIt[i].enabled = false;
        }

        /// <summary>
        /// fromHim strands root at her stump and reach toward the piece; fromIt strands root on the
        /// piece and reach back. Lengths are limited by orgaReach and ownReach times a slowly
        /// varying factor. fromIt indexes seedHim directly, so seedHim must be at least as long as
        /// fromIt.
        /// </summary>
        void DrawSearching(Piece pc, Vector3 home)
        {
            Vector3 at = pc.t.position;
            for (int i = 0; i < pc.fromHim.Length; i++)
            {
                Vector3 root = home + pc.seedHim[i] * pc.rad;
                DrawStrand(pc.fromHim[i], root, at + pc.seedIt[i % pc.seedIt.Length] * pc.rad,
                    pc.orgaReach * (0.75f + 0.25f * Mathf.Sin(i * 1.7f + Time.time)), 0.16f, i * 1.3f, 0f);
            }
            for (int i = 0; i < pc.fromIt.Length; i++)
            {
                Vector3 root = at + pc.seedIt[i] * pc.rad;
                DrawStrand(pc.fromIt[i], root, home + pc.seedHim[i] * pc.rad,
                    pc.ownReach * (0.8f + 0.2f * Mathf.Sin(i * 2.1f + Time.time * 1.3f)), 0.11f, 5f + i, 0f);
            }
        }

        /// <summary>
        /// A reach of 1000 lets each strand span the whole gap. The last argument rises with pull
        /// progress q, and fromIt strands aim at the next seedHim slot, offset by one.
        /// </summary>
        void DrawPulled(Piece pc, Vector3 home, float q)
        {
            Vector3 at = pc.t.position;
            for (int i = 0; i < pc.fromHim.Length; i++)
            {
                Vector3 root = home + pc.seedHim[i] * pc.rad;
                Vector3 tip = at + pc.seedIt[i % pc.seedIt.Length] * pc.rad;
                DrawStrand(pc.fromHim[i], root, tip, 1000f, 0.17f, i * 1.3f, 0.6f + 0.4f * q);
            }
            for (int i = 0; i < pc.fromIt.Length; i++)
            {
                Vector3 root = at + pc.seedIt[i] * pc.rad;
                DrawStrand(pc.fromIt[i], root, home + pc.seedHim[(i + 1) % pc.seedHim.Length] * pc.rad, 1000f, 0.12f, 5f + i, 0.5f + 0.5f * q);
            }
        }

        /// <summary>
        /// Wounds count as on this limb when they are on the part itself, on a part it holds, or in
        /// the fixed pairs (4 with 6 and 8, 5 with 7 and 9, 6 with 8, 7 with 9). Caps are
        /// destroyed. Wounds carried on the piece are moved back onto the bone through OnBone.
        /// </summary>
        void Reattach(Piece pc)
        {
            int part = pc.part;
            for (int i = wounds.Count - 1; i >= 0; i--)
            {
                Wound wd = wounds[i];
                bool onLimb = wd.part == part || Holder(wd.part) == part
                    || (part == 4 && (wd.part == 6 || wd.part == 8))
                    || (part == 5 && (wd.part == 7 || wd.part == 9))
                    || (part == 6 && wd.part == 8)
                    || (part == 7 && wd.part == 9);
                if (!onLimb) continue;
                if (wd.cap)
                {
                    if (wd.t != null) Destroy(wd.t.gameObject);
                    wounds.RemoveAt(i);
                }
                else if (wd.onPiece && wd.t != null)
                {
                    wd.onPiece = false;
                    OnBone(wd);
                }
            }
            // Regrow sets full size at half health. A low piece then overrides that with 6% for
            // the part and each present PartWith part, with stages updated.
            Regrow(part, false);
            if (pc.low)
            {
                partHp[part] = partMax[part] * 0.06f;
                UpdateStage(part);
                int[] with = PartWith[part];
                for (int i = 0; i < with.Length; i++)
                {
                    if (partGone[with[i]]) continue;
                    partHp[with[i]] = partMax[with[i]] * 0.06f;
                    UpdateStage(with[i]);
                }
            }
            Vector3 at = Stump(part);
            Chunks.Emit(ChunkKind.Blood, at, Vector3.up * 4f, OrPal.Flesh, OrPal.Tissue, 0.35f * S, 0.05f, 0.9f, 18f, 0.5f, groundY);
            Fx3D.Steam(at, 6, 1.6f * S);
            Fx.Ring(at, Fx.Rot(world[pc.bone] * restAxis[pc.bone], Vector3.up), 0.3f * S, pc.rad * 2.5f, 0.3f, Pal.A(OrPal.Tissue, 0.8f), false, true);
            Kick(Vector3.down, 0.5f);
            spasmPitch -= 5f;
            if (pc.t != null) Destroy(pc.t.gameObject);
            if (pc.mesh != null) Destroy(pc.mesh);
            for (int i = 0; i < pc.fromHim.Length; i++) if (pc.fromHim[i] != null) Destroy(pc.fromHim[i].gameObject);
        }

        /// <summary>
        /// Does nothing if the part is present. Parts listed in PartWith return at full size and
        /// half health with their timers cleared, except those that have a piece of their own in
        /// the pieces list.
        /// </summary>
        void Regrow(int p, bool grow)
        {
            if (!partGone[p]) return;
            partGone[p] = false;
            partHp[p] = partMax[p] * 0.5f;
            partGrow[p] = grow ? 0.05f : 1f;
            partStage[p] = StageOf(p);
            // Parts that hang off it come back too, unless they are out as pieces of their own.
            int[] with = PartWith[p];
            for (int i = 0; i < with.Length; i++)
            {
                bool outside = false;
                for (int j = 0; j < pieces.Count; j++) if (pieces[j].part == with[i]) outside = true;
                if (outside) continue;
                partGone[with[i]] = false;
                partHp[with[i]] = partMax[with[i]] * 0.5f;
                partGrow[with[i]] = 1f;
                partBack[with[i]] = 0f;
            }
        }

        /// <summary>
        /// Destroys every piece object and mesh, then empties both the piece and wound lists.
        /// </summary>
        void DestroyChunks()
        {
            for (int i = 0; i < pieces.Count; i++)
            {
                if (pieces[i].t != null) Destroy(pieces[i].t.gameObject);
                if (pieces[i].mesh != null) Destroy(pieces[i].mesh);
            }
            pieces.Clear();
            wounds.Clear();
        }

        /// <summary>
        /// theta is in degrees. Near 0 the point lies on an 8*S circle above a centre 1.5*S up and
        /// 1.2*S forward of C, and positive theta leans toward right. Between 70 and 108 degrees of
        /// |theta|, Fx.SS blends it toward a point 7.5*S out to that side, 3*S ahead and 1.6*S
        /// above the ground.
        /// </summary>
        Vector3 ArcPoint(float theta)
        {
            Vector3 s = C + Vector3.up * (1.5f * S) + fwd * (1.2f * S);
            float rad = theta * Mathf.Deg2Rad;
            Vector3 c = s + (right * Mathf.Sin(rad) + Vector3.up * Mathf.Cos(rad)) * (8f * S);
            // Toward the sides the arc comes down to the ground beside her.
            float t = Fx.SS(70f, 108f, Mathf.Abs(theta));
            Vector3 g = OnGround(pos + right * (Mathf.Sign(theta) * 7.5f * S) + fwd * (3f * S)) + Vector3.up * (1.6f * S);
            return Vector3.Lerp(c, g, t);
        }

        /// <summary>
        /// Gates, in order: combat state, unused and not running, Ultimate.On, not flying, not
        /// downed, not drained, and at least one usable arm. A bravo answer from Ultimate.Answer
        /// skips Gate, the foe-or-crowd requirement and the busy check. Checks run at most every
        /// 0.25 s, and ultUsed makes the ultimate one-time.
        /// </summary>
        void UltTick()
        {
            if (!Fighting || ultUsed || ultOn || !Ultimate.On || flying || downT > 0f || Drained) return;
            if (!ArmOk(0) && !ArmOk(1)) return;
            bool bravo = Ultimate.Answer(u, hp, maxHp, ultUsed);
            if (!bravo && !Ultimate.Gate(hp, maxHp, ultUsed)) return;
            if (Time.time < ultLookAt) return;
            ultLookAt = Time.time + 0.25f;
            UnitRef tv = Victim();
            // A crowd in front of her is reason enough.
            int crowd = CountIn(pos + fwd * 8f * S, 22f * S);
            // Needs a victim, or at least 10 counted in a 22*S circle 8*S ahead of her.
            if (tv == null && crowd < 10 && !bravo) return;
            Ultimate.Tell(u, OrPal.Gold, 3.5f * S);
            // Tell has already played here, so while she is busy without bravo it can repeat each
            // quarter second without starting.
            if (!bravo && busy) return;
            if (busy) Interrupt();
            ultOn = true;
            ultUsed = true;
            StartCoroutine(Run(Rampage(tv)));
        }

        // The nearest liftable, reachable giant, favouring her current target.
        UnitRef Victim()
        {
            // Starts with a 75*S limit and skips dead foes, foes that are not giants, foes with
            // bio set, and foes not liftable or reachable. The current target's distance is
            // weighted by 0.8, so a target at 60*S (48 weighted) beats another foe at 50*S.
            // Returns null if none qualify.
            UnitRef best = null;
            float bd = 75f * S;
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef f = foes[i];
                if (f.unit == null || f.Dead || !f.Giant || f.bio != null) continue;
                if (!Liftable(f) || !Reachable(f)) continue;
                float d = Hydra.Flat(Foot(f), pos) * (f == target ? 0.8f : 1f);
                if (d < bd) { bd = d; best = f; }
            }
            return best;
        }

        // Where she takes hold depends on what she has caught.
        static BodyFlex.GripAt GripFor(UnitRef t)
        {
            // Checks run in order, so a unit with hydra set grips at the neck whatever else it
            // has; anything unmatched grips at the tail.
            if (t.hydra != null) return BodyFlex.GripAt.Neck;
            if (t.phoenix != null || t.mothra != null) return BodyFlex.GripAt.Wing;
            if (t.mech != null || t.gigan != null) return BodyFlex.GripAt.Leg;
            return BodyFlex.GripAt.Tail;
        }

        void UltDone()
        {
            // The cast is ended here only when it has no clash. The grip is released and the flex
            // stopped before the reference is cleared, followed by the ward and steadfast state.
            if (ultCast != null && ultCast.clash == null) Ultimate.End(ultCast);
            ultOn = false;
            if (ultFlex != null) { ultFlex.Ungrip(); ultFlex.Stop(); ultFlex = null; }
            Ultimate.Unward(u);
            Combat.Unsteadfast(u);
            lastHandSet = false;
        }

        // She runs at it and stops some way off its front.
        IEnumerator Charge(UnitRef v, float most)
        {
            // Ends after most seconds, when the victim is gone or dead, or within its girth plus
            // 6.5*S. Speed ramps at 30*S per second to 17*S, about 0.57 s from rest. Each step is
            // capped so she never moves closer than 0.9 of that keep distance.
            float tt = 0f, sp = 0f, dust = 0f;
            while (tt < most && v.unit != null && !v.Dead)
            {
                float dt = Time.deltaTime;
                tt += dt;
                float keep = KaijuOps.Girth(v) + 6.5f * S;
                float near = Hydra.Flat(Foot(v), pos);
                if (near <= keep) break;
                sp = Mathf.MoveTowards(sp, 17f * S, 30f * S * dt);
                TurnTo(Foot(v), 220f, dt);
                MoveBy(fwd * Mathf.Min(sp * dt, near - keep * 0.9f), false);
                lean = 26f; crouch = 0.35f;
                headLook = Aim(v);
                jawWant = 0.5f;
                for (int i = 0; i < 2; i++)
                {
                    float sd = i == 0 ? -1f : 1f;
                    // The two arms rake in opposite phase (offset by pi), swinging forward and
                    // back nine radians per second.
                    float rake = Mathf.Sin(Time.time * 9f + i * Mathf.PI);
                    armAim[i] = Shoulder(i) + (right * sd * 2f + fwd * (1.5f + 2f * rake) - Vector3.up * 2.5f) * S;
                    armW[i] = 0.6f;
                    fist[i] = 1f;
                }
                dust -= dt;
                if (dust <= 0f)
                {
                    // Dust and screen shake fire every 0.08 s while she runs; on exit the pose
                    // values set here are left for the caller to change.
                    dust = 0.08f;
                    Fx3D.DustPuff(OnGround(pos - fwd * 2f * S) + Vector3.up * 0.3f, 2.2f * S * Titans.Smoke);
                    ScreenFx.Shake(0.4f, 0.1f);
                }
                yield return null;
            }
        }
    }
}
