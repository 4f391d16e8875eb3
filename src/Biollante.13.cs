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
            IEnumerator run = this.SeizeWith(t);
            while (run.MoveNext())
            {
                yield return null;
            }
            // The grab itself can fail; nothing else runs without a hold.
            if (!this.seized)
            {
                yield break;
            }
            if (this.Wins(t))
            {
                run = this.Over(0.4f, delegate (float _, float k)
                {
                    // Only targets in a cloud or beyond reach are yanked toward a point 100 units
                    // ahead.
                    if ((Corrosion.Cloud(t.stats.transform.position) || Corrosion.BeyondReach(t.stats.transform, this.C)) && Biollante.Alive(t))
                    {
                        t.stats.LoseControl();
                        t.stats.AddForce(this.pos + this.fwd * 100f - t.stats.transform.position, 300f * this.S);
                    }
                });
                // Stops at once if the target dies during the pull.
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
                if (Alive(t))
                {
                    Vector3 at = Aim(t);
                    for (int i = 0; i < 4; i++)
                    {
                        Fx3D.Sparks(at, UnityEngine.Random.onUnitSphere, 6, 10f, Color.white, new Color(1f, 0.6f, 0.2f), 0.05f);
                    }
                }
                for (int m = 0; m < this.crew.Count; m++)
                {
                    this.Unclaim(this.crew[m]);
                }
                this.LetGo();
                if (Biollante.Alive(t))
                {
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
                for (int j = 0; j < this.crew.Count; j++)
                {
                    Crew c = this.crew[j];
                    if (!c.severed)
                    {
                        Fx.SteelHit(c.p[7], this.right);
                    }
                }
                this.CrewTorn(2, 1.05f, Biollante.Aim(t), t);
                this.LetGo();
                run = this.Over(0.5f, delegate (float _, float k)
                {
                    t.stats.LoseControl();
                    // Force fades to zero by the end of the span through the 1 - k factor.
                    t.stats.AddForce(this.pos + this.fwd * 100f - t.stats.transform.position, 400f * this.S * (1f - k));
                });
                while (run.MoveNext())
                {
                    yield return null;
                }
                Vector3 front = this.C + this.fwd * (4.4728003f * this.S) + Vector3.up * (4f * this.S);
                run = this.Over(0.7f, delegate (float _, float k)
                {
                    if (Biollante.Alive(t))
                    {
                        t.stats.transform.position = t.stats.transform.position + (this.C - t.stats.transform.position + this.fwd * (23.8f * this.S) + new Vector3(0f, 1.5f * this.S, 0f) + this.right * this.S * Mathf.Sin(k * 64.6f) * 3.8f - t.stats.transform.position) * (Time.deltaTime * 10f * k);
                        t.stats.transform.rotation = Quaternion.Slerp(t.stats.transform.rotation, Quaternion.LookRotation(this.C - t.stats.transform.position + this.fwd * 10f, Vector3.up), 6f * Time.deltaTime * k);
                    }
                    Fx3D.Puff(front, (this.right + this.fwd * 0.8f + Vector3.up).normalized * (4f + k * 14f) * this.S, 0.55f * this.S, Color.gray, 0.6f);
                });
                while (run.MoveNext())
                {
                    yield return null;
                }
                // Falls back to a point 8 * S ahead so the wound effects still have a place when
                // the target is dead.
                Vector3 at = ((!Alive(t)) ? (this.C + this.fwd * (8f * this.S)) : Aim(t));
                this.HeadWound(0.4f, at);
                this.Suffer(0.15f, at, t);
                // Only the four unsevered vines are provoked.
                for (int f = 0; f < 4; f++)
                {
                    if (!this.vines[f].severed)
                    {
                        this.vines[f].Provoke(t);
                    }
                }
                if (Biollante.Alive(t))
                {
                    KaijuOps.Shift(t, Flat(Foot(t) - this.pos) * (5f * this.S));
                }
            }
        }

        private IEnumerator Burrow(UnitRef t)
        {
            this.calls.Play(KaijuCue.BioDig, this.C, 0.5f, 1f);
            // The cooldown stamp is taken at the start, so it runs during the dig as well.
            this.lastBurrow = Time.time;
            Vector3 goal = this.BurrowGoal(t);
            for (int k = 0; k < 4; k++)
            {
                this.Claim(this.vines[k]);
            }
            Vector3 g0 = this.GroundPos;
            Fx.GroundCrack(g0, Vector3.up, 11.591f * this.S, false, false, false);
            this.calls.Play(KaijuCue.Stomp, this.C, 0.5f, 0.9f);
            IEnumerator run = this.Over(1.3f, delegate (float _, float k)
            {
                // Sinking: depth grows to 8 while the ground buffet widens and its shake fades
                // out.
                this.under = 8f * k;
                Fx.SurfaceBuffet(g0, (1.5f * this.S) * k, (10f * this.S) * k, (1f - k) * 0.08f * Titans.Shake);
            });
            while (run.MoveNext())
            {
                yield return null;
            }
            // The body stays at depth 1 for the swim itself.
            this.under = 1f;
            this.rooted = false;
            this.stillT = 0f;
            Fx3D.DustBlast(g0, 3f * this.S * Titans.Smoke);
            float swimSp = 12.599999f * this.S;
            float dug = 0f;
            float hop = 0f;
            float end = Time.time + 6f;
            // Swimming is capped at 6 s so an unreachable goal cannot keep the body underground.
            while (Time.time < end)
            {
                float dt = Time.deltaTime;
                Vector3 dv = goal - this.pos;
                dv.y = 0f;
                // Arrival is judged on the flat distance only; within 1.5 * S the swim ends.
                if (dv.magnitude < 1.5f * this.S)
                {
                    break;
                }
                // The step is clamped to the remaining distance so the body never overshoots the
                // goal.
                Vector3 step = dv.normalized * Mathf.Min(dv.magnitude, swimSp * dt);
                this.pos = this.pos + step;
                // Velocity is zeroed each frame so only the scripted step moves the body while
                // buried.
                this.vel = Vector3.zero;
                this.TurnTo(goal, 200f, dt);
                dug += step.magnitude;
                hop += dt;
                // Ground effects fire on a 0.07 s timer, not every frame, so their density does
                // not follow frame rate.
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
            this.RefreshFoesNow();
            if (Biollante.Alive(this.target))
            {
                Vector3 look = Foot(this.target) - this.pos;
                // Yaw is only reset when the target is more than 1 unit away, avoiding an unstable
                // heading from a near-zero vector.
                if (look.sqrMagnitude > 1f)
                {
                    // Atan2(x, z) measures yaw from +Z; 57.29578 converts radians to degrees.
                    this.yaw = Mathf.Atan2(look.x, look.z) * 57.29578f;
                }
            }
            bool burst = false;
            run = this.Over(1.2f, delegate (float _, float k)
            {
                // Surfacing reverses the sink: depth falls from 8 to 0 as cracks spread to 13 * S.
                this.under = 8f * (1f - k);
                Fx.GroundCrack(g, 4f * this.S, (13f * this.S) * k, true, false, false);
                Fx.SurfaceBuffet(g, (0.8f * this.S) * (1f - k), (12f * this.S) * (1f - k), (1f - k) * 0.16f * Titans.Shake);
            });
            while (run.MoveNext())
            {
                yield return null;
            }
            this.under = 0f;
            this.surfacing = false;
        }

        private IEnumerator CausticCrossfire(UnitRef t)
        {
            this.lastCross = Time.time;
            // No mustered vines means no attack; the cooldown is still stamped.
            int d = this.Muster(true, 0.4f, 4);
            if (d == 0)
            {
                yield break;
            }
            // The head joins only with at least 0.5 acid, since its spit drains up to 0.5.
            bool head = !this.headGone && this.headAcid >= 0.5f && Time.time >= this.headBoundUntil;
            float total = 0.012631578f;
            // Aim is fixed once here; every spit in both volleys flies at where the target stood
            // at the start.
            Vector3 at = Aim(t);
            IEnumerator run = this.Over(0.7f, delegate (float _, float k)
            {
                for (int i = 0; i < this.crew.Count; i++)
                {
                    Vector3 f = this.crew[i].MouthAt + this.crew[i].mouthDir * (8f * k * this.S);
                    Fx3D.Sparks(f, this.crew[i].mouthDir, 2, (2f + k * 5f) * this.S, new Color(0.85f, 1f, 0.9f), new Color(0.4f, 1f, 0.5f), k * 0.06f);
                    Fx3D.Puff(this.crew[i].MouthAt + this.crew[i].mouthDir * (6f * k * this.S), this.crew[i].mouthDir * 2f * this.S, k * 0.5f * this.S, new Color(0.5f, 1f, 0.6f), 0.55f);
                }
                if (head)
                {
                    Vector3 mf = this.Mouth + Quaternion.Euler(Mathf.Sin(k * 9f) * 4f, 0f, Mathf.Cos(k * 7f) * 4f) * this.fwd * (22f * k * this.S);
                    Fx3D.Puff(mf, this.fwd * 3f * this.S, k * this.S, new Color(0.4f, 1f, 0.3f), 0.6f);
                    VfxKit.Throat(mf, this.fwd, k, 1f, new Color(0.4f, 1f, 0.3f), "SproutToxin", 0.5f);
                }
            });
            while (run.MoveNext())
            {
                yield return null;
            }
            // Two volleys, each vine in turn, so the attack lasts 0.3 s per firing vine per volley
            // on top of the wind-up.
            for (int sh = 0; sh < 2; sh++)
            {
                for (int j = 0; j < this.crew.Count; j++)
                {
                    Crew v = this.crew[j];
                    if (v.Whole && v.acid >= 0.15f)
                    {
                        // Staggers each puff along the mouth direction by volley and vine, e.g.
                        // second volley of vine 2 is 1.3 + 0.8 = 2.1 units times S.
                        float shift = (float)sh * 1.3f + (float)j * 0.4f;
                        run = this.Over(0.3f, delegate (float _, float k)
                        {
                            Fx3D.Puff(v.MouthAt + v.mouthDir * shift * this.S, v.mouthDir * 2f * this.S, k * this.S, new Color(0.4f, 1f, 0.3f) * 0.5f, 0.3f);
                        });
                        while (run.MoveNext())
                        {
                            yield return null;
                        }
                        // The 0.3 s wind-up gives time for the vine to be cut, so wholeness is
                        // checked again before its acid is spent.
                        if (!v.Whole)
                        {
                            continue;
                        }
                        float drank = Mathf.Min(v.acid, 0.5f);
                        v.acid -= drank;
                        // Strength scales with what was drained: a vine holding 0.3 acid spits at
                        // 0.6 power for 0.6 of total damage, and a full 0.5 draw gives the whole
                        // share.
                        this.Spit(v.MouthAt, at + UnityEngine.Random.insideUnitSphere * (1.5f * this.S), drank / 0.5f, false, total * drank / 0.5f);
                    }
                }
            }
            // headGone is checked again because the head can be lost during the volleys.
            if (head && !this.headGone)
            {
                float drank2 = Mathf.Min(this.headAcid, 0.5f);
                this.headAcid -= drank2;
                this.jawWant = 1f;
                // The head spit carries 1.5 times the per-vine damage share for a full draw.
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
            // A stricter acid demand is tried first, then a looser one, before giving up when no
            // vines answer.
            int enc = this.Muster(true, 0.5f, 2);
            if (enc == 0)
            {
                enc = this.Muster(true, 0.2f, 2);
            }
            if (enc == 0)
            {
                yield break;
            }
            // Winged targets use zone 4; others go to zone 1 (place 0) 60% of the time, otherwise
            // zone 2 with place 2.
            int zone = (Corrosion.HasWings(t) ? 4 : ((!(UnityEngine.Random.value < 0.6f)) ? 2 : 1));
            int place = ((zone == 2) ? 2 : 0);
            // Targets with levi set always use zone 2, place 0, overriding the roll above.
            if (t.levi != null)
            {
                zone = 2;
                place = 0;
            }
            IEnumerator run = this.Over(0.6f, delegate (float _, float k)
            {
                if (Alive(t))
                {
                    this.Around(t, 13.591f * this.S, zone, place, k * 30f * this.S, 0.8f * this.S, 0.05f, 3f * this.S, 1f);
                }
            });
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
            // Total vine acid is capped at 2 before scaling, e.g. acids 0.6 and 0.4 give 0.08 *
            // 0.5 = 0.04 per burn tick.
            total = 0.08f * Mathf.Clamp01(total / 2f);
            float tick = 0f;
            bool machine = KaijuAid.Machine(t);
            for (int n = 0; n < this.crew.Count; n++)
            {
                this.ForceShare(t, 0.004f);
                VfxKit.Strike(this.crew[n].headAt, this.crew[n].mouthDir, 0.8f * this.S, BiPal.Tooth);
            }
            run = this.Over(1.3f, delegate (float _, float k)
            {
                if (Alive(t))
                {
                    this.Hold(t, place, zone, k * 30f * this.S, 0.8f * this.S, 0.05f, 0.05f * k);
                    tick += this.Dt;
                    // Burns are paced by accumulated Dt rather than per frame, so a 1.3 s hold
                    // gives about 23 ticks whatever the frame rate.
                    if (tick >= 0.055f)
                    {
                        tick = 0f;
                        this.Burn(t, total, false);
                        if (machine)
                        {
                            KaijuStatus.Weaken(t, 4f, 0.2f);
                            Machine.Short(3f, 0.15f);
                        }
                        Fx3D.Sparks(Aim(t), UnityEngine.Random.insideUnitSphere, 8, 12f, Color.white, Color.yellow, 0.06f);
                    }
                }
            });
            while (run.MoveNext())
            {
                if (!Alive(t))
                {
                    yield break;
                }
                yield return null;
            }
            if (machine)
            {
                KaijuStatus.Weaken(t, 4f, 0.2f);
                KaijuAid.Hinder(t, 1.2f);
            }
            for (int j = 0; j < this.crew.Count; j++)
            {
                this.Unclaim(this.crew[j]);
            }
            // The bite follows only if the head remains, the target lives and is within 10 * S.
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
            // On a lost struggle the hold is broken, the vines are stunned for 1.8 s, and acid and
            // regen are cut for 6 s with regen halved.
            if (!this.Wins(t))
            {
                for (int j = 0; j < this.crew.Count; j++)
                {
                    Crew c = this.crew[j];
                    if (!c.severed)
                    {
                        Fx.SteelHit(c.p[7], this.right);
                        Fx3D.Sparks(c.p[7], Vector3.up, 6, 9f, Color.white, new Color(0.6f, 0.8f, 1f), 0.04f);
                    }
                }
                this.CrewTorn(2, 1.05f, Biollante.Aim(t), t);
                this.LetGo();
                run = this.BeamInto(t, BeamStyle.Arc, 0.8f, () => this.Mouth, 0.9f * this.S);
                while (run.MoveNext())
                {
                    yield return null;
                }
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
                this.acidCutUntil = Time.time + 6f;
                this.regenCutUntil = Time.time + 6f;
                this.regenCutK = 0.5f;
                // Skids away from the target's feet; with the target dead the direction is pos -
                // (pos - fwd), which is fwd.
                this.Skid(this.pos - ((!Alive(t)) ? (this.pos - this.fwd) : Foot(t)), 0.7f);
                yield break;
            }
            float tick = 0f;
            run = this.Over(1.2f, delegate (float _, float k)
            {
                if (Alive(t))
                {
                    this.Crush(t, 0.18f, 34f * this.S, 2.3f * this.S);
                    tick += this.Dt;
                    if (tick >= 0.1f)
                    {
                        tick = 0f;
                        // Sap every 0.1 s, scaled from 0.4 to 1.0 of 330 * S as k goes from 0 to
                        // 1.
                        KaijuOps.Sap(t, 330f * this.S * (k * 0.6f + 0.4f));
                    }
                }
            });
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
                KaijuStatus.Slow(t, 6f, 0.4f);
            }
            run = this.ReleaseDown(t, true);
            while (run.MoveNext())
            {
                yield return null;
            }
        }
    }
}
