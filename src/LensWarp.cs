/*
 * Bends a second view of the scene onto a disc around the hole. Make builds a mesh grid, a
 * material and a disabled camera under the hole. When the screen camera is about to draw the disc,
 * Capture renders that view at half size into a texture with the disc, the horizon and the overlay
 * hidden. It then lays the grid in a plane facing the camera, taking each vertex's texture
 * coordinate and alpha from hole.LensUV. LateUpdate sets visibility and bounds each frame, and
 * Drop frees the texture, material and mesh, also on destroy.
 */
using System;
using UnityEngine;

namespace FennoVio
{
    /// <summary>
    /// The light bending around the dark hole is not imitated: it is taken from a second view of the
    /// same world, rendered without the lens itself, the horizon and the screen overlay, and bent onto
    /// a disc around the hole with the coordinates and alphas the hole supplies.
    /// </summary>
    internal sealed class LensWarp : MonoBehaviour
    {
        private BlackHole hole;
        private Camera cap;
        private RenderTexture rt;
        private Material mat;
        private Mesh mesh;
        private MeshRenderer rend;
        private Vector3[] vtx;
        private Vector2[] uv;
        private Color[] col;
        /// <summary>
        /// Set while Capture runs, so a nested render callback returns at once instead of
        /// recursing.
        /// </summary>
        private bool inRender;

        /// <summary>
        /// LR rings from centre to rim and LS segments around; the grid has (LR+1)*(LS+1) = 17*57 =
        /// 969 vertices, and the last column repeats the first angle to close the seam.
        /// </summary>
        private const int LR = 16;
        private const int LS = 56;

        /// <summary>
        /// Returns null when neither shader exists, so callers must check. Queue 3010 draws after
        /// the default transparent queue of 3000.
        /// </summary>
        internal static LensWarp Make(BlackHole hole)
        {
            Shader sh = Shader.Find("Sprites/Default");
            if (sh == null) sh = Shader.Find("Unlit/Transparent");
            if (sh == null) return null;

            GameObject go = new GameObject("lens");
            go.transform.SetParent(hole.transform, false);
            LensWarp lw = go.AddComponent<LensWarp>();
            lw.hole = hole;
            lw.mat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave, renderQueue = 3010 };

            MB m = new MB();
            // Placeholder vertices; Capture rewrites positions, coordinates and colours each
            // render.
            for (int i = 0; i <= LR; i++) for (int j = 0; j <= LS; j++) m.V(Vector3.zero, Color.white);
            for (int i = 0; i < LR; i++) for (int j = 0; j < LS; j++)
            {
                // For i=0, j=0 this gives a=0, b=1, c=57, d=58.
                int a = i * (LS + 1) + j, b = a + 1, c = a + LS + 1, d = c + 1;
                m.Quad(a, b, d, c);
            }
            lw.mesh = m.ToMesh("tae_bh_lens");
            lw.mesh.MarkDynamic();
            lw.vtx = new Vector3[(LR + 1) * (LS + 1)];
            lw.uv = new Vector2[lw.vtx.Length];
            lw.col = new Color[lw.vtx.Length];
            go.AddComponent<MeshFilter>().sharedMesh = lw.mesh;
            lw.rend = go.AddComponent<MeshRenderer>();
            lw.rend.sharedMaterial = lw.mat;
            Fx.NoShadow(lw.rend);

            GameObject cgo = new GameObject("TAE_LensCamera");
            cgo.transform.SetParent(hole.transform, false);
            lw.cap = cgo.AddComponent<Camera>();
            // Kept disabled so it renders only through the explicit Render call in Capture.
            lw.cap.enabled = false;
            return lw;
        }

        internal void Drop()
        {
            if (rt != null) { rt.Release(); UnityEngine.Object.Destroy(rt); rt = null; }
            if (mat != null) UnityEngine.Object.Destroy(mat);
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
        }

        private void OnDestroy()
        {
            Drop();
        }

        private void LateUpdate()
        {
            if (hole == null) return;
            float R = hole.LensRadius;
            // Hidden when the lens strength is at most 0.03 or the radius at most 0.1.
            rend.enabled = hole.Lens > 0.03f && R > 0.1f;
            // Bounds are set relative to this object, so culling follows the hole before Capture
            // moves the object onto it.
            if (mesh != null) mesh.bounds = new Bounds(hole.O - transform.position, Vector3.one * R * 2.2f);
        }

        private void OnWillRenderObject()
        {
            if (inRender || hole == null) return;
            Camera cur = Camera.current;
            // Only the screen camera triggers a capture; the capture camera itself is excluded.
            if (cur == null || cur == cap || cur != ScreenFx.Cam) return;
            inRender = true;
            try { Capture(cur); }
            catch (Exception e) { Plugin.WarnOnce("bhlensrender", "The black hole's lens failed and is turned off: " + e.Message); rend.enabled = false; enabled = false; }
            finally { inRender = false; }
        }

        private void Capture(Camera cur)
        {
            // Half the screen size with a floor of 64: 1920x1080 gives 960x540, and 100x100 gives
            // 64x64.
            int w = Mathf.Max(64, cur.pixelWidth / 2), h = Mathf.Max(64, cur.pixelHeight / 2);
            if (rt == null || rt.width != w || rt.height != h)
            {
                if (rt != null) { rt.Release(); UnityEngine.Object.Destroy(rt); }
                rt = new RenderTexture(w, h, 24) { name = "TAE_Lens" };
                rt.wrapMode = TextureWrapMode.Clamp;
                mat.mainTexture = rt;
            }

            // CopyFrom takes over the current camera's settings, so enabled and the target are set
            // again after it.
            cap.CopyFrom(cur);
            cap.enabled = false;
            cap.targetTexture = rt;
            bool wasRend = rend.enabled;
            bool wasHor = hole.Horizon != null && hole.Horizon.enabled;
            rend.enabled = false;
            if (hole.Horizon != null) hole.Horizon.enabled = false;
            bool okM = ScreenFx.HideOverlay(true, true);
            // The finally block restores the disc, horizon and overlay even if Render throws.
            try { cap.Render(); }
            finally { ScreenFx.HideOverlay(false, okM); rend.enabled = wasRend; if (hole.Horizon != null) hole.Horizon.enabled = wasHor; }

            Vector3 O = hole.O;
            Vector3 f = (cur.transform.position - O).normalized;
            Vector3 right = Vector3.Cross(Vector3.up, f);
            // Fallback for a camera straight above or below the hole, where the cross product
            // vanishes.
            if (right.sqrMagnitude < 1e-4f) right = Vector3.right;
            right.Normalize();
            Vector3 up = Vector3.Cross(f, right);

            float R = hole.LensRadius;
            Vector3 vc = cur.WorldToViewportPoint(O);
            // A hole behind the camera has no screen position, so the disc is hidden.
            if (vc.z <= 0f) { rend.enabled = false; return; }
            float rSeen = (cur.WorldToViewportPoint(O + up * Mathf.Max(0.01f, hole.RhSeen)) - vc).magnitude;
            float rLen = (cur.WorldToViewportPoint(O + up * R) - vc).magnitude;
            float r0 = hole.Formed ? rSeen * 1.55f : rLen * 0.18f * hole.Lens;

            transform.position = O;
            transform.rotation = Quaternion.identity;
            for (int i = 0; i <= LR; i++)
            {
                // The 1.6 power packs rings toward the centre: i=8 gives 0.5^1.6, about 0.33 of R.
                float rad = Mathf.Pow(i / (float)LR, 1.6f) * R;
                for (int j = 0; j <= LS; j++)
                {
                    float a = j / (float)LS * Mathf.PI * 2f;
                    int k = i * (LS + 1) + j;
                    Vector3 p = O + (right * Mathf.Cos(a) + up * Mathf.Sin(a)) * rad;
                    vtx[k] = p - O;
                    float s;
                    uv[k] = hole.LensUV(cur, p, vc, r0, out s, rLen);
                    // A Lens of 0.25 halves the alpha; from 0.5 upward the alpha is s alone.
                    col[k] = new Color(1f, 1f, 1f, s * Mathf.Clamp01(hole.Lens * 2f));
                }
            }
            mesh.vertices = vtx; mesh.uv = uv; mesh.colors = col;
            // The object now sits at O, so the bounds are centred at zero.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * R * 2.2f);
        }
    }
}
