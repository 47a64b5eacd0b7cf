using System;
using System.Collections.Generic;

namespace Port.Async
{
    /**
	 * <summary>
	 * Shuttle collects pushed items, keeping only the last 'max' when 'max' is above zero,
	 * plus items merged by key (the latest per key wins), and hands them all out in one go.
	 * </summary>
	 */
	public class Shuttle<T>
	{
		private int       _max;
		private object _lock = new object();
		private List<T>                   _pushed = new List<T>();
		private Dictionary<string, T>     _merge  = new Dictionary<string, T>();

		public Shuttle( int max = 0 ) { _max = max; }
		
		/// <summary>
		/// Null items are ignored. A null or empty key makes the item a plain push, subject to the
		/// size limit.
		/// </summary>
		public void Merge( T t, string merge )
		{
			if ( t == null ) return;

			lock ( _lock )
			{
				if ( string.IsNullOrEmpty( merge ) )
				{
					_pushed.Add( t );
					ClipPushed();
				}
				else
					_merge[merge] = t;
			}
		}

		/// <summary>
		/// Unlike PushSafe and Merge, this accepts null.
		/// </summary>
		public void Push( T t )
		{
			lock ( _lock )
			{
				_pushed.Add( t );
				ClipPushed();
			}
		}

		public int PushedCount() { lock ( _lock ) { return _pushed.Count; } }

		public void PushSafe( T t )
		{
			if ( t == null ) return;
			Push( t );
		}

		/// <summary>
		/// Drops the oldest items: with max 3 and 5 pushed, the first 2 go.
		/// </summary>
		private void ClipPushed()
		{
			if ( _max > 0 && _pushed != null && _pushed.Count > _max )
			{
				_pushed.RemoveRange( 0, _pushed.Count - _max );
			}
		}
		
		/*
		 * <summary>
		 * Returns the pushed list followed by the merged items, or null when both are empty.
		 * </summary>
		 */
		public List<T> PopFast()
		{
			lock ( _lock )
			{
				if ( _pushed == null || _pushed.Count < 1 )
				{
					if ( _merge.Count < 1 ) 
						return null;
				}

				// The internal list itself is handed out and replaced, so the caller owns it.
				// Merged items follow in dictionary order, which is not guaranteed.
				List<T> ret = _pushed;
				_pushed = new List<T>();

				if ( _merge.Count > 0 )
				{
					foreach ( var pair in _merge) ret.Add( pair.Value );
					_merge.Clear();
				}
				
				return ret;
			}
		}

		/**
		 * <summary>
		 * Moves all the pushed and merged items into 'dst', clearing it first if 'clear' is set.
		 * This returns true if _pushed.Count and/or _merge.Count > 0.
		 * </summary>
		 */
		public bool PopTo( List<T> dst, bool clear = true )
		{
			// dst is cleared outside the lock, so it must not be shared with other threads.
			if ( clear ) dst.Clear();

			lock ( _lock )
			{
				bool popped = false;

				if ( _pushed != null && _pushed.Count > 0 )
				{
					foreach ( var pair in _pushed ) dst.Add( pair );
					_pushed.Clear();
					popped = true;
				}

				if ( _merge.Count > 0 )
				{
					foreach ( var pair in _merge ) dst.Add( pair.Value );
					_merge.Clear();
					popped = true;
				}

				return popped;
			}
		}
		
		public T PopOne()
		{
			lock ( _lock )
			{
				// Only plain pushed items are taken here; merged ones wait for PopFast or PopTo.
				if ( _pushed.Count > 0 )
				{
					var t = _pushed[0];
					_pushed.RemoveAt( 0 );
					return t;
				}
			}

			return default;
		}
	}
	// LoggingShuttle<T>
	// Like Shuttle, without a size limit.
	
	internal class LoggingShuttle<T>
	{
		private object _lock = new object();
		private List<T> _pushed = new List<T>();
		private Dictionary<string, T> _merge = new Dictionary<string, T>();

		public void Merge( T t, string merge )
		{
			if (t == null) return;

			lock ( _lock )
			{
				if (string.IsNullOrEmpty(merge))
				{
					_pushed.Add(t);
				}
				else
				{
					_merge[merge] = t;
				}
			}
		}

		public void Push(T t)
		{
			lock ( _lock )
			{
				_pushed.Add(t);
			}
		}

		public void PushSafe( T t )
		{
			if ( t == null ) return;
			Push(t);
		}

		/// <summary>
		/// Always returns a list, which is empty when nothing was pushed or merged.
		/// </summary>
		public List<T> Pop()
		{
			lock ( _lock )
			{
				List<T> ret = _pushed;
				_pushed = new List<T>();
				if ( _merge.Count > 0 )
				{
					foreach ( var pair in _merge ) ret.Add( pair.Value );
					_merge.Clear();
				}

				return ret;
			}
		}
	}
}
