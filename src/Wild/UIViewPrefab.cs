/*
 * Binds a tree of UIView parts. Each prefab gathers the elements and binders beneath it, stopping
 * at nested prefabs, and binds them with itself as context. It binds each nested prefab as its
 * child, using that prefab's localId as the instance id. Context queries other than id pass up
 * through parentContext to a root that overrides them. Unbind reverses the binding and detaches
 * the prefab from its parent's children list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Wild
{
    /// <summary>
    /// A part of a UIView with a context of its own: its id is its parent's id + "_" + its instance id. Binding it
    /// binds the elements, binders and nested prefabs beneath it (not those beneath a nested prefab); the rest of
    /// the context (interactable, facets, focus, views, controllers) is its parent's.
    /// </summary>
    internal class UIViewPrefab : MonoBehaviour, IUIViewContext
    {
        [SerializeField]
        private string localId;

        protected IUIViewContext parentContext;
        private UIViewPrefab parentPrefab;
        private string instanceId;
        private bool bound;

        private List<UIViewElementVC> elements;
        private List<UIViewBinder> binders;
        private List<UIViewPrefab> children;

        #region IUIViewContext
        /// <summary>
        /// Ids chain down the tree: under a parent with id "v1", a nested prefab whose localId is
        /// "menu" gets "v1_menu".
        /// </summary>
        public virtual string id => parentContext.id + "_" + instanceId;
        public virtual bool interactable => parentContext.interactable;
        public virtual IFacetRegistry facetRegistry => parentContext.facetRegistry;
        public virtual void AddFocus(string focusId) => parentContext.AddFocus(focusId);
        public virtual void RemoveFocus(string focusId) => parentContext.RemoveFocus(focusId);
        public virtual bool TryGetView<T>(string id, out T view) where T : IView => parentContext.TryGetView(id, out view);
        public virtual bool TryGetController<T>(string id, out T controller) where T : IController => parentContext.TryGetController(id, out controller);
        #endregion

        /// <summary>
        /// Rebinding an already bound prefab unbinds it first, so it leaves its old parent's
        /// children list before it joins the new one.
        /// </summary>
        public void BindInstance(string id, UIViewPrefab parent)
        {
            if (bound)
            {
                Unbind();
            }
            instanceId = id;
            parentContext = parent;
            parentPrefab = parent;
            // The child is registered before BindInternal, which recreates only this prefab's own
            // lists, so the parent's Unbind still reaches this child.
            parent.children.Add(this);
            BindInternal(this);
        }

        /// <summary>
        /// Elements bind first, then nested prefabs (recursively), then binders, so binders run
        /// only after everything else in the subtree is bound; Unbind runs in the opposite order.
        /// </summary>
        protected virtual void BindInternal(IUIViewContext context)
        {
            bound = true;
            elements = new List<UIViewElementVC>();
            binders = new List<UIViewBinder>();
            children = new List<UIViewPrefab>();
            var nested = new List<UIViewPrefab>();
            Collect(transform, nested);
            foreach (var element in elements)
            {
                element.Bind(context);
            }
            foreach (var prefab in nested)
            {
                prefab.BindInstance(prefab.localId, this);
            }
            foreach (var binder in binders)
            {
                binder.Bind(context);
            }
        }

        public virtual void Unbind()
        {
            if (!bound)
            {
                return;
            }
            foreach (var binder in binders)
            {
                binder.Unbind();
            }
            // Iterates a copy because each child's Unbind removes it from this list.
            foreach (var child in children.ToArray())
            {
                child.Unbind();
            }
            foreach (var element in elements)
            {
                element.Unbind(this);
            }
            parentPrefab?.children.Remove(this);
            parentPrefab = null;
            parentContext = null;
            bound = false;
        }

        // the elements and binders of this prefab, down to (not into) the nested prefabs
        void Collect(Transform t, List<UIViewPrefab> nested)
        {
            // The root transform is skipped so that a prefab doesn't count itself as nested.
            if (t != transform)
            {
                var prefab = t.GetComponent<UIViewPrefab>();
                if (prefab != null)
                {
                    nested.Add(prefab);
                    return;
                }
            }
            elements.AddRange(t.GetComponents<UIViewElementVC>());
            binders.AddRange(t.GetComponents<UIViewBinder>());
            for (int i = 0; i < t.childCount; i++)
            {
                Collect(t.GetChild(i), nested);
            }
        }
    }
}
