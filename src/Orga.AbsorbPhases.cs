/*
 * Poses Orga through a three-phase absorb of target t: Draw, Pulse and Smolder each take (q, h),
 * matching the Action<float, float> step fields. Draw and Pulse hold t at GapeHeart, wrap round it
 * and aim both arms at its sides, while Pulse also drives body jitter and bursts of light. Smolder
 * only crouches and puffs dust. pulseT and smoke are countdowns that keep their values from one
 * call to the next, so the burst rate depends on how often the routines run.
 */
using UnityEngine;
using System;
namespace FennoVio
{
    partial class Orga
    {
        private sealed class AbsorbScope
        {
            public Orga orga;
            public UnitRef t;
            public float pulseT, smoke;
            public Action<float, float> drawStep;
            public Action<float, float> pulseStep;
            public Action<float, float> smolderStep;
            internal void Draw(float q, float h) {
                float a = Fx.SS(0f, 1f, q); orga.SetGape(1f, Mathf.Lerp(0.75f, 1f, a)); orga.Hold(t, orga.GapeHeart, 0f, 0f);
                orga.WrapRound(t, Mathf.Lerp(0.5f, 1f, a), Mathf.Lerp(0.9f, 0.75f, a), a);
                // Index 0 sits along -right and index 1 along +right, at 0.9 of the victim radius;
                // an arm that fails ArmOk gets weight 0 but still has its aim set.
                for (int i = 0; i < 2; i++) { orga.armAim[i] = Orga.Aim(t) + orga.right * ((i == 0 ? -1f : 1f) * Orga.VictimRad(t) * 0.9f); orga.armW[i] = orga.ArmOk(i) ? 1f : 0f; }
                orga.lean = 26f;
            }
            internal void Pulse(float q, float h) {
                // Squaring q makes the effects build late: q = 0.5 gives a = 0.25, so most of the
                // shaking, lean and burst strength comes near the end.
                float a = q * q; Vector3 v = orga.GapeHeart; orga.SetGape(1f, 1f);
                orga.Hold(t, v, Mathf.Sin(Time.time * 40f) * 4f * a, 0f);
                orga.WrapRound(t, 1f, 0.75f + 0.12f * a * Mathf.Abs(Mathf.Sin(Time.time * 18f)), 1f);
                orga.spasmYaw += UnityEngine.Random.Range(-1f, 1f) * 3f * a; orga.spasmPitch += UnityEngine.Random.Range(-1f, 1f) * 3f * a; orga.spasmRoll += UnityEngine.Random.Range(-1f, 1f) * 3f * a;
                orga.lean = Mathf.Lerp(26f, -12f, a); orga.roll = Mathf.Sin(Time.time * 23f) * 6f * a;
                // As a rises, each arm moves from beside the target toward a point ahead of
                // joint[2] (Neck) and 1.2 units to its own side, both multiplied by S.
                for (int i = 0; i < 2; i++) { orga.armAim[i] = Vector3.Lerp(Orga.Aim(t) + orga.right * ((i == 0 ? -1f : 1f) * Orga.VictimRad(t)), orga.joint[2] + orga.fwd * (1.5f * orga.S) + orga.right * ((i == 0 ? -1.2f : 1.2f) * orga.S), a); orga.armW[i] = orga.ArmOk(i) ? 1f : 0f; orga.fist[i] = 0.3f; }
                orga.headLook = orga.HeadPos + orga.fwd * (6f * orga.S) + Vector3.up * (8f * orga.S * a);
                pulseT -= h;
                // The wait before the next burst shrinks from 0.2 to 0.05 as a grows. The extra
                // line, drawn from a random point between v and C, only appears once a passes 0.3.
                if (pulseT <= 0f) { pulseT = Mathf.Lerp(0.2f, 0.05f, a); Fx3D.Flash(v, BePal.Ray, (14f + 40f * a) * orga.S, 3f + 6f * a, 0.12f); Fx.Star(v, (3f + 7f * a) * orga.S, BePal.RayCore, 0.1f); Fx3D.AtomicEmbers(orga.Mouth, 2 + (int)(6f * a), 2f * orga.S); if (a > 0.3f) { Vector3 p = Vector3.Lerp(v, orga.C, UnityEngine.Random.value); Fx.Line(p, p + UnityEngine.Random.onUnitSphere * (6f + 8f * a) * orga.S, (0.15f + 0.3f * a) * orga.S, BePal.RayCore, 0.08f, true); } ScreenFx.Shake(0.4f + 1.4f * a, 0.1f); }
            }
            internal void Smolder(float q, float h) {
                orga.crouch = 1.2f; orga.lean = 30f;
                smoke -= h;
                // The countdown restarts at a fixed 0.12, so puffs come at a steady rate.
                if (smoke <= 0f) { smoke = 0.12f; Fx3D.Puff(orga.C, Vector3.up * 3f + UnityEngine.Random.insideUnitSphere, 1.5f * orga.S, 5f * orga.S, 1.6f, Pal.A(BePal.DustDark, 0.6f), Pal.A(BePal.DustDark, 0f), false); }
            }
        }
    }
}
