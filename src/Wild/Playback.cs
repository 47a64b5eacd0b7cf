/*
 * Declares Playback as a Unity component with no members of its own.
 */
using Port;
using Port.Async;
using UnityEngine;
using TMPro;
using Wild;

namespace Wild
{
	public class Playback : MonoBehaviour
	{
	}
}
