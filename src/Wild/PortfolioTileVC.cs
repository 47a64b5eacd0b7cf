/*
 * Library tile view. It registers itself as a facet with its person on the first data update. It
 * loads a thumbnail from an asset id or a content id, and it colors a highlight mesh by grab state
 * and a focus count. Highlight materials come from a static registry keyed by the source material
 * and the color, so all tiles that share a highlight material reuse the same three colored
 * variants. The thumbnail uses its own material instance, which OnDestroy destroys.
 */
using Port;
//using Port.Assets;
using System.Collections.Generic;
using UnityEngine;
using Color = UnityEngine.Color;
using Material = UnityEngine.Material;
using Wild.Assets;
using Port.Exp;

// portfolio tile view controller, contains and manages the item used in the library view currently, most files that inherit from PortfolioItemVC inherit from this
//      also this is a IFacet and IHighlightable so some things that interact with it are Graspables and PortfolioModeControllers

namespace Wild
{
#pragma warning disable 0649
    [RequireComponent(typeof(GrabbableView), typeof(ContentImageLoader))]
    public class PortfolioTileVC : PortfolioItemVC, IHighlightable, IFacet
    {
		public override Portfolio.ItemType type { get { return itemType; } }

        [Header("References")]
        [SerializeField] private Portfolio.ItemType itemType;
        [SerializeField] protected MeshRenderer thumbnailRenderer;
        [SerializeField] private MeshRenderer highlight;
        [SerializeField] private TMPro.TextMeshPro nameTxt;
        [SerializeField] private GameObject videoIcon;
        private ContentImageLoader loader;

        [Header("Variables")]
        [SerializeField] private Color hoverColor = new Color(.2f, .2f, .2f);
        /// <summary>
        /// Grab color, with the green channel given as 43/255.
        /// </summary>
        [SerializeField] private Color grabColor = new Color(0, 43/255f, 1);
        [SerializeField] private Color idleColor = Color.white;

		[SerializeField][Tooltip("Bounds used for the point and click box collider")]
		private Bounds tileBounds;

        /// <summary>
        /// Set when the tile registers with its person and cleared in DeInit; null means the tile
        /// is not registered.
        /// </summary>
        public string facetId { get; private set; }

        private string curThumbId = "";
        private GrabbableView.State grabState;
        /// <summary>
        /// Number of active focus highlights; Increment and Decrement keep it from going below
        /// zero.
        /// </summary>
        private int focusCount = 0;

        /// <summary>
        /// Thumbnails load at 256 by 256.
        /// </summary>
        private static readonly Vector2Int thumbnailsize = new Vector2Int { x = 256, y = 256 };

        private Material hoverMaterial;
        private Material grabMaterial;
        private Material idleMaterial;

        /// <summary>
        /// Static for the whole process: each source material maps to its colored copies, and the
        /// copies are never destroyed here.
        /// </summary>
        private static Dictionary<Material, Dictionary<Color, Material>> portfolioTileMaterialRegistry =
            new Dictionary<Material, Dictionary<Color, Material>>();

        /// <summary>
        /// Instance created by reading thumbnailRenderer.material in ApplyImage; destroyed here,
        /// because Unity does not free instances made that way when the object is destroyed.
        /// </summary>
        private Material thumbnailInstanceMaterial;

        private void Awake()
        {
            loader = gameObject.GetComponent<ContentImageLoader>();

            SetupHighlightMaterials();
        }

        private void OnDestroy()
        {
            if (thumbnailInstanceMaterial) {
                Destroy(thumbnailInstanceMaterial);
                thumbnailInstanceMaterial = null;
            }
        }

		public override void Init(
            PersonVC person,
            int portalLayer,
            Portfolio.Mode mode,
            PortfolioItemSerializer data,
            PortfolioScrollable scrollable)
		{
			// The loader must be ready before base.Init, because base.Init calls UpdateData and
			// that may start a thumbnail load.
			loader.Init(person);
			base.Init(person, portalLayer, mode, data, scrollable);
			// Brings the highlight in line with the idle state if the stored state differs.
			GrabStateChange(GrabbableView.State.IDLE, null);

            // point and click only works for the current user in their own library
			if (person.isSelf && !person.isClone) {
				// The collider is sized from tileBounds in the inspector, and only raycasts on the
				// touch mask hit it.
				var collider = gameObject.AddComponent<BoxCollider>();
				collider.size = tileBounds.size;
				collider.center = tileBounds.center;
				gameObject.AddComponent<ColliderData>().raycastMask = Wildspace.RaycastMask.Touch;
			}
		}

		public override void DeInit()
		{
            if (facetId != null) {
                ((IFacetRegistry)person).UnregisterFacet(this);
                facetId = null;
            }
            base.DeInit();
		}

		public override void UpdateData(ISerializer newData)
		{
            // Data is null only before the first update, so the facet is registered exactly once
            // per tile.
            bool flag = data == null;
            base.UpdateData(newData);

            if (flag && person != null) {
                // The facet id combines the person id and the item id through
                // Portfolio.GetItemKey.
                string facetId = Portfolio.GetItemKey(person.id, data.id);
                this.facetId = facetId;
                GetComponent<GrabbableView>().Init(facetId, GrabStateChange);
                ((IFacetRegistry)person).RegisterFacet(this);
			}
            if (nameTxt != null)
            {
                nameTxt.text = data.name;
            }
            string newThumbId = string.Empty;
            bool isAssetId = false;
            // An asset thumbnail id wins over a content thumbnail id. With neither set, the
            // current image stays.
            if (!string.IsNullOrEmpty(data.assetThumbnailId)) {
                newThumbId = data.assetThumbnailId;
                isAssetId = true;
            } else  if (!string.IsNullOrEmpty(data.thumbId)) {
                newThumbId = data.thumbId;
            }
            // The image is loaded again only when the chosen id changes; for example, the same
            // thumbId on every update loads once.
            if (!string.IsNullOrEmpty(newThumbId) && curThumbId != newThumbId) {
                curThumbId = newThumbId;
                if (isAssetId) {
                    LoadImageFromAsset(curThumbId);
                } else {
                    LoadImage(curThumbId);
                }
            }
            // The video icon is updated only for ITEM tiles, from the VIDEO bit of typeFlags.
            if (data.type == (int)Portfolio.ItemType.ITEM)
            {
                Portfolio.PropTypeFlags typeFlag = (Portfolio.PropTypeFlags)data.typeFlags;
                bool isVideo = typeFlag.HasFlag(Portfolio.PropTypeFlags.VIDEO);
                videoIcon.SetActive(isVideo);
            }
		}

		protected string LoadImage(string id)
		{
			var textureParams = new TextureParams {
				bounds = thumbnailsize,
				mipmap = true,
				filter = FilterMode.Bilinear
			};
            // Looks the content up by id and loads its "thumbnail" image into ApplyImage.
            return loader.LoadImage(ApplyImage, port.FindContent(id), textureParams, "thumbnail");
        }

        protected void LoadImageFromAsset(string assetid) {
			var textureParams = new TextureParams {
				bounds = thumbnailsize,
				mipmap = true,
				filter = FilterMode.Bilinear
			};
            loader.LoadImageFromAsset(ApplyImage, assetid, textureParams);
        }

        private void UpdateHighlight()
        {
            // Grabbed wins over focus. Focus from either the counter or the grab state shows the
            // hover color; otherwise the tile shows idle.
            if (grabState == GrabbableView.State.GRABBED)
            {
                highlight.sharedMaterial = grabMaterial;
            }
            else if (focusCount > 0 || grabState == GrabbableView.State.FOCUSED)
            {
                highlight.sharedMaterial = hoverMaterial;
            }
            else
            {
                highlight.sharedMaterial = idleMaterial;
            }
        }

        public void GrabStateChange(GrabbableView.State state, GrabToolVC grabToolVC)
        {
            // The highlight refreshes only when the state actually changes.
            if (grabState != state) {
                grabState = state;
                UpdateHighlight();
            }
        }

        protected virtual void ApplyImage(TextureStatus status)
        {
            if (status.ok) {
                // Reading .material gives this renderer its own material instance, so the texture
                // change does not reach other tiles.
                thumbnailInstanceMaterial = thumbnailRenderer.material;
                // Space tiles put the image in the "_TextureSample1" shader property; every other
                // type uses the main texture.
                if (type == Portfolio.ItemType.SPACE) {
                    thumbnailInstanceMaterial.SetTexture("_TextureSample1", status.texture);
                } else {
                    thumbnailInstanceMaterial.mainTexture = status.texture;
                }
                thumbnailInstanceMaterial.color = Color.white;
            }
        }

        public void SetLabelText(string txt)
        {
            if (nameTxt != null && txt != null)
            {
                nameTxt.text = txt;
            }
        }

        public MeshRenderer GetThumbnailRenderer()
        {
            return thumbnailRenderer;
        }

        /// <summary>
        /// Copies the source with the given color on first request and caches it, so later tiles
        /// with the same source and color reuse one material.
        /// </summary>
        private static Material GetOrCreateColoredVariant(Material source, Dictionary<Color, Material> colorToMaterialMap, Color color) {
            Material coloredMaterial;

            if (!colorToMaterialMap.TryGetValue(color, out coloredMaterial)) {
                coloredMaterial = new Material(source);
                coloredMaterial.color = color;

                colorToMaterialMap[color] = coloredMaterial;
            }

            return coloredMaterial;
        }

        private void SetupHighlightMaterials()
        {
            var sourceMaterial = highlight.sharedMaterial;
            Dictionary<Color, Material> colorToMaterialMap;

            if (!portfolioTileMaterialRegistry.TryGetValue(sourceMaterial, out colorToMaterialMap)) {
                // Capacity 3 fits the idle, hover and grab variants.
                colorToMaterialMap = new Dictionary<Color, Material>(3);
                portfolioTileMaterialRegistry[sourceMaterial] = colorToMaterialMap;
            }

            idleMaterial = GetOrCreateColoredVariant(sourceMaterial, colorToMaterialMap, idleColor);
            hoverMaterial = GetOrCreateColoredVariant(sourceMaterial, colorToMaterialMap, hoverColor);
            grabMaterial = GetOrCreateColoredVariant(sourceMaterial, colorToMaterialMap, grabColor);

            // The highlight starts on the shared idle copy instead of the source material.
            highlight.sharedMaterial = idleMaterial;
        }

        public void Increment(HighlightState state)
        {
            if (state == HighlightState.Focused) {
                // this means we're adding to the visual focus count so highlight
                if (focusCount++ == 0) {
                    UpdateHighlight();
                }
            }
        }

        public void Decrement(HighlightState state)
        {
            // Extra decrements at zero are ignored, so the count cannot go negative.
            if (state == HighlightState.Focused && focusCount > 0) {
                // Only the step from 1 to 0 refreshes, returning the tile to idle unless it is
                // grabbed or focused by grab state.
                if (--focusCount == 0) {
                    UpdateHighlight();
                }
            }
        }
    }
}
