/*
 * One accordion section: a header with text and an expand button, and a body that holds the rows.
 * InspectPanelVC calls Init, then SetHeaderText, ToggleAccordion and the two highlight toggles.
 * ToggleAccordion shows or hides the body and keeps the button in step. The header color follows
 * either its own highlight flag or the button's open state.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Wild
{
    //Object that holds the collection of rows in a group container, visibility of rows is toggled by button
    public class VRUIAccordionGroup : WildspaceComponent
    {
        public GameObject header;
        protected VRUIVisibilityPanel headerAccordionPanel;
        [SerializeField] protected TextMeshProUGUI headerText;
        public Transform body;
        [SerializeField] private VRUIAccordionButton accordionButton;

        [SerializeField] protected Color idleColor = Color.white;
        [SerializeField] protected Color selectedColor = Color.black;

        protected int groupIndex;
        [SerializeField] protected Image headerBackgroundImg;

        public void Init(string personId, int index, int layer)
        {
            //Inits header buttons & panels
            accordionButton.gameObject.SetLayerRecursively(layer);
            // The button starts closed; the later ToggleAccordion call sets its real state.
            accordionButton.Init(personId, index, false);
            headerAccordionPanel = header.GetComponent<VRUIVisibilityPanel>();
            headerAccordionPanel.Init(personId, index);
            groupIndex = index;
        }

        public void SetHeaderText(string text)
        {
            headerText.text = text;
        }

        //Toggles group of rows to appear
        public void ToggleAccordion(bool rowsVisible)
        {
            body.gameObject.SetActive(rowsVisible);
            accordionButton.SetButtonState(rowsVisible);
            // Opening forces the header highlight on; closing does not clear it, and only a later
            // ToggleHeaderHighlight(false) with the button closed does.
            if(rowsVisible)
            {
                ToggleHeaderHighlight(true);
            }
        }

        public void ToggleButtonHighlight(bool buttonHighlight)
        {
            accordionButton.SetHighlightState(buttonHighlight);
        }

        public void ToggleHeaderHighlight(bool headerHighlight)
        {
            // The header keeps selectedColor while the button is open, even when headerHighlight
            // is false.
            headerBackgroundImg.color = (headerHighlight || accordionButton.buttonGroupOpen) ? selectedColor : idleColor;
        }

        public virtual void ShowExpandButton(bool show)
        {
            accordionButton.gameObject.SetActive(show);
        }
    }
}
