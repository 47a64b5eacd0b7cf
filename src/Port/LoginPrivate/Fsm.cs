/*
 * Runs the login state machine, with one State object per LoginState.State created up front and
 * looked up by key. TransitionTo starts the target directly when nothing is active; otherwise the
 * current state can refuse the request or pass it on to Start. Start switches only after the
 * target's Start returns true, stops the previous state if it differs, then raises the early and
 * normal change events. LoggingIn runs sign-in as background work, and its callback moves the
 * machine to LoginSuccess or LoginFailed. UpdateConnection edits the connection in place, which
 * only LoginSuccess supports.
 */
using Newtonsoft.Json.Linq;
using Port.Rest;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace Port.LoginPrivate {
  class Fsm {
    readonly Api api;

    public delegate void LoginStateChanged(LoginState s);
    /// <summary>
    /// Both events receive the shared LoginState of the new state, and the early event is raised
    /// before the normal one.
    /// </summary>
    public event LoginStateChanged OnEarlyLoginStateChanged;
    public event LoginStateChanged OnLoginStateChanged;

    State state;
    readonly Dictionary<LoginState.State, State> states = new Dictionary<LoginState.State, State>();

    public Fsm(Api api) {
      this.api = api;

      AddState(new LoggingIn(api, this));
      AddState(new LoginSuccess(api, this));
      AddState(new LoginFailed(api, this));
      AddState(new LoggingOut(api, this));
      AddState(new LoggedOut(api, this));
    }

    /// <summary>
    /// Stops the current state as if moving to LoggedOut, but leaves state unchanged and raises no
    /// events.
    /// </summary>
    public void Stop() {
      var s = state;
      if (null != s) {
        s.Stop(LoginState.State.LoggedOut);
      }
    }

    /// <summary>
    /// Relies on s being one of the five registered states; for any other key Get returns null.
    /// </summary>
    internal LoginState CopyState(LoginState.State s) {
      var loginState = new LoginState(Get(s).s);
      return loginState;
    }

    internal delegate void ActionRef<T>(ref T item);
    /// <summary>
    /// Does nothing when fn is null or no state has started yet; otherwise the current state
    /// decides, and only LoginSuccess applies fn.
    /// </summary>
    internal void UpdateConnection(ActionRef<Connection> fn) {
      if (null == fn) {
        return;
      }
      var s = state;
      if (null == s) {
        return;
      }
      s.UpdateConnection(fn);
    }

    internal void TransitionTo(LoginState.State s, TransitionArgs a) {
      Api.Logger.Log("Login.Fsm.TransitionTo " + s.ToString());
      // Before the first transition there is no current state, so the target is started without
      // any state getting a chance to refuse it.
      var started = state;
      if (null == started) {
        Start(s, a);
        return;
      }
      started.TransitionTo(s, a);
    }

    internal State Get(LoginState.State state) {
      State s;
      if (states.TryGetValue(state, out s)) {
        return s;
      }
      return null;
    }

    void AddState(State s) {
      // Keyed by each state's own LoginState value, so a second state with the same key would
      // replace the first.
      states[s.s.state] = s;
    }

    internal void Start(LoginState.State s, TransitionArgs a) {
      var stopped = state;
      var started = Get(s);
      // An unknown target, or a Start that returns false, leaves the current state running and
      // raises no events.
      if (null == started || !started.Start(a)) {
        return;
      }
      if (stopped != null) {
        // Re-entering the same state calls its Start again but skips Stop; for example, LoggingIn
        // to LoggingIn restarts sign-in, which cancels the old work itself.
        if (stopped != started) {
          stopped.Stop(s);
        }
      }
      state = started;
      if (null != OnEarlyLoginStateChanged) {
        OnEarlyLoginStateChanged(state.s);
      }
      if (null != OnLoginStateChanged) {
        OnLoginStateChanged(state.s);
      }
    }

    internal class State {
      protected readonly Fsm sm;
      protected readonly Api api;
      internal LoginState s;

      public State(Api api, Fsm sm, LoginState s) {
        this.api = api;
        this.sm = sm;
        this.s = s;
        // Every state starts out with the NoLogin placeholder connection until a sign-in result
        // replaces it.
        this.s._connection = NoLogin.connection;
      }
      public virtual bool Start(TransitionArgs a) {
        return true;
      }
      public virtual void Stop(LoginState.State nextState) {
      }
      /// <summary>
      /// The default lets any state move to any registered state.
      /// </summary>
      public virtual void TransitionTo(LoginState.State s, TransitionArgs a) {
        sm.Start(s, a);
      }
      public virtual void UpdateConnection(ActionRef<Connection> fn) {
        Api.Logger.Log("UpdateConnection unsupported by state " + s.state.ToString());
      }
    }

    internal class LoggingIn : State {
      private ICredentials credentials;
      private LoginOpts opts;
      private CancellationTokenSource cts;
      private DeviceSettings deviceSettings;

      public LoggingIn(Api api, Fsm sm) : base(api, sm, new LoginState(LoginState.State.LoggingIn)) {
      }

      /// <summary>
      /// Only LoggingInArgs are accepted, and Ok is recorded on that args object so whoever built
      /// it can read the outcome.
      /// </summary>
      public override bool Start(TransitionArgs a) {
        var loggingInArgs = a as LoggingInArgs;
        if (null != loggingInArgs) {
          StartSignin(loggingInArgs);
          loggingInArgs.response = RequestLoginResponse.Ok;
          return true;
        }
        return false;
      }

      /// <summary>
      /// Cancels the token source of any sign-in still in flight and drops it.
      /// </summary>
      public override void Stop(LoginState.State nextState) {
        if (null != cts) {
          cts.Cancel();
          cts = null;
        }
      }

      public override void TransitionTo(LoginState.State s, TransitionArgs a) {
        if (LoginState.State.LoggingIn == s) {
          var loggingInArgs = a as LoggingInArgs;
          if (null != loggingInArgs) {
            // A repeat login request with matching credentials is refused with SameCredentials
            // unless force is set; the running sign-in continues untouched.
            if (!loggingInArgs.force && null != credentials && credentials.Matches(loggingInArgs.credentials)) {
              loggingInArgs.response = RequestLoginResponse.SameCredentials;
              return;
            }
          }
        }
        base.TransitionTo(s, a);
      }

      private void StartSignin(LoggingInArgs a) {
        // A previous sign-in is canceled before a new one starts, so at most one token source is
        // held.
        if (null != cts) {
          cts.Cancel();
          cts = null;
        }
        this.credentials = a.credentials;
        this.opts = a.opts;

        var deviceType = api._loginLogic.deviceType;
        var settingsSuffix = api._loginLogic.settingsSuffix;

        // Device settings are keyed by server URL, device type and suffix; server "s", type "d"
        // and suffix "x" give "s_dx".
        this.deviceSettings = new DeviceSettings(api, api._storage, api.serverUrl + "_" + deviceType + settingsSuffix);
        var deviceId = deviceSettings.DeviceId;
        var apiVersion = api.ApiVersion;

        var inputArgs = new SigninIn.Args(api.serverUrl, a.credentials, opts, deviceId, deviceType, apiVersion);
        var input = new SigninIn(api, inputArgs, OnSignin);
        // Keeps the work's token source so that Stop or a newer sign-in can cancel it.
        this.cts = input.cts;
        api.RunWork(input);
      }

      private void OnSignin(SigninOut signin) {
        // The work has finished, so there is nothing left to cancel.
        this.cts = null;
        if (null == signin.exception) {
          // Success data is written into this state's LoginState first, then LoginSuccess receives
          // the same opts, connection and response.
          OnSigninOk(signin);
          var succArgs = new LoginSuccessArgs { opts = signin.opts, connection = signin.connection, responseStatus = signin.responseStatus, responseBody = signin.responseBody };
          this.sm.TransitionTo(LoginState.State.LoginSuccess, succArgs);
        } else {
          var failArgs = new LoginFailedArgs { exception = signin.exception, responseStatus = signin.responseStatus, responseBody = signin.responseBody };
          this.sm.TransitionTo(LoginState.State.LoginFailed, failArgs);
        }
      }

      private void OnSigninOk(SigninOut signin) {
        this.s.Opts = signin.opts;
        this.s._connection = signin.connection;

        // The device id is stored only when the server returned one.
        if (null != this.deviceSettings && !string.IsNullOrEmpty(signin.connection.deviceid)) {
          this.deviceSettings.SetDeviceInfo(signin.connection.deviceid);
        }

        api._connectionQualityLogic.SetRestStatus(ConnectionQuality.RestStatus.NewOk());
        this.api.connected = true;

        // With RememberMe set, the JWT returned by the server, not the credentials used to sign
        // in, is turned into credentials and handed to RememberCredentials.
        if (signin.opts.RememberMe && !string.IsNullOrEmpty(signin.connection.jwt)) {
          var creds = CredentialFactory.Jwt(signin.connection.jwt);
          if (creds != null) {
            api._loginLogic.RememberCredentials(creds);
          }
        }
      }
    }

    internal class LoginSuccess : State {
      public LoginSuccess(Api api, Fsm sm) : base(api, sm, new LoginState(LoginState.State.LoginSuccess)) {
      }

      public override bool Start(TransitionArgs a) {
        var succesArgs = a as LoginSuccessArgs;
        if (null != succesArgs) {
          this.s.Opts = succesArgs.opts;
          this.s._connection = succesArgs.connection;
          this.s.ResponseStatus = succesArgs.responseStatus;
          this.s.ResponseBody = succesArgs.responseBody;
          return true;
        }
        return false;
      }

      /// <summary>
      /// Passes the stored connection by ref, so fn can replace or modify it in place.
      /// </summary>
      public override void UpdateConnection(ActionRef<Connection> fn) {
        if (null != fn) {
          fn(ref s._connection);
        }
      }
    }

    internal class LoginFailed : State {
      public LoginFailed(Api api, Fsm sm) : base(api, sm, new LoginState(LoginState.State.LoginFailed)) {
      }

      /// <summary>
      /// Always accepts. Without LoginFailedArgs, the values from an earlier failure stay on this
      /// state's LoginState, and a null exception falls back to Exceptions.LoginFailed.
      /// </summary>
      public override bool Start(TransitionArgs a) {
        var failedArgs = a as LoginFailedArgs;
        if (null != failedArgs) {
          s.exception = failedArgs.exception;
          s.ResponseStatus = failedArgs.responseStatus;
          s.ResponseBody = failedArgs.responseBody;
        }
        api.connected = false;
        if (s.exception == null) {
          s.exception = Exceptions.LoginFailed;
        }
        return true;
      }
    }
    /// <summary>
    /// Uses the base behaviour: it accepts any start and does nothing on stop.
    /// </summary>
    internal class LoggingOut : State {
      public LoggingOut(Api api, Fsm sm) : base(api, sm, new LoginState(LoginState.State.LoggingOut)) {
      }
    }
    internal class LoggedOut : State {
      public LoggedOut(Api api, Fsm sm) : base(api, sm, new LoginState(LoginState.State.LoggedOut)) {
      }

      /// <summary>
      /// Always accepts and marks the api as disconnected.
      /// </summary>
      public override bool Start(TransitionArgs a) {
        api.connected = false;
        return true;
      }
    }
  }

  class TransitionArgs {
  }

  class LoggingInArgs : TransitionArgs {
    public ICredentials credentials;
    public LoginOpts opts;
    public bool force;

    /// <summary>
    /// Set by LoggingIn to tell the requester whether sign-in started or was skipped as a
    /// duplicate.
    /// </summary>
    public RequestLoginResponse response;
  }

  class LoginFailedArgs : TransitionArgs {
    public System.Exception exception;
    public HttpStatusCode? responseStatus;
    public JObject responseBody;
  }

  class LoginSuccessArgs : TransitionArgs {
    public LoginOpts opts;
    public Connection connection;
    public HttpStatusCode? responseStatus;
    public JObject responseBody;
  }
}
