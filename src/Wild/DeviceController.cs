/*
 * Represents one tracked device (head or a hand) of a player inside a room. Init registers
 * message-router handlers and OnDestroy removes them. Input events on this device's input route
 * pass through the attached tool, and a per-key focus table records which ToolController owns each
 * press until it ends or is released. The device's current layer key lives in deviceSr and is
 * published every Update; space jumps move the device between RoomControllers and then switch the
 * layer. While velocity tracking is enabled, the device velocity is sampled into a history at most
 * once per frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Wild;

namespace Wild
{
    public class DeviceController : ControllerComponent
    {
        /// <summary>
        /// Per-key record kept in focus: which tool receives that key's event stream, whether the
        /// tool claimed it through CaptureInput, and the latest event.
        /// </summary>
        class InputState
        {
            public ToolController tool;
            public bool captured;
            public InputEvent e;

            /// <summary>
            /// Built when an event first arrives for a key; no tool owns it yet, so OnInputEvent
            /// falls back to the attached root tool.
            /// </summary>
            public InputState(InputEvent _e)
            {
                e = _e;
                tool = null;
            }
            /// <summary>
            /// Built by CaptureInput when a tool claims a key before any event for it has arrived.
            /// </summary>
            public InputState() { }
        }

        /// <summary>
        /// Holds the layer key the device is in; layerKey returns its value and UpdateNetwork
        /// publishes it each frame.
        /// </summary>
        protected readonly StringSerializer deviceSr = new StringSerializer();

        /// <summary>
        /// Keyed by InputEvent.GetKey(). Entries are created lazily and are only dropped all at
        /// once, when the tool is detached.
        /// </summary>
        readonly Dictionary<long, InputState> focus = new Dictionary<long, InputState>();

        /// <summary>
        /// Stored so OnDestroy removes the handler from the same route string Init added it to.
        /// </summary>
        string addedListenerRoute = "";

        /// <summary>
        /// Created on first use; the channel name includes the integer deviceType, so deviceType
        /// must already be set by then.
        /// </summary>
        Port.Msg.Router.Channel<string> _ljCh;
        private Port.Msg.Router.Channel<string> ljCh
        {
            get
            {
                if(_ljCh == null)
                {
                    _ljCh = port.msg.GetChannel<string>("ws_Lj_" + (int)deviceType);
                }
                return _ljCh;
            }
        }

        public string layerKey
        {
            get
            {
                return deviceSr.value;
            }
        }

        public event Action<RoomController> OnRoomChanged;

        public VR.DeviceType deviceType
        {
            get; protected set;
        }

        public virtual VR.ControllerModel controllerModel
        {
            get
            {
                return VR.ControllerModel.Unknown;
            }
        }
        public RoomController room
        {
            get; protected set;
        }

        /// <summary>
        /// False until SetDevice has assigned a device.
        /// </summary>
        public virtual bool online
        {
            get
            {
                if(device == null)
                { 
                    return false;
                }
                return device.online;
            }
        }

        protected ITrackedDevice device;

        public BaseToolController tool
        {
            get; private set;
        }

        public override void Init(PlayerController pc)
        {
            base.Init(pc);
            // Built the same way as the InputRoute property: the player's route followed by the
            // integer value of deviceType.
            addedListenerRoute = player.InputRoute + (int)deviceType;

            // Every device controller receives every rumble request; OnRumbleRequest drops those
            // meant for another device type.
            port.msg.Add<VR.DeviceType, float>("ws_rumble", OnRumbleRequest);

            port.msg.Add("ws_Ld", new Port.Msg.Router.Handler<string>(OnLayerDestroyed));
            port.msg.Add<InputEvent, VR.DeviceType>(addedListenerRoute, OnInputEvent);
        }

        /// <summary>
        /// The tool is detached first, which also clears focus. Then the three handlers are removed
        /// and the device leaves its room.
        /// </summary>
        protected virtual void OnDestroy()
        {
            DetachTool();

            port.msg.Remove<VR.DeviceType, float>("ws_rumble", OnRumbleRequest);

            port.msg.Remove("ws_Ld", new Port.Msg.Router.Handler<string>(OnLayerDestroyed));
            port.msg.Remove<InputEvent, VR.DeviceType>(addedListenerRoute, OnInputEvent);

            DetachFromRoom();
        }

        /// <summary>
        /// Sampling here keeps the velocity history advancing even when nothing reads it;
        /// TrackVelocity's per-frame guard prevents a second sample when a getter also calls it.
        /// </summary>
        protected virtual void Update()
        {
            TrackVelocity();
            UpdateNetwork();
        }

        /// <summary>
        /// Snaps the transform to the device pose only when the pose is valid, the device is online
        /// and it does not ignore transforms; otherwise the transform keeps its previous pose.
        /// </summary>
        public virtual void SetDevice(ITrackedDevice device)
        {
            this.device = device;
            if(device.validPose && device.online && !device.ignoreTransform)
            {
                transform.SetPosRot(device.position, device.rotation, true);
            }
        }

        void OnRumbleRequest(VR.DeviceType dt, float amount)
        {
            if(dt != deviceType)
            {
                return;
            }
            Rumble(amount);
        }

        /// <summary>
        /// Does nothing when no device is set; the default strength is passed to the device
        /// unchanged.
        /// </summary>
        public void Rumble(float amount = 500)
        {
            if(device != null)
            {
                device.Rumble(amount);
            }
        }

        public VR.Role GetRole()
        {
            if(device != null)
            {
                return device.role;
            }
            return VR.Role.None;
        }

        /// <summary>
        /// Publishes deviceSr under a key chosen by the device type.
        /// </summary>
        void UpdateNetwork()
        {
            string key = null;
            switch(deviceType)
            {
                case VR.DeviceType.Head:
                    key = "Hs";
                    break;
                case VR.DeviceType.Hand1:
                    key = "H1s";
                    break;
                case VR.DeviceType.Hand2:
                    key = "H2s";
                    break;
            }

            playerOutput.UpdateData(key, deviceSr);
        }

        /// <summary>
        /// Rotates the device's room-local angular velocity into world space through the room
        /// transform, so both room and device must be set.
        /// </summary>
        public Vector3 angularVelocity
        {
            get
            {
                return room.transform.TransformDirection(device.angularVelocity);
            }
        }

        public Vector3 localAngularVelocity
        {
            get
            {
                return device.angularVelocity;
            }
        }

        /// <summary>
        /// TransformVector also applies the room's scale, so in a room scaled ×2 the world velocity
        /// is twice the local one.
        /// </summary>
        public Vector3 velocity
        {
            get
            {
                return room.transform.TransformVector(device.velocity);
            }
        }

        /// <summary>
        /// Samples the history before returning, so reading the velocity also records it for this
        /// frame.
        /// </summary>
        public Vector3 localVelocity
        {
            get
            {
                TrackVelocity();
                return device.velocity;
            }
        }

        public float scale
        {
            get
            {
                return transform.lossyScale.y;
            }
        }

        /// <summary>
        /// Acts only when the destroyed layer is the one this device is in. If that layer is the
        /// player's own space, it logs an error and stays. Otherwise it tries to jump to the
        /// player's space, and if SpaceJump returns false it only switches the layer key to that
        /// space id.
        /// </summary>
        protected void OnLayerDestroyed(string badLayer)
        {
            if(deviceSr.value != badLayer)
            {
                return;
            }
            if(badLayer == player.room.spaceId)
            {
                Debug.LogError("The space (" + badLayer + ") your device (" + deviceType + ") is in was just deleted");
                return;
            }
            if(SpaceJump(player.room.spaceId))
            {
                return;
            }
            LayerJump(player.room.spaceId);
        }

        /// <summary>
        /// No-op when already on this layer. Otherwise it stores the key, publishes at once instead
        /// of waiting for Update, and announces the jump on ljCh.
        /// </summary>
        public void LayerJump(string layerKey)
        {
            if(deviceSr.value == layerKey)
            {
                return;
            }
            deviceSr.value = layerKey;
            UpdateNetwork();
            ljCh.Send(layerKey);
        }

        /// <summary>
        /// Resolves the id by sending a RoomCreateRequest synchronously and reading request.room
        /// back afterwards. Returns false when already in that space or when no room came back.
        /// </summary>
        public bool SpaceJump(string spaceId)
        {
            if(room != null && spaceId == room.spaceId)
            {
                return false;
            }
            RoomCreateRequest request = new RoomCreateRequest(player, spaceId);
            port.msg.Send("ws_SpRC_" + spaceId, request);
            if(request.room == null)
            {
                Debug.LogWarning("You are trying to jump to a space that doesn't exist: " + spaceId);
                return false;
            }
            return SpaceJump(request.room);
        }

        /// <summary>
        /// Order matters: leave the old room, attach to the new one, switch the layer to the new
        /// space id, run the SpaceJumped hook, and raise OnRoomChanged last so listeners see the
        /// device already in place. Returns true only when the room actually changed.
        /// </summary>
        public bool SpaceJump(RoomController newRoom)
        {
            if(room == newRoom)
            {
                return false;
            }
            if(newRoom == null)
            {
                Debug.LogError("Space jump request failure");
                return false;
            }
            if (room != null)
            {
                room.RemoveDevice(this);
            }
            room = newRoom;
            newRoom.AttachDevice(this);

            LayerJump(newRoom.spaceId);
            SpaceJumped();
            OnRoomChanged?.Invoke(newRoom);
            return true;
        }

        protected virtual void SpaceJumped()
        {
        }

        /// <summary>
        /// Clears deviceSr.value directly, without sending on the layer channel; the next Update
        /// publishes the empty value.
        /// </summary>
        public void DetachFromRoom()
        {
            if (room)
            {
                deviceSr.value = "";
                room.RemoveDevice(this);
                room = null;
            }
        }

        /// <summary>
        /// Null outside a room; otherwise the room chooses the partner.
        /// </summary>
        public DeviceController Partner
        {
            get
            {
                if(room == null)
                {
                    return null;
                }
                return room.GetPartner(this);
            }
        }

        public string InputRoute
        {
            get
            {
                return player.InputRoute + (int)deviceType;
            }
        }

        /// <summary>
        /// Replaces any existing tool. The copy is parented to this transform keeping its local
        /// pose, and it takes its edit permission from the player's current space when there is
        /// one.
        /// </summary>
        public void AttachTool(BaseToolController template)
        {
            DetachTool();
            tool = Instantiate(template, transform, false);
            tool.Attach(this, null);
            if(player.room != null)
            {
                tool.canEdit = player.room.space.canEdit;
            }
        }

        /// <summary>
        /// Clearing focus drops every key owned or captured by ToolControllers of the tool being
        /// destroyed.
        /// </summary>
        public void DetachTool()
        {
            if(tool == null)
            {
                return;
            }
            tool.Detach();
            focus.Clear();
            Destroy(tool.gameObject);
            tool = null;
        }

        /// <summary>
        /// Needs an attached tool first; a default-strength rumble follows the attachment.
        /// </summary>
        public void AttachToolHead(ToolHeadController template)
        {
            if(tool == null)
            {
                Debug.LogError("Can not attach tool head before a tool is assigned");
                return;
            }
            ((ToolBodyController)(object)tool).AttachToolHead(template);
            Rumble();
        }

        /// <summary>
        /// The focus entry is created before the tool check, so keys pressed without a tool still
        /// get one. The root tool always sees the event through OnModelInputEvent. The event then
        /// goes to the key's owner, or to the root tool if there is none, and the ToolController it
        /// returns becomes the owner for the key's later events. A captured key keeps its owner,
        /// and an Up event ends ownership.
        /// </summary>
        void OnInputEvent(InputEvent e, VR.DeviceType deviceType)
        {
            long key = e.GetKey();
            InputState state;

            if(!focus.TryGetValue(key, out state))
            {
                focus[key] = state = new InputState(e);
            }

            if(tool == null)
            {
                return;
            }



            state.e = e;
            tool.OnModelInputEvent(new InputArgs(e, tool.rootCursor));
            ToolController showInput = state.tool;
            if(showInput == null)
            {
                showInput = tool;
            }
            showInput = showInput.OnInputEvent(new InputArgs(e, tool.rootCursor));
            if(state.captured)
            {
                return;
            }
            if(e.action == InputEvent.Action.Up)
            {
                state.tool = null;
            }
            else
            {
                state.tool = showInput;
            }
        }

        /// <summary>
        /// A tool may claim a key with no owner or a key it already owns. Claiming marks it
        /// captured, so OnInputEvent stops reassigning it, even on Up. A claim on a key owned by
        /// another tool only logs that owner's name.
        /// </summary>
        public void CaptureInput(long key, ToolController tool)
        {
            InputState inputState;
            if(!focus.TryGetValue(key, out inputState))
            {
                focus[key] = inputState = new InputState();
            }
            if(inputState.tool == null || inputState.tool == tool)
            {
                inputState.tool = tool;
                inputState.captured = true;
                return;
            }
            Debug.LogError("CaptureInput failed: $" + inputState.tool.name + " owns event");
        }

        /// <summary>
        /// Only the owning tool can release a key; releasing clears both the owner and the capture
        /// flag. Keys with no entry are ignored.
        /// </summary>
        public void ReleaseInput(long key, ToolController tool)
        {
            InputState inputState;
            if(focus.TryGetValue(key, out inputState))
            {
                if(inputState.tool == tool)
                {
                    inputState.tool = null;
                    inputState.captured = false;
                    return;
                }
                Debug.LogError("ReleaseInput failed: $" + inputState.tool.name + " owns event");
            }
        }

        #region Velocity
        private ValueHistory<Vector3> m_velocityHistory = new ValueHistory<Vector3>() { deltaTimeLimit = 0.1f };
        public ValueHistory<Vector3> velocityHistory
        {
            get { TrackVelocity(); return m_velocityHistory;  }
        }

        /// <summary>
        /// Frame of the last sample; equal to Time.frameCount means this frame is already recorded.
        /// </summary>
        private int velocityHistoryUpdateFrame = 0;
        private bool velocityTrackingEnabled = false;
        public void StartVelocityTracking()
        {
            velocityTrackingEnabled = true;
            ResetVelocityTracking();
        }
        public void StopVelocityTracking()
        {
            velocityTrackingEnabled = false;
        }
        /// <summary>
        /// Setting the marker to the previous frame lets TrackVelocity take a sample in the current
        /// frame.
        /// </summary>
        private void ResetVelocityTracking()
        {
            m_velocityHistory.Clear();
            velocityHistoryUpdateFrame = Time.frameCount - 1;
        }
        /// <summary>
        /// Adds at most one sample per frame, paired with that frame's deltaTime.
        /// </summary>
        private void TrackVelocity()
        {
            if (!velocityTrackingEnabled || velocityHistoryUpdateFrame == Time.frameCount)
            {
                return;
            }
            velocityHistoryUpdateFrame = Time.frameCount;
            m_velocityHistory.AddValue(Time.deltaTime, device.velocity);
        }
        #endregion
    }
}
