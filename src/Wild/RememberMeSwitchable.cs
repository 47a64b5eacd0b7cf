/*
 * Activation sends "ws_rememberme", which LoginVC uses to flip remember-me.
 */
using Port.Msg;

namespace Wild
{
    class RememberMeSwitchable : LoginSwitchable
    {
        protected override void CallToAction()
        {
            port.msg.Send("ws_rememberme");
        }
    }
}
