/*
 * Component holding a content's name, an index that defaults to -1, and optional camera data.
 */
namespace Wild
{
    using UnityEngine;
    
    public class ContentData : MonoBehaviour
    {
        public string contentName;
        
        public int index = -1;

        public Wild.Loading.CameraData cameraData = null;
    }
}
