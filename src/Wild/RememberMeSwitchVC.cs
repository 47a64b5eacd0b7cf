/*
 * Remember-me switch view that exposes its serialized button as the login switchable.
 */
using UnityEngine;

namespace Wild
{
    class RememberMeSwitchVC : RectSwitchVC
    {
        [SerializeField]
        RememberMeSwitchable rememberMeButton;

        protected override LoginSwitchable loginSwitchable
        {
            get { return rememberMeButton; }
        }
    }
}
