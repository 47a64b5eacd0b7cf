/*
 * Serializable UnityEvent types taking one bool, int or float, for inspector-wired callbacks.
 */
using UnityEngine.Events;

namespace Wild {
    [System.Serializable] public class BoolEvent : UnityEvent<bool> {}
    [System.Serializable] public class IntEvent : UnityEvent<int> {}
    [System.Serializable] public class FloatEvent : UnityEvent<float> {}
}
