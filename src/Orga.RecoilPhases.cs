/*
 * Runs a three-phase recoil. Retreat backs off along −dir while the gape closes, and Charge turns
 * toward t and drives forward. Skid then slides along back with dust and cracks. Skid covers a set
 * total distance: moved stores how much has already been applied, so each call applies only the
 * new part. fx is its effect countdown. RecoilSideScope bundles a side index, a RecoilScope and
 * one step delegate.
 */
using UnityEngine;
using System;
namespace FennoVio
{
    partial class Orga
    {
        private sealed class RecoilScope
        {
            public Orga orga;
            public UnitRef t;
            public Vector3 dir, back;
            public float moved, fx;
            public Action<float, float> retreatStep;
            public Action<float, float> chargeStep;
            public Action<float, float> skidStep;
            internal void Retreat(float q, float h) {
                orga.SetGape(1f, 0.6f * (1f - q)); orga.lean = Mathf.Lerp(30f, -14f, q); orga.MoveBy(-dir * (5f * orga.S * h), true);
                orga.headLook = orga.HeadPos - dir * (4f * orga.S) + Vector3.up * (6f * orga.S);
            }
            internal void Charge(float q, float h) {
                orga.TurnTo(Orga.Foot(t), 200f, h); orga.SetGape(1f, 0.45f * q); orga.lean = Mathf.Lerp(-14f, 30f, q); orga.crouch = 0.8f;
                orga.MoveBy(orga.fwd * (10f * orga.S * h), false); orga.headLook = Orga.Aim(t);
            }
            internal void Skid(float q, float h) {
                // s is the new total, 18·S·Fx.Out(q), minus what moved already holds. If that
                // total goes from 5 to 7 between calls, this call moves 2, so the steps add up to
                // the final total at any frame rate.
                float s = 18f * orga.S * Fx.Out(q) - moved; moved += s;
                orga.MoveBy(back * s, true);
                orga.lean = Mathf.Lerp(-30f, 10f, q); orga.crouch = 0.9f; orga.roll = 10f * Mathf.Sin(q * 8f) * (1f - q);
                orga.jawWant = 0.7f * (1f - q);
                // The arms reach down to the ground just ahead of each shoulder, as if bracing
                // against the slide.
                for (int i = 0; i < 2; i++) { orga.armW[i] = orga.ArmOk(i) ? 0.8f : 0f; orga.armAim[i] = orga.OnGround(orga.Shoulder(i) + orga.fwd * (2f * orga.S)) + Vector3.up * (1f * orga.S); orga.fist[i] = 0f; }
                fx -= h;
                // The countdown restarts at 0.07, and each burst puts dust and a crack at the
                // ground under Orga.
                if (fx <= 0f) { fx = 0.07f; Vector3 gf = orga.OnGround(orga.pos); Fx3D.DustPuff(gf + Vector3.up * 0.4f, 2.8f * orga.S * Titans.Smoke); Fx.GroundCrack(gf, Vector3.up, 2.6f * orga.S, false, false, false); }
            }
        }

        private sealed partial class RecoilSideScope
        {
            public int side;
            public Orga.RecoilScope recoil;
            public Action<float, float> step;
        }
    }
}
