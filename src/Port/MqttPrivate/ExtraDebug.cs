/*
 * Holds the parts of an MQTT debug logger: two logging styles, Full and Condensed, and a
 * background Runner that writes queued lines to Api.Logger. ThreadData is the hand-off point,
 * because producers push lines into its Shuttle and signal its event, and Runner wakes on that
 * signal to drain them. The instance registers itself as a lifecycle closer when built.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Port.Async;
using Port.Lifecycle;
using Port.Mqtt;

namespace Port.MqttPrivate
{
    internal class ExtraDebug : ICloser
    {
        public readonly bool enabled = false;

        private const long FullDuration = 4000;
        private const long CondensedDuration = 1;

        private const string stamp = "/mqtt ";

        private readonly object locker = new object();

        public ExtraDebug(Api api)
        {
            api.lifecycle.AddCloser(this, 0);
        }

        public void Close()
        {
        }

        /// <summary>
        /// Base for a logging style: Start writes a header, Log takes each entry and Stop flushes
        /// what the style has held back, all to a given destination. Full's Interval is 4000 and
        /// Condensed's is 1.
        /// </summary>
        private abstract class Logger
        {
            public readonly Port.Time.Interval interval;
            public Logger next;

            public Logger(long duration)
            {
                interval = new Time.Interval(duration);
            }

            public abstract void Start(string prefix, LogDestination dst);

            public abstract void Log(string msg, LogDestination dst);

            public abstract void Stop(LogDestination dst);
        }

        private class Full : Logger
        {
            public Full() : base(FullDuration)
            {
            }

            public override void Start(string prefix, LogDestination dst)
            {
                dst.Log(prefix + "------------------------- Full");
            }

            public override void Log(string msg, LogDestination dst)
            {
                // Full passes every entry straight through, so it keeps nothing for Stop.
                dst.Log(msg);
            }

            public override void Stop(LogDestination dst)
            {
            }
        }

        private class Condensed : Logger
        {
            private readonly Dictionary<string, long> tracker = new Dictionary<string, long>();
            private readonly StringBuilder sb = new StringBuilder();

            public Condensed() : base(CondensedDuration)
            {
            }

            public override void Start(string prefix, LogDestination dst)
            {
                dst.Log(prefix + "------------------------- Condensed");
            }

            /// <summary>
            /// Condensed treats each entry as a topic and only counts it; nothing is written until
            /// Stop.
            /// </summary>
            public override void Log(string topic, LogDestination dst)
            {
                long count;
                if (tracker.TryGetValue(topic, out count))
                {
                    tracker[topic] = count + 1;
                    return;
                }

                tracker[topic] = 1;
            }

            /// <summary>
            /// Writes one 'topic: count' line per topic as a single log entry, then clears the
            /// builder and counts so the next period starts from zero; entries a, a, b give 'a: 2'
            /// and 'b: 1'.
            /// </summary>
            public override void Stop(LogDestination dst)
            {
                foreach (var pair in tracker)
                {
                    sb.AppendLine(string.Format("{0}: {1}", pair.Key, pair.Value));
                }
                dst.Log(sb.ToString());
                sb.Clear();
                tracker.Clear();
            }
        }

        private interface LogDestination
        {
            void Log(string s);
        }

        private class ThreadData : LogDestination
        {
            public readonly CancellationTokenSource ctsource = new CancellationTokenSource();
            public readonly Shuttle<string> input = new Shuttle<string>(0);
            public readonly EventWaitHandle waiter = new AutoResetEvent(false);

            /// <summary>
            /// Queues first and signals second, so a Runner woken by the signal finds the line.
            /// </summary>
            public void Log(string s)
            {
                input.Push(s);
                waiter.Set();
            }
        }

        /// <summary>
        /// Drains queued lines, then blocks until the next signal. Cancellation is checked only
        /// after a wake-up, so a cancel is not seen until Set is called. An exception ends the loop
        /// after its message is logged.
        /// </summary>
        private static void Runner(ThreadData data)
        {
            try
            {
                var ctoken = data.ctsource.Token;
                var msgs = new List<string>();
                while (!ctoken.IsCancellationRequested)
                {
                    data.input.PopTo(msgs, true);
                    foreach (var msg in msgs)
                    {
                        Api.Logger.Log(msg);
                    }
                    data.waiter.WaitOne();
                }
            }
            catch (Exception e)
            {
                Api.Logger.Log("MqttDebug error: " + e.Message);
            }
        }

        public void Log(string msg)
        {
        }
    }
}
