/*
 * Runs an action once a condition becomes true. A coroutine on the given MonoBehaviour checks the
 * predicate, waits one frame while it is false, then calls the action. The first check runs as
 * soon as the coroutine starts.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Wild.UnityExtensions {
    public static class MonoBehaviorExtensions {
        static IEnumerator _When(Func<bool> predicate, Action action) {
            while (!predicate()) {
                yield return null;
            }
            action();
        }

        static IEnumerator _When(Func<bool> predicate, Action action, Action<Exception> error) {
            while (true) {
                // C# forbids yield inside a try that has a catch, so the predicate result is
                // stored and the yield happens outside it. If the predicate throws, the coroutine
                // ends through error without running the action.
                bool callPredicate = false;
                try {
                    callPredicate = predicate();
                } catch (Exception e) {
                    error(e);
                    yield break;
                }

                if (callPredicate) {
                    break;
                } else {
                    yield return null;
                }
            }
            action();
        }

        public static Coroutine When(this MonoBehaviour behavior, Func<bool> predicate, Action action) {
            return behavior.StartCoroutine(_When(predicate, action));
        }

        public static Coroutine When(this MonoBehaviour behaviour, Func<bool> predicate, Action action, Action<Exception> error) {
            return behaviour.StartCoroutine(_When(predicate, action, error));
        }
    }
}
