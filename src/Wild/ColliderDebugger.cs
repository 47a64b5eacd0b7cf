/*
 * Debug helper that each frame fits a mesh to a box collider's center and size and lets callers
 * tint that mesh's material.
 */
using UnityEngine;

namespace Wild
{
    public class ColliderDebugger : MonoBehaviour
    {
        public Collider collider;
        
        public MeshFilter filter;
        public MeshRenderer ren;
        
        void LateUpdate()
        {
            // Only BoxCollider is handled; for other collider types the mesh is left where it is.
            if (collider is BoxCollider box)
            {
               
                filter.gameObject.transform.localPosition = box.center;
                filter.gameObject.transform.localScale = box.size;
            }
        }

        /// <summary>
        /// The existing alpha is kept; _Color is tried first, then _TintColor, and a material with
        /// neither is left unchanged.
        /// </summary>
        public void SetColor(Color newColor)
        {
            if (ren.material.HasProperty("_Color"))
            {
                newColor.a = ren.material.color.a;
                ren.material.color = newColor;
            }else if (ren.material.HasProperty("_TintColor"))
            {
                newColor.a = ren.material.GetColor("_TintColor").a;
                ren.material.SetColor("_TintColor", newColor);
            }
        }
    }
}
