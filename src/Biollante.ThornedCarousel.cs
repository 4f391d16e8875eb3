/*
 * A Biollante grab attack runs as one coroutine in fixed-length phases: charge, reach, squeeze,
 * struggle, then either a lost grab or a raise, slam, spin and toss. Each phase steps a method of
 * one shared CarouselRun through Over, and the coroutine writes that run's fields between phases
 * so later steps read what earlier ones set. A lost struggle releases the target, rips vines and
 * hurts Biollante. A won one throws the target through a Flung record. Beside it sit a short
 * victory roar, a limb skin wrapper, static queries over every Biollante, and a colour palette.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Biollante : MonoBehaviour, IKaiju, IClashRole
    {
        private IEnumerator ThornedCarousel(UnitRef t)
        {
            // The time is stamped before the checks, so an attempt that leaves at once is still
            // recorded.
            lastCarousel = Time.time;
            // The attack needs a living target and a Muster result of at least 3; otherwise it
            // ends with no effect.
            if (!Alive(t) || Muster(false, 0f, 4) < 3) { yield break; }
            // Every step of the carousel runs from one shared state; the charge in is its own.
            var cl = new CarouselRun { bio = this, t = t, girth = KaijuOps.Girth(t), line = Flat(Foot(t) - pos) };
            var charge = new Charge { kaiju = this, t = t, line = cl.line };
            KaijuMusic.Moment(u, false);
            calls.Play(KaijuCue.BioRoar, C, 1f, 1f);
            IEnumerator run = Over(0.9f, charge.Approach);
            while (run.MoveNext())
            {
                // Nothing is held yet during the charge, so a dead target only needs the coroutine
                // to stop.
                if (!Alive(t)) { yield break; }
                yield return null;
            }
            // The charge turned the line toward the prey as it closed in.
            cl.line = charge.line;
            // Snapshots every crew head before Reach runs; cl.from is indexed the same way as
            // crew.
            cl.from = new Vector3[crew.Count];
            for (int i = 0; i < crew.Count; i = i + 1) { cl.from[i] = crew[i].headAt; }
            run = Over(0.3f, cl.Reach);
            while (run.MoveNext()) { yield return null; }
            if (!Alive(t) || !Restrain(t)) { yield break; }
            // Take can fail and the squeeze still plays; the winning branch tries Take again
            // further down.
            bool held = cl.held = KaijuOps.Take(t);
            Vector3 anchor = cl.anchor = Aim(t);
            Vector3 line = cl.line;
            float girth = cl.girth;
            for (int i = 0; i < crew.Count; i++) { if (!crew[i].severed) { Fx3D.Sparks(crew[i].headAt, Vector3.up, 5, 8f, BiPal.Tooth, BiPal.Crimson, 0.05f); crew[i].flash = 1f; } }
            ScreenFx.Hitstop(0.1f, 0.05f); ScreenFx.Shake(1.4f, 0.4f);
            calls.Play(KaijuCue.Smack, anchor, 0.1f, 1f); KaijuOps.Cry(t, anchor, 0.9f);
            ForceShare(t, 0.02f);
            run = Over(0.6f, cl.Squeeze);
            while (run.MoveNext())
            {
                if (!Alive(t)) { break; }
                yield return null;
            }
            // The target is released only if Take succeeded, but LetGo runs on every early exit
            // after the grab.
            if (!Alive(t)) { if (held) { KaijuOps.Let(t, Vector3.zero, false); } LetGo(); yield break; }
            // The outcome is fixed here, before the 2.4 s struggle, which plays it out.
            bool win = cl.win = Wins(t);
            cl.crack = 0.3f;
            run = Over(2.4f, cl.Struggle);
            while (run.MoveNext())
            {
                if (!Alive(t)) { break; }
                yield return null;
            }
            if (!Alive(t)) { if (held) { KaijuOps.Let(t, Vector3.zero, false); } LetGo(); yield break; }
            // Losing branch: lift, two rips 0.12 s apart, then the target is pushed back along
            // -line and Biollante takes damage and recoils.
            if (!win)
            {
                Vector3 at = Aim(t);
                run = Over(0.3f, cl.Lift);
                while (run.MoveNext()) { yield return null; }
                // Both RipOne calls share this copy, so they are never handed crew itself.
                List<Vine> left = new List<Vine>(crew);
                RipOne(at, left);
                run = Wait(0.12f);
                while (run.MoveNext()) { yield return null; }
                RipOne(at, left);
                if (held) { KaijuOps.Let(t, -line * 3f, false); }
                LetGo();
                for (int i = 0; i < crew.Count; i = i + 1) { Unclaim(crew[i]); }
                KaijuOps.Cry(t, at, 0.8f);
                Suffer(0.15f, at, t);
                Jolt(-line, 1.4f);
                calls.Play(KaijuCue.BioPain, C, 0.1f, 1f);
                run = Over(1.6f, cl.Roar);
                while (run.MoveNext()) { yield return null; }
                yield break;
            }
            // Take is retried once more. If it fails again, the target is floored and shoved along
            // the line instead of spun.
            if (!held) { held = cl.held = KaijuOps.Take(t); }
            if (!held) {
                ForceShare(t, 0.13f);
                KaijuOps.Floor(t, line, 20f);
                ShoveAway(t, line, 30f * S, 0.7f);
                yield break;
            }
            // Ring radius is body girth, target girth and a margin: with S = 1, BiGirth 20 and
            // girth 5, it is 20 + 5 + 10 = 35.
            cl.radius = BiGirth * S + girth + 10f * S;
            // Atan2(x, z) gives the yaw from +Z toward +X, matching Unity's Y rotation: line
            // (0,0,1) gives 0°, line (1,0,0) gives 90°.
            float ang0 = cl.ang0 = Mathf.Atan2(line.x, line.z) * Mathf.Rad2Deg;
            // The ring point at an angle and a height, and the vines closing on a point.
            Func<float, float, Vector3> ring = cl.ring = cl.RingPoint;
            cl.vinesOn = cl.WrapVines;
            cl.start = Aim(t);
            calls.Play(KaijuCue.BioRoar, C, 0.1f, 1f);
            run = Over(0.85f, cl.Raise);
            while (run.MoveNext())
            {
                if (!Alive(t)) { break; }
                yield return null;
            }
            // Unlike the earlier releases, this one and the mid-spin release pass true to Let.
            if (!Alive(t)) { KaijuOps.Let(t, Vector3.zero, true); LetGo(); yield break; }
            cl.top = Aim(t);
            run = Over(0.2f, cl.Slam);
            while (run.MoveNext()) { yield return null; }
            Vector3 hit;
            // The slam lands at the ring point at the start angle and zero height, projected onto
            // the ground.
            hit = OnGround(ring(ang0, 0f));
            KaijuWorld.Hit(hit, 2.4f * girth, 44f, Vector3.down, Harm.Blunt, Blow.Crush);
            VfxKit.Impact(hit, Vector3.down * 30f, 3f * S, GroundHit.Crash);
            Fx.Blast(hit, 7f * girth, 26f); Fx.GroundCrack(hit, Vector3.up, 9f * S, false, false, false);
            ScreenFx.Shake(1.8f, 0.45f); ScreenFx.Hitstop(0.14f, 0.05f); calls.Play(KaijuCue.Stomp, hit, 0.1f, 1f); KaijuOps.Cry(t, hit, 1f);
            ForceShare(t, 0.03f);
            calls.Play(KaijuCue.BioRoar, C, 0.1f, 1f);
            // Both values are zeroed before every Spin, so Spin starts from a clean hit timer and
            // damage total.
            cl.hitT = 0f;
            cl.dealt = 0f;
            run = Over(2.8f, cl.Spin);
            while (run.MoveNext())
            {
                if (!Alive(t)) { break; }
                yield return null;
            }
            if (!Alive(t)) { KaijuOps.Let(t, Vector3.zero, true); LetGo(); yield break; }
            float spinEnd;
            // Adds three full turns. Because 1080 is a multiple of 360, the throw direction
            // depends only on ang0.
            spinEnd = ang0 + 1080f;
            Vector3 away;
            // Euler(0, θ, 0) * forward is (sin θ, 0, cos θ). With ang0 = 0 that gives θ = 1170,
            // which is 90 after full turns, so away = (1, 0, 0), at right angles to the line.
            away = Quaternion.Euler(0f, spinEnd + 90f, 0f) * Vector3.forward;
            LetGo();
            for (int i = 0; i < crew.Count; i = i + 1) { Unclaim(crew[i]); }
            Flung f;
            f = new Flung();
            f.o = t;
            f.from = Aim(t);
            // The landing point is 60·S along the throw direction, set onto the ground.
            f.to = OnGround(f.from + away * (60f * S));
            f.len = 1.4f;
            f.h = 16f * S;
            f.spin = new Vector3(0.8f, 0f, 1f);
            f.held = true;
            // The Flung record stays in leapFlung only for the Toss phase; FlingEnd runs only if
            // it is still marked held afterwards.
            leapFlung.Add(f);
            cl.f = f;
            // Lowers squashVel by 1.2 at the moment of release.
            squashVel = squashVel - 1.2f;
            ScreenFx.Shake(1f, 0.25f);
            run = Over(1.45f, cl.Toss);
            while (run.MoveNext()) { yield return null; }
            if (f.held) { FlingEnd(f); }
            leapFlung.Remove(f);
            // Landing effects and the final bellow need the target still alive after the flight.
            if (!Alive(t)) { yield break; }
            Vector3 land;
            land = Foot(t);
            VfxKit.Impact(land, Vector3.down * 30f, 3f * S, GroundHit.Crash);
            Fx.Blast(land, 8f * S, 24f); ScreenFx.Hitstop(0.12f, 0.05f); ScreenFx.Shake(1.8f, 0.5f); calls.Play(KaijuCue.Stomp, land, 0.1f, 1f);
            KaijuOps.Cry(t, land, 1f);
            ForceShare(t, 0.05f);
            calls.Play(KaijuCue.BioRoar, C, 0.1f, 1f);
            run = Over(1.1f, cl.Bellow);
            while (run.MoveNext()) { yield return null; }
            yield break;
        }

        /// <summary>
        /// Musters, waits 0.35 s, cracks the ground 17.591·S ahead along line and roars, then holds
        /// for 1.4 s; both waits step an empty callback.
        /// </summary>
        private IEnumerator WonRoar(Vector3 line)
        {
            Muster(false, 0f, 4);
            Vector3 g = OnGround(pos + line * (17.591f * S));
            IEnumerator run = Over(0.35f, delegate(float k, float e) { });
            while (run.MoveNext()) { yield return null; }
            VfxKit.Impact(g, Vector3.down * 20f, 2f * S, GroundHit.Crash);
            Fx.GroundCrack(g, Vector3.up, 6f * S, false, false, false);
            ScreenFx.Shake(1.2f, 0.3f);
            calls.Play(KaijuCue.BioRoar, C, 0.1f, 1f);
            run = Over(1.4f, delegate(float k, float e) { });
            while (run.MoveNext()) { yield return null; }
        }

        private enum VS
        {
            Idle,
            Wind,
            Strike,
            Hold,
            Recover,
            SlapWind,
            Slap,
            SpitAim,
            Guard,
            Recoil,
            Lift,
            Deliver,
        }
    }

    /// <summary>
    /// Wraps one vine or tendril model under a root transform. The model name depends on the
    /// tendril flag, and the limb carries 11 points in p.
    /// </summary>
    internal sealed class BiLimb
    {
        public readonly ModelSkin skin;
        public readonly bool tendril;
        public bool set;
        public readonly Vector3[] p = new Vector3[11];
        public bool shown = true;
        /// <summary>
        /// shown starts true, so this Show(false) gets past the early return and really hides every
        /// renderer.
        /// </summary>
        public BiLimb(Transform root, bool tendril) { this.tendril = tendril; skin = new ModelSkin(tendril ? "BiollanteTendril" : "BiollanteVine", root); Show(false); }
        public void Show(bool on) {
            // A call that asks for the current state returns at once; null renderers are skipped
            // in the loop.
            if (on == shown) { return; } shown = on;
            for (int i = 0; i < skin.renderers.Length; i++) { if (skin.renderers[i] != null) { skin.renderers[i].enabled = on; } }
        }
    }

    /// <summary>
    /// Static queries over every Biollante. Absorb refuses null or self-targeted hits and stops at
    /// the first instance that absorbs; Clip stops at the first instance that clips b.
    /// </summary>
    internal static class Bastion
    {
        private static bool Any() { List<Biollante> all = Biollante.All; for (int i = 0; i < all.Count; i++) { if (all[i] != null && all[i].WallStanding) { return true; } } return false; }
        internal static bool Absorb(UnitRef by, UnitRef t, float amount) { if (by == null || t == null || by == t) { return false; } List<Biollante> all = Biollante.All; for (int i = 0; i < all.Count; i++) { if (all[i] != null && all[i].WallAbsorb(by, t, amount)) { return true; } } return false; }
        internal static void Clip(Vector3 a, ref Vector3 b) { List<Biollante> all = Biollante.All; for (int i = 0; i < all.Count; i++) { if (all[i] != null && all[i].WallClip(a, ref b)) { return; } } }
        /// <summary>
        /// Up is true only when some Biollante has its wall standing; the Count check just skips
        /// Any on an empty list.
        /// </summary>
        internal static bool Up { get { return Biollante.All.Count > 0 && Any(); } }
    }

    /// <summary>
    /// Shared colours for the Biollante effects. AmberHot has channels above 1, and Vapor fades
    /// from alpha 0.4 to 0 in VaporEnd.
    /// </summary>
    internal static class BiPal
    {
        public static readonly Color Hide = new Color(0.17f, 0.33f, 0.18f), HideDark = new Color(0.09f, 0.19f, 0.11f);
        public static readonly Color Bark = new Color(0.27f, 0.19f, 0.10f), BarkDark = new Color(0.15f, 0.10f, 0.06f);
        public static readonly Color Amber = new Color(1f, 0.62f, 0.12f), AmberHot = new Color(2.2f, 1.3f, 0.30f);
        public static readonly Color Acid = new Color(0.74f, 0.95f, 0.18f), AcidDeep = new Color(0.36f, 0.55f, 0.06f);
        public static readonly Color Crimson = new Color(0.50f, 0.10f, 0.13f);
        public static readonly Color Sap = new Color(0.82f, 0.66f, 0.16f), SapDark = new Color(0.40f, 0.30f, 0.06f);
        public static readonly Color Spore = new Color(1.00f, 0.86f, 0.40f), Tooth = new Color(0.90f, 0.86f, 0.72f);
        public static readonly Color Vapor = new Color(0.7f, 0.85f, 0.25f, 0.4f), VaporEnd = new Color(0.45f, 0.5f, 0.12f, 0f);
        public static readonly Color RootTint = new Color(0.82f, 0.68f, 0.52f);
        public static readonly Color TendrilTint = new Color(0.8f, 0.78f, 0.62f);
    }
}
