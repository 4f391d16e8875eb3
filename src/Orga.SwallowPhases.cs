/*
 * Swallows a held target t in four phase routines, Lift, Toss, Chew and Slam, each taking (q, h)
 * like the step delegates. Lift moves the hold point from (0, 6.4, 7.2), the point used by
 * LeapBite's Land and Maul, to (0, 7.2, 5.6), where the other three phases keep it. Toss raises
 * the third Hold value to 180 as the head tips back, Chew jitters it around 180, and Slam pushes
 * it toward 270 as the body pitches forward. Lift, Toss and Chew carry non-giant units to the hold
 * point; Slam does not.
 */
using UnityEngine;
using System;
namespace FennoVio
{
    partial class Orga
    {
        private sealed class SwallowScope
        {
            public Orga orga;
            public UnitRef t;
            public Action<float, float> liftStep;
            public Action<float, float> tossStep;
            public Action<float, float> chewStep;
            public Action<float, float> slamStep;
            internal void Lift(float q, float h) {
                float a = Fx.SS(0f, 1f, q); orga.SetGape(1f, Mathf.Lerp(0.75f, 1f, a));
                // At a = 0 this is Land's point (0, 6.4, 7.2), and at a = 1 it is (0, 7.2, 5.6).
                Vector3 v = orga.GapePoint(new Vector3(0f, Mathf.Lerp(6.4f, 7.2f, a), Mathf.Lerp(7.2f, 5.6f, a)));
                orga.Hold(t, v, 0f, 0f);
                if (!t.Giant && t.unit != null) { Hydra.Carry(t, v); }
                orga.WrapRound(t, Mathf.Lerp(0.5f, 1f, a), Mathf.Lerp(0.9f, 0.72f, a), a);
                for (int i = 0; i < 2; i++) { orga.armAim[i] = Orga.Aim(t) + orga.right * ((i == 0 ? -1f : 1f) * Orga.VictimRad(t) * 0.9f) - orga.fwd * (1f * orga.S); orga.armW[i] = orga.ArmOk(i) ? 1f : 0f; }
                // sagVel drops by 0.4·S for each unit of h, so the pull builds the longer Lift
                // runs.
                orga.sagVel -= 0.4f * orga.S * h;
                // There is a 20% chance per call of a blood chunk at the mouth.
                if (UnityEngine.Random.value < 0.2f) { Chunks.Emit(ChunkKind.Blood, orga.Mouth, UnityEngine.Random.insideUnitSphere * 4f, OrPal.Flesh, OrPal.Tissue, 0.2f * orga.S, 0.05f, 0.7f, 18f, 0.5f, orga.groundY); }
            }
            internal void Toss(float q, float h) {
                float a = Fx.SS(0f, 1f, q);
                // The body swings from leaning 30 forward to −26 back, and the crouch moves from
                // 0.6 to −0.3.
                orga.lean = Mathf.Lerp(30f, -26f, a); orga.crouch = Mathf.Lerp(0.6f, -0.3f, a);
                orga.headLook = orga.HeadPos + orga.fwd * (Mathf.Lerp(8f, 2f, a) * orga.S) + Vector3.up * (Mathf.Lerp(-2f, 12f, a) * orga.S);
                Vector3 v = orga.GapePoint(new Vector3(0f, 7.2f, 5.6f)); orga.Hold(t, v, 180f * a, 0f);
                if (!t.Giant && t.unit != null) { Hydra.Carry(t, v); }
                orga.WrapRound(t, 1f, 0.72f, 1f); orga.SetGape(1f, 1f);
                for (int i = 0; i < 2; i++) { orga.armAim[i] = Orga.Aim(t) + orga.right * ((i == 0 ? -1f : 1f) * Orga.VictimRad(t) * 0.9f); orga.armW[i] = orga.ArmOk(i) ? 1f : 0f; orga.fist[i] = 0.5f; }
                // Screen shake can only happen in the second half of the toss, at 10% per call.
                if (a > 0.5f && UnityEngine.Random.value < 0.1f) { ScreenFx.Shake(0.5f, 0.1f); }
            }
            internal void Chew(float q, float h) {
                // Sin(q·30)·6 rocks the hold value by up to 6 either way around 180.
                Vector3 v = orga.GapePoint(new Vector3(0f, 7.2f, 5.6f)); orga.Hold(t, v, 180f + Mathf.Sin(q * 30f) * 6f, 0f);
                if (!t.Giant && t.unit != null) { Hydra.Carry(t, v); }
                orga.WrapRound(t, 1f, 0.72f + 0.05f * Mathf.Sin(q * 20f), 1f); orga.SetGape(1f, 1f);
                // The spark colours mix OrPal.GoldHot with the colour of the target's DNA, found
                // through DnaOf and DnaColor.
                if (UnityEngine.Random.value < 0.3f) { Fx3D.Sparks(orga.Mouth, UnityEngine.Random.onUnitSphere, 2, 5f, OrPal.GoldHot, Orga.DnaColor(Orga.DnaOf(t)), 0.05f); }
                if (UnityEngine.Random.value < 0.1f) { ScreenFx.Shake(0.4f, 0.1f); }
            }
            internal void Slam(float q, float h) {
                // With a = q·q, q = 0.5 gives a = 0.25 and lean = −26 + 66·0.25 = −9.5, so most of
                // the forward pitch happens late.
                float a = q * q;
                orga.lean = Mathf.Lerp(-26f, 40f, a); orga.crouch = Mathf.Lerp(-0.3f, 0.7f, a);
                orga.headLook = orga.HeadPos + orga.fwd * (12f * orga.S) + Vector3.up * (Mathf.Lerp(12f, -6f, a) * orga.S);
                // The wrap fades with 1 − a while its second value opens from 0.72 to 1, and the
                // gape narrows to 0.6.
                orga.SetGape(1f, 1f - 0.4f * a); orga.WrapRound(t, 1f - a, Mathf.Lerp(0.72f, 1f, a), 1f - a);
                Vector3 v = orga.GapePoint(new Vector3(0f, 7.2f, 5.6f)); orga.Hold(t, v, 180f + 90f * a, 0f);
                // Only the arm weights are set here, falling to zero at q = 1; the aims keep
                // whatever value an earlier phase left.
                for (int i = 0; i < 2; i++) { orga.armW[i] = 1f - a; }
            }
        }
    }
}
