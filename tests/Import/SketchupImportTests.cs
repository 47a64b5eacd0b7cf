using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sketchup.Interop;
using Sketchup.Unity;
using UnityEngine.StandIn;
using Xunit;
using Mock = Wild.Mock.Unity;

namespace Tests.Import
{
    // A SketchUp model through the project's Converter (as SkpLoader runs it) on the SketchUpAPI2 stand-in
    // (stubs/native/sketchup_api.c), which reads a model from a small text file ("skpt", described there).
    public class SketchupImportTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "skptests-" + Guid.NewGuid().ToString("N"));

        public SketchupImportTests()
        {
            Directory.CreateDirectory(dir);
            Player.Reset();
        }

        public void Dispose()
        {
            Player.Reset();
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        string Write(string name, string text)
        {
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        const string Identity = "1 0 0 0 0 1 0 0 0 0 1 0";

        // A chair (a unit square, red in front) placed twice, once on a hidden layer, beside a glass triangle.
        const string Model = "skpt 1\n" +
            "model Test Model\n" +
            "layer 1 Walls\n" +
            "layer 0 Hidden Stuff\n" +
            "material 255 0 0 255 0 Red\n" +
            "material 0 0 255 128 1 Glass\n" +
            "definition 1 Chair\n" +
            "face 0 0 -1 0 4 0 0 0 1 0 0 1 1 0 0 1 0\n" +
            "end\n" +
            "face 1 1 1 0 3 0 0 0 2 0 0 0 2 0\n" +
            "instance 0 0 -1 0 " + Identity + " 10 0 0 1 chair one\n" +
            "instance 0 2 -1 0 " + Identity + " 20 0 0 1 chair two\n";

        static IEnumerable<global::Wild.Assets.Transform> Tree(global::Wild.Assets.Transform t)
        {
            yield return t;
            foreach (Wild.Assets.Transform child in t)
                foreach (var d in Tree(child))
                    yield return d;
        }

        [Fact]
        public void ConvertsFacesMaterialsLayersAndInstances()
        {
            var path = Write("chair.skpt", Model);
            var converter = Converter.StartConvert(path, Converter.ConvertOptions.LoadScene | Converter.ConvertOptions.LoadTopLevelInstancedComponents);
            try
            {
                var progress = new List<float>();
                converter.LoadModel(progress.Add, () => false, "Sketchup Model");

                Assert.Empty(converter.errors);
                var root = converter.modelObject;
                Assert.Equal("Test Model", root.name);
                var model = root.GetComponent<Mock.Sketchup.SketchupModel>();
                Assert.NotNull(model);
                Assert.Equal(new[] { "Layer0", "Walls", }, model.layerNames.Take(2));
                Assert.DoesNotContain("Hidden Stuff", model.layerNames);
                Assert.Single(model.componentDefinitions);
                Assert.Equal("Chair", model.componentDefinitions[0].name);
                Assert.NotEmpty(progress);

                // the scene holds the visible instance only, at SketchUp (10, 0, 0) = (-10, 0, 0) here (x mirrored, z up → y up)
                var scene = model.sceneObject;
                Assert.Equal("Scene", scene.name);
                var instances = Tree(scene.transform).Where(t => t.gameObject.GetComponent<Mock.Sketchup.SketchupComponentInstance>() != null).ToList();
                var chair = Assert.Single(instances);
                Assert.Equal("chair one", chair.gameObject.name);
                Assert.Equal(-10f, chair.localPosition.x, 4);
                Assert.Equal(0f, chair.localPosition.y, 4);
                Assert.Equal(0f, chair.localPosition.z, 4);
                Assert.Same(model.componentDefinitions[0], chair.gameObject.GetComponent<Mock.Sketchup.SketchupComponentInstance>().definition);

                // meshes: the square is two triangles, the triangle one; faces sit on their layer's node
                var meshes = Tree(root.transform).Select(t => t.gameObject.GetComponent<Mock.MeshFilter>()).Where(f => f != null).Select(f => f.sharedMesh).ToList();
                Assert.NotEmpty(meshes);
                Assert.Contains(meshes, m => m.vertices.Any(v => Math.Abs(v.z + 2) < 1e-4));
                Assert.Contains(Tree(scene.transform), t => t.gameObject.name == "Walls" && t.gameObject.GetComponent<Mock.NodeData>()?.layerIndex == 1);
                // the model lists its faces: the chair's (its definition's and its placed copy's) and the loose triangle's
                Assert.Equal(new[] { "Chair", "chair one", "Scene" }, model.faces.Select(f => f.gameObject.transform.parent.gameObject.name));

                // materials: red is opaque and red; glass is blended
                var materials = converter.GetMaterials();
                var red = Assert.Single(materials, m => m.name == "Red");
                Assert.Equal(1f, red.color.r, 3);
                Assert.Equal(0f, red.color.g, 3);
                Assert.Contains(materials, m => m.name.StartsWith("Glass"));
            }
            finally
            {
                Converter.EndConvert(converter);
            }
        }

        [Fact]
        public void MissingOrBadFilesAreRefusedWithTheSketchupResult()
        {
            var missing = Assert.Throws<SUResultException>(() => Converter.StartConvert(Path.Combine(dir, "none.skpt"), Converter.ConvertOptions.LoadScene));
            Assert.Equal(SUResult.SU_ERROR_SERIALIZATION, missing.result);

            var bad = Assert.Throws<SUResultException>(() => Converter.StartConvert(Write("bad.skpt", "skpt 1\nface 0 0 0 0 2 0 0 0\n"), Converter.ConvertOptions.LoadScene));
            Assert.Equal(SUResult.SU_ERROR_MODEL_INVALID, bad.result);

            var newer = Assert.Throws<SUResultException>(() => Converter.StartConvert(Write("new.skpt", "skpt 9\n"), Converter.ConvertOptions.LoadScene));
            Assert.Equal(SUResult.SU_ERROR_MODEL_VERSION, newer.result);
            Assert.Equal("This version of sketchup is not supported", newer.Message);

            // a refused file leaves no import in progress: the next one goes ahead
            var converter = Converter.StartConvert(Write("ok.skpt", Model), Converter.ConvertOptions.LoadScene);
            Converter.EndConvert(converter);
        }
    }
}
