/*
 * Plays three scripted phoenix sequences as coroutines: a burning gust, a crash to the ground, and
 * a dive that can lead into a titan seize-and-fling. Each sequence runs the nested enumerators
 * from Over and Wait inline with while (MoveNext) yield return null, so the calling coroutine
 * waits one frame per inner step until that timed step ends. Poses come from shared fields such as
 * alt, bank, yaw, wingOpen, wingAdd and flapRate, which the steps keep overwriting. Dive can end
 * in Crash when a titan clash is lost, and Crash sets the crashing flag that stops BurningGust's
 * callbacks from writing those fields.
 */
using System.Collections;
using BepInEx;
using UnityEngine;

namespace FennoVio
{
    /// <summary>
    /// The Phoenix boss: its burning gust, crash landing and dive attacks.
    /// </summary>
    internal partial class Phoenix : MonoBehaviour, IKaiju, IBeamEvader
    {
        // ---------- attacks ----------
        private System.Collections.IEnumerator BurningGust(UnitRef t)
        {
            System.Collections.IEnumerator run;
            lastGust = Time.time;
            // The windup lasts one second, and the Over callback uses k as the progress fraction
            // that drives the altitude wave, the flap rate and the late aiming ring.
            run = Over(1f, delegate (float k, float e)
            {
                // Once Crash has set crashing, every callback in this method returns early, so the
                // crash pose is not overwritten mid-fall.
                if (crashing) return;
                yaw = yaw + 90f * Time.deltaTime;
                pitch = 0f;
                bank = Mathf.Lerp(bank, -14f, 0.1f);
                // The target height follows one sine cycle: at k = 0.25 it is groundY + 18S and at
                // k = 0.75 it is groundY. MoveTowards limits the change to 3S per second, so the
                // bird lags behind the wave.
                alt = Mathf.MoveTowards(alt, groundY + (9f + 9f * Mathf.Sin(k * Mathf.PI * 2f)) * S, 3f * S * Time.deltaTime);
                wingOpen = 0.55f;
                wingAdd[0] = 40f;
                wingAdd[1] = -20f;
                // This is one sine cycle over the windup, so the flap rate swings between 0.1 and
                // 0.9.
                flapRate = 0.5f + 0.4f * Mathf.Sin(k * 6.28f);
                // The aim ring is drawn only in the last 40 percent of the windup, pointed from
                // Centre toward the current aim on each step.
                if (k > 0.6f)
                {
                    Vector3 aim = Aim(t);
                    Fx.Ring(Centre, Fx.Rot((aim - Centre).normalized, Vector3.up), 0.2f * S, 2.8f * S, 0.12f, Pal.A(Color.white, 0.6f), true, true);
                }
                headBusy = true;
            });
            while (run.MoveNext()) yield return null;

            // release two S ahead of it: a sonic boom, a heat bloom, a thud, a gust wave
            Vector3 dir = fwd;
            // The release point and direction are captured once after the windup, so all four
            // effects and GustWave start from the same place.
            Vector3 c = C + fwd * (2f * S);
            ScreenFx.Hitstop(0.1f, 0.05f);
            SonicBoom(c, dir, 1.6f);
            Blaze(c, 2f);
            Thud(pos, 1.4f);
            // GustWave is started as its own coroutine, so it proceeds independently of the
            // recovery poses below.
            StartCoroutine(GustWave(c, dir));
            // Recovery is a short wing snap, a quarter-second hold, then the wings eased back
            // open, and each of these checks crashing like the windup.
            run = Over(0.16f, delegate (float k, float e) { if (crashing) return; wingOpen = 0.4f; wingAdd[0] = 50f; wingAdd[1] = -30f; });
            while (run.MoveNext()) yield return null;
            run = Wait(0.25f);
            while (run.MoveNext()) yield return null;
            run = Over(0.7f, delegate (float k, float e) { if (crashing) return; wingOpen = 0.6f; wingAdd[0] = 30f; wingAdd[1] = -20f; });
            while (run.MoveNext()) yield return null;
        }

        // ---------- crash ----------
        private System.Collections.IEnumerator Crash(Vector3 away, float hold)
        {
            System.Collections.IEnumerator run;
            // crashing is set first so the gust callbacks stop writing the pose from this frame
            // on.
            crashing = true;
            downT = 3f;
            glow = 0f;
            beakWant = 0.6f;
            // floor is the resting altitude that both branches end at, and alt is pinned to it
            // afterwards.
            float floor = 1.3f * S;
            // Current height alone picks the branch: above 4.5S the bird falls in a spinning dive,
            // otherwise it drops in place.
            if (alt > 4.5f * S)
            {
                // CRASH DIVE: wings tight, pitched down, accelerating into the ground, trailing sparks
                float v = 0f, tt = 0f;
                flapRate = 0f;
                // Fall speed grows by 34S per second squared, and alt is clamped at floor. From
                // alt 20 with S = 1 and floor 1.3, the 18.7 drop takes about sqrt(2 × 18.7 / 34) ≈
                // 1.05 s, well inside the 4 s cap that ends the loop if the floor is never
                // reached.
                while (alt > floor && tt < 4f)
                {
                    float dt = Time.deltaTime; tt += dt;
                    v += 34f * S * dt;
                    alt = Mathf.Max(floor, alt - v * dt);
                    barrel = barrel + 480f * dt;
                    yaw = yaw + 160f * dt;
                    pitch = -35f;
                    wingOpen = 0.6f; wingAdd[0] = 60f; wingAdd[1] = -30f; tuck = 0.3f;
                    // The body drifts along away at 7S per second while falling.
                    MoveBy(away * (7f * S * dt));
                    if (UnityEngine.Random.value < 0.6f) Fx3D.Embers(C, 3, 2f * S, false);
                    Rush(Vector3.down, 6f);
                    yield return null;
                }
                barrel = 0f;
                aloft = false;
                Thud(pos, 3f);
                SlamFx(OnGround(pos), away);
            }
            else
            {
                // In the low branch, aloft is cleared before the drop, and alt is eased from its
                // starting value to floor over 0.22 s.
                aloft = false;
                float a0 = alt;
                run = Over(0.22f, delegate (float k, float e) { alt = Mathf.Lerp(a0, floor, Fx.Back(k)); });
                while (run.MoveNext()) yield return null;
                Thud(pos, 2.4f);
                Fx.GroundCrack(OnGround(pos), Vector3.up, 7f * S, false, false, false);
            }
            // modeSince and groundStay are stamped only once the body has reached the floor,
            // whichever branch ran.
            modeSince = Time.time;
            groundStay = 3.5f;
            // grounded: it lies rolled over, wings askew, for hold seconds more
            limp = 1f; pitch = 0f; bank = 78f;
            alt = floor;
            wingOpen = 0.45f; wingAdd[0] = 30f; wingAdd[1] = -20f; flapRate = 0f;
            // The wobble term 10 sin(12k)(1 − k) fades to zero at k = 1, leaving a steady
            // 78-degree bank.
            run = Over(0.5f, delegate (float k, float e) { bank = 78f + 10f * Mathf.Sin(k * 12f) * (1f - k); headBusy = true; });
            while (run.MoveNext()) yield return null;
            // The grounded hold lasts 1.6 + hold seconds in total. Dive passes hold = −0.8, which
            // gives 0.8 s.
            run = Wait(1.6f + hold);
            while (run.MoveNext()) yield return null;
            limp = 0f;
            Fx3D.DustBlast(OnGround(pos), 2.5f * S);
            run = Over(0.8f, delegate (float k, float e) { bank = Mathf.Lerp(78f, 0f, Fx.Back(k)); });
            while (run.MoveNext()) yield return null;
        }

        // ---------- the dive ----------
        private System.Collections.IEnumerator Dive(UnitRef t)
        {
            System.Collections.IEnumerator run;
            lastDive = Time.time;
            // Titan status is read once here, and it decides the branch taken after the lock.
            bool titan = IsTitan(t);
            Flap(1.8f, 40f); tuck = 1f;
            float st = 0f;
            float tickT = 0f;
            // The skim lasts at most 1.2 s. It steers toward a point 4.5S above ground at the
            // target's foot, or 20S ahead if the target unit is gone.
            while (st < 1.2f)
            {
                float dt = Time.deltaTime; st += dt;
                Vector3 aim = t.unit != null ? Foot(t) : pos + fwd * (20f * S);
                Steer(new Vector3(aim.x, groundY + 4.5f * S, aim.z), 32f * S, dt, 120f);
                wingSweep = 18f; // hands swept back
                // ground tick: dust, pebbles and rocks thrown up under the skim
                tickT -= dt;
                // tickT makes the debris fire every 0.05 s rather than every frame. The s loop
                // runs for s = −1 and s = 1, giving one dust puff on each side.
                if (tickT <= 0f)
                {
                    tickT = 0.05f;
                    Vector3 gp = OnGround(pos - fwd * (3f * S));
                    for (int s = -1; s <= 1; s += 2) Fx3D.DustPuff(gp + right * (s * 2.5f * S) + Vector3.up * 0.4f, 3f * S);
                    Fx3D.Pebbles(gp + Vector3.up * 0.2f, Vector3.up - fwd * 0.4f, 6, 12f, S);
                    Fx.Ring(C + bodyFwd * (3f * S), Fx.Rot(bodyFwd, Vector3.up), 1.5f * S, 5f * S, 0.14f, Pal.A(Color.white, 0.3f), true, true);
                    // About 30 percent of ticks also launch a rock with random forward, upward and
                    // sideways speed.
                    if (UnityEngine.Random.value < 0.3f) HyRock.Launch(this, gp + Vector3.up * 0.5f, fwd * UnityEngine.Random.Range(6f, 12f) + Vector3.up * UnityEngine.Random.Range(6f, 10f) + right * UnityEngine.Random.Range(-4f, 4f), UnityEngine.Random.Range(0.3f, 0.7f) * S, 0f);
                }
                Rush(fwd, 8f);
                // The skim ends early only after 0.5 s, and only once the horizontal distance to
                // aim is under 14S.
                if (st > 0.5f && Hydra.Flat(aim, pos) < 14f * S) break;
                yield return null;
            }
            wingSweep = 0f;
            // the wing-strike: ground detonates, then it climbs to the cast
            Vector3 gpos = OnGround(pos);
            Fx3D.DustBlast(gpos, 4f * S);
            Fx.Ring(gpos + Vector3.up * 0.4f, Fx.Rot(Vector3.up, Vector3.forward), 2f * S, 15f * S, 0.4f, Pal.A(Color.white, 0.5f), true, true);
            Fx.Blast(gpos, 14f * S, 9f);
            ScreenFx.Shake(0.9f, 0.4f);
            flapRate = 0f;
            // The bird climbs to 40S over 0.75 s, bleeding airSpeed from its current value down to
            // 4 while opening the wings. It then holds at top for 0.55 s with zero forward speed.
            float top = 40f * S, a0 = alt, sp = airSpeed;
            run = Over(0.75f, delegate (float k, float e)
            {
                float r = Fx.Back(k); alt = Mathf.Lerp(a0, top, r); airSpeed = Mathf.Lerp(sp, 4f, r); wingOpen = Mathf.Lerp(0.12f, 0.75f, r);
            });
            while (run.MoveNext()) yield return null;
            // the cast — one aimed flare with the head announce
            Flap(1f, 30f); Wings(15f); headBusy = true;
            airSpeed = 0f;
            run = Over(0.55f, delegate (float k, float e) { Wings(15f); alt = top; });
            while (run.MoveNext()) yield return null;
            Fx.Star(eyeT[0].position, 2.4f * S, PhPal.FireCore, 0.2f); Fx.Star(eyeT[1].position, 2.4f * S, PhPal.FireCore, 0.2f);
            headBusy = false;
            // If the target vanished or died during the climb, the dive ends after the flare
            // without a strike.
            if (t.unit == null || t.Dead) yield break;
            // A non-titan target always counts as a win, and only titans are put through Wins.
            bool win = !titan || Wins(t);
            bool bid = false;
            flapRate = 0f;
            Wings(0f); wingOpen = 0.12f; wingSweep = 20f;
            // LOCK — hold on the mark a beat, then stoop
            Vector3 from = Centre, lastC = from, lastAim = Aim(t);
            // During the 0.6 s lock, a fire streak is drawn from the current centre back toward
            // the point where the lock began, clamped to 5S long.
            run = Over(0.6f, delegate (float k, float e)
            {
                if (t.unit != null) { lastC = Centre; lastAim = Aim(t); }
                Vector3 c = Centre;
                Streak(c, c + Vector3.ClampMagnitude(from - c, 5f * S), 0.6f * S, Pal.A(PhPal.Fire, 0.75f));
            });
            while (run.MoveNext()) yield return null;
            // The stoop direction is fixed from fwd at the end of the lock and handed to DiveSmall
            // or DiveTitan.
            Vector3 dir0 = fwd;
            wingOpen = 1f; wingSweep = 0f; Wings(30f); tuck = 0f;
            if (!titan)
            {
                // not a titan: a small swoop
                run = DiveSmall(dir0);
                while (run.MoveNext()) yield return null;
                yield break;
            }
            if (!win)
            {
                // DIVERTED — struck aside, it loses share and falls wide into a crash
                Vector3 away = pos - Foot(t); away.y = 0f; away = away.sqrMagnitude > 0.0001f ? away.normalized : -fwd;
                BidPose(t, pos, true, C, 0.2f);
                Struck(C, away, 2.2f); LoseShare(0.15f); if (bid) Unbid(t);
                wingOpen = 0.5f; wingAdd[0] = 50f; wingAdd[1] = -30f;
                Vector3 f0 = Centre;
                // The landing point lies 24S out along away with random sideways jitter, raised
                // 1.3S to match Crash's floor.
                Vector3 land = OnGround(pos + (away + right * UnityEngine.Random.Range(-0.5f, 0.5f)).normalized * (24f * S)) + Vector3.up * (1.3f * S);
                Fx.Line(f0, f0 + away * (10f * S) + Vector3.up * (6f * S), 1f * S, Pal.A(Color.white, 0.5f), 0.3f, true);
                run = Over(0.9f, delegate (float k, float e)
                {
                    Vector3 c = Vector3.Lerp(f0, land, k);
                    // h rises linearly to a peak at k = 0.5 and falls back to zero. At the peak it
                    // is 0.5 × 0.5 × 6S = 1.5S.
                    float h = (k < 0.5f ? k : 1f - k) * 0.5f * 6f * S;
                    Streak(c + Vector3.up * h, c + Vector3.up * h - away * (10f * S), 0.7f * S, Pal.A(PhPal.Fire, 0.7f));
                    // alt chases 16S in the first half and the lower target in the second half.
                    // The height left at the end decides which Crash branch runs.
                    alt = Mathf.Lerp(alt, (k < 0.5f ? 16f : groundY + 13f) * S, k < 0.5f ? 0.21f : 0.18f);
                    bank = 45f + 10f * Mathf.Sin(k * 12f);
                });
                while (run.MoveNext()) yield return null;
                barrel = 0f;
                // The negative hold shortens Crash's grounded wait to 0.8 s.
                run = Crash(away, -0.8f);
                while (run.MoveNext()) yield return null;
                yield break;
            }
            // CLEAN: the full stoop, seize and fling
            run = DiveTitan(t, dir0);
            while (run.MoveNext()) yield return null;
        }

        private System.Collections.IEnumerator DiveTitan(UnitRef t, Vector3 dir)
        {
            System.Collections.IEnumerator run;
            // The stoop direction is flattened, with fwd as the fallback for a near-vertical
            // input.
            dir.y = 0f; dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : fwd;
            Vector3 a0 = Aim(t);
            // Cross(up, dir) is dir turned 90 degrees to its right in the horizontal plane, and
            // the drag below curves toward it.
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            // Seize chooses between the carry and the bounce-off. The contact effects and the 0.07
            // share happen either way.
            bool won = Seize(t);
            // contact — the fire erupts out and back
            Fx.Clash(a0, Vector3.down, true);
            Fx.Ring(a0, Fx.Rot(Vector3.up, Vector3.forward), 1f * S, 12f * S, 0.3f, Pal.A(Color.white, 0.7f), true, true);
            Blaze(a0, 1.6f);
            ScreenFx.Shake(2f, 0.5f);
            ScreenFx.Hitstop(0.12f, 0.05f);
            Share(t, 0.07f);
            if (!won)
            {
                // A failed seize shares a further 0.08, which matches the 0.07 plus 0.08 total of
                // the successful path.
                Share(t, 0.08f);
                Thud(Foot(t), 3f);
                Floor(t, dir, 16f);
                run = ClimbAway();
                while (run.MoveNext()) yield return null;
                yield break;
            }
            Vector3 body = new Vector3(a0.x, groundY + 2.2f * S, a0.z);
            float moved = 0f, trench = 0f;
            // THE HIT — the held one driven along the ground
            Flap(2.6f, 40f);
            run = Over(1.15f, delegate (float k, float e)
            {
                Vector3 p = t.unit != null ? Foot(t) : body;
                // Mathf.SmoothStep here returns 0.28 at k = 0 and 0.92 at k = 1. The carry heading
                // therefore starts 28 percent of the way toward side and ends 92 percent of the
                // way.
                Vector3 d1 = Vector3.Lerp(dir, side, Mathf.SmoothStep(0.28f, 0.92f, k));
                float step = 24f * S * Time.deltaTime;
                body = body + d1 * step;
                moved += step;
                Steer(new Vector3(body.x, groundY + 2.2f * S, body.z), 26f * S, Time.deltaTime, -1f, true);
                // The held unit is kept at body, which advances by d1 times the 24S-per-second
                // step, so the bird and its catch slide together.
                Keep(t, body, 0f);
                if (t.unit != null && Hydra.Flat(body, p) > 2f * S) trench = moved;
            });
            while (run.MoveNext()) yield return null;
            flapRate = 0f;
            // Lerp clamps its factor, so flapRate reaches 2.6 by k = 0.25 and holds there.
            run = Over(0.3f, delegate (float k, float e) { flapRate = Mathf.Lerp(0f, 2.6f, k * 4f); });
            while (run.MoveNext()) yield return null;
            Vector3 ground = OnGround(body);
            Fx3D.DustBlast(ground, 4.5f * S);
            Fx.Blast(ground, 15f * S, 10f);
            Fx.Ring(ground + Vector3.up * 0.4f, Fx.Rot(Vector3.up, Vector3.forward), 2f * S, 16f * S, 0.45f, Pal.A(Color.white, 0.5f), true, true);
            ScreenFx.Shake(1f, 0.4f);
            // THE HANG — held over the impact, a second thud halfway
            Vector3 hang = body;
            bool second = false;
            run = Over(0.8f, delegate (float k, float e)
            {
                Steer(new Vector3(hang.x, groundY + 2.2f * S, hang.z), 6f * S, Time.deltaTime, -1f, true);
                Keep(t, hang, 0f);
                // The second flag makes the halfway thud fire only once.
                if (!second && k > 0.5f) { second = true; Thud(OnGround(hang), 2f); }
            });
            while (run.MoveNext()) yield return null;
            // THE SWING — the held one swung round the pivot, then flung
            float sgn = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            // The arm starts pointing opposite to yaw and sweeps 250 degrees in a randomly chosen
            // direction.
            float th0 = yaw + 180f;
            float sweep = 250f * sgn;
            Vector3 pivot = hang + Vector3.up * (4.2f * S);
            Vector3 lastT = hang, tPos = hang;
            run = Over(0.62f, delegate (float k, float e)
            {
                float th = th0 + sweep * Mathf.SmoothStep(0f, 1f, k);
                Vector3 arm = Quaternion.Euler(0f, th, 0f) * Vector3.forward;
                // The pivot's 4.2S rise and the arm's 4.2S drop cancel, so the held unit circles
                // at hang height on a 6S radius.
                tPos = pivot + arm * (6f * S) + Vector3.down * (4.2f * S);
                Steer(new Vector3(pivot.x, groundY + 2.2f * S, pivot.z), 8f * S, Time.deltaTime, -1f, true);
                Keep(t, tPos, 0f);
                if (t.unit != null) Fx.Line(lastT, tPos, 0.4f * S, Pal.A(Color.white, 0.4f), 0.15f, true);
                lastT = tPos;
            });
            while (run.MoveNext()) yield return null;
            // fling is the arm's final direction. Cross(up, fling) × sgn is the swing's direction
            // of travel at release for either sign, so the throw follows the tangent with an added
            // outward and downward push.
            Vector3 fling = Quaternion.Euler(0f, th0 + sweep, 0f) * Vector3.forward;
            Vector3 awayE = Vector3.Cross(Vector3.up, fling) * sgn;
            ScreenFx.Hitstop(0.1f, 0.05f);
            Share(t, 0.08f);
            Drop(t, awayE * 24f + fling * 8f + Vector3.down * 8f, true);
            SlamFx(OnGround(tPos + awayE * (8f * S)), awayE);
            run = Over(0.45f, delegate (float k, float e) { wingOpen = Mathf.Lerp(0.5f, 0.9f, k); });
            while (run.MoveNext()) yield return null;
            barrel = 0f;
            run = ClimbAway();
            while (run.MoveNext()) yield return null;
        }

    }
}
