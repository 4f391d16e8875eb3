/*
 * Draws a world-space bar from three camera-facing quads: a dark track, a fill whose width follows
 * a fraction, and a pulsing halo that appears only when ready. Callers use Show, which builds the
 * bar under a root transform on first use and then redraws it on every call, and Hide, which turns
 * off all three renderers. One static quad mesh is shared by every bar. Each bar sets its colours
 * through its own property block, so the shared materials themselves are left unchanged.
 */
using UnityEngine;

namespace FennoVio;

internal sealed class UltBar
{
    private static Mesh quad;

    private readonly Renderer track;

    private readonly Renderer fill;

    private readonly Renderer halo;

    private readonly MaterialPropertyBlock mpb = new MaterialPropertyBlock();

    private UltBar(Transform parent)
    {
        // Only the first bar built creates the mesh, and later bars reuse it. The unit quad is
        // centred on the origin, so the scale that Put sets is the on-screen size.
        if (quad == null)
        {
            quad = new Mesh
            {
                name = "TAE_UltBarQuad",
                vertices = new Vector3[4]
                {
                    new Vector3(-0.5f, -0.5f, 0f),
                    new Vector3(0.5f, -0.5f, 0f),
                    new Vector3(0.5f, 0.5f, 0f),
                    new Vector3(-0.5f, 0.5f, 0f)
                },
                triangles = new int[6] { 0, 2, 1, 0, 3, 2 }
            };
            quad.RecalculateBounds();
        }
        // All three renderers start disabled, and Put turns each one on the first time it draws
        // that renderer.
        track = Make(parent, "ultTrack", Mats.OverFill);
        halo = Make(parent, "ultHalo", Mats.Add);
        fill = Make(parent, "ultFill", Mats.Add);
    }

    private static Renderer Make(Transform parent, string name, Material m)
    {
        GameObject gameObject = new GameObject(name);
        gameObject.transform.SetParent(parent, worldPositionStays: false);
        gameObject.AddComponent<MeshFilter>().sharedMesh = quad;
        Renderer renderer = gameObject.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = m;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.enabled = false;
        return renderer;
    }

    /// <summary>
    /// The bar is passed by ref so the instance built on first use is stored back in the caller's
    /// field. A null root creates nothing and draws nothing.
    /// </summary>
    internal static void Show(ref UltBar bar, Transform root, UnitRef who, Transform cam, Vector3 centre, float width, float height, float frac, bool ready, bool used)
    {
        if (root != null)
        {
            if (bar == null)
            {
                bar = new UltBar(root);
            }
            bar.Draw(who, cam, centre, width, height, frac, ready, used);
        }
    }

    internal static void Hide(UltBar bar)
    {
        if (bar != null)
        {
            bar.track.enabled = false;
            bar.fill.enabled = false;
            bar.halo.enabled = false;
        }
    }

    private void Draw(UnitRef who, Transform cam, Vector3 centre, float width, float height, float frac, bool ready, bool used)
    {
        if (used || cam == null || !Ultimate.Enabled)
        {
            Hide(this);
            return;
        }
        Anime.ColOf(who, out var col, out var second);
        // While Ultimate.On is false, the bar turns grey and fills from Ultimate.Elapsed over 13,
        // so an Elapsed of 6.5 gives half width. Ready is forced off, so no halo is drawn.
        bool locked = !Ultimate.On;
        if (locked)
        {
            frac = Mathf.Clamp01(Ultimate.Elapsed / 13f);
            ready = false;
            col = new Color(0.55f, 0.55f, 0.6f);
        }
        // Ready overrides the supplied fraction and draws a full bar.
        frac = (ready ? 1f : Mathf.Clamp01(frac));
        Put(track, cam, centre, width * 1.04f, height * 1.7f, 1f, new Color(0.05f, 0.04f, 0.07f, 0.7f));
        // The pulse swings between 0 and 1 over time and stays at 0 when the bar is not ready.
        float pulse = (ready ? (0.5f + 0.5f * Mathf.Sin(Time.time * 9f)) : 0f);
        // When ready, the colour blends 40–80% toward the second colour and is boosted 1.6x.
        // Otherwise brightness rises from 0.7x when empty to 1.2x when full.
        Color fillCol = (locked ? Pal.A(col, 0.7f) : (ready ? (Color.Lerp(col, second, 0.4f + 0.4f * pulse) * 1.6f) : (col * (0.7f + 0.5f * frac))));
        // Multiplying the colour also scaled its alpha, so alpha is set back to 1.
        fillCol.a = 1f;
        Put(fill, cam, centre, width, height, frac, fillCol);
        if (ready)
        {
            Color haloCol = col * (0.35f + 0.35f * pulse);
            haloCol.a = 1f;
            Put(halo, cam, centre, width * 1.12f, height * 3.2f, 1f, haloCol);
        }
        else
        {
            halo.enabled = false;
        }
    }

    private void Put(Renderer r, Transform cam, Vector3 centre, float width, float height, float frac, Color col)
    {
        frac = Mathf.Clamp01(frac);
        Transform transform = r.transform;
        // The centre shifts left by half the missing width, which keeps the left edge fixed. For
        // example, width 2 at frac 0.25 gives a 0.5-wide quad moved 0.75 left. Each quad is also
        // pulled toward the camera by 2% of its height.
        transform.position = centre - cam.right * (width * (1f - frac) * 0.5f) - cam.forward * (0.02f * height);
        transform.rotation = cam.rotation;
        // The 0.001 floor stops the scale reaching zero when frac is 0.
        transform.localScale = new Vector3(Mathf.Max(0.001f, width * frac), height, 1f);
        mpb.SetColor(Mats.ColorId, col);
        r.SetPropertyBlock(mpb);
        if (!r.enabled)
        {
            r.enabled = true;
        }
    }
}
