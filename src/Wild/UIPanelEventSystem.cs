/*
 * Runs the base event-system update with itself as EventSystem.current, restores the previous
 * current, then raises AfterUpdate.
 */
using System;
using UnityEngine.EventSystems;

namespace Wild
{
	internal class UIPanelEventSystem : EventSystem
    {
		public event Action AfterUpdate;

		protected override void Update()
		{
			var _beforeCurrent = current;
			current = this;
			base.Update();
			current = _beforeCurrent;

			AfterUpdate?.Invoke();
		}
    }
}
