using System;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    /// <summary>Close-ups during a knockdown clash: two extra cameras frame the fighters' faces in two slanted panels, and everything outside the panels is darkened by an overlay camera. Drawn directly with GL on unscaled time, so it works in every Time.timeScale.</summary>
    internal class ClashCinema : MonoBehaviour
    {
        private const float PanelW = 0.42f, PanelH = 0.86f;
        private const float EdgeL = 0.19f, EdgeR = 0.81f, Gutter = 0.009f;
        private const int Lines = 16;
        private static ClashCinema active;
        public static bool Active { get { return active != null; } }
        /// <summary>Intensity: raises camera shake, panel jitter and star length, and narrows the field of view.</summary>
        public float heat = 0.5f;
        private UnitRef a, b;
        private Color colA, colB;
        private Camera camA, camB, camO;
        private RenderTexture rtA, rtB;
        private bool textured;
        private bool aLeft = true;
        /// <summary>Push of the split between the panels, clamped to [-1, 1].</summary>
        public float push;
        private bool aWon;
        private float age = 0f;
        private float closeT = -1f;
        private float flash = 1f;
        private bool failed;
        // a frequent shuffle of the speed-line pattern, so the lines flicker the way hand-drawn manga ones do.
        private readonly int[] lineSide = new int[32];
        private readonly float[] lineU = new float[32];
        private readonly float[] lineLen = new float[32];
        private readonly float[] lineW = new float[32];
        private readonly float[] starLen = new float[10];
        private float lineT;
        private Vector2 jitL, jitR;
        private float camSide = 1f;
        private float slant;

        /// <summary>Starts the close-ups. Returns null if the renderer isn't available or it is already running.</summary>
        public static ClashCinema Begin(UnitRef a, UnitRef b, Color colA, Color colB)
        {
            // Only one instance may run. A second Begin while one is active returns null.
            if (active != null || a == null || b == null) return null;
            Camera main = ScreenFx.Cam;
            if (main == null) return null;
            // Init runs before the check. Without the overlay fill material nothing can be drawn.
            Mats.Init();
            if (Mats.OverFill == null) return null;
            GameObject go = new GameObject("TAE_Clash");
            ClashCinema cg = go.AddComponent<ClashCinema>();
            cg.a = a; cg.b = b; cg.colA = colA; cg.colB = colB;
            // active is set only after Setup succeeds, so a failed setup never leaves Begin
            // refusing every later clash.
            try { cg.Setup(main); }
            catch (Exception e)
            {
                Plugin.WarnOnce("cinema", "Clash close-ups unavailable: " + e);
                UnityEngine.Object.Destroy(go);
                return null;
            }
            active = cg;
            // Both faces in the close-ups scowl at each other for as long as the close-ups can last.
            Fury.Add(a, b.Center - a.Center, 6f);
            Fury.Add(b, a.Center - b.Center, 6f);
            return cg;
        }

        /// <summary>The winner of the clash has been decided; the split slides over so the winner's panel fills the frame.</summary>
        public void Resolve(bool aWins) { aWon = aWins; closeT = 0f; flash = 1f; }
        public void End() { UnityEngine.Object.Destroy(gameObject); }

        private void Setup(Camera main)
        {
            textured = Mats.Tex != null;
            // Slant is kept at 0 without the texture material, because camera rects are
            // axis-aligned and slanted edges would not line up with them.
            slant = textured ? 0.07f : 0f;
            camA = MakeCam("camA", main, main.depth + 20f, colA);
            camB = MakeCam("camB", main, main.depth + 21f, colB);
            // render textures sized to the panels.
            if (textured)
            {
                // The floor of 64 guards tiny or zero screen sizes. At 1920×1080 this gives
                // 806×928.
                int pw = Mathf.Max(64, (int)(Screen.width * PanelW));
                int ph = Mathf.Max(64, (int)(Screen.height * PanelH));
                rtA = MakeRT(pw, ph); rtB = MakeRT(pw, ph);
                camA.targetTexture = rtA; camB.targetTexture = rtB;
            }
            // an overlay camera that only draws black and panels, on top of everything else.
            GameObject og = new GameObject("overlay");
            og.transform.SetParent(transform, false);
            camO = og.AddComponent<Camera>();
            // Depth-only clearing keeps what the other cameras drew, and a culling mask of 0
            // renders no scene objects, so only this overlay's OnRenderObject drawing appears.
            camO.clearFlags = CameraClearFlags.Depth; camO.cullingMask = 0; camO.depth = main.depth + 30f;
            camO.useOcclusionCulling = false; camO.allowHDR = false; camO.allowMSAA = false;
            og.AddComponent<ClashOverlay>().owner = this;
            // which side of the fighters' line the main camera is on decides which fighter gets the left panel.
            Vector3 axis = b.Center - a.Center; axis.y = 0f;
            axis = axis.sqrMagnitude > 1e-4f ? axis.normalized : Vector3.forward;
            Vector3 across = Vector3.Cross(Vector3.up, axis);
            // A positive camSide means the main camera is on the cross(up, a→b) side, and fighter
            // a takes the left panel.
            camSide = Vector3.Dot(main.transform.position - a.Center, across) >= 0f ? 1f : -1f;
            aLeft = camSide > 0f;
            Shuffle();
            Place();
        }

        private Camera MakeCam(string name, Camera main, float depth, Color col)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            Camera c = go.AddComponent<Camera>();
            // CopyFrom also copies main's rect and target texture, so both are reset on the next
            // line.
            c.CopyFrom(main);
            c.depth = depth; c.targetTexture = null; c.rect = new Rect(0f, 0f, 1f, 1f);
            c.allowHDR = false; c.allowMSAA = false; c.useOcclusionCulling = false;
            c.clearFlags = CameraClearFlags.SolidColor;
            // the background behind each close-up: the fighter's colour, lightened.
            c.backgroundColor = Color.Lerp(col, Color.white, 0.3f);
            return c;
        }

        private static RenderTexture MakeRT(int w, int h)
        {
            RenderTextureFormat fmt = RenderTextureFormat.Default;
            if (SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RGB111110Float)) fmt = RenderTextureFormat.RGB111110Float;
            else if (SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RGB565)) fmt = RenderTextureFormat.RGB565;
            RenderTexture rt = new RenderTexture(w, h, 24, fmt) { hideFlags = HideFlags.HideAndDontSave };
            rt.wrapMode = TextureWrapMode.Clamp;
            rt.Create();
            return rt;
        }

        private void OnDestroy()
        {
            if (active == this) active = null;
            // Cameras are detached from their render textures before the textures are released and
            // destroyed.
            if (camA != null) { camA.targetTexture = null; }
            if (camB != null) { camB.targetTexture = null; }
            if (rtA != null) { rtA.Release(); UnityEngine.Object.Destroy(rtA); }
            if (rtB != null) { rtB.Release(); UnityEngine.Object.Destroy(rtB); }
        }

        private void Fail(Exception e)
        {
            // failed is set before End because Destroy only takes effect at the end of the frame;
            // until then it stops LateUpdate and Draw from running again on a broken state.
            failed = true;
            Plugin.WarnOnce("cinemarun", "Clash close-ups stopped: " + e);
            End();
        }

        private void Update()
        {
            float dt = Time.unscaledDeltaTime;
            age += dt;
            // The flash fades from 1 to 0 in about 0.22 s (1/4.5).
            flash = Mathf.MoveTowards(flash, 0f, dt * 4.5f);
            if (closeT >= 0f) closeT += dt;
            lineT += dt;
            // a fast shaken manga look: the speed lines, star lengths and panel jitter change every few frames.
            if (lineT > 0.07f) { lineT = 0f; Shuffle(); }
            // A hard limit of 6 s of unscaled time, even if Resolve or End is never called.
            if (age > 6f || a == null || b == null || a.unit == null || b.unit == null) End();
        }

    // Re-place the cameras every frame.
    private void LateUpdate()
    {
        if (failed) return;
        try { Place(); } catch (Exception e) { Fail(e); }
    }

    private void Shuffle()
    {
        // 32 entries cover both panels: SpeedLines reads indices first to first + Lines - 1, with
        // first 0 or Lines (16).
        for (int i = 0; i < 32; i++) { lineSide[i] = UnityEngine.Random.Range(0, 4); lineU[i] = UnityEngine.Random.value; lineLen[i] = UnityEngine.Random.Range(0.22f, 0.5f); lineW[i] = UnityEngine.Random.Range(0.004f, 0.016f); }
        for (int i = 0; i < 10; i++) starLen[i] = UnityEngine.Random.Range(0.03f, 0.15f);
        // Jitter is ±0.006 of the screen at heat 0.5 and ±0.009 at heat 1.
        float jit = 0.003f + 0.006f * heat;
        jitL = new Vector2(UnityEngine.Random.Range(-jit, jit), UnityEngine.Random.Range(-jit, jit));
        jitR = new Vector2(UnityEngine.Random.Range(-jit, jit), UnityEngine.Random.Range(-jit, jit));
    }

    internal static void HeadOf(UnitRef who, out Vector3 center, out float radius)
    {
        center = who.Center + Vector3.up * 0.4f; radius = 0.2f;
        Rigidbody h = who.head != null ? who.head : who.torso; if (h == null) return;
        bool got = false;
        Bounds bd = new Bounds(h.worldCenterOfMass, Vector3.zero);
        Collider[] cs = h.GetComponentsInChildren<Collider>();
        for (int i = 0; i < cs.Length; i++)
        {
            // Triggers and colliders of child bodies with their own rigidbody are skipped, so only
            // this body's solid shape counts.
            Collider c = cs[i]; if (c == null || c.isTrigger || c.attachedRigidbody != h) continue;
            if (!got) { bd = c.bounds; got = true; } else bd.Encapsulate(c.bounds);
        }
        center = got ? bd.center : h.worldCenterOfMass;
        // The radius is the smallest half-extent of the combined bounds, clamped to [0.06, 3]. The
        // defaults of 0.2 and a point 0.4 above Center stay when there is no head or torso.
        if (got) radius = Mathf.Clamp(Mathf.Min(bd.extents.x, Mathf.Min(bd.extents.y, bd.extents.z)), 0.06f, 3f);
    }

    /// <summary>Screen-x of the boundary between the two close-ups.</summary>
    private float SplitX()
    {
        // Positive push always widens fighter a's panel: the sign flips with aLeft, so push 1
        // moves the split to 0.57 when a is on the left and to 0.43 when a is on the right.
        float x = 0.5f + (aLeft ? 1f : -1f) * Mathf.Clamp(push, -1f, 1f) * 0.07f;
        if (closeT >= 0f)
        {
            // The split slides to just past the far edge on the loser's side: 0.819 minus the
            // 0.009 gutter gives exactly EdgeR (0.81), so the loser's panel ends with zero or
            // negative width and the winner's spans 0.19 to 0.81.
            bool aOut = aWon == aLeft;
            x = Mathf.Lerp(x, aOut ? 0.819f : 0.181f, Fx.Out(closeT / 0.2f));
        }
        return x;
    }

    private void PlaceCam(Camera cam, UnitRef who, UnitRef other, float side)
    {
        Vector3 center; float headR; HeadOf(who, out center, out headR);
        Vector3 axis = other.Center - who.Center; axis.y = 0f;
        axis = axis.sqrMagnitude > 1e-4f ? axis.normalized : Vector3.forward;
        Vector3 across = Vector3.Cross(Vector3.up, axis);
        // each camera sits in front of and beside its fighter's head, at a distance scaled by the head size.
        float off = headR * 9.5f;
        Vector3 shake = UnityEngine.Random.insideUnitSphere * (headR * 0.12f * heat);
        Vector3 camP = center + axis * (off * 0.72f) + across * (side * off * 0.66f) - Vector3.up * (off * 0.1f) + shake;
        cam.transform.position = camP;
        cam.transform.rotation = Quaternion.LookRotation((center + Vector3.up * (headR * 0.1f)) - camP, Vector3.up);
        // For r 0.2, near is 0.114 and far is 4.94. Near never drops below 0.02.
        cam.nearClipPlane = Mathf.Max(0.02f, off * 0.06f); cam.farClipPlane = off * 2.6f;
        // The field of view is 27° at heat 0 and narrows to 22° at heat 1.
        cam.fieldOfView = 27f - 5f * heat;
    }

    private void Place()
    {
        // The two cameras sit on opposite sides of their fighters, so the faces look toward each
        // other across the split.
        PlaceCam(camA, a, b, camSide); PlaceCam(camB, b, a, -camSide);
        if (textured) return;
        // without the texture material the close-ups render straight into their screen rects.
        float open = Mathf.Max(0.02f, Fx.Out(age / 0.14f));
        float t0 = 0.5f - 0.43f * open;
        float height = PanelH * open;
        float split = SplitX();
        Rect left = new Rect(EdgeL, t0, Mathf.Max(0.001f, split - Gutter - EdgeL), height);
        Rect right = new Rect(split + Gutter, t0, Mathf.Max(0.001f, EdgeR - split - Gutter), height);
        camA.rect = aLeft ? left : right;
        camB.rect = aLeft ? right : left;
    }

    // ---------- drawing (inside our OnRenderObject) ----------

    /// <summary>An edge's x at a height: panel boundaries slant.</summary>
    private float X(float e, float y) { return e + slant * (y - 0.5f); }

    private static void Quad(float x0, float y0, float x1, float y1, float x2, float y2, float x3, float y3, Color c)
    {
        GL.Color(c); GL.Vertex3(x0, y0, 0f); GL.Vertex3(x1, y1, 0f); GL.Vertex3(x2, y2, 0f); GL.Vertex3(x3, y3, 0f);
    }

    /// <summary>A panel between two slanted edges, shifted by its jitter offset.</summary>
    private void Panel(float e0, float e1, float y0, float y1, Vector2 j, float grow, Color c)
    {
        float o = grow * 1.6f; // a little to spare in height
        Quad(X(e0, y0) - grow + j.x, y0 - o + j.y, X(e1, y0) + grow + j.x, y0 - o + j.y,
             X(e1, y1) + grow + j.x, y1 + o + j.y, X(e0, y1) - grow + j.x, y1 + o + j.y, c);
    }

    private void PanelPicture(RenderTexture rt, float e0, float e1, float y0, float y1, Vector2 j)
    {
        if (rt == null || e1 - e0 < 0.002f) return;
        Mats.Tex.mainTexture = rt; Mats.Tex.SetPass(0);
        float cx = (e0 + e1) * 0.5f;
        // U spans at least PanelW, the width the render texture was sized for. A panel wider than
        // that, up to about 0.62 plus the slant, stretches the picture instead of cropping it.
        float width = Mathf.Max(PanelW, (e1 - e0) + Mathf.Abs(slant));
        bool flip = Plugin.FlipClashPanels.Value;
        GL.Begin(GL.QUADS); GL.Color(Color.white);
        for (int r = 0; r < 2; r++)
        for (int k = 0; k < 4; k++)
        {
            int kk = r == 0 ? k : 3 - k; // the second quad has the reverse winding, so it shows from both sides
            float y = kk < 2 ? y0 : y1;
            float x = X(kk == 0 || kk == 3 ? e0 : e1, y);
            float su = 0.5f + (x - cx) / width;
            // V is scaled by PanelH, not by the current height, so a fully open panel maps 0 to 1
            // while an opening one shows only the middle of the picture.
            float sv = 0.5f + (y - 0.5f) / PanelH;
            GL.TexCoord2(su, flip ? 1f - sv : sv); GL.Vertex3(x + j.x, y + j.y, 0f);
        }
        GL.End();
    }

    /// <summary>Manga speed lines along a panel's edges, drawn as thin triangles pointing toward the panel's centre.</summary>
    private void SpeedLines(int first, float e0, float e1, float y0, float y1, Vector2 j)
    {
        if (e1 - e0 < 0.03f) return;
        Vector2 fc = new Vector2((e0 + e1) * 0.5f, 0.5f) + j;
        for (int k = first; k < first + Lines; k++)
        {
            Vector2 from, dir;
            float u = lineU[k];
            switch (lineSide[k])
            {
                // dir runs along the edge, so each triangle's base lies on the edge, 2×lineW wide,
                // with its tip lineLen of the way toward the panel centre.
                case 0: { float y = Mathf.Lerp(y0, y1, u); from = new Vector2(X(e0, y), y); dir = new Vector2(slant, 1f); break; }
                case 1: { float y = Mathf.Lerp(y0, y1, u); from = new Vector2(X(e1, y), y); dir = new Vector2(slant, 1f); break; }
                case 2: from = new Vector2(Mathf.Lerp(X(e0, y0), X(e1, y0), u), y0); dir = new Vector2(1f, 0f); break;
                default: from = new Vector2(Mathf.Lerp(X(e0, y1), X(e1, y1), u), y1); dir = new Vector2(1f, 0f); break;
            }
            from += j; dir = dir.normalized * lineW[k];
            Vector2 to = Vector2.Lerp(from, fc, lineLen[k]);
            // Every third line is white. The rest are near-black.
            GL.Color(k % 3 == 0 ? new Color(1f, 1f, 1f, 0.85f) : new Color(0.02f, 0.02f, 0.04f, 0.9f));
            GL.Vertex3(from.x - dir.x, from.y - dir.y, 0f); GL.Vertex3(from.x + dir.x, from.y + dir.y, 0f); GL.Vertex3(to.x, to.y, 0f);
        }
    }

    /// <summary>Called by the overlay camera each frame (OnRenderObject).</summary>
    internal void Draw()
    {
        if (failed || camA == null || camB == null) return;
        try { DrawNow(); } catch (Exception e) { Fail(e); }
    }

    private void DrawNow()
    {
        // Must match the opening curve in Place, or the untextured camera rects and the drawn
        // panels drift apart while opening. Fully open gives t0 0.07 and t1 0.93, a height of 0.86
        // = PanelH.
        float open = Mathf.Max(0.02f, Fx.Out(age / 0.14f));
        float t0 = 0.5f - 0.43f * open, t1 = 0.5f + 0.43f * open;
        float split = SplitX();
        float L0 = EdgeL, L1 = split - Gutter, R0 = split + Gutter, R1 = EdgeR;
        Color colL = aLeft ? colA : colB, colR = aLeft ? colB : colA;
        RenderTexture rtL = aLeft ? rtA : rtB, rtR = aLeft ? rtB : rtA;
        // The darkening fades in with the opening, while the slash between the panels is always
        // opaque.
        Color dark = new Color(0, 0, 0, 0.88f * open), black = new Color(0, 0, 0, 1f);

        GL.PushMatrix(); GL.LoadOrtho();
        // 1. darken everything except the two panels.
        Mats.OverFill.SetPass(0);
        GL.Begin(GL.QUADS);
        Quad(0f, 0f, 1f, 0f, 1f, t0, 0f, t0, dark);
        Quad(0f, t1, 1f, t1, 1f, 1f, 0f, 1f, dark);
        Quad(0f, t0, X(L0, t0), t0, X(L0, t1), t1, 0f, t1, dark);
        Quad(X(R1, t0), t0, 1f, t0, 1f, t1, X(R1, t1), t1, dark);
        Quad(X(L1, t0), t0, X(R0, t0), t0, X(R0, t1), t1, X(L1, t1), t1, black); // the slash joining the panels
        if (textured)
        {
            // A white border is drawn in the same pass, grown by 0.0035, so it shows around the
            // picture drawn over it next.
            Panel(L0, L1, t0, t1, jitL, 0.0035f, Color.white);
            Panel(R0, R1, t0, t1, jitR, 0.0035f, Color.white);
        }
        GL.End();
        // 2. the two close-up pictures themselves.
        if (textured)
        {
            PanelPicture(rtL, L0, L1, t0, t1, jitL);
            PanelPicture(rtR, R0, R1, t0, t1, jitR);
        }
        // 3. multiply each panel with its fighter's colour.
        Mats.Multiply.SetPass(0);
        GL.Begin(GL.QUADS);
        // In untextured mode this half-strength multiply tints the camera images that are already
        // on screen.
        Panel(L0, L1, t0, t1, jitL, 0f, Color.Lerp(Color.white, colL, 0.5f));
        Panel(R0, R1, t0, t1, jitR, 0f, Color.Lerp(Color.white, colR, 0.5f));
        GL.End();
        // 4. speed lines, then the additive flash and star.
        Mats.OverFill.SetPass(0);
        GL.Begin(GL.TRIANGLES);
        SpeedLines(0, L0, L1, t0, t1, jitL); SpeedLines(Lines, R0, R1, t0, t1, jitR);
        GL.End();
        Mats.OverAdd.SetPass(0);
        if (flash > 0.01f)
        {
            GL.Begin(GL.QUADS);
            Panel(L0, L1, t0, t1, jitL, 0f, new Color(1f, 1f, 1f, flash));
            Panel(R0, R1, t0, t1, jitR, 0f, new Color(1f, 1f, 1f, flash));
            GL.End();
        }
        // The star shows only until Resolve is called.
        if (closeT < 0f)
        {
            // GL.LoadOrtho maps both axes to 0..1, so x is scaled by height/width to keep the star
            // round. For example, 1080/1920 = 0.5625, which is also the fallback when the width is
            // 0.
            float ar = Screen.width > 0 ? (float)Screen.height / Screen.width : 0.5625f;
            // The star's centre wanders up to ±0.15 around mid-screen along the slanted split.
            float cy = 0.5f + (Mathf.PerlinNoise(age * 3f, 0.3f) - 0.5f) * 0.3f;
            float cx = X(split, cy);
            GL.Begin(GL.TRIANGLES);
            for (int k = 0; k < 10; k++)
            {
                // Ten rays 36° apart, turning at 2 rad/s. Each ray is a thin triangle whose
                // transparent tip fades out.
                float ang = k * Mathf.PI * 2f / 10f + age * 2f;
                float len = starLen[k] * (0.6f + heat);
                Vector2 dv = new Vector2(Mathf.Cos(ang) * ar, Mathf.Sin(ang));
                Vector2 tw = new Vector2(-Mathf.Sin(ang) * ar, Mathf.Cos(ang)) * 0.007f;
                GL.Color(new Color(1f, 0.95f, 0.8f, 0.95f)); GL.Vertex3(cx - tw.x, cy - tw.y, 0f); GL.Vertex3(cx + tw.x, cy + tw.y, 0f);
                GL.Color(new Color(1f, 0.7f, 0.3f, 0f)); GL.Vertex3(cx + dv.x * len, cy + dv.y * len, 0f);
            }
            GL.End();
        }
        GL.PopMatrix();
    }
    }

    /// <summary>Angry brows drawn over a fighter's face, with puffs of steam above the head and a pulsing anger mark.</summary>
    internal static class Fury
    {
        /// <summary>Fails open, with a warning, if building the meshes fails.</summary>
        public static void Add(UnitRef who, Vector3 faceDir, float life)
        {
            try { Build(who, faceDir, life); }
            catch (Exception e) { Plugin.WarnOnce("fury", "Could not draw an angry face: " + e); }
        }

        /// <summary>One slab between two copies of a quad at z0 and z1, in a single flat colour.</summary>
        private static void Slab(MB mb, Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float z0, float z1, Color c)
        {
            Vector3 a = new Vector3(p0.x, p0.y, z0);
            Vector3 b = new Vector3(p1.x, p1.y, z0);
            Vector3 d = new Vector3(p2.x, p2.y, z0);
            Vector3 e = new Vector3(p3.x, p3.y, z0);
            Vector3 f = new Vector3(p0.x, p0.y, z1);
            Vector3 g = new Vector3(p1.x, p1.y, z1);
            Vector3 h = new Vector3(p2.x, p2.y, z1);
            Vector3 i = new Vector3(p3.x, p3.y, z1);
            mb.Begin();
            mb.QuadF(a, b, d, e, c, c); // -z (back)
            mb.QuadF(f, g, h, i, c, c); // +z (front)
            mb.QuadF(a, b, g, f, c, c);
            mb.QuadF(b, d, h, g, c, c);
            mb.QuadF(d, e, i, h, c, c);
            mb.QuadF(e, a, f, i, c, c);
            mb.End(false);
        }

        private static void Build(UnitRef who, Vector3 faceDir, float life)
        {
            if (who == null || who.go == null) return;
            Rigidbody parent = who.head != null ? who.head : who.torso;
            if (parent == null) return;
            float r;
            Vector3 headCenter;
            ClashCinema.HeadOf(who, out headCenter, out r);
            faceDir.y = 0f;
            // The facing direction is flattened. A vertical or zero direction falls back to world
            // forward.
            faceDir = faceDir.sqrMagnitude > 1e-4f ? faceDir.normalized : Vector3.forward;

            // Prefer the child transforms named like eyes near the head: their centroid and spread are what reads
            // as "the face". If there are fewer than two, fall back to a fixed point in front of the head center
            // along faceDir, sized off the head radius.
            var cand = new System.Collections.Generic.List<Vector3>();
            Vector3 sum = Vector3.zero;
            foreach (Transform tr in who.go.GetComponentsInChildren<Transform>())
            {
                if (tr == null) continue;
                string n = tr.name;
                if (n.IndexOf("eye", StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Only eye-named transforms within 2.5 head radii of the head centre count.
                if ((tr.position - headCenter).sqrMagnitude > r * r * 6.25f) continue;
                cand.Add(tr.position);
                sum += tr.position;
            }
            Vector3 eyeCenter; float spread; Vector3 useDir = faceDir;
            if (cand.Count >= 2)
            {
                eyeCenter = sum / cand.Count;
                Vector3 away = eyeCenter - headCenter;
                // useDir is not flattened here, so a tilted head tilts the brows and mark.
                if (away.magnitude > 0.2f * r) useDir = away.normalized;
                float far = 0f;
                for (int i = 0; i < cand.Count; i++) far = Mathf.Max(far, (cand[i] - eyeCenter).magnitude);
                spread = Mathf.Clamp(far, 0.22f * r, 0.6f * r);
            }
            else
            {
                eyeCenter = headCenter + faceDir * (r * 0.9f) + Vector3.up * (r * 0.15f);
                spread = r * 0.4f;
            }

            Vector3 right = Vector3.Cross(Vector3.up, useDir);
            // faceDir was flattened and normalized above, so it is never vertical and this
            // fallback cross product is non-zero.
            if (right.sqrMagnitude < 1e-4f) right = Vector3.Cross(Vector3.up, faceDir);
            right.Normalize();
            Vector3 up = Vector3.Cross(useDir, right).normalized;
            // Local +z points out of the face, which puts the slab's +z side in front.
            Quaternion rot = Quaternion.LookRotation(useDir, up);

            // the angry brows: two flat slabs sitting above the eyes, slanting V-wise down toward the nose
            MB browMB = new MB();
            Color browC = new Color(0.05f, 0.04f, 0.05f);
            for (int side = -1; side <= 1; side += 2)
            {
                // Brow shapes are in local units scaled by spread. For spread 0.1, each brow runs
                // from (±0.012, 0.062) to (±0.16, 0.15).
                Vector2 innerEnd = new Vector2(side * 0.12f * spread, 0.62f * spread); // nose end, lower
                Vector2 outerEnd = new Vector2(side * 1.6f * spread, 1.5f * spread);   // outer end, higher
                Vector2 long_ = (outerEnd - innerEnd).normalized;
                Vector2 perp = new Vector2(-long_.y, long_.x) * (0.2f * spread);
                // The slab is 0.39 spread deep, and its outer end is 0.6 times as wide as its nose
                // end.
                Slab(browMB, innerEnd - perp, innerEnd + perp, outerEnd + perp * 0.6f, outerEnd - perp * 0.6f, -0.05f * spread, 0.34f * spread, browC);
            }
            Mesh browMesh = browMB.ToMesh("tae_brows");
            FxObj brows = Fx.Make("TAE_Fury", browMesh, Mats.Solid, eyeCenter, rot, 1f, life);
            brows.unscaled = true;
            brows.owned = browMesh;
            // World position is kept, so the brows stay where they were placed and then follow the
            // head.
            brows.transform.SetParent(parent.transform, true);
            // Each call gets its own accumulator, so every angry face puffs independently, once
            // every 0.28 s of unscaled time.
            float bAcc = 0f;
            brows.tick = (FxObj o, float t) =>
            {
                bAcc += Time.unscaledDeltaTime;
                if (bAcc < 0.28f) return;
                bAcc = 0f;
                Fx3D.Puff(o.transform.position + Vector3.up * (r * 1.7f), Vector3.up * 1.5f + UnityEngine.Random.insideUnitSphere * 0.6f, 0.1f * r, 0.55f * r, 0.5f, Color.white, new Color(0.8f, 0.8f, 0.86f));
            };

            // an anger mark of four red triangles, beside and above the brows
            MB markMB = new MB();
            Color markC = new Color(0.95f, 0.12f, 0.15f, 1f);
            float bleepArm = 0.55f * spread;
            for (int k = 0; k < 4; k++)
            {
                // The arms sit at 45°, 135°, 225° and 315°, forming an X.
                float ang = (45f + 90f * k) * Mathf.Deg2Rad;
                Vector3 axisV = new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f);
                Vector3 perpV = new Vector3(-axisV.y, axisV.x, 0f);
                // Each triangle's tip starts 0.22 arm from the centre, and its base is 0.84 arm
                // wide.
                markMB.TriF(axisV * (0.22f * bleepArm), axisV * bleepArm + perpV * (0.42f * bleepArm), axisV * bleepArm - perpV * (0.42f * bleepArm), markC);
            }
            Mesh markMesh = markMB.ToMesh("tae_angermark");
            Vector3 markPos = eyeCenter + right * (2f * spread) + up * (2.5f * spread) + useDir * (0.1f * spread);
            FxObj mark = Fx.Make("TAE_FuryMark", markMesh, Mats.Alpha, markPos, rot, 1f, life);
            mark.unscaled = true;
            mark.owned = markMesh;
            mark.transform.SetParent(brows.transform, true);
            // The scale is read after parenting, so the pulse swings ±25% around the scale the
            // mark has under the brows.
            Vector3 baseScale = mark.transform.localScale;
            mark.tick = (FxObj o, float t) =>
            {
                o.transform.localScale = baseScale * (1f + 0.25f * Mathf.Sin(t * life * 20f));
            };
        }
    }
}
