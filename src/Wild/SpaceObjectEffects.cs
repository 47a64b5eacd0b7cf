/*
 * Controls how a space item is drawn beyond its mesh: highlight colors, its material and its
 * Highlighter components. Highlight input comes from grab state, a selected flag, and counted
 * focus and select requests. UpdateHighlight merges these into a fill color and an edge color,
 * which OnEffectsStateChange writes as a MaterialPropertyBlock to the main renderer and any extra
 * renderers. Materials come from the prefab, or from MaterialLink once Init has connected it for
 * painted content; paint color methods are empty here and left to subclasses.
 */
using HighlightingSystem;
using Port;
using UnityEngine;
using Color = UnityEngine.Color;
using Material = UnityEngine.Material;

namespace Wild
{
    public class SpaceObjectEffects : WildspaceComponent
    {
        /// <summary>
        /// One block is shared by all instances and cleared on every use, so it must be applied
        /// straight away, never stored.
        /// </summary>
        static private MaterialPropertyBlock _s_propertyBlock;
        static protected MaterialPropertyBlock s_propertyBlock
        {
            get
            {
                if (_s_propertyBlock == null)
                    _s_propertyBlock = new MaterialPropertyBlock();
                return _s_propertyBlock;
            }
        }

        static protected int s_highlightEdgeColorID = Shader.PropertyToID("_HighlightEdgeColor");
        static protected int s_highlightColorID = Shader.PropertyToID("_HighlightColor");

        static protected int s_colorID = Shader.PropertyToID("_Color");

        /// <summary>
        /// Fill color sent as _HighlightColor; UpdateHighlight stores the selection color here, and
        /// Color.clear leaves the property unset.
        /// </summary>
        protected Color highlightColor = Color.clear;
        /// <summary>
        /// Sent as _HighlightEdgeColor; holds the focus or grab color.
        /// </summary>
        protected Color highlightEdgeColor = Color.clear;

        [SerializeField]
        protected MeshRenderer ren;
        protected MeshFilter filter;

        // material shared with prefab
        [HideInInspector]
        public Material sharedMaterial;
        public Mesh mesh => filter.mesh;
        public Mesh sharedMesh => filter.sharedMesh;

        [HideInInspector]
        protected Renderer[] _renderers;
        public Renderer[] renderers
        {
            get => _renderers;
            // The old renderers have their blocks cleared before the list is replaced, then the
            // current effects go onto the new ones.
            set
            {
                SetRendererPropertyBlocks(null);
                _renderers = value;
                OnEffectsStateChange();
            }
        }

        [HideInInspector]
        public SpaceObjectGrabbable grabbable;

        private MaterialLink materialLink = new MaterialLink();

        protected Highlighter[] highlights = new Highlighter[0];
        private Content content;
        // optimization
        [HideInInspector]
        public Color forcedHighlightColor = Color.white;

        /// <summary>
        /// Updates renderers (in relevant event.
        ///
        /// Does not generate Update events.
        /// </summary>
        /// <see cref="renderers"/>
        public void UpdateRenderers(Renderer[] renderers)
        {
            // Unlike the renderers setter, this leaves the previous renderers with whatever block
            // they had.
            _renderers = renderers;
            OnEffectsStateChange();
        }

        public float paintEffectDuration = 2;

        private Material originalSharedMaterial;

        protected virtual void Awake()
        {
            if (ren != null)
            {
                // The material found at Awake is remembered so SetMaterial can return to it.
                originalSharedMaterial = sharedMaterial = ren.sharedMaterial;
                filter = ren.gameObject.GetComponent<MeshFilter>();

                SetHighlightRenderers(gameObject.GetComponentsInChildren<Highlighter>());
            }

        }

        public void Init(Content content)
        {
            this.content = content;

            var paintedContent = content as ContentPainted;
            if (paintedContent != null)
            {
                // The callback is assigned before materialLink.Init so it is in place for any
                // material the link reports.
                materialLink.OnMaterialReady = OnMaterialReady;
                materialLink.Init(paintedContent);
            }
        }

        /// <summary>
        /// Reuses the caller's block when there is one; otherwise hands out the shared static
        /// block, cleared.
        /// </summary>
        protected MaterialPropertyBlock AcquirePropertyBlock(MaterialPropertyBlock input)
        {
            if (input != null)
                return input;

            var block = s_propertyBlock;
            block.Clear();
            return block;
        }

        /// <summary>
        /// Returns input unchanged, possibly null, when both colors are clear; a null block passed
        /// to SetPropertyBlock removes the overrides from the renderers.
        /// </summary>
        protected MaterialPropertyBlock GetHighlightPropertyBlock(MaterialPropertyBlock input)
        {
            if (highlightColor != Color.clear)
            {
                input = AcquirePropertyBlock(input);
                input.SetColor(s_highlightColorID, highlightColor);
            }

            if (highlightEdgeColor != Color.clear)
            {
                input = AcquirePropertyBlock(input);
                input.SetColor(s_highlightEdgeColorID, highlightEdgeColor);
            }

            return input;
        }

        protected virtual MaterialPropertyBlock GetPropertyBlock(MaterialPropertyBlock input)
        {
            return GetHighlightPropertyBlock(input);
        }

        public void OnDestroy()
        {
            materialLink?.OnDestroy();
        }

        /// <summary>
        /// State to rendering Effect s..
        /// this is
        /// </summary>
        protected virtual void OnEffectsStateChange()
        {
            SetRendererPropertyBlocks(GetPropertyBlock(null));
        }

        /// <summary>
        /// Applies the same block, or null, to the main renderer and to each extra renderer.
        /// </summary>
        protected void SetRendererPropertyBlocks(MaterialPropertyBlock propertyBlock)
        {
            if (ren != null)
                ren.SetPropertyBlock(propertyBlock);
            if (_renderers != null)
            {
                foreach (var r in _renderers)
                    r.SetPropertyBlock(propertyBlock);
            }
        }


        private GrabbableView.State highlightState;
        private bool highlightLocked;
        private bool selected;
        private int focusCount;
        private int selectedCount;

        /// <summary>
        /// Focus requests take precedence and use the raw highlight color. Otherwise, FOCUSED or
        /// GRABBED colors are mixed with the lock color in linear space and brought back to gamma;
        /// any other state stays Color.clear, which the gamma conversion leaves clear. The property
        /// block is rebuilt only if either color changed.
        /// </summary>
        private void UpdateHighlight()
        {
            var selectedColor = selected || selectedCount > 0 ? MaterialPack.selectedColor : Color.clear;
            var highlightColor = Color.clear;
            if (focusCount > 0)
            {
                highlightColor = materialPack._highlightColor;
            }
            else
            {
                switch (highlightState)
                {
                    case GrabbableView.State.FOCUSED:
                        highlightColor = materialPack._highlightColor.linear;
                        if (highlightLocked)
                            highlightColor = highlightColor.Composite(materialPack._lockedColor.linear);
                        break;
                    case GrabbableView.State.GRABBED:
                        highlightColor = materialPack._grabColor.linear;
                        if (highlightLocked)
                            highlightColor = highlightColor.Composite(materialPack._lockedColor.linear);
                        break;
                }
                highlightColor = highlightColor.gamma;
            }

            if (selectedColor != this.highlightColor || highlightColor != this.highlightEdgeColor)
            {
                this.highlightColor = selectedColor;
                this.highlightEdgeColor = highlightColor;
                OnEffectsStateChange();
            }
        }

        /// <summary>
        /// Might want to deprecate the relevant interation aspects...
        /// </summary>
        /// <param name="selected"></param>
        public virtual void SetSelected(bool selected)
        {
            if (this.selected != selected)
            {
                this.selected = selected;
                UpdateHighlight();
            }
        }

        /// <summary>
        /// Repeating the same state and lock flag causes no redraw.
        /// </summary>
        public void SetGrabbableViewState(GrabbableView.State state, bool locked)
        {
            if (state == highlightState && locked == highlightLocked)
                return;

            highlightState = state;
            highlightLocked = locked;
            UpdateHighlight();
        }

        /// <summary>
        /// Counts let several sources request focus or selection at once; only the step from zero
        /// to one triggers a redraw.
        /// </summary>
        public void IncrementHighlight(HighlightState state)
        {
            switch (state)
            {
                case HighlightState.Focused:
                    if (++focusCount == 1)
                        UpdateHighlight();
                    break;
                case HighlightState.Selected:
                    if (++selectedCount == 1)
                        UpdateHighlight();
                    break;
            }
        }

        /// <summary>
        /// Counts never go below zero, so an extra decrement is ignored; only the return to zero
        /// redraws.
        /// </summary>
        public void DecrementHighlight(HighlightState state)
        {
            switch (state)
            {
                case HighlightState.Focused:
                    if (focusCount > 0 && --focusCount == 0)
                        UpdateHighlight();
                    break;
                case HighlightState.Selected:
                    if (selectedCount > 0 && --selectedCount == 0)
                        UpdateHighlight();
                    break;
            }
        }

        /// <summary>
        /// While set, ApplyMaterial leaves the renderer's material as it is.
        /// </summary>
        protected bool lockMaterial;
        private void ApplyMaterial()
        {
            if (lockMaterial)
                return;

            if (ren != null)
                ren.sharedMaterial = sharedMaterial;
        }

        virtual public void SetPaintColor(UnityEngine.Color color)
        {
        }

        virtual public void ClearPaintColor()
        {
        }

        /// <summary>
        /// An empty or "-" id goes back to the Awake material and drops the linked one. Any other
        /// id only reapplies the current sharedMaterial here; a new material arrives through
        /// OnMaterialReady.
        /// </summary>
        virtual public void SetMaterial(string materialId)
        {
            if (string.IsNullOrEmpty(materialId)
                || materialId == "-")
            {
                sharedMaterial = originalSharedMaterial;
                materialLink.RemoveMaterial();
            }

            ApplyMaterial();
        }

        private void OnMaterialReady(Material material)
        {
            sharedMaterial = material;
            ApplyMaterial();
        }

        /// <summary>
        /// Switches every Highlighter on with the given color or off, over 0.05 seconds, always as
        /// a non-occluder.
        /// </summary>
        public void SetHighlightRendererState(Color color, bool on)
        {
            float duration = .05f;
            for (int i = 0; i < highlights.Length; ++i)
            {
                if (on)
                {
                    highlights[i].occluder = false;
                    highlights[i].ConstantOn(color, duration);
                }
                else
                {
                    highlights[i].ConstantOff(duration);
                    highlights[i].occluder = false;
                }
            }
        }

        public void SetHighlightRenderers(Highlighter[] newHighlights)
        {
            highlights = newHighlights;
            for (int i = 0; i < highlights.Length; i++)
                highlights[i].occluder = false;
        }

        /// <summary>
        /// The start position is not used; only the color is passed on.
        /// </summary>
        public void SetPaintColor(Color color, Vector3 startPosition)
        {
            SetPaintColor(color);
        }

        public void UpdateCursorPosition(Vector3 worldPosition)
        {
        }
    }
}
