/*
 * Polls Unity's legacy Input every frame for keyboard keys, mouse, gamepad axes and named buttons,
 * and turns each into an InputEvent sent on "ws_inputK_". Axis groups keep their
 * Down/HeldDown/Up/Empty state across frames in KeyboardAxis objects, while keys and buttons take
 * their action from Unity's per-frame down, held and up queries. Gamepad axes are read only while
 * a joystick whose name contains "Xbox" or "360" is connected, rechecked every 90 frames. Events
 * whose action is Empty are not sent. Small axis structs combine two buttons, or two raw axes,
 * into one axis value.
 */
using UnityEngine;
using Wild;
using static Wild.InputEvent;

namespace Wild
{
    /// <summary>
    /// +1 when only the positive button is pressed, -1 when only the negative one is, and 0 when
    /// both or neither are.
    /// </summary>
    public struct DiscreteInputAxis : IInputAxis
    {
        public float Value
        {
            get
            {
                float val = 0;
                val += positiveButton.Pressed ? 1 : 0;
                val -= negativeButton.Pressed ? 1 : 0;
                return val;
            }
        }

        IInputButton positiveButton;
        IInputButton negativeButton;

        public DiscreteInputAxis(IInputButton negativeButton, IInputButton positiveButton)
        {
            this.negativeButton = negativeButton;
            this.positiveButton = positiveButton;
        }
    }

    /// <summary>
    /// 1 only when both raw axes exceed 0.5 and -1 when both are below -0.5. For example, 0.8 and
    /// 0.7 give 1, while 0.8 and -0.7 give 0.
    /// </summary>
    public struct MacDpadHorizontal : IInputAxis
    {
        public string axis5;
        public string axis6;

        public float Value
        {
            get
            {
                float valueForAxis5 = Input.GetAxis(axis5);
                float valueForAxis6 = Input.GetAxis(axis6);
                if(valueForAxis5 > .5f && valueForAxis6 > .5f)
                {
                    return 1;
                }
                if(valueForAxis5 < -.5f && valueForAxis6 < -.5f)
                {
                    return -1;
                }
                return 0;
            }
        }

        public MacDpadHorizontal(string axis5, string axis6)
        {
            this.axis5 = axis5;
            this.axis6 = axis6;
        }
    }

    /// <summary>
    /// Fires on opposite signs: 1 when axis5 &gt; 0.5 and axis6 &lt; -0.5, and -1 the other way
    /// round. Readings that agree in sign give 0 here, so this and MacDpadHorizontal never both
    /// report a value for the same readings.
    /// </summary>
    public struct MacDpadVertical : IInputAxis
    {
        public string axis5;
        public string axis6;

        public float Value
        {
            get
            {
                float valueForAxis5 = Input.GetAxis(axis5);
                float valueForAxis6 = Input.GetAxis(axis6);
                if(valueForAxis5 > .5f && valueForAxis6 < -.5f)
                {
                    return 1;
                }
                if(valueForAxis5 < -.5f && valueForAxis6 > .5f)
                {
                    return -1;
                }
                return 0;
            }
        }

        public MacDpadVertical(string axis5, string axis6)
        {
            this.axis5 = axis5;
            this.axis6 = axis6;
        }
    }


    public class KeyboardInputController : WildspaceComponent
    {
        static readonly string HorizontalJoystick2 = "Horizontal_Joystick2";
        static readonly string VerticalJoystick2 = "Vertical_Joystick2";
        static readonly string DepthJoystick = "Depth_Joystick";

        static readonly string Select = "Select";
        static readonly string Start = "Start";
        static readonly string A = "A";
        static readonly string B = "B";
        static readonly string X = "X";
        static readonly string Y = "Y";
        static readonly string LeftBumper = "Left Bumper";
        static readonly string RightBumper = "Right Bumper";

        /// <summary>
        /// Indexed by (int)UnityKeyType in Update, so its order must match the enum's first eight
        /// members; V has no entry here and is not in unityInput.
        /// </summary>
        static readonly string[] UnityKeyTypes = {Select, Start, A, B, X, Y, LeftBumper, RightBumper};

        public enum UnityKeyType { Select, Start, A, B, X, Y, LeftBumper, RightBumper, V }

        class UnityKey
        {
            public InputEvent.Source source;
            public UnityKeyType keyType;

            public UnityKey(InputEvent.Source source, UnityKeyType keyType)
            {
                this.source = source;
                this.keyType = keyType;
            }
        }

        /// <summary>
        /// JoystickMovement and Joystick1 read the same two stick axes, so one stick produces two
        /// events per frame, one of them with an added depth value.
        /// </summary>
        readonly KeyboardAxis[] joystickAxisInput =
        {
            new KeyboardAxis(InputEvent.Source.JoystickMovement, "Horizontal_Joystick1", "Vertical_Joystick1", DepthJoystick),
            new KeyboardAxis(InputEvent.Source.Joystick1, "Horizontal_Joystick1", "Vertical_Joystick1"),
            new KeyboardAxis(InputEvent.Source.Joystick2, HorizontalJoystick2, VerticalJoystick2),
            new KeyboardAxis(InputEvent.Source.Dpad, "Dpad Horizontal", "Dpad Vertical"),
        };

        /// <summary>
        /// Both keyboard groups report as KeyboardMovement, each keeping its own action state.
        /// </summary>
        readonly KeyboardAxis[] keyOrMouseAxisInput =
        {
            new KeyboardAxis(InputEvent.Source.KeyboardMovement, "Horizontal", "Vertical", "Depth"),
            new KeyboardAxis(InputEvent.Source.KeyboardMovement, "Horizontal_Arrow", "Vertical_Arrow"),
            new KeyboardAxis(InputEvent.Source.MouseMovement, "Mouse X", "Mouse Y"),
        };

        class KeyboardKey
        {
            public InputEvent.Source source;
            public KeyCode keycode;

            public KeyboardKey(InputEvent.Source source, KeyCode keycode)
            {
                this.source = source;
                this.keycode = keycode;
            }
        }

        /// <summary>
        /// Mouse0 and Mouse1 are listed twice, once with a mouse source and once as KeyboardKey, so
        /// each click sends two events.
        /// </summary>
        readonly KeyboardKey[] keyInput =
        {
            new KeyboardKey(InputEvent.Source.KeyboardKey, KeyCode.BackQuote),
            new KeyboardKey(InputEvent.Source.KeyboardKey, KeyCode.Space),
            new KeyboardKey(InputEvent.Source.KeyboardKey, KeyCode.R),
            new KeyboardKey(InputEvent.Source.KeyboardKey, KeyCode.H),
            new KeyboardKey(InputEvent.Source.KeyboardKey, KeyCode.P),
            new KeyboardKey(InputEvent.Source.KeyboardKey, KeyCode.F),
            new KeyboardKey(InputEvent.Source.KeyboardKey, KeyCode.M),
            new KeyboardKey(InputEvent.Source.KeyboardKey, KeyCode.W),
            new KeyboardKey(InputEvent.Source.KeyboardKey, KeyCode.A),
            new KeyboardKey(InputEvent.Source.KeyboardKey, KeyCode.S),
            new KeyboardKey(InputEvent.Source.KeyboardKey, KeyCode.D),
            new KeyboardKey(InputEvent.Source.KeyboardKey, KeyCode.LeftShift),
            new KeyboardKey(InputEvent.Source.KeyboardKey, KeyCode.LeftControl),
            new KeyboardKey(InputEvent.Source.KeyboardKey, KeyCode.RightShift),
            new KeyboardKey(InputEvent.Source.KeyboardKey, KeyCode.RightControl),
            new KeyboardKey(InputEvent.Source.KeyboardKey, KeyCode.LeftAlt),
            new KeyboardKey(InputEvent.Source.KeyboardKey, KeyCode.RightAlt),
            new KeyboardKey(InputEvent.Source.KeyboardKey, KeyCode.LeftCommand),
            new KeyboardKey(InputEvent.Source.KeyboardKey, KeyCode.RightCommand),
            new KeyboardKey(InputEvent.Source.KeyboardKey, KeyCode.F1),
            new KeyboardKey(InputEvent.Source.Mouse0, KeyCode.Mouse0),
            new KeyboardKey(InputEvent.Source.Mouse1, KeyCode.Mouse1),
            new KeyboardKey(InputEvent.Source.KeyboardKey, KeyCode.Mouse0),
            new KeyboardKey(InputEvent.Source.KeyboardKey, KeyCode.Mouse1),
            new KeyboardKey(InputEvent.Source.KeyboardKey, KeyCode.I),
        };

        readonly UnityKey[] unityInput =
        {
            new UnityKey(InputEvent.Source.UnityKey, UnityKeyType.Select),
            new UnityKey(InputEvent.Source.UnityKey, UnityKeyType.Start),
            new UnityKey(InputEvent.Source.UnityKey, UnityKeyType.A),
            new UnityKey(InputEvent.Source.UnityKey, UnityKeyType.B),
            new UnityKey(InputEvent.Source.UnityKey, UnityKeyType.X),
            new UnityKey(InputEvent.Source.UnityKey, UnityKeyType.Y),
            new UnityKey(InputEvent.Source.UnityKey, UnityKeyType.LeftBumper),
            new UnityKey(InputEvent.Source.UnityKey, UnityKeyType.RightBumper),
        };

        /// <summary>
        /// False until PollJoysticks runs in the first Update.
        /// </summary>
        bool enableJoystickInput = false;

        /// <summary>
        /// Number of Update calls between joystick-name checks.
        /// </summary>
        const int joystickPollPeriod = 90;
        int joystickPollIndex = 0;

        /// <summary>
        /// Per-axis state across frames: above a magnitude of 0.005, Empty or Up becomes Down and
        /// Down becomes HeldDown; otherwise Down or HeldDown becomes Up and Up becomes Empty.
        /// KeyboardAxis is a class, so changes through the local variable persist. Example:
        /// magnitudes 0, 0.3, 0.3, 0, 0 give Empty, Down, HeldDown, Up, Empty, and the Empty frames
        /// are not sent.
        /// </summary>
        void UpdateKeyboardAxisArray(KeyboardAxis[] axes)
        {
            for(int i = 0; i < axes.Length; i++)
            {
                KeyboardAxis keyboardAxis = axes[i];
                Vector3 axisValue = keyboardAxis.UpdateInput();
                if(axisValue.magnitude > 0.005f)
                {
                    if(keyboardAxis.action == InputEvent.Action.Down)
                    {
                        keyboardAxis.action = InputEvent.Action.HeldDown;
                    }
                    else if(keyboardAxis.action != InputEvent.Action.HeldDown)
                    {
                        keyboardAxis.action = InputEvent.Action.Down;
                    }
                }
                else
                {
                    if(keyboardAxis.action == InputEvent.Action.Up)
                    {
                        keyboardAxis.action = InputEvent.Action.Empty;
                    }
                    else if(keyboardAxis.action != InputEvent.Action.Empty)
                    {
                        keyboardAxis.action = InputEvent.Action.Up;
                    }
                }
                SendInputUpdate(keyboardAxis.inputEvent);
            }
        }

        void PollJoysticks()
        {
            string[] joystickNames = Input.GetJoystickNames();
            // Enabled when any connected joystick name contains either substring; disconnecting it
            // turns input off at the next poll.
            enableJoystickInput = System.Array.FindIndex(joystickNames, s => s.Contains("Xbox") || s.Contains("360")) >= 0;
        }

        void Update()
        {
            // Polls on the first frame and then once every joystickPollPeriod frames.
            if(joystickPollIndex == 0)
            {
                PollJoysticks();
            }
            joystickPollIndex = (joystickPollIndex + 1) % joystickPollPeriod;

            UpdateKeyboardAxisArray(keyOrMouseAxisInput);
            if(enableJoystickInput)
            {
                UpdateKeyboardAxisArray(joystickAxisInput);
            }

            // Down is checked before held, so a button pressed this frame is sent only as Down,
            // not also as HeldDown; the button names come from UnityKeyTypes.
            for(int i = 0; i < unityInput.Length; i++)
            {
                UnityKey unityKey = unityInput[i];
                string key = UnityKeyTypes[(int)unityKey.keyType];
                if(Input.GetButtonDown(key))
                {
                    SendInputUpdate(new UnityInputEvent(unityKey.source, Action.Down, unityKey.keyType));
                }
                else if(Input.GetButton(key))
                {
                    SendInputUpdate(new UnityInputEvent(unityKey.source, Action.HeldDown, unityKey.keyType));
                }
                else if(Input.GetButtonUp(key))
                {
                    SendInputUpdate(new UnityInputEvent(unityKey.source, Action.Up, unityKey.keyType));
                }
            }

            // Same down, held, up order as the buttons, giving at most one event per key per
            // frame.
            for(int i = 0; i < keyInput.Length; i++)
            {
                KeyboardKey key = keyInput[i];
                if(Input.GetKeyDown(key.keycode))
                {
                    SendInputUpdate(new KeyboardInputEvent(key.source, Action.Down, key.keycode));
                }
                else if(Input.GetKey(key.keycode))
                {
                    SendInputUpdate(new KeyboardInputEvent(key.source, Action.HeldDown, key.keycode));
                }
                else if(Input.GetKeyUp(key.keycode))
                {
                    SendInputUpdate(new KeyboardInputEvent(key.source, Action.Up, key.keycode));
                }
            }
        }

        void SendInputUpdate(InputEvent e)
        {
            // Every action other than Empty goes out on the same route.
            if(e.action != Action.Empty)
            {
                port.msg.Send("ws_inputK_", e);
            }
        }

        /// <summary>
        /// A group of two or three Unity axes reported together as one event; action carries over
        /// between frames and is advanced by UpdateKeyboardAxisArray.
        /// </summary>
        class KeyboardAxis
        {
            public Action action;

            public InputEvent.Source source;
            public IInputAxis[] axis;

            Vector3 value;

            /// <summary>
            /// The string overloads wrap each axis name in a UnityInputAxis; every constructor
            /// starts in Empty with a zero value.
            /// </summary>
            public KeyboardAxis(
                InputEvent.Source source,
                string axis1,
                string axis2
            )
            {
                this.source = source;
                axis = new IInputAxis[]
    {
                    new UnityInputAxis(axis1),
                    new UnityInputAxis(axis2),
                };
                action = Action.Empty;
                value = Vector3.zero;
            }
            public KeyboardAxis(
                InputEvent.Source source,
                string axis1,
                string axis2,
                string axis3
            )
            {
                this.source = source;
                axis = new IInputAxis[]
    {
                    new UnityInputAxis(axis1),
                    new UnityInputAxis(axis2),
                    new UnityInputAxis(axis3),
                };
                action = Action.Empty;
                value = Vector3.zero;
            }

            public KeyboardAxis(
                InputEvent.Source source,
                IInputAxis axis1,
                IInputAxis axis2
            )
            {
                this.source = source;
                axis = new IInputAxis[] { axis1, axis2 };
                action = Action.Empty;
                value = Vector3.zero;
            }

            public KeyboardAxis(
                InputEvent.Source source,
                IInputAxis axis1,
                IInputAxis axis2,
                IInputAxis axis3
            )
            {
                this.source = source;
                axis = new IInputAxis[] { axis1, axis2, axis3 };
                action = Action.Empty;
                value = Vector3.zero;
            }

            /// <summary>
            /// Chooses the event type by axis count and reads the value stored by the last
            /// UpdateInput, so UpdateInput must run first each frame.
            /// </summary>
            public InputEvent inputEvent
            {
                get
                {
                    if(axis.Length == 1)
                    {
                        return new Axis1InputEvent(source, action, value.x);
                    }
                    if(axis.Length == 2)
                    {
                        return new Axis2InputEvent(source, action, value.x, value.y);
                    }
                    if(axis.Length == 3)
                    {
                        return new Axis3InputEvent(source, action, value.x, value.y, value.z);
                    }
                    return null;
                }
            }

            /// <summary>
            /// Reads each axis again and stores the result for inputEvent; components beyond the
            /// axis count stay 0.
            /// </summary>
            public Vector3 UpdateInput()
            {
                if(axis.Length == 1)
                {
                    value = new Vector3(axis[0].Value, 0, 0);
                }
                else if(axis.Length == 2)
                {
                    value = new Vector3(axis[0].Value, axis[1].Value, 0);
                }
                else if(axis.Length == 3)
                {
                    value = new Vector3(axis[0].Value, axis[1].Value, axis[2].Value);
                }
                return value;
            }
        }
    }
}
