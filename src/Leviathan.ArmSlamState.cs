using UnityEngine;

namespace FennoVio
{
    internal partial class Leviathan : MonoBehaviour, IKaiju, IBeamEvader
    {
        /// <summary>
        /// The arm slam's own state (see ArmSlam): its owner, the target, the charge, how far the
        /// body is thrown back in the wind-up, the ground point both forepaws come down on and
        /// where the paws were when the slam began.
        /// </summary>
        private sealed class ArmSlamState
        {
            public Leviathan owner;
            public UnitRef t;
            public float c;
            public float back;
            public Vector3 g;
            public Vector3 l0, l1;

            // Wind-up: up on the hind legs, both forepaws raised high and the body thrown back.
            internal void WindUp(float q, float h)
            {
                Leviathan o = owner;
                float k = Fx.SS(0f, 1f, q);
                o.TurnTo(Foot(t), 240f, h);
                o.rear = Mathf.Max(o.rear, k);
                o.pitchAdd = back * k;
                o.crouch = -0.3f * c * k;
                o.twist = 0f;
                for (int s = 0; s < 2; s++)
                {
                    float sd = s == 0 ? -1f : 1f;
                    o.armAim[s] = o.Rel(new Vector3(sd * (1.4f + 0.3f * c), 2.6f + 0.8f * c, 0.4f - 0.5f * k));
                    o.armW[s] = k;
                }
                o.jawWant = 0.4f * k;
                o.headLook = Aim(t);
            }

            // The slam: both paws driven down onto g while the body pitches forward onto them.
            internal void SlamDown(float q, float h)
            {
                Leviathan o = owner;
                float k = q * q;
                for (int s = 0; s < 2; s++)
                {
                    Vector3 at = g + o.right * ((s == 0 ? -1f : 1f) * 0.9f * o.S) + Vector3.up * (0.3f * o.S);
                    o.armAim[s] = Vector3.Lerp(s == 0 ? l0 : l1, at, k);
                    o.armW[s] = 1f;
                }
                o.pitchAdd = Mathf.Lerp(back, -back * 1.4f, k);
                o.rear = Mathf.Lerp(1f, 0.45f, k);
                o.crouch = Mathf.Lerp(-0.3f * c, 0.6f * c, k);
                o.jawWant = 0.4f + 0.6f * k;
                if (q > 0.2f) o.Claws(l0 + (g - l0) * (k * 0.8f), g, (0.3f + 0.15f * c) * o.S);
            }

            // The follow-through: the paws stay planted and the head dips at the cracked ground.
            internal void FollowThrough(float q, float h)
            {
                Leviathan o = owner;
                for (int s = 0; s < 2; s++)
                {
                    o.armAim[s] = g + o.right * ((s == 0 ? -1f : 1f) * 0.9f * o.S) + Vector3.up * (0.3f * o.S);
                    o.armW[s] = 1f;
                }
                o.HeadTo(g + Vector3.up * (1.2f * o.S), 4.5f);
                o.jawWant = Mathf.Sin(q * Mathf.PI);
                o.pitchAdd = -back * 1.4f;
            }

            // Recovery: the paws let go and the body settles back onto its hind legs.
            internal void Recover(float q, float h)
            {
                Leviathan o = owner;
                float k = Fx.SS(0f, 1f, q);
                o.armW[0] = o.armW[1] = 1f - k;
                o.pitchAdd = Mathf.Lerp(-back * 1.4f, 0f, k);
                o.rear = Mathf.Lerp(0.45f, o.predator ? 1f : 0f, k);
                o.crouch = Mathf.Lerp(0.6f * c, 0f, k);
                o.jawWant = 0.3f * (1f - k);
            }
        }
    }
}
