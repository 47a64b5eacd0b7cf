/*
 * Rate-limits a loop: each Throttle call blocks until at least the set interval has passed since
 * the previous call returned.
 */
using System.Diagnostics;
using System.Threading;

namespace Wild.Utils {
  // a simple guy to keep activities rate-limited to n Hz
  public class Throttler {
    Stopwatch stopwatch;
    long prevTicks;
    long minTicks;
    public float Milliseconds {
      set {
        // Converts milliseconds to rounded stopwatch ticks; for example, 16 ms at 10,000,000 ticks
        // per second is 160,000 ticks.
        minTicks = (long)((value / 1000.0) * Stopwatch.Frequency + 0.5);
      }
    }

    public Throttler() {
      stopwatch = Stopwatch.StartNew();
    }

    public void Throttle() {
      long ticks = stopwatch.ElapsedTicks;
      // The first call only records the time, and an unset interval never waits.
      if (prevTicks > 0) {
        var target = prevTicks + minTicks;
        while (ticks < target) {
          Thread.Sleep((int)((target - ticks)*1000/Stopwatch.Frequency));
          ticks = stopwatch.ElapsedTicks;
        }
      }
      prevTicks = ticks;
    }
  }
}
