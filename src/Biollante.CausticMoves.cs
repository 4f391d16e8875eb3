/*
 * Five attack routines for the creature, each an IEnumerator that runs nested routines (SeizeWith,
 * Over, Wait, HeadInto, Douse and others) by calling MoveNext and yielding null once per frame, so
 * each step finishes before the next begins. BotanicalMassacre and CorrosiveOverload start with a
 * seize attempt and branch on Wins(t): a win drives a held-prey sequence, a loss tears the crew,
 * lets go and punishes her. Burrow dives, swims underground toward a fixed goal for at most six
 * seconds, then resurfaces. CausticCrossfire and CausticEmbrace muster crew vines and spend their
 * stored acid, and all three of these stamp their own last-use time first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace FennoVio
{
    internal partial class Biollante : MonoBehaviour, IKaiju, IClashRole
    {
        private IEnumerator BotanicalMassacre(UnitRef t)
        {
            // SeizeWith runs to completion first; its outcome is read afterwards from the seized
            // flag, and without a hold the routine ends with no effect.
            IEnumerator run = this.SeizeWith(t);
            while (run.MoveNext())
            {
                yield return null;
            }
            if (!this.seized)
            {
                yield break;
            }
            // Wins(t) chooses between keeping the prey and being torn free.
            if (this.Wins(t))
            {
                // The held prey is reeled in against her.
                var grab = new GrabRun { bio = this, t = t };
                run = this.Over(0.4f, grab.Pull);
                // If the prey dies during the pull, the routine ends at once and none of the steps
                // below run.
                while (run.MoveNext())
                {
                    if (!Alive(t))
                    {
                        yield break;
                    }
                    yield return null;
                }
                run = this.HeadInto(t, false, 0.05f);
                while (run.MoveNext())
                {
                    yield return null;
                }
                run = this.Douse(t, 1.1f, 0.07f, 0, 60f, 1, 50f);
                while (run.MoveNext())
                {
                    yield return null;
                }
                // Four spark bursts in random directions at the prey's aim point, only while it
                // still lives.
                if (Alive(t))
                {
                    Vector3 at = Aim(t);
                    for (int i = 0; i < 4; i++)
                    {
                        Fx3D.Sparks(at, UnityEngine.Random.onUnitSphere, 6, 10f, Color.white, new Color(1f, 0.6f, 0.2f), 0.05f);
                    }
                }
                // Every crew vine is unclaimed before LetGo drops the hold.
                for (int m = 0; m < this.crew.Count; m++)
                {
                    this.Unclaim(this.crew[m]);
                }
                this.LetGo();
                if (Biollante.Alive(t))
                {
                    // The parting blow knocks the prey along the flat direction from her position
                    // to its foot.
                    this.ForceShare(t, 0.03f);
                    VfxKit.Strike(Aim(t), this.right, 2f * this.S, BiPal.Hide);
                    this.calls.Play(KaijuCue.Smack, Aim(t), 0.5f, 0.8f);
                    KaijuOps.Floor(t, Flat(Foot(t) - this.pos), 7f);
                }
                run = this.Wait(0.4f);
                while (run.MoveNext())
                {
                    yield return null;
                }
            }
            else
            {
                // Loss path: sparks mark the point p[7] of each crew vine that is not severed,
                // before CrewTorn and LetGo end the hold.
                for (int j = 0; j < this.crew.Count; j++)
                {
                    Vine c = this.crew[j];
                    if (!c.severed)
                    {
                        Fx.SteelHit(c.p[7], this.right);
                    }
                }
                this.CrewTorn(2, 1.05f, Biollante.Aim(t), t);
                this.LetGo();
                run = this.Over(0.5f, delegate (float k, float h)
                {
                    // Torn free, it surges in against her; the push fades to zero by the end of
                    // the span through the 1 - k factor.
                    if (Biollante.Alive(t) && this.Gap(t) > 2f * this.S)
                        KaijuOps.Shift(t, Flat(this.pos - Foot(t)) * (7f * this.S * h * (1f - k)));
                });
                while (run.MoveNext())
                {
                    yield return null;
                }
                // Fixed point ahead of and above C, where the bark dust sprays from during the
                // sawing.
                Vector3 front = this.C + this.fwd * (4.4728003f * this.S) + Vector3.up * (4f * this.S);
                run = this.Over(0.7f, delegate (float k, float h)
                {
                    // Its blades saw across her front from side to side, spraying bark dust.
                    if (Biollante.Alive(t))
                    {
                        // k runs from 0 to 1, so the sine covers 64.6 radians, about 10.3 full
                        // cycles, flipping the sideways shove back and forth; its size is 3.8 * S
                        // * h.
                        KaijuOps.Shift(t, this.right * (Mathf.Sin(k * 64.6f) * 3.8f * this.S * h));
                    }
                    Fx3D.Puff(front, (this.right + this.fwd * 0.8f + Vector3.up).normalized * ((4f + k * 14f) * this.S), 0.55f * this.S, 1.6f * this.S, 0.6f, Color.gray, Pal.A(Color.gray, 0f), false);
                });
                while (run.MoveNext())
                {
                    yield return null;
                }
                // With the prey dead, the wound and suffering centre on a point 8 * S ahead of C.
                Vector3 at = ((!Alive(t)) ? (this.C + this.fwd * (8f * this.S)) : Aim(t));
                this.HeadWound(0.4f, at);
                this.Suffer(0.15f, at, t);
                // Each of the first four vines that is not severed turns on the prey.
                for (int f = 0; f < 4; f++)
                {
                    if (!this.vines[f].severed)
                    {
                        this.vines[f].Provoke(t);
                    }
                }
                if (Biollante.Alive(t))
                {
                    // The last shove pushes the prey away from her, along her position to its
                    // foot.
                    KaijuOps.Shift(t, Flat(Foot(t) - this.pos) * (5f * this.S));
                }
            }
        }

        private IEnumerator Burrow(UnitRef t)
        {
            this.calls.Play(KaijuCue.BioDig, this.C, 0.5f, 1f);
            // lastBurrow is stamped before any step, so the time is set even if the routine is cut
            // short.
            this.lastBurrow = Time.time;
            // The goal is computed once; the swim heads for this fixed point and does not track
            // the prey.
            Vector3 goal = this.BurrowGoal(t);
            for (int k = 0; k < 4; k++)
            {
                this.Claim(this.vines[k]);
            }
            // Ground point at the dive start, kept in the shared step state for the dive.
            Vector3 g0 = this.GroundPos;
            // The dive and the burst back out run from one shared step state.
            var dig = new BurrowDive { owner = this, g0 = g0 };
            Fx.GroundCrack(g0, Vector3.up, 11.591f * this.S, false, false, false);
            this.calls.Play(KaijuCue.Stomp, this.C, 0.5f, 0.9f);
            IEnumerator run = this.Over(1.3f, dig.Dive);
            while (run.MoveNext())
            {
                yield return null;
            }
            // After the dive she counts as fully under, unrooted, with stillT reset.
            this.under = 1f;
            this.rooted = false;
            this.stillT = 0f;
            Fx3D.DustBlast(g0, 3f * this.S * Titans.Smoke);
            float swimSp = 12.599999f * this.S;
            float dug = 0f;
            float hop = 0f;
            // The swim is capped at six seconds even if the goal is never reached.
            float end = Time.time + 6f;
            while (Time.time < end)
            {
                float dt = Time.deltaTime;
                Vector3 dv = goal - this.pos;
                dv.y = 0f;
                // Arrival is judged on the flat distance only, since dv.y was zeroed.
                if (dv.magnitude < 1.5f * this.S)
                {
                    break;
                }
                // Min stops the last step from overshooting; e.g. swimSp 12.6 * S at dt 0.02 gives
                // 0.252 * S per frame, so a goal 30 * S away takes about 119 frames.
                Vector3 step = dv.normalized * Mathf.Min(dv.magnitude, swimSp * dt);
                this.pos = this.pos + step;
                // Velocity is zeroed each frame so only this scripted step moves her.
                this.vel = Vector3.zero;
                this.TurnTo(goal, 200f, dt);
                dug += step.magnitude;
                hop += dt;
                // Every 0.07 s of swim the ground above reacts: a furrow and dust each time,
                // pebbles half the time, a crack with a world hit a quarter of the time, a spear a
                // fifth of the time, and HitSmall on every tick.
                if (hop > 0.07f)
                {
                    hop = 0f;
                    Vector3 wg = this.OnGround(this.pos);
                    VfxKit.Furrow(wg, Vector3.up, dv.normalized, 6f * this.S, 2.6f * this.S);
                    Fx3D.DustPuff(wg + UnityEngine.Random.insideUnitSphere * (2f * this.S), 1.8f * this.S * Titans.Smoke);
                    if (UnityEngine.Random.value < 0.5f)
                    {
                        Fx3D.Pebbles(wg, Vector3.up, 4, 9f, 0.9f * this.S);
                    }
                    if (UnityEngine.Random.value < 0.25f)
                    {
                        Fx.GroundCrack(wg, Vector3.up, 4f * this.S, false, false, false);
                        KaijuWorld.Hit(wg, 3f * this.S, 10f, Vector3.up, Harm.Blunt, Blow.Press);
                    }
                    if (UnityEngine.Random.value < 0.2f)
                    {
                        this.SpearUp(wg + Vector3.Cross(Vector3.up, dv.normalized) * (UnityEngine.Random.Range(-3f, 3f) * this.S), (Vector3.up + dv.normalized * 0.6f).normalized, 4f * this.S, 0.15f, true);
                    }
                    this.HitSmall(wg, 3.5f * this.S, 60f, Vector3.up * 8f, 8);
                }
                yield return null;
            }
            this.surfacing = true;
            Vector3 g = this.OnGround(this.pos);
            // Foes are refreshed so she faces whoever is the target now, not at the dive.
            this.RefreshFoesNow();
            if (Biollante.Alive(this.target))
            {
                Vector3 look = Foot(this.target) - this.pos;
                // Within one unit the direction is too short to trust, so yaw keeps its value.
                if (look.sqrMagnitude > 1f)
                {
                    // Atan2(x, z) gives the heading in radians; 57.29578 is 180 / pi, turning it
                    // into degrees.
                    this.yaw = Mathf.Atan2(look.x, look.z) * 57.29578f;
                }
            }
            // She bursts back out where the swim ended.
            dig.g1 = g;
            run = this.Over(1.2f, dig.Surface);
            while (run.MoveNext())
            {
                yield return null;
            }
            // Both flags are cleared only once the surfacing span has fully run.
            this.under = 0f;
            this.surfacing = false;
        }

        private IEnumerator CausticCrossfire(UnitRef t)
        {
            this.lastCross = Time.time;
            // Muster returns how many vines joined; with none the routine stops after stamping
            // lastCross.
            int d = this.Muster(true, 0.4f, 4);
            if (d == 0)
            {
                yield break;
            }
            // The head joins only if it is still there, holds at least 0.5 acid and is past
            // headBoundUntil.
            bool head = !this.headGone && this.headAcid >= 0.5f && Time.time >= this.headBoundUntil;
            float total = 0.012631578f;
            Vector3 at = Aim(t);
            // The crew cross before the strike; the head rears with them when it joins.
            var aim = new CrossAim { prey = t, at = at, owner = this, head = head };
            IEnumerator run = this.Over(0.7f, aim.Aim);
            while (run.MoveNext())
            {
                yield return null;
            }
            // Two volleys; in each, every whole crew vine with at least 0.15 acid swings, then
            // spits.
            for (int sh = 0; sh < 2; sh++)
            {
                for (int j = 0; j < this.crew.Count; j++)
                {
                    Vine v = this.crew[j];
                    if (v.Whole && v.acid >= 0.15f)
                    {
                        // Each vine's cross swings the crew on by its own shift, by volley and
                        // vine, e.g. second volley of vine 2 is 1.3 + 0.8 = 2.1.
                        float shift = sh * 1.3f + j * 0.4f;
                        var strike = new CrossStrike { shift = shift, vine = v, aim = aim };
                        run = this.Over(0.3f, strike.Strike);
                        while (run.MoveNext())
                        {
                            yield return null;
                        }
                        // A vine lost during its own swing is skipped for the spit.
                        if (!v.Whole)
                        {
                            continue;
                        }
                        // A vine spends at most 0.5 acid per spit; e.g. acid 0.3 gives power 0.6
                        // and amount total * 0.6, while acid 0.9 spends 0.5 for power 1 and leaves
                        // 0.4.
                        float drank = Mathf.Min(v.acid, 0.5f);
                        v.acid -= drank;
                        this.Spit(v.MouthAt, at + UnityEngine.Random.insideUnitSphere * (1.5f * this.S), drank / 0.5f, false, total * drank / 0.5f);
                    }
                }
            }
            // headGone is checked again, since the head can be lost during the volleys; its spit
            // scales by 1.5 and is followed by a backward jolt.
            if (head && !this.headGone)
            {
                float drank2 = Mathf.Min(this.headAcid, 0.5f);
                this.headAcid -= drank2;
                this.jawWant = 1f;
                this.Spit(this.Mouth, at, 1f, true, total * 1.5f * drank2 / 0.5f);
                this.Jolt(-this.fwd, 0.3f);
            }
            run = this.Wait(0.5f);
            while (run.MoveNext())
            {
                yield return null;
            }
        }

        private IEnumerator CausticEmbrace(UnitRef t)
        {
            this.lastEmbrace = Time.time;
            // A strict 0.5 acid threshold is tried first, then a looser 0.2 one.
            int enc = this.Muster(true, 0.5f, 2);
            if (enc == 0)
            {
                enc = this.Muster(true, 0.2f, 2);
            }
            if (enc == 0)
            {
                yield break;
            }
            // Winged prey gets zone 4; others get zone 1 with 60% chance, else zone 2, and place
            // is 2 only with zone 2.
            int zone = (Corrosion.HasWings(t) ? 4 : ((!(UnityEngine.Random.value < 0.6f)) ? 2 : 1));
            int place = ((zone == 2) ? 2 : 0);
            // A prey with levi set always uses zone 2, place 0, overriding the roll.
            if (t.levi != null)
            {
                zone = 2;
                place = 0;
            }
            // The crew coil around the prey and then digest it, sharing one step state.
            var wrap = new AcidWrap { prey = t, owner = this, place = place, zone = zone };
            IEnumerator run = this.Over(0.6f, wrap.Coil);
            while (run.MoveNext())
            {
                if (!Alive(t))
                {
                    yield break;
                }
                yield return null;
            }
            float total = 0f;
            for (int i = 0; i < this.crew.Count; i++)
            {
                total += this.crew[i].acid;
            }
            // The crew's summed acid maps onto 0..0.08; e.g. 0.6 + 0.8 = 1.4 gives 0.08 * 0.7 =
            // 0.056, and any sum of 2 or more caps at 0.08.
            total = 0.08f * Mathf.Clamp01(total / 2f);
            bool machine = KaijuAid.Machine(t);
            // Total and machine reach the shared wrap state only now, after the coil, for the
            // digest step.
            wrap.total = total;
            wrap.machine = machine;
            for (int n = 0; n < this.crew.Count; n++)
            {
                this.ForceShare(t, 0.004f);
                VfxKit.Strike(this.crew[n].headAt, this.crew[n].mouthDir, 0.8f * this.S, BiPal.Tooth);
            }
            run = this.Over(1.3f, wrap.Digest);
            while (run.MoveNext())
            {
                if (!Alive(t))
                {
                    yield break;
                }
                yield return null;
            }
            // Machines also get weakened and hindered once digestion ends.
            if (machine)
            {
                KaijuStatus.Weaken(t, 4f, 0.2f);
                KaijuAid.Hinder(t, 1.2f);
            }
            for (int j = 0; j < this.crew.Count; j++)
            {
                this.Unclaim(this.crew[j]);
            }
            // A follow-up bite happens only with the head intact, prey alive and within 10 * S.
            if (!this.headGone && Biollante.Alive(t) && this.Gap(t) < 10f * this.S)
            {
                run = this.HeadBite(t);
                while (run.MoveNext())
                {
                    yield return null;
                }
            }
        }

        private IEnumerator CorrosiveOverload(UnitRef t)
        {
            IEnumerator run = this.SeizeWith(t);
            while (run.MoveNext())
            {
                yield return null;
            }
            if (!this.seized)
            {
                yield break;
            }
            // Loss path: sparks at each unsevered crew vine, CrewTorn and LetGo, then an electric
            // beam, stunned vines, a blow and lasting penalties.
            if (!this.Wins(t))
            {
                for (int j = 0; j < this.crew.Count; j++)
                {
                    Vine c = this.crew[j];
                    if (!c.severed)
                    {
                        Fx.SteelHit(c.p[7], this.right);
                        Fx3D.Sparks(c.p[7], Vector3.up, 6, 9f, Color.white, new Color(0.6f, 0.8f, 1f), 0.04f);
                    }
                }
                this.CrewTorn(2, 1.05f, Biollante.Aim(t), t);
                this.LetGo();
                // The mouth is passed as a delegate, so the beam origin is read from her current
                // head rather than fixed at this call.
                run = this.BeamInto(t, BeamStyle.Electric, 0.8f, () => this.Mouth, 0.9f * this.S);
                while (run.MoveNext())
                {
                    yield return null;
                }
                // Each of the first four vines that is not severed is stunned for 1.8.
                for (int i = 0; i < 4; i++)
                {
                    if (!this.vines[i].severed)
                    {
                        this.vines[i].Stun(1.8f);
                    }
                }
                run = this.BlowInto(t, new Color(0.8f, 0.9f, 1f));
                while (run.MoveNext())
                {
                    yield return null;
                }
                Vector3 at = ((!Alive(t)) ? (this.C + this.fwd * (8f * this.S)) : Aim(t));
                this.Suffer(0.14f, at, t);
                // For six seconds after the loss, acid and regen are cut, with regenCutK set to
                // 0.5.
                this.acidCutUntil = Time.time + 6f;
                this.regenCutUntil = Time.time + 6f;
                this.regenCutK = 0.5f;
                // She skids along pos minus the prey's foot, away from it; with the prey dead the
                // expression reduces to fwd, so she skids forward.
                this.Skid(this.pos - ((!Alive(t)) ? (this.pos - this.fwd) : Foot(t)), 0.7f);
                yield break;
            }
            // She keeps the machine crushed in her coils.
            var hold = new HoldRun { bio = this, t = t };
            // If the prey dies during the hold, the routine ends before the head, douse and
            // release steps.
            run = this.Over(1.2f, hold.Hold);
            while (run.MoveNext())
            {
                if (!Alive(t))
                {
                    yield break;
                }
                yield return null;
            }
            run = this.HeadInto(t, true, 0.06f);
            while (run.MoveNext())
            {
                yield return null;
            }
            run = this.Douse(t, 1f, 0.07f, 0, 45f, 1, 20f);
            while (run.MoveNext())
            {
                yield return null;
            }
            if (Alive(t))
            {
                // The slow applies only to a prey still alive after the douse.
                KaijuStatus.Slow(t, 6f, 0.4f);
            }
            // ReleaseDown ends the hold once the slow has been applied.
            run = this.ReleaseDown(t, true);
            while (run.MoveNext())
            {
                yield return null;
            }
        }
    }
}
