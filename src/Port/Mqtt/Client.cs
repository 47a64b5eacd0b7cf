/*
 * Wraps an MQTTnet client so that its connection events and incoming messages reach the rest of
 * the program through queues drained in Update. MQTTnet callbacks only push status messages into
 * StatusOutput and received messages into Output. Update runs as a lifecycle updater, pops those
 * queues and raises OnStatus and OnMessages. Subscriptions are kept in _subscriptions and sent to
 * the broker each time the drained status turns Connected, so subscribing before connecting still
 * takes effect. Connect stores the request and starts an asynchronous connect. Close cancels
 * pending operations and waits a bounded time for the disconnect to finish.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Client.Connecting;
using MQTTnet.Client.Disconnecting;
using MQTTnet.Client.Options;
using MQTTnet.Client.Receiving;
using MQTTnet.Client.Subscribing;
using MQTTnet.Diagnostics;
using MQTTnet.Exceptions;
using MQTTnet.Protocol;
using Port.Async;
using Port.Lifecycle;
using Port.MqttPrivate;
using Port.Platform;
using Port.Time;

namespace Port.Mqtt {
internal class Client : ICloser, IUpdater {
	public delegate void MqttMessages(List<Message> messages);
	/// <summary>
	/// Called for each received message before it is queued; returning true consumes the message,
	/// so it never reaches Output or OnMessages.
	/// </summary>
	public Func<Message, bool> EarlyMessageHandler;
	public event MqttStatus OnStatus;
	public event MqttMessages OnMessages;
	
	protected readonly Api _api;
	protected readonly Subscriptions _subscriptions = new Subscriptions();

	internal ConnectIn ConnectRequest;
	private readonly Reconnector Reconnector;
	/// <summary>
	/// Cancelled only by Close; its token Ct is passed to the connect, publish and subscribe calls.
	/// </summary>
	private readonly CancellationTokenSource Cts = new CancellationTokenSource();
	private readonly CancellationToken Ct;
	/// <summary>
	/// The last status code drained by Update, not the live connection state; Subscribe and
	/// Unsubscribe use it to decide whether to contact the broker now.
	/// </summary>
	private StatusMsg.StatusCodes LastStatusCode;
	private readonly MQTTnet.Client.IMqttClient MqttClient;
	private readonly ExtraDebug Dbg;
	public readonly Shuttle<In> Input = new Shuttle<In>();
	public readonly Shuttle<Message> Output = new Shuttle<Message>();
	public readonly Shuttle<StatusMsg> StatusOutput = new Shuttle<StatusMsg>();
	/// <summary>
	/// Reused destination lists for draining the shuttles; OnMessages receives this same list
	/// instance on every Update.
	/// </summary>
	private readonly List<Message> OutputDst = new List<Message>();
	private readonly List<StatusMsg> StatusOutputDst = new List<StatusMsg>();
	private static readonly StatusMsg StatusDisconnected = new StatusMsg(StatusMsg.StatusCodes.Disconnected);
	private static readonly StatusMsg StatusConnecting = new StatusMsg(StatusMsg.StatusCodes.Connecting);
	private static readonly StatusMsg StatusConnected = new StatusMsg(StatusMsg.StatusCodes.Connected);

	private readonly Os os;
	private readonly string useLicensingChar;
	private readonly string idStable;

	/// <summary>
	/// The null-conditional access yields null while the client has no options.
	/// </summary>
	public string clientid => MqttClient?.Options?.ClientId;

	public Client(Api api, ApiArgs args) {
		api.lifecycle.AddCloser (this, 100);
		api.lifecycle.AddUpdater (this, 0);
		_api = api;
		this.os = args.os;
		this.useLicensingChar = args.useLicensingChar;
		// The "N" format has 32 hex digits and no dashes, so this keeps 4 of them; the value stays
		// fixed for this instance and goes into every client id built in TryConnect.
		this.idStable = Guid.NewGuid().ToString("N").Substring(0, 4);
		Ct = Cts.Token;
		Dbg = new ExtraDebug(api);
		Reconnector = new Reconnector(api, this);
		MqttFactory mqttFactory = new MqttFactory();
		MqttClient = mqttFactory.CreateMqttClient();
		// These handlers only forward to methods that push into shuttles; listeners are invoked
		// later, from Update.
		MqttClient.UseConnectedHandler ((e) => {
			OnConnected(e);
		});
		MqttClient.UseDisconnectedHandler((e) => {
			OnDisconnected(e);
		});
		MqttClient.UseApplicationMessageReceivedHandler((e) => {
			OnMessageReceived(e);
		});
		// With extra debugging on, MQTTnet's global log is copied into the program log, except for
		// lines that AllowDeep rejects.
		if (Dbg.enabled) {
			MqttNetGlobalLogger.LogMessagePublished += (object s, MqttNetLogMessagePublishedEventArgs e) => {
				string s2 = e.LogMessage.Message ?? "";
				if (e.LogMessage.Exception != null) {
					s2 += Environment.NewLine + e.LogMessage.Exception.ToString();
				}
				if (AllowDeep(s2)) {
					Api.Logger.Log(s2);
				}
			};
		}
	}

	/// <summary>
	/// Drops the per-message publish and ack log lines, then applies Allow, so a line containing
	/// "/voice/" or "/mupdb/" anywhere is also suppressed.
	/// </summary>
	private static bool AllowDeep(string topic) {
		if (topic.Contains(">>> Publish:")) { return false; }
		if (topic.Contains("<<< PubAck")) { return false; }
		if (topic.Contains("<<< SubAck:")) { return false; }
		return Allow(topic);
	}

	public void Connect(ConnectIn req) {
		// The request is kept in ConnectRequest; Disconnect sets it back to null.
		ConnectRequest = req ?? throw new BadRequestException("Missing req");
		TryConnect(req);
	}

	protected void Disconnect() {
		ConnectRequest = null;
		TryDisconnect();
	}

	public void Close() {
		// Nothing happens when the client is not connected, so the wait below only runs for a live
		// connection.
		if (MqttClient != null && MqttClient.IsConnected) {
			try {
				// Cancels in-flight operations that use Ct; the disconnect passes
				// CancellationToken.None, so this cancel does not stop it.
				Cts.Cancel();
				bool wait = true;
				// When TryDisconnect returns null, wait stays true and the loop simply runs until
				// the interval elapses; the continuation also fires if the disconnect task fails.
				TryDisconnect()?.ContinueWith((t) => {
					wait = false;
				});
				// Bounds the polling loop so that Close cannot block forever on an unfinished
				// disconnect.
				Interval disconnectInterval = new Interval(4000);
				while (wait) {
					Thread.Sleep(10);
					if (disconnectInterval.IsElapsed()) {
						wait = false;
					}
				}
			}
			catch (Exception e) {
				Api.Logger.Log("Error closing Mqtt.Client: " + e.Message);
			}
		}
	}

	public void Update() {
		UpdateStatusOutput();
		UpdateOutput();
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private void UpdateStatusOutput() {
		StatusOutput.PopTo(StatusOutputDst);
		if (StatusOutputDst.Count < 1) { return; }
		// The previous code is saved so that a transition into Connected can be detected after
		// draining.
		var lastStatusCode = LastStatusCode;
		StatusMsg msg = default;
		// Only the last queued status counts. With [Connecting, Connected] queued after
		// Disconnected, LastStatusCode becomes Connected, subscriptions are resent once, and
		// OnStatus gets only the Connected message.
		foreach (var next in StatusOutputDst) {
			LastStatusCode = next.Code;
			msg = next;
		}
		// Fires only on the edge into Connected, so a later Update that drains Connected again
		// does not resubscribe.
		if (LastStatusCode == StatusMsg.StatusCodes.Connected && lastStatusCode != StatusMsg.StatusCodes.Connected) {
			HandleConnectedStatus();
		}
		OnStatus?.Invoke(msg);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private void UpdateOutput() {
		// Raises OnMessages with the whole batch popped during this Update; an empty batch raises
		// nothing.
		Output.PopTo(OutputDst);
		if (OutputDst.Count > 0 && OnMessages != null) {
			OnMessages(OutputDst);
		}
	}

	public void Publish(Qos qos, string topic, PublishFlags flags = PublishFlags.None) {
		PublishData(qos, topic, null, flags);
	}
	
	public void PublishData(Qos qos, string topic, byte[] payload, PublishFlags flags = PublishFlags.None) {
		bool merge = (flags & PublishFlags.MergeTopic) != 0;
		RunPublish (PublishIn.From(qos, topic, payload, flags), merge);
	}
	
	public void PublishString(Qos qos, string topic, string _payload, PublishFlags flags = PublishFlags.None) {
		byte[] payload = null;
		// Null or empty text is published with a null payload.
		if (!string.IsNullOrEmpty(_payload)) {
			payload = Encoding.UTF8.GetBytes(_payload);
		}
		PublishData (qos, topic, payload, flags);
	}

	public void Subscribe(Subscriptions subs) {
		// Subscriptions are always recorded, so HandleConnectedStatus can send them after a later
		// connect; only what AddAll returns is sent right away.
		Subscriptions addedSubs = _subscriptions.AddAll (subs);
		if (LastStatusCode == StatusMsg.StatusCodes.Connected) {
			SubscribeTo(addedSubs);
		}
	}
	
	public void Unsubscribe(Subscriptions subs) {
		// The removed entries are sent as an unsubscribe only while the last drained status is
		// Connected.
		Subscriptions removedCount = _subscriptions.RemoveAll (subs);
		if (LastStatusCode == StatusMsg.StatusCodes.Connected) {
			UnsubscribeFrom (removedCount);
		}
	}

	private void HandleConnectedStatus() {
		if (_subscriptions.Count > 0) {
			// Resends every stored subscription, not just new ones, on each transition into
			// Connected.
			SubscribeTo (_subscriptions);
		}
	}

	public void RunPublish(PublishIn input, bool merge = false) {
		// A publish made while disconnected is dropped without logging or queuing.
		if (!MqttClient.IsConnected) return;
		var appMsg = new MqttApplicationMessage();
		appMsg.Topic = input.Topic;
		appMsg.Payload = input.Payload;
		appMsg.QualityOfServiceLevel = MqttUtils.FromLocalQos(input.QosLevel);
		appMsg.Retain = input.Retained;
		appMsg.ResponseTopic = input.ResponseTopic;
		appMsg.CorrelationData = input.CorrelationData;
		try {
			// The returned task is not awaited; the debug line is logged as soon as the publish
			// has been started.
			MqttClient.PublishAsync(appMsg, Ct);
			Dbg.Log("sent " + appMsg.Topic);
		}
		catch (Exception e) {
			Api.Logger.LogError("MqttClient.RunPublish() err=" + e.Message);
		}
	}

	public void RunImmediate(In input) {
		if (input == null) { return; }
		try {
			// An input whose runtime type does not match its Action is ignored, and any exception
			// is logged rather than rethrown.
			switch (input.Action) {
				case In.Action_t.Connect: {
					if (input is ConnectIn inp) {
						TryConnect(inp);
					}
					break;
				}
				case In.Action_t.Disconnect:
					TryDisconnect();
					break;
				case In.Action_t.Fn:
					if (input is FnIn fnInp) {
						Fn(fnInp);
					}
					break;
			}
		} catch (Exception ex) {
			Api.Logger.LogError("Mqtt.Client.RunImmediate() error=" + ex.Message);
		}
	}

	private void Fn(FnIn input) {
		if (input.Fn != null) {
			// Gives the callback the underlying MQTTnet client, for operations this class does not
			// wrap.
			FnIn.Args args = new FnIn.Args {
				Client = MqttClient
			};
			input.Fn(args);
		}
	}
	
	private void TryConnect(ConnectIn input) {
		// An already connected client keeps its existing session, and no status is pushed.
		if (MqttClient.IsConnected) { return; }
		try {
			// Connecting is queued first, so Update reports it before the result that OnConnected
			// or OnDisconnected pushes.
			StatusOutput.Push (StatusConnecting);
			string clientId = MqttUtils.MakeMqttClientId(input.Deviceid, this.os, this.useLicensingChar, this.idStable);
			// The keep-alive period is fixed at 15 seconds.
			MqttClientOptionsBuilder builder = new MqttClientOptionsBuilder()
			    .WithClientId(clientId)
			    .WithCredentials(input.Username, input.Password)
			    .WithKeepAlivePeriod(new TimeSpan(0, 0, 15))
			;
			//
			// Check for alternative urls
			//
			if (!string.IsNullOrEmpty(input.WssUrl)) {
				// A WSS URL takes priority over TCP; when neither is set, no server is added to
				// the builder.
				Api.Logger.Log("Mqtt connect over wss: " + input.WssUrl);
				builder = builder
				    .WithWebSocketServer(input.WssUrl)
				    .WithTls()
				;
			} else if (!string.IsNullOrEmpty(input.TcpUrl)) {
				Api.Logger.Log("Mqtt connect over tcp: " + input.TcpUrl + " port " + input.Port);
				builder = builder
				    .WithTcpServer(input.TcpUrl, input.Port)
				;
			} 

			IMqttClientOptions options = builder.Build();
			// Not awaited; the outcome arrives through OnConnected or OnDisconnected, which push
			// the final status.
			MqttClient.ConnectAsync(options, Ct);
		}
		catch (Exception e) {
			Api.Logger.Log("Error connecting to MQTT: " + e.Message);
			if (e.InnerException != null) {
				Api.Logger.Log("inner " + e.InnerException.Message);
			}
			// Pushes Disconnected after a synchronous failure, so the drained status does not stay
			// at Connecting.
			StatusOutput.Push (StatusDisconnected);
		}
	}

	public Task TryDisconnect() {
		// Clears the stored subscriptions even when not connected, so they are not resent after a
		// later connect.
		_subscriptions.Clear();
		// A null return means there is nothing to wait on; Close handles it with ?.
		if (!MqttClient.IsConnected) { return null; }
		try {
			var disconnectOptions = new MqttClientDisconnectOptions();
			return MqttClient.DisconnectAsync(disconnectOptions, CancellationToken.None);
		} catch (Exception e) {
			Api.Logger.Log("MqttClient.Disconnect() error=" + e.Message);
		}
		return null;
	}
	
	private void SubscribeTo(Subscriptions subs) {
		if (!MqttClient.IsConnected) { return; }
		if (subs == null) { return; }
		if (subs.Count < 1) { return; }
		var topics = subs.GetTopics();
		var qos = subs.GetQos();
		// Topics and QoS values are paired by index, so mismatched lengths abandon the whole
		// batch.
		if (topics == null || topics.Length < 1 || qos == null || topics.Length != qos.Length) {
			Api.Logger.Log("Mqtt.Subscribe() no subscriptions", Modules.mqtt);
			return;
		}

		// Each topic gets its own SubscribeAsync call with a single filter, and none of these
		// calls is awaited.
		for (var i=0; i<topics.Length; i++) {
			var subscribeOptions = new MqttClientSubscribeOptions();
			var localQos = MqttUtils.FromLocalQos(qos[i]);
			var filter = new MqttTopicFilter();
			filter.Topic = topics[i];
			filter.QualityOfServiceLevel = localQos;
			subscribeOptions.TopicFilters.Add(filter);
			Dbg.Log("subscribe " + topics[i]);
			MqttClient.SubscribeAsync(subscribeOptions, Ct);
		}
	}

	private void UnsubscribeFrom(Subscriptions subs) {
		if (!MqttClient.IsConnected) { return; }
		if (subs == null) { return; }
		if (subs.Count < 1) { return; }
		if (Api.Logger.Accept(Modules.remote)) {
			Api.Logger.Log("Mqtt.Unsubscribe() " + subs.GetTopicsAsString(), Modules.remote);
		}
		var topics = subs.GetTopics();
		if (topics == null || topics.Length < 1) {
			Api.Logger.Log("MqttUnsubscribe() no subscriptions", Modules.mqtt);
			return;
		}
		// All topics go out in a single unsubscribe request.
		MqttClient.UnsubscribeAsync(topics);
		if (Dbg.enabled) {
			Dbg.Log("unsubscribe " + subs.GetTopicsAsString());
		}
	}
	private void OnConnected(MqttClientConnectedEventArgs e) {
		if (Api.Logger.Accept(Modules.remote)) {
			Api.Logger.Log("Mqtt.OnConnected()", Modules.remote);
		}
		Dbg.Log("connected");
		// Any result code other than Success is reported as Disconnected.
		if (e.AuthenticateResult.ResultCode == MqttClientConnectResultCode.Success) {
			StatusOutput.Push (StatusConnected);
		} else {
			StatusOutput.Push (StatusDisconnected);
		}
	}
	
	private void OnDisconnected(MqttClientDisconnectedEventArgs e) {
		Dbg.Log("disconnected");
		StatusOutput.Push (StatusDisconnected);
	}

	private static bool Allow(string topic) {
		if (topic.Contains("/voice/")) return false;
		if (topic.Contains("/mupdb/")) return false;
		return true;
	}
	/// <summary>
	/// Copies the topic, payload, response topic and correlation data into a Message, so QoS and
	/// the retain flag are not carried over.
	/// </summary>
	private void OnMessageReceived(MqttApplicationMessageReceivedEventArgs e) {
		Dbg.Log("received " + e.ApplicationMessage.Topic);
		var m = new Message();
		m.Topic = e.ApplicationMessage.Topic;
		m.Payload = e.ApplicationMessage.Payload;
		m.ResponseTopic = e.ApplicationMessage.ResponseTopic;
		m.CorrelationData = e.ApplicationMessage.CorrelationData;
		try {
			if (this.EarlyMessageHandler != null && this.EarlyMessageHandler(m)) return;
			// QoS 0 messages go through Merge, keyed by topic; messages at other levels go through
			// Push.
			if (e.ApplicationMessage.QualityOfServiceLevel == MqttQualityOfServiceLevel.AtMostOnce) {
				Output.Merge (m, m.Topic);
			} else {
				Output.Push (m);
			}
		} catch (Exception ex) {
			Api.Logger.LogError("Mqtt.OnMessageReceived error=" + ex.Message);
		}
	}
}
}
