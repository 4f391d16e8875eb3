/*
 * Loads skinned creature models from gzip-compressed embedded resources and builds, for each
 * instance, one bone Transform per bone and one SkinnedMeshRenderer per surface under a given
 * parent. Load parses the binary once per model name, merges skin weights where vertices coincide
 * (CloseSeams), and builds one non-indexed Mesh per surface; the result sits in a static cache, so
 * every instance of a model shares the same Mesh objects. Callers pose the rig by setting bone
 * transforms by name each frame. Surfaces are addressed through their material id to hide, tint,
 * glow, ghost or shed pieces. Shed copies a mesh before editing it, so the shared cached mesh
 * stays untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace FennoVio
{
    // A creature model driven by the game's own character animator. The bone hierarchy is rebuilt
    // under the kaiju's rig and the meshes skin to it, so there is one animation system per character.
    internal sealed class ModelSkin
    {
        /// <summary>
        /// Parsed model shared by every instance of the same name; all arrays of one kind are
        /// indexed alike (bone index or surface index).
        /// </summary>
        private sealed class Data
        {
            public string[] names;
            /// <summary>
            /// Inverse of each stored bind pose, so a bone placed at this matrix leaves its
            /// vertices where the file put them.
            /// </summary>
            public Matrix4x4[] rest;
            public Mesh[] meshes;
            /// <summary>
            /// True for material ids 1 and 40; these surfaces get the additive material and no
            /// shadows instead of the lit binding.
            /// </summary>
            public bool[] glow;
            public int[] materialIds;
        }

        /// <summary>
        /// Keyed by model name. Because instances share these meshes, any per-instance edit must
        /// copy a mesh first, as Shed does.
        /// </summary>
        private static readonly Dictionary<string, Data> cache = new Dictionary<string, Data>();

        // Material slot of each mesh.
        private static readonly Dictionary<Mesh, int> meshMaterial = new Dictionary<Mesh, int>();
        /// <summary>
        /// Returns -1 for null or for any mesh Load did not build, including the copies Shed makes,
        /// since Instantiate returns a new Mesh object that is not a key here.
        /// </summary>
        public static int MaterialOf(Mesh m)
        {
            int g;
            return (m != null && meshMaterial.TryGetValue(m, out g)) ? g : -1;
        }

        /// <summary>
        /// Three consecutive little-endian floats read as x, y, z.
        /// </summary>
        private static Vector3 ReadV(BinaryReader r)
        {
            return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        }

        /// <summary>
        /// Layout: magic, bone count, surface count; per bone a length-prefixed UTF-8 name and 16
        /// floats; per surface a material id, vertex count, then per vertex position, normal, four
        /// colour bytes, four ushort bone indices and four float weights. The second accepted magic
        /// adds, per surface, an int flag followed, when non-zero, by a shape name and one delta
        /// per vertex. Truncated data throws from BinaryReader and nothing is cached.
        /// </summary>
        private static Data Load(string name)
        {
            Data cached;
            // A hit returns the same Data object, so the shared Mesh objects are never rebuilt.
            if (cache.TryGetValue(name, out cached)) return cached;
            Data d;
            using (Stream s = typeof(ModelSkin).Assembly.GetManifestResourceStream("FennoVio.Models." + name + ".skin.gz"))
            {
                // A missing resource throws here, before any cache entry exists, so the next call
                // with that name tries again.
                if (s == null) throw new InvalidDataException("Missing embedded model: " + name);
                using (var gz = new GZipStream(s, CompressionMode.Decompress))
                using (var br = new BinaryReader(gz))
                {
                    int magic = br.ReadInt32();
                    if (magic != 0x54414532 && magic != 0x54414533) throw new InvalidDataException("Invalid model format");
                    // Only this format carries the optional blend-shape block after each surface's
                    // vertices.
                    bool versioned = magic == 0x54414533;
                    int nB = br.ReadInt32(), nM = br.ReadInt32();
                    d = new Data
                    {
                        names = new string[nB], rest = new Matrix4x4[nB],
                        meshes = new Mesh[nM], glow = new bool[nM], materialIds = new int[nM]
                    };
                    var bones = new Matrix4x4[nB];
                    for (int b = 0; b < nB; b++)
                    {
                        int len = br.ReadInt32();
                        d.names[b] = Encoding.UTF8.GetString(br.ReadBytes(len));
                        Matrix4x4 m = new Matrix4x4();
                        // The 16 floats fill the matrix row by row: the first four are row 0.
                        for (int r = 0; r < 4; r++) for (int col = 0; col < 4; col++) m[r, col] = br.ReadSingle();
                        bones[b] = m;
                        d.rest[b] = m.inverse;
                    }
                    var v = new Vector3[nM][]; var n = new Vector3[nM][]; var c = new Color32[nM][];
                    var w = new BoneWeight[nM][]; var bsv = new Vector3[nM][]; var bsn = new string[nM];
                    for (int k = 0; k < nM; k++)
                    {
                        d.materialIds[k] = br.ReadInt32();
                        // Ids 1 and 40 are the additive surfaces; the constructor and Glow both
                        // key off this flag.
                        d.glow[k] = d.materialIds[k] == 1 || d.materialIds[k] == 40;
                        int nv = br.ReadInt32();
                        v[k] = new Vector3[nv]; n[k] = new Vector3[nv]; c[k] = new Color32[nv]; w[k] = new BoneWeight[nv];
                        for (int i = 0; i < nv; i++)
                        {
                            v[k][i] = ReadV(br); n[k][i] = ReadV(br);
                            c[k][i] = new Color32(br.ReadByte(), br.ReadByte(), br.ReadByte(), br.ReadByte());
                            w[k][i] = new BoneWeight
                            {
                                boneIndex0 = br.ReadUInt16(), boneIndex1 = br.ReadUInt16(),
                                boneIndex2 = br.ReadUInt16(), boneIndex3 = br.ReadUInt16(),
                                weight0 = br.ReadSingle(), weight1 = br.ReadSingle(),
                                weight2 = br.ReadSingle(), weight3 = br.ReadSingle()
                            };
                        }
                        // The flag is read only in versioned files; zero means the surface has no
                        // blend shape and bsv[k] stays null.
                        if (versioned && br.ReadInt32() != 0)
                        {
                            int sl = br.ReadInt32(); bsn[k] = Encoding.UTF8.GetString(br.ReadBytes(sl));
                            var sv = new Vector3[nv];
                            for (int i = 0; i < nv; i++) sv[i] = ReadV(br);
                            bsv[k] = sv;
                        }
                    }
                    // Runs before any Mesh is built so merged weights reach boneWeights; it sees
                    // every surface at once, so seams between different surfaces are closed too.
                    CloseSeams(d.names, v, w);
                    for (int k = 0; k < nM; k++)
                    {
                        int nv = v[k].Length;
                        // Each three consecutive vertices form one triangle and no vertex is
                        // shared; Capture, Pieces and Shed all rely on this layout.
                        var tris = new int[nv];
                        for (int i = 0; i < nv; i++) tris[i] = i;
                        var m = new Mesh();
                        // 16-bit indices cannot address more than 65535 vertices, so larger
                        // surfaces switch to 32-bit.
                        if (nv > 65535) m.indexFormat = IndexFormat.UInt32;
                        m.name = name + "_approved_" + k;
                        m.vertices = v[k]; m.normals = n[k]; m.colors32 = c[k]; m.triangles = tris;
                        // Bind poses are the matrices as read and rest holds their inverses, so
                        // bone matrix times bind pose is identity while every bone sits at rest.
                        m.boneWeights = w[k]; m.bindposes = bones;
                        // One frame at weight 100, which is why SetMorph scales its 0 to 1 input
                        // by 100.
                        if (bsv[k] != null) m.AddBlendShapeFrame(bsn[k], 100f, bsv[k], null, null);
                        m.RecalculateBounds();
                        d.meshes[k] = m;
                        // Records the material id by mesh identity for MaterialOf.
                        meshMaterial[m] = d.materialIds[k];
                    }
                }
            }
            // Added only after every surface is built, so a failed read leaves no half-filled
            // entry.
            cache.Add(name, d);
            return d;
        }

        // A few vertex rings in the source meshes share a position but not their skin weights, and
        // the seam shows as a black line once posed. Their weights are merged, except on bones that
        // move apart on purpose.
        private static void CloseSeams(string[] names, Vector3[][] V, BoneWeight[][] W)
        {
            // A bone is flagged when its lowercase name contains jaw, mandible, eye or sail, or is
            // exactly shl or shr; groups touching such a bone are skipped below.
            var nonrigid = new bool[names.Length];
            for (int b = 0; b < names.Length; b++)
            {
                string n = names[b].ToLowerInvariant();
                nonrigid[b] = n.Contains("jaw") || n.Contains("mandible") || n.Contains("eye")
                              || n.Contains("sail") || n == "shl" || n == "shr";
            }
            var cells = new Dictionary<long, List<int>>();
            for (int mi = 0; mi < V.Length; mi++)
            {
                for (int vi = 0; vi < V[mi].Length; vi++)
                {
                    Vector3 p = V[mi][vi];
                    // Spatial hash: each axis is quantised to 1/10000 unit and multiplied by a
                    // large prime, then the results are XORed; x = 0.5 gives 5000. Distinct
                    // positions can share a key, which is why the position check below exists.
                    long key = Mathf.RoundToInt(p.x * 10000f) * 73856093L
                             ^ Mathf.RoundToInt(p.y * 10000f) * 19349663L
                             ^ Mathf.RoundToInt(p.z * 10000f) * 83492791L;
                    List<int> list;
                    if (!cells.TryGetValue(key, out list)) { list = new List<int>(4); cells.Add(key, list); }
                    // Packs surface index into the high bits and vertex index into the low 24;
                    // this unpacks correctly while surfaces have under 16,777,216 vertices and the
                    // surface index stays below 128.
                    list.Add((mi << 24) | vi);
                }
            }
            var sum = new Dictionary<int, float>();
            int fixes = 0;
            foreach (List<int> group in cells.Values)
            {
                // A lone vertex has nothing to merge with.
                if (group.Count < 2) continue;
                var w0 = W[group[0] >> 24][group[0] & 0xFFFFFF];
                bool differ = false, protectedV = false;
                for (int i = 0; i < group.Count; i++)
                {
                    var wi = W[group[i] >> 24][group[i] & 0xFFFFFF];
                    if (!Same(wi, w0)) differ = true;
                    // One vertex dominated by a flagged bone protects the whole group. The length
                    // check guards indices outside the bone list.
                    if (Dominant(wi) < nonrigid.Length && nonrigid[Dominant(wi)]) protectedV = true;
                }
                // Groups whose weights already agree within Same's 0.02 tolerance are left as they
                // are.
                if (!differ || protectedV) continue;
                Vector3 p0 = V[group[0] >> 24][group[0] & 0xFFFFFF];
                bool samePosition = true;
                // Guards against hash collisions: every member must lie within 0.001 of the first,
                // since the squared limit is 1e-6.
                for (int i = 1; i < group.Count; i++)
                    if ((V[group[i] >> 24][group[i] & 0xFFFFFF] - p0).sqrMagnitude > 1e-6f) { samePosition = false; break; }
                if (!samePosition) continue;
                // The dictionary is reused across groups, so it is cleared per group.
                sum.Clear();
                for (int i = 0; i < group.Count; i++)
                {
                    var wi = W[group[i] >> 24][group[i] & 0xFFFFFF];
                    // Add drops zero weights, so unused slots do not pile weight onto bone 0.
                    Add(sum, wi.boneIndex0, wi.weight0); Add(sum, wi.boneIndex1, wi.weight1);
                    Add(sum, wi.boneIndex2, wi.weight2); Add(sum, wi.boneIndex3, wi.weight3);
                }
                var keep = new List<KeyValuePair<int, float>>(sum);
                keep.Sort((a, b) => b.Value.CompareTo(a.Value));
                float total = 0f;
                // Only the four heaviest bones survive, renormalised to sum to 1. Example: A
                // {3:0.6, 5:0.4} and B {3:0.2, 7:0.8} sum to 3:0.8, 7:0.8, 5:0.4; total 2.0 gives
                // 0.4, 0.4, 0.2.
                for (int i = 0; i < keep.Count && i < 4; i++) total += keep[i].Value;
                if (total <= 0f) continue;
                var merged = new BoneWeight();
                if (keep.Count > 0) { merged.boneIndex0 = keep[0].Key; merged.weight0 = keep[0].Value / total; }
                if (keep.Count > 1) { merged.boneIndex1 = keep[1].Key; merged.weight1 = keep[1].Value / total; }
                if (keep.Count > 2) { merged.boneIndex2 = keep[2].Key; merged.weight2 = keep[2].Value / total; }
                if (keep.Count > 3) { merged.boneIndex3 = keep[3].Key; merged.weight3 = keep[3].Value / total; }
                // Every member receives the identical weight, so the coincident vertices move as
                // one when posed.
                for (int i = 0; i < group.Count; i++) W[group[i] >> 24][group[i] & 0xFFFFFF] = merged;
                fixes++;
            }
            if (fixes > 0) Plugin.Log.LogInfo("Closed " + fixes + " seams in a kaiju model");
        }

        /// <summary>
        /// Accumulates weight per bone, skipping non-positive weights.
        /// </summary>
        private static void Add(Dictionary<int, float> s, int bone, float w)
        {
            if (w <= 0f) return;
            float c; s.TryGetValue(bone, out c); s[bone] = c + w;
        }

        /// <summary>
        /// Highest weight wins; the comparisons are strict, so ties keep the earlier slot, and
        /// all-zero weights return boneIndex0.
        /// </summary>
        private static int Dominant(BoneWeight w)
        {
            int best = w.boneIndex0; float bw = w.weight0;
            if (w.weight1 > bw) { bw = w.weight1; best = w.boneIndex1; }
            if (w.weight2 > bw) { bw = w.weight2; best = w.boneIndex2; }
            if (w.weight3 > bw) { best = w.boneIndex3; }
            return best;
        }

        /// <summary>
        /// Compares the total weight each bone receives, over the union of bones named in either
        /// input. Example: {2:0.5, 4:0.5} against {2:0.51, 4:0.49} is the same; {2:0.55, 4:0.45}
        /// differs, since 0.05 &gt; 0.02.
        /// </summary>
        private static bool Same(BoneWeight a, BoneWeight b)
        {
            int[] bones = { a.boneIndex0, a.boneIndex1, a.boneIndex2, a.boneIndex3, b.boneIndex0, b.boneIndex1, b.boneIndex2, b.boneIndex3 };
            for (int i = 0; i < bones.Length; i++)
                if (Mathf.Abs(Weight(a, bones[i]) - Weight(b, bones[i])) > 0.02f) return false;
            return true;
        }

        /// <summary>
        /// Sums every slot naming the bone, so a bone listed twice counts both weights; 0 when
        /// absent.
        /// </summary>
        private static float Weight(BoneWeight w, int bone)
        {
            float x = 0f;
            if (w.boneIndex0 == bone) x += w.weight0;
            if (w.boneIndex1 == bone) x += w.weight1;
            if (w.boneIndex2 == bone) x += w.weight2;
            if (w.boneIndex3 == bone) x += w.weight3;
            return x;
        }

        private readonly Data data;
        /// <summary>
        /// Bone name to index; the constructor's Add throws on a duplicate bone name.
        /// </summary>
        private readonly Dictionary<string, int> index = new Dictionary<string, int>();
        /// <summary>
        /// Shared by LightPlate and SetSurfaceHeat; SetSurfaceHeat clears it before use.
        /// </summary>
        private readonly MaterialPropertyBlock plateTint = new MaterialPropertyBlock();
        /// <summary>
        /// Shared by TintGroup and GlowGroup; both clear it first so one's colours do not leak into
        /// the other.
        /// </summary>
        private readonly MaterialPropertyBlock groupTint = new MaterialPropertyBlock();
        // Remaining pieces per material group.
        private readonly Dictionary<int, List<int[]>> left = new Dictionary<int, List<int[]>>();
        /// <summary>
        /// Meshes this instance copied for shedding; only these are edited in place.
        /// </summary>
        private readonly HashSet<Mesh> own = new HashSet<Mesh>();
        public readonly Transform[] bones;
        public readonly SkinnedMeshRenderer[] renderers;

        /// <summary>
        /// Makes one child Transform per bone at its rest matrix, then one renderer child per
        /// surface that shares the cached mesh and the full bone array. Additive surfaces get
        /// Mats.Add with shadows off; the rest go through KaijuLighting.Bind.
        /// </summary>
        public ModelSkin(string name, Transform parent)
        {
            data = Load(name);
            root = parent;
            bones = new Transform[data.names.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                index.Add(data.names[i], i);
                bones[i] = new GameObject(name + "_" + data.names[i]).transform;
                bones[i].SetParent(parent, false);
                SetMatrix(bones[i], data.rest[i]);
            }
            renderers = new SkinnedMeshRenderer[data.meshes.Length];
            for (int i = 0; i < renderers.Length; i++)
            {
                var go = new GameObject(name + "_approved_surface_" + i);
                go.transform.SetParent(parent, false);
                var r = go.AddComponent<SkinnedMeshRenderer>();
                r.sharedMesh = data.meshes[i];
                r.bones = bones;
                r.rootBone = parent;
                if (data.glow[i])
                {
                    r.sharedMaterial = Mats.Add;
                    Fx.NoShadow(r);
                }
                else KaijuLighting.Bind(r, data.meshes[i]);
                // Keeps skinning updated even when the bounds are off screen, so a surface posed
                // back into view does not stay culled.
                r.updateWhenOffscreen = true;
                r.quality = SkinQuality.Bone4;
                renderers[i] = r;
                // Of the slots 50-65 and 20-35 only every fourth stays on; slot 40 starts hidden.
                int mid = data.materialIds[i];
                if ((mid >= 50 && mid < 66 && (mid - 50) % 4 != 0)
                    || (mid == 40)
                    || ((mid >= 20 && mid < 36 && (mid - 20) % 4 != 0)))
                    r.enabled = false;
            }
        }

        /// <summary>
        /// Position from column 3, rotation from the z and y columns, scale from the column
        /// lengths; shear is lost. Position and rotation are set in world space, scale locally.
        /// Example: a column 0 of (2,0,0) gives x scale 2.
        /// </summary>
        private static void SetMatrix(Transform t, Matrix4x4 m)
        {
            t.position = m.GetColumn(3);
            Vector3 z = m.GetColumn(2), y = m.GetColumn(1);
            t.rotation = Quaternion.LookRotation(z, y);
            t.localScale = new Vector3(m.GetColumn(0).magnitude, y.magnitude, z.magnitude);
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown name; HasBone checks first.
        /// </summary>
        public Transform Bone(string name) { return bones[index[name]]; }
        public bool HasBone(string name) { return index.ContainsKey(name); }

        public int SurfaceCount { get { return data.meshes.Length; } }
        public int MaterialAt(int k) { return data.materialIds[k]; }
        public Mesh SourceAt(int k) { return data.meshes[k]; }

        // 0 to 1 on the first blend shape of every surface at once.
        public void SetMorph(float w)
        {
            // Clamps to 0..1 and maps onto the 0..100 frame weight; surfaces without a shape are
            // skipped.
            w = Mathf.Clamp01(w) * 100f;
            for (int i = 0; i < renderers.Length; i++)
            {
                Mesh m = renderers[i].sharedMesh;
                if (m != null && m.blendShapeCount > 0) renderers[i].SetBlendShapeWeight(0, w);
            }
        }

        /// <summary>
        /// Uses forceRenderingOff rather than enabled, so this mask stacks with SetGroupVisible: a
        /// surface draws only if enabled and not forced off.
        /// </summary>
        public void ShowOnly(Predicate<int> keep)
        {
            for (int i = 0; i < renderers.Length; i++)
                renderers[i].forceRenderingOff = !keep(data.materialIds[i]);
        }

        /// <summary>
        /// Like ShowOnly, but shown = false masks every surface whatever keep returns.
        /// </summary>
        public void SetShown(Predicate<int> keep, bool shown)
        {
            for (int i = 0; i < renderers.Length; i++)
                renderers[i].forceRenderingOff = (!shown) || !keep(data.materialIds[i]);
        }

        public Matrix4x4 Rest(string name) { return data.rest[index[name]]; }
        /// <summary>
        /// Column lengths of the bone's rest matrix.
        /// </summary>
        public Vector3 RestScale(string name)
        {
            Matrix4x4 m = Rest(name);
            return new Vector3(m.GetColumn(0).magnitude, m.GetColumn(1).magnitude, m.GetColumn(2).magnitude);
        }
        /// <summary>
        /// World position and rotation, local scale, with no relation to the rest pose.
        /// </summary>
        public void Pose(string name, Vector3 p, Quaternion q, Vector3 scale)
        {
            Transform t = Bone(name);
            t.position = p; t.rotation = q; t.localScale = scale;
        }
        /// <summary>
        /// Rest scale times size; with segment, the z scale is taken from t instead. Example: rest
        /// scale (1,1,2), size 0.5 gives (0.5,0.5,1).
        /// </summary>
        public void Copy(string name, Transform t, float size, bool segment = false)
        {
            Vector3 scale = RestScale(name) * size;
            if (segment) scale.z = t.localScale.z;
            Pose(name, t.position, t.rotation, scale);
        }
        /// <summary>
        /// Spreads bones prefix0 to prefix(count-1) evenly by parameter along the polyline p; needs
        /// count of at least 2 and p of at least two points. Example: count 5, three points: i = 3
        /// gives u = 1.5, halfway from p[1] to p[2]; i = 4 gives u = 2, s clamps to 1, so the bone
        /// lands on p[2].
        /// </summary>
        public void Path(string prefix, int count, Vector3[] p, Vector3 up, float size)
        {
            for (int i = 0; i < count; i++)
            {
                float u = (float)i / (count - 1) * (p.Length - 1);
                int s = Mathf.Min(p.Length - 2, (int)u);
                Vector3 tangent = p[s + 1] - p[s];
                // A zero-length segment would give LookRotation no direction.
                if (tangent.sqrMagnitude < 1e-6f) tangent = Vector3.forward;
                // When the tangent is parallel to up, right becomes the up hint so the rotation
                // stays defined.
                Vector3 normal = Vector3.Cross(tangent, up).sqrMagnitude < 1e-6f ? Vector3.right : up;
                Pose(prefix + i, Vector3.Lerp(p[s], p[s + 1], u - s), Quaternion.LookRotation(tangent, normal), Vector3.one * size);
            }
        }
        /// <summary>
        /// One bone per point; the tangent is the central difference of the neighbours, one-sided
        /// at the ends, and ups[i] is replaced by right when parallel to it.
        /// </summary>
        public void CurvedPath(string prefix, Vector3[] p, Vector3[] ups, float size)
        {
            for (int i = 0; i < p.Length; i++)
            {
                Vector3 t = p[Mathf.Min(i + 1, p.Length - 1)] - p[Mathf.Max(0, i - 1)];
                if (t.sqrMagnitude < 1e-6f) t = Vector3.forward;
                Vector3 n = ups[i];
                if (Vector3.Cross(t, n).sqrMagnitude < 1e-6f) n = Vector3.right;
                Pose(prefix + i, p[i], Quaternion.LookRotation(t, n), Vector3.one * size);
            }
        }
        /// <summary>
        /// Moves the child so it keeps its rest offset from the parent's current pose: parent world
        /// matrix times parent rest inverse times child rest. Aperture then scales the child's
        /// local y; 1 leaves rest, 0 flattens it.
        /// </summary>
        public void Relative(string name, string parent, float aperture)
        {
            Matrix4x4 world = Bone(parent).localToWorldMatrix * Rest(parent).inverse * Rest(name);
            SetMatrix(Bone(name), world);
            Vector3 s = Bone(name).localScale; s.y *= aperture;
            Bone(name).localScale = s;
        }
        /// <summary>
        /// The center is given in world space and converted into root's space, since root is every
        /// renderer's rootBone; the box is a cube of edge size.
        /// </summary>
        public void Bounds(Vector3 center, float size)
        {
            foreach (SkinnedMeshRenderer r in renderers)
                r.localBounds = new Bounds(root.InverseTransformPoint(center), Vector3.one * size);
        }
        /// <summary>
        /// The parent passed to the constructor: rootBone of all renderers and parent of the glow
        /// overlays.
        /// </summary>
        private readonly Transform root;

        /// <summary>
        /// Targets surfaces whose material id is slot + 2. Colour runs from white at level 0 to
        /// color×6 at level 1; emission runs from black to color×2.
        /// </summary>
        public void LightPlate(int slot, float level, Color color)
        {
            for (int i = 0; i < data.materialIds.Length; i++)
            {
                if (data.materialIds[i] != slot + 2) continue;
                plateTint.SetColor(Mats.ColorId, Color.Lerp(Color.white, color * 6f, level));
                plateTint.SetColor(KaijuLighting.Emission, color * (2f * level));
                renderers[i].SetPropertyBlock(plateTint);
            }
        }

        // Every surface of one material group together.
        public void TintGroup(int id, Color tint, Color emission)
        {
            // Cleared so a property from an earlier call cannot survive into this one.
            groupTint.Clear();
            groupTint.SetColor(Mats.ColorId, tint);
            groupTint.SetColor(KaijuLighting.Emission, emission);
            for (int i = 0; i < renderers.Length; i++)
                if (data.materialIds[i] == id) renderers[i].SetPropertyBlock(groupTint);
        }

        // Whole material groups off entirely, not just masked over.
        public void SetGroupVisible(int id, bool visible)
        {
            // Touches enabled only when it differs from the request.
            for (int i = 0; i < renderers.Length; i++)
                if (data.materialIds[i] == id && renderers[i].enabled != visible) renderers[i].enabled = visible;
        }

        // Heat on the surfaces of group 40: shown only while there is any, tinted by its level.
        public void SetSurfaceHeat(float heat)
        {
            // At or below 0.01 the group is hidden and no tint is set; above, the fixed colour is
            // scaled by heat clamped to 0..1.
            SetGroupVisible(40, heat > 0.01f);
            if (heat <= 0.01f) return;
            plateTint.Clear();
            plateTint.SetColor(Mats.ColorId, new Color(2.7f, 0.3f, 0.012f, 1f) * Mathf.Clamp01(heat));
            for (int i = 0; i < renderers.Length; i++)
                if (data.materialIds[i] == 40) renderers[i].SetPropertyBlock(plateTint);
        }

        // One shared unshaded colour over every additive surface.
        public void Glow(float level)
        {
            // A fresh block per call, applied to every additive surface, which replaces whatever
            // block those renderers held.
            var pb = new MaterialPropertyBlock();
            pb.SetColor(Mats.ColorId, new Color(level, level, level, 1f));
            for (int i = 0; i < renderers.Length; i++)
                if (data.glow[i]) renderers[i].SetPropertyBlock(pb);
        }

        // The parts bound to given bones as one flat-shaded mesh, in a piece's local space, so it
        // can tumble off. The fragment keeps each triangle's own vertex colours.
        public Mesh Capture(Transform piece, params string[] boneNames)
        {
            // Marks the requested bones; unknown names are ignored.
            var sel = new bool[bones.Length];
            foreach (string n in boneNames)
            {
                int b;
                if (index.TryGetValue(n, out b)) sel[b] = true;
            }
            var verts = new List<Vector3>();
            var cols = new List<Color32>();
            for (int i = 0; i < renderers.Length; i++)
            {
                // Disabled surfaces and group 40 contribute nothing.
                if (!renderers[i].enabled || data.materialIds[i] == 40) continue;
                Mesh src = data.meshes[i];
                BoneWeight[] w = src.boneWeights;
                Color32[] c = src.colors32;
                SkinnedMeshRenderer rd = renderers[i];
                Mesh baked = null;
                Vector3[] sv = null;
                // Maps from the renderer's space, where BakeMesh output lies, into the piece's
                // local space.
                var local = piece.worldToLocalMatrix * rd.transform.localToWorldMatrix;
                for (int t = 0; t < w.Length; t += 3)
                {
                    int hit = 0;
                    // A triangle is taken when at least two of its vertices have a selected bone
                    // in slot 0; other slots are not consulted.
                    for (int k = t; k < t + 3; k++) if (sel[w[k].boneIndex0]) hit++;
                    if (hit < 2) continue;
                    // Baked lazily, at most once per surface, and only when some triangle matched.
                    if (baked == null)
                    {
                        baked = new Mesh();
                        rd.BakeMesh(baked);
                        sv = baked.vertices;
                    }
                    // Each triangle keeps its own three vertices and colours, so
                    // RecalculateNormals below gives flat faces.
                    for (int k = t; k < t + 3; k++) { verts.Add(local.MultiplyPoint3x4(sv[k])); cols.Add(c[k]); }
                }
                if (baked != null) UnityEngine.Object.Destroy(baked);
            }
            // Returns null when no triangle matched.
            if (verts.Count == 0) return null;
            var m = new Mesh();
            if (verts.Count > 65535) m.indexFormat = IndexFormat.UInt32;
            m.SetVertices(verts);
            m.SetColors(cols);
            var tris = new int[verts.Count];
            for (int i = 0; i < tris.Length; i++) tris[i] = i;
            m.triangles = tris;
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        // A frozen, tinted copy of every shown surface of the kept groups, left where it stands.
        public void GhostGroups(Predicate<int> keep, Color tint, float life)
        {
            // Bakes the current pose of each enabled, unmasked surface in the kept groups and
            // spawns it at the renderer's transform; the baked mesh is destroyed 0.2 s after the
            // ghost's life.
            for (int i = 0; i < renderers.Length; i++)
            {
                SkinnedMeshRenderer r = renderers[i];
                if (r == null || !r.enabled || r.forceRenderingOff || !keep(data.materialIds[i])) continue;
                var baked = new Mesh();
                r.BakeMesh(baked);
                HyGhost.Spawn(baked, true, r.transform.position, r.transform.rotation,
                    r.transform.lossyScale, tint, life);
                UnityEngine.Object.Destroy(baked, life + 0.2f);
            }
        }

        /// <summary>
        /// Same as GhostGroups over every shown surface, regardless of group.
        /// </summary>
        public void Ghost(Color tint, float life)
        {
            foreach (SkinnedMeshRenderer r in renderers)
            {
                if (r == null || !r.enabled || r.forceRenderingOff) continue;
                var baked = new Mesh();
                r.BakeMesh(baked);
                HyGhost.Spawn(baked, true, r.transform.position, r.transform.rotation, r.transform.lossyScale, tint, life);
                UnityEngine.Object.Destroy(baked, life + 0.2f);
            }
        }

        /// <summary>
        /// Like TintGroup with a white base colour and only the emission set.
        /// </summary>
        public void GlowGroup(int id, Color emission)
        {
            groupTint.Clear();
            groupTint.SetColor(Mats.ColorId, Color.white);
            groupTint.SetColor(KaijuLighting.Emission, emission);
            for (int i = 0; i < renderers.Length; i++)
                if (data.materialIds[i] == id) renderers[i].SetPropertyBlock(groupTint);
        }

        // The group's own geometry, drawn again in an additive blend and given its own colour,
        // shown only while its source surface is.
        private List<SkinnedMeshRenderer> overlays, overlaySrc;
        /// <summary>
        /// Parallel to overlays and overlaySrc: index o describes the same overlay in all three
        /// lists.
        /// </summary>
        private List<int> overlayIds;
        private readonly MaterialPropertyBlock overlayBlock = new MaterialPropertyBlock();

        /// <summary>
        /// The first call for an id builds one additive renderer per surface of that group, sharing
        /// its mesh and bones; later calls only recolour and re-evaluate. An id with no surfaces
        /// builds nothing and rescans each call.
        /// </summary>
        public void GlowOverlay(int id, Color color)
        {
            if (overlays == null)
            {
                overlays = new List<SkinnedMeshRenderer>();
                overlaySrc = new List<SkinnedMeshRenderer>();
                overlayIds = new List<int>();
            }
            bool made = false;
            for (int o = 0; o < overlays.Count; o++) if (overlayIds[o] == id) { made = true; break; }
            if (!made)
            {
                for (int i = 0; i < renderers.Length; i++)
                {
                    if (data.materialIds[i] != id || renderers[i] == null) continue;
                    var go = new GameObject(renderers[i].gameObject.name + "_glow");
                    go.transform.SetParent(root, false);
                    var r = go.AddComponent<SkinnedMeshRenderer>();
                    r.sharedMesh = data.meshes[i];
                    r.bones = bones;
                    r.rootBone = root;
                    r.sharedMaterial = Mats.Add;
                    Fx.NoShadow(r);
                    r.updateWhenOffscreen = true;
                    r.quality = SkinQuality.Bone4;
                    r.localBounds = renderers[i].localBounds;
                    overlays.Add(r);
                    overlaySrc.Add(renderers[i]);
                    overlayIds.Add(id);
                }
            }
            overlayBlock.Clear();
            overlayBlock.SetColor(Mats.ColorId, color);
            for (int o = 0; o < overlays.Count; o++)
            {
                if (overlayIds[o] != id || overlays[o] == null) continue;
                SkinnedMeshRenderer src = overlaySrc[o];
                // The overlay shows only while its source is enabled and unmasked and the colour's
                // brightest RGB channel exceeds 0.01.
                bool on = src != null && src.enabled && !src.forceRenderingOff
                          && color.maxColorComponent > 0.01f;
                overlays[o].enabled = on;
                overlays[o].SetPropertyBlock(overlayBlock);
                // The source's bounds may have changed since the overlay was made.
                if (src != null) overlays[o].localBounds = src.localBounds;
            }
        }

        /// <summary>
        /// Clears the property blocks of the group's base surfaces; glow overlays are not touched.
        /// </summary>
        public void UnglowGroup(int id)
        {
            for (int i = 0; i < renderers.Length; i++)
                if (data.materialIds[i] == id) renderers[i].SetPropertyBlock(null);
        }

        // Pieces are the connected regions of a mesh with at most a given number of vertices.
        // Welded on position because the layer is duplicated across vertex seams.
        private static readonly Dictionary<Mesh, List<int[]>> pieceCache = new Dictionary<Mesh, List<int[]>>();
        /// <summary>
        /// Union-find: vertices whose positions round to the same 1/2000-unit cell are joined, then
        /// the three vertices of each triangle are joined. The connected groups of at most `most`
        /// vertices are kept, and the result is cached per mesh.
        /// </summary>
        private static List<int[]> Pieces(Mesh m, int most)
        {
            List<int[]> cached;
            if (pieceCache.TryGetValue(m, out cached)) return cached;
            Vector3[] v = m.vertices;
            int n = v.Length;
            int[] par = new int[n];
            for (int i = 0; i < n; i++) par[i] = i;
            Func<int, int> find = null;
            // Path halving: each step points a node at its grandparent, keeping the trees shallow.
            find = delegate (int a) { while (par[a] != a) { par[a] = par[par[a]]; a = par[a]; } return a; };
            var cell = new Dictionary<Vector3Int, int>();
            for (int i = 0; i < n; i++)
            {
                // Example: x = 0.10001 and 0.10002 scale to 200.02 and 200.04 and both round to
                // 200, so they weld.
                Vector3Int k = new Vector3Int(Mathf.RoundToInt(v[i].x * 2000f), Mathf.RoundToInt(v[i].y * 2000f), Mathf.RoundToInt(v[i].z * 2000f));
                int first;
                if (cell.TryGetValue(k, out first)) par[find(i)] = find(first); else cell[k] = i;
            }
            for (int t = 0; t + 2 < n; t += 3) { par[find(t + 1)] = find(t); par[find(t + 2)] = find(t); }
            var groups = new Dictionary<int, List<int>>();
            for (int i = 0; i < n; i++) { int r = find(i); List<int> l; if (!groups.TryGetValue(r, out l)) groups[r] = l = new List<int>(); l.Add(i); }
            var list = new List<int[]>();
            foreach (List<int> l in groups.Values) if (l.Count <= most) list.Add(l.ToArray());
            pieceCache[m] = list;
            return list;
        }

        /// <summary>
        /// The first call for an id copies the piece list of the first surface with that id; later
        /// calls return what Shed has left. Ids with no surface give 0 and store nothing.
        /// </summary>
        public int PiecesLeft(int id, int most = 40)
        {
            List<int[]> list;
            if (!left.TryGetValue(id, out list))
                for (int k = 0; k < data.meshes.Length; k++)
                    if (data.materialIds[k] == id) { left[id] = list = new List<int[]>(Pieces(data.meshes[k], most)); break; }
            return list == null ? 0 : list.Count;
        }

        // One of the group's remaining pieces comes off: the piece is taken out of the skinned mesh
        // (collapsed to a point there) and its centroid and outward direction in world space out,
        // for the debris to be spawned there. False once the group is empty.
        public bool Shed(int id, out Vector3 at, out Vector3 dir, int most = 40)
        {
            // These defaults are what the out parameters hold when false is returned.
            at = Vector3.zero;
            dir = Vector3.up;
            // Besides testing for pieces, this creates left[id] on first use.
            if (PiecesLeft(id, most) == 0) return false;
            int mesh = -1;
            // The same first surface PiecesLeft took its pieces from.
            for (int k = 0; k < data.meshes.Length; k++) if (data.materialIds[k] == id) { mesh = k; break; }
            SkinnedMeshRenderer r = renderers[mesh];
            if (r == null) return false;
            List<int[]> list = left[id];
            int pick = UnityEngine.Random.Range(0, list.Count);
            int[] part = list[pick];
            list.RemoveAt(pick);
            Mesh sm = data.meshes[mesh];
            Vector3[] verts = sm.vertices;
            // The piece follows the dominant bone of its first vertex; bone world matrix times the
            // inverse rest, which is the bind pose, maps stored positions to the current pose.
            int b = Dominant(sm.boneWeights[part[0]]);
            Matrix4x4 posed = bones[b].localToWorldMatrix * data.rest[b].inverse;
            // Centroid in stored mesh space; the farthest vertex from it becomes the tip.
            Vector3 rootP = Vector3.zero;
            foreach (int vi in part) rootP += verts[vi];
            rootP /= part.Length;
            Vector3 tip = rootP;
            float farthest = -1f;
            foreach (int vi in part)
            {
                float d = (verts[vi] - rootP).sqrMagnitude;
                if (d > farthest) { farthest = d; tip = verts[vi]; }
            }
            // Debris spawns at the posed tip, heading from posed centroid to tip; a near-zero span
            // falls back to up.
            Vector3 a = posed.MultiplyPoint3x4(rootP), c = posed.MultiplyPoint3x4(tip);
            at = c;
            dir = (c - a).sqrMagnitude > 1e-8f ? (c - a).normalized : Vector3.up;
            Mesh hull = r.sharedMesh;
            if (hull == null) return true;
            // The first shed copies the mesh, so the cached mesh and other instances stay whole;
            // OwnMesh destroys the copy with the GameObject.
            if (!own.Contains(hull))
            {
                hull = UnityEngine.Object.Instantiate(hull);
                hull.name = r.sharedMesh.name + "_shed";
                r.sharedMesh = hull;
                own.Add(hull);
                r.gameObject.AddComponent<OwnMesh>().mesh = hull;
            }
            Vector3[] sv = hull.vertices;
            // When the current mesh has exactly twice the source's vertex count, the matching
            // vertex in the second half is collapsed too.
            int half = sm.vertexCount;
            foreach (int vi in part)
            {
                // Collapsing every vertex of the piece to one point makes its triangles
                // degenerate, so it vanishes from the surface.
                if (vi < sv.Length) sv[vi] = rootP;
                if (sv.Length == half * 2 && vi + half < sv.Length) sv[vi + half] = rootP;
            }
            hull.vertices = sv;
            return true;
        }

        /// <summary>
        /// Destroys the mesh it holds when its GameObject is destroyed.
        /// </summary>
        private sealed class OwnMesh : MonoBehaviour
        {
            public Mesh mesh;
            void OnDestroy() { if (mesh != null) UnityEngine.Object.Destroy(mesh); }
        }
    }
}
