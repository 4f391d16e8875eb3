using UnityEngine;

namespace FennoVio;

// a strand's points with a LineRenderer-like positionCount/SetPosition surface, plus its width
// and alpha.
internal sealed class SilkThread
{
    internal Vector3[] pts = new Vector3[2];
    private int n = 2;
    internal int positionCount
    {
        get => n;
        set
        {
            n = Mathf.Max(0, value);
            // Grows by doubling and never shrinks. Slots past n keep their old points.
            if (pts.Length < n) System.Array.Resize(ref pts, Mathf.Max(n, pts.Length * 2));
        }
    }
    /// <summary>
    /// Indices outside 0..n-1 are ignored without error.
    /// </summary>
    internal void SetPosition(int i, Vector3 p) { if (i >= 0 && i < n) pts[i] = p; }
    internal float width, alpha = 1f;
    internal bool gone;
}
