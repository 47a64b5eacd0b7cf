/*
 * Queues space imports requested over a named pipe and runs them one at a time through the
 * importer screen. Pipe requests on "ws_preq" are routed by topic to the create or update handler,
 * which parse the JSON payload, resolve or build the target space, reply with its id and enqueue
 * an UpdateSpaceJob. Update, called repeatedly, starts the next non-canceled job whenever the
 * importer screen's stage is NONE and raises start and stop events around a run of jobs. Each
 * job's completion callback sends a final status on the pipe and may locate and enter the space.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Port;
using SimpleJSON;
using BrilaTo.NamedPipe;
using Status = BrilaTo.NamedPipe.Status; // not Port.Status

namespace Wild
{
    // Class used to enqueue upload jobs
    public class ImportManager
    {
        /// <summary>
        /// Raised when Update starts the first job after an idle period, and when it finds the
        /// queue empty after jobs were running.
        /// </summary>
        public event Action onStartProcessingJobs;
        public event Action onStopProcessingJobs;

        /// <summary>
        /// One queued import with a fresh guid used by CancelJob; subclasses hand their onCompleted
        /// to the importer screen when started.
        /// </summary>
        private abstract class ImportJob
        {
            public Guid guid { get; private set; }
            public bool canceled { get; private set; }
            protected Action<ImportResult> onCompleted;

            public ImportJob(Action<ImportResult> onCompleted)
            {
                guid = Guid.NewGuid();
                this.onCompleted = onCompleted;
            }

            /// <summary>
            /// Flags the job so Update discards it, and reports a canceled result to the caller at
            /// once, before the job is dequeued.
            /// </summary>
            public void MarkCanceled()
            {
                canceled = true;
                onCompleted?.Invoke(new ImportResult { canceled = true });
            }
            public abstract void Start(ImportManager manager);
        }

        public class ImportResult
        {
            public bool canceled;
            public Exception error;
            public string contentRootName;
            /// <summary>
            /// A result counts as successful only with no error and no cancel, so a canceled result
            /// with a null error is not a success.
            /// </summary>
            public bool isSuccess => error == null && !canceled;
        }

        private class UpdateSpaceJob : ImportJob
        {
            private string filePath;
            private string bimFilePath;
            private string spaceId;
            private readonly string name;
            private string uiMessage;

            private readonly ImporterScreen.IMessageFactory messageFactory;

            public UpdateSpaceJob(string filePath, string bimFilePath, string spaceId, string name, Action<ImportResult> onCompleted, ImporterScreen.IMessageFactory fac, string uiMessage = null) : base(onCompleted)
            {
                this.filePath = filePath;
                this.bimFilePath = bimFilePath;
                this.spaceId = spaceId;
                this.name = name;
                this.uiMessage = uiMessage;
                messageFactory = fac;
            }

            public override void Start(ImportManager manager)
            {
                // Passes the stored arguments, message factory and completion callback to the
                // importer screen's update-space call.
                manager.importerScreen.StartUpdateSpace(filePath, bimFilePath, spaceId, name, onCompleted, uiMessage, messageFactory);
            }
        }

        private class CreateSpaceJob : ImportJob
        {
            private string filePath;
            private string bimFilePath;
            private string parentId;
            public CreateSpaceJob(string filePath, string bimFilePath, string parentId, Action<ImportResult> onCompleted) : base(onCompleted)
            {
                this.filePath = filePath;
                this.bimFilePath = bimFilePath;
                this.parentId = parentId;
            }

            public override void Start(ImportManager manager)
            {
                manager.importerScreen.StartCreateSpace(filePath, bimFilePath, parentId, onCompleted);
            }
        }

        /// <summary>
        /// Abstract class for StartCreateSpace and StartUpdateSpace messages
        /// </summary>
        private abstract class ImportMessageFactory : ImporterScreen.ContentMessageFactory
        {
            private readonly bool quietSuccess;

            public ImportMessageFactory(string quiet) {
                // Any quiet value containing "ok" sets quietSuccess, while a null or empty value
                // leaves it false.
                quietSuccess = !string.IsNullOrEmpty(quiet) && quiet.Contains("ok");
            }

            public override Notifications.ToastInput SuccessToast(ImporterScreen.MessagingState s)
            {
                var toast = Notifications.NewToastInput();

                // A missing content name falls back to "Space" and the subclass supplies the
                // past-tense verb, giving for example "Your space has been created" with the
                // content name in the second line.
                var name = String.IsNullOrEmpty(s.contentName) ? "Space" : s.contentName;
                var verb = GetVerb(s, Tense.Past);
                toast.SetText("Your space has been " + verb, name + " is ready to view in BrilaTo.");
                return toast;
            }
        }
        
        /// <summary>
        /// Supplies "Space" and created/create to the shared toast text.
        /// </summary>
        private class CreateSpaceMessageFactory : ImportMessageFactory
        {
            public CreateSpaceMessageFactory(string quiet) : base(quiet) {}

            protected override string GetTypeName(ImporterScreen.MessagingState s) {
                return "Space";
            }

            protected override string GetVerb(ImporterScreen.MessagingState s, Tense tense)
            {
                switch (tense) {
                    case Tense.Past: return "created";
                    default: return "create";
                }
            }
        }

        /// <summary>
        /// Supplies "Space" and updated/update to the shared toast text.
        /// </summary>
        private class UpdateSpaceMessageFactory : ImportMessageFactory
        {
            public UpdateSpaceMessageFactory(string quiet) : base(quiet) {}

            protected override string GetTypeName(ImporterScreen.MessagingState s) {
                return  "Space";
            }

            protected override string GetVerb(ImporterScreen.MessagingState s, Tense tense)
            {
                switch (tense) {
                    case Tense.Past: return "updated";
                    default: return "update";
                }
            }
        }
        // end class

        private Queue<ImportJob> importQueue = new Queue<ImportJob>();
        private Port.Api port;
        private ImportJob runningJob = null;
        private bool running = false;
        private ImporterScreen importerScreen;
        /// <summary>
        /// The importer screen is idle when its stage is NONE; Update and CancelJob use this to
        /// tell whether a job is still running.
        /// </summary>
        private bool pipelineIdle => importerScreen.currentStage == ImporterScreen.Stage.NONE;

        public ImportManager(ImporterScreen importerScreen)
        {
            this.importerScreen = importerScreen;
            port = importerScreen.port;
            // All pipe requests arrive through this single "ws_preq" registration and are routed
            // by topic in OnPipeRequest.
            port.msg.Add<PipeRequest>("ws_preq", this.OnPipeRequest);
        }

        private void OnPipeRequestCreateSpace(PipeRequest req)
        {
            if (!CanHandleRequest(req, "create your space"))
            {
                return;
            }

            // Declared outside the try so the catch can echo the request's ctx in its error reply,
            // or null if parsing failed before ctx was read.
            JToken outerCtx = null;

            try
            {
                MakePathInput mpi = new MakePathInput(null);
                if (req.payload == null || req.payload.Length < 1)
                {
                    throw new Exception("Bad request");
                }

                JObject json = JsonConvert.DeserializeObject<JObject>(Encoding.UTF8.GetString(req.payload));
                // Missing keys yield defaults, so an absent "locate" means false and an absent
                // "quiet" means null.
                bool locate = json.Value<bool>("locate");
                var quiet = json.Value<String>("quiet");
                var fileRequest = PipeRequestFiles.FromJObject(json);
                var ctx = outerCtx = json.GetValue("ctx");
                mpi.teamid = json.Value<string>("teamid");
                var spacename = json.Value<string>("spacename");
                var jpath = json.GetValue("path");
                // Each entry of the optional "path" array adds one node built from its "wname" and
                // "wtype" to the path to be made.
                if (jpath != null) {
                    var children = jpath.Children();
                    foreach (var child in children)
                    {
                        mpi.BuildNode(child.Value<string>("wname"),
                            child.Value<string>("wtype"));
                    }
                }

                // A request is rejected when the built path is invalid or no model filename was
                // found.
                if (!mpi.IsValid() || !fileRequest.IsValid())
                {
                    throw new Exception("Bad request");
                }


                // MakePath reports either an output or an exception; an exception gets a pipe
                // error reply and no job is queued.
                port.content.MakePath(mpi, (mpo, ex) => {
                    if (ex != null) {
                        PipeReplyError(req.reply, req.topic, ctx, ex);
                        return;
                    }

                    // if no space name is requested, name it after the uploaded file.
                    if (string.IsNullOrEmpty(spacename)) {
                        // For example a filename of "models/Tower.glb" names the space "Tower".
                        spacename = System.IO.Path.GetFileNameWithoutExtension(fileRequest.filename);
                    }

                    // once the path is built, create a space with the requested name as a child of that the leaf directory
                    var req2 = new SpaceUpdate();
                    req2.name.Set(spacename);
                    req2.parentid.Set(mpo.LeafContent());

                    // The space record is created before any upload, so the import then runs as an
                    // update of this new space.
                    var resp = port.CreateContent(req2, null);

                    // This reply, sent with keepAlive, returns the space id and built path right
                    // away; the final status is sent later by onImportComplete on the same reply
                    // writer.
                    CreateSpaceResponse(req.reply, req.topic, mpo, resp.id);

                    var importCompleteArgs = new ImportCompleteArgs {
                        contentid = req2.id,
                        what = "cs",
                        ctx = ctx,
                        req = req,
                        locate = locate,
                        path = mpo.AsArray()
                    };
                    // The "Creating your space" message and create-flavoured toasts are used even
                    // though the queued job is an update job.
                    AddUpdateSpaceJob(fileRequest.filename, fileRequest.bimfilename, req2.id, spacename, r => onImportComplete(importCompleteArgs, r), new CreateSpaceMessageFactory(quiet), "Creating your space");

                });
            }
            catch (Exception ex)
            {
                PipeReplyError(req.reply, req.topic, outerCtx, ex);
            }
        }

        public void OnPipeRequestUpdateSpace(PipeRequest req)
        {
            if (!CanHandleRequest(req, "update your space"))
            {
                return;
            }
            JToken outerCtx = null;

            try
            {
                // Unlike create, a null payload here fails inside GetString and is reported
                // through the catch.
                var body = JsonConvert.DeserializeObject<JObject>(Encoding.UTF8.GetString(req.payload));
                var ctx = outerCtx = body.GetValue("ctx");
                var locate = body.Value<bool>("locate");
                var quiet = body.Value<String>("quiet");
                var fileRequest = PipeRequestFiles.FromJObject(body);
                var spaceId = body.Value<string>("spaceid");

                // The query is cacheless; any non-OK error is reported as "Can't find space" on
                // the fixed "updatespace" topic.
                var opts = new QueryContentOpts { cacheless = true };

                port.QueryContent(spaceId, resp =>
                {
                    var err = resp.error;
                    if (!err.IsOk)
                    {
                        PipeReplyError(req.reply, "updatespace", ctx, new Exception("Can't find space"));
                        return;
                    }

                    var spaceName = resp.content.name;
                    var importCompleteArgs = new ImportCompleteArgs {
                        contentid = spaceId,
                        what = "us",
                        ctx = ctx,
                        req = req,
                        locate = locate,
                        path = null
                    };
                    // The job is queued before the acknowledgement reply, which returns the space
                    // id and name with keepAlive so the final status can follow from
                    // onImportComplete.
                    AddUpdateSpaceJob(fileRequest.filename, fileRequest.bimfilename, spaceId, spaceName, r => onImportComplete(importCompleteArgs, r), new UpdateSpaceMessageFactory(quiet), "Updating your space");

                    var body2 = new JSONClass();
                    body2["spaceid"] = spaceId;
                    body2["spacename"] = spaceName;
                    var text = body2.ToJSON(0);
                    var buf = Encoding.UTF8.GetBytes(text);
                    var opts2 = new ReplyOpts {keepAlive = true};
                    req.reply.Reply( /*topic*/ "updatespace", buf, (Status) 200, opts2);
                }, opts);
            }
            catch (Exception ex)
            {
                PipeReplyError(req.reply, "updatespace", outerCtx, ex);
            }
        }

        private bool CanHandleRequest(PipeRequest req, string action)
        {
            // Without a connected port the request gets a 401 reply with no body, plus a login
            // toast only when the app is unfocused and notifications are supported.
            if (port == null || !port.connected) {
                req.reply.Reply(req.topic, null, (Status)401, null);
                if (!Application.isFocused && Notifications.Supported) {
                    Notifications.ToastInput toastInput = Notifications.NewToastInput();
                    toastInput.SetText("Please login to " + action);
                    Notifications.SendToast(toastInput);
                }
                return false;
            }
            return true;
        }

        private void CreateSpaceResponse(ReplyWriter w, string topic, MakePathOutput mpo, string spaceid)
        {
            var outBody = new JObject() {{"spaceid", new JValue(spaceid)}};
            // The "path" array of {"wid","wname"} objects is added only for a non-empty made path;
            // otherwise only spaceid is sent.
            if (mpo != null && mpo.nodes.Count > 0) {
                JArray outArr = new JArray();
                foreach (var node in mpo.nodes)
                {
                    outArr.Add(new JObject()
                    {
                        {"wid", node.contentid},
                        {"wname", node.name}
                    });
                }

                outBody["path"] = outArr;
            }

            var output = JsonConvert.SerializeObject(outBody, Formatting.None, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            }); 
            var buf = Encoding.UTF8.GetBytes(output);
            var opts = new ReplyOpts {keepAlive = true};
            w.Reply(topic, buf, (Status) 200, opts);
        }

        private void PipeReplyError(ReplyWriter w, string topic, JToken ctx, Exception ex)
        {
            // Errors go out as status 200 with "finished":"error", the exception message or
            // "Unknown error", and the request's ctx when known, so the client reads failure from
            // the body.
            var message = ex != null ? ex.Message : "Unknown error";

            var body = new JObject {
                { "finished", new JValue("error") },
                { "error", new JValue(message)}
            };

            if (ctx != null) {
                body["ctx"] = ctx;
            }

            var bodyText = JsonConvert.SerializeObject(body, Formatting.None, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            }); 
            var buf = Encoding.UTF8.GetBytes(bodyText);
            w.Reply(topic, buf, (Status) 200, null);
        }

        /// <summary>
        /// Runs as a job's completion callback, both when the importer finishes and when
        /// MarkCanceled cancels a queued job.
        /// </summary>
        private void onImportComplete(ImportCompleteArgs args, ImportResult r)
        {
            if (args.req.reply != null)
            {
                var body = new JObject();
                body["spaceid"] = new JValue(args.contentid);
                // Error wins over cancel: a result with both reports "error", and only a result
                // with neither reports "ok".
                string finishState = "ok";
                if (r.error != null) {
                    finishState = "error";
                } else if (r.canceled) {
                    finishState = "cancelled";
                }
                body["finished"] = new JValue(finishState);

                if (r.error != null) {
                    body["error"] = r.error.Message;
                }

                var output = JsonConvert.SerializeObject(body, Formatting.None, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });
                var buf = Encoding.UTF8.GetBytes(output);
                args.req.reply.Reply(args.req.topic, buf, (Status) 200, null);
            }

            // Locating happens only on success with locate requested; a created space uses the
            // path returned by MakePath, while an updated one walks its parents.
            if (r.isSuccess && args.locate)
            {
                var path = args.path;
                if (path == null || path.Length < 1) {
                    path = LocateContentPath(args.contentid);
                }

                LocateContent(path);

                // only navigate into the space if the app is focused
                if (Application.isFocused && !String.IsNullOrEmpty(args.contentid) && args.contentid.StartsWith("s."))
                {
                    // Entering is limited to ids starting with "s."; other ids are only located.
                    var nav = new Nav
                    {
                        action = "enter",
                        wid = args.contentid
                    };
                    WildspaceController.navManager.RunNav(nav);
                }
            }
        }

        /// find by walking from the leaf up to the root
        private string[] LocateContentPath(string contentid)
        {
            // Returns null if the content is unknown; otherwise parent ids from the top down,
            // excluding the content itself and stopping below an empty parent or one starting with
            // "tf.". E.g. A with parent B, B with parent C, C with parent tf.x gives [C, B].
            var cnt = port.FindContent(contentid);
            if (cnt == null) {
                return null;
            }
            var path = new List<string>();
            while (cnt != null && !String.IsNullOrEmpty(cnt.parentid) && !cnt.parentid.StartsWith("tf.")) {
                path.Add(cnt.parentid);
                cnt = port.FindContent(cnt.parentid);
            }
            path.Reverse();
            return path.ToArray();
        }

        private void LocateContent(string [] path)
        {
            // Empty or null paths send nothing; otherwise the web screen gets a "locatecontent"
            // command with {"path":[ids...]}.
            if (path == null || path.Length < 1) {
                return;
            }
            JArray paths = new JArray();
            foreach (var node in path) {
                paths.Add(new JValue(node));
            }
            JObject o = new JObject();
            o["path"] = paths;
            Jalvofen.Singleton<WildspaceController>.Instance.webScreen.SendWebCommand("locatecontent", o);
        }


        /// <summary>
        /// Carries the request state captured by a pipe handler into the job's completion callback.
        /// </summary>
        struct ImportCompleteArgs
        {
            public string contentid;
            public string what;
            public JToken ctx;
            public PipeRequest req;
            public bool locate;
            public string[] path;

            public ImportCompleteArgs(string contentid, string what, JToken ctx, PipeRequest req, bool locate, string[] path)
            {
                this.contentid = contentid;
                this.what = what;
                this.ctx = ctx;
                this.req = req;
                this.locate = locate;
                this.path = path;
            }
        }


        struct PipeRequestFiles
        {
            public string filename;
            public string bimfilename;
            public bool IsValid()
            {
                return !string.IsNullOrEmpty(filename);
            }
            /// <summary>
            /// A top-level "filename" wins; otherwise the legacy "files" object supplies "model",
            /// falling back to "glb", and "bim" is read only in that legacy form. A null object
            /// gives empty files, which IsValid rejects.
            /// </summary>
            public static PipeRequestFiles FromJObject(JObject values)
            {
                PipeRequestFiles requestFilenames = new PipeRequestFiles();
                if (values == null) {
                    return requestFilenames;
                }
                requestFilenames.filename = values.Value<string>("filename");
                // backwards compatible legacy behavior
                if (string.IsNullOrEmpty(requestFilenames.filename)) {
                    var jfiles = values.GetValue("files");
                    if (jfiles != null) {
                        requestFilenames.filename = jfiles.Value<string>("model");
                        requestFilenames.bimfilename = jfiles.Value<string>("bim");
                        if (string.IsNullOrEmpty(requestFilenames.filename)) {
                            requestFilenames.filename = jfiles.Value<string>("glb");
                        }
                    }
                }
                return requestFilenames;
            }
        }

        public void OnPipeRequest(PipeRequest req)
        {
            // Topics other than createspace and updatespace are ignored with no reply.
            switch (req.topic)
            {
                case "createspace": OnPipeRequestCreateSpace(req); break;
                case "updatespace": OnPipeRequestUpdateSpace(req); break;
            }
        }

        /// <summary>
        /// The returned guid is the handle CancelJob takes.
        /// </summary>
        private Guid EnqueueJob(ImportJob job)
        {
            importQueue.Enqueue(job);
            return job.guid;
        }

        public Guid AddUpdateSpaceJob(string filePath, string bimPath, string spaceId, string name, Action<ImportResult> onCompleted, ImporterScreen.IMessageFactory fac, string uiMessage = null)
        {
            return EnqueueJob(new UpdateSpaceJob(filePath, bimPath, spaceId, name, onCompleted, fac, uiMessage));
        }

        public void StartProcessingImportJobs() {
            running = true;
            onStartProcessingJobs?.Invoke();
        }


        public void StopProcessingImportJobs()
        {
            // Listeners are told before running is cleared.
            onStopProcessingJobs?.Invoke();
            running = false;
        }

        public void CancelJob(Guid guid) {
            // The running job is canceled through the importer screen, and only while it is still
            // busy; a queued job is flagged and its callback fires immediately. An unknown guid
            // does nothing.
            if (runningJob != null && runningJob.guid == guid) {
                if (!pipelineIdle) {
                    importerScreen.CancelImport();
                }
            }
            else {
                foreach (var j in importQueue) {
                    if (j.guid == guid) {
                        j.MarkCanceled();
                        break;
                    }
                }
            }
        }

        public void Update()
        {
            // A new job starts only when the importer screen is idle, so jobs run one at a time
            // and a job counts as finished once the stage returns to NONE.
            if (pipelineIdle)
            {
                ImportJob job = null;
                // Peak at the queue - make sure nothing is canceled
                if (importQueue.Count > 0) {
                    // Dequeues until a non-canceled job is found, e.g. a queue of [A canceled, B]
                    // drops A and starts B, while [A canceled] leaves no job.
                    do {
                        job = importQueue.Dequeue();
                        if (job.canceled) {
                            job=null;
                        }
                    } while (job == null && importQueue.Count > 0);
                }

                if (job != null)
                {
                    if (!running)
                    {
                        StartProcessingImportJobs();
                    }

                    job.Start(this);
                    // runningJob keeps pointing at the last started job until another starts or
                    // the queue is found empty.
                    runningJob = job;
                }
                else
                {
                    // Stop
                    if (running)
                    {
                        // Stop fires once, when an idle check finds nothing left to run after jobs
                        // were running.
                        StopProcessingImportJobs();
                        runningJob = null;
                    }
                }
            }
        } //end Update()
    } //end ImportManager
} //end namespace
