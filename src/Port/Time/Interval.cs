using System.Diagnostics;

namespace Port.Time
{
    /// <summary>
    /// A repeating period in milliseconds: IsElapsed() is true once the period has passed, and starts the next one.
    /// </summary>
    public class Interval
    {
        private readonly Stopwatch watch = Stopwatch.StartNew();

        public long Duration { get; set; }

        public Interval(long duration)
        {
            Duration = duration;
        }

        public bool IsElapsed()
        {
            // The next period starts when this check runs, not when the last one ended, so late
            // checks shift later periods. A Duration of zero or less is always elapsed.
            if (watch.ElapsedMilliseconds < Duration)
                return false;
            watch.Restart();
            return true;
        }

        public void Restart()
        {
            watch.Restart();
        }
    }
}
