using UnityEngine;
using Wild;
using Port;
using Port.Msg;
using VR;
using TMPro;
using UnityEngine.Rendering.PostProcessing;

namespace Wild
{
	public class SequencedPlayerController : WildspaceComponent
	{
	}
}
