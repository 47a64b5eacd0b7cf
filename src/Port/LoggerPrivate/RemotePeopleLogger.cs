/*
 * Throttles remote logging of people events. While enabled, it registers itself as the people
 * logic's remote logger. After forwarding each message to Api.RemoteLogger, it unregisters itself
 * and restarts a stopwatch, and Update registers it again once 5000 ms have passed.
 */
using System.Diagnostics;
using Port.Lifecycle;

namespace Port.LoggerPrivate {
  class RemotePeopleLogger : IRemoteLogger, ILogger, IUpdater {
    readonly Api api;
    readonly Stopwatch stopwatch = new Stopwatch();
    const long Duration = 5 * 1000;

    public RemotePeopleLogger(Api api) {
      this.api = api;
    }
    public void Log(string message) {
      if (null != Api.RemoteLogger) {
        Api.RemoteLogger.Log(message);
      }
      DisableLogging();
      StartTimer();
    }
    public void OnEnabled() {
      EnableLogging();
      this.api.lifecycle.AddUpdater(this, -1000);
    }
    public void OnDisabled() {
      this.api.lifecycle.RemoveUpdater(this);
      DisableLogging();
    }
    public void Update() {
      if (!stopwatch.IsRunning) {
        return;
      }
      // The stopwatch keeps running after re-enabling, so every later Update assigns the logger
      // again until the next Log restarts the timer.
      if (stopwatch.ElapsedMilliseconds >= Duration) {
        this.EnableLogging();
      }
    }
    void EnableLogging() {
      api._peopleLogic._remoteLogger = this;
    }
    void DisableLogging() {
      api._peopleLogic._remoteLogger = null;
    }
    void StartTimer() {
      stopwatch.Stop();
      stopwatch.Reset();
      stopwatch.Start();
    }
  }
}
