/*
 * Poses controller model parts from input: the trigger tilts 35 degrees about x at 1, the touch
 * marker follows the point in x/z and hides at (0, 0), and the grips shrink to 0.95 scale at 1.
 */
using UnityEngine;

namespace Wild
{
	public class VRModelRenderer : WildspaceComponent
	{
		[Header("Controller Pieces")]
		public Transform trigger;
		public Transform trackpadTouchPoint;
		public Transform grips;
		
		public void Awake()
		{
			trackpadTouchPoint.gameObject.SetActive(false);
		}

		public void SetTrigger(float delta)
		{
			trigger.localEulerAngles = new Vector3(35.0f * delta, 0.0f, 0.0f);
		}

		public void SetTrackpadPoint(Vector2 delta)
		{
			if (delta.x == 0 && delta.y == 0)
			{
				trackpadTouchPoint.gameObject.SetActive(false);
			}
			else
			{
				trackpadTouchPoint.gameObject.SetActive(true);
			}
			trackpadTouchPoint.localPosition = new Vector3(delta.x, 0.0f, delta.y);
		}

		public void SetGrip(float delta)
		{
			grips.localScale = Vector3.one * (1.0f - 0.05f * delta);
		}
	}
}
