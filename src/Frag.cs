using UnityEngine;

namespace FennoVio
{
    /// <summary>
    /// One slab cut from a blade or saw for Gigan's weapon swap: its object on the forearm, its
    /// own mesh, where it sits and where it flies out to, the axis it spins about and how late it
    /// starts.
    /// </summary>
    internal sealed class Frag
    {
        public Transform t;
        public Mesh mesh;
        public Vector3 home, outPos, spinAxis;
        public float delay;
    }
}
