using UnityEngine;

namespace FennoVio {
    internal partial class Orga : MonoBehaviour, IKaiju, IBeamEvader, IClashRole, IClashSwatter {
        private System.Collections.IEnumerator WrestleClash(UnitRef t) {
            // Stamped before the begin check, so a start that is refused still counts as the
            // latest wrestle.
            lastWrestle = Time.time;
            if (!WrestleBegin(t)) yield break;
            striking = true;
            // The other side's scale, or 1 when it is none of beast, levi or mech.
            float oS = t.beast != null ? t.beast.Scale
                     : t.levi != null ? t.levi.Scale
                     : t.mech != null ? t.mech.Scale : 1f;
            // Contact distance. Targets with their own wrestle gap add a margin in units of S;
            // otherwise both sizes count, e.g. S = 1 and oS = 1 give 8.4.
            float meet = t.bio != null ? t.bio.WrestleGap + 2.0f * S
                       : t.sgod != null ? t.sgod.WrestleGap + 3.5f * S
                       : t.dest != null ? t.dest.WrestleGap + 3.0f * S
                       : 4.8f * S + 3.6f * oS;
            headBusy = true;
            float el = 0f;
            Vector3 line = fwd;
            // Closes in for at most 2.6 s, and stops early once within meet + 1.5*S (9.9 for the
            // numbers above) or if the lock drops.
            while (el < 2.6f && StillLocked(t) && Hydra.Flat(Foot(t), pos) > meet + 1.5f * S) {
                float dt = Time.deltaTime;
                el += dt;
                TurnTo(Foot(t), 200f, dt);
                line = Foot(t) - pos; line.y = 0f;
                // Standing on the target leaves no flat direction, so it keeps facing forward.
                line = line.sqrMagnitude > 1e-4f ? line.normalized : fwd;
                float d = Hydra.Flat(Foot(t), pos);
                // 0 at 14*S beyond meet, 1 at meet; with S = 1, seven units out gives 0.5.
                float k = Mathf.Clamp01(1f - (d - meet) / (14f * S));
                // Speed 5.5 + 8*el per S, capped at 12 after about 0.81 s.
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
            // The loop may have ended because the lock dropped rather than because contact was
            // reached.
            if (!StillLocked(t)) { WrestleRelease(t); yield break; }
            // meeting: something starts to give
            yield return Over(0.25f, (tt, _) => {
                // Smoothstep, so the lunge eases in and out.
                float k = tt * tt * (3f - 2f * tt);
                for (int i = 0; i < 2; i++) {
                    Vector3 fSh = fwd * (3.8f + 1.4f * k), rSh = right * ((i == 0 ? -1f : 1f) * 2f);
                    armAim[i] = C + (fSh * (1f + 0.08f * Mathf.Sin(tt * 26f)) + rSh + Vector3.up * 0.6f) * S;
                    // The arms keep at least 0.65 weight, so the grip does not go slack at the
                    // start.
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
            // The outcome is settled once, at contact. stompT starts at 0.4, so the first stomp
            // comes 0.05 s in.
            bool win = Wins(t); float push = 0f, stompT = 0.4f;
            yield return Over(2.8f, (tt, dt) => {
                Tick(dt);
                // winner plants and drives forward; loser braced under the weight
                push = Mathf.MoveTowards(push, win ? 1f : -1f, dt * 0.45f);
                twist = 0f; roll = 0f; stompT += dt;
                jawWant = 1f;
                float k = Mathf.Clamp01(Mathf.Abs(push));
                for (int i = 0; i < 2; i++) {
                    // At push +1 the arms reach 6.6 forward and close to 1.7 apart; at -1 they
                    // fold to 2.2 and open to 2.3.
                    Vector3 fSh = fwd * (4.4f + 2.2f * push), rSh = right * ((i == 0 ? -1f : 1f) * (2f - 0.3f * push));
                    armAim[i] = C + (fSh * (1f + 0.1f * Mathf.Sin(tt * 22f)) + rSh + Vector3.up * 0.6f) * S;
                    armW[i] = Mathf.Max(k, 0.7f);
                }
                if (win) {
                    float k2 = Mathf.Min(1f, tt / 2.0f);
                    crouch = 0.5f - 0.4f * k2; lean = 20f + 10f * k2;
                    // One stomp every 0.45 s; between stomps the feet stay where they are.
                    bool sf = stompT > 0.45f;
                    if (sf) stompT = 0f;
                    for (int i = 0; i < 2; i++) {
                        if (!sf) { footTargetL[i] = footL[i]; continue; }
                        Vector3 p = C + fwd * 3.2f + right * ((i == 0 ? -1f : 1f) * 1.4f) - Vector3.up * (gear.CsLeg[i] + 0.05f);
                        footTargetL[i] = Utility.RaycastLocation(p, new Vector3(0, -1, 0),
                            new Vector3(0, 1, 0), 1.4f * S, LayerManager.Instance.barrierLayer);
                    }
                    if (sf) Fx.SmashPuff(powerArm.position + fwd * (8.88f * S), Vector3.up, 1.1f * S, 1f * S);
                } else {
                    float k2 = Mathf.Min(1f, tt / 1.5f);
                    crouch = 0.5f + 0.35f * k2; lean = 20f + 10f * k2;
                }
                // The other side gets the size of the shove, not its sign.
                WrestleQuarter(t, 2.6f + tt * 0.3f, Mathf.Abs(push), dt);
            });
            // The hold is long, so the lock is checked again before anything is decided.
            if (!StillLocked(t)) { WrestleRelease(t); yield break; }
            way = win ? 1f : -1f;
            yield return Over(0.4f, (tt, _) => { Tick(Time.deltaTime); WrestleQuarter(t, 2.9f, 1f, Time.deltaTime); });
            // These targets end the exchange through AnswerEnd, skipping the release and outcomes
            // below.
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
                Share(t); Smack(Aim(t), line, 2f); Floor(t, line, 5f); yield return Roar(1.1f, Aim(t));
            } else {
                // Only the losing branch clears striking.
                LoseShare(); Smack(C, -line, 2f); striking = false;
                if (t.dest != null) t.dest.WrestleWon(C);
                yield return Down(-line, 1.4f);
            }
        }
    }
}
