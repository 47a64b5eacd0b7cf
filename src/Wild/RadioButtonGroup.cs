using UnityEngine;
using UnityEngine.UI;

namespace Wild {
    /// <summary>
    /// Start and Update are empty. Unity still calls Update every frame while this is enabled.
    /// </summary>
    public class RadioButtonGroup : MonoBehaviour {

        private ToggleGroup toggleGroup;

        // Use this for initialization
        void Start() {

        }

        // Update is called once per frame
        void Update() {

        }
    }
}
