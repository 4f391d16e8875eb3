using System.Collections;
using UnityEngine;

namespace FennoVio
{
    internal partial class Biollante : MonoBehaviour, IKaiju, IClashRole
    {
        private IEnumerator BeamInto(UnitRef t, BeamStyle style, float seconds, System.Func<Vector3> onto, float width)
        {
            System.Func<Vector3> face = KaijuOps.Face(t, C);
            int key = VfxBeam.NewKey();
            KaijuStatus.NoteBeam(t);
            IEnumerator run = Over(seconds, (q, h) =>
            {
                if (!Alive(t)) return;
                // With no face point, the beam starts above the aim point by 3 times the scale;
                // scale 2 gives 6 up.
                Vector3 from = face != null ? face() : Aim(t) + Vector3.up * (3f * KaijuOps.ScaleOf(t));
                Vector3 to = onto();
                KaijuWorld.Beam(style, from, to, width, key);
                Jolt(Flat(to - from), 0.05f);
                // Burst chance rises with h and becomes certain once h reaches 1/12.
                if (Random.value < h * 12f) SapBurst(to, from - to, 3);
            });
            while (run.MoveNext())
            {
                // A dead target ends the beam here, which skips the closing explosion and shake.
                if (!Alive(t)) yield break;
                yield return null;
            }
            VfxKit.Explosion(onto(), 2.2f * S, VfxKit.BlastOf(style));
            ScreenFx.Shake(1.4f, 0.4f);
        }

        private IEnumerator BlowInto(UnitRef t, Color tint)
        {
            IEnumerator run = Over(0.4f, (q, h) =>
            {
                if (Alive(t) && Gap(t) > 2f * S)
                    KaijuOps.Shift(t, Flat(pos - Foot(t)) * (7f * S * h));
            });
            while (run.MoveNext()) yield return null;

            // A dead target still gets the strike, placed 8*S ahead of C.
            Vector3 at = Alive(t) ? Aim(t) : C + fwd * (8f * S);
            Vector3 hit = C + Flat(at - C) * (4.4728003f * S) + Vector3.up * (4f * S);
            VfxKit.Strike(hit, Flat(C - at), 2.4f * S, tint);
            SapBurst(hit, Flat(at - C), SpearMax);
            ScreenFx.Shake(1.1f, 0.3f);
            ScreenFx.Hitstop(0.08f, 0.05f);
            calls.Play(KaijuCue.Smack, hit, 0.5f, 0.9f);
        }
    }
}
