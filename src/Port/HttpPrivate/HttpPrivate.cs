/*
 * Downloads a URL into a file in retrying chunks. Download.File writes into a temporary file
 * through LoopFile and then replaces the target; the temporary file is deleted in every case. A
 * HEAD request picks the strategy: when the server reports "Accept-Ranges: bytes" and a length,
 * RangeHasLength fetches byte ranges one after another and shrinks the chunk after timeouts.
 * Otherwise RangeUnsupported fetches the whole body in one request. LoopFile keeps sending GET
 * requests until the ranger reports completion or too many failures, and then throws with the last
 * error.
 */
using System;
using System.Net.Http;
using System.IO;

namespace Port.HttpPrivate
{
    internal static class Download
    {
        internal static void File(IAuth auth, string endpoint, string tmpfilename, string filename)
        {
            try
            {
                // FileMode.Create truncates any leftover temporary file. FileShare.None keeps
                // other handles off it while it is written.
                using (FileStream fs = new FileStream(tmpfilename,
                  FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    LoopFile(auth, endpoint, tmpfilename, fs);
                    // The stream is closed before the move, which releases the handle on the
                    // temporary file. The old target is deleted before the move.
                    fs.Close();
                    System.IO.File.Delete(filename);
                    System.IO.File.Move(tmpfilename, filename);
                }
            }
            catch (IOException ex)
            {
                // Both catch branches log and rethrow, so the caller still sees the failure.
                Api.Logger.LogError("HttpPrivate.Download.File() error=" + ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                Api.Logger.Log("Download err " + ex.Message);
                throw;
            }
            finally
            {
                // After a successful move the temporary name no longer exists, and deleting a
                // missing file does not throw. After a failure this removes partial data.
                try { System.IO.File.Delete(tmpfilename); }
                catch (Exception) { }
            }
        }

        private static void LoopFile(IAuth auth, string endpoint, string tmpfilename, Stream dst)
        {
            // This makes an extra HEAD request before the first GET.
            IRanger ranger = MakeRanger(endpoint, auth);

            Exception lastErr = null;

            while (!ranger.IsFailed)
            {
                try
                {
                    HttpRequestMessage req = new HttpRequestMessage(
                      HttpMethod.Get, endpoint);
                    auth.WriteTo(req);
                    // For ranged downloads, each request asks for the next chunk, starting at the
                    // bytes already written.
                    ranger.SetHeader(req);
                    var resp = HttpLogic.GetClient().SendAsync(req).GetAwaiter().GetResult();
                    if (resp == null) { throw new Exception("Unknown download error"); }
                    if (!resp.IsSuccessStatusCode) { throw new Exception("HTTP Response : " + resp.StatusCode.ToString()); }
                    ranger.HandleResponse(resp, dst);
                    // RangeHasLength is complete once the written bytes reach the reported length.
                    // RangeUnsupported is complete after one successful body copy.
                    if (ranger.IsComplete) { return; }
                }
                catch (System.Threading.Tasks.TaskCanceledException ex)
                {
                    lastErr = ex;
                    ranger.NextRange();
                }
                catch (Exception ex)
                {
                    // Any other error, including a non-success status, counts as one failure.
                    Api.Logger.Log("Download.LoopFile() err " + ex.Message + " type " + ex.GetType().FullName);
                    lastErr = ex;
                    ranger.Failed();
                }
            }

            // Reached only when the ranger reports IsFailed.
            string errText = "Download out of retries: " + endpoint;
            if (lastErr != null) { errText += " lastErr: " + lastErr.Message; }
            throw new Exception(errText);
        }

        private static IRanger MakeRanger(string endpoint, IAuth auth)
        {
            try
            {
                HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Head, endpoint);
                auth.WriteTo(req);
                var a = HttpLogic.GetClient().SendAsync(req).GetAwaiter();
                return MakeRanger(a.GetResult());
            }
            catch (Exception ex)
            {
                Api.Logger.Log("Download.MakeRanger(ep) ex=" + ex.Message);
            }
            // A failed HEAD request or an exception falls back to whole-body download.
            return new RangeUnsupported();
        }

        private static IRanger MakeRanger(HttpResponseMessage resp)
        {
            try
            {
                if (resp == null || !resp.IsSuccessStatusCode) { return new RangeUnsupported(); }
                string acceptsRange = GetHeader(resp.Headers, "Accept-Ranges");
                string contentLength = GetHeader(resp.Headers, "Content-Length");
                if (string.IsNullOrEmpty(contentLength)) { contentLength = GetHeader(resp.Headers, "Content-Lengthhack"); }
                if (!string.IsNullOrEmpty(acceptsRange) &&
                    acceptsRange == "bytes" &&
                    !string.IsNullOrEmpty(contentLength))
                {
                    // Convert.ToInt64 throws on a non-numeric value, and that exception is caught,
                    // which leads to a whole-body download.
                    return new RangeHasLength(Convert.ToInt64(contentLength));
                }
            }
            catch (Exception ex)
            {
                Api.Logger.Log("Download.MakeRanger(resp) ex=" + ex.Message);
            }
            return new RangeUnsupported();

        }

        /// <summary>
        /// Returns the first value of the header, or null when the header is absent.
        /// </summary>
        private static string GetHeader(System.Net.Http.Headers.HttpResponseHeaders headers, string key)
        {
            System.Collections.Generic.IEnumerable<string> value;
            if (headers.TryGetValues(key, out value))
            {
                foreach (string v in value)
                {
                    return v;
                }
            }
            return null;
        }

    }

    internal class RangeUnsupported : IRanger
    {
        private bool Completed;
        /// <summary>
        /// Failures counted from errors and timeouts. At FailMax the loop stops.
        /// </summary>
        private int FailCount;
        public bool IsComplete
        {
            get { return Completed; }
        }
        public bool IsFailed
        {
            get { return FailCount >= RangeConstants.FailMax; }
        }
        public void Failed()
        {
            FailCount++;
        }
        public void SetHeader(HttpRequestMessage req)
        {
            // no op.
        }
        public void HandleResponse(HttpResponseMessage resp, Stream s)
        {
            // The whole body goes into the stream, and the download is marked complete after the
            // copy finishes.
            resp.Content.CopyToAsync(s).Wait();
            s.Flush();
            Completed = true;
        }
        public void NextRange()
        {
            FailCount++;
        }
    }

    /// <summary>
    /// Tracks progress through BytesWritten and chunk size through Index into ByteRanges. Progress
    /// resets the failure count, and a response that adds no bytes increments it.
    /// </summary>
    internal abstract class RangeSupported : IRanger
    {
        private int FailCount;
        protected long BytesWritten;
        protected long ByteRange;
        protected int Index;
        public bool IsFailed
        {
            get { return FailCount >= RangeConstants.FailMax; }
        }
        public virtual bool IsComplete { get { return false; } }
        public RangeSupported()
        {
            // Starts with the largest chunk.
            ByteRange = RangeConstants.ByteRanges[0];
        }
        public void Failed()
        {
            FailCount++;
        }
        public void SetHeader(HttpRequestMessage req)
        {
            if (ByteRange <= 0) { return; }
            var from = new Nullable<long>(BytesWritten);
            // HTTP ranges are inclusive, so each request asks for ByteRange + 1 bytes. Example:
            // with 0 bytes written and the first chunk, the header is "bytes=0-5242880". The next
            // request then starts at the new stream length.
            var to = new Nullable<long>(BytesWritten + ByteRange);
            req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(from, to);
        }
        public void HandleResponse(HttpResponseMessage resp, Stream s)
        {
            long originalBytes = BytesWritten;
            resp.Content.CopyToAsync(s).Wait();
            s.Flush();
            // Progress is read from the stream length, so the stream must hold only this
            // download's data.
            BytesWritten = s.Length;
            if (BytesWritten > originalBytes) { FailCount = 0; }
            else { FailCount++; }
        }
        public void NextRange()
        {
            // Example: Index goes from 0 to 1, the chunk becomes 2621440 bytes and the failure
            // count resets. Once Index passes the last entry, the chunk stays at 327680 bytes and
            // each further timeout only adds a failure, until 10 stop the loop.
            Index++;
            FailCount++;
            if (Index >= RangeConstants.ByteRanges.Length) { return; }
            FailCount = 0;
            ByteRange = RangeConstants.ByteRanges[Index];
        }
    }

    internal class RangeHasLength : RangeSupported
    {
        private readonly long ContentLength;
        public override bool IsComplete
        {
            get { return BytesWritten >= ContentLength; }
        }
        public RangeHasLength(long contentLength)
        {
            ContentLength = contentLength;
        }
    }
    
    internal static class RangeConstants
    {
        /// <summary>
        /// The number of failures after which a ranger reports IsFailed.
        /// </summary>
        internal const int FailMax = 10;
        internal const long largest_bytes = 5242880; // 5 MB
        internal const long bytes_in_kb = 1024;
        internal const long kb_in_mb = 1024;
        internal const long mb_in_gb = 1024;
        internal const long bytes_in_mb = bytes_in_kb * kb_in_mb;
        internal const long bytes_in_gb = bytes_in_mb * mb_in_gb;
        /// <summary>
        /// Chunk sizes tried in order: 5242880, 2621440, 1310720, 655360 and 327680 bytes.
        /// </summary>
        internal static readonly long[] ByteRanges = new long[]{
        largest_bytes,
        largest_bytes / 2,
        largest_bytes / 4,
        largest_bytes / 8,
        largest_bytes / 16,
    };
    }
}
