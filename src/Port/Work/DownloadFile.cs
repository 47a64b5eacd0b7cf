/*
 * Downloads one asset into a local cache file on a worker thread and reports the result through
 * subclass hooks. The constructor strips a trailing .gz to get the remote id, treats an empty id
 * or an existing file at that path as local, and otherwise asks the config for a cache filename.
 * RunRequest returns at once when the target already exists; otherwise it downloads into a temp
 * file by one of three routes, retries failures up to ten times, then moves the temp file into
 * place and deletes leftovers. outputQueue is set for the length of a run and cleared when it
 * finishes, so AddOutput only forwards during a run.
 */
using Port.Parse;
using Port.Worker;
using System.Collections.Generic;
using System;
//using Port.Content;
using System.Net.Http;
using System.IO;

namespace Port.Work
{
    public abstract class DownloadFile : Rest.RequestInput
    {
        protected readonly string assetid;
        private readonly string query;
        /// <summary>
        /// assetid without a trailing .gz in any letter case; this is the id sent to the server.
        /// </summary>
        private readonly string remoteAssetid;
        private readonly string dstfilename;
        /// <summary>
        /// True when there is nothing to fetch: the id is empty or names an existing file.
        /// </summary>
        private readonly bool local;

        const int max_retries = 10;
        /// <summary>
        /// Only the first zero-length download counts as a failure; a second empty file is accepted
        /// and moved into place.
        /// </summary>
        const int max_zero_length_files = 1;

        Async.Shuttle<Output> outputQueue;

        /// <summary>
        /// Token read from the api connection at construction and sent as a cookie on integration
        /// downloads.
        /// </summary>
        private readonly string Jwt;

        const string gz_ext_lower = ".gz";
        const string gz_ext_upper = ".GZ";

        protected abstract void OnDownloadOk(string filename);


        /// <summary>
        /// Returns null when nothing is asked for, and size is added only when both dimensions are
        /// positive: (100, 50, true) gives "w=100&amp;h=50&amp;auto=compress", (100, 0, true) gives
        /// "auto=compress", and (100, 0, false) gives an empty string rather than null.
        /// </summary>
        public static string BuildQuery(int width, int height, bool compress)
        {
            if (width < 1 && height < 1 && !compress)
                return null;

            var sb = StringBuilderCache.Acquire(32);
            if (width > 0 && height > 0)
            {
                sb.Append("w=");
                sb.Append(width);
                sb.Append("&h=");
                sb.Append(height);
            }

            if (compress)
            {
                if (sb.Length > 0)
                    sb.Append("&");
                sb.Append("auto=compress");
            }

            return StringBuilderCache.GetStringAndRelease(sb);
        }

        public DownloadFile(
            Api api,
            string assetid, string query,
            IPriority priority = null,
            Thread channels = Thread.Download
            )
            : base(api, new Input.ConstructArgs(null, priority), false)
        {
            this.query = query;
            this.channels = channels;
            string remoteAssetid = assetid;
            // A name like "photo.JPG.Gz" is fetched as "photo.JPG", while assetid keeps the full
            // name.
            if (!string.IsNullOrEmpty(assetid) && StringIsGz(assetid))
                remoteAssetid = assetid.Substring(0, assetid.Length-gz_ext_lower.Length);
            this.remoteAssetid = remoteAssetid;

            local = string.IsNullOrEmpty(assetid) || File.Exists(remoteAssetid);
            this.assetid = assetid;
            // Local ids use the given path directly as the destination; remote ones map to a cache
            // file named from the lowercased remote id and the query.
            this.dstfilename = local ? assetid : ToFilename(
                api, remoteAssetid, query);
            // Remote downloads use the asset id as affinity, so ThreadPool keeps requests for the
            // same asset on one thread while earlier ones are still pending.
            affinity = local ? null : assetid;
            Jwt = api.connection.jwt;
        }

        /// <summary>
        /// Compares the last three characters to ".gz", letting each letter be either case, so
        /// "x.gZ" matches; strings shorter than three characters return false.
        /// </summary>
        private static bool StringIsGz(string s)
        {
            if (s.Length < gz_ext_lower.Length)
                return false;
            int s_idx = s.Length - gz_ext_lower.Length;
            if (s[s_idx] != gz_ext_lower[0])
                return false;
            for (int extidx = 1; ++s_idx < s.Length; ++extidx)
            {
                char c = s[s_idx];
                if (c != gz_ext_lower[extidx] && c != gz_ext_upper[extidx])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Assetid "Abc" with query "w=10" becomes "w=10-abc" before GetCacheFile; an empty result
        /// from the config becomes null.
        /// </summary>
        private static string ToFilename(Api api, string assetid, string query)
        {
            var name = assetid.ToLower();
            if (!string.IsNullOrEmpty(query))
                name = query + "-" + name;

            var file = api.Cfg.GetCacheFile("asset", name);
            return string.IsNullOrEmpty(file) ? null : file;
        }

        protected override Running RunRequest(Input.RunArgs args, Rest.Request request)
        {
            outputQueue = args.output;

            // Nothing to download: the id is empty or the destination is already cached, so the
            // file is touched and reported ready with no network call.
            if (string.IsNullOrEmpty(assetid) || 
                (!string.IsNullOrEmpty(dstfilename) && File.Exists(dstfilename)))
            {
                FilesLogic.AccessFile(dstfilename);
                OnDownloadOk(dstfilename);
                outputQueue = null;
                return Running.Finished;
            }

            // Ids with a dash after the type's dot, such as "t.box-1", take the thumbnail route
            // instead of the regular asset download.
            var is_integration_asset = !string.IsNullOrEmpty(Exp.Id.ExtractIntegration(assetid));

            List<string> junk = new List<string>();

            string outfile;
            // Each run writes to its own fresh temp file, under TmpPath when configured, so
            // concurrent downloads never write to the same partial file.
            if (!string.IsNullOrEmpty(cfg.TmpPath))
                outfile = Path.Combine(cfg.TmpPath, Guid.NewGuid().ToString() + ".tmp");
            else
                outfile = Path.GetTempFileName();

            Exception exc = null;

            // After a successful move the temp file no longer exists and CleanJunk skips it; after
            // a failure it is deleted.
            junk.Add(outfile);

            int zero_length_files = 0;
            for (int retry = 0; retry < max_retries; ++retry)
            {
                // Cancellation is checked before each attempt and reported through
                // HandleException, which calls OnDownloadError.
                if (canceled)
                    return HandleException(new Rest.CanceledException(), args);
                try
                {
                    if (is_integration_asset)
                        DownloadIntegrationAsset(remoteAssetid, outfile);
                    else if (Experimental.RangedAssets)
                        HttpLogic.DownloadAsset(remoteAssetid, query, outfile);
                    else
                        request.DownloadAsset(remoteAssetid, query, outfile);

                    // FileLength returns -1 for a missing or unreadable file, which is not treated
                    // as empty here.
                    if (zero_length_files < max_zero_length_files && FileLength(outfile) == 0)
                    {
                        zero_length_files += 1;
                        throw new Exception("Missing file");
                    }

                    var move_err = MoveFile(
                        sourceFileName: outfile,
                        destFileName: dstfilename);
                    if (move_err != null)
                        throw move_err;

                    CleanJunk(junk);
                    FilesLogic.AccessFile(dstfilename);
                    OnDownloadOk(dstfilename);
                    outputQueue = null;
                    return Running.Finished;
                }
                catch (Exception ex)
                {
                    // The error is kept and the loop tries again; only the last attempt's
                    // exception reaches HandleException.
                    exc = ex;
                }
            }

            CleanJunk(junk);
            if (exc == null)
                exc = new Exception("DownloadFile: Too many retries for " + assetid);
            return HandleException(exc, args);
        }

        private Exception MoveFile(string sourceFileName, string destFileName)
        {
            try
            {
                File.Move(sourceFileName, destFileName);
            }
            catch (Exception ex)
            {
                // There may have been an race-condition where there
                //   may be two or more DownloadFile activating to
                //   same destFileName before the assetmanager.
                //   Therefore it is okay if the target file is there.
                //
                if (!File.Exists(destFileName))
                    return ex;
            }

            return null;
        }

        /// <summary>
        /// FileInfo.Length throws for a missing file, so both a missing file and any other error
        /// give -1.
        /// </summary>
        private static long FileLength(string fn)
        {
            try
            {
                var info = new System.IO.FileInfo(fn);
                return info.Length;
            }
            catch (Exception)
            {

            }
            return -1;
        }

        /// <summary>
        /// Reports through OnDownloadError, clears outputQueue so AddOutput stops forwarding, and
        /// ends the request as Finished.
        /// </summary>
        protected override Running HandleException(Exception ex, Input.RunArgs args)
        {
            OnDownloadError(ex);
            outputQueue = null;
            return Running.Finished;
        }

        protected virtual void OnDownloadError(Exception ex)
        {
            Api.Logger.Log("Handle file error " + ex.Message + " for asset " + assetid);
        }

        /// <summary>
        /// Pushed outputs are run later by ThreadPool.Update; null outputs and calls made outside a
        /// run are dropped.
        /// </summary>
        protected void AddOutput(Output output)
        {
            if (output == null || outputQueue == null)
                return;
            outputQueue.PushSafe(output);
        }

        /// <summary>
        /// Deletion errors are ignored, so a locked temp file is left behind rather than failing
        /// the download.
        /// </summary>
        private void CleanJunk(List<string> junk)
        {
            foreach(var file in junk)
            {
                try
                {
                    if (!string.IsNullOrEmpty(file))
                    {
                        if (File.Exists(file))
                        {
                            File.Delete(file);
                        }
                    }
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Fetches the thumbnail for src from the HttpLogic server with the JWT cookie, blocking on
        /// each async step, and writes it to dst, truncating any existing file; a non-success
        /// status throws, which the retry loop in RunRequest catches.
        /// </summary>
        private void DownloadIntegrationAsset(string src, string dst)
        {
            var url = Port.HttpLogic.Server + "content/" + src + "/thumbnail";
            var msg = new HttpRequestMessage(HttpMethod.Get, url);
            msg.Headers.Add("Cookie", Strings.Security.CookieJwt + "=" + Jwt);
            var task = HttpLogic.GetClient().SendAsync(msg);
            HttpResponseMessage result = task.Result;
            if (result == null)
                throw new Exception("Error getting access");
            if (result.IsSuccessStatusCode)
            {
                using (var outstream = result.Content.ReadAsStreamAsync().Result)
                {
                    using (var writestream = File.Open(dst,FileMode.Create))
                    {
                        outstream.CopyToAsync(writestream).Wait();
                    }
                }
                return;
            }
            throw new Exception("Error getting access");
        }
    }
}
