/*
 * Animates a three-headed creature's necks, heads, eyes and twin tails each frame, and builds
 * several procedural meshes used for its body. For each head, UpdateNecks picks a target from the
 * head's state, limits how far it can reach, and moves the head along a coil path or with a
 * spring. It then samples the neck curve into tube points and positions the skull, gash decals,
 * head, jaw and eyes. UpdateTail chains fixed-length segments back from the hips, and
 * DrawTwinTails splits that chain into two offset tails, which WrapTail can coil around a point.
 * BuildWingFolds and PoseWingFolds walk the same triangular grid in the same order, so the
 * positions written by the second line up with the vertices added by the first. The last helpers
 * run timed coroutines and find the nearest ally or victim.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio {
    internal partial class Hydra : MonoBehaviour, IKaiju {
        /// <summary>
        /// Runs once per frame for all three heads. Each pass reads body-frame vectors and writes
        /// head state, the neck point arrays and the visibility and transforms of the head parts.
        /// </summary>
        void UpdateNecks(float dt, float t) {
            // Normalised gait speed: bodySpeed of 3.5*S gives 0.5, and anything at or above 7*S
            // gives 1. It scales the walking sway of the necks and the jaw-lift amplitude.
            float motion = Mathf.Clamp01(bodySpeed / (7f * S));
            // While this holds, every head that is not gripping something is sheathed: it is
            // steered down to the ground ahead of the body.
            bool reaching = downT > 0 || dying || dead || seized;
            // The spring step is capped at 0.033 s. With stiffness up to 150, one long explicit
            // step would overshoot the target and could make the head oscillate out of control.
            float physicsDt = Mathf.Min(dt, 0.033f);
            for (int i = 0; i < 3; i++) {
                HyHead h = heads[i];
                // side is -1, 0 and +1 for heads 0, 1 and 2, so the outer heads mirror each other
                // and the middle head has no lateral offset.
                float side = i - 1;
                Vector3 basePos = hips + (bRight * GNeckBase[i].x + dorsal * GNeckBase[i].y + bAxis * GNeckBase[i].z) * S;
                h.basePos = basePos;
                bool dormant = !h.alive; bool sheathed = reaching && !h.gripped;
                // stump is 1 for a live head and 0.28 for a dormant one that is not regrowing.
                // While the head regrows, it moves from 0.28 towards 1 as grow rises through 0 to
                // 0.8.
                float stump = !dormant ? 1f : h.growing ? Mathf.Lerp(0.28f, 1f, Fx.SS(0f, 0.8f, h.grow)) : 0.28f;
                // ridge is the share of the neck curve drawn as solid neck. While regrowing,
                // stump*ridge stays at 0.28 until grow reaches 0.3 and then climbs to stump, so at
                // grow 1 both values are 1. A dormant head that is not regrowing keeps 0.9.
                float ridge = !dormant ? 1f : h.growing ? Mathf.Clamp01(0.28f / stump + (1f - 0.28f / stump) * Mathf.Clamp01((h.grow - 0.3f) / 0.7f)) : 0.9f;
                gStumpF[i] = !dormant ? 1f : stump * ridge;
                float maxR = 6.2f * S * stump;
                Vector3 tgt;
                bool fullAttention = h.busy || h.gripped;
                // Attention rises at 7 per second but decays at 2.2 per second. A head therefore
                // locks on in about 0.14 s and lets go over about 0.45 s.
                h.busyK = Mathf.MoveTowards(h.busyK, fullAttention ? 1f : 0f, dt * (fullAttention ? 7f : 2.2f));
                float aw = Fx.SS(0f, 1f, h.busyK);
                // The target branches are tried in order: dormant heads point up and back,
                // sheathed heads go to the ground ahead, fully attentive heads use h.aim, and all
                // others compute an idle pose.
                if (dormant) tgt = basePos + (bAxis * 0.6f + Vector3.up * 0.5f + bRight * (side * 0.5f)).normalized * maxR;
                else if (sheathed) tgt = OnGround(basePos + fwd * (4.2f * S) + right * (side * 3f * S)) + Vector3.up * (0.5f * S);
                else if (fullAttention && aw >= 0.999f) tgt = h.aim;
                else {
                    // y is zeroed so that closing and the turn towards the focus depend only on
                    // horizontal distance.
                    Vector3 to = focus - basePos; to.y = 0f;
                    // closing goes from 0 at a horizontal distance of 13*S up to wB at 5*S. For
                    // example, at 9*S it is 1-(4/8)=0.5, times wB.
                    float closing = wB * Mathf.Clamp01(1f - (to.magnitude - 5f * S) / (8f * S));
                    // The heading turns 50% to 90% of the way from fwd towards the focus. Within 2
                    // units horizontally, fwd is used instead, because normalising a near-zero
                    // vector would give an unstable direction.
                    Vector3 dir = to.sqrMagnitude > 4f ? Vector3.Slerp(fwd, to.normalized, 0.5f + 0.4f * closing) : fwd;
                    // Height and forward reach are mixes of wB, wQ, wF and closing, each as a
                    // fraction of maxR. The outer heads spread 0.34*maxR to either side. Slow
                    // sines keyed by h.phase keep the heads from moving in step, and faster sines
                    // scaled by motion add a walking bob.
                    tgt = basePos + Vector3.up * (maxR * (0.62f * wB - 0.36f * closing + 0.12f * wQ + 0.3f * wF)) + dir * (maxR * (0.45f * wB + 0.4f * closing + 0.86f * wQ + 0.8f * wF)) + right * (side * maxR * 0.34f) + new Vector3(Mathf.Sin(t * 0.7f + h.phase), Mathf.Sin(t * 0.9f + h.phase * 2f) * 0.5f, Mathf.Cos(t * 0.6f + h.phase)) * (0.6f * S) + right * (Mathf.Sin(t * 2.3f + h.phase) * 1.3f * S * motion) + Vector3.up * (Mathf.Sin(t * 4.6f + h.phase) * 0.35f * S * motion);
                    // The heads lean against the turn, with yawVel clamped so the offset is at
                    // most ±2.2*S; outer heads get the full amount and the middle head 0.7 of it.
                    // Forward acceleration pulls the heads back by up to 2*S.
                    tgt += right * (Mathf.Clamp(-yawVel * 0.02f, -2.2f, 2.2f) * S * (0.7f + 0.3f * Mathf.Abs(side))) - fwd * (Mathf.Clamp(accS / S * 0.07f, -2f, 2f) * S);
                    // An extra idle drift that fades out completely when closing reaches 1.
                    tgt += (right * Mathf.Sin(t * 0.43f + h.phase * 1.7f) + Vector3.up * (0.6f * Mathf.Sin(t * 0.86f + h.phase * 1.7f))) * (0.75f * S * (1f - closing));
                    // roarLift raises the heads and pulls them back and outward, but only while
                    // the jaw is less than half open.
                    if (h.jaw < 0.5f) tgt += (Vector3.up * 1.5f - fwd * 0.9f + right * (side * 0.8f)) * (S * roarLift);
                    tgt += moodOff[i];
                    // Idle heads take their look point and jaw target from the mood arrays.
                    // Attentive heads keep the ones set elsewhere.
                    if (!fullAttention) { h.look = moodLookOn[i] ? moodLook[i] : focus; if (moodJawOn[i]) h.jawWant = moodJaw[i]; }
                    // Partial attention blends the idle pose towards h.aim. When aw reaches 0.999,
                    // the branch above uses h.aim directly.
                    if (aw > 0.001f) tgt = Vector3.Lerp(tgt, h.aim, aw);
                }
                Vector3 delta = tgt - basePos; float reach = delta.magnitude;
                // Keeps the target distance within 0.35 to 0.96 of maxR. With S=1 and stump 1 that
                // is 2.17 to 5.95. Sheathed heads skip the minimum, and a target almost exactly at
                // the base is left alone so the division stays finite.
                if (reach > maxR * 0.96f) tgt = basePos + delta * (maxR * 0.96f / reach);
                else if (reach < maxR * 0.35f && reach > 1e-3f && !sheathed) tgt = basePos + delta * (maxR * 0.35f / reach);
                // Keeps the target at least 0.5*S above groundY.
                if (tgt.y < groundY + 0.5f * S) tgt.y = groundY + 0.5f * S;
                // On the first frame the head snaps to its target with zero velocity, so it does
                // not spring in from the origin.
                if (!h.placed) { h.placed = true; h.pos = tgt; h.dir = fwd; h.vel = Vector3.zero; }
                // A coiling head is placed directly on the coil path, not moved by the spring.
                bool wrapping = h.alive && !sheathed && h.coil != null && h.coil.unit != null;
                if (wrapping) {
                    Vector3 curr = CoilPoint(h, basePos, 1f);
                    // The coil point at 0.96 is sampled only to get the head's facing from the
                    // tangent near the end of the curve.
                    Vector3 prior = CoilPoint(h, basePos, 0.96f);
                    h.pos = curr; h.vel = Vector3.zero;
                    if ((curr - prior).sqrMagnitude > 1e-6f) h.dir = (curr - prior).normalized;
                } else {
                    // Sheathed heads use a soft spring. Otherwise stiffness and damping rise with
                    // attention, so attentive heads track their target more tightly.
                    float stiff = sheathed ? 22f : Mathf.Lerp(34f, 150f, aw);
                    float damp = sheathed ? 5f : Mathf.Lerp(6.5f, 19f, aw);
                    if (!h.alive) { stiff = 60f; damp = 14f; }
                    // Velocity is updated before position, so the position step uses the new
                    // velocity; this semi-implicit form is steadier than updating position first.
                    h.vel += ((tgt - h.pos) * stiff - h.vel * damp) * physicsDt;
                    h.pos += h.vel * physicsDt;
                    // For live, unsheathed heads, the position and velocity are passed to
                    // Neck.Keep with the base, an axis blended from bAxis and dorsal, and the
                    // radii 0.3*maxR and 0.98*maxR.
                    if (h.alive && !sheathed) Neck.Keep(ref h.pos, ref h.vel, basePos, (bAxis * 0.8f + dorsal * 0.6f).normalized, maxR * 0.3f, maxR * 0.98f, 104f);
                    if (h.pos.y < groundY + 0.45f * S) { h.pos.y = groundY + 0.45f * S; if (h.vel.y < 0f) h.vel.y = 0f; }
                    Vector3 want = h.look - h.pos;
                    // A dead or sheathed head, or one whose look point is within 0.2 units, faces
                    // outward from its base and slightly forward.
                    if (!h.alive || sheathed || want.sqrMagnitude < 0.04f) want = h.pos - basePos + fwd * 0.5f;
                    Vector3 outward = (h.pos - basePos).sqrMagnitude > 1e-6f ? (h.pos - basePos).normalized : fwd;
                    if (h.alive && !sheathed) want = Neck.Aim(want, outward, 84f);
                    // The factor 1-exp(-8*dt) makes the turn rate independent of frame rate: at 60
                    // fps each frame covers about 12.5% of the remaining angle.
                    if (want.sqrMagnitude > 1e-6f) h.dir = Vector3.Slerp(h.dir, want.normalized, 1f - Mathf.Exp(-8f * dt)).normalized;
                    // Neck.Aim is applied again after smoothing, because Slerp can carry the
                    // facing past the limit that was applied to want.
                    if (h.alive && !sheathed) h.dir = Neck.Aim(h.dir, outward, 92f);
                }
                // A control point above and behind the base that gives the neck its arch. When
                // sheathed it is tilted downward.
                Vector3 ctrl = basePos + (bAxis * 0.55f + dorsal * 0.45f - (sheathed ? Vector3.up * 0.5f : Vector3.zero)).normalized * (maxR * 0.5f);
                // A second control point 0.38*maxR behind the head, along its facing, so the neck
                // meets the head in line with it.
                Vector3 conn = h.pos - h.dir * (maxR * 0.38f);
                float amp = 0.3f * S * stump * (h.alive && !sheathed ? 1.35f + 1.3f * motion + 0.8f * roarLift : 0.25f);
                Vector3[] pts = neckPts[i];
                for (int j = 0; j < NeckN; j++) {
                    // q runs from 0 to ridge, not to 1. A dormant neck tube therefore covers only
                    // the root part of the curve, and the sinew tube below draws the rest.
                    float q = ridge * j / (float)(NeckN - 1);
                    pts[j] = wrapping ? CoilPoint(h, basePos, q) : NeckCurve(basePos, ctrl, conn, h.pos, q, t, h, amp, motion);
                    // The radius narrows from 0.66*S at the root to 0.38*S at the end. Dormant
                    // necks are also thinned to as little as 0.8 of that.
                    neckRad[j] = Mathf.Lerp(0.66f, 0.38f, q) * S * (!dormant ? 1f : Mathf.Lerp(0.8f, 1f, stump));
                }
                // Narrows the cut end of a dormant stump.
                if (dormant) neckRad[NeckN - 1] *= 0.55f;
                bool hasLatch = h.alive && !sheathed && !wrapping && h.latch != null && h.latch.unit != null;
                bool wantLatch = hasLatch && h.latchOn;
                // The latch blend rises at 2.6 per second and falls at 3.2 per second.
                h.latchK = Mathf.MoveTowards(h.latchK, wantLatch ? 1f : 0f, dt * (wantLatch ? 2.6f : 3.2f));
                if (hasLatch && h.latchK > 1e-3f) LatchNeck(h, basePos, maxR, pts);
                else { h.latchK = wantLatch ? h.latchK : 0f; if (!h.latchOn) h.latch = null; }
                neckTube[i].Set(pts, neckRad, dorsal, 0.9f);
                // The renderer is changed only when its state differs, and the sinew tube is shown
                // only while dormant.
                if (sinewTube[i].rend.enabled != dormant) sinewTube[i].rend.enabled = dormant;
                if (dormant) {
                    for (int j = 0; j < NeckN; j++) {
                        float local = j / (float)(NeckN - 1);
                        // The sinew starts 0.03 before ridge, overlapping the stump tube slightly,
                        // and runs to the end of the curve.
                        sinPts[j] = NeckCurve(basePos, ctrl, conn, h.pos, Mathf.Lerp(Mathf.Max(0f, ridge - 0.03f), 1f, local), t, h, amp, motion);
                        sinRad[j] = Mathf.Lerp(0.38f, h.growing ? 0.2f : 0.28f, local) * S * Mathf.Lerp(0.75f, 1f, stump);
                    }
                    sinewTube[i].Set(sinPts, sinRad, dorsal, 0f);
                }
                // The regrowing skull appears once grow passes 0.45 and reaches full size at grow
                // 0.9, scaling from 0.3 to 1.
                Transform skull = skullT[i]; bool showSkull = h.growing && h.grow > 0.45f;
                if (skull.gameObject.activeSelf != showSkull) skull.gameObject.SetActive(showSkull);
                // When the facing is within about 14° of vertical, -fwd is used as the up hint,
                // because LookRotation is undefined when forward is parallel to up.
                Quaternion heading = Quaternion.LookRotation(h.dir, Mathf.Abs(h.dir.y) > 0.97f ? -fwd : Vector3.up);
                if (showSkull) {
                    skull.position = h.pos; skull.rotation = heading;
                    skull.localScale = Vector3.one * (1.25f * S * Mathf.Lerp(0.3f, 1f, Mathf.Clamp01((h.grow - 0.45f) / 0.45f)));
                }
                for (int g = 0; g < 3; g++) {
                    // Gashes 0, 1 and 2 appear when health drops below 75%, 50% and 25% of max.
                    // They are hidden on dead or coiling heads.
                    Transform gash = gashT[i * 3 + g]; bool shown = h.alive && !wrapping && h.hp / h.max < 0.75f - 0.25f * g;
                    if (gash.gameObject.activeSelf != shown) gash.gameObject.SetActive(shown);
                    if (!shown) continue;
                    // The gashes sit at 30%, 55% and 80% along the neck. The index is clamped to 1
                    // through NeckN-2 so that gi-1 and gi+1 are valid.
                    int gi = Mathf.Clamp((int)((0.3f + 0.25f * g) * (NeckN - 1)), 1, NeckN - 2);
                    Vector3 ax = pts[gi + 1] - pts[gi - 1];
                    ax = ax.sqrMagnitude > 1e-6f ? ax.normalized : fwd;
                    // Gashes alternate sides and tilt upward. The normal is then made
                    // perpendicular to the neck axis, so LookRotation gets a true up vector.
                    Vector3 nrm = Vector3.Cross(ax, Vector3.up) * (g % 2 == 0 ? 1f : -1f) + Vector3.up * 0.5f;
                    nrm = (nrm - ax * Vector3.Dot(nrm, ax)).normalized;
                    // 1.02 times the radius puts the decal just outside the tube surface.
                    gash.position = pts[gi] + nrm * (neckRad[gi] * 1.02f);
                    gash.rotation = Quaternion.LookRotation(ax, nrm);
                    gash.localScale = Vector3.one * (S * (0.9f + 0.3f * g));
                }
                Transform head = headT[i];
                if (head.gameObject.activeSelf != h.alive) head.gameObject.SetActive(h.alive);
                if (h.alive) {
                    head.position = pts[NeckN - 1]; head.rotation = heading;
                    head.localScale = Vector3.one * (1.25f * S);
                    // Jaw smoothing independent of frame rate; a fully open jaw is rotated 38°.
                    h.jaw = Mathf.Lerp(h.jaw, h.jawWant, 1f - Mathf.Exp(-12f * dt));
                    jawT[i].localRotation = Quaternion.Euler(h.jaw * 38f, 0f, 0f);
                    UpdateEyes(i, t, dt);
                }
            }
        }
        /// <summary>
        /// A point 1.5*S ahead of the head along its facing.
        /// </summary>
        Vector3 Mouth(HyHead H) { return H.pos + H.dir * (1.5f * S); }
        /// <summary>
        /// Each frame the tail follows its previous shape, one fixed-length segment at a time
        /// starting from the hips.
        /// </summary>
        void UpdateTail(float t) {
            float seg = 0.52797335f * S * tailStretchS;
            float motion = Mathf.Clamp01(bodySpeed / (7f * S));
            Vector3 basePos = hips + (dorsal * GTailBase.y + bAxis * GTailBase.z) * S;
            // The tail's rest direction is backward. It sags with wB, lifts with wF and roarLift,
            // and swings against swayNow and the yaw rate, clamped to ±0.7.
            Vector3 dir = (-fwd + Vector3.down * (0.3f * wB + 0.05f) + Vector3.up * (0.25f * wF + 0.35f * roarLift) - right * (swayNow * 0.2f + Mathf.Clamp(yawVel * 0.006f, -0.7f, 0.7f))).normalized;
            // On the first call the tail is laid out straight along the rest direction, so the
            // follow step has a previous shape to start from.
            if (!tailSet) { tailSet = true; for (int i = 0; i < TailN; i++) tailPts[i] = basePos + dir * (seg * i); }
            tailPts[0] = basePos;
            for (int j = 1; j < TailN; j++) {
                float f = j / (float)(TailN - 1);
                // Each segment starts from last frame's direction. If the segment has collapsed to
                // zero length, the rest direction is used instead.
                Vector3 prev = tailPts[j] - tailPts[j - 1]; prev = prev.sqrMagnitude > 1e-8f ? prev.normalized : dir;
                // Adds the rest direction plus a travelling wave with a weight of 0.24 at the root
                // and 0.10 at the tip. The tip therefore keeps more of its old direction and
                // trails behind.
                prev += (dir + right * (Mathf.Sin(t * (1.6f + 3f * motion) - f * 5f) * (0.7f + 0.9f * motion + 0.8f * roarLift)) + Vector3.up * (Mathf.Sin(t * 1.1f - f * 3.4f) * 0.3f)) * (0.24f - 0.14f * f);
                // A stretched tail is also pushed horizontally away from the hips.
                if (tailStretchS > 1.05f) { Vector3 bk = tailPts[j - 1] - hips; bk.y = 0f; if (bk.sqrMagnitude > 1e-4f) prev += bk.normalized * 0.4f; }
                Vector3 p = tailPts[j - 1] + prev.normalized * seg; float r = Mathf.Lerp(0.85f, 0.1f, f) * S;
                // The radius tapers from 0.85*S to 0.1*S, and each point is kept at least its own
                // radius above the ground.
                if (p.y < groundY + r) p.y = groundY + r; tailPts[j] = p; tailRad[j] = r;
            }
            // Index 0 is not touched by the loop, so its radius is set here.
            tailRad[0] = 0.85f * S;
            DrawTwinTails(t);
        }

        /// <summary>
        /// Builds the two visible tails from one chain by offsetting it sideways. The gap grows
        /// from 0.52*S at the root to 1.67*S at the tip, plus a wobble whose phase differs by side.
        /// </summary>
        void DrawTwinTails(float time) {
            for (int side = 0; side < 2; side++) {
                float sign = side == 0 ? -1f : 1f;
                for (int j = 0; j < TailN; j++) {
                    float f = j / (float)(TailN - 1);
                    float spread = 0.52f + 1.15f * f + 0.30f * Mathf.Sin(time * 1.1f - f * 4f + side);
                    displayTail[j] = tailPts[j] + right * (sign * spread * S);
                    displayTailRadius[j] = tailRad[j] * 0.78f;
                }
                // Coiling is applied only while wrapNow is above zero, and it is blended in by
                // that amount.
                if (wrapNow > 0.001f) WrapTail(side, sign);
                // The copy is taken after wrapping, so gTail holds the shape that is drawn.
                Array.Copy(displayTail, gTail[side], TailN); gTailSet = true;
                (side == 0 ? tailTube : secondTail).Set(displayTail, displayTailRadius, dorsal, 0.55f);
                Transform tip = side == 0 ? finT : secondTailTip;
                // The fin faces along the chord from point 14 to the last point, so TailN must be
                // greater than 15.
                tip.position = displayTail[TailN - 1]; Vector3 heading = displayTail[TailN - 1] - displayTail[14];
                if (heading.sqrMagnitude > 1e-6f) tip.rotation = Quaternion.LookRotation(heading.normalized, Vector3.up);
                tip.localScale = Vector3.one * (0.8f * S);
            }
        }

        /// <summary>
        /// Bends each tail from its root along a Bezier to a turn point on a circle of radius wrapR
        /// around wrapAt. The rest then spirals 1.5 turns while rising along wrapUp. The second
        /// tail starts half a turn later and spirals the other way.
        /// </summary>
        void WrapTail(int side, float sign) {
            Vector3 root = displayTail[0];
            // The root offset is projected onto the plane perpendicular to wrapUp. If the root
            // lies on that axis, -fwd is used.
            Vector3 outward = root - wrapAt; outward -= wrapUp * Vector3.Dot(outward, wrapUp);
            outward = outward.sqrMagnitude > 1e-4f ? outward.normalized : -fwd;
            Vector3 across = Vector3.Cross(wrapUp, outward);
            float offset = side == 0 ? 0f : Mathf.PI;
            Vector3 turn = wrapAt + (outward * Mathf.Cos(offset + 0.6f) + across * Mathf.Sin(offset + 0.6f)) * wrapR + wrapUp * (-0.4f * wrapR);
            Vector3 near = Vector3.Lerp(root, turn, 0.5f) + Vector3.down * (1.2f * S) + right * (sign * 0.8f * S);
            float tm = Time.time;
            for (int j = 1; j < TailN; j++) {
                float f = j / (float)(TailN - 1); Vector3 free = displayTail[j]; Vector3 goal;
                // The first 42% of the tail is the Bezier approach, with f rescaled to run from 0
                // to 1 over that span.
                if (f <= 0.42f) goal = Bez(root, Vector3.Lerp(root, near, 0.7f), Vector3.Lerp(turn, near, 0.4f), turn, f / 0.42f);
                else {
                    // a runs from 0 to 1 over the rest of the tail, and the angle sweeps 3π, which
                    // is 1.5 turns.
                    float a = (f - 0.42f) / (1f - 0.42f); float angle = offset + 0.6f + sign * a * Mathf.PI * 3f;
                    // The coil radius tightens to 82% at the tip and pulses by 4%.
                    float rad = wrapR * Mathf.Lerp(1f, 0.82f, a) * (1f + 0.04f * Mathf.Sin(tm * 9f + j));
                    // Height along wrapUp goes from -0.4*wrapR to 0.9*wrapR, and the second tail
                    // rises only 0.8 as much.
                    goal = wrapAt + (outward * Mathf.Cos(angle) + across * Mathf.Sin(angle)) * rad + wrapUp * ((a * 1.3f - 0.4f) * wrapR * (side == 0 ? 1f : 0.8f));
                }
                displayTail[j] = Vector3.Lerp(free, goal, wrapNow);
                // While wrapped, the radius is capped at 0.42*S at the root and half that at the
                // tip.
                displayTailRadius[j] = Mathf.Lerp(displayTailRadius[j], Mathf.Min(displayTailRadius[j], 0.42f * S * (1f - 0.5f * f)), wrapNow);
            }
        }

        /// <summary>
        /// Lofts two tapered segments, root to bend and bend to tip, with radii radius, 0.53*radius
        /// and 0.004. mb.xf is saved and restored, so the caller's transform is left unchanged.
        /// </summary>
        static void Tooth(MB mb, Vector3 root, Vector3 bend, Vector3 tip, float radius) {
            Matrix4x4 old = mb.xf;
            Vector3[] p = { root, bend, tip };
            float[] r = { radius, radius * 0.53f, 0.004f };
            for (int i = 0; i < 2; i++) {
                Vector3 span = p[i + 1] - p[i];
                // Each segment is lofted in a local frame whose z axis runs along the segment.
                mb.xf = old * Matrix4x4.TRS(p[i], Quaternion.LookRotation(span.normalized), Vector3.one);
                Loft(mb, new[] { 0f, span.magnitude }, new[] { r[i], r[i + 1] }, new[] { r[i], r[i + 1] },
                    new[] { r[i], r[i + 1] }, new Color(0.97f, 0.94f, 0.8f), new Color(0.83f, 0.75f, 0.56f), new Color(0.62f, 0.51f, 0.32f), 6);
            }
            mb.xf = old;
        }

        /// <summary>
        /// Builds a flat ring of 40 quads at depth z. With fibres on, the colours are darkened by a
        /// fixed, repeatable pattern.
        /// </summary>
        static void EyeRing(MB mb, float inner, float outer, float z, Color a, Color b, bool fibres) {
            const int N = 40;
            for (int s = 0; s < N; s++) {
                float a0 = s * Mathf.PI * 2 / N;
                float a1 = (s + 1) * Mathf.PI * 2 / N;
                // s*13%17 ranges over 0 to 16, so the multiplier ranges from 0.72 to 1.0.
                float flecker = fibres ? 0.72f + 0.28f * ((s * 13 % 17) / 16f) : 1f;
                Vector3 p0 = new Vector3(Mathf.Cos(a0), Mathf.Sin(a0), 0);
                Vector3 p1 = new Vector3(Mathf.Cos(a1), Mathf.Sin(a1), 0);
                mb.QuadF(
                    p0 * inner + Vector3.forward * z,
                    p1 * inner + Vector3.forward * z,
                    p1 * outer + Vector3.forward * z,
                    p0 * outer + Vector3.forward * z,
                    MB.Mul(a, flecker), MB.Mul(b, flecker));
            }
        }

        /// <summary>
        /// The glow version is a single ring. The plain eye stacks rings at increasing z, so later
        /// layers sit in front, and adds a small highlight quad.
        /// </summary>
        static Mesh EyeMesh(bool glow) {
            MB mb = new MB();
            if (glow) {
                EyeRing(mb, 0.028f, 0.084f, 0.018f, HyPal.BoltCore, HyPal.Bolt, true);
            } else {
                EyeRing(mb, 0f, 0.112f, 0f, new Color(0.04f, 0.025f, 0.014f), new Color(0.12f, 0.07f, 0.03f), false);
                EyeRing(mb, 0.071f, 0.092f, 0.004f, new Color(0.54f, 0.29f, 0.14f), new Color(0.2f, 0.1f, 0.045f), true);
                EyeRing(mb, 0.028f, 0.072f, 0.008f, new Color(0.86f, 0.58f, 0.34f), new Color(0.58f, 0.31f, 0.17f), true);
                EyeRing(mb, 0f, 0.028f, 0.012f, new Color(0.008f, 0.006f, 0.004f), new Color(0.018f, 0.012f, 0.007f), false);
                mb.QuadF(new Vector3(-0.038f, 0.032f, 0.016f), new Vector3(-0.02f, 0.032f, 0.016f),
                    new Vector3(-0.02f, 0.046f, 0.016f), new Vector3(-0.038f, 0.046f, 0.016f),
                    new Color(0.95f, 0.91f, 0.75f), new Color(0.95f, 0.91f, 0.75f));
            }
            return mb.ToMesh(glow ? "ghidorah_iris_glow" : "ghidorah_copper_eye");
        }

        /// <summary>
        /// Adds two eye sockets to the given head, each with a lid ring, an iris and a child glow
        /// renderer with additive material that starts hidden. The first blink is staggered by 1.1
        /// s per head.
        /// </summary>
        void BuildEyes(int head) {
            if (eyeProperties == null) eyeProperties = new MaterialPropertyBlock();
            Mesh irisMesh = EyeMesh(false), glowMesh = EyeMesh(true);
            for (int side = 0; side < 2; side++) {
                float sign = side == 0 ? -1f : 1f;
                Transform socket = new GameObject("eye_socket").transform;
                socket.SetParent(headT[head], false);
                socket.localPosition = new Vector3(sign * 0.525f, 0.205f, 0.650f);
                socket.localRotation = Quaternion.LookRotation(new Vector3(sign, 0f, 0.22f).normalized, Vector3.up);
                MB rim = new MB(); EyeRing(rim, 0f, 0.126f, -0.003f, HyPal.ScaleLight, HyPal.ScaleDark, false);
                Part("eyelid", rim.ToMesh("ghidorah_lid"), socket, true);
                eyeFaces[head, side] = Part("copper_iris_and_pupil", irisMesh, socket, true);
                Renderer glow = Part("beam_iris", glowMesh, eyeFaces[head, side], false).GetComponent<Renderer>();
                glow.sharedMaterial = Mats.Add;
                glow.enabled = false;
                eyeGlow[head, side] = glow;
            }
            blinkAt[head] = Time.time + 2f + head * 1.1f;
        }

        void UpdateEyes(int head, float time, float dt) {
            HyHead h = heads[head];
            bool powered = h.beamT >= 0f || (h.bolt != null && h.bolt.rend.enabled);
            bool ended = dead || dying;
            // Blinks are scheduled only while alive and unpowered. The next one comes 3.2 to 7.7 s
            // later.
            if (!ended && !powered && time >= blinkAt[head]) {
                blinkStart[head] = time;
                blinkAt[head] = time + 3.2f + (float)eyeRandom.NextDouble() * 4.5f;
            }
            float local = time - blinkStart[head];
            // A 0.22 s blink closes fully at the midpoint: at 0.11 s, sin(π/2)=1, so blink is 0.
            float blink = local >= 0f && local < 0.22f ? 1f - Mathf.Sin(local / 0.22f * Mathf.PI) : 1f;
            if (powered) blink = 1f;
            // A powered eye is held open, and a dead or dying one is held shut; the death check
            // comes last, so it wins.
            if (ended) blink = 0f;
            // The glow fades in or out at 9 per second.
            eyePower[head] = Mathf.MoveTowards(eyePower[head], powered && !ended ? 1f : 0f, dt * 9f);
            for (int side = 0; side < 2; side++) {
                // The vertical scale is kept at least 0.001, so a closed eye never has zero scale.
                eyeFaces[head, side].localScale = new Vector3(1.15f, Mathf.Max(0.001f, blink) * 0.86f, 1f);
                Renderer glow = eyeGlow[head, side];
                glow.enabled = eyePower[head] > 0.01f;
                // One property block is shared by every glow renderer, so its colour is set again
                // before each assignment.
                eyeProperties.SetColor(Mats.ColorId, new Color(1f, 0.84f, 0.42f, eyePower[head] * 0.9f));
                glow.SetPropertyBlock(eyeProperties);
            }
        }

        /// <summary>
        /// Doubles the rows and columns of a loft. Odd rows are nudged along the axis and rotated
        /// by 0.3 of a column. Each quad is split into four triangles around a raised centre,
        /// giving a carved, faceted surface. Caps close both ends. z needs at least two entries.
        /// </summary>
        static void CarvedLoft(MB mb, float[] z, float[] width, float[] upper,
                                       float[] lower, Color top, Color side, Color belly, int sides) {
            int cols = sides * 2, rows = (z.Length - 1) * 2;
            Vector3[,] section = new Vector3[rows + 1, cols];
            for (int r = 0; r <= rows; r++) {
                // The station is clamped so the final row uses the last span with along at 1.
                int station = Mathf.Min(r / 2, z.Length - 2);
                for (int q = 0; q < cols; q++) {
                    float along = r * 0.5f - station;
                    if (r % 2 == 1) along += 0.095f * Mathf.Sin(q * 2.3f + r * 0.8f);
                    float a = (q + 0.3f * (r % 2)) * 2f * Mathf.PI / cols;
                    section[r, q] = LP(Mathf.Lerp(z[station], z[station + 1], along),
                        Mathf.Lerp(width[station], width[station + 1], along),
                        Mathf.Lerp(upper[station], upper[station + 1], along),
                        Mathf.Lerp(lower[station], lower[station + 1], along), a);
                }
            }
            mb.Begin();
            for (int q = 0; q < cols; q++) {
                int next = (q + 1) % cols;
                mb.TriF(new Vector3(0, 0, z[0]), section[0, next], section[0, q], side);
                mb.TriF(new Vector3(0, 0, z[z.Length - 1]), section[rows, q], section[rows, next], side);
                for (int r = 0; r < rows; r++) {
                    Vector3 a = section[r, q], b = section[r, next], c = section[r + 1, next], d = section[r + 1, q];
                    Vector3 center = Vector3.Lerp((a + b) * 0.5f, (c + d) * 0.5f, 0.32f);
                    Vector3 direction = new Vector3(center.x, center.y, 0f).normalized;
                    // The centre of each face is pushed outward by 16% to 20.5% of the edge
                    // length.
                    center += direction * (a - b).magnitude * (0.16f + 0.045f * Mathf.Sin(r * 4 + q * 1.3f));
                    // The colour is chosen by which way the face points: belly below -0.44, top
                    // above 0.55, side otherwise.
                    Color color = direction.y < -0.44f ? belly : direction.y > 0.55f ? top : side;
                    color = MB.Mul(color, 0.96f + 0.07f * Mathf.Sin(r + q * 2.1f));
                    // The four triangles get brightness factors of 0.88, 1 and 1.08 so the facets
                    // stand out.
                    mb.TriF(a, b, center, MB.Mul(color, 0.88f)); mb.TriF(b, c, center, color);
                    mb.TriF(c, d, center, MB.Mul(color, 1.08f)); mb.TriF(d, a, center, color);
                }
            }
            mb.End(true);
        }

        /// <summary>
        /// Row r of the triangular grid starts at r*(r+1)/2. For example, row 3, column 1 maps to
        /// 6+1=7.
        /// </summary>
        static int FoldIndex(int row, int col) { return row * (row + 1) / 2 + col; }

        /// <summary>
        /// Adds 36 vertices for each panel at the origin, to be placed by PoseWingFolds, and joins
        /// each row to the row above. Every vertex is added before the continue, so the indices
        /// stay consistent.
        /// </summary>
        internal static void BuildWingFolds(MB mb) {
            for (int p = 0; p < WingPanels.Length; p += 3) {
                int at = mb.v.Count;
                for (int row = 0; row <= 7; row++) for (int col = 0; col <= row; col++) {
                        float rib = Mathf.Sin((row == 0 ? 0f : col / (float)row) * Mathf.PI * 3f);
                        Color color = Color.Lerp(HyPal.Membrane, HyPal.MembraneLight, 0.42f + 0.22f * rib + 0.11f * Mathf.Sin(row * 0.8f));
                        mb.V(Vector3.zero, color);
                        if (row == 0 || col == row) continue;
                        int index = at + FoldIndex(row, col), up = at + FoldIndex(row - 1, col);
                        mb.Tri(up, index, index + 1);
                        if (col > 0) mb.Tri(up - 1, index, up);
                }
            }
        }

        /// <summary>
        /// Writes the grid positions starting at vertex 10. Each point is interpolated from the hip
        /// towards the edge between the leading and trailing points, then lifted along the panel
        /// normal. The across*(1-across)*4 factor is 0 at both ends and 1 halfway.
        /// </summary>
        internal static void PoseWingFolds(List<Vector3> v, float sign) {
            int at = 10;
            for (int p = 0; p < WingPanels.Length; p += 3) {
                Vector3 hip = v[WingPanels[p]], leading = v[WingPanels[p + 1]], trailing = v[WingPanels[p + 2]];
                Vector3 normal = Vector3.Cross(leading - hip, trailing - hip).normalized * sign;
                const int folds = 7;
                // The lift is 8% of the length of the panel's outer edge. sign flips the normal
                // for mirrored wings.
                float lift = (leading - trailing).magnitude * 0.08f;
                for (int row = 0; row <= folds; row++) for (int col = 0; col <= row; col++) {
                        float across = row / (float)folds, along = row == 0 ? 0f : col / (float)row;
                        float wave = Mathf.Sin(along * Mathf.PI) * (1f + 0.35f * Mathf.Cos(along * 6f * Mathf.PI));
                        v[at++] = Vector3.Lerp(hip, Vector3.Lerp(leading, trailing, along), across) +
                            normal * (wave * lift * across * (1f - across) * 4f);
                }
            }
        }

        /// <summary>
        /// Calls step once per frame with progress clamped to 1 and the frame's dt. The last call
        /// receives exactly 1. If seconds is zero or less, step is never called.
        /// </summary>
        IEnumerator Over(float seconds, Action<float, float> step) {
            float tt = 0;
            while (tt < seconds) { float dt = Time.deltaTime; tt += dt; step(Mathf.Clamp01(tt / seconds), dt); yield return null; }
        }
        /// <summary>
        /// Returns the nearest living, non-enemy gigan that can offer, within 140*S horizontally,
        /// or null if none.
        /// </summary>
        Gigan SawAlly() {
            List<UnitRef> all = Game.Units;
            Gigan found = null;
            float best = 140f * S;
            for (int i = 0; i < all.Count; i++) {
                UnitRef r = all[i];
                if (r == null || r.gigan == null || r.unit == null || r.Dead || r.IsEnemyOf(u) || !r.gigan.CanOffer) continue;
                float d = Flat(r.gigan.GroundPos, pos);
                if (d < best) { best = d; found = r.gigan; }
            }
            return found;
        }

        /// <summary>
        /// Returns the nearest foe within 55*S. Giants are favoured by counting them 8*S closer.
        /// Hydras, phoenixes in the air and giants that Combat.Free rejects are skipped.
        /// </summary>
        UnitRef SawVictim(Gigan g) {
            UnitRef table = null;
            float best = 55f * S;
            for (int i = 0; i < foes.Count; i++) {
                UnitRef r = foes[i];
                if (r.unit == null || r.Dead || r.hydra != null || (r.phoenix != null && r.phoenix.Aloft)) continue;
                if (r.Giant && !Combat.Free(r)) continue;
                float d = Flat(r.Center, pos) + (r.Giant ? -8f * S : 0);
                if (d < best) { best = d; table = r; }
            }
            return table;
        }

        /// <summary>
        /// Releases a held titan downward, clears grabbed, flings each small unit that still exists
        /// downward at 4 and sets the target altitude to 9*S.
        /// </summary>
        void Drop(UnitRef v, bool titan, List<UnitRef> small) {
            if (titan && v != null && v.unit != null) KaijuOps.Let(v, Vector3.down, true);
            grabbed.Clear();
            for (int i = 0; i < small.Count; i++) if (small[i].unit != null) Fling(small[i], Vector3.down * 4f);
            altWant = 9f * S;
        }
    }
}
