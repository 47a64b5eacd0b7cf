using System.Text;
using MQTTnet.Protocol;

namespace Port.Mqtt
{
    public class Message
    {
        public string Topic;
        public byte[] Payload;
        /// <summary>
        /// This is the topic information that a response-forked client should subscribe to
        /// for MQTT performance measurements.
        /// </summary>
        public string ResponseTopic;

        /// <summary>
        /// A timestamp of sorts used in MQTT performance measurements.
        /// </summary>
        public byte[] CorrelationData;

        /// <summary>
        /// Encoding.Default depends on the runtime, so non-ASCII payloads can decode differently. A
        /// null Payload throws.
        /// </summary>
        public string PayloadString()
        {
            return Encoding.Default.GetString(Payload);
        }
    }
}
