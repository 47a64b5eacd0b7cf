/*
 * Every frame, including in edit mode, resizes this RectTransform to the screen's safe area, or to
 * the safeArea field when forceSafeArea is set.
 */
using UnityEngine;

namespace Wild {
    [ExecuteAlways]
    public class SafeArea : MonoBehaviour {
        public bool forceSafeArea;
        public Rect safeArea;
        Rect currentSafeArea;

        void Start() {
            ResizeToSafeArea();
        }
        void Update() { 
            ResizeToSafeArea();
        }

        void ResizeToSafeArea() {
            Rect theSafe = (forceSafeArea) ? safeArea : Screen.safeArea;
            if (theSafe != currentSafeArea) {
                RectTransform transform = (RectTransform)base.transform;
                // With a 1000×2000 screen and a safe rect of (0, 100, 1000, 1800), sizeDelta
                // becomes (0, -200). The anchored position is then (0, 100) plus (0, -100), which
                // is (0, 0).
                transform.sizeDelta = new Vector2(theSafe.width - Screen.width, theSafe.height - Screen.height);
                transform.anchoredPosition = new Vector2(theSafe.x, theSafe.y) + .5f * transform.sizeDelta;
            }
        }
       
    }
}
