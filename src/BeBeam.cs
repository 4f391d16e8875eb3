using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    /// <summary>Entry: the beam render object, keeping its own mesh and vertex list.</summary>
    internal class BeBeam
    {
        // Widths of its three layers: outer, mid and core.
        private static readonly float[] wide = { 1.7f, 0.95f, 0.38f };

        private readonly Mesh mesh;
        private readonly List<Vector3> v;
        public readonly Renderer rend;
        public BeamStyle style;

        public BeBeam(Transform parent) : this(parent, Pal.A(BePal.RayDeep, 0.55f), Pal.A(BePal.Ray, 0.85f), BePal.RayCore) { }

        /// <summary>
        /// One key per beam, handed to VfxBeam.Draw on every Set.
        /// </summary>
        private readonly int key = VfxBeam.NewKey();

        /// <summary>
        /// Each layer is one quad of four vertices: layer i uses i*4 to i*4+3. The first two sit at
        /// the start and the last two at the end, which Set relies on.
        /// </summary>
        public BeBeam(Transform parent, Color outer, Color mid, Color core)
        {
            MB m = new MB();
            Color[] col = { outer, mid, core };
            for (int b = 0; b < 3; b++)
            {
                int q = m.V(Vector3.zero, col[b]);
                m.V(Vector3.zero, col[b]); m.V(Vector3.zero, col[b]); m.V(Vector3.zero, col[b]);
                m.Quad(q, q + 1, q + 3, q + 2);
            }
            mesh = m.ToMesh("tae_be_ray");
            // Only vertex positions change after this. Set rewrites all twelve each frame.
            mesh.MarkDynamic();
            v = new List<Vector3>(m.v);
            GameObject g = new GameObject("ray"); g.transform.SetParent(parent, false);
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            rend = g.AddComponent<MeshRenderer>();
            rend.sharedMaterial = Mats.Add;
            // Hidden until the first Set.
            rend.enabled = false;
        }

        /// <summary>Turns the rendered ray off without forgetting what it looked like last frame (so it can
        /// come back on without its direction or width swimming).  Cheap to call every frame.</summary>
        public void Off()
        {
            if (rend != null && rend.enabled) rend.enabled = false;
        }

        // Static scratch for ray bending — avoids a List alloc per frame per ray.
        private static readonly Vector3[] bent = new Vector3[40];

        // Draws the three layers from a to b at this width.
        public void Set(Vector3 a, Vector3 b, float width)
        {
            if (Bastion.Up) Bastion.Clip(a, ref b);   // A shield ends a ray's travel where its wall is, not only at a dome's rim.
            Vector3 straight = b;                       // The line the ray WOULD travel without a Black Hole in the way — what it is judged by.
            if (BlackHole.Active != null && BlackHole.Bend(a, b, bent, out int count, out int bi, out _))
                b = bent[Mathf.Clamp(bi, 1, count - 1)];
            Camera cm = ScreenFx.Cam;
            Vector3 fwde = cm != null ? cm.transform.forward : Vector3.forward;
            // The side vector is perpendicular to both the beam and the view, so the quads face
            // the camera. It falls back to up when the beam points along the view.
            Vector3 sd = Vector3.Cross(b - a, fwde);
            sd = sd.sqrMagnitude > 1e-6f ? sd.normalized : Vector3.up;
            for (int i = 0; i < 3; i++)
            {
                // Width jitters by ±12% per layer per frame. At width 2 the core spans 0.67 to
                // 0.85.
                float w = width * wide[i] * (0.88f + 0.24f * Random.value);
                // The start half-width is 0.45 w and the end half-width is w, so each layer is
                // about 2.2 times wider at b.
                v[i * 4] = a - sd * (w * 0.45f);
                v[i * 4 + 1] = a + sd * (w * 0.45f);
                v[i * 4 + 2] = b - sd * w;
                v[i * 4 + 3] = b + sd * w;
            }
            mesh.SetVertices(v); mesh.RecalculateBounds();
            if (!rend.enabled) rend.enabled = true;
            // VfxBeam is given the unbent line, while the mesh is drawn to the bent end.
            VfxBeam.Draw(style, a, straight, width, key);
        }
    }
}
