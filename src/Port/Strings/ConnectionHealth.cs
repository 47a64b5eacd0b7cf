/*
 * Connection health labels whose string values equal their member names exactly.
 */
namespace Port.Strings
{
    public static class ConnectionHealth
    {
        public const string Connecting = "Connecting";
        public const string Degraded = "Degraded";
        public const string Disabled = "Disabled";
        public const string Disconnecting = "Disconnecting";
        public const string Error = "Error";
        public const string Ok = "Ok";
    }
}
