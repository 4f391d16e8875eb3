/*
 * Sets out Destoroyah's moves as timed phases and plays them back. Each ability method captures
 * its setup values (aim point, one-shot hit flags, timers) in locals, then hands Theater a set of
 * step delegates that close over those locals, so state passes from one phase to the next through
 * the shared captures. Theater replaces whatever was stored before, so Staged plays only the
 * phases of the ability called most recently; a caller must call the ability first and then run
 * Staged with one duration per phase. In each step the code treats q as the phase's progress,
 * lerping it and comparing it with fractions, and h as a per-frame time step that scales movement
 * and rates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace FennoVio
{
    internal partial class Destoroyah : MonoBehaviour, IKaiju, IGiant, IClashRole, IClashSwatter
    {
        // ---------------------------------------------- The stage
        // A move's phases are set out here under a name, then played in turn by Staged.
        private readonly List<Action<float, float>> stage = new List<Action<float, float>>();

        private void Theater(string key, params Action<float, float>[] steps)
        {
            // Clearing first means each call replaces the previous move's phases instead of
            // appending to them.
            stage.Clear();
            stage.AddRange(steps);
        }

        // Plays the phases set out last, each over its own seconds.
        private IEnumerator Staged(params float[] seconds)
        {
            // Copying to an array fixes the sequence at the start, so a Theater call made while
            // this runs does not change the phases already playing.
            Action<float, float>[] steps = stage.ToArray();
            // Stops at the shorter of the two lengths. With three phases and two seconds values,
            // only the first two phases play, and any extra durations are ignored.
            for (int i = 0; i < steps.Length && i < seconds.Length; i++)
            {
                // Each phase's enumerator is stepped by hand, and this coroutine yields null once
                // per MoveNext, so the next phase starts only after Over has finished the current
                // one.
                IEnumerator run = Over(seconds[i], steps[i]);
                while (run.MoveNext()) yield return null;
            }
        }

        // A swing phase: the whoosh sounds on its first frame.
        private Action<float, float> Sw(Action<float, float> step)
        {
            // The flag lives in this closure, so each wrapper made by Sw plays its whoosh once, on
            // the first frame it is called.
            bool swung = false;
            return delegate (float q, float h)
            {
                if (!swung) { swung = true; Sfx.Play(Sfx.Whoosh, Chest, 1f, 0.8f); }
                step(q, h);
            };
        }

        // ---------------------------------------------- Abilities
        private void BeamCommit(UnitRef t, float share, float hold, float width)
        {
            // end starts at the aim point and is then smoothed toward the target each frame, so
            // the beam trails a moving target instead of snapping to it.
            Vector3 end = Aim(t);
            // The evader is looked up once, at setup. If one is present for this target, every
            // frame of the beam goes to its decoy.
            var ev = Titans.Evader(t);
            Theater("beam_commit", delegate (float q, float h)
            {
                // Uses the decoy if there is one, else the live aim point. If the target is dead,
                // the last end is kept, so the beam stays where it was.
                Vector3 target = ev != null ? ev.Decoy : (Alive(t) ? Aim(t) : end);
                end = Vector3.Lerp(end, target, Damp(5f, h));
                TurnTo(end, 70f, h);
                headBusy = true;
                headLook = end;
                mouthK = 1f;
                jawWant = 0.85f;
                eyeK = 1f;
                charge = 1f;
                lean = 8f;
                wingSpread = 1f;
                wingRaise = 20f;
                KaijuStatus.NoteBeam(u);
                Vector3 m = Mouth;
                // Width flickers between 0.75 and 1.05 times width, because 0.9 ± 0.15 follows a
                // fast sine of the clock.
                DrawOxy(m, end, width * (0.9f + 0.15f * Mathf.Sin(Time.time * 40f)), 1f, beamKey);
                // With a decoy, the beam plays on the decoy instead of the target.
                if (ev != null)
                    ev.BeamOn(m, DePal.Violet);
                else
                    OxyLands(t, end, share, 30f / hold, 600f, h);
                // The target is passed only when a decoy takes the beam. With no evader, null is
                // passed.
                BeamForce(m, end, width, h, ev != null ? t : null);
                Vector3 grip = OnGround(end);
                // Per-frame chance is h × 10. At h = 0.02 that is 0.2, so sparks appear on about
                // one frame in five.
                if (Random.value < h * 10f)
                    Fx3D.Sparks(end, (m - end).normalized, 4, 10f, DePal.Core, DePal.Magenta, 0.05f);
                // Ground blasts use a lower chance of h × 4 per frame, at the grounded end point.
                if (Random.value < h * 4f) Fx.Blast(grip, 2.5f * S, 6f);
                // The beam's push drives the body back.
                pos -= Flat(end - pos) * (0.3f * S * h);
            }, delegate (float q, float h) { mouthK = 1f - q; jawWant = 0.5f * (1f - q); });
        }

        private void VaporPulse(Vector3 c, float span, float width)
        {
            // The sweep runs across the line to c.
            Vector3 side = Vector3.Cross(Vector3.up, Flat(c - pos));
            // Phase one only turns, looks and charges at c; nothing is hit until the sweep.
            Theater("vapor_pulse", delegate (float q, float h)
            {
                TurnTo(c, 140f, h);
                headBusy = true;
                headLook = c;
                OxyCharge(c, q);
            }, delegate (float q, float h)
            {
                // The sweep runs from c − side × span to c + side × span. It is lifted half a unit
                // so it does not sit inside the ground.
                Vector3 end = OnGround(c + side * Mathf.Lerp(-span, span, q)) + Vector3.up * 0.5f;
                headLook = end;
                mouthK = 1f;
                jawWant = 0.8f;
                KaijuStatus.NoteBeam(u);
                DrawOxy(Mouth, end, width, 1f, beamKey);
                OxyLands(null, end, 0f, 0f, 700f, h);      // no aim point - ground splash
                BeamForce(Mouth, end, width, h, null);
                // scratch is filled by SmallIn with units around the beam end and read at once by
                // the loop below.
                SmallIn(end, 3.5f * S, scratch, 16);
                for (int i = 0; i < scratch.Count; i++) Vaporise(scratch[i], 800f);
                // Giants whose foot lies, measured flat, within their girth plus 2 × S of the beam
                // end lose a share scaled by h and take oxy on zone 2. The h scaling makes the
                // loss a rate per second, not per frame.
                for (int i = 0; i < foes.Count; i++)
                    if (foes[i].Giant && Alive(foes[i]) && Hydra.Flat(Foot(foes[i]), end) < KaijuOps.Girth(foes[i]) + 2f * S)
                    { Share(foes[i], 0.03f * h); Oxy(foes[i], 2, 12f * h); }
                // Blasts trail the sweep with a per-frame chance of h × 12.
                if (Random.value < h * 12f) Fx.Blast(end, 2.2f * S, 6f);
            });
        }

        /// <summary>
        /// Three recoil phases: a drop and a shove along away, then a roll toward side that depends
        /// on form, then a settle back to resting altitude.
        /// </summary>
        private void ThrashFromBeam(Vector3 away, float side)
        {
            // Flying altitude is read once at setup, so phases two and three climb back to the
            // height held when the move began.
            float flyAlt = FlyAlt;
            Theater("thrash_recoil", delegate (float q, float h)
            {
                // Easing by q × q keeps the drop slow at first. altWant and alt are set together
                // so the body takes the value this frame, heading toward 0.4 × DpHipY × S.
                altWant = alt = Mathf.Lerp(alt, DpHipY * S * 0.4f, q * q);
                // Pushed 8 × S per unit of h along away, while pitch eases from 60 to 0 and bank
                // grows to 40.
                pos += away * (8f * S * h);
                poseOwn = true;
                pitchAdd = Mathf.Lerp(60f, 0f, q);
                bankAdd = 40f * q;
                wingThrash = 1f;
            }, delegate (float q, float h)
            {
                poseOwn = true;
                // Legs stay posed by this move except in flying form.
                poseOwnLegs = form != DeForm.Flying;
                pitchAdd = form == DeForm.Flying ? 20f * q : -10f * q;
                // side picks the roll direction. Perfect form rolls up to 70, the other forms 50.
                bankAdd = side * (form == DeForm.Perfect ? 70f : 50f) * q;
                altWant = alt = Mathf.Lerp(alt, flyAlt, q);
                // The shove is scaled by Girth01, so the push distance varies with Girth01.
                pos += away * (3f * S * Girth01 * h);
                jawWant = 0.7f;
                wingThrash = form == DeForm.Flying ? 1f : 0.5f;
            }, delegate (float q, float h)
            {
                poseOwn = true;
                poseOwnLegs = form != DeForm.Flying;
                pitchAdd = form == DeForm.Flying ? 20f : -10f;
                // The roll is multiplied by 1 − Fx.SS(0.6, 1, q), the same factor that carries
                // altWant from flyAlt to RestAlt, so the roll-out and the descent move together
                // late in the phase.
                bankAdd = side * (form == DeForm.Perfect ? 70f : 50f) * (1f - Fx.SS(0.6f, 1f, q));
                altWant = Mathf.Lerp(flyAlt, RestAlt, Fx.SS(0.6f, 1f, q));
                jawWant = 0.3f;
                tailWhip = 0.6f;
            });
        }

        // A short shove backwards that eases out again.
        private void Stagger(Vector3 away)
        {
            // The offset is measured from the start position each frame, not added to pos, so it
            // does not build up with frame rate. sin(q × π/2) runs from 0 to 1. At q = 0.5 the
            // body is about 0.71 of 2.2 × S × Girth01 along away, and at q = 1 the full distance,
            // which it keeps after the phase ends.
            Vector3 start = pos;
            Theater("stagger", delegate (float q, float h)
            {
                pos = start + away * (Mathf.Sin(q * 3.1415927f * 0.5f) * 2.2f * S * Girth01);
                // Lean and jaw follow sin(q × π), so they peak at q = 0.5 and are back to zero at
                // q = 1.
                lean = -12f * Mathf.Sin(q * 3.1415927f);
                jawWant = 0.6f * Mathf.Sin(q * 3.1415927f);
                wingThrash = 0.4f;
            });
        }

        // A palm raised toward its mark, then a roar in short bursts.
        private void PrideRoar()
        {
            // s is fixed at setup, so the same arm is used throughout. beats and next are shared
            // by every frame of the roar phase. next starts at 0, so the first roar sounds on that
            // phase's first frame.
            int s = palmSide; int beats = 0; float next = 0f;
            Theater("pride_roar", delegate (float q, float h)
            {
                Vector3 palm = palmFrom;
                Vector3 dir = palm - Chest;
                // Guards the normalize below: if the palm point sits on the chest, the arm points
                // forward instead.
                if (dir.sqrMagnitude < 0.0001f) dir = Fwd;
                dir.Normalize();
                TurnTo(palm, 60f, h);
                // Reach hits 1 by q = 0.18 and holds there for the rest of the phase.
                float reach = Fx.Out(Mathf.Clamp01(q / 0.18f));
                armAim[s] = Chest + Vector3.up * (1.2f * S) + Right * (Side(s) * 1.2f * S) + dir * (3.6f * S * reach);
                armDir[s] = Vector3.Lerp(Vector3.up, dir, 0.35f);
                armW[s] = reach;
                // The arm snaps only during the first 10% of the phase.
                armSnap[s] = q < 0.1f ? 1f : 0f;
                headBusy = true;
                headLook = palm;
                lean = -4f * reach;
                jawWant = 0.15f;
                eyeK = 0.6f;
                wingSpread = 0.6f;
                // Pushed 0.1 seconds ahead every frame, so it lapses shortly after this phase
                // stops calling it.
                palmUntil = Mathf.Max(palmUntil, Time.time + 0.1f);
                Glyphs.Glow(PalmAt, 0.1f * S, 1.4f * S, Pal.A(DePal.Violet, 0.35f * reach), 0f, true);
            }, delegate (float q, float h)
            {
                // The raised arm fades from full to nothing by q = 0.4.
                armW[s] = Mathf.Max(0f, 1f - q * 2.5f);
                // One wave drives jaw, roar, lean and crouch so they pulse together. Jaw and
                // crouch use its absolute value, so they pulse twice per cycle.
                float w = Mathf.Sin(Time.time * 26f);
                jawWant = 0.35f + 0.3f * Mathf.Abs(w);
                roarK = 0.25f + 0.1f * w;
                lean = -6f + 2.5f * w;
                crouch = 0.05f + 0.04f * Mathf.Abs(w);
                headBusy = true;
                headLook = Chest + Fwd * (10f * S) + Vector3.up * (8f * S);
                next -= h;
                // A roar sounds every 0.2 to 0.26 seconds, up to five in all. Later frames only
                // keep the body pulsing.
                if (next <= 0f && beats < 5)
                {
                    next = 0.2f + Random.value * 0.06f;
                    beats++;
                    Sfx.Play(Sfx.Clip(KaijuCue.DesSmallRoar), Mouth, 0.45f, Random.Range(1.35f, 1.6f));
                }
            });
        }

        // A leg sweep past the target's flank.
        private void LegSweep(UnitRef t, Vector3 dir, float side, Vector3 low)
        {
            // pass gives the point beside the target's flank, with a side offset of 1 × S for
            // non-giants and 0 for giants. Once the target is dead it gives low.
            System.Func<Vector3> pass = delegate
            {
                return !Alive(t) ? low : PassPoint(t, dir, side, t.Giant ? 0f : 1f * S);
            };
            // c is fixed at setup and stands in for the aim point whenever the target dies.
            Vector3 c = pass();
            bool hit = false;
            Theater("leg_sweep", delegate (float q, float h)
            {
                // The leg starts reaching only at the wind-up's midpoint and is fully out at q =
                // 1.
                legReach = Fx.SS(0.5f, 1f, q);
                legAim = Alive(t) ? Aim(t) : c;
                headBusy = true;
                headLook = legAim;
            }, Sw(delegate (float q, float h)
            {
                legReach = 1f - q;
                legAim = Alive(t) ? Aim(t) : c;
                // Contact can land only in the first 35% of the swing and only once. After that
                // the flag stops later frames from hitting again.
                if (!hit && q < 0.35f && Alive(t) && (Chest - Aim(t)).magnitude < KaijuOps.Girth(t) + 5f * S)
                {
                    hit = true;
                    // Giants lose a share, bleed and are shifted along dir. Other units take
                    // Dmg(500) with a knock along dir and upward.
                    if (t.Giant)
                    { Share(t, 0.03f); Bleeding.Inflict(t, u, Aim(t), dir, 1f, 5f); KaijuOps.Shift(t, dir * (1.5f * S)); }
                    else Hurt(t, Dmg(500f), dir * 12.0f + Vector3.up * 6f);
                    Sfx.Cue(KaijuCue.Smack, Chest, 0.8f);
                    // The recoil pushes opposite the sweep and adds a roll toward the sweep side.
                    Recoil(-dir, 0.35f); spasmRoll += side * 20f;
                }
                // Small units on the ground under P3 are hit on every frame of the first half of
                // the swing.
                if (q < 0.5f) HitSmall(OnGround(P3), 5f * S, 250f, dir * 10f + Vector3.up * 6f, 10);
            }));
        }

        // Hover beside the target, then hook the tail into it.
        private void GutHook(UnitRef t)
        {
            // low is only the first value of c. Phase one overwrites c with the aim point on its
            // first frame.
            Vector3 low = OnGround(Aim(t)) + Vector3.up * (KaijuOps.Girth(t) + 3.5f * S);
            bool hit = false;
            Vector3 c = low;
            Theater("gut_hook", delegate (float q, float h)
            {
                c = Aim(t);
                // Hovers girth + 6 × S back from the target, along the flat line to it, and 4 × S
                // above its aim point.
                MoveTo(c - Flat(c - pos) * (KaijuOps.Girth(t) + 6f * S) + Vector3.up * (4f * S), FlySpeed, h, true);
                headBusy = true;
                headLook = c;
                // The tail curls under, reaching −120 at the end of the phase, while its aim
                // weight grows with q.
                tailLift = -120f * q;
                tailAim = P3 - Vector3.up * (3f * S) + Fwd * (2f * S);
                tailAimW = q;
            }, delegate (float q, float h)
            {
                // The tail lunges from below P3 to the target, with Fx.Out shaping the stroke.
                tailAim = Vector3.Lerp(P3 - Vector3.up * (3f * S), Aim(t), Fx.Out(q));
                tailAimW = 1f;
                poseOwn = true;
                pitchAdd = -20f * q;
                // Checked once, on the first frame past q = 0.8. The flag is set even on a miss,
                // so a target that moved out of reach is not tested again.
                if (!hit && q > 0.8f && Alive(t))
                {
                    hit = true;
                    if ((PincerTip - Aim(t)).magnitude < KaijuOps.Girth(t) + 6f * S)
                    {
                        // Giants lose a share and take oxy on zone 0. Other units take Dmg(380)
                        // pushed downward.
                        if (t.Giant)
                        { Share(t, 0.03f); Oxy(t, 0, 10f); }
                        else Hurt(t, Dmg(380f), Vector3.down * 4f);
                        Fx3D.Sparks(PincerTip, Vector3.up, 6, 9f, DePal.Magenta, DePal.Violet, 0.05f);
                        Sfx.Cue(KaijuCue.Smack, PincerTip, 0.8f);
                    }
                }
            }, delegate (float q, float h) { tailAimW = 1f - q; altWant = FlyAlt; });
        }

        // Circle out to the target's flank, then drop on it.
        private void TwinPincerBeams(UnitRef t)
        {
            // Direction and side vector are fixed at setup. The circle-out uses sideV, not flank,
            // so its side is set by the starting line alone.
            Vector3 dir = (Aim(t) - Chest).normalized;
            Vector3 sideV = Vector3.Cross(Vector3.up, dir), c = Aim(t);
            // flank is a coin toss between −1 and 1 and only shapes the under point.
            float flank = Random.value < 0.5f ? -1f : 1f;
            Vector3 contact = c;
            bool hit = false;
            // under gives the flank pass point, shifted against the side vector by flank × 0.2 ×
            // girth. Once the target is dead it gives contact.
            System.Func<Vector3> under = delegate
            {
                return Alive(t)
                    ? PassPoint(t, dir, flank, 0f) - Vector3.Cross(Vector3.up, dir) * (flank * KaijuOps.Girth(t) * 0.2f)
                    : contact;
            };
            // from is taken once here, and the landing direction is measured from it.
            Vector3 from = under();
            Theater("twin_pincer_divebomb", delegate (float q, float h)
            {
                // Leads the target by 0.5 while it lives. Otherwise the last point is kept.
                c = Alive(t) ? Lead(t, 0.5f) : c;
                // Holds station 30 × S to the side of the led point and FlyAlt + 8 × S above it.
                MoveTo(c + sideV * (30f * S) + Vector3.up * (FlyAlt + 8f * S), FlySpeed, h, true);
                wingBeat = 1f;
                headBusy = true;
                headLook = Aim(t);
            }, delegate (float q, float h)
            {
                // The legs reach out between q = 0.5 and q = 0.9.
                legReach = Fx.SS(0.5f, 0.9f, q);
                legAim = Alive(t) ? Aim(t) : c;
                headBusy = true;
                headLook = legAim;
                // Lands once, past q = 0.92, with no distance check. TwinLands gets the unit
                // vector from from to the current leg aim.
                if (!hit && q > 0.92f)
                {
                    hit = true;
                    TwinLands(t, (legAim - from).normalized);
                }
            });
        }

        // ---------------------------------------------- Holds
        // Reach down over the target, then either lift away with it held
        // under the chest or, for a giant, hover and grip it from above.
        private void HoldGrab(UnitRef t)
        {
            // giant is read once at setup and picks which of the two stagings is stored.
            bool giant = t.Giant;
            Vector3 c = Foot(t);
            // The reach phase is shared by both stagings. It hovers over the foot, 1.6 × girth + 3
            // × S up for a giant and 5 × S for others, and extends the legs as q rises.
            System.Action<float, float> reach = delegate (float q, float h)
            {
                c = Alive(t) ? Foot(t) : c;
                MoveTo(c + Vector3.up * ((giant ? KaijuOps.Girth(t) * 1.6f : 2f * S) + 3f * S), FlySpeed, h, true);
                legReach = q;
                legAim = Alive(t) ? Aim(t) : c;
                headBusy = true;
                headLook = legAim;
            };
            if (giant)
            {
                float girth = KaijuOps.Girth(t);
                // g0 is the foot point as it stood at setup, and the giant's hover is built around
                // it.
                Vector3 g0 = c;
                Theater("claw_throw_carry", reach, Sw(delegate (float q, float h)
                {
                    // A dip of up to 0.4 × girth in the first 20% of the phase. sin(π × q / 0.2)
                    // is 0 at q = 0 and 1 at q = 0.1, and it stays 0 from q = 0.2 on because the
                    // clamp holds the angle at π.
                    float wind = Mathf.Sin(Mathf.Clamp01(q / 0.2f) * 3.1415927f) * girth * 0.4f;
                    // Hover height over g0 rises by 16 × S as Fx.SS(0.1, 1, q) climbs, minus the
                    // dip, and drifts 6 × S along Fwd by q = 1.
                    Vector3 hover = new Vector3(g0.x, groundY + girth * 0.6f + 16f * S * Fx.SS(0.1f, 1f, q) - wind, g0.z) + Fwd * (6f * S * q);
                    // The held giant is driven to the hover point with a sine wobble of ±8.
                    GripDrive(hover, Mathf.Sin(q * 12f) * 8f, 0f, 0.5f);
                    // The body is placed girth × 0.8 + 1.5 × S above the gripped point.
                    Place(hover + Vector3.up * (girth * 0.8f + 1.5f * S));
                    wingBeat = 1f;
                    poseOwn = true;
                    pitchAdd = 15f + 10f * Mathf.Sin(q * 28f);
                }));
                // Returning keeps the non-giant staging below from replacing this one, since
                // Theater clears the list.
                return;
            }
            Theater("hold_grab", reach, delegate (float q, float h)
            {
                altWant = FlyAlt + 6f * S;
                // Velocity turns toward forward-and-up at 30 × S per unit of h, and pos integrates
                // it directly.
                vel = Vector3.MoveTowards(vel, Fwd * (10f * S) + Vector3.up * (8f * S), 30f * S * h);
                pos += vel * h;
                legReach = 1f;
                legAim = Chest - Vector3.up * (2f * S);
                // Every carried slot is set just below the chest with up to 0.5 of random jitter,
                // so held units shake while carried.
                for (int i = 0; i < carryAt.Count; i++) carryAt[i] = Chest - Vector3.up * (1.5f * S) + Random.insideUnitSphere * 0.5f;
            });
        }

        // Charge, then hold a wavering beam on the target that feeds it from
        // the hive's rally budget.
        private void RallyBeam(UnitRef t, float width)
        {
            Vector3 c = Aim(t);
            Theater("rally_beam", delegate (float q, float h)
            {
                c = Alive(t) ? Aim(t) : c;
                TurnTo(c, 200f, h);
                headBusy = true;
                headLook = c;
                OxyCharge(c, q);
                // While airborne, the body drifts toward P3 at a fifth of fly speed during the
                // charge.
                if (Airborne) MoveTo(P3, FlySpeed * 0.2f, h, true);
            }, delegate (float q, float h)
            {
                // Aim wanders within girth × 0.3 of the target.
                c = Alive(t) ? Aim(t) + Random.insideUnitSphere * (KaijuOps.Girth(t) * 0.3f) : c;
                TurnTo(c, 200f, h);
                headBusy = true;
                headLook = c;
                mouthK = 1f;
                jawWant = 0.8f;
                KaijuStatus.NoteBeam(u);
                DrawOxy(Mouth, c, width, 1f, beamKey);
                // Feeds the target only while it lives and the hive has budget left.
                if (Alive(t) && hive != null && hive.rallyBudget > 0f)
                {
                    // give is 0.12 × h / 1.4 × 1.6, split over the rallied count. The count is at
                    // least 1, so an empty list does not divide by zero. give is never more than
                    // the budget, so the budget cannot go negative. For example, h = 0.02 with two
                    // rallied gives 0.12 × 0.02 / 1.4 / 2 × 1.6 ≈ 0.00137.
                    float give = Mathf.Min(hive.rallyBudget, 0.12f * h / 1.4f / Mathf.Max(1, hive.rallied.Count) * 1.6f);
                    hive.rallyBudget -= give;
                    Share(t, give);
                    // The oxy zone is the one ZoneNear picks for the wandering aim point.
                    Oxy(t, ZoneNear(t, c), 10f * h);
                }
            });
        }

        // Walk in, raise the scythes and drive them down on the target.
        private void TwinDrive(UnitRef t, int s, bool both)
        {
            // s picks the main scythe and must be 0 or 1, since 1 − s indexes the other. When both
            // is true, the second scythe is raised and swung too.
            Vector3 c = Aim(t);
            bool hit = false;
            Theater("twin_drive_begin", delegate (float q, float h)
            {
                c = Aim(t);
                TurnTo(c, 300f, h);
                // Walks toward the target's foot at half walk speed while re-aiming every frame.
                MoveTo(Foot(t), WalkSpeed * 0.5f, h, true);
                scyRaise[s] = q;
                if (both) scyRaise[1 - s] = q;
                lean = -8f * q;
                jawWant = 0.4f * q;
            }, Sw(delegate (float q, float h)
            {
                // c is not updated in this phase, so the swing lands on the point aimed at in the
                // last wind-up frame.
                scyAim[s] = c;
                scyW[s] = Fx.Out(q);
                scyRaise[s] = 1f - q;
                if (both)
                { scyAim[1 - s] = c + Right * (0.5f * S); scyW[1 - s] = Fx.Out(q); scyRaise[1 - s] = 1f - q; }
                lean = 14f * q;
                // Only one check, past q = 0.7, and it measures the main claw only. The small-unit
                // hit below happens whether or not the target was reached.
                if (!hit && q > 0.7f)
                {
                    hit = true;
                    if (Alive(t) && (Claw(s) - Aim(t)).magnitude < KaijuOps.Girth(t) + 3f * S)
                    {
                        // Giants lose a larger share when both scythes strike. Other units take
                        // Dmg(900) instead of Dmg(600).
                        if (t.Giant) { Share(t, both ? 0.02f : 0.015f); Bleeding.Inflict(t, u, Claw(s), Vector3.down, 0.6f, 5f); }
                        else Hurt(t, Dmg(both ? 900f : 600f), Vector3.down * 4f);
                        Fx3D.Sparks(Claw(s), Vector3.up, 4, 6f, DePal.Crimson, DePal.Blood, 0.04f);
                        Sfx.Cue(KaijuCue.Smack, Claw(s), 0.5f);
                    }
                    HitSmall(Claw(s), 2f * S, 500f, Vector3.down * 3f, 4);
                }
            }), delegate (float q, float h)
            {
                // Fades both scythes, even when only one was used.
                scyW[0] = scyW[1] = 1f - q; lean = 14f * (1f - q);
            });
        }

        // The tail comes up in one arc and straight back down on the target.
        private void TailReverse(UnitRef t)
        {
            Vector3 c = Aim(t);
            bool hit = false;
            Theater("tail_reverse", delegate (float q, float h)
            {
                // c follows the target only during the wind-up. The strike aims where the target
                // was on the last wind-up frame.
                c = Aim(t);
                TurnTo(c, 300f, h);
                // The tail rises to 140 across the wind-up.
                tailLift = 140f * q;
                tailAim = P3 + Vector3.up * (4f * S);
                tailAimW = q;
            }, delegate (float q, float h)
            {
                tailAim = Vector3.Lerp(P3 + Vector3.up * (4f * S), c, Fx.Out(q));
                tailAimW = 1f;
                // Checked once, past q = 0.8. The flag is set even on a miss, so the strike never
                // tests twice.
                if (!hit && q > 0.8f && Alive(t))
                {
                    hit = true;
                    if ((PincerTip - Aim(t)).magnitude < KaijuOps.Girth(t) + 3f * S)
                    {
                        if (t.Giant) { Share(t, 0.015f); Oxy(t, 2, 6f); }
                        else Hurt(t, Dmg(500f), Vector3.down * 3f);
                        Sfx.Cue(KaijuCue.Smack, PincerTip, 0.4f);
                    }
                }
            }, delegate (float q, float h) { tailAimW = 1f - q; tailLift = 140f * (1f - q); });
        }

        // Charge, then spray a short cone of sparks at the target.
        private void PoisonSpray(UnitRef t)
        {
            Vector3 c = Aim(t);
            Theater("poison_spray_windup", delegate (float q, float h)
            {
                c = Aim(t);
                TurnTo(c, 300f, h);
                headBusy = true;
                headLook = c;
                OxyCharge(c, q);
            }, delegate (float q, float h)
            {
                c = Alive(t) ? Aim(t) : c;
                headBusy = true;
                headLook = c;
                jawWant = 1f;
                mouthK = 1f;
                KaijuStatus.NoteBeam(u);
                Vector3 m = Mouth;
                Vector3 jetAxis = (c - m).normalized;
                // Three sparks are emitted per frame, each scattered up to 0.18 off the jet axis
                // before normalising, at 14 to 24 × S speed.
                for (int i = 0; i < 3; i++)
                {
                    Vector3 vel = ((jetAxis + Random.insideUnitSphere * 0.18f).normalized) * Random.Range(14f, 24f) * S;
                    Chunks.Emit(ChunkKind.Spark, m, vel, DePal.Oxy(), DePal.VioletDeep, 0.2f * S, 0.05f * S, 0.5f, 0f, 0.6f, groundY);
                }
                // Cone length is capped at 14 × S, and is shorter when the target is closer.
                Glyphs.Cone(m, jetAxis, Mathf.Min(14f * S, (c - m).magnitude), 2.4f * S, Pal.A(DePal.Violet, 0.15f), 0f, true);
                if (Alive(t))
                {
                    float d = (c - m).magnitude;
                    // The spray reaches only within 16 × S of the mouth.
                    if (d < 16f * S)
                    {
                        if (t.Giant)
                        {
                            // Scaled by h / 0.9, so 0.9 seconds in range takes a share of 0.01 in
                            // all.
                            Share(t, 0.01f * h / 0.9f);
                            Oxy(t, ZoneNear(t, c), 12f * h);
                        }
                        else Vaporise(t, 300f * h);
                    }
                }
                // Small units around the point 60% of the way to the target each have a per-frame
                // chance of h × 5 to be vaporised, which is 0.1 at h = 0.02.
                SmallIn(Vector3.Lerp(m, c, 0.6f), 3f * S, scratch, 8);
                for (int i = 0; i < scratch.Count; i++)
                    if (Random.value < h * 5f) Vaporise(scratch[i], 400f);
            });
        }

        // Crouch, then leap in an arc and land the scythes on the target.
        private void ClashLaunch(UnitRef t, Vector3 c)
        {
            // Start and landing are fixed at setup. The landing is c put on the ground, while c's
            // own height sets the arc's top.
            Vector3 from = pos, to = OnGround(c);
            float top = c.y;
            bool hit = false;
            Theater("clash_launch", delegate (float q, float h)
            {
                TurnTo(Aim(t), 400f, h);
                // The crouch deepens and both scythes rise as the wind-up runs.
                crouch = 0.6f * q;
                scyRaise[0] = scyRaise[1] = q;
            }, delegate (float q, float h)
            {
                Vector3 p = Vector3.Lerp(from, to, q);
                // The sine bump is zero at both ends and largest at q = 0.5. With from.y = 0, to.y
                // = 0 and top = 10, the midpoint is at height 10. A c below both ends makes the
                // bump negative, so the path dips.
                p.y = Mathf.Lerp(from.y, to.y, q) + Mathf.Sin(q * 3.1415927f) * (top - Mathf.Max(from.y, to.y));
                Place(p);
                crouch = 0f;
                poseOwn = true;
                // Pitch swings from nose-up −20 to 30 through the leap.
                pitchAdd = Mathf.Lerp(-20f, 30f, q);
                scyAim[0] = scyAim[1] = c;
                scyW[0] = scyW[1] = q;
                // Lands once, past q = 0.85, with no distance check, so a live target is hit
                // wherever it stands.
                if (!hit && q > 0.85f && Alive(t))
                {
                    hit = true;
                    if (t.Giant)
                    { Share(t, 0.02f); Bleeding.Inflict(t, u, Aim(t), Fwd, 0.7f, 5f); }
                    else Hurt(t, Dmg(700f), Fwd * 10f + Vector3.up * 4f);
                    HitSmall(p, 3f * S, 400f, Fwd * 8f, 6);
                    Sfx.Cue(KaijuCue.Smack, p, 0.5f);
                }
            });
        }

        // Walk up with the jaw opening, then hold the target and draw a dark
        // line from the mouth to it.
        private void Yawn(UnitRef t, float length, bool victory)
        {
            // spot and hold are fixed at setup. The line is drawn to spot and the target is held
            // at hold, even if it moved during the walk-in.
            Vector3 spot = Aim(t), hold = Aim(t);
            Vector3 c = Aim(t);
            // win copies victory. given counts how much of the transfer is done, from 0 toward 1.
            bool win = victory; float given = 0f;
            Theater("yawn_announce", delegate (float q, float h)
            {
                c = Aim(t);
                TurnTo(c, 300f, h);
                MoveTo(Foot(t), WalkSpeed, h, true);
                headBusy = true;
                headLook = c;
                jawWant = q;
            }, delegate (float q, float h)
            {
                // The target is pinned at hold with a sway of ±3 at a fast sine.
                KaijuOps.Hold(t, hold, Mathf.Sin(Time.time * 18f) * 3f, 0f);
                headBusy = true;
                headLook = spot;
                jawWant = 1f;
                Vector3 src = Mouth;
                // The line grows out to spot over the first 20% of the phase.
                float a = Fx.SS(0f, 0.2f, q);
                Vector3 tip = Vector3.Lerp(src, spot, a);
                Glyphs.Line(src, tip, 0.25f * S, Pal.A(DePal.Black, 0.9f), 0f, false);
                Glyphs.Line(src, tip, 0.1f * S, Pal.A(DePal.Magenta, 0.7f), 0f, true);
                if (Per(0.5f, h))
                    Glyphs.Bolt(tip, tip + Random.onUnitSphere * (1.2f * S), 0.05f * S, Pal.A(DePal.Violet, 0.9f), DePal.Core, 0.3f * S, 0, 0.05f, 0);
                // Only for a victory, and only until given reaches 1. Each frame adds h / length,
                // so across length seconds the target gets about 0.09 share and 25 oxy. Energy
                // rises by about 20% of maxEnergy, capped at maxEnergy, and the last frame may
                // overshoot by one step.
                if (win && given < 1f)
                {
                    float step = h / length;
                    given += step;
                    Share(t, 0.09f * step);
                    Oxy(t, ZoneNear(t, spot), 25f * step);
                    energy = Mathf.Min(maxEnergy, energy + maxEnergy * 0.2f * step);
                }
            });
        }
    }
}
