/*
 * Request wraps a WebClient subclass that records its last WebRequest and enables gzip/deflate
 * decompression, and adds REST helpers on top of it. Relative paths go through the UrlBuilder,
 * Method values become verb strings, and string bodies are sent as UTF-8. Connect installs a
 * connection snapshot and its cookie auth on the client, replacing them only when the device id or
 * JWT changes, and IsConnected requires both to be non-empty. Headers added with SetHeader are
 * tracked so RemoveHeaders can strip only those between calls. Static helpers pull the HTTP
 * status, web status and response body out of a WebException for callers' error handling.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Specialized;
using System.Collections.Generic;

namespace Port.Rest
{
    public class Request : IDisposable
    {
        const string HeaderContentType = "Content-Type";
        const string HeaderUserAgent = "User-Agent";

        /// <summary>
        /// A read-only copy of a Connection's auth, device and asset fields, taken so a Request
        /// keeps stable values while it runs.
        /// </summary>
        public struct Conn
        {
            public readonly string deviceid;
            public readonly string userid;
            public readonly long maxFileSize;
            public readonly long multiMin;
            public readonly string asseturl;

            public readonly string Jwt;
            public readonly string AssetKeyPairId;
            public readonly string AssetPolicy;
            public readonly string AssetSig;

            public Conn(Connection c)
            {
                Jwt = c.jwt;
                AssetKeyPairId = c.assetKeyPairId;
                AssetPolicy = c.assetPolicy;
                AssetSig = c.assetSig;
                deviceid = c.deviceid;
                userid = c.userid;
                maxFileSize = c.maxFileSize;
                multiMin = c.multiMin;
                asseturl = c.asseturl;
            }

            /// <summary>
            /// Only the device id and JWT are compared, so a change confined to maxFileSize,
            /// multiMin or the asset fields does not make Connect reinstall anything.
            /// </summary>
            public bool SameAs(Conn that)
            {
                if (deviceid != that.deviceid) { return false; }
                return Jwt == that.Jwt;
            }
        }

        /// <summary>
        /// This starts as the default struct with all fields null or zero, so IsConnected is false
        /// until Connect succeeds.
        /// </summary>
        private Conn _conn;
        public string deviceid { get { return _conn.deviceid; } }
        public string userid { get { return _conn.userid; } }
        public long maxFileSize { get { return _conn.maxFileSize; } }
        public long multiMin { get { return _conn.multiMin; } }

        internal UrlBuilder makeUrl { get; private set; }

        private class MyWebClient : WebClient
        {
            public WebRequest lastRequest;

            protected override WebRequest GetWebRequest(Uri address)
            {
                // The request is stored so UploadStream can read the response of the write it
                // opened.
                WebRequest w = this.lastRequest = base.GetWebRequest(address);

                var req = w as HttpWebRequest;
                if (req != null) { req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate; }

                return w;
            }
        }

        private MyWebClient _client = new MyWebClient();
        /// <summary>
        /// A single zero byte, sent as the body when none is given.
        /// </summary>
        private byte[] _emptyData = new byte[1];

        public Request(UrlBuilder urlBuilder)
        {
            makeUrl = urlBuilder;
            // Set directly rather than through SetHeader, so RemoveHeaders never strips it.
            _client.Headers[HeaderUserAgent] = "Anything";
        }

        /// <summary>
        /// Only ConnectFailure and ConnectionClosed count as lost; timeouts and HTTP errors do not.
        /// </summary>
        public static bool IsLostConnection(Exception ex)
        {
            var x = ex as WebException;
            if (x == null) { return false; }
            return x.Status == WebExceptionStatus.ConnectFailure || x.Status == WebExceptionStatus.ConnectionClosed;
        }

        /// <summary>
        /// Returns HttpStatusCode.Unused when the exception is not a WebException or carries no
        /// HTTP response.
        /// </summary>
        public static HttpStatusCode GetStatusCodeFor(Exception ex)
        {
            var x = ex as WebException;
            if (x != null)
            {
                var c = (x.Response as HttpWebResponse)?.StatusCode;
                if (c != null) { return c.Value; }
                if (x.Status == WebExceptionStatus.ProtocolError && x.Response != null)
                {
                    return ((HttpWebResponse)x.Response).StatusCode;
                }
            }
            return HttpStatusCode.Unused;
        }

        public static WebExceptionStatus GetWebStatusCodeFor(Exception ex)
        {
            var x = ex as WebException;
            return x?.Status ?? WebExceptionStatus.UnknownError;
        }

        /// <summary>
        /// Any failure, such as a non-WebException or a missing response, is swallowed and yields
        /// null.
        /// </summary>
        public static string GetResponseBodyFor(Exception ex)
        {
            try
            {
                if (ex is WebException)
                {
                    var x = ex as WebException;
                    var encoding = System.Text.Encoding.UTF8;
                    using (var sr = new StreamReader(x.Response.GetResponseStream(), encoding))
                    {
                        return sr.ReadToEnd();
                    }
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Escapes a value with Uri.EscapeUriString before it is placed in a path.
        /// </summary>
        public string UE(string v) { return Uri.EscapeUriString(v); }

        public NameValueCollection GetResponseHeaders()
        {
            return _client.ResponseHeaders;
        }

        internal void Connect(Conn conn)
        {
            // On the first call the default _conn has a null device id, so any Conn with a device
            // id is installed.
            if (_conn.SameAs(conn)) { return; }
            _conn = conn;
            cookieAuth = new CookieAuth(conn);
            cookieAuth.AddCertificationTo(_client);
        }

        public bool IsConnected()
        {
            return !string.IsNullOrEmpty(_conn.deviceid) && !string.IsNullOrEmpty(_conn.Jwt);
        }

        public void Stop() { _client.Dispose(); }

        private readonly List<string> _pushedHeaders = new List<string>();

        /// <summary>
        /// Each call appends the key, so repeats are recorded more than once; RemoveHeaders just
        /// removes the same key again.
        /// </summary>
        public void SetHeader(string key, string value)
        {
            _pushedHeaders.Add(key);
            _client.Headers[key] = value;
        }
        public void RemoveHeaders()
        {
            foreach (var h in _pushedHeaders)
            {
                RemoveHeader(h);
            }
            _pushedHeaders.Clear();
        }
        /// <summary>
        /// Errors from removal are swallowed so that one bad key does not stop the rest from being
        /// cleared.
        /// </summary>
        private void RemoveHeader(string key)
        {
            try
            {
                _client.Headers.Remove(key);
            }
            catch (Exception) { }
        }

        public byte[] HttpDo(string url, Method method)
        {
            return HttpDo(url, method, _emptyData);
        }
        public byte[] HttpDo(string url, Method method, string body)
        {
            // A null or empty string uses the one-byte default body rather than zero UTF-8 bytes.
            if (string.IsNullOrEmpty(body)) { return HttpDo(url, method, _emptyData); }
            return HttpDo(url, method, System.Text.Encoding.UTF8.GetBytes(body));
        }
        public byte[] HttpDo(string _url, Method method, byte[] body)
        {
            if (body == null) { body = _emptyData; }
            // Relative paths become absolute here, and the raw path is what appears in logs.
            var url = makeUrl.From(_url);
            var m = MethodString(method);
            Api.Logger.LogM(Modules.http, m, "at", url);
            byte[] resp = null;
            // GET uses DownloadData and DELETE sends an empty form via UploadValues, so neither
            // sends the given body; POST and PUT upload it as-is.
            if (method == Method.GET)
            {
                resp = _client.DownloadData(url);
            }
            else if (method == Method.DELETE)
            {
                resp = _client.UploadValues(url, MethodString(method), new NameValueCollection());
            }
            else
            {
                resp = _client.UploadData(url, MethodString(method), body);
            }
            // The size message is built only when the http module is enabled for logging.
            if (Api.Logger.Accept(Modules.http)) { Api.Logger.LogM(Modules.http, "resp for " + url + " size=" + (resp == null ? 0 : resp.Length)); }
            return resp;
        }

        public string HttpDoAsString(string url, Method method, string sbody = "")
        {
            var body = _emptyData;
            if (!string.IsNullOrEmpty(sbody)) { body = System.Text.Encoding.UTF8.GetBytes(sbody); }
            // The response bytes are decoded as UTF-8 whatever content type the server declares.
            return System.Text.Encoding.UTF8.GetString(HttpDo(url, method, body));
        }

        public void DownloadAsset(string assetid, string query, string destination_file)
        {
            // The asset URL comes from the connection's template, not from makeUrl; for example,
            // asset "a1" with query "w=64" fills {assetid} with a1 and appends ?w=64.
            string url = _conn.asseturl.Replace("{assetid}", assetid);
            if (!string.IsNullOrEmpty(query))
            {
                url = url + "?" + query;
            }
            _client.DownloadFile(url, destination_file);
        }

        // returns server response
        public byte[] UploadFile(string _url, string source_file)
        {
            return UploadFile(_url, Method.POST, source_file);
        }
        public byte[] UploadFile(string _url, Method method, string source_file)
        {
            var url = makeUrl.From(_url);
            return _client.UploadFile(url, MethodString(method), source_file);
        }

        // returns server response
        public byte[] UploadData(string _url, byte[] data)
        {
            return UploadData(_url, Method.POST, data);
        }
        public byte[] UploadData(string _url, Method method, byte[] data)
        {
            var url = makeUrl.From(_url);
            return _client.UploadData(url, MethodString(method), data);
        }

        public byte[] UploadStream(string _url, Method method, Stream stream)
        {
            var url = makeUrl.From(_url);
            // The stream is copied into the client's write stream. The response of the recorded
            // request is then read into memory, and lastRequest is cleared before the write stream
            // is disposed.
            using (var strem = _client.OpenWrite(url, MethodString(method)))
            {
                stream.CopyTo(strem);
                var r = _client.lastRequest.GetResponse().GetResponseStream();
                _client.lastRequest = null;
                var ms = new MemoryStream();
                r.CopyTo(ms);
                return ms.ToArray();
            }
        }

        private static string MethodString(Method m)
        {
            switch (m)
            {
                case Method.POST:
                    return "POST";
                case Method.GET:
                    return "GET";
                case Method.PUT:
                    return "PUT";
                case Method.DELETE:
                    return "DELETE";
            }
            // An unknown Method yields an empty verb string.
            return "";
        }

        private CookieAuth cookieAuth;

        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// disposedValue makes repeated Dispose calls do nothing after the first.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (_client != null) { _client.Dispose(); }
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
