/*
 * Mock renderer holding an array of shared mock materials. Create adds an engine MeshRenderer, and
 * Construct converts each mock material through the registry into the engine renderer's materials.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace Wild.Mock.Unity
{
	public class MeshRenderer : Component
	{
		/// <summary>
		/// Starts with one empty slot, so sharedMaterial can be set before any array is assigned.
		/// </summary>
		Material[] sharedMaterialsArray = new Material[1];
		public Material[] sharedMaterials
		{
			get
			{
				// Both accessors clone, so callers cannot change the stored array through a
				// reference they hold.
				return (Material[])sharedMaterialsArray.Clone();
			}
			set
			{
				sharedMaterialsArray = (Material[])value.Clone();
			}
		}
		public Material sharedMaterial // Convenience wrapper for first sharedMaterial
		{
			get
			{
				return sharedMaterialsArray[0];
			}
			set
			{
				// An empty array is replaced by a one-element array holding the value.
				if (sharedMaterialsArray.Length > 0)
				{
					sharedMaterialsArray[0] = value;
				}
				else
				{
					this.sharedMaterialsArray = new[] { value };
				}
			}
		}

		public override void Construct(UnityEngine.Component component, IMockRegistry mockRegistry, Dictionary<Object, UnityEngine.Object> refMap)
		{
			var unityMeshRenderer = (UnityEngine.Renderer)(UnityEngine.MeshRenderer)component;
			// Conversion keeps slot order, so submesh i still uses material i. With MockRegistry,
			// null entries convert to null.
			unityMeshRenderer.sharedMaterials = System.Array.ConvertAll(this.sharedMaterials, mockMaterial => mockRegistry[mockMaterial]);
		}

		public override UnityEngine.Component Create(UnityEngine.GameObject unityObj, Dictionary<Object, UnityEngine.Object> refMap)
		{
			return Create<UnityEngine.MeshRenderer>(unityObj, refMap);
		}
	}
}
