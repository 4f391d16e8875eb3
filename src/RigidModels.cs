/*
 * Builds Unity meshes from gzip-compressed binary resources embedded in the assembly and caches
 * them by model name, grouped by key. Apply looks up a model and key and puts each of that key's
 * meshes on a transform, reusing the transform's own object for the first and adding children for
 * the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace FennoVio
{
    internal static class RigidModels
    {
        /// <summary>
        /// Filled only after a full decode, so a load that throws leaves nothing cached and the
        /// next call tries again.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, List<Mesh>>> cache = new Dictionary<string, Dictionary<string, List<Mesh>>>();
        static Dictionary<string, List<Mesh>> Load(string name)
        {
            Dictionary<string, List<Mesh>> meshes;
            if (cache.TryGetValue(name, out meshes)) return meshes;
            meshes = new Dictionary<string, List<Mesh>>();
            using (Stream compressed = typeof(RigidModels).Assembly.GetManifestResourceStream("FennoVio.Models." + name + ".rigid.gz"))
            {
                if (compressed == null) throw new InvalidDataException("Missing approved model " + name);
                using (GZipStream gzip = new GZipStream(compressed, CompressionMode.Decompress))
                using (BinaryReader r = new BinaryReader(gzip))
                {
                    // Fixed header value; any other value aborts the load.
                    if (r.ReadInt32() != 1413567025) throw new InvalidDataException("Invalid rigid model");
                    int count = r.ReadInt32();
                    for (int m = 0; m < count; ++m)
                    {
                        // Each record is a length-prefixed UTF-8 key, a vertex count, then per
                        // vertex three floats of position, three of normal and four colour bytes.
                        string key = Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
                        int vertices = r.ReadInt32();
                        Vector3[] v = new Vector3[vertices]; Vector3[] n = new Vector3[vertices];
                        Color32[] c = new Color32[vertices]; int[] t = new int[vertices];
                        for (int i = 0; i < vertices; ++i)
                        {
                            v[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                            n[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                            c[i] = new Color32(r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte());
                            // Indices are sequential, so every three consecutive vertices make one
                            // triangle and none are shared.
                            t[i] = i;
                        }
                        Mesh mesh = new Mesh();
                        // Above 65535 vertices the default 16-bit index format cannot address
                        // them.
                        if (vertices > 65535) mesh.indexFormat = IndexFormat.UInt32;
                        mesh.name = name + "_" + key; mesh.vertices = v; mesh.normals = n; mesh.colors32 = c;
                        mesh.triangles = t; mesh.RecalculateBounds();
                        // A key can repeat in a file; each occurrence adds another mesh to its
                        // list.
                        if (!meshes.ContainsKey(key)) meshes[key] = new List<Mesh>();
                        meshes[key].Add(mesh);
                    }
                }
            }
            cache.Add(name, meshes);
            return meshes;
        }
        public static Mesh Empty()
        {
            return new Mesh { name = "Hidden procedural proxy", vertices = new Vector3[0], triangles = new int[0] };
        }
        public static void Apply(Transform t, string model, string key, bool glow = false)
        {
            // A key absent from the model throws from the dictionary indexer.
            List<Mesh> meshes = Load(model)[key];
            for (int m = 0; m < meshes.Count; ++m)
            {
                // Calling Apply again on the same transform replaces the first mesh but adds
                // another set of children.
                GameObject target = m == 0 ? t.gameObject : new GameObject(key + "_surface_" + m);
                if (m > 0) target.transform.SetParent(t, false);
                MeshFilter filter = target.GetComponent<MeshFilter>();
                if (filter == null) filter = target.AddComponent<MeshFilter>();
                filter.sharedMesh = meshes[m];
                MeshRenderer renderer = target.GetComponent<MeshRenderer>();
                if (renderer == null) renderer = target.AddComponent<MeshRenderer>();
                // Glow meshes get the additive material and no shadows; others are passed to
                // KaijuLighting.Bind.
                renderer.sharedMaterial = glow ? Mats.Add : Mats.Solid2;
                if (glow) Fx.NoShadow(renderer);
                else KaijuLighting.Bind(renderer, meshes[m]);
            }
        }
    }
}
