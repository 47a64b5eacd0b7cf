// Stand-in for ZenFulcrum Embedded Browser's own JSONNode (the values passed between C# and the page's
// JavaScript) and its promise type. JSON text is parsed and written with System.Text.Json.
using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZenFulcrum.EmbeddedBrowser
{
    public class JSONNode
    {
        readonly JsonNode node;
        JSONNode(JsonNode node) { this.node = node; }

        public static JSONNode Parse(string json)
        {
            try { return new JSONNode(JsonNode.Parse(json)); }
            catch (JsonException e) { throw new SerializationException("Invalid JSON: " + e.Message); }
        }

        // an array of values, as the page hands the arguments of a call
        internal static JSONNode Array(JSONNode[] items)
        {
            var a = new JsonArray();
            foreach (var i in items) a.Add(i?.node?.DeepClone());
            return new JSONNode(a);
        }

        public string AsJSON => node == null ? "null" : node.ToJsonString();

        public JSONNode this[int index] => new JSONNode(node is JsonArray a && index >= 0 && index < a.Count ? a[index] : null);
        public JSONNode this[string key] => new JSONNode(node is JsonObject o && o.TryGetPropertyValue(key, out var v) ? v : null);

        public static implicit operator JSONNode(string value) => new JSONNode(JsonValue.Create(value));
        public static implicit operator string(JSONNode n) => n?.node is JsonValue v && v.TryGetValue(out string s) ? s : null;
        public override string ToString() => AsJSON;
    }

    public class SerializationException : Exception { public SerializationException(string message) : base(message) { } }

    public interface IPromise<T>
    {
        void Done();
    }

    // a promise settled once, by the page's answer (or the lack of one)
    public class Promise<T> : IPromise<T>
    {
        bool settled;
        T value;
        Exception error;

        public void Resolve(T result) { if (!settled) { settled = true; value = result; } }
        public void Reject(Exception ex) { if (!settled) { settled = true; error = ex; } }

        // ends the chain: a rejection nobody handled is reported, as the browser's unhandled-rejection hook does
        public void Done()
        {
            if (error != null) UnityEngine.Debug.LogWarning("Unhandled promise rejection: " + error.Message);
        }
    }
}
