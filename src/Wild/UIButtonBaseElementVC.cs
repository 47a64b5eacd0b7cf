/*
 * Base for pointer-driven panel elements that register as facets and track hover focus. Bind
 * builds a facet id from the context id and localId, then registers it. On interactable contexts
 * it also adds a UIPanelButtonAbility and routes its pointer callbacks into virtual hooks, adding
 * focus on enter and removing it on exit. Unbind reverses this, and disable or destroy also drops
 * any focus held. Focus from IHighlightable is counted, so Hovered turns on at the first focus and
 * off only when the last is gone.
 */
using System;
using UnityEngine;

namespace Wild
{
    abstract class UIButtonBaseElementVC : UIViewElementVC, IHighlightable, IFacet
    {
        IUIViewContext context;

        UIPanelButtonAbility ability;
        /// <summary>
        /// Number of outstanding Focused increments; never goes below zero.
        /// </summary>
        int focusCount = 0;

        public override string facetId { get; protected set; } = null;

        public override void Bind(IUIViewContext context) {
            // A non-empty facetId means this element is already bound, so a second Bind is logged
            // and ignored.
            if (!String.IsNullOrEmpty(facetId)) {
                Debug.LogError("Facet " + facetId + " was already bound", this);
                return;
            }

            // Example: context id "menu" and localId "ok" give the facet id "menu_ok".
            facetId = context.id + "_" + localId;
            context.facetRegistry.RegisterFacet(this);
            
            if (context.interactable) {
                // The context is kept only when interactable, so Unbind skips focus removal and
                // ability teardown for non-interactable bindings.
                this.context = context;

                ability = gameObject.AddComponent<UIPanelButtonAbility>();
                ability.OnClickListeners += OnClickInternal;
                ability.OnEnterListeners += OnPointerEnterInternal;
                ability.OnExitListeners += OnPointerExitInternal;
                ability.OnPointerDownListeners += OnPointerDownInternal;
            }
        }

        public override void Unbind(IUIViewContext context) {
            if (String.IsNullOrEmpty(facetId)) {
                Debug.LogError("Facet not bound", this);
                return;
            }
            
            if (this.context != null) {
                this.context.RemoveFocus(facetId);
                this.context = null;
                // The ability component is disabled, not removed, so it stops forwarding pointer
                // events.
                ability.enabled = false;
                ability = null;
            }

            context.facetRegistry.UnregisterFacet(this);
            facetId = null;
        }
        
        protected override void OnDisable() {
            if (context != null) {
                // Dropping focus on disable keeps a hidden element from holding focus.
                context?.RemoveFocus(facetId);
            }
            base.OnDisable();
        }
        
        void OnPointerEnterInternal(UIPointerEventData eventData) {
            // Focus is added before the subclass hook runs, so a hook sees the element already
            // focused.
            context.AddFocus(facetId);
            OnPointerEnter(eventData);
        }

        void OnPointerExitInternal(UIPointerEventData eventData) {
            context.RemoveFocus(facetId);
            OnPointerExit(eventData);
        }

        void OnClickInternal(UIPointerEventData eventData) {
            OnClick(eventData);
        }
        void OnPointerDownInternal(UIPointerEventData eventData) {
            OnPointerDown(eventData);
        }
        
        protected override void OnDestroy() {
            context?.RemoveFocus(facetId);
        }

        // Input-specific responses

        protected virtual void OnPointerEnter(UIPointerEventData eventData) {
        }
        protected virtual void OnPointerExit(UIPointerEventData eventData) {
        }
        protected virtual void OnClick(UIPointerEventData eventData) {
        }
        protected virtual void OnPointerDown(UIPointerEventData eventData) {
        }
        
        // View-specific responses
        public virtual bool Hovered {
            set {}
        }

        void IHighlightable.Increment(HighlightState state) {
            if (state == HighlightState.Focused) {
                // Only the 0 to 1 step sets Hovered, so two overlapping focus sources do not fire
                // it twice.
                if (focusCount++ == 0)
                    Hovered = true;
            }
        }

        void IHighlightable.Decrement(HighlightState state) {
            if (state == HighlightState.Focused) {
                // With two increments, the first decrement leaves the count at 1 and still
                // hovered; the second clears it.
                if (focusCount > 0 && --focusCount == 0)
                    Hovered = false;
            }
        }

    }
}
