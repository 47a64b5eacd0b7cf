/*
 * Groups a layout's buttons so they can be shown, hidden, or have their tooltips toggled together.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace Wild.VRUI
{
    public class ToolUIButtonVCSet : MonoBehaviour
    {
        [SerializeField]
        private ToolUIButtonVC[] buttons;
        public ToolUIButtonVC[] Buttons => buttons;

        public bool Visible
        {
            set
            {
                // Buttons are pushed only when the set's own active state changes; a set that
                // already matches leaves its buttons untouched.
                if (value != gameObject.activeSelf)
                {
                    gameObject.SetActive(value);
                    for (int i = 0; i < buttons.Length; ++i)
                    {
                        buttons[i].Visible = value;
                    }
                }
            }
        }

        public bool TooltipsVisible
        {
            set
            {
                for (int i = 0; i < buttons.Length; ++i)
                {
                    buttons[i].TooltipVisible = value;
                }
            }
        }

    }
}
