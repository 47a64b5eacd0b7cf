/*
 * Transport protocols where Unknown aliases Empty; both are zero, the default value.
 */
namespace Port.Transport
{
    public enum ProtocolType
    {
        Empty, Mqtt, Udp, Ws, Wss, Unknown = Empty
    }
}
