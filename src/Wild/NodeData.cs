/*
 * Layer member whose visibility is the GameObject's own active flag and whose layer is given by
 * layerIndex.
 */
namespace Wild
{
    using UnityEngine;
    
    public class NodeData : MonoBehaviour, ILayerMember
    {
        public int layerIndex;
        public bool visible
        {
            get { return gameObject.activeSelf; }
            set { gameObject.SetActive(value); }
        }
    }

}
