/*
 * Holds a tool UI's trackpad state and its current mode and submode. Input events rebuild trackPad
 * from the latest axis value, and SelectMode writes mode changes into a serializer that is exposed
 * for networking.
 */
using UnityEngine;

namespace Wild
{
    public class ToolUIController : ControllerComponent
    {
        public Port.ISerializer serializer
        {
            get
            {
                return this.data;
            }
        }
        public VR.TrackPadState trackPad
        {
            get;
            private set;
        }
        private void Awake()
        {
            trackPad = new VR.TrackPadState(new Vector2(0, 0), VR.TrackpadMode.Trackpad, 1, this.offsetTrackPadBy45);
        }
        public void OnInputEvent(InputArgs args)
        {
            if (args.e.GetKey() == InputKey.TRACKPAD_AXIS)
            {
                // The last argument, which Awake fills from offsetTrackPadBy45, is forced to true
                // in joystick mode or when the mode has four buttons. modeButtonCount is the value
                // SelectMode last set, and it is zero before the first call.
                Axis2InputEvent a = (Axis2InputEvent)args.e;
                //Use the current mode and submode to determine how to update the trackPad
                trackPad = new VR.TrackPadState(a.value, this.trackpadMode, modeButtonCount, this.trackpadMode == VR.TrackpadMode.Joystick ? true : modeButtonCount == 4);
            }
        }
        public void SelectMode(int newMode, int newSubMode, int buttonCount)
        {
            if(mode != newMode)
            {
                mode = newMode;
                data.mode = mode;
            }

            if(subMode != newSubMode)
            {
                subMode = newSubMode;
                data.submode = newSubMode;
            }

            modeButtonCount = buttonCount;
        }

        public VR.TrackpadMode trackpadMode;
        private readonly ToolUISerializer data = new ToolUISerializer();
        private int modeButtonCount;
        private int mode;
        private int subMode;
        public bool offsetTrackPadBy45;
    }
}
