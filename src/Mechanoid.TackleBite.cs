/*
 * Runs three of the mechanoid's attacks as coroutines: a leaping tackle, a bite that can seize and
 * throw, and a clash against an incoming beam. Each one stamps its own timer at the start, then
 * plays its phases in order through Over with a length and a step, and writes pose fields such as
 * air, quad, mouthOpen and headBusy on the way. The tackle and the clash keep their working state
 * in helper objects (Tackle, TackleExit, BeamClash), and the body reads values such as c and
 * heading back from them between phases. In both, Wins is decided at contact and only picks which
 * branch runs afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace FennoVio
{
    internal partial class Mechanoid : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        // ---- THE TACKLE --------------------------------------------------------
        // A rush, a leap onto the target and a heavy landing; a win carries on into
        // the mounted flurry, a loss throws the body back off the target.
        private IEnumerator BerserkTackle(UnitRef t)
        {
            // Stamped before the first yield, so a tackle that is cut short still counts.
            lastTackle = Time.time;
            // Whether to leap is fixed once, before the rush, and only shapes the arc height
            // below.
            bool leap = !Reachable(t);
            yield return QuadRush(t, (t.Giant ? 14f : 10f) * S, 2.6f, 26f * S);
            if (t.unit == null || t.Dead) yield break;
            Vector3 start = pos;
            float u = 0; bool contact = false;
            // Contact ends the loop as soon as u reaches 0.5, and u is always below 0.5 when the
            // condition is checked again, so apart from contact only a lost or dead target ends
            // it.
            while (u < 0.55f && t.unit != null && !t.Dead)
            {
                float dt = Time.deltaTime; u += dt;
                float k = Mathf.Clamp01(u / 0.5f);
                Vector3 off = Foot(t) - start; off.y = 0f;
                // Foot(t) is read each frame, so a moving target is tracked. At k = 1 the plant
                // point is the foot minus a stand-off along the approach, 1.5*S for most targets
                // and 3*S for giants, so the body lands short of the target.
                Vector3 plant = start + off * Fx.SS(0f, 1f, k)
                              - off.normalized * (t.Giant ? 3f : 1.5f) * S;
                MoveBy(plant - pos, false);
                // A leap rises to the target's aim height less 5*S, but never below 3*S; for
                // example, with S = 1 and an aim 20 above the ground, the arc is 15. Without a
                // leap the arc is a flat 3.5*S.
                float arc = leap ? Mathf.Max(3f * S, Aim(t).y - groundY - 5f * S)
                                 : 3.5f * S;
                // The sine peaks once k reaches about 0.83 and then holds, so the body is still up
                // at contact; the descent happens in Dive, which starts from a0 = air.
                air = arc * Mathf.Sin(Mathf.Min(1f, k * 1.2f) * Mathf.PI * 0.5f);
                quad = 1f - k;
                lean = Mathf.Lerp(20f, 40f, k);
                TurnTo(Foot(t), 400f, dt);
                for (int i = 0; i < 2; i++)
                {
                    // Both arms reach 4 ahead, 2.2 to either side and 0.8 up from the chest, all
                    // scaled by S, with weights ramping in with k.
                    armAim[i] = chest + (fwd * 4f + right * (i == 0 ? -2.2f : 2.2f)
                                        + Vector3.up * 0.8f) * S;
                    armW[i] = k;
                }
                headBusy = true; headLook = Aim(t);
                mouthOpen = k;
                if (UnityEngine.Random.value < 0.5f) Ghost(0.3f, Pal.A(MePal.Rage, 0.3f));
                Rush(fwd, 8f);
                if (k >= 1f) { contact = true; break; }
                yield return null;
            }
            // air is cleared on abort so the body doesn't stay lifted.
            if (!contact || t.unit == null || t.Dead) { air = 0f; yield break; }

            Vector3 dir = Foot(t) - pos; dir.y = 0f;
            // If the target is almost exactly underfoot, the current facing is used as the
            // direction.
            dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : fwd;
            Struck(Vector3.Lerp(chest, Aim(t), 0.6f), dir, 3f);
            bool held = Seize(t);
            // A target that can't be seized is knocked down along dir instead.
            if (!held) Floor(t, dir, 6f);
            bool win = Wins(t, 0f);
            Vector3 c = Foot(t);
            Vector3 sideV = Vector3.Cross(Vector3.up, dir);
            // The dive starts from the air at contact and comes down onto the target.
            var tackle = new Tackle { owner = this, t = t, a0 = air, held = held, win = win, c = c, sideV = sideV, dir = dir };
            yield return Over(0.3f, tackle.Dive);
            air = 0f;
            // A held target lands with the body at the contact point; a free one may have moved
            // during the dive, so its foot is read again.
            if (!held) c = Foot(t);
            Thud(c, 4f); // the landing, heavy: the bulk came down
            SlamFx(OnGround(c), dir);
            ScreenFx.Hitstop(0.14f, 0.05f);

            // Plough and Wrestle can move tackle.c and tackle.heading, which is why both are read
            // back after the wrestle.
            tackle.c = c;
            tackle.heading = dir; tackle.ploughed = 0f; tackle.furrow = 0f;
            headBusy = true;
            yield return Over(0.6f, tackle.Plough);
            tackle.press = 0f; tackle.beat = 0f; tackle.lastSign = 1f;
            yield return Over(2.4f, tackle.Wrestle);
            c = tackle.c;
            Vector3 heading = tackle.heading;
            spasmHead = Vector3.zero; headReach = 0f;

            if (win)
            {
                // A held target is pinned 1.2*S above the ground at the final point; a free one is
                // knocked down along the final heading.
                if (held) Keep(t, OnGround(c) + Vector3.up * 1.2f * S, 90f);
                else Floor(t, heading, 4f);
                Thud(OnGround(c), 3f);
                Fx.GroundCrack(OnGround(c), Vector3.up, 6f * S, false, false, false);
                ScreenFx.Hitstop(0.1f, 0.05f);
                Sfx.MechSound(MechCue.BerserkRoar, mouthPos, 1f);
                yield return Over(0.35f, tackle.Rise);
            }

            // The pose is reset in both outcomes, before the flurry or the throw-back.
            down = 0f; quad = 0f; flip = 0f;
            spasmHead = Vector3.zero;
            footW[0] = 0f; footW[1] = 0f;
            Vector3 toFoe = Foot(t) - pos; toFoe.y = 0f;
            toFoe = toFoe.sqrMagnitude > 1e-4f ? toFoe.normalized : heading;
            if (win)
            {
                yield return MountFlurry(t, held, toFoe);
                yield break;
            }

            // thrown back off the target
            if (held) Drop(t, Vector3.zero, false);
            // On a loss, the body vaults back 17*S from where it stands, directly away from the
            // foe, and then skids, roars and recovers.
            Struck(chest, -toFoe, 2.5f);
            var exit = new TackleExit { tackle = tackle, from = pos, to = pos - toFoe * (17f * S) };
            yield return Over(0.75f, exit.Vault);
            flip = 0f; air = 0f;
            Thud(pos, 1.5f);
            yield return Over(0.7f, exit.Skid);
            LoseShare(0.06f);
            Sfx.MechSound(MechCue.BerserkRoar, mouthPos, 1f);
            yield return Over(1.3f, tackle.Roar);
            yield return Over(0.3f, tackle.Recover);
            headBusy = false;
        }

        // ---- THE BITE ----------------------------------------------------------
        // Mouth-to-foe (MouthTo stretches the neck out onto the target).
        private IEnumerator Bite(UnitRef t)
        {
            // The next strike is blocked for 0.9 s whatever the bite does.
            lastBite = Time.time;
            nextStrikeAt = Time.time + 0.9f;
            headBusy = true;
            yield return Over(0.2f * Tempo, (k, dt) =>
            {
                float e = Easing.OutCubic(k);
                // Max keeps any higher air or crouch already in place instead of lowering it.
                air = Mathf.Max(air, 0.35f * S * e);
                quad = Mathf.Max(quad, 0.55f * e);
                Vector3 gap = Aim(t) - mouthPos;
                // Height is removed from the gap so the turn stays horizontal; adding fwd*3.5*S
                // pulls the turn target toward the current facing and softens the swing.
                gap -= Vector3.up * Vector3.Dot(gap, Vector3.up);
                if (gap.sqrMagnitude > 1e-4f)
                    TurnTo(pos + (gap + fwd * 3.5f * S).normalized * 10f, BiteTurn, dt);
                MouthTo(Aim(t), e * 1.6f, e * 0.9f);
            });
            UnitRef held = null;
            bool hit = false;
            yield return Over(0.12f * Tempo, (k, dt) =>
            {
                quad = Mathf.Lerp(0.55f, 0.35f, k);
                pos += fwd * (11f * S) * dt; // the lunge, up onto the jaws
                TurnTo(Aim(t), BiteTurn, dt);
                MouthTo(Aim(t), 1.6f, 1.6f);
                // hit makes Seize run at most once, on the step where the lunge reaches k ≥ 1.
                if (!hit && k >= 1f)
                {
                    hit = true;
                    if (Seize(t)) held = t;
                }
            });
            // Only a seized target that is still alive is shaken and thrown; a miss goes straight
            // to the recovery.
            if (held != null && held.unit != null && !held.Dead)
            {
                // The target sits in carry only for the shake.
                carry.Add(held);
                const float shake = 0.45f;
                yield return Over(shake, (k, dt) =>
                {
                    quad = Mathf.Lerp(0.35f, 0.25f, k);
                    pos += fwd * (9f * S) * dt * (1f - k); // the shake carries the last of the push
                    TurnTo(Aim(t), BiteTurn, dt);
                    MouthTo(Aim(t), 1.6f, 1.6f);
                });
                carry.Clear();
                // The fling goes 24 to a random side, 8 forward and 10 up. The value passed to
                // Throw grows with the target, for example 160 + 0.15 × 1000 = 310 for a MaxHealth
                // of 1000.
                float side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
                headLook = mouthPos + right * (side * 8f);
                mouthOpen = 1f;
                if (held.unit != null)
                {
                    Hydra.Fling(held, right * (side * 24f) + fwd * 8f + Vector3.up * 10f);
                    HyFall.Throw(this, held, 160f + 0.15f * held.MaxHealth, new List<UnitRef> { held }, 1.5f);
                }
            }
            {
                // The recovery runs whether or not anything was caught, dipping down to -0.1 and
                // easing the mouth reach shut as k reaches 1.
                yield return Over(0.25f * Tempo, (k, dt) =>
                {
                    down = -0.1f * (1f - Easing.OutCubic(k));
                    quad = Mathf.Lerp(0.25f, 0.4f, k);
                    air = Mathf.Lerp(air, 0.35f * S, k);
                    TurnTo(Aim(t), BiteTurn, dt);
                    MouthTo(Aim(t), 2.4f * (1f - k), (1.6f + 0.8f * k) * (1f - k));
                });
                mouthOpen = 0f;
            }
            headBusy = false;
            headReach = 0f;
        }

        // ---- THE BERSERK UPRISING ------------------------------------------
        private IEnumerator BlastClash(UnitRef att)
        {
            // clashing is set back to false on each exit path: no beam, a win and a loss.
            clashing = true;
            lastBlast = Time.time;
            yield return LightSpines(0.06f, () => beamFrom);
            float t0 = 0;
            // Waits up to 6 s for a beam, facing beamFrom and holding the decoy halfway between
            // the mouth and the beam source.
            while (!beamSeen && t0 < 6f && att.unit != null && !att.Dead)
            {
                t0 += Time.deltaTime;
                decoy = Vector3.Lerp(mouthPos, beamFrom, 0.5f);
                TurnTo(beamFrom, 140f, Time.deltaTime);
                headLook = beamFrom;
                headBusy = true;
                mouthOpen = 0.15f;
                yield return null;
            }
            // If no beam was seen, the mechanoid fires its own blast at the attacker, as long as
            // the attacker is still alive.
            if (!beamSeen)
            {
                clashing = false;
                if (att.unit != null && !att.Dead) yield return BlastFire(Aim(att), att, false);
                SpinesOff();
                yield break;
            }
            bool win = Wins(att, 0f);
            // The clash beam is built on first use and kept for later clashes.
            if (blastBeam == null) blastBeam = new BeBeam(root, Pal.A(MePal.Crimson, 0.6f),
                Pal.A(MePal.Rage, 0.85f), new Color(1f, 0.85f, 0.8f)) { style = BeamStyle.Crimson };
            // The clash point holds at prime through the push, then runs out to its end.
            const float prime = 0.5f;
            // k starts at the prime value. Push plays for 1.1 s, then k0 records where it left k,
            // and Resolve runs the last 0.18 s from there.
            var clash = new BeamClash { owner = this, att = att, win = win, k = prime, fxT = 0f };
            Fx.Ring(decoy, Fx.Rot(Vector3.up, Vector3.forward), 1f * S, 18f * S, 0.4f,
                Pal.A(Color.white, 0.7f), true, true);
            ScreenFx.Hitstop(0.12f, 0.05f);
            yield return Over(1.1f, clash.Push);
            clash.k0 = clash.k;
            yield return Over(0.18f, clash.Resolve);
            blastBeam.Off();
            SpinesOff();
            // The blast goes off on the losing side: at beamFrom when the mechanoid wins, and at
            // its own chest front when it loses.
            Vector3 firedFrom = win ? beamFrom : chestFront;
            Vector3 dirR = Foot(att) - pos;
            dirR.y = 0f;
            dirR = dirR.sqrMagnitude > 1e-4f ? dirR.normalized : fwd;
            decoy = firedFrom;
            Blast(firedFrom, 4.5f, win ? MePal.Rage : beamCol);
            for (int i = 0; i < 8; i++)
                Fx3D.Fireball(firedFrom + UnityEngine.Random.insideUnitSphere * (5f * S), 2f * S, false);
            Fx3D.Flash(firedFrom, Color.white, 60f * S, 8f, 0.35f);
            ScreenFx.Shake(3f, 0.8f);
            ScreenFx.Hitstop(0.16f, 0.05f);
            const float keep = 1.6f;
            mouthOpen = 0f;
            headBusy = false;
            // The 1.6 s invulnerability applies after both outcomes.
            invulnUntil = Time.time + keep;
            if (win)
            {
                Share(att, 0.18f);
                Floor(att, dirR, 12f);
                yield return Over(0.5f, clash.Settle);
                clashing = false;
                yield break;
            }
            // On a loss the mechanoid pays the same 0.18 share, and after 0.3 s it is knocked down
            // facing away from the attacker.
            LoseShare(0.18f);
            yield return Wait(0.3f);
            clashing = false;
            yield return Down(-dirR, 1.4f, false);
        }
    }
}
