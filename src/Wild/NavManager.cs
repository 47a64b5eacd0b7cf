/*
 * Turns navigation links into Nav values and raises them through the OnNav event. Links come from
 * the command line (read in the constructor), from a short-lived file written by Save, from a
 * named-pipe server, and from SendNav or RunNav. Links found before Start wait in a de-duplicated
 * buffer that Start replays, and Start reads the file only when the command line gave nothing. A
 * link holds either an open query string or a URL-safe Base64 JSON blob. Pipe messages on other
 * topics go to a router channel along with their reply writer.
 */
using Newtonsoft.Json.Linq;
using Port;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BrilaTo;
using BrilaTo.NamedPipe;
using Status = BrilaTo.NamedPipe.Status; // not Port.Status
using UnityEngine;
using UnityEngine.UI;

namespace Wild
{
    /// <summary>
    /// Decoded navigation request; Empty is true whenever action is null or empty, even if other
    /// fields are set.
    /// </summary>
    public struct Nav
    {
        public Dictionary<string, string> open { get; internal set; }
        public string action { get; internal set; }
        public string wid { get; internal set; }
        public string pin { get; internal set; }
        public string secret { get; internal set; }

        public bool Empty { get { return string.IsNullOrEmpty(action); } }

        /// <summary>
        /// Writes only the open map, so the named fields appear only if they are also in open; a
        /// null open gives an empty object.
        /// </summary>
        public JToken AsJson()
        {
            JObject json = new JObject();

            if (open != null)
            {
                JObject jsonOpen = new JObject();

                foreach (var kvp in open)
                {
                    jsonOpen[kvp.Key] = kvp.Value;
                }

                json["open"] = jsonOpen;
            }

            return json;
        }

        /// <summary>
        /// Reads a UTF-8 JSON object: cmd "es" sets action to "enter", s0 sets wid, other keys are
        /// ignored, and both values are then copied into open. Example: {"cmd":"es","s0":"w1"}
        /// gives action enter, wid w1 and open {action: enter, wid: w1}. A root that is not an
        /// object returns early and leaves open null. As a struct method, it changes only the
        /// variable it is called on.
        /// </summary>
        public void FromJson(byte[] bytes)
        {
            var content = Encoding.UTF8.GetString(bytes);
            var rootNode = SimpleJSON.JSON.Parse(content);

            var rootClass = rootNode as SimpleJSON.JSONClass;
            if (rootClass == null)
            {
                return;
            }

            foreach (var kvp in rootClass)
            {
                switch (kvp.Key)
                {
                    case "cmd":
                        if ((string)kvp.Value == "es")
                        {
                            action = "enter";
                        }
                        break;

                    case "s0":
                        wid = kvp.Value;
                        break;
                }
            }

            if (open == null)
            {
                open = new Dictionary<string, string>();
            }

            if (!string.IsNullOrEmpty(action))
            {
                open["action"] = action;
            }

            if (!string.IsNullOrEmpty(wid))
            {
                open["wid"] = wid;
            }
        }

public static void Log(IEnumerable<string> lines)
        {
        }
    }

    /// <summary>
    /// A named-pipe message on a topic other than nav, passed on with the writer that its consumer
    /// replies through.
    /// </summary>
    public struct PipeRequest
    {
        public string topic { get; private set; }
        public byte[] payload { get; private set; }
        public ReplyWriter reply { get; private set; }

        public PipeRequest(string topic, byte[] payload, ReplyWriter reply)
        {
            this.topic = topic;
            this.payload = payload;
            this.reply = reply;
        }
    }

    public class NavManager
    {
        Action<Nav> NavDelegate;
        Nav LastNav;
        Port.Msg.Router msgRouter;
        Port.Msg.Router.Channel<PipeRequest> pipeRequestChan;

        const string npServerName = "brilatovr";
        BrilaTo.NamedPipe.Server npServer;

        const string protocolSignifier = "://";

        const string saveFilename = "brilato_nav_persist0";

        /// <summary>
        /// Adding a handler replays the last dispatched Nav to that handler only, so late
        /// subscribers still see a link that came before them; a Nav with no action is not
        /// replayed.
        /// </summary>
        public event Action<Nav> OnNav
        {
            add
            {
                NavDelegate += value;
                // tell caller about the most recent nav, if there was one
                if (!LastNav.Empty)
                {
                    value(LastNav);
                }
            }
            remove
            {
                NavDelegate -= value;
            }
        }

        /// <summary>
        /// Links waiting for Start, with empty entries and duplicates kept out by AddBuffer.
        /// </summary>
        readonly List<string> buffered = new List<string>();

        public NavManager()
        {
            ReadClas();
        }

        public void Start(Port.Msg.Router router)
        {
            msgRouter = router;
            // With a null router the channel stays null, and pipe messages on topics other than
            // nav are then dropped without a reply.
            pipeRequestChan = router?.GetChannel<PipeRequest>("ws_preq");

            // The saved file is read only when the command line gave no links, so command-line
            // links take precedence.
            if (buffered == null || buffered.Count < 1)
            {
                Load();
            }

            // Flush runs before the pipe server starts, so buffered links reach only the handlers
            // added so far; later handlers get only the last one, through the replay in OnNav.
            Flush();

            try
            {
                // If construction throws, npServer stays null and Update and OnDestroy skip it;
                // the failure is reported as fatal and Start returns normally.
                npServer = new BrilaTo.NamedPipeWin32.Server(npServerName);
                npServer.OnRequestReceived += OnNamedPipeReceive;
                npServer.Start();

                Debug.Log($"NamedPipe: {npServerName}");
            }
            catch (Exception e)
            {
                PortSdk.Instance?.port?.Report(new Port.Report(e, Port.Report.Level.Fatal));
            }
        }

        public void Update()
        {
            npServer?.Update();
        }

        public void OnDestroy()
        {
            Debug.Log($"Nav.OnDestroy() 1");

            // The channel is cleared before the server stops, so no further non-nav messages are
            // forwarded during shutdown.
            pipeRequestChan = null;
            msgRouter = null;

            Debug.Log($"Nav.OnDestroy() 2");

            npServer?.Stop();
            npServer = null;

            Debug.Log($"Nav.OnDestroy() 3");
            Debug.Log($"Nav.OnDestroy() 4 - done");
        }

        public void SendNav(string encodednav)
        {
            // Adds the scheme prefix when no :// is present, so open?wid=1 becomes a full link; a
            // string that already has any scheme passes unchanged.
            if (string.IsNullOrEmpty(encodednav)) return;

            if (!encodednav.Contains(protocolSignifier))
            {
                encodednav = "brilato://" + encodednav;
            }

            HandleUri(encodednav);
        }

        /// <summary>
        /// Dispatches the buffered links in order and then empties the buffer, so a later Flush or
        /// Save finds nothing.
        /// </summary>
        void Flush()
        {
            foreach (var arg in buffered)
            {
                HandleUri(arg);
            }
            buffered.Clear();
        }

        /// <summary>
        /// Reads the file that Save writes: line one is an expiry in Unix seconds, and each later
        /// line is a link. Links are buffered only if the expiry is still in the future and at
        /// least one link line follows it. A malformed expiry throws into the catch. Any existing
        /// file is deleted afterwards, so saved links are used at most once.
        /// </summary>
        void Load()
        {
            var filename = Path.Combine(Application.temporaryCachePath, saveFilename);

            try
            {
                Nav.Log(new string[] { "NavManager.Load() fn=" + filename });
                if (!File.Exists(filename))
                {
                    return;
                }

                var lines = File.ReadAllLines(filename);
                Nav.Log(new string[] { "NavManager.Load() write fn=" + filename + " is " + CombineLines(lines) });
                if (lines != null && lines.Length > 1)
                {
                    var when = DateTimeOffset.FromUnixTimeSeconds(Convert.ToInt64(lines[0]));
                    if (DateTimeOffset.Now.CompareTo(when) < 0)
                    {
                        for (int n = 1; n < lines.Length; n++)
                        {
                            AddBuffer(lines[n]);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Nav.Log(new string[] { "NavManager.Load() error=" + e.Message });
            }

            try
            {
                File.Delete(filename);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Deletes any earlier file first, so an empty buffer leaves no file. Because Flush empties
        /// the buffer, this writes something only before Start has run.
        /// </summary>
        public void Save()
        {
            var filename = Path.Combine(Application.temporaryCachePath, saveFilename);

            try
            {
                Nav.Log(new string[] { "NavManager.Save() delete fn=" + filename });
                File.Delete(filename);
            }
            catch (Exception) { }

            try
            {
                if (buffered != null && buffered.Count > 0)
                {
                    // Expiration 2 minutes
                    var expires = DateTimeOffset.Now.AddMinutes(2).ToUnixTimeSeconds();

                    List<string> data = new List<string>();
                    data.Add(expires.ToString());
                    foreach (var arg in buffered)
                    {
                        data.Add(arg);
                    }

                    Nav.Log(new string[] { "NavManager.Save() load fn=" + filename + " is " + CombineLines(data) });
                    File.WriteAllLines(filename, data);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Builds log text only; every line is followed by a space, including the last.
        /// </summary>
        static string CombineLines(IEnumerable<string> lines)
        {
            if (lines == null) return "";
            var sb = "";
            foreach (var line in lines)
            {
                sb += line + " ";
            }
            return sb;
        }

        private void OnNamedPipeReceive(BrilaTo.NamedPipe.Msg msg, ReplyWriter w)
        {
            if (msg != null && !string.IsNullOrEmpty(msg.Topic))
            {
                try
                {
                    if (msg.Topic == "nav")
                    {
                        // A nav message with a null payload gets no reply.
                        if (msg.Payload != null)
                        {
                            var navuri = Encoding.UTF8.GetString(msg.Payload);

                            HandleUri(navuri);

                            w.Reply(msg.Topic, null, Status.Ok);
                        }
                    }
                    else if (pipeRequestChan != null)
                    {
                        // The writer travels with the request so that the channel's consumer can
                        // reply; with no channel, the message is dropped unanswered.
                        pipeRequestChan.Send(new PipeRequest(msg.Topic, msg.Payload, w));
                    }
                }
                catch (Exception e)
                {
                    // An exception from handling or forwarding produces an Error reply and a fatal
                    // report, and it does not reach the pipe server.
                    w.Reply(msg.Topic, null, Status.Error);
                    PortSdk.Instance?.port?.Report(new Port.Report(e, Port.Report.Level.Fatal));
                }
            }
        }

        private void HandleUri(string uri)
        {
            RawHandleUri(uri);
        }

        private void RawHandleUri(string uri)
        {
            var stripped = StripProtocolHandler(uri);
            // An unchanged result means no :// was found or the input was empty, so the string is
            // not treated as a link.
            if (stripped == uri)
            {
                return;
            }

            // brilato://open/?action=exec&wid= encoded for url string
            // brilato://open?action=exec&wid= encoded for url string

            if (stripped.StartsWith("open/?"))
            {
                stripped = "open?" + stripped.Substring("open/?".Length);
            }

            if (stripped.StartsWith("open?"))
            {
                stripped = stripped.Substring("open?".Length);

                HandleUriOpen(stripped);
            }
            else
            {
                // brilato://abcdefg where abcdefg is encodeForUrlString the standard {"cmd":"es","s0":"worldId"}
                var bytes = Encode.FromBase64ForUrlString(stripped);
                // Data that is empty or fails to decode produces no Nav.
                if (bytes == null || bytes.Length < 1)
                {
                    return;
                }

                Nav nav = new Nav();
                nav.FromJson(bytes);
                SendOutNav(nav);
            }
        }

        private void SendOutNav(Nav nav)
        {
            // Every dispatch path ends here; LastNav is recorded before the handlers run, so the
            // OnNav add accessor can replay it.
            LastNav = nav;
            NavDelegate?.Invoke(nav);
        }
       
        private void HandleUriOpen(string query)
        {
            var qry = ParseQueryString(query);

            // open keeps every parsed pair, including keys other than the four copied into named
            // fields.
            Nav nav = new Nav() { open = qry };

            if (qry.TryGetValue("action", out var action))
            {
                nav.action = action;
            }
            if (qry.TryGetValue("wid", out var wid))
            {
                nav.wid = wid;
            }
            if (qry.TryGetValue("pin", out var pin))
            {
                nav.pin = pin;
            }
            if (qry.TryGetValue("secret", out var secret))
            {
                nav.secret = secret;
            }

            SendOutNav(nav);
        }

        /// <summary>
        /// Splits on &amp; and then on =. Pairs without exactly one =, such as flag or a=b=c, are
        /// dropped, a repeated key keeps its last value, and values are not URL-decoded. An empty
        /// string gives an empty dictionary.
        /// </summary>
        private Dictionary<string, string> ParseQueryString(string s)
        {
            var query = new Dictionary<string, string>();

            var pairs = s.Split('&');
            foreach (var pair in pairs)
            {
                var parts = pair.Split('=');
                if (parts != null && parts.Length == 2)
                {
                    query[parts[0]] = parts[1];
                }
            }

            return query;
        }

        /// <summary>
        /// Dispatches an already-built Nav with no parsing.
        /// </summary>
        public void RunNav(Nav nav)
        {
            SendOutNav(nav);
        }

        void ReadClas()
        {
            var args = Environment.GetCommandLineArgs();
            foreach (var arg in args)
            {
                string arg2 = StripProtocolHandler(arg);
                // Keeps only arguments that start with the app's own scheme name and have
                // something after ://.
                if (!String.IsNullOrEmpty(arg2) && arg2 != arg && arg.StartsWith("brilato")) // the app's own links, not -server http://…
                {
                    AddBuffer(arg);
                }
            }
        }

        void AddBuffer(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return;
            }

            // Linear scan for an exact duplicate, so a link given twice is dispatched once.
            foreach (var arg in buffered)
            {
                if (arg == s)
                {
                    return;
                }
            }

            buffered.Add(s);
        }

        static string StripProtocolHandler(string arg)
        {
            if (string.IsNullOrEmpty(arg))
            {
                return arg;
            }
            var eidx = arg.IndexOf(protocolSignifier);
            if (eidx < 0)
            {
                return arg;
            }
            arg = arg.Substring(eidx + protocolSignifier.Length);
            return arg.TrimEnd(new char[] { '/' }); // web svr + browser chop off slash at end
        }
    }
}
