/*
 * Wires one UIViewController to one UIViewVC in the same process. The host is both the view's
 * facet registry and its player controller, and it is always local, so every change the user makes
 * goes straight to the controller through the id + "_uiv" channel. Assigning VC does the binding,
 * and Update must then be called each frame to copy the controller's values into the view.
 */
using System.Collections.Generic;
using Jalvofen;

namespace Wild
{
    /// <summary>
    /// Hosts a UIViewVC on this machine alone (a screen's own panel, no player data in between): it is the view's
    /// controller and its player; views and controllers come from WildspaceController's interface registry.
    /// Update (each frame) shows the controller's data in the view.
    /// </summary>
    internal class UIViewVCLocalHost : IFacetRegistry, _IPlayerController
    {
        public readonly string id;

        private readonly UIViewController controller = new UIViewController();
        private readonly Dictionary<string, IFacet> facets = new Dictionary<string, IFacet>();
        private UIViewVC vc;

        public UIViewVCLocalHost(string id)
        {
            this.id = id;
        }

        public UIViewVC VC
        {
            get { return vc; }
            set
            {
                if (vc == value)
                    return;
                // The old view unbinds before the controller does. The new pair binds the
                // controller first so its channel handler is in place, and the view gets the
                // current values at once.
                if (vc)
                {
                    vc.Unbind();
                    controller.Unbind();
                }
                vc = value;
                if (vc)
                {
                    controller.Bind(id);
                    vc.Bind(id, this, this);
                    vc.UpdateData(controller.data);
                }
            }
        }

        public void Update()
        {
            if (vc)
            {
                vc.UpdateData(controller.data);
            }
        }

        #region IFacetRegistry
        public void RegisterFacet(IFacet facet)
        {
            // Keyed by facetId: a facet with a repeated id replaces the earlier one, and
            // UnregisterFacet removes whichever facet holds that id.
            facets[facet.facetId] = facet;
        }

        public void UnregisterFacet(IFacet facet)
        {
            facets.Remove(facet.facetId);
        }
        #endregion

        #region IPlayerController
        public bool IsLocal => true;

        public void AddFocus(string id)
        {
            // Focus on an unknown id, or on a facet that isn't IHighlightable, is ignored.
            if (facets.TryGetValue(id, out var facet) && facet is IHighlightable highlightable)
            {
                highlightable.Increment(HighlightState.Focused);
            }
        }

        public void RemoveFocus(string id)
        {
            if (facets.TryGetValue(id, out var facet) && facet is IHighlightable highlightable)
            {
                highlightable.Decrement(HighlightState.Focused);
            }
        }

        public void DoAction(PlayerAction action)
        {
        }

        public bool TryGetView<T>(string id, out T view) where T : IView
        {
            return Singleton<WildspaceController>.Instance.TryGetInterface(id, out view);
        }

        public bool TryGetController<T>(string id, out T controller) where T : IController
        {
            return Singleton<WildspaceController>.Instance.TryGetInterface(id, out controller);
        }
        #endregion
    }
}
