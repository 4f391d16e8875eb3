/*
 * Draws a fading ribbon between two moving points as two dynamic meshes: an alpha-blended one on
 * the object and an additive one on a child named "glow". Each Push from the caller appends a
 * segment once the outer point has moved far enough, extends the running path distance, updates
 * the width-based scale and occasionally spawns element-specific particles. Each LateUpdate
 * expires old segments and narrows the rest by age into static scratch arrays. It then has one
 * builder per element lay colour bands across them through Band and Cross, and writes the results
 * to the meshes. The object destroys itself once released and fewer than two segments remain.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio;

/// <summary>
/// A streak swept between two anchor hands. It holds a live polyline of segments, records the
/// distance travelled along the path, and fades each segment out over its life, so one component
/// serves water, flame, steel, stillness and divine streaks alike: only the look differs.
/// <see cref="Push"/> appends; once pushing stops or <see cref="Release"/> is called, the streak
/// fades out and is removed.
/// </summary>
internal class Ribbon : MonoBehaviour
{
    /// <summary>
    /// Cap on stored segments: Push drops the oldest at this count, and the static scratch arrays
    /// share this size, so n never exceeds their length.
    /// </summary>
    private const int MaxS = 72;
    /// <summary>
    /// Segments are kept oldest first; index 0 is what expiry and overflow remove.
    /// </summary>
    private readonly List<S> s = new(MaxS);
    private struct S
    {
        /// <summary>
        /// a is the inner point and b the outer point. born is the Time.time of the append, and v
        /// is the running distance the outer point has travelled up to this segment.
        /// </summary>
        public Vector3 a, b;
        public float born, v;
    }
    /// <summary>
    /// Shared by every Ribbon: LateUpdate fills pa, pb, age and vv for its own segments, and Band
    /// and Cross read them within the same call, so nothing in them carries over between frames.
    /// </summary>
    private static readonly Vector3[] pa = new Vector3[MaxS], pb = new Vector3[MaxS];
    private static readonly float[] age = new float[MaxS], vv = new float[MaxS];
    /// <summary>
    /// Per-segment band limits and end colours; Band evaluates its delegates into these once before
    /// emitting geometry.
    /// </summary>
    private static readonly float[] u0 = new float[MaxS], u1 = new float[MaxS];
    private static readonly Color[] k0 = new Color[MaxS], k1 = new Color[MaxS];
    private Element el;
    /// <summary>
    /// scale is the hand spread clamped to 0.6..3 and sizes the decorations; decoAcc is distance
    /// travelled since the last decoration.
    /// </summary>
    private float life, scale = 1f, lastPush, seed, decoAcc;
    private bool released, still;
    private Mesh meshA, meshB;
    /// <summary>
    /// A's contents go to meshA (Mats.Alpha) and B's to meshB (Mats.Add); both are cleared and
    /// refilled every frame.
    /// </summary>
    private readonly MB A = new(), B = new();

    public static Ribbon Spawn(Element el, float life, bool still = false)
    {
        Mats.Init();
        var go = new GameObject("TAE_Ribbon"); var r = go.AddComponent<Ribbon>();
        // lastPush starts at now so the 0.3 s auto-release in LateUpdate counts from spawn; seed,
        // in 0..50, shifts the animated phases so concurrent ribbons don't move in step.
        r.el = el; r.life = life; r.still = still; r.seed = Random.value * 50; r.lastPush = Time.time;
        r.meshA = NewMesh(); r.meshB = NewMesh();
        go.AddComponent<MeshFilter>().sharedMesh = r.meshA;
        Renderer ra = go.AddComponent<MeshRenderer>(); ra.sharedMaterial = Mats.Alpha; Fx.NoShadow(ra);
        var gl = new GameObject("glow"); gl.transform.SetParent(go.transform, false);
        gl.AddComponent<MeshFilter>().sharedMesh = r.meshB;
        Renderer rb = gl.AddComponent<MeshRenderer>(); rb.sharedMaterial = Mats.Add; Fx.NoShadow(rb);
        return r;
    }
    private static Mesh NewMesh()
    {
        // Marked dynamic because it is rewritten every frame; because of HideAndDontSave it is not
        // freed with the GameObject, which is why OnDestroy destroys it.
        var m = new Mesh(); m.MarkDynamic(); m.hideFlags = HideFlags.HideAndDontSave; return m;
    }
    /// <summary>Append the two anchor hands' world positions at this frame's hand spread — that is
    /// what makes the streak's width follow the hands.</summary>
    public void Push(Vector3 inner, Vector3 outer)
    {
        // Set before the distance test, so hands held still keep the ribbon alive even though no
        // segment is added.
        lastPush = Time.time;
        // The first segment starts the path at distance 0 and triggers neither decoration nor a
        // scale update.
        if (s.Count == 0) { s.Add(new S { a = inner, b = outer, born = Time.time, v = 0 }); return; }
        var last = s[s.Count - 1];
        // Only the outer point's motion counts, measured from the last stored segment, so small
        // moves add up: 0.02 then another 0.02 in the same direction gives 0.04 and is accepted.
        float step = (outer - last.b).magnitude; if (step < 0.03f) return;
        if (s.Count >= MaxS) s.RemoveAt(0);
        // v accumulates the step, e.g. 1.20 + 0.05 = 1.25; the builders use v as a phase so
        // patterns stay fixed to the path rather than to the segment index.
        s.Add(new S { a = inner, b = outer, born = Time.time, v = last.v + step });
        decoAcc += step;
        // E.g. a spread of 0.4 gives 0.6, a spread of 5 gives 3.
        scale = Mathf.Clamp((outer - inner).magnitude, 0.6f, 3f);
        Decorate(last, inner, outer);
    }
    /// <summary>Left go, it fades out over its life and is removed.</summary>
    public void Release() => released = true;

    /// <summary>
    /// Fires once decoAcc reaches the element's interval, then resets it to zero, discarding any
    /// overshoot.
    /// </summary>
    private void Decorate(S l, Vector3 a, Vector3 b)
    {
        // Any element not listed, such as steel, uses 1.2. E.g. flame with steps of 0.1 decorates
        // on the fifth step (0.5 ≥ 0.42).
        float every = el == Element.Water ? 0.75f : el == Element.Flame ? 0.42f : el == Element.Divine ? 0.5f : 1.2f;
        if (decoAcc < every) return;
        decoAcc = 0;
        // fwd is the outer point's travel since the previous segment; across runs from inner to
        // outer.
        Vector3 fwd = (b - l.b).normalized, across = (b - a).normalized;
        switch (el)
        {
            case Element.Water:
                Fx.WaveCurl(b - across * (scale * 0.1f), fwd, across, Random.Range(0.3f, 0.5f) * scale);
                Fx.Droplets(b, across + fwd * 0.6f, 3, 5);
                if (Random.value < 0.35f) Fx3D.Flash(b, Pal.WaterLight, 3.5f * scale, 1.6f, 0.18f);
                break;
            case Element.Flame:
                Fx.FlameTongue(Vector3.Lerp(a, b, Random.Range(0.6f, 1f)), (across + Vector3.up * 0.7f + fwd * 0.4f).normalized,
                    Random.Range(0.32f, 0.55f) * scale, 0.45f);
                Fx.Sparks(b, across + fwd, 3, 7, Pal.FlameCore, Pal.FlameRed, 0.05f);
                if (Random.value < 0.4f) Fx.Embers(b, 1, 0.2f);
                if (Random.value < 0.5f) Fx3D.Flash(b, Pal.FlameOrange, 4f * scale, 2.2f, 0.18f);
                break;
            case Element.Still:
                Fx.Mote(Vector3.Lerp(a, b, Random.value));
                break;
            case Element.Divine:
                // The spark starts in the outer quarter of the width and is thrown outward and
                // upward with random jitter.
                Chunks.Emit(ChunkKind.Spark, Vector3.Lerp(a, b, Random.Range(0.75f, 1f)),
                    across * 1.5f + Vector3.up * 1.2f + Random.insideUnitSphere, MoPal.Any(), MoPal.Gold,
                    0.09f * scale, 0.02f, Random.Range(0.4f, 0.7f), -0.4f, 1.5f, a.y - 40f);
                if (Random.value < 0.25f) Fx.Star(b, 0.55f * scale, Color.white, 0.08f);
                break;
        }
    }
    /// <summary>
    /// Runs after Update, so pushes made this frame are included in the rebuild.
    /// </summary>
    private void LateUpdate()
    {
        float t = Time.time;
        // Without a Push for 0.3 s the ribbon releases itself, so a caller that simply stops
        // pushing still gets cleanup.
        if (!released && t - lastPush > 0.3f) released = true;
        while (s.Count > 0 && t - s[0].born > life) s.RemoveAt(0);
        // At least two segments are needed to span a strip. If not released, the meshes are
        // cleared once (the vertexCount test skips repeat clears) so no stale shape stays visible.
        if (s.Count < 2) { if (released) Destroy(gameObject); else if (meshA.vertexCount > 0) { meshA.Clear(); meshB.Clear(); } return; }
        int n = s.Count;
        for (int i = 0; i < n; i++)
        {
            var l = s[i];
            // age runs 0..1 over the segment's life.
            float a = Mathf.Clamp01((t - l.born) / life); age[i] = a; vv[i] = l.v;
            // Ageing narrows and shifts each cross-section: at age 1, invert is 0.25 and mid sits
            // at 0.75 of the span, so the points land at 0.5625 and 0.8125, a quarter of the width
            // near the outer side.
            float invert = 1f - a * a * 0.75f;
            var mid = Vector3.Lerp(l.a, l.b, 0.5f + 0.25f * a);
            pa[i] = Vector3.Lerp(mid, l.a, invert);
            pb[i] = Vector3.Lerp(mid, l.b, invert);
        }
        // The builders only append, so both buffers must be emptied first.
        A.Clear(); B.Clear();
        switch (el)
        {
            case Element.Water: BuildWater(n, t); break;
            case Element.Flame: BuildFlame(n, t); break;
            case Element.Still: BuildStill(n); break;
            case Element.Divine: BuildDivine(n, t); break;
            default: BuildSteel(n); break;
        }
        // A faint white glow over the whole width that trails off with the streak.
        if (still && el != Element.Still)
            Band(B, n, i => 0, i => 1, i => Pal.A(Color.white, 0.2f * Fade(age[i])), i => Pal.A(Color.white, 0.05f * Fade(age[i])));
        A.Apply(meshA); B.Apply(meshB);
        // A fixed 400-unit box around the newest outer point stands in for per-frame bound
        // recomputation and keeps the moving ribbon from being culled.
        var bounds = new Bounds(pb[n - 1], Vector3.one * 400f); meshA.bounds = bounds; meshB.bounds = bounds;
    }
    private void OnDestroy()
    {
        if (meshA != null) Destroy(meshA);
        if (meshB != null) Destroy(meshB);
    }
    /// <summary>
    /// Alpha multiplier shared by every band, taken from age through Fx.SS with limits 0.45 and 1.
    /// </summary>
    private static float Fade(float ag) => 1f - Fx.SS(0.45f, 1, ag);

    /// <summary>A ribbon band across the swept length: from one u to another, with a colour at each
    /// end.</summary>
    private void Band(MB m, int n, System.Func<int, float> lo, System.Func<int, float> hi,
        System.Func<int, Color> cl, System.Func<int, Color> ch)
    {
        // Each delegate is called once per segment here rather than once per emitted point.
        for (int i = 0; i < n; i++) { u0[i] = lo(i); u1[i] = hi(i); k0[i] = cl(i); k1[i] = ch(i); }
        // Offset past whatever earlier bands already put in this builder.
        int o0 = m.v.Count;
        for (int i = 0; i < n; i++)
        {
            var span = pb[i] - pa[i];
            // u is a fraction of the span from pa toward pb; values outside 0..1 reach past the
            // points, e.g. -0.05 lies 5% of the width beyond the inner edge.
            m.V(pa[i] + span * u0[i], k0[i]); m.V(pa[i] + span * u1[i], k1[i]);
        }
        // Each segment contributes two entries starting at o0 + 2i, and each index set joins them
        // to the next segment's two, giving n − 1 sets.
        for (int i = 0; i < n - 1; i++) { int v = o0 + i * 2; m.Quad(v, v + 1, v + 3, v + 2); }
    }
    /// <summary>A thin strip of glow along the length, standing across the ribbon's surface, which
    /// gives the streak some solidity.</summary>
    private void Cross(MB m, int n, Color mid)
    {
        int o0 = m.v.Count;
        for (int i = 0; i < n; i++)
        {
            // Neighbour indices clamp at both ends, so the first and last segments use themselves
            // on one side.
            var tg = Vector3.Lerp(pa[Mathf.Max(0, i - 1)], pb[Mathf.Max(0, i - 1)], 0.55f);
            var tg2 = Vector3.Lerp(pa[Mathf.Min(n - 1, i + 1)], pb[Mathf.Min(n - 1, i + 1)], 0.55f);
            var span = pb[i] - pa[i]; var nrm = Vector3.Cross(tg2 - tg, span);
            // The direction is perpendicular to both the path and the span; when they are parallel
            // or coincide, up is used instead.
            nrm = nrm.sqrMagnitude > 1e-10f ? nrm.normalized : Vector3.up;
            var p = pa[i] + span * 0.55f; float w = span.magnitude * 0.17f;
            float f = Fade(age[i]);
            // The outer two entries have zero alpha, so the strip fades out from its centre line
            // at 0.55 of the span, 17% of the width to each side.
            m.V(p - nrm * w, Pal.A(mid, 0)); m.V(p, Pal.A(mid, mid.a * f)); m.V(p + nrm * w, Pal.A(mid, 0));
        }
        // Three entries per segment, so each index pair of sets joins segment i to i + 1.
        for (int i = 0; i < n - 1; i++) { int v = o0 + i * 3; m.Quad(v, v + 1, v + 4, v + 3); m.Quad(v + 1, v + 2, v + 5, v + 4); }
    }
    private void BuildWater(int n, float T)
    {
        // Copied to a local so the lambdas don't capture this.
        float sd = seed;
        // The crest edge wavers around 1.0 by at most ±0.15 and scrolls with time.
        System.Func<int, float> crest = i => 1.0f + 0.1f * Mathf.Sin(vv[i] * 2.4f - T * 5 + sd)
                                                  + 0.05f * Mathf.Sin(vv[i] * 5.3f + T * 3);
        // Foam sits 0.20 to 0.28 below the crest.
        System.Func<int, float> foam = i => crest(i) - 0.2f - 0.08f * Mathf.Abs(Mathf.Sin(vv[i] * 4.5f - T * 2 + sd));
        System.Func<int, Color> navy = i => Pal.A(Pal.Navy, 0.95f * Fade(age[i])),
            foamc = i => Pal.A(Pal.Foam, 0.85f * Fade(age[i]));
        Band(A, n, i => -0.05f, i => crest(i) + 0.05f, navy, navy);                                // the ink-navy lip
        Band(A, n, i => 0, i => 0.45f, i => Pal.A(Pal.WaterDeep, 0.93f * Fade(age[i])), i => Pal.A(Pal.WaterMid, 0.93f * Fade(age[i])));
        Band(A, n, i => 0.45f, foam, i => Pal.A(Pal.WaterMid, 0.93f * Fade(age[i])), i => Pal.A(Pal.WaterLight, 0.93f * Fade(age[i])));
        Band(A, n, i => foam(i) - 0.035f, foam, navy, navy);                                       // the divide, ink again
        Band(A, n, foam, crest, i => Pal.A(Color.white, Fade(age[i])), i => Pal.A(Pal.Foam, Fade(age[i])));  // broken-white crest, ragged
        Band(A, n, i => 0.16f + 0.03f * Mathf.Sin(vv[i] * 3 + T * 4), i => 0.19f + 0.03f * Mathf.Sin(vv[i] * 3 + T * 4), foamc, foamc);  // foam streaked along it
        Band(A, n, i => 0.33f + 0.03f * Mathf.Sin(vv[i] * 2.2f - T * 3), i => 0.35f + 0.03f * Mathf.Sin(vv[i] * 2.2f - T * 3), foamc, foamc);
        Cross(A, n, Pal.A(Pal.WaterMid, 0.6f));
        // Translucent glow: the light going through the water, thinning toward the crest.
        Band(B, n, i => 0, i => 0.6f, i => Pal.A(Pal.WaterLight, 0.22f * Fade(age[i])), i => Pal.A(Pal.WaterLight, 0));
    }
    private void BuildFlame(int n, float T)
    {
        float sd = seed;
        System.Func<int, float> outer = i =>
        {
            // flick ranges from 0 to about 0.8; multiplied by 0.55 + 0.9·age, it lets older parts
            // flare higher, so outer reaches about 1.16 when new and 1.88 at age 1.
            float flick = Mathf.Pow(Mathf.Abs(Mathf.Sin(vv[i] * 3.1f - T * 9 + sd)), 0.6f)
                * (0.25f + 0.55f * Mathf.PerlinNoise(vv[i] * 1.7f, T * 2 + sd));
            return 0.72f + flick * (0.55f + age[i] * 0.9f);
        };
        Band(A, n, i => -0.04f, i => outer(i) + 0.07f, i => Pal.A(Pal.FlameDark, 0.9f * Fade(age[i])), i => Pal.A(Pal.FlameDark, 0.9f * Fade(age[i])));
        Band(A, n, i => 0, outer, i => Pal.A(Pal.FlameRed, 0.96f * Fade(age[i])),
             i => Pal.A(Color.Lerp(Pal.FlameRed, Pal.FlameMagenta, age[i]), 0.96f * Fade(age[i])));
        // The orange and yellow layers are fractions of the same outer edge, so they flicker with
        // it.
        Band(A, n, i => 0, i => outer(i) * (0.66f + 0.1f * Mathf.Sin(vv[i] * 5.3f - T * 7)), i => Pal.A(Pal.FlameOrange, Fade(age[i])), i => Pal.A(Pal.FlameOrange, Fade(age[i])));
        Band(A, n, i => 0, i => outer(i) * (0.38f + 0.08f * Mathf.Sin(vv[i] * 7.1f - T * 11 + 2)), i => Pal.A(Pal.FlameYellow, Fade(age[i])), i => Pal.A(Pal.FlameYellow, Fade(age[i])));
        Band(A, n, i => 0, i => 0.1f, i => Pal.A(Pal.FlameCore, Fade(age[i])), i => Pal.A(Pal.FlameCore, Fade(age[i])));
        Band(B, n, i => -0.15f, i => outer(i) + 0.30f, i => Pal.A(Pal.FlameOrange, 0.4f * Fade(age[i])), i => Pal.A(Pal.FlameRed, 0));
        Cross(B, n, Pal.A(Pal.FlameOrange, 0.5f));
    }
    private void BuildSteel(int n)
    {
        // Steel has no time term and is static apart from the fade.
        Band(A, n, i => 0.45f, i => 0.93f, i => Pal.A(Color.white, 0), i => Pal.A(Pal.Silver, 0.55f * Fade(age[i])));
        Band(A, n, i => 0.93f, i => 1f, i => Pal.A(Color.white, 0.95f * Fade(age[i])), i => Pal.A(Color.white, 0.95f * Fade(age[i])));
        Band(B, n, i => 0.3f, i => 1.05f, i => Pal.A(Pal.Silver, 0), i => Pal.A(Pal.Silver, 0.25f * Fade(age[i])));
    }
    /// <summary>A rainbow band cycling through sky, rose and gold along the length, with a gold and
    /// white cutting edge.</summary>
    private void BuildDivine(int n, float T)
    {
        float sd = seed;
        System.Func<int, Color> rainbow = i =>
        {
            // h cycles over 0..1 along the path and time; e.g. h = 0.5 falls in the second third
            // and mixes rose to gold at 0.51.
            float h = Mathf.Repeat(vv[i] * 0.35f - T * 0.6f + sd, 1f);
            var c = h < 0.33f ? Color.Lerp(MoPal.Sky, MoPal.Rose, h * 3)
                : h < 0.66f ? Color.Lerp(MoPal.Rose, MoPal.Gold, (h - 0.33f) * 3)
                : Color.Lerp(MoPal.Gold, MoPal.Sky, (h - 0.66f) * 3);
            return Pal.A(c, 0.55f * Fade(age[i]));
        };
        Band(B, n, i => 0.55f, i => 0.9f, i => Pal.A(MoPal.Sky, 0), rainbow);
        Band(B, n, i => 0.86f, i => 0.97f, i => Pal.A(MoPal.Gold, 0.5f * Fade(age[i])), i => Pal.A(MoPal.GoldHot, 0.85f * Fade(age[i])));
        Band(B, n, i => 0.965f, i => 1, i => Pal.A(Color.white, Fade(age[i])), i => Pal.A(Color.white, Fade(age[i])));
        Band(B, n, i => 1, i => 1.12f, i => Pal.A(MoPal.GoldHot, 0.35f * Fade(age[i])), i => Pal.A(MoPal.Gold, 0));
        Cross(B, n, Pal.A(MoPal.GoldHot, 0.35f));
    }
    private void BuildStill(int n)
    {
        // An ink outline around a pale band, with a thin ink line through it.
        Band(A, n, i => -0.020f, i => 1.030f, i => Pal.A(Pal.Ink, 0.9f * Fade(age[i])), i => Pal.A(Pal.Ink, 0.9f * Fade(age[i])));
        Band(A, n, i => 0.020f, i => 1.0f, i => Pal.A(new Color(0.7f, 0.74f, 0.8f), 0.95f * Fade(age[i])), i => Pal.A(Color.white, 0.97f * Fade(age[i])));
        Band(A, n, i => 0.550f, i => 0.585f, i => Pal.A(Pal.Ink, 0.8f * Fade(age[i])), i => Pal.A(Pal.Ink, 0.8f * Fade(age[i])));
        Band(B, n, i => -0.1f, i => 1.25f, i => Pal.A(Pal.Silver, 0.3f * Fade(age[i])), i => Pal.A(Pal.Silver, 0));
    }
}
