// Part of the Unity engine stand-in: UnityEngine.Object with Unity's null semantics, Instantiate,
// Destroy and the object queries.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        static int s_NextId;
        readonly int m_InstanceId = ++s_NextId;
        string m_Name = "";
        internal bool m_Destroyed;
        internal bool m_DestroyQueued;

        // A component's name is its object's, as in Unity.
        public string name
        {
            get => this is Component c && !ReferenceEquals(c.m_GameObject, null) ? c.m_GameObject.name : m_Name;
            set
            {
                if (this is Component c && !ReferenceEquals(c.m_GameObject, null)) c.m_GameObject.name = value;
                else m_Name = value ?? "";
            }
        }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_InstanceId;
        public override string ToString() => IsNull(this) ? "null" : $"{name} ({GetType().FullName})";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => m_InstanceId;

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (IsNull(a) && IsNull(b));
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        // ---- Destroy

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj) || obj.m_DestroyQueued)
                return;
            if (t > 0f)
            {
                EngineLoop.Schedule(Time.time + t, () => Destroy(obj));
                return;
            }
            obj.m_DestroyQueued = true;
            EngineLoop.QueueDestroy(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj))
                return;
            obj.DestroyNow();
        }

        internal virtual void DestroyNow() { m_Destroyed = true; }

        /// <summary>
        /// Does nothing in this stub, so the target is neither moved nor marked to survive a scene
        /// load; Unity moves a root GameObject, or the GameObject of a component, into a scene that
        /// outlives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        // ---- Instantiate

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, false, position, rotation);
        public static Object Instantiate(Object original) => Clone(original, null, false, null, null);

        static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (IsNull(original))
                throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject so)
                return Cloner.CloneAsset(so);
            if (!(original is GameObject) && !(original is Component))
                return Cloner.CloneAsset(original);
            GameObject srcGo = original is Component c ? c.gameObject : (GameObject)original;
            GameObject go = Cloner.CloneHierarchy(srcGo, parent, worldPositionStays, position, rotation);
            if (original is Component comp)
                return go.GetComponentAtIndexOf(srcGo, comp);
            return go;
        }

        // ---- Queries

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        /// <summary>
        /// The sortMode argument is never read in this stub, so results always come in the order
        /// EngineLoop lists its GameObjects or Components, even for FindObjectsSortMode.InstanceID,
        /// which in Unity sorts the results by instance ID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var list = new List<T>();
            bool inactive = findObjectsInactive == FindObjectsInactive.Include;
            if (typeof(GameObject).IsAssignableFrom(typeof(T)))
            {
                foreach (GameObject go in EngineLoop.GameObjects)
                    if (!go.m_Destroyed && (inactive || go.activeInHierarchy))
                        list.Add((T)(Object)go);
                return list.ToArray();
            }
            foreach (Component c in EngineLoop.Components)
            {
                if (c.m_Destroyed || !(c is T t))
                    continue;
                if (!inactive && !c.gameObject.activeInHierarchy)
                    continue;
                list.Add(t);
            }
            return list.ToArray();
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            T[] all = FindObjectsByType<T>(FindObjectsSortMode.None);
            return all.Length > 0 ? all[0] : null;
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            T[] all = FindObjectsByType<T>(findObjectsInactive, FindObjectsSortMode.None);
            return all.Length > 0 ? all[0] : null;
        }
    }
}
