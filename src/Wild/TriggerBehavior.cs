using UnityEngine;

namespace Wild
{
    /**Used to control object behavior related to trigger colliders
     *for cleanliness: can be replaced with some additional structures at will
     */
    public class TriggerBehavior : MonoBehaviour
    {
        /// <summary>
        /// Public so it can be set per object in the Unity inspector.
        /// </summary>
        public bool ignoreTrigger = false;

    }
}
