/*
 * Caches one mesh per PrimitiveType, taken from a throwaway primitive object.
 */
using System.Collections.Generic;
using UnityEngine;

// The mesh of a built-in primitive, made once per type.
public static class PrimitiveHelper
{
	static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();

	public static Mesh GetPrimitiveMesh(this PrimitiveType type)
	{
		// mesh == null uses Unity's null check, so a cached mesh that has since been destroyed is
		// made again.
		if (!meshes.TryGetValue(type, out Mesh mesh) || mesh == null)
		{
			GameObject go = GameObject.CreatePrimitive(type);
			mesh = go.GetComponent<MeshFilter>().sharedMesh;
			// Only the object is destroyed; its shared mesh survives and is the one cached.
			Object.DestroyImmediate(go);
			meshes[type] = mesh;
		}
		return mesh;
	}
}
