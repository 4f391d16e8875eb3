using UnityEngine;

namespace FennoVio
{
    /// <summary>
    /// A severed wire hanging from a stump: a Verlet rope of points (p now, q before) anchored in
    /// the stump's bone frame, each link seg long, drawn by a line; a live wire sparks now and
    /// then.
    /// </summary>
    internal sealed class Wire
    {
        public Vector3 anchor;
        public Vector3[] p, q;
        public float seg;
        public bool live;
        public LineRenderer lr;
        public float sparkT;
    }
}
