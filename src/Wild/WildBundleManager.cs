/*
 * Loads asset bundles by name from the Bundles folder under streaming assets and returns each one
 * wrapped in a WildBundle. For example, LoadBundle("win") reads Bundles/win there.
 */
using UnityEngine;
using System.IO;

namespace Wild
{
	public class WildBundleManager
	{
		static string BundleRoot = Path.Combine( Application.streamingAssetsPath, "Bundles" );

		private static readonly string WinBundleName = "win";
		private static readonly string MacBundleName = "mac";
		private static readonly string IOSBundleName = "ios";
		private static readonly string AndroidBundleName = "android";

		/// <summary>
		/// Starts as the Windows name, and is public and writable so other code can switch it.
		/// </summary>
		public static string PlatformBundleName = WinBundleName;

		public static WildBundle LoadBundle( string name )
		{
			string path = Path.Combine( BundleRoot, name );
			return new WildBundle( AssetBundle.LoadFromFile( path ) );
		}
	}
}
