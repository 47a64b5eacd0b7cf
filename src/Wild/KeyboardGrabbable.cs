/*
 * A Throwable that reports each transform change as a ke_move message with local position,
 * rotation and scale, and sends ke_hide once a throw completes.
 */
using Port;
using UnityEngine;

namespace Wild
{
    public class KeyboardGrabbable : Throwable
    {
        protected override void SendTransform(Vector3 newLocalPos, Quaternion newLocalRot, Vector3 newLocalScale)
        {
			port.msg.Send<Vector3, Quaternion, Vector3>("ke_move", newLocalPos, newLocalRot, newLocalScale);
        }
        protected override void ThrowComplete()
        {
            port.msg.Send("ke_hide");
        }
    }
}
