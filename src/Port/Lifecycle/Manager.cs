/*
 * Runs the SDK's registered parts through their life: openers on Open, updaters on each Update,
 * closers once on Close. Every list stays sorted by descending priority through Insert. Updaters
 * may be added or removed from other threads while Update runs, so Update works from a snapshot
 * rebuilt only after a change. Close clears the closer list, so a second Close calls nothing.
 */
using System;
using System.Collections.Generic;

namespace Port.Lifecycle
{
    /// <summary>
    /// Opens, updates and closes the SDK's parts, higher priority first (equal priorities in the order added).
    /// </summary>
    internal class Manager
    {
        private struct Entry<T>
        {
            public T Item;
            public int Priority;
        }

        private readonly List<Entry<IOpener>> openers = new List<Entry<IOpener>>();
        private readonly List<Entry<ICloser>> closers = new List<Entry<ICloser>>();
        private readonly List<Entry<IUpdater>> updaters = new List<Entry<IUpdater>>();
        /// <summary>
        /// Snapshot of the updaters used by Update; it is rebuilt only when changed is set.
        /// </summary>
        private IUpdater[] running = new IUpdater[0];
        private bool changed;

        public void AddOpener(IOpener opener, int priority = 0)
        {
            Insert(openers, opener, priority);
        }

        public void AddCloser(ICloser closer, int priority = 0)
        {
            Insert(closers, closer, priority);
        }

        public void AddUpdater(IUpdater updater, int priority = 0)
        {
            lock (updaters)
            {
                // Adding an updater that is already registered does nothing and does not call
                // OnAdded again.
                if (updaters.FindIndex(e => e.Item == updater) >= 0)
                    return;
                Insert(updaters, updater, priority);
                changed = true;
            }
            (updater as IManaged)?.OnAdded();
        }

        public void RemoveUpdater(IUpdater updater)
        {
            lock (updaters)
            {
                // OnRemoved is called only when something was actually removed.
                if (updaters.RemoveAll(e => e.Item == updater) == 0)
                    return;
                changed = true;
            }
            (updater as IManaged)?.OnRemoved();
        }

        public void Open(Api api)
        {
            foreach (var e in openers.ToArray())
                e.Item.Open(api);
        }

        public void Update()
        {
            IUpdater[] list;
            lock (updaters)
            {
                if (changed)
                {
                    // The rebuild happens under the lock, and the loop below runs outside it, so
                    // updaters may add or remove updaters during their own Update.
                    running = updaters.ConvertAll(e => e.Item).ToArray();
                    changed = false;
                }
                list = running;
            }
            foreach (var u in list)
            {
                // An updater removed earlier in this pass is skipped even though it is still in
                // the snapshot.
                if (!IsUpdating(u))
                    continue;
                try
                {
                    // An exception in one updater is logged and the rest still run.
                    u.Update();
                }
                catch (Exception e)
                {
                    Api.Logger?.LogError("Lifecycle.Update() " + u.GetType().Name + " error=" + e);
                }
            }
        }

        public void Close()
        {
            Entry<ICloser>[] list;
            lock (closers)
            {
                // Taking and clearing the list under the lock means each closer runs at most once,
                // in priority order.
                list = closers.ToArray();
                closers.Clear();
            }
            foreach (var e in list)
            {
                try
                {
                    e.Item.Close();
                }
                catch (Exception ex)
                {
                    Api.Logger?.LogError("Lifecycle.Close() " + e.Item.GetType().Name + " error=" + ex);
                }
            }
        }

        private bool IsUpdating(IUpdater updater)
        {
            lock (updaters)
                return updaters.FindIndex(e => e.Item == updater) >= 0;
        }

        private static void Insert<T>(List<Entry<T>> list, T item, int priority)
        {
            lock (list)
            {
                // Inserting before the first lower priority keeps equal priorities in the order
                // added: with [5, 0], adding 3 gives index 1, so [5, 3, 0]; adding 0 finds none
                // and appends.
                int i = list.FindIndex(e => e.Priority < priority);
                list.Insert(i < 0 ? list.Count : i, new Entry<T> { Item = item, Priority = priority });
            }
        }
    }
}
