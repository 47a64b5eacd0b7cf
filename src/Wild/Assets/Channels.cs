/*
 * Builds per-asset topic strings by prefixing a fixed channel to a wref.
 */
namespace Wild.Assets
{
	internal static class Topics
	{
		internal static string MaterialChanged(string wref)
		{
			return "twa-match/" + wref;
		}
	}
}
