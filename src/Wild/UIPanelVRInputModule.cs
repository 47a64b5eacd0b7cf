using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Wild
{
	/// <summary>
	/// The input module of an in-VR UI panel: the panel's cursor (the input override, a UIPanelToolInput) is the
	/// pointer (id 0), cast against the panel's own raycaster; it sends enter/exit, down, up and click to the
	/// panel's objects and passes rumble requests on to the panel.
	/// </summary>
	internal class UIPanelVRInputModule : PointerInputModule, IUIPointerInput
	{
		public UIPanelRaycaster m_raycaster;

		public event Action<int, float> OnRumble;

		private PointerEventData pointerData;
		private readonly List<RaycastResult> raycastResults = new List<RaycastResult>();
		private readonly List<GameObject> hovered = new List<GameObject>();
		private GameObject pressed;

		public void Rumble(int cursorId, float amount)
		{
			OnRumble?.Invoke(cursorId, amount);
		}

		public override void Process()
		{
			var cursor = inputOverride;
			if (cursor == null)
				return;
			if (pointerData == null)
				pointerData = new PointerEventData(GetComponent<EventSystem>()) { pointerId = 0 };
			pointerData.position = cursor.mousePosition;

			GameObject currentOverGo = null;
			if (cursor.mousePresent && m_raycaster != null)
			{
				raycastResults.Clear();
				m_raycaster.Raycast(pointerData, raycastResults);
				if (raycastResults.Count > 0)
					currentOverGo = raycastResults[0].gameObject;
			}
			UpdateHovered(currentOverGo);

			if (cursor.GetMouseButtonDown(0))
			{
				// pressed is the object up the hierarchy that took pointer down, or else the click
				// handler, so objects without a down handler can still be clicked.
				pressed = ExecuteEvents.ExecuteHierarchy(currentOverGo, pointerData, ExecuteEvents.pointerDownHandler);
				if (pressed == null)
					pressed = ExecuteEvents.GetEventHandler<IPointerClickHandler>(currentOverGo);
			}
			if (cursor.GetMouseButtonUp(0))
			{
				ExecuteEvents.Execute(pressed, pointerData, ExecuteEvents.pointerUpHandler);
				// A click fires only when the button is released over the same click handler that
				// was pressed.
				if (pressed != null && pressed == ExecuteEvents.GetEventHandler<IPointerClickHandler>(currentOverGo))
					ExecuteEvents.Execute(pressed, pointerData, ExecuteEvents.pointerClickHandler);
				pressed = null;
			}
		}

		public override void DeactivateModule()
		{
			base.DeactivateModule();
			// Sends exit to everything still hovered; skipped if Process never ran, because
			// pointerData is needed.
			if (pointerData != null)
				UpdateHovered(null);
			pressed = null;
		}

		// exit on the objects the cursor left, enter on the ones it is now over (the object and its parents)
		void UpdateHovered(GameObject currentOverGo)
		{
			// over holds the object and all its ancestors, nearest first.
			var over = new List<GameObject>();
			for (var t = currentOverGo != null ? currentOverGo.transform : null; t != null; t = t.parent)
				over.Add(t.gameObject);
			// ToArray because hovered changes inside the loop.
			foreach (var go in hovered.ToArray())
			{
				if (!over.Contains(go))
				{
					hovered.Remove(go);
					ExecuteEvents.Execute(go, pointerData, ExecuteEvents.pointerExitHandler);
				}
			}
			// Walks from the root down, so parents get enter before their children.
			for (int i = over.Count - 1; i >= 0; i--)
			{
				if (!hovered.Contains(over[i]))
				{
					hovered.Add(over[i]);
					ExecuteEvents.Execute(over[i], pointerData, ExecuteEvents.pointerEnterHandler);
				}
			}
		}
	}
}
