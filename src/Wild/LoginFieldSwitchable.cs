/*
 * Runs one login text field: a TextMeshPro placeholder shown while the field is untouched, and a
 * TMP input field that LoginVC fills one key at a time through Append, Backspace and ClearInput.
 * LoginVC reads inputText when it logs in. The isModified flag links the two parts: the first
 * non-empty append hides the placeholder, and only a reset brings it back together with an empty
 * input. Activating the switch sends its switch id on "ws_loginkey" so the controller can focus
 * this field.
 */
using UnityEngine;
using UnityEngine.Serialization;
using TMPro;

namespace Wild
{
    class LoginFieldSwitchable : LoginSwitchable
    {
        /// <summary>
        /// FormerlySerializedAs lets Unity load a reference saved under either listed name into
        /// this one field.
        /// </summary>
        [SerializeField, FormerlySerializedAs("usernameText"), FormerlySerializedAs("passwordText")]
        TextMeshPro defaultTextComponent;
        [SerializeField]
        TMP_InputField inputField;

        string _defaultText;

        /// <summary>
        /// Set by the first non-empty Append and cleared only by DoReset. Backspace and ClearInput
        /// leave it set, so a field emptied that way keeps its placeholder hidden until a reset.
        /// </summary>
        bool isModified;

        public bool isInputClear => string.IsNullOrEmpty(inputField.text);

        public bool isReset => !isModified;

        public string inputText => inputField.text;

        /// <summary>
        /// While the field is untouched the new text shows at once; otherwise it is only stored and
        /// appears on the next reset.
        /// </summary>
        public string defaultText
        {
            set
            {
                _defaultText = value;
                if (!isModified)
                {
                    defaultTextComponent.text = _defaultText;
                }
            }
        }

        public override void Init(LoginVC.Switch switchId)
        {
            base.Init(switchId);
            DoReset();
        }

        void DoReset()
        {
            defaultTextComponent.text = _defaultText;
            inputField.text = string.Empty;
            isModified = false;
        }

        /// <summary>
        /// Does nothing on an untouched field. On a modified one it restores the placeholder and
        /// also throws away the typed input.
        /// </summary>
        public void ResetText()
        {
            if (isModified)
            {
                DoReset();
            }
        }

        public void ClearInput()
        {
            inputField.text = string.Empty;
        }

        public void Append(string v)
        {
            if (!isModified && !string.IsNullOrEmpty(v))
            {
                isModified = true;
                defaultTextComponent.text = string.Empty;
            }
            inputField.text += v;
        }

        /// <summary>
        /// Removes the last UTF-16 char; an empty field is left as it is.
        /// </summary>
        public void Backspace()
        {
            var inputText = inputField.text;
            if (string.IsNullOrEmpty(inputText))
            {
                return;
            }
            inputField.text = inputText.Substring(0, inputText.Length - 1);
        }

        public void Select()
        {
            inputField.Select();
        }

        protected override void CallToAction()
        {
            port.msg.Send("ws_loginkey", switchId);
        }
    }
}
