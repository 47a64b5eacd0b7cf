/*
 * Turns a NamedMethod and any number of arguments into one string; params lets callers list the
 * arguments directly.
 */
namespace Wild.Utils
{
    public interface IRemoteCommandSerializer
    {
        string Serialize( NamedMethod method, params object[] args );
    }
}
