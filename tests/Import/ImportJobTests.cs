using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Wild;
using Xunit;

namespace Tests.Import
{
    // Jobs of the import screen's parts: the preview (ModelViewer), the file panel, and export of a space
    // through AssimpExporter to a file Debian's libassimp writes (the helper stand-in is stubs/native/ws_assimp_helper.c).
    public class ImportJobTests : IDisposable
    {
        /// <summary>
        /// A unique directory per test instance, so parallel runs don't share files.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "importtests-" + Guid.NewGuid().ToString("N"));

        public ImportJobTests()
        {
            Directory.CreateDirectory(dir);
            // Resets the player before each test as well as after, so every test starts from the
            // same state.
            Player.Reset();
        }

        public void Dispose()
        {
            Player.Reset();
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        static GameObject Cube(string name, Transform parent = null)
        {
            var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            cube.name = name;
            // Unity's bool conversion of the Transform: a null or destroyed parent leaves the cube
            // at the root.
            if (parent) cube.transform.SetParent(parent, false);
            return cube;
        }

        // The preview stands the model on its stage, frames it with the camera, takes a JPEG thumbnail and gives the
        // model back to its parent and pose when done.
        [Fact]
        public void PreviewFramesTheModelTakesAPictureAndGivesTheModelBack()
        {
            var viewer = new GameObject("viewer").AddComponent<ModelViewer>();
            int viewChanges = 0;
            viewer.OnViewChanged += () => viewChanges++;
            var parent = new GameObject("imports").transform;
            var model = Cube("model", parent);
            model.transform.localPosition = new Vector3(5, 6, 7);
            model.transform.localScale = new Vector3(2, 2, 2);

            viewer.SetDisplayMode(Importer.FileType.GLTF);
            viewer.SetModelUnits(Units.UnitTypes.CM);
            // 0.01 is metres per centimetre, the value modelSize must report.
            viewer.SetModelSize(Units.MetersPerUnit(Units.UnitTypes.CM));
            viewer.PlaceObject(model.transform);
            viewer.CenterCamera();

            Assert.Equal(ModelViewer.ViewMode.Model, viewer.currentViewMode);
            Assert.Equal(Prop.PropType.MODEL, viewer.currentMode);
            Assert.Same(model.transform, viewer.currentModel);
            // While previewed, the model is moved away from its own parent onto the viewer's
            // stage.
            Assert.NotSame(parent, model.transform.parent);
            Assert.Equal(0.01f, viewer.modelSize);
            // The bounds centre must sit near the middle of the viewport, and in front of the
            // camera (z > 0).
            Vector3 onScreen = viewer.currentCamera.WorldToViewportPoint(model.GetComponent<Renderer>().bounds.center);
            Assert.InRange(onScreen.x, 0.49f, 0.51f);
            Assert.InRange(onScreen.y, 0.49f, 0.51f);
            Assert.True(onScreen.z > 0);

            byte[] jpg = viewer.TakePicture(new Vector2Int(64, 64), false);
            // A JPEG starts with the SOI marker FF D8 and ends with the EOI marker FF D9.
            Assert.True(jpg.Length > 4 && jpg[0] == 0xFF && jpg[1] == 0xD8 && jpg[jpg.Length - 2] == 0xFF && jpg[jpg.Length - 1] == 0xD9);

            viewer.FinishWithModel(true);
            Assert.Null(viewer.currentModel);
            Assert.Same(parent, model.transform.parent);
            // FinishWithModel must bring back the local position and scale set before PlaceObject,
            // not only the parent.
            Assert.Equal(new Vector3(5, 6, 7), model.transform.localPosition);
            Assert.Equal(new Vector3(2, 2, 2), model.transform.localScale);
            Assert.False(viewer.currentCamera.enabled);

            viewer.SetDisplayMode(Prop.PropType.MATERIAL);
            Assert.Equal(ModelViewer.ViewMode.Material, viewer.currentViewMode);
            Assert.Equal(1, viewChanges);
        }

        // A click on the preview picks the material drawn at the triangle hit.
        [Fact]
        public void ColliderMaterialIsTheSubmeshMaterialOfTheTriangle()
        {
            var cube = Cube("two materials");
            var mesh = cube.GetComponent<MeshFilter>().sharedMesh;
            // A cube primitive has 12 triangles (36 indices). The first 6 indices, triangles 0 and
            // 1, become submesh 0, and the other 10 triangles submesh 1.
            int[] triangles = mesh.triangles;
            mesh.subMeshCount = 2;
            mesh.SetTriangles(triangles.Take(6).ToArray(), 0);
            mesh.SetTriangles(triangles.Skip(6).ToArray(), 1);
            var first = new Material(Shader.Find("Standard")) { name = "first" };
            var second = new Material(Shader.Find("Standard")) { name = "second" };
            cube.GetComponent<MeshRenderer>().sharedMaterials = new[] { first, second };
            // Raycast hits report a triangle index only on a MeshCollider, so the primitive's box
            // collider is replaced.
            UnityEngine.Object.DestroyImmediate(cube.GetComponent<Collider>());
            var collider = cube.AddComponent<MeshCollider>();
            collider.sharedMesh = mesh;

            Assert.Same(first, ModelViewer.ColliderMaterial(collider, 1));
            Assert.Same(second, ModelViewer.ColliderMaterial(collider, 2));
            // -1 is the triangle index of a hit without one, and it gives the first material.
            Assert.Same(first, ModelViewer.ColliderMaterial(collider, -1));
        }

        // The file panel answers its caller once: several chosen files come joined by the browser's separator;
        // files it doesn't list are refused; a cancel answers (true, "").
        [Fact]
        public void FilePanelAnswersOnceWithTheChosenFiles()
        {
            string answer = null;
            bool? canceled = null;
            var panel = FileBrowserExtensions.OpenFilePanel("File Importer", "", new[] { "png", "jpg" }, "Select File",
                (c, s) => { canceled = c; answer = s; }, true);
            panel.Modal();
            Assert.Same(panel, FileBrowserInstance.current);
            // A type outside the filter throws and leaves the panel open, so the later Submit
            // still answers.
            Assert.Throws<ArgumentException>(() => panel.Submit("/tmp/model.skp"));
            // "JPG" is accepted against the filter "jpg", so the extension match ignores case.
            panel.Submit("/tmp/a.png", "/tmp/b.JPG");
            Assert.False(canceled);
            Assert.Equal(new[] { "/tmp/a.png", "/tmp/b.JPG" }, answer.Split(new[] { FileBrowserInstance.Separator }, StringSplitOptions.None));
            // Answering closes the panel, so the next panel can become current.
            Assert.Null(FileBrowserInstance.current);

            var save = FileBrowserExtensions.SaveFilePanel("Export to", "Export space", null, "space", new[] { "obj" }, null,
                (c, s) => { canceled = c; answer = s; });
            save.Cancel();
            Assert.True(canceled);
            Assert.Equal("", answer);
        }

        // Export of a space (export2): the hierarchy goes through the assimp helper into an OBJ file that libassimp writes.
        [Fact]
        public void ExportWritesTheSpaceToAnObjFile()
        {
            UnityThread.initUnityThread();
            var root = new GameObject("space");
            var cube = Cube("box", root.transform);
            cube.transform.localPosition = new Vector3(1, 0, 0);
            string path = Path.Combine(dir, "space.obj");

            new AssimpExporter().Export(root.transform, "obj", path);

            Assert.True(File.Exists(path));
            string[] lines = File.ReadAllLines(path);
            Assert.Contains(lines, l => l.StartsWith("# File produced by Open Asset Import Library"));
            // assimp's OBJ writer lists each distinct position/normal once: the cube's 24 vertices are its 8 corners
            // (moved by the node's transform) and 6 normals; the faces name the mesh's material, not the node
            var corners = lines.Where(l => l.StartsWith("v ")).Select(l => l.Split(' ').Skip(1).Select(x => float.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray()).ToList();
            Assert.Equal(8, corners.Count);
            Assert.Equal(8, corners.Select(c => (c[0], c[1], c[2])).Distinct().Count());
            Assert.All(corners, c => Assert.True((c[0] == 0.5f || c[0] == 1.5f) && Math.Abs(c[1]) == 0.5f && Math.Abs(c[2]) == 0.5f));
            Assert.Equal(6, lines.Count(l => l.StartsWith("vn ")));
            Assert.Equal(12, lines.Count(l => l.StartsWith("f ")));
            Assert.Contains(lines, l => l.StartsWith("usemtl " + cube.GetComponent<MeshRenderer>().sharedMaterial.name + "_"));
        }

        // A format libassimp doesn't have: nothing is written and the export reports the error.
        [Fact]
        public void ExportToAnUnknownFormatWritesNothing()
        {
            UnityThread.initUnityThread();
            var root = new GameObject("space");
            Cube("box", root.transform);
            string path = Path.Combine(dir, "space.nope");

            new AssimpExporter().Export(root.transform, "nope", path);

            Assert.False(File.Exists(path));
        }
    }
}
