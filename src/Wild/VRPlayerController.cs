/*
 * Extends the player controller for headset use: Init adds a keyboard, applies the current headset
 * and presence state, and then subscribes to their change events, which OnDestroy undoes. Headset
 * presence drives the head camera mode and the VR HUD, while VR presence sets the LOD bias and
 * turns a desktop tour camera off or on. Entering a room without a real space shows a shared
 * notification asking the user to select a space, and entering a real space removes it.
 */
namespace Wild {
    using UnityEngine;
    using static Wild.Wildspace;
    //using Port.Hub;
    using Jalvofen;

    public class VRPlayerController : PlayerController
    {
        /// <summary>
        /// Applied to QualitySettings.lodBias while in VR, with a default of 2 in the range 0 to
        /// infinity; any other presence resets the bias to 1.
        /// </summary>
        static ConfigFloat configVRLODBias = Config.RegisterFloat(
            "Feature.PropLOD.VRLODBias",
            2,
            0,
            float.PositiveInfinity,
            "LOD bias used when in VR mode"
        );

        private static Notification selectSpaceNotification;
        /// <summary>
        /// Created lazily and shared by all instances, so the add and remove calls refer to the
        /// same notification.
        /// </summary>
        private static Notification SelectSpaceNotification {
            get {
                if (selectSpaceNotification == null) {
                    selectSpaceNotification = new Notification(
                        Wild.Location.Text.At("SelectSpaceToBegin"),
                        "",
                        NotificationTargets.HMD,
                        NotificationLevel.Critical,
                        priority: 0);
                }
                return selectSpaceNotification;
            }
        }

        /// <summary>
        /// Init sets this to true, so afterwards the head camera mode follows headset presence and
        /// not OnPresenceUpdated.
        /// </summary>
        private bool tieCameraModeToHeadsetPresence = false;

        private DesktopTourCamera tourCamera;

        private int validHeadPoseCount = 0;
        private bool focusLost = false;

        private KeyboardController keyboard;

        private VRHud vrHud;

        private bool tourCameraEnabled = false;

        public override void Init() {
            base.Init();

            this.keyboard = gameObject.AddComponent<KeyboardController>();
            this.keyboard.Init(this);

            // Set before the XR_OnHMDPresence call below, so that first call already sets the
            // camera mode.
            tieCameraModeToHeadsetPresence = true;

            XR_OnHMDPresence(WildspaceController.hmdPresence);
            WildspaceController.OnHMDPresence += XR_OnHMDPresence;

            SetPresence(WildspaceController.presence);
            WildspaceController.OnPresenceUpdated += SetPresence;
            OnRoomSwitch += OnRoomSwitched;
        }

        protected override void OnNewPoses(DevicesEvent ev) {
            if(presenceState != Presence.VR) {
                return;
            }

            UpdatePlayerDevices(ev);

            // Recentering happens while the count is 0, 1 or 2, so three valid head poses cause
            // recenters after each reset.
            const int kMaxRecenters = 2;
            if(validHeadPoseCount <= kMaxRecenters && ev.head.online && ev.head.validPose && WildspaceController.hmdPresence) {
                Recenter();
                ++validHeadPoseCount;
            }
        }

        /// <summary>
        /// Creates the tour camera the first time it is enabled and keeps it disabled until its
        /// Init has run.
        /// </summary>
        private void EnableTourCamera(bool enable) {
            if (tourCameraEnabled != enable) {
                if (enable && !tourCamera) {
                    var tourCameraObj = new GameObject("Tour Camera");
                    tourCameraObj.transform.parent = transform;
                    tourCamera = tourCameraObj.AddComponent<DesktopTourCamera>();
                    tourCamera.enabled = false;
                    tourCamera.Init(this);
                }
                tourCamera.enabled = enable;
                tourCameraEnabled = enable;
            }
        }

        protected override void OnPresenceUpdated(Presence presence) {
            if(presence == Presence.VR) {
                QualitySettings.lodBias = configVRLODBias.Value;

                EnableTourCamera(false);
            }
            else {
                QualitySettings.lodBias = 1.0f;
                EnableTourCamera(true);
            }

            if(!tieCameraModeToHeadsetPresence) {
                head.SetCameraMode(presence);
            }
        }

        protected override void SwitchToRoom(RoomController room) {
            base.SwitchToRoom(room);

            // A room with no space, or with the null space, counts as no space having been chosen.
            SpaceController spaceController = room?.space;
            if (spaceController && !spaceController.isNullSpace) {
                OnEnterWorkSpace();
                Wildspace.Events.SendRemoveNotification(SelectSpaceNotification, true);
            } else {
                keyboard.Layout = Keyboard.Layout.Default;
                Wildspace.Events.SendAddNotification(SelectSpaceNotification, true);
            }

            if (this.toolMode == Tool.Mode.WorkSpace) {
                SelectDefaultTool();
            }
        }

        private void OnEnterWorkSpace() {
            keyboard.Layout = Keyboard.Layout.Default;
        }

        private void OnRoomSwitched(RoomController oldRoom, RoomController newRoom) {
            // The HUD is built only once, on the first switch into a non-null room, and is
            // parented under the current room.
            if(vrHud == null && newRoom != null) {
                var wildspace = WildspaceController.Instance;
                vrHud = GameObject
                        .Instantiate(wildspace.xrAssets.VRHudPrefab, room.transform).GetComponent<VRHud>();
                
                vrHud.Init(head.transform, wildspace.playerController, WildspaceController.hmdPresence);
            }
        }

        private void XR_OnHMDPresence(bool present) {
            if(tieCameraModeToHeadsetPresence) {
                head.SetCameraMode(present ? Presence.VR : Presence.Desktop);
            }

            // The HUD is activated only once a room is set; removing the headset deactivates it
            // whenever it exists.
            if(present) {
                if(vrHud != null && room != null) {
                    vrHud.ActivateHud();
                }
            }
            else if(vrHud != null) {
                vrHud.DeactivateHud();
            }

            // When the headset is removed in a space that asks for it, the count is reset, so
            // OnNewPoses recenters again on the next valid poses.
            if (!present) {
                var space = primaryRoom?.space;
                if(space != null && space.recenterOnHmdPresence) {
                    validHeadPoseCount = 0;
                }
            }
        }

        /// <summary>
        /// Unhooks the events subscribed in Init and withdraws the shared notification before the
        /// base cleanup.
        /// </summary>
        protected override void OnDestroy() {
            WildspaceController.OnPresenceUpdated -= SetPresence;
            WildspaceController.OnHMDPresence -= XR_OnHMDPresence;
            Wildspace.Events.SendRemoveNotification(SelectSpaceNotification, true);
            OnRoomSwitch -= OnRoomSwitched;

            base.OnDestroy();
        }
    }
}
