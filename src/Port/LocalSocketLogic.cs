/*
 * Runs a local WebSocket server at "/browser" only when a positive port is given. Incoming
 * messages are pushed onto a shuttle as they arrive. Each lifecycle update pops them and runs each
 * one as JSON commands through the Api. Send broadcasts a payload to every session of every hosted
 * service. Without a server, Close, Send and Update return at once.
 */
using System;

using WebSocketSharp.Server;

using Port.Lifecycle;
using Port.Async;

namespace Port
{
    class LocalSocketLogic : ICloser, IUpdater
    {
        readonly Api api;

        readonly WebSocketServer wss;

        readonly Shuttle<string> output = new Shuttle<string>();
        readonly System.Collections.Generic.List<string> outputDst = new System.Collections.Generic.List<string>();

        internal LocalSocketLogic(Api api, ApiArgs args)
        {
            api.lifecycle.AddCloser(this);

            this.api = api;

            if (args.websocketServerPort > 0)
            {
                this.wss = SetupWebSocket(args);
                // Registered as an updater only when the server exists, so queued messages are
                // drained only in that case.
                api.lifecycle.AddUpdater(this, -1000);
            }
            else
            {
                this.wss = null;
            }
        }

        public void Close()
        {
            if (this.wss == null)
            {
                return;
            }
            this.wss.Stop();
        }

        public void Send(string payload)
        {
            if (this.wss == null)
            {
                return;
            }
            var wss = this.wss.WebSocketServices;
            if (wss == null)
            {
                return;
            }
            foreach (var i in wss.Hosts)
            {
                if (i.Sessions != null)
                {
                    i.Sessions.BroadcastAsync(payload, BroadcastFinished);
                }
            }
        }

        WebSocketServer SetupWebSocket(ApiArgs args)
        {
            var wss = new WebSocketServer($"ws://localhost:{args.websocketServerPort}");
            wss.AddWebSocketService<Browser>("/browser", AddBrowserService);
            wss.Start();
            return wss;
        }

        public void Update()
        {
            if (this.wss == null)
            {
                return;
            }
            // Messages queued by Browser.OnMessage are moved into outputDst here, during the
            // update call, before they are run as commands.
            this.output.PopTo(outputDst);
            if (outputDst.Count < 1)
            {
                return;
            }
            foreach (var i in outputDst)
            {
                api.RunCommands(i, CommandFormat.Json);
            }
        }

        void BroadcastFinished()
        {
        }

        /// <summary>
        /// Called for each new session so it shares the one shuttle and uses the loopback origin
        /// check.
        /// </summary>
        void AddBrowserService(Browser b)
        {
            b.output = this.output;
            b.OriginValidator = IsLocalOrigin;
        }

        static bool IsLocalOrigin(string origin)
        {
            if (string.IsNullOrEmpty(origin))
            {
                return true;
            }
            Uri uri;
            return Uri.TryCreate(origin, UriKind.Absolute, out uri) && uri.IsLoopback;
        }

        class Browser : WebSocketBehavior
        {
            public Shuttle<string> output;

            protected override void OnMessage(WebSocketSharp.MessageEventArgs e)
            {
                if (this.output != null)
                {
                    this.output.Push(e.Data);
                }
            }
        }
    }
}
