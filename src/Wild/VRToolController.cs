/*
 * Drives one VR hand controller. On Attach it checks that the device is a hand, picks a
 * controller-model serializer and a trackpad mode from the controller model, adds drag, grab,
 * teleport and pointer sub-tools, and builds the base and recenter trackpad layouts. Trackpad
 * input passes from OnInputEvent through VRToolTrackpadButtonsUIController, TrackpadController and
 * TrackpadEventHandler, where TrackpadButtonMapper turns stick or pad positions into logical
 * button indexes; it then reaches the actions of whichever VRToolTrackpadButtonsMode is bound. The
 * room's tool mode, pointer UI focus and a push/pop stack of user layouts choose that layout. Ray,
 * cursor, input, icon and tooltip state are all written into the shared VRToolSerializer, with
 * UpdateNetwork called when ray or cursor values change.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Wild;
using Wild.Location;
using Wild.VRUI;

namespace Wild
{
    /// <summary>Controller data and tools for a specific type of VR device (ie that needs specific input handling or controller providing an example)</summary>
    public abstract class VRToolController : BaseToolController
    {
        protected const int kUILayer_Base = 0;
        protected const int kUILayer_Teleport = 1;

        /// <summary>
        /// Prefabs that Attach instantiates as child sub-tools; their data objects are linked into
        /// baseData.
        /// </summary>
        [SerializeField] protected GrabToolController grabTemplate;
        [SerializeField] protected DragToolController dragTemplate;
        [SerializeField] protected TeleportToolController teleportTemplate;
        /// <summary>
        /// The tool's serializer cast to VRToolSerializer in Attach; ray, cursor, input, model, UI
        /// and tooltip state all land here.
        /// </summary>
        VRToolSerializer baseData;
        PointerToolController pointerInputTool;
        TeleportToolController teleport;

        /// <summary>
        /// True after "ws_AxisToggle" on has been sent and until it is sent off; axisHoldTime adds
        /// up frame time while the trigger is held with nothing grabbed, and axisBufferTime is the
        /// hold length in seconds needed before switching on.
        /// </summary>
        bool holdingAxisConstraints;
        float axisHoldTime;
        float axisBufferTime = .2f;

        // ray/cursor
        float localRayDist;
        uint rayVisible; //ray visibility reference count
        uint rayCursorVisible; //ray cursor visibility reference count
        /// <summary>
        /// Last values from SetCursorInfo, kept while the cursor is hidden so ShowRayCursor can
        /// publish them; the normal is stored already encoded with the cursor scale.
        /// </summary>
        Vector3 cursorPosRoom;
        Vector3 cursorNormalRoom;

        /// <summary>
        /// Maps a 2D trackpad or joystick position to a logical button index. Trackpad mode splits
        /// the pad into as many sectors as there are logical buttons, while Joystick mode always
        /// splits it into four quadrants and then remaps them to the logical count.
        /// </summary>
        private class TrackpadButtonMapper
        {
            public const int kInvalidButtonIndex = -1;
            private const int kQuadTopButtonIndex = 0;
            private const int kQuadLeftButtonIndex = 1;
            private const int kQuadBottomButtonIndex = 2;
            private const int kQuadRightButtonIndex = 3;

            public VR.TrackpadMode mode;
            public int logicalButtonCount;

            /// <summary>
            /// Trackpad mode uses the logical count directly, Joystick is fixed at four quadrants,
            /// and any other mode gives zero, which GetPhysicalButton reports as invalid.
            /// </summary>
            private int GetPhysicalButtonCount()
            {
                switch (mode)
                {
                    case VR.TrackpadMode.Trackpad:
                        return this.logicalButtonCount;

                    case VR.TrackpadMode.Joystick:
                        return 4;

                    default:
                        return 0;
                }
            }

            /// <summary>
            /// Splits the circle into buttonCount equal sectors counted counter-clockwise from +x.
            /// With four sectors the angle is shifted by pi/4 so each sector is centred on an axis:
            /// up gives atan2 = pi/2, minus pi/4 = pi/4, times 4 / 2pi = 0.5, so floor is 0 (top);
            /// down gives -3pi/4 + 2pi = 5pi/4, so 2.5 and floor is 2 (bottom). With two sectors
            /// the upper half is 0 and the lower half is 1. One sector always yields 0, and other
            /// counts such as 3 throw.
            /// </summary>
            private int GetPhysicalButton(Vector2 axis)
            {
                int buttonCount = this.GetPhysicalButtonCount();
                if (buttonCount == 0)
                {
                    return kInvalidButtonIndex;
                }

                float pieOffset = 0;

                switch (buttonCount)
                {
                    case 1:
                        return 0;

                    case 2:
                    case 4:
                        {
                            if (buttonCount == 4)
                            {
                                pieOffset = Mathf.PI / 4;
                            }
                            var angle = Mathf.Atan2(axis.y, axis.x) - pieOffset;
                            // Negative angles are wrapped by 2pi so the result lies in
                            // 0..buttonCount-1.
                            var physicalButton = Mathf.FloorToInt((angle + (angle < 0 ? (2 * Mathf.PI) : 0)) * buttonCount / (2 * Mathf.PI));

                            return physicalButton;
                        }

                    default:
                        throw new System.NotImplementedException("Unhandled physical button configuration");
                }
            }

            /// <summary>
            /// An exactly centred axis (0,0) means no button is chosen. In Trackpad mode sectors
            /// equal logical buttons. In Joystick mode one logical button answers only to top; two
            /// answer to top (0) and bottom (2 / 2 = 1) with left and right ignored; four map
            /// straight through; any other count gives invalid.
            /// </summary>
            public int GetLogicalButtonIndex(Vector2 axis)
            {
                if (axis.x == 0 && axis.y == 0)
                {
                    return kInvalidButtonIndex;
                }

                int physicalButton = this.GetPhysicalButton(axis);

                if (mode == VR.TrackpadMode.Trackpad)
                {
                    return physicalButton;
                }

                switch (this.logicalButtonCount)
                {
                    case 1:
                        // Only up has an action
                        return physicalButton == kQuadTopButtonIndex ? 0 : kInvalidButtonIndex;

                    case 2:
                        switch (physicalButton)
                        {
                            case kQuadTopButtonIndex:
                            case kQuadBottomButtonIndex:
                                // Top and bottom map to the first and second button, respectively
                                return physicalButton / 2;

                            default:
                                return kInvalidButtonIndex;
                        }

                    case 4:
                        return physicalButton;

                    default:
                        return kInvalidButtonIndex;
                }
            }
        }

        /// <summary>
        /// Base class for trackpad actions with no-op callbacks; subclasses only have to supply
        /// Icon and override the events they care about.
        /// </summary>
        public abstract class TrackpadButtonAction : IVRToolTrackpadButtonAction
        {
            public abstract ToolUI2VC.IconInfoPacked Icon { get; }

            public virtual void OnBound(IVRToolTrackpadButton button)
            { }

            public virtual void OnButtonDown()
            { }

            public virtual void OnButtonExit()
            { }

            public virtual void OnButtonHeld()
            { }

            public virtual void OnButtonUp()
            { }

            public virtual void OnUnbound(IVRToolTrackpadButton button)
            { }

            /// <summary>
            /// No axis handling unless overridden, so TrackpadController skips OnAxisMove and
            /// OnAxisUp for this action.
            /// </summary>
            public virtual IVRToolTrackpadButtonAxisAction AxisHandler => null;
        }

        /// <summary>
        /// An action that only shows an icon and does nothing when pressed.
        /// </summary>
        public sealed class DummyTrackpadButtonAction : TrackpadButtonAction
        {
            private ToolUI2VC.IconInfoPacked icon;
            public override ToolUI2VC.IconInfoPacked Icon { get { return this.icon; } }

            public DummyTrackpadButtonAction(ToolUI2VC.IconInfoPacked icon)
            {
                this.icon = icon;
            }
        }

        /// <summary>
        /// Holds a callback and icon. The base class never invokes the callback; subclasses choose
        /// whether it fires on press only or on press and hold.
        /// </summary>
        public class SimpleTrackpadButtonAction : IVRToolTrackpadButtonAction
        {
            protected Action onDown;
            private ToolUI2VC.IconInfoPacked icon;
            private IVRToolTrackpadButton button;
            protected bool disabled;

            public ToolUI2VC.IconInfoPacked Icon => icon;

            /// <summary>
            /// Stores the state and, when bound, pushes it to the button at once. Because OnBound
            /// reapplies the stored state, a value set before binding is not lost.
            /// </summary>
            public bool Enabled
            {
                get => !this.disabled;
                set
                {
                    this.disabled = !value;
                    if (this.button != null)
                    {
                        this.button.Enabled = value;
                    }
                }
            }

            public SimpleTrackpadButtonAction(Action onDown, ToolUI2VC.IconInfoPacked icon)
            {
                this.onDown = onDown;
                this.icon = icon;
            }

            /// <summary>
            /// Keeps the button so later Enabled changes reach the UI. It runs after
            /// TrackpadLogicalButton's Handler setter has reset Enabled to true, so the action's
            /// own state wins.
            /// </summary>
            public void OnBound(IVRToolTrackpadButton button)
            {
                this.button = button;
                button.Enabled = !this.disabled;
            }

            public void OnUnbound(IVRToolTrackpadButton button)
            { }

            public virtual void OnButtonDown()
            { }

            public void OnButtonExit()
            { }

            public virtual void OnButtonHeld()
            { }

            public void OnButtonUp()
            { }

            public IVRToolTrackpadButtonAxisAction AxisHandler => null;
        }

        /// <summary>
        /// Fires the callback once per press.
        /// </summary>
        public class SimpleTrackpadButtonDownAction : SimpleTrackpadButtonAction
        {
            public SimpleTrackpadButtonDownAction(Action onDown, ToolUI2VC.IconInfoPacked icon) : base(onDown, icon)
            { }

            public override void OnButtonDown()
            {
                this.onDown.Invoke();
            }
        }

        /// <summary>
        /// Fires the callback on the press and again on every held event, so it repeats for as long
        /// as the button stays down.
        /// </summary>
        public class SimpleTrackpadButtonHeldAction : SimpleTrackpadButtonAction
        {
            public SimpleTrackpadButtonHeldAction(Action onDown, ToolUI2VC.IconInfoPacked icon) : base(onDown, icon)
            { }

            public override void OnButtonDown()
            {
                this.onDown.Invoke();
            }

            public override void OnButtonHeld()
            {
                this.onDown.Invoke();
            }
        }

        /// <summary>
        /// Combines trackpad position events with trackpad click events. Each axis event records
        /// the logical button under the finger, and later click events report that remembered
        /// index, so an axis event must come before a click for the click to reach the right
        /// button.
        /// </summary>
        private class TrackpadEventHandler
        {
            private TrackpadButtonMapper trackpadButtonMapper;
            private int buttonIndex;
            ITrackpadButtonsHandler buttonsHandler;

            public TrackpadEventHandler(VR.TrackpadMode trackpadMode)
            {
                this.trackpadButtonMapper = new TrackpadButtonMapper();
                this.trackpadButtonMapper.mode = trackpadMode;
            }

            /// <summary>
            /// Setting the handler also copies its logicalButtonCount into the mapper, so this must
            /// be set again whenever the handler's button count changes;
            /// TrackpadController.ToolButtonHandlers does that.
            /// </summary>
            public ITrackpadButtonsHandler ButtonsHandler
            {
                set
                {
                    buttonsHandler = value;
                    trackpadButtonMapper.logicalButtonCount = value.logicalButtonCount;
                }
            }


            /// <summary>
            /// Returns true when the event was consumed: always for axis events, and for click
            /// events only while a buttons handler is set.
            /// </summary>
            public bool OnInputEvent(InputEvent e)
            {
                var key = e.GetKey();
                if (key == InputKey.TRACKPAD_AXIS)
                {
                    // An Up keeps the invalid index, so after release buttonIndex is -1 and the
                    // handler is told the axis is at zero; any other action also clears
                    // buttonIndex without notifying the handler.
                    int logicalButton = TrackpadButtonMapper.kInvalidButtonIndex;
                    var action = e.action;
                    if (action == InputEvent.Action.Down || action == InputEvent.Action.HeldDown)
                    {
                        var axisEvent = (Axis2InputEvent)e;

                        logicalButton = this.trackpadButtonMapper.GetLogicalButtonIndex(axisEvent.value);
                        buttonsHandler.OnAxis(logicalButton, axisEvent.value);
                    }
                    else if (action == InputEvent.Action.Up)
                    {
                        buttonsHandler.OnAxis(logicalButton, Vector2.zero);
                    }

                    buttonIndex = logicalButton;

                    return true;
                }

                // Click events carry no position, so Down and HeldDown use the index remembered
                // from the last axis event; Up passes none because the handler tracks which button
                // went down.
                if (key == InputKey.TRACKPAD)
                {
                    var action = e.action;

                    if (this.buttonsHandler != null)
                    {
                        switch (action)
                        {
                            case InputEvent.Action.Down:
                                buttonsHandler.OnButtonDown(this.buttonIndex);
                                break;

                            case InputEvent.Action.HeldDown:
                                buttonsHandler.OnButtonHeld(this.buttonIndex);
                                break;

                            case InputEvent.Action.Up:
                                buttonsHandler.OnButtonUp();
                                break;
                        }
                        return true;
                    }
                    return false;
                }

                return false;
            }
        }

        /// <summary>
        /// Receives logical button indexes, where -1 means no button; logicalButtonCount tells the
        /// mapper how many sectors to use.
        /// </summary>
        protected interface ITrackpadButtonsHandler
        {
            int logicalButtonCount { get; }

            void OnButtonDown(int i);
            void OnButtonHeld(int i);
            void OnButtonUp();
            void OnAxis(int i, Vector2 a);
        }

        /// <summary>
        /// Sends logical button indexes to the matching action in the current list. downIndex
        /// tracks which action is pressed, and axisIndex tracks which action receives axis
        /// movement.
        /// </summary>
        private class TrackpadController : ITrackpadButtonsHandler
        {
            private readonly TrackpadEventHandler eventHandler;

            IReadOnlyList<IVRToolTrackpadButtonAction> toolButtonHandlers;
            /// <summary>
            /// Replacing the list drops any press in progress so no Up or Exit reaches the new
            /// list, and re-registering with the event handler makes the mapper read the new button
            /// count.
            /// </summary>
            public IReadOnlyList<IVRToolTrackpadButtonAction> ToolButtonHandlers
            {
                set
                {
                    downIndex = -1;
                    this.toolButtonHandlers = value;
                    this.eventHandler.ButtonsHandler = this;
                }
            }

            /// <summary>
            /// Returns null for -1, for indexes past the list and when no list is set, so callers
            /// can use ?. without range checks.
            /// </summary>
            private IVRToolTrackpadButtonAction GetButtonHandler(int handlerIndex)
            {
                int buttonCount = this.toolButtonHandlers?.Count ?? 0;
                if (handlerIndex < 0 || handlerIndex >= buttonCount)
                {
                    return null;
                }

                return this.toolButtonHandlers[handlerIndex];
            }

            int axisIndex = TrackpadButtonMapper.kInvalidButtonIndex;
            int downIndex = TrackpadButtonMapper.kInvalidButtonIndex;

            /// <summary>
            /// Registering before any list is set gives a button count of zero, so every position
            /// maps to -1 until ToolButtonHandlers is assigned.
            /// </summary>
            public TrackpadController(VR.TrackpadMode mode)
            {
                this.eventHandler = new TrackpadEventHandler(mode);
                this.eventHandler.ButtonsHandler = this;
            }

            public int logicalButtonCount => this.toolButtonHandlers?.Count ?? 0;

            public void OnButtonDown(int i)
            {
                downIndex = i;
                GetButtonHandler(i)?.OnButtonDown();
            }

            /// <summary>
            /// When the finger slides to another sector while held, the old action gets
            /// OnButtonExit and the new one gets only held events, never OnButtonDown. For example:
            /// down on 0, then held on 1, calls Exit on action 0 and Held on action 1.
            /// </summary>
            public void OnButtonHeld(int i)
            {
                if (i != downIndex)
                {
                    GetButtonHandler(downIndex)?.OnButtonExit();
                    downIndex = i;
                }
                GetButtonHandler(downIndex)?.OnButtonHeld();
            }

            /// <summary>
            /// Up goes to the action that was last pressed or held, then clears the press.
            /// </summary>
            public void OnButtonUp()
            {
                GetButtonHandler(downIndex)?.OnButtonUp();
                downIndex = -1;
            }

            public bool OnInputEvent(InputEvent e)
            {
                return this.eventHandler.OnInputEvent(e);
            }

            /// <summary>
            /// When the finger moves into another sector, the previous sector's axis handler gets
            /// OnAxisUp before the new index is stored. Moves go only to a valid index, so a
            /// release (i = -1) ends the old sector and sends no move.
            /// </summary>
            public void OnAxis(int i, Vector2 a)
            {
                if (i != axisIndex)
                {
                    if (axisIndex >= 0)
                    {
                        GetButtonHandler(axisIndex)?.AxisHandler?.OnAxisUp();
                    }

                    axisIndex = i;
                }

                if (i >= 0)
                {
                    GetButtonHandler(i)?.AxisHandler?.OnAxisMove(a);
                }
            }

        }

        /// <summary>
        /// Owns four fixed logical buttons and presents them to TrackpadController as a list the
        /// length of the current mode. Each button mirrors its icon, enabled, selected and
        /// highlight state into data, which Attach publishes as baseData.ui.
        /// </summary>
        private class VRToolTrackpadButtonsUIController : IVRToolUIController, IReadOnlyList<IVRToolTrackpadButtonAction>
        {
            private readonly TrackpadController trackpadController;
            private readonly TrackpadLogicalButton[] logicalButtons;

            /// <summary>
            /// actionIds holds one icon per button of the current mode; packedState is the int form
            /// of packedState, copied again after each change.
            /// </summary>
            private readonly VRToolUIButtonsSerializer data = new VRToolUIButtonsSerializer();
            public VRToolUISerializer Data => this.data;

            VRToolTrackpadButtonsMode currentMode;

            Wild.VRUI.ToolUI2PackedState packedState;
            
            public VRToolTrackpadButtonsUIController(VR.TrackpadMode mode)
            {
                this.trackpadController = new TrackpadController(mode);

                // Four buttons exist, so a mode passed to SetMode may have at most four actions,
                // because Bind writes buttons[i] for each action.
                this.logicalButtons = new TrackpadLogicalButton[4];
                for (int i = 0; i < this.logicalButtons.Length; i++)
                {
                    this.logicalButtons[i] = new TrackpadLogicalButton(this, i);
                }
            }

            public bool OnInputEvent(InputEvent e)
            {
                return this.trackpadController.OnInputEvent(e);
            }


            /// <summary>
            /// Unbinds the old mode first, because Bind throws on a mode that is still bound.
            /// actionIds is resized before binding because the Icon setter ignores indexes past its
            /// end; then Bind writes each icon through the Handler setter. Finally the handler list
            /// is reassigned so the trackpad re-reads the button count and drops any held press.
            /// </summary>
            public void SetMode(VRToolTrackpadButtonsMode mode)
            {
                int oldButtonCount = 0;
                if (currentMode != null)
                {
                    oldButtonCount = currentMode.Count;
                    currentMode.Bind(null); // unbind old handler
                }

                currentMode = mode;

                // The list is rebuilt only when the size changes, for example from 0 on the first
                // call to 4; for equal sizes the old entries stay until Bind overwrites them.
                if (mode.Count != oldButtonCount)
                {
                    // update button action IDs with a "None" icon
                    data.actionIds.Clear();

                    var noneIconInfo = (int)ToolUI2VC.IconInfoPacked.Empty;
                    for (int i = 0; i < mode.Count; i++)
                    {
                        data.actionIds.Add(noneIconInfo);
                    }
                }

                mode.Bind(this.logicalButtons);
                trackpadController.ToolButtonHandlers = this;
            }

            /// <summary>
            /// The current mode's action count, so buttons beyond it stay out of reach of the
            /// trackpad mapping.
            /// </summary>
            public int Count => this.currentMode?.Count ?? 0;

            /// <summary>
            /// The index is checked only against the four-element array and not against Count.
            /// </summary>
            public IVRToolTrackpadButtonAction this[int index] => this.logicalButtons[index];

            public IEnumerator<IVRToolTrackpadButtonAction> GetEnumerator()
            {
                for (int i = 0; i < this.Count; i++)
                {
                    yield return this[i];
                }
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return this.GetEnumerator();
            }

            /// <summary>
            /// A UI slot for one logical button that also acts as the action TrackpadController
            /// calls. It forwards events to the bound handler and updates the shared highlight
            /// state.
            /// </summary>
            private class TrackpadLogicalButton : IVRToolTrackpadButton, IVRToolTrackpadButtonAction
            {
                // Trackpad
                private readonly int logicalButtonIndex;
                private readonly VRToolTrackpadButtonsUIController controller;
                private IVRToolTrackpadButtonAction handler;

                public TrackpadLogicalButton(VRToolTrackpadButtonsUIController controller, int logicalButtonIndex)
                {
                    this.controller = controller;
                    this.logicalButtonIndex = logicalButtonIndex;
                }

                /// <summary>
                /// Unbinds the previous action, then resets toggled and enabled to defaults before
                /// the new action's OnBound, so the action can apply its own state. A null handler
                /// shows an empty icon.
                /// </summary>
                public IVRToolTrackpadButtonAction Handler
                {
                    set
                    {
                        this.handler?.OnUnbound(this);
                        this.Toggled = false;
                        this.Enabled = true;

                        this.handler = value;
                        if (value != null)
                        {
                            this.Icon = value.Icon;
                            value.OnBound(this);
                        }
                        else
                        {
                            this.Icon = ToolUI2VC.IconInfoPacked.Empty;
                        }
                    }
                }

                /// <summary>
                /// Setting past the current actionIds length is ignored, so buttons outside the
                /// mode leave no entry; reading has no such check.
                /// </summary>
                public ToolUI2VC.IconInfoPacked Icon
                {
                    set
                    {
                        var actionIds = controller.data.actionIds;
                        if (this.logicalButtonIndex < actionIds.Count)
                        {
                            actionIds[this.logicalButtonIndex] = (int)value;
                        }
                    }

                    get
                    {
                        return (ToolUI2VC.IconInfoPacked)controller.data.actionIds[this.logicalButtonIndex];
                    }
                }

                /// <summary>
                /// packedState is updated and then copied into data as an int, so the serialized
                /// value always matches the latest change; Toggled does the same for the selected
                /// flag.
                /// </summary>
                public bool Enabled
                {
                    set
                    {
                        this.controller.packedState.SetDisabled(this.logicalButtonIndex, !value);
                        this.controller.data.packedState = (int)this.controller.packedState;
                    }
                }

                public bool Toggled
                {
                    set
                    {
                        controller.packedState.SetSelected(this.logicalButtonIndex, value);
                        this.controller.data.packedState = (int)this.controller.packedState;
                    }
                }

                /// <summary>
                /// Pressing or holding highlights this button and Up clears the highlight to -1,
                /// before the handler is called.
                /// </summary>
                public void OnButtonDown()
                {
                    this.controller.packedState.highlightIndex = this.logicalButtonIndex;
                    controller.data.packedState = (int)controller.packedState;

                    this.handler?.OnButtonDown();
                }

                public void OnButtonExit()
                {
                    this.handler?.OnButtonExit();
                }

                public void OnButtonHeld()
                {
                    this.controller.packedState.highlightIndex = this.logicalButtonIndex;
                    controller.data.packedState = (int)controller.packedState;

                    this.handler?.OnButtonHeld();
                }

                public void OnButtonUp()
                {
                    this.controller.packedState.highlightIndex = -1;
                    controller.data.packedState = (int)controller.packedState;

                    this.handler?.OnButtonUp();
                }

                /// <summary>
                /// Forwards bind notifications to the wrapped handler when one is set.
                /// </summary>
                public void OnBound(IVRToolTrackpadButton button)
                {
                    this.handler?.OnBound(button);
                }

                public void OnUnbound(IVRToolTrackpadButton button)
                {
                    this.handler?.OnUnbound(button);
                }

                /// <summary>
                /// The wrapped handler's axis action, or null when unbound or when the handler has
                /// none.
                /// </summary>
                public IVRToolTrackpadButtonAxisAction AxisHandler
                {
                    get
                    {
                        return this.handler?.AxisHandler;
                    }
                }
            }
        }


        /// <summary>A single user-specified trackpad layout</summary>
        public class VRToolTrackpadButtonsMode
        {
            public readonly int mode;
            public readonly int submode;
            private readonly IVRToolTrackpadButtonAction[] actions;
            private IVRToolTrackpadButton[] buttons;

            /// <summary>
            /// The number of actions is fixed here; Attach creates four-action modes.
            /// </summary>
            public VRToolTrackpadButtonsMode(int logicalActionCount)
            {
                this.actions = new IVRToolTrackpadButtonAction[logicalActionCount];
            }

            /// <summary>
            /// Passing null unbinds and clears the handlers of the old buttons, and binding again
            /// while bound throws. Binding gives the first actions.Length buttons their actions and
            /// clears the rest, so buttons must be at least as long as actions. Null action entries
            /// show as empty icons.
            /// </summary>
            public void Bind(IVRToolTrackpadButton[] buttons)
            {
                if (buttons != null && this.buttons != null)
                {
                    throw new InvalidOperationException("VRToolTrackpadButtonsMode is already bound");
                }

                // Unbind old handlers
                if (this.buttons is IVRToolTrackpadButton[] oldButtons)
                {
                    for (int i = 0; i < oldButtons.Length; i++)
                    {
                        oldButtons[i].Handler = null;
                    }
                }

                // Bind new handlers
                this.buttons = buttons;
                if (buttons != null)
                {
                    int i;
                    for (i = 0; i < actions.Length; i++)
                    {
                        buttons[i].Handler = actions[i];
                    }
                    for (;i < buttons.Length; i++)
                    {
                        buttons[i].Handler = null;
                    }
                }
            }

            /// <summary>
            /// Setting an action while bound pushes it to the button at once, so a live layout
            /// updates its icon and handler.
            /// </summary>
            public IVRToolTrackpadButtonAction this[int index]
            {
                get => this.actions[index];
                set
                {
                    this.actions[index] = value;

                    if (this.buttons != null)
                    {
                        this.buttons[index].Handler = value;
                    }
                }
            }

            public int Count => this.actions.Length;
        }

        /// <summary>
        /// Tooltip text set through this button is stored in baseData.triggerTooltip.
        /// </summary>
        private class TriggerButton : Button<float>
        {
            VRToolController toolController;
            public override string Tooltip { set => toolController.baseData.triggerTooltip = value; }

            public TriggerButton(VRToolController toolController) { this.toolController = toolController; }
        }


        /// <summary>
        /// A hidden ray is published as distance 0; the network is updated only when the serialized
        /// value really changes.
        /// </summary>
        void UpdateRayDist(bool visible)
        {
            float newRayz = visible ? localRayDist : 0;
            if (baseData.rayz != newRayz) {
                baseData.rayz = newRayz;
                this.UpdateNetwork();
            }
        }
        /// <summary>
        /// The distance is kept even while the ray is hidden, so the next ShowRay publishes it.
        /// </summary>
        public override void SetRayDist(float dist)
        {
            localRayDist = dist;
            this.UpdateRayDist(rayVisible != 0);
        }
        /// <summary>
        /// Only the first of nested ShowRay calls publishes; HideRay publishes 0 only when the
        /// count falls back to zero.
        /// </summary>
        public override void ShowRay() { if (rayVisible++ == 0) { this.UpdateRayDist(true); } }
        public override void HideRay()
        {
            if (rayVisible > 0) {
                if (--rayVisible == 0) {
                    this.UpdateRayDist(false);
                }
            }
            else {
                // An extra HideRay logs and leaves the unsigned count at zero instead of wrapping.
                Debug.LogError("Mismatched Show/HideRay calls");
            }
        }
        /// <summary>
        /// A hidden cursor is shown by a zero normal and its position is left at the last value.
        /// One network update covers both changes.
        /// </summary>
        void UpdateRayCursor(bool visible)
        {
            bool changedPos = false, changedNrm = false;
            var newNrm = visible ? cursorNormalRoom : Vector3.zero;
            if (baseData.cursorNrm != newNrm) {
                changedNrm = true;
                baseData.cursorNrm = newNrm;
            }
            if (visible) {
                if (baseData.cursorPos != cursorPosRoom) {
                    changedPos = true;
                    baseData.cursorPos = cursorPosRoom;
                }
            }
            if (changedPos || changedNrm) this.UpdateNetwork();
        }
        public override void ShowRayCursor() { if (rayCursorVisible++ == 0) { this.UpdateRayCursor(true); } }
        public override void HideRayCursor()
        {
            if (rayCursorVisible > 0) {
                if (--rayCursorVisible == 0) {
                    this.UpdateRayCursor(false);
                }
            }
            else {
                Debug.LogError("Mismatched Show/HideRayCursor calls");
            }
        }
        /// <summary>
        /// The normal is stored encoded with the scale, and nothing is published while no
        /// ShowRayCursor is outstanding.
        /// </summary>
        public override void SetCursorInfo(Vector3 posRoom, Vector3 normalRoom, float scale)
        {
            cursorPosRoom = posRoom;
            cursorNormalRoom = PointerCursorView.EncodeCursorNormal(scale, normalRoom);

            this.UpdateRayCursor(rayCursorVisible != 0);
        }

        /// <summary>
        /// Both layouts are built in Attach: base with teleport in slot 0, recenter with recenter
        /// in slot 0.
        /// </summary>
        protected VRToolTrackpadButtonsMode baseTrackpadMode { get; private set; }
        protected VRToolTrackpadButtonsMode recenterTrackpadMode { get; private set; }
        private VRToolTrackpadButtonsUIController trackpadController;
        /// <summary>
        /// Earlier user layouts saved by PushTrackpadMode and restored by PopTrackpadMode.
        /// </summary>
        Stack<VRToolTrackpadButtonsMode> modeStack;

        /// <summary>
        /// The layout shown in WorkSpace while the pointer tool is not asking for UI focus; it
        /// starts as the base layout.
        /// </summary>
        VRToolTrackpadButtonsMode userMode;

        ActionMapper<float> triggerActionMapper;

        TriggerButton triggerButton;

        bool pointerUIRequested;
        IBoolView showTooltipsView;
        /// <summary>
        /// Moves the change subscription from the old view to the new one and applies the new value
        /// at once; null just unsubscribes, which Detach relies on.
        /// </summary>
        IBoolView ShowTooltipsView { set {
            if (this.showTooltipsView != null) {
                this.showTooltipsView.OnChanged -= this.OnShowTooltipsChanged;
            }
            this.showTooltipsView = value;
            if (value != null) {
                value.OnChanged += this.OnShowTooltipsChanged;
                this.OnShowTooltipsChanged(value.Value);
            }
        } }

        /// <summary>
        /// Accepts only Hand1 or Hand2 devices and throws before any setup otherwise. The setup
        /// order matters: the trackpad controller and layouts exist before the room handler runs at
        /// the end, which binds the first layout.
        /// </summary>
        public override void Attach(DeviceController device, CursorController rootCursor)
        {
            VR.DeviceType dt = device.deviceType;
            if (dt != VR.DeviceType.Hand1 && dt != VR.DeviceType.Hand2) {
                throw new InvalidOperationException("VRToolController should only be attached to VR.DeviceType.Hand");
            }

            base.Attach(device, rootCursor);

            this.triggerButton = new TriggerButton(this);
            this.triggerActionMapper = new ActionMapper<float>(this.triggerButton);

            // model serializer
            this.baseData = (VRToolSerializer)serializer;
            // create input tools
            var cm = device.controllerModel; VR.TrackpadMode trackpadMode;
            // Oculus controllers use Joystick quadrants; WMR, Vive and any other model use
            // Trackpad sectors.
            switch (cm) {
                case VR.ControllerModel.Oculus: this.baseData.mdl = new OculusControllerModelSerializer(); trackpadMode = VR.TrackpadMode.Joystick; break;
                case VR.ControllerModel.WMR: this.baseData.mdl = new WMRControllerModelSerializer(); trackpadMode = VR.TrackpadMode.Trackpad; break;
                case VR.ControllerModel.Vive: this.baseData.mdl = new ViveControllerModelSerializer(); trackpadMode = VR.TrackpadMode.Trackpad; break;
                default: this.baseData.mdl = new ControllerModelSerializer(); trackpadMode = VR.TrackpadMode.Trackpad; break;
            }
            this.drag = this.AddSubTool(Instantiate(dragTemplate, this.transform, false));
            this.grab = this.AddSubTool(Instantiate(grabTemplate, this.transform, false));
            this.teleport = this.AddSubTool(Instantiate(teleportTemplate, this.transform, false));
            {
                var pointerInputToolGO = new GameObject("PointerInputTool");
                pointerInputToolGO.transform.SetParent(this.transform);
                this.pointerInputTool = this.AddSubTool(pointerInputToolGO.AddComponent<PointerToolController>());
                // The pointer tool's UI focus requests switch between its own layout and the user
                // layout.
                this.pointerInputTool.OnUIFocusRequest += OnPointerUIFocusRequest;
            }
            this.baseData.drag = this.drag.data;
            this.baseData.grab = this.grab.data;
            this.baseData.teleport = this.teleport.data;
            this.baseData.wristTooltip = (string)wristTurnTip;
            // Looks up general settings under "UGS" to follow the tooltip setting; if that fails,
            // tooltips are shown.
            if (Jalvofen.Singleton<WildspaceController>.Instance.TryGetInterface<IGeneralSettingsView>("UGS", out var generalSettingsView)) {
                this.ShowTooltipsView = generalSettingsView.showTooltips;
            } else {
                Debug.LogError("No IGeneralSettingsView");
                this.baseData.showTooltips = true;
            }

            this.modeStack = new Stack<VRToolTrackpadButtonsMode>();
            this.trackpadController = new VRToolTrackpadButtonsUIController(trackpadMode);
            {
                // Slots 1 to 3 are left null, so they show empty icons. This also becomes the
                // first user layout and is never pushed onto the stack.
                var baseMode = new VRToolTrackpadButtonsMode(4);
                baseMode[0] = this.teleport.TeleportButtonHandler;
                this.baseTrackpadMode = baseMode;
                this.userMode = baseMode;
            }
            {
                var recenterMode = new VRToolTrackpadButtonsMode(4);
                recenterMode[0] = this.teleport.RecenterButtonHandler;
                this.recenterTrackpadMode = recenterMode;
            }

            this.baseData.ui = this.trackpadController.Data;

            // Subscribes and then applies the current room at once; a null room leaves the layout
            // unchanged.
            device.OnRoomChanged += Device_OnRoomChanged;
            this.Device_OnRoomChanged(device.room);
        }

        /// <summary>
        /// Only a real change of focus re-selects the layout.
        /// </summary>
        void OnPointerUIFocusRequest(bool uiFocusRequested)
        {
            if (pointerUIRequested != uiFocusRequested)
            {
                pointerUIRequested = uiFocusRequested;
                this.UpdateMode();
            }
        }

        /// <summary>
        /// Undoes the tooltip and room subscriptions made in Attach before the base detach.
        /// </summary>
        public override void Detach() {
            this.ShowTooltipsView = null;
            device.OnRoomChanged -= Device_OnRoomChanged;
            base.Detach();
        }

        void Device_OnRoomChanged(RoomController newRoom) {
            if (newRoom != null) {
                SetMode(newRoom.space.toolMode);
            }
        }

        /// <summary>
        /// HomeSpace always shows the recenter layout. WorkSpace shows the pointer tool's layout
        /// while it has UI focus, and otherwise the current user layout. Other modes keep whatever
        /// is bound.
        /// </summary>
        void SetMode(Tool.Mode mode)
        {
            switch (mode)
            {
                case Tool.Mode.HomeSpace:
                    this.trackpadController.SetMode(this.recenterTrackpadMode);
                    break;

                case Tool.Mode.WorkSpace:
                    VRToolTrackpadButtonsMode trackpadMode = pointerUIRequested ? this.pointerInputTool.ToolUI : this.userMode;
                    this.trackpadController.SetMode(trackpadMode);
                    break;
            }
        }

        /// <summary>
        /// Re-selects the layout from the device's current room tool mode.
        /// </summary>
        void UpdateMode() {
            SetMode(device.room.space.toolMode);
        }

        void OnShowTooltipsChanged(bool val) {
            this.baseData.showTooltips = val;
        }

        /// <summary>
        /// Saves the current user layout and shows the new one. For example: from base, push A
        /// leaves the stack as [base] with A shown; push B gives [base, A] with B shown; a pop then
        /// shows A.
        /// </summary>
        protected void PushTrackpadMode(VRToolTrackpadButtonsMode mode)
        {
            if (this.userMode != null)
            {
                this.modeStack.Push(this.userMode);
            }
            this.userMode = mode;
            this.UpdateMode();
        }
        /// <summary>
        /// Restores the layout pushed last; with an empty stack nothing changes, so the base layout
        /// is never popped.
        /// </summary>
        protected void PopTrackpadMode(VRToolTrackpadButtonsMode mode)
        {
            if (modeStack.Count > 0)
            {
                this.userMode = modeStack.Pop();
                this.UpdateMode();
            }
        }

        /// <summary>
        /// Down and HeldDown count as pressed, Up as released.
        /// </summary>
        static bool PressingKey(InputEvent.Action action) {
            return action == InputEvent.Action.Down || action == InputEvent.Action.HeldDown;
        }

        static Wild.Location.LocalizedString wristTurnTip = new LocalizedString("WristTurnTip");

        /// <summary>
        /// Copies raw trigger, trackpad and grip input into baseData.input and, when a controller
        /// model serializer exists, into its axis fields.
        /// </summary>
        public override void OnModelInputEvent(InputArgs args) {
            var key = args.e.GetKey();
            if (key == InputKey.TRIGGER_AXIS)
            {
                squeezingTrigger = PressingKey(args.e.action);
                float val = ((Axis1InputEvent)args.e).value;
                squeezingTriggerAxis = val;
                baseData.input.triggerAxis = val;
                if (baseData.mdl != null) {
                    baseData.mdl.triggerAxis = val;
                }
            }
            else if (key == InputKey.TRACKPAD_AXIS) {
                Axis2InputEvent ae2 = (Axis2InputEvent)args.e;
                baseData.input.trackpadAxis = ae2.value;
                if (baseData.mdl != null) {
                    baseData.mdl.trackpadAxis = ae2.value;
                }
            } else if (key == InputKey.GRIP_AXIS) {
                squeezingGrip = PressingKey(args.e.action);
                baseData.input.grip = squeezingGrip;
                if (baseData.mdl != null) {
                    baseData.mdl.gripAxis = ((Axis1InputEvent)args.e).value;
                }
            } else if (key == InputKey.TRACKPAD) {
                baseData.input.trackpad = PressingKey(args.e.action);
            }
        }

        /// <summary>
        /// Trigger hold tracking runs first whatever else consumes the event. Sub-tools from the
        /// base class get priority next, then the trackpad buttons, then the menu key. Returns null
        /// when nothing handled the event.
        /// </summary>
        public override ToolController OnInputEvent(InputArgs args)
        {
            InputEvent e = args.e;
            var key = e.GetKey();
            if (key == InputKey.TRIGGER_AXIS)
            {
                // Holding the trigger with nothing grabbed adds frame time and switches axis
                // constraints on once it passes 0.2 s. Grabbing something while they are on
                // switches them off, and releasing the trigger switches them off and resets the
                // timer.
                if (args.e.action == InputEvent.Action.HeldDown) {
                    if (!holdingAxisConstraints && grab?.currentGrabbable.Count == 0) {
                        axisHoldTime += Time.deltaTime;
                        if (axisHoldTime > axisBufferTime) {
                            Axis(true);
                        }
                    }
                    else if (holdingAxisConstraints && grab.currentGrabbable.Count != 0) {
                        Axis(false);
                    }
                } else if (args.e.action == InputEvent.Action.Up) {
                    Axis(false);
                }
            }

            var tool = base.OnInputEvent(args);
            if (tool)
            {
                return tool;
            }

            if (this.trackpadController.OnInputEvent(args.e))
            {
                return this;
            }

            // Every menu key action is consumed, but only release toggles the central menu.
            if (key == InputKey.MENU)
            {
                if (e.action == InputEvent.Action.Up)
                {
                    this.player.centralMenuController.ToggleCentralMenu();
                }
                return this;
            }

            return null;
        }

        /// <summary>
        /// The message is sent only when the state changes; switching off also restarts the hold
        /// timer from zero.
        /// </summary>
        void Axis(bool on) {
            if (holdingAxisConstraints != on) {
                holdingAxisConstraints = on;
                port.msg.Send<bool>("ws_AxisToggle", on);
            }
            if (!on) {
                axisHoldTime = 0;
            }
        }

        /// <summary>
        /// Float actions on the trigger axis are also registered with triggerActionMapper;
        /// RemoveAction mirrors this.
        /// </summary>
        public override void AddAction<T>(long inputKey, IButtonAction<T> action)
        {
            base.AddAction(inputKey, action);
            if (inputKey == InputKey.TRIGGER_AXIS && typeof(T) == typeof(float))
            {
                this.triggerActionMapper.AddAction((IButtonAction<float>)action);
            }
        }

        public override void RemoveAction<T>(long inputKey, IButtonAction<T> action)
        {
            base.RemoveAction(inputKey, action);
            if (inputKey == InputKey.TRIGGER_AXIS && typeof(T) == typeof(float))
            {
                this.triggerActionMapper.RemoveAction((IButtonAction<float>)action);
            }
        }

        /// <summary>
        /// Press lifecycle of one trackpad button: Down, then Held repeatedly, Exit when the finger
        /// leaves the sector while held, and Up on release.
        /// </summary>
        public interface ITrackpadButtonHandler
        {
            void OnButtonDown();
            void OnButtonHeld();
            void OnButtonExit();
            void OnButtonUp();
        }

        public interface IVRToolUIButton
        {
            bool Enabled { set; }
            bool Toggled { set; }
        }

        /// <summary>
        /// A UI slot that shows an icon and calls the handler bound to it.
        /// </summary>
        public interface IVRToolTrackpadButton : IVRToolUIButton
        {
            ToolUI2VC.IconInfoPacked Icon { set; }
            IVRToolTrackpadButtonAction Handler { set; }
        }

        /// <summary>
        /// An action placed in a slot; OnBound and OnUnbound bracket its time in that slot.
        /// </summary>
        public interface IVRToolTrackpadButtonAction : ITrackpadButtonHandler
        {
            ToolUI2VC.IconInfoPacked Icon { get; }
            void OnBound(IVRToolTrackpadButton button);
            void OnUnbound(IVRToolTrackpadButton button);
            IVRToolTrackpadButtonAxisAction AxisHandler { get; }
        }

        /// <summary>
        /// Receives the finger position while it is in this action's sector, and OnAxisUp when it
        /// leaves or is released.
        /// </summary>
        public interface IVRToolTrackpadButtonAxisAction
        {
            void OnAxisMove(Vector2 pos);
            void OnAxisUp();
        }

        private interface IVRToolUIController
        {
            VRToolUISerializer Data { get; }
            bool OnInputEvent(InputEvent e);
        }
    }
}
