/*
 * Finds types and members by name at runtime, then reads, writes and invokes them through
 * reflection. FindType searches one list of every loaded type, built on first use. FindMember and
 * GetByTypeName walk up the base-type chain and cache each answer, misses included, per type and
 * name. Get, Set and GetByTypeName build on those lookups and swallow exceptions, returning null
 * or false instead. Call and CallStatic let exceptions from Invoke through.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace FennoVio
{
    /// <summary>
    /// Thin reflection helper. The game's controller/character types are
    /// spread across asmdef assemblies, so we locate them by full name once
    /// and cache the results.
    /// </summary>
    internal static class Reflect
    {
        /// <summary>
        /// DeclaredOnly limits each lookup to members declared on that exact type, so the methods
        /// below walk BaseType themselves to reach inherited private members.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic
                                       | BindingFlags.Instance | BindingFlags.Static
                                       | BindingFlags.DeclaredOnly;

        /// <summary>
        /// The key is only the joined names, so mustDeriveFrom is not part of it: a later call with
        /// the same names but another base constraint gets the first cached type.
        /// </summary>
        private static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>();
        /// <summary>
        /// Shared by FindMember ("::" keys) and GetByTypeName ("##" keys), which keeps the two
        /// kinds of entry apart; null values are stored so a miss is not searched again.
        /// </summary>
        private static readonly Dictionary<string, MemberInfo> memberCache = new Dictionary<string, MemberInfo>();
        private static Type[] allTypes;

        private static Type[] AllTypes()
        {
            if (allTypes != null) return allTypes;

            var list = new List<Type>(40000);
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] ts;
                try
                {
                    ts = asm.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    // The exception carries the types that did load, with null entries for those
                    // that failed, hence the null filter below.
                    ts = e.Types;
                }
                catch { /* unloadable assembly */ continue; }
                if (ts != null)
                    foreach (var t in ts)
                        if (t != null) list.Add(t);
            }
            allTypes = list.ToArray();
            return allTypes;
        }

        /// <summary>Drop the cached type list so the next type lookup
        /// re-enumerates the loaded assemblies.</summary>
        public static void ResetTypeScan()
        {
            // typeCache is left alone, so names already found keep their type; names that missed
            // before were never cached and are searched again in the fresh list.
            allTypes = null;
        }

        public static Type FindType(Type mustDeriveFrom, params string[] names)
        {
            string key = string.Join("|", names);
            if (typeCache.TryGetValue(key, out var cached)) return cached;

            var all = AllTypes();
            foreach (var name in names)
            {
                // A name with a dot is compared to FullName (e.g. "Game.Player"); a bare "Player"
                // is compared to Name and can match types in several namespaces.
                bool full = name.IndexOf('.') >= 0;
                Type found = null;
                foreach (var t in all)
                {
                    if (full ? t.FullName != name : t.Name != name) continue;
                    if (mustDeriveFrom != null && !mustDeriveFrom.IsAssignableFrom(t)) continue;
                    // Prefer the type defined in the game's own assembly over
                    // base-game namesakes from other asmdefs.
                    if (found == null) { found = t; }
                    else if (t.Assembly.GetName().Name == "Assembly-CSharp") { found = t; }
                }
                // Names are tried in order and the first one with any match wins, cached under the
                // whole key; when none match nothing is cached, so every such call rescans all
                // types.
                if (found != null) { typeCache[key] = found; return found; }
            }
            return null;
        }

        public static MemberInfo FindMember(Type type, string name)
        {
            string key = type.FullName + "::" + name;
            if (memberCache.TryGetValue(key, out var cached)) return cached;

            MemberInfo m = null;
            // The loop stops at the first level that yields a field or property, so a member on a
            // derived type hides a same-named base member.
            for (var t = type; t != null && m == null; t = t.BaseType)
            {
                // The exact-case field is tried before the property; an AmbiguousMatchException
                // from either lookup is caught and treated as a miss for that step.
                try { m = t.GetField(name, Any); } catch { }
                if (m == null) { try { m = t.GetProperty(name, Any); } catch { } }

                // Case-insensitive fallback.
                if (m == null)
                {
                    try { m = t.GetField(name, Any | BindingFlags.IgnoreCase); } catch { }
                }
                if (m == null)
                {
                    try { m = t.GetProperty(name, Any | BindingFlags.IgnoreCase); } catch { }
                }
            }
            // Stored even when null, so a missing member costs one walk per type and name.
            memberCache[key] = m;
            return m;
        }

        private static object Read(MemberInfo m, object obj)
        {
            // Static fields are read with a null target, so obj may be of any type that reached
            // this member.
            if (m is FieldInfo f) return f.GetValue(f.IsStatic ? null : obj);
            // Indexed or write-only properties read as null, the same as a missing member.
            if (m is PropertyInfo p && p.CanRead && p.GetIndexParameters().Length == 0)
                return p.GetValue(obj, null);
            return null;
        }

        public static object Get(object obj, params string[] names)
        {
            if (obj == null) return null;
            var type = obj.GetType();
            // A name whose read throws falls through to the next; a read that returns null is
            // still returned and ends the search.
            for (int i = 0; i < names.Length; i++)
            {
                MemberInfo m = FindMember(type, names[i]);
                if (m == null) continue;
                try { return Read(m, obj); } catch { }
            }
            return null;
        }

        /// <summary>
        /// Find the first field/property whose *declared type name* matches
        /// typeName anywhere in the object's type hierarchy. Returns the value.
        /// </summary>
        public static object GetByTypeName(object obj, string typeName)
        {
            if (obj == null) return null;
            var type = obj.GetType();
            string key = type.FullName + "##" + typeName;
            if (!memberCache.TryGetValue(key, out var cached))
            {
                // On each level fields are checked before properties, and the first one in
                // GetFields order wins; Name is the short name, so a generic list matches
                // "List`1".
                for (var t = type; t != null && cached == null; t = t.BaseType)
                {
                    foreach (var f in t.GetFields(Any))
                        if (f.FieldType.Name == typeName) { cached = f; break; }
                    if (cached != null) break;
                    foreach (var p in t.GetProperties(Any))
                        if (p.PropertyType.Name == typeName && p.CanRead && p.GetIndexParameters().Length == 0)
                        { cached = p; break; }
                }
                memberCache[key] = cached;
            }
            if (cached == null) return null;
            try { return Read(cached, obj); } catch { return null; }
        }

        private static bool Coerce(object value, Type target, out object result)
        {
            result = value;
            // null fits only reference types; a Nullable<T> target counts as a value type and is
            // rejected.
            if (value == null) return !target.IsValueType;
            if (target.IsInstanceOfType(value)) return true;
            try
            {
                // Enum.ToObject takes integral values, e.g. 2 becomes the enum member with value
                // 2; other inputs throw and end in false.
                if (target.IsEnum) { result = Enum.ToObject(target, value); return true; }
                // Only primitive targets convert: a double 1.5 set on an int field becomes 2
                // through Convert's rounding.
                if (value is IConvertible && target.IsPrimitive)
                { result = Convert.ChangeType(value, target); return true; }
            }
            catch { }
            return false;
        }

        public static bool Set(object obj, object value, params string[] names)
        {
            if (obj == null) return false;
            foreach (var n in names)
            {
                var m = FindMember(obj.GetType(), n);
                if (m == null) continue;
                try
                {
                    object coerced;
                    if (m is FieldInfo f)
                    {
                        // A value that cannot be coerced moves on to the next name rather than
                        // failing the call.
                        if (!Coerce(value, f.FieldType, out coerced)) continue;
                        f.SetValue(f.IsStatic ? null : obj, coerced);
                        return true;
                    }
                    // A read-only property also falls through to the next name.
                    if (m is PropertyInfo p && p.CanWrite)
                    {
                        if (!Coerce(value, p.PropertyType, out coerced)) continue;
                        p.SetValue(obj, coerced, null);
                        return true;
                    }
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Matches name and parameter count only, searching the most derived type first; overloads
        /// of equal arity resolve to whichever GetMethods lists first, and nothing is cached.
        /// </summary>
        public static MethodInfo FindMethod(Type type, string name, int argc)
        {
            for (var t = type; t != null; t = t.BaseType)
                foreach (var m in t.GetMethods(Any))
                    if (m.Name == name && !m.IsGenericMethodDefinition
                        && m.GetParameters().Length == argc) return m;
            return null;
        }

        public static object Call(object obj, string name, params object[] args)
        {
            if (obj == null) return null;
            var m = FindMethod(obj.GetType(), name, args.Length);
            if (m == null) return null;
            // A null result means either no method matched or the method returned nothing.
            return m.Invoke(m.IsStatic ? null : obj, args);
        }

        public static object CallStatic(Type t, string name, params object[] args)
        {
            if (t == null) return null;
            var m = FindMethod(t, name, args.Length);
            return m == null ? null : m.Invoke(null, args);
        }

        public static IEnumerable<FieldInfo> Fields(Type type)
        {
            // Yields only instance fields, derived levels before base ones, evaluated lazily as
            // the caller enumerates.
            for (var t = type; t != null; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic
                                              | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    yield return f;
        }

        public static float ToFloat(object o, float fallback)
        {
            if (o == null) return fallback;
            // Convert.ToSingle handles numbers, bools and strings parsed with the current culture;
            // anything it rejects gives fallback.
            try { return Convert.ToSingle(o); } catch { return fallback; }
        }

        public static bool IsNamed(Type t, string name)
        {
            // Checks the type and its base classes by short name; interfaces are not examined.
            for (; t != null; t = t.BaseType)
                if (t.Name == name) return true;
            return false;
        }
    }
}
