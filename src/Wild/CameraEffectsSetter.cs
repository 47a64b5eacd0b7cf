/*
 * Switches post-process volumes on teleport messages. The workshop volume is always kept on, and
 * the immersive volume is on only outside the workshop; the size argument is ignored.
 */
namespace Wild
{
    using UnityEngine;
    using UnityEngine.Rendering.PostProcessing;
    
    public class CameraEffectsSetter : WildspaceComponent
    {
        public PostProcessVolume workshopPP;
        public PostProcessVolume immersivePP;

        private Transform currentViewT;
        
        private void Awake()
        {
            // Applies the workshop state in Awake, before the message handler is registered in
            // Start.
            OnTeleport(false, 1.0f); // default values for workshop
        }

        private void Start()
        {
            port.msg.Add<bool, float>("ws_ptel_", OnTeleport);
        }

        private void OnDestroy()
        {
            port.msg.Remove<bool, float>("ws_ptel_", OnTeleport);
        }

        private void OnTeleport(bool inWorkshop, float size)
        {
            if (workshopPP) {
                workshopPP.gameObject.SetActive(true);
            }

            if (immersivePP) {
                immersivePP.gameObject.SetActive(!inWorkshop);
            }
        }
    }
}
