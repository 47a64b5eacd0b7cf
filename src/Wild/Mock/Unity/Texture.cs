using UnityEngine;

namespace Wild.Mock.Unity
{
	/// <summary>
	/// Class that corresponds to the multiple image types supported in the gfx library.
	/// </summary>
	public class Texture : Wild.Mock.Unity.Object
	{
		public virtual int width { get; set; }
		public virtual int height { get; set; }
		public override string name { get; set; }
		public TextureWrapMode wrapModeU = TextureWrapMode.Repeat;
		public TextureWrapMode wrapModeV = TextureWrapMode.Repeat;
		public TextureWrapMode wrapModeW = TextureWrapMode.Repeat;

		/// <summary>
		/// Reading returns only the U mode; setting applies one mode to U, V and W.
		/// </summary>
		public TextureWrapMode wrapMode { get { return wrapModeU; } set { wrapModeU = wrapModeV = wrapModeW = value; } }

		/// <summary>
		/// Only derived types can set these two flags.
		/// </summary>
		public bool mipChain { get; protected set; }
		public bool linear { get; protected set; }
		public FilterMode filterMode = FilterMode.Bilinear;
	}

}
