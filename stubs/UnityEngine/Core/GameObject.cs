// Stand-in for the Unity engine: GameObject (components, activation with Awake/OnEnable/OnDisable, layer, tag).
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        // Every live GameObject by instance id (creation order).
        internal static readonly SortedDictionary<int, GameObject> s_all = new SortedDictionary<int, GameObject>();

        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;
        internal bool m_activeInHierarchy;
        internal bool m_dontDestroyOnLoad;
        int m_layer;
        string m_tag = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, true) { }

        public GameObject(string name, params Type[] components) : this(name, true)
        {
            if (components != null)
                foreach (var t in components) AddComponent(t);
        }

        // activate=false builds an object that stays out of activation until the caller runs UpdateActive
        // (used while cloning a hierarchy).
        internal GameObject(string name, bool activate)
        {
            m_name = name ?? "";
            s_all[m_instanceId] = this;
            m_transform = new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            m_activeInHierarchy = activate;
        }

        public Transform transform { get { return m_transform; } }

        public GameObject gameObject { get { return this; } }

        public bool activeSelf { get { return m_activeSelf; } }

        public bool activeInHierarchy { get { return m_activeInHierarchy && !m_destroyed; } }

        public bool isStatic { get; set; }

        public int layer
        {
            get { return m_layer; }
            set
            {
                if (value < 0 || value > 31) { Debug.LogError("A game object can only be in one layer. The layer needs to be in the range [0...31]"); return; }
                m_layer = value;
            }
        }

        public string tag
        {
            get { return m_tag; }
            // Any string is accepted here, and null or empty becomes "Untagged". Unity throws a
            // UnityException when the tag is not defined in the project's tag list.
            set { m_tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        }

        /// <summary>
        /// This stub only compares the strings, so an undefined tag gives false with no message.
        /// Unity also logs an error that the tag is not defined.
        /// </summary>
        public bool CompareTag(string tag) { return m_tag == tag; }

        /// <summary>
        /// Every object that is not under a DontDestroyOnLoad root reports the active scene here.
        /// Unity reports the scene the object actually belongs to, which differs when several
        /// scenes are loaded.
        /// </summary>
        public Scene scene { get { return m_transform.root.m_gameObject.m_dontDestroyOnLoad ? SceneManager.DontDestroyScene : SceneManager.GetActiveScene(); } }

        public void SetActive(bool value)
        {
            if (m_destroyed || m_activeSelf == value) return;
            m_activeSelf = value;
            UpdateActive();
        }

        // Recomputes activeInHierarchy for this object and its children, sending Awake/OnEnable on activation
        // and OnDisable (and stopping coroutines) on deactivation.
        internal void UpdateActive()
        {
            var p = m_transform.m_parent;
            bool now = m_activeSelf && (p == null || p.m_gameObject.m_activeInHierarchy);
            if (now == m_activeInHierarchy) return;
            m_activeInHierarchy = now;
            var comps = m_components.ToArray();
            if (now)
            {
                foreach (var c in comps)
                {
                    if (c.m_destroyed || !m_activeInHierarchy) continue;
                    c.OnActivated();
                }
            }
            else
            {
                foreach (var c in comps)
                {
                    if (c.m_destroyed || m_activeInHierarchy) continue;
                    c.OnDeactivated();
                }
            }
            var kids = m_transform.m_children.ToArray();
            foreach (var k in kids)
                if (!k.m_destroyed && k.m_parent == m_transform) k.m_gameObject.UpdateActive();
        }

        // ---- components ----

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || m_destroyed) return null;
            if (!typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent: '" + componentType + "' is not a component type that can be added.");
                return null;
            }
            if (componentType == typeof(Transform)) return m_transform;
            var comp = Component.Create(componentType, this);
            m_components.Add(comp);
            if (m_activeInHierarchy) comp.OnActivated();
            return comp;
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component GetComponent(Type type) { return Component.FindOn(this, type); }

        public T GetComponent<T>() { return (T)(object)Component.FindOn(this, typeof(T)); }

        public T[] GetComponents<T>() { return m_transform.GetComponents<T>(); }

        public Component GetComponentInChildren(Type type) { return m_transform.GetComponentInChildren(type, false); }

        public Component GetComponentInChildren(Type type, bool includeInactive) { return m_transform.GetComponentInChildren(type, includeInactive); }

        public T GetComponentInChildren<T>(bool includeInactive) { return m_transform.GetComponentInChildren<T>(includeInactive); }

        public T[] GetComponentsInChildren<T>() { return m_transform.GetComponentsInChildren<T>(false); }

        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_transform.GetComponentsInChildren<T>(includeInactive); }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { m_transform.GetComponentsInChildren(includeInactive, results); }

        public Component GetComponentInParent(Type type) { return m_transform.GetComponentInParent(type); }

        public T GetComponentInParent<T>() { return m_transform.GetComponentInParent<T>(); }

        // ---- destruction ----

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            // OnDisable through the hierarchy first, then OnDestroy, children after their parent.
            var all = new List<GameObject>();
            Gather(all);
            foreach (var go in all)
            {
                if (!go.m_activeInHierarchy) continue;
                go.m_activeInHierarchy = false;
                foreach (var c in go.m_components.ToArray())
                    if (!c.m_destroyed) c.OnDeactivated();
            }
            foreach (var go in all)
                foreach (var c in go.m_components.ToArray())
                    if (!c.m_destroyed) c.DestroyComponent(false);
            var parent = m_transform.m_parent;
            if (parent != null) parent.m_children.Remove(m_transform);
            foreach (var go in all)
            {
                go.MarkDestroyed();
                s_all.Remove(go.m_instanceId);
            }
        }

        void Gather(List<GameObject> all)
        {
            all.Add(this);
            foreach (var k in m_transform.m_children.ToArray())
                if (!k.m_destroyed) k.m_gameObject.Gather(all);
        }
    }
}
