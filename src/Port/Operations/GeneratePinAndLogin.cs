/*
 * Turns a generated PIN into an automatic login that retries until it succeeds or is canceled.
 * OnPin forwards the response to the caller. If the response is valid, it builds PIN credentials,
 * subscribes to login state changes and registers itself as an updater. Update waits one second in
 * the Pausing stage, then calls Connect and switches to Listening. A failed or logged-out state
 * sends it back to Pausing with the interval restarted, and success or cancellation unsubscribes
 * and removes the updater.
 */
using System;
using System.Threading;
using Port.Lifecycle;
using Port.LoginPrivate;
using Port.Time;

namespace Port.Operations {
  class GeneratePinAndLogin : IUpdater {
    enum Stages { Listening, Pausing }

    readonly CancellationToken cancelToken;
    readonly Api api;
    readonly Action<GeneratePinResponse> respFn;
    ICredentials creds;
    public readonly CancellationTokenSource cancel = new CancellationTokenSource();
    readonly Interval pausingInterval = new Interval(1000L);
    /// <summary>
    /// Starts in Pausing, so the first login attempt comes one interval after the PIN arrives.
    /// </summary>
    Stages stage = Stages.Pausing;

    internal GeneratePinAndLogin(Api api, Action<GeneratePinResponse> respFn) {
      this.api = api;
      this.respFn = respFn;
      this.cancelToken = cancel.Token;
    }

    public void OnPin(GeneratePinResponse resp) {
      if (cancelToken.IsCancellationRequested) {
        return;
      }
      if (null != respFn) {
        respFn(resp);
      }
      if (!resp.isValid) {
        return;
      }
      api._loginLogic._sm.OnLoginStateChanged += OnLoginStateChanged;
      creds = CredentialFactory.Pin(resp.pin, resp.secret);
      api.lifecycle.AddUpdater(this, 0);
      pausingInterval.Restart();
    }

    public void Update() {
      if (cancelToken.IsCancellationRequested) {
        Finished();
        return;
      }
      switch (stage) {
        case Stages.Listening:
          OnListening();
          break;
        case Stages.Pausing:
          OnPausing();
          break;
      }
    }

    void OnListening() {
    }

    void OnPausing() {
      if (!pausingInterval.IsElapsed()) {
        return;
      }
      var opts = new LoginOpts { RememberMe = true };
      api.Connect(creds, opts, false);
      stage = Stages.Listening;
    }

    void Finished() {
      api._loginLogic._sm.OnLoginStateChanged -= OnLoginStateChanged;
      api.lifecycle.RemoveUpdater(this);
    }

    void OnLoginStateChanged(LoginState s) {
      if (s.state == LoginState.State.LoginSuccess) {
        Finished();
        return;
      }
      if (s.state == LoginState.State.LoginFailed || s.state == LoginState.State.LoggedOut) {
        stage = Stages.Pausing;
        pausingInterval.Restart();
      }
    }
  }
}
