/*
 * Casts a laser from the tool forward while its state is on and stores where the beam ends for the
 * view. A "ws_LaserToggle" message switches it on or off.
 */
using System.Collections.Generic;
using UnityEngine;
using Port;
using Port.Msg;

namespace Wild
{
	public class LaserToolController : ToolController
	{
		public readonly LaserToolSerializer data = new LaserToolSerializer();
		private RaycastHit hitInfo;

		private const float maxDistance = 500;

		public override ISerializer serializer
		{
			get { return data; }
		}


		public bool active
        {
			get { return data.state > 0; }
        }

		public LayerMask hitLayer
		{
			// Only colliders on this object's own layer are hit; layer 8, for example, gives mask
			// 256.
			get { return 1 << gameObject.layer; }
		}

		public override ToolController OnInputEvent(InputArgs args)
		{
			return base.OnInputEvent(args);
		}

		public override void Attach(DeviceController device, CursorController rootCursor)
		{
			base.Attach(device, rootCursor);
			port.msg.Add<bool>("ws_LaserToggle", ToggleActive);
		}

		public override void Detach()
		{
            base.Detach();
			port.msg.Remove<bool>("ws_LaserToggle", ToggleActive);
		}

		public void Update()
		{
			if (active)
			{
				// The end point is the hit point, or 500 units straight ahead when nothing is hit.
				if (Physics.Raycast(transform.position, transform.forward, out hitInfo, maxDistance, hitLayer))
				{
					data.endPoint = hitInfo.point;
				}
				else
				{
					data.endPoint = transform.position + transform.forward * maxDistance;
				}
			}
		}

		public void ToggleActive(bool active)
		{
			data.state = active ? 1 : 0;
		}
	}
}
