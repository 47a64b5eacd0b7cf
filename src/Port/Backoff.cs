/*
 * Sleeps between retries with a delay that doubles on every Wait call, starting at 50 ms because
 * the 25 ms seed is doubled before the first sleep. The stopwatch runs only while sleeping, so the
 * limit caps the total time slept inside Wait until Reset restores both.
 */
using System.Diagnostics;
using System.Threading;

namespace Port
{
    class Backoff
    {
        long _time = 25;
        readonly long _initTime;
        readonly long _limitMs;
        readonly Stopwatch _stopwatch = new Stopwatch();

        public Backoff(long limit = 60000)
        {
            _limitMs = limit;
            _initTime = _time;
        }

        public bool Wait()
        {
            if (_stopwatch.ElapsedMilliseconds >= _limitMs)
                return false;
            _time *= 2;
            var t = _time;
            if (t > _limitMs - _stopwatch.ElapsedMilliseconds)
                t = _limitMs - _stopwatch.ElapsedMilliseconds;
            _stopwatch.Start();
			Thread.Sleep((int)t);
            _stopwatch.Stop();
            return true;
        }

        public void Reset()
        {
			_time = _initTime;
            _stopwatch.Reset();
        }
    }
}
