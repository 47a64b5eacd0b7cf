/*
 * Places and shows one hand of a person from its device record. When the record is offline or has
 * no valid pose, the hand is put at a fixed offset from the head and hidden. Otherwise it follows
 * the tracked pose and is visible only while active in the space. Final visibility also depends on
 * the room's viewpoint state: Init subscribes to its change event, OnDestroy unsubscribes, and
 * both the event and the visibility setter re-run UpdateVisibility.
 */
namespace Wild
{
    using UnityEngine;
    
    using Port;

    public class HandVC : DeviceVC
    {
        public Vector3 defaultPositionOffset = new Vector3(-0.2f, -0.65f, 0.05f);

        /// <summary>
        /// Last visibility decided by SetData; the setter below re-evaluates only when the value
        /// actually changes.
        /// </summary>
        bool deviceVisible;
        bool DeviceVisible
        {
            set
            {
                if (deviceVisible != value)
                {
                    deviceVisible = value;
                    UpdateVisibility();
                }
            }
        }

        public override void Init(PersonVC person)
        {
            base.Init(person);
            person.roomVC.OnViewpointStateChanged += UpdateVisibility;
            UpdateVisibility();
        }

        void OnDestroy()
        {
            if (person != null && person.roomVC != null)
            {
                person.roomVC.OnViewpointStateChanged -= UpdateVisibility;
            }
        }

        void UpdateVisibility()
        {
            // For example, a remote person's hand with deviceVisible true is hidden while the room
            // reports viewpoint participation, but the self hand stays shown.
            var visible = deviceVisible && (!person.roomVC.IsViewpointParticipant || person.isSelf);
            gameObject.SetActive(visible);
        }

        public override void SetData(DeviceSerializer data)
        {
            base.SetData(data);

            bool deviceVisisble;
            if (!data.online || !data.validPose )
            {
                var head = person.head.transform;
                var angle = head.localRotation.eulerAngles;
                // Only yaw is kept, so the fallback offset turns with the head horizontally but
                // ignores pitch and roll.
                angle.x = angle.z = 0;

                // Left hand gets -1, right hand +1 and any other role 0, and this replaces the
                // sign of x: with the default -0.2, a left hand sits at x -0.2, a right hand at
                // +0.2, and a role-less hand is centred.
                float multiplier = role == VR.Role.LeftHand ? -1 : (role == VR.Role.RightHand ? 1 : 0);
                var offset = defaultPositionOffset;
                offset.x = multiplier * Mathf.Abs(offset.x);

                WildspaceUtils.SetPosRot(transform,
                    head.localPosition + Quaternion.Euler(angle) * offset,
                    Quaternion.Euler(45, head.localRotation.eulerAngles.y, 0), true);
                deviceVisisble = false;
            }
            else
            {
                deviceVisisble = activeInSpace;
                WildspaceUtils.SetPosRot(transform, data.position, data.rotation, true);
            }

            // Assigned after positioning, so a visibility change is applied to the hand's new
            // pose.
            DeviceVisible = deviceVisisble;
        }

        public void Rumble(float amount = 500)
        {
            if (person.isMine)
            {
                // Only the owning client sends the rumble message, tagged with this device's type;
                // the default amount is 500.
                port.msg.Send<VR.DeviceType, float>("ws_rumble", deviceType, amount);
            }
        }
    }
}
