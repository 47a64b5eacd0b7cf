/*
 * Drives a pointer ray that interacts with 2D UI. RAYHIT events report the collider under the ray,
 * and UpdateColliderData looks up its IPointerRayAbility. When a target with that ability appears,
 * the tool shows the ray, captures the trigger axis, binds a "Click" action and takes UI focus for
 * resettable or scrollable targets. When the target goes, it undoes all of that. Trigger events
 * are passed to PointerRayInputState as clicks. Trackpad buttons send vertical scroll rates and
 * reset requests to the focused target.
 */
using System;
using UnityEngine;
using UnityEngine.Assertions;
using Wild;
using Port;
using Jalvofen;
using static Wild.VR;

using ColliderData = Wild.ColliderData;

/// <summary>
/// Controller for 2D pointer object in VR, applies over all devices
/// </summary>
namespace Wild
{
    internal class PointerToolController : ToolController
    {
        static Wild.VRUI.ToolUI2VC.IconInfoPacked kUIIcon_Browse = new Wild.VRUI.ToolUI2VC.IconInfoPacked(2u, 0u);

        class PointerTriggerAction : ButtonAction<float>
        {
            public override int Priority => 10;

            public override void OnBound(IButton<float> button)
            {
                button.Tooltip = "Click";
            }
        }

        /// <summary>
        /// Raised with true when a resettable or scrollable target gains focus and false when none
        /// is left, and only on that change.
        /// </summary>
        public event Action<bool> OnUIFocusRequest;

        PointerToolController.PointerTriggerAction triggerAction;
        PointerRayInputState inputState = new PointerRayInputState();

        private ColliderData colliderData = null;
        IPointerRayAbility pointerRayAbility = null;
        IResetable resetableFocus = null;
        IScrollable scrollableFocus = null;

        VRToolController.VRToolTrackpadButtonsMode browseModeUI;
        public VRToolController.VRToolTrackpadButtonsMode ToolUI => browseModeUI;

        const int kUIOverlay_Browse = 0;

        public override ISerializer serializer => null;
        bool showCursor;

        #region TRACKPAD BUTTON ACTIONS

        class ScrollTrackpadAction : VRToolController.TrackpadButtonAction, VRToolController.IVRToolTrackpadButtonAxisAction
        {
            private PointerToolController pointerTool;

            public override Wild.VRUI.ToolUI2VC.IconInfoPacked Icon => kUIIcon_Browse;
            public override VRToolController.IVRToolTrackpadButtonAxisAction AxisHandler => this;

            public ScrollTrackpadAction(PointerToolController pointerTool)
            {
                this.pointerTool = pointerTool;
            }

            public void OnAxisMove(Vector2 pos)
            {
                pointerTool.OnScroll(pos);
            }

            public void OnAxisUp()
            {
                pointerTool.OnScroll(Vector2.zero);
            }
        }
        #endregion

        public override void Attach(DeviceController device, CursorController rootCursor)
        {
            base.Attach(device, rootCursor);

            triggerAction = new PointerTriggerAction();

            // Four trackpad slots: 0 and 2 scroll, 1 resets the focused target, and slot 3 is left
            // unset.
            browseModeUI = new VRToolController.VRToolTrackpadButtonsMode(4);
            browseModeUI[0] = new ScrollTrackpadAction(this);
            browseModeUI[1] = new VRToolController.SimpleTrackpadButtonDownAction(OnResetAction, kUIIcon_Browse);
            browseModeUI[2] = new ScrollTrackpadAction(this);
        }

        public override void Detach()
        {
            // Clearing the target first hides the ray and releases the captured trigger before the
            // base detach.
            UpdateColliderData(null);
            base.Detach();
        }

        void UpdateUIFocus(IResetable resetable, IScrollable scrollable)
        {
            var oldHadFocus = resetableFocus != null || scrollableFocus != null;
            var hasFocus = resetable != null || scrollable != null;

            resetableFocus = resetable;

            // The outgoing scrollable's rate is zeroed so it stops scrolling once focus moves
            // away.
            if (scrollableFocus != null)
            {
                scrollableFocus.ScrollRate = Vector2.zero;
            }
            scrollableFocus = scrollable;

            if (oldHadFocus != hasFocus)
            {
                OnUIFocusRequest?.Invoke(hasFocus);
            }
        }

        void UpdateColliderData(ColliderData hitColliderData)
        {
            var oldPointerRayAbility = pointerRayAbility;
            var oldHadPointerRayAbility = oldPointerRayAbility != null;

            // The cursor visibility is only re-evaluated when the hit collider changes, and only
            // toggled when the target's ShowCursor wish differs.
            if (colliderData != hitColliderData)
            {
                colliderData = hitColliderData;
                var newPointerRayAbility = pointerRayAbility = hitColliderData?.QueryInterface<IPointerRayAbility>();
                var newShowCursor = newPointerRayAbility?.ShowCursor ?? false;
                if (newShowCursor != showCursor)
                {
                    showCursor = newShowCursor;
                    if (newShowCursor)
                    {
                        ShowPointerRayCursor();
                    }
                    else
                    {
                        HidePointerRayCursor();
                    }
                }
            }


            // The input state is updated on every call, even when the target did not change.
            inputState.UpdatePointerTarget(rootCursor, pointerRayAbility);

            var hasPointerRayAbility = pointerRayAbility != null;
            // Trigger capture and the click action are added and removed in pairs, only when the
            // presence of a pointer target flips.
            if (oldHadPointerRayAbility != hasPointerRayAbility)
            {
                if (hasPointerRayAbility)
                {
                    ShowPointerRay();

                    device.CaptureInput(InputKey.TRIGGER_AXIS, this);
                    rootTool.AddAction(InputKey.TRIGGER_AXIS, triggerAction);
                    UpdateUIFocus(pointerRayAbility as IResetable, pointerRayAbility as IScrollable);
                }
                else
                {
                    HidePointerRay();

                    device.ReleaseInput(InputKey.TRIGGER_AXIS, this);
                    rootTool.RemoveAction(InputKey.TRIGGER_AXIS, triggerAction);
                    UpdateUIFocus(null, null);
                }
            }
            else if (hasPointerRayAbility && oldPointerRayAbility != pointerRayAbility)
            {
                UpdateUIFocus(pointerRayAbility as IResetable, pointerRayAbility as IScrollable);
            }
        }
        public override ToolController OnInputEvent(InputArgs args)
        {
            var ev = args.e;
            switch (ev.GetKey())
            {
                case InputKey.RAYHIT:
                    {
                        var a = ev.action;
                        var rayhit = (RayHitInputEvent)ev;

                        switch (a)
                        {
                            // Empty ray hits leave the current target unchanged.
                            case InputEvent.Action.Empty:
                                break;

                            default:
                                UpdateColliderData(rayhit.colliderData);
                                break;
                        }

                        // right now we want rayhit messages to drop through all tools I think.  A bit unclear.
                        return null;
                    }

                case InputKey.TRIGGER_AXIS:
                    {
                        switch (ev.action)
                        {
                            case InputEvent.Action.Down:
                                // The trigger counts as handled by this tool only when the input
                                // state reports that it consumed the press, hold or release.
                                if (inputState.PointerDown(args.cursor, PointerRayInputKey.Click))
                                {
                                    return this;
                                }
                                break;

                            case InputEvent.Action.HeldDown:
                                if (inputState.PointerHeld(args.cursor, PointerRayInputKey.Click))
                                {
                                    return this;
                                }
                                break;

                            case InputEvent.Action.Up:
                                if (inputState.PointerUp(args.cursor, PointerRayInputKey.Click))
                                {
                                    return this;
                                }
                                break;
                        }
                        return null;
                    }

                default:
                    return null;
            }
        }

        void OnResetAction()
        {
            resetableFocus?.Reset();
        }

        void OnScroll(Vector2 axis)
        {
            if (scrollableFocus != null)
            {
                // Horizontal input is dropped, so only vertical scrolling reaches the target.
                axis.x = 0;
                scrollableFocus.ScrollRate = axis;
            }
        }
    }
}
