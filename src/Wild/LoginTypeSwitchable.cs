/*
 * Activation sends "ws_slt", which LoginVC handles by switching between PIN and text login.
 */
using Port.Msg;

namespace Wild
{
    class LoginTypeSwitchable : LoginSwitchable
    {

        protected override void CallToAction()
        {
            port.msg.Send("ws_slt");
        }
    }
}
