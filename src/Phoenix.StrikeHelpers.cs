using System.Collections;
using UnityEngine;

namespace FennoVio
{
    internal partial class Phoenix : MonoBehaviour, IKaiju, IBeamEvader
    {
        /// <summary>How far a strike has turned the body to one side: -1 full left, 1 full right.</summary>
        private float turn;

        /// <summary>How fast the body turns into a strike, in full turns a second.</summary>
        private const float panRate = 6f;

        /// <summary>How many degrees a full turn swings the body.</summary>
        private const float TurnDeg = 40f;

        /// <summary>Points spread evenly along each wing, shoulder to tip, placed by UpdateWing.</summary>
        private readonly Vector3[][] wingPts = { new Vector3[10], new Vector3[10] };

        private static float Pow2(float x) { return x * x; }

        private static float Pow3(float x) { return x * x * x; }

        /// <summary>Sets one foot down at p, fully weighted.</summary>
        private void Plant(int side, Vector3 p)
        {
            footAim[side] = p;
            footW[side] = 1f;
        }

        /// <summary>The burning stroke a talon leaves over the stretch it just covered.</summary>
        private void Cast(Vector3 a, Vector3 b)
        {
            if ((b - a).sqrMagnitude < 1e-4f) return;
            Fx.Line(a, b, 0.5f * S, Pal.A(PhPal.Fire, 0.7f), 0.2f, true);
            if (Random.value < 0.5f) Fx3D.Embers(b, 2, 0.6f * S, false);
        }

        /// <summary>Braces on spread legs: the feet set down w to each side, splayed forward by splay
        /// degrees, with the body eased to height h.</summary>
        private void LegSpread(float h, float w, float splay)
        {
            alt = Mathf.Lerp(alt, h, 0.2f);
            float reach = Mathf.Sin(splay * Mathf.Deg2Rad) * w;
            for (int i = 0; i < 2; i++)
            {
                footAim[i] = OnGround(pos + right * ((i == 0 ? -1f : 1f) * w) + fwd * reach);
                footW[i] = Mathf.Clamp01(splay / 12f);
            }
        }

        /// <summary>Dashes by delta over the ground, climbing slope.y for every unit it travels.</summary>
        private void MoveRel(Vector3 delta, Vector3 slope)
        {
            MoveBy(delta);
            alt = Mathf.Max(1.3f * S, alt + slope.y * new Vector3(delta.x, 0f, delta.z).magnitude);
        }

        /// <summary>The height gives way as far as the floor and no further.</summary>
        private void AltYield(float a)
        {
            alt = Mathf.Max(1.3f * S, a);
        }

        /// <summary>Takes back a locked-on strike a moment after it lands: the beak (even beats) or
        /// the wing that struck (1 left, 3 right).</summary>
        private IEnumerator UnStrike(int move)
        {
            yield return new WaitForSeconds(0.2f);
            if (move % 2 == 0)
            {
                beakWant = 0f;
                headBusy = false;
            }
            else wingAimW[move == 1 ? 0 : 1] = 0f;
        }
    }
}
