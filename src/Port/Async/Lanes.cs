/*
 * Groups items into per-topic lanes of pooled linked-list nodes and hands them all out at once.
 * Push takes a free node, adds it to its topic's lane, which may re-sort by ascending sort value
 * and clip to a set length, and returns clipped nodes to the pool. PopTo moves the caller's list
 * into the pool, refills it from every lane, and drops lanes that stay empty. One lock guards
 * lanes and pool.
 */
using System.Collections.Generic;

namespace Port.Async
{
	/// <summary>
	/// A clipSize of zero or less turns clipping off; the default of 1 with sorting keeps one item
	/// per lane.
	/// </summary>
	internal class LaneRules
	{
		public int clipSize { get; set; }
		public bool clipping => clipSize > 0;
		public bool sorting { get; set; }

		public LaneRules()
		{
			clipSize = 1;
			sorting = true;
		}
		
		public LaneRules( int clipSize, bool sorting )
		{
			this.clipSize = clipSize;
			this.sorting = sorting;
		}
	}
	
	internal class Lanes<T>
	{
		private static LaneRules _defaultRules = new LaneRules();

		private class Lane 
		{
			public Collections.List<T> list;
			private LaneRules rules;
			public int emptyCount;
			
			public bool empty => list.empty;
			
			public Lane( LaneRules rules )
			{
				this.rules = rules;
			}

			public Collections.List<T>.Node Push( Collections.List<T>.Node n )
			{
				emptyCount = 0;
				
				list.AddTail( n );

				// With default rules, pushing sort 5 then sort 3 before a pop sorts to 3,5 and
				// Clip(1) keeps 3; on a tie the earlier item stays first, so the newer one is
				// clipped.
				if ( rules.sorting )
					list.Sort();

				if ( rules.clipping ) 
					return list.Clip( rules.clipSize );
				
				return null;
			}
		}

		private readonly object _lock = new object();
		private readonly Dictionary<string, Lane> _lanes = new Dictionary<string, Lane>();
		private readonly List<string> _removes = new List<string>();
		private Collections.List<T> _free;

		public void Push( string topic, T t, int sort, LaneRuleFactory fac = null )
		{
			if ( t == null) return;

			lock ( _lock )
			{
				Collections.List<T>.Node n = FreeNodeLocked();

				n.t = t;
				n.sort = sort;

				Lane lane;
				if ( !_lanes.TryGetValue(topic, out lane) )
				{
					lane = new Lane( NewRules(topic, fac) );
					_lanes[topic] = lane;
				}

				_free.AddTail( lane.Push( n ) );
			}
		}

		public void PopTo( ref Collections.List<T> list )
		{
			lock ( _lock )
			{
				_free.Append( ref list );
				
				_removes.Clear();

				foreach ( var kv in _lanes )
				{
					if ( kv.Value.empty )
					{
						kv.Value.emptyCount++;
						// A lane is counted once per PopTo that finds it empty and removed on the
						// sixth such call in a row; a push resets the count.
						if ( kv.Value.emptyCount > 5 )
						{
							_removes.Add( kv.Key );
						}
						continue;
					}
					
					list.Append( ref kv.Value.list );
				}

				if ( _removes.Count > 0 )
				{
					foreach ( string key in _removes ) 
						_lanes.Remove( key );

					_removes.Clear();
				}
			}
		}

		public void Recycle( ref Collections.List<T> list )
		{
			if ( list.empty ) return;
			
			list.SetDataToNull();
			
			lock ( _lock )
			{
				_free.Append( ref list );
			}
		}

		/// <summary>
		/// Callers hold _lock; reuses a pooled node, unlinked by PopHead, or allocates one when the
		/// pool is empty.
		/// </summary>
		private Collections.List<T>.Node FreeNodeLocked()
		{
			Collections.List<T>.Node n;
			n = _free.PopHead();
			return ( n == null ) ? new Collections.List<T>.Node() : n;
		}

		private static LaneRules NewRules( string topic, LaneRuleFactory fac )
		{
			LaneRules rules = fac?.RulesFor(topic);
			if (rules==null) rules = _defaultRules;
			return rules;
		}
	}
}
