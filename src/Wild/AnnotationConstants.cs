using Sketchup.Interop;
using UnityEngine;
using Rect = UnityEngine.Rect;

namespace Wild
{
	public static class Cursor
	{
		/// <summary>
		/// Light, Off, CanvasOpen and CanvasClosed are aliases with the same values as VRUI or
		/// DEFAULT, so a switch cannot tell them apart.
		/// </summary>
		public enum State
		{
			// Default cursor
			DEFAULT,
			// Tool head state. Deprecated - Don't use it, it will go away eventually
			[System.Obsolete("The TOOL_HEAD state is no longer desired")]
			TOOL_HEAD,
			// When you are on VR UI mode
			VRUI,
			// Light: the VR UI cursor, Off: back to the default one; likewise while the quick access canvas is open / closed
			Light = VRUI, Off = DEFAULT, CanvasOpen = VRUI, CanvasClosed = DEFAULT,
		}


		// the number of degrees to rotate the pointer and the ray
		// emission, so that you can move your hands in a more effortless position
		// while pointing at something.
		public const float kPointerRayXDegrees = 0.0f;
		/// <summary>
		/// Zero, matching kPointerRayXDegrees. Change both together.
		/// </summary>
		public const float kPointerRayXRadians = 0.0f;

		public const float kPointerRayEnterRumble = 150.0f;
	}
}
