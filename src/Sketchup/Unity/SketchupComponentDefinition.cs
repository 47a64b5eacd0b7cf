/*
 * Component holding a definition's native id and group flag, neither serialized.
 */
using UnityEngine;


namespace Sketchup.Unity
{
	[DisallowMultipleComponent]
	public class SketchupComponentDefinition : SketchupContainer
	{
		[System.NonSerialized] public System.UIntPtr definitionId;
		[System.NonSerialized] public bool isGroup;
	}
}
