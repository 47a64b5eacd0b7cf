/*
 * Polled timer that must have Update called regularly. While running, it fires the callback each
 * time the period has elapsed, and it stops itself once the total time since Start reaches a
 * positive stopAt.
 */
using System;
using System.Diagnostics;

namespace Wild.Timers {
  public class Repeat {
    public long stopAt { get; set; }

    public bool running { get; private set; }

    public Repeat(Action callback, long every_ms = 1000) {
      this.callback = callback;
      this.period = every_ms;
      this.stopAt = 0;
      this.running = false;
    }

    public void Start() {
      total.Stop();
      total.Reset();
      total.Start();

      stopwatch.Stop();
      stopwatch.Reset();
      stopwatch.Start();

      this.running = true;
    }

    public void Stop() {
      stopwatch.Stop();
      this.running = false;
    }

    public void Update() {
      if (!this.running)
        return;

      if (this.stopAt > 0 && this.total.ElapsedMilliseconds >= this.stopAt) {
        this.running = false;
        return;
      }

      // At most one callback fires per call, and the period restarts when it fires. With a 1000 ms
      // period, a call at 1016 ms makes the next callback due at 2016 ms or later.
      if (stopwatch.ElapsedMilliseconds >= period) {
        stopwatch.Stop();
        stopwatch.Reset();
        stopwatch.Start();
        callback();
      }
    }

    readonly Action callback;
    readonly Stopwatch stopwatch = new Stopwatch();
    readonly Stopwatch total = new Stopwatch();
    long period = 1000;
    long nextElapsed = 0;
  };
}
