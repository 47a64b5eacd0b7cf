/*
 * Sends microservice messages over MQTT or websocket through a state machine; the client holds one
 * ConnectionState and switches to whatever state the current one returns or hands over. A
 * successful login calls Connect with the session's protocol list, appending an MQTT entry for
 * this device, and leaves a WaitingState holding that list. The first pushed message picks a
 * transport and moves to RunningState, or to PendingState when both kinds are usable. In
 * PendingState, MQTT carries traffic until the websocket either runs or fails. RunningState owns a
 * worker thread that drains a small buffer and writes serialized bytes to its transport. Update on
 * each lifecycle tick falls back to waiting when the transport errors.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Linq;

using Port.Transport;
using SimpleJSON;
using Port.Async;

//using Port.Data;
//using Port.JSON.Schema;
using Port.LoginPrivate;
using Port.Lifecycle;

namespace Port.Microservices2
{
	// Microservice
	internal class Client : ConnectionStateHolder, IOpener, ICloser, IUpdater
	{
		/// <summary>
		/// Wraps from int.MaxValue to 1 instead of overflowing, so counters started at 0 stay
		/// positive: IncWrap(0) is 1 and IncWrap(int.MaxValue) is 1.
		/// </summary>
		public static int IncWrap(int v) { return v >= int.MaxValue ? 1 : v + 1; }

		readonly Api _api;
		ConnectionState _state;
		int _messageId;

		public Client(Api api)
		{
			api.lifecycle.AddOpener(this);
			api.lifecycle.AddCloser(this);
			api.lifecycle.AddUpdater(this);
			_api = api;
			// Starts waiting with no protocol list, so pushed messages are dropped until Connect
			// supplies one.
			_state = new WaitingState(api, this, null);
		}

		public void Open(Api api)
		{
			// Removing before adding keeps repeated Open calls from subscribing the handler twice.
			_api._loginLogic._sm.OnLoginStateChanged -= OnLoginStateChanged;
			_api._loginLogic._sm.OnLoginStateChanged += OnLoginStateChanged;
		}

		internal void Connect(ProtocolList protocols)
		{
			// A missing list resets to a waiting state without protocols, which drops pushed
			// messages.
			if (protocols == null || protocols.protocols == null)
			{
				SetState(new WaitingState(_api, this, null));
				return;
			}

			// An MQTT entry for this device is appended to the server's list, so an MQTT option
			// exists even when the list had none.
			var mqtt = Protocol.NewMqtt("micro/transport/mqtt/" + _api.deviceid);
			protocols.protocols.Add(mqtt);
			SetState(new WaitingState(_api, this, protocols));
			// Called on the new WaitingState, which only stores the list; the returned state is
			// not used.
			_state.Connect(protocols);
		}

		public void Update()
		{
			// Most ticks return the same state, which SetState ignores; a different state replaces
			// the current one.
			SetState(_state.Update());
		}

		public void Publish(Message m)
		{
			// Stamps each message with this device's id and a fresh wrapping id before queuing it
			// on the current state.
			_messageId = IncWrap(_messageId);
			m.connectionId = _api.deviceid;
			m.messageId = _messageId;
			PushMessage(m);
		}

		internal void PushMessage(Message m)
		{
			_state.PushMessage(m);
		}

		public void Close()
		{
			SetState(new EmptyState(_api));
		}

		string NewBasicAuth(string username, string password)
		{
			string w = username + ":" + password;
			return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(w));
		}

		public void SetState(ConnectionState state)
		{
			// Update returns the same state on most ticks; without this check the live state would
			// be stopped every tick, and a RunningState would end its worker thread.
			if (state == _state)
				return;
			// The old state is stopped before it is replaced; for a RunningState this joins its
			// thread, which closes the transport.
			_state.Stop();
			_state = state;
		}

		void OnLoginStateChanged(LoginState s)
		{
			// Any login state other than success tears the connection down to EmptyState.
			if (s.state == LoginState.State.LoginSuccess)
				Connect(s.Connection.microservices);
			else
				Close();
		}

		/// <summary>
		/// State after Close: connects, messages and updates are ignored until Client.Connect
		/// installs a new waiting state.
		/// </summary>
		class EmptyState : ConnectionState
		{
			readonly Api _api;

			public EmptyState(Api api)
			{
				_api = api;
			}

			public override ConnectionState Connect(ProtocolList list)
			{
				return this;
			}

			public override void PushMessage(Message m)
			{
			}

			public override ConnectionState Update()
			{
				return this;
			}

			public override void Stop()
			{
			}
		}

		/// <summary>
		/// Runs an MQTT state as current while a websocket state waits as next. Messages go to
		/// current until the websocket transport tnext settles.
		/// </summary>
		class PendingState : ConnectionState
		{
			readonly Api _api;
			readonly ConnectionStateHolder holder;
			ConnectionState current;
			ConnectionState next;
			readonly ITransport tnext;

			public PendingState(Api api, ConnectionStateHolder holder, ConnectionState current, ConnectionState next, ITransport tnext)
			{
				_api = api;
				this.holder = holder;
				this.current = current;
				this.next = next;
				this.tnext = tnext;
			}

			public override ConnectionState Connect(ProtocolList list)
			{
				return current.Connect(list);
			}

			public override void PushMessage(Message m)
			{
				current.PushMessage(m);
			}

			public override ConnectionState Update()
			{
				current.Update();
				switch (tnext.State())
				{
					// Websocket is up: current is stopped and the websocket state is returned.
					// Both fields are nulled, so when SetState then calls Stop on this
					// PendingState it stops nothing and the returned state keeps running.
					case TransportState.Running:
						if (current != null)
						{
							current.Stop();
							current = null;
						}
						var ret = next;
						next = null;
						return ret;

					// Websocket failed: the spare websocket state is stopped and MQTT is returned.
					// Both fields are nulled again, so the state handed over survives the Stop
					// that follows.
					case TransportState.Error:
						if (next != null)
						{
							next.Stop();
							next = null;
						}
						var ret2 = current;
						current = null;
						return ret2;
				}
				// While tnext is in any other state, the pending arrangement stays.
				return this;
			}

			public override void Stop()
			{
				if (current != null)
					current.Stop();
				if (next != null)
					next.Stop();
			}
		}

		/// <summary>
		/// Holds the protocol list and picks a transport only when the first message arrives.
		/// </summary>
		class WaitingState : ConnectionState
		{
			readonly Api _api;
			readonly ConnectionStateHolder holder;
			ProtocolList protocols;

			public WaitingState(Api api, ConnectionStateHolder holder, ProtocolList protocols)
			{
				_api = api;
				this.holder = holder;
				this.protocols = protocols;
			}

			public override ConnectionState Connect(ProtocolList list)
			{
				protocols = list;
				return this;
			}

			public override void PushMessage(Message m)
			{
				if (protocols == null)
					return;

				var mqtt = Protocol.NewEmpty();
				var ws = Protocol.NewEmpty();
				// For MQTT, the last entry wins. For websocket, a Wss entry always replaces, and a
				// plain Ws replaces only while no Wss has been taken. Example: [Ws a, Wss b, Ws c]
				// ends with ws = b.
				foreach (var p in protocols.protocols)
				{
					if (p.protocolType == ProtocolType.Mqtt)
					{
						mqtt = p;
					}
					else if (p.protocolType == ProtocolType.Ws)
					{
						if (ws.protocolType != ProtocolType.Wss)
							ws = p;
					}
					else if (p.protocolType == ProtocolType.Wss)
					{
						ws = p;
					}
				}

				// The checks below treat Unknown as no entry of that kind found. With neither
				// kind, the message is dropped and the state keeps waiting.
				if (mqtt.protocolType == ProtocolType.Unknown &&
					ws.protocolType == ProtocolType.Unknown)
				{
					return;
				}

				if (mqtt.protocolType == ProtocolType.Unknown)
				{
					// With websocket only, the message is dropped if no URL can be built from the
					// entry.
					var w = MakeWsTransport(ws);
					if (w != null)
						Start(new RunningState(_api, holder, ws, protocols, w));
					return;
				}

				if (ws.protocolType == ProtocolType.Unknown)
				{
					var m2 = MakeMqttTransport(mqtt);
					if (m2 != null)
						Start(new RunningState(_api, holder, mqtt, protocols, m2));
					return;
				}

				// Both are understood
				var wt = MakeWsTransport(ws);
				var mt = MakeMqttTransport(mqtt);
				if (wt == null && mt == null)
				{
					return;
				}

				if (wt == null)
				{
					Start(new RunningState(_api, holder, mqtt, protocols, mt));
					return;
				}

				if (mt == null)
				{
					Start(new RunningState(_api, holder, ws, protocols, wt));
					return;
				}

				var current = new RunningState(_api, holder, mqtt, protocols, mt);
				var next = new RunningState(_api, holder, ws, protocols, wt);
				// Both RunningStates start their worker threads when constructed, so two
				// transports exist until PendingState stops one.
				var ps = new PendingState(_api, holder, current, next, wt);
				Start(ps);

				// the state that takes over sends the message that came while waiting
				void Start(ConnectionState state)
				{
					holder.SetState(state);
					state.PushMessage(m);
				}
			}

			public override ConnectionState Update()
			{
				return this;
			}

			public override void Stop()
			{
			}

			ITransport MakeMqttTransport(Protocol protocol)
			{
				// Builds a new Mqtt transport on a topic formed by appending the protocol address
				// to the shared MQTT topic prefix.
				var topic = _api._mqtt.topicStart + protocol.addr;
				return new Mqtt(_api, topic);
			}

			ITransport MakeWsTransport(Protocol protocol)
			{
				string host;
				int port;
				// Returns null when host and port can't be taken from the protocol; otherwise the
				// URL is host:port, such as "h:443".
				if (protocol.GetHostAndPort(out host, out port))
				{
					var url = host + ":" + port;
					return new Websocket(protocol, url, "ws/msg", "v1");
				}
				return null;
			}
		}

		/// <summary>
		/// Owns one worker thread that sends queued messages over its transport. The thread starts
		/// in the constructor and ends in Stop.
		/// </summary>
		class RunningState : ConnectionState
		{
			/// <summary>
			/// Capacity given to the input shuttle.
			/// </summary>
			const int MaxBuffer = 5;

			readonly Api _api;
			readonly ConnectionStateHolder _holder;
			readonly Protocol _protocol;
			readonly ProtocolList _protocols;
			readonly ITransport _transport;
			Thread _thread;
			volatile bool _running = true;

			/// <summary>
			/// Auto-reset event that wakes the worker after a push or on Stop.
			/// </summary>
			public readonly EventWaitHandle _wait = new AutoResetEvent(false);
			readonly Shuttle<Message> _input = new Shuttle<Message>(MaxBuffer);

			public RunningState(Api api, ConnectionStateHolder holder, Protocol p, ProtocolList protocols, ITransport t)
			{
				Api.Logger.Log("Microservices running at " + p.protocolType + " " + p.addr, Modules.Connection);
				_api = api;
				_holder = holder;
				_protocol = p;
				_protocols = protocols;
				_transport = t;
				_thread = new Thread(Running);
				_running = true;
				// RunArgs bundles everything for the thread because ParameterizedThreadStart takes
				// a single object.
				_thread.Start(new RunArgs(p, t, _api.deviceid, this));
			}

			public override ConnectionState Connect(ProtocolList list)
			{
				_protocols.SameAs(list);
				return this;
			}

			public override void PushMessage(Message m)
			{
				// After Stop, pushes are dropped instead of queued.
				if (!_running)
					return;
				_input.Push(m);
				_wait.Set();
			}

			static void Running(object data)
			{
				var args = data as RunArgs;
				var state = args.state;
				var handler = new Handler(args);
				var input = new System.Collections.Generic.List<Message>();
				while (state._running)
				{
					// Moves queued messages into the local list. The flag check after each send
					// lets Stop end the loop without sending the rest.
					state._input.PopTo(input, true);

					foreach (var m in input)
					{
						handler.HandleInput(m);
						if (!state._running)
							break;
					}

					// An auto-reset event stays signaled if Set ran during the drain, so WaitOne
					// then returns at once and a message pushed meanwhile is not left waiting.
					state._wait.WaitOne();
				}
				// The worker closes the transport itself after leaving the loop, so Stop's Join
				// returns only once the transport is closed.
				args.transport.Close();
			}

			public override ConnectionState Update()
			{
				if (_transport.State() == TransportState.Error)
				{
					// A failed transport falls back to waiting with the same protocol list, and
					// the next pushed message picks a transport again.
					return new WaitingState(_api, _holder, _protocols);
				}
				return this;
			}

			public override void Stop()
			{
				// The flag is cleared before the event is set, so the woken worker sees it and
				// exits. Exceptions from Join are swallowed, and the thread reference is dropped
				// so a second Stop does nothing.
				_running = false;
				if (_thread != null)
				{
					try
					{
						_wait.Set();
						_thread.Join();
					}
					catch
					{
					}
					_thread = null;
				}
			}
		}

		struct NegotiationResponse
		{
			public string state;
			public string guid;

			public static NegotiationResponse FromPayload(string payload)
			{
				var r = new NegotiationResponse();

				// An empty payload or a null parse leaves both fields null.
				if (String.IsNullOrEmpty(payload))
					return r;

				var json = JSON.Parse(payload);
				if (json == null)
					return r;

				JSONNode n;

				if ((n = json["state"]) != null)
					r.state = n;

				if ((n = json["guid"]) != null)
					r.guid = n;

				return r;
			}
		}

		class ProtocolWaitList
		{
			public struct ProtocolWait
			{
				public Protocol protocol;
				public long waitMs;

				public ProtocolWait(Protocol p, long w)
				{
					protocol = p;
					waitMs = w;
				}
			}

			public readonly List<ProtocolWait> protocols = new System.Collections.Generic.List<ProtocolWait>();

			public int count {  get { return protocols.Count; } }

			/// <summary>
			/// Builds every pairing of wait and protocol, with waits as the outer loop: protocols
			/// [A, B] with waits 0 and 1000 give (A,0), (B,0), (A,1000), (B,1000).
			/// </summary>
			public static ProtocolWaitList Make(ProtocolList list, params long[] wait)
			{
				var many = new ProtocolWaitList();
				foreach (var w in wait)
				{
					foreach (var p in list.protocols)
					{
						many.protocols.Add(new ProtocolWait(p, w));
					}
				}
				return many;
			}
		}

		class RunArgs
		{
			public readonly Protocol protocol;
			public readonly ITransport transport;
			public string clientId;
			public RunningState state;

			public RunArgs(Protocol protocol, ITransport transport, string clientId, RunningState state)
			{
				this.protocol = protocol;
				this.transport = transport;
				this.clientId = clientId;
				this.state = state;
			}
		}

		class Handler
		{
			readonly ITransport _transport;
			/// <summary>
			/// The Handler is created inside the worker thread, so each thread has its own
			/// serializer instance.
			/// </summary>
			readonly ByteSerializer _serializer = new ByteSerializer(false);

			public Handler(RunArgs args)
			{
				_transport = args.transport;
			}

			public void HandleInput(Message m)
			{
				// Null messages and null serialization results are skipped; otherwise the whole
				// buffer is sent.
				if (m == null)
					return;
				var b = m.Serialize(_serializer);
				if (b == null)
					return;
				_transport.Send(b, b.Length);
			}

			void ReceiveData(byte[] data)
			{
			}
		}
	}

	public class Message
	{
		public int action { get; set; }
		public int sessionId { get; set; }
		public int messageId { get; set; }
		public string connectionId { get; set; }
		public string hook { get; set; }
		public int frequency { get; set; }
		public int language { get; set; }
		public byte[] payload { get; set; }

		const int speechconvRoute = 0x3E57765C;

		public enum Keys
		{
			Action = 10002,
			SessionId = 10003,
			MessageId = 10004,
			ConnectionId = 20002,
			Hook = 20003,
			Frequency = 10101,
			LanguageId = 10102,
			Audio = 20101,
		}

		/// <summary>
		/// Writes a route word, then each field as a 16-bit key followed by its value, ending with
		/// a 16-bit zero. Action, session and message ids are always written.
		/// </summary>
		public byte[] Serialize(ByteSerializer bs)
		{
			bs.BeginWrite();

			bs.Write(speechconvRoute);

			bs.WriteInt16((short)Keys.Action);
			bs.Write(action);

			bs.WriteInt16((short)Keys.SessionId);
			bs.Write(sessionId);

			bs.WriteInt16((short)Keys.MessageId);
			bs.Write(messageId);

			// connectionId and hook are written only when non-empty.
			if (!string.IsNullOrEmpty(connectionId))
			{
				bs.WriteInt16((short)Keys.ConnectionId);
				bs.Write(connectionId);
			}

			if (!string.IsNullOrEmpty(hook))
			{
				bs.WriteInt16((short)Keys.Hook);
				bs.Write(hook);
			}

			// Frequency and language are written only when positive, so a zero value leaves the
			// key out entirely.
			if (frequency > 0)
			{
				bs.WriteInt16((short)Keys.Frequency);
				bs.Write(frequency);
			}

			if (language > 0)
			{
				bs.WriteInt16((short)Keys.LanguageId);
				bs.Write(language);
			}

			if (payload != null && payload.Length > 0)
			{
				bs.WriteInt16((short)Keys.Audio);
				// Audio gets a 16-bit length prefix before its bytes; an empty payload omits the
				// key.
				bs.WriteInt16(payload.Length);
				bs.Write(payload);
			}

			// A zero key ends the field list.
			bs.WriteInt16(0);

			return bs.NewBytes;
		}

		public void DeserializeFromBytes(ByteSerializer bs)
		{
		}
	}
}
