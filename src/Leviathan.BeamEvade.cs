using System.Collections;
using UnityEngine;

namespace FennoVio
{
    internal partial class Leviathan : MonoBehaviour, IKaiju, IBeamEvader
    {
        private IEnumerator BallKick(Behemoth b, UnitRef t)
        {
            // Stamped before Direct(), so a refused kick still counts as an attempt.
            lastKick = Time.time;
            if (!b.Direct()) yield break;
            Vector3 aim = Foot(t), dir = aim - b.GroundPos;
            // A target almost straight under b would normalize to NaN, so the current heading
            // stands in.
            dir.y = 0f; dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : fwd;
            Vector3 plant = b.GroundPos + dir * (5.5f * b.Scale);
            // The approach gives up after 1.8s even if it is not yet within 1.2*S.
            for (float a = 0f; a < 1.8f && Hydra.Flat(plant, pos) > 1.2f * S; a += Time.deltaTime)
            {
                TurnTo(plant, 300f, Time.deltaTime);
                Vector3 v = plant - pos; v.y = 0f;
                MoveBy(v.normalized * Mathf.Min(v.magnitude, 13f * S * Time.deltaTime));
                b.DirectPose(aim, false, aim, 0.2f, 0f);
                yield return null;
            }
            // Every exit after a successful Direct() has to call b.Undirect(); here the plant
            // point was never reached.
            if (Hydra.Flat(plant, pos) > 3f * S) { b.Undirect(); yield break; }

            fly = 1f; ball = 1f;   // "curls" — tuck into the sphere
            var toss = new Throw { owner = this, aim = aim, b = b, t = t, dir = dir };
            yield return Over(0.5f, toss.Wind);
            yield return Over(0.1f, toss.Hurl);

            Vector3 from = pos;
            Fx.Clash(midP, dir, true);
            Fx.Ring(midP, Fx.Rot(dir, Vector3.up), 1f * S, 12f * S, 0.3f, Pal.A(Color.white, .7f));
            ScreenFx.Shake(1.6f, .4f); ScreenFx.Hitstop(.12f, .05f);

            float dist = Mathf.Min(Hydra.Flat(aim, from), 110f * S);
            // Flight time in seconds: 48*S away takes 1s; 12*S would give .25, raised to .45; the
            // 110*S cap gives 2.29, lowered to 1.5.
            float t2 = Mathf.Clamp(dist / (48f * S), .45f, 1.5f);
            // Arc height is 18% of distance: 50*S gives 9*S, kept between 3*S and 14*S.
            float high = Mathf.Clamp(dist * .18f, 3f * S, 14f * S);
            toss.from = from;
            toss.high = high;
            yield return Over(t2, toss.Fly);
            // Skipped when the flight already let the kicker go, so Undirect runs exactly once.
            if (!toss.freed) b.Undirect();
            air = 0f;
            Vector3 land = OnGround(pos);
            SlamFx(land, dir);
            Fx.Ring(land + Vector3.up * .4f, Fx.Rot(Vector3.up, Vector3.forward), 2f * S, 22f * S, .5f, Pal.A(Color.white, .6f));
            Fx.Blast(land, 20f * S, 16f); Fx3D.DustBlast(land, 6f * S);
            Smash(land, 9f * S, 500f, Vector3.up * 14f, true, t);
            // The target may have died or gone during the flight.
            if (t.unit && !t.Dead && Hydra.Flat(Foot(t), pos) < 9f * S)
            {
                if (IsTitan(t)) { Share(t, .12f); Floor(t, dir, 9f); }
                else Hurt(t, 500f, dir * 14f + Vector3.up * 12f);
            }
            yield return Rebound(-dir, 6f * S, .7f);
        }
        /// <summary>
        /// Curls up and rolls around under a beam; while it rolls it cannot
        /// be hurt, and it abandons its hunt to evade.
        /// </summary>
        private IEnumerator BeamEvade(UnitRef a)
        {
            evading = true;
            bool wins = Wins(a);
            // Leaving predator mode keeps it from rearing up again for at least 5s, whatever the
            // setting holds.
            if (predator) { predator = false; nextUpright = Time.time + Mathf.Max(5f, Plugin.LeUprightCooldown.Value); }
            rear = 0f; beamSeen = false; decoy = pos;
            float speed = curSpeed;

            // Stop being a raid and take stock — settle into a serpentine
            // over ~1.3s (no cut from the horizontal).
            for (float a2 = 0f; a2 < 1.1f; a2 += Time.deltaTime)
            {
                float d = Time.deltaTime;
                Vector3 away = pos - Foot(a); away.y = 0f;
                if (away.sqrMagnitude > 1e-4f) yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(away.x, away.z) * Mathf.Rad2Deg, 320f * d);
                speed = Mathf.MoveTowards(speed, 15f * S, 24f * S * d);
                if (!MoveBy(fwd * (speed * d))) break;
                crouch = .3f;
                // 1 - exp(-3d) makes the easing independent of frame rate.
                decoy = Vector3.Lerp(decoy, pos, 1f - Mathf.Exp(-3f * d));
                if (Random.value < .4f) Wake(speed);
                yield return null;
            }
            // One spin-up beat so the roll appears (plant + tuck), then go in.
            var roll = new Roll { owner = this, speed = speed, dir = fwd, target = a };
            yield return Over(0.2f, roll.Launch);
            fly = 1f; ball = 1f; crouch = 0f; pitchAdd = 0f;

            // The true "I don't want to get touched!" ball: if it can't win,
            // it takes three quarters of a second of burning crystal before
            // it bursts out.
            float bYaw = yaw, turnEv = 0f, t = 0f, contactT = 0f, nextFx = 0f; int turns = 0; bool driveOut = false;
            Vector3 bDir = fwd, t0 = OnGround(pos);
            ballLast = t0; ballHop = 0f;   // don't mistake the spin-up for "stuck"
            while (t < 8f)
            {
                float d = Time.deltaTime; t += d;
                bool hit = Time.time - beamSeenAt < .3f;
                if (hit) contactT += d;
                // && binds tighter than ||: once a beam has been seen, it leaves after 1s with no
                // hit in the last .3s; if none was ever seen, it leaves after 4.5s.
                if (beamSeen && !hit && t > 1f || !beamSeen && t > 4.5f) break;
                // contactT adds up every frame under a beam and never resets, so the .75s of
                // burning need not be in a row.
                if (!wins && contactT > .75f) { driveOut = true; break; }   // a fight: drive OUT of the beams
                // Under the beams the ball is untouchable — the crystal
                // reads as focus: "don't attack me while I'm doing this".
                invulnUntil = Time.time + .5f;
                // Zig-zag: swerve left and right every third of a second or
                // so, turning back when the new heading runs into a wall.
                turnEv -= d;
                if (turnEv <= 0f)
                {
                    turnEv = Random.Range(.32f, .5f);
                    // The sign flips on each turn, so swerves alternate left and right.
                    bYaw += (turns % 2 == 0 ? 1f : -1f) * Random.Range(70f, 115f);
                    turns++;
                    Vector3 next = Quaternion.Euler(0f, bYaw, 0f) * Vector3.forward;
                    // A heading that can't stand 12*S ahead is reversed.
                    if (!CanStand(pos + next * (12f * S))) bYaw += 180f;
                    Vector3 c2 = OnGround(pos);
                    Fx.Ring(c2 + Vector3.up * .4f, Fx.Rot(Vector3.up, Vector3.forward), 1f * S, 7f * S, .2f, Pal.A(Color.white, .5f));
                    Fx.GroundCrack(c2, Vector3.up, 3.5f * S, false); Fx3D.Pebbles(c2 + Vector3.up * .2f, (bDir + Vector3.up).normalized, 10, 12f, S); for (int k = 1; k <= 3; k++) Fx3D.DustPuff(c2 + bDir * (k * 1.6f * S) + Vector3.up * .4f, 2.6f * S);
                    Arc(midP, 4f * S, yaw, Mathf.DeltaAngle(yaw, bYaw) * 0.6f, 0.2f * S);      // swerve arc
                }
                yaw = Mathf.MoveTowardsAngle(yaw, bYaw, 900f * d);
                speed = Mathf.MoveTowards(speed, 30f * S, 30f * S * d);
                bDir = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                if (!MoveBy(bDir * (speed * d))) { bYaw += 150f; turnEv = .4f; }      // wall behind: double back
                // Rolling without slipping: angle = distance / radius, in degrees.
                spin += speed * d / (BallR * S) * Mathf.Rad2Deg;
                // Effect strength is 0 at 17*S speed and 1 at 30*S.
                BallFx(bDir, speed, Mathf.Clamp01((speed - 17f * S) / (13f * S)), d);
                // The eye follows an invisible target ~5m behind — the
                // beacon is hiding, so the burning isn't laggy.
                decoy = Vector3.Lerp(decoy, OnGround(pos - bDir * (5f * S)), 1f - Mathf.Exp(-2.6f * d));
                nextFx -= d;
                if (hit && nextFx <= 0f)     // "burn crystals faster"
                {
                    // Burn effects fire at most ten times a second.
                    nextFx = .1f;
                    Vector3 at = OnGround(decoy);
                    Fx.GroundCrack(at, Vector3.up, 2.6f * S, true);
                    Fx3D.Sparks(at + Vector3.up * .5f, (pos - at).normalized + Vector3.up, 8, 13f, Color.white, beamCol, .05f);
                    Fx3D.Flash(at + Vector3.up * S, beamCol, 16f * S, 3f, .12f);
                    Fx.Line(at + Vector3.up * (.6f * S), midP, .15f * S, Pal.A(beamCol, .5f), .08f, true);
                }
                yield return null;
            }
            if (driveOut)
            {
                // Pinned in the beams: erupt out of where it sheltered.
                Vector3 blast = pos - beamFrom; blast.y = 0f;
                blast = blast.sqrMagnitude > 1e-4f ? blast.normalized : bDir;
                decoy = pos;       // sprocket away from the shelter
                Fx3D.Flash(midP, beamCol, 30f * S, 5f, .2f);
                Fx.Star(midP, 7f * S, beamCol, .16f);
                for (int k = 0; k < 2; k++)
                    Fx.Ring(midP, Fx.Rot(blast, Vector3.up), (1f + k) * S, (10f + 6f * k) * S,
                        .3f + .1f * k, Pal.A(beamCol, .7f - .2f * k));
                Fx3D.Sparks(midP, blast + Vector3.up, 24, 16f, Color.white, beamCol, .07f);
                ScreenFx.Shake(2f, .6f); ScreenFx.Hitstop(.12f, .05f);
                LoseShare(.15f);
                // Immunity covers the 1.6s run and the uncurl.
                hurtT = .4f; invulnUntil = Time.time + 2.5f; evading = false;

                // ...and it speeds off.
                var bounce = new Ricochet { blast = blast, sgn = Vector3.Dot(blast, fwd) >= 0f ? 1f : -1f, roll = roll };
                yield return Over(1.6f, bounce.Bounce);
                // Then uncurls and lands.
                yield return Uncurl(0.5f);
                Thud(pos, 1.6f);   // a proper landing: the spire is over
                yield return Over(1.1f, roll.Unfurl);
                yield break;
            }

            evading = false; invulnUntil = Time.time + 1.2f;
            // The ball coasts to a stop along its last heading before it uncurls.
            roll.speed = speed; roll.dir = bDir;
            yield return Over(0.5f, roll.Coast);
            yield return Uncurl(0.4f);
            // Clearing invulnUntil here ends the 1.2s of immunity from the calm exit once the
            // uncurl is done.
            invulnUntil = 0f;
            yield return Over(0.5f, roll.Face);
        }

        private IEnumerator Bite(UnitRef t, float c)
        {
            // Cooldown grows with charge: c = 1 waits 3.6s.
            nextBiteAt = Time.time + 1.4f + 2.2f * c;
            headBusy = true;
            // Read once, so a change of predator mid-bite keeps the pose.
            bool up = predator;
            // Damage scales faster than charge: c = 2 gives about 2.46, c = .5 about .41.
            float dmgM = Mathf.Pow(c, 1.3f);
            yield return Over(.3f + .2f * c, (p, e) =>
                SnapAt(Vector3.Lerp(Foot(t), Aim(t), p), t.unit, up, UnityEngine.Color.white));
            // The flash marks only bites charged to 1.25 or more.
            if (c >= 1.25f) Fx.Star(Mouth(), 1.6f * S, UnityEngine.Color.white, .12f);
            Vector3 start = headPos;
            float go = (.8f + 1.6f * c) * S;
            // Sin(p*PI) takes the head out and back: zero at both ends, at full reach go when p =
            // .5.
            yield return Over(.14f, (p, e) => { headPos = start + (Mouth() - start).normalized * Mathf.Sin(p * Mathf.PI) * go; });
            Streak(start, headPos, 1f * S);
            BiteHit(dmgM);
            if (headPos.y < groundY + 2.5f * S) Fx3D.DustPuff(OnGround(headPos) + Vector3.up * .3f, 2f * S);
            yield return Over(.3f + .4f * c, (p, e) =>
                SnapAt(Vector3.Lerp(Mouth(), OnGround(Mouth()) + Vector3.up * 4.5f * S, p), t.unit, up, UnityEngine.Color.white));
        }
    }
}
