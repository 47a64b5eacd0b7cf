using UnityEngine;

namespace Wild
{
    /// <summary>
    /// A value of a UIView's data (UIViewSerializer.data, at the index its UIViewVC gives it): the view shows the
    /// value the data holds, and ControllerSetValue asks the view's controller to change it.
    /// </summary>
    internal abstract class UIViewSerializable : MonoBehaviour
    {
        UIViewVC view;
        /// <summary>
        /// -1 while unbound.
        /// </summary>
        int index = -1;
        int viewValue;
        /// <summary>
        /// False until the first value, so the first ViewSetValue always reaches _ViewOnValue, even
        /// when the value is 0.
        /// </summary>
        bool hasValue;

        public int ViewValue => viewValue;

        public void Bind(UIViewVC view, int index)
        {
            this.view = view;
            this.index = index;
        }

        public void Unbind()
        {
            view = null;
            index = -1;
            // Cleared so that after a rebind the first value is shown again.
            hasValue = false;
        }

        public void ControllerSetValue(int value)
        {
            // Only sends a request and does nothing while unbound. viewValue changes only when the
            // data comes back through ViewSetValue.
            if (view != null)
            {
                view.ControllerSetValue(index, value);
            }
        }

        public void ViewSetValue(int value)
        {
            // Repeats of the value already shown are dropped.
            if (!hasValue || value != viewValue)
            {
                hasValue = true;
                viewValue = value;
                _ViewOnValue(value);
            }
        }

        protected abstract void _ViewOnValue(int value);
    }

    /// <summary>
    /// A serializable int that raises its event with each value shown.
    /// </summary>
    internal class UIViewSerializableIntEvent : UIViewSerializable
    {
        [SerializeField]
        IntEvent ViewOnValue;

        protected override void _ViewOnValue(int value)
        {
            ViewOnValue.Invoke(value);
        }
    }

    /// <summary>
    /// A serializable int that shows the case of its value (tabs, open/closed) and raises its event.
    /// </summary>
    internal class UIViewSerializableSwitch : UIViewSerializableIntEvent
    {
        [SerializeField]
        GameObject[] cases;

        protected override void _ViewOnValue(int value)
        {
            // Only the case at the value's index is active, and an out-of-range value turns them
            // all off. Empty slots are skipped.
            for (int i = 0; i < cases.Length; i++)
            {
                if (cases[i])
                {
                    cases[i].SetActive(i == value);
                }
            }
            base._ViewOnValue(value);
        }
    }

    /// <summary>
    /// A serializable selection (a page, an item) that raises its event with each selection shown.
    /// </summary>
    internal class UISelectionSerializable : UIViewSerializableIntEvent
    {
        public void SetSelection(int selection)
        {
            ControllerSetValue(selection);
        }
    }
}
