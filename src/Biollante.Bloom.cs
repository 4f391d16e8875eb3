/*
 * Drives much of Biollante's per-frame body and combat behaviour: taking damage, working out body
 * and ground points, choosing a burrow goal, and gathering, posing and tearing her four vines. It
 * also pools and animates spearroots and growths, runs a field that drags back grounded giants,
 * and builds the model and floating bars. Muster fills the shared crew list and claims those
 * vines, and CrewWrap, BulwarkPose and CrewTorn then work only on that list. SpearUp and Sprout
 * reuse inactive slots that SpearTick and GrowthTick animate; GrowthTick ends a growth through
 * Collapse, which calls Wither. FieldTick runs all of these ticks with Combat.Actor set to her,
 * and BuildModel must run before Bar and UpdateBars because it creates root, mpb and barQuad.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FennoVio
{
    internal partial class Biollante : MonoBehaviour, IKaiju, IClashRole
    {
        /// <summary>
        /// Damage comes in as a fraction of max health, so 0.1 with maxHp 5000 is 500. It is
        /// ignored once dying or dead. tA is taken before any loss and handed to KaijuMusic.Hit on
        /// both paths.
        /// </summary>
        void Suffer(float fracOfMax, Vector3 from, UnitRef by)
        {
            if (dying || dead) return; var tA = KaijuMusic.Before(by, this.u);
            // When LastLegsLoss returns true, Lose is skipped and so is the hurt flash.
            if (LastLegsLoss(fracOfMax * maxHp, from, by))
            {
                KaijuMusic.Hit(by, this.u, tA);
                return;
            }
            Lose(fracOfMax * maxHp, from, by);
            KaijuMusic.Hit(by, this.u, tA);
            // hurtT above zero turns the health bar white in UpdateBars, and only this path sets
            // it.
            hurtT = 0.4f;
        }

        /// <summary>
        /// Until the pose is set, the centre is 5*S above pos; after that it is 2.5*S above the
        /// trunk.
        /// </summary>
        Vector3 C { get { return !poseSet ? pos + Vector3.up * (5f * S) : trunkPos + Vector3.up * (2.5f * S); } }
        Vector3 CorePos
        {
            get
            {
                // Fallback before the pose exists: a fixed point up and ahead of pos.
                if (!poseSet) return pos + Vector3.up * (6f * S) + fwd * (4f * S);
                return trunkPos + trunkRot * (BiCore * S);
            }
        }
        Vector3 HeadDir { get { return headRot * BiHeadFwd; } }

        /// <summary>
        /// Frame-rate independent blend factor. With rate 6 and dt 1/60 it is 1 - e^-0.1 ≈ 0.095;
        /// rate 0 gives 0.
        /// </summary>
        static float Damp(float rate, float dt) { return 1f - Mathf.Exp(-rate * dt); }
        float GroundAt(Vector3 p)
        {
            // The probe starts 8*S above the higher of p.y and groundY, so a point below the floor
            // still finds it. A NaN result falls back to groundY.
            float y = Fx3D.Floor(new Vector3(p.x, Mathf.Max(p.y, groundY) + 8f * S, p.z));
            return float.IsNaN(y) ? groundY : y;
        }
        Vector3 OnGround(Vector3 p) { return new Vector3(p.x, GroundAt(p), p.z); }
        Vector3 Mouth { get { return headPos + headRot * (BiMouth * S); } }

        Vector3 BurrowGoal(UnitRef t)
        {
            Vector3 at = Foot(t), dir = Flat(at - pos);
            // Reach is her girth, plus the target's girth if it is a giant, plus a 5*S margin, so
            // the goal lands just clear of both bodies.
            float reach = BiGirth * S + (t.Giant ? KaijuOps.Girth(t) : 0f) + 5f * S;
            Vector3 g;
            // Headless and under 40% health, she backs off 45*S directly away from the target
            // instead.
            if (headGone && hp < 0.4f * maxHp) g = pos - dir * (45f * S);
            else g = UnityEngine.Random.value < 0.4f ? at + dir * reach : at - dir * reach;
            Vector3 d = g - pos; d.y = 0f;
            // Horizontal travel is capped at 120*S; the capped goal takes pos's height.
            if (d.magnitude > 120f * S) g = pos + d.normalized * (120f * S);
            // keep the goal out of the bodies of other giants
            for (int pass = 0; pass < 3; pass++)
            {
                // Three passes, because pushing the goal out of one giant can push it into
                // another.
                for (int i = 0; i < Game.Units.Count; i++)
                {
                    UnitRef k = Game.Units[i];
                    // Only other living giants block the goal.
                    if (k == null || ReferenceEquals(k, u) || k.unit == null || k.Dead || !k.Giant) continue;
                    Vector3 w = g - Foot(k); w.y = 0f;
                    float need = BiGirth * S + KaijuOps.Girth(k) + 2f * S;
                    if (w.magnitude < need)
                        g = Foot(k) + (w.sqrMagnitude > 1e-4f ? w.normalized : dir) * need;
                }
            }
            // no ground under the goal: stay where she is
            Vector3 gy, normal;
            // The ground is probed from 30*S above, down 80*S. A miss returns pos, so the burrow
            // goes nowhere.
            if (!Fx.TryGround(g + Vector3.up * (30f * S), 80f * S, out gy, out normal)) g = pos;
            return g;
        }
        /// <summary>Refreshes the foe list at once instead of waiting for the cache.</summary>
        void RefreshFoesNow() { cacheT = 0f; RefreshFoes(); }
        /// <summary>Gathers up to <paramref name="most"/> usable vines into the crew and claims
        /// them. Severed, headless (when a head is needed), low-acid or stunned vines are skipped.</summary>
        int Muster(bool needHead, float leastAcid, int most)
        {
            // The crew is rebuilt on every call and scans the vines in index order, so lower-index
            // vines are picked first. A most of 0 leaves the crew empty and claims nothing.
            crew.Clear();
            for (int i = 0; i < 4 && crew.Count < most; i++)
            {
                Vine v = vines[i];
                if (v.severed) continue;
                if (needHead && v.headGone) continue;
                if (v.acid < leastAcid) continue;
                if (Time.time < v.stunUntil) continue;
                crew.Add(v);
            }
            // Claiming happens only after selection. VinesAt reads the claimed flag.
            for (int i = 0; i < crew.Count; i++) Claim(crew[i]);
            return crew.Count;
        }
        /// <summary>Wraps the crew around a target: each vine goes to its own wrap point,
        /// weighted by w. tight sets how close and how stiff the wrap is.</summary>
        void CrewWrap(UnitRef t, float w, float tight, float h)
        {
            // Shared time base; each vine's circling is offset by k*2 radians so they do not move
            // in step.
            float tm = Time.time * 2.2f;
            for (int k = 0; k < crew.Count; k++)
            {
                Vine v = crew[k]; if (v.severed) continue;
                Vector3 hold = WrapPoint(t, k, crew.Count, tm);
                VineBase(v.k);
                // Crew members from the third onward are flagged low.
                v.low = (k >= 2);
                v.bend = (right * Mathf.Sin(tm + k * 2f) + Vector3.up * Mathf.Cos(tm + k * 2f)) * (2.5f * tight);
                // w blends each vine from its home to its wrap point. tight 0 gives 0.9 and 1.4
                // for the last two arguments; tight 1 gives 0.1 and 2.8.
                VineTo(v, Vector3.Lerp(VineHome(v), hold, w), Aim(t) - v.headAt,
                    0.9f - 0.8f * tight, 1.4f + 1.4f * tight);
            }
        }
        // --- holding a body in the vines ---
        /// <summary>Binds the target in a hold (if combat allows it) and hobbles it.</summary>
        bool Restrain(UnitRef t)
        {
            // A dead or missing target fails before any binding.
            if (!Alive(t)) return false;
            // Binding happens only when the target changes. Calling again for the same target just
            // re-applies the 0.35 hinder each time.
            if (!ReferenceEquals(gripped, t))
            {
                // If combat refuses the new target, the earlier grip stays as it was and the call
                // returns false.
                if (!Combat.May(t)) return false;
                Combat.Bind(t, Combat.Kind.Hold);
                gripped = t;
            }
            KaijuAid.Hinder(t, 0.35f);
            return true;
        }
        void LetGo()
        {
            // Combat.EndActor runs only if a grip was actually held.
            if (gripped == null) return;
            gripped = null;
            Combat.EndActor(u);
        }
        /// <summary>Up to n crew vines are torn: each loses frac of its max health,
        /// bursts sap and is stunned.</summary>
        void CrewTorn(int n, float frac, Vector3 from, UnitRef by)
        {
            // n counts only vines that were not severed, so up to n live vines are torn; n of 0 or
            // less does nothing.
            for (int i = 0; i < crew.Count && n > 0; i++)
            {
                Vine v = crew[i]; if (v.severed) continue;
                n--;
                SapBurst(v.p[6], Vector3.up, 8);
                // The loss is relative to each vine's own max: frac 0.25 on a vine with max 400
                // costs 100.
                HurtVine(v, false, v.max * frac, from, by);
                v.Stun(1.4f);
            }
        }
        // --- spearroots: thin wood that shoots up out of the ground ---
        /// <summary>A spearroot: thin wood up out of the ground at a point, held for a
        /// moment, then drawn back.</summary>
        void SpearUp(Vector3 ground, Vector3 dir, float len, float hold, bool thin = false)
        {
            Spear use = null;
            // Spearroots are pooled: the first inactive one is reused. A new one is made only
            // below SpearMax, and past the cap the call is dropped.
            for (int i = 0; i < spears.Count; i++) if (!spears[i].on) { use = spears[i]; break; }
            if (use == null)
            {
                if (spears.Count >= SpearMax) return;          // cap the swarm
                use = new Spear();
                use.limb = new BiLimb(root, true);
                use.limb.skin.TintGroup(230, BiPal.TendrilTint, UnityEngine.Color.black);
                spears.Add(use);
            }
            // Every field is overwritten, because a reused spear still holds its last state.
            use.on = true; use.at = ground; use.dir = dir.normalized; use.len = len;
            use.hold = hold; use.born = Time.time;
            use.thin = thin;
            use.phase = UnityEngine.Random.value * 6f;
            // The bend direction is perpendicular to the spear's axis, so the sway never changes
            // its length.
            use.bendDir = Vector3.Cross(use.dir, UnityEngine.Random.onUnitSphere).normalized;
            use.limb.set = false; use.limb.Show(true);
            Fx3D.DustPuff(ground, 1.1f * S * Titans.Smoke);
            Fx3D.Pebbles(ground, dir, 4, 10f, 0.7f * S);
        }
        /// <summary>Grows, holds and draws back the active spearroots; a spent one is hidden.</summary>
        void SpearTick()
        {
            float tm = Time.time;
            for (int k = 0; k < spears.Count; k++)
            {
                Spear s = spears[k]; if (!s.on) continue;
                float age = tm - s.born;
                // Timeline: rise over 0.14 s, stay full for hold seconds, then draw back linearly
                // over 0.45 s. With hold 0.2 it is gone at 0.79 s.
                float up = age < 0.14f ? Fx.Out(age / 0.14f)
                    : age < 0.14f + s.hold ? 1f : 1f - (age - 0.14f - s.hold) / 0.45f;
                // Once fully drawn back, the spear is freed for reuse and hidden.
                if (up <= 0f) { s.on = false; s.limb.Show(false); continue; }
                Vector3 b = s.at - s.dir * (1.2f * S);               // buried base, back off
                // The base sits 1.2*S under the surface, so full reach is len + 1.2*S. The 0.5*S
                // floor keeps the limb from shrinking to a point.
                float reach = Mathf.Max(0.5f * S, s.len * up + 1.2f * S);
                BiLimb L = s.limb;
                for (int i = 0; i < 11; i++)
                {
                    float u = i / 10f;
                    Vector3 p = b + s.dir * (reach * u);
                    // The static bow is zero at both ends and peaks mid-length. The travelling
                    // wiggle grows from nothing at the base to 0.3*S at the tip.
                    p += s.bendDir * (Mathf.Sin(u * 3.1415927f) * 0.12f * reach
                        + Mathf.Sin(tm * 9f - u * 6f + s.phase) * 0.3f * S * u);   // a struggling spike
                    L.p[i] = p;
                }
                // Thin spears are laid with roughly half the usual values.
                LayLimb(L, s.thin ? 0.5f : 0.95f, s.thin ? 0.8f : 1.5f);
            }
        }

        /// <summary>Poses one vine swung out to alternating sides of the target, even ones
        /// higher than odd ones, with its head aimed at the target.</summary>
        void CrossPose(Vine v, int i, Vector3 at, float shift, float w)
        {
            if (v.severed) return;
            // The vine's full rest length, scaled to her size.
            float full = vineRest[v.k] * S;
            Vector3 b = VineBase(v.k);
            Vector3 outv = VineFlatOut(v.k);
            Vector3 trg = Flat(at - b);
            // Even indices swing one way and odd indices the other. The swing angle varies between
            // 13 and 37 degrees over time.
            float sign = (i % 2 == 0) ? -1f : 1f;
            float bend = 25f + 12f * Mathf.Sin(shift * 2f + i);
            // The aim is 60% of the way from the vine's own outward direction toward the target,
            // then yawed by the swing.
            Vector3 dir = Quaternion.Euler(0f, sign * bend, 0f) * Vector3.Slerp(outv, trg, 0.6f);
            // Even vines ride higher, at 0.42 to 0.58 of full length; odd vines ride at 0.13 to
            // 0.37.
            float bow = (i % 2 == 0) ? (0.5f + 0.08f * Mathf.Sin(shift * 3f)) : (0.25f + 0.12f * Mathf.Cos(shift * 2f));
            Vector3 home = b + dir * (full * 0.55f) + Vector3.up * (full * bow);
            // far runs from 0 to 1 over 60*S, so a distant target tilts the head up by as much as
            // 0.5.
            float far = Mathf.Clamp01(((at - b).magnitude) / (60f * S));
            VineTo(v, Vector3.Lerp(VineHome(v), home, w), (at - v.headAt).normalized + Vector3.up * (0.1f + 0.4f * far),
                0.2f, 1.6f);
        }

        /// <summary>Stacks the crew into a wall between her and the attacker, each vine
        /// at its own height, shaking with give.</summary>
        void BulwarkPose(float up, float give, Vector3 from)
        {
            Vector3 line = Flat(from - pos);                         // trunk -> attacker: outward
            Vector3 side = Vector3.Cross(Vector3.up, line);          // the wall runs across it
            float tm = Time.time;
            for (int k = 0; k < crew.Count; k++)
            {
                Vine v = crew[k]; if (v.severed) continue;
                Vector3 outv = VineFlatOut(v.k);
                // Each vine keeps to the side of the line its own outward direction already points
                // to, so vines do not cross.
                float flank = Vector3.Dot(outv, side) >= 0 ? 1f : -1f;
                // The k-th crew vine gets its own height, so with four the wall stacks from low to
                // high.
                float rise = (2.5f + 3.2f * k) * S;                 // 2.5 / 5.7 / 8.9 / 12.1 above the ground
                // The wall stands 9.091*S out toward the attacker, drawn in by 2.5*S per unit of
                // give, and 4.5*S to each side.
                Vector3 home = new Vector3(pos.x, groundY, pos.z) + line * ((9.091f - 2.5f * give) * S) - side * (flank * 4.5f * S)
                    + Vector3.up * rise;
                // The shake is fast, with a 0.3*S*give amplitude; give 0 holds the wall still.
                home += line * (Mathf.Sin(tm * 30f + k) * 0.3f * give * S);
                v.bend = side * (flank * 3f) + Vector3.up * (k % 2 == 0 ? 2f : -1.5f);
                VineTo(v, Vector3.Lerp(VineHome(v), home, up), -side * flank + line * 0.3f, 0.1f, 2.6f);
            }
        }

        // --- the bloom and the growths ---

        /// <summary>Bloom: she takes root if she has not, then blooms for six seconds. A broken
        /// bloom or a lost core ends it early with a flash and a flinch.</summary>
        IEnumerator RapidBloom()
        {
            // The bloom's time is stamped at the start, so an early break still counts as a bloom.
            lastBloom = Time.time;
            if (!rooted) TakeRoot();
            blooming = true; bloomBroken = false;
            // Rooted, she heals and regrows, pulsing from her core.
            var bloom = new Bloom { owner = this };
            // The six-second growth is stepped by hand, once per frame, so the checks below can
            // stop it between steps.
            IEnumerator e = Over(6f, bloom.Grow);
            while (e.MoveNext())
            {
                if (bloomBroken || coreGone)
                {
                    Fx3D.Flash(CorePos, BiPal.Crimson, 30f * S, 3f, 0.3f);
                    // An early end sets contract to 0.6 and stops further Grow steps.
                    contract = 0.6f;
                    break;
                }
                yield return null;
            }
            // Reached both after the full six seconds and after a break.
            blooming = false;
        }
        /// <summary>One new growth planted at a ground point for the given seconds. A free
        /// slot is reused; at most eight growths exist.</summary>
        Growth Sprout(Vector3 ground, float seconds, bool crawler)
        {
            Growth use = null;
            // Same pool as the spearroots, capped at eight. A null return means every slot is
            // busy.
            for (int i = 0; i < growths.Count; i++) if (!growths[i].on) { use = growths[i]; break; }
            if (use == null)
            {
                if (growths.Count >= 8) return null;
                use = new Growth();
                use.limb = new BiLimb(root, false);
                growths.Add(use);
            }
            use.on = true; use.crawler = crawler;
            use.at = ground;
            use.tip = ground;
            use.born = Time.time; use.until = Time.time + seconds;
            // Each growth's health is set to 2% of her max health.
            use.hpMax = 0.02f * maxHp; use.hp = use.hpMax;    // 2% of her rides on each growth
            use.phase = UnityEngine.Random.value * 10f;
            // Length is 13 to 18*S. The first lunge comes 0.5 to 1.5 s after sprouting.
            use.len = (UnityEngine.Random.Range(13f, 18f)) * S;
            use.strikeAt = Time.time + UnityEngine.Random.Range(0.5f, 1.5f);
            use.strikeT = -1f; use.prey = null;
            // The lean is a random horizontal direction, shorter than one unit.
            use.lean = UnityEngine.Random.insideUnitSphere; use.lean.y = 0f;
            use.md = Vector3.up;
            use.limb.set = false; use.limb.Show(true);
            Fx3D.DustBlast(ground, 1.2f * S * Titans.Smoke);
            Fx3D.Pebbles(ground, Vector3.up, 6, 11f, 0.8f * S);
            Fx.GroundCrack(ground, Vector3.up, 3f * S);
            return use;
        }
        /// <summary>A growth goes: hide it and leave dust and bark chunks along it.</summary>
        void Wither(Growth g)
        {
            if (!g.on) return;
            g.on = false;
            g.limb.Show(false);
            // Every other point, six in all, gets dust and a chunk.
            for (int i = 0; i < 11; i += 2)
            {
                Fx3D.Puff(g.limb.p[i], Vector3.up, 0.8f * S, 2.2f * S, 1.4f,
                    new Color(0.3f, 0.25f, 0.12f, 0.5f), new Color(0.2f, 0.18f, 0.1f, 0f), false);
                Chunks.Emit(ChunkKind.Rock, g.limb.p[i], UnityEngine.Random.insideUnitSphere * 4f,
                    BiPal.Bark, BiPal.BarkDark, 0.35f * S, 0.15f * S, 1.8f, 16f, 0.2f, groundY);
            }
        }
        /// <summary>Hides every growth and spearroot and ends the field.</summary>
        void ClearField()
        {
            // Everything is hidden at once, with no wither effects or falling thorns.
            for (int i = 0; i < growths.Count; i++)
            {
                growths[i].on = false;
                if (growths[i].limb != null) growths[i].limb.Show(false);
            }
            for (int i = 0; i < spears.Count; i++)
            {
                spears[i].on = false;
                if (spears[i].limb != null) spears[i].limb.Show(false);
            }
            // A time far in the past makes FieldTick treat the field as over on its next call.
            fieldUntil = -100f;
        }
        void GrowthTick(Growth g, float dt)
        {
            float tm = Time.time;
            // Running out of time or health both go to Collapse, which drops a thorn only if
            // health remains.
            if (tm >= g.until || g.hp <= 0f) { Collapse(g); return; }
            float age = tm - g.born;
            // Growth ramps from 0 to 1 over the first 0.45 s.
            float grow = Fx.SS(0f, 0.45f, age);               // sprouting, not appearing
            // now and then pick a target and lunge at it
            if (tm >= g.strikeAt && g.strikeT < 0f)
            {
                // the nearest foe in reach, giants measured to their edge
                UnitRef pick = null; float best = g.len * 0.95f;
                // Search starts at 95% of the growth's length. A giant's distance is cut by its
                // girth, so its edge only has to be in reach.
                for (int i = 0; i < foes.Count; i++)
                {
                    UnitRef f = foes[i]; if (!Alive(f)) continue;
                    float hd = Hydra.Flat(Foot(f), g.at) - (f.Giant ? KaijuOps.Girth(f) : 0f);
                    if (hd < best) { best = hd; pick = f; }
                }
                g.prey = pick;
                // The next check is scheduled whether or not prey was found. strikeT 0 starts a
                // lunge.
                if (pick != null) g.strikeT = 0f;
                g.strikeAt = tm + UnityEngine.Random.Range(1.2f, 2.6f);
            }
            // a crawler lies low along its lean; a thorn stands and sways
            Vector3 tipGoal = g.crawler
                ? OnGround(g.at + g.lean.normalized * (g.len * 0.7f)) + Vector3.up * (1.2f * S)
                : g.at + Vector3.up * (g.len * 0.8f)
                    + (g.lean + new Vector3(Mathf.Sin(tm * 0.9f + g.phase), 0f, Mathf.Cos(tm * 0.7f + g.phase))) * (2.5f * S);
            // Without a lunge, the tip follows its idle goal.
            Vector3 sway = tipGoal;
            float gape = 0.25f + 0.2f * Mathf.Sin(tm * 2f + g.phase);
            Vector3 outT = (tipGoal - g.at).normalized + Vector3.up * 0.3f;
            if (g.strikeT >= 0f)
            {
                g.strikeT += dt;
                if (!Alive(g.prey)) { g.strikeT = -1f; }
                else
                {
                    // A giant is aimed at a point 2.5 times its scale up, moved 0.7 of its girth
                    // from its foot toward the growth. A small unit is aimed at its centre.
                    Vector3 tgt = g.prey.Giant ? Foot(g.prey) + Vector3.up * (2.5f * KaijuOps.ScaleOf(g.prey))
                        + Flat(g.at - Foot(g.prey)) * (KaijuOps.Girth(g.prey) * 0.7f) : g.prey.Center;
                    outT = (tgt - g.tip).normalized;
                    // Lunge phases: up to 0.35 s the tip draws back 3*S from the target with the
                    // mouth wide; until 0.5 s it snaps to the target while closing; after that it
                    // hits once.
                    if (g.strikeT < 0.35f) { sway = tipGoal + (tipGoal - tgt).normalized * (3f * S) + Vector3.up * (2f * S); gape = 0.9f + 0.1f * Mathf.Sin(tm * 40f); }
                    else if (g.strikeT < 0.5f) { sway = tgt; gape = 1f - (g.strikeT - 0.35f) / 0.15f; }
                    else
                    {
                        // Only small units take damage here; against a giant the hit is only a
                        // strike effect.
                        if (!g.prey.Giant) Hurt(g.prey, Dmg(170f), Flat(g.prey.Center - g.at) * 9f + Vector3.up * 8f);
                        else VfxKit.Strike(tgt, (tgt - g.at).normalized, 0.7f * S, BiPal.Tooth);
                        // The lean turns toward the target, so a later collapse falls toward it.
                        g.lean = Flat(tgt - g.at);
                        g.strikeT = -1f;
                    }
                }
            }
            // The tip follows much more stiffly once a lunge is past 0.3 s.
            g.tip = Vector3.Lerp(g.tip, sway, Damp(g.strikeT >= 0.3f ? 26f : 6f, dt));
            // a giant standing on it wears it down
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef f = foes[i];
                // Each giant standing within 0.8 of its girth drains half the growth's max health
                // per second, so one giant kills it in two seconds.
                if (Alive(f) && f.Giant && Hydra.Flat(Foot(f), g.at) < KaijuOps.Girth(f) * 0.8f)
                    g.hp -= g.hpMax * 0.5f * dt;
            }
            g.md = Vector3.Slerp(g.md, outT.normalized, Damp(10f, dt));
            PoseGrowth(g, grow, gape);
        }

        /// <summary>Pose one growth: a curve from its buried root to its tip, rippling
        /// sideways, grown in by <paramref name="grow"/>.</summary>
        void PoseGrowth(Growth g, float grow, float gape)
        {
            // The root sits 1.5*S underground, so the curve rises out of the ground.
            Vector3 root0 = g.at - Vector3.up * (1.5f * S);
            // The tip grows out from the planting point as grow rises.
            Vector3 tip0 = Vector3.Lerp(g.at, g.tip, grow);
            float tm = Time.time;
            Vector3 bow = (root0 + tip0) * 0.5f
                + (g.crawler
                    ? Vector3.up * (1.5f * S)                    // a crawler arches low
                    : new Vector3(Mathf.Sin(tm * 1.3f + g.phase), 0f, Mathf.Cos(tm * 1.1f + g.phase)) * (3f * S));
            // The ripple axis is horizontal and perpendicular to the stem. A straight-up stem
            // gives a zero cross product, so Vector3.right is used instead.
            Vector3 right = Vector3.Cross(Vector3.up, (tip0 - root0).sqrMagnitude > 1e-4f ? (tip0 - root0).normalized : Vector3.forward);
            if (right.sqrMagnitude < 1e-4f) right = Vector3.right; right.Normalize();
            BiLimb L = g.limb;
            for (int i = 0; i < 11; i++)
            {
                float u = i / 10f;
                Vector3 p = Hydra.Bez(root0, Vector3.Lerp(root0, bow, 0.8f), Vector3.Lerp(tip0, bow, 0.6f), tip0, u);
                // The ripple is zero at both ends because of sin(u*pi) and reaches 0.7*S mid-stem.
                L.p[i] = p + right * (Mathf.Sin(tm * 3f - u * 6f + g.phase) * 0.7f * S * Mathf.Sin(u * 3.1415927f));
            }
            // Width and the last argument both scale up as the growth grows in.
            LayGrowth(L, Mathf.Lerp(0.4f, 1.05f, grow), g.md, gape, Mathf.Lerp(0.3f, 1f, grow));
        }

        void Collapse(Growth g)
        {
            // a thorn that runs out still standing falls flat along its lean and hits
            // what is under it; a crawler just withers
            if (!g.crawler && g.hp > 0f)
            {
                // The fall follows the flattened lean, or her forward direction if the lean is
                // near zero.
                Vector3 away = g.lean.sqrMagnitude > 1e-4f ? Flat(g.lean) : fwd;
                // Three hits land at 1/3.5, 2/3.5 and 3/3.5 of the length, about 0.29, 0.57 and
                // 0.86.
                for (int i = 1; i <= 3; i++)
                    HitSmall(OnGround(g.at + away * (g.len * i / 3.5f)), 2.5f * S, 150f, Vector3.up * 7f, 6);
                VfxKit.Impact(OnGround(g.at + away * (g.len * 0.6f)), Vector3.down * 10f,
                    0.8f * S, GroundHit.Fall);
            }
            Wither(g);
        }

        void FieldTick(float dt)
        {
            // Everything in the field is acted as her. The previous actor is restored in finally,
            // even on the early return.
            UnitRef prev = Combat.Actor;
            Combat.Actor = u;
            try
            {
                GlobTick(dt);
                PoolTick(dt);
                ShoveTick(dt);
                // Spearroots and growths tick even after the field has ended, so they still finish
                // their lives.
                SpearTick();
                for (int i = 0; i < growths.Count; i++)
                    if (growths[i].on) GrowthTick(growths[i], dt);
                if (Time.time >= fieldUntil || dying || dead)
                {
                    // the field is over: forget where the foes stood
                    if (fieldLast.Count > 0) fieldLast.Clear();
                    return;
                }
                // Active growths are counted once, before the foe loop.
                int sprung = 0;
                for (int i = 0; i < growths.Count; i++) if (growths[i].on) sprung++;
                // The share ticks at most every 0.5 s.
                bool tick = Time.time >= fieldTickAt;
                if (tick) fieldTickAt = Time.time + 0.5f;
                for (int i = 0; i < foes.Count; i++)
                {
                    UnitRef f = foes[i];
                    if (!Alive(f) || !f.Giant) continue;
                    Vector3 fat = Foot(f);
                    // only grounded giants inside the field are affected
                    bool inside = Hydra.Flat(fat, fieldAt) <= fieldR
                        && (f.sgod == null || !f.sgod.Aloft) && (f.mothra == null || !f.mothra.Aloft)
                        && (f.phoenix == null || !f.phoenix.Aloft);
                    // Leaving the field, or being aloft, drops the stored foot, so re-entry starts
                    // fresh.
                    if (!inside) { fieldLast.Remove(f.id); continue; }
                    // push back part of each step taken since the last tick, unless held
                    Vector3 last;
                    // Part of the move since the last call is undone. A 2*S step is shifted back
                    // 0.7*S. Steps of 4*S or more are left alone, and so are held giants.
                    if (fieldLast.TryGetValue(f.id, out last))
                    {
                        Vector3 stepped = fat - last; stepped.y = 0f;
                        if (stepped.magnitude < 4f * S && stepped.sqrMagnitude > 1e-6f && !Combat.IsHeld(f))
                            KaijuOps.Shift(f, -stepped * 0.35f);
                    }
                    // The foot is read again after the shift, so the next step is measured from
                    // the pushed spot.
                    fieldLast[f.id] = Foot(f);
                    // now and then a small thorn under the feet
                    if (UnityEngine.Random.value < dt * 5f)
                    {
                        Vector3 under = OnGround(fat + UnityEngine.Random.insideUnitSphere * KaijuOps.Girth(f));
                        SpearUp(under, (Vector3.up + UnityEngine.Random.insideUnitSphere * 0.5f).normalized,
                            2.5f * S, 0.2f, true);
                    }
                    // The share scales with active growths and is full at four or more; two
                    // growths give half of fieldShare.
                    if (tick && sprung > 0) ForceShare(f, fieldShare * Mathf.Clamp01(sprung / 4f));
                }
            }
            finally
            {
                Combat.Actor = prev;
            }
        }

        void BeginField(Vector3 centre, float radius, float seconds, float sharePerTick)
        {
            // The first share tick is half a second after start, and old foot positions are
            // cleared.
            fieldAt = centre; fieldR = radius; fieldUntil = Time.time + seconds; fieldShare = sharePerTick;
            fieldTickAt = Time.time + 0.5f; fieldLast.Clear();
        }

        /// <summary>
        /// Single-pass weighted pick: each candidate replaces the pick with a chance of its weight
        /// over the running total. With one giant and two small units in range, the giant ends up
        /// picked 6 times in 8. Returns null when no foe is in range.
        /// </summary>
        UnitRef RandomFoeIn(Vector3 c, float r)
        {
            // a weighted random foe in range: giants are six times likelier than small units
            UnitRef pick = null;
            int roll = 0;
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef f = foes[i]; if (!Alive(f)) continue; if (Hydra.Flat(Foot(f), c) > r) continue;
                roll += f.Giant ? 6 : 1; if (UnityEngine.Random.Range(0, roll) < (f.Giant ? 6 : 1)) pick = f;
            }
            return pick;
        }

        /// <summary>Sends the claimed vines to the given foes in turn, each to a wrap point
        /// kept within its reach.</summary>
        void VinesAt(List<UnitRef> who, float w)
        {
            // v counts claimed vines only, so foes are handed out in turn. A dead pick still uses
            // up its turn and leaves that vine unposed.
            int v = 0;
            for (int k = 0; k < 4; k++)
            {
                Vine vine = vines[k];
                if (!(vine.claimed && !vine.severed)) continue;
                UnitRef pick = who[v % who.Count];
                v++;
                if (!Alive(pick)) continue;
                Vector3 seat = WrapPoint(pick, k, 4, Time.time * 2f);
                Vector3 bse = VineBase(k);
                float reach0 = VineReach(vine);
                // The wrap point is pulled back onto the vine's reach around its base.
                if ((seat - bse).magnitude > reach0) seat = bse + (seat - bse).normalized * reach0;
                VineTo(vine, Vector3.Lerp(VineHome(vine), seat, w), Aim(pick) - vine.headAt, 0.7f, 1.8f);
            }
        }

        #region Body (model, trunk, vines, bars)
        void BuildModel()
        {
            root = new GameObject("TAE_Biollante").transform;
            mpb = new MaterialPropertyBlock();
            skin = new ModelSkin("Biollante", root);
            for (int v = 0; v < 4; v++)
            {
                // carry the vine's up vector along its segments to get the head's roll
                Vector3 carry = Vector3.up;
                // Each vine's rest points give ten segments; their lengths and total are stored
                // for posing.
                Vector3[] p = BiVine[v];
                segRest[v] = new float[10];
                float len = 0f;
                for (int i = 0; i < 10; i++)
                {
                    Vector3 fwd = (p[i + 1] - p[i]).normalized;
                    carry = Carry(carry, fwd);
                    segRest[v][i] = (p[i + 1] - p[i]).magnitude;
                    len += segRest[v][i];
                }
                vineRest[v] = len;
                Matrix4x4 Hm = skin.Rest("V" + v + "_10");
                Vector3 H = Hm.GetColumn(2).normalized, Up = Hm.GetColumn(1).normalized;
                // The up vector carried down the vine is compared with the head bone's rest up.
                // headRoll stores the twist between the two.
                carry = Carry(carry, H);
                headRoll[v] = Quaternion.Inverse(Quaternion.LookRotation(H, carry))
                    * Quaternion.LookRotation(H, Up);
                // The jaw is stored relative to the head's rest matrix.
                jawRel[v] = Hm.inverse * skin.Rest("V" + v + "_jaw");
            }
            limbJawRel = jawRel[1];
            // The bar quad is built only while it is null and is reused after that.
            if (barQuad == null)
            {
                var B = new MB();
                // A unit quad centred on the origin, so localScale in PutBar gives width and
                // height directly.
                int a = B.V(new Vector3(-0.5f, -0.5f, 0f), Color.white);
                int b = B.V(new Vector3(0.5f, -0.5f, 0f), Color.white);
                int c = B.V(new Vector3(0.5f, 0.5f, 0f), Color.white);
                int d = B.V(new Vector3(-0.5f, 0.5f, 0f), Color.white);
                B.Quad(a, b, c, d); barQuad = B.ToMesh("tae_bi_bar");
            }
            barBg = Bar(); barFill = Bar(); barAcid = Bar();
            // the six roots around her
            for (int i = 0; i < 6; i++)
            {
                RootLimb r = new RootLimb();
                // Six roots at 30, 90, 150, 210, 270 and 330 degrees.
                r.ang = (i + 0.5f) / 6f * 360f;
                r.limb = new BiLimb(root, true);
                r.limb.skin.TintGroup(230, BiPal.RootTint, Color.black);
                r.limb.skin.TintGroup(231, BiPal.RootTint * 0.8f, Color.black);
                roots[i] = r;
            }
            // three tendrils: left, right and behind
            for (int i = 0; i < 3; i++)
            {
                Tendril t = new Tendril();
                t.ang = i == 0 ? -62f : i == 1 ? 62f : 180f;
                t.phase = i * 2.1f;
                t.limb = new BiLimb(root, true);
                t.limb.skin.TintGroup(230, BiPal.TendrilTint, Color.black);
                tendrils[i] = t;
            }
        }

        /// <summary>
        /// The bar is created disabled, and PutBar turns it on.
        /// </summary>
        Renderer Bar()
        {
            GameObject g = new GameObject("bar");
            g.transform.SetParent(root, false);
            g.AddComponent<MeshFilter>().sharedMesh = barQuad;
            Renderer r = g.AddComponent<MeshRenderer>();
            r.sharedMaterial = Mats.OverFill; r.enabled = false;
            return r;
        }

        void PutBar(Renderer r, Transform cam, Vector3 centre, float width, float height, float frac, Color col)
        {
            frac = Mathf.Clamp01(frac);
            Transform t = r.transform;
            // The bar stays left-anchored. With width 6 and frac 0.5 it is 3 wide and shifted 1.5
            // left, so its left edge stays at -3.
            t.position = centre - cam.right * (width * (1f - frac) * 0.5f);
            t.rotation = cam.rotation;
            // The 0.001 floor keeps an empty bar from being scaled to zero.
            t.localScale = new Vector3(Mathf.Max(0.001f, width * frac), height, 1f);
            // One property block is shared and re-applied to each bar in turn.
            mpb.SetColor(Mats.ColorId, col); r.SetPropertyBlock(mpb);
            if (!r.enabled) r.enabled = true;
        }

        void UpdateBars()
        {
            if (barBg == null) return;
            Camera c = ScreenFx.Cam;
            // All bars, the ult bar included, are hidden while bars are off, she is dead or dying,
            // she is mostly under, or a cinema is playing.
            if (c == null || !Plugin.KaijuBarsOn || dead || dying || under > 0.6f
                || EyeCinema.Active || RoarCinema.Active)
            { barBg.enabled = false; barFill.enabled = false; barAcid.enabled = false; UltBar.Hide(ultBar); return; }
            Transform cam = c.transform;
            float bw = 6f * S, bh = 0.35f * S;
            float fr = hp / maxHp;
            Vector3 top = pos + Vector3.up * (17.785f * S);
            PutBar(barBg, cam, top, bw * 1.05f, bh * 1.5f, 1f, Pal.A(Pal.Ink, 0.65f));
            // White while hurtT runs, gold while healT runs, otherwise red shading to green with
            // health.
            PutBar(barFill, cam, top, bw, bh, fr,
                hurtT > 0f ? Color.white
                : healT > 0f ? new Color(1f, 0.85f, 0.4f)
                : Color.Lerp(new Color(0.85f, 0.25f, 0.12f), new Color(0.3f, 0.75f, 0.25f), fr));
            // the head's acid, under the health bar
            PutBar(barAcid, cam, top - cam.up * (bh * 1.1f), bw, bh * 0.35f, headGone ? 0f : headAcid, Pal.A(BiPal.Acid, 0.95f));
            // The ult bar sits below the acid bar.
            UltBar.Show(ref ultBar, root, u, cam, top - cam.up * (bh * 1.6f), bw, bh * 0.35f,
                Ultimate.HpNear(hp, maxHp), Ultimate.Gate(hp, maxHp, ultUsed) || Ultimate.Answer(u, hp, maxHp, ultUsed), ultUsed);
        }
        /// <summary>
        /// Index 0 gives 5.2, 1 gives 3.4, 2 gives 3.2, 3 to 6 give 1.8, and any higher index gives
        /// 1.5, all times S.
        /// </summary>
        float BoxRadius(int i) { return i == 0 ? 5.2f * S : i == 1 ? 3.4f * S : i == 2 ? 3.2f * S : (i < 7 ? 1.8f : 1.5f) * S; }
        #endregion
    }
}
