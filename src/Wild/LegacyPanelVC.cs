/*
 * Applies one pivot to both the canvas and the cursor canvas so the two stay aligned.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Wild
{
    [System.Obsolete("Get rid of me and derived classes!")]
    class LegacyPanelVC : VCComponent
    {
        [SerializeField]
        private RectTransform canvasTransform;
        [SerializeField]
        private RectTransform cursorCanvasTransform;

        public void SetPivot(Vector2 pivot)
        {
            canvasTransform.pivot = pivot;
            cursorCanvasTransform.pivot = pivot;
        }
    }
}
