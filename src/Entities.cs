/*
 * Turns weather into a one-at-a-time storm object and gives the rest of the mod a way to knock
 * units down through their own fall fields. StormSky keeps one live instance, created by For, that
 * snapshots the map's lighting and then each frame eases its strength toward the requested level.
 * It dims the lighting, draws a tinted film before the camera, and spawns clouds, rain, gusts,
 * lightning and delayed thunder near the camera. When its alive callback stops returning true, it
 * fades out, restores the saved lighting and destroys itself. TabsBody finds fall-timer fields on
 * each unit's data type by reflection, caches them per type, and uses them to topple, brace and
 * roll units, scaled by mass against the field's median body.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FennoVio
{
    // The storm breaking: rain, lightning, wind, thunder.
    internal sealed class StormSky : MonoBehaviour
    {
        /// <summary>
        /// The single running storm. OnDestroy clears it only while it still points at that
        /// instance, so For builds a fresh object once the old one has finished clearing.
        /// </summary>
        private static StormSky live;
        /// <summary>
        /// The first call creates the object and snapshots lighting through Save before any
        /// dimming. Later calls reuse it and hand it the new owner and alive callback.
        /// </summary>
        internal static StormSky For(Transform owner, Func<bool> alive)
        {
            // One storm per world; a new caster takes over the running one.
            if (live == null) { var o = new GameObject("TAE_StormSky"); live = o.AddComponent<StormSky>(); live.Save(); }
            // Resetting clearing revives a storm that is fading but not yet destroyed. Its level
            // climbs back from wherever the fade had reached.
            live.owner = owner; live.alive = alive; live.clearing = false;
            return live;
        }
        /// <summary>
        /// alive is polled every frame. owner is the point most clouds circle; if it is null,
        /// clouds circle the spot ahead of the camera instead.
        /// </summary>
        private Func<bool> alive; private Transform owner;
        /// <summary>
        /// level is the current strength (0..1) that drives lighting and weather. want is the
        /// settled target and surge a short boost. flash is a lightning brightening that decays at
        /// 6 per second.
        /// </summary>
        private float level, want, surge, surgeUntil, flash;
        /// <summary>
        /// nextBolt and nextCloud are Time.time deadlines. rainK is rain strength, which lags
        /// behind want.
        /// </summary>
        private float nextBolt, nextCloud, rainK;
        private bool clearing;
        /// <summary>
        /// suns and sunI are parallel lists: entry i of sunI is the saved intensity of light i in
        /// suns.
        /// </summary>
        private readonly List<Light> suns = new List<Light>();
        private readonly List<float> sunI = new List<float>();
        // The map's own lighting color, restored when the storm ends.
        private Color amb, ambSky, ambEq, ambGround, fogCol;
        /// <summary>
        /// saved marks the snapshot as valid. Apply and Restore do nothing without it, and Restore
        /// clears it so lighting is written back only once.
        /// </summary>
        private float ambI, reflI;
        private bool saved;

        /// <summary>
        /// Sets the lasting target strength, clamped to 0..1.
        /// </summary>
        internal void Settle(float k) { want = Mathf.Clamp01(k); }
        /// <summary>
        /// Keeps the largest surge asked for, but it lapses 0.15 s after the last call, so a caller
        /// must keep calling to hold it up.
        /// </summary>
        internal void Surge(float k) { surge = Mathf.Max(surge, Mathf.Clamp01(k)); surgeUntil = Time.time + 0.15f; }
        /// <summary>
        /// Not clamped: a flash above 1 brightens past the saved lighting in Apply.
        /// </summary>
        internal void Flash(float k) { flash = Mathf.Max(flash, k); }

        /// <summary>
        /// Runs once, when For creates the storm object.
        /// </summary>
        private void Save()
        {
            try
            {
                foreach (var l in FindObjectsOfType<Light>())
                {
                    // Only directional lights enabled at this moment are recorded; any others are
                    // never dimmed or restored.
                    if (l == null || l.type != LightType.Directional || !l.enabled) continue;
                    suns.Add(l); sunI.Add(l.intensity);
                }
                amb = RenderSettings.ambientLight;
                ambSky = RenderSettings.ambientSkyColor; ambEq = RenderSettings.ambientEquatorColor; ambGround = RenderSettings.ambientGroundColor;
                ambI = RenderSettings.ambientIntensity; reflI = RenderSettings.reflectionIntensity;
                fogCol = RenderSettings.fogColor;
                saved = true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Storm: could not read the map's lighting: " + e.Message); }
        }

        /// <summary>
        /// The grey-blue that ambient colors and fog lean toward as the storm grows.
        /// </summary>
        private static readonly Color Slate = new Color(0.24f, 0.25f, 0.31f);
        private static readonly Color GoldBolt = new Color(1.0f, 0.76f, 0.25f);
        private static readonly Color PaleGold = new Color(1.0f, 0.95f, 0.72f);

        // The light goes grey, not into darkness.
        private void Apply(float k)
        {
            if (!saved) return;
            // At k=1 with no flash, suns drop to 0.28 of their saved intensity; a flash of 0.5
            // lifts this to 0.73. It is floored at 0.05.
            float dim = 1f - 0.72f * k + 0.9f * flash;
            for (int i = 0; i < suns.Count; i++)
            {
                if (suns[i] != null) suns[i].intensity = sunI[i] * Mathf.Max(0.05f, dim);
            }
            // At k=1, w is 0.4. Ambient colors also blend toward themselves times Slate*2, which
            // is (0.48, 0.5, 0.62), so they dull and shift toward blue.
            float w = (1f - 0.6f * k) + 0.6f * flash;
            RenderSettings.ambientLight = Color.Lerp(amb, amb * Slate * 2f, k) * w;
            RenderSettings.ambientSkyColor = Color.Lerp(ambSky, ambSky * Slate * 2f, k) * w;
            RenderSettings.ambientEquatorColor = Color.Lerp(ambEq, ambEq * Slate * 2f, k) * w;
            RenderSettings.ambientGroundColor = Color.Lerp(ambGround, ambGround * Slate * 2f, k) * w;
            // Intensities never fall below 0.2 of their saved values, however strong the storm.
            RenderSettings.ambientIntensity = ambI * Mathf.Max(0.2f, w);
            RenderSettings.reflectionIntensity = reflI * Mathf.Max(0.2f, w);
            // Fog ignores flashes and moves at most 85% of the way to Slate, reached at k=1.
            RenderSettings.fogColor = Color.Lerp(fogCol, Slate, k * 0.85f);
        }
        /// <summary>
        /// Writes every snapshot value back; lights destroyed since Save are skipped.
        /// </summary>
        private void Restore()
        {
            if (!saved) return;
            for (int i = 0; i < suns.Count; i++)
            {
                if (suns[i] != null) suns[i].intensity = sunI[i];
            }
            RenderSettings.ambientLight = amb; RenderSettings.ambientSkyColor = ambSky;
            RenderSettings.ambientEquatorColor = ambEq; RenderSettings.ambientGroundColor = ambGround;
            RenderSettings.ambientIntensity = ambI; RenderSettings.reflectionIntensity = reflI;
            RenderSettings.fogColor = fogCol;
            saved = false;
        }

        /// <summary>
        /// Built on first use by Overlay and destroyed in OnDestroy; mpb carries the per-draw tint.
        /// </summary>
        private Mesh quad;
        private MaterialPropertyBlock mpb;
        /// <summary>
        /// windA is an angle in radians growing 0.07 per second, so the wind turns a full circle in
        /// about 90 s. nextMist and nextGust are Time.time deadlines.
        /// </summary>
        private float windA, nextSheet, nextMist, nextGust;
        /// <summary>
        /// Centers of rain sheets, at most 6 at a time, each drifting with the wind.
        /// </summary>
        private readonly List<Vector3> curtains = new List<Vector3>();

        /// <summary>
        /// Order matters: settle clearing first, then ease values, apply lighting, and only then
        /// draw. Lighting still updates when there is no main camera.
        /// </summary>
        private void Update()
        {
            float dt = Time.deltaTime;
            // The storm starts clearing when alive is missing, throws, or returns false. Once set,
            // clearing stays set until For is called again.
            if (alive != null && SafeAlive() && !clearing) { }
            else { clearing = true; want = 0f; surge = 0f; }     // the caster is gone: the sky clears
            if (Time.time > surgeUntil) surge = 0f;
            float target = Mathf.Max(want, surge);
            // Rises at 0.9 per second and falls at 0.4 per second, or 0.2 while clearing. A
            // clearing storm at full strength therefore takes about 5 s to fade.
            level = Mathf.MoveTowards(level, target, dt * (target > level ? 0.9f : (clearing ? 0.2f : 0.4f)));
            flash = Mathf.MoveTowards(flash, 0f, dt * 6f);
            // Rain target: want of 0.1 or less gives none, and want 0.5 already gives full rain
            // (0.4 × 2.5 = 1). At 0.3 per second, full rain takes about 3.3 s to arrive or stop.
            rainK = Mathf.MoveTowards(rainK, clearing ? 0f : Mathf.Clamp01((want - 0.1f) * 2.5f), dt * 0.3f);
            // Destroys itself only once both light and rain have faded; OnDestroy then restores
            // the lighting.
            if (clearing && level <= 0.001f && rainK <= 0.001f) { Destroy(gameObject); return; }
            Apply(level);
            var cam = Camera.main;
            if (cam == null) return;
            Overlay(cam, level);
            // Below 0.15 there are no clouds, rain or lightning, though the dimming and film still
            // show.
            if (level > 0.15f) Weather(cam, dt);
        }

        /// <summary>
        /// An exception from the callback counts as the caster being gone.
        /// </summary>
        private bool SafeAlive() { try { return alive(); } catch { return false; } }

        // A full-screen tinted film just past the camera's near plane, drawn with a multiply material.
        private void Overlay(Camera cam, float k)
        {
            // Without the multiply material, or at near-zero strength, no film is drawn.
            if (Mats.Multiply == null || k < 0.01f) return;
            if (quad == null) quad = BuildQuad();
            if (mpb == null) mpb = new MaterialPropertyBlock();
            // At k=1 with no flash, dim is 0.5 and the tint is about (0.47, 0.48, 0.53), slightly
            // blue. Each channel is capped at 1 so a flash cannot brighten the view.
            float dim = 1f - 0.5f * k + 0.45f * flash;
            Color tint = new Color(Mathf.Min(1f, dim * 0.94f), Mathf.Min(1f, dim * 0.96f), Mathf.Min(1f, dim * 1.06f), 1f);
            mpb.SetColor(Mats.ColorId, tint);
            var t = cam.transform;
            // Sits 0.05 past the near plane so it is not clipped. h is the full view height at
            // that distance with a 10% margin (2 × 1.1), and the width is h times aspect.
            float d = cam.nearClipPlane + 0.05f;
            float h = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * d * 2.2f;
            Matrix4x4 m = Matrix4x4.TRS(t.position + t.forward * d, t.rotation,
                new Vector3(h * cam.aspect, h, 1f));
            // Drawn on layer 0 and only for this camera.
            Graphics.DrawMesh(quad, m, Mats.Multiply, 0, cam, 0, mpb);
        }

        /// <summary>
        /// A unit quad in the XY plane, centered on its origin, which Overlay scales to fill the
        /// view.
        /// </summary>
        private static Mesh BuildQuad()
        {
            var m = new Mesh { name = "TAE_StormFilm" };
            m.vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0),
                                 new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0) };
            m.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            m.triangles = new[] { 0, 2, 1, 1, 2, 3 };
            // Huge bounds keep the film from being culled wherever the matrix puts it.
            m.bounds = new Bounds(Vector3.zero, Vector3.one * 100000f);
            return m;
        }

        /// <summary>
        /// Weather is centered on mid, a ground point 40 ahead of the camera along its flattened
        /// forward. hall is the ground point under the owner, or mid when there is no owner.
        /// </summary>
        private void Weather(Camera cam, float dt)
        {
            var eye = cam.transform.position;
            var fwd = cam.transform.forward; fwd.y = 0f;
            // Looking straight up or down flattens forward to nearly zero, so world forward is
            // used instead.
            fwd = fwd.sqrMagnitude > 1e-4f ? fwd.normalized : Vector3.forward;
            Vector3 mid = Fx.Ground(eye + fwd * 40f + Vector3.up * 200f, 400f, out _);
            Vector3 hall = owner != null ? Fx.Ground(owner.position + Vector3.up * 200f, 400f, out _) : mid;
            // Cloud height: 45 above the higher of the eye and mid.
            float ceiling = Mathf.Max(eye.y, mid.y) + 45f;
            float k = level;
            windA += dt * 0.07f;
            var wind = new Vector3(Mathf.Cos(windA), 0f, Mathf.Sin(windA));

            // Clouds: dark puffs at the ceiling, most of them circling the caster, the rest drifting with the wind.
            if (Time.time > nextCloud)
            {
                // Cloud spawn interval runs from 0.22 s at strength 0 down to 0.05 s at full
                // strength.
                nextCloud = Time.time + Mathf.Lerp(0.22f, 0.05f, k);
                Vector3 at;
                Vector3 vel;
                // 65% of clouds spawn on a ring 25–140 out from the hall; the rest scatter around
                // mid.
                if (UnityEngine.Random.value < 0.65f)
                {
                    // from off the hall: cloud banks pushed over it
                    float dist = UnityEngine.Random.Range(25f, 140f);
                    float a = UnityEngine.Random.value * Mathf.PI * 2f;
                    var o = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    at = hall + o * dist;
                    // The tangent to the ring at 8–14 plus 2 inward, so these clouds swirl around
                    // the hall while slowly closing in.
                    vel = Vector3.Cross(Vector3.up, o) * UnityEngine.Random.Range(8f, 14f) - o * 2f;
                }
                else
                {
                    at = mid + new Vector3(UnityEngine.Random.Range(-110f, 110f), 0f, UnityEngine.Random.Range(-110f, 110f));
                    vel = wind * 6f;
                }
                at.y = ceiling + UnityEngine.Random.Range(-8f, 12f);
                float grey = UnityEngine.Random.Range(0.10f, 0.22f);
                Fx3D.Puff(at, vel, UnityEngine.Random.Range(18f, 28f), UnityEngine.Random.Range(32f, 50f),
                    UnityEngine.Random.Range(8f, 12f),
                    new Color(grey, grey, grey + 0.04f, 0.6f * k), new Color(grey * 0.6f, grey * 0.6f, grey * 0.7f, 0f), false);
                // 40% of clouds get a smaller, faster scud below them.
                if (UnityEngine.Random.value < 0.4f)
                {
                    Fx3D.Puff(at + Vector3.down * UnityEngine.Random.Range(12f, 22f),
                        vel * 1.8f + wind * 6f, 8f, 16f, 5f,
                        new Color(0.3f, 0.3f, 0.33f, 0.35f * k), new Color(0.2f, 0.2f, 0.22f, 0f), false);
                }
            }

            if (rainK > 0.01f)
            {
                var fall = (Vector3.down + wind * 0.35f).normalized;
                // Streaks in front of us. Near ones are bright, far ones faint.
                int hero = Mathf.RoundToInt(dt * 520f * rainK * (Vfx.Rich ? 1f : 0.35f));
                for (int i = 0; i < hero; i++)
                {
                    float depth = UnityEngine.Random.Range(1.5f, 55f);
                    Vector3 from = eye + fwd * depth
                        + new Vector3(UnityEngine.Random.Range(-1f, 1f), 0f, UnityEngine.Random.Range(-1f, 1f)) * (8f + depth * 0.7f)
                        + Vector3.up * UnityEngine.Random.Range(-8f, 16f);
                    // Farther streaks are longer and, below, fainter and thicker, so distant rain
                    // reads as haze.
                    float len = UnityEngine.Random.Range(1.2f, 2.6f) * (0.7f + depth / 60f);
                    float bright = Mathf.Lerp(0.45f, 0.15f, depth / 55f) * rainK;
                    Glyphs.Line(from, from + fall * len, 0.018f + depth * 0.0008f,
                        Pal.A(new Color(0.78f, 0.82f, 0.9f), bright), 0.06f, false);
                }
                // Ground hits close to us: spray at the feet.
                int heroHits = Mathf.RoundToInt(dt * 90f * rainK * (Vfx.Rich ? 1f : 0.3f));
                for (int i = 0; i < heroHits; i++)
                {
                    var at = Fx.Ground(eye + fwd * UnityEngine.Random.Range(3f, 35f)
                        + new Vector3(UnityEngine.Random.Range(-18f, 18f), 60f, UnityEngine.Random.Range(-18f, 18f)), 120f, out _);
                    Chunks.Emit(ChunkKind.Drop, at + Vector3.up * 0.05f,
                        UnityEngine.Random.insideUnitSphere * 0.8f + Vector3.up * UnityEngine.Random.Range(1.2f, 2.4f),
                        new Color(0.85f, 0.88f, 0.95f, 0.7f), new Color(0.7f, 0.75f, 0.85f, 0.3f),
                        0.05f, 0.02f, 0.3f, 18f, 0.1f, at.y);
                    if (UnityEngine.Random.value < 0.4f)
                        Glyphs.Ring(at + Vector3.up * 0.04f, Fx.Rot(Vector3.up, Vector3.forward),
                            0.05f, UnityEngine.Random.Range(0.3f, 0.6f), 0.5f,
                            Pal.A(new Color(0.8f, 0.85f, 0.95f), 0.35f * rainK), false, 0.8f, 0f);
                }
                // Sheets of rain lean with the wind and sweep across.
                if (curtains.Count < 6 && UnityEngine.Random.value < dt * 0.8f)
                    curtains.Add(mid + new Vector3(UnityEngine.Random.Range(-120f, 120f), 0f, UnityEngine.Random.Range(-120f, 120f)));
                // Walks backwards so RemoveAt does not skip the next entry.
                for (int i = curtains.Count - 1; i >= 0; i--)
                {
                    var c = curtains[i] + wind * (12f * dt);
                    curtains[i] = c;
                    // mid follows the camera, so sheets more than 260 away from it are dropped.
                    if ((c - mid).sqrMagnitude > 260f * 260f) { curtains.RemoveAt(i); continue; }
                    // Each sheet draws a wide streak with probability dt × 10 per frame, roughly
                    // 10 per second.
                    if (UnityEngine.Random.value < dt * 10f)
                    {
                        var top = new Vector3(c.x + UnityEngine.Random.Range(-12f, 12f), ceiling - 6f, c.z + UnityEngine.Random.Range(-12f, 12f));
                        var bot = Fx.Ground(top + Vector3.up * 10f, 400f, out _);
                        Glyphs.Line(top, bot + wind * 6f, UnityEngine.Random.Range(3f, 7f),
                            Pal.A(new Color(0.45f, 0.47f, 0.52f), 0.12f * rainK), 0.6f, false);
                    }
                }
                if (Time.time > nextMist)
                {
                    // Ground mist every 0.25 s while it rains.
                    nextMist = Time.time + 0.25f;
                    Fx3D.Puff(Fx.Ground(eye + fwd * UnityEngine.Random.Range(10f, 60f)
                            + new Vector3(UnityEngine.Random.Range(-40f, 40f), 60f, UnityEngine.Random.Range(-40f, 40f)), 120f, out _) + Vector3.up * 1.5f,
                        wind * 5f, 4f, 10f, 4f, new Color(0.6f, 0.62f, 0.68f, 0.18f * rainK), new Color(0.5f, 0.52f, 0.58f, 0f), false);
                }
                // Gusts: a burst of leaf litter and dust blown across a patch of ground.
                if (Time.time > nextGust)
                {
                    // A gust every 1.5–4 s: 20 debris chunks plus one dust puff, all pushed along
                    // the wind.
                    nextGust = Time.time + UnityEngine.Random.Range(1.5f, 4f);
                    var g0 = Fx.Ground(eye + fwd * UnityEngine.Random.Range(8f, 40f) + new Vector3(UnityEngine.Random.Range(-25f, 25f), 60f, UnityEngine.Random.Range(-25f, 25f)), 120f, out _);
                    for (int i = 0; i < 20; i++)
                    {
                        var at = g0 + new Vector3(UnityEngine.Random.Range(-8f, 8f), UnityEngine.Random.Range(0.2f, 3f), UnityEngine.Random.Range(-8f, 8f));
                        Chunks.Emit(ChunkKind.Rock, at, wind * UnityEngine.Random.Range(10f, 18f) + Vector3.up * UnityEngine.Random.Range(1f, 4f),
                            new Color(0.35f, 0.42f, 0.2f), new Color(0.3f, 0.25f, 0.15f),
                            0.12f, 0.1f, UnityEngine.Random.Range(2f, 3.5f), 3f, 0.3f);
                    }
                    Fx3D.Puff(g0 + Vector3.up, wind * 14f, 2f, 8f, 2f, new Color(0.55f, 0.5f, 0.45f, 0.35f), new Color(0.5f, 0.48f, 0.45f, 0f), false);
                }
            }

            // Lightning: cloud-to-ground strikes, forks between clouds, or flickers inside them.
            if (Time.time > nextBolt)
            {
                // At full strength bolts come every 0.35–1.8 s. At strength 0.3 or less they come
                // every 1.17–6 s, because the divisor is floored at 0.3.
                nextBolt = Time.time + UnityEngine.Random.Range(0.35f, 1.8f) / Mathf.Max(0.3f, k);
                // Below 0.55 is a ground strike (55%), up to 0.8 a fork between clouds (25%), and
                // the rest are flickers inside a cloud (20%).
                float pick = UnityEngine.Random.value;
                if (pick < 0.55f)
                {
                    // cloud to ground: it comes DOWN, not from the side
                    var g = Fx.Ground(mid + new Vector3(UnityEngine.Random.Range(-90f, 90f), 200f, UnityEngine.Random.Range(-90f, 90f)), 400f, out _);
                    var top = new Vector3(g.x + UnityEngine.Random.Range(-20f, 20f), ceiling, g.z + UnityEngine.Random.Range(-20f, 20f));
                    // Integer Random.Range excludes the upper bound, so 2–4 strokes.
                    int forks = UnityEngine.Random.Range(2, 5);
                    for (int i = 0; i < forks; i++)
                    {
                        // the first stroke is the main channel, bright and wide; the rest ride it
                        float width = i == 0 ? 0.6f : 0.4f;
                        // Stroke i waits i times a fresh 0.05–0.09 s, so the first is immediate.
                        // width is declared inside the loop, so each callback keeps its own value.
                        Vfx.After(i * UnityEngine.Random.Range(0.05f, 0.09f), () =>
                        {
                            Anime.Bolt(top, g, width, Pal.A(GoldBolt, 1f), PaleGold, 6f, 3, 0.12f, 0);
                            Flash(0.5f);
                        });
                    }
                    // Impact effects fire at once, not with the delayed strokes.
                    Fx.GroundCrack(g, Vector3.up, 2.5f, glow: true);
                    Fx3D.Sparks(g, Vector3.up, 16, 12f, PaleGold, GoldBolt, 0.06f);
                    Fx3D.Puff(g, Vector3.up * 3f, 1f, 4f, 2f, new Color(0.5f, 0.48f, 0.45f, 0.6f), new Color(0.3f, 0.3f, 0.3f, 0f), false);
                    KaijuWorld.Scar(g, 2f, thermal: true);
                    // A brief light at the strike.
                    Vfx.Light(g, GoldBolt, 80f, 8f, 0.3f, 0f);
                    // A ground strike gives the loudest thunder, strength 1.
                    Thunder(eye, g, 1f);
                }
                else
                {
                    // in the cloud / between clouds: the sky glows, or forks at altitude
                    Vector3 a, b;
                    if (pick < 0.8f)
                    {
                        a = mid + new Vector3(UnityEngine.Random.Range(-100f, 100f), 0f, UnityEngine.Random.Range(-100f, 100f));
                        a.y = ceiling - 4f;
                        var dir = new Vector3(UnityEngine.Random.Range(-1f, 1f), 0, UnityEngine.Random.Range(-1f, 1f)).normalized;
                        b = a + dir * UnityEngine.Random.Range(60f, 140f) + Vector3.up * UnityEngine.Random.Range(-5f, 5f);
                        Anime.Bolt(a, b, 0.35f, Pal.A(GoldBolt, 0.9f), PaleGold, 8f, 4, 0.3f, 0);
                        Flash(0.35f);
                        Thunder(eye, (a + b) * 0.5f, 0.6f);
                    }
                    else
                    {
                        a = mid + new Vector3(UnityEngine.Random.Range(-90f, 90f), 0f, UnityEngine.Random.Range(-90f, 90f));
                        a.y = ceiling + 4f;
                        // three rapid flickers, no path
                        for (int i = 0; i < 3; i++)
                        {
                            // Delays of 0, 0.07 and 0.14 s. at is declared inside the loop, so
                            // each callback lights its own point.
                            float d2 = i * 0.07f;
                            var at = a + UnityEngine.Random.insideUnitSphere * 15f;
                            Vfx.After(d2, () =>
                            {
                                Glyphs.Glow(at, 10f, 45f, Pal.A(new Color(1f, 0.9f, 0.7f), 0.3f), 0.12f);
                                Vfx.Light(at, GoldBolt, 120f, 5f, 0.12f, 0f);
                            });
                        }
                        // One flash for all three flickers, applied right away.
                        Flash(0.4f);
                        Thunder(eye, a, 0.5f);
                    }
                }
            }
        }

        // The thunder follows the flash by the time sound takes to cover the distance to you.
        private static void Thunder(Vector3 eye, Vector3 at, float k)
        {
            // 340 is the speed of sound in m/s: a strike 170 away thunders 0.5 s later, and
            // anything beyond 476 waits the 1.4 s cap.
            float d = Vector3.Distance(eye, at);
            float wait = Mathf.Clamp(d / 340f, 0.05f, 1.4f);
            // Full volume within 52; at 170 it is about 0.55; from 260 outward it stays at the 0.2
            // floor, before scaling by k.
            float v = Mathf.Clamp(1.2f - d / 260f, 0.2f, 1f) * k;
            Vfx.After(wait, () => Sfx.Play(Sfx.Thump, at, v, UnityEngine.Random.Range(0.3f, 0.42f)));
            // A second, quieter rumble 0.25–0.5 s after the first, at 60% volume with a lower
            // final argument.
            Vfx.After(wait + UnityEngine.Random.Range(0.25f, 0.5f), () => Sfx.Play(Sfx.Thump, at, v * 0.6f, UnityEngine.Random.Range(0.22f, 0.3f)));
        }

        /// <summary>
        /// Runs both when the storm clears itself and when its object is destroyed from outside.
        /// </summary>
        private void OnDestroy()
        {
            Restore();
            if (quad != null) Destroy(quad);
            if (live == this) live = null;
        }
    }

    // Knocking units down and holding them up through the game's own fall timer on DataHandler,
    // reached by reflection.
    internal static class TabsBody
    {
        public const float ToppleSpeed = 7f;

        /// <summary>
        /// Field handles for one data type. Any handle except fall may be null, and the helpers
        /// treat a null handle as an absent field.
        /// </summary>
        private sealed class Fields
        {
            public FieldInfo fall, cantFall, canFall, ragdoll, muscle, immunity;
        }
        /// <summary>
        /// Keyed by runtime type. A type without a float fallTime is stored as null, so the lookup
        /// and warning happen once per type.
        /// </summary>
        private static readonly Dictionary<Type, Fields> cache = new Dictionary<Type, Fields>();

        /// <summary>
        /// Looks fields up by name, public or not.
        /// </summary>
        private static Fields Of(object data)
        {
            if (data == null) return null;
            var t = data.GetType();
            if (cache.TryGetValue(t, out var f)) return f;
            f = new Fields
            {
                fall = t.GetField("fallTime", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic),
                cantFall = t.GetField("cantFallForSeconds", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic),
                canFall = t.GetField("canFall", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic),
                ragdoll = t.GetField("ragdollControl", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic),
                muscle = t.GetField("muscleControl", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic),
                immunity = t.GetField("immunityForSeconds", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
            };
            // Only fall is type-checked. A mismatched type on the others makes GetF return its
            // fallback and SetF do nothing.
            if (f.fall == null || f.fall.FieldType != typeof(float))
            {
                f = null;
            }
            cache[t] = f;
            if (f == null) Plugin.Log.LogWarning("TabsBody: DataHandler.fallTime not found; units will not ragdoll.");
            return f;
        }

        /// <summary>
        /// Returns the fallback when the field is missing, holds a non-float, or the read throws.
        /// </summary>
        private static float GetF(FieldInfo fi, object o, float fallback)
        {
            if (fi == null) return fallback;
            try { var v = fi.GetValue(o); return v is float ? (float)v : fallback; } catch { return fallback; }
        }
        /// <summary>
        /// Does nothing when the field is missing; a failed write, such as a float into a field of
        /// another type, is swallowed.
        /// </summary>
        private static void SetF(FieldInfo fi, object o, float v)
        {
            if (fi == null) return;
            try { fi.SetValue(o, v); } catch { }
        }

        /// <summary>
        /// Rejects null, giant and dead units and those without data.
        /// </summary>
        private static bool Ok(UnitRef t)
        {
            return t != null && t.unit != null && !t.Giant && t.data != null && !t.Dead;
        }
        /// <summary>
        /// A non-bool value or a failed read also counts as allowed.
        /// </summary>
        private static bool MayFall(UnitRef t, Fields f)
        {
            if (f.canFall == null) return true;  // not exposed on this build: assume yes
            try { var v = f.canFall.GetValue(t.data); return !(v is bool) || (bool)v; } catch { return true; }
        }

        // Put a unit down for `seconds`. Respects DataHandler.canFall.
        public static void Topple(UnitRef t, float seconds)
        {
            if (!Ok(t)) return;
            var f = Of(t.data);
            if (f == null || !MayFall(t, f)) return;
            // Only lengthens a fall: a unit already down for 2 s stays down 2 s after Topple(t,
            // 1).
            if (GetF(f.fall, t.data, 0f) < seconds) SetF(f.fall, t.data, seconds);
            // Clear the cant-fall window so the fall registers.
            SetF(f.cantFall, t.data, 0f);
            // Go limp this frame too.
            SetF(f.ragdoll, t.data, 0f); SetF(f.muscle, t.data, 0f);
        }

        /// <summary>
        /// A short topple, subject to the same checks as Topple.
        /// </summary>
        public static void Limp(UnitRef t) { Topple(t, 0.45f); }

        // Hold a standing unit up for `seconds` through its cant-fall window.
        // Never against a fall already underway.
        public static void Brace(UnitRef t, float seconds)
        {
            if (!Ok(t)) return;
            var f = Of(t.data);
            if (f == null) return;
            // A unit with a positive fallTime is left alone.
            if (GetF(f.fall, t.data, 0f) > 0f) return;
            // Only extends the window, never shortens it.
            if (GetF(f.cantFall, t.data, 0f) < seconds) SetF(f.cantFall, t.data, seconds);
        }

        /// <summary>
        /// False for units that fail Ok or whose data type has no float fallTime.
        /// </summary>
        public static bool IsDown(UnitRef t)
        {
            if (!Ok(t)) return false;
            var f = Of(t.data); return f != null && GetF(f.fall, t.data, 0f) > 0f;
        }

        /// <summary>
        /// -1 means never computed, so the first RefMass call always builds the value.
        /// </summary>
        private static float refMass = -1f;

        // The median mass of the non-giant units on the field, refreshed at most every 3 s.
        private static float refAt = -10f;
        /// <summary>
        /// Reused scratch list, cleared on each rebuild.
        /// </summary>
        private static readonly List<float> masses = new List<float>();
        private static float RefMass()
        {
            // The cached value is reused while it is positive and under 3 s old.
            if (refMass > 0f && Time.time - refAt < 3f) return refMass;
            refAt = Time.time;
            masses.Clear();
            var units = Game.Units;
            if (units != null)
            {
                for (int i = 0; i < units.Count; i++)
                {
                    var u = units[i];
                    // Only null and giant entries are skipped here.
                    if (u == null || u.unit == null || u.Giant) continue;
                    masses.Add(u.totalMass);
                }
            }
            // With no bodies on the field, keeps the last value, or 1 if there never was one.
            if (masses.Count == 0)
            {
                if (refMass <= 0f) refMass = 1f;
                return refMass;
            }
            masses.Sort();
            // The upper median: with 4 masses, index 2 is taken. The 0.01 floor keeps the value
            // positive.
            refMass = Mathf.Max(0.01f, masses[masses.Count / 2]);
            return refMass;
        }
        // Body mass against the field's median body, clamped.
        public static float MassK(UnitRef t)
        {
            // Null units, giants and units with no positive mass get a neutral 1.
            if (t == null || t.Giant || t.totalMass <= 0f) return 1f;
            // A unit at 4× the median mass gets sqrt(0.25) = 0.5. One at a quarter of it would get
            // 2 but is clamped to 1.25, so lighter units are pushed harder.
            return Mathf.Clamp(Mathf.Sqrt(RefMass() / t.totalMass), 0.4f, 1.25f);
        }
        // How long a launch at `speed` keeps a unit down.
        public static float DownFor(float speed)
        {
            // Speed 15 gives 1.0 s. Speeds of 3 or less give the 0.6 floor, and 57 or more give
            // the 2.4 cap.
            return Mathf.Clamp(0.5f + speed / 30f, 0.6f, 2.4f);
        }

        // A small horizontal velocity change: parts above the pelvis go with the push,
        // parts below against it, so the body rolls.
        public static void Tumble(UnitRef t, Vector3 dv)
        {
            if (!Ok(t) || t.rigs == null) return;
            // Splits the body at the hip's center of mass, or at the unit's Center when it has no
            // hip.
            float pelvisY = t.hip != null ? t.hip.worldCenterOfMass.y : t.Center.y;
            // dv of 25 or more gives 0.18; dv 10 gives 0.072. Vertical dv counts toward this size,
            // though only the horizontal part is applied.
            float mag = Mathf.Clamp01(dv.magnitude / 25f) * 0.18f;
            Vector3 vec = new Vector3(dv.x, 0f, dv.z);
            for (int i = 0; i < t.rigs.Length; i++)
            {
                var rb = t.rigs[i];
                // Kinematic parts ignore forces, so they are skipped.
                if (rb == null || rb.isKinematic) continue;
                bool above = rb.worldCenterOfMass.y > pelvisY;
                // VelocityChange ignores each part's mass. With dv = (10, 0, 0), parts above the
                // pelvis gain +0.72 along x and parts below −0.72.
                rb.AddForce(vec * (above ? mag : -mag), ForceMode.VelocityChange);
            }
        }
    }
}
