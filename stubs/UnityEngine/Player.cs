// Stand-in for the Unity player loop, written from how this project's code expects Unity to run it:
// [RuntimeInitializeOnLoadMethod] phases, scene loading (OnAfterDeserialize before Awake), the
// lifecycle by reflection in DefaultExecutionOrder order, coroutines, a main-thread
// SynchronizationContext, end-of-frame destroys, Instantiate as a deep copy, and quitting.
// Player is the host's API; Engine is the machinery the UnityEngine types call.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine.StandIn
{
    /// <summary>The host's side: what Unity does before and while a scene runs.</summary>
    public static class Player
    {
        static readonly RuntimeInitializeLoadType[] BeforeScene =
        {
            RuntimeInitializeLoadType.SubsystemRegistration,
            RuntimeInitializeLoadType.AfterAssembliesLoaded,
            RuntimeInitializeLoadType.BeforeSplashScreen,
            RuntimeInitializeLoadType.BeforeSceneLoad,
        };

        /// <summary>The folder Resources.Load reads; by default Resources beside the running assembly.</summary>
        public static string ResourcesPath
        {
            get { return Resources.root; }
            set { Resources.root = value; Resources.cache.Clear(); }
        }

        /// <summary>
        /// Calls the static [RuntimeInitializeOnLoadMethod] methods of the assemblies that are marked
        /// for this load type.
        /// </summary>
        public static void RunInitializeMethods(RuntimeInitializeLoadType loadType, params Assembly[] assemblies)
        {
            Engine.InstallContext();
            // Only the assemblies passed in are scanned for [RuntimeInitializeOnLoadMethod]
            // methods. Unity finds these methods in every loaded assembly without being told which
            // ones to search.
            foreach (var assembly in assemblies)
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types)
                {
                    foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (a == null || a.loadType != loadType || m.GetParameters().Length != 0 || m.ContainsGenericParameters)
                            continue;
                        Engine.Invoke(m, null);
                    }
                }
            }
        }

        /// <summary>
        /// Unity's start: the initialize methods of SubsystemRegistration, AfterAssembliesLoaded,
        /// BeforeSplashScreen and BeforeSceneLoad, then the scene (buildScene runs inside
        /// BeginScene/EndScene), then AfterSceneLoad. Start runs with the first Frame.
        /// </summary>
        public static void Boot(Action buildScene, params Assembly[] assemblies)
        {
            foreach (var phase in BeforeScene)
                RunInitializeMethods(phase, assemblies);
            BeginScene();
            try { buildScene?.Invoke(); }
            finally { EndScene(); }
            RunInitializeMethods(RuntimeInitializeLoadType.AfterSceneLoad, assemblies);
        }

        /// <summary>
        /// Starts a scene load: GameObjects and components made until EndScene get no Awake/OnEnable,
        /// so the host can set their serialized fields as a scene file would.
        /// </summary>
        public static void BeginScene()
        {
            Engine.InstallContext();
            Engine.loading++;
        }

        /// <summary>
        /// Ends the scene load: OnAfterDeserialize on every ISerializationCallbackReceiver component
        /// made during the load, then Awake and OnEnable in execution order. Start follows with the
        /// next Frame.
        /// </summary>
        public static void EndScene()
        {
            if (Engine.loading > 0) Engine.loading--;
            if (Engine.loading > 0) return;
            foreach (var c in Engine.AllComponents())
                Engine.Deserialize(c);
            Engine.ReconcileAll();
        }

        /// <summary>
        /// One frame: Time advances by deltaTime, work posted to the main-thread
        /// SynchronizationContext runs, then Start (first frame of a component), Update, coroutines,
        /// LateUpdate, and the destroys asked for during the frame.
        /// </summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Engine.InstallContext();
            Time.Advance(deltaTime);
            Engine.context.Pump();
            Engine.RunStarts();
            // Only Update, coroutines and LateUpdate run after Start here. A Unity frame also
            // calls FixedUpdate zero or more times, depending on fixed time, and this stub never
            // does.
            Engine.Broadcast("Update");
            Engine.RunCoroutines();
            Engine.Broadcast("LateUpdate");
            Engine.ProcessDestroys();
        }

        /// <summary>Runs count frames of deltaTime each.</summary>
        public static void Frames(int count, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < count; i++) Frame(deltaTime);
        }

        /// <summary>
        /// Quitting: OnApplicationQuit on every component, Application.quitting, then every object is
        /// destroyed (OnDisable, OnDestroy).
        /// </summary>
        public static void Quit()
        {
            Engine.InstallContext();
            Engine.Broadcast("OnApplicationQuit", activeOnly: false);
            Application.RaiseQuitting();
            Application.isPlaying = false;
            Engine.DestroyAll(false);
        }

        /// <summary>
        /// For tests: destroys every object at once (OnDisable, OnDestroy), forgets pending work,
        /// coroutines, loaded resources, the Addressables catalog and quitting handlers, and restarts
        /// Time. With keepDontDestroyOnLoad the trees passed to DontDestroyOnLoad survive, as they
        /// survive a scene change in Unity (so SingletonComponent instances stay usable).
        /// </summary>
        public static void Reset(bool keepDontDestroyOnLoad = false)
        {
            Engine.DestroyAll(keepDontDestroyOnLoad);
            Engine.loading = 0;
            Engine.coroutines.Clear();
            Engine.pendingDestroy.Clear();
            Engine.context.Clear();
            Resources.cache.Clear();
            AddressableAssets.Addressables.Catalog.Clear();
            Application.ResetQuitting();
            Application.isPlaying = true;
            Time.Reset();
        }

        /// <summary>The root GameObjects, in order.</summary>
        public static GameObject[] RootObjects => Engine.Roots.Select(t => t.gameObject).ToArray();
    }

    /// <summary>The main thread's SynchronizationContext: posts are queued and run by Frame.</summary>
    sealed class MainThreadContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
        internal int mainThreadId;

        public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread.ManagedThreadId == mainThreadId)
            {
                d(state);
                return;
            }
            using (var done = new ManualResetEventSlim())
            {
                Exception error = null;
                Post(_ =>
                {
                    try { d(state); }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                }, null);
                done.Wait();
                if (error != null) throw error;
            }
        }

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs what was posted before this call; what those post runs next frame.</summary>
        internal void Pump()
        {
            int n = queue.Count;
            for (int i = 0; i < n && queue.TryDequeue(out var item); i++)
            {
                try { item.Item1(item.Item2); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal void Clear()
        {
            while (queue.TryDequeue(out _)) { }
        }
    }

    /// <summary>The machinery behind the UnityEngine types.</summary>
    static class Engine
    {
        internal static readonly MainThreadContext context = new MainThreadContext();
        internal static readonly List<Transform> Roots = new List<Transform>();
        static readonly List<Component> components = new List<Component>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static int loading;
        static int suspended;
        static long nextOrder;

        const BindingFlags InstanceAll = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static void InstallContext()
        {
            if (SynchronizationContext.Current != context)
            {
                context.mainThreadId = Thread.CurrentThread.ManagedThreadId;
                SynchronizationContext.SetSynchronizationContext(context);
            }
        }

        internal static IEnumerable<Component> AllComponents() => components.ToArray();

        static bool Paused => loading > 0 || suspended > 0;

        // ---- registration -------------------------------------------------------------------

        internal static void Attach(GameObject go, Component c)
        {
            c.m_GameObject = go;
            c.m_Order = nextOrder++;
            c.m_StartPending = c is MonoBehaviour;
            go.components.Add(c);
            components.Add(c);
            if (c is Transform t && t.m_Parent == null && !Roots.Contains(t))
                Roots.Add(t);
        }

        internal static void ReplaceTransform(GameObject go, Transform replacement)
        {
            var old = go.m_Transform;
            replacement.CopyFrom(old);
            replacement.m_Parent = old.m_Parent;
            replacement.m_Children.AddRange(old.m_Children);
            foreach (var child in old.m_Children) child.m_Parent = replacement;
            var siblings = old.Siblings;
            siblings[siblings.IndexOf(old)] = replacement;
            replacement.m_GameObject = go;
            replacement.m_Order = old.m_Order;
            go.components[go.components.IndexOf(old)] = replacement;
            components[components.IndexOf(old)] = replacement;
            go.m_Transform = replacement;
            old.m_Destroyed = true;
        }

        // ---- lifecycle -----------------------------------------------------------------------

        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();

        /// <summary>The parameterless instance method of that name, looked up from the type down to Component.</summary>
        internal static MethodInfo FindMethod(Type type, string name)
        {
            lock (methods)
            {
                if (methods.TryGetValue((type, name), out var m)) return m;
                for (var t = type; t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                {
                    m = t.GetMethod(name, InstanceAll, null, Type.EmptyTypes, null);
                    if (m != null) break;
                }
                methods[(type, name)] = m;
                return m;
            }
        }

        internal static int ExecutionOrder(Type type)
        {
            lock (orders)
            {
                if (!orders.TryGetValue(type, out var o))
                    orders[type] = o = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
                return o;
            }
        }

        /// <summary>Invokes and logs what it throws, as Unity does; returns the result.</summary>
        internal static object Invoke(MethodInfo m, object target, object[] args = null)
        {
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }

        internal static object Call(object target, string name)
        {
            var m = FindMethod(target.GetType(), name);
            return m == null ? null : Invoke(m, target);
        }

        static List<Component> Sorted(IEnumerable<Component> list) =>
            list.OrderBy(c => ExecutionOrder(c.GetType())).ThenBy(c => c.m_Order).ToList();

        static bool ShouldBeEnabled(Component c) =>
            !c.m_Destroyed && c.m_GameObject != null && c.m_GameObject.activeInHierarchy && (!(c is Behaviour b) || b.m_EnabledSelf);

        static void Subtree(GameObject go, List<Component> into)
        {
            into.AddRange(go.components);
            foreach (var child in go.m_Transform.m_Children.ToArray())
                Subtree(child.m_GameObject, into);
        }

        /// <summary>
        /// Brings every component of go's subtree in line with its active and enabled state:
        /// OnDisable where it stopped being enabled, then Awake and OnEnable in execution order where
        /// it became active.
        /// </summary>
        internal static void Reconcile(GameObject go)
        {
            if (Paused || go == null) return;
            var list = new List<Component>();
            Subtree(go, list);
            Reconcile(list);
        }

        internal static void ReconcileAll()
        {
            if (Paused) return;
            Reconcile(components.ToList());
        }

        static void Reconcile(List<Component> list)
        {
            foreach (var c in list)
            {
                if (c.m_Enabled && !ShouldBeEnabled(c))
                {
                    c.m_Enabled = false;
                    Call(c, "OnDisable");
                }
            }
            foreach (var c in Sorted(list))
            {
                if (c.m_Destroyed || c.m_GameObject == null || !c.m_GameObject.activeInHierarchy) continue;
                if (!c.m_Awoken)
                {
                    c.m_Awoken = true;
                    Call(c, "Awake");
                }
                if (!c.m_Enabled && ShouldBeEnabled(c) && c is Behaviour)
                {
                    c.m_Enabled = true;
                    Call(c, "OnEnable");
                }
            }
        }

        /// <summary>Awake and OnEnable of a ScriptableObject.</summary>
        internal static void Enable(ScriptableObject so)
        {
            Call(so, "Awake");
            Call(so, "OnEnable");
        }

        internal static void Deserialize(Component c)
        {
            if (c.m_Deserialized) return;
            c.m_Deserialized = true;
            if (c is ISerializationCallbackReceiver r)
            {
                try { r.OnAfterDeserialize(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal static void RunStarts()
        {
            foreach (var c in Sorted(components.Where(c => c.m_StartPending)))
            {
                if (!c.m_StartPending || !c.m_Enabled || !ShouldBeEnabled(c)) continue;
                c.m_StartPending = false;
                var m = FindMethod(c.GetType(), "Start");
                if (m == null) continue;
                var result = Invoke(m, c);
                if (result is IEnumerator routine && c is MonoBehaviour mb)
                    StartCoroutine(mb, routine);
            }
        }

        /// <summary>Calls the method on every enabled (or, with activeOnly false, every) started component.</summary>
        internal static void Broadcast(string name, bool activeOnly = true)
        {
            foreach (var c in Sorted(components.ToList()))
            {
                if (activeOnly && (c.m_StartPending || !c.m_Enabled || !ShouldBeEnabled(c))) continue;
                if (c.m_Destroyed) continue;
                var m = FindMethod(c.GetType(), name);
                if (m != null) Invoke(m, c);
            }
        }

        static void Notify(GameObject go, string name, bool subtree)
        {
            if (Paused || go == null) return;
            var list = new List<Component>();
            if (subtree) Subtree(go, list); else list.AddRange(go.components);
            foreach (var c in list)
                if (c.m_Awoken && !c.m_Destroyed && c.m_GameObject.activeInHierarchy)
                    Call(c, name);
        }

        internal static void SendMessageUpwards(GameObject go, string name, SendMessageOptions options)
        {
            bool received = false;
            for (var t = go.m_Transform; t != null; t = t.m_Parent)
            {
                if (!t.m_GameObject.activeInHierarchy) continue;
                foreach (var c in t.m_GameObject.components.ToArray())
                {
                    if (!(c is MonoBehaviour)) continue;
                    // FindMethod only finds parameterless methods, so a receiver declared with one
                    // parameter is skipped here. Unity also calls a method of that name that takes
                    // one argument.
                    var m = FindMethod(c.GetType(), name);
                    if (m == null) continue;
                    received = true;
                    Invoke(m, c);
                }
            }
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError($"SendMessage {name} has no receiver!");
        }

        // ---- hierarchy -----------------------------------------------------------------------

        internal static void SetParent(Transform t, Transform parent, bool worldPositionStays)
        {
            if (t.m_Parent == parent) return;
            var oldParent = t.m_Parent;
            var pos = t.position;
            var rot = t.rotation;
            var scale = t.lossyScale;
            t.Siblings.Remove(t);
            t.m_Parent = parent;
            t.Siblings.Add(t);
            if (worldPositionStays)
            {
                t.position = pos;
                t.rotation = rot;
                t.m_LocalScale = parent == null ? scale : Transform.Div(scale, parent.lossyScale);
            }
            Notify(t.m_GameObject, "OnTransformParentChanged", true);
            if (oldParent != null) Notify(oldParent.m_GameObject, "OnTransformChildrenChanged", false);
            if (parent != null) Notify(parent.m_GameObject, "OnTransformChildrenChanged", false);
            Reconcile(t.m_GameObject);
        }

        // ---- coroutines ----------------------------------------------------------------------

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            // If the owner's GameObject is inactive or the owner is destroyed, the first Step ends
            // the coroutine at once, and the caller still gets a Coroutine and no message. Unity
            // instead logs an error and starts nothing.
            var co = new Coroutine(owner, routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var co in coroutines)
                if (co.owner == (object)owner) co.stopped = true;
        }

        static void Step(Coroutine co)
        {
            co.lastStepFrame = Time.frameCount;
            while (!co.done)
            {
                if (co.stopped || co.owner.m_Destroyed || co.owner.m_GameObject == null || !co.owner.m_GameObject.activeInHierarchy)
                {
                    co.done = true;
                    break;
                }
                if (co.waitFor != null)
                {
                    if (!co.waitFor.done) return;
                    co.waitFor = null;
                }
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.done = true;
                    break;
                }
                if (!more)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) co.done = true;
                    continue;
                }
                switch (top.Current)
                {
                    case Coroutine other:
                        co.waitFor = other;
                        continue;
                    case IEnumerator nested:
                        co.stack.Push(nested);
                        continue;
                    // Any yielded value that is neither a Coroutine nor an IEnumerator resumes on
                    // the next frame, whatever it is. In Unity, a yield instruction sets its own
                    // wait.
                    default:
                        return;
                }
            }
            coroutines.Remove(co);
        }

        internal static void RunCoroutines()
        {
            // A coroutine that already ran this frame (started, or woken by one that ended) waits for the next.
            foreach (var co in coroutines.ToArray())
                if (!co.done && co.lastStepFrame != Time.frameCount) Step(co);
            coroutines.RemoveAll(c => c.done);
        }

        // ---- destroy -------------------------------------------------------------------------

        internal static void KeepOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.m_GameObject;
            if (go != null) persistent.Add(go.m_Transform.root.m_GameObject);
        }

        internal static void DestroyLater(Object obj)
        {
            if (obj is null || obj.m_Destroyed || pendingDestroy.Contains(obj)) return;
            pendingDestroy.Add(obj);
        }

        internal static void ProcessDestroys()
        {
            while (pendingDestroy.Count > 0)
            {
                var batch = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (var obj in batch) DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.m_Destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    {
                        var list = new List<Component>();
                        Subtree(go, list);
                        foreach (var c in list)
                            if (c.m_Enabled) { c.m_Enabled = false; Call(c, "OnDisable"); }
                        foreach (var c in list)
                            if (c.m_Awoken && !(c is Transform)) Call(c, "OnDestroy");
                        var parent = go.m_Transform.m_Parent;
                        go.m_Transform.Siblings.Remove(go.m_Transform);
                        go.m_Transform.m_Parent = null;
                        foreach (var c in list)
                        {
                            c.m_Destroyed = true;
                            c.m_GameObject.m_Destroyed = true;
                            components.Remove(c);
                        }
                        if (parent != null && !parent.m_Destroyed) Notify(parent.m_GameObject, "OnTransformChildrenChanged", false);
                        break;
                    }
                case Transform t:
                    Debug.LogError("Destroying the Transform is not allowed; destroy the GameObject instead.");
                    break;
                case Component c:
                    if (c.m_Enabled) { c.m_Enabled = false; Call(c, "OnDisable"); }
                    if (c.m_Awoken) Call(c, "OnDestroy");
                    c.m_Destroyed = true;
                    c.m_GameObject?.components.Remove(c);
                    components.Remove(c);
                    break;
                default:
                    Call(obj, "OnDisable");
                    Call(obj, "OnDestroy");
                    obj.m_Destroyed = true;
                    break;
            }
        }

        /// <summary>Roots passed to DontDestroyOnLoad.</summary>
        internal static readonly HashSet<GameObject> persistent = new HashSet<GameObject>();

        internal static void DestroyAll(bool keepPersistent)
        {
            suspended = 0;
            pendingDestroy.Clear();
            // OnDisable/OnDestroy may make new objects (a singleton's first use): those go too.
            for (int pass = 0; pass < 3; pass++)
                foreach (var root in Roots.ToArray())
                    if (!keepPersistent || !persistent.Contains(root.m_GameObject))
                        DestroyNow(root.m_GameObject);
            persistent.RemoveWhere(go => go.m_Destroyed);
            coroutines.RemoveAll(co => co.owner.m_Destroyed);
        }

        // ---- instantiate ---------------------------------------------------------------------

        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays)
        {
            if (original is null || original.m_Destroyed)
                throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            switch (original)
            {
                case GameObject go:
                    return CloneRoot(go, parent, worldPositionStays, map);
                case Component c:
                    CloneRoot(c.m_GameObject, parent, worldPositionStays, map);
                    return map[c];
                default:
                    {
                        var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                        map[original] = copy;
                        Cloner.CopyFields(original, copy, map);
                        copy.name = original.name + "(Clone)";
                        if (copy is ScriptableObject so) Enable(so);
                        return copy;
                    }
            }
        }

        static GameObject CloneRoot(GameObject original, Transform parent, bool worldPositionStays, Dictionary<Object, Object> map)
        {
            foreach (var c in Subtree(original))
                if (c is ISerializationCallbackReceiver r)
                {
                    try { r.OnBeforeSerialize(); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            suspended++;
            GameObject root;
            try
            {
                root = CloneTree(original, map);
                foreach (var pair in map)
                    if (pair.Key is Component src && !(src is Transform))
                        Cloner.CopyFields(src, pair.Value, map);
                root.name = original.name + "(Clone)";
                var t = root.m_Transform;
                Roots.Remove(t);
                t.m_Parent = parent;
                t.Siblings.Add(t);
                if (parent == null || worldPositionStays)
                {
                    t.position = original.m_Transform.position;
                    t.rotation = original.m_Transform.rotation;
                }
            }
            finally { suspended--; }
            if (!Paused)
            {
                foreach (var pair in map)
                    if (pair.Value is Component c) Deserialize(c);
                if (parent != null) Notify(parent.m_GameObject, "OnTransformChildrenChanged", false);
                Reconcile(root);
            }
            return root;
        }

        static List<Component> Subtree(GameObject go)
        {
            var list = new List<Component>();
            Subtree(go, list);
            return list;
        }

        static GameObject CloneTree(GameObject original, Dictionary<Object, Object> map)
        {
            var go = new GameObject(original.name, original.m_Transform is RectTransform ? new[] { typeof(RectTransform) } : null);
            go.m_ActiveSelf = original.m_ActiveSelf;
            map[original] = go;
            map[original.m_Transform] = go.m_Transform;
            go.m_Transform.CopyFrom(original.m_Transform);
            foreach (var c in original.components)
            {
                if (c is Transform) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                if (c is Behaviour b) ((Behaviour)copy).m_EnabledSelf = b.m_EnabledSelf;
                Attach(go, copy);
                map[c] = copy;
            }
            foreach (var child in original.m_Transform.m_Children)
            {
                var childCopy = CloneTree(child.m_GameObject, map);
                var ct = childCopy.m_Transform;
                Roots.Remove(ct);
                ct.m_Parent = go.m_Transform;
                go.m_Transform.m_Children.Add(ct);
            }
            return go;
        }
    }
}
