using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Port;
using Tests.Server;
using UnityEngine;
using UnityEngine.StandIn;
using Wild;
using Xunit;

namespace Tests.Pipe
{
    // The companion app / CAD plug-in side of the "brilatovr" pipe, deep links and portals, run through the program as
    // it is joined: PortSdk (its port hears "ws_preq"), WildspaceController.navManager started on the port's router
    // and updated each frame, SpacesController listening to navs and to the portals' space requests.
    // PortSdk takes its server from PORT_Server (WildspaceConfig), so that is pointed at the stand-in backend.
    [Collection("StandIn")]
    public class PipeTests : IDisposable
    {
        const string pipeName = "brilatovr";
        readonly StandIn si;
        PortSdk sdk;

        public PipeTests(StandIn si)
        {
            this.si = si;
            Environment.SetEnvironmentVariable("PORT_Server", si.url);
            // the project settings' layers, as example/ sets them: LayerManager hands the "x…" ones out to spaces
            Layers.Set(8, "BaseSpace");
            Layers.Set(9, "Wall");
            for (var i = 10; i < 32; i++) Layers.Set(i, "x" + i);
        }

        public void Dispose()
        {
            WildspaceController.navManager.OnDestroy();
            Player.Reset();
            Layers.Reset();
        }

        // what WildspaceController.Start and Update do for the pipe: start the nav manager on the port's router, update it each frame
        NavManager Start()
        {
            sdk = new GameObject("PortSdk").AddComponent<PortSdk>();
            var nav = WildspaceController.navManager;
            nav.Start(sdk.port.msg);
            return nav;
        }

        bool Frames(NavManager nav, Func<bool> until, float seconds = 15f)
        {
            return Player.FramesUntil(() => { nav.Update(); return until(); }, seconds);
        }

        void SignIn(NavManager nav, string name, string password)
        {
            sdk.port.Connect(CredentialFactory.Basic(name, password), new LoginOpts());
            Assert.True(Frames(nav, () => sdk.port.loginState.IsLoggedIn || sdk.port.loginState.IsError), "no sign-in answer");
            Assert.True(sdk.port.loginState.IsLoggedIn, "sign-in failed: " + sdk.port.loginState.ErrorMessage);
            Assert.True(Frames(nav, () => sdk.port.connected));
            Player.Frames(12);
        }

        // the client: one request, one reply (topic, int32 status, int32 payload length or -1, payload)
        static Task<(string topic, int status, byte[] payload)> Ask(string topic, string payload)
        {
            return Task.Run(() =>
            {
                using var c = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
                c.Connect(5000);
                var w = new BinaryWriter(c, Encoding.UTF8, true);
                var bytes = payload == null ? null : Encoding.UTF8.GetBytes(payload);
                w.Write(topic);
                w.Write(bytes == null ? -1 : bytes.Length);
                if (bytes != null) w.Write(bytes);
                w.Flush();
                var r = new BinaryReader(c, Encoding.UTF8, true);
                var t = r.ReadString();
                var status = r.ReadInt32();
                var n = r.ReadInt32();
                return (t, status, n < 0 ? null : r.ReadBytes(n));
            });
        }

        (string topic, int status, byte[] payload) Reply(NavManager nav, Task<(string, int, byte[])> ask)
        {
            Assert.True(Frames(nav, () => ask.IsCompleted), "no reply on the pipe");
            return ask.Result;
        }

        static ContentUpdate Space(string parent, string name) { var u = new SpaceUpdate(); u.name.Set(name); u.parentid.Set(parent); return u; }

        [Fact]
        public void PipeRequestBeforeSignInIsUnauthorized()
        {
            var nav = Start();
            var reply = Reply(nav, Ask("getteams", null));
            Assert.Equal("getteams", reply.topic);
            Assert.Equal(401, reply.status);
            Assert.Null(reply.payload);
        }

        [Fact]
        public void PipeClientAsksForTheTeamListAndGetsIt()
        {
            var ann = si.NewUser("ann");
            var team = si.NewTeam("Drawing Office", ann.id);
            var nav = Start();
            SignIn(nav, ann.name, ann.password);

            var reply = Reply(nav, Ask("getteams", null));
            Assert.Equal(200, reply.status);
            var teams = JArray.Parse(Encoding.UTF8.GetString(reply.payload));
            var mine = Assert.Single(teams, t => t.Value<string>("id") == team.id);
            Assert.Equal("Drawing Office", mine.Value<string>("name"));
        }

        [Fact]
        public void DeepLinkEntersASpace()
        {
            var ann = si.NewUser("ann");
            var team = si.NewTeam("Crew", ann.id);
            var nav = Start();
            SignIn(nav, ann.name, ann.password);
            var room = sdk.port.CreateContent(Space(team.folder, "Room"));
            var spaces = new GameObject("Spaces").AddComponent<SpacesController>();
            Player.Frame();

            try
            {
                // a second start of the app with brilato://… hands the link to the running one on the pipe
                var reply = Reply(nav, Ask("nav", "brilato://open/?action=enter&wid=" + room.id + "/"));
                Assert.Equal(200, reply.status);
                Assert.True(Frames(nav, () => sdk.port.spaceid == room.id), "the deep link did not enter the space");
                Assert.Equal(SpacesController.State.WORK, spaces.state);
            }
            finally
            {
                nav.SendNav("open?done=1"); // the nav manager tells its last nav to later listeners: leave an empty one
            }
        }
    }
}
