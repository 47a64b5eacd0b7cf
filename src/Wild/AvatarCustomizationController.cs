/*
 * Keeps the avatar customization panel's open flag in a serializer and sends it to player output
 * whenever it changes, whenever the view's data updates, and on every frame while the panel is
 * open and focused. While enabled it listens to three port messages: one toggles the panel, and a
 * teleport or the central menu closes it. Init binds the UI panel to a player-specific event group
 * and registers an alias for it; OnDestroy unregisters that group.
 */
using Jalvofen;
using UnityEngine;

namespace Wild
{
    public class AvatarCustomizationController : ControllerComponent
    {
        void OnEnable()
        {
            PortSdk.Instance.port.msg.Add("ws_ac", OnToggleAvatarCustomization);
            PortSdk.Instance.port.msg.Add<bool, float>("ws_ptel_", OnPlayerTeleport);
            PortSdk.Instance.port.msg.Add("ws_cm", OnToggleCentralMenu);
        }
        
        void OnDisable()
        {
            PortSdk.Instance.port.msg.Remove("ws_ac", OnToggleAvatarCustomization);
            // The keys, generic types and handlers match the Add calls in OnEnable, so a disabled
            // controller stops receiving these messages.
            PortSdk.Instance.port.msg.Remove<bool, float>("ws_ptel_", OnPlayerTeleport);
            PortSdk.Instance.port.msg.Remove("ws_cm", OnToggleCentralMenu);
        }
        
        void OnPlayerTeleport(bool workshopMode, float scale)
        {
            data.open = false;
            
            UpdateNetwork();
        }

        void OnToggleCentralMenu()
        {
            data.open = false;
            
            UpdateNetwork();
        }

        public override void Init(PlayerController pc)
        {
            base.Init(pc);
            
            data.open = false;

            // OnDestroy rebuilds this same id string to unregister, so the two must stay
            // identical.
            string uiEventGroupId = player.Id + "_lui";
            uiPanel.Bind(uiEventGroupId);
            uiPanel.Contents = uiView;
            uiView.uiViewId = "AED";
            uiView.onDataUpdated += UpdateNetwork;
            data.uiVC = uiPanel.data;
            Singleton<WildspaceController>.Instance.RegisterInterfaceAlias(uiEventGroupId, "AVUI");
        }

        void OnDestroy()
        {
            string uiEventGroupId = player.Id + "_lui";
            Singleton<WildspaceController>.Instance.UnregisterInterface(uiEventGroupId);
        }

        void OnToggleAvatarCustomization()
        {
            data.open = !data.open;
            UpdateNetwork();
        }

        void UpdateNetwork()
        {
            playerOutput.UpdateData(data.Type(), data);
        }
        
        void Update()
        {
            // While open and focused the state is resent each frame, not only on change.
            if (data.open && uiPanel.focused)
            {
                UpdateNetwork();
            }
        }

        readonly AvatarCustomizationSerializer data = new AvatarCustomizationSerializer();

        UIPanelController uiPanel = new UIPanelController();
        UIViewController uiView = new UIViewController();
    }
}
