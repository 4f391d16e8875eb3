/*
 * Holds the Leviathan's helpers for handling other units. These cover shoving and throwing foes,
 * picking an airborne target, gating and posing its spine-storm ultimate, and turning or dodging
 * incoming beams. Most helpers branch on which component field of a UnitRef is set (hydra, beast,
 * levi, phoenix, mech and so on), and a plain unit falls through to generic launch or damage
 * calls. Several pieces share state: Seize, Keep and Drop share prey and preyAt, StormPlace and
 * EndStorm share placeSpin and the pose fields, and BeamWarning, TurnBeam and Turned share armed,
 * turnBack and turnTo. TurnBeam only has an effect after BeamWarning has set armed.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Leviathan : MonoBehaviour, IKaiju, IBeamEvader
    {
        /// <summary>
        /// Coroutine that shoves t along dir by dist over the given seconds. Each frame it moves
        /// only the difference between dist * Fx.Out(k) and what has already been moved, so the
        /// summed steps follow that curve whatever the frame rate. A true bid means the caller
        /// obtained direction of t through Bid, so this releases it with Unbid at the end.
        /// </summary>
        private IEnumerator Driven(UnitRef t, Vector3 dir, float dist, float seconds, bool bid)
        {
            var moved = 0f;
            // Distance pushed since the last furrow. A furrow is cut each time it passes 2.2 * S,
            // for example every 2.2 units when S is 1.
            var trench = 0f;
            var tt = 0f;
            while (tt < seconds && t.unit != null && !t.Dead)
            {
                var d = Time.deltaTime;
                tt += d;
                // Clamped so the frame that carries tt past seconds does not push beyond k = 1.
                var k = Mathf.Clamp01(tt / seconds);
                var step = dist * Fx.Out(k) - moved;
                moved += step;
                trench += step;
                BidMove(t, dir * step);
                // Keeps the target facing back along -dir toward the pusher, with hands reaching
                // past Aim. Crouch eases from 0.9 at the start to 0.5 at k = 1.
                BidPose(t, Foot(t) - dir * 10f, true, Aim(t) - dir * (S * 4f), 0.9f - 0.4f * k);
                if (trench > 2.2f * S)
                {
                    trench = 0f;
                    Furrow(OnGround(Foot(t)), dir);
                }

                if (Random.value < 0.6f) Fx3D.DustPuff(OnGround(Foot(t) - dir * (2f * S)) + Vector3.up * 0.3f, 2.6f * S);
                yield return null;
            }

            // A short 0.3 second settle that holds the facing with hands lowered before release.
            tt = 0f;
            while (tt < 0.3f && t.unit != null && !t.Dead)
            {
                tt += Time.deltaTime;
                BidPose(t, Foot(t) - dir * 10f, false, Aim(t), 0.6f);
                yield return null;
            }

            if (bid) Unbid(t);
            // Only giants that survived the push are knocked down afterwards, sliding 4 along dir.
            if (t.unit != null && !t.Dead && t.Giant) Floor(t, dir, 4f);
        }

        /// <summary>
        /// Returns the airborne foe nearest to pos by Hydra.Flat within 28 * S, or null if none
        /// qualifies. Beasts and other leviathans are never picked. Non-giant units count as
        /// airborne only after staying above groundY + 5 * S for 1.5 seconds, timed in skySeen by
        /// id.
        /// </summary>
        private UnitRef Flier()
        {
            UnitRef best = null;
            // Starts as the search radius and shrinks to the best distance found. Because the test
            // uses >=, a later foe at the same distance does not replace an earlier one.
            var bs = 28f * S;
            var now = Time.time;
            for (var i = 0; i < foes.Count; i++)
            {
                var f = foes[i];
                if (f.unit == null || f.Dead) continue;
                if (f.beast != null || f.levi != null) continue;
                bool up;
                if (f.hydra != null)
                    up = f.hydra.Fighting && f.hydra.Aloft;
                else if (f.Giant) up = f.phoenix != null ? f.phoenix.Aloft : f.orga != null ? f.orga.Aloft : f.mech != null && f.mech.Airborne;
                else
                {
                    // Dropping below the height resets the airborne timer, so a unit that hops
                    // down has to wait out the full 1.5 seconds again.
                    up = Aim(f).y > groundY + 5f * S;
                    if (!up)
                    {
                        skySeen.Remove(f.id);
                        continue;
                    }

                    // The first sighting only records the time, so a unit can never be chosen on
                    // the same call that first sees it aloft.
                    if (!skySeen.TryGetValue(f.id, out var since))
                    {
                        skySeen[f.id] = now;
                        continue;
                    }

                    if (now - since < 1.5f) continue;
                }

                if (!up) continue;
                var d = Hydra.Flat(Foot(f), pos);
                if (d >= bs) continue;
                bs = d;
                best = f;
            }

            return best;
        }

        /// <summary>
        /// Moves horizontally to c only if the ground point under c passes CanStand, but always
        /// sets air from c. For example, with groundY 0, c.y 5 and BallR * S of 2, air becomes 3,
        /// and it is floored at 0 when c is lower.
        /// </summary>
        private void Centre(Vector3 c)
        {
            var ok = new Vector3(c.x, groundY, c.z);
            if (CanStand(ok)) pos = new Vector3(c.x, pos.y, c.z);
            air = Mathf.Max(0f, c.y - groundY - BallR * S);
        }

        private float StormR => 32f * S;

        /// <summary>
        /// True while alive and Ultimate.GateOrAnswer allows the ultimate, with 420 passed as its
        /// range value.
        /// </summary>
        private bool UltGate =>
            !dying && !dead && Ultimate.GateOrAnswer(u, hp, maxHp, ultUsed, 420f);

        /// <summary>
        /// Called regularly. When Ultimate.Answer fires, it launches SpineStorm through Run.
        /// Otherwise, while the ultimate is still unused and the gate is open, it shows the
        /// telegraph in SpineCol.
        /// </summary>
        private void UltTick()
        {
            if (Fighting && !carried && downT <= 0f && !dying && !dead && Ultimate.Answer(u, hp, maxHp, ultUsed))
            {
                // Stops every coroutine on this component, including Driven, HurlOn and
                // SideStepOn, before the storm starts.
                StopAllCoroutines();
                ScreenFx.EndHitstopNow();
                EndMove();
                StartCoroutine(Run(SpineStorm()));
            }
            else if (Fighting && !ultUsed && UltGate)
                Ultimate.Tell(u, SpineCol, 4f * S);
        }

        /// <summary>
        /// Decides whether the storm is worth casting. It returns true if a rival is found within
        /// 420, or if at least one giant or ten smaller foes stand within 80% of StormR. With S of
        /// 1 that limit is 25.6, so a giant 30 away with girth 5 counts, because giants are
        /// measured to their edge.
        /// </summary>
        private bool StormWise()
        {
            if (!UltGate || busy || downT > 0f) return false;
            if (Ultimate.Rival(u, 420f) != null) return true;
            var G = 0;
            var s = 0;
            for (var i = 0; i < foes.Count; i++)
            {
                var f = foes[i];
                if (f.unit == null || f.Dead) continue;
                if (Hydra.Flat(Foot(f), pos) - (f.Giant ? KaijuOps.Girth(f) : 0f) > StormR * 0.8f) continue;
                if (f.Giant) G++;
                else s++;
            }

            return G >= 1 || s >= 10;
        }

        /// <summary>
        /// Spawns the spine at a point shed from anguirusSkin when that succeeds. Otherwise it uses
        /// a point 1.2 * S above midP and 2.2 * S ahead along dir.
        /// </summary>
        private void ThrowSpine(Vector3 dir, float speed)
        {
            if (anguirusSkin == null || !anguirusSkin.Shed(2, out var at, out _, 40))
                at = midP + Vector3.up * (S * 1.2f) + dir * (S * 2.2f);
            LeviSpine.Fire(this, u, at, dir * speed, S);
        }

        /// <summary>
        /// On each call, the chance of emitting one rock is dt * 30 * k, about 0.5 at 60 fps with k
        /// of 1. The rock sits at a random angle on a ring of radius r around pos and gets a
        /// horizontal tangent velocity whose turning sense is set by the sign of sd.
        /// </summary>
        private void StoneRing(float orbitDeg, float r, float k, float sd, float dt)
        {
            if (Random.value > dt * 30f * k) return;
            var a = sd * orbitDeg + Random.Range(0f, 360f);
            var o = Quaternion.Euler(0f, a, 0f) * Vector3.forward;
            var at = OnGround(pos + o * r) + Vector3.up * (Random.Range(0.2f, 1.2f) * S);
            // Cross(up, o) gives the horizontal tangent at that ring point.
            var v = Vector3.Cross(Vector3.up, o) * sd;
            Chunks.Emit(ChunkKind.Rock, at, (v * Random.Range(8f, 14f) + Vector3.up * 1.5f) * S * 0.6f, Vfx.Dust(at),
                new Color(0.3f, 0.28f, 0.26f), Random.Range(0.15f, 0.35f) * S, 0.1f * S, 0.8f, 6f, 0.5f, float.NaN);
            if (Random.value < 0.5f) Fx3D.DustPuff(at, 1.2f * S);
        }

        /// <summary>
        /// Pose held while the ultimate is locked in a clash. As strain rises from 0 to 1, crouch
        /// runs from 0.5 to 0.9, jaw from 0.7 to 1, and roll shakes faster and wider. Arcs occur
        /// about 8 times a second and roars about 0.8 times a second on average.
        /// </summary>
        private void StormClashPose(Vector3 front, float strain)
        {
            TurnTo(front, 200f, Time.deltaTime);
            rear = 0.35f;
            crouch = 0.5f + 0.4f * strain;
            jawWant = 0.7f + 0.3f * strain;
            headAim = front;
            tailW = 1f;
            tailStiff = 0.6f;
            tailDir = (-fwd * 0.3f + Vector3.up * 1.2f).normalized;
            roll = Mathf.Sin(Time.time * 40f) * 3f * strain;
            if (Random.value < Time.deltaTime * 8f)
                Arc(midP, 4f * S, Random.Range(0f, 360f), Random.Range(-60f, 60f), 0.1f * S);
            if (Random.value < Time.deltaTime * 0.8f) calls.Play(KaijuCue.AnguirusRoar, Mouth(), 0.5f, 0.7f);
        }

        /// <summary>
        /// Pins the Leviathan at the point at while the storm plays. When st is 0 or more it spins
        /// up. The target spin rises from 250 to 2300 as st goes from 0 to 1.5 (st 0.75 gives
        /// 1275), and placeSpin approaches it at 2500 per second. A negative st winds down limply.
        /// </summary>
        private void StormPlace(Vector3 at, Vector3 face, float st)
        {
            var dt = Time.deltaTime;
            pos = new Vector3(at.x, pos.y, at.z);
            // Height is measured with a fixed 1.6 * S offset. The fly flag turns on only above 0.6
            // * S of air.
            air = Mathf.Max(0f, at.y - groundY - 1.6f * S);
            fly = air > 0.6f * S ? 1f : 0f;
            ball = 0f;
            // Clears the set flag on all four legs.
            for (var i = 0; i < 4; i++) legs[i].set = false;
            headBusy = true;
            if (st >= 0f)
            {
                var target = Mathf.Lerp(250f, 2300f, Mathf.Clamp01(st / 1.5f));
                placeSpin = Mathf.MoveTowards(placeSpin, target, 2500f * dt);
                yaw += placeSd * placeSpin * dt;
                limp = 0f;
                crouch = 0.95f;
                pitchAdd = -12f;
                roll = placeSd * (10f + 10f * Mathf.Clamp01(st));
                tailW = 1f;
                tailStiff = 0.85f;
                tailDir = (-fwd + Vector3.up * 0.25f + right * (placeSd * 0.3f)).normalized;
                // k is the spin as a fraction of the 2300 maximum. It scales the glyph, spark and
                // arc rates, and above 0.4 it turns on afterimages.
                var k = Mathf.Clamp01(placeSpin / 2300f);
                if (Random.value < dt * (10f + 30f * k))
                    Glyphs.Ring(midP, Fx.Rot((Vector3.up + Random.insideUnitSphere * 0.4f).normalized, Vector3.forward),
                        4f * S, (6f + 2f * k) * S, 0.18f,
                        Pal.A(Random.value < 0.5f ? StormAura : SpineCol, 0.35f + 0.3f * k), true, 0.9f, 0.1f, 0);
                if (Random.value < dt * 20f * k)
                    Fx3D.Sparks(midP + Random.insideUnitSphere * (4f * S), Random.onUnitSphere, 4, 12f, Color.white,
                        StormAura, 0.05f);
                if (Random.value < dt * 12f)
                    Arc(midP + Vector3.up * (Random.Range(0f, 1.2f) * S), Random.Range(4.5f, 5.5f) * S,
                        Random.Range(0f, 360f), -placeSd * Random.Range(40f, 80f) * k, 0.08f * S);
                placeGhost -= dt;
                if (placeGhost <= 0f && k > 0.4f)
                {
                    // The gap between afterimages shrinks from 0.2 s toward 0.08 s as k nears 1.
                    placeGhost = Mathf.Lerp(0.2f, 0.08f, k);
                    Ghost(0.12f);
                }
            }
            else
            {
                // The wind-down brakes spin at 1500 per second while roll keeps climbing at 400
                // degrees per second in the placeSd direction.
                placeSpin = Mathf.MoveTowards(placeSpin, 0f, 1500f * dt);
                yaw += placeSd * placeSpin * dt;
                limp = 1f;
                roll += placeSd * 400f * dt;
                tailW = 0f;
            }
        }

        /// <summary>
        /// Waits until the clash is missing or finished, or until the Leviathan is dying or dead,
        /// then restores the normal pose.
        /// </summary>
        private IEnumerator StormClashed(UltCast cast)
        {
            while (cast.clash != null && !cast.clash.Over && !dying && !dead) yield return null;
            EndStorm();
        }

        /// <summary>
        /// Zeroes the flight, spin and pose fields used by StormPlace and StormClashPose, and calls
        /// Combat.Unsteadfast on u.
        /// </summary>
        private void EndStorm()
        {
            air = 0f;
            fly = 0f;
            limp = 0f;
            roll = 0f;
            placeSpin = 0f;
            Combat.Unsteadfast(u);
            headBusy = false;
            tailW = 0f;
            tailStiff = 0f;
            rear = 0f;
            roll = 0f;
            crouch = 0f;
            pitchAdd = 0f;
            jawWant = 0f;
        }
        /// <summary>
        /// Flattens v onto the ground plane and normalises it. A nearly vertical or zero vector,
        /// such as (0, 5, 0), gives Vector3.forward instead.
        /// </summary>
        private static Vector3 FlatDir(Vector3 v)
        {
            v.y = 0f;
            return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward;
        }

        /// <summary>
        /// Reads the health of whichever component field is set first, in the order shown. A plain
        /// unit uses its Health, floored at 0.
        /// </summary>
        private static float Pool(UnitRef o)
        {
            if (o.hydra != null) return o.hydra.TotalHp;
            if (o.beast != null) return o.beast.Hp;
            if (o.levi != null) return o.levi.hp;
            if (o.phoenix != null) return o.phoenix.Hp;
            if (o.mech != null) return o.mech.Hp;
            if (o.orga != null) return o.orga.Hp;
            if (o.gigan != null) return o.gigan.Hp;
            if (o.mothra != null) return o.mothra.Hp;
            if (o.sgod != null) return o.sgod.Hp;
            if (o.bio != null) return o.bio.Hp;
            return Mathf.Max(0f, o.Health);
        }

        /// <summary>
        /// Rolls a contest against t. The chance is 0.5 + 0.6 * (hp - p) / (hp + p), clamped to the
        /// range 0.2 to 0.8. For example, hp 300 against p 100 gives 0.8, and equal health gives
        /// 0.5.
        /// </summary>
        private bool Wins(UnitRef t)
        {
            var p = Pool(t);
            return Random.value < Mathf.Clamp(0.5f + 0.6f * (hp - p) / Mathf.Max(1f, hp + p), 0.2f, 0.8f);
        }

        /// <summary>
        /// Removes frac of the target's health pool, scaled first by Corrosion.Output(u). A plain
        /// unit takes frac * MaxHealth through Hurt.
        /// </summary>
        private void Share(UnitRef t, float frac)
        {
            if (t == null || t.unit == null || t.Dead) return;
            frac *= Corrosion.Output(u);
            if (t.hydra != null) t.hydra.TakeShare(frac);
            else if (t.beast != null) t.beast.TakeShare(frac);
            else if (t.levi != null) t.levi.LoseShare(frac);
            else if (t.phoenix != null) t.phoenix.LoseShare(frac);
            else if (t.mech != null) t.mech.LoseShare(frac);
            else if (t.orga != null) t.orga.LoseShare(frac);
            else if (t.gigan != null) t.gigan.LoseShare(frac);
            else if (t.mothra != null) t.mothra.LoseShare(frac);
            else if (t.sgod != null) t.sgod.LoseShare(frac);
            else if (t.bio != null) t.bio.LoseShare(frac);
            else Hurt(t, frac * t.MaxHealth, Vector3.zero);
        }

        /// <summary>
        /// Only a hydra, a beast or a plain unit can be held. A hydra or beast must accept with
        /// SeizeBy, while a plain unit is held without a check. On success it records prey and its
        /// current aim point.
        /// </summary>
        private bool Seize(UnitRef t)
        {
            if (t == null || t.unit == null || t.Dead || t.levi != null || t.phoenix != null || t.mech != null ||
                t.orga != null || t.gigan != null || t.mothra != null || t.sgod != null || t.bio != null)
                return false;
            if (t.hydra != null) { if (!t.hydra.SeizeBy()) return false; }
            else if (t.beast != null && !t.beast.SeizeBy()) return false;
            prey = t;
            preyAt = Aim(t);
            return true;
        }

        /// <summary>
        /// Acts only on the current prey. For a plain unit it just stores the point.
        /// </summary>
        private void Keep(UnitRef t, Vector3 at, float rollDeg)
        {
            if (t == null || prey != t) return;
            preyAt = at;
            if (t.hydra != null) t.hydra.SeizedPose(at, rollDeg);
            else if (t.beast != null) t.beast.SeizedPose(at, rollDeg);
        }

        /// <summary>
        /// Clears prey before the unit is checked, so a destroyed prey is still forgotten. A plain
        /// unit is flung with vel, and when down is true it is tracked for a crater.
        /// </summary>
        private void Drop(UnitRef t, Vector3 vel, bool down)
        {
            if (t == null) return;
            if (prey == t) prey = null;
            if (t.unit == null) return;
            if (t.hydra != null) t.hydra.SeizeEnd(vel, down);
            else if (t.beast != null) t.beast.SeizeEnd(vel, down);
            else
            {
                Hydra.Fling(t, vel);
                if (down) Crater.Track(t, Hydra.SizeOf(t));
            }
        }

        /// <summary>
        /// Releases any held prey in place with no velocity and empties mouthful.
        /// </summary>
        private void LetGoAll()
        {
            if (prey != null) Drop(prey, Vector3.zero, false);
            prey = null;
            mouthful.Clear();
        }
        /// <summary>
        /// Knocks t down through its own component. Only the beast and plain-unit paths use speed.
        /// Leviathans are left untouched.
        /// </summary>
        private void Floor(UnitRef t, Vector3 away, float speed)
        {
            if (t == null || t.unit == null || t.Dead) return;
            if (t.hydra != null)
            {
                t.hydra.Knock(away);
                return;
            }

            if (t.beast != null)
            {
                t.beast.Knock(away, speed, 3f);
                return;
            }

            if (t.phoenix != null)
            {
                t.phoenix.Knock(away);
                return;
            }

            if (t.mech != null)
            {
                t.mech.Knock(away);
                return;
            }

            if (t.orga != null)
            {
                t.orga.Knock(away);
                return;
            }

            if (t.gigan != null)
            {
                t.gigan.Knock(away);
                return;
            }

            if (t.mothra != null)
            {
                t.mothra.Knock(away);
                return;
            }

            if (t.sgod != null)
            {
                t.sgod.Knock(away);
                return;
            }

            if (t.bio != null)
            {
                t.bio.Knock(away);
                return;
            }

            if (t.levi != null) return;
            Skid.Launch(t, away, speed, 1.2f, Hydra.SizeOf(t), Hydra.Weight(t), true);
        }

        /// <summary>
        /// A small unit is slammed and dist is not used. A giant hydra or beast that accepts the
        /// seize is carried through HurlOn. Any other giant is floored at speed 14.
        /// </summary>
        private void Hurl(UnitRef t, Vector3 dir, float dist)
        {
            if (t == null || t.unit == null) return;
            if (!t.Giant)
            {
                Slam.Launch(t, dir, Hydra.SizeOf(t), Hydra.Weight(t));
                return;
            }

            if (t.hydra != null ? t.hydra.SeizeBy() : t.beast != null && t.beast.SeizeBy())
                StartCoroutine(HurlOn(t, dir, dist));
            else
                Floor(t, dir, 14f);
        }

        /// <summary>
        /// Carries the seized giant in a straight line from its aim point for 0.9 seconds. It adds
        /// a sine arc that peaks 6 * S high at the halfway point and rolls the body from 60 to 260
        /// degrees.
        /// </summary>
        private IEnumerator HurlOn(UnitRef t, Vector3 dir, float dist)
        {
            var from = Aim(t);
            var tt = 0f;
            while (tt < 0.9f && t.unit != null && !t.Dead)
            {
                tt += Time.deltaTime;
                var k = Mathf.Clamp01(tt / 0.9f);
                var at = from + dir * (dist * k) + Vector3.up * (Mathf.Sin(k * Mathf.PI) * 6f * S);
                if (t.hydra != null) t.hydra.SeizedPose(at, 60f + 200f * k);
                else if (t.beast != null) t.beast.SeizedPose(at, 60f + 200f * k);
                yield return null;
            }

            // The landing effects fire even if the target was destroyed mid-flight.
            var land = OnGround(from + dir * dist);
            Thud(land, 3f);
            Fx3D.DustBlast(land, 6f * S);
            if (t.unit == null) yield break;
            if (t.hydra != null) t.hydra.SeizeEnd(dir, true);
            else if (t.beast != null) t.beast.SeizeEnd(dir, true);
        }

        /// <summary>
        /// Only a hydra or beast can be directed, and the result is whatever Direct reports. Every
        /// other kind returns false.
        /// </summary>
        private bool Bid(UnitRef t)
        {
            if (t == null || t.unit == null || t.Dead) return false;
            if (t.hydra != null) return t.hydra.Direct();
            if (t.beast != null) return t.beast.Direct();
            return false;
        }

        /// <summary>
        /// A hydra only turns and points its heads, with weight 0.8 when hands is true and 0.2
        /// otherwise. A beast takes the full pose, and any other kind is ignored.
        /// </summary>
        private void BidPose(UnitRef t, Vector3 face, bool hands, Vector3 handsAt, float crouchK)
        {
            if (t == null || t.unit == null) return;
            if (t.hydra != null)
            {
                t.hydra.Face(face);
                t.hydra.DirectHeads(handsAt, hands ? 0.8f : 0.2f, false);
                return;
            }

            if (t.beast != null) t.beast.DirectPose(face, hands, handsAt, crouchK, 0f);
        }

        /// <summary>
        /// A hydra or beast moves under direction. The other giant kinds are Pushed, and plain
        /// units are not moved.
        /// </summary>
        private void BidMove(UnitRef t, Vector3 delta)
        {
            if (t == null || t.unit == null) return;
            if (t.hydra != null) t.hydra.DirectMove(delta);
            else if (t.beast != null) t.beast.DirectMove(delta);
            else if (t.mech != null) t.mech.Pushed(delta);
            else if (t.orga != null) t.orga.Pushed(delta);
            else if (t.gigan != null) t.gigan.Pushed(delta);
            else if (t.mothra != null) t.mothra.Pushed(delta);
            else if (t.sgod != null) t.sgod.Pushed(delta);
            else if (t.bio != null) t.bio.Pushed(delta);
            else if (t.phoenix != null) t.phoenix.Pushed(delta);
        }
        private void Unbid(UnitRef t)
        {
            if (t == null || t.unit == null) return;
            if (t.hydra != null) t.hydra.Undirect();
            else if (t.beast != null) t.beast.Undirect();
        }

        /// <summary>
        /// A giant is moved across delta over the given seconds. A smaller unit gets a single push
        /// at speed 14 in the direction of delta, whatever its length.
        /// </summary>
        private void SideStep(UnitRef t, Vector3 delta, float seconds)
        {
            if (t == null || t.unit == null) return;
            if (t.Giant)
            {
                StartCoroutine(SideStepOn(t, delta, seconds));
                return;
            }

            t.Push(delta.normalized * 14f);
        }

        /// <summary>
        /// Each frame moves the slice delta * (d / seconds), so the slices add up to roughly delta,
        /// and the target is kept facing the Leviathan.
        /// </summary>
        private IEnumerator SideStepOn(UnitRef t, Vector3 delta, float seconds)
        {
            var tt = 0f;
            while (tt < seconds && t.unit != null)
            {
                var d = Time.deltaTime;
                tt += d;
                BidMove(t, delta * (d / seconds));
                BidPose(t, pos, false, midP, 0.5f);
                yield return null;
            }
        }

        /// <summary>
        /// The point above the body from which turned beams are drawn.
        /// </summary>
        internal Vector3 ShieldPoint => midP + bodyUp * (1.4f * S);
        internal Vector3 TurnedTo => turnTo;
        internal bool TurnedBack => turnBack;
        public bool Evading => evading;
        public Vector3 Decoy => decoy;

        /// <summary>
        /// Records where a beam is coming from and its colour, with the time it was seen.
        /// </summary>
        public void BeamOn(Vector3 from, Color col)
        {
            beamFrom = from;
            beamCol = col;
            beamSeenAt = Time.time;
            beamSeen = true;
        }
        /// <summary>
        /// The deflect cooldown is 45% of the configured value, never under 5 seconds. A setting of
        /// 20 gives 9.
        /// </summary>
        private static float DeflectCd => Mathf.Max(5f, Plugin.LeDeflectCooldown.Value * 0.45f);

        /// <summary>
        /// Reacts to a beam warning. If the source is more than 24 * S away and no evade happened
        /// in the last 24 seconds, it evades when deflecting is on cooldown, or otherwise with a
        /// 35% chance. Otherwise, if the cooldown allows, it arms a deflect for 7 seconds.
        /// </summary>
        internal void BeamWarning(UnitRef attacker, Vector3 from)
        {
            if (!Fighting || busy || downT > 0f || armed || evading || attacker == null || attacker.unit == null) return;
            var now = Time.time;
            var turnRdy = now - lastDeflect >= DeflectCd;
            if (Hydra.Flat(from, pos) > 24f * S && now - lastEvade > 24f &&
                (!turnRdy || Random.value < 0.35f))
            {
                lastEvade = now;
                evading = true;
                decoy = pos;
                StartCoroutine(Run(BeamEvade(attacker)));
                evading = true;
                return;
            }

            if (!turnRdy) return;
            lastDeflect = now;
            turnWho = attacker;
            turnFrom = from;
            // One time in three the beam is sent back at the attacker. Otherwise it goes to a
            // random ground point 16 to 38 * S away.
            turnBack = Random.value < 1f / 3f;
            var dir = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward;
            turnTo = turnBack
                ? Aim(attacker)
                : OnGround(pos + dir * (Random.Range(16f, 38f) * S));
            turnDrift = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * (6f * S);
            turnUntil = 0f;
            armedUntil = now + 7f;
            StartCoroutine(Run(Deflect()));
            armed = true;
        }

        /// <summary>
        /// Works only while armed. Each call pushes turnUntil 0.35 seconds ahead, so a sustained
        /// beam must keep calling it to stay deflected.
        /// </summary>
        internal bool TurnBeam(UnitRef attacker, Vector3 from)
        {
            if (!armed || !Fighting) return false;
            turnFrom = from;
            turnUntil = Time.time + 0.35f;
            deflecting = true;
            return true;
        }

        /// <summary>
        /// Draws the turned beam from ShieldPoint to turnTo, with the heavier effects throttled to
        /// once every 0.05 seconds. It then applies dmg either to the attacker, when turnBack is
        /// set, or as a smash at the target point.
        /// </summary>
        internal void Turned(Color col, Color core, float width, float dmg)
        {
            var s = ShieldPoint;
            var t = turnTo;
            Fx.Line(s, t, width, Pal.A(col, 0.8f), 0.07f, true);
            Fx.Line(s, t, width * 0.4f, core, 0.07f, true);
            if (Time.time >= turnFxT)
            {
                turnFxT = Time.time + 0.05f;
                var qr = Fx.Rot(bodyUp, fwd);
                Fx.Star(s, 5f * S, core, 0.09f);
                Fx3D.Sparks(s, bodyUp, 14, 15f, core, col, 0.05f);
                Fx3D.Flash(s, col, 22f * S, 4f, 0.1f);
                Fx.Ring(s, qr, 0.3f * S, 4.5f * S, 0.22f, Pal.A(col, 0.75f), true, true);
                Fx.Ring(s - bodyUp * (0.3f * S), qr, 1f * S, 6.5f * S, 0.4f, Pal.A(core, 0.35f), true, true);
                // wave cycles through 0, 1 and 2 at 16 steps per second, selecting band 2 ± wave
                // out of five. At wave 0 both sides would land on band 2, so the loop stops after
                // one side.
                var wave = (int)(Time.time * 16f) % 3;
                for (var side = -1; side <= 1; side += 2)
                {
                    var idx = 2 + side * wave;
                    if (idx < 0 || idx >= 5) continue;
                    var tipA = bandT[idx].position + bodyUp * (0.9f * S);
                    Fx.Star(tipA, 1.8f * S, core, 0.08f);
                    Fx3D.Sparks(tipA, bodyUp + Random.insideUnitSphere * 0.6f, 4, 9f, core, col, 0.04f);
                    var nx = idx + side;
                    if (nx >= 0 && nx < 5)
                        Fx.Line(tipA, bandT[nx].position + bodyUp * (0.9f * S), 0.18f * S, Pal.A(core, 0.85f), 0.08f,
                            true);
                    if (wave == 0) break;
                }

                for (var i = 0; i < 3; i++)
                {
                    var sp = s + (Random.onUnitSphere + bodyUp).normalized * (Random.Range(2.5f, 5f) * S);
                    Fx.Line(s, sp, 0.25f * S, Pal.A(core, 0.8f), 0.1f, true);
                }

                Fx.Star(t, 3f * S, core, 0.09f);
            }

            if (dmg <= 0f) return;
            if (turnBack)
            {
                if (turnWho != null && turnWho.unit != null && !turnWho.Dead) Hurt(turnWho, dmg, Vector3.zero);
                return;
            }

            Fx.GroundCrack(OnGround(t), Vector3.up, 2.5f * S, true, false, false);
            Fx3D.Sparks(t, Vector3.up, 6, 9f, core, col, 0.05f);
            Smash(t, 3.5f * S, dmg, Vector3.up * 8f, false, null);
        }
        /// <summary>
        /// Grapple pose against a Behemoth. Both arms reach to the midpoint between chestP and the
        /// behemoth's body centre, spread 1.3 * S apart and raised by shake. The behemoth is then
        /// posed facing pos with its hands at that same point.
        /// </summary>
        private void Lock(Behemoth b, Vector3 line, float shake)
        {
            var tip = (chestP + b.BodyCenter) * 0.5f + Vector3.up * (0.4f * S);
            for (var i = 0; i < 2; i++)
            {
                armAim[i] = tip + right * ((i == 0 ? -1.3f : 1.3f) * S) + Vector3.up * (shake * 0.15f * S);
                armW[i] = 1f;
            }

            rear = 1f;
            pitchAdd = -10f + shake * 1.5f;
            twist = shake * 3f;
            crouch = 0.3f;
            headAim = NeckBase + line * (1.8f * S) + Vector3.up * (0.8f * S);
            headLook = b.BodyCenter + Vector3.up * (2f * b.Scale);
            jawWant = 0.5f;
            b.DirectPose(pos, true, tip, 0.6f, -shake * 3f);
        }
    }
}
