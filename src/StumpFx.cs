using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    /// <summary>
    /// A torn-off part's stump on Gigan: the bone it sits on, where and which way it faces in that
    /// bone's frame, its size and age, the cap object, the loose wires hanging from it, and the
    /// timers for its smoke and its floor probe.
    /// </summary>
    internal sealed class StumpFx
    {
        public Transform bone;
        public Vector3 at, dir;
        public float r, born;
        public bool head;
        public int weapon, side;
        public Transform cap;
        public readonly List<Wire> wires = new List<Wire>();
        public float floorY, floorT, fxT;
    }
}
