using SimpleJSON;
using Port.Parse;
//using Port.Net;
using Port.Exp;

namespace Port
{
	/// <summary>
	/// Updates to the content tree.
	/// </summary>
	public struct UpdateContentOpts
	{
		/// <summary>
		/// Replace the metadata along with the content, if any.
		/// </summary>
		public string userMetadata { get; set; }
	}
}
