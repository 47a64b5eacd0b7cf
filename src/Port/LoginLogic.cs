/*
 * Drives login and logout through a state machine and reacts to each state change that machine
 * reports. Requests become transitions on the Fsm. OnLoginStateMachine stores the new state,
 * subscribes to per-user and per-device MQTT topics on success, and drops those subscriptions in
 * every other state. Logging in or out deletes remembered credentials. Each change also adds a
 * one-shot updater that reports the login state to Api on a later update and then removes itself.
 */
namespace Port {
	using System;
	using System.Net;
	using SimpleJSON;
	using Port.Lifecycle;
	using Port.LoginPrivate;
	using Port.Mqtt;
	class LoginLogic : ICloser {
		internal LoginState loginState { get; private set; }
		readonly Api _api;
		readonly RememberMe rememberMe;
		internal readonly Port.LoginPrivate.Fsm _sm;
		readonly SendUpdate sendUpdate;
		Mqtt.Subscriptions _subscriptions = new Mqtt.Subscriptions();
		internal bool isLoggedIn {
			get {
				return this.loginState.IsLoggedIn;
			}
		}
		internal bool isLoggedOut {
			get {
				return this.loginState.IsLoggedOut;
			}
		}
		internal bool isLoggingIn {
			get {
				return this.loginState.IsLoggingIn;
			}
		}
		public ICredentials rememberedLogin {
			get {
				return this.rememberMe.rememberedLogin;
			}
		}
		internal string deviceType { get; private set; }
		internal string settingsSuffix { get; private set; }
		public bool canLogin {
			get {
				return this.loginState.CanLogin;
			}
		}
		public bool canLogout {
			get {
				return this.loginState.CanLogout;
			}
		}

		// Kept for two kinds of things:
		// - For direct messages for the device
		// - For private messages
		public string directMessageTopic;
		public string privateMessageTopic;

		internal LoginLogic(Api api, ApiArgs args) {
			api.lifecycle.AddCloser(this, 0);
			this._api = api;
			this._sm = new Fsm(api);
			this.sendUpdate = new SendUpdate(api);
			this.rememberMe = new RememberMe(api);
			// With no device type the default is "sdk"; a non-empty auth key gives a suffix of "_"
			// plus the key, so key "abc" yields "_abc".
			this.deviceType = !string.IsNullOrEmpty(args.DeviceType) ? args.DeviceType : "sdk";
			this.settingsSuffix = !string.IsNullOrEmpty(args.AuthKey) ? "_" + args.AuthKey : "";
			// The state is set directly, and the handler is attached only after the initial
			// LoggedOut transition, so that transition does not reach OnLoginStateMachine.
			this.loginState = this._sm.CopyState(LoginState.State.LoggedOut);
			this._sm.TransitionTo(LoginState.State.LoggedOut, null);
			this._sm.OnLoginStateChanged += this.OnLoginStateMachine;
		}

		// It is the duty of a Closer to do cleanup.
		// It is useful as when api is running headless and nobody is calling closes this must be done manually.
		public void Close() {
			this._sm.Stop();
		}

		public RequestLoginResponse RequestLogin(ICredentials credentials, LoginOpts opts, bool force) {
			if (credentials == null) {
				throw new Exception("Bad request");
			}
			LoggingInArgs args = new LoggingInArgs {
				credentials = credentials,
				opts = opts,
				force = force
			};
			this._sm.TransitionTo(LoginState.State.LoggingIn, args);
			// The response is read from args after the transition, so the caller gets whatever the
			// transition left in it.
			return args.response;
		}

		public void BackwardsCompatibleLoginSuccess(JSONNode data) {
			try {
				// Calls made while already in LoginSuccess are ignored; read or transition errors
				// are logged instead of thrown.
				if (this.loginState.state == LoginState.State.LoginSuccess) {
					return;
				}
				LoginSuccessArgs success = new LoginSuccessArgs();
				success.connection = ConnectionIo.Read(data);
				success.responseStatus = HttpStatusCode.OK;
				this._api.connected = true;
				this._sm.TransitionTo(LoginState.State.LoginSuccess, success);
			} catch (Exception e) {
				Api.Logger.Log("LoginLogic.BackwardsCompatibleLoginSuccess() error=" + e.Message);
			}
		}

		public void Logout() {
			// Logout must be sent as fast as possible so skip Workload.
			this._api.msg.Send("[logutreqbyclient");
			this._sm.TransitionTo(LoginState.State.LoggedOut, null);
		}

		internal void RememberCredentials(ICredentials creds) {
			this.rememberMe.WriteCredentials(creds);
		}

		void OnLoginStateMachine(LoginState s) {
			this.loginState = s;
			switch (s.state) {
			case LoginState.State.LoggingIn:
				this.OnLoggingIn();
				break;
			case LoginState.State.LoginSuccess:
				this.OnLoginSuccess(s);
				break;
			case LoginState.State.LoggedOut:
				this.OnLoggedOut();
				break;
			}
			// Every state other than LoginSuccess, LoggingIn included, unsubscribes and empties
			// the topic set, so the next success subscribes from scratch.
			if (s.state != LoginState.State.LoginSuccess) {
				this.LogoutCleanup();
			}
			// SendUpdate reads loginState when it runs, so it reports the state current at that
			// time rather than s.
			this._api.lifecycle.AddUpdater(this.sendUpdate, 0);
		}

		void OnLoggingIn() {
			// Make sure on disconnect does not try re-login. After successful login we will store it again.
			this.rememberMe.DeleteCredentials();
		}

		void OnLoginSuccess(LoginState s) {
			string root = this._api._mqtt.topicStart;
			// Subscribes to everything under the user's entity topic; for example, root "r/" and
			// user "u" give "r/entity/u/#".
			this._subscriptions.Add(root + "entity/" + s.Connection.user.userId + "/#", (byte)Qos.Qos1);
			// Direct messages from server.
			this.directMessageTopic = root + "devmsg/" + s.Connection.deviceid;
			this._subscriptions.Add(Topic.Join(this.directMessageTopic, "#"), (byte)Qos.Qos1);
			// Private message from api and client
			this.privateMessageTopic = root + "devpmsg/" + s.Connection.deviceid;
			this._subscriptions.Add(Topic.Join(this.privateMessageTopic, "#"), (byte)Qos.Qos1);
			// All three topics are subscribed in one call.
			this._api._mqtt.Subscribe(this._subscriptions);
			Api.Logger.SetLogger(Log.HttpLogger.Key, s.Connection.logging);
			// The ranged-assets flag follows the server's feature list on every login success.
			if (s._connection.HasFeature("rangedassets")) {
				Experimental.RangedAssets = true;
			} else {
				Experimental.RangedAssets = false;
			}
		}

		void OnLoggedOut() {
			Api.Logger.Log("Sdk.OnLoggedOut()", Modules.Connection);
			this.rememberMe.DeleteCredentials();
		}

		void LogoutCleanup() {
			this._api._mqtt.Unsubscribe(this._subscriptions);
			this._subscriptions.Clear();
		}

		// ### Helper classes ###
		class SendUpdate : IUpdater {
			private readonly Api api;

			public SendUpdate(Api api) {
				this.api = api;
			}

			/// <summary>
			/// Reports once, then unregisters itself, so the next state change must add it again.
			/// </summary>
			public void Update() {
				this.api.SendLoginStateChanged(this.api._loginLogic.loginState);
				this.api.lifecycle.RemoveUpdater(this);
			}
		}
	}
}
