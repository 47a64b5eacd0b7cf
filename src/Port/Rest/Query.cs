/*
 * Collects key-value pairs in insertion order and builds a URL query string from them. Keys and
 * values are appended exactly as given.
 */
using System;
using System.Collections.Generic;
using Port.Parse;

namespace Port.Rest
{
	internal class Query
	{
		private readonly List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();

		public Query()
		{
		}

		public void Add(string key, string value)
		{
			pairs.Add(new KeyValuePair<string, string>(key, value));
		}

		public void Clear()
		{
			pairs.Clear();
		}

		/// <summary>
		/// With no pairs the result is an empty string. Otherwise, for example, (a,1),(b,2) gives
		/// "?a=1&amp;b=2", and duplicate keys are kept in order.
		/// </summary>
		public string Build()
		{
			if (pairs.Count < 1)
			{
				return string.Empty;
			}
			var sb = StringBuilderCache.Acquire();
			sb.Append("?");
			bool first = true;
			foreach (KeyValuePair<string, string> pair in pairs)
			{
				if (!first)
				{
					sb.Append("&");
				}
				first = false;
				sb.Append(pair.Key);
				sb.Append("=");
				sb.Append(pair.Value);
			}
			return StringBuilderCache.GetStringAndRelease(sb);
		}
	}
}
