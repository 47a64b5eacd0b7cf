// Stand-in for the Advanced Color Picker asset: the popup window (opened from a template under a holder,
// next to an anchor), its titled colour-picker variant, and the picker with its current colour and
// change event. Drawing the colour wheel is rendering; the picked colour is what callers read.
using System;
using UnityEngine;
using UnityEngine.Events;

namespace AdvancedColorPicker
{
    public class PopupWindow : MonoBehaviour
    {
        public static PopupWindow Open(RectTransform holder, RectTransform anchor, PopupWindow template)
        {
            var window = Instantiate(template, holder, false);
            if (anchor) window.transform.position = anchor.position;
            window.gameObject.SetActive(true);
            return window;
        }
    }

    public class ColorPickerWindow : PopupWindow
    {
        public string title { get; private set; }
        public void SetTitle(string text) => title = text;
    }

    [Serializable]
    public class ColorChangedEvent : UnityEvent<Color> { }

    public class ColorPicker : MonoBehaviour
    {
        Color current = Color.white;
        public ColorChangedEvent OnColorChanged = new ColorChangedEvent();
        public ColorPickerWindow Window { get; set; }
        public Color LastSelectedColor { get; set; } = Color.white;

        public Color CurrentColor
        {
            get => current;
            set
            {
                if (current == value) return;
                current = value;
                OnColorChanged?.Invoke(value);
            }
        }
    }
}
