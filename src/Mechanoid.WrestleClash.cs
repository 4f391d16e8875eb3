/*
 * Runs a grappling clash against a rival as a coroutine: an approach that closes the distance, a
 * short grip, an impact burst, a long straining hold, a final heave and then an outcome. The win
 * is decided once, right after the impact, and the later phases only play it out. Each timed phase
 * is an Over enumerator built with a WrestleLock callback and advanced once per frame. StillLocked
 * is checked between phases, so a broken lock releases early.
 */
using System.Collections;
using UnityEngine;

namespace FennoVio
{
    internal partial class Mechanoid : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        private IEnumerator WrestleClash(UnitRef t)
        {
            // lastWrestle is stamped before WrestleBegin, so a refused attempt still counts as the
            // latest wrestle time.
            lastWrestle = Time.time;
            if (!WrestleBegin(t))
            {
                yield break;
            }
            float scale = TitanScale(t);
            // Contact distance depends on which rival field is set, checked in the order bio,
            // sgod, dest. With none set it comes from size: S = 1 and scale = 1 give 4.2 + 3.6 =
            // 7.8, so the approach can stop within 9.3.
            float meet = t.bio != null ? t.bio.WrestleGap + 2f * S
                : t.sgod != null ? t.sgod.WrestleGap + 3f * S
                : t.dest != null ? t.dest.WrestleGap + 2.5f * S
                : 4.2f * S + 3.6f * scale;
            headBusy = true;
            float elapsed = 0f;
            Vector3 line = fwd;

            // The approach lasts at most 2.4 s and ends early once the flat distance reaches meet
            // + 1.5·S or the lock is lost.
            while (elapsed < 2.4f && StillLocked(t) && Hydra.Flat(Foot(t), pos) > meet + 1.5f * S)
            {
                float dt = Time.deltaTime;
                elapsed += dt;
                TurnTo(Foot(t), 220f, dt);
                line = Foot(t) - pos;
                line.y = 0f;
                // Falls back to fwd when the flat offset is nearly zero, so a near-zero vector is
                // never normalized. line outlives the loop and becomes the axis of every later
                // phase.
                line = line.sqrMagnitude > 0.0001f ? line.normalized : fwd;
                float dist = Hydra.Flat(Foot(t), pos);
                // close goes from 0 at meet + 14·S away to 1 at meet, clamped outside that range.
                // It drives the lean, crouch, arm reach and mouth.
                float close = Mathf.Clamp01(1f - (dist - meet) / (14f * S));
                // Speed ramps as 6 + 9·elapsed and caps at 13 from about 0.78 s, scaled by S and
                // dt.
                MoveBy(line * (Mathf.Min(13f, 6f + 9f * elapsed) * S * dt), false);
                quad = berserk ? 1f - Fx.SS(0.55f, 0.9f, close) : 0f;
                lean = 14f + 12f * close;
                crouch = 0.3f + 0.3f * close;
                for (int h = 0; h < 2; h++)
                {
                    // Hand 0 sits on the left (-1) and hand 1 on the right, 1.7·S out from chest.
                    // Forward reach grows to 3.4·S as close nears 1, and an arm failing ArmOk gets
                    // weight 0.
                    float side = h == 0 ? -1f : 1f;
                    armAim[h] = chest + (fwd * (3.4f * close) + right * (side * 1.7f) + Vector3.up * 0.6f) * S;
                    armW[h] = ArmOk(h) ? close : 0f;
                }
                headLook = Aim(t);
                mouthOpen = berserk ? close : 0f;
                WrestleRunOther(t, elapsed, close, dt);
                Rush(fwd, 6f);
                yield return null;
            }

            // Only a lost lock bails here; an approach that timed out still takes the grip from
            // wherever it stopped.
            if (!StillLocked(t))
            {
                WrestleRelease(t);
                headBusy = false;
                yield break;
            }

            // The grip is taken: both sides locked, not yet straining.
            IEnumerator run = Over(0.25f, (k, dt) => WrestleLock(t, line, 0f));
            while (run.MoveNext())
            {
                yield return null;
            }

            Vector3 mid = (chest + Aim(t)) * 0.5f;
            Fx.Clash(mid, line, true);
            Fx.Ring(mid, Fx.Rot(line, Vector3.up), 1f * S, 16f * S, 0.35f, Pal.A(Color.white, 0.7f), true, true);
            Thud(mid, 2.5f);
            Sfx.MechSound(MechCue.Impact3, mid, 1f);
            Sfx.GrappleMeet(mid, u, t);
            ScreenFx.Hitstop(0.14f, 0.05f);
            if (berserk)
            {
                Sfx.MechSound(MechCue.BerserkRoar, mouthPos, 0.8f);
            }
            // The outcome is fixed here, before the hold, from Wins called with 0.
            bool win = Wins(t, 0f);

            // The hold: both sides locked and straining, the shake growing; the rival's pose call
            // keeps its wrestle alive through the hold.
            run = Over(2.6f, (k, dt) => WrestleLock(t, line, Mathf.Sin(Time.time * 34f) * (0.4f + 0.6f * k)));
            while (run.MoveNext())
            {
                yield return null;
            }

            if (!StillLocked(t))
            {
                WrestleRelease(t);
                armW[0] = 0f;
                armW[1] = 0f;
                headBusy = false;
                yield break;
            }

            // The last heave before the result.
            run = Over(0.4f, (k, dt) => WrestleLock(t, line, Mathf.Sin(Time.time * 34f)));
            while (run.MoveNext())
            {
                yield return null;
            }

            // bio and sgod rivals finish through AnswerEnd with the fixed outcome; every other
            // rival is released here and resolved below.
            if (t.bio != null || t.sgod != null)
            {
                run = AnswerEnd(t, line, win);
                while (run.MoveNext())
                {
                    yield return null;
                }
                yield break;
            }

            WrestleRelease(t);
            armW[0] = 0f;
            armW[1] = 0f;
            twist = 0f;
            roll = 0f;
            ScreenFx.Hitstop(0.1f, 0.05f);

            // A win against a dest rival hands the reaction to its WrestleStruck and skips the
            // victory pose.
            if (win && t.dest != null)
            {
                Struck(Aim(t), line, 2f);
                t.dest.WrestleStruck(chest, u);
                Sfx.MechSound(berserk ? MechCue.BerserkRoar : MechCue.Roar, mouthPos, 1f);
                headBusy = false;
                yield break;
            }

            if (win)
            {
                Share(t, 0.12f);
                Struck(Aim(t), line, 2f);
                Floor(t, line, 5f);
                Sfx.MechSound(berserk ? MechCue.BerserkRoar : MechCue.Roar, mouthPos, 1f);
                run = VictoryPose();
                while (run.MoveNext())
                {
                    yield return null;
                }
                headBusy = false;
                yield break;
            }

            // On a loss the body is struck back along -line, and headBusy is cleared before Down
            // runs. A dest rival is told it won.
            LoseShare(0.12f);
            Struck(chest, -line, 2f);
            headBusy = false;
            if (t.dest != null)
            {
                t.dest.WrestleWon(chest);
            }
            run = Down(-line, 1.4f, false);
            while (run.MoveNext())
            {
                yield return null;
            }
        }

        /// <summary>
        /// The explicit values pin each member to a fixed integer, so casts and stored numbers stay
        /// the same if members are reordered.
        /// </summary>
        private enum Gun
        {
            Idle = 0,
            Charging = 1,
            Firing = 2,
            Salvo = 3,
        }

        private enum Mode
        {
            Close = 0,
            Energy = 1,
        }
    }
}
