/*
 * Holds a fixed set of named colours and picks a random one from six of them with fixed odds.
 */
using UnityEngine;

namespace FennoVio
{
    /// <summary>The Moth's palette: gold on silk, warm, quiet. Any() is weighted
    /// toward gold.</summary>
    internal static class MoPal
    {
        public static readonly Color Gold = new Color(1f, 0.82f, 0.36f);
        public static readonly Color GoldDeep = new Color(0.96f, 0.6f, 0.16f);
        public static readonly Color GoldHot = new Color(1f, 0.95f, 0.75f);
        public static readonly Color Sky = new Color(0.55f, 0.86f, 1f);
        public static readonly Color SkyDeep = new Color(0.25f, 0.6f, 0.95f);
        public static readonly Color Dawn = new Color(1f, 0.62f, 0.45f);
        public static readonly Color Rose = new Color(1f, 0.55f, 0.75f);
        public static readonly Color Mint = new Color(0.6f, 1f, 0.8f);
        public static readonly Color Silk = new Color(0.96f, 0.97f, 1f);
        public static readonly Color SilkShade = new Color(0.76f, 0.8f, 0.9f);

        public static Color Any()
        {
            float r = Random.value;
            // Random.value lies in [0,1], so the cut points give Gold 30%, Sky 20%, Rose 15%, Mint
            // 15%, Dawn 10% and white 10%. GoldDeep, GoldHot, SkyDeep, Silk and SilkShade are
            // never returned here.
            return r < 0.30f ? Gold
                : r < 0.50f ? Sky
                : r < 0.65f ? Rose
                : r < 0.80f ? Mint
                : r < 0.90f ? Dawn
                : Color.white;
        }
    }
}
