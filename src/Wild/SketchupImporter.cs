/*
 * Converts a GameObject tree built from a SketchUp model into a new hierarchy of content metadata:
 * a folder root holding one entry per component definition, plus a space for the model's scene.
 * ConvertToContent first records the options, builds the layer reordering tables and renames
 * rootMetadata's layers. It then walks the tree through either the minimal path
 * (CreateContentMinimal and the CreateProp*Minimal helpers, with per-node layer tracking and
 * loose-face gathering) or the full path (CreateContent, CreateGroup, CreateProp). Props are
 * reused through three caches, and meshes needing a baked matrix get empty placeholders that are
 * filled in only after every traversal ends. ImportFile wraps this by converting a file and
 * destroying the temporary model afterwards.
 */
using System;
using System.IO;
using System.Collections.Generic;

using UnityEngine;

using WildMath;

//using Units;
using Wild.UnityExtensions;
using Wild.Unity;

using Sketchup.Unity;
using UnitTypes = Wild.Units.UnitTypes;

namespace Wild {
	/// <summary>
	/// ImportContent builds a new instance for each import, so the caches, layer tables and layer
	/// set below only ever hold objects from one model.
	/// </summary>
	public class SketchupImporter {

		[Flags]
		public enum Options {
			/// <summary>
			/// Used only on the full-hierarchy path: each instance's transform is split into a
			/// similarity, applied to the transform, and a residual matrix that is baked into
			/// meshes.
			/// </summary>
			BakeAffineTransforms = 1 << 0,
			/// <summary>
			/// Selects CreateContentMinimal, which collapses single-child groups and caches props
			/// per definition, instead of the one-to-one CreateContent/CreateGroup path.
			/// </summary>
			MinimalHierarchy = 1 << 1,
			/// <summary>
			/// Makes minimal-path props keep the residual affine matrix as a shim transform on a
			/// wrapper object instead of baking it into mesh vertices.
			/// </summary>
			GenerateShimTransforms = 1 << 2,
			/// <summary>
			/// In the scene, gathers all top-level faces into one merged, transform-locked prop
			/// instead of one prop per faces object.
			/// </summary>
			BakeNonComponentGeometry = 1 << 3,
			/// <summary>
			/// Turns each component definition into a single prop of its whole subtree without
			/// recursing into its children.
			/// </summary>
			BakeComplexComponents = 1 << 4,

			/// <summary>
			/// ImportFile and ImportContent default their options parameter to 0, not to this
			/// value, so callers must pass it explicitly.
			/// </summary>
			Default = MinimalHierarchy | GenerateShimTransforms,
		}


		/// <summary>
		/// Layer 0 is treated as the default layer: LooseFacesContext never records it, PushLayer
		/// only adds it to an empty set, and LayeredHierarchy names the no-layer group after it.
		/// </summary>
		private const int DEFAULT_LAYER_INDEX = 0;
		/// <summary>
		/// Tolerance of 1/4096 (about 0.000244) passed to Similarity.Decompose and used by
		/// propMapMinimal when comparing matrices through WMath.LInftyDeltaNorm3x3.
		/// </summary>
		private const float scaleEpsilon = 1.0f / 4096.0f;

		/// <summary>
		/// Full-path cache keyed by faces source, affine matrix and default material; Tuple
		/// equality compares the Matrix4x4 through its own Equals, so the matrix must match
		/// exactly, unlike propMapMinimal.
		/// </summary>
		private Dictionary<Tuple<SketchupFaces, Matrix4x4, Material>, PropMetadata> propMap = new Dictionary<Tuple<SketchupFaces, Matrix4x4, Material>, PropMetadata>();
		/// <summary>
		/// Shim cache keyed only by definition id and material, because the per-instance affine
		/// remainder is kept on each instance's wrapper rather than in the cached geometry.
		/// </summary>
		private Dictionary<Tuple<UIntPtr, Material>, PropMetadata> propMapShim = new Dictionary<Tuple<UIntPtr, Material>, PropMetadata>();
		/// <summary>
		/// Bake-path cache whose matrix part is matched within scaleEpsilon, so instances whose
		/// matrices differ only by rounding share one baked prop.
		/// </summary>
		private PropMap propMapMinimal = new PropMap(scaleEpsilon);
		/// <summary>
		/// Maps an original mesh plus the matrix to bake into it to an initially empty placeholder;
		/// ConvertToContent fills every placeholder once traversal is done, so equal pairs share
		/// one baked mesh.
		/// </summary>
		private Dictionary<Tuple<Mesh, Matrix4x4>, Mesh> bakedMeshMap = new Dictionary<Tuple<Mesh, Matrix4x4>, Mesh>();

		/// <summary>
		/// Set by ConvertToContent before any traversal; every Create* method reads it to choose
		/// its path.
		/// </summary>
		private Options options;
		/// <summary>
		/// The source model's AssetMetadata; its layerNames are replaced with the reordered names,
		/// and a clone of it is attached to each minimal prop.
		/// </summary>
		private AssetMetadata rootMetadata;

		/// <summary>
		/// Layers of the nodes enclosing the current one during traversal; Create* methods copy it
		/// into inheritedLayers, so each PushLayer must be matched by PopLayer on every exit path.
		/// </summary>
		private SortedSet<int> currentLayerSet = new SortedSet<int>();

		/// <summary>
		/// layerMap turns a layer's position in SketchupModel.layerInfo into its position after
		/// sorting by srcIndex; layerInvMap is the reverse. Both are filled by
		/// ReorderBySourceIndex.
		/// </summary>
		private int[] layerMap;
		private int[] layerInvMap;

		/// <summary>
		/// Rewrites NodeData.layerIndex in place through layerMap over a whole cloned subtree,
		/// depth first. It must run once per fresh clone; running it again on the same objects
		/// would apply the permutation twice, which is why clones of cached props are not remapped.
		/// </summary>
		private void RemapLayers(Transform obj) {
			NodeData nodeData = obj.GetComponent<NodeData>();
			if (nodeData) {
				// The stored index must lie within layerMap, i.e. be a position in the model's
				// layerInfo.
				nodeData.layerIndex = layerMap[nodeData.layerIndex];
			}

			foreach (Transform child in obj) {
				RemapLayers(child);
			}
		}

		/// <summary>
		/// Cache whose key ends in a matrix matched within a tolerance: entries are grouped by (id,
		/// material), and each group is a list searched linearly for the first stored matrix whose
		/// WMath.LInftyDeltaNorm3x3 difference is at most delta.
		/// </summary>
		private class PropMap {
			private class TransformedProp {
				public Matrix4x4 transform;
				public PropMetadata prop;
			}

			private float delta;
			private Dictionary<Tuple<UIntPtr, Material>, List<TransformedProp>> proplistMap = new Dictionary<Tuple<UIntPtr, Material>, List<TransformedProp>>();

			public PropMap(float delta) {
				this.delta = delta;
			}

			/// <summary>
			/// Scans in insertion order and returns the first close enough match, so when several
			/// stored matrices are within delta the earliest added wins.
			/// </summary>
			private TransformedProp FindTransformedProp(List<TransformedProp> transformedPropList, Matrix4x4 transform) {
				foreach (TransformedProp tp in transformedPropList) {
					if (WMath.LInftyDeltaNorm3x3(tp.transform, transform) <= delta) {
						return tp;
					}
				}
				return null;
			}

			/// <summary>
			/// Two-stage lookup: a miss on (id, material) or no matrix within delta both leave
			/// value null and return false.
			/// </summary>
			public bool TryGetValue(Tuple<UIntPtr, Material, Matrix4x4> key, out PropMetadata value) {
				var pk = new Tuple<UIntPtr, Material>(key.Item1, key.Item2);
				List<TransformedProp> transformedPropList;
				if (!proplistMap.TryGetValue(pk, out transformedPropList)) {
					value = null;
					return false;
				}

				TransformedProp tp = FindTransformedProp(transformedPropList, key.Item3);
				if (tp == null) {
					value = null;
					return false;
				}
				value = tp.prop;
				return true;
			}

			/// <summary>
			/// Always appends and never replaces, so adding a near-duplicate leaves the earlier
			/// entry answering lookups.
			/// </summary>
			public void Add(Tuple<UIntPtr, Material, Matrix4x4> key, PropMetadata value) {
				var pk = new Tuple<UIntPtr, Material>(key.Item1, key.Item2);
				List<TransformedProp> transformedPropList;
				if (!proplistMap.TryGetValue(pk, out transformedPropList)) {
					transformedPropList = new List<TransformedProp>();
					proplistMap[pk] = transformedPropList;
				}
				transformedPropList.Add(new TransformedProp() { transform = key.Item3, prop = value });
			}

			/// <summary>
			/// The getter returns null on a miss rather than throwing, and the setter appends like
			/// Add instead of overwriting.
			/// </summary>
			public PropMetadata this[Tuple<UIntPtr, Material, Matrix4x4> key] {
				get {
					TryGetValue(key, out PropMetadata value);
					return value;
				}
				set { Add(key, value); }
			}

			/// <summary>
			/// Returns the first prop stored for (id, material) whatever the matrix, or null when
			/// the group is absent or empty.
			/// </summary>
			public PropMetadata SourceProp(Tuple<UIntPtr, Material, Matrix4x4> key) {
				var pk = new Tuple<UIntPtr, Material>(key.Item1, key.Item2);
				List<TransformedProp> transformedPropList;
				if (!proplistMap.TryGetValue(pk, out transformedPropList)) {
					return null;
				}
				if (transformedPropList.Count <= 0) {
					return null;
				}
				return transformedPropList[0].prop;
			}
		}

		/// <summary>
		/// Builds nested GameObjects under root with one level per layer in a sorted layer set,
		/// e.g. set {2, 5} yields root/layer2/layer5, and sets sharing a prefix such as {2} and {2,
		/// 7} share the layer2 node.
		/// </summary>
		private class LayeredHierarchy {
			private string[] layerNames;
			private GameObject root;
			private GameObject dflt;
			/// <summary>
			/// A trie of layer index to (node, child dictionary); the child dictionary is typed as
			/// object because the tuple type cannot name itself, and _Lookup casts it back when
			/// descending.
			/// </summary>
			private Dictionary<int, (GameObject obj, object next)> rootMap = new Dictionary<int, (GameObject, object)>();

			public LayeredHierarchy(GameObject root, string[] layerNames) {
				this.root = root;
				this.layerNames = layerNames;
			}

			/// <summary>
			/// Walks the set in ascending order, creating missing levels and tagging each with
			/// NodeData holding its layer index, and returns the deepest node; callers route the
			/// empty set to Lookup's default node instead.
			/// </summary>
			private GameObject _Lookup(SortedSet<int> key) {
				var currentMap = rootMap;
				GameObject foundObj = null;
				var currentRoot = root;

				foreach (var layerIndex in key) {
					if (!currentMap.TryGetValue(layerIndex, out var pair)) {
						// layerIndex must be a valid index into layerNames, which ConvertToContent
						// stores in sorted order.
						var obj = new GameObject(layerNames[layerIndex]);
						obj.transform.SetParent(currentRoot.transform, false);
						obj.AddComponent<NodeData>().layerIndex = layerIndex;
						pair = (obj, new Dictionary<int, (GameObject obj, object next)>());
						currentMap[layerIndex] = pair;
					}
					currentRoot = foundObj = pair.Item1;
					currentMap = (Dictionary<int, (GameObject obj, object next)>)pair.Item2;
				}
				return foundObj;
			}

			/// <summary>
			/// An empty set maps to a single lazily created child named after layer 0 and carrying
			/// no NodeData; any other set goes through the trie.
			/// </summary>
			public GameObject Lookup(SortedSet<int> key) {
				if (key.Count == 0) {
					if (!dflt) {
						var name = layerNames[DEFAULT_LAYER_INDEX];
						dflt = new GameObject(name);
						dflt.transform.SetParent(root.transform, false);
					}
					return dflt;
				}
				return _Lookup(key);
			}
		}

		/// <summary>
		/// Collects faces objects found inside a group, with their similarity and matrix, bucketed
		/// by the layer set active inside this context; that set is kept separately from the
		/// importer's currentLayerSet.
		/// </summary>
		private class LooseFacesContext {
			/// <summary>
			/// Total number of entries added across all buckets; callers use it to decide whether a
			/// faces prop is needed.
			/// </summary>
			public int Count { get; private set; }

			private SortedSet<int> currentLayerSet = new SortedSet<int>();
			/// <summary>
			/// CreateSetComparer makes keys compare by contents, so the mutable currentLayerSet can
			/// be used directly as a lookup key.
			/// </summary>
			public readonly Dictionary<SortedSet<int>, List<Tuple<SketchupFaces, Similarity, Matrix4x4>>> looseFacesMap =
				new Dictionary<SortedSet<int>, List<Tuple<SketchupFaces, Similarity, Matrix4x4>>>(SortedSet<int>.CreateSetComparer());

			/// <summary>
			/// Returns the index only when it is above the default layer and was newly added,
			/// otherwise -1. Example: pushing 3 while 3 is already present returns -1, so the
			/// matching PopLayer does nothing and the outer scope keeps 3.
			/// </summary>
			public int PushLayer(int layerIndex) {
				if (layerIndex > DEFAULT_LAYER_INDEX && currentLayerSet.Add(layerIndex)) {
					return layerIndex;
				}
				return -1;
			}

			public void PopLayer(int pushed) {
				if (pushed > DEFAULT_LAYER_INDEX) {
					currentLayerSet.Remove(pushed);
				}
			}

			public void Add(Tuple<SketchupFaces, Similarity, Matrix4x4> info) {
				// A copy is stored as the key because currentLayerSet keeps changing; storing the
				// live set would alter a key already inside the dictionary.
				if (!looseFacesMap.TryGetValue(currentLayerSet, out var facesInfos)) {
					/* NOTE We could modify currentLayerSet instead; probably faster, but not pretty */
					var key = new SortedSet<int>(currentLayerSet);
					looseFacesMap[key] = facesInfos = new List<Tuple<SketchupFaces, Similarity, Matrix4x4>>();
				}
				facesInfos.Add(info);
				Count++;
			}
		}


		/// <summary>
		/// Recursively swaps each MeshFilter's mesh for a placeholder to be baked with this node's
		/// matrix, and rewrites each child's position through the matrix's linear part. Each child
		/// gets (its scale and rotation)⁻¹ · M · (its rotation and scale), the same linear map seen
		/// in the child's own frame. Example: M = scale(2,1,1) and a child at (1,0,0) with identity
		/// rotation and scale gives localPosition (2,0,0) and child matrix M.
		/// </summary>
		private void ReplaceBakedMeshes2(GameObject obj, Matrix4x4 transform) {
			var meshFilter = obj.GetComponent<MeshFilter>();
			if (meshFilter) {
				Mesh bakedMesh;
				var oldMesh = meshFilter.sharedMesh;
				var key = Tuple.Create(oldMesh, transform);
				if (!bakedMeshMap.TryGetValue(key, out bakedMesh)) {
					bakedMesh = new Mesh();
					// The hex instance id makes each baked mesh's name distinct from its source
					// and from other bakes of the same mesh.
					bakedMesh.name = oldMesh.name + string.Format(".bt:{0:X8}", bakedMesh.GetInstanceID());
					bakedMeshMap[key] = bakedMesh;
				}
				meshFilter.sharedMesh = bakedMesh;
			}
			foreach (Transform child in obj.transform) {
				// Reciprocal of the child's local scale; a zero scale component yields an infinite
				// value here.
				var scaleCompensation = new Vector3(1.0f / child.transform.localScale.x,
													1.0f / child.transform.localScale.y,
													1.0f / child.transform.localScale.z);
				var translation = transform.MultiplyVector(child.transform.localPosition);
				var rotation = Quaternion.Inverse(child.localRotation);
				var scaleRotationCompensatorInverse = Matrix4x4.Scale(scaleCompensation)
														* Matrix4x4.Rotate(rotation);
				var localMatrix = Matrix4x4.TRS(Vector3.zero, child.transform.localRotation, child.transform.localScale);
				var childTransform = scaleRotationCompensatorInverse * transform * localMatrix;
				child.transform.localPosition = translation;
				ReplaceBakedMeshes2(child.gameObject, childTransform);
			}
		}

		/// <summary>
		/// Flat variant: every MeshFilter in the subtree gets a placeholder for the same matrix and
		/// child transforms are left untouched. The full-path CreateProp uses this version.
		/// </summary>
		private void ReplaceBakedMeshes(GameObject obj, Matrix4x4 transform) {
			var meshFilterList = new List<MeshFilter>();
			obj.GetComponentsInChildren<MeshFilter>(meshFilterList);
			foreach (var meshFilter in meshFilterList) {
				Mesh bakedMesh;
				var oldMesh = meshFilter.sharedMesh;
				var key = Tuple.Create(oldMesh, transform);
				if (!bakedMeshMap.TryGetValue(key, out bakedMesh)) {
					bakedMesh = new Mesh();
					bakedMesh.name = oldMesh.name + string.Format(".bt:{0:X8}", bakedMesh.GetInstanceID());
					bakedMeshMap[key] = bakedMesh;
				}
				meshFilter.sharedMesh = bakedMesh;
			}
		}

		/// <summary>
		/// Clones each collected faces object, remaps its layers, strips SketchupFaces and applies
		/// its stored matrix with SetAffineTransform. Each clone is placed under the layer-group
		/// node matching its bucket's layer set.
		/// </summary>
		private GameObject CreateTransformedFacesObject(LooseFacesContext looseFaces) {
			var root = new GameObject();
			var hierarchy = new LayeredHierarchy(root, rootMetadata.layerNames);
			foreach (var layerFacesInfo in looseFaces.looseFacesMap) {
				var facesInfoList = layerFacesInfo.Value;
				var parent = hierarchy.Lookup(layerFacesInfo.Key);

				for (int n = facesInfoList.Count, i = 0; i < n; ++i) {
					var (faces, localTransform, affineTransform) = facesInfoList[i];
					var go = UnityEngine.Object.Instantiate(faces.gameObject);
					RemapLayers(go.transform);
					go.name = faces.name;
					go.DestroyComponentsInChildrenImmediate<SketchupFaces>();
					// SetAffineTransform returns the object to keep using, so go is reassigned
					// before parenting.
					go = go.SetAffineTransform(affineTransform, true);
					go.transform.SetParent(parent.transform, false);
					// NOTE We can't leave local transforms as-is due to layer-based shimming.
				}
			}
			return root;
		}

		/// <summary>
		/// Shim-mode prop for loose faces. The face object is cloned from the cache entry for
		/// (definitionId, material) or built fresh, and a non-identity matrix is carried by a
		/// wrapper object's shim values. The resulting prop is placed by localTransform.
		/// </summary>
		private PropMetadata CreateTransformedFacesProp(UIntPtr definitionId,
														Material overrideMaterial,
														GameObject src,
														Similarity localTransform,
														Matrix4x4 affineTransform,
														LooseFacesContext looseFaces) {
			PropMetadata cached, prop;
			GameObject go;

			var key = new Tuple<UIntPtr, Material>(definitionId, overrideMaterial);
			if (propMapShim.TryGetValue(key, out cached)) {
				// Only the cached face object (modelRoot) is cloned, not its wrapper, because the
				// wrapper and shim are rebuilt for this instance's own matrix.
				go = UnityEngine.Object.Instantiate(cached.modelRoot.gameObject);
				go.name = cached.name;
				prop = go.GetComponent<PropMetadata>();
			} else {
				go = CreateTransformedFacesObject(looseFaces);
				prop = null;
			}
			/* NOTE If the affine transform is identity, we never need it */
			if (affineTransform != Matrix4x4.identity) {
				if (prop) {
					// The clone may carry a copied PropMetadata; it is removed because the new
					// wrapper carries this instance's prop.
					UnityEngine.Object.DestroyImmediate(prop);
				}

				// The wrapper holds the prop and go becomes its child; SetAffineTransform reports
				// the shim rotation, scale and vector that are stored on the prop.
				prop = new GameObject().AddComponent<PropMetadata>();
				/* NOTE Shim transform will be of the form translation (+ possibly non-uniform scale) */
				go.transform.SetParent(prop.transform, false);
				/* NOTE We change the identity affine transform because we are already generating a local transform */
				go.SetAffineTransform(affineTransform, out var shimQ, out var shimS, out var shimV, true);
				prop.shimQ = shimQ;
				prop.shimS = shimS;
				prop.shimV = shimV;
			} else {
				// Identity matrix: no wrapper is made, and the prop sits on go itself, reusing a
				// cloned PropMetadata when present.
				if (!prop) {
					prop = go.AddComponent<PropMetadata>();
				}
				/* NOTE We apparently need to keep other metadata fields to something sane */
				prop.shimQ = prop.shimV = Quaternion.identity;
				prop.shimS = Vector3.one;
			}
			prop.modelRoot = go.transform;
			prop.propType = Prop.PropType.MODEL.ToString();
			// Placement goes on the prop's transform, which is the wrapper when one was made, so
			// the face object keeps the shim.
			prop.transform.SetLocal(localTransform);

			/* NOTE We don't modify localTransform as an optimization */
			prop.name = src.name + ".faces";
			// The first prop built for a key is its own source and becomes the cache entry; later
			// instances point their source at it.
			if (!cached) {
				prop.source = prop;
				propMapShim[key] = prop;
			} else {
				prop.source = cached;
			}
			return prop;
		}

		/// <summary>
		/// Bake-mode builder for loose faces: each clone has its matrix baked into its meshes
		/// through ReplaceBakedMeshes2 and its similarity applied as the local transform, under the
		/// matching layer-group node.
		/// </summary>
		private GameObject CreateBakedFacesProp(LooseFacesContext looseFaces) {
			var root = new GameObject();
			var hierarchy = new LayeredHierarchy(root, rootMetadata.layerNames);
			foreach (var layerFacesInfo in looseFaces.looseFacesMap) {
				var facesInfoList = layerFacesInfo.Value;
				var parent = hierarchy.Lookup(layerFacesInfo.Key);

				for (int n = facesInfoList.Count, i = 0; i < n; ++i) {
					var (faces, localTransform, affineTransform) = facesInfoList[i];
					var go = UnityEngine.Object.Instantiate(faces.gameObject);
					RemapLayers(go.transform);
					go.name = faces.name;
					go.DestroyComponentsInChildrenImmediate<SketchupFaces>();
					/* NOTE If the affine transform is identity, there's nothing to do */
					if (affineTransform != Matrix4x4.identity) {
						ReplaceBakedMeshes2(go, affineTransform);
					}
					// SetLocal runs before SetParent with worldPositionStays false, so the
					// similarity stays as the local transform under the layer node.
					go.transform.SetLocal(localTransform);
					go.transform.SetParent(parent.transform, false);
					// NOTE We can't leave local transforms as-is due to layer-based shimming.
				}
			}
			return root;
		}

		/// <summary>
		/// Bake-mode prop for loose faces, cached in propMapMinimal by id, material and matrix. A
		/// hit clones the whole cached prop, whose meshes already point at the baked placeholders,
		/// and points its source at the cached one.
		/// </summary>
		private PropMetadata CreateBakedFacesProp(UIntPtr definitionId,
													Material overrideMaterial,
													GameObject src,
													Similarity localTransform,
													Matrix4x4 affineTransform,
													LooseFacesContext looseFaces) {
			GameObject go;
			PropMetadata prop, result;

			var key = new Tuple<UIntPtr, Material, Matrix4x4>(definitionId, overrideMaterial, affineTransform);
			if (propMapMinimal.TryGetValue(key, out result)) {
				go = UnityEngine.Object.Instantiate(result.gameObject);
				go.name = src.name;
				prop = go.GetComponent<PropMetadata>();
				prop.source = result;
			} else {
				go = CreateBakedFacesProp(looseFaces);
				go.name = src.name + ".faces";
				/* NOTE We don't modify localTransform as an optimization */
				prop = result = go.AddComponent<PropMetadata>();
				prop.source = prop;
				prop.propType = Prop.PropType.MODEL.ToString();
				prop.modelRoot = go.transform;
				propMapMinimal[key] = result;
			}
			// Applied on both branches, replacing whatever local transform the clone carried over.
			go.transform.SetLocal(localTransform);

			return prop;
		}

		/// <summary>
		/// Chooses the shim or bake builder by GenerateShimTransforms, then stamps the current
		/// layer set (ascending, never null, empty when no layer is active) and a clone of
		/// rootMetadata onto the prop's model root.
		/// </summary>
		private PropMetadata CreateLooseFacesProp(UIntPtr definitionId,
													Material overrideMaterial,
													GameObject src,
													Similarity localTransform,
													Matrix4x4 affineTransform,
													LooseFacesContext looseFaces) {
			PropMetadata prop;
			if (options.HasFlag(Options.GenerateShimTransforms)) {
				prop = CreateTransformedFacesProp(definitionId,
													overrideMaterial,
													src,
													localTransform,
													affineTransform,
													looseFaces);
			} else {
				prop = CreateBakedFacesProp(definitionId,
											overrideMaterial,
											src,
											localTransform,
											affineTransform,
											looseFaces);
			}
			if (currentLayerSet.Count > 0) {
				prop.inheritedLayers = new int[currentLayerSet.Count];
				currentLayerSet.CopyTo(prop.inheritedLayers);
			} else {
				prop.inheritedLayers = new int[0];
			}

			prop.defaultLayer = DEFAULT_LAYER_INDEX;
			// The AssetMetadata goes on modelRoot, which in shim mode with a wrapper is the child
			// object rather than the prop's own object.
			var assetMetadata = prop.modelRoot.gameObject.AddComponent<AssetMetadata>();
			assetMetadata.CloneFrom(rootMetadata);
			return prop;
		}

		/// <summary>
		/// Bake-mode prop for a whole subtree. Objects with no definition id skip the cache lookup,
		/// since they would all share the key (Zero, material, matrix); a miss clones src, bakes
		/// its residual matrix and strips the SketchUp components.
		/// </summary>
		private PropMetadata CreateBakedProp(UIntPtr definitionId,
												Material overrideMaterial,
												GameObject src,
												Similarity localTransform,
												Matrix4x4 affineTransform) {
			GameObject go;
			PropMetadata prop, result;

			var key = new Tuple<UIntPtr, Material, Matrix4x4>(definitionId, overrideMaterial, affineTransform);
			if (definitionId != UIntPtr.Zero && propMapMinimal.TryGetValue(key, out result)) {
				go = UnityEngine.Object.Instantiate(result.gameObject);
				go.name = src.name;
				prop = go.GetComponent<PropMetadata>();
				prop.source = result;
			} else {
				var oldName = src.name;
				go = UnityEngine.Object.Instantiate(src);
				// Layers are remapped on the fresh clone before baking, once per clone as
				// RemapLayers requires.
				RemapLayers(go.transform);
				/* NOTE If the affine transform is identity, no need to replace meshes */
				if (affineTransform != Matrix4x4.identity) {
					// NOTE Will the non-uniform scaling of the affine transform cause problems with lights?
					/* NOTE We used to call localTransform.Inverse here; but that transformation is computed at the caller for speedup */
					ReplaceBakedMeshes2(go, affineTransform);
				}
				go.name = oldName;
				// NOTE We can't simply take it off, since it might be built-in geometry
				go.DestroyComponentsInChildrenImmediate<SketchupFaces>();
				go.DestroyComponentsInChildrenImmediate<SketchupComponentDefinition>();
				go.DestroyComponentsInChildrenImmediate<SketchupComponentInstance>();

				prop = go.AddComponent<PropMetadata>();
				prop.source = prop;
				prop.propType = Prop.PropType.MODEL.ToString();
				// No wrapper exists in bake mode, so the prop's own transform is the model root.
				prop.modelRoot = prop.transform;
				propMapMinimal[key] = prop;
			}
			go.transform.SetLocal(localTransform);

			return prop;
		}

		/// <summary>
		/// Shim-mode prop for a whole subtree; it works like CreateTransformedFacesProp but clones
		/// src itself. Objects with no definition id skip the cache lookup.
		/// </summary>
		private PropMetadata CreateTransformedProp(UIntPtr definitionId,
													Material overrideMaterial,
													GameObject src,
													Similarity localTransform,
													Matrix4x4 affineTransform) {
			PropMetadata cached = null, prop;

			GameObject go;
			var key = new Tuple<UIntPtr, Material>(definitionId, overrideMaterial);
			if (definitionId != UIntPtr.Zero && propMapShim.TryGetValue(key, out cached)) {
				go = UnityEngine.Object.Instantiate(cached.modelRoot.gameObject);
				go.name = cached.name;
				prop = go.GetComponent<PropMetadata>();
			} else {
				go = UnityEngine.Object.Instantiate(src);
				go.name = src.name;
				/* NOTE We can't simply take it off, since it might be built-in geometry as with
				 * SketchUp Component[#]. */
				go.DestroyComponentsInChildrenImmediate<SketchupFaces>();
				go.DestroyComponentsInChildrenImmediate<SketchupComponentDefinition>();
				go.DestroyComponentsInChildrenImmediate<SketchupComponentInstance>();
				// NodeData is removed from the clone's root only, so the following RemapLayers
				// rewrites descendants but finds nothing to remap at the root.
				go.DestroyComponentImmediate<NodeData>();
				RemapLayers(go.transform);
				prop = null;
			}
			/* NOTE If the affine transform is identity, we never need it */
			if (affineTransform != Matrix4x4.identity) {
				if (prop) {
					UnityEngine.Object.DestroyImmediate(prop);
				}

				prop = new GameObject().AddComponent<PropMetadata>();
				/* NOTE Shim transform will be of the form translation (+ possibly non-uniform scale) */
				go.transform.SetParent(prop.transform, false);
				/* NOTE We change the identity affine transform because we are already generating a local transform */
				go.SetAffineTransform(affineTransform, out var shimQ, out var shimS, out var shimV, true);
				prop.shimQ = shimQ;
				prop.shimS = shimS;
				prop.shimV = shimV;
			} else {
				if (!prop) {
					prop = go.AddComponent<PropMetadata>();
				}
				/* NOTE We apparently need to keep other metadata fields to something sane */
				prop.shimQ = prop.shimV = Quaternion.identity;
				prop.shimS = Vector3.one;
			}
			prop.modelRoot = go.transform;
			prop.propType = Prop.PropType.MODEL.ToString();
			prop.transform.SetLocal(localTransform);

			/* NOTE We don't modify localTransform as an optimization */
			prop.name = src.name;
			// The first instance for a key becomes the cache entry and its own source; later ones
			// reference it.
			if (!cached) {
				prop.source = prop;
				propMapShim[key] = prop;
			} else {
				prop.source = cached;
			}
			return prop;
		}

		/// <summary>
		/// Chooses the shim or bake builder for a whole subtree, then stamps inherited layers,
		/// default layer and a rootMetadata clone exactly as CreateLooseFacesProp does.
		/// </summary>
		private PropMetadata CreatePropMinimal(UIntPtr definitionId,
												Material overrideMaterial,
												GameObject src,
												Similarity localTransform,
												Matrix4x4 affineTransform) {
			PropMetadata prop;
			if (options.HasFlag(Options.GenerateShimTransforms)) {
				prop = CreateTransformedProp(definitionId,
												overrideMaterial,
												src,
												localTransform,
												affineTransform);
			} else {
				prop = CreateBakedProp(definitionId,
										overrideMaterial,
										src,
										localTransform,
										affineTransform);
			}

			if (currentLayerSet.Count > 0) {
				prop.inheritedLayers = new int[currentLayerSet.Count];
				currentLayerSet.CopyTo(prop.inheritedLayers);
			} else {
				prop.inheritedLayers = new int[0];
			}

			prop.defaultLayer = DEFAULT_LAYER_INDEX;
			var assetMetadata = prop.modelRoot.gameObject.AddComponent<AssetMetadata>();
			assetMetadata.CloneFrom(rootMetadata);
			return prop;
		}

		/// <summary>
		/// Full-path prop for a faces object, cached in propMap by source, exact matrix and
		/// material. On a miss it is named after the parent instance's definition, else the
		/// instance, else the parent definition, else the enclosing model. The clone has its meshes
		/// baked flatly and its SketchupFaces removed.
		/// </summary>
		private PropMetadata CreateProp(SketchupFaces faces,
										Similarity localTransform,
										Matrix4x4 affineTransform,
										ContentMetadata contentParent,
										Transform transformParent) {
			GameObject go;
			PropMetadata prop, result;

			var key = Tuple.Create(faces.source, affineTransform, faces.defaultMaterial);
			if (propMap.TryGetValue(key, out result)) {
				go = UnityEngine.Object.Instantiate(result.gameObject);
				// On a cache hit the name comes straight from the faces object's parent, with no
				// lookup of a definition name.
				go.name = faces.transform.parent.name;
				prop = go.GetComponent<PropMetadata>();
				prop.source = result;
			} else {
				string name;
				var instance = faces.transform.parent.GetComponent<SketchupComponentInstance>();
				if (instance) {
					if (instance.definition) {
						name = instance.definition.name;
					} else {
						name = instance.name;
					}
				} else {
					var definition = faces.transform.parent.GetComponent<SketchupComponentDefinition>();
					if (definition) {
						name = definition.name;
					} else {
						name = faces.GetComponentInParent<SketchupModel>().gameObject.name;
					}
				}

				go = UnityEngine.Object.Instantiate(faces.gameObject);
				/* NOTE If the affine transform is identity, there's nothing to do */
				if (affineTransform != Matrix4x4.identity) {
					ReplaceBakedMeshes(go, affineTransform);
				}
				go.name = name;
				// Only the root's SketchupFaces is destroyed, not those of descendants.
				UnityEngine.Object.DestroyImmediate(go.GetComponent<SketchupFaces>());
				prop = result = go.AddComponent<PropMetadata>();
				prop.source = prop;
				prop.propType = Prop.PropType.MODEL.ToString();
				propMap[key] = result;
			}
			// Parent, layers and placement are set on both branches, so a cloned cached prop gets
			// this instance's values.
			prop.parent = contentParent;
			if (currentLayerSet.Count > 0) {
				prop.inheritedLayers = new int[currentLayerSet.Count];
				currentLayerSet.CopyTo(prop.inheritedLayers);
			} else {
				prop.inheritedLayers = new int[0];
			}
			prop.defaultLayer = DEFAULT_LAYER_INDEX;

			go.transform.SetLocal(localTransform);
			go.transform.SetParent(transformParent, false);

			return prop;
		}

		/// <summary>
		/// Returns the sorted layer position for obj's NodeData, or -1 when it has none; layerMap
		/// only holds non-negative values, so -1 means no NodeData.
		/// </summary>
		private int GetLayer(GameObject obj) {
			var nodeData = obj.GetComponent<NodeData>();
			if (nodeData) {
				var layerIndex = layerMap[nodeData.layerIndex];
				if (layerIndex >= 0) {
					return layerIndex;
				}
			}
			return -1;
		}

		/// <summary>
		/// Adds a valid layer and returns it if newly added, else -1; layer 0 is only added when
		/// the set is empty. Example: {} push 0 gives {0}; then push 4 gives {0,4}; while {4}, push
		/// 0 returns -1.
		/// </summary>
		private int PushLayer(int l) {
			bool layerValid = l >= 0;
			bool layerNotDefault = l != DEFAULT_LAYER_INDEX;
			bool currentEmpty = currentLayerSet.Count == 0;

			if ((layerValid && (layerNotDefault | currentEmpty) && currentLayerSet.Add(l))) {
				return l;
			}
			return -1;
		}

		/// <summary>
		/// Removes only what PushLayer actually added; a -1 from a rejected push does nothing.
		/// </summary>
		private void PopLayer(int pushed) {
			if (pushed >= 0) {
				currentLayerSet.Remove(pushed);
			}
		}

		/// <summary>
		/// Recursive core of the minimal path. localSimilarity carries the similarity inherited
		/// from pass-through ancestors, and affineTransform the residual matrix that a similarity
		/// cannot express. facesTransform accumulates full local matrices for faces inside
		/// loose-face groups. Results go to content; a non-null assets list marks a call nested in
		/// a definition or group.
		/// </summary>
		private void CreateContentMinimal(GameObject src,
											Similarity localSimilarity,
											Matrix4x4 affineTransform,
											Matrix4x4 facesTransform,
											List<ContentMetadata> content,
											List<ContentMetadata> assets = null,
											LooseFacesContext looseFaces = null) {
			var instance = src.GetComponent<SketchupComponentInstance>();
			UIntPtr definitionId = UIntPtr.Zero;
			SketchupComponentDefinition definition;
			if (instance) {
				definition = instance.definition;
				definitionId = instance.definitionId;
			} else {
				definition = src.GetComponent<SketchupComponentDefinition>();
				if (definition) {
					definitionId = definition.definitionId;
				}
			}
			var tr = src.transform;
			/* NOTE The relevant transformation is decomposable, we can
				* be sure that there will be no shearing. */
			var localSimilarity2 = Similarity.Decompose(tr, out Matrix4x4 localMatrix, scaleEpsilon);
			// A zero-scale subtree is dropped before any layer is pushed, so this early return
			// needs no PopLayer.
			if (localSimilarity2.scale == 0.0f) {
				Debug.LogWarning("Ignoring subtree with 0 scale.");
				return;
			}

			// The node's position is carried through the residual's linear part, since the
			// similarity's translation must sit in the already transformed space.
			localSimilarity2.translation = affineTransform.MultiplyVector(tr.localPosition);
			var localInverse2 = localSimilarity2.Inverse;
			localInverse2.translation = Vector3.zero;
			var localMatrixInverse = (Matrix4x4)localInverse2;
			var localScaleRotationMatrix = Matrix4x4.TRS(Vector3.zero, tr.localRotation, tr.localScale);
			// Conjugates the residual into this node's frame. For a node with rotation R and
			// uniform scale 2 whose similarity is exactly that, the result is (R⁻¹·½)·A·(R·2) =
			// R⁻¹AR, so an identity A stays identity and nothing is baked.
			affineTransform = localMatrixInverse * affineTransform * localScaleRotationMatrix;
			localScaleRotationMatrix = localScaleRotationMatrix.SetTranslation(tr.localPosition);
			// facesTransform includes the node's position as well, because in shim mode it is
			// applied to loose faces as their whole transform.
			facesTransform = facesTransform * localScaleRotationMatrix;
			
			var scaledSimilarity =  localSimilarity * localSimilarity2;

			// Groups are only made into props in top-level calls (assets null); nested calls pass
			// a list, so instances flagged as groups deeper down are walked instead.
			bool groupProp = assets == null
							? instance && instance.isGroup
							: false;
			bool isLooseFaceGroup = groupProp && looseFaces != null;

			int layerIndex = GetLayer(src);
			// Pushed here and popped both at the early return below and at the end of the method.
			int pushedLayer = PushLayer(layerIndex);

			if (definition || groupProp) {
				// This shortcut uses definition.definitionId, while later branches use
				// definitionId, which an instance takes from its own field.
				if (definition && options.HasFlag(Options.BakeComplexComponents)) {
					var prop = CreatePropMinimal(definition.definitionId,
													instance ? instance.material : null,
													src,
													scaledSimilarity,
													affineTransform);
					content.Add(prop);
					assets?.Add(prop);
					PopLayer(pushedLayer);
					return;
				}

				var subContent = new List<ContentMetadata>();
				var subAssets = new List<ContentMetadata>(); // NOTE Same as subContent, so redundant?
				var localLooseFaces = new LooseFacesContext();
				foreach (Transform child in src.transform) {
					// Children start from an identity similarity, because this node's similarity
					// is applied afterwards either to a new group or folded into a single child.
					CreateContentMinimal(child.gameObject,
											Similarity.identity,
											affineTransform,
											isLooseFaceGroup ? facesTransform : Matrix4x4.identity,
											subContent,
											subAssets,
											isLooseFaceGroup ? looseFaces : localLooseFaces);
				}
				// subAssets holds only the props and groups that nested calls report, so a
				// non-empty list means this node has real sub-content beyond loose faces.
				if (subAssets.Count > 0) {
					if (localLooseFaces.Count > 0) {
						// Identity placement, because the node's similarity is applied through the
						// group or the folding below.
						var prop = CreateLooseFacesProp(definitionId,
														instance ? instance.material : null,
														src,
														Similarity.identity,
														affineTransform,
														localLooseFaces);
						subContent.Add(prop);
					}
					// Several items get a new group that carries the node's similarity, and each
					// item is reparented under it.
					if (subContent.Count > 1) {
						/* NOTE Pure groups (as opposed to just loose faces) do not
						 * transform their children. This is equivalent to the
						 * transformation being applied when at the GameObjects had the
						 * local x.transform matrices (face groups). We really need to
						 * get rid of SketchUp Group/Component[0] and pretend this never
						 * happened, one of the most idiotic design decisions in
						 * software. */
						var group = CreateGroupMinimal(src, scaledSimilarity);
						content.Add(group);
						assets?.Add(group);
						foreach (var subc in subContent) {
							subc.parent = group;
							subc.transform.SetParent(group.transform, false);
						}
					} else {
						// A single item is folded into this node instead of adding a group: it
						// takes the node's name, its position is mapped through scaledSimilarity,
						// its rotation is premultiplied and its scale multiplied.
						ContentMetadata subc = subContent[0];
						subc.name = src.name;
						subc.transform.localPosition = scaledSimilarity.TransformPoint(subc.transform.localPosition);
						subc.transform.localRotation = scaledSimilarity.rotation * subc.transform.localRotation;
						subc.transform.localScale = scaledSimilarity.scale * subc.transform.localScale;
						content.Add(subc);
						assets?.Add(subAssets[0]);
					}
				} else {
					if (definition) {
						// With no nested assets, a definition becomes one whole-subtree prop; a
						// non-definition group with collected loose faces becomes one faces prop.
						PropMetadata prop = CreatePropMinimal(definitionId,
															instance ? instance.material : null,
															src,
															scaledSimilarity,
															affineTransform);
						content.Add(prop);
						assets?.Add(prop);
					} else if (localLooseFaces.Count > 0) {
						var prop = CreateLooseFacesProp(definitionId,
														instance ? instance.material : null,
														src,
														scaledSimilarity,
														affineTransform,
														localLooseFaces);
						content.Add(prop);
					}
				}
			} else {
				var faces = src.GetComponent<SketchupFaces>();
				if (faces) {
					// Shim mode stores the full accumulated matrix, which is applied later as the
					// object's transform; bake mode stores the residual to be baked while
					// scaledSimilarity gives the placement.
					looseFaces.Add(new Tuple<SketchupFaces, Similarity, Matrix4x4>(faces, scaledSimilarity, options.HasFlag(Options.GenerateShimTransforms) ? facesTransform : affineTransform));
				} else {
					// A pass-through node also pushes its layer into the loose-faces context, so
					// faces below it land in that layer's bucket.
					int subLayerIndex = -1;
					if (looseFaces != null) {
						// NOTE This does not correspond to pushedLayer above
						subLayerIndex = looseFaces.PushLayer(layerIndex);
					}

					// The node's combined similarity, residual and faces matrix flow unchanged
					// into its children.
					foreach (Transform child in src.transform) {
						CreateContentMinimal(child.gameObject,
											scaledSimilarity,
											affineTransform,
											facesTransform,
											content,
											assets,
											looseFaces);
					}

					if (looseFaces != null) {
						looseFaces.PopLayer(subLayerIndex);
					}
				}
			}
			PopLayer(pushedLayer);
		}

		/// <summary>
		/// Full path: a node whose only child is a faces object becomes a single prop, and any
		/// other node becomes a group.
		/// </summary>
		private ContentMetadata CreateContent(GameObject src,
												Similarity localTransform,
												Matrix4x4 affineTransform,
												ContentMetadata contentParent,
												Transform transformParent) {

			if (src.transform.childCount == 1) {
				var faces = src.transform.GetChild(0).GetComponent<SketchupFaces>();
				if (faces) {
					return CreateProp(faces,
										localTransform,
										affineTransform,
										contentParent,
										transformParent);
				}
			}
			return CreateGroup(src,
								localTransform,
								affineTransform,
								contentParent,
								transformParent);
		}

		/// <summary>
		/// Makes an empty group placed by localTransform; the caller sets the content parent and
		/// attaches the children.
		/// </summary>
		private GroupMetadata CreateGroupMinimal(GameObject src, Similarity localTransform) {
			var go = new GameObject();
			var result = go.AddComponent<GroupMetadata>();

			go.name = src.name;
			go.transform.SetLocal(localTransform);
			return result;
		}

		/// <summary>
		/// Full-path group: faces children become props under it with identity placement, instance
		/// children are converted recursively, and other children are not visited.
		/// </summary>
		private GroupMetadata CreateGroup(GameObject src,
											Similarity localTransform,
											Matrix4x4 affineTransform,
											ContentMetadata contentParent,
											Transform transformParent) {
			var go = new GameObject();
			var group = go.AddComponent<GroupMetadata>();
			group.parent = contentParent;

			go.name = src.name;
			go.transform.SetLocal(localTransform);
			go.transform.SetParent(transformParent, false);

			foreach (Transform child in src.transform) {
				var faces = child.gameObject.GetComponent<SketchupFaces>();
				if (faces) {
					CreateProp(faces,
								Similarity.identity,
								affineTransform,
								group,
								go.transform);
					continue;
				}
				var instance = child.gameObject.GetComponent<SketchupComponentInstance>();
				if (instance) {
					Matrix4x4 childMatrix;
					Similarity childLocalTransform;
					// With the flag, the instance transform is split into a similarity and the
					// residual inverse(similarity) · parent matrix · instance local matrix.
					// Without it, the instance's own local transform is not read here; the child
					// gets identity placement and the parent matrix unchanged.
					if (options.HasFlag(Options.BakeAffineTransforms)) {
						childLocalTransform = Similarity.Decompose(instance.transform,
																	out childMatrix,
																	scaleEpsilon);
						/* NOTE localTransform and instanceTransform are guaranteed to have zero shear and scale. */
						childMatrix = (Matrix4x4)childLocalTransform.Inverse * affineTransform
										* instance.transform.LocalMatrix();
					} else {
						childLocalTransform = Similarity.identity;
						childMatrix = affineTransform;
					}

					CreateContent(instance.gameObject,
									childLocalTransform,
									childMatrix,
									group,
									go.transform);
				}
			}
			return group;
		}

		/// <summary>
		/// Builds the scene's space, or returns null when the model has no scene object. The
		/// minimal path turns top-level faces into one merged prop or one prop each and walks other
		/// children with assets null; the full path mirrors CreateGroup.
		/// </summary>
		private SpaceMetadata CreateSpace(SketchupModel model, ContentMetadata contentParent) {
			if (!model.sceneObject) {
				return null;
			}
			var go = new GameObject();
			var space = go.AddComponent<SpaceMetadata>();
			space.parent = contentParent;

			go.name = model.gameObject.name;
			go.transform.SetParent(contentParent.transform, false);

			// The scene walk starts with no inherited layers.
			currentLayerSet.Clear();
			if (options.HasFlag(Options.MinimalHierarchy)) {
				LooseFacesContext looseFaces = null;
				if (options.HasFlag(Options.BakeNonComponentGeometry)) {
					looseFaces = new LooseFacesContext();
				}

				foreach (Transform child in model.sceneObject.transform) {
					var faces = child.gameObject.GetComponent<SketchupFaces>();
					if (faces) {
						if (looseFaces != null) {
							// Top-level faces enter the merged context with identity placement and
							// matrix.
							looseFaces.Add(new Tuple<SketchupFaces, Similarity, /* affine = */ Matrix4x4>(faces, Similarity.identity, Matrix4x4.identity));
						} else {
							// A faces object without NodeData gives -1, which PushLayer rejects
							// and PopLayer then ignores.
							int pushedLayer = PushLayer(GetLayer(child.gameObject));
							// UIntPtr.Zero makes CreateBakedProp and CreateTransformedProp skip
							// cache lookups for these top-level faces.
							var prop = CreatePropMinimal(UIntPtr.Zero,
															null,
															child.gameObject,
															Similarity.identity,
															Matrix4x4.identity);
							prop.transform.SetParent(go.transform, /* worldPositionStays = */ false);
							prop.parent = space;
							PopLayer(pushedLayer);
						}
					} else {
						var subContent = new List<ContentMetadata>();
						CreateContentMinimal(child.gameObject,
												Similarity.identity,
												Matrix4x4.identity,
												Matrix4x4.identity,
												subContent,
												assets: null,
												looseFaces);
						foreach (var subc in subContent) {
							subc.parent = space;
							subc.transform.SetParent(go.transform, false);
						}
					}
				}
				if (looseFaces != null) {
					var prop = CreateLooseFacesProp(UIntPtr.Zero,
													null,
													model.sceneObject,
													Similarity.identity,
													Matrix4x4.identity,
													looseFaces);
					prop.transform.SetParent(go.transform, /* worldPositionStays = */false);
					prop.parent = space;
					// Only the merged scene-wide faces prop is marked transform-locked.
					prop.transformLocked = true;
				}
			} else {
				foreach (Transform child in model.sceneObject.transform) {
					var faces = child.gameObject.GetComponent<SketchupFaces>();
					if (faces) {
						CreateProp(faces,
									Similarity.identity,
									Matrix4x4.identity,
									space,
									go.transform);
						continue;
					}
					var instance = child.gameObject.GetComponent<SketchupComponentInstance>();
					if (instance) {
						Matrix4x4 localMatrix;
						Similarity localSimilarity;
						// As in CreateGroup, the flag decides whether the instance's transform is
						// decomposed or ignored here.
						if (options.HasFlag(Options.BakeAffineTransforms)) {
							localSimilarity = Similarity.Decompose(instance.transform,
																	out localMatrix,
																	scaleEpsilon);
						} else {
							localSimilarity = Similarity.identity;
							localMatrix = Matrix4x4.identity;
						}

						CreateContent(instance.gameObject,
										localSimilarity,
										localMatrix,
										space,
										go.transform);
					}
				}
			}
			return space;
		}

		/// <summary>
		/// invMap lists original layer positions in ascending srcIndex order, and map is its
		/// inverse. Example: srcIndex [9,2,5] gives invMap [1,2,0] and map [2,0,1].
		/// </summary>
		private void ReorderBySourceIndex(SketchupLayerInfo[] info, out int[] map, out int[] invMap) {
			invMap = new int[info.Length];
			map = new int[info.Length];
			for (int i = 0; i < info.Length; ++i) {
				invMap[i] = map[i] = i;
			}
			// Array.Sort is unstable, so layers with equal srcIndex may end up in either order.
			Array.Sort(invMap, (x, y)
								=> info[x].srcIndex - info[y].srcIndex);
			for (int i = 0; i < info.Length; ++i) {
				map[invMap[i]] = i;
			}
		}

		/// <summary>
		/// The order matters: options and both layer tables must be set before any traversal,
		/// because RemapLayers and GetLayer read them. Definitions are converted before the scene,
		/// and baked placeholders are filled only after both, once every (mesh, matrix) pair has
		/// been registered.
		/// </summary>
		private GameObject ConvertToContent(GameObject modelObj,
												Options options = 0) {
			var sketchupModel = modelObj.GetComponent<SketchupModel>();
			if (!sketchupModel) {
				Debug.LogError("GameObject does not have a SketchupModel component");
				return null;
			}
			this.options = options;

			var root = new GameObject();
			var folder = root.AddComponent<FolderMetadata>();
			folder.name = modelObj.name;

			var layerInfo = sketchupModel.layerInfo;

			ReorderBySourceIndex(sketchupModel.layerInfo, out layerMap, out layerInvMap);

			// The model object must carry an AssetMetadata; its layer names are overwritten on
			// that same component.
			rootMetadata = modelObj.GetComponent<AssetMetadata>();
			// After this, layerNames[i] names the layer at sorted position i, matching the indices
			// layerMap produces.
			rootMetadata.layerNames = Array.ConvertAll(layerInvMap, i => layerInfo[i].name);

			if (options.HasFlag(Options.MinimalHierarchy)) {
				var content = new List<ContentMetadata>();
				foreach (var cdef in sketchupModel.componentDefinitions) {
					CreateContentMinimal(cdef.gameObject,
											Similarity.identity,
											Matrix4x4.identity,
											Matrix4x4.identity,
											content);
				}

				foreach (var subc in content) {
					subc.parent = folder;
					subc.transform.SetParent(root.transform, false);
				}
			} else {
				foreach (var cdef in sketchupModel.componentDefinitions) {
					CreateContent(cdef.gameObject,
									Similarity.identity,
									Matrix4x4.identity,
									folder,
									root.transform);
				}
			}
			CreateSpace(sketchupModel, folder);

			// Each placeholder is filled from its original mesh with its matrix; only vertices,
			// normals, uv and indices are written.
			foreach (var kv in bakedMeshMap) {
				var oldMesh = kv.Key.Item1;
				var transform = kv.Key.Item2;
				// Normals use the inverse transpose so they stay perpendicular under non-uniform
				// scale; for scale(2,1,1) that matrix is scale(0.5,1,1) before renormalising.
				var transformInverse = transform.inverse.transpose;
				var mat = transform;
				mat.SetColumn(3, new Vector4(0, 0, 0, 1));
				// The translation column is cleared only for this determinant test; a negative
				// determinant, such as -1 for scale(-1,1,1), means a mirror.
				bool flipped = mat.determinant < 0;
				var newMesh = kv.Value;
				// MultiplyVector ignores translation, so vertices get only the linear part while
				// positions stay on the transforms.
				newMesh.vertices = Array.ConvertAll(oldMesh.vertices, v => transform.MultiplyVector(v));
				newMesh.normals = Array.ConvertAll(oldMesh.normals, n => transformInverse.MultiplyVector(n).normalized);
				newMesh.uv = oldMesh.uv;
				newMesh.subMeshCount = oldMesh.subMeshCount;
				for (int i = 0; i < newMesh.subMeshCount; ++i) {
					var topology = oldMesh.GetTopology(i);
					var indices = oldMesh.GetIndices(i);

					// Swapping each triangle's first two indices reverses the winding a mirror
					// would otherwise invert.
					if (flipped && topology == MeshTopology.Triangles) {
						for (int t = 0; t < indices.Length; t += 3) {
							int tmp = indices[t + 1];
							indices[t + 1] = indices[t];
							indices[t] = tmp;
						}
					}

					// Bounds are calculated only with the last submesh, once every index set is in
					// place; each submesh keeps its base vertex.
					newMesh.SetIndices(indices,
										topology,
										i,
										i + 1 == newMesh.subMeshCount,
										(int)oldMesh.GetBaseVertex(i));
				}
			}

			return root;
		}

		/* NOTE This currently assumes that modelObj is a temporary resource, as
		 * an optimization, and will be destroyed before returning. */
		public static GameObject ImportContent(GameObject modelObj,
												Options options = 0) {
			// A fresh importer per call keeps caches and layer tables from leaking between models.
			var self = new SketchupImporter();
			var content = self.ConvertToContent(modelObj, options);
			var importedMetadata = content.AddComponent<ImportMetadata>();
			importedMetadata.unitHint = UnitTypes.IN;
			return content;
		}

		/// <summary>
		/// Converter.ConvertModel failure gives null; otherwise the converted temporary model is
		/// always destroyed, even when import throws.
		/// </summary>
		public static GameObject ImportFile(string filePath, Options options = 0) {
			var modelObj = Converter.ConvertModel(filePath);
			if (!modelObj) {
				return null;
			}
			GameObject result = null;
			try {
				result = ImportContent(modelObj, options);
				var importedMetadata = result.AddComponent<ImportMetadata>();
				importedMetadata.unitHint = UnitTypes.IN;
			} finally {
				// Runs in finally, so the temporary model is removed whether or not ImportContent
				// succeeds.
				UnityEngine.Object.DestroyImmediate(modelObj);
			}
			return result;
		}
	}
}
