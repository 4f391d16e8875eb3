/*
 * Two fixed point sequences held as static readonly Vector3 arrays: Neck with 13 points and Tail
 * with 14. Every point has x equal to zero, so both sequences lie in the y–z plane.
 */
using UnityEngine;
using BepInEx;
namespace FennoVio
{
    internal static class ApprovedRest
    {
        /// <summary>
        /// Neck rises in y from about 9.14 to a peak near 9.73 at the eighth point, then dips
        /// slightly to 9.69, while z grows steadily from about 2.99 to 4.29.
        /// </summary>
        public static readonly Vector3[] Neck =
        {
            new Vector3(0.00000000f, 9.13970375f, 2.98811555f),
            new Vector3(0.00000000f, 9.31855488f, 2.99739313f),
            new Vector3(0.00000000f, 9.45817900f, 3.03095269f),
            new Vector3(0.00000000f, 9.56309032f, 3.08691311f),
            new Vector3(0.00000000f, 9.63779800f, 3.16339200f),
            new Vector3(0.00000000f, 9.68681600f, 3.25850773f),
            new Vector3(0.00000000f, 9.71465778f, 3.37038000f),
            new Vector3(0.00000000f, 9.72583485f, 3.49712563f),
            new Vector3(0.00000000f, 9.72486210f, 3.63686466f),
            new Vector3(0.00000000f, 9.71624900f, 3.78771448f),
            new Vector3(0.00000000f, 9.70451000f, 3.94779396f),
            new Vector3(0.00000000f, 9.69415760f, 4.11522150f),
            new Vector3(0.00000000f, 9.68970394f, 4.28811550f)
        };

        /// <summary>
        /// Tail keeps y fixed at 4.185 and steps z down by about 0.869 per point, from -1.82 to
        /// -13.12. readonly fixes only the array reference, so the elements can still be
        /// overwritten.
        /// </summary>
        public static readonly Vector3[] Tail =
        {
            new Vector3(0.00000000f, 4.18507147f, -1.82392000f),
            new Vector3(0.00000000f, 4.18507147f, -2.69256902f),
            new Vector3(0.00000000f, 4.18507147f, -3.56121800f),
            new Vector3(0.00000000f, 4.18507147f, -4.42986727f),
            new Vector3(0.00000000f, 4.18507147f, -5.29851627f),
            new Vector3(0.00000000f, 4.18507147f, -6.16716528f),
            new Vector3(0.00000000f, 4.18507147f, -7.03581429f),
            new Vector3(0.00000000f, 4.18507147f, -7.90446329f),
            new Vector3(0.00000000f, 4.18507147f, -8.77311230f),
            new Vector3(0.00000000f, 4.18507147f, -9.64176200f),
            new Vector3(0.00000000f, 4.18507147f, -10.51041000f),
            new Vector3(0.00000000f, 4.18507147f, -11.37906000f),
            new Vector3(0.00000000f, 4.18507147f, -12.24770832f),
            new Vector3(0.00000000f, 4.18507147f, -13.11635780f)
        };
    }
}
