using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using Port;
using Xunit;

namespace Tests.Server
{
    // Starts the stand-in backend (stubs/server, built once per run) and a mosquitto broker on free loopback ports.
    // PORT_StandInMqtt=host:port uses a broker that is already running instead.
    public sealed class StandIn : IDisposable
    {
        public static ContentUpdate Space(string parent, string name) { var u = new SpaceUpdate(); u.name.Set(name); u.parentid.Set(parent); return u; }

        // two people of one team, each signed in on a device of their own, both in one new space
        public (Sdk a, Sdk b, string space) TwoInASpace()
        {
            // Both are members of the team, so both may enter a space in its folder without any
            // sharing.
            var ann = NewUser("ann"); var bob = NewUser("bob");
            var team = NewTeam("Crew", ann.id, bob.id);
            var a = new Sdk(this); var b = new Sdk(this);
            a.SignIn(ann.name, ann.password); b.SignIn(bob.name, bob.password);
            // Only a's Api is pumped after the create, before either device enters.
            var space = a.api.CreateContent(Space(team.folder, "Room"));
            a.Pump(300);
            a.api.EnterSpace(space.id); b.api.EnterSpace(space.id);
            // Until updates only its own Api, so each device is waited for separately; the caller
            // owns and disposes both Sdk.
            Assert.True(a.Until(() => a.api.space != null && a.api.spaceid == space.id));
            Assert.True(b.Until(() => b.api.space != null && b.api.spaceid == space.id));
            return (a, b, space.id);
        }

        public readonly string url;
        public readonly int mqttPort;
        readonly string dir = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
        readonly string mqttHost = "127.0.0.1";
        /// <summary>
        /// broker stays null when an outside broker is given, so StopBroker then does nothing.
        /// </summary>
        Process server, broker;
        readonly HttpClient http = new HttpClient();

        public StandIn()
        {
            Directory.CreateDirectory(dir);
            var given = Environment.GetEnvironmentVariable("PORT_StandInMqtt");
            // For example "broker:1883" gives mqttHost "broker" and mqttPort 1883.
            if (!string.IsNullOrEmpty(given)) { var p = given.Split(':'); mqttHost = p[0]; mqttPort = int.Parse(p[1]); }
            else { mqttPort = FreePort(); StartBroker(); }
            // The broker is settled first because the server is started with its host and port.
            var dll = BuildServer();
            int port = FreePort();
            url = "http://127.0.0.1:" + port;
            server = Start("dotnet", $"\"{dll}\" --urls {url} --mqtt {mqttHost}:{mqttPort}");
            // Polls every 100 ms for up to 30 s; errors while the process is still starting are
            // swallowed, and a server whose health lacks mqtt true never counts as up.
            var until = DateTime.UtcNow.AddSeconds(30);
            while (DateTime.UtcNow < until)
            {
                try { if (Get("standin/health")?["mqtt"]?.GetValue<bool>() == true) { PointProgramHere(); return; } } catch (Exception) { }
                Thread.Sleep(100);
            }
            throw new Exception("stand-in server did not come up (or has no broker) at " + url);
        }

        // the program's outside services are the stand-in's too: BIM 360's Model Derivative files, metrics and error reports
        // (its Sentry project 1)
        public string sentryDsn => url.Replace("http://", "http://public@") + "/1";
        void PointProgramHere()
        {
            Environment.SetEnvironmentVariable("PORT_Bim360", url + "/");
            Environment.SetEnvironmentVariable("PORT_Metrics", url + "/");
            Environment.SetEnvironmentVariable("PORT_Sentry", sentryDsn);
        }

        /// <summary>
        /// Walks up from the test binary's folder to the first one holding
        /// stubs/server/Server.csproj, else returns the fixed path.
        /// </summary>
        static string RepoRoot()
        {
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "stubs", "server", "Server.csproj"))) return d.FullName;
            return "/work/main";
        }

        /// <summary>
        /// Static, so every StandIn in one process shares one build; the lock keeps two
        /// constructors from building at once.
        /// </summary>
        static readonly object buildLock = new object();
        static string built;
        static string BuildServer()
        {
            lock (buildLock)
            {
                if (built != null) return built;
                // Keyed by process id, so two test runs at once write to different folders.
                var outDir = Path.Combine(Path.GetTempPath(), "standin-server-" + Environment.ProcessId);
                var p = Start("dotnet", $"build \"{Path.Combine(RepoRoot(), "stubs", "server", "Server.csproj")}\" -o \"{outDir}\" -nologo -v q", true);
                // Standard output is read to its end before waiting, so the build cannot stall on
                // a full pipe.
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // On failure built stays null, so a later call builds again.
                if (p.ExitCode != 0) throw new Exception("building the stand-in server failed:\n" + output);
                return built = Path.Combine(outDir, "Server.dll");
            }
        }

        /// <summary>
        /// A test can stop the broker and bring it back with StartBroker on the same mqttPort.
        /// </summary>
        public void StopBroker() { if (broker != null && !broker.HasExited) { broker.Kill(); broker.WaitForExit(); } broker = null; }

        public void StartBroker()
        {
            var conf = Path.Combine(dir, "mosquitto.conf");
            // Listens on loopback only, takes anonymous clients and keeps nothing on disk between
            // starts.
            File.WriteAllText(conf, $"listener {mqttPort} 127.0.0.1\nallow_anonymous true\npersistence false\n");
            var exe = File.Exists("/usr/sbin/mosquitto") ? "/usr/sbin/mosquitto" : "mosquitto";
            broker = Start(exe, $"-c \"{conf}\"");
            // Ready as soon as a TCP connection succeeds, retried every 50 ms for up to 10 s.
            var until = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < until)
            {
                try { using var c = new TcpClient(); c.Connect("127.0.0.1", mqttPort); return; } catch (Exception) { Thread.Sleep(50); }
            }
            throw new Exception("mosquitto did not start (apt-get install mosquitto)");
        }

        static Process Start(string exe, string args, bool capture = false)
        {
            // Without capture both streams are drained by empty asynchronous handlers so the child
            // never blocks on a full pipe; with capture the caller reads standard output itself.
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = !capture };
            if (capture) psi.RedirectStandardError = false;
            var p = Process.Start(psi);
            if (!capture) { p.OutputDataReceived += (s, e) => { }; p.ErrorDataReceived += (s, e) => { }; p.BeginOutputReadLine(); p.BeginErrorReadLine(); }
            return p;
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port; the listener is stopped and only
            // the number is kept.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public JsonNode Post(string path, JsonNode body)
        {
            // Blocks on the request; a non-success status throws with path, status and body, and a
            // success body that is not JSON throws from Parse.
            var r = http.PostAsync(url + "/" + path, new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")).Result;
            var s = r.Content.ReadAsStringAsync().Result;
            if (!r.IsSuccessStatusCode) throw new Exception(path + ": " + r.StatusCode + " " + s);
            return JsonNode.Parse(s);
        }

        public JsonNode Get(string path) => JsonNode.Parse(http.GetStringAsync(url + "/" + path).Result);

        /// <summary>
        /// Used with kinds such as "jobs", "mqtt" and "reports"; the cast throws if the answer is
        /// not an array.
        /// </summary>
        public JsonArray Record(string kind) => (JsonArray)Get("standin/record/" + kind);

        // A user whose name the SDK's sign-in rule lets in on a non-production server
        public (string id, string name, string password) NewUser(string who = "ann", JsonObject fields = null)
        {
            // Eight random hex characters keep names apart on a backend shared by many tests;
            // "ann" gets password "pw-ann".
            var name = who + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@studio.example";
            var u = Post("standin/users", new JsonObject { ["username"] = name, ["password"] = "pw-" + who, ["fields"] = fields });
            return (u["wid"].ToString(), name, "pw-" + who);
        }

        public (string id, string folder) NewTeam(string name, params string[] members) => NewTeam(name, null, members);

        // a team with fields of its own as the backend sends them (e.g. its features: "wfeatures": ["f.avatars"])
        public (string id, string folder) NewTeam(string name, JsonObject fields, params string[] members)
        {
            var a = new JsonArray();
            foreach (var m in members) a.Add(m);
            var t = Post("standin/teams", new JsonObject { ["name"] = name, ["members"] = a, ["fields"] = fields });
            // wid is the team's id and wcontent the folder its spaces are created in.
            return (t["wid"].ToString(), t["wcontent"].ToString());
        }

        // A team of an integration (a cloud drive's): its id carries the integration's key, t.{key}-…
        public (string id, string folder) IntegrationTeam(string key, string name, params string[] members)
        {
            // Same request as NewTeam plus the integration key.
            var t = Post("standin/teams", new JsonObject { ["name"] = name, ["integration"] = key, ["members"] = new JsonArray(Array.ConvertAll(members, m => (JsonNode)m)) });
            return (t["wid"].ToString(), t["wcontent"].ToString());
        }

        // What the Model Derivative service has for urn: its manifest (file null) or a derivative file
        public void Derivative(string urn, string file, byte[] data)
        {
            var o = new JsonObject { ["urn"] = urn, ["data"] = Convert.ToBase64String(data) };
            // Without a file name the data stands for the manifest.
            if (file != null) o["file"] = file;
            Post("standin/derivatives", o);
        }

        public void Dispose()
        {
            // Errors are swallowed so the broker is still stopped and the folder still removed.
            try { if (server != null && !server.HasExited) { server.Kill(); server.WaitForExit(); } } catch (Exception) { }
            StopBroker();
            try { Directory.Delete(dir, true); } catch (Exception) { }
        }
    }

    /// <summary>
    /// xUnit makes one StandIn for every class in the "StandIn" collection and disposes it after
    /// them; its tests do not run in parallel.
    /// </summary>
    [CollectionDefinition("StandIn")]
    public class StandInCollection : ICollectionFixture<StandIn> { }

    // One Port.Api as 007's PortSdk.CreatePort() builds it, the server given on the command line.
    public sealed class Sdk : IDisposable
    {
        public class Lines : ILogger
        {
            public readonly List<string> lines = new List<string>();
            /// <summary>
            /// Locked because the Api may log from other threads.
            /// </summary>
            public void Log(string message) { lock (lines) lines.Add(message); }
        }

        public readonly Api api;
        public readonly string dir;
        public readonly Lines log = new Lines();
        readonly bool ownDir;

        /// <summary>
        /// A folder the caller passes is left in place on Dispose; only a folder made here is
        /// deleted.
        /// </summary>
        public Sdk(StandIn si, string dir = null, Func<ApiArgs, ApiArgs> more = null)
        {
            ownDir = dir == null;
            this.dir = dir ?? Path.Combine(Path.GetTempPath(), "portsdk-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(this.dir);
            ApiArgs apiArgs = new ApiArgs(log).SetDebugEnabled(false).SetServer("http://localhost:3030").SetSecureStorage(null);
            ApiArgs args2 = apiArgs.ReadCommandLine(new[] { "-server", si.url });
            args2.appFilesPath = this.dir;
            args2.appCachePath = this.dir;
            args2.incrementalEdits = true;
            args2.metricsTo = si.url + "/";
            // more runs last, so it can replace any setting above, as LogsReportsAndMetrics does
            // with metricsTo.
            if (more != null) args2 = more(args2);
            api = new Api(args2);
        }

        /// <summary>
        /// Calls api.Update every 10 ms and checks done after each update; returns true as soon as
        /// done holds, false when ms runs out.
        /// </summary>
        public bool Until(Func<bool> done, int ms = 15000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < until)
            {
                api.Update();
                if (done()) return true;
                Thread.Sleep(10);
            }
            return false;
        }

        /// <summary>
        /// Always runs updates for the full time.
        /// </summary>
        public void Pump(int ms) { Until(() => false, ms); }

        public void SignIn(string name, string password, bool remember = false)
        {
            api.Connect(CredentialFactory.Basic(name, password), new LoginOpts { RememberMe = remember });
            // Waits for success or error, so a refused sign-in fails at once with its message.
            Assert.True(Until(() => api.loginState.IsLoggedIn || api.loginState.IsError), "no sign-in answer");
            Assert.True(api.loginState.IsLoggedIn, "sign-in failed: " + api.loginState.ErrorMessage);
            Pump(200); // the login state reaches the team and space logic on the next updates
        }

        public void Dispose()
        {
            // Errors from Stop are swallowed so the owned folder is still removed.
            try { api.Stop(); } catch (Exception) { }
            if (ownDir) try { Directory.Delete(dir, true); } catch (Exception) { }
        }
    }
}
