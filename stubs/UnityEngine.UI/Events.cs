// Stand-in for UnityEngine.Events (UnityEvent, UnityEvent<T>, UnityAction, UnityAction<T>): runtime listeners are
// kept and called in the order they were added. Persistent (inspector-set) listeners, a method of an object, are
// set by a host as the editor sets them (UnityEditor.Events.UnityEventTools.AddVoidPersistentListener), called
// before the runtime ones and copied by Instantiate aimed at the copy's own objects.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    [Serializable]
    public abstract class UnityEventBase
    {
        readonly List<Delegate> listeners = new List<Delegate>();
        readonly List<(Object target, MethodInfo method)> persistent = new List<(Object target, MethodInfo method)>();
        public int GetPersistentEventCount() => persistent.Count;
        internal void AddPersistent(Object target, MethodInfo method) => persistent.Add((target, method));
        // a copy for Instantiate: the runtime listeners stay behind, the persistent ones aim at the copies of their targets
        internal UnityEventBase Copy(IDictionary<object, object> map)
        {
            var copy = (UnityEventBase)Activator.CreateInstance(GetType(), true);
            foreach (var (target, method) in persistent) copy.persistent.Add((map.TryGetValue(target, out var t) ? (Object)t : target, method));
            return copy;
        }
        // the persistent calls of a living target, with the event's arguments or none (a void call)
        internal void CallPersistent(params object[] args)
        {
            foreach (var (target, method) in persistent.ToArray())
                if (target)
                    try { method.Invoke(target, method.GetParameters().Length == 0 ? null : args); }
                    catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
        public void RemoveAllListeners() => listeners.Clear();
        internal void Add(Delegate d) { if (d != null) listeners.Add(d); }
        internal void Remove(Delegate d) => listeners.RemoveAll(l => l.Equals(d));
        // listeners added or removed while the event runs take effect from the next Invoke, as in Unity
        internal IEnumerable<T> Calls<T>() where T : Delegate { foreach (var l in listeners.ToArray()) yield return (T)l; }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() { CallPersistent(); foreach (var c in Calls<UnityAction>()) c(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0) { CallPersistent(arg0); foreach (var c in Calls<UnityAction<T0>>()) c(arg0); }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1) { CallPersistent(arg0, arg1); foreach (var c in Calls<UnityAction<T0, T1>>()) c(arg0, arg1); }
    }
}

namespace UnityEditor.Events
{
    public static class UnityEventTools
    {
        // a listener set in the inspector: a method of an object taking none of the event's arguments
        public static void AddVoidPersistentListener(UnityEngine.Events.UnityEventBase unityEvent, UnityEngine.Events.UnityAction call)
            => unityEvent.AddPersistent((UnityEngine.Object)call.Target, call.Method);
    }
}
