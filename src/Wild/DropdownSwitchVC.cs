/*
 * Drives a dropdown view from serialized data. The options list is shown or hidden by the active
 * flag, and option views are rebuilt or refreshed. The chosen option's label is copied to the
 * selected label. UpdateData runs UpdateActive and then UpdateOptions, and it refreshes the
 * selection again only when the index changed.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Wild
{
    public class DropdownSwitchVC : SwitchVC
    {
        [Header("References")]
        public Transform optionsHolder;
        public TextMeshPro selectedLabel;

        [Header("Templates")]
        public DropdownOptionVC optionTemplate;

        private DropdownSwitchSerializer data = new DropdownSwitchSerializer();
        private List<DropdownOptionVC> options = new List<DropdownOptionVC>();

        public override void Init(PersonVC person)
        {
            base.Init(person);
            // -1 means nothing selected, so the first real index that arrives always differs and
            // updates the label.
            data.index = -1;

            // Moves the options holder up to this object's parent, keeping its world position, so
            // it is no longer a child of this transform.
            optionsHolder.SetParent(transform.parent, true);
        }

        public override void UpdateData(SwitchSerializer newData)
        {
            base.UpdateData(newData);
            var ser = (DropdownSwitchSerializer)newData;

            UpdateActive(ser.active);
            UpdateOptions(ser.options);

            if(ser.index != data.index)
            {
                data.index = ser.index;
                UpdateSelection(ser.index);
            }
        }

        private void UpdateActive(bool active)
        {
            optionsHolder.gameObject.SetActive(active);
        }

        private void UpdateSelection(int selection)
        {
            // An index out of range, including -1, leaves the current label unchanged.
            if(selection >= 0 && selection < options.Count)
            {
                selectedLabel.text = options[selection].label;
            }
        }

        private void UpdateOptions(List<DropdownOptionSerializer> newOptions)
        {
            // Views are rebuilt only when the count changes; going from 3 options to 3 options
            // reuses the same three views and only refreshes their data.
            if(options.Count != newOptions.Count)
            {
                RemoveOptions();

                options = new List<DropdownOptionVC>();

                var switchable = gameObject.GetComponent<DropdownSwitchable>();
                foreach(var new_opt in newOptions)
                {
                    var opt = Instantiate(optionTemplate, optionsHolder);
                    opt.Init(person);
                    ((VCComponent)opt).UpdateData(new_opt);
                    
                    // Gives each option's switchable this dropdown's id, so its ToggleActive and
                    // SelectOption messages use the same suffix as the dropdown.
                    opt.gameObject.GetComponent<DropdownSwitchable>().id = switchable.id;
                    options.Add(opt);
                }
            }
            else
            {
                for(int i = 0; i < newOptions.Count; i++)
                {
                    ((VCComponent)options[i]).UpdateData(newOptions[i]);
                }
            }

            // Uses the index stored before this update, which keeps the label in step with renamed
            // options; a changed index is applied afterwards by UpdateData.
            UpdateSelection(data.index);
        }

        private void RemoveOptions()
        {
            foreach (var opt in options)
            {
                // Destroys only the game objects; the caller replaces the list itself.
                Destroy(opt.gameObject);
            }
        }
    }
}
