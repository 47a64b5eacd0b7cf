using UnityEngine;

namespace Wild
{
    /// <summary>
    /// Binds a UIView's widgets to the views and controllers its context offers (by interface id, e.g. "UGS").
    /// Its UIViewPrefab (or UIViewVC) calls Bind when the view binds and Unbind when it unbinds.
    /// </summary>
    internal abstract class UIViewBinder : MonoBehaviour
    {
        /// <summary>
        /// Runs after the prefab's elements and nested prefabs have bound.
        /// </summary>
        public abstract void Bind(IUIViewContext context);

        /// <summary>
        /// Runs before the nested prefabs and elements unbind.
        /// </summary>
        public abstract void Unbind();
    }
}
