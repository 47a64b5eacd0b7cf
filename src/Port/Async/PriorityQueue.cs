/*
 * Queues items under a lock and hands them out from the front, returning default when empty. A
 * push with weight above zero re-sorts the whole list by descending weight; other pushes just
 * append.
 */
using System;
using System.Collections.Generic;

namespace Port.Async
{
	/**
		PriorityQueue<T>
		
		Items pushed with a weight above zero are sorted by descending weight.
	*/
	internal class PriorityQueue<T> 
	{
		private struct Item
		{
			public T t;
			public float weight;

			public Item(T t, float weight = 0) 
			{
				this.t = t;
				this.weight = weight;
			}
		}

		private readonly Action<T> _onPush;
		private object _lock = new object();
		private readonly List<Item> _list = new List<Item>();

		private static Comparison<Item> descendingWeightCmp = (a, b) => b.weight.CompareTo(a.weight);

		public PriorityQueue( Action<T> onPush = null ) { _onPush = onPush; }

		public void Push( T t, float weight = 0 )
		{
			lock ( _lock )
			{
				_list.Add( new Item(t, weight) );
				// List.Sort is not stable, so this re-sort can reorder items of equal weight,
				// including earlier zero-weight ones.
				if ( weight > 0 ) _list.Sort( descendingWeightCmp );
			}

			// The callback runs outside the lock, so a slow callback does not hold up other pushes
			// and pops.
			if ( _onPush != null ) _onPush(t);
		}

		public T Pop()
		{
			lock (_lock)
			{
				if (_list.Count < 1) { return default; }

				Item i = _list[0];
				_list.RemoveAt( 0 );
				return i.t;
			}
		}
	}
}
