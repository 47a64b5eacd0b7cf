/*
 * Pairs an HTTP status code with a WebException status; both are set only through the constructor.
 */
using System.Net;

namespace Port.State
{
    public struct ServerStatus
    {
        public HttpStatusCode http { get; private set; }
        public WebExceptionStatus web { get; private set; }

        public ServerStatus(HttpStatusCode http, WebExceptionStatus web)
        {
            this.http = http;
            this.web = web;
        }
    }
}
