/*
 * Describes a remote file by hash, id, content type and size. The constructor leaves hash null, so
 * a newly built value fails IsValid until hash is set internally, since IsValid needs hash, id and
 * content type all non-empty.
 */
using Newtonsoft.Json.Linq;

namespace Port
{
	public struct RemoteFileInfo
	{
		public string hash { get; internal set; }

		public string id { get; internal set; }

		public string contenttype { get; internal set; }

		public int size { get; internal set; }

		public RemoteFileInfo(string id, string contenttype, int size) {
			hash = null;
			this.id = id;
			this.contenttype = contenttype;
			this.size = size;
		}

		internal bool IsValid()
		{
			if (string.IsNullOrEmpty(hash))
				return false;

			if (string.IsNullOrEmpty(id))
				return false;

			if (string.IsNullOrEmpty(contenttype))
				return false;

			return true;
		}
	}
}
