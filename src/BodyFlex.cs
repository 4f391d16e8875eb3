using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    /// <summary>
    /// Short-lived flex of a giant's skeleton: bends, wobbles and stretches the
    /// bones for one frame and puts them back after it has been drawn.
    /// </summary>
    internal sealed class BodyFlex : MonoBehaviour
    {
        UnitRef t;
        Transform root;
        Transform[] bones;
        static readonly Dictionary<int, BodyFlex> on = new Dictionary<int, BodyFlex>();
        static readonly WaitForEndOfFrame endOfFrame = new WaitForEndOfFrame();
        float until, gain = 1f, reach, hang;
        float[] phase;
        Vector3[] keepP;
        Quaternion[] keepR;
        bool havePivot,
            pivotSet;
        Vector3 pivot;
        Vector3 lastPivot,
            pivotVel,
            acc;
        Vector3 bend,
            bendVel,
            pullAt;
        float pullK,
            stretchK;
        bool hangOn;
        int grip = -1;
        Vector3 hangHand,
            hangDir;
        float hangSpin;

        /// <summary>Which part of the body the grip bone is chosen from.</summary>
        internal enum GripAt
        {
            Tail,
            Leg,
            Neck,
            Wing,
        }

        float gripLen;
        Vector3 shift;
        bool shifted;

        bool restoring,
            bentNow;

        internal float Grip(GripAt kind, Vector3 from)
        {
            var o = Ultimate.Mid(t);
            var fwd = KaijuOps.Facing(t);
            var right = Vector3.Cross(Vector3.up, fwd);
            // A hand exactly on the facing plane counts as the right side.
            float side = Vector3.Dot(from - o, right) >= 0f ? 1f : -1f;

            // two passes: the furthest along the profile first, then the bone
            // closest to 72% of that reach (legs keep the plain score).
            float best = float.MinValue;
            float high = 0f;
            int bi = -1;
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < bones.Length; i++)
                {
                    if (bones[i] == null) continue;
                    var d = bones[i].position - o;
                    float s = kind == GripAt.Tail ? -Vector3.Dot(d, fwd)
                            // low, off to the side of the hand
                            : kind == GripAt.Leg
                                ? -d.y * 2f + Vector3.Dot(d, right) * side * 0.6f
                                  - Mathf.Abs(Vector3.Dot(d, fwd)) * 0.3f
                            // forward and up
                            : kind == GripAt.Neck
                                ? d.y + Vector3.Dot(d, fwd) * 1.2f
                            // out to the side the hand is on
                            : UnityEngine.Vector3.Dot(d, right) * side;
                    if (pass == 0)
                    {
                        high = Mathf.Max(high, s);
                        continue;
                    }

                    // Second pass scores by distance from 72% of the best reach. With high = 10, a
                    // bone at 7.2 scores 0 and one at 10 scores -2.8, so the mid bone wins.
                    if (kind != GripAt.Leg) s = -Mathf.Abs(s - high * 0.72f);
                    if (s > best)
                    {
                        best = s;
                        bi = i;
                    }
                }
            }
            grip = bi;
            // At least 1; with no bone found, 1.5 times the girth.
            gripLen = bi >= 0
                ? Mathf.Max(1f, (bones[bi].position - o).magnitude)
                : KaijuOps.Girth(t) * 1.5f;
            return gripLen;
        }

        // no spare reach: fall back to the point-pull
        internal void Ungrip()
        {
            grip = -1;
        }

        internal void Hang(Vector3 hand, Vector3 dir, float spin)
        {
            // Only takes effect when Grip found a bone.
            hangOn = grip >= 0;
            hangHand = hand;
            // A near-zero direction falls back to straight down.
            hangDir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.down;
            hangSpin = spin;
            Pivot(hand);
        }

        internal static BodyFlex On(UnitRef t, float seconds)
        {
            if (t == null || t.unit == null || !t.Giant) return null;
            if (on.TryGetValue(t.id, out var have) && have != null)
            {
                // A repeat call only extends the flex and never shortens it.
                have.until = Mathf.Max(have.until, Time.time + seconds);
                return have;
            }

            var root = KaijuSqueeze.RootOf(t);
            if (root == null) return null;

            // The bones the skinned meshes ride on, keeping only the topmost
            // bone of each chain so that nothing is moved twice.
            var seen = new HashSet<Transform>();
            var priOrder = new List<Transform>(64);
            foreach (var r in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (r == null || r.bones == null) continue;
                for (int i = 0; i < r.bones.Length; i++)
                {
                    var b = r.bones[i];
                    if (b != null && seen.Add(b)) priOrder.Add(b);
                }
            }
            var list = new List<Transform>(priOrder.Count);
            for (int i = 0; i < priOrder.Count; i++)
            {
                bool onPath = false;
                for (var p = priOrder[i].parent; p != null && p != root; p = p.parent)
                {
                    if (seen.Contains(p))
                    {
                        onPath = true;
                        break;
                    }
                }
                if (!onPath) list.Add(priOrder[i]);
            }

            if (list.Count == 0)
            {
                // No skeleton to walk: take the body's active mesh children
                // instead, skipping bars and boxes.
                for (int i = 0; i < root.childCount; i++)
                {
                    var c = root.GetChild(i);
                    if (c == null || !c.gameObject.activeSelf
                        || c.GetComponent<SkinnedMeshRenderer>() != null) continue;
                    // Lower-cased so the name match ignores case.
                    string n = c.name.ToLowerInvariant();
                    if (!n.Contains("bar") && !n.Contains("box")
                        && c.GetComponentInChildren<MeshRenderer>(true) != null)
                        list.Add(c);
                }
            }

            if (list.Count == 0) return null;

            var go = new GameObject("TAE_BodyFlex");
            var a = go.AddComponent<BodyFlex>();
            a.t = t;
            a.root = root;
            a.bones = list.ToArray();
            a.keepP = new Vector3[a.bones.Length];
            a.keepR = new Quaternion[a.bones.Length];
            a.phase = new float[a.bones.Length];
            // Random phase of 0 to 20 per bone.
            for (int i = 0; i < a.phase.Length; i++) a.phase[i] = Random.value * 20f;
            a.until = Time.time + seconds;
            // At least 2; a girth of 3 gives a reach of 12.
            a.reach = Mathf.Max(2f, KaijuOps.Girth(t) * 4f);
            on[t.id] = a;
            return a;
        }

        internal static BodyFlex Of(UnitRef t) =>
            t != null && on.TryGetValue(t.id, out var a) ? a : null;

        internal void Pivot(Vector3 p)
        {
            pivot = p;
            pivotSet = true;
        }

        internal void Loose(float g, float hanging)
        {
            gain = g;
            hang = hanging;
        }

        internal void Pull(Vector3 at, float k, float stretch)
        {
            pullAt = at;
            pullK = Mathf.Clamp01(k);
            stretchK = Mathf.Clamp(stretch, 0f, 3f);
        }

        internal void Jolt(Vector3 dir, float k)
        {
            bendVel += dir * (k * 6f);
        }

        internal void Stop()
        {
            until = 0f;
        }

        internal void Shift(Vector3 by)
        {
            shift = by;
        }

        void OnDestroy()
        {
            // Removes the entry only if it still points to this instance.
            if (t != null && on.TryGetValue(t.id, out var a) && a == this) on.Remove(t.id);
        }

        void LateUpdate()
        {
            // Ends only once the time is up and the bend has settled below a magnitude of 0.01.
            if (t == null || t.unit == null || root == null || bones == null
                || (Time.time > until && bend.sqrMagnitude < 1e-4f))
            {
                // a shift still applied to the root is retired here
                if (shifted && root != null) root.position = Vector3.zero;
                Destroy(gameObject);
                return;
            }

            // Floor keeps the divisions by dt below finite on a zero-length frame.
            float dt = Mathf.Max(1e-4f, Time.deltaTime);

            // the whole body moved by the root, put back after the frame
            if (shift.sqrMagnitude > 1e-6f)
            {
                root.position = shift;
                shifted = true;
                shift = Vector3.zero;
                // One pending restore at a time; LateUpdate may reach StartCoroutine twice in a
                // frame.
                if (!restoring) StartCoroutine(GiveBack());
            }

            // where the body's centre went this frame
            Vector3 piv = pivotSet ? pivot : Ultimate.Mid(t);
            // Cleared every frame, so without a fresh Pivot call the centre falls back to the
            // body's middle.
            pivotSet = false;
            if (!havePivot)
            {
                lastPivot = piv;
                havePivot = true;
            }
            Vector3 v = (piv - lastPivot) / dt;
            // a jump wider than twice the reach is a teleport, not motion:
            // keep the previous speed
            if ((piv - lastPivot).sqrMagnitude > reach * reach * 4f) v = pivotVel;
            lastPivot = piv;
            Vector3 a = (v - pivotVel) / dt;
            pivotVel = v;
            // Smooths acceleration. At 60 fps about 26% of the gap closes per frame, and spikes
            // are capped at 600.
            acc = Vector3.Lerp(acc, Vector3.ClampMagnitude(a, 600f), 1f - Mathf.Exp(-18f * dt));

            // the body lags behind its acceleration, sags with the hang and
            // leans toward the pull
            bool live = Time.time <= until;
            Vector3 target = Vector3.zero;
            if (live)
            {
                target = -acc * (0.0026f * gain) + Vector3.down * (0.22f * hang);
                if (pullK > 0f)
                {
                    var d = pullAt - piv;
                    if (d.sqrMagnitude > 1e-4f) target += d.normalized * (0.6f * pullK);
                }

                target = Vector3.ClampMagnitude(target, 1.3f);
            }

            // Fast push-pull spring. Very high stiffness + modest damping.
            bendVel += ((target - bend) * 55f - bendVel * 7.5f) * dt;
            bend += bendVel * dt;
            if (bend.sqrMagnitude > 3.24f)
            {
                // 3.24 is 1.8², so the bend never exceeds 1.8 and the speed is halved at the cap.
                bend = bend.normalized * 1.8f;
                bendVel *= 0.5f;
            }

            // The pull fades on its own once the flex has run out.
            if (!live) pullK = Mathf.MoveTowards(pullK, 0f, dt * 2f);

            // Full wobble at an acceleration of 160 or more, scaled by gain.
            float strength = Mathf.Clamp01(acc.magnitude / 160f) * gain;
            float bendMag = bend.magnitude;

            // a hang has something to do even at a dead stop
            bool needPose = hangOn && grip >= 0 && grip < bones.Length && bones[grip] != null;
            // Cleared every frame, so Hang must be called each frame to keep the body hanging.
            hangOn = false;

            // Nothing to bend this frame, so no pose is saved and no restore is needed.
            if (!needPose && bendMag < 1e-3f && strength < 0.02f && stretchK <= 0f) return;

            var q = Quaternion.identity;
            var bone = Vector3.zero;
            if (needPose)
            {
                // rotate the body about the grip bone so it hangs along hangDir
                bone = bones[grip].position;
                var from = Ultimate.Mid(t) - bone;
                if (from.sqrMagnitude < 1e-4f) from = Vector3.down;
                q = Quaternion.AngleAxis(hangSpin, hangDir) * Quaternion.FromToRotation(from, hangDir);
            }

            var pull = bendMag > 1e-4f ? bend / bendMag : Vector3.down;
            var axis = pullAt - piv;
            axis = axis.sqrMagnitude > 1e-4f ? axis.normalized : Vector3.up;

            float t0 = Time.time;
            bentNow = true;
            for (int i = 0; i < bones.Length; i++)
            {
                var b = bones[i];
                if (b == null) continue;
                // The local pose is saved before any write; GiveBack restores from these after the
                // frame is drawn.
                keepP[i] = b.localPosition;
                keepR[i] = b.localRotation;

                if (needPose)
                {
                    // the grip bone goes to the hand, the rest swings about it
                    b.position = hangHand + q * (b.position - bone);
                    b.rotation = q * b.rotation;
                }
                var rel = b.position - piv;
                float len = rel.magnitude;
                if (len < 1e-3f) continue;

                float k = Mathf.Clamp01(len / reach);
                // Smoothstep of distance over reach. Bones near the centre barely move, and one at
                // half the reach gets k = 0.5.
                k = k * k * (3f - 2f * k);

                // the bend toward the spring's direction...
                var bendQ = Quaternion.identity;
                var tw = Vector3.Cross(rel, pull);
                if (tw.sqrMagnitude > 1e-6f)
                    bendQ = Quaternion.AngleAxis(Mathf.Min(75f, bendMag * 55f * k), tw.normalized);

                // ...then the lasting wobble draped across it.
                if (strength > 0.02f)
                {
                    // Frequency runs from 9 to 13 by index and phase is random per bone, so
                    // neighbours wobble out of step.
                    float ang = Mathf.Sin(t0 * (9f + (i % 5)) + phase[i]) * 16f * strength * k;
                    var wob = Vector3.Cross(rel, Vector3.Cross(rel, pull) + Vector3.up * 0.3f);
                    if (wob.sqrMagnitude > 1e-6f)
                        bendQ = Quaternion.AngleAxis(ang, wob.normalized) * bendQ;
                }

                var next = piv + bendQ * rel;

                // stretch along the pull
                if (stretchK > 0f)
                {
                    float along = Vector3.Dot(next - piv, axis);
                    // Scaled by pullK as well, so no stretch remains once the pull has faded.
                    next += axis * (along * stretchK * pullK);
                }

                b.position = next;
                b.rotation = bendQ * b.rotation;
            }

            if (!restoring)
                StartCoroutine(GiveBack());
        }

        // Waits until the frame has been rendered, then puts the root and the
        // bones back to where they were before the flex.
        IEnumerator GiveBack()
        {
            restoring = true;
            yield return endOfFrame;
            // Cleared before restoring so the next LateUpdate can schedule a new restore.
            restoring = false;

            if (shifted && root != null) root.position = Vector3.zero;
            shifted = false;

            // Restores only when bones were written this frame; otherwise keepP and keepR hold
            // older values.
            if (bones == null || !bentNow) yield break;
            bentNow = false;
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] != null)
                {
                    bones[i].localPosition = keepP[i];
                    bones[i].localRotation = keepR[i];
                }
        }
    }
}
