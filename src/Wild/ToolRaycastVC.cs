/*
 * Draws a straight pointer ray whose length and width are set from outside. Its line width follows
 * the x scale of a reference transform, or of its own transform when no reference is set.
 */
using UnityEngine;

namespace Wild
{
	public class ToolRaycastVC : MonoBehaviour
	{
		private Vector3[] points = new Vector3[2];
		[SerializeField] private LineRenderer lineRenderer;
		
		[System.NonSerialized]
		public Transform reference;
		
		private float scale;
		private float length;
		private float width;

		public float RayWidth
		{
			set
			{
				if (width != value)
				{
					width = value;
					this.Update();
				}
			}
		}

		public float RayDist
		{
			set
			{
				if (length != value)
				{
					// Only the end point moves, along z; the start point keeps the array's default
					// of zero.
					points[1] = new Vector3(0, 0, value);
					length = value;

					lineRenderer.SetPositions(points);
				}
			}
		}

		private void Update()
		{
			float newScale = (reference ? reference : transform).lossyScale.x * width;
			if (newScale != scale)
			{
				lineRenderer.widthMultiplier = this.scale = newScale;
			}
		}
	}
}
