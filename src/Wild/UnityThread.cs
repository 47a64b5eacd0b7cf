using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace Wild
{
	// Runs actions handed over from other threads on Unity's main thread, in the next Update.
	public class UnityThread : MonoBehaviour
	{
		static UnityThread instance;
		static int mainThreadId = -1;
		static readonly List<Action> queued = new List<Action>();
		readonly List<Action> running = new List<Action>();

		/// <summary>
		/// Must be called on the main thread, since it records that thread's id. Later calls do
		/// nothing while the instance lives.
		/// </summary>
		public static void initUnityThread(bool visible = false)
		{
			if (instance != null)
				return;
			mainThreadId = Thread.CurrentThread.ManagedThreadId;
			GameObject obj = new GameObject("MainThreadExecuter");
			if (!visible)
				obj.hideFlags = HideFlags.HideAndDontSave;
			DontDestroyOnLoad(obj);
			instance = obj.AddComponent<UnityThread>();
		}

		public static void executeInUpdate(Action action)
		{
			if (action == null)
				throw new ArgumentNullException(nameof(action));
			lock (queued)
				queued.Add(action);
		}

		// runs action on the main thread and blocks until it is done (at once when already on the main thread)
		public static void ExecuteOnMainThreadAndWait(EventWaitHandle wait, Action action)
		{
			// Before initUnityThread, mainThreadId is -1, so every call queues.
			if (Thread.CurrentThread.ManagedThreadId == mainThreadId)
			{
				action();
				return;
			}
			// Set in finally so the waiting thread wakes even if action throws; the exception is
			// logged by Update, not passed back. Until an instance exists and updates, WaitOne
			// never returns.
			executeInUpdate(() =>
			{
				try { action(); }
				finally { wait.Set(); }
			});
			wait.WaitOne();
		}

		void Update()
		{
			lock (queued)
			{
				// Moving actions into running lets them run outside the lock; anything they queue
				// runs in the next Update.
				running.AddRange(queued);
				queued.Clear();
			}
			foreach (Action action in running)
			{
				try { action(); }
				catch (Exception e) { Debug.LogException(e); }
			}
			running.Clear();
		}

		void OnDestroy()
		{
			// Clears the instance so initUnityThread can create a new one.
			if (instance == this)
				instance = null;
		}
	}
}
