// Stand-in for the Mixpanel Unity SDK (namespace mixpanel). Analytics are sent nowhere: the calls are kept
// in memory (token, distinct id, super properties, people properties, the tracked events with their
// properties), which is all a caller can see.
using System.Collections.Generic;

namespace mixpanel
{
    // a property value or a set of named values, as the SDK's Value
    public class Value
    {
        readonly object data;
        readonly Dictionary<string, Value> fields;

        public Value() { fields = new Dictionary<string, Value>(); }
        Value(object data) { this.data = data; }

        public Value this[string key]
        {
            get => fields != null && fields.TryGetValue(key, out var v) ? v : null;
            set => fields[key] = value;
        }
        public void Add(string key, Value value) => fields[key] = value;
        public IEnumerable<KeyValuePair<string, Value>> Properties => fields ?? new Dictionary<string, Value>();
        public override string ToString() => data?.ToString() ?? "";

        public static implicit operator Value(string v) => new Value(v);
        public static implicit operator Value(bool v) => new Value(v);
        public static implicit operator Value(int v) => new Value(v);
        public static implicit operator Value(long v) => new Value(v);
        public static implicit operator Value(float v) => new Value(v);
        public static implicit operator Value(double v) => new Value(v);
    }

    public static class Mixpanel
    {
        static readonly object gate = new object();
        static readonly Dictionary<string, Value> superProperties = new Dictionary<string, Value>();
        static readonly List<(string name, Value properties)> tracked = new List<(string, Value)>();

        public static string Token { get; private set; }
        public static string DistinctId { get; private set; }

        public static void SetToken(string token) { lock (gate) Token = token; }
        public static void Identify(string uniqueId) { lock (gate) DistinctId = uniqueId; }
        public static void Register(string key, Value value) { lock (gate) superProperties[key] = value; }
        /// <summary>
        /// The body is empty in this stub. The real SDK's ClearTimedEvents drops every timer
        /// started with StartTimedEvent.
        /// </summary>
        public static void ClearTimedEvents() { }
        public static void Track(string eventName) => Track(eventName, new Value());
        /// <summary>
        /// The stored event carries only the super properties plus the event's own properties, and
        /// the event's value wins on a shared key. The real SDK also adds its own fields, such as
        /// the token, distinct id and time, before queueing the event for sending.
        /// </summary>
        public static void Track(string eventName, Value properties)
        {
            lock (gate)
            {
                var all = new Value();
                foreach (var kv in superProperties) all[kv.Key] = kv.Value;
                foreach (var kv in properties.Properties) all[kv.Key] = kv.Value;
                tracked.Add((eventName, all));
            }
        }
        public static void Reset()
        {
            lock (gate) { DistinctId = null; superProperties.Clear(); People.Clear(); }
        }

        // what the app tracked so far (nothing leaves the process)
        public static List<(string name, Value properties)> TrackedEvents { get { lock (gate) return new List<(string, Value)>(tracked); } }

        public static class People
        {
            static readonly Dictionary<string, Value> properties = new Dictionary<string, Value>();
            internal static void Clear() { lock (gate) properties.Clear(); }
            static void Put(string key, Value v) { lock (gate) properties[key] = v; }

            public static string Email { set => Put("$email", value); }
            public static string FirstName { set => Put("$first_name", value); }
            public static string LastName { set => Put("$last_name", value); }
            public static void Set(Value props) { foreach (var kv in props.Properties) Put(kv.Key, kv.Value); }
            public static Value Get(string key) { lock (gate) return properties.TryGetValue(key, out var v) ? v : null; }
        }
    }
}
