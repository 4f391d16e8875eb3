/*
 * Creates a glowing copy of a unit in its pose at the moment of the call. Spawn first bakes each
 * enabled skinned mesh, then copies static meshes that use the solid material. Only if neither
 * produced a part does it stretch blob meshes over the rig colliders. Add gives each mesh its own
 * child renderer with the shared Mats.Add material. Update then recolours every part each frame
 * through one property block and destroys the object when its age reaches life.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio;

// a glowing copy of a unit frozen in its current pose, fading out. with steady set the glow
// holds with a flicker for most of its life instead of decaying.
internal class Afterimage : MonoBehaviour
{
    private float life, age;
    private bool rainbow, steady;
    private Color tint = Pal.Silver;
    private readonly List<Renderer> parts = new List<Renderer>();
    /// <summary>
    /// Holds only meshes created here, the baked and instantiated copies; blob meshes from
    /// Fx.BlobMesh are never added, so OnDestroy leaves them alone.
    /// </summary>
    private readonly List<Mesh> owned = new List<Mesh>();
    private MaterialPropertyBlock mpb;

    public static void Spawn(UnitRef u, bool rainbow, float life)
        => Spawn(u, rainbow, life, Vector3.zero, Pal.Silver, false);
    // offset: world translation applied to the copy; steady: glow holds instead of decaying
    public static void Spawn(UnitRef u, bool rainbow, float life, Vector3 offset, Color tint, bool steady)
    {
        if (u == null || u.go == null) return;
        Mats.Init();
        var o = new GameObject("TAE_Afterimage");
        var a = o.AddComponent<Afterimage>(); a.life = life; a.rainbow = rainbow; a.tint = tint; a.steady = steady; a.mpb = new MaterialPropertyBlock();
        try
        {
            // 1) skinned meshes, baked at their current pose
            foreach (var smr in u.go.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (smr == null || !smr.enabled || smr.sharedMesh == null) continue;
                var baked = new Mesh { hideFlags = HideFlags.HideAndDontSave };
                smr.BakeMesh(baked);
                // An empty bake is destroyed at once because it never reaches owned and nothing
                // else would free it.
                if (baked.vertexCount == 0) { UnityEngine.Object.Destroy(baked); continue; }
                White(baked); a.owned.Add(baked); a.Add(baked, smr.transform.position, smr.transform.rotation, Vector3.one);
            }
            // 2) static meshes drawn with our own solid material, copied as they stand
            foreach (var mf in u.go.GetComponentsInChildren<MeshFilter>())
            {
                var mr = mf.GetComponent<MeshRenderer>();
                if (mr == null || !mr.enabled || mf.sharedMesh == null || mr.sharedMaterial != Mats.Solid) continue;
                var copy = UnityEngine.Object.Instantiate(mf.sharedMesh);
                copy.hideFlags = HideFlags.HideAndDontSave;
                White(copy); a.owned.Add(copy); a.Add(copy, mf.transform.position, mf.transform.rotation, mf.transform.lossyScale);
            }
        }
        catch (Exception e) { Plugin.WarnOnce("ghost", "Afterimage bake failed, using simple shapes: " + e.Message); }
        // The fallback also runs when the bake threw partway, but only if no part had been added
        // before the exception.
        if (a.parts.Count == 0 && u.rigs != null)
        { // nothing baked: blob approximations from its body parts' colliders
            foreach (var rg in u.rigs)
            {
                if (rg == null) continue; var col = rg.GetComponent<Collider>(); if (col == null) continue;
                var e = col.bounds.extents; a.Add(Fx.BlobMesh(), col.bounds.center, Quaternion.identity,
                    new Vector3(Mathf.Max(0.05f, e.x), Mathf.Max(0.05f, e.y), Mathf.Max(0.05f, e.z)));
            }
        }
        // Parts were placed in world space while the root sat at the origin, so moving the root
        // here shifts every part by exactly offset.
        if (offset != Vector3.zero) o.transform.position = offset;
    }

    private static void White(Mesh m) { var n = m.vertexCount; var c = new Color[n]; for (int i = 0; i < n; i++) c[i] = Color.white; m.colors = c; }

    private void Add(Mesh m, Vector3 pos, Quaternion rot, Vector3 scale)
    {
        var p = new GameObject("part"); p.transform.SetParent(transform, false);
        p.transform.position = pos; p.transform.rotation = rot; p.transform.localScale = scale;
        var mf = p.AddComponent<MeshFilter>(); mf.sharedMesh = m;
        var mr = p.AddComponent<MeshRenderer>(); mr.sharedMaterial = Mats.Add; Fx.NoShadow(mr);
        parts.Add(mr);
    }

    void Update()
    {
        age += Time.deltaTime;
        // With life 0, t is infinite on the first frame and the copy is removed immediately.
        float t = age / life; if (t >= 1f) { Destroy(gameObject); return; }
        // Worked example at t = 0.5: steady gives 0.6 × 0.9375 × a flicker of 0.8–1.0, about
        // 0.45–0.56. Decaying gives 0.25 × 0.85 = 0.2125.
        float glow = steady ? 0.6f * (1 - t * t * t * t) * (0.8f + 0.2f * Mathf.Sin(age * 30f)) : (1 - t) * (1 - t) * 0.85f;
        for (int i = 0; i < parts.Count; i++)
        {
            // Hue cycles 1.3 times over the life, with each part shifted by 0.17 so neighbouring
            // parts differ.
            var c = rainbow ? Color.HSVToRGB(Mathf.Repeat(t * 1.3f + i * 0.17f, 1f), 0.85f, 1f) : tint;
            c.a = glow;
            mpb.SetColor(Mats.ColorId, c);
            parts[i].SetPropertyBlock(mpb);
        }
        transform.localScale = Vector3.one; // undo any jolts applied to this shell
    }

    void OnDestroy() { for (int i = 0; i < owned.Count; i++) if (owned[i] != null) Destroy(owned[i]); }
}
