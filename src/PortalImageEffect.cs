using UnityEngine;

// The screen effect shown while the head passes through a portal: effectIntensity runs from 0 in the portal
// plane to 1 half a metre away (PortalVC sets it each frame). Drawing it is the renderer's; nothing is drawn here.
public class PortalImageEffect : MonoBehaviour
{
	/// <summary>
	/// Starts at full strength, the value half a metre from the plane.
	/// </summary>
	public float effectIntensity = 1f;
}
