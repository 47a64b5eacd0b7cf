/*
 * Drives an orbiting third-person rig around a target camera. This object follows the target's
 * position and yaws to an orbit angle, while the child camera sits back at a distance and height
 * and turns by a look offset. Update turns keyboard, arrow and mouse-drag input into those offsets
 * and into camPos, LateUpdate eases the rig and camera toward them, and PlayerPrefs keeps the
 * values across disable and enable. Init must supply the player and find the child camera before
 * the object is enabled.
 */
using UnityEngine;
using Port;
using Camera = UnityEngine.Camera;
using Transform = UnityEngine.Transform;
using Port.Msg;
using static Wild.VR;

namespace Wild
{
	public class ThirdPersonCamera : WildspaceComponent
	{
		[Header("References")]
		public Camera targetCamera;
		public Transform forwardT;
		private Camera cam;
		private PlayerController player;
		/// <summary>
		/// Local camera offset: z is the negative distance, and y is a height derived from it.
		/// </summary>
		private Vector3 camPos = new Vector3();
		
		[Header("Variables")]
		public float autoPositionLerpMod = 10;
		public float autoRotationLerpMod = 10;
		public float inputPositionMod = 10;
		public float inputRotationMod = 10;
		public float minHeight = 0.05f;
		public float maxHeight = 0.4f;
		public float maxAngle = 0.4f;
		public float maxDistance = 10;
		public float minDistance = 1;

		private float orbitOffset = 0;
		private Vector2 lookOffset = new Vector2(0,0);
		private float verticalOffset = 0;

		private Axis2InputEvent leftTrackpad;
		private Axis2InputEvent rightTrackpad;

		#region Unity Events
		public void Init(PlayerController player)
		{
			this.player = player;
			cam = gameObject.GetComponentInChildren<Camera>();
		}

		void OnEnable()
		{
			transform.position = targetCamera.transform.position;
			transform.eulerAngles = new Vector3(0, orbitOffset, 0);
			// Starts at a fifth of the way between the distance limits; with 1 and 10 this gives
			// 2.8.
			cam.transform.localPosition = new Vector3(0, 0, Mathf.Lerp(minDistance, maxDistance, 0.2f));
			cam.transform.localEulerAngles = new Vector3(lookOffset.x, lookOffset.y, 0);

			// Saved values are loaded only after the initial placement, so LateUpdate eases the
			// camera from there toward them.
			orbitOffset = PlayerPrefs.GetFloat("orbitOffset", 0);
			lookOffset = new Vector2(PlayerPrefs.GetFloat("lookOffsetX", 0), PlayerPrefs.GetFloat("lookOffsetY", 0));
			verticalOffset = PlayerPrefs.GetFloat("verticalOffset", 0);
			camPos.x = PlayerPrefs.GetFloat("camPosX", 0);
			camPos.y = PlayerPrefs.GetFloat("camPosY", 0);
			camPos.z = PlayerPrefs.GetFloat("camPosZ", 0);
			// Zero height and distance are treated as nothing saved, so both are computed from the
			// current camera distance.
			if (camPos.y == 0 && camPos.z == 0)
			{
				UpdateCamPos(1);
			}

			// These handlers are removed in OnDisable with the same keys, so re-enabling does not
			// add them twice.
			port.msg.Add<InputEvent, VR.DeviceType>("ws_input_2", OnLeftInputEvent);
			port.msg.Add<InputEvent, VR.DeviceType>("ws_input_3", OnRightInputEvent);
		}

		

		void OnDisable()
		{
			PlayerPrefs.SetFloat("orbitOffset", orbitOffset);
			PlayerPrefs.SetFloat("verticalOffset", verticalOffset);
			PlayerPrefs.SetFloat("lookOffsetX", lookOffset.x);
			PlayerPrefs.SetFloat("lookOffsetY", lookOffset.y);
			PlayerPrefs.SetFloat("camPosX", camPos.x);
			PlayerPrefs.SetFloat("camPosY", camPos.y);
			PlayerPrefs.SetFloat("camPosZ", camPos.z);

			port.msg.Remove<InputEvent, VR.DeviceType>("ws_input_2", OnLeftInputEvent);
			port.msg.Remove<InputEvent, VR.DeviceType>("ws_input_3", OnRightInputEvent);
			
		}
		
		void Update ()
		{
			// In desktop mode, or before Init, input is ignored but LateUpdate still follows the
			// target.
			if (player == null || player.inDesktopMode)
			{
				return;
			}
			float x = 0;
			float y = 0;
			float z = 0;
			float rx = 0;
			float ry = 0;
			x = -Input.GetAxis("Horizontal");
			y = -Input.GetAxis("Vertical");
			z = Input.GetAxis("Depth");
			rx = Input.GetAxis("Horizontal_Arrow");
			ry = Input.GetAxis("Vertical_Arrow");

			if (Input.GetMouseButton(0))
			{
				rx += Input.GetAxis("Mouse X");
				ry += Input.GetAxis("Mouse Y");
			}

			if (rx != 0 || ry != 0)
			{
				//input
				Vector2 r = new Vector2(rx, ry);
				// Multiplying input by its own magnitude gives a softer response near centre; an
				// input of 0.5 contributes 0.25 times the modifier per second.
				lookOffset.y += r.x * Mathf.Abs(r.x) * inputRotationMod * Time.deltaTime;
				lookOffset.x += -r.y * Mathf.Abs(r.y) * inputRotationMod * Time.deltaTime;
				// Pitch is limited to 80 degrees up or down so the view cannot flip over.
				lookOffset.x = Mathf.Clamp(lookOffset.x, -80, 80);
			}

			if (y != 0)
			{
				UpdateCamPos(y);
			}

			if (z != 0)
			{
				float deltaAngle = z * inputPositionMod * 0.5f * Time.deltaTime;
				// This raises or lowers the camera on top of the distance-derived height.
				verticalOffset += deltaAngle;
			}
			
			if (x != 0)
			{
				orbitOffset += x * inputRotationMod * Time.deltaTime;
			}

			//reset inputs
			leftTrackpad = null;
			rightTrackpad = null;
			
		}

		private void UpdateCamPos(float input)
		{	
			// The distance builds on the camera's current local z, which LateUpdate keeps equal to
			// camPos.z, so input accumulates. For example, distance 2.8 with input 1, modifier 10
			// and deltaTime 0.02 becomes 3.0, clamped between the distance limits.
			camPos.z = -Mathf.Clamp(Mathf.Abs(cam.transform.localPosition.z) + (input * inputPositionMod * Time.deltaTime), minDistance, maxDistance);
			// Height rises with distance; at distance 3 with limits 1 and 10 the fraction is
			// (3+1)/10 = 0.4, giving 0.05 + 0.35 × 0.4 = 0.19. Lerp clamps, so from distance 9 the
			// height stays at maxHeight.
			camPos.y = Mathf.Lerp(minHeight, maxHeight, (Mathf.Abs(camPos.z) + minDistance) / maxDistance); 
		}
		
		void LateUpdate ()
		{
			//adjust renderering
			cam.cullingMask = 2 | targetCamera.cullingMask;

			//update
			Vector3 target = targetCamera.transform.position;
			
			//set position
			transform.position = Vector3.Lerp(transform.position, target, Time.deltaTime * autoPositionLerpMod);
			cam.transform.localPosition = new Vector3(0, camPos.y + verticalOffset, camPos.z);

			//rotate
			float deltaTime = Time.deltaTime * autoRotationLerpMod;
			// Yaw is applied to the rig, so the camera orbits the followed point, while pitch and
			// look yaw stay on the child.
			transform.eulerAngles = new Vector3(0, Mathf.LerpAngle(transform.eulerAngles.y, orbitOffset, deltaTime), 0);
			cam.transform.localEulerAngles = new Vector3(Mathf.LerpAngle(cam.transform.localEulerAngles.x, lookOffset.x, deltaTime), Mathf.LerpAngle(cam.transform.localEulerAngles.y, lookOffset.y, deltaTime), 0);
			cam.nearClipPlane = targetCamera.nearClipPlane;
			cam.farClipPlane = targetCamera.farClipPlane;
		}

		void OnLeftInputEvent(InputEvent e, VR.DeviceType t)
		{
			// Only trackpad axis events of the two-axis type are stored; other input from this
			// device is ignored.
			if (e.GetKey() == InputKey.TRACKPAD_AXIS)
			{
				if (e is Axis2InputEvent _e)
				{
					leftTrackpad = _e;
				}
			}
		}

		void OnRightInputEvent(InputEvent e, VR.DeviceType t)
		{
			if (e.GetKey() == InputKey.TRACKPAD_AXIS)
			{
				if (e is Axis2InputEvent _e)
				{
					rightTrackpad = _e;
				}
			}
		}

		#endregion
	}
}
