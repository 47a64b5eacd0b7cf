// Stands in for the backend's database: users, devices, teams, content, locks, assets, documents, settings, in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace StandIn.Server
{
    public class User { public string id, name, password; public JsonObject fields = new JsonObject(); public JsonObject settings = new JsonObject(); }
    public class Session { public string jwt, userid, deviceid, devicetype; }
    public class Team { public string id, name; public List<string> members = new List<string>(); public JsonObject fields = new JsonObject(); }
    public class Asset { public string id, contentType, hash; public byte[] data; }
    public class Pin { public string pin, secret, userid; }
    public class Multi { public bool log; public string id, assetid, contentType, userid; public SortedDictionary<int, byte[]> parts = new SortedDictionary<int, byte[]>(); }

    public class Store
    {
        public readonly object L = new object();
        public readonly string channel, mqttAddress;
        public Bus bus;
        public readonly Dictionary<string, User> users = new Dictionary<string, User>();
        public readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        public readonly Dictionary<string, Team> teams = new Dictionary<string, Team>();
        public readonly Dictionary<string, JsonObject> content = new Dictionary<string, JsonObject>();
        public readonly Dictionary<string, JsonObject> metadata = new Dictionary<string, JsonObject>();
        public readonly Dictionary<string, (string device, string level)> locks = new Dictionary<string, (string, string)>();
        public readonly Dictionary<string, Asset> assets = new Dictionary<string, Asset>();
        public readonly Dictionary<string, Multi> multis = new Dictionary<string, Multi>();
        public readonly Dictionary<string, Pin> pins = new Dictionary<string, Pin>();
        public readonly Dictionary<string, List<JsonObject>> documents = new Dictionary<string, List<JsonObject>>();
        public readonly Dictionary<string, JsonObject> sessionSettings = new Dictionary<string, JsonObject>();
        public readonly Dictionary<string, Dictionary<string, string>> roles = new Dictionary<string, Dictionary<string, string>>(); // contentid -> entity -> roles
        public readonly Dictionary<string, JsonObject> integrations = new Dictionary<string, JsonObject>(); // userid/key -> access
        public readonly Dictionary<string, byte[]> derivatives = new Dictionary<string, byte[]>(); // the Model Derivative service's: urn (its manifest) or urn + "\n" + derivative urn -> bytes
        public readonly List<JsonObject> activity = new List<JsonObject>();
        // what arrived for the record (jobs, logs, reports, metrics, downloads, speech, debug commands, MQTT logs): readable at /standin/record/{kind}
        public readonly Dictionary<string, List<JsonNode>> record = new Dictionary<string, List<JsonNode>>();

        public static readonly System.Text.Json.JsonSerializerOptions Opts = new System.Text.Json.JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public Store(string channel, string mqttAddress) { this.channel = channel; this.mqttAddress = mqttAddress; }

        public static string NewId(string type, int len = 18)
        {
            const string a = "abcdefghijklmnopqrstuvwxyz234567";
            var b = RandomNumberGenerator.GetBytes(len);
            var s = new string(b.Select(x => a[x & 31]).ToArray());
            return type == null ? s : type + "." + s;
        }

        public static string TypeOf(string id) { int i = id == null ? -1 : id.IndexOf('.'); return i < 0 ? "" : id.Substring(0, i); }
        public static string ReplaceType(string id, string t) { int i = id.IndexOf('.'); return i < 0 ? id : t + id.Substring(i); }

        public void Record(string kind, JsonNode n) { lock (L) { if (!record.TryGetValue(kind, out var l)) record[kind] = l = new List<JsonNode>(); l.Add(n); } }

        public User UserByName(string name) => users.Values.FirstOrDefault(u => string.Equals(u.name, name, StringComparison.OrdinalIgnoreCase));

        public static string Str(JsonNode n, string key) { var v = n?[key]; return v is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : v?.ToString(); }

        public string ParentOf(string id) => content.TryGetValue(id, out var c) ? Str(c, "wparent") : null;
        public static bool IsDeleted(JsonObject c) => (Str(c, "wparent") ?? "").StartsWith("*");

        public IEnumerable<string> Ancestors(string id)
        {
            var seen = new HashSet<string>();
            for (var p = ParentOf(id); !string.IsNullOrEmpty(p) && seen.Add(p); p = ParentOf(p.TrimStart('*'))) yield return p.TrimStart('*');
        }

        // The team whose folder holds the content (or the content is the folder)
        public Team TeamOf(string id)
        {
            foreach (var x in new[] { id }.Concat(Ancestors(id)))
                if (x.StartsWith("tf.") && teams.TryGetValue(ReplaceType(x, "t"), out var t)) return t;
            return null;
        }

        // Roles a user has on content: "rw" for the owning team's members, else what acl/roles gave on it or an ancestor
        // (roles a(dmin) and e(dit) write, v(iew) reads)
        public string Rights(string userid, string id)
        {
            if (id.StartsWith("uf.") && id == ReplaceType(userid, "uf")) return "rw";
            var t = TeamOf(id);
            if (t != null && t.members.Contains(userid)) return "rw";
            foreach (var x in new[] { id }.Concat(Ancestors(id)))
                if (roles.TryGetValue(x, out var r) && r.TryGetValue(userid, out var s))
                    return s.Split(',').Any(k => k == "a" || k == "e" || k == "admin" || k == "edit" || k == "owner") ? "rw" : "r"; // the SDK sends a/e/v
            return null;
        }

        // The MQTT notify key of content: its own or nearest ancestor's wsub/space, else its root
        public string NotifyOf(string id)
        {
            string last = id;
            foreach (var x in new[] { id }.Concat(Ancestors(id)))
            {
                if (content.TryGetValue(x, out var c) && !string.IsNullOrEmpty(Str(c, "wsub"))) return Str(c, "wsub");
                if (x.StartsWith("s.")) return x;
                last = x;
            }
            return last;
        }

        public JsonObject Out(JsonObject c, string userid)
        {
            var o = (JsonObject)c.DeepClone();
            string id = Str(c, "wid");
            var r = Rights(userid, id);
            if (r != null) o["wrights"] = r;
            o["wcc"] = Children(id).Count();
            if (metadata.TryGetValue(id, out var md)) o["wmd"] = md.DeepClone();
            return o;
        }

        public IEnumerable<JsonObject> Children(string id) =>
            content.Values.Where(c => Str(c, "wparent") == id).OrderBy(c => Str(c, "wid"), StringComparer.Ordinal);

        public static void Merge(JsonObject into, JsonObject upd)
        {
            foreach (var kv in upd.ToList())
            {
                if (kv.Key == ".del") { foreach (var k in (Str(upd, ".del") ?? "").Split(',')) into.Remove(k.Trim()); continue; }
                if (kv.Key == "wrights" || kv.Key == "wcc") continue;
                into[kv.Key] = kv.Value?.DeepClone();
            }
        }

        // A document (TypedDocument form): keys set, {"rule":"del"} removes
        public static void MergeDoc(JsonObject into, JsonObject upd)
        {
            foreach (var kv in upd.ToList())
            {
                if (kv.Value is JsonObject o && Str(o, "rule") == "del") into.Remove(kv.Key);
                else if (kv.Value is JsonObject a && a.ContainsKey("value")) { if (Str(a, "rule") != "ne" || !into.ContainsKey(kv.Key)) into[kv.Key] = a["value"]?.DeepClone(); } // a rule's value (TypedDocument.NewSet, NewNotExists)
                else into[kv.Key] = kv.Value?.DeepClone();
            }
        }

        public void Activity(string userid, string contentid, string verb)
        {
            var o = new JsonObject { ["owner"] = userid, ["wid"] = contentid, ["verb"] = verb, ["noun"] = TypeOf(contentid), ["at"] = DateTime.UtcNow.Ticks };
            var t = TeamOf(contentid);
            if (t != null) o["team"] = t.id;
            activity.Add(o);
        }
    }
}
