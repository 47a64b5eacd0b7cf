/*
 * Outcomes of a login request, with Ok first so that it is the zero default.
 */
namespace Port
{
    public enum RequestLoginResponse
    {
        Ok,
        SameCredentials,        
        LoggingIn,
        LoggedIn
    }
}
