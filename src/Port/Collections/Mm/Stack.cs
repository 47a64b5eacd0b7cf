/*
 * Implements a growable array-backed stack. The first push allocates one slot; after that a full
 * array grows by growBy slots, so with the default 4 the capacity goes 1, 5, 9. Pop throws
 * EmptyStackException when empty, and Clear only resets the count, leaving old references in the
 * array until later pushes overwrite them.
 */
using System;

namespace Port.Collections.Mm
{
	public sealed class Stack<T>
	{
		private T[] records;
		private int size;

		public bool empty => size <= 0;
		public int Length => size;

		public T this[int index] => records[index];
		
		public int growBy = 4;
		
		public void Push(T t)
		{
			if ( records == null )
			{
				records = new T[1];
				records[0] = t;
				size = 1;
				return;
			}

			if ( size >= records.Length ) Grow( growBy );
			records[size] = t;
			++size;
		}
		
		public T Pop()
		{
			if ( size <= 0 ) throw new EmptyStackException();
			--size;
			return records[size];
		}

		public void Clear()
		{
			size = 0;
		}

		private void Grow( int amount )
		{
			// Copies only the first size entries; slots past them keep their default value.
			int length = 0;
			if ( records != null ) length = records.Length;

			T[] newl = new T[length + amount];
			if ( size > 0 )
				for ( int i = 0; i < size; ++i )
					newl[i] = records[i];

			records = newl;
		}
	}
	
	public class EmptyStackException : Exception
	{
		public EmptyStackException() : base( "The stack is empty" ) {}
	}
}
