/*
 * Defines the requests passed into the MQTT Client: a base In carrying a topic and an action code,
 * plus one subclass per action with that action's data. Each subclass's static From sets Action,
 * and ConnectIn.From also splits the broker address into host and port. FnIn carries a callback
 * that receives the MQTTnet client, letting other code run work against it.
 */
using System;
using Port.Mqtt;
using Port.Platform;
using MQTTnet.Client;

namespace Port.MqttPrivate
{
    internal class In
    {
        public enum Action_t
        {
            Connect,
            Disconnect,
            Publish,
            Subscribe,
            Unsubscribe,
            Fn
        }

        public string Topic;
        /// <summary>
        /// Defaults to Publish, so an In built without a From call counts as a publish.
        /// </summary>
        public Action_t Action = Action_t.Publish;
    }

    
    internal class ConnectIn : In
    {
        public string Deviceid;
        public string Username;
        public string Password;
        public string TcpUrl;
        public string WssUrl;
        public int Port;

        /// <summary>
        /// Throws when neither a TCP nor a WSS URL is present. The TCP URL is then split by
        /// MqttUtils.HostAndPort, and only the host is kept in TcpUrl while the port moves to Port:
        /// 'broker:8883' gives 'broker' and 8883, and a bare 'broker' gets 1883.
        /// </summary>
        public static ConnectIn From(Connection conn)
        {
            var cnct = new ConnectIn {Action = Action_t.Connect};
            cnct.Deviceid = conn.deviceid;
            cnct.Username = conn.mqtt.username;
            cnct.Password = conn.mqtt.password;
            cnct.TcpUrl = conn.GetMqttTcp();
            cnct.WssUrl = conn.mqtt.wss;
            if (string.IsNullOrEmpty(cnct.TcpUrl) && string.IsNullOrEmpty(cnct.WssUrl))
                throw new Exception("No MQTT URL");
            string host;
            int port;
            MqttUtils.HostAndPort(cnct.TcpUrl, out host, out port);
            cnct.TcpUrl = host;
            cnct.Port = port;
            return cnct;
        }
    }


    internal class FnIn : In
    {
        /// <summary>
        /// Called with the MQTTnet client in Args; Disconnector uses it to call DisconnectAsync.
        /// </summary>
        public Action<Args> Fn;

        public static FnIn From(Action<Args> fn)
        {
            return new FnIn
            {
                Action = Action_t.Fn,
                Fn = fn
            };
        }

        public struct Args
        {
            public MQTTnet.Client.IMqttClient Client;
        }
    }


    internal class PublishIn : In
    {
        public byte QosLevel;
        public byte[] Payload;
        public bool Retained;
        public bool ExactTopic;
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
        /// Only the Retain bit of flags is kept. ExactTopic, ResponseTopic and CorrelationData stay
        /// at their defaults for the caller to set, as Bridge.Publish does for the last two.
        /// </summary>
        public static PublishIn From(Qos qos, string topic, byte[] payload, PublishFlags flags)
        {
            return new PublishIn
            {
                Action = Action_t.Publish,
                Topic = topic,
                Payload = payload,
                QosLevel = (byte) qos,
                Retained = (flags & PublishFlags.Retain) != 0
            };
        }
    }


    internal class SubscribeIn : In
    {
        public string[] Topics;
        /// <summary>
        /// Optional per-topic QoS values; null when From is given none.
        /// </summary>
        public byte[] QosLevels;

        public static SubscribeIn From(string[] topics, byte[] qosLevels = null)
        {
            return new SubscribeIn
            {
                Action = Action_t.Subscribe,
                Topics = topics,
                QosLevels = qosLevels
            };
        }
    }

    
    internal class UnsubscribeIn : In
    {
        public string[] Topics;

        public static UnsubscribeIn From(string[] topics)
        {
            return new UnsubscribeIn
            {
                Action = Action_t.Unsubscribe,
                Topics = topics
            };
        }
    }
}
