/*
 * Switchable for camera buttons whose index and button type are set by CameraSwitchVC.Init.
 */
using Port;
using UnityEngine;

namespace Wild
{
    public class CameraSwitchable : SpaceObjectSwitchable
    {
        [Tooltip("User assigned index of the switchable.  Used to map the Camera Switchable to panel when the 'Camera Button Type' is TAB.")]
        public int index;
        public WildCamera.CameraButtonType cameraButtonType;

        public Port.Camera camContent
        {
            get
            {
                // The direct cast throws when the content is not a Port.Camera.
                return (Port.Camera)content;
            }
        }
    }
}
