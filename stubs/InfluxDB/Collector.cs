// Stand-in for InfluxDB.Collector: batches the points and writes them in InfluxDB's line protocol over HTTP
// (POST <address>write?db=<database>) to the configured address, at the batch interval.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace InfluxDB.Collector.Diagnostics
{
    public static class CollectorLog
    {
        private static Action<string, Exception> _handlers;

        public static void RegisterErrorHandler(Action<string, Exception> errorHandler)
        {
            _handlers += errorHandler;
        }

        internal static void ReportError(string message, Exception exception)
        {
            _handlers?.Invoke(message, exception);
        }
    }
}

namespace InfluxDB.Collector
{
    public static class Metrics
    {
        public static MetricsCollector Collector { get; set; }

        public static void Increment(string measurement, long value = 1, IReadOnlyDictionary<string, string> tags = null)
        {
            Collector?.Increment(measurement, value, tags);
        }

        public static void Measure(string measurement, object value, IReadOnlyDictionary<string, string> tags = null)
        {
            Collector?.Measure(measurement, value, tags);
        }

        public static void Write(string measurement, IReadOnlyDictionary<string, object> fields, IReadOnlyDictionary<string, string> tags = null)
        {
            Collector?.Write(measurement, fields, tags);
        }
    }

    public class MetricsCollector : IDisposable
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private readonly Uri _writeUri;
        private readonly List<string> _lines = new List<string>();
        private readonly Timer _timer;

        internal MetricsCollector(string serverBaseAddress, string database, TimeSpan interval)
        {
            _writeUri = new Uri(new Uri(serverBaseAddress), "write?db=" + Uri.EscapeDataString(database));
            _timer = new Timer(_ => Flush(), null, interval, interval);
        }

        public void Increment(string measurement, long value = 1, IReadOnlyDictionary<string, string> tags = null)
        {
            Write(measurement, new Dictionary<string, object> { { "count", value } }, tags);
        }

        public void Measure(string measurement, object value, IReadOnlyDictionary<string, string> tags = null)
        {
            Write(measurement, new Dictionary<string, object> { { "value", value } }, tags);
        }

        public void Write(string measurement, IReadOnlyDictionary<string, object> fields, IReadOnlyDictionary<string, string> tags = null)
        {
            var sb = new StringBuilder(Escape(measurement));
            if (tags != null)
                foreach (var t in tags.Where(t => !string.IsNullOrEmpty(t.Value)).OrderBy(t => t.Key, StringComparer.Ordinal))
                    sb.Append(',').Append(Escape(t.Key)).Append('=').Append(Escape(t.Value));
            sb.Append(' ').Append(string.Join(",", fields.Select(f => Escape(f.Key) + "=" + FieldValue(f.Value))));
            long ns = (DateTime.UtcNow - DateTime.UnixEpoch).Ticks * 100;
            sb.Append(' ').Append(ns.ToString(CultureInfo.InvariantCulture));
            lock (_lines) _lines.Add(sb.ToString());
        }

        private void Flush()
        {
            string body;
            lock (_lines)
            {
                if (_lines.Count == 0) return;
                body = string.Join("\n", _lines);
                _lines.Clear();
            }
            try
            {
                var resp = Http.PostAsync(_writeUri, new StringContent(body, Encoding.UTF8)).GetAwaiter().GetResult();
                if (!resp.IsSuccessStatusCode)
                    Diagnostics.CollectorLog.ReportError("InfluxDB write failed: " + (int)resp.StatusCode, new HttpRequestException(resp.ReasonPhrase));
            }
            catch (Exception e)
            {
                Diagnostics.CollectorLog.ReportError("InfluxDB write failed", e);
            }
        }

        private static string Escape(string s)
        {
            return s.Replace("\\", "\\\\").Replace(",", "\\,").Replace("=", "\\=").Replace(" ", "\\ ");
        }

        private static string FieldValue(object v)
        {
            switch (v)
            {
                case bool b: return b ? "true" : "false";
                case int _: case long _: case short _: case byte _: case uint _:
                    return Convert.ToInt64(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) + "i";
                case float _: case double _: case decimal _:
                    return Convert.ToDouble(v, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture);
                default:
                    return "\"" + (v?.ToString() ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            }
        }

        public void Dispose()
        {
            _timer.Dispose();
            Flush();
        }
    }

    public class CollectorConfiguration
    {
        private TimeSpan _interval = TimeSpan.FromSeconds(1);
        private string _address;
        private string _database;

        public BatchConfiguration Batch { get { return new BatchConfiguration(this); } }
        public WriteToConfiguration WriteTo { get { return new WriteToConfiguration(this); } }

        public MetricsCollector CreateCollector()
        {
            return new MetricsCollector(_address, _database, _interval);
        }

        public class BatchConfiguration
        {
            private readonly CollectorConfiguration _c;
            internal BatchConfiguration(CollectorConfiguration c) { _c = c; }
            public CollectorConfiguration AtInterval(TimeSpan interval) { _c._interval = interval; return _c; }
        }

        public class WriteToConfiguration
        {
            private readonly CollectorConfiguration _c;
            internal WriteToConfiguration(CollectorConfiguration c) { _c = c; }
            /// <summary>
            /// This stub takes no username or password, unlike the library's InfluxDB method, which
            /// also accepts credentials for the server.
            /// </summary>
            public CollectorConfiguration InfluxDB(string serverBaseAddress, string database) { _c._address = serverBaseAddress; _c._database = database; return _c; }
        }
    }
}
