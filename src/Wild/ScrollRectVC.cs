/*
 * Links a panel scroll view to a serialized int value. Bind resets the value to 0 and then mirrors
 * each vertical scroll position into it. _ViewOnValue moves the content to a given position.
 * UnBind removes the scroll handler. Each Bind adds the handler again, so calls must pair with
 * UnBind.
 */
using System;
using UnityEngine;

namespace Wild
{
    internal class ScrollRectVC : WidgetVC
    {
        [SerializeField]
        UIPanelScrollRectView uiPanelScrollRectView;
        [SerializeField]
        UIViewSerializableIntEvent scrollSerializableInt;

        IUIntView view;
        IUIntController Controller;

        public void Bind(bool isSelf)
        {
            scrollSerializableInt.ControllerSetValue(0);
            uiPanelScrollRectView.OnScroll += OnScroll;

            if (isSelf)
            {
                // Only when isSelf is true does the scroll view itself get bound.
                uiPanelScrollRectView.Bind();
            }
        }

        public void UnBind()
        {
            uiPanelScrollRectView.OnScroll -= OnScroll;
        }

        private void OnScroll(Vector2 obj)
        {
            // The y value is truncated toward zero: 12.7 becomes 12 and -3.9 becomes -3.
            scrollSerializableInt.ControllerSetValue((int)obj.y);
        }

        public virtual void _ViewOnValue(int val)
        {
            uiPanelScrollRectView.ContentLocalPosV = val;
        }

        /// <summary>
        /// Manual mode: this throws when a view is set, matching RadioGroupVC.ViewSetValue.
        /// </summary>
        public void ViewSetValue(int val)
        {
            if (view != null)
            {
                throw new InvalidOperationException("ScrollRectVC VC issue!");
            }
            _ViewOnValue(val);
        }
    }
}
