using System;
using System.Linq;
using System.Reflection;
using Port;
using Tests.Server;
using UnityEngine;
using UnityEngine.StandIn;
using Wild;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests.InSpace
{
    // Portals to a second space and the VR sign-in panel, from the program's start (example/).
    [Collection("StandIn")]
    public class PortalSigninTests : IDisposable
    {
        readonly Running run;
        public PortalSigninTests(StandIn si, Xunit.Abstractions.ITestOutputHelper output) { run = new Running(si, output); }
        public void Dispose() { run.Dispose(); }

        static bool Frames(Func<bool> until, float seconds = 20f) => Running.Frames(until, seconds);

        /// <summary>
        /// This is null until the portal is made and active, so callers wait on it with Frames;
        /// only the own person's portals count.
        /// </summary>
        PortalVC Portal(string spaceId) => Object.FindObjectsOfType<PortalVC>().FirstOrDefault(p => p.person != null && p.person.isSelf && p.space != null && p.space.id == spaceId && p.gameObject.activeSelf);

        [Fact]
        public void PortalToASecondSpaceIsShownAndJumpingThroughItSwitchesSpace()
        {
            string red = null;
            // Red is a second space in the team's folder; blue is the space the run entered.
            run.StartInASpace(r => red = r.Make(new SpaceUpdate(), "Red Room", r.team.folder).id);
            var player = run.controller.playerController;
            var blue = run.spaceId;

            // the portfolio's SPACE item let go in the space (PortfolioItemGrabbable.SpawnItem): the player's portal opens to it
            var at = player.head.transform.position + player.head.transform.forward;
            // The portal opens one unit ahead of the head, along the way it faces.
            player.portal.Show(blue, red, at);
            Assert.True(player.portal.isOpen);
            Assert.True(Frames(() => Portal(blue) != null), "no entrance portal in the space");
            Assert.True(Frames(() => Portal(red) != null), "the exit side was not made in the second space");
            // Opening the portal does not leave the first space.
            Assert.Equal(blue, run.port.spaceid);
            // the two sides joined (PortalVC.SetPartner): each one's view looks through to the other
            Assert.True(Frames(() => Portal(blue).GetComponentInChildren<PortalView>(true).enabled && Portal(red).GetComponentInChildren<PortalView>(true).enabled), "the portal's sides were not joined");

            // the head through it: the head's trigger meets the entrance's doorway (its jumpable asks to switch space)
            run.Touch(Portal(blue).GetComponentInChildren<SpaceJumpable>(), hand: VR.DeviceType.Head);
            Assert.True(Frames(() => run.port.spaceid == red && run.controller.spacesController.foregroundSpace?.id == red), "jumping did not switch space");
            Assert.False(run.Logged("is missing a"), "the portal's view is missing a part");
            Assert.False(run.Logged("Exception: "), "the switch threw"); // (the first space's parts let go of their abilities)
        }

        // Before sign-in the port's device id is NoLogin's "-"; the SpacesController (made at the start) enters a local
        // space on a deep link's "enter" without sign-in (ReadyToEnter), and its people view adds the player's own
        // person: PersonVC builds the VR sign-in panel for it, typed on by the VR keyboard (KeyboardVC's "ke_key_<person>").
        [Fact]
        public void DeepLinkToALocalSpaceBeforeSignInShowsTheVRSignInPanelWhichSignsIn()
        {
            // The program is started here without StartInASpace, so nobody is signed in when the
            // deep link comes.
            Example.Host.Start();
            Player.Frames(5);
            var controller = WildspaceController.Instance;
            Assert.False(controller.port.loginState.IsLoggedIn);
            Assert.Equal("-", controller.port.deviceid);
            WildspaceController.navManager.SendNav("open/?action=enter&wid=home/");
            // The nav in finally closes the deep link even when an assert fails.
            try
            {
                Assert.True(Frames(() => controller.spacesController.foregroundSpace?.id == "home"), "the local space was not entered");
                var self = Object.FindObjectsOfType<PersonVC>().FirstOrDefault(p => p.isSelf);
                Assert.True(self != null, "no own person in the local space");
                Assert.False(self.isLoggedIn);
                var login = self.GetComponentInChildren<LoginVC>(true);
                Assert.True(login != null, "no sign-in panel");
                Assert.True(Frames(() => login.gameObject.activeInHierarchy), "the sign-in panel is not shown");
                run.port = controller.port;
                Assert.True(login.PinLogin); // Init opens it on PIN sign-in
                controller.port.msg.Send("ws_slt"); // LoginTypeSwitchable: typed sign-in
                Assert.True(Frames(() => !login.PinLogin), "the login type did not switch");

                // GetField returns null if the field is renamed, and GetValue then throws before
                // any typing.
                var error = (GameObject)typeof(LoginVC).GetField("errorMessageObject", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(login);
                // Each character is sent as its own key, then "_e" for enter.
                void Type(string keys) { foreach (var k in keys) Key(k.ToString()); Key("_e"); }
                // One frame per key, so the panel takes each key before the next.
                void Key(string k) { controller.port.msg.Send("ke_key_" + self.id, new Keyboard.KeyPress(k)); Player.Frames(1); }
                // name, then (enter moves on to the password) a wrong password: refused, the panel says so
                Type(run.me.name);
                Type("wrong");
                Assert.True(Frames(() => error.activeSelf), "a wrong password showed no error");
                Assert.False(controller.port.loginState.IsLoggedIn);
                // The wrong password is cleared with the clear key before the right one is typed.
                Key("_c");
                Type(run.me.password);
                Assert.True(Frames(() => controller.port.loginState.IsLoggedIn), "the panel did not sign in: " + controller.port.loginState.ErrorMessage);
                // Signed in as ann, not bob.
                Assert.Equal(run.me.id, controller.port.userid);
            }
            finally { WildspaceController.navManager.SendNav("open?done=1"); }
        }
    }
}
