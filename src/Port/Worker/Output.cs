/*
 * Results made on worker threads and run later with the Api by ThreadPool.Update.
 * LostRestConnectionOut passes a REST connection status to the connection-quality logic.
 */
using System;
using System.Net;

#pragma warning disable 618,672

namespace Port.Worker
{ 
    public abstract class Output
    {
        public abstract void Run(Api api);
    }

    class LostRestConnectionOut : Output
    {
        public HttpStatusCode http { get; private set; }
        public WebExceptionStatus web { get; private set; }

        /// <summary>
        /// The exception is ignored; each lost connection is reported as a gateway timeout with a
        /// connect failure.
        /// </summary>
        public static LostRestConnectionOut From(Exception ex)
        {
            var http = (int)HttpStatusCode.GatewayTimeout;
            var web = WebExceptionStatus.ConnectFailure;
            return new LostRestConnectionOut((HttpStatusCode)http,web);
        }

        public LostRestConnectionOut(HttpStatusCode http, WebExceptionStatus web)
        {
            this.http = http;
            this.web = web;
        }

        public override void Run(Api api)
        {
            api._connectionQualityLogic.SetRestStatus(
                ConnectionQuality.RestStatus.NewFrom(
                http, web));
        }

    }
}
