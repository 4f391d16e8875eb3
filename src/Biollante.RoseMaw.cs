/*
 * Coroutines for Biollante's grappling attacks. Each one drives its timed phases through `Over`,
 * passing a method of a per-attack state object (`Maul`, `MaulSlam`, `GrabRun`, `HoldRun`) or a
 * lambda, and yields one frame per step. Most phases check `Alive(t)` between steps so a dead
 * target ends the attack early. `RoseMaw` is a lunging bite whose struggle, decided once by
 * `Wins`, ends in a throw or in her being thrown off. `SeizeWith` and `SilkenOvergrowth` need at
 * least two crew from `Muster` and report through `seized` or through vine and head binds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Biollante : MonoBehaviour, IKaiju, IClashRole
    {
        private System.Collections.IEnumerator RoseMaw(UnitRef t)
        {
            // The clamp timestamp is set before any early exit, so even an attack that bails at
            // once still counts as used.
            lastClamp = Time.time;
            if (!Alive(t) || headGone || jawGone) yield break;
            // Every phase of the maul runs from one shared state.
            var maul = new Maul { t = t, kaiju = this, girth = KaijuOps.Girth(t), line = Flat(Foot(t) - pos) };
            float girth = maul.girth;
            KaijuMusic.Moment(u, false);
            calls.Play(KaijuCue.BioRoar, C, 1f, 1f);
            // Each `MoveNext` runs one step of the wind-up and the `yield` spends a frame, so the
            // 1 s phase plays out across frames and stops if the target dies.
            for (var run = Over(1.0f, maul.WindUp); run.MoveNext();)
            {
                if (!Alive(t)) yield break;
                yield return null;
            }
            // The extra squash velocity is a kick for the lunge, and it is partly paid back with
            // the `- 1.5f` just before the throw.
            squashVel = squashVel + 1.6f;
            maul.trailFrom = Mouth;
            for (var run = Over(0.24f, maul.Lunge); run.MoveNext();)
                yield return null;
            // Velocity is cleared after the lunge so she does not keep sliding through the bite.
            vel = Vector3.zero;
            if (!Alive(t) || headGone) yield break;
            // The wind-up and the lunge kept the line on the target as she closed.
            Vector3 line = maul.line;
            Vector3 aim0 = Aim(t);
            // Short-circuit order matters: `Restrain` is only attempted when the mouth is within
            // `girth + 16 * S` of the aim point. A miss snaps shut on nothing and draws the head
            // back over 0.6 s, ending the attack.
            if ((aim0 - Mouth).magnitude > girth + 16f * S || !Restrain(t))
            {
                jawWant = 0f;
                calls.Play(KaijuCue.Smack, Mouth, 0.1f, 0.6f);
                for (var run = Over(0.6f, maul.Recover); run.MoveNext();)
                    yield return null;
                yield break;
            }
            // `held` records whether `Take` actually picked the target up. Later releases and the
            // throw branch on it, rather than assuming a carry.
            bool held = maul.held = KaijuOps.Take(t);
            jawWant = 0.12f;
            Vector3 grip = Aim(t);
            VfxKit.Strike(grip, HeadDir, 3f * S, BiPal.Tooth);
            VfxKit.Impact(OnGround(grip), Vector3.down * 14f, 1.6f * S, GroundHit.Stomp);
            Fx3D.Sparks(Mouth, Vector3.up, 12, 10f, BiPal.Tooth, BiPal.Crimson, 0.06f);
            // Any exception from `Bleeding.Mark` is discarded, so a failed bleed never stops the
            // bite's effects or the struggle.
            try { Bleeding.Mark(t, u, 1.2f); } catch (Exception) { }
            ScreenFx.Hitstop(0.14f, 0.05f);
            ScreenFx.Shake(1.5f, 0.4f);
            calls.Play(KaijuCue.Smack, Mouth, 0.1f, 1f);
            Sfx.Cue(KaijuCue.BioAcidImpact, Mouth, 0.8f);
            KaijuOps.Cry(t, grip, 0.9f);
            ForceShare(t, 0.03f);
            // The outcome is decided once, before the 2.4 s struggle starts. The struggle only
            // animates that result.
            bool win = maul.win = Wins(t);
            maul.anchor = Aim(t);
            maul.crack = 0.3f;
            for (var run = Over(2.4f, maul.Struggle); run.MoveNext();)
            {
                // Losing the head mid-struggle breaks out early but does not end the attack. The
                // branches below still resolve the grip.
                if (!Alive(t) || headGone) break;
                yield return null;
            }
            if (!Alive(t))
            {
                // Release only what `Take` grabbed, then drop her own grip with `LetGo` so no hold
                // outlives the attack.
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
                // A target that could not be taken at the bite gets a second `Take` attempt here,
                // before the hoist.
                if (!held) held = maul.held = KaijuOps.Take(t);
                maul.whoosh = Aim(t);
                calls.Play(KaijuCue.BioRoar, C, 0.1f, 1f);
                for (var run = Over(0.85f, maul.Hoist); run.MoveNext();)
                {
                    if (!Alive(t)) break;
                    yield return null;
                }
                if (!Alive(t))
                {
                    // Unlike the struggle exit, this release passes `true`, which is the only
                    // difference between the two death paths.
                    if (held) KaijuOps.Let(t, Vector3.zero, true);
                    LetGo();
                    yield break;
                }
                // The throw follows the flat line the lunge ended on, not the current facing.
                Vector3 dir = maul.dir = line;
                for (var run = Over(0.26f, maul.Swing); run.MoveNext();)
                    yield return null;
                LetGo();
                squashVel = squashVel - 1.5f;
                ScreenFx.Shake(0.8f, 0.2f);
                // The landing point is 53.591 * S along the lunge line from her own position,
                // snapped to the ground. With S = 1, a line of +X lands it about 53.6 units east
                // of `pos`.
                Flung f = new Flung { o = t, from = Aim(t),
                    to = OnGround(pos + dir * (53.591f * S)), len = 1.25f, h = 18f * S,
                    spin = new Vector3(1f, 0f, 0.6f), held = held };
                // The throw is tracked in `leapFlung` only while `Fling` runs and is removed
                // straight after, whichever way it ended.
                leapFlung.Add(f);
                maul.f = f;
                // An unheld target is not carried by the throw, so it is floored and shoved along
                // the same line instead.
                if (!held)
                {
                    KaijuOps.Floor(t, dir, 24f);
                    ShoveAway(t, dir, 40f * S, 0.8f);
                }
                for (var run = Over(1.3f, maul.Fling); run.MoveNext();)
                    yield return null;
                // `FlingEnd` runs only for a throw whose `f.held` is still set after the 1.3 s
                // fling.
                if (f.held) FlingEnd(f);
                leapFlung.Remove(f);
                if (!Alive(t)) yield break;
                Vector3 scar = Foot(t);
                VfxKit.Impact(scar, Vector3.down * 30f, 3f * S, GroundHit.Crash);
                Fx.Blast(scar, 8f * S, 24f);
                ScreenFx.Hitstop(0.12f, 0.05f);
                ScreenFx.Shake(1.8f, 0.5f);
                calls.Play(KaijuCue.Stomp, scar, 0.1f, 1f);
                ForceShare(t, 0.04f);
                KaijuOps.Floor(t, dir, 3f);
                KaijuAid.Hinder(t, 3f);
                for (var run = Wait(0.3f); run.MoveNext();)
                    yield return null;
                calls.Play(KaijuCue.BioDig, scar, 0.1f, 1f);
                // Four spears erupt one after another, 0.16 s apart. `ForceShare` gives each 0.05
                // / 4 = 0.0125, so together they match a single 0.05 share.
                for (int i = 0; i < 4; i++)
                {
                    if (!Alive(t)) yield break;
                    KaijuAid.Hinder(t, 2.4f);
                    Vector3 spot = WrapPoint(t, i, 4, i * 1.3f);
                    Vector3 gp = OnGround(spot + UnityEngine.Random.insideUnitSphere * (1.2f * S));
                    // When the ground point lies within about 0.707 units of the spot (squared
                    // distance 0.5), the spear points straight up instead of normalizing a
                    // near-zero vector.
                    Vector3 aim = (spot - gp).sqrMagnitude <= 0.5f ? Vector3.up
                        : (spot - gp).normalized;
                    // The tilt is biased upward by 1.4 and the reach covers the gap plus 7 * S.
                    // The last argument falls 0.25 per spear: 2.4, 2.15, 1.9, 1.65.
                    SpearUp(gp, (aim + Vector3.up * 1.4f).normalized,
                        (spot - gp).magnitude + 7f * S, 2.4f - 0.25f * i, false);
                    VfxKit.Strike(spot, Vector3.up, 1.6f * S, BiPal.Tooth);
                    Fx3D.Sparks(spot, Vector3.up, 6, 9f, BiPal.Tooth, BiPal.Crimson, 0.05f);
                    try { Bleeding.Mark(t, u, 1.3f); } catch (Exception) { }
                    ScreenFx.Hitstop(0.05f, 0.05f);
                    ScreenFx.Shake(0.8f, 0.2f);
                    calls.Play(KaijuCue.Smack, spot, 0.05f, 0.8f);
                    ForceShare(t, 0.05f / 4f);
                    if (i == 1) KaijuOps.Cry(t, spot, 1f);
                    for (var run = Wait(0.16f); run.MoveNext();)
                        yield return null;
                }
                calls.Play(KaijuCue.BioRoar, C, 0.1f, 1f);
                for (var run = Over(1.2f, maul.Gloat); run.MoveNext();)
                    yield return null;
                yield break;
            }
            // Beaten, she lowers it back down to where it stood before it throws her off.
            var slam = new MaulSlam { maul = maul, from = Aim(t) };
            Vector3 from = slam.from;
            for (var run = Over(0.22f, slam.Lower); run.MoveNext();)
                yield return null;
            // The target is pushed back along the reverse of the lunge line, twice its length.
            if (held) KaijuOps.Let(t, -line * 2f, false);
            ScreenFx.Shake(1f, 0.25f);
            // Short-circuit order means `Grapple.Begin` is only tried when the target lives and
            // `Can` allows it. `posed` then guards `Grapple.End` so only a begun grapple is ended.
            bool posed = slam.posed = Alive(t) && Grapple.Can(t) && Grapple.Begin(t);
            // The hit lands on her head, or on her centre `C` once the head is gone.
            Vector3 struck = slam.struck = headGone ? C : headPos;
            for (var run = Over(0.3f, slam.Pin); run.MoveNext();)
                yield return null;
            if (posed) Grapple.End(t);
            LetGo();
            // A living target is re-sampled so the strike direction and `Suffer` source point from
            // where it now stands.
            from = Alive(t) ? Aim(t) : from;
            VfxKit.Strike(struck, Flat(struck - from) + Vector3.up * 0.4f, 3f * S, BiPal.Sap);
            SapBurst(struck, Vector3.up, 14);
            ScreenFx.Hitstop(0.12f, 0.05f);
            ScreenFx.Shake(1.6f, 0.45f);
            calls.Play(KaijuCue.Smack, struck, 0.1f, 1f);
            Suffer(0.15f, from, t);
            Jolt(Flat(C - from), 1.5f);
            calls.Play(KaijuCue.BioPain, C, 0.1f, 1f);
            for (var run = Over(1.6f, maul.Rear); run.MoveNext();)
                yield return null;
        }

        private System.Collections.IEnumerator SeizeWith(UnitRef t)
        {
            // Cleared first so every early exit leaves `seized` false. It becomes true only after
            // both phases and a surviving target.
            seized = false;
            lastSpecial = Time.time;
            // The special's timestamp is already set, so too few crew (fewer than two from
            // `Muster`) still uses up the special.
            if (Muster(false, 0f, 4) < 2) yield break;
            // The crew reach out and wrap it, then reel it in once the hold is set.
            var grab = new GrabRun { t = t, bio = this };
            for (var run = Over(0.8f, grab.Reach); run.MoveNext();)
            {
                if (!Alive(t)) yield break;
                yield return null;
            }
            // Without a successful `Restrain` there is no pull, and nothing is let go here.
            if (!Restrain(t)) yield break;
            for (var run = Over(0.8f, grab.Pull); run.MoveNext();)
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
            var grab = new GrabRun { t = t, bio = this };
            for (var run = Over(0.8f, grab.Reach); run.MoveNext();)
            {
                if (!Alive(t)) yield break;
                yield return null;
            }
            // `Restrain` is attempted only when `Wins` is true. Losing either one sets off the
            // backlash against Biollante.
            if (!(Wins(t) && Restrain(t)))
            {
                LetGo();
                // Flashes centre 4 * S above the target's aim point, or above her own centre if
                // the target died.
                Vector3 from = (Alive(t) ? Aim(t) : C) + Vector3.up * (4f * S);
                for (var run = Over(0.6f, (w, _) =>
                {
                    // Each pulse sits below `from` by (1.8 + 1.6 * (1 - w)) * S, which is 3.4 * S
                    // at w = 0 and 1.8 * S at w = 1, and wobbles sideways by up to S through
                    // `Sin(w * 40)`.
                    Vector3 pulse = (from - Vector3.up * ((1.8f + 1.6f * (1f - w)) * S))
                        + Vector3.right * (Mathf.Sin(w * 40f) * 1f * S);
                    Fx3D.Flash(pulse, BiPal.Crimson, 30f * S, 3f, 0.05f);
                    Glyphs.Bolt(pulse + Vector3.up * (5f * S), pulse, 0.1f * S, Pal.A(BiPal.Hide, 0.8f), Color.white, 0.5f * S, 0, 0.05f);
                }); run.MoveNext();)
                    yield return null;
                Fx3D.Flash(from, new Color(1f, 0.95f, 0.7f), 90f * S, 8f, 0.6f);
                Fx.Star(from, 12f * S, Color.white, 0.35f);
                ScreenFx.Wash(new Color(1f, 0.97f, 0.8f), 0.35f, 0.05f, 0.1f, 0.5f);
    Suffer(0.1f, from, t);
                // The backlash binds her vines for 7 s and her head for 3 s.
                vinesBoundUntil = Time.time + 7f;
                headBoundUntil = Time.time + 3f;
                for (int i = 0; i < 4; i++)
                    if (!vines[i].severed) vines[i].Stun(7f);
                yield break;
            }
            SpearUp(OnGround(Foot(t)), Vector3.up,
                Mathf.Max(4f * S, Aim(t).y - GroundAt(Foot(t)) - 1f * S), 0.4f, true);
            // The crew keep it wrapped while the spear holds it.
            var hold = new HoldRun { bio = this, t = t };
            for (var run = Over(0.6f, hold.Hold); run.MoveNext();)
            {
                if (!Alive(t)) yield break;
                yield return null;
            }
            if (Alive(t))
            {
                // The acid strike only lands if the target survived the 0.6 s hold. Crew are
                // released either way.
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
            // Every crew member is unclaimed and stunned for 1 s, so they recover before they can
            // be mustered again.
            for (int i = 0; i < crew.Count; i++)
            {
                crew[i].claimed = false;
                crew[i].Stun(1f);
            }
            // `Reel` gets the flat direction from her position to the target's foot, so it acts
            // along the line between them.
            if (Alive(t)) KaijuOps.Reel(t, Flat(Foot(t) - pos));
            for (var run = Wait(0.5f); run.MoveNext();)
                yield return null;
        }
    }
}
