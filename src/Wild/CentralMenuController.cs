/*
 * Tracks the player's central menu state and publishes it as a CentralMenuSerializer under the CMS
 * key. Port messages toggle the menu or open a settings or people panel. Room switches, presence
 * changes and the show-menu setting recompute visibility. Every fixed step, the head pose relative
 * to the primary room is written into the same data and sent. The menu can only be toggled in VR
 * while logged in and outside the welcome space. Teleport, portfolio, avatar customization and
 * quick-access messages force it closed.
 */
using Port;
using Port.Msg;
using UnityEngine;

namespace Wild
{
  public class CentralMenuController : ControllerComponent
  {
    public bool HasAvatarFeature
    {
      set
      {
        data.ava = value;
      }
    }

    readonly CentralMenuSerializer data = new CentralMenuSerializer();
    UIPanelController uiPanelMenuContents;
    UIViewController uiViewMenuContents;

    UIPanelController uiPanelSelectionContents;
    UIViewController uiViewSelectionContents;

    int currentIndexOpen = -1;
    string currentUIViewId;
    bool showCentralMenuSetting;

    /// <summary>
    /// Handlers are registered per message key on enable and removed with the same keys and
    /// signatures on disable.
    /// </summary>
    void OnEnable()
    {
      port.msg.Add("ws_cm", OnToggleCentralMenu);
      port.msg.Add("ws_se", OnToggleSettings);
      port.msg.Add("ws_pe", OnTogglePeople);
      port.msg.Add<bool, float>("ws_ptel_", OnPlayerTeleport);
      port.msg.Add("ws_portfolio", OnTogglePortfolio);
      port.msg.Add("ws_ac", OnToggleAvatarCustomization);
      port.msg.Add<bool>("ws_qa", OnToggleQuickAccess);
    }

    void OnDisable()
    {
      port.msg.Remove("ws_cm", OnToggleCentralMenu);
      port.msg.Remove("ws_se", OnToggleSettings);
      port.msg.Remove("ws_pe", OnTogglePeople);
      port.msg.Remove<bool, float>("ws_ptel_", OnPlayerTeleport);
      port.msg.Remove("ws_portfolio", OnTogglePortfolio);
      port.msg.Remove("ws_ac", OnToggleAvatarCustomization);
      port.msg.Remove<bool>("ws_qa", OnToggleQuickAccess);
    }

    public override void Init(PlayerController pc)
    {
      base.Init(pc);

      data.open = false;

      // The menu panel is created once; if Init runs again it only rebinds the existing panel.
      if (uiPanelMenuContents == null)
      {
        uiViewMenuContents = new UIViewController();
        uiViewMenuContents.uiViewId = "CM";
        uiPanelMenuContents = new UIPanelController();
        uiPanelMenuContents.Contents = uiViewMenuContents;
      }

      var bindId = player.Id + "_cmc";
      uiPanelMenuContents.Bind(bindId);
      uiPanelMenuContents.Contents = uiViewMenuContents;
      data.menuContents = uiPanelMenuContents.data;

      // Visibility is computed now, then again on each presence, room or show-setting change
      // through the handlers added below.
      MenuVisibilitySync(WildspaceController.presence);

      WildspaceController.OnPresenceUpdated += OnPresenceUpdated;

      player.OnRoomSwitch += OnRoomSwitch;
      player.OnShowCentralMenu += OnShowCentralMenu;
    }

    void OnShowCentralMenu(bool show)
    {
      showCentralMenuSetting = show;
      MenuVisibilitySync(WildspaceController.presence);
    }

    void OnRoomSwitch(RoomController oldroom, RoomController newroom)
    {
      MenuVisibilitySync(WildspaceController.presence);
    }

    void OnPresenceUpdated(PlayerController.Presence presence)
    {
      MenuVisibilitySync(presence);
    }

    void FixedUpdate()
    {
      SyncTransformData();
    }

    void SyncTransformData()
    {
      if (player.primaryRoom != null)
      {
        var roomTransform = player.primaryRoom.transform;
        var playerHeadTransform = player.head.transform;

        // The head pose is stored in room-local space, and this runs every fixed step, so the
        // network update fires continuously while a room exists.
        data.pos = roomTransform.InverseTransformPoint(playerHeadTransform.position);
        data.rot = roomTransform.InverseTransformRotation(playerHeadTransform.rotation);

        UpdateNetwork();
      }
    }



    /// <summary>
    /// Visible only when the menu is open or the show setting is on, and the presence check passes.
    /// For example, closed with the setting off gives false even in VR.
    /// </summary>
    void MenuVisibilitySync(PlayerController.Presence presence)
    {
      var visibility = true;
      if (!data.open && !showCentralMenuSetting)
      {
        visibility = false;
      }
      else if (!ValidateOpenCentralMenu(presence))
      {
        visibility = false;
      }
      data.vis = visibility;

      UpdateNetwork();
    }

    /// <summary>
    /// Returns true only for VR presence while logged in and outside the welcome space. Desktop and
    /// any other presence return false.
    /// </summary>
    bool ValidateOpenCentralMenu(PlayerController.Presence presence)
    {
      if (!player.isLoggedIn || player.isInWelcomeSpace)
      {
        return false;
      }

      if (presence == PlayerController.Presence.Desktop)
      {
        return false;
      }

      if (presence == PlayerController.Presence.VR)
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// Toggling also resets the panel index to -1, so a reopened menu starts with no selected
    /// panel.
    /// </summary>
    void OnToggleCentralMenu()
    {
      if (!ValidateOpenCentralMenu(WildspaceController.presence))
      {
        return;
      }

      data.open = !data.open;
      currentIndexOpen = -1;
      UpdateCentralMenuSettings();
      UpdatePanelSelection();
      UpdateNetwork();
    }

    public void CloseCentralMenu()
    {
      if (data.open)
      {
        OnToggleCentralMenu();
      }
    }

    /// <summary>
    /// Changes no state itself. It only sends ws_cm, which OnToggleCentralMenu handles where
    /// subscribed.
    /// </summary>
    public void ToggleCentralMenu()
    {
      if (ValidateOpenCentralMenu(WildspaceController.presence))
      {
        PortSdk.Instance.port.msg.Send("ws_cm");
      }
    }

    /// <summary>
    /// Unbinding sets the panel to null, so UpdatePanelSelection builds a fresh panel with the
    /// current view id. For example, switching from people to settings rebinds with VRS.
    /// </summary>
    void OnToggleIndex(int index)
    {
      if (UnBind())
      {
        UpdateNetwork();
      }

      currentIndexOpen = index;
      UpdateCentralMenuSettings();
      UpdatePanelSelection();
      UpdateNetwork();
    }

    /// <summary>
    /// currentUIViewId must be set before OnToggleIndex, because UpdatePanelSelection reads it when
    /// it creates the panel.
    /// </summary>
    void OnToggleSettings()
    {
      currentUIViewId = "VRS";
      OnToggleIndex(0);
    }

    void OnTogglePeople()
    {
      currentUIViewId = "VRC";
      OnToggleIndex(1);
    }

    /// <summary>
    /// This handler and the next three close the menu and any panel in the same way, ignoring their
    /// arguments.
    /// </summary>
    void OnPlayerTeleport(bool workshopMode, float scale)
    {
      data.open = false;
      currentIndexOpen = -1;
      UpdateCentralMenuSettings();
      UpdatePanelSelection();
      UpdateNetwork();
    }

    void OnTogglePortfolio()
    {
      data.open = false;
      currentIndexOpen = -1;
      UpdateCentralMenuSettings();
      UpdatePanelSelection();
      UpdateNetwork();
    }

    void OnToggleAvatarCustomization()
    {
      data.open = false;
      currentIndexOpen = -1;
      UpdateCentralMenuSettings();
      UpdatePanelSelection();
      UpdateNetwork();
    }

    void OnToggleQuickAccess(bool quickAccessOpen)
    {
      data.open = false;
      currentIndexOpen = -1;
      UpdateCentralMenuSettings();
      UpdatePanelSelection();
      UpdateNetwork();
    }

    void UpdateNetwork()
    {
      playerOutput.UpdateData("CMS", data);
    }

    /// <summary>
    /// Does nothing unless the open check passes. Opening forces the menu visible; closing hides it
    /// only when the show setting is off.
    /// </summary>
    void UpdateCentralMenuSettings()
    {
      if (!ValidateOpenCentralMenu(WildspaceController.presence))
      {
        return;
      }

      if (data.open)
      {
        if (!data.vis)
        {
          data.vis = true;
        }
      }
      else
      {
        if (!showCentralMenuSetting && data.vis)
        {
          data.vis = false;
        }
      }
    }

    /// <summary>
    /// Any index other than -1 binds the selection panel to the player id plus _cmp. An index of -1
    /// unbinds it and publishes at once if a panel was bound.
    /// </summary>
    void UpdatePanelSelection()
    {
      if (currentIndexOpen != -1)
      {
        if (uiPanelSelectionContents == null)
        {
          uiViewSelectionContents = new UIViewController();
          uiViewSelectionContents.uiViewId = currentUIViewId;
          uiPanelSelectionContents = new UIPanelController();
          uiPanelSelectionContents.Contents = uiViewSelectionContents;
        }

        var bindId = player.Id + "_cmp";
        uiPanelSelectionContents.Bind(bindId);
        uiPanelSelectionContents.Contents = uiViewSelectionContents;
        data.selectionContents = uiPanelSelectionContents.data;
      }
      else
      {
        if (UnBind())
        {
          UpdateNetwork();
        }
      }
    }

    /// <summary>
    /// Returns whether a panel was actually unbound, so callers can skip a redundant network
    /// update.
    /// </summary>
    bool UnBind()
    {
      if (uiPanelSelectionContents != null)
      {
        uiPanelSelectionContents.Unbind();
        uiPanelSelectionContents = null;
        return true;
      }
      return false;
    }
  }
}
