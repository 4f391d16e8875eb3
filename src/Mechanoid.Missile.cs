using UnityEngine;

namespace FennoVio
{
    internal partial class Mechanoid
    {
        /// <summary>
        /// One homing missile from the pods or the hands, flown by MissilesTick and burst by Boom.
        /// </summary>
        private sealed class Missile
        {
            public Vector3 p, last, v, aimAt;       // position, last frame's position, velocity, homing point
            public UnitRef t;                       // the unit it homes on; aimAt keeps its last point
            public float share = 0.02f;             // share of a titan's health taken by a direct hit
            public float dmg = 110f;                // splash damage to non-titans
            public bool ult, wreck;                 // an ultimate missile; one that also wrecks the world
            public float age, fxT;
        }
    }
}
