using UnityEngine;

/// <summary>
/// OK, the decision to instantiate a Web3D or ZF3D browser is kinda weird.
/// I've made it a static function for now, pending a better understanding of the problem.
/// </summary>
namespace Wild
{
	internal static class BrowserFactory
	{
		public static I3DBrowser Create3DBrowser(Transform transform)
		{
			// Create and pass in local transform for the browser to live in
			return ZFBrowser.ZF3DBrowser.Create(transform);
		}

		/// <summary>
		/// Has no effect; Create3DBrowser always returns a ZF3D browser whatever hint was given.
		/// </summary>
		public static void Set3DBrowserHint(bool wantWebGL)
		{
			// Ignore the hint; ZF is a multipurpose browser
		}
	}
}
