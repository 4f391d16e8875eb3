using System.Collections;
using UnityEngine;

namespace FennoVio
{
    // The Berserk Protocol's own phases (the wind-up, the rampage and the overheat) and the
    // mechanoid's part in an ultimate clash.
    internal partial class Mechanoid
    {
        // ---- the wind-up: startled like a cat, then locked rigid ----
        /// <summary>
        /// One frame of the wind-up. While the eyes flicker (until ultEyeT) the body recoils,
        /// hunched, arms hanging, head jerking; then it locks rigid and spreads its arms. True once
        /// locked.
        /// </summary>
        private bool CatFear()
        {
            float dt = Time.deltaTime;
            float now = Time.time;
            bool locked = now >= ultEyeT;
            Twitch(dt, locked ? 0.3f : 1f);
            // r runs 0 before the lock and reaches 1 0.4 s after it.
            float r = Mathf.Clamp01((now - ultEyeT) / 0.4f);
            Crucified(r, 0f);
            crouch = Mathf.Lerp(0.65f, 0.2f, r);
            lean = Mathf.Lerp(-12f + 4f * Mathf.Sin(now * 31f), 8f, r);   // recoiled onto the heels, then upright
            headBusy = true;
            if (locked) headLook = visor + fwd * (20f * S) + Vector3.up * (6f * S);
            if (Random.value < dt * (locked ? 4f : 12f))
                Fx3D.Sparks(Joint(), Random.onUnitSphere, 5, 8f, Color.white, MePal.Hazard, 0.04f);
            // The lock lands on the one frame that crosses ultEyeT.
            if (locked && now - dt < ultEyeT)
            {
                Sfx.MechSound(MechCue.BerserkRoar, mouthPos, 1f);
                Fx.Star(visor, 3f * S, MePal.RageHot, 0.2f);
                ScreenFx.Shake(0.8f, 0.3f);
                sagVel -= 1.2f * S;
            }
            return locked;
        }

        // ---- I. RAMPAGE: every weapon at anything ----
        /// <summary>
        /// The rampage: the pods empty missiles at anything in sight, the mouth beam sweeps from
        /// mark to mark and the arms flail, all while the body convulses. Giants the beam crosses
        /// are bitten through UltBite, so the ultimate's cap holds.
        /// </summary>
        private IEnumerator Rampage(float seconds)
        {
            Say("I can't control Kiryu!", 2);
            Sfx.MechSound(MechCue.Rage, chest, 1f);
            float mis = 0f, markT = 0f, hitT = 0f, armT = 0f;
            int pod = 0;
            UnitRef beamWho = null;
            Vector3 beamAt = mouthPos + fwd * (20f * S), beamTo = beamAt;
            IEnumerator e = Over(seconds, (q, dt) =>
            {
                Twitch(dt, 1f);
                // The arms spread over the first 15% and then stay out, thrown about below.
                Crucified(Fx.SS(0f, 0.15f, q), dt);
                ultHeat = Mathf.Max(ultHeat, 0.05f + 0.6f * q);
                // Missiles every 0.12 s, alternating pods.
                if (PodsOk)
                {
                    mis += dt;
                    while (mis >= 0.12f)
                    {
                        mis -= 0.12f;
                        UnitRef who;
                        Vector3 at = Anything(out who);
                        Fire(Hatch(pod++ % 2), Vector3.up * 1.2f + Random.insideUnitSphere * 0.6f, at, who, Random.Range(16f, 24f));
                    }
                }
                // The arms are flung to a new heading every 0.25 to 0.6 s.
                armT -= dt;
                if (armT <= 0f)
                {
                    armT = Random.Range(0.25f, 0.6f);
                    for (int i = 0; i < 2; i++)
                    {
                        float s = i == 0 ? -1f : 1f;
                        ultArmDir[i] = (right * s * Random.Range(0.4f, 1f) + fwd * Random.Range(-0.3f, 1f) + Vector3.up * Random.Range(-0.5f, 0.9f)).normalized;
                    }
                }
                if (!HeadOk) return;
                // The beam picks a new mark every 0.5 to 0.9 s and swings its end toward it.
                markT -= dt;
                if (markT <= 0f)
                {
                    markT = Random.Range(0.5f, 0.9f);
                    beamTo = Anything(out beamWho);
                }
                beamAt = Vector3.Lerp(beamAt, beamTo, 1f - Mathf.Exp(-6f * dt));
                headBusy = true;
                headLook = beamAt;
                MouthBeam(beamAt, 1f);
                // What the beam's end touches is hit about seven times a second.
                hitT -= dt;
                if (hitT <= 0f)
                {
                    hitT = 0.15f;
                    KaijuWorld.Hit(beamAt, 4f * S, 40f, (beamAt - mouthPos).normalized, Harm.Fire, Blow.Crush);
                    if (beamWho != null && (Aim(beamWho) - beamAt).magnitude < KaijuOps.Girth(beamWho) + 4f * S)
                        UltBite(beamWho, 0.006f, mouthPos);
                    for (int i = 0; i < foes.Count; i++)
                    {
                        UnitRef f = foes[i];
                        if (f.unit == null || f.Dead || f.Giant || (f.Center - beamAt).magnitude > 4f * S) continue;
                        Vector3 away = f.Center - beamAt; away.y = 0f;
                        Hurt(f, 180f, (away.sqrMagnitude > 1e-4f ? away.normalized : Vector3.up) * 10f + Vector3.up * 8f);
                    }
                }
            });
            while (e.MoveNext()) yield return null;
            if (mouthBeam != null) mouthBeam.Off();
            throatGlow = 0f;
            mouthOpen = 0f;
            for (int i = 0; i < 2; i++) ultArmDir[i] = Vector3.zero;
        }

        // ---- III. OVERHEAT: the run-down ----
        /// <summary>
        /// The systems overheat: the eyes stop flickering, heat climbs to full, the vents steam and
        /// the joints arc while the body sags and the arms drop. HeatGlow bleeds the heat off after
        /// UltDone.
        /// </summary>
        private IEnumerator Overheat()
        {
            if (mouthBeam != null) mouthBeam.Off();
            ultCool = true;
            Say("The systems are overheating!", 2);
            Sfx.MechSound(MechCue.MetalBreak, chest, 0.8f);
            float fx = 0f;
            IEnumerator e = Over(2.2f, (q, dt) =>
            {
                ultHeat = Mathf.Max(ultHeat, Mathf.Lerp(0.65f, 1f, q));
                Twitch(dt, 0.6f * (1f - q));
                Crucified(1f - Fx.SS(0f, 0.6f, q), 0f);
                crouch = Mathf.Lerp(0.2f, 0.6f, Fx.SS(0f, 0.7f, q));
                lean = Mathf.Lerp(8f, 22f, Fx.SS(0f, 0.7f, q));
                headBusy = true;
                headLook = mouthPos + fwd * (8f * S) - Vector3.up * (6f * S * q);
                jet = 0f;
                fx -= dt;
                if (fx > 0f) return;
                fx = 0.06f;
                Fx3D.Steam(chest + Random.insideUnitSphere * (1.5f * S) + Vector3.up * S, 2, 1.4f * S);
                if (JetsOk)
                    for (int k = 0; k < 2; k++)
                        Fx3D.Puff(nozzle[k], Vector3.up * (3f * S), 0.6f * S, 2.6f * S, 1.2f,
                            new Color(0.4f, 0.38f, 0.36f, 0.7f), new Color(0.2f, 0.2f, 0.2f, 0f), false);
                if (Random.value < 0.5f)
                    Zap(Joint(), Joint(), 0.1f * S, 0.06f, MePal.Beam);
            });
            while (e.MoveNext()) yield return null;
            ultHeat = 1f;
            Fx3D.Steam(chest, 6, 2.4f * S);
            sagVel -= 1.5f * S;
        }

        // ---- the clash ----
        float IClashRole.ClashWeight { get { return 0.6f; } }
        float IClashRole.ClashReach { get { return 26f * S; } }

        /// <summary>
        /// Braced and firing into the front: a missile stream from the pods, the mouth beam on the
        /// front, bursts and heavy blasts along it, smoke from the vents, a braced stomp now and
        /// then, and the pilot's alarm while losing. The clash decides the result; nothing here
        /// wounds the foe.
        /// </summary>
        void IClashRole.ClashTick(UltCast me, UltCast foe, Vector3 front, float push, float grow, float dt)
        {
            if (!clCold)
            {
                // The first tick of this clash: the timers start fresh.
                clCold = true;
                clT = 0f; clMis = 0f; clBeam = 0f; clMouth = 0f; clBoom = 0f; clBig = 0f;
                clVolley = 0f; clAlarm = 0f; clSmoke = 0f; clStep = 0f; clTrail = 0f; clPod = 0; clBeat = 0;
                Sfx.MechSound(MechCue.BerserkRoar, mouthPos, 1f);
            }
            clT += dt;
            float losing = Mathf.Clamp01(-push);
            TurnTo(front, 120f, dt);
            Twitch(dt, 0.35f + 0.4f * losing);
            headBusy = true;
            headLook = front;
            lean = 10f + 10f * grow - 18f * losing;
            crouch = 0.45f + 0.2f * losing;
            for (int i = 0; i < 2; i++)
            {
                float s = i == 0 ? -1f : 1f;
                armAim[i] = shoulderPos[i] + ((front - shoulderPos[i]).normalized * 3.6f + right * (s * 1.2f)) * S;
                armW[i] = ArmOk(i) ? 1f : 0f;
            }
            ultHeat = Mathf.Max(ultHeat, 0.3f + 0.5f * grow);
            // The mouth beam on the front, swelling with grow.
            if (HeadOk)
            {
                clBeam += dt;
                clMouth = Mathf.MoveTowards(clMouth, 1f, dt * 3f);
                MouthBeam(front + Random.insideUnitSphere * (0.8f * S), Mathf.Lerp(0.5f, 1.2f, grow) * clMouth);
            }
            // Missiles into the front, faster as it grows; the pods alternate.
            clMis -= dt;
            if (clMis <= 0f && PodsOk)
            {
                clMis = Mathf.Lerp(0.22f, 0.1f, grow);
                Fire(Hatch(clPod++ % 2), Vector3.up * 1.2f + Random.insideUnitSphere * 0.5f, front + Random.insideUnitSphere * (3f * S), null, 22f);
            }
            // A hand volley every 1.4 s while an arm is still metal.
            clVolley -= dt;
            if (clVolley <= 0f && AnyMechArm)
            {
                clVolley = 1.4f;
                int arm = MechArm(clPod % 2) ? clPod % 2 : 1 - clPod % 2;
                for (int k = 0; k < 3; k++)
                    Fire(handPos[arm], (front - handPos[arm]).normalized + Vector3.up * 0.4f + Random.insideUnitSphere * 0.3f, front + Random.insideUnitSphere * (2f * S), null, 26f);
            }
            // Bursts along the front, and a heavy blast every 1.1 s once it has grown.
            clBoom -= dt;
            if (clBoom <= 0f)
            {
                clBoom = 0.18f;
                VfxKit.Explosion(front + Random.insideUnitSphere * (2.5f * S), Random.Range(0.8f, 1.3f) * S, BlastKind.Ordnance, Vector3.up * 3f);
            }
            clBig -= dt;
            if (clBig <= 0f && grow > 0.5f)
            {
                clBig = 1.1f;
                Blast(front, 1.2f + grow, MePal.Missile);
            }
            // The heartbeat: a spasm and a flash of the eyes twice a second.
            if (clT >= 0.5f * (clBeat + 1))
            {
                clBeat++;
                spasmPitch -= 3f;
                Fx.Star(visor, 2.2f * S, MePal.RageHot, 0.1f);
            }
            clSmoke -= dt;
            if (clSmoke <= 0f)
            {
                clSmoke = 0.12f;
                Fx3D.Steam(chest + Vector3.up * S + Random.insideUnitSphere * S, 1, 1.1f * S);
            }
            // A braced stomp every 0.9 s, harder while losing.
            clStep -= dt;
            if (clStep <= 0f)
            {
                clStep = 0.9f;
                Thud(pos, 0.6f + losing);
            }
            clTrail -= dt;
            if (clTrail <= 0f)
            {
                clTrail = 0.05f;
                Fx.Line(visor, visor - fwd * (2.5f * S) + Random.insideUnitSphere * (0.4f * S), 0.3f * S, Pal.A(MePal.Rage, 0.8f), 0.12f, true);
            }
            // The pilot's alarm while the front comes back at us.
            clAlarm -= dt;
            if (clAlarm <= 0f && push < -0.3f)
            {
                clAlarm = 4f;
                Say("Output dropping! Hold on, Kiryu!", 2);
            }
        }

        /// <summary>The won clash: the beam and pods converge on the foe for the finishing blast.</summary>
        IEnumerator IClashRole.ClashWin(UltCast me, UltCast foe, Vector3 front)
        {
            if (mouthBeam != null) mouthBeam.Off();
            Anime.ImpactFrames(front, RedLock, 2, 0.06f);
            ScreenFx.Hitstop(0.2f, 0.05f);
            Sfx.MechSound(MechCue.BerserkRoar, mouthPos, 1f);
            UnitRef who = foe.who;
            if (who == null || who.unit == null || who.Dead) yield break;
            // Stepped one frame at a time: the clash runs this ending without nested routines.
            IEnumerator e = Convergence(who, true);
            while (e.MoveNext()) yield return null;
        }
    }
}
