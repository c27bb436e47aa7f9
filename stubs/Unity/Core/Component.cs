// Part of the Unity engine stand-in: Component, Behaviour and MonoBehaviour with coroutines and Invoke.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        public bool CompareTag(string t) => m_GameObject.CompareTag(t);

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public void SendMessage(string methodName, object value, SendMessageOptions options) => m_GameObject.SendMessage(methodName, value, options);

        /// <summary>Engine hook: the component was attached to its object (AddComponent or a clone).</summary>
        internal virtual void OnAttached() { }
        /// <summary>Engine hook: the component is being destroyed.</summary>
        internal virtual void OnDetached() { }

        internal override void DestroyNow()
        {
            // Unity refuses to destroy a Transform component and logs an error; in this stub,
            // destroying a Transform destroys its whole GameObject.
            if (this is Transform)
            {
                m_GameObject.DestroyNow();
                return;
            }
            DestroyComponent(true);
        }

        internal void DestroyComponent(bool single)
        {
            if (m_Destroyed)
                return;
            if (single && this is Behaviour b && b.enabled && m_GameObject.activeInHierarchy)
                EngineLoop.SetEnabledState(b, false);
            if (this is MonoBehaviour mb && mb.m_Awoken)
                mb.CallMessage("OnDestroy");
            OnDetached();
            m_Destroyed = true;
            if (single)
                m_GameObject.m_Components.Remove(this);
            EngineLoop.Unregister(this);
        }
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value)
                    return;
                m_Enabled = value;
                if (m_GameObject != null && m_GameObject.activeInHierarchy && !m_Destroyed)
                    EngineLoop.SetEnabledState(this, value);
            }
        }

        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken, m_Started, m_Live;
        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
                throw new ArgumentNullException(nameof(routine));
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            m_Coroutines.Add(co);
            co.Step(EngineLoop.Phase.Immediate);
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
                routine.Stop();
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine co in m_Coroutines.ToArray())
                if (co.Root == routine)
                    co.Stop();
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in m_Coroutines.ToArray())
                co.Stop();
        }

        public void Invoke(string methodName, float time)
        {
            MethodInfo m = Messages.Find(GetType(), methodName);
            if (m == null)
            {
                Debug.LogError($"Trying to Invoke method: {GetType().Name}.{methodName} couldn't be called.");
                return;
            }
            EngineLoop.ScheduleInvoke(this, methodName, Time.time + time, () => { if (!m_Destroyed) m.Invoke(this, null); });
        }

        public void CancelInvoke() => EngineLoop.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => EngineLoop.CancelInvoke(this, methodName);
        public bool IsInvoking(string methodName) => EngineLoop.IsInvoking(this, methodName);

        public static void print(object message) => Debug.Log(message);

        internal bool CallMessage(string method)
        {
            MethodInfo m = Messages.Find(GetType(), method);
            if (m == null)
                return false;
            object r = m.Invoke(this, null);
            // Only the enumerator that Start returns is run as a coroutine. Unity also runs the
            // enumerator returned by messages such as OnCollisionEnter.
            if (r is IEnumerator e && method == "Start")
                StartCoroutine(e);
            return true;
        }

        internal bool InvokeMessage(string method, object arg)
        {
            MethodInfo m = Messages.Find(GetType(), method);
            if (m == null)
                return false;
            ParameterInfo[] ps = m.GetParameters();
            m.Invoke(this, ps.Length == 0 ? null : new[] { arg });
            return true;
        }
    }

    /// <summary>Finds the Unity message methods (Awake, Update, OnCollisionEnter…) a script declares.</summary>
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> s_Cache = new Dictionary<(Type, string), MethodInfo>();

        public static MethodInfo Find(Type type, string name)
        {
            if (s_Cache.TryGetValue((type, name), out MethodInfo m))
                return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo c in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (c.Name == name && c.GetParameters().Length <= 1 && !c.IsGenericMethod)
                    {
                        m = c;
                        break;
                    }
                }
                if (m != null)
                    break;
            }
            s_Cache[(type, name)] = m;
            return m;
        }
    }
}
