/*
 * Callback signature that delivers one Port.Mqtt StatusMsg.
 */
namespace Port
{
    public delegate void MqttStatus(Port.Mqtt.StatusMsg msg);
}
