// Stand-in for UnityEngine's Object.Instantiate copying (engine not available here): memberwise copy of a whole
// hierarchy, references into the copied hierarchy pointed at the copies (also inside arrays, Lists, structs and
// [Serializable] plain classes, which are copied like Unity's serializer does; Lists, arrays, Dictionaries and
// HashSets are copied too, so copies never share a collection).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        sealed class RefEq : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }
        const BindingFlags F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly MethodInfo s_memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly Dictionary<Type, bool> s_needs = new Dictionary<Type, bool>();
        static readonly HashSet<Type> s_engine = new HashSet<Type>
        { typeof(Object), typeof(GameObject), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(ScriptableObject) };

        internal static Object Instantiate(Object original, Transform parent, bool worldSpace, Vector3? pos, Quaternion? rot)
        {
            if (Object.IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(new RefEq());
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                Object o = original.CloneShallow();
                o.name = original.name + "(Clone)";
                map[original] = o;
                RemapFields(o, map);
                return o;
            }
            Vector3 wp = src.m_transform.position; Quaternion wr = src.m_transform.rotation;
            var clones = new List<GameObject>();
            GameObject root = CloneGo(src, map, clones);
            root.name = src.name + "(Clone)";
            foreach (object o in new List<object>(map.Values)) if (o is Object) RemapFields(o, map);
            Transform rt = root.m_transform;
            if (parent != null) { rt.m_parent = parent; parent.m_children.Add(rt); }
            if (pos.HasValue) { rt.position = pos.Value; rt.rotation = rot ?? Quaternion.identity; }
            else if (parent == null || worldSpace) { rt.position = wp; rt.rotation = wr; }
            foreach (GameObject g in clones)
                foreach (Component c in g.m_components.ToArray()) Engine.Refresh(c);
            return original is GameObject ? root : (Object)map[original];
        }

        static GameObject CloneGo(GameObject g, Dictionary<object, object> map, List<GameObject> clones)
        {
            var ng = (GameObject)g.CloneShallow();
            ng.m_dontDestroyOnLoad = false;
            map[g] = ng;
            clones.Add(ng);
            ng.m_components = new List<Component>();
            foreach (Component c in g.m_components)
            {
                if (c.m_destroyed) continue;
                // Every field is copied here, including private non-serialized ones, and
                // RemapFields then also copies or remaps Dictionary, HashSet, interface and object
                // fields. Unity's Instantiate copies only the fields its serializer handles, so on
                // a Unity clone the other fields keep the values the constructor gave them.
                var nc = (Component)c.CloneShallow();
                nc.m_go = ng;
                nc.m_awoken = nc.m_enabledCalled = nc.m_started = false;
                ng.m_components.Add(nc);
                Engine.s_components.Add(nc);
                map[c] = nc;
            }
            var nt = (Transform)map[g.m_transform];
            ng.m_transform = nt;
            nt.m_parent = null;
            nt.m_children = new List<Transform>();
            foreach (Transform ch in g.m_transform.m_children)
            {
                GameObject cg = CloneGo(ch.m_go, map, clones);
                cg.m_transform.m_parent = nt;
                nt.m_children.Add(cg.m_transform);
            }
            return ng;
        }

        static bool Plain(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsPointer || typeof(Delegate).IsAssignableFrom(t);
        static bool SystemType(Type t) => t.Assembly == typeof(object).Assembly || (t.Namespace ?? "").StartsWith("System");
        static bool Ser(Type t) => (t.Attributes & TypeAttributes.Serializable) != 0;
        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        static bool IsSetOrMap(Type t)
            => t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(Dictionary<,>) || t.GetGenericTypeDefinition() == typeof(HashSet<>));

        // Whether values of this type can hold Object references or need their own copy.
        static bool Needs(Type t)
        {
            if (s_needs.TryGetValue(t, out bool r)) return r;
            s_needs[t] = false; // recursion guard
            if (Plain(t)) r = false;
            else if (typeof(Object).IsAssignableFrom(t) || t == typeof(object) || t.IsInterface || t.IsArray || IsList(t) || IsSetOrMap(t)) r = true;
            else if (t.IsValueType)
            {
                for (Type b = t; b != null && !r; b = b.BaseType)
                    foreach (FieldInfo f in b.GetFields(F)) if (Needs(f.FieldType)) { r = true; break; }
            }
            else r = Ser(t) && !SystemType(t) || t.IsAbstract && !SystemType(t);
            return s_needs[t] = r;
        }

        static void RemapFields(object target, Dictionary<object, object> map)
        {
            for (Type t = target.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                if (s_engine.Contains(t)) continue;
                foreach (FieldInfo f in t.GetFields(F))
                {
                    if (f.IsLiteral || !Needs(f.FieldType)) continue;
                    object v = f.GetValue(target);
                    object nv = Remap(v, map);
                    if (!ReferenceEquals(v, nv) || (v != null && v.GetType().IsValueType)) f.SetValue(target, nv);
                }
            }
        }

        static object Remap(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            Type t = v.GetType();
            if (v is Object o) return map.TryGetValue(o, out object m) ? m : o;
            if (Plain(t)) return v;
            if (t.IsValueType) { if (Needs(t)) RemapFields(v, map); return v; }
            if (map.TryGetValue(v, out object done)) return done;
            if (v is Array a)
            {
                // A multidimensional array stays shared between the original and the clone here.
                // Unity's serializer does not copy such arrays, so a Unity clone never gets the
                // original's array.
                if (a.Rank != 1) return v;
                var copy = (Array)a.Clone();
                map[v] = copy;
                if (Needs(t.GetElementType()))
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            if (IsList(t))
            {
                var copy = (IList)Activator.CreateInstance(t, v);
                map[v] = copy;
                if (Needs(t.GetGenericArguments()[0]))
                    for (int i = 0; i < copy.Count; i++) copy[i] = Remap(copy[i], map);
                return copy;
            }
            if (IsSetOrMap(t))
            {
                // a fresh collection per copy (Unity would not share one between instances), entries remapped
                object copy = Activator.CreateInstance(t, t.GetProperty("Comparer").GetValue(v));
                map[v] = copy;
                if (v is IDictionary d)
                {
                    var nd = (IDictionary)copy;
                    foreach (DictionaryEntry e in d) nd[Remap(e.Key, map)] = Remap(e.Value, map);
                }
                else
                {
                    MethodInfo add = t.GetMethod("Add");
                    foreach (object e in (IEnumerable)v) add.Invoke(copy, new[] { Remap(e, map) });
                }
                return copy;
            }
            if (Ser(t) && !SystemType(t))
            {
                object copy = s_memberwise.Invoke(v, null);
                map[v] = copy;
                RemapFields(copy, map);
                return copy;
            }
            return v;
        }
    }
}
