using UnityEngine;

namespace Wild
{
    /// <summary>
    /// Script that should be added to any collider gameobject to give specific abilities to it.
    /// </summary>
    public class ColliderAbilities : MonoBehaviour
    {
        /// <summary>
        /// Explicit list of component requiring an IAbility inteface.
        /// </summary>
        [Tooltip("Explicit collider Abilities")]
        public Ability[] abilities;
    }
}
