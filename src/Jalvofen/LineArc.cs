using UnityEngine;

namespace Jalvofen
{
	// An arc drawn by a LineRenderer (world space): a parabola of arcHeight over the line from start to end
	// (straight when trueArc is off), or a fall-off curve that leaves start along a direction.
	public class LineArc : MonoBehaviour
	{
		public LineRenderer line;
		public bool trueArc = true;
		public float arcHeight = 0.5f;
		public int segments = 30;

		public Color color
		{
			get => line.startColor;
			set { line.startColor = value; line.endColor = value; }
		}

		public void calculateArc(Vector3 start, Vector3 end)
		{
			// Holds segments + 1 points so both ends are included; segments must be at least 1,
			// since t divides by it.
			Vector3[] points = new Vector3[segments + 1];
			for (int i = 0; i <= segments; i++)
			{
				float t = (float)i / segments;
				points[i] = Vector3.Lerp(start, end, t);
				// 4·t·(1−t) is 0 at both ends and 1 at t = 0.5, so the middle sits arcHeight above
				// the line: arcHeight 0.5 at t = 0.25 lifts by 0.375.
				if (trueArc)
					points[i] += Vector3.up * (arcHeight * 4 * t * (1 - t));
			}
			SetPoints(points);
		}

		// leaves start along rotation's forward and falls onto end (a quadratic curve; scale is the room's)
		public void calculateFalloffArc(Vector3 start, Vector3 end, Quaternion rotation, float scale)
		{
			Vector3 flat = end - start;
			flat.y = 0;
			// The control point sits half the horizontal span ahead along forward, raised by
			// arcHeight times scale; the curve heads toward it and ends on end.
			Vector3 control = start + rotation * Vector3.forward * (flat.magnitude * 0.5f) + Vector3.up * (arcHeight * scale);
			Vector3[] points = new Vector3[segments + 1];
			for (int i = 0; i <= segments; i++)
			{
				float t = (float)i / segments;
				points[i] = Vector3.Lerp(Vector3.Lerp(start, control, t), Vector3.Lerp(control, end, t), t);
			}
			SetPoints(points);
		}

		void SetPoints(Vector3[] points)
		{
			line.useWorldSpace = true;
			line.positionCount = points.Length;
			line.SetPositions(points);
		}
	}
}
