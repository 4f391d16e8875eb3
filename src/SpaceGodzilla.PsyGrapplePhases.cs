/*
 * Phase handlers for a set of psychic grapple, throw and strike moves. Each nested class holds one
 * move's state: the target UnitRef, the owning SpaceGodzilla and the points worked out for it. Its
 * methods take (q, h): q is used as progress through the phase from 0 to 1 (it drives Lerp,
 * smoothsteps and Sin(q*PI) humps), and h is used as the frame's time step, scaling per-call
 * chances, counting down timers and adding to counters. A step works by overwriting the owner's
 * pose fields (arm aims, directions and weights, lean, crouch, twist, jaw and psychic levels) and
 * by placing the foe through KaijuOps.Hold or Shift. Phases within a move chain by value, since
 * each later step starts from the pose values the step before it ended on.
 */
using System;
using UnityEngine;
using Random = UnityEngine.Random;

namespace FennoVio
{
    internal partial class SpaceGodzilla : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        // ---- carried foe: arcs it to its landing point, then breaks the spears ---
        private sealed partial class GauntletCarryMove
        {
            /// <summary>
            /// from is where the arc starts and land its landing point; girth raises the arc's end
            /// above land, spin scales the foe's roll, and sparks fly back along -line.
            /// </summary>
            public SpaceGodzilla owner; public UnitRef t;
            public Vector3 from, land, line; public float girth, spin;
            public System.Collections.Generic.List<SpaceCrystal> spears;

            /// <summary>
            /// The foe's path eases from `from` to `land` raised by girth via Fx.Out, plus a sine
            /// hump that peaks at 9*S when q = 0.5 and is zero at both ends. Roll grows to spin*220
            /// degrees and pitch to -70 by q = 1. roarK falls from 1 to 0.6 over the phase. Sparks
            /// fire with chance h*25 per call, about 0.5 at h = 0.02.
            /// </summary>
            internal void Carry(float q, float h)
            {
                // If the foe is gone or dead, the step returns before writing any owner pose
                // field, so those keep their last values.
                if (t.unit == null || t.Dead)
                    return;

                Vector3 at = Vector3.Lerp(from, land + Vector3.up * girth, Fx.Out(q)) + Vector3.up * (Mathf.Sin(q * Mathf.PI) * 9f * owner.S);
                KaijuOps.Hold(t, at, spin * 220f * q, -70f * q);
                owner.roarK = 1f - 0.4f * q;
                owner.jawWant = owner.roarK;
                if (Random.value < h * 25f)
                    Chunks.Emit(ChunkKind.Spark, at + Random.insideUnitSphere * girth, -line * (6f * owner.S), SgPal.Psy, SgPal.Magenta, 0.12f * owner.S, 0.03f * owner.S, 0.6f, 0f, 1f, float.NaN);
            }

            /// <summary>
            /// Null spears and spears already broken are skipped, so a spear is never shattered a
            /// second time.
            /// </summary>
            internal void ShatterSpears()
            {
                for (int i = 0; i < spears.Count; i++)
                {
                    if (spears[i] != null && !spears[i].broken)
                        spears[i].Shatter(null, false);
                }
            }
        }

        // ---- psychic ball: lift the foe, grow the crystal ball round it, hurl it ---
        private sealed class PsyBallMove
        {
            public UnitRef t;
            public SpaceGodzilla owner;
            /// <summary>
            /// ground0 is the spot the owner faces while lifting and the centre the crystal threads
            /// rise from. start to high is the lift path, shell the ball's radius, made a
            /// fractional count of ball bits, and hold to hit the hurl path.
            /// </summary>
            public Vector3 ground0;
            public Vector3 start;
            public Vector3 high;
            public float shell;
            public float made;
            public Vector3 hold;
            public Vector3 hit;
            public Action<float, float> riseStep;
            public Action<float, float> chargeStep;
            public Action<float, float> hurlStep;
            public Action<float, float> recoverStep;
            public Action<float, float> laughStep;

            /// <summary>
            /// Both arms rise with lift to 5.5*S above C, 2.2*S to each side and 1*S forward. The
            /// foe moves along start to high with a 0.25*S jitter, wobbling in roll on a 7 Hz sine.
            /// Two faint tethers link the hands to the foe.
            /// </summary>
            internal void Rise(float q, float h)
            {
                if (t.unit == null || t.Dead)
                    return;

                owner.TurnTo(ground0, 120f, h);
                float lift = Fx.SS(0f, 1f, q);
                for (int i = 0; i < 2; i++)
                {
                    owner.armAim[i] = owner.C + Vector3.up * (5.5f * owner.S * lift) + owner.right * (Side(i) * 2.2f * owner.S) + owner.fwd * (1f * owner.S);
                    owner.armDir[i] = Vector3.up;
                    owner.armW[i] = 1f;
                }
                owner.roarK = Fx.SS(0.1f, 0.5f, q);
                owner.jawWant = owner.roarK;
                owner.lean = -10f * lift;
                owner.psyK = 1f;

                Vector3 at = Vector3.Lerp(start, high, Fx.SS(0f, 1f, q)) + Random.insideUnitSphere * (0.25f * owner.S);
                KaijuOps.Hold(t, at, 12f * Mathf.Sin(Time.time * 7f), -10f * lift);
                Glyphs.Line(owner.Hand(0), at, 0.3f * owner.S, Pal.A(SgPal.Psy, 0.35f), 0f, true);
                Glyphs.Line(owner.Hand(1), at, 0.3f * owner.S, Pal.A(SgPal.Psy, 0.35f), 0f, true);
                // The foe cries with a chance of h*3 per call.
                if (Random.value < h * 3f)
                    KaijuOps.Cry(t, at, 0.6f);
            }

            /// <summary>
            /// Keeps the foe at high with a jitter that stays 0.15*S throughout, and moves ballRoot
            /// to the same point so the ball forms round it. The roll wobble dies out as q reaches
            /// 1.
            /// </summary>
            internal void Charge(float q, float h)
            {
                if (t.unit == null || t.Dead)
                    return;

                Vector3 core = high + Random.insideUnitSphere * (0.15f * owner.S);
                KaijuOps.Hold(t, core, 8f * Mathf.Sin(Time.time * 11f) * (1f - q), -10f);
                owner.ballRoot.position = core;
                for (int i = 0; i < 2; i++)
                {
                    owner.armAim[i] = owner.C + Vector3.up * (5.5f * owner.S) + owner.right * (Side(i) * 2.2f * owner.S) + owner.fwd * (1f * owner.S) + Random.insideUnitSphere * (0.1f * owner.S);
                    owner.armW[i] = 1f;
                }
                owner.roarK = 0.7f + 0.3f * Mathf.Sin(Time.time * 9f);
                owner.jawWant = owner.roarK;

                // crystal threads drawn up from the ground into the ball
                int threads = Mathf.RoundToInt(h * 70f + Random.value);
                // Thread count is h*70 plus a random value, rounded. At h = 0.02 that is 1.4 plus
                // a value in 0 to 1, giving 1 or 2 threads this call. Each thread runs from a
                // ground point within 16*S of ground0 to a point on the shell.
                for (int n = 0; n < threads; n++)
                {
                    Vector3 foot = owner.OnGround(ground0 + Random.insideUnitSphere * (16f * owner.S));
                    Vector3 tip = core + Random.onUnitSphere * shell;
                    Glyphs.Line(foot, tip, 0.22f * owner.S, Pal.A(SgPal.Crystal, 0.75f), 0.09f, true);
                    Glyphs.Line(foot, tip, 0.5f * owner.S, Pal.A(SgPal.Psy, 0.25f), 0.09f, true);
                    if (Random.value < 0.3f)
                        Fx.Star(foot, 1.4f * owner.S, SgPal.Crystal, 0.08f);
                }

                // made grows by 110 per 1.4 units of accumulated h. A new bit is added each time
                // made passes another whole number, capped at 110 bits; after 0.7 of h, made is
                // 55.
                made += h * 110f / 1.4f;
                while (owner.ballBits.Count < Mathf.Min(110, (int)made))
                    owner.AddBallBit(shell);

                // Growth resumes from each bit's current x scale divided by full width, plus h*6,
                // clamped to 1. Null entries are skipped rather than removed.
                for (int i = 0; i < owner.ballBits.Count; i++)
                {
                    Transform bit = owner.ballBits[i];
                    if (bit == null)
                        continue;
                    float grow = Mathf.Clamp01(bit.localScale.x / (1.6f * owner.S) + h * 6f);
                    // At grow = 1 the bit is 1.6*S wide and deep and 3.2*S tall, because y gets an
                    // extra grow*1.6*S on top of the uniform part.
                    bit.localScale = Vector3.one * (Mathf.Lerp(0.2f, 1.6f, grow) * owner.S) + Vector3.up * (grow * 1.6f * owner.S);
                }

                // The glow spans shell to 1.4*shell, and its alpha rises from 0.15 to 0.35 with q.
                Glyphs.Glow(core, shell, shell * 1.4f, Pal.A(SgPal.Psy, 0.15f + 0.2f * q), 0f, true);
                if (Random.value < h * 4f)
                    ScreenFx.Shake(0.3f, 0.1f);
            }

            /// <summary>
            /// Arms sweep from overhead to 4*S forward and 1.5*S down, with armSnap set. Lean goes
            /// from -10 to 18 and crouch to 0.4, the values Recover starts from.
            /// </summary>
            internal void Hurl(float q, float h)
            {
                for (int i = 0; i < 2; i++)
                {
                    owner.armAim[i] = Vector3.Lerp(owner.C + Vector3.up * (5.5f * owner.S), owner.C + owner.fwd * (4f * owner.S) - Vector3.up * (1.5f * owner.S), q) + owner.right * (Side(i) * 2f * owner.S);
                    owner.armW[i] = 1f;
                    owner.armSnap[i] = 1f;
                }
                owner.lean = Mathf.Lerp(-10f, 18f, q);
                owner.crouch = 0.4f * q;

                // q*q eases in, so the ball is only a quarter of the way from hold to hit at q =
                // 0.5. Unlike the other steps there is no early return: the ball still flies if
                // the foe is gone or dead, and only the Hold is skipped.
                Vector3 at = Vector3.Lerp(hold, hit, q * q);
                owner.ballRoot.position = at;
                if (t.unit != null && !t.Dead)
                    KaijuOps.Hold(t, at, 0f, -10f);
                Glyphs.Line(hold, at, shell * 0.6f, Pal.A(SgPal.Psy, 0.25f), 0.12f, true);
            }

            /// <summary>
            /// Unwinds Hurl's end pose (lean 18, crouch 0.4, full arm weight) linearly to zero by q
            /// = 1.
            /// </summary>
            internal void Recover(float q, float h)
            {
                owner.lean = 18f * (1f - q);
                owner.crouch = 0.4f * (1f - q);
                for (int i = 0; i < 2; i++)
                    owner.armW[i] = 1f - q;
            }

            internal void Laugh(float q, float h)
            {
                // Sin(q*PI) is 0 at both ends and 1 at mid-phase, so the laugh swells and fades
                // within the phase.
                owner.LaughPose(Mathf.Sin(q * Mathf.PI));
            }
        }

        // ---- yank: pull the foe in, vault back, skid to a stop, stand up ---
        private sealed class YankMove
        {
            public UnitRef t;
            public SpaceGodzilla owner;
            public float girth;
            /// <summary>
            /// toMe is the direction the foe is dragged, startT its position when the pull began,
            /// and away the vault direction. a0 is the altitude the vault arc starts from, side the
            /// sign of the bank, and furrow a countdown between skid marks.
            /// </summary>
            public Vector3 toMe;
            public Vector3 startT;
            public Vector3 away;
            public float a0;
            public float side;
            public float furrow;
            public Action<float, float> pullStep;
            public Action<float, float> vaultStep;
            public Action<float, float> skidStep;
            public Action<float, float> riseStep;

            internal void Pull(float q, float h)
            {
                if (t.unit == null || t.Dead)
                    return;

                // gap is the flat distance still to close, after leaving the foe's girth plus
                // 2.5*S of space. Each call moves at most 60*S*h, 1.2 at S = 1 and h = 0.02, and
                // never more than gap, so the foe stops at that spacing instead of passing it.
                // Once gap is 0 or less, nothing moves.
                float gap = Hydra.Flat(Foot(t), owner.pos) - girth - 2.5f * owner.S;
                if (gap > 0f)
                    KaijuOps.Shift(t, toMe * Mathf.Min(gap, 60f * owner.S * h));
                owner.lean = -6f;
                owner.jawWant = 0.5f;
                owner.psyK = 0.3f;
                Glyphs.Line(startT + Vector3.up * girth, Aim(t), 0.7f * girth, Pal.A(Color.white, 0.25f), 0.15f, true);
            }

            /// <summary>
            /// Ground speed along away starts at 18*S and falls to 7.2*S at q = 1. Altitude follows
            /// a sine hump 7*S above a0, and vel is cleared each call so only this step moves the
            /// owner.
            /// </summary>
            internal void Vault(float q, float h)
            {
                owner.pos += away * (18f * owner.S * (1f - 0.6f * q) * h);
                owner.alt = owner.altWant = a0 + Mathf.Sin(q * Mathf.PI) * 7f * owner.S;
                owner.vel = Vector3.zero;
                owner.poseOwn = true;

                // kick rises on a quarter-sine to 1 by q = 0.5 and stays there. settle runs from q
                // = 0.45 to 0.9 and blends the -55 degree pitch and the side*30 bank back to zero.
                // The rings and glow start at the same 0.45 mark.
                float kick = Mathf.Sin(Mathf.Clamp01(q / 0.5f) * Mathf.PI * 0.5f);
                float settle = Fx.SS(0.45f, 0.9f, q);
                owner.pitchAdd = Mathf.Lerp(-55f * kick, 0f, settle);
                owner.bankAdd = Mathf.Lerp(side * 30f * kick, 0f, settle);
                owner.lean = -10f * (1f - settle);
                owner.jawWant = 0.6f * (1f - settle);
                owner.tailWhip = 1f;
                owner.psyK = settle;

                if (q > 0.45f && Random.value < h * 30f)
                    Fx.Ring(owner.C, Random.rotation, 1f * owner.S, 7f * owner.S, 0.2f, Pal.A(SgPal.Psy, 0.5f), true, true);
                if (q > 0.45f)
                    Glyphs.Glow(owner.C, 1f * owner.S, 5f * owner.S, Pal.A(SgPal.Psy, 0.4f * settle), 0f, true);
            }

            /// <summary>
            /// Skid speed starts at 11*S and reaches 0 at q = 1. pitchAdd and bankAdd are zeroed
            /// here so nothing is left over from Vault.
            /// </summary>
            internal void Skid(float q, float h)
            {
                owner.pos += away * (11f * owner.S * (1f - q) * h);
                // Altitude goes from 0.75 to 0.8 of StandH, and crouch from 0.8 to 0.7. Rise
                // starts from those end values.
                owner.alt = owner.altWant = Mathf.Lerp(owner.StandH * 0.75f, owner.StandH * 0.8f, q);
                owner.poseOwn = true;
                owner.pitchAdd = 0f;
                owner.bankAdd = 0f;
                owner.crouch = Mathf.Lerp(0.8f, 0.7f, q);
                owner.lean = 14f * (1f - q);
                owner.psyK = 1f - q;
                for (int i = 0; i < 2; i++)
                {
                    owner.armAim[i] = owner.C + owner.right * (Side(i) * 3f * owner.S) - Vector3.up * (1f * owner.S) - away * (1f * owner.S);
                    owner.armW[i] = 0.8f * (1f - q);
                }

                // furrow counts down by h and resets to 0.08. Before q = 0.8, each expiry cuts a
                // pair of furrows and dust puffs 1.4*S to either side of the owner. The first
                // expiry depends on furrow's starting value.
                furrow -= h;
                if (furrow <= 0f && q < 0.8f)
                {
                    furrow = 0.08f;
                    for (int i = 0; i < 2; i++)
                    {
                        Vector3 ground = owner.OnGround(owner.pos + owner.right * (Side(i) * 1.4f * owner.S));
                        VfxKit.Furrow(ground, Vector3.up, away, 3f * owner.S, 1.1f * owner.S);
                        Fx3D.DustPuff(ground + Vector3.up * 0.3f, 1.2f * owner.S * Titans.Smoke);
                    }
                }
            }

            /// <summary>
            /// Eases altitude from 0.8 of StandH up to StandH and crouch from 0.7 to 0. poseOwn is
            /// released once the smoothstep reaches 0.9. Turning only needs the foe's unit to
            /// exist, not to be alive.
            /// </summary>
            internal void Rise(float q, float h)
            {
                float up = Fx.SS(0f, 1f, q);
                owner.alt = owner.altWant = Mathf.Lerp(owner.StandH * 0.8f, owner.StandH, up);
                owner.crouch = Mathf.Lerp(0.7f, 0f, up);
                owner.poseOwn = up < 0.9f;
                if (t.unit != null)
                    owner.TurnTo(Foot(t), 120f, h);
            }
        }

        private sealed class ShrugMove
        {
            public SpaceGodzilla owner;
            public Vector3 away;
            public Action<float, float> laughStep;

            /// <summary>
            /// Arm 0 reaches 4*S along away and 1*S up while its weight and psyK fade to 0 over the
            /// phase.
            /// </summary>
            internal void Laugh(float q, float h)
            {
                owner.LaughPose(Mathf.Sin(q * Mathf.PI));
                owner.armAim[0] = owner.C + away * (4f * owner.S) + Vector3.up * (1f * owner.S);
                owner.armW[0] = 1f - q;
                owner.psyK = 1f - q;
            }
        }

        // ---- taunt: beckon the foe, then provoke it once ---
        private sealed class TauntMove
        {
            public UnitRef t;
            public SpaceGodzilla owner;
            public bool asked;
            public Action<float, float> tauntStep;

            /// <summary>
            /// Arm 0 beckons toward the foe with a fast vertical wave, Sin(q*30); arm 1 rests back
            /// and down with weight 0.85.
            /// </summary>
            internal void Taunt(float q, float h)
            {
                if (t.unit == null || t.Dead)
                    return;

                owner.TurnTo(Foot(t), 140f, h);
                Vector3 toward = Flat(Foot(t) - owner.pos);
                owner.LaughPose(Fx.SS(0f, 0.25f, q));
                owner.armAim[0] = owner.C + toward * (3.5f * owner.S) + Vector3.up * ((0.8f + 0.5f * Mathf.Sin(q * 30f)) * owner.S) + owner.right * (-0.8f * owner.S);
                owner.armDir[0] = Vector3.up;
                owner.armW[0] = Fx.SS(0f, 0.3f, q);
                owner.armAim[1] = owner.C - owner.fwd * (0.5f * owner.S) + owner.right * (1.5f * owner.S) - Vector3.up * (1.5f * owner.S);
                owner.armDir[1] = -owner.right;
                owner.armW[1] = 0.85f;

                // asked makes the provocation fire on the first call past q = 0.35 and never
                // again. Only the first non-null of beast, levi, mech and orga, checked in that
                // order, is provoked. If all four are null nothing is provoked, but asked is still
                // set.
                if (!asked && q > 0.35f)
                {
                    asked = true;
                    if (t.beast != null)
                        t.beast.ProvokedBy(owner.u);
                    else if (t.levi != null)
                        t.levi.ProvokedBy(owner.u);
                    else if (t.mech != null)
                        t.mech.ProvokedBy(owner.u);
                    else if (t.orga != null)
                        t.orga.ProvokedBy(owner.u);
                }
            }
        }

        // ---- telekinetic clash: square up, shove against the foe, reel it in ---
        private sealed class ClashMove
        {
            /// <summary>
            /// line is the direction from the owner toward the held foe, and gap that distance.
            /// push is the last shove offset, and crack a countdown between ground cracks. palm is
            /// the hand target used while straining, and start the foe's position when the reel-in
            /// begins.
            /// </summary>
            public UnitRef t;
            public SpaceGodzilla owner;
            public Vector3 line;
            public float gap;
            public float height;
            public bool win;
            public float push;
            public Func<float, Vector3> Held;
            public float girth;
            public Vector3 palm;
            public float crack;
            public Vector3 start;
            public Action<float, float> squareUpStep;
            public Action<float, float> struggleStep;
            public Action<float, float> laughStep;
            public Action<float, float> reelStep;

            /// <summary>
            /// Until q passes about 0.45, reach stays under 0.05 and the owner only laughs: arm 0
            /// is off and arm 1 rests back and down. After that, CockyPose reaches the hand out
            /// from 1.5*S to 4.8*S toward the foe and from -1*S to 1.8*S in height.
            /// </summary>
            internal void SquareUp(float q, float h)
            {
                if (t.unit == null || t.Dead)
                    return;

                owner.TurnTo(Foot(t), 140f, h);
                Vector3 toward = Flat(Foot(t) - owner.pos);
                float reach = Fx.SS(0.45f, 1f, q);
                if (reach < 0.05f)
                {
                    owner.LaughPose(Fx.SS(0f, 0.3f, q));
                    owner.armW[0] = 0f;
                    owner.armAim[1] = owner.C - owner.fwd * (0.5f * owner.S) + owner.right * (1.5f * owner.S) - Vector3.up * (1.5f * owner.S);
                    owner.armDir[1] = -owner.right;
                    owner.armW[1] = 0.85f;
                    return;
                }
                owner.CockyPose(Aim(t), owner.C + toward * (Mathf.Lerp(1.5f, 4.8f, reach) * owner.S) + Vector3.up * (Mathf.Lerp(-1f, 1.8f, reach) * owner.S) + owner.right * (-0.6f * owner.S), 0f, h);
            }

            /// <summary>
            /// Places the foe gap minus push0 along line from the owner, at height above groundY.
            /// For example, gap 10 and push0 3 put it 7 out, so a larger push brings it closer.
            /// </summary>
            internal Vector3 HeldAt(float push0)
            {
                Vector3 at = owner.pos + line * (gap - push0);
                at.y = owner.groundY + height;
                return at;
            }

            internal void Struggle(float q, float h)
            {
                if (t.unit == null || t.Dead)
                    return;

                float now = Time.time;
                // lead is three sine sways that shrink to 70%, plus a q-squared bias whose sign is
                // set by win. At q = 1 the sine term is 0, so lead ends at -0.9 when win is true
                // and +0.9 otherwise. Positive lead means the foe is gaining.
                float lead = Mathf.Sin(q * Mathf.PI * 3f) * (1f - 0.3f * q) + (win ? -1f : 1f) * 0.9f * q * q;
                float shove = lead * 3f * owner.S;
                // Only the change in shove since the last call moves anything. When the foe gains
                // (step > 0), the owner is pushed back along line by 60% of the step, and the skid
                // timer grows, capped at 0.6.
                float step = shove - push;
                push = shove;
                if (step > 0f)
                {
                    owner.pos -= line * (step * 0.6f);
                    owner.wrestleSkidT = Mathf.Min(0.6f, owner.wrestleSkidT + h * 2f);
                }

                Vector3 held = Held(push);
                KaijuOps.Hold(t, held, 14f * Mathf.Sin(now * 9f) + 6f * Mathf.Sin(now * 23f), -18f * Mathf.Max(0f, lead));
                // The dome sits between the two, girth plus 1.5*S short of the held foe on the
                // owner's side. strain counts only positive lead, so the hand trembles only while
                // the owner is losing ground.
                Vector3 dome = held - line * (girth + 1.5f * owner.S);
                float strain = Mathf.Clamp01(Mathf.Max(0f, lead));
                owner.CockyPose(held, palm + Vector3.up * (0.2f * Mathf.Sin(now * 30f) * strain * owner.S), strain, h);
                owner.DomeTick(dome, line, Mathf.Clamp(lead, -1f, 1f), 1f);
                Glyphs.Line(owner.Hand(0), dome, (0.3f + 0.2f * strain) * owner.S, Pal.A(SgPal.Psy, 0.35f), 0f, true);

                // Every 0.35 of h the dome point cracks the ground and the screen shakes. The two
                // heel furrows are added only while the foe leads.
                crack -= h;
                if (crack <= 0f)
                {
                    crack = 0.35f;
                    if (lead > 0f)
                    {
                        for (int i = 0; i < 2; i++)
                        {
                            Vector3 ground = owner.OnGround(owner.pos + owner.right * ((i == 0 ? -1.4f : 1.4f) * owner.S));
                            VfxKit.Furrow(ground, Vector3.up, -line, 3f * owner.S, 1.2f * owner.S);
                            Fx3D.DustPuff(ground + Vector3.up * 0.3f, 1.6f * owner.S * Titans.Smoke);
                        }
                    }
                    Fx.GroundCrack(owner.OnGround(dome), Vector3.up, 3f * owner.S, false, false, false);
                    ScreenFx.Shake(0.5f, 0.12f);
                }

                // Cries and the telekinesis cue fire at random with chances of h*1.2 and h*0.6.
                if (Random.value < h * 1.2f)
                    KaijuOps.Cry(t, held, 0.6f);
                if (Random.value < h * 0.6f)
                    owner.calls.Play(KaijuCue.SgodTk, owner.C, 1f, 0.7f);
            }

            internal void Laugh(float q, float h)
            {
                owner.LaughPose(Mathf.Sin(q * Mathf.PI));
            }

            internal void Reel(float q, float h)
            {
                if (t.unit == null || t.Dead)
                    return;

                // q*q eases the foe in from start to girth plus 1*S in front of the owner's centre
                // along line.
                KaijuOps.Hold(t, Vector3.Lerp(start, owner.C + line * (girth + 1f * owner.S), q * q), 0f, -20f * q);
                owner.lean = -10f;
                owner.jawWant = 0.6f;
                owner.psyK = 0.2f;
            }
        }

        private sealed class TossMove
        {
            public Vector3 from;
            public Vector3 to;
            public ClashMove clash;
            public Action<float, float> tossStep;

            /// <summary>
            /// Borrows the target, owner, girth and line from the clash move, so that move's state
            /// must already be set. The arc peaks 16*S up at mid-phase while the foe turns 360
            /// degrees of roll and 200 of pitch.
            /// </summary>
            internal void Toss(float q, float h)
            {
                if (clash.t.unit == null || clash.t.Dead)
                    return;

                SpaceGodzilla owner = clash.owner;
                Vector3 at = Vector3.Lerp(from, to + Vector3.up * clash.girth, q) + Vector3.up * (Mathf.Sin(q * Mathf.PI) * 16f * owner.S);
                KaijuOps.Hold(clash.t, at, 360f * q, 200f * q);
                owner.LaughPose(Mathf.Sin(q * Mathf.PI));
                owner.armAim[0] = owner.C + clash.line * (4f * owner.S) + Vector3.up * (3f * owner.S * q);
                owner.armW[0] = 1f - 0.5f * q;
            }
        }

        // ---- grapple: wrestle a living foe hand to hand ---
        private sealed class GrappleMove
        {
            public UnitRef t;
            public SpaceGodzilla owner;
            public bool win;
            public float push;
            public Vector3 line;
            public Vector3 grip;
            public float crack;
            public Action<float, float> wrestleStep;
            public Action<float, float> laughStep;

            /// <summary>
            /// Runs only while the foe has a bio part still marked Wrestled; otherwise it returns
            /// before touching anything.
            /// </summary>
            internal void Wrestle(float q, float h)
            {
                if (t.bio == null || !t.bio.Wrestled)
                    return;

                // Same shape as the clash struggle, but a win drives the owner forward: at q = 1
                // the shove ends at +2*S when win is true and -2*S otherwise. Owner and foe both
                // move by the same step along line, so their spacing stays fixed.
                float shove = Mathf.Sin(q * Mathf.PI * 3f) * 2.2f * owner.S * (1f - 0.3f * q) + (win ? 1f : -1f) * 2f * owner.S * q * q;
                float step = shove - push;
                push = shove;
                owner.pos += line * step;
                t.bio.WrestleMove(line * step);

                float shake = Mathf.Sin(Time.time * 30f);
                // grip, 2.8*S ahead of C and 0.4*S up, is where both hands meet. Tear reads it, so
                // Wrestle must run first.
                grip = owner.C + line * (2.8f * owner.S) + Vector3.up * (0.4f * owner.S);
                for (int i = 0; i < 2; i++)
                {
                    owner.armAim[i] = grip + owner.right * (Side(i) * 1.5f * owner.S) + Vector3.up * (shake * 0.2f * owner.S);
                    owner.armDir[i] = line;
                    owner.armW[i] = 1f;
                }
                owner.lean = 24f + shake * 3f;
                owner.crouch = 0.65f;
                owner.twist = shake * 4f;
                owner.jawWant = 0.4f + 0.3f * Mathf.Abs(shake);
                owner.psyK = 0.8f;
                owner.headLook = Aim(t) + Vector3.up * (2f * owner.S);
                t.bio.WrestlePose(owner.C, grip, shake);

                Glyphs.Glow(grip, 0.8f * owner.S, 3.2f * owner.S, Pal.A(SgPal.Psy, 0.35f + 0.15f * Mathf.Abs(shake)), 0f, true);
                if (Random.value < h * 14f)
                    Glyphs.Bolt(grip, grip + Random.onUnitSphere * (4f * owner.S), 0.12f * owner.S, Pal.A(SgPal.Psy, 0.8f), Color.white, 0.8f * owner.S, 1, 0.08f, 0);

                // Every 0.42 of h a crack and a dust puff land under the owner when it advanced
                // this call, or under the foe's foot otherwise.
                crack -= h;
                if (crack <= 0f)
                {
                    crack = 0.42f;
                    Vector3 ground = owner.OnGround(step > 0f ? owner.pos : Foot(t));
                    Fx.GroundCrack(ground, Vector3.up, 3f * owner.S, false, false, false);
                    Fx3D.DustPuff(ground + Vector3.up * 0.3f, 2.2f * owner.S * Titans.Smoke);
                    ScreenFx.Shake(0.4f, 0.12f);
                }
            }

            internal void Laugh(float q, float h)
            {
                owner.LaughPose(Mathf.Sin(q * Mathf.PI));
            }
        }

        private sealed class TearMove
        {
            public bool torn;
            public GrappleMove grapple;
            public Action<float, float> tearStep;

            /// <summary>
            /// pull runs from q = 0 to 0.45 and draws the hands back 1.4*S from grip. spread runs
            /// from 0.45 to 0.7 and swings them out to 4.8*S each side and 1.4*S up. Lean starts at
            /// the 24 that Wrestle left.
            /// </summary>
            internal void Tear(float q, float h)
            {
                SpaceGodzilla owner = grapple.owner;
                float pull = Fx.SS(0f, 0.45f, q);
                float spread = Fx.SS(0.45f, 0.7f, q);
                for (int i = 0; i < 2; i++)
                {
                    owner.armAim[i] = grapple.grip - grapple.line * (1.4f * owner.S * pull) + owner.right * (Side(i) * (1.2f + 3.6f * spread) * owner.S) + Vector3.up * (1.4f * spread * owner.S);
                    owner.armW[i] = 1f;
                }
                owner.lean = Mathf.Lerp(24f, -8f, pull) + 10f * spread;
                owner.crouch = 0.65f - 0.3f * spread;
                owner.roarK = spread;

                // torn makes the tear happen once, on the first call at q = 0.5 or later with a
                // bio part present. That call returns right after the hitstop, and the foe is not
                // posed again after it.
                if (!torn && q >= 0.5f && grapple.t.bio != null)
                {
                    torn = true;
                    grapple.t.bio.WrestleTorn(grapple.grip, owner.u);
                    ScreenFx.Hitstop(0.08f, 0.05f);
                    return;
                }
                if (!torn && grapple.t.bio != null)
                    grapple.t.bio.WrestlePose(owner.C, grapple.grip, Mathf.Sin(Time.time * 30f));
            }
        }

        private sealed class StrikeMove
        {
            public UnitRef t;
            public SpaceGodzilla owner;
            public bool giant;
            public float reach;
        }

        // ---- strike wind-up: twist, raise the striking arm, crackle at the hand ---
        private sealed partial class SwingMove
        {
            /// <summary>
            /// at is the strike point, kept when the target goes missing. sg is the side sign and s
            /// the striking arm's index. from is where the swing starts the hand, and landed limits
            /// it to one hit per swing.
            /// </summary>
            public Vector3 at;
            public float sg;
            public int s;
            public Vector3 from;
            public bool landed;
            public StrikeMove strike;
            public Action<float, float> windUpStep;
            public Action<float, float> swingStep;
            public Action<float, float> settleStep;

            /// <summary>
            /// Winds up with smoothstep k: twist goes to -sg*28 and tail to sg*40, the arm goes
            /// above and behind on the sg side, and charge goes to 0.5. Swing starts from those end
            /// values.
            /// </summary>
            internal void WindUp(float q, float h)
            {
                SpaceGodzilla owner = strike.owner;
                float k = Fx.SS(0f, 1f, q);
                at = strike.t.unit != null ? Aim(strike.t) : at;
                owner.TurnTo(at, 140f, h);
                owner.headLook = at;
                owner.twist = -sg * 28f * k;
                owner.crouch = 0.3f * k;
                owner.lean = -8f * k;
                owner.tailSwing = sg * 40f * k;
                owner.armAim[s] = owner.C + owner.right * (sg * 3.4f * owner.S) + Vector3.up * (2.6f * owner.S) - owner.fwd * (1.2f * owner.S);
                owner.armDir[s] = Vector3.up - owner.fwd * 0.4f;
                owner.armW[s] = k;
                owner.charge = 0.5f * k;
                owner.jawWant = 0.3f * k;
                if (Random.value < 0.4f)
                    Glyphs.Bolt(owner.Hand(s), owner.Hand(s) + Random.onUnitSphere * (1.4f * owner.S), 0.06f * owner.S, Pal.A(SgPal.Corona, 0.8f), SgPal.Tip, 0.25f * owner.S, 0, 0.05f, 0);
            }

            // ---- the swing: the arm lashes through the target and the twist unwinds ---
            internal void Swing(float q, float h)
            {
                // twist, tailSwing and lean unwind from the wind-up's end values through Fx.Out to
                // sg*20, -sg*30 and 10, which Settle eases to zero. If at equals from, the
                // zero-length normalized vector leaves the aim at at itself.
                SpaceGodzilla owner = strike.owner;
                if (strike.t.unit != null) at = Aim(strike.t);
                float k = Fx.Out(q);
                owner.twist = Mathf.Lerp(-sg * 28f, sg * 20f, k);
                owner.tailSwing = Mathf.Lerp(sg * 40f, -sg * 30f, k);
                owner.lean = Mathf.Lerp(-8f, 10f, k);
                // The hand runs from where the wind-up left it through the target and 1.5S past.
                Vector3 through = at + (at - from).normalized * (1.5f * owner.S);
                owner.armAim[s] = Vector3.Lerp(from, through, k);
                owner.armW[s] = 1f;
                owner.armSnap[s] = 1f;
                Glyphs.Line(owner.Hand(s), Vector3.Lerp(owner.Hand(s), from, 0.3f), 0.3f * owner.S, Pal.A(SgPal.Psy, 0.5f), 0.12f, true);
                // One hit per swing, the first frame past halfway.
                if (landed || q < 0.5f) return;
                landed = true;
                Vector3 hit = owner.Hand(s);
                UnitRef t = strike.t;
                // A giant target is hit only if its aim point is within its girth plus 4*S of the
                // hand; otherwise nothing is struck. Any other target goes to HitSmall at the hand
                // with a 4*S radius, knocked outward and up.
                if (strike.giant)
                {
                    if (t.unit != null && !t.Dead && (Aim(t) - hit).magnitude < KaijuOps.Girth(t) + 4f * owner.S)
                    {
                        owner.ForceShare(t, 0.03f);
                        KaijuOps.Reel(t, Flat(Foot(t) - owner.pos));
                        Fx.Clash(hit, (Aim(t) - owner.C).normalized, true);
                        ScreenFx.Hitstop(0.06f, 0.05f);
                    }
                }
                else owner.HitSmall(hit, 4f * owner.S, 320f, Flat(hit - owner.pos) * 16f + Vector3.up * 8f, 12);
                // The shake fires on the landing call whether or not anything was hit.
                ScreenFx.Shake(0.5f, 0.15f);
            }

            // ---- the settle: twist, tail and arm ease back from the swing ---
            internal void Settle(float q, float h)
            {
                // Eases Swing's end twist, tail and lean, and WindUp's crouch, charge and jaw
                // (Swing leaves those three alone), linearly to zero.
                SpaceGodzilla owner = strike.owner;
                owner.twist = sg * 20f * (1f - q);
                owner.tailSwing = -sg * 30f * (1f - q);
                owner.lean = 10f * (1f - q);
                owner.crouch = 0.3f * (1f - q);
                owner.armW[s] = 1f - q;
                owner.charge = 0.5f * (1f - q);
                owner.jawWant = 0.3f * (1f - q);
            }
        }
    }
}
