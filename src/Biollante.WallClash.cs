/*
 * Handles her wall of seven sections (wsec) and their roots (wroots) in the clash code: strike
 * effects, breaching sections, and intercepting damage and beams that cross the arc. WallAbsorb
 * and WallClip first test the attack's segment against the arc with WallBetween, fall back to Turn
 * when it misses, and then hand the hit to WallTake. Turn sets wallWant, which SwingWall later
 * turns the sections and roots toward. Heads grow out of standing sections to bite the nearest
 * foe. During a clash, ClashTick stores the struck point in clHit and the attacker's style in
 * wallStyle, and ClashWin, ClashLose and WallClip read them afterwards.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using BepInEx;
using HarmonyLib;
using UnityEngine.SceneManagement;

namespace FennoVio
{
    internal partial class Biollante : MonoBehaviour, IKaiju, IClashRole
    {
        // ================================================================
        //  STRIKES
        // ================================================================

        /// <summary>One knock at the wall: bark chips, sap, and a flourish in the
        /// striker's style.</summary>
        private void StruckFx(Vector3 at, Vector3 dir, float k, int style)
        {
            // into is the reverse of the strike direction, so chips fly back out of the face that
            // was hit.
            var into = -dir;
            // The chip count is 2 + floor(4k): k = 0.6 gives 4 chips and k = 1 gives 6.
            for (int j = 0; j < 2 + (int)(4 * k); j++)
                Chunks.Emit(ChunkKind.Rock, at, (into + Random.insideUnitSphere * 0.7f) *
                    Random.Range(5f, 12f) * S * 0.5f + Vector3.up * 3f, BiPal.Bark, BiPal.BarkDark,
                    Random.Range(0.2f, 0.6f) * S, 0.1f, 1.6f, 16f, 0.3f);
            // The sap splash grows with k: 0.25 + 0.3k, scaled by S.
            Chunks.Emit(ChunkKind.Blood, at, (into + Vector3.up * 0.4f + Random.insideUnitSphere * 0.4f) *
                Random.Range(4f, 8f), BiPal.Sap, BiPal.SapDark, (0.25f + 0.3f * k) * S, 0.06f, 1.2f, 18f, 0.4f, groundY);
            // A drip falls straight down on about half the knocks.
            if (Random.value < 0.5f)
                Chunks.Emit(ChunkKind.Drop, at, Vector3.down * 2f, BiPal.Sap, BiPal.SapDark,
                    0.2f * S, 0.05f, 1.4f, 14f, 0.2f, groundY);
            // style comes from StyleOf, from wallStyle, or is passed as 0 or 4 by HoldBack; 1 to 7
            // each get their own flourish and any other value gets a dust puff.
            switch (style)
            {
                case 1:
                    Fx3D.Embers(at, 4, 2f * S, false);
                    Fx3D.Puff(at, Vector3.up * 3f * S, 0.8f * S, 3f * S, 0.8f, new Color(1f, .5f, .15f), new Color(.2f, .1f, .05f), true);
                    break;
                case 2:
                    Fx3D.AtomicEmbers(at, 5, 2.4f * S);
                    Fx3D.Puff(at, Vector3.up * 3f * S, 0.8f * S, 3.4f * S, 0.8f, BePal.Ray, new Color(.08f, .1f, .2f), true);
                    break;
                case 3:
                    // Two bolts fan out from the hit point within the plane made by up and the
                    // wall's tangent, Cross(up, wallDir), so they spread across the wall face.
                    for (int j = 0; j < 2; j++)
                        Anime.Bolt(at, at + (Vector3.up * Random.Range(-1f, 1f) + Vector3.Cross(Vector3.up, wallDir) * Random.Range(-1f, 1f)).normalized
                            * Random.Range(4f, 9f) * S, 0.12f * S, Pal.A(new Color(1f, .8f, .3f), 0.9f), Color.white, S, 1, 0.1f);
                    break;
                case 4:
                    // The slash lies across dir, along its horizontal perpendicular, tilted by a
                    // random angle of up to ±70° about dir; sap is then thrown along it.
                    var cut = Quaternion.AngleAxis(Random.Range(-70f, 70f), dir) * Vector3.Cross(dir, Vector3.up).normalized;
                    Fx.Line(at - cut * 3f * S, at + cut * 3f * S, 0.25f * S, Pal.A(Color.white, .9f), 0.12f);
                    Chunks.Emit(ChunkKind.Blood, at, cut * 9f + Vector3.up * 3f, BiPal.Sap, BiPal.SapDark, 0.3f * S, 0.06f, 1f, 18f, 0.4f, groundY);
                    break;
                case 5:
                    // The explosion fires on only about half of these knocks.
                    if (Random.value < 0.5f) VfxKit.Explosion(at, 0.8f * S, BlastKind.Ordnance, into * 3f);
                    break;
                case 6:
                    Fx3D.Puff(at, Vector3.up * 2f * S, 0.6f * S, 2.6f * S, 1f, new Color(.7f, .65f, .5f), new Color(.3f, .28f, .25f));
                    break;
                case 7:
                    Fx3D.Sparks(at, into, 6, 10f, Color.white, new Color(.85f, .3f, 1f), 0.05f);
                    break;
                default:
                    Fx3D.DustPuff(at, 1f * S);
                    break;
            }
            // The thump plays only when k > 0.3; ClashTick passes 0.6, so every clash knock plays
            // it.
            if (k > 0.3f) Sfx.Play(Sfx.Thump, at, 0.5f + 0.4f * k, 0.6f);
        }

        /// <summary>THE BREACH. One section of the wall torn open at once; its roots
        /// break and it regrows after a short while.</summary>
        private void Rupture(int sec, Vector3 at, Vector3 dir)
        {
            // Sections are a reference type (SwingWall compares them with null), so writing to s
            // changes the stored section.
            var s = wsec[sec];
            s.open = true;
            s.hp = 0;
            // The section normally regrows 2.4 s later; ClashLose overwrites this with 60 s right
            // after calling here.
            s.regrowAt = Time.time + 2.4f;
            // Every live root anchored in this section breaks, with a random broken value between
            // 0.18 and 0.42.
            for (int j = 0; j < wroots.Count; j++)
            {
                var r = wroots[j];
                if (!r.on || r.sec != sec) continue;
                r.broken = Random.Range(0.18f, 0.42f);
                // Debris comes from the point three quarters of the way along the root's Bezier
                // curve.
                var p2 = Hydra.Bez(r.p0, r.p1, r.p2, r.p3, 0.75f);
                for (int k = 0; k < 4; k++)
                {
                    // Each rock starts somewhere on the line from the impact to that root point.
                    Chunks.Emit(ChunkKind.Rock, Vector3.Lerp(at, p2, Random.value),
                        (dir + Random.insideUnitSphere * 0.6f) * Random.Range(6f, 14f) + Vector3.up * 4f,
                        BiPal.Bark, BiPal.BarkDark, Random.Range(0.8f, 1.8f) * S, 0.3f, 2.6f, 16f, 0.2f);
                }
                Chunks.Emit(ChunkKind.Blood, p2, dir * 6f + Vector3.up * 5f, BiPal.Sap, BiPal.SapDark, 0.6f * S, 0.1f, 1.5f, 18f, 0.3f, groundY);
            }
            // Dust size also scales with Titans.Smoke.
            Fx3D.DustBlast(OnGround(at), 3f * S * Titans.Smoke);
            VfxKit.Impact(OnGround(at), dir * 10f + Vector3.down * 10f, 2f * S, GroundHit.Fall);
            calls.Play(KaijuCue.BioPain, C, 0.6f, 0.8f);
            calls.Play(KaijuCue.Smack, at, 0.2f, 1f);
            ScreenFx.Shake(1f, 0.3f);
            // The jolt runs against the wall's facing, back toward her.
            Jolt(-wallDir, 0.4f);
        }

        /// <summary>Segment vs ARC, solved in the plane. True when what moved between
        /// two points crosses a standing section of the wall - and `at` is the crossing
        /// point on it.</summary>
        private bool WallBetween(Vector3 from, Vector3 to, out int sec, out Vector3 at)
        {
            // The outs are set first, so every early false leaves sec at -1.
            sec = -1; at = Vector3.zero;
            if (!WallStanding) return false;
            // WallCoords gives a, the position along the arc, and z, the depth; foes stand on the
            // side where z is positive.
            WallCoords(from, out float a0, out float z0);
            WallCoords(to, out float a1, out float z1);
            // Only moves that start no more than S past the wall on the negative side and end no
            // more than 1.5·S out on the positive side are tested.
            if (z0 < -S || z1 > 1.5f * S) return false;
            // Both points are taken relative to the wall centre and flattened, so the arc is a
            // circle of radius wallR in the ground plane.
            Vector3 P = from - wallC, Q = to - wallC; P.y = 0; Q.y = 0;
            var D = Q - P;
            // These are the terms of |P + tD|² = R², which is A·t² + B·t + Cc = 0 with t running
            // from 0 at from to 1 at to.
            float A = D.sqrMagnitude, B = 2f * Vector3.Dot(P, D), Cc = P.sqrMagnitude - wallR * wallR;
            float disc = B * B - 4f * A * Cc;
            // This rejects a segment with almost no horizontal length, or a line that misses the
            // circle.
            if (A < 1e-4f || disc < 0f) return false;
            float sq = Mathf.Sqrt(disc);
            // The nearer root is tried first, then the farther one. Example: wallR 10, P =
            // (0,0,20), Q = (0,0,0) gives A 400, B -800, Cc 300, a root of 400, and t = 0.5, the
            // crossing at radius 10.
            float t = (-B - sq) / (2f * A);
            if (t < 0 || t > 1) t = (-B + sq) / (2f * A);
            if (t < 0 || t > 1) return false;
            var hitP = Vector3.Lerp(from, to, t);
            WallCoords(hitP, out float aw, out float zw);
            // |aw| > 1 lies past the ends of the arc, which spans a from -1 to 1.
            if (Mathf.Abs(aw) > 1f) return false;
            // Height is what stops a high throw sailing the arc.
            float y = GroundAt(hitP);
            // The crossing must be no higher than 1.15 × wallH above the ground.
            if (hitP.y > y + wallH * 1.15f) return false;
            sec = SecOf(aw);
            // The reported point is kept at least 1·S above the ground.
            at = new Vector3(hitP.x, Mathf.Max(hitP.y, y + 1f * S), hitP.z);
            // sec and at are filled even when the crossed section is open, but then false is
            // returned.
            return !wsec[sec].open;
        }

        /// <summary>Damage aimed at her or her side that the standing wall takes
        /// instead.</summary>
        internal bool WallAbsorb(UnitRef by, UnitRef t, float amount)
        {
            // Only a hit from one of her enemies is taken, and only when it is aimed at her or at
            // a unit that is not her enemy.
            if (!WallStanding || by == null || t == null || !u.IsEnemyOf(by)
                || (t != u && u.IsEnemyOf(t))) return false;
            // Giants are measured from Ultimate.Mid and others from their Center, for both ends of
            // the segment.
            var a = by.Giant ? Ultimate.Mid(by) : by.Center;
            var b = t.Giant ? (Ultimate.Mid(t)) : t.Center;
            if (!WallBetween(a, b, out int sec, out Vector3 at))
            {
                // When the segment misses the wall, only hits aimed at her herself can fall back
                // to Turn.
                if (t != u || !Turn(a, out sec, out at)) return false;
            }
            // The style is kept in wallStyle so that beam clipping can reuse it.
            int style = StyleOf(by); wallStyle = style;
            // A negative amount becomes 0, so the wall still reacts but takes no wear.
            WallTake(sec, at, (b - a).normalized, Mathf.Max(0f, amount), style);
            return true;
        }

        /// <summary>CLIP A SEGMENT - a beam that meets the wall stops at it.</summary>
        internal bool WallClip(Vector3 a, ref Vector3 b)
        {
            if (!WallBetween(a, b, out int sec, out Vector3 at))
            {
                // On a miss, the beam is stopped only if its end falls horizontally within wallR +
                // BiGirth·S of the centre and Turn finds a section.
                if (Vector3.Distance(Flat3(b), Flat3(wallC)) > wallR + BiGirth * S || !Turn(a, out sec, out at)) return false;
                // Stop at the crest, not behind it.
                Vector3 d = b - a, oc = a - wallC; oc.y = 0;
                Vector3 dd = new Vector3(d.x, 0f, d.z);
                float A = dd.sqrMagnitude, B = 2 * Vector3.Dot(oc, dd), Cc = oc.sqrMagnitude - wallR * wallR, disc = B * B - 4 * A * Cc;
                if (A > 1e-4f && disc >= 0f)
                {
                    float t = (-B - Mathf.Sqrt(disc)) / (2 * A);
                    if (t >= 0 && t <= 1) at = Vector3.Lerp(a, b, t);
                }
            }
            // The caller's beam end is cut back to the wall.
            b = at;
            float dt = Time.deltaTime;
            // Wear is 1.2% of maxHp per second, scaled by frame time: maxHp 10000 at dt 0.02 gives
            // 2.4 per frame. With no stored style, 1 is used.
            WallTake(sec, at, (b - a).normalized, 0.012f * maxHp * dt, wallStyle >= 0 ? wallStyle : 1);
            return true;
        }

        /// <summary>Horizontal part only.</summary>
        private static Vector3 Flat3(Vector3 v) { return new Vector3(v.x, 0, v.z); }

        /// <summary>TURN TO MEET IT. She asks the wall to swing toward the attacker and
        /// picks the nearest standing section to the centre of the arc.</summary>
        private bool Turn(Vector3 from, out int sec, out Vector3 at)
        {
            sec = -1; at = Vector3.zero;
            if (!WallStanding) return false;
            Vector3 d = Flat3(from - wallC);
            // An attacker within 1 unit horizontally of the centre gives no direction.
            if (d.sqrMagnitude < 1f) return false;
            // wallWant is only a request; SwingWall does the turning over later frames.
            wallWant = d.normalized; wallWantAt = Time.time;
            // The search starts at the centre section and alternates outward: with at0 = 3 it
            // checks 3, 2, 4, 1, 5, 0, 6 and takes the first one that is standing.
            int at0 = SecOf(0f);
            for (int i = 0; i < 7; i++)
            {
                int k = at0 + ((i & 1) == 0 ? i / 2 : -(i / 2 + 1));
                if (k < 0 || k >= 7 || wsec[k].open) continue;
                sec = k;
                break;
            }
            if (sec < 0) return false;
            // The point is on the wall circle in the wanted direction at half height, not on the
            // chosen section.
            at = OnGround(wallC + wallWant * wallR) + Vector3.up * (wallH * .5f);
            return true;
        }

        /// <summary>The wall swings round toward where she wants it, at up to 180 deg/s,
        /// and her body turns with it.</summary>
        private void SwingWall(float dt)
        {
            // Nothing turns while the wall is off or no direction has been asked for.
            if (!wallOn || wallWant.sqrMagnitude < .5f) return;
            float want = Vector3.SignedAngle(wallDir, wallWant, Vector3.up),
                  st = Mathf.Clamp(want, -180f * dt, 180f * dt);
            // The swing stops once it is within 0.5° of the wanted facing.
            if (Mathf.Abs(want) < .5f) return;
            var q = Quaternion.AngleAxis(st, Vector3.up);
            // Section ends and root control points turn about wallC; root kick vectors are
            // directions and are only rotated.
            System.Func<Vector3, Vector3> rot = p => wallC + q * (p - wallC);
            wallDir = q * wallDir;
            for (int k = 0; k < 7; k++) if (wsec[k] != null) { wsec[k].a = rot(wsec[k].a); wsec[k].b = rot(wsec[k].b); }
            for (int k = 0; k < wroots.Count; k++)
            {
                var r = wroots[k];
                r.p0 = rot(r.p0); r.p1 = rot(r.p1); r.p2 = rot(r.p2); r.p3 = rot(r.p3);
                r.kick = q * r.kick;
            }
            // THE TURN DUSTS - dust and a furrow along the foot of the wall as it swings.
            if (Random.value < dt * 12f)
            {
                var dp = WallAt(Random.Range(-1f, 1f), 0f, 0f);
                Fx3D.DustPuff(dp + Vector3.up * 0.3f, 2.2f * S * Titans.Smoke);
                // The furrow runs along the wall's tangent, signed by the way it turns.
                VfxKit.Furrow(dp, Vector3.up, Vector3.Cross(Vector3.up, WallOut(0f)) * Mathf.Sign(want), 4f * S, 1.6f * S);
            }
            // She faces the way the wall does.
            TurnTo(pos + wallDir * 20f, 90f, dt);
        }

        /// <summary>Foes pressing against a standing section are shoved back out;
        /// giants that lean on it also wear it down.</summary>
        private void HoldBack(float dt)
        {
            if (!WallStanding) return;
            for (int i = 0; i < foes.Count; i++)
            {
                var f = foes[i];
                if (!Alive(f)) continue;
                // Giants are tested at their Foot and other units at their Center.
                var p = f.Giant ? Foot(f) : f.Center;
                // Units above 1.1 × wallH are skipped; for giants that height is taken from Aim.
                if ((f.Giant ? Aim(f).y : p.y) > GroundAt(p) + wallH * 1.1f) continue;
                WallCoords(p, out float a, out float z);
                // Units just past the arc's ends, up to |a| of 1.05, still count.
                if (a < -1.05f || a > 1.05f) continue;
                // The depth band runs from girth + 2·S out to 2.5·S + girth in, with 0.6 used as
                // the girth of a small unit.
                if (z > (f.Giant ? KaijuOps.Girth(f) : 0.6f) + 2f * S || z < -2.5f * S - (f.Giant ? KaijuOps.Girth(f) : 0.6f)) continue;
                int sec = SecOf(Mathf.Clamp(a, -1, 1));
                if (wsec[sec].open) continue;
                var outw = Flat(p - wallC);
                // reach is how far the unit must move out to clear the face; a giant's shift is
                // capped at 14·S·dt per frame.
                float reach = (f.Giant ? KaijuOps.Girth(f) : 0f) + 2f * S - z;
                if (f.Giant)
                {
                    KaijuOps.Shift(f, outw * Mathf.Min(reach, 14f * S * dt));
                    // Giants wear the section by 0.4% of maxHp with chance 4·dt per frame; style 4
                    // passes through as 4 and every other style as 0.
                    if (Random.value < dt * 4f)
                        WallTake(sec, WallAt(a, Random.Range(2f, 8f) * S, 1.0f * S), -outw, 0.004f * maxHp,
                            StyleOf(f) == 4 ? 4 : 0);
                }
                else if (Random.value < dt * 6f) f.Push(outw * 8f + Vector3.up * 2f);
            }
        }

        // ----- THE HEADS - grow out of the wall toward the nearest attacker and strike.

        private void HeadsTick(float dt)
        {
            // With the wall down, any head still out keeps retracting until it hides.
            if (!WallStanding)
            {
                for (int i = 0; i < wheads.Length; i++)
                    if (wheads[i] != null && wheads[i].on) HeadIn(wheads[i], dt);
                return;
            }
            float now = Time.time;
            for (int i = 0; i < wheads.Length; i++)
            {
                // Heads are created on first use and reused afterwards.
                if (wheads[i] == null) wheads[i] = new WallHead { limb = new BiLimb(root, false), phase = Random.value * 6f };
                var h = wheads[i];
                if (!h.on)
                {
                    // No head emerges in the first 2.6 s after wallBorn; after that each idle head
                    // tries with chance 1.5·dt per frame.
                    if (now - wallBorn < 2.6f || Random.value > dt * 1.5f) continue;
                    UnitRef best = null;
                    // The target is the foe in front (z ≥ 0) and within the arc whose edge is
                    // nearest the face, which must be under 30·S.
                    float bz = 30f * S, ba = 0f;
                    for (int j = 0; j < foes.Count; j++)
                    {
                        var f = foes[j];
                        if (!Alive(f)) continue;
                        WallCoords(f.Giant ? Foot(f) : f.Center, out float a, out float z);
                        if (a < -1f || a > 1f || z < 0) continue;
                        float dz = z - (f.Giant ? KaijuOps.Girth(f) : 0f);
                        if (dz >= bz) continue;
                        bz = dz; best = f; ba = a;
                    }
                    // No head grows out of an open section.
                    if (best == null || wsec[SecOf(ba)].open) continue;
                    h.on = true; h.prey = best;
                    // The head's spot is the prey's a ± 0.1, clamped to ±0.95, at 30–60% of wall
                    // height, and it lives 3–5 s.
                    h.u = Mathf.Clamp(ba + Random.Range(-0.1f, 0.1f), -.95f, .95f);
                    h.h = Random.Range(0.3f, 0.6f) * wallH;
                    h.t = 0f; h.strikeT = -1f; h.until = now + Random.Range(3f, 5f);
                    // The tip starts 2·S inside the face, so it grows outward.
                    h.tip = WallAt(h.u, h.h, -2f * S);
                    // A reused head must lay its growth afresh from the new pose.
                    h.limb.set = false;
                    h.limb.Show(true);
                    var mp = WallAt(h.u, h.h, 1f * S);
                    for (int k = 0; k < 6; k++)
                        Chunks.Emit(ChunkKind.Rock, mp, (WallOut(h.u) + Random.insideUnitSphere * 0.6f) * Random.Range(5f, 10f),
                            BiPal.Bark, BiPal.BarkDark, Random.Range(0.3f, 0.7f) * S, 0.1f, 1.6f, 16f, 0.3f);
                    calls.Play(KaijuCue.BioAcidRoar, mp, 0.5f, 0.7f);
                }
                HeadOut(h, dt, now);
            }
        }

        private void HeadOut(WallHead h, float dt, float now)
        {
            h.t += dt;
            var at = WallOut(h.u);
            var w = WallAt(h.u, h.h, -3f * S);
            // The rest pose is 3·S higher and 8·S out from the base, swaying sideways along the
            // wall.
            var o = WallAt(h.u, h.h + 3f * S, 8f * S) + Vector3.Cross(Vector3.up, at) * (Mathf.Sin(now * 1.3f + h.phase) * 2.5f * S);
            var want = o;
            float gape = 0.25f + 0.2f * Mathf.Sin(now * 2.5f + h.phase);
            var dir = at + Vector3.up * 0.2f;
            // The head retracts once its time is up or its prey is dead.
            if (now > h.until || !Alive(h.prey)) { HeadIn(h, dt); return; }
            float gap = Hydra.Flat(h.prey.Giant ? Foot(h.prey) : h.prey.Center, h.tip) - (h.prey.Giant ? KaijuOps.Girth(h.prey) : 0f);
            // A strike starts only after the head has been out 0.5 s and the prey's edge is within
            // 24·S of the tip.
            if (h.strikeT < 0f && h.t > 0.5f && gap < 24f * S) h.strikeT = 0f;
            // A strike has three phases: up to 0.3 s it rears back with the mouth wide; from 0.3
            // to 0.45 s it lunges and closes its jaws; after that it hits once and resets.
            if (h.strikeT >= 0f)
            {
                h.strikeT += dt;
                // Against a giant it aims at a point on the hide facing the tip, 0.6 × girth out
                // from Aim.
                var at2 = h.prey.Giant ? Aim(h.prey) + Flat(h.tip - Aim(h.prey)) * (KaijuOps.Girth(h.prey) * 0.6f) : h.prey.Center;
                dir = (at2 - h.tip).normalized;
                if (h.strikeT < 0.3f) { want = o - dir * (3f * S) + Vector3.up * (2f * S); gape = 1f; }
                else if (h.strikeT < 0.45f) { want = at2; gape = Mathf.Lerp(1f, 0f, (h.strikeT - 0.3f) / 0.15f); }
                else
                {
                    VfxKit.Strike(at2, dir, 0.9f * S, BiPal.Tooth);
                    // Giants take a share of force, a jolt and, 40% of the time, a reel; small
                    // units take Dmg(380) and a knock.
                    if (h.prey.Giant) { ForceShare(h.prey, 0.012f); var fl = BodyFlex.On(h.prey, .6f); if (fl) fl.Jolt(dir, .6f); if (Random.value < .4f) KaijuOps.Reel(h.prey, Flat(dir)); }
                    else Hurt(h.prey, Dmg(380), Flat(dir) * 12f + Vector3.up * 10f);
                    calls.Play(KaijuCue.Smack, at2, 0.2f, .8f);
                    // Resetting t as well means the next strike again needs 0.5 s out.
                    h.strikeT = -1f; h.t = 0;
                }
            }
            // The tip chases at rate 24 during the lunge and at 6 otherwise.
            h.tip = Vector3.Lerp(h.tip, want, Damp(h.strikeT >= .3f ? 24f : 6f, dt));
            h.md = Vector3.Slerp(h.md, dir.normalized, Damp(10, dt));
            h.gape = Mathf.Lerp(h.gape, gape, Damp(12, dt));
            PoseHead(h, w, 1f);
        }

        private void HeadIn(WallHead h, float dt)
        {
            var w = WallAt(h.u, h.h, -3f * S);
            h.tip = Vector3.Lerp(h.tip, w, Damp(5f, dt));
            // Once the tip is within 1.5·S of its base the head hides and goes idle.
            if ((h.tip - w).magnitude < 1.5f * S) { h.on = false; h.limb.Show(false); return; }
            // k shrinks from 1 toward 0 over the last 8·S of the retreat, so the head thins as it
            // pulls in.
            PoseHead(h, w, Mathf.Clamp01((h.tip - w).magnitude / (8f * S)));
        }

        private void PoseHead(WallHead h, Vector3 b, float k)
        {
            // The curve arches through a point 2·S above the midpoint of base and tip.
            var apex = (b + h.tip) * 0.5f + Vector3.up * (2f * S);
            var l = h.limb; float now = Time.time;
            // The wobble runs sideways to the neck; wallDir stands in when the tip is at the base,
            // and right when that is vertical.
            var wob = Vector3.Cross(Vector3.up, (h.tip - b).sqrMagnitude > 1e-4f ? (h.tip - b).normalized : wallDir);
            if (wob.sqrMagnitude < 1e-4f) wob = Vector3.right;
            wob.Normalize();
            // Eleven points follow a cubic Bezier; the sin(s·π) factor keeps the wobble at zero at
            // both ends.
            for (int i = 0; i < 11; i++)
            {
                float s = i / 10f;
                l.p[i] = Hydra.Bez(b, Vector3.Lerp(b, apex, 0.7f), Vector3.Lerp(h.tip, apex, 0.5f), h.tip, s)
                    + wob * (Mathf.Sin(now * 3f - s * 6f + h.phase) * 0.6f * S * Mathf.Sin(s * Mathf.PI));
            }
            // Thickness and scale both grow with k.
            LayGrowth(l, Mathf.Lerp(0.5f, 1.1f, k), h.md, h.gape, Mathf.Lerp(0.4f, 1.05f, k));
        }

        // ----- CLASH - fought out against the wall.

        float IClashRole.ClashWeight => 0.35f;

        /// <summary>The wall's rim once it stands, her own reach otherwise.</summary>
        float IClashRole.ClashReach => wallOn ? wallR + S * 3f : 17.591f * S;

        void IClashRole.ClashTick(UltCast me, UltCast foe, Vector3 front, float push, float grow, float dt)
        {
            // The first tick of a clash builds the wall toward the foe, unless it is already up
            // and over 1.2 s old, and keeps it for 30 s.
            if (!clBuilt)
            {
                clBuilt = true;
                if (!wallOn || Time.time - wallBorn < 1.2f) BuildWall(Flat(foe.At - pos));
                wallUntil = Time.time + 30f;
            }
            // The rising phase repeats from 0 to 1 every 1/0.3 ≈ 3.3 s.
            Rising(Mathf.Repeat(Time.time * 0.3f, 1f), dt);
            int st = StyleOf(foe.who); wallStyle = st;
            // The clash front is moved onto the wall, within ±0.95 along the arc and between 2·S
            // and 0.9 × wallH in height.
            WallCoords(front, out float a, out float z);
            a = Mathf.Clamp(a, -0.95f, 0.95f);
            float hh = Mathf.Clamp(front.y - GroundAt(front), 2f * S, wallH * 0.9f);
            var at = WallAt(a, hh, 1.5f * S);
            // clHit is where ClashWin and ClashLose later centre their effects.
            clHit = at;
            int s = SecOf(a);
            var into = -WallOut(a);

            // Until grow reaches 0.5 there are no knocks and no wear.
            if (grow < 0.5f) return;
            // THE DEFORMATION - knocks on the wall and a shove through the nearby roots.
            clFx -= dt;
            if (clFx <= 0f)
            {
                // Knocks come at most every 0.06 s.
                clFx = 0.06f;
                StruckFx(at + Random.insideUnitSphere * 2f * S, into, 0.6f, st);
                for (int k = 0; k < wroots.Count; k++)
                {
                    var r = wroots[k];
                    if (!r.on || Mathf.Abs(r.sec - s) > 1) continue;
                    // A push back (push < 0) drives roots in by 6·|push|·S; winning (push > 0)
                    // kicks them out by 3·push·S. For example, push -0.5 gives 3·S inward.
                    r.kickV += into * ((push < 0f ? 6f * -push : -3f * push) * S);
                    r.shock = Mathf.Min(1f, r.shock + 0.2f);
                    // Styles 1 and 2 also scorch the roots.
                    if (st == 1 || st == 2) r.scorch = Mathf.Min(1f, r.scorch + 0.03f);
                }
            }
            // Being pushed back wears the struck section down, and its neighbours under a
            // hard push.
            if (push < -0.15f)
            {
                // The struck section loses 3% of maxHp per second for each unit of push: v 0.8 and
                // maxHp 10000 cost 240 per second.
                float v = -push;
                wsec[s].hp -= 0.030f * maxHp * v * dt;
                wsec[s].hitAt = Time.time;
                if (wsec[s].hp <= 0 && !wsec[s].open) Rupture(s, at, into);
                // Above v 0.6, both neighbours lose half that rate, and each breaks at a point
                // 0.25 along the arc toward its side.
                if (v > 0.6f)
                    for (int k = -1; k <= 1; k += 2)
                    {
                        int n = s + k;
                        if (n < 0 || n >= 7) continue;
                        wsec[n].hp -= 0.015f * maxHp * v * dt;
                        wsec[n].hitAt = Time.time;
                        if (wsec[n].hp <= 0 && !wsec[n].open) Rupture(n, WallAt(a + k * .25f, hh, 1f * S), into);
                    }
            }
            else if (push > 0.2f && Time.time - wsec[s].braceAt > 1.6f)
                Brace(s);
            // Cosmetic bolts off the crest while she is winning.
            if (push > 0.1f && Random.value < dt * 2f)
                Anime.Bolt(at, at + WallOut(a) * 5f * S + Random.insideUnitSphere * 2f * S, 0.1f * S,
                    Pal.A(BiPal.Amber, 0.6f), BiPal.Spore, 0.6f * S, 0, 0.08f);
        }

        /// <summary>Winning the clash: a burst off the wall, then three strokes at the
        /// loser and a knock to the floor.</summary>
        System.Collections.IEnumerator IClashRole.ClashWin(UltCast me, UltCast foe, Vector3 front)
        {
            // wallWon is set before any yield.
            wallWon = true;
            var t = foe.who;
            for (int k = 0; k < 30; k++)
            {
                var d = (WallOut(0f) + Random.insideUnitSphere * 1.2f).normalized;
                Particles.Emit(true, clHit + Random.insideUnitSphere * 3f * S, d * Random.Range(6f, 14f) * S,
                    Color.white, foe.col, Random.Range(1f, 2.5f) * S, 0.1f * S, Random.Range(0.4f, 0.8f), -2f, 1.5f, .6f);
            }
            Fx3D.Steam(clHit, 12, 3f * S);
            calls.Play(KaijuCue.BioRoar, C, 0.1f, 1f);
            ScreenFx.Shake(1f, 0.4f);
            // THREE STROKES.
            if (Alive(t))
            {
                for (int k = 0; k < 3; k++)
                {
                    // The strokes start across the wall at -5·S, 0 and +5·S, rising 2·S each.
                    var p0 = clHit + Vector3.Cross(Vector3.up, wallDir) * ((k - 1) * 5f * S) + Vector3.up * (k * 2f * S);
                    var p2 = Aim(t) + Random.insideUnitSphere * (KaijuOps.Girth(t) * .5f);
                    Glyphs.Line(p0, p2, 1.4f * S, Pal.A(BiPal.Hide, 0.9f), 0.25f);
                    VfxKit.Strike(p2, (p2 - p0).normalized, 1.1f * S, BiPal.Tooth);
                    // Only the third stroke passes true to Wound.
                    if (t.Giant) { Ultimate.Wound(this, u, t, 0.06f, 0, Vector3.zero, k == 2); Corrosion.Add(t, 1, 10); var fl = BodyFlex.On(t, .6f); if (fl) fl.Jolt(Flat(p2 - p0), .8f); }
                    else Hurt(t, Dmg(800), Flat(p2 - p0) * 12f + Vector3.up * 8f);
                    calls.Play(KaijuCue.Smack, p2, 0.1f, 1f);
                    // Wait is stepped by hand so each of its steps takes one frame here.
                    var w = Wait(0.2f);
                    while (w.MoveNext()) yield return null;
                }
                if (Alive(t)) KaijuOps.Floor(t, Flat(Foot(t) - pos), 8f);
            }
            // The wall lingers for another 4 s.
            wallUntil = Time.time + 4f;
        }

        /// <summary>THE LOSS. The wall is torn open ring by ring, outward from the section
        /// that was struck, and the torn sections stay down for a minute.</summary>
        System.Collections.IEnumerator IClashRole.ClashLose(UltCast me, UltCast foe, Vector3 front)
        {
            WallCoords(clHit, out float a, out float z);
            // The rings grow out from the section nearest clHit.
            int sec = SecOf(Mathf.Clamp(a, -1f, 1f));
            var into = -WallOut(a);
            calls.Play(KaijuCue.BioPain, C, 0.1f, 1f);
            int ring = 0;

            // Ring r breaks sections sec - r and sec + r, and ring 0 only sec. With sec 2 the
            // order is 2; 1,3; 0,4; 5; 6.
            while (ring < 7)
            {
                bool hit = false;
                for (int side = -1; side <= 1; side += 2)
                {
                    if (ring == 0 && side > 0) continue;
                    int bu = sec + side * ring;
                    if (bu < 0 || bu >= 7 || wsec[bu].open) continue;
                    hit = true;
                    Vector3 p = WallAt(-1f + 2f * (bu + 0.5f) / 7f, wallH * 0.5f, 1f * S);
                    // This overrides the 2.4 s regrow set by Rupture.
                    Rupture(bu, p, into); wsec[bu].regrowAt = Time.time + 60f;
                    for (int k = 0; k < 12; k++)
                        Particles.Emit(true, p + Random.insideUnitSphere * 3f * S, (into + Random.insideUnitSphere * 0.5f) * Random.Range(10f, 22f) * S,
                            Color.white, foe.col, Random.Range(1f, 2.5f) * S, 0.2f * S, 0.4f, 0f, 2f, 1f);
                }
                // A ring pauses only if it broke something, so rings past both ends cost no time.
                if (hit)
                {
                    ScreenFx.Hitstop(0.05f, 0.1f);
                    var w = Wait(0.12f);
                    while (w.MoveNext()) yield return null;
                }
                ring++;
            }
            // The wall is released at once.
            wallUntil = Time.time;
            var end = Wait(0.2f);
            while (end.MoveNext()) yield return null;
        }

        /// <summary>Waits out the clash, then lets the wall go and ends the ultimate.</summary>
        private System.Collections.IEnumerator BastionClashed(UltCast cast)
        {
            // This waits until the clash is over or she is dying or dead.
            while (cast.clash != null && !cast.clash.Over && !dying && !dead)
                yield return null;
            // Clearing clBuilt lets the next clash build its wall again.
            clBuilt = false;
            if (wallOn && !dying && !dead)
            {
                // Behind runs only while the wall is still up and she is alive.
                var e = Behind();
                while (e.MoveNext()) yield return null;
            }
            // UltDone is reached on every path.
            UltDone();
        }

        // ----- VINES

        private int VineHeads
        {
            get
            {
                // Counts vines that are Whole; VinesWhole below counts those not severed.
                int n = 0;
                for (int k = 0; k < 4; k++)
                    if (vines[k].Whole) n++;
                return n;
            }
        }

        private int VinesWhole
        {
            get
            {
                int n = 0;
                for (int k = 0; k < 4; k++)
                    if (!vines[k].severed) n++;
                return n;
            }
        }

        /// <summary>
        /// Only Whole vines with at least the given acid count.
        /// </summary>
        private int VinesCharged(float least)
        {
            int n = 0;
            for (int k = 0; k < 4; k++)
                if (vines[k].Whole && vines[k].acid >= least) n++;
            return n;
        }

        private Vector3 VineFlatOut(int k)
        {
            var d = VineOut(k);
            d.y = 0f;
            // A vine pointing straight up or down falls back to right.
            return d.sqrMagnitude > 1e-4f ? d.normalized : right;
        }

        /// <summary>Grows with how long she has been rooted.</summary>
        private float VineReach(Vine v)
        {
            // At rootedK 1 the reach is 1.2 × 0.95 of the rest length, scaled by S.
            return vineRest[v.k] * S * 0.95f * (1f + 0.2f * rootedK);
        }

        private Vector3 VineHome(Vine v)
        {
            return VineRest(v.k, 10);
        }

        /// <summary>Where a vine takes hold: a small unit's centre, or a point on a
        /// giant's hide facing `from`.</summary>
        private Vector3 HoldPoint(UnitRef o, Vector3 from)
        {
            if (!o.Giant) return o.Center;
            var aim = Aim(o);
            var d = from - aim;
            d.y = 0f;
            // The hold sits 0.7 × girth out from Aim toward from; forward stands in when from is
            // directly above.
            return aim + (d.sqrMagnitude > 1e-4f ? d.normalized : Vector3.forward) * (KaijuOps.Girth(o) * 0.7f);
        }
    }
}
