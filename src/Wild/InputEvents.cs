/*
 * Defines the input event model. An abstract event carries a kind, a source device and a press
 * phase, and subclasses add a key code or an axis value. InputKey is a table of 64-bit lookup keys
 * built from kind and source. Any event can compute its key with GetKey and be matched against an
 * InputKey entry, so events of one kind from one source share a key whatever their extra payload.
 * InputArgs pairs an event with the cursor it concerns.
 */
using UnityEngine;

namespace Wild
{
    public struct InputArgs
    {
        public InputEvent e;
        public CursorController cursor;

        public InputArgs(InputEvent e, CursorController cursor)
        {
            this.e = e;
            this.cursor = cursor;
        }
    }

    public abstract class InputEvent
    {
        // InputEvent class
        public enum Type { Key, Axis1, Axis2, Axis3, Collision, Touch, RayHit }

        // InputEvent class
        public enum Source { Menu, Trackpad, Trigger, TriggerTouch, Grip, Object, KeyboardMovement, Joystick1, Joystick2, Dpad, KeyboardKey, UnityKey, MouseMovement, JoystickMovement, Mouse0, Mouse1, Touchscreen }

        // InputEvent class
        public enum Action
        {
            /// <summary>
            /// RayHitInputEvent in this document moves through these phases in the order Down,
            /// HeldDown, Up, then Empty.
            /// </summary>
            Down,
            Up,
            HeldDown,
            Empty
        }

        public readonly Type type;
        public readonly Source source;
        /// <summary>
        /// Unlike type and source, action stays writable after construction, so one event object
        /// can carry a changing phase across frames.
        /// </summary>
        public Action action = Action.Empty;

        public InputEvent(Type w, Source s, Action a)
        {
            type = w;
            action = a;
            source = s;
        }

        public long GetKey()
        {
            return GetKey(type, source);
        }

        /// <summary>
        /// Packs the kind into the upper 32 bits and the source into the lower 32, so each kind and
        /// source pair gets a distinct key. The source goes through uint, so it is zero-extended
        /// into the long. Example: Axis2 is 2 and Trackpad is 1, giving (2 &lt;&lt; 32) | 1 =
        /// 8589934593.
        /// </summary>
        public static long GetKey(Type t, Source s)
        {
            return ((long)((int)t)) << 32 | ((uint)s);
        }
    }

    public class KeyInputEvent : InputEvent
    {
        public KeyInputEvent(Source s, Action a) : base(Type.Key, s, a) { }
        public override string ToString()
        {
            return string.Format("K-{0}-{1}", source, action);
        }
    }

    public class KeyboardInputEvent : InputEvent
    {
        /// <summary>
        /// The key code is not part of GetKey, so every keyboard key event shares the KEYBOARD key,
        /// and keys are told apart only by this field.
        /// </summary>
        public KeyCode keycode;

        public KeyboardInputEvent(Source s, Action a, KeyCode keycode) : base(Type.Key, s, a)
        {
            this.keycode = keycode;
        }

        public override string ToString()
        {
            return $"KB-{source}-{action}-{keycode}";
        }
    }

    public class UnityInputEvent : InputEvent
    {
        public KeyboardInputController.UnityKeyType keyType;

        public UnityInputEvent(Source s, Action a, KeyboardInputController.UnityKeyType keyType) : base(Type.Key, s, a)
        {
            this.keyType = keyType;
        }

        public override string ToString()
        {
            return $"U-{source}-{action}-{keyType}";
        }
    }

    public class Axis1InputEvent : InputEvent
    {
        public float value;

        public Axis1InputEvent(Source s, Action a, float v) : base(Type.Axis1, s, a)
        {
            value = v;
        }

        public override string ToString()
        {
            // N4 prints four decimal places, so 0.5 shows as 0.5000; the other axis events use the
            // same format.
            return string.Format("A1-{0}-{1}-{2}", source, action, value.ToString("N4"));
        }
    }

    public class Axis2InputEvent : InputEvent
    {
        public Vector2 value = Vector2.zero;

        public Axis2InputEvent(Source s, Action a, float _x, float _y) : base(Type.Axis2, s, a)
        {
            value = new Vector2(_x, _y);
        }

        public override string ToString()
        {
            return string.Format("A2-{0}-{1}-{2}", source, action, value.ToString("N4"));
        }
    }

    public class Axis3InputEvent : InputEvent
    {
        public Vector3 value = Vector3.zero;

        public Axis3InputEvent(Source s, Action a, float _x, float _y, float _z) : base(Type.Axis3, s, a)
        {
            value = new Vector3(_x, _y, _z);
        }

        public override string ToString()
        {
            return string.Format("A3-{0}-{1}-{2}", source, action, value.ToString("N4"));
        }
    }

    public class CollisionInputEvent : InputEvent
    {
        public readonly IAbility ability;
        /// <summary>
        /// Nullable, and the constructor accepts a collision without hit details.
        /// </summary>
        public readonly RaycastHit? hitInfo;
        Triggerable cursorable;

        public CollisionInputEvent(IAbility ability, Triggerable cursorable, Action act, RaycastHit? hitInfo) : base(Type.Collision, Source.Object, act)
        {
            this.ability = ability;
            this.cursorable = cursorable;
            this.hitInfo = hitInfo;
        }

        public override string ToString()
        {
            // Only the phase is printed; the ability and the hit are left out.
            return string.Format("C-" + action);
        }
    }

    /// <summary>
    /// Precomputed lookup keys, each equal to InputEvent.GetKey for its kind and source.
    /// </summary>
    static public class InputKey
    {
        /// <summary>
        /// The const entries repeat GetKey's formula inline because a method call cannot give a
        /// compile-time constant. Being const, they can be used where C# requires one, such as
        /// switch case labels. Here Axis1 is 1 and Trigger is 2, so the value is 4294967298.
        /// </summary>
        public const long TRIGGER_AXIS = (long)InputEvent.Type.Axis1 << 32 | (uint)InputEvent.Source.Trigger;
        public readonly static long TRACKPAD_AXIS = InputEvent.GetKey(InputEvent.Type.Axis2, InputEvent.Source.Trackpad);
        public readonly static long JOYSTICK1_AXIS2 = InputEvent.GetKey(InputEvent.Type.Axis2, InputEvent.Source.Joystick1);
        public readonly static long JOYSTICK2_AXIS2 = InputEvent.GetKey(InputEvent.Type.Axis2, InputEvent.Source.Joystick2);
        public readonly static long JOYSTICK1_AXIS3 = InputEvent.GetKey(InputEvent.Type.Axis3, InputEvent.Source.JoystickMovement);
        public readonly static long DPAD_AXIS2 = InputEvent.GetKey(InputEvent.Type.Axis2, InputEvent.Source.Dpad);
        public const long GRIP_AXIS = (long)InputEvent.Type.Axis1 << 32 | (uint)InputEvent.Source.Grip;
        /// <summary>
        /// KEYBOARD_AXIS2 and KEYBOARD_AXIS3 share the KeyboardMovement source but differ in kind,
        /// so their keys differ only in the upper half.
        /// </summary>
        public readonly static long KEYBOARD_AXIS2 = InputEvent.GetKey(InputEvent.Type.Axis2, InputEvent.Source.KeyboardMovement);
        public readonly static long KEYBOARD_AXIS3 = InputEvent.GetKey(InputEvent.Type.Axis3, InputEvent.Source.KeyboardMovement);
        public readonly static long MOUSE_AXIS = InputEvent.GetKey(InputEvent.Type.Axis2, InputEvent.Source.MouseMovement);
        public readonly static long TRACKPAD = InputEvent.GetKey(InputEvent.Type.Key, InputEvent.Source.Trackpad);
        public readonly static long TRIGGER = InputEvent.GetKey(InputEvent.Type.Key, InputEvent.Source.Trigger);
        public readonly static long TRIGGER_TOUCH = InputEvent.GetKey(InputEvent.Type.Key, InputEvent.Source.TriggerTouch);
        public readonly static long GRIP = InputEvent.GetKey(InputEvent.Type.Key, InputEvent.Source.Grip);
        public readonly static long MENU = InputEvent.GetKey(InputEvent.Type.Key, InputEvent.Source.Menu);
        public readonly static long KEYBOARD = InputEvent.GetKey(InputEvent.Type.Key, InputEvent.Source.KeyboardKey);
        public readonly static long UNITY = InputEvent.GetKey(InputEvent.Type.Key, InputEvent.Source.UnityKey);
        public readonly static long MOUSE_0 = InputEvent.GetKey(InputEvent.Type.Key, InputEvent.Source.Mouse0);
        public readonly static long MOUSE_1 = InputEvent.GetKey(InputEvent.Type.Key, InputEvent.Source.Mouse1);
        /// <summary>
        /// Collision and RayHit both use the Object source, and only the kind half tells them
        /// apart.
        /// </summary>
        public const long COLLISION = (long)InputEvent.Type.Collision << 32 | (uint)InputEvent.Source.Object;
        public const long RAYHIT = (long)InputEvent.Type.RayHit << 32 | (uint)InputEvent.Source.Object;
    }
}
