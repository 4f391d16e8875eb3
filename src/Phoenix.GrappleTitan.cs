/*
 * Coroutines for the creature's close-combat moves: a grapple with a larger unit, a hop dodge away
 * from an attacker, an orbiting outfly, a charged peck and a talon rake. Each stage runs a nested
 * enumerator from Over or Wait and yields null once for every MoveNext, so each inner step takes
 * one frame and inner yielded values are dropped. The stages animate by writing shared pose fields
 * such as wingAim, headAim, beakWant, footW, pitch and crouch. Outfly ends by chaining into Rake
 * and ClimbAway.
 */
using System.Collections;
using UnityEngine;

namespace FennoVio
{
    internal partial class Phoenix : MonoBehaviour, IKaiju, IBeamEvader
    {
        private IEnumerator GrappleTitan(UnitRef t)
        {
            // Wins and Bid are evaluated once, before the struggle, and those results drive every
            // later branch.
            bool wins = Wins(t);
            bool bid = Bid(t);
            Vector3 hit = Aim(t);
            Fx.Clash(hit, fwd, true);
            Fx.Ring(hit, Fx.Rot(fwd, Vector3.up), 1f * S, 10f * S, 0.3f, Pal.A(Color.white, 0.7f), true, true);
            Fx3D.Embers(hit, 16, 4f * S, false);
            ScreenFx.Shake(1.5f, 0.4f);
            ScreenFx.Hitstop(0.1f, 0.05f);
            Share(t, 0.02f);
            // perchAng is set to the reverse of the current yaw before the loop starts calling
            // Perch.
            perchAng = yaw + 180f;
            // The heading changes at sin(tt*3.1)*140 degrees per second, so the drift swings back
            // and forth rather than spinning. Near tt=0.5 the rate is about 140°/s.
            float heading = Random.Range(0f, 360f);
            float tt = 0f;
            // The struggle lasts at most 1.7 s and ends early if the unit is destroyed or dead.
            while (tt < 1.7f && t.unit != null && !t.Dead)
            {
                float dt = Time.deltaTime;
                tt += dt;
                heading += Mathf.Sin(tt * 3.1f) * 140f * dt;
                BidMove(t, Quaternion.Euler(0f, heading, 0f) * Vector3.forward * (3.2f * S * dt));
                Perch(t, tt, dt, true);
                if (bid)
                    BidPose(t, C, true, C - Vector3.up * (1.5f * S), 0.3f + 0.2f * Mathf.Sin(tt * 6f));
                // The chance is per frame, so the dust rate rises with frame rate.
                if (Random.value < 0.2f)
                    Fx3D.DustPuff(OnGround(Foot(t)) + Vector3.up * 0.3f, 2.4f * S);
                yield return null;
            }

            // If the target is gone, the bid is released first and then the creature climbs away,
            // with no win or loss branch.
            if (t.unit == null || t.Dead)
            {
                if (bid)
                    Unbid(t);
                for (IEnumerator e = ClimbAway(); e.MoveNext();)
                    yield return null;
                yield break;
            }

            if (!wins)
            {
                KaijuMusic.Moment(t, false);
                // The elapsed struggle time tt is passed on, so the losing sequence knows how long
                // the grapple ran.
                for (IEnumerator e = GrappleLost(t, bid, tt); e.MoveNext();)
                    yield return null;
                yield break;
            }

            KaijuMusic.Moment(u, false);
            // There are three blows. With ws=n%2, blow 0 uses wing 0 on the -right side, blow 1
            // uses wing 1 on the +right side, and blow 2 is the beak.
            for (int n = 0; n < 3; n++)
            {
                int ws = n % 2;
                float sg = ws == 0 ? -1f : 1f;
                // The mark is recomputed for each blow, so it follows the target's current aim
                // point, 2.5*S above it.
                Vector3 mark = Aim(t) + Vector3.up * (2.5f * S);
                // headBusy covers only the beak blow and is cleared right after that strike lands.
                if (n == 2)
                    headBusy = true;
                // Raise: the striking wing high over the mark, or the beak gaping for the last blow.
                for (IEnumerator e = Over(0.16f, (k, dt) =>
                {
                    Perch(t, tt, dt, false);
                    if (n < 2) { wingAim[ws] = mark + (Vector3.up * 6f - fwd * 2f + right * (sg * 5f)) * S; wingAimW[ws] = k; }
                    else { headAim = C + bodyFwd * (1.2f * S) + bodyUp * (2.8f * S); headLook = mark; beakWant = 0.8f * k; }
                }); e.MoveNext();)
                    yield return null;
                // last holds the previous frame's wrist, so each Streak draws one segment of a
                // trail along the swing.
                Vector3 last = n < 2 ? wrist[ws] : BeakTip();
                // Strike: the wing drives down onto the mark, or the beak lunges into it.
                for (IEnumerator e = Over(0.1f, (k, dt) =>
                {
                    Perch(t, tt, dt, false);
                    if (n < 2)
                    {
                        // The lerp starts from the already-moved aim each frame, so the wing
                        // closes in faster than linear and reaches the mark at k=1.
                        wingAim[ws] = Vector3.Lerp(wingAim[ws], mark, k);
                        Streak(last, wrist[ws], 0.8f * S, Pal.A(Color.white, 0.7f));
                        last = wrist[ws];
                    }
                    else
                    {
                        Vector3 gul = C + bodyFwd * (1.75f * S), d = mark - gul;
                        // Reach from the gullet is capped at 3.6*S. For a mark 5*S away, the head
                        // stops 3.6*S along that line, and headLook aims past the mark on the same
                        // line.
                        headAim = gul + d.normalized * Mathf.Min(d.magnitude, 3.6f * S);
                        headLook = mark + d;
                        beakWant = 1f;
                    }
                }); e.MoveNext();)
                    yield return null;
                Vector3 strikeAt = n < 2 ? wrist[ws] : BeakTip();
                Fx.Clash(strikeAt, Vector3.down, true);
                Fx.Star(strikeAt, 3f * S, Color.white, 0.12f);
                Fx3D.Sparks(strikeAt, Vector3.up, 14, 12f, Color.white, PhPal.Fire, 0.06f);
                ScreenFx.Shake(0.9f, 0.2f);
                ScreenFx.Hitstop(0.06f, 0.05f);
                Share(t, 0.03f);
                if (n < 2)
                {
                    // Zeroing the weight drops wing aiming at once, before the 0.12 s pause.
                    wingAimW[ws] = 0f;
                }
                else
                {
                    beakWant = 0f;
                    headBusy = false;
                }
                // Each blow takes 0.16+0.1+0.12 = 0.38 s, so the three blows take about 1.14 s.
                for (IEnumerator e = Over(0.12f, (k, dt) => Perch(t, tt, dt, false)); e.MoveNext();)
                    yield return null;
            }

            // Drawing in the fire over the prize before the blaze.
            for (IEnumerator e = Over(0.65f, (k, dt) =>
            {
                Perch(t, tt, dt, false);
                // Glow, wing opening and tail spread ramp from 0 to 1 over the 0.65 s, and the
                // beak opens to half.
                glow = k;
                wingOpen = k;
                Wings(62f * k);
                tailSpread = k;
                beakWant = 0.5f * k;
                if (Random.value < 0.6f)
                {
                    // Inflowing lines start on a 9*S sphere around the centre and run halfway in.
                    Vector3 from = C + Random.onUnitSphere * (9f * S);
                    Fx.Line(from, Vector3.Lerp(from, C, 0.5f), 0.14f * S, Pal.A(PhPal.Fire, 0.6f), 0.12f, true);
                }
            }); e.MoveNext();)
                yield return null;

            Vector3 dir = Foot(t) - pos;
            dir.y = 0f;
            // Below a squared length of 0.0001 the flat direction is unreliable, so fwd is used
            // instead of normalizing a near-zero vector.
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : fwd;
            Blaze(C, 3.2f);
            for (int i = 0; i < 3; i++)
            {
                // Ring 1 is oriented by dir, while rings 0 and 2 share the other orientation.
                // Radii grow, and alpha drops 0.8, 0.6, 0.4.
                Fx.Ring(C, i == 1 ? Fx.Rot(dir, Vector3.up) : Fx.Rot(Vector3.up, Vector3.forward), (1f + i) * S, (11f + 4f * i) * S, 0.35f + 0.1f * i, Pal.A(PhPal.Fire, 0.8f - 0.2f * i), true, true);
            }
            Fx.Blast(C, 16f * S, 14f);
            Fx3D.Flash(C, PhPal.FireCore, 40f * S, 6f, 0.3f);
            HeatScar(Foot(t), 7f * S);
            ScreenFx.Shake(2.2f, 0.6f);
            ScreenFx.Hitstop(0.12f, 0.05f);
            Share(t, 0.09f);
            // The bid is released before Floor knocks the unit down.
            if (bid)
                Unbid(t);
            Floor(t, dir, 13f);
            // Smoke runs as its own coroutine, so its 4 s continue after this one ends.
            StartCoroutine(Smoke(t, 4f));
            Vector3 f0 = Centre;
            // The landing target is 11*S back along -dir and 3*S up from the starting centre.
            Vector3 to = f0 - dir * (11f * S) + Vector3.up * (3f * S);
            // Feet are released and flapping stops so the flip pose is not fought.
            footW[0] = 0f;
            footW[1] = 0f;
            flapRate = 0f;
            // A back-flip away off the floored prize, out to the side and up.
            for (IEnumerator e = Over(0.6f, (k, dt) =>
            {
                // Fx.Out eases the travel, and sin(k*π) adds a 4*S hump that peaks at k=0.5.
                SetCentre(Vector3.Lerp(f0, to, Fx.Out(k)) + Vector3.up * (4f * S * Mathf.Sin(k * Mathf.PI)));
                // flip goes from 0 to -360, one full backward turn, and is reset to 0 after the
                // loop.
                flip = -360f * Fx.SS(0f, 1f, k);
                Wings(Mathf.Lerp(60f, -40f, k));
                glow = 1f - k;
                beakWant = 0.5f * (1f - k);
            }); e.MoveNext();)
                yield return null;
            flip = 0f;
            Wings(0f);
            // The phase is set before Flap starts the 1.4-rate wingbeat.
            flapPhase = Mathf.PI * 1.5f;
            Flap(1.4f, 44f);
        }

        private IEnumerator HopDodge(UnitRef a)
        {
            Vector3 away = pos - Foot(a);
            away.y = 0f;
            away = away.sqrMagnitude > 0.0001f ? away.normalized : -fwd;
            // A ±0.6 sideways part is added before normalizing. With away=(0,0,1) and
            // right=(1,0,0), the result is (0.6,0,1)/1.166, about 31° off straight back.
            away = (away + right * (Random.value < 0.5f ? -0.6f : 0.6f)).normalized;
            for (IEnumerator e = Over(0.1f, (q, h) => { crouch = 0.9f * q; wingOpen = 0.5f * q; Wings(45f * q); }); e.MoveNext();)
                yield return null;

            Vector3 ground = OnGround(pos);
            Fx3D.DustBlast(ground, 2.6f * S);
            Fx.Blast(ground, 9f * S, 6f);
            Fx.Ring(ground + Vector3.up * 0.4f, Fx.Rot(Vector3.up, Vector3.forward), 1.5f * S, 10f * S, 0.3f, Pal.A(Color.white, 0.4f), true, true);
            crouch = 0f;
            Wings(0f);
            Flap(2.6f, 50f);
            flapPhase = Mathf.PI * 0.5f;
            float moved = 0f;
            for (IEnumerator e = Over(0.5f, (q, h) => {
                // Each frame moves only the gap between 8*S*q and the distance already moved, so
                // the hop totals exactly 8*S whatever the frame timing.
                float st = 8f * S * q - moved; moved += st;
                MoveBy(away * st);
                // 4q(1-q) peaks at 1 when q=0.5, so the hop rises 3.2*S above standing height.
                alt = StandH * S + 3.2f * S * 4f * q * (1f - q);
                pitch = 32f + 10f * Mathf.Sin(q * Mathf.PI);
                tailSpread = 1f;
                TurnTo(Foot(a), 220f, h);
                Rush(away, 4f);
            }); e.MoveNext();)
                yield return null;

            // Altitude is set back exactly, because the last frame's q may not reach 1.
            alt = StandH * S;
            Thud(pos, 0.4f);
            for (IEnumerator e = Over(0.3f, (q, h) => { crouch = 0.6f * (1f - q); wingOpen = 1f - q; flapRate = 0f; TurnTo(Foot(a), 220f, h); }); e.MoveNext();)
                yield return null;
        }

        private IEnumerator Outfly(UnitRef t)
        {
            // lastOutfly records the start time before any early exit.
            lastOutfly = Time.time;
            Vector3 c0 = Aim(t);
            Vector3 rel = Centre - c0;
            // a0 is the creature's bearing around the aim point in degrees, with 0 along +z.
            float a0 = Mathf.Atan2(rel.x, rel.z) * Mathf.Rad2Deg;
            float sd = Random.value < 0.5f ? -1f : 1f;
            // OrbitScope carries the shared state that both its Orbit and Rear steps read.
            var orbit = new OrbitScope { self = this, t = t, c0 = c0, rel = rel, a0 = a0, sd = sd, ghostT = 0f };
            SonicBoom(Centre, fwd, 0.9f);
            Flap(2.4f, 40f);
            tuck = 1f;
            for (IEnumerator e = Over(1.5f, orbit.Orbit); e.MoveNext();)
                yield return null;

            // These are cleared before the target check, so an early exit leaves no roll or sweep
            // set.
            barrel = 0f;
            wingSweep = 0f;
            if (t.unit == null || t.Dead)
                yield break;

            // The station sits 3.6*S above the aim point and 2*S back along the line toward the
            // creature.
            Vector3 station = Aim(t) + Vector3.up * (3.6f * S) - (Aim(t) - Centre).normalized * (2f * S);
            // station must be stored before Rear runs.
            orbit.station = station;
            for (IEnumerator e = Over(0.2f, orbit.Rear); e.MoveNext();)
                yield return null;
            // which=2 rakes with both feet, at charge 1.3.
            for (IEnumerator e = Rake(t, 2, 1.3f, station); e.MoveNext();)
                yield return null;
            for (IEnumerator e = ClimbAway(); e.MoveNext();)
                yield return null;
        }

        private IEnumerator Peck(UnitRef t, float c)
        {
            calls.Play(KaijuCue.RodanGrowl, BeakTip(), 2.8f, 0.7f);
            // The cooldown grows with charge: c=1 gives 0.9+1.8 = 2.7 s.
            nextStrikeAt = Time.time + 0.9f + 1.8f * c;
            headBusy = true;
            for (IEnumerator e = Over(0.2f + 0.2f * c, (q, h) => {
                float u = Fx.SS(0f, 1f, q);
                TurnTo(Foot(t), 200f, h);
                headAim = C + bodyFwd * (1.4f * S) + Vector3.up * ((3.2f + 0.6f * c) * S);
                headLook = Aim(t);
                beakWant = (0.4f + 0.3f * c) * u;
                pitch = 32f + 8f * c * u;
                wingOpen = 0.2f * c * u;
                Wings(20f * u);
            }); e.MoveNext();)
                yield return null;

            // Only strong charges (1.25 and above) get the flash and a 0.1 s hold before the
            // lunge.
            if (c >= 1.25f)
            {
                Fx.Star(BeakTip(), 1.6f * S, PhPal.FireCore, 0.14f);
                for (IEnumerator e = Wait(0.1f); e.MoveNext();)
                    yield return null;
            }

            Vector3 start = BeakTip();
            for (IEnumerator e = Over(0.11f, (q, h) => {
                // The step is scaled by h/0.11, so with h summing to the 0.11 s duration the lunge
                // covers (0.6+1.2c)*S, which is 1.8*S at c=1.
                MoveBy(fwd * ((0.6f + 1.2f * c) * S * h / 0.11f));
                pitch = Mathf.Lerp(32f + 8f * c, 10f, q);
                crouch = 0.5f * c * q;
                // Without a unit, the beak aims at a point 4*S ahead.
                Vector3 inCry = t.unit != null ? Aim(t) : C + fwd * (4f * S);
                Vector3 gul = C + bodyFwd * (1.75f * S);
                Vector3 under = inCry - gul;
                headAim = gul + under.normalized * Mathf.Min(under.magnitude, 3.6f * S);
                headLook = inCry + under;
                beakWant = 1f;
            }); e.MoveNext();)
                yield return null;

            // The beak closes before the hit is applied.
            beakWant = 0f;
            Streak(start, BeakTip(), 0.8f * S, Pal.A(Color.white, 0.7f));
            BeakHit(c, t);
            for (IEnumerator e = Wait(0.08f + 0.08f * c); e.MoveNext();)
                yield return null;

            headBusy = false;
            for (IEnumerator e = Over(0.25f + 0.4f * c, (q, h) => {
                // u runs from 1 down to 0, so the charged pose eases back out.
                float u = 1f - Fx.SS(0f, 1f, q);
                pitch = Mathf.Lerp(32f, 10f, u);
                crouch = 0.5f * c * u;
                wingOpen = 0.2f * c * u;
                Wings(20f * u);
            }); e.MoveNext();)
                yield return null;
        }

        /// <summary>
        /// which=0 uses the left foot only, which=1 the right only, and any other value uses both.
        /// </summary>
        private IEnumerator Rake(UnitRef t, int which, float c, Vector3 station)
        {
            bool l = which != 1;
            bool r = which != 0;
            for (IEnumerator e = Over(0.1f + 0.08f * c, (q, h) => {
                Hover(station, h);
                Vector3 reach = C + bodyFwd * (1.3f * S) - bodyUp * (0.5f * S);
                if (l) { footAim[0] = reach - bodyRight * (0.7f * S); footW[0] = q; }
                if (r) { footAim[1] = reach + bodyRight * (0.7f * S); footW[1] = q; }
                Wings(45f * q);
                pitch = 42f + 6f * c * q;
            }); e.MoveNext();)
                yield return null;

            Vector3 at = t.unit != null ? Aim(t) : C + fwd * (4f * S);
            // through lies 1.6*S beyond the target, away from the body, so the claws follow
            // through it.
            Vector3 through = at + (at - C).normalized * (1.6f * S);
            // l0 and l1 trail the feet frame by frame for Claws, while s0 and s1 stay fixed as the
            // sweep's start points.
            Vector3 l0 = footPos[0];
            Vector3 l1 = footPos[1];
            Vector3 s0 = footPos[0];
            Vector3 s1 = footPos[1];
            for (IEnumerator e = Over(0.1f, (q, h) => {
                // The hover drifts 0.18*c of the way toward the target, which is 23.4% at c=1.3.
                Hover(Vector3.Lerp(station, at, 0.18f * c), h);
                if (l)
                {
                    footAim[0] = Vector3.Lerp(s0, through - bodyRight * (0.6f * S), q);
                    Claws(l0, footPos[0], 0.35f * S);
                    l0 = footPos[0];
                }
                if (r)
                {
                    footAim[1] = Vector3.Lerp(s1, through + bodyRight * (0.6f * S), q);
                    Claws(l1, footPos[1], 0.35f * S);
                    l1 = footPos[1];
                }
                Wings(Mathf.Lerp(45f, -40f, q));
                pitch = Mathf.Lerp(42f + 6f * c, 30f, q);
            }); e.MoveNext();)
                yield return null;

            // A two-footed rake passes 240 instead of 150.
            TalonHit(at, t, which == 2 ? 240f : 150f, c);
            for (IEnumerator e = Over(0.1f + 0.06f * c, (q, h) => {
                Hover(station, h);
                // Only the feet that raked fade their weights back to 0.
                if (l) footW[0] = 1f - q;
                if (r) footW[1] = 1f - q;
                Wings(-40f * (1f - q));
            }); e.MoveNext();)
                yield return null;
        }
    }
}
