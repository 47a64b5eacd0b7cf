/*
 * An accordion group header in a visibility list, holding an expand button, a visibility button
 * and a header panel over a body of rows. Init hands the person id and group index to all three
 * children and sets indent padding and the expand button by nesting depth. ApplyPackedFlags
 * restores the whole visual state from a PackedFlags value. Its call order matters:
 * ToggleAccordion(true) turns the header highlight on, but the next call sets it from the
 * HeaderHighlight bit alone, and ShowExpandButton, called last, overrides the expand button and
 * first padding set by Init.
 */
using UnityEngine;
using TMPro;
using UnityEngine.Events;
using Port;
using Color = UnityEngine.Color;

namespace Wild
{
    public class VRUIVisibilityGroup : VRUIAccordionGroup
    {

		/// <summary>
		/// Serialized flags for Visibility Group toggle states
		/// </summary>
		[System.Flags]
		public enum PackedFlags {
			None = 0,
			Expanded = 1 << 0,
			ExpandButtonHighlight = 1 << 1,
			ExpandButtonEnabled = 1 << 2,

			Visible = 1 << 3,
			VisButtonHighlight = 1 << 4,

			HeaderHighlight = 1 << 5,
			/// <summary>
			/// Same bit as ExpandButtonEnabled (4). Example: Expanded | Visible | HasRows is 1 | 8
			/// | 4 = 13.
			/// </summary>
			HasRows = ExpandButtonEnabled, // a group with rows can be expanded
		}

		public void ApplyPackedFlags(PackedFlags flags) {
			ToggleAccordion(flags.HasFlag(PackedFlags.Expanded));
			ToggleButtonHighlight(flags.HasFlag(PackedFlags.ExpandButtonHighlight));
			ToggleHeaderHighlight(flags.HasFlag(PackedFlags.HeaderHighlight));
			ToggleVisibilityButton(flags.HasFlag(PackedFlags.VisButtonHighlight), flags.HasFlag(PackedFlags.Visible));
			ShowExpandButton(flags.HasFlag(PackedFlags.ExpandButtonEnabled));
		}

        [SerializeField]
	    protected VRUIVisibilityButton visibilityButton;
        [SerializeField]
		protected VRUIVisibilityGroupButton visibilityGroupButton;
        [SerializeField]
		private GameObject padding1;
        [SerializeField]
		private GameObject padding2;
		[SerializeField]
		protected Color notVisibleTextColor = Color.black;

		private VRUIVisibilityPanel headerVisibilityPanel;

		public int groupDepth;

		public void Init(string personId, int index, int layer, int depth, int numChildren)
		{
			// The layer is set only on the expand button's object tree.
			visibilityGroupButton.gameObject.SetLayerRecursively(layer);
            visibilityGroupButton.Init(personId, index, -1, false);
			headerVisibilityPanel = header.GetComponent<VRUIVisibilityPanel>();
			headerVisibilityPanel.Init(personId, index);
			visibilityButton.Init(personId, index, -1, true);
			groupIndex = index;
			groupDepth = depth;
			// Depth 0 has no padding and shows the expand button; depth 1 has one padding and
			// shows the button only when numChildren is non-zero; depth 2 has both paddings and no
			// button. Any other depth leaves paddings and button as they were.
			if (groupDepth == 0)
			{
				padding1.SetActive(false);
				padding2.SetActive(false);
				visibilityGroupButton.gameObject.SetActive(true);
				return;
			}
			else if (groupDepth == 1)
			{
				padding1.SetActive(true);
				padding2.SetActive(false);
				if (numChildren == 0)
				{
					visibilityGroupButton.gameObject.SetActive(false);
					return;
				}
                visibilityGroupButton.gameObject.SetActive(true);
                return;
			}
			else if (groupDepth == 2)
			{
				padding1.SetActive(true);
				padding2.SetActive(true);
				visibilityGroupButton.gameObject.SetActive(false);
			}
		}


		public void ToggleVisibilityButton(bool buttonHighlight, bool visible)
		{
			visibilityButton.SetHighlightState(buttonHighlight);
			visibilityButton.SetVisibility(visible);
		}

        internal void ToggleLayerVisibility(bool visible)
        {
            // Header text is white when visible and notVisibleTextColor when hidden.
            headerText.color = visible ? Color.white : notVisibleTextColor;
        }

		/// <summary>
		/// Also sets the expand button's arrow; collapsing leaves the header highlight as it was.
		/// </summary>
		public void ToggleAccordion(bool rowsVisible)
		{
			body.gameObject.SetActive(rowsVisible);
            visibilityGroupButton.SetButtonState(rowsVisible);
			if (rowsVisible)
			{
				ToggleHeaderHighlight(true);
			} 
		}

		public void ToggleButtonHighlight(bool buttonHighlight)
		{
			visibilityGroupButton.SetHighlightState(buttonHighlight);
        }

		public void ToggleHeaderHighlight(bool headerHighlight)
		{
			headerBackgroundImg.color = headerHighlight ? selectedColor : idleColor;
		}

		public override void ShowExpandButton(bool show)
        {
            visibilityGroupButton.gameObject.SetActive(show);
			// padding1 always takes the opposite state, so depth 0 with show false still gains a
			// padding.
			padding1.gameObject.SetActive(!show);
        }
    }
}
