/*
 * A MonoBehaviour that only carries one inspector flag, attractNametags, and runs no logic of its
 * own.
 */
using UnityEngine;

namespace Wild
{
    public class CameraBehavior : MonoBehaviour
    {
        [Tooltip("Avatar nametags will be rotated to face this camera.")]
        public bool attractNametags;
    }
}
