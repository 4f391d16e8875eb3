using UnityEngine;
using UnityEngine.Rendering;

namespace FennoVio
{
    /// <summary>
    /// Shared colour palette; entries carry alpha 1, and effects set their own through A.
    /// </summary>
    internal static class Pal
    {
        /// <summary>
        /// Keeps rgb and replaces alpha, e.g. A(white, 0.6) gives (1, 1, 1, 0.6).
        /// </summary>
        public static Color A(Color c, float a)
        {
            return new Color(c.r, c.g, c.b, a);
        }

        // Hokusai-derived, desaturated for the low-res look
        public static readonly Color Navy = new Color(0.03f, 0.07f, 0.22f);
        public static readonly Color WaterDeep = new Color(0.04f, 0.22f, 0.72f);   // prussian blue
        public static readonly Color WaterMid = new Color(0.1f, 0.5f, 0.95f);
        public static readonly Color WaterLight = new Color(0.4f, 0.82f, 1f);
        public static readonly Color Foam = new Color(0.86f, 0.96f, 1f);
        // Yangtze firebeast - reds with dark gold glints
        public static readonly Color FlameDark = new Color(0.30f, 0.02f, 0.02f);
        public static readonly Color FlameRed = new Color(0.93f, 0.14f, 0.05f);
        public static readonly Color FlameMagenta = new Color(0.78f, 0.08f, 0.40f);
        public static readonly Color FlameOrange = new Color(1.00f, 0.52f, 0.08f);
        public static readonly Color FlameYellow = new Color(1.00f, 0.88f, 0.30f);
        public static readonly Color FlameCore = new Color(1.00f, 1.00f, 0.85f);

        // Yamato Musha - believable feudal armor, Hokusai/woodblock inspired
        public static readonly Color Silver = new Color(0.85f, 0.9f, 0.96f);      // blade highlight
        public static readonly Color Ink = new Color(0.02f, 0.02f, 0.04f);        // outline
        public static readonly Color Indigo = new Color(0.12f, 0.16f, 0.44f);     // ai-zome kimono
        public static readonly Color IndigoDark = new Color(0.08f, 0.10f, 0.30f);
        public static readonly Color Cloth = new Color(0.93f, 0.92f, 0.86f);      // under-kimono
        public static readonly Color Sash = new Color(0.86f, 0.38f, 0.12f);       // obi
        public static readonly Color Charcoal = new Color(0.18f, 0.2f, 0.28f);    // kabuto plate face
        public static readonly Color Hair = new Color(0.07f, 0.08f, 0.13f);       // oiled black topknot
        public static readonly Color Bracer = new Color(0.13f, 0.13f, 0.17f);     // black lacquer vambrace
        public static readonly Color Wrap = new Color(0.84f, 0.82f, 0.74f);       // tatami-white bindings
        public static readonly Color Bronze = new Color(0.58f, 0.42f, 0.2f);      // iron-bronze sabaton
        public static readonly Color Gold = new Color(0.88f, 0.7f, 0.28f);        // tsuba, kabuto trim
        public static readonly Color Teal = new Color(0.05f, 0.42f, 0.45f);       // starter accent
    }

    /// <summary>
    /// The handful of LitCube materials every effect shares, with the colour in the
    /// MaterialPropertyBlock - one draw call per material, not per sphere.
    /// </summary>
    internal static class Mats
    {
        /// <summary>
        /// Every material here stays null until Init runs and finds a shader; if none is found they
        /// all stay null.
        /// </summary>
        public static Material Solid2;       // cull off: card fins, planes flung flat
        public static Material Alpha;
        public static Material Add;
        public static Material Solid;
        public static Material Outline;     // inverted-hull shell (Hokusai ink line)
        public static Material Glow;        // additive halo triangles
        public static Material Invert;      // dark water surface for the Hokusai look
        public static Material OverFill;    // WoW-style highlight: draws on top of geometry
        public static Material OverLines;   //   ...so it still shows when the thing is hidden
        public static Material Multiply;     // erodes the sky behind a silhouette
        public static Material OverAdd;      // the same read, but in colour
        // Textured unlit - for splash art. One Material per picture (its own _MainTex),
        // colour through the MaterialPropertyBlock tinted white.
        public static Material Tex;
        /// <summary>
        /// Property id for _Color, used to set MaterialPropertyBlock colours; it is 0 until Init
        /// has run.
        /// </summary>
        public static int ColorId;
        private static Shader sh;
        private static bool done;

        /// <summary>
        /// Runs its body once; done is set before the search, so a failed lookup is never retried.
        /// </summary>
        public static void Init()
        {
            if (done) return;
            done = true;
            ColorId = Shader.PropertyToID("_Color");

            // Listed in order of preference; the first shader found is used for every non-textured
            // material.
            string[] candidates = { "Hidden/Internal-Colored", "Sprites/Default", "UI/Default", "GUI/Text Shader" };
            for (int i = 0; i < candidates.Length; i++)
            {
                sh = Shader.Find(candidates[i]);
                if (sh != null) { Plugin.Log.LogInfo("Effect shader: " + candidates[i]); break; }
            }
            if (sh == null)
            {
                Plugin.Log.LogError("No usable shader found - effects will be invisible.");
                return;
            }

            // Render queue sets draw order: Solid and Outline draw at 2000-2001, then Solid2 at
            // 3000, Alpha at 3100, Glow at 3150 and Add at 3200, later ones over earlier ones.
            Alpha = Make(BlendMode.SrcAlpha, BlendMode.OneMinusSrcAlpha, false, CullMode.Off, CompareFunction.LessEqual, 3100);
            Add = Make(BlendMode.SrcAlpha, BlendMode.One, false, CullMode.Off, CompareFunction.LessEqual, 3200);
            Solid = Make(BlendMode.One, BlendMode.Zero, true, CullMode.Back, CompareFunction.LessEqual, 2000);
            // Two-sided opaque - used for flat decals pressed into the ground (sigil, rings,
            // shockwave, shadows), which kept vanishing when the camera dipped below their plane
            Solid2 = Make(BlendMode.One, BlendMode.Zero, true, CullMode.Off, CompareFunction.LessEqual, 3000);
            // Inverted hull: flipped normals + culled front faces leaves a black rim
            // around the displaced vertices - the woodblock outline for free
            Outline = Make(BlendMode.One, BlendMode.Zero, true, CullMode.Front, CompareFunction.LessEqual, 2001);
            // Glow culls front faces, so only the far side of a shell lights up around the body
            // inside it.
            Glow = Make(BlendMode.SrcAlpha, BlendMode.One, false, CullMode.Front, CompareFunction.LessEqual, 3150);
            // Dark surface: the source is scaled by one minus what is already there, so
            // bright backgrounds darken it and dark ones let it show
            Invert = Make(BlendMode.OneMinusDstColor, BlendMode.Zero, false, CullMode.Off, CompareFunction.Always, 4900);

            // Draws OVER everything already rendered this frame (walls, ground, the pena)
            // and lets itself be seen through them. Colours are heavily overbright so they
            // survive the splitscreen camera's brightness grading too.
            OverFill = Make(BlendMode.SrcAlpha, BlendMode.OneMinusSrcAlpha, false, CullMode.Off, CompareFunction.Always, 4950);
            // The Over materials ignore depth and draw last, in queue order: OverFill 4950,
            // Multiply 4955, OverLines 4960, OverAdd 4970, so lines land on top of their fill.
            OverLines = Make(BlendMode.SrcAlpha, BlendMode.OneMinusSrcAlpha, false, CullMode.Off, CompareFunction.Always, 4960);
            // Multiplies whatever it lands on by its own colour. The mask art draws through
            // this so a picture's movement reads as visible erosion of the sky rather than a plate.
            Multiply   = Make(BlendMode.DstColor,   BlendMode.Zero, false, CullMode.Off, CompareFunction.Always, 4955);
            OverAdd = Make(BlendMode.SrcAlpha, BlendMode.One, false, CullMode.Off, CompareFunction.Always, 4970);

            // Textured pictures use their own search; Tex can be null even when the main shader
            // was found, and the warning below is the only sign of it.
            string[] texCands =
            {
                "Sprites/Default", "UI/Default", "Unlit/Texture",
                "Unlit/Transparent", "Legacy Shaders/Diffuse"
            };
            for (int i = 0; i < texCands.Length; i++)
            {
                Shader ts = Shader.Find(texCands[i]);
                if (ts == null) continue;
                // HideAndDontSave keeps the material out of the hierarchy and out of scene saving
                // and unloading, so it lasts for the session.
                Tex = new Material(ts) { hideFlags = HideFlags.HideAndDontSave };
                Plugin.Log.LogInfo("Picture shader: " + texCands[i]);
                break;
            }
            if (Tex == null)
                Plugin.Log.LogWarning("No textured shader found - clash close-ups will use plain split-screen.");
        }

        /// <summary>
        /// Relies on the shader reading _SrcBlend, _DstBlend, _ZWrite, _Cull and _ZTest; on a
        /// fallback shader without those properties the values are stored but have no effect, and
        /// only the queue applies.
        /// </summary>
        private static Material Make(BlendMode src, BlendMode dst, bool zwrite, CullMode cull, CompareFunction ztest, int queue)
        {
            Material m = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
            m.SetInt("_SrcBlend", (int)src);
            m.SetInt("_DstBlend", (int)dst);
            m.SetInt("_ZWrite", zwrite ? 1 : 0);
            m.SetInt("_Cull", (int)cull);
            m.SetInt("_ZTest", (int)ztest);
            m.renderQueue = queue;
            return m;
        }
    }
}
