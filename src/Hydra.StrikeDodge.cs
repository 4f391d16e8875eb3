/*
 * Drives the creature's close-range attacks and evasions as frame-by-frame coroutines: a single
 * head's lunge and bite, a head that dodges a slam and then counters with a strike or a
 * grab-and-throw, a wing slam along a swept line, a stagger backwards, and a sideways barrel-roll
 * dodge. Each coroutine writes per-head targets (pos, aim, look, jawWant, vel) or whole-body pose
 * fields (twist, pitchAdd, roll, crouch, wingStrike, wingAim, pos, alt) every frame and yields
 * once per frame. Evade runs Wait and HeadStrike inline by stepping their enumerators itself.
 * DodgeRoll marks the heads it drives as busy and frees them again in its finally block.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Hydra : MonoBehaviour, IKaiju
    {
        // One head lunges at a foe: wind up, dash in, bite, then settle.
        private IEnumerator HeadStrike(HyHead H, UnitRef t, float c)
        {
            // A c of 1.25 or more counts as heavy; heavy adds the opening eye flash here and the
            // shake on a hit during recoil.
            bool heavy = c >= 1.25f;
            Vector3 at = AimAt(t);
            Vector3 toward = at - H.basePos; toward.y = 0f;
            toward = toward.sqrMagnitude > 1e-4f ? toward.normalized : fwd;
            // For head indices 0, 1 and 2 this gives -1, 0 and +1, which spreads the three heads
            // sideways during the wind-up.
            float lat = H.index - 1f;
            float tt = 0;
            // Larger c means a longer wind-up: c = 1 gives 0.36 s, and c = 1.6 (the value Evade
            // passes) gives 0.48 s.
            float wind = 0.16f + 0.2f * c;
            if (heavy) Fx.Star(H.pos + H.dir * (0.7f * S), 1.4f * S, HyPal.Eye, 0.12f);
            while (tt < wind)
            {
                tt += Time.deltaTime;
                // Checked every frame of the wind-up, so the strike stops before the lunge if the
                // target's unit is gone or it has died.
                if (!t.unit || t.Dead) yield break;
                float b = Fx.SS(0, 1, tt / wind);
                at = AimAt(t);
                // The head rises and draws back against the lunge direction as b grows. With c = 1
                // it rises to 4.6*S and pulls back 2*S at full wind-up.
                H.aim = H.basePos + Vector3.up * ((3.6f + 1 * c) * S) - toward * ((0.6f + 1.4f * c) * S * b) + right * (lat * 1.2f * S);
                H.look = at;
                H.jawWant = (0.3f + 0.4f * c) * b;
                yield return null;
            }
            Vector3 from = H.pos, goal = at;
            Vector3 a = goal - H.basePos;
            Vector3 prev = from;
            // Keeps the bite target within 5.9*S of the head's base, so the lunge never goes past
            // that reach even when the foe is farther off.
            if (a.magnitude > 5.9f * S) goal = H.basePos + a.normalized * (5.9f * S);
            Sfx.Play(Sfx.Whoosh, H.pos, 0.4f + 0.3f * c, 1.3f - 0.4f * c);
            // The dash takes 0.09 + 0.03c seconds, e.g. 0.12 s at c = 1. Each frame adds a trail
            // segment from the previous head position.
            float go = 0.09f + 0.03f * c; tt = 0;
            while (tt < go)
            {
                tt += Time.deltaTime;
                float d = Fx.Out(tt / go);
                H.pos = Vector3.Lerp(from, goal, d);
                H.vel = Vector3.zero; H.aim = goal; H.look = goal + (goal - from);
                H.jawWant = 1f;
                Fx.Line(prev, H.pos, (0.25f + 0.25f * c) * S, Pal.A(Color.white, 0.35f + 0.25f * c), 0.12f, true);
                prev = H.pos;
                yield return null;
            }
            H.jawWant = 0f;
            // The hit is tested once, after the lunge ends, against the foe's current aim point.
            // The radius is 4*S for titanic foes, otherwise 1.6*S + 0.3*SizeOf; with S = 1 and
            // size 2 that is 2.2.
            bool hit = t.unit && !t.Dead && (Mouth(H) - AimAt(t)).magnitude < (Titanic(t) ? 4f * S : 1.6f * S + 0.3f * SizeOf(t));
            if (hit) HeadBiteHit(H, t, c);
            // Recoil to a proud guard, head still settling a beat.
            float rec = 0.15f + 0.3f * c; tt = 0;
            while (tt < rec)
            {
                tt += Time.deltaTime;
                // A heavy hit shakes the head sideways for the first half of the recoil. Otherwise
                // the head eases from the bite point back to a guard 3.5*S up and 2*S forward of
                // its base.
                if (heavy && hit && tt < rec * 0.5f)
                    H.aim = goal + right * (Mathf.Sin(tt * 40f) * 0.5f * S);
                else
                    H.aim = Vector3.Lerp(goal, H.basePos + Vector3.up * (3.5f * S) + toward * (2f * S), Fx.SS(0, 1, tt / rec));
                H.look = at;
                yield return null;
            }
        }

        /// <summary>
        /// Applies the damage, knockback and effects of a head bite that HeadStrike has already
        /// judged a hit.
        /// </summary>
        private void HeadBiteHit(HyHead H, UnitRef t, float c)
        {
            // mon marks a foe whose SizeOf is at least 3*S; such foes take extra damage scaled by
            // their max health and are pushed only sideways.
            bool heavy = c >= 1.25f, mon = SizeOf(t) >= 3f * S;
            Vector3 m = Mouth(H);
            Vector3 dir = AimAt(t) - H.basePos; dir.y = 0; dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : fwd;
            // Damage is 150*c^1.3, so 150 at c = 1. A mon foe with MaxHealth 5000 takes another
            // 0.02*1*5000 = 100. Smaller foes are knocked back 9c and up 6c.
            Hurt(t, 150f * Mathf.Pow(c, 1.3f) + (mon ? 0.02f * c * t.MaxHealth : 0), mon ? dir * (5f * c) : dir * (9f * c) + Vector3.up * (6f * c));
            if (!mon) Crater.Track(t, SizeOf(t));
            Sfx.Play(Sfx.Crunch, m, 0.6f + 0.3f * c, 1.15f - 0.25f * c);
            Fx.Star(m, (1.2f + c) * S, Color.white, 0.09f);
            // The spark count grows with c: (int)(5 + 7c) gives 12 at c = 1 and 16 at c = 1.6.
            Fx3D.Sparks(m, Vector3.up, (int)(5 + 7 * c), 8f, HyPal.Claw, HyPal.Mouth, 0.05f);
            ScreenFx.Shake(0.25f + 0.4f * c, 0.15f);
            // Only heavy bites (c >= 1.25) add the hitstop and the ring.
            if (!heavy) return;
            ScreenFx.Hitstop(0.06f, 0.05f);
            Fx.Ring(m, Fx.Rot(dir, Vector3.up), 0.4f * S, 4f * S, 0.22f, Pal.A(Color.white, 0.7f), true, true);
        }

        // One head sees a slam coming and yanks itself sideways, not digging in to be hit.
        private IEnumerator Evade(HyHead H, UnitRef attacker)
        {
            // With no known attacker, the threat is taken to come from a point 6*S ahead of the
            // head, so the dodge still has a direction.
            bool known = attacker != null && attacker.unit != null;
            Vector3 from = known ? AimAt(attacker) : H.pos + H.dir * (6f * S);
            // away is the flat direction from the threat to the head and falls back to -fwd when
            // the two nearly coincide. side is perpendicular to it, left or right at random.
            Vector3 away = H.pos - from; away.y = 0; away = away.sqrMagnitude > 1e-4f ? away.normalized : -fwd;
            Vector3 side = Vector3.Cross(Vector3.up, away) * (Random.value < 0.5f ? 1f : -1f);
            Vector3 start = H.pos;
            Vector3 slam = start - from; slam = slam.sqrMagnitude > 1e-4f ? slam.normalized : away;
            // it reads the slam and gets its body out of the way
            H.poise = Mathf.Max(0, H.poise - 0.34f);
            Fx.Star(start + H.dir * (0.7f * S), 1.6f * S, HyPal.Eye, 0.1f);
            ScreenFx.Hitstop(0.07f, 0.12f);
            GhostHead(H.index, GhostTint, 0.55f);
            Fx.Line(start - slam * (4f * S), start + slam * (5f * S), 0.16f * S, Pal.A(Color.white, 0.9f), 0.3f, true);
            Fx.Ring(start, Fx.Rot(slam, Vector3.up), 0.3f * S, 2.6f * S, 0.25f, Pal.A(Color.white, 0.6f), true, true);
            Sfx.Play(Sfx.Dash, start, 0.8f, 1.2f);
            // The dodge ends sideways 4.2*S, away 2.4*S and up 1.4*S from the start. If that point
            // is more than 5.8*S from the head's base, it is pulled back onto that radius.
            Vector3 end = start + side * (4.2f * S) + away * (2.4f * S) + Vector3.up * (1.4f * S);
            Vector3 d = H.basePos - end;
            if (d.magnitude > 5.8f * S) end = H.basePos - d.normalized * (5.8f * S);
            Vector3 mid = (start + end) * 0.5f + away * (2f * S) + Vector3.up * (1.2f * S);
            Vector3 prev = start;
            float t = 0, ghostT = 0;
            // Over 0.2 s the head follows a quadratic Bezier from start through mid to end, with
            // weights o², 2oq and q². mid is pushed further away and upward, so the path bows out.
            while (t < 0.2f)
            {
                float dt = Time.deltaTime; t += dt;
                float q = Fx.Out(t / 0.2f), o = 1 - q;
                H.pos = start * (o * o) + mid * (2f * o * q) + end * (q * q);
                H.vel = Vector3.zero; H.aim = H.pos; H.look = from; H.jawWant = 0.2f;
                Fx.Line(prev, H.pos, 0.9f * S, Pal.A(Color.white, 0.4f), 0.2f, true);
                Fx.Line(prev + Vector3.up * (0.4f * S), H.pos + Vector3.up * (0.4f * S), 0.12f * S, Pal.A(Color.white, 0.8f), 0.26f, true);
                prev = H.pos;
                ghostT -= dt;
                // A ghost copy is left every 0.12 s when ghidorah is set, otherwise every 0.06 s.
                // If GhostModelHead returns false, GhostPart is used on the head transform
                // instead.
                if (ghostT <= 0)
                {
                    ghostT = ghidorah != null ? 0.12f : 0.06f;
                    if (!GhostModelHead(H.index, GhostTint, 0.3f)) GhostPart(headT[H.index], GhostTint, 0.3f);
                }
                yield return null;
            }
            // Hanging a beat at the end of the dodge, watching the attacker.
            t = 0;
            while (t < 0.28f)
            {
                t += Time.deltaTime;
                H.aim = end + Vector3.up * (Mathf.Sin(t * 20f) * 0.12f * S);
                H.look = known && attacker.unit ? AimAt(attacker) : from;
                H.jawWant = 0.35f + 0.3f * Mathf.Clamp01(t / 0.28f);
                yield return null;
            }
            IEnumerator w;
            // After the hover, the counter is skipped (a short wait, then exit) when the attacker
            // is unknown, gone or dead, when pinned is set, or when Taken reports it.
            if (!known || attacker.unit == null || attacker.Dead || pinned != null || Taken(attacker))
            {
                w = Wait(0.2f);
                while (w.MoveNext()) yield return null;
                yield break;
            }
            // small means not titanic and SizeOf at most 2.5*S. Small foes are grabbed and thrown;
            // larger ones get a heavy strike.
            bool small = !Titanic(attacker) && SizeOf(attacker) <= 2f * S + 0.5f * S;
            // The counter only goes ahead if the foe's aim point is within 7.2*S of the head's
            // base for small foes, or 9*S for others.
            if ((AimAt(attacker) - H.basePos).magnitude > (small ? 7.2f : 9f) * S)
            {
                w = Wait(0.2f);
                while (w.MoveNext()) yield return null;
                yield break;
            }
            // Runs HeadStrike at c = 1.6 inside this coroutine, which makes it a heavy strike.
            if (!small)
            {
                w = HeadStrike(H, attacker, 1.6f);
                while (w.MoveNext()) yield return null;
                yield break;
            }
            // Same head, same moment: it follows the foe and snaps it up.
            Vector3 lunge = H.pos;
            Sfx.Play(Sfx.Whoosh, H.pos, 0.7f, 1.1f);
            bool got = false;
            t = 0;
            // The grab lunge lasts at most 0.3 s. Its goal follows the foe's centre, clamped to
            // 5.9*S from the base, and it ends at once if the foe dies.
            while (t < 0.3f)
            {
                t += Time.deltaTime;
                if (attacker.unit == null || attacker.Dead) yield break;
                Vector3 goal = attacker.Center;
                Vector3 a = goal - H.basePos;
                if (a.magnitude > 5.9f * S)
                    goal = H.basePos + a.normalized * (5.9f * S);
                Vector3 prev2 = H.pos;
                // The head aims 1.3*S short of the goal, and the lerp weight reaches full at 0.12
                // s, so the mouth meets the foe instead of passing through it.
                H.pos = Vector3.Lerp(lunge, goal - (goal - lunge).normalized * (1.3f * S), Fx.Out(t / 0.12f));
                H.vel = Vector3.zero;
                H.aim = H.pos;
                H.look = attacker.Center;
                H.jawWant = 1f;
                Fx.Line(prev2, H.pos, 0.5f * S, Pal.A(Color.white, 0.45f), 0.14f, true);
                // A grab needs the mouth within 1.2*S of the foe's centre at some frame of the
                // lunge. Missing ends the whole evade with nothing thrown.
                if ((Mouth(H) - attacker.Center).magnitude < 1.2f * S)
                {
                    got = true;
                    break;
                }
                yield return null;
            }
            if (!got) yield break;
            Vector3 m = Mouth(H);
            H.held.Add(attacker);
            // It has the jaws for one more; a second small foe right by the mouth goes up with it.
            for (int i = 0; i < foes.Count && H.held.Count < 2; i++)
            {
                // The loop stops as soon as the head holds two foes, so at most one extra foe is
                // picked up beside the attacker.
                UnitRef o = foes[i];
                if (o.unit == null || o.Dead || o == attacker || Taken(o)) continue;
                if (SizeOf(o) > 2f * S) continue; // only small foes are picked up whole
                if ((o.Center - m).magnitude > 1.8f * S) continue;
                H.held.Add(o);
            }
            H.jawWant = 0.3f;
            Sfx.Play(Sfx.Crunch, m, 0.8f, 1f);
            Fx.Star(m, 1.6f * S, Color.white, 0.08f);
            Fx3D.DustPuff(OnGround(m) + Vector3.up * 0.3f, 1.2f * S);
            t = 0;
            UnitRef sling = null;
            // The sling target is the nearest foe not being held whose flat distance from the body
            // is between 7*S and 34*S. With none, the throw goes outward along the base-to-head
            // direction.
            float bestFlat = 34f * S;
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef f = foes[i];
                if (f.unit == null || f.Dead || H.held.Contains(f)) continue;
                float fl = Flat(f.Center, pos);
                if (fl > 7f * S && fl < bestFlat) { bestFlat = fl; sling = f; }
            }
            Vector3 dirT = sling != null ? sling.Center - H.basePos : H.pos - pos;
            dirT.y = 0; dirT = dirT.sqrMagnitude > 1e-4f ? dirT.normalized : fwd;
            while (t < 0.4f)
            {
                t += Time.deltaTime;
                // For 0.4 s the head is cocked back 2.6*S against the throw direction and raised
                // 4.8*S before it swings.
                H.aim = H.basePos + Vector3.up * (4.8f * S) - dirT * (2.6f * S);
                H.look = H.aim - dirT * 3 + Vector3.up;
                yield return null;
            }
            Sfx.Play(Sfx.Whoosh, H.pos, 0.9f, 0.7f);
            Vector3 w0 = H.pos, w1p = H.basePos + dirT * (5.4f * S) + Vector3.up * (2.6f * S);
            t = 0;
            while (t < 0.13f)
            {
                t += Time.deltaTime;
                Vector3 prev3 = H.pos;
                H.pos = Vector3.Lerp(w0, w1p, Fx.Out(t / 0.13f));
                H.vel = Vector3.zero;
                H.aim = H.pos;
                H.look = H.pos + dirT * 5f;
                Fx.Line(prev3, H.pos, 0.7f * S, Pal.A(Color.white, 0.4f), 0.16f, true);
                yield return null;
            }
            // The held list is copied and then cleared, so the throw loop and HyFall.Throw work
            // from the copy while the head is free again.
            List<UnitRef> grab = new List<UnitRef>(H.held);
            H.held.Clear();
            H.jawWant = 1f;
            // The throw falls back to a point 26*S along dirT if no sling target was found or its
            // unit is gone by release.
            Vector3 target = sling != null && sling.unit ? sling.Center : H.basePos + dirT * (26f * S);
            float g = Physics.gravity.magnitude;
            for (int i = 0; i < grab.Count; i++)
            {
                UnitRef h = grab[i];
                if (h.unit == null || h.Dead) continue;
                Vector3 dd = target - h.Center;
                float h0 = dd.y; dd.y = 0;
                // Flight time is the flat distance divided by 26, clamped to 0.55–1.4 s. A flat
                // distance of 26 gives 1 s; 13 gives 0.5, which is raised to 0.55.
                float tF = Mathf.Clamp(dd.magnitude / 26f, 0.55f, 1.4f);
                // Horizontal speed is distance over flight time. Vertical speed 0.5*g*tF + h0/tF
                // makes a body under gravity g climb h0 in tF seconds. With h0 = 0, tF = 1 and g =
                // 9.81 it is about 4.9. A random spread of up to 1.5 is added.
                Fling(h, dd / tF + Vector3.up * (0.5f * g * tF + h0 / tF) + Random.insideUnitSphere * 1.5f);
                HyFall.Throw(this, h, 150f + 0.12f * h.MaxHealth, grab, 1f);
            }
            ScreenFx.Shake(0.4f, 0.15f);
            w = Wait(0.3f);
            while (w.MoveNext()) yield return null;
        }

        // The nearest foe whose foot is within a wing's reach and not already behind us.
        private UnitRef WingMark()
        {
            // The search radius starts at 9*S and shrinks to each better candidate's distance, so
            // the last kept foe is the nearest.
            UnitRef best = null;
            float bestFlat = 9f * S; // farther out is not a wing job; that's the heads'
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef f = foes[i];
                if (f.unit == null || f.Dead || Taken(f)) continue;
                Vector3 rel = FootOf(f) - pos; rel.y = 0;
                // The distance runs from the body to the foe's foot. Titanic foes count 4*S
                // closer, so a big foe's centre can sit farther out and still qualify.
                float fl = rel.magnitude - (Titanic(f) ? 4f * S : 0);
                if (fl < 2.5f * S || fl > bestFlat) continue;
                // A foe is skipped when its flat direction has a dot product below -0.2 with fwd.
                // One directly behind (dot -1) is skipped; one straight to the side (dot 0) is
                // kept.
                if (Vector3.Dot(rel.normalized, fwd) < -0.2f) continue; // already past it, nothing to catch
                bestFlat = fl; best = f;
            }
            return best;
        }

        // Shortest planar distance between point p and segment a-b: "is any of this wing over the foe".
        private static float SegFlat(Vector3 p, Vector3 a, Vector3 b)
        {
            // Heights are dropped, so only the XZ plane counts.
            p.y = 0; a.y = 0; b.y = 0;
            Vector3 ab = b - a;
            float d = ab.sqrMagnitude;
            // u is the projection of p onto the segment, clamped to the ends. A zero-length
            // segment uses a. Example: a=(0,0,0), b=(4,0,0), p=(6,5,3) gives u=24/16, clamped to
            // 1, and a distance of √(4+9) ≈ 3.6.
            float u = d > 1e-6f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / d) : 0;
            return (p - (a + ab * u)).magnitude;
        }

        // The wing on the foe's side rises, then slams down toward its foot; whatever lies along
        // the swept line takes the hit.
        private IEnumerator WingStrike(UnitRef t, float c)
        {
            // Sets the next wing-strike time to 2 + 3c seconds from now, e.g. 5 s at c = 1.
            nextWingAt = Time.time + 2f + 3f * c;
            bool heavy = c >= 1.25f;
            Vector3 tp = FootOf(t);
            // Index 1 (sg +1) is used when the foot lies on or to the right of the body, index 0
            // (sg -1) otherwise. DodgeRoll uses the same index-to-sign mapping.
            int side = Vector3.Dot(tp - pos, right) >= 0 ? 1 : 0;
            float sg = side == 0 ? -1f : 1f; // +1 for the right wing, -1 for the left
            // Turn toward it while the wing rises.
            float tt = 0;
            float wind = 0.28f + 0.25f * c;
            float back = sg * (8f + 14f * c);
            float through = -sg * (12f + 18f * c);
            while (tt < wind)
            {
                float dt = Time.deltaTime; tt += dt;
                float b = Fx.SS(0, 1, tt / wind);
                if (t.unit) tp = FootOf(t);
                Vector3 f = tp - pos; f.y = 0;
                // Yaw turns toward the foot at up to 120 degrees per second, offset 20 degrees to
                // the striking wing's side. It skips frames where the foot is within 1 unit of the
                // body.
                if (f.sqrMagnitude > 1) yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg - sg * 20f, 120 * dt);
                wingStrike[side] = b;
                wingAim[side] = WingRoot(side) + Vector3.up * ((3.6f + 1.6f * c) * S) + right * (sg * 1.6f * S) - fwd * (0.6f * c * S);
                twist = back * b;
                pitchAdd = (2f + 4f * c) * b;
                roll = sg * (3f + 4f * c) * b;
                crouch = 0.2f * c * b;
                yield return null;
            }
            Vector3 hi = wings[side].wrist;
            Vector3 gp = OnGround(tp) + Vector3.up * (0.5f * S);
            // the wing reaches no farther than its span from the root
            Vector3 d0 = gp - WingRoot(side);
            Vector3 prev = hi;
            // The slam point is clamped to 5.3*S from the wing root.
            if (d0.magnitude > 5.3f * S) gp = WingRoot(side) + d0.normalized * (5.3f * S);
            Sfx.Play(Sfx.Whoosh, hi, 0.6f + 0.3f * c, 0.9f - 0.3f * c);
            float go = 0.1f + 0.04f * c; tt = 0;
            while (tt < go)
            {
                tt += Time.deltaTime;
                float e = Mathf.Clamp01(tt / go);
                wingStrike[side] = 1;
                // Squaring e makes the wing start slowly and speed up as it comes down.
                wingAim[side] = Vector3.Lerp(hi, gp, e * e);
                twist = Mathf.Lerp(back, through, e);
                pitchAdd = Mathf.Lerp(2f + 4f * c, -(5f + 8f * c), e);
                roll = sg * Mathf.Lerp(3f + 4f * c, -(4f + 6f * c), e);
                Fx.Line(prev, wings[side].wrist, 0.6f * S, Pal.A(Color.white, 0.25f + 0.2f * c), 0.14f, true);
                prev = wings[side].wrist;
                yield return null;
            }
            // The snap: the line from the wing root past the wrist, and what it finds.
            Vector3 edgeA = OnGround(WingRoot(side));
            Vector3 edgeB = OnGround(wings[side].wrist);
            // The hit line runs from the grounded wing root past the grounded wrist, extended
            // another 3*S along the same direction.
            Vector3 down = edgeB + (edgeB - edgeA).normalized * (3f * S);
            bool contact = false;
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef f = foes[i];
                if (f.unit == null || f.Dead || Taken(f)) continue;
                bool titan = Titanic(f), mon = SizeOf(f) >= 3f * S;
                // A foe is hit when its foot is within 4.5*S of the line if titanic, otherwise
                // within 2.2*S + 0.3*SizeOf. Every foe that passes is hit, not only the one
                // targeted.
                if (SegFlat(FootOf(f), edgeA, down) > (titan ? 4.5f * S : 2.2f * S + 0.3f * SizeOf(f))) continue;
                contact = true;
                Vector3 dir = FootOf(f) - pos; dir.y = 0; dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : fwd;
                // Big foes are shoved; smaller ones are driven into the ground.
                if (mon) Hurt(f, 160f * Mathf.Pow(c, 1.3f) + 0.02f * c * f.MaxHealth, dir * (5f * c));
                else
                {
                    // Smaller foes take 180*c^1.3 (180 at c = 1), a knockback of 10 downward plus
                    // 6c outward, and are passed to Crater.Track.
                    Hurt(f, 180f * Mathf.Pow(c, 1.3f), Vector3.down * 10f + dir * (6f * c));
                    Crater.Track(f, SizeOf(f));
                }
            }
            Fx3D.DustBlast(edgeB, (1f + 1.4f * c) * S);
            Fx.Blast(edgeB, (4f + 3f * c) * S, 6f + 5f * c);
            Sfx.Play(Sfx.Thump, edgeB, 0.6f + 0.3f * c, 0.75f - 0.2f * c);
            ScreenFx.Shake(0.3f + 0.6f * c, 0.25f);
            sagVel -= 0.6f * c * S;
            // Ground cracks appear from c = 1 upward. Debris and the ring need heavy, and the
            // impact and hitstop also need at least one foe hit.
            if (c >= 1f) { Fx.GroundCrack(edgeB, Vector3.up, (2f + 2.5f * c) * S, false, false, false); Fx.GroundCrack((edgeA + edgeB) * 0.5f, Vector3.up, 2f * S, false, false, false); }
            if (heavy)
            {
                Fx.Debris(edgeB, 12, 10f);
                Fx.Ring(edgeB + Vector3.up * 0.2f, Fx.Rot(Vector3.up, Vector3.forward), 1f * S, 8f * S, 0.4f, Pal.A(Color.white, 0.7f), true, true);
                if (contact)
                {
                    ScreenFx.Impact(edgeB + Vector3.up * S, Element.Steel, 1.2f, true, HyPal.BoltCore, 1f);
                    ScreenFx.Hitstop(0.07f, 0.05f);
                }
            }
            // And the recoil: it braces on what it just dug in.
            float rec = 0.2f + 0.35f * c; tt = 0;
            while (tt < rec)
            {
                tt += Time.deltaTime;
                // e runs from 1 to 0, so twist, pitch, roll and crouch unwind from their slam
                // values back to zero.
                float e = 1 - Fx.SS(0, 1, tt / rec);
                wingStrike[side] = e;
                twist = through * e;
                pitchAdd = -(5f + 8f * c) * e;
                roll = -sg * (4f + 6f * c) * e;
                crouch = 0.3f * c * e;
                yield return null;
            }
            // Sets the wing's strike weight to exactly zero whatever the last recoil frame left.
            wingStrike[side] = 0;
        }

        // Reels back from a heavy hit: the heads are thrown, the body shudders, and it slides
        // back along `away`, but only where CanStand allows.
        private IEnumerator Stagger(Vector3 away)
        {
            // Records the stagger time and sets beamsLocked; this coroutine does not clear it.
            lastStagger = Time.time;
            beamsLocked = true; // no beams while reeling
            Roar(0.6f);
            for (int i = 0; i < 3; i++)
                if (heads[i].alive && !heads[i].solo)
                {
                    // Each living head that is not solo gets a random impulse: 7–11*S along away,
                    // 2–5*S up and ±3*S sideways.
                    heads[i].vel += away * (Random.Range(7f, 11f) * S) + Vector3.up * (Random.Range(2f, 5f) * S) + right * (Random.Range(-3f, 3f) * S);
                }
            sagVel -= 1.2f * S;
            float t = 0, moved = 0, side = Random.value < 0.5f ? 1f : -1f;
            int shudder = 0;
            while (t < 2f)
            {
                float dt = Time.deltaTime; t += dt;
                // The sway amplitudes shrink by exp(-2.4t), to about 0.09 of their start after 1
                // s, across the 2 s the coroutine runs.
                float decay = Mathf.Exp(-2.4f * t);
                pitchAdd = 20 * decay * Mathf.Cos(t * 7f);
                roll = side * 14 * decay * Mathf.Sin(t * 5.5f);
                twist = side * 18 * decay * Mathf.Sin(t * 6.5f + 0.6f);
                crouch = 0.5f * decay; wingAct = 0.75f * decay;
                wingSweep = -0.2f + 0.3f * Mathf.Sin(t * 6f);
                // Two shudders fire, after 0.45 s and 0.9 s. Each pulls the heads back against
                // away, by 4*S the first time and 2*S the second.
                if (shudder < 2 && t > 0.45f * (shudder + 1))
                {
                    shudder++;
                    for (int i = 0; i < 3; i++)
                        if (heads[i].alive && !heads[i].solo)
                        {
                            heads[i].vel -= away * (4f * S / shudder) - right * (Random.Range(-2f, 2f) * S);
                        }
                }
                // Eased translation, planted against CanStand so a reverse never starts in a wall.
                float q = Fx.Out(Mathf.Clamp01(t / 1.2f));
                // The body should move 6*S in total, shaped over 1.2 s. moved grows even when the
                // step is refused, so blocked distance is lost, not made up later.
                float want = 6f * S * q - moved; moved += want;
                Vector3 np = pos + away * want;
                // CanStand is checked 2*S beyond the new position. The body keeps its current
                // height and only its X and Z change.
                if (CanStand(np + away * (2f * S))) pos = new Vector3(np.x, pos.y, np.z);
                stride = t < 1.2f ? away * (0.7f * S) : Vector3.zero;
                yield return null;
            }
        }

        // Rolls sideways away from the attacker, briefly untouchable.
        private void Dodge(UnitRef attacker)
        {
            // Grants one second of invulnerability from now.
            invulnUntil = Time.time + 1f;
            float side = Random.value < 0.5f ? -1f : 1f;
            bool known = attacker != null && attacker.unit != null;
            // With a known attacker, the roll goes to the side away from it: an attacker on the
            // right (positive dot) gives -1, a roll to the left.
            if (known) side = Vector3.Dot(attacker.Center - pos, right) > 0 ? -1f : 1f;
            // With no attacker, the threat point is taken to be 20*S behind the chest.
            StartCoroutine(DodgeRoll(right * side, known ? attacker.Center : chest - fwd * (20f * S), false));
        }

        // Slow-motion barrel roll: gather, heave up and across, hold, then settle back.
        private IEnumerator DodgeRoll(Vector3 slideDir, Vector3 from, bool grand)
        {
            // Calls SlowTime with 0.3 and 1.6 for a grand roll, otherwise with 0.55 and 0.6.
            SlowTime(grand ? 0.3f : 0.55f, grand ? 1.6f : 0.6f);
            float turn = Vector3.Dot(slideDir, right) >= 0 ? -1f : 1f;
            // Phase ends are fractions of D. With D = 1.25, gather ends at 0.1625 s, heave at
            // 0.5125 s and hold at 0.7875 s, and the settle runs to 1.25 s.
            float D = grand ? 1.9f : 1.25f;
            float dist = (grand ? 14f : 9f) * S;
            float lift = (grand ? 9f : 6f) * S;
            float a0 = alt;
            float gather = 0.13f * D;
            float heave = gather + 0.28f * D;
            float hold = heave + (grand ? 0.34f : 0.22f) * D;
            float t = 0, moved = 0, pitch0 = pitchAdd, lineT = 0;
            bool launched = false;
            Quaternion across = Fx.Rot(slideDir, Vector3.up);
            // Only heads that are alive, not busy, not solo, not gripped and without a coil are
            // claimed and marked busy, so other routines leave them alone during the roll.
            bool[] mine = new bool[3];
            for (int i = 0; i < 3; i++)
            {
                HyHead H = heads[i];
                mine[i] = H.alive && !H.busy && !H.solo && !H.gripped && H.coil == null;
                if (mine[i]) H.busy = true;
            }
            try
            {
                while (t < D && !dying && !dead)
                {
                    // Time here is unscaled and capped at 0.05 s per frame, so the roll does not
                    // follow Time.timeScale and a long frame cannot skip a phase.
                    float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f); t += dt;
                    float open, slide, rise;
                    if (t < gather)
                    {
                        float k = t / gather;
                        open = 0.35f * k;
                        // During gather, slide dips slightly negative: a small pull against
                        // slideDir before the heave.
                        slide = -0.02f * Mathf.Sin(k * Mathf.PI * 0.5f);
                        rise = -0.06f * k;
                    }
                    else if (t < heave)
                    {
                        float k = (t - gather) / (heave - gather);
                        open = Mathf.Lerp(0.35f, 1f, Fx.Out(k));
                        slide = 0.85f * Fx.Out(k);
                        rise = Fx.Out(k);
                    }
                    else if (t < hold)
                    {
                        float k = (t - heave) / (hold - heave);
                        open = 1f;
                        slide = 0.85f + 0.08f * k;
                        rise = 1f + 0.05f * Mathf.Sin(k * Mathf.PI);
                    }
                    else
                    {
                        float k = (t - hold) / (D - hold);
                        open = 1f - Fx.SS(0, 1, k);
                        slide = 0.93f + 0.07f * Fx.Out(k);
                        // slide ends at 1, so the full dist is covered. rise settles at 0.45, so
                        // alt ends at a0 + 0.45*lift, not back at a0.
                        rise = Mathf.Lerp(1f, 0.45f, Fx.SS(0, 1, k));
                    }
                    // The launch rings, shake and sound fire once, on the first frame at or past
                    // gather. The ground dust and blast are added only below 24*S altitude.
                    if (!launched && t >= gather)
                    {
                        launched = true;
                        Vector3 c = chest;
                        Fx.Ring(c, across, 1f * S, (grand ? 11f : 7.5f) * S, 0.45f, Pal.A(Color.white, 0.55f), false, true);
                        Fx.Ring(c - Vector3.up * (2f * S), Fx.Rot(Vector3.up, slideDir), 1f * S, (grand ? 14f : 9f) * S, 0.5f, Pal.A(Color.white, 0.35f), false, true);
                        ScreenFx.Shake(grand ? 0.9f : 0.5f, 0.3f);
                        Sfx.Play(Sfx.Whoosh, c, 1f, 0.45f);
                        Vector3 normal;
                        Vector3 ground = Fx.Ground(OnGround(pos) + Vector3.up * 2f, 30f, out normal);
                        if (alt < 24f * S)
                        {
                            Fx3D.DustBlast(ground, 2.6f * S);
                            Fx.Blast(ground, 10f * S, 7f);
                        }
                    }
                    roll = turn * 78f * open;
                    // rollNow closes 1 - exp(-14*dt) of its gap to roll each frame; at dt = 0.05
                    // that is about half.
                    rollNow = Mathf.Lerp(rollNow, roll, 1f - Mathf.Exp(-14f * dt));
                    pitchAdd = pitch0 + 26f * open;
                    tailStretch = 1f + 0.2f * open;
                    flapBoost = Mathf.Max(flapBoost, t < heave ? 1f : 0.3f);
                    for (int w = 0; w < 2; w++)
                    {
                        // Wing index 0 sits on the -1 side and index 1 on the +1 side, matching
                        // WingStrike's sg.
                        float sg = w == 0 ? -1f : 1f;
                        Vector3 root = chest - bAxis * (0.7f * S) + bRight * (sg * 1.15f * S) + dorsal * (0.55f * S);
                        wingAim[w] = root + Vector3.up * (4.6f * S) - fwd * (2.6f * S) + right * (sg * 2.2f * S);
                        wingStrike[w] = open;
                    }
                    Vector3 focus = from + (chest - from) * 0.55f - Vector3.up * (3f * S);
                    for (int i = 0; i < 3; i++)
                    {
                        if (!mine[i]) continue;
                        HyHead H = heads[i];
                        // A claimed head that dies mid-roll is released at once and not driven
                        // again.
                        if (!H.alive)
                        {
                            mine[i] = false;
                            H.busy = false;
                            continue;
                        }
                        float lat = i - 1f;
                        Vector3 bp = H.basePos;
                        Vector3 tucked = bp + dorsal * ((i == 1 ? 3.6f : 3f) * S) - bAxis * (0.6f * S) + bRight * (lat * 1.6f * S) - slideDir * (0.8f * S);
                        Vector3 rest = bp + bAxis * (3.6f * S) + dorsal * (1.5f * S) + bRight * (lat * 1.8f * S);
                        H.aim = Vector3.Lerp(rest, tucked, open);
                        H.look = Vector3.Lerp(H.aim + fwd * (6f * S), focus, Mathf.Clamp01(open * 1.3f));
                        H.jawWant = 0.35f * open;
                    }
                    lineT -= dt;
                    // Speed lines are emitted every 0.035 s, only between gather and hold. Their
                    // direction mixes the heave-phase slide and lift speeds; the 0.1 floor keeps
                    // the divisions finite.
                    if (lineT <= 0 && t > gather && t < hold)
                    {
                        lineT = 0.035f;
                        float len = 7f * S;
                        Vector3 motion = (slideDir * (dist / Mathf.Max(0.1f, heave - gather)) + Vector3.up * (lift / Mathf.Max(0.1f, heave - gather))).normalized;
                        for (int w = 0; w < 2; w++)
                        {
                            Vector3 tip = wings[w].wrist;
                            Fx.Line(tip, tip - motion * len, 0.12f * S, Pal.A(Color.white, 0.4f), 0.14f, true);
                        }
                        Vector3 p = chest + Random.insideUnitSphere * (3f * S);
                        Fx.Line(p, p - motion * (len * 0.8f), 0.06f * S, Pal.A(Color.white, 0.35f), 0.1f, true);
                    }
                    // Moves by the change in dist*slide since last frame. Like Stagger, a step
                    // refused by CanStand is dropped, not retried.
                    float step = dist * slide - moved; moved += step;
                    Vector3 np = pos + slideDir * step;
                    if (CanStand(np)) pos = new Vector3(np.x, pos.y, np.z);
                    alt = a0 + lift * rise;
                    yield return null;
                }
            }
            finally
            {
                // Restores the pose and frees the claimed heads whether the loop ran its full time
                // or stopped early on dying or dead.
                roll = 0;
                pitchAdd = pitch0;
                tailStretch = 1f;
                wingAct = 0;
                wingStrike[0] = 0;
                wingStrike[1] = 0;
                for (int i = 0; i < 3; i++)
                    if (mine[i])
                    {
                        heads[i].busy = false;
                        heads[i].jawWant = 0;
                    }
            }
        }
    }
}
