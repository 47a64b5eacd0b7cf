/*
 * Lets a space's sun be dragged. Each transform is sent as a space update under a per-space lock
 * key, and that key is unlocked when the grab ends. Init must set the space id first.
 */
using UnityEngine;

namespace Wild {
    public class SpaceSunGrabbable : Grabbable
    {
        string spaceId;
        string transformKey;

        public override string abilityId { get => "su_"+spaceId; }

        public void Init(string spaceId) {
            this.spaceId = spaceId;
            this.transformKey = Space.GetSunTransformLockKey(spaceId);
        }

        public override void OnGrabUp(CursorController cursor) {
            base.OnGrabUp(cursor);
            port.Unlock(transformKey);
        }
        protected override void SendTransform(Vector3 newPos, Quaternion newRot, Vector3 newLocalScale) {
            Port.SpaceUpdate sendSpace = new Port.SpaceUpdate(spaceId);
            sendSpace.sunTransform = PortSdk.PortTrans(newPos, newRot, newLocalScale);
            port.UpdateContent(sendSpace, transformKey);
        }
    }
}
