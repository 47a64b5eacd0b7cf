using UnityEngine;
using static Port.Msg.Router;

namespace Wild
{
    /// <summary>
    /// Just a Switchable that also sends the dropdown toggle message
    /// </summary>
    public class DropdownSwitchable : Switchable
    {
        protected override string facetId
        {
            get { return null; }
        }

        public string id = "";

        protected override void CallToAction()
        {
            base.CallToAction();
            // Runs after the base action. The route is the toggle event plus id, so options
            // sharing the id reach the same dropdown.
            port.msg.Send(Dropdown.Events.ToggleActive + id);
        }
    }
}
