/*
 * Connects in-app browser views to a topic-based message system. Each registered browser is
 * wrapped in an entry that hooks its incoming-command event and hands the raw text back here. That
 * text is parsed as a JSON array of commands and dispatched by each command's "cmd" field. Event
 * commands go to the router, which forwards them to other browsers by topic. Subscribe,
 * unsubscribe and initack commands update the sending browser's own entry. Adding a browser starts
 * a delayed loop on the port that resends an init command to entries still waiting for an ack,
 * drops entries that timed out, and stops rescheduling once no entry is waiting.
 */
namespace Wild
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using Port;
    using Port.Parse;
    using SimpleJSON;
    
    
    // Message routing
    public class SdkBackend
    {
        /// <summary>
        /// In the code here, the port is used only to schedule the repeating init round through
        /// RunDelayed.
        /// </summary>
        private readonly Api port;

        private readonly Router router;

        /// <summary>
        /// Lookups by content id take the first match, so a later entry that reuses a content id
        /// cannot be reached by id.
        /// </summary>
        private readonly List<BrowserEntry> browsers = new List<BrowserEntry>();

        private class Router
        {
            private readonly SdkBackend backend;
            public Router(SdkBackend backend) { this.backend = backend; }
            /// <summary>
            /// A missing topic drops the event. The payload node is converted to a string, and a
            /// missing payload stays null, so the event is built without a payload field.
            /// </summary>
            public void Route(JSONNode topicn, JSONNode payloadn)
            {
                if (topicn == null) {
                    return;
                }
                
                string payload = null;
                if (payloadn != null) {
                    payload = payloadn;
                }
                
                Route(topicn.Value, payload);
            }
            
            public void Route(string topic, string payload)
            {
                // The first topic segment must be "content", or nothing is sent. If the second
                // segment is "wb", the event goes to every subscriber. Otherwise the second
                // segment is a content id: "content/abc/x" goes only to the browser registered as
                // "abc".
                var sample = new PathIterator(topic, '/');
                if (sample == "content" && sample.MoveNext()) {
                    if (sample == "wb") {
                        MatchAndSendEvent(topic, payload);
                        return;
                    }
                    
                    var contentid = sample.Current;
                    var browser = backend.FindBrowser(contentid);
                    if (browser != null) {
                        browser.browser.SendCommands(NewEventMsg(topic, payload).ToJSON(0));
                    }
                }
            }

            public void MatchAndSendEvent(string topic, string payload)
            {
                // The message is serialized once, and the same string goes to each matching entry.
                var s = NewEventMsg(topic, payload).ToJSON(0);
                foreach (var branding in backend.browsers) {
                    if (branding.IsSubscribed(topic)) {
                        branding.browser.SendCommands(s);
                    }
                }
            }

            /// <summary>
            /// Wraps the single event object in a JSON array, the same array-of-commands shape that
            /// IterateCommands accepts. A null or empty payload leaves out the "payload" key.
            /// </summary>
            private JSONNode NewEventMsg(string topic, string payload)
            {
                var m = new JSONClass();
                m["cmd"] = "event";
                m["topic"] = topic;
                if (!String.IsNullOrEmpty(payload)) {
                    m["payload"] = payload;
                }
                
                var msg= new JSONArray();
                msg[0] = m;
                return msg;
            }
        }

        public SdkBackend(Api port)
        {
            this.port = port;
            this.router = new Router(this);
        }

        /// <summary>
        /// A null browser is ignored, and duplicates are not checked. The entry hooks the browser's
        /// event in its constructor. Starting the init loop does nothing if a round is already
        /// scheduled.
        /// </summary>
        public void AddBrowser(string contentid, IBrowserCommander browser)
        {
            if (browser == null) { return; }
            browsers.Add(new BrowserEntry(
                contentid,
                browser,
                OnBrowserMessage
            ));

            StartInitFunction();
        }

        /// <summary>
        /// Matches by reference. The entry is unhooked before it leaves the list, so the browser no
        /// longer calls back into this backend.
        /// </summary>
        public void RemoveBrowser(IBrowserCommander browser)
        {
            if (browser == null) {
                return;
            }

            BrowserEntry find = null;
            foreach (var be in browsers) {
                if (be.browser == browser) {
                    find = be;
                    break;
                }
            }
            
            if (find != null) {
                find.Removed();
                browsers.Remove(find);
            }
        }

        /// <summary>
        /// Unhooks every entry from its browser before clearing the list.
        /// </summary>
        public void OnDestroy()
        {
            foreach (var be in browsers) {
                be.Removed();
            }
            browsers.Clear();
        }

        private void OnBrowserMessage(string contentid, string s)
        {
            // Commands run in array order, each tagged with the content id of the browser that
            // sent them.
            IterateCommands(s, (name, cmd) => {
                OnBrowserCommand(contentid, name, cmd);
            });
        }

        private void OnBrowserCommand(string contentid, string name, JSONClass cmd)
        {
            // Unknown command names are ignored.
            switch (name) {
                // A browser's event is routed by topic like any other, so it can reach other
                // browsers, and itself if it is subscribed.
                case "event": router.Route(cmd["topic"], cmd["payload"]); break;
                case "subscribe": OnSubscribe(contentid, cmd); break;
                case "unsubscribe": OnUnsubscribe(contentid, cmd); break;
                case "initack": OnInitAck(contentid, cmd); break;
            }
        }

        private void OnInitAck(string contentid, JSONClass cmd)
        {
            var contentBrowser = FindBrowser(contentid);
            if (contentBrowser != null) {
                contentBrowser.OnInitAck(cmd);
            }
        }
        
        private void OnSubscribe(string contentid, JSONClass cmd)
        {
            var contentBrowser = FindBrowser(contentid);
            if (contentBrowser == null) { return; }
            contentBrowser.OnSubscribe(cmd);
        }

        private void OnUnsubscribe(string contentid, JSONClass cmd)
        {
            var contentBrowser = FindBrowser(contentid);
            if (contentBrowser == null) { return; }
            contentBrowser.OnUnsubscribe(cmd);
        }

        /// <summary>
        /// Only a JSON array is accepted. Elements that are not objects, or that lack a non-empty
        /// "cmd", are skipped. For example, [{"cmd":"subscribe","topic":"content/wb/a"}, 5] calls
        /// the action once, with "subscribe".
        /// </summary>
        private void IterateCommands(string s, Action<string, JSONClass> a)
        {
            var commandsn = JSONNode.Parse(s);
            if (commandsn == null) { return; }
            
            var cmdList = commandsn.AsArray;
            if (cmdList == null) { return; }
            
            foreach (JSONNode cmdn in cmdList) {
                var cmd = cmdn.AsObject;
                if (cmd == null) { continue; }
                
                JSONNode featurenode = cmd["cmd"];
                if (featurenode == null) { continue; }

                string feature = featurenode.Value;
                if (string.IsNullOrEmpty(feature)) { continue; }
                a(feature, cmd);
            }
        }
        
        private BrowserEntry FindBrowser(string contentid)
        {
            foreach (var be in browsers) {
                if (be.contentid == contentid) {
                    return be;
                }
            }
            return null;
        }

        /// <summary>
        /// Per-browser state: the content id, the topic subscriptions and the init handshake state.
        /// </summary>
        private class BrowserEntry
        {
            public readonly string contentid;
            public readonly IBrowserCommander browser;
            private readonly Action<string, string> received;
            /// <summary>
            /// Starts as WaitingForAck, the enum's first value.
            /// </summary>
            private InitStates _initState;
            /// <summary>
            /// Reading this property can change the state, because a timeout is applied lazily on
            /// read.
            /// </summary>
            public InitStates initState => GetInitState();

            /// <summary>
            /// Unsubscribe removes an entry by building a new iterator from the topic, so removal
            /// depends on PathIterator's equality and hashing.
            /// </summary>
            private readonly HashSet<PathIterator> subscriptions = new HashSet<PathIterator>();
            
            // how long to wait for an init ack before the entry times out
            private readonly Port.Time.Interval initWaitingInterval = new Port.Time.Interval(10000); 
            
            public BrowserEntry(string contentid, IBrowserCommander browser, Action<string, string> received)
            {
                this.contentid = contentid;
                this.browser = browser;
                this.received = received;
                // This handler stays attached until Removed is called. Every path that drops an
                // entry calls Removed first.
                browser.OnReceiveCommands += ReceiveCommands;
            }

            public void Removed()
            {
                browser.OnReceiveCommands -= ReceiveCommands;
            }

            private void ReceiveCommands(string s)
            {
                received(contentid, s);
            }
            
            private InitStates GetInitState()
            {
                // Only a waiting entry can time out. Once InitOk is set, it stays.
                if (_initState == InitStates.WaitingForAck && initWaitingInterval.IsElapsed()) {
                    _initState = InitStates.Timeout;
                }

                return _initState;
            }

            public bool IsSubscribed(string topic)
            {
                var match = new PathIterator(topic, '/');

                foreach (var sub in subscriptions)
                {
                    // Both iterators are rewound before each comparison, since the stored
                    // subscription iterators and the single topic iterator are reused for every
                    // match.
                    sub.SetPosition(0);
                    match.SetPosition(0);
                    
                    if (PathMatcher.Mqtt(sub, match)) {
                        return true;
                    }
                }

                return false;
            }
            
            /// <summary>
            /// Any initack marks the entry as initialised; the command's contents are not read.
            /// </summary>
            public void OnInitAck(JSONClass cmd)
            {
                _initState = InitStates.InitOk;
            }

            public void OnSubscribe(JSONClass cmd)
            {
                JSONNode topic = cmd["topic"];
                if (topic == null) { return; }

                subscriptions.Add(new PathIterator(topic, '/'));
            }

            public void OnUnsubscribe(JSONClass cmd)
            {
                JSONNode topic = cmd["topic"];
                if (topic == null) { return; }

                subscriptions.Remove(new PathIterator(topic, '/'));
            }
            
            public enum InitStates
            {
                WaitingForAck,
                InitOk,
                Timeout
            }
        }
        
        /// <summary>
        /// A non-null value means an init round is scheduled. StartInitFunction also uses it as its
        /// guard against scheduling twice.
        /// </summary>
        private CancellationTokenSource initCancel;
        /// <summary>
        /// The delay passed to RunDelayed between init rounds.
        /// </summary>
        private const double InitFrequency = 500.0;

        private void StartInitFunction()
        {
            if (initCancel != null) {
                return;
            }

            initCancel = port.RunDelayed(InitFrequency, RunInitFuntion);
        }
        
        private void RunInitFuntion(DelayParams dp)
        {
            // The handle is cleared first so that the StartInitFunction call at the end can
            // schedule the next round.
            StopInitFunction();

            var delayReq = false;
            List<BrowserEntry> toRemove = null;

            // A waiting entry is sent [{"cmd":"init","contentid":id}] and keeps the loop alive. A
            // timed-out entry is collected for removal. An InitOk entry is left alone.
            foreach (var be in browsers) {
                switch(be.initState) {
                    case BrowserEntry.InitStates.WaitingForAck:
                        delayReq = true;
                        var msg = new JSONClass();
                        msg["cmd"] = "init";
                        msg["contentid"] = be.contentid;
                        var msgArr = new JSONArray();
                        msgArr[0] = msg;
                        be.browser.SendCommands(msgArr.ToJSON(0));
                        break;
                    
                    case BrowserEntry.InitStates.Timeout:
                        if (toRemove == null) {
                            toRemove = new List<BrowserEntry>();
                        }
                        toRemove.Add(be);
                        break;
                }
            }

            // Removal happens after the loop, because changing a List while iterating it with
            // foreach throws.
            if (toRemove != null) {
                foreach (var be in toRemove) {
                    be.Removed();
                    browsers.Remove(be);
                }
            }
            
            // The loop ends once nothing is waiting. A later AddBrowser starts it again.
            if (delayReq) {
                StartInitFunction();
            }
        }

        private void StopInitFunction()
        {
            if (initCancel != null) {
                initCancel.Cancel();
                initCancel = null;
            }
        }
    }
}
