/*
 * Runs the hydra's lightning ultimate as one coroutine in four stages: a 2.1-second charge, a
 * single strike, 1.8 seconds of raining bolts, and a 1.4-second wind-down. If the cast is
 * contested during the charge, it hands off to CrownClashed instead. Every frame, each stage
 * writes the shared pose fields (pitchAdd, wingAct, wingSweep and each head's busy, aim, look and
 * jawWant) and drives the storm, aura and screen effects. Both the finished and the contested
 * paths end in EndCrown, which hands the body and heads back. The rest of the code holds small
 * helpers: ghost copies of the body's meshes, wing and neck point pickers, and the per-tick
 * head-bite chooser whose delay is scaled by HeadCommit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace FennoVio
{
    // A three-headed flying kaiju; its ultimate charges the sky and calls a
    // lightning storm down around its body.
    internal partial class Hydra : MonoBehaviour, IKaiju
    {
        // ---- the thunder, in the air ----

        // A vortex above the body: a dark column, debris spiralling in its
        // skirt, bolts inside it — and, once it has properly stormed, strokes
        // reaching down to the chest.
        private void Vortex(float q, float dt)
        {
            // The vortex centre sits 42*S above the ground under the body at q = 0 and sinks to
            // 34*S at q = 1.
            Vector3 c = OnGround(pos) + Vector3.up * ((42f - 8f * q) * S);
            // This is a per-frame chance, so it gives about 10 debris puffs a second at q = 0 and
            // about 30 at q = 1, as long as dt stays small.
            if (UnityEngine.Random.value < dt * (10f + 20f * q))
            {
                // The spawn angle sweeps with time at 60 to 220 degrees per second, and a random
                // offset spreads the puffs all round the column.
                float a = Time.time * (60f + 160f * q) + UnityEngine.Random.value * 360f;
                // The skirt tightens from a radius of 34*S to 12*S as q rises, with up to 20%
                // jitter either way.
                float rr = Mathf.Lerp(34f, 12f, q) * S * UnityEngine.Random.Range(0.8f, 1.2f);
                Vector3 dd = Quaternion.Euler(0f, a, 0f) * Vector3.forward;
                Vector3 p = c + dd * rr;
                // swirled round, with a pull inward that grows with the storm
                Vector3 v = (Vector3.Cross(Vector3.up, dd) * (14f * S) - dd * (6f * S * q));
                Fx3D.Puff(p, v, 8f * S, 14f * S, 2.5f, new Color(0.18f, 0.17f, 0.2f, 0.65f), new Color(0.1f, 0.1f, 0.13f, 0f), false);
            }
            // the lightning inside it
            if (UnityEngine.Random.value < dt * (3f + 10f * q))
            {
                // Each inner bolt joins two independent random points within 20*S of the centre.
                Vector3 pk = c + UnityEngine.Random.insideUnitSphere * (20f * S);
                Vector3 pk2 = c + UnityEngine.Random.insideUnitSphere * (20f * S);
                Anime.Bolt(pk, pk2, 0.25f * S, Pal.A(Gold, 0.9f), PaleGold, 3f * S, 2, 0.12f, 0);
                Vfx.Light(pk, Gold, 40f * S, 3f, 0.1f, 0f);
            }
            // These strokes start only once q passes 0.6, at about 2.5 a second, and run from near
            // the core down to the chest.
            if (q > 0.6f && UnityEngine.Random.value < dt * 2.5f)
            {
                Vector3 pk = c + UnityEngine.Random.insideUnitSphere * (8f * S);
                Anime.Bolt(pk, chest, 0.3f * S, Pal.A(Gold, 0.95f), PaleGold, 3f * S, 1, 0.12f, 0);
            }
        }

        /// <summary>
        /// Picks a random point on the shoulder-to-wrist edge, then pulls it up to 80% of the way
        /// toward the trailing point, so the result lies across the wing's surface; side must be 0
        /// or 1.
        /// </summary>
        private Vector3 WingPoint(int side) { return Vector3.Lerp(Vector3.Lerp(gWingSh[side], gWingWr[side], UnityEngine.Random.value), gWingTrail[side], UnityEngine.Random.value * 0.8f); }

        // A random point on the body for a bolt to start from: a wing, a
        // living neck, or near the chest.
        private Vector3 CrownPoint()
        {
            // The roll splits 50% wing, 30% neck and 20% chest. A dead neck falls through to the
            // chest, so the chest gets more than 20% once heads are lost.
            float q = UnityEngine.Random.value;
            if (q < 0.5f) return WingPoint(UnityEngine.Random.Range(0, 2));
            if (q < 0.8f)
            {
                HyHead H = heads[UnityEngine.Random.Range(0, 3)];
                if (H.alive) return Vector3.Lerp(H.basePos, H.pos, UnityEngine.Random.value);
            }
            return chest + UnityEngine.Random.insideUnitSphere * (1.8f * S);
        }

        // THUNDER CROWN: a charge with the heads raised, then bolts out of the
        // sky around the body, and what stands near is struck and thrown.
        private IEnumerator ThunderCrown()
        {
            // beamsLocked stays set until EndCrown clears it, on both the finished and the
            // contested paths.
            ultUsed = true; beamsLocked = true;
            // A flying hydra is told to descend (altWant 0 at rate 3) and stands up as a biped, as
            // a quadruped does on the next line.
            if (stance == Stance.Fly) { altWant = 0f; altRate = 3f; stance = Stance.Biped; }
            if (stance == Stance.Quad) stance = Stance.Biped;
            // The ten seconds are a ceiling; EndCrown cuts the protection down to 0.3 seconds
            // after the ultimate ends.
            invulnUntil = Time.time + 10f;
            // A recent siphon tints the charge glows, and those glows blend from that colour
            // toward Gold as the charge fills.
            Color col = Time.time - siphonedAt < SiphonHolds ? siphoned : Gold;
            UltCast cast = Ultimate.Begin(u, this, Gold, PaleGold, "Thunder Crown", CrownClashPose);
            // The sky storm lasts only while this lambda holds, so it lapses on its own if the
            // hydra dies or is destroyed.
            storm = StormSky.For(root, () => this != null && !dead && !dying);
            Roar(1f);
            // one head rises at a time, in a shuffled order
            int[] order = { 1, 0, 2 }; if (UnityEngine.Random.value < 0.5f) { order[1] = 2; order[2] = 0; }
            // Each head's delay is its place in the order times 0.22. For example, order 1,2,0
            // gives delay[1] = 0, delay[2] = 0.22 and delay[0] = 0.44.
            float[] delay = new float[3]; for (int k = 0; k < 3; k++) delay[order[k]] = k * 0.22f;
            // crawl, strikeT and lev are countdown timers. strikeT starts at 0.5, but ground
            // strikes are also gated until tu passes 0.3.
            float tt = 0f, crawl = 0f, strikeT = 0.5f, lev = 0f;
            ScreenFx.Frenzy(chest, 3.1f);
            VfxDome aura = VfxDome.Held(OnGround(pos), 2f * S, Gold, PaleGold, 3f, 1f, false);
            IEnumerator e;
            while (tt < 2.1f)
            {
                // The clash is checked every frame of the charge. Once one exists, CrownClashed
                // runs to its end, this coroutine stops, and the strike never happens.
                if (cast.clash != null)
                {
                    e = CrownClashed(cast);
                    while (e.MoveNext()) { yield return null; }
                    yield break;
                }
            float dt = Time.deltaTime; tt += dt;
                // tu runs from 0 to 1 over the charge. l is Fx.SS of tu between 0 and 0.45, so the
                // body pose settles within the first part of the charge.
                float tu = tt / 2.1f, l = Fx.SS(0f, 0.45f, tu);
                pitchAdd = -14f * l; crouch = 0.4f * (1f - l); wingAct = l; wingSweep = 0.55f * l;
                for (int i = 0; i < 3; i += 1)
                {
                    HyHead H = heads[i];
                    // Heads that are dead or running their own solo attack are left alone.
                    if (H.alive == false || H.solo) { continue; }
                    // Each head's raise runs over 0.7 seconds, starting at its own delay.
                    float s = Fx.SS(delay[i], delay[i] + 0.7f, tt);
                    H.busy = true;
                    // The aim climbs from 3*S to 9*S above the neck base, and (i - 1) fans the
                    // heads out: head 0 to the left, head 1 centred, head 2 to the right.
                    H.aim = H.basePos + Vector3.up * ((3f + 6f * s) * S) + right * ((i - 1) * (2f + 2f * s) * S) - fwd * (3f * S * s);
                    H.look = H.aim + Vector3.up * (8f * S) - fwd * (4f * S * s) + right * ((i - 1) * 3f * S);
                    H.jawWant = 0.3f + 0.5f * s;
                    NeckGlow(i, Color.Lerp(col, Gold, tu) * (0.5f + 1.2f * tu), 1f);
                    // Mouth forks appear only once a head is more than 95% raised.
                    if (s > 0.95f && UnityEngine.Random.value < dt * 3f) Fork(Mouth(H), Mouth(H) + UnityEngine.Random.onUnitSphere * (2.5f * S), 0.05f * S);
                }
                BodyGlow(Color.Lerp(col, Gold, Fx.SS(0.2f, 0.8f, tu)) * (0.4f + 1.4f * tu), 1.5f);
                crawl -= dt;
                // A while loop is used so that a long frame still emits every arc that fell due.
                // The interval shrinks from 0.09 to 0.02 seconds, or about 11 to 50 arcs a second.
                while (crawl <= 0f)
                {
                    crawl += Mathf.Lerp(0.09f, 0.02f, tu);
                    Vector3 from = CrownPoint();
                    Vector3 to = from + UnityEngine.Random.onUnitSphere * (UnityEngine.Random.Range(1.5f, 4f) * S);
                    Anime.Bolt(from, to, (0.05f + 0.06f * tu) * S, Pal.A(Amber, 0.9f), PaleGold, 0.6f * S, 1, 0.08f, 0);
                }
                strikeT -= dt;
                // Ground strikes begin after 30% of the charge (0.63 seconds) and then repeat
                // every 0.35 seconds, tightening to 0.1.
                if (strikeT <= 0f && tu > 0.3f)
                {
                    strikeT = Mathf.Lerp(0.35f, 0.1f, tu);
                    Vector3 from = WingPoint(UnityEngine.Random.Range(0, 2));
                    // Strike points land on a random bearing 6*S to 20*S from the body, snapped to
                    // the ground.
                    Vector3 to = OnGround(pos + Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f) * Vector3.forward * (UnityEngine.Random.Range(6f, 20f) * S));
                    Anime.Bolt(from, to, 0.18f * S, Pal.A(Gold, 0.95f), PaleGold, 1.6f * S, 2, 0.12f, 0);
                    Fx.Star(to, 1.8f * S, Gold, 0.08f);
                    Fx.GroundCrack(to, Vector3.up, 1.5f * S, true, true, false);
                    Fx3D.Sparks(to, Vector3.up, 8, 8f, PaleGold, Amber, 0.05f);
                    Vfx.Light(to, Gold, 12f * S, 3f, 0.12f, 0f);
                }
                ScreenFx.Shake(0.15f + 0.4f * tu, 0.1f);
                Vfx.Light(chest, Gold, 30f * S, 1.5f + 3f * tu, 0f, 0f);
                // Storm intensity builds from 0.45 to 0.95 over the charge.
                if (storm != null) storm.Surge(0.45f + 0.5f * tu);
                Vortex(tu, dt);
                // The aura's radius grows from 6*S to 12*S, with a fast wobble of ±0.5*S on top.
                if (aura != null) aura.Hold(OnGround(pos), (6f + 6f * tu) * S + Mathf.Sin(Time.time * 25f) * 0.5f * S, 0.3f + 0.5f * tu);
                lev -= dt;
                if (lev <= 0f)
                {
                    // Loose rocks lift from the ground 6*S to 22*S away, at intervals that fall
                    // from 0.1 to 0.03 seconds.
                    lev = Mathf.Lerp(0.1f, 0.03f, tu);
                    Vector3 spot = OnGround(pos + Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f) * Vector3.forward * (UnityEngine.Random.Range(6f, 22f) * S));
                    Chunks.Emit(ChunkKind.Rock, spot + Vector3.up * 0.3f, Vector3.up * UnityEngine.Random.Range(1f, 3f) * S, Vfx.Dust(spot), new Color(0.28f, 0.26f, 0.25f), UnityEngine.Random.Range(0.3f, 1.1f) * S, 0.25f * S, UnityEngine.Random.Range(2.5f, 4f), -0.5f, 0.9f, float.NaN);
                }
                for (int i = 0; i < 3; i += 1)
                {
                    if (heads[i].alive && UnityEngine.Random.value < dt * 2.5f) Anime.Flare(Mouth(heads[i]), Gold, (0.8f + 1.2f * tu) * S, 0.07f);
                }
                yield return null;
            }
            // Reached only when no clash cut the charge short. Steadfast lasts until EndCrown
            // calls Unsteadfast.
            Ultimate.End(cast);
            Combat.Steadfast(u, 5f);
            {
            // THE STRIKE
            Vector3 g = chest;
            // The strike happens once, centred on the chest position captured in g.
            ScreenFx.Hitstop(0.12f, 0.04f); ScreenFx.Wash(Gold, 0.3f, 0.01f, 0.12f, 0.6f);
            ScreenFx.Shake(1.5f, 0.6f); Sfx.Cue(KaijuCue.PowerBlast, g, 0.5f);
            Sfx.Cue(KaijuCue.UltGhidorah, g, 1f);
            Fx3D.Flash(g, Gold, 180f * S, 9f, 0.9f);
            if (storm != null) { storm.Surge(1f); storm.Flash(1f); }
            if (aura != null) { aura.Hold(OnGround(pos), CrownR * 1.2f, 1.3f); aura.Release(0.6f); }
            ScreenFx.EndFrenzy();
            Anime.ImpactFrames(g, Gold, 4, 0.1f); Anime.Flare(g, Gold, 10f * S, 0.6f);
            Anime.BurstLines(g, PaleGold, 60f * S, 50, 0.35f);
            Anime.Embers(g, Gold, 80, 6f * S);
            // Nine bolts step 40 degrees apart, plus up to 30 degrees of jitter, which covers the
            // full circle (9 × 40 = 360).
            for (int k = 0; k < 9; k += 1)
            {
                // Range(8, CrownR / S) * S places each impact between 8*S and CrownR from the
                // body.
                Vector3 imp = OnGround(pos + Quaternion.Euler(0f, k * 40f + UnityEngine.Random.value * 30f, 0f) * Vector3.forward * (UnityEngine.Random.Range(8f, CrownR / S) * S));
                // Each stroke falls from about 70*S overhead, and two bolts are laid over each
                // other: a thick gold one and a thin white-cored one.
                Vector3 top = imp + Vector3.up * (70f * S) + UnityEngine.Random.insideUnitSphere * (10f * S);
                Anime.Bolt(top, imp, 0.7f * S, Pal.A(Gold, 1f), PaleGold, 5f * S, 3, 0.3f, 0);
                Anime.Bolt(top, imp, 0.25f * S, Pal.A(PaleGold, 1f), Color.white, 3f * S, 1, 0.18f, 0);
                Fx.Star(imp, 5f * S, PaleGold, 0.15f);
                Fx.GroundCrack(imp, Vector3.up, 4f * S, true, true, false);
                Fx3D.DustPuff(imp + Vector3.up * 0.3f, 3f * S);
                Fx3D.Sparks(imp, Vector3.up, 14, 12f, PaleGold, Amber, 0.06f);
                // Each impact hits the world in a 3*S radius with the value 40, driven downward.
                KaijuWorld.Hit(imp, 3f * S, 40f, Vector3.down, Harm.Fire, Blow.Crush);
                KaijuWorld.Scar(imp, 3f * S, true);
            }
            Glyphs.Line(g, g + Vector3.up * (90f * S), 3.5f * S, Pal.A(Gold, 0.7f), 0.5f, true);
            Glyphs.Ring(OnGround(pos) + Vector3.up * S, Fx.Rot(Vector3.up, Vector3.forward), 4f * S, CrownR * 1.3f, 0.6f, Pal.A(Gold, 0.7f), true, 0.88f, 0.2f, 1);

            VfxKit.Skirt(OnGround(pos), 4f * S, CrownR, Vfx.Dust(pos), Vfx.N(40f, pos, 10), Vector3.zero, 0f);

            // The victim list is gathered once here, so units that arrive later in the bolt phase
            // are never struck.
            List<UnitRef> hit = Ultimate.Around(u, g, CrownR);
            // wings open, the three heads raised wide, while bolts rain out of
            // the body and down out of the sky around it.
            float arcT = 0f, dur = 1.8f; bool struck = false;
            // thrown records which heads have already fired their one mouth bolt.
            bool[] thrown = new bool[3];
            tt = 0f;
            while (tt < dur) { float dt = Time.deltaTime; tt += dt; float pu = tt / dur; wingAct = 1f; wingSweep = 0.6f; pitchAdd = -14f;
                for (int i = 0; i < 3; i += 1)
                {
                    HyHead H = heads[i];
                    if (H.alive == false || H.solo) { continue; }
                    // The heads snap up faster here: each ramps over 0.15 seconds from 0.35 times
                    // its charge delay. A delay of 0.44 starts at 0.154 and is full at 0.304.
                    float s = Fx.SS(delay[i] * 0.35f, delay[i] * 0.35f + 0.15f, tt);
                    H.busy = true;
                    H.aim = H.basePos + Vector3.up * ((9f + 2f * s) * S) + right * ((i - 1) * (4f + 1f * s) * S) - fwd * (3f * S * (1f - s));
                    H.look = H.aim + Vector3.up * (10f * S) + right * ((i - 1) * 4f * S) + fwd * (3f * S * s);
                    H.jawWant = 1f;
                    NeckGlow(i, Gold * (1.6f - 0.8f * pu), 1f);
                    // s above 0.6 fires the head's single upward mouth bolt, angled outward to
                    // that head's side.
                    if (thrown[i] == false && s > 0.6f)
                    {
                        thrown[i] = true;
                        Vector3 mo = Mouth(H);
                        Anime.Bolt(mo, mo + (Vector3.up * 2f + right * (i - 1)).normalized * (30f * S), 0.4f * S, Pal.A(Gold, 0.95f), PaleGold, 2.5f * S, 3, 0.2f, 0);
                        Fx.Star(mo, 3f * S, PaleGold, 0.1f);
                        ScreenFx.Shake(0.6f, 0.15f);
                    }
                }
                BodyGlow(Gold * (1.8f - 0.9f * pu), 2.5f);
                arcT -= dt;
                while (arcT <= 0f)
                {
                    // Arcs are densest at first (0.015 seconds apart) and thin to 0.06 seconds
                    // apart by the end.
                    arcT += Mathf.Lerp(0.015f, 0.06f, pu);
                    Vector3 from = CrownPoint();
                    // The outward direction from the chest keeps only a small upward part, so the
                    // arcs spread out sideways rather than straight up or down.
                    Vector3 dir = from - chest; dir.y = Mathf.Abs(dir.y) * 0.3f;
                    // This guards the point-at-chest case, where normalizing a near-zero vector
                    // would give no direction.
                    dir = dir.sqrMagnitude > 0.001f ? dir.normalized : UnityEngine.Random.onUnitSphere;
                    Vector3 wob = (dir + UnityEngine.Random.insideUnitSphere * 0.5f + Vector3.down * 0.25f).normalized;
                    Vector3 to = from + wob * (UnityEngine.Random.Range(18f, 40f) * S);
                    // When units were caught, about 45% of arcs try to end on one of them; all
                    // other arcs end on the ground.
                    if (hit.Count > 0 && UnityEngine.Random.value < 0.45f)
                    {
                        UnitRef v = hit[UnityEngine.Random.Range(0, hit.Count)];
                        // Giants are hit anywhere within half their girth, smaller units within
                        // 0.5. If the picked unit is gone, the arc keeps its unsnapped end in the
                        // air.
                        if (v.unit != null && v.Dead == false) { to = Ultimate.Mid(v) + UnityEngine.Random.insideUnitSphere * (v.Giant ? KaijuOps.Girth(v) * 0.5f : 0.5f); }
                    }
                    else { to = OnGround(to); }
                    // Arc thickness thins from 0.52*S to 0.22*S over the phase.
                    float cf = (0.22f + 0.3f * (1f - pu)) * S;
                    Anime.Bolt(from, to, cf, Pal.A(UnityEngine.Random.value < 0.7f ? Gold : Amber, 0.95f), PaleGold, 2.2f * S, 3, 0.14f, 0);
                    if (UnityEngine.Random.value < 0.3f)
                    {
                        Vector3 gp = OnGround(to); Fx.Star(gp, 2f * S, Gold, 0.1f); Fx.GroundCrack(gp, Vector3.up, 2f * S, true, true, false); Fx3D.Sparks(gp, Vector3.up, 6, 8f, PaleGold, Amber, 0.05f);
                    }
                }
                // Damage lands once, 0.2 seconds into the bolt rain.
                if (struck == false && tt > 0.2f)
                {
                    struck = true;
                    Vector3 ctr = Vector3.zero; int cn = 0;
                    // One impact cue plays at the average position of all living non-giants.
                    for (int i = 0; i < hit.Count; i += 1) { if (hit[i].unit != null && !hit[i].Dead && !hit[i].Giant) { ctr += Ultimate.Mid(hit[i]); cn += 1; } }
                    if (cn > 0) Sfx.Cue(KaijuCue.GhidorahUltImpact, ctr / cn, 1f);
                    int gone = 0;
                    // Each giant gets its own cue, capped at three.
                    for (int i = 0; i < hit.Count && gone < 3; i += 1)
                    {
                        if (hit[i].unit != null && hit[i].Dead == false && hit[i].Giant) { Sfx.Cue(KaijuCue.GhidorahUltImpact, Ultimate.Mid(hit[i]), 0.9f); gone += 1; }
                    }
                    for (int i = 0; i < hit.Count; i += 1)
                    {
                        UnitRef w = hit[i];
                        if (w.unit == null || w.Dead) { continue; }
                        // The push direction is horizontal, away from the strike centre.
                        Vector3 away = Ultimate.Mid(w) - g; away.y = 0f;
                        if (w.Giant)
                        {
                            // a titan is shaken by bolts for a moment, then flung
                            Ultimate.Strike(this, u, w, 0f, Vector3.zero);
                            KaijuOps.Cry(w, Ultimate.Mid(w), 1f);
                            Afire.On(u, w, 7f, BlastKind.Electric, 0f, 0f);
                            // Six shudders, 0.08 seconds apart, run through the first 0.4 seconds.
                            // kk copies k because a for-loop variable is shared by all the
                            // closures and would read 6 in each.
                            for (int k = 0; k < 6; k += 1)
                            {
                                int kk = k;
                                Vfx.After(0.08f * k, () =>
                                {
                                    // The unit may be destroyed or killed during the delay, so
                                    // each pulse checks again.
                                    if (w.unit == null || w.Dead) { return; }
                                    Vector3 c = Ultimate.Mid(w); float girth = KaijuOps.Girth(w);
                                    // Reels happen only on the even pulses, sideways across the
                                    // push direction: pulse 0 goes one way, pulse 2 the other, and
                                    // pulse 4 back again.
                                    if (kk % 2 == 0) KaijuOps.Reel(w, (kk % 4 == 0 ? 1f : -1f) * Vector3.Cross(Vector3.up, away.normalized));
                                    for (int j = 0; j < 2; j += 1)
                                    {
                                        Anime.Bolt(c + UnityEngine.Random.onUnitSphere * girth * 0.6f, c + UnityEngine.Random.onUnitSphere * girth * 0.9f, 0.12f * girth / 3f, Pal.A(Gold, 0.9f), PaleGold, 0.5f * girth, 1, 0.07f, 0);
                                    }
                                    Fx3D.Sparks(c, Vector3.up, 8, 8f, PaleGold, Amber, 0.05f);
                                });
                            }
                            // The fling comes at 0.5 seconds, just after the last shudder.
                            Vfx.After(0.5f, () => { if (w.unit != null && !w.Dead) Flung.Send(w, away, 30f * S, 10f * S, 1f); });
                        }
                        else
                        {
                            // anything smaller is struck and thrown outright
                            Ultimate.Strike(this, u, w, 3500f, Ultimate.Throw(g, w, 30f, 16f));
                            Afire.On(u, w, 6f, BlastKind.Electric, 0f, 20f);
                        }
                    }
                }
                // Shake and light fade as pu rises but keep a floor of 0.15 and 1.
                ScreenFx.Shake(0.5f * (1f - pu) + 0.15f, 0.1f);
                Vfx.Light(chest, Gold, 40f * S, 6f * (1f - pu) + 1f, 0f, 0f);
                if (storm != null)
                {
                    storm.Surge(1f - 0.3f * pu);
                    if (UnityEngine.Random.value < dt * 4f) storm.Flash(0.6f);
                }
                // About five sky strokes a second land anywhere from 6*S to 40*S around the body.
                if (UnityEngine.Random.value < dt * 5f)
                {
                    Vector3 spot = OnGround(pos + Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f) * Vector3.forward * (UnityEngine.Random.Range(6f, 40f) * S));
                    Anime.Bolt(spot + Vector3.up * (70f * S), spot, 0.4f * S, Pal.A(Gold, 0.95f), PaleGold, 4f * S, 2, 0.2f, 0);
                    Fx.Star(spot, 3f * S, PaleGold, 0.1f);
                    Fx.GroundCrack(spot, Vector3.up, 2.5f * S, true, true, false);
                }
                yield return null;
            }
            }
            Roar(1f);
            // In the wind-down, l rises only over the last 45% of the 1.4 seconds, so the wings
            // fold and the pitch returns late.
            e = HOver(1.4f, (q, dt) => { float l = Fx.SS(0.55f, 1f, q); wingAct = 1f - l; wingSweep = 0.6f * (1f - l); pitchAdd = -14f * (1f - l);
                    for (int i = 0; i < 3; i += 1)
                    {
                        HyHead H = heads[i];
                        if (H.alive == false || H.solo) { continue; }
                        H.busy = true;
                        H.aim = H.basePos + Vector3.up * ((7f - 3f * l) * S) + right * ((i - 1) * 3.5f * S) + fwd * (2f * S * l);
                        H.look = H.aim + fwd * (8f * S) + Vector3.up * (3f * S * (1f - l));
                        // Jaws stay fully open until 40% through, then close by 70%.
                        H.jawWant = q < 0.4f ? 1f : 1f - Fx.SS(0.4f, 0.7f, q);
                        NeckGlow(i, Gold * (0.6f * (1f - q)), 2f);
                    }
                    BodyGlow(Gold * (0.8f * (1f - q)), 2.5f);
                    // Small crackles fade out as q approaches 1.
                    if (UnityEngine.Random.value < dt * 10f * (1f - q))
                    {
                        Vector3 from = CrownPoint();
                        Anime.Bolt(from, from + UnityEngine.Random.onUnitSphere * (2f * S), 0.05f * S, Pal.A(Amber, 0.8f), PaleGold, 0.5f * S, 0, 0.06f, 0);
                    }
                    if (storm != null) storm.Surge(0.75f);
                } );
            while (e.MoveNext()) { yield return null; }
            // The storm settles only after the wind-down finishes, and EndCrown then returns
            // control to the body.
            if (storm != null) storm.Settle(0.7f);
            EndCrown();
        }

        // held in a clash: turn to the front, heads and wings strained toward it.
        private void CrownClashPose(Vector3 front, float strain)
        {
            // The hydra turns only when the front is more than 1 unit away horizontally, at up to
            // 90 degrees a second. Atan2(x, z) gives the yaw measured from +z.
            Vector3 to = front - pos; to.y = 0f;
            if (to.sqrMagnitude > 1f) yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, 90f * Time.deltaTime);
            wingAct = 1f; wingSweep = 0.4f + 0.1f * strain;
            for (int i = 0; i < 3; i += 1)
            {
                HyHead H = heads[i];
                if (H.alive == false || H.solo) { continue; }
                H.busy = true;
                // Each head strains 5*S from its base toward the front, raised a little and spread
                // sideways by (i - 1).
                H.aim = H.basePos + (front - H.basePos).normalized * (5f * S) + Vector3.up * (2f * S) + right * ((i - 1) * 2.5f * S);
                H.look = front;
                H.jawWant = 0.8f + 0.2f * strain;
                // Each head throws about 12 forks a second toward the front.
                if (UnityEngine.Random.value < Time.deltaTime * 12f) Fork(Mouth(H), front + UnityEngine.Random.insideUnitSphere * (2f * S), 0.15f * S);
            }
            wingSweep = 0.55f + 0.1f * strain + 0.05f * Mathf.Sin(Time.time * 20f) * strain;
            pitchAdd = -12f;
            // sh pulses the glow between 0.4 and 1.2, nine radians a second.
            float sh = 0.8f + 0.4f * Mathf.Sin(Time.time * 9f);
            BodyGlow(Gold * (1.1f + 0.5f * strain) * sh, 1.5f);
            for (int i = 0; i < 3; i += 1) NeckGlow(i, Gold * (1f + 0.6f * strain) * sh, 1f);
            if (UnityEngine.Random.value < Time.deltaTime * 6f)
            {
                Vector3 from = CrownPoint();
                Anime.Bolt(from, from + UnityEngine.Random.onUnitSphere * (3f * S), 0.08f * S, Pal.A(Amber, 1f), PaleGold, 0.8f * S, 1, 0.08f, 0);
            }
            // Roars come at about 1.2 a second, at a slightly lower level.
            if (UnityEngine.Random.value < Time.deltaTime * 1.2f) Roar(0.9f);
        }

        // The charge was contested: keep the storm up until the clash is over, then wind down.
        private IEnumerator CrownClashed(UltCast cast)
        {
            // The storm is held until the clash ends, disappears, or the hydra dies or starts
            // dying.
            while (cast.clash != null && cast.clash.Over == false && dying == false && dead == false)
            {
                if (storm != null) storm.Surge(0.85f);
                yield return null;
            }
            // The storm settles only on a living hydra, but EndCrown always runs.
            if (storm != null && dying == false && dead == false) storm.Settle(0.7f);
            EndCrown();
        }

        private void EndCrown()
        {
            beamsLocked = false;
            // Min keeps whichever protection ends sooner. A charge begun at t = 0 (protected to
            // 10) that ends at t = 4 drops to 4.3.
            invulnUntil = Mathf.Min(invulnUntil, Time.time + 0.3f);
            Combat.Unsteadfast(u);
            pitchAdd = 0f; wingAct = 0f; wingSweep = 0f;
            // Releasing busy lets HeadAttackTick choose these heads again.
            for (int i = 0; i < 3; i += 1) { heads[i].busy = false; heads[i].jawWant = 0f; }
        }

        /// <summary>
        /// Calls step once a frame with the elapsed fraction clamped to 0..1 and that frame's dt.
        /// The last call sees exactly 1.
        /// </summary>
        private static IEnumerator HOver(float seconds, Action<float, float> step)
        {
            float t = 0f; while (t < seconds) { float dt = Time.deltaTime; t += dt; step(Mathf.Clamp01(t / seconds), dt); yield return null; }
        }

        private static Mesh MeshOf(Component c)
        {
            // Returns null when the component or its MeshFilter is missing.
            MeshFilter f = c != null ? c.GetComponent<MeshFilter>() : null;
            return f != null ? f.sharedMesh : null;
        }
        private void GhostPart(Transform t, Color tint, float life)
        {
            // Hidden or missing parts leave no ghost.
            if (t == null || t.gameObject.activeInHierarchy == false) { return; }
            HyGhost.Spawn(MeshOf(t), false, t.position, t.rotation, t.lossyScale, tint, life);
        }
        private void GhostTube(Tube tube, Color tint, float life)
        {
            if (tube == null || tube.rend == null || tube.rend.enabled == false) { return; }
            Transform t = tube.rend.transform;
            HyGhost.Spawn(MeshOf(tube.rend), true, t.position, t.rotation, t.lossyScale, tint, life);
        }
        private void GhostHead(int h, Color tint, float life)
        {
            // When GhostModelHead handles the head, the part-by-part fallback below is skipped.
            if (GhostModelHead(h, tint, life)) { return; }   // model skin: Ghost() does the head (as GhostBody does)
            GhostPart(headT[h], tint, life);
            GhostPart(jawT[h], tint, life);
            GhostTube(neckTube[h], tint, life);
        }
        // the form as a moving picture — torso, every head and neck that
        // still has one, the tail, the two wings
        private void GhostBody(Color tint, float life)
        {
            // A model skin draws its own ghost, and the built parts are skipped.
            if (ghidorah != null)
            {
                ghidorah.Ghost(tint, life);
                return;
            }
            GhostPart(torsoT, tint, life);
            for (int i = 0; i < 3; i += 1) { if (heads[i].alive) { GhostHead(i, tint, life); } }
            GhostTube(tailTube, tint, life);
            // Wing ghosts are placed at the root with unit scale, so the wing meshes are taken to
            // be in root space.
            for (int v = 0; v < 2; v += 1) { HyGhost.Spawn(wings[v].mesh, true, root.position, root.rotation, Vector3.one, tint, life); }
        }

        private static bool Titanic(UnitRef o) { return o != null && o.Giant; }
        private static Vector3 AimAt(UnitRef o) { return Behemoth.Aim(o); }
        private static Vector3 FootOf(UnitRef o) { return Behemoth.Foot(o); }

        /// <summary>
        /// Side 0 lies on the -bRight side and side 1 on +bRight, set back 0.7*S along bAxis and
        /// raised 0.55*S along dorsal.
        /// </summary>
        private Vector3 WingRoot(int side) { float sw = side == 0 ? -1f : 1f; return chest - bAxis * (0.7f * S) + bRight * (sw * 1.15f * S) + dorsal * (0.55f * S); }

        // One neck's own decision — not the other two's.
        private float HeadCommit(HyHead H, UnitRef t)
        {
            // m starts at 1 and is nudged by the target's size and health, this head's wounds, the
            // crowd near its neck and recent hurt.
            float m = 1f;
            bool titan = SizeOf(t) >= 3f * S;
            // Max(1, ...) keeps a zero MaxHealth from dividing by zero.
            float frac = t.Health / Mathf.Max(1f, t.MaxHealth);
            if (titan && frac > 0.5f) m += 0.35f;
            if (H.hp < 0.4f * H.max) m += 0.2f;
            if (titan == false && CountIn(H.basePos, 8f * S) >= 3) m -= 0.4f;
            if (frac < 0.2f) m -= 0.25f;
            if (Time.time - H.hurtAt < 1.5f) m -= 0.2f;
            // Example: a titan at 80% health with this head below 40% gives 1.55, jittered by ±0.2
            // and then clamped to 0.5..1.6. A crowded small target at 10% health gives 0.35, which
            // the clamp raises to 0.5.
            return Mathf.Clamp(m + UnityEngine.Random.Range(-0.2f, 0.2f), 0.5f, 1.6f);
        }

        // The base strike: at most one head starts a bite per tick, only while
        // nothing holds the body, and the shared clock spaces the next attempt.
        private void HeadAttackTick(float dt)
        {
            float now = Time.time;
            // Poise recovers 0.06 a second up to 1 for every head, even when no bite can start.
            for (int i = 0; i < 3; i += 1) { heads[i].poise = Mathf.Min(1f, heads[i].poise + 0.06f * dt); }
            // Any hold on the body, or the shared clock, stops all heads from starting a bite this
            // tick.
            if (now < nextHeadStrike || downT > 0f || seized || directed || pinned != null || bigPending || heldDown) { return; }
            for (int i = 0; i < 3; i += 1)
            {
                HyHead H = heads[i];
                if (H.alive == false || H.busy || H.solo || H.gripped) { continue; }
                if (H.beamT >= 0f || H.primeT >= 0f || H.charge >= 1f || now < H.biteAt) { continue; }
                UnitRef t = null;
                // Only foes within 7*S of the neck base count. Giants are measured 3*S closer, so
                // they are reached from 10*S.
                float bd = 7f * S;
                for (int k = 0; k < foes.Count; k += 1)
                {
                    UnitRef o = foes[k];
                    if (o.unit == null || o.Dead || Taken(o)) { continue; }
                    float d = (AimAt(o) - H.basePos).magnitude - (Titanic(o) ? 3f * S : 0f);
                    if (d < bd) { bd = d; t = o; }
                }
                if (t != null)
                {
                    float commit = HeadCommit(H, t);
                    // The head's own cooldown is 1.4 + 2.4 × commit seconds, plus up to 0.6 more.
                    // A commit of 0.5 gives 2.6 to 3.2 seconds; 1.6 gives 5.24 to 5.84.
                    H.biteAt = now + 1.4f + 2.4f * commit + UnityEngine.Random.Range(0f, 0.6f);
                    nextHeadStrike = now + 0.4f;
                    StartCoroutine(HeadSolo(H, HeadStrike(H, t, commit)));
                    // break limits each tick to one new bite, and nextHeadStrike holds off the
                    // next for 0.4 seconds.
                    break;
                }
            }
        }
    }
}
