using UnityEngine;

namespace Jalvofen
{
	// A straight line graphic (its mesh runs from the origin along +z for one unit): setLine places it from
	// start to end; with both auto-follow transforms set it keeps itself between them every frame.
	public class LineObject : MonoBehaviour
	{
		public Transform autoFollowStartT;
		public Transform autoFollowTargetT;

		void LateUpdate()
		{
			if (autoFollowStartT != null && autoFollowTargetT != null)
				setLine(autoFollowStartT.position, autoFollowTargetT.position);
		}

		public void setLine(Vector3 start, Vector3 end)
		{
			Vector3 delta = end - start;
			transform.position = start;
			// LookRotation needs a non-zero direction; when start equals end the last rotation
			// stays and the length becomes zero.
			if (delta.sqrMagnitude > 0)
				transform.rotation = Quaternion.LookRotation(delta);
			float parentScale = transform.parent != null ? transform.parent.lossyScale.z : 1f;
			Vector3 scale = transform.localScale;
			// Divided by the parent's world z scale so the world length equals the distance:
			// parent scale 2, distance 4 gives local z 2.
			scale.z = parentScale != 0 ? delta.magnitude / parentScale : 0;
			transform.localScale = scale;
		}
	}
}
