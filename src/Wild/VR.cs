/*
 * Shared VR enums, plus helpers that name the controller family from the headset's model string
 * and turn a trackpad touch point into a quadrant and a button index.
 */
using UnityEngine;
using UnityEngine.XR;

namespace Wild
{
	public static class VR
	{
		public enum DeviceType
		{
			None,
			Head,
			Hand1,
			Hand2
		}
		
		public enum Role
		{
			Head,
			LeftHand,
			RightHand,
			None
		}

		public enum ControllerModel
		{
			Oculus,
			Vive,
			WMR,
			Unknown,
		}
		
		public static ControllerModel ControllerModelForConnectedHeadset
		{
			get
			{
				// Substring checks run in order and the first match wins; Reverb and Pico map to
				// Oculus, and any other non-empty model falls back to Vive.
				var model = XRDevice.model;
				if (string.IsNullOrEmpty(model))
				{
					return ControllerModel.Unknown;
				}
				else if (model.Contains("Oculus") || model.Contains("Quest") || model.Contains("Reverb") || model.Contains("Pico"))
				{
					return ControllerModel.Oculus;
				}
				else if (model.Contains("Windows Mixed Reality"))
				{
					return ControllerModel.WMR;
				}
				return ControllerModel.Vive;

			}
		}

		public class TrackPadState
		{
			public bool offsetBy45;
			public Vector2 value; // offset from center, x and y from -1 to 1
			public TrackpadMode trackpadMode; // trackpad or joystick
			public int buttonCount; // 0,1,2 or 4

			public enum ButtonMode
			{
				WHOLE,
				HALF,
				QUADRANT
			}

			public QUADRANT quadrant { get; private set; }
			public bool topQuad => quadrant == QUADRANT.TOP_LEFT;
			public bool bottomQuad => quadrant == QUADRANT.BOTTOM_RIGHT;
			public bool rightQuad => quadrant == QUADRANT.TOP_RIGHT;
			public bool leftQuad => quadrant == QUADRANT.BOTTOM_LEFT;

			public bool topHalf => Or(QUADRANT.TOP_LEFT, QUADRANT.TOP_RIGHT);
			public bool bottomHalf => Or(QUADRANT.BOTTOM_LEFT, QUADRANT.BOTTOM_RIGHT);
			public bool leftHalf => Or(QUADRANT.TOP_LEFT, QUADRANT.BOTTOM_LEFT);
			public bool rightHalf => Or(QUADRANT.TOP_RIGHT, QUADRANT.BOTTOM_RIGHT);

			public TrackPadState(Vector2 touchpoint, TrackpadMode trackpadMode, int buttonCount, bool offsetBy45 = false)
			{
				this.value = touchpoint;
				this.trackpadMode = trackpadMode;
				this.buttonCount = buttonCount;
				this.offsetBy45 = offsetBy45;
				// A touch at (0, 0) has no direction, so it reads as NONE.
				if (touchpoint.magnitude == 0)
				{
					quadrant = QUADRANT.NONE;
					return;
				}
				// Atan2(x, y) gives degrees clockwise from straight up, in (-180, 180]. The offset
				// turns the quadrant borders and negatives wrap into [0, 360), so angle/90 floors
				// to 0 to 3. With +90, up (0, 1) gives 90 and TOP_RIGHT and left gives 0 and
				// TOP_LEFT. With +45, up gives 45 and TOP_LEFT and right gives 135 and TOP_RIGHT.
				float angle = Mathf.Atan2(touchpoint.x, touchpoint.y) * Mathf.Rad2Deg;
				angle += offsetBy45 ? 45 : 90;
				if (angle < 0)
				{
					angle += 360;
				}
				int quad = Mathf.FloorToInt(angle / 90);
				quadrant = (QUADRANT)quad;
			}

			/// <summary>
			/// True when the current quadrant is any of those given.
			/// </summary>
			private bool Or(params QUADRANT[] qs)
			{
				var getMe = false;
				foreach (var q in qs)
				{
					if (q == quadrant)
					{
						getMe = true;
						break;
					}
				}
				return getMe;
			}

			public override string ToString()
			{
				return value + ", " + quadrant.ToString();
			}

			/// <summary>
			/// Odd quadrant indices shift by two: 0 maps to 0, 1 to 3, 2 to 2 and 3 to 1.
			/// </summary>
			public static int QuadrantIndexToButtonIndex(int q)
			{
				int offset = (q & 1) * 2;
				return (q + offset) % 4;
			}

			/// <summary>
			/// Returns -1 for no button, and counts other than 0, 1, 2 or 4 throw. A trackpad
			/// presses its one button anywhere and splits two buttons into top and bottom half,
			/// while a joystick uses only TOP_LEFT for one button and TOP_LEFT and BOTTOM_RIGHT for
			/// two.
			/// </summary>
			public int buttonIndex {
				get {
					if (trackpadMode == TrackpadMode.Trackpad) {
						switch (buttonCount) {
							case 0: return -1; // none
							case 1: if (quadrant != QUADRANT.NONE) { return 0; } else { return -1; } // none
							case 2:
								if (topHalf) { return 0; }
								else if (bottomHalf) { return 1; }
								else { return -1; } // none
							case 4: if (quadrant != QUADRANT.NONE) { return QuadrantIndexToButtonIndex((int)quadrant); } else { return -1; } // none
							default: throw new System.NotImplementedException("Unhandled button count");
						}
					} else if (trackpadMode == TrackpadMode.Joystick) {
						switch (buttonCount) {
							case 0: return -1;
							case 1: if (quadrant != QUADRANT.TOP_LEFT) { return -1; } else { return 0; }
							case 2: if (quadrant == QUADRANT.TOP_LEFT) { return 0; } else if (quadrant == QUADRANT.BOTTOM_RIGHT) { return 1; } else { return -1; }
							case 4: if (quadrant != QUADRANT.NONE) { return QuadrantIndexToButtonIndex((int)quadrant); } else { return -1; }
							default: throw new System.NotImplementedException("Unhandled button count");
						}
					} else {
						return -1;
					}
				}
			}
		}

		public enum QUADRANT
		{
			TOP_LEFT,
			TOP_RIGHT,
			BOTTOM_RIGHT,
			BOTTOM_LEFT,
			NONE
		}

		public enum TrackpadMode
		{
			Trackpad,
			Joystick
		}

		public enum VRBUTTON
		{
			MENU,
			TRACKPAD_PRESS,
			TRACKPAD_TOUCH,
			TRIGGER_TOUCH,
			TRIGGER_PRESS
		}

		public enum VRAXIS
		{
			TRACKPAD_HORIZONTAL,
			TRACKPAD_VERTICAL,
			TRIGGER_AXIS,
			GRIP_AXIS,
		}
	}
}
