/*
 * Stores mesh data on the CPU side and turns it into one engine Mesh on demand. Attributes and
 * per-submesh index lists can be set in any order. EngineMesh builds the Mesh once, caches it,
 * adds its GPU memory estimate to a shared total in FileRegistry, and can then drop the CPU
 * arrays. Destroy frees both the cached Mesh and the arrays and subtracts the same estimate, which
 * keeps that total balanced.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.Rendering;
using Wild.Mock.Unity;
using Wild.Unity;
using Object = Wild.Mock.Unity.Object;

namespace Wild.Assets
{

public class UnityMesh : Object
{
	public int meshId;

	internal List<int> materialIds;

	struct SubMesh
	{
		public IList<int> indices;
		public MeshTopology topology;
		public int baseVertex;
	}

	/// <summary>
	/// Starts with one empty submesh. subMeshCount resizes this array and keeps the existing
	/// entries.
	/// </summary>
	SubMesh[] subMeshes = new SubMesh[1];

	public IndexFormat indexFormat { get; set; }

	public Vector3[] vertices { get; set; }
	public Vector3[] normals { get; set; }
	public Vector4[] tangents { get; set; }
	public Vector2[] uv { get; set; }
	public Vector2[] uv2 { get; set; }
	public Vector2[] uv3 { get; set; }
	public Vector2[] uv4 { get; set; }
	public Color[] colors { get; set; }
	public BoneWeight[] boneWeights { get; set; }

	public int[] triangles
	{
		get
		{ throw new NotImplementedException("Reading MockMesh.triangles"); }
		set
		{
			// Setting triangles, set submeshes to 1 first
			subMeshCount = 1;
			// Assigning triangles leaves a single triangle submesh with base vertex zero. The
			// given array is kept by reference.
			SetTriangles(value, 0, true, 0);
		}
	}

	public uint gpuMemoryEstimate { get; private set; }

	public UnityMesh()
	{
		indexFormat = IndexFormat.UInt16;
		// We may set triangles prior to the other attributes; in that
		// case we must have the name field initialized sanely.
	}

	// The target-id of any material that this mesh should be rendered with.
	public void AddMaterial(int id) {
		if (materialIds == null) {
			materialIds = new List<int>();
		}
		materialIds.Add(id);
	}

	public override string name { get; set; } = String.Empty;
	/// <summary>
	/// UploadMeshData(true) clears this, and EngineMesh then uploads as not readable even when
	/// makeReadOnly is false.
	/// </summary>
	bool readable = true;

	public Mesh EngineMesh(bool makeReadOnly, bool releaseMockResources=true)
	{
		if (engineMesh == null) {
			engineMesh = new Mesh {
				indexFormat = this.indexFormat,
				vertices = this.vertices,
				normals = this.normals,
				uv = this.uv,
				uv2 = this.uv2,
				uv3 = this.uv3,
				uv4 = this.uv4,
				colors = colors,
				tangents = tangents,
				boneWeights = this.boneWeights
			};
			engineMesh.name = this.name;
			int submeshes = subMeshCount;
			engineMesh.subMeshCount = submeshes;
			for (int i = 0; i < submeshes; ++i) {
				var indices = subMeshes[i].indices;
				var indicesArray = indices as int[];
				if (indicesArray == null) {
					indicesArray = new int[indices.Count];
					indices.CopyTo(indicesArray, 0);
				}
				// Bounds are calculated only on the last call; with 3 submeshes only i = 2 passes
				// true.
				engineMesh.SetIndices(indicesArray,
					 subMeshes[i].topology, i, (i+1)==submeshes, subMeshes[i].baseVertex);
			}
			// Since we don't always copy the normals array for performance
			// we signal to unity that normals are null and need recalculation
			if (normals == null) {
				engineMesh.RecalculateNormals();
			}
			engineMesh.UploadMeshData(makeReadOnly || !readable);
			gpuMemoryEstimate = MeshUtils.EstimateGPUMemory(engineMesh);
			FileRegistry.gpuMeshMemoryEstimate += gpuMemoryEstimate;
		}

		// With releaseMockResources true, the arrays are dropped even on a later call that returns
		// the cached Mesh. GetIndexCount reads the index lists, so it must run before this.
		if (vertices != null && releaseMockResources) {
			vertices = null;
			normals = null;
			tangents = null;
			uv = null;
			uv2 = null;
			uv3 = null;
			uv4 = null;
			colors = null;
			boneWeights = null;

			for(var i=0; i<subMeshes.Length; ++i) {
				subMeshes[i].indices = null;
			}
		}

		return engineMesh;
	}

	public void Destroy()
	{
		vertices = null;
		normals = null;
		tangents = null;
		uv = null;
		uv2 = null;
		uv3 = null;
		uv4 = null;
		colors = null;
		boneWeights = null;
		subMeshes = null;
		if (engineMesh) {
			UnityEngine.Object.Destroy(engineMesh);
			engineMesh = null;
		}
		// A second Destroy finds the estimate already at zero and leaves the shared total alone.
		if(gpuMemoryEstimate > 0) {
			FileRegistry.gpuMeshMemoryEstimate -= gpuMemoryEstimate;
			this.gpuMemoryEstimate = 0;
		}
	}

	Mesh engineMesh = null;

	public int subMeshCount
	{
		get
		{
			return subMeshes.Length;
		}
		set
		{
			// Values below one throw. Setting 3 on a one-entry array grows it to three, and the
			// new entries have null indices until SetTriangles fills them.
			if (value < 1)
				throw new ArgumentOutOfRangeException("subMeshCount must be greater than 0");
			if (subMeshes.Length != value) {
				Array.Resize(ref subMeshes, value);
			}
		}
	}

	public void SetTriangles(IList<int> indices, int subMesh, bool calculateBounds, int baseVertex)
	{
		// The subMesh index must be below subMeshCount.
		subMeshes[subMesh] = new SubMesh {
			indices = indices, topology = MeshTopology.Triangles, baseVertex = baseVertex };
	}

	public uint GetIndexCount(int submesh)
	{
		return (uint)(subMeshes[submesh].indices.Count);
	}

	public void UploadMeshData(bool markNoLongerReadable)
	{
		readable = !markNoLongerReadable;
	}
}

}  // namespace Wild.Assets
