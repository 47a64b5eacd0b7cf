/*
 * Read-only view of a contiguous range of an existing IReadOnlyList, holding the list and a start
 * offset rather than a copy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Wild
{
	public struct ReadOnlySlice<T> : IReadOnlyList<T>
	{
		IReadOnlyList<T> list;
		int start;

		/// <summary>
		/// Takes the rest of the list; a list of 5 with start 2 gives a count of 3.
		/// </summary>
		public ReadOnlySlice(IReadOnlyList<T> list, int start) : this(list, start, list.Count - start) { }
		
		public ReadOnlySlice(IReadOnlyList<T> list, int start, int count)
		{
			// start must be a valid index, so an empty list cannot be sliced even with a count of
			// 0.
			if (start < 0 || start >= list.Count)
			{
				throw new IndexOutOfRangeException("start out of bounds");
			}
			if (start + count > list.Count)
			{
				throw new IndexOutOfRangeException("slice extends past list bounds");
			}
			
			this.list = list;
			this.start = start;
			Count = count;
		}

		public int Count { get; set; }

		public T this[int index]
		{
			get 
			{
				// Only the upper bound is checked here; a negative index is offset by start and
				// passed to the underlying list.
				if (index >= Count)
				{
					throw new IndexOutOfRangeException();
				}

				return list[start + index];
			}
		}
		
		public IEnumerator<T> GetEnumerator()
		{
			// LINQ Skip and Take walk from the list's beginning on each enumeration rather than
			// indexing directly.
			return list.Skip(start).Take(Count).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
