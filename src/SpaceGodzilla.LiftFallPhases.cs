/*
 * Per-frame pose and effect steps for the scripted moves of SpaceGodzilla. Each nested scope holds
 * one move's captured state, such as its owner, targets, saved positions and timers. Its step
 * methods take q, which they feed to Lerp as a fraction of the move's progress, and h, which they
 * use as frame time for timers and motion. The steps write into the owner's pose fields (arm aims
 * and weights, lean, crouch, head look, psyK, charge), which other owner code reads.
 * ClubStrikeScope and CollapseBlastScope reach the owner and their target only through another
 * scope (swing, lift), so that scope must be filled first.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class SpaceGodzilla : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        private sealed partial class CollisionScope
        {
            /// <summary>
            /// owner is the creature whose fields every tick writes. t is re-read through Aim on
            /// each ChargeTick, so the aim follows a moving target.
            /// </summary>
            public SpaceGodzilla owner; public UnitRef t;
            /// <summary>
            /// at is overwritten on each ChargeTick. dir is read only by RecoilTick, so it must be
            /// set before recoil runs.
            /// </summary>
            public Vector3 at, dir;

            /// <summary>
            /// Velocity decays toward zero by at most 40*S*h per frame (S=1, h=0.02 removes 0.8 of
            /// speed), then still moves pos. Pitch blends from 60 toward 15, plus a 40-rad/unit
            /// tremor scaled by q, so the tremor is absent at q=0. Both arms sit beside and behind
            /// C with weight q. Per frame there is a 60% chance of an inward line and a 25% chance
            /// of a ring. The ring's two size arguments shrink from 14S and 16S at q=0 to 2S and 3S
            /// at q=1. Shoulders flagged in shoulderGone get no stars.
            /// </summary>
            internal void ChargeTick(float q, float h) { at = Aim(t); owner.vel = Vector3.MoveTowards(owner.vel, Vector3.zero, 40f * owner.S * h); owner.pos = owner.pos + owner.vel * h; owner.TurnTo(at, 160f, h); owner.poseOwn = true; owner.pitchAdd = Mathf.Lerp(60f, 15f, Fx.SS(0f, 1f, q)) + Mathf.Sin(q * 40f) * 1.5f * q; owner.bankAdd = 0f; owner.tailLift = 60f * q; owner.headBusy = true; owner.headLook = at; owner.psyK = q; owner.charge = q; owner.eyeK = q; owner.jawWant = 0.4f * q; for (int a = 0; a < 2; a++) { owner.armAim[a] = owner.C + owner.right * (Side(a) * 2.6f * owner.S) - owner.fwd * (2f * owner.S); owner.armW[a] = q; } if (Random.value < 0.6f) { Vector3 d = owner.C + Random.onUnitSphere * (12f * owner.S); Glyphs.Line(d, Vector3.Lerp(d, owner.C, 0.5f), 0.12f * owner.S, Pal.A(Random.value < 0.5f ? Color.white : SgPal.Psy, 0.6f), 0.12f, true); } if (Random.value < 0.25f) { Fx.Ring(owner.C, Fx.Rot((at - owner.C).normalized, Vector3.up), 12f * owner.S * (1f - q) + 2f * owner.S, 13f * owner.S * (1f - q) + 3f * owner.S, 0.12f, Pal.A(SgPal.Psy, 0.5f), true, true); } for (int c = 0; c < 2; c++) { if (!owner.shoulderGone[c] && Random.value < 0.3f) { Fx.Star(owner.ShoulderTip(c), 2f * owner.S * q, Color.white, 0.08f); } } ScreenFx.Shake(0.15f * q, 0.1f); }
            /// <summary>
            /// Pushes pos opposite Flat(dir) at 10*S per unit of h and pins pitchAdd at 10.
            /// </summary>
            internal void RecoilTick(float q, float h) { owner.pos = owner.pos - Flat(dir) * (10f * owner.S * h); owner.pitchAdd = 10f; }
        }

        /// <summary>
        /// Telekinetic grab of several units. home and from are indexed in parallel with held, so
        /// both must be at least as long as held. meet is where the units are driven together.
        /// </summary>
        private sealed class TeleSlamScope
        {
            public SpaceGodzilla owner;
            public List<UnitRef> held;
            public List<Vector3> home;
            public List<Vector3> from;
            public Vector3 meet;
            /// <summary>
            /// When true, Smash aims the unit straight at meet instead of stopping it short by its
            /// girth.
            /// </summary>
            public bool alone;
            public System.Action<float, float> liftStep;
            public System.Action<float, float> hoverStep;
            public System.Action<float, float> smashStep;
            public System.Action<float, float> releaseStep;
            /// <summary>
            /// Arms rise beside C and point up, with weight, psyK and charge all equal to q. The
            /// head looks at held[0], so held must be non-empty. Each held unit whose unit is
            /// non-null gets a 40% chance of a tele effect per frame.
            /// </summary>
            internal void Lift(float q, float h) { for (int a = 0; a < 2; a++) { owner.armAim[a] = owner.C + owner.right * (Side(a) * 4f * owner.S) + Vector3.up * (2f * owner.S * q) + owner.fwd * (2f * owner.S); owner.armW[a] = q; owner.armDir[a] = Vector3.up; } owner.psyK = q; owner.charge = q; owner.crouch = 0.3f * q; owner.headBusy = true; owner.headLook = Aim(held[0]); for (int b = 0; b < held.Count; b++) { if (held[b].unit != null && Random.value < 0.4f) { owner.TeleFx(Aim(held[b]), KaijuOps.Girth(held[b]) * 1.6f, q); } } }
            /// <summary>
            /// Each live unit is held at home[c], raised by 12*S*TeleK*a, plus a horizontal wobble
            /// of radius 0.6*S. The wobble's phase is offset by c*2 so units do not bob in step.
            /// The tether arm alternates with c%2: unit 0 uses arm 0, unit 1 arm 1, unit 2 arm 0
            /// again. Null units are skipped but keep their index into home.
            /// </summary>
            internal void Hover(float q, float h) { float a = Fx.SS(0f, 1f, q); owner.psyK = 1f; owner.charge = 1f; owner.crouch = 0.35f - 0.25f * a; owner.lean = -8f * a; for (int b = 0; b < 2; b++) { owner.armAim[b] = owner.C + owner.right * (Side(b) * 3f * owner.S) + Vector3.up * (4f * owner.S) + owner.fwd * owner.S; owner.armW[b] = 1f; } for (int c = 0; c < held.Count; c++) { UnitRef d = held[c]; if (d.unit == null) continue; Vector3 e = home[c] + Vector3.up * (12f * owner.S * owner.TeleK * a) + new Vector3(Mathf.Sin(Time.time * 1.3f + c * 2f), 0f, Mathf.Cos(Time.time * 1.1f + c * 2f)) * (0.6f * owner.S); KaijuOps.Hold(d, e, 15f * Mathf.Sin(Time.time * 2f + c), 10f * a); owner.TeleFx(e, KaijuOps.Girth(d) * 1.6f, 1f); owner.Tether(c % 2, e, 1f); } ScreenFx.Shake(0.15f, 0.1f); }
            /// <summary>
            /// Each unit moves from from[a] toward meet, offset back along its own approach
            /// direction by 0.9*girth, so two bodies stop near contact instead of overlapping. The
            /// q*q easing accelerates: at q=0.5 a unit has covered a quarter of the path. If
            /// from[a] equals meet, Unity's normalized yields zero and the target is meet itself.
            /// </summary>
            internal void Smash(float q, float h) { for (int a = 0; a < held.Count; a++) { if (held[a].unit == null) continue; Vector3 b = Vector3.Lerp(from[a], meet + (from[a] - meet).normalized * (alone ? 0f : KaijuOps.Girth(held[a]) * 0.9f), q * q); KaijuOps.Hold(held[a], b, 0f, 20f * q); } for (int d = 0; d < 2; d++) { owner.armAim[d] = owner.C + owner.fwd * (4f * owner.S) + owner.right * (Side(d) * 0.8f * owner.S); owner.armSnap[d] = 1f; } owner.lean = 14f * q; }
            /// <summary>
            /// Lean falls from 14 to 0, starting where Smash leaves it at q=1, so the pose does not
            /// jump between phases.
            /// </summary>
            internal void Release(float q, float h) { for (int a = 0; a < 2; a++) { owner.armW[a] = 1f - q; } owner.psyK = 1f - q; owner.lean = 14f * (1f - q); }
        }

        private sealed class RageFitScope
        {
            public UnitRef t;
            public SpaceGodzilla owner;
            /// <summary>
            /// Countdown in units of h between tail slams. Each slam resets it to 0.45, and its
            /// starting value sets the delay before the first slam.
            /// </summary>
            public float slam;
            public System.Action<float, float> fitStep;
            /// <summary>
            /// Turning and head look happen only while the target unit exists; the rest of the fit
            /// plays regardless. Jaw pulses follow max(0, sin(3πq)), which is open for q in 0–1/3
            /// and 2/3–1 and closed between. roarK is zero until q passes 0.55. Slams repeat every
            /// 0.45 of accumulated h but stop once q reaches 0.8. Magenta rings appear only after
            /// q=0.6, with a 20% chance per frame.
            /// </summary>
            internal void Fit(float q, float h) { if (t.unit != null) { owner.TurnTo(Foot(t), 100f, h); owner.headBusy = true; owner.headLook = Aim(t) + Vector3.up * (Mathf.Sin(q * 30f) * 2f * owner.S); } float a = Mathf.Max(0f, Mathf.Sin(q * Mathf.PI * 3f)); owner.jawWant = 0.3f + 0.7f * a; owner.roarK = q > 0.55f ? Fx.SS(0.55f, 0.7f, q) * (1f - Fx.SS(0.9f, 1f, q)) : 0f; owner.crouch = 0.35f + 0.15f * Mathf.Sin(q * 20f); owner.lean = 8f; owner.tailWhip = 1f; owner.tailLift = 40f * Mathf.Max(0f, Mathf.Sin(q * Mathf.PI * 4f)); for (int b = 0; b < 2; b++) { owner.armRaise[b] = 0.25f * Mathf.Max(0f, Mathf.Sin(q * 25f + b * 2f)); } owner.psyK = 0.5f + 0.5f * Mathf.PerlinNoise(q * 30f, 0f); slam -= h; if (slam <= 0f && q < 0.8f) { slam = 0.45f; Vector3 e = owner.OnGround(owner.TailPoint(7)); Fx.Blast(e, 4f * owner.S, 14f); Fx3D.DustPuff(e + Vector3.up * 0.3f, 2f * owner.S * Titans.Smoke); ScreenFx.Shake(0.3f, 0.12f); } if (q > 0.6f && Random.value < 0.2f) { Fx.Ring(owner.HeadPos, Fx.Rot(owner.fwd, Vector3.up), 1f * owner.S, 10f * owner.S, 0.4f, Pal.A(SgPal.Magenta, 0.35f), true, true); } }
        }

        private sealed class CoronaSweepScope
        {
            public SpaceGodzilla owner;
            public Vector3 b;
            /// <summary>
            /// Throttle in units of h. The owner moves every frame, but a bolt fires only when this
            /// runs out, then every 0.11.
            /// </summary>
            public float boltT;
            public Vector3 a;
            public UnitRef t;
            public int key;
            /// <summary>
            /// Accumulates 0.012 per bolt that lands near a giant target; ten such bolts add 0.12.
            /// </summary>
            public float share;
            public System.Action<float, float> sweepStep;
            /// <summary>
            /// Bolt origin: on a coin flip of at least 0.5, with at least one shoulder left, it is
            /// a shoulder. That is the surviving one if the other is gone, else 0 or 1 from
            /// Random.Range's exclusive upper bound. Otherwise the origin is Mouth. The landing
            /// point walks from a to b as q goes from 0 to 1, scattered by 10*S. In 35% of bolts it
            /// jumps to the target's foot instead. Share counts only for a giant target within
            /// girth+3S of the strike by Hydra.Flat.
            /// </summary>
            internal void Sweep(float q, float h) { owner.MoveTo(b, 34f * owner.S, h, true); owner.mouthK = 1f; owner.charge = 1f; owner.eyeK = 1f; boltT -= h; if (boltT > 0f) { return; } boltT = 0.11f; Vector3 g = Random.value >= 0.5f && (!owner.shoulderGone[0] || !owner.shoulderGone[1]) ? owner.ShoulderTip(owner.shoulderGone[0] ? 1 : owner.shoulderGone[1] ? 0 : Random.Range(0, 2)) : owner.Mouth; Vector3 c = g; Vector3 d = owner.OnGround(Vector3.Lerp(a, b, q) + Random.insideUnitSphere * (10f * owner.S)); if (t.unit != null && Random.value < 0.35f) { d = Foot(t) + Random.insideUnitSphere * (3f * owner.S); } owner.CoronaArc(c, d, Random.insideUnitSphere * (3f * owner.S), 0.3f * owner.S, 0.12f, 1f); VfxKit.Explosion(d, 1.1f * owner.S, BlastKind.Electric); KaijuWorld.Beam(BeamStyle.Electric, c, d, 0.5f * owner.S, key); owner.HitSmall(d, 4f * owner.S, 140f, Vector3.up * 9f, 24); if (t.Giant && t.unit != null && Hydra.Flat(Foot(t), d) < KaijuOps.Girth(t) + 3f * owner.S) { share += 0.012f; } }
        }

        private sealed class CarryOrbitScope
        {
            public SpaceGodzilla owner;
            public Vector3 c0;
            public Vector3 over;
            public System.Action<float, float> orbitStep;
            public System.Action<float, float> releaseStep;
            /// <summary>
            /// Carried items share one circle around over, spaced by 2π/count and spun by
            /// Time.time*2. With three items the offsets are 0, 120 and 240 degrees. The loop never
            /// runs with a count of zero, so the division cannot see zero. carryAt eases in by
            /// 1-exp(-4h), which moves about 6% of the gap at h=0.016 and keeps the speed steady
            /// across frame rates.
            /// </summary>
            internal void Orbit(float q, float h) { owner.TurnTo(c0, 120f, h); owner.headBusy = true; owner.headLook = over; owner.psyK = 1f; for (int a = 0; a < 2; a++) { owner.armAim[a] = owner.C + (over - owner.C).normalized * (5f * owner.S) + owner.right * (Side(a) * 1.5f * owner.S); owner.armW[a] = q; } for (int c = 0; c < owner.carried.Count; c++) { float d = c * Mathf.PI * 2f / owner.carried.Count + Time.time * 2f; Vector3 e = over + new Vector3(Mathf.Cos(d), 0.3f * Mathf.Sin(d * 2f), Mathf.Sin(d)) * (3f * owner.S); owner.carryAt[c] = Vector3.Lerp(owner.carryAt[c], e, 1f - Mathf.Exp(-4f * h)); if (Random.value < 0.15f) { owner.TeleFx(owner.carryAt[c], 1.2f * owner.S, 0.6f); } } }
            internal void Release(float q, float h) { for (int a = 0; a < 2; a++) { owner.armW[a] = 1f - q; } owner.psyK = 1f - q; }
        }

        private sealed class CrystalRaiseScope
        {
            public SpaceGodzilla owner;
            public Vector3 c0;
            public List<SpaceCrystal> made;
            public System.Action<float, float> raiseStep;
            public System.Action<float, float> releaseStep;
            /// <summary>
            /// Arms reach forward and down with weight q. A ground ring around c0 grows its second
            /// size argument from 0 to 12*S as q rises.
            /// </summary>
            internal void Raise(float q, float h) { owner.TurnTo(c0, 120f, h); owner.psyK = q; owner.charge = q; for (int a = 0; a < 2; a++) { owner.armAim[a] = owner.C + owner.fwd * (3f * owner.S) - Vector3.up * (2f * owner.S) + owner.right * (Side(a) * 2f * owner.S); owner.armW[a] = q; owner.armDir[a] = Vector3.down; } Fx.Ring(owner.OnGround(c0) + Vector3.up * 0.3f, Fx.Rot(Vector3.up, Vector3.forward), 2f * owner.S, 12f * owner.S * q, 0.2f, Pal.A(SgPal.Psy, 0.4f), true, true); }
            internal void Release(float q, float h) { for (int a = 0; a < 2; a++) { owner.armW[a] = 1f - q; } owner.psyK = 1f - q; }
            /// <summary>
            /// Skips null entries and crystals whose broken flag is already set, and passes null
            /// and false to each Shatter.
            /// </summary>
            internal void ShatterAll() { for (int a = 0; a < made.Count; a++) { if (made[a] != null && !made[a].broken) { made[a].Shatter(null, false); } } }
        }

        private sealed class ClubSwingScope
        {
            public SpaceGodzilla owner;
            /// <summary>
            /// Arm index: only armAim[s] and armW[s] are driven, so the other arm keeps whatever
            /// other steps give it.
            /// </summary>
            public int s;
            public UnitRef t;
            public Vector3 to;
            public System.Action<float, float> growStep;
            public System.Action<float, float> settleStep;
            public System.Action<float, float> brandishStep;
            /// <summary>
            /// Club width stays at 2.4*S while its height is 7*S times Fx.Back(q). The arm weight
            /// and psyK follow q.
            /// </summary>
            internal void Grow(float q, float h) { float a = Fx.Back(q); owner.club.localScale = new Vector3(2.4f * owner.S, 7f * owner.S * a, 2.4f * owner.S); owner.armAim[s] = owner.C + owner.right * (Side(s) * 2.5f * owner.S) + owner.fwd * (2f * owner.S); owner.armW[s] = q; owner.psyK = q; if (Random.value < 0.5f) { Fx.Star(owner.Hand(s), 1.5f * owner.S, SgPal.Crystal, 0.1f); } }
            internal void Settle(float q, float h) { owner.lean = 14f * (1f - q); }
            internal void Brandish(float q, float h) { owner.armAim[s] = owner.C + Vector3.up * (4f * owner.S) - owner.fwd * (2f * owner.S); owner.armW[s] = 1f; owner.headLook = to; }
        }

        private sealed class ClubStrikeScope
        {
            public Vector3 at;
            public bool over;
            /// <summary>
            /// Arm start point for Strike's blend; it must be set before Strike runs.
            /// </summary>
            public Vector3 a0;
            /// <summary>
            /// Latch so the club impact is applied once per strike, however many frames have q
            /// above 0.6.
            /// </summary>
            public bool landed;
            public SpaceGodzilla.ClubSwingScope swing;
            public System.Action<float, float> windStep;
            public System.Action<float, float> strikeStep;
            /// <summary>
            /// at keeps its last value once the target unit is gone. over picks an overhead raise
            /// above C; otherwise the arm is pulled out to the side of arm s. Lean reaches -8 at
            /// q=1, which is where Strike starts its lean.
            /// </summary>
            internal void WindUp(float q, float h) { at = swing.t.unit != null ? Aim(swing.t) : at; swing.owner.TurnTo(at, 140f, h); swing.owner.headBusy = true; swing.owner.headLook = at; swing.owner.armAim[swing.s] = over ? swing.owner.C + Vector3.up * (4.5f * swing.owner.S) - swing.owner.fwd * (1f * swing.owner.S) : swing.owner.C + swing.owner.right * (Side(swing.s) * 4f * swing.owner.S) + Vector3.up * (2f * swing.owner.S) - swing.owner.fwd * (1.5f * swing.owner.S); swing.owner.armW[swing.s] = 1f; swing.owner.lean = -8f * q; }
            /// <summary>
            /// The arm blends from a0 to the strike point, bulging forward by sin(πq)*3S, which
            /// peaks at q=0.5. At the first frame past q=0.6 with a club, the impact point is 5*S
            /// along the club's up axis. A giant within girth+6S of it takes 0.035 force share and
            /// hitstop. An overhead swing floors that giant, while a side swing reels it. Small
            /// hits, blast and shake apply at the impact point whether or not a giant was struck.
            /// </summary>
            internal void Strike(float q, float h) { Vector3 a = over ? at - Vector3.up * (2f * swing.owner.S) : at - swing.owner.right * (Side(swing.s) * 3f * swing.owner.S); swing.owner.armAim[swing.s] = Vector3.Lerp(a0, a, q) + swing.owner.fwd * (Mathf.Sin(q * Mathf.PI) * 3f * swing.owner.S); swing.owner.armSnap[swing.s] = 1f; swing.owner.lean = Mathf.Lerp(-8f, 14f, q); if (!landed && q > 0.6f && swing.owner.club != null) { landed = true; Vector3 b = swing.owner.club.position + swing.owner.club.up * (5f * swing.owner.S); if (swing.t.unit != null && swing.t.Giant) { if ((Aim(swing.t) - b).magnitude < KaijuOps.Girth(swing.t) + 6f * swing.owner.S) { swing.owner.ForceShare(swing.t, 0.035f); if (over) { KaijuOps.Floor(swing.t, Flat(Foot(swing.t) - swing.owner.pos), 10f); } else { KaijuOps.Reel(swing.t, Flat(Foot(swing.t) - swing.owner.pos)); } ScreenFx.Hitstop(0.08f, 0.05f); } } swing.owner.HitSmall(b, 5f * swing.owner.S, 300f, Flat(b - swing.owner.pos) * 16f + Vector3.up * 8f, 24); Fx.Blast(b, 5f * swing.owner.S, 22f); Fx.Star(b, 4f * swing.owner.S, SgPal.Crystal, 0.15f); ScreenFx.Shake(0.9f, 0.25f); } }
        }

        private sealed class ShoulderLossScope
        {
            public Vector3 away;
            public SpaceGodzilla owner;
            public int s;
            /// <summary>
            /// Index into owner.joint that the head and arm s attend to while tending.
            /// </summary>
            public int b;
            public System.Action<float, float> flinchStep;
            public System.Action<float, float> tendStep;
            public System.Action<float, float> roarStep;
            /// <summary>
            /// Pushes pos along away at 4*S*(1-q) per unit of h, slowing to nothing at q=1. Pitch
            /// and bank follow sin(πq), peaking at q=0.5. Bank is mirrored by Side(s).
            /// </summary>
            internal void Flinch(float q, float h) { Vector3 a = away * (4f * owner.S * h * (1f - q)); owner.pos = owner.pos + a; owner.poseOwn = true; owner.pitchAdd = -22f * Mathf.Sin(q * Mathf.PI); owner.bankAdd = Side(s) * 20f * Mathf.Sin(q * Mathf.PI); owner.jawWant = 1f; owner.tailWhip = 1f; }
            /// <summary>
            /// Hands pose control back (poseOwn false) and looks just above and beside joint[b] on
            /// side s.
            /// </summary>
            internal void Tend(float q, float h) { owner.poseOwn = false; owner.headBusy = true; owner.headLook = owner.joint[b] + Vector3.up * (1f * owner.S) + owner.right * (Side(s) * 2f * owner.S); owner.jawWant = 0.3f; owner.lean = 6f; owner.armAim[s] = owner.joint[b] + Vector3.up * owner.S; owner.armW[s] = 0.7f; }
            /// <summary>
            /// The shake fires on every frame whose q falls between 0.15 and 0.2, so it can fire
            /// more than once when frames are short. jawWant and psyK copy roarK.
            /// </summary>
            internal void Roar(float q, float h) { owner.headBusy = false; owner.roarK = Fx.SS(0f, 0.2f, q) * (1f - Fx.SS(0.8f, 1f, q)); owner.jawWant = owner.roarK; owner.armW[s] = 0f; owner.eyeK = 1f; owner.psyK = owner.roarK; if (Random.value < 0.25f) { Fx.Ring(owner.HeadPos, Fx.Rot(owner.fwd, Vector3.up), 1f * owner.S, 12f * owner.S, 0.5f, Pal.A(SgPal.Psy, 0.3f), true, true); } if (q > 0.15f && q < 0.2f) { ScreenFx.Shake(0.8f, 0.6f); } }
        }

        private sealed class StaggerScope
        {
            public SpaceGodzilla owner;
            public Vector3 away;
            public System.Action<float, float> staggerStep;
            /// <summary>
            /// Backward drift slows like Flinch's. Pose ownership and pitch apply only when stance
            /// is non-zero; otherwise pitchAdd is zero and only lean and jaw move.
            /// </summary>
            internal void Stagger(float q, float h) { owner.pos = owner.pos + away * (4f * owner.S * h * (1f - q)); owner.poseOwn = owner.stance != 0; owner.pitchAdd = owner.stance != 0 ? -14f * Mathf.Sin(q * Mathf.PI) : 0f; owner.lean = -12f * Mathf.Sin(q * Mathf.PI); owner.jawWant = 0.6f * Mathf.Sin(q * Mathf.PI); }
        }

        private sealed class FallScope
        {
            public Vector3 from;
            public Vector3 to;
            public SpaceGodzilla owner;
            public float a0;
            /// <summary>
            /// Sign of the roll: bank reaches side*80, so its sign picks which way he falls.
            /// </summary>
            public float side;
            public System.Action<float, float> fallStep;
            public System.Action<float, float> lieStep;
            public System.Action<float, float> riseStep;
            /// <summary>
            /// Only x and z follow from and to; pos.y is kept. Altitude eases by q*q from a0 toward
            /// 0.4*StandH, a quarter of the way at q=0.5. vel is zeroed each frame so no other
            /// motion adds to the fall.
            /// </summary>
            internal void Fall(float q, float h) { Vector3 a = Vector3.Lerp(from, to, q); owner.pos = new Vector3(a.x, owner.pos.y, a.z); owner.alt = owner.altWant = Mathf.Lerp(a0, owner.StandH * 0.4f, q * q); owner.vel = Vector3.zero; owner.poseOwn = true; owner.pitchAdd = Mathf.Lerp(0f, -30f, q); owner.bankAdd = side * Mathf.Lerp(10f, 80f, q); owner.jawWant = 0.8f; owner.tailWhip = 1f; }
            /// <summary>
            /// Holds exactly the values Fall ends with at q=1, so the fall leads into the lie
            /// without a jump. The jaw keeps moving with Time.time.
            /// </summary>
            internal void Lie(float q, float h) { owner.poseOwn = true; owner.poseOwnLegs = true; owner.pitchAdd = -30f; owner.bankAdd = side * 80f; owner.alt = owner.altWant = owner.StandH * 0.4f; owner.jawWant = 0.4f + 0.2f * Mathf.Sin(Time.time * 3f); }
            /// <summary>
            /// Reverses Lie's pose back to standing height. Leg posing is released once the blend
            /// passes 0.7, ahead of the rest.
            /// </summary>
            internal void Rise(float q, float h) { float a = Fx.SS(0f, 1f, q); owner.poseOwn = true; owner.poseOwnLegs = a < 0.7f; owner.pitchAdd = Mathf.Lerp(-30f, 0f, a); owner.bankAdd = side * 80f * (1f - a); owner.alt = owner.altWant = Mathf.Lerp(owner.StandH * 0.4f, owner.StandH, a); owner.psyK = a; }
        }

        private sealed class LevitateScope
        {
            public SpaceGodzilla owner;
            public Vector3 at;
            public System.Action<float, float> ascendStep;
            public System.Action<float, float> fadeStep;
            /// <summary>
            /// altWant climbs to LevH plus 10*S. roarK is zero before q=0.7 and is reached through
            /// jawWant too.
            /// </summary>
            internal void Ascend(float q, float h) { owner.TurnTo(at, 90f, h); owner.altWant = owner.LevH + 10f * owner.S * Fx.SS(0f, 1f, q); owner.Reach(at, q, h); owner.roarK = Fx.SS(0.7f, 0.9f, q) * (1f - Fx.SS(0.95f, 1f, q)); owner.jawWant = 0.2f + 0.7f * owner.roarK; }
            /// <summary>
            /// Every glow and arm weight fades by 1-q. Crouch dips by sin(πq), reaching 0.4 at
            /// mid-fade.
            /// </summary>
            internal void Fade(float q, float h) { owner.psyK = 1f - q; owner.charge = 1f - q; owner.eyeK = 1f - q; owner.crouch = 0.4f * Mathf.Sin(q * Mathf.PI); for (int a = 0; a < 2; a++) { owner.armW[a] = 1f - q; } }
        }

        private sealed class UltCatchScope
        {
            public SpaceGodzilla owner;
            public UltCast foe;
            public Vector3 c;
            public UnitRef t;
            public Vector3 from;
            public System.Action<float, float> gatherStep;
            public System.Action<float, float> throwStep;
            /// <summary>
            /// The hole's strain falls from 1 to 0 as q rises. Six lines per frame converge on c
            /// from a radius of 10*S*(1-q), alternating the foe's colour with Psy.
            /// </summary>
            internal void Gather(float q, float h) { if (owner.ultHole != null) { owner.ultHole.Strain(1f - q, foe.col); } owner.Reach(c, 1f, h); for (int a = 0; a < 6; a++) { Vector3 b = Random.onUnitSphere; Glyphs.Line(c + b * (10f * owner.S * (1f - q)), c, 0.2f * owner.S, Pal.A(a % 2 == 0 ? foe.col : SgPal.Psy, 0.9f), 0.08f, true); } }
            /// <summary>
            /// The target's Mid is re-read each frame, so the hole tracks a moving target along a
            /// q*q ease from from, which must be set first.
            /// </summary>
            internal void Throw(float q, float h) { Vector3 a = Ultimate.Mid(t); Vector3 b = Vector3.Lerp(from, a, q * q); if (owner.ultHole != null) { owner.ultHole.MoveTo(b); } Glyphs.Line(from, b, 1.2f * owner.S, Pal.A(SgPal.Psy, 0.6f), 0.15f, true); Glyphs.Line(from, b, 0.4f * owner.S, Pal.A(foe.col, 0.9f), 0.12f, true); for (int d = 0; d < 2; d++) { owner.armAim[d] = owner.C + (a - owner.C).normalized * (5f * owner.S) + owner.right * (Side(d) * 1.2f * owner.S); owner.armW[d] = 1f; } }
        }

        private sealed class UltStrainScope
        {
            public SpaceGodzilla owner;
            public UltCast foe;
            public System.Action<float, float> strainStep;
            /// <summary>
            /// spasmPitch gains a random -6 to 6 every frame with no reset here, so it wanders.
            /// Shoulder sparks skip lost shoulders.
            /// </summary>
            internal void Strain(float q, float h) { if (owner.ultHole != null) { owner.ultHole.Strain(1f, foe.col); owner.ultHole.MoveTo(owner.ultHole.O + Random.insideUnitSphere * (1.2f * owner.S)); } owner.spasmPitch += Random.Range(-6f, 6f); for (int a = 0; a < 2; a++) { if (!owner.shoulderGone[a] && Random.value < 0.5f) { Fx3D.Sparks(owner.ShoulderTip(a), Random.onUnitSphere, 10, 12f, Color.white, SgPal.Magenta, 0.05f); } } ScreenFx.Shake(0.8f, 0.1f); }
        }

        private sealed class LiftScope
        {
            public Vector3 at;
            public UnitRef t;
            public SpaceGodzilla owner;
            /// <summary>
            /// Ground point under the target. Raise lifts from girth above it, and Chunks debris
            /// spawns around it.
            /// </summary>
            public Vector3 g0;
            public float girth;
            /// <summary>
            /// Point where the target is held during Burn and where the arcs land.
            /// </summary>
            public Vector3 lie;
            public System.Action<float, float> seizeStep;
            public System.Action<float, float> raiseStep;
            public System.Action<float, float> burnStep;
            /// <summary>
            /// at is refreshed from the target each frame, so the arms, head and tele effect follow
            /// it.
            /// </summary>
            internal void Seize(float q, float h) { at = Aim(t); owner.TurnTo(at, 140f, h); owner.headBusy = true; owner.headLook = at; for (int a = 0; a < 2; a++) { owner.armAim[a] = owner.C + (at - owner.C).normalized * (4f * owner.S) + owner.right * (Side(a) * 2f * owner.S); owner.armW[a] = q; } owner.psyK = q; owner.eyeK = q; owner.TeleFx(at, KaijuOps.Girth(t) * 1.8f, q); }
            /// <summary>
            /// Height goes from g0 plus girth to 10*S higher, with a sine sway. Both tethers bind
            /// to the held point.
            /// </summary>
            internal void Raise(float q, float h) { Vector3 a = g0 + Vector3.up * (girth + Fx.SS(0f, 1f, q) * 10f * owner.S); KaijuOps.Hold(t, a, 6f * Mathf.Sin(q * 12f), 0f); owner.TeleFx(a, girth * 1.8f, 1f); owner.Tether(0, a, 1f); owner.Tether(1, a, 1f); owner.psyK = 1f; owner.charge = 0.6f + 0.4f * q; if (Random.value < 0.5f) { Chunks.Emit(ChunkKind.Rock, g0 + Random.insideUnitSphere * girth * 2f, Vector3.up * 7f, Vfx.Dust(g0), Pal.Ink, 0.3f * owner.S, 0.15f * owner.S, 1.6f, 2f, 0.3f, owner.groundY); } }
            /// <summary>
            /// Three corona arcs a frame run from Mouth to points within girth of lie.
            /// </summary>
            internal void Burn(float q, float h) { KaijuOps.Hold(t, lie, 0f, 25f); owner.TurnTo(lie, 120f, h); owner.headLook = lie; owner.mouthK = 1f; owner.jawWant = 0.8f; owner.eyeK = 1f; for (int a = 0; a < 3; a++) { owner.CoronaArc(owner.Mouth, lie + Random.insideUnitSphere * girth, Random.insideUnitSphere * (2f * owner.S), 0.34f * owner.S, 0f, 1f); } if (Random.value < 0.3f) { Fx3D.Flash(lie, SgPal.Corona, 20f * owner.S, 3f, 0.1f); } }
        }

        private sealed partial class CollapseBlastScope
        {
            /// <summary>
            /// Upper end of the hold. Drop starts here and Lift returns here.
            /// </summary>
            public Vector3 top;
            /// <summary>
            /// Supplies owner, target, g0 and girth. Drop ends at g0 plus girth, the same height
            /// Raise starts from, so it must be filled before either step runs.
            /// </summary>
            public LiftScope lift;
            public System.Action<float, float> liftStep;
            public System.Action<float, float> dropStep;

            /// <summary>
            /// A blast gathers at the top of the hold and drives him down onto the ground, faster
            /// toward the end (q*q).
            /// </summary>
            internal void Drop(float q, float h) { SpaceGodzilla owner = lift.owner; Vector3 a = Vector3.Lerp(top, lift.g0 + Vector3.up * lift.girth, q * q); KaijuOps.Hold(lift.t, a, 0f, 20f * q); Fx.Ring(top, Fx.Rot(Vector3.down, Vector3.right), 1.4f * owner.S, 18f * owner.S * (1f - q) + 2f * owner.S, 0.12f, Pal.A(SgPal.Psy, 0.6f), true, true); owner.Tether(0, a, 1f); owner.Tether(1, a, 1f); owner.psyK = 1f; }
            /// <summary>
            /// He is hauled back up to the top of the hold for the next blast.
            /// </summary>
            internal void Lift(float q, float h) { SpaceGodzilla owner = lift.owner; Vector3 a = Vector3.Lerp(lift.g0 + Vector3.up * lift.girth, top, Fx.SS(0f, 1f, q)); KaijuOps.Hold(lift.t, a, 6f * Mathf.Sin(q * 12f), 0f); owner.TeleFx(a, lift.girth * 1.8f, 1f); owner.Tether(0, a, 1f); owner.Tether(1, a, 1f); }
        }
    }
}
