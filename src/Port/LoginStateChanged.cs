/*
 * Login state enum plus a callback delegate that receives one of its values.
 */
namespace Port
{
    public delegate void LoginStateChanged(LoginState s);

    public enum LoginState
    {
        LoggedOut,
        LoggingIn,
        LoggingOut,
        LoginFailed,
        LoginSuccess
    }
}
