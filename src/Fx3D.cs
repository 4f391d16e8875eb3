/*
 * Spawns short-lived 3D debris, smoke, light and mark effects at world positions by handing
 * randomised velocities, sizes, colours and lifetimes to Chunks.Emit, while the larger explosions
 * and ground impacts go to VfxKit. Most debris spawners first take a floor height from Floor and
 * pass it to each chunk, while smoke is given NaN instead. Several spawners return early when the
 * count is not positive or Plugin.Effects3D is off. WaterBurst layers a flash, rings, streaks,
 * drops, mist and a delayed smoke wave, and Anger builds its mesh on the first call and reuses it
 * for every later mark.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace FennoVio;

static class Fx3D
{
    // floor below a point — used so debris stays above whatever ground/pond is there
    public static float Floor(Vector3 p)
    {
        // The probe starts half a unit above p, so a point lying right on the surface can still be
        // found, and the hit height is raised by 0.03.
        if (Fx.TryGround(p + Vector3.up * 0.5f, 40f, out Vector3 gp, out _)) return gp.y + 0.03f;
        // When the probe fails, the shared Fx.GroundHint is used instead. If that is NaN too, NaN
        // is returned, meaning no floor is known.
        if (!float.IsNaN(Fx.GroundHint)) return Fx.GroundHint + 0.03f;
        return float.NaN;
    }

    /// <summary>
    /// DustA and DustB are the start and end colours of DustPuff, and Stone is the base colour for
    /// Pebbles.
    /// </summary>
    static readonly Color DustA = new Color(0.80f, 0.74f, 0.62f, 0.8f), DustB = new Color(0.66f, 0.62f, 0.55f, 0.45f), Stone = new Color(0.52f, 0.48f, 0.42f, 1f);
    /// <summary>
    /// Stays null until the first Anger call builds the mesh, which is then reused.
    /// </summary>
    static Mesh anger;

    // ===== burstable debris =====
    public static void Sparks(Vector3 pos, Vector3 dir, int n, float speed, Color hot, Color cool, float size = 0.045f)
    {
        if (n <= 0 || !Plugin.Effects3D.Value) return;
        // A near-zero direction cannot be normalised, so it falls back to straight up. Drops and
        // Pebbles do the same.
        Vector3 d = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.up;
        float floor = Floor(pos);
        // The count goes through Vfx.N before use, so the glow check and the loop both see the
        // adjusted value.
        n = Vfx.N(n, pos, 1);
        // Only bursts of ten or more sparks get a glow, with sizes of 4 and 24 times the spark
        // size.
        if (n >= 10) Glyphs.Glow(pos, size * 4f, size * 24f, Pal.A(hot, 0.6f), 0.08f, true);
        for (int i = 0; i < n; i++)
        {
            // Adding 0.7·d to a random unit-sphere vector makes the spray lean toward dir while
            // still scattering widely. The speed is then scaled to between 45% and 110%.
            Vector3 v = (d * 0.7f + Random.insideUnitSphere).normalized * speed * Random.Range(0.45f, 1.1f);
            float s = size * Random.Range(0.7f, 1.4f);
            Chunks.Emit(ChunkKind.Spark, pos, v, hot, cool, s, s * 0.35f, Random.Range(0.5f, 1.1f), 14f, 0.6f, floor);
        }
    }

    public static void Drops(Vector3 pos, Vector3 dir, int n, float speed, float size = 0.06f)
    {
        if (n <= 0 || !Plugin.Effects3D.Value) return;
        Vector3 d = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.up;
        float floor = Floor(pos);
        for (int i = 0; i < n; i++)
        {
            // Here d has full weight and the random part is scaled by 0.7, so drops stay closer to
            // dir than sparks do.
            Vector3 v = (d + Random.insideUnitSphere * 0.7f).normalized * speed * Random.Range(0.45f, 1.1f);
            float s = size * Random.Range(0.6f, 1.5f);
            // Each drop starts up to 0.1 away from pos and runs from the deep water colour to the
            // light one.
            Chunks.Emit(ChunkKind.Drop, pos + Random.insideUnitSphere * 0.1f, v, Pal.WaterDeep, Pal.WaterLight, s, s * 0.8f, Random.Range(0.8f, 1.5f), 15f, 0.25f, floor);
        }
    }
    // atomic breath embers
    public static void AtomicEmbers(Vector3 pos, int n, float spread)
    {
        if (n <= 0 || !Plugin.Effects3D.Value) return;
        float floor = Floor(pos);
        for (int i = 0; i < n; i++)
        {
            // The random part of the velocity has length up to 1.5 + 3·spread, so spread 0.5
            // allows 3, and an upward 1–3 is added on top.
            Vector3 v = Random.insideUnitSphere * (1.5f + spread * 3f) + Vector3.up * Random.Range(1f, 3f);
            float s = Random.Range(0.03f, 0.06f);
            // Uses the same motion as Embers, but with the BePal ray colours.
            Chunks.Emit(ChunkKind.Ember, pos + Random.insideUnitSphere * spread, v, BePal.Ray, BePal.RayDeep, s, s * 0.3f, Random.Range(0.9f, 1.8f), 3.5f, 0.9f, floor);
        }
    }

    public static void Embers(Vector3 pos, int n, float spread, bool golden = false)
    {
        if (n <= 0 || !Plugin.Effects3D.Value) return;
        float floor = Floor(pos);
        for (int i = 0; i < n; i++)
        {
            Vector3 v = Random.insideUnitSphere * (1.5f + spread * 3f) + Vector3.up * Random.Range(1f, 3f);
            float s = Random.Range(0.03f, 0.06f);
            // golden swaps the flame yellow and red for the HyPal bolt colours.
            Chunks.Emit(ChunkKind.Ember, pos + Random.insideUnitSphere * spread, v, golden ? HyPal.Bolt : Pal.FlameYellow, golden ? HyPal.BoltDeep : Pal.FlameRed, s, s * 0.3f, Random.Range(0.9f, 1.8f), 3.5f, 0.9f, floor);
        }
    }

    // ===== smoke =====
    public static void Steam(Vector3 pos, int n, float scale)
    {
        // A count of zero or less simply skips the loop.
        for (int i = 0; i < n; i++)
        {
            Vector3 v = Random.insideUnitSphere * (1.5f * scale) + Vector3.up * Random.Range(1f, 2.5f) * scale;
            float s = Random.Range(0.35f, 0.7f) * scale;
            // Steam is given a NaN floor and grows from half to 1.8 times its random size.
            Chunks.Emit(ChunkKind.Smoke, pos + Random.insideUnitSphere * 0.3f * scale, v, new Color(1f, 1f, 1f, 0.6f), new Color(0.9f, 0.95f, 1f, 0.3f), s * 0.5f, s * 1.8f, Random.Range(0.7f, 1.3f), -1f, 2f, float.NaN);
        }
    }

    public static void DustPuff(Vector3 pos, float scale)
    {
        Vector3 v = Random.insideUnitSphere * 0.8f + Vector3.up * Random.Range(0.5f, 1.5f);
        float s = Random.Range(0.9f, 1.4f) * scale;
        // The dust grows from 30% to full size and takes DustA to DustB.
        Chunks.Emit(ChunkKind.Smoke, pos + Random.insideUnitSphere * 0.2f * scale, v, DustA, DustB, s * 0.3f, s, Random.Range(1.0f, 1.7f), -0.4f, 1.5f, float.NaN);
    }

    public static void Pebbles(Vector3 pos, Vector3 dir, int n, float speed, float scale)
    {
        if (n <= 0 || !Plugin.Effects3D.Value) return;
        Vector3 d = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.up;
        float floor = Floor(pos);
        for (int i = 0; i < n; i++)
        {
            Vector3 v = (d + Random.insideUnitSphere * 0.8f).normalized * speed * Random.Range(0.5f, 1.2f);
            float s = Random.Range(0.05f, 0.13f) * scale;
            // The start colour is Stone put through MB.Mul with a random factor of 0.8–1.2, and
            // each pebble ends at plain Stone.
            Chunks.Emit(ChunkKind.Rock, pos + Random.insideUnitSphere * 0.2f * scale, v, MB.Mul(Stone, Random.Range(0.8f, 1.2f)), Stone, s, s * 0.9f, Random.Range(1.2f, 2.2f), 16f, 0.2f, floor);
        }
    }

    // ===== ground burst =====
    public static void DustBlast(Vector3 ground, float scale)
        => VfxKit.Impact(ground + Vector3.up * 0.3f, Vector3.down * 12f, Mathf.Max(0.3f, scale * 0.75f), GroundHit.Drop);

    // ===== light flash =====
    public static void Flash(Vector3 pos, Color col, float range, float intensity, float life)
    {
        // The trailing argument to Vfx.Light is always 0 here.
        Vfx.Light(pos, col, range, intensity, life, 0f);
    }

    // routed through the VfxKit explosion
    public static void AtomicFireball(Vector3 pos, float scale) => VfxKit.Explosion(pos, Mathf.Max(0.3f, scale * 0.85f), BlastKind.Atomic);
    public static void Fireball(Vector3 pos, float scale, bool golden = false)
        => VfxKit.Explosion(pos, Mathf.Max(0.3f, scale * 0.85f), golden ? BlastKind.Golden : BlastKind.Fire);

    public static void WaterBurst(Vector3 ground, float scale)
    {
        // The light flash comes before the Effects3D check, so it still happens when 3D effects
        // are off.
        Flash(ground + Vector3.up, new Color(0.5f, 0.8f, 1f), 10f * scale, 2.5f, 0.3f);
        if (!Plugin.Effects3D.Value) return;
        // Two flat rings at slightly different heights are drawn: a quick bright white one, then a
        // slower, fainter foam ring.
        Glyphs.Ring(ground + Vector3.up * 0.12f, Fx.Rot(Vector3.up, Vector3.forward), 0.4f * scale, 5f * scale, 0.35f, Pal.A(Color.white, 0.7f), true, 0.9f, 0.05f, 0);
        Glyphs.Ring(ground + Vector3.up * 0.10f, Fx.Rot(Vector3.up, Vector3.forward), 0.5f * scale, 4f * scale, 0.9f, Pal.A(Pal.Foam, 0.55f), false, 0.55f, 0.16f, 0);
        // radial geyser streaks (short-lived spikes) + standing mist
        int n = Vfx.N(14, ground, 4);
        for (int i = 0; i < n; i++)
        {
            // Angles are spaced evenly with jitter of up to half a slot. With n = 14 each slot is
            // about 0.45 rad, and Max(1, n) keeps the divisor from being zero.
            float ang = (i + Random.value * 0.5f) * Mathf.PI * 2f / Mathf.Max(1, n);
            Vector3 radial = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
            // Speed scales by the square root of scale, so scale 4 gives 16–26 instead of 8–13.
            Chunks.EmitX(ChunkKind.Streak, ground + radial * 0.6f * scale, (radial * 0.35f + Vector3.up).normalized * Random.Range(8f, 13f) * Mathf.Sqrt(scale),
                Pal.A(Color.white, 0.7f), Pal.A(Pal.Foam, 0f), 0.25f * scale, 0.12f * scale, Random.Range(0.45f, 0.75f), 14f, 0.3f);
        }
        // These copies are what the delayed callback below captures.
        float sc = scale;
        Vector3 gr = ground;
        // After 0.35 s, four mist chunks rise. Their floor is the burst's own ground height plus
        // 0.03 rather than a fresh probe.
        Vfx.After(0.35f, () =>
        {
            for (int i = 0; i < 4; i++)
                Chunks.EmitX(ChunkKind.Smoke, gr + Random.insideUnitSphere * sc + Vector3.up * (0.6f * sc), Random.insideUnitSphere + Vector3.up * 0.4f,
                    new Color(0.85f, 0.94f, 1f, 0.4f), new Color(1f, 1f, 1f, 0.1f), sc * 0.8f, sc * 2.2f, Random.Range(1.6f, 2.6f), 0.1f, 1f, gr.y + 0.03f, 0.7f, 4);
        });
        // The floor probe starts one unit above the burst point.
        float floor = Floor(ground + Vector3.up);
        float ws = Mathf.Sqrt(scale);
        // The 46 drops are a fixed count that does not pass through Vfx.N.
        for (int i = 0; i < 46; i++)
        {
            float ang = Random.value * Mathf.PI * 2f;
            Vector3 r = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
            Vector3 v = (r * Random.Range(0.2f, 0.9f) + Vector3.up).normalized * Random.Range(6f, 13f) * ws;
            float s = Random.Range(0.05f, 0.12f) * scale;
            Chunks.Emit(ChunkKind.Drop, ground + r * Random.Range(0.2f, 1f) * scale + Vector3.up * 0.2f, v, Pal.WaterDeep, Pal.WaterLight, s, s * 0.8f, Random.Range(1f, 1.8f), 15f, 0.2f, floor);
        }
        for (int i = 0; i < 6; i++)
        {
            Vector3 flat = Random.insideUnitSphere;
            // Clearing y keeps the sideways spread flat, and the rise is added separately below.
            flat.y = 0;
            Vector3 v = flat * 2f * scale + Vector3.up * Random.Range(3f, 6f) * ws;
            float s = Random.Range(0.6f, 1f) * scale;
            Chunks.Emit(ChunkKind.Smoke, ground + flat * 0.5f * scale + Vector3.up * 0.3f, v, new Color(0.75f, 0.9f, 1f, 0.85f), new Color(1f, 1f, 1f, 0.5f), s * 0.4f, s, Random.Range(0.6f, 0.9f), 6f, 1f, float.NaN);
        }
        Steam(ground + Vector3.up * 0.5f * scale, 4, scale);
        // A still dome grows from 0.5 to 3.6 times scale.
        Chunks.Emit(ChunkKind.Dome, ground, Vector3.zero, new Color(0.6f, 0.85f, 1f, 0.8f), Color.white, 0.5f * scale, 3.6f * scale, 0.3f, 0, 0, float.NaN);
    }

    public static void Puff(Vector3 pos, Vector3 vel, float s0, float s1, float life, Color c0, Color c1, bool glow = true)
    {
        // With glow on, a Fire chunk gets the given colours. Otherwise a Smoke chunk gets their
        // colours with the alpha forced to 0.7 and 0.45.
        if (glow) Chunks.Emit(ChunkKind.Fire, pos, vel, c0, c1, s0, s1, life, -1.5f, 2.5f, float.NaN);
        else Chunks.Emit(ChunkKind.Smoke, pos, vel, Pal.A(c0, 0.7f), Pal.A(c1, 0.45f), s0, s1, life, -1f, 2f, float.NaN);
    }

    // red anger mark; the mesh is built once and cached
    public static void Anger(Vector3 pos, float size)
    {
        if (anger == null)
        {
            MB m = new MB();
            // Two passes run over the same four arcs: a wider Ink stroke (0.17), then a narrower
            // red one (0.1).
            for (int t = 0; t < 2; t++)
            {
                float w = t == 0 ? 0.17f : 0.1f;
                Color c = t == 0 ? Pal.Ink : new Color(0.95f, 0.1f, 0.1f);
                for (int p = 0; p < 4; p++)
                {
                    // p picks the quadrant of each arc: 0 is (+,+), 1 is (−,+), 2 is (−,−) and 3
                    // is (+,−).
                    float sx = (p == 0 || p == 3) ? 1 : -1;
                    float sy = p < 2 ? 1 : -1;
                    Vector2 o = new Vector2(0.58f * sx, 0.58f * sy);
                    // a0 points from the arc's centre back toward the origin. Eleven points over
                    // ±0.95 rad at radius 0.44 make each arc bulge toward the middle.
                    float a0 = Mathf.Atan2(-sy, -sx);
                    var pts = new List<Vector2>();
                    for (int i = 0; i <= 10; i++)
                    {
                        float a = a0 + Mathf.Lerp(-0.95f, 0.95f, i / 10f);
                        pts.Add(o + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 0.44f);
                    }
                    m.Line2D(pts, _ => w, c, c);
                }
            }
            anger = m.ToMesh("tae_anger");
        }

        // The mark faces along Fx.Face with a random roll of ±20°.
        Quaternion rot = Fx.Face(pos, Vector3.up) * Quaternion.Euler(0, 0, Random.Range(-20f, 20f));
        var o2 = Fx.Make("TAE_Anger", anger, Mats.Alpha, pos, rot, size * 0.2f, 0.55f, null);
        o2.unscaled = true;
        o2.tick = (o, t) =>
        {
            // A 15% pulse at 30 rad/s is multiplied into the Fx.Back growth over 3t.
            float p = 1f + 0.15f * Mathf.Sin(t * 30f);
            o.transform.localScale = Vector3.one * size * Fx.Back(t * 3f) * p;
            o.Tint(new Color(1, 1, 1, 1f - Fx.SS(0.7f, 1f, t)));
        };
    }
}
