using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    // Mothra's answer to a beam: a drifting swarm screen that catches a giant's
    // lance and bends it off along silk threads between its knots.
    internal sealed class MothraScales : MonoBehaviour, IBeamEvader
    {
        const int Knots = 14;
        static readonly List<MothraScales> all = new List<MothraScales>();

        UnitRef owner, firer;
        Vector3 centre, drift;
        float radius, life, age, given, glintT;
        /// <summary>
        /// -100 makes both timers start expired.
        /// </summary>
        float power = 1f, S = 1f, lastBeamAt = -100f, caughtAt = -100f;
        int beamFrame = -1;
        Color beamCol = Color.white;
        int entry;
        float nearT;
        readonly Vector3[] knot = new Vector3[Knots];
        readonly float[] phase = new float[Knots];
        readonly int[] route = new int[9];
        readonly Vector3[] strike = new Vector3[3];
        readonly List<UnitRef> near = new List<UnitRef>(8);
        readonly List<Vector3> nearWas = new List<Vector3>(8);

        internal static bool Any { get { return all.Count > 0; } }

        internal static MothraScales Spawn(UnitRef owner, Vector3 centre, float radius,
            float seconds, float scale)
        {
            GameObject o = new GameObject("TAE_MothraScales");
            MothraScales m = o.AddComponent<MothraScales>();
            m.owner = owner; m.centre = centre; m.radius = radius; m.life = seconds; m.S = scale;
            for (int i = 0; i < Knots; i++)
            {
                Vector3 k = Random.onUnitSphere;
                k.y *= 0.55f;
                // Knots sit at 35–85% of the radius, squashed vertically.
                m.knot[i] = k * (radius * Random.Range(0.35f, 0.85f));
                m.phase[i] = Random.value * 10f;
            }
            all.Add(m);
            return m;
        }

        void OnDestroy() { all.Remove(this); }

        Vector3 Knot(int i)
        {
            // Never still - the swarm moves.
            float t = Time.time * 0.6f + phase[i];
            return centre + knot[i]
                + new Vector3(Mathf.Sin(t), Mathf.Sin(t * 1.3f) * 0.6f, Mathf.Cos(t * 0.8f)) * (1.4f * S);
        }

        bool Inside(Vector3 p, float pad)
        {
            // Vertical offsets count at 0.6, so the shape reaches about 1.67 times the radius up
            // and down.
            Vector3 d = p - centre; d.y *= 0.6f;
            return d.magnitude < radius + pad;
        }

        // A hit on a defender inside a screen whose owner opposes the attacker is
        // sheltered, as long as the screen still has some power left.
        internal static bool Shelters(Component health, UnitRef attacker)
        {
            if (health == null || attacker == null) return false;
            Vector3 at = health.transform.position;
            for (int i = 0; i < all.Count; i++)
            {
                MothraScales s = all[i]; if (s == null) continue;
                if (s.power < 0.15f || s.owner == null || s.owner.unit == null) continue;
                if (!s.owner.IsEnemyOf(attacker)) continue;
                if (s.Inside(at, 8f * s.S)) return true;
            }
            return false;
        }

        // Called by a giant's lance each frame it is travelling. The first screen
        // that can answer catches it.
        internal static IBeamEvader Catch(UnitRef firer, UnitRef mark)
        {
            if (all.Count == 0 || firer == null || firer.unit == null || !firer.Giant) return null;
            Vector3 from = Behemoth.Aim(firer);
            for (int i = 0; i < all.Count; i++)
            {
                MothraScales s = all[i]; if (s == null) continue;
                if (s.owner == null || s.owner.unit == null || !s.owner.IsEnemyOf(firer)) continue;
                // A screen never shields a mark its owner is hostile to.
                if (mark != null && s.owner.IsEnemyOf(mark)) continue;
                // A screen already holding this firer keeps answering for 0.6 s after the last
                // BeamOn, skipping the power, life, position and miss checks below, so a held
                // catch does not drop when power falls under 0.45.
                if (s.firer == firer && Time.time - s.lastBeamAt < 0.6f) return s;
                if (s.power < 0.45f || s.life - s.age < 0.3f) continue;
                if (!s.Inside(from, 2f * s.S))
                {
                    // Not in the way but close to the line - the swarm curls down it.
                    if (mark == null || mark.unit == null) continue;
                    Vector3 line = Behemoth.Aim(mark) - from;
                    // u is the closest point on the segment from the firer to the mark, clamped to
                    // its ends. For example, from at the origin, mark at (10,0,0) and centre at
                    // (4,3,0) give u = 40/100 = 0.4, the point (4,0,0). Max(1) guards a
                    // zero-length line.
                    float u = Mathf.Clamp01(Vector3.Dot(s.centre - from, line)
                        / Mathf.Max(1f, line.sqrMagnitude));
                    // The negative pad requires that point to lie within 70% of the radius.
                    if (!s.Inside(from + line * u, -0.3f * s.radius)) continue;
                }
                // Now and then the screen misses a catch, then stays open for two seconds.
                if (Time.time - s.caughtAt > 2f && Random.value > 0.8f)
                {
                    // A missed catch clears the firer and stamps caughtAt, so the check below
                    // refuses every catch for the next two seconds.
                    s.caughtAt = Time.time; s.firer = null; continue;
                }
                // Take also stamps caughtAt, so a beam released within two seconds of its catch
                // leaves the screen closed until those two seconds pass. A screen that still holds
                // a firer can take a different giant's beam in that window.
                if (s.firer == null && Time.time - s.caughtAt < 2f) continue;
                s.Take(firer, from);
                return s;
            }
            return null;
        }

        void Take(UnitRef by, Vector3 from)
        {
            firer = by; caughtAt = Time.time; lastBeamAt = Time.time; given = 0f;
            // Enter at the nearest knot that is not right on top of the lance.
            float best = float.MaxValue;
            entry = 0;
            for (int i = 0; i < Knots; i++)
            {
                float d = (Knot(i) - from).magnitude;
                // Knots within 5*S of the lance get +100, so any farther knot wins over them.
                if (d < 5f * S)
                    d += 100f;
                if (d < best) { best = d; entry = i; }
            }
            // Nine route knots, three per thread, and a random direction for each
            // of the three strikes.
            for (int i = 0; i < route.Length; i++)
            {
                int k = Random.Range(0, Knots);
                // Route knots never equal the entry knot, but they may repeat among themselves; 13
                // wraps to 0.
                if (k == entry) k = (k + 1) % Knots;
                route[i] = k;
            }
            for (int i = 0; i < 3; i++) strike[i] = Random.onUnitSphere;
        }

        public bool Evading { get { return firer != null; } }

        public Vector3 Decoy { get { return Knot(entry); } }

        public void BeamOn(Vector3 from, Color col)
        {
            if (firer == null || firer.unit == null) return;
            beamCol = col;
            lastBeamAt = Time.time;
            // BeamOn may run more than once a frame; colour and lastBeamAt refresh every call, but
            // drawing, payment and tiring happen once per frame.
            if (beamFrame == Time.frameCount) return;
            beamFrame = Time.frameCount;
            float dt = Time.deltaTime;

            Vector3 k = Knot(entry);
            float big = KaijuOps.ScaleOf(firer);
            float w = 0.5f * S;
            Vector3 aim = Behemoth.Aim(firer);
            Fx.Star(k, 3.4f * S, Color.white, 0.06f);
            for (int s = 0; s < 3; s++)
            {
                // Each thread runs through three knots and out past the firer.
                Vector3 j0 = Knot(route[s * 3]), j1 = Knot(route[s * 3 + 1]), j2 = Knot(route[s * 3 + 2]);
                Vector3 strike = this.strike[s];
                // Folds the direction into the upper half and flattens it.
                strike.y = Mathf.Abs(strike.y) * 0.6f; // up and around, never along the ground
                // The three threads end at -2, 0 and +2 times the firer's scale above its aim
                // point.
                Vector3 to = aim + strike.normalized * (KaijuOps.Girth(firer) * 0.7f) + Vector3.up * ((s - 1) * 2f * big);
                Seg(k, j0, w, col);
                Seg(j0, j1, w * 0.8f, col);
                Seg(j1, j2, w * 0.7f, col);
                Seg(j2, to, w * 0.9f, col);
                // A cross-thread to the middle knot of the next strand.
                Seg(j0, Knot(route[((s + 1) % 3) * 3 + 1]), w * 0.3f,
                    Color.Lerp(col, MoPal.GoldHot, 0.5f));
                // The knots flash where the thread passes through them.
                if (Random.value < 0.5f) Fx.Star(j0, 1.8f * S, MoPal.GoldHot, 0.06f);
                if (Random.value < 0.5f) Fx.Star(j1, 1.5f * S, col, 0.06f);
                if (Random.value < 0.5f) Fx.Star(j2, 1.5f * S, MoPal.Any(), 0.06f);
                Fx.Star(to, 2.6f * S, Color.white, 0.07f); // where she meets the lance
                // Sparks and a ring where the thread ends.
                if (Random.value < dt * 14f)
                {
                    Fx3D.Sparks(to, (to - j2).normalized * -1f + Random.onUnitSphere * 0.5f,
                        6, 12f, Color.white, col, 0.05f);
                    Fx.Ring(to, Fx.Rot((j2 - to).normalized, Vector3.up),
                        0.4f * S, 4f * S, 0.2f, Pal.A(col, 0.7f), true);
                }
                if (Random.value < dt * 5f) Vfx.Light(to, col, 22f * S, 4f, 0.12f, 0f);
            }
            if (Random.value < dt * 6f) { strike[Random.Range(0, 3)] = Random.onUnitSphere; ScreenFx.Shake(0.5f, 0.12f); }

            // Turning the beam costs the firer: up to 0.15 in all per catch,
            // paid out over about 1.3 seconds.
            float pay = Mathf.Min(0.15f - given, 0.15f * dt / 1.3f);
            if (pay > 0f) { given += pay; KaijuOps.ShareOfMax(owner, firer, pay); }
            // Holding from full power drops below the catch threshold of 0.45 after 1.1 s and
            // below the shelter threshold of 0.15 after 1.7 s.
            power = Mathf.Max(0f, power - dt * 0.5f); // the screen tires while it holds

            // Sparks thrown off the knots, never falling below the cloud.
            for (int c = 0; c < 3; c++)
            {
                Vector3 at = Knot(Random.Range(0, Knots)) + Random.insideUnitSphere * (2f * S);
                Chunks.Emit(ChunkKind.Spark, at, Random.insideUnitSphere * 9f,
                    Color.white, col, 0.16f * S, 0.02f, 0.5f, 2f, 0.3f, centre.y - radius);
            }
        }

        void Seg(Vector3 a, Vector3 b, float w, Color col)
        {
            Fx.Line(a, b, w * 2.4f, Pal.A(col, 0.3f), 0.05f, true);
            Fx.Line(a, b, w, Pal.A(Color.Lerp(col, Color.white, 0.5f), 0.9f), 0.05f, true);
        }

        void Update()
        {
            float dt = Time.deltaTime, now = Time.time;
            // A paused frame neither ages nor drifts the screen.
            if (dt <= 0f) return;
            age += dt;
            // Beam stopped - release the firer and weaken the screen.
            if (firer != null && now - lastBeamAt > 0.5f)
            {
                // Capping at 0.35 puts a released screen below the 0.45 needed to catch again. It
                // can still shelter while power is at least 0.15. Power only ever falls in this
                // class.
                firer = null; power = Mathf.Min(power, 0.35f);
                // A thin ring for the threads she is unwinding.
                Fx.Ring(centre, Fx.Rot(Vector3.up, Vector3.forward), radius * 0.3f,
                    radius * 1.2f, 0.5f, Pal.A(beamCol, 0.4f), true);
            }
            // Destroying the object runs OnDestroy, which removes it from the list.
            if (age >= life || owner == null || owner.unit == null)
            {
                Destroy(gameObject);
                return;
            }
            // Fades in over 0.5 s and out over the last 1.2 s, scaled by power from 0.25 to 1. For
            // example, age 0.25, 3 s left and power 0.5 give 0.5 × 1 × 0.625 ≈ 0.31.
            float grow = Mathf.Clamp01((life - age) / 1.2f) * Mathf.Clamp01(age / 0.5f)
                * Mathf.Lerp(0.25f, 1f, power);

            nearT -= dt;
            if (nearT <= 0f)
            {
                nearT = 0.3f;
                near.Clear(); nearWas.Clear();
                // This local list is Game.Units and hides the static screen list.
                List<UnitRef> all = Game.Units;
                for (int i = 0; i < all.Count; i++)
                {
                    UnitRef r = all[i];
                    if (r == null || r.unit == null || r.Dead || !r.Giant) continue;
                    Vector3 p = Behemoth.Aim(r);
                    if (!Inside(p, 4f * S)) continue;
                    // nearWas keeps each giant's position at scan time. Velocity below is measured
                    // against it until the next rescan 0.3 s later.
                    near.Add(r); nearWas.Add(p);
                }
            }

            // She drifts a little, so the cloud is obviously a living thing.
            centre += drift * dt;
            drift = Vector3.Lerp(drift,
                new Vector3(Mathf.Sin(now * 0.31f), 0f, Mathf.Cos(now * 0.23f)) * (0.8f * S),
                1f - Mathf.Exp(-0.5f * dt));
            float ground = centre.y - radius;

            // Silk drifts down, mostly gold.
            int wisp = Mathf.RoundToInt(10f * grow + Random.value);
            Vector3 fall = new Vector3(Mathf.Sin(now * 0.5f), 0.15f * Mathf.Sin(now * 0.9f),
                Mathf.Cos(now * 0.4f)) * (1.6f * S);
            for (int i = 0; i < wisp; i++)
            {
                Vector3 d = Random.insideUnitSphere * radius;
                d.y *= 0.6f;
                Vector3 at = Random.value < 0.4f
                    ? Knot(Random.Range(0, Knots)) + Random.insideUnitSphere * (3f * S)
                    : centre + d;
                Color c = Random.value < 0.6f ? MoPal.Gold : MoPal.Any();
                Chunks.Emit(ChunkKind.Spark, at,
                    fall + Random.insideUnitSphere * (1.2f * S),
                    c, Random.value < 0.5f ? MoPal.GoldDeep : MoPal.Sky,
                    0.13f * S, 0.05f * S, Random.Range(0.9f, 1.5f), 0.25f, 0.4f, ground);
            }
            // Giants moving through the cloud drag silk along with them.
            for (int i = 0; i < near.Count; i++)
            {
                UnitRef r = near[i];
                if (r.unit == null) continue;
                Vector3 now2 = Behemoth.Aim(r);
                Vector3 vel = (now2 - nearWas[i]) / Mathf.Max(0.02f, 0.3f - nearT + dt);
                float big = KaijuOps.ScaleOf(r), gir = KaijuOps.Girth(r);
                // Only giants moving faster than 1.5 units per second drag silk.
                if (vel.magnitude < 1.5f) continue;
                for (int n = 0; n < 2; n++)
                {
                    Vector3 at = now2 + Random.onUnitSphere * (gir + Random.Range(0.5f, 3f) * big);
                    Chunks.Emit(ChunkKind.Spark, at,
                        vel * Random.Range(0.4f, 0.8f) + Vector3.Cross(Vector3.up, at - now2).normalized * (3f * S),
                        MoPal.Gold, MoPal.Any(), 0.14f * S, 0.04f * S, 0.9f, 0.3f, 0.5f, ground);
                }
            }

            // And a glint now and then where the silk catches.
            glintT -= dt;
            if (glintT <= 0f)
            {
                glintT = Random.Range(0.03f, 0.09f);
                Fx.Star(Knot(Random.Range(0, Knots)) + Random.insideUnitSphere * (3f * S),
                    Random.Range(0.6f, 1.6f) * S,
                    Pal.A(Random.value < 0.5f ? Color.white : MoPal.Any(), 0.9f * grow), 0.1f);
                if (Random.value < 0.08f)
                    Fx3D.Puff(centre + Random.insideUnitSphere * (radius * 0.7f), fall * 0.4f,
                        5f * S, 11f * S, 1.6f, Pal.A(MoPal.Gold, 0.07f * grow), Pal.A(MoPal.Gold, 0f), true);
            }
        }
    }
}
