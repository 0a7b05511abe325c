// Stand-in of the Unity engine (not Unity's code): the player loop. It calls the scripts' lifecycle
// methods (Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy,
// OnApplicationQuit), runs coroutines and Invoke timers, pumps a main-thread SynchronizationContext,
// ticks the audio engine and destroys objects at the end of the frame.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        internal static readonly List<GameObject> s_Objects = new List<GameObject>();
        internal static readonly List<Component> s_Behaviours = new List<Component>(); // per-frame scripts, by execution order
        internal static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<(MonoBehaviour b, string method, double at)> s_Invokes = new List<(MonoBehaviour, string, double)>();
        static readonly List<(Object o, double at)> s_DestroyQueue = new List<(Object, double)>();
        static readonly MainThreadContext s_Context = new MainThreadContext();
        static long s_Seq;
        static int s_MainThread = -1;
        static double s_Last = -1;

        /// <summary>Set by Application.Quit; Run stops after the frame.</summary>
        public static bool QuitRequested { get; internal set; }
        /// <summary>The code given to Application.Quit.</summary>
        public static int ExitCode { get; internal set; }
        public static bool IsMainThread => Environment.CurrentManagedThreadId == s_MainThread;
        public static void SetBatchMode(bool batch) => Application.isBatchMode = batch;

        // Hooks for other parts of the stand-in engine.
        internal static Action<float> FixedStepHook;   // physics, once per fixed step
        internal static Action OnGUIBegin, OnGUIEnd;    // around the OnGUI pass
        internal static Action OnReset;                 // static state to clear in Reset

        // ---------------- start, frames, quit ----------------

        /// <summary>Installs the main-thread context and runs every [RuntimeInitializeOnLoadMethod]
        /// of the given assemblies (BeforeSceneLoad kinds first, AfterSceneLoad last).</summary>
        public static void Initialize(params Assembly[] scriptAssemblies)
        {
            BindMainThread();
            int Rank(RuntimeInitializeLoadType t) => t switch
            {
                RuntimeInitializeLoadType.SubsystemRegistration => 0, RuntimeInitializeLoadType.AfterAssembliesLoaded => 1,
                RuntimeInitializeLoadType.BeforeSplashScreen => 2, RuntimeInitializeLoadType.BeforeSceneLoad => 3, _ => 4,
            };
            var calls = new List<(MethodInfo m, int rank)>();
            foreach (var a in scriptAssemblies ?? Array.Empty<Assembly>())
            {
                Type[] types;
                try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var at = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (at != null && m.GetParameters().Length == 0 && !m.ContainsGenericParameters) calls.Add((m, Rank(at.loadType)));
                    }
            }
            foreach (var (m, _) in calls.OrderBy(c => c.rank))
                try { m.Invoke(null, null); } catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        static void BindMainThread()
        {
            s_MainThread = Environment.CurrentManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(s_Context);
            if (s_Last < 0) s_Last = Time.realtimeSinceStartupAsDouble;
        }

        /// <summary>One frame with the real time elapsed since the last one.</summary>
        public static void Step() => StepCore(null);
        /// <summary>One frame that advances the game clocks by exactly deltaTime seconds (for tests).</summary>
        public static void Step(float deltaTime) => StepCore(deltaTime);

        /// <summary>Steps frames until the condition holds or the real-time timeout passes; true if it held.</summary>
        public static bool StepUntil(Func<bool> condition, double timeoutSeconds = 10)
        {
            var end = Time.realtimeSinceStartupAsDouble + timeoutSeconds;
            while (!condition())
            {
                if (Time.realtimeSinceStartupAsDouble > end) return false;
                Step(); Thread.Sleep(1);
            }
            return true;
        }

        static void StepCore(double? dt)
        {
            if (s_MainThread < 0 || SynchronizationContext.Current != s_Context) BindMainThread();
            double now = Time.realtimeSinceStartupAsDouble, real = dt ?? Math.Max(0, now - s_Last);
            s_Last = now;
            Time.frameCount++;
            Time.s_UnscaledDelta = (float)real; Time.s_Unscaled += real;
            float d = Math.Min((float)real, Time.maximumDeltaTime) * Time.timeScale;
            Time.s_Delta = d; Time.s_Time += d;
            Time.s_Smooth += (d - Time.s_Smooth) * 0.2f;

            s_Context.Pump();
            s_Objects.RemoveAll(g => g.m_Destroyed);
            s_Behaviours.RemoveAll(b => b.m_Destroyed);

            RunStarts();
            if (Time.fixedDeltaTime > 0)
                while (Time.s_FixedTime + Time.fixedDeltaTime <= Time.s_Time)
                {
                    Time.s_FixedTime += Time.fixedDeltaTime; Time.s_InFixed = true;
                    try { ForEach(m => m.FixedUpdate); FixedStepHook?.Invoke(Time.fixedDeltaTime); }
                    catch (Exception e) { Debug.LogException(e); }
                    finally { Time.s_InFixed = false; }
                }
            ForEach(m => m.Update);
            RunInvokes();
            RunCoroutines();
            try { AudioEngine.Tick(Time.unscaledDeltaTime); } catch (Exception e) { Debug.LogException(e); }
            ForEach(m => m.LateUpdate);
            // The OnGUI pass runs once per frame here, with no GUI event for each call; Unity
            // calls OnGUI at least twice per frame (a Layout and a Repaint event) and again for
            // each input event.
            try { OnGUIBegin?.Invoke(); ForEach(m => m.OnGUI); OnGUIEnd?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
            ProcessDestroyQueue();
        }

        /// <summary>Runs frames at targetFps (Application.targetFrameRate when it is above 0) until the token
        /// is cancelled or Application.Quit is called, then quits as the player does.</summary>
        public static void Run(CancellationToken ct, int targetFps = 60)
        {
            BindMainThread();
            while (!ct.IsCancellationRequested && !QuitRequested)
            {
                double t0 = Time.realtimeSinceStartupAsDouble;
                Step();
                if (ct.IsCancellationRequested || QuitRequested) break;
                int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : targetFps;
                double wait = 1.0 / Math.Max(1, fps) - (Time.realtimeSinceStartupAsDouble - t0);
                if (wait > 0.0005) ct.WaitHandle.WaitOne(TimeSpan.FromSeconds(wait));
            }
            Quit();
        }

        /// <summary>What the player does when the application quits: OnApplicationQuit on every script,
        /// then OnDisable and OnDestroy of every object.</summary>
        public static void Quit()
        {
            s_Context.Pump();
            foreach (var go in s_Objects.ToArray())
                foreach (var c in go.m_Components.ToArray())
                    if (!c.m_Destroyed && c.m_Awoken) Call(c, M(c.GetType()).OnApplicationQuit);
            DestroyTrees(s_Objects.Where(g => !g.m_Destroyed && g.m_Transform.m_Parent == null).ToList());
            ClearQueues();
        }

        /// <summary>For tests: destroys every object at once (OnDisable/OnDestroy), drops coroutines,
        /// invokes and posted work, and resets Time and the quit request.</summary>
        public static void Reset()
        {
            DestroyTrees(s_Objects.Where(g => !g.m_Destroyed && g.m_Transform.m_Parent == null).ToList());
            ClearQueues();
            while (s_Context.q.TryDequeue(out _)) { }
            Time.s_Time = Time.s_Unscaled = Time.s_FixedTime = 0; Time.s_Delta = Time.s_UnscaledDelta = 0; Time.s_Smooth = 1f / 60f;
            Time.frameCount = 0; Time.timeScale = 1f; s_Last = -1;
            QuitRequested = false; ExitCode = 0;
            Application.targetFrameRate = -1;
            try { OnReset?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
        }

        static void ClearQueues()
        {
            foreach (var c in s_Coroutines) c.Stop();
            s_Coroutines.Clear(); s_Invokes.Clear(); s_DestroyQueue.Clear();
            s_Objects.RemoveAll(g => g.m_Destroyed); s_Behaviours.RemoveAll(b => b.m_Destroyed);
        }

        // ---------------- lifecycle ----------------

        internal sealed class Methods
        {
            public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit;
            public int Order;
            public bool PerFrame => Start != null || Update != null || LateUpdate != null || FixedUpdate != null || OnGUI != null;
        }
        static readonly Dictionary<Type, Methods> s_Methods = new Dictionary<Type, Methods>();
        static readonly Dictionary<(Type, string), MethodInfo> s_Named = new Dictionary<(Type, string), MethodInfo>();

        static MethodInfo Find(Type t, string name)
        {
            lock (s_Named)
            {
                if (s_Named.TryGetValue((t, name), out var found)) return found;
                for (var b = t; b != null && b != typeof(Object); b = b.BaseType)
                    if ((found = b.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null)) != null) break;
                return s_Named[(t, name)] = found;
            }
        }
        internal static Methods M(Type t)
        {
            lock (s_Methods)
            {
                if (s_Methods.TryGetValue(t, out var m)) return m;
                return s_Methods[t] = new Methods
                {
                    Awake = Find(t, "Awake"), OnEnable = Find(t, "OnEnable"), Start = Find(t, "Start"), Update = Find(t, "Update"),
                    LateUpdate = Find(t, "LateUpdate"), FixedUpdate = Find(t, "FixedUpdate"), OnGUI = Find(t, "OnGUI"),
                    OnDisable = Find(t, "OnDisable"), OnDestroy = Find(t, "OnDestroy"), OnApplicationQuit = Find(t, "OnApplicationQuit"),
                    Order = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0,
                };
            }
        }

        /// <summary>Calls a script method; an exception is logged and does not stop the frame.</summary>
        static object Call(Component c, MethodInfo m)
        {
            if (m == null) return null;
            try { return m.Invoke(c, null); }
            catch (TargetInvocationException e)
            {
                var x = e.InnerException ?? e;
                if (x.GetType().Name != "ExitGUIException") Debug.LogException(x);
                return null;
            }
        }

        internal static void Register(Component c)
        {
            c.m_Seq = ++s_Seq;
            var m = M(c.GetType());
            c.m_Order = m.Order;
            if (!m.PerFrame) { c.m_Started = true; return; }
            int i = s_Behaviours.Count;
            while (i > 0 && s_Behaviours[i - 1].m_Order > c.m_Order) i--;
            s_Behaviours.Insert(i, c);
        }

        /// <summary>Brings a component's Awake/OnEnable/OnDisable state in line with its object's activity.</summary>
        internal static void Refresh(Component c)
        {
            if (c.m_Destroyed || c.m_GO == null) return;
            var m = M(c.GetType());
            bool active = c.m_GO.activeInHierarchy;
            if (active && !c.m_Awoken)
            {
                c.m_Awoken = true;
                Call(c, m.Awake);
                if (c.m_Destroyed) return;
                active = c.m_GO.activeInHierarchy;
            }
            bool want = active && c.EnabledFlag;
            if (want && !c.m_EnabledCalled) { c.m_EnabledCalled = true; Call(c, m.OnEnable); }
            else if (!want && c.m_EnabledCalled) { c.m_EnabledCalled = false; Call(c, m.OnDisable); }
            if (!active && c is MonoBehaviour mb) StopCoroutines(mb);
        }

        static void Subtree(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (var ch in go.m_Transform.m_Children.ToArray()) Subtree(ch.m_GO, into);
        }
        internal static void RefreshTree(GameObject go)
        {
            var gos = new List<GameObject>(); Subtree(go, gos);
            foreach (var g in gos) foreach (var c in g.m_Components.ToArray()) Refresh(c);
        }

        static void RunStarts()
        {
            for (int pass = 0; pass < 8; pass++)
            {
                bool any = false;
                foreach (var b in s_Behaviours.ToArray())
                {
                    if (b.m_Started || b.m_Destroyed || !b.m_EnabledCalled) continue;
                    b.m_Started = any = true;
                    if (Call(b, M(b.GetType()).Start) is IEnumerator e && b is MonoBehaviour mb) StartCoroutine(mb, e);
                }
                if (!any) break;
            }
        }

        static void ForEach(Func<Methods, MethodInfo> pick)
        {
            foreach (var b in s_Behaviours.ToArray())
                if (!b.m_Destroyed && b.m_Started && b.m_EnabledCalled) Call(b, pick(M(b.GetType())));
        }

        // ---------------- destroying ----------------

        internal static void QueueDestroy(Object o, float t) => s_DestroyQueue.Add((o, Time.timeAsDouble + Math.Max(0, t)));

        static void ProcessDestroyQueue()
        {
            for (int pass = 0; pass < 8 && s_DestroyQueue.Count > 0; pass++)
            {
                var due = s_DestroyQueue.Where(x => x.at <= Time.timeAsDouble).ToList();
                if (due.Count == 0) break;
                s_DestroyQueue.RemoveAll(x => x.at <= Time.timeAsDouble);
                foreach (var (o, _) in due) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object o)
        {
            if (o == null) return;
            switch (o)
            {
                case GameObject go: DestroyTrees(new List<GameObject> { go }); break;
                case Component c:
                    if (c.m_EnabledCalled) { c.m_EnabledCalled = false; Call(c, M(c.GetType()).OnDisable); }
                    if (c.m_Awoken) Call(c, M(c.GetType()).OnDestroy);
                    Kill(c);
                    c.m_GO?.m_Components.Remove(c);
                    break;
                default: o.m_Destroyed = true; SafeHook(o); break;
            }
        }

        static void DestroyTrees(List<GameObject> roots)
        {
            var gos = new List<GameObject>();
            foreach (var r in roots) if (!r.m_Destroyed) Subtree(r, gos);
            var comps = gos.SelectMany(g => g.m_Components).ToList();
            foreach (var c in comps) if (c.m_EnabledCalled && !c.m_Destroyed) { c.m_EnabledCalled = false; Call(c, M(c.GetType()).OnDisable); }
            foreach (var c in comps) if (c.m_Awoken && !c.m_Destroyed) Call(c, M(c.GetType()).OnDestroy);
            foreach (var c in comps) Kill(c);
            foreach (var g in gos) { g.m_Destroyed = true; SafeHook(g); }
            foreach (var r in roots) r.m_Transform.m_Parent?.m_Children.Remove(r.m_Transform);
        }

        static void Kill(Component c)
        {
            if (c.m_Destroyed) return;
            c.m_Destroyed = true;
            if (c is MonoBehaviour mb) { StopCoroutines(mb); s_Invokes.RemoveAll(x => x.b == mb); }
            SafeHook(c);
        }
        static void SafeHook(Object o) { try { o.OnObjectDestroyed(); } catch (Exception e) { Debug.LogException(e); } }

        // ---------------- Invoke and coroutines ----------------

        internal static void AddInvoke(MonoBehaviour b, string method, float time) => s_Invokes.Add((b, method, Time.timeAsDouble + time));

        static void RunInvokes()
        {
            var due = s_Invokes.Where(x => x.at <= Time.timeAsDouble).ToList();
            if (due.Count == 0) return;
            s_Invokes.RemoveAll(x => x.at <= Time.timeAsDouble);
            foreach (var (b, name, _) in due)
            {
                if (b.m_Destroyed) continue;
                var mi = Find(b.GetType(), name);
                if (mi == null) Debug.LogError($"Trying to Invoke method: {b.GetType().Name}.{name} couldn't be called.");
                else Call(b, mi);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) { Debug.LogError("StartCoroutine: the routine is null"); return null; }
            if (owner.m_Destroyed || !owner.m_GO.activeInHierarchy)
            { Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!"); return null; }
            var co = new Coroutine(owner, routine);
            s_Coroutines.Add(co);
            co.Advance();
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner) { foreach (var c in s_Coroutines) if (c.m_Owner == owner) c.Stop(); }

        static void RunCoroutines()
        {
            foreach (var co in s_Coroutines.ToArray())
            {
                if (co.m_Done) continue;
                if (co.m_Owner.m_Destroyed || !co.m_Owner.m_GO.activeInHierarchy) { co.Stop(); continue; }
                if (co.Ready) { co.m_Wait = Coroutine.Wait.None; co.Advance(); }
            }
            s_Coroutines.RemoveAll(c => c.m_Done);
        }

        // ---------------- main-thread context ----------------

        sealed class MainThreadContext : SynchronizationContext
        {
            internal readonly ConcurrentQueue<(SendOrPostCallback d, object s)> q = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => q.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread) { d(state); return; }
                using var done = new ManualResetEventSlim();
                Exception err = null;
                Post(_ => { try { d(state); } catch (Exception e) { err = e; } finally { done.Set(); } }, null);
                done.Wait();
                if (err != null) throw err;
            }
            public override SynchronizationContext CreateCopy() => this;
            internal void Pump()
            {
                for (int n = q.Count; n > 0 && q.TryDequeue(out var w); n--)
                    try { w.d(w.s); } catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
