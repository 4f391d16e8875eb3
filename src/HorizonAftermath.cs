using UnityEngine;

namespace FennoVio;

/// <summary>
/// Owns the short while the horizon has its work to finish: letting the titan
/// settle (the ending is presented before the body is taken away, so the slide
/// into it is seen, not jumped), and then telling <see cref="Behemoth"/> that its
/// victim has been taken and the world should be as though it never was.
///
/// Attached to its own object by <see cref="Behemoth"/> once the pull begins; it
/// does nothing while the body is alive and drifting. <see cref="RealityHorizon"/>
/// needs the body <b>disabled</b> (its pull is a blend of movers); the ending here
/// is ours, so the body is sucked in by a transform animation.
/// </summary>
internal sealed class HorizonAftermath : MonoBehaviour
{
    Behemoth g;
    float t;

    internal void Set(Behemoth b) => g = b;

    void Update()
    {
        // Scaled time, so the wait pauses with the game.
        t += Time.deltaTime;
        // Gives up after 12 seconds or once the fight is over, so the object never lingers.
        if (g == null || !g.Fighting || t > 12f) { Destroy(gameObject); return; }
        // Waits at least 0.8 seconds so the slide is seen first. HorizonSpent runs at most once
        // because the object is destroyed straight after.
        if (t > 0.8f && g.HorizonReady)
        {
            g.HorizonSpent();
            Destroy(gameObject);
        }
    }
}
