// Stands in for UnityEngine.Object: names, "destroyed equals null", Instantiate, Destroy, FindObjectsOfType.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        internal readonly int id = System.Threading.Interlocked.Increment(ref nextId);
        internal bool destroyed;
        string objectName = "";

        public virtual string name { get { return objectName; } set { objectName = value; } }

        public override string ToString() { return name + " (" + GetType().Name + ")"; }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && destroyed; }
        public override int GetHashCode() { return id; }

        public static bool operator ==(Object a, Object b)
        {
            if (a is null || a.destroyed) return b is null || b.destroyed;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return o != null; }

        public static void Destroy(Object obj) { EngineLoop.Destroy(obj); }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return EngineLoop.Live().OfType<T>().ToArray();
        }

        public static Object Instantiate(Object original) { return Instantiate<Object>(original); }

        public static T Instantiate<T>(T original) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            if (original is GameObject go) return (T)(Object)Clone(go, map);
            if (original is Component c && Clone(c.gameObject, map) != null) return (T)map[c];
            // A copy that is neither a GameObject nor a Component gets only the name here; Unity
            // copies its serialized fields as well.
            var copy = (T)Activator.CreateInstance(original.GetType());
            copy.name = original.name + "(Clone)";
            return copy;
        }

        // Clones the tree: objects and components first, then fields (references inside the tree remapped), then Awake.
        static GameObject Clone(GameObject original, Dictionary<Object, Object> map)
        {
            EngineLoop.building++;
            GameObject root;
            try
            {
                root = CloneTree(original, null, map);
                root.name = original.name + "(Clone)";
                foreach (var pair in map)
                {
                    if (pair.Key is Component src && !(src is Transform))
                        CopyFields(src, pair.Value, map);
                }
            }
            finally { EngineLoop.building--; }
            EngineLoop.Activated(root);
            return root;
        }

        static GameObject CloneTree(GameObject original, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(original.name);
            go.activeSelf = original.activeSelf;
            map[original] = go;
            var from = original.rectTransform;
            var to = go.rectTransform;
            to.CopyFrom(from);
            if (parent != null) to.SetParent(parent, false);
            map[from] = to;
            foreach (var c in original.GetComponents<Component>())
            {
                if (c is Transform) continue;
                var copy = go.AddComponent(c.GetType());
                if (c is Behaviour b) ((Behaviour)copy).enabled = b.enabled;
                map[c] = copy;
            }
            foreach (Transform child in original.transform)
                CloneTree(child.gameObject, to, map);
            return go;
        }

        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            for (var t = src.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)) || !(f.IsPublic || f.IsDefined(typeof(SerializeField)))) continue;
                    if (!Copyable(f.FieldType)) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), map, 0));
                }
            }
        }

        static bool Copyable(Type t)
        {
            // Any struct counts as copyable here, where Unity serializes only its own value types
            // and structs marked Serializable.
            return t.IsPrimitive || t.IsEnum || t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
                || typeof(Events.UnityEventBase).IsAssignableFrom(t) || t.IsArray && Copyable(t.GetElementType())
                || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Copyable(t.GetGenericArguments()[0])
                || PlainSerializable(t);
        }

        // A [Serializable] class of the project's own (copied field by field, as Unity does).
        static bool PlainSerializable(Type t)
        {
            return t.IsClass && t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly != typeof(object).Assembly
                && !typeof(Delegate).IsAssignableFrom(t) && !typeof(IEnumerable).IsAssignableFrom(t);
        }

        static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                // A null field stays null here; Unity's serializer does not keep null in a plain
                // Serializable class field and gives a fresh instance instead.
                case null: return null;
                case string _: return value;
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                // The event copy is empty here; Unity also copies listeners added in the
                // Inspector.
                case Events.UnityEventBase e: return Activator.CreateInstance(e.GetType());
                case Array a:
                    var array = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) array.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                    return array;
                case IList l:
                    var list = (IList)Activator.CreateInstance(l.GetType());
                    foreach (var item in l) list.Add(CopyValue(item, map, depth + 1));
                    return list;
            }
            var type = value.GetType();
            if (!PlainSerializable(type) || depth > 7) return value;
            var copy = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(type, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            CopyFields(value, copy, map);
            return copy;
        }
    }
}
