/*
 * Runs five coroutine actions for a kaiju MonoBehaviour: a foot stomp, a poison spray, an arcing
 * spit, a shrivel-and-dissolve exit, and an aerial grab-and-drag. Each one drives timed sub-steps
 * (Over, Staged, Wait, TakeOff, FlyPath, Land) by calling MoveNext and yielding null once per
 * frame, so all timing runs on the caller's frame loop. They share the feet array, footHeld, the
 * head and jaw targets, and pos, writing them every frame so the rig follows. Every method except
 * Shrivel calls Use with a key before anything else.
 */
using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace FennoVio
{
    // ============== DESTOROYAH ==============
    internal partial class Destoroyah : MonoBehaviour, IKaiju, IGiant, IClashRole, IClashSwatter
    {
        private IEnumerator Stomp(UnitRef t)
        {
            Use("stomp");

            // Use has already been called, so a stomp rejected here is still recorded.
            if (Airborne || !Alive(t) || t.Giant)
            {
                yield break;
            }

            // The approach lasts at most 1.2 s and ends early once the target is within 4*S on the
            // flat plane, so the stomp can land short of a target that keeps moving.
            var limit = Time.time + 1.2f;
            while (Time.time < limit && Alive(t) && Hydra.Flat(t.Center, pos) > 4f * S)
            {
                MoveTo(t.Center, WalkSpeed, Time.deltaTime, true);
                headBusy = true;
                headLook = t.Center;
                yield return null;
            }

            // This checks only t.unit, so a target that died during the approach still gets
            // stomped while its unit exists.
            if (t.unit == null)
            {
                yield break;
            }

            // A target on the right side (dot product of zero or more) uses foot 1 and one on the
            // left uses foot 0. The method bails before footHeld is set if that foot has no
            // position yet.
            var side = Vector3.Dot(t.Center - pos, Right) >= 0f ? 1 : 0;
            if (!feet[side].set)
            {
                yield break;
            }

            footHeld = side;
            var from = feet[side].cur;
            var spot = OnGround(t.Center);
            // The lift rises 1 unit above the spot, not scaled by S, and the 0.1 s drop falls 1*S
            // from that top. With S = 2 the foot would end 1 unit below the spot, which is why the
            // next step snaps it back to the spot itself.
            var step = Over(0.5f, delegate (float k, float dt)
            {
                feet[side].cur = Vector3.Lerp(from, spot + Vector3.up * 1f, Easing.OutCubic(k));
            });
            while (step.MoveNext())
            {
                yield return null;
            }
            var top = feet[side].cur;
            step = Over(0.1f, delegate (float k, float dt)
            {
                feet[side].cur = top - Vector3.up * (1f * S) * Easing.OutCubic(k);
            });
            while (step.MoveNext())
            {
                yield return null;
            }
            feet[side].cur = spot;

            // Damage is applied only if the unit still exists after the 0.6 s lift and drop. The
            // effects and area hits below fire either way.
            if (t.unit != null)
            {
                Hurt(t, Dmg(1400f), Vector3.down * 10f);
            }

            Sfx.Cue(KaijuCue.Stomp, spot);
            Sfx.GroundHit(spot);
            Fx3D.DustBlast(spot, 2.4f * S * Titans.Smoke);
            Fx.GroundCrack(spot, Vector3.up, 4f * S, false, false, false);
            Fx.Blast(spot, 8f * S, 14f);
            KaijuWorld.Hit(spot, 4f * S, 60f, Vector3.down, Harm.Blunt, Blow.Press);
            HitSmall(spot, 5f * S, 900f, Vector3.up * 6f, 16);
            Chunks.Emit(ChunkKind.Blood, spot + Vector3.up * 0.3f, Vector3.up * 3f,
                DePal.Blood, DePal.Crimson, 0.2f * S, 0.08f * S, 1f, 9f, 0.2f, groundY);
            ScreenFx.ShakeAt(spot, 0.7f, 0.2f);

            // Two aftershocks of 0.25 s each redraw a crack whose size shrinks from 2*S to zero.
            // Each one ends with a weaker small-unit hit than the main impact.
            for (var i = 0; i < 2; i++)
            {
                step = Over(0.25f, delegate (float k, float dt)
                {
                    Fx.GroundCrack(spot, Vector3.up, 2f * S * (1f - k), false, false, false);
                });
                while (step.MoveNext())
                {
                    yield return null;
                }
                HitSmall(spot, 3f * S, 300f, Vector3.up * 3f, 8);
            }

            calls.Play(KaijuCue.DesGrowl, Chest, 0.3f, 0.8f);
            // The foot returns from the spot to its pre-lift position, and footHeld is then
            // cleared so normal foot placement can resume.
            step = Over(0.3f, delegate (float k, float dt)
            {
                feet[side].cur = Vector3.Lerp(spot, from, Easing.OutCubic(k));
            });
            while (step.MoveNext())
            {
                yield return null;
            }
            footHeld = -1;
        }

        private IEnumerator Spray(UnitRef t)
        {
            // The key includes the instance ID, so each Destoroyah tracks its spray separately.
            Use("spray" + GetInstanceID());
            // If the 15 cannot be spent, the spray ends without any effect.
            if (!Spend(15f))
            {
                yield break;
            }

            // The wind-up turns to the target, then the spray holds on it for 0.9 s.
            PoisonSpray(t);
            var step = Staged(0.35f, 0.9f);
            while (step.MoveNext())
            {
                yield return null;
            }
        }

        private IEnumerator Spit(UnitRef t)
        {
            Use("spit" + GetInstanceID());
            // During the 0.3 s wind-up the head tilts up toward 8*S above the mouth while the jaw
            // opens to half.
            var step = Over(0.3f, delegate (float k, float dt)
            {
                headBusy = true;
                headLook = Mouth + Vector3.up * (8f * S);
                jawWant = 0.5f * k;
            });
            while (step.MoveNext())
            {
                yield return null;
            }

            var a = Mouth;
            // The endpoint is fixed here. If the target is already dead, the spit aims at its
            // foot.
            var b = Alive(t) ? Aim(t) : Foot(t);
            // Flight time is the distance divided by 18*S, clamped to 0.4 to 1 s. With S = 1, a
            // distance of 9 gives 0.5 s and a distance of 30 is capped at 1 s.
            var dur = Mathf.Clamp((b - a).magnitude / (18f * S), 0.4f, 1f);
            var kin = t;
            step = Over(dur, delegate (float k, float dt)
            {
                headBusy = true;
                // The head follows the shot, with an arc that peaks at S above the straight line
                // halfway through.
                headLook = Vector3.Lerp(a, b, k) + Vector3.up * (S * Mathf.Sin(k * Mathf.PI));
                jawWant = 1f - k;
            });
            while (step.MoveNext())
            {
                yield return null;
            }

            Fx3D.Puff(b, Vector3.up, 0.3f * S, 1.4f * S, 0.8f,
                new Color(0.7f, 0.3f, 1f, 0.5f), new Color(0.4f, 0.1f, 0.6f, 0f), true);
            // The hit is tested against the fixed endpoint, with a radius of the target's girth
            // for giants or 1 for others, plus 2*S, so a target that moved far enough avoids it.
            if (Alive(kin) && (Aim(kin) - b).magnitude < (kin.Giant ? KaijuOps.Girth(kin) : 1f) + 2f * S)
            {
                if (kin.Giant)
                {
                    Share(kin, 0.004f);
                    Oxy(kin, ZoneNear(kin, b), 5f);
                }
                else
                {
                    Vaporise(kin, 120f);
                }
            }
        }

        private IEnumerator Shrivel(UnitRef by)
        {
            Cry(1f);
            var away = by != null && by.unit != null ? Flat(pos - Foot(by)) : -Fwd;
            IEnumerator step;
            // The drawn-up-legs fall happens only when flying under its own power, not while being
            // carried.
            if (Airborne && !carriedFly)
            {
                step = Over(0.8f, delegate (float k, float dt)
                {
                    jawWant = k;
                    headBusy = true;
                    headLook = Mouth + Vector3.up * (8f * S) + Fwd * (4f * S);
                    // The legs are drawn up 3*S under the body.
                    legAim = P3 + Vector3.up * (3f * S);
                    legReach = Easing.OutCubic(k);
                });
                while (step.MoveNext())
                {
                    yield return null;
                }
                aloft = false;
                Fx3D.DustBlast(GroundPos, 2f * S * Girth01 * Titans.Smoke);
            }
            // A random side is chosen, and the body drifts 2*S per second for 1.2 s, about 2.4*S
            // in total, before dissolving.
            var side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            step = Over(1.2f, delegate (float k, float dt)
            {
                pos += Right * (dt * 2f * S) * side;
            });
            while (step.MoveNext())
            {
                yield return null;
            }
            Dissolve(0.7f);
            step = Wait(0.6f);
            while (step.MoveNext())
            {
                yield return null;
            }
        }

        private IEnumerator SkyHunt(UnitRef t)
        {
            Use("vs");
            IEnumerator step;
            // The method takes off first if the kaiju is still on the ground.
            if (!aloft)
            {
                step = TakeOff();
                while (step.MoveNext())
                {
                    yield return null;
                }
            }

            if (!Alive(t))
            {
                yield break;
            }

            // The contest outcome is decided before the approach, so nothing during the 1 s
            // approach changes it.
            var wins = Wins(t);
            var drag = new SkyDragMove { c0 = Foot(t), t = t, self = this };
            step = Over(1f, drag.Approach);
            while (step.MoveNext())
            {
                yield return null;
            }
            // The position after the approach becomes the start of the later flight path.
            drag.from = P3;

            if (!wins)
            {
                step = Over(0.9f, drag.Shock);
                while (step.MoveNext())
                {
                    yield return null;
                }
                VfxKit.Explosion(Chest, 3f * S, BlastKind.Electric);
                LoseContest(0.17f, Aim(t), t);
                // Knockback away from the target applies only if the kaiju is not dying and is
                // still fighting.
                if (!dying && Fighting)
                {
                    Interrupt();
                    Knock(Flat(pos - Foot(t)));
                }
                yield break;
            }

            drag.dirD = Flat(Foot(t) - pos);
            drag.neck = Aim(t) + Vector3.up * (3f * KaijuOps.ScaleOf(t));
            // The hover point sits girth plus 3*S above the aim point and 2*S back along the
            // approach direction. The flight passes through a waypoint 10*S higher and 10*S
            // further back, then reaches it.
            drag.over = Aim(t) + Vector3.up * (KaijuOps.Girth(t) + 3f * S) - drag.dirD * (2f * S);
            step = FlyPath(drag.from + Vector3.up * (4f * S),
                drag.over + Vector3.up * (10f * S) - drag.dirD * (10f * S), drag.over, 0.8f, 1.5f,
                drag.OverTarget, drag.TailWind, true);
            while (step.MoveNext())
            {
                yield return null;
            }
            // The grab goes ahead only if the target is alive, free, and Take accepts it.
            // Otherwise the kaiju stays aloft.
            if (!Alive(t) || !Combat.Free(t) || !KaijuOps.Take(t))
            {
                yield break;
            }

            GripStart(t, GripBy.Pincer, 0.6f);
            Sfx.Cue(KaijuCue.Smack, PincerTip);
            drag.girth = KaijuOps.Girth(t);
            drag.g0 = Foot(t);
            // The facing at the moment of the grip is stored, so the drag and the 4*S release push
            // both use the same direction.
            var dir = Fwd;
            drag.dir = dir;
            step = Over(1.6f, drag.Drag);
            while (step.MoveNext())
            {
                yield return null;
            }
            Share(t, 0.08f);
            GripEnd(dir * (4f * S), true, 0.6f);
            step = Land();
            while (step.MoveNext())
            {
                yield return null;
            }

            // Without HornUp, a living target only gets an extra share and the slicer follow-up is
            // skipped.
            if (!HornUp || !Alive(t))
            {
                if (Alive(t))
                {
                    Share(t, 0.1f);
                }
                yield break;
            }

            step = VariableSlicerOn(t, 0.1f);
            while (step.MoveNext())
            {
                yield return null;
            }
        }
    }
}
