/*
 * Turns an imported model hierarchy into content metadata: a new folder holding one space, with
 * props and camera frames placed in the space and asset copies of props placed in the folder.
 * CreateSpace walks the source tree twice, first turning MeshInstance nodes into props, then
 * turning ContentData nodes into frames that are grouped by index. CreateAssets then copies the
 * props recorded during the first walk. Both walks fold each node's transform into an accumulated
 * similarity plus a leftover affine matrix.
 */
using System;
using System.Collections.Generic;
using WildMath;
using UnityEngine;

namespace Wild
{
	/*
	 * Import annotated XR project
	 */
	public class AnnotatedImporter
	{
		/// <summary>
		/// Tolerance of 1/4096 (about 0.000244), used by Similarity.Decompose and to decide whether
		/// two asset transforms match.
		/// </summary>
		private const float scaleEpsilon = 1.0f / 4096.0f;
		private AssetMetadata rootMetadata = null;

		/// <summary>
		/// Layers of the enclosing nodes on the current CreateContent path; because it is a sorted
		/// set, copies of it come out in ascending order.
		/// </summary>
		private SortedSet<int> currentLayerSet = new SortedSet<int>();
		/// <summary>
		/// First prop created for each MeshInstance instanceId; it becomes the source of every
		/// later prop with that id.
		/// </summary>
		private IDictionary<uint, PropMetadata> propMap = new Dictionary<uint, PropMetadata>();
		/// <summary>
		/// For each instanceId, every distinct leftover affine seen for importable meshes, paired
		/// with the first prop that used it; CreateAssets copies every entry.
		/// </summary>
		private IDictionary<uint, List<(Matrix4x4, PropMetadata)>> assetMap = new Dictionary<uint, List<(Matrix4x4, PropMetadata)>>();

		/// <summary>
		/// Copies the mesh node under the parent, applies the leftover affine and the accumulated
		/// similarity, and attaches PropMetadata with shims, layers, source and asset bookkeeping.
		/// </summary>
		private PropMetadata CreateProp(ContentMetadata parent, MeshInstance meshInstance, Similarity localSimilarity, Matrix4x4 affineTransform)
		{
			var srcObj = meshInstance.gameObject;
			var obj = GameObject.Instantiate(srcObj, parent.transform, false) as GameObject;
			obj.name = meshInstance.name;
			GameObject.DestroyImmediate(obj.GetComponent<MeshInstance>());

			if (rootMetadata)
			{
				var assetMeta = obj.AddComponent<AssetMetadata>();
				assetMeta.CloneFrom(rootMetadata);
			}

			// From this point prefer manipulating obj, only get root if it
			// changes
			var objTransform = obj.transform;
			Quaternion shimQ;
			Quaternion shimV;
			Vector3 shimS;
			// Demote returns the object that stands in for obj from here on, while objTransform
			// still names the first copy, which becomes modelRoot; SetAffineTransform fills the
			// shims.
			if (affineTransform != Matrix4x4.identity)
			{
				var rootObj = Wild.Unity.Utils.Demote(obj);

				Wild.Unity.Utils.SetAffineTransform(obj, affineTransform, out shimQ, out shimS, out shimV, true);

				// Not sure if obj property is still reliable after a base class
				// operation (i.e if C# treats the GameObject as new)
				obj = rootObj;
			}
			else
			{
				shimQ = shimV = Quaternion.identity;
				shimS = Vector3.one;
			}
			obj.transform.SetLocal(localSimilarity);

			var propMeta = obj.AddComponent<PropMetadata>();
			propMeta.parent = parent;
			propMeta.propType = Prop.PropType.MODEL.ToString();
			propMeta.modelRoot = objTransform;
			propMeta.shimQ = shimQ;
			propMeta.shimS = shimS;
			propMeta.shimV = shimV;

			if (currentLayerSet.Count > 0)
			{
				int[] inheritedLayers = new int[currentLayerSet.Count];
				currentLayerSet.CopyTo(inheritedLayers);
				propMeta.inheritedLayers = inheritedLayers;
			}

			uint objId = meshInstance.instanceId;
			PropMetadata source;
			// The first prop for an id is its own source; e.g. two nodes with instanceId 7 give
			// props A and B, both with source A.
			if (!propMap.TryGetValue(objId, out source))
			{
				propMap[objId] = source = propMeta;
			}
			propMeta.source = source;

			// An entry is skipped when its affine differs from an existing one by less than
			// scaleEpsilon, so two instances that both have the identity affine yield one entry;
			// non-asset props are locked instead.
			if (meshInstance.importAsset)
			{
				var objAssetId = meshInstance.instanceId;
				List<(Matrix4x4, PropMetadata)> assets;
				if (!assetMap.TryGetValue(objAssetId, out assets))
				{
					assetMap[objAssetId] = assets = new		List<(Matrix4x4, PropMetadata)>(1);
				}
				bool foundAsset = false;
				foreach (var (transform, prop) in assets)
				{
					if (WMath.LInftyDeltaNorm3x3(transform, affineTransform) < scaleEpsilon)
					{
						foundAsset = true;
						break;
					}
				}

				if (!foundAsset)
				{
					assets.Add((affineTransform, propMeta));
				}
			}
			else
			{
				propMeta.transformLocked = true;
			}

			return propMeta;
		}

		private readonly List<FrameEntry> frameEntries = new List<FrameEntry>();

		private class FrameEntry
		{
			public string id;
			public int index = -1;
		}

		/// <summary>
		/// Places the node as CreateProp does, but keeps its components and adds no AssetMetadata;
		/// the frame gets a new suggested id and is queued, with its index, for the viewpoint
		/// group.
		/// </summary>
		private FrameMetadata CreateFrame(ContentMetadata parent, GameObject go, Similarity localSimilarity, Matrix4x4 affineTransform, ContentData contentData)
		{
			var srcObj = go;
			var obj = GameObject.Instantiate(srcObj, parent.transform, false) as GameObject;
			obj.name = go.name;

			// From this point prefer manipulating obj, only get root if it
			// changes
			var objTransform = obj.transform;
			Quaternion shimQ;
			Quaternion shimV;
			Vector3 shimS;
			if (affineTransform != Matrix4x4.identity)
			{
				var rootObj = Wild.Unity.Utils.Demote(obj);

				Wild.Unity.Utils.SetAffineTransform(obj, affineTransform, out shimQ, out shimS, out shimV, true);

				// Not sure if obj property is still reliable after a base class
				// operation (i.e if C# treats the GameObject as new)
				obj = rootObj;
			}
			else
			{
				shimQ = shimV = Quaternion.identity;
				shimS = Vector3.one;
			}
			obj.transform.SetLocal(localSimilarity);

			var frameMeta = obj.AddComponent<FrameMetadata>();
			frameMeta.parent = parent;
			frameMeta.suggestedId = Port.Api.NewId("z");
			frameMeta.cameraData = contentData.cameraData;

			frameMeta.modelRoot = objTransform;
			frameMeta.shimQ = shimQ;
			frameMeta.shimS = shimS;
			frameMeta.shimV = shimV;

			frameEntries.Add(new FrameEntry
			{
				id = frameMeta.suggestedId,
				index = contentData.index
			});

			return frameMeta;
		}

		/// <summary>
		/// Returns the index only if it is non-negative and newly added, otherwise -1; e.g. a
		/// layer-3 node inside another layer-3 node gets -1, so leaving the inner node keeps 3 in
		/// the set for the outer node.
		/// </summary>
		private int AddToLayerSet(GameObject obj)
		{
			var nodeData = obj.GetComponent<NodeData>();
			if (nodeData)
			{
				var layerIndex = nodeData.layerIndex;
				if (layerIndex >= 0 && currentLayerSet.Add(layerIndex))
				{
					return layerIndex;
				}
			}
			return -1;
		}

		private void RestoreLayerSet(int layerIndex)
		{
			if (layerIndex >= 0)
			{
				currentLayerSet.Remove(layerIndex);
			}
		}

		private void CreateContent(ContentMetadata parent, GameObject src, Similarity localSimilarity, Matrix4x4 affineTransform)
		{
			var srcTransform = src.transform;
			var srcToLocalUnshearedRotationSimilarity = Similarity.Decompose(srcTransform, out Matrix4x4 srcToLocalShear, scaleEpsilon);

			// A zero scale drops the whole subtree; the check comes before AddToLayerSet, so this
			// return has no layer to restore.
			if (srcToLocalUnshearedRotationSimilarity.scale == 0.0f)
			{
				Debug.LogWarning("Ignoring subtree with 0 scale.");
				return;
			}

			var layerIndex = AddToLayerSet(src);

			// Only the affine's linear part moves the local position, because MultiplyVector
			// ignores the matrix translation.
			srcToLocalUnshearedRotationSimilarity.translation = affineTransform.MultiplyVector(srcTransform.localPosition);
			var localPosToSrcInverseSimilarity = srcToLocalUnshearedRotationSimilarity.Inverse;
			localPosToSrcInverseSimilarity.translation = Vector3.zero;
			var srcToLocalPosAffine = (Matrix4x4)localPosToSrcInverseSimilarity;
			// The new affine is the inverse rotation and scale, times the old affine, times this
			// node's rotation and scale; if Decompose gives scale 2 and no rotation for a node
			// scaled uniformly by 2 under an identity affine, this yields 0.5 times 2, the
			// identity.
			var localShearAndRotationAffine = Matrix4x4.TRS(Vector3.zero, srcTransform.localRotation, srcTransform.localScale);

			// Two coordinate changes: glTF space -> intermediate local space -> parent local space
			affineTransform = srcToLocalPosAffine * affineTransform * localShearAndRotationAffine;

			var finalLocalSimilarity = localSimilarity * srcToLocalUnshearedRotationSimilarity;

			var meshInstance = src.GetComponent<MeshInstance>();
			// A MeshInstance ends the path: its children are not walked, and its layer is restored
			// before returning so that siblings do not inherit it.
			if (meshInstance)
			{
				CreateProp(parent, meshInstance, finalLocalSimilarity, affineTransform);
				RestoreLayerSet(layerIndex);
				return;
			}

			foreach (Transform childTransform in src.transform)
			{
				CreateContent(parent, childTransform.gameObject, finalLocalSimilarity, affineTransform);
			}
			RestoreLayerSet(layerIndex);
		}

		/// <summary>
		/// Folds transforms the same way as CreateContent but does no layer handling; the first
		/// ContentData node on each path becomes a frame.
		/// </summary>
		private void CreateFrameContent(ContentMetadata parent, GameObject src, Similarity localSimilarity, Matrix4x4 affineTransform)
		{
			var srcTransform = src.transform;
			var srcToLocalUnshearedRotationSimilarity = Similarity.Decompose(srcTransform, out Matrix4x4 srcToLocalShear, scaleEpsilon);

			if (srcToLocalUnshearedRotationSimilarity.scale == 0.0f)
			{
				Debug.LogWarning("Ignoring frame subtree with 0 scale.");
				return;
			}

			srcToLocalUnshearedRotationSimilarity.translation = affineTransform.MultiplyVector(srcTransform.localPosition);
			var localPosToSrcInverseSimilarity = srcToLocalUnshearedRotationSimilarity.Inverse;
			localPosToSrcInverseSimilarity.translation = Vector3.zero;
			var srcToLocalPosAffine = (Matrix4x4)localPosToSrcInverseSimilarity;
			var localShearAndRotationAffine = Matrix4x4.TRS(Vector3.zero, srcTransform.localRotation, srcTransform.localScale);

			// Two coordinate changes: glTF space -> intermediate local space -> parent local space
			affineTransform = srcToLocalPosAffine * affineTransform * localShearAndRotationAffine;

			var finalLocalSimilarity = localSimilarity * srcToLocalUnshearedRotationSimilarity;

			var frameData = src.GetComponent<ContentData>();
			if (frameData != null)
			{
				CreateFrame(parent, src, finalLocalSimilarity, affineTransform, frameData);
				return;
			}

			foreach (Transform childTransform in src.transform)
			{
				CreateFrameContent(parent, childTransform.gameObject, finalLocalSimilarity, affineTransform);
			}
		}

		/// <summary>
		/// Clears the old group reference first, so CreateSpace sees only a group built in this
		/// pass; a group is made only when at least one frame exists.
		/// </summary>
		private void PostCreateFrameContent(ContentMetadata parent)
		{
			viewpointGroupMetadata = null;

			if (frameEntries.Count > 0)
			{
				CreateViewpointGroup(parent);
			}
		}

		private void CreateViewpointGroup(ContentMetadata parent)
		{
			var obj = new GameObject("ViewpointGroup");
			obj.transform.SetParent(parent.transform, false);

			var vpgMeta = obj.AddComponent<ViewpointGroupMetadata>();
			vpgMeta.parent = parent;
			vpgMeta.suggestedId = Port.Api.NewId("vpg");

			// Frames are ordered by ContentData index, not by walk order: indices 2, 0, 1 found in
			// that order become 0, 1, 2. Equal indices have no fixed order.
			frameEntries.Sort((p, q) => p.index.CompareTo(q.index));
			foreach (var entry in frameEntries)
			{
				vpgMeta.frames.Add(entry.id);
			}

			viewpointGroupMetadata = vpgMeta;
		}

		private ViewpointGroupMetadata viewpointGroupMetadata = null;

		// For an import:
		// 1. global space: create space
		// 2. create all Prop metadata as children of space
		// 3. create all Prop metadata as children of folder in prop mapping
		private SpaceMetadata CreateSpace(FolderMetadata folderMeta, GameObject src)
		{
			var obj = new GameObject(src.name);
			obj.transform.SetParent(folderMeta.transform, false);

			if (rootMetadata)
			{
				var assetMeta = obj.AddComponent<AssetMetadata>();
				assetMeta.CloneFrom(rootMetadata);
			}

			var spaceMeta = obj.AddComponent<SpaceMetadata>();
			spaceMeta.parent = folderMeta;

			// Convenient, but now we're doing a lot of GameObjects.SetParent
			CreateContent(spaceMeta, src, Similarity.identity, Matrix4x4.identity);

			CreateFrameContent(spaceMeta, src, Similarity.identity, Matrix4x4.identity);

			PostCreateFrameContent(spaceMeta);

			if (viewpointGroupMetadata != null && !string.IsNullOrEmpty(viewpointGroupMetadata.suggestedId))
			{
				spaceMeta.viewpointGroupId = viewpointGroupMetadata.suggestedId;
			}

			return spaceMeta;
		}

		/// <summary>
		/// Runs after CreateSpace, whose walk fills assetMap; each recorded prop is copied into the
		/// folder with an identity local transform and the space prop's source.
		/// </summary>
		private void CreateAssets(FolderMetadata folderMeta)
		{
			foreach (var kv in assetMap)
			{
				foreach (var (transform, srcMeta) in kv.Value)
				{
					var srcObj = srcMeta.gameObject;
					var obj = GameObject.Instantiate(srcObj, folderMeta.transform, false) as GameObject;
					obj.name = srcObj.name;
					var propMeta = obj.GetComponent<PropMetadata>();
					propMeta.parent = folderMeta;
					propMeta.source = srcMeta.source;
					propMeta.transform.localPosition = Vector3.zero;
					propMeta.transform.localRotation = Quaternion.identity;
					propMeta.transform.localScale = Vector3.one;
				}
			}
		}

		public GameObject ConvertToContent(GameObject obj)
		{
			// GetComponentInChildren also checks obj itself, so ContentMetadata anywhere in the
			// tree makes this return the input unchanged.
			if (obj.GetComponentInChildren<ContentMetadata>())
			{
				Debug.LogWarningFormat("GameObject {0} already has ContentMetadata", obj.name);
				return obj;
			}

			// What's convenient for exploring an AC may not be possible for
			// arbitrary GLBs, may prefer explicit control (import project
			// annotations for instancing vs. UnityGLTF support)
			rootMetadata = obj.GetComponentInChildren<AssetMetadata>();

			var objName = obj.name;
			var folderObj = new GameObject(objName);
			var folderMeta = folderObj.AddComponent<FolderMetadata>();
			CreateSpace(folderMeta, obj);
			CreateAssets(folderMeta);

			return folderObj;
		}

		public static GameObject ImportContent(GameObject obj)
		{
			var importer = new AnnotatedImporter();
			return importer.ConvertToContent(obj);
		}
	}
}
