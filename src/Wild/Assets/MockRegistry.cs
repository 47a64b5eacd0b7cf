/*
 * Converts mock meshes and materials into Unity engine objects on demand, caching each so one mock
 * maps to one engine object. When a mock material is constructed it calls back into SetTexture or
 * LoadTexture. Those register texture listeners with the FileRegistry, and each listener assigns
 * the loaded texture to the material, or to every variant of it. SetTexture requests are counted
 * so that progress can be reported and a one-time OnFinished can fire. Dispose removes the
 * listeners, destroys the materials and meshes, and takes this registry's mesh memory tally off
 * the global estimate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
//using BrilaTo.Assets;
using UnityEngine;
using UnityEngine.Video;
using File = System.IO.File;

namespace Wild.Assets
{
	/// <summary>
	/// A mock registry that stores results in a dictionary.  Will dynamically create results.
	/// </summary>
	class MockRegistry : IGameObjectMockRegistry, Wild.Mock.Unity.ITextureProvider
	{
		/// <summary>
		/// wrefBase becomes the prefix of every texture wref built in SetTexture. Without a variant
		/// registry, textures go onto the material itself.
		/// </summary>
		public MockRegistry(FileRegistry fileRegistry, string wrefBase, MaterialVariantRegistry materialVariantRegistry = null)
		{
			this.wrefBase = wrefBase;
			this.fileRegistry = fileRegistry;
			this.materialVariantRegistry = materialVariantRegistry;
		}

		#region IMockRegistry
		Dictionary<Wild.Mock.Unity.Material, UnityEngine.Material> materialMap = new Dictionary<Wild.Mock.Unity.Material,Material>();
		Dictionary<Wild.Mock.Unity.Texture, int> textureIdMap = new Dictionary<Wild.Mock.Unity.Texture, int>();
		string wrefBase;
		FileRegistry fileRegistry;
		MaterialVariantRegistry materialVariantRegistry;
		List<TextureStatus.ListenerHandle> textureListeners = new List<TextureStatus.ListenerHandle>();
		/// <summary>
		/// Lets each engine mesh count toward the GPU estimate once and be destroyed once, however
		/// many filters share it.
		/// </summary>
		HashSet<UnityEngine.Mesh> meshSet = new HashSet<UnityEngine.Mesh>();
		int texturesLoaded = 0;
		int texturesRequested = 0;
		uint meshGPUMemoryEstimate = 0;

		/// <summary>
		/// Gets a mesh given a mock  mesh
		/// </summary>
		public UnityEngine.Mesh GetMesh(UnityMesh mockMesh)
		{
			if (!mockMesh)
			{
				return null;
			}
			UnityEngine.Mesh ret = mockMesh.EngineMesh(false, true);
			// HashSet.Add returns false for a mesh already seen, so a shared mesh adds its
			// gpuMemoryEstimate only once. The tally is subtracted from
			// FileRegistry.gpuMeshMemoryEstimate in Dispose.
			if (meshSet.Add(ret))
			{
				meshGPUMemoryEstimate += mockMesh.gpuMemoryEstimate;
			}
			return ret;
		}

		/// <summary>
		/// Gets a material given a mock material
		/// </summary>
		public UnityEngine.Material GetMaterial(Wild.Mock.Unity.Material mockMaterial)
		{
			if (!mockMaterial)
			{
				return null;
			}
			// Construct receives this registry, so building a material can re-enter SetTexture or
			// LoadTexture before it is cached here.
			if(!this.materialMap.TryGetValue(mockMaterial, out UnityEngine.Material unityMat))
			{
				materialMap[mockMaterial] = unityMat = mockMaterial.Construct(this);
			}
			return unityMat;
		}

		/// <summary>
		/// Gets the id-th material built so far (in the order the mock materials were constructed)
		/// </summary>
		public UnityEngine.Material GetMaterial(int id, bool enableVertexColors)
		{
			// An id outside 0 to Count-1 returns null. ElementAt walks the dictionary's values, so
			// lookup cost grows with id.
			return id >= 0 && id < materialMap.Count ? materialMap.Values.ElementAt(id) : null;
		}

		private void SetMaterialTexture(UnityEngine.Material unityMat,
			string param,
			UnityEngine.Texture tex)
		{
			// When the variant registry lists variants for this material, the texture is set on
			// each of them instead of directly on the material.
			var materials = materialVariantRegistry?[unityMat];
			if (materials == null)
			{
				unityMat.SetTexture(param, tex);
			}
			else
			{
				for (int i = 0, n = materials.Count; i < n; ++i)
				{
					materials[i].SetTexture(param, tex);
				}
			}
		}

		/// <summary>
		/// Every finished status counts as loaded, but only an Ok one is applied. Example: with 3
		/// requested, the second finish reports 2/3 ≈ 0.67 and the third reports 1.0. At that point
		/// progress subscribers are cleared and OnFinished fires once and is cleared.
		/// </summary>
		private void OnTextureStatus(UnityEngine.Material unityMat, string param, TextureStatus status)
		{
			if (status.finished)
			{
				if (status.state == Status.State.Ok)
				{
					SetMaterialTexture(unityMat, param, status.texture);
				}
				++texturesLoaded;
				OnTextureProgress?.Invoke(texturesLoaded / (float)this.texturesRequested);
				if (texturesLoaded == this.texturesRequested)
				{
					OnTextureProgress = null;
					OnFinished?.Invoke();
					OnFinished = null;
				}
			}
		}
		public void SetTexture(UnityEngine.Material unityMat, string param, Wild.Mock.Unity.Texture mockTex)
		{
			if (!textureIdMap.TryGetValue(mockTex, out int textureId))
			{
				// Ids come from the map's size, so the first distinct mock texture gets 0 and the
				// next gets 1. Reusing a mock texture reuses its id, giving wrefs like wrefBase +
				// "/images/0".
				textureIdMap[mockTex] = textureId = textureIdMap.Count;
			}
			string wref = wrefBase + "/images/" + textureId;
			// Counted per call, so a texture shared by two material slots is waited for twice.
			++texturesRequested;
			var handle = fileRegistry.AddTextureListener(wref, mockTex, new ResampleParams() { maxWidth = 16384, maxHeight = 16384 }, (TextureStatus s) =>
			{
				OnTextureStatus(unityMat, param, s);
			});
			textureListeners.Add(handle);
		}
		#endregion

		/// <summary>
		/// Callback for LoadTexture. It only applies Ok textures and does not touch the progress
		/// counters. The indexer constructs the engine material if it is not cached yet.
		/// </summary>
		private void OnTextureStatus(Mock.Unity.Material mockMaterial, string paramName, TextureStatus status)
		{
			if (status.state == TextureStatus.State.Ok)
			{
				var unityMat = this[mockMaterial];
				SetMaterialTexture(unityMat, paramName, status.texture);
			}
		}

		public void LoadTexture(Mock.Unity.Material mockMaterial, string paramName, string filename, TextureParams texParams)
		{
			var listenerHandle = fileRegistry.AddTextureListener(filename, (TextureStatus s) =>
			{
				OnTextureStatus(mockMaterial, paramName, s);
			}, texParams);
			textureListeners.Add(listenerHandle);
		}

		/// <summary>
		/// Both the mock key and the engine material are destroyed. The mesh tally is zeroed after
		/// subtraction, so a second Dispose does not subtract again.
		/// </summary>
		public void Dispose()
		{
			foreach (var h in textureListeners)
			{
				fileRegistry.RemoveTextureListener(h);
			}
			textureListeners.Clear();
			foreach (var kv in materialMap)
			{
				Wild.Mock.Unity.Object.Destroy(kv.Key);
				UnityEngine.Object.Destroy(kv.Value);
			}
			materialMap.Clear();
			foreach (var m in meshSet)
			{
				UnityEngine.Object.Destroy(m);
			}
			meshSet.Clear();
			if (meshGPUMemoryEstimate > 0)
			{
				FileRegistry.gpuMeshMemoryEstimate -= meshGPUMemoryEstimate;
				meshGPUMemoryEstimate = 0;
			}
		}

		public IEnumerable<Material> GetMaterials()
		{
			return materialMap.Values;
		}

		/// <summary>
		/// True when every listener added by SetTexture or LoadTexture has finished, whether Ok or
		/// not. It is also true when none were added.
		/// </summary>
		public bool Complete
		{
			get
			{
				foreach (var h in textureListeners)
				{
					if(!Wildspace.fileRegistry.FindTexture(h).finished)
					{
						return false;
					}
				}
				return true;
			}
		}

		public UnityEngine.Material this[Mock.Unity.Material mockMaterial] { get => GetMaterial(mockMaterial); }
		public UnityEngine.Mesh this[UnityMesh mockMesh] { get => GetMesh(mockMesh); }
		public event Action<float> OnTextureProgress;
		public event Action OnFinished;
	}
}
