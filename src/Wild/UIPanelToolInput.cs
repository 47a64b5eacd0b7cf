/*
 * Input source whose mouse state comes from public fields set by the caller, so the event system
 * reads a virtual cursor.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Wild
{
	public class UIPanelToolInput : BaseInput
	{
		public Vector2 cursorPosition;
		public bool cursorPresent;
		public bool cursorDown;
		public bool cursorState;
		public bool cursorUp;

		public override Vector2 mousePosition => cursorPosition;

		/// <summary>
		/// Scrolling is never reported.
		/// </summary>
		public override Vector2 mouseScrollDelta => Vector2.zero;

		public override bool mousePresent => cursorPresent;

		public override bool GetMouseButton(int button)
		{
			// Only button 0 exists; every other button reads false.
			if (button != 0)
				return false;
			return cursorState;
		}

		public override bool GetMouseButtonDown(int button)
		{
			if (button != 0)
				return false;
			return cursorDown;
		}

		public override bool GetMouseButtonUp(int button)
		{
			if (button != 0)
				return false;
			return cursorUp;
		}
	}
}
