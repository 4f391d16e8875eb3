/*
 * Gives skinned kaiju meshes flat per-face lighting and shadows through one shared lit material.
 * Skin picks that material on first use. When it is atlas-based, Bind swaps the renderer's mesh
 * for a Surface that every binding of the same source mesh shares, counted by users. A Surface
 * splits each triangle corner into its own vertex, doubles it with reversed winding for back
 * faces, and paints per-triangle colours into a texture atlas. Callers then call Deform with new
 * skin positions or Rebuild when the source changes, and OnDestroy releases the Surface with its
 * last user.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace FennoVio
{
    // One pane is no pane. Skinned transformation meshes share a vertex for a corner, so any lighting vector averages
    // across that crease. Keep one vector per source triangle corner, share the material, and rebuild the vertex data
    // only when the animating skin changes.
    internal sealed class KaijuLighting : MonoBehaviour
    {
        /// <summary>
        /// Lazily created shared material; once set, Skin returns it without searching again,
        /// including the fallback.
        /// </summary>
        private static Material skin;
        /// <summary>
        /// True when the chosen shader uses the split, atlas-coloured Surface mesh; stays false for
        /// the particle surface shader and for the fallback material, which both keep the source
        /// mesh.
        /// </summary>
        private static bool usesAtlas;
        /// <summary>
        /// One Surface per source mesh, so renderers built from the same mesh share vertex data,
        /// material and atlas.
        /// </summary>
        private static readonly Dictionary<Mesh, Surface> surfaces = new Dictionary<Mesh, Surface>();
        internal static readonly int Emission = Shader.PropertyToID("_EmissionColor");
        internal Mesh Source { get; private set; }
        /// <summary>
        /// Null when usesAtlas was false at Bind time; Deform and Rebuild then only recalculate the
        /// source mesh normals.
        /// </summary>
        private Surface surface;

        private static Material Skin()
        {
            if (skin != null) return skin;
            // Without a scriptable render pipeline the built-in shader names are tried, otherwise
            // the URP, LWRP and HDRP lit shaders, in this order.
            string[] order = GraphicsSettings.currentRenderPipeline == null
                ? new[] { "Particles/Standard Surface", "Standard", "Standard (Specular setup)", "Legacy Shaders/Diffuse" }
                : new[] { "Universal Render Pipeline/Lit", "Lightweight Render Pipeline/Lit", "HDRP/Lit" };
            foreach (string name in order)
            {
                Shader shader = Shader.Find(name);
                if (shader == null || !shader.isSupported) continue;
                var candidate = new Material(shader);
                // A shader without a shadow-caster pass cannot cast the kaiju's shadow, so its
                // material is destroyed and the next name is tried.
                if (candidate.FindPass("ShadowCaster") < 0 && candidate.FindPass("SHADOWCASTER") < 0)
                {
                    Destroy(candidate);
                    continue;
                }

                usesAtlas = name != "Particles/Standard Surface";
                candidate.name = "FennoVio lit kaiju";
                candidate.hideFlags = HideFlags.HideAndDontSave;
                candidate.renderQueue = (int)RenderQueue.Geometry;
                candidate.SetOverrideTag("RenderType", "Opaque");
                if (candidate.HasProperty("_ZWrite")) candidate.SetInt("_ZWrite", 1);
                // Atlas meshes carry explicit back faces, so back culling only hides the inward
                // copies; the particle shader keeps the single-sided source mesh and must draw
                // both sides.
                if (candidate.HasProperty("_Cull")) candidate.SetInt("_Cull", usesAtlas ? (int)CullMode.Back : (int)CullMode.Off);
                if (candidate.HasProperty("_Glossiness")) candidate.SetFloat("_Glossiness", 0.15f);
                if (candidate.HasProperty("_Metallic")) candidate.SetFloat("_Metallic", 0.0f);
                if (candidate.HasProperty("_BaseColor")) candidate.SetColor("_BaseColor", Color.white);
                if (candidate.HasProperty("_Color")) candidate.SetColor("_Color", Color.white);
                // Emission is enabled but black, so the material starts without glow while other
                // code can set it through the Emission id.
                if (candidate.HasProperty(Emission))
                {
                    candidate.EnableKeyword("_EMISSION");
                    candidate.SetColor(Emission, Color.black);
                }

                Plugin.Log.LogInfo("Kaiju lighting shader: " + name);
                return skin = candidate;
            }
            Plugin.Log.LogError("No supported opaque kaiju shader with a shadow-caster pass in this player.");
            // Reached only when no listed shader qualifies; usesAtlas stays false, so bound
            // renderers keep their source mesh.
            return skin = Mats.Solid2;
        }

        internal static KaijuLighting Bind(Renderer renderer, Mesh source)
        {
            var binding = renderer.gameObject.AddComponent<KaijuLighting>();
            binding.Source = source;
            Material material = Skin();
            if (usesAtlas)
            {
                // The first binding of a mesh builds its Surface; later bindings reuse it and only
                // raise the user count that OnDestroy lowers.
                if (!surfaces.TryGetValue(source, out binding.surface))
                {
                    binding.surface = new Surface(source, material);
                    surfaces.Add(source, binding.surface);
                }
                binding.surface.users++;
                var skinned = renderer as SkinnedMeshRenderer;
                if (skinned != null) skinned.sharedMesh = binding.surface.mesh;
                else renderer.GetComponent<MeshFilter>().sharedMesh = binding.surface.mesh;
                // Each Surface owns a copy of the template because its atlas texture is set on
                // that material and differs per source mesh.
                material = binding.surface.material;
            }
            else if (source.vertexCount > 0 && !source.HasVertexAttribute(VertexAttribute.Normal))
            {
                // Non-atlas shaders need normals to light the mesh, so a mesh without them gets
                // computed ones here.
                source.RecalculateNormals();
            }

            renderer.sharedMaterial = material;
            // Two-sided shadow casting lets thin or open parts throw a shadow whichever side faces
            // the light.
            renderer.shadowCastingMode = ShadowCastingMode.TwoSided;
            renderer.receiveShadows = true;
            renderer.lightProbeUsage = LightProbeUsage.BlendProbes;
            return binding;
        }

        /// <summary>
        /// Positions are indexed by source vertex, not by split corner.
        /// </summary>
        internal void Deform(List<Vector3> positions)
        {
            if (surface != null) surface.Deform(positions);
            else Source.RecalculateNormals();
        }

        internal void Rebuild()
        {
            if (surface != null) surface.Rebuild(Source);
            else Source.RecalculateNormals();
        }

        /// <summary>
        /// Source is the cache key, and it is only set in Bind, so the same key removes the Surface
        /// that Bind added.
        /// </summary>
        private void OnDestroy()
        {
            if (surface != null && --surface.users == 0)
            {
                surfaces.Remove(Source);
                surface.Dispose();
            }
        }

        private sealed class Surface
        {
            internal readonly Material material;
            /// <summary>
            /// Split mesh: the first corners vertices are the front faces in source triangle order,
            /// and the next corners vertices are the same corners with reversed winding and negated
            /// normals.
            /// </summary>
            internal readonly Mesh mesh = new Mesh();
            internal int users;
            private Texture2D atlas;
            /// <summary>
            /// Copy of the source index buffer; split corner i, and its back copy at corners + i,
            /// take their data from source vertex sourceCorners[i].
            /// </summary>
            private int[] sourceCorners;
            private Vector3[] vertices, normals;

            internal Surface(Mesh source, Material template)
            {
                material = new Material(template);
                mesh.name = source.name + "_lit";
                Rebuild(source);
            }

            internal void Rebuild(Mesh source)
            {
                sourceCorners = source.triangles;
                int corners = sourceCorners.Length;
                mesh.Clear();
                // A source without triangles leaves the split mesh empty and keeps the previous
                // arrays.
                if (corners == 0) return;
                // Example: 30000 source triangles give 90000 corners and 180000 split vertices,
                // past the 65535 limit of 16-bit indices.
                if (corners * 2 > 65535) mesh.indexFormat = IndexFormat.UInt32;

                vertices = new Vector3[corners * 2];
                normals = new Vector3[corners * 2];
                var uv = new Vector2[corners * 2];
                var colors = new Color32[corners * 2];
                var triangles = new int[corners * 2];
                Color32[] sourceColors = source.colors32;
                BoneWeight[] sourceWeights = source.boneWeights;
                BoneWeight[] weights = sourceWeights.Length == 0 ? null : new BoneWeight[corners * 2];
                // Each triangle gets a 2x2 texel cell in a near-square grid. Example: 10 triangles
                // give columns = ceil(sqrt(10)) = 4, atlasWidth = 8 and rows = 2 * ceil(10 / 4) =
                // 6.
                int columns = Mathf.CeilToInt(Mathf.Sqrt(corners / 3f));
                int atlasWidth = columns * 2, rows = 2 * ((corners / 3 + columns - 1) / columns);
                var pixels = new Color32[atlasWidth * rows];

                for (int first = 0; first < corners; first += 3)
                {
                    // Triangle t = first / 3 sits in grid cell (t % columns, t / columns); for t =
                    // 5 with 4 columns that is texel column 2, row 2.
                    int cellColumn = first / 3 % columns * 2, cellRow = first / 3 / columns * 2;
                    for (int j = 0; j < 3; j++)
                    {
                        int corner = first + j, vertex = sourceCorners[corner];
                        // Corner 0 takes the cell's first texel, corner 1 the texel beside it and
                        // corner 2 the texel in the next row; the fourth texel is filled after
                        // this loop.
                        int column = cellColumn + (j == 1 ? 1 : 0);
                        int row = cellRow + (j == 2 ? 1 : 0);
                        Color32 color = sourceColors.Length == 0 ? (Color32)Color.white : sourceColors[vertex];
                        pixels[row * atlasWidth + column] = colors[corner] = colors[corners + corner] = color;
                        // UVs point at texel centres, so sampling exactly at a corner returns that
                        // corner's own colour; the back copy shares the UV.
                        uv[corner] = uv[corners + corner] = new Vector2((column + 0.5f) / atlasWidth, (row + 0.5f) / rows);
                        triangles[corner] = corner;
                        // The back triangle takes the corners in reverse order: for j = 0, 1, 2 it
                        // indexes corners + first + 2, + 1, + 0, which flips the winding.
                        triangles[corners + corner] = corners + first + 2 - j;
                        if (weights != null) weights[corner] = weights[corners + corner] = sourceWeights[vertex];
                    }
                    // Pad the third side's opposite neighbour; bilinear filtering must disagree with no glyph texel.
                    pixels[(cellRow + 1) * atlasWidth + cellColumn + 1] =
                        (Color32)((Color)colors[first + 1] + (Color)colors[first + 2] - (Color)colors[first]);
                }

                // A rebuild destroys the previous atlas before replacing it.
                if (atlas != null) Destroy(atlas);
                atlas = new Texture2D(atlasWidth, rows, TextureFormat.RGBA32, false);
                atlas.wrapMode = TextureWrapMode.Clamp;
                atlas.filterMode = FilterMode.Bilinear;
                atlas.SetPixels32(pixels);
                // Uploads without mipmaps and marks the texture no longer readable, which drops
                // the CPU-side pixel copy.
                atlas.Apply(false, true);
                // URP lit shaders read _BaseMap and HDRP lit reads _BaseColorMap; any other shader
                // takes the main texture.
                if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", atlas);
                else if (material.HasProperty("_BaseColorMap")) material.SetTexture("_BaseColorMap", atlas);
                else material.mainTexture = atlas;

                // Deform assigns positions before the triangles, since Unity rejects indices past
                // the vertex count; its flat face normals are replaced next when the source has
                // normals.
                Deform(source.vertices);
                Vector3[] faceNormals = source.normals;
                if (faceNormals.Length != 0)
                {
                    for (int i = 0; i < corners; i++)
                    {
                        // Each corner takes the smooth normal of its source vertex, and its back
                        // copy gets the opposite direction.
                        normals[i] = faceNormals[sourceCorners[i]];
                        normals[corners + i] = -normals[i];
                    }
                    mesh.normals = normals;
                }
                mesh.uv = uv;
                mesh.colors32 = colors;
                mesh.triangles = triangles;
                if (weights != null)
                {
                    mesh.bindposes = source.bindposes;
                    mesh.boneWeights = weights;
                }
                // Clearing first stops a rebuild from stacking duplicate blend shapes on the split
                // mesh.
                mesh.ClearBlendShapes();
                if (source.blendShapeCount > 0)
                {
                    var rawVertices = new Vector3[source.vertexCount];
                    for (int shape = 0; shape < source.blendShapeCount; shape++)
                        for (int frame = source.GetBlendShapeFrameCount(shape), f = 0; f < frame; f++)
                        {
                            // Only position deltas are read; each one is copied to both halves of
                            // its corner, with null normal and tangent deltas.
                            source.GetBlendShapeFrameVertices(shape, f, rawVertices, null, null);
                            var blendVertices = new Vector3[corners * 2];
                            for (int i = 0; i < corners; i++)
                                blendVertices[i] = blendVertices[corners + i] = rawVertices[sourceCorners[i]];
                            mesh.AddBlendShapeFrame(source.GetBlendShapeName(shape),
                                source.GetBlendShapeFrameWeight(shape, f), blendVertices, null, null);
                        }
                }
            }

            internal void Deform(IList<Vector3> positions)
            {
                int corners = sourceCorners.Length;
                for (int first = 0; first < corners; first += 3)
                {
                    for (int j = first; j < first + 3; j++)
                        vertices[j] = vertices[corners + j] = positions[sourceCorners[j]];
                    // Face normal from the two edges leaving corner 0; a zero-area triangle
                    // normalizes to a zero vector.
                    Vector3 face = Vector3.Cross(vertices[first + 1] - vertices[first], vertices[first + 2] - vertices[first]);
                    Vector3 byFace = face.normalized;
                    for (int j = first; j < first + 3; j++) { normals[j] = byFace; normals[corners + j] = -byFace; }
                }
                mesh.vertices = vertices;
                mesh.normals = normals;
                // Moved vertices can leave the old bounding box, so the bounds are recomputed to
                // keep culling correct.
                mesh.RecalculateBounds();
            }

            internal void Dispose()
            {
                Destroy(mesh);
                Destroy(material);
                if (atlas != null) Destroy(atlas);
            }
        }
    }
}
