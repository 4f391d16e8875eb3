/*
 * Nested move classes hold each attack's per-run state and a set of phase steps, each taking a
 * progress value q and a time step h. Each step rewrites the owning Gigan's pose fields and spawns
 * effects; none of them returns a value. Counters such as ghosts, moved and pull only grow from
 * what earlier calls left behind, so a run has to begin with its fields set and its counters at
 * zero, and its phases stepped in order. Some moves reach the Gigan through another move: push and
 * skid through the charge, swing through the tail grip, grab through the stance, and face kick
 * through the shin kick. The move they reach through must be filled in first.
 */
using UnityEngine;

namespace FennoVio
{
    internal partial class Gigan : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        // Leap: glide across in a flight pose, then touch down and skid.
        private sealed partial class LeapMove
        {
            public Gigan self;
            public Vector3 start;
            public Vector3 end;
            public Vector3 dir;
            /// <summary>
            /// Scales the flight pose in Flight and sets the starting lift in Landing, where it
            /// falls to zero.
            /// </summary>
            public float fly;
            /// <summary>
            /// Afterimages spawned so far. Flight compares it with q * 12, so about twelve appear
            /// over a full flight.
            /// </summary>
            public int ghosts;
            /// <summary>
            /// Distance Landing has already applied. Each call moves only the difference from the
            /// new total, so the skid sums to its target whatever the frame rate.
            /// </summary>
            public float moved;

            /// <summary>
            /// Steps the flight. It moves across the ground from start to end, eases into the
            /// flight pose, drops afterimages and speed lines, and records every nearby unit it
            /// passes over into self.struck.
            /// </summary>
            internal void Flight(float q, float h)
            {
                // Only x and z follow the path. Height stays with self.pos.y.
                Vector3 p = Vector3.Lerp(start, end, q);
                self.pos = new Vector3(p.x, self.pos.y, p.z);
                // The pose amount rises with sin(min(1, 4q) * π/2). At q = 0.125 that gives
                // sin(π/4), about 0.71 of fly, and from q = 0.25 on it stays at full fly.
                self.FlyPose(dir, fly * Mathf.Sin(Mathf.Min(1f, q * 4f) * Mathf.PI * 0.5f));
                // Spawns at most one ghost per call. After a long frame, the count catches up over
                // the calls that follow instead of bursting all at once.
                if (q * 12f > ghosts)
                {
                    ghosts++;
                    // Ghosts alternate between crimson on even counts and white on odd counts.
                    self.Ghost(0.35f, Pal.A(ghosts % 2 == 0 ? GiPal.Crimson : Color.white, 0.5f));
                }
                for (int i = 0; i < 4; i++)
                {
                    Vector3 o = self.C + Random.insideUnitSphere * (4f * self.S);
                    // Each streak runs from a random point near the body backward against dir, so
                    // the lines trail the motion.
                    Fx.Line(o, o - dir * Random.Range(8f, 22f) * self.S, Random.Range(0.06f, 0.18f) * self.S, Pal.A(Color.white, 0.6f), 0.15f, true);
                }
                if (Random.value < 0.5f)
                    Fx3D.DustPuff(self.OnGround(self.pos) + Vector3.up * 0.3f, 1.4f * self.S * Titans.Smoke);
                // Probes a point 2 S below the centre with radius 6 S and fills self.scratch with
                // up to 30 units.
                self.SmallIn(self.C - Vector3.up * (2f * self.S), 6f * self.S, self.scratch, 30);
                for (int i = 0; i < self.scratch.Count; i++)
                {
                    // Adding only when absent keeps each unit in struck once, however many frames
                    // it stays in range.
                    if (!self.struck.Contains(self.scratch[i]))
                        self.struck.Add(self.scratch[i]);
                }
            }

            /// <summary>
            /// Ends the leap. It skids forward, drops lift from fly to zero, tips pitch from 80 to
            /// -8 and sinks into a crouch, all driven by the same eased k.
            /// </summary>
            internal void Landing(float q, float h)
            {
                float k = Fx.SS(0f, 1f, q);
                // Incremental step toward a total of 7 S * Fx.Out(q). For example, if moved is 3 S
                // and the new total is 4.5 S, the body moves 1.5 S this call.
                float step = 7f * self.S * Fx.Out(q) - moved;
                moved += step;
                self.MoveBy(dir * step, false);
                self.lift = fly * (1f - k);
                self.pitch = Mathf.Lerp(80f, -8f, k);
                for (int i = 0; i < 2; i++)
                    self.footW[i] = 1f - k;
                for (int i = 0; i < 2; i++)
                    self.footAim[i] = self.Hip(i) + self.bodyQ * Vector3.down * (4f * self.S);
                self.headPitchMin = -45f;
                self.crouch = 0.9f * k;
                self.lean = -6f;
                self.sailWant = 1f - k;
                if (Random.value < 0.7f)
                    Fx3D.DustPuff(self.OnGround(self.pos) + Vector3.up * 0.3f, 1.8f * self.S * Titans.Smoke);
            }
        }

        // A single white slash line flashed between two points.
        private sealed class LineFlash
        {
            public Vector3 a;
            public Vector3 b;
            public Gigan self;

            /// <summary>
            /// Draws one thin white line from a to b, with its width scaled by the Gigan's S.
            /// </summary>
            internal void Draw(float q, float h)
            {
                Fx.Line(a, b, 0.08f * self.S, Pal.A(Color.white, 1f), 0.05f, true);
            }
        }

        // Blade charge: arms up with a roar, blades driven into the ground,
        // grinding, then a furrowing rush that cuts through what it meets.
        private sealed class ChargeMove
        {
            public Gigan self;
            /// <summary>
            /// Target of the charge. Later phases and PushMove read it through this object.
            /// </summary>
            public UnitRef t;
            /// <summary>
            /// Countdown in seconds to the next burst of grinding sparks.
            /// </summary>
            public float revFx;
            /// <summary>
            /// Countdown to the next ground crack during Grind.
            /// </summary>
            public float crackT;
            public Vector3 start;
            public Vector3 end;
            public int ghosts;
            /// <summary>
            /// Countdown to the next spark and debris burst at the blade tips during Rush.
            /// </summary>
            public float furrowT;
            public Vector3 dir;

            /// <summary>
            /// Wind-up phase. It turns toward the target's foot, leans back, raises both arms above
            /// and beside the shoulders, and builds the roar over the 0.4 to 0.9 part of q.
            /// </summary>
            internal void WindUp(float q, float h)
            {
                self.TurnTo(Foot(t), 400f, h);
                float k = Fx.SS(0f, 1f, q);
                self.sailWant = 1f;
                self.crouch = 0.2f;
                self.lean = -14f * k;
                self.roarK = Fx.SS(0.4f, 0.9f, q);
                // The jaw opens a little more than the roar, so it stays slightly parted even
                // before roarK rises.
                self.jawWant = 0.06f + self.roarK;
                for (int i = 0; i < 2; i++)
                {
                    // For arm 0 the right offset is negative and for arm 1 positive, which mirrors
                    // the raised arms to either side.
                    self.armAim[i] = self.Shoulder(i) + (Vector3.up * 3.6f + self.fwd * 0.6f + self.right * (i == 0 ? -1.6f : 1.6f)) * self.S;
                    self.armW[i] = k;
                    self.armSnap[i] = 1f;
                    self.bladeRoll[i] = 0f;
                }
                self.headLook = Aim(t);
                self.striking = true;
                // Striking and revT are rewritten on every call, so they stay set for as long as
                // the phase runs.
                self.revT = 2f;
            }

            /// <summary>
            /// Slams the blades down. Each arm eases from the raised point at 3.6 S, the same
            /// height WindUp used so there is no jump, to a spot on the ground 3 S ahead of its
            /// shoulder.
            /// </summary>
            internal void Slam(float q, float h)
            {
                float k = Fx.Out(q);
                self.crouch = k;
                self.lean = Mathf.Lerp(-14f, 40f, k);
                for (int i = 0; i < 2; i++)
                {
                    self.armAim[i] = Vector3.Lerp(self.Shoulder(i) + Vector3.up * (3.6f * self.S),
                        self.OnGround(self.Shoulder(i) + self.fwd * (3f * self.S)) + Vector3.up * (0.9f * self.S) + self.right * ((i == 0 ? -1.2f : 1.2f) * self.S), k);
                    self.armW[i] = 1f;
                    self.armSnap[i] = 1f;
                }
            }

            /// <summary>
            /// Holds the blades in the ground while the body shakes. Sparks, debris and cracks grow
            /// with q and come on timers driven by h.
            /// </summary>
            internal void Grind(float q, float h)
            {
                self.crouch = 1f;
                // A fast ±3 degree wobble around the 40 degree lean Slam ended on.
                self.lean = 40f + 3f * Mathf.Sin(Time.time * 50f);
                // A random walk scaled by h, so its drift per second does not depend on frame
                // rate.
                self.spasmRoll = self.spasmRoll + Random.Range(-1f, 1f) * 90f * h;
                for (int i = 0; i < 2; i++)
                {
                    self.armAim[i] = self.OnGround(self.Shoulder(i) + self.fwd * (3f * self.S))
                        + Vector3.up * (0.7f * self.S + 0.15f * self.S * Mathf.Sin(Time.time * 60f + i))
                        + self.right * ((i == 0 ? -1.2f : 1.2f) * self.S);
                    self.armW[i] = 1f;
                    self.armSnap[i] = 1f;
                }
                self.revT = 2f;
                self.striking = true;
                revFx -= h;
                if (revFx <= 0f)
                {
                    // The timer is reset to 0.03 rather than added to, so a call fires at most one
                    // burst.
                    revFx = 0.03f;
                    for (int i = 0; i < 2; i++)
                    {
                        Vector3 tip = self.OnGround(self.BladeTip(i));
                        Fx.Debris(tip + Vector3.up * 0.4f, 3, 10f + 8f * q, -self.fwd * 1.5f + Vector3.up);
                        Fx3D.Sparks(tip, -self.fwd + Vector3.up * 1.2f, 6, 14f + 10f * q, Color.white, GiPal.CrimsonHot, 0.045f);
                        if (Random.value < 0.4f)
                            Fx3D.DustPuff(tip + Vector3.up * 0.3f, (1.6f + 1.6f * q) * self.S * Titans.Smoke);
                    }
                    // Shake strength goes from 0.3 at the start of the phase to 0.8 at the end.
                    ScreenFx.Shake(0.3f + 0.5f * q, 0.05f);
                }
                crackT -= h;
                if (crackT <= 0f)
                {
                    crackT = 0.18f;
                    // The crack lands 5 S ahead at q = 0 and 15 S ahead at q = 1.
                    Fx.GroundCrack(self.OnGround(self.pos + self.fwd * ((5f + 10f * q) * self.S)), Vector3.up, (2f + 2f * q) * self.S, false, false, false);
                }
                // The Gigan tracks the target only while its unit is present. Otherwise it keeps
                // its current heading.
                if (t.unit != null)
                {
                    self.TurnTo(Foot(t), 300f, h);
                    self.headLook = Aim(t);
                }
            }

            /// <summary>
            /// The rush itself. It moves across the ground from start to end and hits every unit in
            /// a 5.5 S radius around the centre once, through self.struck.
            /// </summary>
            internal void Rush(float q, float h)
            {
                Vector3 p = Vector3.Lerp(start, end, q);
                self.pos = new Vector3(p.x, self.pos.y, p.z);
                self.crouch = 0.9f;
                self.lean = 36f;
                for (int i = 0; i < 2; i++)
                {
                    self.armAim[i] = self.OnGround(self.Shoulder(i) - self.fwd * (1f * self.S)) + Vector3.up * (1.4f * self.S) + self.right * ((i == 0 ? -2f : 2f) * self.S);
                    self.armW[i] = 1f;
                    self.armSnap[i] = 1f;
                }
                // Same catch-up ghost scheme as Flight, but with about ten crimson ghosts over the
                // rush.
                if (q * 10f > ghosts)
                {
                    ghosts++;
                    self.Ghost(0.3f, Pal.A(GiPal.Crimson, 0.5f));
                }
                furrowT -= h;
                if (furrowT <= 0f)
                {
                    // A very short 0.02 s interval keeps the blade tips throwing sparks almost
                    // every frame.
                    furrowT = 0.02f;
                    for (int i = 0; i < 2; i++)
                    {
                        Vector3 tip = self.OnGround(self.BladeTip(i));
                        Fx3D.Sparks(tip, -dir + Vector3.up, 6, 16f, Color.white, GiPal.CrimsonHot, 0.04f);
                        Fx.Debris(tip + Vector3.up * 0.3f, 1, 10f, -dir + Vector3.up);
                    }
                }
                for (int i = 0; i < 3; i++)
                {
                    Vector3 o = self.C + Random.insideUnitSphere * (4f * self.S);
                    Fx.Line(o, o - dir * Random.Range(10f, 24f) * self.S, Random.Range(0.06f, 0.2f) * self.S, Pal.A(GiPal.CrimsonHot, 0.6f), 0.15f, true);
                }
                self.SmallIn(self.C, 5.5f * self.S, self.scratch, 30);
                for (int i = 0; i < self.scratch.Count; i++)
                {
                    UnitRef u = self.scratch[i];
                    // Units already in struck are skipped, so blood and sparks fire once per unit
                    // while it stays in the list.
                    if (!self.struck.Contains(u))
                    {
                        self.struck.Add(u);
                        if (Random.value < 0.5f)
                        {
                            Chunks.Emit(ChunkKind.Blood, u.Center, -dir * 10f + Vector3.up * 8f + Random.insideUnitSphere * 4f,
                                Bleeding.Hue(Bleeding.BloodOf(u), GiPal.Blood), Bleeding.Hue(Bleeding.BloodOf(u), GiPal.BloodDark),
                                0.16f * self.S, 0.04f, 0.8f, 18f, 0.4f, self.groundY);
                        }
                        Fx3D.Sparks(u.Center, -dir + Vector3.up, 6, 12f, Color.white, GiPal.CrimsonHot, 0.04f);
                    }
                }
            }

            /// <summary>
            /// Eases crouch and lean linearly back to zero by the end of the phase.
            /// </summary>
            internal void Recover(float q, float h)
            {
                self.crouch = 0.9f * (1f - q);
                self.lean = 10f * (1f - q);
            }
        }

        // The charge connects: shove the Titan along, then heave it skyward.
        private sealed class PushMove
        {
            /// <summary>
            /// Target position when the push began. The Gigan's own offset is measured from it.
            /// </summary>
            public Vector3 tStart;
            public Vector3 pushEnd;
            /// <summary>
            /// Chooses between pinning the target with Hold and nudging it with KaijuOps.Shift.
            /// </summary>
            public bool held0;
            /// <summary>
            /// Push distance. Shift spreads it as if over 0.9 seconds, so 0.9 s of calls moves the
            /// target by push along charge.dir.
            /// </summary>
            public float push;
            /// <summary>
            /// The Gigan's position at the start, shifted by the same amount as the target point so
            /// their spacing stays fixed.
            /// </summary>
            public Vector3 me0;
            public float grindT;
            public ChargeMove charge;

            /// <summary>
            /// Drives the target from tStart toward pushEnd while the Gigan follows at the same
            /// offset, its arms braced against the near side of the target.
            /// </summary>
            internal void Push(float q, float h)
            {
                Gigan self = charge.self;
                // Progress is half eased and half linear, which softens the start without stalling
                // the push.
                float k = Fx.SS(0f, 1f, q) * 0.5f + q * 0.5f;
                Vector3 at = Vector3.Lerp(tStart, pushEnd, k);
                if (held0)
                    self.Hold(charge.t, at, 0f, 0f);
                else
                    KaijuOps.Shift(charge.t, charge.dir * (push / 0.9f * h));
                Vector3 me = me0 + (at - tStart);
                self.pos = new Vector3(me.x, self.pos.y, me.z);
                self.crouch = 0.8f;
                self.lean = 30f;
                for (int i = 0; i < 2; i++)
                {
                    // Each arm aims 0.6 girth short of the target's centre, back along charge.dir,
                    // and spread 1.4 S to either side.
                    self.armAim[i] = (held0 ? at : Aim(charge.t)) - charge.dir * (KaijuOps.Girth(charge.t) * 0.6f) + self.right * ((i == 0 ? -1.4f : 1.4f) * self.S);
                    self.armW[i] = 1f;
                    self.armSnap[i] = 1f;
                }
                grindT -= h;
                if (grindT <= 0f)
                {
                    // Every 0.05 s this throws sparks between the blade tips, sometimes blood if
                    // the target bleeds, then dust, a crack and a screen shake at the push point.
                    grindT = 0.05f;
                    Vector3 mid = (self.BladeTip(0) + self.BladeTip(1)) * 0.5f;
                    Fx3D.Sparks(mid, Random.onUnitSphere + Vector3.up, 8, 16f, Color.white, GiPal.CrimsonHot, 0.04f);
                    if (KaijuOps.Bleeds(charge.t) && Random.value < 0.5f)
                    {
                        Chunks.Emit(ChunkKind.Blood, mid, Random.insideUnitSphere * 6f + Vector3.up * 5f - charge.dir * 4f,
                            Bleeding.Hue(Bleeding.BloodOf(charge.t), GiPal.Blood), Bleeding.Hue(Bleeding.BloodOf(charge.t), GiPal.BloodDark),
                            0.26f * self.S, 0.05f, 0.9f, 18f, 0.5f, self.groundY);
                    }
                    Fx3D.DustPuff(self.OnGround(at) + Vector3.up * 0.3f, 2.4f * self.S * Titans.Smoke);
                    Fx.GroundCrack(self.OnGround(at), Vector3.up, 2.6f * self.S, false, false, false);
                    ScreenFx.Shake(0.5f, 0.06f);
                }
            }

            /// <summary>
            /// Straightens up from the push and lifts both arms overhead, while a held target rises
            /// 10 S above pushEnd.
            /// </summary>
            internal void Heave(float q, float h)
            {
                Gigan self = charge.self;
                float k = Fx.Out(q);
                self.lean = Mathf.Lerp(30f, -24f, k);
                self.crouch = Mathf.Lerp(0.8f, 0f, k);
                for (int i = 0; i < 2; i++)
                {
                    self.armAim[i] = self.Shoulder(i) + (self.fwd * Mathf.Lerp(3f, 0.5f, k) + Vector3.up * Mathf.Lerp(-1f, 4.5f, k) + self.right * (i == 0 ? -1.4f : 1.4f)) * self.S;
                    self.armW[i] = 1f;
                    self.armSnap[i] = 1f;
                }
                self.roarK = k;
                // Held targets are moved only while their unit still exists, so a lost target is
                // left alone.
                if (held0 && charge.t.unit != null)
                    self.Hold(charge.t, Vector3.Lerp(pushEnd, pushEnd + Vector3.up * (10f * self.S), k), 0f, -40f * k);
            }
        }

        // A missed charge skids on along its line.
        private sealed class SkidMove
        {
            /// <summary>
            /// Distance already skidded. It works like LeapMove.moved, with a 6 S total.
            /// </summary>
            public float moved;
            public ChargeMove charge;

            /// <summary>
            /// Skids along charge.dir after a miss. Each call adds only the gap between 6 S *
            /// Fx.Out(q) and what has already been moved.
            /// </summary>
            internal void Skid(float q, float h)
            {
                Gigan self = charge.self;
                float step = 6f * self.S * Fx.Out(q) - moved;
                moved += step;
                self.MoveBy(charge.dir * step, false);
                self.crouch = 0.9f;
                self.lean = -4f;
                if (Random.value < 0.6f)
                    Fx3D.DustPuff(self.OnGround(self.pos) + Vector3.up * 0.3f, 1.8f * self.S * Titans.Smoke);
            }
        }

        // Tail grip: swing round and coil the tail on a limb, tug back and
        // forth, drag the Titan off, and let go.
        private sealed class TailGripMove
        {
            public Gigan self;
            public float yaw0;
            public float yawSide;
            /// <summary>
            /// Sign that picks which side the tail swings to and which limb LimbOf chooses.
            /// </summary>
            public float side;
            public UnitRef t;
            public Vector3 limb;
            /// <summary>
            /// Reach from the previous Tug call. Each call moves by the change in reach, not by the
            /// reach itself.
            /// </summary>
            public float pull;
            /// <summary>
            /// When set, Tug also asks the target for a matching pose through BidPose.
            /// </summary>
            public bool bid;
            public Vector3 from;
            public Vector3 dragTo;

            /// <summary>
            /// Turns from yaw0 to yawSide, using LerpAngle so the turn wraps the short way, while
            /// the tail swings opposite to side and coils up to 0.9 on the chosen limb.
            /// </summary>
            internal void Coil(float q, float h)
            {
                float k = Fx.SS(0f, 1f, q);
                self.yaw = Mathf.LerpAngle(yaw0, yawSide, k);
                self.tailSwing = -side * 80f * k;
                self.tailStiff = 1f;
                self.tailLift = 10f * k;
                self.crouch = 0.5f;
                self.headLook = Aim(t);
                if (t.unit != null)
                    self.GripCoil(self.LimbOf(t, side), k * 0.9f, Time.time * 4f);
            }

            /// <summary>
            /// Rocks back and forth against the gripped limb. The Gigan and the target move by
            /// equal and opposite steps along the line between them.
            /// </summary>
            internal void Tug(float q, float h)
            {
                // The limb point is refreshed on each call and kept in the field for the sparks
                // below.
                limb = self.LimbOf(t, side);
                self.GripCoil(limb, 1f, Time.time * 2f);
                Vector3 toward = Flat(Foot(t) - self.pos);
                // Two full sine cycles over q with amplitude S. For example, q = 0.125 gives reach
                // S and q = 0.25 gives 0, so that step is -S.
                float reach = Mathf.Sin(q * Mathf.PI * 4f) * 1f * self.S;
                float step = reach - pull;
                pull = reach;
                self.MoveBy(toward * step, false);
                KaijuOps.BidMove(t, -toward * step);
                if (bid)
                    KaijuOps.BidPose(t, self.pos, true, limb, 0.6f + 0.2f * Mathf.Sin(Time.time * 20f));
                self.lean = -14f + 4f * Mathf.Sin(Time.time * 26f);
                self.crouch = 0.7f;
                self.twist = side * 20f;
                self.jawWant = 0.5f;
                self.headLook = Aim(t);
                for (int i = 0; i < 2; i++)
                {
                    self.armAim[i] = self.Shoulder(i) + (self.right * (i == 0 ? -2.8f : 2.8f) + Vector3.up * 0.2f) * self.S;
                    self.armW[i] = 0.8f;
                }
                if (Random.value < 0.15f)
                    Fx3D.DustPuff(self.OnGround(self.pos) + Vector3.up * 0.3f, 1.6f * self.S * Titans.Smoke);
                if (Random.value < 0.15f)
                    Fx3D.Sparks(limb, Random.onUnitSphere, 2, 6f, Color.white, GiPal.CrimsonHot, 0.03f);
            }

            /// <summary>
            /// Fades the grip and tail stiffness linearly to zero and lets the crouch go.
            /// </summary>
            internal void Release(float q, float h)
            {
                self.tailGripK = 1f - q;
                self.tailStiff = 1f - q;
                self.crouch = 0.8f * (1f - q);
            }

            /// <summary>
            /// Drags the target off by moving the Gigan from from toward dragTo on an eased curve,
            /// keeping the coil fully locked with phase 0.
            /// </summary>
            internal void Drag(float q, float h)
            {
                float k = Fx.SS(0f, 1f, q);
                Vector3 p = Vector3.Lerp(from, dragTo, k);
                self.pos = new Vector3(p.x, self.pos.y, p.z);
                self.GripCoil(self.LimbOf(t, side), 1f, 0f);
                self.lean = -30f;
                self.crouch = 0.6f;
                self.jawWant = 0.8f;
                self.headLook = Aim(t);
                if (Random.value < 0.5f)
                    Fx3D.DustPuff(self.OnGround(self.pos) + Vector3.up * 0.3f, 1.8f * self.S * Titans.Smoke);
            }
        }

        // Tail swing: whirl the gripped Titan round on an arc and up.
        private sealed class TailSwingMove
        {
            public float yawA;
            public float swing;
            /// <summary>
            /// Starting angle of the target around the pivot, used together with the radius r0.
            /// </summary>
            public float a0;
            public Vector3 pivot;
            public float r0;
            public Vector3 c0;
            /// <summary>
            /// Last point the swing put the target at. It is overwritten on every call, so after
            /// the phase ends it holds the final point.
            /// </summary>
            public Vector3 landAt;
            public bool held0;
            public TailGripMove grip;

            /// <summary>
            /// Whirls the target round pivot. The Gigan's yaw and the target's angle both advance
            /// by swing * k, so they turn together.
            /// </summary>
            internal void Swing(float q, float h)
            {
                Gigan self = grip.self;
                float k = Fx.SS(0f, 1f, q);
                self.yaw = yawA + swing * k;
                float angle = a0 + swing * k;
                // Height follows sin(kπ) * 10 S plus c0.y - pivot.y. At k = 0 and k = 1 the target
                // sits at c0's height, and at k = 0.5 it peaks 10 S higher.
                Vector3 at = pivot + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * r0
                    + Vector3.up * (Mathf.Sin(k * Mathf.PI) * 10f * self.S + (c0.y - pivot.y));
                landAt = at;
                if (held0)
                    self.Hold(grip.t, at, grip.side * 60f * k, -30f * k);
                // With a held target the coil wraps 1 S above it; otherwise it wraps the limb.
                self.GripCoil(held0 ? at + Vector3.up * (1f * self.S) : self.LimbOf(grip.t, grip.side), 1f, 0f);
                self.crouch = 0.8f;
                self.lean = 10f;
                self.tailStiff = 1f;
            }
        }

        // Blade stance: turn in, crouch and spread both blades wide.
        private sealed class StanceMove
        {
            public Gigan self;
            public UnitRef t;
            public UnitRef titan;

            /// <summary>
            /// Turns toward t and crouches and twists fully by q = 0.6, then raises the sail and
            /// spreads both arms 4.5 S out with their blades rolled ±80 degrees.
            /// </summary>
            internal void Spread(float q, float h)
            {
                self.TurnTo(Foot(t), 300f, h);
                self.crouch = 0.7f * Fx.SS(0f, 0.6f, q);
                self.lean = 8f;
                self.twist = -55f * Fx.SS(0f, 0.6f, q);
                self.sailWant = q;
                // Dust is kicked up only after the crouch has finished, at q above 0.6.
                if (q > 0.6f && Random.value < 0.4f)
                    Fx3D.DustPuff(self.OnGround(self.pos) + Random.insideUnitSphere * (3f * self.S) + Vector3.up * 0.2f, 1.2f * self.S * Titans.Smoke);
                for (int i = 0; i < 2; i++)
                {
                    self.armAim[i] = self.Shoulder(i) + self.right * ((i == 0 ? -4.5f : 4.5f) * self.S) + self.fwd * (0.5f * self.S);
                    self.armW[i] = q;
                    self.armSnap[i] = 1f;
                    self.bladeRoll[i] = (i == 0 ? 1f : -1f) * 80f;
                }
                self.headLook = Aim(t);
            }

            /// <summary>
            /// Releases the stance linearly, letting crouch and arm weight fall to zero.
            /// </summary>
            internal void Relax(float q, float h)
            {
                self.crouch = 0.55f * (1f - q);
                for (int i = 0; i < 2; i++)
                    self.armW[i] = 1f - q;
            }
        }

        // One arm seizes the Titan, the other braces back.
        private sealed class ArmGrabMove
        {
            /// <summary>
            /// Index of the grabbing arm, 0 or 1. The other arm is 1 - arm.
            /// </summary>
            public int arm;
            public Vector3 toT;
            public bool bid;
            public Vector3 from;
            public Vector3 to;
            public StanceMove stance;

            /// <summary>
            /// Aims the chosen arm 0.6 girth short of the titan along toT and 1 S up, and sends the
            /// other arm back against toT at weight 0.6.
            /// </summary>
            internal void Grab(float q, float h)
            {
                Gigan self = stance.self;
                self.armAim[arm] = Aim(stance.titan) - toT * (KaijuOps.Girth(stance.titan) * 0.6f) + Vector3.up * (1f * self.S);
                self.armW[arm] = 1f;
                self.armW[1 - arm] = 0.6f;
                self.armAim[1 - arm] = self.Shoulder(1 - arm) + (-toT * 2f + Vector3.up * 1f) * self.S;
                self.headLook = self.armAim[arm];
                self.jawWant = 0.7f;
                self.lean = -10f;
                self.crouch = 0.3f;
                self.headTilt = 0f;
                self.visorK = 1f;
                // This drops by a fixed 0.5 on every call, so the total depends on how many times
                // Grab runs.
                self.spasmPitch = self.spasmPitch - 0.5f;
                if (bid)
                    KaijuOps.BidPose(stance.titan, self.pos, true, self.armAim[arm], 0.4f);
            }

            /// <summary>
            /// Steps from from to to along an eased path while leaning forward.
            /// </summary>
            internal void Step(float q, float h)
            {
                Gigan self = stance.self;
                Vector3 p = Vector3.Lerp(from, to, Fx.SS(0f, 1f, q));
                self.pos = new Vector3(p.x, self.pos.y, p.z);
                self.lean = 20f;
            }
        }

        // Shin kick: close in, chamber and drive a foot into the Titan's
        // shin, then raise both blades and hammer them down.
        private sealed class ShinKickMove
        {
            public Gigan self;
            public UnitRef t;
            public int leg;
            /// <summary>
            /// Sign of the kicking side. It mirrors the chamber offset and the twist.
            /// </summary>
            public float sg;
            public Vector3 shin;
            public bool bid;
            public Vector3 slam;

            /// <summary>
            /// Turns toward the target and walks forward at 14 S per second until Hydra.Flat of the
            /// target's foot and the Gigan's position is within the target's girth plus 5 S.
            /// </summary>
            internal void Approach(float q, float h)
            {
                self.TurnTo(Foot(t), 400f, h);
                if (Hydra.Flat(Foot(t), self.pos) > KaijuOps.Girth(t) + 5f * self.S)
                    self.MoveBy(self.fwd * (14f * self.S * h), false);
                self.headLook = Aim(t);
                self.crouch = 0.3f;
            }

            /// <summary>
            /// Raises the kicking foot beside its thigh, 2.5 S to the sg side and 1.5 S down, with
            /// weight rising with q.
            /// </summary>
            internal void Chamber(float q, float h)
            {
                self.footW[leg] = q;
                self.footAim[leg] = self.joint[leg == 0 ? ThighL : ThighR] + (self.right * sg * 2.5f + Vector3.down * 1.5f) * self.S;
                self.twist = -sg * 25f * q;
            }

            /// <summary>
            /// Drives the foot from beside the thigh into the shin along Fx.Out(q), swinging the
            /// twist from -25 * sg to 30 * sg.
            /// </summary>
            internal void Kick(float q, float h)
            {
                self.footW[leg] = 1f;
                self.footAim[leg] = Vector3.Lerp(self.joint[leg == 0 ? ThighL : ThighR] + self.right * (sg * 2.5f * self.S), shin, Fx.Out(q));
                self.twist = Mathf.Lerp(-sg * 25f, sg * 30f, q);
            }

            /// <summary>
            /// Lets the leg go and lets the twist decay by ten percent per call, while the target's
            /// requested pose strength rises from 0.6 to 1.2.
            /// </summary>
            internal void Retract(float q, float h)
            {
                self.footW[leg] = 1f - q;
                self.twist = self.twist * 0.9f;
                if (bid)
                    KaijuOps.BidPose(t, self.pos, false, Aim(t), 0.6f + 0.6f * q);
            }

            /// <summary>
            /// Lifts both blades 4 S above the shoulders with a roll of 90. The roar, jaw and sail
            /// all peak over the 0.3 to 0.7 part of q.
            /// </summary>
            internal void Raise(float q, float h)
            {
                float k = Fx.SS(0f, 1f, q);
                for (int i = 0; i < 2; i++)
                {
                    self.armAim[i] = self.Shoulder(i) + (Vector3.up * 4f + self.fwd * 0.3f + self.right * (i == 0 ? -0.8f : 0.8f)) * self.S;
                    self.armW[i] = k;
                    self.armSnap[i] = 1f;
                    self.bladeRoll[i] = 90f;
                }
                self.lean = -18f * k;
                self.roarK = Fx.SS(0.3f, 0.7f, q);
                self.jawWant = 0.06f + self.roarK;
                self.sailWant = self.roarK;
                if (t.unit != null)
                    self.headLook = Aim(t);
            }

            /// <summary>
            /// Brings both arms from the raised point, 4 S up, which matches Raise, down to 1 S
            /// above slam, set 1 S to either side.
            /// </summary>
            internal void Hammer(float q, float h)
            {
                float k = Fx.Out(q);
                for (int i = 0; i < 2; i++)
                {
                    self.armAim[i] = Vector3.Lerp(self.Shoulder(i) + Vector3.up * (4f * self.S),
                        slam + Vector3.up * (1f * self.S) + self.right * ((i == 0 ? -1f : 1f) * self.S), k);
                    self.armW[i] = 1f;
                    self.armSnap[i] = 1f;
                }
                self.lean = Mathf.Lerp(-18f, 40f, k);
                self.crouch = 0.8f * k;
            }

            /// <summary>
            /// Keeps the blades at the slam point while the lean recovers from 40 to 10 and the arm
            /// weight falls to half.
            /// </summary>
            internal void Settle(float q, float h)
            {
                self.crouch = 0.8f;
                self.lean = 40f - 30f * q;
                for (int i = 0; i < 2; i++)
                {
                    self.armAim[i] = slam + Vector3.up * (1f * self.S) + self.right * ((i == 0 ? -1f : 1f) * self.S);
                    self.armW[i] = 1f - 0.5f * q;
                }
            }
        }

        // Jumping kick to the face, then the drop back down.
        private sealed class FaceKickMove
        {
            /// <summary>
            /// Index of the kicking leg, using the same 0-is-ThighL convention as ShinKickMove.leg.
            /// </summary>
            public int k;
            public Vector3 face;
            public ShinKickMove kick;

            /// <summary>
            /// Jumps up and forward into the face. Lift rises as sin(qπ/2) to 3.5 S, and the foot
            /// eases from below the thigh to 1.5 S short of the face.
            /// </summary>
            internal void Leap(float q, float h)
            {
                Gigan self = kick.self;
                float e = Fx.Out(q);
                self.lift = Mathf.Sin(q * Mathf.PI * 0.5f) * 3.5f * self.S;
                // Forward speed is 3 S divided by Dur(0.3), so a phase of that length covers 3 S.
                self.MoveBy(self.fwd * (3f * self.S * h / self.Dur(0.3f)), false);
                self.footW[k] = 1f;
                self.footAim[k] = Vector3.Lerp(self.joint[k == 0 ? ThighL : ThighR] + Vector3.down * (2f * self.S), face - self.fwd * (1.5f * self.S), e);
                self.lean = -10f * e;
                for (int i = 0; i < 2; i++)
                {
                    self.armAim[i] = face + Vector3.up * (1.5f * self.S) + self.right * ((i == 0 ? -1.6f : 1.6f) * self.S);
                    self.armW[i] = e;
                    self.armSnap[i] = 1f;
                }
                if (kick.bid)
                    KaijuOps.BidPose(kick.t, self.pos, false, face, 1.1f);
                self.headLook = face;
            }

            /// <summary>
            /// Drops lift linearly from the 3.5 S where Leap ends down to zero, while foot and arm
            /// weights fade out.
            /// </summary>
            internal void Land(float q, float h)
            {
                Gigan self = kick.self;
                self.lift = 3.5f * self.S * (1f - q);
                self.footW[k] = 1f - q;
                for (int i = 0; i < 2; i++)
                    self.armW[i] = 1f - q;
            }
        }

        private sealed partial class SwipeState
        {
            public UnitRef t;
            /// <summary>
            /// Holds the Gigan, as self does in the other moves.
            /// </summary>
            public Gigan owner;
            public bool both;
            public float sg;
            public int kind;
            public float lowK;
            public int off;
            public int side;
            public float a0;
            public float h0;
            public float r0;
            public bool low;
            public float h1;
            public float stepped;
            public float a1;
            public float r1;
            public bool landed;
            public float grind;
            public bool last;
        }
    }
}
