/*
 * Each time the renderer is about to be drawn for a camera, turns target to face along that
 * camera's forward direction, so it is aligned per camera.
 */
using UnityEngine;

namespace Wild
{
    public class Billboard : MonoBehaviour
    {
        public Transform target;
        
        void OnWillRenderObject()
        {
            Transform cam = Camera.current.transform;
            
            target.rotation = Quaternion.LookRotation(cam.forward);
        }
    }
}
