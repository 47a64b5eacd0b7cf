// Stand-in for UnityEngine.AnimationCurve/Keyframe (real Hermite evaluation, as Unity) and Animator (no animation
// clips are played here; its parameters are kept and read back).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
    }

    // outside its keys the curve holds the end values (Unity's default clamp)
    [Serializable]
    public class AnimationCurve
    {
        readonly List<Keyframe> k;
        public AnimationCurve() : this(Array.Empty<Keyframe>()) { } // what a serialized field left empty holds
        public AnimationCurve(params Keyframe[] keys) { k = (keys ?? Array.Empty<Keyframe>()).OrderBy(x => x.time).ToList(); }
        public int length => k.Count;

        // replaces the key at index and keeps the keys in time order; returns the key's new index
        public int MoveKey(int index, Keyframe key)
        {
            k.RemoveAt(index);
            var i = k.FindIndex(x => x.time > key.time);
            if (i < 0) i = k.Count;
            k.Insert(i, key);
            return i;
        }

        public float Evaluate(float time)
        {
            if (k.Count == 0) return 0f;
            if (time <= k[0].time) return k[0].value;
            if (time >= k[k.Count - 1].time) return k[k.Count - 1].value;
            var i = k.FindIndex(x => x.time > time) - 1;
            Keyframe a = k[i], b = k[i + 1];
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value; // stepped
            var dt = b.time - a.time;
            var t = (time - a.time) / dt;
            float t2 = t * t, t3 = t2 * t;
            return (2 * t3 - 3 * t2 + 1) * a.value + (t3 - 2 * t2 + t) * a.outTangent * dt + (-2 * t3 + 3 * t2) * b.value + (t3 - t2) * b.inTangent * dt;
        }
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, float> parameters = new Dictionary<string, float>();
        public void SetBool(string name, bool value) => parameters[name] = value ? 1f : 0f;
        public bool GetBool(string name) => parameters.TryGetValue(name, out var v) && v != 0f;
        // a trigger stays set until a transition would consume it; with no state machine here, until it is reset
        public void SetTrigger(string name) => parameters[name] = 1f;
        public void ResetTrigger(string name) => parameters[name] = 0f;
    }
}
