using System;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Biollante : MonoBehaviour, IKaiju, IClashRole
    {
        private System.Collections.IEnumerator RoseMaw(UnitRef t)
        {
            // The cooldown stamp is set before the early exit, so an aborted attempt still spends
            // the cooldown.
            lastClamp = Time.time;
            if (!Alive(t) || headGone || jawGone) yield break;
            float girth = KaijuOps.Girth(t);
            Vector3 line = Flat(Foot(t) - pos);
            KaijuMusic.Moment(u, false);
            calls.Play(KaijuCue.BioRoar, C, 1f, 1f);
            // Each pass steps the nested timeline once and yields a frame. Leaving the loop
            // abandons the rest of that timeline.
            for (var run = Over(1.0f, (w, _) =>
            {
                float body = Mathf.Lerp(1.0f, 1.035f, Mathf.Sin(w * Mathf.PI));
                transform.localScale += transform.localScale * body;
                Shaking(t, 0.009f);
                float a = w * mW * GenLarge;
                transform.rotation = Quaternion.Euler(0, a, 0)
                    * Quaternion.AngleAxis(Mathf.Sin(w * Mathf.PI) * 1.4f, Vector3.right)
                    * hang;
            }); run.MoveNext();)
            {
                if (!Alive(t)) yield break;
                yield return null;
            }
            squashVel = squashVel + 1.6f;
            Vector3 trailFrom = Mouth;
            for (var run = Over(0.24f, (w, dt) =>
            {
                transform.rotation = Quaternion.Lerp(transform.rotation, rootRot, dt * 4.5f);
                spread = Mathf.Lerp(spread, 1f, dt * 4f);
                jawWant = Mathf.MoveTowards(jawWant, 0.8f, dt * 2.0f);
                collar = Mathf.MoveTowards(collar, 1f, dt * 2.4f);
                Vector3 c2 = Vector3.Lerp(HeadDir, Flat(Aim(t) - Mouth).normalized, dt * 3.0f)
                    .normalized;
                headMuzzle.forward = c2;
                Vector3 bob = stride * Mathf.Sin(phase * 0.035f * GenLarge) * stripeYaw
                    * (GenLarge / (115.485f * S));
                Quaternion want = Quaternion.LookRotation(c2);
                headTip = Vector3.Lerp(headTip, Mouth + c2 * (53.591f * S) + bob,
                    1f - Mathf.Pow(0.0001f, dt));
                // Each second leaves one millionth of the gap, about 20% per frame at 60 fps, so
                // the rotation settles faster than the position.
                headRot = Quaternion.Slerp(headRot, want, 1f - Mathf.Pow(0.000001f, dt));
                float d = Smooth01(w);
                // `reachIn` only grows during the lunge.
                reachIn = Mathf.Max(reachIn, d);
                ScreenFx.Vignette(BiPal.Hide, 0.4f * d, 0.06f);
            }); run.MoveNext();)
                yield return null;
            vel = Vector3.zero;
            if (!Alive(t) || headGone) yield break;
            Vector3 aim0 = Aim(t);
            // Short-circuit order matters: `Restrain` is only attempted when the mouth is within
            // `girth + 16 * S` of the aim point. A miss presses the target with a small wobble for
            // 0.6 s and ends the attack.
            if ((aim0 - Mouth).magnitude > girth + 16f * S || !Restrain(t))
            {
                jawWant = 0f;
                calls.Play(KaijuCue.Smack, Mouth, 0.1f, 0.6f);
                for (var run = Over(0.6f, (w, _) =>
                {
                    Vector3 q = aim0 + Vector3.up * (Mathf.Sin(w * 16f) * 0.4f * S);
                    if (Alive(t)) KaijuOps.Press(t, q, 0.25f);
                }); run.MoveNext();)
                    yield return null;
                yield break;
            }
            bool held = KaijuOps.Take(t);
            jawWant = 0.12f;
            Vector3 grip = Aim(t);
            VfxKit.Strike(grip, HeadDir, 3f * S, BiPal.Tooth);
            VfxKit.Impact(OnGround(grip), Vector3.down * 14f, 1.6f * S, GroundHit.Stomp);
            Fx3D.Sparks(Mouth, Vector3.up, 12, 10f, BiPal.Tooth, BiPal.Crimson, 0.06f);
            // Any exception from marking bleed is swallowed so the attack keeps going.
            try { Bleeding.Mark(t, u, 1.2f); } catch (Exception) { }
            ScreenFx.Hitstop(0.14f, 0.05f);
            ScreenFx.Shake(1.5f, 0.4f);
            calls.Play(KaijuCue.Smack, Mouth, 0.1f, 1f);
            Sfx.Cue(KaijuCue.BioAcidImpact, Mouth, 0.8f);
            KaijuOps.Cry(t, grip, 0.9f);
            ForceShare(t, 0.03f);
            // The outcome and the anchor are fixed once, at the moment of the bite. The crush pins
            // toward this point even if the target's aim point drifts.
            bool win = Wins(t);
            Vector3 anchor = Aim(t);
            crack = 0.3f;
            for (var run = Over(2.4f, (_, dt) =>
            {
                if (!Alive(t) || headGone) return;
                jawWant = 0.12f;
                // Going from 0.3 to 1 at 0.72 per second takes about 0.97 s, so the crack is
                // complete well before the 2.4 s phase ends.
                crack = Mathf.MoveTowards(crack, 1f, dt * 0.72f);
                float shear = Smooth01(crack);
                jowl = Mathf.Lerp(0.14f, 0.11f, shear);
                Vector3 nom = anchor - HeadDir * (girth * 0.2f) + Vector3.down * (0.25f * S);
                if (held)
                {
                    if (canShare)
                    {
                        KaijuOps.Tighten(t, nom + actor.head * (-8f * S));
                        KaijuOps.Stuck(t, 0.22f);
                    }
                    else
                    {
                        KaijuOps.Press(t, nom, 0.8f);
                        KaijuOps.Hold(t, 0.55f);
                    }
                }
                float rip = shear * 2.4f * S;
                KaijuOps.Raked(t, anchor + Vector3.up * (rip * 2.4f), pos,
                    rip * (0.35f + shear) + 0.6f * S * Mathf.Max(0f, crack - 0.3f) * 1.4f, BiPal.Crimson);
                KaijuOps.Tired(t, 14f * dt);
                Fx3D.Sparks(Mouth, Vector3.up, 3, 8f, BiPal.Tooth, BiPal.Crimson, 0.06f * dt);
            }); run.MoveNext();)
            {
                // Breaking here on a lost head skips the throw, because `win && !headGone` then
                // fails and control falls through to the release-and-recoil branch below.
                if (!Alive(t) || headGone) break;
                yield return null;
            }
            if (!Alive(t))
            {
                if (held) KaijuOps.Let(t, Vector3.zero, false);
                LetGo();
                yield break;
            }
            if (win && !headGone)
            {
                jawWant = 0f;
                VfxKit.Strike(Aim(t), Vector3.down, 2.4f * S, Color.white);
                SapBurst(Mouth, Vector3.up, 6);
                try { Bleeding.Mark(t, u, 1f); } catch (Exception) { }
                ScreenFx.Hitstop(0.1f, 0.05f);
                ScreenFx.Shake(1.2f, 0.3f);
                calls.Play(KaijuCue.Smack, Mouth, 0.1f, 1f);
                KaijuOps.Cry(t, Aim(t), 1f);
                ForceShare(t, 0.03f);
                // If the first grip failed, a second one is tried before the toss. `held` then
                // decides whether the target is carried or shoved.
                if (!held) held = KaijuOps.Take(t);
                Vector3 whoosh = Aim(t);
                calls.Play(KaijuCue.BioRoar, C, 0.1f, 1f);
                for (var run = Over(0.85f, (w, _) =>
                {
                    if (!Alive(t)) return;
                    KaijuOps.Press(t, whoosh + Vector3.up * (26f * S) * Mathf.Sin(w * Mathf.PI),
                        0.8f);
                }); run.MoveNext();)
                {
                    if (!Alive(t)) break;
                    yield return null;
                }
                if (!Alive(t))
                {
                    if (held) KaijuOps.Let(t, Vector3.zero, true);
                    LetGo();
                    yield break;
                }
                // The throw follows the flat line captured when the attack began, not the current
                // facing.
                Vector3 dir = line;
                for (var run = Over(0.26f, (w, _) =>
                {
                    KaijuOps.Press(t, Aim(t) + dir * (120f * Ease.Out(w)), 1.4f);
                    KaijuOps.Floor(t, dir, 28f * Time.deltaTime);
                }); run.MoveNext();)
                    yield return null;
                LetGo();
                squashVel = squashVel - 1.5f;
                ScreenFx.Shake(0.8f, 0.2f);
                Flung f = new Flung { o = t, from = Aim(t),
                    to = OnGround(pos + dir * (53.591f * S)), len = 1.25f, h = 18f * S,
                    spin = new Vector3(1f, 0f, 0.6f), held = held };
                leapFlung.Add(f);
                // A target that is not held is knocked down and shoved along the throw line
                // instead of being carried.
                if (!held)
                {
                    KaijuOps.Floor(t, dir, GlobG);
                    ShoveAway(t, dir, 40f * S, 0.8f);
                }
                for (var run = Over(1.3f, (_, dt) =>
                {
                    if (Alive(t) && !f.held) KaijuOps.Floor(t, dir, 16f * Time.deltaTime);
                }); run.MoveNext();)
                    yield return null;
                if (f.held) FlingEnd(f);
                // The entry is removed after the landing wait whether or not `FlingEnd` ran.
                leapFlung.Remove(f);
                if (!Alive(t)) yield break;
                Vector3 scar = Foot(t);
                VfxKit.Impact(scar, Vector3.down * 30f, 3f * S, GroundHit.Crash);
                Fx.Blast(scar, 8f * S, GlobG);
                ScreenFx.Hitstop(0.12f, 0.05f);
                ScreenFx.Shake(1.8f, 0.5f);
                calls.Play(KaijuCue.Stomp, scar, 0.1f, 1f);
                ForceShare(t, 0.04f);
                KaijuOps.Floor(t, dir, 3f);
                KaijuAid.Hinder(t, 3f);
                for (var run = Wait(0.3f); run.MoveNext();)
                    yield return null;
                calls.Play(KaijuCue.BioDig, scar, 0.1f, 1f);
                for (int i = 0; i < 4; i++)
                {
                    if (!Alive(t)) yield break;
                    KaijuAid.Hinder(t, 2.4f);
                    Vector3 spot = WrapPoint(t, i, 4, i * 1.3f);
                    Vector3 gp = OnGround(spot + UnityEngine.Random.insideUnitSphere * (1.2f * S));
                    // When the spike's ground point lies within about 0.71 units of the spot
                    // (squared distance 0.5), normalizing the gap is unreliable, so the spike
                    // points straight up instead.
                    Vector3 aim = (spot - gp).sqrMagnitude <= 0.5f ? Vector3.up
                        : (spot - gp).normalized;
                    // The length is the gap plus 7 * S, so the spike overshoots the spot. The last
                    // numeric argument is 2.4, 2.15, 1.9 and 1.65 for the four spikes.
                    SpearUp(gp, (aim + Vector3.up * 1.4f).normalized,
                        (spot - gp).magnitude + 7f * S, 2.4f - 0.25f * i, false);
                    VfxKit.Strike(spot, Vector3.up, 1.6f * S, BiPal.Tooth);
                    Fx3D.Sparks(spot, Vector3.up, 6, 9f, BiPal.Tooth, BiPal.Crimson, 0.05f);
                    try { Bleeding.Mark(t, u, 1.3f); } catch (Exception) { }
                    ScreenFx.Hitstop(0.05f, 0.05f);
                    ScreenFx.Shake(0.8f, 0.2f);
                    calls.Play(KaijuCue.Smack, spot, 0.05f, 0.8f);
                    // Four spikes together share out 0.05.
                    ForceShare(t, 0.05f / 4f);
                    if (i == 1) KaijuOps.Cry(t, spot, 1f);
                    for (var run = Wait(0.16f); run.MoveNext();)
                        yield return null;
                }
                calls.Play(KaijuCue.BioRoar, C, 0.1f, 1f);
                for (var run = Over(1.2f, (w, _) =>
                {
                    if (!Alive(t)) return;
                    KaijuOps.Press(t, Aim(t) + Vector3.up * (3f * S) * Mathf.Sin(w * Mathf.PI),
                        0.4f + 0.4f * (1f - w));
                    if (w > 0.1f) KaijuOps.Floor(t, line, 22f * Time.deltaTime);
                }); run.MoveNext();)
                    yield return null;
                yield break;
            }
            Vector3 from = Aim(t);
            // An empty body turns `Over` into a plain 0.22 s wait.
            for (var run = Over(0.22f, (w, dt) => { }); run.MoveNext();)
                yield return null;
            if (held) KaijuOps.Let(t, -line * 2f, false);
            ScreenFx.Shake(1f, 0.25f);
            // `Grapple.Begin` is only tried on a living target that passes `Can`. `posed` makes
            // sure `End` is called only after a successful `Begin`.
            bool posed = Alive(t) && Grapple.Can(t) && Grapple.Begin(t);
            // Falls back to `C` when there is no head to take the blow.
            Vector3 struck = headGone ? C : headPos;
            for (var run = Over(0.3f, (w, dt) => { }); run.MoveNext();)
                yield return null;
            if (posed) Grapple.End(t);
            LetGo();
            // If the target died, the recoil comes from the aim point captured before release.
            from = Alive(t) ? Aim(t) : from;
            VfxKit.Strike(struck, Flat(struck - from) + Vector3.up * 0.4f, 3f * S, BiPal.Sap);
            SapBurst(struck, Vector3.up, 14);
            ScreenFx.Hitstop(0.12f, 0.05f);
            ScreenFx.Shake(1.6f, 0.45f);
            calls.Play(KaijuCue.Smack, struck, 0.1f, 1f);
            Suffer(0.15f, from, t);
            Jolt(Flat(C - from), 1.5f);
            calls.Play(KaijuCue.BioPain, C, 0.1f, 1f);
            for (var run = Over(1.6f, (w, dt) => { }); run.MoveNext();)
                yield return null;
        }

        private System.Collections.IEnumerator SeizeWith(UnitRef t)
        {
            // Reset first so that every early exit reports no seize. The flag ends true only if
            // the target is still alive after both phases.
            seized = false;
            lastSpecial = Time.time;
            // At least two crew members must answer, or nothing happens.
            if (Muster(false, 0f, 4) < 2) yield break;
            for (var run = Over(0.8f, (_, dt) =>
            {
                if (!Alive(t)) return;
                KaijuOps.Press(t, WrapPoint(t, 0, 4, 0f), 0.3f);
                KaijuOps.Stuck(t, 0.4f);
            }); run.MoveNext();)
            {
                if (!Alive(t)) yield break;
                yield return null;
            }
            if (!Restrain(t)) yield break;
            for (var run = Over(0.8f, (_, dt) =>
            {
                if (!Alive(t)) return;
                KaijuOps.Press(t, WrapPoint(t, 0, 4, 0f), 0.6f);
            }); run.MoveNext();)
            {
                if (!Alive(t)) yield break;
                yield return null;
            }
            seized = Alive(t);
        }

        private System.Collections.IEnumerator SilkenOvergrowth(UnitRef t)
        {
            lastSpecial = Time.time;
            if (Muster(false, 0f, 4) < 2) yield break;
            for (var run = Over(0.8f, (_, dt) =>
            {
                if (!Alive(t)) return;
                KaijuOps.Press(t, WrapPoint(t, 0, 4, 0f), 0.3f);
                KaijuOps.Stuck(t, 0.4f);
            }); run.MoveNext();)
            {
                if (!Alive(t)) yield break;
                yield return null;
            }
            // `Restrain` runs only if `Wins` returns true, so a lost contest never restrains the
            // target before the backlash.
            if (!(Wins(t) && Restrain(t)))
            {
                LetGo();
                Vector3 from = (Alive(t) ? Aim(t) : C) + Vector3.up * (4f * S);
                for (var run = Over(0.6f, (w, _) =>
                {
                    // The pulse starts 0.6 * S above the aim point and rises to 2.2 * S, wobbling
                    // ±1 * S sideways.
                    Vector3 pulse = (from - Vector3.up * ((1.8f + 1.6f * (1f - w)) * S))
                        + Vector3.right * (Mathf.Sin(w * 40f) * 1f * S);
                    Fx3D.Flash(pulse, BiPal.Crimson, 30f * S, 3f);
                    Fx3D.Bolt(pulse + Vector3.up * (5f * S), pulse, BiPal.Hide, 0.5f * S, 0.05f);
                }); run.MoveNext();)
                    yield return null;
                Fx3D.Flash(from, new Color(1f, 0.95f, 0.7f), 90f * S, 8f, 0.6f);
                Fx.Star(from, 12f * S, Color.white, 0.35f);
                ScreenFx.Wash(new Color(1f, 0.97f, 0.8f), 0.35f, 0.05f, 0.1f, 0.5f);
    Suffer(0.1f, from, t);
                vinesBoundUntil = Time.time + 7f;
                headBoundUntil = Time.time + 3f;
                // On failure the vines are bound for 7 s and the head for 3 s.
                for (int i = 0; i < 4; i++)
                    if (!vines[i].severed) vines[i].Stun(7f);
                yield break;
            }
            SpearUp(OnGround(Foot(t)), Vector3.up,
                Mathf.Max(4f * S, Aim(t).y - GroundAt(Foot(t)) - 1f * S), 0.4f, true);
            for (var run = Over(0.6f, (w, dt) => { }); run.MoveNext();)
            {
                if (!Alive(t)) yield break;
                yield return null;
            }
            if (Alive(t))
            {
                Vector3 hit = Aim(t);
                ForceShare(t, 0.06f);
                VfxKit.Strike(hit, right, 1.8f * S, BiPal.Hide);
                calls.Play(KaijuCue.Smack, hit, 0.5f, 0.8f);
                AcidShare(t, 0.07f, 4, 70f);
                AcidSplash(hit + right * (2f * S), 2.2f * S);
                Fx3D.Flash(hit, new Color(1f, 0.95f, 0.7f), 70f * S, 6f, 0.5f);
                Fx.Star(hit, 9f * S, Color.white, 0.3f);
            }
            LetGo();
            // Every crew member is released and stunned for 1 s, whether or not the target
            // survived the hit.
            for (int i = 0; i < crew.Count; i++)
            {
                crew[i].claimed = false;
                crew[i].Stun(1f);
            }
            if (Alive(t)) KaijuOps.Reel(t, Flat(Foot(t) - pos));
            for (var run = Wait(0.5f); run.MoveNext();)
                yield return null;
        }
    }
}
