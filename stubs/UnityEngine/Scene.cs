// Stand-in for Unity's player loop: the scene's objects, message dispatch in Unity's order, coroutines,
// Invoke, deferred destruction. `UnityEngine.StandIn.Player` lets a host (example/, tests) play Unity's part.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Drives the imitated player loop. Each Frame advances Time and runs pending Starts, then the
    /// fixed steps with FixedUpdate and Rigidbody stepping. It then runs Update, coroutines, due
    /// Invoke and delayed calls, LateUpdate, canvas and render events and end-of-frame coroutines,
    /// and finally destroys what was queued. Messages are found by reflection and cached per type
    /// and name, and each coroutine keeps a stack of nested iterators. Player lets a host run
    /// start-up methods, frames and quitting.
    /// </summary>
    internal static class Scene
    {
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<Object> assets = new List<Object>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static readonly HashSet<Object> awake = new HashSet<Object>();
        internal static readonly HashSet<Object> started = new HashSet<Object>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Invocation> invokes = new List<Invocation>();
        internal static int cloneIds;
        static readonly List<(float at, Action action)> delayed = new List<(float, Action)>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal class Invocation { public MonoBehaviour target; public string method; public float at; public float repeat; }

        internal static MethodInfo FindMethod(Type type, string name)
        {
            lock (methods)
            {
                if (methods.TryGetValue((type, name), out var m)) return m;
                for (var t = type; t != null && t != typeof(Object) && m == null; t = t.BaseType)
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(mi => mi.Name == name && mi.GetParameters().Length <= 1 && !mi.IsGenericMethodDefinition);
                return methods[(type, name)] = m;
            }
        }

        // calls a Unity message; a coroutine message (IEnumerator Start) starts as a coroutine
        internal static bool Invoke(Object target, string name, object arg)
        {
            var m = FindMethod(target.GetType(), name);
            if (m == null) return false;
            try
            {
                var result = m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg });
                if (result is IEnumerator e && target is MonoBehaviour mb) StartCoroutine(mb, e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex, target); }
            return true;
        }

        internal static bool IsAwake(Object o) => awake.Contains(o);

        // Unity's serializer hands a new component its serialized fields filled: strings empty, lists and arrays
        // empty, [Serializable] classes (UnityEvents among them) created, their own fields likewise
        internal static void FillSerializedFields(object target, Type stopAt, int depth = 0)
        {
            if (depth > 7) return;
            for (var t = target.GetType(); t != null && t != stopAt && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized || (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) || f.GetValue(target) != null) continue;
                    var ft = f.FieldType;
                    object v = null;
                    if (ft == typeof(string)) v = "";
                    else if (ft.IsArray && ft.GetArrayRank() == 1) v = Array.CreateInstance(ft.GetElementType(), 0);
                    else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>)) v = Activator.CreateInstance(ft);
                    else if (ft.IsClass && !ft.IsAbstract && ft.IsSerializable && !typeof(Object).IsAssignableFrom(ft) && !typeof(Delegate).IsAssignableFrom(ft) && ft.GetConstructor(Type.EmptyTypes) != null)
                    {
                        v = Activator.CreateInstance(ft);
                        FillSerializedFields(v, typeof(object), depth + 1);
                    }
                    if (v != null) f.SetValue(target, v);
                }
        }

        internal static void Wake(Component c)
        {
            if (!c || !c.gameObject.activeInHierarchy) return;
            if (awake.Add(c)) Invoke(c, "Awake", null);
            if (c && (!(c is Behaviour b) || b.enabled) && c.gameObject.activeInHierarchy) Invoke(c, "OnEnable", null);
        }

        internal static IEnumerable<GameObject> Tree(GameObject root)
        {
            yield return root;
            foreach (var child in root.transform.Children.ToArray())
                foreach (var g in Tree(child.gameObject)) yield return g;
        }

        internal static Dictionary<GameObject, bool> ActiveStates(GameObject root) => Tree(root).ToDictionary(g => g, g => g.activeInHierarchy);

        internal static void ApplyActiveChanges(Dictionary<GameObject, bool> before)
        {
            foreach (var pair in before)
            {
                var g = pair.Key;
                if (!g) continue;
                var now = g.activeInHierarchy;
                if (now == pair.Value) continue;
                foreach (var c in g.components.ToArray())
                {
                    if (!c) continue;
                    if (now) Wake(c);
                    else
                    {
                        if (awake.Contains(c) && (!(c is Behaviour b) || b.enabled)) Invoke(c, "OnDisable", null);
                        if (c is MonoBehaviour mb) StopCoroutines(mb, co => true);
                    }
                }
            }
        }

        internal static void DestroyComponent(Component c, bool wasActive)
        {
            if (c.destroyed) return;
            if (awake.Contains(c))
            {
                if (wasActive && (!(c is Behaviour b) || b.enabled)) Invoke(c, "OnDisable", null);
                Invoke(c, "OnDestroy", null);
            }
            if (c is MonoBehaviour mb)
            {
                StopCoroutines(mb, co => true);
                invokes.RemoveAll(i => i.target == mb);
            }
            c.gameObject.components.Remove(c);
            c.destroyed = true;
            awake.Remove(c);
            started.Remove(c);
        }

        // as Unity: the object called on is always searched; its children only while active below it (an inactive
        // object's own active children are found: PortfolioVC and PortfolioModeVC look theirs up once they're off), unless includeInactive
        internal static IEnumerable<Component> InChildren(GameObject g, Type type, bool includeInactive, bool self = true)
        {
            if (!includeInactive && !self && !g.activeSelf) yield break;
            foreach (var c in g.components.ToArray())
                if (c && type.IsInstanceOfType(c)) yield return c;
            foreach (var child in g.transform.Children.ToArray())
                foreach (var c in InChildren(child.gameObject, type, includeInactive, false)) yield return c;
        }

        internal static IEnumerable<Component> InParents(GameObject g, Type type, bool includeInactive)
        {
            for (var t = g.transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                foreach (var c in t.gameObject.components.ToArray())
                    if (c && type.IsInstanceOfType(c)) yield return c;
            }
        }

        /// <summary>
        /// The coroutine starts even when the owner's object is inactive, whereas Unity logs an
        /// error and does not start it.
        /// </summary>
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner, routine = routine, methodName = MethodName(routine) };
            co.stack.Push(routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        static string MethodName(IEnumerator routine)
        {
            var n = routine.GetType().Name; // compiler names iterators "<Name>d__N"
            return n.StartsWith("<") && n.IndexOf('>') > 1 ? n.Substring(1, n.IndexOf('>') - 1) : n;
        }

        internal static void StopCoroutines(MonoBehaviour owner, Func<Coroutine, bool> which)
        {
            foreach (var co in coroutines.Where(c => c.owner == owner && which(c)).ToArray()) co.stopped = true;
        }

        // advances a coroutine until it waits; returns true while it is still running
        static void Step(Coroutine co)
        {
            while (!co.stopped && co.stack.Count > 0)
            {
                var top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex, co.owner); co.stopped = true; break; }
                if (!moved) { co.stack.Pop(); continue; }
                var y = top.Current;
                co.waitFor = null;
                co.waitUntil = 0;
                co.endOfFrame = false;
                switch (y)
                {
                    case null: return;
                    case WaitForSeconds w: co.waitUntil = Time.time + w.seconds; return;
                    case WaitForSecondsRealtime w: co.waitUntilRealtime = Time.realtimeSinceStartup + w.waitTime; co.waitFor = w; return;
                    case WaitForEndOfFrame _: co.endOfFrame = true; return;
                    case IEnumerator nested: co.stack.Push(nested); continue;
                    case Coroutine other: co.waitFor = other; return;
                    // WaitForFixedUpdate lands here. As a result, the coroutine resumes at the
                    // next coroutine pass after Update, rather than after a fixed step as in
                    // Unity.
                    default: co.waitFor = y; return;
                }
            }
            co.done = true;
        }

        static bool Waiting(Coroutine co)
        {
            if (co.waitUntil > Time.time) return true;
            switch (co.waitFor)
            {
                case WaitForSecondsRealtime _: return co.waitUntilRealtime > Time.realtimeSinceStartup;
                case Coroutine other: return !other.done && !other.stopped;
                case CustomYieldInstruction c: return c.keepWaiting;
                case AsyncOperation op: return !op.isDone;
                case System.Threading.Tasks.Task t: return !t.IsCompleted;
                default: return false;
            }
        }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (var co in coroutines.ToArray())
            {
                if (co.stopped || co.done || co.endOfFrame != endOfFrame || !co.owner) { if (!co.owner) co.stopped = true; continue; }
                if (Waiting(co)) continue;
                Step(co);
            }
            coroutines.RemoveAll(c => c.stopped || c.done);
        }

        internal static void AddInvoke(MonoBehaviour target, string method, float time, float repeat) =>
            invokes.Add(new Invocation { target = target, method = method, at = Time.time + time, repeat = repeat });

        internal static void Delay(float t, Action action) => delayed.Add((Time.time + t, action));

        static IEnumerable<MonoBehaviour> LiveBehaviours()
        {
            foreach (var g in gameObjects.ToArray())
            {
                if (!g || !g.activeInHierarchy) continue;
                foreach (var c in g.components.ToArray())
                    if (c is MonoBehaviour mb && mb && mb.enabled && awake.Contains(mb)) yield return mb;
            }
        }

        static void Broadcast(string message)
        {
            foreach (var mb in LiveBehaviours())
                if (mb && mb.isActiveAndEnabled && started.Contains(mb)) Invoke(mb, message, null);
        }

        internal static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            StandIn.InputState.NewFrame();
            // Start before a behaviour's first Update: those made during another's Start are started in this pass too
            for (var more = true; more;)
            {
                more = false;
                foreach (var mb in LiveBehaviours())
                    if (mb && mb.isActiveAndEnabled && started.Add(mb)) { more = true; Invoke(mb, "Start", null); }
            }
            Time.fixedStep = true;
            // The number of steps has no cap. A long deltaTime runs every fixed step it covers,
            // whereas Unity limits a frame's steps through Time.maximumDeltaTime.
            for (Time.fixedAccumulator += deltaTime; Time.fixedAccumulator >= Time.fixedDeltaTime; Time.fixedAccumulator -= Time.fixedDeltaTime)
            {
                Broadcast("FixedUpdate");
                foreach (var g in gameObjects.ToArray()) // the physics step after the scripts' (bodies move)
                    if (g) foreach (var c in g.components.ToArray()) if (c is Rigidbody body && body) body.Step(Time.fixedDeltaTime);
            }
            Time.fixedStep = false;
            Broadcast("Update");
            RunCoroutines(false);
            foreach (var inv in invokes.Where(i => i.at <= Time.time).ToArray())
            {
                if (inv.repeat > 0) inv.at += inv.repeat; else invokes.Remove(inv);
                if (inv.target && inv.target.isActiveAndEnabled) Invoke(inv.target, inv.method, null);
            }
            foreach (var d in delayed.Where(d => d.at <= Time.time).ToArray()) { delayed.Remove(d); d.action(); }
            Broadcast("LateUpdate");
            Canvas.SendWillRenderCanvases();
            Application.RaiseBeforeRender();
            Rendering.RenderPipelineManager.RenderCameras();
            RunCoroutines(true);
            // Queued destruction happens here, after rendering and the end-of-frame coroutines,
            // whereas Unity destroys after the Update loop and before rendering.
            DestroyPending();
        }

        internal static void DestroyPending()
        {
            while (pendingDestroy.Count > 0)
            {
                var list = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (var o in list) if (o) o.DestroyNow();
            }
        }

        internal static void Clear()
        {
            foreach (var g in gameObjects.ToArray()) if (g && g.transform.parent == null) g.DestroyNow();
            foreach (var a in assets.ToArray()) if (a) a.DestroyNow();
            gameObjects.Clear(); assets.Clear(); pendingDestroy.Clear(); awake.Clear(); started.Clear();
            coroutines.Clear(); invokes.Clear(); delayed.Clear();
        }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal string methodName;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitFor;
        internal float waitUntil, waitUntilRealtime;
        internal bool endOfFrame, stopped, done;
    }
    public sealed class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime { get; set; }
        float until = -1;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < until) return true;
                until = -1;
                return false;
            }
        }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }
    public class AsyncOperation : YieldInstruction
    {
        bool done;
        public bool isDone { get => done; internal set { done = value; if (value) completed?.Invoke(this); } }
        /// <summary>
        /// Jumps straight from 0 to 1 here, whereas Unity reports values in between while an
        /// operation runs.
        /// </summary>
        public float progress => done ? 1f : 0f;
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed;
    }
}

namespace UnityEngine.StandIn
{
    // What the Unity editor/player does around the project's code: start-up methods, frames, quitting.
    public static class Player
    {
        static readonly RuntimeInitializeLoadType[] order =
        {
            RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
            RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad, RuntimeInitializeLoadType.AfterSceneLoad
        };

        // runs the [RuntimeInitializeOnLoadMethod]s of the given load types, in Unity's order
        public static void RunInitializeOnLoadMethods(Assembly assembly, params RuntimeInitializeLoadType[] loadTypes)
        {
            var found = assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(x => x.a != null && !x.m.ContainsGenericParameters && x.m.GetParameters().Length == 0)
                .ToList();
            foreach (var type in order.Where(loadTypes.Contains))
                foreach (var (m, _) in found.Where(x => x.a.loadType == type))
                {
                    try { m.Invoke(null, null); }
                    catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
                }
        }

        public static void Frame(float deltaTime = 1f / 60f) => Scene.Frame(deltaTime);

        public static void Frames(int count, float deltaTime = 1f / 60f)
        {
            for (var i = 0; i < count; i++) Scene.Frame(deltaTime);
        }

        // runs frames until the condition holds or the time (in seconds of wall clock) runs out
        public static bool FramesUntil(Func<bool> condition, float timeoutSeconds = 10f, float deltaTime = 1f / 60f)
        {
            var until = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (!condition())
            {
                if (DateTime.UtcNow > until) return false;
                Scene.Frame(deltaTime);
                System.Threading.Thread.Sleep(1);
            }
            return true;
        }

        // OnApplicationQuit, Application.quitting, then every object is destroyed
        public static void Quit()
        {
            foreach (var g in Scene.gameObjects.ToArray())
                if (g) foreach (var c in g.components.ToArray()) if (c is MonoBehaviour && c) Scene.Invoke(c, "OnApplicationQuit", null);
            Application.RaiseQuitting();
            Reset();
        }

        // destroys everything and starts time again (between tests)
        public static void Reset()
        {
            Scene.Clear();
            Time.Reset();
        }
    }
}
