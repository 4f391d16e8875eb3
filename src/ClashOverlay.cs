/*
 * Hands each camera post-render callback to the assigned ClashCinema's Draw, and does nothing
 * while none is assigned.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace FennoVio
{
    internal class ClashOverlay : MonoBehaviour
    {
        public ClashCinema owner;
        /// <summary>
        /// Unity calls this after rendering only when this component is attached to a camera.
        /// </summary>
        void OnPostRender()
        {
            if (owner != null) owner.Draw();
        }
    }
}
