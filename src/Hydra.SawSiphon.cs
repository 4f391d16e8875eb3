/*
 * Two coroutines drive close-combat moves that run over many frames. SawSlam picks a victim,
 * climbs and dives onto it, and grabs either one giant or a group of small units. It then carries
 * them to the Gigan g's buzzsaw, grinds and flings them. Siphon walks to a live or dead target,
 * latches the three heads onto bite points on its hull, drains it for 2.6 seconds and lets go.
 * Both steer the body only by writing shared fields such as altWant, altRate, yaw, stance and the
 * heads' aim and latch values, which other code reads each frame. They run their step coroutines
 * (Over, HOver, Wait) by calling MoveNext themselves, so each step's frames stay inside the outer
 * coroutine.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Hydra : MonoBehaviour, IKaiju
    {
        /// <summary>
        /// Siphon forces Quad and passes the stance it saved to every EndSiphon call.
        /// </summary>
        private enum Stance { Biped, Quad, Fly }
        private System.Collections.IEnumerator SawSlam(Gigan g)
        {
            // The time is stamped before the victim check, so even a move that finds no victim
            // counts as the last saw slam.
            lastSawSlam = Time.time;
            UnitRef v = SawVictim(g);
            if (v == null) yield break;
            // Decides the whole path: a giant is carried alone, anything else is carried together
            // with the small units near it.
            bool titan = v.Giant;
            talon = 1f;
            // Climb to 6*S while chasing the victim's center; the loop ends on arrival (FlyTo
            // returning true) or after 3.5 s, and a vanished or dead victim aborts the move.
            altWant = 6f * S;
            altRate = 2.5f;
            float lift = 0f;
            while (lift < 3.5f)
            {
                float dt = Time.deltaTime; lift += dt;
                if (v.unit == null || v.Dead) yield break;
                if (FlyTo(v.Center, 20f * S, dt)) break;
                yield return null;
            }
            // The dive ends once alt falls below 2.6*S or after 0.9 s, whichever comes first.
            altWant = 1.6f * S; altRate = 6f;
            lift = 0f;
            while (lift < 0.9f && alt > 2.6f * S)
            {
                lift += Time.deltaTime;
                yield return null;
            }
            if (v.unit == null || v.Dead) yield break;
            List<UnitRef> small = new List<UnitRef>();
            if (titan)
            {
                // A giant must be within 10*S horizontally of its foot and Take must succeed;
                // otherwise the body climbs back to 9*S and the move is abandoned.
                if (Flat(Behemoth.Foot(v), pos) > 10f * S || !KaijuOps.Take(v))
                {
                    altWant = 9f * S; yield break;
                }
            }
            else
            {
                // Gathers living, non-giant foes within 5*S of the victim, stopping at six; the
                // victim is put first if it was not among them.
                for (int i = 0; i < foes.Count && small.Count < 6; i++)
                {
                    UnitRef w = foes[i];
                    if (w.unit == null || w.Dead || w.Giant) continue;
                    if (Flat(w.Center, v.Center) < 5f * S) small.Add(w);
                }
                if (!small.Contains(v)) small.Insert(0, v);
                if (Snatch(small, 6) == 0) { altWant = 9f * S; yield break; }
                // Only the units actually caught are kept, copied because grabbed is cleared
                // before the saw phases.
                small = new List<UnitRef>(grabbed);
            }
            Fx3D.DustBlast(OnGround(pos), 3f * S);
            Roar(0.8f);
            altWant = 10f * S; altRate = 1.8f; flapRate = 10f;
            float t = 0f;
            bool sawHolding = false;
            // Carry for up to 6 s: OfferSaw is asked each frame until it returns true, then
            // OfferHold is sent instead. The target point lies ahead of g by the victim's girth
            // plus 9*S. Arrival ends the carry only after 0.6 s; a timeout still goes on to the
            // saw.
            while (t < 6f)
            {
                float dt = Time.deltaTime;
                t += dt;
                if (!g.Fighting) break;
                if (!sawHolding) sawHolding = g.OfferSaw(u);
                else g.OfferHold(u);
                Vector3 gf = g.Forward;
                Vector3 want = g.GroundPos + gf * (KaijuOps.Girth(v) + 9f * S);
                if (titan)
                {
                    // The giant hangs 0.4*S below the flying body and swings through ±8 at three
                    // radians per second.
                    KaijuOps.Hold(v, OnGround(pos) + Vector3.up * (alt - 0.4f * S),
                        Mathf.Sin(t * 3f) * 8f, 0f);
                }
                if (FlyTo(want, 22f * S, dt) && t > 0.6f) break;
                yield return null;
            }
            if (!g.Fighting || v.unit == null)
            {
                Drop(v, titan, small);
                yield break;
            }
            Vector3 aim = g.BuzzsawFront;
            Vector3 gfw = g.Forward;
            // The strike point is pushed out along g's forward by the giant's girth plus 0.4*S, or
            // by 0.8*S for small units.
            Vector3 impact = aim + gfw * (titan ? KaijuOps.Girth(v) + 0.4f * S : 0.8f * S);
            Vector3 from = titan ? Behemoth.Aim(v) : v.Center;
            grabbed.Clear();
            // The carry to the saw, the grind and the fling share one record; the grind and the
            // fling are its SawSteps.
            var sc = new SawCarry { gigan = g, owner = this, from = from, gfw = gfw, titan = titan, victim = v, small = small };
            var cl = new SawSteps { sc = sc };
            sc.phaseA = sc.CarryStep; sc.phaseB = cl.GrindStep; sc.phaseC = cl.FlingStep;
            // First phase, 0.35 s: a crimson glow at the saw front grows with p up to 3*S.
            IEnumerator run = Over(0.35f, delegate (float p, float q)
            {
                sc.phaseA(p, q);
                Glyphs.Glow(aim, 0.4f * S, p * 3f * S, Pal.A(GiPal.Crimson, 0.9f), 0f);
            });
            while (run.MoveNext()) yield return null;
            ScreenFx.Impact(impact, Element.Steel, 1.2f, true, GiPal.Crimson, 0.9f);
            ScreenFx.Shake(1.4f, 0.3f);
            run = Over(1.1f, sc.phaseB);
            while (run.MoveNext()) yield return null;
            // Only a giant that survives the grind has its health shared and bleeding inflicted.
            if (titan && v.unit != null && !v.Dead)
            {
                KaijuOps.Share(u, v, 0.12f);
                Bleeding.Inflict(v, g != null ? g.Unit : u, impact, Vector3.up,
                    1.4f, 5f);
            }
            g.OfferEnd();
            talon = 0f;
            // Climb 14*S above the current altitude before the fling.
            altWant = alt + 14f * S; altRate = 3f; flapRate = 12f;
            sc.away = g.Forward;
            // A negative released means the victims are still carried; the fling records when and
            // where they are let go.
            sc.released = -1f;
            sc.relAt = OnGround(pos) + Vector3.up * alt;
            run = Over(1f, sc.phaseC);
            while (run.MoveNext()) yield return null;
            pitch -= 360f; pitchAdd = 0f;
            Roar(0.8f);
            // Landing point: 60*S along the fling direction from where the victims were let go,
            // placed on the ground.
            Vector3 land = OnGround(sc.relAt + sc.away * (60f * S));
            if (titan && v.unit != null)
            {
                StartCoroutine(ThrownFar(v, sc.relAt, land, 18f * S, 1.4f));
            }
            else
            {
                // Small units get a velocity of 46 along the fling direction and 26 upward, plus
                // up to 6 of random scatter, with no scaling by S.
                for (int i = 0; i < small.Count; i++)
                {
                    if (small[i].unit != null)
                        Fling(small[i], sc.away * 46f + Vector3.up * 26f + Random.insideUnitSphere * 6f);
                }
            }
            // Settle back to 9*S and wait 0.6 s before the coroutine ends.
            altWant = 9f * S; altRate = 1.6f;
            run = Wait(0.6f);
            while (run.MoveNext()) yield return null;
        }
        private System.Collections.IEnumerator Siphon(UnitRef t)
        {
            // The beams stay locked and the stance stays Quad until EndSiphon runs, so every exit
            // below goes through it.
            lastSiphon = Time.time;
            beamsLocked = true;
            Stance mode = stance;
            stance = Stance.Quad;
            stanceSince = Time.time;
            altWant = 0f;
            altRate = 4f;
            Color ec = KaijuOps.EnergyColor(t);
            float girth = KaijuOps.Girth(t);
            bool corpse = t.Dead;
            // A corpse has its id recorded in drainedDead; a live target is hindered for 4.
            if (corpse) drainedDead.Add(t.id);
            else KaijuAid.Hinder(t, 4f);
            float tr = 0f;
            // Approach for at most 2.5 s while the target is not lost and its foot is farther than
            // girth plus 3*S. Running out of time does not abort; only Lost does.
            while (tr < 2.5f && !Lost(t, corpse) &&
                   Flat(Behemoth.Foot(t), pos) > girth + 3f * S)
            {
                tr += Time.deltaTime;
                Vector3 doff = Behemoth.Foot(t) - pos;
                doff.y = 0f;
                // Near-zero offsets are skipped, so the heading does not swing on jitter.
                if (doff.sqrMagnitude > 1f)
                {
                    yaw = Mathf.MoveTowardsAngle(yaw,
                        Mathf.Atan2(doff.x, doff.z) * Mathf.Rad2Deg,
                        200f * Time.deltaTime);
                }
                Vector3 tp = pos + doff.normalized * (16f * S * Time.deltaTime);
                // Moves at 16*S per second, only onto ground that CanStand accepts, and keeps the
                // current height.
                if (CanStand(tp)) pos = new Vector3(tp.x, pos.y, tp.z);
                crouch = 0.6f; wingAct = 0.4f; wingSweep = -0.3f;
                for (int i = 0; i < 3; i++)
                {
                    HyHead h = heads[i];
                    if (!h.alive || h.solo) continue;
                    h.busy = true;
                    // Dead or solo heads are skipped; the others spread sideways by (i-1)*2*S,
                    // giving -2*S, 0 and +2*S.
                    h.aim = h.basePos + fwd * (4f * S) + right * ((i - 1) * 2f * S) -
                        Vector3.up * (0.5f * S);
                    h.look = Behemoth.Aim(t);
                    h.jawWant = 0.4f;
                }
                yield return null;
            }
            if (Lost(t, corpse)) { EndSiphon(mode); yield break; }
            if (!corpse)
            {
                // A live target must pass Combat.May, then be bound, then be taken; any failure
                // ends the siphon.
                if (!Combat.May(t)) { EndSiphon(mode); yield break; }
                Combat.Bind(t, Combat.Kind.Hold);
                if (!KaijuOps.Take(t)) { EndSiphon(mode); yield break; }
            }
            Vector3 P = OnGround(Behemoth.Foot(t));
            // Half the girth, but at least 1.2*S: girth 4*S lifts 2*S, girth 1*S lifts 1.2*S.
            float lift = Mathf.Max(0.5f * girth, 1.2f * S);
            Vector3 body = P + Vector3.up * lift;
            Vector3 bodyFwd = fwd;
            Vector3[] bite = new Vector3[3];
            Vector3[] biteN = new Vector3[3];
            // The bites, the latch and the release run as steps of one shared state. Bite points are
            // found on the target's hull.
            var cl = new SiphonState { t = t, bodyFwd = bodyFwd, girth = girth, bite = bite, biteN = biteN, corpse = corpse, body = body, owner = this, P = P };
            // Stored on the shared state so the latch and release steps can refresh the bite
            // points too.
            System.Action findBites = cl.findBites = cl.FindBites;
            findBites();
            Roar(0.9f);
            if (!corpse) KaijuOps.Cry(t, body, 1f);
            IEnumerator run = HOver(0.85f, delegate (float p, float q)
            {
                if (Lost(t, corpse)) return;
                cl.Latch(p, q);
            });
            // Lost is checked every frame as well as inside the step, so a lost target stops the
            // latch at once.
            while (run.MoveNext())
            {
                if (Lost(t, corpse)) break;
                yield return null;
            }
            if (Lost(t, corpse)) { EndSiphon(mode); yield break; }
            for (int i = 0; i < 3; i++)
            {
                HyHead h = heads[i];
                if (!h.alive || h.solo) continue;
                Sfx.Cue(KaijuCue.GhidorahBite, bite[i], 0.8f);
                Fx3D.Sparks(bite[i], biteN[i], 8, 7f, Color.white, ec, 0.05f);
            }
            float hum = 0f, w = 0f;
            tr = 0f;
            // Drain loop, 2.6 s: a live target is pinned at body with 0.25*S of jitter and a roll
            // swaying ±12.
            while (tr < 2.6f && !Lost(t, corpse))
            {
                float dt = Time.deltaTime;
                tr += dt;
                if (!corpse)
                    KaijuOps.Hold(t, body + Random.insideUnitSphere * (0.25f * S),
                        Mathf.Sin(Time.time * 17f) * 12f, 80f);
                // Bite points are found again every frame because the held target keeps moving.
                findBites();
                for (int i = 0; i < 3; i++)
                {
                    HyHead h = heads[i];
                    if (!h.alive || h.solo) continue;
                    Vector3 lat = (right * Mathf.Sin(Time.time * 19f + i * 2.1f) +
                        Vector3.up * Mathf.Sin(Time.time * 23f + i)) * (0.3f * S);
                    h.busy = true;
                    h.aim = bite[i] + biteN[i] * (1.5f * S) + lat;
                    h.look = bite[i];
                    h.jawWant = 0.12f;
                    h.latch = t;
                    h.latchOn = true;
                    h.latchAt = bite[i] + lat * 0.5f;
                    h.latchN = biteN[i];
                }
                hum -= dt;
                // Every 0.28 s: a cry, blood drops if the target bleeds, sparks at a random bite
                // point and a light shake.
                if (hum <= 0f)
                {
                    hum = 0.28f;
                    if (!corpse) KaijuOps.Cry(t, body, 0.5f);
                    if (KaijuOps.Bleeds(t))
                        Fx3D.Drops(bite[Random.Range(0, 3)], Vector3.up, 4, 5f, 0.1f);
                    Fx3D.Sparks(bite[Random.Range(0, 3)], Vector3.up, 6, 8f,
                        Color.white, ec, 0.05f);
                    ScreenFx.Shake(0.4f, 0.1f);
                }
                // lap cycles 1.4 times per second. Each neck carries two pulses half a cycle
                // apart, offset 0.17 per head, and each has a trail reaching 0.15 behind, clamped
                // at 0.
                float lap = Mathf.Repeat(tr * 1.4f, 1f);
                for (int i = 0; i < 3; i++)
                {
                    HyHead h = heads[i];
                    if (!h.alive || h.solo) continue;
                    for (int k = 0; k < 2; k++)
                    {
                        float a = Mathf.Repeat(lap + k * 0.5f + i * 0.17f, 1f);
                        Vector3 cn = NeckAt(i, 1f - a);
                        Glyphs.Glow(cn, 0.3f * S, 1.1f * S, Pal.A(ec, 0.85f), 0f, true);
                        Glyphs.Line(NeckAt(i, 1f - Mathf.Max(0f, a - 0.15f)), cn,
                            0.35f * S, Pal.A(ec, 0.6f), 0f, true);
                    }
                    // Stays between 0 and 1 with two peaks per lap.
                    float glow = 0.5f + 0.5f * Mathf.Sin((lap + i * 0.17f) * Mathf.PI * 4f);
                    NeckGlow(i, ec * (0.4f + 1.1f * glow), 1f);
                    Glyphs.Glow(Mouth(h), 0.3f * S, 1.2f * S, Pal.A(ec, 0.5f), 0f, true);
                    if (Random.value < dt * 6f)
                        Fork(bite[i], Mouth(h), 0.06f * S);
                }
                // Uses w from the previous frame, because w = tr/2.6 is updated afterwards; it
                // rises from 0 to 1, and charge only ever goes up.
                BodyGlow(ec * (0.15f + 0.85f * w), 1.5f);
                Glyphs.Glow(body, 0.6f * S, girth * 0.7f, Pal.A(ec, 0.3f * (1f - w)), 0f, true);
                w = tr / 2.6f;
                for (int i = 0; i < 3; i++)
                    if (heads[i].alive) heads[i].charge = Mathf.Max(heads[i].charge, w);
                yield return null;
            }
            if (!Lost(t, corpse))
            {
                // A corpse gives the flash and impact but no share or drain.
                if (!corpse)
                {
                    KaijuOps.ShareOfMax(u, t, 0.1f);
                    KaijuOps.Drain(t, 0.5f);
                }
                Fx.Star(chest, 3f * S, ec, 0.2f);
                ScreenFx.Impact(chest, Element.Steel, 1f, true, ec, 1f);
            }
            // Living heads are fully charged even when the target was lost.
            for (int i = 0; i < 3; i++)
                if (heads[i].alive) heads[i].charge = 1f;
            siphoned = ec; siphonedAt = Time.time;
            // Latches are cleared before the target is let go.
            for (int i = 0; i < 3; i++) heads[i].latchOn = false;
            if (t.unit != null && !corpse) KaijuOps.Let(t, Vector3.zero, true);
            Roar(1f);
            run = HOver(0.8f, cl.Release);
            while (run.MoveNext()) yield return null;
            EndSiphon(mode);
        }
    }
}
