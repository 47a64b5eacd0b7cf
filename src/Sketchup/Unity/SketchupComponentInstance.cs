/*
 * Component marking an instance, with its material, definition and native id kept at runtime only.
 */
using Wild.Assets;
using UnityEngine;

namespace Sketchup.Unity
{
	[DisallowMultipleComponent]
	public class SketchupComponentInstance : MonoBehaviour
	{
		[System.NonSerialized] public UnityEngine.Material material;
		[System.NonSerialized] public SketchupComponentDefinition definition;
		[System.NonSerialized] public System.UIntPtr definitionId;
		[System.NonSerialized] public bool isGroup;

		/// <summary>
		/// Copies all four fields onto another instance component; the target's transform and other
		/// components are left as they are.
		/// </summary>
		public void Copy(SketchupComponentInstance to)
		{
			to.definition = this.definition;
			to.material = this.material;
			to.isGroup = this.isGroup;
			to.definitionId = this.definitionId;
		}
	}
}
