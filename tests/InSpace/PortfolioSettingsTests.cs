using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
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
    // The portfolio (library) in a space, the space's settings, the VR keyboard, notifications and the full screen
    // toggle, portals to a second space and the VR sign-in panel, from the program's start (example/).
    [Collection("StandIn")]
    public class PortfolioSettingsTests : IDisposable
    {
        readonly Running run;
        public PortfolioSettingsTests(StandIn si, Xunit.Abstractions.ITestOutputHelper output) { run = new Running(si, output); }
        public void Dispose() { run.Dispose(); }

        static bool Frames(Func<bool> until, float seconds = 20f) => Running.Frames(until, seconds);

        // what the player shows of itself in the space it is in
        PersonVC Self() => Object.FindObjectsOfType<PersonVC>().FirstOrDefault(p => p.isSelf && p.space != null && p.space.id == run.port.spaceid);
        PortfolioVC Portfolio() => Self()?.GetComponentInChildren<PortfolioVC>(true);
        static string[] Tiles(PortfolioModeVC mode) => mode.GetComponentsInChildren<PortfolioItemVC>().Select(i => i.id).ToArray();
        static string Text(Component c, string name) => c.GetComponentsInChildren<TMPro.TextMeshPro>(true).First(t => t.name == name).text;

        // a portfolio switch pressed (PortfolioModeSwitchable's call to action)
        void Press(Wild.Portfolio.Switch sw)
            => run.port.msg.Send(Wild.Portfolio.GetEventKey(run.controller.playerController.Id, Wild.Portfolio.Events.SWITCH), sw, true, 0f);

        // a key struck on the VR keyboard: its mallets hit keys through physics, which isn't simulated, so the
        // keyboard's key-press event is raised as the struck key raises it
        static void Strike(Normal.UI.Keyboard keyboard, string key)
            => ((Delegate)typeof(Normal.UI.Keyboard).GetField("keyPressed", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(keyboard))?.DynamicInvoke(keyboard, key);

        [Fact]
        public void PortfolioListsRecentsProjectsCollectionsTeamsAndSearches()
        {
            string project = null, piers = null, quay = null;
            run.StartInASpace(r =>
            {
                project = r.Make(new ProjectFolderUpdate(), "Harbour Works", r.team.folder).id;
                piers = r.Make(new FolderUpdate(), "Piers", project).id;
                quay = r.Make(new SpaceUpdate(), "Quay Wall", project).id;
                r.Make(new SpaceUpdate(), "Breakwater", project);
                r.Make(new CubeUpdate(), "Quay Bollard"); // in the space entered
            });
            var player = run.controller.playerController;
            run.port.msg.Send("ws_portfolio"); // the library button
            Assert.True(Frames(() => player.portfolio.state == Wild.Portfolio.State.OPEN), "the portfolio did not open");
            Assert.True(Frames(() => Portfolio() != null && Portfolio().gameObject.activeInHierarchy), "the portfolio is not shown");
            var library = Portfolio().GetComponentsInChildren<PortfolioLibraryVC>(true).Single();
            Assert.True(Frames(() => library.gameObject.activeInHierarchy && Tiles(library).Contains(run.spaceId)), "the space entered is not among the recents");
            Assert.Equal(new Wild.Location.LocalizedString("RecentActivity").Value, Text(Portfolio(), "pathTxt")); // the label in the player's language

            Press(Wild.Portfolio.Switch.PROJECTS); // the team's projects
            Assert.True(Frames(() => Tiles(library).SequenceEqual(new[] { project })), "projects: " + string.Join(",", Tiles(library)));
            Assert.StartsWith("Site Crew", Text(Portfolio(), "pathTxt"));

            // into the project (a tile's jump): its spaces and collections
            run.port.msg.Send(Wild.Portfolio.GetEventKey(player.Id, Wild.Portfolio.Mode.LIBRARY, Wild.Portfolio.Events.SELECT_COLLECTION), project);
            Assert.True(Frames(() => Tiles(library).Contains(quay) && Tiles(library).Contains(piers)), "the project's content: " + string.Join(",", Tiles(library)));
            Assert.Equal("Site Crew | Harbour Works", Text(Portfolio(), "pathTxt"));
            Press(Wild.Portfolio.Switch.COLLECTION); // collections only
            Assert.True(Frames(() => Tiles(library).SequenceEqual(new[] { piers })), "collections: " + string.Join(",", Tiles(library)));
            Press(Wild.Portfolio.Switch.ALL);
            Press(Wild.Portfolio.Switch.MATERIALS); // the portfolio has no materials list: the library stays
            Assert.True(library.gameObject.activeInHierarchy);

            // search, typed on the VR keyboard a moment after the project opened (the SDK indexes what it loads once a
            // second): the team's space whose name matches, not the cube of that name inside a space (never indexed)
            Press(Wild.Portfolio.Switch.KEYBOARD);
            var keyboard = Self().GetComponentInChildren<KeyboardVC>(true);
            Assert.True(Frames(() => keyboard.gameObject.activeInHierarchy), "the keyboard is not shown");
            Frames(() => false, 1.5f);
            foreach (var ch in "quay") Strike(keyboard.keyboard, ch.ToString());
            Assert.True(Frames(() => Text(Portfolio(), "filterTxt") == "quay" && Tiles(library).SequenceEqual(new[] { quay })), "found for '" + Text(Portfolio(), "filterTxt") + "': " + string.Join(",", Tiles(library)));
            // cleared with the keyboard's clear key
            Strike(keyboard.keyboard, "_c");
            Assert.True(Frames(() => Text(Portfolio(), "filterTxt") == "" && Tiles(library).Contains(quay)), "cleared: " + string.Join(",", Tiles(library)));

            // the team list
            Press(Wild.Portfolio.Switch.TEAM);
            var teams = Portfolio().GetComponentInChildren<PortfolioTeamListVC>(true);
            Assert.True(Frames(() => teams.gameObject.activeInHierarchy), "the team list is not shown");

            // closed again with the library button
            run.port.msg.Send("ws_portfolio");
            Assert.True(Frames(() => !Portfolio().gameObject.activeInHierarchy), "the portfolio did not close");
        }

        // a team whose trial has run out (its status on the server: trialing, the expiry passed), chosen on the web
        //     page: the portfolio shows the inactive-subscription gate and hides its switches but the team's; a team still
        //     in its trial is let in
        [Fact]
        public void AnExpiredTrialTeamIsGated()
        {
            string Trial(string name, DateTime until) => run.si.Post("standin/teams", new JsonObject { ["name"] = name, ["members"] = new JsonArray(run.me.id),
                ["fields"] = new JsonObject { ["wstatus"] = new JsonObject { ["wmonthly"] = new JsonObject { ["wstatus"] = "trialing", ["wtrialexpiry"] = until.ToString("o") } } } })["wid"].ToString();
            string live = null, lapsed = null;
            run.StartInASpace(r => { live = Trial("Trial Crew", DateTime.UtcNow.AddDays(7)); lapsed = Trial("Lapsed Crew", DateTime.UtcNow.AddDays(-1)); });
            run.port.msg.Send("ws_portfolio");
            Assert.True(Frames(() => Portfolio() != null && Portfolio().gameObject.activeInHierarchy), "the portfolio is not shown");
            var gate = (GameObject)typeof(PortfolioVC).GetField("licenseGate", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Portfolio());
            bool Switches() => Portfolio().GetComponentsInChildren<PortfolioModeSwitchVC>().Any(s => s.state != Wild.Portfolio.Switch.TEAM);
            void Choose(string id) { run.Send("change_team", "{\"id\":\"" + id + "\"}"); Assert.True(Frames(() => run.port.team?.id == id), "the team was not chosen"); Player.Frames(3); }

            Choose(live);
            Assert.False(gate.activeSelf);
            Assert.True(Switches());
            Choose(lapsed);
            Assert.True(Frames(() => gate.activeSelf && !Switches()), "no gate before the lapsed team");
            Assert.Equal("Your subscription is not currently active.", Text(Portfolio(), "licensePrimaryText"));
        }

        // the table menu's size knob, taken by the hand (the grab tool's trigger on it) and let go: the size is written
        //     to the space as a whole ratio (1:33 for bob's 0.03), while held only as a preview that the table ignores (the
        //     workshop's scale -1); the sun, taken and moved by the hand, moves in the space on the server. A space with no
        //     sun position shows its sun at the default place.
        [Fact]
        public void TableSizeKnobAndSunAreSetByHand()
        {
            var ws = run.StartInASpace(r => { var u = new SpaceUpdate(r.spaceId); u.workshopTransform = new Port.Transform { rotation = new Vec4(0, 0, 0, 1), scale = new Vec3(0.03f, 0.03f, 0.03f) }; r.other.api.UpdateAtomicContent(u, null); });
            var knob = Object.FindObjectsOfType<TableMenuVC>().Single(m => m.space != null).GetComponentInChildren<TableSizeSettingVC>();
            Assert.True(Frames(() => knob.text.text == "1:33"), "the knob shows '" + knob.text.text + "'");
            Assert.Equal(Wild.Space.defaultSunPos, ws.sun.transform.localPosition);
            var hand = run.controller.playerController.hands.hand1; // the grab tool's hand
            void Touch(Collider c, bool enter) => run.Touch(c, enter, hand.deviceType);
            void Trigger(InputEvent.Action a) => run.Trigger(a, hand: hand.deviceType);
            Port.Space Served() => (Port.Space)run.Served(run.spaceId);

            var collider = knob.GetComponent<Collider>();
            hand.transform.position = collider.bounds.center;
            Touch(collider, true);
            Trigger(InputEvent.Action.Down);
            Assert.True(Frames(() => Served().workshopTransform.scale.X < 0, 10f), "no preview of the size");
            Assert.Equal(0.03f, ws.viewT.localScale.x, 4);
            Trigger(InputEvent.Action.Up);
            Touch(collider, false);
            Assert.True(Frames(() => Math.Abs(Served().workshopTransform.scale.X - 1f / 33) < 1e-5f, 10f), "the size was not written: " + Served().workshopTransform.scale);
            Assert.True(Frames(() => Math.Abs(ws.viewT.localScale.x - 1f / 33) < 1e-5f), "the table was not sized");

            var sun = ws.sun.GetComponent<Collider>();
            hand.transform.position = sun.bounds.center;
            Touch(sun, true);
            Trigger(InputEvent.Action.Down);
            for (var i = 0; i < 5; i++) { hand.transform.position += new Vector3(0.01f, 0, 0); Trigger(InputEvent.Action.HeldDown); }
            Trigger(InputEvent.Action.Up);
            var moved = ws.sun.transform.localPosition;
            Assert.NotEqual(Wild.Space.defaultSunPos, moved);
            Assert.True(Frames(() => (Served().sunTransform.position.PortVec() - moved).magnitude < 1e-3f, 10f), "the sun's place did not reach the server");
        }
    }
}
