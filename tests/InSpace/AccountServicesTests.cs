using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Port;
using Tests.Server;
using Tests.Svf;
using UnityEngine;
using UnityEngine.StandIn;
using Wild;
using Xunit;

namespace Tests.InSpace
{
    // What the program does with the backend's services from its start (example/): remembered sign-in, log upload on
    // request, BIM 360 models and metrics and error reports. The stand-in fixture points the program's settings for the
    // outside services (PORT_Bim360, PORT_Metrics, PORT_Sentry) at the stand-in server.
    [Collection("StandIn")]
    public class AccountServicesTests : IDisposable
    {
        /// <summary>
        /// One program run per test, built on the shared fixture. Dispose tears it down, so every
        /// test starts the program afresh.
        /// </summary>
        readonly Running run;
        public AccountServicesTests(StandIn si, Xunit.Abstractions.ITestOutputHelper output) { run = new Running(si, output); }
        public void Dispose() { run.Dispose(); }

        /// <summary>
        /// Steps frames until the condition holds or the time runs out (20 s by default), returning
        /// false on timeout, so each assert carries its own message.
        /// </summary>
        static bool Frames(Func<bool> until, float seconds = 20f) => Running.Frames(until, seconds);

        // signed in with remember_me, the program quit and started again: it signs in with the stored credentials
        [Fact]
        public void ARememberedSignInSignsInAgainAtTheNextStart()
        {
            run.Start();
            run.SignIn(run.me.name, run.me.password, remember: true);

            // This order stands in for a quit. The scene, the navigation manager, the assets and
            // the layers all go, so the second Start can only sign in from what the player's data
            // kept.
            Player.Reset(); // the process ends with a quit (the audio device shut with it): here the scene goes, the player's data stays
            WildspaceController.navManager.OnDestroy();
            UnityEngine.StandIn.Assets.Clear();
            Layers.Reset();
            run.Start();
            // The message carries the login state, to show where a failed sign-in stopped.
            Assert.True(Frames(() => run.port.loginState.IsLoggedIn && run.controller.playerController != null), "not signed in at the restart: " + run.port.loginState.state);
            Assert.Equal(run.me.id, run.port.userid);
        }

        // a user whose logs are kept (wlogging): the support page asks for them, the device uploads what it logged (its requests)
        [Fact]
        public void ALoggedUsersLogIsUploadedWhenTheBackendAsks()
        {
            var cal = run.si.NewUser("cal", new JsonObject { ["wlogging"] = true });
            run.Start();
            run.SignIn(cal.name, cal.password);
            // The backend's request for the logs. The uploaded text must contain one of the
            // device's own requests to the server.
            run.si.Post("standin/flushlogs", new JsonObject { ["userid"] = cal.id });
            Assert.True(Frames(() => run.si.Record("log").Any(x => x["user"].ToString() == cal.id && x["text"].ToString().Contains("http: GET at " + run.si.url))), "no log uploaded");
        }

        // a prop whose ref is a BIM 360 model (the integration's key, the model's urn, its 3D view): its meshes are read from
        // the Model Derivative files with the user's access token and shown
        [Fact]
        public void ABim360PropShowsTheModelsMeshes()
        {
            // The access token is derived from the user id, so it is different for each user.
            run.si.Post("standin/integrations", new JsonObject { ["userid"] = run.me.id, ["key"] = "bim360", ["access"] = new JsonObject { ["access_token"] = "tok-" + run.me.id } });
            var dir = Directory.CreateTempSubdirectory("svf").FullName;
            var model = new SvfModel(dir);
            // the model's urn as the SDK gives an integration's ref ("a.<key>-…", Port.Ref's reading of itga refs)
            var urn = "a.bim360-dXJuOmFkc2sud2lwcHJvZDpmcy5maWxlOnZmLnN2Zg-" + Guid.NewGuid().ToString("N");
            var svf = "urn:adsk.viewing:fs.file:" + urn + "/output/0/";
            // A manifest with one svf output whose 3D view is named "{3D}", the same name the
            // prop's wview asks for.
            run.si.Derivative(urn, null, Encoding.UTF8.GetBytes("{\"derivatives\":[{\"outputType\":\"svf\",\"name\":\"Model.rvt\",\"children\":[" +
                "{\"role\":\"3d\",\"name\":\"{3D}\",\"children\":[{\"mime\":\"application/autodesk-svf\",\"urn\":\"" + svf + "0.svf\",\"guid\":\"g-1\"}]}]}]}"));
            // Every file of the generated model is served under the svf base path. The local copy
            // is then deleted, so the meshes can only come from the server.
            foreach (var kv in model.files) run.si.Derivative(urn, svf + kv.Key, kv.Value);
            Directory.Delete(dir, true);

            string prop = null;
            var workspace = run.StartInASpace(r =>
            {
                var md = new Metadata();
                md.Set("wkey", "bim360");
                md.Set("wref", urn);
                md.Set("wfmt", "svf");
                md.Set("wview", "{3D}");
                var u = new PropUpdate();
                u.SetRef(new Ref("itga", md));
                prop = r.Make(u, "Model.rvt").id;
            });
            PropVC vc = null;
            Assert.True(Frames(() => (vc = workspace.FindObject(prop) as PropVC) != null), "no view of the prop");
            // the model's triangle and quad in the view, the loading graphic gone
            Assert.True(Frames(() => vc.GetComponentsInChildren<MeshFilter>().Select(f => f.sharedMesh?.vertexCount).Intersect(new int?[] { 3, 4 }).Count() == 2), "the model's meshes are not shown");
            // Passing true also counts an inactive loading view, so a hidden one still fails the
            // check.
            Assert.True(Frames(() => vc.GetComponentInChildren<LoadingPropView>(true) == null), "the prop is still loading");
        }

        // the program's error report (the page asking for a space before sign-in) and its metric of the sign-in reach the
        // backend; the refused space is not entered, so the space asked for after sign-in is (23.4)
        [Fact]
        public void TheProgramsReportsAndMetricsReachTheBackend()
        {
            run.MakeSpace();
            run.Start();
            // Asked for before sign-in, so the program reports an error instead of entering the
            // space.
            run.Send("open_space", "{\"id\":\"" + run.spaceId + "\"}");
            Assert.True(Frames(() => run.si.Record("reports").Any(x => x["project"].ToString() == "1" && x["body"].ToString().Contains("Not logged in"))), "no report");
            run.SignIn(run.me.name, run.me.password);
            Assert.True(Frames(() => run.si.Record("metrics").Any(x => x["db"].ToString() == "api" && x["line"].ToString().StartsWith("login,") && x["line"].ToString().Contains("userid=" + run.me.id))), "no metric");
            Assert.NotNull(run.EnterTheSpace());
            Player.Frames(10);
            // Scans everything logged during the test, not only the frames just run.
            Assert.False(run.Logged("Exception: "), "the space asked for before sign-in broke the sign-in");
        }
    }
}
