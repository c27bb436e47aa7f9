// Part of the Unity engine stand-in: the player loop. Runs the [RuntimeInitializeOnLoadMethod] methods,
// builds the scene the start hands it, then runs frames in real time: fixed steps (FixedUpdate, physics,
// collision messages), Update, coroutines, Invoke, LateUpdate, OnGUI, end of frame, destruction.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal enum Phase { Immediate, Fixed, Update, EndOfFrame }

        static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        static readonly List<Component> s_Components = new List<Component>();
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<Object> s_DestroyQueue = new List<Object>();
        static readonly List<MonoBehaviour> s_Deferred = new List<MonoBehaviour>();
        static readonly List<Timer> s_Timers = new List<Timer>();
        static bool s_Loading, s_SortDirty;
        static int s_Quit = int.MinValue;
        static float s_FixedAccumulator;

        sealed class Timer
        {
            public float at;
            public Action action;
            public MonoBehaviour owner;
            public string method;
        }

        /// <summary>Physics step hook: the physics stand-in steps its world here each fixed step.</summary>
        internal static Action<float> PhysicsStep;
        /// <summary>IMGUI hook: called once a frame after LateUpdate.</summary>
        internal static Action OnGUIPhase;

        internal static IReadOnlyList<GameObject> GameObjects => s_GameObjects;
        internal static IReadOnlyList<Component> Components => s_Components;

        /// <summary>True once Application.Quit was called.</summary>
        public static bool Quitting => s_Quit != int.MinValue;

        // ---------------------------------------------------------------- start

        /// <summary>
        /// Runs the game: initializers before the scene, the scene, initializers after it, then real-time
        /// frames until Application.Quit. Returns the quit code.
        /// </summary>
        public static int Run(Action buildScene)
        {
            Boot(buildScene);
            var clock = Stopwatch.StartNew();
            double last = clock.Elapsed.TotalSeconds;
            while (!Quitting)
            {
                // With targetFrameRate at or below zero this loop paces itself at 60 frames a
                // second, whereas Unity treats -1 as the platform's default rate rather than a
                // fixed 60.
                int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
                double next = last + 1.0 / fps;
                double now = clock.Elapsed.TotalSeconds;
                if (now < next)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(next - now));
                    now = clock.Elapsed.TotalSeconds;
                }
                Frame((float)(now - last));
                last = now;
            }
            Application.RaiseQuitting();
            return s_Quit;
        }

        /// <summary>Runs the initializers and builds the scene, without running frames (tests pump Frame).</summary>
        public static void Boot(Action buildScene)
        {
            RunInitializers(RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad);
            s_Loading = true;
            try
            {
                buildScene?.Invoke();
            }
            finally
            {
                s_Loading = false;
            }
            foreach (MonoBehaviour mb in s_Deferred.ToArray())
                Wake(mb);
            s_Deferred.Clear();
            RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        static void RunInitializers(params RuntimeInitializeLoadType[] kinds)
        {
            var methods = new List<(RuntimeInitializeLoadType kind, MethodInfo m)>();
            foreach (Assembly a in GameAssemblies())
            {
                Type[] types;
                try { types = a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type t in types.OrderBy(t => t.FullName, StringComparer.Ordinal))
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is RuntimeInitializeOnLoadMethodAttribute attr)
                            methods.Add((attr.loadType, m));
            }
            foreach (RuntimeInitializeLoadType kind in kinds)
                foreach (var (k, m) in methods)
                    if (k == kind)
                        Guard(() => m.Invoke(null, null));
        }

        static List<Assembly> s_Assemblies;

        static IEnumerable<Assembly> GameAssemblies()
        {
            if (s_Assemblies != null)
                return s_Assemblies;
            Assembly entry = Assembly.GetEntryAssembly();
            var seen = new HashSet<string>();
            var todo = new Queue<Assembly>();
            if (entry != null) todo.Enqueue(entry);
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()) todo.Enqueue(a);
            var result = new List<Assembly>();
            while (todo.Count > 0)
            {
                Assembly a = todo.Dequeue();
                if (!seen.Add(a.FullName))
                    continue;
                bool unity = a == typeof(EngineLoop).Assembly || a.GetReferencedAssemblies().Any(r => r.Name == "UnityEngine");
                if (!unity)
                    continue;
                result.Add(a);
                foreach (AssemblyName r in a.GetReferencedAssemblies())
                {
                    try { todo.Enqueue(Assembly.Load(r)); }
                    catch (Exception) { }
                }
            }
            return s_Assemblies = result;
        }

        // ---------------------------------------------------------------- frame

        /// <summary>One frame of the player loop, <paramref name="realDelta"/> seconds after the last.</summary>
        public static void Frame(float realDelta)
        {
            Time.BeginFrame(realDelta);
            SortBehaviours();
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
                if (mb.m_Live && !mb.m_Started && !mb.m_Destroyed)
                {
                    mb.m_Started = true;
                    Guard(() => mb.CallMessage("Start"));
                }

            s_FixedAccumulator += Time.deltaTime;
            while (s_FixedAccumulator >= Time.fixedDeltaTime && !Quitting)
            {
                s_FixedAccumulator -= Time.fixedDeltaTime;
                Time.BeginFixed();
                Broadcast("FixedUpdate");
                PhysicsStep?.Invoke(Time.fixedDeltaTime);
                StepCoroutines(Phase.Fixed);
                Time.EndFixed();
            }

            Broadcast("Update");
            StepCoroutines(Phase.Update);
            RunTimers();
            Broadcast("LateUpdate");
            // Runs once per frame here, whereas Unity can call OnGUI several times a frame, once
            // for each GUI event such as layout, repaint and input.
            OnGUIPhase?.Invoke();
            StepCoroutines(Phase.EndOfFrame);
            FlushDestroy();
        }

        static void Broadcast(string message)
        {
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
            {
                if (!mb.m_Live || mb.m_Destroyed || !mb.m_Started)
                    continue;
                MethodInfo m = Messages.Find(mb.GetType(), message);
                if (m != null && m.GetParameters().Length == 0)
                    Guard(() => m.Invoke(mb, null));
            }
        }

        static void StepCoroutines(Phase phase)
        {
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
            {
                if (mb.m_Coroutines.Count == 0)
                    continue;
                foreach (Coroutine co in mb.m_Coroutines.ToArray())
                    co.Step(phase);
            }
        }

        internal static void Guard(Action a)
        {
            try
            {
                a();
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        // ---------------------------------------------------------------- timers

        internal static void Schedule(float at, Action action) => s_Timers.Add(new Timer { at = at, action = action });

        internal static void ScheduleInvoke(MonoBehaviour owner, string method, float at, Action action) =>
            s_Timers.Add(new Timer { at = at, action = action, owner = owner, method = method });

        internal static void CancelInvoke(MonoBehaviour owner, string method) =>
            s_Timers.RemoveAll(t => t.owner == (object)owner && (method == null || t.method == method));

        internal static bool IsInvoking(MonoBehaviour owner, string method) =>
            s_Timers.Any(t => t.owner == (object)owner && t.method == method);

        static void RunTimers()
        {
            foreach (Timer t in s_Timers.ToArray())
            {
                if (t.at > Time.time)
                    continue;
                s_Timers.Remove(t);
                if (t.owner is object && t.owner.m_Destroyed)
                    continue;
                Guard(t.action);
            }
        }

        // ---------------------------------------------------------------- registry and lifecycle

        internal static void Register(GameObject go) => s_GameObjects.Add(go);

        internal static void Register(Component c)
        {
            s_Components.Add(c);
            if (c is MonoBehaviour mb)
            {
                s_Behaviours.Add(mb);
                s_SortDirty = true;
            }
        }

        internal static void Unregister(GameObject go) => s_GameObjects.Remove(go);

        internal static void Unregister(Component c)
        {
            s_Components.Remove(c);
            if (c is MonoBehaviour mb)
            {
                mb.m_Coroutines.Clear();
                s_Behaviours.Remove(mb);
                CancelInvoke(mb, null);
            }
        }

        static void SortBehaviours()
        {
            if (!s_SortDirty)
                return;
            s_SortDirty = false;
            var order = new Dictionary<MonoBehaviour, int>();
            for (int i = 0; i < s_Behaviours.Count; i++)
                order[s_Behaviours[i]] = i;
            var sorted = s_Behaviours.OrderBy(ExecutionOrder).ThenBy(mb => order[mb]).ToList();
            s_Behaviours.Clear();
            s_Behaviours.AddRange(sorted);
        }

        static readonly Dictionary<Type, int> s_Order = new Dictionary<Type, int>();

        static int ExecutionOrder(MonoBehaviour mb)
        {
            Type t = mb.GetType();
            if (!s_Order.TryGetValue(t, out int o))
                s_Order[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }

        /// <summary>A component was added: Awake and OnEnable now, or when the scene is built.</summary>
        internal static void ComponentAdded(Component c)
        {
            if (!(c is MonoBehaviour mb) || !c.gameObject.activeInHierarchy)
                return;
            if (s_Loading)
                s_Deferred.Add(mb);
            else
                Wake(mb);
        }

        /// <summary>Awake (once) and OnEnable of a behaviour on an active object.</summary>
        internal static void Wake(MonoBehaviour mb)
        {
            if (mb.m_Destroyed || !mb.gameObject.activeInHierarchy)
                return;
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                Guard(() => mb.CallMessage("Awake"));
                // Awake may have deactivated the object (e.g. ClientOnly on a server).
                if (mb.m_Destroyed || !mb.gameObject.activeInHierarchy)
                    return;
            }
            if (mb.enabled && !mb.m_Live)
            {
                mb.m_Live = true;
                Guard(() => mb.CallMessage("OnEnable"));
            }
        }

        internal static void SetEnabledState(Behaviour b, bool enabled)
        {
            if (!(b is MonoBehaviour mb))
                return;
            if (enabled)
            {
                if (s_Loading) { if (!s_Deferred.Contains(mb)) s_Deferred.Add(mb); }
                else Wake(mb);
            }
            else if (mb.m_Live)
            {
                mb.m_Live = false;
                Guard(() => mb.CallMessage("OnDisable"));
            }
        }

        /// <summary>An object's activeInHierarchy changed: wake or disable the behaviours below it.</summary>
        internal static void HierarchyActiveChanged(GameObject go, bool active)
        {
            var list = new List<MonoBehaviour>();
            CollectBehaviours(go.transform, list);
            foreach (MonoBehaviour mb in list)
            {
                if (active)
                {
                    if (s_Loading) { if (!s_Deferred.Contains(mb)) s_Deferred.Add(mb); }
                    else Wake(mb);
                }
                else
                {
                    if (mb.m_Live)
                    {
                        mb.m_Live = false;
                        Guard(() => mb.CallMessage("OnDisable"));
                    }
                    mb.StopAllCoroutines();
                }
            }
        }

        static void CollectBehaviours(Transform t, List<MonoBehaviour> list)
        {
            if (!t.gameObject.activeSelf)
                return;
            foreach (Component c in t.gameObject.m_Components)
                if (c is MonoBehaviour mb && !mb.m_Destroyed)
                    list.Add(mb);
            for (int i = 0; i < t.childCount; i++)
                CollectBehaviours(t.GetChild(i), list);
        }

        internal static void QueueDestroy(Object o) => s_DestroyQueue.Add(o);

        static void FlushDestroy()
        {
            while (s_DestroyQueue.Count > 0)
            {
                Object[] batch = s_DestroyQueue.ToArray();
                s_DestroyQueue.Clear();
                foreach (Object o in batch)
                    if (!o.m_Destroyed)
                        Guard(o.DestroyNow);
            }
        }

        internal static void Quit(int code)
        {
            if (!Quitting)
                s_Quit = code;
        }

        /// <summary>Destroys every object and clears the loop's state (between tests in one process).</summary>
        public static void Reset()
        {
            foreach (GameObject go in s_GameObjects.ToArray())
                if (!go.m_Destroyed && go.transform.parent == null)
                    Guard(go.DestroyNow);
            s_DestroyQueue.Clear();
            s_Timers.Clear();
            s_Deferred.Clear();
            s_Quit = int.MinValue;
            s_FixedAccumulator = 0f;
        }
    }
}
