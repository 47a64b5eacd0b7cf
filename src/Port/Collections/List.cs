namespace Port.Collections
{
	/*
		These are intrusive linked-list structures: each Node carries both the data and the link, so nodes
		can be moved between lists without allocation.
	*/
	public struct List<T>
	{
		public class Node
		{
			public T    t;
			public Node next;
			public int  sort;

			/// <summary>
			/// Walks the chain to its end, which costs O(n). AddTail uses it so that a node already
			/// heading a chain brings the whole chain along.
			/// </summary>
			public Node   Tail()
			{
				Node n = this;
				
				while ( n.next != null ) 
					n = n.next;
				
				return n;
			}

			public bool LessThan( Node n ) { return sort < n.sort; }
		}

		/* List */
		
		public Node head;
		public Node tail;

		public bool empty => head == null;

		/** Iterator **/
		public struct Iterator
		{
			private Node n;

			public Iterator(Node n) { this.n = n; }

			public Node next()
			{
				Node c = n;
				if ( n != null ) n = n.next;
				return c;
			}
		}
		
		/// <summary>
		/// The caller must pass a head and tail that belong to the same chain. Nothing here checks
		/// it.
		/// </summary>
		public List( Node head, Node tail ) 
		{ 
			this.head = head;
			this.tail = tail;
		}

		public void SetDataToNull()
		{
			for ( Node n = head; n != null; n = n.next ) n.t = default( T );
		}

		public Iterator iterator() { return new Iterator( head ); }

		/*
			Append
			Add the 'src' to the end of this list and then empty 'src'.
		*/
		public void Append( ref List<T> src )
		{
			if ( src.empty ) return;

			if ( empty )
			{
				head = src.head;
				tail = src.tail;
			}
			else
			{
				tail.next = src.head;
				tail = src.tail;
			}

			// src is emptied so no node is reachable from two lists. This is why src is passed by
			// ref.
			src.head = src.tail = null;
		}

		public void AddTail( Node n )
		{
			if ( n == null ) return;

			if ( tail == null )
				head = n;
			else
				tail.next = n;

			// n may head a chain, so the tail is found by walking rather than set to n.
			tail = n.Tail();
		}

		public Node PopHead()
		{
			if ( head == null ) return null;

			Node n = head;
			head = head.next;
			// AddTail treats a null tail as "empty", so tail must become null when the last node
			// is popped.
			if ( head == null ) tail = null;
			n.next = null;

			return n;
		}

		/*
		    Insertion sort, ascending by the nodes' 'sort' value; equal values keep their order.
		*/
		public void Sort()
		{
			if ( head == null || head.next == null ) return;

			// The list is moved into src and rebuilt. Each node's next is cut before SortInsert so
			// that only one node is inserted at a time.
			List<T> src = new List<T>( head, tail );
			head = tail = null;
			AddTail( src.PopHead() );

			for ( Node x = src.head; x != null; )
			{
				var d = x;

				x = x.next;
				d.next = null;

				SortInsert( d );
			}
		}

		/*
		 * <summary>
		 * Cuts this list short to 'size', return the end that would have been clipped.
		 * <summary>
		 */
		public Node Clip(int size)
		{
			// Keeps the first size nodes and returns the rest. For example, Clip(2) on five nodes
			// keeps two and returns nodes 3 to 5. If size is at least the length, it returns null
			// and nothing changes.
			if ( head == null || size < 1 ) return null;

			// This is a down-counting index, not an array notation index.
			size--;

			Node src = head;

			while ( src.next != null )
			{
				if ( size == 0 )
				{
					Node clip = src.next;
					src.next = null;
					tail = src;
					return clip;
				}

				size--;
				src = src.next;
			}

			return null;
		}


		private void SortInsert( Node n )
		{
			if ( n == null ) return;

			// Empty List case.
			if ( head == null )
			{
				head = tail = n;
				return;
			}

			// Bottom List case.
			if ( n.LessThan( head) )
			{
				n.next = head;
				head = n;
				return;
			}

			// Middle List case.
			for ( Node last = head; last.next != null; last = last.next )
			{
				// The comparison is strict, so a node equal to existing ones goes after them. That
				// is what makes the sort stable.
				if ( n.LessThan( last.next ) )
				{
					n.next = last.next;
					last.next = n;
					return;
				}
			}

			// Top List case.
			tail.next = n;
			tail = n;
		}
	}
}
