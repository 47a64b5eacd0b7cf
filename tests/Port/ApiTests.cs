/*
 * Exercises the Port SDK's Api in process, with no server behind it. Each ApiTests instance builds
 * one Api through NewApi, which points it at a temp folder of its own and takes the server address
 * from command-line arguments. Dispose stops that Api and deletes the folder, so no test sees
 * another's files. LifecycleTests drives a Manager directly to fix priority order, duplicate
 * registration, removal during a pass and Interval timing. JsonTests checks SimpleJSON node kinds
 * and round trips, and which values TypedDocument keeps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Port;
using Port.Lifecycle;
using Port.LoginPrivate;
using Port.Time;
using SimpleJSON;
using Xunit;

namespace Tests.SdkApi
{
    // The Port SDK (src/Port) on its own: no backend here, the server address is loopback.
    public class ApiTests : IDisposable
    {
        /// <summary>
        /// Collects every logged message; the lock lets Log be called from threads other than the
        /// test's own.
        /// </summary>
        class Logger : ILogger
        {
            public readonly List<string> lines = new List<string>();
            public void Log(string message) { lock (lines) lines.Add(message); }
        }

        /// <summary>
        /// A fresh folder per test instance, so tests never share files; Dispose removes it with
        /// everything the Api wrote.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "porttests-" + Guid.NewGuid().ToString("N"));
        readonly Logger logger = new Logger();
        Api api;

        // As 007's PortSdk.CreatePort() builds it, with the server given on the command line.
        Api NewApi()
        {
            ApiArgs apiArgs = new ApiArgs(logger).SetDebugEnabled(false).SetServer("http://localhost:3030").SetSecureStorage(null);
            ApiArgs args2 = apiArgs.ReadCommandLine(new[] { "-server", "http://127.0.0.1:9" });
            // Files and cache both go into the per-test folder, so deleting that folder cleans up
            // after the Api.
            args2.appFilesPath = dir;
            args2.appCachePath = dir;
            args2.incrementalEdits = true;
            // Kept in the field so Dispose can stop it even when an assertion fails part way.
            return api = new Api(args2);
        }

        public void Dispose()
        {
            // The null check covers tests that never built an Api and tests that already stopped
            // it and cleared the field.
            api?.Stop();
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        [Fact]
        public void ApiOpensUpdatesAndClosesThroughItsLifecycle()
        {
            NewApi();
            Assert.StartsWith("http://127.0.0.1:9", api.serverUrl);
            Assert.True(api.loginState.IsLoggedOut);
            int updates = 0;
            var counter = new Counter(() => updates++);
            api.AddUpdater(counter);
            // Two updates while registered and one after removal: updates ends at 2, so
            // RemoveUpdater takes effect before the next Update.
            api.Update();
            api.Update();
            api.RemoveUpdater(counter);
            api.Update();
            Assert.Equal(2, updates);
            api.Stop();
            // Cleared so Dispose does not call Stop a second time.
            api = null;
        }

        class Counter : IUpdater
        {
            readonly Action a;
            public Counter(Action a) { this.a = a; }
            public void Update() { a(); }
        }

        [Fact]
        public void LoginStateReachesTheAppOnUpdate()
        {
            NewApi();
            var seen = new List<LoginState>();
            api.OnLoginStateChanged += s => seen.Add(s);
            // Drives the login state machine directly. loginState changes at once (IsError holds
            // before any Update), while OnLoginStateChanged subscribers hear of it only during
            // Update.
            api._loginLogic._sm.TransitionTo(LoginState.State.LoginFailed, new LoginFailedArgs { exception = new Exception("bad password") });
            Assert.True(api.loginState.IsError);
            api.Update();
            // Only the last event is checked, the one for the LoginFailed transition.
            var last = seen[seen.Count - 1];
            Assert.Equal(LoginState.State.LoginFailed, last.state);
            Assert.Equal("bad password", last.ErrorMessage);
            Assert.False(last.IsConnected);
            // a failed login may log in again; one that is logging in may not start another
            Assert.True(last.CanLogin);
            Assert.False(new LoginState(LoginState.State.LoggingIn).CanLogin);
        }

        [Fact]
        public void MqttRouterSendsContentUpdatesOnTheirChannel()
        {
            NewApi();
            // Topics are matched after this prefix; the message below uses "$t/content/c.abc/upd".
            api._mqtt.router.SetTopicStart("$t/");
            var got = new List<string>();
            // The handler on the "[cntupd" channel records the id of each ContentUpdate delivered
            // there.
            api.msg.Add<ContentUpdate, global::Port.Mqtt.Meta>("[cntupd", (cu, meta) => got.Add(cu.id));
            var payload = new JSONClass();
            payload["wid"] = "c.abc";
            // Pushed straight into the MQTT output queue as if it had arrived from the broker;
            // nothing reaches the handler until Update drains the queue.
            api._mqtt.Output.Push(new global::Port.Mqtt.Message
            {
                Topic = "$t/content/c.abc/upd",
                Payload = System.Text.Encoding.UTF8.GetBytes(payload.ToJSON(0))
            });
            api.Update();
            Assert.Equal(new[] { "c.abc" }, got);
        }

        [Fact]
        public void CommandBuilderBatchesCreateAndItsLock()
        {
            NewApi();
            var cb = new CommandBuilder();
            var cube = new CubeUpdate("c.1");
            cube.parentid.Set("f.root");
            // Creating with a parent and "[zclz]" yields two records, the create and a forced lock
            // on the new id, so count is 2.
            cb.AddCreateContent(cube, "[zclz]");
            Assert.Equal(2, cb.count);
            var lines = new List<string>();
            foreach (var r in cb._records) r.Render(api, lines);
            Assert.Equal("c.1", JSON.Parse(lines[0])["pc"]["wid"].Value);
            var lockCmd = JSON.Parse(lines[1])["l;force"];
            Assert.Equal("c.1", lockCmd["wid"].Value);
            Assert.Equal("9", lockCmd["level"].Value); // an ownership lock
            // A CubeUpdate with no parentid, added without the second argument, is refused with an
            // Exception.
            Assert.Throws<Exception>(() => new CommandBuilder().AddCreateContent(new CubeUpdate("c.2")));
        }
    }

    public class LifecycleTests
    {
        /// <summary>
        /// Writes each lifecycle call into a shared log so the order across parts can be asserted;
        /// added counts OnAdded calls.
        /// </summary>
        private class Part : IOpener, IUpdater, ICloser, IManaged
        {
            readonly string name; readonly List<string> log;
            public int added;
            public Action onUpdate;
            public Part(string name, List<string> log) { this.name = name; this.log = log; }
            public void Open(Api api) => log.Add("open " + name);
            public void Update() { log.Add("update " + name); onUpdate?.Invoke(); }
            public void Close() => log.Add("close " + name);
            public void OnAdded() => added++;
            public void OnRemoved() { }
        }

        [Fact]
        public void HigherPriorityRunsFirstAndRemovalTakesEffectAtOnce()
        {
            var log = new List<string>();
            var m = new Manager();
            var low = new Part("low", log); var mid = new Part("mid", log); var high = new Part("high", log);
            // Higher numbers run first: the update order is high (1000), mid (0), low (-1000).
            m.AddUpdater(low, -1000); m.AddUpdater(mid, 0); m.AddUpdater(high, 1000);
            // Adding the same part again is ignored: the log holds "update high" only once.
            m.AddUpdater(high, 1000);
            m.AddCloser(low, -10000); m.AddCloser(high, 100);
            // high's priority 5 is above mid's default, so "open high" comes before "open mid".
            m.AddOpener(mid); m.AddOpener(high, 5);
            m.Open(null);
            // mid runs before low and removes it during the same pass; low is never updated, so
            // removal applies within the current pass.
            mid.onUpdate = () => m.RemoveUpdater(low);
            m.Update();
            // Closers run high (100) then low (-10000); mid was never added as a closer.
            m.Close();
            // A second Close adds nothing to the log.
            m.Close();
            Assert.Equal(new[] { "open high", "open mid", "update high", "update mid", "close high", "close low" }, log);
            // high was registered four times across three roles, yet OnAdded ran once.
            Assert.Equal(1, high.added);
        }

        [Fact]
        public void IntervalElapsesOncePerPeriod()
        {
            // A 40 ms period, started on construction.
            var i = new Interval(40);
            Assert.False(i.IsElapsed());
            // 60 ms is past the 40 ms period.
            Thread.Sleep(60);
            Assert.True(i.IsElapsed());
            // A true result starts the next period, so an immediate second check is false.
            Assert.False(i.IsElapsed());
            // With zero duration every check is already elapsed.
            i.Duration = 0;
            Assert.True(i.IsElapsed());
            i.Duration = 10000;
            // Restart begins a fresh 10 s period, so the check right after it is false.
            i.Restart();
            Assert.False(i.IsElapsed());
        }
    }

    public class JsonTests
    {
        [Fact]
        public void SimpleJsonRoundTripKeepsKindsForTypedDocument()
        {
            // One object holding each kind: an escaped string, an int, a double, a bool, a
            // two-item array and a nested null.
            var n = JSON.Parse("{\"s\":\"x \\\"q\\\"\",\"i\":42,\"d\":1.5,\"b\":true,\"a\":[1,\"two\"],\"o\":{\"k\":null}}");
            Assert.Equal(JSONBinaryTag.Value, n["s"].Tag);
            Assert.Equal(JSONBinaryTag.IntValue, n["i"].Tag);
            Assert.Equal(JSONBinaryTag.DoubleValue, n["d"].Tag);
            Assert.Equal(JSONBinaryTag.BoolValue, n["b"].Tag);
            Assert.Equal(2, n["a"].Count);
            // SimpleJSON nodes compare equal to null both for a JSON null and for a key that is
            // absent.
            Assert.True(n["o"]["k"] == null);
            Assert.True(n["missing"] == null);
            // Serialising, reparsing and serialising again gives the same text.
            Assert.Equal(n.ToJSON(0), JSON.Parse(n.ToJSON(0)).ToJSON(0));
            Assert.Equal("x \"q\"", (string)n["s"]);

            var doc = new TypedDocument();
            // DeserializeFromJson reads the parsed object's top-level keys: six go in and four
            // come out in the count checked below.
            doc.DeserializeFromJson(n);
            Assert.Equal("x \"q\"", doc.GetString("s"));
            Assert.Equal(42, doc.GetInt("i"));
            Assert.True(doc.GetBool("b"));
            Assert.Equal(4, doc.Count); // the array and the object are not simple values

            var built = new JSONClass();
            // Indexing an absent key creates it on write: "n" becomes an int node and "list"[0]
            // turns "list" into an array.
            built["n"].AsInt = 7;
            built["list"][0] = "a";
            // Keys are written in insertion order with no spaces.
            Assert.Equal("{\"n\":7,\"list\":[\"a\"]}", built.ToJSON(0));
        }
    }
}
