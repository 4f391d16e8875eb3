/*
 * Drives the leviathan's lunge bite as chained coroutines. Each phase is an Over(duration, (u, k)
 * => ...) step that eases shared pose fields such as headWant, jawWant, gul and roll toward
 * targets. Lunge rears, thrusts the mouth out and snaps, then picks one outcome: LungeTitan if a
 * titan is close enough, LungeSmall if Snatch filled mouthful, or a plain recovery. The outcome
 * coroutines are yielded from Lunge, so the whole bite runs as one sequence. lastLunge and
 * headBusy are set at the start, before any wait.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
namespace FennoVio {
internal partial class Leviathan {
        // ========================================================================
        // THE WHALE STANCE
        // ========================================================================

        IEnumerator Lunge(UnitRef t) {
            lastLunge = Time.time; headBusy = true;
            bool titan = IsTitan(t);
            // the whole stance: the head rears up, the wide mouth opens,
            // then the jaws clamp and the head drops
            yield return Over(0.45f, (u, k) => {
                headWant = Quaternion.Slerp(headWant, Quaternion.Euler(-24 * S, 12 * S, 0), k);
                hornUp = Mathf.Lerp(hornUp, 0.55f * S, k);
                earAng = Mathf.Lerp(earAng, 6f, k);
                // A titan gets a much narrower gape (0.12·S against 0.55·S).
                jawWant = Mathf.Lerp(jawWant, titan ? 0.12f * S : 0.55f * S, k);
                headCurve = Mathf.Lerp(headCurve, 0.3f, k);
            });
            sagRv -= 1.5f * S;
            // The thrust distance is the flat gap to the target's foot, minus a standoff of 6·S
            // for giants or 4.5·S otherwise, clamped to 0..7·S. With S=1 and a non-giant: a gap of
            // 10 gives 5.5, a gap of 15 gives 7, and a gap of 3 gives 0.
            float reach = Mathf.Min(Mathf.Max(0f, Hydra.Flat(Foot(t), pos) - (t.Giant ? 6f : 4.5f) * S), 7 * S);
            // The head position is captured before the thrust so that Streak can span the whole
            // travel.
            Vector3 gape = headPos;
            yield return Over(0.16f, (u, k) => {
                    gul = Mathf.Sin(u * Mathf.PI);
                    Send(MouthUp * (reach * k)); });
            Streak(gape, headPos, 1.4f * S);          // the jaws whip a wet afterimage lengthwise
            jawWant = 0f; jaw = 0.15f;                // jaws snap shut
            Fx.Star(Mouth(), 2.6f * S, Color.white, 0.1f);
            ScreenFx.Shake(0.8f, 0.25f);
            // The titan test is done after the snap, against the mouth's new position.
            if (titan && Reachable(t) && (Aim(t) - Mouth()).magnitude < (t.Giant ? 7 : 4.5f) * S) { yield return LungeTitan(t); yield break; }
            Snatch(9, 2.8f * S);                      // small folk strayed within the mouth
            if (mouthful.Count > 0) { yield return LungeSmall(); yield break; }
            yield return Over(0.5f, (u, k) => {
                headWant = Quaternion.Slerp(headWant, rest, k * 0.22f);
                jawWant = Mathf.Lerp(jawWant, 0f, k * 0.12f);
                hornUp = Mathf.Lerp(hornUp, 0f, k * 0.18f); });
        }

        IEnumerator LungeSmall() {
            float hu = MouthPool();
            // either the mouth heaves three times, hurting all it holds, and spits them out,
            // or it spits them aside and loses its share
            bool gag = UnityEngine.Random.value < Mathf.Clamp(0.5f + 0.6f * (hp - hu) / Mathf.Max(1f, hp + hu), 0.2f, 0.95f);
            yield return Over(0.6f, (u, k) => { gul = Mathf.PerlinNoise(u * 7f, seed) * 0.75f; });
            if (gag) {
                float[] aS = { -50f, 45f, 0f };
                for (int i = 0; i < 3; i++) {
                    float a0 = aS[i];
                    // Each heave lands at one of three headings, 6.5·S ahead: 50° to one side, 45°
                    // to the other, then straight on.
                    Vector3 g = OnGround(pos + Quaternion.Euler(0, a0, 0) * fwd * (6.5f * S));
                    yield return Over(0.22f, (u, k) => { Send(MouthUp * (42 * S * k)); });
                    yield return Over(0.12f, (u, k) => { Send(MouthUp * (42 * S * (1 - k))); });
                    Thud(g, 1.5f); sagFv -= 2f * S;
                    // Every held entry whose unit is non-null loses 10% of its MaxHealth per
                    // heave, so 30% over the three heaves.
                    for (int j = 0; j < mouthful.Count; j++) if (mouthful[j].unit != null) Hurt(mouthful[j], 0.1f * mouthful[j].MaxHealth, Vector3.zero);
                }
                yield return Over(0.18f, (u, k) => { gul = 0f; });
                jawWant = 0.8f; Spit(fwd * 26f + Vector3.up * 13f, 3f, true);
                yield return Over(0.5f, (u, k) => { jawWant = Mathf.Lerp(jawWant, 0f, k * 0.1f); });
            } else {
                // sd picks the spit side. The head later turns toward the opposite side through
                // -13·sd.
                float sd = UnityEngine.Random.value < 0.5f ? -1 : 1;
                jawWant = 1f; Struck(Mouth(), right * sd, 1.0f);
                Spit(right * (sd * 9) + fwd * 6 + Vector3.up * 7, 4f, false);
                LoseShare(0.15f);
                yield return Over(0.9f, (u, k) => { headWant = Quaternion.Slerp(headWant, Quaternion.Euler(0, -13 * sd, 0), k * 0.32f); });
            }
        }

        IEnumerator LungeTitan(UnitRef t) {
            // Seize is only tried when Wins is true, and Bid only when nothing was seized.
            bool wins = Wins(t), held = wins && Seize(t), bid = !held && Bid(t);
            float tick = 0;
            yield return Over(1.2f, (u, k) => {
                // dur only matters as the Tumor divisor, and that path needs held, so it is 3
                // there.
                float dur = held ? 3.0f : (wins ? 1.3f : 1.0f);
                // The u bands give a sequence of poses: yaw until 0.3, roll +30·S until 0.5, roll
                // -30·S until 0.84, then a slight pitch.
                if (u < 0.30f) headWant = Quaternion.Slerp(headWant, Quaternion.Euler(0, 18 * S, 0), k * 0.7f);
                else if (u < 0.5f) headWant = Quaternion.Slerp(headWant, Quaternion.Euler(0, 0, 30 * S), k);
                else if (u < 0.84f) headWant = Quaternion.Slerp(headWant, Quaternion.Euler(0, 0, -30 * S), k * 0.74f);
                else headWant = Quaternion.Slerp(headWant, Quaternion.Euler(-8, 0, 0), k * 0.3f);
                if (held && Beachlike(t) && u > 0.30f && u < 0.55f) {
                    tick += Time.deltaTime;
                    // The tick accumulator limits Tumor to about one call per 0.05 s, whatever the
                    // frame rate.
                    if (tick > 0.05f) { tick = 0f; Tumor(t, 6f * S / dur, 0.05f * t.MaxHealth); }
                }
                // When held, prize ramps from 0 to 1 by u = 0.25. It is 1 on a win without a hold
                // and 0 on a loss. The slide below reads it.
                prize = held ? Mathf.Min(1f, u * 4f) : (wins ? 1f : 0f);
            });
            twist = 0; weave = 0; roll = 0;
            if (held) {
                yield return Over(0.5f, (u, k) => {
                    headWant = Quaternion.Slerp(headWant, Quaternion.Euler(-24 * S, 12 * S, 0), k);
                    jawWant = Mathf.Lerp(jawWant, 0.3f, k); Clench(t, k); });
                Vector3 g0 = OnGround(pos + fwd * (7f * S)) + Vector3.up * S;
                yield return Over(0.16f, (u, k) => {
                        gul = Mathf.Sin(u * Mathf.PI);
                        Send(MouthUp * (k * 36f * S)); });
                Thud(Gullet(), 2.4f); ScreenFx.Hitstop(0.10f, 0.05f);
                Share(t, 0.12f);
                sagFv -= 3f * S;
                // cut is passed by ref, so ScalpAt can carry its state from frame to frame.
                float ang = 0, cut = 0;
                yield return Over(0.95f, (u, k) => {
                    headWant = Quaternion.Euler(0, 0, 42 * S * k) * Quaternion.Euler(-24 * S, 12 * S, 0);
                    // ang grows slightly faster than linearly, reaching 4.24 at u = 1.
                    ang = 4f * u + 0.24f * u * u; ScalpAt(t, ang, ref cut);
                    roll = Mathf.Sin(Time.time * 1.7f + seed) * 5f * S;
                    Clench(t, 1f);
                    // Unlike the banded Tumor call above, this one is scaled by deltaTime, so its
                    // total depends on elapsed time rather than the number of frames.
                    if (Beachlike(t)) Tumor(t, 1.2f * S * Time.deltaTime, 0.10f * t.MaxHealth * Time.deltaTime); });
                yield return Over(0.2f, (u, k) => {
                    headWant = Quaternion.Euler(0, 0, -30 * S * k) * headWant; });
                Share(t, 0.05f);
                Drop(t, Quaternion.Euler(0, 35f, 0) * fwd * 24f + Vector3.up * 11f, true);
                yield return Over(0.6f, (u, k) => { headWant = Quaternion.Slerp(headWant, rest, k * 0.1f); });
                yield break;
            }
            yield return Over(0.45f, (u, k) => { headWant = Quaternion.Slerp(headWant, Quaternion.Euler(-11 * S, 0, 0), k * 0.4f); });
            // The push-back direction is horizontal and points from the target to us. If the two
            // nearly coincide it falls back to -fwd.
            Vector3 away = pos - Foot(t); away.y = 0; away = away.sqrMagnitude > 1e-4f ? away.normalized : -fwd;
            Struck(Mouth(), away, 1.5f); LoseShare(0.2f);
            float moved = 0, trench = 0;
            yield return Over(0.9f, (u, k) => {
                // m reaches 1 at u = 0.7 and holds there, so the slide target stops growing for
                // the last 30%.
                float m = Mathf.Min(u, 0.7f) / 0.7f;
                float trg = prize > 0 ? (6.5f * S * m) : (2.7f * S * m);
                // the prize PURSUES: keep the gap constant as it slides, so it's never shaken off
                Vector3 chase = (Foot(t) - pos); chase.y = 0;
                // If the gap to the target is shorter than the desired spacing, 40% of the
                // shortfall is removed each frame by moving pos away. The gap therefore converges
                // instead of jumping.
                if (chase.sqrMagnitude > 1e-4f) { float need = (srtRef(t) + RARM * 0.6f + 5.5f * S + trg) - chase.magnitude;
                    if (need > 0) pos -= chase.normalized * need * 0.4f; }
                // DigTo receives the new target and the previous one (moved). trench counts the
                // frames on which it returned true.
                trench += DigTo(t, away, trg * 0.8f, moved, (prize > 0 ? 11f : 8f) * S) ? 1f : 0f;
                moved = trg;
                headWant = Quaternion.Slerp(headWant, Quaternion.Euler(-4 * S, 0, 0), k * 0.18f); });
            if (bid) Unbid(t);
            for (int j = 0; j < 2; j++) {
                yield return Over(0.16f, (u, k) => {
                        gul = Mathf.Sin(u * Mathf.PI);
                        // The lambda runs during its own iteration, so the thrust is 44·S and then
                        // 50·S.
                        Send(MouthUp * ((44 + 6 * j) * S * k)); });
                jawWant = 0f; jaw = 0.1f;
                Fx.Star(Mouth(), 1.8f * S, Color.white, 0.08f);
                yield return Wait(0.14f);
            }
        }
    }
}
