using System;
using System.Linq;
using Port;
using Tests.Server;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using UnityEngine.XR;
using Wild;
using Xunit;
using Object = UnityEngine.Object;
using Transform = UnityEngine.Transform;

namespace Tests.InSpace
{
    // Jobs in a space from the program's start: web pages in a space;
    // other people (avatars, presence) and avatar customization.
    [Collection("StandIn")]
    public class GroupWebPeopleTests : IDisposable
    {
        readonly Running run;
        public GroupWebPeopleTests(StandIn si, Xunit.Abstractions.ITestOutputHelper output) { run = new Running(si, output); }
        /// <summary>
        /// Input state is static and shared by the tests in the collection. It is reset so that a
        /// key still held when a test stops does not carry into the next test.
        /// </summary>
        public void Dispose() { run.Dispose(); InputState.Reset(); }

        // another person comes into the space (speaking in a known voice format): announced, shown with his name and his
        //     avatar, which follows him as he walks; he leaves and is gone
        // his head and avatar go with his room: he walks as ann's program walks (W held 4 s, then D 2 s; her room and
        //     head pose as her program publishes them, replayed as his), shown where she stands, his head at head height
        [Fact]
        public void AnotherPersonIsShownWithHisAvatarAndLeaves()
        {
            var ws = run.StartInASpace();
            var entered = new System.Collections.Generic.List<string>();
            var exited = new System.Collections.Generic.List<string>();
            // The handlers are registered before bob enters, so his entering cannot be announced
            // before anyone listens.
            run.port.msg.Add<string>("ws_PEnter", n => entered.Add(n));
            run.port.msg.Add<string>("ws_PExit", n => exited.Add(n));
            var bob = run.other.api;
            bob.EnterSpace(run.spaceId);
            Assert.True(run.Both(() => bob.spaceid == run.spaceId && bob.space != null), "bob did not enter");
            bob.AnnouncePerson();
            bob.UpdatePersonData("N", new StringSerializer { value = "Bob B" });
            bob.UpdatePersonData("A", new LegacyAvatarDescSerializer());
            bob.UpdatePersonData("Vi", new Wild.Voice.VoiceInfo(48000, 1, 20000, 30000));
            // He counts as present only once his name, avatar and voice entries have been
            // published, not when he enters.
            Assert.True(run.Both(() => ws.people.players.ContainsKey(bob.deviceid)), "bob is not among the people: " + string.Join(", ", ws.people.players.Keys));
            var person = ws.people.players[bob.deviceid];
            Assert.False(person.isSelf);
            Assert.True(run.Both(() => entered.Count > 0), "bob's coming in was not announced");
            Assert.True(run.Both(() => person.GetComponentInChildren<LegacyAvatarVC>(true) != null), "bob has no avatar");
            Assert.True(run.Both(() => person.GetComponentInChildren<TMPro.TextMeshPro>(true)?.text == "Bob B"), "bob's name is not shown");

            // he walks as ann's program walks (W held 4 s, then D 2 s): what her program publishes of her room and head, sent on as his
            Assert.True(Running.Frames(() => !ScreenUI.mainMenuOverlayed), "the menu still covers the space");
            Port.Person ann = null;
            Assert.True(run.Both(() => (ann = bob.GetPerson(run.port.deviceid)) != null), "bob does not see ann");
            var walked = new[] { run.spaceId + "R", "Hs", "H" };
            // Only entries ann has already published as an ISerializer are copied. Early polls
            // before her program publishes them copy nothing and do no harm.
            void Walk() { foreach (var k in walked) if (ann.GetData(k) is ISerializer s) bob.UpdatePersonData(k, s); }
            // Where her room stood before the keys: the assertion after the walk needs it to
            // exceed 0.5 m.
            var stood = run.controller.playerController.room.transform.position;
            foreach (var (key, seconds) in new[] { (KeyCode.W, 4f), (KeyCode.D, 2f) })
            {
                InputState.Press(key);
                var until = Time.time + seconds;
                // The result is not asserted. The poll runs only to relay her pose on each pass
                // until the key's time, in game seconds, has run out.
                run.Both(() => { Walk(); return Time.time >= until; });
                InputState.Release(key);
            }
            // The 0.5 m threshold rules out tracking jitter. A real walk of several seconds moves
            // well past it.
            Assert.True(run.Both(() => Vector3.Distance(((RoomSerializer)ann.GetData(walked[0])).transform.position, stood) > 0.5f), "ann's room did not move from " + stood);
            Assert.InRange(((DeviceSerializer)ann.GetData("H")).position.y, 1.2f, 2f); // her head as her program publishes it: at head height in her room
            var own = run.controller.playerController.head.transform;
            var avatar = person.GetComponentInChildren<LegacyAvatarVC>(true).ik.transform;
            // Walk runs inside the poll because her pose keeps changing. Bob replays her data, so
            // his head must land within 1 cm of her own head.
            Assert.True(run.Both(() => { Walk(); return Vector3.Distance(person.head.transform.position, own.position) < 0.01f; }), "bob's head is not where he walked: " + person.head.transform.position + ", ann's at " + own.position);
            Assert.InRange(person.head.transform.position.y - person.roomVC.transform.position.y, 1.2f, 2f); // at head height above his floor
            // The avatar's IK root stands under his head: at his head's x and z, but at his room's
            // floor height.
            Assert.True(run.Both(() => Vector3.Distance(avatar.position, new Vector3(own.position.x, person.roomVC.transform.position.y, own.position.z)) < 0.01f), "bob's avatar did not follow him: " + avatar.position + ", his head at " + own.position);

            bob.LeaveSpace();
            Assert.True(run.Both(() => !ws.people.players.ContainsKey(bob.deviceid)), "bob is still shown after leaving");
            // Checked without waiting: the exit is expected to be announced by the time he is
            // removed from the people.
            Assert.NotEmpty(exited);
        }

        // avatar customization: the central menu's avatar button (ws_ac) opens the panel with a likeness of oneself, bob's
        //     device hears it open; pressed again it closes. Closing what is not open (a teleport closes it) changes nothing.
        [Fact]
        public void AvatarCustomizationOpensAndCloses()
        {
            var ws = run.StartInASpace();
            var bob = run.other.api;
            bob.EnterSpace(run.spaceId);
            Assert.True(run.Both(() => bob.spaceid == run.spaceId && ws.playerVC != null));
            var self = ws.playerVC;
            // Looked up by name on each call, so it reads null once the panel is closed.
            Transform Panel() => self.transform.Find("Avatar UI Parent");
            // This is null until bob's device has ann's "AvCS" entry, so `?.open == true` treats
            // "not heard yet" as not open.
            AvatarCustomizationSerializer Seen() => bob.GetPerson(run.port.deviceid)?.GetData("AvCS") as AvatarCustomizationSerializer;

            run.port.msg.Send("ws_ac");
            Assert.True(run.Both(() => Panel() != null), "the avatar panel did not open");
            // The likeness is a PersonVC other than her own, but carrying her device id.
            Assert.True(Panel().GetComponentsInChildren<PersonVC>(true).Any(p => p != self && p.id == run.port.deviceid), "no likeness in the panel");
            Assert.True(run.Both(() => Seen()?.open == true), "bob's device did not hear the panel open");

            run.port.msg.Send("ws_ac");
            Assert.True(run.Both(() => Panel() == null), "the avatar panel did not close");
            // The entry stays and reads false. It does not disappear, so this is compared with
            // false rather than null.
            Assert.True(run.Both(() => Seen()?.open == false));

            run.port.msg.Send("ws_cm"); // the central menu opened: the closed panel stays closed
            // The frames give the message time to act before the panel is checked.
            Player.Frames(5);
            Assert.Null(Panel());
        }

        // the central menu with a headset: the left controller's menu button opens it (VRToolController: "ws_cm"); its items
        //     pressed as the panel's input module presses them: Settings opens the settings page (its general settings: a choice
        //     there reaches them; its audio tab), People the people page listing ann (first) and bob; the button again closes it
        [Fact]
        public void TheCentralMenuOpensItsSettingsAndPeople()
        {
            // The headset must exist before the program starts.
            var (_, left, right) = Running.Headset();
            var ws = run.StartInASpace();
            XRRuntime.SetFeatureValue(left, CommonUsages.devicePosition, new Vector3(-0.2f, 1f, 0.3f)); // the controllers tracked: their hands are shown
            XRRuntime.SetFeatureValue(right, CommonUsages.devicePosition, new Vector3(0.2f, 1f, 0.3f));
            var bob = run.other.api;
            bob.EnterSpace(run.spaceId);
            Assert.True(run.Both(() => ws.people.players.ContainsKey(bob.deviceid)), "bob is not in the space");
            var self = ws.playerVC;
            // One full press: down, then up, two frames each.
            void Menu() { foreach (var down in new[] { true, false }) { XRRuntime.SetFeatureValue(left, CommonUsages.menuButton, down); Player.Frames(2); } }
            // This reads a non-public instance field by name. A renamed field makes GetField
            // return null and the call throw; a field of another type fails the cast.
            T Part<T>(Component c, string name) => (T)c.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(c);
            CentralMenuUIBinding menu = null;
            void Press(string item)
            {
                var button = menu.GetComponentsInChildren<UIPanelButtonVC>().Single(b => b.name == item);
                // The click is sent straight to the button's click handlers, so no pointer raycast
                // or aiming is needed.
                ExecuteEvents.Execute(button.gameObject, new PointerEventData(button.GetComponentInParent<EventSystem>()) { pointerId = 0 }, ExecuteEvents.pointerClickHandler);
                Player.Frames(2);
            }

            Menu();
            Assert.True(Running.Frames(() => (menu = self.GetComponentInChildren<CentralMenuUIBinding>())?.centralMenuAnimator.GetBool("Enable") == true), "the central menu did not open");
            Assert.False(menu.centralMenuAnimator.GetBool("Hidden"));
            Press("CM.Settings");
            SettingsUIBinding settings = null;
            Assert.True(Running.Frames(() => (settings = self.GetComponentInChildren<SettingsUIBinding>()) != null), "no settings page");
            var general = settings.GetComponentInChildren<GeneralSettingsUIBinding>(); // its first tab
            Assert.True(run.controller.TryGetInterface<IGeneralSettingsView>("UGS", out var chosen), "no general settings");
            // The second radio item. The view's units then read 1.
            Part<RadioGroupVC>(general, "radioGroupUnits").GetComponentsInChildren<RadioItemEventVC>()[1].ControllerSelect(); // imperial
            Assert.Equal(1u, chosen.units.Value);
            Part<RadioGroupVC>(settings, "settingsMenu").GetComponentsInChildren<RadioItemEventVC>()[1].ControllerSelect(); // the audio tab
            // The general tab must be hidden as well as the audio tab shown, so both must hold
            // together.
            Assert.True(Running.Frames(() => settings.GetComponentInChildren<AudioSettingsUIBinding>() != null && !general.gameObject.activeInHierarchy), "the audio tab is not shown");

            Press("CM.People");
            CollaboratorsUIBinding people = null;
            Assert.True(Running.Frames(() => (people = self.GetComponentInChildren<CollaboratorsUIBinding>()) != null), "no people page");
            Assert.Null(self.GetComponentInChildren<SettingsUIBinding>());
            // The order counts: ann herself first, then bob.
            Assert.True(Running.Frames(() => people.GetComponentsInChildren<CollaboratorItem>().Select(i => i.DeviceId).SequenceEqual(new[] { run.port.deviceid, bob.deviceid })), "the people page does not list ann and bob");
            Assert.Equal("People (2)", Part<TMPro.TextMeshProUGUI>(people, "headerText").text);

            Menu();
            Assert.True(Running.Frames(() => !menu.centralMenuAnimator.GetBool("Enable")), "the central menu did not close");
            Assert.Null(self.GetComponentInChildren<CollaboratorsUIBinding>());
            Assert.False(run.Logged("Exception: "), "the central menu threw");
        }

        static ZenFulcrum.EmbeddedBrowser.JSONNode Js(string json) => ZenFulcrum.EmbeddedBrowser.JSONNode.Parse(json);

        // web pages in a space: each shows its address; the pages talk through the program (SdkBackend: init, subscribe,
        //     event); a page followed to another address is kept for everyone (bob's device gets the new address).
        //     A command without a topic or name is let be.
        [Fact]
        public void WebPagesInASpaceTalkAndKeepTheirAddress()
        {
            Port.Content a = null, b = null;
            string Url(string path) => run.si.url + "/standin/" + path;
            BrowserUpdate Page(string path) { var u = new BrowserUpdate(); u.url.Set(Url(path)); u.xres.Set(800); u.yres.Set(600); return u; }
            // The pages are made while the space is built, so they already exist on entry.
            var ws = run.StartInASpace(r => { a = r.Make(Page("health"), "Plan page"); b = r.Make(Page("health?b"), "Chat page"); });
            Assert.True(Running.Frames(() => ws.FindObject(a.id) != null && ws.FindObject(b.id) != null), "the web pages are not in the space");
            ZenFulcrum.EmbeddedBrowser.Browser Shown(Port.Content c) => ((Component)ws.FindObject(c.id)).GetComponentInChildren<ZenFulcrum.EmbeddedBrowser.Browser>(true);
            Assert.Equal(Url("health"), Shown(a).Url);
            Assert.Equal(Url("health?b"), Shown(b).Url);

            // the pages' script: each acks the program's init; page a subscribes, page b sends an event
            var heard = new System.Collections.Generic.List<string>();
            foreach (var c in new[] { a, b })
            {
                var page = Shown(c);
                // This replaces the page's receiving function, so the test sees every command the
                // program sends that page.
                page.PageDefine("UnityChannel.receiveCommand", args =>
                {
                    // The list is scanned until an entry whose "cmd" reads null.
                    for (var k = 0; (string)args[0][k]["cmd"] != null; k++)
                    {
                        var cmd = args[0][k];
                        if ((string)cmd["cmd"] == "init") page.PageCall("UnityChannel.sendCommand", ZenFulcrum.EmbeddedBrowser.JSONNode.Parse("{\"cmd\":\"initack\"}"));
                        // Only page a records events, so anything heard must have been routed to
                        // it through its subscription.
                        if (c == a && (string)cmd["cmd"] == "event") heard.Add((string)cmd["topic"] + ":" + (string)cmd["payload"]);
                    }
                    return null;
                });
            }
            // (the page's script passes its commands as the arguments of UnityChannel.sendCommand; SdkBackend reads them as one list)
            Shown(a).PageCall("UnityChannel.sendCommand", Js("{\"cmd\":\"subscribe\",\"topic\":\"content/wb/chat/#\"}"));
            // Three commands: an event with no topic, an entry with no cmd, and a full event. Only
            // the third may reach page a, which the exact match below checks.
            Shown(b).PageCall("UnityChannel.sendCommand", Js("{\"cmd\":\"event\"}"), Js("{\"nocmd\":1}"), Js("{\"cmd\":\"event\",\"topic\":\"content/wb/chat/room\",\"payload\":\"hello\"}"));
            Assert.True(Running.Frames(() => heard.Count > 0, 5), "page a did not hear page b");
            Assert.Equal(new[] { "content/wb/chat/room:hello" }, heard);

            // a link followed in page b: the space keeps the new address, bob's device gets it
            Shown(b).Url = Url("health?next");
            Assert.True(run.Both(() => (run.other.api.FindContent(b.id) as Port.Browser)?.navurl == Url("health?next")), "the followed address did not reach bob");
            Assert.Equal(Url("health?next"), (run.port.FindContent(b.id) as Port.Browser).EffectiveURL());
        }
    }
}
