using System;

namespace Port.Mqtt 
{
	internal static class Topic
	{
		/// <summary>
		/// Returns the part before the first '/', so "a/b/d" gives "a". Null, empty and slash-free
		/// topics come back unchanged.
		/// </summary>
		public static string GuardNotify(string topic)
		{
			if (string.IsNullOrEmpty(topic)) {
				return topic;
			}
			
			//
			// Correct GuardNotify topics will be of the form a/b/d, anything that avoids the
			// separator is going to be an error. We return what we were provided.
			//
			
			int i = topic.IndexOf("/");
			if (i < 0)
			{
				return topic;
			}

			return topic.Substring(0, i);
		}

		/// <summary>
		/// Null and empty segments are skipped, so Join("a", "", "b") gives "a/b". No segments
		/// gives "".
		/// </summary>
		public static string Join(params string[] segments)
		{
			string joined = "";
			foreach (string s in segments)
			{
				if (!string.IsNullOrEmpty(s))
				{
					if (!string.IsNullOrEmpty(joined))
					{
						joined += "/";
					}
					joined += s;
				}
			}

			return joined;
		}
	}
}
