/*
 * While the clash's grow value is above 0.45, each side fires salvos at the other on its own
 * countdown. Salvo picks a shot kind, count and flight time from which creature part the firer
 * has, then queues the shots with staggered start times. Tick flies every queued shot along a
 * quadratic curve, draws it, and then either lands it or turns it into a glancing deflection.
 * Shots already in the air keep flying and landing after grow falls back; only new salvos stop.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    // Ranged salvos the two sides of a clash trade while it builds. Each kind
    // of kaiju fires its own sort of shot, and some shots are batted away
    // before they land.
    internal sealed class ClashCrossfire
    {
        /// <summary>
        /// Seconds left until side a's next salvo. It starts at zero, so the first Tick above the
        /// threshold fires at once.
        /// </summary>
        private float nextA;
        private float nextB;

        internal void Tick(UltCast a, UltCast b, float grow, float dt)
        {
            // With a cast or its unit missing, nothing runs at all, including shots already in
            // flight.
            if (a == null || b == null || a.who == null || b.who == null) return;
            // At or below 0.45 the countdowns freeze rather than reset.
            if (grow > 0.45f)
            {
                nextA -= dt; nextB -= dt;
                if (nextA <= 0f)
                {
                    // The interval shrinks as grow rises: at grow 0.5 the base is 0.925 s, and at
                    // 1 it is 0.55 s, which the jitter turns into about 0.44 to 0.69 s.
                    nextA = Mathf.Lerp(1.3f, 0.55f, grow) * UnityEngine.Random.Range(0.8f, 1.25f);
                    Salvo(a, b, grow);
                }
                if (nextB <= 0f)
                {
                    nextB = Mathf.Lerp(1.3f, 0.55f, grow) * UnityEngine.Random.Range(0.8f, 1.25f);
                    Salvo(b, a, grow);
                }
            }
            float now = Time.time;
            // The loop runs backwards so RemoveAt does not skip an entry. A shot marked done is
            // only removed on the following Tick.
            for (int i = shots.Count - 1; i >= 0; i--)
            {
                Shot s = shots[i];
                if (s.done) { shots.RemoveAt(i); continue; }
                if (s.deflecting) { Deflected(s, dt); continue; }
                // Staggered shots have t0 in the future, so f is negative and they are neither
                // drawn nor moved yet.
                float f = (now - s.t0) / s.dur;
                if (f < 0f) continue;
                // They move; the shots follow them rather than sticking where
                // they were fired.
                if (s.at != null && s.at.unit != null && !s.at.Dead)
                    s.to = Vector3.Lerp(s.to, Ultimate.Mid(s.at) + UnityEngine.Random.insideUnitSphere * 0.3f, 0.2f);
                // The tail point sits 6% of the flight behind the head, clamped at the launch
                // point early on, so each frame draws a short segment.
                Vector3 pos = Bez(s.from, s.ctrl, s.to, Mathf.Clamp01(f));
                Vector3 prev = Bez(s.from, s.ctrl, s.to, Mathf.Clamp01(f - 0.06f));
                Draw(s, prev, pos);
                // A running shot can be swatted while it is still in the air.
                if (s.swatted && f > 0.8f)
                {
                    // The target may be gone by the time the shot arrives.
                    IClashSwatter hit = (s.at != null && s.at.unit != null) ? Swatter(s.at) : null;
                    // Swat gets the point where the shot was met.
                    if (hit != null) hit.Swat(pos);
                    s.deflecting = true;
                    Vector3 inb = (s.to - s.from).normalized;
                    // The sideways axis is horizontal and at right angles to the incoming path,
                    // with left or right picked at random.
                    Vector3 side = Vector3.Cross(Vector3.up, inb).normalized * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
                    // The mix of 1.2 sideways, 0.6 up and 0.4 back makes the shot glance off and
                    // away rather than reverse.
                    s.deflect = (side * 1.2f + Vector3.up * 0.6f - inb * 0.4f).normalized;
                    // From now on from holds the deflected shot's current position, which
                    // Deflected moves.
                    s.from = pos; s.defT = 0f;
                    Fx3D.Sparks(pos, s.deflect, 10, 12f, Color.white, s.col, 0.05f);
                    Glyphs.Star(pos, 2.2f * s.size, Pal.A(Color.Lerp(s.col, Color.white, 0.5f), 0.8f), 0.08f);
                    Sfx.Cue(KaijuCue.Smack, pos, 0.4f);
                    continue;
                }
                // Land runs once per shot, because done stops any further handling.
                if (f >= 1f) { s.done = true; Land(s); }
            }
        }
        /// <summary>
        /// The first creature part found decides the kind, in the order mech, hydra, sgod, bio,
        /// levi, and otherwise Bolt. For example, a mech at grow 0.6 fires 4 + (int)2.4 = 6
        /// missiles.
        /// </summary>
        private void Salvo(UltCast from, UltCast to, float grow)
        {
            UnitRef gg = from.who, tt = to.who;
            if (gg.unit == null || gg.Dead || tt.unit == null || tt.Dead) return;
            Kind kind;
            int n;
            float flight;
            Color col = from.col, core = from.core;
            if (gg.mech != null) { kind = Kind.Missile; n = 4 + (int)(4f * grow); flight = 0.7f; }
            else if (gg.hydra != null) { kind = Kind.Lightning; n = 2 + (int)(2f * grow); flight = 0.25f; }
            else if (gg.sgod != null) { kind = Kind.Shard; n = 3 + (int)(3f * grow); flight = 0.55f; }
            else if (gg.bio != null) { kind = Kind.Glob; n = 2 + (int)(2f * grow); flight = 0.8f; }
            else if (gg.levi != null) { kind = Kind.Spine; n = 4 + (int)(3f * grow); flight = 0.5f; }
            else { kind = Kind.Bolt; n = 2 + (int)(2f * grow); flight = 0.45f; }
            Vector3 from2 = Ultimate.Mid(gg), to2 = Ultimate.Mid(tt);
            float girth = KaijuOps.Girth(gg), targ = KaijuOps.Girth(tt);
            // Only targets that can meet a shot get the chance to bat it away.
            bool meet = tt.beast != null || tt.mech != null || tt.orga != null || tt.levi != null
                || tt.gigan != null || tt.sgod != null || tt.dest != null;
            for (int i = 0; i < n; i++)
            {
                // Shots leave from a random point within half the firer's girth, raised by 0.3
                // girth.
                Vector3 o = from2 + UnityEngine.Random.insideUnitSphere * girth * 0.5f + Vector3.up * girth * 0.3f;
                Vector3 dst = to2 + UnityEngine.Random.insideUnitSphere * targ * 0.45f;
                // A missile's curve has to read from the ground, so it climbs
                // and puts the apex well above the midpoint.
                float lift = kind == Kind.Missile ? 1.1f : (kind == Kind.Spine || kind == Kind.Glob ? 0.6f : 0.12f);
                // The control point is lifted by 0.35 × distance × lift. For a 20-unit missile
                // shot that is 7.7 units, and the curve's apex ends up half of that above the
                // straight line.
                Vector3 ctrl = (o + dst) * 0.5f + Vector3.up * (Vector3.Distance(o, dst) * 0.35f * lift) + UnityEngine.Random.insideUnitSphere * girth * lift;
                // Whether a shot will be swatted is fixed at launch, with a 45% chance and only
                // for targets that can meet it.
                shots.Add(new Shot {
                    from = o, to = dst, ctrl = ctrl, kind = kind, col = col, core = core, at = tt,
                    t0 = Time.time + i * (kind == Kind.Missile ? 0.08f : 0.12f),
                    dur = flight * UnityEngine.Random.Range(0.85f, 1.15f),
                    size = Mathf.Max(0.5f, girth * 0.12f),
                    swatted = meet && UnityEngine.Random.value < 0.45f });
            }
            // One launch sound plays per salvo, not per shot.
            if (kind == Kind.Missile) Sfx.MechSound(MechCue.MissileLaunch, from2, 0.6f);
            else Sfx.Play(Sfx.Whoosh, from2, 0.5f, 0.8f);
        }
        /// <summary>
        /// p0 is the trail end and p the head. Lightning instead draws from the shot's from point
        /// to the head.
        /// </summary>
        private void Draw(Shot s, Vector3 p0, Vector3 p)
        {
            float sz = s.size;
            switch (s.kind)
            {
                case Kind.Missile:
                    Glyphs.Line(p0, p, sz * 0.25f, Pal.A(new Color(1f, 0.85f, 0.6f), 0.9f), 0f, true);
                    Glyphs.Glow(p, 0.05f, sz * 0.9f, Pal.A(new Color(1f, 0.6f, 0.2f), 0.8f), 0f, true);
                    if (UnityEngine.Random.value < 0.5f)
                        Fx3D.Puff(p0, Vector3.up * 0.5f, sz * 0.3f, sz * 1.2f, 0.7f,
                            new Color(0.85f, 0.85f, 0.85f, 0.5f), new Color(0.5f, 0.5f, 0.5f, 0f), false);
                    break;
                case Kind.Lightning:
                    Glyphs.Bolt(s.from, p, sz * 0.18f, Pal.A(s.col, 0.95f), s.core, sz * 1.2f, 1, 0f);
                    break;
                case Kind.Shard:
                    Glyphs.Line(p0, p, sz * 0.45f, Pal.A(s.col, 0.9f), 0f, true);
                    Glyphs.Star(p, sz * 1.1f, Pal.A(s.core, 0.6f), 0f);
                    break;
                case Kind.Glob:
                    Glyphs.Glow(p, 0.05f, sz * 1.2f, Pal.A(s.col, 0.85f), 0f, true);
                    if (UnityEngine.Random.value < 0.4f)
                        Chunks.Emit(ChunkKind.Blood, p, (p - p0) * 5f, s.col, s.core, sz * 0.25f, sz * 0.1f, 0.5f, 9f, 0.3f);
                    break;
                case Kind.Spine:
                    Glyphs.Line(p0, p, sz * 0.2f, new Color(0.75f, 0.72f, 0.65f, 0.95f), 0f);
                    break;
                default:
                    Glyphs.Line(p0, p, sz * 0.5f, Pal.A(s.col, 0.85f), 0f, true);
                    Glyphs.Line(p0, p, sz * 0.18f, Pal.A(s.core, 1f), 0f, true);
                    Glyphs.Glow(p, 0.05f, sz * 1.4f, Pal.A(s.col, 0.6f), 0f, true);
                    break;
            }
        }
        /// <summary>
        /// The shot moves at 40 × size units per second and sags as deflect gains a downward part.
        /// It ends after 0.35 s, about 14 units for size 1.
        /// </summary>
        private void Deflected(Shot s, float dt)
        {
            s.defT += dt;
            Vector3 prev = s.from;
            s.from += s.deflect * (40f * s.size * dt);
            s.deflect += Vector3.down * (0.8f * dt);
            Draw(s, prev, s.from);
            if (s.defT > 0.35f) { s.done = true; Fx3D.Sparks(s.from, Vector3.up, 6, 8f, Color.white, s.col, 0.04f); }
        }
        private void Land(Shot s)
        {
            Vector3 p = s.to;
            float sz = s.size;
            // Off-screen landings skip every effect, including the target's chance to cry out.
            if (!Vfx.Seen(p, sz * 4f)) return;
            switch (s.kind)
            {
                case Kind.Missile:
                    VfxKit.Explosion(p, sz * 0.9f, BlastKind.Fire);
                    Sfx.MechSound(MechCue.MissileImpact, p, 0.45f);
                    break;
                case Kind.Lightning:
                    Fx3D.Sparks(p, Vector3.up, 12, 10f, Color.white, s.col, 0.05f);
                    break;
                case Kind.Glob:
                    for (int i = 0; i < 6; i++)
                        Chunks.Emit(ChunkKind.Blood, p, UnityEngine.Random.insideUnitSphere * 4f, s.col, s.core, sz * 0.25f, sz * 0.1f, 0.6f, 9f, 0.3f);
                    break;
                default:
                    Fx3D.Sparks(p, Vector3.up, 10, 10f, s.core, s.col, 0.05f);
                    Glyphs.Star(p, sz * 1.6f, Pal.A(s.core, 0.7f), 0.08f);
                    break;
            }
            // Now and then the target cries out at a landing shot.
            if (UnityEngine.Random.value < 0.15f && s.at != null && s.at.unit != null && !s.at.Dead)
                KaijuOps.Cry(s.at, p, 0.4f);
        }
        // Who on the receiving end bats a shot away.
        private static IClashSwatter Swatter(UnitRef t)
        {
            // Only these two parts do a Swat. Other targets that can meet a shot still deflect it,
            // with no Swat call.
            if (t.orga != null) return t.orga;
            if (t.dest != null) return t.dest;
            return null;
        }
        /// <summary>
        /// This is a quadratic Bezier curve: it gives a at t = 0 and b at t = 1, and at t = 0.5 it
        /// gives 0.25a + 0.5c + 0.25b.
        /// </summary>
        private static Vector3 Bez(Vector3 a, Vector3 c, Vector3 b, float t)
        {
            float k = 1f - t;
            return k * k * a + 2f * k * t * c + t * t * b;
        }
        /// <summary>
        /// Shard, Spine and Bolt all land through Land's default branch.
        /// </summary>
        private enum Kind { Missile, Bolt, Lightning, Shard, Glob, Spine }
        /// <summary>
        /// For a deflected shot, from is its live position and deflect its velocity direction.
        /// </summary>
        private sealed class Shot
        {
            public Vector3 from, to, ctrl, deflect;
            public float t0, dur, size;
            public Kind kind;
            public Color col, core;
            public bool swatted, done, deflecting;
            public UnitRef at;
            public float defT;
        }
        private readonly List<Shot> shots = new List<Shot>(64);
    }
}
