/*
 * Declares a component type deriving from WildspaceComponent, with no members.
 */
using UnityEngine;
using Wild;
using Port;
using Port.Msg;
using static Wild.VR;
using TMPro;
using UnityEngine.Rendering.PostProcessing;

namespace Wild
{
	public class SequencedPlayerController : WildspaceComponent
	{
	}
}
