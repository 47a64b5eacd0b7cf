/*
 * Component with private green-screen and capture flags and two toggle methods taking an enabled
 * value; neither method reads or writes those flags.
 */
using UnityEngine;

namespace Wild
{
    public class DevUI : WildspaceComponent
    {
        bool greenScreenMode = false;
        bool captureMode = false;

        public void ToggleGreenScreenMode(bool enabled)
        {
        }

        public void ToggleCaptureMode(bool enabled)
        {
        }
    }
}
