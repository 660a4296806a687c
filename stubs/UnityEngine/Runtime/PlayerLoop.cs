// Stand-in for Unity's player loop internals: what the object model hands the loop. Not Unity API.
// Owner: the player-loop area (Runtime/). The object model (Core/) calls these.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    internal static class PlayerLoop
    {
        // ---- contract with the object model -----------------------------------------------------------------

        // A behaviour was created (after its Awake, and OnEnable when active): schedule its Start and messages.
        internal static void AddBehaviour(Behaviour behaviour)
        {
            if ((object)behaviour == null || byBehaviour.ContainsKey(behaviour)) return;
            var messages = Messages.For(behaviour.GetType());
            if (!messages.AnyLoopMessage) return;
            var entry = new Entry { behaviour = behaviour, messages = messages, order = messages.order, seq = nextSeq++ };
            byBehaviour.Add(behaviour, entry);
            // Kept sorted by [DefaultExecutionOrder], then by creation.
            int lo = 0, hi = entries.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (entries[mid].order <= entry.order) lo = mid + 1; else hi = mid;
            }
            entries.Insert(lo, entry);
            entriesChanged = true;
        }

        // A behaviour was destroyed: it gets no more messages; its coroutines and invokes end.
        internal static void RemoveBehaviour(Behaviour behaviour)
        {
            if ((object)behaviour == null) return;
            if (byBehaviour.TryGetValue(behaviour, out var entry))
            {
                entry.removed = true;
                byBehaviour.Remove(behaviour);
                entries.Remove(entry);
                entriesChanged = true;
            }
            if (behaviour is MonoBehaviour mb) StopAllCoroutines(mb);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = owner, order = nextSeq++ };
            co.first = routine;
            co.stack.Push(routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine routine)
        {
            if (routine == null || routine.done || !ReferenceEquals(routine.owner, owner)) return;
            Finish(routine, resumeWaitersNow: false);
        }

        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return;
            foreach (var co in coroutines.ToArray())
                if (!co.done && ReferenceEquals(co.owner, owner) && ReferenceEquals(co.first, routine))
                    Finish(co, resumeWaitersNow: false);
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (var co in coroutines.ToArray())
                if (!co.done && ReferenceEquals(co.owner, owner))
                    Finish(co, resumeWaitersNow: false);
        }

        // Object.Destroy(obj, t): the loop calls Object.DestroyNow(obj) at the end of the frame once t has passed.
        internal static void DestroyLater(Object obj, float delay)
        {
            if ((object)obj == null) return;
            destroyQueue.Add(new PendingDestroy { obj = obj, at = Time.time + Math.Max(0f, delay), seq = nextSeq++ });
        }

        // ---- main thread and posted work --------------------------------------------------------------------

        static int mainThreadId = -1;
        internal static bool OnMainThread => mainThreadId < 0 || Thread.CurrentThread.ManagedThreadId == mainThreadId;

        static readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();

        // Runs on the main thread in the next frame, where the SynchronizationContext's continuations run.
        internal static void Post(Action action)
        {
            posted.Enqueue(action);
        }

        // Unity's main-thread context: awaits on the main thread come back into the frame.
        sealed class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                posted.Enqueue(() => d(state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                if (OnMainThread) { d(state); return; }
                using (var done = new ManualResetEventSlim(false))
                {
                    Exception error = null;
                    posted.Enqueue(() =>
                    {
                        try { d(state); }
                        catch (Exception e) { error = e; }
                        finally { done.Set(); }
                    });
                    done.Wait();
                    if (error != null) throw error;
                }
            }

            public override SynchronizationContext CreateCopy() { return this; }
        }

        // ---- state -----------------------------------------------------------------------------------------

        sealed class Entry
        {
            public Behaviour behaviour;
            public Messages.TypeMessages messages;
            public int order;
            public long seq;
            public bool started;
            public bool removed;
        }

        struct PendingDestroy
        {
            public Object obj;
            public float at;
            public long seq;
        }

        internal enum Wait { None, NextFrame, Seconds, EndOfFrame, Coroutine, Async }

        static readonly List<Entry> entries = new List<Entry>();
        static readonly Dictionary<Behaviour, Entry> byBehaviour = new Dictionary<Behaviour, Entry>(ReferenceComparer.Instance);
        static bool entriesChanged = true;
        static Entry[] snapshot = new Entry[0];
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Coroutine> endOfFrame = new List<Coroutine>();
        static readonly List<PendingDestroy> destroyQueue = new List<PendingDestroy>();
        static readonly List<Behaviour> guiList = new List<Behaviour>();
        static long nextSeq;

        sealed class ReferenceComparer : IEqualityComparer<Behaviour>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals(Behaviour a, Behaviour b) { return ReferenceEquals(a, b); }
            public int GetHashCode(Behaviour b) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(b); }
        }

        // ---- start -----------------------------------------------------------------------------------------

        internal static int Run(Assembly[] gameAssemblies, string[] args)
        {
            mainThreadId = Thread.CurrentThread.ManagedThreadId;
            _ = Time.realtimeSinceStartupAsDouble; // real time counts from here
            args = args ?? new string[0];
            string logFile = null;
            bool batch = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], "-batchmode", StringComparison.OrdinalIgnoreCase)) batch = true;
                else if (string.Equals(args[i], "-logFile", StringComparison.OrdinalIgnoreCase))
                    logFile = i + 1 < args.Length && (args[i + 1] == "-" || !args[i + 1].StartsWith("-")) ? args[++i] : null;
            }
            Application.isBatchMode = batch;
            Debug.Open(logFile);
            SynchronizationContext.SetSynchronizationContext(new MainThreadContext());

            try
            {
                // The devices exist before the game's hooks run.
                try { ImguiHost.Start(!batch); }
                catch (Exception e) { Debug.LogException(e); }

                var hooks = FindInitializers(gameAssemblies ?? new Assembly[0]);
                RunInitializers(hooks, RuntimeInitializeLoadType.SubsystemRegistration);
                RunInitializers(hooks, RuntimeInitializeLoadType.AfterAssembliesLoaded);
                RunInitializers(hooks, RuntimeInitializeLoadType.BeforeSplashScreen);
                RunInitializers(hooks, RuntimeInitializeLoadType.BeforeSceneLoad);
                try { SceneManagement.SceneManager.LoadFirstScene(); }
                catch (Exception e) { Debug.LogException(e); }
                RunInitializers(hooks, RuntimeInitializeLoadType.AfterSceneLoad);

                lastFrame = Time.realtimeSinceStartupAsDouble;
                while (true)
                {
                    double frameStart = Time.realtimeSinceStartupAsDouble;
                    Frame();
                    if (Application.quitRequested)
                    {
                        Application.quitRequested = false;
                        if (Application.AskWantsToQuit()) return Quit(Application.quitCode);
                    }
                    Pace(frameStart);
                }
            }
            finally
            {
                Debug.Close();
            }
        }

        static List<(MethodInfo method, RuntimeInitializeLoadType when)> FindInitializers(Assembly[] assemblies)
        {
            var found = new List<(MethodInfo, RuntimeInitializeLoadType)>();
            foreach (var asm in assemblies)
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types; }
                foreach (var t in types)
                {
                    if (t == null || t.ContainsGenericParameters) continue;
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>(false);
                        if (attr == null || m.GetParameters().Length != 0 || m.ContainsGenericParameters) continue;
                        found.Add((m, attr.loadType));
                    }
                }
            }
            return found;
        }

        static void RunInitializers(List<(MethodInfo method, RuntimeInitializeLoadType when)> hooks, RuntimeInitializeLoadType when)
        {
            foreach (var h in hooks)
            {
                if (h.when != when) continue;
                try { h.method.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        // ---- the frame --------------------------------------------------------------------------------------

        static double lastFrame;
        static bool firstFrame = true;

        static void Frame()
        {
            double now = Time.realtimeSinceStartupAsDouble;
            float step;
            if (Time.captureDeltaTime > 0f) step = Time.captureDeltaTime;
            else if (firstFrame) step = 0.02f;
            else step = (float)(now - lastFrame);
            lastFrame = now;
            firstFrame = false;
            Time.Advance(step);

            Debug.RaiseQueued();

            try { ImguiHost.BeginFrame(); }
            catch (Exception e) { Debug.LogException(e); }

            var list = Snapshot();

            // Start, before the first Update a behaviour gets (only once it is active and enabled).
            foreach (var e in list)
            {
                if (e.started || e.removed || !Alive(e.behaviour) || !e.behaviour.isActiveAndEnabled) continue;
                e.started = true;
                if (e.messages.start == null) continue;
                object result = e.messages.Invoke(e.messages.start, e.behaviour);
                if (result is IEnumerator routine && e.behaviour is MonoBehaviour mb && !e.removed && Alive(mb))
                {
                    try { StartCoroutine(mb, routine); }
                    catch (Exception ex) { Debug.LogException(ex); }
                }
            }

            // Update, in [DefaultExecutionOrder] order.
            foreach (var e in list)
            {
                if (e.messages.update == null || !e.started || e.removed || !Alive(e.behaviour) || !e.behaviour.isActiveAndEnabled) continue;
                e.messages.Invoke(e.messages.update, e.behaviour);
            }

            // Coroutines waiting on a frame, on game time, on another coroutine or on an operation.
            RunCoroutines();

            // Continuations posted to the main thread (async/await), and other posted work.
            RunPosted();

            foreach (var e in list)
            {
                if (e.messages.lateUpdate == null || !e.started || e.removed || !Alive(e.behaviour) || !e.behaviour.isActiveAndEnabled) continue;
                e.messages.Invoke(e.messages.lateUpdate, e.behaviour);
            }

            if (!Application.isBatchMode)
            {
                guiList.Clear();
                foreach (var e in Snapshot())
                    if (e.messages.onGUI != null && e.started && !e.removed && Alive(e.behaviour) && e.behaviour.isActiveAndEnabled)
                        guiList.Add(e.behaviour);
                try { ImguiHost.RunOnGUI(guiList); }
                catch (Exception e) { Debug.LogException(e); }
            }

            // WaitForEndOfFrame resumptions.
            var eof = endOfFrame.ToArray();
            endOfFrame.Clear();
            foreach (var co in eof)
            {
                if (co.done) continue;
                if (!OwnerRunning(co)) { Finish(co, resumeWaitersNow: false); continue; }
                co.wait = Wait.None;
                Step(co);
            }

            RunDestroys();
            coroutines.RemoveAll(c => c.done);
            Debug.RaiseQueued();
        }

        static Entry[] Snapshot()
        {
            if (entriesChanged)
            {
                snapshot = entries.ToArray();
                entriesChanged = false;
            }
            return snapshot;
        }

        // A destroyed object compares equal to null (the object model's fake null).
        static bool Alive(Object o) { return o != null; }

        static bool OwnerRunning(Coroutine co)
        {
            var owner = co.owner;
            if (owner == null) return false; // destroyed
            try { return owner.gameObject.activeInHierarchy; }
            catch (Exception) { return false; }
        }

        static void RunPosted()
        {
            // Only what was posted before this point: work posted meanwhile waits for the next frame.
            int count = posted.Count;
            for (int i = 0; i < count && posted.TryDequeue(out var action); i++)
            {
                try { action(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        static void RunDestroys()
        {
            for (int pass = 0; pass < 16 && destroyQueue.Count > 0; pass++)
            {
                float now = Time.time;
                var due = new List<PendingDestroy>();
                for (int i = destroyQueue.Count - 1; i >= 0; i--)
                {
                    if (destroyQueue[i].at <= now)
                    {
                        due.Add(destroyQueue[i]);
                        destroyQueue.RemoveAt(i);
                    }
                }
                if (due.Count == 0) break;
                due.Sort((a, b) => a.seq.CompareTo(b.seq));
                foreach (var d in due)
                {
                    if (d.obj == null) continue; // already destroyed
                    try { Object.DestroyNow(d.obj); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }

        // Sleeps the rest of the frame: Application.targetFrameRate, else vsync's 60 on a screen; none with a capture
        // step, and none once the game asked for an unthrottled -1 under -batchmode.
        static void Pace(double frameStart)
        {
            if (Time.captureDeltaTime > 0f) return;
            int fps = Application.targetFrameRate;
            // Unlike Unity, where a QualitySettings.vSyncCount above zero makes desktop builds
            // ignore Application.targetFrameRate and sync to the display, a positive
            // targetFrameRate wins here. Vsync is also modelled as a fixed 60 Hz divided by
            // vSyncCount, not the display's real refresh rate.
            if (fps <= 0)
            {
                if (!Application.isBatchMode && QualitySettings.vSyncCount > 0) fps = 60 / QualitySettings.vSyncCount;
                else if (!Application.targetFrameRateSet) fps = 60;
            }
            if (fps <= 0) return;
            double wait = frameStart + 1.0 / fps - Time.realtimeSinceStartupAsDouble;
            if (wait > 0.0005) Thread.Sleep(TimeSpan.FromSeconds(wait));
        }

        // ---- coroutines -------------------------------------------------------------------------------------

        static void RunCoroutines()
        {
            int count = coroutines.Count; // started during this pass: their first step has run already
            for (int i = 0; i < count && i < coroutines.Count; i++)
            {
                var co = coroutines[i];
                if (co.done || co.wait == Wait.EndOfFrame || co.wait == Wait.Coroutine) continue;
                if (!OwnerRunning(co)) { Finish(co, resumeWaitersNow: false); continue; }
                bool ready;
                switch (co.wait)
                {
                    case Wait.NextFrame: ready = Time.frameCount > co.waitFrame; break;
                    case Wait.Seconds: ready = Time.frameCount > co.waitFrame && Time.time >= co.waitUntil; break;
                    case Wait.Async: ready = ((AsyncOperation)co.waitOn).isDone; break;
                    default: ready = true; break;
                }
                if (!ready) continue;
                co.wait = Wait.None;
                co.waitOn = null;
                Step(co);
            }
        }

        // Runs the coroutine until it waits or ends. A yielded IEnumerator runs at once as a sub-routine to its end,
        // then the routine that yielded it goes on in the same frame.
        static void Step(Coroutine co)
        {
            while (!co.done)
            {
                var top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish(co, resumeWaitersNow: true);
                    return;
                }
                // The step itself stopped the routine (its object was disabled or destroyed, or it was stopped).
                if (co.done) return;
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) { Finish(co, resumeWaitersNow: true); return; }
                    continue;
                }
                object y = top.Current;
                co.waitFrame = Time.frameCount;
                switch (y)
                {
                    case null:
                        co.wait = Wait.NextFrame;
                        return;
                    case WaitForSeconds ws:
                        co.wait = Wait.Seconds;
                        co.waitUntil = Time.time + ws.seconds;
                        return;
                    case WaitForEndOfFrame _:
                        // Yielded at the end of a frame (those are taken out first), it waits for the next one's.
                        co.wait = Wait.EndOfFrame;
                        endOfFrame.Add(co);
                        return;
                    case Coroutine other:
                        if (other.done || ReferenceEquals(other, co)) continue;
                        co.wait = Wait.Coroutine;
                        co.waitOn = other;
                        other.waiters.Add(co);
                        return;
                    case AsyncOperation op:
                        if (op.isDone) { co.wait = Wait.NextFrame; return; }
                        co.wait = Wait.Async;
                        co.waitOn = op;
                        return;
                    case IEnumerator nested:
                        co.stack.Push(nested);
                        continue;
                    // Any other yielded object, including a WaitForFixedUpdate, only waits for the
                    // next frame. Unity resumes WaitForFixedUpdate after its next physics step,
                    // which this loop never runs.
                    default:
                        co.wait = Wait.NextFrame;
                        return;
                }
            }
        }

        static void Finish(Coroutine co, bool resumeWaitersNow)
        {
            if (co.done) return;
            co.done = true;
            co.stack.Clear();
            co.wait = Wait.None;
            co.waitOn = null;
            if (co.waiters.Count == 0) return;
            var waiters = co.waiters.ToArray();
            co.waiters.Clear();
            foreach (var w in waiters)
            {
                if (w.done) continue;
                if (resumeWaitersNow && OwnerRunning(w)) { w.wait = Wait.None; w.waitOn = null; Step(w); }
                else { w.wait = Wait.NextFrame; w.waitOn = null; w.waitFrame = Time.frameCount; }
            }
        }

        // ---- quit --------------------------------------------------------------------------------------------

        static int Quit(int code)
        {
            // OnApplicationQuit on every live behaviour that declares it.
            foreach (var e in entries.ToArray())
            {
                if (e.removed || e.messages.onApplicationQuit == null || !Alive(e.behaviour)) continue;
                e.messages.Invoke(e.messages.onApplicationQuit, e.behaviour);
            }
            Application.RaiseQuitting();
            RunPosted();
            // OnDisable and OnDestroy of everything.
            try { Object.DestroyAllOnQuit(); }
            catch (Exception e) { Debug.LogException(e); }
            try { PlayerPrefs.Save(); }
            catch (Exception e) { Debug.LogException(e); }
            Debug.RaiseQueued();
            return code;
        }
    }

    internal static class Messages
    {
        // Calls the parameterless message method (Awake, OnEnable, ...) that the behaviour's class or a base class
        // declares, public or not; an exception goes to Debug.LogException.
        internal static void Send(Behaviour behaviour, string message)
        {
            if ((object)behaviour == null) return;
            var messages = For(behaviour.GetType());
            var method = messages.Find(message);
            if (method == null) return;
            object result = messages.Invoke(method, behaviour);
            // Unity runs an IEnumerator Start as a coroutine; other messages' results are dropped.
            if (result is IEnumerator routine && message == "Start" && behaviour is MonoBehaviour mb)
            {
                try { PlayerLoop.StartCoroutine(mb, routine); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        // The message methods of one behaviour class, found once.
        internal sealed class TypeMessages
        {
            readonly Type type;
            readonly Dictionary<string, MethodInfo> found = new Dictionary<string, MethodInfo>();
            internal readonly MethodInfo start, update, lateUpdate, onGUI, onApplicationQuit;
            internal readonly int order;

            internal TypeMessages(Type type)
            {
                this.type = type;
                start = Find("Start");
                update = Find("Update");
                lateUpdate = Find("LateUpdate");
                onGUI = Find("OnGUI");
                onApplicationQuit = Find("OnApplicationQuit");
                var attr = type.GetCustomAttribute<DefaultExecutionOrder>(true);
                order = attr != null ? attr.order : 0;
            }

            /// <summary>
            /// FixedUpdate is never looked up, and the frame has no fixed-timestep pass. Unlike
            /// Unity, no FixedUpdate is ever called, and a behaviour whose only message is
            /// FixedUpdate is never added to the loop.
            /// </summary>
            internal bool AnyLoopMessage => start != null || update != null || lateUpdate != null || onGUI != null || onApplicationQuit != null;

            // The most derived parameterless instance method of that name, public or not, below the engine's classes.
            internal MethodInfo Find(string name)
            {
                lock (found)
                {
                    if (found.TryGetValue(name, out var m)) return m;
                    for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                    {
                        foreach (var candidate in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            if (candidate.Name == name && candidate.GetParameters().Length == 0 && !candidate.ContainsGenericParameters)
                            {
                                m = candidate;
                                break;
                            }
                        }
                        if (m != null) break;
                    }
                    found[name] = m;
                    return m;
                }
            }

            // Calls it; an exception is logged and the caller goes on.
            internal object Invoke(MethodInfo method, Behaviour behaviour)
            {
                try { return method.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, null, null); }
                catch (Exception e)
                {
                    if (!IsExitGUI(e)) Debug.LogException(e);
                    return null;
                }
            }

            static bool IsExitGUI(Exception e) { return e.GetType().Name == "ExitGUIException"; }
        }

        static readonly Dictionary<Type, TypeMessages> cache = new Dictionary<Type, TypeMessages>();

        internal static TypeMessages For(Type type)
        {
            lock (cache)
            {
                if (!cache.TryGetValue(type, out var m)) cache[type] = m = new TypeMessages(type);
                return m;
            }
        }
    }
}
