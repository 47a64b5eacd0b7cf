/*
 * Grab tool head that tracks the grabbable the cursor touches and sets the trackpad context button
 * from it. The button is an array copy toggle when nothing is targeted or copy mode is on;
 * otherwise it is a lock or unlock button that flips the target's enabled flag. Trigger presses
 * drive an ArrayToolController sub tool through the start, update and finish of a copy. Attach
 * must run before input arrives, because it creates the sub tool and both context actions that
 * later steps read.
 */
using System;
using Jalvofen;
using Wild.Location;
using Wild.VRUI;
using ISerializer = Port.ISerializer;
using static Wild.VRUI.ToolUI2VC;

namespace Wild
{
    internal sealed class GrabitToolController : ToolHeadController
    {
        readonly GrabitToolSerializer data = new GrabitToolSerializer();

        private const int kUIOverlay_LockContext = 0;
        private const int kUIOverlay_UnlockContext = 1;
        private static IconInfoPacked kUIIcon_LockContext = new IconInfoPacked(3, 0);
        private static IconInfoPacked kUIIcon_UnlockContext = new IconInfoPacked(3, 1);

        private IGrabbable target = null;
        private ArrayToolController arrayTool = null;
        private UIPanelToolController uiPanel = null;
        private UIViewController uiView = null;

        /// <summary>
        /// Both actions call OnToggleLock and differ only in the icon they show.
        /// </summary>
        private VRToolController.IVRToolTrackpadButtonAction lockContextAction = null;
        private VRToolController.IVRToolTrackpadButtonAction unlockContextAction = null;

        public override ISerializer serializer { get { return data; } }

        public override void Attach(DeviceController device, CursorController cursor)
        {
            base.Attach(device, cursor);
            player.BindGrabSettings();
            // Lets the tool drop its target when that ability is destroyed.
            port.msg.Add<IAbility>("ws_abl_dstr", OnAbilityDestroyed);

            if (uiPanel == null)
            {
                uiView = new UIViewController();
                uiView.uiViewId = "GS";
                uiPanel = new UIPanelToolController(cursor.player, "gts_showgrab");
                uiPanel.Contents = uiView;
            }

            // Contents are reassigned on every attach before the panel goes to the partner tool.
            uiPanel.Contents = uiView;
            SendPartnerMessage("ws_Attach_ToolSettings", uiPanel);

            arrayTool = AddSubTool<ArrayToolController>(gameObject.AddComponent<ArrayToolController>());
            lockContextAction = new VRToolController.SimpleTrackpadButtonDownAction(OnToggleLock, kUIIcon_LockContext);
            unlockContextAction = new VRToolController.SimpleTrackpadButtonDownAction(OnToggleLock, kUIIcon_UnlockContext);

            // Clearing the target here also installs the first context action.
            SetTarget(null);
        }

        public override void Detach()
        {
            player.UnbindGrabSettings();
            port.msg.Remove<IAbility>("ws_abl_dstr", OnAbilityDestroyed);
            // The panel is dropped, so the next Attach builds a fresh one.
            if (uiPanel != null)
            {
                uiPanel.Unbind();
                uiPanel = null;
            }
            SendPartnerMessage("ws_Attach_ToolSettings", null);
            base.Detach();
        }

        public override ToolController OnInputEvent(InputArgs args)
        {
            InputEvent e = args.e;
            InputEvent.Action eAct = e.action;
            long eKey = e.GetKey();
            // Down or HeldDown takes a grabbable only if nothing is targeted or it is already the
            // target, so the first object touched keeps the slot until its own Up; an Up from
            // another grabbable is ignored.
            if (eKey == InputKey.COLLISION)
            {
                IGrabbable grabbable;
                if ((grabbable = (e as CollisionInputEvent).ability as IGrabbable) != null)
                {
                    if (eAct == InputEvent.Action.Down || eAct == InputEvent.Action.HeldDown)
                    {
                        if (target == null || target == grabbable)
                        {
                            SetTarget(grabbable);
                        }
                    }
                    else if (eAct == InputEvent.Action.Up && target == grabbable)
                    {
                        SetTarget(null);
                    }
                }
            }
            else if (eKey == InputKey.TRIGGER_AXIS)
            {
                // Trigger Down, HeldDown and Up map to the start, update and finish of a copy;
                // returning this consumes the event, and any other input falls through to the base
                // class.
                if (eAct == InputEvent.Action.Down && arrayTool.CanStart)
                {
                    DisablePointerRay();
                    arrayTool.StartCopy(args.cursor);
                    toolBody.ToolHeadMode = arrayTool.CopyingMode;
                    return this;
                }
                else if (eAct == InputEvent.Action.HeldDown && arrayTool.IsCopying)
                {
                    arrayTool.UpdateCopy(args.cursor);
                    return this;
                }
                else if (eAct == InputEvent.Action.Up && arrayTool.IsCopying)
                {
                    arrayTool.FinishCopy();
                    // Finishing restores normal mode, re-evaluates the context button and shows
                    // the pointer ray that was hidden at start.
                    toolBody.ToolHeadMode = null;
                    UpdateContextAction();
                    EnablePointerRay();
                    return this;
                }
            }
            return base.OnInputEvent(args);
        }


        /// <summary>
        /// The copy toggle wins when there is no target or copy mode is on; otherwise an enabled
        /// target offers lock and a disabled one offers unlock.
        /// </summary>
        void UpdateContextAction()
        {
            if (target == null)
                toolBody.ContextAction = arrayTool.CopyToggleContextAction;
            else if (arrayTool.CopyToggleOn)
                toolBody.ContextAction = arrayTool.CopyToggleContextAction;
            else
                toolBody.ContextAction = target.enabled ? lockContextAction : unlockContextAction;
        }


        void SetTarget(IGrabbable newTarget)
        {
            target = newTarget;
            UpdateContextAction();
        }


        /// <summary>
        /// Clears the target when it is the destroyed ability, so the context button stops pointing
        /// at it.
        /// </summary>
        void OnAbilityDestroyed(IAbility ability)
        {
            if (ability == target)
            {
                SetTarget(null);
            }
        }


        void OnToggleLock()
        {
            if (target != null)
                target.enabled = !target.enabled;
        }

    }
}
