/*
 * Drives the teleport tool from a desktop mouse and a gamepad, listening for keyboard-input and
 * mouse-in-view messages from Awake until OnDestroy. Update runs every frame while the device is
 * in a room. Movement input or the mouse leaving the view turns the tool off. Otherwise the tool
 * stays started while a mouse button is held within the double-click window, the D-pad or left
 * bumper is held, or the mouse moved recently, and it aims along a camera ray through the mouse.
 * OnKeyboardInput records button state and click timing for Update; a double click starts, aims
 * and stops the tool in one call, and the D-pad and left bumper drive it through CheckTeleport.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Port;
using static Wild.VR;

namespace Wild
{
    public class DesktopTeleportController : TeleportToolController
    {
        /// <summary>
        /// Seconds after the last mouse movement that the tool stays on when nothing is held; see
        /// Update.
        /// </summary>
        private float hideCursorDelay = 0.5f;
        /// <summary>
        /// Maximum seconds between two left-button releases for them to count as a double click.
        /// </summary>
        private float doubleClickWindow = 0.5f;
        
        private Vector3 lastMousePosition;
        private float lastMouseMoveTime;
        private Vector3 lastMouseMovePos;
        private float lastMouseClickTime;
        private Vector3 lastMouseClickPosition;
        private bool clickedOnce = false;
        private bool doubleClick = false;
        private bool leftMouseDown = false;
        private bool rightMouseDown = false;
        private bool leftBumperDown = false;
        private bool dPadDown = false;
        /// <summary>
        /// Set from the ws_mouseinview message; mouse presses are only recorded while it is true.
        /// </summary>
        private bool mouseInView = false;

        private void Awake()
        {
            port.msg.Add<InputEvent>("ws_inputK_", OnKeyboardInput);
            port.msg.Add<bool>("ws_mouseinview", OnMouseInView);
        }

        public override void Attach(DeviceController device, CursorController cursor)
        {
            base.Attach(device, cursor);
        }

        public override void Detach()
        {
            // Cancel running tool
            CancelTool(rootCursor);

            base.Detach();
        }

        private void OnDestroy()
        {
            port.msg.Remove<InputEvent>("ws_inputK_", OnKeyboardInput);
            port.msg.Remove<bool>("ws_mouseinview", OnMouseInView);
        }

        private void OnMouseInView(bool entered) { mouseInView = entered; }

        void Update()
        {
            if (device?.room != null)
            {
                // Check for mouse movement
                bool mouseMoved = player.motor.CheckMouseMovement();
                if (mouseMoved)
                {
                    lastMouseMoveTime = Time.time;
                    lastMouseMovePos = Input.mousePosition;
                }

                // Keyboard movement or a mouse outside the view ends any aim at once, before the
                // held-button checks run.
                if (player.motor.CheckMovementInput() || !mouseInView)
                {
                    state = TeleportToolState.OFF;
                    
                    StopTool(rootCursor);
                    return;
                }

                // While a mouse button is held, the tool stays on only until doubleClickWindow
                // seconds after the last left release: a release at 10.0 and a press still held at
                // 10.6 gives 0.6 > 0.5, so the tool stops.
                if (leftMouseDown || rightMouseDown)
                {
                    // check whether the last click is outside the double click window
                    if (Time.time - lastMouseClickTime > doubleClickWindow)
                    {
                        state = TeleportToolState.OFF;
                        StopTool(rootCursor);
                        return;
                    }
                }
                // if nothing is held and the last mouse move was longer ago than hideCursorDelay, cancel running tool
                else if (!dPadDown && !leftBumperDown && (Time.time - lastMouseMoveTime > hideCursorDelay))
                {
                    // With nothing held, the tool stays on for hideCursorDelay seconds after the
                    // last mouse move: a move at 3.0 keeps it on until just after 3.5.
                    state = TeleportToolState.OFF;
                    StopTool(rootCursor);
                    return;
                }

                StartTool(rootCursor);

                // Aiming only happens on frames where the mouse moved, using the stored position;
                // the cursor is placed at the ray origin, which lies on the camera's near plane.
                if (mouseMoved)
                {
                    //raycast from mouse position
                    Ray ray = player.head.vrCamera.ScreenPointToRay(lastMouseMovePos);

                    // set cursor position
                    rootCursor.transform.position = ray.GetPoint(0f);

                    UpdateTool(rootCursor, ray.direction);
                }

                // return tool to off
                if (state == TeleportToolState.INVALID
                    || state == TeleportToolState.TO_WORKSHOP
                    || state == TeleportToolState.CANCELING)
                {
                    // These states are returned to OFF on the same frame they are seen here.
                    state = TeleportToolState.OFF;
                    StopTool(rootCursor);
                }
            }

            if (clickedOnce)
            {
                // Drops an unmatched first click once the window has passed, so the next release
                // starts a new pair.
                if (Time.time - lastMouseClickTime >= doubleClickWindow)
                {
                    clickedOnce = false;
                }
            }
        }

        public void OnKeyboardInput(InputEvent e)
        {
            // Input that arrives while the tool is not attached is ignored.
            if (!attached)
            {
                return;
            }

            // With the main menu over the view or outside desktop mode, any running teleport is
            // canceled and the event is not processed further.
            if (ScreenUI.mainMenuOverlayed || !device.player.inDesktopMode)
            {
                CancelTool(rootCursor);
                return;
            }

            if (e.GetKey() == InputKey.MOUSE_0)
            {
                if (e.action == InputEvent.Action.Up)
                {
                    // Only a release that follows a recorded press counts, so a press made while
                    // the mouse was out of view produces no click.
                    if (leftMouseDown)
                    {
                        leftMouseDown = false;
                        // handle double click
                        if (!clickedOnce)
                        {
                            // first click
                            clickedOnce = true;
                            doubleClick = false;
                            lastMouseClickTime = Time.time;
                            lastMouseClickPosition = Input.mousePosition;

                        }
                        else
                        {
                            // double click
                            clickedOnce = false;

                            // Second release: within the window it is a double click, for example
                            // releases at 2.0 and 2.3 give 0.3 < 0.5.
                            if ((Time.time - lastMouseClickTime) < doubleClickWindow)
                            {
                                doubleClick = true;
                            }
                            else
                            {
                                doubleClick = false;
                            }
                            lastMouseClickTime = Time.time;

                        }
                    }
                }
                else if (e.action == InputEvent.Action.Down)
                {
                    leftMouseDown = mouseInView;
                }
            }

            if (e.GetKey() == InputKey.MOUSE_1)
            {
                if (e.action == InputEvent.Action.Up)
                {
                    rightMouseDown = false;
                }
                else if (e.action == InputEvent.Action.Down)
                {
                    rightMouseDown = mouseInView;
                }
            }

            // A double click teleports in one step: start, aim along a ray through the first
            // click's stored position, then stop.
            if (doubleClick)
            {
                StartTool(rootCursor);

                Ray ray = player.head.vrCamera.ScreenPointToRay(lastMouseClickPosition);
                rootCursor.transform.position = ray.GetPoint(0f);
                UpdateTool(rootCursor, ray.direction);

                StopTool(rootCursor);
                doubleClick = false;
            }
            if (e.GetKey() == InputKey.DPAD_AXIS2)
            {
                // if direction is down, set to true
                Axis2InputEvent dEvent = (Axis2InputEvent)e;
                // HeldDown counts as held, so dPadDown stays true across repeat events until Up.
                dPadDown = dEvent.action == InputEvent.Action.Down || dEvent.action == InputEvent.Action.HeldDown;
                CheckTeleport(e);
            }
            else if (e.GetKey() == InputKey.UNITY)
            {
                UnityInputEvent uEvent = (UnityInputEvent)e;
                if (uEvent.keyType == KeyboardInputController.UnityKeyType.LeftBumper)
                {
                    leftBumperDown = (e.action == InputEvent.Action.Down || e.action == InputEvent.Action.HeldDown);
                    CheckTeleport(e);
                }
                if (uEvent.keyType == KeyboardInputController.UnityKeyType.B)
                {
                    // cancel teleport
                    if (e.action == InputEvent.Action.Down)
                    {
                        CancelTool(rootCursor);
                    }
                }
                if (uEvent.keyType == KeyboardInputController.UnityKeyType.Y)
                {
                    // teleport to workshop
                    if (e.action == InputEvent.Action.Down)
                    {
                        // The workshop state is set before StopTool so the stop acts on it; Update
                        // then resets it to OFF.
                        running = true;
                        state = TeleportToolState.TO_WORKSHOP;
                        StopTool(rootCursor);
                    }
                }
            }
        }

        /// <summary>
        /// Maps a button's Down, HeldDown and Up to starting, updating and stopping the tool; the
        /// update passes a zero direction instead of a mouse ray.
        /// </summary>
        private void CheckTeleport(InputEvent e)
        {
            if (e.action == InputEvent.Action.Down)
            {
                StartTool(rootCursor);
            }
            else if (e.action == InputEvent.Action.HeldDown)
            {
                UpdateTool(rootCursor, Vector3.zero);
            }
            else if (e.action == InputEvent.Action.Up)
            {
                StopTool(rootCursor);
            }
        }
    }
}
