/*
 * Close scales the second SetGape value down linearly, from e0 at q = 0 to zero at q = 1.
 */
using UnityEngine;
using System;
namespace FennoVio
{
    partial class Orga
    {
        private sealed class CloseGapeScope
        {
            public Orga orga;
            public float e0;
            public Action<float, float> closeStep;
            internal void Close(float q, float h) => orga.SetGape(1f, e0 * (1f - q));
        }
    }
}
