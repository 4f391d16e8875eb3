using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FennoVio
{
    partial class Leviathan : MonoBehaviour, IKaiju, IBeamEvader
    {
        #region Spectacle set pieces

        /// <summary>
        /// Leaping tail slam on t: rises, flips over while the tail whips down, and strikes the
        /// ground. A titan it can't beat side-steps and knocks it back instead.
        /// </summary>
        IEnumerator TailSlam(UnitRef t)
        {
            lastSlam = Time.time;
            // giant is always true for a non-titan, so "big && !giant" picks out exactly a titan
            // that Wins rejects.
            bool big = IsTitan(t), giant = !big || Wins(t);
            bool bid = false;
            IEnumerator run = Over(0.6f, (p, k) =>
            {
                SitHigh();
                if (IsTitan(t))
                {
                    float g = Hydra.Flat(Foot(t), pos);
                    MoveBy(fwd * Mathf.Clamp(g - 16f * S, -2f * S, 6f * S), false);
                }
            });
            // Each step of the inner routine takes one frame; whatever it yields is dropped.
            while (run.MoveNext())
                yield return null;
            Fx.Star(TailTip(), 2.4f * S, Color.white, 0.22f);
            run = Wait(0.14f);
            while (run.MoveNext())
                yield return null;

            // set-up: the distance to close, how far it rises, and how hard the tip strikes
            float len = Hydra.Flat(Foot(t), pos);
            // With S = 1: len 20 gives over 4, len 10 clamps to -2, len 30 clamps to 6.
            float over = Mathf.Clamp(len - 16f * S, -2f * S, 6f * S);
            // The result is always within 0.4..1. With S = 1 and len 20 (over 4): (20 - 4 - 9) / 8
            // = 0.875, so reach = 0.925.
            float reach = Mathf.Clamp01((len - over - 9f * S) / (8f * S)) * 0.6f + 0.4f;
            Vector3 lead = fwd;
            // Picked once, so any side-step during the flip goes one way.
            Vector3 dodge = right * (UnityEngine.Random.value < 0.5f ? -1f : 1f);

            Thud(pos, 1.4f);
            fly = 1f;
            ball = 0.3f;
            rear = 0f;
            crouch = 0f;
            pitchAdd = 0f;
            jawWant = 0f;
            armW[0] = 0f; armW[1] = 0f;

            // the body flips over while the tail whips round and down
            bool snapped = false, stepped = false, rebounded = false, bud = false;
            float sp = 0f;
            Vector3 tip0 = TailTip(), pt0 = tailPts[10];
            while (sp < 1.05f)
            {
                float dt = Time.deltaTime;
                sp += dt;
                float t01 = Mathf.Clamp01(sp / 1.05f);
                // Summed over the 1.05 s flip this covers about `over`, spread evenly.
                MoveBy(lead * (over * dt / 1.05f), false);
                // Peaks at 6.5 S halfway through the flip and is zero at both ends.
                air = 6.5f * S * Mathf.Sin(t01 * Mathf.PI);
                spin = 360f * Fx.SS(0f, 1f, t01);
                tailW = snapped ? 0f : 1f;
                tailReach = snapped
                    ? Mathf.Max(0f, tailReach - 2.2f * dt)
                    : Mathf.Max(reach, 0.85f) * Fx.SS(50f, 120f, spin);
                tailStiff = snapped ? 0.2f : 1f; // crisp on the way up/into the slam, slack after it
                float ang = Mathf.Min(spin - 55f * (1f - Fx.SS(60f, 110f, spin)) + 70f * Fx.SS(100f, 190f, spin), 215f);
                tailDir = Quaternion.AngleAxis(ang, right) * -fwd;

                // light trails behind the moving sections; the little hook ball stays bright
                if (!snapped && spin > 90f)
                {
                    float a = Fx.SS(90f, 140f, spin);
                    for (int i = 3; i < TailN; i += 2)
                        Glyphs.Glow(tailPts[i], 0.2f * S, (0.9f + 0.6f * i / 20f) * S,
                            Pal.A(Color.white, 0.35f * a));
                    Glyphs.Glow(TailTip(), 0.4f * S, 2.6f * S, Pal.A(Color.white, 0.6f * a));
                }

                Vector3 tip = TailTip(), p10 = tailPts[10];
                // bud makes this burst fire only once per slam.
                if (!snapped && !bud && spin >= 120f)
                {
                    bud = true;
                    // Falls back to fwd when the tip sits on tailPts[2], so a zero vector is never
                    // normalized.
                    Fx.Ring(tailPts[10], Fx.Rot((tip - tailPts[2]).sqrMagnitude > 1e-4f
                        ? (tip - tailPts[2]).normalized : fwd, Vector3.up), 0.6f * S, 5f * S, 0.2f,
                        Pal.A(Color.white, 0.6f), true);
                    for (int i = 4; i < TailN; i += 3)
                        Fx.Star(tailPts[i], 1.2f * S, Color.white, 0.08f);
                }
                if (!snapped)
                {
                    Fx.Line(tip0, tip, 2.2f * S, Pal.A(Color.white, 0.85f), 0.55f, true);
                    Fx.Line(pt0, p10, 1.3f * S, Pal.A(Color.white, 0.55f), 0.4f, true);
                    // wind streaks at the tip once it's whipping
                    Vector3 motion = tip - tip0;
                    if (spin > 70f && motion.sqrMagnitude > 1e-6f)
                    {
                        motion = motion.normalized;
                        for (int i = 0; i < 3; i++)
                        {
                            Vector3 q = tailPts[UnityEngine.Random.Range(6, TailN)]
                                + UnityEngine.Random.insideUnitSphere * (0.8f * S);
                            Fx.Line(q, q - motion * (UnityEngine.Random.Range(3f, 6f) * S), 0.2f * S,
                                Pal.A(Color.white, 0.55f), 0.16f, true);
                        }
                    }
                }
                // Updated after the trails are drawn, so each frame's trail runs from last frame's
                // point to this one.
                tip0 = tip; pt0 = p10;

                // the apex — the big hitstop
                if (!rebounded && spin >= 80f)
                {
                    rebounded = true;
                    ScreenFx.Hitstop(1.20f, 0.40f);
                    Fx.Ring(midP, Fx.Rot(right, Vector3.up), 2f * S, 13f * S, 0.3f, Pal.A(Color.white, 0.4f));
                }

                // a titan it can't floor side-steps under the swing
                if (big && !giant && !stepped && spin > 70f)
                {
                    stepped = true;
                    // The bid is kept so both exits can undo it.
                    bid = Bid(t);
                    SideStep(t, dodge * (6f * S), 0.3f);
                }

                // the strike: once it's over the top and the tip meets the ground, or the flip runs out
                if (!snapped && spin > 175f && (tip.y <= groundY + 0.9f * S || spin >= 300f))
                {
                    snapped = true;
                    // Cuts the apex hitstop short so the impact lands at once.
                    ScreenFx.EndHitstopNow();
                    Vector3 land = OnGround(TailTip()); // where the tip comes down
                    TailFall(lead);

                    // Integer division: with TailN = 20 this smashes at points 5, 12 and 19.
                    for (int i = 1; i <= 3; i++)
                        Smash(OnGround(tailPts[TailN * i / 3 - 1]), 4.2f * S, 400f, Vector3.up * 15f, true, t);

                    if (!big && t.unit != null && !t.Dead && Hydra.Flat(t.Center, land) < 5f * S)
                        Hurt(t, 400f, Vector3.up * 15f + lead * 6f);
                    // The radius grows with the titan's size: half of SizeOf is added to 6 S.
                    if (big && giant && t.unit != null && !t.Dead && Hydra.Flat(Foot(t), land) < 6f * S + 0.5f * Hydra.SizeOf(t))
                    {
                        Share(t, 0.2f);
                        Floor(t, lead, 24f);
                    }
                }
                yield return null;
            }
            // Also ends the apex hitstop if the loop ran out without a strike.
            ScreenFx.EndHitstopNow();
            // Pose values are reset so the next move starts from neutral.
            spin = 0f; air = 0f; fly = 0f; ball = 0f;
            tailStiff = 0f; tailW = 0f; tailReach = 0f;
            Thud(pos, 2f);
            sagFv -= 3f * S; sagRv -= 3f * S;
            crouch = 1.2f;

            // a titan it can't floor strikes back: the head is knocked away, the body hops back and rebounds
            if (big && !giant && t.unit != null && !t.Dead)
            {
                run = Over(0.4f, (p, k) =>
                {
                    Vector3 back = pos - Foot(t);
                    back.y = 0f;
                    back = back.sqrMagnitude > 1e-4f ? back.normalized : -fwd;
                    headBusy = true;
                    headAim = Vector3.Lerp(headAim, midP - back * (5f * S) - Vector3.up * (3f * S), k);
                });
                while (run.MoveNext())
                    yield return null;
                Vector3 cast = pos - Foot(t);
                cast.y = 0f;
                cast = cast.sqrMagnitude > 1e-4f ? cast.normalized : -fwd;
                Struck(midP - cast * (2f * S), cast, 2f);
                LoseShare(0.2f);
                // The yield break below skips the Unbid at the end, so the bid is undone here too.
                if (bid)
                    Unbid(t);
                fly = 1f;
                crouch = 0f;
                run = Over(0.42f, (p, k) =>
                {
                    air = 4f * S * Mathf.Sin(p * Mathf.PI);
                    // At 8 S per second for 0.42 s the hop carries it back about 3.4 S.
                    MoveBy(cast * (8f * S * Time.deltaTime), false);
                });
                while (run.MoveNext())
                    yield return null;
                air = 0f;
                Thud(pos, 2.4f);
                run = Wait(0.22f);
                while (run.MoveNext())
                    yield return null;
                run = Rebound(cast, 16f * S, 1.2f);
                while (run.MoveNext())
                    yield return null;
                yield break;
            }

            if (bid)
                Unbid(t);
            run = Wait(0.25f);
            while (run.MoveNext())
                yield return null;
            run = Over(0.55f, (p, k) => SkimTail(1f - p, 1f, fwd));
            while (run.MoveNext())
                yield return null;
        }

        /// <summary>
        /// The tail spin — it whips the tail round across the ground, sweeping wide and knocking anyone
        /// it reaches. A titan it can't beat at full speed is held in <see cref="TailCaught"/>.
        /// </summary>
        IEnumerator TailSpin()
        {
            lastSpin = Time.time;
            // Kept for the whole spin, so the turn, the bank and the trails all agree.
            float sd = UnityEngine.Random.value < 0.5f ? -1f : 1f; // the side it turns toward
            IEnumerator run = Over(0.5f, (p, k) => SitHigh());
            while (run.MoveNext())
                yield return null;
            // Foes are tracked by id so each one is struck once. Early titans are removed again so
            // they can be struck later.
            var hit = new HashSet<int>();
            UnitRef caught = null;
            float rate = 0f, started = 0f, burst = 0f, ghost = 0f, total = 0f, puff = 0f;
            Vector3 tip0 = TailTip(), pt0 = tailPts[10];
            while (caught == null)
            {
                float dt = Time.deltaTime;
                started += dt;
                // After 2.8 s the goal drops to 260 and the spin winds down.
                float goal = started > 2.8f ? 260f : Mathf.Lerp(150f, 940f, Mathf.Pow(Fx.SS(0.25f, 1.25f, started), 1.6f));
                // At 2200 degrees per second squared, 0 to 940 takes at least 0.43 s, and 940 back
                // to 260 takes about 0.31 s.
                rate = Mathf.MoveTowards(rate, goal, 2200f * dt); // easing in like a crank being wound up
                // u is 0.5 at rate 470 and 1 at rate 940 or more.
                float u = Mathf.Clamp01(rate / 940f);
                yaw += sd * rate * dt;
                total += rate * dt;
                for (int i = 0; i < 4; i++)
                    legs[i].set = false;
                crouch = 0.8f; // the spin's footing
                roll = sd * (6f + 9f * u); // banked into the whirl
                tailW = 1f;
                tailStiff = Mathf.Lerp(0.45f, 0.7f, u); // looser warm-up, crisp at full speed
                tailDir = ((-fwd) + Vector3.up * (Mathf.Lerp(0.7f, 0.05f, u) + 0.14f * Mathf.Sin(started * 9f))
                    + right * (sd * 0.3f * u)).normalized; // the tip flattening out as it speeds up
                if (target != null && target.unit != null)
                { // it edges toward them while it spins
                    Vector3 toT = Foot(target) - pos;
                    toT.y = 0f;
                    // Compared squared, so it only closes in while the target is farther than 3 S.
                    if (toT.sqrMagnitude > 9f * S * S)
                        MoveBy(toT.normalized * (2.2f * S * u * dt), true);
                }

                // the rim trails — the real tip
                Vector3 tipNow = TailTip(), ptNow = tailPts[10];
                Vector3 seg = tipNow - tip0,
                    heading = seg.sqrMagnitude > 1e-6f ? seg.normalized : right * sd;
                Fx.Line(tip0, tipNow, (0.8f + 1f * u) * S, Pal.A(Color.white, 0.75f), 0.16f + 0.1f * u, true);
                Fx.Line(pt0, ptNow, (0.5f + 0.6f * u) * S, Pal.A(Color.white, 0.5f), 0.14f, true);
                tip0 = tipNow;
                pt0 = ptNow;
                if (u > 0.3f)
                {
                    for (int i = 0; i < 2; i++)
                    {
                        Vector3 q = tailPts[UnityEngine.Random.Range(5, TailN)]
                            + Vector3.up * (UnityEngine.Random.Range(-0.5f, 1.2f) * S);
                        Fx.Line(q, q - heading * (UnityEngine.Random.Range(3f, 6f) * S * u), 0.16f * S,
                            Pal.A(Color.white, 0.5f), 0.1f, true);
                    }
                    if (UnityEngine.Random.value < 0.7f)
                        Arc(midP + Vector3.up * (UnityEngine.Random.Range(-0.8f, 1.6f) * S),
                            UnityEngine.Random.Range(3.2f, 4.8f) * S, UnityEngine.Random.Range(0f, 360f),
                            -sd * UnityEngine.Random.Range(35f, 70f) * u, 0.14f * S);
                }

                burst -= dt;
                // The wait between bursts drops from 0.34 s at u = 0 to 0.11 s at u = 1. It is
                // reset rather than added to, so at most one burst fires per frame.
                if (burst <= 0f)
                {
                    burst = Mathf.Lerp(0.34f, 0.11f, u); // the burst rate climbs with the speed
                    Fx.Ring(OnGround(pos) + Vector3.up * (0.5f * S), Fx.Rot(Vector3.up, Vector3.forward),
                        4f * S, (9f + 5f * u) * S, 0.22f, Pal.A(Color.white, 0.2f + 0.3f * u));
                    Fx.Blast(OnGround(pos), 13f * S, 1f + 3.5f * u); // the earth scuffing under the whip
                    ScreenFx.Shake(0.1f + 0.25f * u, 0.12f);
                }
                puff -= dt;
                if (puff <= 0f)
                {
                    puff = 0.05f;
                    Fx3D.DustPuff(OnGround(tipNow) + Vector3.up * 0.4f, (1.2f + 1.4f * u) * S);
                    // and a puff on a rim circling round it
                    Vector3 rim = Quaternion.Euler(0f, sd * total * 0.37f, 0f) * Vector3.forward;
                    Fx3D.DustPuff(
                        OnGround(pos + rim * ((3f + 4f * u) * S)) + Vector3.up * 0.3f,
                        2f * S);
                    if (u > 0.5f)
                        Fx3D.Pebbles(OnGround(tipNow) + Vector3.up * 0.2f, heading + Vector3.up, 2, 8f, S);
                }
                ghost -= dt;
                // ghost keeps running down below zero while u <= 0.6, so the first afterimage
                // comes as soon as u passes 0.6.
                if (ghost <= 0f && u > 0.6f)
                {
                    // afterimages once it's whirling fast
                    ghost = 0.14f;
                    Ghost(0.16f);
                }

                // anyone the sweep reaches is hit once
                Vector3 @out = tailPts[13] - pos;
                @out.y = 0f;
                for (int i = 0; i < foes.Count; i++)
                {
                    UnitRef f = foes[i];
                    if (f.unit == null || f.Dead || hit.Contains(f.id) || !Reachable(f)
                        || !TailSweeps(f, @out, rate * dt)) continue;
                    hit.Add(f.id);
                    Vector3 at = Aim(f);
                    Fx.Clash(at, heading, true);
                    Fx.Ring(at, Fx.Rot(heading, Vector3.up), 0.5f * S, 5f * S, 0.2f, Pal.A(Color.white, 0.6f));
                    ScreenFx.Shake(0.7f, 0.15f);
                    if (!IsTitan(f))
                    { // a normal is just barrelled away by the whirl
                        // Damage runs from 168 at u = 0 to 420 at u = 1.
                        Hurt(f, 420f * (0.4f + 0.6f * u));
                        Slam.Launch(f, heading, Hydra.SizeOf(f), Hydra.Weight(f));
                        continue;
                    }
                    // Below half speed (rate < 470) a titan is never caught or hurled.
                    if (u < 0.5f)
                    { // early — plain damage, and it can be swept again
                        Hurt(f, 200f);
                        hit.Remove(f.id);
                        continue;
                    }
                    if (Wins(f))
                    { // the tip kicks it clear
                        Share(f, 0.2f);
                        ScreenFx.Hitstop(0.1f, 0.05f);
                        Fx.Line(at, at + heading * (26f * S), 1f * S, Pal.A(Color.white, 0.45f), 0.3f, true);
                        Hurl(f, heading, 26f * S); // and carries on spinning
                        continue;
                    }
                    // Setting caught ends the while loop as well as this for loop.
                    caught = f;
                    break; // the beast has it on the rim
                }
                yield return null;
                // Checked after the yield, so the last sweep still gets its frame.
                if (started >= 3.2f && caught == null) break; // it spent itself without catching anyone
            }

            if (caught != null)
            {
                run = TailCaught(caught, sd);
                while (run.MoveNext())
                    yield return null;
            }
            else
            {
                run = Over(0.7f, (p, k) => SkimTail(1f - p, 0f, -right * sd)); // the tail climbs out
                while (run.MoveNext())
                    yield return null;
            }
        }
        #endregion

        #region The previous boss's ground moves

        /// <summary>
        /// A sidelong dash past the target: the head lunges at it while the body sweeps across, then it
        /// claws if the target is still in reach.
        /// </summary>
        IEnumerator Weave(UnitRef a)
        {
            // The dash goes to the side away from the target. A target exactly ahead counts as on
            // the right.
            float side = Vector3.Dot(Foot(a) - pos, right) >= 0f ? -1f : 1f;
            Vector3 startHead = headPos, startChest = chestP;
            Vector3 sideV = right * side;

            Vector3 kb = chestP - Aim(a);
            kb = kb.sqrMagnitude > 1e-4f ? kb.normalized : -fwd;
            Fx.Star(headPos + headT.right * (side * 0.8f * S) + headT.up * (0.5f * S), 2.2f * S, LePal.Eye, 0.2f);
            ScreenFx.Hitstop(0.12f, 0.05f);
            Ghost(0.6f);
            Fx.Line(chestP - kb * (6f * S), chestP + kb * (6f * S), 0.7f * S, Pal.A(Color.white, 0.5f), 0.3f, true);
            // The head stays busy through the dash and the recovery, and is cleared after them.
            headBusy = true;
            float moved = 0f;
            int ghosts = 0;
            IEnumerator run = Over(0.3f, (p, k) =>
            {
                // across: head catches now, chest follows with drag
                Vector3 toS = Foot(a) - pos;
                // Cross with up drops the height and turns the direction 90°, then side picks which
                // way. It is recomputed every frame as the target moves.
                toS = Vector3.Cross(Vector3.up, toS.sqrMagnitude > 1e-4f ? toS : fwd).normalized * side;
                headAim = Vector3.Lerp(headAim, Aim(a), 0.2f);
                BodyDir(B.Mid, toS, 6f * p);
                BodyDir(B.Fwd, toS, 15f * p);
                BodyDir(B.Aft, -toS, 9f * p);
                BodyDir(B.Tail, -toS, 16f * p);
                BodyDir(B.Chest, toS, 370f * p);
                BodyDir(B.Head, toS, 350f * p);
                Turn(toS);
                crouch = 0.8f;
                SkimTail(0f, 0f, -sideV); // the tail straightens out along the seabed, out of the way
                bodyStretchZ = Mathf.Min(moved, 6f * S);
                // One afterimage as k passes 0.5 and each further 0.1, at most one per frame.
                if (k > ghosts / 10f + 0.5f)
                {
                    Ghost(0.4f);
                    ghosts++;
                }

                // The stretch uses last frame's value and is capped at 6 S. moved gets to about
                // 9.6 S in 0.3 s.
                moved = Mathf.MoveTowards(moved, 15f * S, 32f * S * Time.deltaTime);
                // At 32 S per second over 0.3 s the body travels about 9.6 S.
                MoveBy(toS * (32f * S * Time.deltaTime), false);
            });
            while (run.MoveNext())
                yield return null;
            Streak(startHead, headPos, 1.6f * S);
            Streak(startChest, chestP, 2.2f * S);
            Fx.Ring(chestP, Fx.Rot(sideV, Vector3.up), 0.8f * S, 7f * S, 0.25f, Pal.A(Color.white, 0.5f));
            Fx3D.DustBlast(OnGround(pos), 2f * S);
            run = Over(0.38f, (p, k) => { BodyDir(B.Mid, sideV, 24f * p); BodyDir(B.Fwd, sideV, 22f * p); });
            while (run.MoveNext())
                yield return null;
            weave = twist = pitchAdd = roll = crouch = 0f;
            headBusy = false;
            // It claws only if the target is alive, reachable and within 12 S (giant) or 8 S.
            // Otherwise it waits 0.3 s.
            run = a.unit != null && !a.Dead && Reachable(a)
                && Hydra.Flat(Foot(a), pos) < (a.Giant ? 12f : 8f) * S
                ? Claw(a, 1.45f)
                : Wait(0.3f);
            while (run.MoveNext())
                yield return null;
        }
        #endregion
    }
}
