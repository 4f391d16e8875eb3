/*
 * Attack and split coroutines for one organism of a hive-based giant. Each routine builds a timed
 * step with Over(duration, step) and advances it with MoveNext, yielding null after each step, so
 * it must run as a Unity coroutine. HoldOn and Infestation read the shared hive's rallyWin flag,
 * which Infestation's lead sets, to decide whether the organism drops off cleanly or loses the
 * contest. ClingHold and ColossusCling objects carry per-attack state from one phase to the next.
 * Mitosis charges hive biomass up front and refunds it if the spawn fails.
 */
using System.Collections;
using UnityEngine;

namespace FennoVio
{
    internal partial class Destoroyah : MonoBehaviour, IKaiju, IGiant, IClashRole, IClashSwatter
    {
        // HOLD ON: lunge, cling, shake; on the shake, snap off and drop back behind.
        private IEnumerator HoldOn(UnitRef t, bool lead)
        {
            // Bails out before any state changes if the target is dead or no hive is attached,
            // since later steps read hive.rallyWin and hive.rallied.
            if (!Alive(t) || hive == null) yield break;
            float girth = KaijuOps.Girth(t);
            // Random bearing around the target, used later to place the drop-off point so separate
            // clingers fall away to different sides.
            float a = Random.Range(0f, 360f);
            Vector3 hold0 = Foot(t);
            Vector3 from = P3;
            var cl = new ClingHold { self = this, t = t, a = a, girth = girth, from = from, lead = lead, hold0 = hold0 };
            IEnumerator run = Over(0.5f, cl.Leap);
            while (run.MoveNext()) yield return null;
            // The hold length is stored on the cling object before the Hold phase starts, so that
            // step can read it.
            float total = 3f;
            cl.total = total;
            run = Over(total, cl.Hold);
            while (run.MoveNext())
            {
                // The hold ends when the losing hive is thrown off or the target dies.
                if (cl.thrown || !Alive(t)) break;
                yield return null;
            }
            // Only the lead releases the grip, and only if it still owns it; non-lead clingers
            // never touch gripped. On a won rally the target is also hindered with a value of 2.
            if (lead && this.gripped == t)
            {
                this.gripped = null;
                KaijuOps.Let(t, Vector3.zero, false);
                if (hive.rallyWin) KaijuAid.Hinder(t, 2f);
            }
            if (!hive.rallyWin)
            {
                Vector3 blow = Flat(pos - Foot(t));
                Anime.ColOf(t, out Color body, out Color mark);
                if (lead) Anime.Hit(Ultimate.Mid(t), girth, body, mark);
                // The penalty is split across the rallied members: with 4 rallied, each passes
                // 0.03. Mathf.Max(1, ...) keeps an empty rally list from dividing by zero.
                LoseContest(0.12f / Mathf.Max(1, hive.rallied.Count), Ultimate.Mid(t), t);
                alt = altWant = RestAlt;
                ResetFeet();
                // The knockback points flat from the target's foot toward this organism and is
                // only applied while it is alive and fighting.
                if (!dying && Fighting) { Interrupt(); Knock(blow); }
                yield break;
            }
            // Drop point sits girth + 3*S out from the target's foot along bearing a; with girth
            // 10 and S 1 that is 13 units out.
            Vector3 off = Foot(t) + Quaternion.Euler(0f, a, 0f) * Vector3.forward * (girth + 3f * S);
            // f0 and off must be set before Drop runs, because it animates from one to the other.
            cl.f0 = P3;
            cl.off = off;
            run = Over(0.4f, cl.Drop);
            while (run.MoveNext()) yield return null;
            alt = altWant = RestAlt;
            ResetFeet();
        }

        // HORN THRUST: wind up facing the target, ignite the horn blade if it is raised, then
        // drive in toward the target's foot; the blade tip deals the hit.
        private IEnumerator HornThrust(UnitRef t)
        {
            Use("hornthrust");
            // c is captured once, so the wind-up turns toward where the target stood at the start,
            // not where it moves.
            Vector3 c = Aim(t);
            IEnumerator run = Over(0.45f, (f, dt) =>
            {
                Vector3 d = Flat(c - pos);
                // Atan2(x, z) gives a yaw measured from +z; LerpAngle turns a fraction 9*dt of the
                // remaining angle per frame and wraps correctly across 360.
                yaw = Mathf.LerpAngle(yaw, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 9f * dt);
            });
            while (run.MoveNext()) yield return null;
            if (HornUp) SlicerIgnite();
            // The previous tip position is kept so the bleed direction follows the blade's actual
            // motion in the last frame.
            Vector3 bladePrev = HornTip;
            // The goal stops short of the target's foot by girth + 6*S along the flat line from
            // this organism; with girth 10 and S 1 it ends 16 units short.
            Vector3 start = pos, goal = Foot(t) - Flat(Foot(t) - pos) * (KaijuOps.Girth(t) + 6f * S);
            bool hit = false;
            run = Over(0.24f, (f, dt) =>
            {
                pos = Vector3.Lerp(start, goal, f);
                alt = altWant = RestAlt - 0.9f * S * f;
                Vector3 tip = HornTip, prev = bladePrev; bladePrev = tip;
                // hit latches after the first contact, so one thrust inflicts at most one bleed
                // even if the tip stays inside the girth.
                if (!hit && Alive(t) && Vector3.Distance(tip, Aim(t)) < KaijuOps.Girth(t))
                {
                    hit = true;
                    Bleeding.Inflict(t, u, tip, (tip - prev).normalized, 0.7f, 4f);
                }
            });
            while (run.MoveNext()) yield return null;
            run = Over(0.35f, (f, dt) =>
            {
                // Altitude climbs back from RestAlt - 0.9*S to RestAlt as f goes from 0 to 1,
                // undoing the dip of the drive.
                alt = altWant = RestAlt - 0.9f * S * (1f - f);
                Vector3 d = Flat(c - pos);
                yaw = Mathf.LerpAngle(yaw, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 6f * dt);
            });
            while (run.MoveNext()) yield return null;
        }

        // INFESTATION: close in, climb onto a spot on the target's body and cling there; if the
        // target shakes her off while the hive is losing the contest, the contest is lost.
        private IEnumerator Infestation(UnitRef t, bool lead)
        {
            // Only the lead broadcasts the call and decides the contest outcome; followers read
            // the rallyWin flag it writes.
            if (lead)
            {
                Use("infest");
                hive.Call("infest", t, 5f, this);
                hive.rallyWin = Wins(t);
                hive.rallyBudget = 0.12f;
            }
            // The alive check comes after the lead's setup, so the call and flag are still written
            // when the target has died.
            if (!Alive(t)) yield break;
            var cc = new ColossusCling { self = this, t = t };
            IEnumerator run = Over(1.2f, cc.Walk);
            while (run.MoveNext())
            {
                // The approach ends early once the flat distance to the target's foot falls under
                // girth + 2*S, otherwise after 1.2 seconds.
                if (Hydra.Flat(Foot(t), pos) < KaijuOps.Girth(t) + 2f * S) break;
                yield return null;
            }
            float girth = KaijuOps.Girth(t);
            float a = Random.Range(0f, 360f);
            float rise = Random.Range(0.2f, 1.3f);
            // Cling offset: 0.82 girth out along bearing a and 0.2 to 1.3 girths up; with girth 10
            // and rise 0.5 that is 8.2 out and 5 up.
            Vector3 local = Quaternion.Euler(0f, a, 0f) * Vector3.forward * (girth * 0.82f) + Vector3.up * (rise * girth);
            // The spot is recomputed from the target's middle and facing each frame, so the cling
            // follows a moving target.
            cc.local = local;
            cc.a = a;
            cc.spot = cc.Spot;
            // clingOn marks the current target for the duration of the jump and hold, and is
            // cleared as soon as the hold ends.
            clingOn = t;
            cc.from = P3;
            run = Over(0.3f, cc.Jump);
            while (run.MoveNext()) yield return null;
            float total = 3f;
            cc.total = total;
            run = Over(total, cc.Hold);
            while (run.MoveNext())
            {
                if (cc.shaken || !Alive(t)) break;
                yield return null;
            }
            clingOn = null;
            // A shake-off by death alone costs nothing.
            if (cc.shaken && hive != null && !hive.rallyWin)
            {
                if (lead) ScreenFx.ShakeAt(Chest, 0.8f, 0.3f);
                // The penalty is 0.1 split across the rallied members, so a lone clinger pays the
                // full 0.1.
                LoseContest(0.1f / Mathf.Max(1, hive.rallied.Count), Ultimate.Mid(t), t);
            }
            cc.drop = P3;
            // The landing point is 4*S farther out from the target's foot along the flat line
            // through the cling spot, placed on the ground by OnGround.
            cc.off = OnGround(cc.drop + Flat(cc.drop - Foot(t)) * (4f * S));
            run = Over(0.5f, cc.Drop);
            while (run.MoveNext()) yield return null;
            alt = altWant = RestAlt;
            ResetFeet();
        }

        // JAW INJECTION: turn to the target, bite and hold; a won bite saps and bleeds it,
        // a lost one is countered.
        private IEnumerator JawInjection(UnitRef t)
        {
            Use("jaw");
            Vector3 c = Aim(t);
            IEnumerator run = Over(0.35f, (f, dt) =>
            {
                Vector3 d = Flat(c - pos);
                yaw = Mathf.LerpAngle(yaw, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 9f * dt);
            });
            while (run.MoveNext()) yield return null;
            // Aborts if the target is dead, not free, or farther than girth + 6*S away; Take is
            // tested last, so it is only attempted once every other check passes.
            if (!Alive(t) || !Combat.Free(t) || Hydra.Flat(Foot(t), pos) > KaijuOps.Girth(t) + 6f * S || !KaijuOps.Take(t))
                yield break;
            gripped = t;
            bool win = Wins(t);
            Vector3 hold = Aim(t);
            // The bite spot lies 0.7 girth from the target's aim point toward the mouth.
            Vector3 spot = hold + (Mouth - hold).normalized * (KaijuOps.Girth(t) * 0.7f);
            Pain(Mouth, 0.7f);
            float length = win ? 1.6f : 0.7f;
            float given = 0f;
            run = Over(length, (f, dt) =>
            {
                Vector3 d = Flat(hold - pos);
                yaw = Mathf.LerpAngle(yaw, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 6f * dt);
                // given holds the time of the last tick, so a won 1.6 second bite deals Pain about
                // every 0.4 seconds, roughly four times.
                if (win && f * length - given >= 0.4f) { given = f * length; Pain(spot, 0.4f); }
            });
            while (run.MoveNext()) yield return null;
            // The grip is released in both outcomes before the result is applied.
            gripped = null;
            KaijuOps.Let(t, Vector3.zero, false);
            if (win)
            {
                KaijuAid.SapBeam(t);
                KaijuAid.SapBeam(t);
                Bleeding.Inflict(t, u, spot, Fwd, 0.8f, 5f);
                yield break;
            }
            run = Countered(t, 0.06f);
            while (run.MoveNext()) yield return null;
        }

        // LUNGE: crouch toward the target, then leap on an arc that lands just short of it.
        private IEnumerator Lunge(UnitRef t)
        {
            // Appending the instance ID gives each organism its own key in Use.
            Use("lunge" + GetInstanceID());
            Vector3 c = Foot(t);
            IEnumerator run = Over(0.25f, (f, dt) =>
            {
                Vector3 d = Flat(c - pos);
                yaw = Mathf.LerpAngle(yaw, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 9f * dt);
                alt = altWant = RestAlt - 0.5f * S * f;
            });
            while (run.MoveNext()) yield return null;
            Vector3 from = P3;
            c = Alive(t) ? Aim(t) : c;
            // Giants are landed 0.8 girth short of the aim point; other targets only 1*S short.
            Vector3 to = c - Flat(c - pos) * (t.Giant ? KaijuOps.Girth(t) * 0.8f : 1f * S);
            float top = Mathf.Max(from.y, to.y) + 4f * S;
            bool hit = false;
            poseOwnLegs = true;
            run = Over(0.45f, (f, dt) =>
            {
                // 4f(1-f) peaks at 1 when f = 0.5, so the midpoint of the leap rises 4*S above the
                // higher endpoint.
                Place(Vector3.Lerp(from, to, f) + Vector3.up * ((top - Mathf.Max(from.y, to.y)) * 4f * f * (1f - f)));
                // Contact only counts in the last fifth of the leap, when the flat distance is
                // within girth + 2*S.
                if (!hit && f >= 0.8f && Alive(t) && Hydra.Flat(Foot(t), pos) <= KaijuOps.Girth(t) + 2f * S)
                {
                    hit = true;
                    Bleeding.Inflict(t, u, to, Fwd, 0.5f, 3f);
                }
            });
            while (run.MoveNext()) yield return null;
            Fx3D.DustPuff(GroundPos, 1.2f * S);
            alt = altWant = RestAlt;
            ResetFeet();
        }

        // MITOSIS: bud a new organism off the flank and, if the hive can spawn it, hand it a
        // share of health and energy.
        private IEnumerator Mitosis(DeForm into)
        {
            float cost = Hive.Cost(into);
            // Splitting into the same form shares half; otherwise the share is the cost ratio,
            // e.g. cost 3 into a form costing 12 gives 0.25.
            float share = into == form ? 0.5f : Hive.Cost(into) / Hive.Cost(form);
            // Biomass is charged before the spawn attempt and refunded below if it fails.
            hive.lost -= cost;
            staying = true;
            Pain(Chest, 0.5f);
            float side = Random.value < 0.5f ? -1f : 1f;
            var bud = MakeMan(into, 0, false);
            if (bud != null)
            {
                bud.mode = MMode.Attached;
                bud.grow = 0.03f;
                mans.Add(bud);
            }
            IEnumerator run = Over(1.2f, (f, dt) =>
            {
                if (bud != null) bud.grow = Mathf.Lerp(0.03f, 1f, f);
            });
            while (run.MoveNext()) yield return null;
            // The twin appears at the bud's ground position if the bud exists, otherwise 2.2
            // girths to the chosen side.
            Vector3 at = bud != null && bud.t != null
                ? new Vector3(bud.p.x, groundY, bud.p.z)
                : pos + Right * (side * GirthM * 2.2f);
            Destoroyah twin = null;
            // Spawn is only attempted while Fighting; the twin receives share of the current hp
            // and energy.
            bool made = Fighting && HiveKeeper.Spawn(this, into, hp * share, energy * share, at, yaw + side * 40f, out twin);
            if (bud != null && bud.t != null)
            {
                if (made)
                {
                    // On success the bud visual is removed and the twin takes its place; on
                    // failure the bud is burst instead.
                    Destroy(bud.t.gameObject);
                    bud.t = null;
                    bud.mode = MMode.Gone;
                }
                else
                {
                    BurstMan(bud, Vector3.zero);
                }
            }
            if (!made)
            {
                hive.lost += cost;
                staying = false;
                yield break;
            }
            // The parent keeps 1 - share, so with share 0.5 a parent at 100 hp drops to 50 while
            // the twin starts at 50.
            hp *= 1f - share;
            energy *= 1f - share;
            if (twin != null)
            {
                twin.invulnUntil = Time.time + 0.8f;
                twin.growFrom = 0.5f;
                twin.growDur = 0.6f;
                twin.emergeT = 0f;
            }
            // Ten blood chunks from the split flank, every third one ichor-coloured.
            for (int i = 0; i < 10; i++)
                Chunks.Emit(ChunkKind.Blood, Chest + Right * (side * GirthM * 1.2f), Random.insideUnitSphere * 4f + Vector3.up * 2f,
                    i % 3 == 0 ? DePal.Ichor : DePal.Crimson, DePal.Black, 0.18f * S * Girth01, 0.07f * S, 1.2f, 8f, 0.3f, groundY);
            Recoil(-Right * side, 0.3f);
            // The parent shifts 0.6 girths away from the split side, opposite the twin.
            pos = pos - Right * (side * GirthM * 0.6f);
            Roar(Chest, 0.6f, false);
            staying = false;
            Plugin.Log.LogInfo("Destoroyah organism (" + form + ") split by mitosis into " + into + "; hive biomass " + (42f - hive.lost) + "/42.");
        }
    }
}
