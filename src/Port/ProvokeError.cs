/*
 * Selector for provoked errors, with None as the zero default followed by two Mqtt_ members.
 */
namespace Port
{
    public enum ProvokeError
    {
        None,
        Mqtt_NoConnectMsg,
        
        Mqtt_NoConnectedMsg
    }
}
