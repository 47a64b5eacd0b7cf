/*
 * MQTT client that connects only after a successful login and disconnects on any other login
 * state. Open subscribes to early login state changes. On success, TwConnect builds the connect
 * input from the login Connection, derives the topic start, passes it to its Router, then
 * connects.
 */
using System;

namespace Port.Mqtt
{
	class TwClient : Client, Lifecycle.IOpener
	{
		public event Action<Voice> OnVoiceThreaded
		{
			add { _router.OnVoiceThreaded += value; }
			remove { _router.OnVoiceThreaded -= value; }
		}

		public string topicStart { get; private set; }
		
		internal string subscriptionTopics => _subscriptions.GetTopicsAsString();

		private readonly Router _router;
		public Router router => _router;

		private readonly Filter topicFilter = new Filter();

		public TwClient(Api api, ApiArgs args) : base(api, args)
		{
			api.lifecycle.AddOpener(this);
			_router = new Router(api, this);
			topicFilter.AddDecline("+/v1/space0/+/mupdb/#"); // messages large enough to have collided on the a-z id
			topicFilter.AddDecline("+/v1/space0/+/voice/#"); // voice packets in space0
		}

		public void Open(Api api) // lifecycle.IOpener 
		{
			// Removing before adding keeps a repeated Open from subscribing twice.
			_api._loginLogic._sm.OnEarlyLoginStateChanged -= OnLoginStateChanged;
			_api._loginLogic._sm.OnEarlyLoginStateChanged += OnLoginStateChanged;
		}

		private void OnLoginStateChanged(LoginState s)
		{
			if (s.state == LoginState.State.LoginSuccess) 
			{
				try
				{
					TwConnect(s.Connection);
				}
				catch (Exception e)
				{
					Api.Logger.LogError("Can't start MQTT: " + e.Message);
				}
			}
			else
			{
				Disconnect();
			}
		}

		//
		// So we don't start unless we're past login 
		//
		
		private void TwConnect(Connection con)
		{
			var mc = MqttPrivate.ConnectIn.From(con);
			
			string channel = con.channel;
			if (string.IsNullOrEmpty(channel))
			{
				channel = "p";
			}
			
			string v = con.mqtt.version;
			if (string.IsNullOrEmpty(v))
			{
				v = _api.ApiVersion;
			}
			
			// E.g. no channel and version "v1" give "p/v1/". The topic start must reach the router
			// before Connect, so that incoming topics can be stripped.
			topicStart = channel + "/" + v + "/";

			_router.SetTopicStart(topicStart);

			Connect(mc);
		}
	}
}
