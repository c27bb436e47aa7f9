// Part of the Unity engine stand-in: Instantiate's deep clone and the serializer's field defaults.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloner
    {
        static readonly Assembly s_Engine = typeof(Object).Assembly;

        /// <summary>Whether Unity would serialize (and so copy) this field.</summary>
        internal static bool Serialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsNotSerialized)
                return false;
            if (f.DeclaringType.Assembly == s_Engine)
                return f.DeclaringType != typeof(Object) && f.DeclaringType != typeof(Component) && f.DeclaringType != typeof(MonoBehaviour);
            if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null)
                return false;
            return SerializableType(f.FieldType);
        }

        internal static bool SerializableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t))
                return true;
            if (t.IsArray)
                return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && SerializableType(t.GetElementType());
            // Unity serializes no collection whose element is itself a list or array, but this
            // check accepts List<List<T>> and List<T[]>, and the array check above accepts
            // List<T>[].
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
                return SerializableType(t.GetGenericArguments()[0]);
            if (t.Assembly == s_Engine && (t.IsValueType || t.IsSerializable))
                return true;
            return t.IsSerializable && !t.IsGenericType && !typeof(Delegate).IsAssignableFrom(t);
        }

        static IEnumerable<FieldInfo> Fields(Type t)
        {
            for (; t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return f;
        }

        /// <summary>As the serializer does for a new component or asset: empty arrays and lists, [Serializable] class instances.</summary>
        internal static void InitSerialized(object o)
        {
            if (o.GetType().Assembly == s_Engine)
                return;
            foreach (FieldInfo f in Fields(o.GetType()))
            {
                if (!Serialized(f) || f.GetValue(o) != null)
                    continue;
                Type t = f.FieldType;
                if (t.IsArray)
                    f.SetValue(o, Array.CreateInstance(t.GetElementType(), 0));
                else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
                    f.SetValue(o, Activator.CreateInstance(t));
                else if (t.IsClass && t != typeof(string) && !typeof(Object).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null)
                {
                    object inner = Activator.CreateInstance(t);
                    InitSerialized(inner);
                    f.SetValue(o, inner);
                }
            }
        }

        internal static Object CloneAsset(Object src)
        {
            var copy = (Object)Activator.CreateInstance(src.GetType(), true);
            CopyFields(src, copy, new Dictionary<object, object>());
            copy.name = src.name + "(Clone)";
            return copy;
        }

        internal static GameObject CloneHierarchy(GameObject src, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            var map = new Dictionary<object, object>();
            var pairs = new List<(Component from, Component to)>();
            GameObject root = CloneObject(src, map, pairs);
            root.name = src.name + "(Clone)";
            foreach (var (from, to) in pairs)
                CopyFields(from, to, map);

            Transform rt = root.transform, st = src.transform;
            rt.localPosition = st.localPosition;
            rt.localRotation = st.localRotation;
            rt.localScale = st.localScale;
            if (parent != null)
                rt.SetParentRaw(parent);
            if (position.HasValue)
            {
                rt.position = position.Value;
                rt.rotation = rotation.Value;
            }
            else if (worldPositionStays)
            {
                rt.position = st.position;
                rt.rotation = st.rotation;
            }
            if (root.activeInHierarchy)
                EngineLoop.HierarchyActiveChanged(root, true);
            return root;
        }

        static GameObject CloneObject(GameObject src, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name);
            go.layer = src.layer;
            go.tag = src.tag;
            if (!src.activeSelf)
                go.SetActive(false);
            map[src] = go;
            map[src.transform] = go.transform;
            foreach (Component c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed)
                    continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (var (from, to) in pairs.ToArray())
                if (from.gameObject == src)
                    go.Attach(to);
            Transform st = src.transform;
            for (int i = 0; i < st.childCount; i++)
            {
                Transform child = st.GetChild(i);
                GameObject cc = CloneObject(child.gameObject, map, pairs);
                cc.transform.localPosition = child.localPosition;
                cc.transform.localRotation = child.localRotation;
                cc.transform.localScale = child.localScale;
                cc.transform.SetParentRaw(go.transform);
            }
            return go;
        }

        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            bool engine = from.GetType().Assembly == s_Engine;
            foreach (FieldInfo f in Fields(from.GetType()))
            {
                if (!Serialized(f))
                    continue;
                object v = f.GetValue(from);
                f.SetValue(to, engine && f.DeclaringType.Assembly == s_Engine ? Remap(v, map) : CopyValue(v, f.FieldType, map));
            }
            if (from is Behaviour fb && to is Behaviour tb)
                tb.enabled = fb.enabled;
        }

        static object Remap(object v, Dictionary<object, object> map)
        {
            if (v is Object o && map.TryGetValue(o, out object m))
                return m;
            if (v is Array a && !(a.GetType().GetElementType().IsValueType))
            {
                var copy = (Array)a.Clone();
                for (int i = 0; i < copy.Length; i++)
                    copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            return v;
        }

        static object CopyValue(object v, Type declared, Dictionary<object, object> map)
        {
            if (v == null)
                return null;
            Type t = v.GetType();
            if (v is Object o)
                return map.TryGetValue(o, out object m) ? m : o;
            if (t.IsPrimitive || t.IsEnum || v is string || (t.Assembly == s_Engine && t.IsValueType))
                return v;
            if (v is Array a)
            {
                Array copy = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++)
                    copy.SetValue(CopyValue(a.GetValue(i), t.GetElementType(), map), i);
                return copy;
            }
            if (v is IList list && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(t);
                foreach (object item in list)
                    copy.Add(CopyValue(item, t.GetGenericArguments()[0], map));
                return copy;
            }
            object clone = t.IsValueType ? v : Activator.CreateInstance(t, true);
            if (t.IsValueType)
            {
                object boxed = v;
                foreach (FieldInfo f in Fields(t))
                    if (!f.IsStatic && !f.FieldType.IsPrimitive && !f.FieldType.IsEnum)
                        f.SetValue(boxed, CopyValue(f.GetValue(v), f.FieldType, map));
                return boxed;
            }
            foreach (FieldInfo f in Fields(t))
                if (Serialized(f))
                    f.SetValue(clone, CopyValue(f.GetValue(v), f.FieldType, map));
            return clone;
        }
    }
}
