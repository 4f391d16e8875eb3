/*
 * Holds the per-move state objects for the Phoenix's scripted attacks. Each step method takes a
 * progress value q and a frame time h and, on every call, places the body, sets its pose and
 * spawns that frame's effects. DiveScope drives the volcanic dive, and its Impact, Blast, Billow,
 * Cinder and Ash effects all work from one shared ground point g, size s1 and radius br. The
 * smaller scopes hold their own points and link back to the owner or to the dive or duel scope
 * they share. Several steps keep state across calls (trail array, timers, last positions, hyC,
 * passed), so each must be called in sequence on one instance.
 */
using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace FennoVio
{
    internal partial class Phoenix : MonoBehaviour, IKaiju, IBeamEvader
    {
        private sealed partial class DiveScope
        {
            // The volcanic dive's own state: its owner and target, the dive's mark, start, bend
            // and last centre, the cone timer and trail, and, from the impact on, the ground
            // point, the scale, the blast radius and the wave's speed.
            internal Phoenix self;
            internal UnitRef t;
            internal Vector3 aim, d0, bend, lastC, g;
            internal float cones, s1, br, waveV;
            /// <summary>
            /// Trail history with the newest point at index 0. Dive shifts it once per call, so the
            /// ribbon covers the last 20 calls of flight.
            /// </summary>
            internal readonly Vector3[] trailP = new Vector3[20];
            /// <summary>
            /// Moves the bird along the dive curve for progress q and draws that frame's streaks,
            /// cones, trail and smoke. The heading is taken from the step since the previous call,
            /// so lastC and trailP carry state between calls.
            /// </summary>
            internal void Dive(float q, float h)
            {
                // A living target is re-aimed every call, so the dive follows a moving target. If
                // the target is gone or dead, the last aim is kept.
                if (t != null && t.unit != null && !t.Dead) aim = Foot(t);
                // Feeding q squared into the curve makes the dive start slowly: at q 0.5 the curve
                // parameter is only 0.25.
                float u = q * q, v = 1 - u;
                // Quadratic Bezier from d0, pulled toward bend, ending 2*S above the aim point. At
                // u 0 it is exactly d0, and at u 1 it is exactly the end point.
                Vector3 p = v * v * d0 + 2 * v * u * bend + u * u * (aim + Vector3.up * (2 * self.S));
                self.SetCentre(p);
                // The heading comes from actual motion, not from the curve's tangent. If the bird
                // moved less than 0.001 units, the heading falls back to straight down.
                Vector3 tv = p - lastC; Vector3 fwd = tv.sqrMagnitude > 1e-6f ? tv.normalized : Vector3.down;
                // On a nearly vertical heading yaw is left alone, because Atan2 of a tiny
                // horizontal part would swing it wildly.
                if (new Vector2(fwd.x, fwd.z).sqrMagnitude > 1e-4f) self.yaw = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
                // The clamp keeps Asin defined if rounding pushes y just past plus or minus 1.
                self.pitch = Mathf.Asin(Mathf.Clamp(fwd.y, -1f, 1f)) * Mathf.Rad2Deg;
                self.tuck = 1; self.wingOpen = 0.05f; self.Wings(-30); self.glow = 1; self.beakWant = 1;
                self.BodyFire(1f + 0.3f * q, 2f);
                Vector3 tip = self.BeakTip();
                Glyphs.Line(tip + fwd * (0.6f * self.S), self.C - fwd * (3 * self.S), (1.6f + 0.6f * q) * self.S, Pal.A(Magma, 0.35f), 0, true);
                Glyphs.Line(tip + fwd * (0.3f * self.S), tip - fwd * (1.5f * self.S), 0.8f * self.S, Pal.A(WhiteHot, 0.75f), 0, true);
                cones -= h;
                if (cones <= 0)
                {
                    // The cone interval shrinks from 0.22 s to 0.08 s as q grows (0.15 s at q
                    // 0.5), so shock cones come faster near the ground.
                    cones = Mathf.Lerp(0.22f, 0.08f, q);
                    Glyphs.Cone(tip + fwd * (0.5f * self.S), -fwd, (3.5f + 2f * q) * self.S, (2f + 1.5f * q) * self.S, Pal.A(Color.white, 0.4f + 0.2f * q), 0.18f, false);
                    if (q > 0.4f && UnityEngine.Random.value < 0.5f) VfxKit.CondensationRing(self.C - fwd * (2 * self.S), fwd, 2 * self.S, (6f + 6f * q) * self.S);
                }
                // Copying from the end backwards moves every point one slot older without
                // overwriting any. The oldest point, at index 19, is dropped.
                for (int i = 19; i > 0; i--) trailP[i] = trailP[i - 1];
                trailP[0] = self.C - fwd * (2.5f * self.S);
                var seg = Glyphs.RibbonBegin();
                // Width and fade both taper linearly, from full at the newest point to 1/20 at
                // index 19.
                for (int i = 0; i < 20; i++) Glyphs.RibbonPoint(trailP[i], (1.4f + 0.8f * q) * self.S * (1f - i / 20f), 1f - i / 20f);
                Glyphs.RibbonEnd(seg, Pal.A(PhPal.Flame, 0.85f), 0, true, 0.2f);
                for (int i = 0; i < 2; i++) Glyphs.Line(self.wingTip[i], self.wingTip[i] - fwd * (6 * self.S), 0.25f * self.S, Pal.A(PhPal.Gold, 0.7f), 0.12f, true);
                // Smoke rises from the oldest trail point, so it appears well behind the bird.
                if (UnityEngine.Random.value < 0.6f) Fx3D.Puff(trailP[19], Vector3.up * (2 * self.S), 1.2f * self.S, 4f * self.S, 1.6f, new Color(0.45f, 0.3f, 0.25f, 0.5f), new Color(0.22f, 0.21f, 0.22f, 0f), false);
                if (UnityEngine.Random.value < 0.5f) Fx3D.Embers(self.C - fwd * (3 * self.S), 2, self.S, false);
                // lastC is stored last, so the next call measures this call's movement.
                self.Rush(-fwd, 14); lastC = p;
            }
            /// <summary>
            /// Ground-impact burst at g: 34 rocks thrown in random compass directions, ten cracks,
            /// a dust blast and a scar of radius 0.4*br. g, s1 and br must be set before this runs.
            /// </summary>
            internal void Impact()
            {
                for (int i = 0; i < 34; i++)
                {
                    Vector3 d = Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f) * Vector3.forward;
                    // Each rock starts 2*s1 out from g and 1 unit up. Its horizontal speed is 6 to
                    // 16 and its upward speed 18 to 34, both scaled by 0.6*s1, so at s1 1 the
                    // upward part is 10.8 to 20.4.
                    Chunks.Emit(ChunkKind.Rock, g + Vector3.up + d * (2f * s1), (d * UnityEngine.Random.Range(6f, 16f) + Vector3.up * UnityEngine.Random.Range(18f, 34f)) * s1 * 0.6f,
                        Vfx.Dust(g), new Color(0.2f, 0.13f, 0.1f), UnityEngine.Random.Range(0.6f, 1.8f) * s1, 0.3f * s1, 3f, 16f, 0.2f, float.NaN);
                }
                // Ten cracks step 36 degrees apart, once round g.
                for (int i = 0; i < 10; i++) Fx.GroundCrack(self.OnGround(g + Quaternion.Euler(0f, i * 36f, 0f) * Vector3.forward * (6f * s1)), Vector3.up, UnityEngine.Random.Range(3f, 5f) * s1, true, false, false);
                Fx3D.DustBlast(g, 8f * s1 * Titans.Smoke);
                KaijuWorld.Scar(g, br * 0.4f, true);
            }
            /// <summary>
            /// Shock wave at g: a fireball, two rings near the ground, a dust skirt, a high
            /// condensation ring, then the blast itself at radius br with a screen shake.
            /// </summary>
            internal void Blast()
            {
                VfxKit.Explosion(g + Vector3.up * (2 * s1), 10f * s1, BlastKind.Fire);
                // The ring's timing argument is br / waveV, the time a wave at speed waveV needs
                // to cover br. For example, br 60 and waveV 120 give 0.5; the second ring uses 1.2
                // times that.
                Glyphs.Ring(g + Vector3.up * (0.6f * s1), Fx.Rot(Vector3.up, Vector3.forward), 4f * s1, br * 1.3f, br / waveV, Pal.A(PhPal.Pale, 0.8f), true, 0.86f, 0.15f, 1);
                Glyphs.Ring(g + Vector3.up * (1.5f * s1), Fx.Rot(Vector3.up, Vector3.forward), 4f * s1, br * 1.2f, br / waveV * 1.2f, Pal.A(PhPal.Flame, 0.6f), true, 0.7f, 0.25f, 1);
                VfxKit.Skirt(g, 5 * s1, 34 * s1, Vfx.Dust(g), Vfx.N(44f, g, 10), Vector3.zero, 0f);
                VfxKit.CondensationRing(g + Vector3.up * (10 * s1), Vector3.up, 8 * s1, br * 1.6f);
                Fx.Blast(g, br, 70f); ScreenFx.Shake(1.2f, 0.4f);
            }
            /// <summary>
            /// Fire column over g: a high flash, a stack of puffs, a spreading ring of puffs near
            /// the top and a screen tint.
            /// </summary>
            internal void Billow()
            {
                Fx3D.Flash(g + Vector3.up * (20 * s1), PhPal.Flame, 200 * s1, 8f, 1.2f);
                // Puff i sits i*4.5*s1 up, so the stack tops out at 58.5*s1. Higher puffs rise
                // faster (9+i) and are larger. The first five are pale and the rest flame, and the
                // last argument is true only for the lowest nine.
                for (int i = 0; i < 14; i++) Fx3D.Puff(g + Vector3.up * (i * 4.5f * s1), Vector3.up * ((9f + i) * s1), (3.5f + 0.3f * i) * s1, (8f + 0.6f * i) * s1, 1.8f + 0.1f * i,
                    i < 5 ? PhPal.Pale : PhPal.Flame, new Color(0.22f, 0.18f, 0.16f), i < 9);
                for (int i = 0; i < 12; i++)
                {
                    // Twelve steps of 30 degrees make one full turn. These puffs start 8*s1 out at
                    // 62*s1 height, just above the stack, and drift outward.
                    Vector3 d = Quaternion.Euler(0f, i * 30f, 0f) * Vector3.forward;
                    Fx3D.Puff(g + Vector3.up * (62 * s1) + d * (8 * s1), d * (10f * s1) + Vector3.up * (3 * s1), 8 * s1, 18 * s1, 2.6f, PhPal.Flame, new Color(0.22f, 0.2f, 0.2f), true);
                }
                ScreenFx.Wash(PhPal.Flame, 0.25f, 0.15f, 0.5f, 1.4f);
            }
            /// <summary>
            /// Six burning chunks, each with a spark burst, appear 18 to 45*s1 above g, scattered
            /// within 0.6*br. Their random velocity is biased downward, and spark colours alternate
            /// gold and flame by index.
            /// </summary>
            internal void Cinder()
            {
                for (int i = 0; i < 6; i++)
                {
                    Vector3 p = g + UnityEngine.Random.insideUnitSphere * (br * 0.6f) + Vector3.up * UnityEngine.Random.Range(18f, 45f) * s1;
                    Vector3 v = (UnityEngine.Random.insideUnitSphere * 8f + Vector3.down * 6f) * s1;
                    Chunks.Emit(ChunkKind.Fire, p, v, PhPal.Pale, PhPal.Flame, 0.7f * s1, 0.2f * s1, 2f, 12f, 0.1f, float.NaN);
                    Fx3D.Sparks(p, Vector3.up, 8, 10 * s1, Color.white, i % 2 == 0 ? PhPal.Gold : PhPal.Flame, 0.07f);
                }
            }
            /// <summary>
            /// One vent per call: picks a random spot within 0.35*br of g, projects it from 20
            /// units up onto the ground, and raises a flame puff, embers and grey smoke there.
            /// </summary>
            internal void Ash()
            {
                Vector3 p = Fx.Ground(g + UnityEngine.Random.insideUnitSphere * (br * 0.35f) + Vector3.up * 20f, 40f, out _);
                Fx3D.Puff(p, Vector3.up * (5f * s1), 1 * s1, 3 * s1, 0.8f, PhPal.Flame, new Color(0.25f, 0.1f, 0.05f), true);
                Fx3D.Embers(p + Vector3.up * s1, 4, 1.5f * s1, false);
                Fx3D.Puff(p + Vector3.up * (2 * s1), Vector3.up * (3 * s1), 1.5f * s1, 5 * s1, 2.2f, new Color(0.3f, 0.28f, 0.28f, 0.5f), new Color(0.15f, 0.15f, 0.15f, 0f), false);
            }
            /// <summary>
            /// Take-off pose for progress q: crouch and pitch follow a, wings open early and partly
            /// fold again late, and body fire fades as q grows.
            /// </summary>
            internal void Launch(float q, float h)
            {
                float a = Fx.SS(0.2f, 1f, q);
                self.crouch = 1 - a;
                self.pitch = Mathf.Lerp(10f, 40f, a);
                self.wingOpen = Mathf.Lerp(0.2f, 1f, Fx.SS(0f, 0.5f, q)) - 0.5f * Fx.SS(0.6f, 1f, q);
                self.Wings(Mathf.Lerp(10f, 75f, Fx.SS(0f, 0.5f, q)) * (1f - Fx.SS(0.6f, 1f, q)));
                self.glow = 1 - 0.5f * a;
                self.BodyFire(1f - 0.7f * q, 3f);
                // The roar is tied to the narrow window where q is between 0.25 and 0.3.
                if (q > 0.25f && q < 0.3f) self.calls.Play(KaijuCue.RodanRoar, self.C, 0.4f, 0.9f);
                if (UnityEngine.Random.value < 0.5f) Fx3D.Embers(self.C + UnityEngine.Random.insideUnitSphere * (2 * self.S), 2, self.S, false);
                // Haze appears only when Vfx.Rich is set, and then on about 30% of calls.
                if (Vfx.Rich && UnityEngine.Random.value < 0.3f)
                    Chunks.EmitX(ChunkKind.Haze, self.C + UnityEngine.Random.insideUnitSphere * (3 * self.S), Vector3.up * (3 * self.S), new Color(1f, 1f, 1f, 0.06f), Color.white,
                        2 * self.S, 4 * self.S, 1f, 0f, 0.5f, float.NaN, 0f, 0);
            }
        }
        private sealed class FallScope
        {
            public Vector3 from;
            public Vector3 to;
            public DiveScope scope;
            public Action<float, float> fall;
            /// <summary>
            /// Drops the owner from from to to. q squared makes the fall speed up, and pitch levels
            /// out from -60 degrees to 0 at q 1.
            /// </summary>
            internal void Fall(float q, float h)
            {
                scope.self.SetCentre(Vector3.Lerp(from, to, q * q));
                scope.self.pitch = -60f * (1 - q);
                scope.self.Wings(40);
                scope.self.Rush(Vector3.down, 8);
            }
        }
        private sealed class HitScope
        {
            public UnitRef o;
            public Vector3 away;
            public DiveScope scope;
            /// <summary>
            /// Returns at once if o is gone or dead. Giants take a strike with zero arguments plus
            /// fire and a shove along away scaled by s1; other units take 4000 and are thrown from
            /// the impact point g.
            /// </summary>
            internal void Hit()
            {
                if (o.unit == null || o.Dead) return;
                if (o.Giant)
                {
                    Ultimate.Strike(scope.self, scope.self.u, o, 0f, Vector3.zero);
                    Afire.On(scope.self.u, o, 5f, BlastKind.Fire, 0.08f, 0f);
                    // The shove is skipped if the strike or fire already killed the giant.
                    if (!o.Dead) Flung.Send(o, away, 40f * scope.s1, 16f * scope.s1, 1.2f);
                }
                else
                {
                    Ultimate.Strike(scope.self, scope.self.u, o, 4000f, Ultimate.Throw(scope.g, o, 40f, 26f));
                    Afire.On(scope.self.u, o, 5f, BlastKind.Fire, 0f, 40f);
                }
            }
        }
        private sealed class OrbitScope
        {
            public UnitRef t;
            public Vector3 c0;
            public float a0;
            public float sd;
            public Vector3 rel;
            public Phoenix self;
            public float ghostT;
            public Vector3 station;
            public Action<float, float> orbit;
            public Action<float, float> rear;
            internal void Orbit(float q, float h)
            {
                // If the target is gone or dead, the orbit keeps circling the fixed point c0.
                Vector3 centre = t.unit != null && !t.Dead ? Aim(t) : c0;
                // 540 degrees is one and a half turns. The sign of sd picks the direction, so sd
                // -1 circles the other way.
                float ang = a0 + sd * 540f * Fx.SS(0f, 1f, q);
                // One sine drives both the radius and the height wobble, with three half-periods
                // across the orbit.
                float wave = Mathf.Sin(q * Mathf.PI * 3);
                // The radius moves from the starting offset's length to 8*S, then a wobble of up
                // to 1.5*S either way is added.
                float radius = Mathf.Lerp(rel.magnitude, 8 * self.S, Fx.SS(0f, 0.3f, q)) + 1.5f * self.S * wave;
                Vector3 p = centre + Quaternion.Euler(0f, ang, 0f) * Vector3.forward * radius + Vector3.up * ((3f + 5f * wave) * self.S);
                self.FlyThrough(p, h);
                // The barrel roll totals 360 degrees times sd, so its direction matches the
                // orbit's.
                self.barrel = 360f * Fx.SS(0.35f, 0.75f, q) * sd;
                self.wingSweep = 22f * Mathf.Sin(q * Mathf.PI);
                for (int i = 0; i < 2; i++) self.Streak(self.wingTip[i], self.wingTip[i] - self.bodyFwd * (6 * self.S), 0.35f * self.S, Pal.A(Color.white, 0.6f));
                self.Rush(self.bodyFwd, 9); self.Rush(self.bodyFwd, 9);
                // ghostT counts down in seconds, so a ghost image appears about every 0.11 s
                // whatever the frame rate.
                ghostT -= h;
                if (ghostT <= 0)
                {
                    ghostT = 0.11f;
                    self.Ghost(0.3f, Pal.A(PhPal.FireCore, 0.35f));
                }
            }
            /// <summary>
            /// Hovers at station while turning toward the target's foot. Pitch rises to 42 degrees
            /// and tuck drops from 1 to 0 as q reaches 1.
            /// </summary>
            internal void Rear(float q, float h)
            {
                self.Hover(station, h);
                self.TurnTo(Foot(t), 400f, h);
                self.pitch = 42f * q;
                self.Flap(2.4f, 46f);
                self.tuck = 1 - q;
            }
        }
        /// <summary>
        /// Shared state for the air duel with a Hydra. hyC, the hydra's current centre, is written
        /// by Climb and Ram and read by the pass and stall steps, so those need it set first.
        /// </summary>
        private sealed class DuelScope
        {
            public Phoenix self;
            public Vector3 p0;
            public Vector3 pTop;
            public Vector3 hyC;
            public Vector3 h0;
            public Vector3 hTop;
            public Hydra hy;
            public Vector3 away;
            public Vector3 line;
            public Vector3 ha;
            public Vector3 pa;
            public Vector3 M;
            public Action<float, float> climb;
            public Action<float, float> ram;
            /// <summary>
            /// Phoenix and hydra climb with the same factor a, so they stay level with each other
            /// while the heads track the phoenix.
            /// </summary>
            internal void Climb(float q, float h)
            {
                float a = Fx.SS(0f, 1f, q);
                self.FlyThrough(Vector3.Lerp(p0, pTop, a), h);
                self.pitch = Mathf.Lerp(65f, 10f, a);
                hyC = Vector3.Lerp(h0, hTop, a);
                self.HyFly(hy, hyC, self.Centre, 0f, -20f * (1 - a), 1f, 0f);
                hy.DirectHeads(self.Centre, 0.2f, false);
                self.Rush(Vector3.up, 8);
            }
            internal void Ram(float q, float h)
            {
                // Using q squared, both close in slowly, then fast.
                float a = q * q;
                // dir points from the phoenix's start pa toward the hydra's start ha.
                Vector3 dir = (ha - pa).normalized;
                // Each stops 2.6*S short of the meeting point M on its own side, leaving them
                // 5.2*S apart at q 1.
                self.FlyThrough(Vector3.Lerp(pa, M - dir * (2.6f * self.S), a), h);
                self.wingSweep = 30;
                for (int i = 0; i < 2; i++)
                {
                    // Talons reach 3*S ahead, 0.8*S below and 0.8*S to either side. Their weight
                    // footW grows with q.
                    self.footAim[i] = self.C + self.bodyFwd * (3 * self.S) - self.bodyUp * (0.8f * self.S) + self.bodyRight * ((i == 0 ? -0.8f : 0.8f) * self.S);
                    self.footW[i] = q;
                }
                hyC = Vector3.Lerp(ha, M + dir * (2.6f * self.S), a);
                self.HyFly(hy, hyC, self.Centre, 0f, -10f, 1f, 0f);
                hy.DirectHeads(self.Centre, 1f, false);
                self.Streak(self.Centre, self.Centre - dir * (8 * self.S), 1.4f * self.S, Pal.A(PhPal.FireCore, 0.6f));
            }
        }
        /// <summary>
        /// s0 and s1 here are positions for the strafe, unrelated to DiveScope's float s1.
        /// </summary>
        private sealed class PassScope
        {
            public Vector3 j0;
            public Vector3 jink;
            public Vector3 s0;
            public Vector3 s1;
            public bool passed;
            public Vector3 hs;
            public DuelScope duel;
            public Action<float, float> jinkStep;
            public Action<float, float> strafe;
            public Action<float, float> gloat;
            internal void Jink(float q, float h)
            {
                Phoenix ph = duel.self;
                ph.FlyThrough(j0 + jink * (12 * ph.S * Fx.Out(q)), h);
                // A half roll; Strafe picks up from 180.
                ph.barrel = 180f * q;
                ph.HyFly(duel.hy, duel.hyC, ph.Centre, 0f, 0f, 1f, 0f);
            }
            internal void Strafe(float q, float h)
            {
                Phoenix ph = duel.self;
                Vector3 p = Vector3.Lerp(s0, s1, q);
                ph.Streak(ph.Centre, p, 2 * ph.S, Pal.A(PhPal.FireCore, 0.8f));
                ph.FlyThrough(p, h);
                // Starts at 180, where Jink ends, and adds a full turn to end at 540.
                ph.barrel = 180f + 360f * q;
                ph.wingSweep = 34;
                ph.HyFly(duel.hy, duel.hyC, ph.Centre, 0f, 0f, 1f, 0f);
                // passed makes the hit, boom and fire happen once, on the first call past the
                // halfway point. Nothing here clears it.
                if (!passed && q > 0.5f)
                {
                    passed = true;
                    ph.Struck(duel.hyC, (s1 - s0).normalized, 2f);
                    ph.SonicBoom(duel.hyC, (s1 - s0).normalized, 1.6f);
                    ph.Blaze(duel.hyC, 1.4f);
                }
            }
            internal void Gloat(float q, float h)
            {
                Phoenix ph = duel.self;
                // Hovers at s1, the strafe's end point, facing the hydra.
                ph.Hover(s1, h);
                ph.TurnTo(duel.hyC, 300f, h);
                ph.Flap(1.6f, 40f);
                // hyC is rebuilt from hs on every call, jittered by up to 0.4*S and sunk by up to
                // 2*S at q 1. Later steps see this sunk position.
                duel.hyC = hs + UnityEngine.Random.insideUnitSphere * (0.4f * ph.S) - Vector3.up * (2 * ph.S * q);
                ph.HyFly(duel.hy, duel.hyC, duel.hyC + duel.away, 14f * Mathf.Sin(q * 30f), 18f, 0.2f, 0f);
                duel.hy.DirectHeads(duel.hyC - Vector3.up * (8 * ph.S), 0.5f, false);
                // The integer Random.Range excludes 3, so the star lands on neck 0, 1 or 2.
                if (UnityEngine.Random.value < 0.3f) Fx.Star(duel.hy.NeckPoint(UnityEngine.Random.Range(0, 3), 1f), 1.2f * ph.S, Color.white, 0.1f);
            }
        }
        private sealed class StallScope
        {
            public Vector3 s0;
            public DuelScope duel;
            public Action<float, float> stall;
            /// <summary>
            /// The phoenix drifts 6*S along duel.line and drops 3*S by q 1, with flapping stopped
            /// and wings held at 0.6, while steam and random bolts crackle.
            /// </summary>
            internal void Stall(float q, float h)
            {
                Phoenix ph = duel.self;
                ph.FlyThrough(s0 + duel.line * (6 * ph.S * Fx.Out(q)) - Vector3.up * (3 * ph.S * q), h);
                ph.flapRate = 0;
                ph.wingOpen = 0.6f;
                Fx3D.Steam(ph.Centre + UnityEngine.Random.insideUnitSphere * (3 * ph.S), 4, 4 * ph.S);
                if (UnityEngine.Random.value < 0.4f) Bolt(ph.Centre, ph.Centre + UnityEngine.Random.onUnitSphere * (4 * ph.S), 0.2f * ph.S, 0.06f);
                ph.HyFly(duel.hy, duel.hyC, ph.Centre, 0f, 0f, 1f, 0f);
                duel.hy.DirectHeads(ph.Centre, 0.5f, false);
            }
        }
        private sealed class SeizeScope
        {
            public Vector3 mid;
            public Phoenix self;
            public Hydra hy;
            public Vector3 f0;
            public Vector3 land;
            public Vector3 last;
            public float fxT;
            public Action<float, float> sink;
            public Action<float, float> plunge;
            internal void Sink(float q, float h)
            {
                // The sink rate is 8*S per second of h and ignores q, so depth depends on how long
                // the step runs: 0.5 s sinks 4*S. The phoenix stays 3*S above mid and the hydra
                // 2.5*S below it.
                mid -= Vector3.up * (8 * self.S * h);
                self.SetCentre(mid + Vector3.up * (3 * self.S));
                hy.SeizedPose(mid - Vector3.up * (2.5f * self.S), 180f);
                self.glow = q;
                self.Wings(55f * q);
            }
            internal void Plunge(float q, float h)
            {
                Vector3 dir = (land - f0).normalized;
                // mid travels from f0 to 2.6*S above land, speeding up with q squared, and carries
                // the seized hydra with it.
                mid = Vector3.Lerp(f0, land + Vector3.up * (2.6f * self.S), q * q);
                self.SetCentre(mid + Vector3.up * (3 * self.S));
                hy.SeizedPose(mid, 180f);
                self.pitch = -70;
                self.glow = 1;
                // The trail segment starts at last, so last must hold a position before the first
                // call.
                Fx.Line(last, self.Centre, (1.6f + 2f * q) * self.S, Pal.A(PhPal.Fire, 0.9f), 0.8f, true);
                Fx.Line(last, self.Centre, (0.6f + 0.8f * q) * self.S, PhPal.FireCore, 0.8f, true);
                last = self.Centre;
                fxT -= h;
                if (fxT <= 0)
                {
                    // Fire bursts repeat every 0.05 s. The ring is added only in the second half
                    // of the plunge.
                    fxT = 0.05f;
                    Fx3D.Fireball(self.Centre - dir * (3 * self.S) + UnityEngine.Random.insideUnitSphere * (2 * self.S), (1.2f + 1.5f * q) * self.S, false);
                    Fx3D.Embers(self.Centre, 6, 3 * self.S, false);
                    if (q > 0.5f) Fx.Ring(self.Centre + dir * (4 * self.S), Fx.Rot(dir, Vector3.up), 2 * self.S, 7 * self.S, 0.12f, Pal.A(PhPal.FireCore, 0.5f), true, true);
                }
                self.Rush(Vector3.down, 12);
            }
        }
        private sealed class GrappleScope
        {
            public Vector3 mid;
            public Vector3 m0;
            public Phoenix self;
            public Vector3 me;
            public Vector3 n;
            public Vector3 it;
            public Hydra hy;
            public Vector3 mouth;
            public Vector3 f0;
            public Vector3 land;
            public Vector3 last;
            public Action<float, float> lift;
            public Action<float, float> pin;
            public Action<float, float> charge;
            public Action<float, float> spiral;
            internal void Lift(float q, float h)
            {
                // mid drops 4.8*S in total (8 times 0.6), mostly early on: at q 0.5 the factor is
                // 0.75, a 3.6*S drop.
                mid = m0 - Vector3.up * (8 * self.S * (1 - (1 - q) * (1 - q)) * 0.6f);
                // Phoenix and hydra sit 3*S either side of mid along n, 6*S apart, and the
                // phoenix's yaw faces the hydra.
                me = mid + n * (3 * self.S);
                it = mid - n * (3 * self.S);
                self.SetCentre(me);
                self.yaw = YawTo(me, it);
                self.pitch = 30;
                self.Flap(2.8f, 40f);
                self.HyFly(hy, it, me, 0f, -15f, 0.3f, 1f);
                Vector3 side = Vector3.Cross(Vector3.up, n);
                // The three heads hover 4*S above the phoenix, spread at -4*S, 0 and +4*S across
                // side.
                for (int i = 0; i < 3; i++) hy.HeadHeld(i, me + Vector3.up * (4 * self.S) + side * ((i - 1) * 4f * self.S), me, 0.6f);
                // The upward rush is drawn only in the first 30% of the lift.
                if (q < 0.3f) self.Rush(Vector3.up, 5);
            }
            /// <summary>
            /// Wings reach outward with weight q. Heads 0 and 2 stay pinned to the wrists, and head
            /// 1 rises over the hydra's side.
            /// </summary>
            internal void Pin(float q, float h)
            {
                self.SetCentre(me);
                self.HyFly(hy, it, me, 0f, -15f, 0.3f, 1f);
                for (int i = 0; i < 2; i++)
                {
                    self.wingAim[i] = me + Vector3.up * (5 * self.S) + Vector3.Cross(Vector3.up, n) * ((i == 0 ? -1f : 1f) * 6f * self.S);
                    self.wingAimW[i] = q;
                }
                hy.HeadHeld(0, self.wrist[0], self.wrist[0], 0.15f);
                hy.HeadHeld(2, self.wrist[1], self.wrist[1], 0.15f);
                hy.HeadHeld(1, it + Vector3.up * (5 * self.S) - n * (2 * self.S), me, 0.5f);
                // The shudder follows Time.time rather than q: a 6-degree bank oscillating at 40
                // radians per second.
                self.bank = 6f * Mathf.Sin(Time.time * 40f);
            }
            /// <summary>
            /// Head 1 rears higher and further back as q grows. Bolts converge on its mouth from
            /// 8*S out shrinking to 3*S, and rings shrink from 6*S to 1*S.
            /// </summary>
            internal void Charge(float q, float h)
            {
                self.SetCentre(me + UnityEngine.Random.insideUnitSphere * (0.2f * self.S));
                self.HyFly(hy, it, me, 0f, -15f, 0.3f, 1f);
                hy.HeadHeld(0, self.wrist[0], self.wrist[0], 0.15f);
                hy.HeadHeld(2, self.wrist[1], self.wrist[1], 0.15f);
                hy.HeadHeld(1, it + Vector3.up * ((5f + 2f * q) * self.S) - n * ((2f + 2f * q) * self.S), me, 1f);
                mouth = hy.NeckPoint(1, 1f);
                Fx.Star(mouth, (1.5f + 5f * q) * self.S, HyPal.BoltCore, 0.06f);
                for (int i = 0; i < 2; i++) Bolt(mouth + UnityEngine.Random.onUnitSphere * ((8f - 5f * q) * self.S), mouth, 0.2f * self.S, 0.06f);
                if (UnityEngine.Random.value < 0.3f) Fx.Ring(mouth, Fx.Rot((me - mouth).normalized, Vector3.up), (6f - 5f * q) * self.S, 0.5f * self.S, 0.15f, Pal.A(HyPal.Bolt, 0.5f), true, true);
                self.bank = 6f * Mathf.Sin(Time.time * 40f);
            }
            internal void Spiral(float q, float h)
            {
                // The blend (q*q + q)/2 still runs 0 to 1, but starts at half speed and ends at
                // 1.5 times: at q 0.5 it is 0.375.
                self.SetCentre(Vector3.Lerp(f0, land, q * q * 0.5f + q * 0.5f));
                // Roll adds 900 degrees per second on top of any earlier barrel value.
                self.barrel += 900f * h;
                self.pitch = -50;
                self.HyFly(hy, it, me, 0f, -15f, 0.3f, 1f);
                hy.DirectHeads(self.Centre, 0.5f, false);
                // Each call draws a bolt from the previous centre, so last must be set before the
                // first call.
                Bolt(last, self.Centre, 0.6f * self.S, 0.25f);
                if (UnityEngine.Random.value < 0.8f) Bolt(self.Centre, self.Centre + UnityEngine.Random.onUnitSphere * (4 * self.S), 0.25f * self.S, 0.06f);
                last = self.Centre;
            }
        }
    }
}
