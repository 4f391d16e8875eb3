using UnityEngine;

namespace FennoVio;

/// <summary>
/// Colours for Gigan's half of the world, and for the laser and the beams that lead
/// to it. Kept apart from the event's own colours so that nothing already made
/// here changes: the split is prisms, fire and a dim crimson, and is next to
/// nothing else on a map.
/// </summary>
internal static class GiPal
{
    /// <summary>
    /// Channels run 0 to 1 and alpha defaults to 1. These are readonly rather than const because
    /// Color is a struct.
    /// </summary>
    public static readonly Color Crimson = new Color(0.86f, 0.06f, 0.10f);
    /// <summary>
    /// A lighter variant of Crimson, with every channel higher.
    /// </summary>
    public static readonly Color CrimsonHot = new Color(1.0f, 0.45f, 0.40f);
    /// <summary>
    /// A darker variant of Crimson, with every channel lower.
    /// </summary>
    public static readonly Color CrimsonDeep = new Color(0.45f, 0.02f, 0.05f);
    public static readonly Color Steel = new Color(0.85f, 0.88f, 0.92f);
    public static readonly Color Void = new Color(0.35f, 0.05f, 0.45f);
    public static readonly Color Cable = new Color(0.10f, 0.10f, 0.13f);
    public static readonly Color Blood = new Color(0.7f, 0.05f, 0.08f);
    public static readonly Color BloodDark = new Color(0.38f, 0.02f, 0.04f);
}
