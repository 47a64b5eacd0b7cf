/*
 * Drives a bar meter by scaling a RectTransform on X to a float view's value, on assignment and on
 * each change.
 */
using UnityEngine;

namespace Wild
{
    internal class MeterVC : WidgetVC
    {
        [SerializeField]
        RectTransform meterRect;
        
        IFloatView view;
        public IFloatView View {
            set {
                if (view != null) {
                    view.OnChanged -= _ViewOnValue;
                }
                view = value;
                if (value != null) {
                    view.OnChanged += _ViewOnValue;
                    _ViewOnValue(view.Value);
                }
            }
        }

        public virtual void _ViewOnValue(float meterValue) {
            if (meterRect != null) {
                // The value becomes the X scale directly, so 0.5 draws half the authored width; Y
                // and Z stay at 1.
                meterRect.localScale = new Vector3(meterValue, 1f, 1f);
            }
        }
    }
}
