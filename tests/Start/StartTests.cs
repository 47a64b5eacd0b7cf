using System;
using System.Collections.Generic;
using System.Linq;
using Port;
using Tests.Server;
using UnityEngine;
using UnityEngine.StandIn;
using Wild;
using Xunit;
using ZenFulcrum.EmbeddedBrowser;
using Browser = ZenFulcrum.EmbeddedBrowser.Browser;
using JSONNode = ZenFulcrum.EmbeddedBrowser.JSONNode;
using Object = UnityEngine.Object;

namespace Tests.Start
{
    // The program from its start, as example/ starts it (the start-up methods, PortSdk and WildspaceController with
    // their templates, frames), against the stand-in backend. The web screen is driven through the browser stand-in
    // as the page's script would: it calls UnityChannel.sendCommand and hears UnityChannel.receiveCommand.
    // PortSdk takes its server from PORT_Server (WildspaceConfig), so that is pointed at the stand-in backend.
    [Collection("StandIn")]
    public class StartTests : IDisposable
    {
        readonly StandIn si;
        readonly List<string> log = new List<string>();
        readonly List<JSONNode> page = new List<JSONNode>(); // what the program sent to the page

        readonly Xunit.Abstractions.ITestOutputHelper output;

        /// <summary>
        /// PORT_Server is process-wide and must be set before the test starts the program.
        /// </summary>
        public StartTests(StandIn si, Xunit.Abstractions.ITestOutputHelper output)
        {
            this.si = si;
            this.output = output;
            Environment.SetEnvironmentVariable("PORT_Server", si.url);
            Application.logMessageReceived += Log;
        }

        /// <summary>
        /// The program's statics are reset so that a later test can start it again from nothing.
        /// </summary>
        public void Dispose()
        {
            Application.logMessageReceived -= Log;
            lock (log) foreach (var l in log) output.WriteLine(l); // the program's log
            WildspaceController.navManager.OnDestroy();
            Player.Reset();
            Assets.Clear();
            Layers.Reset();
        }

        // the program's log; an exception with where it was thrown, the same one again in a row only counted
        void Log(string message, string trace, LogType type)
        {
            var line = type + ": " + message + (type == LogType.Exception ? "\n" + trace : "");
            lock (log)
                if (log.Count > 0 && log[log.Count - 1].StartsWith(line)) log[log.Count - 1] = line + " (again " + ++repeats + ")";
                else { repeats = 0; log.Add(line); }
        }
        int repeats;
        bool Logged(string text) { lock (log) return log.Any(l => l.Contains(text)); }

        static bool Frames(Func<bool> until, float seconds = 20f) => Player.FramesUntil(until, seconds);

        // the page's script calling into the program
        static void Send(Browser browser, string command, string json)
            => browser.PageCall("UnityChannel.sendCommand", JSONNode.Parse("[{\"" + command + "\":" + json + "}]"));

        /// <summary>
        /// Matches the quoted command name anywhere in what the page received.
        /// </summary>
        bool PageHeard(string command) { lock (page) return page.Any(n => n.ToString().Contains("\"" + command + "\"")); }

        static ContentUpdate In(ContentUpdate u, string parent, string name) { u.name.Set(name); u.parentid.Set(parent); return u; }

        [Fact]
        public void StartsOnTheDesktopSignsInOpensASpaceWithAViewPerContentAndSignsOut()
        {
            var ann = si.NewUser("ann");
            var bob = si.NewUser("bob");
            var team = si.NewTeam("Site Crew", ann.id, bob.id);

            // a second client fills a space of the team
            using var b = new Sdk(si);
            b.SignIn(bob.name, bob.password);
            var space = b.api.CreateContent(In(new SpaceUpdate(), team.folder, "Site Visit"));
            var made = new ContentUpdate[]
            {
                new PropUpdate(), new Group3dUpdate(), new CubeUpdate(), new MaterialUpdate(), new AnnotationUpdate(), new CameraUpdate(),
                new DistanceUpdate(), new SketchMeshUpdate(), new BrowserUpdate(), new ValueUpdate(),
            }.Select((u, i) => b.api.CreateContent(In(u, space.id, "Thing " + i))).ToList();
            // The space is filled on the backend before the program starts.
            b.Pump(500);

            // the start: no headset, so the desktop
            Example.Host.Start();
            Player.Frames(5);
            var controller = WildspaceController.Instance;
            Assert.NotNull(controller);
            Assert.Equal(WildspaceController.PlatformMode.NONE, WildspaceController.platformMode);
            Assert.True(Logged("Rendering with pipeline: UniversalRP"));

            // the web screen's page: it loads, hears the program and calls it
            var browser = Object.FindObjectOfType<Browser>();
            Assert.NotNull(browser);
            // Defined before the first Send, so no message to the page is missed.
            browser.PageDefine("UnityChannel.receiveCommand", a => { lock (page) page.Add(a); return null; });

            // a wrong password: the failure reaches the page and the log
            Send(browser, "login_req", "{\"req_id\":1,\"username\":\"" + ann.name + "\",\"password\":\"wrong\",\"remember_me\":false}");
            // Checked without frames: login_resp has to reach the page during the Send call
            // itself.
            Assert.True(PageHeard("login_resp"));
            var port = controller.port;
            Assert.True(Frames(() => port.loginState.IsError), "a wrong password was not refused");
            Assert.True(Frames(() => PageHeard("loginstate_change")), "the page heard: " + string.Join(" ", page));
            Assert.True(Logged("/signin error Unauthorized") && Logged(port.loginState.state.ToString()), "the failure is not in the log");
            // A failed sign-in makes no player.
            Assert.Null(controller.playerController);

            // the right one signs in: the player is made, the team list arrives
            Send(browser, "login_req", "{\"req_id\":2,\"username\":\"" + ann.name + "\",\"password\":\"" + ann.password + "\",\"remember_me\":false}");
            Assert.True(Frames(() => port.loginState.IsLoggedIn), "sign-in failed: " + port.loginState.ErrorMessage);
            Assert.True(Frames(() => controller.playerController != null), "no player after sign-in");
            Assert.True(Logged("LOGINSTATE: LoginSuccess"));
            Assert.True(Frames(() => { var found = false; port.teams.Walk(t => found |= t.id == team.id); return found; }), "the team list did not arrive");

            // the page chooses the team
            Send(browser, "change_team", "{\"id\":\"" + team.id + "\"}");
            Assert.True(Frames(() => port.team?.id == team.id), "the team was not chosen");

            // the page opens the space: one view per content type
            Send(browser, "open_space", "{\"id\":\"" + space.id + "\"}");
            Assert.True(Frames(() => port.spaceid == space.id && controller.spacesController.foregroundSpace != null && controller.spacesController.currentWorkspace != null), "the space was not entered");
            var workspace = controller.spacesController.currentWorkspace;
            // views follows the order of made, so made[i] must get views[i]; reordering one list
            // without the other breaks the check.
            var views = new[] { typeof(PropVC), typeof(GroupVC), typeof(CubitVC), typeof(MaterialVC), typeof(AnnotationVC), typeof(CameraVC),
                typeof(DistanceContentVC), typeof(SketchMeshVC), typeof(BrowserVC), typeof(ValueVC) };
            Assert.True(Frames(() => made.All(c => workspace.FindObject(c.id) != null)), "not every content has its view: " +
                string.Join(", ", made.Where(c => workspace.FindObject(c.id) == null).Select(c => c.id)));
            for (var i = 0; i < views.Length; i++)
                Assert.IsType(views[i], workspace.FindObject(made[i].id));

            // a change by the second client appears
            var late = b.api.CreateContent(In(new PropUpdate(), space.id, "Late Prop"));
            // The program's frames do not pump b, so its Update runs inside the condition.
            Assert.True(Frames(() => { b.api.Update(); return workspace.FindObject(late.id) is PropVC; }), "the second client's prop did not appear");

            // signing out destroys the player
            port.msg.Send("ws_logout");
            Assert.True(Frames(() => port.loginState.state == LoginState.State.LoggedOut && controller.playerController == null), "sign-out did not destroy the player");
            Assert.True(Logged("LOGINSTATE: LoggedOut"));
        }
    }
}
