// Stand-in for the Unity engine: GameObject.CreatePrimitive, the built-in shapes with a MeshFilter, a MeshRenderer and
// the collider the engine gives each (sizes as documented: unit cube, sphere of radius 0.5, capsule and cylinder
// 2 high, a 10 x 10 plane, a unit quad facing -Z).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5
    }

    public sealed partial class GameObject
    {
        static readonly Dictionary<PrimitiveType, Mesh> s_primitiveMeshes = new Dictionary<PrimitiveType, Mesh>();
        static Material s_defaultMaterial;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = PrimitiveMesh(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            if (s_defaultMaterial == null) s_defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = s_defaultMaterial;
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }

        static Mesh PrimitiveMesh(PrimitiveType type)
        {
            Mesh m;
            if (s_primitiveMeshes.TryGetValue(type, out m) && m != null) return m;
            var v = new List<Vector3>();
            var t = new List<int>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    Face(v, t, Vector3.right, Vector3.up, Vector3.forward, 0.5f, 0.5f, 0.5f);
                    Face(v, t, Vector3.left, Vector3.up, Vector3.back, 0.5f, 0.5f, 0.5f);
                    Face(v, t, Vector3.up, Vector3.forward, Vector3.right, 0.5f, 0.5f, 0.5f);
                    Face(v, t, Vector3.down, Vector3.back, Vector3.right, 0.5f, 0.5f, 0.5f);
                    Face(v, t, Vector3.forward, Vector3.up, Vector3.left, 0.5f, 0.5f, 0.5f);
                    Face(v, t, Vector3.back, Vector3.up, Vector3.right, 0.5f, 0.5f, 0.5f);
                    break;
                case PrimitiveType.Plane:
                    Face(v, t, Vector3.zero, Vector3.forward, Vector3.right, 5f, 5f, 0f, Vector3.up);
                    break;
                case PrimitiveType.Quad:
                    Face(v, t, Vector3.zero, Vector3.up, Vector3.right, 0.5f, 0.5f, 0f, Vector3.back);
                    break;
                case PrimitiveType.Sphere:
                    Lathe(v, t, Arc(0f, 0f, 1f));
                    break;
                case PrimitiveType.Capsule:
                    var caps = new List<Vector2>(Arc(-0.5f, 0f, 0.5f));
                    caps.AddRange(Arc(0.5f, 0.5f, 1f));
                    Lathe(v, t, caps.ToArray());
                    break;
                case PrimitiveType.Cylinder:
                    Lathe(v, t, new[] { new Vector2(0f, -1f), new Vector2(0.5f, -1f), new Vector2(0.5f, 1f), new Vector2(0f, 1f) });
                    break;
            }
            m = new Mesh { name = type.ToString() };
            m.vertices = v.ToArray();
            m.triangles = t.ToArray();
            m.RecalculateNormals();
            m.RecalculateBounds();
            s_primitiveMeshes[type] = m;
            return m;
        }

        // A rectangle centred at normal * offset spanning +-a along u and +-b along w, wound so that it faces normal
        // (the engine's clockwise front faces).
        static void Face(List<Vector3> v, List<int> t, Vector3 normal, Vector3 u, Vector3 w, float a, float b, float offset, Vector3? facing = null)
        {
            var n = facing ?? normal;
            var c = normal * offset;
            int i = v.Count;
            v.Add(c - u * a - w * b);
            v.Add(c + u * a - w * b);
            v.Add(c + u * a + w * b);
            v.Add(c - u * a + w * b);
            bool front = Vector3.Dot(Vector3.Cross(v[i + 1] - v[i], v[i + 2] - v[i]), n) > 0f;
            if (front) t.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
            else t.AddRange(new[] { i, i + 2, i + 1, i, i + 3, i + 2 });
        }

        // Points (radius, height) of a half circle of radius 0.5 centred at height y, from a to b (0 = bottom pole,
        // 1 = top pole), in steps of 1/16.
        static Vector2[] Arc(float y, float a, float b)
        {
            int n = (int)Mathf.Round((b - a) * 16f);
            var pts = new Vector2[n + 1];
            for (int i = 0; i <= n; i++)
            {
                float k = (a + (b - a) * i / n) * Mathf.PI;
                pts[i] = new Vector2(0.5f * Mathf.Sin(k), y - 0.5f * Mathf.Cos(k));
            }
            return pts;
        }

        // A surface of revolution around Y through the profile points (radius, height), bottom to top.
        static void Lathe(List<Vector3> v, List<int> t, Vector2[] profile)
        {
            const int sides = 24;
            int rings = profile.Length - 1;
            for (int r = 0; r <= rings; r++)
            {
                var p = profile[r];
                for (int s = 0; s < sides; s++)
                {
                    float ang = 2f * Mathf.PI * s / sides;
                    v.Add(new Vector3(p.x * Mathf.Cos(ang), p.y, p.x * Mathf.Sin(ang)));
                }
            }
            for (int r = 0; r < rings; r++)
            {
                for (int s = 0; s < sides; s++)
                {
                    int a = r * sides + s, b = r * sides + (s + 1) % sides;
                    int c = a + sides, d = b + sides;
                    t.AddRange(new[] { a, c, b, b, c, d });
                }
            }
        }
    }
}
