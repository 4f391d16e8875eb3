using UnityEngine;

namespace FennoVio
{
    /// <summary>
    /// One of Gigan's wrist cables: its line, the tip flying on a spring (stiffness k) toward where
    /// it is sent, whether it is out and pulled taut, and the phase of its wobble.
    /// </summary>
    internal sealed class Cable
    {
        public LineRenderer lr;
        public Vector3 tip, vel, want;
        public bool on, taut;
        public float k = 16f;
        public float wave;
    }
}
