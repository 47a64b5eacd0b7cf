/*
 * Keeps one Port API client alive for the scene and answers pipe requests through it. Awake stores
 * the singleton, registers serialization, builds the client and removes a launch marker file;
 * Update then pumps the client each frame. Requests arrive on the "ws_preq" message and are
 * dispatched by topic. Each is answered through the request's ReplyWriter, either at once or after
 * asynchronous content queries finish, using helper classes that gather callback results into one
 * JSON reply. Static helpers convert between Unity and Port vector, color and transform types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;
using static Port.Msg.Router;
using System.IO;
using System.Diagnostics;
using Port;
using Color = UnityEngine.Color;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrilaTo.NamedPipe;
using Status = BrilaTo.NamedPipe.Status; // not Port.Status
using Wild.Audio;
using Wild.Metrics;
using Wild;
using Wild.Voice;
using Wild.Native;

namespace Wild
{
    public partial class PortSdk : MonoBehaviour
    {
        public static PortSdk Instance { get; private set; }
        public Port.Api port { get; private set; }
        /// <summary>
        /// A changed value is stored in PlayerPrefs under serverKey; CreatePort reads it, so it
        /// only changes the server the next time the client is built.
        /// </summary>
        public PortSdk.ServerType forcedServer
        {
            get { return _forcedServer; }
            set
            {
                if (_forcedServer != value)
                {
                    _forcedServer = value;
                    PlayerPrefs.SetInt(serverKey, (int)value);
                }
            }
        }

        /// <summary>
        /// Tracker started against the port in CreatePort and stopped in OnDestroy.
        /// </summary>
        private MixpanelTracker mixpanel;

        public Modules logModule;
        public enum ServerType { NONE, LOCAL, STAGING, PRODUCTION, TEST };
        const string serverKey = "WildServerType";
        const string serverAddr = "WildServerAddress";
        ServerType _forcedServer = ServerType.NONE;
        private PipeRequest pendingGetteams;

        /// <summary>
        /// Serialization is registered before CreatePort builds the client, and Instance is set
        /// before either step.
        /// </summary>
        void Awake()
        {
            Instance = this;
            SerializerInitializer.Register(); // serialization system for port

            CreatePort();

            LaunchSuccessful();
        }

        /// <summary>
        /// Can be called again to rebuild the client; any existing client is stopped and dropped
        /// first.
        /// </summary>
        public void CreatePort()
        { 
            if(port != null)
            {
                port.Stop();
                port = null;
            }
            bool parseArgs = false;
            string[] args = System.Environment.GetCommandLineArgs();
            List<string> portArgs = new List<string>();

            foreach (string a in args)
                portArgs.Add(a);

            var logger = new Logger();

            string server = WildspaceConfig.PORT_ServerAddress_deprecated;
            IStorage storage = null;
            // A forced STAGING, PRODUCTION or LOCAL value replaces the configured address and
            // leaves storage null. NONE keeps the configured address and stores data in
            // PlayerPrefs under the "wild_sdk_" prefix.
            if (forcedServer == ServerType.STAGING)
                server = "https://staging.collab-server.example";
            else if (forcedServer == ServerType.PRODUCTION)
                server = "https://production.collab-server.example";
            else if (forcedServer == ServerType.LOCAL)
                server = "http://localhost:3030";
            else
                storage = new PlayerPrefsStorage("port", "wild_sdk_");
        ApiArgs apiArgs = new ApiArgs(logger)
            .SetDebugEnabled(parseArgs)
            .SetServer(server)
            .SetSecureStorage(storage);

            // Command-line arguments are read after the builder settings; reporting, log modules
            // and incremental edits are then set on the result.
            ApiArgs args2 = apiArgs.ReadCommandLine(portArgs.ToArray());
            SetupReporting(ref args2);

            args2.loggerModules = logModule;
            args2.incrementalEdits = true;

            port = new Port.Api(args2);
            // A remembered login reconnects at once and keeps RememberMe on.
            if (port.rememberedLogin != null)
                port.Connect(port.rememberedLogin, new LoginOpts { RememberMe = true });

            if (port.AcceptModule(Modules.audio))
                port.LogM(Modules.audio, "Inputs: " + AudioInputDevices());


            // The same handler is removed in OnDestroy.
            port.msg.Add<PipeRequest>("ws_preq", OnPipeRequest);
            mixpanel = new MixpanelTracker();
            mixpanel.Start(port);
        }

        void Update()
        {
            if (port != null)
            {
                port.Update();
            }
        }

        void OnApplicationPause(bool pauseStatus)
        {
            // Wakes the client only on resume and only while it is connected.
            if (!pauseStatus && port != null && port.connected)
            {
                port.WakeUp();
            }
        }

        void OnDestroy()
        {
            if (mixpanel != null)
            {
                mixpanel.Stop();
                mixpanel = null;
            }
            if (port != null)
            {
                port.msg.Remove<PipeRequest>("ws_preq", OnPipeRequest);
                port.Stop();
            }
        }

        /// <summary>
        /// When no report target is configured, the literal "production" is used instead.
        /// </summary>
        static void SetupReporting(ref ApiArgs args)
        {
            string reportTo = null;
            reportTo = WildspaceConfig.PORT_SentryDsn ?? "production";
            args.reportTo = reportTo;
            args.metricsTo = WildspaceConfig.PORT_MetricsAddress;
            args.reportRelease = Application.version;
        }


        /// <summary>
        /// Empty and unknown topics get no reply. getcontent and queryspace share one handler and
        /// differ only in the payload key that holds the id list.
        /// </summary>
        void OnPipeRequest(PipeRequest req)
        {
            if (string.IsNullOrEmpty(req.topic))
                return;

            switch (req.topic)
            {
                case "getteams":
                    OnGetTeams(req);
                    break;
                case "getchildren":
                    OnGetChildren(req);
                    break;
                case "getcontent":
                    OnGetContent(req, "content");
                    break;
                case "queryspace":
                    OnGetContent(req, "spaces");
                    break;
            }
        }

        /// <summary>
        /// Without a connected client it replies Unauthorized with no payload. Otherwise it lists
        /// every team whose status is ok, in sparse form, as UTF-8 JSON with null fields left out.
        /// </summary>
        void OnGetTeams(PipeRequest req)
        {
            if (port == null || !port.connected)
            {
                req.reply.Reply(req.topic, null, Status.StatusUnauthorized);
                return;
            }

            try
            {
                var teams = new List<Port.SparseTeam>();
                port.teams.Walk(team =>
                {
                    if (team.status.ok)
                        teams.Add(team.AsSparse());
                });

                var json = Newtonsoft.Json.JsonConvert.SerializeObject(teams, new Newtonsoft.Json.JsonSerializerSettings()
                {
                    NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                });
                var payload = System.Text.UTF8Encoding.UTF8.GetBytes(json);
                req.reply.Reply(req.topic, payload, Status.StatusOk);
            }
            catch (Exception ex)
            {
                PipeReplyError(req.reply, req.topic, ex);
            }
        }

		void OnGetChildren(PipeRequest req)
        {
            if (port == null || !port.connected)
            {
                req.reply.Reply(req.topic, null, Status.StatusUnauthorized);
                return;
            }

            try
            {
                // The payload must be UTF-8 JSON holding a "parentid" string; bad JSON throws and
                // the catch turns it into an error reply.
                var parser = new QueryChildrenResponse(JsonConvert.DeserializeObject<JObject>(System.Text.UTF8Encoding.UTF8.GetString(req.payload)).Value<string>("parentid"), req.reply, req.topic);
                parser.Run(port);
            }
            catch (Exception ex)
            {
                PipeReplyError(req.reply, req.topic, ex);
            }
        }

        /// <summary>
        /// The payload is a JSON object whose key holds an id array, such as {"spaces":["a","b"]}
        /// for queryspace. Each id becomes one record, and all records are queried at once.
        /// </summary>
        void OnGetContent(PipeRequest req, string key)
        {
            if (port == null)
                return;

            try
            {
                var obj = JsonConvert.DeserializeObject<JObject>(System.Text.UTF8Encoding.UTF8.GetString(req.payload));
                var input = obj.GetValue(key);
                var parser = new QuerySpaceResponse(input.Count(), req.reply, req.topic);
                foreach (var id in input.Values<string>())
                    parser.Add(id);

                parser.Run(port);
            }
            catch (Exception ex)
            {
                PipeReplyError(req.reply, req.topic, ex);
            }
        }

        /// <summary>
        /// Gathers results for a list of space ids and replies once, when every record is done.
        /// Each record needs its content query and, if it has a parent, a second query for the
        /// parent's name.
        /// </summary>
        private class QuerySpaceResponse
        {
            private readonly List<QuerySpaceRecord> records = new List<QuerySpaceRecord>();
            private class QuerySpaceRecord
            {
                public string spaceid;
                public string spacename;
                public string parentid;
                public string parentname;
                public string error;
                public bool canEdit;
                public bool hasContent;
                public bool hasName;
                /// <summary>
                /// done needs both flags: hasContent is set when the first query returns, and
                /// hasName when the parent name is known or not needed.
                /// </summary>
                public bool done => hasContent && hasName;

                public QuerySpaceRecord(string spaceid)
                {
                    this.spaceid = spaceid;
                }
            }

            private readonly ReplyWriter w;
            private readonly string topic;
            private bool flushed;

            public QuerySpaceResponse(int required, ReplyWriter w, string topic)
            {
                this.w = w;
                this.topic = topic;
            }

            public void Add(string contentid)
            {
                this.records.Add(new QuerySpaceRecord(contentid));
            }

            /// <summary>
            /// Exceptions thrown while the queries are being issued become an error reply on the
            /// same topic.
            /// </summary>
            public void Run(Port.Api port)
            {
                try
                {
                    Query(port);
                }
                catch (Exception ex)
                {
                    PipeReplyError(w, topic, ex);
                }
            }

            public void Query(Port.Api port)
            {
                // The space query asks for consistent, uncached content; the later parent-name
                // query only asks for uncached content.
                QueryContentOpts opts = new QueryContentOpts();
                opts.consistent = true;
                opts.cacheless = true;
                foreach (var r in this.records)
                {
                    port.QueryContent(r.spaceid, (resp) => { OnQueryContent(port, r, resp); }, opts);
                }
            }

            /// <summary>
            /// A failure marks the record done with an error. A success with a parent id starts the
            /// parent query and leaves hasName false until it returns. Flush runs in every case but
            /// only replies once all records are done.
            /// </summary>
            private void OnQueryContent(Port.Api port, QuerySpaceRecord r, QueryContentResponse resp)
            {
                if (resp.error.IsOk && resp.content != null)
                {
                    r.spacename = resp.content.name;
                    r.parentid = resp.content.parentid;
                    r.canEdit = resp.content.editable;

                    if (!string.IsNullOrEmpty(r.parentid))
                    {
                        QueryContentOpts opts = new QueryContentOpts();
                        opts.cacheless = true;
                        port.QueryContent(r.parentid, (resp2) => { OnQueryParent(r, resp2); }, opts);
                    }
                    else
                    {
                        r.hasName = true;
                    }
                }
                else
                {
                    r.error = "Error " + resp.error.status;
                    r.hasName = true;
                }
                r.hasContent = true;
                Flush();
            }

            /// <summary>
            /// A failed parent query still completes the record; parentname is simply left empty.
            /// </summary>
            private void OnQueryParent(QuerySpaceRecord r, QueryContentResponse resp)
            {
                r.hasName = true;
                if (resp.error.IsOk && resp.content != null)
                {
                    r.parentname = resp.content.name;
                }
                Flush();
            }

            /// <summary>
            /// flushed stops a second reply if more callbacks arrive after every record is done.
            /// </summary>
            private void Flush()
            {
                if (this.flushed)
                    return;

                foreach (var re in this.records)
                    if (!re.done)
                        return;

                this.flushed = true;
                Reply();
            }

            /// <summary>
            /// Writes records in input order, with the id under both wid and spaceid. Error records
            /// carry only the error; the others carry the name under two keys, any parent fields,
            /// and can_edit.
            /// </summary>
            private void Reply()
            {
                var array = new JArray();
                foreach (var r in this.records)
                {
                    var obj = new JObject();
                    obj["wid"] = r.spaceid;
                    obj["spaceid"] = r.spaceid;
                    if (!string.IsNullOrEmpty(r.error))
                    {
                        obj["error"] = r.error;
                    }
                    else
                    {
                        obj["wname"] = r.spacename;
                        obj["spacename"] = r.spacename;
                        if (!string.IsNullOrEmpty(r.parentid))
                            obj["parentid"] = r.parentid;
                        if (!string.IsNullOrEmpty(r.parentname))
                            obj["parentname"] = r.parentname;
                        obj["can_edit"] = r.canEdit;
                    }
                    array.Add(obj);
                }

                var search = JsonConvert.SerializeObject(array, new Newtonsoft.Json.JsonSerializerSettings()
                {
                    NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                });
                var payload = System.Text.UTF8Encoding.UTF8.GetBytes(search);

                this.w.Reply(topic, payload, Status.StatusOk);
            }
        }

        /// <summary>
        /// Runs a name query and a children query for one parent, and replies when both have
        /// answered, whichever answers last.
        /// </summary>
        private class QueryChildrenResponse
        {
            private readonly string parentid;
            private readonly ReplyWriter w;
            private readonly string topic;

            Port.QueryContentResponse nameResponse;
            QueryContentChildrenResponse childrenResponse;
            bool hasName;
            bool hasChildren;

            public QueryChildrenResponse(string parentid, ReplyWriter w, string topic)
            {
                this.parentid = parentid;
                this.w = w;
                this.topic = topic;
            }

            public void Run(Port.Api port)
            {
                try
                {
                    Query(port);
                }
                catch (Exception ex)
                {
                    PipeReplyError(w, topic, ex);
                }
            }

            private void Query(Port.Api port)
            {
                hasName = hasChildren = false;

                var nameid = this.parentid;
                // For ids starting with "t." the name is read from the id with its type replaced
                // by "tf", while the children still come from the original id.
                if (nameid.StartsWith("t."))
                    nameid = Port.Exp.Id.ReplaceType(nameid, "tf");

                port.QueryContent(nameid, OnQueryName);
                port.QueryContentChildren(this.parentid, OnQueryChildren);
            }

            /// <summary>
            /// Each callback stores its response and checks the other flag, so only the callback
            /// that arrives second calls OnQueriesFinished.
            /// </summary>
            private void OnQueryName(Port.QueryContentResponse resp)
            {
                this.nameResponse = resp;
                this.hasName = true;

                if (this.hasChildren)
                    OnQueriesFinished();
            }

            private void OnQueryChildren(Port.QueryContentChildrenResponse resp)
            {
                this.childrenResponse = resp;
                this.hasChildren = true;

                if (this.hasName)
                    OnQueriesFinished();
            }

            /// <summary>
            /// A failed children query turns the whole reply into an error; a failed name query
            /// only leaves the name out.
            /// </summary>
            private void OnQueriesFinished()
            {
                if (!childrenResponse.error.IsOk)
                {
                    PipeReplyError(this.w, this.topic, new Exception(childrenResponse.error.ErrorString()));
                    return;
                }

                string parentName = null;
                if (this.nameResponse.error.IsOk && this.nameResponse.content != null)
                {
                    parentName = this.nameResponse.content.name;
                }
                ReplyOk(parentName, this.childrenResponse.content);
            }

            /// <summary>
            /// Lists only editable children whose id has an accepted prefix. A missing name is left
            /// out, and the children array is written even when it is empty.
            /// </summary>
            void ReplyOk(string parentName, IList<Content> contents)
            {
                var obj = new JObject();
                if (!String.IsNullOrEmpty(parentName))
                {
                    obj["name"] = parentName;
                }

                var children = new JArray();
                if (contents != null && contents.Count > 0)
                {
                    foreach (var r in contents)
                    {
                        if (!r.editable)
                        {
                            continue;
                        }

                        if (!AcceptContent(r.id))
                            continue;
                        {
                            var child = new JObject();
                            child["id"] = r.id;
                            child["name"] = r.name;
                            children.Add(child);
                        }
                    }
                }

                obj["children"] = children;

                var search = JsonConvert.SerializeObject(obj, new Newtonsoft.Json.JsonSerializerSettings()
                {
                    NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                });
                var payload = System.Text.UTF8Encoding.UTF8.GetBytes(search);

                this.w.Reply(topic, payload, Status.StatusOk);
            }

            /// <summary>
            /// Null or empty ids are rejected; any other id is accepted only with one of the listed
            /// prefixes.
            /// </summary>
            bool AcceptContent(string id)
            {
                if (string.IsNullOrEmpty(id))
                    return false;
                return id.StartsWith("pf.") || id.StartsWith("s.") || id.StartsWith("f.") ||
                       id.StartsWith("t.") || id.StartsWith("tf.");
            }
        }

        /// <summary>
        /// Errors are sent with StatusOk and a JSON body {"error": message}; a null exception gives
        /// "Unknown error".
        /// </summary>
        static void PipeReplyError(ReplyWriter w, string topic, Exception ex)
        {
            var errStr = ex?.Message ?? "Unknown error";
            var dict = new Dictionary<string, string>();
            dict["error"] = errStr;
            var search = JsonConvert.SerializeObject(dict, new Newtonsoft.Json.JsonSerializerSettings()
            {
                NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
            });
            var payload = System.Text.UTF8Encoding.UTF8.GetBytes(search);

            w.Reply(topic, payload, Status.StatusOk);
        }

        /// <summary>
        /// Each pair of overloads copies components in the same order both ways; for example, a
        /// quaternion's x, y, z, w become a Vec4's X, Y, Z, W and map back the same way.
        /// </summary>
        public static Port.Vec3 PortVec(Vector3 input)
        {

            return new Port.Vec3(input.x, input.y, input.z);
        }

        public static Port.Vec4 PortVec(Vector4 input)
        {
            return new Port.Vec4(input.x, input.y, input.z, input.w);
        }

        public static Port.Vec4 PortVec(Quaternion input)
        {
            return new Port.Vec4(input.x, input.y, input.z, input.w);
        }

        public static Vector3 PortVec(Port.Vec3 input)
        {
            return new Vector3(input.X, input.Y, input.Z);
        }

        public static Quaternion PortVec(Port.Vec4 input)
        {
            return new Quaternion(input.X, input.Y, input.Z, input.W);
        }

        public static Color PortColor(Port.Vec4 input)
        {
            return new Color(input.X, input.Y, input.Z, input.W);
        }

        public static Port.Vec4 PortColor(Color input)
        {
            return new Port.Vec4(input.r, input.g, input.b, input.a);
        }


        /// <summary>
        /// Rotation is stored as a Vec4 through the quaternion overload.
        /// </summary>
        public static Port.Transform PortTrans(Vector3 pos, Quaternion rot, Vector3 sc)
        {
            var trans = new Port.Transform();
            trans.position = PortVec(pos);
            trans.rotation = PortVec(rot);
            trans.scale = PortVec(sc);
            return trans;
        }

        /// <summary>
        /// Output arrays match the input length, so an empty point list gives an empty array.
        /// </summary>
        public static Vector3[] PortVerts(Port.Corners corners)
        {
            var array = new Vector3[corners.Points.Length];
            for (int i = 0; i < corners.Points.Length; i++)
            {
                array[i] = PortVec(corners.Points[i]);
            }
            return array;
        }

        public static Vector3[] PortVerts(Port.Vec3List vec3list)
        {
            var array = new Vector3[vec3list.points.Count];

            for (int i = 0; i < vec3list.points.Count; i++)
            {
                array[i] = PortVec(vec3list.points[i]);
            }
            return array;
        }

        public static Port.Corners PortVerts(Vector3[] verts)
        {
            var corners = new Port.Corners();
            corners.Points = new Port.Vec3[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                corners.Points[i] = PortVec(verts[i]);
            }
            return corners;
        }

        /// <summary>
        /// Deletes the marker file under the local application data folder; any exception, such as
        /// a missing folder, is swallowed.
        /// </summary>
        private static void LaunchSuccessful()
        {
            // delete ".launch" file to mark we got here successfully
            try
            {
                string wfolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrilaTo");
                string lfile = Path.Combine(Path.Combine(wfolder, "cache"), ".launch");
                File.Delete(lfile);
            }
            catch (Exception) { } // silently fail...
        }

        [Conditional("PORT_SDK_LOG")]
        void SdkLog(object message)
        {
            Debug.Log(message);
        }

        /// <summary>
        /// Appends a semicolon after each input name, so "A" and "B" give "A;B;" and no inputs give
        /// an empty string.
        /// </summary>
        public string AudioInputDevices()
        {
            var inputs = WildAudioWrapper.inputs;
            var tot = string.Empty;
            for (int i = 0; i < inputs.Length; i++)
            {
                tot += inputs[i] + ";";
            }
            return tot;
        }
    }

    /// <summary>
    /// Sends Port log messages to the Unity console.
    /// </summary>
    class Logger : Port.ILogger
    {
        public void Log(string msg)
        {
            Debug.Log(msg);
        }
    }
}
