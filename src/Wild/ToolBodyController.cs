/*
 * Runs the controller side of a VR hand's tool body. All published state lives in one
 * ToolBodySerializer. It attaches and destroys a single tool head instance, and it adds trackpad
 * snap-rotate actions that the room's Teleport permission turns on or off. Attach registers port
 * message handlers and the room hook, and Detach removes the same handlers, so the two must be
 * called in pairs. Quick access stashes the current head template and reattaches it when quick
 * access closes. Each Update sets wrist-turn tooltip flags and brings the controller model back
 * shortly after VRUI hover ends.
 */
using System;
using Jalvofen;
using Port;
using UnityEngine;
using Transform = UnityEngine.Transform;
using static Wild.VR;

namespace Wild
{
	public class ToolBodyController : VRToolController
    {

        /// <summary>
        /// This is the object the serializer property returns. Handlers write into it, and some of
        /// them then call UpdateNetwork.
        /// </summary>
        private readonly ToolBodySerializer data = new ToolBodySerializer();

        public override ISerializer serializer { get { return data; } }

        /// <summary>
        /// This is the live clone of a template. AttachToolHead destroys the previous clone first,
        /// so at most one exists.
        /// </summary>
        private ToolHeadController toolHead;

        // The last-attached toolhead, in case we hit quickaccess
        private ToolHeadController currentTemplate;

        // The (possibly paused, by quickaccess) attached toolhead
        private ToolHeadController savedTemplate;

        private bool quickAccessOpen;

        [SerializeField] private Transform tooltipVideoButton;
        
        /// <summary>
        /// Applied to tooltipVideoButton in RefreshVideoButtonRot; the next line is the right-hand
        /// value.
        /// </summary>
        private readonly Quaternion LEFT_HAND_BUTTON_ROT = Quaternion.Euler(new Vector3(0,90,180));
        private readonly Quaternion RIGHT_HAND_BUTTON_ROT = Quaternion.Euler(new Vector3(0,-90,0));
        
        public Tool.Type attachedToolType { get; private set; }

        private SnapRotationAction rotationAction;
        private SimpleTrackpadButtonHeldAction rotateLeftAction, rotateRightAction;

		const string TOOLTIP_VIDEO_EXT = ".mp4";
        const bool attachedToolLearned = false;

        /// <summary>
        /// Write-only. It fills the CONTEXT slot of baseTrackpadMode, and DetachToolHead passes
        /// null to clear it.
        /// </summary>
        public IVRToolTrackpadButtonAction ContextAction
        {
            set
            {
                baseTrackpadMode[(int)Tool.ButtonBinding.CONTEXT] = value;
            }
        }

        private VRToolTrackpadButtonsMode toolHeadMode;
        /// <summary>
        /// Pops the previously set mode before pushing the new one, so this property keeps at most
        /// one mode on the stack. Null only pops.
        /// </summary>
        public VRToolTrackpadButtonsMode ToolHeadMode
        {
            set
            {
                if (toolHeadMode != null)
                {
                    PopTrackpadMode(toolHeadMode);
                }
                toolHeadMode = value;
                if (value != null)
                {
                    PushTrackpadMode(value);
                }
            }
        }

        /// <summary>
        /// The new value is pushed to the current head, and AttachToolHead copies canEdit into each
        /// new head.
        /// </summary>
        public override bool canEdit
        {
            get
            {
                return base.canEdit;
            }
            set
            {
                base.canEdit = value;
                if (toolHead != null)
                {
                    toolHead.canEdit = value;
                }
            }
        }

        private bool vruiHovering;
        private float lastVRUIHoverExitTime;
        /// <summary>
        /// Seconds Update waits after a hover exit before showing the controller model again.
        /// </summary>
        private const float vruiHoverExitDelay = 0.2f;
        /// <summary>
        /// This is both the lower clamp for the trigger value and the scale used once the trigger
        /// is more than half pressed.
        /// </summary>
        private const float vruiCursorMinScale = 0.1f;

        /// <summary>
        /// The setter changes the cursor light, the VRUI cursor and the model visibility together.
        /// Setting false restores the model at once, while OnVRUIInteraction defers that through
        /// Update.
        /// </summary>
        public override bool uiMode
        {
            get
            {
                return vruiHovering;
            }
			set
			{
				if (value)
				{
					vruiHovering = true;
					data.cursor.state = (int)Cursor.State.Light;
					data.showVRUICursor = true;
					data.showControllerModel = false;
				}
				else
				{
					vruiHovering = false;
					data.cursor.state = (int)Cursor.State.Off;
					data.showVRUICursor = false;
					data.showControllerModel = true;
				}
			}
        }

        public Wildspace.RaycastMask ToolRaycastMask {
            set { cursor.ToolRaycastMask = value; }
        }

        public override void Attach(DeviceController device, CursorController rootCursor)
        {
            base.Attach(device, rootCursor);
            data.showControllerModel = true;
            data.vruiCursorScale = 1f;
            // Each message key registered here is removed with the same type and handler in
            // Detach.
            port.msg.Add<bool>("ws_qa", OnQuickAccessOpen);
            port.msg.Add<bool>("ws_CursorD", ShowDefaultCursor);
			port.msg.Add<TooltipVideoSwitchable.TooltipVideoSwitchType>("ws_tooltipvid", OnTooltipVideoButtonPressed);
            port.msg.Add<bool, float>("ws_ptel_", OnPlayerTeleported);
            port.msg.Add<VRUIInteractableEvent>("ws_vruievent", OnVRUIInteraction);

            rotationAction = new SnapRotationAction();
            // The actions are stored both in the ROTATE_LEFT/ROTATE_RIGHT slots and in fields, so
            // Room_OnToolPermissionsChanged can enable or disable them.
            baseTrackpadMode[(int)Tool.ButtonBinding.ROTATE_LEFT] = rotateLeftAction = new SimpleTrackpadButtonHeldAction(
            SnapRotateLeft, VRToolVC.kUIIcon_Default);
            baseTrackpadMode[(int)Tool.ButtonBinding.ROTATE_RIGHT] = rotateRightAction = new SimpleTrackpadButtonHeldAction(
            SnapRotateRight, VRToolVC.kUIIcon_Default);

            device.OnRoomChanged += Device_OnRoomChanged;
        }

        private RoomController deviceRoom;

        /// <summary>
        /// Moves the permission subscription from the old room to the new one. It then applies the
        /// new room's current permissions at once, so the rotate actions match before any change
        /// event fires. Passing null only unsubscribes.
        /// </summary>
        private void Device_OnRoomChanged(RoomController newRoom)
        {
            if (deviceRoom != null)
            {
                deviceRoom.OnToolPermissionChanged -= Room_OnToolPermissionsChanged;
            }
            deviceRoom = newRoom;

            if (newRoom != null)
            {
                newRoom.OnToolPermissionChanged += Room_OnToolPermissionsChanged;
                Room_OnToolPermissionsChanged(newRoom.toolPermissions);
            }
        }

        private void Room_OnToolPermissionsChanged(RoomController.ToolPermissions permissions)
        {
            // Without the Teleport flag, both snap-rotate actions are disabled.
            var enabled = permissions.HasFlag(RoomController.ToolPermissions.Teleport);
            rotateLeftAction.Enabled = enabled;
            rotateRightAction.Enabled = enabled;
        }

        /// <summary>
        /// Order: detach the head, drop the room subscription through the null path, remove the
        /// handlers, and call base.Detach last.
        /// </summary>
        public override void Detach()
        {
            toolHead?.Detach();

            Device_OnRoomChanged(null);

            port.msg.Remove<bool>("ws_qa", OnQuickAccessOpen);
            port.msg.Remove<bool>("ws_CursorD", ShowDefaultCursor);
			port.msg.Remove<TooltipVideoSwitchable.TooltipVideoSwitchType>("ws_tooltipvid", OnTooltipVideoButtonPressed);
            port.msg.Remove<bool, float>("ws_ptel_", OnPlayerTeleported);
            port.msg.Remove<VRUIInteractableEvent>("ws_vruievent", OnVRUIInteraction);

            base.Detach();
        }

        private void SnapRotateLeft()
        {
            rotationAction.RotateLeft(device.room);
        }

        private void SnapRotateRight()
        {
            rotationAction.RotateRight(device.room);
        }

        /// <summary>
        /// Selecting starts hover at once. Deselecting only records the time and clears the flag,
        /// so the model stays hidden until Update sees that vruiHoverExitDelay has passed.
        /// </summary>
        private void OnVRUIInteraction(VRUIInteractableEvent vruiEvent)
        {
            if (vruiEvent.selected)
            {
                data.cursor.state = (int)Cursor.State.Light;
                data.showVRUICursor = true;
                vruiHovering = true;
                data.showControllerModel = false;
            }
            else
            {
                lastVRUIHoverExitTime = Time.time;
                vruiHovering = false;
            }
        }
        /// <summary>
        /// Does nothing unless the body is attached. The type is recorded before the old head is
        /// torn down. Clearing savedTemplate stops a later quick-access close from reattaching an
        /// older template.
        /// </summary>
        public void AttachToolHead(ToolHeadController template)
        {
            if (!attached)
            {
                return;
            }

            attachedToolType = template.type;
            DetachToolHead();

            currentTemplate = template;
            savedTemplate = null;

            // Passing worldPositionStays false keeps the template's local placement under this
            // body.
            toolHead = GameObject.Instantiate(template, transform, false);

            toolHead.AttachToToolBody(this);

            toolHead.canEdit = canEdit;

            // The head's serializer is nested in data so the head's state goes out with the
            // body's.
            data.toolHead = (ToolHeadSerializer)toolHead.serializer;

            SendPartnerMessage("ws_Attach", attachedToolType);
        }

        /// <summary>
        /// Undoes head-specific state: the grab ignore list, the raycast mask, the context action
        /// and the tooltip video fields. With no head attached, nothing happens.
        /// </summary>
        private void DetachToolHead()
        {
            if (toolHead != null)
            {
                toolHead.DetachFromToolBody();
                grab.ClearIgnoreList();
                cursor.ToolRaycastMask = Wildspace.RaycastMask.None;
                ContextAction = null;

                data.toolHead = null;
                data.tooltipVidOpen = false;
                data.tooltipVidUrl = null;

                GameObject.Destroy(toolHead.gameObject);
                toolHead = null;
            }
        }

        public override ToolController OnInputEvent(InputArgs args)
        {
            // The head gets first refusal. If it handles the event, it is returned as the
            // consumer; otherwise the base handling decides.
            if (toolHead != null && toolHead.OnInputEvent(args))
            {
                return toolHead;
            }
            else
            {
                return base.OnInputEvent(args);
            }
        }

        public override void OnModelInputEvent(InputArgs args)
        {
            base.OnModelInputEvent(args);
            if (args.e.GetKey() == InputKey.TRIGGER_AXIS)
            {
                var trigger = args.e as Axis1InputEvent;
                if (vruiHovering)
                {
                    if (trigger.action == InputEvent.Action.Down || trigger.action == InputEvent.Action.HeldDown)
                    {
                        // Worked values: trigger 0.3 gives a scale of 0.7, trigger 0.05 clamps to
                        // 0.1 and gives 0.9, and trigger 0.6 gives 0.1.
                        var full = Mathf.Clamp(trigger.value, vruiCursorMinScale, 1f);
                        if (full > 0.5f)
                        {
                            data.vruiCursorScale = vruiCursorMinScale;
                        }
                        else
                        {
                            var mag = 1f - full;
                            data.vruiCursorScale = mag;
                        }
                    }
                }
                // Releasing resets the scale to 1 whether or not hover is active.
                if (trigger.action == InputEvent.Action.Up)
                {
                    data.vruiCursorScale = 1f;
                }
            }
        }

        protected override void Update()
        {
            base.Update();
            
            CheckWristTurnGesture();

            // This only runs while hover has ended but the model is still hidden, which is the
            // state OnVRUIInteraction leaves on deselect.
            if (!data.showControllerModel && !vruiHovering)
            {
                // show the controller again after a delay after leaving vrui
                if (Time.time - lastVRUIHoverExitTime >= vruiHoverExitDelay)
                {
                    data.showControllerModel = true;
                    data.showVRUICursor = false;
                    data.cursor.state = (int)Cursor.State.Off;
                }
            }
        }

        /// <summary>
        /// Role is checked first. With no role, Hand1 counts as left and Hand2 as right, and any
        /// other case keeps the current rotation. The result is always copied into data.
        /// </summary>
        private void RefreshVideoButtonRot()
        {
            var role = device.GetRole();
            
            if (role == VR.Role.LeftHand
                || (role == VR.Role.None && device.deviceType == VR.DeviceType.Hand1))
            {
                tooltipVideoButton.transform.localRotation = LEFT_HAND_BUTTON_ROT;
            }
            else if (role == VR.Role.RightHand
                     || (role == VR.Role.None && device.deviceType == VR.DeviceType.Hand2))
            {
                tooltipVideoButton.transform.localRotation = RIGHT_HAND_BUTTON_ROT;
            }
            
            data.tooltipVidButtonRot = tooltipVideoButton.transform.localRotation;
        }

        /// <summary>
        /// Opening stashes currentTemplate and removes the head. Closing reattaches only after an
        /// open was seen and a template was saved.
        /// </summary>
        private void OnQuickAccessOpen(bool quickAccessOpen)
        {
            if (quickAccessOpen)
            {
                this.quickAccessOpen = true;
                savedTemplate = currentTemplate;
                DetachToolHead();
                UpdateNetwork();
            }
            else if(this.quickAccessOpen && savedTemplate != null)
            {
                this.quickAccessOpen = false;
                AttachToolHead(savedTemplate);
                UpdateNetwork();
            }
        }

        public void ShowDefaultCursor(bool show)
        {
            data.forceDefaultCursor = show;
            UpdateNetwork();
        }

        /// <summary>
        /// The open flag toggles for any tooltip type, but only the library tooltip computes a
        /// placement. That placement uses head forward flattened to the horizontal plane without
        /// normalizing, times 0.6 and head scale. For example, forward (0,-0.6,0.8) at scale 1
        /// places the video 0.48 units ahead. The position is converted into space-local
        /// coordinates.
        /// </summary>
        private void OnTooltipVideoButtonPressed(TooltipVideoSwitchable.TooltipVideoSwitchType tooltipType)
        {
            data.tooltipVidOpen = !data.tooltipVidOpen;
            if (tooltipType == TooltipVideoSwitchable.TooltipVideoSwitchType.LIBRARYTOOLTIP)
            {
                if (data.tooltipVidOpen)
                {
                    var pos = player.head.transform.position + new Vector3(player.head.transform.forward.x, 0, player.head.transform.forward.z) * 0.6f * player.head.transform.lossyScale.x;
                    data.tooltipVidTransform.position = player.room.space.spaceTransform.InverseTransformPoint(pos);
                    data.tooltipVidTransform.rotation = Quaternion.LookRotation(pos - player.head.transform.position, Vector3.up);
                    data.tooltipVidTransform.scale = player.room.space.spaceTransform.InverseTransformVector(player.head.transform.lossyScale);
                }
            }
        }

        /// <summary>
        /// This only runs while logged in and with a tooltip video URL set; otherwise every flag is
        /// cleared.
        /// </summary>
        private void CheckWristTurnGesture()
        {
            if (port.loginState.IsConnected && !string.IsNullOrEmpty(data.tooltipVidUrl))
            {
                RefreshVideoButtonRot();

                var buttonDir = tooltipVideoButton.transform.forward;
                // This vector points from the head to the button. A dot below -0.5 means the
                // button faces back toward the head, more than 120 degrees from that direction.
                var buttonToHeadDir = (tooltipVideoButton.transform.position - player.head.transform.position).normalized;

                var dot = Vector3.Dot(buttonDir, buttonToHeadDir);

                var wristTurnToggle = dot < -0.5f;

                data.showVirtualMenu = wristTurnToggle;
                data.showVidButtonTooltip = wristTurnToggle;
                data.showLibraryTooltip = wristTurnToggle;
                // The wrist-turn hint shows only while the wrist is not turned, and the menu and
                // tooltips show only while it is.
                data.showWristTurnTooltip = !wristTurnToggle;
            }
            else
            {
                data.showVirtualMenu = false;
                data.showVidButtonTooltip = false;
                data.showLibraryTooltip = false;
                data.showWristTurnTooltip = false;
            }
        }

        private void OnPlayerTeleported(bool workshopMode, float scale)
        {
            // Any teleport closes the tooltip video, whatever the mode or scale.
            data.tooltipVidOpen = false;
        }

        /// <summary>
        /// Only "OCm" and "WCm" are matched; any other value, including null, gets the default
        /// suffixes. For example, base "clip" with "OCm" gives "clip_oculus_rift.mp4".
        /// </summary>
        private static string BuildHelpVideoURL(string baseURL, string modelSerializerType)
        {
            string deviceAppend;
            string controllerAppend;
            if (modelSerializerType == "OCm")
            {
                deviceAppend = "_oculus";
                controllerAppend = "_rift";
            }
            else if (modelSerializerType == "WCm")
            {
                deviceAppend = "_ms";
                controllerAppend = "_wmr";
            }
            else
            {
                deviceAppend = "_htc";
                controllerAppend = "_vive";
            }
            return baseURL + deviceAppend + controllerAppend + TOOLTIP_VIDEO_EXT;
        }

        public void SetHelpVideoURL(string baseURL, string tooltip)
        {
            // A null or empty base clears both fields. That turns the wrist-turn gesture off in
            // CheckWristTurnGesture and clears the video fields it reads.
            if (!string.IsNullOrEmpty(baseURL))
            {
                data.tooltipVidUrl = BuildHelpVideoURL(baseURL, data.mdl.Type());
                data.libraryTooltip = tooltip;
            }
            else
            {
                data.libraryTooltip = null;
                data.tooltipVidUrl = null;
            }
        }
    }
}
