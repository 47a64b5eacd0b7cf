/*
 * Forwards a float view's value to a serialized FloatEvent, once when a view is assigned and again
 * on each change.
 */
using Jalvofen;
using UnityEngine;

namespace Wild
{
    internal class FloatEventVC : WidgetVC
    {
        [SerializeField]
        FloatEvent ViewOnValue;
        
        IFloatView view;
        public IFloatView View {
            set {
                if (view != null) {
                    view.OnChanged -= _ViewOnValue;
                }
                view = value;
                if (value != null) {
                    view.OnChanged += _ViewOnValue;
                    // Replays the current value at once, so listeners start in sync.
                    _ViewOnValue(view.Value);
                }
            }
        }

        public virtual void _ViewOnValue(float val) {
           ViewOnValue.Invoke(val);
        }
    }
}
