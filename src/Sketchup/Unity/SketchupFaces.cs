using UnityEngine;

namespace Sketchup.Unity
{
	// The loose faces of an entities collection; instances of the same entities share one source
	[DisallowMultipleComponent]
	public class SketchupFaces : MonoBehaviour
	{
		/// <summary>
		/// Not serialized, so it is set at import time and lost when Unity reloads the component.
		/// </summary>
		[System.NonSerialized] public SketchupFaces source;
		[System.NonSerialized] public UnityEngine.Material defaultMaterial;
	}
}
