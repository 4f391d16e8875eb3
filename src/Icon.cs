using UnityEngine;

namespace FennoVio
{
    /// <summary>
    /// The unit list's icons, painted when a unit is added so each kaiju can be told apart in the
    /// placement menu: a round badge in its hide colour with its eyes lit in its signature glow.
    /// Every call paints a new sprite.
    /// </summary>
    internal static class Icon
    {
        private const int N = 128;

        public static Sprite Make() { return Badge(new Color(0.32f, 0.33f, 0.35f), new Color(0.9f, 0.9f, 0.85f), 1, 0); }
        public static Sprite MakeMoon() { return Badge(new Color(0.1f, 0.13f, 0.28f), new Color(1f, 0.94f, 0.7f), 0, 0, true); }
        public static Sprite MakeHydra() { return Badge(HyPal.Scale, HyPal.Bolt, 3, 0); }
        public static Sprite MakeBeast() { return Badge(BePal.Plate, BePal.Ray, 2, 5); }
        public static Sprite MakeLevi() { return Badge(LePal.Hide, LePal.Eye, 2, 7); }
        public static Sprite MakePhoenix() { return Badge(PhPal.Plume, PhPal.Gold, 2, 0); }
        public static Sprite MakeMech() { return Badge(MePal.Hull, MePal.Hazard, 1, 0); }
        public static Sprite MakeOrga() { return Badge(OrPal.Hide, OrPal.Gold, 2, 3); }
        public static Sprite MakeGigan() { return Badge(GiPal.Steel * 0.55f, GiPal.Crimson, 1, 2); }
        public static Sprite MakeMothra() { return Badge(MoPal.GoldDeep, MoPal.Sky, 2, 0); }
        public static Sprite MakeSpaceGodzilla() { return Badge(SgPal.PsyDeep, SgPal.Tip, 2, 2); }
        public static Sprite MakeBiollante() { return Badge(BiPal.Hide, BiPal.Amber, 2, 4); }
        public static Sprite MakeDestoroyah() { return Badge(DePal.Crimson * 0.6f, DePal.Magenta, 2, 1); }

        /// <summary>
        /// A disc of the hide colour, darker at the rim and lighter towards the top; eyes glowing
        /// dots in a row across its upper half; spikes pale points standing on its crown; a moon
        /// a crescent in place of the eyes. Outside the disc the icon is clear.
        /// </summary>
        private static Sprite Badge(Color hide, Color glow, int eyes, int spikes, bool moon = false)
        {
            hide.a = 1f; glow.a = 1f;
            var px = new Color32[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    float u = (x + 0.5f) / N * 2f - 1f, v = (y + 0.5f) / N * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    Color c = Color.Lerp(hide * 0.45f, hide * 1.15f, 0.5f + 0.5f * v);
                    if (r > 0.86f) c = hide * 0.35f;                               // the rim
                    c.a = Mathf.Clamp01((0.98f - r) * N * 0.5f);                  // soft edge

                    // Spikes: narrow triangles rising from the crown, the middle one tallest.
                    for (int s = 0; s < spikes; s++)
                    {
                        float sx = spikes == 1 ? 0f : Mathf.Lerp(-0.42f, 0.42f, s / (float)(spikes - 1));
                        float h = 0.3f - 0.25f * Mathf.Abs(sx);
                        float k = (v - 0.5f) / h;
                        if (k >= 0f && k <= 1f && Mathf.Abs(u - sx) < 0.07f * (1f - k) && r < 0.86f)
                            c = Color.Lerp(c, Color.Lerp(glow, Color.white, 0.5f), 0.8f);
                    }

                    float lit = 0f;
                    if (moon)
                    {
                        // A disc with a second, offset disc taken out of it.
                        float a = Mathf.Sqrt(u * u + v * v), b = Mathf.Sqrt((u - 0.22f) * (u - 0.22f) + (v - 0.12f) * (v - 0.12f));
                        lit = Mathf.Clamp01((0.55f - a) * 30f) * Mathf.Clamp01((b - 0.46f) * 30f);
                    }
                    for (int e = 0; e < eyes; e++)
                    {
                        float ex = eyes == 1 ? 0f : Mathf.Lerp(-0.38f, 0.38f, e / (float)(eyes - 1));
                        float ey = eyes == 3 && e == 1 ? 0.3f : 0.18f;                // the middle head stands taller
                        float dx = (u - ex) / 0.16f, dy = (v - ey) / 0.08f;
                        float d = Mathf.Sqrt(dx * dx + dy * dy);
                        lit = Mathf.Max(lit, Mathf.Clamp01(1.6f - d) * 0.6f + (d < 1f ? 0.4f : 0f));
                    }
                    if (lit > 0f) { float ca = c.a; c = Color.Lerp(c, Color.Lerp(glow, Color.white, lit * lit * 0.5f), Mathf.Clamp01(lit)); c.a = ca; }
                    px[y * N + x] = c;
                }
            var tex = new Texture2D(N, N, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels32(px);
            tex.Apply();
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, N, N), new Vector2(0.5f, 0.5f));
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sprite;
        }
    }
}
