using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Biollante : MonoBehaviour, IKaiju, IClashRole
    {
        private IEnumerator BeamInto(UnitRef t, BeamStyle style, float seconds, System.Func<Vector3> onto, float width)
        {
            var beam = new BeamIntoRun { t = t, style = style, onto = onto, width = width, bio = this };
            beam.face = KaijuOps.Face(t, C);
            beam.key = VfxBeam.NewKey();
            KaijuStatus.NoteBeam(t);
            beam.pour = beam.Pour;
            IEnumerator run = Over(seconds, beam.pour);
            while (run.MoveNext())
            {
                // A dead target ends the beam here, which skips the closing explosion and shake.
                if (!Alive(t)) yield break;
                yield return null;
            }
            VfxKit.Explosion(onto(), 2.2f * S, VfxKit.BlastOf(style));
            ScreenFx.Shake(1.4f, 0.4f);
        }

        // torrent: the head charges the bulb, hoses the foe with acid for as long as the bulb
        // lasts and closes; a small target is swept across rather than tracked
        private IEnumerator AcidTorrent(UnitRef t)
        {
            // The cooldown counts from the start of the torrent, even if it is cut short.
            lastTorrent = Time.time;
            if (!Alive(t) || headGone) yield break;
            float have = headAcid;
            // A full bulb sprays for 2.5 s and deals a tenth of a giant's health over the spray;
            // a bulb at 0.35 sprays for about 1.5 s.
            var spray = new SprayRun { t = t, at = Aim(t), bio = this, have = have,
                dur = 1f + 1.5f * have, total = 0.1f * have, wet = new List<UnitRef>(),
                sweep = !t.Giant, sweepDir = UnityEngine.Random.value < 0.5f ? -1f : 1f };
            calls.Play(KaijuCue.BioAcidRoar, C, 0.5f, 1f);
            IEnumerator run = Over(0.6f, spray.Charge);
            while (run.MoveNext()) yield return null;
            if (headGone) yield break;
            Sfx.Cue(KaijuCue.BioAcidImpact, Mouth, 0.8f);
            run = Over(spray.dur, spray.Spray);
            // Losing the head ends the spray at once.
            while (run.MoveNext())
            {
                if (headGone) yield break;
                yield return null;
            }
            run = Over(0.4f, spray.Close);
            while (run.MoveNext()) yield return null;
        }

        // advance: she strides on the foe for a while, her head low and hungry when it is
        // small or worn down
        private IEnumerator Advance(UnitRef t)
        {
            bool prey = !t.Giant || Health01(t) < 0.4f;
            var chase = new ChaseRun { t = t, bio = this, prey = prey,
                speed = (prey ? 6.5f : (Desperate ? 4.6f : 3.4f)) * S };
            chase.step = chase.Chase;
            // She walks about as long as the gap takes, between 0.8 and 2.5 s.
            IEnumerator run = Over(Mathf.Clamp(Gap(t) / chase.speed, 0.8f, 2.5f), chase.step);
            while (run.MoveNext())
            {
                if (!Alive(t)) yield break;
                yield return null;
            }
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
            SapBurst(hit, Flat(at - C), 10);
            ScreenFx.Shake(1.1f, 0.3f);
            ScreenFx.Hitstop(0.08f, 0.05f);
            calls.Play(KaijuCue.Smack, hit, 0.5f, 0.9f);
        }
    }
}
