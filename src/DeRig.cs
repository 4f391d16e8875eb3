using UnityEngine;

namespace FennoVio
{
    // An articulated form: one skinned mesh whose bones are driven directly
    // through Unity transforms.
    //
    // Math convention: world rotation Q, world (joint) position P. A child
    // joint's world position is P_child = P_parent + Q_parent * restOffset,
    // where restOffset is the child's rest position relative to its parent
    // times the scale.
    internal sealed class DeRig
    {
        /// <summary>
        /// Bone count; every per-bone array below has this length and shares the index order of
        /// `bones`.
        /// </summary>
        internal readonly int N;
        internal readonly string[] names;
        internal readonly int[] parent;
        internal readonly Transform[] boneT;
        internal readonly Vector3[] restHead;           // head joint's position in rig space
        internal readonly Vector3[] restOff;            // head - parent head, at rest
        internal readonly Vector3[] restAxis;           // direction the bone points at rest
        internal readonly Vector3[] joint;              // solved world position of every bone's head
        internal readonly Quaternion[] restRot;         // the bone's own rest rotation (from the mesh)
        internal readonly Quaternion[] local;           // each bone's rotation relative to its parent
        internal readonly Quaternion[] world;           // absolute world rotation of each bone
        internal readonly float[] boneK;                // per-bone scale on top of the rig scale
        internal readonly ModelSkin skin;

        internal DeRig(string model, string[] bones, string[] parents, Transform root)
        {
            N = bones.Length;
            names = bones;
            parent = new int[N];
            boneT = new Transform[N];
            restHead = new Vector3[N];
            restOff = new Vector3[N];
            restAxis = new Vector3[N];
            joint = new Vector3[N];
            restRot = new Quaternion[N];
            local = new Quaternion[N];
            world = new Quaternion[N];
            boneK = new float[N];
            skin = new ModelSkin(model, root);
            for (int i = 0; i < N; i++)
            {
                // An empty or null parent name marks a root (-1). Parents are looked up by name in
                // `bones`.
                parent[i] = string.IsNullOrEmpty(parents[i]) ? -1 : System.Array.IndexOf(bones, parents[i]);
                boneT[i] = skin.Bone(bones[i]);
                var m = skin.Rest(bones[i]);
                restHead[i] = m.GetColumn(3);
                // Rest rotation takes the rest matrix's z column as forward and its y column as
                // up.
                restRot[i] = Quaternion.LookRotation(m.GetColumn(2), m.GetColumn(1));
                restAxis[i] = restRot[i] * Vector3.forward;
                boneK[i] = 1f;
                local[i] = Quaternion.identity;
                world[i] = Quaternion.identity;
            }
            // A separate pass, because a parent listed after its child has no restHead yet during
            // the first loop.
            for (int i = 0; i < N; i++)
                restOff[i] = parent[i] < 0 ? Vector3.zero : restHead[i] - restHead[parent[i]];
        }

        // Bone index by name, -1 if absent.
        internal int this[string n] { get { return System.Array.IndexOf(names, n); } }

        // Place bone i's head from the joint above it, keeping its own
        // orientation relative to its parent.
        internal void Chain(int i, float S)
        {
            // Needs a parent (p >= 0) whose world rotation and joint were already solved this
            // frame, so bones must be chained root first.
            int p = parent[i];
            world[i] = world[p] * local[i];
            joint[i] = joint[p] + world[p] * (restOff[i] * S);
        }
        internal Vector3 At(int i, Vector3 restOffset, float S) { return joint[i] + world[i] * (restOffset * S); }

        // Write the solved pose into the actual bone transforms (world space),
        // with the scale folded into each bone's local scale.
        internal void Write(float S)
        {
            for (int i = 0; i < N; i++)
            {
                var t = boneT[i];
                t.position = joint[i];
                // world holds rotation relative to the rest pose, so the mesh's own rest rotation
                // is applied after it.
                t.rotation = world[i] * restRot[i];
                float k = S * boneK[i];
                t.localScale = new Vector3(k, k, k);
            }
        }

        // Two-bone IK reaching `target` for the tip of bone `b` (whose parent is
        // `a`), with `pole` selecting the bend direction of the elbow. `a`'s head
        // and `b`'s head are overwritten.
        internal void TwoBone(int a, int b, Vector3 cRest, Vector3 target, Vector3 pole, float S)
        {
            int c = parent[a];
            var qp = world[c] * local[a];
            joint[a] = joint[c] + world[c] * (restOff[a] * S);
            Vector3 A = joint[a];
            // f is the upper bone's scaled length (a's head to b's head); g is b's length to the
            // tip.
            float f = restOff[b].magnitude * S, g = cRest.magnitude * S;
            Vector3 e = target - A;
            float dist = e.magnitude;
            Vector3 u = dist > 1e-4f ? e / dist : qp * restOff[b].normalized;
            // Keeps the triangle solvable. With f=2, g=1, S=1 the distance is held to 1.05..2.99,
            // never fully straight or folded.
            dist = Mathf.Clamp(dist, Mathf.Abs(f - g) + 0.05f * S, f + g - 0.01f * S);
            Vector3 vv = qp * restOff[b], oTip = qp * cRest;
            Vector3 n = Vector3.ProjectOnPlane(pole, u);
            // A pole parallel to the reach direction gives no bend plane, so world up is used
            // instead.
            if (n.sqrMagnitude < 1e-6f) n = Vector3.ProjectOnPlane(Vector3.up, u);
            n.Normalize();
            // Law of cosines: x is how far along u the elbow sits and hh is its offset toward the
            // pole. With f=2, g=1, dist=2: x=1.75, hh≈0.97.
            float x = (f * f - g * g + dist * dist) / (2 * dist);
            float hh = Mathf.Sqrt(Mathf.Max(0f, f * f - x * x));
            Vector3 jm = A + u * x + n * hh, end = A + u * dist;
            Vector3 curPl = Vector3.Cross(vv, oTip), tgtPl = Vector3.Cross(jm - A, end - jm);
            if (curPl.sqrMagnitude < 1e-8f) curPl = Vector3.Cross(vv, Vector3.up);
            if (tgtPl.sqrMagnitude < 1e-8f) tgtPl = curPl;
            // Turns the current upper-bone direction and bend plane onto the solved elbow
            // direction and plane.
            var d = Quaternion.LookRotation(jm - A, tgtPl) * Quaternion.Inverse(Quaternion.LookRotation(vv, curPl));
            world[a] = d * qp;
            joint[b] = A + world[a] * (restOff[b] * S);
            // The old bend-plane normal is carried through a's new rotation so b is aligned
            // against the same reference.
            Vector3 oB = world[a] * cRest, ttB = world[a] * Quaternion.Inverse(qp) * curPl;
            var q2 = Quaternion.LookRotation(end - joint[b], tgtPl) * Quaternion.Inverse(Quaternion.LookRotation(oB, ttB));
            world[b] = q2 * world[a];
        }

        // Iterative reach: drive `tipRest` (offset from the last bone of the
        // chain) onto `target` by rotating the joints of the chain (given
        // root..tip) in turn, leaving the root's position where it is.
        // `w` (0..1) is how strongly each step turns toward the target.
        internal void Reach(int[] chain, Vector3 tipRest, Vector3 target, float w, float S, int passes = 2)
        {
            if (w <= 1e-3f || chain.Length == 0) return;
            int tip = chain[chain.Length - 1];
            for (int pass = 0; pass < passes; pass++)
                for (int k = chain.Length - 1; k >= 0; k--)
                {
                    int pi = chain[k];
                    // The tip is recomputed every step because the earlier steps have moved it.
                    Vector3 curDir = (joint[tip] + world[tip] * (tipRest * S)) - joint[pi];
                    Vector3 tgtDir = target - joint[pi];
                    if (curDir.sqrMagnitude < 1e-6f || tgtDir.sqrMagnitude < 1e-6f) continue;
                    // Each step turns only w*0.6 of the full correction, so even w=1 converges
                    // over passes instead of snapping.
                    var r = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(curDir, tgtDir), w * 0.6f);
                    for (int m = k; m < chain.Length; m++)
                    {
                        int bi = chain[m];
                        world[bi] = r * world[bi];
                        // The pivot joint itself stays put; only the joints past it swing around
                        // it.
                        if (m > k) joint[bi] = joint[pi] + r * (joint[bi] - joint[pi]);
                    }
                }
        }
    }
}
