/*
 * Replaces each skinned mesh renderer under the input object, or under its source props when it
 * has ContentMetadata, with a MeshFilter and MeshRenderer. The new components show a static
 * snapshot of the current pose and use the same shared materials. Run starts a coroutine that
 * converts one renderer per frame and finishes with the first exception, or with the same object
 * on the out pin.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using UnityEngine;

using Debug = UnityEngine.Debug;

namespace Wild.Pipeline
{
	public class BakeSkinnedMeshesNode : ImporterPipelineNode
	{
		public override string friendlyName => "Bake Skinned Meshes";

		public BakeSkinnedMeshesNode()
		{
			this.AddInPin(new GameObjectPin());
			this.AddOutPin(new GameObjectPin());
		}

		private IEnumerator RunCoroutine()
		{
			var obj = (GameObject)this.inPins[0].data;
			var cMeta = obj.GetComponent<ContentMetadata>();

			IEnumerable<SkinnedMeshRenderer> smrs;

			try
			{
				if (cMeta)
					smrs = ContentMetadata.GetSourceProps(obj).SelectMany(p => p.gameObject.GetComponentsInChildren<SkinnedMeshRenderer>());
				else
					smrs = obj.GetComponentsInChildren<SkinnedMeshRenderer>();
			}
			catch (System.Exception e)
			{
				this.Finish(new NodeResult(e));
				yield break;
			}
		
			foreach (var smr in smrs)
			{
				bool exit = false;
				try
				{
					var mesh = new Mesh();
					smr.BakeMesh(mesh);
					var go = smr.gameObject;
					// The game object and materials are read first because the renderer is
					// unusable after DestroyImmediate.
					var materials = smr.sharedMaterials;
					Object.DestroyImmediate(smr);
					var mf = go.GetComponent<MeshFilter>();
					if (!mf)
						mf = go.AddComponent<MeshFilter>();
					mf.sharedMesh = mesh;

					var mr = go.AddComponent<MeshRenderer>();
					mr.sharedMaterials = materials;				
				}
				catch (System.Exception e)
				{
					this.Finish(new NodeResult(e));
					exit = true;
				}
				// C# forbids yield inside a try block that has a catch, so the failure is carried
				// out through this flag.
				if (exit) { yield break; }

				yield return null;
			}

			this.outPins[0].data = obj;
			this.Finish(new NodeResult(null));
		}

		public override void Run(RunArgs args)
		{
			Begin();
			Jalvofen.Singleton<WildspaceController>.Instance.StartCoroutine(RunCoroutine()); //Start the coroutine
		}
	}
}
