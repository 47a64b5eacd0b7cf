using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Port;
using Xunit;

namespace Tests.Server
{
    // Settings, sharing, jobs, integrations, logs, reports, metrics, the local socket and speech: run from Port.Api
    // against the stand-in backend.
    [Collection("StandIn")]
    public class ServiceTests
    {
        /// <summary>
        /// One StandIn is shared by every class of the "StandIn" collection, so users and teams
        /// made here stay on the backend for later tests; each test makes its own under fresh
        /// names.
        /// </summary>
        readonly StandIn si;
        public ServiceTests(StandIn si) { this.si = si; }

        static ContentUpdate Space(string parent, string name) { var u = new SpaceUpdate(); u.name.Set(name); u.parentid.Set(parent); return u; }

        // user settings, space session settings, sharing roles, jobs, integrations; each with the refusal its code reads
        [Fact]
        public void SettingsSharingJobsIntegrations()
        {
            var ann = si.NewUser("ann"); var bob = si.NewUser("bob");
            var team = si.NewTeam("Crew", ann.id); si.NewTeam("Other", bob.id);
            using var a = new Sdk(si); using var b = new Sdk(si);
            a.SignIn(ann.name, ann.password); b.SignIn(bob.name, bob.password);

            // user settings: written, then read back by key
            var doc = new TypedDocument(); doc.Set("theme", "dark"); doc.Set("volume", 7);
            a.api.WriteUserSettings(doc);
            a.Pump(300);
            UserSettingsResponse? us = null;
            a.api.ReadUserSettings(new[] { "theme", "volume" }, r => us = r);
            Assert.True(a.Until(() => us != null));
            Assert.Null(us.Value.exception);
            Assert.Equal("dark", us.Value.doc.GetString("theme"));
            Assert.Equal(7, us.Value.doc.GetInt("volume"));

            // sharing: bob may not enter ann's space until she shares it with him, and not after she takes it back
            var space = a.api.CreateContent(Space(team.folder, "Room"));
            a.Pump(300);
            bool refused = false;
            // The handler stays registered for the rest of the test, so refused is set back to
            // false before each attempt that has to be refused on its own.
            b.api.msg.Add<string, Error>("_enterspaceerr", (id, e) => refused = true);
            b.api.EnterSpace(space.id);
            Assert.True(b.Until(() => refused), "unshared space entered");
            b.api.UpdateSharing(bob.id, space.id, SharingRole.View); // bob cannot share what is not his
            b.Pump(500);
            refused = false;
            b.api.EnterSpace(space.id);
            Assert.True(b.Until(() => refused), "self-shared space entered");
            a.api.UpdateSharing(bob.id, space.id, SharingRole.View);
            a.Pump(500);
            b.api.EnterSpace(space.id);
            Assert.True(b.Until(() => b.api.space != null && b.api.spaceid == space.id), "shared space not entered");

            // session settings: written by one device in the space, seen by the other
            a.api.EnterSpace(space.id);
            Assert.True(a.Until(() => a.api.space != null && a.api.spaceid == space.id));
            b.Pump(300);
            var ss = new TypedDocument(); ss.Set("lights", "on");
            a.api.WriteSpaceSessionSettings(ss);
            Assert.True(b.Until(() => b.api.spaceSession?.GetString("lights") == "on"), "session settings not received");

            // Bob leaves first, so the refusal after the removal comes from a new entry and not
            // from the session he already has.
            b.api.LeaveSpace();
            a.api.RemoveSharing(bob.id, space.id);
            a.Pump(500);
            refused = false;
            b.api.EnterSpace(space.id);
            Assert.True(b.Until(() => refused), "unshared space entered after removal");

            // jobs: the export job reaches its queue; a payload the SDK does not know is refused
            PostJobOutput job = null;
            a.api.PostJob(new ExportCommentsPayload { assetid = "a.comments" }, o => job = o);
            Assert.True(a.Until(() => job != null));
            Assert.Null(job.exception);
            Assert.Contains(si.Record("jobs"), j => j["queue"].ToString() == "pipeline.import.exportcomments" && j["payload"]["asset_id"].ToString() == "a.comments" && j["user"].ToString() == ann.id);

            // integrations: the access token of a connected integration; none for one not connected
            si.Post("standin/integrations", new JsonObject { ["userid"] = ann.id, ["key"] = "bim360", ["access"] = new JsonObject { ["access_token"] = "tok-123" } });
            Assert.Equal("tok-123", new global::Port.Rest.GetIntegrationAccessToken(a.api, "bim360").GetIntegration(default)?.AccessToken);
            // Only ann's integration was posted, so bob's lookup must come back null.
            Assert.Null(new global::Port.Rest.GetIntegrationAccessToken(b.api, "bim360").GetIntegration(default));
        }

        // logs: to a file (refused on a machine not on the SDK's allow list), sent over MQTT while remote logging is on;
        //     a failing metrics endpoint reported as an error to the Sentry DSN (the upload of logs, reports and metrics
        //     reaching the backend are tested from the program's start: tests/InSpace/AccountServicesTests)
        [Fact]
        public void LogsReportsAndMetrics()
        {
            var ann = si.NewUser("ann");
            var team = si.NewTeam("Crew", ann.id);
            var logdir = Path.Combine(Path.GetTempPath(), "portlog-" + Guid.NewGuid().ToString("N"));
            // The variable is process-wide and only needs to be set while the Sdk is built, so it
            // is cleared in finally, even if construction throws, to keep it from the other tests
            // of the collection.
            Environment.SetEnvironmentVariable("BRILATO_VR_LOGPATH", logdir);
            Sdk a;
            try { a = new Sdk(si, more: x => { x.reportTo = si.sentryDsn; x.metricsTo = "http://127.0.0.1:9/"; return x; }); }
            finally { Environment.SetEnvironmentVariable("BRILATO_VR_LOGPATH", null); }
            using (a)
            {
                // Logging to a file is refused here, so the directory must be missing or empty,
                // and the refusal must be in the log.
                Assert.False(Directory.Exists(logdir) && Directory.EnumerateFiles(logdir, "*", SearchOption.AllDirectories).Any());
                Assert.Contains(a.log.lines, l => l.StartsWith("Not allowed: "));
                a.SignIn(ann.name, ann.password);

                // MQTT remote log: switched on for a space, the device's presence traffic is logged to the backend
                var space = a.api.CreateContent(Space(team.folder, "Room"));
                a.Pump(300);
                a.api.EnterSpace(space.id);
                Assert.True(a.Until(() => a.api.space != null && a.api.spaceid == space.id));
                a.api.EnableSpaceRemoteLogging();
                Assert.True(a.Until(() => si.Record("mqtt").Any(x => x["topic"].ToString().EndsWith("/space1/" + space.id + "/dbg/enableremote"))), "remote logging request not received");
                // Registered before UpdatePersonData so the camera settings can be sent; the
                // update is only there to make presence traffic for the remote log.
                Api.RegisterSerializer(() => new CameraSettings(), 201, "cr");
                a.api.UpdatePersonData("cam", new CameraSettings { FOV = 1f });
                // The remote log goes out on p/dbg/{deviceid}; a payload naming a /mupdb/ topic
                // shows that the person-data update itself was logged.
                Assert.True(a.Until(() => si.Record("mqtt").Any(x => x["topic"].ToString() == "p/dbg/" + a.api.deviceid && x["payload"].ToString().Contains("/mupdb/"))), "remote log not received");
                a.api.DisableSpaceRemoteLogging();

                // metrics to an endpoint that does not answer (the SDK's metrics setting): reported as an error
                a.api.Increment("jumps");
                Assert.True(a.Until(() => si.Record("reports").Any(x => x["body"].ToString().Contains("Metrics endpoint failure"))), "metrics failure not reported");
            }
        }

        // the local control socket (websocket) when its port is set: commands from a browser reach the app, sign-out
        //     signs out; what is not a command list is refused
        [Fact]
        public void LocalControlSocket()
        {
            var ann = si.NewUser("ann");
            si.NewTeam("Crew", ann.id);
            int port = StandIn.FreePort();
            using var a = new Sdk(si, more: x => x.SetWebsocketServerPort(port));
            a.SignIn(ann.name, ann.password);
            var got = new System.Collections.Generic.List<string>();
            a.api.OnHandleJsonCommand += (name, n) => got.Add(name + "=" + n["x"].Value);

            // a browser connects and sends a command (again on a new connection if the first is not heard: in a long
            // run the first connection is sometimes lost, cause not found)
            var ws = new System.Net.WebSockets.ClientWebSocket();
            // Send uses the variable ws, not the socket that existed when Send was declared, so
            // after the loop it writes on the last connection made.
            void Send(string text) => ws.SendAsync(System.Text.Encoding.UTF8.GetBytes(text), System.Net.WebSockets.WebSocketMessageType.Text, true, default).Wait(5000);
            // At most three connections are tried; the loop stops once a command is heard, and
            // each try waits up to 5 s.
            for (var attempt = 0; attempt < 3 && got.Count == 0; attempt++)
            {
                ws = new System.Net.WebSockets.ClientWebSocket();
                ws.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/browser"), default).Wait(5000);
                Assert.Equal(System.Net.WebSockets.WebSocketState.Open, ws.State);
                Send("[{\"highlight\":{\"x\":\"box\"}}]");
                a.Until(() => got.Count > 0, 5000);
            }
            Assert.True(got.Count > 0, "command not received");
            Assert.Equal("highlight=box", got[0]);

            // Text that is not a JSON list must only leave "invalid data" in the log.
            Send("not a command list");
            Assert.True(a.Until(() => a.log.lines.Any(l => l.Contains("invalid data"))), "bad input not refused");

            // This is sent on the same connection as the bad input, so that input must not have
            // closed it.
            Send("[{\"logout\":{}}]");
            Assert.True(a.Until(() => a.api.loginState.IsLoggedOut), "not signed out");
        }

        // speech to text through the microservice transport (websocket): the device's audio goes to the backend's
        //     speech service and its text comes back; without an audio format nothing starts
        [Fact]
        public void SpeechToText()
        {
            var ann = si.NewUser("ann");
            si.NewTeam("Crew", ann.id);
            using var a = new Sdk(si);
            a.SignIn(ann.name, ann.password);

            var wav = Path.Combine(a.dir, "said.wav");
            // espeak-ng must be on the PATH. It speaks "hello world" at 150 words per minute into
            // a WAV in the Sdk's directory, which is deleted with it.
            var espeak = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("espeak-ng", $"-v en-us -s 150 -w \"{wav}\" \"hello world\"") { UseShellExecute = false });
            espeak.WaitForExit();
            var (rate, samples) = ReadWav(wav);
            var texts = new System.Collections.Generic.List<string>();
            a.api.msg.Add<string>("_speech2txt", t => texts.Add(t));

            a.api.audio.StartSpeechToText();
            // Without a format the start only logs a refusal, so SetFormat has to come before
            // StartSpeechToText.
            Assert.Contains(a.log.lines, l => l.Contains("Can't start text capture"));

            a.api.audio.SetFormat(1, rate);
            a.api.audio.StartSpeechToText();
            // One frame is a tenth of a second: at 22050 Hz, 2205 samples.
            var frame = rate / 10;
            var silence = new float[frame];
            var walkie = "ws_WalkieFrame_" + a.api.deviceid; // where the app's microphone frames go
            for (int k = 0; k < 10; k++) { a.api.msg.Send(walkie, silence); a.Pump(50); } // the transport comes up
            // The last frame may be shorter, because Take stops at the end of the samples.
            for (int o = 0; o < samples.Length; o += frame) { a.api.msg.Send(walkie, samples.Skip(o).Take(frame).ToArray()); a.Pump(20); }
            for (int k = 0; k < 5; k++) { a.api.msg.Send(walkie, silence); a.Pump(20); }
            Assert.True(a.Until(() => texts.Count > 0, 20000), "no text came back");
            a.api.audio.EndSpeechToText();
            // Only the last text is compared, so earlier texts do not decide the result.
            Assert.Equal("hello world", texts.Last());
        }

        /// <summary>
        /// Expects a canonical WAV of 16-bit PCM, one channel. The sample rate is the 32-bit value
        /// at byte 24. After the 12-byte RIFF header, chunks are skipped by their 4-byte id and
        /// 32-bit length until "data" is found.
        /// </summary>
        static (int rate, float[] samples) ReadWav(string path)
        {
            var b = File.ReadAllBytes(path);
            int rate = BitConverter.ToInt32(b, 24), p = 12;
            while (System.Text.Encoding.ASCII.GetString(b, p, 4) != "data") p += 8 + BitConverter.ToInt32(b, p + 4);
            // The declared data length is capped at the bytes left in the file, then halved for
            // 16-bit samples.
            int n = Math.Min(BitConverter.ToInt32(b, p + 4), b.Length - p - 8) / 2;
            var s = new float[n];
            // Each sample is scaled into [-1, 1): -32768 gives -1.0, and 16384 gives 0.5.
            for (int i = 0; i < n; i++) s[i] = BitConverter.ToInt16(b, p + 8 + 2 * i) / 32768f;
            return (rate, s);
        }
    }
}
