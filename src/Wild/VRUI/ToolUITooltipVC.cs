/*
 * Tooltip text panel that can be repositioned by its pivot, shown or hidden, and can draw a
 * connecting line.
 */
using TMPro;
using UnityEngine;

namespace Wild.VRUI
{
    /// <summary>
    /// These attributes guarantee that the RectTransform cast in Pivot succeeds.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(Canvas))]
    public sealed class ToolUITooltipVC : TextView
    {
        [Header("References")]
        [SerializeField]
        [Tooltip("The text component. [Required]")]
        private TMP_Text textComponent;

        [SerializeField]
        private Material lineMaterial;

        public override string text
        {
            get => textComponent.text;
            set => textComponent.text = value;
        }

        public Vector2 Pivot
        {
            get => ((RectTransform)transform).pivot;
            set => ((RectTransform)transform).pivot = value;
        }

        public bool Visible {
            set => gameObject.SetActive(value);
        }

        private ToolUITooltipLine tooltipLine;

        /// <summary>
        /// The line component is added on first use and reused by later calls.
        /// </summary>
        public void DrawLine(Vector3 localStart, Vector3 localEnd, float width, Transform widthRefTransform)
        {
            if (!tooltipLine)
            {
                tooltipLine = gameObject.AddComponent<ToolUITooltipLine>();
            }
            tooltipLine.DrawLine(localStart, localEnd, width, widthRefTransform, lineMaterial);
        }

        public void ClearLine()
        {
            if (tooltipLine)
            {
                // Destroy takes effect later in the frame, so the field is cleared now to let the
                // next DrawLine add a fresh component.
                Destroy(tooltipLine);
                tooltipLine = null;
            }
        }
    }
}
