using UnityEngine;

namespace FennoVio
{
    // ---- the vines ----
    internal partial class Biollante : MonoBehaviour, IKaiju, IClashRole
    {
        // =====================================================================
        //  THE VINES
        // =====================================================================

        // where vine k leaves the body
        Vector3 VineBase(int k)
        {
            // This is the same point as VineRest(k, 0).
            return RootPos + bodyRot * (BiVine[k][0] * S);
        }

        // point i of vine k in its rest pose
        Vector3 VineRest(int k, int i)
        {
            return RootPos + bodyRot * (BiVine[k][i] * S);
        }

        // which way vine k's head faces in the rest pose
        Vector3 VineRestFacing(int k)
        {
            // Column 2 of the rest matrix is the head bone's forward axis.
            return bodyRot * (Vector3)skin.Rest("V" + k + "_10").GetColumn(2);
        }

        // the direction vine k first grows out of the body
        Vector3 VineOut(int k)
        {
            // Only the direction of the first segment is taken, so S drops out.
            return (bodyRot * (BiVine[k][1] - BiVine[k][0])).normalized;
        }
    }
}
