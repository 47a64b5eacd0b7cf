/*
 * Runs a navigation bar for a session whose player presence is either desktop or VR. It toggles
 * the bar along with cursor lock, fullscreen, voice and push-to-talk keys, a per-user shortcut
 * overlay, and two lazily created UI view panels. Init subscribes to the message router, presence
 * changes, login state and window fullscreen events, and applies their current values once.
 * OnDestroy removes those subscriptions. Presence changes also drive push-to-talk: entering VR
 * saves the desktop setting and sends false, and returning to desktop from VR sends the saved
 * value back.
 */
using System;
using Port;
using UnityEngine;
using Transform = UnityEngine.Transform;
using UnityEngine.UI;
using Jalvofen;
using TMPro;

namespace Wild
{
    public class NavBarScreenVR : NavBarScreenBase
    {
        [SerializeField]
        private GameObject overlayOn;
        [SerializeField]
        private Image fullscreenIcon;
        [SerializeField]
        private Sprite maximizeScreenIcon;
        [SerializeField]
        private Sprite minimizeScreenIcon;
        [SerializeField]
        private GameObject shortcutOverlay;
        [SerializeField]
        private GameObject infoButton;
        [SerializeField]
        private GameObject pushToTalkShort;
        [SerializeField]
        private GameObject vrOn;
        [SerializeField]
        private PlayerController.Presence playerPresence;
        /// <summary>
        /// Push-to-talk value captured on switching to VR and sent again when presence returns from
        /// VR to desktop.
        /// </summary>
        private bool desktopPushToTalkSetting;

        /// <summary>
        /// Reading reports only the shortcut overlay's state. Writing sets both the overlay and its
        /// overlayOn indicator, so they never drift apart.
        /// </summary>
        private bool ShortcutOverlayEnabled
        {
            get
            {
                return this.shortcutOverlay.activeSelf;
            }
            set
            {
                this.shortcutOverlay.SetActive(value);
                this.overlayOn.SetActive(value);
            }
        }

        public override void Init(ScreenUI screen)
        {
            base.Init(screen);

            // ToggleScreen flips whatever visibility base.Init left, so recording mode starts the
            // bar in the opposite state.
            if (WildspaceConfig.RecordingMode)
            {
                ToggleScreen();
            }


            port.msg.Add<InputEvent>("ws_inputK_", new Port.Msg.Router.Handler<InputEvent>(OnKeyboardInput));
            // Applies the current presence before subscribing. Nothing changes if it equals the
            // serialized playerPresence, because the handler only acts on a difference.
            OnPresenceUpdated(WildspaceController.presence);
            WildspaceController.OnPresenceUpdated += OnPresenceUpdated;
            port.OnLoginStateChanged += PortLoginState;
            // Loads the saved overlay setting for port.userid now, and again on each successful
            // login through PortLoginState.
            UpdateUserState();
            Jalvofen.Singleton<WildspaceController>.Instance.windowManager.OnToggleFullScreen += OnWindowFullScreenToggled;
            // Syncs the fullscreen icon with the window's current state, since the event only
            // reports later changes.
            OnWindowFullScreenToggled(Jalvofen.Singleton<WildspaceController>.Instance.windowManager.FullScreen);
        }

        /// <summary>
        /// Undoes each subscription made in Init, so events no longer reach a destroyed component.
        /// </summary>
        protected override void OnDestroy()
        {
            Jalvofen.Singleton<WildspaceController>.Instance.windowManager.OnToggleFullScreen -= OnWindowFullScreenToggled;
            WildspaceController.OnPresenceUpdated -= OnPresenceUpdated;
            port.msg.Remove<InputEvent>("ws_inputK_", new Port.Msg.Router.Handler<InputEvent>(OnKeyboardInput));
            if (port != null)
            {
                port.OnLoginStateChanged -= PortLoginState;
            }
            base.OnDestroy();
        }
        private void PortLoginState(Port.LoginState loginState)
        {
            // Only a successful login reloads user settings; other login states leave the overlay
            // as it is.
            if (loginState.state == Port.LoginState.State.LoginSuccess)
            {
                UpdateUserState();
            }
        }

        private void UpdateUserState()
        {
            ShortcutOverlayEnabled = PlayerController.GetSavedShortcutOverlaySettings(port.userid);
        }

        public override void ExitSpace()
        {
            // Leaves fullscreen before the base exit runs.
            ExitFullscreen();
            base.ExitSpace();
        }

        public void OnKeyboardInput(InputEvent e)
        {
            // All shortcuts are ignored while the main menu is overlaid.
            if (ScreenUI.mainMenuOverlayed) return;
            if (this.playerPresence == PlayerController.Presence.Desktop && e.GetKey() == InputKey.UNITY)
            {
                // The cast relies on InputKey.UNITY events being UnityInputEvent instances.
                UnityInputEvent unityEvent = (UnityInputEvent)e;
                if (unityEvent.keyType == KeyboardInputController.UnityKeyType.Start)
                {
                    // Push-to-talk follows the key: Down starts talking and Up stops. This only
                    // happens while the setting is on and the presence is desktop.
                    if (this.pushToTalkSettingEnabled)
                    {
                        if (e.action == InputEvent.Action.Down)
                        {
                            OnPushTalkButtonDown();
                        }
                        else if (e.action == InputEvent.Action.Up)
                        {
                            OnPushTalkButtonUp();
                        }
                    }
                }
                else if (unityEvent.keyType == KeyboardInputController.UnityKeyType.V)
                {
                    if (e.action == InputEvent.Action.Down)
                    {
                        ToggleVoice();
                    }
                }
            }

            // H and M are checked whatever the presence, so they work in VR as well as on desktop.
            if (e.GetKey() == InputKey.KEYBOARD && ((KeyboardInputEvent)e).keycode == KeyCode.H)
            {  
                if (e.action == InputEvent.Action.Down)
                {
                    this.ToggleScreen();
                }
            }

            if (e.GetKey() == InputKey.KEYBOARD && ((KeyboardInputEvent)e).keycode == KeyCode.M)
            {
                if (e.action == InputEvent.Action.Down)
                {
                    this.ToggleVoice();
                }
            }
        }

        public void ToggleShortcutOverlay()
        {
            // The new value is shown and then saved under the current user id, so UpdateUserState
            // restores it at the next login.
            bool overlayEnabled = !ShortcutOverlayEnabled;
            ShortcutOverlayEnabled = overlayEnabled;
            PlayerController.SetSavedShortcutOverlaySettings(overlayEnabled, port.userid);
        }

        public void ToggleFullscreen()
        {
            // Chooses the action from the window manager's actual state rather than from the icon.
            if (Jalvofen.Singleton<WildspaceController>.Instance.windowManager.FullScreen == true)
            {
                ExitFullscreen();
            }
            else
            {
                EnterFullscreen();
            }
        }

        protected override void OnPushTalkSetting(bool pttEnabled)
        {
            base.OnPushTalkSetting(pttEnabled);
            // The push-to-talk hint is shown only while push-to-talk is on.
            pushToTalkShort.SetActive(pttEnabled);
        }

        public void OnWindowFullScreenToggled(bool fullScreen)
        {
            // The icon shows the available action: minimize while fullscreen, maximize otherwise.
            fullscreenIcon.sprite = fullScreen ? minimizeScreenIcon : maximizeScreenIcon;
        }

        private void ToggleScreen()
        {
            this.SetScreenActive(!navBarActive);
        }

        private void EnterFullscreen()
        {
            Jalvofen.Singleton<WildspaceController>.Instance.windowManager.FullScreen = true;
 
        }

        private void ExitFullscreen()
        {
            Jalvofen.Singleton<WildspaceController>.Instance.windowManager.FullScreen = false;
        }
        /// <summary>
        /// Example: on desktop with push-to-talk on, switching to VR stores true and sends false.
        /// Switching back to desktop then sends true. Any other transition only updates
        /// playerPresence and the vrOn indicator.
        /// </summary>
        private void OnPresenceUpdated(PlayerController.Presence presence)
        {
            PlayerController.Presence prevPresence = playerPresence;
            if(prevPresence != presence)
            {
                playerPresence = presence;
                vrOn.SetActive(presence == PlayerController.Presence.VR);
                if(presence == PlayerController.Presence.VR)
                {
                    desktopPushToTalkSetting = pushToTalkSettingEnabled;
                    port.msg.Send("ws_pushTalkSetting", false);
                } else if(presence == PlayerController.Presence.Desktop && prevPresence == PlayerController.Presence.VR)
                {
                    port.msg.Send("ws_pushTalkSetting", desktopPushToTalkSetting);
                }
            }
        }
        protected override void SetScreenActive(bool active)
        {
            base.SetScreenActive(active);
            // A visible bar frees and shows the cursor; a hidden bar locks and hides it.
            UnityEngine.Cursor.lockState = (active) ? CursorLockMode.None : CursorLockMode.Locked;
            UnityEngine.Cursor.visible = active;
            // Broadcasts the new visibility so other listeners can follow the lock state.
            port.msg.Send("ws_LockScreen", active);
        }

        /// <summary>
        /// The first call instantiates the avatar customization prefab under uivcTransform. It
        /// registers the host id under the alias "AVUI" and binds the view to the host. Later calls
        /// only toggle the view's active state. If the prefab has no UIViewVC, the call logs and
        /// returns with uivc still null, so the next call instantiates again.
        /// </summary>
        public void ToggleAvatarEditor()
        {
            if (!uivc)
            {
                var uivcObject = GameObject.Instantiate(Singleton<WildspaceController>.Instance.globalAssets.avatarCustomizationUIViewVC, uivcTransform);
                uivc = uivcObject.GetComponent<UIViewVC>();
                if(!uivc)
                {
                    Debug.LogError("No UIViewVC found", uivcObject);
                    return;
                }
                Singleton<WildspaceController>.Instance.RegisterInterfaceAlias(this.uivcHost.id, "AVUI");
                this.uivcHost.VC = uivc;
            }
            else
                uivc.gameObject.SetActive(!uivc.gameObject.activeSelf);
        }

        /// <summary>
        /// Works like ToggleAvatarEditor with the proto UI prefab under protoUITransform, but
        /// registers no alias.
        /// </summary>
        public void ToggleProtoUI()
        {
            if (!protouivc)
            {
                var uivcObject = GameObject.Instantiate(Singleton<WildspaceController>.Instance.globalAssets.protoUIViewVC, protoUITransform);
                protouivc = uivcObject.GetComponent<UIViewVC>();
                if (!protouivc)
                {
                    Debug.LogError("No UIViewVC found", uivcObject);
                    return;
                }
                this.protouivcHost.VC = protouivc;
            }
            else
                protouivc.gameObject.SetActive(!protouivc.gameObject.activeSelf);
        }

        public Transform uivcTransform;
        UIViewVC uivc;
        /// <summary>
        /// Fixed host ids, one per panel.
        /// </summary>
        private UIViewVCLocalHost uivcHost = new UIViewVCLocalHost("navuivc");

        public RectTransform protoUITransform;
        UIViewVC protouivc;
        private UIViewVCLocalHost protouivcHost = new UIViewVCLocalHost("protouivc");

        private void Update()
        {
            // Both hosts are updated every frame, whether or not a view has been bound yet.
            uivcHost.Update();
            protouivcHost.Update();
        }
    }
}
