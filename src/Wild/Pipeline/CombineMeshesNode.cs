/*
 * Replaces imported models with static meshes baked by MeshBatcher, inside a coroutine. With
 * ContentMetadata, each distinct source prop is baked once and swapped into its place. Every other
 * prop becomes a copy of its source's baked model with a new PropMetadata, and all original props
 * are destroyed. Otherwise the whole object is baked onto its own root. ConditionalCombineMeshNode
 * does this only when its bool pin is true.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Wild.Unity;

namespace Wild.Pipeline
{
	public class CombineMeshNode : ImporterPipelineNode
	{
		public enum InPins
		{
			IMPORT_OBJECT,
			_COUNT
		}

		public enum OutPins
		{
			IMPORT_OBJECT,
			_COUNT
		}

		public override string friendlyName => "Combine Mesh";

		public CombineMeshNode()
		{
			this.AddInPin(new GameObjectPin());
			this.AddOutPin(new GameObjectPin());
		}

		private IEnumerator RunCoroutine()
		{
			var stopwatch = Stopwatch.StartNew();
			var coroutineTimeLimit = Importer.configCoroutineTimeLimit.Value;
			Exception error = null;

			var obj = (GameObject)this.inPins[0].data;
			var importMeta = obj.GetComponent<ImportMetadata>();
			var baker = new Unity.MeshBatcher();
			var contentMeta = obj.GetComponent<ContentMetadata>();

			if(contentMeta)
			{
				var sourceProps = new Dictionary<PropMetadata, PropMetadata>();
				var props = new List<PropMetadata>();
				obj.GetComponentsInChildren(props);

				var distinctProps = props.Select(p => p.source).Distinct().ToArray();

				foreach (var srcProp in distinctProps)
				{
					try
					{
						var srcObj = srcProp.gameObject;
						var bakedRoot = srcProp.modelRoot.gameObject;
						var baked = baker.Bake(bakedRoot, srcProp.defaultLayer);

						// Holds the baked object itself even after a shim wraps it in a parent,
						// and becomes the new prop's modelRoot.
						var bakedTransform = baked.transform;
						var assetMeta = bakedRoot.GetComponent<AssetMetadata>();
						if (assetMeta)
							baked.transform.gameObject.AddComponent<AssetMetadata>().CloneFrom(assetMeta);

						// With a shim, the shim is applied to the baked object and a new parent
						// named after the source is put above it; that parent becomes the prop
						// object.
						if (srcProp.hasShim)
						{
							baked = baked.SetAffineTransform(srcProp.shimQ, srcProp.shimS, srcProp.shimV);

							var parent = new GameObject(srcObj.name);
							baked.transform.SetParent(parent.transform, false);			

							baked = parent;
						}												

						baked.name = srcObj.name;
						var bakedProp = srcProp.CloneTo(baked);
						bakedProp.source = bakedProp;
						bakedProp.modelRoot = bakedTransform;
						bakedProp.modelFile = null;
						sourceProps[srcProp] = bakedProp;

						//tweaking cloning of name and localposition so we can simply swap out the object
						baked.transform.SetLocalTransform(srcObj.transform);
						baked.transform.SetParent(srcObj.transform.parent, false);

						// Sources baked over distinct sources: the second of four gives 0.5.
						this.progress.SetSegment(this.progressSegment, sourceProps.Count / (double)distinctProps.Length);

						//top-level
						if (srcObj == obj)
						{
							obj = baked;
							importMeta?.CloneTo(baked);
						}
					}
					catch (Exception e)
					{
						error = e;
					}

					if(error != null)
						break;

					// Yields only between sources, once more than the configured milliseconds have
					// passed since the last yield.
					if(stopwatch.ElapsedMilliseconds > coroutineTimeLimit)
					{
						yield return null;
						stopwatch.Restart();
					}
				}

				if(error == null)
				{
					try
					{
						foreach(var prop in props)
						{
							// Sources were swapped in above; every other prop gets a copy of its
							// baked source's model root under the prop's own parent.
							if (prop.source == prop)
								continue;

							var source = sourceProps[prop.source];
							var go = UnityEngine.Object.Instantiate(source.modelRoot.gameObject, prop.transform.parent, false);
							go.name = prop.name;

							GameObject go2;

							if(!prop.hasShim)
								go2 = go;
							else
							{
								// Without a source shim the copied model root is the baked prop
								// object itself, so its PropMetadata and BoxCollider are removed
								// before it is nested under the new parent.
								if (!source.hasShim)
								{
									go.DestroyComponentImmediate<PropMetadata>();
									go.DestroyComponentImmediate<BoxCollider>();
								}

								go2 = new GameObject(prop.name);
								go2.transform.SetParent(go.transform.parent, false);
								go.transform.SetParent(go2.transform, false);

								go.SetAffineTransform(prop.shimQ, prop.shimS, prop.shimV);
							}

							go2.transform.SetLocalTransform(prop.transform);

							var pm = go2.GetOrAddComponent<PropMetadata>();
							pm.propType = Prop.PropType.MODEL.ToString();
							pm.source = source;
							pm.parent = prop.parent;
							pm.modelRoot = go.transform;
							pm.shimQ = prop.shimQ;
							pm.shimS = prop.shimS;
							pm.shimV = prop.shimV;

							pm.defaultLayer = prop.defaultLayer;
							pm.inheritedLayers = prop.inheritedLayers;
						}

						foreach (var prop in props)
						{
							// A prop nested under another prop is destroyed along with that
							// ancestor, so this check skips it.
							if (!prop)
							{
								Debug.LogWarning("CombineMeshNode : Prop was already destroyed");
								continue;
							}

							UnityEngine.Object.DestroyImmediate(prop.gameObject);
						}

						this.outPins[0].data = obj;
					}
					catch (Exception e)
					{
						error = e;
					}
				}
			}
			else
			{
				try
				{
					var baked = baker.Bake(obj, -1);
					
					// Bake merges all descendants into a single mesh
					// So only the root of the newly baked object remains the same as the input
					// All other objects are removed, so we need to destroy those.
					if (obj != baked)
					{
						Debug.Log(obj.transform.childCount);

						// Object.Destroy is deferred to the end of the frame, so childCount stays
						// fixed during this loop, and the baked children moved in below survive.
						for(int i = 0; i < obj.transform.childCount; i++)
							UnityEngine.Object.Destroy(obj.transform.GetChild(i).gameObject);

						while (baked.transform.childCount > 0)
							baked.transform.GetChild(0).SetParent(obj.transform, false);

						UnityEngine.Object.DestroyImmediate(baked);
						baked = obj;
					}

					this.outPins[0].data = baked;
				}
				catch(Exception e)
				{
					error = e;
				}
			}

			this.Finish(new NodeResult(error));
		}

		protected void _Run(RunArgs args)
		{
			Jalvofen.Singleton<WildspaceController>.Instance.StartCoroutine(RunCoroutine()); //Start the coroutine
		}

		public override void Run(RunArgs args)
		{
			Begin();
			this._Run(args);
		}
	}

	public class ConditionalCombineMeshNode : CombineMeshNode
	{

		/// <summary>
		/// Value 1 is the index of the bool pins added after the base class's object pins at index
		/// 0.
		/// </summary>
		public enum InPins
		{
			ENABLE_BOOL = 1,
		}

		public enum OutPins
		{
			ENABLE_BOOL = 1,
		}

		public override string friendlyName => "Conditional Combine Mesh";

		public ConditionalCombineMeshNode()
		{
			this.AddInPin(new BooleanPin());
			this.AddOutPin(new BooleanPin());
		}

		public override void Run(RunArgs args)
		{
			Begin();

			var enable = (bool)this.inPins[(int)InPins.ENABLE_BOOL].data;
			this.outPins[(int)OutPins.ENABLE_BOOL].data = enable;

			// _Run skips Begin, which already ran above; when disabled, the input object is passed
			// through unchanged.
			if (enable)
				this._Run(args);
			else
			{
				this.outPins[(int)CombineMeshNode.OutPins.IMPORT_OBJECT].data = this.inPins[(int)CombineMeshNode.InPins.IMPORT_OBJECT].data;
				this.Finish(new NodeResult(null));
			}
		}
	}

}
