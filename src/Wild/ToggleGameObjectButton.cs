/*
 * Flips a target GameObject's own active flag each time Toggle is called, usually from a button
 * click.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Wild {
    public class ToggleGameObjectButton : WildspaceComponent {
        public GameObject targetGO;

        void Awake() {
            Button button = gameObject.GetComponent<Button>();
            // The listener is added only when the Button has no Inspector-set listeners, so it is
            // not stacked on top of them.
            if (button != null && button.onClick.GetPersistentEventCount() == 0) {
                button.onClick.AddListener(Toggle);
            }
        }

        public virtual void Toggle() {
            targetGO.SetActive(!targetGO.activeSelf);
        }
    }
}
