/*
 * Runs the Behemoth's ultimate as a single coroutine. It charges for 2.6 s while tethers, rock
 * shards and lit quills converge on him, and it checks every frame for a clash that can take over
 * and end the move early. After the charge it holds for 1.1 s, detonates, and rides the blast out
 * for 2 s before EndPulse. A PulseState object carries the owner, the ground point, the aura, the
 * detonation centre and the dome radius. The hold and ride-out steps, the delayed Vfx.After
 * callbacks and every per-target PulseHit read that same object.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FennoVio
{
    internal partial class Behemoth : MonoBehaviour, IKaiju
    {
        // ---------------------------------------------------------- NUCLEAR PULSE
        IEnumerator NuclearPulse()
        {
            ultUsed = true; pulseOn = true; spiralHue = 0f; rayCharge = 0f;
            // Twelve seconds of steadiness and invulnerability outlast the 2.6 + 1.1 + 2 = 5.7 s
            // that this method's own timers add up to.
            steadyUntil = Time.time + 12f; invulnUntil = Time.time + 12f;
            Combat.Steadfast(u, 12f);
            Ultimate.Ward(u, 12f);
            headBusy = true;
            heat = 0f;
            // The pose callback lets Ultimate drive his stance through PulseClashPose. The
            // returned handle is polled on every charge frame to see whether a clash has started.
            var clash = Ultimate.Begin(u, this, BePal.Ray, Color.white, "Nuclear Pulse",
                (pt, sp) => { PulseClashPose(pt, sp); });
            calls.Play(KaijuCue.GodzillaGrowl, headPos, 0.5f, 1f);
            var g0 = OnGround(pos);
            Thud(1.1f);

            // Pool of 48 tether slots. lt is each slot's progress from 0 to 1, and any slot at 1
            // or more is free.
            const int Q = 48;
            var lbz = new Vector3[Q]; var lc1 = new Vector3[Q]; var lsp = new int[Q];
            var lt = new float[Q]; var lsp2 = new float[Q];
            // Starting every slot at 2 marks the whole pool free before the first spawn.
            for (int i = 0; i < Q; i++) lt[i] = 2f;
            float t = 0f, spawnBank = 0f, boil = 0f, shardCD = 0f; int quills = 0;
            for (int i = 0; i < 12; i++) spWant[i] = 0f;
            ScreenFx.Frenzy(chest, 3.8f);
            ScreenFx.Wash(new Color(0.01f, 0.03f, 0.10f), 0.32f, 1.2f, 2.6f, 0.8f);
            var aura = VfxDome.Held(g0, 2f * S, BePal.Ray, BePal.RayCore, 1.5f, 0.95f, false);
            float pressT = 0f;
            while (t < 2.6f)
            {
                // A clash hands control to PulseClashed, which is stepped here frame by frame. The
                // pulse then stops without detonating and never reaches EndPulse.
                if (clash != null && clash.clash != null) { var held = PulseClashed(clash); while (held.MoveNext()) yield return null; yield break; }
                float dt = Time.deltaTime;
                t += dt; float bl = t / 2.6f;
                // He rears and holds the pose
                float ease = Fx.SS(0f, 0.2f, bl);
                // ease reaches 1 once bl hits 0.2 (0.52 s in). The small tremble grows with bl.
                crouch = 0.55f * ease + 0.05f * Mathf.Sin(t * 9f) * bl;
                pitchAdd = -9f * ease; roll = 0f; eyeWant = bl;
                for (int s = 0; s < 2; s++) { armAim[s] = chest + fwd * (1.6f * S) + right * ((s == 0 ? -1f : 1f) * S) - Vector3.up * (0.2f * S); armW[s] = ease; }
                headAim = chest + fwd * (7f * S) - Vector3.up * (1.2f * S);
                jawWant = 0.1f;
                // THE QUILLS: spikes erupt one after another up his spine,
                // tops glowing — a line of ignition running down him.
                int want = Mathf.Min(12, Mathf.FloorToInt(bl / 0.75f * 12f) + (bl > 0.05f ? 1 : 0));
                while (quills < want) LightQuill(quills++);
                // The quill count lit just above is min(12, floor(bl/0.75·12) + 1 once bl > 0.05).
                // For example, bl 0.5 gives 9, and all 12 are lit from bl ≈ 0.69.
                HideGlow(0.15f + 0.6f * bl, 1.5f);
                PlateCrackle(quills, bl * 0.6f, dt);
                // Charge tethers + the inward radiation
                spawnBank += dt * (18f + 40f * bl);
                // Spawn credit accrues at 18 tethers per second rising to 58. The fractional
                // remainder carries into the next frame.
                while (spawnBank >= 1f)
                {
                    int k = -1;
                    for (int i = 0; i < Q; i++) if (lt[i] >= 1f) { k = i; break; }
                    // When no slot is free, the credit is spent anyway, so a full pool drops
                    // spawns instead of queueing them.
                    if (k < 0) { spawnBank--; continue; }
                    spawnBank--;
                    Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f) * Vector3.forward;
                    Vector3 orig = pos + dir * (UnityEngine.Random.Range(14f, 30f) * S);
                    // Sixty percent of origins sit just above the ground and the rest hang 4 to 16
                    // S up. All lie 14 to 30 S out on a random bearing.
                    orig = UnityEngine.Random.value < 0.6f ? OnGround(orig) + Vector3.up * (0.2f * S)
                        : orig + Vector3.up * (UnityEngine.Random.Range(4f, 16f) * S);
                    lbz[k] = orig;
                    // -1 means the tether aims at the chest. With no quills lit it must use -1,
                    // because Range(0, 0) has no quill to pick.
                    lsp[k] = (UnityEngine.Random.value < 0.45f || quills == 0) ? -1 : UnityEngine.Random.Range(0, quills);
                    // The control point sits midway, raised 2 to 8 S and pushed sideways up to 6
                    // S, so each tether bows.
                    lc1[k] = Vector3.Lerp(orig, chest, 0.5f) + Vector3.up * (UnityEngine.Random.Range(2f, 8f) * S)
                        + Vector3.Cross(dir, Vector3.up) * (UnityEngine.Random.Range(-6f, 6f) * S);
                    // A speed of 0.9 to 1.5 gives a travel time of roughly 0.67 to 1.1 s.
                    lt[k] = 0f; lsp2[k] = UnityEngine.Random.Range(0.9f, 1.5f);
                }
                // The cap stops one long frame from releasing more than three extra spawns on the
                // next.
                spawnBank = Mathf.Min(spawnBank, 3f);
                for (int i = 0; i < Q; i++)
                {
                    if (lt[i] >= 1f) continue;
                    float prev = lt[i];
                    lt[i] = Mathf.Min(1f, lt[i] + dt * lsp2[i]);
                    float s = lt[i];
                    // The target is looked up every frame, so a tether follows the chest or spine
                    // tip as he moves.
                    Vector3 tgt = lsp[i] < 0 ? chest : spineTip[lsp[i]];
                    // The visible streak trails up to 0.16 behind the head. At s = 0.5 it runs
                    // from 0.34 through a midpoint at 0.42 to 0.5.
                    float sa = Mathf.Max(0f, s - 0.16f);
                    var p0 = Bez(lbz[i], lc1[i], tgt, sa);
                    var pm = Bez(lbz[i], lc1[i], tgt, (sa + s) * 0.5f);
                    var p1b = Bez(lbz[i], lc1[i], tgt, s);
                    float w = (0.08f + 0.1f * s) * S;
                    Glyphs.Line(p0, pm, w, Pal.A(BePal.Ray, 0.55f), 0f, true);
                    Glyphs.Line(pm, p1b, w * 0.7f, Pal.A(BePal.RayCore, 0.8f), 0f, true);
                    // The arrival star fires on only one frame, because a slot at 1 is skipped
                    // from then on.
                    if (s >= 1f) Glyphs.Star(tgt, 0.6f * S, Pal.A(BePal.RayCore, 0.8f), 0.06f);
                    // prev below 0.02 limits the dust to a slot's first frame or so after
                    // spawning.
                    if (prev < 0.02f && UnityEngine.Random.value < 0.4f) Fx3D.DustPuff(lbz[i], 0.5f * S);
                }
                // The ground under his feet boils up and flies at him
                shardCD -= dt;
                if (shardCD <= 0f)
                {
                    // The shard interval shrinks from 0.09 s to 0.03 s, roughly 11 to 33 shards a
                    // second.
                    shardCD = Mathf.Lerp(0.09f, 0.03f, bl);
                    var src = OnGround(pos + Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f) * Vector3.forward * (UnityEngine.Random.Range(7f, 22f) * S));
                    // Flattening keeps the aimed part horizontal. The upward lift is added
                    // separately in the velocity.
                    var toward = chest - src; toward.y = 0f;
                    Chunks.Emit(ChunkKind.Rock, src + Vector3.up * 0.2f,
                        toward.normalized * UnityEngine.Random.Range(9f, 22f) * S + Vector3.up * UnityEngine.Random.Range(6f, 14f) * S,
                        Vfx.Dust(src), new Color(0.95f, 0.28f, 0.27f), UnityEngine.Random.Range(0.2f, 0.6f) * S, 0.15f * S, 2.2f, -0.6f, 0.4f, float.NaN);
                }
                // The aura grows from 5 S to 10 S across the charge.
                if (aura != null) aura.Hold(g0, (5f + 5f * bl) * S, 0.35f + 0.45f * bl);
                // The boil at his feet
                boil -= dt;
                if (boil <= 0f)
                {
                    // The boil quickens from one burst every 0.12 s to one every 0.03 s.
                    boil = Mathf.Lerp(0.12f, 0.03f, bl);
                    var src = OnGround(pos + Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f) * Vector3.forward * (UnityEngine.Random.Range(6f, 20f) * S));
                    Chunks.Emit(ChunkKind.Rock, src + Vector3.up * 0.2f, Vector3.up * UnityEngine.Random.Range(4f, 10f) * S,
                        Vfx.Dust(src), new Color(0.28f, 0.26f, 0.25f), UnityEngine.Random.Range(0.4f, 1.1f) * S, 0.25f * S,
                        UnityEngine.Random.Range(2.5f, 4f), -0.5f, 0.9f, float.NaN);
                    if (UnityEngine.Random.value < 0.5f)
                        Anime.Bolt(src, src + Vector3.up * UnityEngine.Random.Range(2f, 5f) * S, 0.08f * S, Pal.A(BePal.Ray, 0.9f), BePal.RayCore, 0.6f * S, 0, 0.08f, 0);
                }
                // Probability dt·3 gives about three flares a second. Max(1, quills) makes the
                // index 0 while no quill is lit.
                if (UnityEngine.Random.value < dt * 3f)
                    Anime.Flare(spineTip[UnityEngine.Random.Range(0, Mathf.Max(1, quills))], BePal.Ray, (0.8f + bl) * S, 0.08f);
                // The glow across the back building, then the mouth.
                Glyphs.Glow(chest + fwd * (0.8f * S), 0.4f * S, (0.8f + 1.4f * bl) * S, Pal.A(BePal.RayCore, 0.25f + 0.35f * bl), 0f, true);
                pressT -= dt;
                if (pressT <= 0f)
                {
                    // The pressure ring repeats every 0.55 s falling to 0.2 s, and its radius
                    // closes from 20 S to 14 S.
                    pressT = Mathf.Lerp(0.55f, 0.2f, bl);
                    Glyphs.Ring(g0 + Vector3.up * 0.25f, Fx.Rot(Vector3.up, Vector3.forward), (20f - 6f * bl) * S, 4f * S,
                        0.5f, Pal.A(BePal.Ray, 0.18f + 0.2f * bl), true, 0.9f, 0.1f, 0);
                    ScreenFx.Shake(0.12f + 0.35f * bl, 0.15f);
                    Vfx.Light(chest, BePal.Ray, 16f * S, 1.5f + 3f * bl, 0.35f, 0f);
                }
                yield return null;
            }
            // Charges gone, mouth held full.
            while (quills < 12) LightQuill(quills++);
            // The clash window closes only after the charge ends, so a clash can no longer
            // interrupt from here on.
            Ultimate.End(clash);
            Combat.Steadfast(u, 7f);
            ScreenFx.Wash(new Color(0.01f, 0.03f, 0.10f), 0.42f, 0.01f, 1.1f, 0.35f);
            Roar(1f);
            // The hold and everything after the detonation run as steps of one shared state.
            var cl = new PulseState { owner = this, g0 = g0, aura = aura, s1 = S };
            // Run steps a move without entering what it yields, so the steps below are stepped here.
            IEnumerator hold = UOver(1.1f, (q, h) =>
            {
                // heat is set from q each step, so it climbs from 0.05 to 1 over the hold.
                heat = Mathf.Lerp(0.05f, 1f, q); // the fire in him running to the top of the gauge
                cl.Hold(q, h);
            });
            while (hold.MoveNext()) yield return null;
            // Singularity. Collapse into white, detonate, ride it out.
            if (aura != null) aura.Release(0.15f);
            // The blast centre is taken 60% of the way from hips to chest after the hold. It is
            // written into cl so every later callback uses the detonation point, not the
            // charge-time ground.
            var c0 = Vector3.Lerp(hips, chest, 0.6f); var g0b = OnGround(pos);
            cl.c0 = c0; cl.g0 = g0b;
            ScreenFx.Hitstop(0.22f, 0.02f);
            ScreenFx.Wash(BePal.RayCore, 0.5f, 0.01f, 0.1f, 0.9f);
            ScreenFx.Shake(2.2f, 1.2f);
            Sfx.Cue(KaijuCue.UltGodzillaPulse, c0, 1f);
            Sfx.Cue(KaijuCue.PowerBlast, c0, 0.45f);
            Sfx.Play(Sfx.Thump, g0b, 1f, 0.5f);
            Fx3D.Flash(c0, BePal.Ray, 260f * S, 12f, 1.4f);
            HideGlow(1.2f, 1.5f);
            ScreenFx.EndFrenzy();
            Anime.ImpactFrames(c0, BePal.Ray, 4, 0.1f);
            Anime.Flare(c0, BePal.Ray, 9f * S, 0.6f);
            Anime.BurstLines(c0, BePal.RayCore, 60f * S, 50, 0.35f);
            Anime.Embers(c0, BePal.Ray, 80, 6f * S);
            // Ten bolts spaced 36° apart, each jittered by up to 20°, strike the ground 20 to 40 S
            // away.
            for (int i = 0; i < 10; i++)
                Anime.Bolt(c0, OnGround(c0 + Quaternion.Euler(0f, i * 36f + UnityEngine.Random.value * 20f, 0f) * Vector3.forward * (UnityEngine.Random.Range(20f, 40f) * S)),
                    0.5f * S, Pal.A(BePal.Ray, 1f), BePal.RayCore, 3f * S, 2, 0.35f, 0);
            for (int i = 0; i < 6; i++)
                Glyphs.Ring(c0, UnityEngine.Random.rotation, 2.5f * S, 10f * S, 0.22f,
                    Pal.A(i % 2 == 0 ? BePal.RayCore : Color.white, 0.8f), true, 0.8f, 0.1f, 0);
            // Ninety streaks shoot outward from random body points.
            for (int i = 0; i < 90; i++)
            {
                var o = BodyPoint(out Vector3 outDir);
                Glyphs.Line(o, o + outDir * (UnityEngine.Random.Range(6f, 16f) * S), UnityEngine.Random.Range(0.12f, 0.35f) * S,
                    Pal.A(Color.Lerp(BePal.Ray, Color.white, UnityEngine.Random.value), 0.9f), 0.25f, true);
            }
            // The vertical column
            Glyphs.Line(c0, c0 + Vector3.up * (140f * S), 5f * S, Pal.A(BePal.Ray, 0.55f), 0.9f, true);
            Glyphs.Line(c0, c0 + Vector3.up * (140f * S), 1.8f * S, Pal.A(BePal.RayCore, 0.9f), 0.6f, true);
            // d1 is stored in cl because the shock, edge and hit callbacks all measure against the
            // dome radius.
            float d1 = DomeR; float lifeP = 1.25f; cl.d1 = d1;
            // Only this outer dome's handle is kept. The inner dome, at 55% radius and 60% life,
            // is fire-and-forget.
            var dome = VfxDome.Spawn(g0b, 3f * S, d1, lifeP, 0.55f, 0.9f, BePal.Ray, BePal.RayCore, 1f, 1.2f, 0.82f, false);
            VfxDome.Spawn(g0b, 3f * S, d1 * 0.55f, lifeP * 0.6f, 0.35f, 0.6f, BePal.RayCore, Color.white, 0.8f, 0f, 0.9f, false);
            // a shaken camera only just finds its feet when the wall goes by
            Vfx.After(0.12f, cl.ShockDome);
            // With no dome there is no edge callback, so the ring breaks nothing as it spreads.
            if (dome != null) dome.edge = cl.DomeEdge;
            // The condensation callback runs halfway through the dome's life.
            Vfx.After(lifeP * 0.5f, cl.Condensation);
            // An immediate crushing hit covers 35% of PulseR at the centre.
            KaijuWorld.Hit(g0b, PulseR * 0.35f, 220f, Vector3.down, Harm.Fire, Blow.Crush);
            KaijuWorld.Scar(g0b, DomeR * 0.7f, true);
            Fx3D.DustBlast(g0b, 10f * S * Titans.Smoke);
            VfxKit.Skirt(g0b, 6f * S, DomeR * 1.2f, Vfx.Dust(g0b), Vfx.N(70f, g0b, 16), Vector3.zero, 0f);
            // Twenty-four cracks spaced 15° apart, each jittered by up to 10°, are placed 6 to 22
            // S out.
            for (int i = 0; i < 24; i++)
                Fx.GroundCrack(OnGround(g0b + Quaternion.Euler(0f, i * 15f + UnityEngine.Random.value * 10f, 0f) * Vector3.forward * (UnityEngine.Random.Range(6f, 22f) * S)), Vector3.up,
                    UnityEngine.Random.Range(3f, 7f) * S, true, false, true);
            // After 0.4 s heat drops to 0.35.
            Vfx.After(0.4f, () => { heat = 0.35f; }); // the fire goes out when it does
            // When the dome's life ends, dust rises along its rim.
            Vfx.After(lifeP, cl.RimDust);
            // "at first just getting up": outside the pulse when it was thrown,
            // then pushed clear of the dome's edge. Actual damage rides the ring.
            var hits = Ultimate.Around(u, c0, PulseR);
            // Each target's PulseHit is scheduled for when the dome reaches it. A titan is
            // measured from its girth edge, so a large body is struck sooner.
            for (int i = 0; i < hits.Count; i++)
            {
                var o = hits[i];
                var away = FlatDir(Ultimate.Mid(o) - c0);
                // A target standing on the centre gets his facing as its push direction instead of
                // a zero vector.
                if (away.sqrMagnitude < 1e-4f) away = fwd;
                bool titan = Titan(o);
                var hit = new PulseHit { o = o, titan = titan, away = away, pulse = cl };
                // Max(0, …) clamps to zero when the girth exceeds the flat distance, and Reach
                // turns that distance into a delay.
                Vfx.After(VfxDome.Reach(Mathf.Max(0f, Flat(Ultimate.Mid(o), c0) - (titan ? KaijuOps.Girth(o) : 0f)), 3f * S, d1, lifeP), hit.Apply);
            }
            // He rides it out: the pose eases back while the heat steams off him.
            IEnumerator fade = UOver(2f, cl.RideOut);
            while (fade.MoveNext()) yield return null;
            // EndPulse is reached only on the path without a clash.
            EndPulse();
        }
    }
}
