using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Port;
using Tests.Server;
using UnityEngine;
using Wild;
using Xunit;
using static Tests.InSpace.Running;
using Object = UnityEngine.Object;
using Color = UnityEngine.Color;

namespace Tests.Import
{
    // The import jobs run in the program as it starts (tests/InSpace/Running.cs, example/): a command of the web screen's
    // page reaches WebScreen, which opens the import screen (ImporterSystem/ImporterScreen, spawned from WebScreen's
    // template) and runs the pipelines (PipelineImportFile for the preview, PipelineUploadContent for the upload)
    // against the stand-in server; the comments export runs from the page's export_comments through ScreenUI.
    [Collection("StandIn")]
    public class ImportPipelineTests : IDisposable
    {
        /// <summary>
        /// DeclaredOnly sees only a type's own fields, which is why Get walks the base types
        /// itself. A private field of a base class is found that way.
        /// </summary>
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        readonly string dir = Path.Combine(Path.GetTempPath(), "importpipe-" + Guid.NewGuid().ToString("N"));
        readonly InSpace.Running run;
        readonly StandIn si;
        Api port => run.port;
        readonly List<SnackbarOptions> snackbars = new List<SnackbarOptions>();

        public ImportPipelineTests(StandIn si, Xunit.Abstractions.ITestOutputHelper output)
        {
            this.si = si;
            Directory.CreateDirectory(dir);
            run = new InSpace.Running(si, output);
        }

        public void Dispose()
        {
            run.Dispose();
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        static T Get<T>(object target, string field)
        {
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(field, Fields);
                // The first declaring type found from the most derived type upward wins, if a name
                // is declared at two levels.
                if (f != null) return (T)f.GetValue(target);
            }
            throw new MissingFieldException(target.GetType().Name, field);
        }

        // the program started in a space of the team, the snackbars it shows heard
        void Start()
        {
            run.StartInASpace();
            port.msg.Add<SnackbarOptions>("WS_ShowSnackbar", o => snackbars.Add(o));
        }

        ImporterScreen Screen => Get<ImporterScreen>(Object.FindObjectOfType<WebScreen>(), "importScreen");

        // what the server holds under a folder: each child's record (name, type, refs to uploaded assets)
        List<System.Text.Json.Nodes.JsonNode> Children(string folder)
        {
            IList<Content> children = null;
            // An error answers with an empty list. That ends the wait at once, where a null would
            // run the wait to its timeout.
            port.QueryContentChildren(folder, r => children = r.error.IsOk ? r.content : new List<Content>());
            Assert.True(Frames(() => children != null), "no answer on the folder's children");
            // The records are read through the server, so they include fields the Content type
            // doesn't carry.
            return children.Select(c => si.Get("standin/content/" + c.id)).ToList();
        }

        byte[] Asset(string id) => new System.Net.Http.HttpClient().GetByteArrayAsync(si.url + "/assets/" + id).Result;

        // ---- files ----------------------------------------------------------------------------------------------------

        // a glTF of one red quad, 2 m × 3 m, under a node "Root"
        string WriteGltf(string name)
        {
            // 4 positions × 3 floats × 4 bytes = 48 bytes, then 6 ushort indices × 2 bytes = 12
            // bytes, 60 in all.
            var bin = new byte[60];
            Buffer.BlockCopy(new float[] { 0, 0, 0, 2, 0, 0, 2, 3, 0, 0, 3, 0 }, 0, bin, 0, 48);
            Buffer.BlockCopy(new ushort[] { 0, 1, 2, 0, 2, 3 }, 0, bin, 48, 12);
            // Component types 5126 and 5123 are float and unsigned short in glTF. A POSITION
            // accessor must carry min and max.
            var json = "{\"asset\":{\"version\":\"2.0\"},\"scene\":0,\"scenes\":[{\"nodes\":[0]}]," +
                "\"nodes\":[{\"name\":\"Root\",\"children\":[1]},{\"name\":\"Tri\",\"mesh\":0}]," +
                "\"meshes\":[{\"primitives\":[{\"attributes\":{\"POSITION\":0},\"indices\":1,\"material\":0}]}]," +
                "\"materials\":[{\"name\":\"Red\",\"pbrMetallicRoughness\":{\"baseColorFactor\":[1,0,0,1]}}]," +
                "\"buffers\":[{\"uri\":\"data:application/octet-stream;base64," + Convert.ToBase64String(bin) + "\",\"byteLength\":60}]," +
                "\"bufferViews\":[{\"buffer\":0,\"byteLength\":48},{\"buffer\":0,\"byteOffset\":48,\"byteLength\":12}]," +
                "\"accessors\":[{\"bufferView\":0,\"componentType\":5126,\"count\":4,\"type\":\"VEC3\",\"min\":[0,0,0],\"max\":[2,3,0]}," +
                "{\"bufferView\":1,\"componentType\":5123,\"count\":6,\"type\":\"SCALAR\"}]}";
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, json);
            return path;
        }

        // ---- the jobs -------------------------------------------------------------------------------------------------

        // a PNG of w×h of one colour
        string WritePng(string name, int w, int h, Color color)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.SetPixels(Enumerable.Repeat(color, w * h).ToArray());
            var path = Path.Combine(dir, name);
            File.WriteAllBytes(path, tex.EncodeToPNG());
            return path;
        }

        /// <summary>
        /// Names go into the JSON without escaping, so they must hold no quote or backslash.
        /// </summary>
        static string Path1(params (string wid, string wname)[] nodes) =>
            "[" + string.Join(",", nodes.Select(n => "{\"wid\":\"" + n.wid + "\",\"wname\":\"" + n.wname + "\"}")) + "]";

        // the screen's flow for one file once the file is chosen: the preview, then "save" (the screen's upload button)
        ModelViewer Preview()
        {
            var screen = Screen;
            Assert.Equal(ImporterScreen.Stage.IMPORT, screen.currentStage);
            var viewer = Get<ModelViewer>(screen, "viewer");
            // The wait also ends when the stage falls back to NONE, so a failed import stops it
            // early. The next assert then reports it.
            Assert.True(Frames(() => viewer.currentModel != null || screen.currentStage == ImporterScreen.Stage.NONE), "no preview");
            Assert.True(viewer.currentModel != null, "the preview shows no model");
            return viewer;
        }

        void Save()
        {
            var screen = Screen;
            screen.SaveFile();
            // SaveFile moves the screen to EXPORT at once. The upload itself gets up to 30 s to
            // reach NONE.
            Assert.Equal(ImporterScreen.Stage.EXPORT, screen.currentStage);
            Assert.True(Frames(() => screen.currentStage == ImporterScreen.Stage.NONE, 30f), "the upload did not finish");
        }

        // the model, converted to glTF: one mesh of one primitive
        System.Text.Json.Nodes.JsonNode Primitive(System.Text.Json.Nodes.JsonNode asset, out System.Text.Json.Nodes.JsonNode gltf)
        {
            gltf = System.Text.Json.Nodes.JsonNode.Parse(Asset((string)asset["wref-GLTFX"]["wref"]));
            Assert.Equal("2.0", (string)gltf["asset"]["version"]);
            return Assert.Single(Assert.Single(gltf["meshes"].AsArray())["primitives"].AsArray());
        }

        // open_import with a glTF file, from the page of the program as it starts (example/): the import pipeline loads
        // it and the preview shows it; "save" runs the upload pipeline, which creates the asset under the folder in its
        // own size (the units the screen picks reach its model tab) and uploads its glTF and thumbnail.
        [Fact]
        public void GltfImportIsPreviewedThenCreatedAndUploaded()
        {
            // The screen reuses the units picked last. Removing the key makes the units default
            // for this import.
            PlayerPrefs.DeleteKey("Wild_Import_Units"); // a player that has not imported before (the screen keeps the units last picked)
            Start();
            var team = run.team;
            var file = WriteGltf("wall.gltf");
            run.Send("open_import", "{\"path\":" + Path1((team.folder, "Site Crew")) + ",\"filename\":\"" + file + "\",\"import_as\":\"asset\"}");
            var viewer = Preview();
            Assert.Equal(ModelViewer.ViewMode.Model, viewer.currentViewMode);
            Assert.Equal(Wild.Prop.PropType.MODEL, viewer.currentMode);

            Save();
            Assert.True(snackbars.Any(o => o.message == "Your asset has been created."), string.Join("; ", snackbars.Select(o => o.message)));
            var asset = Assert.Single(Children(team.folder), c => (string)c["wname"] == "wall");
            Assert.Equal("MODEL", (string)asset["proptype"]);
            Assert.StartsWith("p.", (string)asset["wid"]);
            // a glTF in metres (its unit), centred on the origin
            Assert.StartsWith("cen:0,0,0;size:2,3,", (string)asset["wref-GLTFX"]["wmd"]["bounds"]);
            var primitive = Primitive(asset, out var gltf);
            // The 6 indices of the quad's two triangles must survive the conversion.
            Assert.Equal(6, (int)gltf["accessors"][(int)primitive["indices"]]["count"]);
            Assert.Contains(gltf["materials"].AsArray(), m => (string)m["name"] == "Red");
            // the preview's picture
            var jpg = Asset((string)asset["wref-thumbnail"]["wref"]);
            Assert.True(jpg.Length > 4 && jpg[0] == 0xFF && jpg[1] == 0xD8);
        }

        // replace_asset: the file panel asks for the new file; the preview shows it; "save" puts the new model on the
        // same asset (no second one), and the old glTF is no longer its model.
        [Fact]
        public void ReplacingAnAssetPutsTheNewModelOnTheSameContent()
        {
            Start();
            var team = run.team;
            run.Send("open_import", "{\"path\":" + Path1((team.folder, "Site Crew")) + ",\"filename\":\"" + WriteGltf("chair.gltf") + "\",\"import_as\":\"asset\"}");
            Preview();
            Save();
            // The space the program runs in is itself a child of the folder, so it is left out.
            var before = Assert.Single(Children(team.folder), c => (string)c["wid"] != run.spaceId); // beside the space the program is in
            string id = (string)before["wid"], oldGltf = (string)before["wref-GLTFX"]["wref"];
            // Cleared so the "updated" check can't be met by a message from the first save.
            snackbars.Clear();

            var brick = WritePng("brick.png", 4, 2, Color.blue);
            run.Send("replace_asset", "{\"path\":" + Path1((team.folder, "Site Crew"), (id, "chair")) + "}");
            var panel = FileBrowserInstance.current;
            Assert.NotNull(panel);
            panel.Submit(brick);
            var viewer = Preview();
            // A PNG must preview in Image mode, replacing the model view.
            Assert.Equal(ModelViewer.ViewMode.Image, viewer.currentViewMode);
            Save();

            Assert.True(snackbars.Any(o => o.message == "Your asset has been updated."), string.Join("; ", snackbars.Select(o => o.message)));
            var after = Assert.Single(Children(team.folder), c => (string)c["wid"] != run.spaceId);
            // The same wid, with a new model ref and proptype IMAGE, shows the replacement changed
            // the existing content rather than adding one.
            Assert.Equal(id, (string)after["wid"]);
            Assert.NotEqual(oldGltf, (string)after["wref-GLTFX"]["wref"]);
            Assert.Equal("IMAGE", (string)after["proptype"]);
        }

        // open_import2d: several images chosen in the file panel are uploaded and each handed to the server's image import
        [Fact]
        public void BulkImageImportUploadsEachImageAndAsksTheServerToImportIt()
        {
            Start();
            var team = run.team;
            var red = WritePng("red.png", 2, 2, Color.red);
            var green = WritePng("green tile.png", 3, 1, Color.green);
            // Counts earlier import records, so only the ones this test causes are checked.
            int before = si.Record("import").Count;
            run.Send("open_import2d", "{\"path\":" + Path1((team.folder, "Site Crew")) + "}");
            var panel = FileBrowserInstance.current;
            Assert.NotNull(panel);
            panel.Submit(red, green);

            Assert.True(Frames(() => si.Record("import").Count >= before + 2), "the images were not imported");
            var imports = si.Record("import").Skip(before).ToList();
            Assert.All(imports, i => Assert.Equal("pipeline.import.image", (string)i["key"]));
            Assert.All(imports, i => Assert.Equal(team.folder, (string)i["payload"]["parent_id"]));
            var byName = imports.ToDictionary(i => (string)i["payload"]["name"], i => (string)i["payload"]["asset_id"]);
            // Names are the file names without their extension, space kept.
            Assert.Equal(new[] { "green tile", "red" }, byName.Keys.OrderBy(k => k));
            // The uploaded asset must be byte for byte the PNG on disk.
            Assert.Equal(File.ReadAllBytes(red), Asset(byName["red"]));
            Assert.Equal(File.ReadAllBytes(green), Asset(byName["green tile"]));
        }

        // a file that isn't there, or isn't a model, opened from the web screen of the program's start: the import fails
        // with the error shown on the screen, nothing is created, and the screen takes the next import
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void MissingOrBadFileFailsTheImportAndCreatesNothing(bool exists)
        {
            // Starts without Start(), so the snackbar list isn't hooked. The shown snackbars are
            // read from the UI instead.
            run.StartInASpace();
            var file = Path.Combine(dir, "broken.gltf");
            if (exists) File.WriteAllText(file, "{ this is not json");
            string Import(string f) => "{\"path\":" + Path1((run.team.folder, "Site Crew")) + ",\"filename\":\"" + f + "\",\"import_as\":\"asset\"}";
            run.Send("open_import", Import(file));
            var screen = Screen;
            Assert.True(Frames(() => screen.currentStage == ImporterScreen.Stage.NONE), "the import did not end");
            // the screen shows its own words for an error that carries no message for the user
            var shown = Object.FindObjectOfType<ScreenUI>().snackbarManager.GetComponentsInChildren<Snackbar>();
            Assert.Equal("An unknown error occurred.", Assert.Single(shown).text);
            Assert.Null(Get<ModelViewer>(screen, "viewer").currentModel);
            IList<Content> children = null;
            run.port.QueryContentChildren(run.team.folder, r => children = r.content);
            Assert.True(Frames(() => children != null));
            Assert.DoesNotContain(children, c => c.name == "broken");

            // The same screen must accept a new import after the failure.
            run.Send("open_import", Import(WriteGltf("chair.gltf")));
            Assert.True(Frames(() => Get<ModelViewer>(screen, "viewer").currentModel != null), "the next import was refused");
        }

        // export_comments from the page, in the space: WebScreen asks (ws_SpReqE) for the space's comments; ScreenUI has the
        // space loaded for export (WildspaceController.BeginExport) and runs CommentRenderer on it (RunExportComments): a
        // picture per comment and an index go into a zip (SharpZipLib), which is uploaded and handed to the server's export
        // job; the screen says the export is complete.
        [Fact]
        public void CommentsAreExportedToAZipAndHandedToTheServer()
        {
            Content annotation = null;
            // The comment is made while the space is set up, so the export has one to find.
            var space = run.StartInASpace(r => { var comment = new AnnotationUpdate(); comment.text = "Move this wall"; annotation = r.Make(comment, "comment"); });
            Assert.True(Frames(() => space.FindObject(annotation.id) is AnnotationVC), "the comment has no view");
            int jobs = si.Record("jobs").Count;
            run.Send("export_comments", "{\"ids\":[{\"wid\":\"" + run.spaceId + "\",\"wname\":\"Site Visit\"}]}");

            var popup = Object.FindObjectOfType<ScreenUI>().modalPopup;
            Assert.True(Frames(() => popup.messageText == "Export Complete", 30f), "the export did not finish: " + popup.messageText);
            // the job is posted as the export finishes; it reaches the server a moment later
            Assert.True(Frames(() => si.Record("jobs").Count > jobs), "no export job");
            var job = Assert.Single(si.Record("jobs").Skip(jobs));
            var zip = new System.IO.Compression.ZipArchive(new MemoryStream(Asset((string)job["payload"]["asset_id"])));
            var picture = Assert.Single(zip.Entries, e => e.Name.EndsWith(".jpg"));
            // The picture's file name begins with the comment's id. The index refers to the
            // picture by that name.
            Assert.StartsWith(annotation.id, picture.Name);
            using (var r = new StreamReader(zip.GetEntry("index.json").Open()))
            {
                var index = System.Text.Json.Nodes.JsonNode.Parse(r.ReadToEnd());
                var page = Assert.Single(index["doc"]["pages"].AsArray());
                var image = Assert.Single(page["images"].AsArray());
                Assert.Equal(picture.Name, (string)image["asset_id"]);
                Assert.Equal("Move this wall", (string)image["caption"]);
                Assert.StartsWith("Created in BrilaTo on ", (string)page["footer"]["lines"][0]);
            }
        }

        // export_comments of a space without comments: nothing is uploaded, the export ends with the reason shown
        [Fact]
        public void ASpaceWithoutCommentsExportsNothing()
        {
            run.StartInASpace();
            int jobs = si.Record("jobs").Count;
            run.Send("export_comments", "{\"ids\":[{\"wid\":\"" + run.spaceId + "\",\"wname\":\"Site Visit\"}]}");

            var snackbars = Object.FindObjectOfType<ScreenUI>().snackbarManager;
            Assert.True(Frames(() => snackbars.GetComponentsInChildren<Snackbar>().Length > 0), "the export did not finish");
            Assert.Equal("There are no comments to export", Assert.Single(snackbars.GetComponentsInChildren<Snackbar>()).text);
            // No job must be posted when there is nothing to export.
            Assert.Equal(jobs, si.Record("jobs").Count);
        }
    }
}
