/*
 * Mock mesh filter whose Create adds an engine MeshFilter. Construct resolves the mock mesh
 * through the registry and assigns the result.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using Wild.Assets;

namespace Wild.Mock.Unity
{
	public class MeshFilter : Component
	{
		public UnityMesh sharedMesh;
		public override void Construct(UnityEngine.Component component, IMockRegistry mockRegistry, Dictionary<Object, UnityEngine.Object> refMap)
		{
			var unityMeshFilter = (UnityEngine.MeshFilter)component;
			// With MockRegistry, a missing mock mesh yields null, and a mesh shared by several
			// filters is built once.
			unityMeshFilter.sharedMesh = mockRegistry[sharedMesh];
		}

		public override UnityEngine.Component Create(UnityEngine.GameObject unityObj, Dictionary<Object, UnityEngine.Object> refMap)
		{
			return Create<UnityEngine.MeshFilter>(unityObj, refMap);
		}
	}
}
