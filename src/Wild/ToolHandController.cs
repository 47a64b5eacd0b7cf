/*
 * Drives the off-hand controller in VR by writing all of its visible state into a
 * `ToolHandSerializer` that it exposes as `serializer`. `Attach` subscribes to port messages and
 * fills trackpad slots, and `Detach` removes those subscriptions. Partner messages pick the
 * off-hand panel: an inspect accordion built from the focused document or content, a visibility
 * tree, or a tool-settings UI. VR UI events change highlight, expand and scroll flags. `Update`
 * recomputes gaze, the wrist-turn state and cursor fading, and copies the full visibility tree
 * into its pruned output copy whenever that tree is marked dirty.
 */
#pragma warning disable 0649

using UnityEngine;
using System.Collections.Generic;

using Port.Msg;

namespace Wild
{
  using Location;                // for LocalizedString

  public class ToolHandController : VRToolController
  {
	/// <summary>
	/// Sole output of this controller: every handler writes UI state here, and the view reads it
	/// through `serializer`.
	/// </summary>
	readonly ToolHandSerializer data = new ToolHandSerializer();
    /// <summary>
    /// Assigned in the Unity inspector (warning 0649 is disabled for this). `Attach` reads it, and
    /// the gaze and wrist tests use its transform every frame, so it must be set.
    /// </summary>
    [SerializeField] Transform libraryButton;
    const bool libraryButtonLearned = false;
    /// <summary>
    /// `vruiHovering` and `lastVRUIHoverExitTime` keep the VR cursor alive for `vruiHoverExitDelay`
    /// seconds after a hover ends; `Update` hides it only once both say so.
    /// </summary>
    bool vruiHovering;
    float lastVRUIHoverExitTime;
    const float vruiHoverExitDelay = 0.2f;

    public override Port.ISerializer serializer => data;

    /// <summary>
    /// Set by the "ws_Attach" partner message; it chooses the off-hand panel and limits
    /// `ClearInspectUI` to the inspect tool.
    /// </summary>
    Tool.Type partnerTooltype;

    /// <summary>
    /// Cursor from the latest VR UI event of this player; `Update` draws the cursor ray from its
    /// transform.
    /// </summary>
    TriggerController lastCursorInteraction;

    /// <summary>
    /// Maps a group name to its accordion group for the focused document; `OnDocument` clears it
    /// before rebuilding.
    /// </summary>
    Dictionary<string, AccordionGroupSerializer> groupMap = new Dictionary<string, AccordionGroupSerializer>();

    static LocalizedString libraryButtonTip = new LocalizedString("LibButtonTip");

	static readonly Quaternion LEFT_HAND_BUTTON_ROT = Quaternion.Euler(new Vector3(0, 90, 0));
	static readonly Quaternion RIGHT_HAND_BUTTON_ROT = Quaternion.Euler(new Vector3(0, -90, 0));

	/// <summary>
	/// Mirrors "ws_qa"; while true, `Update` hides the off-hand UI.
	/// </summary>
	bool quickAccessOpen = false;

	/// <summary>
	/// Focused document kept so `FillRows` can later fetch the subdocument of an opened group.
	/// </summary>
	Port.Document currentDocument = null;

	/// <summary>
	/// Full visibility tree fed by `visibilityUIController`; `data.visibilityData` is a copy of it
	/// in which collapsed groups have no rows. Both are created on the first "ws_VisToolDisplay",
	/// and the visibility handlers index into this tree.
	/// </summary>
	VisibilityUISerializer fullVisibilityUISerializer;

	VisibilityUIController visibilityUIController;

	/// <summary>
	/// Kept as fields so `OnUndoHistoryChanged` can enable or disable them.
	/// </summary>
	VRToolController.SimpleTrackpadButtonDownAction undoTrackpadAction;
	VRToolController.SimpleTrackpadButtonDownAction redoTrackpadAction;

	IDynamicController toolSettingsController;

	/// <summary>
	/// Swapping the controller unbinds the old one and clears `data.toolSettingsUI`, then binds the
	/// new one to a path built from player id and device type, publishes its data and rumbles.
	/// Assigning the current value does nothing; assigning null only unbinds, which is how `Detach`
	/// releases it.
	/// </summary>
	IDynamicController ToolSettingsController
	{
		get => toolSettingsController;
		set
		{
			if (toolSettingsController != value)
			{
				if (toolSettingsController != null)
				{
					toolSettingsController.Unbind();
					data.toolSettingsUI = null;
				}

				toolSettingsController = value;

				if (value != null)
				{
					value.Bind(ToolHandVC.ToolSettingsPath(player.Id, device.deviceType));
					data.toolSettingsUI = value.data;

					device.Rumble(800);
				}
			}
		}
	}

	/// <summary>
	/// Shared, static empty list given to collapsed groups in the output copy, so collapsing
	/// allocates nothing.
	/// </summary>
	static List<VisibilityRowSerializer> emptyRowList = new List<VisibilityRowSerializer>();

    /// <summary>
    /// Each of the ten subscriptions made here is removed in `Detach` with the same key and
    /// handler.
    /// </summary>
    public override void Attach(DeviceController device, CursorController rootCursor)
    {
      base.Attach(device, rootCursor);

      data.showLibraryTooltip = false;
      data.libraryButtonRot = libraryButton.transform.localRotation;

      // Stays empty until a visibility root copy fills it.
      data.visibilityData.spaceId = string.Empty;

      // Stores the hours component of the local UTC offset as it stands at attach time.
      data.localTimezone = System.TimeZone.CurrentTimeZone.GetUtcOffset(System.DateTime.Now).Hours;

      // Same null guard as in `Update`, which refreshes this flag every frame.
      if(null != player && null != player.portfolio)
      {
        data.libraryOpen = player.portfolio.state == Wild.Portfolio.State.OPEN;
      }

      port.msg.Add<int, int>("ws_undoChange", OnUndoHistoryChanged);
      port.msg.Add("ws_portfolio", OnToggledPortfolio);
      port.msg.Add<VRUIInteractableEvent>("ws_vruievent", OnVRUIInteraction);

      port.msg.Add<Port.Document>("WS_MetadataFocus", OnDocument);
      port.msg.Add<Port.Content>("WS_ContentFocus", OnContentFocus);
      port.msg.Add("WS_InspectNotSupported", OnInspectIdNotSupported);

      port.msg.Add<bool>("ws_qa", OnQuickAccessOpen);
      port.msg.Add<bool, float>("ws_ptel_", OnPlayerTeleported);
      port.msg.Add("ws_quickAccess", OnToggleQuickAccess);
      port.msg.Add("ws_cm", OnToggleCentralMenu);
      // Trackpad slots 1, 2 and 3 become undo, quick access and redo. Undo and redo start disabled
      // until "ws_undoChange" reports counts above zero.
      undoTrackpadAction = new SimpleTrackpadButtonDownAction(OnUndoButtonDown, VRToolVC.kUIIcon_Default);
      redoTrackpadAction = new SimpleTrackpadButtonDownAction(OnRedoButtonDown, VRToolVC.kUIIcon_Default);
      undoTrackpadAction.Enabled = false;
      redoTrackpadAction.Enabled = false;
      baseTrackpadMode[1] = undoTrackpadAction;
      baseTrackpadMode[2] = new SimpleTrackpadButtonDownAction(OnQuickAccessToolsButtonDown, VRToolVC.kUIIcon_Default);
      baseTrackpadMode[3] = redoTrackpadAction;

      // The cast resolves the localized text once, at attach time.
      data.libraryTooltip = (string)libraryButtonTip;
    }

	/// <summary>
	/// Resets the inspect panel only while the partner tool is `INSPECT`. It is called on teleport
	/// and on central-menu toggle so that a stale selection disappears. Clearing `vruiHovering`
	/// lets `Update` fade the cursor.
	/// </summary>
	private void ClearInspectUI()
	{
		if (partnerTooltype == Tool.Type.INSPECT)
		{
			data.accordionData.objectId = string.Empty;
			data.accordionData.objectNotSupported = false;
			vruiHovering = false;
		}
	}

	void OnPlayerTeleported(bool arg0, float arg1)
	{
		ClearInspectUI();
	}

	void OnToggleCentralMenu()
	{
		ClearInspectUI();
	}

	void OnToggleQuickAccess()
	{
		// Quick access is anchored to the other hand's transform, not to this device.
		player.quickAccess.Toggle(player.hands.OtherHand(device).transform);
	}

	/// <summary>
	/// Builds a single accordion group for content of type "c" (shown as "Mass") or "p" (shown as
	/// "Prop"). Any other type marks the object unsupported and returns. Groups are cleared first,
	/// so unsupported content leaves an empty list.
	/// </summary>
	void OnContentFocus(Port.Content content)
	{
		AccordionUISerializer accordionData = data.accordionData;
		accordionData.groups.Clear();

		string cType = null;
		switch (content.GetContentType())
		{
			case "c":
				cType = "Mass";
				break;
			case "p":
				cType = "Prop";
				break;
		}

		if(string.IsNullOrEmpty(cType))
		{
			data.accordionData.objectNotSupported = true;
			return;
		}

		accordionData.objectNotSupported = false;
		accordionData.objectId = content.id;

		accordionData.name = string.IsNullOrEmpty(content.name) ? "Unnamed" : content.name;

		AccordionGroupSerializer cGroup = new AccordionGroupSerializer();
		cGroup.name = cType;
		cGroup.groupIndex = 0;
		cGroup.rows = new List<AccordionRowSerializer>();
		AccordionRowSerializer r = new AccordionRowSerializer();
		r.name = "Created by";
		r.value = "Someone";
		r.groupIndex = 0;
		cGroup.rows.Add(r);
		r = new AccordionRowSerializer();
		r.name = "Date Created";
		r.value = "Sometime";
		r.groupIndex = 1;
		cGroup.rows.Add(r);
		accordionData.groups.Add(cGroup);
	}

	/// <summary>
	/// Lazily creates a group the first time a name appears, appending it to both the accordion
	/// list and the map. `groupIndex` is the map count before insertion, so the third distinct name
	/// gets 2; repeated names return the existing group.
	/// </summary>
	AccordionGroupSerializer GetGroup(string name)
	{
		AccordionGroupSerializer group;
		if (!groupMap.TryGetValue(name, out group))
		{
			group = new AccordionGroupSerializer();
			group.name = name;
			group.groupIndex = groupMap.Count;
			group.rows = new List<AccordionRowSerializer>();

			data.accordionData.groups.Add(group);
			groupMap[name] = group;
		}

		return group;
	}

	/// <summary>
	/// Callback for `ForEachString`. A path of just "wname" sets the panel title. Two-segment paths
	/// only ensure a group named by the first segment, and the string is discarded because rows are
	/// filled later by `FillRows`. All other paths are ignored.
	/// </summary>
	void BIMGroups(Port.Trail t, string s)
    {
      if (t.Path.Length == 1 && t.Path[0] == "wname")
      {
        data.accordionData.name = s;
        return;
      }

      if (t.Path.Length != 2)
        return;

      GetGroup(t.Path[0]);
	}

	/// <summary>
	/// A null document clears the panel. Otherwise the title stays "Unknown" unless a "wname"
	/// string is found, and the groups start without rows.
	/// </summary>
	void OnDocument(Port.Document doc)
	{
		data.accordionData.groups.Clear();

		currentDocument = doc;

		if (null == doc)
		{
			data.accordionData.objectNotSupported = false;
			data.accordionData.objectId = string.Empty;
			return;
		}

		device.Rumble(500);
		data.accordionData.objectNotSupported = false;
		// The id comes from `doc.GetHashCode()`, not from any field of the document.
		data.accordionData.objectId = doc.GetHashCode().ToString();
		data.accordionData.name = "Unknown";
		groupMap.Clear();
		doc.ForEachString(BIMGroups);
	}

	void OnInspectIdNotSupported()
	{
		data.accordionData.objectNotSupported = true;
	}

	/// <summary>
	/// Ignores events from other players. It dispatches on UI type (panel or button), then event
	/// type (hover, press, grab), then panel type (inspect or visibility).
	/// </summary>
	void OnVRUIInteraction(VRUIInteractableEvent interactionEvent)
	{
		if (interactionEvent.personId != player.Id)
			return;

		lastCursorInteraction = interactionEvent.cursor;

		switch (interactionEvent.uiType)
		{
			case VRUIInteractable.VRUIType.Panel:
			case VRUIInteractable.VRUIType.ScrollPanel:
				if (interactionEvent.uiEventType == VRUIInteractable.VRUIEventType.Hover)
				{
					OnVRUIPanelHover(interactionEvent);
					break;
				}

				if (interactionEvent.uiEventType == VRUIInteractable.VRUIEventType.ButtonPress)
				{
					if (interactionEvent.uiPanelType == VRUIInteractable.VRUIPanelype.Inspect)
					{
						HandleInspectPanelPressed(interactionEvent);
					}
					else if (interactionEvent.uiPanelType == VRUIInteractable.VRUIPanelype.Visibility)
					{
						HandleVisibilityPanelPressed(interactionEvent);
					}
				}
				else if (interactionEvent.uiEventType == VRUIInteractable.VRUIEventType.Grab)
				{
					// Grab sets the panel's scrolling flag to the event's selected state.
					if (interactionEvent.uiPanelType == VRUIInteractable.VRUIPanelype.Inspect)
						data.accordionData.scrolling = interactionEvent.selected;
					else if (interactionEvent.uiPanelType == VRUIInteractable.VRUIPanelype.Visibility)
						data.visibilityData.scrolling = interactionEvent.selected;
				}

				break;
			case VRUIInteractable.VRUIType.Button:
				if (interactionEvent.uiEventType == VRUIInteractable.VRUIEventType.Hover)
				{
					if(interactionEvent.uiPanelType == VRUIInteractable.VRUIPanelype.Inspect)
					{
						HandleInspectButtonHover(interactionEvent);
					}
					else if(interactionEvent.uiPanelType == VRUIInteractable.VRUIPanelype.Visibility)
					{
						HandleVisibilityButtonHover(interactionEvent);
					}
				}
				else if (interactionEvent.uiEventType == VRUIInteractable.VRUIEventType.ButtonPress)
				{
					if (interactionEvent.uiPanelType == VRUIInteractable.VRUIPanelype.Inspect)
					{
						// Opens the pressed inspect group when `selected` is true and closes all
						// groups otherwise.
						OnVRUIButtonPress2(interactionEvent.personId, interactionEvent.groupIndex, interactionEvent.selected);
					}
					else if (interactionEvent.uiPanelType == VRUIInteractable.VRUIPanelype.Visibility)
					{
						HandleVisibilityButtonPressed(interactionEvent);
					}
				}
				break;
			default:
				break;
		}
	}

	/// <summary>
	/// Indexes the full tree, not the pruned copy. A negative `secondGroupIndex` targets the group
	/// header; otherwise it is a row index. A visibility button flips the current visible state
	/// through the controller, and an accordion button behaves like a panel press.
	/// </summary>
	private void HandleVisibilityButtonPressed(VRUIInteractableEvent interactionEvent)
	{
		if (interactionEvent.personId != player.Id)
			return;
		VisibilityGroupSerializer group = this.fullVisibilityUISerializer.groups[interactionEvent.groupIndex];

		if (interactionEvent.uiButtonType == VRUIInteractable.VRUIButtonType.VISIBILITY)
		{
			if (interactionEvent.secondGroupIndex > -1)
			{
				VisibilityRowSerializer row = group.rows[interactionEvent.secondGroupIndex];
				this.visibilityUIController.SetVisibility(row.id, !row.visible);
			}
			else
			{
				this.visibilityUIController.SetVisibility(group.id, !group.GetVisible());
			}
		}
		else if (interactionEvent.uiButtonType == VRUIInteractable.VRUIButtonType.ACCORDION)
		{
			HandleVisibilityPanelPressed(interactionEvent);
		}
	}

	/// <summary>
	/// Sets the row or group highlight for the hovered button, then marks the groups dirty so the
	/// next `Update` copies the change into the output.
	/// </summary>
	private void HandleVisibilityButtonHover(VRUIInteractableEvent interactionEvent)
	{
		if (interactionEvent.personId != player.Id)
			return;

		VisibilityGroupSerializer group = this.fullVisibilityUISerializer.groups[interactionEvent.groupIndex];

		if (interactionEvent.uiButtonType == VRUIInteractable.VRUIButtonType.VISIBILITY)
		{
			if (interactionEvent.secondGroupIndex >= 0)
			{
				group.rows[interactionEvent.secondGroupIndex].visButtonHighlight = interactionEvent.selected;
			}
			else
			{
				group.SetVisButtonHighlight(interactionEvent.selected);
			}
		}
		else if (interactionEvent.uiButtonType == VRUIInteractable.VRUIButtonType.ACCORDION)
		{
			if (interactionEvent.secondGroupIndex >= 0)
			{
				group.rows[interactionEvent.secondGroupIndex].buttonHighlight = interactionEvent.selected;
			}
			else
			{
				group.SetExpandButtonHighlight(interactionEvent.selected);
			}
		}

		ShowCursorHover(interactionEvent.selected, interactionEvent.cursor);
		this.visibilityUIController.groupsDirty = true;
	}

	void HandleInspectButtonHover(VRUIInteractableEvent interactionEvent)
	{
		OnVRUIButtonHover(interactionEvent.personId, interactionEvent.cursor, interactionEvent.groupIndex, interactionEvent.selected);
	}


	/// <summary>
	/// Only one group can be expanded at a time. Pressing group 2 while group 1 is open expands
	/// group 2 and sets its header highlight, and closes group 1 and every other group. A group
	/// with no rows does not toggle. Scrolling stops on both serializers, and the cursor fade
	/// starts.
	/// </summary>
	void HandleVisibilityPanelPressed(VRUIInteractableEvent interactionEvent)
	{
		if (interactionEvent.personId != player.Id)
			return;

		int groupIndex = interactionEvent.groupIndex;
		VisibilityUISerializer ser = fullVisibilityUISerializer;
		ser.scrolling = false;
		data.visibilityData.scrolling = false;
		VisibilityGroupSerializer group = ser.groups[groupIndex];
		if (group.rows.Count > 0)
		{
			group.SetPackedFlags(VRUIVisibilityGroup.PackedFlags.ExpandButtonHighlight | VRUIVisibilityGroup.PackedFlags.VisButtonHighlight, false);

			bool show = !group.GetExpanded();
			VRUIVisibilityGroup.PackedFlags closeBits = VRUIVisibilityGroup.PackedFlags.Expanded | VRUIVisibilityGroup.PackedFlags.HeaderHighlight;
			group.SetPackedFlags(closeBits, show);

			for (int i = 0; i < ser.groups.Count; ++i)
			{
				if (i != groupIndex)
				{
					ser.groups[i].SetPackedFlags(closeBits, false);
				}
			}

			this.visibilityUIController.groupsDirty = true;
		}

		ShowCursorHover(false, interactionEvent.cursor);
	}

	/// <summary>
	/// Flips `rowsVisible`, then passes the new state to `OnVRUIButtonPress2`, which rebuilds the
	/// rows of every group.
	/// </summary>
	void HandleInspectPanelPressed(VRUIInteractableEvent interactionEvent)
	{
		data.accordionData.scrolling = false;
		AccordionGroupSerializer group = data.accordionData.groups[interactionEvent.groupIndex];
		group.rowsVisible = !group.rowsVisible;
		OnVRUIButtonPress2(interactionEvent.personId, interactionEvent.groupIndex, group.rowsVisible);
		ShowCursorHover(false, interactionEvent.cursor);
	}

	/// <summary>
	/// `groupIndex` is checked against the group count before use. Hovering a visibility group
	/// clears its two button highlights.
	/// </summary>
	void OnVRUIPanelHover(VRUIInteractableEvent interactionEvent)
	{
		if (interactionEvent.personId != player.Id)
			return;

		switch (interactionEvent.uiPanelType)
		{
			case VRUIInteractable.VRUIPanelype.Inspect:
				if (data.accordionData.groups.Count > 0 && interactionEvent.groupIndex < data.accordionData.groups.Count)
					data.accordionData.groups[interactionEvent.groupIndex].headerHighlight = interactionEvent.selected;
			break;
			case VRUIInteractable.VRUIPanelype.Visibility:
				if (fullVisibilityUISerializer.groups.Count > 0 && interactionEvent.groupIndex < fullVisibilityUISerializer.groups.Count)
				{
					VisibilityGroupSerializer group = this.fullVisibilityUISerializer.groups[interactionEvent.groupIndex];
					this.visibilityUIController.groupsDirty = true;
					group.SetPackedFlags(VRUIVisibilityGroup.PackedFlags.ExpandButtonHighlight | VRUIVisibilityGroup.PackedFlags.VisButtonHighlight, false);
				}
			break;
		}

		ShowCursorHover(interactionEvent.selected, interactionEvent.cursor);
	}

	void OnVRUIButtonHover(string pid, TriggerController curs, int groupIndex, bool over)
	{
		if (pid != player.Id)
			return;
		
		data.accordionData.groups[groupIndex].buttonHighlight = over;
		ShowCursorHover(over, curs);
	}

	/// <summary>
	/// On exit it records the time and clears the flag but leaves `data.showVRUICursor` set. For
	/// example, an exit at 10.0 s hides the cursor at the first `Update` at or after 10.2 s unless
	/// a hover starts again. Entering sets both flags.
	/// </summary>
	void ShowCursorHover(bool showCursor, TriggerController curs)
	{
		if (!showCursor)
		{
			lastVRUIHoverExitTime = Time.time;
			vruiHovering = false;
			return;
		}

		data.showVRUICursor = vruiHovering = true;
	}

	/// <summary>
	/// Every group is reset and its rows cleared. Only `groupIndex` is refilled, and only when
	/// `open` is true, so a close press empties the whole accordion.
	/// </summary>
	void OnVRUIButtonPress2(string pid, int groupIndex, bool open)
	{
		if (pid != player.Id)
			return;

		for (int i = 0; i < data.accordionData.groups.Count; i++)
		{
			AccordionGroupSerializer group = data.accordionData.groups[i];
			// always clear the rows
			group.rows.Clear();
			group.rowsVisible = false;
			group.buttonHighlight = false;
			group.headerHighlight = false;

			if (open && groupIndex == i)
			{
				group.rowsVisible = true;
				FillRows(group);
			}
		}
	}

	/// <summary>
	/// Looks up the subdocument named after the group. It adds one row per single-segment path and
	/// truncates values longer than 512 characters to their first 512. Nested paths are skipped,
	/// and with no document or subdocument the rows stay empty.
	/// </summary>
	void FillRows(AccordionGroupSerializer grp)
	{
		if(null == currentDocument)
		{
			return;
		}

		Port.Document doc = currentDocument.GetDocument(grp.name);

		if(null == doc)
		{
			return;
		}

		doc.ForEachString((Port.Trail t, string s) =>
		{
			if (t.Path.Length == 1)
			{
				AccordionRowSerializer row = new AccordionRowSerializer();
				row.groupIndex = grp.groupIndex;
				row.name = t.Path[0];
				row.value = s;
				if (!string.IsNullOrEmpty(s) && s.Length > 512)
				{
					row.value = s.Substring(0, 512);
				}
				grp.rows.Add(row);
			}
		});
	}

    /// <summary>
    /// Removes every subscription from `Attach`, unbinds the visibility root and releases settings
    /// through the property setter, calling `base.Detach` last.
    /// </summary>
    public override void Detach()
    {
      port.msg.Remove<int, int>("ws_undoChange", OnUndoHistoryChanged);
      port.msg.Remove("ws_portfolio", OnToggledPortfolio);
      port.msg.Remove<VRUIInteractableEvent>("ws_vruievent", OnVRUIInteraction);

      port.msg.Remove<bool>("ws_qa", OnQuickAccessOpen);

      port.msg.Remove("WS_InspectNotSupported", OnInspectIdNotSupported);
      port.msg.Remove<Port.Document>("WS_MetadataFocus", OnDocument);
      port.msg.Remove<Port.Content>("WS_ContentFocus", OnContentFocus);

      port.msg.Remove<bool, float>("ws_ptel_", OnPlayerTeleported);
      port.msg.Remove("ws_quickAccess", OnToggleQuickAccess);

      port.msg.Remove("ws_cm", OnToggleCentralMenu);

	  if(this.visibilityUIController != null)
      {
        this.visibilityUIController.UnbindVisibilityRoot();
      }

	  this.ToolSettingsController = null;

      base.Detach();
    }

	void OnQuickAccessOpen(bool open)
	{
		this.quickAccessOpen = open;
	}

    /// <summary>
    /// "ws_Attach" picks the panel from the partner tool type, with -1 meaning none.
    /// "ws_VisToolDisplay" creates the controller and full tree once and rebinds them to the root
    /// of the given `VisibilityController`. "ws_Attach_ToolSettings" goes through the property, so
    /// an object that is not an `IDynamicController` unbinds. The base class receives every message
    /// afterwards.
    /// </summary>
    public override void OnPartnerMessage(string message, object msgObj = null)
    {
      switch(message)
      {
        case "ws_Attach":
        {
          if (null != msgObj)
          {
				// Unboxing cast: `msgObj` must be a boxed `Tool.Type`, or it throws.
				this.partnerTooltype = (Tool.Type)msgObj;
				// Hidden until the next `Update` recomputes it.
				data.showOffhandUI = false;
				data.accordionData.objectNotSupported = false;
				data.accordionData.objectId = "";

				if (this.partnerTooltype == Tool.Type.VISIBILITY)
				{
					data.activeOffhandUI = (int)VRToolVC.ToolUIType.Visibility;
				}
				else if (this.partnerTooltype == Tool.Type.INSPECT)
				{
					data.activeOffhandUI = (int)VRToolVC.ToolUIType.Inspect;
				}
				else
				{
					data.activeOffhandUI = -1;
				}
			}
        }
        break;
        case "ws_VisToolDisplay":
        {
		  if(null == visibilityUIController)
		  {
			visibilityUIController = new VisibilityUIController();
			this.fullVisibilityUISerializer = new VisibilityUISerializer();
		  }
		  else
		  {
			visibilityUIController.UnbindVisibilityRoot();
		  }

		  VisibilityController controller = msgObj as VisibilityController;

		  if(null != controller)
		  {
			visibilityUIController.BindVisibilityRoot(controller.root, fullVisibilityUISerializer);
		  }
		}
        break;
		case "ws_Attach_ToolSettings":
		{
			ToolSettingsController = msgObj as IDynamicController;
		}
		break;
        default:
          break;
      }

      base.OnPartnerMessage(message, msgObj);
    }

	/// <summary>
	/// Inspect and visibility tools always qualify; any other tool qualifies only while a settings
	/// controller is bound.
	/// </summary>
	bool ShowOffhandUI(Tool.Type tooltype)
	{
		switch(tooltype)
		{
			case Tool.Type.INSPECT:
			case Tool.Type.VISIBILITY:
				return true;
			default:
				break;
		}

		return null != toolSettingsController;
	}

	/// <summary>
	/// Copies the root-level name, scrolling and space id from the full tree into
	/// `data.visibilityData`.
	/// </summary>
	private void CopyVisibilityUIState(VisibilityUISerializer src, VisibilityUISerializer dst)
	{
		data.visibilityData.name = this.fullVisibilityUISerializer.name;
		data.visibilityData.scrolling = this.fullVisibilityUISerializer.scrolling;
		data.visibilityData.spaceId = this.fullVisibilityUISerializer.spaceId;
	}

	/// <summary>
	/// Copies identity and depth, and ORs `HasRows` into the packed state when the source has rows.
	/// Rows are shared by reference only when the group is expanded; a collapsed group with 5 rows
	/// gets the empty list but still has `HasRows` set.
	/// </summary>
	private void CopyVisibilityGroupState(VisibilityGroupSerializer src, VisibilityGroupSerializer dst)
	{
		dst.name = src.name;
		dst.id = src.id;
		
		VRUIVisibilityGroup.PackedFlags flags = src.rows.Count > 0 ? VRUIVisibilityGroup.PackedFlags.HasRows : 0;
		dst.groupDepth = src.groupDepth;
		dst.groupIndex = src.groupIndex;
		dst.packedState = src.packedState | (int)flags;

		if (src.GetExpanded())
		{

			dst.rows = src.rows;
		}
		else
		{
			dst.rows = emptyRowList;
		}
	}

	/// <summary>
	/// Runs only for dirty flags and reconciles list lengths. If the output has 3 groups and the
	/// full tree has 5, groups 0 to 2 are copied and 3 and 4 appended. If the output has 5 and the
	/// full tree 3, groups 0 to 2 are copied and 2 are removed.
	/// </summary>
	private void RefreshVisibilityUI()
	{
		if (visibilityUIController.rootDirty)
		{
			CopyVisibilityUIState(fullVisibilityUISerializer, data.visibilityData);
			visibilityUIController.rootDirty = false;
		}

		if (this.visibilityUIController.groupsDirty)
		{
			VisibilityUISerializer temp = this.fullVisibilityUISerializer;
			VisibilityUISerializer outputVisibilityData = data.visibilityData;

			int minGroupCount = System.Math.Min(temp.groups.Count, outputVisibilityData.groups.Count);
			for (int i = 0; i < minGroupCount; ++i)
			{
				VisibilityGroupSerializer src = temp.groups[i];
				VisibilityGroupSerializer dst = outputVisibilityData.groups[i];

				CopyVisibilityGroupState(src, dst);
			}
			if (minGroupCount < outputVisibilityData.groups.Count)
			{
				outputVisibilityData.groups.RemoveRange(minGroupCount, outputVisibilityData.groups.Count - minGroupCount);
			}
			else if(minGroupCount < temp.groups.Count)
			{
				// Capacity is raised once before the appends.
				outputVisibilityData.groups.Capacity = temp.groups.Count;

				for (int i = minGroupCount; i < temp.groups.Count; ++i)
				{
					VisibilityGroupSerializer src = temp.groups[i];
					VisibilityGroupSerializer dst = new VisibilityGroupSerializer();
					CopyVisibilityGroupState(src, dst);
					outputVisibilityData.groups.Add(dst);
				}
			}

			this.visibilityUIController.groupsDirty = false;
		}
	}

	/// <summary>
	/// Uses the device role first; with no role, `Hand1` counts as left and `Hand2` as right. In
	/// any other case the current rotation stays, and it is still published.
	/// </summary>
	void RefreshLibraryButtonRot()
	{
		VR.Role role = device.GetRole();
		if (role == VR.Role.LeftHand || (role == VR.Role.None && device.deviceType == VR.DeviceType.Hand1))
		{
			libraryButton.transform.localRotation = LEFT_HAND_BUTTON_ROT;
		}
		else if (role == VR.Role.RightHand || (role == VR.Role.None && device.deviceType == VR.DeviceType.Hand2))
		{
			libraryButton.transform.localRotation = RIGHT_HAND_BUTTON_ROT;
		}
		data.libraryButtonRot = libraryButton.transform.localRotation;
	}

	/// <summary>
	/// The button rotation is refreshed before the gaze and wrist tests, which read the button's
	/// axes in this same frame.
	/// </summary>
	protected override void Update()
	{
		base.Update();

		if(null != player && null != player.portfolio)
		{
			data.libraryOpen = player.portfolio.state == Wild.Portfolio.State.OPEN;
		}

		RefreshLibraryButtonRot();

		data.showOffhandUI = ShowOffhandUI(this.partnerTooltype) && CheckVRUIGaze() && !quickAccessOpen;

		CheckWristTurnGesture();

		// The cursor ray is updated only while hovering or inside the 0.2 s fade window. Its size
		// follows the partner tool's trigger squeeze.
		if (!vruiHovering && (Time.time - lastVRUIHoverExitTime) >= vruiHoverExitDelay)
		{
			data.showVRUICursor = false;
		}
		else if (lastCursorInteraction != null)
		{
			data.cursorRayStart = lastCursorInteraction.transform.position;
			data.cursorRayDir = lastCursorInteraction.transform.TransformVector(lastCursorInteraction.pointerRaycastDir);
			data.cursorSize = this.device.Partner.tool.squeezingTriggerAxis;
		}

		// Relies on `visibilityUIController` having been created by "ws_VisToolDisplay".
		if (data.activeOffhandUI == (int)VRToolVC.ToolUIType.Visibility)
		{
			RefreshVisibilityUI();
		}
	}

    void OnUndoHistoryChanged(int numberOfUndos, int numberOfRedos)
    {
		undoTrackpadAction.Enabled = numberOfUndos > 0;
		redoTrackpadAction.Enabled = numberOfRedos > 0;
	}

	/// <summary>
	/// Ignored in `WorkSpace` mode or while the cursor is locked; redo and quick access use the
	/// same guard.
	/// </summary>
	void OnUndoButtonDown()
    {
      if(player.toolMode == Tool.Mode.WorkSpace || this.cursor.isLocked)
        return;

      player.primaryRoom.undoRedoMgr.Undo();
    }

    void OnRedoButtonDown()
    {
      if(player.toolMode == Tool.Mode.WorkSpace || this.cursor.isLocked)
        return;

      player.primaryRoom.undoRedoMgr.Redo();
    }

	void OnQuickAccessToolsButtonDown()
	{
		if (player.toolMode == Tool.Mode.WorkSpace || this.cursor.isLocked)
			return;
		OnToggleQuickAccess();
	}

	/// <summary>
	/// Every mode forwards to the base class.
	/// </summary>
	public override ToolController OnInputEvent(InputArgs args)
    {
      Tool.Mode toolmode = player.toolMode;
      switch(toolmode)
      {
        case Tool.Mode.WorkSpace:  return base.OnInputEvent(args);
        default: break;
      }

      return base.OnInputEvent(args);
    }

    /// <summary>
    /// Requests the opposite portfolio state by message on the player's update-state key instead of
    /// changing the portfolio directly.
    /// </summary>
    void OnToggledPortfolio()
    {
      if(player.portfolio.state == Wild.Portfolio.State.OPEN)
        port.msg.Send<Wild.Portfolio.State>(Wild.Portfolio.GetEventKey(player.Id, Wild.Portfolio.Events.UPDATE_STATE), Wild.Portfolio.State.CLOSED);
      else
        port.msg.Send<Wild.Portfolio.State>(Wild.Portfolio.GetEventKey(player.Id, Wild.Portfolio.Events.UPDATE_STATE), Wild.Portfolio.State.OPEN);
    }

	/// <summary>
	/// Only in `WorkSpace` mode. The player counts as looking at the button when the head faces
	/// within 60° of it (dot above 0.5) and the button's face points back against the gaze (dot
	/// below -0.5). Looking shows the menu and library tooltip; otherwise the wrist-turn hint is
	/// shown. Outside `WorkSpace` all three are off.
	/// </summary>
	void CheckWristTurnGesture()
	{
		if(this.device.player.toolMode == Tool.Mode.WorkSpace)
		{
			Vector3 buttonNormal = libraryButton.transform.forward;
			Vector3 buttonToHead = (libraryButton.transform.position - player.head.transform.position).normalized;
			Vector3 headForward = player.head.transform.forward;

			float normalDotHead = Vector3.Dot(headForward, buttonToHead);
			float normalDotButtonDir = Vector3.Dot(headForward, buttonNormal);

			bool lookingAtButton = normalDotHead > 0.5f && normalDotButtonDir < -0.5f;

			data.showVirtualMenu = lookingAtButton;
			data.showLibraryTooltip = lookingAtButton;
			data.showWristTurnTooltip = !lookingAtButton;
		}
		else
		{
			data.showVirtualMenu = false;
			data.showLibraryTooltip = false;
			data.showWristTurnTooltip = false;
		}
	}

	/// <summary>
	/// The vector runs from the head to the button. The test passes when the button's up axis
	/// points back toward the head by more than 120° (dot below -0.5) and its face is not turned
	/// more than about 139° against that vector (dot above -0.75).
	/// </summary>
	bool CheckVRUIGaze()
	{
		Vector3 buttonNormal = libraryButton.transform.forward;
		Vector3 buttonUpdir = libraryButton.transform.up;
		Vector3 buttonToHead = (libraryButton.transform.position - player.head.transform.position).normalized;

		float normalDotHead = Vector3.Dot(buttonNormal, buttonToHead);
		float normalDotUp = Vector3.Dot(buttonUpdir, buttonToHead);

		return normalDotHead > -0.75f && normalDotUp < -0.5f;
	}
  }
}
