/*
 * Scripts the Hydra's air-to-ground attacks as coroutines: a dive that ends in a ground slam, and
 * a pounce that pins a downed giant, drags it, then either bites it or lets it answer back. It
 * also holds target pickers for the pounce and the energy siphon, and the checks that trigger the
 * crown ultimate. Each coroutine rewrites shared motion fields (pos, alt, altWant, pitchAdd,
 * talon, wing and head state) every frame between yields, so two of them running at once would
 * fight over these fields. After each phase the pounce checks that the prey still exists, and if
 * not it calls EndPounce to restore altitude, talons and head flags. Defence picks a reaction from
 * whichever prey component is set, then ends the grapple and knocks the Hydra back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Hydra : MonoBehaviour, IKaiju
    {
        System.Collections.IEnumerator Dive()
        {
            lastDive = Time.time; Sfx.HydraSound(Sfx.HydraSlam, chest, root, 1f);
            // Knot gives the dive target, with 30·S passed in; its out value is not used.
            int _; var target = Knot(focus, 30f * S, out _);
            // Climbs to at least 15·S before the plunge, so a dive started low still has height to
            // fall from.
            altWant = Mathf.Max(alt, 15f * S); altRate = 2.2f;
            float fx = 0f;
            for (float t = 0f; t < 0.9f; )
            {
                float dt = Time.deltaTime; t += dt;
                MoveToward(target, 0f, 1e6f, dt, 160f);
                fx -= dt;
                // The fx countdown spawns a spark burst every 0.04 s, about 22 bursts over the 0.9
                // s wind-up.
                if (fx <= 0f) { fx = 0.04f; BodySparks(); }
                yield return null;
            }
            // The 1.3 s of invulnerability covers the 0.6 s plunge and most of the 0.8 s landing
            // pause.
            invulnUntil = Time.time + 1.3f;
            Roar(1f);
            Vector3 start = pos; float h0 = alt;
            for (float t = 0f; t < 0.6f; )
            {
                t += Time.deltaTime;
                float p = Mathf.Clamp01(t / 0.6f);
                // Squaring p eases in, so the dive speeds up: at half time (p = 0.5) only a
                // quarter of the distance is covered.
                var q = Vector3.Lerp(start, target, p * p);
                // Only x and z come from the lerp; height is driven through alt.
                pos = new Vector3(q.x, pos.y, q.z);
                // altWant follows alt with a rate of 30 so the altitude controller does not pull
                // against the scripted fall.
                alt = Mathf.Lerp(h0, 0f, p * p); altWant = alt; altRate = 30f;
                pitchAdd = -52f; wingAct = 1f; wingSweep = -0.95f;
                BodySparks();
                yield return null;
            }
            // Touchdown forces biped stance and stamps both stanceSince and lastFly with the
            // landing time.
            alt = 0f; altWant = 0f; stance = Stance.Biped; stanceSince = Time.time; lastFly = Time.time;
            pitchAdd = 0f; wingAct = 0f;
            CanStand(pos);
            Thunder(OnGround(pos), 12f * S, 380f, 0.08f, true);
            Sfx.Play(Sfx.Thump, pos, 1f, 0.35f); Sfx.GroundHit(pos);
            crouch = 1.2f;
            // The wait is stepped by hand with MoveNext, so the pause runs inside this coroutine
            // instead of a second one.
            var wait = Wait(0.8f);
            while (wait.MoveNext()) yield return null;
        }

        void BodySparks()
        {
            // Sparks start at chest or hips with even odds. r runs 0..4: 0 and 1 go to a wing
            // wrist, 2 to a tail point from index 2 up to TailN−1, and 3 or 4 to one of the three
            // heads, so heads get two fifths of the arcs.
            var at = UnityEngine.Random.value < 0.5f ? chest : hips;
            Vector3 to;
            int r = UnityEngine.Random.Range(0, 5);
            if (r == 0) to = wings[0].wrist;
            else if (r == 1) to = wings[1].wrist;
            else if (r == 2) to = tailPts[UnityEngine.Random.Range(2, TailN)];
            else to = heads[UnityEngine.Random.Range(0, 3)].pos;
            Fork(at, to, 0.18f * S);
            if (UnityEngine.Random.value < 0.3f) Fx.Star(to, 1.2f * S, HyPal.BoltCore, 0.08f);
            if (Time.unscaledTime - zapSound > 0.09f) zapSound = Time.unscaledTime;
        }

        /// <summary>
        /// Uses FallenTitan's pick if there is one. Otherwise it takes the nearest downed, free
        /// giant among the foes, skipping those with beast or bio parts.
        /// </summary>
        UnitRef FallenAny()
        {
            var fallen = FallenTitan();
            if (fallen != null) return fallen;
            // best starts at the 60·S search radius, so a giant at that distance or farther is
            // never picked and the result is null.
            float best = 60f * S; UnitRef who = null;
            for (int i = 0; i < foes.Count; i++)
            {
                var t = foes[i];
                if (t == null || t.unit == null || t.Dead || t.beast != null || t.bio != null) continue;
                if (!t.Giant || !KaijuOps.Downed(t) || !Combat.Free(t)) continue;
                float d = Flat(Behemoth.Foot(t), pos);
                if (d < best) { best = d; who = t; }
            }
            return who;
        }

        System.Collections.IEnumerator PounceAny(UnitRef t)
        {
            // Beast prey goes to Pounce instead, and this routine ends when that one does.
            if (t.beast != null) { var run = Pounce(t); while (run.MoveNext()) yield return null; yield break; }
            lastPounce = Time.time; beamsLocked = true;
            KaijuAid.Hinder(t, 3f);
            // Girth is read once here and later sets how high the prey is held above the ground.
            float girth = KaijuOps.Girth(t);
            // 1: rear up, all three necks aimed at the prey
            for (float k = 0f; k < 0.45f; )
            {
                float dt = Time.deltaTime; k += dt;
                float eased = Fx.SS(0f, 1f, k / 0.45f);
                var ahead = Behemoth.Foot(t) - pos; ahead.y = 0f;
                // The turn rate is 200°/s. The 1-unit threshold skips turning when nearly on top
                // of the prey, where atan2 would swing wildly.
                if (ahead.sqrMagnitude > 1f) yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(ahead.x, ahead.z) * Mathf.Rad2Deg, 200f * dt);
                // Each living, non-solo head is spread sideways by (i−1)·1.6·S, so heads 0, 1 and
                // 2 sit at −1.6·S, 0 and +1.6·S.
                for (int i = 0; i < 3; i++) { var h = heads[i]; if (!h.alive || h.solo) continue; h.busy = true; h.aim = h.basePos + fwd * (4.6f * S) + Vector3.up * (0.6f * S) + right * ((i - 1) * 1.6f * S); h.look = Behemoth.Aim(t); h.jawWant = 0.3f; }
                wingAct = eased; wingSweep = -0.3f; crouch = 0.9f * eased;
                yield return null;
            }
            // The prey can die or vanish during the rear-up; bail out before taking off.
            if (t.unit == null || t.Dead) { EndPounce(); yield break; }

            // liftoff
            Vector3 start = pos; var bottom = OnGround(pos);
            Fx3D.DustBlast(bottom, 3f * S); Fx.Debris(bottom, 10, 8f); Fx.Blast(pos, 8f * S, 7f);
            Sfx.Play(Sfx.Whoosh, chest, 1f, 0.45f);
            altRate = 40f; crouch = 0f; wingAct = 0f;
            for (float k = 0f; k < 0.95f; )
            {
                float dt = Time.deltaTime; k += dt;
                float p = Mathf.Clamp01(k / 0.95f);
                // If the prey's unit disappears mid-flight, the goal falls back to the start
                // point.
                Vector3 goal = t.unit != null ? Behemoth.Foot(t) : start;
                // Liftoff only covers 78% of the way to the prey; the dive phase closes the rest.
                var mid = Vector3.Lerp(start, goal, 0.78f);
                var q = Vector3.Lerp(start, mid, Fx.SS(0f, 1f, p));
                pos = new Vector3(q.x, pos.y, q.z); CanStand(pos);
                // A quarter sine wave raises alt fast and then levels off: at p = 0.5 it is about
                // 0.71 × 11·S ≈ 7.8·S, and it peaks at 11·S.
                alt = 11f * S * Mathf.Sin(p * Mathf.PI * 0.5f); altWant = alt;
                flapBoost = 1f; flapRate = 11f;
                pitchAdd = 34f * Fx.SS(0.3f, 1f, p); talon = Fx.SS(0.4f, 1f, p);
                var a2 = goal - pos; a2.y = 0f;
                if (a2.sqrMagnitude > 1f) yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(a2.x, a2.z) * Mathf.Rad2Deg, 200f * dt);
                yield return null;
            }
            if (t.unit == null || t.Dead) { EndPounce(); yield break; }

            // 2: dive onto the prey
            Vector3 top = pos, land = Behemoth.Foot(t), dir = land - start; float h0 = alt;
            // With no horizontal offset, the Hydra's forward vector stands in for dir.
            dir.y = 0f; dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : fwd;
            Sfx.Play(Sfx.Dash, chest, 1f, 0.5f);
            for (float k = 0f; k < 0.26f; )
            {
                k += Time.deltaTime;
                float p = Mathf.Clamp01(k / 0.26f);
                var q = Vector3.Lerp(top, land, p);
                pos = new Vector3(q.x, pos.y, q.z);
                // The drop to a 1.3·S hover over the prey also eases in with p².
                alt = Mathf.Lerp(h0, 1.3f * S, p * p); altWant = alt;
                talon = 1f; pitchAdd = 34f; flapBoost = 0.2f;
                Fx.Line(chest, chest + Vector3.up * (7f * S) - dir * (3f * S), 0.6f * S, Pal.A(Color.white, 0.35f), 0.12f);
                yield return null;
            }
            // The impact effects play even if the next check aborts the pounce.
            PounceFx(land, 1.2f);
            if (t.unit == null || t.Dead || !Combat.May(t)) { EndPounce(); yield break; }

            // 3: drag it along the ground
            Combat.Bind(t, Combat.Kind.Hold);
            if (!KaijuOps.Take(t)) { EndPounce(); yield break; }
            KaijuOps.Cry(t, Behemoth.Aim(t), 0.9f);
            var prey = OnGround(land);
            // lie is the prey's held height: half its girth, but never under 1.2·S.
            float lie = Mathf.Max(0.5f * girth, 1.2f * S);
            // Speed starts at 20·S and loses 14·S per second. The drag lasts about (20 − 0.6)/14 ≈
            // 1.4 s and covers roughly (20² − 0.6²)/(2·14) ≈ 14.3·S.
            float speed = 20f * S, cut = 0f;
            while (speed > 0.6f * S && t.unit != null && !t.Dead)
            {
                speed = Mathf.MoveTowards(speed, 0f, 14f * S * Time.deltaTime);
                var step = dir * (speed * Time.deltaTime);
                var to = prey + step;
                // The prey only moves to standable ground; if the next step is blocked, it stays
                // put while speed keeps decaying.
                if (CanStand(to)) prey = OnGround(to);
                KaijuOps.Hold(t, prey + Vector3.up * lie, 8f * Mathf.Sin(Time.time * 13f), 80f);
                pos = new Vector3(prey.x, pos.y, prey.z); CanStand(pos);
                alt = 1.3f * S + lie; altWant = alt;
                talon = 1f; pitchAdd = 8f; flapBoost = 0.5f;
                // all necks down on the prey
                for (int i = 0; i < 3; i++) { var h = heads[i]; if (!h.alive || h.solo) continue; h.busy = true; h.aim = h.basePos + fwd * (3.5f * S) - Vector3.up * (0.5f * S) + right * ((i - 1) * 1.8f * S); h.look = prey; }
                // cut adds up distance dragged, so a crack and dust mark appears every 1.5·S,
                // about nine over a full drag.
                cut += speed * Time.deltaTime;
                if (cut > 1.5f * S)
                {
                    // Marks land 2·S behind the Hydra, where the prey's body has just been scraped
                    // along.
                    cut = 0f; var mark = OnGround(pos - dir * (2f * S));
                    Fx.GroundCrack(mark, Vector3.up, 2.8f * S);
                    Fx3D.DustPuff(mark + right * (2f * S) + Vector3.up * 0.4f, 2.2f * S);
                    Fx3D.DustPuff(mark - right * (2f * S) + Vector3.up * 0.4f, 2.2f * S);
                    Fx3D.Pebbles(mark, -dir, 4, 8f, S);
                    Fx.Blast(mark, 6f * S, 7f); ScreenFx.Shake(0.5f, 0.12f);
                }
                yield return null;
            }
            if (t.unit == null || t.Dead) { EndPounce(); yield break; }

            // Health fraction of the prey; the Max(1, …) keeps a zero MaxHealth from dividing by
            // zero.
            float tt = Mathf.Clamp01(t.Health / Mathf.Max(1f, t.MaxHealth));
            // Bite chance is 0.5 + 0.6·(Energy − prey health), clamped to 0.2–0.8. With Energy 1
            // and the prey at 25% health it is 0.95, capped to 0.8. With Energy 0.2 and the prey
            // at full health it is 0.02, raised to 0.2.
            bool bitesAnyway = UnityEngine.Random.value < Mathf.Clamp(0.5f + 0.6f * (Energy - tt), 0.2f, 0.8f);
            KaijuMusic.Moment(bitesAnyway ? u : t);
            var body = prey + Vector3.up * lie;
            if (!bitesAnyway)
            {
                // otherwise the prey answers
                var answer = Defence(t, body, dir, lie);
                while (answer.MoveNext()) yield return null;
                // Defence performs its own EndPounce and knockback, so nothing after it may run
                // here.
                yield break;
            }

            // 4: roar, bite, shake
            Roar(0.8f);
            float zap = 0f;
            bool bitSound = false;
            // The bite lasts 1.4 s unless the prey dies or vanishes first.
            for (float elapsed = 0f; elapsed < 1.4f && t.unit != null && !t.Dead; )
            {
                float dt = Time.deltaTime; elapsed += dt;
                KaijuOps.Hold(t, body, 14f * Mathf.Sin(Time.time * 24f), 80f);
                alt = 1.3f * S + lie; altWant = alt; talon = 1f;
                pitchAdd = -6f; flapBoost = 0.3f;
                // For the first 0.3 s the heads hover 3·S higher with jaws wide open; after that
                // they drop onto the body and close.
                bool closed = elapsed > 0.3f;
                // all three necks in
                for (int i = 0; i < 3; i++)
                {
                    var h = heads[i]; if (!h.alive || h.solo) continue;
                    var want = body + right * ((i - 1) * 1.6f * S) + Vector3.up * (0.4f * S);
                    // Each head's target is clamped to 5.8·S from its neck base so necks are not
                    // stretched past their reach.
                    var off = want - h.basePos; if (off.magnitude > 5.8f * S) want = h.basePos + off.normalized * (5.8f * S);
                    h.busy = true; h.aim = closed ? want : want + Vector3.up * (3f * S); h.look = want - Vector3.up;
                    h.jawWant = closed ? 0.15f : 1f;
                }
                // bitSound makes the bite cue play only once, on the frame the jaws first close.
                if (closed && !bitSound) { bitSound = true; Sfx.Cue(KaijuCue.GhidorahBite, body); }
                zap -= dt;
                if (closed && zap <= 0f)
                {
                    // While the jaws are closed, bursts repeat every 0.07 s, about 16 over the
                    // remaining 1.1 s.
                    zap = 0.07f;
                    for (int i = 0; i < 3; i++) { var h = heads[i]; if (!h.alive || h.solo) continue; Fork(h.basePos, h.pos, 0.2f * S); Fork(Mouth(h), body + UnityEngine.Random.insideUnitSphere * (3.5f * S), 0.16f * S); }
                    Fork(chest, hips + UnityEngine.Random.insideUnitSphere * (2f * S), 0.14f * S);
                    Zap(body + UnityEngine.Random.insideUnitSphere * (2f * S), 2.4f * S, false);
                    Fx3D.Flash(body, HyPal.Bolt, 26f * S, 5f, 0.1f);
                    ScreenFx.Shake(0.7f, 0.1f);
                    if (UnityEngine.Random.value < 0.3f) KaijuOps.Cry(t, body, 0.7f);
                }
                yield return null;
            }
            if (t.unit != null && !t.Dead)
            {
                Sfx.Cue(KaijuCue.GhidorahBite, body);
                Zap(body, 5f * S, true); Fx.Star(body, 9f * S, HyPal.BoltCore, 0.14f);
                ScreenFx.Impact(body, Element.Steel, 1.5f, true, HyPal.BoltCore);
                // Share is called with the Hydra first and a 0.25 factor, the reverse of the 0.1
                // call in Defence.
                KaijuOps.Share(u, t, 0.25f);
                // Every head's charge is halved here, including dead or solo heads.
                for (int i = 0; i < 3; i++) heads[i].charge *= 0.5f;
                KaijuOps.Let(t, Vector3.zero, true);
            }

            // 5: hop back off the prey
            for (int i = 0; i < 3; i++) if (!heads[i].solo) { heads[i].busy = false; heads[i].jawWant = 0.6f; }
            // The hop lands 9·S back along the attack line, or stays in place if that spot is not
            // standable.
            var from = pos; var away = pos - dir * (9f * S);
            if (!CanStand(away)) away = pos;
            Sfx.Play(Sfx.Whoosh, chest, 1f, 0.5f);
            Fx3D.DustBlast(OnGround(pos), 2.4f * S);
            for (float k = 0f; k < 0.75f; )
            {
                k += Time.deltaTime;
                float p = Mathf.Clamp01(k / 0.75f);
                var q = Vector3.Lerp(from, away, Fx.Out(p));
                pos = new Vector3(q.x, pos.y, q.z);
                // Height blends linearly from the pinned height down to zero, plus a 3·S sine arc.
                // At p = 0.5 it is half the pinned height plus 3·S.
                alt = (1.3f * S + lie) * (1f - p) + Mathf.Sin(p * Mathf.PI) * 3f * S; altWant = alt;
                flapBoost = 1f; flapRate = 10f;
                talon = 1f - p; pitchAdd = 8f * (1f - p);
                yield return null;
            }
            // EndPounce zeroes alt only after the hop, so the arc above is not cut short.
            EndPounce(); CanStand(pos);
            Fx3D.DustBlast(OnGround(pos), 2.4f * S); Sfx.Play(Sfx.Thump, pos, 0.9f, 0.5f); Sfx.GroundHit(pos, 1f);
            ScreenFx.Shake(0.7f, 0.25f);
            sagVel -= 2f * S;
            var rest = Wait(0.4f);
            while (rest.MoveNext()) yield return null;
        }

        void EndPounce()
        {
            // altRate drops back to 6 after the scripted phases pushed it to 30 or 40; solo heads
            // keep their own busy state.
            alt = 0f; altWant = 0f; altRate = 6f; talon = 0f;
            for (int i = 0; i < 3; i++) if (!heads[i].solo) heads[i].busy = false;
        }

        // the held foe answers in its own way, then throws him off
        System.Collections.IEnumerator Defence(UnitRef t, Vector3 body, Vector3 dir, float lie)
        {
            var up = Vector3.up;
            var tt = 0f;
            // the heads recoil from the prey
            Action<float> recoil = k =>
            {
                for (int i = 0; i < 3; i++) { var h = heads[i]; if (!h.alive || h.solo) continue; h.busy = true; h.aim = h.basePos + (up * 3.5f - fwd * 1.5f + right * ((i - 1) * 2.4f)) * (S * (0.5f + 0.5f * k)); h.look = body; h.jawWant = 0.6f + 0.4f * k; }
                pitchAdd = Mathf.Lerp(-6f, -24f, k); flapBoost = k; flapRate = 9f;
            };
            // One beam key per Defence call is reused every frame, so the mech's frost beam is
            // drawn as a single beam.
            int beam = VfxBeam.NewKey();
            // Branches are tested in order; the first non-null prey component picks the reaction,
            // and the last branch is the fallback.
            if (t.levi != null)
            {
                Sfx.Cue(KaijuCue.AnguirusRoar, body);
                while (tt < 0.5f)
                {
                    tt += Time.deltaTime;
                    float k = tt / 0.5f;
                    // a leviathan spin
                    KaijuOps.Hold(t, body + up * (lie * 0.3f * Mathf.Sin(k * Mathf.PI)), 540f * k, 80f + 100f * k);
                    recoil.Invoke(k);
                    if (UnityEngine.Random.value < 0.6f) Fx3D.Sparks(body + up * lie + UnityEngine.Random.insideUnitSphere * (1.5f * S), up, 4, 10f, Color.white, LePal.Keel, 0.05f);
                    yield return null;
                }
                // Exceptions from Bleeding.Mark are swallowed so the throw-off below still runs.
                try { Bleeding.Mark(u, t, 1.4f); } catch (Exception) { }
                VfxKit.Strike(hips, up, 2.4f * S);
            }
            else if (t.mech != null)
            {
                Sfx.MechSound(MechCue.Cannon, body);
                while (tt < 0.7f)
                {
                    tt += Time.deltaTime;
                    float k = tt / 0.7f;
                    KaijuOps.Hold(t, body, 6f * Mathf.Sin(Time.time * 30f), 80f);
                    // The recoil only moves between 30% and 60% of the 0.7 s window, matching the
                    // switch from charge to beam.
                    recoil.Invoke(Fx.SS(0.3f, 0.6f, k));
                    // The first 35% of the window (about 0.25 s) is the charge glow; the rest
                    // draws the beam.
                    if (k < 0.35f)
                    {
                        // charges up first
                        Glyphs.Glow(body + up * lie, 0.5f * S, (1f + 3f * k) * S, Pal.A(new Color(0.6f, 0.9f, 1f), 0.8f), 0f, true);
                    }
                    else
                    {
                        VfxBeam.Draw(BeamStyle.Frost, body + up * lie, chest + up * (2f * S), 1.6f * S, beam);
                        if (UnityEngine.Random.value < 0.5f) Fx3D.Steam(chest, 3, 2f * S);
                    }
                    yield return null;
                }
                VfxKit.Explosion(chest, 2.4f * S, BlastKind.Frost);
                // The frost blast slows the Hydra itself.
                KaijuStatus.Slow(u, 4f, 0.5f);
            }
            else if (t.orga != null)
            {
                // free is the first living, non-solo head, or −1; with −1 there is no head strike
                // and no bleed.
                int free = -1; for (int i = 0; i < 3; i++) if (heads[i].alive && !heads[i].solo) { free = i; break; }
                Sfx.Cue(KaijuCue.OrgaRoar, body);
                while (tt < 0.65f)
                {
                    tt += Time.deltaTime;
                    float k = tt / 0.65f;
                    // The hold point rises by 0.6·lie within the first 40% of the window.
                    KaijuOps.Hold(t, body + up * (lie * 0.6f * Fx.SS(0f, 0.4f, k)), -25f * k, 80f - 50f * Fx.SS(0f, 0.4f, k));
                    recoil.Invoke(k);
                    if (free >= 0)
                    {
                        var h = heads[free];
                        var want = body + up * (lie + 1.5f * S);
                        // In the second half the free head is swept 6·S sideways and 2·S up from
                        // above the prey.
                        h.aim = Vector3.Lerp(want, want + right * (6f * S) + up * (2f * S), Fx.SS(0.5f, 1f, k));
                        h.jawWant = 1f;
                        if (UnityEngine.Random.value < 0.4f) Fx3D.Sparks(h.pos, up, 3, 7f, Color.white, Color.red, 0.05f);
                    }
                    yield return null;
                }
                if (free >= 0) { try { Bleeding.Mark(u, t, 1.5f); } catch (Exception) { } VfxKit.Strike(heads[free].pos, right, 2.4f * S); }
            }
            else if (t.gigan != null)
            {
                Sfx.Cue(KaijuCue.GiganSaw, body);
                while (tt < 0.65f)
                {
                    tt += Time.deltaTime;
                    float k = tt / 0.65f;
                    KaijuOps.Hold(t, body, 4f * Mathf.Sin(Time.time * 40f), 80f);
                    recoil.Invoke(k);
                    var c = body + up * lie;
                    Fx3D.Sparks(c, (chest - c).normalized, 4, 18f, Color.white, new Color(1f, 0.7f, 0.2f), 0.05f);
                    Glyphs.Ring(c, Fx.Rot(up, fwd), 1.2f * S, 1.6f * S, 0f, Pal.A(Color.white, 0.6f), true, 0.9f);
                    yield return null;
                }
                try { Bleeding.Mark(u, t, 1.6f); } catch (Exception) { }
                VfxKit.Strike(chest, up, 2.8f * S);
            }
            else if (t.mothra != null)
            {
                Sfx.Cue(KaijuCue.MothraGodray, body);
                ScreenFx.Wash(new Color(1f, 0.85f, 0.4f), 0.5f, 0.05f, 0.2f, 0.6f);
                while (tt < 0.6f)
                {
                    tt += Time.deltaTime;
                    float k = tt / 0.6f;
                    KaijuOps.Hold(t, body, 0f, 80f - 60f * k);
                    recoil.Invoke(k);
                    if (UnityEngine.Random.value < 0.7f) Fx3D.Embers(body + up * lie, 6, 4f * S, true);
                    yield return null;
                }
                Fx3D.Flash(chest, new Color(1f, 0.85f, 0.4f), 60f * S, 6f, 0.4f);
                KaijuStatus.Blind(u, 4f);
            }
            else if (t.phoenix != null)
            {
                Sfx.Cue(KaijuCue.RodanRoar, body);
                while (tt < 0.5f)
                {
                    tt += Time.deltaTime;
                    float k = tt / 0.5f;
                    KaijuOps.Hold(t, body, 6f * Mathf.Sin(Time.time * 20f), 80f);
                    // Here the recoil waits until 60% of the window, so the heads only flinch as
                    // the glow swells.
                    recoil.Invoke(Fx.SS(0.6f, 1f, k));
                    Glyphs.Glow(body, 1f * S, (2f + 6f * k) * S, Pal.A(new Color(1f, 0.45f, 0.1f), 0.7f), 0f, true);
                    yield return null;
                }
                VfxKit.Explosion(body + up * lie, 3.4f * S, BlastKind.Fire);
            }
            else if (t.sgod != null)
            {
                Sfx.Cue(KaijuCue.SgodRoar, body);
                while (tt < 0.55f)
                {
                    tt += Time.deltaTime;
                    float k = tt / 0.55f;
                    KaijuOps.Hold(t, body, 0f, 80f);
                    recoil.Invoke(k);
                    if (UnityEngine.Random.value < 0.6f) Fx.Ring(chest, UnityEngine.Random.rotation, 2f * S, 7f * S, 0.25f, Pal.A(SgPal.Psy, 0.5f), true, true);
                    yield return null;
                }
                Fx3D.Flash(chest, SgPal.Psy, 60f * S, 6f, 0.3f);
                Sfx.Cue(KaijuCue.PowerBlast, chest, 0.8f);
            }
            else
            {
                Sfx.HydraSound(Sfx.HydraLoss, body);
                while (tt < 0.6f)
                {
                    tt += Time.deltaTime;
                    float k = tt / 0.6f;
                    KaijuOps.Hold(t, body, 8f * Mathf.Sin(Time.time * 30f), 80f);
                    recoil.Invoke(k);
                    if (UnityEngine.Random.value < 0.5f) Fork(body + up * lie, chest + UnityEngine.Random.insideUnitSphere * (2f * S), 0.16f * S);
                    yield return null;
                }
            }
            // The prey is released and Share applied only if it is still there.
            if (t.unit != null && !t.Dead) { KaijuOps.Let(t, Vector3.zero, false); KaijuOps.Share(t, u, 0.1f); }
            Fx.Clash(chest, -dir); ScreenFx.Hitstop(0.1f, 0.05f);
            ScreenFx.Shake(1.4f, 0.4f);
            Sfx.Play(Sfx.Thump, chest, 1f, 0.45f);
            Sfx.HydraSound(Sfx.HydraLoss, chest, null, 0.9f);
            // The grapple ends, the Hydra's combat action ends, and it is knocked back opposite
            // the attack line and slightly up.
            EndPounce(); Combat.EndActor(u); Knock(-dir + Vector3.up * 0.2f);
        }

        float CrownR => 40f * S;
        /// <summary>
        /// k is clamped to 0–1: k = 0.25 keeps 75% of each head's charge, and k ≥ 1 empties it.
        /// </summary>
        internal void DrainEnergy(float k) { for (int i = 0; i < 3; i++) heads[i].charge *= 1f - Mathf.Clamp01(k); }

        /// <summary>
        /// Two passes share one best distance starting at 70·S. First, live foes that are downed,
        /// free, energetic giants and not hydras; then dead giant corpses with a game object that
        /// are not in drainedDead. The nearest of all wins, or null.
        /// </summary>
        UnitRef SiphonTarget()
        {
            UnitRef best = null; float bd = 70f * S;
            for (int i = 0; i < foes.Count; i++)
            {
                var t = foes[i];
                if (t == null || t.unit == null || t.Dead || !t.Giant) continue;
                if (!KaijuOps.Energetic(t) || t.hydra != null) continue;
                if (!KaijuOps.Downed(t) || !Combat.Free(t)) continue;
                float d = Flat(Behemoth.Foot(t), pos);
                if (d < bd) { bd = d; best = t; }
            }
            var units = Game.Units;
            for (int i = 0; i < units.Count; i++)
            {
                var t = units[i];
                if (t == null || t == u || t.unit == null || t.go == null || !t.Dead || !t.Giant) continue;
                if (!KaijuOps.Energetic(t) || drainedDead.Contains(t.id)) continue;
                float d = Flat(Behemoth.Foot(t), pos);
                if (d < bd) { bd = d; best = t; }
            }
            return best;
        }

        /// <summary>
        /// With corpse true a dead unit still counts as present; otherwise death also counts as
        /// lost.
        /// </summary>
        static bool Lost(UnitRef t, bool corpse) => t == null || t.unit == null || t.go == null || (!corpse && t.Dead);
        /// <summary>
        /// Ready only within SiphonHolds seconds of the last siphon, and only while the ultimate is
        /// unused and enabled.
        /// </summary>
        bool CrownReady => Fighting && !ultUsed && Ultimate.On && Time.time - siphonedAt < SiphonHolds;

        void UltTick()
        {
            // An Answer trigger may interrupt a running action. The Forced path below waits until
            // the Hydra is not busy.
            if (Fighting && !seized && !heldDown && !dying && !dead && Ultimate.Answer(u, TotalHp, TotalMax(), ultUsed))
            { Interrupt(); StartCoroutine(Run(ThunderCrown())); return; }
            if (Fighting && !busy && !seized && !heldDown && !dying && !dead && Ultimate.Forced(TotalHp, TotalMax(), ultUsed))
            { StartCoroutine(Run(ThunderCrown())); return; }
            if (CrownReady) Ultimate.Tell(u, siphoned, 6f * S);
        }

        bool CrownWise()
        {
            if (!CrownReady || busy) return false;
            if (Ultimate.Rival(u, 420f) != null) return true;
            int giants = 0, small = 0;
            for (int i = 0; i < foes.Count; i++)
            {
                var t = foes[i]; if (t.unit == null || t.Dead) continue;
                // Giants are measured from their edge by subtracting girth. A unit counts if
                // within 0.8·CrownR, which is 32·S.
                if (Flat(Behemoth.Foot(t), pos) - (t.Giant ? KaijuOps.Girth(t) : 0f) > CrownR * 0.8f) continue;
                if (t.Giant) giants++; else small++;
            }
            // Worth firing with any rival in range, one nearby giant, ten small units, or after
            // more than 37 s since the siphon.
            return giants >= 1 || small >= 10 || Time.time - siphonedAt > 37f;
        }

        void EndSiphon(Stance was)
        {
            beamsLocked = false;
            // Flying is not restored; a siphon begun in flight ends standing as a biped.
            stance = was == Stance.Fly ? Stance.Biped : was;
            stanceSince = Time.time; crouch = 0f; talon = 0f; wingAct = 0f; wingSweep = 0f;
            for (int i = 0; i < 3; i++) { heads[i].busy = false; heads[i].jawWant = 0f; heads[i].latchOn = false; }
        }

        void BodyGlow(Color c, float fadeOut = 1.5f)
        {
            if (ghidorah == null) return;
            // The glow is created on first use and reused after that; a failed creation is retried
            // on the next call.
            if (bodyGlow == null) bodyGlow = SkinGlow.On(ghidorah, root, 290, 291, 292);
            if (bodyGlow != null) bodyGlow.Want(c * 0.6f, fadeOut);
        }
        void NeckGlow(int k, Color c, float fadeOut = 1f)
        {
            if (ghidorah == null || !heads[k].alive) return;
            // Each neck uses its own index, 302 + 10·k, giving 302, 312 and 322 for heads 0 to 2.
            if (neckGlow[k] == null) neckGlow[k] = SkinGlow.On(ghidorah, root, 302 + 10 * k);
            if (neckGlow[k] != null) neckGlow[k].Want(c * 0.6f, fadeOut);
        }
    }
}
