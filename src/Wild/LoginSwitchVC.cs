/*
 * Base for login switch views: it builds the facet id from the person id and the serialized state,
 * and on Init passes that state to the subclass's switchable. Pointer-ray input is set up only for
 * the person's own view, not for clones.
 */
using UnityEngine;

namespace Wild
{
    abstract class LoginSwitchVC : SwitchVC
    {
        [SerializeField]
        protected LoginVC.Switch state = LoginVC.Switch.NONE;

        protected override string switchFacetId
        {
            get
            {
                return LoginVC.SwitchKey(person.id, state);
            }
        }

        protected abstract LoginSwitchable loginSwitchable
        {
            get;
        }

        public override void Init(PersonVC person)
        {
            base.Init(person);
            var loginable = loginSwitchable;
            loginable.Init(state);
            if (person.isSelf && !person.isClone)
            {
                loginable.DefaultPointerRaySetup();
            }
        }
    }
}
