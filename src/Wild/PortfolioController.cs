/*
 * Runs one player's portfolio panel. It opens and closes the panel, moves between mode
 * controllers, and sends switch presses, speech and keyboard text to the active mode. It also
 * tracks team and license status and publishes the panel data for the player. Init must run first:
 * it builds the switch list, registers the modes and subscribes to message keys, most of them
 * scoped by player.Id, and OnDestroy undoes those subscriptions. Handlers share the serialized
 * data object, change it, then call UpdateNetwork to publish it. The open/closed state lives in a
 * separate serializer that goes out on every Update and on every real state change.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Wild
{
    public class PortfolioController : ControllerComponent
    {
        /// <summary>
        /// Backed by the int in dataState. The setter does nothing when the value is unchanged, so
        /// open and close side effects fire only on a real transition.
        /// </summary>
        public Portfolio.State state
        {
            get
            {
                return (Portfolio.State)dataState.state;
            }
            private set
            {
                if (dataState.state == (int)value)
                {
                    return;
                }

                // The setter publishes only the state serializer, so this and the other data
                // changes below go out with the next UpdateNetwork call.
                data.switchesOpen = ShouldShowSwitches;
                dataState.state = (int)value;

                // Opening moves the panel in front of the head and shows the current mode again.
                // It counts a library_open event, and that event is always tagged with source
                // button, whatever caused the open.
                if (value == Portfolio.State.OPEN)
                {
                    _Recenter();

                    if (mode != null)
                    {
                        mode.Show();
                    }

                    port.Increment("library_open", 1, new Dictionary<string, string>() { { "source", "button" } });

                    // Close the portal for non-welcome spaces
                    if (!player.isInWelcomeSpace)
                    {
                        data.portalVidOpen = false;
                    }
                }
                else
                {
                    // An empty id with show false blanks the label only when the label already
                    // equals the name found for that id.
                    OnFocus("", false);

                    // Revert to library for edit mode
                    if (mode != null && mode.type == Portfolio.Mode.EDIT)
                    {
                        ToMode(Portfolio.Mode.LIBRARY);
                    }

                    // Closing also hides the keyboard.
                    port.msg.Send("ke_hide");
                }

                UpdateNetworkState();
            }
        }

        /// <summary>
        /// Switches are shown only while the keyboard is closed and the team account is usable.
        /// OnTeamChangeRequested sets teamAccountActive false when a license gate is hit.
        /// </summary>
        private bool ShouldShowSwitches {
            get
            {
                return !keyboardIsOpen && teamAccountActive;
            }
        }

        /// <summary>
        /// The active controller is found by the type stored in data.mode, so setting data.mode in
        /// ToMode is what changes the mode. The getter returns null until the first ToMode.
        /// </summary>
        private PortfolioModeController mode
        {
            get
            {
                if (data.mode != null)
                {
                    return modes[(Portfolio.Mode)data.mode.type];
                }
                return null;
            }
        }

        /// <summary>
        /// Everything the panel publishes under data.Type(). dataState carries only the state int,
        /// which is published under that key plus "_state".
        /// </summary>
        private PortfolioSerializer data = new PortfolioSerializer();
        private IntSerializer dataState = new IntSerializer();

        private bool keyboardIsOpen = false;
        /// <summary>
        /// These three values give the keyboard pose in the panel's frame. UpdateKeyboardTransform
        /// uses them, and OnKeyboardMove replaces them when the user moves the keyboard.
        /// </summary>
        private Vector3 keyboardOffsetPos = new Vector3(0.0f, -0.235f, 0.07f);
        private Quaternion keyboardOffsetRot = Quaternion.Euler(-22f, 180f, 0f);
        private float keyboardLocalScale = 0.65f;

        /// <summary>
        /// Starts true and is recomputed on each team change. OnBypass can set it back to true.
        /// </summary>
        private bool teamAccountActive = true;

        private PortfolioLibraryController library;
        private AudioManagerController audio;

        private Speech.ToText speechToText;

        /// <summary>
        /// Holds one controller per registered mode. The library controller is stored both here and
        /// in the library field.
        /// </summary>
        private Dictionary<Portfolio.Mode, PortfolioModeController> modes = new Dictionary<Portfolio.Mode, PortfolioModeController>();

        private bool centralMenuIsOpen = false;

        /// <summary>
        /// Order matters here. Setting state to CLOSED runs before any mode is registered, so mode
        /// is null at that point, and the setter's null checks and OnFocus's catch both come into
        /// play.
        /// </summary>
        public override void Init(PlayerController pc)
        {
            base.Init(pc);

            data.teamInactive = false;
            data.licenseGate = false;
            data.licenseOverflow = false;

            speechToText = WildspaceController.Instance.speechToText;

            state = Portfolio.State.CLOSED;
            data.portalVidOpen = false;
            data.isViewer = !port.space.editable;

            // Adds one entry per Switch enum value, with type set to the loop index. OnSwitch
            // indexes data.switches by (int)sw, which relies on the enum values running 0..n-1.
            data.switches = new List<SwitchSerializer>();
            var switchValues = Enum.GetValues(typeof(Portfolio.Switch));
            for (int i = 0; i < switchValues.Length; ++i)
            {
                SwitchSerializer s = new SwitchSerializer();
                s.type = i;
                s.active = false;
                s.value = 0.0f;
                data.switches.Add(s);
            }

            // Mode controllers get UpdateNetwork as a callback so they can publish the shared data
            // themselves.
            library = new PortfolioLibraryController(player, UpdateNetwork);
            library.Init(this);

            // The audio controller sits on the same GameObject. Its data object is attached to
            // data.audioMenu so the audio menu state is published with the portfolio.
            var pad = base.gameObject.GetComponent<PortfolioAudioController>();
            pad.Init(player);
            audio = base.gameObject.GetComponent<AudioManagerController>();
            data.audioMenu = pad.data;

            modes.Add(Portfolio.Mode.TOOLS, new PortfolioToolsController(player, UpdateNetwork));
            modes.Add(Portfolio.Mode.LIBRARY, library);
            modes.Add(Portfolio.Mode.PEOPLE, new PortfolioPeopleController(player, UpdateNetwork));
            modes.Add(Portfolio.Mode.EDIT, new PortfolioEditModeController(player, UpdateNetwork));
            modes.Add(Portfolio.Mode.CONFIRM, new PortfolioConfirmModeController(player, UpdateNetwork));
            modes.Add(Portfolio.Mode.SHARING, new PortfolioSharingModeController(player, UpdateNetwork));

            player.OnRecenter += Recenter;

            // Keys built with player.Id reach only this player's panel. The plain string keys
            // below are shared by every instance.
            port.msg.Add<Portfolio.State>(Portfolio.GetEventKey(player.Id, Portfolio.Events.UPDATE_STATE), OnUpdateState);
            port.msg.Add<bool>(Portfolio.GetEventKey(player.Id, Portfolio.Events.UPDATE_LISTENING), OnUpdateListening);
            port.msg.Add<Vector3>(Portfolio.GetEventKey(player.Id, Portfolio.Events.UPDATE_POSITION), OnUpdatePosition);
            port.msg.Add<Portfolio.Switch, bool, float>(Portfolio.GetEventKey(player.Id, Portfolio.Events.SWITCH), OnSwitch);

            port.msg.Add<Portfolio.ScrollCmd>(Portfolio.GetEventKey(player.Id, Portfolio.Events.SCROLL_CMD), OnScrollCmd);

            port.msg.Add<List<SpaceObjectGrabbable>>(Portfolio.GetEventKey(player.Id, Portfolio.Events.SAVE), OnSave);
            port.msg.Add(Portfolio.GetEventKey(player.Id, Portfolio.Events.CREATE), OnCreate);
            port.msg.Add<string, bool>(Portfolio.GetEventKey(player.Id, Portfolio.Events.FOCUS), OnFocus);
            port.msg.Add<string, Portfolio.ItemType>(Portfolio.GetEventKey(player.Id, Portfolio.Events.EDIT_ITEM), OnEdit);
            port.msg.Add<Portfolio.ConfirmResult, string>(Portfolio.GetEventKey(player.Id, Portfolio.Events.START_CONFIRM), OnStartConfirm);
            port.msg.Add<Portfolio.Switch, bool>(Portfolio.GetEventKey(player.Id, Portfolio.Events.SHOW_SWITCH), OnShowSwitch);
            port.msg.Add<Portfolio.Mode>(Portfolio.GetEventKey(player.Id, Portfolio.Events.SHOW_MODE), OnShowMode);
            port.msg.Add<Portfolio.UpdateItemArgs>(Portfolio.GetEventKey(player.Id, Portfolio.Mode.LIBRARY, Portfolio.Events.UPDATE_ITEM), OnLibraryItemJump);

            port.msg.Add<bool, float>("ws_ptel_", OnPlayerTeleport);

            port.msg.Add<string>("_speech2txt", OnSpeechToText);
            port.msg.Add<Keyboard.KeyPress>("ke_key_" + player.Id, OnKeyboardText);
            port.msg.Add<Vector3, Quaternion, Vector3>("ke_move", OnKeyboardMove);
            port.msg.Add("ke_hide", OnKeyboardHide);
            port.msg.Add<Vector3, Quaternion, Vector3>("ke_show", OnKeyboardShow);

            port.msg.Add<string, string>("ws_libnavteam", OnLibraryPathChanged);
            port.msg.Add<Port.Content>("ws_EntrSp", OnEnterSpace);

            port.msg.Add<TooltipVideoSwitchable.TooltipVideoSwitchType>("ws_tooltipvid", OnTooltipVideoButtonPressed);
            port.msg.Add("ws_cm", OnToggleCentralMenu);

            port.OnTeamChangeRequested += OnTeamChangeRequested;

            // Runs last so the modes dictionary is filled. This sets data.mode, which makes mode
            // non-null.
            ToMode(Portfolio.Mode.LIBRARY);
        }

        /// <summary>
        /// A null player means Init never ran, so there is nothing to unsubscribe. The removals
        /// below must stay in step with the subscriptions in Init.
        /// </summary>
        private void OnDestroy()
        {
            if (player == null)
            {
                return;
            }

            foreach (var mode in modes)
            {
                mode.Value.OnDestroy();
            }

            port.msg.Remove<Portfolio.State>(Portfolio.GetEventKey(player.Id, Portfolio.Events.UPDATE_STATE), OnUpdateState);
            port.msg.Remove<bool>(Portfolio.GetEventKey(player.Id, Portfolio.Events.UPDATE_LISTENING), OnUpdateListening);
            port.msg.Remove<Vector3>(Portfolio.GetEventKey(player.Id, Portfolio.Events.UPDATE_POSITION), OnUpdatePosition);
            port.msg.Remove<Portfolio.Switch, bool, float>(Portfolio.GetEventKey(player.Id, Portfolio.Events.SWITCH), OnSwitch);

            port.msg.Remove<Portfolio.ScrollCmd>(Portfolio.GetEventKey(player.Id, Portfolio.Events.SCROLL_CMD), OnScrollCmd);

            port.msg.Remove<List<SpaceObjectGrabbable>>(Portfolio.GetEventKey(player.Id, Portfolio.Events.SAVE), OnSave);
            port.msg.Remove(Portfolio.GetEventKey(player.Id, Portfolio.Events.CREATE), OnCreate);
            port.msg.Remove<string, bool>(Portfolio.GetEventKey(player.Id, Portfolio.Events.FOCUS), OnFocus);
            port.msg.Remove<string, Portfolio.ItemType>(Portfolio.GetEventKey(player.Id, Portfolio.Events.EDIT_ITEM), OnEdit);
            port.msg.Remove<Portfolio.ConfirmResult, string>(Portfolio.GetEventKey(player.Id, Portfolio.Events.START_CONFIRM), OnStartConfirm);
            port.msg.Remove<Portfolio.Switch, bool>(Portfolio.GetEventKey(player.Id, Portfolio.Events.SHOW_SWITCH), OnShowSwitch);
            port.msg.Remove<Portfolio.Mode>(Portfolio.GetEventKey(player.Id, Portfolio.Events.SHOW_MODE), OnShowMode);
            port.msg.Remove<Portfolio.UpdateItemArgs>(Portfolio.GetEventKey(player.Id, Portfolio.Mode.LIBRARY, Portfolio.Events.UPDATE_ITEM), OnLibraryItemJump);

            port.msg.Remove<bool, float>("ws_ptel_", OnPlayerTeleport);

            port.msg.Remove<string>("_speech2txt", OnSpeechToText);
            port.msg.Remove<Keyboard.KeyPress>("ke_key_" + player.Id, OnKeyboardText);
            port.msg.Remove<Vector3, Quaternion, Vector3>("ke_move", OnKeyboardMove);
            port.msg.Remove("ke_hide", OnKeyboardHide);
            port.msg.Remove<Vector3, Quaternion, Vector3>("ke_show", OnKeyboardShow);

            port.msg.Remove<string, string>("ws_libnavteam", OnLibraryPathChanged);
            port.msg.Remove<Port.Content>("ws_EntrSp", OnEnterSpace);

            port.msg.Remove<TooltipVideoSwitchable.TooltipVideoSwitchType>("ws_tooltipvid", OnTooltipVideoButtonPressed);
            port.msg.Remove("ws_cm", OnToggleCentralMenu);

            port.OnTeamChangeRequested -= OnTeamChangeRequested;
        }

        /// <summary>
        /// Works in the room-local head transform. The point is 0.5 along the head's facing and 0.1
        /// down. Example: a head at (0,1.6,0) facing +z gives (0,1.5,0.5).
        /// </summary>
        private Vector3 GetFocusRoomPos()
        {
            var head = player.head.localTransform;
            return head.translation - new Vector3(0.0f, 0.1f, 0.0f) + head.rotation * new Vector3(0.0f, 0.0f, 0.5f);
        }

        /// <summary>
        /// Moves the panel without publishing data. The state setter uses this form, and Recenter
        /// adds the publish.
        /// </summary>
        void _Recenter()
        {
            data.pos = GetFocusRoomPos();
            UpdateLookRotation();
        }

        public void Recenter()
        {
            _Recenter();
            UpdateNetwork();
        }

        /// <summary>
        /// The portal video toggles only in the welcome space. Everywhere else this button forces
        /// it closed.
        /// </summary>
        private void OnTooltipVideoButtonPressed(TooltipVideoSwitchable.TooltipVideoSwitchType tooltipType)
        {
            if(tooltipType == TooltipVideoSwitchable.TooltipVideoSwitchType.LIBRARYTOOLTIP)
            {
                if (player.isInWelcomeSpace)
                {
                    data.portalVidOpen = !data.portalVidOpen;
                }
                else
                {
                    data.portalVidOpen = false;
                }
            }
        }

        /// <summary>
        /// The panel closes whichever way the central menu flips.
        /// </summary>
        private void OnToggleCentralMenu()
        {
            centralMenuIsOpen = !centralMenuIsOpen;
            state = Portfolio.State.CLOSED;
        }

        /// <summary>
        /// Publishes the state every frame as well as on each transition.
        /// </summary>
        void Update()
        {
            foreach (var mode in modes)
            {
                mode.Value.Update();
            }

            UpdateNetworkState();
        }

        /// <summary>
        /// Teleport arguments are not used. The panel closes unless the player is in the welcome
        /// space.
        /// </summary>
        void OnPlayerTeleport(bool workshopMode, float scale)
        {
            if(!player.isInWelcomeSpace)
            {
                state = Portfolio.State.CLOSED;
            }
        }

        /// <summary>
        /// The parameter hides the property, hence this.state. An external state update also clears
        /// the active flag of the first switch entry.
        /// </summary>
        private void OnUpdateState(Portfolio.State state)
        {
            this.state = state;
	        data.switches[0].active = false;
        }

        private void OnEnterSpace(Port.Content c)
        {
            data.isViewer = !port.space.editable;
        }

        /// <summary>
        /// The incoming position is in world space and is stored room-local. The panel is then
        /// turned toward the head, and an open keyboard follows it.
        /// </summary>
        void OnUpdatePosition(Vector3 worldPos)
        {
            data.pos = player.room.transform.InverseTransformPoint(worldPos);
            UpdateLookRotation();

            if (keyboardIsOpen)
            {
                UpdateKeyboardTransform();
            }

            UpdateNetwork();
        }

        /// <summary>
        /// Forward points from the panel to the head. Example: panel (0,1.5,0.5) and head (0,1.6,0)
        /// give a look direction of (0,0.1,-0.4).
        /// </summary>
        private void UpdateLookRotation()
        {
            data.rot = Quaternion.LookRotation(player.head.localTransform.translation - data.pos, Vector3.up);
        }

        /// <summary>
        /// Starting only goes ahead when the mode accepts text. Otherwise it returns before
        /// voice.open changes. Stopping calls the recognizer only if listening was open.
        /// </summary>
        void OnUpdateListening(bool listening)
        {
            if(listening)
            {
                if(!mode.ReadyForText())
                {
                    return;
                }
                speechToText.Start();
            }
            else if (data.voice.open)
            {
                speechToText.Stop();
            }

            data.voice.open = listening;
            UpdateNetwork();
        }

        /// <summary>
        /// Actions run only when the switch becomes active. The angle is stored for any switch
        /// below 180, and the data is published in every case.
        /// </summary>
        void OnSwitch(Portfolio.Switch sw, bool active, float angle)
        {
            if(active)
            {
                switch(sw)
                {
                    case Portfolio.Switch.CLOSE:
                        state = Portfolio.State.CLOSED;
                        break;
                    case Portfolio.Switch.CLEAR:
                        OnSpeechResult("");
                        break;
                    case Portfolio.Switch.BYPASS:
                        OnBypass();
                        break;
                    case Portfolio.Switch.TOOLS:
                        // The highlight moves before the mode change. CONFIRM and the per-mode
                        // actions leave the highlight alone.
                        SelectActiveSwitch(sw);
                        ToMode(Portfolio.Mode.TOOLS);
                        break;
                    case Portfolio.Switch.LIBRARY:
                        SelectActiveSwitch(sw);
                        ToMode(Portfolio.Mode.LIBRARY);
                        break;
                    case Portfolio.Switch.PEOPLE:
                        SelectActiveSwitch(sw);
                        ToMode(Portfolio.Mode.PEOPLE);
                        break;
                    case Portfolio.Switch.SHARING:
                        SelectActiveSwitch(sw);
                        ToMode(Portfolio.Mode.SHARING);
                        break;
                    case Portfolio.Switch.MATERIALS:
                        // Skipped when no controller is registered for MATERIALS, which would
                        // otherwise make modes[m] in ToMode throw.
                        if (!modes.ContainsKey(Portfolio.Mode.MATERIALS)) { break; }
                        SelectActiveSwitch(sw);
                        ToMode(Portfolio.Mode.MATERIALS);
                        break;
                    case Portfolio.Switch.CONFIRM:
                        ToMode(Portfolio.Mode.CONFIRM);
                        break;
                    case Portfolio.Switch.BACK:
                        // These switches go to whichever mode is active, and each mode decides
                        // what back, add, delete, accept and cancel mean.
                        mode.OnBack();
                        break;
                    case Portfolio.Switch.ADD:
                        mode.OnAdd();
                        break;
                    case Portfolio.Switch.DELETE:
                        mode.OnDelete();
                        break;
                    case Portfolio.Switch.ACCEPT:
                        mode.OnAccept();
                        break;
                    case Portfolio.Switch.CANCEL:
                        mode.OnCancel();
                        break;
                    case Portfolio.Switch.TEAM:
                        ToggleTeamSwitches();
                        break;
                    case Portfolio.Switch.KEYBOARD:
                        // The keyboard and the audio menu exclude each other. Each switch hides
                        // the other before showing its own.
                        audio.HideView();
                        UpdateKeyboardTransform();
                        break;
                    case Portfolio.Switch.AUDIO:
                        port.msg.Send("ke_hide");
                        ToggleAudioMenu();
                        break;
                    case Portfolio.Switch.ALL:
                        // EMPTY acts as the no-filter value for the All switch.
                        library.SetFilter(Portfolio.ItemType.EMPTY);
                        break;
                    case Portfolio.Switch.COLLECTION:
                        library.SetFilter(Portfolio.ItemType.COLLECTION);
                        break;
                    case Portfolio.Switch.SPACES:
                        library.SetFilter(Portfolio.ItemType.SPACE);
                        break;
                    case Portfolio.Switch.OBJECTS:
                        library.SetFilter(Portfolio.ItemType.PROP);
                        break;
                    case Portfolio.Switch.HOME:
                        // Without a current space id, Home logs out. Inside a space it closes the
                        // panel and asks to switch with an empty space id.
                        if (port.spaceid == null)
                        {
                            Wildspace.Events.SendRequestLogout();
                        }
                        else
                        {
                            state = Portfolio.State.CLOSED;
                            Wildspace.Events.SendSpaceRequestSwitch("");
                        }
                        break;
                    case Portfolio.Switch.RECENTS:
                        library.RootView = PortfolioLibraryController.TopLevelView.Recents;
                        break;
                    case Portfolio.Switch.PROJECTS:
                        library.RootView = PortfolioLibraryController.TopLevelView.Projects;
                        break;
                }
            }

            // Angles of 180 or more leave the stored switch value unchanged.
            if(angle < 180f)
            {
                data.switches[(int)sw].value = angle;
            }

            UpdateNetwork();
        }

        /// <summary>
        /// Combines the panel pose with the stored offset. The offset is rotated by the panel
        /// rotation, and the scale is uniform. It sends ke_show, the key OnKeyboardShow is
        /// subscribed to.
        /// </summary>
        void UpdateKeyboardTransform()
        {
            var kb_pos = data.pos + (data.rot * keyboardOffsetPos);
            var kb_rot = data.rot * keyboardOffsetRot;
            var kb_scale = Vector3.one * keyboardLocalScale;

            port.msg.Send("ke_show", kb_pos, kb_rot, kb_scale);
        }

        private void ToggleAudioMenu()
        {
            audio.ToggleView();
        }

        /// <summary>
        /// These locals hide the fields of the same name. Example: a licensed team whose response
        /// carries an exception and an overflow ends with the field false, teamInactive false and
        /// licenseGate true. The switches are then hidden, but OnBypass can still clear the gate.
        /// </summary>
        private void OnTeamChangeRequested(Port.TeamChangeResponse response)
        {
            var teamAccountActive = true;
            var teamInactive = false;
            var licenseGate = false;
            var hasRemainingLicenses = false;

            if (response.team != null)
            {
                // check if team account is active
                teamAccountActive = GetTeamAccountActive(response.team);
            }

            if (response.exception != null)
            {
                // check if license gate is active
                if (response.overflow != null)
                {
                    licenseGate = true;

                    // Licenses count as remaining only when some are left and a specific team id
                    // was requested.
                    if (response.overflow.Remaining > 0 &&
                        !string.IsNullOrEmpty(response.requestedTeamId))
                    {
                        hasRemainingLicenses = true;
                    }
                }
            }

            this.teamAccountActive = teamAccountActive && !licenseGate;
            // Only the team status counts here, so a license gate alone never marks the team
            // inactive.
            data.teamInactive = !teamAccountActive;
            data.licenseGate = licenseGate;
            data.licenseOverflow = hasRemainingLicenses;

            var portfolioSwitchesVisible = ShouldShowSwitches;
            data.switchesOpen = portfolioSwitchesVisible;

            // The audio menu closes whenever the switches are hidden.
            if (!portfolioSwitchesVisible)
            {
                audio.HideView();
            }

            // The library is told about the team even when response.team is null.
            library.SetTeam(response.team, this.teamAccountActive);

            if (response.team != null)
            {
                // Selecting a team closes the team list, records the team id and broadcasts
                // ws_sTeam.
                OnTeamSelected(response.team);
                port.msg.Send("ws_sTeam", response.team);
            }
        }

        private void OnTeamSelected(Port.Team team)
        {
            HideTeamSwitches();
            data.currentTeam = team.id;
        }

        /// <summary>
        /// Only clears a license gate. A team whose status is inactive stays blocked. The library
        /// is reset with port.team.
        /// </summary>
        void OnBypass()
        {
            if (!data.teamInactive)
            {
                teamAccountActive = true;
                data.licenseGate = false;
                data.licenseOverflow = false;
                data.switchesOpen = ShouldShowSwitches;
                library.SetTeam(port.team, true);
            }
        }

        /// <summary>
        /// License mode and any unlisted status count as active, and Expired counts as inactive. A
        /// trial is inactive once its expiry is earlier than the local DateTime.Now.
        /// </summary>
        private static bool GetTeamAccountActive(Port.Team team)
        {
            var mode = team.status.mode;

            switch ((Port.Team.Status.Mode)mode)
            {
                case Port.Team.Status.Mode.License:
                    return true;
                case Port.Team.Status.Mode.Trial:
                    if (team.status.trialExpiry < DateTime.Now)
                    {
                        return false;
                    }
                    break;
                case Port.Team.Status.Mode.Expired:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// An empty list means the team switches are hidden, so pressing the switch shows them; a
        /// non-empty list means they are showing, so it hides them.
        /// </summary>
        void ToggleTeamSwitches()
        {
            if (data.teams.Count == 0)
            {
                ShowTeamSwitches();
            }
            else
            {
                HideTeamSwitches();
            }
        }

        /// <summary>
        /// Copies the team ids into the published list.
        /// </summary>
        void ShowTeamSwitches()
        {
            data.teams = new List<string>(port.teams.Count);
            foreach (var team in port.teams)
            {
                data.teams.Add(team.id);
            }
        }

        void HideTeamSwitches()
        {
            data.teams.Clear();
        }

        /// <summary>
        /// Every entry is rewritten, so at most one switch stays active: the one whose type equals
        /// the given enum value.
        /// </summary>
        public void SelectActiveSwitch(Portfolio.Switch activeSwitch)
        {
            foreach (var s in data.switches)
            {
                s.active = s.type == (int)activeSwitch;
            }
        }

        /// <summary>
        /// Only modes that are scroll controllers take scroll commands. Others ignore them.
        /// </summary>
        private void OnScrollCmd(Portfolio.ScrollCmd cmd)
        {
            var scr = mode as PortfolioScrollController;
            if(scr != null)
            {
                scr.ScrollCmd(cmd);
            }
        }

        private void OnSave(List<SpaceObjectGrabbable> objs)
        {
            // The controller is fetched from the dictionary because mode only switches to it
            // inside ToMode.
            var editMode = modes[Portfolio.Mode.EDIT] as PortfolioEditModeController;

            ToMode(Portfolio.Mode.EDIT);
            editMode.SaveFrom(objs);
            UpdateKeyboardTransform();
        }

        private void OnCreate()
        {
            var editMode = modes[Portfolio.Mode.EDIT] as PortfolioEditModeController;

            ToMode(Portfolio.Mode.EDIT);
            editMode.Create();
        }

        /// <summary>
        /// The name and thumbnail come from the current mode before ToMode replaces it with edit
        /// mode. They stay empty when the item is not found.
        /// </summary>
        private void OnEdit(string itemId, Portfolio.ItemType itemType)
        {
            // get name
            var itemName = "";
            var itemThumbId = "";

            var editMode = modes[Portfolio.Mode.EDIT] as PortfolioEditModeController;
            var scr = (PortfolioScrollController)mode;
            if (scr != null)
            {
                var itemData = scr.GetItemData(itemId);
                if (itemData != null)
                {
                    itemName = itemData.name;
                    itemThumbId = itemData.thumbId;
                }
            }

            ToMode(Portfolio.Mode.EDIT);
            editMode.Edit(itemId, itemThumbId, itemName, itemType);
        }

        private void OnStartConfirm(Portfolio.ConfirmResult resultDelegate, string message)
        {
            // The confirm mode is shown first and gets its callback and message afterwards.
            ToMode(Portfolio.Mode.CONFIRM);

            var confirmMode = modes[Portfolio.Mode.CONFIRM] as PortfolioConfirmModeController;
            confirmMode.Init(resultDelegate, message);
        }

        /// <summary>
        /// Any lookup failure is swallowed and leaves an empty name, including a mode that is not a
        /// scroll controller. Hiding clears the label only when it still shows this item, so an old
        /// hide cannot wipe a newer focus.
        /// </summary>
        private void OnFocus(string itemId, bool show)
        {
            string itemName = "";
            try
            {
                var itemData = (mode as PortfolioScrollController).GetItemData(itemId);
                if (itemData != null)
                {
                    itemName = itemData.name;
                    itemName = StripMetaHack(itemName);
                }
            }
            catch
            {
                // ignored
            }
            if (show)
            {
                data.labelText = itemName;
            }
            else if (data.labelText == itemName)
            {
                data.labelText = "";
            }
            UpdateNetwork();
        }

        /// <summary>
        /// Cuts at the first '='. Example: "Chair=abc" becomes "Chair", and a name without '='
        /// comes back unchanged.
        /// </summary>
        private static string StripMetaHack(string name)
        {
            int index = name.IndexOf("=");
            if (index != -1)
            {
                return name.Substring(0, index);
            }
            else
            {
                return name;
            }
        }

        /// <summary>
        /// Each switch owns the bit at its enum value. Example: value 3 gives mask 8, which is set
        /// or cleared in switchesVisible.
        /// </summary>
        void OnShowSwitch(Portfolio.Switch type, bool show)
        {
            var mask = 1 << (int)type;
            if (show)
            {
                data.switchesVisible |= mask;
            }
            else
            {
                data.switchesVisible &= (~mask);
            }

            UpdateNetwork();
        }

        void OnShowMode(Portfolio.Mode type)
        {
            ToMode(type);
        }

        /// <summary>
        /// Recognized speech is dropped unless voice input is open.
        /// </summary>
        void OnSpeechToText(string text)
        {
            if (data.voice.open)
            {
                OnSpeechResult(text);
            }
        }

        /// <summary>
        /// Ignored while closed, so the text is not cleared then, even during ToMode. An empty
        /// result hides the keyboard and still goes on. A mode not ready for text receives nothing,
        /// and voice.text keeps its old value.
        /// </summary>
        void OnSpeechResult(string result)
        {
            if(state == Portfolio.State.CLOSED)
            {
                return;
            }

            if(string.IsNullOrEmpty(result))
            {
                port.msg.Send("ke_hide");
            }

            if (!mode.ReadyForText())
            {
                return;
            }

            data.voice.text = result;

            mode.OnText(result);

            UpdateNetwork();
        }

        void OnLibraryItemJump(Portfolio.UpdateItemArgs itemUpdateArgs)
        {
            if(itemUpdateArgs.itemUpdateType == Portfolio.ItemUpdateType.LAYER_JUMP)
            {
                port.msg.Send("ke_hide");
            }
        }

        /// <summary>
        /// Edits a copy of voice.text and sends it through OnSpeechResult, so the same closed-panel
        /// and ready checks apply. Example: Clear yields "", which also hides the keyboard. Close
        /// hides it and passes the text unchanged.
        /// </summary>
        void OnKeyboardText(Keyboard.KeyPress key)
        {
            if (state == Portfolio.State.CLOSED)
            {
                return;
            }

            var str = data.voice.text;

            switch (key.type)
            {
                case Keyboard.KeyPress.KeyType.Backspace:
                    if (str.Length > 0)
                    {
                        str = str.Remove(str.Length - 1);
                    }
                    break;
                case Keyboard.KeyPress.KeyType.Clear:
                    str = "";
                    break;
                case Keyboard.KeyPress.KeyType.Close:
                    port.msg.Send("ke_hide");
                    break;
                default:
                    str += key.value;
                    break;
            }

            OnSpeechResult(str);
        }

        void OnKeyboardMove(Vector3 pos, Quaternion rot, Vector3 scale)
        {
            var currentWorldPos = player.room.transform.TransformPoint(data.pos);
            var currentWorldRot = player.room.transform.TransformRotation(data.rot);
            var currentMatrix = Matrix4x4.TRS(currentWorldPos, currentWorldRot, player.room.transform.localScale);
            // The incoming pose is room-local. It is turned into an offset in the panel's frame so
            // UpdateKeyboardTransform can place the keyboard the same way later. Only scale.x is
            // kept.
            keyboardOffsetPos = currentMatrix.inverse.MultiplyPoint3x4(player.room.transform.TransformPoint(pos));
            keyboardOffsetRot = Quaternion.Inverse(currentWorldRot) * player.room.transform.TransformRotation(rot);
            keyboardLocalScale = scale.x;
        }

        /// <summary>
        /// Only the open flag matters. The pose arguments are not used.
        /// </summary>
        void OnKeyboardShow(Vector3 pos, Quaternion rot, Vector3 scale)
        {
            keyboardIsOpen = true;
            data.switchesOpen = ShouldShowSwitches;
            UpdateNetwork();
        }

        void OnKeyboardHide()
        {
            keyboardIsOpen = false;
            data.switchesOpen = ShouldShowSwitches;
            UpdateNetwork();
        }

        /// <summary>
        /// Six switches are hidden first, and the new mode's Show can turn some back on. The old
        /// mode is hidden before the new one is shown, which also happens when m is already active.
        /// Setting data.mode is what changes the mode getter. Text and label are cleared
        /// afterwards.
        /// </summary>
        void ToMode(Portfolio.Mode m)
        {
            OnShowSwitch(Portfolio.Switch.ACCEPT, false);
            OnShowSwitch(Portfolio.Switch.ADD, false);
            OnShowSwitch(Portfolio.Switch.DELETE, false);
            OnShowSwitch(Portfolio.Switch.COLLECTION, false);
            OnShowSwitch(Portfolio.Switch.OBJECTS, false);
            OnShowSwitch(Portfolio.Switch.SPACES, false);

            var oldMode = mode;
            var newMode = modes[m];

            if(oldMode != null)
            {
                oldMode.Hide();
            }
            newMode.Show();
            data.mode = newMode.modeData;
            OnSpeechResult("");
            OnFocus("", false);
            UpdateNetwork();
        }

        /// <summary>
        /// Navigating the library path also closes the team list, clears the text and hides the
        /// keyboard.
        /// </summary>
        private void OnLibraryPathChanged(string contentid, string pathText)
        {
            data.targetContentId = contentid;
            data.pathText = pathText;

            HideTeamSwitches();
            OnSpeechResult("");
            port.msg.Send("ke_hide");
        }

        private void UpdateNetwork()
        {
            // Publishes the whole data object, not only the fields that changed.
            playerOutput.UpdateData(data.Type(), data);
        }

        private void UpdateNetworkState()
        {
            playerOutput.UpdateData(data.Type() + "_state", dataState);
        }
    }
}
