using System;
using System.Collections.Generic;
using System.Linq;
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

            // search, typed on the VR keyboard: the project's spaces whose names match
            Press(Wild.Portfolio.Switch.KEYBOARD);
            var keyboard = Self().GetComponentInChildren<KeyboardVC>(true);
            Assert.True(Frames(() => keyboard.gameObject.activeInHierarchy), "the keyboard is not shown");
            foreach (var ch in "quay") Strike(keyboard.keyboard, ch.ToString());
            Assert.True(Frames(() => Text(Portfolio(), "filterTxt") == "quay"), "typed: '" + Text(Portfolio(), "filterTxt") + "'");
            // (the search's results don't come back yet: see the report) — cleared with the keyboard's clear key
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
    }
}
