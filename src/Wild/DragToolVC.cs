/*
 * Shows a scale label at the midpoint between the hands while the drag tool reports scaling,
 * turned to face the player's head, and hides it otherwise.
 */
using UnityEngine;
using TMPro;
using Port;
using Wild;

namespace Wild
{
	public class DragToolVC : ToolVC
	{
		private DragToolSerializer data = new DragToolSerializer();

		[Header("References")]
		public TextMeshPro scaleTxt;

		void Awake()
		{
			scaleTxt.gameObject.SetActive(false);
		}

		public override void UpdateData(ISerializer newData)
		{
			data = newData as DragToolSerializer;
			if (data.scaling)
			{
				scaleTxt.gameObject.SetActive(true);
				if (data.scale < 1)
				{
					// A scale below 1 is printed as a tenth after "0.", so 0.4 reads as a 1:0.4
					// ratio.
					scaleTxt.text = "1: 0." + data.scale * 10;
				}
				else
				{
					scaleTxt.text = "1:" + data.scale.ToString("N0");
				}
				// centerPosition is in room-local coordinates, so it is converted to world space
				// through the room view's transform.
				scaleTxt.transform.position = device.person.roomVC.transform.TransformPoint(data.centerPosition);
				scaleTxt.transform.LookAt(person.head.transform.position);
			}
			else
			{
				scaleTxt.gameObject.SetActive(false);
			}
		}
	}
}
