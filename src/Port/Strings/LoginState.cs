/*
 * Login state names, each equal to its member name and to a Port.LoginState enum member. As a
 * result, LoginState.LoggingIn.ToString() yields the same text.
 */
namespace Port.Strings
{
    public static class LoginState
    {
        public const string LoggedOut = "LoggedOut";
        public const string LoggingIn = "LoggingIn";
        public const string LoggingOut = "LoggingOut";
        public const string LoginFailed = "LoginFailed";
        public const string LoginSuccess = "LoginSuccess";
    }
}
