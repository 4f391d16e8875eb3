/*
 * Per-step motion and effect routines for Destoroyah's multi-phase moves: clinging to a target,
 * leaping on and off, biting, the throat-rip beam sweep and dive, and the beam standoff. Each
 * nested class holds the state for one move, and its methods take (q, h), with q used as the
 * 0-to-1 progress of the current step and h as the frame's time step. The methods write into the
 * owning Destoroyah's pose fields (jawWant, pitchAdd, wingSpread and the like) and call its Place,
 * TurnTo and MoveTo, so the latest step to run in a frame sets the pose. The Action<float, float>
 * fields share that same (q, h) signature.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio {
    internal partial class Destoroyah : MonoBehaviour, IKaiju, IGiant, IClashRole, IClashSwatter {
        sealed partial class ClingHold {
            public Destoroyah self;
            public UnitRef t;
            /// <summary>
            /// a is the yaw in degrees around the target where this clinger sits; girth scales the
            /// offsets from the target's middle; total divides the rally share handed out per hold
            /// frame.
            /// </summary>
            public float a, girth, total;
            public Vector3 from, hold0, f0, off;
            /// <summary>
            /// lead marks the one clinger that also pins the target through KaijuOps.Hold; thrown,
            /// once set, makes Hold do nothing for the rest of the step.
            /// </summary>
            public bool lead, thrown;
            internal void Leap(float q, float h) {
                // The landing point lies on a ring around the target's middle, at yaw a and 0.85
                // girth out, so clingers with different a spread around the body.
                Vector3 onBall = Ultimate.Mid(t) + Quaternion.Euler(0, a, 0) * Vector3.forward * (girth * 0.85f);
                // Sin(q·PI) is 0 at both ends and 1 at q = 0.5, so the hop peaks 3·S above the
                // straight line halfway and lands exactly on onBall.
                Vector3 p = Vector3.Lerp(from, onBall, q) + Vector3.up * (Mathf.Sin(q * Mathf.PI) * 3f * self.S);
                self.Place(p);
                self.TurnTo(Aim(t), 400, h);
                // The lead keeps the target held at hold0, raised by 0.6 girth, while the others
                // are still in the air.
                if (lead) KaijuOps.Hold(t, hold0 + Vector3.up * (girth * 0.6f), 0, 0);
                self.poseOwnLegs = true;
            }

            internal void Hold(float q, float h) {
                if (thrown) return;
                Vector3 cen = Ultimate.Mid(t);
                Vector3 fromBall = cen + Quaternion.Euler(0, a, 0) * Vector3.forward * (girth * 0.85f);
                // The ring point is recomputed from the target's current middle each frame, so the
                // clinger follows a moving target, with a jitter of up to 0.15·S.
                self.Place(fromBall + UnityEngine.Random.insideUnitSphere * (0.15f * self.S));     //fused, barely moving
                self.TurnTo(cen, 400, h);
                // Both scythes aim at the target's middle at full weight.
                self.scyAim[0] = self.scyAim[1] = cen; self.scyW[0] = self.scyW[1] = 1;
                self.poseOwnLegs = true;
                self.poseOwn = true;
                self.pitchAdd = 25;                      //nose down
                // Adding a to the phase puts clingers with different ring angles out of step, so
                // their jaws do not all close together.
                self.jawWant = 0.5f + 0.5f * Mathf.Sin(Time.time * 12 + a);      //the bite that holds, over and over
                // The lead's pin adds jitter of up to 0.3·S and a sway of up to ±6 in the third
                // argument, so the held target struggles in place.
                if (lead) KaijuOps.Hold(t, hold0 + Vector3.up * (girth * 0.6f) + UnityEngine.Random.insideUnitSphere * (0.3f * self.S), Mathf.Sin(Time.time * 9) * 6, 0);
                if (self.hive.rallyWin && self.hive.rallyBudget > 0) {
                    // The drain is split over the rallied count and capped by the remaining
                    // budget. Example: h = 0.02, total = 2, 4 rallied gives 0.15·0.02/2/4·1.3 =
                    // 0.0004875 per frame.
                    float give = Mathf.Min(self.hive.rallyBudget, 0.15f * h / total / Mathf.Max(1, self.hive.rallied.Count) * 1.3f);
                    self.hive.rallyBudget -= give;
                    self.Share(t, give);
                    // The chance per frame is h·3, about three bleeds per second of holding; at h
                    // = 0.02 it is a 0.06 chance.
                    if (UnityEngine.Random.value < h * 3) Bleeding.Inflict(t, self.u, fromBall, UnityEngine.Random.onUnitSphere, 0.5f, 5);
                }
                else if (!self.hive.rallyWin && q > 0.6f) thrown = true;
            }

            internal void Drop(float q, float h) {
                // Lerps from f0 to the ground under off, lifted by RestAlt, adding a 2·S hop at
                // the midpoint.
                Vector3 p = Vector3.Lerp(f0, self.OnGround(off) + Vector3.up * self.RestAlt, q);
                p.y += Mathf.Sin(q * Mathf.PI) * 2f * self.S;
                self.Place(p);
            }
        }
        sealed class RunThrough {
            public Destoroyah self;
            public Vector3 end;
            public System.Action<float, float> walkStep;
            internal void Walk(float q, float h) {
                // Runs at 1.4 times walk speed toward end.
                self.MoveTo(end, self.WalkSpeed * 1.4f, h, true);
                // Both scythes pump together between 0 and 1.
                self.scyRaise[0] = self.scyRaise[1] = 0.5f + 0.5f * Mathf.Sin(Time.time * 10);
                self.jawWant = 0.6f;                     //the eager bite, champing
                // At a chance of h·6 per frame it strikes small units in a 3·S radius, 1.5·S
                // ahead, knocking them forward and up.
                if (UnityEngine.Random.value < h * 6) self.HitSmall(self.P3 + self.Fwd * (1.5f * self.S), 3f * self.S, 600f, self.Fwd * 10 + Vector3.up * 5, 6);
            }
        }
        sealed class Chomp {
            public Destoroyah self;
            public UnitRef t;
            public Vector3 from;
            public System.Action<float, float> closeStep;
            public System.Action<float, float> chompStep;
            internal void Close(float q, float h) {
                self.TurnTo(Aim(t), 500, h);
                // Closes on the target's feet while facing its aim point; the crouch deepens to
                // 0.5 as q reaches 1.
                self.MoveTo(Foot(t), self.WalkSpeed, h, true);
                self.crouch = 0.5f * q;
            }

            internal void Bite(float q, float h) {
                // Sets pos directly, not through Place: a forward lunge of up to 1·S at q = 0.5
                // that returns to from at q = 1.
                self.pos = from + self.Fwd * (1f * self.S * Mathf.Sin(q * Mathf.PI));      //in, and clear
                self.crouch = 0;
            }
        }
        sealed class Badger {
            public Destoroyah self;
            public UnitRef t;
            public System.Action<float, float> hangStep;
            internal void Hang(float q, float h) {
                self.TurnTo(Aim(t), 500, h);
                self.poseOwn = true;
                // The head tilts up to −25 at mid-step and back to 0 at both ends.
                self.pitchAdd = -25 * Mathf.Sin(q * Mathf.PI);
                self.poseOwnLegs = true;
                // Harm only lands on a chance of h·8 per frame, and only while the target is
                // alive.
                if (UnityEngine.Random.value < h * 8 && Alive(t)) {
                    // Giants are drained through Share; the ·8/8 cancels, so h = 0.02 gives
                    // 0.005·0.02/0.7 ≈ 0.000143 per hit. Smaller units take Hurt scaled by Dmg(80)
                    // over BodyK.
                    if (t.Giant) self.Share(t, 0.005f * h / 0.7f * 8 / 8);
                    else self.Hurt(t, self.Dmg(80) / self.BodyK * 0.25f, self.Fwd * 2);
                }
            }
        }
        sealed class HeadStrap {
            public Destoroyah self;
            public UnitRef t;
            public Vector3 a, b;
            public System.Action<float, float> windupStep;
            public System.Action<float, float> arcStep;
            internal void Windup(float q, float h) {
                self.TurnTo(Aim(t), 500, h);
                self.poseOwn = true;
                // Pitch ramps linearly to −15 as q reaches 1.
                self.pitchAdd = -15 * q;
            }

            internal void Arc(float q, float h) {
                // Traces a point from a to b with a 3·S arch. This step only draws a glow and
                // sparks at that point and never moves Destoroyah.
                Vector3 c = Vector3.Lerp(a, b, q) + Vector3.up * (Mathf.Sin(q * Mathf.PI) * 3f * self.S);
                Glyphs.Glow(c, 0.05f * self.S, 0.5f * self.S, Pal.A(DePal.Magenta, 0.8f)); Chunks.Emit(ChunkKind.Spark, c, UnityEngine.Random.insideUnitSphere, DePal.Violet, DePal.VioletDeep, 0.12f * self.S, 0.03f, 0.3f, 0, 0.5f, self.groundY);
            }
        }
        sealed class Leap {
            public UnitRef t;
            public Vector3 local, from;
            /// <summary>
            /// Jump calls this delegate every frame, so whatever it returns is re-read as the
            /// landing point moves.
            /// </summary>
            public System.Func<Vector3> spot;
            public Destoroyah self;
            public Vector3 drop, off;
            public System.Action<float, float> leapStep;
            public System.Action<float, float> dropStep;
            /// <summary>
            /// Turns the stored local offset by the target's facing and adds it to the target's
            /// middle, so the spot keeps its place on the body as the target turns.
            /// </summary>
            internal Vector3 Spot() { return Ultimate.Mid(t) + Quaternion.LookRotation(KaijuOps.Facing(t)) * local; }
            internal void Jump(float q, float h) {
                // Lerps from the start to the current spot with a 2·S arch that peaks at q = 0.5.
                Vector3 p = Vector3.Lerp(from, spot(), q) + Vector3.up * (Mathf.Sin(q * Mathf.PI) * 2f * self.S);
                self.Place(p);
                self.TurnTo(Aim(t), 600, h);
                self.poseOwnLegs = true;
            }

            internal void Drop(float q, float h) {
                // Lands at off lifted by RestAlt, with a 1.5·S hop.
                Vector3 p = Vector3.Lerp(drop, off + Vector3.up * self.RestAlt, q);
                p.y += Mathf.Sin(q * Mathf.PI) * 1.5f * self.S;
                self.Place(p);
            }
        }
        sealed class ColossusCling {
            public Destoroyah self;
            public UnitRef t;
            public Vector3 local, from;
            public System.Func<Vector3> spot;
            /// <summary>
            /// Once shaken is set, Hold returns at once, leaving Destoroyah where it was last
            /// placed until the drop step.
            /// </summary>
            public bool shaken;
            public float a, total;
            public Vector3 drop, off;
            public System.Action<float, float> walkStep;
            public System.Action<float, float> leapStep;
            public System.Action<float, float> clingStep;
            public System.Action<float, float> dropStep;
            internal void Walk(float q, float h) {
                if (self.MoveTo(Foot(t) + self.KinOffset(), self.WalkSpeed * 1.3f, h, true) < KaijuOps.Girth(t) + 1.5f * self.S) q = 1;
            }

            internal Vector3 Spot() { return Ultimate.Mid(t) + Quaternion.LookRotation(KaijuOps.Facing(t)) * local; }
            internal void Jump(float q, float h) {
                self.Place(Vector3.Lerp(from, spot(), q) + Vector3.up * (Mathf.Sin(q * Mathf.PI) * 2f * self.S));
                self.poseOwnLegs = true;
            }

            internal void Hold(float q, float h) {
                // A dead target also ends the hold early.
                if (shaken || !Alive(t)) return;
                Vector3 p = spot();
                self.Place(p);
                self.TurnTo(Ultimate.Mid(t), 600, h);
                self.poseOwn = true;
                self.poseOwnLegs = true;
                // Pitch 40 tips the nose hard down into the body.
                self.pitchAdd = 40;
                self.jawWant = 0.5f + 0.5f * Mathf.Sin(Time.time * 15 + a);
                int nb = 0;
                // Counts hive members clinging to this same target. The object casts force a
                // reference comparison, whatever equality UnitRef defines.
                for (int i = 0; i < self.hive.members.Count; i++) if (self.hive.members[i] != null && (object)self.hive.members[i].clingOn == (object)t) nb++;
                // The drain needs at least 6 clingers on the target, so a small group holds
                // without harming it.
                if (self.hive.rallyWin && nb >= 6 && self.hive.rallyBudget > 0) {
                    // Split over the clinger count. Example: h = 0.02, total = 3, nb = 6 gives
                    // 0.12·0.02/3/6·1.4 ≈ 0.000187 per frame, capped by the remaining budget.
                    float give = Mathf.Min(self.hive.rallyBudget, 0.12f * h / total / Mathf.Max(1, nb) * 1.4f);
                    self.hive.rallyBudget -= give;
                    self.Share(t, give);
                    if (UnityEngine.Random.value < h * 2) self.Oxy(t, ZoneNear(t, p), 4);
                }
                // A lost rally throws the clingers off past the halfway point, and the target
                // being flung throws them off at any time.
                if (!self.hive.rallyWin && q > 0.5f) shaken = true;
                if (Flung.Flying(t)) shaken = true;
            }

            internal void Drop(float q, float h) {
                Vector3 p = Vector3.Lerp(drop, off + Vector3.up * self.RestAlt, q);
                p.y += Mathf.Sin(q * Mathf.PI) * 3f * self.S;
                self.Place(p);
                self.poseOwn = true;
                // The roll turns through one full 360° spin over the drop.
                self.bankAdd = 360 * q;
            }
        }
        sealed class PhaseShift {
            public Vector3 a, b;
            public Destoroyah self;
            public System.Action<float, float> shiftStep;
            internal void Shift(float q, float h) {
                Vector3 p = Vector3.Lerp(a, b, q);
                // A straight lerp from a to b with a 4·S hump at the middle.
                p.y += Mathf.Sin(q * Mathf.PI) * 4f * self.S;
                self.Place(p);
                self.poseOwn = true;
                self.poseOwnLegs = true;
                self.pitchAdd = -20;
            }
        }
        sealed class ThroatRip {
            public Destoroyah self;
            /// <summary>
            /// spread makes the scatter in Threat happen once per move.
            /// </summary>
            public bool spread;
            public float top;
            public Vector3 c;           //the centre the sweep runs across
            public UnitRef main;
            public Vector3 side;
            public float sweepSide;     //which side the sweep starts on
            public float dist;
            /// <summary>
            /// leapt and passed are handed to HiveRhythm by ref, so their counts carry over from
            /// one Sweep frame to the next.
            /// </summary>
            public int leapt, passed;
            public Vector3 dir0;
            public Vector3 fc;
            public Vector3 strikeAt;
            public UnitRef focus;
            public float land;
            public Vector3 from;
            public bool burst;
            /// <summary>
            /// The units hit by the dive's burst.
            /// </summary>
            public List<UnitRef> marks;
            public System.Action<float, float> roarStep;
            public System.Action<float, float> threatStep;
            public System.Action<float, float> riseStep;
            public System.Action<float, float> cockStep;
            public System.Action<float, float> sweepStep;
            public System.Action<float, float> gatherStep;
            public System.Action<float, float> diveStep;
            public System.Action<float, float> settleStep;
            internal void Roar(float q, float h) {
                // roarK rises over the 0.1 to 0.4 band of q and drives both the jaw and the wing
                // lift.
                self.roarK = Fx.SS(0.1f, 0.4f, q);
                self.jawWant = self.roarK;
                self.eyeK = 1;
                self.charge = q;
                self.wingSpread = 1;
                self.wingRaise = 45 * self.roarK;
                self.lean = -16 * self.roarK;            //rearing back
                self.Storm(q, h);
                self.ChestBloom(0.25f * q);
            }

            internal void Threat(float q, float h) {
                self.roarK = 0.6f;
                self.jawWant = 0.7f;
                self.charge = 1;
                self.Storm(1, h);
                self.ChestBloom(0.25f + 0.05f * Mathf.Sin(Time.time * 9));
                // Fires once, late in the threat (q > 0.78), and skips minions that are gone or
                // younger than 0.1.
                if (!spread && q > 0.78f) {            //the swarm scatters before the ray lands
                    spread = true;
                    int ix = 0;
                    for (int i = 0; i < self.mans.Count; i++) {
                        Man m = self.mans[i];
                        if (m.mode == MMode.Gone || m.age < 0.1f) continue;
                        // Flyers orbit the chest at radii of (12 + 4i)·S and heights of (6 +
                        // 5i)·S, with the direction alternating by even or odd index.
                        if (m.flyer) self.ManOrbit(m, self.Chest, (12 + 4 * i) * self.S, (i % 2 == 0 ? 1 : -1) * (1.3f - 0.2f * i), (6 + 5 * i) * self.S);
                        else {
                            // The ±90 cancel, leaving yaw + ix·60: ground minions fan out 60°
                            // apart from the facing direction, 16·S away. ix counts only ground
                            // minions, so flyers leave no gaps in the fan.
                            float dy = self.yaw + 90 + ix * 60 - 90;
                            self.ManRun(m, self.OnGround(self.pos + Quaternion.Euler(0, dy, 0) * Vector3.forward * (16 * self.S)), 22f * self.S);
                            ix++;
                        }
                    }
                }
            }

            internal void Rise(float q, float h) {
                // Eases the wanted altitude from the current one toward top through Fk(0.06, h)
                // each frame.
                self.altWant = Mathf.Lerp(self.alt, top, Fk(0.06f, h));
                self.wingBeat = 1;
                self.wingSpread = 1;
                self.roarK = 0;
                self.Storm(1, h);
                self.ChestBloom(0.3f);
                if (UnityEngine.Random.value < h * 4) VfxKit.Downwash(self.GroundPos, 0.9f, 3f * self.S);
            }

            internal void Cock(float q, float h) {
                // The slow 120 turn rate keeps the body held on the sweep centre.
                self.TurnTo(c, 120, h);     //holds on the centre
                self.headBusy = true;
                self.headLook = Alive(main) ? Ultimate.Mid(main) : c;
                self.altWant = top;
                self.wingBeat = 0.5f; self.wingSpread = 1;
                self.wingRaise = 40 * q;
                for (int i = 0; i < 2; i++) {
                    // For each of the two arms, Side(i) sets which side it opens to, 6·S out from
                    // the chest; the arms lift up to 2·S and draw back 1.5·S as q grows.
                    self.armAim[i] = self.Chest + self.Right * (Side(i) * 6 * self.S) + Vector3.up * (2 * self.S * q) - self.Fwd * (1.5f * self.S);
                    self.armDir[i] = self.Right * Side(i);
                    self.armW[i] = q;
                }
                self.lean = -18 * Fx.SS(0, 0.6f, q);
                self.roarK = 0.5f * q; self.jawWant = 0.5f + 0.4f * q;
                self.eyeK = 1;
                self.charge = 1;
                self.ChestBloom(0.3f + 0.7f * Fx.SS(0.15f, 1f, q));
                self.OxyCharge(c, q);
                self.Storm(1, h);
                // The ring radius shrinks from 8·S at q = 0 to 2·S at q = 1.
                if (Per(0.08f, h)) Fx.Ring(self.FlowerAt, Fx.Rot(self.FlowerDir, Vector3.up), (8 - 6 * q) * self.S, 0.5f * self.S, 0.25f, Pal.A(DePal.Magenta, 0.5f));
            }

            internal void Sweep(float q, float h) {
                // fire, over the 0 to 0.15 band of q, gates the beam strength and the ground
                // damage below. pull, over 0.2 to 0.95, drives how far the sweep has travelled.
                float fire = Fx.SS(0, 0.15f, q);
                float pull = Fx.SS(0.2f, 0.95f, q);
                // The ground point travels from +sweepSide to −sweepSide along side, 0.9·dist from
                // c, and is lifted 2·S.
                Vector3 out5 = self.OnGround(c + side * (Mathf.Lerp(1, -1, pull) * sweepSide * dist * 0.9f)) + Vector3.up * (2 * self.S);
                if (Alive(main)) {     //drawn toward the main target as the sweep passes its middle
                    // prox is 1 at pull = 0.5 and 0 once pull is 0.18 or more away. Example: pull
                    // = 0.59 gives 1 − 0.09/0.18 = 0.5, so the aim sits halfway to the main
                    // target.
                    float prox = 1 - Mathf.Clamp01(Mathf.Abs(pull - 0.5f) / 0.18f);
                    out5 = Vector3.Lerp(out5, Ultimate.Mid(main), prox);
                }
                self.TurnTo(out5, 200, h);
                self.headBusy = true; self.headLook = out5;
                self.altWant = top;
                self.wingBeat = 0.6f; self.wingSpread = 1;
                self.mouthK = 1;
                self.jawWant = 1; self.charge = 1;
                self.eyeK = 1;
                for (int i = 0; i < 2; i++) {
                    self.armAim[i] = self.Chest + self.Right * (Side(i) * 5 * self.S) - self.Fwd * (2.5f * self.S) + Vector3.up * (1 * self.S);
                    self.armDir[i] = -self.Fwd;
                    self.armW[i] = 1;
                }
                self.lean = -14;
                // Jitter is scaled by min(1, h·60): full ±1.5 at h ≥ 1/60, and at h = 0.01 only
                // 0.6 of that.
                self.spasmPitch += UnityEngine.Random.Range(-1.5f, 1.5f) * Mathf.Min(1, h * 60);
                // The chest ray's end runs 1.5·S further along the sweep direction than the mouth
                // beam's end.
                Vector3 du = out5 + side * (sweepSide * 1.5f * self.S);
                self.ChestRay(du, fire);
                KaijuStatus.NoteBeam(self.u);
                Vector3 mo = self.Mouth;
                self.DrawOxy(mo, out5, 1.8f * self.S, fire, self.beamKey);
                self.BeamForce(self.FlowerAt, du, 4.2f * self.S, h);
                self.Storm(1, h);
                self.HiveRhythm(main, q, ref leapt, ref passed, dir0, side);
                // Ground effects and foe damage only apply once fire passes 0.5.
                if (fire > 0.5f) {
                    Vector3 gd = self.OnGround(du);
                    if (UnityEngine.Random.value < h * 24) { VfxKit.Explosion(gd + UnityEngine.Random.insideUnitSphere * (3 * self.S), UnityEngine.Random.Range(2.5f, 4.5f) * self.S, BlastKind.Crimson, Vector3.up); Fx3D.DustPuff(gd, 4 * self.S * Titans.Smoke); }
                    if (UnityEngine.Random.value < h * 8) VfxKit.Furrow(gd, Vector3.up, Flat(side * sweepSide + dir0 * 0.01f), 10 * self.S, 3.2f * self.S);
                    if (UnityEngine.Random.value < h * 4) { KaijuWorld.Hit(gd, 8 * self.S, 120, Vector3.down, Harm.Blunt, Blow.Crush); KaijuWorld.Scar(gd, 6 * self.S, false); }
                    Vector3 m1 = self.FlowerAt;
                    for (int i = 0; i < self.foes.Count; i++) {
                        UnitRef f = self.foes[i];
                        if (!Alive(f)) continue;
                        Vector3 p = Ultimate.Mid(f);
                        // Each foe is tested against two segments: chest flower to du (the chest
                        // ray) and mouth to out5 (the mouth beam).
                        float d = DistToSeg(p, m1, du);
                        float d2 = DistToSeg(p, mo, out5);
                        // Giants are hit within their girth plus 4·S of a beam. The mouth beam's
                        // reach is 2·S narrower, so for small foes it only hits within 2·S.
                        float lim = f.Giant ? KaijuOps.Girth(f) + 4f * self.S : 4f * self.S;
                        if (d < lim) self.UltHit(f, 0.25f * h / 1.2f, 4000, true);
                        if (d2 < lim - 2f * self.S) self.UltHit(f, 0.15f * h / 1.2f, 3000, false);
                    }
                }
            }

            internal void Gather(float q, float h) {
                self.eyeK = 1;
                self.charge = 1;
                self.jawWant = 0.3f + 0.5f * q;
                self.roarK = Fx.SS(0.5f, 1, q);
                self.TurnTo(fc, 160, h);
                self.headBusy = true; self.headLook = fc;
                // The altitude climbs up to 4·S above top while charging.
                self.altWant = top + 4 * self.S * Fx.SS(0, 1, q);
                self.wingBeat = 1; self.wingSpread = 1;
                self.wingRaise = 40 * q;
                self.ChestBloom(0.6f + 0.4f * q);
                self.OxyCharge(fc, q);
                self.Storm(1, h);
            }

            internal void Dive(float q, float h) {
                // Tracks the focus while it lives; otherwise the last strike point is kept.
                strikeAt = focus != null && Alive(focus) ? Ultimate.Mid(focus) : strikeAt;
                // u reaches 1 before q does, at q = land/(land + 0.1). Example: land = 0.4 gives u
                // = 1.25·q, which hits 1 at q = 0.8.
                float u = Mathf.Clamp01(q * (land + 0.1f) / land);
                // The end point hovers above the strike point, by the focus's girth (or 6·S) plus
                // 10·S, and is pulled back 14·S toward the side the dive started from.
                Vector3 target = strikeAt + Vector3.up * ((focus != null ? KaijuOps.Girth(focus) : 6f * self.S) + 10 * self.S) - Flat(strikeAt - from) * (14 * self.S);
                // Lerping by u² starts the dive slowly and speeds it up toward the end.
                self.Place(Vector3.Lerp(from, target, u * u));
                self.TurnTo(strikeAt, 300, h);
                self.headBusy = true; self.headLook = strikeAt;
                self.wingSpread = Mathf.Lerp(1, 0.5f, u);
                self.wingBeat = 0;
                self.roarK = 1;
                self.jawWant = 1;
                float fire = Fx.SS(0.35f, 0.7f, u);
                self.ChestBloom(1);
                if (fire > 0) {        //the beam aimed at the falling strike point
                    self.ChestRay(strikeAt, fire);
                    self.DrawOxy(self.Mouth, strikeAt, 1.8f * self.S, fire, self.beamKey);
                    self.mouthK = 1;
                }
                // Plays the beam cue on the frame u passes 0.35, taking h/land as the step back to
                // the previous frame's value.
                if (u > 0.35f && u - h / land < 0.35f) { Sfx.Cue(KaijuCue.DesUltBeam, self.FlowerAt); self.chestRaySoundAt = Time.time; }
                // burst makes the impact happen only once, on the first frame u reaches 1.
                if (!burst && u >= 1) {
                    burst = true;
                    for (int i = 0; i < marks.Count; i++) {
                        UnitRef f = marks[i];
                        if (!Alive(f)) continue;
                        Vector3 p = Ultimate.Mid(f);
                        Anime.Hit(p, KaijuOps.Girth(f), DePal.Violet, DePal.Core);
                        VfxKit.Explosion(p, 4 * self.S, BlastKind.Electric);
                        Fx3D.Flash(p, DePal.Violet, 70 * self.S, 6, 0.5f);
                        self.UltHit(f, 0.1f, 4000, true);
                        Afire.On(self.u, f, 6, BlastKind.Electric, 0, 0);
                        //the blast throws what it hits
                        if (!f.Dead) Flung.Send(f, Flat(p - self.pos), 50 * self.S, 14 * self.S, 1.4f);
                    }
                    // Minions are blown away from the strike point while the focus lives, and
                    // straight up otherwise.
                    for (int i = 0; i < self.mans.Count; i++) self.BurstMan(self.mans[i], Alive(focus) ? (self.mans[i].p - strikeAt).normalized * 12 * self.S : Vector3.up);
                    self.HitArmy(self.OnGround(strikeAt), 30 * self.S);
                    Anime.BurstLines(strikeAt, DePal.Core, 50 * self.S, 40, 0.35f);
                    ScreenFx.Hitstop(0.22f, 0.03f);
                    ScreenFx.ShakeAt(self.Chest, 2, 0.6f);
                    Anime.ImpactFrames(strikeAt, DePal.Magenta, 3, 0.08f);
                    self.Recoil(Vector3.up - self.Fwd, 1);
                }
            }

            internal void Settle(float q, float h) {
                // The crouch settles from 0.5 to 0.25 while the eye glow and charge fade to 0.
                self.crouch = 0.5f * (1 - q * 0.5f); self.wingSpread = 0.3f; self.jawWant = 0.4f;
                self.eyeK = 1 - q;
                self.charge = 1 - q;
                if (UnityEngine.Random.value < h * 6) self.DivisionMist(self.GroundPos, 1 - q);
            }
        }
        sealed class Kiss {
            public UnitRef t;
            public Vector3 front;
            public Destoroyah self;
            public System.Action<float, float> refireStep;
            internal void Refire(float q, float h) {
                // Falls back to the front point when the target is dead.
                Vector3 p = Alive(t) ? Ultimate.Mid(t) : front;
                self.headBusy = true;
                self.headLook = Vector3.Lerp(front, p, q);
                // The head sweeps linearly from front to the target, while the ray's end follows
                // Fx.Out(q).
                self.ChestRay(Vector3.Lerp(front, p, Fx.Out(q)), 1);
                self.DrawOxy(self.Mouth, p, 1.6f * self.S, 1f, self.beamKey);
            }
        }
        sealed class StaggerBack {
            public Destoroyah self;
            public Vector3 front;
            public System.Action<float, float> staggerStep;
            internal void Stagger(float q, float h) {
                self.spasmPitch += UnityEngine.Random.Range(-6f, 6f) * Mathf.Min(1, h * 60);
                self.lean = -18 * (1 - q);
                // The ray end slides back from front to the chest flower as its strength falls to
                // 0.
                self.ChestRay(Vector3.Lerp(self.FlowerAt, front, 1 - q), 1 - q);      //the beam gutters out
                self.ChestBloom(1 - q);
                // After q = 0.35, each minion still present bursts at a chance of Per(0.15, h) per
                // frame, pushed away from front.
                if (q > 0.35f)
                    for (int i = 0; i < self.mans.Count; i++)
                        if (self.mans[i].mode != MMode.Gone && Per(0.15f, h)) self.BurstMan(self.mans[i], (self.mans[i].p - front).normalized * 8 * self.S);
            }
        }

        sealed class Truce {
            public UnitRef t;
            public Destoroyah self;
            public Behemoth be;
            public Hydra hy;
            public SpaceGodzilla sg;      //exactly one is set
            public float wob, D;
            /// <summary>
            /// win decides which side the beam meeting point is driven toward in the last part of
            /// the clash.
            /// </summary>
            public bool win;
            public Vector3 meet;
            public bool annihilation;
            public float fxT;             //the burst cadence
            public Color theirCol;
            public float crackT;          //how often the ground under the standoff cracks again
            public System.Action<float, float> chargeStep;
            public System.Action<float, float> clashStep;
            internal void Charge(float q, float h) {
                Vector3 a = Aim(t);
                self.TurnTo(a, 120, h);
                self.headBusy = true; self.headLook = a;
                self.OxyCharge(a, q);
                self.crouch = 0.35f * q; self.lean = -6 * q;
                self.wingSpread = 1; self.wingRaise = 25 * q;
                self.hornK = 0.4f * q;
                // Only one opponent type is driven: Behemoth first, then Hydra, and SpaceGodzilla
                // otherwise.
                if (be != null) be.ClashCharge(self.Chest, q);
                else if (hy != null) { hy.Face(self.pos); hy.DirectHeads(self.Chest, 0.5f, false); }
                else sg.DeClashFeed(Vector3.Lerp(sg.DeClashMouth, self.Mouth, 0.5f), false);
            }

            internal void Clash(float k, float h) {
                Vector3 m = self.Mouth;
                // The opponent's beam origin: the Behemoth clash mouth, 3·Scale above the Hydra's
                // body centre, or the SpaceGodzilla clash mouth.
                Vector3 th = be != null ? be.ClashMouth : hy != null ? hy.BodyCenter + Vector3.up * (3f * hy.Scale) : sg.DeClashMouth;
                float watch = Fx.SS(0.72f, 1f, k);
                // Perlin noise gives a wandering push of ±0.3 around centre. It fades out as watch
                // rises over k = 0.72 to 1, so the tug-of-war settles into the scripted result.
                float pull = (Mathf.PerlinNoise(wob, k * D * 1.7f) - 0.5f) * 0.6f * (1 - watch);
                // Where watch is 0, heat is 0.5 + pull; it then slides to 0.97 on a win or 0.03 on
                // a loss, clamped so the meeting point never reaches either mouth.
                float heat = Mathf.Clamp(Mathf.Lerp(0.5f + pull, win ? 0.97f : 0.03f, watch), 0.03f, 0.97f);
                // heat is the fraction of the way from Destoroyah's mouth to the opponent's.
                // Example: heat 0.6 puts meet 60% of the way toward the opponent.
                meet = Vector3.Lerp(m, th, heat);
                Vector3 push = (th - m).normalized;
                if (be != null) be.ClashBeam(meet, self.Chest);
                else if (hy != null) { hy.ClashBeams(meet, 0.55f); hy.DirectHeads(meet, 1, false); hy.Face(self.pos); }
                else sg.DeClashFeed(meet, true);
                self.TurnTo(th, 60, h);
                self.headBusy = true; self.headLook = meet;
                self.mouthK = 1; self.jawWant = 1; self.eyeK = 1; self.charge = 1;
                self.crouch = 0.45f; self.lean = 8; self.wingSpread = 1; self.wingRaise = 30;
                // The horn glow rises with how hard the noise is pushing, up to 0.8 at |pull| =
                // 0.3.
                self.hornK = 0.5f + 0.5f * Mathf.Abs(pull) * 2;
                KaijuStatus.NoteBeam(self.u);
                self.DrawOxy(m, meet, (annihilation ? 1.4f : 1) * self.S * (0.95f + 0.1f * Mathf.Sin(Time.time * 45)), 1f, self.beamKey);
                // The recoil slides Destoroyah away from the opponent at 0.6·S per second.
                self.pos -= Flat(push) * (0.6f * self.S * h);
                if (k > 0.6f && Per(0.1f, h)) ScreenFx.ShakeAt(meet, 0.4f + 0.5f * k, 0.15f);
                // fxT counts down by h and resets to 0.07, giving a burst of stars, lines, sparks
                // and a bolt about 14 times a second.
                fxT -= h;
                if (fxT <= 0) {
                    fxT = 0.07f;
                    // The burst radius grows from 2.5·S to 5·S as k goes from 0 to 1.
                    float r = (2.5f + 2.5f * k) * self.S;
                    Fx.Star(meet, r * 1.6f, Per(0.5f, h) ? DePal.Core : theirCol, 0.07f);
                    for (int i = 0; i < 4; i++) Fx.Line(meet, meet + UnityEngine.Random.onUnitSphere * (UnityEngine.Random.Range(3f, 9f) * self.S), 0.12f * self.S, i % 2 == 0 ? DePal.Magenta : theirCol, 0.1f);
                    Fx3D.Sparks(meet, Vector3.up, 6, 16, DePal.Core, DePal.Violet, 0.06f);
                    Glyphs.Bolt(meet, meet + UnityEngine.Random.onUnitSphere * (UnityEngine.Random.Range(4f, 10f) * self.S), 0.12f * self.S, Pal.A(DePal.Violet, 0.9f), DePal.Core, 0.9f * self.S);
                }
                // crackT works the same way on a 0.35 period, cracking the ground under the
                // meeting point with dust, a blast and a flash.
                crackT -= h;
                if (crackT <= 0) {
                    crackT = 0.35f;
                    Vector3 g = self.OnGround(meet);
                    Fx3D.DustBlast(g, 2 * self.S);
                    Fx.Blast(g, 8 * self.S, 9);
                    Fx3D.Flash(meet, Per(0.5f, h) ? DePal.Violet : theirCol, 40 * self.S, 6, 0.2f);
                }
            }
        }
    }
}
