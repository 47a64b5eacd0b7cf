/*
 * Option button that sends the SelectOption message for its dropdown id, carrying its own option
 * index.
 */
using UnityEngine;
using static Port.Msg.Router;

namespace Wild
{
    public class DropdownOptionSwitchable : DropdownSwitchable
    {
        /// <summary>
        /// Stays -1 until the option view assigns the index from its data.
        /// </summary>
        public int index = -1;

        protected override void CallToAction()
        {
            port.msg.Send(Dropdown.Events.SelectOption + id, index);
        }
    }
}
