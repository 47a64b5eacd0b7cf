/*
 * A VR variant of PlayerHud that is parented to the current room and kept in front of the player's
 * head. While active, each frame copies the head's local position and eases the HUD's rotation
 * toward the head's horizontal facing. Alignment snaps instantly on activation, on entering a
 * viewpoint, and when the first notification appears after none were showing. It also supplies the
 * VR notification prefab that the base class needs.
 */
using Jalvofen;
using UnityEngine;

namespace Wild
{
    class VRHud : PlayerHud
    {
        /// <summary>
        /// Scales the lerp factor. At the default 8 and 60 fps each frame moves about 0.13 of the
        /// way; Quaternion.Lerp clamps factors above 1, so long frames snap.
        /// </summary>
        static ConfigFloat configAlignmentSpeed = Config.RegisterFloat("Config.VRHUD.AlignmentSpeed", 8, 0, float.PositiveInfinity, "Speed at which hud aligns with the view direction");

        Transform head;
        Canvas canvas;
        bool hudActive;

        public void Init(Transform _head, PlayerController _playerController, bool active)
        {
            // Base Init calls the overridden OnRoomSwitch, so the HUD is reparented to the primary
            // room before head is assigned.
            Init(_playerController);

            gameObject.name = "VRHud";
            head = _head;
            notificationPrefab = WildspaceController.Instance.xrAssets.hudVRNotificationPrefab;

            if (!active)
            {
                DeactivateHud();
            }
            else
            {
                hudActive = true;
            }
        }

        /// <summary>
        /// Unity calls OnDisable, and so the base CleanUp, before this.
        /// </summary>
        private void OnDestroy()
        {
            ClearNotifications();
        }

        public void DeactivateHud()
        {
            SetCanvasActive(false);
            hudActive = false;
        }

        public void ActivateHud()
        {
            SetCanvasActive(true);
            hudActive = true;
            AlignHudImmediately();
        }

        /// <summary>
        /// The first child Canvas is looked up on first use and cached.
        /// </summary>
        void SetCanvasActive(bool value)
        {
            if(canvas == null)
                canvas = GetComponentInChildren<Canvas>();

            canvas.gameObject.SetActive(value);
        }

        private protected override void OnRoomSwitch(RoomController oldRoom, RoomController newRoom)
        {
            base.OnRoomSwitch(oldRoom, newRoom);
            // Reparents to the new room and resets the scale, so the head's local coordinates
            // apply within that room. This dereferences newRoom, so it must not be null.
            transform.parent = newRoom.transform;
            transform.localScale = Vector3.one;
            SetHudLayer(newRoom.space.gameObject.layer);
        }

        void SetHudLayer(int layer)
        {
            gameObject.SetLayerRecursively(layer);
        }

        private protected override void OnViewpointPresenceChanged(IViewpoint viewpoint)
        {
            base.OnViewpointPresenceChanged(viewpoint);
            if (viewpoint != null)
            {
                AlignHudImmediately();
            }
        }

        private void Update()
        {
            if (hudActive)
            {
                AlignHud();
            }
        }

        void AlignHud()
        {
            if (head != null)
            {
                transform.localPosition = head.localPosition;

                // Rotates the back vector by the head and flattens it onto the horizontal plane,
                // so the HUD's forward points back toward the viewer and ignores head pitch and
                // roll.
                var lookDirection = Vector3.ProjectOnPlane(head.localRotation * Vector3.back, Vector3.up);

                transform.localRotation = Quaternion.Lerp(transform.localRotation, Quaternion.LookRotation(lookDirection), Time.deltaTime * configAlignmentSpeed.Value);
            }
        }

        void AlignHudImmediately()
        {
            if (head != null)
            {
                transform.localPosition = head.localPosition;

                var lookDirection = Vector3.ProjectOnPlane(head.localRotation * Vector3.back, Vector3.up);

                transform.localRotation = Quaternion.LookRotation(lookDirection);
            }
        }

        private protected override void DisplayNotification(PlayerNotification notification)
        {
            // With nothing showing, the HUD snaps to the current view so a new notification
            // appears in front instead of swinging in.
            if (activeNotifications.Count == 0)
            {
                AlignHudImmediately();
            }

			base.DisplayNotification(notification);
		}
    }
}
