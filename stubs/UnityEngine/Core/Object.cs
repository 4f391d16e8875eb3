// Stand-in for the Unity engine: the base Object (instance ids, "destroyed equals null", Destroy at the end of the
// frame, Instantiate as a deep copy, DontDestroyOnLoad, FindObjectsOfType). Written from the engine's documented behaviour.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public class Object
    {
        static int s_nextId;
        // Every live object in creation order (by id), for FindObjectsOfType and Resources.FindObjectsOfTypeAll.
        internal static readonly SortedDictionary<int, Object> s_live = new SortedDictionary<int, Object>();

        internal int m_instanceId;
        internal bool m_destroyed;
        internal bool m_destroyQueued;
        internal string m_name = "";

        public HideFlags hideFlags { get; set; }

        public Object()
        {
            m_instanceId = ++s_nextId;
            s_live[m_instanceId] = this;
        }

        public string name
        {
            get { var c = this as Component; return c != null ? c.gameObject.m_name : m_name; }
            set { var c = this as Component; if (c != null) c.gameObject.m_name = value ?? ""; else m_name = value ?? ""; }
        }

        public int GetInstanceID() { return m_instanceId; }

        public override string ToString() { return m_destroyed ? "null" : name + " (" + GetType().FullName + ")"; }

        public override int GetHashCode() { return m_instanceId; }

        public override bool Equals(object other)
        {
            if (other == null) return m_destroyed;
            var o = other as Object;
            return !ReferenceEquals(o, null) && this == o;
        }

        static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.m_destroyed; }

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) { return !(x == y); }

        public static implicit operator bool(Object exists) { return !IsNull(exists); }

        // ---- destruction ----

        public static void Destroy(Object obj) { Destroy(obj, 0f); }

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the Transform component is not allowed: destroy its GameObject instead."); return; }
            // The object is only queued. Engine destroys it at the end of the frame, after the
            // rendering pass, OnGUI and end-of-frame coroutines. Unity instead destroys it after
            // the current Update loop, before rendering. So within the frame of the call,
            // LateUpdate and rendering still see the object as live here.
            Engine.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the Transform component is not allowed: destroy its GameObject instead."); return; }
            obj.DestroyNow();
        }

        // Runs the destruction: messages first, then the object reads as null.
        internal virtual void DestroyNow()
        {
            if (m_destroyed) return;
            MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            m_destroyed = true;
            s_live.Remove(m_instanceId);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (IsNull(target)) return;
            var go = target as GameObject;
            if (go == null && target is Component) go = ((Component)target).gameObject;
            if (go != null) go.transform.root.gameObject.m_dontDestroyOnLoad = true;
        }

        // ---- finding ----

        public static Object[] FindObjectsOfType(Type type)
        {
            var result = new List<Object>();
            Collect(type, false, result, false);
            return result.ToArray();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var result = new List<Object>();
            Collect(typeof(T), false, result, false);
            var arr = new T[result.Count];
            for (int i = 0; i < arr.Length; i++) arr[i] = (T)result[i];
            return arr;
        }

        public static Object FindObjectOfType(Type type)
        {
            var result = new List<Object>();
            Collect(type, false, result, true);
            return result.Count > 0 ? result[0] : null;
        }

        public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }

        // Scene objects: components of GameObjects (active ones unless includeInactive) and the GameObjects
        // themselves; other loaded objects (ScriptableObjects...) are not assets here and are included too.
        internal static void Collect(Type type, bool includeInactive, List<Object> result, bool firstOnly)
        {
            if (type == null) return;
            if (type.IsInterface || typeof(Component).IsAssignableFrom(type))
            {
                foreach (var go in GameObject.s_all.Values)
                {
                    if (go.m_destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                    foreach (var comp in go.m_components)
                    {
                        if (comp.m_destroyed || !type.IsInstanceOfType(comp)) continue;
                        result.Add(comp);
                        if (firstOnly) return;
                    }
                }
                return;
            }
            foreach (var o in s_live.Values)
            {
                if (o.m_destroyed || !type.IsInstanceOfType(o)) continue;
                var c = o as Component;
                var go = c != null ? c.gameObject : o as GameObject;
                if (go != null && !includeInactive && !go.activeInHierarchy) continue;
                result.Add(o);
                if (firstOnly) return;
            }
        }

        // Every live object of the type, active or not, scene objects or not.
        internal static Object[] CollectAll(Type type)
        {
            var result = new List<Object>();
            foreach (var o in s_live.Values)
                if (!o.m_destroyed && type.IsInstanceOfType(o)) result.Add(o);
            return result.ToArray();
        }

        // ---- instantiation ----

        public static Object Instantiate(Object original) { return Cloner.Clone(original, null); }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            return Cloner.Clone(original, new PlaceAt(position, rotation));
        }

        public static T Instantiate<T>(T original) where T : Object { return (T)Instantiate((Object)original); }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Instantiate((Object)original, position, rotation);
        }

        internal struct PlaceAt
        {
            public Vector3 position;
            public Quaternion rotation;
            public PlaceAt(Vector3 p, Quaternion r) { position = p; rotation = r; }
        }
    }
}
