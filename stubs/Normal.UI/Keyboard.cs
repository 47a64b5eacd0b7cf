// Stand-in for Normal's VR keyboard (Normal.UI): the keyboard with its layout and key-press event, its
// keys (label, colour, enabled) and the mallets that strike them. Mallets hit keys through physics,
// which is not simulated here, so no key press arrives by itself.
using UnityEngine;

namespace Normal.UI
{
    public class Keyboard : MonoBehaviour
    {
        public enum Layout { Letters = 0, Numbers = 1 }
        public delegate void KeyPressedDelegate(Keyboard keyboard, string keyPress);
        public event KeyPressedDelegate keyPressed;
        public Layout layout { get; set; }
    }

    public class KeyboardKey : MonoBehaviour
    {
        public string text { get; private set; } = "";
        public Color color { get; private set; } = Color.white;
        public bool keyEnabled { get; private set; } = true;
        public void SetText(string value) => text = value ?? "";
        public void SetColor(Color value) => color = value;
        public void SetEnabled(bool value) => keyEnabled = value;
    }

    public class KeyboardMallet : MonoBehaviour
    {
        public Keyboard keyboard;
    }
}
