using System.Collections.Generic;
using UnityEngine;

namespace Sketchup.Unity
{
	// Root of an imported SketchUp model: its component/group definitions, the faces objects, the layers and the scene
	[DisallowMultipleComponent]
	public class SketchupModel : MonoBehaviour
	{
		/// <summary>
		/// None of these fields is serialized; they hold import-time data only and are not saved
		/// with the scene or prefab.
		/// </summary>
		[System.NonSerialized] public List<SketchupComponentDefinition> componentDefinitions;
		[System.NonSerialized] public List<SketchupComponentDefinition> groupDefinitions;
		[System.NonSerialized] public List<SketchupFaces> faces;
		[System.NonSerialized] public string[] layerNames;
		[System.NonSerialized] public SketchupLayerInfo[] layerInfo;
		[System.NonSerialized] public GameObject sceneObject;
	}
}
