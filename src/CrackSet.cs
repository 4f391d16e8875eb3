using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    /// <summary>
    /// The crack surface of one of Gigan's armour parts: the triangle centres and normals it can
    /// crack along (in the bone's rest frame), the bone and object the cracks hang on, the crack
    /// renderers made so far and the damage stage reached.
    /// </summary>
    internal sealed class CrackSet
    {
        public List<Vector3> cen, nrm;
        public bool saw;
        public int bone;
        public Transform parent;
        public readonly List<Renderer> rends = new List<Renderer>();
        public int stage;
    }
}
