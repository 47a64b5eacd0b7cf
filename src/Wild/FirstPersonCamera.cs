/*
 * Makes a child camera trail a target camera in LateUpdate. It copies the target's culling mask
 * and clip planes each frame and eases its position and per-axis Euler angles toward the target's.
 */
using UnityEngine;

namespace Wild
{
	public class FirstPersonCamera : WildspaceComponent
	{
		[Header("References")]
		public Camera targetCamera;
		private Camera cam;

		[Header("Variables")]
		public float movementLerpMod = 10;
		public float rotationLerpMod = 10;
		#region Unity Events

		void Start ()
		{
			// LateUpdate reads this field, so a child Camera must exist by Start.
			cam = gameObject.GetComponentInChildren<Camera>();
		}

		void LateUpdate ()
		{
			//adjust camera
			cam.cullingMask = targetCamera.cullingMask;

			//update
			Vector3 p = targetCamera.transform.position;
			Vector3 r = targetCamera.transform.eulerAngles;

			//change camera
			cam.transform.position = Vector3.Lerp(cam.transform.position, p, Time.deltaTime * movementLerpMod);
			// The blend fraction is deltaTime times the modifier; at 10 and 60 fps each frame
			// closes about a sixth of the remaining gap, and Lerp clamps larger fractions to 1.
			float amount = (Time.deltaTime * rotationLerpMod);
			cam.transform.eulerAngles = new Vector3(Mathf.LerpAngle(cam.transform.eulerAngles.x, r.x, amount), Mathf.LerpAngle(cam.transform.eulerAngles.y, r.y, amount), Mathf.LerpAngle(cam.transform.eulerAngles.z, r.z, amount));
			cam.nearClipPlane = targetCamera.nearClipPlane;
			cam.farClipPlane = targetCamera.farClipPlane;
		}

		#endregion
	}
}
