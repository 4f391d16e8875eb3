/*
 * Four coroutines for the boss's attacks on one target: raising new crystals, a grip-and-throw
 * tornado, a held electric zap, and a volley of lifted crystals sent at the foe. Each plays its
 * phases through Over(duration, callback). Helper objects (PlantHands, QuakeGrip, Hunter,
 * HuntMove, CrystalRing) carry state from one phase to the next. The gripped field marks the held
 * foe while an attack holds it. Crystals move from the crystals list to liftedCrystals and are
 * consumed there. Where Wins(t) decides the clash, winning harms the foe through ForceShare, and
 * losing costs him health through Lose and a stagger.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FennoVio
{
    internal partial class SpaceGodzilla : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        private System.Collections.IEnumerator Genesis(UnitRef t)
        {
            calls.Play(KaijuCue.SgodRoar, C, 3f);
            lastGenesis = Time.time;
            // Crystals needed to reach twelve, capped at 4 when fewer than three stand and at 3
            // otherwise. With 1 crystal, 11 clamps to 4. With 10 it gives 2. At twelve or more it
            // gives 0, and the roar and lastGenesis stamp still happen.
            int need = Mathf.Clamp(12 - crystals.Count, 0, crystals.Count < 3 ? 4 : 3);
            if (need <= 0) yield break;
            bool grounded = stance == Stance.Ground;
            // Grounded, his hands plant on the ground and strike it; aloft they rise and open.
            var plant = new PlantHands { owner = this, t = t, grounded = grounded, struck = false };
            yield return Over(grounded ? 1f : 0.8f, plant.Raise);

            // Without a live unit the crystals grow 20*S ahead of him instead of at the foe's
            // feet.
            Vector3 g = (t.unit != null ? Foot(t) : pos + fwd * 20f * S);
            Vector3 toT = Flat(g - pos);
            bool struck = false;
            for (int i = 0; i < need; i++)
            {
                Vector3 p;
                // At most one crystal per cast can strike the foe. It needs a living giant within
                // 60*S flat distance, and each slot has a 40% chance.
                if (!struck && t.Giant && t.unit != null && !t.Dead && UnityEngine.Random.value < 0.4f && Hydra.Flat(g, pos) < 60f * S)
                {
                    // Perpendicular to the line toward the foe, on a random side, so the spike
                    // rises just beside its girth and knocks it back along -off.
                    Vector3 off = Vector3.Cross(Vector3.up, toT) * (UnityEngine.Random.value < 0.5f ? 1f : -1f);
                    p = g + off * (KaijuOps.Girth(t) + 1.2f * S);
                    // If the spot can't be placed, this slot falls through to an ordinary PickSpot
                    // crystal.
                    if (Placeable(p, true))
                    {
                        struck = true;
                        Spawn(p, UnityEngine.Random.Range(7f, 9f) * S, -off, 20f);
                        ForceShare(t, 0.06f);
                        KaijuOps.Reel(t, -off);
                        Fx.Star(Aim(t), 5f * S, SgPal.Crystal, 0.2f);
                        ScreenFx.Shake(0.8f, 0.25f);
                        // The striking crystal skips the 0.12 s wait that ordinary crystals take.
                        continue;
                    }
                }
                // A failed PickSpot leaves the slot empty with no retry, so fewer than need
                // crystals can appear.
                if (PickSpot(g, toT, i, out p))
                {
                    Spawn(p, UnityEngine.Random.Range(5.5f, 8.5f) * S, Vector3.zero, 0f);
                    yield return Wait(0.12f);
                }
            }
            yield return Over(0.35f, plant.Release);
        }

        private System.Collections.IEnumerator GravityTornado(UnitRef t)
        {
            calls.Play(KaijuCue.SgodTk, C, 1f);
            lastTornado = Time.time;
            // The grip point is taken before the grip phase. The tornado centre is read again from
            // the foe's feet afterwards.
            Vector3 at = Foot(t);
            // He grips the ground under the foe; rocks shake loose round it.
            var quake = new QuakeGrip { owner = this, t = t, at = at };
            yield return Over(0.6f, quake.Grip);
            // Take may refuse the foe. The attack then stops before gripped is ever set.
            if (t.unit == null || t.Dead || !KaijuOps.Take(t))
            {
                yield break;
            }
            gripped = t;
            // The tornado: the foe is lifted and spun up on a rising column of debris.
            var hunt = new Hunter { sg = this, t = t, c0 = OnGround(Foot(t)), girth = KaijuOps.Girth(t), spin = 0f };
            // The quake helper gets the same centre and girth, so its later callbacks match the
            // column.
            quake.c0 = hunt.c0; quake.girth = hunt.girth;
            Vector3 c0 = hunt.c0;
            float girth = hunt.girth;
            yield return Over(2.2f, hunt.Stage);
            // Losing the foe mid-lift clears the grip and skips the throw and Wind.
            if (t.unit == null || t.Dead) { gripped = null; yield break; }

            Vector3 from = Aim(t);
            if (Wins(t))
            {
                UnitRef other = null;
                float best = 70f * S;
                // Finds the nearest other living giant within 70*S of the column centre to throw
                // the foe into.
                for (int i = 0; i < foes.Count; i++)
                {
                    UnitRef f = foes[i];
                    if ((object)f == (object)t || !f.Giant || f.unit == null || f.Dead) continue;
                    float d = Hydra.Flat(Foot(f), c0);
                    if (d < best) { best = d; other = f; }
                }
                // kind 0 throws into that giant. Otherwise Random.Range(1, 3) on ints gives 1 or
                // 2.
                int kind = other != null ? 0 : UnityEngine.Random.Range(1, 3);
                // kind 1 slams back down at the centre. kind 2 flings 30*S further out along his
                // line from himself, one girth above ground.
                Vector3 dest = other != null ? Aim(other) : kind == 1 ? c0 : (OnGround(c0 + Flat(c0 - pos) * 30f * S) + Vector3.up * girth);
                var throwTo = new HuntMove { hunt = hunt, kind = kind, other = other, dest = dest, from = from };
                yield return Over(kind == 1 ? 0.25f : 0.5f, throwTo.Travel);
                // Travel may move the destination, so the impact uses its final value.
                dest = throwTo.dest;
                gripped = null;
                // Released with speed 20 along the line from the lift point to the destination.
                KaijuOps.Let(t, (dest - from).normalized * 20f, true);
                ForceShare(t, 0.15f);
                Vector3 impact = OnGround(dest);
                if (kind == 0 && other != null && other.unit != null)
                {
                    ForceShare(other, 0.07f);
                    KaijuOps.Floor(other, Flat(Foot(other) - c0), 12f);
                    Fx.Star(dest, 8f * S, Color.white, 0.2f);
                }
                // Impact radius and blast scale with the thrown foe's girth.
                KaijuWorld.Hit(impact, 2.4f * girth, 44f, Vector3.down, Harm.Blunt, Blow.Crush);
                Fx.Blast(impact, 6f * girth, 26f);
                ScreenFx.Shake(1.4f, 0.4f);
                ScreenFx.Hitstop(0.1f, 0.05f);
            }
            else
            {
                gripped = null;
                // On a lost clash the foe only drops with a small downward push.
                KaijuOps.Let(t, Vector3.down * 6f, false);
                Fx.Ring(from, UnityEngine.Random.rotation, 1f * S, 14f * S, 0.35f, Pal.A(SgPal.Magenta, 0.7f), true);
                // He pays 5% of maxHp scaled by Through(true). A second equal loss follows 0.5 s
                // later only if the foe still lives and he isn't dying.
                Lose(0.05f * maxHp * Through(true), from, t);
                Glyphs.Line(from, C, 0.6f * S, Pal.A(SgPal.Magenta, 0.7f));
                yield return Wait(0.5f);
                if (t.unit != null && !t.Dead && !dying)
                {
                    Lose(0.05f * maxHp * Through(true), Aim(t), t);
                    Fx.Clash(C, Flat(C - Aim(t)), true);
                    StaggerBy(Flat(pos - Foot(t)));
                }
            }
            yield return Over(0.3f, hunt.Wind);
        }

        private System.Collections.IEnumerator GripZap(UnitRef t)
        {
            gripped = t;
            // Arm index shared by Hand, armAim and armW.
            int s = 1;
            float zapT = 0f;
            int zaps = 0;
            float girth = KaijuOps.Girth(t);
            // A zap: the current leaps from his hand into the held foe, a big one flaring wider.
            void Zap(bool big)
            {
                if (t.unit == null) return;
                Vector3 at = Aim(t) + UnityEngine.Random.insideUnitSphere * (girth * 0.5f);
                CoronaArc(Hand(s), at, UnityEngine.Random.insideUnitSphere * (2f * S), (big ? 0.4f : 0.25f) * S, 0.1f, 1f);
                Discharge(at, big ? 1.5f : 0.9f);
                KaijuOps.Cry(t, at, big ? 1f : 0.6f);
                if (big) ScreenFx.Shake(0.5f, 0.15f);
            }
            yield return Over(1.6f, (p, lat) =>
            {
                // He holds the foe in the one hand and pours the current into it.
                if (t.unit != null) { KaijuOps.Hold(t, Aim(t), 6f * Mathf.Sin(p * 40f), 0f); armAim[s] = Aim(t); armW[s] = 1f; }
                psyK = 1f; charge = p; mouthK = 0.5f * p;
                zapT -= Time.deltaTime;
                // Zaps allowed so far grow with progress: p 0.2 gives 1, p 0.5 gives 2, p 0.9
                // gives 3.
                int target = Mathf.Clamp(Mathf.CeilToInt(3f * p), 1, 3);
                if (zapT <= 0f)
                {
                    // zapT starts at 0, so this branch fires on the first frame. It resets to 3.6
                    // - 0.3 = 3.3.
                    zapT = 3.6f - s * 0.3f;
                    zaps++;
                    Zap(zaps >= 3 || UnityEngine.Random.value < 0.35f);
                }
                else if (zaps < target && UnityEngine.Random.value < Mathf.Lerp(0.1f, 0.6f, p) * Time.deltaTime)
                {
                    zaps++;
                    Zap(UnityEngine.Random.value < 0.35f);
                }
            });
            // Resets the mouth and arm weight that the hold kept driving.
            mouthK = 0f; armW[s] = 0f;
            EnergyShare(t, 0.045f);
            Vector3 d = Flat(Foot(t) - pos);
            // Throws the foe away from him along the flat line to its feet.
            KaijuOps.Let(t, d * 10f, true);
            gripped = null;
            ScreenFx.Hitstop(0.08f, 0.06f);
        }

        private System.Collections.IEnumerator HomingGhost(UnitRef t)
        {
            lastGhost = Time.time;
            // Works on a copy, so sorting doesn't reorder the boss's own crystal list.
            var ring = new CrystalRing { owner = this, t = t, tf = Foot(t), pick = new List<SpaceCrystal>(crystals) };
            List<SpaceCrystal> pick = ring.pick;
            Vector3 tf = ring.tf;
            // Near crystals in front of him come first.
            pick.Sort(ring.ByReach);
            // Uses at most four crystals. With none, it stops after stamping lastGhost.
            int n = Mathf.Min(4, pick.Count);
            ring.n = n;
            if (n == 0) yield break;
            for (int i = 0; i < n; i++) { pick[i].Lift(); liftedCrystals.Add(pick[i]); crystals.Remove(pick[i]); }
            Vector3[] from = new Vector3[n];
            for (int i = 0; i < n; i++) from[i] = pick[i].Mid;
            ring.from = from;
            // The crystals are drawn up into a turning ring over his head.
            yield return Over(1.1f, ring.Gather);
            // If the foe is gone, lifted crystals are released rather than left hanging.
            if (t.unit == null || t.Dead) { ReleaseLifted(); yield break; }
            bool won = Wins(t);
            float girth = KaijuOps.Girth(t);
            int bangs = 0;
            for (int i = 0; i < n; i++)
            {
                SpaceCrystal c = pick[i];
                if (c == null || c.broken) continue;
                Vector3 fm = c.Mid;
                // The curve bows 10 sideways, alternating side by index, and 6 upward, scaled by
                // S.
                Vector3 arc = (Vector3.Cross(Vector3.up, Flat(Aim(t) - fm)) * (i % 2 == 0 ? 1f : -1f) * 10f + Vector3.up * 6f) * S;
                float u = 0f;
                bool burst = false;
                // Each crystal flies for 0.55 s toward a jittered aim point. It stops early if the
                // target unit disappears.
                while (u < 0.55f && t.unit != null)
                {
                    u += Time.deltaTime;
                    float k = u / 0.55f;
                    Vector3 tgt = Aim(t) + UnityEngine.Random.insideUnitSphere * 0.3f * girth;
                    // On a lost clash each crystal bursts at 75% of its flight without reaching
                    // the foe.
                    if (!won && k > 0.75f)
                    {
                        burst = true;
                        break;
                    }
                    Vector3 q = Bez(fm, (fm + tgt) * 0.5f + arc, tgt, k);
                    // A point slightly further along gives the heading. The tiny up term keeps the
                    // look vector from being zero.
                    Vector3 q2 = Bez(fm, (fm + tgt) * 0.5f + arc, tgt, Mathf.Min(1f, k + 0.05f));
                    c.PlaceAt(q, Quaternion.LookRotation(q2 - q + Vector3.up * 0.001f) * Quaternion.Euler(90f, 0f, 0f));
                    Glyphs.Line(q, q - (q2 - q).normalized * 6f * S, 0.8f * S, Pal.A(SgPal.Psy, 0.35f), 0.12f);
                    headLook = tgt;
                    yield return null;
                }
                // Every crystal that flew is consumed, hit or burst, and leaves liftedCrystals.
                liftedCrystals.Remove(c);
                Vector3 cm = c.Mid;
                c.Consume();
                ShardBurst(cm, 1.5f, (cm - C).normalized);
                if (burst)
                {
                    Fx.Clash(cm, Flat(cm - C), true);
                    continue;
                }
                bangs++;
                ScreenFx.Hitstop(0.05f, 0.06f);
                ScreenFx.Shake(0.7f, 0.2f);
            }
            ReleaseLifted();
            if (t.unit != null && !t.Dead)
            {
                if (won && bangs > 0)
                {
                    // Force scales with the share of crystals that landed. For example, 3 of 4
                    // gives 0.16*TeleK*0.75.
                    ForceShare(t, 0.16f * TeleK * bangs / Mathf.Max(1, n));
                    KaijuOps.Floor(t, Flat(Foot(t) - pos), 10f);
                }
                else if (!won)
                {
                    // A lost clash costs him 8% of maxHp, scaled by Through(true).
                    Lose(0.08f * maxHp * Through(true), Aim(t), t);
                    for (int burst = 0; burst < 6; burst++)
                        Chunks.Emit(ChunkKind.Spark, Aim(t), (C - Aim(t)).normalized * 26f + UnityEngine.Random.insideUnitSphere * 6f, SgPal.Crystal, SgPal.Psy, 0.14f * S, 0.03f, 1f, 2f, 0.1f, groundY);
                    StaggerBy(Flat(pos - Foot(t)));
                }
            }
            yield return Over(0.3f, ring.Release);
        }
    }
}
