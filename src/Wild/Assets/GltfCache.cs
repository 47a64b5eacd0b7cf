using System.Collections.Generic;
using UnityGLTF.Cache;

namespace Wild.Assets
{
	// GltfLoader's worker-side cache of one glTF: its buffers, each mesh's primitives (attributes read, mock mesh built) and the mock node of each glTF node
	public class GltfCache
	{
		public class Mesh
		{
			public Dictionary<string, GLTF.AttributeAccessor> MeshAttributes = new Dictionary<string, GLTF.AttributeAccessor>();
			public UnityMesh LoadedMesh;
		}

		public readonly BufferCacheData[] BufferCache;
		public readonly Mesh[][] MeshCache;
		public readonly UnityGameObject[] NodeCache;

		/// <summary>
		/// Each array is sized from the root's counts and starts out all null. Entries are filled
		/// by index the first time they are needed.
		/// </summary>
		public GltfCache(int bufferCount, int meshCount, int nodeCount)
		{
			this.BufferCache = new BufferCacheData[bufferCount];
			this.MeshCache = new Mesh[meshCount][];
			this.NodeCache = new UnityGameObject[nodeCount];
		}
	}
}
