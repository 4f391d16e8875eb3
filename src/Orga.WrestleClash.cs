/*
 * Runs one wrestling clash as a coroutine: close in on the locked target, play a short meeting,
 * strain for 2.8 s, finish, then settle the win or loss. Each frame the pose is set through shared
 * fields (lean, crouch, armAim, armW, headLook, jawWant) while WrestleRunOther moves the other
 * side. StillLocked is checked after the approach and after the strain, and losing the lock at
 * either point calls WrestleRelease and ends early. Bio and sgod targets hand the ending to
 * AnswerEnd.
 */
using UnityEngine;

namespace FennoVio {
    internal partial class Orga : MonoBehaviour, IKaiju, IBeamEvader, IClashRole, IClashSwatter {
        private System.Collections.IEnumerator WrestleClash(UnitRef t) {
            // Stamped before WrestleBegin, so an attempt it refuses still updates lastWrestle.
            lastWrestle = Time.time;
            if (!WrestleBegin(t)) yield break;
            striking = true;
            float oS = t.beast != null ? t.beast.Scale
                     : t.levi != null ? t.levi.Scale
                     : t.mech != null ? t.mech.Scale : 1f;
            // Stop distance: targets with a WrestleGap add their own margin, and others use both
            // sizes. For example, S = 1 and a target of scale 2 give 4.8 + 7.2 = 12, so the
            // approach stops once the flat distance is within 13.5.
            float meet = t.bio != null ? t.bio.WrestleGap + 2.0f * S
                       : t.sgod != null ? t.sgod.WrestleGap + 3.5f * S
                       : t.dest != null ? t.dest.WrestleGap + 3.0f * S
                       : 4.8f * S + 3.6f * oS;
            headBusy = true;
            float el = 0f;
            Vector3 line = fwd;
            // The approach ends after 2.6 s, when the lock is lost, or on reaching meet plus 1.5
            // S.
            while (el < 2.6f && StillLocked(t) && Hydra.Flat(Foot(t), pos) > meet + 1.5f * S) {
                float dt = Time.deltaTime;
                el += dt;
                TurnTo(Foot(t), 200f, dt);
                line = Foot(t) - pos; line.y = 0f;
                line = line.sqrMagnitude > 1e-4f ? line.normalized : fwd;
                float d = Hydra.Flat(Foot(t), pos);
                // k rises from 0 at 14 S beyond meet to 1 at meet (7 S beyond gives 0.5) and
                // scales the reach, lean, crouch and jaw.
                float k = Mathf.Clamp01(1f - (d - meet) / (14f * S));
                // Speed grows by 8 per second from 5.5 and caps at 12 after about 0.81 s.
                MoveBy(line * (Mathf.Min(12f, 5.5f + 8f * el) * S * dt), false);
                lean = 20f + 14f * k; crouch = 0.4f + 0.3f * k;
                for (int i = 0; i < 2; i++) {
                    float sd = i == 0 ? -1f : 1f;
                    armAim[i] = C + (fwd * (3.8f * k) + right * (sd * 2f) + Vector3.up * 0.6f) * S;
                    armW[i] = k;
                }
                headLook = Aim(t); jawWant = k;
                WrestleRunOther(t, el, k, dt);
                yield return null;
            }
            if (!StillLocked(t)) { WrestleRelease(t); yield break; }
            // meeting: something starts to give
            yield return Over(0.25f, (tt, _) => {
                // Smoothstep of tt, so the push eases in and out; the sine below adds an 8%
                // tremble to the reach.
                float k = tt * tt * (3f - 2f * tt);
                for (int i = 0; i < 2; i++) {
                    Vector3 fSh = fwd * (3.8f + 1.4f * k), rSh = right * ((i == 0 ? -1f : 1f) * 2f);
                    armAim[i] = C + (fSh * (1f + 0.08f * Mathf.Sin(tt * 26f)) + rSh + Vector3.up * 0.6f) * S;
                    armW[i] = Mathf.Max(k, 0.65f);
                }
                twist = 0f; lean = 20f + 12f * k; crouch = 0.85f - 0.5f * k; jawWant = 1f;
                WrestleRunOther(t, 2.6f + tt * 0.3f, 1f + k, Time.deltaTime);
            });
            Vector3 meet2 = (C + Aim(t)) * 0.5f;
            Fx.Clash(meet2, line, true);
            Sfx.GrappleMeet(meet2, u, t);
            Fx.Ring(meet2, Fx.Rot(line, Vector3.up), 1f * S, 16f * S, 0.35f,
                    Pal.A(Color.white, 0.7f), true);
            Thud(meet2, 2.5f); ScreenFx.Hitstop(0.14f, 0.05f);
            // The outcome is fixed here, before the strain plays, and handed to the scope.
            bool win = Wins(t);
            // The strain rocks the pair back and forth, drifting to the winner, then the winner
            // drives through.
            var ws = new WrestleScope { orga = this, t = t, meet = meet, line = line, win = win, push = 0f, stompT = 0.4f };
            yield return Over(2.8f, ws.Strain);
            if (!StillLocked(t)) { WrestleRelease(t); yield break; }
            ws.way = win ? 1f : -1f;
            yield return Over(0.4f, ws.Finish);
            // These targets finish through AnswerEnd and skip the release and outcome code below.
            if (t.bio != null || t.sgod != null) {
                yield return AnswerEnd(t, line, win);
                yield break;
            }
            WrestleRelease(t); twist = 0f; roll = 0f;
            ScreenFx.Hitstop(0.1f, 0.05f);
            if (win && t.dest != null) {
                Smack(Aim(t), line, 2f); t.dest.WrestleStruck(C, u);
                yield return Roar(1.1f, Aim(t));
                yield break;
            }
            if (win) {
                Share(t, 0.12f); Smack(Aim(t), line, 2f); Floor(t, line, 5f); yield return Roar(1.1f, Aim(t));
            } else {
                LoseShare(0.12f); Smack(C, -line, 2f); striking = false;
                if (t.dest != null) t.dest.WrestleWon(C);
                yield return Down(-line, 1.4f);
            }
        }
    }
}
