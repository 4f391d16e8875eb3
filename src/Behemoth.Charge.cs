/*
 * Runs a set of coroutine attack moves for the Behemoth: a charge and the moves it chains into on
 * contact (a grab-and-slam, a swing-and-hurl of its own body round the target, a tail pivot), a
 * brace against a hit with its possible answers, a two-hand swipe, a bite, and a bite-held
 * overhead slam. Each move is an IEnumerator that writes shared pose fields (armAim, armW, crouch,
 * pitchAdd, roll, headAim, jawWant and others) each frame and yields null, so whatever drives it
 * must read those fields every frame. Moves are chained by pulling a child IEnumerator with
 * MoveNext and yielding null per step, so the child runs inside the parent's own frame loop rather
 * than as a separate coroutine.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace FennoVio
{
    internal partial class Behemoth : MonoBehaviour, IKaiju
    {
        /// <summary>
        /// A 0.85 s wind-up, then a run of up to 4.8 s at the target, then a follow-up on contact
        /// or a skid if the run ends short. lastCharge is stamped at the start, so it marks the
        /// wind-up, not the contact.
        /// </summary>
        private IEnumerator Charge(UnitRef t)
        {
            lastCharge = Time.time;
            Roar(0.9f);
            float tt = 0;
            while (tt < 0.85f)
            {
                float dt = Time.deltaTime;
                tt += dt;
                // k is fed tt/0.7, so its input reaches 1 at 0.7 s and the last 0.15 s of the
                // wind-up holds the full gather pose.
                float k = Fx.SS(0, 1, tt / 0.7f);
                Face(Foot(t), 120f, dt);
                crouch = 0.8f * k;
                pitchAdd = -12f * k;
                // claws up and out: gather
                float rake = Mathf.Max(0f, Mathf.Sin(tt * 11f));
                // Only the positive half of the sine is kept, so the raking hand lifts about 1.75
                // times a second (11 rad/s) and rests low between strokes.
                armAim[1] = OnGround(pos + fwd * (3.2f * S) + right * (1.4f * S)) + Vector3.up * ((0.4f + 1.2f * rake) * S);
                armW[1] = k;
                armAim[0] = Shoulder(0) - fwd * (0.8f * S) - Vector3.up * (1.4f * S) - right * (1f * S);
                armW[0] = 0.6f * k;
                jawWant = 0.6f * k;
                eyeNarrow = k;
                // Dirt is thrown only near the top of a stroke (rake above 0.9), and then on half
                // of those frames.
                if (rake > 0.9f && Random.value < 0.5f)
                {
                    Fx3D.DustPuff(OnGround(armAim[1]) + Vector3.up * 0.3f, 1.6f * S);
                    Fx3D.Pebbles(OnGround(armAim[1]) + Vector3.up * 0.2f, -fwd + Vector3.up, 3, 6f, S);
                }
                if (Random.value < 0.4f)
                    Fx3D.DustPuff(OnGround(pos - fwd * (1.5f * S) + right * (Random.Range(-2f, 2f) * S))
                        + Vector3.up * 0.3f, 1.6f * S);
                yield return null;
            }

            chargingAt = t;
            // Ids of bystanders already hit, so each is struck at most once per run even while it
            // stays inside the sweep circle for many frames.
            HashSet<int> done = new HashSet<int>();
            float speed = 0;
            float fx = 0;
            float pump = 0;
            bool reached = false;
            heavyGait = 1f;
            tt = 0;
            while (tt < 4.8f)
            {
                float dt = Time.deltaTime;
                tt += dt;
                if (!InReach(t)) break;
                // Speed grows by (6 + 22*surge)*S per second up to a cap of 17*S; with surge at 0
                // the cap is reached after about 2.8 s.
                speed = Mathf.Min(17f * S, speed + (6f + 22f * surge) * S * dt);
                Vector3 to = Foot(t) - pos; to.y = 0;
                // Stop distance from the target's foot: 4.2*S plus 4.5*S for a Titan (8.7*S in
                // all), otherwise plus 0.3 of its FoeSize.
                float stop = 4.2f * S + (Titan(t) ? 4.5f * S : 0.3f * FoeSize(t));
                float d = to.magnitude - stop;
                // Contact is the only way reached becomes true; a lost target, the 4.8 s timeout
                // or blocked ground all lead to the skid-back below.
                if (d < 0) { reached = true; break; }
                // Heading turns at most 55 degrees a second, so a target moving sideways is
                // followed with lag rather than snapped to.
                yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, 55f * dt);
                Vector3 fw = Quaternion.Euler(0, yaw, 0) * Vector3.forward;
                // The step scales speed by 0.6 + 0.7*surge, so the stored speed is not the ground
                // speed: at surge 0 the body covers 0.6 of it.
                Vector3 next = pos + fw * (speed * (0.6f + 0.7f * surge) * dt);
                // Ground is probed 3*S beyond the step, so the run stops before the body reaches
                // unstandable ground; only x and z move.
                if (!CanStand(next + fw * (3f * S))) break;
                pos = new Vector3(next.x, pos.y, next.z);
                stride = fw * (2.1f * S);
                curSpeed = speed;
                pitchAdd = -14f - 8f * surge + 6f * riseNow;
                crouch = 0.4f + 0.3f * surge;
                roll = -swayNow * 9f;
                tailLift = -0.25f + 0.35f * riseNow;
                // run is fed 1 - d/(16*S): 0 when the remaining gap is 16*S, 1 at the stop
                // distance; it blends jaw and arms toward the impact pose as the gap closes.
                float run = Fx.SS(0, 1, 1f - d / (16f * S));
                jawWant = Mathf.Lerp(0.45f + 0.3f * surge, 1f, run);
                // The pump phase speeds up with speed: at 10*S it gains 2.4 + 2.5 = 4.9 radians a
                // second.
                pump += dt * (2.4f + speed / S * 0.25f);
                for (int i = 0; i < 2; i++)
                {
                    float sd = i == 0 ? -1f : 1f;
                    // The second arm is offset by pi, so the two arms swing in opposition.
                    float ph = Mathf.Sin(pump + (i == 0 ? 0f : Mathf.PI));
                    Vector3 low = Shoulder(i) + fw * (ph * 1.6f * S) - Vector3.up * ((1.7f - 0.5f * ph) * S) + right * (sd * 0.7f * S);
                    Vector3 high = Shoulder(i) + fw * (3.9f * S) + right * (sd * 1.4f * S) + Vector3.up * (0.3f * S);
                    armAim[i] = Vector3.Lerp(low, high, run);
                    armW[i] = Mathf.Lerp(0.75f, 1f, run);
                }
                if (run > 0.5f) headVel += Vector3.down * (2f * S * dt); // head dips while running
                // Streaks are emitted on a 0.03 s timer, at most once per frame however low the
                // frame rate.
                fx -= dt;
                if (fx <= 0f)
                {
                    fx = 0.03f;
                    for (int j = 0; j < 3; j++)
                    {
                        Vector3 a = chest + Random.insideUnitSphere * (3f * S) + fw * (2f * S);
                        // Streak length scales with speed and reaches its full 5 to 10*S at a
                        // speed of 10*S; at 5*S they are half as long.
                        Fx.Line(a, a - fw * (Random.Range(5f, 10f) * S * Mathf.Clamp01(speed / (10f * S))),
                            0.1f * S, Pal.A(Color.white, 0.5f), 0.12f, true);
                    }
                    for (int i = 0; i < 2; i++)
                        Fx.Line(EyePoint(i), EyePoint(i) - fw * (3.5f * S), 0.09f * S, Pal.A(BePal.Eye, 0.8f), 0.16f, true);
                    Fx3D.DustPuff(OnGround(pos - fw * (2f * S) + right * (Random.Range(-2f, 2f) * S)) + Vector3.up * 0.3f, 2.4f * S);
                    if (run > 0.3f)
                        for (int i = 0; i < 2; i++)
                            Fx.Line(handPos[i], handPos[i] - fw * (3f * S), 0.25f * S, Pal.A(Color.white, 0.4f), 0.1f, true);
                    if (Random.value < 0.3f) Fx.Ring(chest + fw * (3f * S), Fx.Rot(fw, Vector3.up), 1f * S, 5f * S, 0.2f, Pal.A(Color.white, 0.35f), true, true);
                    ScreenFx.Shake(0.35f, 0.1f);
                }
                Vector3 cen = pos + fw * (2.5f * S);
                // Bystanders near a point 2.5*S ahead are run over; null units, the target itself,
                // Titans and already-hit ids are skipped.
                for (int i = 0; i < foes.Count; i++)
                {
                    UnitRef f = foes[i];
                    if (f.unit == null || f == t || Titan(f) || done.Contains(f.id)) continue;
                    // The hit radius grows with the foe: 3.8*S plus 0.4 of its FoeSize.
                    if (Flat(f.Center, cen) > 3.8f * S + 0.4f * FoeSize(f)) continue;
                    done.Add(f.id);
                    // no grab: it runs through them, leaving them flung well past where they stood
                    float such = Vector3.Dot(f.Center - pos, right) >= 0f ? 1f : -1f;
                    // The side sign comes from which side of the body the foe stands on, so a foe
                    // on the right is flung further right as well as forward and up.
                    Hurt(f, 240f, fw * 14f + right * (such * 12f) + Vector3.up * 10f);
                    Crater.Track(f, FoeSize(f));
                    Fx.Star(f.Center, 1.5f * S, Color.white, 0.1f);
                    // The thump is throttled to one per 0.06 s, so several foes hit together give
                    // one sound.
                    if (Time.time - lastThud > 0.06f)
                    {
                        lastThud = Time.time;
                        Sfx.Play(Sfx.Thump, f.Center, 0.9f, 0.7f);
                    }
                }
                yield return null;
            }
            stride = Vector3.zero;
            eyeNarrow = 0;
            heavyGait = 0;
            roll = 0;
            tailLift = 0;

            // Skid when the run ended without contact, or when contact was made but the target has
            // since left reach; its length is 0.4 of the final speed, capped at 7*S.
            if (!reached || !InReach(t))
            {
                IEnumerator skid = SkidBack(fwd, Mathf.Min(7f * S, speed * 0.4f), 0.6f);
                while (skid.MoveNext()) yield return null;
                yield break;
            }

            // collision, not a swing: the bites are what kill, this is spacing and follow-through
            Vector3 col = Vector3.Lerp(HandMid(), Aim(t), 0.5f);
            Fx.Clash(col, fwd, true);
            BeImpact(col, Element.Steel, 1.3f, true);
            ScreenFx.Shake(1.4f, 0.4f);
            ScreenFx.Hitstop(0.08f, 0.05f);
            sagVel -= 2f * S;

            // With the tail ready it pivots on 35% of contacts, and always when BothArms is false.
            if (TailReady)
            {
                if (Random.value < 0.35f || !BothArms)
                {
                    IEnumerator pivot = TailPivot(t, speed);
                    while (pivot.MoveNext()) yield return null;
                    yield break;
                }
            }

            // A grab is tried with probability Odds(t) only when both arms are available;
            // otherwise, or when that roll fails, Thrown runs.
            if (BothArms && Random.value < Odds(t))
            {
                IEnumerator follow = GrabSlam(t);
                while (follow.MoveNext()) yield return null;
            }
            else
            {
                IEnumerator follow = Thrown(t);
                while (follow.MoveNext()) yield return null;
            }
        }

        /// <summary>
        /// Closes in for up to 0.3 s, checks that the hands landed, then lifts the target, holds
        /// it, and drives it into the ground 3.6*S ahead, also hitting those within 9*S of the
        /// impact point.
        /// </summary>
        private IEnumerator GrabSlam(UnitRef t)
        {
            // step to point blank, fold in, hammer down
            float tt = 0;
            while (tt < 0.3f)
            {
                float dt = Time.deltaTime;
                tt += dt;
                if (!InReach(t)) yield break;
                Vector3 at = Aim(t);
                Vector3 mid = (Shoulder(0) + Shoulder(1)) * 0.5f;
                Vector3 in_ = at - mid;
                armAim[0] = at - right * (0.9f * S); armAim[1] = at + right * (0.9f * S);
                armW[0] = 1; armW[1] = 1;
                pitchAdd = -8f;
                in_.y = 0;
                // Only the horizontal gap from the shoulder midpoint is closed, down to 2.4*S, at
                // up to 12*S per second; the Min keeps the last step from overshooting.
                if (in_.magnitude > 2.4f * S)
                {
                    Vector3 step = pos + in_.normalized * Mathf.Min(12f * S * dt, in_.magnitude - 2.4f * S);
                    if (CanStand(step))
                        pos = new Vector3(step.x, pos.y, step.z);
                }
                Face(Foot(t), 200f, dt);
                // The approach ends early once the midpoint of the hands is within 1.2*S of the
                // aim point.
                if ((HandMid() - at).magnitude < 1.2f * S) break;
                yield return null;
            }
            // The grab fails if the hands end more than 2.4*S (5*S for a Titan) from the aim
            // point; because of the short-circuit, Take is called only when that distance check
            // passes.
            if ((HandMid() - Aim(t)).magnitude > (Titan(t) ? 5f : 2.4f) * S || !Take(t))
            {
                armW[0] = 0; armW[1] = 0;
                IEnumerator miss = Wait(0.4f);
                while (miss.MoveNext()) yield return null;
                yield break;
            }

            Vector3 from = HandMid(), p = from, hi = from;
            Sfx.Play(Sfx.Thump, from, 1f, 0.7f);
            Fx.Clash(from, fwd, true);
            tt = 0;
            while (tt < 0.45f)
            {
                tt += Time.deltaTime;
                // hi is recomputed from chest every frame, so the lift target follows the body as
                // it rises and pitches back.
                float k = Fx.Out(tt / 0.45f);
                hi = chest + Vector3.up * (4.6f * S) + fwd * (2.2f * S);
                p = Vector3.Lerp(from, hi, k);
                armAim[0] = p - right * (0.9f * S); armAim[1] = p + right * (0.9f * S);
                armW[0] = 1; armW[1] = 1;
                // Keep is given the hand midpoint and a value that ramps from 0 to 40 with the
                // lift.
                Keep(HandMid(), 40f * k); // hands cupped around them
                pitchAdd = 12f * k;
                crouch = -0.3f * k;
                yield return null;
            }
            BeImpact(p, Element.Steel, 1.3f, true);
            ScreenFx.Hitstop(0.14f, 0.05f);
            Fx.Star(p, 5f * S, Color.white, 0.12f);
            Roar(0.6f);

            tt = 0;
            // A 0.16 s hold at the top between the hitstop and the slam.
            while (tt < 0.16f) { tt += Time.deltaTime; Keep(HandMid(), 40f); yield return null; }

            Vector3 gp = OnGround(pos + fwd * (3.6f * S));
            Vector3 prev = p;
            tt = 0;
            // The slam lasts 0.13 s, eased by k*k, so the hands start slowly and are fastest at
            // impact.
            while (tt < 0.13f)
            {
                tt += Time.deltaTime;
                float k = Mathf.Clamp01(tt / 0.13f);
                p = Vector3.Lerp(hi, gp + Vector3.up * (1.2f * S), k * k);
                armAim[0] = p - right * (0.9f * S); armAim[1] = p + right * (0.9f * S);
                Keep(HandMid(), 40f + 50f * k);
                pitchAdd = Mathf.Lerp(12f, -22f, k);
                Fx.Line(prev, p, 1.2f * S, Pal.A(Color.white, 0.5f), 0.2f, true);
                prev = p;
                yield return null;
            }
            Loose(t, Vector3.down * 30f + fwd * 4f, true);
            // Damage is 16% of the target's MaxHealth plus 450: a 2000-health target takes 770.
            float drop = 0.16f * t.MaxHealth + 450f;
            Hurt(t, drop, Vector3.down * 20f);
            SlamFx(gp, 1.4f, true);
            List<UnitRef> sq = Gather(gp, 9f * S);
            for (int i = 0; i < sq.Count; i++)
            {
                UnitRef o = sq[i];
                if (o == t || Titan(o)) continue;
                Vector3 away = o.Center - gp; away.y = 0;
                // Splash falls off linearly from full at the impact point to half at 9*S; a foe
                // 4.5*S away takes 240 * 0.75 = 180.
                float fall = 1f - 0.5f * Mathf.Clamp01(away.magnitude / (9f * S));
                // A foe on the impact point has no horizontal direction, so fwd is used instead of
                // normalizing a near-zero vector.
                Hurt(o, 240f * fall, ((away.sqrMagnitude > 1e-4f ? away.normalized : fwd) * 16f + Vector3.up * 14f) * fall);
                Crater.Track(o, FoeSize(o));
            }
            armW[0] = 0; armW[1] = 0;
            crouch = 0.9f;
            IEnumerator recover = Wait(0.7f);
            while (recover.MoveNext()) yield return null;
        }

        /// <summary>
        /// Moves the Behemoth's own position in an arc round the target's foot, then sends it off
        /// along the tangent and ends in Down.
        /// </summary>
        private IEnumerator Thrown(UnitRef t)
        {
            // swung round the foe off its feet, flung away and brought down hard
            Vector3 targ = Foot(t);
            Vector3 off = pos - targ; off.y = 0;
            // The orbit radius starts at the current horizontal distance, but no less than 3*S.
            float r0 = Mathf.Max(3f * S, off.magnitude);
            // a0 is measured with Atan2(z, x), matching the (cos, sin) order used to place the
            // body on the circle.
            float a0 = Mathf.Atan2(off.z, off.x);
            float sgn = Random.value < 0.5f ? 1f : -1f;
            Fx.Clash(chest + fwd * (2f * S), -fwd, true);
            Roar(0.6f);
            float tt = 0;
            // altRate is set to 40 for the flight and set back to 2 at the landing.
            altRate = 40f;
            while (tt < 0.65f)
            {
                float dt = Time.deltaTime;
                tt += dt;
                float k = Mathf.Clamp01(tt / 0.65f);
                // swung round it in a widening circle, rising as it goes
                float a = a0 + sgn * k * k * 5.2f;
                // The angle grows as k squared up to 5.2 radians, about 300 degrees, so the swing
                // speeds up, while the radius widens by 40%.
                Vector3 c = targ + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (r0 * (1f + 0.4f * k));
                pos = new Vector3(c.x, pos.y, c.z);
                // Height is (sin(k*pi)*0.8 + k) * 1.4*S: 0 at the start, 1.82*S midway, 1.4*S at
                // the end, which becomes h0.
                alt = (Mathf.Sin(k * Mathf.PI) * 0.8f + k) * 1.4f * S;
                altWant = alt;
                roll = sgn * 35f * k;
                pitchAdd = -20f * k;
                Face(targ, 900f, dt);
                if (Random.value < 0.6f)
                    Fx3D.DustPuff(OnGround(pos) + Vector3.up * 0.3f, 2f * S);
                yield return null;
            }
            // the hurl
            float end = a0 + sgn * 5.2f;
            // (-sin a, cos a) is the derivative of (cos a, sin a); times sgn it points the way the
            // body was moving at the end angle, so the hurl carries on along the swing.
            Vector3 dir = new Vector3(-Mathf.Sin(end), 0, Mathf.Cos(end)) * sgn;
            float h0 = alt;
            Sfx.Play(Sfx.Whoosh, chest, 1f, 0.4f);
            tt = 0;
            while (tt < 0.55f)
            {
                float dt = Time.deltaTime;
                tt += dt;
                float k = Mathf.Clamp01(tt / 0.55f);
                // 24*S per second for 0.55 s, up to 13.2*S; a step onto unstandable ground is
                // skipped for that frame only.
                Vector3 step = pos + dir * (24f * S * dt);
                if (CanStand(step)) pos = new Vector3(step.x, pos.y, step.z);
                // Height falls linearly from h0 to 0 while an arc adds up to 2.2*S at the
                // midpoint.
                alt = h0 * (1 - k) + Mathf.Sin(k * Mathf.PI) * 2.2f * S;
                altWant = alt;
                roll = sgn * (35f + 50f * k);
                pitchAdd = -30f;
                Fx.Line(chest, chest - dir * (6f * S), 0.5f * S, Pal.A(Color.white, 0.35f), 0.15f, true);
                yield return null;
            }
            alt = 0;
            altWant = 0;
            altRate = 2f;
            // The landing calls Spend with 6% of maxHp, and lastDown is stamped before Down runs.
            Spend(0.06f * maxHp);
            SlamFx(OnGround(pos), 1.1f, true);
            lastDown = Time.time;
            IEnumerator down = Down(dir, 16f, 2.6f, true);
            while (down.MoveNext()) yield return null;
        }

        /// <summary>
        /// Spins 250 degrees at 560 degrees a second, about 0.45 s, while the charge momentum
        /// slides the body on along its old facing; the tail can strike the target once, and
        /// TailHits sweeps others.
        /// </summary>
        private IEnumerator TailPivot(UnitRef t, float speed)
        {
            // spins on the spot, the tail sweeping round while the carried momentum bleeds off
            lastTail = Time.time;
            float sign = Random.value < 0.5f ? 1f : -1f;
            float y0 = yaw;
            float spun = 0;
            // The slide starts at 60% of the charge speed and loses 20*S per second; from the 17*S
            // cap that is 10.2*S, which takes about 0.51 s to drain, slightly longer than the
            // spin.
            float slide = speed * 0.6f;
            float puff = 0f;
            // carry is taken before yaw changes, so the slide stays on the charge line while the
            // body turns.
            Vector3 carry = fwd;
            HashSet<int> done = new HashSet<int>();
            bool struck = false;
            Sfx.Play(Sfx.Whoosh, pos, 1f, 0.4f);
            while (spun < 250f)
            {
                float dt = Time.deltaTime;
                spun += 560f * dt;
                yaw = y0 + sign * spun;
                tailStretch = 1.6f;
                crouch = 0.5f;
                roll = -sign * 8f;
                slide = Mathf.MoveTowards(slide, 0f, 20f * S * dt); // the mass keeps going and loses it
                Vector3 pushTo = pos + carry * (slide * dt);
                // When the probe 2*S beyond the slide is blocked, the body stays put for that
                // frame, but slide still decays.
                if (CanStand(pushTo + carry * (2f * S)))
                {
                    SlideFeet(new Vector3(pushTo.x - pos.x, 0f, pushTo.z - pos.z));
                    pos = new Vector3(pushTo.x, pos.y, pushTo.z);
                }
                // The target check below waits for 90 degrees of turn so the tail has swung out;
                // struck stops a second hit.
                TailHits(done, sign, 320f, false);
                // if it pivots at the target, the tail connects
                if (!struck && InReach(t) && spun > 90f)
                {
                    Vector3 f = Foot(t);
                    // Tail points from index 4 onward are tested; the reach adds 4*S for a Titan,
                    // otherwise 1.6*S plus 0.4 of its FoeSize.
                    for (int i = 4; i < TlN; i++)
                        if (Flat(tailPts[i], f) <= tailRad[i] + (Titan(t) ? 4f * S : 1.6f * S + 0.4f * FoeSize(t)))
                        {
                            struck = true;
                            Vector3 away = f - pos; away.y = 0;
                            away = away.sqrMagnitude > 1e-4f ? away.normalized : fwd;
                            Vector3 fl = new Vector3(tailPts[i].x, Aim(t).y, tailPts[i].z);
                            TailImpact(fl, away);
                            // 7% of MaxHealth plus 420: a 2000-health target takes 560.
                            Hurt(t, 0.07f * t.MaxHealth + 420f, away * 18f + Vector3.up * 12f);
                            // Big targets are launched and skip crater tracking; either way the
                            // break only leaves the point loop.
                            if (Big(t))
                            {
                                Launch(t, away, 1.2f);
                                break;
                            }
                            Crater.Track(t, FoeSize(t));
                            break;
                        }
                }
                puff -= dt;
                if (puff <= 0f)
                {
                    puff = 0.04f;
                    Fx3D.DustPuff(OnGround(tailPts[TlN - 1]) + Vector3.up * 0.3f, 1.8f * S);
                    Fx.Blast(tailPts[TlN - 2], 3.5f * S, 10f);
                }
                yield return null;
            }
            // Wraps yaw into [-180, 180) after adding up to 250 degrees of spin.
            yaw = Mathf.Repeat(yaw + 180f, 360f) - 180f;
            float tt = 0;
            while (tt < 0.45f)
            {
                tt += Time.deltaTime;
                float k = Mathf.Clamp01(tt / 0.45f);
                tailStretch = Mathf.Lerp(1.6f, 1f, k);
                crouch = 0.5f * (1 - k);
                roll = -sign * 8f * (1 - k);
                yield return null;
            }
            tailStretch = 1f;
            roll = 0;
        }

        /// <summary>
        /// Reacts to a hit of size full: pushed back along the line from the attacker, collapsing
        /// on a heavy hit, otherwise perhaps answering with the tail or both hands.
        /// </summary>
        private IEnumerator Brace(UnitRef attacker, float full, bool close)
        {
            Vector3 away = pos - Foot(attacker); away.y = 0;
            // If the attacker stands on the body's own position, the push goes straight back.
            away = away.sqrMagnitude > 1e-4f ? away.normalized : -fwd;
            // Skid scales with the share of maxHp taken: a hit of 5% of maxHp gives 5.5*S, clamped
            // to 1.5*S to 16*S.
            float skid = Mathf.Clamp(full / maxHp * 110f, 1.5f, 16f) * S;
            // Hits above 12% of maxHp end in a collapse; such a hit always skids at least 13.2*S.
            bool collapse = full > 0.12f * maxHp;
            Vector3 snout = headPos + headDir * (1.3f * S);
            Fx.Clash(snout, -away, true);
            Fx.Ring(snout, Fx.Rot(-away, Vector3.up), 0.5f * S, 5f * S, 0.25f, Pal.A(Color.white, 0.7f), true, true);
            ScreenFx.Shake(0.5f + full / maxHp * 6f, 0.3f);
            float t = 0;
            float moved = 0;
            float cut = 0f;
            while (t < 0.55f)
            {
                float dt = Time.deltaTime;
                t += dt;
                // The guard rises over the first 0.12 s of the 0.55 s brace.
                float k = Mathf.Clamp01(t / 0.12f);
                // away points from the attacker to the body, so pos - away*10 lies toward the
                // attacker.
                Face(pos - away * 10f, 300f, dt);
                Vector3 axis = headPos + headDir * (1.2f * S) - Vector3.up * (0.2f * S);
                armAim[0] = axis - right * (0.5f * S) + Vector3.up * (0.3f * S);
                armAim[1] = axis + right * (0.5f * S);
                armW[0] = k; armW[1] = k;
                crouch = 0.5f * k;
                pitchAdd = -6f * k;
                headBusy = true;
                headAim = NeckBase + Vector3.up * (1.1f * S) + fwd * (0.9f * S);
                headLook = headAim + fwd * 5f - Vector3.up;
                // Each frame applies the eased target distance minus what was already applied, so
                // the steps add up to skid times the eased value of the final time whatever the
                // frame rate; moved advances on blocked frames too, so blocked distance is not
                // made up later.
                float stepH = skid * Fx.Out(t / 0.55f) - moved;
                moved += stepH;
                Vector3 slide = pos + away * stepH;
                if (CanStand(slide + away * (2f * S)))
                {
                    SlideFeet(new Vector3(slide.x - pos.x, 0f, slide.z - pos.z));
                    pos = new Vector3(slide.x, pos.y, slide.z);
                }
                // the ground cracks under the feet as it is pushed back
                cut += stepH;
                // Cracks and pebbles are laid under both feet every 1.5*S of push.
                if (cut > 1.5f * S)
                {
                    cut = 0f;
                    for (int i = 0; i < 2; i++)
                    {
                        Vector3 pf = OnGround(feet[i].cur);
                        Fx.GroundCrack(pf, Vector3.up, 1.6f * S, false, false, false);
                        Fx3D.Pebbles(pf + Vector3.up * 0.1f, -away, 3, 6f, S);
                    }
                }
                if (Random.value < 0.7f) Fx3D.DustPuff(OnGround(pos - away * (1.2f * S) + right * (Random.Range(-1.5f, 1.5f) * S)) + Vector3.up * 0.3f, 1.8f * S);
                yield return null;
            }
            headBusy = false;
            // On a collapse the arms drop, lastDown is stamped and recent is zeroed before Down
            // runs, and neither answer below is tried.
            if (collapse)
            {
                armW[0] = 0; armW[1] = 0;
                lastDown = Time.time;
                recent = 0;
                IEnumerator down = Down(away, 9f, 3f, false);
                while (down.MoveNext()) yield return null;
                yield break;
            }

            // may answer with the tail
            if (TailReady && InReach(attacker))
            {
                // A tail answer needs the attacker within 20*S (Titan) or 15*S, 6 s since
                // lastRetaliate, and a 55% roll; it is tried before the hands.
                float appeal = (Titan(attacker) ? 20f : 15f) * S;
                if (Flat(Foot(attacker), pos) < appeal && Time.time - lastRetaliate > 6f && Random.value < 0.55f)
                {
                    IEnumerator tail = RetaliateTail(attacker);
                    while (tail.MoveNext()) yield return null;
                    yield break;
                }
            }
            // at close range, answers with both hands
            if (close && BothArms && InReach(attacker))
            {
                // Hands answer only if the hit was close, both arms are there and the attacker is
                // within 13*S (Titan) or 9*S, on a 55% roll.
                float appeal = (Titan(attacker) ? 13f : 9f) * S;
                if (Flat(Foot(attacker), pos) < appeal && Random.value < 0.55f)
                {
                    IEnumerator swipe = TwinSwipe(attacker);
                    while (swipe.MoveNext()) yield return null;
                    yield break;
                }
            }

            // otherwise it lowers its guard
            t = 0;
            // With neither answer taken, the guard fades linearly over 0.25 s.
            while (t < 0.25f) { t += Time.deltaTime; armW[0] = 1 - t / 0.25f; armW[1] = armW[0]; yield return null; }
        }

        /// <summary>
        /// Steps in to arm's length, then swipes with arm 0 and arm 1 in turn and pauses 0.3 s.
        /// </summary>
        private IEnumerator TwinSwipe(UnitRef t)
        {
            Roar(0.6f);
            eyeNarrow = 1f;
            // close to long arm reach first — at point blank the hands are already inside it
            float tt = 0;
            Vector3 to = Foot(t) - pos; to.y = 0;
            // Only the gap beyond 7*S (Titan) or 4.5*S is closed; at 0 the step phase only turns
            // the body.
            float gap = Mathf.Max(0f, to.magnitude - (Titan(t) ? 7f : 4.5f) * S);
            Vector3 dir = to.sqrMagnitude > 1e-4f ? to.normalized : fwd;
            Vector3 start = pos;
            while (tt < 0.22f)
            {
                float dt = Time.deltaTime;
                tt += dt;
                // Position is taken from the fixed start along the eased curve, so a blocked frame
                // is skipped while later frames can still land on it.
                Vector3 c = start + dir * (gap * Fx.Out(tt / 0.22f));
                if (CanStand(c)) pos = new Vector3(c.x, pos.y, c.z);
                Face(Foot(t), 400f, dt);
                yield return null;
            }
            IEnumerator step = Swipe(0, t, 200f, 1.5f);
            while (step.MoveNext()) yield return null;
            step = Swipe(1, t, 200f, 1.5f);
            while (step.MoveNext()) yield return null;
            eyeNarrow = 0;
            step = Wait(0.3f);
            while (step.MoveNext()) yield return null;
        }

        /// <summary>
        /// Rears for 0.35 s with the jaws opening, lunges at where the target stood, then either is
        /// knocked off or holds and chains into Overhead or Haul.
        /// </summary>
        private IEnumerator Bite(UnitRef t)
        {
            // head rears, then snaps down and the jaws close
            lastBite = Time.time;
            float tt = 0;
            headBusy = true;
            while (tt < 0.35f)
            {
                float dt = Time.deltaTime;
                tt += dt;
                float k = Mathf.Clamp01(tt / 0.35f);
                Face(Foot(t), 200f, dt);
                headAim = NeckBase + Vector3.up * (2.2f * S) - fwd * (0.4f * S);
                headLook = Aim(t);
                jawWant = k;
                pitchAdd = 6f * k;
                yield return null;
            }
            if (!InReach(t)) yield break;
            // at is captured once, so the lunge drives at where the target stood, not where it
            // moves to.
            Vector3 at = Aim(t);
            // lunge: the head drives at where the target stood
            tt = 0;
            while (tt < 0.14f)
            {
                tt += Time.deltaTime;
                headAim = BiteReach(at);
                headLook = at + (at - NeckBase);
                pitchAdd = -16f;
                crouch = 0.3f;
                yield return null;
            }
            jawWant = 0;
            jaw = 0.15f;
            Vector3 mouth = Mouth();
            // After the lunge, a target more than 9.5*S (13*S for a Titan) away horizontally
            // counts as a miss.
            if (Flat(Foot(t), pos) > (Titan(t) ? 13f : 9.5f) * S)
            {
                IEnumerator wait = Wait(0.35f);
                while (wait.MoveNext()) yield return null;
                yield break;
            }
            BiteAudio(mouth);
            Fx.Star(mouth, 2.4f * S, Color.white, 0.1f);
            Fx3D.Sparks(mouth, Vector3.up, 12, 9f, BePal.Horn, BePal.Mouth, 0.06f);
            ScreenFx.Shake(0.7f, 0.2f);
            // 220 plus 4% of MaxHealth: a 2000-health target takes 300.
            Hurt(t, 220f + 0.04f * t.MaxHealth, Vector3.zero);
            if (!InReach(t)) yield break;
            // A hold happens with probability Odds(t) and only if Take succeeds; Take is not
            // called when the roll fails.
            if (Random.value >= Odds(t) || !Take(t))
            {
                // no hold: it is knocked back off its target
                Vector3 away = pos - Foot(t); away.y = 0;
                away = away.sqrMagnitude > 1e-4f ? away.normalized : -fwd;
                Fx.Clash(mouth, away, true);
                BeImpact(mouth, Element.Steel, 1.1f, true);
                Spend(0.03f * maxHp);
                headVel += away * (8f * S) + Vector3.up * (4f * S);
                headBusy = false;
                jawWant = 0.7f;
                // Titans get no push; the Behemoth skids back either way.
                if (!Titan(t)) t.Push(-away * 9f + Vector3.up * 3f);
                IEnumerator skid = SkidBack(away, 4.5f * S, 0.45f);
                while (skid.MoveNext()) yield return null;
                yield break;
            }
            // holding it: slam it overhead or haul it
            jawWant = 0.3f;
            // 45% Overhead, otherwise Haul.
            if (Random.value < 0.45f)
            {
                IEnumerator follow = Overhead(t);
                while (follow.MoveNext()) yield return null;
            }
            else
            {
                IEnumerator follow = Haul(t);
                while (follow.MoveNext()) yield return null;
            }
        }

        // never yanks the head through the back of the spine to close the last foot of distance
        private Vector3 BiteReach(Vector3 at)
        {
            // Clamps the point to a sphere of radius 2.6*S around NeckBase: a point 5.2*S away
            // comes back halfway, 2.6*S out; a point inside is returned as is, so d is never zero
            // at the division.
            Vector3 baseP = NeckBase;
            Vector3 o = at - baseP;
            float d = o.magnitude;
            if (d <= 2.6f * S) return at;
            return baseP + o * (2.6f * S / d);
        }

        /// <summary>
        /// Lifts the held target with the mouth up to 4.2*S above NeckBase over 0.5 s, slams it
        /// 4.5*S ahead in 0.13 s, releases it, and ends with a stomp on the same spot.
        /// </summary>
        private IEnumerator Overhead(UnitRef t)
        {
            // teeth hold, head whips up and back, then slams it down in front
            Vector3 from = Mouth();
            Vector3 hi = from;
            Vector3 p = from;
            float lt = 0;
            while (lt < 0.5f)
            {
                lt += Time.deltaTime;
                float k = Fx.Out(lt / 0.5f);
                hi = NeckBase + Vector3.up * (4.2f * S) - fwd * (0.5f * S);
                p = Vector3.Lerp(from, hi, k);
                // The head is steered through BiteReach, so it stays within neck reach while the
                // held point rises higher.
                headAim = Vector3.Lerp(BiteReach(from), NeckBase + Vector3.up * (2.6f * S) - fwd * (0.3f * S), k);
                headLook = headAim + Vector3.up * 5f + fwd;
                pitchAdd = 14f * k;
                Keep(Mouth(), 30f * k);
                armAim[0] = Mouth() - right * S;
                armAim[1] = Mouth() + right * S;
                armW[0] = k; armW[1] = k;
                yield return null;
            }
            BeImpact(p, Element.Steel, 1.2f, true);
            ScreenFx.Hitstop(0.1f, 0.05f);
            Vector3 gp = OnGround(pos + fwd * (4.5f * S));
            Vector3 prev = p;
            lt = 0;
            while (lt < 0.13f)
            {
                lt += Time.deltaTime;
                float k = Mathf.Clamp01(lt / 0.13f);
                // k*k easing: slow start, fastest at impact; the end point is S above the ground.
                p = Vector3.Lerp(hi, gp + Vector3.up * S, k * k);
                Keep(Mouth(), 30f + 60f * k);
                headAim = BiteReach(p);
                headLook = p;
                pitchAdd = Mathf.Lerp(14f, -24f, k);
                Fx.Line(prev, p, 1.1f * S, Pal.A(Color.white, 0.5f), 0.2f, true);
                prev = p;
                yield return null;
            }
            Loose(t, Vector3.down * 28f, true);
            // 10% of MaxHealth plus 320 on impact, and the stomp is given 8% plus 380; a
            // 2000-health target takes 520, then 540.
            Hurt(t, 0.1f * t.MaxHealth + 320f, Vector3.down * 20f);
            SlamFx(gp, 1.1f, true);
            headBusy = false;
            jawWant = 0;
            armW[0] = 0; armW[1] = 0;
            pitchAdd = 0;
            IEnumerator stomp = StompMove(gp, 1, 0.34f, 1.25f, 0f, 220f, true, t, 0.08f * t.MaxHealth + 380f);
            while (stomp.MoveNext()) yield return null;
        }
    }
}
