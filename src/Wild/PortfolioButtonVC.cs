/*
 * A portfolio button that registers itself with a facet registry under an id built from its
 * parent's id and localId. Its background switches between idle and hovered colors according to a
 * count of Focused highlights. Only for the local player it adds a PortfolioButtonAbility and
 * forwards that component's down and up events to the serialized UnityEvents. Init must run before
 * highlights or input arrive, and DeInit removes the registry registration.
 */
using UnityEngine;

namespace Wild
{
    internal class PortfolioButtonVC : MonoBehaviour, IHighlightable, IFacet
    {
        [SerializeField]
        private string localId;
        [SerializeField]
        private Bounds colliderBounds;
        [SerializeField]
        private UIPanelStyle style;
        [SerializeField]
        private SpriteRenderer backgroundSprite;

        [SerializeField]
        private UIPanelButtonVC.UIPanelButtonEvent OnButtonDown;
        [SerializeField]
        private UIPanelButtonVC.UIPanelButtonEvent OnButtonUp;

        public string facetId { get; private set; }

        private IFacetRegistry _facetRegistry = null;
        /// <summary>
        /// Assigning a different registry first unregisters from the old one, then registers with
        /// the new one. Assigning the same registry does nothing. Assigning null only unregisters,
        /// which is how DeInit detaches.
        /// </summary>
        private IFacetRegistry facetRegistry
        {
            set
            {
                if (_facetRegistry != value)
                {
                    if (_facetRegistry != null)
                    {
                        _facetRegistry.UnregisterFacet(this);
                    }
                    _facetRegistry = value;
                    if (value != null)
                    {
                        value.RegisterFacet(this);
                    }
                }
            }
        }

        private PortfolioButtonAbility ability;
        /// <summary>
        /// Counts overlapping Focused highlights. The color changes only on the transitions between
        /// 0 and 1, so nested highlights do not repaint.
        /// </summary>
        private int highlightCount = 0;

        private void UpdateStyle()
        {
            bool hovered = highlightCount > 0;
            UIPanelStyle.ButtonStyle s = style.buttonStyle;
            Color c = hovered ? s.hoveredBG : s.idleBG;
            backgroundSprite.color = c;
        }

        public void Init(string parentId, IPlayerController playerController, IFacetRegistry facetRegistry)
        {
            // facetId is set before the registry is assigned, so the id is already in place when
            // RegisterFacet is called.
            facetId = parentId + "_" + localId;
            this.facetRegistry = facetRegistry;
            // Remote players' copies get no ability component. They only show highlight colors and
            // never raise the button events.
            if (playerController.IsLocal)
            {
                ability = gameObject.AddComponent<PortfolioButtonAbility>();
                ability.Init(facetId, style, colliderBounds);
                ability.OnButtonDown += OnButtonDown.Invoke;
                ability.OnButtonUp += OnButtonUp.Invoke;
            }
        }

        public void DeInit()
        {
            this.facetRegistry = null;
        }

        void IHighlightable.Decrement(HighlightState state)
        {
            if (state != HighlightState.Focused) return;
            // An unmatched Decrement is ignored, so the count never drops below zero.
            if (highlightCount == 0) return;
            if (--highlightCount == 0)
            {
                UpdateStyle();
            }
        }

        void IHighlightable.Increment(HighlightState state)
        {
            if (state != HighlightState.Focused) return;
            // The post-increment compares the old value, so the style updates only when the first
            // highlight arrives.
            if (highlightCount++ == 0)
            {
                UpdateStyle();
            }
        }
    }
}
