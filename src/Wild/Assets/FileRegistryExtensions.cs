/*
 * Copies a mock texture's linear, mip chain, wrap and filter settings into a new TextureParams
 * value.
 */
using Port;
using UnityEngine;
using Wild.Mock.Unity;

namespace Wild.Assets
{
public static class FileRegistryExtensions
{
	public static TextureParams GetTextureParams(this Wild.Mock.Unity.Texture mockTex)
	{
		return new TextureParams() {
			linear = mockTex.linear,
			mipmap = mockTex.mipChain,
			wrapU = mockTex.wrapModeU,
			wrapV = mockTex.wrapModeV,
			filter = mockTex.filterMode
		};
	}
}

}
