/*
 * Public MQTT client surface: callers listen to status and message events, add or remove topic
 * subscriptions, and publish either a Message or a raw topic and payload string.
 */
using Port.Mqtt;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;

namespace Port
{
    /// <summary>
    /// Represents an mqtt client.
    /// </summary>

        public interface IMqttClient
        {
            event MqttStatus OnStatus;
            event MqttMessage OnMessage;

            /// <summary>
            /// Because this takes params, one call may pass several topics, or none at all.
            /// </summary>
            void Subscribe(params string[] topics);
            void Unsubscribe(params string[] topics);
            void Publish(Message msg);
            void PublishString(string topic, string payload);
        }
}
