// Stand-in for the Unity engine: Renderer and its kinds, MeshFilter, ParticleSystem, LODGroup. They hold their
// settings and compute their bounds; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private bool m_enabled = true;
        private Material[] m_materials = new Material[0];
        internal readonly PropertySheet m_block = new PropertySheet();

        public bool enabled { get { return m_enabled; } set { m_enabled = value; } }
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;

        // Static batching is a build step of the engine's; nothing here is batched.
        public bool isPartOfStaticBatch { get { return false; } }

        public Material sharedMaterial
        {
            get { return m_materials.Length > 0 ? m_materials[0] : null; }
            set
            {
                if (m_materials.Length == 0) m_materials = new Material[1];
                m_materials[0] = value;
            }
        }

        // A null block removes the renderer's overrides; otherwise its values are copied.
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) m_block.Clear();
            else m_block.CopyFrom(properties.sheet);
        }

        public Bounds bounds { get { return WorldBounds(); } }

        internal virtual Bounds WorldBounds()
        {
            Transform t = transform;
            return new Bounds(t != null ? t.position : Vector3.zero, Vector3.zero);
        }

        // The axis-aligned box around a local box carried through a matrix.
        internal static Bounds Through(Matrix4x4 m, Bounds local)
        {
            Vector3 c = m.MultiplyPoint3x4(local.center), e = local.extents;
            Vector3 ext = new Vector3(
                Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
                Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
                Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z);
            return new Bounds(c, ext * 2f);
        }
    }

    public class MeshFilter : Component
    {
        private Mesh m_mesh;
        private bool m_own;

        public Mesh sharedMesh { get { return m_mesh; } set { m_mesh = value; m_own = false; } }

        // The first read of a shared mesh swaps in a copy that belongs to this filter.
        public Mesh mesh
        {
            get
            {
                if (m_mesh != null && !m_own)
                {
                    string n = m_mesh.name;
                    m_mesh = Object.Instantiate(m_mesh);
                    m_mesh.name = n + " Instance";
                    m_own = true;
                }
                return m_mesh;
            }
            set { m_mesh = value; m_own = true; }
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds WorldBounds()
        {
            MeshFilter f = GetComponent<MeshFilter>();
            if (f == null || f.sharedMesh == null) return base.WorldBounds();
            return Through(transform.localToWorldMatrix, f.sharedMesh.bounds);
        }
    }

    public enum SkinQuality { Auto = 0, Bone4 = 4 }

    public class SkinnedMeshRenderer : Renderer
    {
        private Mesh m_mesh;
        private Transform[] m_bones = new Transform[0];
        private Bounds? m_localBounds;
        private readonly List<float> m_shapeWeights = new List<float>();

        public Mesh sharedMesh { get { return m_mesh; } set { m_mesh = value; } }
        public Transform[] bones { get { return (Transform[])m_bones.Clone(); } set { m_bones = value == null ? new Transform[0] : (Transform[])value.Clone(); } }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; } = SkinQuality.Auto;

        // The box in the root bone's space (the renderer's own without one); the mesh's bounds until set.
        public Bounds localBounds
        {
            get { return m_localBounds ?? (m_mesh != null ? m_mesh.bounds : new Bounds()); }
            set { m_localBounds = value; }
        }

        public void SetBlendShapeWeight(int index, float value)
        {
            if (index < 0) return;
            while (m_shapeWeights.Count <= index) m_shapeWeights.Add(0f);
            m_shapeWeights[index] = value;
        }

        internal override Bounds WorldBounds()
        {
            if (m_mesh == null) return base.WorldBounds();
            Transform t = rootBone != null ? rootBone : transform;
            return Through(t.localToWorldMatrix, localBounds);
        }

        // The current pose: blend shapes at their weights, then each vertex carried by its weighted
        // bones (bone matrix times bind pose). The result is in the renderer's space without its
        // scale, i.e. relative to its position and rotation, so it carries the renderer's scale.
        public void BakeMesh(Mesh mesh)
        {
            if (mesh == null) throw new ArgumentNullException("mesh");
            if (m_mesh == null) { mesh.Clear(); return; }
            Transform self = transform;
            Matrix4x4 toLocal = Matrix4x4.TRS(self.position, self.rotation, Vector3.one).inverse;
            Vector3[] src = m_mesh.Shaped(m_shapeWeights);
            Vector3[] srcN = m_mesh.normals;
            BoneWeight[] w = m_mesh.boneWeights;
            Matrix4x4[] bind = m_mesh.bindposes;
            var v = new Vector3[src.Length];
            var n = srcN.Length == src.Length ? new Vector3[src.Length] : null;
            Matrix4x4 still = toLocal * self.localToWorldMatrix;
            if (m_bones.Length == 0 || bind.Length == 0 || w.Length != src.Length)
            {
                for (int i = 0; i < v.Length; i++)
                {
                    v[i] = still.MultiplyPoint3x4(src[i]);
                    if (n != null) n[i] = still.MultiplyVector(srcN[i]).normalized;
                }
            }
            else
            {
                var skin = new Matrix4x4[m_bones.Length];
                var have = new bool[m_bones.Length];
                for (int b = 0; b < m_bones.Length && b < bind.Length; b++)
                    if (m_bones[b] != null) { skin[b] = toLocal * m_bones[b].localToWorldMatrix * bind[b]; have[b] = true; }
                for (int i = 0; i < v.Length; i++)
                {
                    BoneWeight bw = w[i];
                    Vector3 p = Vector3.zero, q = Vector3.zero;
                    float sum = 0f;
                    Add(skin, have, bw.boneIndex0, bw.weight0, src[i], n != null ? srcN[i] : Vector3.zero, ref p, ref q, ref sum);
                    Add(skin, have, bw.boneIndex1, bw.weight1, src[i], n != null ? srcN[i] : Vector3.zero, ref p, ref q, ref sum);
                    Add(skin, have, bw.boneIndex2, bw.weight2, src[i], n != null ? srcN[i] : Vector3.zero, ref p, ref q, ref sum);
                    Add(skin, have, bw.boneIndex3, bw.weight3, src[i], n != null ? srcN[i] : Vector3.zero, ref p, ref q, ref sum);
                    if (sum <= 0f) { v[i] = still.MultiplyPoint3x4(src[i]); if (n != null) n[i] = still.MultiplyVector(srcN[i]).normalized; continue; }
                    v[i] = p / sum;
                    if (n != null) n[i] = q.normalized;
                }
            }
            mesh.BakeFrom(m_mesh, v, n);
        }

        private static void Add(Matrix4x4[] skin, bool[] have, int bone, float weight, Vector3 pos, Vector3 nrm, ref Vector3 p, ref Vector3 q, ref float sum)
        {
            if (weight <= 0f || bone < 0 || bone >= skin.Length || !have[bone]) return;
            p += skin[bone].MultiplyPoint3x4(pos) * weight;
            q += skin[bone].MultiplyVector(nrm) * weight;
            sum += weight;
        }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public int numCapVertices { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }

        // A longer line gets new points at the origin; a shorter one drops its last points.
        public int positionCount
        {
            get { return m_positions.Length; }
            set { Array.Resize(ref m_positions, Math.Max(0, value)); }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_positions.Length) return;
            m_positions[index] = position;
        }

        public Vector3 GetPosition(int index) { return index >= 0 && index < m_positions.Length ? m_positions[index] : Vector3.zero; }

        // Copies as many points as the line has, from the start of the array.
        public void SetPositions(Vector3[] positions)
        {
            if (positions == null) return;
            Array.Copy(positions, m_positions, Math.Min(positions.Length, m_positions.Length));
        }

        internal override Bounds WorldBounds()
        {
            if (m_positions.Length == 0) return base.WorldBounds();
            Matrix4x4 m = useWorldSpace ? Matrix4x4.identity : transform.localToWorldMatrix;
            var b = new Bounds(m.MultiplyPoint3x4(m_positions[0]), Vector3.zero);
            for (int i = 1; i < m_positions.Length; i++) b.Encapsulate(m.MultiplyPoint3x4(m_positions[i]));
            b.Expand(Math.Max(startWidth, endWidth) * widthMultiplier);
            return b;
        }
    }

    public class TrailRenderer : Renderer { }

    public class ParticleSystemRenderer : Renderer { }

    public class ParticleSystem : Component
    {
        private bool m_emit = true;
        private MinMaxCurve m_startSpeed = new MinMaxCurve(5f);

        public EmissionModule emission { get { return new EmissionModule(this); } }
        public MainModule main { get { return new MainModule(this); } }

        public struct MinMaxCurve
        {
            private readonly float m_min, m_max;

            public MinMaxCurve(float constant) { m_min = constant; m_max = constant; }
            public MinMaxCurve(float min, float max) { m_min = min; m_max = max; }

            public float constantMin { get { return m_min; } }
            public float constantMax { get { return m_max; } }
        }

        // Modules are views of their system: writing through a copy changes the system.
        public struct EmissionModule
        {
            private readonly ParticleSystem m_system;
            internal EmissionModule(ParticleSystem system) { m_system = system; }
            public bool enabled { get { return m_system.m_emit; } set { m_system.m_emit = value; } }
        }

        public struct MainModule
        {
            private readonly ParticleSystem m_system;
            internal MainModule(ParticleSystem system) { m_system = system; }
            public MinMaxCurve startSpeed { get { return m_system.m_startSpeed; } set { m_system.m_startSpeed = value; } }
        }
    }

    public struct LOD
    {
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        private LOD[] m_lods = new LOD[0];
        private int m_forced = -1;

        public bool enabled { get; set; } = true;

        public LOD[] GetLODs() { return (LOD[])m_lods.Clone(); }

        public void SetLODs(LOD[] lods) { m_lods = lods == null ? new LOD[0] : (LOD[])lods.Clone(); }

        // -1 returns the choice to the engine.
        public void ForceLOD(int index) { m_forced = index; }
    }
}
