using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    /// <summary>
    /// Space Godzilla's black hole. Opened whole it forms over a moment, grips every enemy titan in
    /// its reach and tows it in (<see cref="Gravity"/>), draws the small ones up into it, bends
    /// beams and missiles and swallows blows that pass through it, then closes by itself. A titan
    /// the horizon takes either comes back (<see cref="Reentry"/>) or is gone. Tied into a knot it
    /// is a small, held thing at the front of an ultimate clash; the winner of the clash unknots it
    /// over the loser.
    /// </summary>
    internal sealed class BlackHole : MonoBehaviour
    {
        private static readonly List<BlackHole> live = new List<BlackHole>();

        /// <summary>The newest hole still open, or null.</summary>
        internal static BlackHole Active
        {
            get
            {
                for (int i = live.Count - 1; i >= 0; i--)
                {
                    // A destroyed hole compares equal to null and is dropped here.
                    if (live[i] == null) { live.RemoveAt(i); continue; }
                    if (!live[i].over) return live[i];
                }
                return null;
            }
        }

        private sealed class Held
        {
            public UnitRef t;
            public float strain;
            public bool lost;
            // 0..1 of the slide through the horizon, once it has begun.
            public float sw;
        }

        private SpaceGodzilla owner;
        private UnitRef by;
        private float S = 1f;
        private Vector3 spin = Vector3.up;
        // The horizon's radius and the reach of the pull once formed.
        private float rh, reach;
        private bool knot, over, formedOnce;
        // k is how far it has formed (0..1) over form seconds; it then holds for Life seconds.
        private float k, form = 1.6f, holdT;
        private const float Life = 7f;
        // closeT counts up once closing has begun; shut runs from 1 to 0 over closeD.
        private float closeT = -1f, closeD = 0.9f, shut = 1f;
        private bool burst;
        private float rNow;
        private float strainVis, strainAt = -10f;
        private Color tint = SgPal.Psy;
        private readonly List<Held> held = new List<Held>();
        // The titans it has taken; they are not gripped a second time.
        private readonly List<UnitRef> taken = new List<UnitRef>();
        private List<UnitRef> near = new List<UnitRef>();
        private float scanT, smallT, spinA;
        private MeshRenderer horizon;
        private Transform horizonT;

        internal Vector3 O { get; private set; }
        internal bool Over => over;
        internal bool IsKnot => knot;
        internal bool Formed => !knot && k >= 1f && closeT < 0f;
        /// <summary>The black sphere; the lens hides it while it captures the world behind.</summary>
        internal Renderer Horizon => horizon;
        /// <summary>The radius of the horizon as it is seen now.</summary>
        internal float RhSeen => rNow * shut;
        /// <summary>How strongly the hole bends light, 0..1.</summary>
        internal float Lens => (knot ? 0.45f + 0.35f * strainVis : k) * shut;
        internal float LensRadius => Mathf.Max(0.5f, RhSeen * 5f);
        private float KnotR => 1.6f * S;
        private float PullR => knot ? 0f : reach * k * shut;

        // ----------------------------------------------------- opening

        /// <summary>A whole hole at a fixed point: rh is its horizon, reach how far its pull goes.</summary>
        internal static BlackHole Open(SpaceGodzilla owner, UnitRef by, Vector3 at, float rh, float reach, Vector3 spin, float S)
        {
            return Make(owner, by, at, rh, reach, spin, S, false);
        }

        /// <summary>A hole tied into a knot: small, held where it is put, gripping nothing.</summary>
        internal static BlackHole Knot(SpaceGodzilla owner, UnitRef by, Vector3 at, Vector3 spin, float S)
        {
            return Make(owner, by, at, 5f * S, 115f * S, spin, S, true);
        }

        private static BlackHole Make(SpaceGodzilla owner, UnitRef by, Vector3 at, float rh, float reach, Vector3 spin, float S, bool knot)
        {
            GameObject go = new GameObject("TAE_BlackHole");
            go.transform.position = at;
            BlackHole h = go.AddComponent<BlackHole>();
            h.owner = owner; h.by = by; h.O = at; h.S = Mathf.Max(0.1f, S);
            h.rh = rh; h.reach = reach; h.knot = knot;
            // A zero spin falls back to straight up.
            h.spin = spin.sqrMagnitude > 1e-4f ? spin.normalized : Vector3.up;
            h.rNow = knot ? h.KnotR : 0.15f * rh;
            h.BuildHorizon();
            // The lens is optional: without a shader it is simply not there.
            try { LensWarp.Make(h); }
            catch (System.Exception e) { Plugin.WarnOnce("bhlens", "The black hole's lens could not be made: " + e.Message); }
            live.Add(h);
            return h;
        }

        private void BuildHorizon()
        {
            Mats.Init();
            if (Mats.Solid == null) return;
            // A unit sphere of radius 0.5, scaled to the horizon every frame.
            MB m = new MB();
            const int lon = 16, lat = 10;
            for (int y = 0; y <= lat; y++)
                for (int x = 0; x <= lon; x++)
                {
                    float a = x / (float)lon * Mathf.PI * 2f, e = (y / (float)lat - 0.5f) * Mathf.PI;
                    m.V(new Vector3(Mathf.Cos(a) * Mathf.Cos(e), Mathf.Sin(e), Mathf.Sin(a) * Mathf.Cos(e)) * 0.5f, Color.black);
                }
            for (int y = 0; y < lat; y++)
                for (int x = 0; x < lon; x++)
                {
                    int a = y * (lon + 1) + x, b = a + 1, c = a + lon + 1, d = c + 1;
                    m.Quad(a, c, d, b);
                }
            GameObject g = new GameObject("horizon");
            g.transform.SetParent(transform, false);
            g.AddComponent<MeshFilter>().sharedMesh = m.ToMesh("tae_bh_horizon");
            horizon = g.AddComponent<MeshRenderer>();
            horizon.sharedMaterial = Mats.Solid;
            Fx.NoShadow(horizon);
            horizonT = g.transform;
            horizonT.localScale = Vector3.one * (2f * RhSeen);
        }

        // ----------------------------------------------------- what its owner does with it

        internal void MoveTo(Vector3 p) { O = p; transform.position = p; }

        /// <summary>The owner's own effort on it: the knot trembles with it and takes on the foe's colour.</summary>
        internal void Strain(float s, Color col)
        {
            strainVis = Mathf.Clamp01(s); tint = col; strainAt = Time.time;
        }

        /// <summary>A whole hole drawn in to a knot lets go of everything it held.</summary>
        internal void ToKnot()
        {
            if (knot || over) return;
            knot = true;
            ReleaseAll(false);
        }

        /// <summary>A knot opened into a whole hole where it stands; it forms again, quickly.</summary>
        internal void Unknot(float rh, float reach)
        {
            if (over) return;
            knot = false; this.rh = rh; this.reach = reach;
            k = 0f; form = 0.5f; holdT = 0f; formedOnce = false;
            closeT = -1f; shut = 1f;
        }

        /// <summary>Collapses at once.</summary>
        internal void Implode()
        {
            if (over || (closeT >= 0f && closeD <= 0.35f)) return;
            closeT = 0f; closeD = 0.35f; burst = true;
        }

        /// <summary>Closes over a moment; with burst it goes out with a flash.</summary>
        internal void Close(bool burst)
        {
            if (over || closeT >= 0f) return;
            closeT = 0f; closeD = 0.9f; this.burst = burst;
        }

        // ----------------------------------------------------- what the titans ask of it

        internal bool Holding(UnitRef t) { return Find(t) != null; }

        /// <summary>The strain on a held titan, 0..1; 0 for one it does not hold.</summary>
        internal float Strain(UnitRef t)
        {
            Held e = Find(t);
            return e != null ? e.strain : 0f;
        }

        private Held Find(UnitRef t)
        {
            if (t == null) return null;
            for (int i = 0; i < held.Count; i++) if (held[i].t == t) return held[i];
            return null;
        }

        // ----------------------------------------------------- the field, for everything else

        /// <summary>The pull on a free body at p, toward the centre.</summary>
        internal static Vector3 Accel(Vector3 p)
        {
            BlackHole h = Active;
            return h != null ? h.AccelAt(p) : Vector3.zero;
        }

        private Vector3 AccelAt(Vector3 p)
        {
            Vector3 d = O - p;
            float r = d.magnitude, R = Mathf.Max(PullR, LensRadius * 2f), rs = Mathf.Max(0.1f, RhSeen);
            if (r > R || r < 1e-3f) return Vector3.zero;
            // Inverse square, flat inside the horizon, fading out over the last 30% of the reach.
            float g = 90f * S * Lens * (rs / Mathf.Max(r, rs)) * (rs / Mathf.Max(r, rs)) * (1f - Fx.SS(0.7f * R, R, r));
            return d / r * g;
        }

        internal static bool Inside(Vector3 p)
        {
            BlackHole h = Active;
            return h != null && (p - h.O).sqrMagnitude < h.RhSeen * h.RhSeen;
        }

        /// <summary>
        /// Bends a ray from a to b: path gets the point where it enters the lens (index split) and
        /// the curve from there. The ray is doomed when it falls through the horizon. False when
        /// it passes clear.
        /// </summary>
        internal static bool Bend(Vector3 a, Vector3 b, Vector3[] path, out int count, out int split, out bool doomed)
        {
            count = 0; split = 0; doomed = false;
            BlackHole h = Active;
            if (h == null || path == null || path.Length < 4) return false;
            return h.BendPath(a, b, path, out count, out split, out doomed);
        }

        private bool BendPath(Vector3 a, Vector3 b, Vector3[] path, out int count, out int split, out bool doomed)
        {
            count = 0; split = 0; doomed = false;
            float rs = RhSeen, R = LensRadius, pull = Lens;
            if (pull < 0.05f || rs < 0.05f) return false;
            Vector3 d = b - a;
            float L = d.magnitude;
            if (L < 0.01f) return false;
            d /= L;
            float tc = Vector3.Dot(O - a, d);
            // A ray that never comes within the lens is left alone.
            if ((a + d * Mathf.Clamp(tc, 0f, L) - O).sqrMagnitude > R * R) return false;
            float perp2 = (a + d * tc - O).sqrMagnitude;
            float t0 = Mathf.Max(0f, tc - Mathf.Sqrt(Mathf.Max(0f, R * R - perp2)));
            if (t0 >= L) return false;
            path[0] = a;
            path[1] = a + d * t0;
            split = 1;
            int n = 2;
            Vector3 p = path[1], dir = d;
            float left = L - t0, step = left / (path.Length - 2);
            // A ray passing at b from the centre turns by about 2.4 rs / b in all.
            float kb = 1.2f * rs * pull;
            while (n < path.Length && left > 1e-4f)
            {
                Vector3 to = O - p;
                float r = to.magnitude;
                if (r <= rs) { doomed = true; break; }
                Vector3 inward = to / r;
                dir += (inward - dir * Vector3.Dot(inward, dir)) * (kb / (r * r) * step);
                dir.Normalize();
                float s = Mathf.Min(step, left);
                p += dir * s; left -= s;
                path[n++] = p;
            }
            count = n;
            return count >= 3;
        }

        /// <summary>
        /// A blow whose line runs through the horizon falls into it, and so does one at a body the
        /// horizon is already taking. The hole's own owner is never refused.
        /// </summary>
        internal static bool Swallows(UnitRef attacker, UnitRef t)
        {
            BlackHole h = Active;
            if (h == null || attacker == null || t == null || attacker == h.by) return false;
            Held e = h.Find(t);
            if (e != null && e.sw > 0f) return true;
            float rs = h.RhSeen;
            if (rs < 0.1f) return false;
            Vector3 a = Ultimate.Mid(attacker), b = Ultimate.Mid(t), ab = b - a;
            float L2 = ab.sqrMagnitude;
            float q = L2 > 1e-6f ? Mathf.Clamp01(Vector3.Dot(h.O - a, ab) / L2) : 0f;
            return (a + ab * q - h.O).sqrMagnitude < rs * rs;
        }

        /// <summary>
        /// Where the lens takes its picture from for a point p of its disc, in the viewport of cam:
        /// what is seen at a distance r from the centre comes from r - r0²/r, so light from behind
        /// the hole rings it and the far side shows mirrored close in. s fades the disc out at its rim.
        /// </summary>
        internal Vector2 LensUV(Camera cam, Vector3 p, Vector3 vc, float r0, out float s, float rLen)
        {
            Vector3 vp = cam.WorldToViewportPoint(p);
            float aspect = cam.aspect > 0f ? cam.aspect : 1f;
            Vector2 c = new Vector2(vc.x, vc.y);
            // Distances are measured with x in the same units as y.
            Vector2 d = new Vector2((vp.x - vc.x) * aspect, vp.y - vc.y);
            float r = d.magnitude;
            s = 1f - Fx.SS(0.65f, 1f, r / Mathf.Max(1e-4f, rLen));
            if (r < 1e-5f) return c;
            Vector2 src = d * ((r - r0 * r0 / r) / r);
            Vector2 uv = c + new Vector2(src.x / aspect, src.y);
            return new Vector2(Mathf.Clamp01(uv.x), Mathf.Clamp01(uv.y));
        }

        // ----------------------------------------------------- every frame

        private void Update()
        {
            if (over) return;
            // Between battles nothing of it is left.
            if (!Game.BattleRunning) { Finish(false); return; }
            float dt = Time.deltaTime;
            if (!knot && k < 1f) k = Mathf.Min(1f, k + dt / Mathf.Max(0.05f, form));
            if (closeT >= 0f)
            {
                closeT += dt;
                shut = 1f - Fx.SS(0f, closeD, closeT);
                if (closeT >= closeD) { Finish(burst); return; }
            }
            else if (!knot && k >= 1f)
            {
                if (!formedOnce) { formedOnce = true; OnFormed(); }
                holdT += dt;
                if (holdT >= Life) Close(true);
            }
            float want = knot ? KnotR * (1f + 0.15f * strainVis) : rh * Mathf.Max(0.15f, k);
            // The horizon eases toward its size; a whole hole tied into a knot shrinks in a moment.
            rNow = Mathf.MoveTowards(rNow, want, Mathf.Max(rh, KnotR) * 2.5f * dt);
            if (Time.time - strainAt > 0.25f) strainVis = Mathf.MoveTowards(strainVis, 0f, dt * 2f);
            transform.position = O;
            if (horizonT != null)
            {
                // A knot under strain trembles.
                float wob = knot ? 1f + 0.12f * strainVis * Mathf.Sin(Time.time * 47f) : 1f;
                horizonT.localScale = Vector3.one * (2f * RhSeen * wob);
            }
            Chunks.Well(O, Mathf.Max(PullR * 0.6f, LensRadius * 1.5f), RhSeen, 30f * S * Lens, spin);
            Draw(dt);
            if (!knot && closeT < 0f) Pull(dt);
        }

        private void OnFormed()
        {
            ScreenFx.Shake(1.4f, 0.5f);
            Anime.ImpactFrames(O, tint, 2, 0.08f);
            Fx3D.Flash(O, SgPal.Psy, 120f * S, 6f, 0.5f);
            Sfx.Cue(KaijuCue.PowerBlast, O, 0.7f);
        }

        // The pull: titans are gripped and towed, the small ones drawn up into it.
        private void Pull(float dt)
        {
            float R = PullR;
            scanT -= dt;
            if (scanT <= 0f)
            {
                scanT = 0.25f;
                near = Ultimate.Around(by, O, R);
                for (int i = 0; i < near.Count; i++)
                {
                    UnitRef t = near[i];
                    if (!t.Giant || Find(t) != null || taken.Contains(t)) continue;
                    held.Add(new Held { t = t });
                    Gravity.Begin(t, this);
                }
            }
            for (int i = held.Count - 1; i >= 0; i--)
            {
                Held e = held[i];
                UnitRef t = e.t;
                if (t == null || t.unit == null || t.Dead) { held.RemoveAt(i); continue; }
                Vector3 m = Ultimate.Mid(t);
                float flat = Hydra.Flat(m, O);
                // Out beyond the pull it has got away.
                if (flat > R * 1.15f) { held.RemoveAt(i); Gravity.End(t); continue; }
                float take = RhSeen + 0.5f * KaijuOps.Girth(t);
                float close = 1f - Mathf.Clamp01((flat - take) / Mathf.Max(1f, R - take));
                // The strain builds faster the closer it is: 8 s at the rim, under 2 s at the horizon.
                e.strain = Mathf.Min(1f, e.strain + dt * (0.12f + 0.45f * close));
                if (e.strain >= 1f && !e.lost) { e.lost = true; Gravity.Losing(t); }
                float speed = (e.lost ? 16f : Mathf.Lerp(2f, 12f, e.strain)) * S;
                KaijuOps.Shift(t, Gravity.Toward(this, m) * Mathf.Min(speed * dt, Mathf.Max(0f, flat)));
                if (!e.lost || flat > take) continue;
                // At the horizon it is drawn through, thinning as it goes, and then it is taken.
                e.sw = Mathf.Min(1f, e.sw + dt / 0.7f);
                KaijuSqueeze.Squeeze(t, m, Vector3.one * Mathf.Lerp(1f, 0.15f, e.sw), Vector3.Lerp(m, O, e.sw));
                if (e.sw >= 1f) { held.RemoveAt(i); Take(t); }
            }
            smallT -= dt;
            if (smallT > 0f) return;
            smallT = 0.2f;
            for (int i = 0; i < near.Count; i++)
            {
                UnitRef t = near[i];
                if (t == null || t.unit == null || t.Dead || t.Giant) continue;
                Vector3 d = O - t.Center;
                float r = d.magnitude;
                if (r < RhSeen * 1.3f)
                {
                    Ultimate.Strike(owner, by, t, 100000f, Vector3.zero);
                    continue;
                }
                float close = 1f - Mathf.Clamp01(r / Mathf.Max(1f, R));
                t.Push(d / r * Mathf.Lerp(2f, 8f, close));
            }
        }

        private void Take(UnitRef t)
        {
            taken.Add(t);
            Anime.ImpactFrames(O, tint, 3, 0.08f);
            Anime.BurstLines(O, Color.white, 30f * S, 40, 0.3f);
            ScreenFx.Shake(1.6f, 0.5f);
            Sfx.Cue(KaijuCue.ClashExplosion, O, 0.9f);
            if (Reentry.Eligible(t))
            {
                // Taken up, so the return's holds keep it where it vanished and its release lets it go.
                KaijuOps.Take(t);
                Reentry.Begin(t, this, O, by);
            }
            else Gravity.Consume(t, by);
        }

        private void ReleaseAll(bool closing)
        {
            for (int i = 0; i < held.Count; i++)
            {
                UnitRef t = held[i].t;
                if (t == null || t.unit == null || t.Dead) continue;
                // Godzilla, dragged to the brink and let go when it shut, lives through it - barely.
                if (closing && held[i].lost && t.beast != null) t.beast.HorizonSurvived(by);
                else Gravity.End(t);
            }
            held.Clear();
        }

        private void Finish(bool flash)
        {
            if (over) return;
            over = true;
            ReleaseAll(true);
            Chunks.WellOff();
            if (flash)
            {
                Fx3D.Flash(O, Color.white, 160f * S, 10f, 0.5f);
                Anime.Flare(O, tint, 10f * S, 0.4f);
                Anime.BurstLines(O, SgPal.Psy, 50f * S, 50, 0.35f);
                ScreenFx.Shake(1.2f, 0.4f);
                Sfx.Cue(KaijuCue.PowerBlast, O, 0.8f);
            }
            live.Remove(this);
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            live.Remove(this);
            if (over) return;
            over = true;
            held.Clear();
            Chunks.WellOff();
        }

        // The look: the photon ring, the disc turning round it and streaks falling in.
        private void Draw(float dt)
        {
            float rs = RhSeen, l = Lens;
            if (rs < 0.05f) return;
            Color col = Color.Lerp(SgPal.Psy, tint, knot ? 0.5f * strainVis : 0.25f);
            Glyphs.Glow(O, rs * 1.02f, rs * (1.6f + 0.4f * l), Pal.A(col, 0.45f * l + 0.15f), 0f, true);
            Glyphs.Glow(O, rs * 0.98f, rs * 1.15f, Pal.A(Color.white, 0.5f * l), 0f, true);
            // The disc lies across the spin axis.
            Vector3 ax = spin, u0 = Vector3.Cross(ax, Vector3.up);
            if (u0.sqrMagnitude < 1e-4f) u0 = Vector3.Cross(ax, Vector3.right);
            u0.Normalize();
            Vector3 v0 = Vector3.Cross(ax, u0);
            spinA += dt * (1.5f + 3f * l);
            for (int band = 0; band < 2; band++)
            {
                int id = Glyphs.RibbonBegin();
                float rr = rs * (1.7f + 0.9f * band);
                for (int j = 0; j <= 24; j++)
                {
                    float a = j / 24f * Mathf.PI * 2f + spinA * (band == 0 ? 1f : 0.6f);
                    Glyphs.RibbonPoint(O + (u0 * Mathf.Cos(a) + v0 * Mathf.Sin(a)) * rr, rs * (0.35f - 0.12f * band), 0.5f + 0.5f * Mathf.Sin(a * 3f + spinA));
                }
                Glyphs.RibbonEnd(id, Pal.A(band == 0 ? col : SgPal.Magenta, 0.55f * l), 0f, true);
            }
            if (Random.value < dt * 12f * l)
            {
                Vector3 f = O + Random.onUnitSphere * (rs * Random.Range(3f, 6f));
                Glyphs.Line(f, Vector3.Lerp(f, O, 0.7f), 0.08f * S, Pal.A(col, 0.7f), 0.12f, true);
            }
            Vfx.Light(O, col, 30f * S + rs * 6f, 2f + 3f * l, 0f);
        }
    }
}
