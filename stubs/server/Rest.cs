// Stands in for the backend's REST API (/api/v1/...) in the forms the SDK's work items send and read, and for the
// Model Derivative service's manifest and derivative downloads that the BIM 360 integration reads, plus
// /standin/... calls with which tests and people set up what a real backend's admin pages would (users, teams, an
// integration's team, PIN confirmation, licence fields, asking a user's devices for their logs) and read back what
// arrived (jobs, logs, reports, metrics).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace StandIn.Server
{
    public partial class Rest
    {
        readonly Store s;
        public Rest(Store s) { this.s = s; }

        class Reply
        {
            public int status = 200; public string body; public byte[] bytes; public string type = "application/json";
            public Dictionary<string, string> headers = new Dictionary<string, string>();
        }
        static Reply Json(JsonNode n) => new Reply { body = n?.ToJsonString(Store.Opts) ?? "null" };
        static Reply Status(int code, string message = null) => new Reply { status = code, body = new JsonObject { ["type"] = "SERVER_ERROR", ["message"] = message ?? "status " + code }.ToJsonString(Store.Opts) };
        static Reply Ok() => Json(new JsonObject { ["ok"] = true });

        class Req
        {
            public HttpContext ctx; public string[] seg; public string path; public byte[] body; public Session session;
            public string Q(string k) => ctx.Request.Query.TryGetValue(k, out var v) ? v.ToString() : null;
            public string H(string k) => ctx.Request.Headers.TryGetValue(k, out var v) ? v.ToString() : null;
            public string Text => Encoding.UTF8.GetString(body ?? new byte[0]);
            public JsonNode JsonBody { get { try { var t = Text.Trim('\0', ' ', '\n', '\r'); return t.Length == 0 ? null : JsonNode.Parse(t); } catch (Exception) { return null; } } }
            public string method => ctx.Request.Method;
        }

        public async Task Handle(HttpContext ctx)
        {
            var ms = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(ms);
            var path = Uri.UnescapeDataString(ctx.Request.Path.Value ?? "/").Trim('/');
            var r = new Req { ctx = ctx, path = path, seg = path.Split('/'), body = ms.ToArray() };
            r.session = Authenticate(r);
            Reply rep;
            try
            {
                if (ctx.WebSockets.IsWebSocketRequest) { await Speech.Serve(s, ctx); return; }
                lock (s.L) rep = Route(r);
            }
            catch (Exception ex) { rep = Status(500, ex.Message); }
            ctx.Response.StatusCode = rep.status;
            foreach (var kv in rep.headers) ctx.Response.Headers[kv.Key] = kv.Value;
            if (rep.bytes != null)
            {
                ctx.Response.ContentType = rep.type;
                await ServeBytes(ctx, rep.bytes);
            }
            else
            {
                ctx.Response.ContentType = rep.type;
                var b = Encoding.UTF8.GetBytes(rep.body ?? "");
                ctx.Response.ContentLength = b.Length;
                await ctx.Response.Body.WriteAsync(b);
            }
        }

        // Whole or ranged (Range: bytes=a-b) bytes
        static async Task ServeBytes(HttpContext ctx, byte[] data)
        {
            ctx.Response.Headers["Accept-Ranges"] = "bytes";
            ctx.Response.Headers["Content-Lengthhack"] = data.Length.ToString(); // the SDK reads the length from the response headers
            var range = ctx.Request.Headers.Range.ToString();
            long from = 0, to = data.Length - 1;
            if (range.StartsWith("bytes=") && ctx.Response.StatusCode == 200)
            {
                // Only the first range in a list such as bytes=0-9,20-29 is served, as a single
                // 206 part. An HTTP server following the range standard would either answer
                // several ranges with multipart/byteranges or ignore the header and send the whole
                // body. If-Range is never read here, so a conditional range request is always
                // answered with the range.
                var p = range.Substring(6).Split(',')[0].Split('-');
                if (p[0].Length == 0) { from = Math.Max(0, data.Length - long.Parse(p[1])); }
                else { from = long.Parse(p[0]); if (p.Length > 1 && p[1].Length > 0) to = Math.Min(to, long.Parse(p[1])); }
                if (from >= data.Length) { ctx.Response.StatusCode = 416; ctx.Response.Headers["Content-Range"] = "bytes */" + data.Length; return; }
                ctx.Response.StatusCode = 206;
                ctx.Response.Headers["Content-Range"] = "bytes " + from + "-" + to + "/" + data.Length;
            }
            ctx.Response.ContentLength = to - from + 1;
            await ctx.Response.Body.WriteAsync(data, (int)from, (int)(to - from + 1));
        }

        Session Authenticate(Req r)
        {
            string jwt = r.H("Ws-Jwt");
            if (string.IsNullOrEmpty(jwt))
            {
                foreach (var c in (r.H("Cookie") ?? "").Split(';'))
                {
                    var kv = c.Trim().Split('=', 2);
                    if (kv.Length == 2 && kv[0] == "BrilaTo-Deprecated") jwt = kv[1];
                }
            }
            lock (s.L) return !string.IsNullOrEmpty(jwt) && s.sessions.TryGetValue(jwt, out var x) ? x : null;
        }

        Reply Route(Req r)
        {
            var g = r.seg;
            if (g[0] == "standin") return Admin(r, g.Skip(1).ToArray());
            if (g[0] == "assets" && g.Length == 2) return GetAsset(r, g[1]);
            if (g[0] == "write" || (g.Length >= 3 && g[0] == "api" && g[1] == "v2" && g[2] == "write")) return Metrics(r);
            if (g.Length >= 5 && g[0] == "modelderivative" && g[1] == "v2" && g[2] == "designdata" && g[4] == "manifest") return Derivative(r, g[3], g.Length > 5 ? string.Join("/", g.Skip(5)) : null);
            if (g[0] != "api" || g.Length < 3) return Status(404);
            var rest = g.Skip(2).ToArray();
            if (rest[0] == "store" || rest[0] == "envelope") return Report(r, g[1], rest[0]);
            switch (rest[0])
            {
                case "signin": return Signin(r);
                case "pin": return PinRequest(r, rest);
                case "ping": return Json(new JsonObject { ["ok"] = true, ["time"] = DateTime.UtcNow.ToString("o") });
            }
            if (r.session == null) { s.Record("denied", new JsonObject { ["path"] = r.path, ["jwt"] = r.H("Ws-Jwt"), ["cookie"] = r.H("Cookie") }); return Status(401, "Unauthorized"); }
            var me = s.users[r.session.userid];
            switch (rest[0])
            {
                case "signout": s.sessions.Remove(r.session.jwt); return Ok();
                case "teams": return Teams(r, me, rest);
                case "members": return Members(r, me);
                case "content": return Content(r, me, rest);
                case "commands": return Commands(r, me);
                case "enterspace": return EnterSpace(r, me, rest[1]);
                case "leavespace": s.Record("leavespace", new JsonObject { ["wid"] = rest[1], ["device"] = r.session.deviceid }); return Ok();
                case "sessions": return SessionSettings(r, me, rest);
                case "documents": return Documents(r, me, string.Join("/", rest.Skip(1)));
                case "uploadfile": return UploadFile(r, me, rest.Length > 1 ? rest[1] : null);
                case "checkfiles": return CheckFiles(r);
                case "upload": return Upload(r, rest);
                case "import": s.Record("import", r.JsonBody); return Ok();
                case "users": return Users(r, me, rest);
                case "acl": return Acl(r, me, rest, false);
                case "delete": if (rest.Length > 1 && rest[1] == "acl") return Acl(r, me, rest.Skip(1).ToArray(), true); break;
                case "recents": return Recents(r, me, rest, true);
                case "activity": return Recents(r, me, rest, false);
                case "jobs": return Jobs(r, me, rest);
                case "integrations": return Integrations(r, me, rest);
                case "dbgcommand": s.Record("dbgcommand", new JsonObject { ["cmd"] = string.Join("/", rest.Skip(1)), ["user"] = me.id }); return Ok();
            }
            return Status(404);
        }

        // ---- sign-in ----

        Reply Signin(Req r)
        {
            var b = r.JsonBody as JsonObject;
            User u = null;
            string devicetype = Store.Str(b, "devicetype") ?? "sdk";
            bool remember = b?["remember_me"] is JsonValue rv && rv.TryGetValue<bool>(out var rb) && rb;
            if (b != null && b["pin"] != null)
            {
                if (!s.pins.TryGetValue(Store.Str(b, "pin"), out var p) || p.secret != Store.Str(b, "secret")) return Status(401, "Unknown PIN");
                if (p.userid == null) return Status(401, "PIN not confirmed yet");
                s.pins.Remove(p.pin);
                u = s.users[p.userid];
                devicetype = "pin";
            }
            else if (b != null && b["username"] != null)
            {
                u = s.UserByName(Store.Str(b, "username"));
                if (u == null || u.password != Store.Str(b, "password")) return Status(401, "Wrong user name or password");
            }
            else if (r.session != null) u = s.users[r.session.userid]; // remembered JWT sent as cookie
            if (u == null) return Status(401, "Unauthorized");

            var sess = new Session { jwt = Store.NewId(null, 32), userid = u.id, deviceid = Store.NewId("d", 12), devicetype = devicetype };
            s.sessions[sess.jwt] = sess;
            var host = r.ctx.Request.Host.ToString();
            var mqtt = new JsonObject { ["tcp"] = s.mqttAddress, ["url"] = s.mqttAddress, ["un"] = u.id, ["pw"] = sess.jwt, ["v"] = "v1" };
            var o = new JsonObject
            {
                ["channel"] = s.channel,
                ["user"] = UserJson(u),
                ["jwt"] = sess.jwt,
                ["device"] = new JsonObject { ["id"] = sess.deviceid, ["type"] = devicetype },
                ["mqtt"] = mqtt.DeepClone(),
                ["remember_me"] = remember,
                ["microservices"] = new JsonObject { ["protocols"] = new JsonArray("ws/" + host) },
                ["features"] = new JsonArray("rangedassets"),
            };
            var filter = (r.Q("filter") ?? "").Split(',');
            if (filter.Contains("teams")) o["teams"] = new JsonArray(s.teams.Values.Where(t => t.members.Contains(u.id)).Select(t => (JsonNode)TeamJson(t)).ToArray());
            if (filter.Contains("integrations")) o["integrations"] = new JsonArray(s.integrations.Where(kv => kv.Key.StartsWith(u.id + "/")).Select(kv => (JsonNode)kv.Key.Split('/')[1]).ToArray());
            if ((r.Q("want") ?? "").Split(',').Contains("assets"))
            {
                var secure = new JsonObject
                {
                    ["assets"] = new JsonObject { ["url"] = "http://" + host + "/assets/{assetid}", ["multimin"] = 1024 * 1024, ["max_file_size"] = 512L * 1024 * 1024 },
                    ["mqtt"] = mqtt.DeepClone(),
                    ["jwt"] = sess.jwt,
                };
                o["bitrot"] = Encrypt(secure.ToJsonString(Store.Opts), SecureKey(u.id));
            }
            else o["wasseturl"] = "http://" + host + "/assets/{assetid}";
            return Json(o);
        }

        // The secure block: base64(IV + AES-CBC), keyed by the user id less its type, repeated to 32 chars
        static string SecureKey(string userid) { var p = userid.Substring(2); var k = p; while (k.Length < 32) k += p; return k.Substring(0, 32); }
        static string Encrypt(string text, string key)
        {
            using var aes = Aes.Create();
            aes.Key = Encoding.ASCII.GetBytes(key);
            var iv = RandomNumberGenerator.GetBytes(16);
            var c = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), iv, PaddingMode.PKCS7);
            return Convert.ToBase64String(iv.Concat(c).ToArray());
        }

        JsonObject UserJson(User u)
        {
            var o = new JsonObject { ["wid"] = u.id, ["wname"] = u.name };
            foreach (var kv in u.fields) o[kv.Key] = kv.Value?.DeepClone();
            return o;
        }

        JsonObject TeamJson(Team t)
        {
            var o = new JsonObject { ["wid"] = t.id, ["wname"] = t.name, ["wcontent"] = Store.ReplaceType(t.id, "tf") };
            foreach (var kv in t.fields) o[kv.Key] = kv.Value?.DeepClone(); // licence/status fields only when a call set them
            return o;
        }

        Reply PinRequest(Req r, string[] rest)
        {
            if (rest.Length < 2 || rest[1] != "request") return Status(404);
            var p = new Pin { pin = RandomNumberGenerator.GetInt32(100000, 999999).ToString(), secret = Store.NewId(null, 24), userid = r.session?.userid };
            s.pins[p.pin] = p;
            return Json(new JsonObject { ["pin"] = p.pin, ["secret"] = p.secret });
        }

        // ---- teams ----

        Reply Teams(Req r, User me, string[] rest)
        {
            var mine = s.teams.Values.Where(t => t.members.Contains(me.id));
            if (rest.Length > 1) mine = mine.Where(t => t.id == rest[1]);
            var f = r.Q("filter");
            if (f == "integrations") mine = mine.Where(t => t.fields["wfeatures"] != null);
            return Json(new JsonArray(mine.Select(t => (JsonNode)TeamJson(t)).ToArray()));
        }

        Reply Members(Req r, User me)
        {
            if (!s.teams.TryGetValue(r.Q("teamid") ?? "", out var t) || !t.members.Contains(me.id)) return Status(403, "Not a member");
            return Json(new JsonArray(t.members.Select(id => (JsonNode)UserJson(s.users[id])).ToArray()));
        }

        // ---- content ----

        bool CanRead(User me, string id) => s.Rights(me.id, id) != null;
        bool CanWrite(User me, string id) => (s.Rights(me.id, id) ?? "").Contains("w");

        Reply Content(Req r, User me, string[] rest)
        {
            if (rest.Length < 2) return Status(400);
            var id = rest[1];
            if (rest.Length > 2 && rest[2] == "thumbnail")
            {
                if (!s.content.TryGetValue(id, out var tc) || !CanRead(me, id)) return Status(404);
                var a = Store.Str(tc["wref-thumbnail"], "wref");
                if (a == null || !s.assets.TryGetValue(a, out var asset)) return Status(404);
                return new Reply { bytes = asset.data, type = asset.contentType ?? "application/octet-stream" };
            }
            if (rest.Length > 2 && rest[2] == "search")
            {
                if (!CanRead(me, id)) return Status(404);
                var pat = r.Q("name_has") ?? "";
                var found = s.content.Values.Where(c => !Store.IsDeleted(c) && (Store.Str(c, "wname") ?? "").Contains(pat, StringComparison.OrdinalIgnoreCase)
                    && s.Ancestors(Store.Str(c, "wid")).Contains(id)).OrderBy(c => Store.Str(c, "wid"), StringComparer.Ordinal);
                return Json(new JsonObject { ["content"] = new JsonArray(found.Select(c => (JsonNode)s.Out(c, me.id)).ToArray()) });
            }
            if (id.StartsWith("uf.") && !s.content.ContainsKey(id) && id == Store.ReplaceType(me.id, "uf"))
                s.content[id] = new JsonObject { ["wid"] = id, ["wname"] = me.name, ["wparent"] = "root" };
            if (!s.content.TryGetValue(id, out var c) || !CanRead(me, id)) return Status(404, "No such content");
            switch (r.Q("filter"))
            {
                case "children":
                    {
                        var all = s.Children(id).ToList();
                        var start = r.Q("startkey");
                        if (!string.IsNullOrEmpty(start)) all = all.Where(x => string.CompareOrdinal(Store.Str(x, "wid"), start) > 0).ToList();
                        int limit = int.TryParse(r.Q("limit"), out var l) && l > 0 ? l : all.Count;
                        var page = all.Take(limit).ToList();
                        var rep = Json(new JsonArray(page.Select(x => (JsonNode)s.Out(x, me.id)).ToArray()));
                        if (all.Count > page.Count) rep.headers["Ws-Last-Key"] = Store.Str(page.Last(), "wid");
                        return rep;
                    }
                case "link":
                    {
                        var src = Store.Str(c, "wsrc");
                        if (string.IsNullOrEmpty(src) || !s.content.TryGetValue(src, out var target)) return Json(new JsonArray());
                        return Json(new JsonArray(s.Out(target, me.id)));
                    }
            }
            return Json(new JsonArray(s.Out(c, me.id)));
        }

        Reply EnterSpace(Req r, User me, string id)
        {
            if (!s.content.TryGetValue(id, out var c) || Store.IsDeleted(c) || !CanRead(me, id)) return Status(404, "No such space");
            var parents = s.Ancestors(id).Where(p => s.content.ContainsKey(p)).Select(p => (JsonNode)s.Out(s.content[p], me.id)).ToArray();
            s.Activity(me.id, id, "visited");
            s.Record("enterspace", new JsonObject { ["wid"] = id, ["device"] = r.session.deviceid, ["mode"] = r.H("Ws-Mode") });
            var o = new JsonObject { ["space"] = s.Out(c, me.id), ["parents"] = new JsonArray(parents) };
            if (s.sessionSettings.TryGetValue(id, out var ss)) o["session"] = ss.DeepClone();
            return Json(o);
        }

        Reply SessionSettings(Req r, User me, string[] rest)
        {
            if (rest.Length < 3 || rest[2] != "settings") return Status(404);
            var id = rest[1];
            if (!s.content.ContainsKey(id) || !CanRead(me, id)) return Status(404);
            if (!s.sessionSettings.TryGetValue(id, out var doc)) s.sessionSettings[id] = doc = new JsonObject();
            if (r.method == "PUT" || r.method == "POST")
            {
                if (r.JsonBody is JsonObject upd) Store.MergeDoc(doc, upd);
                s.bus.Publish("space1/" + id + "/session", doc.ToJsonString(Store.Opts));
            }
            return Json(doc);
        }

        // ---- commands ----

        Reply Commands(Req r, User me)
        {
            if (r.JsonBody is not JsonArray cmds) return Status(400, "Bad request");
            var dev = r.session.deviceid;
            var meta = Bus.Meta(dev);
            var pub = new List<(string topic, string payload)>();
            foreach (var cmd in cmds.OfType<JsonObject>())
            {
                foreach (var kv in cmd)
                {
                    var tag = kv.Key.Split(';');
                    var o = kv.Value as JsonObject;
                    var id = Store.Str(o, "wid");
                    switch (tag[0])
                    {
                        case "pc":
                        case "bi":
                            {
                                var parent = Store.Str(o, "wparent");
                                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(parent)) return Status(400, "Bad request");
                                if (s.content.ContainsKey(id)) return Status(409, "Exists");
                                if (parent != "root" && !CanWrite(me, parent)) return Status(403, "Not allowed");
                                var c = (JsonObject)o.DeepClone();
                                c.Remove("wrights");
                                c["wcreated"] = DateTime.UtcNow.ToString("o");
                                c["wcreator"] = me.id;
                                var imp = r.Q("wimporttag");
                                if (!string.IsNullOrEmpty(imp)) c["wimporttag"] = imp;
                                s.content[id] = c;
                                s.Activity(me.id, id, "created");
                                pub.Add(("content/" + s.NotifyOf(id) + "/s/create/" + id + "/" + meta, c.ToJsonString(Store.Opts)));
                                break;
                            }
                        case "uc":
                            {
                                if (!s.content.TryGetValue(id ?? "", out var c) || Store.IsDeleted(c)) return Status(404, "No such content");
                                if (!CanWrite(me, id)) return Status(403, "Not allowed");
                                if (LockedByOther(id, dev)) return Status(423, "Locked");
                                var upd = (JsonObject)o.DeepClone();
                                var moved = Store.Str(upd, "wparent");
                                if (moved != null && moved != Store.Str(c, "wparent") && !CanWrite(me, moved)) return Status(403, "Not allowed");
                                Store.Merge(c, upd);
                                s.Activity(me.id, id, "updated");
                                pub.Add(("content/" + s.NotifyOf(id) + "/s/upd/" + id + "/" + meta, o.ToJsonString(Store.Opts)));
                                break;
                            }
                        case "dc":
                        case "udc":
                            {
                                if (!s.content.TryGetValue(id ?? "", out var c)) return Status(404, "No such content");
                                if (!CanWrite(me, id)) return Status(403, "Not allowed");
                                bool del = tag[0] == "dc";
                                if (del == Store.IsDeleted(c)) break;
                                if (del && LockedByOther(id, dev)) return Status(423, "Locked");
                                var p = Store.Str(c, "wparent") ?? "";
                                c["wparent"] = del ? "*" + p : p.TrimStart('*');
                                s.Activity(me.id, id, del ? "deleted" : "undeleted");
                                pub.Add(("content/" + s.NotifyOf(id) + "/s/" + (del ? "del" : "udel") + "/" + id + "/" + meta, ""));
                                break;
                            }
                        case "cc":
                            {
                                var src = Store.Str(o, "src"); var dst = Store.Str(o, "dst");
                                if (!s.content.TryGetValue(src ?? "", out var sc) || Store.IsDeleted(sc)) return Status(404, "No such content");
                                if (!CanRead(me, src) || !CanWrite(me, dst)) return Status(403, "Not allowed");
                                Copy(me, sc, dst, o["content"] as JsonObject, meta, pub);
                                break;
                            }
                        case "l":
                            {
                                bool force = tag.Contains("force");
                                var level = Store.Str(o, "level") ?? "";
                                if (!s.locks.TryGetValue(id ?? "", out var held) || held.device == dev || force || !s.sessions.Values.Any(x => x.deviceid == held.device))
                                {
                                    s.locks[id] = (dev, level);
                                    held = (dev, level);
                                }
                                // the lock report goes out either way: a refused requester learns who holds it
                                pub.Add(("content/" + s.NotifyOf(id) + "/s/lock/" + id + "/" + held.level + "/" + Bus.Meta(held.device), ""));
                                break;
                            }
                        case "ul":
                            {
                                if (s.locks.TryGetValue(id ?? "", out var held) && held.device == dev)
                                {
                                    s.locks.Remove(id);
                                    pub.Add(("content/" + s.NotifyOf(id) + "/s/unlock/" + id + "/" + meta, ""));
                                }
                                break;
                            }
                        case "a":
                            if (LockedByOther(id, dev)) return Status(423, "Locked");
                            break;
                        case "md":
                            {
                                if (o?["adds"] is JsonObject adds)
                                    foreach (var a in adds)
                                    {
                                        if (!s.metadata.TryGetValue(a.Key, out var md)) s.metadata[a.Key] = md = new JsonObject();
                                        if (a.Value is JsonObject m) foreach (var x in m) md[x.Key] = x.Value?.DeepClone();
                                        var owner = a.Key.Contains('_') ? a.Key.Substring(0, a.Key.IndexOf('_')) : a.Key;
                                        pub.Add(("content/" + s.NotifyOf(owner) + "/s/setmd/" + a.Key + "/" + meta, new JsonObject { ["wid"] = a.Key, ["wmd"] = md.DeepClone() }.ToJsonString(Store.Opts)));
                                    }
                                break;
                            }
                        case "ei":
                            pub.Add(("content/" + s.NotifyOf(id) + "/s/refresh", new JsonArray(id).ToJsonString(Store.Opts)));
                            break;
                        case "ci":
                            {
                                var tagv = Store.Str(o, "wimporttag");
                                foreach (var c in s.content.Values.Where(c => Store.Str(c, "wimporttag") == tagv && s.Ancestors(Store.Str(c, "wid")).Contains(id)).ToList())
                                {
                                    var cid = Store.Str(c, "wid");
                                    c["wparent"] = "*" + Store.Str(c, "wparent");
                                    pub.Add(("content/" + s.NotifyOf(id) + "/s/del/" + cid + "/" + meta, ""));
                                }
                                break;
                            }
                        default:
                            return Status(400, "Unknown command " + kv.Key);
                    }
                }
            }
            foreach (var p in pub) s.bus.Publish(p.topic, p.payload);
            return Ok();
        }

        bool LockedByOther(string id, string dev) => id != null && s.locks.TryGetValue(id, out var h) && h.device != dev && s.sessions.Values.Any(x => x.deviceid == h.device);

        void Copy(User me, JsonObject src, string dst, JsonObject over, string meta, List<(string, string)> pub)
        {
            var sid = Store.Str(src, "wid");
            var c = (JsonObject)src.DeepClone();
            var nid = Store.Str(over, "wid") ?? Store.NewId(Store.TypeOf(sid));
            if (over != null) Store.Merge(c, over);
            c["wid"] = nid; c["wparent"] = dst; c["wcreated"] = DateTime.UtcNow.ToString("o"); c["wcreator"] = me.id; c["wcopyof"] = sid;
            s.content[nid] = c;
            s.Activity(me.id, nid, "created");
            pub.Add(("content/" + s.NotifyOf(nid) + "/s/create/" + nid + "/" + meta, c.ToJsonString(Store.Opts)));
            foreach (var child in s.Children(sid).ToList()) Copy(me, child, nid, null, meta, pub);
        }

        // ---- documents ----

        // A document lives at its trail: POSTed to T with wid W it is at T/W; GET T answers [the document at T]
        Reply Documents(Req r, User me, string trail)
        {
            if (string.IsNullOrEmpty(trail)) return Status(400);
            if (r.method == "POST")
            {
                if (r.JsonBody is not JsonArray docs) return Status(400, "Bad request");
                foreach (var d in docs.OfType<JsonObject>())
                {
                    var wid = Store.Str(d, "wid");
                    if (string.IsNullOrEmpty(wid)) return Status(400, "Document without wid");
                    s.documents[me.id + "/" + trail + "/" + wid] = new List<JsonObject> { (JsonObject)d.DeepClone() };
                }
                return Ok();
            }
            if (!s.documents.TryGetValue(me.id + "/" + trail, out var list)) return Status(404, "No such document");
            return Json(new JsonArray(list.Select(d => (JsonNode)d.DeepClone()).ToArray()));
        }

        // ---- files ----

        // WebClient.UploadFile sends multipart/form-data; UploadData sends the bytes as they are
        static byte[] FileBytes(Req r)
        {
            var ct = r.ctx.Request.ContentType ?? "";
            int bi = ct.IndexOf("boundary=");
            if (!ct.StartsWith("multipart/form-data") || bi < 0) return r.body;
            var boundary = Encoding.ASCII.GetBytes("--" + ct.Substring(bi + 9).Trim('"'));
            var b = r.body;
            int start = IndexOf(b, boundary, 0);
            if (start < 0) return b;
            int headEnd = IndexOf(b, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
            int end = IndexOf(b, Encoding.ASCII.GetBytes("\r\n").Concat(boundary).ToArray(), headEnd + 4);
            if (headEnd < 0 || end < 0) return b;
            return b.Skip(headEnd + 4).Take(end - headEnd - 4).ToArray();
        }
        static int IndexOf(byte[] h, byte[] n, int from)
        {
            for (int i = Math.Max(0, from); i <= h.Length - n.Length; i++)
            {
                int j = 0; while (j < n.Length && h[i + j] == n[j]) j++;
                if (j == n.Length) return i;
            }
            return -1;
        }

        Asset NewAsset(byte[] data, string ext, string contentType, string hash)
        {
            ext = (ext ?? "").TrimStart('.');
            if (ext.Length == 0) ext = contentType switch { "image/png" => "png", "image/jpeg" => "jpg", _ => "" }; // the SDK sends a known type instead of the extension
            var a = new Asset { id = Store.NewId("a") + (ext.Length > 0 ? "." + ext : ""), data = data, contentType = contentType ?? ContentTypeOf(ext), hash = hash ?? Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant() };
            s.assets[a.id] = a;
            return a;
        }
        static string ContentTypeOf(string ext) => ext switch { "png" => "image/png", "jpg" or "jpeg" => "image/jpeg", "txt" or "log" => "text/plain", "json" => "application/json", "wav" => "audio/wav", _ => "application/octet-stream" };
        static JsonObject AssetJson(Asset a) => new JsonObject { ["wid"] = a.id, ["whash"] = a.hash, ["wct"] = a.contentType, ["wsize"] = a.data.Length };

        Reply UploadFile(Req r, User me, string target)
        {
            var data = FileBytes(r);
            if (string.IsNullOrEmpty(target))
            {
                var a = NewAsset(data, r.H("Ws-Ext"), r.H("Ws-Content-Type"), r.H("Ws-Hash"));
                if (r.Q("log") == "true") s.Record("log", new JsonObject { ["asset"] = a.id, ["user"] = me.id, ["text"] = LogText(data) });
                return Json(AssetJson(a));
            }
            // contentid_key: the asset becomes the content's ref "key"
            int u = target.LastIndexOf('_');
            if (u < 0) return Status(400, "Bad request");
            string cid = target.Substring(0, u), key = target.Substring(u + 1);
            if (!s.content.TryGetValue(cid, out var c) || Store.IsDeleted(c)) return Status(404, "No such content");
            if (!CanWrite(me, cid)) return Status(403, "Not allowed");
            var asset = NewAsset(data, r.H("Ws-Ext"), null, null);
            var reference = new JsonObject { ["wref"] = asset.id, ["wtag"] = key };
            var name = r.H("Ws-Filename");
            if (!string.IsNullOrEmpty(name)) reference["wname"] = name;
            var md = r.H("Ws-Metadata");
            if (!string.IsNullOrEmpty(md)) { try { reference["wmd"] = JsonNode.Parse(md); } catch (Exception) { } }
            c["wref-" + key] = reference;
            var upd = new JsonObject { ["wid"] = cid, ["wref-" + key] = reference.DeepClone() };
            s.bus.Publish("content/" + s.NotifyOf(cid) + "/s/upd/" + cid + "/" + Bus.Meta(r.session.deviceid), upd.ToJsonString(Store.Opts));
            return Json(upd);
        }

        // A device's log upload: text, or a zip of text files
        static string LogText(byte[] data)
        {
            if (data.Length < 4 || data[0] != 'P' || data[1] != 'K') return Encoding.UTF8.GetString(data);
            try
            {
                using var zip = new System.IO.Compression.ZipArchive(new MemoryStream(data));
                return string.Concat(zip.Entries.Select(e => { using var rd = new StreamReader(e.Open()); return rd.ReadToEnd(); }));
            }
            catch (Exception) { return Encoding.UTF8.GetString(data); }
        }

        Reply CheckFiles(Req r)
        {
            var hashes = (r.JsonBody?["hashes"] as JsonArray)?.Select(h => h?.ToString()).ToList() ?? new List<string>();
            var found = hashes.Select(h => s.assets.Values.FirstOrDefault(a => a.hash == h)).Select(a => a == null ? (JsonNode)new JsonObject() : AssetJson(a)).ToArray();
            return Json(new JsonObject { ["assets"] = new JsonArray(found) });
        }

        Reply Upload(Req r, string[] rest)
        {
            switch (rest.Length > 1 ? rest[1] : "")
            {
                case "begin":
                    {
                        var b = r.JsonBody;
                        var ext = Store.Str(b, "content_ext") ?? "";
                        var m = new Multi { log = r.Q("log") == "true", userid = r.session.userid, id = Store.NewId("mu"), assetid = Store.NewId("a") + (ext.Length > 0 ? "." + ext.TrimStart('.') : ""), contentType = Store.Str(b, "content_type") ?? ContentTypeOf(ext.TrimStart('.')) };
                        s.multis[m.id] = m;
                        return Json(new JsonObject { ["multiid"] = m.id, ["assetid"] = m.assetid, ["content_type"] = m.contentType });
                    }
                case "part":
                    {
                        if (!s.multis.TryGetValue(r.H("Ws-Multi-Id") ?? "", out var m) || m.assetid != r.H("Ws-Asset-Id")) return Status(404);
                        int i = int.Parse(r.H("Ws-Index") ?? "0");
                        m.parts[i] = r.body;
                        return Json(new JsonObject { ["partid"] = m.id + ":" + i });
                    }
                case "end":
                    {
                        var b = r.JsonBody;
                        if (!s.multis.TryGetValue(Store.Str(b, "multiid") ?? "", out var m)) return Status(404);
                        var ids = (b["parts"] as JsonArray)?.Select(x => x.ToString()).ToList() ?? new List<string>();
                        var data = ids.SelectMany(p => m.parts[int.Parse(p.Substring(p.LastIndexOf(':') + 1))]).ToArray();
                        var a = new Asset { id = m.assetid, contentType = m.contentType, data = data, hash = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant() };
                        s.assets[a.id] = a;
                        s.multis.Remove(m.id);
                        if (m.log) s.Record("log", new JsonObject { ["asset"] = a.id, ["user"] = m.userid, ["text"] = LogText(data) });
                        return Json(AssetJson(a));
                    }
            }
            return Status(404);
        }

        Reply GetAsset(Req r, string id)
        {
            if (!s.assets.TryGetValue(id, out var a)) return Status(404);
            if (r.method == "GET") s.Record("downloads", new JsonObject { ["asset"] = id, ["range"] = r.H("Range") });
            return new Reply { bytes = a.data, type = a.contentType ?? "application/octet-stream" };
        }

        // ---- users, sharing, recents, jobs, integrations ----

        Reply Users(Req r, User me, string[] rest)
        {
            if (rest.Length > 2 && rest[1] == "me" && rest[2] == "settings")
            {
                if (r.method == "POST" || r.method == "PUT") { if (r.JsonBody is JsonObject upd) Store.MergeDoc(me.settings, upd); return Ok(); }
                var items = r.Q("items");
                if (string.IsNullOrEmpty(items)) return Json(me.settings.DeepClone());
                var o = new JsonObject();
                foreach (var k in items.Split(',')) if (me.settings.ContainsKey(k)) o[k] = me.settings[k].DeepClone();
                return Json(o);
            }
            if (rest.Length > 1)
            {
                var id = rest[1] == "me" ? me.id : rest[1];
                if (!s.users.TryGetValue(id, out var u)) return Status(404);
                if (r.method == "POST")
                {
                    if (u != me) return Status(403, "Not allowed");
                    if (r.JsonBody is JsonObject upd) foreach (var kv in upd) if (kv.Key != "wid" && kv.Key != "wname") u.fields[kv.Key] = kv.Value?.DeepClone();
                    s.bus.Publish("entity/" + u.id + "/upd", UserJson(u).ToJsonString(Store.Opts));
                }
                return Json(UserJson(u));
            }
            return Status(404);
        }

        Reply Acl(Req r, User me, string[] rest, bool delete)
        {
            // acl/roles/{entity}/{content}[?roles=a,b]
            if (rest.Length < 4 || rest[1] != "roles") return Status(404);
            string entity = rest[2], cid = rest[3];
            if (!s.content.ContainsKey(cid) || !CanWrite(me, cid)) return Status(403, "Not allowed");
            if (!s.roles.TryGetValue(cid, out var m)) s.roles[cid] = m = new Dictionary<string, string>();
            if (delete) m.Remove(entity); else m[entity] = r.Q("roles") ?? "";
            if (!delete) s.Activity(me.id, cid, "shared");
            var t = s.TeamOf(cid);
            if (t != null) s.bus.Publish("entity/" + t.id + "/share", new JsonArray(cid).ToJsonString(Store.Opts));
            s.bus.Publish("entity/" + entity + "/rc/" + cid, "");
            return Ok();
        }

        Reply Recents(Req r, User me, string[] rest, bool recents)
        {
            var owner = rest.Length > 1 && rest[1].Length > 0 && rest[1] != "me" ? rest[1] : me.id;
            IEnumerable<JsonObject> a = s.activity;
            a = a.Where(x => Store.Str(x, "owner") == owner || !recents);
            if (r.Q("team") != null) a = a.Where(x => Store.Str(x, "team") == r.Q("team"));
            if (r.Q("verb") != null) a = a.Where(x => Store.Str(x, "verb") == r.Q("verb"));
            if (r.Q("noun") != null) a = a.Where(x => Store.Str(x, "noun") == r.Q("noun"));
            var ids = new List<string>();
            foreach (var x in a.Reverse()) { var id = Store.Str(x, "wid"); if (!ids.Contains(id)) ids.Add(id); }
            var list = ids.Where(id => s.content.TryGetValue(id, out var c) && !Store.IsDeleted(c) && CanRead(me, id)).Select(id => (JsonNode)s.Out(s.content[id], me.id));
            if (int.TryParse(r.Q("limit"), out var l) && l > 0) list = list.Take(l);
            return Json(new JsonArray(list.ToArray()));
        }

        Reply Jobs(Req r, User me, string[] rest)
        {
            if (rest.Length < 2 || r.method != "POST") return Status(404);
            var job = new JsonObject { ["queue"] = rest[1], ["user"] = me.id, ["payload"] = r.JsonBody?.DeepClone(), ["jobid"] = Store.NewId("j") };
            s.Record("jobs", job);
            return Json(new JsonObject { ["jobid"] = job["jobid"]!.ToString() });
        }

        Reply Integrations(Req r, User me, string[] rest)
        {
            if (rest.Length < 3) return Status(404);
            var key = rest[1];
            switch (rest[2])
            {
                case "access":
                    if (!s.integrations.TryGetValue(me.id + "/" + key, out var acc)) return Status(404, "Not connected");
                    return Json(acc.DeepClone());
                case "content":
                    {
                        if (!s.integrations.ContainsKey(me.id + "/" + key)) return Status(404, "Not connected");
                        var b = r.JsonBody as JsonObject;
                        s.Record("integrations", new JsonObject { ["key"] = key, ["user"] = me.id, ["body"] = b?.DeepClone() });
                        return Json(b?.DeepClone() ?? new JsonObject());
                    }
            }
            return Status(404);
        }

        // ---- the Model Derivative service (BIM 360's): GET .../designdata/{urn}/manifest[/{derivative urn}] with an integration's access token ----

        static string DerivativeKey(string urn, string file) => file == null ? urn : urn + "\n" + file;

        Reply Derivative(Req r, string urn, string file)
        {
            var auth = r.H("Authorization") ?? "";
            var token = auth.StartsWith("Bearer ") ? auth.Substring(7) : null;
            if (r.method != "GET") return Status(405);
            // Any bearer token equal to some stored integration's access_token is accepted, with
            // no check of scope, expiry or whose integration it is, and the urn is used only as a
            // lookup key. Autodesk's Model Derivative service checks the OAuth token and its
            // scopes and answers 401 or 403 when they do not fit.
            if (string.IsNullOrEmpty(token) || !s.integrations.Values.Any(a => Store.Str(a, "access_token") == token)) return Status(401, "Unauthorized");
            if (!s.derivatives.TryGetValue(DerivativeKey(urn, file), out var data)) return Status(404);
            return new Reply { bytes = data, type = file == null ? "application/json" : "application/octet-stream" };
        }

        // ---- reports (Sentry's store/envelope) and metrics (InfluxDB line protocol) ----

        Reply Report(Req r, string project, string kind)
        {
            // Every project id and body is recorded as it arrives, with no check of the client key
            // in X-Sentry-Auth or sentry_key and no parsing of the event or envelope. Sentry
            // rejects an unknown key or a malformed payload with an error status.
            s.Record("reports", new JsonObject { ["project"] = project, ["kind"] = kind, ["body"] = Inflate(r) });
            // The answer carries a fresh random id rather than the event_id from the payload,
            // which Sentry echoes back, so a client comparing the two will find they differ.
            return Json(new JsonObject { ["id"] = Guid.NewGuid().ToString("N") });
        }

        static string Inflate(Req r)
        {
            var enc = r.H("Content-Encoding") ?? "";
            try
            {
                if (enc.Contains("gzip")) { using var z = new System.IO.Compression.GZipStream(new MemoryStream(r.body), System.IO.Compression.CompressionMode.Decompress); using var o = new MemoryStream(); z.CopyTo(o); return Encoding.UTF8.GetString(o.ToArray()); }
                if (enc.Contains("deflate")) { using var z = new System.IO.Compression.ZLibStream(new MemoryStream(r.body), System.IO.Compression.CompressionMode.Decompress); using var o = new MemoryStream(); z.CopyTo(o); return Encoding.UTF8.GetString(o.ToArray()); }
            }
            catch (Exception) { }
            return r.Text;
        }

        /// <summary>
        /// Lines are recorded as sent, without parsing, so malformed line protocol still gets 204,
        /// where InfluxDB answers such a write with 400. No token is read, and a missing db or
        /// bucket is stored as null, where InfluxDB 1 requires db and InfluxDB 2 requires bucket,
        /// org and a token.
        /// </summary>
        Reply Metrics(Req r)
        {
            foreach (var line in Inflate(r).Split('\n', StringSplitOptions.RemoveEmptyEntries))
                s.Record("metrics", new JsonObject { ["db"] = r.Q("db") ?? r.Q("bucket"), ["line"] = line });
            return new Reply { status = 204, body = "" };
        }

        // ---- set-up and read-back for tests and people ----

        Reply Admin(Req r, string[] g)
        {
            var b = r.JsonBody as JsonObject;
            switch (g.Length > 0 ? g[0] : "")
            {
                case "users":
                    {
                        var name = Store.Str(b, "username");
                        if (string.IsNullOrEmpty(name) || s.UserByName(name) != null) return Status(409, "User name taken or missing");
                        var u = new User { id = Store.NewId("u"), name = name, password = Store.Str(b, "password") ?? "" };
                        if (b["fields"] is JsonObject f) foreach (var kv in f) u.fields[kv.Key] = kv.Value?.DeepClone();
                        s.users[u.id] = u;
                        return Json(UserJson(u));
                    }
                case "teams":
                    {
                        // an integration's team (e.g. a cloud drive's) has the integration's key in its id: t.{key}-{id}
                        var key = Store.Str(b, "integration");
                        var t = new Team { id = string.IsNullOrEmpty(key) ? Store.NewId("t") : "t." + key + "-" + Store.NewId(null), name = Store.Str(b, "name") ?? "team" };
                        foreach (var m in (b["members"] as JsonArray) ?? new JsonArray()) if (s.users.ContainsKey(m.ToString())) t.members.Add(m.ToString());
                        if (b["fields"] is JsonObject f) foreach (var kv in f) t.fields[kv.Key] = kv.Value?.DeepClone();
                        s.teams[t.id] = t;
                        var tf = Store.ReplaceType(t.id, "tf");
                        s.content[tf] = new JsonObject { ["wid"] = tf, ["wname"] = t.name, ["wparent"] = "root" };
                        return Json(TeamJson(t));
                    }
                case "members":
                    {
                        if (!s.teams.TryGetValue(Store.Str(b, "teamid") ?? "", out var t) || !s.users.ContainsKey(Store.Str(b, "userid") ?? "")) return Status(404);
                        var uid = Store.Str(b, "userid");
                        if (Store.Str(b, "remove") == "true") t.members.Remove(uid); else if (!t.members.Contains(uid)) t.members.Add(uid);
                        return Json(TeamJson(t));
                    }
                case "pin":
                    {
                        // what the web page does when a signed-in person types the PIN a device shows
                        if (!s.pins.TryGetValue(Store.Str(b, "pin") ?? "", out var p) || !s.users.ContainsKey(Store.Str(b, "userid") ?? "")) return Status(404);
                        p.userid = Store.Str(b, "userid");
                        return Ok();
                    }
                case "integrations":
                    {
                        var uid = Store.Str(b, "userid"); var key = Store.Str(b, "key");
                        if (uid == null || key == null || !s.users.ContainsKey(uid)) return Status(400);
                        s.integrations[uid + "/" + key] = (b["access"] as JsonObject)?.DeepClone() as JsonObject ?? new JsonObject();
                        return Ok();
                    }
                case "derivatives":
                    {
                        // what the Model Derivative service has for urn: its manifest (no file) or one derivative file
                        var urn = Store.Str(b, "urn"); var data = Store.Str(b, "data");
                        if (string.IsNullOrEmpty(urn) || data == null) return Status(400);
                        s.derivatives[DerivativeKey(urn, Store.Str(b, "file"))] = Convert.FromBase64String(data);
                        return Ok();
                    }
                case "flushlogs":
                    {
                        // what the support page does: ask a user's devices to send their logs
                        if (!s.users.ContainsKey(Store.Str(b, "userid") ?? "")) return Status(404);
                        s.bus.Publish("entity/" + Store.Str(b, "userid") + "/flushlogs", "");
                        return Ok();
                    }
                case "record":
                    {
                        var kind = g.Length > 1 ? g[1] : "";
                        return Json(new JsonArray((s.record.TryGetValue(kind, out var l) ? l : new List<JsonNode>()).Select(x => x?.DeepClone()).ToArray()));
                    }
                case "content":
                    {
                        if (g.Length < 2 || !s.content.TryGetValue(g[1], out var c)) return Status(404);
                        var o = (JsonObject)c.DeepClone();
                        if (s.locks.TryGetValue(g[1], out var l)) o["wlock"] = l.device;
                        return Json(o);
                    }
                case "health":
                    return Json(new JsonObject { ["mqtt"] = s.bus.connected });
            }
            return Status(404);
        }
    }
}
