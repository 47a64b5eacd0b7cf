using UnityEngine;
using UnityEngine.EventSystems;

namespace Wild
{
    /// <summary>
    /// An element of a UIView (a button, a facet) that its UIViewPrefab binds to the prefab's context; its facet id
    /// is made from the context id and its local id.
    /// </summary>
    internal abstract class UIViewElementVC : UIBehaviour
    {
        [SerializeField]
        protected string localId;

        public abstract string facetId { get; protected set; }

        /// <summary>
        /// Called by the prefab that collected it, before nested prefabs and binders bind.
        /// </summary>
        public abstract void Bind(IUIViewContext context);

        /// <summary>
        /// Receives the prefab itself as context, after binders and nested prefabs have unbound.
        /// </summary>
        public abstract void Unbind(IUIViewContext context);
    }
}
