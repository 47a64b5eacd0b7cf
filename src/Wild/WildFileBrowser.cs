/*
 * Component type with no members of its own beyond WildspaceComponent.
 */
using UnityEngine;
using UnityEngine.Events;
using Port;
using Port.Async;

namespace Wild
{
	public class WildFileBrowser : WildspaceComponent
	{
	}
}
