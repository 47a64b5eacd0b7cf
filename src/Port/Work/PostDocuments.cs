//using Port.Content;
//using Port.JX;
using Port.Worker;
using System;
using System.Net.Http;
using System.Text;

namespace Port.Work
{
    /// <summary>
    /// Sends a SetDocumentsInput's documents as JSON arrays POSTed to documents/&lt;trail path&gt;,
    /// splitting them into several requests when a batch grows past PacketSize, then queues the
    /// outcome for the Status callback.
    /// </summary>
    public class PostDocuments : Input
    {
        readonly Trail Trail;
        readonly SetDocumentsInput Sdi;
        readonly string LocalHost;
        readonly string Jwt;
        readonly Action<Exception> Status;
        /// <summary>
        /// Counted in characters of the builder, not bytes; a batch is sent once it reaches this
        /// size, so one batch can exceed it by a whole document.
        /// </summary>
        const int PacketSize = 65536;

        public PostDocuments(
        Api api,
        Trail trail,
        SetDocumentsInput sdi,
        Action<Exception> status,
        ConstructArgs args
            ) : base(args)
        {
            Trail = trail;
            Sdi = sdi;
            // Server and token are captured here; later changes to HttpLogic.Server or the
            // connection's jwt do not reach this job.
            LocalHost = HttpLogic.Server;
            Jwt = api.connection.jwt;
            Status = status;
        }

        public override Running Run(RunArgs args)
        {
            Exception exc = null;
            try
            {
                // Cancellation is thrown so the catch below reports it to Status like any other
                // error.
                if (canceled)
                    throw new OperationCanceledException();

                var documents = Sdi.GetDocuments();
                if (documents != null && documents.Length != 0)
                {
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < documents.Length; ++i)
                    {
                        if (canceled)
                            throw new OperationCanceledException();

                        var doc = documents[i];
                        if (Accept(Sdi, doc))
                        {
                            // The first document accepted after a flush opens a new array.
                            if (sb.Length < 1)
                                sb.Append("[ ");
                            else
                                sb.Append(", ");

                            var jo = doc.SerializeToJObject();
                            sb.Append(jo.ToString());

                            if (sb.Length >= PacketSize)
                            {
                                Flush(sb);
                                sb.Clear();
                            }
                        }
                    }

                    // Sends the last partial batch; Flush skips an empty builder, so no request is
                    // made when no document was accepted.
                    Flush(sb);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and passed to Status instead of propagating; batches sent
                // before the failure stay sent.
                Api.Logger.LogError("PostDocuments: " + ex.Message);
                exc = ex;
            }


            // Status runs later on the thread that runs outputs; without a callback nothing is
            // reported.
            if (Status != null)
                args.output.Push(new PostDocumentsOutput(Status, exc));

            return Running.Finished;
        }

        private void Flush(StringBuilder sb)
        {
            if (sb.Length < 1)
                return;
            sb.Append(" ]");

            var url = string.Format("{0}documents", LocalHost);
            // Trail.Path {"a", "b"} gives "<server>documents/a/b".
            foreach (var t in Trail.Path)
                url = url + "/" + t;
            var msg = new HttpRequestMessage(HttpMethod.Post, url);
            msg.Headers.Add("Cookie", Strings.Security.CookieJwt + "=" + Jwt);
            var content = new StringContent(
                sb.ToString(),
                Encoding.UTF8,
                "application/json");
            msg.Content = content;
            var task = HttpLogic.GetClient().SendAsync(msg);
            var result = task.Result;
            if (result == null)
                throw new Exception("Error posting documents");
            // Only 200 counts as success; any other code, including other 2xx codes, throws and
            // stops the remaining batches.
            if (result.StatusCode != System.Net.HttpStatusCode.OK)
                throw new Exception("HTTP Response : " + result.StatusCode);
        }

        /// <summary>
        /// Null documents are skipped; with no element filter, or for a document without "wid",
        /// every document passes; otherwise its wid must equal one of sdi.elements.
        /// </summary>
        private static bool Accept(SetDocumentsInput sdi, Document doc)
        {
            if (doc == null)
                return false;
            string wid = doc.GetString("wid");
            if (
                sdi.elements == null || sdi.elements.Length < 1
                || string.IsNullOrEmpty(wid))
            {
                return true;
            }
            foreach (string s in sdi.elements)
            {
                if (s == wid)
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Carries the result to the thread that runs outputs; Run invokes Status with null on success
    /// or with the caught exception.
    /// </summary>
    public class PostDocumentsOutput : Output
    {
        private Exception error;
        private Action<Exception> Status;

        public PostDocumentsOutput(Action<Exception> Status, Exception error)
        {
            this.error = error;
            this.Status = Status;
        }

        public override void Run(Api api)
        {
            Status(error);
        }
    }
}
