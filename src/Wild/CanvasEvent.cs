/*
 * A serializable UnityEvent with a Canvas argument, so listeners can be assigned in the Inspector.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Wild {
    [System.Serializable] public class CanvasEvent : UnityEvent<Canvas> {}
}
