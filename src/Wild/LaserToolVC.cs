/*
 * Draws a laser line from startT to the received end point on every update, showing it while the
 * received state is nonzero.
 */
using UnityEngine;
using Port;
using Transform = UnityEngine.Transform;
using Jalvofen;

namespace Wild
{
	public class LaserToolVC : ToolVC
	{
		private LaserToolSerializer data = new LaserToolSerializer();
		private int currentState = -1;

		[Header("References")]
		public Transform startT;
		public LineObject line;

		public override void UpdateData(ISerializer newData)
		{
			data = newData as LaserToolSerializer;

			// Visibility is toggled only on a state change, so currentState's initial -1 makes the
			// first update set it.
			if (data.state != currentState)
			{
				currentState = data.state;
				line.gameObject.SetActive(data.state != 0);
			}

			if (data.state != 0)
			{
				line.setLine(startT.position, data.endPoint);
			}
		}
	}
}
