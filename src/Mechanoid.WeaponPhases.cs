/*
 * Phase callbacks for the Mechanoid's rage rush, beam storm, decoy, frost blast, wire harvest and
 * wire sweep moves. Each nested scope class holds the state one move needs across its phases and
 * exposes methods taking Q, used as 0-to-1 progress through the phase, and T, the elapsed time
 * that timers count down by. The methods write pose fields on the Mechanoid (crouch, lean, arm and
 * foot weights, aim points), move it through MoveBy and spawn effects; some also deal damage
 * through Hurt. Counters such as moved, mis, fired, tick and hitDone carry over between calls, so
 * a scope must start fresh for each use of its move.
 */
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace FennoVio
{
    internal partial class Mechanoid : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        private sealed partial class RageRushMove
        {
            /// <summary>
            /// Eases the rush pose back out: at Q = 0 the crouch is 1, the lean 25 degrees and the
            /// arm weight full, and all three fall linearly to zero at Q = 1.
            /// </summary>
            internal void RecoverArm(float Q, float T)
            {
                float L = 1f - Q;
                owner.crouch = 1f * L;
                owner.lean = 25f * L;
                owner.armW[arm] = L;
            }
        }

        /// <summary>
        /// State for the backward hop and the four-limbed scramble: away is the retreat direction
        /// and moved is the distance already applied, which must start at zero.
        /// </summary>
        private sealed class HopBackScope
        {
            public float moved;
            public Vector3 away;
            public RageRushMove outer;

            /// <summary>
            /// Invulnerability is pushed 0.2 s ahead on every call, so it holds through the hop and
            /// lapses shortly after the calls stop.
            /// </summary>
            internal void HopBack(float Q, float T)
            {
                outer.owner.invulnUntil = Time.time + 0.2f;
                // Only the difference from the distance already covered is applied, so the total
                // tracks 9·S·Fx.Out(Q) however the frames fall; if Fx.Out gives 0.5 and then 0.8,
                // the steps are 4.5·S and then 2.7·S.
                float step = 9f * outer.owner.S * Fx.Out(Q) - moved;
                moved += step;
                outer.owner.MoveBy(away * step, false);
                // Height is a sine arc, zero at both ends and peaking at 3.5·S at Q = 0.5.
                outer.owner.air = 3.5f * outer.owner.S * Mathf.Sin(Q * Mathf.PI);
                outer.owner.quad = Q;
                // Lean swings from -10 degrees at takeoff to 15 at the end of the hop.
                outer.owner.lean = -10f + 25f * Q;
                outer.owner.TurnTo(Foot(outer.t), 600f, T);
                outer.owner.headLook = Aim(outer.t);
                if (Random.value < 0.5f) outer.owner.Ghost(0.25f, Pal.A(MePal.Rage, 0.3f));
            }

            /// <summary>
            /// Uses the same moved counter as HopBack, so the caller must reset it between the two
            /// phases or the first steps here come out negative.
            /// </summary>
            internal void Scramble(float Q, float T)
            {
                // Covers 4·S in total, by the same incremental scheme as HopBack.
                float step = 4f * outer.owner.S * Fx.Out(Q) - moved;
                moved += step;
                outer.owner.MoveBy(away * step, false);
                outer.owner.quad = 1f;
                outer.owner.crouch = 0.6f;
                outer.owner.headLook = Aim(outer.t);
                outer.owner.TurnTo(Foot(outer.t), 600f, T);
                if (Random.value < 0.6f)
                {
                    // Both hands hammering down.
                    for (int h = 0; h < 2; h++) Fx3D.DustPuff(outer.owner.OnGround(outer.owner.handPos[h]) + Vector3.up * 0.3f, 1.5f * outer.owner.S);
                }
            }
        }

        /// <summary>
        /// State for the leaping pounce: from is the start point, g the goal, and leg the foot to
        /// raise, where a negative value skips foot posing.
        /// </summary>
        private sealed class PounceScope
        {
            public Vector3 from;
            public Vector3 g;
            public int leg;
            public RageRushMove outer;

            internal void Pounce(float Q, float T)
            {
                // Places the body absolutely rather than by increments: the smoothstep lerp runs
                // from the start to 1.5·S short of the goal along the rush direction, and MoveBy
                // receives the gap to the current position.
                outer.owner.MoveBy(Vector3.Lerp(from, g - outer.dir * (1.5f * outer.owner.S), Fx.SS(0f, 1f, Q)) - outer.owner.pos, false);
                // Arc height peaks at 7·S at mid-leap while the four-limbed blend fades from 1 to
                // 0.
                outer.owner.air = 7f * outer.owner.S * Mathf.Sin(Q * Mathf.PI);
                outer.owner.quad = 1f - Q;
                outer.owner.lean = Mathf.Lerp(10f, -18f, Q);
                if (leg >= 0)
                {
                    // The foot target sweeps from 1.5·S above the hips to 2·S below them as Q runs
                    // from 0 to 1, and its weight rises in step.
                    outer.owner.footAim[leg] = outer.owner.hips + (outer.owner.fwd * 1.5f + Vector3.up * (1.5f - 3.5f * Q)) * outer.owner.S;
                    outer.owner.footW[leg] = Q;
                }
                if (Random.value < 0.4f) outer.owner.Ghost(0.25f, Pal.A(MePal.Rage, 0.3f));
            }

            /// <summary>
            /// Unwinds the landing lean, the foot weight and the crouch linearly to zero; leg is
            /// checked again because footW has no entry for a negative index.
            /// </summary>
            internal void Land(float Q, float T)
            {
                outer.owner.lean = -18f * (1f - Q);
                if (leg >= 0) outer.owner.footW[leg] = 1f - Q;
                outer.owner.crouch = 0.8f * (1f - Q);
            }
        }

        /// <summary>
        /// State for the forward rush; moved must start at zero.
        /// </summary>
        private sealed class ChargeScope
        {
            public float moved;
            public RageRushMove outer;

            internal void Charge(float Q, float T)
            {
                // Same incremental scheme as the hop, totalling 11·S along the rush direction.
                float step = 11f * outer.owner.S * Fx.Out(Q) - moved;
                moved += step;
                outer.owner.MoveBy(outer.dir * step, false);
                outer.owner.quad = 1f;
                outer.owner.crouch = 0.7f;
                // Turn rate 360 against 600 in the hop, so course changes are slower at full
                // charge.
                outer.owner.TurnTo(Foot(outer.t), 360f, T);
                outer.owner.headLook = Aim(outer.t);
                if (Random.value < 0.7f)
                {
                    for (int h = 0; h < 2; h++) Fx3D.DustPuff(outer.owner.OnGround(outer.owner.handPos[h]) + Vector3.up * 0.3f, 1.6f * outer.owner.S);
                    // Draws a dirt trail from the body back 2.5·S opposite the rush, lifted 0.2
                    // above the ground.
                    Fx.Line(outer.owner.OnGround(outer.owner.pos) + Vector3.up * 0.2f,
                        outer.owner.OnGround(outer.owner.pos) - outer.dir * (2.5f * outer.owner.S) + Vector3.up * 0.2f,
                        0.6f * outer.owner.S, new Color(0.45f, 0.4f, 0.34f, 0.5f), 0.8f, false);
                }
            }
        }

        /// <summary>
        /// State for the combined beam storm. at is the current aim point; m gates the mouth beam
        /// damage and the open mouth, a gates arm missiles, and g gates the damage from both
        /// gun-arm beams.
        /// </summary>
        private sealed class StormScope
        {
            public UnitRef t;
            public Vector3 at;
            public Mechanoid mech;
            public bool m;
            public bool a;
            public bool g;
            public float mis;
            public int fired;
            public float tick;

            internal void WindUp(float Q, float T)
            {
                // at is refreshed only while the target is alive, so if it dies the wind-up keeps
                // aiming at the last point.
                if (t.unit != null && !t.Dead) at = Aim(t);
                mech.StormPose(at, m, a, g, Fx.SS(0f, 0.6f, Q));
                mech.StormGlow(m, a, g, Q);
            }

            internal void Fire(float Q, float T)
            {
                // The aim slides toward the target at no more than 40·S per unit of T, so fast
                // targets can outrun the beams.
                if (t.unit != null && !t.Dead) at = Vector3.MoveTowards(at, Aim(t), 40f * mech.S * T);
                mech.StormPose(at, m, a, g, 1f);
                // Beam strength stays 1 until Q = 0.85, then falls linearly to 0 at Q = 1; at Q =
                // 0.925 it is 0.5.
                mech.StormBeams(at, m, g, Mathf.Min(1f, (1f - Q) / 0.15f));
                mis -= T;
                // Launches a missile every 0.12 s with a cap of 8, alternating arms through fired
                // % 2.
                if (a && mis <= 0f && fired < 8)
                {
                    mis = 0.12f;
                    mech.ArmMissile(fired % 2, t, at);
                    fired++;
                }
                tick += T;
                // Damage is dealt in 0.1 s ticks; subtracting rather than zeroing the timer keeps
                // the remainder, so the tick rate holds under uneven frames.
                if (tick < 0.1f) return;
                tick -= 0.1f;
                for (int i = 0; i < mech.foes.Count; i++)
                {
                    UnitRef f = mech.foes[i];
                    if (f.unit == null || f.Dead) continue;
                    // Hit radius around each beam segment: 3.2·S for giants, otherwise 1.9·S plus
                    // 0.3 per unit of the foe's size.
                    float R = f.Giant ? 3.2f * mech.S : 1.9f * mech.S + 0.3f * Hydra.SizeOf(f);
                    float damage = 0f;
                    // Hits from one tick add up: a non-titan crossed by the mouth and both gun
                    // beams takes 65 + 55 + 55 = 175.
                    if (m && SegDist(Aim(f), mech.mouthPos, at) < R) damage += IsTitan(f) ? 75f : 65f;
                    if (g) for (int arm = 0; arm < 2; arm++)
                            if (SegDist(Aim(f), mech.muzzle[arm], at) < R) damage += 55f;
                    // Titans take no knockback; other foes are pushed upward.
                    if (damage > 0f) mech.Hurt(f, damage, IsTitan(f) ? Vector3.zero : Vector3.up * 5f);
                }
            }

            /// <summary>
            /// Unwinds the crouch and lean; arm weights are only ever lowered, never raised, by the
            /// Min with L.
            /// </summary>
            internal void Recover(float Q, float T)
            {
                float L = 1f - Q;
                mech.crouch = 0.6f * L;
                mech.lean = 5f * L;
                mech.mouthOpen = m ? L : 0f;
                mech.armW[0] = Mathf.Min(mech.armW[0], L);
                mech.armW[1] = Mathf.Min(mech.armW[1], L);
            }
        }

        /// <summary>
        /// State for the beam-clash decoy. k is the decoy's fraction along the line from the chest
        /// front to the beam source, win picks which way the clash resolves, and m, a and g are
        /// used as in the storm.
        /// </summary>
        private sealed class DecoyScope
        {
            public Mechanoid mech;
            public float k;
            public bool win;
            public bool m;
            public bool a;
            public bool g;
            public float mis;
            public int fired;
            public float fxT;
            public float k0;

            internal void Hold(float Q, float T)
            {
                // Refreshed to 0.6 s ahead on every call, so the Mechanoid cannot be hurt while
                // holding the clash.
                mech.invulnUntil = Time.time + 0.6f;
                // k starts at 0.5, wobbles over 2.5 sine cycles whose size shrinks to nothing, and
                // drifts by ±0.12·Q²; at Q = 1 the sine is zero, leaving 0.62 for a win and 0.38
                // for a loss.
                k = 0.5f + 0.14f * Mathf.Sin(Q * Mathf.PI * 5f) * (1f - Q)
                            + (win ? 0.12f : -0.12f) * Q * Q;
                mech.decoy = Vector3.Lerp(mech.chestFront, mech.beamFrom, k);
                mech.StormPose(mech.decoy, m, a, g, 1f);
                mech.StormBeams(mech.decoy, m, g, 1f);
                mech.crouch = 0.9f;
                mech.lean = 8f;
                // The Mechanoid is pushed back at 1.2·S per unit of T while it holds.
                mech.MoveBy(-mech.fwd * (1.2f * mech.S * T), false);
                mis -= T;
                if (a && mis <= 0f && fired < 8)
                {
                    mis = 0.12f;
                    // Missiles fired here get no target unit and fly at the decoy point.
                    mech.ArmMissile(fired % 2, null, mech.decoy);
                    fired++;
                }
                fxT -= T;
                // Effects are throttled to one burst per 0.04 s; their radius R grows from 3·S to
                // 6·S over the phase.
                if (fxT > 0f) return;
                fxT = 0.04f;
                float R = (3f + 3f * Q) * mech.S;
                Fx.Star(mech.decoy, R * 1.6f, Color.white, 0.06f);
                Fx.Star(mech.decoy, R * 2.4f, mech.beamCol, 0.06f);
                Fx3D.Flash(mech.decoy, Color.white, 40f * mech.S, 5f, 0.06f);
                for (int i = 0; i < 3; i++)
                    Zap(mech.decoy, mech.decoy + Random.onUnitSphere * (R * 2.2f), 0.2f * mech.S, 0.06f, i == 0 ? mech.beamCol : MePal.Beam);
                Fx3D.Sparks(mech.decoy, Random.onUnitSphere, 8, 16f, Color.white, MePal.Beam, 0.06f);
                if (Random.value < 0.4f)
                    Fx.Ring(mech.decoy, Fx.Rot(mech.beamFrom - mech.chestFront, Vector3.up),
                        R, R * 2.5f, 0.15f, Pal.A(Color.white, 0.5f), true, true);
                Vector3 G = mech.OnGround(mech.decoy);
                if (Random.value < 0.4f) Fx3D.DustPuff(G + Vector3.up * 0.4f, 3f * mech.S);
                ScreenFx.Shake(0.6f + 0.6f * Q, 0.1f);
            }

            internal void Resolve(float Q, float T)
            {
                mech.invulnUntil = Time.time + 0.6f;
                // Eases from k0 toward the beam source on a win or the chest on a loss, with Q² so
                // the push speeds up toward the end; beams fade out only on a loss.
                mech.decoy = Vector3.Lerp(mech.chestFront, mech.beamFrom, Mathf.Lerp(k0, win ? 1f : 0f, Q * Q));
                mech.StormBeams(mech.decoy, m, g, win ? 1f : 1f - Q);
            }

            internal void Recover(float Q, float T)
            {
                mech.crouch = 0.9f * (1f - Q);
                mech.lean = 8f * (1f - Q);
            }
        }

        /// <summary>
        /// State for the chest frost blast; dir is the blast direction used for the recoil, t the
        /// target unit.
        /// </summary>
        private sealed class FrostScope
        {
            public Mechanoid mech;
            public UnitRef t;
            public float fxT;
            public float ring;
            public Vector3 dir;

            /// <summary>
            /// Opens the chest and spreads the arms back and down on the smoothstepped progress u,
            /// with the head looking 4·S above the target.
            /// </summary>
            internal void Open(float Q, float T)
            {
                float u = Fx.SS(0f, 1f, Q);
                mech.TurnTo(Foot(t), 200f, T);
                mech.crouch = 0.7f * u;
                mech.lean = -12f * u;
                mech.chestOpen = u;
                mech.headLook = Aim(t) + Vector3.up * (4f * mech.S);
                for (int h = 0; h < 2; h++)
                {
                    mech.armAim[h] = mech.shoulderPos[h] + (mech.right * ((h == 0 ? -1f : 1f) * 3f) - Vector3.up * 1.4f - mech.fwd * 1.6f) * mech.S;
                    mech.armW[h] = u;
                }
            }

            /// <summary>
            /// Turn rate drops to 60 while charging, so the aim is nearly locked.
            /// </summary>
            internal void Charge(float Q, float T)
            {
                mech.TurnTo(Foot(t), 60f, T);
                mech.chestOpen = 1f;
                mech.headLook = Aim(t) + Vector3.up * (4f * mech.S);
                Vector3 P = mech.chestFront;
                Fx.Star(P, (1f + 3.5f * Q) * mech.S, MePal.FrostCore, 0.06f);
                VfxKit.Charge(P, mech.fwd, Q, 0.8f * mech.S, BeamStyle.Frost, mech.GetInstanceID() * 8 + 1);
                fxT -= T;
                // Particle bursts are throttled to one per 0.03 s.
                if (fxT > 0f) return;
                fxT = 0.03f;
                for (int i = 0; i < 3; i++)
                {
                    float A = Random.value * Mathf.PI * 2f;
                    // Streaks start farther out early and converge: the base distance shrinks from
                    // 8·S to 3·S, times a random 0.7–1.2.
                    float D = (8f - 5f * Q) * mech.S * Random.Range(0.7f, 1.2f);
                    Vector3 O = P + (mech.right * Mathf.Cos(A) + Vector3.up * Mathf.Sin(A) + mech.fwd * 0.4f) * D;
                    // Each streak bends through a midpoint rotated 0.9 radians and at 45% of the
                    // distance before reaching the core.
                    Vector3 J = P + (mech.right * Mathf.Cos(A + 0.9f) + Vector3.up * Mathf.Sin(A + 0.9f)) * (D * 0.45f);
                    Fx.Line(O, J, 0.12f * mech.S, Pal.A(i == 0 ? MePal.FrostCore : MePal.Frost, 0.75f), 0.12f, true);
                    Fx.Line(J, P, 0.08f * mech.S, Pal.A(MePal.FrostCore, 0.6f), 0.08f, true);
                }
                if (Random.value < 0.5f) Zap(P + Random.onUnitSphere * ((6f - 4f * Q) * mech.S), P, 0.12f * mech.S, 0.06f, MePal.Frost);
                for (int i = 0; i < 2; i++)
                {
                    Vector3 C = Vector3.Lerp(mech.hips, mech.visor, Random.value) + Random.insideUnitSphere * (2f * mech.S);
                    Fx.Line(C, C + Random.onUnitSphere * (0.5f * mech.S), 0.1f * mech.S, Pal.A(MePal.FrostCore, 0.8f), 0.6f, true);
                }
                if (Random.value < 0.4f) Fx3D.Steam(mech.OnGround(mech.pos + Random.insideUnitSphere * (4f * mech.S)) + Vector3.up * 0.3f, 2, 2.4f * mech.S);
                // The accumulator fills at 6 per unit of T, so a ground ring and crack appear
                // about every 1/6 s; resetting to 0 discards the overshoot.
                ring += T * 6f;
                if (ring >= 1f)
                {
                    ring = 0f;
                    Fx.Ring(mech.OnGround(mech.pos) + Vector3.up * 0.15f, Fx.Rot(Vector3.up, Vector3.forward),
                        (2f + 5f * Q) * mech.S, (3f + 6f * Q) * mech.S, 0.5f, Pal.A(MePal.FrostCore, 0.35f), true, true);
                    Fx.GroundCrack(mech.OnGround(mech.pos + Random.insideUnitSphere * (5f * mech.S * Q)), Vector3.up, 1.6f * mech.S, false, false, false);
                }
                if (Random.value < 0.3f) Fx.Ring(P, Fx.Rot(mech.fwd, Vector3.up), (6f - 5f * Q) * mech.S, 0.6f * mech.S, 0.18f, Pal.A(MePal.Frost, 0.6f), true, true);
            }

            internal void Recoil(float Q, float T)
            {
                // Speed is 2.2·S / 0.25 per unit of T, so a recoil phase whose T values sum to
                // 0.25 slides back exactly 2.2·S.
                mech.MoveBy(-dir * (2.2f * mech.S * T / 0.25f), false);
                mech.lean = Mathf.Lerp(-12f, 8f, Q);
                mech.crouch = 0.7f + 0.4f * Q;
                if (Random.value < 0.6f) Fx3D.Steam(mech.chestFront + Random.insideUnitSphere * mech.S, 1, 1.6f * mech.S);
            }

            /// <summary>
            /// Closes the chest and unwinds the lean, crouch and both arm weights linearly from
            /// their recoil values to zero.
            /// </summary>
            internal void Close(float Q, float T)
            {
                float L = 1f - Q;
                mech.chestOpen = L;
                mech.lean = 8f * L;
                mech.crouch = 1.1f * L;
                mech.armW[0] = L;
                mech.armW[1] = L;
                if (Random.value < 0.3f) Fx3D.Steam(mech.chestFront, 1, 1.4f * mech.S);
            }
        }

        /// <summary>
        /// State for the wire grab and slam. Index i runs over n marks: ks picks the wire origin,
        /// offs the hit point on a titan, and start, lift, rad and downAt hold the path points.
        /// hitDone makes each landing fire once; stopped makes the hitstop fire once per slam.
        /// </summary>
        private sealed class HarvestScope
        {
            public Mechanoid mech;
            public UnitRef t;
            public List<UnitRef> marks;
            public bool titan;
            public Vector3[] offs;
            public Vector3[] ends;
            public List<int> ks;
            public int n;
            public Vector3[] start;
            public float y0;
            public float sd;
            public float[] lift;
            public float[] rad;
            public Vector3[] downAt;
            public bool[] hitDone;
            public bool stopped;

            internal void Reach(float Q, float T)
            {
                mech.TurnTo(Foot(t), 240f, T);
                mech.crouch = 0.4f * Q;
                for (int h = 0; h < 2; h++)
                {
                    Vector3 D = Aim(t) - mech.shoulderPos[h];
                    // Falls back to the forward axis when the target is almost at the shoulder,
                    // since normalizing a near-zero vector gives no usable direction.
                    mech.armAim[h] = mech.shoulderPos[h] + (D.sqrMagnitude > 0.0001f ? D.normalized : mech.fwd) * (4f * mech.S);
                    mech.armW[h] = Q;
                }
            }

            internal void Cast(float Q, float T)
            {
                for (int i = 0; i < n; i++)
                {
                    // On a titan every wire goes to the titan's aim point plus its offset;
                    // otherwise to the mark's centre. If the mark is gone the wire stays where it
                    // last reached.
                    Vector3 tgt = marks[i].unit != null ? (titan ? Aim(t) + offs[i] : marks[i].Center) : ends[i];
                    ends[i] = Vector3.Lerp(mech.WireFrom(ks[i]), tgt, Q);
                    mech.Wire(mech.WireFrom(ks[i]), ends[i], false);
                    Fx.Star(ends[i], 0.6f * mech.S, Color.white, 0.05f);
                }
            }

            internal void Reel(float Q, float T)
            {
                // Q² makes the reel start slowly and speed up.
                float u = Q * Q;
                mech.crouch = 0.9f * Fx.SS(0f, 1f, Q);
                mech.lean = -18f * Fx.SS(0f, 1f, Q);
                for (int i = 0; i < n; i++)
                {
                    Vector3 D = mech.pos - start[i];
                    // Flattening the offset keeps the pull horizontal; the rise comes only from
                    // the separate up term, reaching 2.5·S inward and 3·S up at Q = 1.
                    D.y = 0f;
                    mech.carryAt[i] = start[i] + D.normalized * (2.5f * mech.S * u) + Vector3.up * (3f * mech.S * u);
                    ends[i] = marks[i].unit != null ? marks[i].Center : mech.carryAt[i];
                    mech.Wire(mech.WireFrom(ks[i]), ends[i], false);
                }
                for (int h = 0; h < 2; h++)
                {
                    mech.armAim[h] = mech.shoulderPos[h] + (-mech.fwd * 1.6f - Vector3.up * 1.5f + mech.right * (h == 0 ? -1.2f : 1.2f)) * mech.S;
                    mech.armW[h] = 1f;
                }
            }

            internal void Swing(float Q, float T)
            {
                float u1 = Fx.SS(0f, 1f, Q);
                // Body yaw turns through 200 degrees times sd; its sign sets the direction.
                mech.yaw = y0 + sd * 200f * u1;
                mech.twist = sd * 35f * Mathf.Sin(Q * Mathf.PI);
                mech.crouch = Mathf.Lerp(0.9f, 0.4f, Q);
                mech.lean = Mathf.Lerp(-18f, 8f, Q);
                mech.weave = -sd * 0.8f * mech.S * Mathf.Sin(Q * Mathf.PI);
                for (int i = 0; i < n; i++)
                {
                    // Marks trail the swing in groups of four: mark 3 runs 0.18 behind mark 0, and
                    // mark 4 runs level with mark 0 again.
                    float th = Mathf.Clamp01(u1 - 0.06f * (i % 4));
                    float a2 = lift[i] + sd * 200f * th;
                    // Each mark's radius eases from its own start toward 7·S, and its height rises
                    // by up to 10·S at mid-swing, scaled by 0.85, 0.93 or 1.01 through i % 3.
                    float rr = Mathf.Lerp(rad[i], 7f * mech.S, Mathf.Sin(th * Mathf.PI * 0.5f));
                    mech.carryAt[i] = mech.pos + Quaternion.Euler(0, a2, 0) * Vector3.forward * rr
                                 + Vector3.up * (3f * mech.S + 10f * mech.S * Mathf.Sin(th * Mathf.PI) * (0.85f + 0.08f * (i % 3)));
                    ends[i] = marks[i].unit != null ? marks[i].Center : mech.carryAt[i];
                    mech.Wire(mech.WireFrom(ks[i]), ends[i], false);
                }
                for (int h = 0; h < 2; h++)
                {
                    Vector3 pull = mech.chest + (Vector3.up * 3.5f + mech.right * ((h == 0 ? -1f : 1f) * 1.2f) - mech.fwd * (1.5f - 2.5f * Q)) * mech.S;
                    mech.armAim[h] = pull;
                    mech.armW[h] = 1f;
                }
                if (Random.value < 0.3f)
                    Fx3D.DustPuff(mech.OnGround(mech.pos + mech.right * (Random.Range(-1.5f, 1.5f) * mech.S)) + Vector3.up * 0.3f, 1.8f * mech.S);
            }

            internal void Slam(float Q, float T)
            {
                mech.lean = Mathf.Lerp(8f, 28f, Mathf.Min(1f, Q * 2f));
                mech.crouch = Mathf.Lerp(0.4f, 1f, Mathf.Min(1f, Q * 2f));
                for (int h = 0; h < 2; h++)
                {
                    mech.armAim[h] = mech.OnGround(mech.pos + mech.fwd * (4f * mech.S) + mech.right * ((h == 0 ? -1.5f : 1.5f) * mech.S))
                                + Vector3.up * (0.8f * mech.S);
                    mech.armW[h] = 1f;
                }
                for (int i = 0; i < n; i++)
                {
                    // Each mark's drop spans 0.16 / (0.16 + 0.025·n) of the phase and starts 0.025
                    // later than the last. With n = 4, mark 0 lands at Q ≈ 0.62 and mark 3 at Q ≈
                    // 0.90, and every mark lands before Q = 1.
                    float th = Mathf.Clamp01((Q * (0.16f + 0.025f * n) - 0.025f * i) / 0.16f);
                    // Q² easing on th makes each mark fall faster just before impact.
                    mech.carryAt[i] = Vector3.Lerp(start[i], downAt[i] + Vector3.up * (0.6f * mech.S), th * th);
                    ends[i] = marks[i].unit != null ? marks[i].Center : mech.carryAt[i];
                    mech.Wire(mech.WireFrom(ks[i]), ends[i], false);
                    if (th >= 1f && !hitDone[i])
                    {
                        hitDone[i] = true;
                        UnitRef q = marks[i];
                        Vector3 at = downAt[i];
                        Fx3D.DustBlast(at, 1.8f * mech.S);
                        Fx.GroundCrack(at, Vector3.up, 3f * mech.S, false, false, false);
                        Fx.Debris(at, 6, 7f);
                        Fx.Ring(at + Vector3.up * 0.3f, Fx.Rot(Vector3.up, Vector3.forward),
                            0.5f * mech.S, 5f * mech.S, 0.25f, Pal.A(Color.white, 0.5f), true, true);
                        ScreenFx.Shake(0.7f, 0.12f);
                        if (q.unit != null)
                        {
                            // The unit is removed from the carry list before the damage and the
                            // downward fling are applied.
                            mech.carry.Remove(q);
                            mech.Hurt(q, 300f, Vector3.zero);
                            Hydra.Fling(q, Vector3.down * 22f + Random.insideUnitSphere * 3f);
                            Crater.Track(q, Hydra.SizeOf(q));
                            // Only the first landing that hits a live unit triggers the hitstop,
                            // so several slams do not stack pauses.
                            if (!stopped)
                            {
                                stopped = true;
                                ScreenFx.Hitstop(0.07f, 0.05f);
                            }
                        }
                    }
                }
            }

            internal void Release(float Q, float T)
            {
                // Forward drift slows linearly to zero, while every wire end is drawn back to its
                // origin.
                mech.MoveBy(mech.fwd * (6f * mech.S * T * (1f - Q)), false);
                for (int i = 0; i < n; i++) mech.Wire(mech.WireFrom(ks[i]), Vector3.Lerp(ends[i], mech.WireFrom(ks[i]), Q), false);
            }

            /// <summary>
            /// Clears the twist at once and unwinds the crouch, the lean and both arm weights from
            /// their slam values.
            /// </summary>
            internal void Settle(float Q, float T)
            {
                float D = 1f - Q;
                mech.twist = 0f;
                mech.crouch = D;
                mech.lean = 28f * D;
                mech.armW[0] = D;
                mech.armW[1] = D;
            }
        }

        private sealed partial class WireSweep
        {
            /// <summary>
            /// State for the eight-wire grab on one target; the loops index ends, offs and ks up to
            /// 8, so each must hold at least eight entries.
            /// </summary>
            public Mechanoid owner;
            public Vector3 toward;
            public UnitRef t;
            public bool bid;
            public Vector3[] ends;
            public Vector3[] offs;
            public List<int> ks;
            public float tick;
            public float b0;
            public float span;
            public float r0;
            public float rL;
            public bool held;
            public Vector3 at;
            public Vector3 land;
            public float y0;
            public float sd;
            public float trench;
            public Vector3 lastAt;
            public Vector3 dir;
            public Vector3 g;

            internal void Drag(float Q, float T)
            {
                // W makes 2.5 sine cycles per phase, so the Mechanoid rocks toward and away from
                // the target.
                float W = Mathf.Sin(Q * Mathf.PI * 5f);
                owner.MoveBy(toward * (1.6f * owner.S * W * T), false);
                // The target is pulled back only on the negative half of each wave, because of the
                // Max with zero; the positive half moves only the Mechanoid.
                owner.BidMove(t, -toward * (1.3f * owner.S * Mathf.Max(0f, -W) * T));
                owner.crouch = 0.9f;
                owner.lean = -10f - 4f * W;
                if (bid) owner.BidPose(t, Foot(t) + toward * 10f, true, Aim(t) - toward * (3f * owner.S), 0.6f);
                for (int i = 0; i < 8; i++)
                {
                    ends[i] = Aim(t) + offs[i];
                    // Wire ends jitter by up to 0.15·S each call to look strained.
                    owner.Wire(owner.WireFrom(ks[i]), ends[i] + Random.insideUnitSphere * (0.15f * owner.S), false);
                    if (Random.value < 0.15f) Fx3D.Sparks(owner.WireFrom(ks[i]), toward, 2, 6f, Color.white, MePal.Hazard, 0.04f);
                }
                for (int h = 0; h < 2; h++)
                {
                    owner.armAim[h] = owner.shoulderPos[h] + toward * ((3.2f + 0.8f * W) * owner.S);
                    owner.armW[h] = 1f;
                }
            }

            internal void Shock(float Q, float T)
            {
                owner.crouch = 0.6f;
                owner.lean = -6f;
                // The pose weight shakes at 40 radians per unit of Q around 0.55.
                if (bid) owner.BidPose(t, owner.pos, false, Aim(t) + Random.insideUnitSphere * (2f * owner.S), 0.4f + 0.3f * Mathf.Sin(Q * 40f));
                for (int i = 0; i < 8; i++)
                {
                    ends[i] = Aim(t) + offs[i];
                    owner.Wire(owner.WireFrom(ks[i]), ends[i], true);
                    if (Random.value < 0.2f) Fx3D.Sparks(ends[i], Vector3.up, 3, 8f, MePal.BeamCore, MePal.Beam, 0.04f);
                }
                Fx3D.Flash(Aim(t), MePal.Beam, 20f * owner.S, 3f, 0.06f);
                if (Random.value < 0.5f)
                    Zap(Aim(t) + Random.insideUnitSphere * (2f * owner.S), owner.OnGround(Foot(t) + Random.insideUnitSphere * (5f * owner.S)), 0.15f * owner.S, 0.06f, MePal.Beam);
                tick += T;
                if (tick < 0.1f) return;
                tick -= 0.1f;
                // Share is called once per 0.1 s tick, keeping the remainder as in the storm
                // damage.
                owner.Share(t, 0.007f);
            }

            internal void Heave(float Q, float T)
            {
                owner.crouch = 1f;
                owner.lean = -22f * Fx.SS(0f, 1f, Q);
                // Both back away from the target, the target at 1.5·S against the Mechanoid's
                // 1.2·S per unit of T, so the target ends up being dragged farther.
                owner.MoveBy(-toward * (1.2f * owner.S * T), false);
                owner.BidMove(t, -toward * (1.5f * owner.S * T));
                for (int i = 0; i < 8; i++) owner.Wire(owner.WireFrom(ks[i]), Aim(t) + offs[i], true);
                for (int h = 0; h < 2; h++)
                {
                    owner.armAim[h] = owner.shoulderPos[h] + (-toward * 1.4f - Vector3.up * 1.4f) * owner.S;
                    owner.armW[h] = 1f;
                }
                if (Random.value < 0.6f) Fx3D.DustPuff(owner.OnGround(owner.pos) + Vector3.up * 0.3f, 2.2f * owner.S);
            }
        }
    }
}
