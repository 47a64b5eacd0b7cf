using UnityEngine;
using Port.Worker;

namespace Wild.Assets
{
static class Constants
{
	internal static int LowTextureSize  = 2048;
	internal static int HighTextureSize = 8192;
	/// <summary>
	/// Starts at LowTextureSize, 2048. It is a mutable static rather than a const, so it can be
	/// changed at runtime.
	/// </summary>
	public static int MaxDimension = LowTextureSize;

	/// <summary>
	/// A new array is built on every call, so callers can alter it without affecting later calls.
	/// </summary>
	public static int[] MaxDimensionChoices()
	{
		return new int[] {
			1024, 2048, 4096, 8192, 16384 };
	}

	public static long MaxTransferTime = 10;  // If download exceeds this time, stop incremental loads
	public const long MaxIncrementalTime = 1;

	internal static IPriority largeTexturePriority = new ConstantPriority(10);
	internal static IPriority smallTexturePriority = new ConstantPriority(20);
	internal static IPriority gltfPriority = new ConstantPriority(80);  // do not load gltf while position animator active
	internal static IPriority bytePriority = new ConstantPriority(100);

	public static long[] MaxTransferTimeChoices()
	{
		return new long[] { 1, 2, 5, 10, 20, 30, 40, 50 };
	}

	public const long MinPixelsBeforeLod = 4096; // Below 64x64 don't even bother with lod textures

	public const int Lod0Dimension = 16;
}

}
