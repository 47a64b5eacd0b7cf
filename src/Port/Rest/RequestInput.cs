/*
 * Base for REST work items. At construction it captures the user id, URL builder, settings and a
 * connection snapshot from the Api. Run fetches a single Request kept in the worker's storage
 * under a fixed key, connects it, then calls the subclass's RunRequest. Lost-connection errors are
 * retried until a 10-second window from the first such failure passes, or are given up at once
 * when reconnecting is off; either way LostRestConnectionOut is then pushed. Other exceptions go
 * to the subclass's HandleException, every caught exception also goes through HandleHttpException,
 * and pushed headers are cleared after each attempt.
 */
using System;
using System.Net;
using System.Threading;
using Newtonsoft.Json.Linq;
using Port.Worker;

namespace Port.Rest
{
    public abstract class RequestInput : Input
    {
        protected readonly string userid;
        private readonly UrlBuilder urlBuilder;
        private readonly Request.Conn conn;
        internal readonly SettingsOld cfg;
        private const string requestKey = "ws:restrequest";
        private readonly bool attemptReconnect;

        /// <summary>
        /// Copies every captured field, so the copy targets the same user, URL builder and
        /// connection snapshot as the original.
        /// </summary>
        public RequestInput(RequestInput o) : base(o)
        {
            userid = o.userid;
            urlBuilder = o.urlBuilder;
            conn = o.conn;
            cfg = o.cfg;
            attemptReconnect = o.attemptReconnect;
        }

        public RequestInput(Api api, ConstructArgs args, bool attemptReconnect = true) : base(args)
        {
            // Routes every request-based item to the Rest worker channel.
            channels = Work.Thread.Rest;
            userid = api.userid;
            urlBuilder = api.urlBuilder;
            cfg = api.Cfg;
            // Conn copies the connection's fields here, so later changes to api.connection are not
            // seen by this item.
            conn = new Request.Conn(api.connection);
            this.attemptReconnect = attemptReconnect;
        }

        /// <summary>
        /// Subclasses return false to skip both Connect and the IsConnected check, as sign-in does.
        /// </summary>
        protected virtual bool autoConnect() { return true; }

        public override Running Run(RunArgs args)
        {
            if (canceled) { return HandleException(new CanceledException(), args); }
            // Items run with the same storage share one Request, so its client and default headers
            // carry over from one item to the next.
            Request request = args.storage.Get<Request>(requestKey);
            if (request == null)
            {
                request = new Request(urlBuilder);
                args.storage.data[requestKey] = request;
            }
            if (autoConnect())
            {
                // Connect is a no-op when the device id and JWT match the current ones, so only a
                // changed login reinstalls auth.
                request.Connect(conn);
                if (!request.IsConnected()) { return HandleException(new DisconnectedException(), args); }
            }
            var re = Running.Finished;
            // Each Run gets a fresh Reconnecter, so the 10-second window restarts per item.
            var rt = new Reconnecter(attemptReconnect);
            while (!rt.stopped)
            {
                re = Running.Finished;
                try
                {
                    // Cancellation seen on a retry ends the loop with Running.Finished and no
                    // output.
                    if (canceled) { rt.stopped = true; }
                    else
                    {
                        re = RunRequest(args, request);
                        rt.stopped = true;
                    }
                }
                catch (Exception ex)
                {
                    Api.Logger.LogError("Worker " + GetType().Name + ": " + ex.Message + " " + Request.GetResponseBodyFor(ex));
                    // A lost connection within the window leaves stopped false, so the loop calls
                    // RunRequest again right away, with no delay between attempts.
                    if (Request.IsLostConnection(ex))
                    {
                        if (rt.Expired())
                        {
                            rt.stopped = true;
                            HttpStatusCode code = Request.GetStatusCodeFor(ex);
                            WebExceptionStatus web = Request.GetWebStatusCodeFor(ex);
                            args.output.PushSafe(new LostRestConnectionOut(code, web));
                        }
                    }
                    else
                    {
                        rt.stopped = true;
                        re = HandleException(ex, args);
                    }
                    // This runs for both kinds of exception, so a 401 is reported even when the
                    // subclass's HandleException also produces output.
                    HandleHttpException(args, ex);
                }
                request.RemoveHeaders();
            }
            return re;
        }

        protected abstract Running RunRequest(RunArgs args, Request request);

        protected abstract Running HandleException(Exception ex, RunArgs args);

        /// <summary>
        /// Only HttpStatusCode.Unauthorized produces output; statuses that fail to parse come back
        /// as Unused and are ignored.
        /// </summary>
        internal void HandleHttpException(RunArgs args, Exception ex)
        {
            HttpStatusCode code = Request.GetStatusCodeFor(ex);
            if (code == HttpStatusCode.Unauthorized)
            {
                args.output.PushSafe(new HttpExceptionOutput(code));
            }
        }

        /// <summary>
        /// A struct held in a local of Run, so setting stopped and starting the stopwatch mutate
        /// that single local copy.
        /// </summary>
        private struct Reconnecter
        {
            private bool isStopped;
            internal bool stopped { get { return isStopped; } set { isStopped = value; } }
            private readonly bool attempt;
            private System.Diagnostics.Stopwatch stopwatch;
            private long expirationMs;

            public Reconnecter(bool attempt)
            {
                this.attempt = attempt;
                isStopped = false;
                stopwatch = null;
                expirationMs = 10 * 1000;
                stopped = false;
            }

            /// <summary>
            /// For example, with attempt true the first lost connection starts the stopwatch and
            /// returns false, and a failure at or after 10000 ms returns true. With attempt false,
            /// the first failure already returns true.
            /// </summary>
            public bool Expired()
            {
                if (stopped) { return true; }
                if (!attempt) { return true; }
                if (stopwatch == null)
                {
                    stopwatch = new System.Diagnostics.Stopwatch();
                    stopwatch.Start();
                }
                return stopwatch.ElapsedMilliseconds >= expirationMs;
            }
        }
    }


    class CanceledException : Exception
    {
        internal CanceledException() : base("Canceled") { }
    }

    class DisconnectedException : Exception
    {
        internal DisconnectedException() : base("Disconnected") { }
    }
}
