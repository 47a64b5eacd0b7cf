/*
 * Callback signature that delivers one Port.Mqtt Message.
 */
using Port.Mqtt;

namespace Port
{
    public delegate void MqttMessage(Message msg);
}
