/*
 * Handles the mouth side of the oxygen breath. OxyCharge is called with a charge level q and
 * drives mouth, charge, eye and jaw values plus glows, bolts, inward streaks and sparks that grow
 * with q. OxyFires is the burst itself: flash, ring, sound, shake, recoil and dust. Both scale
 * their sizes by Girth01, floored at 0.5.
 */
using UnityEngine;

namespace FennoVio
{
    internal partial class Destoroyah
    {
        /// <summary>Charging fires the whole time, in front of the mouth.</summary>
        private void OxyCharge(Vector3 at, float q)
        {
            mouthK = q; charge = q; eyeK = q;
            // The jaw opens from 0.3 toward 0.8 as q rises to 1.
            jawWant = 0.3f + 0.5f * q;
            Vector3 mth = Mouth;
            float gs = Mathf.Max(0.5f, Girth01);
            if (PerF(0.6f)) Glyphs.Bolt(Chest + UnityEngine.Random.insideUnitSphere * GirthM, mth, 0.05f * S * gs,
                Pal.A(DePal.Violet, 0.6f + 0.4f * q), DePal.Core, 0.4f * S * gs, 0, 0.05f);
            if (PerF(0.4f + 0.5f * q))
            {
                // Streaks start 8–16·S·gs away and stop three quarters of the way in, so they
                // converge on the mouth without reaching it.
                Vector3 a = mth + UnityEngine.Random.onUnitSphere * (UnityEngine.Random.Range(8f, 16f) * S * gs);
                Glyphs.Line(a, Vector3.Lerp(a, mth, 0.75f), 0.1f * S * gs,
                    Pal.A(UnityEngine.Random.value < 0.5f ? DePal.Magenta : DePal.Violet, 0.6f * q), 0.08f, true);
            }
            // At q=1, the outer magenta glow reaches 3.8·S·gs and the inner core glow reaches
            // 1.5·S·gs.
            Glyphs.Glow(mth, 0.1f * S, (0.8f + 3f * q) * S * gs, Pal.A(DePal.Magenta, 0.4f + 0.5f * q), 0f, true);
            Glyphs.Glow(mth, 0.1f * S, (0.3f + 1.2f * q) * S * gs, Pal.A(DePal.Core, 0.3f + 0.6f * q), 0f, true);
            if (UnityEngine.Random.value < q * 0.5f)
                Chunks.Emit(ChunkKind.Spark, mth + UnityEngine.Random.onUnitSphere * (2f * S * gs),
                    (mth - at).normalized * 0.1f + UnityEngine.Random.insideUnitSphere,
                    DePal.Oxy(), DePal.VioletDeep, 0.06f * S, 0.01f, 0.4f, 0f, 0.5f, groundY);
            // Stones fly only late in the charge and only while grounded.
            if (q > 0.6f && PerF(0.2f) && !Airborne)
            {
                // Small stones leaping off around the feet.
                Vector3 gp = OnGround(pos + UnityEngine.Random.insideUnitSphere * GirthM * 2f);
                Chunks.Emit(ChunkKind.Rock, gp, (mth - gp).normalized * 6f, Vfx.Dust(gp), Pal.Ink,
                    0.2f * S, 0.1f * S, 1f, 2f, 0.3f, groundY);
            }
        }
        /// <summary>The burst itself.</summary>
        private void OxyFires(Vector3 toward)
        {
            Vector3 mouth = Mouth;
            Vector3 d = (toward - mouth).normalized;
            float gs = Mathf.Max(0.5f, Girth01);
            Fx3D.Flash(mouth, DePal.Magenta, 50f * S * gs, 6f, 0.25f);
            Anime.BurstLines(mouth, DePal.Magenta, 14f * S * gs, 22, 0.18f);
            Glyphs.Star(mouth, 6f * S * gs, Pal.A(DePal.Core, 0.9f), 0.12f);
            Fx.Ring(mouth, Fx.Rot(d, Vector3.up), 1f * S, 10f * S * gs, 0.3f, Pal.A(DePal.Violet, 0.6f));
            Sfx.Cue(KaijuCue.PowerBlast, mouth, 0.7f);
            ScreenFx.ShakeAt(mouth, 1f * gs, 0.3f);
            // The recoil is opposite the firing direction.
            Recoil(-d, 0.6f);
            // The shot kicks up dust around its feet.
            if (!Airborne) Fx3D.DustBlast(OnGround(pos), 2.5f * S * gs * Titans.Smoke);
        }
    }
}
