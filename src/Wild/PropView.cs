/*
 * Manages the graphics, bounds, colliders, LODs and layer membership of one prop under a space
 * object. LoadInstance and loadImage attach new graphics under this transform, and SetMetadata
 * feeds metadata bounds into the Colliders component. When metadata carries "bounds" or "wkey",
 * ProcessGraphics sets up optional per-mesh colliders, a two-level LOD group and layer
 * registration. Without those keys, UpdateCollision computes bounds from the meshes instead.
 * UnloadInstance reverses this: it releases pending collider bakes, unregisters layers and
 * destroys the graphics, so it runs before any new instance is attached.
 */
using System;
using HighlightingSystem;
using Jalvofen;
using Port;
using Unity.Collections;
using UnityEngine;
using Material = UnityEngine.Material;
using Color = UnityEngine.Color;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using SimpleJSON;
using Port.Msg;
//using Port.Unity;
//using Port.Wild;
using Wild.Gltf;
using Wild.Gltf.Unity;
using Wild.Unity;
using Object = UnityEngine.Object;

namespace Wild
{
	public class PropView : WildspaceComponent, ILayerMember
	{
		/// <summary>
		/// One entry per mesh chosen for a collider; collider stays null until it is added
		/// synchronously or by OnColliderReady.
		/// </summary>
		struct MeshColliderInfo
		{
			public GameObject obj;
			public Mesh mesh;
			public MeshCollider collider;
		}
		private const float meshColliderMinBounds = 0.0f;
		/// <summary>
		/// -1 means no async bakes are tracked; otherwise it counts bakes still outstanding and
		/// reaches 0 once all have called back.
		/// </summary>
		private int pendingColliderJobs = -1;
		// determines if the prop type uses the custom shader or the standard shader
		public bool useCustomShader = true;

		private static ConfigFloat configAddMeshCollidersMinBounds = Config.RegisterFloat("Experiments.Colliders.MeshColliderMinBounds", 0f, 0, float.PositiveInfinity, "Mesh bounds must be at least this size on two dimensions in order for colliders to be generated.");
		
		private static ConfigBool configEnablePropLODs = Config.RegisterBool("Feature.Prop.LOD.Enable", true, "Enable LODS on props");
		private static ConfigFloat configImageBoundsDepth = Config.RegisterFloat("Feature.Prop.ImageBoundsDepth", 0.02f, 0f, float.PositiveInfinity, "The bounding box depth of image props");
		private static ConfigFloat configPropLOD0 = Config.RegisterFloat("Feature.Prop.LOD.LOD0", 0.03f, 0, 1, "Screen height percentage for LOD 0");
		private static ConfigFloat configPropLODBounds = Config.RegisterFloat("Feature.Prop.LOD.LODBounds", 0.002f, 0f, 1f, "Screen height percentage for LOD Bounds");
		private static ConfigBool configAsyncColliders = Config.RegisterBool("Feature.Prop.AsyncColliders", true, "Bake mesh colliders asynchronously");

		/// <summary>
		/// Group 1 captures "w" or "h" and group 2 the digits after the last "=" that is followed
		/// by them, e.g. "pic=h300.jpg" gives "h" and "300".
		/// </summary>
		private static Regex propSizeRegex = new Regex(".+=([wh])([0-9]+)", RegexOptions.Singleline);

		private PropVC vc;
		private GameObject graphics;
		private Colliders collision;
		public GameObject loadingGraphicsPrefab;
		private LoadingPropView loadingPropView;
		private bool finishedLoading = false;
		public Port.Metadata metadata { get; protected set; }
		public Prop.PropType propType { get; private set; }
		public Bounds localBounds; // size
		public Bounds worldBounds => collision.worldBounds;

		public GameObject cutoutTemplate;
		
		private AssetMetadata assetMetadata;
		
		private LODGroup lodGroup;
		private GameObject lodBoundsObj;
		// shader and render options this prop is initialized with
		// this isn't ever used because new shader system is live
		enum ShaderTypes
		{
			DEFAULT,			
			STANDARD,
			STANDARD_SPEC,
			STANDARD_TRANSPARENT,
			STANDARD_CUTOUT,
			UNLIT,
			UNKNOWN
		}

		/// <summary>
		/// True if the Prop is using the new metadata system, false if it is using old embedded
		/// metadata in the Unity scene
		/// </summary>
		public bool usingNewSystem {
			// The new system is detected by either a "bounds" or a "wkey" entry in the metadata;
			// with neither, LoadInstance takes the UpdateCollision path.
			get { return (metadata != null && (metadata.Get("bounds") != null || metadata.Get("wkey") != null)); }
		}

		public bool triggersEnabled {
			set {
				// The trigger area is whatever Colliders exposes as bounds; if there is no
				// Colliders component or no bounds, the value is ignored.
				var triggerArea = collision?.bounds;
				if (triggerArea != null) triggerArea.enabled = value;
			}
		}

		public bool meshCollidersEnabled {
			set {
				if (meshColliders != null) {
					for (int i = 0; i < meshColliders.Count; i++) {
						var collider = meshColliders[i].collider;
						// Entries whose async bake has not finished yet have no collider and are
						// skipped.
						if (collider) collider.enabled = value;
					}
				}
			}
		}
		
		private List<MeshColliderInfo> meshColliders;
		public bool visible {
			get => gameObject.activeSelf;
			set => gameObject.SetActive(value);
		}

		private void Awake()
		{		
			collision = gameObject.GetComponent<Colliders>();
			// Trigger colliders are made only when raycast grabbing is off.
			collision.makeTriggers = !GrabToolController.configRaycastGrab.Value;
			vc = gameObject.GetComponent<PropVC>();
		}

		public void UnloadInstance()
		{
			if (graphics != null)
			{
				// A non-negative count means bakes were requested, so each is released with the
				// same mesh, index and callback that BakeMeshCollider received.
				if (pendingColliderJobs >= 0 && meshColliders != null)
				{
					var colliderRegistry = WildspaceController.Instance.colliderRegistry;
					for (int i = 0, c = meshColliders.Count; i < c; i++)
					{
						var colliderInfo = meshColliders[i];
						colliderRegistry.ReleaseMeshCollider(colliderInfo.mesh, (uint)i, OnColliderReady);
					}
					// Clearing here keeps OnColliderReady indices from pointing into a list that
					// ProcessGraphics will rebuild for the next instance.
					meshColliders.Clear();
					pendingColliderJobs = -1;
				}
				
				if (assetMetadata)
				{
					// Layers are unregistered before assetMetadata is dropped, since
					// UnregisterLayers reads the import data from it.
					UnregisterLayers();

					// outside world needs these metadata highlights cleared first
					if (assetMetadata.runtimeData != null)
						((PropEffects) vc.effects).ShutdownMetadataHighlight();

					assetMetadata = null;
				}
				
				// The LOD bounds cube sits under this transform, not under graphics, so it
				// survives this Destroy until ProcessGraphics replaces it.
				Destroy(graphics);
				graphics = null;
			}
		}

		public void LoadInstance(GameObject instance, bool generateMeshColliders, Color lodColor)
		{
			// Make sure that later methods pull the metadata from the new prefab
			UnloadInstance();
			
			// Passing false keeps the instance's local transform, which ParseTransform then
			// overwrites from metadata.
			instance.transform.SetParent(transform, false);
			graphics = instance;

			// Material props get their sphere mesh before the graphics are processed, so LODs and
			// colliders see the sphere.
			ParseProp();
			if (usingNewSystem)
				ProcessGraphics(generateMeshColliders, lodColor);
			else
				UpdateCollision();
			// The transform is applied after bounds and colliders are set up.
			ParseTransform(graphics);
			vc.effects.SetPaintColor(vc.color);

			// Layers are applied after all child objects, including added collider objects, exist.
			graphics.SetLayerRecursively(gameObject.layer);
			if (propType == Prop.PropType.IMAGE) MakeSketchable();
			FinishedLoading(true);
		}

		public void FinishedLoading(bool success)
		{
			// A failed load leaves finishedLoading false, so SpawnLoadingProgressPrefab can still
			// show the loading view later.
			if (success) finishedLoading = true;
			if (loadingPropView != null)
			{
				if (success) Destroy(loadingPropView.gameObject);
				else loadingPropView.ShowLoadingError();
			}
		}
		
		private void ParseProp()
		{
			if (propType == Prop.PropType.MATERIAL) LoadMaterial();
		}

		private void LoadMaterial()
		{
			var meshFilter = graphics.GetComponentInChildren<MeshFilter>();
			// The first MeshFilter found gets a sphere mesh, and the bounds become a fixed 1-unit
			// size for the material preview.
			var sphereMesh = PrimitiveType.Sphere.GetPrimitiveMesh();
			meshFilter.mesh = sphereMesh;
			collision.SetBounds(1f);
		}

		public void SetMetadata(Metadata meta, Bounds defaultBounds)
		{
			if (meta != null)
			{
				// The prop type is read only once; a type already set is never replaced by later
				// metadata.
				metadata = meta;
				if (propType == Prop.PropType.NONE)
				{
					var type = metadata.Get("PropType");
					ParseType(type);
				}
				// The deprecated "Bounds" JSON is applied first, so the newer "bounds" attributes
				// win when both are present.
				ParseBoundsDeprecated(metadata.GetJson("Bounds"));
				ParseBounds(metadata.GetAttributes("bounds"));
			}
			// The loading view is sized from whatever localBounds holds at this point.
			if (loadingPropView != null)
			{
				// If no bounds, default to a 1mx1m box, or the embedded bounds (sketch mesh specific now).
				if (localBounds.size == Vector3.one && localBounds.center == Vector3.zero) localBounds = defaultBounds;
				loadingPropView.ScaleLoadingGraphics(localBounds);
			}
		}

		public void ParseType(string typeEnum)
		{
			// When parsing fails, parsedType holds the enum's default value, and it is still
			// assigned below.
			var ok = Enum.TryParse<Prop.PropType>(typeEnum, out var parsedType);
			// Empty type is default case, trigger no warnings.
			if (!ok && !String.IsNullOrEmpty(typeEnum)) {
				Debug.LogWarning("Unknown PropType: " + typeEnum);
			}
			
			propType = parsedType;
		}

		private void AdjustImageBounds(ref Bounds bounds)
		{
			if (propType == Prop.PropType.IMAGE)
			{
				var size = bounds.size;
				// Only the depth changes: a 2 x 1.5 image keeps x and y and gets z = 0.02 with the
				// default config.
				bounds.size = new Vector3(size.x, size.y, configImageBoundsDepth.Value);
			}
		}

		private void ParseBounds(Attributes atts)
		{
			if (atts == null)
				return;

			// A missing "cen" gives a zero center and a missing "size" gives a 1 x 1 x 1 box.
			Vec3 cen = atts.GetVec3("cen", Vec3.zero);
			Vec3 size = atts.GetVec3("size", Vec3.one);
			
			localBounds = new Bounds(PortSdk.PortVec(cen), PortSdk.PortVec(size));

			AdjustImageBounds(ref localBounds);

			// Colliders receives the bounds after the image depth adjustment.
			collision.SetBounds(localBounds);	
		}

		private void ParseBoundsDeprecated(JSONNode boundsJSON)
		{
			// Use of deserializeJSON from WKey is from deprecated code.
			if (boundsJSON != null) {
				// The JSON is decoded into center and size, then goes through the same image-depth
				// adjustment as ParseBounds.
				var boundsCurrent = Prop.DeserializeBounds(boundsJSON);
				localBounds = new Bounds(boundsCurrent.center, boundsCurrent.size);

				AdjustImageBounds(ref localBounds);
				
				collision.SetBounds(localBounds);
			}
		}

		private GameObject ParseTransform(GameObject modelRoot)
		{
			// With no metadata, null attributes are passed, and Prop.ParseTransform decides the
			// resulting values.
			Prop.ParseTransform(metadata?.GetAttributes("transform"), out var pos, out var rot, out var scale, out var pivot);
			return modelRoot.SetAffineTransform(pos, rot, scale, pivot);
		}

		public void LoadColliders(ColliderCollectionSerializer cs)
		{
			collision.LoadColliders(cs);
		}

		public void SpawnLoadingProgressPrefab()
		{
			if (loadingPropView == null && !finishedLoading)
			{
				// The loading view is created at most once, and never after a successful load.
				loadingPropView = Instantiate(loadingGraphicsPrefab, transform, false).GetComponent<LoadingPropView>();
				loadingPropView.Init(vc);
			}
		}

		/// <summary>
		/// Maps each prop type to a layer id, display name and visibility class; the class is sent
		/// as the layer sort key, and a null id means the type joins no layer.
		/// </summary>
		private static readonly Dictionary<Prop.PropType, (string, string, Wildspace.VisibilityClass)> PropLayerInfo = new Dictionary<Prop.PropType, (string, string, Wildspace.VisibilityClass)> {
			{ Prop.PropType.NONE,     (null,        null,         Wildspace.VisibilityClass.Generic) },
			{ Prop.PropType.MODEL,    ("_models_",  "3d assets",  Wildspace.VisibilityClass.PropWithoutLayers) },
			{ Prop.PropType.IMAGE,    ("_images_",  "images",     Wildspace.VisibilityClass.Image) },
			{ Prop.PropType.MATERIAL, ("_materials_", "materials", Wildspace.VisibilityClass.Material) },
			{ Prop.PropType.VIDEO,    ("_videos_",  "videos",     Wildspace.VisibilityClass.Video) },
		};
		private void RegisterPropVisibility(Prop.PropType type)
		{
			string layerId = null, name = null;
			Wildspace.VisibilityClass visClass;
			(layerId, name, visClass) = PropLayerInfo[type];
			// Types with a null layer id, such as NONE, register nothing.
			if (layerId != null) {
				vc.space.RegisterLayerMember(new LayerMemberArgs {
					layerId = layerId,
					name = name,
					sortKey = (uint)visClass,
					member = this
				});
			}
		}

		private void RegisterVisibility()
		{
			// Imported assets with layers register a layer group plus one member per layered node;
			// every other asset joins the shared per-type layer instead.
			if (assetMetadata.hasLayers && assetMetadata.hasImportData) {
				int numOwnedLayers;
				// inheritedLayers is kept in a field so UnregisterLayers can send the same array
				// back.
				Prop.ParseLayers(metadata.GetAttributes("lyrs"), out numOwnedLayers, out inheritedLayers);

				var spaceId = vc.space.id;
				var importGUID = assetMetadata.importGUID;
				port.msg.Send("ws_LayerGrp_Reg_" + spaceId, new RegisterLayerGroupArgs {
					id = assetMetadata.importGUID,
					name = assetMetadata.importFilename,
					layerNames = assetMetadata.layerNames,
					member = this,
					inheritedLayers = inheritedLayers,
					sortKey = 0,
				});
				
				// Each node joins the group through this channel, keyed by import GUID and layer
				// index.
				var channel = port.msg.GetChannel<string, int, ILayerMember>("ws_LayerGrp_RegMember_" + spaceId);
				var nodes = new List<NodeData>();
				assetMetadata.GetComponentsInChildren(nodes);
				if (inheritedLayers == null) {
					numOwnedLayers = -1;  // Signals that all layers are owned when sending below
				}
				for (int i = 0; i < nodes.Count; i++) {
					var node = nodes[i];
					var layerIndex = node.layerIndex;
					// Nodes with a negative index have no layer, and the node at index
					// numOwnedLayers is left out; with -1 every non-negative index passes.
					if (layerIndex >= 0 && layerIndex != numOwnedLayers) {
						channel.Send(importGUID, layerIndex, node);
					}
				}
			} else {
				// The type comes from the metadata, so an image loaded through LoadInstance joins
				// "_images_" here.
				RegisterPropVisibility(propType);
			}
		}

		private void UnregisterLayers()
		{
			// This mirrors RegisterVisibility: members are removed first, then the group, then
			// inheritedLayers is reset.
			if (assetMetadata.hasLayers && assetMetadata.hasImportData) {
				var vcId = vc.space.id;
				var importGUID = assetMetadata.importGUID;

				var channel = port.msg.GetChannel<string, int, ILayerMember>("ws_LayerGrp_UnregMember_" + vc.space.id);
				var nodes = new List<NodeData>();
				assetMetadata.GetComponentsInChildren(nodes);
				for (int i = 0; i < nodes.Count; i++) {
					var node = nodes[i];
					var layerIndex = node.layerIndex;
					// Every layered node is unregistered, including any skipped at registration.
					if (layerIndex >= 0) {
						channel.Send(importGUID, layerIndex, node);
					}
				}
				port.msg.Send("ws_LayerGrp_Unreg_" + vcId, new UnregisterLayerGroupArgs {
					id = importGUID,
					member = this,
					inheritedLayers = inheritedLayers,
				});

				inheritedLayers = null;
			} else {
				// The layer is looked up from the current propType, so the type must not change
				// between registration and unregistration.
				var layerId = PropLayerInfo[propType].Item1;
				if (layerId != null) vc.space.UnregisterLayerMember(layerId, this);
			}
		}
		
		private void OnColliderReady(uint id, Exception error)
		{
			if (error != null) Debug.LogException(error);
			// The id is the list index passed to BakeMeshCollider, so list order must stay fixed
			// while bakes are pending.
			var colliderInfo = meshColliders[(int)id];
			colliderInfo.collider = colliderInfo.obj.AddComponent<MeshCollider>();
			// MeshColliderInfo is a struct, so the modified copy must be written back or the new
			// collider would be lost from the list.
			meshColliders[(int) id] = colliderInfo;
			// When the last bake finishes, the box-style Colliders component is turned off and the
			// mesh colliders take over.
			if (--pendingColliderJobs == 0)
			{
				collision.enabled = false;
			}
		}

		public void ProcessGraphics(bool enableMeshColliders, Color lodColor)
		{
			// The previous LOD cube is removed so that repeated calls don't stack cubes.
			if (lodBoundsObj)
			{
				Destroy(lodBoundsObj);
			}

			// The list is emptied but kept, so its allocation is reused when meshes are collected
			// again.
			meshColliders?.Clear();

			assetMetadata = graphics.GetComponent<AssetMetadata>();

			if (enableMeshColliders)
			{
				// Enable/disable colliders on new prefab instance
				bool makeTriggers = GrabToolController.configRaycastGrab.Value;
				// With raycast grabbing on, every mesh is a candidate regardless of size, and
				// non-opaque meshes also get colliders.
				bool convertAllColliders = makeTriggers;
				{
					MeshFilter[] filters = graphics.GetComponentsInChildren<MeshFilter>();
					// This local holds the configured minimum and replaces the class constant for
					// the loop.
					float meshColliderMinBounds = configAddMeshCollidersMinBounds.Value;
					float xScale = transform.lossyScale.x; // should be pretty uniform.
					foreach (MeshFilter filter in filters) {
						Mesh mesh = filter.sharedMesh;
						GameObject filterObj = filter.gameObject;
						if (mesh) { 
							bool addCollider = convertAllColliders;
							if (!addCollider) {
								// The minimum is scaled into the mesh's own space: a minimum of
								// 0.1 on a child scaled 2x relative to the prop gives minSize
								// 0.05.
								float relativeScale = Mathf.Abs(filterObj.transform.lossyScale.x / xScale);
								float minSize = meshColliderMinBounds / relativeScale;
								// At least two of the three axes must reach minSize, so a flat 1 x
								// 1 x 0.01 plane passes with a minimum of 0.1, but a thin 1 x 0.01
								// x 0.01 rod does not.
								addCollider = (mesh.bounds.size.x >= minSize ? 1 : 0) +
								              (mesh.bounds.size.y >= minSize ? 1 : 0) +
								              (mesh.bounds.size.z >= minSize ? 1 : 0) >= 2;
							}
							if (addCollider) {
								Material mat = filter.GetComponent<MeshRenderer>()?.sharedMaterial;
								// Only meshes with a glTF PBR material are considered; meshes with
								// no renderer or other shaders get no collider.
								if (mat && PBRShaders.IsGLTFPbr(mat)) {
									var blendMode = PBRShaders.GetGLTFBlendMode(mat);
									bool opaqueOrMask = blendMode == GLTFBlendMode.Opaque || blendMode == GLTFBlendMode.Mask;

									// Blended meshes get colliders only when all are converted,
									// and then cannot be grabbed as environment.
									if (opaqueOrMask || convertAllColliders)
									{
										var cd = filterObj.AddComponent<ColliderData>();
										if (!opaqueOrMask)
										{
											// remove "environment" from the mask so it cannot be directly grabbed/hovered
											cd.raycastMask &= ~Wildspace.RaycastMask.Environment;
										}										
										
										cd.spaceObjectVC = vc;
										cd.assetMetadata = assetMetadata;
										cd.meshSubdata = filterObj.GetComponent<MeshSubdata>();
										var colliderInfo = new MeshColliderInfo {obj = filterObj, mesh = mesh};
										// The list is created lazily and sized for the worst case,
										// where every filter gets a collider.
										if (meshColliders == null) meshColliders = new List<MeshColliderInfo>(filters.Length);
										// In sync mode the collider is added now; in async mode
										// the entry waits for OnColliderReady.
										if (!configAsyncColliders.Value)
										{
											var collider = filterObj.AddComponent<MeshCollider>();
											colliderInfo.collider = collider;
										}
										meshColliders.Add(colliderInfo);
									}
								}
							}
						}
					}

					// Once mesh colliders are in use for raycast grabbing, the prop-wide trigger
					// box is switched off.
					if (makeTriggers) {
						triggersEnabled = false;
					}
				}
			}
				
			// This runs even when mesh colliders were not requested, but a list cleared at the top
			// holds no entries then.
			if (configAsyncColliders.Value)
			{
				if (meshColliders != null && meshColliders.Count > 0)
				{
					var colliderRegistry = WildspaceController.Instance.colliderRegistry;
					var count = meshColliders.Count;
					// The counter is set before any bake starts, so a callback that fires at once
					// decrements from the full count.
					pendingColliderJobs = count;
					for (int i = 0; i < count; i++)
					{
						var colliderInfo = meshColliders[i];
						colliderRegistry.BakeMeshCollider(colliderInfo.mesh, (uint)i, OnColliderReady);
					}
				}
			}
			else
			{
				// No bakes are pending in sync mode, so UnloadInstance will not release anything.
				pendingColliderJobs = -1;
				if (meshColliders != null && meshColliders.Count > 0)
				{
					// setup now, they were added in a previous loop
					collision.enabled = false;
				}
			}

			if (configEnablePropLODs.Value)
			{
				if (!lodGroup) lodGroup = gameObject.AddComponent<LODGroup>();
				// Transitions switch immediately, with no fading.
				lodGroup.fadeMode = LODFadeMode.None;
				
				// Only active renderers are placed in LOD 0, and that same array becomes the
				// effects' renderer list.
				var renderers = graphics.GetComponentsInChildren<Renderer>(includeInactive: false);
				// Two levels are built: full meshes above the LOD0 height, a bounds cube above the
				// LODBounds height, and nothing below that; with the defaults, the meshes show
				// above 3% of screen height and the cube down to 0.2%.
				var lods = new LOD[]
				{
					new LOD
					{
						renderers = renderers,
						screenRelativeTransitionHeight = configPropLOD0.Value,
						fadeTransitionWidth = 0f,
					},
					default
				};

				{
					const string LODBoundsName = "LODBounds";
					// The cube is kept in lodBoundsObj so the next ProcessGraphics call can
					// destroy it.
					var lodBoundsChild = lodBoundsObj = new GameObject(LODBoundsName);
					lodBoundsChild.AddComponent<ExportSettings>().enabled = false;
					// The cube is parented to the prop root with false, so its position and scale
					// below are in the prop's local space.
					lodBoundsChild.transform.SetParent(transform, false);
					
					lodBoundsChild.SetLayerRecursively(gameObject.layer);
					// A unit cube scaled to the size of localBounds and moved to its center covers
					// the prop's bounds; e.g. center (0,0.5,0) and size (2,1,1) give a 2 x 1 x 1
					// box lifted by 0.5.
					var localBounds = this.localBounds;
					lodBoundsChild.transform.localPosition = localBounds.center;
					lodBoundsChild.transform.localScale = localBounds.size;
					lodBoundsChild.AddComponent<MeshFilter>().mesh = PrimitiveType.Cube.GetPrimitiveMesh();
					var lodBoundsRenderer = lodBoundsChild.AddComponent<MeshRenderer>();
					lodBoundsRenderer.sharedMaterial = WildspaceController.Instance.globalAssets.propOpaqueInstanced;

					// This replaces the default placeholder in the second slot of the array.
					lods[1] = new LOD
					{
						renderers = new Renderer[] {lodBoundsRenderer},
						screenRelativeTransitionHeight = configPropLODBounds.Value,
						fadeTransitionWidth = 0f,
					};
				}
			
				lodGroup.SetLODs(lods);

				var effects = (PropEffects) vc.effects;
				effects.renderers = renderers;
				// The effects get the cube renderer so it can be drawn with lodColor.
				effects.SetBoundsLOD(lods[1].renderers[0] as MeshRenderer, lodColor);
			}
			else
			{
				vc.effects.renderers = graphics.GetComponentsInChildren<Renderer>();
			}

			// Props without AssetMetadata get neither metadata highlights nor layer registration.
			if (assetMetadata) {
				var sharedRuntimeData = assetMetadata.runtimeData;
				if (sharedRuntimeData != null)
					((PropEffects) vc.effects).InitMetadataHighlight(sharedRuntimeData);
				RegisterVisibility();
			}
		}

		bool ProcessFileName(float targetWidth, float targetHeight, string fileName, bool scaleZ = false) {
			// The filename may contain "=w" or "=h" followed by a number to indicate which
			// dimension the prop dimension value references, always in millimeters.
			//
			//     mypic=w1234.png -> width is 1234 millimeters
			//     mypic=h2864.png -> height is 2864 millimeters
			var match = SearchFileName(fileName);
			if (match.Success) {
				// Example: "mypic=w1234.png" gives 1.234 m; for a 2000 x 1000 image, ratio 2 makes
				// the scale 1.234 x 0.617.
				var val = float.Parse(match.Groups[2].Value) / 1000f; // mm to m
				// The ratio is width over height, so height is width / ratio and width is height *
				// ratio.
				var ratio = targetWidth / targetHeight;
				if (match.Groups[1].Value == "w") { // Width
					graphics.transform.localScale = new Vector3(val, val / ratio, scaleZ ? val : graphics.transform.localScale.z);
				} else { // Height
					graphics.transform.localScale = new Vector3(val * ratio, val, scaleZ ? val : graphics.transform.localScale.z);
				}
			}
			return match.Success;
		}

		Match SearchFileName(string name) {
			var match = propSizeRegex.Match(name);

			return match;
		}

		public void loadImage(Texture2D tex, string filePath, Ref file, bool unlit) {
			graphics = Instantiate(cutoutTemplate, transform, false);
			graphics.name = vc.id + "_Image";
			graphics.SetLayerRecursively(gameObject.layer);

			// A negative alpha means no paint color, so the image is tinted white.
			Color color = vc.color.a >= 0 ? vc.color : Color.white;

			var boundsSize = new Vector2Int(tex.width, tex.height);
			// The texture we're loading may have resized the original image, so we'll get
			// the appropriate original width and height of the image. If brush is the only
			// format that has non-matching dimensions, this might only be necessary in Brush.
			if (file != null) {
				var mWidth = file.metadata.GetInt("width", -1);
				var mHeight = file.metadata.GetInt("height", -1);
				// Metadata replaces the texture size only when both width and height are positive.
				if (mWidth > 0 && mHeight > 0) {
					boundsSize.x = mWidth;
					boundsSize.y = mHeight;
				}
			} else {
				Debug.LogError("No file for prop. This should not be possible");
			}

			// The ratio of original size to loaded texture size; e.g. a 2048 x 1024 original
			// loaded as a 1024 x 512 texture gives (2, 2).
			Vector2 texScale = new Vector2((float)boundsSize.x / tex.width, (float)boundsSize.y / tex.height);

			var fileName = Path.GetFileName(filePath);
			if (!ProcessFileName(boundsSize.x, boundsSize.y, fileName)) {
				// Without a size hint the image is 0.5 m wide and keeps its aspect ratio: 1920 x
				// 1080 gives about 0.5 x 0.281.
				float aspect = (float)boundsSize.x / (float)boundsSize.y;
				graphics.transform.localScale = new Vector3(0.5f, 0.5f/aspect, 0.5f);
			}
			var dim = 0.5f; // Diminish level of color when emissive || has emissive map
			Color linearBrightOne = color.linear;
			// With dim at 0.5, emission and base color are both half the linear color, converted
			// back to gamma.
			var emissionColor = (linearBrightOne * dim).gamma;
			var unlitColor = (linearBrightOne * (1 - dim)).gamma;

			var children = graphics.GetComponentsInChildren<MeshRenderer>();
			// Clone materials where we haven't already (e.g. same main texture)
			var clonedMats = new Dictionary<Material, Material>();
			// So much complexity here because the standard material will make the image opaque no matter what.
			foreach (var child in children) {
				Material clonedMat;
				// clonedMats maps a shared material to the instance made for it, so a renderer
				// whose material is already mapped reuses that instance.
				if (!clonedMats.TryGetValue(child.sharedMaterial, out clonedMat)) {
					// Reading Renderer.material gives this renderer its own instance, so the
					// template's shared material is left unchanged.
					clonedMat = child.material;
					clonedMat.mainTexture = tex;
					clonedMat.SetTextureScale("_MainTex", texScale);

					if (unlit) {
						clonedMat.color = emissionColor;
						clonedMat.SetTexture("_EmissionMap", child.sharedMaterial.mainTexture);
						clonedMat.SetColor("_EmissionColor", unlitColor);
						clonedMat.EnableKeyword("_EMISSION");
					}
					else {
						clonedMat.color = color;
					}
					
					clonedMats[child.sharedMaterial] = clonedMat;
				}
				child.sharedMaterial = clonedMat;
				// Unlit images neither cast nor receive shadows.
				if (unlit) {
					child.receiveShadows = false;
					child.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
				}
			}

			UpdateEffectRenderers();
			var boundsScale = graphics.transform.localScale;
			// The bounds take width and height from the image scale, and their depth from the
			// image depth setting.
			boundsScale.z = configImageBoundsDepth.Value;
			localBounds = new Bounds(Vector3.zero, boundsScale);
			collision.SetBounds(localBounds);
			MakeSketchable();
			RegisterPropVisibility(Prop.PropType.IMAGE);
			FinishedLoading(true);
		}

		void MakeSketchable() {
			var cd = GetComponent<ColliderData>();
			cd.raycastMask |= Wildspace.RaycastMask.SurfaceSketch;
		}

		public void UpdateEffectRenderers()
		{
			vc.effects.renderers = graphics.GetComponentsInChildren<Renderer>();
		}

		public void UpdateCollision()
		{
			bool hasColliders = false;
			bool firstMesh = true;
			// The bounds start as a 1 mm cube and then grow to enclose every mesh.
			localBounds = new Bounds(Vector3.zero, Vector3.one * 0.001f);

			Renderer[] newRenderers = graphics.GetComponentsInChildren<Renderer>();
			vc.effects.renderers = newRenderers;
			Highlighter[] highlighters = new Highlighter[newRenderers.Length];
			int hi = 0;
			foreach (Renderer child in newRenderers) {
				MeshFilter mf = child.gameObject.GetComponent<MeshFilter>();
				// Only the first renderer can set the center, and only when it has a MeshFilter;
				// the center is its mesh center moved into the prop's local space.
				if (firstMesh) {
					if (mf != null) 
						localBounds.center = transform.InverseTransformPoint(mf.transform.TransformPoint(mf.sharedMesh.bounds.center));
					firstMesh = false;
				}
				if (mf != null) {
					// The shared mesh is preferred; the instance mesh is used only when no shared
					// mesh is assigned.
					var mesh = mf.sharedMesh != null ? mf.sharedMesh : mf.mesh;
					if(mesh != null) 
						JalvofenHelper.EncapsulateFromOtherAxis(ref localBounds, transform, mf.transform, mesh.bounds);
				}
				child.gameObject.layer = gameObject.layer;
				highlighters[hi] = child.gameObject.GetComponent<Highlighter>();
				hi++;
			}
			highlighters = SafeHighlights(highlighters);
			vc.effects.SetHighlightRenderers(highlighters);

			Collider[] newColliders = graphics.GetComponentsInChildren<Collider>();
			foreach (Collider child in newColliders) {
				hasColliders = true;
				child.gameObject.layer = gameObject.layer;
				
				MeshCollider asMesh = null; BoxCollider asBox = null;
				// A failed cast throws and is caught, leaving the variable null, so at most one of
				// asMesh and asBox is set.
				try { asMesh = (MeshCollider)child; } catch { }
				try { asBox = (BoxCollider)child; } catch { }
				if (asMesh != null) asMesh.convex = true;
				// Negative box sizes are made positive.
				if (asBox != null) asBox.size = JalvofenHelper.Abs(asBox.size);
			}

			collision.SetBounds(localBounds);
			// The prop's own bounds collider is used only when the graphics bring no colliders of
			// their own.
			collision.enabled = !hasColliders;
			// With embedded colliders, the root Rigidbody gets a coroutine to recalculate its
			// collision.
			if (hasColliders)
				StartCoroutine(JalvofenHelper.ForceCollisionRecalculate(vc.root.gameObject.GetComponent<Rigidbody>()));
		}

		private static Highlighter[] SafeHighlights(Highlighter[] highlights)
		{
			// Renderers without a Highlighter leave null slots, which are removed here.
			bool isValid = true;
			foreach (var highlight in highlights)
				if (highlight == null) {
					isValid = false;
					break;
				}

			// short circuit
			if (isValid) return highlights;
				
			var nextHighlights = new List<Highlighter>();
			foreach (var highlight in highlights)
				if (highlight != null) nextHighlights.Add(highlight);

			// If every slot was null, an empty array is returned.
			if (nextHighlights.Count < 1) return new Highlighter[0];
			else return nextHighlights.ToArray();
		}

		private int GetMetadataIndex(int metadataId)
		{
			var sharedRuntimeData = assetMetadata?.runtimeData;
			// -1 means there is no shared runtime data to look the id up in.
			if (sharedRuntimeData != null) return sharedRuntimeData.GetMetadataIndex(metadataId);
			return -1;
		}

		private int[] inheritedLayers;
	}
}
