/*
 * Builds the central menu's buttons at startup from the globally configured menu item list, wires
 * some of those buttons by id to handlers, and binds a mute checkbox to the audio settings view
 * and controller. Most handlers send a short message through the port messaging object, and the
 * exit handler raises a space switch request. Start must run InitializeMenuItems before
 * BindMenuItems, because the click wiring looks buttons up in the dictionary that initialization
 * fills. SyncCentralMenu is called from outside with a serialized state and applies it to the
 * avatar button, the animator's "Enable" flag and the parent panel's cursor scale, using the panel
 * and avatar button cached during Start.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Wild
{
    internal class CentralMenuUIBinding : UIViewBinder
    {
        /// <summary>
        /// Id of the avatar entry. It is used both to remember the avatar button during
        /// initialization and to wire its click, so the menu asset must use exactly this id for the
        /// avatar toggle and visibility sync to apply.
        /// </summary>
        private const string CMAvatar = "CM.Avatar";

        [SerializeField, Header("VC Binding References")]
        private CheckboxVC inputDeviceMuted;

        [SerializeField, Header("References")]
        public Animator centralMenuAnimator;
        [SerializeField]
        private RectTransform mainMenuGroupTransform;
        [SerializeField]
        private GameObject centralMenuButtonPrefab;
        /// <summary>
        /// Maps each menu item id from the asset to its instantiated button. InitializeMenuItems
        /// fills it and BindMenuItemButtonVC reads it. A duplicate id in the asset makes
        /// Dictionary.Add throw, which stops the loop at that entry.
        /// </summary>
        private Dictionary<string, GameObject> currentMenuItems;
        /// <summary>
        /// Stays null when no entry has the avatar id, and SyncCentralMenu then skips the avatar
        /// visibility step.
        /// </summary>
        private GameObject avatarButton;
        /// <summary>
        /// Taken from the parent object in Start. It is null if the parent has no UIPanelVC, and
        /// SyncCentralMenu checks for that before setting the cursor scale.
        /// </summary>
        private UIPanelVC panel;

        // Bindings
        private IAudioSettingsView settingsView;
        private IAudioSettingsController settingsController;

        /// <summary>
        /// Expects the parent to carry a RectTransform for the pivot change. The panel is cached
        /// before the buttons are built.
        /// </summary>
        private void Start()
        {
            var parentTransform = transform.parent;
            parentTransform.GetComponent<RectTransform>().pivot = new Vector2(0.5f, 0.5f);
            panel = parentTransform.GetComponent<UIPanelVC>();
            InitializeMenuItems();
            BindMenuItems();
        }

        /// <summary>
        /// Initializes the menu items in the central menu by instantiating them based on the provided metadata
        /// and binding them into the UI hierarchy.
        /// </summary>
        private void InitializeMenuItems()
        {
            currentMenuItems = new Dictionary<string, GameObject>();
            var uIViewVC = GetComponent<UIViewVC>();
            var metadata = WildspaceController.Instance.globalAssets.centralMenuItems.centralMenuItems;
            // Each entry produces one button placed at sibling index i, so the on-screen order
            // follows the asset list order. For example, the third entry gets sibling index 2,
            // binding key "c2" and radio Index 2.
            for (var i = 0; i < metadata.Count; i++)
            {
                var menuItem = Instantiate(centralMenuButtonPrefab, mainMenuGroupTransform);
                menuItem.transform.SetSiblingIndex(i);
                menuItem.name = metadata[i].id;
                var menuItemSimpleRadioButtonWidgetVC = menuItem.GetComponent<SimpleRadioButtonWidgetVC>();
                menuItemSimpleRadioButtonWidgetVC.IconText = metadata[i].name;
                menuItemSimpleRadioButtonWidgetVC.IconSprite = metadata[i].icon;
                menuItemSimpleRadioButtonWidgetVC.Index = (uint)i;
                var uIViewPrefab = menuItem.GetComponent<UIViewPrefab>();
                // Registers the button as a sub-view of this object's UIViewVC under "c" plus its
                // list position, so the key depends on position rather than on the item id.
                uIViewPrefab.BindInstance("c" + i, uIViewVC);
                currentMenuItems.Add(metadata[i].id, menuItem);
                if (metadata[i].id == CMAvatar)
                {
                    avatarButton = menuItem;
                }
            }
        }

        /// <summary>
        /// Binds click events to menu item buttons in the central menu UI.
        /// </summary>
        private void BindMenuItems()
        {
            // An id with no matching button, or whose button lacks a UIPanelButtonVC, is skipped
            // without error, so the asset decides which of these actions appear.
            BindMenuItemButtonVC("CM.Settings", () => ToggleSettingsUIBinding());
            BindMenuItemButtonVC("CM.People", () => TogglePeopleUIBinding());
            BindMenuItemButtonVC("CM.Library", () => TogglePortfolioUIBinding());
            BindMenuItemButtonVC("CM.Tools", () => ToggleToolMenuUIBinding());
            BindMenuItemButtonVC(CMAvatar, () => ToggleAvatarCustomizationUIBinding());
            BindMenuItemButtonVC("CM.Workshop", () => ForcingTeleportToTableUIBinding());
            BindMenuItemButtonVC("CM.ExitSpace", () => ExitUIBinding());
        }

        /// <summary>
        /// Adds onClick as a listener on the button registered under id. Nothing here removes
        /// listeners, so each call adds one more.
        /// </summary>
        private void BindMenuItemButtonVC(string id, UnityAction onClick)
        {
            if(currentMenuItems.TryGetValue(id, out var uiPanelButtonGo))
            {
                var uiPanelButtonVC = uiPanelButtonGo.GetComponent<UIPanelButtonVC>();
                if(uiPanelButtonVC != null)
                {
                    uiPanelButtonVC.onClick.AddListener(onClick);
                }
            }
        }

        /// <summary>
        /// Binds the mute checkbox only when the context provides an "AUDS" view. The controller is
        /// looked up only after the view is found, so without a controller the checkbox shows state
        /// but has no controller attached.
        /// </summary>
        public override void Bind(IUIViewContext context)
        {
            if (context.TryGetView("AUDS", out settingsView))
            {
                inputDeviceMuted.View = settingsView.inputDeviceMuted;

                if (context.TryGetController("AUDS", out settingsController))
                {
                    inputDeviceMuted.Controller = settingsController.inputDeviceMuted;
                }
            }
        }

        /// <summary>
        /// Clears both links whatever Bind managed to set.
        /// </summary>
        public override void Unbind()
        {
            inputDeviceMuted.View = null;
            inputDeviceMuted.Controller = null;
        }

        /// <summary>
        /// Applies external menu state only while this object is active in the hierarchy; when it
        /// is inactive the call does nothing and the state is not stored. Each value is compared
        /// before writing, so unchanged state causes no SetActive or animator writes.
        /// </summary>
        public void SyncCentralMenu(CentralMenuSerializer data, bool isHidden = false)
        {
            if(gameObject.activeInHierarchy)
            {
                if(avatarButton != null && avatarButton.activeSelf != data.ava)
                {
                    avatarButton.SetActive(data.ava);
                }

                // isHidden overrides the open flag. With open true and isHidden true, "Enable"
                // becomes false.
                var shouldBeOpen = data.open && !isHidden;

                if(centralMenuAnimator.GetBool("Enable") != shouldBeOpen)
                {
                    centralMenuAnimator.SetBool("Enable", shouldBeOpen);
                }

                if(panel != null)
                {
                    // Uses data.open and data.vis directly rather than shouldBeOpen, so a hidden
                    // but open menu still gets 0.5. The scale drops to 0 only when both flags are
                    // false.
                    if(data.open || data.vis)
                    {
                        panel.SetCursorScaleFactor(0.5f);
                    }
                    else
                    {
                        panel.SetCursorScaleFactor(0f);
                    }
                }
            }
        }

        /// <summary>
        /// The ContextMenu attributes let these handlers also be run from the component's context
        /// menu in the editor. Each one sends a fixed message string and changes no local state.
        /// </summary>
        [ContextMenu("ToggleCentralMenuUIBinding")]
        public void ToggleCentralMenuUIBinding()
        {    
            PortSdk.Instance.port.msg.Send("ws_cm");
        }

        [ContextMenu("ToggleSettingsUIBinding")]
        public void ToggleSettingsUIBinding()
        {    
            PortSdk.Instance.port.msg.Send("ws_se");
        }

        [ContextMenu("TogglePeopleUIBinding")]
        public void TogglePeopleUIBinding()
        {    
            PortSdk.Instance.port.msg.Send("ws_pe");
        }

        [ContextMenu("TogglePortfolioUIBinding")]
        public void TogglePortfolioUIBinding()
        {    
            PortSdk.Instance.port.msg.Send("ws_portfolio");
        }

        [ContextMenu("ToggleToolMenuUIBinding")]
        public void ToggleToolMenuUIBinding()
        {    
            PortSdk.Instance.port.msg.Send("ws_quickAccess");
        }

        [ContextMenu("ForcingTeleportToTable")]
        public void ForcingTeleportToTableUIBinding()
        {    
            PortSdk.Instance.port.msg.Send("ws_forceteltable");
        }

        /// <summary>
        /// Goes through Wildspace.Events instead of the port message channel used by the other
        /// handlers.
        /// </summary>
        [ContextMenu("Exit")]
        public void ExitUIBinding()
        {    
            Wildspace.Events.SendSpaceRequestSwitch("");
        }

        [ContextMenu("ToggleAvatarCustomizationUIBinding")]
        public void ToggleAvatarCustomizationUIBinding()
        {    
            PortSdk.Instance.port.msg.Send("ws_ac");
        }
    }
}
