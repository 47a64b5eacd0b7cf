/*
 * Performs sign-in as a RequestInput with auto-connect and reconnect both off. SigninIn checks the
 * credentials, POSTs to the sign-in URL through HttpLogic's HttpClient, and turns the result into
 * a SigninOut. That output carries either the exception, with the HTTP status and parsed JSON body
 * where known, or the credentials, options and parsed Connection. Signin maps 401, 400 (detecting
 * SSO accounts from the server message) and other failing statuses to exceptions, and turns
 * connect failures into Exceptions.ServerUnavailable, which also pushes LostRestConnectionOut.
 * SigninOut.Run passes itself to the callback unless the token source was canceled.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Port.Worker;

namespace Port.Rest
{
    class SigninIn : RequestInput
    {
        protected readonly System.Threading.CancellationToken ct;
        /// <summary>
        /// Canceling this source stops the pending HTTP call and makes every SigninOut from this
        /// item skip its callback.
        /// </summary>
        public readonly System.Threading.CancellationTokenSource cts = new System.Threading.CancellationTokenSource();

        private readonly ICredentials Credentials;
        private LoginOpts Opts;
        private readonly string DeviceId;
        private readonly string DeviceType;

        private readonly Action<SigninOut> Callback;
        private readonly UrlBuilder MakeUrl;

        internal struct Args
        {
            public string Server;
            public readonly ICredentials Credentials;
            public LoginOpts Opts;
            public string DeviceId;
            public string DeviceType;
            public readonly UrlBuilder MakeUrl;

            public Args(string server, ICredentials credentials, LoginOpts opts, string deviceId, string deviceType, string api)
            {
                Server = server;
                Credentials = credentials;
                Opts = opts;
                DeviceId = deviceId;
                DeviceType = deviceType;
                MakeUrl = new UrlBuilder(Server, api);
            }
        }

        /// <summary>
        /// It has no cancelable, and reconnect is off, so a lost connection in the base Run reports
        /// LostRestConnectionOut on the first failure.
        /// </summary>
        public SigninIn(Api api, Args args, Action<SigninOut> callback) : base(api, new ConstructArgs(null, null), false)
        {
            ct = cts.Token;
            Credentials = args.Credentials;
            Opts = args.Opts;
            DeviceId = args.DeviceId;
            DeviceType = args.DeviceType;
            Callback = callback;
            MakeUrl = args.MakeUrl;
        }

        byte[] EmptyData = new byte[1];

        /// <summary>
        /// Turning this off lets Run proceed without a device id and JWT.
        /// </summary>
        protected override bool autoConnect() { return false; }
        protected override Running RunRequest(RunArgs args, Request request)
        {
            if (Credentials == null)
            {
                args.output.PushSafe(new SigninOut(new BadRequestException("No credentials"), null, null, this.ct, Callback));
                return Running.Finished;
            }
            // Cancellation is checked once here, and after this the token only reaches SendAsync.
            if (ct.IsCancellationRequested)
            {
                args.output.PushSafe(new SigninOut(new CancelledException(), null, null, this.ct, Callback));
                return Running.Finished;
            }
            // Validation returns an exception to report, or null when the credentials may be used.
            Exception ex = Credentials.Validation(new CredentialsValidationArgs { Server = HttpLogic.Server });
            if (ex != null) { args.output.PushSafe(new SigninOut(ex, null, null, this.ct, Callback)); return Running.Finished; }
            // The device type is written into the options before Configure builds the request from
            // them.
            Opts.DeviceType = DeviceType;
            Exception ex1;
            Connection connection = Signin(Credentials, Opts, out ex1, out JObject responseBody);
            if (ex1 != null)
            {
                args.output.PushSafe(new SigninOut(ex1, Exceptions.GetHttpStatus(ex1), responseBody, this.ct, Callback));
            }
            else
            {
                // Signin returns an empty Connection without an exception only if ReadData yields
                // one, and that case is reported as a login failure.
                if (connection.Empty) { args.output.PushSafe(new SigninOut(new LoginFailedException(), null, responseBody, this.ct, Callback)); }
                else { args.output.PushSafe(new SigninOut(Credentials, Opts, connection, System.Net.HttpStatusCode.OK, responseBody, this.ct, Callback)); }
            }
            // Pushed after the SigninOut, so the callback output is queued first. The check is a
            // reference comparison against the shared ServerUnavailable instance that Signin
            // assigns.
            if (ex1 == Exceptions.ServerUnavailable)
            {
                args.output.PushSafe(LostRestConnectionOut.From(ex1));
            }
            return Running.Finished;
        }

        /// <summary>
        /// Reached from the base Run on non-connection errors; it reports the error through the
        /// callback like any other failure.
        /// </summary>
        protected override Running HandleException(Exception ex, RunArgs args)
        {
            args.output.PushSafe(new SigninOut(ex, null, null, this.ct, Callback));
            return Worker.Running.Finished;
        }

        Connection Signin(ICredentials credentials, LoginOpts opts, out Exception exception, out JObject responseBody)
        {
            exception = null;
            responseBody = null;
            try
            {
                string url = HttpLogic.Server + "signin?filter=teams,integrations&want=assets";
                var request = new HttpRequestMessage(HttpMethod.Post, url);
                credentials.Configure(opts, request);
                // The call blocks on SendAsync with the token, so a cancellation surfaces as an
                // exception caught below.
                HttpResponseMessage response = HttpLogic.GetClient().SendAsync(request, ct).GetAwaiter().GetResult();

                if (response == null) { throw new LoginFailedException("There was no response"); }
                byte[] respBody = response.Content.ReadAsByteArrayAsync().Result;
                // JSON parse errors are ignored only for failing statuses. On a success status
                // they reach the catch and are returned as the exception.
                try { responseBody = ReadResponseBody(respBody); }
                catch (Newtonsoft.Json.JsonReaderException) when (!response.IsSuccessStatusCode) { responseBody = null; }
                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw Exceptions.Unauthorized;
                    }

                    // For example, a body {"type":"SERVER_ERROR/SHARE","message":"This account
                    // uses SSO"} throws Exceptions.SsoAccount, another message throws
                    // BadRequestException with that text, and no usable message throws
                    // Exceptions.BadRequest.
                    if (response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        string serverMessage = ServerMessage(responseBody);
                        if (!string.IsNullOrEmpty(serverMessage))
                        {
                            if (serverMessage == "This account uses SSO")
                            {
                                throw Exceptions.SsoAccount;
                            }
                            throw new BadRequestException(serverMessage);
                        }
                        throw Exceptions.BadRequest;
                    }

                    throw new StatusCodeException((int)response.StatusCode, "HTTP " + response.StatusCode);
                }
                // A success status with an empty body counts as a failure. Otherwise the
                // Connection is read from the raw bytes, not from the parsed JObject.
                if (responseBody == null) { throw new LoginFailedException("There was no response"); }
                // response is good
                var connection = ConnectionIo.ReadData(respBody);

                return connection;
            }
            catch (Exception ex)
            {
                Api.Logger.LogError("/signin error " + ex.Message + " type " + ex.GetType().FullName);
                // Connect failures and closed connections become the shared ServerUnavailable
                // instance; any other exception is returned unchanged.
                var ws = HttpLogic.GetWebStatus(ex);
                if (ws == WebExceptionStatus.ConnectFailure || ws == WebExceptionStatus.ConnectionClosed)
                {
                    exception = Exceptions.ServerUnavailable;
                }
                else { exception = ex; }
            }
            // Reached only after an exception, so callers must check the exception before using
            // this empty Connection.
            return new Connection();
        }

        static JObject ReadResponseBody(byte[] body)
        {
            if (body == null || body.Length == 0) { return null; }
            var v = Encoding.UTF8.GetString(body);
            return JObject.Parse(v);
        }

        /// <summary>
        /// Returns the message only when both fields are strings and the type is
        /// "SERVER_ERROR/SHARE"; otherwise it returns null.
        /// </summary>
        static string ServerMessage(JObject resp)
        {
            if (resp == null) { return null; }
            JProperty pt = resp.Property("type");
            JProperty pm = resp.Property("message");
            if (pt == null || pm == null) { return null; }
            if (pt.Value == null || pm.Value == null) { return null; }
            if (pt.Value.Type != JTokenType.String || pm.Value.Type != JTokenType.String) { return null; }
            string t = pt.Value.Value<string>();
            string m = pt.Value.Value<string>();
            if (t == "SERVER_ERROR/SHARE")
            {
                return pm.Value.Value<string>();
            }
            return null;
        }
    }

    class SigninOut : Output
    {
        /// <summary>
        /// The failure form leaves credentials, opts and connection unset.
        /// </summary>
        internal SigninOut(Exception ex, HttpStatusCode? rs, JObject responseBody, CancellationToken ct, Action<SigninOut> callback)
        {
            exception = ex;
            this.ct = ct;
            responseStatus = rs;
            this.responseBody = responseBody;
            this.callback = callback;
        }

        internal SigninOut(ICredentials creds, LoginOpts opts, Connection conn, HttpStatusCode? responseStatus, JObject responseBody, CancellationToken ct, Action<SigninOut> callback)
        {
            exception = null;
            credentials = creds;
            this.opts = opts;
            connection = conn;
            this.responseStatus = responseStatus;
            this.responseBody = responseBody;
            this.ct = ct;
            this.callback = callback;
        }

        private readonly CancellationToken ct;
        private readonly Action<SigninOut> callback;
        public Exception exception { get; private set; }
        public ICredentials credentials { get; private set; }
        public LoginOpts opts { get; private set; }
        public Connection connection { get; private set; }
        public HttpStatusCode? responseStatus { get; private set; }
        public JObject responseBody { get; private set; }

        public override void Run(Api api)
        {
            // A canceled token drops the output without invoking the callback.
            if (ct.IsCancellationRequested) { return; }
            callback?.Invoke(this);
        }
    }
}
