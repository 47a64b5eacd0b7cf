/*
 * Runs the data jobs of the Port Api against the server the StandIn fixture hosts. Each test makes
 * its own users and teams through si, signs in with an Sdk wrapper, starts a call with a callback,
 * then polls with Until or waits with Pump until the callback fires or the server shows the
 * change. Server state is checked through si.Get on content paths and si.Record on the server's
 * request log. The xUnit "StandIn" collection hands the same si to every test class in it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Port;
using Xunit;

namespace Tests.Server
{
    // Documents, files, search and recents, locks: run from Port.Api against the stand-in backend.
    [Collection("StandIn")]
    public class DataTests
    {
        /// <summary>
        /// The shared fixture, injected by the collection.
        /// </summary>
        readonly StandIn si;
        public DataTests(StandIn si) { this.si = si; }

        (string ann, string folder, Sdk a) Crew()
        {
            var ann = si.NewUser("ann");
            var team = si.NewTeam("Crew", ann.id);
            var a = new Sdk(si);
            a.SignIn(ann.name, ann.password);
            return (ann.id, team.folder, a);
        }

        /// <summary>
        /// Answers every GetDocuments call with the same fixed documents, whatever elements are
        /// asked for.
        /// </summary>
        class Docs : IDocumentSource
        {
            readonly Document[] docs;
            public Docs(params Document[] docs) { this.docs = docs; }
            public Document[] GetDocuments(params string[] elements) => docs;
        }

        /// <summary>
        /// Builds a document in the shape SetDocuments is given: the id under "wid" and the payload
        /// document under "wdoc".
        /// </summary>
        static Document Doc(string wid, string key, string value)
        {
            var inner = new Document(); inner.Set(key, value);
            var d = new Document(); d.Set("wid", wid); d.Set("wdoc", inner);
            return d;
        }

        // documents: set then get; a trail with no document answers with an error
        [Fact]
        public void DocumentsSetAndGet()
        {
            var (_, _, a) = Crew();
            using (a)
            {
                var trail = new Trail("prefs", "room");
                Exception posted = null; bool done = false;
                // Both documents go under "prefs", and the callback receives a null exception on
                // success. The later read of "prefs","room" finds colour red, so a document's wid
                // becomes the last element of its trail.
                a.api.SetDocuments(new Trail("prefs"), SetDocumentsInput.FromSource(new Docs(Doc("room", "colour", "red"), Doc("hall", "colour", "blue"))), e => { posted = e; done = true; });
                Assert.True(a.Until(() => done));
                Assert.Null(posted);

                // Nullable so Until can tell "no answer yet" from an answer.
                DocumentResponse? got = null;
                a.api.GetDocument(trail, r => got = r);
                Assert.True(a.Until(() => got != null), "no document answer");
                Assert.Null(got.Value.exception);
                Assert.Equal("red", got.Value.document.GetString("colour"));

                got = null;
                a.api.GetDocument(new Trail("prefs", "nothere"), r => got = r);
                Assert.True(a.Until(() => got != null), "no answer for a missing document");
                // A missing document comes back as an answer carrying an exception, not as a
                // silent null.
                Assert.NotNull(got.Value.exception);
            }
        }

        /// <summary>
        /// A DownloadFile that captures its two outcomes; done is set on both, so Until stops
        /// whether the download worked or failed.
        /// </summary>
        class Fetch : global::Port.Work.DownloadFile
        {
            public string file; public Exception error; public bool done;
            public Fetch(Api api, string assetid) : base(api, assetid, null) { }
            protected override void OnDownloadOk(string filename) { file = filename; done = true; }
            protected override void OnDownloadError(Exception ex) { error = ex; done = true; }
        }

        /// <summary>
        /// Runs one download to the end and fails the test on timeout or error; returns the local
        /// file name.
        /// </summary>
        string Download(Sdk a, string assetid)
        {
            var f = new Fetch(a.api, assetid);
            a.api.RunWork(f);
            Assert.True(a.Until(() => f.done), "download did not finish");
            Assert.True(f.error == null, f.error?.Message);
            return f.file;
        }

        // upload a file into a content's refs and a thumbnail, download them back (ranged), then from the local cache; a big raw
        //    file goes up in parts and comes back whole; uploading to content one may not edit is refused
        [Fact]
        public void UploadDownloadThumbnailAndCache()
        {
            var (ann, folder, a) = Crew();
            using (a)
            {
                var space = a.api.CreateContent(StandIn.Space(folder, "Room"));
                var box = a.api.CreateContent(Prop(space.id, "Box"));
                // Gives the two creates time to reach the server before a file is attached to box.
                a.Pump(300);
                var bytes = new byte[300_000];
                // A fixed seed makes the 300,000 bytes the same on every run.
                new Random(7).NextBytes(bytes);
                var path = Path.Combine(a.dir, "scan.bin");
                File.WriteAllBytes(path, bytes);

                UploadFileOutput up = null; Error err = Error.ok;
                // Attaches the file to box under tag "scan". The callback gets either an output or
                // a non-ok Error, and the wait ends on either.
                a.api.UploadFile(UploadFileInput.NewFile(box.id, "scan", path, "scan.bin"), (r, e) => { up = r; err = e; });
                Assert.True(a.Until(() => up != null || !err.IsOk), "upload did not finish");
                Assert.True(err.IsOk, err.ToString());
                // The ref shows up on the local copy of box after the upload; its wref is the
                // asset id used for downloading.
                Assert.True(a.Until(() => a.api.FindContent(box.id)?.refs?.Any(x => x.tag == "scan") == true), "ref not on the content");
                var assetid = a.api.FindContent(box.id).refs.First(x => x.tag == "scan").wref;

                var file = Download(a, assetid);
                Assert.Equal(bytes, File.ReadAllBytes(file));
                // The server's request log for this asset must hold a Range header starting at
                // byte 0.
                var gets = si.Record("downloads").Where(x => x["asset"].ToString() == assetid).ToList();
                Assert.Contains(gets, x => x["range"]?.ToString().StartsWith("bytes=0-") == true);

                // the second time it comes from the local cache: no request reaches the server
                Assert.Equal(file, Download(a, assetid));
                // The request count for the asset is the same after the second download, so that
                // download never reached the server.
                Assert.Equal(gets.Count, si.Record("downloads").Count(x => x["asset"].ToString() == assetid));

                // a file of more than four of the server's parts (its multimin) goes up in parts, the last one shorter
                var big = new byte[4 * 1024 * 1024 + 1000];
                new Random(8).NextBytes(big);
                var bigPath = Path.Combine(a.dir, "big.bin");
                File.WriteAllBytes(bigPath, big);
                UploadRawFileOutput raw = null;
                a.api.UploadRawFile(UploadRawFileInput.NewFile(bigPath), (r, e) => { raw = r; err = e; });
                Assert.True(a.Until(() => raw != null || !err.IsOk), "the upload in parts did not finish");
                Assert.True(err.IsOk, err.ToString());
                // The raw upload is fetched back by its fileinfo.id, since it is not attached to
                // any content.
                Assert.Equal(big, File.ReadAllBytes(Download(a, raw.fileinfo.id)));

                // a thumbnail: the picture becomes the content's "thumbnail" ref and is served as the content's thumbnail
                var png = new byte[] { 0x89, 0x50, 0x4e, 0x47, 1, 2, 3, 4 };
                up = null;
                // UploadData sends bytes held in memory rather than reading a path.
                a.api.UploadData(UploadFileInput.NewData(box.id, "thumbnail", "thumb", "png"), png, (r, e) => { up = r; err = e; });
                Assert.True(a.Until(() => up != null || !err.IsOk));
                Assert.True(err.IsOk, err.ToString());
                Assert.True(a.Until(() => a.api.FindContent(box.id)?.refs?.Any(x => x.tag == "thumbnail") == true));
                Assert.Equal(png, File.ReadAllBytes(Download(a, a.api.FindContent(box.id).refs.First(x => x.tag == "thumbnail").wref)));

                // someone outside the team may not attach files to the content
                var eve = si.NewUser("eve"); si.NewTeam("Other", eve.id);
                using var e2 = new Sdk(si);
                e2.SignIn(eve.name, eve.password);
                up = null; err = Error.ok; bool called = false;
                // The callback sets called whatever the outcome, and err must come back not ok.
                e2.api.UploadFile(UploadFileInput.NewFile(box.id, "scan", path, "scan.bin"), (r, e) => { called = true; err = e; });
                Assert.True(e2.Until(() => called), "refused upload not reported");
                Assert.False(err.IsOk);
            }
        }

        /// <summary>
        /// A PropUpdate with name and parent set, returned as its base ContentUpdate.
        /// </summary>
        static ContentUpdate Prop(string parent, string name) { var u = new PropUpdate(); u.name.Set(name); u.parentid.Set(parent); return u; }

        // search: local (the content this device holds) and remote (an integration's team, searched by the server);
        //    recents: spaces created and visited. A search without a filter is refused.
        [Fact]
        public void SearchAndRecents()
        {
            var ann = si.NewUser("ann");
            var team = si.NewTeam("Crew", ann.id);
            // A team backed by an integration; its folder holds the drive's files.
            var drive = si.IntegrationTeam("box", "Drive", ann.id);
            using var a = new Sdk(si);
            a.SignIn(ann.name, ann.password);
            // Makes Crew the active team before the spaces are created.
            a.api.SetTeam(team.id);
            var blue = a.api.CreateContent(StandIn.Space(team.folder, "Blue Room"));
            var red = a.api.CreateContent(StandIn.Space(team.folder, "Red Room"));
            var plan = a.api.CreateContent(Prop(drive.folder, "Blue Plan.pdf")); // a drive's files
            a.api.CreateContent(Prop(drive.folder, "Red Plan.pdf"));
            // Lets all four creates reach the server before searching.
            a.Pump(1500);

            SearchResultsArgs? local = null;
            // Local search in Crew: "blue" matches "Blue Room" and nothing else, so case is
            // ignored and the drive's "Blue Plan.pdf" lies outside this team.
            var run = a.api.StartSearch(new SearchOpts { team = team.id, filter = new global::Port.Parse.StringFilter { pattern = "blue" } }, r => local = r);
            Assert.True(a.Until(() => local != null), "no local results");
            // The search is ended through its handle once the first results are in.
            run.Cancel();
            Assert.Equal(new[] { blue.id }, local.Value.contents.Select(c => c.id));

            SearchResultsArgs? remote = null;
            // The integration team's search is answered by the server; of the two drive files only
            // "Blue Plan.pdf" matches.
            a.api.StartSearch(new SearchOpts { team = drive.id, filter = new global::Port.Parse.StringFilter { pattern = "blue" } }, r => remote = r);
            Assert.True(a.Until(() => remote != null), "no remote results");
            Assert.Equal(new[] { plan.id }, remote.Value.contents.Select(c => c.id));
            // Options with neither team nor filter throw at the call itself.
            Assert.ThrowsAny<Exception>(() => a.api.StartSearch(new SearchOpts(), r => { }));

            a.api.EnterSpace(red.id);
            Assert.True(a.Until(() => a.api.space != null && a.api.spaceid == red.id));
            GetRecentsResponses? recents = null;
            // Responses come back in the order asked: [0] visited spaces, [1] created spaces
            // limited to one. Red was created after blue, so the one newest is red.
            a.api.GetRecents(r => recents = r, GetRecentsInput.VisitedSpaces(), GetRecentsInput.CreatedSpaces(1));
            Assert.True(a.Until(() => recents != null), "no recents");
            Assert.Null(recents.Value.exception);
            Assert.Equal(new[] { red.id }, recents.Value.responses[0].content.Select(c => c.id));
            Assert.Equal(new[] { red.id }, recents.Value.responses[1].content.Select(c => c.id)); // the newest one
        }

        // locks: take, reported to others, release; a lock another device holds is refused and edits under it too
        [Fact]
        public void LocksTakeReportRelease()
        {
            var ann = si.NewUser("ann"); var bob = si.NewUser("bob");
            var team = si.NewTeam("Crew", ann.id, bob.id);
            using var a = new Sdk(si); using var b = new Sdk(si);
            a.SignIn(ann.name, ann.password); b.SignIn(bob.name, bob.password);
            var space = a.api.CreateContent(StandIn.Space(team.folder, "Room"));
            var box = a.api.CreateContent(Prop(space.id, "Box"));
            // Lets the creates land before either device enters the space.
            a.Pump(300);
            a.api.EnterSpace(space.id); b.api.EnterSpace(space.id);
            Assert.True(a.Until(() => a.api.FindContent(box.id) != null));
            Assert.True(b.Until(() => b.api.FindContent(box.id) != null));
            // Gives b's subscriptions time to settle so it hears a's lock.
            b.Pump(300);

            a.api.Lock(box.id);
            // a's own view turns LockedByMe once the server confirms the lock.
            Assert.True(a.Until(() => a.api.GetLockState(box.id).reported.value == LockReported.LockedByMe), "lock not confirmed");
            // b sees the lock as held by a peer, and the report names a's device.
            Assert.True(b.Until(() => b.api.GetLockState(box.id).isPeer), "lock not reported to the other device");
            Assert.Equal(a.api.deviceid, b.api.GetLockState(box.id).reported.deviceid);

            // refused: bob asks, the report says ann's device holds it; bob's edit under it is dropped
            b.api.Lock(box.id);
            b.Pump(500);
            // After b's request the report still shows a's device as the holder.
            Assert.True(b.api.GetLockState(box.id).isPeer);
            Error? fin = null;
            var upd = new PropUpdate(); upd.id = box.id; upd.name.Set("Mine");
            var cb = new CommandBuilder(); cb.AddUpdateAtomicContent(upd);
            // The batch completes, so fin is set, yet the rename does not apply.
            b.api.RunCommands(cb, e => fin = e);
            Assert.True(b.Until(() => fin != null));
            b.Pump(300);
            // Neither b's local copy nor the server took the rename.
            Assert.Equal("Box", b.api.FindContent(box.id).name);
            Assert.Equal("Box", si.Get("standin/content/" + box.id)["wname"].ToString());

            a.api.Unlock(box.id);
            // After the release b's report falls back to Unknown, and b's next Lock is granted.
            Assert.True(b.Until(() => b.api.GetLockState(box.id).reported.value == LockReported.Unknown), "release not reported");
            b.api.Lock(box.id);
            Assert.True(b.Until(() => b.api.GetLockState(box.id).reported.value == LockReported.LockedByMe), "free lock not taken");
        }
    }
}
