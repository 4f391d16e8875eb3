// Stand-in for the Unity engine: the deep copy behind Object.Instantiate.
// A GameObject is copied with its whole hierarchy and its components' fields; references to objects inside the
// copied hierarchy point at the copies, other engine objects are shared. Arrays, List<T> and [Serializable]
// classes are copied by value. Fields declared in engine types are all copied (their Dictionary/HashSet too);
// fields of the mod's and the game's types follow the serializer: [NonSerialized], readonly and fields of other
// reference types keep the value the new instance was constructed with.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine
{
    internal static class Cloner
    {
        sealed class RefComparer : IEqualityComparer<object>
        {
            public static readonly RefComparer Instance = new RefComparer();
            public new bool Equals(object a, object b) { return ReferenceEquals(a, b); }
            public int GetHashCode(object o) { return RuntimeHelpers.GetHashCode(o); }
        }

        sealed class Ctx
        {
            public readonly Dictionary<object, object> map = new Dictionary<object, object>(RefComparer.Instance);
            public readonly List<KeyValuePair<Component, Component>> comps = new List<KeyValuePair<Component, Component>>();
        }

        static readonly object Keep = new object();
        static readonly Assembly s_engine = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        public static Object Clone(Object original, Object.PlaceAt? at)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var go = original as GameObject;
            var comp = original as Component;
            if (go != null || comp != null)
            {
                var ctx = new Ctx();
                var src = go ?? comp.gameObject;
                var clone = CloneHierarchy(src, at, ctx);
                return go != null ? (Object)clone : (Object)ctx.map[comp];
            }
            var copy = NewBlank(original.GetType());
            var octx = new Ctx();
            octx.map[original] = copy;
            CopyFields(original, copy, original.GetType(), octx);
            copy.m_name = original.m_name + "(Clone)";
            var so = copy as ScriptableObject;
            if (so != null) so.Wake();
            return copy;
        }

        static Object NewBlank(Type t)
        {
            var ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (ctor != null) return (Object)ctor.Invoke(null);
            // No parameterless constructor: an uninitialized instance, registered by hand.
            var o = (Object)FormatterServices.GetUninitializedObject(t);
            var fresh = new Object();
            o.m_instanceId = fresh.m_instanceId;
            Object.s_live[o.m_instanceId] = o;
            o.m_name = "";
            return o;
        }

        static GameObject CloneHierarchy(GameObject src, Object.PlaceAt? at, Ctx ctx)
        {
            var root = CloneStructure(src, ctx);
            root.m_name = src.m_name + "(Clone)";
            foreach (var pair in ctx.comps) CopyComponent(pair.Key, pair.Value, ctx);

            // The copy is a root object, at the given place or where the original is in the world.
            var rt = root.m_transform;
            rt.position = at.HasValue ? at.Value.position : src.m_transform.position;
            rt.rotation = at.HasValue ? at.Value.rotation : src.m_transform.rotation;
            root.UpdateActive();
            return root;
        }

        static GameObject CloneStructure(GameObject src, Ctx ctx)
        {
            var go = new GameObject(src.m_name, false);
            go.m_activeSelf = src.m_activeSelf;
            go.layer = src.layer;
            go.tag = src.tag;
            go.isStatic = src.isStatic;
            ctx.map[src] = go;
            foreach (var c in src.m_components)
            {
                if (c.m_destroyed) continue;
                if (c is Transform)
                {
                    var t = (Transform)c;
                    go.m_transform.SetLocalRaw(t.localPosition, t.localRotation, t.localScale);
                    ctx.map[c] = go.m_transform;
                    continue;
                }
                var nc = Component.Create(c.GetType(), go);
                go.m_components.Add(nc);
                ctx.map[c] = nc;
                ctx.comps.Add(new KeyValuePair<Component, Component>(c, nc));
            }
            foreach (var k in src.m_transform.m_children)
            {
                if (k.m_destroyed) continue;
                var kc = CloneStructure(k.m_gameObject, ctx);
                kc.m_transform.m_parent = go.m_transform;
                go.m_transform.m_children.Add(kc.m_transform);
                kc.m_transform.MarkDirty();
            }
            return go;
        }

        static void CopyComponent(Component src, Component dst, Ctx ctx)
        {
            var b = src as Behaviour;
            if (b != null) ((Behaviour)dst).m_enabled = b.m_enabled;
            CopyFields(src, dst, src.GetType(), ctx);
        }

        static bool IsBase(Type t)
        {
            return t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)
                || t == typeof(ScriptableObject) || t == typeof(Transform) || t == typeof(object);
        }

        static FieldInfo[] FieldsOf(Type t)
        {
            FieldInfo[] f;
            if (s_fields.TryGetValue(t, out f)) return f;
            var list = new List<FieldInfo>();
            for (var c = t; c != null && !IsBase(c); c = c.BaseType)
                foreach (var fi in c.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    list.Add(fi);
            s_fields[t] = f = list.ToArray();
            return f;
        }

        static void CopyFields(object src, object dst, Type t, Ctx ctx)
        {
            foreach (var fi in FieldsOf(t))
            {
                bool engine = fi.DeclaringType.Assembly == s_engine;
                // Private fields of the mod's and the game's types are copied here too. Unity's
                // serializer copies only public fields and those marked [SerializeField], so other
                // private fields keep their constructed value there.
                if (!engine && (fi.IsInitOnly || fi.IsNotSerialized)) continue;
                var v = CopyValue(fi.GetValue(src), engine, ctx);
                if (!ReferenceEquals(v, Keep)) fi.SetValue(dst, v);
            }
        }

        static bool IsSystemType(Type t)
        {
            var ns = t.Namespace ?? "";
            return t.Assembly == typeof(object).Assembly || ns == "System" || ns.StartsWith("System.", StringComparison.Ordinal);
        }

        static bool IsSerializableClass(Type t)
        {
            return t.IsSerializable && !typeof(Delegate).IsAssignableFrom(t) && !IsSystemType(t);
        }

        static object CopyValue(object v, bool engine, Ctx ctx)
        {
            // A null stays null here. For a null field of a [Serializable] class, Unity's
            // serializer creates a new default instance in the copy.
            if (v == null) return null;
            var o = v as Object;
            if (!ReferenceEquals(o, null))
            {
                object mapped;
                return ctx.map.TryGetValue(o, out mapped) ? mapped : o;
            }
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || t.IsPointer) return v;
            if (t.IsValueType)
            {
                // A struct of the mod's own that lacks [Serializable] is copied whole here.
                // Unity's serializer skips such a field, so it keeps its constructed value.
                if (!IsSerializableClass(t) || FieldsOf(t).Length == 0) return v;
                object boxed = RuntimeHelpers.GetObjectValue(v);
                var copy = FormatterServices.GetUninitializedObject(t);
                foreach (var fi in FieldsOf(t))
                {
                    var fv = CopyValue(fi.GetValue(boxed), engine, ctx);
                    fi.SetValue(copy, ReferenceEquals(fv, Keep) ? fi.GetValue(boxed) : fv);
                }
                return copy;
            }
            object done;
            // Here the map keeps shared references shared in the copy. Unity writes [Serializable]
            // class instances of the mod's types inline, so two fields pointing at one object end
            // up with two separate copies there.
            if (ctx.map.TryGetValue(v, out done)) return done;
            var arr = v as Array;
            if (arr != null)
            {
                // Arrays of more than one dimension are copied shallowly here. Unity does not
                // serialize them, so in a mod's type such a field keeps its constructed value
                // after Instantiate.
                if (arr.Rank != 1) { var c2 = arr.Clone(); ctx.map[v] = c2; return c2; }
                var na = Array.CreateInstance(t.GetElementType(), arr.Length);
                ctx.map[v] = na;
                for (int i = 0; i < arr.Length; i++)
                {
                    var ev = CopyValue(arr.GetValue(i), engine, ctx);
                    na.SetValue(ReferenceEquals(ev, Keep) ? arr.GetValue(i) : ev, i);
                }
                return na;
            }
            if (t.IsGenericType)
            {
                var def = t.GetGenericTypeDefinition();
                if (def == typeof(List<>))
                {
                    var src = (IList)v;
                    var nl = (IList)Activator.CreateInstance(t, src.Count);
                    ctx.map[v] = nl;
                    foreach (var e in src)
                    {
                        var ev = CopyValue(e, engine, ctx);
                        nl.Add(ReferenceEquals(ev, Keep) ? e : ev);
                    }
                    return nl;
                }
                if (engine && def == typeof(Dictionary<,>))
                {
                    var src = (IDictionary)v;
                    var nd = (IDictionary)Activator.CreateInstance(t);
                    ctx.map[v] = nd;
                    foreach (DictionaryEntry e in src)
                    {
                        var ev = CopyValue(e.Value, engine, ctx);
                        nd[e.Key] = ReferenceEquals(ev, Keep) ? e.Value : ev;
                    }
                    return nd;
                }
                if (engine && def == typeof(HashSet<>))
                {
                    var ns = Activator.CreateInstance(t, v);
                    ctx.map[v] = ns;
                    return ns;
                }
            }
            if (IsSerializableClass(t))
            {
                object copy;
                var ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                copy = ctor != null ? ctor.Invoke(null) : FormatterServices.GetUninitializedObject(t);
                ctx.map[v] = copy;
                CopyFields(v, copy, t, ctx);
                return copy;
            }
            return engine ? v : Keep;
        }
    }
}
