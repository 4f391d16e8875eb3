using System.Collections;
using UnityEngine;

namespace FennoVio
{
    // The end of a wrestle bind between the Mechanoid and a held target. A lost contest releases the target and knocks the Mechanoid down. A won contest either tears the grip free from a live creature or closes on a rival and strikes it, then the Mechanoid rears up in a victory pose.
    internal partial class Mechanoid : UnityEngine.MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        private IEnumerator AnswerEnd(UnitRef t, Vector3 line, bool win)
        {
            if (!win)
            {
                WrestleRelease(t);
                if (t.bio != null) t.bio.WrestleWon(-line); else if (t.sgod != null) t.sgod.WrestleWon(chest);
                armW[0] = armW[1] = 0f; twist = 0f; roll = 0f; ScreenFx.Hitstop(0.1f, 0.05f); LoseShare(0.12f); Struck(chest, -line, 2f); headBusy = false;
                var fall = Down(-line, 1.4f, false);
                while (fall.MoveNext()) yield return null;
                yield break;
            }
            if (t.bio != null)
            {
                // Won against a creature: haul the grip back, spread the arms, and tear it free halfway through.
                var grip = chest + line * (2.6f * S) + Vector3.up * (0.4f * S);
                var torn = false;
                var tear = Over(0.55f, (q, h) =>
                {
                    var pull = Fx.SS(0f, 0.45f, q); var spread = Fx.SS(0.45f, 0.7f, q);
                    for (int i = 0; i < 2; i++)
                    {
                        if (!ArmOk(i)) continue;
                        var sideT = i == 0 ? -1f : 1f;
                        armAim[i] = grip - line * (1.4f * S * pull) + right * (sideT * (1.2f + 3.6f * spread) * S) + Vector3.up * (1.4f * spread * S);
                        armW[i] = 1f;
                    }
                    lean = Mathf.Lerp(26f, -8f, pull) + 10f * spread;
                    crouch = 0.7f - 0.3f * spread;
                    mouthOpen = berserk ? pull : 0f;
                    // Fires the tear once, at the halfway point; the early return skips the grip
                    // pose that frame, and later frames skip it too.
                    if (!torn && q >= 0.5f) { torn = true; t.bio.WrestleTorn(grip, u); Sfx.MechSound(MechCue.MetalBreak, grip, 0.7f); return; }
                    if (!torn) t.bio.WrestlePose(chest, grip, Mathf.Sin(Time.time * 34f));
                });
                while (tear.MoveNext()) yield return null;
                // Makes sure the tear still happens if the callback never reached q 0.5.
                if (!torn) t.bio.WrestleTorn(grip, u);
                Share(t, 0.12f);
            }
            else
            {
                // Won against a rival: charge in while it is still wrestled, then one arm winds up and strikes.
                var meet = 3.6f * S + KaijuOps.Girth(t);
                var elapsed = 0f;
                // The charge ends after 1.3 seconds, when the rival is gone or no longer wrestled,
                // or once it is within reach (3.6 * S plus its girth).
                while (elapsed < 1.3f && t.sgod != null && t.sgod.Wrestled && Hydra.Flat(Foot(t), pos) > meet)
                {
                    var dt = Time.deltaTime;
                    elapsed += dt;
                    TurnTo(Foot(t), 300f, dt);
                    var dir = Foot(t) - pos; dir.y = 0f;
                    // Falls back to fwd when the target is almost directly overhead, so a
                    // near-zero vector is never normalized.
                    dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : fwd;
                    MoveBy(dir * (16f * S * dt), false);
                    // Repeated every frame so the rival stays in its broken-grip state while the
                    // Mechanoid closes in.
                    t.sgod.WrestleBreak(chest);
                    for (int i = 0; i < 2; i++)
                    {
                        var sideC = i == 0 ? -1f : 1f;
                        armAim[i] = chest + (fwd * 2.2f + right * (sideC * 1.8f)) * S;
                        armW[i] = ArmOk(i) ? 0.8f : 0f;
                    }
                    lean = 30f; crouch = 0.4f;
                    Rush(fwd, 6f);
                    yield return null;
                }
                // Strikes with arm 1 when it is usable, otherwise arm 0.
                var arm = ArmOk(1) ? 1 : 0;
                var sgA = arm == 0 ? -1f : 1f;
                var strike = Over(0.32f, (q, h) =>
                {
                    var wind = shoulderPos[arm] + (-fwd * 2f + right * (sgA * 1.6f) + Vector3.up * 1f) * S;
                    // If the target is dead or missing, the swing goes to a point 5 * S ahead of
                    // the chest instead.
                    var hit = t.unit != null && !t.Dead ? Aim(t) : chest + fwd * (5f * S);
                    armAim[arm] = Vector3.Lerp(wind, hit, Fx.SS(0.45f, 0.75f, q));
                    armW[arm] = 1f;
                    twist = Mathf.Lerp(-sgA * 25f, sgA * 25f, Fx.SS(0.4f, 0.8f, q));
                    lean = Mathf.Lerp(10f, 34f, Fx.SS(0.4f, 0.8f, q));
                    // Only the first half of the swing keeps breaking the rival's grip.
                    if (q < 0.5f && t.sgod != null) t.sgod.WrestleBreak(chest);
                });
                while (strike.MoveNext()) yield return null;
                if (t.sgod != null) t.sgod.WrestleStruck(handPos[arm], u);
                Sfx.MechSound(MechCue.Impact3, handPos[arm], 1f);
            }
            WrestleRelease(t);
            twist = 0f; roll = 0f;
            Sfx.MechSound(berserk ? MechCue.BerserkRoar : MechCue.Roar, mouthPos, 1f);
            var pose = VictoryPose();
            while (pose.MoveNext()) yield return null;
            // Clears arm weights and headBusy only after the pose ends.
            armW[0] = armW[1] = 0f;
            headBusy = false;
        }

        // Victory pose: rear back with the arms flung wide and the head raised.
        private IEnumerator VictoryPose() => Over(1f, (q, h) =>
        {
            var rear = Fx.SS(0f, 0.25f, q) * (1f - Fx.SS(0.8f, 1f, q));
            lean = Mathf.Lerp(30f, -10f, rear);
            crouch = 0.3f * (1f - rear);
            for (int i = 0; i < 2; i++)
            {
                armAim[i] = shoulderPos[i] + (right * ((i == 0 ? -1f : 1f) * 3.6f) - Vector3.up * 0.3f) * S;
                // Unusable arms get zero weight so they stay out of the pose.
                armW[i] = ArmOk(i) ? rear : 0f;
            }
            headLook = visor + Vector3.up * 8f + fwd * 6f;
            mouthOpen = rear;
        });

    }
}
