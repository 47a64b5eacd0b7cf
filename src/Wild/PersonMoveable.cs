/*
 * A grab handle for a person's avatar that turns drags into people-mover requests instead of
 * moving anything locally. SendTransform sends world-space previews, and Update sends a
 * "Pmo_moveP" move at most every half second while dragging. Releasing sends "Pmo_move", and a
 * finished throw cancels the move. The mover is taken from the grabbing cursor in OnGrabDown,
 * which the other mover calls depend on.
 */
using UnityEngine;
using Jalvofen;

namespace Wild
{
    public class PersonMoveable : Throwable {
        string personId;
        PeopleMoverController pm;
        BoxCollider collision;
        Transform personT;
        Transform lastParent;
        bool canEnable = true;
        float lastPreviewTime = 0f;
        float previewIntervalInSeconds = 0.5f;

        public void Init(string personId, Transform personT) {
            this.personId = personId;
            // The local device's own avatar starts disabled, and canEnable then stays false, so
            // SetEnabled can never enable it.
            enabled = this.personId != port.deviceid;
            canEnable = enabled;
            gameObject.layer = 0;
            collision = gameObject.GetComponent<BoxCollider>();
            lastParent = personT.parent;
            this.personT = personT;
        }

        public void SetEnabled(bool v) {
            if (canEnable)
                enabled = v;
        }

        void Update() {
            // When the avatar is reparented, a collision recalculation is started on the box
            // collider.
            if (collision != null && lastParent != personT.parent) {
                lastParent = personT.parent;
                StartCoroutine(JalvofenHelper.ForceCollisionRecalculate(collision));
            }
            // Throttles the "Pmo_moveP" calls. With the 0.5 s interval, a drag starting at t=10
            // sends at the first frame after 10.5 s, then at the first frame after that send plus
            // 0.5 s.
            if (dragging && Time.time - lastPreviewTime > previewIntervalInSeconds) {
                lastPreviewTime = Time.time;
                pm.Move(personId, "Pmo_moveP");
            }
        }

        public override void OnGrabDown(CursorController cursor) {
            // Set before the base handler so that every later mover call in this class has a
            // controller.
            pm = cursor.player.peopleMover;
            base.OnGrabDown(cursor);
        }

        protected override void ReleaseObject() {
            if (throwing)
                return;
            pm.Move(personId, "Pmo_move");
        }

        protected override void StartDrag() {
            Vector3 pos = grabTransform.position;
            Quaternion rot = grabTransform.rotation;

            // The grab transform's pose is saved before the base call and restored after it, so
            // starting the drag does not move the avatar.
            base.StartDrag();

            grabTransform.position = pos;
            grabTransform.rotation = rot;
            lastPreviewTime = Time.time;
        }

        protected override void ThrowComplete() {
            pm.Cancel(personId);
        }

        protected override void SendTransform(Vector3 newPos, Quaternion newRot, Vector3 newLocalScale) {
            // Converts the parent-local pose into world space before previewing; this requires the
            // object to have a parent.
            pm.Preview(personId, transform.parent.TransformPoint(newPos), transform.parent.TransformRotation(newRot), newLocalScale);
        }
    }
}
