/*
 * Pairs a cursor id with its pointer input so Rumble sends an amount for that cursor, doing
 * nothing when the input is null.
 */
namespace Wild
{
	internal struct UIPointerEventData
	{
		public readonly int cursorId;
		public readonly IUIPointerInput pointerInput;

		public UIPointerEventData(int cursorId, IUIPointerInput pointerInput)
		{
			this.cursorId = cursorId;
			this.pointerInput = pointerInput;
		}

		public void Rumble(float amount)
		{
			pointerInput?.Rumble(cursorId, amount);
		}
	}
}
