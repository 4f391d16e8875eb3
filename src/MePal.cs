/*
 * Fixed colours used for one machine's hull, weapons, eyes and effects. Each is built with the
 * three-value constructor, so alpha is 1 unless a caller replaces it, for example with Pal.A.
 */
using UnityEngine;

namespace FennoVio
{
    /// <summary>Mecha-Me's stock - dark mil-grade hull, hazard orange, burning eyes.</summary>
    internal static class MePal
    {
        public static readonly Color Hull = new Color(0.34f, 0.37f, 0.40f);
        public static readonly Color HullDark = new Color(0.19f, 0.20f, 0.22f);
        public static readonly Color Plate = new Color(0.58f, 0.60f, 0.61f);
        public static readonly Color Hazard = new Color(0.95f, 0.52f, 0.10f);
        public static readonly Color Joint = new Color(0.10f, 0.10f, 0.11f);
        public static readonly Color Barrel = new Color(0.24f, 0.25f, 0.27f);
        public static readonly Color Tooth = new Color(0.78f, 0.80f, 0.82f);
        /// <summary>
        /// Red and green are above 1. Any blending or tone mapping that keeps values over 1 will
        /// render this hotter than plain white.
        /// </summary>
        public static readonly Color Glow = new Color(2.0f, 1.65f, 0.25f);   // hot-white eye
        public static readonly Color Beam = new Color(0.30f, 0.95f, 1.0f);
        public static readonly Color BeamCore = new Color(0.92f, 1.0f, 1.0f);
        public static readonly Color Jet = new Color(0.55f, 0.80f, 1.0f);
        public static readonly Color Missile = new Color(1.0f, 0.62f, 0.22f);
        public static readonly Color Gold = new Color(1.0f, 0.82f, 0.25f);
        public static readonly Color Frost = new Color(0.62f, 0.88f, 1.0f);
        public static readonly Color FrostCore = new Color(0.93f, 0.98f, 1.0f);
        /// <summary>
        /// This is the only entry here with its own alpha. It is below 1, so anything drawing with
        /// it unchanged blends as semi-transparent.
        /// </summary>
        public static readonly Color Ice = new Color(0.72f, 0.9f, 1f, 0.55f);
        /// <summary>
        /// Red above 1 makes this overbright, like Glow.
        /// </summary>
        public static readonly Color Melee = new Color(1.6f, 0.75f, 0.20f);
        public static readonly Color Mouth = new Color(1.0f, 0.72f, 0.08f);
        public static readonly Color MouthCore = new Color(1.0f, 0.96f, 0.62f);
        public static readonly Color Rage = new Color(1.0f, 0.08f, 0.05f);
        public static readonly Color Ghost = new Color(0.45f, 1f, 0.9f);          // holographic phantom
        public static readonly Color GhostDeep = new Color(0.12f, 0.30f, 0.5f);
        /// <summary>
        /// Red at 2.2 is the highest value in this class, so this outshines Rage, which otherwise
        /// shares its hue.
        /// </summary>
        public static readonly Color RageHot = new Color(2.2f, 0.25f, 0.15f);     // enraged eye
        public static readonly Color Crimson = new Color(0.62f, 0.02f, 0.05f);    // armour casing
    }
}
