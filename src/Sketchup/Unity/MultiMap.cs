/*
 * Keeps a collection of values per key and shows them to callers as one flat collection of
 * key/value pairs. Add and AddItem go through GetOrCreateCollection, which makes a new C the first
 * time a key is seen. Count adds up the sizes of every key's collection. Enumeration and CopyTo
 * walk the keys in dictionary order and produce one pair per value.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using System;

namespace Sketchup.Unity
{
	internal class MultiMap<K, C, V> :
		ICollection<KeyValuePair<K, V>>, IEnumerable<KeyValuePair<K, V>>
		where C : ICollection<V>, new()
	{
		Dictionary<K, C> map;
		public int          Count      { get { return map.Sum(kvp => kvp.Value.Count); } }

		public bool         IsReadOnly { get { return false; } }

		public void Add(KeyValuePair<K, V> item)
		{
			GetOrCreateCollection(item.Key).Add(item.Value);
		}

		public void Clear()
		{
			map.Clear();
		}

		public void CopyTo(KeyValuePair<K, V>[] array, int arrayIndex)
		{
			foreach (var kvp in map)
			{
				using (var values = kvp.Value.GetEnumerator())
				{
					while (values.MoveNext())
					{
						var v = values.Current;
						// The array needs room for Count pairs starting at arrayIndex; if it has
						// less, this write throws IndexOutOfRangeException partway through the
						// copy.
						array[arrayIndex++] = new KeyValuePair<K, V>(kvp.Key, v);
					}
				}
			}
		}

		public bool Contains(KeyValuePair<K, V> item)
		{
			return map.TryGetValue(item.Key, out var collection) && collection.Contains(item.Value);
		}

		public bool Remove(KeyValuePair<K, V> item)
		{
			// An unknown key returns false without creating a collection, and removing a key's
			// last value still leaves its collection in the map.
			return map.TryGetValue(item.Key, out var collection) && collection.Remove(item.Value);
		}

		public IEnumerator<KeyValuePair<K, V>> GetEnumerator()
		{
			using (var mapEnumerator = map.GetEnumerator())
			{
				while (mapEnumerator.MoveNext())
				{
					var current = mapEnumerator.Current;
					using (var eEnumerator = current.Value.GetEnumerator())
					{
						while (eEnumerator.MoveNext())
						{
							var e = eEnumerator.Current;
							yield return new KeyValuePair<K, V>(current.Key, e);
						}
					}
				}
			}
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

        public bool IsEmpty { get { return this.map.Count == 0; } }

		public MultiMap()
		{
			this.map = new Dictionary<K, C>();
		}

		C GetOrCreateCollection(K key)
		{
			C collection;
			if (!map.TryGetValue(key, out collection))
			{
				map[key] = collection = new C();
			}

			return collection;
		}

		public void AddItem(K key, V value)
		{
			var collection = GetOrCreateCollection(key);
			collection.Add(value);
		}

		public IEnumerable<KeyValuePair<K, C>> KeyValues { get { return map; } }
	}
}
