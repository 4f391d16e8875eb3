/*
 * Each nested class holds the state of one multi-phase attack and exposes phase callbacks that all
 * take the same pair (q, h). q works as a 0–1 progress value for blends and curves, and h scales
 * per-call amounts such as doses, spawn chances and movement. Every callback writes pose fields on
 * the owning Destoroyah (`self`) each time it runs, such as head look, jaw, arms, wings, tail and
 * lean, and most act on one target `t`. Fields such as `given`, `prev`, `c`, `maw` and `neck`
 * persist between calls and carry values from one call or phase to the next. Three helper classes
 * reach their shared state through a reference: SlashSweep through SlashPass.move, and
 * FrostDrainStep and TailSweepStep through a HoldBeamMove.
 */
using System;
using UnityEngine;

namespace FennoVio
{
    internal partial class Destoroyah : MonoBehaviour, IKaiju, IGiant, IClashRole, IClashSwatter
    {
        /// <summary>
        /// State for a grab-and-beam attack: the target is held at the captured point `lie` while
        /// Lift, Charge, Glare, Beam and Roar drive the pose.
        /// </summary>
        private sealed class GrabBeamMove
        {
            public UnitRef t;
            public Vector3 lie;
            public Destoroyah self;
            public Vector3 g0;
            public Vector3 dir;
            public float girth;
            /// <summary>
            /// Running total of the doses Beam has passed to Share; it caps the total at 0.14.
            /// </summary>
            public float given;

            internal void Lift(float q, float h)
            {
                // The q*q blend moves the target slowly at first: at q = 0.5 it sits 25% of the
                // way from its aim point to `lie`, and the last argument ramps from 0 to 70.
                KaijuOps.Hold(t, Vector3.Lerp(Destoroyah.Aim(t), lie, q * q), 0f, 70f * q);
                // Steps back to 0.6 girth behind g0 along `dir`, at twice walk speed.
                self.MoveTo(g0 - dir * (girth * 0.6f), self.WalkSpeed * 2f, h, true);
                for (int arm = 0; arm < 2; arm++)
                {
                    // Side(arm) scales the sideways offset, so each arm aims 0.7 girth out along
                    // Right from `lie` and 0.4 girth above it.
                    self.armAim[arm] = lie + self.Right * (Destoroyah.Side(arm) * girth * 0.7f) + Vector3.up * (girth * 0.4f);
                    self.armW[arm] = q;
                    self.armSnap[arm] = 1f;
                }
                self.wingSpread = 1f;
                self.wingRaise = 40f * q;
                self.lean = 30f * q;
                self.jawWant = q;
            }

            internal void Charge(float q, float h)
            {
                KaijuOps.Hold(t, lie, 0f, 70f);
                // The glow's outer size grows from one girth at q = 0 to three girths at q = 1,
                // and its alpha grows from 0.3 to 0.8.
                Glyphs.Glow(Destoroyah.Aim(t), girth * 0.5f, girth * (1f + 2f * q), Pal.A(BePal.Ray, 0.3f + 0.5f * q), 0f, true);
                for (int arm = 0; arm < 2; arm++)
                {
                    self.armW[arm] = 1f;
                }
            }

            internal void Glare(float q, float h)
            {
                // The shake follows progress through sin(q*30) with amplitude 3, so it repeats
                // identically on every run of this phase.
                KaijuOps.Hold(t, lie, 3f * Mathf.Sin(q * 30f), 70f);
                self.headBusy = true;
                self.headLook = lie;
                self.lean = 38f;
                self.hornK = 1f;
            }

            internal void Beam(float q, float h)
            {
                // Jitters the hold point inside a sphere of radius 0.3*S, and the shake here
                // follows Time.time rather than q.
                KaijuOps.Hold(t, lie + UnityEngine.Random.insideUnitSphere * (0.3f * self.S), 6f * Mathf.Sin(Time.time * 25f), 70f);
                self.headBusy = true;
                self.headLook = lie;
                self.mouthK = 1f;
                self.jawWant = 0.9f;
                self.eyeK = 1f;
                self.lean = 32f;
                self.hornK = 0f;
                KaijuStatus.NoteBeam(self.u);
                self.DrawOxy(self.Mouth, lie, 0.9f * self.S, 1f, self.beamKey);
                // The dose is spread over 1.5 units of summed h: with h = 0.02 each call gives
                // about 0.00187, and roughly 75 calls reach 0.14.
                float dose = 0.14f * h / 1.5f;
                // The cap is checked before adding, so the total can end above 0.14 by less than
                // one dose; after that, Share and Oxy stop for the rest of the beam.
                if (given < 0.14f)
                {
                    self.Share(t, dose);
                    given += dose;
                    self.Oxy(t, 0, 40f * h);
                }
                // The spark chance per call is h*8, so at h = 0.02 it is 16%, and any h of 0.125
                // or more sparks every call.
                if (UnityEngine.Random.value < h * 8f)
                {
                    Fx3D.Sparks(lie, Vector3.up, 6, 10f, DePal.Core, DePal.Magenta, 0.05f);
                }
            }

            internal void Roar(float q, float h)
            {
                // sin(q*π) makes the roar rise from 0 to a peak of 1 at q = 0.5 and fall back to 0
                // at q = 1, and the jaw follows it.
                self.roarK = Mathf.Sin(q * Mathf.PI);
                self.jawWant = self.roarK;
                self.wingRaise = 40f;
                self.wingSpread = 1f;
            }
        }

        /// <summary>
        /// State for an aerial grab that drags the target along the ground from g0 in direction
        /// `dir`. `from`, `over`, `dirD` and `neck` are fallback or start points.
        /// </summary>
        private sealed class SkyDragMove
        {
            public Vector3 c0;
            public UnitRef t;
            public Destoroyah self;
            public Vector3 from;
            public Vector3 dirD;
            public Vector3 over;
            public Vector3 neck;
            public Vector3 g0;
            public Vector3 dir;
            public float girth;

            internal void Approach(float q, float h)
            {
                // c0 is re-read on every call, so the approach follows a moving target.
                c0 = Destoroyah.Foot(t);
                // Flat(c0 - pos) points from self toward the target, so subtracting it puts the
                // goal 35*S short of the target on self's side, at FlyAlt + 8*S height.
                self.MoveTo(c0 - Destoroyah.Flat(c0 - self.pos) * (35f * self.S) + Vector3.up * (self.FlyAlt + 8f * self.S), self.FlySpeed, h, true);
                self.wingBeat = 1f;
                self.headBusy = true;
                self.headLook = Destoroyah.Aim(t);
            }

            internal void Shock(float q, float h)
            {
                // The blend stops at 60% of the way from `from` to the target's live aim point
                // when q = 1.
                Vector3 at = Vector3.Lerp(from, Destoroyah.Aim(t), q * 0.6f);
                self.Place(at);
                Vector3 source = Destoroyah.Aim(t) + Vector3.up * (3f * KaijuOps.ScaleOf(t));
                for (int i = 0; i < 3; i++)
                {
                    // Each call draws three bolts from a scattered point 3*ScaleOf(t) above the
                    // target to a scattered point around the chest.
                    Glyphs.Bolt(source + UnityEngine.Random.insideUnitSphere * 2f * self.S, self.Chest + UnityEngine.Random.insideUnitSphere * self.GirthM, 0.2f * self.S, Pal.A(HyPal.Bolt, 0.9f), HyPal.BoltCore, 1.2f * self.S, 1, 0f, 0);
                }
                self.wingThrash = 1f;
                self.poseOwn = true;
                self.pitchAdd = 40f;
                self.bankAdd = 30f * Mathf.Sin(q * 20f);
            }

            internal Vector3 OverTarget()
            {
                // While the target is alive, the point is Girth(t) + 3*S above its aim and 2*S
                // back along dirD; otherwise it returns the stored `over`, which this method never
                // updates.
                return Destoroyah.Alive(t) ? Destoroyah.Aim(t) + Vector3.up * (KaijuOps.Girth(t) + 3f * self.S) - dirD * (2f * self.S) : over;
            }

            internal void TailWind(float q, float h)
            {
                // neck is refreshed only while the target is alive, so the tail and head keep the
                // last known point after it dies.
                neck = Destoroyah.Alive(t) ? Destoroyah.Aim(t) + Vector3.up * (3f * KaijuOps.ScaleOf(t)) : neck;
                self.tailLift = -100f * Fx.SS(0.3f, 0.8f, q);
                self.tailAim = neck;
                self.tailAimW = Fx.SS(0.4f, 1f, q);
                self.headBusy = true;
                self.headLook = neck;
            }

            internal void Drag(float q, float h)
            {
                float ease = Fx.SS(0f, 1f, q);
                // The grip advances up to 24*S from g0 along `dir` as `ease` grows, and is snapped
                // to ground height and raised by half a girth.
                Vector3 grip = self.OnGround(g0 + dir * (24f * self.S * ease)) + Vector3.up * (girth * 0.5f);
                self.GripDrive(grip, 20f * Mathf.Sin(q * 9f), 30f, 0.6f);
                float bob = Mathf.Sin(q * 26f);
                // Places self girth + 6*S above the grip, bobbing by up to ±0.8*S, and 10*S ahead
                // along `dir`.
                self.Place(grip + Vector3.up * (girth + 6f * self.S + bob * 0.8f * self.S) + dir * (10f * self.S));
                self.TurnTo(self.P3 + dir, 90f, h);
                self.wingBeat = 1f;
                self.wingSpread = 1f;
                self.pitchAdd = 15f + 6f * bob;
                self.headBusy = true;
                self.headLook = self.P3 + dir * (20f * self.S);
                if (Destoroyah.Per(0.6f, h))
                {
                    // The dust and ground hit use the point under gripC, with radius 1.3 girth and
                    // a downward direction.
                    Vector3 ground = self.OnGround(self.gripC);
                    Fx3D.DustPuff(ground, 2.4f * self.S * Titans.Smoke);
                    KaijuWorld.Hit(ground, girth * 1.3f, 16f, Vector3.down, Harm.Blunt, Blow.Swipe);
                }
            }
        }

        /// <summary>
        /// State for a slicer-and-beam attack. Draw writes `c`, Beam refreshes `maw`, and
        /// SlashSweep reads c, girth and prev through SlashPass.move.
        /// </summary>
        private sealed class SlicerBeamMove
        {
            public Vector3 c;
            public UnitRef t;
            public Destoroyah self;
            public Vector3 prev;
            public float girth;
            public Vector3 maw;
            public float given;

            internal void Draw(float q, float h)
            {
                c = Destoroyah.Aim(t);
                self.TurnTo(c, 120f, h);
                self.hornK = q;
                // The slicer length grows with q up to 10*S.
                self.DrawSlicer(10f * self.S * q, q);
                self.headBusy = true;
                self.headLook = c + Vector3.up * (8f * self.S);
                self.wingSpread = 1f;
            }

            internal void Spray(float q, float h)
            {
                Vector3 from = Destoroyah.Aim(t) + Vector3.up * girth * 0.5f;
                for (int i = 0; i < 3; i++)
                {
                    // Each call launches three drops from half a girth above the target toward
                    // HeadPos at speeds of 18–26, with up to 2 units of random scatter.
                    Chunks.Emit(ChunkKind.Drop, from, (self.HeadPos - from).normalized * UnityEngine.Random.Range(18f, 26f) + UnityEngine.Random.insideUnitSphere * 2f, BiPal.Acid, BiPal.AcidDeep, 0.3f * self.S, 0.1f * self.S, 0.6f, 6f, 0.2f, self.groundY);
                }
                self.jawWant = 0.6f;
                self.lean = -15f;
                self.wingThrash = 0.8f;
                self.hornK = 0f;
            }

            internal void Charge(float q, float h)
            {
                self.headBusy = true;
                self.headLook = maw;
                // Charge never updates maw, so it uses whatever value was set before it: the
                // initial value or the one Beam last wrote.
                self.OxyCharge(maw, q);
                self.hornK = 1f - q;
            }

            internal void Beam(float q, float h)
            {
                // maw follows the target only while it is alive, so the beam stays on the last
                // point after the target dies.
                maw = Destoroyah.Alive(t) ? Destoroyah.Aim(t) + Vector3.up * (girth * 0.6f) : maw;
                self.headBusy = true;
                self.headLook = maw;
                self.mouthK = 1f;
                self.jawWant = 0.9f;
                KaijuStatus.NoteBeam(self.u);
                self.DrawOxy(self.Mouth, maw, 1f * self.S, 1f, self.beamKey);
                // 0.2 is spread over 1.4 units of summed h; unlike the grab beam, the Alive check
                // also stops doses as soon as the target dies.
                float dose = 0.2f * h / 1.4f;
                if (given < 0.2f && Destoroyah.Alive(t))
                {
                    self.Share(t, dose);
                    given += dose;
                }
                // The chance is h*10 per call, so any h of 0.1 or more emits every call.
                if (UnityEngine.Random.value < h * 10f)
                {
                    Chunks.Emit(ChunkKind.Blood, maw, UnityEngine.Random.insideUnitSphere * 6f + Vector3.up * 3f, BiPal.Sap, BiPal.Acid, 0.3f * self.S, 0.1f * self.S, 1.2f, 9f, 0.3f, self.groundY);
                }
            }
        }

        /// <summary>
        /// One slash pass: `k` is its index, and its parity sets the sweep direction, while `move`
        /// supplies the shared slicer state.
        /// </summary>
        private sealed class SlashPass
        {
            public int k;
            public SlicerBeamMove move;
        }

        private sealed class SlashSweep
        {
            public float a0;
            public SlashPass pass;

            internal void Sweep(float q, float h)
            {
                SlicerBeamMove move = pass.move;
                Destoroyah self = move.self;
                // The yaw is swept from a0 − 60° to a0 + 60° across q for even k and in the
                // opposite direction for odd k, so consecutive passes alternate.
                Vector3 look = Quaternion.Euler(0f, a0 + Mathf.Lerp(-60f, 60f, q) * (pass.k % 2 == 0 ? 1f : -1f), 0f) * self.Fwd;
                self.headBusy = true;
                // The head target sits 16*S out from the chest along `look`, and its height drops
                // from 4*S to −2*S over the pass.
                self.headLook = self.Chest + look * (16f * self.S) + Vector3.up * (Mathf.Lerp(4f, -2f, q) * self.S);
                Vector3 tip = self.HornTip + self.HornDir * (12f * self.S);
                self.DrawSlicer(12f * self.S, 1f);
                // The trail runs from the previous tip to this one before prev is updated, so the
                // first call starts from whatever prev held beforehand.
                self.SlashTrail(move.prev, tip, 1f);
                move.prev = tip;
                // Scatter is drawn around move.c, which is the value Draw last wrote, not a live
                // read of the target.
                Vector3 spot = move.c + UnityEngine.Random.insideUnitSphere * move.girth;
                if (Destoroyah.Per(0.4f, h))
                {
                    Glyphs.Line(spot, Vector3.Lerp(spot, self.Chest, 0.7f), 0.5f * self.S, Pal.A(BiPal.Hide, 0.9f), 0.12f, false);
                }
            }
        }

        /// <summary>
        /// State for a feeding move on target t. `hurt` latches the one-time penalty in Feed.
        /// </summary>
        private sealed class KinFeedMove
        {
            public Destoroyah self;
            public UnitRef t;
            public float girth;
            public bool hurt;

            internal void Close(float q, float h)
            {
                // Airborne, the goal is the target's aim plus KinOffset and one girth up, at fly
                // speed; on the ground it is the target's foot plus KinOffset, at 1.3 times walk
                // speed.
                if (self.Airborne)
                {
                    self.MoveTo(Destoroyah.Aim(t) + self.KinOffset() + Vector3.up * girth, self.FlySpeed, h, true);
                    return;
                }
                self.MoveTo(Destoroyah.Foot(t) + self.KinOffset(), self.WalkSpeed * 1.3f, h, true);
            }

            internal void Feed(float q, float h)
            {
                // A dead target makes Feed do nothing at all, including the pose updates.
                if (!Destoroyah.Alive(t))
                {
                    return;
                }
                self.TurnTo(Destoroyah.Aim(t), 400f, h);
                // Adding id01 to the phase offsets this unit's jaw rhythm by a per-unit amount.
                self.jawWant = 0.5f + 0.5f * Mathf.Sin(Time.time * 12f + self.id01);
                if (self.form == DeForm.Aggregate)
                {
                    self.scyAim[0] = self.scyAim[1] = Destoroyah.Aim(t);
                    self.scyW[0] = self.scyW[1] = 0.5f + 0.5f * Mathf.Sin(Time.time * 8f);
                }
                if (self.hive.rallyWin && self.hive.rallyBudget > 0f)
                {
                    // The budget is split between rallied units, counted as at least 1: with h =
                    // 0.02 and 3 rallied, 0.15*0.02/2.2/3*1.3 ≈ 0.00059. Min keeps the shared
                    // budget from going below zero.
                    float share = Mathf.Min(self.hive.rallyBudget, 0.15f * h / 2.2f / Mathf.Max(1, self.hive.rallied.Count) * 1.3f);
                    self.hive.rallyBudget -= share;
                    self.Share(t, share);
                    if (UnityEngine.Random.value < h * 3f)
                    {
                        Chunks.Emit(ChunkKind.Blood, Destoroyah.Aim(t) + UnityEngine.Random.insideUnitSphere * girth, UnityEngine.Random.insideUnitSphere * 4f, BiPal.Sap, BiPal.SapDark, 0.2f * self.S, 0.08f * self.S, 1f, 9f, 0.3f, self.groundY);
                    }
                }
                else if (!self.hive.rallyWin && !hurt && q > 0.45f)
                {
                    // The hurt latch makes this branch run at most once per move, only past q =
                    // 0.45 and only when the rally was not won.
                    hurt = true;
                    Vector3 spot = Destoroyah.Aim(t) + UnityEngine.Random.insideUnitSphere * girth;
                    Glyphs.Line(spot, self.Chest, 0.5f * self.S * Mathf.Max(0.4f, self.Girth01), Pal.A(BiPal.Hide, 0.9f), 0.25f, false);
                    if (self.Fighting)
                    {
                        // The loss is 15% of current hp scaled by TakenK, and it applies only
                        // while Fighting; the line is drawn either way.
                        float loss = 0.15f * self.hp * Destoroyah.TakenK;
                        self.Lose(loss, spot, t);
                    }
                }
            }
        }

        /// <summary>
        /// State for a lift driven by `sg`, whose BodyCenter Rise reads on every call, followed by
        /// a beam whose total is capped through `given`.
        /// </summary>
        private sealed class PsyLiftMove
        {
            public Destoroyah self;
            public SpaceGodzilla sg;
            public UnitRef t;
            public float given;

            internal void Rise(float q, float h)
            {
                // Setting alt and altWant together makes the height follow this curve directly,
                // rising by 12*S above DpHipY*S.
                self.altWant = self.alt = Mathf.Lerp(DpHipY * self.S, DpHipY * self.S + 12f * self.S, Fx.SS(0f, 1f, q));
                self.poseOwn = true;
                self.poseOwnLegs = true;
                self.bankAdd = 10f * Mathf.Sin(q * 20f);
                self.wingThrash = 1f;
                Fx.Ring(self.Chest, UnityEngine.Random.rotation, self.GirthM, self.GirthM * 2.5f, 0.3f, Pal.A(SgPal.Psy, 0.4f), true, true);
                // Dereferences sg on every call, so sg must be set before Rise runs.
                Glyphs.Line(sg.BodyCenter, self.Chest, 0.2f * self.S, Pal.A(SgPal.Psy, 0.3f), 0f, true);
            }

            internal void Settle(float q, float h)
            {
                // The descent starts slowly (q*q) and ends at 0.4*DpHipY*S, below where Rise
                // began.
                self.altWant = self.alt = Mathf.Lerp(DpHipY * self.S + 12f * self.S, DpHipY * self.S * 0.4f, q * q);
            }

            internal void Beam(float q, float h)
            {
                Vector3 at = Destoroyah.Aim(t);
                self.headBusy = true;
                self.headLook = at;
                self.mouthK = 1f;
                self.jawWant = 0.9f;
                KaijuStatus.NoteBeam(self.u);
                self.DrawOxy(self.Mouth, at, 0.9f * self.S, 1f, self.beamKey);
                // HornUp selects a total of 0.08 or 0.18 over 1.1 units of summed h. Both the dose
                // and the cap read HornUp on each call, so a change during the beam changes both.
                float dose = (self.HornUp ? 0.08f : 0.18f) * h / 1.1f;
                if (given < (self.HornUp ? 0.08f : 0.18f))
                {
                    self.Share(t, dose);
                    given += dose;
                    self.Oxy(t, 0, 30f * h);
                }
            }
        }

        /// <summary>
        /// State for a single horn slash. `cut` latches the one hit, and `frac` is the amount
        /// passed to Share for it.
        /// </summary>
        private sealed class SlicerSlashMove
        {
            public Destoroyah self;
            public Vector3 c;
            public Vector3 side;
            public float len;
            public UnitRef t;
            public Vector3 prev;
            public bool cut;
            public float frac;

            internal void Draw(float q, float h)
            {
                self.hornK = q;
                self.headBusy = true;
                self.headLook = c + side * len + Vector3.up * (6f * self.S);
                self.DrawSlicer(len * q, q);
            }

            internal void Slash(float q, float h)
            {
                // c follows the target while it lives, otherwise it keeps its last value.
                c = Destoroyah.Alive(t) ? Destoroyah.Aim(t) : c;
                // Fx.Out(q) drives the head from +len to −len along `side`, while its height falls
                // from 6*S to −2*S.
                self.headLook = c + side * Mathf.Lerp(len, -len, Fx.Out(q)) + Vector3.up * (Mathf.Lerp(6f, -2f, q) * self.S);
                Vector3 tip = self.HornTip + self.HornDir * len;
                self.DrawSlicer(len, 1f);
                self.SlashTrail(prev, tip, 1f);
                prev = tip;
                // The hit lands once, on the first call past q = 0.5 with a live target. Share
                // receives `frac` in full, not split by h.
                if (!cut && q > 0.5f && Destoroyah.Alive(t))
                {
                    cut = true;
                    self.Share(t, frac);
                    Bleeding.Inflict(t, self.u, c, self.HornDir, 2.2f, 10f);
                    Anime.ImpactFrames(c, DePal.Blade, 2, 0.07f);
                    ScreenFx.Hitstop(0.12f, 0.04f);
                    Sfx.Cue(KaijuCue.SwordClang, c, 1f);
                }
            }

            internal void Sheathe(float q, float h)
            {
                self.hornK = 1f - q;
            }
        }

        /// <summary>
        /// State for a beam at the fixed point `hold`. `want` is the total dose, and FrostDrainStep
        /// and TailSweepStep reach self, t and hold through this object.
        /// </summary>
        private sealed class HoldBeamMove
        {
            public Destoroyah self;
            public UnitRef t;
            public Vector3 hold;
            public float want;
            public float given;

            internal void Beam(float q, float h)
            {
                KaijuOps.Hold(t, hold, 3f * Mathf.Sin(Time.time * 22f), 0f);
                self.headBusy = true;
                self.headLook = hold;
                self.mouthK = 1f;
                self.jawWant = 0.9f;
                // The tail weight fades from 1 to 0 over the phase.
                self.tailAimW = 1f - q;
                KaijuStatus.NoteBeam(self.u);
                self.DrawOxy(self.Mouth, hold, 0.9f * self.S, 1f, self.beamKey);
                // want is spread over 1.1 units of summed h. If want is 0 or less, given < want
                // fails on a zero start, so no dose or Oxy is applied.
                float dose = want * h / 1.1f;
                if (given < want)
                {
                    self.Share(t, dose);
                    given += dose;
                    self.Oxy(t, 0, 30f * h);
                }
                // The chance is h*10 per call, and sparks scatter within Girth(t) of the hold
                // point.
                if (UnityEngine.Random.value < h * 10f)
                {
                    Fx3D.Sparks(hold + UnityEngine.Random.insideUnitSphere * KaijuOps.Girth(t), UnityEngine.Random.onUnitSphere, 4, 8f, Color.white, DePal.Magenta, 0.04f);
                }
            }
        }

        /// <summary>
        /// Glow and drain visuals between the captured point `chest` and self's chest, tinted by
        /// `frost`.
        /// </summary>
        private sealed class FrostDrainStep
        {
            public Vector3 chest;
            public Color frost;
            public HoldBeamMove beam;

            internal void Glow(float q, float h)
            {
                Destoroyah self = beam.self;
                // The glow's outer size grows from S to 5*S, and its alpha from 0.4 to 0.9.
                Glyphs.Glow(chest, 0.3f * self.S, (1f + 4f * q) * self.S, Pal.A(frost, 0.4f + 0.5f * q), 0f, true);
                self.jawWant = 0.5f;
                self.lean = -10f * q;
                self.headBusy = true;
                self.headLook = chest;
            }

            internal void Drain(float q, float h)
            {
                Destoroyah self = beam.self;
                // A wide tinted line and a narrower white one join the captured point to self's
                // chest on every call.
                Glyphs.Line(chest, self.Chest, 2.2f * self.S, Pal.A(frost, 0.6f), 0f, true);
                Glyphs.Line(chest, self.Chest, 0.8f * self.S, Pal.A(Color.white, 0.9f), 0f, true);
                // With h*20, any h of 0.05 or more emits every call.
                if (UnityEngine.Random.value < h * 20f)
                {
                    Chunks.Emit(ChunkKind.Spark, self.Chest + UnityEngine.Random.insideUnitSphere * self.GirthM, UnityEngine.Random.insideUnitSphere * 4f, Color.white, frost, 0.12f * self.S, 0.03f, 1f, 2f, 0.5f, self.groundY);
                }
                self.wingThrash = 1f - q;
                self.jawWant = 0.8f;
                self.poseOwn = true;
                self.pitchAdd = -10f * q;
            }
        }

        /// <summary>
        /// Tail wind-up and sweep while the target stays at beam.hold. `vs` scales, and by its sign
        /// sets the direction of, the swing and the twist.
        /// </summary>
        private sealed class TailSweepStep
        {
            public float vs;
            public HoldBeamMove beam;

            internal void WindUp(float q, float h)
            {
                // Both phases re-hold the target at beam.hold with zero extra arguments, so it
                // stays put while the tail moves.
                KaijuOps.Hold(beam.t, beam.hold, 0f, 0f);
                beam.self.TailWindPose(vs, q);
            }

            internal void Sweep(float q, float h)
            {
                Destoroyah self = beam.self;
                KaijuOps.Hold(beam.t, beam.hold, 0f, 0f);
                self.tailAim = self.TailSweep(beam.hold, vs, Fx.Out(q));
                self.tailAimW = 1f;
                self.tailSwing = vs * 40f * q;
                self.twist = vs * 14f * q;
                // The tail is pinned to the hold point only in the last 20% of the sweep; nothing
                // here clears tailPin afterwards.
                if (q > 0.8f)
                {
                    self.tailPin = beam.hold;
                    self.tailPinW = 1f;
                }
            }
        }

        /// <summary>
        /// State for pulling, pinning and beaming the target around the point `hold`, with a total
        /// dose capped at 0.11.
        /// </summary>
        private sealed class PinBeamMove
        {
            public UnitRef t;
            public Vector3 hold;
            public Destoroyah self;
            public float girth;
            public float given;

            internal void Pull(float q, float h)
            {
                // The target is drawn toward self's chest along the flat direction, by up to 0.3
                // girth at q = 1.
                KaijuOps.Hold(t, hold + Destoroyah.Flat(self.Chest - hold) * (girth * 0.3f * q), 0f, -10f);
                self.jawWant = 0.8f;
                self.wingThrash = 1f;
                self.lean = -12f;
                if (UnityEngine.Random.value < h * 10f)
                {
                    Chunks.Emit(ChunkKind.Spark, self.Chest + UnityEngine.Random.insideUnitSphere * self.GirthM, (hold - self.Chest).normalized * 8f, DePal.Crimson, DePal.Violet, 0.15f * self.S, 0.03f, 0.5f, 0f, 0.3f, self.groundY);
                }
            }

            internal void Pin(float q, float h)
            {
                KaijuOps.Hold(t, hold, 0f, 25f * q);
                self.headBusy = true;
                // The head looks one girth to the right of the hold point.
                self.headLook = hold + self.Right * girth;
                self.hornK = 1f;
                self.lean = 28f * q;
                for (int arm = 0; arm < 2; arm++)
                {
                    self.armAim[arm] = hold + self.Right * (Destoroyah.Side(arm) * girth * 0.6f);
                    self.armW[arm] = q;
                }
            }

            internal void Beam(float q, float h)
            {
                KaijuOps.Hold(t, hold, 4f * Mathf.Sin(Time.time * 20f), 25f);
                self.headBusy = true;
                self.headLook = hold;
                self.mouthK = 1f;
                self.jawWant = 0.9f;
                self.hornK = 0f;
                KaijuStatus.NoteBeam(self.u);
                self.DrawOxy(self.Mouth, hold, 0.9f * self.S, 1f, self.beamKey);
                // 0.11 is spread over 1.2 units of summed h: at h = 0.02 each call gives about
                // 0.00183.
                float dose = 0.11f * h / 1.2f;
                if (given < 0.11f)
                {
                    self.Share(t, dose);
                    given += dose;
                    self.Oxy(t, 0, 35f * h);
                }
            }
        }

        /// <summary>
        /// State for a dive, tail grab, carry and slam. `slam` is the end point of the slam.
        /// </summary>
        private sealed class GripSlamMove
        {
            public Vector3 c;
            public UnitRef t;
            public Destoroyah self;
            public Vector3 slam;

            internal void Dive(float q, float h)
            {
                c = Destoroyah.Aim(t);
                // c is refreshed on every call. The goal is 14*S short of the target on self's
                // side and 2*S up, at fly speed.
                self.MoveTo(c - Destoroyah.Flat(c - self.pos) * (14f * self.S) + Vector3.up * (2f * self.S), self.FlySpeed, h, true);
                self.wingBeat = 1f;
                self.headBusy = true;
                self.headLook = c;
                self.TailWindPose(1f, q);
            }

            internal void Glint(float q, float h)
            {
                for (int i = 0; i < 4; i++)
                {
                    Chunks.Emit(ChunkKind.Spark, self.Chest + UnityEngine.Random.insideUnitSphere * self.GirthM * 2f, UnityEngine.Random.insideUnitSphere * 2f, MoPal.GoldHot, MoPal.Gold, 0.12f * self.S, 0.04f, 1.2f, 0.3f, 0.6f, self.groundY);
                }
                self.wingThrash = 1f - q;
                self.jawWant = 0.5f;
            }

            internal void Sweep(float q, float h)
            {
                // The side is fixed at 1 here, unlike TailSweepStep, which scales it by vs.
                self.tailAim = self.TailSweep(Destoroyah.Aim(t), 1f, Fx.Out(q));
                self.tailAimW = 1f;
                self.tailSwing = 40f * q;
                self.twist = 14f * q;
            }

            internal void Carry(float q, float h)
            {
                // The tail target stays 6*S above P3 and swings forward by up to 8*S, peaking at q
                // = 0.5.
                self.tailAim = self.P3 + Vector3.up * (6f * self.S) + self.Fwd * (8f * self.S * Mathf.Sin(q * Mathf.PI));
                self.tailAimW = 1f;
                self.GripFollow(Mathf.Sin(q * 20f) * 20f, 0f);
                self.wingBeat = 1f;
                self.bankAdd = 20f * Mathf.Sin(q * Mathf.PI);
                self.headBusy = true;
                self.headLook = self.gripC;
            }

            internal void Slam(float q, float h)
            {
                // q*q makes the slam start slowly and speed up toward `slam`.
                self.GripDrive(Vector3.Lerp(self.gripC, slam, q * q), 0f, 40f * q, 1f);
                self.tailLift = -40f * q;
                self.poseOwn = true;
                self.pitchAdd = 25f * q;
            }
        }

        /// <summary>
        /// State for a shoving contest along `line`. `win` sets the drift sign, `push` stores the
        /// last offset, `stompT` is the stomp countdown, and `way` sets the finish direction.
        /// </summary>
        private sealed class ShoveMove
        {
            public Destoroyah self;
            public UnitRef t;
            public float meet;
            public Vector3 line;
            public bool win;
            public float push;
            public float stompT;
            public float way;

            internal void Meet(float q, float h)
            {
                self.TurnTo(Destoroyah.Foot(t), 300f, h);
                // Self closes in along `line` at 8*S per unit of h, only while the measured
                // distance between the two positions exceeds `meet`.
                if (Hydra.Flat(Destoroyah.Foot(t), self.pos) > meet)
                {
                    self.pos = self.pos + line * (8f * self.S * h);
                }
                self.DwLock(t, line, 0f);
            }

            internal void Struggle(float q, float h)
            {
                if (!self.DwHeld(t))
                {
                    return;
                }
                // The offset wobbles as sin(3πq) with amplitude 2.4*S, shrinking to 70% by the
                // end, plus a ±2*S*q² drift signed by win. At q = 1 the sine is 0, so the offset
                // is exactly ±2*S.
                float offset = Mathf.Sin(q * Mathf.PI * 3f) * 2.4f * self.S * (1f - 0.3f * q) + (win ? 1f : -1f) * 2f * self.S * q * q;
                // Only the change since the last call is applied, so the total displacement tracks
                // `offset` instead of adding the offset again on every call.
                float step = offset - push;
                push = offset;
                self.pos = self.pos + line * step;
                // The target is shifted by the same step, so both units move together.
                self.DwShift(t, line * step);
                self.DwLock(t, line, Mathf.Sin(Time.time * 30f));
                // The countdown uses summed h, firing about every 0.42 units. The crack goes under
                // self when the step is forward and under the target's foot otherwise.
                stompT -= h;
                if (stompT <= 0f)
                {
                    stompT = 0.42f;
                    Vector3 ground = self.OnGround(step > 0f ? self.pos : Destoroyah.Foot(t));
                    Fx.GroundCrack(ground, Vector3.up, 3.4f * self.S, false, false, false);
                    Fx3D.DustPuff(ground + Vector3.up * 0.3f, 2.8f * self.S * Titans.Smoke);
                    if (Sfx.IsMetal(t) && UnityEngine.Random.value < 0.4f)
                    {
                        Sfx.Cue(KaijuCue.MetalClash, (self.Chest + Destoroyah.Aim(t)) * 0.5f, 0.6f);
                    }
                }
            }

            internal void Finish(float q, float h)
            {
                // Over 0.4 units of summed h, the pair moves way*5*S along `line`.
                Vector3 shift = line * (way * 5f * self.S * h / 0.4f);
                self.pos = self.pos + shift;
                self.DwShift(t, shift);
                self.DwLock(t, line, 1f);
                // A winner's lean rises from 28 to 40; a loser's falls from 28 to −6.
                self.lean = win ? 28f + 12f * q : 28f - 34f * q;
            }
        }

        private sealed partial class WrestleBreakMove
        {
            public Destoroyah self;
            public UnitRef t;
            public Vector3 prevTip;

            /// <summary>
            /// Sets arms 5*S out to each side of the chest and 2*S up, leans back from 28 to −20,
            /// grows the slicer to 8*S, and calls WrestleBreak on t.sgod only when it is set.
            /// </summary>
            internal void Break(float q, float h)
            {
                for (int arm = 0; arm < 2; arm++)
                {
                    self.armAim[arm] = self.Chest + (self.Right * (Destoroyah.Side(arm) * 5f) + Vector3.up * 2f) * self.S;
                    self.armW[arm] = 1f;
                }
                self.lean = Mathf.Lerp(28f, -20f, q);
                self.hornK = q;
                self.eyeK = 1f;
                self.wingRaise = 45f * q;
                self.headBusy = true;
                self.headLook = Destoroyah.Aim(t) + Vector3.up * (20f * self.S);
                self.DrawSlicer(8f * self.S * q, q);
                if (t.sgod != null)
                {
                    t.sgod.WrestleBreak(self.Chest);
                }
            }
        }
    }
}
