/*
 * View for a single dropdown option: it shows the option's text and passes the option index to its
 * switchable, so a press reports that index.
 */
using TMPro;
using UnityEngine;
//using Protoo.Serializer;
using static Port.Msg.Router;

namespace Wild
{
    public class DropdownOptionVC : SwitchVC
    {
        public TextMeshProUGUI labelTxt;

        /// <summary>
        /// Returns the text currently on screen; the dropdown copies it to show the selected
        /// option.
        /// </summary>
        public string label
        {
            get { return labelTxt.text; }
        }

        private DropdownOptionSwitchable switchable;

        public override void Init(PersonVC person)
        {
            base.Init(person);
            switchable = GetComponent<DropdownOptionSwitchable>();
            // Set up as a PUSH switch owned by the given person.
            switchable.Init(person.id, SwitchVC.SwitchType.PUSH);
        }

        public override void UpdateData(Port.ISerializer newData)
        {
            base.UpdateData(newData);
            // Any other serializer type makes this cast throw InvalidCastException.
            DropdownOptionSerializer dropSer = (DropdownOptionSerializer)newData;
            labelTxt.text = dropSer.value;
            switchable.index = dropSer.index;
        }
    }
}
