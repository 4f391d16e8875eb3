// Stand-in for the Unity engine: scenes (the active scene, load and unload events). Engine.LoadScene changes scene.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public struct Scene
    {
        readonly int m_handle;
        readonly string m_name;
        readonly int m_buildIndex;

        internal Scene(int handle, string name, int buildIndex)
        {
            m_handle = handle;
            m_name = name;
            m_buildIndex = buildIndex;
        }

        public string name { get { return m_name; } }

        public int buildIndex { get { return m_buildIndex; } }

        public int handle { get { return m_handle; } }

        /// <summary>
        /// Only the active scene and the DontDestroyOnLoad scene count as loaded in this stub; in
        /// Unity any scene still loaded, such as an additive one, reports true.
        /// </summary>
        public bool isLoaded { get { return m_handle != 0 && (m_handle == SceneManager.s_active.m_handle || m_handle == SceneManager.DontDestroyScene.m_handle); } }

        public bool IsValid() { return m_handle != 0; }

        public static bool operator ==(Scene a, Scene b) { return a.m_handle == b.m_handle; }

        public static bool operator !=(Scene a, Scene b) { return a.m_handle != b.m_handle; }

        public override bool Equals(object other) { return other is Scene && ((Scene)other).m_handle == m_handle; }

        public override int GetHashCode() { return m_handle; }
    }

    public static class SceneManager
    {
        static int s_nextHandle = 2;
        static readonly Dictionary<string, int> s_buildIndex = new Dictionary<string, int>();
        internal static Scene s_active = new Scene(1, "", 0);
        internal static readonly Scene DontDestroyScene = new Scene(-1, "DontDestroyOnLoad", -1);

        public static event UnityEngine.Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static event UnityEngine.Events.UnityAction<Scene> sceneUnloaded;

        public static Scene GetActiveScene() { return s_active; }

        internal static void SetActive(string name)
        {
            int index;
            // Build indices here follow the order in which names are first activated, starting at
            // 0, not Unity's build settings, where an unlisted scene has -1.
            if (!s_buildIndex.TryGetValue(name ?? "", out index)) s_buildIndex[name ?? ""] = index = s_buildIndex.Count;
            s_active = new Scene(s_nextHandle++, name ?? "", index);
        }

        internal static void RaiseUnloaded(Scene s)
        {
            var h = sceneUnloaded;
            if (h == null) return;
            try { h(s); } catch (System.Exception e) { Debug.LogException(e); }
        }

        internal static void RaiseLoaded(Scene s, LoadSceneMode mode)
        {
            var h = sceneLoaded;
            if (h == null) return;
            try { h(s, mode); } catch (System.Exception e) { Debug.LogException(e); }
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}
