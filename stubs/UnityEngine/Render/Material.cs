// Stand-in for the Unity engine: Shader, Material and MaterialPropertyBlock (data holders; nothing is drawn).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        // The built-in pipeline's shaders that src asks for: the properties each declares (of those
        // src touches), its passes and its render queue. A name not listed is not found.
        private static readonly string[] Lit = { "FORWARD", "FORWARD_DELTA", "SHADOWCASTER", "DEFERRED", "META" };
        private static readonly string[] OnePass = { "" };
        private static readonly Dictionary<string, KeyValuePair<string[], string[]>> builtIn = new Dictionary<string, KeyValuePair<string[], string[]>>
        {
            { "Standard", Def(Lit, "_Color", "_MainTex", "_Glossiness", "_Metallic", "_EmissionColor", "_SrcBlend", "_DstBlend", "_ZWrite") },
            { "Standard (Specular setup)", Def(Lit, "_Color", "_MainTex", "_Glossiness", "_SpecColor", "_EmissionColor", "_SrcBlend", "_DstBlend", "_ZWrite") },
            { "Particles/Standard Surface", Def(Lit, "_Color", "_MainTex", "_Glossiness", "_Metallic", "_EmissionColor", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull") },
            { "Legacy Shaders/Diffuse", Def(new[] { "FORWARD", "FORWARD_DELTA", "SHADOWCASTER", "PREPASS", "META" }, "_Color", "_MainTex") },
            { "Hidden/Internal-Colored", Def(OnePass, "_Color", "_SrcBlend", "_DstBlend", "_Cull", "_ZWrite", "_ZTest") },
            { "Sprites/Default", Def(OnePass, "_MainTex", "_Color") },
            { "UI/Default", Def(new[] { "DEFAULT" }, "_MainTex", "_Color") },
            { "GUI/Text Shader", Def(OnePass, "_MainTex", "_Color") },
            { "Unlit/Texture", Def(OnePass, "_MainTex") },
            { "Unlit/Transparent", Def(OnePass, "_MainTex") },
        };

        private static KeyValuePair<string[], string[]> Def(string[] passes, params string[] props)
        {
            return new KeyValuePair<string[], string[]>(passes, props);
        }

        private readonly HashSet<string> props = new HashSet<string>();
        private string[] passes = new string[0];
        private int queue = (int)RenderQueue.Geometry;

        private Shader() { }

        public static Shader Find(string name)
        {
            if (name == null) return null;
            Shader s;
            if (found.TryGetValue(name, out s) && s != null) return s;
            KeyValuePair<string[], string[]> def;
            if (!builtIn.TryGetValue(name, out def)) return null;
            s = new Shader { name = name, passes = def.Key };
            s.props.UnionWith(def.Value);
            bool transparent = name.StartsWith("Sprites/") || name.StartsWith("UI/") || name.StartsWith("GUI/") || name == "Unlit/Transparent";
            s.queue = (int)(transparent ? RenderQueue.Transparent : RenderQueue.Geometry);
            found[name] = s;
            return s;
        }

        public static int PropertyToID(string name)
        {
            int id;
            lock (ids)
            {
                if (!ids.TryGetValue(name, out id)) { id = ids.Count + 1; ids[name] = id; }
            }
            return id;
        }

        internal static string NameOf(int id)
        {
            lock (ids) foreach (var kv in ids) if (kv.Value == id) return kv.Key;
            return null;
        }

        /// <summary>
        /// This is always true in this stub; Unity reports whether the shader can run on the
        /// current graphics device.
        /// </summary>
        public bool isSupported { get { return true; } }
        internal int renderQueue { get { return queue; } }
        internal int passCount { get { return passes.Length; } }

        internal bool Declares(int id) { string n = NameOf(id); return n != null && props.Contains(n); }

        internal int PassIndex(string passName)
        {
            for (int i = 0; i < passes.Length; i++)
                if (passes[i].Length > 0 && string.Equals(passes[i], passName, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }
    }

    // Values set by id; ints are held as floats, as the engine does.
    [Serializable]
    internal sealed class PropertySheet
    {
        public readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        public readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        public readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();

        public bool Has(int id) { return floats.ContainsKey(id) || colors.ContainsKey(id) || textures.ContainsKey(id); }

        public void Clear() { floats.Clear(); colors.Clear(); textures.Clear(); }

        public void CopyFrom(PropertySheet o)
        {
            Clear();
            foreach (var kv in o.floats) floats[kv.Key] = kv.Value;
            foreach (var kv in o.colors) colors[kv.Key] = kv.Value;
            foreach (var kv in o.textures) textures[kv.Key] = kv.Value;
        }
    }

    public class Material : Object
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        private Shader m_shader;
        private readonly PropertySheet sheet = new PropertySheet();
        private readonly HashSet<string> keywords = new HashSet<string>();
        private readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        private int queue = -1;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException("shader");
            m_shader = shader;
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException("source");
            m_shader = source.m_shader;
            name = source.name;
            queue = source.queue;
            sheet.CopyFrom(source.sheet);
            keywords.UnionWith(source.keywords);
            foreach (var kv in source.tags) tags[kv.Key] = kv.Value;
        }

        public Shader shader { get { return m_shader; } set { m_shader = value; } }

        // -1 means the shader's own queue.
        public int renderQueue
        {
            get { return queue >= 0 ? queue : (m_shader != null ? m_shader.renderQueue : (int)RenderQueue.Geometry); }
            set { queue = value; }
        }

        public Color color { get { return GetColor(ColorId); } set { SetColor(ColorId, value); } }
        public Texture mainTexture { get { return GetTexture(MainTexId); } set { SetTexture(MainTexId, value); } }

        public bool HasProperty(string name) { return HasProperty(Shader.PropertyToID(name)); }
        public bool HasProperty(int nameID) { return sheet.Has(nameID) || (m_shader != null && m_shader.Declares(nameID)); }

        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public void SetFloat(int nameID, float value) { sheet.floats[nameID] = value; }
        public void SetInt(string name, int value) { SetFloat(Shader.PropertyToID(name), value); }
        public void SetInt(int nameID, int value) { SetFloat(nameID, value); }
        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public void SetColor(int nameID, Color value) { sheet.colors[nameID] = value; }
        public void SetTexture(string name, Texture value) { SetTexture(Shader.PropertyToID(name), value); }
        public void SetTexture(int nameID, Texture value) { sheet.textures[nameID] = value; }

        public float GetFloat(string name) { return GetFloat(Shader.PropertyToID(name)); }
        /// <summary>
        /// An unset float reads as 0 in this stub, whereas Unity returns the default that the
        /// shader declares for it. For example, Standard's _Glossiness gives 0.5 in Unity.
        /// </summary>
        public float GetFloat(int nameID) { float v; return sheet.floats.TryGetValue(nameID, out v) ? v : 0f; }
        public int GetInt(string name) { return (int)GetFloat(name); }
        public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }

        // An unset colour reads as the shader's default: white, black for emission.
        public Color GetColor(int nameID)
        {
            Color c;
            if (sheet.colors.TryGetValue(nameID, out c)) return c;
            return nameID == EmissionId ? Color.black : Color.white;
        }

        public Texture GetTexture(string name) { return GetTexture(Shader.PropertyToID(name)); }
        public Texture GetTexture(int nameID) { Texture t; return sheet.textures.TryGetValue(nameID, out t) ? t : null; }

        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public bool IsKeywordEnabled(string keyword) { return keywords.Contains(keyword); }

        public void SetOverrideTag(string tag, string val) { tags[tag] = val; }
        /// <summary>
        /// Only tags set through SetOverrideTag are seen here, and searchFallbacks is ignored.
        /// Unity also reads the tags of the shader's subshaders, such as RenderType, before giving
        /// the empty default.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks) { string v; return tags.TryGetValue(tag, out v) ? v : ""; }

        public int FindPass(string passName) { return m_shader != null ? m_shader.PassIndex(passName) : -1; }

        // Nothing is drawn: a pass that exists reports success.
        public bool SetPass(int pass) { return m_shader != null && pass >= 0 && pass < m_shader.passCount; }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertySheet sheet = new PropertySheet();

        public void Clear() { sheet.Clear(); }
        public void SetColor(int nameID, Color value) { sheet.colors[nameID] = value; }
        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public Color GetColor(int nameID) { Color c; return sheet.colors.TryGetValue(nameID, out c) ? c : default(Color); }
    }
}
