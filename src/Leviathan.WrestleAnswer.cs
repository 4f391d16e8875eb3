/*
 * Runs one grapple answer as a coroutine, frame by frame: a target that declines the wrestle gets
 * a charge instead; otherwise the body walks in to the meet distance, clashes, struggles and
 * shoves, then branches on the outcome. Each timed phase is a nested enumerator pumped with
 * MoveNext and one yield per frame. A TitanWrestle object carries meet, line, win and the other
 * fields its phase methods read across the stages. Once set, headBusy is cleared on every exit
 * path, and the target's WrestleEnd is called on each path after the approach.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Leviathan
    {
private IEnumerator WrestleAnswer(UnitRef t)
        {
            IEnumerator step;
            // Stamped before the branch, so a declined wrestle that turns into a charge also
            // counts as a charge.
            lastCharge = Time.time;
            // A target with neither bio nor sgod counts as a refusal; past this point t.sgod is
            // read only when t.bio is null, and then it is non-null and has accepted.
            if (!(t.bio != null ? t.bio.WrestleBy() : t.sgod != null && t.sgod.WrestleBy()))
            {
                step = RampantCharge(t);
                while (step.MoveNext()) yield return null;
                yield break;
            }
            // The meet distance adds 2*S to a beast's own wrestle gap and 3.5*S to a god's.
            float meet = t.bio != null ? t.bio.WrestleGap + 2f*S : t.sgod.WrestleGap + 3.5f*S;
            headBusy = true;
            float spent = 0f;
            // Seeded with fwd so the clash still has a direction if the approach loop runs zero
            // frames.
            Vector3 line = fwd;
            // The approach stops on the first of three limits: 2.6 seconds spent, the answer no
            // longer held, or within 1.5*S of the meet distance. Running out of time still goes on
            // to the clash from wherever it stands.
            while (spent < 2.6f && AnswerHeld(t) && Hydra.Flat(Foot(t), pos) > meet + 1.5f*S)
            {
                float dt = Time.deltaTime;
                spent += dt;
                TurnTo(Foot(t), 200f, dt);
                line = Foot(t) - pos; line.y = 0f;
                // A target almost straight below gives a near-zero flat vector, so the current
                // facing is kept rather than normalizing it.
                line = line.sqrMagnitude > 1e-4f ? line.normalized : fwd;
                MoveBy(line * (14f*S*dt), false);
                // Closeness ramps from 0 at 14*S beyond the meet distance up to 1 at the meet
                // itself: at meet + 7*S it is 1 - 7/14 = 0.5. Because the loop stops at meet +
                // 1.5*S, the value sent to the target inside it peaks near 1 - 1.5/14 ≈ 0.89.
                float halve = Mathf.Clamp01(1f - (Hydra.Flat(Foot(t), pos) - meet) / (14f*S));
                if (t.bio != null) t.bio.WrestleRun(pos, halve, dt);
                else t.sgod.WrestleRun(pos, halve, dt);
                crouch = 0.4f; headAim = NeckBase + fwd*2.2f*S - Vector3.up*0.6f*S;
                headLook = Aim(t);
                if (UnityEngine.Random.value < 0.4f) Wake(14f*S);
                yield return null;
            }
            if (!AnswerHeld(t))
            {
                // He wriggled free.
                if (t.bio != null) t.bio.WrestleEnd();
                else if (t.sgod != null) t.sgod.WrestleEnd();
                headBusy = false;
                yield break;
            }
            // Shoulder to shoulder.
            var wrestle = new TitanWrestle { owner = this, t = t, meet = meet, line = line };
            step = Over(0.3f, wrestle.Close);
            while (step.MoveNext()) yield return null;
            Vector3 clp = chestP + line*2.4f*S;
            Fx.Clash(clp, line, true);
            Sfx.GrappleMeet(clp, u, t);
            Fx.Ring(clp, Fx.Rot(line, Vector3.up), 1f*S, 16f*S,
                0.35f, Pal.A(Color.white, 0.7f));
            Thud(clp, 2.5f);
            ScreenFx.Hitstop(0.14f, 0.05f);

            // The outcome is settled here, before the struggle plays, so the struggle and shove
            // only animate a result already chosen.
            bool win = Wins(t);
            wrestle.win = win;
            wrestle.push = 0f;
            wrestle.stompT = 0.4f;
            step = Over(2.6f, wrestle.Struggle);
            while (step.MoveNext()) yield return null;
            // +1 on a win and -1 on a loss sets which way the shove drives.
            wrestle.way = win ? 1f : -1f;
            step = Over(0.4f, wrestle.Shove);
            while (step.MoveNext()) yield return null;
            ScreenFx.Hitstop(0.1f, 0.05f);

            if (!win) {
                if (t.bio != null) {
                    t.bio.WrestleEnd();
                    t.bio.WrestleWon(-line);
                } else if (t.sgod != null) {
                    t.sgod.WrestleEnd();
                    t.sgod.WrestleWon(chestP);
                }
                armW[0] = armW[1] = 0f;
                twist = 0f;
                headBusy = false;
                LoseShare(0.12f);
                Struck(chestP, -line, 2f);
                // The fall side is a coin flip between -1 and +1.
                step = Down(UnityEngine.Random.value < 0.5f ? -1f : 1f);
                while (step.MoveNext()) yield return null;
                yield break;
            }

            // SHE won.
            if (t.bio != null)
            {
                // A beast: her hand closes over his neck and holds him.
                var grip = chestP + line*2.4f*S + Vector3.up*0.6f*S;
                // TearOff fires WrestleTorn exactly once, halfway through the grip; if the grip is
                // cut short it fires right after.
                var tear = new TearOff { grip = grip, wrestle = wrestle };
                step = Over(0.55f, tear.Tear);
                while (step.MoveNext()) yield return null;
                if (!tear.torn) t.bio.WrestleTorn(grip, u);
                Share(t, 0.12f);
            }
            else if (t.sgod != null)
            {
                // A god: close in while it is still held, then strike.
                float gap = 3.6f*S + KaijuOps.Girth(t);
                float was = 0f;
                // The close-in stops after 1.3 seconds, once the god is no longer wrestled, or
                // within the girth-based gap, whichever comes first.
                while (was < 1.3f && t.sgod.Wrestled && Hydra.Flat(Foot(t), pos) > gap)
                {
                    float dt = Time.deltaTime;
                    was += dt;
                    TurnTo(Foot(t), 300f, dt);
                    Vector3 ln = Foot(t) - pos; ln.y = 0f;
                    ln = ln.sqrMagnitude > 1e-4f ? ln.normalized : fwd;
                    MoveBy(ln * (17f*S*dt), false);
                    // Called on every frame of the close-in, not once.
                    t.sgod.WrestleBreak(chestP);
                    rear = 0f; crouch = 0.6f;
                    armW[0] = armW[1] = 0f;
                    headAim = NeckBase + fwd*2.4f*S - Vector3.up*0.9f*S;
                    headLook = Aim(t); jawWant = 1f;
                    if (UnityEngine.Random.value < 0.5f) Wake(17f*S);
                    yield return null;
                }
                var to = (t.unit != null && !t.Dead) ? Aim(t)
                       : chestP + fwd*5f*S;            // she fell clear
                Fx.Clash(to, fwd, true);
                Thud(to, 3f);
                t.sgod.WrestleStruck(chestP, u);
                step = Over(0.25f, wrestle.Sway);
                while (step.MoveNext()) yield return null;
            }

            if (t.bio != null) t.bio.WrestleEnd();
            else if (t.sgod != null) t.sgod.WrestleEnd();
            armW[0] = armW[1] = 0f;
            twist = 0f;
            headBusy = false;
            // The jaw is closed and he rears back before the bellow.
            jawWant = 0f;
            step = Over(0.4f, wrestle.Rear);
            while (step.MoveNext()) yield return null;
            Bellow(1f);
            step = Over(1f, wrestle.Roar);
            while (step.MoveNext()) yield return null;
        }
    }
}
