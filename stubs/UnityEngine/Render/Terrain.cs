// Stand-in for the Unity engine: Terrain and TerrainData (a heightmap and its trees, held and sampled; nothing is drawn),
// TreeInstance, TreePrototype.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct TreeInstance
    {
        // Position in 0..1 across the terrain (y: of its height), rotation in radians.
        public Vector3 position;
        public float widthScale;
        public float heightScale;
        public float rotation;
        public int prototypeIndex;
    }

    public sealed class TreePrototype
    {
        public GameObject prefab { get; set; }
    }

    // Heights are held as 0..1 of size.y, in rows along z: heights[z, x].
    public sealed class TerrainData : Object
    {
        private int m_resolution = 33;
        private float[,] m_heights = new float[33, 33];
        private Vector3 m_size = new Vector3(1000f, 600f, 1000f);
        private TreeInstance[] m_trees = new TreeInstance[0];
        private TreePrototype[] m_prototypes = new TreePrototype[0];

        public TerrainData() { }

        // A side of the heightmap in samples (2^n + 1, 33 to 4097); setting it clears the heights.
        public int heightmapResolution
        {
            get { return m_resolution; }
            set
            {
                int n = 32;
                while (n < 4096 && n + 1 < value) n *= 2;
                m_resolution = n + 1;
                m_heights = new float[m_resolution, m_resolution];
            }
        }

        public Vector3 size { get { return m_size; } set { m_size = value; } }

        public TreeInstance[] treeInstances
        {
            get { return (TreeInstance[])m_trees.Clone(); }
            set { m_trees = value == null ? new TreeInstance[0] : (TreeInstance[])value.Clone(); }
        }

        public TreePrototype[] treePrototypes
        {
            get { return (TreePrototype[])m_prototypes.Clone(); }
            set { m_prototypes = value == null ? new TreePrototype[0] : (TreePrototype[])value.Clone(); }
        }

        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            if (xBase < 0 || yBase < 0 || width < 0 || height < 0 || xBase + width > m_resolution || yBase + height > m_resolution)
                throw new ArgumentException("Trying to access out-of-bounds terrain height information.");
            var o = new float[height, width];
            for (int z = 0; z < height; z++)
                for (int x = 0; x < width; x++) o[z, x] = m_heights[yBase + z, xBase + x];
            return o;
        }

        // Writes a block at (xBase, yBase); values are kept within 0..1.
        public void SetHeights(int xBase, int yBase, float[,] heights)
        {
            if (heights == null) throw new ArgumentNullException("heights");
            int h = heights.GetLength(0), w = heights.GetLength(1);
            if (xBase < 0 || yBase < 0 || xBase + w > m_resolution || yBase + h > m_resolution)
                throw new ArgumentException("X or Y base out of bounds. Setting up to " + (xBase + w) + "x" + (yBase + h) + " while map size is " + m_resolution + "x" + m_resolution);
            for (int z = 0; z < h; z++)
                for (int x = 0; x < w; x++) m_heights[yBase + z, xBase + x] = Math.Min(1f, Math.Max(0f, heights[z, x]));
        }

        // The height of a sample, in world units above the terrain's base.
        public float GetHeight(int x, int y)
        {
            x = Math.Min(Math.Max(x, 0), m_resolution - 1);
            y = Math.Min(Math.Max(y, 0), m_resolution - 1);
            return m_heights[y, x] * m_size.y;
        }

        // The height at (x, y) in 0..1 across the terrain, bilinear between samples, in world units.
        public float GetInterpolatedHeight(float x, float y)
        {
            float fx = Math.Min(Math.Max(x, 0f), 1f) * (m_resolution - 1), fz = Math.Min(Math.Max(y, 0f), 1f) * (m_resolution - 1);
            int x0 = Math.Min((int)fx, m_resolution - 2), z0 = Math.Min((int)fz, m_resolution - 2);
            float tx = fx - x0, tz = fz - z0;
            float a = m_heights[z0, x0] + (m_heights[z0, x0 + 1] - m_heights[z0, x0]) * tx;
            float b = m_heights[z0 + 1, x0] + (m_heights[z0 + 1, x0 + 1] - m_heights[z0 + 1, x0]) * tx;
            return (a + (b - a) * tz) * m_size.y;
        }

        // The surface normal at (x, y) in 0..1 across the terrain, from the slopes between samples.
        public Vector3 GetInterpolatedNormal(float x, float y)
        {
            float cx = m_size.x / (m_resolution - 1), cz = m_size.z / (m_resolution - 1);
            float du = 1f / (m_resolution - 1);
            float dx = (GetInterpolatedHeight(x + du, y) - GetInterpolatedHeight(x - du, y)) / (2f * cx);
            float dz = (GetInterpolatedHeight(x, y + du) - GetInterpolatedHeight(x, y - du)) / (2f * cz);
            return new Vector3(-dx, 1f, -dz).normalized;
        }
    }

    public class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }

        // Every enabled terrain on an active GameObject.
        public static Terrain[] activeTerrains
        {
            get
            {
                var list = new List<Terrain>();
                foreach (Terrain t in Object.FindObjectsOfType<Terrain>())
                    if (t.isActiveAndEnabled) list.Add(t);
                return list.ToArray();
            }
        }

        public Vector3 GetPosition() { return transform.position; }

        // The height of the ground under a world point, above the terrain's own position.
        public float SampleHeight(Vector3 worldPosition)
        {
            TerrainData d = terrainData;
            if (d == null) return 0f;
            Vector3 o = GetPosition(), s = d.size;
            float u = s.x != 0f ? (worldPosition.x - o.x) / s.x : 0f;
            float v = s.z != 0f ? (worldPosition.z - o.z) / s.z : 0f;
            return d.GetInterpolatedHeight(u, v);
        }
    }
}
