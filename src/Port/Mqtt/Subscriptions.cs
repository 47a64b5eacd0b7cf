using System.Collections.Generic;

namespace Port.Mqtt
{
	class Subscriptions
	{
		public int       Count => _subs.Count;

		/// <summary>
		/// This maps each sanitized topic to its QoS. The first QoS given for a topic is kept, and
		/// later adds of the same topic are ignored.
		/// </summary>
		private readonly Dictionary<string, byte> _subs = new Dictionary<string, byte>();
		private          bool         _needsCache = true;
		private          string[]     _topics;
		private          byte[]       _qos;

		public Subscriptions(){}
		
		public Subscriptions(string[] topics, byte[] qos = null)
		{
			if (topics == null)
			{
				return;
			}
			
			for (int i = 0; i < topics.Length; i++)
			{
				// Topics with no matching qos entry get QoS 1 here, while Add defaults to 0.
				byte q = 1;
				string topic = topics[i];
				if (qos != null)
				{
					if (i < qos.Length)
					{
						q = qos[i];
					}
				}

				string key = SanitizeTopic(topic);
				if (!_subs.ContainsKey(key))
				{
					_subs.Add(key, q);
				}
			}
		}

		/// <summary>
		/// Subscribe ignores empty topics and duplicates 
		/// </summary>
		/// <param name="topic"></param>
		/// <param name="qos"></param>
		/// <returns></returns>
		public Subscriptions Add(string topic, byte qos = 0)
		{
			if (string.IsNullOrEmpty(topic))
			{
				return this;
			}

			topic = SanitizeTopic(topic);
			
			if (!_subs.ContainsKey(topic))
			{
				_subs.Add(topic, qos);
				_needsCache = true;
			}

			return this;
		}

		/// <summary>
		/// Returns the new set of topics added - does not modify the passed-in set - duplicates ignored
		/// </summary>
		/// <param name="s"></param>
		/// <returns></returns>
		public Subscriptions AddAll(Subscriptions s)
		{
			Subscriptions delta = new Subscriptions();
			if (s == null)
			{
				return delta;
			}
			
			// Only topics not already present are added, and the returned delta lists just those.
			foreach (var i in s._subs)
			{
				if (!_subs.ContainsKey(i.Key))
				{
					_subs.Add(i.Key, i.Value);
					delta._subs.Add(i.Key, i.Value);
				}
			}

			_needsCache = true;
			return delta;
		}

		/// <summary>
		/// Unsubscribes all of the passed-in set. Returns effective set actually removed, missing
		/// topics/subscriptions will be ignored.
		/// </summary>
		/// <param name="s"></param>
		public Subscriptions RemoveAll(Subscriptions s)
		{
			Subscriptions delta = new Subscriptions();
			if (s == null)
			{
				return delta;
			}
			
			foreach (var i in s._subs)
			{
				if (_subs.ContainsKey(i.Key))
				{
					_subs.Remove(i.Key);
					delta._subs.Add(i.Key, i.Value);
				}
			}

			// The cache is marked stale even when nothing changed. That costs only a rebuild.
			_needsCache = true;
			return delta;
		}

		public void Clear()
		{
			_subs.Clear();
			_needsCache = true;
		}

		public string[] GetTopics()
		{
			// This returns the cached array itself, rebuilt only after a change.
			if (_needsCache)
			{
				Cache();
			}

			return _topics;
		}

		//
		// For debugging only - hideous, creates a new string to return
		//
		public string GetTopicsAsString()
		{
			string[] topics = GetTopics();
			if (topics == null)
			{
				return string.Empty;
			}

			string result = string.Empty;
			foreach (var t in topics)
			{
				if (!string.IsNullOrEmpty(result))
				{
					result += ", ";
				}

				result += t;
			}
			return result;
		}

		public byte[] GetQos()
		{
			if (_needsCache)
			{
				Cache();
			}

			return _qos;
		}

		private void Cache()
		{
			_needsCache = false;
			_topics = null;
			_qos    = null;
			
			// An empty set yields null arrays, not empty ones, so callers must handle null.
			if (_subs.Count < 1)
			{
				return;
			}

			_topics = new string[_subs.Count];
			_qos    = new byte[_subs.Count];

			int i = 0;
			// Both arrays are filled in one pass, so index i pairs a topic with its QoS.
			foreach (var sub in _subs)
			{
				_topics[i] = sub.Key;
				_qos[i]    = sub.Value;
				++i;
			}
		}
		
		private const string SanitizeFrom = "/+/#";
		private const string SanitizeTo   = "/#";
		
		// "a/+/#" would send ALL messages the client has access to, rather than "a/#"
		// we are normalizing the topic here because it can be too easy to make this mistake elsewhere
		private static string SanitizeTopic(string t)
		{
			if (string.IsNullOrEmpty(t))
			{
				return t;
			}

			if (t.EndsWith(SanitizeFrom))
			{
				// For example "a/+/#" becomes "a/#". Only the trailing "/+/#" form is rewritten.
				t = t.Substring(0, t.Length - SanitizeFrom.Length) + SanitizeTo;
			}

			return t;
		}
	}
}
