/*
 * Login switch view bound to a serialized field switchable, which it returns as its login
 * switchable and gives default text before running the base Init.
 */
using UnityEngine;

namespace Wild
{
    internal class LoginFieldSwitchVC : LoginSwitchVC
    {
        public LoginFieldSwitchable field { get { return fieldSwitchable; } }
        [SerializeField, Tooltip("Corresponding LoginFieldSwitchable")] LoginFieldSwitchable fieldSwitchable = null;

        protected override LoginSwitchable loginSwitchable { get { return fieldSwitchable; } }

        public void Init(PersonVC person, string defaultText)
        {
            // Set before Init so the text is already in place while initialisation runs.
            fieldSwitchable.defaultText = defaultText;
            Init(person);
        }
    }
}
