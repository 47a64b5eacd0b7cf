/*
 * Initialises the base switch view, then the tooltip video button so its message channel is ready.
 */
using UnityEngine;

namespace Wild
{
    public class TooltipVideoSwitchVC : SwitchVC
    {
        public TooltipVideoSwitchable tooltipVideoButton;

        public override void Init(PersonVC person)
        {
            base.Init(person);
            tooltipVideoButton.Init();
        }
    }
}
