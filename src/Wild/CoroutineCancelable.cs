/*
 * Wraps a coroutine running on a MonoBehaviour as an ICancelable so it can be stopped through that
 * interface.
 */
using Port;
using System.Collections;
using UnityEngine;

namespace Wild
{
    public class CoroutineCancelable : ICancelable
    {
        MonoBehaviour executor;
        Coroutine coroutine;

        public CoroutineCancelable(MonoBehaviour executor, Coroutine coroutine)
        {
            this.executor = executor;
            this.coroutine = coroutine;
        }

        /// <summary>
        /// This overload starts the coroutine immediately on executor.
        /// </summary>
        public CoroutineCancelable(MonoBehaviour executor, IEnumerator enumerator)
        {
            this.executor = executor;
            coroutine = executor.StartCoroutine(enumerator);
        }

        public void Cancel()
        {
            // Stops the coroutine once and drops both references, so later calls do nothing; if
            // the executor has been destroyed, nothing is cleared.
            if (executor && coroutine != null) {
                executor.StopCoroutine(coroutine);
                executor = null;
                coroutine = null;
            }
        }

        /// <summary>
        /// True only after a successful Cancel or when built with a null coroutine; a coroutine
        /// that finishes on its own still reports false.
        /// </summary>
        public bool IsCanceled() => coroutine == null;
    }
}
