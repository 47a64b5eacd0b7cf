/*
 * Shows a string view's value in a TextMeshPro label, and sends edits back through a separately
 * assigned string controller.
 */
using TMPro;
using UnityEngine;

namespace Wild
{
    internal class LabelStringVC : WidgetVC
    {
        [SerializeField]
        TextMeshProUGUI label;
        
        IStringView view;
        public IStringController Controller;
        
        public IStringView View {
            set {
                if (view != null) {
                    view.OnChanged -= _ViewOnValue;
                }
                view = value;
                if (value != null) {
                    // Unsubscribing the old view first keeps the label from following two views.
                    view.OnChanged += _ViewOnValue;
                    _ViewOnValue(view.Value);
                }
            }
        }

        public virtual void _ViewOnValue(string val) {
            label.text = val;
        }

        public void ControllerSetValue(string val) {
            // Controller must be set before this runs; it is not null-checked.
            Controller.Value = val;
        }
    }
}
