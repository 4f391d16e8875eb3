using UnityEngine;

namespace FennoVio
{
    /// <summary>
    /// Fixed measures the flier's dash moves share (see Phoenix.SonicDodge and Phoenix.Swoop).
    /// </summary>
    internal static class Constants
    {
        /// <summary>World up.</summary>
        internal static readonly Vector3 up = Vector3.up;

        /// <summary>The reference span of a dash, in world units: a dodge climbs rise / L for
        /// every unit it travels, and a swoop leaves from 0.18 L behind the body.</summary>
        internal const float L = 8f;

        /// <summary>How much of a dodge's full speed the dash covers (1 = all of it).</summary>
        internal const float smear = 1f;
    }
}
