using System;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal enum VfxQuality
    {
        Low = 0,
        Medium = 1,
        High = 2,
        Cinematic = 3
    }

    /// <summary>The spectacle dial: quality tier, budget, and distance LOD.
    /// Counts route through <see cref="N(float,Vector3)"/> (1 unit = the standard rich burst), so quality
    /// tier + user budget + distance fade + the chunk pressure valve compose multiplicatively. The quality
    /// setting is re-read at most once per second.</summary>
    internal static class Vfx
    {
        // ---------------------------------------------------------------- config reads
        private static VfxQuality q = VfxQuality.High;
        /// <summary>
        /// Starts in the past so the first read parses the setting.
        /// </summary>
        private static float qT = -10f;

        public static VfxQuality Q
        {
            get
            {
                // Unscaled time, so the one-second refresh still runs while the game is paused or
                // time-scaled.
                if (Time.unscaledTime - qT < 1f) return q;
                qT = Time.unscaledTime;
                string s = Plugin.VfxQualityCfg != null ? (Plugin.VfxQualityCfg.Value ?? "") : "High";
                s = s.Trim().ToLowerInvariant();
                // Only the first letter is checked. Both "c" and "u" select Cinematic, and any
                // other text selects High.
                if (s.StartsWith("l")) q = VfxQuality.Low;
                else if (s.StartsWith("m")) q = VfxQuality.Medium;
                else if (s.StartsWith("c") || s.StartsWith("u")) q = VfxQuality.Cinematic;
                else q = VfxQuality.High;
                return q;
            }
        }
        /// <summary>The single count/detail multiplier: tier base x user budget. Low=0.4,
        /// Medium=0.7, High=1.0, Cinematic=1.4.</summary>
        public static float Detail
        {
            get
            {
                float t;
                switch (Q) { case VfxQuality.Low: t = 0.4f; break; case VfxQuality.Medium: t = 0.7f; break; case VfxQuality.Cinematic: t = 1.4f; break; default: t = 1f; break; }
                // The budget is clamped to 0.1-3, so Detail spans 0.04 (Low) to 4.2 (Cinematic).
                return t * (Plugin.VfxBudget != null ? Mathf.Clamp(Plugin.VfxBudget.Value, 0.1f, 3f) : 1f);
            }
        }
        /// <summary>Rich unit-scaling of secondary spectacles (aftershocks, carpets): >= High.</summary>
        public static bool Rich => Q >= VfxQuality.High;
        /// <summary>Max simultaneous gameplay-chunk renderers.</summary>
        public static int ChunkCap
        {
            get { switch (Q) { case VfxQuality.Low: return 700; case VfxQuality.Medium: return 1200; case VfxQuality.Cinematic: return 3000; default: return 1900; } }
        }
        /// <summary>Max simultaneous transient point lights.</summary>
        public static int LightCap
        {
            get { int t; switch (Q) { case VfxQuality.Low: t = 2; break; case VfxQuality.Medium: t = 4; break; case VfxQuality.Cinematic: t = 10; break; default: t = 6; break; }
                // The lower of the tier cap and the user cap, kept within 0-16. Example: High (6)
                // with user 8 gives 6.
                return Mathf.Clamp(Mathf.Min(t, Plugin.VfxMaxLights != null ? Plugin.VfxMaxLights.Value : 8), 0, 16); }
        }
        /// <summary>Max simultaneous rigidbody debris shards.</summary>
        public static int DebrisCap
        {
            get { int t; switch (Q) { case VfxQuality.Low: t = 6; break; case VfxQuality.Medium: t = 14; break; case VfxQuality.Cinematic: t = 48; break; default: t = 28; break; }
                // Same rule as LightCap, bounded to 0-96.
                return Mathf.Clamp(Mathf.Min(t, Plugin.VfxPhysicsDebris != null ? Plugin.VfxPhysicsDebris.Value : 30), 0, 96); }
        }
        /// <summary>Max range for the distance LOD (nothing beyond this radius of the camera).</summary>
        public static float Range => Plugin.VfxDistance != null ? Mathf.Max(40f, Plugin.VfxDistance.Value) : 320f;

        // ---------------------------------------------------------------- distance LOD
        private static int camFrame = -1;
        private static Vector3 camPos, camFwd = Vector3.forward;
        private static bool camOk;
        private static void CamRefresh()
        {
            // Runs at most once per frame, however many effects query the camera.
            if (camFrame == Time.frameCount) return; camFrame = Time.frameCount;
            var c = ScreenFx.Cam; camOk = c != null;
            if (!camOk) return;
            camPos = c.transform.position; camFwd = c.transform.forward;
        }
        public static Vector3 CamPos { get { CamRefresh(); return camPos; } }
        /// <summary>1 close, easing to 0.35 by the Range edge, 0 beyond — noise nobody can see must not cost frames.</summary>
        public static float Lod(Vector3 p)
        {
            // With no camera, effects are treated as fully visible and at full count.
            CamRefresh(); if (!camOk) return 1f;
            float d = (p - camPos).magnitude, r = Range;
            if (d > r) return 0f;
            if (d < 60f) return 1f;
            // Example: with Range 320, a point at 190 units gives t = 0.5 and a factor of 0.675.
            // The Max guard keeps the divisor positive when Range is 60 or less.
            return Mathf.Lerp(1f, 0.35f, (d - 60f) / Mathf.Max(1f, r - 60f));
        }
        /// <summary>Cheap pre-check for any major spectacle anchored at p with reach r: inside Range + r and not behind the camera.</summary>
        public static bool Seen(Vector3 p, float r)
        {
            CamRefresh(); if (!camOk) return true;
            var off = p - camPos;
            if (off.sqrMagnitude > (Range + r) * (Range + r)) return false;
            // Points slightly behind the camera still count if their reach (r + 4) could bring
            // them into view.
            return Vector3.Dot(off, camFwd) > -r - 4f;
        }

        // ---------------------------------------------------------------- chunk pressure valve
        /// <summary>Multiplier for secondary spectacles when gameplay chunks are filling their budget
        /// (<see cref="Chunks.Fill"/>): 1 below 50% fill, 0.35 at or beyond 95%.</summary>
        public static float Pressure => Mathf.Lerp(1f, 0.35f, Fx.SS(0.5f, 0.95f, Chunks.Fill));

        // ---------------------------------------------------------------- the ONE counting point
        public static int N(float n, Vector3 at)
        {
            // Example: n = 10 at High with budget 1, at the Range edge (Lod 0.35) and no chunk
            // pressure gives 3.5, so 3 or 4.
            float f = n * Detail * Lod(at) * Pressure;
            int k = (int)f;
            // Stochastic rounding: the fractional part is the chance of one extra item, so small
            // requests still spawn sometimes and the average matches f. For f = 2.3 this gives 2
            // seventy percent of the time and 3 thirty percent; plain truncation would turn every
            // f below 1 into 0.
            if (UnityEngine.Random.value < f - k) k++;
            return k;
        }
        /// <summary>Readability floor for a major-epicenter shower (dust/fire): detail + distance + pressure still scale it, but it never falls below <paramref name="min"/> while in Range.</summary>
        public static int N(float n, Vector3 at, int min)
        {
            // Beyond Range the floor does not apply and nothing spawns.
            if (Lod(at) <= 0f) return 0;
            return Mathf.Max(min, N(n, at));
        }

        // ---------------------------------------------------------------- screen shake that doesn't rip off screen
        public static void Shake(Vector3 at, float amplitude, float duration)
        {
            CamRefresh();
            float g = 1f;
            if (camOk)
            {
                float d = (at - camPos).magnitude;
                // Example: 35 units or closer gives 1.0, 105 units gives 0.5, and 175 or more
                // gives 0 before the floor below.
                g = Mathf.Clamp01(1.25f - d / 140f); // full while near, fade out by ~175 units
                g = Mathf.Max(g, 0.15f);             // a faint rumble everywhere, never zero
            }
            ScreenFx.Shake(amplitude * g, duration);
        }

        // ---------------------------------------------------------------- staged sequences from a proc
        /// <summary>Runs an action once at the absolute time <paramref name="delay"/> seconds from now, through the mod's own
        /// runner (the staged-beat tool: shockwave ladder, progressive detonation, aftershock train).</summary>
        public static void After(float delay, Action a) { if (a != null) Glyphs.Runner.Later(Time.time + Mathf.Max(0f, delay), a); }

        // ---------------------------------------------------------------- transient lights
        private static float lastBigAt = -10f;
        /// <summary>A transient point light through the mod's runner: distance-checked and
        /// self-expiring; big overlapping lights are tamed by a local dimming rule.</summary>
        public static void Light(Vector3 pos, Color col, float range, float intensity, float life = 0f, float flicker = 0f)
        {
            if (Plugin.Lights != null && !Plugin.Lights.Value) return;
            if (!Seen(pos, range)) return;
            float now = Time.time;
            // A light inside the range of the last big light and within 0.2 s of it is dimmed to
            // 45%, so stacked bursts do not white out the scene.
            if (now - lastBigAt < 0.2f && (pos - lastBigPos).sqrMagnitude < lastBigRange * lastBigRange) intensity *= 0.45f;
            // The dimmed intensity is used here. A light replaces the big-light record only if it
            // is much larger (range x intensity over 4x the recorded range) or the 0.2 s window
            // has lapsed.
            if (range * intensity > lastBigRange * 4f || now - lastBigAt > 0.2f) { lastBigAt = now; lastBigPos = pos; lastBigRange = range; }
            intensity = Mathf.Min(intensity, 8f);
            Glyphs.Runner.AddLight(pos, col, range, intensity, life, flicker, -1);
        }
        /// <summary>A keyed light that is refreshed while held: each call keeps the light under <paramref name="key"/> alive briefly.</summary>
        public static void KeyLight(int key, Vector3 pos, Color col, float range, float intensity, float flicker = 0.2f)
        {
            if (Plugin.Lights != null && !Plugin.Lights.Value) return;
            // Each call keeps the light alive for only 0.12 s, so the caller must keep calling.
            // Unlike Light, there is no visibility check and no dimming.
            Glyphs.Runner.AddLight(pos, col, range, intensity, 0.12f, flicker, key);
        }
        /// <summary>
        /// Declared after use. Static fields start at zero, and lastBigAt starts at -10, so the
        /// first light always falls outside the window.
        /// </summary>
        private static float lastBigRange;
        private static Vector3 lastBigPos;

        // ---------------------------------------------------------------- biome dust/debris tint (trivially cheap)
        // a downward ray reads the ground collider's name + its material/texture name + terrain scene name, maps soil/rock/sand/
        // snow/grass/farmland to a base color, cached per collider instance; with no ground hit the default tint is used.
        private static readonly Dictionary<int, Color> groundCol = new Dictionary<int, Color>();
        private static readonly RaycastHit[] hitBuf = new RaycastHit[16];
        public static readonly Color DefaultDust = new Color(0.72f, 0.66f, 0.55f, 1f);

        public static Color Dust(Vector3 at)
        {
            // Starts 3 units up so ground level with or slightly above the point is found. Only
            // the first 16 hits are kept.
            int n = Physics.RaycastNonAlloc(at + Vector3.up * 3f, Vector3.down, hitBuf, 30f, ~0, QueryTriggerInteraction.Ignore);
            RaycastHit best = default; bool have = false;
            for (int i = 0; i < n; i++)
            {
                var h = hitBuf[i];
                // Walls and ceilings (normal.y below 0.5) are skipped, as are moving rigidbodies
                // and units, so the tint comes from static ground.
                if (h.collider == null || h.normal.y < 0.5f) continue;
                var rb = h.collider.attachedRigidbody;
                if (rb != null && !rb.isKinematic) continue;
                if (Game.UnitOf(h.collider) != null) continue;
                if (!have || h.distance < best.distance) { best = h; have = true; }
            }
            if (!have) return DefaultDust;
            var col = best.collider;
            // The cache is keyed by instance ID, and entries are never removed here.
            int key = col.GetInstanceID();
            if (groundCol.TryGetValue(key, out var c)) return c;
            c = Work(col);
            groundCol[key] = c;
            return c;
        }
        private static Color Work(Collider col)
        {
            try
            {
                string nm = col.name.ToLowerInvariant();
                Material mat = null;
                var r = col.GetComponent<Renderer>();
                if (r != null) mat = r.sharedMaterial;
                if (mat != null)
                {
                    nm += " " + mat.name.ToLowerInvariant();
                    if (mat.mainTexture != null) nm += " " + mat.mainTexture.name.ToLowerInvariant();
                }
                if (col.GetType().Name.Contains("Terrain")) nm += " " + col.gameObject.scene.name.ToLowerInvariant();
                // The first matching keyword wins. A name holding both "snow" and "rock" reads as
                // snow.
                if (nm.Contains("snow") || nm.Contains("ice") || nm.Contains("frost")) return new Color(0.92f, 0.95f, 1.0f);
                if (nm.Contains("sand") || nm.Contains("desert") || nm.Contains("dune") || nm.Contains("beach")) return new Color(0.86f, 0.76f, 0.55f);
                if (nm.Contains("grass") || nm.Contains("meadow") || nm.Contains("field")) return new Color(0.55f, 0.55f, 0.38f);
                if (nm.Contains("rock") || nm.Contains("stone") || nm.Contains("cliff") || nm.Contains("cobble")) return new Color(0.58f, 0.57f, 0.55f);
                if (nm.Contains("lava") || nm.Contains("ash") || nm.Contains("volcan")) return new Color(0.32f, 0.29f, 0.28f);
                if (nm.Contains("mud") || nm.Contains("dirt") || nm.Contains("soil") || nm.Contains("farm")) return new Color(0.5f, 0.4f, 0.3f);
                // fallback: the surface's own tint, gently mixed toward soil brown
                if (mat != null && mat.HasProperty("_Color"))
                {
                    var t = mat.color;
                    float mx = Mathf.Max(t.r, Mathf.Max(t.g, t.b));
                    // Near-black and near-white tints are skipped. Others are mixed 45% toward the
                    // soil brown.
                    if (mx > 0.05f && Mathf.Min(t.r, Mathf.Min(t.g, t.b)) <= 0.9f)
                    {
                        var d = Color.Lerp(t, new Color(0.7f, 0.66f, 0.58f), 0.45f); d.a = 1f; return d;
                    }
                }
            }
            catch { }
            return DefaultDust;
        }
    }
}
