/*
 * When its device is set, takes a child camera as the mixed-reality view and strips the
 * head-control components from it so the head camera keeps sole control. It then gives the overlay
 * camera and the MR camera the head camera's culling mask, adding the default layer for the MR
 * view. The M key toggles the overlay camera.
 */
using UnityEngine;

namespace Wild
{
	public class MrController : DeviceController
	{
		private Camera mrCam;

		[SerializeField]
		private Camera vrOverlayCam;

		private bool show = true;

		public override void SetDevice(ITrackedDevice device)
		{
			base.SetDevice(device);
			UpdateShow();

			if (room != null && room.head != null && mrCam == null)
			{
				mrCam = GetComponentInChildren<Camera>();

				if (mrCam != null)
				{
					// ensure only one camera controls the head
					Destroy(mrCam.gameObject.GetComponent<CameraEffectsSetter>());
					Destroy(mrCam.gameObject.GetComponent<HeadMotor>());
					Destroy(mrCam.gameObject.GetComponent<HeadController>());
				}
			}

			if (mrCam != null && room != null && room.head != null)
			{
				int cullingMask = room.head.vrCamera.cullingMask;
				vrOverlayCam.cullingMask = cullingMask;
				mrCam.cullingMask = cullingMask | (1 << (int)LayerManager.DEFAULT);
				mrCam.enabled = true;
			}
		}

		protected override void Update()
		{
			base.Update();

			if (mrCam == null)
			{
				return;
			}

			if (Input.GetKeyDown(KeyCode.M))
			{
				show = !show;
				UpdateShow();
			}
		}

		private void UpdateShow()
		{
			vrOverlayCam.gameObject.SetActive(show);
		}
	}
}
