/*
 * Turns presses and drags on a camera's settings panel into shared-content changes for one camera
 * entry, identified by contentId. Init must run first. It stores the id, the live Port.Camera and
 * the follow transform, and routes each child CameraSwitchable press to OnSwitchPress.
 * CameraSettingsVC calls AddSetting for each spawned setting button. A setting button locks the
 * camera on press, pushes value updates while held, and on release records one undo step from a
 * clone taken at press. Grabbing the panel itself locks the camera, and dragging sends the panel's
 * pose re-expressed relative to the follow transform.
 */
using Port;
using System;
using System.IO;
using UnityEngine;
using Transform = UnityEngine.Transform;


namespace Wild
{
    public class CameraSettingsAbilities : Grabbable
    {
        /// <summary>
        /// Holds the lock taken when a panel drag starts; while it has a value, further grabs do
        /// not request another lock.
        /// </summary>
        private LockState? myLock = null;
        private Transform followTransform = null;

        private string contentId;
        private Port.Camera content;
        /// <summary>
        /// Clone of content taken when a setting is pressed, used as the "before" state of the undo
        /// step recorded on release; null until the first press.
        /// </summary>
        private Port.Camera startContent;

        [Header("Other Abilities")]
        [SerializeField] CameraOpenSettingsSwitchable settingsButton; // Used to close panel

        CameraSwitchable[] cameraSwitches;

        public void Init(string contentId, Port.Camera content, Transform followTransform)
        {
            this.contentId = contentId;
            this.content = content;
            this.followTransform = followTransform;

            // Only switches found below this object when Init runs get the handler, and each one's
            // OnPress is replaced rather than added to.
            cameraSwitches = gameObject.GetComponentsInChildren<CameraSwitchable>();
            for(int i = 0; i < cameraSwitches.Length; i++)
            {
                cameraSwitches[i].OnPress = OnSwitchPress;
            }
        }

        public override void OnGrabDown(CursorController cursor)
        {
            base.OnGrabDown(cursor);
            // The base grab decides whether a drag actually started; the lock is requested only
            // then, and only once until StopDrag clears myLock.
            if (dragging)
            {
                if (!myLock.HasValue)
                    myLock = port.Lock(contentId, LockLevel.self);
            }
        }
        protected override void StopDrag(bool cancel = false)
        {
            base.StopDrag(cancel);

            // A cancelled drag keeps both the lock and myLock, so the next grab does not lock
            // again; only a completed drag releases it.
            if (!cancel)
            {
                port.Unlock(contentId);
                myLock = null;
            }
        }


        private void OnSwitchPress(Switchable sender)
        {
            // The sender must be a CameraSwitchable; for any other type the cast yields null and
            // reading cameraButtonType throws.
            WildCamera.CameraButtonType type = (sender as CameraSwitchable).cameraButtonType;
            switch (type)
            {
                case WildCamera.CameraButtonType.CLOSE:
                    settingsButton.SetOpen(false);
                    break;
                case WildCamera.CameraButtonType.SNAPSHOT:
                    // A snapshot both messages "ws_TakePhoto" with the camera id and notifies the
                    // crowd with "ws_PhotoEffect", so other participants also see the photo
                    // effect.
                    port.msg.Send("ws_TakePhoto", contentId);
                    port.NotifyCrowd("ws_PhotoEffect", contentId);
                    break;
                default:
                    break;
            }
        }

        #region Setting Management
        public void AddSetting(CameraSettingButtonVC button)
        {
            // The button must carry a CameraSwitchable on the same GameObject; all three of its
            // handlers are assigned here, replacing any earlier ones.
            CameraSwitchable switchable = button.gameObject.GetComponent<CameraSwitchable>();
            switch (button.optionType)
            {
                case WildCamera.Options.GI: // The only settings that has a simple toggle
                    // The lambda captures button so the toggle knows its option type; for GI the
                    // whole change happens on press, and release still records the undo step.
                    switchable.OnPress = (sender) => { OnPressToggleSetting(sender, button.optionType); };
                    break;
                default:
                    switchable.OnPress = OnPressSetting;
                    break;
            }
            switchable.OnRelease = OnReleaseSetting;
            // Every value change is forwarded with its button's option type, so one
            // OnUpdateSetting serves all sliders.
            switchable.OnValueUpdate = (Switchable sender, float v) => { OnUpdateSetting(button.optionType, v); };
        }

        // We need OnPress/OnRelease events to track how long it was pressed for each setting (just like undoing a continuous slider)
        // OnPress - Save initial state and lock the camera
        // OnRelease - Record undo/redo using both states

        private void OnPressSetting(Switchable sender)
        {
           // The clone must be taken before any value update arrives, otherwise the undo step
           // would start from an already changed state.
           startContent = (Port.Camera)content.Clone();
           port.Lock(contentId, LockLevel.self);
        }
        private void OnPressToggleSetting(Switchable sender, WildCamera.Options optionType) // Only used for GI now
        {
            // Save initial state
            startContent = (Port.Camera)content.Clone();
            port.Lock(contentId, LockLevel.self);

            // Send update
            CameraUpdate update = new CameraUpdate(contentId);
            Port.CameraSettings oldSettings = content.settings;

            switch (optionType)
            {
                case WildCamera.Options.GI:
                    // giEnabled is a float used as a flag: values above 0.5 count as on, so 0.7
                    // becomes 0 and 0.2 becomes 1.
                    oldSettings.giEnabled = oldSettings.giEnabled > 0.5f ? 0.0f : 1.0f; // Toggle it
                    break;
            }
            update.settings = oldSettings;

            port.UpdateContent(update);
        }
        private void OnReleaseSetting(Switchable sender)
        {
            // Pairs the clone taken at press with content as it stands at release, so a long
            // slider drag undoes in a single step.
            AddAction(startContent.content, content.content);
            port.Unlock(contentId);
        }
        private void AddAction(Port.ContentUpdate oldContent, Port.ContentUpdate newContent)
        {
            UndoRedoAction action = new ContentChangeAction(oldContent, newContent, Wildspace.Actions.SETTING);
            Wildspace.Events.SendUndoRedoAction(port.msg, action);
        }

        private void OnUpdateSetting(WildCamera.Options optionType, float amount)
        {
            CameraUpdate update = new CameraUpdate(content.id);
            // Only the field matching optionType is overwritten with amount; any other option, GI
            // included, falls through and the settings are sent unchanged.
            Port.CameraSettings settings = content.settings;

            switch (optionType)
            {
                case WildCamera.Options.FOV:
                    settings.FOV = amount;
                    break;
                case WildCamera.Options.ASPECT:
                    settings.aspectRatio = amount;
                    break;
                case WildCamera.Options.LENS_SHIFT:
                    settings.lensShift = amount;
                    break;
            }
            update.settings = settings;

            port.UpdateContent(update);
        }
        #endregion Setting Management

        protected override void SendTransform(Vector3 newPos, Quaternion newRot, Vector3 newLocalScale)
        {
            // newPos and newRot arrive in this object's parent space; going through world space
            // into followTransform's local space makes the stored pose relative to the followed
            // object. Scale is passed on without conversion.
            newPos = followTransform.InverseTransformPoint(transform.parent.TransformPoint(newPos));
            newRot = followTransform.InverseTransformRotation(transform.parent.TransformRotation(newRot));
            // Settings are copied through the constructor so that only transform changes and the
            // rest of the current settings travel with the update.
            Port.CameraSettings settings = new Port.CameraSettings(content.settings);
            settings.transform = new Port.Transform
            {
                position = newPos.PortVec(),
                rotation = newRot.PortVec(),
                scale = PortSdk.PortVec(newLocalScale),
            };

            CameraUpdate u = new CameraUpdate(contentId);
            u.settings = settings;

            port.UpdateContent(u);
        }

        #region Duplication

        private void OnFileUploaded(UploadFileOutput resp, Error err, Vector3 spawnPos, Vector3 spawnScale, Quaternion spawnRot)
        {

        }
        #endregion Duplication

        private string GetFilename()
        {
            return Path.GetRandomFileName().Replace(".", String.Empty);
        }
    }
}
