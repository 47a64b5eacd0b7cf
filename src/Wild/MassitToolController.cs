/*
 * Turns trigger and collision input into three activities: creating masses with one or two hands,
 * copying through an array subtool, and editing the faces of a touched cubit. The Mode property is
 * the hub. Setting it writes the serialized mode and picks the trackpad context action, and
 * touching, massing and editing all fall back to triggerMode, which entering IDLE resets. Attach
 * must run before any input, because it creates the creator, the array subtool and the context
 * actions that the Mode setter reads. State kept across calls includes the touched-cubit set, the
 * partner device whose cursor stays locked while massing, and the content-deletion subscription
 * used during face editing.
 */
using System.Collections.Generic;
using UnityEngine;
using Port.Msg;
using Port;
using Wild.Location;
using Wild.VRUI;

namespace Wild
{
	/// <summary>
	/// Tool for drawing masses.
	/// </summary>
	internal sealed class MassitToolController : ToolHeadController
	{
		const int kUIOverlay_EditContext = 0;
		const int kUIOverlay_DoneContext = 1;
		const int kUIOverlay_MeasureContext = 2;

		// tool UI submodes (data.ui.submode); NONE is the serializer's initial value
		static class UIMode { public const int NONE = 0; }

		/// <summary>
		/// Icons for the three trackpad context actions: edit starts face editing, done stops it,
		/// and measure is shown by MeasureToggleAction.
		/// </summary>
		static ToolUI2VC.IconInfoPacked kUIIcon_EditContext = new ToolUI2VC.IconInfoPacked(3, 0);
		static ToolUI2VC.IconInfoPacked kUIIcon_DoneContext = new ToolUI2VC.IconInfoPacked(3, 1);
		static ToolUI2VC.IconInfoPacked kUIIcon_MeasureContext = new ToolUI2VC.IconInfoPacked(3, 2);

		static LocalizedString howtoMassTip = new LocalizedString("HowToMassTip");

		#region Variables

		/// <summary>
		/// Passed to device.Rumble whenever a collision ends, or when one begins on a Triggerable.
		/// </summary>
		const float RUMBLE_STRENGTH = 800f;

        /// <summary>
        /// Serialized tool state, exposed as the same instance through serializer, so the writes to
        /// mode, measureOn, activeFaceIndex and editingCubitId all land in it.
        /// </summary>
        private readonly MassitToolSerializer data = new MassitToolSerializer();

        /// <summary>
        /// Fetched in Attach from this GameObject; it starts and stops creation and receives the
        /// measuring flag.
        /// </summary>
        private MassCreatorController creator;

        /// <summary>
        /// Partner device recorded when massing starts; its root cursor stays locked until
        /// StopCreate, which also clears this field.
        /// </summary>
        private DeviceController currentPartner;
        /// <summary>
        /// The cubit currently chosen among those touched: the interactable one with the smallest
        /// CubitSelectionPriority, or null.
        /// </summary>
        private CubitAbilities touchedCubitAbilities;
		/// <summary>
		/// Cubit whose faces are being edited; while it is non-null, mass creation and touch-driven
		/// mode changes are suppressed.
		/// </summary>
		private CubitAbilities editingCubitAbilities;
        /// <summary>
        /// Every cubit with a collision Down and no matching Up yet; used to pick a replacement
        /// when the chosen cubit is lost.
        /// </summary>
        private HashSet<CubitAbilities> touchedCubits = new HashSet<CubitAbilities>();
		/// <summary>
		/// Frame number of the last interactability check, so HeldDown re-checks the chosen cubit
		/// at most once per frame.
		/// </summary>
		private int lastTouchedCubitInteractibleCheck;
        /// <summary>
        /// True when the partner was squeezing its trigger as massing began; releasing this trigger
        /// then does not end creation, and Update ends it once both triggers are released.
        /// </summary>
        private bool twoHandedMassing;
        public float lockHoldTime = 0.5f;
        private bool enableButtonLock;

		private ArrayToolController arrayTool;

		/// <summary>
		/// Mode to return to after touching, massing or editing ends; in this class it is only
		/// assigned, to IDLE, inside the Mode setter.
		/// </summary>
		private Massit.Mode triggerMode;
		private float trackpadPressStartTime;
		private string eventChannel;
		/// <summary>
		/// Settings panel created on the first Attach and reused on later attaches.
		/// </summary>
		private UIPanelToolController uiPanel;
		private UIViewController uiView;

        #endregion

        /// <summary>
        /// Trackpad action that flips measuring on each press and mirrors the flag into the
        /// serializer, the mass creator and the bound button's toggle state; it can be bound to
        /// only one button at a time.
        /// </summary>
        private class MeasureToggleAction : VRToolController.TrackpadButtonAction
		{
			private MassitToolController tool;
			private VRToolController.IVRToolTrackpadButton button;
			private bool measureOn;
			public bool MeasureOn
			{
				get
				{
					return measureOn;
				}
				set
				{
					// Assigning an unchanged value does nothing; OnButtonDown calls
					// SetMeasureToggle directly instead.
					if (measureOn != value)
					{
						SetMeasureToggle(value);
					}
				}
			}

			private void SetMeasureToggle(bool value)
			{
				this.measureOn = value;
				tool.data.measureOn = value;
				// Reads tool.creator, so the action only works after Attach has fetched the
				// creator.
				tool.creator.measuringOn = value;
				
				if (button != null)
				{
					button.Toggled = value;
				}
			}

			public override ToolUI2VC.IconInfoPacked Icon
			{
				get
				{
					return kUIIcon_MeasureContext;
				}
			}

			public MeasureToggleAction(MassitToolController tool)
			{
				this.tool = tool;
			}

			public override void OnButtonDown()
			{
				SetMeasureToggle(!measureOn);
			}

			public override void OnBound(VRToolController.IVRToolTrackpadButton button)
			{
				if (this.button != null)
				{
					throw new System.InvalidOperationException("MeasureToggleAction already bound");
				}
				this.button = button;
				// A newly bound button takes the current state straight away.
				button.Toggled = measureOn;
			}

			public override void OnUnbound(VRToolController.IVRToolTrackpadButton button)
			{
				// Unbinding must name the same button that was bound; anything else throws.
				if (this.button != button)
				{
					throw new System.InvalidOperationException("MeasureToggleAction button mismatch");
				}
				this.button = null;
			}
		}

		#region Static Operations

		/// <summary>
		/// The priority of the specified cubit when selecting between multiple floor touch cubits
		/// </summary>
		public static float CubitSelectionPriority(CubitAbilities cubitAbilities)
		{
			// Approximates world volume using only the x component of lossyScale, treating scale
			// as uniform. Example: lossy x of 2 and bounds 1×1×3 give (2,2,6), so the priority is
			// 24. Smaller values win.
			var scale = cubitAbilities.transform.lossyScale.x * cubitAbilities.localBounds.size;
			return scale.x * scale.y * scale.z;
		}

		#endregion // Static Operations

		public override ISerializer serializer
		{
            get
            {
				return data;
            }
		}

        private Massit.Mode Mode
        {
            get
            {
                // The mode is stored in the serializer as an int.
                return (Massit.Mode) data.mode;
            }
            set
            {
                data.mode = (int) value;

				// Each mode gets its own context action: copy toggle when idle or touching a
				// tooltip, edit when touching a cubit, done while editing faces, and measure while
				// massing or dragging a face.
				switch (value)
				{
					case Massit.Mode.IDLE:
						this.triggerMode = Massit.Mode.IDLE;
						this.toolBody.ContextAction = arrayTool.CopyToggleContextAction;
						break;
					case Massit.Mode.TOUCHING_TOOLTIP:
						this.toolBody.ContextAction = arrayTool.CopyToggleContextAction;
						break;
					case Massit.Mode.TOUCHING_CUBIT:
						this.toolBody.ContextAction = editContextAction;
						break;
					case Massit.Mode.EDITING_FACES:
						this.toolBody.ContextAction = doneContextAction;
						break;
					case Massit.Mode.MASSING:
					case Massit.Mode.DRAGGING_FACE:
						this.toolBody.ContextAction = measureContextAction;
						break;
				}
				// Sent after every assignment, even when the mode is unchanged.
				rootTool.OnPartnerMessage("ws_GrabHandle", null);
			}
		}

		VRToolController.IVRToolTrackpadButtonAction editContextAction;
		VRToolController.IVRToolTrackpadButtonAction doneContextAction;
		MeasureToggleAction measureContextAction;

		public override void Attach(DeviceController hand, CursorController cursor)
		{
			// Order matters: arrayTool, creator and the context actions must exist before Mode =
			// IDLE below, because the setter reads arrayTool and the actions.
			base.Attach(hand, cursor);

			player.BindGrabSettings();
            if (uiPanel == null)
            {
                uiView = new UIViewController();
                uiView.uiViewId = "GS";
                uiPanel = new UIPanelToolController(cursor.player, "gts_showmass");
                uiPanel.Contents = uiView;
            }
            uiPanel.Contents = uiView;
			SendPartnerMessage("ws_Attach_ToolSettings", uiPanel);
			arrayTool = AddSubTool(gameObject.AddComponent<ArrayToolController>());
			creator = gameObject.GetComponent<MassCreatorController>();

			editContextAction = new VRToolController.SimpleTrackpadButtonDownAction(StartCubitFaceEditing, kUIIcon_EditContext);
			doneContextAction = new VRToolController.SimpleTrackpadButtonDownAction(StopCubitFaceEditing, kUIIcon_DoneContext);
			measureContextAction = new MeasureToggleAction(this);

			Mode = Massit.Mode.IDLE;

			// One channel per device type; for example, device type 1 gives ws_Lj_1. Any layer
			// jump on it stops creation.
			eventChannel = "ws_Lj_" + ((int)device.deviceType);
			port.msg.Add<string>(eventChannel, OnDeviceLayerJumped);
			creator.Init(player, hand);
			toolBody.SetHelpVideoURL("https://downloads.example/product/help/MASSIT", howtoMassTip);
        }

		/// <summary>
		/// Undoes Attach: it clears the settings panel and unbinds grab settings, and through
		/// OnDisable it ends face editing and drops the layer-jump subscription.
		/// </summary>
		public override void Detach()
		{
			SendPartnerMessage("ws_Attach_ToolSettings", null);
			player.UnbindGrabSettings();
			OnDisable();
			base.Detach();
		}

        void OnDisable()
        {
            FinishCubitFaceEditing();
            port.msg.Remove<string>(eventChannel, OnDeviceLayerJumped);
        }

        /// <summary>
        /// The layer argument is ignored; any jump stops creation with the recorded partner.
        /// </summary>
        void OnDeviceLayerJumped(string layer)
        {
            StopCreate(currentPartner);
        }

		void Update() {
			// While a face edit is active and no face is being dragged, the hovered face index is
			// published every frame.
			if (Mode == Massit.Mode.EDITING_FACES && editingCubitAbilities != null && editingCubitAbilities.enableFaceEditing && !editingCubitAbilities.dragging)
			{
					data.activeFaceIndex = editingCubitAbilities.OnFaceHover();
			}

            // The two-handed check below runs only while a partner is recorded, which is set when
            // massing starts.
            if (currentPartner == null) {
                return;
            }
            if (currentPartner.tool == null) {
                return;
            }

                // Two-handed massing ends only once both this trigger and the partner's are
                // released.
                if (!device.tool.squeezingTrigger && Mode == Massit.Mode.MASSING && twoHandedMassing) {
                    if (!currentPartner.tool.squeezingTrigger) {
                        StopCreate(currentPartner);
                        twoHandedMassing = false;
                    }
                }
		}

        /// <summary>
		/// Updates the currently touched cubit if the collision event passed in is for such a cubit.
		/// </summary>
		void UpdateTouchedCubit(InputEvent.Action action, CubitAbilities cubeAbilities, CursorController cursor)
		{
			// Handle updates to the currently touched cubit.
			if(action == InputEvent.Action.Up)
			{
				// Drop the chosen cubit when its own collision ends; a replacement is picked at
				// the bottom.
				if(touchedCubitAbilities == cubeAbilities)
				{
					touchedCubitAbilities = null;
				}
				// A failed Remove means an Up arrived without a matching Down, which is only
				// logged.
				if(!touchedCubits.Remove(cubeAbilities))
				{
					Debug.LogWarning("Unbalanced 'up/down' collision events for prop " + cubeAbilities.name);
				}
			}
			else if(action == InputEvent.Action.Down)
			{
				// Add returns false for a duplicate Down, which is logged and otherwise ignored.
				if(touchedCubits.Add(cubeAbilities))
				{
					// Don't add a new touched cubit if the cursor is currently blocked
					if(cubeAbilities.IsInteractable(cursor))
					{
						// Unity object truthiness: false when null or destroyed.
						if(touchedCubitAbilities)
						{
							// Choose the smallest cubit if already touching a cubit
							float selectionPriority = CubitSelectionPriority(touchedCubitAbilities);
							
							// Only a strictly smaller priority replaces the current choice, so on
							// a tie the existing cubit stays.
							if (CubitSelectionPriority(cubeAbilities) < selectionPriority)
							{
								touchedCubitAbilities = cubeAbilities;
								lastTouchedCubitInteractibleCheck = Time.frameCount;
							}
						}
						else
						{
							// No other touched cubit yet
							touchedCubitAbilities = cubeAbilities;
							lastTouchedCubitInteractibleCheck = Time.frameCount;
						}
					}
				}
				else
				{
					Debug.LogWarning("Multiple 'down' collision events recieved for prop " + cubeAbilities.name);
				}
			}
			// Update the current touched cubit if needed
			else if(action == InputEvent.Action.HeldDown)
			{
				// HeldDown arrives for each touched cubit, so the per-frame guard keeps the
				// re-check to once per frame.
				if(lastTouchedCubitInteractibleCheck != Time.frameCount)
				{
					lastTouchedCubitInteractibleCheck = Time.frameCount;

					// Remove the current touched cubit if its no longer interactible
					if(touchedCubitAbilities && !touchedCubitAbilities.IsInteractable(cursor))
					{
						touchedCubitAbilities = null;

						// Losing the chosen cubit resets the mode only when no face edit is in
						// progress.
						if(editingCubitAbilities == null)
						{
							Mode = triggerMode;
						}
					}
				}

				// Choose the smallest cubit if already touching a cubit
				if(touchedCubitAbilities && touchedCubitAbilities.IsInteractable(cursor))
				{
					// Compare the cubit of this event with the current choice.
					float selectionPriority = CubitSelectionPriority(touchedCubitAbilities);

					if (CubitSelectionPriority(cubeAbilities) < selectionPriority)
					{
						touchedCubitAbilities = cubeAbilities;
						lastTouchedCubitInteractibleCheck = Time.frameCount;
					}
				}
			}

			// Update the current touched cubit if needed
			if(touchedCubitAbilities == null)
			{
				// With nothing chosen, pick the interactable touched cubit with the lowest
				// priority; if none is interactable, the choice stays null.
				CubitAbilities newTouchedCubitAbilities = null;
				float currentSelectionPriority = float.PositiveInfinity;

				foreach(CubitAbilities cubit in touchedCubits)
				{
					if(cubit.IsInteractable(cursor))
					{
						if(newTouchedCubitAbilities)
						{
							// Choose the smallest cubit if already touching a cubit
							float candidateSelectionPriority = CubitSelectionPriority(cubit);
							
							if (candidateSelectionPriority < currentSelectionPriority)
							{
								newTouchedCubitAbilities = cubit;
								currentSelectionPriority = candidateSelectionPriority;
							}
						}
						else
						{
							// First touched cubit found
							newTouchedCubitAbilities = cubit;
							currentSelectionPriority = CubitSelectionPriority(cubit);
						}
					}
				}

				touchedCubitAbilities = newTouchedCubitAbilities;
				lastTouchedCubitInteractibleCheck = Time.frameCount;
			}
		}

        void SetMassesVisible()
        {
            device.room.space.SetVisibility(Wildspace.VisibilityNodes.masses, true);
        }

		/// <summary>
		/// Trigger-axis events drive creation, copying and face dragging; collision events drive
		/// touch state. Handled paths return this, and everything else falls through to base.
		/// </summary>
		public override ToolController OnInputEvent(InputArgs args)
		{
			InputEvent e = args.e;
			CursorController curs = args.cursor;

            if (e.GetKey() == InputKey.TRIGGER_AXIS)
            {
				var e2 = e as Axis1InputEvent;
				var focused = curs.focus;
				
				if (e2.action == InputEvent.Action.Down)
                {
                    // The pointer ray stays off from press until the Up below.
                    DisablePointerRay();

                    // Order on press: a one-handed mass from a focused Triggerable first, then a
                    // two-handed mass, then an array copy.
                    if (Mode == Massit.Mode.IDLE || Mode == Massit.Mode.TOUCHING_TOOLTIP)
                    {
                        var massType = MassCreatorController.MassType.CUBE;

                        foreach (var ability in focused)
                        {
                            var triggerable = ability as Triggerable;

							// When StartCreate returns false, the loop tries the next focused
							// ability.
							if (editingCubitAbilities == null && triggerable != null && creator.StartCreate(curs, triggerable.transform, massType, null))
                            {
                                SetMassesVisible();
                                measureContextAction.MeasureOn = false;
                                currentPartner = curs.tool.device.Partner;
                                // If the partner is already squeezing, this becomes a two-handed
                                // mass.
                                twoHandedMassing = currentPartner.tool.squeezingTrigger;
                                // Both cursors stay locked until StopCreate unlocks them.
                                currentPartner.tool.rootCursor.Lock();
                                rootCursor.Lock();
                                Mode = Massit.Mode.MASSING;
                                return this;
                            }
                        }

                        // The two-handed mass is anchored at the partner's root cursor, not at a
                        // focused object.
                        if (CanCreateTwoHandedMass(curs) && creator.StartCreate(curs, curs.tool.device.Partner.tool.rootCursor.transform, massType, null))
                        {
                            SetMassesVisible();
                            twoHandedMassing = true;
                            measureContextAction.MeasureOn = false;
                            currentPartner = curs.tool.device.Partner;
                            currentPartner.tool.rootCursor.Lock();
                            rootCursor.Lock();
                            Mode = Massit.Mode.MASSING;
                            return this;
                        }

                        if (arrayTool.CanStart)
                        {
                            arrayTool.StartCopy(curs);
                            toolBody.ToolHeadMode = arrayTool.CopyingMode;
                            return this;
                        }
                    }
                    else if (Mode == Massit.Mode.EDITING_FACES && editingCubitAbilities != null)
                    {
                        // reset active face to nothing so we can find the right one after dragging
                        if (editingCubitAbilities.enableFaceEditing)
                        {
                            // -1 marks no active face until the drag resolves one.
                            data.activeFaceIndex = -1;
                            editingCubitAbilities.OnFaceGrab();
                            Mode = Massit.Mode.DRAGGING_FACE;
                        }  
                    }
                }
                else if (e2.action == InputEvent.Action.HeldDown)
                {
					if (arrayTool.IsCopying)
					{
						arrayTool.UpdateCopy(curs);
						return this;
					}

                    // When the partner releases during two-handed massing, the corner is set with
                    // false; an Up while the partner still holds sets it with true.
                    if (twoHandedMassing && currentPartner != null && currentPartner.tool != null)
                    {
                        if (!currentPartner.tool.squeezingTrigger)
                        {
                            creator.SetCubeCornerPosition(false);
                        }
                    }

                    var massType = MassCreatorController.MassType.CUBE;

                    // Two-handed massing can also begin while this trigger is held, once the
                    // partner squeezes and CanCreateTwoHandedMass holds.
                    if (Mode != Massit.Mode.MASSING && Mode != Massit.Mode.DRAGGING_FACE && Mode != Massit.Mode.EDITING_FACES && CanCreateTwoHandedMass(curs) &&
                        creator.StartCreate(curs, curs.tool.device.Partner.tool.rootCursor.transform, massType, null))
                    {
                        SetMassesVisible();
                        twoHandedMassing = true;
                        measureContextAction.MeasureOn = false;
                        currentPartner = curs.tool.device.Partner;
                        currentPartner.tool.rootCursor.Lock();
                        rootCursor.Lock();
                        Mode = Massit.Mode.MASSING;
                    }

                    if (Mode == Massit.Mode.DRAGGING_FACE && editingCubitAbilities != null)
                    {
                        if (editingCubitAbilities.enableFaceEditing)
                        {
                            editingCubitAbilities.OnFaceDrag(measureContextAction.MeasureOn);
                        }
                    }
				}
				else if (e2.action == InputEvent.Action.Up)
				{
					EnablePointerRay();
                    if (arrayTool.IsCopying)
                    {
                        arrayTool.FinishCopy();
                        toolBody.ToolHeadMode = null;
                    }
                    
                    // One-handed massing ends on release; two-handed massing continues until
                    // Update sees both triggers released.
                    if (currentPartner != null && currentPartner.tool != null && !twoHandedMassing)
                    {
                        StopCreate(currentPartner);
                    }
                    else if (twoHandedMassing && currentPartner != null && currentPartner.tool != null && currentPartner.tool.squeezingTrigger && twoHandedMassing)
                    {
                        creator.SetCubeCornerPosition(true);
                    }

                    // Releasing a dragged face returns to EDITING_FACES and switches measuring
                    // off.
                    if (Mode == Massit.Mode.DRAGGING_FACE)
                    {
                        if (editingCubitAbilities != null && editingCubitAbilities.enableFaceEditing)
                        {
                            editingCubitAbilities.OnFaceRelease();
                            measureContextAction.MeasureOn = false;
                        }
                        Mode = Massit.Mode.EDITING_FACES;
                    }
                }
            }
            else if (e.GetKey() == InputKey.COLLISION)
            {
                var action = e.action;
                var e2 = e as CollisionInputEvent;

				// Rumble on every collision end, and on the start of a touch with a Triggerable.
				if (action == InputEvent.Action.Up || (action == InputEvent.Action.Down && e2.ability is Triggerable))
				{
					device.Rumble(RUMBLE_STRENGTH);

					// Touch changes the mode only when no face edit is active and the copy toggle
					// is off; an Up falls back to triggerMode.
					if (editingCubitAbilities == null && !arrayTool.CopyToggleOn)
					{
						Mode = (e.action == InputEvent.Action.Down) ? Massit.Mode.TOUCHING_TOOLTIP : triggerMode;
					}
				}

				var cubit = e2.ability as CubitAbilities;
				if (cubit != null)
				{
					UpdateTouchedCubit(e.action, cubit, args.cursor);
				}

                // While massing, collision events are consumed without base handling.
                if (Mode == Massit.Mode.MASSING)
                {
                    return this;
                }
                else if (Mode == Massit.Mode.IDLE)
                {
                    if (touchedCubitAbilities && !arrayTool.CopyToggleOn)
                    {
						// A grab in progress keeps the tool out of TOUCHING_CUBIT.
						var grabbing = device.tool.grab.data.grabbingIds.Count > 0;
						Mode = grabbing ? triggerMode : Massit.Mode.TOUCHING_CUBIT;
                    }
                }
                else if (Mode == Massit.Mode.TOUCHING_CUBIT)
                {
                    if (!touchedCubitAbilities || (device.tool.grab.data.grabbingIds.Count > 0))
                    {
                        Mode = triggerMode;
                    }
                }
            }

			return base.OnInputEvent(args);
		}

        /// <summary>
        /// Requires a partner, empty hands on both devices, no face edit, a partner squeezing its
        /// trigger, and nothing focused by this cursor.
        /// </summary>
        private bool CanCreateTwoHandedMass(CursorController curs)
        {
            if (device.Partner == null)
            {
                return false;
            }
            return AreHandsEmpty() && editingCubitAbilities == null
                && curs.tool.device.Partner.tool.squeezingTrigger && curs.focus.Count == 0;
        }

        private bool AreHandsEmpty()
        {
            // device.Partner is dereferenced here, so callers check it for null first.
            if (device.Partner.tool.grab.data.grabbingIds.Count > 0 ||
                    device.tool.grab.data.grabbingIds.Count > 0)
            {
                return false;
            }
            return true;
        }

        private void StopCreate(DeviceController partner)
        {
            // Cursors are unlocked and the mode reset only when the creator reports it stopped; a
            // copy still in progress is finished either way, and the partner is cleared.
            if (creator.StopCreate(this))
            {
                Mode = triggerMode;

                if (partner != null)
                {
                    partner.tool.rootCursor.Unlock();
                }
                else
                {
                    Debug.LogWarning("Not partner on massit tool");
                }
                rootCursor.Unlock();
                twoHandedMassing = false;
            }

            if (arrayTool.IsCopying)
            {
                arrayTool.FinishCopy();
            }

            currentPartner = null;
        }

		#region Cubit Editing
		void StartCubitFaceEditing()
		{
			// Ignored without a touched cubit, while already editing, or while grabbing; a held
			// trigger falls back to triggerMode instead of starting the edit.
			var grabbing = device.tool.grab.data.grabbingIds.Count > 0;
			if (touchedCubitAbilities == null || editingCubitAbilities != null || Mode == Massit.Mode.EDITING_FACES || grabbing)
			{
				return;
			}

			if (device.tool.squeezingTrigger)
			{
				this.Mode = triggerMode;
				return;
			}

			Mode = Massit.Mode.EDITING_FACES;
			editingCubitAbilities = touchedCubitAbilities;
			editingCubitAbilities.enableFaceEditing = true;
			editingCubitAbilities.SetFaceEditingCursor(device.tool.rootCursor);

			// Grabbing ignores space objects during the edit; FinishCubitFaceEditing restores
			// this.
			SetIgnoreSpaceObjects(true);

			data.editingCubitId = editingCubitAbilities.content.id;
			// Deleting the edited content ends the edit through OnContentDeleted.
			port.msg.Add<string>("_cntdel", OnContentDeleted);
			measureContextAction.MeasureOn = false;
		}

		void OnContentDeleted(string id)
		{
			if (id == data.editingCubitId)
			{
				StopCubitFaceEditing();
			}
		}

		void FinishCubitFaceEditing()
		{
			// The deletion subscription is removed only when the mode is EDITING_FACES at the time
			// of the call.
			if (Mode == Massit.Mode.EDITING_FACES) {
				port.msg.Remove<string>("_cntdel", OnContentDeleted);
			}
			if (editingCubitAbilities != null)
			{
				editingCubitAbilities.enableFaceEditing = false;
				editingCubitAbilities.SetFaceEditingCursor(null);
				editingCubitAbilities.OnFaceRelease();
				editingCubitAbilities = null;
			}
			
			SetIgnoreSpaceObjects(false);

			// Resets the serialized edit fields so the view drops its preview.
			data.activeFaceIndex = -1;
			data.editingCubitId = null;
			data.ui.submode = UIMode.NONE;
		}

		void StopCubitFaceEditing()
		{
			FinishCubitFaceEditing();
			// Finishing alone leaves the mode as is; this also returns to triggerMode.
			Mode = triggerMode;
		}

		void SetIgnoreSpaceObjects(bool ignore)
		{
			// Passing true makes grabbing skip space objects and sends ws_GrabIgnore to the
			// partner; passing false clears the ignore list and sends ws_GrabHandle.
			if (ignore)
			{
				rootTool.grab.IgnoreSpaceObjects();
				SendPartnerMessage("ws_GrabIgnore", null);
			}
			else
			{
				rootTool.grab.ClearIgnoreList();
				SendPartnerMessage("ws_GrabHandle", null);
			}
		}
		#endregion // Cubit Editing
	}
}
