/*
 * Base for UI screens that slide and fade in and out horizontally and show one error or success
 * line. Init caches the RectTransform and CanvasGroup and must run before Show or Hide. Show and
 * Hide both drive setProgress, either through a tween keyed on the object's name or directly. Hide
 * moves the panel left to -500 while fading out, then parks it at +500 and deactivates it, so the
 * next Show slides it in from the right to 0 while fading in.
 */
using DigitalRuby.Tween;
using UnityEngine;
using UnityEngine.UI;

namespace Wild
{
    [DisallowMultipleComponent, RequireComponent(typeof(CanvasGroup))]
    public class BaseScreen : WildUIBehaviour
    {
        private const float TRANSITION_DUR = 0.5f;
        private const float TRANSITION_OFFSET = 500f;

        private RectTransform rectTrans;
        private CanvasGroup cGroup;
        public delegate void Advance(int type = 0);
        public Advance OnAdvance;
        private string transitionName;

        /// <summary>
        /// True only while an animated Hide is running; cleared when the hide completes and by
        /// Show.
        /// </summary>
        protected bool exiting;

        public Text errorTxt;
        protected bool hasError;

        protected ScreenUI ui;
        public virtual void Init(ScreenUI ui)
        {
            this.ui = ui;
            // Error state
            ShowError("");
            exiting = false;
            transitionName = "t-" + gameObject.name;
            rectTrans = gameObject.GetComponent<RectTransform>();
            cGroup = gameObject.GetComponent<CanvasGroup>();
        }

        public virtual void Show(bool animate)
        {
            ShowError("");
            exiting = false;
            var x = rectTrans.anchoredPosition.x;
            // An x of exactly 0 means the panel is already in place, so no tween runs and alpha
            // and active state are left as they are.
            if (x == 0)
            {
                return;
            }
            if (animate)
            {
                gameObject.Tween(transitionName, x,
                    0, TRANSITION_DUR, DigitalRuby.Tween.TweenScaleFunctions.CubicEaseOut,
                    t => { 
                        // Alpha follows linear progress while x follows the eased value, going
                        // from +500 to 0 over 0.5 s.
                        setProgress(t.CurrentProgress, t.CurrentValue); 
                    }, t => { setProgress(1, 0); } );
            }
            else
            {
                setProgress(1, 0);
            }
        }

        protected virtual void setProgress(float alpha, float position)
        {
            // Get the x offset to a place we can animate to.
            Vector2 panel = rectTrans.anchoredPosition;
            panel.x = position;
            rectTrans.anchoredPosition = panel;
            cGroup.alpha = alpha;
            // A fully transparent screen is deactivated and any non-zero alpha reactivates it, so
            // the fade also decides whether the screen object is active.
            gameObject.SetActive(alpha != 0);
        }

        public virtual void Hide(bool animate = true)
        {
            
            if (animate)
            {
                exiting = true;

                gameObject.Tween(transitionName, rectTrans.anchoredPosition.x,
                    -TRANSITION_OFFSET, TRANSITION_DUR, DigitalRuby.Tween.TweenScaleFunctions.CubicEaseOut,
                    t => { setProgress(1 - t.CurrentProgress, t.CurrentValue); }, t => {
                        // The hide ends at +500, not at the -500 it animated to, so the next Show
                        // enters from the opposite side.
                        setProgress(0, TRANSITION_OFFSET);
                        exiting = false;
                        } );
            }
            else
            {
                setProgress(0, TRANSITION_OFFSET);
                exiting = false;
            }
        }

        protected void SetFocus(InputField field) {
            // Activates the screen first, then clears the selection so that reselecting the same
            // field still triggers a fresh selection.
            gameObject.SetActive(true);
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(field.gameObject);
        }
        public void ShowError(string message)
        {
            if (errorTxt == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(message))
            {
                errorTxt.text = "";
                hasError = false;
            }
            else
            {
                hasError = true;
                errorTxt.text = "* " + message + " *";
                Debug.Log("Screen Error: " + message);
            }
            // Red is applied even when clearing, which resets the colour after a ShowSuccess.
            errorTxt.color = WildColor.RED;
        }

        public void ShowSuccess(string message)
        {
            hasError = false;
            if (errorTxt == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(message))
            {
                errorTxt.text = "";
            }
            else
            {
                errorTxt.text = "* " + message + " *";
            }
            errorTxt.color = WildColor.GREEN;
        }
    }
}
