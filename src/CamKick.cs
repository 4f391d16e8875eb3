using UnityEngine;

namespace FennoVio;

// composes a hit-shake into the game's own camera every rendered frame: offset applied just
// before cull and reverted after render, so the rotation the game sets during Update
// is never fought and never left in the camera's transform across frames.
internal class CamKick : MonoBehaviour
{
    public static Vector3 offset;
    private Quaternion saved;
    private bool applied;

    void OnPreCull()
    {
        // applied stays false, so OnPostRender leaves the rotation alone.
        if (offset == Vector3.zero) return;   // nothing to apply
        saved = transform.localRotation;
        // Multiplied on the right, so the kick turns about the camera's own axes.
        transform.localRotation = saved * Quaternion.Euler(offset);
        applied = true;
    }
    void OnPostRender()
    {
        if (!applied) return;
        transform.localRotation = saved;
        applied = false;
    }
}
