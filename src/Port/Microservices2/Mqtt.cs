/*
 * A microservice transport that sends by publishing to one MQTT topic over the Api's connection.
 * Close only sets a flag, after which Send refuses and State reports Error.
 */
using System;
using Port.Mqtt;

namespace Port.Microservices2
{
	// Microservice transport over the SDK's MQTT connection: publishes on one topic.
	internal class Mqtt : ITransport
	{
		readonly Api _api;
		readonly string _topic;
		volatile bool _closed;
		Action<byte[]> _receiver;

		public Mqtt(Api api, string topic)
		{
			_api = api;
			_topic = topic;
		}

		public bool Send(byte[] data, int length)
		{
			if (_closed)
				return false;
			// Only the first length bytes are published, so a larger reused buffer can be passed
			// in.
			var payload = new byte[length];
			Array.Copy(data, payload, length);
			// QoS 0: published once with no delivery acknowledgment.
			_api._mqtt.PublishData(Qos.Qos0, _topic, payload, PublishFlags.None);
			return true;
		}

		public void SetReceiver(Action<byte[]> a)
		{
			_receiver = a;
		}

		public void Close()
		{
			_closed = true;
		}

		public TransportState State()
		{
			// Running until Close is called; Error after that.
			return _closed ? TransportState.Error : TransportState.Running;
		}
	}
}
