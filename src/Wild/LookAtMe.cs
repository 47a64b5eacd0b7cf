/*
 * Turns the object toward whichever camera is about to render it, just before it is rendered.
 */
namespace Wild
{
    using UnityEngine;
    using Wild.Unity;

    public class LookAtMe : WildspaceComponent {
        public bool flipZ = true;

        public void OnWillRenderObject()
        {
            var cameraPos = RenderPipelineCamera.current.transform.position;
            if (flipZ) {
                // LookRotation of the camera-to-object vector points the forward axis away from
                // the camera, the reverse of what LookAt does.
                transform.rotation = Quaternion.LookRotation(transform.position - cameraPos);
            } else {
                transform.LookAt(cameraPos);
            }
        }
    }

}
