/*
 * A portal that moves the player between spaces. It stays inactive until Init records the target
 * space, the personId and the partner portal's grabbable. A successful Jump by the head device
 * teleports the room to the matching pose at the partner portal. It then hides both portals and
 * requests the space switch over port.msg. Ending a drag can also switch spaces or retry a jump.
 */
using UnityEngine;
using Wild;

namespace Wild
{
    public class SpaceJumpable : PortalJumpable
    {
        private string personId = "";
        private Grabbable partnerGrabbable;
        private PlayerController lastPlayer;
        private Transform ownerRoom;

        public string spaceId { get; private set; } // The Id of the space the partner portal lives in

        private void Awake()
        {
            // The portal starts hidden until Init activates it. The drag handler is hooked here
            // and unhooked in OnDestroy.
            gameObject.SetActive(false);
            if (grabbable != null)
            {
                grabbable.DragEnded += OnGrabbableDragEnded;
            }
        }

        private void OnDestroy()
        {
            if (grabbable != null)
            {
                grabbable.DragEnded -= OnGrabbableDragEnded;
            }
        }

        public void Init(string personId, string spaceId, bool isEntrance, bool twoSided, Transform head, Transform room, PortalJumpable partner)
        {
            Init(isEntrance, twoSided, head, partner);

            Debug.Log("Portal Initialized: " + spaceId);
            this.spaceId = spaceId;
            this.personId = personId;
            partnerGrabbable = partner.grabbable;

            gameObject.SetActive(true);
        }

        public override void Reset()
        {
            base.Reset();
            spaceId = null;
        }

        public override void SwapEntrance()
        {
            base.SwapEntrance();

            // When our exit portal flips, we have to manually try to jump the cursors
            // because the cursors don't know that the exit portal has flipped, so they
            // don't immediately try to jump ^_^
            if (!isEntrance && lastPlayer != null)
            {
                TryJump(lastPlayer.hands.hand1.tool.rootCursor);
                TryJump(lastPlayer.hands.hand2.tool.rootCursor);
            }
        }

        protected override bool Jump(TriggerController trigger)
        {
            lastPlayer = trigger.player;

            RoomController toyroom = trigger.player.room;

            // Any device must first pass SpaceJump for the target space. A refusal makes Jump
            // return false.
            if (!trigger.device.SpaceJump(spaceId))
            {
                Debug.LogWarning("Unable to jump because of device space jump");
                return false;
            }

            if (trigger.device.deviceType == VR.DeviceType.Head) // Only the head causes real jumps
            {
                bool talkToHostSpacePunch = personId != trigger.player.Id;

                bool notActivelyDragging = (!GrabbableDragging(grabbable) && !GrabbableDragging(partnerGrabbable));
                // The room teleports only when the target differs from the current space and
                // either the player is not personId or neither portal is being dragged.
                if (port.spaceid != spaceId && (talkToHostSpacePunch || notActivelyDragging))
                {
                    Transform toyroomTransform = toyroom.transform;
                    Transform fromPortal = transform;
                    Transform toPortal = partner.transform;

                    // The room's pose relative to this portal is carried over to the partner. A
                    // room one meter behind this portal ends one meter behind the partner, turned
                    // the same way relative to it.
                    Vector3 relPos = fromPortal.InverseTransformPoint(toyroomTransform.position);
                    Quaternion relRot = fromPortal.InverseTransformRotation(toyroomTransform.rotation);

                    Vector3 toPos = toPortal.TransformPoint(relPos);
                    Quaternion toRot = toPortal.TransformRotation(relRot);

                    trigger.player.room.TeleportRoom(toPos, toRot, true);
                    SwitchSpaces(spaceId);
                }
            }

            return true;
        }

        private void OnGrabbableDragEnded(CursorController cursor, bool lostFocus)
        {
            var playerSpaceId = cursor.player.head.room.spaceId;

            // If a drag ends with the player in another space, other than the literal WELCOME, the
            // portal switches to that space. Otherwise an exit portal that lost focus tries to
            // jump the cursor.
            if (port.spaceid != playerSpaceId && playerSpaceId != "WELCOME")
            {
                SwitchSpaces(playerSpaceId);
            }
            else if (!isEntrance && lostFocus)
            {
                TryJump(cursor);
            }
        }

        private bool GrabbableDragging(Grabbable g)
        {
            return g != null && g.dragging;
        }

        private void SwitchSpaces(string space)
        {
            Debug.Log("Switching to space: " + space);
            // Both portals are deactivated before the space request message is sent, so neither
            // stays active in the old space.
            gameObject.SetActive(false);
            partner.gameObject.SetActive(false);

            port.msg.Send<string>("ws_SpReqS", space);
        }
    }
}
