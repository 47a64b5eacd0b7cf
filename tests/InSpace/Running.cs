using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Port;
using Tests.Server;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.XR;
using Wild;
using Xunit;
using ZenFulcrum.EmbeddedBrowser;
using Browser = ZenFulcrum.EmbeddedBrowser.Browser;
using JSONNode = ZenFulcrum.EmbeddedBrowser.JSONNode;
using Object = UnityEngine.Object;

namespace Tests.InSpace
{
    // The program started as example/ starts it, signed in through its web screen, a team chosen and a space of it
    // entered (as tests/Start runs it), for the jobs done in a space. A second person (bob, on a device of his own)
    // shares the team; the space is made by him before the start.
    public sealed class Running : IDisposable
    {
        public readonly StandIn si;
        public readonly Sdk other;
        public readonly (string id, string name, string password) me, bob;
        public (string id, string folder) team; // the team chosen (a test may give another before the start)
        public WildspaceController controller;
        public Api port;
        public Browser browser;
        public string spaceId;
        readonly List<string> log = new List<string>();
        readonly List<JSONNode> page = new List<JSONNode>();
        readonly Xunit.Abstractions.ITestOutputHelper output;
        /// <summary>
        /// Read before the constructor points it at a temp directory, so Dispose can put it back.
        /// </summary>
        readonly string persistent = Application.persistentDataPath;

        public Running(StandIn si, Xunit.Abstractions.ITestOutputHelper output)
        {
            this.si = si;
            this.output = output;
            // A new directory per Running, deleted in Dispose.
            Application.persistentDataPath = Directory.CreateTempSubdirectory("player").FullName; // a fresh player's own data (PlayerPrefs: a remembered sign-in)
            Environment.SetEnvironmentVariable("PORT_Server", si.url);
            // Removed again in Dispose before the log is written out.
            Application.logMessageReceived += Log;
            // Fresh users and a fresh team per test.
            me = si.NewUser("ann");
            bob = si.NewUser("bob");
            team = si.NewTeam("Site Crew", me.id, bob.id);
            other = new Sdk(si);
            // Bob is signed in at once, so MakeSpace and Make can use his client before the
            // program starts.
            other.SignIn(bob.name, bob.password);
        }

        public void Dispose()
        {
            // The XR devices are reset first, the log handler is removed before the log is
            // written, and the data directory is restored last.
            XRRuntime.Reset();
            Application.logMessageReceived -= Log;
            lock (log) foreach (var l in log) output?.WriteLine(l);
            other.Dispose();
            WildspaceController.navManager.OnDestroy();
            Player.Reset();
            UnityEngine.StandIn.Assets.Clear();
            Layers.Reset();
            // A delete that fails leaves the directory behind and does not fail the test.
            try { Directory.Delete(Application.persistentDataPath, true); } catch (Exception) { }
            Application.persistentDataPath = persistent;
        }

        void Log(string message, string trace, LogType type)
        {
            // The stack trace is added only for exceptions.
            var line = type + ": " + message + (type == LogType.Exception ? "\n" + trace : "");
            lock (log) log.Add(line);
        }
        /// <summary>
        /// Matches any substring of any line logged since the run began.
        /// </summary>
        public bool Logged(string text) { lock (log) return log.Any(l => l.Contains(text)); }
        /// <summary>
        /// The command is matched as a quoted JSON string anywhere in a page call.
        /// </summary>
        public bool PageHeard(string command) { lock (page) return page.Any(n => n.ToString().Contains("\"" + command + "\"")); }
        public static bool Frames(Func<bool> until, float seconds = 20f) => Player.FramesUntil(until, seconds);
        // frames of the program (which sends what it queued) and of bob's client, until the condition holds
        public bool Both(Func<bool> until, float seconds = 20f) => Frames(() => { other.api.Update(); return until(); }, seconds);
        /// <summary>
        /// Sets the name and parent on the same update and returns it.
        /// </summary>
        public static ContentUpdate In(ContentUpdate u, string parent, string name) { u.name.Set(name); u.parentid.Set(parent); return u; }

        // the page's script calling into the program
        public void Send(string command, string json)
            => browser.PageCall("UnityChannel.sendCommand", JSONNode.Parse("[{\"" + command + "\":" + json + "}]"));

        // makes content in bob's space (before or after the start); the program hears it live
        public Content Make(ContentUpdate u, string name, string parent = null)
        {
            // Without a parent the content goes in spaceId, so MakeSpace must have set it first.
            var made = other.api.CreateContent(In(u, parent ?? spaceId, name));
            other.Pump(200);
            return made;
        }

        // a headset with its two controllers connected, as its XR runtime reports them: the program started after it is the VR
        // start (XR Management's loader starts the headset; the hands are its tracked controllers)
        public static (InputDevice head, InputDevice left, InputDevice right) Headset()
        {
            const InputDeviceCharacteristics held = InputDeviceCharacteristics.HeldInHand | InputDeviceCharacteristics.Controller | InputDeviceCharacteristics.TrackedDevice;
            var head = XRRuntime.AddDevice("Quest", InputDeviceCharacteristics.HeadMounted | InputDeviceCharacteristics.TrackedDevice, "oculus input");
            XRRuntime.SetFeatureValue(head, CommonUsages.devicePosition, new Vector3(0, 1.6f, 0));
            return (head, XRRuntime.AddDevice("Touch L", held | InputDeviceCharacteristics.Left, "oculus input"), XRRuntime.AddDevice("Touch R", held | InputDeviceCharacteristics.Right, "oculus input"));
        }

        // the tool hand (hand 2) as a headset's controller drives it: what XRInputDevice sends on "ws_input_<device>", a tool
        // chosen as the portfolio's tool item chooses it, the cursor touching what its Triggerable reports on "ws_te_<cursor>"
        public const VR.DeviceType ToolHand = VR.DeviceType.Hand2;

        public void Select(Tool.Type tool)
        {
            controller.playerController.toolManager.SelectToolHead(tool, ToolHand);
            Player.Frames(2);
        }

        // a tool chosen on the tool belt with a headset on: quick access opened, the tool hand touching the tool's item and its
        // controller's trigger pulled and let go; then the item put away (it stays touched no more: Triggerable.FixedUpdate)
        public void Choose(string key, Tool.Type tool, InputDevice right)
        {
            port.msg.Send("ws_quickAccess");
            Player.Frames(2);
            var item = MovingToolsTests.FindItem(key);
            Touch(item);
            // 1 then 0, two frames each: a pull and a release.
            foreach (var pulled in new[] { 1f, 0f }) { XRRuntime.SetFeatureValue(right, CommonUsages.trigger, pulled); Player.Frames(2); }
            var hand = controller.playerController.hands.hand2;
            port.msg.Send<IAbility, Triggerable>(Wildspace.Events.TriggerExit + hand.tool.rootCursor.id, item, null);
            Player.Frames(2);
            Assert.Equal(tool, ((ToolBodyController)hand.tool).attachedToolType);
        }

        public void Trigger(InputEvent.Action action, float value = 1f, VR.DeviceType hand = ToolHand)
        {
            // Up always sends 0, whatever value is given.
            port.msg.Send<InputEvent, VR.DeviceType>(Wildspace.Events.Input + (int)hand, new Axis1InputEvent(InputEvent.Source.Trigger, action, action == InputEvent.Action.Up ? 0f : value), hand);
            Player.Frames(1);
        }

        public void Touch(Component view, bool enter = true, VR.DeviceType hand = ToolHand)
        {
            var hands = controller.playerController.hands;
            // Hand1 picks hand1; any other hand but Head picks hand2.
            var cursor = hand == VR.DeviceType.Head ? controller.playerController.head.GetComponent<TriggerController>() : (hand == VR.DeviceType.Hand1 ? hands.hand1 : hands.hand2).tool.rootCursor; // the head's own trigger
            // A collider with no focus sends nothing, and a view with no colliders only lets a
            // frame pass.
            foreach (var col in view.GetComponentsInChildren<Collider>())
                foreach (var ability in Triggerable.GetFocus(col) ?? new IAbility[0])
                    port.msg.Send<IAbility, Triggerable>((enter ? Wildspace.Events.TriggerEnter : Wildspace.Events.TriggerExit) + cursor.id, ability, null);
            Player.Frames(1);
        }

        // a press of the trackpad where the tool shows its context button
        public void Context() => Pad(0f, -1f);

        // a press of the trackpad at (x, y), held for `held` frames as the device sends them
        public void Pad(float x, float y, int held = 0)
        {
            var route = Wildspace.Events.Input + (int)ToolHand;
            // On press the axis goes before the key; on release the key goes before the axis, at
            // (0, 0).
            port.msg.Send<InputEvent, VR.DeviceType>(route, new Axis2InputEvent(InputEvent.Source.Trackpad, InputEvent.Action.Down, x, y), ToolHand);
            port.msg.Send<InputEvent, VR.DeviceType>(route, new KeyInputEvent(InputEvent.Source.Trackpad, InputEvent.Action.Down), ToolHand);
            Player.Frames(1);
            // With held at 0, the press and release come in consecutive frames.
            for (var i = 0; i < held; i++)
            {
                port.msg.Send<InputEvent, VR.DeviceType>(route, new Axis2InputEvent(InputEvent.Source.Trackpad, InputEvent.Action.HeldDown, x, y), ToolHand);
                port.msg.Send<InputEvent, VR.DeviceType>(route, new KeyInputEvent(InputEvent.Source.Trackpad, InputEvent.Action.HeldDown), ToolHand);
                Player.Frames(1);
            }
            port.msg.Send<InputEvent, VR.DeviceType>(route, new KeyInputEvent(InputEvent.Source.Trackpad, InputEvent.Action.Up), ToolHand);
            port.msg.Send<InputEvent, VR.DeviceType>(route, new Axis2InputEvent(InputEvent.Source.Trackpad, InputEvent.Action.Up, 0f, 0f), ToolHand);
            Player.Frames(1);
        }

        // the content as the server has it now, fetched anew by bob: the answer itself with its refs read (as the SDK's search
        // reads them), since a cacheless answer is not put in his cache (his SDK shares the process's message router with the
        // program, so he doesn't enter the space: that would enter ann's program too)
        public Content Served(string id)
        {
            Content got = null;
            var done = false;
            // The content is null when the server has no such item, and the ?. covers that case.
            other.api.QueryContent(id, r => { got = r.content; got?.content.RefsFromUpdates(); done = true; }, new QueryContentOpts { cacheless = true });
            // Waits on bob's client until the answer comes.
            other.Until(() => done);
            return got;
        }

        // starts the program as example/ does, its web screen's page listening
        public void Start()
        {
            Example.Host.Start();
            Player.Frames(5);
            controller = WildspaceController.Instance;
            port = controller.port;
            browser = Object.FindObjectOfType<Browser>();
            // Every call the program makes to the page is kept for PageHeard.
            browser.PageDefine("UnityChannel.receiveCommand", a => { lock (page) page.Add(a); return null; });
        }

        // signs in on the web screen as the page does
        public void SignIn(string name, string password, bool remember = false)
        {
            // The name and password go into the JSON unescaped, so they must hold no quote or
            // backslash.
            Send("login_req", "{\"req_id\":1,\"username\":\"" + name + "\",\"password\":\"" + password + "\",\"remember_me\":" + (remember ? "true" : "false") + "}");
            // Also waits for the player controller, which the tests use straight after.
            Assert.True(Frames(() => port.loginState.IsLoggedIn && controller.playerController != null), "sign-in failed: " + port.loginState.ErrorMessage);
        }

        // starts the program, signs in, chooses the team and enters a new space of it holding what `fill` makes
        public WorkspaceVC StartInASpace(Action<Running> fill = null)
        {
            // The space is made before the program starts, so fill's content is there when it is
            // entered.
            MakeSpace(fill);
            Start();
            SignIn(me.name, me.password);
            return EnterTheSpace();
        }

        // bob makes the team's space, holding what `fill` makes
        public void MakeSpace(Action<Running> fill = null)
        {
            spaceId = other.api.CreateContent(In(new SpaceUpdate(), team.folder, "Site Visit")).id;
            // fill runs after spaceId is set, so its Make calls land in the space.
            fill?.Invoke(this);
            other.Pump(300);
        }

        // signed in: chooses the team and opens its space on the web screen, as the page does
        public WorkspaceVC EnterTheSpace()
        {
            // The team must be in the program's list before it can be chosen.
            Assert.True(Frames(() => { var found = false; port.teams.Walk(t => found |= t.id == team.id); return found; }), "no team list");
            Send("change_team", "{\"id\":\"" + team.id + "\"}");
            Assert.True(Frames(() => port.team?.id == team.id), "the team was not chosen");
            Send("open_space", "{\"id\":\"" + spaceId + "\"}");
            // Waits for both the id and the workspace, since the workspace is returned.
            Assert.True(Frames(() => port.spaceid == spaceId && controller.spacesController.currentWorkspace != null), "the space was not entered");
            return controller.spacesController.currentWorkspace;
        }
    }
}
