/*
 * Awake picks a prefab of tracked objects by platform mode, instantiates it as a child, and
 * collects its tracked devices by type along with the tracked-device manager. Each Update assigns
 * left and right hand roles from the head and hand poses, then broadcasts a DevicesEvent on
 * "ws_ds_" and lets the manager send input events. The same broadcast repeats just before
 * rendering. The DevicesEvent is built once and holds references to the live devices, so every
 * broadcast carries their current state.
 */
using UnityEngine;
using Wild;

namespace Wild
{
    /// <summary>
    /// Read-only bundle of the four device references, reused for every broadcast.
    /// </summary>
    public class DevicesEvent
    {
        public ITrackedDevice head
        {
            get;
            private set;
        }
        public ITrackedDevice hand1
        {
            get;
            private set;
        }
        public ITrackedDevice hand2
        {
            get;
            private set;
        }
        public ITrackedDevice other
        {
            get;
            private set;
        }

        public DevicesEvent(
                            ITrackedDevice head,
                            ITrackedDevice hand1,
                            ITrackedDevice hand2,
                            ITrackedDevice other
            )
        {
            this.head = head;
            this.hand1 = hand1;
            this.hand2 = hand2;
            this.other = other;
        }
    }

    public class DeviceManager : WildspaceComponent
    {
        public ITrackedDevice head;
        public ITrackedDevice hand1;
        public ITrackedDevice hand2;
        public ITrackedDevice other;

        public GameObject viveTrackedObjects;
        public GameObject oculusTrackedObjects;
        public GameObject mobileTrackedObjects;
        public GameObject desktopTrackedObjects;

        DevicesEvent devicesEvent;
        ITrackedDeviceManager trackedDeviceManager;

        /// <summary>
        /// Ground-plane distance between the hands above which AssignBothHands makes hand2 the left
        /// hand.
        /// </summary>
        protected const float MAX_CROSS_DISTANCE = 0.5f;
        const float HEAD_VEL_THRESHOLD = 0.25f;

        void Awake()
        {
            CreateTrackedDevices();
        }

        void OnEnable()
        {
            // Paired with OnDisable, so the handler runs only while this component is enabled.
            Application.onBeforeRender += OnBeforeRender;
        }

        void OnDisable()
        {
            Application.onBeforeRender -= OnBeforeRender;
        }

        /// <summary>
        /// A second broadcast each frame, so listeners can react to device state as it stands at
        /// render time.
        /// </summary>
        void OnBeforeRender()
        {
            UpdateDevices();
        }

        /// <summary>
        /// Roles are assigned before the broadcast, so listeners see this frame's roles.
        /// </summary>
        void Update()
        {
            AssignHandRoles();
            UpdateDevices();
            trackedDeviceManager?.SendInputEvents();
        }

        /// <summary>
        /// Clears the global head reference registered in CreateTrackedDevices.
        /// </summary>
        void OnDestroy()
        {
            if(head != null)
            {
                WildspaceController.SetHeadTrackedDevice(null);
            }
        }

        /// <summary>
        /// VR uses the XR plugin prefab from WildspaceController's assets, AR the mobile prefab,
        /// and any other mode the desktop prefab. The searches include inactive children. When
        /// several devices share a type, the last one found wins, and types other than the four
        /// listed are ignored. A KeyboardInputController is also added here.
        /// </summary>
        void CreateTrackedDevices()
        {
            GameObject trackedObjects = null;
            if (WildspaceController.platformMode == WildspaceController.PlatformMode.VR)
            {
                trackedObjects = Jalvofen.Singleton<WildspaceController>.Instance.xrAssets.xrPluginTrackedDevices;
            }
            else if (WildspaceController.platformMode == WildspaceController.PlatformMode.AR)
            {
                trackedObjects = mobileTrackedObjects;
            }
            else
            {
                trackedObjects = desktopTrackedObjects;
            }
            Instantiate(trackedObjects, transform);

            trackedDeviceManager = gameObject.GetComponentInChildren<ITrackedDeviceManager>(true);
            ITrackedDevice[] trackedDevices = gameObject.GetComponentsInChildren<ITrackedDevice>(true);
            foreach(ITrackedDevice device in trackedDevices)
            {
                switch(device.type)
                {
                    case VR.DeviceType.Head:
                        head = device;
                        break;
                    case VR.DeviceType.Hand1:
                        hand1 = device;
                        break;
                    case VR.DeviceType.Hand2:
                        hand2 = device;
                        break;
                    case VR.DeviceType.None:
                        other = device;
                        break;
                }
            }

            if(head != null)
            {
                head.role = VR.Role.Head;
                WildspaceController.SetHeadTrackedDevice(head);
            }

            devicesEvent = new DevicesEvent(head, hand1, hand2, other);

            gameObject.AddComponent<KeyboardInputController>();
        }

        /// <summary>
        /// Nothing is sent before CreateTrackedDevices has built the event; the manager gets a hook
        /// before every broadcast.
        /// </summary>
        void UpdateDevices()
        {
            if(devicesEvent != null)
            {
                trackedDeviceManager?.OnBeforeDevicesEvent();
                port.msg.Send("ws_ds_", devicesEvent);
            }
        }

        /// <summary>
        /// When the head is tracked but neither hand has a valid pose, none of the branches runs
        /// and the roles stay as they were.
        /// </summary>
        protected void AssignHandRoles()
        {
            // If the head is offline, there can be no valid assignments, so assume something else is helping out and assign left and right arbitrarily.
            if(!head.online || !head.validPose)
            {
                AssignLeftRight(hand1, hand2);
                return;
            }

            // If one hand is online, assign it correctly.
            if(hand1.validPose && !hand2.validPose)
            {
                AssignOneHand(hand1, hand2);
                return;
            }
            if(hand2.validPose && !hand1.validPose)
            {
                AssignOneHand(hand2, hand1);
                return;
            }

            // Finally, if both hands are online, we'll actually have to use some hueristic to figure out what's what.
            if(hand1.validPose && hand2.validPose)
            {
                AssignBothHands();
                return;
            }
        }

        /// <summary>
        /// Zeroing heights makes the test work in the ground plane. Example: a head at the origin
        /// facing +z and a hand at (-1,0,1) give a signed angle of -45, so that hand becomes the
        /// left hand and the offline one the right.
        /// </summary>
        protected void AssignOneHand(ITrackedDevice hand, ITrackedDevice offline)
        {
            Vector3 headPos = head.position;
            Vector3 headForward = head.forward;
            Vector3 handPos = hand.position;
            Vector3 handForward = hand.forward;

            // Cross product is unreliable when the head is looking up or down. Ideally this wouldn't be a hack hardcoded here.
            headPos.y = headForward.y = handPos.y = handForward.y = 0;

            float headHandAngle = GetAngle(headPos, headForward, handPos);
            // The hand is left if the angle between the head's gaze direction and the player->hand vector is negative. See:
            // https://stackoverflow.com/q/13221873/24013
            if(headHandAngle < 0)
            {
                AssignLeftRight(hand, offline);
                return;
            }
            AssignLeftRight(offline, hand);
        }
        /// <summary>
        /// When hand1 is not currently RightHand, the method continues only if hand1's signed angle
        /// exceeds hand2's. When hand1 is RightHand, it continues only if hand2's exceeds hand1's;
        /// otherwise it leaves the roles unchanged. Example: head at the origin facing +z, hand1 at
        /// (1,0,1) with angle 45, hand2 at (-1,0,1) with angle -45, and hand1 LeftHand give
        /// leftAngle 90. The hands are 2 apart, which exceeds 0.5, so hand2 becomes left.
        /// </summary>
        protected void AssignBothHands()
        {
            Vector3 headPos = head.position;
            Vector3 headForward = head.forward;
            Vector3 hand1Pos = hand1.position;
            Vector3 hand2Pos = hand2.position;
            Vector3 hand1Forward = hand1.forward;
            Vector3 hand2Forward = hand2.forward;

            // Cross product is unreliable when the head is looking up or down. Ideally this wouldn't be a hack hardcoded here.
            headPos.y = headForward.y = hand1Pos.y = hand2Pos.y = hand1Forward.y = hand2Forward.y = 0;

            float hand1Dist = Vector3.Distance(hand1Pos, hand2Pos);
            float headHand1Angle = GetAngle(headPos, headForward, hand1Pos);
            float headHand2Angle = GetAngle(headPos, headForward, hand2Pos);

            // Is hand 1 correctly assigned to the left hand?
            float leftAngle = headHand1Angle - headHand2Angle;
            if(hand1.role == VR.Role.RightHand)
            {
                // Is hand 1 *incorrectly* assigned to the left hand?
                leftAngle = headHand2Angle - headHand1Angle;
            }
            bool hand1isLeft = leftAngle > 0;

            if(!hand1isLeft)
            {
                return;
            }

            // If the hands are too far apart, or their pointing lines cross in the ground plane,
            // the hand assignments have to be reversed.
            Vector2 intersection = Vector2.zero;
            Vector2 hand1Pos2D = new Vector2(hand1Pos.x, hand1Pos.z);
            Vector2 hand2Pos2D = new Vector2(hand2Pos.x, hand2Pos.z);
            Vector2 hand1Forward2D = new Vector2(hand1Forward.x, hand1Forward.z);
            Vector2 hand2Forward2D = new Vector2(hand2Forward.x, hand2Forward.z);
            bool hand1isLeftAndWrong1 = hand1Dist > MAX_CROSS_DISTANCE;
            // Treats each hand's position and position plus forward as a line in the XZ plane and
            // asks LineIntersection whether the two lines meet.
            bool hand1isLeftAndWrong2 = Jalvofen.JalvofenHelper.LineIntersection(hand1Pos2D, hand1Pos2D + hand1Forward2D, hand2Pos2D, hand2Pos2D + hand2Forward2D, ref intersection);
            if(hand1isLeftAndWrong1 || hand1isLeftAndWrong2)
            {
                AssignLeftRight(hand2, hand1);
                return;
            }

            AssignLeftRight(hand1, hand2);
        }
        protected void AssignLeftRight(ITrackedDevice left, ITrackedDevice right)
        {
            left.role = VR.Role.LeftHand;
            right.role = VR.Role.RightHand;
        }
        /// <summary>
        /// Vector3.Angle gives 0–180, and the sign comes from the y of the cross product. In
        /// Unity's frame a negative result means the hand is left of the gaze: forward (0,0,1) and
        /// a hand offset (-1,0,1) give a cross y of -1, so the angle becomes -45.
        /// </summary>
        protected float GetAngle(Vector3 headPos, Vector3 headForward, Vector3 handPos)
        {
            Vector3 headToHandPos = handPos - headPos;
            float angle = Vector3.Angle(headForward, headToHandPos);
            if(Vector3.Cross(headForward, headToHandPos).y < 0)
            {
                angle *= -1;
            }
            return angle;
        }
    }
}
