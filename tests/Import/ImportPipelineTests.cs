using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Port;
using Tests.Server;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Wild;
using Wild.ZFBrowser;
using Xunit;
using ZenFulcrum.EmbeddedBrowser;
using Object = UnityEngine.Object;
using Transform = UnityEngine.Transform;
using Material = UnityEngine.Material;
using Color = UnityEngine.Color;
using Browser = ZenFulcrum.EmbeddedBrowser.Browser;

namespace Tests.Import
{
    // The import jobs run as the program joins them: a web page command reaches WebScreen (port.OnHandleJsonCommand),
    // which opens the import screen (ImporterSystem/ImporterScreen, spawned from WebScreen's template) and runs the
    // pipelines (PipelineImportFile for the preview, PipelineUploadContent for the upload) against the stand-in server.
    // What the program's start (example/) would give is set up here as its prefabs had it: the import screen's
    // template, the web view's resource, the file registry, and WildspaceController as the pipelines' coroutine host.
    // PortSdk takes its server from PORT_Server (WildspaceConfig), so that is pointed at the stand-in backend.
    // The glTF import runs in the program as it starts (tests/InSpace/Running.cs), with the import screen of example/.
    [Collection("StandIn")]
    public class ImportPipelineTests : IDisposable
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Assembly engine = typeof(Object).Assembly;
        readonly string dir = Path.Combine(Path.GetTempPath(), "importpipe-" + Guid.NewGuid().ToString("N"));
        readonly StandIn si;
        readonly GameObject holder;
        PortSdk sdk;
        Api port => sdk.port;
        WebScreen web;
        ScreenUI ui;
        readonly List<string> log = new List<string>();
        void OnLog(string condition, string trace, LogType type) { lock (log) log.Add(type + ": " + condition + (type == LogType.Exception ? "\n" + trace : "")); }
        string Log() { lock (log) return string.Join("\n", log); }

        public ImportPipelineTests(StandIn si)
        {
            Application.logMessageReceivedThreaded += OnLog;
            this.si = si;
            Directory.CreateDirectory(dir);
            Player.Reset();
            Environment.SetEnvironmentVariable("PORT_Server", si.url);
            holder = new GameObject("Templates");
            holder.SetActive(false);
        }

        public void Dispose()
        {
            Application.logMessageReceivedThreaded -= OnLog;
            Player.Reset();
            Wildspace.fileRegistry = null;
            UnityEngine.StandIn.Assets.Clear();
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        // ---- the program's parts, as the prefabs set them up -------------------------------------------------------

        static void Set(object target, string field, object value)
        {
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(field, Fields);
                if (f != null) { f.SetValue(target, value); return; }
            }
            throw new MissingFieldException(target.GetType().Name, field);
        }

        static T Get<T>(object target, string field)
        {
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(field, Fields);
                if (f != null) return (T)f.GetValue(target);
            }
            throw new MissingFieldException(target.GetType().Name, field);
        }

        GameObject Template(string name, params Type[] components)
        {
            var go = new GameObject(name, components);
            go.transform.SetParent(holder.transform, false);
            return go;
        }

        static bool Serialized(FieldInfo f) => !f.IsInitOnly && !f.IsNotSerialized && !f.IsStatic && (f.IsPublic || f.IsDefined(typeof(SerializeField), true));

        // the references a prefab's component holds: each object and component field the editor set points at a child
        // carrying that component; template fields at an object of their own outside the scene
        T Fill<T>(T component, int depth = 4) where T : Component
        {
            if (depth <= 0) return component;
            bool ui = component.transform is RectTransform;
            for (var t = component.GetType(); t != null && t.Assembly != engine; t = t.BaseType)
                foreach (var f in t.GetFields(Fields))
                {
                    if (!Serialized(f) || f.GetValue(component) is Object o && o) continue;
                    var type = f.FieldType;
                    bool template = f.Name.IndexOf("template", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (type == typeof(GameObject))
                    {
                        if (template) continue;
                        var child = ui ? new GameObject(f.Name, typeof(RectTransform)) : new GameObject(f.Name);
                        child.transform.SetParent(component.transform, false);
                        f.SetValue(component, child);
                        continue;
                    }
                    if (type.IsAbstract && type.Assembly == engine) type = new[] { typeof(Image), typeof(TMPro.TextMeshProUGUI), typeof(MeshRenderer), typeof(BoxCollider) }.FirstOrDefault(type.IsAssignableFrom) ?? type;
                    if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type.IsGenericType) continue;
                    GameObject go;
                    if (template) go = Template(f.Name, ui ? new[] { typeof(RectTransform) } : new Type[0]);
                    else
                    {
                        go = ui ? new GameObject(f.Name, typeof(RectTransform)) : new GameObject(f.Name);
                        go.transform.SetParent(component.transform, false);
                    }
                    Component value = type == typeof(Transform) ? go.transform : type == typeof(RectTransform) ? go.GetComponent<RectTransform>() ?? go.AddComponent<RectTransform>() : go.AddComponent(type);
                    if (value is Renderer r) r.sharedMaterial = new Material(Shader.Find("Standard"));
                    if (type.Assembly != engine) Fill(value, depth - 1);
                    f.SetValue(component, value);
                }
            return component;
        }

        // the import screen's prefab: ImporterSystem with the screen and its pipeline
        GameObject ImportScreenTemplate()
        {
            var go = Template("ImportScreen", typeof(RectTransform), typeof(CanvasGroup));
            var system = go.AddComponent<ImporterSystem>();
            go.AddComponent<Wild.Pipeline.ImporterPipeline>();
            system.importerScreen = Fill(go.AddComponent<ImporterScreen>());
            var importLog = Get<ImportLog>(system.importerScreen, "importLog");
            var message = new GameObject("ImportMessage", typeof(RectTransform)).AddComponent<TMPro.TextMeshProUGUI>();
            message.transform.SetParent(importLog.transform, false);
            Set(importLog, "importMessageTemplate", message.gameObject);
            // the units dropdown lists Units.UnitTypes
            var units = Get<TMPro.TMP_Dropdown>(Get<ModelOverviewTab>(system.importerScreen, "modelOverviewTab"), "unitDropdown");
            foreach (var u in Enum.GetNames(typeof(Wild.Units.UnitTypes))) units.options.Add(new TMPro.TMP_Dropdown.OptionData(u));
            return go;
        }

        // the web view's prefab (Resources/ZFLibraryBrowser): the browser and the image it draws into
        void BrowserResource()
        {
            var go = Template("ZFLibraryBrowser", typeof(RectTransform));
            var browser = go.AddComponent<Browser>();
            var image = new GameObject("Image", typeof(RectTransform)).AddComponent<RawImage>();
            image.transform.SetParent(go.transform, false);
            Set(go.AddComponent<ZFLibraryBrowserHandler>(), "browser", browser);
            UnityEngine.StandIn.Assets.RegisterResource("ZFLibraryBrowser", go);
            // the material converter's blit materials (Resources/*.mat), blank
            foreach (var name in new[] { "NormalMapAGToRGB", "MetallicRGlossAToMetallicRoughnessBG" })
                UnityEngine.StandIn.Assets.RegisterResource(name, new Material(Shader.Find("Hidden/" + name)) { name = name });
        }

        // PortSdk, signed in, and the screen UI's web screen with its import screen, as ScreenUI.Init starts it
        (string id, string folder) Start()
        {
            var ann = si.NewUser("ann");
            var team = si.NewTeam("Drawing Office", ann.id);
            sdk = new GameObject("PortSdk").AddComponent<PortSdk>();
            port.Connect(CredentialFactory.Basic(ann.name, ann.password), new LoginOpts());
            Assert.True(Player.FramesUntil(() => port.loginState.IsLoggedIn || port.loginState.IsError, 15f), "no sign-in answer");
            Assert.True(port.loginState.IsLoggedIn, "sign-in failed: " + port.loginState.ErrorMessage);
            Assert.True(Player.FramesUntil(() => port.connected, 15f));
            Player.Frames(12);

            // what WildspaceController.Start and Update do for imports: the main-thread queue, the file registry updated each frame
            UnityThread.initUnityThread(false);
            registry = Wildspace.fileRegistry = new Wild.Assets.FileRegistry();
            registry.Initialize(port);
            // WildspaceController.Instance: the host of the pipeline nodes' coroutines. Its Start builds the whole
            // program (example/ gives it its templates); here it wakes and is found, but is not started.
            var host = new GameObject("WildspaceController").AddComponent<WildspaceController>();
            Assert.Same(host, WildspaceController.Instance);
            host.enabled = false;

            BrowserResource();
            var screen = new GameObject("ScreenUI", typeof(RectTransform));
            screen.SetActive(false);
            ui = screen.AddComponent<ScreenUI>();
            ui.modalPopup = Fill(new GameObject("ModalPopup", typeof(RectTransform)).AddComponent<ModalPopup>());
            ui.modalPopup.transform.SetParent(screen.transform, false);
            var webObject = new GameObject("WebScreen", typeof(RectTransform), typeof(CanvasGroup));
            webObject.transform.SetParent(screen.transform, false);
            web = webObject.AddComponent<WebScreen>();
            web.mainView = (RectTransform)new GameObject("MainView", typeof(RectTransform)).transform;
            web.mainView.SetParent(webObject.transform, false);
            Set(web, "background", web.mainView.gameObject.AddComponent<Image>());
            Set(web, "importScreenTemplate", ImportScreenTemplate());
            ui.webScreen = web;
            port.msg.Add<SnackbarOptions>("WS_ShowSnackbar", o => snackbars.Add(o));
            screen.SetActive(true);
            web.Init(ui);
            Player.Frame();
            return (team.id, team.folder);
        }

        Wild.Assets.FileRegistry registry;

        bool Frames(Func<bool> until, float seconds = 20f) => Player.FramesUntil(() => { registry?.Update(); registry?.LateUpdate(); return until(); }, seconds);

        ImporterScreen Screen => Get<ImporterScreen>(web, "importScreen");

        // what the server holds under a folder: each child's record (name, type, refs to uploaded assets)
        List<System.Text.Json.Nodes.JsonNode> Children(string folder)
        {
            IList<Content> children = null;
            port.QueryContentChildren(folder, r => children = r.error.IsOk ? r.content : new List<Content>());
            Assert.True(Frames(() => children != null), "no answer on the folder's children");
            return children.Select(c => si.Get("standin/content/" + c.id)).ToList();
        }

        byte[] Asset(string id) => new System.Net.Http.HttpClient().GetByteArrayAsync(si.url + "/assets/" + id).Result;

        readonly List<SnackbarOptions> snackbars = new List<SnackbarOptions>();

        void Command(string name, string json) => port.RunCommands("[{\"" + name + "\":" + json + "}]");

        // ---- files ----------------------------------------------------------------------------------------------------

        // a glTF of one red quad, 2 m × 3 m, under a node "Root"
        string WriteGltf(string name)
        {
            var bin = new byte[60];
            Buffer.BlockCopy(new float[] { 0, 0, 0, 2, 0, 0, 2, 3, 0, 0, 3, 0 }, 0, bin, 0, 48);
            Buffer.BlockCopy(new ushort[] { 0, 1, 2, 0, 2, 3 }, 0, bin, 48, 12);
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

        static string Path1(params (string wid, string wname)[] nodes) =>
            "[" + string.Join(",", nodes.Select(n => "{\"wid\":\"" + n.wid + "\",\"wname\":\"" + n.wname + "\"}")) + "]";

        // the screen's flow for one file once the file is chosen: the preview, then "save" (the screen's upload button)
        ModelViewer Preview()
        {
            var screen = Screen;
            Assert.Equal(ImporterScreen.Stage.IMPORT, screen.currentStage);
            var viewer = Get<ModelViewer>(screen, "viewer");
            Assert.True(Frames(() => viewer.currentModel != null || screen.currentStage == ImporterScreen.Stage.NONE), "no preview");
            Assert.True(viewer.currentModel != null, Log());
            return viewer;
        }

        void Save()
        {
            var screen = Screen;
            screen.SaveFile();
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
            PlayerPrefs.DeleteKey("Wild_Import_Units"); // a player that has not imported before (the screen keeps the units last picked)
            using var run = new InSpace.Running(si, null);
            run.StartInASpace();
            sdk = Object.FindObjectOfType<PortSdk>();
            web = Object.FindObjectOfType<WebScreen>();
            port.msg.Add<SnackbarOptions>("WS_ShowSnackbar", o => snackbars.Add(o));
            var team = run.team;
            var file = WriteGltf("wall.gltf");
            run.Send("open_import", "{\"path\":" + Path1((team.folder, "Site Crew")) + ",\"filename\":\"" + file + "\",\"import_as\":\"asset\"}");
            var viewer = Preview();
            Assert.Equal(ModelViewer.ViewMode.Model, viewer.currentViewMode);
            Assert.Equal(Wild.Prop.PropType.MODEL, viewer.currentMode);

            Save();
            Assert.True(snackbars.Any(o => o.message == "Your asset has been created."), string.Join("; ", snackbars.Select(o => o.message)) + "\n" + Log());
            var asset = Assert.Single(Children(team.folder), c => (string)c["wname"] == "wall");
            Assert.Equal("MODEL", (string)asset["proptype"]);
            Assert.StartsWith("p.", (string)asset["wid"]);
            // a glTF in metres (its unit), centred on the origin
            Assert.StartsWith("cen:0,0,0;size:2,3,", (string)asset["wref-GLTFX"]["wmd"]["bounds"]);
            var primitive = Primitive(asset, out var gltf);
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
            var team = Start();
            Command("open_import", "{\"path\":" + Path1((team.folder, "Drawing Office")) + ",\"filename\":\"" + WriteGltf("chair.gltf") + "\",\"import_as\":\"asset\"}");
            Preview();
            Save();
            var before = Assert.Single(Children(team.folder));
            string id = (string)before["wid"], oldGltf = (string)before["wref-GLTFX"]["wref"];
            snackbars.Clear();

            var brick = WritePng("brick.png", 4, 2, Color.blue);
            Command("replace_asset", "{\"path\":" + Path1((team.folder, "Drawing Office"), (id, "chair")) + "}");
            var panel = FileBrowserInstance.current;
            Assert.NotNull(panel);
            panel.Submit(brick);
            var viewer = Preview();
            Assert.Equal(ModelViewer.ViewMode.Image, viewer.currentViewMode);
            Save();

            Assert.True(snackbars.Any(o => o.message == "Your asset has been updated."), string.Join("; ", snackbars.Select(o => o.message)) + "\n" + Log());
            var after = Assert.Single(Children(team.folder));
            Assert.Equal(id, (string)after["wid"]);
            Assert.NotEqual(oldGltf, (string)after["wref-GLTFX"]["wref"]);
            Assert.Equal("IMAGE", (string)after["proptype"]);
        }

        // open_import2d: several images chosen in the file panel are uploaded and each handed to the server's image import
        [Fact]
        public void BulkImageImportUploadsEachImageAndAsksTheServerToImportIt()
        {
            var team = Start();
            var red = WritePng("red.png", 2, 2, Color.red);
            var green = WritePng("green tile.png", 3, 1, Color.green);
            int before = si.Record("import").Count;
            Command("open_import2d", "{\"path\":" + Path1((team.folder, "Drawing Office")) + "}");
            var panel = FileBrowserInstance.current;
            Assert.NotNull(panel);
            panel.Submit(red, green);

            Assert.True(Frames(() => si.Record("import").Count >= before + 2), "the images were not imported\n" + Log());
            var imports = si.Record("import").Skip(before).ToList();
            Assert.All(imports, i => Assert.Equal("pipeline.import.image", (string)i["key"]));
            Assert.All(imports, i => Assert.Equal(team.folder, (string)i["payload"]["parent_id"]));
            var byName = imports.ToDictionary(i => (string)i["payload"]["name"], i => (string)i["payload"]["asset_id"]);
            Assert.Equal(new[] { "green tile", "red" }, byName.Keys.OrderBy(k => k));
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
            using var run = new Tests.InSpace.Running(si, null);
            run.StartInASpace();
            var file = Path.Combine(dir, "broken.gltf");
            if (exists) File.WriteAllText(file, "{ this is not json");
            string Import(string f) => "{\"path\":" + Path1((run.team.folder, "Site Crew")) + ",\"filename\":\"" + f + "\",\"import_as\":\"asset\"}";
            run.Send("open_import", Import(file));
            var screen = Get<ImporterScreen>(Object.FindObjectOfType<WebScreen>(), "importScreen");
            Assert.True(Tests.InSpace.Running.Frames(() => screen.currentStage == ImporterScreen.Stage.NONE), "the import did not end");
            // the screen shows its own words for an error that carries no message for the user
            var shown = Object.FindObjectOfType<ScreenUI>().snackbarManager.GetComponentsInChildren<Snackbar>();
            Assert.Equal("An unknown error occurred.", Assert.Single(shown).text);
            Assert.Null(Get<ModelViewer>(screen, "viewer").currentModel);
            IList<Content> children = null;
            run.port.QueryContentChildren(run.team.folder, r => children = r.content);
            Assert.True(Tests.InSpace.Running.Frames(() => children != null));
            Assert.DoesNotContain(children, c => c.name == "broken");

            run.Send("open_import", Import(WriteGltf("chair.gltf")));
            Assert.True(Tests.InSpace.Running.Frames(() => Get<ModelViewer>(screen, "viewer").currentModel != null), "the next import was refused");
        }

        // export_comments: WebScreen asks (ws_SpReqE) for the space's comments; ScreenUI has the space loaded for
        // export (WildspaceController.BeginExport: the program's start, example/) and runs CommentRenderer on it, as
        // ScreenUI.RunExportComments does here: a picture per comment and an index go into a zip (SharpZipLib), which
        // is uploaded and handed to the server's export job.
        [Fact]
        public void CommentsAreExportedToAZipAndHandedToTheServer()
        {
            var team = Start();
            var space = new SpaceUpdate();
            space.name.Set("Room");
            space.parentid.Set(team.folder);
            var room = port.CreateContent(space);
            var comment = new AnnotationUpdate();
            comment.parentid.Set(room.id);
            comment.text.Set("Move this wall");
            var annotation = (Annotation)port.CreateContent(comment);

            ExportRequestParams request = null;
            port.msg.Add<ExportRequestParams>("ws_SpReqE", r => request = r);
            Command("export_comments", "{\"ids\":[{\"wid\":\"" + room.id + "\",\"wname\":\"Room\"}]}");
            Assert.NotNull(request);
            Assert.Equal(room.id, request.id);
            Assert.Equal(ExportRequestMode.Comments, request.mode);

            var root = new GameObject("Room");
            var vc = new GameObject("comment").AddComponent<AnnotationVC>();
            vc.transform.SetParent(root.transform, false);
            vc.transform.localPosition = new Vector3(1, 1.5f, 2);
            typeof(AnnotationVC).GetProperty("content").SetValue(vc, annotation);
            int jobs = si.Record("jobs").Count;
            WildTask finished = null;
            var renderer = new GameObject("Comment Renderer").AddComponent<CommentRenderer>();
            renderer.OnFinished = (task, file, erp) => finished = task;
            renderer.FetchComments(root.transform, request);

            Assert.True(Frames(() => finished != null, 30f), "the export did not finish\n" + Log());
            Assert.Equal(WildTask.Status.Success, finished.status);
            // the job is posted as the export finishes; it reaches the server a moment later
            Assert.True(Frames(() => si.Record("jobs").Count > jobs), "no export job");
            var job = Assert.Single(si.Record("jobs").Skip(jobs));
            var zip = new System.IO.Compression.ZipArchive(new MemoryStream(Asset((string)job["payload"]["asset_id"])));
            var picture = Assert.Single(zip.Entries, e => e.Name.EndsWith(".jpg"));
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

        // a space without comments: nothing is uploaded, the export ends with the reason
        [Fact]
        public void ASpaceWithoutCommentsExportsNothing()
        {
            Start();
            int jobs = si.Record("jobs").Count;
            WildTask finished = null;
            var renderer = new GameObject("Comment Renderer").AddComponent<CommentRenderer>();
            renderer.OnFinished = (task, file, erp) => finished = task;
            renderer.FetchComments(new GameObject("Empty Room").transform, new ExportRequestParams { id = "s.none", name = "Empty Room", mode = ExportRequestMode.Comments });

            Assert.True(Frames(() => finished != null), "the export did not finish\n" + Log());
            Assert.Equal(WildTask.Status.Error, finished.status);
            Assert.Equal("There are no comments to export", finished.statusMessage);
            Assert.Equal(jobs, si.Record("jobs").Count);
        }
    }
}
