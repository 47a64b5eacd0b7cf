using System;
using System.Linq;
using System.Text.Json.Nodes;
using Port;
using Tests.Server;
using UnityEngine;
using UnityEngine.StandIn;
using Wild;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests.InSpace
{
    // Group, inspect, visibility and layers and the space's settings in a space entered from the
    // start. The hand's controller is what XRInputDevice sends on "ws_input_<device>"; a tool is chosen as the
    // portfolio's tool item chooses it (ToolControllerManager.SelectToolHead); the hand touching an object is what its
    // Triggerable sends when the physics engine reports the contact ("ws_te_<cursor>").
    [Collection("StandIn")]
    public class GroupSettingsTests : IDisposable
    {
        readonly Running run;
        readonly Xunit.Abstractions.ITestOutputHelper output;
        public GroupSettingsTests(StandIn si, Xunit.Abstractions.ITestOutputHelper output) { this.output = output; run = new Running(si, output); }
        public void Dispose() { InputState.Reset(); run.Dispose(); }

        const VR.DeviceType Hand = VR.DeviceType.Hand2;
        /// <summary>
        /// the second hand, whose tool is checked after each run.Select
        /// </summary>
        DeviceController hand => run.controller.playerController.hands.hand2;

        // two cubes picked with the group tool (trigger held, the hand passing over them) and grouped with the context
        //     button: the server keeps them in a new group. A locked cube passed over is not picked.
        [Fact]
        public void GroupsTwoCubesAndLeavesALockedOneOut()
        {
            Content a = null, b = null, fixedOne = null;
            var ws = run.StartInASpace(r =>
            {
                a = r.Make(new CubeUpdate(), "A");
                b = r.Make(new CubeUpdate(), "B");
                var locked = new CubeUpdate(); locked.transformLocked.Set(true);
                fixedOne = r.Make(locked, "Fixed");
            });
            Assert.True(Running.Frames(() => ws.FindObject(a.id) is CubitVC && ws.FindObject(b.id) is CubitVC && ws.FindObject(fixedOne.id) is CubitVC), "the cubes have no views");

            run.Select(Tool.Type.GROUP);
            Assert.NotNull(hand.tool.GetComponentInChildren<GroupToolController>());
            // the trigger is down and held before the hand passes over anything, so every cube it
            // touches can be picked
            run.Trigger(InputEvent.Action.Down);
            run.Trigger(InputEvent.Action.HeldDown);
            // each cube is touched and then left, as a hand passing over it would do
            foreach (var id in new[] { a.id, b.id, fixedOne.id }) { run.Touch(ws.FindObject(id)); run.Touch(ws.FindObject(id), false); }
            run.Trigger(InputEvent.Action.Up);
            // the context button groups what was picked
            run.Context();

            // grouped means a's parent is no longer the space and is the same as b's
            Assert.True(Running.Frames(() => run.port.FindContent(a.id).parentid != run.spaceId && run.port.FindContent(a.id).parentid == run.port.FindContent(b.id).parentid), "the cubes were not grouped here");
            var group = run.port.FindContent(a.id).parentid;
            Assert.IsAssignableFrom<Group3d>(run.port.FindContent(group));
            // the locked cube is still a child of the space
            Assert.Equal(run.spaceId, run.port.FindContent(fixedOne.id).parentid);
            // the server's copies must show the same parent, given 10f rather than the default
            Assert.True(Running.Frames(() => run.Served(a.id)?.parentid == group && run.Served(b.id)?.parentid == group, 10f), "the group did not reach the server");
            Assert.Equal(run.spaceId, run.Served(fixedOne.id).parentid);
        }

        // the visibility tool: the other hand's panel lists the space's layers; the masses' visibility button pressed
        //     hides the cubes here and keeps the hidden layer in the space on the server. A press by someone else's
        //     panel (another person's id) changes nothing.
        [Fact]
        public void HidesTheMassesLayerWithTheVisibilityTool()
        {
            Content a = null;
            var ws = run.StartInASpace(r => a = r.Make(new CubeUpdate(), "A"));
            Assert.True(Running.Frames(() => ws.FindObject(a.id) is CubitVC), "the cube has no view");
            var view = (CubitVC)ws.FindObject(a.id);

            run.Select(Tool.Type.VISIBILITY);
            Assert.NotNull(hand.tool.GetComponentInChildren<VisibilityToolController>());
            var panelHand = run.controller.playerController.hands.hand1.tool.GetComponentInChildren<ToolHandController>();
            Assert.NotNull(panelHand);
            // the panel is read from the private field fullVisibilityUISerializer, and renaming
            // that field breaks this line
            var panel = (VisibilityUISerializer)typeof(ToolHandController).GetField("fullVisibilityUISerializer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(panelHand);
            Assert.True(Running.Frames(() => panel != null && panel.groups.Any(g => g.name == "masses")), "the panel does not list the masses");
            // the index of the masses layer in the panel's list, which the button press carries
            var index = panel.groups.FindIndex(g => g.name == "masses");

            // a visibility button press on that layer, from the given person, through this hand's
            // cursor
            VRUIInteractableEvent Press(string person) => new VRUIInteractableEvent { personId = person, uiType = VRUIInteractable.VRUIType.Button, uiPanelType = VRUIInteractable.VRUIPanelype.Visibility, uiEventType = VRUIInteractable.VRUIEventType.ButtonPress, uiButtonType = VRUIInteractable.VRUIButtonType.VISIBILITY, groupIndex = index, cursor = hand.tool.rootCursor };
            // a press carrying another person's id; after five frames the cube must still be shown
            run.port.msg.Send("ws_vruievent", Press("someone-else"));
            Player.Frames(5);
            Assert.True(view.gameObject.activeSelf);

            run.port.msg.Send("ws_vruievent", Press(run.controller.playerController.Id));
            Assert.True(Running.Frames(() => !view.gameObject.activeSelf), "the cube is still shown");
            // the space's ref named _masses_ keeps the hidden state as the string "False" under
            // the key "v"
            Assert.True(Running.Frames(() => run.Served(run.spaceId) is Port.Space sp && sp.space.refs.Any(r => r.name == "_masses_" && r.metadata.Get("v") == "False"), 10f), "the hidden layer did not reach the server");
            // another tool chosen: the visibility tool lets go of its messages (Detach), which the torn-down program's
            // router would otherwise keep calling into in the next test
            run.Select(Tool.Type.GROUP);
        }
            // the inspect tool: pointed past everything (the ray meets the table's collider, which has neither
        //     ColliderData nor a rigidbody) it picks nothing and nothing throws; its ray pointed at a cube (no imported
        //     metadata) picks it and the other hand's panel says it can't be inspected (the one harmless case reachable).
        [Fact]
        public void InspectsACubeWithoutMetadata()
        {
            var ws = run.StartInASpace();
            run.Select(Tool.Type.INSPECT);
            var inspect = hand.tool.GetComponentInChildren<InspectToolController>();
            Assert.NotNull(inspect);
            var panel = (ToolHandSerializer)run.controller.playerController.hands.hand1.tool.GetComponentInChildren<ToolHandController>().serializer;
            var picked = (InspectToolSerializer)inspect.serializer;

            // a full pull (down, held, up), then two frames for the tool to act on it
            void Pull() { run.Trigger(InputEvent.Action.Down); run.Trigger(InputEvent.Action.HeldDown); run.Trigger(InputEvent.Action.Up); Player.Frames(2); }
            Pull();
            Assert.False(run.Logged("Exception: "), "pointing past everything threw");
            // pointing past everything picks nothing
            Assert.True(string.IsNullOrEmpty(picked.selectedId));
            var cube = run.Make(new CubeUpdate(), "Block");
            Assert.True(Running.Frames(() => ws.FindObject(cube.id) is CubitVC), "the cube has no view");
            var view = ws.FindObject(cube.id).transform;
            var ray = inspect.inspectRayOrigin;
            // a point 0.3 along the ray, taken into the frame of the cube view's parent, because
            // the content's position is local to that parent
            var at = view.parent.InverseTransformPoint(ray.position + ray.forward * 0.3f);
            var u = new CubeUpdate(); u.id = cube.id; u.position.Set(new Vec3(at.x, at.y, at.z));
            // bob moves the cube there, and his client is pumped so it sends the move
            run.other.api.UpdateAtomicContent(u, null);
            run.other.Pump(200);
            // the cube must be within 0.01 of that point before the ray is pulled again
            Assert.True(Running.Frames(() => (view.position - (ray.position + ray.forward * 0.3f)).magnitude < 0.01f), "the cube was not moved before the ray");
            Pull();
            Assert.True(Running.Frames(() => panel.accordionData.objectNotSupported), "the panel does not say the cube can't be inspected");
            Assert.Equal(cube.id, picked.selectedId);
            run.Select(Tool.Type.GROUP); // (lets go of its messages, as above)
        }
            // the nav bar's full screen button (its onClick: NavBarScreenVR.ToggleFullscreen) puts the window in full
        //     screen at the monitor's size and the window manager tells the nav bar (its icon); pressed again the window goes
        //     back to its size.
        [Fact]
        public void FullScreenButtonTogglesTheWindow()
        {
            // a known windowed size of 1280 by 720, so the return from full screen can be checked
            Screen.SetResolution(1280, 720, FullScreenMode.Windowed);
            run.StartInASpace();
            var nav = Object.FindObjectOfType<NavBarScreenVR>();
            Assert.NotNull(nav);
            var heard = new System.Collections.Generic.List<bool>(); // what the nav bar's icon follows (OnWindowFullScreenToggled)
            // every full screen change the window manager reports is recorded in order
            run.controller.windowManager.OnToggleFullScreen += heard.Add;
            Assert.False(Screen.fullScreen);

            nav.ToggleFullscreen();
            Player.Frames(2);
            Assert.True(Screen.fullScreen);
            // in full screen the window is as wide as the monitor's current resolution
            Assert.Equal(Screen.currentResolution.width, Screen.width);
            Assert.Equal(new[] { true }, heard);

            nav.ToggleFullscreen();
            Player.Frames(2);
            Assert.False(Screen.fullScreen);
            // toggled back, the window has its earlier width again
            Assert.Equal(1280, Screen.width);
            Assert.Equal(new[] { true, false }, heard);
        }

        // the nav bar's settings button (its onClick: NavBarScreenVR.ToggleProtoUI) opens the general settings
        //    panel; its tooltips checkbox, toggled, reaches the player's settings ("UGS"); pressed again the panel closes.
        // its units item "imperial" chosen reaches the player's units setting, and a measurement shown after it (bob's
        //    cube measured, in a metric space) labels its sides in feet; "left" chosen, the handedness
        // "metric" chosen after it, the next cube measured labels its sides in metres
        [Fact]
        public void NavBarSettingsPanelOpensAndAChoiceReachesTheSettings()
        {
            // bob makes the space metric before it is entered, so feet in the labels come from the
            // player's own units setting and not from the space's
            run.StartInASpace(r => { var metric = new SpaceUpdate(r.spaceId); metric.units.Set(Port.Units.UNITS_METRIC); r.other.api.UpdateAtomicContent(metric, null); });
            var nav = Object.FindObjectOfType<NavBarScreenVR>();
            nav.ToggleProtoUI();
            Player.Frames(2);
            var panel = nav.protoUITransform.GetComponentInChildren<GeneralSettingsUIBinding>();
            Assert.NotNull(panel);
            Assert.True(run.controller.TryGetInterface<IGeneralSettingsView>("UGS", out var settings), "no general settings");
            var tips = settings.showTooltips.Value;
            ((CheckboxVC)typeof(GeneralSettingsUIBinding).GetField("showTooltips", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(panel)).ControllerToggleValue();
            Assert.Equal(!tips, settings.showTooltips.Value);
            // the i-th item of the radio group held in the panel's private field of that name
            RadioItemEventVC Item(string group, int i) => ((RadioGroupVC)typeof(GeneralSettingsUIBinding).GetField(group, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(panel)).GetComponentsInChildren<RadioItemEventVC>()[i];
            // item 1 is imperial, whose setting value is 1
            Item("radioGroupUnits", 1).ControllerSelect();
            Assert.Equal(1u, settings.units.Value);
            var cube = new CubeUpdate(); cube.measuring.Set(true);
            run.Make(cube, "Measured");
            string[] Labels() => Object.FindObjectsOfType<MeasurementBoxVC>().SelectMany(m => m.GetComponentsInChildren<TMPro.TextMeshPro>()).Select(t => t.text).ToArray();
            // one label per side, three in all, each in feet
            Assert.True(Running.Frames(() => Labels().Length == 3 && Labels().All(l => l.EndsWith(" ft"))), "the measurement's labels: " + string.Join(", ", Labels()));
            Item("radioGroupUnits", 0).ControllerSelect(); // metric
            cube = new CubeUpdate(); cube.measuring.Set(true);
            run.Make(cube, "Measured too");
            // there are six labels now, and only three end in metres: the first cube's three are
            // not relabelled
            Assert.True(Running.Frames(() => Labels().Length == 6 && Labels().Count(l => l.EndsWith(" m")) == 3), "the measurements' labels: " + string.Join(", ", Labels()));
            // item 1 of the handedness group is left
            Item("handednessGroup", 1).ControllerSelect();
            Assert.Equal(GeneralSettings.Handedness.Left, run.controller.playerController.CurrentHandedness);

            nav.ToggleProtoUI();
            // the second toggle closes the panel at once, with no frame passed
            Assert.False(panel.gameObject.activeSelf);
        }

        // the avatar editor the nav bar opens (NavBarScreenVR.ToggleAvatarEditor, the editor's own host with the
        //    player's "AVUI"): its "legacy avatar" checkbox is the setting Config.Avatar.CustomAvatar (inverted), and a toggle
        //    in the panel reaches it.
        // in a team with the avatars feature (f.avatars on the team) the space is entered, one's avatar the custom one; a
        //    body and a skin colour chosen on the editor's first page reach the avatar description sent (bob's device hears it)
        //    and stored (ann's user, as bob reads the team's members)
        [Fact]
        public void AvatarEditorChoicesReachTheAvatarAndItsConfig()
        {
            // a team with f.avatars among its features, holding run.me and bob
            run.team = run.si.NewTeam("Avatar Crew", new JsonObject { ["wfeatures"] = new JsonArray("f.avatars") }, run.me.id, run.bob.id);
            var ws = run.StartInASpace();
            var bob = run.other.api;
            // bob enters as well, so he hears the person data this player sends
            bob.EnterSpace(run.spaceId);
            Assert.True(run.Both(() => bob.spaceid == run.spaceId && ws.playerVC?.GetComponentInChildren<CustomAvatarVC>(true) != null), "no custom avatar");
            var config = Assert.IsType<ConfigBool>(Config.GetVariable("Config.Avatar.CustomAvatar"));
            // the setting's value before the toggle, put back at the end
            var custom = config.Value;
            var nav = Object.FindObjectOfType<NavBarScreenVR>();
            nav.ToggleAvatarEditor();
            Player.Frames(2);
            var editor = nav.uivcTransform.GetComponentInChildren<Wild.Avatars.AvatarCustomizationUIBinding>();
            Assert.NotNull(editor);
            object Field(object o, string name) => o.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(o);
            var body = Field(editor, "bodyPage");
            SimpleRadioButtonWidgetVC Choice(string group, int i) => ((RadioGroupVC)Field(body, group)).GetComponentsInChildren<SimpleRadioButtonWidgetVC>()[i];
            // the choice made below is body "2" and skin colour 2; a null code is read as an empty
            // one
            bool Chosen(string code) => AvatarDescription.FromCode(code ?? "") is var d && d.body == "2" && d.skinColor == 2;
            // bob's copy of this device's person data "A" holds the avatar code being tested
            bool Heard(Func<string, bool> holds) => run.Both(() => bob.GetPerson(run.port.deviceid)?.GetData("A") is CustomAvatarDescSerializer a && holds(a.desc));
            // bob knows ann's avatar first; then one choice after the other is heard, as a person makes them (each choice is
            // stored as it is made, and two made in the same frame go to the server side by side, to be stored in either order)
            Assert.True(Heard(code => code != null), "bob does not know ann's avatar");
            Choice("partTileGroup", 1).ControllerSelect(); // the second body
            Assert.True(Heard(code => AvatarDescription.FromCode(code ?? "").body == "2"), "bob did not hear the body");
            Choice("swatchGroup", 2).ControllerSelect(); // its third skin colour
            Assert.True(Heard(Chosen), "bob did not hear the choice");
            // Only one team members request runs at a time. asking is set when one is sent and
            // cleared in its reply, so each try either waits or asks again until the stored code
            // is the chosen one.
            string stored = null; var asking = false;
            Assert.True(run.Both(() =>
            {
                if (!asking) { asking = true; bob.GetTeamMembers(run.team.id, r => { stored = r.users?.Find(u => u.userId == run.me.id)?.avatarDescription; asking = false; }); }
                return Chosen(stored);
            }), "the choice was not stored: " + stored);
            var legacy = (CheckboxVC)Field(editor, "legacyAvatarCheckbox");
            legacy.ControllerToggleValue();
            // the checkbox is the setting inverted, so toggling it flips the setting
            Assert.Equal(!custom, config.Value);
            // the setting is put back so later tests start from the value it had
            config.Value = custom;
        }
            // the table's menu shows the space's name, and follows a rename made by another person (bob's device); a
        //     change of the space's units (no name in it) leaves the title as it is.
        [Fact]
        public void TableMenuShowsTheSpacesNameAndFollowsARename()
        {
            run.StartInASpace();
            // only the table menu the space made has a space set
            var menu = Object.FindObjectsOfType<TableMenuVC>().Single(m => m.space != null); // the one the space made on its table
            Assert.Equal(run.spaceId, menu.space.id);
            // the title is the space's name in capitals
            Assert.Equal("SITE VISIT", menu.spaceTitle.text);

            var space = (Port.Space)run.port.FindContent(run.spaceId);
            // the other of the two units, so the update is a change whatever units the space
            // started with
            var units = space.units == Port.Units.UNITS_METRIC ? Port.Units.Imperial : Port.Units.UNITS_METRIC;
            var other = new SpaceUpdate(run.spaceId); other.units.Set(units);
            run.other.api.UpdateAtomicContent(other, null);
            run.other.Pump(200);
            Assert.True(Running.Frames(() => space.units == units), "the change did not arrive");
            // a change of units leaves the title as it was
            Assert.Equal("SITE VISIT", menu.spaceTitle.text);

            var rename = new SpaceUpdate(run.spaceId); rename.name.Set("Roof Survey");
            run.other.api.UpdateAtomicContent(rename, null);
            run.other.Pump(200);
            // "Roof Survey" shows as ROOF SURVEY
            Assert.True(Running.Frames(() => menu.spaceTitle.text == "ROOF SURVEY"), "the table's menu does not show the new name");
        }
            // notifications: another person coming in shows "… is here" on the player's HUD, going away "… left"; each
        //     goes after its few seconds.
        [Fact]
        public void HudNotifiesOfAPersonComingAndGoing()
        {
            run.StartInASpace();
            // each notification's text, read from its private textMesh field
            string[] Shown() => Object.FindObjectsOfType<HudNotification>().Select(n => ((TMPro.TMP_Text)typeof(HudNotification).GetField("textMesh", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(n)).text).ToArray();
            var bob = run.other.api;
            bob.EnterSpace(run.spaceId);
            Assert.True(run.Both(() => bob.spaceid == run.spaceId && bob.space != null), "bob did not enter");
            // bob announces himself and gives his name before the notice is looked for
            bob.AnnouncePerson();
            bob.UpdatePersonData("N", new StringSerializer { value = "Bob B" });
            // either wording of an arrival is accepted
            Assert.True(run.Both(() => Shown().Any(t => t.EndsWith(" is here") || t.EndsWith(" entered"))), "no notice of bob coming in: " + string.Join(", ", Shown()));
            // the notice must be gone within 10f
            Assert.True(run.Both(() => Shown().Length == 0, 10f), "the notice stays");

            bob.LeaveSpace();
            Assert.True(run.Both(() => Shown().Any(t => t.EndsWith(" left"))), "no notice of bob leaving");
        }
    }
}
