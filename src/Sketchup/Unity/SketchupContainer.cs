/*
 * Empty MonoBehaviour base that SketchupComponentDefinition derives from.
 */
using UnityEngine;

namespace Sketchup.Unity
{
	public class SketchupContainer: MonoBehaviour
	{
	}
}
