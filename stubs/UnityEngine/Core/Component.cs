// Stand-in for the Unity engine: Component, Behaviour, MonoBehaviour (messages, coroutines) and ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        [ThreadStatic] static GameObject s_creating;
        internal GameObject m_gameObject;

        /// <summary>
        /// A component built with new here takes whatever GameObject is being created on this
        /// thread, or null outside Component.Create, and no warning is logged. Unity warns against
        /// creating a MonoBehaviour with new and never attaches such a component to a GameObject.
        /// </summary>
        public Component() { m_gameObject = s_creating; }

        internal static Component Create(Type type, GameObject go)
        {
            var prev = s_creating;
            s_creating = go;
            try
            {
                var c = (Component)Activator.CreateInstance(type, true);
                c.m_gameObject = go;
                return c;
            }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
            finally { s_creating = prev; }
        }

        /// <summary>
        /// The getter returns the stored GameObject even after this component is destroyed, and the
        /// members that use it go on working. In Unity, reaching into a destroyed component throws
        /// MissingReferenceException.
        /// </summary>
        public GameObject gameObject { get { return m_gameObject; } }

        public Transform transform { get { return m_gameObject != null ? m_gameObject.m_transform : null; } }

        public string tag { get { return m_gameObject.tag; } set { m_gameObject.tag = value; } }

        public bool CompareTag(string tag) { return m_gameObject.CompareTag(tag); }

        // Hooks run by the engine: the GameObject became active in the hierarchy (or this was added to an active one),
        // it became inactive, and this component is being destroyed.
        internal virtual void OnActivated() { }

        internal virtual void OnDeactivated() { }

        internal virtual void OnDestroying() { }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            if (m_gameObject != null && m_gameObject.m_activeInHierarchy) OnDeactivated();
            DestroyComponent(true);
        }

        internal void DestroyComponent(bool removeFromGameObject)
        {
            if (m_destroyed) return;
            OnDestroying();
            if (removeFromGameObject && m_gameObject != null) m_gameObject.m_components.Remove(this);
            MarkDestroyed();
        }

        // ---- finding components ----

        internal static Component FindOn(GameObject go, Type type)
        {
            if (go == null || type == null) return null;
            foreach (var c in go.m_components)
                if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        static void AllOn(GameObject go, Type type, IList results)
        {
            foreach (var c in go.m_components)
                if (!c.m_destroyed && type.IsInstanceOfType(c)) results.Add(c);
        }

        static void AllInChildren(GameObject go, Type type, bool includeInactive, IList results)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            AllOn(go, type, results);
            foreach (var k in go.m_transform.m_children)
                if (!k.m_destroyed) AllInChildren(k.m_gameObject, type, includeInactive, results);
        }

        static Component FirstInChildren(GameObject go, Type type, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) return null;
            var c = FindOn(go, type);
            if (c != null) return c;
            foreach (var k in go.m_transform.m_children)
            {
                if (k.m_destroyed) continue;
                c = FirstInChildren(k.m_gameObject, type, includeInactive);
                if (c != null) return c;
            }
            return null;
        }

        static T[] ToArray<T>(List<Component> list)
        {
            var arr = new T[list.Count];
            for (int i = 0; i < arr.Length; i++) arr[i] = (T)(object)list[i];
            return arr;
        }

        public Component GetComponent(Type type) { return FindOn(m_gameObject, type); }

        public T GetComponent<T>() { return (T)(object)FindOn(m_gameObject, typeof(T)); }

        public T[] GetComponents<T>()
        {
            var list = new List<Component>();
            AllOn(m_gameObject, typeof(T), list);
            return ToArray<T>(list);
        }

        public Component GetComponentInChildren(Type t) { return FirstInChildren(m_gameObject, t, false); }

        public Component GetComponentInChildren(Type t, bool includeInactive) { return FirstInChildren(m_gameObject, t, includeInactive); }

        public T GetComponentInChildren<T>(bool includeInactive) { return (T)(object)FirstInChildren(m_gameObject, typeof(T), includeInactive); }

        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<Component>();
            AllInChildren(m_gameObject, typeof(T), includeInactive, list);
            return ToArray<T>(list);
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            AllInChildren(m_gameObject, typeof(T), includeInactive, result);
        }

        // The first component of the type on this GameObject or a parent, active GameObjects only.
        public Component GetComponentInParent(Type t)
        {
            for (var tr = transform; tr != null; tr = tr.m_parent)
            {
                if (!tr.m_gameObject.activeInHierarchy) continue;
                var c = FindOn(tr.m_gameObject, t);
                if (c != null) return c;
            }
            return null;
        }

        public T GetComponentInParent<T>() { return (T)(object)GetComponentInParent(typeof(T)); }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                // Setting enabled on a destroyed Behaviour does nothing here. Unity throws
                // MissingReferenceException for it.
                if (m_enabled == value || m_destroyed) return;
                m_enabled = value;
                if (m_gameObject != null && m_gameObject.m_activeInHierarchy)
                {
                    if (value) OnBecameEnabled(); else OnBecameDisabled();
                }
            }
        }

        public bool isActiveAndEnabled { get { return m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy; } }

        // enabled changed while the GameObject is active.
        internal virtual void OnBecameEnabled() { }

        internal virtual void OnBecameDisabled() { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_started, m_enableSent;
        internal Messages m_messages;
        internal readonly List<Coroutine> m_coroutines = new List<Coroutine>();

        internal Messages Msg { get { return m_messages ?? (m_messages = Messages.For(GetType())); } }

        internal override void OnActivated()
        {
            if (!m_awoken)
            {
                m_awoken = true;
                Engine.Register(this);
                Messages.Call(this, Msg.Awake);
                if (m_destroyed || !m_gameObject.m_activeInHierarchy) return;
            }
            if (m_enabled) SendEnable();
        }

        internal override void OnDeactivated()
        {
            StopAllCoroutines();
            if (m_enableSent) SendDisable();
        }

        internal override void OnBecameEnabled() { if (m_awoken) SendEnable(); }

        internal override void OnBecameDisabled() { if (m_enableSent) SendDisable(); }

        void SendEnable()
        {
            if (m_enableSent) return;
            m_enableSent = true;
            Messages.Call(this, Msg.OnEnable);
            if (!m_started) Engine.QueueStart(this);
        }

        void SendDisable()
        {
            if (!m_enableSent) return;
            m_enableSent = false;
            Messages.Call(this, Msg.OnDisable);
        }

        internal override void OnDestroying()
        {
            StopAllCoroutines();
            if (m_awoken) Messages.Call(this, Msg.OnDestroy);
        }

        // ---- coroutines ----

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) { Debug.LogError("StartCoroutine: the routine is null."); return null; }
            if (m_destroyed || m_gameObject == null || !m_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + (m_gameObject != null ? m_gameObject.m_name : "") + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            m_coroutines.Add(co);
            Engine.AddCoroutine(co);
            co.Step();
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null || routine.m_owner != this) return;
            routine.Stop();
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var co in m_coroutines.ToArray())
                if (co.m_root == routine) co.Stop();
        }

        public void StopAllCoroutines()
        {
            if (m_coroutines.Count == 0) return;
            foreach (var co in m_coroutines.ToArray()) co.Stop();
            m_coroutines.Clear();
        }
    }

    public class ScriptableObject : Object
    {
        internal bool m_enableSent;

        public ScriptableObject() { }

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.Wake();
            return so;
        }

        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }

        internal void Wake()
        {
            var m = Messages.For(GetType());
            Messages.Call(this, m.Awake);
            if (m_destroyed) return;
            m_enableSent = true;
            Messages.Call(this, m.OnEnable);
        }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            var m = Messages.For(GetType());
            if (m_enableSent) { m_enableSent = false; Messages.Call(this, m.OnDisable); }
            Messages.Call(this, m.OnDestroy);
            MarkDestroyed();
        }
    }

    // The engine's messages of one type, found by name (any access level, parameterless), cached per type.
    internal sealed class Messages
    {
        static readonly Dictionary<Type, Messages> s_cache = new Dictionary<Type, Messages>();
        static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> s_named = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();

        public MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy;

        public static Messages For(Type t)
        {
            Messages m;
            if (s_cache.TryGetValue(t, out m)) return m;
            m = new Messages
            {
                Awake = Find(t, "Awake"),
                OnEnable = Find(t, "OnEnable"),
                Start = Find(t, "Start"),
                FixedUpdate = Find(t, "FixedUpdate"),
                Update = Find(t, "Update"),
                LateUpdate = Find(t, "LateUpdate"),
                OnGUI = Find(t, "OnGUI"),
                OnDisable = Find(t, "OnDisable"),
                OnDestroy = Find(t, "OnDestroy"),
            };
            s_cache[t] = m;
            return m;
        }

        static bool IsEngineBase(Type t)
        {
            return t == typeof(MonoBehaviour) || t == typeof(Behaviour) || t == typeof(Component) || t == typeof(ScriptableObject) || t == typeof(Object) || t == typeof(object);
        }

        // The most derived declaration with that name and no parameters (or with one parameter when withArg).
        static MethodInfo Find(Type t, string name, int parameters = 0)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var c = t; c != null && !IsEngineBase(c); c = c.BaseType)
            {
                foreach (var mi in c.GetMethods(flags))
                    if (mi.Name == name && !mi.IsGenericMethodDefinition && mi.GetParameters().Length == parameters) return mi;
            }
            return null;
        }

        public static MethodInfo Named(Type t, string name, int parameters)
        {
            var key = new KeyValuePair<Type, string>(t, name + "/" + parameters);
            MethodInfo mi;
            if (!s_named.TryGetValue(key, out mi)) s_named[key] = mi = Find(t, name, parameters);
            return mi;
        }

        // Calls a message; an exception is logged and the engine goes on, as the engine does.
        public static object Call(object target, MethodInfo mi, object[] args = null)
        {
            if (mi == null) return null;
            try { return mi.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }

        // Sends a named message with an optional argument to every MonoBehaviour on the GameObject.
        public static bool Send(GameObject go, string name, object arg, bool enabledOnly)
        {
            bool any = false;
            foreach (var c in go.m_components.ToArray())
            {
                var mb = c as MonoBehaviour;
                if (mb == null || mb.m_destroyed || (enabledOnly && !mb.m_enableSent)) continue;
                var t = mb.GetType();
                var mi = Named(t, name, 1);
                if (mi != null && (arg == null || mi.GetParameters()[0].ParameterType.IsInstanceOfType(arg))) { Call(mb, mi, new[] { arg }); any = true; continue; }
                mi = Named(t, name, 0);
                if (mi != null) { Call(mb, mi); any = true; }
            }
            return any;
        }
    }
}
