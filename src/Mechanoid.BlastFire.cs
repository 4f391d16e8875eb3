/*
 * Runs four of the mechanoid's scripted attacks and reactions as coroutines: a mouth beam, a
 * circling feint kick, a pod barrage that ends in a blast, and a knockdown with recovery. Each one
 * runs timed phases through Over and drains the returned enumerator with one yield per MoveNext,
 * so a phase advances once per frame and the next phase starts only when it ends. The phases pose
 * the body by writing shared fields such as headLook, crouch, lean, glide, down and each leg's set
 * flag. Most sequences reset some of these fields at the end so later motion starts from rest.
 * MouthCharge and OrbitKick objects carry an attack's state from one phase to the next.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Mechanoid : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        /// <summary>
        /// Three cases decide the beam's path. In fastOn, the mark's hydra dodges the ray, and the
        /// beam sweeps off to the ground. In the decoy case, an evader's Decoy pulls the beam.
        /// Otherwise the beam goes straight to at. Unless clash is set, exactly one detonation
        /// follows.
        /// </summary>
        IEnumerator BlastFire(Vector3 at, UnitRef mark, bool clash)
        {
            IEnumerator w;
            for (int i = 0; i < 2; i++)
            {
                int _i = i;
                Fx.Star(this.visor + this.right * ((_i == 0 ? -0.5f : 0.5f) * this.S), 2.4f * this.S, MePal.RageHot, 0.16f);
            }
            // The mouth charges while it tracks the mark, then fires.
            var charge = new MouthCharge { owner = this, mark = mark, at = at };
            w = Over(0.45f, charge.Charge);
            while (w.MoveNext()) yield return null;
            Vector3 m0 = this.mouthPos;
            bool fastOn = mark != null && mark.hydra != null && mark.hydra.TryRayDodge(m0);
            bool lead = mark != null && !Reachable(mark);
            // Titans.Evader is consulted only when there is no dodge, so at most one of fastOn and
            // dxBeam holds.
            IBeamEvader dxBeam = fastOn ? null : Titans.Evader(mark);
            Vector3 aim0 = at, aim = at;
            if (fastOn)
            {
                var dv = at - m0;
                Vector3 d = dv.normalized;
                Vector3 f3 = d; f3.y = 0;
                // If the shot is nearly vertical (horizontal length under 0.01), the sweep
                // direction falls back to fwd.
                f3 = f3.sqrMagnitude > 0.0001f ? f3.normalized : fwd;
                // The sweep starts 40·S past the target along the line of fire. It ends on the
                // ground along f3, at Hydra.Flat(at, pos) plus 45·S from pos.
                aim0 = at + d * (40f * S);
                aim = OnGround(pos + f3 * (Hydra.Flat(at, pos) + 45f * S));
            }
            if (this.blastBeam == null) this.blastBeam = new BeBeam(this.root, Pal.A(MePal.Crimson, 0.6f),
                Pal.A(MePal.Rage, 0.85f), new Color(1f, 0.85f, 0.8f)) { style = BeamStyle.Crimson };
            Fx.Star(m0, 7f * this.S, MePal.RageHot, 0.14f);
            Blast(m0, 1.4f, MePal.Rage);
            ScreenFx.Hitstop(0.08f, 0.05f);
            bool fired = false;
            float zap = 0f;
            // A dodge or decoy beam lasts 1.5 s so it has time to sweep; a plain beam lasts 1.2 s.
            float life = fastOn || dxBeam != null ? 1.5f : 1.2f;
            float lt = 0f;
            while (lt < life)
            {
                float dt = Time.deltaTime;
                lt += dt;
                Vector3 m = this.mouthPos;
                // k grows the beam tip out from the mouth over the first 0.12 s. At lt = 0.06 the
                // tip is halfway to e.
                float k = Mathf.Clamp01(lt / 0.12f);
                // While dodging, Fx.SS drives the end point from aim0 to aim between 35% and 80%
                // of the beam's life.
                Vector3 e = fastOn ? Vector3.Lerp(aim0, aim, Fx.SS(0.35f, 0.8f, lt / life)) : at;
                if (dxBeam != null)
                {
                    dxBeam.BeamOn(m, MePal.Rage);
                    e = dxBeam.Decoy;
                }
                Vector3 p = Vector3.Lerp(m, e, k);
                // The base width of 1.55·S is scaled by 0.75 to about 1.25 from Perlin noise. On
                // about 8% of frames it is scaled again by 1.35.
                float thick = 1.55f * S * (0.75f + 0.5f * Mathf.PerlinNoise(Time.time * 13f, 2.1f)) * (UnityEngine.Random.value < 0.08f ? 1.35f : 1f);
                this.blastBeam.Set(m, p, thick);
                this.headLook = e;
                this.headReach = 0.2f;
                mouthOpen = 1f;
                this.crouch = 0.6f;
                this.lean = -4f + UnityEngine.Random.Range(-1.5f, 1.5f);
                TurnTo(e, 60f, dt);
                MoveBy(-fwd * (1.5f * S * dt), false);
                ScreenFx.Shake(1.1f, 0.12f);
                zap -= dt;
                // Effect bursts are throttled to one per 0.035 s. At 60 fps the timer drops about
                // 0.0167 per frame, so a burst lands every third frame.
                if (zap <= 0f)
                {
                    zap = 0.035f;
                    Vector3 df;
                    var dr = p - m; df = dr.sqrMagnitude > 0.0001f ? (p - m).normalized : fwd;
                    Quaternion rr = Fx.Rot(df, Vector3.up);
                    Fx.Star(m, 4f * S, MePal.RageHot, 0.07f);
                    Fx.Ring(Vector3.Lerp(m, p, UnityEngine.Random.value), rr, 0.6f * S, 3.4f * S, 0.12f, Pal.A(MePal.Rage, 0.75f), true, true);
                    for (int j = 0; j < 2; j++)
                    {
                        Vector3 a = Vector3.Lerp(m, p, UnityEngine.Random.value);
                        Zap(a, a + UnityEngine.Random.onUnitSphere * (UnityEngine.Random.Range(2f, 5f) * S), 0.14f * S, 0.06f, MePal.Rage);
                    }
                    Fx3D.Sparks(m, df, 6, 15f, new Color(1f, 0.7f, 0.6f), MePal.Rage, 0.05f);
                    Fx3D.Flash(m, MePal.Rage, 24f * S, 5f, 0.08f);
                    // This indexes spineTip 0 through 7, so spineTip needs at least eight entries.
                    for (int i3 = 0; i3 < 8; i3++)
                    {
                        if (UnityEngine.Random.value < 0.2f)
                            Zap(this.spineTip[i3], this.spineTip[i3] + UnityEngine.Random.onUnitSphere * (2f * S), 0.1f * S, 0.05f, MePal.Rage);
                    }
                    Fx3D.DustPuff(this.OnGround(this.pos + right * (UnityEngine.Random.Range(-2f, 2f) * S)) + Vector3.up * 0.3f, 2f * S);
                }
                // A dodge or decoy beam detonates at 80% of its life, which is 1.2 s of 1.5. A
                // plain beam detonates once k reaches 1, at 0.12 s.
                bool crit = fastOn || dxBeam != null ? lt / life >= 0.8f : k >= 1f;
                if (!fired && crit && !clash)
                {
                    fired = true;
                    if (dxBeam != null) BlastDetonate(dxBeam.Decoy, null, false);
                    else
                        BlastDetonate(fastOn ? aim : at, fastOn ? null : mark, lead && !fastOn);
                }
                yield return null;
            }
            this.blastBeam.Off();
            SpinesOff();
            for (int i = 0; i < 5; i++) Fx3D.Puff(this.mouthPos + UnityEngine.Random.insideUnitSphere * (0.5f * S), this.headDir * 3f + Vector3.up * 2f, 0.6f * S, 2.4f * S, UnityEngine.Random.Range(0.8f, 1.4f), new Color(0.6f, 0.4f, 0.38f, 0.6f), new Color(0.3f, 0.25f, 0.25f, 0), false);
            w = Over(0.6f, charge.Release);
            while (w.MoveNext()) yield return null;
            // The head is released only after the release phase finishes.
            this.headBusy = false;
            this.headReach = 0f;
        }
        IEnumerator CombatFeint(UnitRef t)
        {
            IEnumerator w;
            // The feint time is stamped before the arm and leg checks, so an aborted feint still
            // counts as the last feint.
            this.lastFeint = Time.time;
            int arm = PickArm(t);
            int leg = PickLeg();
            if (arm < 0 || leg < 0) yield break;
            Sfx.MechSound(MechCue.Feint, this.chest, 1f);
            // The arm index picks the orbit's side: arm 0 gives -1, and any other arm gives +1.
            float sg = arm == 0 ? -1f : 1f;
            var kick = new OrbitKick { owner = this, t = t, sg = sg, arm = arm, leg = leg, bid = Bid(t) };
            w = Over(0.26f, kick.WindUp);
            while (w.MoveNext()) yield return null;
            w = Over(0.1f, kick.Reach);
            while (w.MoveNext()) yield return null;
            Fx.Star(this.visor, 2.2f * this.S, this.eyeCol, 0.16f);
            Ghost(0.5f, Pal.A(Color.white, 0.5f));
            Vector3 c0 = Foot(t);
            Vector3 off = this.pos - c0;
            off.y = 0f;
            kick.c0 = c0;
            // The orbit radius is at least 5·S. The start angle is Atan2(x, z) in degrees, so an
            // offset of (1, 0, 0) gives 90.
            kick.r0 = Mathf.Max(5f * this.S, off.magnitude);
            kick.a0 = Mathf.Atan2(off.x, off.z) * Mathf.Rad2Deg;
            kick.ghostT = 0f;
            this.glide = true;
            w = Over(0.28f, kick.Circle);
            while (w.MoveNext()) yield return null;
            this.glide = false;
            this.roll = 0f;
            // The outcome is judged after the circle, from wherever the orbit has left the body.
            kick.win = Reachable(t) && Wins(t, 0f);
            kick.hit = false;
            kick.met = false;
            kick.y0 = this.yaw;
            kick.last = this.footPos[leg];
            Vector3 dir = Foot(t) - this.pos;
            dir.y = 0f;
            kick.dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : this.fwd;
            w = Over(0.3f, kick.Kick);
            while (w.MoveNext()) yield return null;
            // The yaw is put back to its value from before the kick, undoing any turn the kick
            // made.
            this.yaw = kick.y0;
            this.jet = 0f;
            if (kick.met)
            {
                // A lost exchange skids the planted foot back along the push.
                this.glide = true;
                w = Over(0.6f, new OrbitKickSkid { kick = kick }.Skid);
                while (w.MoveNext()) yield return null;
                this.glide = false;
            }
            w = Over(0.35f, kick.Recover);
            while (w.MoveNext()) yield return null;
            // Clearing set frees the kicking leg for normal stepping.
            legs[leg].@set = false;
        }
        IEnumerator Convergence(UnitRef t, bool finish)
        {
            IEnumerator w;
            Say("IT'S GOING TO OVERLOAD!", 2);
            // The pods and the blast use this aim point fixed at the start. Each missile calls
            // Aim(t) again and follows the target.
            var at = Aim(t);
            // Braced and turned on the mark, the pods swinging onto it and kindling.
            w = Over(0.45f, delegate (float k, float dt)
            {
                TurnTo(at, 240f, dt);
                headBusy = true;
                headLook = at;
                crouch = 0.4f * k;
                lean = 10f * k;
                for (int i = 0; i < 2; i++)
                {
                    // If the pods are not OK, the loop leaves the pods untouched, but the body
                    // still turns and crouches.
                    if (!this.PodsOk) break;
                    podAim[i] = at - podT[i].position;
                    podGlow[i] = k;
                }
            });
            while (w.MoveNext()) yield return null;
            float mis = 0f;
            int fired = 0;
            if (this.PodsOk) Sfx.MechSound(MechCue.Cannon, this.chest, 1f);
            w = Over(1.1f, delegate
            {
                mis += Time.deltaTime;
                // The timer fires one missile per 0.16 s and alternates hatches. About six fit in
                // 1.1 s, well under the cap of 24.
                if (fired < 24 && mis >= 0.16f)
                {
                    mis -= 0.16f;
                    fired++;
                    Fire(Hatch(fired % 2), Vector3.up * 1.2f + UnityEngine.Random.insideUnitSphere * 0.5f, Aim(t), t, 20f);
                }
            });
            while (w.MoveNext()) yield return null;
            if (this.mouthBeam != null) this.mouthBeam.Off();
            VfxKit.Explosion(at, 4f * S, BlastKind.Ordnance, Vector3.up * 10f);
            Fx3D.Flash(at, MePal.Beam, 120f * S, 10f, 0.6f);
            Fx.GroundCrack(this.OnGround(at), Vector3.up, 14f * S, true, false, false);
            KaijuWorld.Hit(this.OnGround(at), 14f * S, 160f, Vector3.down, Harm.Fire, Blow.Crush);
            KaijuWorld.Scar(this.OnGround(at), 12f * S, true);
            Anime.ImpactFrames(at, RedLock, 3, 0.07f);
            ScreenFx.Hitstop(0.22f, 0.03f);
            ScreenFx.Shake(2.4f, 0.7f);
            Sfx.Cue(KaijuCue.Explosion, at, 1f);
            // This finishing wound tops the tracked damage up toward 0.5, with a floor of 0.1. If
            // 0.3 is already dealt, the shot is 0.2; if 0.45 is dealt, it is 0.1.
            if (t.unit != null && !t.Dead && t.Giant && finish)
            {
                float shot = Mathf.Max(0.1f, 0.5f - Dealt(t));
                Ultimate.Wound(this, this.u, t, shot, 0f, Vector3.zero, true);
                this.ultDealt[t.id] = Dealt(t) + shot;
                Afire.On(this.u, t, 6f, BlastKind.Fire, 0f, 0f);
                var outv = Flat(Aim(t) - this.chest);
                if (!t.Dead) Flung.Send(t, outv, 48f * this.S, 16f * this.S, 1.3f);
            }
            for (int i = 0; i < this.foes.Count; i++)
            {
                UnitRef h = this.foes[i];
                if (h.unit == null || h.Dead || h.Giant) continue;
                Vector3 dxh = h.Center - at;
                // The range test uses the full 3D distance. The height is dropped only afterwards,
                // for the push direction.
                if (dxh.magnitude > 18f * this.S) continue;
                dxh.y = 0;
                // The push is horizontal, away from the blast, times 24, plus 18 upward. A foe
                // directly above the blast is pushed straight up.
                this.Hurt(h, 2500f, (dxh.sqrMagnitude > 0.0001f ? dxh.normalized : Vector3.up) * 24f + Vector3.up * 18f);
            }
        }
        IEnumerator Down(Vector3 away, float lie, bool already = false)
        {
            IEnumerator w;
            // downT covers the lying time plus 1.5 s for the rise and settle.
            this.downT = lie + 1.5f;
            this.bigMove = true;
            GunsOff();
            BladesIn();
            // already skips the fall and snaps the pose fully down.
            if (already) this.down = 1f;
            else
            {
                w = Over(0.55f, delegate
                {
                    // down rises at 1/0.55 per second, so from 0 it reaches 1 as the 0.55 s phase
                    // ends. Meanwhile the body slides away at 1.55·S per second.
                    this.down = Mathf.MoveTowards(this.down, 1f, Time.deltaTime / 0.55f);
                    MoveBy(away * ((0.55f + 1f) * this.S * Time.deltaTime), false);
                });
                while (w.MoveNext()) yield return null;
            }
            this.air = 0f;
            // The impact effects land on the ground 2·S behind the body, where the back hits.
            Vector3 s = this.OnGround(this.pos - fwd * (2f * this.S));
            Fx3D.DustBlast(s, 3.5f * this.S);
            Fx.GroundCrack(s, Vector3.up, 6f * this.S, false, false, false);
            Fx.Debris(s, 12, 9f);
            Fx.Blast(s, 10f * this.S, 9f);
            ScreenFx.Shake(1.4f, 0.5f);
            w = Over(lie, delegate
            {
                MoveBy(away * (1.1f * this.S * Time.deltaTime), true);
                // While lying, the body creeps away at 1.1·S per second and sag eases to zero.
                this.sag = Mathf.MoveTowards(this.sag, 0f, 10f * this.S * Time.deltaTime);
            });
            while (w.MoveNext()) yield return null;
            w = Over(0.9f, delegate
            {
                this.down = Mathf.MoveTowards(this.down, 0f, Time.deltaTime / 0.9f);
                MoveBy(away * (0.4f * this.S * Time.deltaTime), true);
            });
            while (w.MoveNext()) yield return null;
            this.jet = 0f;
            // A downward kick to sagVel makes the body dip as it finishes rising. Both legs are
            // then released to step again.
            this.sagVel -= 2f * this.S;
            for (int i = 0; i < 2; i++) this.legs[i].@set = false;
        }
    }
}
