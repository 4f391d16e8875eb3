/*
 * Special attacks run as coroutines, each advancing through timed phases that yield once per
 * frame. Each attack first stamps its own last-use time, then sets shared body and head fields
 * (wingAct, wingSweep, pitchAdd, altWant, altRate, talon, crouch, and each head's aim, look,
 * jawWant and busy) on every frame. Damage goes through Hurt, Push and Crater.Track. Snatch fills
 * the shared grabbed list, which LeapSmash and SkyDrop copy and then clear when they release their
 * catch. Nested Wait and other coroutines are pumped inline with MoveNext, so they finish inside
 * the calling attack.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Hydra : MonoBehaviour, IKaiju
    {
        // One full wing sweep: foes in front are either knocked flat or hold their ground, weighted by how much health they have left.
        private IEnumerator WingGust()
        {
            // The timestamp is taken at the start, so it records when the gust began even if the
            // coroutine is stopped before the downstroke.
            lastGust = Time.time;
            float t = 0f;
            while (t < 0.65f)        // snap open — high and fast
            {
                t += Time.deltaTime;
                // a reaches 1 at 0.5 s while the loop runs to 0.65 s, so the last ~0.15 s holds
                // the wings fully open at wingSweep -0.95 and pitchAdd 9.
                float a = Mathf.Clamp01(t / 0.5f);
                wingAct = a;
                wingSweep = Mathf.Lerp(0.1f, -0.95f, a);
                pitchAdd = 9f * a;
                yield return null;
            }
            Sfx.Play(Sfx.Whoosh, chest, 1f, 0.4f);
            Sfx.Play(Sfx.Dash, chest, 1f, 0.5f);
            ScreenFx.Shake(0.7f, 0.5f);
            // Keyed by unit id: each foe's hold-or-fall roll is made once, on first contact, so a
            // foe is hurt at most once per gust and afterwards only pushed each frame.
            Dictionary<int, bool> holds = new Dictionary<int, bool>();
            t = 0f;
            float fx = 0f;
            while (t < 1.4f)         // whole downstroke
            {
                float dt = Time.deltaTime;
                t += dt;
                // The sweep's argument passes 1 at 0.22 s, so the stroke itself is timed around
                // the first 0.22 s while the loop runs on to 1.4 s for the push.
                wingSweep = Mathf.Lerp(-0.95f, 1.15f, Fx.Out(t / 0.22f));
                pitchAdd = Mathf.Lerp(9f, -8f, Mathf.Clamp01(t / 0.25f));
                // Reach grows from 6×S to 32×S over the first 0.5 s; at t = 0.25 it is 19×S. Both
                // the streak effects and the hit test use it.
                float reach = Mathf.Lerp(6f * S, 32f * S, Mathf.Clamp01(t / 0.5f));
                fx -= dt;
                // The fx countdown emits a burst every 0.025 s: three streaks, with only the first
                // of each burst also raising dust.
                if (fx <= 0f)
                {
                    fx = 0.025f;
                    for (int k = 0; k < 3; k++)
                    {
                        // Each streak direction is fwd turned by a random angle of up to 45°
                        // either way about the vertical axis.
                        Vector3 dir = Quaternion.AngleAxis(Random.Range(-45f, 45f), Vector3.up) * fwd;
                        dir.Normalize();
                        Vector3 o = chest + dir * Random.Range(2f, reach) + Vector3.up * (Random.Range(-3f, 2.5f) * S);
                        // Streak starts are kept at least 0.3 above groundY, since the random
                        // vertical offset can reach −3×S.
                        if (o.y < groundY + 0.3f)
                            o.y = groundY + 0.3f;
                        Fx.Line(o, o + dir * (Random.Range(3f, 7f) * S), 0.1f * S,
                                Pal.A(HyPal.BoltCore, 0.55f), 0.16f, true);
                        if (k == 0)
                            Fx3D.DustPuff(OnGround(o) + Vector3.up * 0.3f, 1.6f * S);
                    }
                }
                for (int i = 0; i < foes.Count; i++)
                {
                    UnitRef u = foes[i];
                    if (u.unit == null) continue;
                    // The hit test is purely horizontal and measured from pos, while the visual
                    // streaks start at chest.
                    Vector3 rel = u.Center - pos; rel.y = 0f;
                    float dist = rel.magnitude;
                    // Foes closer than 0.5 are skipped, which also keeps the next line from
                    // dividing by a near-zero distance.
                    if (dist > reach || dist < 0.5f) continue;
                    Vector3 dir = rel / dist;
                    // A dot product of at least 0.45 is a cone of about ±63° around fwd.
                    if (Vector3.Dot(dir, fwd) < 0.45f) continue;     // already behind him
                    bool hold;
                    if (!holds.TryGetValue(u.id, out hold))
                    {
                        // Max(1, MaxHealth) guards the division. The hold chance scales with
                        // remaining health: at full health it is 0.85; at 20% health it is 0.12 +
                        // 0.73×0.2 ≈ 0.27.
                        float hp = Mathf.Clamp01(u.Health / Mathf.Max(1f, u.MaxHealth));
                        hold = Random.value < Mathf.Lerp(0.12f, 0.85f, hp);
                        holds[u.id] = hold;
                        if (!hold)   // caught clean
                        {
                            // A foe that fails to hold takes 60 damage with an impulse mostly away
                            // from him and partly upward, and is then tracked by Crater.
                            Hurt(u, 60f, dir * 24f + Vector3.up * 9f);
                            Crater.Track(u, SizeOf(u));
                        }
                        else
                            Fx3D.DustPuff(OnGround(u.Center) + Vector3.up * 0.2f, 0.8f);
                    }
                    // Pushes are scaled by dt, so they are per-second rates applied every frame
                    // for the rest of the downstroke. Holders creep 9 forward and are pressed 22
                    // down; fallers slide 30 outward.
                    if (hold)
                        u.Push(dir * (9f * dt) + Vector3.down * (22f * dt));
                    else
                        u.Push(dir * (30f * dt));
                }
                yield return null;
            }
            t = 0f;
            // wingAct falls linearly from 1 to 0 over 0.4 s. On the last frame t can exceed 0.4
            // and make it slightly negative, which is why it is set to exactly 0 afterwards.
            while (t < 0.4f)        // tuck under him again
            {
                t += Time.deltaTime;
                wingAct = 1f - t / 0.4f;
                pitchAdd = 0f;
                yield return null;
            }
            wingAct = 0f;
        }

        /// <summary>
        /// Forces flapping on each call and passes the result of MoveToward straight back. The
        /// callers treat true as arrival and stop flying.
        /// </summary>
        private bool FlyTo(Vector3 target, float speed, float dt)
        {
            flapBoost = 1f;
            flapRate = 9f;
            return MoveToward(target, speed, 1.6f * S, dt, 200f);
        }

        /// <summary>
        /// Clears grabbed, then takes up to max living units from want, in list order, whose
        /// horizontal distance from pos is within 6×S. Units outside that radius are skipped rather
        /// than chased. Effects play only if something was caught. A return of 0 tells callers the
        /// grab failed, and grabbed is then empty.
        /// </summary>
        private int Snatch(List<UnitRef> want, int max)
        {
            grabbed.Clear();
            for (int i = 0; i < want.Count && grabbed.Count < max; i++)
            {
                UnitRef u = want[i];
                if (u.unit == null || u.Dead) continue;
                if (Flat(u.Center, pos) > 6f * S) continue;
                grabbed.Add(u);
            }
            if (grabbed.Count > 0)
            {
                Sfx.Play(Sfx.Thump, pos, 0.9f, 0.8f);
                Fx3D.DustBlast(OnGround(pos), 2f * S);   // dust underneath him
            }
            return grabbed.Count;
        }

        // Picks up a cluster of small foes, carries them toward the nearest other foe and slams them down there.
        private IEnumerator LeapSmash()
        {
            // The cooldown stamp is set even when no valid target is found and the move quits at
            // once.
            lastLeap = Time.time;
            UnitRef seed = null;
            // The seed is the nearest small foe (size at most 2×S) within 30×S horizontally; with
            // none, the move ends.
            float best = 30f * S;
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef u = foes[i];
                if (u.unit == null || SizeOf(u) > 2f * S) continue;
                float d = Flat(u.Center, pos);
                if (d < best) { best = d; seed = u; }
            }
            if (seed == null)
                yield break;
            List<UnitRef> clutch = new List<UnitRef>();
            // The clutch collects up to 10 small foes within 4.5×S of the seed, the seed included
            // at distance 0. Fewer than 2 aborts the move.
            for (int i = 0; i < foes.Count && clutch.Count < 10; i++)
            {
                UnitRef u = foes[i];
                if (u.unit == null || SizeOf(u) > 2f * S) continue;
                if (Flat(u.Center, seed.Center) < 4.5f * S) clutch.Add(u);
            }
            if (clutch.Count < 2)
                yield break;
            UnitRef anvil = null;
            best = float.MaxValue;
            // The anvil is the foe of any size nearest the seed but more than 6×S from it,
            // excluding clutch members. It may stay null.
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef u = foes[i];
                if (u.unit == null || clutch.Contains(u)) continue;
                float d = Flat(u.Center, seed.Center);
                if (d > 6f * S && d < best) { best = d; anvil = u; }
            }
            Fx3D.DustBlast(OnGround(pos), 2.6f * S);                 // dust — underneath him
            Fx.Debris(OnGround(pos), 10, 9f);
            Sfx.Play(Sfx.Whoosh, pos, 1f, 0.5f);
            // Climbs toward 5×S with talons out for the approach.
            altRate = 3f;
            altWant = 5f * S;
            talon = 1f;
            float t = 0f;
            while (t < 2.5f)                 // fly out to the seed
            {
                float dt = Time.deltaTime;
                t += dt;
                // The approach ends on arrival, when the seed disappears, or after 2.5 s.
                if (seed.unit == null || FlyTo(seed.Center, 17f * S, dt)) break;
                yield return null;
            }
            altWant = 1.5f * S;
            altRate = 6f;
            t = 0f;
            // Descends toward 1.5×S, waiting until alt is at most 2.3×S or 0.8 s have passed.
            while (alt > 2.3f * S && t < 0.8f)           // down low before the grab
            {
                t += Time.deltaTime;
                flapBoost = 1f;
                yield return null;
            }
            // Only clutch members still within 6×S of pos are snatched. If none are, the altitude
            // target drops to 0 and the move ends.
            if (Snatch(clutch, 10) == 0) { altWant = 0f; yield break; }
            altWant = 8f * S;
            altRate = 3f;
            // The drop mark follows the anvil while it lives; otherwise it is a point 10×S ahead,
            // fixed at this moment.
            Vector3 mark = anvil != null && anvil.unit != null ? anvil.Center : pos + fwd * (10f * S);
            t = 0f;
            while (t < 3f)                   // fly to the drop point
            {
                float dt = Time.deltaTime;
                t += dt;
                if (anvil != null && anvil.unit != null) mark = anvil.Center;
                // Arrival counts only after 0.6 s, so the carry lasts between 0.6 s and 3 s.
                if (FlyTo(mark, 16f * S, dt) && t > 0.6f) break;
                yield return null;
            }
            altWant = 0f;
            altRate = 12f;
            // The dive ends only once alt falls to 1.3×S, with flapping held off every frame.
            while (alt > 1.3f * S)                                   // down onto it — talons still gripping
            {
                flapBoost = 0f;
                yield return null;
            }
            // The impact point c and surface hit come from Fx.Ground, probing from 2 above the
            // ground point 1.2×S ahead. c centres every effect and the splash.
            Vector3 c = Fx.Ground(OnGround(pos + fwd * (1.2f * S)) + Vector3.up * 2f, 30f, out Vector3 hit);
            // The list is copied before grabbed is cleared, because grabbed is shared with Snatch.
            List<UnitRef> dropped = new List<UnitRef>(grabbed);
            grabbed.Clear();
            talon = 0f;
            for (int i = 0; i < dropped.Count; i++)
                Hurt(dropped[i], 380f + 0.15f * dropped[i].MaxHealth, Vector3.down * 25f + Random.insideUnitSphere * 6f);
            Fx3D.DustBlast(c, 3.2f * S); Fx.GroundCrack(c, hit, 7f * S, false, false, false);
            Fx.Debris(c, 20, 12f); Fx.Blast(c, 9f * S, 12f);
            for (int i = 0; i < 6; i++)
                Fx3D.Puff(c + Random.insideUnitSphere * (2f * S) + Vector3.up * S,
                    Vector3.up * 3f + Random.insideUnitSphere * 2f, 1.5f * S, 4f * S, Random.Range(0.8f, 1.4f),
                    new Color(0.45f, 0.4f, 0.34f), new Color(0.18f, 0.16f, 0.14f),
                    false);
            Sfx.Play(Sfx.Thump, c, 1f, 0.4f);
            Sfx.GroundHit(c, 1f);
            Sfx.Play(Sfx.FireBurst, c, 0.9f, 0.55f);
            ScreenFx.Impact(c + Vector3.up * S, Element.Steel, 1.4f, true, HyPal.BoltCore, 1f);
            ScreenFx.Shake(1.4f, 0.5f);
            // Other foes within 8×S of c take a flat 300. The direction falls back to fwd when a
            // unit sits horizontally at c, so a zero vector is never normalized.
            List<UnitRef> splashed = Gather(c, 8f * S);
            for (int i = 0; i < splashed.Count; i++)
            {
                UnitRef u = splashed[i];
                if (dropped.Contains(u)) continue;               // already took the slam
                Vector3 rel = u.Center - c; rel.y = 0f;
                Vector3 d = rel.sqrMagnitude > 0.0001f ? rel.normalized : fwd;
                Hurt(u, 300f, d * 15f + Vector3.up * 13f);
                Crater.Track(u, SizeOf(u));
            }
            crouch = 0.8f;
            // The Wait enumerator is stepped inline, yielding one frame per step, so the recovery
            // finishes before this coroutine ends.
            IEnumerator wait = Wait(0.6f);
            while (wait.MoveNext())
                yield return null;
        }

        // Each free head picks the closest unclaimed small foe, bites it (plus one neighbour), shakes it and either
        // loses the struggle or chomps down, heals itself and spits the victims out.
        private IEnumerator Bite()
        {
            lastBite = Time.time;
            beamsLocked = true;
            // marks is indexed by head, so marks[i] belongs to heads[i].
            UnitRef[] marks = new UnitRef[3];
            // taken holds unit ids reserved during this bite, so two heads never target or hold
            // the same foe.
            HashSet<int> taken = new HashSet<int>();                    // one mark, one head
            for (int i = 0; i < 3; i++)                                 // the closest mark unclaimed, per free head
            {
                HyHead h = heads[i];
                // Heads are skipped if they are dead, solo, not fully grown, or firing a beam
                // (beamT ≥ 0).
                if (!h.alive || h.solo || h.grow < 1f || h.beamT >= 0f) continue;
                UnitRef best = null;
                // Each head picks the nearest foe within 11×S of its basePos, of size at most
                // 2.5×S, that is neither reserved here nor Taken elsewhere.
                float bd = 11f * S;
                for (int j = 0; j < foes.Count; j++)
                {
                    UnitRef u = foes[j];
                    if (u.unit == null || taken.Contains(u.id) || SizeOf(u) > 2.5f * S || Taken(u)) continue;
                    float d = Flat(u.Center, h.basePos);
                    if (d < bd) { bd = d; best = u; }
                }
                if (best != null)
                {
                    marks[i] = best; taken.Add(best.id);
                    h.busy = true;
                    h.jawWant = 1f;                                     // mouth opens
                }
            }
            float t = 0f;
            while (t < 1.1f)                 // time each mouth has to reach its mark
            {
                float dt = Time.deltaTime;
                t += dt;
                // The body keeps easing toward focus while the heads reach.
                MoveToward(focus, 6f * S, 3f * S, dt, 60f);
                for (int i = 0; i < 3; i++)
                {
                    HyHead h = heads[i];
                    UnitRef u = marks[i];
                    // Heads already holding are skipped, so each head clamps once.
                    if (!h.busy || h.solo || !h.alive || u == null || h.held.Count > 0) continue;
                    // A mark that dies or vanishes is dropped, and that head just keeps its
                    // current pose.
                    if (u.unit == null || u.Dead) { marks[i] = null; continue; }
                    h.aim = u.Center;
                    h.look = u.Center + fwd;
                    Vector3 m = Mouth(h);
                    // A catch needs the mouth within 2×S of the mark's centre; otherwise the head
                    // keeps aiming for it.
                    if ((m - u.Center).magnitude > 2f * S) continue;    // still closing
                    h.held.Add(u);
                    // At most one extra foe is added (held stops at 2). It must be within 1.6×S of
                    // the mouth and at most 2×S in size, stricter than the 2.5×S used for marks.
                    for (int j = 0; j < foes.Count && h.held.Count < 2; j++)        // a neighbour alongside
                    {
                        UnitRef v = foes[j];
                        if (v.unit == null || taken.Contains(v.id) || Taken(v) || SizeOf(v) > 2f * S) continue;
                        if ((v.Center - m).magnitude > 1.6f * S) continue;
                        taken.Add(v.id); h.held.Add(v);
                    }
                    h.jawWant = 0.35f;
                    Sfx.Play(Sfx.Thump, m, 0.8f, 0.9f);
                    Fx3D.DustPuff(OnGround(m) + Vector3.up * 0.3f, 1.2f * S);
                }
                yield return null;
            }
            bool any = false;
            for (int i = 0; i < 3; i++)      // heads that caught someone swing wide and up
            {
                HyHead h = heads[i];
                if (h.held.Count == 0 || h.solo) continue;
                any = true;
                // (i − 1) gives −1, 0 and 1, so the three heads lift to left, centre and right,
                // 2.2×S apart.
                h.aim = h.basePos + Vector3.up * (4.5f * S) + fwd * (2f * S) + right * ((i - 1) * 2.2f * S);
                h.look = h.aim + fwd * 5f;
            }
            // With nothing caught, the bite ends here.
            if (!any) yield break;
            t = 0f;
            while (t < 0.9f)                 // shake the catch
            {
                t += Time.deltaTime;
                for (int i = 0; i < 3; i++)
                    if (heads[i].held.Count > 0 && !heads[i].solo)
                        heads[i].aim += Random.insideUnitSphere * (0.5f * S);
                yield return null;
            }
            List<UnitRef> spat = new List<UnitRef>();
            List<Vector3> spitDir = new List<Vector3>();
            for (int i = 0; i < 3; i++)
            {
                HyHead h = heads[i];
                if (!h.alive || h.solo || h.held.Count == 0) continue;
                Vector3 m = Mouth(h);
                float hp = 0f;
                // hp is the average health fraction of everything held.
                for (int j = 0; j < h.held.Count; j++) hp += Mathf.Clamp01(h.held[j].Health / Mathf.Max(1f, h.held[j].MaxHealth));
                hp /= h.held.Count;
                // Escape chance is 0.12 to 0.7 by that average. Two victims at full and half
                // health give hp 0.75 and a chance of 0.12 + 0.58×0.75 ≈ 0.56.
                if (Random.value < Mathf.Lerp(0.12f, 0.7f, hp))
                {
                    // An escape costs the head 3% of its max but never drops it below 1, and its
                    // victims are shoved away without damage.
                    h.hp = Mathf.Max(1f, h.hp - 0.03f * h.max);
                    h.hurtT = 0.3f;
                    h.jawWant = 1f;
                    Fx.Clash(m, h.dir, true);
                    for (int j = 0; j < h.held.Count; j++) h.held[j].Push(h.dir * 5f + Vector3.up * 3f);
                }
                else
                {
                    h.jawWant = 0f;
                    h.jaw = 0.1f;
                    // biteSoundAt is shared by all heads, so the bite cue sounds at most once per
                    // 0.8 s.
                    if (Time.time - biteSoundAt > 0.8f)
                    {
                        biteSoundAt = Time.time;
                        Sfx.Cue(KaijuCue.GhidorahBite, m, 0.85f);
                    }
                    Fx.Star(m, 2f * S, HyPal.BoltCore, 0.12f);
                    Fx3D.Sparks(m, Vector3.up, 12, 8f, new Color(1f, 0.6f, 0.55f), new Color(0.7f, 0.1f, 0.1f), 0.06f);
                    Sfx.Play(Sfx.Crunch, m, 1f, Random.Range(0.85f, 1.05f));
                    ScreenFx.Shake(0.6f, 0.15f);
                    // A successful chomp heals the head by 10% of max, capped at max, and sets
                    // feedUntil 7 s ahead.
                    h.hp = Mathf.Min(h.max, h.hp + 0.1f * h.max);
                    feedUntil = Time.time + 7f;
                    for (int j = 0; j < h.held.Count; j++)
                    {
                        UnitRef v = h.held[j];
                        // Each victim takes 45% of max health plus 120 (a 200-health unit takes
                        // 210) with no knockback. The knockback comes later at the spit.
                        Hurt(v, 0.45f * v.MaxHealth + 120f, Vector3.zero);
                        spat.Add(v); spitDir.Add(h.dir);
                    }
                }
                h.held.Clear();
            }
            // Victims and their head directions are kept in parallel lists so the spit, after 0.25
            // s, can throw each along its own head's dir.
            IEnumerator wait = Wait(0.25f);
            while (wait.MoveNext())
                yield return null;
            for (int i = 0; i < spat.Count; i++)     // spit them out
            {
                // A zero-damage Hurt is used only for its impulse: head direction tilted up,
                // normalized, times 22.
                Hurt(spat[i], 0f, (spitDir[i] + Vector3.up * 0.3f).normalized * 22f);
                Crater.Track(spat[i], SizeOf(spat[i]));
            }
            // All non-solo heads reopen their jaws whether or not they caught anything.
            for (int i = 0; i < 3; i++)
                if (!heads[i].solo) heads[i].jawWant = 1f;
            wait = Wait(0.4f);
            while (wait.MoveNext())
                yield return null;
        }

        // A straight charge at the focus point, knocking aside everyone along the way, then a skid to a stop.
        private IEnumerator Charge()
        {
            lastCharge = Time.time;
            beamsLocked = true;
            // The target is fixed here; later changes to focus do not redirect the charge.
            Vector3 target = focus;
            Roar(1f);
            float t = 0f;
            while (t < 0.5f)                 // wind-up: turn to face, heads raised and mouths open
            {
                float dt = Time.deltaTime;
                t += dt;
                // The speed argument is 0, so during the wind-up the body only turns toward the
                // target.
                MoveToward(target, 0f, 1e6f, dt, 120f);
                for (int i = 0; i < 3; i++)
                {
                    HyHead h = heads[i];
                    if (!h.alive || h.solo) continue;
                    h.busy = true;
                    h.jawWant = 1f;
                    h.aim = h.basePos + Vector3.up * (4f * S) + fwd * (3f * S) + right * ((i - 1) * 2.5f * S);
                    h.look = h.aim + fwd * 10f;
                }
                yield return null;
            }
            HashSet<int> done = new HashSet<int>();
            float speed = 0f;
            float puff = 0f;
            float lastSound = 0f;
            t = 0f;
            while (t < 2.8f)
            {
                float dt = Time.deltaTime;
                t += dt;
                // Speed grows by 20×S per second up to 17×S, reaching the cap after 0.85 s.
                speed = Mathf.Min(17f * S, speed + 20f * S * dt);
                pitchAdd = -4f + 3f * Mathf.Sin(Time.time * 9f);
                Vector3 rel = target - pos; rel.y = 0f;
                // The charge cannot end by arrival before 0.7 s, so a target already close still
                // gets a short rush.
                if (rel.magnitude < 2.5f * S && t > 0.7f) break;
                // Turning is limited to 40° per second. Atan2(x, z) measures yaw from +z, matching
                // the Euler rotation of Vector3.forward on the next line.
                yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(rel.x, rel.z) * Mathf.Rad2Deg, 40f * dt);
                Vector3 hd = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                Vector3 next = pos + hd * (speed * dt);
                // The ground is checked 3×S beyond the next step; if it cannot be stood on, the
                // charge stops. Height stays as it was.
                if (!CanStand(next + hd * (3f * S))) break;
                pos = new Vector3(next.x, pos.y, next.z);
                stride = hd * (1.3f * S);
                for (int i = 0; i < 3; i++)
                {
                    HyHead h = heads[i];
                    if (!h.alive || h.solo) continue;
                    // Each head's phase offsets its wave so the three heads weave out of step.
                    float wave = Time.time * 7f + h.phase;
                    h.aim = h.basePos + hd * (5f * S) + right * (((i - 1) * 2.2f + Mathf.Sin(wave) * 1.7f) * S)
                                      + Vector3.up * ((1f + Mathf.Cos(wave * 0.7f) * 0.9f) * S);
                    h.look = h.aim + hd * 6f;
                }
                Vector3 snout = pos + hd * (2f * S);
                for (int i = 0; i < foes.Count; i++)
                {
                    UnitRef u = foes[i];
                    if (u.unit == null || done.Contains(u.id)) continue;
                    // The hit radius around the snout grows with the foe's size: 3.4×S + 0.4×size.
                    // done keeps each foe to one hit per charge.
                    if (Flat(u.Center, snout) > 3.4f * S + 0.4f * SizeOf(u)) continue;
                    done.Add(u.id);
                    // The side of the body decides the sideways knock; a foe exactly in line goes
                    // to the right.
                    float side = Vector3.Dot(u.Center - pos, right) >= 0f ? 1f : -1f;
                    Hurt(u, 240f, hd * 13f + right * (side * 11f) + Vector3.up * 9f);
                    Crater.Track(u, SizeOf(u));
                    Fx.Star(u.Center, 1.5f * S, HyPal.BoltCore, 0.1f);
                    // The thump sound is throttled to once per 0.06 s when many foes are hit in a
                    // burst.
                    if (Time.time - lastSound > 0.06f)
                    {
                        lastSound = Time.time;
                        Sfx.Play(Sfx.Thump, u.Center, 0.9f, 0.7f);
                    }
                }
                puff -= dt;
                if (puff <= 0f)
                {
                    puff = 0.05f;
                    Fx3D.DustPuff(OnGround(pos - hd * (2f * S) + right * (Random.Range(-2f, 2f) * S)) + Vector3.up * 0.3f, 2f * S);
                    ScreenFx.Shake(0.3f, 0.1f);
                }
                yield return null;
            }
            stride = Vector3.zero;
            pitchAdd = 0f;
            float skid = 0f;
            // The skid decelerates 26×S per second; from the 17×S cap that takes about 0.65 s. It
            // is capped at 1 s and stops early at the same ground check.
            while (speed > 1f && skid < 1f)
            {
                float dt = Time.deltaTime;
                skid += dt;
                speed = Mathf.MoveTowards(speed, 0f, 26f * S * dt);
                Vector3 next = pos + fwd * (speed * dt);
                if (!CanStand(next + fwd * (3f * S))) break;
                pos = new Vector3(next.x, pos.y, next.z);
                crouch = 0.8f;
                if (Random.value < 0.5f)
                {
                    Vector3 p = OnGround(pos + fwd * (2f * S) + right * (Random.Range(-2f, 2f) * S));
                    Fx3D.DustPuff(p + Vector3.up * 0.3f, 2f * S);
                    Fx3D.Pebbles(p + Vector3.up * 0.1f, fwd, 2, 8f, S);
                }
                yield return null;
            }
            Fx3D.DustBlast(OnGround(pos + fwd * (2f * S)), 2.2f * S);
            Fx.Blast(pos + fwd * (2f * S), 6f * S, 8f);
            IEnumerator wait = Wait(0.45f);
            while (wait.MoveNext())
                yield return null;
        }

        /// <summary>
        /// Turns yaw toward a point at up to 200° per second. Points almost directly at pos are
        /// ignored, since their direction is undefined.
        /// </summary>
        private void Turn(Vector3 at, float dt)
        {
            Vector3 rel = at - pos; rel.y = 0f;
            if (rel.sqrMagnitude < 0.0001f) return;
            yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(rel.x, rel.z) * Mathf.Rad2Deg, 200f * dt);
        }

        // Grabs either one large foe or a cluster of small ones, climbs high and drops them; a charged head then
        // fires down at where they fell.
        private IEnumerator SkyDrop()
        {
            lastDrop = Time.time;
            UnitRef light = null;
            UnitRef anvil = null;
            // Heavy targets (≥ 3 S) and light ones are tracked separately, each the nearest within
            // 45 × S.
            float lightD = 45f * S;
            float anvilD = 45f * S;
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef u = foes[i];
                // Any foe with any of these references set is never a candidate for this move.
                if (u.unit == null || u.hydra != null || u.levi != null || u.phoenix != null || u.mech != null ||
                    u.orga != null || u.gigan != null || u.mothra != null || u.sgod != null || u.bio != null)
                    continue;
                float d = Flat(u.Center, pos);
                // Foes with a beast reference are skipped until Plugin.HyTitanDropCd seconds have
                // passed since lastTitanDrop.
                if (u.beast != null && Time.time - lastTitanDrop < Plugin.HyTitanDropCd.Value)
                    continue;          // titan drop still on cooldown
                if (SizeOf(u) >= 3f * S)
                {
                    if (d < anvilD) { anvilD = d; anvil = u; }
                }
                else if (d < lightD)
                {
                    lightD = d; light = u;
                }
            }
            List<UnitRef> want = new List<UnitRef>();
            // A heavy target is taken alone when no light one exists, otherwise with even odds
            // against the light cluster.
            if (anvil != null && (light == null || Random.value < 0.5f))
                want.Add(anvil);
            else if (light != null)
                for (int i = 0; i < foes.Count && want.Count < 10; i++)
                {
                    UnitRef u = foes[i];
                    if (u.unit == null || SizeOf(u) >= 3f * S || Flat(u.Center, light.Center) >= 4.5f * S) continue;
                    want.Add(u);
                }
            if (want.Count == 0)
                yield break;
            UnitRef lead = want[0];
            IEnumerator wait;
            // A beast lead is handed entirely to a separate coroutine, and this move ends when
            // that one finishes.
            if (lead.beast != null)
            {
                wait = DropOfGhidorah(lead);
                while (wait.MoveNext())
                    yield return null;
                yield break;
            }
            talon = 1f;
            altWant = 6f * S;
            altRate = 2.5f;
            float t = 0f;
            while (t < 3f)                   // fly over to them
            {
                float dt = Time.deltaTime;
                t += dt;
                // The approach ends on arrival, when the lead is gone, or after 3 s.
                if (lead.unit == null || FlyTo(lead.Center, 18f * S, dt)) break;
                yield return null;
            }
            altWant = 1.6f * S;
            altRate = 6f;
            t = 0f;
            // Waits until alt is at most 2.4×S or 0.9 s have passed before grabbing.
            while (alt > 2.4f * S && t < 0.9f)               // down low to them
            {
                t += Time.deltaTime;
                yield return null;
            }
            Behemoth titan = lead.beast;
            if (titan != null)
            {
                // A beast lead must still be fighting, within 9×S, and accept SeizeBy, or the move
                // ends with a climb back to 9×S.
                if (!titan.Fighting || Flat(titan.GroundPos, pos) > 9f * S || !titan.SeizeBy())
                {
                    altWant = 9f * S;                          // back up and look for another target
                    yield break;
                }
                Sfx.Play(Sfx.Thump, pos, 1f, 0.6f);
                Fx3D.DustBlast(OnGround(pos), 3f * S);
                Roar(0.8f);
            }
            else if (Snatch(want, 10) == 0)
            {
                altWant = 9f * S;
                yield break;
            }
            beamsLocked = true;
            // top doubles both the altitude target and the climb's exit conditions. Without a
            // titan, the climb ends at 28×S or 3.2 s; with one, at 56×S or 6.4 s.
            float top = titan != null ? 2f : 1f;       // a titan is hauled twice as high
            int noose = -1;                            // the head holding the titan
            altWant = 34f * S * top;
            altRate = 1.3f;
            flapRate = 10f;
            t = 0f;
            while (alt < 28f * S * top && t < 3.2f * top)    // climb, pitched nose-up
            {
                t += Time.deltaTime;
                pitchAdd = 28f;
                if (titan != null)                           // dangling under him, squirming
                    titan.SeizedPose(OnGround(pos) + Vector3.up * (alt - 0.4f * S), Mathf.Sin(t * 2.5f) * 10f);
                for (int i = 0; i < 3; i++)
                {
                    HyHead h = heads[i];
                    if (!h.alive || h.solo || h.beamT >= 0f) continue;   // a firing beam keeps its aim
                    // The first eligible head in index order becomes the noose and coils around
                    // the lead.
                    if (titan != null && noose < 0) noose = i;
                    if (i == noose) h.coil = lead;
                    h.busy = true;
                    h.aim = h.basePos + Vector3.up * (6f * S) + right * ((i - 1) * 1.5f * S);
                    h.look = h.aim + Vector3.up * 10f;
                    h.jawWant = 0.7f;
                }
                yield return null;
            }
            // grabbed is copied before clearing, since Snatch shares it.
            List<UnitRef> dropped = new List<UnitRef>(grabbed);
            grabbed.Clear();
            talon = 0f;
            pitchAdd = 0f;
            Roar(0.8f);
            if (titan != null)
            {
                for (int i = 0; i < 3; i++)
                    heads[i].coil = null;
                // The titan's drop damage is 30% of the lead's max health plus 200.
                titan.SeizeDrop(0.3f * lead.MaxHealth + 200f, 2f);
            }
            for (int i = 0; i < dropped.Count; i++)
            {
                UnitRef u = dropped[i];
                if (u.unit == null) continue;
                u.Push(Vector3.down * 6f + Random.insideUnitSphere * 3f);
                // Each carried unit is handed to HyFall.Burn with 40% of its max health plus 200;
                // a 500-health unit gives 400.
                HyFall.Burn(this, u, 0.4f * u.MaxHealth + 200f, false);
            }
            for (int i = 0; i < 3; i++)
                if (!heads[i].solo) heads[i].busy = false;
            altWant = 12f * S;
            altRate = 1.6f;
            beamsLocked = false;
            // The follow-up beam runs only if ChargedHead finds a head; otherwise only the final
            // wait remains.
            if (ChargedHead() != null)
            {
                wait = Wait(0.5f);
                while (wait.MoveNext())
                    yield return null;
                Vector3 mid = Vector3.zero;
                int n = 0;
                // mid is the average centre of dropped units still alive; if none remain, no beam
                // fires.
                for (int i = 0; i < dropped.Count; i++)
                    if (dropped[i].unit != null && !dropped[i].Dead) { mid += dropped[i].Center; n++; }
                if (n > 0)
                {
                    mid /= n;
                    beamsLocked = true;                              // the beam owns the heads for its whole charge/fire
                    float tb = 0f;
                    bool[] sounded = new bool[3];
                    // For 0.45 s each fully charged, non-firing head plays its beam sound once,
                    // tracked by sounded, and stretches its bolt from mouth to mid.
                    while (tb < 0.45f)
                    {
                        tb += Time.deltaTime;
                        for (int i = 0; i < 3; i++)
                        {
                            HyHead h = heads[i];
                            if (!h.alive || h.solo || h.charge < 1f || h.beamT >= 0f) continue;
                            if (!sounded[i])
                            {
                                HeadBeamAudio(h);
                                sounded[i] = true;
                            }
                            h.busy = true;
                            h.look = mid;
                            h.jawWant = 1f;
                            if (h.bolt != null)
                                h.bolt.Set(Mouth(h), mid, 0.45f * S, 0.5f * S);
                        }
                        yield return null;
                    }
                    for (int i = 0; i < 3; i++)                      // spend the charge
                    {
                        HyHead h = heads[i];
                        // Uses the same eligibility test as the aiming loop, so exactly the heads
                        // that aimed have their charge spent and bolts turned off.
                        if (!h.alive || h.solo || h.charge < 1f || h.beamT >= 0f) continue;
                        h.charge = 0f; h.primeT = -1f; h.busy = false; h.jawWant = 0f;
                        if (h.bolt != null) h.bolt.Off();
                    }
                    Zap(mid, 7f * S, true);
                    // Three rings spread from mid with radii 8, 12 and 16×S and durations 0.4, 0.5
                    // and 0.6 s; the middle one uses the core colour.
                    for (int i = 0; i < 3; i++)
                        Fx.Ring(mid, Fx.Face(mid, Vector3.up), 1f * S, (8f + 4f * i) * S, 0.4f + 0.1f * i,
                                Pal.A(i == 1 ? HyPal.BoltCore : HyPal.Bolt, 0.9f), true, i > 0);
                    ScreenFx.Impact(mid, Element.Steel, 1.5f, true, HyPal.BoltCore, 1f);
                    ScreenFx.Shake(1.4f, 0.5f);
                    for (int i = 0; i < dropped.Count; i++)
                    {
                        UnitRef u = dropped[i];
                        if (u.unit == null || u.Dead) continue;
                        // Survivors take 60% of max health plus 300 with a random knock, then
                        // smolder for 3 s.
                        Hurt(u, 0.6f * u.MaxHealth + 300f, Random.insideUnitSphere * 14f);
                        HyFall.Smolder(u, 3f, BlastKind.Electric);
                    }
                    beamsLocked = false;
                }
            }
            wait = Wait(0.5f);
            while (wait.MoveNext())
                yield return null;
        }
    }
}
