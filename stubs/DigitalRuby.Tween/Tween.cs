// Stand-in for DigitalRuby.Tween (Digital Ruby's tween asset): TweenFactory, the GameObject.Tween extensions,
// Float/Vector2/Vector3/Quaternion tweens and the cubic scale functions. Tweens really run: a hidden
// "DigitalRubyTween" object advances them by Time.deltaTime every Update, calls progress with the
// interpolated value and completion at the end. A new tween under the same key stops the old one.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DigitalRuby.Tween
{
    /// <summary>
    /// The real DigitalRuby.Tween also has a Paused state, with Pause and Resume on tweens; this
    /// stub has only Running and Stopped.
    /// </summary>
    public enum TweenState { Running, Stopped }

    public enum TweenStopBehavior { DoNotModify, Complete }

    public interface ITween
    {
        object Key { get; }
        TweenState State { get; }
        void Stop(TweenStopBehavior stopBehavior);
        bool Update(float elapsedTime);
    }

    public interface ITween<T> : ITween where T : struct
    {
        T CurrentValue { get; }
        float CurrentProgress { get; }
    }

    public class Tween<T> : ITween<T> where T : struct
    {
        readonly Func<T, T, float, T> lerpFunc;
        float currentTime, duration;
        Func<float, float> scaleFunc;
        Action<ITween<T>> progressCallback, completionCallback;
        T start, end, currentValue;

        public Tween(Func<T, T, float, T> lerpFunc) { this.lerpFunc = lerpFunc; State = TweenState.Stopped; }

        public object Key { get; set; }
        public GameObject GameObject { get; set; }
        public TweenState State { get; private set; }
        public float Delay { get; set; }
        public float CurrentTime => currentTime;
        public float Duration => duration;
        public T StartValue => start;
        public T EndValue => end;
        public T CurrentValue => currentValue;
        public float CurrentProgress { get; private set; }

        public Tween<T> Setup(T start, T end, float duration, Func<float, float> scaleFunc, Action<ITween<T>> progress, Action<ITween<T>> completion = null)
        {
            this.scaleFunc = scaleFunc ?? TweenScaleFunctions.Linear;
            progressCallback = progress;
            completionCallback = completion;
            this.start = start;
            this.end = end;
            this.duration = duration;
            currentTime = 0f;
            currentValue = start;
            return this;
        }

        public void Start()
        {
            if (State == TweenState.Running) return;
            if (duration <= 0f && Delay <= 0f)
            {
                // nothing to animate: straight to the end
                currentValue = end;
                CurrentProgress = 1f;
                progressCallback?.Invoke(this);
                completionCallback?.Invoke(this);
                return;
            }
            State = TweenState.Running;
            UpdateValue();
        }

        public void Stop(TweenStopBehavior stopBehavior)
        {
            if (State == TweenState.Stopped) return;
            State = TweenState.Stopped;
            if (stopBehavior != TweenStopBehavior.Complete) return;
            currentTime = duration;
            UpdateValue();
            var done = completionCallback;
            completionCallback = null;
            done?.Invoke(this);
        }

        // advances the tween; true once it has finished (and can be dropped)
        public bool Update(float elapsedTime)
        {
            if (State == TweenState.Stopped) return true;
            if (!ReferenceEquals(GameObject, null) && GameObject == null) { State = TweenState.Stopped; return true; }
            currentTime += elapsedTime;
            if (Delay > 0f)
            {
                if (currentTime <= Delay) return false;
                currentTime -= Delay;
                Delay = 0f;
            }
            if (currentTime >= duration) { Stop(TweenStopBehavior.Complete); return true; }
            UpdateValue();
            return false;
        }

        void UpdateValue()
        {
            CurrentProgress = scaleFunc(duration <= 0f ? 1f : Mathf.Clamp01(currentTime / duration));
            currentValue = lerpFunc(start, end, CurrentProgress);
            progressCallback?.Invoke(this);
        }
    }

    public class FloatTween : Tween<float> { public FloatTween() : base((a, b, t) => a + (b - a) * t) { } }
    public class Vector2Tween : Tween<Vector2> { public Vector2Tween() : base(Vector2.LerpUnclamped) { } }
    public class Vector3Tween : Tween<Vector3> { public Vector3Tween() : base(Vector3.LerpUnclamped) { } }
    public class QuaternionTween : Tween<Quaternion> { public QuaternionTween() : base(Quaternion.LerpUnclamped) { } }

    public static class TweenFactory
    {
        static readonly List<ITween> tweens = new List<ITween>();
        static GameObject root;

        public static TweenStopBehavior AddKeyStopBehavior = TweenStopBehavior.DoNotModify;

        // the object whose Update drives the tweens (as the asset's own hidden "DigitalRubyTween" object)
        sealed class TweenFactoryBehaviour : MonoBehaviour { void Update() => TweenFactory.Update(); }

        static void EnsureCreated()
        {
            if (root) return;
            if (!ReferenceEquals(root, null)) tweens.Clear(); // the scene was torn down under the tweens
            root = new GameObject("DigitalRubyTween") { hideFlags = HideFlags.HideAndDontSave };
            root.AddComponent<TweenFactoryBehaviour>();
            UnityEngine.Object.DontDestroyOnLoad(root);
        }

        public static void Update()
        {
            var dt = Time.deltaTime;
            for (var i = tweens.Count - 1; i >= 0; i--)
            {
                if (i >= tweens.Count) continue;
                var t = tweens[i];
                if (t.Update(dt) && i < tweens.Count && tweens[i] == t) tweens.RemoveAt(i);
            }
        }

        public static void AddTween(ITween tween)
        {
            EnsureCreated();
            if (tween.Key != null) RemoveTweenKey(tween.Key, AddKeyStopBehavior);
            tweens.Add(tween);
        }

        public static bool RemoveTween(ITween tween, TweenStopBehavior stopBehavior)
        {
            tween.Stop(stopBehavior);
            return tweens.Remove(tween);
        }

        public static bool RemoveTweenKey(object key, TweenStopBehavior stopBehavior)
        {
            if (key == null) return false;
            var found = false;
            for (var i = tweens.Count - 1; i >= 0; i--)
                if (i < tweens.Count && Equals(tweens[i].Key, key))
                {
                    var t = tweens[i];
                    t.Stop(stopBehavior);
                    tweens.Remove(t);
                    found = true;
                }
            return found;
        }

        public static void Clear() => tweens.Clear();

        static TTween Start<TTween, T>(TTween t, object key, T start, T end, float duration, Func<float, float> scaleFunc, Action<ITween<T>> progress, Action<ITween<T>> completion, GameObject owner = null)
            where TTween : Tween<T> where T : struct
        {
            t.Key = key;
            t.GameObject = owner;
            t.Setup(start, end, duration, scaleFunc, progress, completion);
            t.Start();
            AddTween(t);
            return t;
        }

        public static FloatTween Tween(object key, float start, float end, float duration, Func<float, float> scaleFunc, Action<ITween<float>> progress, Action<ITween<float>> completion = null)
            => Start(new FloatTween(), key, start, end, duration, scaleFunc, progress, completion);
        public static Vector2Tween Tween(object key, Vector2 start, Vector2 end, float duration, Func<float, float> scaleFunc, Action<ITween<Vector2>> progress, Action<ITween<Vector2>> completion = null)
            => Start(new Vector2Tween(), key, start, end, duration, scaleFunc, progress, completion);
        public static Vector3Tween Tween(object key, Vector3 start, Vector3 end, float duration, Func<float, float> scaleFunc, Action<ITween<Vector3>> progress, Action<ITween<Vector3>> completion = null)
            => Start(new Vector3Tween(), key, start, end, duration, scaleFunc, progress, completion);
        public static QuaternionTween Tween(object key, Quaternion start, Quaternion end, float duration, Func<float, float> scaleFunc, Action<ITween<Quaternion>> progress, Action<ITween<Quaternion>> completion = null)
            => Start(new QuaternionTween(), key, start, end, duration, scaleFunc, progress, completion);

        // GameObject.Tween: the key is scoped to the object, and the tween dies with it
        internal static TTween OnObject<TTween, T>(GameObject obj, TTween t, object key, T start, T end, float duration, Func<float, float> scaleFunc, Action<ITween<T>> progress, Action<ITween<T>> completion)
            where TTween : Tween<T> where T : struct
            => Start(t, (obj, key), start, end, duration, scaleFunc, progress, completion, obj);
    }

    public static class GameObjectTweenExtensions
    {
        public static FloatTween Tween(this GameObject obj, object key, float start, float end, float duration, Func<float, float> scaleFunc, Action<ITween<float>> progress, Action<ITween<float>> completion = null)
            => TweenFactory.OnObject(obj, new FloatTween(), key, start, end, duration, scaleFunc, progress, completion);
        public static Vector2Tween Tween(this GameObject obj, object key, Vector2 start, Vector2 end, float duration, Func<float, float> scaleFunc, Action<ITween<Vector2>> progress, Action<ITween<Vector2>> completion = null)
            => TweenFactory.OnObject(obj, new Vector2Tween(), key, start, end, duration, scaleFunc, progress, completion);
        public static Vector3Tween Tween(this GameObject obj, object key, Vector3 start, Vector3 end, float duration, Func<float, float> scaleFunc, Action<ITween<Vector3>> progress, Action<ITween<Vector3>> completion = null)
            => TweenFactory.OnObject(obj, new Vector3Tween(), key, start, end, duration, scaleFunc, progress, completion);
        public static QuaternionTween Tween(this GameObject obj, object key, Quaternion start, Quaternion end, float duration, Func<float, float> scaleFunc, Action<ITween<Quaternion>> progress, Action<ITween<Quaternion>> completion = null)
            => TweenFactory.OnObject(obj, new QuaternionTween(), key, start, end, duration, scaleFunc, progress, completion);
    }

    /// <summary>
    /// This stub has only Linear, CubicEaseOut and CubicEaseInOut; the real TweenScaleFunctions
    /// offers many more curves, such as the quadratic, quintic and sine eases.
    /// </summary>
    public static class TweenScaleFunctions
    {
        public static readonly Func<float, float> Linear = p => p;
        public static readonly Func<float, float> CubicEaseOut = p => { var f = p - 1f; return f * f * f + 1f; };
        public static readonly Func<float, float> CubicEaseInOut = p =>
        {
            if (p < 0.5f) return 4f * p * p * p;
            var f = 2f * p - 2f;
            return 0.5f * f * f * f + 1f;
        };
    }
}
