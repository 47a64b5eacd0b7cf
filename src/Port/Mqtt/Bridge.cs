/*
 * Adapts a Client to the IMqttClient interface. Subscribe, unsubscribe and publish calls are
 * wrapped into the Client's own request types, and the Client's status events are passed on to
 * OnStatus subscribers.
 */
using System.Collections.Generic;

namespace Port.Mqtt
{
    using MqttMessages = List<Message>;

    internal class Bridge : IMqttClient
    {
        private readonly Client Client;

        public event MqttStatus OnStatus;
        public event MqttMessage OnMessage;

        /// <summary>
        /// Hooks the client's status event in the constructor, so status changes are relayed from
        /// construction on.
        /// </summary>
        public Bridge(Client client)
        {
            Client = client;
            client.OnStatus += OnClientStatus;
        }

        public void Subscribe(params string[] topics)
        {
            Client.Subscribe(new Subscriptions(topics));
        }

        public void Unsubscribe(params string[] topics)
        {
            Client.Unsubscribe(new Subscriptions(topics));
        }

        /// <summary>
        /// Every publish goes out at QoS 1 with no flags. The response topic and correlation data
        /// are copied across because PublishIn.From leaves them unset.
        /// </summary>
        public void Publish(Message src)
        {
            var msg = MqttPrivate.PublishIn.From(Qos.Qos1, src.Topic, src.Payload, PublishFlags.None);
            msg.ResponseTopic = src.ResponseTopic;
            msg.CorrelationData = src.CorrelationData;
            Client.RunPublish(msg, false);
        }

        public void PublishString(string topic, string payload)
        {
            Client.PublishString(Qos.Qos1, topic, payload, PublishFlags.None);
        }

        private void OnClientStatus(StatusMsg status)
        {
            OnStatus?.Invoke(status);
        }
        

        /// <summary>
        /// Hands each message of a batch to OnMessage in list order; with no subscriber the whole
        /// batch is dropped.
        /// </summary>
        private void OnMessages(MqttMessages messages)
        {
            if (OnMessage == null)
                return;
            foreach (var message in messages)
                OnMessage(message);
        }
    }
}
