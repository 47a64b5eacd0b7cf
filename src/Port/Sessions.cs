/*
 * Holds subscription data: each Subscription has an id, a name and a list of tool strings.
 * Subscriptions wraps a list of them with indexing, search and enumeration. Its Tools method
 * merges the tool lists of every subscription.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;

#pragma warning disable 0649 // unassigned fields

namespace Port
{
    public class Subscription {
        internal readonly List<string> _tools = new List<string>();
        public string id { get; internal set; }
        public IList<string> tools { get { return _tools.AsReadOnly (); } }
        public string name { get; internal set; }
    }

    public class Subscriptions : IEnumerable<Subscription>
    {
        internal readonly List<Subscription> _subscriptions = new List<Subscription>();
        internal void Clear() { _subscriptions.Clear(); }
        public int Count { get { return _subscriptions.Count; } }
        public Subscription this[int i] { get { return _subscriptions[i]; } }
        public Subscription Find(Predicate<Subscription> match)
        {
            return _subscriptions.Find(match);
        }
        /// <summary>
        /// Union of all tools with duplicates removed: ["a","b"] and ["b","c"] give three entries.
        /// HashSet gives no order guarantee for the result.
        /// </summary>
        public string[] Tools()
        {
            HashSet<string> uniqueTools = new HashSet<string>();

            foreach (Subscription subs in _subscriptions)
            {
                if (subs.tools != null)
                {
                    foreach (string tool in subs.tools)
                    {
                        uniqueTools.Add(tool);
                    }
                }
            }

            return uniqueTools.ToArray();
        }
        /// <summary>
        /// Reads by index and checks Count on every step instead of using List's enumerator. A
        /// change to the list during enumeration therefore does not throw, and items added
        /// meanwhile are yielded too.
        /// </summary>
        public IEnumerator<Subscription> GetEnumerator()
        {
            int i = 0;
            while (i < _subscriptions.Count)
                yield return _subscriptions[i++];
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

}
