/*
 * Wraps a loaded AssetBundle and forwards typed asset loads by name to it.
 */
using UnityEngine;

namespace Wild
{
	public struct WildBundle
	{
		AssetBundle assetBundle;

		public WildBundle( AssetBundle bundle )
		{
			assetBundle = bundle;
		}

		public T LoadAsset<T>( string assetName ) where T : UnityEngine.Object
		{
			return assetBundle.LoadAsset<T>( assetName );
		}
	}
}
