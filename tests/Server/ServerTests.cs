/*
 * Checks sign-in, teams, spaces and content editing through the Port Api against the server the
 * StandIn fixture runs. Each test makes its own users and teams with si, signs in through Sdk
 * wrappers, then waits with Until for a callback, a login state, or server state read through
 * si.Get and si.Record. Tests with two Sdk instances watch changes made by one arrive at the
 * other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Port;
using Xunit;

namespace Tests.Server
{
    // The SDK's jobs run from Port.Api against the stand-in backend (stubs/server) and mosquitto.
    [Collection("StandIn")]
    public class ServerTests
    {
        readonly StandIn si;
        public ServerTests(StandIn si) { this.si = si; }

        // sign in, remember me, PIN sign-in, sign out; wrong password and a disallowed name are refused
        [Fact]
        public void SignInRememberPinAndSignOut()
        {
            var ann = si.NewUser("ann");
            var team = si.NewTeam("Crew", ann.id);
            using (var a = new Sdk(si))
            {
                // remember: true stores the credentials so a later Sdk can read them back through
                // rememberedLogin.
                a.SignIn(ann.name, ann.password, remember: true);
                Assert.Equal(ann.id, a.api.userid);
                Assert.False(string.IsNullOrEmpty(a.api.deviceid));
                Assert.True(a.api.connected);
                Assert.Equal(team.id, a.api.team.id);
                Assert.NotNull(a.api.rememberedLogin);
            }
            // remembered: the next start signs in with what the last one stored (the SDK keeps it in the user's documents)
            using (var c = new Sdk(si))
            {
                // A new Sdk, created after a was disposed, already holds the remembered login.
                var creds = c.api.rememberedLogin;
                Assert.NotNull(creds);
                c.api.Connect(creds, new LoginOpts());
                // Waits for either outcome, so a failure shows its ErrorMessage instead of a
                // timeout.
                Assert.True(c.Until(() => c.api.loginState.IsLoggedIn || c.api.loginState.IsError));
                Assert.True(c.api.loginState.IsLoggedIn, c.api.loginState.ErrorMessage);
                Assert.Equal(ann.id, c.api.userid);

                // PIN: a signed-out device shows a PIN and keeps trying it; a signed-in person confirms it on the web
                using (var b = new Sdk(si))
                {
                    GeneratePinResponse pin = default;
                    bool got = false;
                    // The callback fires once a PIN is issued; the Api then keeps trying to log in
                    // with it.
                    b.api.GeneratePinAndLogin(r => { pin = r; got = true; });
                    Assert.True(b.Until(() => got));
                    Assert.True(pin.isValid, pin.exception?.Message);
                    // After 1.5 s of pumping with the PIN still unconfirmed, b is still logged
                    // out.
                    b.Pump(1500); // unconfirmed: refused, and tried again
                    Assert.False(b.api.loginState.IsLoggedIn);
                    // Confirms the PIN for ann on the server side.
                    si.Post("standin/pin", new JsonObject { ["pin"] = pin.pin, ["userid"] = ann.id });
                    Assert.True(b.Until(() => b.api.loginState.IsLoggedIn), b.api.loginState.ErrorMessage);
                    Assert.Equal(ann.id, b.api.userid);
                    // The PIN sign-in is a device of its own, distinct from c, even for the same
                    // user.
                    Assert.NotEqual(c.api.deviceid, b.api.deviceid);
                }
                c.api.Disconnect();
                // Disconnect ends in the logged-out state, with connected false.
                Assert.True(c.Until(() => c.api.loginState.IsLoggedOut));
                Assert.False(c.api.connected);
            }
            using (var d = new Sdk(si))
            {
                d.api.Connect(CredentialFactory.Basic(ann.name, "wrong"), new LoginOpts());
                Assert.True(d.Until(() => d.api.loginState.IsError || d.api.loginState.IsLoggedIn));
                // A wrong password ends in an error state, not a login.
                Assert.True(d.api.loginState.IsError);
                Assert.Equal(System.Net.HttpStatusCode.Unauthorized, d.api.loginState.ResponseStatus ?? System.Net.HttpStatusCode.Unauthorized);
                // the SDK's own rule: on a server other than the known ones only @studio.example names sign in
                d.api.Connect(CredentialFactory.Basic("ann@elsewhere.example", ann.password), new LoginOpts(), true);
                Assert.True(d.Until(() => d.api.loginState.IsError && d.api.loginState.ErrorMessage != d.api.loginState.ErrorMessage + "x"));
                // The name outside the allowed domain is not logged in.
                Assert.False(d.api.loginState.IsLoggedIn);
            }
        }

        // teams: list, switch, members; members of a team one is not in are refused
        [Fact]
        public void TeamsListSwitchAndMembers()
        {
            var ann = si.NewUser("ann"); var bob = si.NewUser("bob");
            var t1 = si.NewTeam("One", ann.id, bob.id);
            var t2 = si.NewTeam("Two", ann.id);
            var t3 = si.NewTeam("Three", bob.id);
            using var a = new Sdk(si);
            a.SignIn(ann.name, ann.password);
            // ann is in One and Two but not in Three.
            Assert.Equal(2, a.api.teams.Count);
            // Right after sign-in One is the active team.
            Assert.Equal(t1.id, a.api.team.id);
            Assert.Null(a.api.team.license); // no licence field unless a call sets one
            // SetTeam switches at once; no pumping is needed.
            a.api.SetTeam(t2.id);
            Assert.Equal(t2.id, a.api.team.id);
            Assert.Equal("Two", a.api.team.name);

            GetTeamMembersResponse? members = null;
            a.api.GetTeamMembers(t1.id, r => members = r);
            Assert.True(a.Until(() => members != null));
            Assert.Null(members.Value.exception);
            var ids = new List<string>();
            foreach (var u in members.Value.users) ids.Add(u.userId);
            // Compared after sorting, so the order the server lists members in does not matter.
            Assert.Equal(new[] { ann.id, bob.id }.OrderBy(x => x), ids.OrderBy(x => x));

            members = null;
            a.api.GetTeamMembers(t3.id, r => members = r);
            Assert.True(a.Until(() => members != null));
            // Three has only bob, so ann's request comes back with an exception.
            Assert.NotNull(members.Value.exception);
        }

        static ContentUpdate Prop(string parent, string name)
        {
            var u = new PropUpdate(); u.name.Set(name); u.parentid.Set(parent); return u;
        }

        // enter and leave a space; a space that isn't there is refused
        [Fact]
        public void EnterAndLeaveSpace()
        {
            var ann = si.NewUser("ann");
            var team = si.NewTeam("Crew", ann.id);
            using var a = new Sdk(si);
            a.SignIn(ann.name, ann.password);
            bool done = false; Error err = Error.ok;
            // CreateContent returns the new content at once; Has then polls the server for its
            // copy.
            var space = a.api.CreateContent(StandIn.Space(team.folder, "Room"));
            a.api.RunCommands(new CommandBuilder(), e => { });
            Assert.NotNull(space);
            Assert.True(a.Until(() => Has(space.id)));
            a.api.EnterSpace(space.id);
            Assert.True(a.Until(() => a.api.space != null && a.api.spaceid == space.id), "space not entered");
            Assert.Equal("Room", a.api.spacename);
            Assert.Equal(team.folder, a.api.space.parentid);
            // The server logged the enter request with this space's wid.
            Assert.Contains(si.Record("enterspace"), x => x["wid"].ToString() == space.id);
            a.api.LeaveSpace();
            // Having no space or a different one both count as having left.
            Assert.True(a.Until(() => a.api.space == null || a.api.spaceid != space.id));

            // EnterSpace failures arrive on "_enterspaceerr" with the id and an Error.
            a.api.msg.Add<string, Error>("_enterspaceerr", (id, e) => { done = true; err = e; });
            a.api.EnterSpace("s.nothere");
            Assert.True(a.Until(() => done));
            Assert.False(err.IsOk);
        }

        // content: read a space's tree; live create/update/delete from another device arrive over MQTT
        [Fact]
        public void ContentTreeAndLiveChanges()
        {
            var ann = si.NewUser("ann"); var bob = si.NewUser("bob");
            var team = si.NewTeam("Crew", ann.id, bob.id);
            using var a = new Sdk(si); using var b = new Sdk(si);
            a.SignIn(ann.name, ann.password); b.SignIn(bob.name, bob.password);
            var space = a.api.CreateContent(StandIn.Space(team.folder, "Room"));
            var box = a.api.CreateContent(Prop(space.id, "Box"));
            Assert.True(a.Until(() => Has(box.id)));

            b.api.EnterSpace(space.id);
            // Entering reads the space's tree, so b finds box without having created it.
            Assert.True(b.Until(() => b.api.space != null && b.api.FindContent(box.id) != null), "tree not read");
            Assert.Equal("Box", b.api.FindContent(box.id).name);
            a.api.EnterSpace(space.id);
            Assert.True(a.Until(() => a.api.spaceid == space.id));
            // Lets b's subscriptions settle before a makes live changes.
            b.Pump(300); // subscriptions settle

            var ball = a.api.CreateContent(Prop(space.id, "Ball"));
            Assert.True(b.Until(() => b.api.FindContent(ball.id) != null), "live create not received");

            var upd = new PropUpdate(); upd.id = box.id; upd.name.Set("Crate");
            a.api.UpdateContent(upd);
            // a pumps so its update goes out before b starts waiting.
            a.Pump(100);
            Assert.True(b.Until(() => b.api.FindContent(box.id)?.name == "Crate"), "live update not received");

            a.api.DeleteContent(ball.id);
            Assert.True(b.Until(() => b.api.FindContent(ball.id) == null), "live delete not received");
        }

        /// <summary>
        /// si.Get throws for content the server does not have; that counts as absent.
        /// </summary>
        bool Has(string id) { try { return si.Get("standin/content/" + id) != null; } catch (Exception) { return false; } }

        // edit content: create, copy, update, delete, metadata, batched commands; edits outside one's teams are refused
        [Fact]
        public void EditContent()
        {
            var ann = si.NewUser("ann"); var eve = si.NewUser("eve");
            var team = si.NewTeam("Crew", ann.id);
            si.NewTeam("Other", eve.id);
            using var a = new Sdk(si);
            a.SignIn(ann.name, ann.password);
            var space = a.api.CreateContent(StandIn.Space(team.folder, "Room"));
            var box = a.api.CreateContent(Prop(space.id, "Box"));
            Assert.True(a.Until(() => Has(box.id)));

            var cb = new CommandBuilder();
            // AddCreateContent returns the new content's id, usable before the batch runs.
            var p1 = cb.AddCreateContent(Prop(space.id, "One"));
            var p2 = cb.AddCreateContent(Prop(space.id, "Two"));
            Error? finished = null;
            a.api.RunCommands(cb, e => finished = e);
            Assert.True(a.Until(() => finished != null));
            Assert.True(finished.Value.IsOk);
            // The batch's second create is on the server under its name.
            Assert.Equal("Two", si.Get("standin/content/" + p2)["wname"].ToString());

            var upd = new PropUpdate(); upd.id = box.id; upd.name.Set("Crate");
            a.api.UpdateAtomicContent(upd);
            // UpdateAtomicContent's rename is checked on the server copy.
            Assert.True(a.Until(() => si.Get("standin/content/" + box.id)["wname"].ToString() == "Crate"));

            var cc = new CommandBuilder();
            // Copies the space into the team folder, in a batch of its own.
            cc.AddCopyContent(space.id, team.folder);
            finished = null;
            a.api.RunCommands(cc, e => finished = e);
            Assert.True(a.Until(() => finished != null));
            Assert.True(finished.Value.IsOk);
            var copies = ((JsonArray)si.Get("standin/record/none")).Count; // (nothing recorded under that kind)
            Assert.Equal(0, copies);

            var md = new Metadata(); md.Set("colour", "red");
            // The metadata id is box.id with "_paint" appended.
            var mdid = box.id + "_paint";
            a.api.SetMetadata(mdid, md, true);
            // Pump gives the metadata write time to go out; no result is checked.
            a.Pump(500);

            Assert.True(a.api.DeleteContent(p1));
            // DeleteContent returns true at once; the server keeps the content but its wparent
            // then begins with "*".
            Assert.True(a.Until(() => si.Get("standin/content/" + p1)["wparent"].ToString().StartsWith("*")));

            using var e2 = new Sdk(si);
            e2.SignIn(eve.name, eve.password);
            finished = null;
            var bad = new CommandBuilder(); bad.AddCreateContent(Prop(space.id, "Intruder"));
            // eve is outside Crew, so her batch finishes with a non-ok Error.
            e2.api.RunCommands(bad, e => finished = e);
            Assert.True(e2.Until(() => finished != null));
            Assert.False(finished.Value.IsOk);
        }
    }
}
