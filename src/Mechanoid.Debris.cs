using UnityEngine;

namespace FennoVio
{
    internal partial class Mechanoid
    {
        /// <summary>A shed piece of the body falling to rest under DebrisTick.</summary>
        private sealed class Debris
        {
            public Transform t;
            public Vector3 v, spin;                 // velocity, spin in degrees per second
            public bool sheet;                      // a flat sheet (the tail tube) falls without spinning
            public bool rest;
            public float restY;                     // the height it comes to rest at
        }
    }
}
