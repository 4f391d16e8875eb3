/*
 * DePal is a fixed palette of opaque colors, and Oxy picks one of three of them at random.
 */
using UnityEngine;

namespace FennoVio
{
    internal static class DePal
    {
        // A random oxygen-destroyer tint.
        public static Color Oxy()
        {
            // Violet comes up for 45% of draws, Magenta for 35% and Core for 20%.
            float r = Random.value;
            return r < 0.45f ? Violet : (r < 0.8f ? Magenta : Core);
        }

        /// <summary>
        /// The three-argument Color constructor sets alpha to 1, so every color here is opaque.
        /// </summary>
        public static readonly Color Blood = new Color(0.55f, 0.04f, 0.07f);
        public static readonly Color Crimson = new Color(0.78f, 0.1f, 0.16f);
        public static readonly Color Black = new Color(0.07f, 0.03f, 0.05f);
        public static readonly Color Violet = new Color(0.62f, 0.22f, 1.0f);
        public static readonly Color Magenta = new Color(1.0f, 0.22f, 0.78f);
        public static readonly Color Core = new Color(1.0f, 0.92f, 1.0f);
        public static readonly Color VioletDeep = new Color(0.3f, 0.05f, 0.55f);
        public static readonly Color Blade = new Color(1.0f, 0.72f, 0.18f);
        public static readonly Color BladeHot = new Color(1.0f, 0.95f, 0.55f);
        public static readonly Color Sheath = new Color(1.0f, 0.28f, 0.1f);
        public static readonly Color Eye = new Color(1.0f, 0.5f, 0.08f);
        public static readonly Color EyeGlow = new Color(1.0f, 0.45f, 0.06f);
        public static readonly Color Tissue = new Color(0.12f, 0.04f, 0.08f);
        public static readonly Color Ichor = new Color(0.25f, 0.62f, 0.12f);
        public static readonly Color IchorDark = new Color(0.1f, 0.28f, 0.05f);
    }
}
