/*
 * Cursor that can be rescaled by a click-drag: the scale at press is multiplied by the ratio of
 * the current cursor distance to the distance at press, and cancelling restores the scale from the
 * press.
 */
using UnityEngine;

namespace Wild
{
	internal class GroupToolCursor : CursorController
	{
		private GroupToolController _controller;

		private Vector3 startScale = Vector3.one;
		private float startDistance = 0.0f;

		public GameObject hoverState;

		public GroupToolController controller
		{
			get { return _controller; }
			set { _controller = value; }
		}

		public GameObject GetGameObject()
		{
			return gameObject;
		}

		private void Start()
		{
			hoverState.SetActive(false);
		}

		public void OnClickDown(CursorController cursor)
		{
			startScale = transform.localScale;
			startDistance = GetDistance(cursor.transform.position);
		}

		public void OnClickDrag(CursorController cursor)
		{
			// For example, pressed 0.5 units away and dragged to 1.0, the scale doubles.
			transform.localScale = startScale * GetDistance(cursor.transform.position) / startDistance;
		}

		public void OnClickUp(CursorController cursor)
		{
			startScale = transform.localScale;
			startDistance = 0.0f;
		}

		public void OnClickCancel()
		{
			transform.localScale = startScale;
		}

		private float GetDistance(Vector3 pos)
		{
			return Vector3.Distance(transform.position, pos);
		}
	}
}
