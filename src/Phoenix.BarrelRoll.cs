/*
 * Fire attacks for the phoenix, run as per-frame coroutines that step with Time.deltaTime and
 * yield null once a frame: a widening fire gust, the barrel roll with its delayed blast and burns,
 * a grapple approach, a small dive with a climb away, a victory perch, and helpers for the
 * ultimate dive. Nested routines such as Unroll, Over and ClimbAway are driven by calling MoveNext
 * in a loop, so they run inside the caller's frames rather than as separate coroutines. Each frame
 * these routines write shared pose fields such as barrel, pitch, bank, glow, wingSweep and tuck.
 * BarrelRoll hands the foes it marked on its pass to BoomLater, which deals the damage about two
 * seconds later and starts Burn on each foe it hits.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Phoenix : MonoBehaviour, IKaiju, IBeamEvader
    {
        IEnumerator GustWave(Vector3 origin, Vector3 dir)
        {
            // Ids of foes already hit, so each foe is struck at most once per wave.
            HashSet<int> done = new HashSet<int>();
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            Quaternion face = Fx.Rot(dir, Vector3.up);
            float r = 0;
            // The front advances at 62*S per second, so it reaches max in about 0.68 s, whatever
            // the frame rate.
            float max = 42f * S;
            float fxT = 0;
            while (r < max)
            {
                float dt = Time.deltaTime;
                r += 62f * S * dt;
                // Half-width of the wedge at the front: 5*S at the origin, growing by 0.62 per
                // unit of reach.
                float top = 5f * S + r * 0.62f;
                Vector3 front = origin + dir * r;
                fxT -= dt;
                // Effects are throttled to one burst every 0.035 s, while the hit test below runs
                // every frame.
                if (fxT <= 0)
                {
                    fxT = 0.035f;
                    // Ring alpha fades from 0.65 at the start to 0.15 at full reach.
                    Fx.Ring(front, face, top * 0.5f, top, 0.16f, Pal.A(PhPal.Fire, 0.5f * (1 - r / max) + 0.15f), true);
                    for (int k = 0; k < 4; k++)
                    {
                        Vector3 seg = front + side * (Random.Range(-1f, 1f) * top) + Vector3.up * (Random.Range(-1f, 3f) * S);
                        Fx.Line(seg - dir * (Random.Range(5f, 10f) * S), seg, 0.3f * S,
                            Pal.A(k % 2 == 0 ? PhPal.Fire : PhPal.FireCore, 0.7f), 0.14f, true);
                        if (k == 0) Fx3D.Fireball(seg, 1.1f * S, false);
                        Fx3D.Embers(seg, 3, 2f * S, false);
                    }
                    Vector3 gp = OnGround(front + side * (Random.Range(-1f, 1f) * top));
                    Fx3D.DustPuff(gp + Vector3.up * 0.4f, 3 * S);
                    Fx3D.Pebbles(gp + Vector3.up * 0.2f, dir + Vector3.up * 0.5f, 5, 14f, S);
                    if (Random.value < 0.5f) HeatScar(gp, 2.2f * S);
                    // About one burst in four throws a rock outward along the gust.
                    if (Random.value < 0.25f)
                        HyRock.Launch(this, gp + Vector3.up * 0.5f,
                            dir * Random.Range(12f, 20f) + Vector3.up * Random.Range(5f, 9f) + side * Random.Range(-4f, 4f),
                            Random.Range(0.4f, 0.9f) * S, 70f);
                    Fx.Blast(front, top, 8);
                }
                for (int k = 0; k < foes.Count; k++)
                {
                    UnitRef o = foes[k];
                    if (o.unit == null || o.Dead || done.Contains(o.id)) continue;
                    Vector3 rel = Aim(o) - origin;
                    float along = Vector3.Dot(rel, dir);
                    float wide = Mathf.Abs(Vector3.Dot(rel, side));
                    // A foe within 8*S of the origin (11*S for a giant) counts as caught, even if
                    // it is behind or beside the wedge.
                    bool atch = rel.magnitude < 8f * S + (o.Giant ? 3f * S : 0);
                    // Otherwise the foe must lie between the origin and the front and inside the
                    // wedge; e.g. with r = 20*S, a foe 10*S along may be up to 5*S + 6.2*S =
                    // 11.2*S to either side (3*S more for a giant).
                    if (!atch && (along < 0 || along > r || wide > 5f * S + along * 0.62f + (o.Giant ? 3f * S : 0))) continue;
                    if (Mathf.Abs(rel.y) > 14f * S) continue;
                    done.Add(o.id);
                    // A caught foe close to the origin is also pushed outward from it, so it is
                    // not shoved straight along dir.
                    Vector3 push = (dir + (atch && along < 2f * S ? new Vector3(rel.x, 0, rel.z).normalized : Vector3.zero)).normalized;
                    HyFall.Smolder(o, 2f, BlastKind.Fire);
                    // Titans take no Hurt here: they are scorched, lose a 0.08 Share and are
                    // shoved instead.
                    if (!IsTitan(o))
                    {
                        Hurt(o, 240f, push * 26f + Vector3.up * 9f);
                        Crater.Track(o, Hydra.SizeOf(o));
                    }
                    else
                    {
                        Blaze(Aim(o), 1.2f);
                        Share(o, 0.08f);
                        Shove(o, push, 10f * S, 0.9f, false, false);
                    }
                }
                yield return null;
            }
        }

        /// <summary>
        /// Comet trail for both rolls: wing-tip streaks every call, body fire every 0.04 s; k
        /// scales fireball size, ring radius and flash strength. The caller owns lastTip and must
        /// pass the same array each frame.
        /// </summary>
        private void Comet(float dt, float k, Vector3[] lastTip)
        {
            for (int s = 0; s < 2; s++)
            {
                // A tip that moved 20*S or more since the last call draws no streak.
                if ((lastTip[s] - wingTip[s]).sqrMagnitude < 400f * S * S)
                    Fx.Line(lastTip[s], wingTip[s], 0.5f * S, Pal.A(s == 0 ? PhPal.Fire : PhPal.FireCore, 0.85f), 0.35f, true);
                lastTip[s] = wingTip[s];
            }
            Rush(bodyFwd, 9f);
            cometT -= dt;
            // cometT throttles the heavier effects; the streaks above still draw every frame.
            if (cometT > 0) return;
            cometT = 0.04f;
            Fx3D.Fireball(C - bodyFwd * (2.5f * S) + Random.insideUnitSphere * (1.5f * S), 0.9f * k * S, false);
            Fx3D.Embers(C - bodyFwd * (2f * S), 4, 2f * S, false);
            Fx.Ring(C + bodyFwd * (3.5f * S), Fx.Rot(bodyFwd, Vector3.up), 1f * S, (3f + 2.5f * k) * S, 0.14f, Pal.A(PhPal.Fire, 0.45f), true);
            Fx3D.Flash(C, PhPal.Fire, 20f * S, 3f * k, 0.08f);
        }

        private void Firework(Vector3 at)
        {
            Blaze(at, 3f);
            Color[] cols = new Color[] { PhPal.Fire, PhPal.FireCore, PhPal.Gold, Color.white };
            for (int k = 0; k < 20; k++)
            {
                Vector3 d = Random.onUnitSphere;
                // The vertical part is forced upward before normalizing, so the sparks fan out
                // over the upper half only.
                d.y = Mathf.Abs(d.y) * 0.8f + 0.1f;
                Vector3 e = at + d.normalized * (Random.Range(8f, 15f) * S);
                // The four colours cycle, five rays each across the 20 rays.
                Color c = cols[k % cols.Length];
                Fx.Line(at, e, 0.35f * S, Pal.A(c, 0.85f), 0.5f, true);
                Fx.Star(e, Random.Range(1.2f, 2.2f) * S, c, 0.45f);
                Fx3D.Embers(e, 4, 2f * S, false);
            }
            for (int k = 0; k < 2; k++)
                Fx.Ring(at, Fx.Rot(Vector3.up, Vector3.forward), (1f + k) * S, (14f + 6f * k) * S, 0.4f + 0.15f * k,
                    Pal.A(PhPal.Fire, 0.7f - 0.2f * k), true);
            Fx3D.Flash(at, PhPal.FireCore, 40f * S, 6f, 0.3f);
        }

        IEnumerator Unroll(float seconds, float climb)
        {
            float b0 = barrel;
            // The next whole turn at or above the current roll, so the spin finishes upright; e.g.
            // barrel 1000 gives 1080, and 720 stays 720.
            float b1 = Mathf.Ceil(b0 / 360f) * 360f;
            Flap(1.3f, 40f);
            IEnumerator e = Over(seconds, (p, dt) =>
            {
                float w = 1 - p;
                barrel = Mathf.Lerp(b0, b1, p);
                // Multiplying by 1 - p each frame drives pitch and bank toward zero, more sharply
                // as p grows.
                pitch *= w;
                bank *= w;
                wingSweep = Mathf.MoveTowards(wingSweep, 0, 40f * dt);
                glow = Mathf.MoveTowards(glow, 0, 2f * dt);
                airSpeed = Mathf.MoveTowards(airSpeed, 20f * S, 25f * S * p * dt);
                // Climb rate fades to zero over the unroll.
                alt += climb * (1 - p) * dt;
                MoveBy(fwd * (airSpeed * dt));
            });
            while (e.MoveNext()) yield return null;
            // Safe to reset because b1 is a whole number of turns, so the pose does not jump.
            barrel = 0;
        }

        // Spinning run-up towards the target, then a straight flaming pass through it; the blast
        // along the pass follows later. A Titan met on the pass is only struck if the exchange is won.
        IEnumerator BarrelRoll(UnitRef t)
        {
            // lastRoll is stamped at the start, before the run-up can be cut short.
            lastRoll = Time.time;
            Flap(1.5f, 44f);
            tuck = 1;
            float spinRate = 0;
            float tt = 0;
            Vector3[] lastTip = new Vector3[] { wingTip[0], wingTip[1] };

            Vector3 a;
            // Run-up: at most 2.4 s of steering toward the target while the spin builds.
            while (tt < 2.4f)
            {
                float dt = Time.deltaTime;
                tt += dt;
                // If the target is gone, it steers toward a point 10*S ahead so the run-up can
                // finish.
                Vector3 aim = t.unit != null ? Aim(t) : Centre + fwd * (10f * S);
                Steer(aim, 30f * S, dt, 150f);
                wingSweep = Mathf.MoveTowards(wingSweep, 28f, 60f * dt);
                flapAmp = 10f;
                // The spin reaches 900 degrees per second after about 1.3 s (700 per second per
                // second from zero).
                spinRate = Mathf.MoveTowards(spinRate, 900f, 700f * dt);
                barrel += spinRate * dt;
                bank = 0;
                glow = Mathf.Clamp01(tt / 0.8f);
                Comet(dt, spinRate / 900f, lastTip);

                Vector3 toA = aim - pos; toA.y = 0;
                // The pass starts early only after 0.8 s, once the target is within 30*S
                // horizontally and the heading is within 20 degrees of it.
                if (tt > 0.8f && toA.magnitude < 30f * S &&
                    Mathf.Abs(Mathf.DeltaAngle(yaw, Mathf.Atan2(toA.x, toA.z) * Mathf.Rad2Deg)) < 20f) break;
                yield return null;
            }

            // A lost or dead target ends the move with a plain unroll and no pass.
            if (t.unit == null || t.Dead)
            {
                IEnumerator undo = Unroll(0.6f, 4f * S);
                while (undo.MoveNext()) yield return null;
                yield break;
            }

            Vector3 start = Centre;
            a = Aim(t);
            Vector3 dir = a - start;
            dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : fwd;
            // The pass is kept shallow: at most a slight climb (0.15) and a moderate dive (-0.4)
            // before normalizing.
            dir.y = Mathf.Clamp(dir.y, -0.4f, 0.15f);
            dir.Normalize();
            Vector3 flatDir = new Vector3(dir.x, 0, dir.z).normalized;
            // a random side, so the dodge does not always go the same way
            Vector3 sideDir = Vector3.Cross(Vector3.up, flatDir) * (Random.value < 0.5f ? -1f : 1f);

            float gone = 0;
            // The pass overshoots the aim point by 26*S.
            float len = (a - start).magnitude + 26f * S;
            bool titan = IsTitan(t);
            bool decided = false;   // whether the exchange with the Titan has been settled
            bool win = false;       // result of Wins against the Titan
            bool through = false;   // the Titan itself was struck by the pass
            List<UnitRef> marked = new List<UnitRef>();
            SonicBoom(start, dir, 1.1f);
            yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            flapRate = 0;
            // The pass moves 48*S per second and ends at len or where the ground below the next
            // point cannot be stood on.
            while (gone < len)
            {
                float dt = Time.deltaTime;
                float step = 48f * S * dt;
                Vector3 next = Centre + dir * step;
                // The check uses the ground height below the next point, so the pass stops at
                // ground it cannot stand on.
                if (!CanStand(new Vector3(next.x, groundY, next.z))) break;
                gone += step;
                SetCentre(next);
                if (alt < 2.2f * S) dir = flatDir;   // he never goes into the ground on a steep pass
                pitch = Mathf.Asin(Mathf.Clamp(dir.y, -1, 1)) * Mathf.Rad2Deg;
                bank = 0;
                barrel += 1000f * dt;
                wingSweep = 34f;
                glow = 1;
                airSpeed = 48f * S;
                Comet(dt, 1.2f, lastTip);
                if (alt < 6f * S && Random.value < 0.5f) Fx3D.DustPuff(OnGround(pos) + Vector3.up * 0.3f, 2.6f * S);
                // The Titan exchange is settled once, when its aim point first comes within 17*S
                // of the body.
                if (titan && !decided && t.unit != null && (Aim(t) - C).magnitude < 17f * S)
                {
                    decided = true;
                    win = Wins(t);
                    // A lost exchange makes the Titan leap sideways, out of the pass.
                    if (!win) Leap(t, sideDir * (10f * S), 0.32f);
                }
                for (int k = 0; k < foes.Count; k++)
                {
                    UnitRef o = foes[k];
                    if (o.unit == null || o.Dead || marked.Contains(o)) continue;
                    // the Titan is only struck once the exchange is won
                    if (o == t && titan && !win) continue;
                    // Hit radius: 6.5*S for giants, otherwise 3.2*S plus 0.4 per unit of size.
                    if ((Aim(o) - C).magnitude > (o.Giant ? 6.5f * S : 3.2f * S + 0.4f * Hydra.SizeOf(o))) continue;
                    // Marking only records the hit; damage is dealt by BoomLater.
                    marked.Add(o);
                    if (o == t) through = true;
                    HyFall.Smolder(o, 2.2f, BlastKind.Fire);
                    Fx.Star(Aim(o), 1.6f * S, PhPal.FireCore, 0.1f);
                }
                yield return null;
            }
            // The Titan is passed as the prize only if it was met, the exchange was won and the
            // pass actually struck it.
            StartCoroutine(BoomLater(start, Centre, flatDir, marked, titan && win && through ? t : null));
            IEnumerator roll = Unroll(0.8f, 8f * S);
            while (roll.MoveNext()) yield return null;
        }

        /// <summary>
        /// The trail stays lit for 2 s, then bursts point by point from a to b, damages foes along
        /// it, and finishes a won Titan.
        /// </summary>
        IEnumerator BoomLater(Vector3 a, Vector3 b, Vector3 dir, List<UnitRef> marked, UnitRef won)
        {
            float tt = 0, fxT = 0;
            bool lit = false;
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            while (tt < 2f)
            {
                float dt = Time.deltaTime;
                tt += dt;
                fxT -= dt;
                if (fxT <= 0)
                {
                    fxT = 0.08f;
                    // Over the 2 s the outer line widens from 0.25*S to 0.75*S and brightens.
                    Fx.Line(a, b, (0.25f + 0.25f * tt) * S, Pal.A(PhPal.Fire, 0.3f + 0.2f * tt), 0.1f, true);
                    Fx.Line(a, b, 0.1f * S, Pal.A(PhPal.FireCore, 0.8f), 0.1f, true);
                    for (int k = 0; k < 3; k++)
                        Fx3D.Embers(Vector3.Lerp(a, b, Random.value), 2, 1.5f * S, false);
                    // lit only turns true when won is not null, so won is not null here.
                    if (lit && won.unit != null)
                        Fx3D.Fireball(Aim(won) + Random.insideUnitSphere * (3f * S), 1.3f * S, false);
                }
                // At 1.35 s the prize catches fire, once, if it is still alive.
                if (!lit && tt > 1.35f && won != null && won.unit != null && !won.Dead)
                {
                    lit = true;
                    HyFall.Smolder(won, 1.4f, BlastKind.Fire);
                    Blaze(Aim(won), 1.6f);
                }
                yield return null;
            }
            ScreenFx.Hitstop(0.1f, 0.05f);
            const int nd = 9;
            // k runs from 0 to nd, giving ten evenly spaced points including both ends.
            for (int k = 0; k <= nd; k++)
            {
                Vector3 p = Vector3.Lerp(a, b, k / (float)nd);
                SonicBoom(p, dir, 2.3f);
                Blaze(p, 2.3f);
                // Ground effects only where the path runs within 12*S of the ground.
                if (p.y - groundY < 12f * S)
                {
                    Vector3 gp = OnGround(p);
                    HeatScar(gp, 6f * S);
                    Fx.Debris(gp, 10, 12);
                    Fx3D.DustBlast(gp, 4 * S);
                    for (int j = 0; j < 2; j++)
                        HyRock.Launch(this, gp + Vector3.up * 0.5f,
                            dir * Random.Range(12f, 20f) + Vector3.up * Random.Range(6f, 11f) + side * Random.Range(-5f, 5f),
                            Random.Range(0.4f, 0.9f) * S, 80f);
                }
                float w = 0;
                // Waits about 0.03 s between points, so the burst travels along the path in
                // roughly 0.3 s.
                while (w < 0.03f) { w += Time.deltaTime; yield return null; }
            }
            ScreenFx.Shake(2.2f, 0.7f);
            for (int k = 0; k < foes.Count; k++)
            {
                UnitRef o = foes[k];
                if (o.unit == null || o.Dead) continue;
                bool hit = marked.Contains(o);
                // A foe takes the blast if it was marked on the pass or lies within 15*S of the
                // path (3*S more for a giant).
                if (!hit && SegDist(Aim(o), a, b) > 15f * S + (o.Giant ? 3f * S : 0)) continue;
                StartCoroutine(Burn(o));
                // The prize gets the burn but is finished separately below.
                if (o == won) continue;
                // Other Titans take damage only if marked, and are never knocked back.
                if (IsTitan(o)) { if (hit) Hurt(o, 300f, Vector3.zero); continue; }
                // Marked foes take 420, foes only near the path take 280.
                Hurt(o, hit ? 420f : 280f, dir * 24f + Vector3.up * 13f + Random.insideUnitSphere * 4f);
                Crater.Track(o, Hydra.SizeOf(o));
                HyFall.Smolder(o, 1.5f, BlastKind.Fire);
            }
            // The prize is checked again, since it may have died during the blast.
            if (won != null && won.unit != null && !won.Dead)
            {
                Firework(Aim(won));
                Share(won, 0.2f);
                Hurl(won, dir, 24f * S);
                StartCoroutine(Smoke(won, 3f));
            }
        }

        IEnumerator Burn(UnitRef o)
        {
            // lingering burn: 1% of health every half second for up to five seconds
            float tt = 0, tick = 0, fxT = 0;
            // Effect radius follows unit size, with 0.6 as a floor.
            float r = Mathf.Max(0.6f, 0.35f * Hydra.SizeOf(o));
            while (tt < 5f && o.unit != null && !o.Dead)
            {
                // Yields before each step, then checks again, because the unit may have died or
                // been removed during the wait.
                yield return null;
                if (o.unit == null || o.Dead) break;
                float dt = Time.deltaTime;
                tt += dt;
                tick += dt;
                fxT -= dt;
                // Subtracting 0.5 instead of resetting keeps the ticks on schedule: up to ten
                // ticks in the five seconds.
                if (tick >= 0.5f)
                {
                    tick -= 0.5f;
                    // Giants lose a 0.01 share through Share; others take 1% of their maximum
                    // health.
                    if (o.Giant) Share(o, 0.01f); else Hurt(o, 0.01f * o.MaxHealth, Vector3.zero);
                }
                // Flame effects are throttled to every 0.1 s.
                if (fxT > 0) continue;
                fxT = 0.1f;
                Vector3 ct = Aim(o);
                Fx3D.Steam(ct + Random.insideUnitSphere * r, 2, r * 0.9f);
                Fx3D.Embers(ct, 2, r, false);
                for (int k = 0; k < 2; k++)
                {
                    Vector3 bot = ct + Random.insideUnitSphere * r;
                    Vector3 off = bot + Vector3.up * (r * 1.2f) + Random.insideUnitSphere * (r * 0.25f);
                    Vector3 tip = off + Vector3.up * (r * 1.2f) + Random.insideUnitSphere * (r * 0.25f);
                    Fx.Line(bot, off, 0.06f * r, Pal.A(PhPal.Fire, 0.3f), 0.25f, true);
                    Fx.Line(off, tip, 0.04f * r, Pal.A(PhPal.FireCore, 0.2f), 0.25f, true);
                }
                if (Random.value < 0.2f) Fx3D.Flash(ct, PhPal.Fire, 4f * r, 1.5f, 0.1f);
            }
        }

        IEnumerator ClimbAway()
        {
            // The feet are released from any aim before climbing.
            footW[0] = footW[1] = 0;
            Wings(0);
            Flap(1.9f, 55f);
            IEnumerator e = Over(0.9f, (q, dt) =>
            {
                alt += 10f * S * dt;
                airSpeed = Mathf.MoveTowards(airSpeed, 17f * S, 20f * S * dt);
                MoveBy(fwd * (airSpeed * dt));
                // Pitch eases from 24 degrees to level while tuck rises to 1 and the tail closes
                // to 0.3.
                pitch = 24f * (1 - q);
                tuck = q;
                tailSpread = 1 - 0.7f * q;
            });
            while (e.MoveNext()) yield return null;
        }

        IEnumerator DiveSmall(Vector3 dir)
        {
            // The impact point is the ground straight below the current position; the body is
            // snapped 2.2*S above it.
            Vector3 target = OnGround(pos);
            SetCentre(target + Vector3.up * (2.2f * S));
            pitch = 25;
            Thud(target, 3f);
            SlamFx(target, dir);
            HeatScar(target, 6f * S);
            Blaze(target + Vector3.up * S, 1.6f);
            // Area hit of radius 5.5*S for 420 with an upward knock.
            Smash(target, 5.5f * S, 420f, Vector3.up * 13f, true, null);
            Flap(2f, 40f);

            float cut = 0;
            // Start positions of the feet, so the lerps below blend from where they were.
            Vector3 l0 = footPos[0], l1 = footPos[1];
            IEnumerator e = Over(0.5f, (q, dt) =>
            {
                float r = (5 + 16 * q) * S;
                float b = 86f * q;
                float sin = Mathf.Sin(b * Mathf.Deg2Rad), cosb = Mathf.Cos(b * Mathf.Deg2Rad);
                foreach (float side in new float[] { -1, 1 })
                {
                    Vector3 foot = target + (fwd * side * r) * cosb - Vector3.up * (r * sin);
                    float cap = StandH * S * 0.97f + (foot.y - target.y);
                    float dy = (pos.y - cap) - pos.y;
                    if (dy > 0) r *= cap / (cap + dy);
                }
                // Foot spread rises as the sine of up to 62 degrees, reaching about 7*S at the
                // end.
                float sep = 8f * S * Mathf.Sin((62f * q) * Mathf.Deg2Rad);
                footPos[0] = Vector3.Lerp(l0, target + dir * (1.6f * S) - fwd * sep, q);
                footPos[1] = Vector3.Lerp(l1, target + dir * (1.6f * S) + fwd * sep, q);
                crouch = Mathf.Lerp(0.4f, -0.35f, q);
                cut += 700f * dt;
                // The flip only builds from q = 0.25 and reaches full weight at q = 0.75.
                flip = cut * Mathf.Clamp01((q - 0.25f) / 0.5f);
                glow = Mathf.Lerp(1f, 0.4f, q);
                limp = Mathf.Lerp(0.5f, 0.8f, q);
                flapRate = 0;
                tuck = 0;
            });
            while (e.MoveNext()) yield return null;
            e = ClimbAway();
            while (e.MoveNext()) yield return null;
        }

        IEnumerator FireWaves(Vector3 g)
        {
            // Two waves 0.18 s apart; the second has a wider ring, a larger circle of points and
            // is turned by 18 degrees.
            for (int k = 0; k < 2; k++)
            {
                float t0 = 0;
                while (t0 < 0.18f) { t0 += Time.deltaTime; yield return null; }
                Fx.Ring(g + Vector3.up * 0.5f, Fx.Rot(Vector3.up, Vector3.forward), 3 * S, (16f + 5f * k) * S,
                    0.4f, Pal.A(PhPal.Fire, 0.6f - 0.2f * k), true, false);
                for (int j = 0; j < 10; j++)
                {
                    // Ten points 36 degrees apart on a circle of 9*S (13*S for the second wave),
                    // dropped to the ground.
                    Vector3 to = OnGround(g + Quaternion.Euler(0, j * 36f + k * 18f, 0) * Vector3.forward * ((9f + 4f * k) * S));
                    Fx3D.Embers(to + Vector3.up * 0.5f, 4, 1.5f * S, false);
                    if (j % 2 == 0) Fx3D.DustPuff(to + Vector3.up * 0.4f, 2.4f * S);
                }
                ScreenFx.Shake(0.6f, 0.2f);
            }
        }

        IEnumerator Grapple(UnitRef t)
        {
            lastGrapple = Time.time;
            bool titan = IsTitan(t);
            Flap(1.6f, 40f);
            float tt = 0;
            // Approach lasts at most 2.6 s; when time runs out the grapple still goes ahead from
            // wherever the body is.
            while (tt < 2.6f)
            {
                float dt = Time.deltaTime;
                tt += dt;
                // Aims above the target: 3.5*S for a Titan, 2.2*S otherwise.
                Vector3 aim = (t.unit != null ? Aim(t) : Centre) + Vector3.up * ((titan ? 3.5f : 2.2f) * S);
                Steer(aim, 30f * S, dt, 160f);
                float d = (aim - Centre).magnitude;
                // near is 0 beyond 18*S and grows to 1 at contact; it opens the wings, untucks and
                // reaches the feet forward.
                float near = Mathf.Clamp01(1f - d / (18f * S));
                wingSweep = 26f * near;
                tuck = 1 - near;
                pitch += 18f * near;
                for (int k = 0; k < 2; k++)
                {
                    footAim[k] = C + bodyFwd * (3f * S) - bodyUp * (1.2f * S) + bodyRight * ((k == 0 ? -0.8f : 0.8f) * S);
                    footW[k] = near;
                }
                Rush(fwd, 8f);
                // Contact at 3.6*S ends the approach.
                if (d < 3.6f * S) break;
                yield return null;
            }
            // A lost or dead target ends the move without a grapple.
            if (t.unit == null || t.Dead) yield break;
            wingSweep = 0;
            airSpeed = 0;
            tuck = 0;
            IEnumerator e = titan ? GrappleTitan(t) : GrappleSmall();
            while (e.MoveNext()) yield return null;
        }

        // the victory perch - circling above the prize, feet reaching down for it
        void Perch(UnitRef t, float tt, float dt, bool wild)
        {
            // Turn rate swings between -20 and 140 degrees per second, so the circling briefly
            // backs up.
            perchAng += (60f + 80f * Mathf.Sin(tt * 4.3f)) * dt;
            Vector3 dir = Quaternion.Euler(0, perchAng, 0) * Vector3.forward;
            Vector3 at = Aim(t) + Vector3.up * ((t.Giant ? 4.5f : 2.5f) * S);
            Vector3 want = at + dir * (2.6f * S) + Vector3.up * (0.8f * S * Mathf.Sin(tt * 9f));
            // Exponential easing toward the wanted point, so the pull does not depend on frame
            // rate.
            SetCentre(Vector3.Lerp(Centre, want, 1 - Mathf.Exp(-14f * dt)));
            // The bird faces inward, toward the prize.
            yaw = Mathf.Atan2(-dir.x, -dir.z) * Mathf.Rad2Deg;
            pitch = 28f + 10f * Mathf.Sin(tt * 7f);
            bank = 22f * Mathf.Sin(tt * 5.3f);
            Flap(2.8f, 50f);
            // Only in the wild variant are the wings thrashed, out of phase with each other.
            if (wild)
            {
                wingAdd[0] = 18f * Mathf.Sin(tt * 11f);
                wingAdd[1] = -18f * Mathf.Sin(tt * 11f + 1f);
            }
            tuck = 0;
            // Horizontal direction across the circle, used to spread the two feet.
            Vector3 side = new Vector3(dir.z, 0, -dir.x);
            for (int k = 0; k < 2; k++)
            {
                footAim[k] = at - Vector3.up * (0.8f * S) + side * ((k == 0 ? -0.9f : 0.9f) * S);
                footW[k] = 1;
            }
            if (Random.value < 0.3f) Fx3D.Embers(C, 2, 3 * S, false);
            if (Random.value < 0.15f) Fx3D.Sparks(at, Vector3.up, 3, 8f, Color.white, PhPal.Fire, 0.04f);
        }

        /// <summary>
        /// Blast radius of the dive, 36*S; DiveWise uses 60% of it to count a crowd.
        /// </summary>
        private float BlastR { get { return 36f * S; } }
        private bool UltGate
        {
            get { return !dying && !dead && Ultimate.GateOrAnswer(u, hp, maxHp, ultUsed, 420f); }
        }

        // Answers a rival's ultimate with the Volcanic Dive; otherwise shows the tell while the ultimate is ready.
        private void UltTick()
        {
            // An answerable rival cast interrupts whatever is running and launches the dive at the
            // caster.
            if (Fighting && !carried && !crashing && !dying && !dead && Ultimate.Answer(u, hp, maxHp, ultUsed))
            {
                UltCast ev = Ultimate.Rival(u, 420);
                if (ev != null && ev.who != null)
                {
                    Interrupt();
                    StartCoroutine(Run(VolcanicDive(ev.who)));
                    return;
                }
            }
            // The ready tell is shown only while no cast was answered this call.
            if (Fighting && !ultUsed && UltGate)
                Ultimate.Tell(u, PhPal.Flame, 4f * S);
        }

        // Whether the Volcanic Dive is worth using now: against a rival's cast, against a Titan,
        // or into a crowd of at least twelve foes around the target.
        private bool DiveWise(UnitRef t)
        {
            if (!UltGate || busy || crashing || t == null || t.unit == null || t.Dead) return false;
            // Any rival cast within range makes the dive worthwhile at once.
            if (Ultimate.Rival(u, 420) != null) return true; // answer a rival's cast
            if (IsTitan(t)) return true;
            int here = 0;
            // Counts live foes whose feet lie within 21.6*S horizontally of the target's feet; the
            // target counts itself if it is in foes.
            for (int k = 0; k < foes.Count; k++)
                if (foes[k].unit != null && !foes[k].Dead && Hydra.Flat(Foot(foes[k]), Foot(t)) < BlastR * 0.6f) here++;
            return here >= 12;
        }

        // Drives the skin glow during the dive, shifting from magma towards white-hot as k rises;
        // the glow is attached to the skin on first use.
        private void BodyFire(float k, float fadeOut = 2f)
        {
            // Without a skin there is nothing to light.
            if (rodanSkin == null) return;
            if (diveGlow == null) diveGlow = SkinGlow.On(rodanSkin, root, new int[] { 0, 1 });
            // Glow attaching can fail, hence the second check.
            if (diveGlow != null)
                diveGlow.Want(Color.Lerp(Magma, WhiteHot, Mathf.Clamp01(k - 0.6f) * 1.5f) * (0.9f * k), fadeOut);
        }

        private void DiveClashPose(Vector3 front, float strain)
        {
            TurnTo(front, 200f, Time.deltaTime);
            crouch = 0.4f + 0.4f * strain;
            pitch = 40f;
            wingOpen = 1f;
            // The wing shudder grows with strain.
            Wings(70f + 8f * Mathf.Sin(Time.time * 20f) * strain);
            headBusy = true;
            headAim = front;
            beakWant = 0.7f + 0.3f * strain;
            glow = 1f;
            BodyFire(0.8f, 2f);
            if (Random.value < 0.6f)
                Fx3D.Embers(C + Random.insideUnitSphere * (2.5f * S), 2, 2f * S, false);
            // Chance scaled by frame time, so the roar comes about 0.8 times per second whatever
            // the frame rate.
            if (Random.value < Time.deltaTime * 0.8f)
                calls.Play(KaijuCue.RodanRoar, C, 0.5f, 0.7f);
        }

        // Places the body at a point of the dive: st >= 0 is the plunge, a negative st the tumble
        // when the dive is broken off.
        private void DivePlace(Vector3 at, Vector3 face, float st)
        {
            float dt = Time.deltaTime;
            // aloft is recorded here for EndDive, which tucks only if the body was high when last
            // placed.
            aloft = at.y - groundY > StandH * S * 1.6f;
            SetCentre(at);
            Vector3 e = face; e.y = 0;
            // Yaw is only changed when face has a horizontal part, so a straight-down face keeps
            // the old heading.
            if (e.sqrMagnitude > 1e-4f) yaw = Mathf.Atan2(e.x, e.z) * Mathf.Rad2Deg;
            headBusy = true;
            if (st >= 0)
            {
                // Pitch follows the slope of face; a zero face gives level.
                pitch = face.sqrMagnitude > 1e-4f ? Mathf.Asin(Mathf.Clamp(face.normalized.y, -1f, 1f)) * Mathf.Rad2Deg : 0f;
                flip = 0;
                limp = 0;
                tuck = 1;
                // Wings close from 0.6 to 0.3 as st runs from 0.5 to 1.5.
                wingOpen = Mathf.Lerp(0.6f, 0.3f, Mathf.Clamp01(st - 0.5f));
                Wings(20f + 25f * Mathf.Sin(Time.time * 16f));
                flapRate = 0;
                // Bank jitter grows with st.
                bank = Mathf.Sin(Time.time * 23f) * 6f * st;
                glow = 1;
                beakWant = 1;
                BodyFire(0.9f + 0.4f * st, 2f);
                headAim = C + face * (10f * S);
                if (Random.value < 0.7f)
                    Fx3D.Embers(C - face * (2f * S) + Random.insideUnitSphere * (2f * S), 2, 2f * S, false);
            }
            else
            {
                // Tumble: spins at 720 degrees per second with the body limp and the glow dimmed.
                flip += 720f * dt;
                limp = 1;
                wingOpen = 0.6f;
                flapRate = 0;
                glow = 0.3f;
                BodyFire(0.3f, 2f);
            }
        }

        // Ends the dive: drops the steadfast state, cuts the invulnerability short and releases the pose.
        private void EndDive()
        {
            Combat.Unsteadfast(u);
            // Invulnerability ends within 0.3 s at the latest; a shorter remainder is kept as it
            // is.
            invulnUntil = Mathf.Min(invulnUntil, Time.time + 0.3f);
            headBusy = false;
            beakWant = 0;
            crouch = 0;
            flip = 0;
            limp = 0;
            // Stays tucked only if the last placement was aloft.
            tuck = aloft ? 1f : 0f;
        }

        // Waits until the clash is over, then ends the dive.
        private IEnumerator DiveClashed(UltCast cast)
        {
            // With no clash, the dive ends at once; death also ends the wait.
            while (cast.clash != null && !cast.clash.Over && !dying && !dead)
                yield return null;
            EndDive();
        }

    }
}
