using System.Runtime.InteropServices;

namespace Wild
{
	// The project's macOS helper library beside the updater calls of MacUpdate
	static class WildNative
	{
		/// <summary>
		/// If the WildNative library cannot be loaded, the first call throws DllNotFoundException.
		/// </summary>
		[DllImport( "WildNative", CallingConvention = CallingConvention.Cdecl )]
		public static extern void setBadge( string badge );
	}
}
