// Part of the Unity engine stand-in: ScriptableObject and Resources (objects the start registers).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Cloner.InitSerialized(so);
            if (Messages.Find(type, "Awake") is System.Reflection.MethodInfo awake)
                EngineLoop.Guard(() => awake.Invoke(so, null));
            if (Messages.Find(type, "OnEnable") is System.Reflection.MethodInfo enable)
                EngineLoop.Guard(() => enable.Invoke(so, null));
            return so;
        }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> s_Registered = new Dictionary<string, Object>(StringComparer.Ordinal);

        /// <summary>Stand-in: the start registers the objects a Resources folder would hold, by their path.</summary>
        public static void Register(string path, Object obj) => s_Registered[path] = obj;

        public static T Load<T>(string path) where T : Object => s_Registered.TryGetValue(path, out Object o) ? o as T : null;
        public static Object Load(string path) => Load<Object>(path);

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var list = new List<T>();
            string prefix = path.TrimEnd('/') + "/";
            foreach (var kv in s_Registered)
                if ((kv.Key == path || kv.Key.StartsWith(prefix, StringComparison.Ordinal)) && kv.Value is T t)
                    list.Add(t);
            return list.ToArray();
        }

        /// <summary>
        /// Unity serves its built-in resources itself. This stub finds one only if the start
        /// registered it under "builtin/" plus the path; otherwise it gives null.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object => Load<T>("builtin/" + path);
    }
}
