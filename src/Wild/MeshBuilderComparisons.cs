/*
 * Comparison helpers and a submesh record for building meshes; each submesh pairs a material with
 * its index list and base vertex.
 */
using System.Collections.Generic;

namespace Wild
{
	static class MeshBuilderComparisons
	{
		/// <summary>
		/// Orders by descending index count; e.g. 30 indices against 12 gives -18, so the larger
		/// submesh sorts first.
		/// </summary>
		public static int MostTris<M, N>(MeshBuilderSubmesh<M> a, MeshBuilderSubmesh<N> b)
		{
			return b.indices.Count - a.indices.Count;
		}

		public static int LeastTris<M, N>(MeshBuilderSubmesh<M> a, MeshBuilderSubmesh<N> b)
		{
			return a.indices.Count - b.indices.Count;
		}
	}

	struct MeshBuilderSubmesh<M>
	{
		public M material;
		public List<int> indices;

		public int baseVertex;

		public MeshBuilderSubmesh(M material, List<int> indices)
		{
			this.material = material;
			this.indices = indices;
			this.baseVertex = 0;
		}

		public MeshBuilderSubmesh(M material, List<int> indices, int baseVertex)
		{
			this.material = material;
			this.indices = indices;
			this.baseVertex = baseVertex;
		}
	}
}
