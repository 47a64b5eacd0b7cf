/*
 * Moves the pp object onto the UI layer during initialization.
 */
using UnityEngine;

namespace Wild
{
	public class CameraFlash : VCComponent
	{
		public GameObject pp;

		public override void Init(SpaceVC space)
		{
			base.Init(space);
			pp.layer = LayerMask.NameToLayer("UI");
		}

	}
}
