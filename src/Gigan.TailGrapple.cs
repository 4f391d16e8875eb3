/*
 * Coroutines for a kaiju's close-range moves: a flying slash pass, a swap between blade and saw
 * arm pieces, a parameterized arm swipe, and a tail grapple that ends in a throw or in being
 * dragged in. Each move sets up its numbers once, then yields to Over or Fly with a method of a
 * small state object, which drives one timed phase. The moves share instance flags and lists such
 * as headBusy, striking, struck, ultStruck, trail and tailGripK, and set or clear them around
 * those phases.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Gigan : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        private IEnumerator Streak(UnitRef t)
        {
            var pOff = Root;
            var pNow = Where(t);
            float pReach = Size(t);

            // A coin flip of ±1 mirrors the pass to one side; it also picks the arm below, with +1
            // giving arm 0.
            float chirality = Random.value < .5f ? -1 : 1;
            Vector3 fwd = Flat(pNow - pOff), across = Vector3.Cross(Vector3.up, fwd) * chirality;
            // Hover is the target's height above ground less 4*S, floored at 1.5*S: with S=1, a
            // target 10 up gives 6, and one 3 up gives 1.5.
            float hover = Mathf.Max(1.5f * S, pNow.y - GroundAt(pNow) - 4 * S);
            Vector3 fixP = new Vector3(pNow.x, GroundAt(pNow) + hover, pNow.z);
            // The exit point lies past fixP by the reach plus a random 26–36*S, is offset 10*S
            // sideways, and is then set 2.5*S above the ground.
            Vector3 intake = Past(pOff, fixP, pReach + Random.Range(26, 36f) * S) + across * (10 * S);
            intake.y = GroundAt(intake) + 2.5f * S;
            // The climb point is 35% of the flat distance toward the target, 14*S sideways and 3*S
            // up.
            Vector3 launchP = pOff + fwd * (Hydra.Flat(pNow, pOff) * .35f) + across * (14 * S) + Vector3.up * (3 * S);
            Vector3 flyby = fixP - fwd * (pReach + 10 * S) + across * (4 * S);
            // Flight time grows with distance to the exit point over 130*S, clamped to .32–.85:
            // 65*S away gives .5, and 20*S gives .154, raised to .32.
            float slash = Mathf.Clamp((intake - pOff).magnitude / (130 * S), .32f, .85f);

            Launch(pOff, fwd);
            bool cut = false;
            // Emptied here so the pass starts with no entries left from an earlier use.
            ultStruck.Clear();
            int arm = chirality > 0 ? 0 : 1;
            // One slash on the pass, with the arm on the side he swings out to.
            var strike = new SlashStrike { owner = this, t = t, arm = arm, gt = pReach, dir = fwd, cut = cut };
            yield return Fly(pOff, launchP, flyby, intake, slash, t, false, strike.Strike);
            StopTrails();
            yield return Brake(.18f, t);
        }

        private IEnumerator Swap(bool toSaw)
        {
            // The cue plays before the sawSkin check, so it sounds even when no swap follows.
            if (toSaw) calls.Play(KaijuCue.GiganSaw, C, 1, .9f);
            // Without a saw skin the move ends at once, leaving lastSwap and headBusy unchanged.
            if (sawSkin == null) yield break;
            lastSwap = Time.time;
            headBusy = true;
            SwapCleanup();
            var olds = swapOld; var news = swapNew;
            try
            {
                for (int x = 0; x < 2; x++)
                {
                    // Arm 0 uses wrist bone 9 and arm 1 uses ForearmR; blade pieces come from skin
                    // parts 110+x (5 pieces), saw pieces from sawSkin parts 112+x (7 pieces).
                    int wrist = x == 0 ? 9 : ForearmR;
                    // When blade goes to saw it's the blade that comes off, and vice versa.
                    if (toSaw ? !bladeGone[x] : !sawGone[x])
                        olds.AddRange(toSaw ? Fragments(skin, 110 + x, wrist, 5) : Fragments(sawSkin, 112 + x, wrist, 7));
                    // A part already marked gone on that arm adds no fragments, to either list.
                    if (toSaw ? !sawGone[x] : !bladeGone[x])
                        news.AddRange(toSaw ? Fragments(sawSkin, 112 + x, wrist, 7) : Fragments(skin, 110 + x, wrist, 5));
                }
                // New pieces stay hidden while the old ones are presented and scattered.
                foreach (var f in news) f.t.gameObject.SetActive(false);
                assembling = true;
                // The blades are presented, the old pieces fly out and gather at the wrists, the
                // new ones fly out from there and lock home; then he grinds the new edges.
                var bs = new BladeSwap { owner = this, olds = olds, news = news };
                yield return Over(.4f, bs.Present);
                yield return Over(.7f, bs.Scatter);
                Gigan.KillFrags(olds);
                sawOut = toSaw;
                // New pieces reappear at 15% scale at wrist height, and Assemble then carries them
                // into place over .9s.
                for (int k = 0; k < news.Count; k++)
                {
                    news[k].t.gameObject.SetActive(true);
                    news[k].t.localScale = Vector3.one * .15f;
                    news[k].t.localPosition = new Vector3(0, Wrist, 0);
                }
                // Each new piece sparks once as it locks home.
                var lk = new BladeSwapLock { swap = bs, locked = new bool[news.Count] };
                yield return Over(.9f, lk.Assemble);
            }
            finally { Gigan.KillFrags(olds); Gigan.KillFrags(news); assembling = false; }
            // sawSince is stamped only when changing to the saw.
            if (toSaw) sawSince = Time.time;
            striking = true;
            var grind = new BladeSwap { owner = this, olds = olds, news = news };
            yield return Over(.5f, grind.Grind);
            striking = false;
            laughK = 0;
        }

        /// <summary>kind 4 swings both hands.</summary>
        private IEnumerator Swipe(UnitRef t, int side, int kind, bool last)
        {
            calls.Play(KaijuCue.SwordSwing, C, .25f, .9f);
            calls.Play(KaijuCue.GiganGrunt, C, 2.2f, .8f);
            float sg = side == 0 ? -1 : 1;
            bool both = kind == 4;
            float a0 = 0, a1 = 0, h0 = 0, h1 = 0, r0 = 4.5f, r1 = 6.5f;
            // Each kind sets start and end angles, heights and radii; only kind 4 ignores the side
            // sign. Kind 0 on side 1 sweeps from 105° to −70°. Any kind outside 0–4 keeps angles
            // and heights at 0 and radii 4.5 and 6.5.
            switch (kind)
            {
                case 0: a0 = sg * 105; a1 = -sg * 70; h0 = .4f; h1 = -.2f; break;
                case 1: a0 = sg * 75; a1 = -sg * 45; h0 = 3.4f; h1 = -2.8f; break;
                case 2: a0 = sg * 60; a1 = -sg * 35; h0 = -3; h1 = 3.2f; break;
                case 3: a0 = sg * 25; a1 = sg * 4; h0 = .6f; h1 = .4f; r0 = 1.6f; r1 = 8.2f; break;
                case 4: a0 = -40; a1 = 95; h0 = 1.2f; h1 = .4f; r0 = 3.5f; r1 = 6.5f; break;
            }
            struck.Clear();
            // A low target is a present unit that is not a titan; lowK is −Low/6 clamped to 0–1,
            // so Low −3 gives .5 and any positive Low gives 0.
            bool low = t.unit != null && !IsTitan(t);
            float lowK = low ? Mathf.Clamp01(-Low(t) / 6f) : 0;
            if (low)
            {
                // Against a low target the end radius follows its flat distance in units of S plus
                // .5, clamped to 3.5–8: 5*S away gives 5.5.
                r1 = Mathf.Clamp(Hydra.Flat(t.Center, C) / S + .5f, 3.5f, 8);
                if (kind == 2) { h0 = 3; h1 = -2f; }
            }
            int off = 1 - side;
            // Wind the blade back, swing it through, and let the arm come down: the swing's state.
            var sw = new SwipeState { owner = this, t = t, side = side, off = off, both = both, kind = kind, last = last, sg = sg,
                a0 = a0, a1 = a1, h0 = h0, h1 = h1, r0 = r0, r1 = r1, low = low, lowK = lowK };
            yield return Over(Dur(.24f), sw.Windup);
            striking = true;
            // The parry window opens as the swing starts and lasts a Dur-scaled .4s.
            parryUntil = Time.time + Dur(.4f);
            TrailOn(side);
            if (both) TrailOn(1 - side);
            Fx.Star(BladeTip(side), 2f * S, Color.white, .08f);
            // Kind 3 swings in .11 instead of .14, and the saw makes every swing 1.6 times slower.
            yield return Over(Dur(kind == 3 ? .11f : .14f) * (sawOut ? 1.6f : 1), sw.Swing);
            yield return Over(Dur(last ? .36f : .12f), sw.Recover);
            // Blood drips only after the last swing of a one-handed blade swipe.
            if (last && !both && !sawOut)
                Fx3D.Sparks(BladeTip(side), Vector3.down, 3, 4, GiPal.Blood, GiPal.BloodDark, .04f);
            if (!both) { if (trail[side] != null) { trail[side].Release(); trail[side] = null; } }
            striking = false;
        }

        private IEnumerator TailGrapple(UnitRef t)
        {
            // The grapple is stamped and the head marked busy before Combat.May is checked, so a
            // refused grapple still counts.
            lastGrapple = Time.time;
            headBusy = true;
            if (!Combat.May(t)) yield break;
            Combat.Bind(t, Combat.Kind.Wrestle);
            float chir = Random.value < .5f ? -1 : 1;
            Vector3 against = Flat(Foot(t) - pos);
            // The tail's side yaw is the bearing to the foe's foot turned 120° toward the chosen
            // side.
            float yaw0 = yaw, yawSide = Mathf.Atan2(against.x, against.z) * Mathf.Rad2Deg + chir * 120;
            // The tail coils round a limb, tugs, then swings the foe over or is dragged in.
            var grip = new TailGripMove { self = this, t = t, yaw0 = yaw0, yawSide = yawSide, side = chir };
            yield return Over(.4f, grip.Coil);
            // If the foe is gone or dead after coiling, the grip weight resets and the move ends.
            if (t.unit == null || t.Dead) { tailGripK = 0; yield break; }

            var limb = LimbOf(t, chir);
            Fx3D.Sparks(limb, Vector3.up, 8, 8, Color.white, GiPal.CrimsonHot, .04f);
            Smack(limb, -against, 0.8f, t);

            // Both the contest and its outcome are settled before the tug, which only animates
            // them; any bid is withdrawn afterward.
            bool bid = Bid(t);
            bool won = Wins(t);
            grip.bid = bid; grip.pull = 0f;
            yield return Over(1.3f, grip.Tug);
            if (bid) Unbid(t);
            if (t.unit == null || t.Dead) { tailGripK = 0; yield break; }

            if (won)
            {
                KaijuMusic.Moment(u, false);
                bool held0 = Take(t);
                Vector3 c0 = Gigan.Aim(t), pivot = pos;
                // The throw arcs the foe about Gigan's position, starting at its current bearing
                // and radius and sweeping 160° against the chosen side.
                float yawA = yaw, r0 = Hydra.Flat(c0, pivot), a0 = Mathf.Atan2(c0.x - pivot.x, c0.z - pivot.z) * Mathf.Rad2Deg,
                      swing = -chir * 160;
                var over = new TailSwingMove { grip = grip, yawA = yawA, swing = swing, a0 = a0, pivot = pivot, r0 = r0, c0 = c0, held0 = held0, landAt = pivot };
                yield return Over(.7f, over.Swing);
                // Swing updates landAt, so it is read only after the swing finishes.
                Vector3 landAt = over.landAt;
                Vector3 ground = OnGround(landAt);
                Thud(ground, 3.6f);
                Fx3D.DustBlast(ground, 8 * S * Titans.Smoke);
                Fx.Debris(ground + Vector3.up, 16, 14);
                ScreenFx.Impact(ground, Element.Steel, 1.2f, true, null, .8f);
                Share(t, .15f);
                // A held foe is let go with six times the flat direction from pivot to landing;
                // otherwise it is floored, pushed away from Gigan.
                if (held0)
                    Let(t, Gigan.Flat(landAt - pivot) * 6, true);
                else
                    Floor(t, Gigan.Flat(Gigan.Foot(t) - pos), 8f);
                // The tail lets go.
                yield return Over(.4f, grip.Release);
                tailGripK = 0;
                yield return Laugh(.9f, ground);
                yield break;
            }

            // Losing, Gigan is pulled to a point short of the foe's foot by its girth plus 4*S,
            // along the line from Gigan.
            Vector3 dragTo = Gigan.Foot(t) - Gigan.Flat(Gigan.Foot(t) - pos) * (KaijuOps.Girth(t) + 4 * S);
            Vector3 from = pos;
            // The stronger one drags him in by the tail.
            grip.from = from; grip.dragTo = dragTo;
            yield return Over(.5f, grip.Drag);
            tailGripK = 0;
            if (t.unit == null || t.Dead) yield break;
            // After the drag he is knocked away from the foe, loses share, is thrown 14*S back and
            // goes down.
            var away = Gigan.Flat(pos - Gigan.Foot(t));
            Smack(C, away, 2, null);
            ScreenFx.Impact(C, Element.Steel, 1.2f, true, null, .8f);
            LoseShare(.15f);
            yield return Thrown(pos + away * (14 * S), 4 * S, .5f, Gigan.Aim(t));
            yield return Down(away, .9f);
        }
    }
}
