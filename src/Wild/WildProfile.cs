/*
 * Read-only pass-throughs to FileRegistry's GPU memory estimates, read afresh on each access.
 */
using UnityEngine;
using Wild.Assets;
using Port;

namespace Wild
{
	public static class WildProfile
	{
		public static uint GPUMemoryEstimate => FileRegistry.gpuMemoryEstimate;
		public static uint GPUMeshMemoryEstimate => FileRegistry.gpuMeshMemoryEstimate;
		public static uint GPUTextureMemoryEstimate => FileRegistry.gpuTextureMemoryEstimate;
	}
}
