/*
 * A toggle button that destroys its own GameObject as soon as Start runs.
 */
using UnityEngine;

namespace Wild {
    public class DebugScreenButton : ToggleGameObjectButton {
        void Start() { Destroy(gameObject); }
    }
}
