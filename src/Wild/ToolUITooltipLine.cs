/*
 * Draws a two-point tooltip line with a LineRenderer that is added on first use, and rescales its
 * width every frame from a reference transform.
 */
using UnityEngine;

namespace Wild
{
	class ToolUITooltipLine : MonoBehaviour
	{
		public void DrawLine( Vector3 localStart, Vector3 localEnd, float width, Transform refTransform, Material material)
		{
			if(refTransform == null)
			{
				refTransform = transform;
			}

            LineRenderer lr = lineRenderer;
            if (lr == null)
			{
				lineRenderer = lr = gameObject.AddComponent<LineRenderer>();
				lr.useWorldSpace = false;
				lr.positionCount = 2;
			}


			this.width = width;
			this.refTransform = refTransform;

			lr.widthMultiplier = refTransform.lossyScale.x * width;
			lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			lr.sharedMaterial = material;

			// Endpoints are given in the parent's space, and this object's local position,
			// rotation and scale are undone. For example, with localPosition (1,0,0), scale 2 and
			// no rotation, (3,0,0) becomes (1,0,0), and the renderer's local space maps that back
			// to (3,0,0).
			Vector3 center = this.transform.localPosition;
			Vector3 scale = this.transform.localScale;

			Vector3 invScale = new Vector3( 1f / scale.x, 1f / scale.y, 1f / scale.z);
			Quaternion invRot = Quaternion.Inverse(this.transform.localRotation);

			lr.SetPosition(0, Vector3.Scale(invRot * (localStart - center), invScale));
			lr.SetPosition(1, Vector3.Scale(invRot * (localEnd - center), invScale));
		}


		private UnityEngine.LineRenderer lineRenderer;


		private UnityEngine.Transform refTransform;
		private float width;

		private void Update()
		{
			// Depends on DrawLine having created the renderer and set refTransform.
			lineRenderer.widthMultiplier = refTransform.lossyScale.x * width;
		}
	}
}
