/*
 * Drives the camera tool head: on attach it binds a settings panel, follows the player's room, and
 * makes the trackpad context button spawn a camera at the cursor. Room events feed presentation
 * state into a tours controller. Once the space is ready, the room's viewpoint manager supplies a
 * viewpoint group, and that group decides whether the tours controller exists and whether the
 * settings panel goes to the partner tool. OnNewRoom moves every room subscription from one room
 * to the next, and Detach calls it with null to drop them. The slider and toggle buttons send
 * camera option values on the ws_CameraSettings channel.
 */
using UnityEngine;
using UnityEngine.UI;
using Jalvofen;
using Wild.Location;
using Wild.VRUI;
using TMPro;
using ISerializer = Port.ISerializer;
using static Wild.VRUI.ToolUI2VC;

namespace Wild
{
    internal class CameraSliderBtn : SliderButton
    {
        public CameraToolController.CameraToolOption option;

        /// <summary>
        /// Sends the slider's current delta once at start, so the setting is published before the
        /// user touches the slider.
        /// </summary>
        protected override void Start()
        {
            base.Start();
            CallToAction();
        }

        /// <summary>
        /// Each action posts this button's option with the current delta on ws_CameraSettings,
        /// after the base class has handled it.
        /// </summary>
        protected override void CallToAction()
        {
            base.CallToAction();
            port.msg.Send<CameraToolController.CameraToolOption, float>("ws_CameraSettings", option, delta);
        }
    }

    internal class CameraToggleBtn : ToggleButton
    {
        public CameraToolController.CameraToolOption option;

        /// <summary>
        /// Publishes the toggle's value once at start and then inverts on; starting with on true
        /// sends 0 and leaves on false.
        /// </summary>
        protected override void Start()
        {
            base.Start();
            CallToAction();
            on = !on;
        }

        /// <summary>
        /// The float encodes the toggle: 0 when on is true, 1 when it is false.
        /// </summary>
        protected override void CallToAction()
        {
            base.CallToAction();
            port.msg.Send<CameraToolController.CameraToolOption, float>("ws_CameraSettings", option, on ? 0f : 1f);
        }
    }

    internal sealed class CameraToolController : ToolHeadController
    {
        /// <summary>
        /// These values travel as the first argument of ws_CameraSettings messages, so renumbering
        /// them changes what the receivers get.
        /// </summary>
        public enum CameraToolOption
        {
            FOV = 0, Exposure = 1, LenseShift = 2, KeepUpright = 3
        }


        /// <summary>
        /// Single serializer instance, exposed through serializer; showTooltips is written on
        /// attach and after each spawn.
        /// </summary>
        private readonly CameraToolSerializer data = new CameraToolSerializer();

        public override ISerializer serializer { get { return data; } }

        [Header("References")]
        public Transform menuT;

        private RoomController activeRoom;
        private IViewpointManager activeViewpointManager;
        private UIPanelToolController uiPanel;
        private UIViewController uiView;
        private ToursController toursController;

        private enum CameraButton { Spawn = 0, NavPrev = 1, Present = 2, NavNext = 3 }

        private const int kUIOverlay_AddContext = 0;
        private static IconInfoPacked kUIIcon_AddContext = new IconInfoPacked(3, 0);

        private static LocalizedString howtoCameraTip = new LocalizedString("HowToCameraTip");

        public override void Attach(DeviceController device, CursorController cursor)
        {
            base.Attach(device, cursor);

            // The panel and view are built on the first attach only and reused on later attaches,
            // while the binding under the player id plus _trp is redone each time.
            if (uiPanel == null)
            {
                uiView = new UIViewController();
                uiView.uiViewId = "TO";
                uiPanel = new UIPanelToolController(cursor.player, "gts_showcamera");
                uiPanel.Contents = uiView;
            }
            var panelId = player.Id + "_trp";
            uiPanel.Bind(panelId);


            toolBody.SetHelpVideoURL("https://downloads.vendor.example/product/help/CAMERA", (string)howtoCameraTip);

            player.OnRoomSwitch += OnRoomSwitch;
            // A tours controller left over from an earlier attach is registered again here; on a
            // first attach UpdateViewpointGroup creates it later.
            if (toursController != null)
                Singleton<WildspaceController>.Instance.RegisterInterface("TO", toursController);
            // Hooks the primary room at once instead of waiting for a room switch.
            OnNewRoom(player.primaryRoom);

            // Tooltips stay on until the camera tool is recorded as learned for this user, which
            // SpawnCamera does.
            data.showTooltips = !PlayerController.GetCameraToolLearned(port.userid);

            toolBody.ContextAction = new VRToolController.SimpleTrackpadButtonDownAction(SpawnCamera, kUIIcon_AddContext);
        }


        /// <summary>
        /// Passing null to OnNewRoom also clears the presentation state and the viewpoint manager
        /// before the tours interface is unregistered.
        /// </summary>
        public override void Detach()
        {
            device.player.OnRoomSwitch -= OnRoomSwitch;
            OnNewRoom(null);

            Singleton<WildspaceController>.Instance.UnregisterInterface("TO");

            base.Detach();
        }


        void OnNewRoom(RoomController newRoom)
        {
            // Handlers leave the old room before the new room is hooked, so switching to the same
            // room still leaves exactly one copy of each handler.
            if (activeRoom)
            {
                activeRoom.OnPresentationRoleChanged -= OnPresentationRoleChanged;
                activeRoom.space.OnPresentationStateChanged -= OnPresentationStateChanged;

                // Unsubscribe from nav events...
                if (toursController != null)
                    activeRoom.OnViewpointNav -= toursController.UpdateActiveViewId;
            }

            activeRoom = newRoom;

            if (newRoom)
            {
                newRoom.OnPresentationRoleChanged += OnPresentationRoleChanged;
                newRoom.space.OnPresentationStateChanged += OnPresentationStateChanged;
                if (toursController != null)
                    newRoom.OnViewpointNav += toursController.UpdateActiveViewId;
                UpdatePresentationState(newRoom);

                var space = newRoom.space;
                // The viewpoint manager is read only from a ready space; otherwise OnSpaceReady
                // does it once the space is ready.
                if (space.isReady)
                {
                    UpdateViewpointManager();
                }
                else
                {
                    space.OnSpaceReady += OnSpaceReady;
                }
            }
            else
            {
                // With no room, presentation is reported inactive and the manager is dropped; if
                // one was set, this also sends null to the partner tool.
                UpdatePresentationState(false, false);
                SetViewpointManager(null);
            }
        }


        void OnRoomSwitch(RoomController oldRoom, RoomController newRoom)
        {
            OnNewRoom(newRoom);
        }


        /// <summary>
        /// Does nothing until a tours controller exists; UpdateViewpointGroup pushes the current
        /// state when it creates one.
        /// </summary>
        void UpdatePresentationState(bool presentationActive, bool isPresenter)
        {
            toursController?.SetPresentationState(presentationActive, isPresenter);
        }


        void UpdatePresentationState(RoomController room)
        {
            UpdatePresentationState(room.space.PresentationActive, room.IsPresenter);
        }


        /// <summary>
        /// Each event carries only the changed half, so the other half is read from the active
        /// room.
        /// </summary>
        void OnPresentationRoleChanged(bool isPresenter)
        {
            UpdatePresentationState(activeRoom.space.PresentationActive, isPresenter);
        }


        void OnPresentationStateChanged(bool presentationActive)
        {
            UpdatePresentationState(presentationActive, activeRoom.IsPresenter);
        }

        /// <summary>
        /// On the first non-null default group, creates the tours controller, registers it under
        /// TO, hooks the active room's nav events and pushes the current presentation state. It
        /// then sends the panel to the partner. A null group, including when there is no manager,
        /// sends null instead.
        /// </summary>
        void UpdateViewpointGroup()
        {
            var group = activeViewpointManager?.GetDefaultViewpointGroup(true);
            if (group != null)
            {
                if (toursController == null)
                {
                    toursController = new ToursController();
                    toursController.Init(player);
                    Singleton<WildspaceController>.Instance.RegisterInterface("TO", toursController);

                    if (activeRoom)
                    {
                        // Subscribe to nav events...
                        activeRoom.OnViewpointNav += toursController.UpdateActiveViewId;

                        UpdatePresentationState(activeRoom);
                    }
                }


                // Rebuilds the panel if it is missing and reattaches the view before handing it
                // over.
                if (uiPanel == null)
                {
                    uiPanel = new UIPanelToolController(cursor.player, "gts_showcamera");
                }
                uiPanel.Contents = uiView;
                toursController.ViewpointGroup = group;
                SendPartnerMessage("ws_Attach_ToolSettings", uiPanel);
            }
            else
            {
                SendPartnerMessage("ws_Attach_ToolSettings", null);
            }
        }


        void SetViewpointManager(IViewpointManager viewpointManager)
        {
            // Setting the same manager again does nothing; a change moves the OnUpdated
            // subscription and refreshes the group once.
            if (viewpointManager != activeViewpointManager)
            {
                if (activeViewpointManager != null)
                {
                    activeViewpointManager.OnUpdated -= UpdateViewpointGroup;
                }

                activeViewpointManager = viewpointManager;
                if (viewpointManager != null)
                {
                    viewpointManager.OnUpdated += UpdateViewpointGroup;
                }

                UpdateViewpointGroup();
            }
        }
 
        
        void UpdateViewpointManager()
        {
            // A missing room gives a null manager, which clears the group.
            SetViewpointManager(device.room?.space.ViewpointManager);
        }

        /// <summary>
        /// One-shot handler: it unsubscribes itself before reading the manager of the now-ready
        /// space.
        /// </summary>
        void OnSpaceReady()
        {
            device.room.space.OnSpaceReady -= OnSpaceReady;
            UpdateViewpointManager();
        }


        /// <summary>
        /// Turns the spawned camera -45 degrees about x and 180 degrees about y relative to the
        /// cursor.
        /// </summary>
        static readonly Quaternion s_SpawnRotation = Quaternion.Euler(-45f, 180f, 0);

        /// <summary>
        /// Converts the cursor pose into space-local coordinates and asks the space to create a
        /// camera there. The scale offsets room scale against space scale using only the x axis: a
        /// room scale of 2 with a space scale of 0.5 gives 4. Spawning also marks the tool learned
        /// and hides tooltips.
        /// </summary>
        void SpawnCamera()
        {
            var room = player.room;
            var space = room.space;

            var cursorT = rootCursor.transform;
            var spaceT = space.spaceTransform;
            var roomT = room.transform;

            s_createCameraOptions.localTransform.translation = spaceT.InverseTransformPoint(cursorT.position);
            s_createCameraOptions.localTransform.rotation = spaceT.InverseTransformRotation(cursorT.TransformRotation(s_SpawnRotation));
            s_createCameraOptions.localTransform.scale = Vector3.one * (roomT.lossyScale.x / spaceT.lossyScale.x);
            s_createCameraOptions.requestThumbnailUpdate = true;

            space.CreateCamera(s_createCameraOptions);

            data.showTooltips = false;
            PlayerController.SetCameraToolLearned(true, port.userid);
        }
        /// <summary>
        /// Shared by every instance; each spawn overwrites all four fields before use.
        /// </summary>
        static CreateCameraOptions s_createCameraOptions = new CreateCameraOptions();

    }
}
