/*
 * Three coroutines script the phoenix's aerial moves: a multi-phase sky duel against a hydra, a
 * sideways sonic dodge, and a swooping strike in three variants. Each one drives timed sub-phases
 * by stepping nested enumerators with MoveNext and yielding null once per frame, so they all
 * advance in lockstep with the frame loop. SkyBattle keeps the hydra's working position in a
 * DuelScope, whose fields the phase callbacks and the inline loops read and update in turn. Random
 * draws and two separate Wins(t) calls decide how the duel branches. The pose fields these
 * coroutines set, such as wingSweep, tuck, glow and headBusy, persist after each phase ends, so
 * later steps reset them explicitly.
 */
using System.Collections;
using UnityEngine;
using static FennoVio.Constants;

namespace FennoVio
{
    internal partial class Phoenix : MonoBehaviour, IKaiju, IBeamEvader
    {
        /// <summary>
        /// lastDuel is stamped before the SkyHold check, so a refused duel still records the
        /// attempt time, but inDuel is set only once the hydra agrees.
        /// </summary>
        private IEnumerator SkyBattle(UnitRef t)
        {
            lastDuel = Time.time;
            var hy = t.hydra;
            if (hy == null || !hy.SkyHold()) yield break;
            inDuel = true;
            var duel = new DuelScope { self = this, hy = hy, hyC = hy.Chest };
            // Gives the horizontal direction from the hydra to the phoenix. When the two are
            // within one unit horizontally, fwd is used instead; for example, an offset of (0.6,
            // 0, 0.8) has sqrMagnitude exactly 1, which is not greater than 1, so fwd wins.
            Vector3 away = Centre - duel.hyC; away.y = 0f; away = away.sqrMagnitude > 1f ? away.normalized : fwd;
            Vector3 lateral = Vector3.Cross(Vector3.up, away);
            float sky = groundY + 44f * S;
            duel.away = away;
            duel.p0 = Centre;
            duel.h0 = duel.hyC;
            // The climb targets put the phoenix 8·S further out along away at sky height, with the
            // hydra 5·S lower, so the hydra trails below and behind.
            duel.pTop = new Vector3(duel.p0.x, sky, duel.p0.z) + away * (8f * S);
            duel.hTop = new Vector3(duel.h0.x, sky - 5f * S, duel.h0.z);
            Flap(2.4f, 58f);
            // Over yields once per frame for 1.5 s while duel.Climb moves both fighters toward
            // pTop and hTop.
            IEnumerator step = Over(1.5f, duel.Climb);
            while (step.MoveNext()) yield return null;
            if (!Alive(hy)) { End(hy); yield break; }
            // THE CLIMB: accelerate away, weaving, with the rival trailing and charging a bolt
            Vector3 start = Centre;
            float climb = 0f;
            float speed = 18f * S;
            float bt = 0f;
            float lastBoom = 0f;
            float ghostT = 0f;
            Vector3 mouth = hy.NeckPoint(1, 1f);
            while (bt < 3.15f)
            {
                float dt = Time.deltaTime;
                bt += dt;
                // Speed blends from 18·S to 62·S, weighted by Fx.SS of bt over the 0.2 to 2.7
                // window, so the top speed arrives just before the charge phase.
                speed = Mathf.Lerp(18f * S, 62f * S, Fx.SS(0.2f, 2.7f, bt));
                climb += speed * dt;
                // Distance along away is accumulated in climb rather than computed as speed times
                // bt, so speed changes never make the path jump. On top of that sit a sideways
                // sine weave (13·S at 2.3 rad/s) and a vertical bob (4·S at 1.5 rad/s).
                Vector3 q = start + away * climb + lateral * (13f * S * Mathf.Sin(bt * 2.3f)) + Vector3.up * (4f * S * Mathf.Sin(bt * 1.5f));
                FlyThrough(q, dt);
                Flap(2.2f, speed > 40f * S ? 18f : 45f);
                wingSweep = Mathf.Lerp(0f, 30f, Fx.SS(15f * S, 50f * S, speed));
                tuck = 1f;
                Vector3 want = Centre - away * (17f * S) - Vector3.up * (1.5f * S);
                // Exponential smoothing that does not depend on frame rate; at dt = 1/60 each
                // frame closes about 3.9% of the gap (1 − e^−0.04).
                duel.hyC = Vector3.Lerp(duel.hyC, want, 1f - Mathf.Exp(-2.4f * dt));
                // Tethers the hydra to at most 34·S from the phoenix, so it can never fall out of
                // frame.
                if ((duel.hyC - Centre).magnitude > 34f * S)
                    duel.hyC = Centre + (duel.hyC - Centre).normalized * (34f * S);
                // The fifth argument follows −cos at the weave's 2.3 frequency, so its magnitude
                // peaks where the sideways offset crosses centre.
                HyFly(hy, duel.hyC, Centre, -Mathf.Cos(bt * 2.3f) * 25f, 0f, 1f, 0f);
                // The head-aim weight jumps from 0.3 to 0.9 at the same 2.7 s mark where the bolt
                // charge begins.
                hy.DirectHeads(Centre, bt > 2.7f ? 0.9f : 0.3f, true);
                mouth = hy.NeckPoint(1, 1f);
                // lastBoom starts at 0, so a boom fires on the first frame; after that one fires
                // each time speed has gained another 11·S. That gives about four booms, since
                // speed tops out at 62·S.
                if (speed - lastBoom > 11f * S)
                {
                    lastBoom = speed;
                    SonicBoom(Centre, bodyFwd, 1.1f);
                    Ghost(0.4f, Pal.A(Color.white, 0.4f));
                }
                for (int i = 0; i < 2; i++)
                    Streak(wingTip[i], wingTip[i] - bodyFwd * (speed * 0.15f), 0.3f * S, Pal.A(Color.white, 0.55f));
                Rush(bodyFwd, speed * 0.25f / S);
                Rush(bodyFwd, speed * 0.25f / S);
                ghostT -= dt;
                // Fire-coloured ghosts appear at most once every 0.1 s, and only above 35·S speed.
                if (ghostT <= 0f && speed > 35f * S)
                {
                    ghostT = 0.1f;
                    Ghost(0.22f, Pal.A(PhPal.FireCore, 0.3f));
                }
                if (bt > 2.7f)
                {
                    // charge runs from 0 to 1 over the last 0.45 s (bt 2.7 to 3.15), which grows
                    // the mouth star from 1·S to 4·S.
                    float charge = (bt - 2.7f) / 0.45f;
                    Fx.Star(mouth, (1f + 3f * charge) * S, HyPal.BoltCore, 0.06f);
                    // On about 60% of frames a short stray arc crackles around the mouth.
                    if (Random.value < 0.6f)
                        Bolt(mouth, mouth + Random.onUnitSphere * (3f * S), 0.2f * S, 0.06f);
                }
                yield return null;
            }
            if (!Alive(hy)) { End(hy); yield break; }
            // fall true means the phoenix evades the bolt and counter-strikes; false means it
            // takes the hit.
            bool fall = Wins(t);
            KaijuMusic.Moment(fall ? u : t, false);
            Vector3 from = mouth;
            Vector3 meet = Centre;
            // The bolt runs from the hydra's last tracked mouth point toward the phoenix's current
            // centre.
            Vector3 line = (meet - from).normalized;
            duel.line = line;
            ScreenFx.Hitstop(0.14f, 0.05f);
            if (fall)
            {
                // the bolt misses: jink aside, then strike back
                Ghost(0.6f, Pal.A(Color.white, 0.5f));
                // The side is picked at random, perpendicular to the bolt line, with an upward
                // tilt of 0.4 so the jink also climbs.
                Vector3 jink = Vector3.Cross(line, Vector3.up).normalized * (Random.value < 0.5f ? -1f : 1f) + Vector3.up * 0.4f;
                SonicBoom(meet, jink, 1.3f);
                // Both bolts end 45·S past the phoenix, so the shot visibly overshoots the spot it
                // vacated.
                Bolt(from, meet + line * (45f * S), 0.9f * S, 0.35f);
                Bolt(from, meet + line * (45f * S) + Random.insideUnitSphere * (3f * S), 0.5f * S, 0.3f);
                var pass = new PassScope { duel = duel, j0 = Centre, jink = jink };
                step = Over(0.12f, pass.Jink);
                while (step.MoveNext()) yield return null;
                Streak(meet, Centre, 2.4f * S, Pal.A(Color.white, 0.7f));
                pass.s0 = Centre;
                // The strafe endpoint lies 22·S beyond the hydra on the line from the phoenix
                // through it, plus 3·S up, so the pass cuts through and out the far side.
                pass.s1 = duel.hyC + (duel.hyC - pass.s0).normalized * (22f * S) + Vector3.up * (3f * S);
                step = Over(0.26f, pass.Strafe);
                while (step.MoveNext()) yield return null;
                // Clears the roll and sweep the strafe left behind before the gloat phase reads
                // the pose.
                barrel = 0f;
                wingSweep = 0f;
                pass.hs = duel.hyC;
                step = Over(0.9f, pass.Gloat);
                while (step.MoveNext()) yield return null;
                // The music value is captured before TakeShare changes the hydra's share, then
                // handed to Hit with the post-hit state.
                float before = KaijuMusic.Before(u, hy.MusicUnit);
                hy.TakeShare(0.12f);
                KaijuMusic.Hit(u, hy.MusicUnit, before);
                Struck(duel.hyC, Vector3.down, 1.5f);
            }
            else
            {
                // the bolt lands
                for (int i = 0; i < 3; i++)
                    Bolt(from, meet + Random.insideUnitSphere * (1.5f * S), (1.1f - 0.3f * i) * S, 0.3f);
                Fx3D.Flash(meet, HyPal.Bolt, 40f * S, 6f, 0.3f);
                Fx.Star(meet, 7f * S, HyPal.BoltCore, 0.2f);
                for (int i = 0; i < 2; i++)
                    Fx.Ring(meet, Fx.Rot(line, Vector3.up), (1f + i) * S, (11f + 5f * i) * S, 0.3f + 0.1f * i, Pal.A(HyPal.Bolt, 0.7f - 0.2f * i), true, true);
                Fx3D.Sparks(meet, -line, 26, 16f, HyPal.BoltCore, HyPal.Bolt, 0.08f);
                ScreenFx.Shake(2f, 0.5f);
                // Mirrors the hydra's 0.12 TakeShare in the other branch, so either outcome moves
                // the same amount.
                LoseShare(0.12f);
                hurtT = 0.4f;
                step = Over(0.8f, new StallScope { duel = duel, s0 = Centre }.Stall);
                while (step.MoveNext()) yield return null;
                // glow lights the eyes for the ram and is cleared again right after the clash.
                glow = 1f;
                Fx.Star(eyeT[0].position, 3f * S, PhPal.FireCore, 0.3f);
                Fx.Star(eyeT[1].position, 3f * S, PhPal.FireCore, 0.3f);
                SonicBoom(Centre, (duel.hyC - Centre).normalized, 1.4f);
            }
            if (!Alive(hy)) { End(hy); yield break; }
            duel.pa = Centre;
            duel.ha = duel.hyC;
            // The meeting point lies 55% of the way toward the hydra, raised to at least 30·S
            // above ground so the spiral that follows has room to drop.
            duel.M = Vector3.Lerp(duel.pa, duel.ha, 0.55f);
            duel.M.y = Mathf.Max(duel.M.y, groundY + 30f * S);
            Flap(2f, 30f);
            step = Over(0.42f, duel.Ram);
            while (step.MoveNext()) yield return null;
            wingSweep = 0f;
            // the clash
            Vector3 clash = Vector3.Lerp(Centre, duel.hyC, 0.5f);
            Fx.Clash(clash, Vector3.up, true);
            for (int i = 0; i < 3; i++)
            {
                // The outer rings face along the axis between the fighters; the middle ring lies
                // flat and takes the bolt colour.
                Quaternion rot = i != 1 ? Fx.Rot((duel.hyC - Centre).normalized, Vector3.up) : Fx.Rot(Vector3.up, Vector3.forward);
                Fx.Ring(clash, rot, (1f + i) * S, (12f + 5f * i) * S, 0.3f + 0.1f * i, Pal.A(i == 1 ? HyPal.Bolt : PhPal.Fire, 0.8f - 0.2f * i), true, true);
            }
            Fx3D.Sparks(clash, Vector3.up, 30, 16f, Color.white, PhPal.Fire, 0.08f);
            Fx3D.Flash(clash, Color.white, 40f * S, 5f, 0.2f);
            ScreenFx.Shake(2.4f, 0.6f);
            ScreenFx.Hitstop(0.16f, 0.04f);
            glow = 0f;
            // locked together, spiralling down
            float yaw = YawTo(clash, Centre);
            float drop = 0f;
            float lockT = 0.2f;
            int lockN = 0;
            bt = 0f;
            while (bt < 1.7f)
            {
                float dt = Time.deltaTime;
                bt += dt;
                // The drop rate grows linearly with bt, so over 1.7 s the pair falls 2·1.7 +
                // 3·1.7² ≈ 12.1·S in total.
                drop += (2f + 6f * bt) * S * dt;
                // The spin rate wobbles between 30 and 150 degrees per second.
                yaw += (90f + 60f * Mathf.Sin(bt * 3f)) * dt;
                // lockT and lockN are passed by ref, so Locked keeps its timers and counters
                // across frames.
                Locked(hy, clash - Vector3.up * drop, yaw, bt, ref lockT, ref lockN, dt);
                // Locked moves the hydra, so its chest is read back to keep duel.hyC current for
                // the finisher.
                duel.hyC = hy.Chest;
                yield return null;
            }
            if (!Alive(hy)) { End(hy); yield break; }
            Vector3 end = clash - Vector3.up * drop;
            // A second, independent Wins roll picks the finisher, so the decider can differ from
            // the bolt exchange's.
            bool dive = Wins(t);
            KaijuMusic.Moment(dive ? u : t, false);
            if (dive) step = FallingStar(hy, end, yaw);
            else step = Thunderbolt(hy, end, yaw);
            // Yielded whole, so Run also steps the timed phases the finisher yields.
            yield return step;
            // Reached only after the finisher; each early exit goes through End instead.
            inDuel = false;
        }

        // SONIC DODGE: vanish sideways in a straight line
        private IEnumerator SonicDodge(Vector3 from)
        {
            // The horizontal direction away from the threat, falling back to −fwd when the two
            // points are within 0.01 of each other.
            var o = pos - from; o.y = 0f; o = o.sqrMagnitude > 0.0001f ? o.normalized : -fwd;
            var side = Vector3.Cross(Vector3.up, o) * (Random.value < 0.5f ? -1f : 1f);
            // The random side is flipped if the point 20·S out cannot be stood on; the opposite
            // side is then used as is.
            if (!CanStand(pos + side * (20f * S))) side = -side;
            // sgn records whether the dash runs toward right or away from it, and is fed into
            // MoveRel's second argument.
            float sgn = Vector3.Dot(side, right) >= 0f ? 1f : -1f;
            // The dash ends between −2·S below and 4·S above the start height.
            float rise = Random.Range(-2f, 4f) * S;
            Fx.Star(eyeT[0].position, 2f * S, PhPal.FireCore, 0.18f); Fx.Star(eyeT[1].position, 2f * S, PhPal.FireCore, 0.18f);
            ScreenFx.Hitstop(0.16f, 0.04f);
            flapRate = 0f; wingOpen = 1f;
            IEnumerator step = Over(0.12f, (a, e) => { Wings(74f * a); pitch = 10f * a; tailSpread = a; });      // wings up
            while (step.MoveNext()) yield return null;
            Ghost(0.9f, Pal.A(Color.white, 0.6f));
            Fx.Star(C, 4f * S, Color.white, 0.12f);
            Fx3D.Flash(C, Color.white, 24f * S, 3f, 0.12f);
            var start = C;
            SonicBoom(C, side, 1f);
            float moved = 0f;
            bool second = false;
            step = Over(0.2f, (q, h) =>
            {
                // Per-frame dash length, taken from deltaTime and multiplied by smear.
                float d = 78f * S * Time.deltaTime * smear;
                Bolt(C - (side + up * (rise / L)) * (d * (1f - q)), C - (side + up * (rise / L)) * (d * (0.5f - q)), 0.32f * S, 0.06f);
                // The second flag makes the midpoint flash and return boom fire once, on the first
                // frame q passes 0.5.
                if (!second && q > 0.5f)
                {
                    second = true;
                    Fx.Star(C, 3f * S, Color.white, 0.12f);
                    Fx3D.Flash(C, Color.white, 20f * S, 3f, 0.1f);
                    SonicBoom(C, new Vector3(-side.x, 0f, -side.z), 1f);
                }
                MoveRel(side * d, new Vector3(side.x * sgn, rise / L, side.z * sgn));
                moved = q * 70f;
            });
            while (step.MoveNext()) yield return null;
            // Two layered streaks span the full dash, from the recorded start to where it ended.
            Streak(start, C, 3.2f * S, Pal.A(Color.white, 0.75f));
            Streak(start, C, 1.2f * S, Color.white);
            Fx.Ring(C, Fx.Rot(side, Vector3.up), 1f * S, 10f * S, 0.3f, Pal.A(Color.white, 0.6f), true, true);
            Flap(1.6f, 46f);
            flapPhase = Mathf.PI * 1.5f;
            step = Over(0.4f, (a, e) =>      // coast out and turn back
            {
                Wings(-60f * (1f - a));
                bank = 0f;
                // The sideways drift tapers linearly to zero as a reaches 1, while TurnTo swings
                // the body back toward the threat.
                MoveBy(side * (3f * S * (1f - a) * e / 0.4f));
                TurnTo(from, 220f, e);
                tailSpread = 1f - 0.7f * a;
            });
            while (step.MoveNext()) yield return null;
        }

        private IEnumerator Swoop(UnitRef t, int kind)
        {
            // Sets the next strike 2.2 to 3.7 s out, with an extra 1.5 s for kind 2.
            nextStrikeAt = Time.time + 2.2f + Random.Range(0f, 1.5f) + (kind == 2 ? 1.5f : 0f);
            var c = Commit(t);
            // Re-evaluated on each call, so it tracks the target. With c = 1 it lands 95% of the
            // way from C to the aim point, always 22·S above the current height.
            System.Func<Vector3> perch = () => { var r = C - c * ((C - Aim(t)) * 0.95f); r.y = C.y + 22f * S; return r; };
            Flap(1.2f, 40f);
            tuck = 1f;
            IEnumerator step = FlyTo(perch, 24f * S, 2.6f, 3f * S);
            while (step.MoveNext()) yield return null;
            // Abandons the move if the target died or vanished during the approach.
            if (t.unit == null || t.Dead) yield break;
            // A 0.25 s lunge from just behind the body toward a point one S above the aim.
            step = Over(0.25f, (a, e) =>
            {
                Vector3 lf = C - bodyFwd * (L * 0.18f) + Vector3.up * (0.12f * S), lg = Aim(t) + Vector3.up * S;
                FlyThrough(Vector3.Lerp(lf, lg, Fx.SS(0f, 1f, a)), Time.deltaTime);
            });
            while (step.MoveNext()) yield return null;
            if (kind == 0)
            {
                // A stronger commit (c of at least 1.25) flashes a star between the feet before
                // the single rake.
                if (c >= 1.25f) Fx.Star((footPos[0] + footPos[1]) * 0.5f, 1.8f * S, PhPal.FireCore, 0.14f);
                step = Rake(t, 2, c, perch());
                while (step.MoveNext()) yield return null;
            }
            else if (kind == 1)
            {
                // BEAK STRIKE
                headBusy = true;
                // The gape lengthens with commitment; for example, c = 1 gives 0.26 s.
                step = Over(0.16f + 0.1f * c, (a, e) =>      // gape
                {
                    headAim = C + bodyFwd * (1.2f * S) + bodyUp * (2.6f * S);
                    headLook = Aim(t);
                    beakWant = 0.7f * a;
                });
                while (step.MoveNext()) yield return null;
                // The beak tip is captured after the gape, so the streak spans only the snap
                // itself.
                var beakFrom = BeakTip();
                step = Over(0.1f, (a, e) => beakWant = Mathf.Pow(a, 1.2f));
                while (step.MoveNext()) yield return null;
                beakWant = 0f;
                Streak(beakFrom, BeakTip(), 0.8f * S, Pal.A(Color.white, 0.7f));
                BeakHit(c, t);
                step = Wait(0.12f);
                while (step.MoveNext()) yield return null;
                headBusy = false;
            }
            else
            {
                // Up to four rakes alternate between the two legs (0, 1, 0, 1), the last one
                // harder at 1.3; the loop stops early if the target is lost.
                for (int k = 0; k < 4 && t.unit != null && !t.Dead; k++)
                {
                    step = Rake(t, k % 2, k == 3 ? 1.3f : 0.8f, perch());
                    while (step.MoveNext()) yield return null;
                }
            }
            // Foot weights and wing pose are cleared so the climb-away starts from a neutral pose.
            footW[0] = 0f; footW[1] = 0f; Wings(0f);
            Flap(1.9f, 55f);
            step = Over(0.9f, (a, e) =>      // climb away
            {
                alt = alt + 9f * S * e;
                airSpeed = Mathf.MoveTowards(airSpeed, 16f * S, 20f * S * e);
                MoveBy(fwd * (airSpeed * e));
                pitch = 22f * (1f - a);
                tuck = a;
                tailSpread = 1f - 0.7f * a;
                tailLift = 0f;
            });
            while (step.MoveNext()) yield return null;
        }
    }
}
