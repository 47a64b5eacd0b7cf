/*
 * Lists the tools a license grants; tools is a read-only view over _tools, so callers see later
 * internal additions but cannot change the list.
 */
using System.Collections.Generic;

namespace Port
{
	public class License
	{
		public string id { get; internal set; }

		public IList<string> tools
		{
			get { return _tools.AsReadOnly(); }
		}

		public bool expired { get; internal set; }

		internal readonly List<string> _tools = new List<string>();
	}
}
