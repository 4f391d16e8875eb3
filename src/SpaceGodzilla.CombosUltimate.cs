/*
 * Drives the psychic and crystal side of this kaiju's fighting: per-frame hand, mouth and speed
 * effects, releasing everything it holds, short coroutine combos and dodges, homing crystal
 * shards, flung bodies, the rage fit, the club and the stagger. It also runs the ultimate: a
 * cosmos meter filled by nearby crystals, the choice of when and where to open the hole, and the
 * clash tick where two holes pull against each other. The coroutines advance nested enumerators by
 * calling MoveNext and yielding null, so a nested step runs once per frame of its caller. Fields
 * such as lean, jawWant, stance, downT, cosmos, ultOn, ultUsed and ultHole are shared state that
 * these methods set for one another.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class SpaceGodzilla : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        private void MovesTick(float dt)
        {
            // These four ticks run before the early return, so shield, dome, prison and club still
            // update while dead, gone or before the pose is set; only the cosmetic effects below
            // are gated.
            ShieldTick(dt); DomeCheck(); PrisonTick(dt); ClubTick(dt);
            if (dead || gone || !poseSet)
                return;
            // psychic crackle around both hands
            float pk = Mathf.Clamp01(psyS.x);
            // The crackle only shows once the clamped psychic level passes 0.15.
            if (pk > 0.15f)
            {
                // auraT is a countdown, so at most one ring is spawned per 0.07 s however high the
                // frame rate is.
                auraT -= dt;
                if (auraT <= 0f)
                {
                    auraT = 0.07f;
                    // The integer Range excludes its upper bound, so si3 is 0 or 1, picking one
                    // hand.
                    int si3 = UnityEngine.Random.Range(0, 2);
                    // The ring's outer radius grows with pk: at pk 1 it is 2.7·S, at pk 0.2 it is
                    // 1.5·S, and its alpha scales the same way.
                    Fx.Ring(Hand(si3), UnityEngine.Random.rotation, 0.3f * S, (1.2f + 1.5f * pk) * S, 0.3f,
                        Pal.A(SgPal.Psy, 0.3f * pk));
                    if (!shoulderGone[si3] && UnityEngine.Random.value < 0.5f)
                        Fx.Star(ShoulderTip(si3), 1.2f * S * pk, SgPal.Psy, 0.1f);
                }
            }
            // mouth charge
            float mk = Mathf.Clamp01(mouthS.x);
            // Mouth effects start once the clamped mouth charge is above 0.1.
            if (mk > 0.1f)
            {
                Vector3 mo = Mouth;
                Glyphs.Glow(mo, 0.2f * S, (0.6f + 1.2f * mk) * S, Pal.A(SgPal.Corona, 0.5f * mk), 0f, true);
                // Comparing a random value with dt·25·mk gives about 25·mk bolts per second; at 60
                // fps and mk 1 that is a 0.42 chance per frame.
                if (UnityEngine.Random.value < dt * 25f * mk)
                    Glyphs.Bolt(mo + UnityEngine.Random.onUnitSphere * 3f * S, mo, 0.06f * S, Pal.A(SgPal.Corona, 0.7f),
                        SgPal.CoronaHot, 0.25f * S, 0, 0.06f);
            }
            // space speed trail
            if (FlyK > 0.5f && bodySpeed > 18f * S)
            {
                // Trails need both FlyK above 0.5 and a speed above 18·S, and then spawn on a 0.04
                // s countdown.
                speedFxT -= dt;
                if (speedFxT <= 0f)
                {
                    speedFxT = 0.04f;
                    // back points opposite the velocity; a zero velocity normalizes to a zero
                    // vector, giving zero-length lines.
                    Vector3 back = -vel3.normalized;
                    for (int si = 0; si < 2; si++)
                        if (!shoulderGone[si])
                        {
                            Vector3 tp = ShoulderTip(si);
                            Glyphs.Line(tp, tp + back * UnityEngine.Random.Range(5f, 10f) * S, 0.1f * S,
                                Pal.A(UnityEngine.Random.value < 0.5f ? SgPal.Psy : Color.white, 0.5f), 0.18f, true);
                        }
                }
            }
        }

        // === release ================================================================================
        private void ReleaseAll()
        {
            // Every hold kind is released in turn: the single grip with no velocity, carried units
            // dropped downward, multi-grips let go downward, and lifted crystals shattered.
            if (gripped != null)
            {
                if (gripped.unit != null)
                    KaijuOps.Let(gripped, Vector3.zero, false);
                gripped = null;
            }
            for (int i = 0; i < carried.Count; i++)
                if (carried[i] != null && carried[i].unit != null)
                    Hydra.Fling(carried[i], Vector3.down * 2f);
            // Lists are cleared after the loops, so entries whose unit is already gone are dropped
            // too.
            carried.Clear(); carryAt.Clear();
            for (int i = 0; i < grippedMany.Count; i++)
                if (grippedMany[i] != null && grippedMany[i].unit != null)
                    KaijuOps.Let(grippedMany[i], Vector3.down * 4f, true);
            grippedMany.Clear();
            // Clearing absorbing here ends any absorb along with the grips that fed it.
            absorbing = false;
            for (int i = 0; i < liftedCrystals.Count; i++)
                if (liftedCrystals[i] != null)
                    liftedCrystals[i].Shatter(null, false);
            liftedCrystals.Clear();
        }

        private void Ghost(float life)
        {
            if (skin != null) skin.Ghost(Pal.A(SgPal.Psy, 0.45f), life);
        }

        /// <summary>
        /// Quadratic Bézier: t 0 gives a, t 1 gives b, and t 0.5 gives 0.25a + 0.5c + 0.25b.
        /// </summary>
        private static Vector3 Bez(Vector3 a, Vector3 c, Vector3 b, float t)
        {
            float it = 1f - t;
            return it * it * a + 2f * it * t * c + t * t * b;
        }

        // a curving jagged bolt from `a` to `b`, bowed out from the midpoint by `bend`
        private void CoronaArc(Vector3 a, Vector3 b, Vector3 bend, float width, float life, float k = 1f)
        {
            // With the control point at midpoint plus bend, the curve at t 0.5 sits at the
            // midpoint plus half of bend, so the arc bows out by bend/2.
            Vector3 ctrl = (a + b) * 0.5f + bend;
            Vector3 prev = a;
            // Six straight bolt segments approximate the curve; each starts where the previous one
            // ended.
            int n = 6;
            for (int i = 1; i <= n; i++)
            {
                float t = i / (float)n;
                Vector3 q = Bez(a, ctrl, b, t);
                Color c = Color.Lerp(SgPal.CoronaHot, SgPal.Tip, t * t);
                // Width tapers to 0.65·width at the tip and colour slides toward Tip
                // quadratically; the last segment always passes 1 for the branch argument and the
                // others do so about one time in four.
                Glyphs.Bolt(prev, q, width * (1f - 0.35f * t),
                    Pal.A(Color.Lerp(SgPal.Corona, SgPal.Tip, t * t * 0.6f), 0.85f * k), c,
                    0.45f * width + 0.15f * S,
                    i == n || UnityEngine.Random.value < 0.25f ? 1 : 0, life);
                prev = q;
            }
            Glyphs.Glow(b, 0.1f * S, width * 3f, Pal.A(SgPal.Tip, 0.7f * k), life, true);
        }

        private void TeleFx(Vector3 at, float r, float k = 1f)
        {
            // The ring spans 0.4r to 1.3r; the extra glow appears on roughly 40% of calls.
            Fx.Ring(at, UnityEngine.Random.rotation, r * 0.4f, r * 1.3f, 0.35f, Pal.A(SgPal.Psy, 0.35f * k));
            if (UnityEngine.Random.value < 0.4f)
                Glyphs.Glow(at, r * 0.3f, r * 1.1f, Pal.A(SgPal.PsyDeep, 0.25f * k), 0.12f, true);
        }

        // crackling tether from a hand to a carried thing
        private void Tether(int side, Vector3 at, float k)
        {
            // Width and alpha both scale with k, so the tether fades as k falls.
            Glyphs.Line(Hand(side), at, 0.18f * S * k, Pal.A(SgPal.Psy, 0.25f * k), 0f, true);
        }

        private void Discharge(Vector3 at, float k)
        {
            // Three bolts go in random directions, each 1.5 to 3.5·S·k long, then a star and a
            // flash mark the centre.
            for (int i = 0; i < 3; i++)
            {
                Vector3 to = at + UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(1.5f, 3.5f) * S * k;
                Glyphs.Bolt(at, to, 0.12f * S * k, Pal.A(SgPal.Corona, 0.8f), SgPal.Tip, 0.4f * S, 1, 0.1f);
            }
            Fx.Star(at, 2f * S * k, SgPal.CoronaHot, 0.12f);
            Fx3D.Flash(at, SgPal.Corona, 14f * S * k, 3f, 0.12f);
        }

        // hurt every small within r of at
        private void HitSmall(Vector3 at, float r, float dmg, Vector3 push, int max = 24)
        {
            // SmallIn fills the shared scratch list with at most max smalls inside r, and the loop
            // reads it straight back.
            SmallIn(at, r, scratch, max);
            for (int i = 0; i < scratch.Count; i++)
            {
                var t = scratch[i];
                Vector3 away = Flat(t.Center - at);
                // Each target gets the given push plus its flattened offset from the centre scaled
                // by half the push's magnitude; a push of up·10 adds an outward part scaled by 5.
                Hurt(t, Dmg(dmg), push + away * push.magnitude * 0.5f);
            }
        }

        // === combos and the closing game =============================================================
        private IEnumerator Close(UnitRef t, float reach, float most)
        {
            // The loop stops on whichever comes first: most seconds elapsed, the target gone or
            // dead, or the flat distance within reach.
            float tt = 0f;
            while (tt < most && t.unit != null && !t.Dead && Hydra.Flat(Foot(t), pos) > reach)
            {
                tt += Time.deltaTime;
                Vector3 foot = Foot(t);
                // Hover height follows the stance: StandH on the ground, 0.8·LevH when levitating.
                foot.y = groundY + (stance == Stance.Ground ? StandH : LevH * 0.8f);
                lean = stance == Stance.Ground ? 10f : 6f;
                // The move aims at a point set back from the target along the flat line toward it,
                // so it stops short of overlapping; speed is 7·S on the ground and 20·S
                // levitating.
                MoveTo(foot - Flat(foot - pos) * (reach * 0.8f), (stance == Stance.Ground ? 7f : 20f) * S,
                    Time.deltaTime, true);
                yield return null;
            }
            // lean is reset on every exit, since the loop only sets it while closing.
            lean = 0f;
        }

        private IEnumerator Combo(UnitRef t)
        {
            // lastCombo is stamped at the start, so it records when the combo began, not when it
            // ended.
            lastCombo = Time.time;
            var c1 = SpaceClaw(t, false);
            while (c1.MoveNext()) yield return null;
            // The tail swing is skipped if the target is lost or the tail or legs are disabled.
            if (t.unit == null || t.Dead || tailHurt || LegsTied) yield break;
            var c2 = TailSwing(t, true);
            while (c2.MoveNext()) yield return null;
            // The closing smash needs a living target, a 40% roll and a flat distance under 16·S
            // plus the target's girth.
            if (t.unit != null && !t.Dead && UnityEngine.Random.value < 0.4f
                && Hydra.Flat(Foot(t), pos) < 16f * S + KaijuOps.Girth(t))
            {
                var c3 = TailSmash(t);
                while (c3.MoveNext()) yield return null;
            }
        }

        private IEnumerator Charge(UnitRef t)
        {
            // Stopping distance: a giant needs 8·S plus its girth (with S 1 and girth 6, that is
            // 14), anything else 5·S.
            float want = (t.Giant ? 8f : 5f) * S + (t.Giant ? KaijuOps.Girth(t) : 0f);
            jawWant = 0.4f;
            var c = Close(t, want, 3.2f);
            while (c.MoveNext()) yield return null;
            // Close may have timed out after 3.2 s, so the follow-up can start from range.
            if (t.unit == null || t.Dead) yield break;
            // Half the time a tail swing ends the charge; otherwise the claw runs only if the
            // hands are free.
            if (!LegsTied && !tailHurt && UnityEngine.Random.value < 0.5f)
            {
                var tw = TailSwing(t, false);
                while (tw.MoveNext()) yield return null;
                yield break;
            }
            if (!HandsTied)
            {
                var cl = SpaceClaw(t, false);
                while (cl.MoveNext()) yield return null;
            }
        }

        private IEnumerator Weave(UnitRef a)
        {
            // The dodge always happens levitating, so a grounded kaiju lifts first.
            lastWeave = Time.time;
            if (stance == Stance.Ground) SetStance(Stance.Levitate);
            // send points away from the attacker, or backward when there is none; side is
            // perpendicular to it with a random sign.
            Vector3 send = a != null && a.unit != null ? Flat(pos - Foot(a)) : -fwd;
            Vector3 side = Vector3.Cross(Vector3.up, send) * (UnityEngine.Random.value < 0.5f ? 1f : -1f);
            // The target lies 9·S to the side and 5·S further away.
            Vector3 to = pos + side * 9f * S + send * 5f * S;
            Ghost(0.35f);
            // The 0.35 s of invulnerability matches the ghost trail's life.
            invulnUntil = Time.time + 0.35f;
            var c = Over(0.4f, (k, h) =>
            {
                // Height is pinned to groundY + LevH for the whole 0.4 s move; only x and z are
                // blended.
                Vector3 seg = Vector3.Lerp(pos, to, k);
                Place(new Vector3(seg.x, groundY + LevH, seg.z));
            });
            while (c.MoveNext()) yield return null;
        }

        /// <summary>
        /// Like Weave, but purely sideways 12·S over 0.5 s, with no stance change and no
        /// invulnerability, then a 0.6 s pause.
        /// </summary>
        private IEnumerator SlipBeam(UnitRef by)
        {
            Vector3 send = by != null && by.unit != null ? Flat(pos - Foot(by)) : -fwd;
            Vector3 side = Vector3.Cross(Vector3.up, send) * (UnityEngine.Random.value < 0.5f ? 1f : -1f);
            Ghost(0.4f);
            Vector3 to = pos + side * 12f * S;
            var c = Over(0.5f, (k, h) =>
            {
                Vector3 seg = Vector3.Lerp(pos, to, k);
                Place(new Vector3(seg.x, groundY + LevH, seg.z));
            });
            while (c.MoveNext()) yield return null;
            c = Wait(0.6f);
            while (c.MoveNext()) yield return null;
        }

        // === projectiles ==============================================================
        private IEnumerator Shard(UnitRef t, Vector3 from, Vector3 off, bool giant,
            bool last = false)
        {
            Vector3 p = from;
            float tt = 0f;
            // travel at bolt speed so the salvo can be dodged
            Vector3 dest = t.unit != null ? Aim(t) + off : from + fwd * 30f;
            while (tt < 1.2f)
            {
                tt += Time.deltaTime;
                // The destination keeps tracking while the target lives; once it dies the last aim
                // point is kept.
                if (t.unit != null && !t.Dead) dest = Aim(t) + off;
                Vector3 to = dest - p;
                // At 90·S units per second, 1.2 s caps the flight at 108·S; at 60 fps with S 1
                // that is 1.5 units per frame.
                float step = 90f * S * Time.deltaTime;
                Glyphs.Line(p, p - to.normalized * (2.6f * S), 0.4f * S, Pal.A(Color.white, 0.95f), 0f, false);
                Glyphs.Glow(p, 0.1f * S, 1.3f * S, Pal.A(Color.white, 0.5f), 0f, true);
                // Snapping to dest once the remaining gap fits in one step avoids overshooting and
                // jittering around it.
                if (to.magnitude <= step) { p = dest; break; }
                p += to.normalized * step;
                yield return null;
            }
            // Smalls, lost targets and dead targets get a ground burst that hits smalls within 4·S
            // for 160 damage.
            if (t.unit == null || t.Dead || !giant)
            {
                Vector3 g = OnGround(p);
                ShardBurst(g, 0.8f, Vector3.up);
                HitSmall(g, 4f * S, 160f, Vector3.up * 10f, 24);
                yield break;
            }
            // stick into the giant, then surge (shatter)
            Vector3 dir = (p - from).normalized;
            // A first share of 0.005·WeakK and a 0.8·S shove land on contact; the bigger 0.007
            // share comes at the surge.
            KaijuOps.ShareOfMax(u, t, 0.005f * WeakK);
            KaijuOps.Shift(t, Flat(dir) * 0.8f * S);
            Fx.Star(p, 2f * S, Color.white, 0.1f);
            SpaceCrystal.Fragments(p, -dir, 0.8f * S, 3);
            float stuck = 0f;
            // Each shard waits its own random 1.1 to 1.6 s, so a salvo's surges don't all fire
            // together.
            float wait = UnityEngine.Random.Range(1.1f, 1.6f);
            while (stuck < wait && t.unit != null && !t.Dead)
            {
                stuck += Time.deltaTime;
                Vector3 w = Aim(t) + off;
                // glows inside, then the surge: jagged white rays erupting out
                float k = stuck / wait;
                Glyphs.Line(w - dir * 1.6f * S, w + dir * 0.3f * S, 0.34f * S, Pal.A(Color.white, 0.95f), 0f, false);
                Glyphs.Glow(w, 0.1f * S, (0.6f + 1.6f * k) * S, Pal.A(Color.white, 0.3f + 0.5f * k), 0f, true);
                if (k > 0.7f && UnityEngine.Random.value < 0.3f)
                    Glyphs.Line(w, w + UnityEngine.Random.onUnitSphere * 1.2f * S, 0.05f * S,
                        Pal.A(Color.white, 0.9f), 0.06f, true);
                yield return null;
            }
            // If the target dies while the shard is lodged, no surge happens.
            if (t.unit == null || t.Dead) yield break;
            Vector3 at = Aim(t) + off;
            ShardBurst(at, 1.2f, dir);
            KaijuOps.ShareOfMax(u, t, 0.007f * WeakK);
            KaijuOps.Shift(t, Flat(dir) * 2.2f * S);
            // Only the shard flagged last knocks the giant down; the others make it reel.
            if (last) KaijuOps.Floor(t, Flat(dir), 12f);
            else KaijuOps.Reel(t, Flat(dir));
        }

        private void ShardBurst(Vector3 at, float k, Vector3 dir)
        {
            // Fragment count is (int)(7k) + 2: 7 at k 0.8, 9 at k 1, 10 at k 1.2.
            SpaceCrystal.Fragments(at, dir + Vector3.up * 0.3f, 1.6f * S * k, (int)(7f * k) + 2);
            for (int i = 0; i < 12; i++)
                Chunks.Emit(ChunkKind.Spark, at, UnityEngine.Random.insideUnitSphere * 12f + Vector3.up * 3f,
                    Color.white, SgPal.CrystalShade, 0.1f * S, 0.02f, 0.9f, 14f, 0.2f, groundY);
            Fx.Star(at, 4f * S * k, Color.white, 0.15f);
            // The ring faces dir, falling back to up when dir is nearly zero so Rot gets a valid
            // axis.
            Fx.Ring(at, Fx.Rot(dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.up, Vector3.up),
                0.5f * S, 6f * S * k, 0.25f, Pal.A(Color.white, 0.7f));
            Fx3D.Flash(at, Color.white, 18f * S, 3f, 0.15f);
            // hurt smalls around it
            var o = Combat.Actor;
            // Combat.Actor is swapped to u for the blast, and finally restores the previous actor
            // even if Blast throws.
            Combat.Actor = u;
            try { Fx.Blast(at, 2.5f * S * k, 10f); }
            finally { Combat.Actor = o; }
        }

        // === throw ============================================================================
        private void StepFlung(List<UnitRef> flung, List<Vector3> v, List<Vector3> p, List<float> t, float h)
        {
            // flung, v, p and t are parallel lists sharing one index; walking backward keeps
            // RemoveAt from skipping an entry.
            for (int i = flung.Count - 1; i >= 0; i--)
            {
                var g = flung[i];
                t[i] += h;
                // Gravity is 34·S per second squared, applied before the position step.
                v[i] += Vector3.down * 34f * S * h;
                p[i] += v[i] * h;
                float rr = g.unit != null ? KaijuOps.Girth(g) : S;
                float ground = GroundAt(p[i]) + rr * 0.6f;
                // && binds before ||, so landing needs both a height below the ground line and
                // more than 0.2 s of flight; the grace keeps a throw from landing as it starts.
                // 2.5 s, a lost unit or death also end it.
                bool done = p[i].y <= ground && t[i] > 0.2f || t[i] > 2.5f || g.unit == null || g.Dead;
                if (g.unit != null && !g.Dead)
                {
                    // Both hold values grow with flight time, so at 1 s they are 300 and 120.
                    KaijuOps.Hold(g, p[i], t[i] * 300f, t[i] * 120f);
                    if (UnityEngine.Random.value < 0.5f)
                        Glyphs.Line(p[i], p[i] - v[i].normalized * 6f * S, 0.6f * S,
                            Pal.A(SgPal.Psy, 0.3f), 0.15f, true);
                }
                if (done)
                {
                    if (g.unit != null && !g.Dead)
                    {
                        Vector3 impact = OnGround(p[i]);
                        // The unit is let go with twelve times its horizontal velocity, then the
                        // impact's hit, blast, dust and shake all scale from the landing point.
                        KaijuOps.Let(g, Flat(v[i]) * 12f, true);
                        KaijuWorld.Hit(impact, 2.6f * rr, 40f, Vector3.down, Harm.Blunt, Blow.Crush);
                        Fx.Blast(impact, 6f * rr, 24f);
                        Fx3D.DustBlast(impact, 4f * S * Titans.Smoke);
                        ScreenFx.Shake(1.2f, 0.3f);
                    }
                    flung.RemoveAt(i); v.RemoveAt(i); p.RemoveAt(i); t.RemoveAt(i);
                }
            }
        }

        // === fume =======================================================
        private IEnumerator Fume(UnitRef t)
        {
            calls.Play(KaijuCue.SgodRoar, C, 2f, 1f);
            // Half the time a floating kaiju lands for the fit, unless its crystals are tied.
            if (stance != Stance.Ground && !CrystalsTied && UnityEngine.Random.value < 0.5f)
                SetStance(Stance.Ground);
            // A fit of rage: jaws snapping, arms flailing, the tail slamming the ground.
            var fit = new RageFitScope { owner = this, t = t, slam = 0f };
            // RageFitScope keeps the fit's own state, including the slam timer, across the 1.8 s
            // of Over callbacks.
            var c = Over(1.8f, fit.Fit);
            while (c.MoveNext()) yield return null;
            // The fit leaves the tail and arms raised, so they are zeroed afterward.
            tailLift = 0f;
            for (int i = 0; i < 2; i++) armRaise[i] = 0f;
        }

        // club rides the hand; once broken or let go it shatters into crystal
        private void ClubTick(float dt)
        {
            if (club == null) return;
            // Breakage, death or a hurt club arm all drop the club, which shatters it.
            if (clubHp <= 0f || dead || armHurt[clubSide])
            {
                DropClub();
                return;
            }
            // The club follows the joint two past the arm's base index, placed 0.4·S along that
            // joint's rest axis.
            int j = Arm(clubSide) + 2;
            club.position = joint[j] + world[j] * (restAxis[j] * 0.4f * S);
            // The club faces along the joint's rest axis, then the 90° pitch stands it along the
            // arm.
            club.rotation = Quaternion.LookRotation(world[j] * restAxis[j], world[j] * Vector3.up)
                * Quaternion.Euler(90f, 0f, 0f);
        }

        private void DropClub()
        {
            // The null guard and the nulling below make repeated drops harmless.
            if (club == null) return;
            // The burst goes 3·S along the club's up axis, so it appears along the shaft rather
            // than at the grip.
            Vector3 at = club.position + club.up * 3f * S;
            ShardBurst(at, 1f, Vector3.up);
            UnityEngine.Object.Destroy(club.gameObject);
            club = null;
            clubHp = 0f;
        }

        // he is shoved back without wanting it: a thrown limb, a flat of the blade, a hard knock
        private IEnumerator Reel(Vector3 away)
        {
            calls.Play(KaijuCue.SgodGrunt, C, 1.2f, 0.9f);
            Jolt(away, 1f);
            // downT above zero keeps UltReady and the unload check false until it falls back to
            // zero.
            downT = 0.7f;
            // The push back fades to nothing over the stagger.
            var st = new StaggerScope { owner = this, away = away };
            // StaggerScope holds the push direction for each Over callback across the 0.6 s
            // stagger.
            var c = Over(0.6f, st.Stagger);
            while (c.MoveNext()) yield return null;
        }

        // === the event horizon — the killing move ===================================================
        // his cosmos: climbs as crystals build around him, then it is spent for good
        internal float Cosmos => cosmos;
        /// <summary>
        /// All listed conditions must hold, and then either a full cosmos meter or Ultimate.Forced
        /// on the current health.
        /// </summary>
        private bool UltReady => Fighting && !ultUsed && !ultOn && Ultimate.On && !gone && downT <= 0f
            && (cosmos >= 1f || Ultimate.Forced(hp, maxHp, ultUsed));
        private void UltTick(float dt)
        {
            // With 4 crystals at full health the target is 0.5; below half health the same 4 give
            // 0.8.
            float need = hp < maxHp * 0.5f ? 5f : 8f;   // 5 crystals below half health
            // fills with his crystals until it is used; empty once spent or while it runs
            float target = !ultUsed && !ultOn ? Mathf.Clamp01(crystals.Count / need) : 0f;
            // cosmos moves at 1.5 per second, so 0 to 0.5 takes about a third of a second, while a
            // full target snaps it straight to 1.
            cosmos = Mathf.MoveTowards(cosmos, target, dt * 1.5f);
            if (target >= 1f) cosmos = 1f;
            // the one exception: he is badly hurt AND something is about to hurt him more — drop it now
            bool unload = !ultUsed && !ultOn && Fighting && Ultimate.On && !gone && downT <= 0f
                && hp < 0.5f * maxHp && crystals.Count >= 3 && InDanger();
            if ((!UltReady && !unload) || Time.time < ultLookAt)
                return;
            // Checks past the gate repeat at most every 0.3 s, including retries after HoleWorth
            // fails or while busy.
            ultLookAt = Time.time + 0.3f;
            Vector3 at;
            if (!HoleWorth(out at))
                return;
            Ultimate.Tell(u, SgPal.Psy, 4f * S);
            // while busy he only breaks off for it when pressed — a rival champion, or his near-death — and free to
            bool pressed = (Ultimate.Rival(u, 420f) != null || unload) && Combat.Free(u);
            // Unless pressed, a busy kaiju keeps its current action and tries again on a later
            // check.
            if (!pressed && busy)
                return;
            if (busy) Interrupt();
            ultOn = true;
            // ultUsed is set together with ultOn, so the meter empties and UltReady cannot pass
            // again.
            ultUsed = true;
            StartCoroutine(Run(EventHorizon(at), false, false));
        }

        // is something worth spending it on RIGHT NOW: a rival champion on him, or a giant about to loose a
        // beam at him
        private bool InDanger()
        {
            // A rival champion within 420 units counts at once; otherwise a living giant within
            // 110·S must be beaming.
            if (Ultimate.Rival(u, 420f) != null) return true;
            for (int i = 0; i < foes.Count; i++)
            {
                var f = foes[i];
                if (f.unit == null || f.Dead || !f.Giant || Hydra.Flat(Foot(f), pos) >= 110f * S)
                    continue;
                if (KaijuStatus.Beaming(f)) return true;
            }
            return false;
        }

        // where to open it: toward the weighted centre of the foes near him.
        // bigger foes are what make it worth it, smalls only top it up
        private bool HoleWorth(out Vector3 at)
        {
            Vector3 sum = Vector3.zero;
            float w = 0f;
            int big = 0, small = 0;
            for (int i = 0; i < foes.Count; i++)
            {
                var f = foes[i];
                if (f.unit == null || f.Dead || Hydra.Flat(Foot(f), pos) > 110f * S)
                    continue;
                // Giants weigh 4 and smalls 0.2: one giant and 10 smalls total weight 6, so the
                // giant dominates the centre.
                if (f.Giant) { big++; sum += Foot(f) * 4f; w += 4f; }
                else { small++; sum += f.Center * 0.2f; w += 0.2f; }
            }
            at = pos + fwd * 35f * S;
            // Opening needs at least one giant or 15 smalls; on failure at still holds the default
            // 35·S ahead.
            if (big == 0 && small < 15) return false;
            Vector3 cen = sum / Mathf.Max(0.01f, w);
            Vector3 dir = Flat(cen - pos);
            // The hole opens part way toward the centre: a lone giant 60 units away with S 1 gives
            // 33, inside the 28 to 55 clamp.
            float dist = Mathf.Clamp(Hydra.Flat(cen, pos) * 0.55f, 28f * S, 55f * S);
            Vector3 mid = pos + dir * dist;
            // The hole floats 22·S above the ground under that point.
            at = new Vector3(mid.x, GroundAt(mid) + 22f * S, mid.z);
            return true;
        }

        private void UltDone()
        {
            // A cast tied up in a clash is left for the clash to finish.
            if (ultCast != null && ultCast.clash == null)
                Ultimate.End(ultCast);
            ultOn = false;
            ultHole = null;
            Ultimate.Unward(u);
            Combat.Unsteadfast(u);
            // Only a living kaiju returns to the ground; while dying the stance is left alone.
            if (stance != Stance.Ground && !dying)
                SetStance(Stance.Ground);
        }

        // his holding gesture: hands up to the hole, claws crackling, crystals drawn in
        private void Reach(Vector3 at, float q, float dt)
        {
            psyK = 1f; charge = Mathf.Max(charge, q); eyeK = 1f;
            headBusy = true; headLook = at; lean = 8f * q;
            // Arm jitter grows from 0.12·S to 0.35·S once the hole has formed.
            float jit = ultHole != null && ultHole.Formed ? 0.35f : 0.12f;
            for (int i = 0; i < 2; i++)
            {
                Vector3 dir = (at - C).normalized;
                // Each hand aims 4.2·S toward the target from the body centre, pushed 1.6·S to its
                // own side and slightly up.
                armAim[i] = C + dir * 4.2f * S + right * (Side(i) * 1.6f * S) + Vector3.up * 0.4f * S
                    + UnityEngine.Random.insideUnitSphere * jit * S;
                armW[i] = Fx.SS(0f, 0.4f, q);
                armDir[i] = dir;
            }
            // streams from the shoulder tips and hands into the hole
            Vector3 o = ultHole != null ? ultHole.O : at;
            // Streams are drawn on about 85% of frames, bent through a random midpoint so they
            // flicker.
            if (UnityEngine.Random.value < 0.85f)
            {
                for (int i = 0; i < 2; i++)
                    if (!shoulderGone[i])
                    {
                        Vector3 tp = ShoulderTip(i);
                        Vector3 bit = Vector3.Lerp(tp, o, 0.5f) + UnityEngine.Random.insideUnitSphere * 3f * S;
                        Glyphs.Line(tp, bit, (0.15f + 0.25f * q) * S, Pal.A(SgPal.Psy, 0.5f + 0.3f * q), 0f, true);
                        Glyphs.Line(bit, o, (0.1f + 0.2f * q) * S, Pal.A(SgPal.Magenta, 0.4f + 0.3f * q), 0f, true);
                        if (UnityEngine.Random.value < dt * 20f)
                            Fx.Star(tp, (2f + 3f * q) * S, SgPal.Crystal, 0.1f);
                    }
                for (int i = 0; i < 2; i++)
                    if (UnityEngine.Random.value < 0.5f)
                        Glyphs.Line(Hand(i), Vector3.Lerp(Hand(i), o, 0.6f), 0.1f * S, Pal.A(SgPal.Psy, 0.4f), 0f, true);
            }
            // Each crystal draws a line to the body about twice a second.
            for (int i = 0; i < crystals.Count; i++)
                if (crystals[i] != null && UnityEngine.Random.value < dt * 2f)
                    Glyphs.Line(crystals[i].Top, C, 0.2f * S, Pal.A(SgPal.Psy, 0.35f), 0.08f, true);
            Vfx.Light(C, SgPal.Psy, 30f * S, 2f + 3f * q, 0f, 0f);
            // Discharges fire about six times a second at a random shoulder tip, growing with q.
            if (UnityEngine.Random.value < dt * 6f)
                Discharge(ShoulderTip(UnityEngine.Random.value < 0.5f ? 0 : 1), 0.6f + 0.6f * q);
        }

        // his cosmos bar, just under the health bar
        private void CosmosBar(Transform ct, Vector3 p, float w, float hh)
        {
            // barCosmos is made once and disabled; the visible meter comes from UltBar.Show.
            if (barCosmos == null)
            {
                barCosmos = Bar();
                barCosmos.enabled = false;
            }
            // The meter sits 1.6·hh below p along the camera's up axis and is 0.35·hh tall.
            UltBar.Show(ref ultBar, root, u, ct, p - ct.up * hh * 1.6f, w, hh * 0.35f, cosmos, UltReady, ultUsed);
        }

        // === clash =================================================================================
        float IClashRole.ClashWeight => 0.9f;
        float IClashRole.ClashReach => 26f * S;
        void IClashRole.ClashTick(UltCast me, UltCast foe, Vector3 front, float push, float grow, float dt)
        {
            // The hole is replaced when missing or over, and otherwise turned into a knot if it is
            // not one yet.
            clT += dt;
            // the tug of war is the two holes
            if (ultHole == null || ultHole.Over)
                ultHole = BlackHole.Knot(this, u, front, Flat(front - pos), S);
            else if (!ultHole.IsKnot)
                ultHole.ToKnot();
            // Blending by 1 − exp(−6·dt) closes about 9.5% of the gap per frame at 60 fps, the
            // same rate at any frame rate.
            ultHole.MoveTo(Vector3.Lerp(ultHole.O, front, 1f - Mathf.Exp(-6f * dt)));
            // his own strain: harder while losing, swelling as he wins
            float s = Mathf.Clamp01(0.3f + 0.7f * Mathf.Max(0f, -push) + 0.25f * grow);
            // Strain is 0.3 plus 0.7 per unit of lost push plus 0.25 of growth: push −0.5 and grow
            // 0.2 give 0.7.
            ultHole.Strain(s, foe.col);
            if (stance == Stance.Ground) SetStance(Stance.Levitate);
            altWant = LevH + 6f * S;
            TurnTo(front, 120f, dt);
            Reach(ultHole.O, Mathf.Lerp(0.6f, 1f, grow), dt);
            // The psychic glow pulses between 0.6 and 1, faster as strain rises, 8 + 20s radians
            // per second.
            psyK = 0.6f + 0.4f * Mathf.Abs(Mathf.Sin(Time.time * (8f + 20f * s)));
            // the shoulders send sparks flying — jittering with his effort
            spasmPitch += UnityEngine.Random.Range(-2f, 2f) * s;
            if (UnityEngine.Random.value < dt * 10f * s)
            {
                // A spark pair fires about 10·s times a second from a random intact shoulder, with
                // a bolt to the other tip.
                int si = UnityEngine.Random.value < 0.5f ? 0 : 1;
                if (!shoulderGone[si])
                {
                    Vector3 tp = ShoulderTip(si);
                    Fx3D.Sparks(tp, UnityEngine.Random.onUnitSphere, 8, 10f, Color.white, SgPal.Psy, 0.05f);
                    Glyphs.Bolt(tp, ShoulderTip(1 - si), 0.1f * S, Pal.A(SgPal.Magenta, 0.9f),
                        Color.white, 0.8f * S, 1, 0.06f);
                }
            }
            // The foe is only wounded once grow reaches 0.45.
            if (grow < 0.45f) return;
            Wound(foe, ultHole.O, grow, s, dt);
        }
    }

}
