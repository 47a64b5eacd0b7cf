/*
 * Swaps an optional text label and an optional image between two colors as the pointer enters and
 * leaves, through Unity's pointer event interfaces. highlightOnHover turns both handlers off, and
 * highlightText and highlightImage choose the targets. Unassigned targets are skipped.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Wild {
	public class ButtonTextHighlighting : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
		public bool highlightOnHover = true;
		public bool highlightText = true;
		public bool highlightImage = true;
		public Color normalColor = WildColor.MEDIUM_GRAY;
		public Color highlightedColor = WildColor.BLUE;
		public TMP_Text buttonText;
		public Image image;
		
		public void OnPointerEnter(PointerEventData eventData) {
			if (highlightOnHover) {
				if (highlightText && buttonText != null) {
					buttonText.color = highlightedColor;
				}

				if (highlightImage && image != null) {
					image.color = highlightedColor;
				}
			}
		}

		/// <summary>
		/// Restores normalColor, not whatever color the target had before the pointer entered.
		/// </summary>
		public void OnPointerExit(PointerEventData eventData) {
			if (highlightOnHover) {
				if (highlightText && buttonText != null) {
					buttonText.color = normalColor;
				}

				if (highlightImage && image != null) {
					image.color = normalColor;
				}
			}
		}
	}
}
