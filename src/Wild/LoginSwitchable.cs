/*
 * Switchable that knows which login switch it is. Init must run before facetId is read, because
 * the key, e.g. "p1_login_USERNAME", is built only there from the inherited personId.
 */
using Port.Msg;

namespace Wild
{
    class LoginSwitchable : Switchable
    {
        protected LoginVC.Switch switchId { get; private set; }

        string _facetId;

        protected override string facetId
        {
            get
            {
                return _facetId;
            }
        }

        public virtual void Init(LoginVC.Switch switchId)
        {
            this.switchId = switchId;
            _facetId = LoginVC.SwitchKey(personId, switchId);
        }
    }
}
