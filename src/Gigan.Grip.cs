/*
 * Moves, grabs, throws and marks other units, and handles outside forces that take hold of this
 * kaiju. Small units are launched in one call through Skid, Slam or Push, while giants are moved
 * over several frames by coroutines that apply small steps through KaijuOps. Three pieces of grip
 * state are kept: one held giant in `held`, one bid unit in `bidden`, and the paired lists
 * `reeled`/`reelAt`, and ReleaseAll clears all three. Thud, Smack and Cut play hit effects and
 * screen shake scaled by a strength k. The lower hooks cover gravity pulls, being consumed, saw
 * offers, beam drain, taunts and sky holds, where SkyHold must come before SkyPose and SkyRelease
 * or SkyFall ends the hold.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace FennoVio
{
    internal partial class Gigan : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        /// <summary>
        /// Shoves a unit sideways along dir. Giants slide over `seconds` in ShoveOn. Other units
        /// get a Skid launch whose speed is distance over time, with the time floored at 0.1 s and
        /// the result scaled by 1.3: for example, dist 10 over 0.5 s gives 10 / 0.5 * 1.3 = 26.
        /// </summary>
        private void Shove(UnitRef t, Vector3 dir, float dist, float seconds, bool fall)
        {
            if (t == null || t.unit == null || t.Dead) return;
            dir.y = 0;
            // Once y is zeroed, a straight-up or zero direction has no length left, so the shove
            // is dropped instead of going nowhere.
            if (dir.sqrMagnitude < 1e-6f) return;
            dir.Normalize();

            if (t.Giant) StartCoroutine(ShoveOn(t, dir, dist, seconds, fall));
            else Skid.Launch(t, dir, dist / Mathf.Max(0.1f, seconds) * 1.3f, seconds,
                             Hydra.SizeOf(t), Hydra.Weight(t), fall);
        }
        /// <summary>
        /// Each frame the step is the target distance dist * Fx.Out(u) minus what has already
        /// moved, so the summed steps follow that curve exactly. The slide ends after `seconds`, or
        /// early if the unit is destroyed or dies.
        /// </summary>
        IEnumerator ShoveOn(UnitRef t, Vector3 dir, float dist, float seconds, bool fall)
        {
            // Bid can be refused. In that case only the movement is applied, with no pose, and no
            // Unbid happens at the end.
            bool bid = Bid(t);
            float moved = 0f, trench = 0f, tt = 0f;
            // Horizontal perpendicular to dir, used to place the dust puffs on both flanks of the
            // slide.
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            while (tt < seconds && t.unit != null && !t.Dead)
            {
                float dt = Time.deltaTime; tt += dt;
                float u = Mathf.Clamp01(tt / seconds);
                float step = dist * Fx.Out(u) - moved;
                moved += step; trench += step;
                KaijuOps.BidMove(t, dir * step);
                if (bid)
                {
                    // The foot is pinned 10 units behind along dir and the aim leans back 4 * S.
                    // The pose weight falls from 0.9 to 0.5 as progress u goes from 0 to 1.
                    KaijuOps.BidPose(t, Foot(t) - dir * 10f, true,
                                     Aim(t) - dir * (4f * S), 0.9f - 0.4f * u);
                }
                // trench counts the distance slid since the last crack. Every 2.2 * S it resets
                // and leaves a crack plus two puffs; k = -1 and k = +1 put the puffs on the left
                // and right flanks.
                if (trench > 2.2f * S)
                {
                    trench = 0f;
                    Vector3 g = OnGround(Foot(t));
                    Fx.GroundCrack(g, Vector3.up, 3f * S, false, false, false);
                    for (int k = -1; k <= 1; k += 2)
                        Fx3D.DustPuff(g + side * (k * 2.2f * S) + Vector3.up * 0.4f,
                            2.4f * S * Titans.Smoke);
                }
                yield return null;
            }
            if (bid) Unbid(t);
            // The fall is applied only if the unit is still present and alive after the slide, at
            // a fixed speed of 4.
            if (fall && t.unit != null && !t.Dead) Floor(t, dir, 4f);
        }

        /// <summary>
        /// Only a giant that KaijuOps reports as liftable and that KaijuOps.Take accepts is
        /// recorded in `held`.
        /// </summary>
        bool Take(UnitRef t)
        {
            if (t == null || !t.Giant || !KaijuOps.Liftable(t)) return false;
            if (!KaijuOps.Take(t)) return false;
            held = t;
            return true;
        }
        /// <summary>
        /// Small units can be posed freely. A giant is posed only when it is the unit recorded in
        /// `held`.
        /// </summary>
        void Hold(UnitRef t, Vector3 at, float rollDeg, float flipDeg = 0f)
        {
            if (t == null || t.unit == null) return;
            if (t.Giant && t != held) return;                  // only ONE giant is ever held
            KaijuOps.Hold(t, at, rollDeg, flipDeg);
        }
        /// <summary>
        /// held is cleared before the unit-null check, so a held unit whose object is gone still
        /// frees the slot.
        /// </summary>
        void Let(UnitRef t, Vector3 vel, bool down)
        {
            if (t == null) return;
            if (held == t) held = null;
            if (t.unit == null) return;
            KaijuOps.Let(t, vel, down);
        }
        /// <summary>
        /// reeled and reelAt are parallel lists: index i in one matches index i in the other. A new
        /// unit is appended to both, and a known unit only has its point updated.
        /// </summary>
        void Reeled(UnitRef o, Vector3 at)
        {
            int i = reeled.IndexOf(o);
            if (i < 0) { reeled.Add(o); reelAt.Add(at); }
            else reelAt[i] = at;
        }
        void Unreel(UnitRef o, Vector3 vel)
        {
            int i = reeled.IndexOf(o);
            // Removing at the same index from both lists keeps them aligned.
            if (i >= 0) { reeled.RemoveAt(i); reelAt.RemoveAt(i); }
            // A unit that was not in the list is still flung, as long as it is alive.
            if (o != null && o.unit != null && !o.Dead) Hydra.Fling(o, vel);
        }
        /// <summary>
        /// Drops every grip at once. The held giant is let go with zero velocity and not downed,
        /// each remaining reeled unit is flung upward at 2, the bid is released, and tailGripK is
        /// reset.
        /// </summary>
        void ReleaseAll()
        {
            if (held != null) Let(held, Vector3.zero, false);
            held = null;
            // Only null or destroyed entries are skipped here, so dead reeled units are flung too.
            for (int i = 0; i < reeled.Count; i++)
                if (reeled[i] != null && reeled[i].unit != null)
                    Hydra.Fling(reeled[i], Vector3.up * 2);
            reeled.Clear(); reelAt.Clear();
            if (bidden != null) { KaijuOps.Unbid(bidden); bidden = null; }
            tailGripK = 0f;
        }
        /// <summary>
        /// `bidden` is set only when KaijuOps accepts. Callers use the return value to decide
        /// whether to pose the unit and Unbid it afterwards.
        /// </summary>
        bool Bid(UnitRef t)
        {
            if (!KaijuOps.Bid(t)) return false;
            bidden = t;
            return true;
        }
        /// <summary>
        /// KaijuOps is always told to unbid. The local slot is cleared only when it holds this same
        /// unit.
        /// </summary>
        void Unbid(UnitRef t)
        {
            if (t == null) return;
            KaijuOps.Unbid(t);
            if (bidden == t) bidden = null;
        }
        void Floor(UnitRef t, Vector3 away, float speed)
        {
            KaijuOps.Floor(t, away, speed);
        }
        /// <summary>
        /// When KaijuOps.Reel refuses, the unit is pushed instead by 2.5 * S along the flattened
        /// away direction.
        /// </summary>
        void ReelThem(UnitRef t, Vector3 away)
        {
            if (t == null || t.unit == null || t.Dead) return;
            if (!KaijuOps.Reel(t, away)) Nudge(t, Flat(away) * (2.5f * S));
        }
        /// <summary>
        /// Small units get a fixed impulse of 10 along delta's direction plus 4 upward, whatever
        /// delta's length. Giants are moved by the full delta over `seconds`.
        /// </summary>
        void Nudge(UnitRef t, Vector3 delta, float seconds = 0.3f)
        {
            if (t == null || t.unit == null || t.Dead) return;
            if (!t.Giant) t.Push(delta.normalized * 10f + Vector3.up * 4f);
            else StartCoroutine(NudgeOn(t, delta, seconds));
        }
        /// <summary>
        /// Each frame the step is the rise in Fx.Out(progress) since the last frame, so the total
        /// shift is delta times the last value reached. It stops early if the unit dies.
        /// </summary>
        IEnumerator NudgeOn(UnitRef t, Vector3 delta, float seconds)
        {
            float tt = 0f, moved = 0f;
            while (tt < seconds && t.unit != null && !t.Dead)
            {
                tt += Time.deltaTime;
                float u = Fx.Out(Mathf.Clamp01(tt / seconds));
                float step = u - moved; moved = u;
                KaijuOps.Shift(t, delta * step);
                yield return null;
            }
        }

        /// <summary>
        /// Small units are launched by Slam toward `to`, falling back to fwd when they already sit
        /// on that spot. A giant must already be held or be taken now.
        /// </summary>
        void Hurl(UnitRef t, Vector3 to, float height, float seconds, float spin)
        {
            if (t == null || t.unit == null) return;
            if (!t.Giant)
            {
                Vector3 d = to - t.Center;
                Slam.Launch(t, d.sqrMagnitude > 0.0001f ? d.normalized : fwd, Hydra.SizeOf(t), Hydra.Weight(t));
                return;
            }
            if (held != t && !Take(t))
            {                                   // can't lift it — knock it down and shove it toward the spot instead
                // The giant is knocked down at speed 14 and then slid 40% of the gap over 0.8 s: a
                // target 20 units away slides 8.
                Vector3 d = to - Foot(t);
                Floor(t, d, 14f);
                Shove(t, d, d.magnitude * 0.4f, 0.8f, false);
                return;
            }
            // held is cleared before the flight, so Hold and ReleaseAll stop treating the unit as
            // held while HurlOn carries it.
            held = null;
            StartCoroutine(HurlOn(t, to, height, seconds, spin));
        }
        /// <summary>
        /// The path lerps from Aim(t) to `to` and adds a sine arc that is zero at both ends and
        /// full height at k = 0.5. For example, height 10 at k = 0.25 adds 10 * sin(pi/4) ≈ 7.07.
        /// The flip grows linearly to `spin`.
        /// </summary>
        IEnumerator HurlOn(UnitRef t, Vector3 to, float height, float seconds, float spin)
        {
            Vector3 from = Aim(t);
            float tt = 0f, fx = 0f;
            Vector3 dir = Flat(to - from);
            while (tt < seconds && t.unit != null && !t.Dead)
            {
                tt += Time.deltaTime;
                float k = Mathf.Clamp01(tt / seconds);
                Vector3 at = Vector3.Lerp(from, to, k) + Vector3.up * (Mathf.Sin(k * Mathf.PI) * height);
                KaijuOps.Hold(t, at, 0f, spin * k);
                // The fx countdown spawns a puff about every 0.05 s of game time, and at most one
                // per frame.
                fx -= Time.deltaTime;
                if (fx <= 0f)
                {
                    fx = 0.05f;
                    Fx3D.Puff(at, UnityEngine.Random.insideUnitSphere * 2f, 1.2f * S, 3.2f * S, 0.9f,
                              Pal.A(BePal.Dust, 0.5f), Pal.A(BePal.DustDark, 0f), false);
                }
                yield return null;
            }
            // The landing effects play even if the unit died in flight. Only the final Let is
            // skipped when its object is gone.
            Vector3 g = OnGround(to);
            Thud(g, 3.2f);
            Fx3D.DustBlast(g, 7f * S * Titans.Smoke);
            Fx.Debris(g + Vector3.up, 14, 14f);
            if (t.unit == null) yield break;
            // The release velocity is the flattened direction from the start to the target, with
            // the unit downed.
            KaijuOps.Let(t, dir, true);
        }
        /// <summary>
        /// Every size scales with k. With k 3.2 from HurlOn, the ring grows to 22.4 * S and the
        /// shake reaches 1.6.
        /// </summary>
        void Thud(Vector3 at, float k)
        {
            Vector3 g = OnGround(at);
            Fx3D.DustBlast(g, 2.2f * k * S * Titans.Smoke);
            Fx.GroundCrack(g, Vector3.up, 2.4f * k * S, false, false, false);
            Fx.Ring(g + Vector3.up * 0.3f, Fx.Rot(Vector3.up, Vector3.forward), 1f * S, 7f * k * S, 0.45f,
                    Pal.A(BePal.Dust, 0.7f), false, false);
            Fx.Blast(g, 5f * k * S, 4f + 2f * k);
            ScreenFx.Shake(0.5f * k, 0.25f);
        }
        /// <summary>
        /// A k above 1.2 picks the heavier clash effect, and the spark count is (int)(6k), for
        /// example 6 at k 1. Blood appears half the time, and only for units that bleed.
        /// </summary>
        void Smack(Vector3 at, Vector3 dir, float k, UnitRef on)
        {
            Fx.Clash(at, dir, k > 1.2f);
            Fx.Star(at, 3f * k * S, Color.white, 0.12f);
            Fx.Ring(at, Fx.Rot(dir, Vector3.up), 0.5f * S, 5f * k * S, 0.3f, Pal.A(Color.white, 0.75f), true, true);
            Fx3D.Sparks(at, dir, (int)(6f * k), 12f, Color.white, GiPal.CrimsonHot, 0.05f);
            if (on != null && KaijuOps.Bleeds(on) && UnityEngine.Random.value < 0.5f)
                Chunks.Emit(ChunkKind.Blood, at, dir * 6f + UnityEngine.Random.insideUnitSphere * 3f,
                            Bleeding.Hue(Bleeding.BloodOf(on), GiPal.Blood), Bleeding.Hue(Bleeding.BloodOf(on), GiPal.BloodDark),
                            0.22f * S, 0.05f, 0.8f, 18f, 0.5f, groundY);
            ScreenFx.Shake(0.8f * k, 0.2f);
            ScreenFx.Hitstop(0.05f + 0.04f * k, 0.05f);
        }
        void Cut(UnitRef t, Vector3 at, Vector3 along, float k, bool bleed, float woundSize = 1f)
        {
            // A near-zero `along` falls back to `right`. `across` is the horizontal perpendicular,
            // and it falls back to fwd when along is vertical and its cross with up vanishes.
            along = along.sqrMagnitude > 0.0001f ? along.normalized : right;
            Vector3 across = Vector3.Cross(along, Vector3.up);
            if (across.sqrMagnitude < 0.0001f) across = fwd;
            float half = 4.5f * k * S;
            Fx.Line(at - along * half, at + along * half, 0.35f * k * S, Pal.A(Color.white, 0.95f), 0.12f, true);
            Fx.Line(at - along * (half * 1.3f), at + along * (half * 1.3f), 0.9f * k * S, Pal.A(GiPal.Crimson, 0.6f), 0.2f, true);
            Fx.Star(at, 2.4f * k * S, Color.white, 0.1f);
            Fx3D.Sparks(at, along + across * 0.4f, (int)(5f + 4f * k), 14f, Color.white, GiPal.CrimsonHot, 0.04f);
            if (t != null && KaijuOps.Bleeds(t))
            {
                if (UnityEngine.Random.value < 0.5f)
                    Chunks.Emit(ChunkKind.Blood, at, along * 7f + across * 3f + Vector3.up * 2f,
                                Bleeding.Hue(Bleeding.BloodOf(t), GiPal.Blood), Bleeding.Hue(Bleeding.BloodOf(t), GiPal.BloodDark),
                                0.18f * k * S, 0.05f, 0.9f, 18f, 0.5f, groundY);
                // Small units take any number of wounds. Giants with 5 or more open wounds get no
                // new one.
                if (bleed && (!t.Giant || Bleeding.Count(t) < 5))   // giants carry at most a handful of open wounds
                    Bleeding.Inflict(t, u, at, along, woundSize * k, 5f);
            }
            ScreenFx.Shake(0.5f * k, 0.15f);
            ScreenFx.Hitstop(0.04f + 0.03f * k, 0.05f);
        }
        void Sidestep(UnitRef t, Vector3 dir)
        {
            if (t == null || t.unit == null || t.Dead) return;
            bool dodged = false;                // a kaiju with its own dodge takes it first
            // Checked in a fixed order: the first non-null component decides, and any others are
            // ignored.
            if (t.levi != null) dodged = t.levi.DodgeFrom(u);
            else if (t.phoenix != null) dodged = t.phoenix.DodgeFrom(u);
            else if (t.hydra != null) dodged = t.hydra.DodgeFrom(u);
            else if (t.mech != null) dodged = t.mech.DodgeFrom(u);
            else if (t.mothra != null) dodged = t.mothra.DodgeFrom(u);
            else if (t.sgod != null) dodged = t.sgod.DodgeFrom(u);
            if (dodged) return;
            Vector3 side = Vector3.Cross(Vector3.up, Flat(dir));
            // s picks the side the unit already stands on relative to this kaiju's position, so
            // the step carries it away from the line of dir.
            float s = Vector3.Dot(Foot(t) - pos, side) >= 0f ? 1f : -1f;
            StartCoroutine(SidestepOn(t, side * s, dir));
        }
        /// <summary>
        /// Only units with a `beast` are bid and posed, and the rest are shifted directly. orga
        /// units move 5 over 0.55 s and others 6.5 over 0.4 s, both scaled by KaijuOps.ScaleOf.
        /// </summary>
        IEnumerator SidestepOn(UnitRef t, Vector3 side, Vector3 dir)
        {
            bool bid = t.beast != null && Bid(t);
            float dist = (t.orga != null ? 5f : 6.5f) * KaijuOps.ScaleOf(t);
            float moved = 0f, tt = 0f;
            float dur = t.orga != null ? 0.55f : 0.4f;
            Vector3 g0 = OnGround(Foot(t));
            // The streak is drawn once, at the starting spot, along the attack direction.
            Fx.Line(Aim(t) - Flat(dir) * (5f * S), Aim(t) + Flat(dir) * (5f * S), 0.5f * S,
                    Pal.A(Color.white, 0.4f), 0.25f, true);
            while (tt < dur && t.unit != null && !t.Dead)
            {
                tt += Time.deltaTime;
                float k = Mathf.Clamp01(tt / dur);
                float step = dist * Fx.Out(k) - moved;
                moved += step;
                if (bid)
                {
                    KaijuOps.BidMove(t, side * step);
                    KaijuOps.BidPose(t, Foot(t) - side * 6f + Flat(dir) * 3f, true,
                                     Aim(t) - Flat(dir) * (3f * S) + Vector3.up * (1.5f * S),
                                     0.7f * Mathf.Sin(k * Mathf.PI) + 0.2f);
                }
                else KaijuOps.Shift(t, side * step);
                yield return null;
            }
            // Puffs go at the start point g0 and at the final foot position.
            Fx3D.DustPuff(g0 + Vector3.up * 0.4f, 2.6f * S * Titans.Smoke);
            Fx3D.DustPuff(OnGround(Foot(t)) + Vector3.up * 0.4f, 2.6f * S * Titans.Smoke);
            ScreenFx.Shake(0.4f, 0.15f);
            if (bid) Unbid(t);
        }

        /// <summary>
        /// The saw skin ghosts only while the saw is out and not being assembled.
        /// </summary>
        private void Ghost(float life, Color tint)
        {
            if (skin   != null) skin.Ghost(tint, life);
            if (sawSkin != null && sawOut && !assembling) sawSkin.Ghost(tint, life);
        }

        /// <summary>
        /// Ignored when not fighting or while the ult is on. Otherwise the current action is
        /// interrupted before the struggle starts.
        /// </summary>
        internal void GravityGrip(BlackHole h)
        {
            if (!Fighting || ultOn) return;
            Interrupt();
            StartCoroutine(Run(GravityStruggle(h)));
        }
        IEnumerator GravityStruggle(BlackHole h)
        {
            float fx = 0f;
            // The loop lasts while the hole exists, isn't over, still holds u and she is fighting.
            // Every pose field is rewritten each frame.
            while (h != null && !h.Over && h.Holding(u) && Fighting)
            {
                float dt = Time.deltaTime;
                float strain = Gravity.Strain(h, u);
                Vector3 pull = Gravity.Toward(h, pos);
                // She turns to face away from the pull.
                TurnTo(pos - pull * 20f, 200f, dt);
                crouch = 0.85f; lean = 32f; sailWant = 1f; visorK = 1f;
                headBusy = true;
                headLook = C - pull * (20f * S);
                for (int i = 0; i < 2; i++)
                {                                   // blades dug into the ground against the pull
                    float side = i == 0 ? -1f : 1f;
                    // Arm targets are ground points 4.5 * S against the pull and 2.2 * S to either
                    // side, sunk 1.2 * S below ground.
                    armAim[i] = OnGround(pos - pull * (4.5f * S) + right * (side * 2.2f * S)) - Vector3.up * (1.2f * S);
                    armW[i] = 1f; armSnap[i] = 1f; bladeRoll[i] = side * 85f;
                }
                // She backs away from the hole only when teleport is ready and strain is under
                // 0.6, at 2 * S per second.
                if (TeleportReady && strain < 0.6f) MoveBy(-pull * (2f * S * dt), false);
                fx -= dt;
                if (fx <= 0f)
                {
                    fx = 0.05f;
                    for (int i = 0; i < 2; i++)
                    {
                        // A blade that fails WeaponOk leaves no furrow or sparks.
                        if (!WeaponOk(i)) continue;
                        Vector3 tip = OnGround(BladeTip(i));
                        VfxKit.Furrow(tip, Vector3.up, pull, 2.4f * S, 0.4f * S);
                        Fx3D.Sparks(tip + Vector3.up * 0.3f, -pull + Vector3.up, 4, 9f, Color.white, GiPal.CrimsonHot, 0.04f);
                    }
                    // The streak starts at joint[6] and runs 4 to 8 * S along the pull.
                    Vector3 j = joint[6];
                    Fx.Line(j, j + pull * (UnityEngine.Random.Range(4f, 8f) * S) + UnityEngine.Random.insideUnitSphere * S,
                            0.4f * S, Pal.A(GiPal.Crimson, 0.6f), 0.08f, true);
                }
                yield return null;
            }
        }
        /// <summary>
        /// Zeroes hp and starts death, but only while fighting.
        /// </summary>
        internal void Consumed()
        {
            if (!Fighting) return;
            hp = 0f;
            BeginDeath();
        }
        internal UnitRef Unit => u;
        internal Vector3 Forward => fwd;
        internal Vector3 BuzzsawFront => SawFront;

        internal bool CanOffer => Fighting && !busy && downT <= 0f && !hidden && !carried && !partGone[5];
        /// <summary>
        /// Opens a 1 s offer window. OfferHold renews it for the same offerer only, and OfferEnd
        /// cuts it to at most 0.3 s remaining.
        /// </summary>
        internal bool OfferSaw(UnitRef by)
        {
            if (!CanOffer || by == null) return false;
            offerTo = by;
            offerUntil = Time.time + 1.0f;
            StartCoroutine(Run(Offering()));
            return true;
        }
        internal void OfferHold(UnitRef by) { if (by == offerTo) offerUntil = Time.time + 1.0f; }
        internal void OfferEnd() => offerUntil = Mathf.Min(offerUntil, Time.time + 0.3f);
        IEnumerator Offering()
        {                                   // a standing pose while someone holds the saw offer open
            headBusy = true;
            buzzOn = true;
            // The pose holds until the window lapses or the offerer is gone or dead.
            while (Time.time < offerUntil && offerTo != null && offerTo.unit != null && !offerTo.Dead)
            {
                float dt = Time.deltaTime;
                Vector3 at = Behemoth.Aim(offerTo);
                TurnTo(at, 160f, dt);
                headLook = at;
                lean = -18f; crouch = 0.35f; sailWant = 0.8f; laughK = 0.3f;
                visorK = Mathf.Max(visorK, 0.6f);
                for (int i = 0; i < 2; i++)
                {                          // both arms held out to the sides
                    armAim[i] = Shoulder(i) + (right * (i == 0 ? -4f : 4f) - fwd * 1.5f + Vector3.up * 0.4f) * S;
                    armW[i] = 1f; bladeRoll[i] = 50f;
                }
                // The chance dt * 20 per frame gives about 20 sparks per second; at dt 0.016 it is
                // 32% per frame.
                if (UnityEngine.Random.value < dt * 20f)
                    Fx3D.Sparks(SawFront, fwd + Vector3.up, 3, 10f, Color.white, GiPal.CrimsonHot, 0.04f);
                yield return null;
            }
            buzzOn = false;
            buzzT = 0.8f;
            laughK = 0f;
            // The laugh is stepped inline, so Offering finishes only after the laugh does.
            IEnumerator laugh = Laugh(0.9f, C + fwd * (30f * S));
            while (laugh.MoveNext()) yield return null;
        }
        /// <summary>
        /// k is clamped to 0..1, so k 0.25 leaves 75% of the charge.
        /// </summary>
        internal void DrainEnergy(float k) => eyeCharge *= 1f - Mathf.Clamp01(k);   // weakened — the eye's beam charge pulled back

        internal Vector3 Facing => fwd;
        internal Vector3 FacePoint => HeadPos;
        internal void Hinder(float seconds)
        {
            // Only moves the next-move time later, never earlier.
            if (Fighting) nextMoveAt = Mathf.Max(nextMoveAt, Time.time + seconds);
        }
        /// <summary>
        /// Caps the charge at 0.85 and leaves lower values alone.
        /// </summary>
        internal void SapBeam() => eyeCharge = Mathf.Min(eyeCharge, 0.85f);

        /// <summary>A skyward move can own her right now.</summary>
        internal bool SkyReady => Fighting && !busy && downT <= 0f && !hidden && !carried && !Headless;

        /// <summary>A skyward move is holding her aloft right now.</summary>
        internal bool SkyHeld => skyHeld && Fighting;

        /// <summary>Pin her while an air move acts on her; self=false starts and binds it. True if she's now held.</summary>
        internal bool SkyHold(bool self)
        {
            // An outside call (self false) must pass Combat.May and interrupts her. A self call
            // skips both and starts no coroutine.
            if (!Fighting || hidden) return false;
            if (!self)
            {
                if (!Combat.May(u)) return false;
                Interrupt();
            }
            skyHeld = true;
            // SkyPose refreshes skyAt on each call.
            skyAt = Time.time;
            // The hold starts once it is flagged: its first step runs at once and would otherwise
            // find nothing held.
            if (!self)
            {
                StartCoroutine(Run(SkyHeldOn()));
                Combat.Bind(u, Combat.Kind.Sky);
            }
            return true;
        }

        /// <summary>While held: sit her at 'chest' facing 'yawDeg', pitched by 'pitchDeg' as 'fly' 0..1 rises
        /// (the spin is in 'rollDeg'), feet blended in as 'fly' climbs; strike 0..1 swings her arms toward 'strikeAt'.</summary>
        internal void SkyPose(Vector3 chest, float yawDeg, float rollDeg, float pitchDeg, float fly, float flap, float strike, Vector3 strikeAt)
        {
            // Ignored unless a hold is active.
            if (!skyHeld) return;
            skyAt = Time.time;
            yaw = yawDeg;
            Vector3 face = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            // At fly 1 the body sits 1.8 * S behind the chest along the facing. At fly 0 it sits
            // 1.8 * S below the chest.
            Vector3 body = chest - face * (1.8f * S * fly) - Vector3.up * (1.8f * S * (1f - fly));
            // Only x and z move her position. The height goes into lift as height above ground
            // minus 4.6 * S, floored at 0.
            pos = new Vector3(body.x, pos.y, body.z);
            lift = Mathf.Max(0f, body.y - groundY - 4.6f * S);
            // For example, fly 1 and pitchDeg 0 give 84, and the result is clamped to -40..88.
            pitch = Mathf.Clamp(84f * fly - pitchDeg, -40f, 88f);
            // rollDeg is wrapped to -180..180 first, so 350 becomes -10, then clamped to ±95.
            roll = Mathf.Clamp(Mathf.DeltaAngle(0f, rollDeg), -95f, 95f);
            lean = 0f; crouch = 0f; twist = 0f;
            sailWant = 1f;
            tailStiff = 1f; tailLift = 30f * fly; tailSwing = 0f;
            headBusy = true;
            headPitchMin = -88f;
            headLook = strikeAt;
            striking = strike > 0.5f;
            for (int i = 0; i < 2; i++)
            {
                float side = i == 0 ? -1f : 1f;
                footW[i] = fly;
                // Feet point straight down at fly 0 and straight behind at fly 1, with a 4.9 * S
                // reach.
                footAim[i] = Hip(i) + (-face * fly + Vector3.down * (1f - fly)).normalized * (4.9f * S) + right * (side * 0.25f * S);
                Vector3 tuck = Shoulder(i) + (-face * 3f * fly + Vector3.down * (0.4f + 3f * (1f - fly))
                                              + right * (side * (0.7f + 1.2f * (1f - fly)))) * S;
                Vector3 reach = Shoulder(i) + (strikeAt - Shoulder(i)).normalized * (5.5f * S);
                // The arms blend from the tucked pose to a 5.5 * S reach toward strikeAt as strike
                // goes from 0 to 1.
                armAim[i] = Vector3.Lerp(tuck, reach, strike);
                armW[i] = 1f;
                armSnap[i] = Mathf.Max(armSnap[i], strike);
                bladeRoll[i] = side * 80f * (1f - strike);
            }
            // Trails are on exactly when striking is true, above 0.5.
            if (strike > 0.5f) { TrailOn(0); TrailOn(1); }
            else StopTrails();
        }

        /// <summary>Let go of the hold without making her fall.</summary>
        internal void SkyRelease()
        {
            skyHeld = false;
            striking = false;
            StopTrails();
            // Zeroing foot weights hands the feet back to normal placement.
            for (int i = 0; i < 2; i++) footW[i] = 0f;
        }

        /// <summary>Let go in a crash along 'dir': she falls from the height she was held at.</summary>
        internal void SkyFall(Vector3 dir)
        {
            skyHeld = false;
            striking = false;
            StopTrails();
            invulnUntil = 0f;
            // lift is read before Interrupt runs and passed to SkyCrash as the fall height.
            float from = lift;
            Interrupt();
            StartCoroutine(Run(SkyCrash(dir, from)));
        }

        internal void TauntedBy(UnitRef by)
        {
            // Retargets only while fighting.
            if (Fighting) target = by;
        }
    }
}
