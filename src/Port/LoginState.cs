/*
 * Snapshot of a login's progress: a state plus the exception, options, connection and HTTP
 * response tied to it, passed to LoginStateChanged handlers. Equality and hashing look only at the
 * state, so two snapshots with different errors or responses compare equal.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Net;

namespace Port
{
	public delegate void LoginStateChanged(LoginState s);

	public struct LoginState
	{
		public enum State
		{
			LoggingIn,
			LoginSuccess,
			LoginFailed,
			LoggingOut,
			LoggedOut,
			Transferred, RefreshError, // no SDK state sets these yet
			/// <summary>
			/// These names share values with the members they alias, so Online equals LoginSuccess,
			/// and a switch cannot list both as cases.
			/// </summary>
			Online = LoginSuccess, JOINED = LoginSuccess, LoginError = LoginFailed, Disconnected = LoggedOut, LEFT_SPACE = LoggedOut
		}

		private State _state;

		public State state
		{
			get { return _state; }
			internal set { _state = value; }
		}

		private Exception _exception;

		public Exception exception
		{
			get { return _exception; }
			internal set { _exception = value; }
		}

		private LoginOpts _opts;

		public LoginOpts Opts
		{
			get { return _opts; }
			internal set { _opts = value; }
		}

		internal Connection _connection;
		public Connection Connection { get { return _connection; } }

		private HttpStatusCode? _responseStatus;

		public HttpStatusCode? ResponseStatus
		{
			get { return _responseStatus; }
			internal set { _responseStatus = value; }
		}

		private JObject _responseBody;

		public JObject ResponseBody
		{
			get { return _responseBody; }
			internal set { _responseBody = value; }
		}

		/// <summary>
		/// Chaining to this() zeroes every field first, which a struct constructor needs before it
		/// may call property setters.
		/// </summary>
		internal LoginState(State s) : this()
		{
			state = s;
			exception = null;
			Opts = new LoginOpts();
			_connection = new Connection();
			ResponseStatus = null;
			ResponseBody = null;
		}

		internal LoginState(LoginState s) : this()
		{
			state = s.state;
			exception = s.exception;
			Opts = s.Opts;
			_connection = s.Connection;
			// A copy keeps state, exception, options and connection but never the previous HTTP
			// status or body.
			ResponseStatus = null;
			ResponseBody = null;
		}

		public bool IsError { get { return state == State.LoginFailed; } }
		public string ErrorMessage { get { return (exception != null ? exception.Message : string.Empty); } }

		public bool IsLoggedIn { get { return state == State.LoginSuccess; } }

		public bool IsLoggedOut { get { return state == State.LoggedOut; } }

		public bool IsLoggingIn { get { return (state == State.LoggingIn); } }

		/// <summary>
		/// False only while logging in or logged in; LoginFailed, LoggingOut, LoggedOut and the two
		/// unused states all allow a new login.
		/// </summary>
		internal bool CanLogin { get { return (state != State.LoggingIn && state != State.LoginSuccess); } }

		/// <summary>
		/// Every state except LoggedOut allows logout, including LoggingIn.
		/// </summary>
		internal bool CanLogout { get { return state != State.LoggedOut; } }

		public bool IsConnected { get { return state == State.LoginSuccess; } }

		/// <summary>
		/// True for every state but LoginSuccess, including LoggingIn.
		/// </summary>
		public bool IsDisconnected { get { return !IsConnected; } }

		public override int GetHashCode()
		{
			return (int)state;
		}

		public override bool Equals(object obj)
		{
			return obj is LoginState && Equals((LoginState)obj);
		}

		public bool Equals(LoginState s)
		{
			return state == s.state;
		}
	}
}
