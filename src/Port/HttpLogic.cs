/*
 * Holds process-wide HTTP state in static fields: a single HttpClient created by the first
 * instance and disposed on Close, the server address, and a ConnectionData snapshot. The snapshot
 * is replaced under a lock whenever the login state reports a connection. The static download
 * helpers read that snapshot under the same lock to pick auth, endpoint and temp path, then hand
 * the transfer to Download.File.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;

using Port.HttpPrivate;
using Port.Lifecycle;

namespace Port
{
    class HttpLogic : IOpener, ICloser
    {
        public static string Server;
        readonly string TmpPath;

        static readonly object ClientLock = new object();
        static HttpClient Client = null;

        internal static HttpClient GetClient()
        {
            return Client;
        }

        internal static bool IsKnownServer(string s)
        {
            return Url.IsKnown(s);
        }

        internal static string VerifyServer(string suggestedServer)
        {
            return Url.VerifyServer(suggestedServer);
        }

        /// <summary>
        /// Unwraps HttpRequestException to its inner exception recursively and returns a
        /// WebException's status; anything else, including null, gives UnknownError.
        /// </summary>
        public static WebExceptionStatus GetWebStatus(Exception ex)
        {
            if (ex == null)
            {
                return WebExceptionStatus.UnknownError;
            }
            var httpex = ex as HttpRequestException;
            if (httpex != null)
            {
                return GetWebStatus(httpex.InnerException);
            }
            var webex = ex as WebException;
            if (webex != null)
            {
                return webex.Status;
            }
            return WebExceptionStatus.UnknownError;
        }

        static readonly object ConnectionLock = new object();
        /// <summary>
        /// Starts with an empty Connection and no temp path, so downloads made before the first
        /// connected login state use this default.
        /// </summary>
        static ConnectionData ConnectionData = new ConnectionData(new Connection(), null);

        internal static void DownloadFile(string endpoint, string tmpfilename, string filename)
        {
            var cd = GetConnectionData();

            Download.File(cd.JwtAuth, endpoint, tmpfilename, filename);
        }

        internal static void DownloadAsset(string assetid, string query, string filename)
        {
            var cd = GetConnectionData();

            string endpoint = cd.MakeEndpoint(assetid);
            if (!string.IsNullOrEmpty(query))
            {
                endpoint = endpoint + "?" + query;
            }

            string tmpfilename;
            if (!string.IsNullOrEmpty(cd.TmpPath))
            {
                // A configured temp path gets a unique GUID-named .tmp file; otherwise
                // Path.GetTempFileName supplies one, which it also creates on disk.
                tmpfilename = Path.Combine(cd.TmpPath, Guid.NewGuid().ToString() + ".tmp");
            }
            else
            {
                tmpfilename = Path.GetTempFileName();
            }

            Download.File(cd.AssetAuth, endpoint, tmpfilename, filename);
        }

        internal HttpLogic(Api api, string server)
        {
            api.lifecycle.AddOpener(this);
            api.lifecycle.AddCloser(this);

            Server = server;
            this.TmpPath = api.Cfg.TmpPath;

            // The lock ensures only one client is built even if several instances are constructed
            // at once. Later instances reuse that client and only overwrite Server.
            lock (ClientLock)
            {
                if (Client == null)
                {
                    // Cookies are disabled, gzip and deflate responses are decompressed
                    // automatically, and requests time out after 30 seconds.
                    Client = new HttpClient(new HttpClientHandler
                    {
                        UseCookies = false,
                        AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
                    })
                    {
                        Timeout = TimeSpan.FromSeconds(30d)
                    };
                }
            }
        }

        public void Open(Api api)
        {
            // sign into http server when sign into mqtt
            api._loginLogic._sm.OnLoginStateChanged += OnLoginStateChanged;
        }

        public void Close()
        {
            // Disposing nulls the shared client for every instance, so GetClient returns null
            // until another HttpLogic is constructed.
            lock (ClientLock)
            {
                if (Client != null)
                {
                    Client.Dispose();
                    Client = null;
                }
            }
        }

        void OnLoginStateChanged(LoginState s)
        {
            if (s.IsConnected)
            {
                var cd = new ConnectionData(s._connection, this.TmpPath);
                lock (ConnectionLock)
                {
                    ConnectionData = cd;
                }
            }
        }

        static ConnectionData GetConnectionData()
        {
            lock (ConnectionLock)
            {
                return ConnectionData;
            }
        }
    }
}
