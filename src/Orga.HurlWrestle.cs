/*
 * Moves, grabs, throws and wrestles other units, and drives this giant's own block, roar and reel
 * animations. A UnitRef carries one reference per unit kind. Each helper here tests those
 * references in a fixed order and passes the call to the first non-null one, so a new kind needs a
 * branch in every dispatcher. Timed motions run as coroutines that turn the running fraction of
 * their duration into a per-frame step by subtracting what was already applied. Control of a
 * target comes in pairs: Bid or WrestleBegin take it, and Unbid, WrestleRelease or LetGo give it
 * back.
 */
using System.Collections;
using UnityEngine;
namespace FennoVio
{
    internal partial class Orga : MonoBehaviour, IKaiju, IBeamEvader, IClashRole, IClashSwatter
    {
        /// <summary>
        /// Pushes t by delta over the given seconds, one frame at a time. Each frame sends only the
        /// change in Fx.Out's value since the last frame, so the steps add up to delta times the
        /// last value Fx.Out returned. If the unit is lost or dies, the loop stops and the rest of
        /// the push is dropped.
        /// </summary>
        private IEnumerator NudgeOn(UnitRef t, Vector3 delta, float seconds)
        {
            float time = 0f, moved = 0f;
            // The unit and its death state are checked again every frame, because the target can
            // vanish or die while the coroutine is still running.
            while (time < seconds && t.unit != null && !t.Dead)
            {
                time += Time.deltaTime;
                float a = Fx.Out(Mathf.Clamp01(time / seconds));
                // This is the growth since the previous frame, not the running total; sending the
                // total would push the unit again by everything already applied.
                float from = a - moved;
                moved = a;
                Vector3 n = delta * from;
                // Beast is tested before hydra here, while BidMove tests hydra first. A ref with
                // none of these kinds set still runs to the end of the duration but is never
                // moved.
                if (t.beast != null)
                {
                    t.beast.Nudge(n);
                }
                else if (t.hydra != null)
                {
                    t.hydra.Nudge(n);
                }
                else if (t.levi != null)
                {
                    t.levi.Pushed(n);
                }
                else if (t.phoenix != null)
                {
                    t.phoenix.Pushed(n);
                }
                else if (t.mech != null)
                {
                    t.mech.Pushed(n);
                }
                else if (t.orga != null)
                {
                    t.orga.Pushed(n);
                }
                else if (t.gigan != null)
                {
                    t.gigan.Pushed(n);
                }
                else if (t.mothra != null)
                {
                    t.mothra.Pushed(n);
                }
                else if (t.sgod != null)
                {
                    t.sgod.Pushed(n);
                }
                else if (t.bio != null)
                {
                    t.bio.Pushed(n);
                }
                yield return null;
            }
            yield break;
        }
        /// <summary>
        /// Only a live unit can be directed. A hydra reference takes priority, so a beast's Direct
        /// is never asked when a hydra is present. A true result means Direct was accepted, and the
        /// caller should later call Unbid.
        /// </summary>
        private bool Bid(UnitRef t)
        {
            return t != null && t.unit != null && !t.Dead && (t.hydra != null ? t.hydra.Direct() : t.beast != null && t.beast.Direct());
        }
        /// <summary>
        /// Poses a unit taken by Bid. A hydra turns toward face and aims its heads at handsAt with
        /// weight 0.8 when hands is set and 0.2 when it is not; crouchK is not used for a hydra. A
        /// beast gets the full pose with crouchK. Any other kind is left as it is.
        /// </summary>
        private void BidPose(UnitRef t, Vector3 face, bool hands, Vector3 handsAt, float crouchK)
        {
            if (t == null)
            {
                return;
            }
            if (t.unit == null)
            {
                return;
            }
            if (t.hydra != null)
            {
                t.hydra.Face(face);
                t.hydra.DirectHeads(handsAt, hands ? 0.8f : 0.2f, false);
                return;
            }
            if (t.beast != null)
            {
                t.beast.DirectPose(face, hands, handsAt, crouchK, 0f);
            }
        }

        /// <summary>
        /// Moves t by delta this frame. Directed kinds (hydra, beast) use DirectMove; every other
        /// kind receives the same vector through Pushed. Only the first matching kind moves.
        /// </summary>
        private void BidMove(UnitRef t, Vector3 delta)
        {
            if (t == null)
            {
                return;
            }
            if (t.unit == null)
            {
                return;
            }
            if (t.hydra != null)
            {
                t.hydra.DirectMove(delta);
                return;
            }
            if (t.beast != null)
            {
                t.beast.DirectMove(delta);
                return;
            }
            if (t.levi != null)
            {
                t.levi.Pushed(delta);
                return;
            }
            if (t.phoenix != null)
            {
                t.phoenix.Pushed(delta);
                return;
            }
            if (t.mech != null)
            {
                t.mech.Pushed(delta);
                return;
            }
            if (t.orga != null)
            {
                t.orga.Pushed(delta);
                return;
            }
            if (t.gigan != null)
            {
                t.gigan.Pushed(delta);
                return;
            }
            if (t.mothra != null)
            {
                t.mothra.Pushed(delta);
                return;
            }
            if (t.sgod != null)
            {
                t.sgod.Pushed(delta);
                return;
            }
            if (t.bio != null)
            {
                t.bio.Pushed(delta);
            }
        }
        /// <summary>
        /// Gives back control taken by Bid. It has no death check, so a unit that died while
        /// directed is still released.
        /// </summary>
        private void Unbid(UnitRef t)
        {
            if (t == null || t.unit == null)
            {
                return;
            }
            if (t.hydra != null)
            {
                t.hydra.Undirect();
                return;
            }
            if (t.beast != null)
            {
                t.beast.Undirect();
            }
        }
        /// <summary>
        /// Shoves t along the ground. Non-giants are launched once through Skid, and giants are
        /// moved over time by ShoveOn. Dead or missing units are skipped.
        /// </summary>
        private void Shove(UnitRef t, Vector3 dir, float dist, float seconds, bool fall)
        {
            if (t == null || t.unit == null || t.Dead)
            {
                return;
            }
            // The vertical part is removed first, so a direction that points straight up or down
            // becomes zero and the shove is skipped.
            dir.y = 0f;
            if (dir.sqrMagnitude < 1E-06f)
            {
                return;
            }
            dir.Normalize();
            if (!t.Giant)
            {
                // The launch speed is distance over time, raised by 1.3. Seconds is held at 0.1 or
                // more for this division only: dist 10 over 0.5 s gives 26, and over 0.05 s gives
                // 10/0.1*1.3 = 130.
                Skid.Launch(t, dir, dist / Mathf.Max(0.1f, seconds) * 1.3f, seconds, Hydra.SizeOf(t), Hydra.Weight(t), fall);
                return;
            }
            base.StartCoroutine(this.ShoveOn(t, dir, dist, seconds, fall));
        }
        /// <summary>
        /// Drags a giant dist along dir over the given seconds. If Bid succeeds, it also poses the
        /// giant bracing against the push. Every 2.2*S of travel it marks the ground. At the end it
        /// releases control and can knock the giant down.
        /// </summary>
        private IEnumerator ShoveOn(UnitRef t, Vector3 dir, float dist, float seconds, bool fall)
        {
            // Bid is tried once at the start. If the unit refuses to be directed, it is still
            // moved but never posed or released.
            bool bid = this.Bid(t);
            float moved = 0f, trench = 0f, time = 0f;
            // Cross(up, dir) is horizontal and at right angles to the push. For dir (0,0,1) it is
            // (1,0,0). The dust puffs are placed along it, on both sides of the track.
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            while (time < seconds && t.unit != null && !t.Dead)
            {
                float dt = Time.deltaTime;
                time += dt;
                float u = Mathf.Clamp01(time / seconds);
                // dist times the eased fraction, minus what was already moved, gives this frame's
                // step. When the push runs to its end, the steps add up to dist times Fx.Out(1).
                float step = dist * Fx.Out(u) - moved;
                moved += step;
                trench += step;
                this.BidMove(t, dir * step);
                if (bid)
                {
                    // The unit faces a point 10 units back along the push from its foot, with its
                    // hands behind its aim point. Crouch starts at 0.9 and falls to 0.5 as u goes
                    // from 0 to 1.
                    this.BidPose(t, Foot(t) - dir * 10f, true, Aim(t) - dir * (4f * this.S), 0.9f - 0.4f * u);
                }
                // Steam is added on about 60% of frames, behind the unit and scattered at random.
                if (UnityEngine.Random.value < 0.6f)
                {
                    Fx3D.Steam(Aim(t) - dir * (2f * this.S) + UnityEngine.Random.insideUnitSphere * (2f * this.S), 2, 2.6f * this.S);
                }
                // trench adds up the distance since the last ground mark. Once it passes 2.2*S, it
                // resets and a crack is dropped under the foot. Some frames can cover more than
                // one mark's distance but still drop only one.
                if (trench > 2.2f * this.S)
                {
                    trench = 0f;
                    Vector3 at = this.OnGround(Foot(t));
                    Fx.GroundCrack(at, Vector3.up, 3f * this.S, false, false, false);
                    // i takes only the values -1 and 1, so two puffs are made, one on each side of
                    // the track.
                    for (int i = -1; i <= 1; i += 2)
                    {
                        Fx3D.DustPuff(at + side * ((float)i * 2.2f * this.S) + Vector3.up * 0.4f, 2.4f * this.S * Titans.Smoke);
                    }
                }
                yield return null;
            }
            if (bid)
            {
                this.Unbid(t);
            }
            // The knock-down only happens if the push was asked to end in a fall and the unit is
            // still alive at the end.
            if (fall && t.unit != null && !t.Dead)
            {
                Floor(t, dir, 4f);
            }
            yield break;
        }
        /// <summary>
        /// Throws t toward `to`. Small units are launched at once by Slam. A giant has to be in
        /// hand; if it isn't held and can't be taken, it is knocked down toward `to` and pushed 40%
        /// of the way there over 0.8 s.
        /// </summary>
        private void Hurl(UnitRef t, Vector3 to, float height, float seconds, float spin)
        {
            if (t == null)
            {
                return;
            }
            if (t.unit == null)
            {
                return;
            }
            if (!t.Giant)
            {
                Vector3 d = to - t.Center;
                // This direction keeps its height. If `to` is at the unit's center, this giant's
                // forward direction is used instead.
                Slam.Launch(t, (d.sqrMagnitude > 0.0001f) ? d.normalized : this.fwd, Hydra.SizeOf(t), Hydra.Weight(t));
                return;
            }
            // Take is called only when t is not already held, so a unit already in hand is not
            // taken a second time.
            if (this.held != t && !this.Take(t))
            {
                Vector3 d2 = to - Foot(t);
                Floor(t, d2, 14f);
                this.Shove(t, d2, d2.magnitude * 0.4f, 0.8f, false);
                return;
            }
            UnitRef t2 = t;
            // held is cleared before the flight starts, so the thrown body no longer counts as
            // held while HurlOn moves it.
            this.held = null;
            base.StartCoroutine(this.HurlOn(t2, to, height, seconds, spin));
        }
        /// <summary>
        /// Flies t from its aim point to `to` on an arc. The base path is a straight line between
        /// them, with sin(u*pi)*height added on top, so the arc's peak is height above the midpoint
        /// at u 0.5. At u 0.25 and height 20 it is about 14.1. Roll grows in step with u up to
        /// spin.
        /// </summary>
        private IEnumerator HurlOn(UnitRef t, Vector3 to, float height, float seconds, float spin)
        {
            Vector3 from = Aim(t);
            float time = 0f, fx = 0f;
            Vector3 dir = to - from;
            dir.y = 0f;
            // Only the horizontal heading is kept for the release velocity. When `to` is straight
            // above or below the start, this giant's forward direction is used.
            dir = ((dir.sqrMagnitude > 0.0001f) ? dir.normalized : this.fwd);
            while (time < seconds && t.unit != null && !t.Dead)
            {
                time += Time.deltaTime;
                float u = Mathf.Clamp01(time / seconds);
                Vector3 p = Vector3.Lerp(from, to, u) + Vector3.up * (Mathf.Sin(u * 3.1415927f) * height);
                this.PoseHeld(t, p, spin * u);
                // A countdown timer limits the trail to about one dust puff every 0.05 s, however
                // high the frame rate is.
                fx -= Time.deltaTime;
                if (fx <= 0f)
                {
                    fx = 0.05f;
                    Fx3D.Puff(p, UnityEngine.Random.insideUnitSphere * 2f, 1.2f * this.S, 3.2f * this.S, 0.9f, Pal.A(BePal.Dust, 0.5f), Pal.A(BePal.DustDark, 0f), false);
                }
                yield return null;
            }
            // The landing effects play at the ground under `to` even if the flight was cut short
            // by death. Only a missing unit skips the release.
            Vector3 land = this.OnGround(to);
            this.Thud(land, 3.2f);
            Fx3D.DustBlast(land, 7f * this.S * Titans.Smoke);
            Fx.GroundCrack(land, Vector3.up, 8f * this.S, false, false, false);
            Fx.Debris(land + Vector3.up, 14, 14f);
            if (t.unit == null)
            {
                yield break;
            }
            // The horizontal heading is passed on as the release velocity, and down is set, so the
            // landing ends in a fall.
            this.LetGo(t, dir, true);
            yield break;
        }
        /// <summary>
        /// Puts a held unit at `at` with the given roll. Hydra and beast use SeizedPose. levi and
        /// phoenix take the roll as CarryPose's second value, and mech, gigan, mothra, sgod and bio
        /// take it as the third. Kinds with no branch here are not posed.
        /// </summary>
        private void PoseHeld(UnitRef t, Vector3 at, float rollDeg)
        {
            if (t.hydra != null)
            {
                t.hydra.SeizedPose(at, rollDeg);
                return;
            }
            if (t.beast != null)
            {
                t.beast.SeizedPose(at, rollDeg);
                return;
            }
            if (t.levi != null)
            {
                t.levi.CarryPose(at, rollDeg, 0f);
                return;
            }
            if (t.phoenix != null)
            {
                t.phoenix.CarryPose(at, rollDeg, 0f);
                return;
            }
            if (t.mech != null)
            {
                t.mech.CarryPose(at, 0f, rollDeg);
                return;
            }
            if (t.gigan != null)
            {
                t.gigan.CarryPose(at, 0f, rollDeg);
                return;
            }
            if (t.mothra != null)
            {
                t.mothra.CarryPose(at, 0f, rollDeg);
                return;
            }
            if (t.sgod != null)
            {
                t.sgod.CarryPose(at, 0f, rollDeg);
                return;
            }
            if (t.bio != null)
            {
                t.bio.CarryPose(at, 0f, rollDeg);
            }
        }
        /// <summary>
        /// Ends a hold with the release velocity vel, using the end call that matches the pose call
        /// PoseHeld used for the same kind.
        /// </summary>
        private void LetGo(UnitRef t, Vector3 vel, bool down)
        {
            if (t.hydra != null)
            {
                t.hydra.SeizeEnd(vel, down);
                return;
            }
            if (t.beast != null)
            {
                t.beast.SeizeEnd(vel, down);
                return;
            }
            if (t.levi != null)
            {
                t.levi.CarryEnd(vel, down);
                return;
            }
            if (t.phoenix != null)
            {
                t.phoenix.CarryEnd(vel, down);
                return;
            }
            if (t.mech != null)
            {
                t.mech.CarryEnd(vel, down);
                return;
            }
            if (t.gigan != null)
            {
                t.gigan.CarryEnd(vel, down);
                return;
            }
            if (t.mothra != null)
            {
                t.mothra.CarryEnd(vel, down);
                return;
            }
            if (t.sgod != null)
            {
                t.sgod.CarryEnd(vel, down);
                return;
            }
            if (t.bio != null)
            {
                t.bio.CarryEnd(vel, down);
            }
        }
        /// <summary>
        /// Landing impact at the ground under `at`, with every size scaled by k. At k 3.2, which
        /// HurlOn uses, the blast's second value is 4+2*3.2 = 10.4 and the shake strength is 1.6.
        /// </summary>
        private void Thud(Vector3 at, float k)
        {
            Vector3 p = this.OnGround(at);
            Fx3D.DustBlast(p, 2.2f * k * this.S * Titans.Smoke);
            Fx.GroundCrack(p, Vector3.up, 2.4f * k * this.S, false, false, false);
            Fx.Ring(p + Vector3.up * 0.3f, Fx.Rot(Vector3.up, Vector3.forward), 1f * this.S, 7f * k * this.S, 0.45f, Pal.A(BePal.Dust, 0.7f), false, false);
            Fx.Blast(p, 5f * k * this.S, 4f + 2f * k);
            ScreenFx.Shake(0.5f * k, 0.25f);
        }
        /// <summary>
        /// Hit effects at `at` facing dir. A k above 1.2 turns on Clash's flag. The spark count is
        /// (int)(6k), so k 1.8 gives 10. The hitstop is 0.05+0.04k seconds.
        /// </summary>
        private void Smack(Vector3 at, Vector3 dir, float k)
        {
            Fx.Clash(at, dir, k > 1.2f);
            Fx.Star(at, 3f * k * this.S, Color.white, 0.12f);
            Fx.Ring(at, Fx.Rot(dir, Vector3.up), 0.5f * this.S, 5f * k * this.S, 0.3f, Pal.A(Color.white, 0.75f), true, true);
            Fx3D.Sparks(at, dir, (int)(6f * k), 12f, Color.white, OrPal.Gold, 0.05f);
            Chunks.Emit(ChunkKind.Blood, at, dir * 6f + UnityEngine.Random.insideUnitSphere * 3f, OrPal.Flesh, OrPal.Tissue, 0.22f * this.S, 0.05f, 0.8f, 18f, 0.5f, this.groundY);
            ScreenFx.Shake(0.8f * k, 0.2f);
            ScreenFx.Hitstop(0.05f + 0.04f * k, 0.05f);
        }
        /// <summary>
        /// Starts a wrestling clash with t and returns true, or returns false without starting one
        /// while not fighting, while busy, or when CanWrestle refuses.
        /// </summary>
        internal bool ProvokedBy(UnitRef t)
        {
            if (!this.Fighting || this.busy || !this.CanWrestle(t))
            {
                return false;
            }
            base.StartCoroutine(this.Run(this.WrestleClash(t)));
            return true;
        }
        private bool CanWrestle(UnitRef t)
        {
            // Wrestling needs a live, reachable target that Combat.Free allows, both of this
            // giant's arms working, and no lost legs.
            if (t == null || t.unit == null || t.Dead || !this.ArmOk(0) || !this.ArmOk(1) || this.LegsLost > 0 || !Reachable(t) || !Combat.Free(t))
            {
                return false;
            }
            // The target's own readiness is then checked in the order beast, levi, bio, sgod,
            // mech, dest. A ref with none of these set cannot be wrestled.
            if (t.beast != null)
            {
                return t.beast.Ready;
            }
            if (t.levi != null)
            {
                return t.levi.WrestleReady;
            }
            if (t.bio != null)
            {
                return t.bio.WrestleReady;
            }
            if (t.sgod != null)
            {
                return t.sgod.WrestleReady;
            }
            if (t.mech != null)
            {
                return t.mech.GrappleReady;
            }
            return t.dest != null && t.dest.WrestleReady;
        }
        /// <summary>
        /// Asks the target to accept the wrestle, in the same order CanWrestle uses. A beast is
        /// taken through Direct, the same call Bid uses, and a mech through GrappleBy.
        /// </summary>
        private bool WrestleBegin(UnitRef t)
        {
            if (t.beast != null)
            {
                return t.beast.Direct();
            }
            if (t.levi != null)
            {
                return t.levi.WrestleBy();
            }
            if (t.bio != null)
            {
                return t.bio.WrestleBy();
            }
            if (t.sgod != null)
            {
                return t.sgod.WrestleBy();
            }
            if (t.mech != null)
            {
                return t.mech.GrappleBy();
            }
            return t.dest != null && t.dest.WrestleBy();
        }
        /// <summary>
        /// Tells whether the hold is still on. The order differs from the other wrestle helpers:
        /// beast is checked last, through Directed. A missing or dead target always counts as free.
        /// </summary>
        private bool StillLocked(UnitRef t)
        {
            if (t == null || t.unit == null || t.Dead)
            {
                return false;
            }
            if (t.levi != null)
            {
                return t.levi.Wrestled;
            }
            if (t.bio != null)
            {
                return t.bio.Wrestled;
            }
            if (t.sgod != null)
            {
                return t.sgod.Wrestled;
            }
            if (t.mech != null)
            {
                return t.mech.Grappled;
            }
            if (t.dest != null)
            {
                return t.dest.Wrestled;
            }
            return t.beast != null && t.beast.Directed;
        }
        /// <summary>
        /// Drives the target's side of the struggle toward this giant's position. Beast and mech
        /// also get a speed of min(13, 5+9*tt) times their Scale: tt 0.5 gives 9.5, and from about
        /// tt 0.89 on it stays at 13.
        /// </summary>
        private void WrestleRunOther(UnitRef t, float tt, float near, float dt)
        {
            if (t.beast != null)
            {
                t.beast.DirectRun(this.pos, Mathf.Min(13f, 5f + 9f * tt) * t.beast.Scale, near);
                return;
            }
            if (t.levi != null)
            {
                t.levi.WrestleRun(this.pos, near, dt);
                return;
            }
            if (t.bio != null)
            {
                t.bio.WrestleRun(this.pos, near, dt);
                return;
            }
            if (t.sgod != null)
            {
                t.sgod.WrestleRun(this.pos, near, dt);
                return;
            }
            if (t.mech != null)
            {
                t.mech.GrappleRun(this.pos, Mathf.Min(13f, 5f + 9f * tt) * t.mech.Scale, near, dt);
                return;
            }
            if (t.dest != null)
            {
                t.dest.WrestleRun(this.pos, near, dt);
            }
        }
        /// <summary>
        /// Moves a wrestled target by delta through its own wrestle move call, in the same kind
        /// order as WrestleRunOther.
        /// </summary>
        private void WrestleShift(UnitRef t, Vector3 delta)
        {
            if (t.beast != null)
            {
                t.beast.DirectMove(delta);
                return;
            }
            if (t.levi != null)
            {
                t.levi.WrestleMove(delta);
                return;
            }
            if (t.bio != null)
            {
                t.bio.WrestleMove(delta);
                return;
            }
            if (t.sgod != null)
            {
                t.sgod.WrestleMove(delta);
                return;
            }
            if (t.mech != null)
            {
                t.mech.GrappleMove(delta);
                return;
            }
            if (t.dest != null)
            {
                t.dest.WrestleMove(delta);
            }
        }
        /// <summary>
        /// Ends the wrestle hold on any kind that has an end call. Dead units are still released,
        /// and only missing ones are skipped.
        /// </summary>
        private void WrestleRelease(UnitRef t)
        {
            if (t == null || t.unit == null)
            {
                return;
            }
            if (t.beast != null)
            {
                t.beast.Undirect();
                return;
            }
            if (t.levi != null)
            {
                t.levi.WrestleEnd();
                return;
            }
            if (t.bio != null)
            {
                t.bio.WrestleEnd();
                return;
            }
            if (t.sgod != null)
            {
                t.sgod.WrestleEnd();
                return;
            }
            if (t.mech != null)
            {
                t.mech.GrappleEnd();
                return;
            }
            if (t.dest != null)
            {
                t.dest.WrestleEnd();
            }
        }
        /// <summary>
        /// Sets this giant's own arms, lean, head and jaw for one frame of a lock, then poses the
        /// target to match. shake rocks both sides. bio and sgod are gripped at a point in front of
        /// this giant's body. Other kinds are gripped halfway between the two bodies.
        /// </summary>
        private void Locked(UnitRef t, float shake)
        {
            if (t.bio != null || t.sgod != null)
            {
                Vector3 a = Aim(t) - this.C;
                a.y = 0f;
                // The grip direction is the horizontal line toward the target. If the target is
                // straight above or below, this giant's forward direction is used.
                a = ((a.sqrMagnitude > 0.0001f) ? a.normalized : this.fwd);
                Vector3 p = this.C + a * (2.8f * this.S) + Vector3.up * (0.4f * this.S);
                for (int j = 0; j < 2; j++)
                {
                    // j 0 is the arm 1.6*S to the left and j 1 the arm 1.6*S to the right, both
                    // raised by 0.2*shake*S.
                    this.armAim[j] = p + this.right * ((((j == 0) ? -1.6f : 1.6f) * this.S)) + Vector3.up * (shake * 0.2f * this.S);
                    this.armW[j] = 1f;
                    this.fist[j] = 0.6f;
                }
                this.lean = 30f + shake * 3f;
                this.crouch = 0.8f;
                this.twist = shake * 5f;
                this.roll = shake * 2f;
                this.headBusy = true;
                this.headLook = Aim(t) + Vector3.up * (2f * this.S);
                // The jaw opens further as the struggle grows in either direction: shake 0.5 or
                // -0.5 both give 0.7.
                this.jawWant = 0.5f + 0.4f * Mathf.Abs(shake);
                if (t.bio != null)
                {
                    t.bio.WrestlePose(this.C, p, shake);
                    return;
                }
                // sgod is posed at a point 1.5*S beyond the grip that is given to bio.
                t.sgod.WrestlePose(this.C, p + a * (1.5f * this.S), shake);
                return;
            }
            Vector3 aim = Aim(t);
            // The grip sits halfway between the body and the target's aim point, 0.4*S above it.
            // Here the fists stay looser (0.2) than in the other branch (0.6).
            Vector3 grip = (this.C + aim) * 0.5f + Vector3.up * (0.4f * this.S);
            for (int i = 0; i < 2; i++)
            {
                this.armAim[i] = grip + this.right * ((((i == 0) ? -1.6f : 1.6f) * this.S)) + Vector3.up * (shake * 0.15f * this.S);
                this.armW[i] = 1f;
                this.fist[i] = 0.2f;
            }
            this.lean = 30f + shake * 3f;
            this.crouch = 0.8f;
            this.twist = shake * 4f;
            this.roll = shake * 2f;
            this.headBusy = true;
            this.headLook = aim + Vector3.up * (2f * this.S) + this.right * (2f * this.S);
            this.jawWant = 0.5f + 0.3f * Mathf.Abs(shake);
            if (t.beast != null)
            {
                // A beast is posed against this giant's position rather than the body point, and
                // its twist is set opposite to the shake.
                t.beast.DirectPose(this.pos, true, grip, 0.6f, -shake * 3f);
                return;
            }
            if (t.levi != null)
            {
                t.levi.WrestlePose(this.C, grip, shake);
                return;
            }
            if (t.mech != null)
            {
                t.mech.GrapplePose(this.C, grip, shake);
                return;
            }
            if (t.dest != null)
            {
                t.dest.WrestlePose(this.C, grip, shake);
            }
        }
        /// <summary>
        /// Roars toward `at` over the given seconds. Both arms come in 5*S to each side of `at` and
        /// sweep down from 2*S above it to 3*S below. Arm weight, fists, roarK and jaw all rise
        /// with u.
        /// </summary>
        private IEnumerator Roar(float seconds, Vector3 at)
        {
            this.calls.Play(KaijuCue.OrgaRoar, this.C, 2f, 1f);
            this.headBusy = true;
            IEnumerator e = this.Over(seconds, delegate (float u, float dt)
            {
                this.armAim[0] = new Vector3(at.x - this.S * 5f, at.y + this.S * 2f - this.S * 5f * 1f * u, at.z);
                this.armAim[1] = new Vector3(at.x + this.S * 5f, at.y + this.S * 2f - this.S * 5f * 1f * u, at.z);
                this.armW[0] = this.armW[1] = u;
                this.fist[0] = this.fist[1] = u;
                this.roarK = u;
                this.headLook = at;
                this.jawWant = u;
                // The chance of a puff is scaled by dt, so the rate holds at any frame rate. At dt
                // 1/60 the left arm puffs on about 6.7% of frames and the right on 10%.
                if (UnityEngine.Random.value < dt * 4f)
                {
                    Fx3D.Puff(new Vector3(at.x - this.S * 5f, at.y + this.S * 2f - this.S * 5f * 1f * u, at.z), UnityEngine.Random.insideUnitSphere * 4f * this.S, 0.8f * this.S, 2.4f * this.S, 0.5f, Pal.A(BePal.Dust, 0.4f), Pal.A(BePal.DustDark, 0f), false);
                }
                if (UnityEngine.Random.value < dt * 6f)
                {
                    Fx3D.Puff(new Vector3(at.x + this.S * 5f, at.y + this.S * 2f - this.S * 5f * 1f * u, at.z), UnityEngine.Random.insideUnitSphere * 4f * this.S, 0.8f * this.S, 2.4f * this.S, 0.5f, Pal.A(BePal.Dust, 0.4f), Pal.A(BePal.DustDark, 0f), false);
                }
            });
            // Each step of Over's enumerator takes one frame here. Whatever it yields is not
            // passed on to Unity.
            while (e.MoveNext())
            {
                yield return null;
            }
            // These are reset only once the roar has run its full course.
            this.roarK = 0f;
            this.headBusy = false;
            yield break;
        }
        /// <summary>
        /// Blocks an attacker with one arm, where side 0 is the left arm (sg -1) and side 1 the
        /// right. In the first 12% the arm is snapped and the head turns to the attacker. From u
        /// 0.35 it counters once and drives this giant toward the attacker. After that it runs
        /// Recover for 0.45 s.
        /// </summary>
        private IEnumerator Block(UnitRef att, int side)
        {
            float sg = (side == 0) ? -1f : 1f;
            this.armSnap[side] = 1f;
            this.headBusy = true;
            Vector3 toward = Flat(Foot(att) - this.pos);
            bool hit = false;
            float moved = 0f;
            IEnumerator e = this.Over(0.6f, delegate (float u, float dt)
            {
                if (u > 0.12f)
                {
                    this.armSnap[side] = 0f;
                }
                if (u < 0.15f)
                {
                    this.headLook = Vector3.Lerp(this.headLook, Aim(att), 0.2f);
                }
                if (u >= 0.35f)
                {
                    // hit makes sure the counter lands only once per block, and only when the
                    // attacker can be reached at that frame.
                    if (!hit && Reachable(att))
                    {
                        hit = true;
                        // The hand point is 4.5*S out to the blocking side along the transform's
                        // right axis, at a height of 6*0.35 = 2.1 times S.
                        Vector3 handPos = new Vector3(this.C.x + this.transform.right.x * sg * 4.5f * this.S, this.C.y + 6f * this.S * 0.35f, this.C.z + this.transform.right.z * sg * 4.5f * this.S);
                        // Mathf.Lerp clamps the weight to 0..1, so spong runs from 0.3 to 1. At
                        // weight 0 the counter has k 1.08, damage 255 and stop 0.0036. Push stays
                        // at 925 either way.
                        float spong = Mathf.Lerp(0.3f, 1f, Hydra.Weight(att));
                        this.Land(att, handPos, 3.6f * spong, 850f * spong, 0.012f * spong, 925f);
                    }
                    // The step peaks at u 0.66: (0.5-0)*6 = 3. At u 0.35 it is (0.5-0.31)*6 =
                    // 1.14. The last factor is 1 while dt is 0.24 or less; at larger dt it becomes
                    // 0.24/dt, and the 0.001 floor keeps a zero dt from dividing by zero.
                    float nudge = (0.5f - Mathf.Abs(u - 0.66f)) * 2f * 3f * Mathf.Min(1f, 0.24f / Mathf.Max(0.001f, dt));
                    // Pin keeps the step only where CanStand allows it, and always at the current
                    // height.
                    this.pos = this.Pin(this.pos + toward * nudge);
                    this.lean += dt * 60f;
                    moved += nudge;
                }
            });
            while (e.MoveNext())
            {
                yield return null;
            }
            e = this.Recover(0.45f);
            while (e.MoveNext())
            {
                yield return null;
            }
            yield break;
        }
        /// <summary>
        /// A blocking arm's counter landing on t at `at`: a smack of strength k, dmg damage, a
        /// pause of `stop` seconds, and a push of `push`: speed for small ones, a shove for giants.
        /// </summary>
        private void Land(UnitRef t, Vector3 at, float k, float dmg, float stop, float push)
        {
            // The direction is flat, from this giant's position to the target's foot. Smack
            // strength is capped: k 3.6 gives min(3.6, 4)*0.5 = 1.8.
            if (t == null || t.unit == null || t.Dead) return;
            Vector3 dir = Flat(Foot(t) - this.pos);
            this.Smack(at, dir, Mathf.Min(k, 4f) * 0.5f);
            // Small units get knockback: push 925 gives 18.5 along dir, plus 6 upward. Giants get
            // no velocity here and are moved by the Shove below instead.
            this.Hurt(t, this.Dmg(dmg), t.Giant ? Vector3.zero : dir * (push * 0.02f) + Vector3.up * 6f);
            // For a giant, push 925 becomes a shove of 3.7*S over 0.4 s.
            if (t.Giant) this.Shove(t, dir, push * 0.004f * this.S, 0.4f, false);
            ScreenFx.Hitstop(stop, 0.05f);
        }

        /// <summary>A point he may step to: where the ground holds him, else where he stands.</summary>
        private Vector3 Pin(Vector3 p)
        {
            // The candidate's height is thrown away and this giant's current height is kept.
            return this.CanStand(p) ? new Vector3(p.x, this.pos.y, p.z) : this.pos;
        }

        /// <summary>
        /// Feedback when the body is spent: steam, a flash, a wound on the body, a kick backward
        /// and a pitch spasm. It also logs how many parts are left.
        /// </summary>
        private void Spent()
        {
            Fx3D.Steam(this.C, 16, 3f * this.S);
            Fx3D.Flash(this.C, OrPal.FleshDark, 30f * this.S, 3f, 0.4f);
            this.Gouge(this.C, Vector3.up, 2f);
            this.Kick(-this.fwd, 1.5f);
            this.spasmPitch += 14f;
            ScreenFx.Shake(1.4f, 0.4f);
            Plugin.Log.LogInfo("Orga's body is spent: he dies when the last of his parts is torn away (" + this.PartsLeft.ToString() + " left).");
        }
        /// <summary>
        /// Staggers away after a hit. A side is picked at random to turn the head toward. The spasm
        /// pitch and sag velocity are jolted once. Over 1.6 s the position slides along away, and
        /// the arms rise up to 5*S.
        /// </summary>
        private IEnumerator Reel(Vector3 away)
        {
            this.calls.Play(KaijuCue.OrgaPain, this.C, 1.5f, 0.9f);
            this.headBusy = true;
            float side = (UnityEngine.Random.value < 0.5f) ? -1f : 1f;
            this.spasmPitch -= 10f;
            this.sagVel -= 1.5f * this.S;
            float moved = 0f;
            IEnumerator e = this.Over(1.6f, delegate (float u, float dt)
            {
                // The per-frame change in Fx.Out is applied, so the slide adds up to away times
                // 0.8*S times Fx.Out(1). away is used at its given length.
                this.pos += away * ((Fx.Out(u) - moved) * this.S * 0.8f);
                moved = Fx.Out(u);
                // The head target is a point in this giant's local space, 6*S to the chosen side
                // and 6*S ahead. Its height follows the sag velocity.
                this.headLook = this.transform.TransformPoint(new Vector3(side * 6f * this.S, 4f * this.S + this.sagVel * 2f, 6f * this.S));
                this.armAim[0] = this.C + away * (3.5f * this.S) + this.right * (side * 3f * this.S) + Vector3.up * (5f * this.S * u);
                this.armAim[1] = this.C + away * (3.5f * this.S) - this.right * (side * 3f * this.S) + Vector3.up * (5f * this.S * u);
                this.armW[0] = u;
                this.armW[1] = u;
                this.fist[0] = u;
                this.fist[1] = u;
                this.crouch = 0.4f * u;
                this.jawWant = 0.3f * u;
            });
            while (e.MoveNext())
            {
                yield return null;
            }
            yield break;
        }
        /// <summary>
        /// A taunt only changes the target while fighting; at any other time it is ignored.
        /// </summary>
        internal void TauntedBy(UnitRef by)
        {
            if (this.Fighting)
            {
                this.target = by;
            }
        }
    }
}
