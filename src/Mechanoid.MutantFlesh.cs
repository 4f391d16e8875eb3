using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    // The mutant flesh a broken part regrows as. Each flesh part is one mesh laid out in rest
    // (asset) space along its chain of joints, bound to that chain by a MutantSkin so the pose
    // bends it each frame (OrgArm, OrgLeg, OrgTail); the head is the MutantJaw model.
    internal partial class Mechanoid
    {
        /// <summary>
        /// Builds the flesh of one part, hidden; Regrow shows it. Part 0 (the spines) and part 6
        /// (the chassis) have no flesh build.
        /// </summary>
        private void BuildMutant(int p)
        {
            switch (p)
            {
                case PTail: BuildMutantTail(); break;
                case PArmL: case PArmR: BuildMutantArm(p - PArmL); break;
                case PLegL: case PLegR: BuildMutantLeg(p - PLegL); break;
                case PHead: BuildMutantHead(); break;
            }
            // An empty list still marks the part as built for BuildFlesh.
            if (oRend[p] == null) oRend[p] = new List<Renderer>(8);
            ShowFlesh(p, false);
        }

        /// <summary>Disposes the skinned copies the MutantSkins own.</summary>
        private void ReleaseMutantMeshes()
        {
            for (int i = 0; i < mutantLimbs.Length; i++)
            {
                if (mutantLimbs[i] == null) continue;
                mutantLimbs[i].Dispose();
                mutantLimbs[i] = null;
            }
            if (mutantTail != null)
            {
                mutantTail.Dispose();
                mutantTail = null;
            }
        }

        private void BuildMutantArm(int i)
        {
            Vector3[] rest = Side(MutantRest.Arm, i);
            MB mb = new MB(), vb = new MB();
            Bake(mb, oUpperM, Seg(rest[0], rest[1], 1f));
            Bake(mb, oForeM, Seg(rest[1], rest[2], 1f));
            Bake(mb, oHandM, Seg(rest[2], rest[3], 0f));
            Bake(vb, oVeinA, Seg(rest[0], rest[1], 1f));
            Bake(vb, oVeinB, Seg(rest[1], rest[2], 1f));
            mutantLimbs[i] = Skinned("mutant_arm", mb, vb, 2 + i, rest);
        }

        private void BuildMutantLeg(int i)
        {
            Vector3[] rest = Side(MutantRest.Leg, i);
            MB mb = new MB(), vb = new MB();
            Bake(mb, oThighM, Seg(rest[0], rest[1], 1f));
            Bake(mb, oShinM, Seg(rest[1], rest[2], 1f));
            Bake(mb, oMetaM, Seg(rest[2], rest[3], 1f));
            Bake(mb, oPawM, Seg(rest[3], rest[4], 0f));
            Bake(vb, oVeinA, Seg(rest[0], rest[1], 1f));
            Bake(vb, oVeinB, Seg(rest[1], rest[2], 1f));
            mutantLimbs[2 + i] = Skinned("mutant_leg", mb, vb, 4 + i, rest);
        }

        private void BuildMutantTail()
        {
            // The tail's fixed rest chain, one point per tail node.
            Vector3[] rest = ApprovedRest.Tail;
            MB mb = new MB(), vb = new MB();
            for (int i = 0; i < TailN - 1; i++)
            {
                // The same taper as the organic tail radius: 0.72 at the base down to 0.28.
                float r0 = Mathf.Lerp(0.72f, 0.28f, i / (TailN - 1f)), r1 = Mathf.Lerp(0.72f, 0.28f, (i + 1) / (TailN - 1f));
                mb.xf = Seg(rest[i], rest[i + 1], 1f);
                Hydra.Loft(mb, new[] { 0f, 1f }, new[] { r0, r1 }, new[] { r0, r1 }, new[] { r0, r1 }, BePal.Plate, BePal.Hide, BePal.BellyDark, 7);
                // Veins on every other segment, scaled to its radius.
                if (i % 2 == 0)
                {
                    float k = r0 / 0.42f;
                    Bake(vb, oVeinB, Seg(rest[i], rest[i + 1], 1f, k));
                }
            }
            mb.xf = Matrix4x4.identity;
            // The club caps the tip, pointing on along the tail.
            Bake(mb, oClubM, Seg(rest[TailN - 1], rest[TailN - 1] + (rest[TailN - 1] - rest[TailN - 2]).normalized, 0f));
            mutantTail = Skinned("mutant_tail", mb, vb, PTail, rest);
        }

        private void BuildMutantHead()
        {
            oHead = new GameObject("mutant_head").transform;
            oHead.SetParent(root, false);
            mutantHead = new MutantHeadPose(oHead);
            if (oRend[PHead] == null) oRend[PHead] = new List<Renderer>(8);
            foreach (Renderer r in oHead.GetComponentsInChildren<Renderer>(true)) oRend[PHead].Add(r);
            // Two glowing eyes over the model's own, at the rest eye points; TintFlesh leaves
            // their colour alone.
            for (int e = 0; e < 2; e++)
            {
                oEye[e] = Part("mutant_eye", oEyeM, oHead);
                oEye[e].localPosition = new Vector3((e == 0 ? -1f : 1f) * MutantRest.Eye.x, MutantRest.Eye.y, MutantRest.Eye.z);
                oEye[e].localRotation = Quaternion.Euler(0f, (e == 0 ? -1f : 1f) * 22f, 0f);
                oEyeR[e] = oEye[e].GetComponent<Renderer>();
                oEyeR[e].sharedMaterial = Mats.Add;
                Fx.NoShadow(oEyeR[e]);
                Tint(oEyeR[e], MePal.RageHot);
                oRend[PHead].Add(oEyeR[e]);
            }
        }

        /// <summary>
        /// Registers the flesh and its veins as one part, binds both to the rest chain, and frees
        /// the baked source meshes once the skin holds its own copies.
        /// </summary>
        private MutantSkin Skinned(string name, MB mb, MB vb, int part, Vector3[] rest)
        {
            Mesh flesh = mb.ToMesh("tae_me_" + name);
            flesh.RecalculateNormals();
            Transform holder = Flesh(name, flesh, part);
            Mesh vein = null;
            if (vb.v.Count > 0)
            {
                vein = vb.ToMesh("tae_me_" + name + "_veins");
                vein.RecalculateNormals();
                Veined(holder, vein, part);
            }
            MutantSkin skin = new MutantSkin(holder, rest);
            Destroy(flesh);
            if (vein != null) Destroy(vein);
            return skin;
        }

        /// <summary>A rest chain for one side: the stored chain is the right side, mirrored in x for the left.</summary>
        private static Vector3[] Side(Vector3[] chain, int side)
        {
            Vector3[] r = new Vector3[chain.Length];
            for (int i = 0; i < chain.Length; i++) r[i] = side == 0 ? new Vector3(-chain[i].x, chain[i].y, chain[i].z) : chain[i];
            return r;
        }

        /// <summary>
        /// The frame that lays a piece built along +z from a toward b: stretched to the gap when
        /// stretch is 1, at its own length when 0; thick scales it across.
        /// </summary>
        private static Matrix4x4 Seg(Vector3 a, Vector3 b, float stretch, float thick = 1f)
        {
            Vector3 d = b - a;
            float len = d.magnitude;
            Quaternion q = len > 1e-5f
                ? Quaternion.LookRotation(d / len, Mathf.Abs(d.y / len) > 0.95f ? Vector3.forward : Vector3.up)
                : Quaternion.identity;
            return Matrix4x4.TRS(a, q, new Vector3(thick, thick, Mathf.Lerp(1f, Mathf.Max(0.01f, len), stretch)));
        }

        /// <summary>Appends a shared mesh to the builder, its vertices carried through m.</summary>
        private static void Bake(MB mb, Mesh src, Matrix4x4 m)
        {
            if (src == null) return;
            Vector3[] v = src.vertices;
            Color[] c = src.colors;
            int[] t = src.triangles;
            int b = mb.v.Count;
            for (int i = 0; i < v.Length; i++)
            {
                mb.v.Add(m.MultiplyPoint3x4(v[i]));
                // The source colours are already in the builder's colour space.
                mb.c.Add(c.Length == v.Length ? c[i] : Color.white);
            }
            for (int i = 0; i < t.Length; i++) mb.t.Add(b + t[i]);
        }
    }
}
