/*
 * Subscribes once for each distinct content "sub" value and remembers the subscription by that
 * value. Deletion does nothing, so subscriptions last as long as the registry.
 */
using System.Collections.Generic;
using Port.Msg;
using Port.Mqtt;

namespace Port
{
    class SubscriptionRegistry
	{
		readonly Api _api;
		readonly Dictionary<string, Mqtt.Subscriptions> _subscriptions = new Dictionary<string, Mqtt.Subscriptions>();

		internal SubscriptionRegistry(Api api)
		{
			_api = api;
		}

		public void OnContentCreated(Content content)
		{
			if (content == null || string.IsNullOrEmpty(content.sub))
			{
				return;
			}
			// if we're already subscribed to this server, don't try to subscribe again
			if (_subscriptions.ContainsKey(content.sub))
			{
				return;
			}
			var s = new Mqtt.Subscriptions();
			// For example, sub "abc" gives topicStart + "content/abc/#", which matches every topic
			// below it.
			s.Add(_api._mqtt.topicStart + "content/" + content.sub + "/#", 1);
			_api._mqtt.Subscribe(s);
			_subscriptions[content.sub] = s;
		}

		public void OnContentDeleted(Content content)
		{
		}
	}
}
