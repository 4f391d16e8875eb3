using UnityEngine;

namespace FennoVio
{
    // Hands a loose piece's collisions to the world that owns it.
    internal sealed class KaijuPieceHit : MonoBehaviour
    {
        internal object piece;

        /// <summary>
        /// The world, not the piece, decides what a collision does.
        /// </summary>
        private void OnCollisionEnter(Collision c)
        {
            KaijuWorld.PieceHit(this, c);
        }
    }
}
