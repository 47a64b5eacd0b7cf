using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Port;
using Tests.Server;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.Rendering.Universal;
using Wild;
using Xunit;
using Browser = ZenFulcrum.EmbeddedBrowser.Browser;
using Camera = UnityEngine.Camera;
using JSONNode = ZenFulcrum.EmbeddedBrowser.JSONNode;
using Object = UnityEngine.Object;

namespace Tests.InSpace
{
    // The program's start-up modes from its start (example/'s StartScene): the app update check, the Igloo room and
    // AR mode, driven as a desktop user drives them (keys through the stand-in's Input) or as the page does.
    [Collection("StandIn")]
    public class StartupModesTests : IDisposable
    {
        readonly StandIn si;
        readonly List<string> log = new List<string>();
        readonly Xunit.Abstractions.ITestOutputHelper output;
        readonly string dataPath = Application.dataPath;

        public StartupModesTests(StandIn si, Xunit.Abstractions.ITestOutputHelper output)
        {
            this.si = si;
            this.output = output;
            Environment.SetEnvironmentVariable("PORT_Server", si.url);
            // Collects everything the player logs so Logged and Exceptions can look at it; Dispose
            // unhooks it so later tests do not write into this list.
            Application.logMessageReceived += Log;
        }

        public void Dispose()
        {
            Application.logMessageReceived -= Log;
            // The log is written to the test output only at the end, so a failed test shows
            // everything the player said.
            lock (log) foreach (var l in log) output.WriteLine(l);
            // These are process-wide settings shared by the whole StandIn collection. WILD_IGLOO
            // would make the next start build the Igloo, and dataPath would still point at a
            // deleted temp folder.
            Environment.SetEnvironmentVariable("WILD_IGLOO", null);
            Application.dataPath = dataPath;
            WildspaceController.navManager.OnDestroy();
            Player.Reset();
            InputState.Reset();
            UnityEngine.StandIn.Assets.Clear();
            Layers.Reset();
        }

        void Log(string message, string trace, LogType type)
        {
            // Each entry begins with the LogType name; Exceptions depends on this to find
            // "Exception" entries. Only exceptions carry their stack trace.
            lock (log) log.Add(type + ": " + message + (type == LogType.Exception ? "\n" + trace : ""));
        }
        bool Logged(string text) { lock (log) return log.Any(l => l.Contains(text)); }
        // the exceptions logged, or those thrown in the named code (other parts of the space have their own tests)
        string[] Exceptions(params string[] about) { lock (log) return log.Where(l => l.StartsWith("Exception") && (about.Length == 0 || about.Any(l.Contains))).ToArray(); }

        /// <summary>
        /// Waits at most 20 s unless the caller gives a shorter limit.
        /// </summary>
        static bool Frames(Func<bool> until, float seconds = 20f) => Player.FramesUntil(until, seconds);

        // the start as example/'s Host does it; `more` runs where the player's files are in place, before the start-up methods
        static void Start(Action more = null)
        {
            // The project goes in first so that `more` can change paths before any start-up method
            // reads them.
            Example.StartScene.Project();
            more?.Invoke();
            var program = typeof(WildspaceController).Assembly;
            // The load types run in the order Unity runs them; AfterSceneLoad waits until the
            // start scene is loaded.
            Player.RunInitializeOnLoadMethods(program, RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad);
            Example.StartScene.Load();
            Player.RunInitializeOnLoadMethods(program, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        static void Send(Browser browser, string command, string json)
            => browser.PageCall("UnityChannel.sendCommand", JSONNode.Parse("[{\"" + command + "\":" + json + "}]"));

        // a key pressed and let go by the desktop user (the start's DeviceManager adds the KeyboardInputController that
        // reads the keys and sends them on ws_inputK_)
        static void Key(KeyCode key)
        {
            // Without the controller the key would be ignored without any error, so its absence
            // fails here.
            Assert.NotNull(Object.FindObjectOfType<KeyboardInputController>());
            InputState.Press(key);
            // Two frames down and two frames up, so the controller reads the press and the release
            // in different frames.
            Player.Frames(2);
            InputState.Release(key);
            Player.Frames(2);
        }

        // signs in on the web screen as the page does and opens a space of the user's team
        WildspaceController SignInAndEnterASpace()
        {
            var ann = si.NewUser("ann");
            var team = si.NewTeam("Dome Crew", ann.id);
            using (var b = new Sdk(si))
            {
                b.SignIn(ann.name, ann.password);
                var made = new SpaceUpdate();
                made.name.Set("Dome");
                made.parentid.Set(team.folder);
                var space = b.api.CreateContent(made);
                b.Pump(300);
                Player.Frames(5);
                var controller = WildspaceController.Instance;
                var browser = Object.FindObjectOfType<Browser>();
                // The page needs a receiver for the program's replies; their content is not
                // checked here.
                browser.PageDefine("UnityChannel.receiveCommand", a => null);
                Send(browser, "login_req", "{\"req_id\":1,\"username\":\"" + ann.name + "\",\"password\":\"" + ann.password + "\",\"remember_me\":false}");
                var port = controller.port;
                Assert.True(Frames(() => port.loginState.IsLoggedIn && controller.playerController != null), "sign-in failed: " + port.loginState.ErrorMessage);
                // Walk has no early exit, so |= records whether any team matches.
                Assert.True(Frames(() => { var found = false; port.teams.Walk(t => found |= t.id == team.id); return found; }), "the team list did not arrive");
                Send(browser, "change_team", "{\"id\":\"" + team.id + "\"}");
                Assert.True(Frames(() => port.team?.id == team.id), "the team was not chosen");
                Send(browser, "open_space", "{\"id\":\"" + space.id + "\"}");
                // Both are needed: the port's space id and a workspace the controller has built.
                Assert.True(Frames(() => port.spaceid == space.id && controller.spacesController.currentWorkspace != null), "the space was not entered");
                return controller;
            }
        }

        // The app update check: the launcher's folders hold settings/update.json (the update offered on the channel)
        // and the updater in StreamingAssets; the check at start finds the update, the "Update" scene downloads it
        // (progress bar) and installs it, and the program quits for the installer.
        [Fact]
        public void AnUpdateOfferedInUpdateJsonIsDownloadedAndInstalledFromTheUpdateScene()
        {
            // Every run gets its own folder, so earlier or parallel runs cannot leave an
            // update.json or package in it; the finally block deletes it.
            var root = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
            // dataPath sits two levels under root, and the updater is given root as -dir. For that
            // reason settings/ and update/ are expected under root.
            var data = Path.Combine(root, "app", "Program_Data");
            Directory.CreateDirectory(Path.Combine(data, "StreamingAssets"));
            Directory.CreateDirectory(Path.Combine(root, "settings"));
            // The offer is 1.1 and the program reports 1.0 (see the appstarted check), so isreadyd
            // answers "ready".
            File.WriteAllText(Path.Combine(root, "settings", "update.json"), "{\"channel\":\"beta\",\"version\":\"1.1\"}");
            // the updater: it reads update.json under -dir and reports in JSON lines as the launcher's updater does
            var updater = Path.Combine(data, "StreamingAssets", "update.exe");
            // isreadyd answers "ready" only while the offer differs from -version and no package
            // exists. isready answers "ready" only after download has written $offer.pkg. Each
            // call appends "mode pid" to update/calls.txt.
            File.WriteAllText(updater, "#!/bin/sh\n" +
                "while [ $# -gt 1 ]; do case \"$1\" in -mode) mode=$2;; -dir) dir=$2;; -version) version=$2;; -pid) pid=$2;; esac; shift 2; done\n" +
                "echo \"$mode $pid\" >> \"$dir/update/calls.txt\"\n" +
                "offer=$(sed -n 's/.*\"version\" *: *\"\\([^\"]*\\)\".*/\\1/p' \"$dir/settings/update.json\" 2>/dev/null)\n" +
                "case $mode in\n" +
                "isreadyd) if [ -z \"$offer\" ]; then echo '{\"error\":\"no update.json\"}'; elif [ \"$offer\" != \"$version\" ] && [ ! -f \"$dir/update/$offer.pkg\" ]; then echo '{\"info\":\"ready\"}'; else echo '{\"info\":\"noupdate\"}'; fi;;\n" +
                "isready) if [ -n \"$offer\" ] && [ -f \"$dir/update/$offer.pkg\" ]; then echo '{\"info\":\"ready\"}'; else echo '{\"info\":\"nothing downloaded\"}'; fi;;\n" +
                "download) echo '{\"progress\":0.5}'; echo \"$offer\" > \"$dir/update/$offer.pkg\"; echo '{\"progress\":1}'; echo '{\"lifecycle\":\"end\"}';;\n" +
                "install) echo installing;;\n" +
                "esac\n");
            // The updater is a shell script. File.SetUnixFileMode is not supported on Windows, so
            // this test needs a Unix host.
            File.SetUnixFileMode(updater, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            var scenes = new List<string>();
            Action<Scene, LoadSceneMode> loaded = (scene, mode) => scenes.Add(scene.name);
            var quits = 0;
            // Unity cancels a quit when a wantsToQuit handler returns false; quits counts the
            // attempts.
            Func<bool> quit = () => { quits++; return false; }; // the quit request, seen and held back so that the test goes on
            SceneManager.sceneLoaded += loaded;
            Application.wantsToQuit += quit;
            try
            {
                Start(() => Application.dataPath = data); // the player in the launcher's folder (its bundles are where the host put them)
                // the web screen tells its page the version, with the channel that update.json names
                Browser browser = null;
                Assert.True(Frames(() => (browser = Object.FindObjectOfType<Browser>()) != null, 5), "no web screen");
                var page = new List<string>();
                browser.PageDefine("UnityChannel.receiveCommand", a => { lock (page) page.Add(a.AsJSON); return null; });
                UpdateLauncher launcher = null; // the "Update" scene's, as the host builds it
                Assert.True(Frames(() => (launcher = Object.FindObjectOfType<UpdateLauncher>()) != null, 5), "the Update scene was not loaded: " + string.Join(",", scenes));
                Assert.True(Frames(() => quits > 0), "the update was not installed");
                // The updater reported progress 1 before it ended, so the bar must be at full
                // width.
                Assert.Equal(1f, launcher.progressBar.localScale.x);
                // The page hears version 1.0, the channel "beta" from update.json, and the url
                // from PORT_Server.
                Assert.True(Frames(() => { lock (page) return page.Any(p => p.Contains("appstarted") && p.Contains("1.0 beta " + si.url)); }, 5),
                    "the page heard: " + string.Join(" ", page));
                Assert.Equal("Installing...", launcher.displayTxt.text);
                Assert.True(File.Exists(Path.Combine(root, "update", "1.1.pkg")));
                Assert.True(File.Exists(Path.Combine(root, "update", "update.exe")), "the updater was not copied beside the launcher");
                string[] calls = null; // the install runs on its own, the program quitting beside it
                // Waits for the fourth line, the install call. The wait's result is not checked,
                // because the next assert reports whatever lines arrived.
                Frames(() => (calls = File.ReadAllLines(Path.Combine(root, "update", "calls.txt"))).Length > 3, 5);
                // A call without -pid logs "mode " with a trailing space, so lines are trimmed.
                // Only install gets this process's id.
                Assert.Equal(new[] { "isreadyd", "isreadyd", "download", "install " + Environment.ProcessId }, calls.Select(c => c.Trim()).ToArray());
                Assert.Empty(Exceptions());
            }
            finally
            {
                SceneManager.sceneLoaded -= loaded;
                Application.wantsToQuit -= quit;
                // Clean-up errors are ignored so they cannot hide the test's own result.
                try { Directory.Delete(root, true); } catch (Exception) { }
            }
        }

        // 17, the mistake its code checks for: a player without the updater in StreamingAssets (CanRun) starts as usual
        [Fact]
        public void WithoutTheUpdaterTheStartGoesOnWithoutTheUpdateScene()
        {
            var root = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
            var data = Path.Combine(root, "app", "Program_Data");
            // Only StreamingAssets is made: there is no updater and no settings/update.json.
            Directory.CreateDirectory(Path.Combine(data, "StreamingAssets"));
            var scenes = new List<string>();
            Action<Scene, LoadSceneMode> loaded = (scene, mode) => scenes.Add(scene.name);
            SceneManager.sceneLoaded += loaded;
            try
            {
                Start(() => Application.dataPath = data);
                Player.Frames(10);
                Assert.DoesNotContain("Update", scenes);
                // update/ stays empty because there was no updater to copy.
                Assert.False(File.Exists(Path.Combine(root, "update", "update.exe")));
                Assert.NotNull(WildspaceController.Instance);
                Assert.Empty(Exceptions());
            }
            finally
            {
                SceneManager.sceneLoaded -= loaded;
                try { Directory.Delete(root, true); } catch (Exception) { }
            }
        }

        // The Igloo room: started with WILD_IGLOO set (the platform bundle holds the Igloo prefab); in a space the
        // desktop user presses I: the Igloo rig follows the head with its cameras showing what the head shows; P
        // switches their post-processing; I again takes the rig down. P before the Igloo is on does nothing.
        [Fact]
        public void WithWildIglooSetTheIglooRigIsToggledWithIInASpace()
        {
            // Set before Start because the start reads it; Dispose clears it.
            Environment.SetEnvironmentVariable("WILD_IGLOO", "1");
            Start();
            var controller = SignInAndEnterASpace();
            Assert.NotNull(controller.iglooController);
            Assert.NotNull(WildIglooController.iglooPrefab);
            var head = controller.playerController.head;

            // A control case: P without the Igloo must create no rig.
            Key(KeyCode.P); // nothing to switch yet
            Assert.Null(Object.FindObjectOfType<IglooCamera>());

            Key(KeyCode.I);
            Assert.True(controller.iglooController.enabled);
            IglooCamera rig = null;
            Assert.True(Frames(() => (rig = Object.FindObjectOfType<IglooCamera>()) != null, 5), "no Igloo rig");
            var cams = new List<Camera>();
            // The list is cleared before each poll, so the count covers only the current frame's
            // cameras; four are expected.
            Assert.True(Frames(() => { cams.Clear(); rig.ForEachUnityCamera(cams.Add); return cams.Count == 4; }, 5), "the rig has no cameras");
            // Two more frames let the rig follow the head before poses are compared.
            Player.Frames(2);
            Assert.All(cams, c => Assert.Equal(head.vrCamera.cullingMask, c.cullingMask));
            Assert.All(cams, c => Assert.Same(head.SkyboxMaterial, c.GetComponent<Skybox>().material));
            Assert.All(cams, c => Assert.Equal(head.vrCamera.transform.position, c.transform.position)); // every view from the head
            Assert.True(controller.playerController.motor.externalCameras > 0);
            Assert.Equal(head.transform.position, rig.transform.position);
            Assert.All(cams, c => Assert.True(c.GetComponent<UniversalAdditionalCameraData>().renderPostProcessing));
            Key(KeyCode.P);
            Assert.All(cams, c => Assert.False(c.GetComponent<UniversalAdditionalCameraData>().renderPostProcessing));

            Key(KeyCode.I);
            Assert.False(controller.iglooController.enabled);
            // Unity destroys objects at the end of a frame, so the rig is checked only after
            // frames have passed.
            Player.Frames(2);
            Assert.Null(Object.FindObjectOfType<IglooCamera>());
            Assert.Null(Object.FindObjectOfType<IglooCameraCreator>());
            Assert.Empty(Exceptions("Igloo"));
        }

        // AR mode: the start makes the XR manager with XRManager.Create, which only gives the XR plug-in manager; on the
        // desktop that is PlatformMode.NONE, so the player is the VR/desktop one and no AR part (ARPlayerController,
        // ARPointCloudController, touch input) is made. The AR calibration message that the audio panel sends
        // (AudioManagerController.CalibrateAR) then has no AR listener and changes nothing.
        [Fact]
        public void OnTheDesktopTheStartDoesNotReachArAndItsCalibrationMessageIsHarmless()
        {
            Start();
            var controller = SignInAndEnterASpace();
            Assert.Equal(WildspaceController.PlatformMode.NONE, WildspaceController.platformMode);
            var player = controller.playerController;
            Assert.IsType<VRPlayerController>(player);
            Assert.Null(Object.FindObjectOfType<ARPlayerController>());
            Assert.Null(Object.FindObjectOfType<ARPointCloudController>());
            // The mask and room position are recorded before the message, so any change it causes
            // would show.
            var mask = player.head.vrCamera.cullingMask;
            var room = player.room.transform.position;

            player.GetComponent<AudioManagerController>().CalibrateAR();
            Player.Frames(5);
            Assert.Equal(mask, player.head.vrCamera.cullingMask);
            Assert.Equal(room, player.room.transform.position);
            // Only AR and calibration exceptions count; other parts of the space are tested
            // elsewhere.
            Assert.Empty(Exceptions("Wild.AR", "CalibrateAR"));
        }
    }
}
