using UnityEngine;

namespace FennoVio
{
    internal partial class Mechanoid
    {
        /// <summary>A unit frozen by the freezing blast, held by FrostTick until it thaws.</summary>
        private sealed class Frost
        {
            public UnitRef t;
            public float until;                     // thaw time
            public Vector3 face;                    // the point a bid-held body is posed toward
            public bool bid;                        // a bid was taken and must be released on thaw
            public float fxT;
        }
    }
}
