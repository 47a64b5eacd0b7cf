/*
 * Places the player's room transform inside a hierarchy of parents (the workshop, the space, or a
 * workspace object) and keeps that placement in sync with attached devices, viewpoints and
 * presentation roles. Init must run first, because it sets the space, the layer masks, the device
 * list and the parent transforms that every other path uses. Teleports follow a common path:
 * StepInto reparents when the target changes, SetScaleInternal rescales about a pivot, and
 * TeleportRoom or TeleportRoomToLocalCore writes the pose and publishes it through UpdateNetwork.
 * The serialized data holds the current parent id and attached viewpoint id, and the locked flag
 * set by presentation state blocks most player-driven moves.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Wild
{
	/// <summary>
	/// This class contains all the data that supports the user experience for each room.
	/// </summary>
	public class RoomController : ControllerComponent
	{
		/// <summary>
		/// Holds the parent id, the attached viewpoint id and the room transform; UpdateNetwork
		/// publishes it under spaceId + "R".
		/// </summary>
		RoomSerializer data = new RoomSerializer();

		// Stack representing a hierarchy that we want to keep in case the player needs to step in and out of a parent
		Stack<ParentInfo> parents = new Stack<ParentInfo>();

		/// <summary>
		/// Created in Init, so devices can only be attached after Init has run.
		/// </summary>
		private List<DeviceController> _devices;
		public HeadController head { get; private set; }

		public UndoRedoManager undoRedoMgr { get; private set; }

		public string spaceId { get; private set; }

		public SpaceController space { get; private set; }


		/// <summary>
		/// Uniform scaling is assumed; StepInto records this value, TeleportPlayer multiplies head
		/// offsets by it, and SendUpdateEvent sends it.
		/// </summary>
		public float scale { get { return this.transform.lossyScale.y;} } //this returns the full scale
		public float localScale { get { return this.transform.localScale.y;} } //this returns the local scale
		/// <summary>
		/// inWorkshop and inSpace are both false while the room is parented to a workspace object.
		/// </summary>
		public bool inWorkshop { get { return string.IsNullOrEmpty(data.parentId); } }
		public bool inSpace { get { return data.parentId == spaceId; } }

		/// <summary>
		/// Null when nothing has been stepped into, for example right after TeleportToWorkshop
		/// clears the stack.
		/// </summary>
		public ParentInfo currentParent { get { return parents.Count > 0 ? parents.Peek() : null; } }

		// Interaction Masks ////////////

		LayerMask workshopTeleportInteractionMask;
		LayerMask workshopDesktopInteractionMask;
		LayerMask immersiveTeleportInteractionMask;
		LayerMask immersiveDesktopInteractionMask;

		private LayerMask GetLayerMask(string id)
		{
			int relativeLayer;
			// Yields a single-bit mask, for example relative layer 9 gives 512, or an empty mask
			// when the id has no layer.
			return LayerManager.Find(id, out relativeLayer) ? (LayerMask)(1 << relativeLayer) : (LayerMask)0;
		}

		/// <summary>
		/// Reads spaceId, so it must run after spaceId is assigned, as Init does.
		/// </summary>
		private void UpdateLayerMasks()
		{
			spaceLayerMask = GetLayerMask(spaceId);
			workshopLayerMask = GetLayerMask(Workshop.LayerKey(spaceId));

			// The workshop masks add the base space layer to the space and workshop layers, and
			// teleporting additionally hits walls; immersive masks hit only the space layer.
			workshopDesktopInteractionMask = spaceLayerMask | workshopLayerMask | 1 << LayerManager.BASE_SPACE;
			workshopTeleportInteractionMask = spaceLayerMask | workshopLayerMask | 1 << LayerManager.BASE_SPACE | 1 << LayerManager.WALL;
			immersiveDesktopInteractionMask = spaceLayerMask;
			immersiveTeleportInteractionMask = spaceLayerMask;
		}

		public LayerMask spaceLayerMask { get; private set; }
		public LayerMask workshopLayerMask { get; private set; }
		/// <summary>
		/// The mask is chosen from inWorkshop at each read, so it follows reparenting without being
		/// recomputed.
		/// </summary>
		public LayerMask teleportInteractionMask { get { return inWorkshop ? workshopTeleportInteractionMask : immersiveTeleportInteractionMask; } }
		public LayerMask desktopInteractionMask { get { return inWorkshop ? workshopDesktopInteractionMask : immersiveDesktopInteractionMask; } }

		//////////////////////////////




		////////// Viewpoints
		public IViewpoint viewpoint { get; private set; }

		public string ViewpointId { get { return viewpoint?.Id; } }
		/// <summary>
		/// Returns null when the room has drifted off its viewpoint (vpId cleared), even though
		/// viewpoint may still be set, as happens for a presenter in preview.
		/// </summary>
		public IViewpoint EnteredViewpoint { get { return string.IsNullOrEmpty(data.vpId) ? null : viewpoint; } }

		public event Action<IViewpoint> OnViewpointPresenceChanged;
		public event Action<string> OnViewpointNav;





		/////////// Init
		public void Init(PlayerController pc, SpaceController space, string spaceId, Transform workshopTransform, Transform spaceTransform)
		{
			// The order matters: the spawn search at the end may reach UpdateParent, which needs
			// the parent transforms and the space assigned above.
			base.Init(pc);
			this.spaceId = spaceId;
			this.space = space;
			UpdateLayerMasks();

			_devices = new List<DeviceController>();
			undoRedoMgr = new UndoRedoManager(port, this);

			this.workshopTransform = workshopTransform;
			this.spaceTransform = spaceTransform;

			// Paired with the removal in OnDestroy so the handler does not outlive this component.
			port.msg.Add("ws_forceteltable", OnForceTeleportToTable);

			UpdateWorkshopState();
			FindSpawnPointWithPortal(true);
			space.OnPresentationStateChanged += OnSpacePresentationStateChanged;
		}

		void OnDestroy()
		{
			port.msg.Remove("ws_forceteltable", OnForceTeleportToTable);
			undoRedoMgr.OnDestroy();
		}

		void OnForceTeleportToTable()
		{
			FindSpawnPointWithHead(true, false);
		}

		void Update()
		{
			// Publishes the room transform every frame; the period and comma keys turn the room in
			// 22.5 degree steps.
			UpdateNetwork();

			if (Input.GetKeyDown(KeyCode.Period))
			{
				RotateRoom(true);
			}
			else if (Input.GetKeyDown(KeyCode.Comma))
			{
				RotateRoom(false);
			}
		}

		/////////////////// Room Device Management

		public void AttachDevice(DeviceController device)
		{
			// A duplicate attach is ignored with a warning, so the list holds each device once.
			if(_devices.Contains(device) == true)
			{
				Debug.LogWarning("Trying to attach a device to room that already exists");
				return;
			}
			_devices.Add(device);
			device.transform.SetParent(this.transform, false);
			// An exact type comparison, so only a device whose runtime type is HeadController
			// becomes the head.
			if (device.GetType() == typeof(HeadController))
			{
				head = (HeadController)device;
				UpdateWorkshopState();

				// With no portal open, the player is spawned from the head position; desktop mode
				// also seeds the motor from the space.
				if (!player.portal.isOpen)
				{
					FindSpawnPointWithHead(true, false);
					if (player.inDesktopMode)
					{
						player.motor.SetInitialTransform(space);
					}
				}
			}
		}

		public void RemoveDevice(DeviceController device)
		{
			_devices.Remove(device);
			if (device == head)
			{
				head = null;
			}
		}

		/// <summary>
		/// Any attached device, head or hand, counts as presence.
		/// </summary>
		public bool IsPlayerPresent()
		{
			return _devices.Count > 0;
		}
		/// <summary>
		/// Returns the first attached HandController other than the given one, or null when there
		/// is none.
		/// </summary>
		public DeviceController GetPartner(DeviceController hand)
		{
			foreach(var device in _devices)
			{
				var sameTypeDevice = device as HandController;
				if(sameTypeDevice != null && sameTypeDevice != hand)
				{
					return sameTypeDevice;
				}
			}
			return null;
		}

		////////////////////// Teleporting

		private void FindSpawnPointWithHead(bool lookAtTable, bool tryToUseCurrentPosition)
		{
			if(head == null)
			{
				return;
			}
			// Builds the target from the head: its position in this room's local space, its
			// position re-expressed through this room as the standing point, and a forward vector.
			var focusTransform = new PlayerTeleportTransform(transform.InverseTransformPoint(head.transform.position), transform.TransformPoint(head.room.transform.InverseTransformPoint(head.transform.position)), transform.TransformPoint(head.room.transform.InverseTransformPoint(head.transform.forward)));
			// Maintain the y of the room, forget the y in the device
			focusTransform.worldStandingPosition.y = transform.position.y;
			// sendUpdate keeps its default of true here, unlike the portal path.
			FindSpawnPoint(focusTransform, lookAtTable, tryToUseCurrentPosition);
		}

		private void FindSpawnPointWithPortal(bool lookAtTable = true)
		{
			// Without an open portal this falls back to the head and lets the space keep the
			// current position when possible.
			if(!player.portal.isOpen)
			{
				FindSpawnPointWithHead(lookAtTable, true);
				return;
			}

			// Stands at the portal's local position mapped through this room and looks opposite
			// the portal's forward.
			var focusTransform = new PlayerTeleportTransform(transform.InverseTransformPoint(player.portal.transform.position), transform.TransformPoint(player.portal.transform.localPosition), transform.TransformDirection(-player.portal.transform.forward));
			// Maintain the y of the room, forget the y in the device
			focusTransform.worldStandingPosition.y = transform.position.y;
			// No local update event is sent for portal spawns.
			FindSpawnPoint(focusTransform, lookAtTable, false, false);
		}

		private void FindSpawnPoint(PlayerTeleportTransform focusTransform, bool lookAtTable, bool tryToUseCurrentPosition = true, bool sendUpdate = true)
		{
			// The space chooses the final standing point; the empty target id then steps the room
			// into the workshop.
			focusTransform.worldStandingPosition = space.FindWorkshopSpawnPoint(focusTransform.worldStandingPosition, tryToUseCurrentPosition);
			TeleportPlayer("", focusTransform, lookAtTable, sendUpdate);
		}

		/// <summary>
		/// Pushes a stack entry unless the id matches the top one; the entry stores the head's
		/// world position at room height and the current scale so StepOut can restore them.
		/// </summary>
		public bool StepInto(string newParentId)
		{
			if (parents.Count > 0 && newParentId == currentParent.id)
				return false;
			
			var avatarPosition = player.head.transform.position;
			avatarPosition.y = transform.position.y; // y position of the player should be in the Room
			parents.Push(new ParentInfo(newParentId, avatarPosition, scale));
			UpdateParent(newParentId);

			return true;
		}

		/// <summary>
		/// Needs at least two entries, so the bottom entry is never popped.
		/// </summary>
		public bool StepOut()
		{
			if (parents.Count <= 1)
				return false;
			
			var parentInfo = parents.Pop();
			UpdateParent(parents.Peek().id);

			// Returns the player to where they stood before entering the popped parent, at the
			// scale they had then.
			var playerTransform = new PlayerTeleportTransform(head.transform.localPosition, parentInfo.lastStandingPosition, transform.TransformPoint(head.room.transform.InverseTransformPoint(head.transform.forward)), parentInfo.lastScale);
			// StepInto inside TeleportPlayer sees the same id as the new top and pushes nothing.
			TeleportPlayer(currentParent.id, playerTransform, false);

			return true;
		}

		/// <summary>
		/// Leaves the room untouched when the id is unchanged.
		/// </summary>
		private void UpdateParent(string parentId)
		{
			if (data.parentId == parentId)
			{
				Debug.Log("We are already in this parent");
				return;
			}
			Transform newParent = null;
			// Assigned before the lookup so inWorkshop and inSpace below judge the new id.
			data.parentId = parentId;
			if (inWorkshop)
			{
				newParent = workshopTransform;
			}
			else if (inSpace)
			{
				newParent = spaceTransform;
			}
			else
			{
				// Any other id is looked up as an object in the space's WorkspaceVC.
				var workspace = space.GetComponent<WorkspaceVC>();
				if (workspace != null && workspace.FindObject(parentId) != null)
				{
					newParent = workspace.FindObject(parentId).transform;
				}
			}

			if(newParent == null)
			{
				Debug.LogWarning("Can't find parent: " + parentId);
				return;
			}

			// worldPositionStays is false, so the local pose is kept and the world pose moves with
			// the new parent.
			transform.SetParent(newParent, false);
			UpdateWorkshopState();
		}

		/// <summary>
		/// Teleport target: head position in room space, a world standing point, either a forward
		/// vector or an explicit room rotation, and a scale.
		/// </summary>
		class PlayerTeleportTransform
		{
			public Vector3 localHeadPosition = Vector3.zero;
			public Vector3 worldStandingPosition = Vector3.zero;
			public Quaternion roomRotation 
			{
				get
				{
					return _rotation;
				}
				set
				{
					_rotation = value;
					// Setting a rotation marks it as used, so TeleportPlayer takes it instead of
					// the room's current rotation.
					usingRotation = true;
				}
			}
			public bool usingRotation { get; private set; }
			public float scale = 1f;
			Quaternion _rotation = Quaternion.identity;
			public Vector3 roomForward = Vector3.forward;


			public PlayerTeleportTransform(Vector3 localHeadPos, Vector3 worldStandingPosition, Vector3 roomForward, float scale = 1f)
			{
				Init(localHeadPos, worldStandingPosition, roomForward, scale);
				// Init never touches roomRotation, so this constructor leaves usingRotation false.
				this.usingRotation = false;
			}

			public PlayerTeleportTransform(Vector3 localHeadPos, Vector3 worldStandingPosition, Quaternion roomRotation, float scale = 1f)
			{
				Init(localHeadPos, worldStandingPosition, Vector3.zero, scale);
				// The setter turns usingRotation on, so this constructor always yields a
				// rotation-driven target.
				this.roomRotation = roomRotation; // We perform initialization here because we don't want to force the setting of usingRotation to true when calling init
			}

			void Init(Vector3 localHeadPos, Vector3 worldStandingPosition, Vector3 roomForward, float scale)
			{
				this.localHeadPosition = localHeadPos;
				this.worldStandingPosition = worldStandingPosition;
				this.roomForward = roomForward;
				this.scale = scale;
			}

			public override string ToString()
			{
				return "Player Teleport Transform: \n" +
					"localHeadPosition: " + localHeadPosition + "\n" +
					"worldStandingPosition: " + worldStandingPosition + "\n" +
					"roomRotation: " + roomRotation + "\n" +
					"roomForward: " + roomForward;
			}
		}

		/// <summary>
		/// Stack entry for StepInto and StepOut; lastStandingPosition is a world position captured
		/// before entering the parent.
		/// </summary>
		public class ParentInfo
		{
			/// <summary>
			/// The only constructor overwrites these defaults.
			/// </summary>
			public Vector3 lastStandingPosition = new Vector3(0, 0, 1.5f);
			public float lastScale = 1f;
			public string id = "";

			public ParentInfo(string id, Vector3 lastStandingPositions, float lastScale)
			{
				lastStandingPosition = lastStandingPositions;
				this.lastScale = lastScale;
				this.id = id;
			}
		}

		/// <summary>
		/// Each new head pose re-checks whether the head is still on its viewpoint.
		/// </summary>
		public void OnNewHeadTransform()
		{
			UpdateViewpoint();
		}

		// Viewpoints

		[System.Flags]
		public enum ToolPermissions
		{
			/// <summary>
			/// Bit flags; All currently equals Teleport alone.
			/// </summary>
			None = 0,
			Teleport = 1 << 0,
			All = Teleport
		}
		/// <summary>
		/// Starts with Teleport; UpdatePresentationState clears it while locked and restores it on
		/// unlock.
		/// </summary>
		public ToolPermissions toolPermissions { get; private set; } = ToolPermissions.Teleport;
		public event Action<ToolPermissions> OnToolPermissionChanged;




		/// <summary>
		/// The limit is compared in squared form against a distance measured in room-local units.
		/// </summary>
		static ConfigFloat configViewpointDettachDist = Config.RegisterFloat("Config.Viewpoints.DettachDist", 0.5f, 0f, float.PositiveInfinity,
			"Distance between viewpoint and head position that will cause dettachment from a viewpoint");

		/// <summary>
		/// A null viewpoint detaches from the current one; a non-null one needs the head and
		/// records its id both as attached and as the navigation anchor.
		/// </summary>
		public void NavigateToViewpoint(IViewpoint viewpoint, bool forceInto = false)
		{
			if (viewpoint != null)
			{
				if (!head)
				{
					Debug.LogWarning("Navigation to " + viewpoint.Id + " failed because no head was in the Room");
					return;
				}
				data.vpId = navViewpointId = viewpoint.Id;

				var lastViewpoint = this.viewpoint;
				this.viewpoint = viewpoint;
				if (lastViewpoint != null)
				{
					lastViewpoint.PresenterPreviewEnabled = false;
				}

				// When a presenter moves between viewpoints during a presentation, the head keeps
				// its pose relative to the viewpoint: standing 1 m right of the old one lands it 1
				// m right of the new one, rotated and scaled with it.
				bool updatePresenterViewModel = !forceInto && lastViewpoint != null && space.PresentationActive && IsPresenter;
				if (updatePresenterViewModel)
				{
					// Head pose in space coordinates, with scale as the head-to-space world-scale
					// ratio.
					var inversyHeadSimilarity = new Similarity(space.spaceTransform.InverseTransformPoint(head.transform.position)
						, space.spaceTransform.InverseTransformRotation(head.transform.rotation)
						, head.transform.lossyScale.x / space.spaceTransform.lossyScale.x);
					var lastVpDynamicSimilarity = new Similarity(lastViewpoint.Position, lastViewpoint.Rotation, lastViewpoint.Scale);
					var vpDynamicSimilarity = new Similarity(viewpoint.Position, viewpoint.Rotation, viewpoint.Scale);
					var compensationSimilarity = (vpDynamicSimilarity * lastVpDynamicSimilarity.Inverse) * inversyHeadSimilarity;
					TeleportHeadToSpace(spaceId, compensationSimilarity.translation, compensationSimilarity.rotation, compensationSimilarity.scale);
				}
				else
				{
					TeleportHeadToSpace(spaceId, viewpoint.Position, viewpoint.Rotation, viewpoint.Scale);
				}

				// Navigation is announced only when the id changes; forceInto re-announces
				// presence even for the same viewpoint.
				var vpStateChanged = lastViewpoint?.Id != viewpoint.Id;

				if (vpStateChanged)
				{
					OnViewpointNav?.Invoke(viewpoint.Id);
				}

				if (vpStateChanged || forceInto)
				{
					OnViewpointPresenceChanged?.Invoke(viewpoint);
				}
			}
			else
			{
				if(this.viewpoint != null)
				{
					DettachFromViewpoint();
				}
			}
		}

		/// <summary>
		/// Does nothing when the space has no viewpoint manager or the id is unknown.
		/// </summary>
		void NavigateToViewpointId(string id, bool forceInto = false)
		{
			var vpManager = space.ViewpointManager;
			if (vpManager == null) return;

			IViewpoint newViewpoint;
			if (vpManager.TryGetViewpoint(id, out newViewpoint))
			{
				NavigateToViewpoint(newViewpoint, forceInto);
			}
		}
		
		/// <summary>
		/// Dereferences viewpoint, so callers must first check that one is set.
		/// </summary>
		void DettachFromViewpoint()
		{
			data.vpId = string.Empty;
			viewpoint.PresenterPreviewEnabled = false;
			viewpoint = null;
			// Published right away so other participants see the detachment.
			UpdateNetwork();
			OnViewpointNav?.Invoke(null);
			OnViewpointPresenceChanged?.Invoke(null);
		}

		/// <summary>
		/// The presentation state is captured first so the view update below reflects whether
		/// presentation was already running.
		/// </summary>
		public void PresentViewpointId(string id, bool forceInto = false)
		{
			var previousPresentationActive = space.PresentationActive;

			// if presentation is not on, let's navigate
			if(forceInto || !space.PresentationActive)
			{
				NavigateToViewpointId(id, forceInto);
			}

			// If we were already in presentation mode, we may need to update the presentation view
			if (previousPresentationActive && IsPresenter)
			{
				space.SetPresentationView(id);
			}
		}

		/// <summary>
		/// Steps from the last navigated id; during a presentation only the presenter changes the
		/// shared view, and others do nothing.
		/// </summary>
		public void PresentNextViewpoint(bool wrap)
		{
			var vpManager = space.ViewpointManager;
			if (vpManager == null) return;

			var group = vpManager.GetDefaultViewpointGroup();
			if (group == null) return;

			if(group.TryGetNextViewpoint(navViewpointId, wrap, out var vp))
			{
				if (space.PresentationActive)
				{
					if (IsPresenter)
					{
						space.SetPresentationView(vp.Id);
					}
				}
				else
				{
					NavigateToViewpoint(vp);
				}
			}
		}

		/// <summary>
		/// Mirror of PresentNextViewpoint in the other direction.
		/// </summary>
		public void PresentPrevViewpoint(bool wrap)
		{
			var vpManager = space.ViewpointManager;
			if (vpManager == null) return;

			var group = vpManager.GetDefaultViewpointGroup();
			if (group == null) return;

			if (group.TryGetPrevViewpoint(navViewpointId, wrap, out var vp))
			{
				if (space.PresentationActive)
				{
					if (IsPresenter)
					{
						space.SetPresentationView(vp.Id);
					}
				}
				else
				{
					NavigateToViewpoint(vp);
				}
			}
		}

		/// <summary>
		/// Attaches or detaches based on head distance; with the default 0.5 the threshold is 0.25
		/// squared, so a head 0.4 m away (0.16) stays attached.
		/// </summary>
		private void UpdateViewpoint()
		{
			if (!head || viewpoint == null)
				return;

			if (viewpoint.IsValid)
			{
				float dettachDstThreshold2 = configViewpointDettachDist.Value;
				dettachDstThreshold2 *= dettachDstThreshold2;

				Vector3 localHeadPosition = head.localTransform.translation;
				// The viewpoint is moved from space coordinates into room-local coordinates to
				// match the head translation.
				Vector3 spaceViewpointPosition = transform.InverseTransformPoint(space.spaceTransform.TransformPoint(viewpoint.Position));

				bool inViewpoint = !string.IsNullOrEmpty(data.vpId);

				if ((spaceViewpointPosition - localHeadPosition).sqrMagnitude <= dettachDstThreshold2)
				{
					// Re-attaches a head that has walked back onto the viewpoint.
					if (!inViewpoint)
					{
						viewpoint.PresenterPreviewEnabled = false;

						data.vpId = viewpoint.Id;
						UpdateNetwork();
						OnViewpointPresenceChanged?.Invoke(viewpoint);
					}
				}
				else
				{
					// If this is a presenter, we want to remain attached to the current viewpoint
					// But at the same time, we want to show our intention to move to head presenter

					if (space.PresentationActive)
					{
						if (IsPresenter)
						{
							viewpoint.PresenterPreviewEnabled = true;
							if (inViewpoint)
							{
								data.vpId = string.Empty;
								UpdateNetwork();
								OnViewpointPresenceChanged?.Invoke(null);
							}
						}
						else
						{
							NavigateToViewpoint(viewpoint, true);
						}
					}
					else
					{
						Debug.Log("Head motion triggered viewpoint dettachment", this);
						DettachFromViewpoint();
					}
					return;
				}
			}
			else
			{
				DettachFromViewpoint();
			}
		}

		// Presentation

		public bool IsPresenter { get; private set; }
		public event Action<bool> OnPresentationRoleChanged;
		/// <summary>
		/// The room is locked exactly when a presentation is active and this player is not
		/// presenting; locking clears Teleport, unlocking restores it.
		/// </summary>
		private void UpdatePresentationState(bool presentationActive, bool isPresenter)
		{
			var newLocked = presentationActive && !isPresenter;
			var lockChanged = locked != newLocked;
			if (lockChanged)
			{
				locked = newLocked;
				if (newLocked)
				{
					// clear teleport flag, but leave others as is
					toolPermissions &= ~ToolPermissions.Teleport;
				}
				else
				{
					// reset to default
					toolPermissions |= ToolPermissions.Teleport;
				}
				OnToolPermissionChanged?.Invoke(toolPermissions);
			}

			// Presenter status only counts while a presentation is active.
			var newIsPresenter = presentationActive && isPresenter;
			if(IsPresenter != newIsPresenter)
			{
				IsPresenter = newIsPresenter;
				OnPresentationRoleChanged?.Invoke(newIsPresenter);
			}

			// If we enter a space that's already in presentation mode, we need to navigate to the correct viewpoint
			if(lockChanged && newLocked)
			{
				NavigateToViewpointId(space.PresentationViewId, false);
			}
		}
		
		/// <summary>
		/// Without a given id and no active presentation, it picks the current viewpoint if it is
		/// in the default group, otherwise the group's first via a wrapping next step; it reports
		/// an error and returns if neither is possible.
		/// </summary>
		public void StartPresenting(string viewId = null)
		{
			if (!space.PresentationActive && string.IsNullOrEmpty(viewId))
			{
				var vpManager = space.ViewpointManager;
				var group = vpManager?.GetDefaultViewpointGroup();
				if (group != null)
				{
					// keep the current viewpoint if there is one, otherwise find another one
					IViewpoint current;
					if (!string.IsNullOrEmpty(navViewpointId) && group.TryGetViewpoint(navViewpointId, out current))
					{
						viewId = navViewpointId;
					}
					if (string.IsNullOrEmpty(viewId))
					{
						if (group.TryGetNextViewpoint(null, true, out var vp))
						{
							viewId = vp.Id;
						}
						else
						{
							port.Report(new Port.Report("No initial viewpoint available", Port.Report.Level.Error));
							return;
						}
					}
				}
				else
				{
					port.Report(new Port.Report("Trying to present a view without a viewpoint group", Port.Report.Level.Error));
					return;
				}
			}
			// With an active presentation and no id, null is passed through.
			space.PresentationManager.SetPresenter(true, viewId);
		}

		public void StopPresenting()
		{
			space.PresentationManager.SetPresenter(false, null);
		}

		public void UpdatePresentationRole(GuideChanged.StatusTypes role)
		{
			// Only the Guide status makes this player the presenter.
			UpdatePresentationState(space.PresentationActive, role == GuideChanged.StatusTypes.Guide);
		}
		void OnSpacePresentationStateChanged(bool presentationActive)
		{
			// Asks the space whether this player presents whenever the presentation turns on or
			// off.
			UpdatePresentationState(presentationActive, space.HasPresenter(player.Id));
		}

		///////////////////////// Teleporting methods that the pointers use

		public void TeleportToWorkshop()
		{
			// Empties the stack, so StepOut fails until two parents have been stepped into again.
			parents.Clear();
			UpdateParent("");
		}

		public void TeleportStandingToWorld(string targetId, Vector3 targetStandingPosition)
		{
			if (locked)
				return;

			// The default scale of 1 resets the room's local scale, and the room keeps its current
			// rotation.
			var playerTransform = new PlayerTeleportTransform(head.transform.localPosition, targetStandingPosition,
				Vector3.zero);
			TeleportPlayer(targetId, playerTransform, false);
		}

		public void TeleportStandingToWorld(string targetId, Vector3 worldPos, Quaternion worldRot)
		{
			if (locked)
				return;
			// The given rotation is used as the room rotation.
			var playerTransform = new PlayerTeleportTransform(head.transform.localPosition, worldPos, worldRot);

			TeleportPlayer(targetId, playerTransform, false);
		}

		//computes the room transform given the head transform, room height, and a constraint that the body is upright
		void UprightRoomTransformFromHeadTransform(Vector3 headPos, Quaternion headRot, float localScale,
			out Vector3 roomPos, out Quaternion roomRot)
		{
			// Keeps only yaw: the room yaw is the target head yaw minus the head's local yaw, so a
			// head turned 90 degrees in the room, sent to a 90 degree target, gives a room yaw of
			// 0.
			var headTransform = head.transform;

			var flatHeadLocalRot = FlattenRotation(headTransform.localRotation);
			roomRot = FlattenRotation(headRot) * Quaternion.Inverse(flatHeadLocalRot);
			// The room origin is placed so the scaled, rotated local head offset ends at headPos.
			roomPos = headPos - roomRot * (localScale * headTransform.localPosition);
		}

		void TeleportHeadToWorldCore(Vector3 headWorldPos, Quaternion headWorldRot)
		{
			// World targets need the world scale, hence lossyScale.
			UprightRoomTransformFromHeadTransform(headWorldPos, headWorldRot, this.transform.lossyScale.x,
				out var roomWorldPos, out var roomWorldRot);
			TeleportRoom(roomWorldPos, roomWorldRot);
		}

		void TeleportRoomToLocalCore(Vector3 roomLocalPos, Quaternion roomLocalRot, float roomLocalScale)
		{
			transform.localPosition = roomLocalPos;
			transform.localRotation = roomLocalRot;
			// Sets all three local axes to the same value.
			transform.localScale = new Vector3(roomLocalScale, roomLocalScale, roomLocalScale);
			UpdateNetworkCommon(true);			
		}

		void TeleportHeadToLocalCore(Vector3 headLocalPos, Quaternion headLocalRot, float playerLocalScale)
		{
			UprightRoomTransformFromHeadTransform(headLocalPos, headLocalRot, playerLocalScale,
				out var roomLocalPos, out var roomLocalRot);
			// Local scale is set directly here, not by SetScaleInternal.
			TeleportRoomToLocalCore(roomLocalPos, roomLocalRot, playerLocalScale);
		}

		void TeleportHeadToSpace(string targetId, Vector3 headSpacePos, Quaternion headSpaceRot, float playerSpaceScale)
		{
			// Not guarded by locked, so viewpoint navigation still moves a locked viewer.
			StepInto(targetId);

			var spaceTransform = space.spaceTransform;

			// We want to calculate the approriate localPlayerScale so that the height of the player in room is invariant across rooms
			var localPlayerScale = playerSpaceScale * (spaceTransform.transform.lossyScale.x / this.transform.parent.lossyScale.x);
			SetScaleInternal(localPlayerScale, transform.position, transform.rotation);

			TeleportHeadToWorldCore(
				spaceTransform.TransformPoint(headSpacePos),
				spaceTransform.TransformRotation(headSpaceRot)
			);
		}

		public void TeleportHeadToWorld(string targetId, Vector3 headWorldPos, Quaternion headWorldRot, float localPlayerScale)
		{
			if (locked)
				return;

			StepInto(targetId);
			// Scales about the current position before placing the head, so the head offset uses
			// the new scale.
			SetScaleInternal(localPlayerScale, transform.position, transform.rotation);
			TeleportHeadToWorldCore(headWorldPos, headWorldRot);
		}

		public void TeleportHeadToLocal(string targetId, Vector3 headLocalPos, Quaternion headLocalRot, float localPlayerScale)
		{
			if (locked) return;
			StepInto(targetId);
			TeleportHeadToLocalCore(headLocalPos, headLocalRot, localPlayerScale);
			UpdateCameraScale();
		}

		/// <summary>
		/// Steps into the target, rescales without publishing, places the room so the head lands
		/// horizontally on the standing point, optionally turns toward the table, and publishes
		/// once.
		/// </summary>
		void TeleportPlayer(string targetId, PlayerTeleportTransform playerTransform, bool lookAtTable, bool sendUpdate = true)
		{
			StepInto(targetId);

			// We set the scale of the room in order for the player's head to be at 'playerRoomScale' tall
			SetScaleInternal(playerTransform.scale, transform.position, transform.rotation, false);

			var roomRotation = transform.rotation;
			if (playerTransform.usingRotation)
				roomRotation = playerTransform.roomRotation;
			// Example: head local (0.5, 1.7, 0), scale 1 and no rotation give an offset (0.5, 0,
			// 0) once y is dropped, so standing at (3, 0, 4) puts the room at (2.5, 0, 4).
			var localOffset = roomRotation * playerTransform.localHeadPosition * scale;
			localOffset.y = 0;
			
			var roomPosition = playerTransform.worldStandingPosition  - localOffset;
			
			if (lookAtTable)
			{
				//make sure it matches the y value of the player
				transform.position = roomPosition;
				FaceTable(playerTransform.worldStandingPosition, playerTransform.roomForward);
				roomPosition = transform.position;
				roomRotation = transform.rotation;
			}
			
			TeleportRoom(roomPosition, roomRotation, sendUpdate);
		}

		void UpdateNetworkCommon(bool sendLocalNotification)
		{
			// The network data is always refreshed; only the local message is optional.
			UpdateNetwork();
			if (sendLocalNotification)
			{
				SendUpdateEvent();
			}
		}

		public void TeleportRoom(Vector3 roomWorldPosition, Quaternion roomWorldRotation, bool sendUpdateEvent = true)
		{
			transform.position = roomWorldPosition;

			// Pitch and roll are dropped so the room stays upright.
			transform.rotation = FlattenRotation(roomWorldRotation);
			UpdateNetworkCommon(sendUpdateEvent);
		}


		public void RotateRoomAroundHead(float rotationAngle, bool sendUpdateEvent = true)
		{
			if (locked)
				return;

			// Turns about the camera's position so the viewer does not move.
			transform.RotateAround(head.vrCamera.transform.position, Vector3.up, rotationAngle);
			UpdateNetworkCommon(sendUpdateEvent);
		}

		public void ForceNetworkUpdate()
		{
			UpdateNetwork();
			SendUpdateEvent();
		}

		void SendUpdateEvent()
		{
			// Tells listeners whether the room is in the workshop and its world scale.
			port.msg.Send("ws_ptel_", inWorkshop, scale);
		}

		/// <summary>
		/// Rotates the room about the standing point so the forward faces the world origin;
		/// standing at (5, 0, 0) facing +z gives 90 degrees, signed -90, turning toward -x.
		/// </summary>
		void FaceTable(Vector3 objWorldLookPos, Vector3 objWorldLookRot)
		{
			var lookDir = Vector3.zero - objWorldLookPos;
			lookDir.y = 0f;
			var headForward = objWorldLookRot;
			headForward.y = 0f;
			var angle = Vector3.Angle(headForward, lookDir);
			angle *= Vector3.Dot(Vector3.Cross(Vector3.up, headForward), lookDir) > 0 ? 1 : -1;
			transform.RotateAround(objWorldLookPos, Vector3.up, angle);
		}

		public void Move(Vector3 offset)
		{
			if (locked)
				return;
			TeleportRoom(transform.position + offset, transform.rotation);
		}

		public void SetScale(float toLocalScale, Vector3 pivotInWorld, Quaternion rotationWorld, bool updatePositionNow = true)
		{
			if (locked)
				return;
			SetScaleInternal(toLocalScale, pivotInWorld, rotationWorld, updatePositionNow);
		}

		// Local space version
		void SetScaleInternal(float toLocalScale, Vector3 pivotInWorld, Quaternion rotationWorld, bool updatePositionNow = true)
		{
			var rotationOnlyWorld = FlattenRotation(rotationWorld);

			var parent = transform.parent;

			var pivotInParentSpace = parent.InverseTransformPoint(pivotInWorld);
			var rotationInParentSpace = parent.InverseTransformRotation(rotationOnlyWorld);

			var deltaRotationInParentSpace = rotationInParentSpace * Quaternion.Inverse(this.transform.localRotation);
			var scaleFactor = toLocalScale / this.transform.localScale.x;

			var newRoomPosInParentSpace = pivotInParentSpace + scaleFactor * 
				(deltaRotationInParentSpace * (this.transform.localPosition - pivotInParentSpace));
			this.transform.localPosition = newRoomPosInParentSpace;
			this.transform.localRotation = rotationInParentSpace;
			this.transform.localScale = Vector3.one * toLocalScale;

			UpdateCameraScale();
			if (updatePositionNow)
			{
				UpdateNetworkCommon(true);
			}
		}

		void RotateRoom(bool toTheRight)
		{
			// Sets an absolute yaw rather than adding to the current one; with 16 steps, -1 wraps
			// to 15 (337.5 degrees) and 16 wraps to 0.
			this.rotationStep = toTheRight ? this.rotationStep + 1 : this.rotationStep - 1;
			if (this.rotationStep < 0)
				this.rotationStep = maxSteps + this.rotationStep;
			else if (this.rotationStep >= maxSteps)
				this.rotationStep = maxSteps - this.rotationStep;
			var deltaStepAngle = 22.5f;
			var newRotation = Quaternion.Euler(0, deltaStepAngle*this.rotationStep, 0);

			TeleportRoom(this.transform.position, newRotation);
		}

		/// <summary>
		/// 16 steps of 22.5 degrees.
		/// </summary>
		float maxSteps = 360f / 22.5f;
		Quaternion FlattenRotation(Quaternion rot)
		{
			var euler = rot.eulerAngles;
			// Zeroing the x and z Euler angles keeps only yaw.
			euler.x = euler.z = 0;
			return Quaternion.Euler(euler);
		}

		void UpdateCameraEffects()
		{
			if (head == null) return;

			//update after fade has been computed
			head.UpdateEffects(!inWorkshop);
		}

		void UpdateCameraScale()
		{
			if (head == null) return;

			// Settings differ between workshop and immersive mode, and the audio listener follows
			// the room's world scale.
			head.SetCameraClipping(!inWorkshop);
			space.AudioListenerWorldScale = this.transform.lossyScale.x;
		}

		void UpdateCameraMask()
		{
			if (head == null)
				return;

			// The space layer is always drawn; without it the mask is left unchanged.
			if (!LayerManager.Find(spaceId, out int relativeLayer))
				return;
			int layerMask = 1 << relativeLayer;

			// Showing the workshop adds the base space and workshop layers; outside the welcome
			// space a missing workshop layer leaves the mask unchanged.
			if(inWorkshop && space.showWorkshop)
			{
				if (space.isWelcomeSpace == false && !LayerManager.Find(Workshop.LayerKey(spaceId), out relativeLayer))
					return;

				layerMask |= 1 << LayerManager.BASE_SPACE;
				layerMask |= 1 << relativeLayer;
			}

			head.SetCullingMask(layerMask);
		}

		/// <summary>
		/// Runs after each reparent or head attach; the camera helpers skip themselves when there
		/// is no head.
		/// </summary>
		void UpdateWorkshopState()
		{
			if (head != null)
			{
				space.EnterWorkspace(inWorkshop, head);
			}
			UpdateCameraScale();
			UpdateCameraMask();
			UpdateCameraEffects();
		}

		void UpdateNetwork()
		{
			// update transform
			WildspaceUtils.ApplyTransformToData(data.transform, this.transform);

			playerOutput.UpdateData(spaceId + "R", data);
		}

		/// <summary>
		/// The last navigated viewpoint id; detaching keeps it, so next and previous still step
		/// from it.
		/// </summary>
		private string navViewpointId;
		/// <summary>
		/// True while another player presents; blocks the public teleport, move, scale and rotate
		/// calls.
		/// </summary>
		private bool locked = false;

		private Transform workshopTransform;
		private Transform spaceTransform;

		/// <summary>
		/// Step index for the keyboard rotation, kept in the range 0 to 15.
		/// </summary>
		private float rotationStep = 0;
	}
}
