/*
 * Drives a leap-and-bite attack through five phase routines, WindUp, Leap, Miss, Land and Maul,
 * each taking (q, h) like the step delegates. WindUp crouches and pulls the arms back. Leap moves
 * Orga from start along dir by up to dist while raising lift in an arc. Land and Maul hold t at
 * one fixed gape point and carry non-giant units there, while Miss just closes the gape. fxT is
 * Land's effect countdown, kept between calls, and win widens the gape during Maul.
 */
using UnityEngine;
using System;
namespace FennoVio
{
    partial class Orga
    {
        private sealed class LeapBiteScope
        {
            public Orga orga;
            public UnitRef t;
            public Vector3 start, dir;
            public float dist, fxT;
            public bool win;
            public Action<float, float> windUpStep;
            public Action<float, float> leapStep;
            public Action<float, float> missStep;
            public Action<float, float> landStep;
            public Action<float, float> maulStep;
            /// <summary>
            /// Crouch, lean, jaw and arm weight all scale with q, so they start at zero. Each arm
            /// aims behind and below its shoulder, with index 0 pushed 2 units along -right.
            /// </summary>
            internal void WindUp(float q, float h) { orga.TurnTo(Orga.Foot(t), 160f, h); orga.crouch = 1.1f * q; orga.lean = 22f * q; orga.headLook = Orga.Aim(t); orga.jawWant = 0.6f * q; for (int a = 0; a < 2; a++) { orga.armW[a] = 0.5f * q; orga.armAim[a] = orga.Shoulder(a) - (orga.fwd * 1.5f + Vector3.up * 3.5f) * orga.S + orga.right * ((a == 0 ? -2f : 2f) * orga.S); orga.fist[a] = 0f; } }
            internal void Leap(float q, float h) {
                // Only x and z follow the path, and pos.y is left alone. The height change goes
                // into lift instead.
                Vector3 v = start + dir * (dist * Fx.Out(q)); orga.pos = new Vector3(v.x, orga.pos.y, v.z);
                // sin(q·π)·4·S is zero at q = 0 and q = 1 and peaks at 4·S when q = 0.5.
                orga.lift = Mathf.Sin(q * Mathf.PI) * 4f * orga.S;
                orga.TurnTo(Orga.Foot(t), 220f, h);
                orga.crouch = Mathf.Lerp(1.1f, 0.3f, q);
                orga.lean = Mathf.Lerp(22f, 34f, q);
                // The gape reaches its full 0.55 by q = 0.6 and then stays open.
                orga.SetGape(1f, 0.55f * Fx.SS(0f, 0.6f, q));
                orga.jawWant = 0f;
                orga.headLook = Orga.Aim(t);
                orga.headReach = 0.8f * q;
                for (int a = 0; a < 2; a++) { orga.armW[a] = 1f; orga.armAim[a] = orga.C + (orga.fwd * (6f * q) + orga.right * (a == 0 ? -3.2f : 3.2f) + Vector3.up * 0.5f) * orga.S; }
            }
            /// <summary>
            /// Both gape values fall linearly to zero; for example, q = 0.5 gives 0.5 and 0.275.
            /// </summary>
            internal void Miss(float q, float h) { orga.SetGape(1f - q, 0.55f * (1f - q)); }
            internal void Land(float q, float h) {
                // The forward slide speed is 12·S·(1 − q), so it dies out at q = 1.
                orga.MoveBy(dir * (12f * orga.S * (1f - q) * h), true);
                orga.SetGape(1f, 0.6f);
                // Maul uses this same gape point, and SwallowScope.Lift starts from it.
                Vector3 v = orga.GapePoint(new Vector3(0f, 6.4f, 7.2f));
                orga.Hold(t, v, 0f, 0f);
                // Only non-giant targets with a unit are carried; giants are held but not moved.
                if (!t.Giant && t.unit != null) { Hydra.Carry(t, v); }
                orga.WrapRound(t, 0.25f, 0.92f, 0f);
                orga.lean = 34f; orga.crouch = 0.5f;
                fxT -= h;
                // Each time fxT runs out it restarts at 0.06. Each burst puts dust at Orga's
                // position and at the target's foot, plus a crack under Orga.
                if (fxT <= 0f) { fxT = 0.06f; Fx3D.DustPuff(orga.OnGround(orga.pos) + Vector3.up * 0.4f, 2.6f * orga.S * Titans.Smoke); Fx3D.DustPuff(orga.OnGround(Orga.Foot(t)) + Vector3.up * 0.4f, 2.6f * orga.S * Titans.Smoke); Fx.GroundCrack(orga.OnGround(orga.pos), Vector3.up, 2.4f * orga.S, false, false, false); }
            }

            internal void Maul(float q, float h) {
                // A fast 26 rad/s sine is scaled by a factor between 0.2 and 1, so shake stays
                // within −1 and 1.
                float shake = Mathf.Sin(Time.time * 26f) * (0.6f + 0.4f * Mathf.Sin(Time.time * 7f));
                // A winning maul adds up to 0.15 more gape, growing linearly to the full amount at
                // q = 1.
                Vector3 v = orga.GapePoint(new Vector3(0f, 6.4f, 7.2f)) + orga.right * (shake * 0.5f * orga.S); orga.SetGape(1f, 0.6f + 0.15f * Mathf.Sin(Time.time * 9f) + (win ? 0.15f * q : 0f));
                orga.Hold(t, v, shake * 12f, 0f);
                if (!t.Giant && t.unit != null) { Hydra.Carry(t, v); }
                orga.WrapRound(t, 0.3f + 0.2f * q, 0.9f, 0f);
                for (int i = 0; i < 2; i++) { if (!orga.ArmOk(i)) { orga.armW[i] = 0f; continue; } orga.armAim[i] = Orga.Aim(t) + orga.right * ((i == 0 ? -1f : 1f) * Orga.VictimRad(t) * 1.1f) + Vector3.up * (shake * 0.6f * orga.S) - orga.fwd * (0.5f * orga.S); orga.armW[i] = 1f; orga.fist[i] = 0.7f; }
                orga.lean = 30f + shake * 4f; orga.twist = shake * 8f; orga.roll = shake * 3f; orga.crouch = 0.6f;
                // The step follows the sign of shake, so the body rocks back and forth along dir
                // rather than drifting.
                orga.MoveBy(dir * (shake * 0.6f * orga.S * h), true);
                // These are chances per call: 15% blood, 20% dust and 8% screen shake, so the
                // effect rate rises with the call rate.
                if (UnityEngine.Random.value < 0.15f) { Chunks.Emit(ChunkKind.Blood, orga.Mouth, UnityEngine.Random.insideUnitSphere * 5f, OrPal.Flesh, OrPal.Tissue, 0.2f * orga.S, 0.05f, 0.7f, 18f, 0.5f, orga.groundY); }
                if (UnityEngine.Random.value < 0.2f) { Fx3D.DustPuff(orga.OnGround(orga.pos + UnityEngine.Random.insideUnitSphere * (3f * orga.S)) + Vector3.up * 0.3f, 2f * orga.S * Titans.Smoke); }
                if (UnityEngine.Random.value < 0.08f) { ScreenFx.Shake(0.6f, 0.1f); }
            }
        }
    }
}
