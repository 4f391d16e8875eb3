/*
 * Fixed colours for the Bedrock beetle: hide, armour plates, belly, horn, mouth, eyes, quills, its
 * ray and dust. Each is a static readonly Color with alpha left at 1, so any translucency comes
 * from the caller.
 */
using UnityEngine;

namespace FennoVio
{
    /// <summary>Entry: the Bedrock beetle's palette.</summary>
    internal static class BePal
    {
        public static readonly Color Hide = new Color(0.45f, 0.27f, 0.18f);
        public static readonly Color HideDark = new Color(0.3f, 0.17f, 0.12f);
        public static readonly Color Plate = new Color(0.20f, 0.17f, 0.16f);
        public static readonly Color PlateLight = new Color(0.33f, 0.29f, 0.27f);
        public static readonly Color Belly = new Color(0.74f, 0.62f, 0.44f);
        public static readonly Color BellyDark = new Color(0.55f, 0.45f, 0.32f);
        public static readonly Color Horn = new Color(0.92f, 0.88f, 0.78f);
        public static readonly Color Mouth = new Color(0.5f, 0.15f, 0.16f);
        public static readonly Color Eye = new Color(0.35f, 0.85f, 0.55f);
        public static readonly Color Quill = new Color(0.1f, 0.09f, 0.11f);       // Near-black.
        /// <summary>
        /// The default beam constructor uses RayDeep, Ray and RayCore as its outer, mid and core
        /// colours, dimming the first two to alpha 0.55 and 0.85.
        /// </summary>
        public static readonly Color Ray = new Color(0.06f, 0.48f, 1f);
        public static readonly Color RayCore = new Color(0.65f, 0.91f, 1f);
        public static readonly Color RayDeep = new Color(0.025f, 0.14f, 0.85f);
        public static readonly Color Dust = new Color(0.62f, 0.55f, 0.45f);
        public static readonly Color DustDark = new Color(0.26f, 0.23f, 0.2f);

    }
}
