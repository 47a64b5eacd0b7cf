/*
 * Builds a two-fragment SVF model on disk and checks that FileRegistry loads it into Unity
 * objects. SvfModel writes each part with PackWriter, ZipArchive and hand-written OpenCTM blocks,
 * and keeps every file's bytes in a dictionary. Each test constructs the model in its own temp
 * directory, registers a GameObjectStatus listener on the .svf path, and waits on the SDK until
 * loading finishes. AssertModel then checks the vertex and triangle counts, the up-axis rotation,
 * and each fragment's mesh, transform and colour. The constructor sets the static
 * Wildspace.fileRegistry, and tests in the "StandIn" collection run one after another, so they do
 * not share that static at the same time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Port;
using Tests.Foundation;
using Tests.Server;
using Wild;
using Wild.Assets;
using Xunit;

namespace Tests.Svf
{
    // An SVF model the way the Model Derivative service gives it: the .svf (a zip of manifest.json and metadata.json)
    // and beside it the fragment list, the geometry metadata, a mesh pack and the materials.
    class SvfModel
    {
        /// <summary>
        /// Each file's bytes, keyed by the name the manifest uses; a file the constructor writes to
        /// disk is also stored here.
        /// </summary>
        public readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();

        /// <summary>
        /// With withPack false the mesh pack is still built, but 0.pf is neither written nor
        /// stored, so the loader cannot find it beside the .svf.
        /// </summary>
        public SvfModel(string dir, bool withPack = true)
        {
            var frag = new PackWriter("Autodesk.CloudPlatform.FragmentList", "Autodesk.CloudPlatform.FragmentList");
            // fragment 0: geometry 0 (a triangle), material 0, translated by (1.5, -2, 3) and scaled by 2
            var e = frag.Entry(0);
            // The two 7-bit ints must match entry indexes: entry 0 of the geometry list and
            // material "0" in Materials.json.
            e.Write((byte)1); e.Write7BitEncodedInt(0); e.Write7BitEncodedInt(0);
            // Kind byte 2 is followed by one float (2, the scale AssertModel expects), four floats
            // 0,0,0,1, then the translation as three doubles.
            e.Write((byte)2); e.Write(2f); e.Write(0f); e.Write(0f); e.Write(0f); e.Write(1f); e.Write(1.5); e.Write(-2.0); e.Write(3.0);
            // Six floats, all zero.
            for (var i = 0; i < 6; i++) e.Write(0f);
            // The last int becomes the node's name, so AssertModel finds this fragment as "10".
            e.Write7BitEncodedInt(10);
            // fragment 1: geometry 1 (a quad), material 1, translated by (0, 0, 5)
            e = frag.Entry(0);
            e.Write((byte)1); e.Write7BitEncodedInt(1); e.Write7BitEncodedInt(1);
            // Kind byte 0 carries only the three translation doubles, so this node keeps its
            // default scale.
            e.Write((byte)0); e.Write(0.0); e.Write(0.0); e.Write(5.0);
            for (var i = 0; i < 6; i++) e.Write(0f);
            e.Write7BitEncodedInt(11);
            Add(dir, frag, "FragmentList.pack");

            var geo = new PackWriter("Autodesk.CloudPlatform.GeometryMetadataList", "Autodesk.CloudPlatform.GeometryMetadata");
            for (int i = 0; i < 2; i++)
            {
                var g = geo.Entry(0);
                // Every geometry entry points into 0.pf; the final int i picks entry i there, so
                // geometry 0 is the triangle and geometry 1 is the quad.
                g.Write((byte)0); g.Write(new byte[24]); g.Write((ushort)1); PackWriter.Str7(g, "0.pf"); g.Write7BitEncodedInt(i);
            }
            Add(dir, geo, "GeometryMetadata.pf");

            var mesh = new PackWriter("Autodesk.CloudPlatform.PackFile", "Autodesk.CloudPlatform.OpenCTM");
            // Counts come from the array lengths: 9 floats / 3 = 3 vertices and 3 indices / 3 = 1
            // triangle; the quad below gives 4 vertices and 2 triangles.
            Octm(mesh.Entry(0), new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, new uint[] { 0, 1, 2 });
            Octm(mesh.Entry(0), new float[] { 0, 0, 0, 1, 0, 0, 1, 1, 0, 0, 1, 0 }, new uint[] { 0, 1, 2, 0, 2, 3 });
            if (withPack) Add(dir, mesh, "0.pf");

            files["Materials.json"] = Encoding.UTF8.GetBytes(
                "{\"materials\":{\"0\":" + Material(1, 0, 0) + ",\"1\":" + Material(0, 0, 1) + "}}");
            File.WriteAllBytes(Path.Combine(dir, "Materials.json"), files["Materials.json"]);

            var zip = new MemoryStream();
            // The archive writes its central directory when disposed, so the bytes are read only
            // after this block; leaveOpen keeps the MemoryStream open for that.
            using (var a = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                Entry(a, "manifest.json", "{\"name\":\"LMV Manifest\",\"assets\":[" +
                    "{\"id\":\"FragmentList.pack\",\"type\":\"Autodesk.CloudPlatform.FragmentList\",\"URI\":\"FragmentList.pack\"}," +
                    "{\"id\":\"GeometryMetadata.pf\",\"type\":\"Autodesk.CloudPlatform.GeometryMetadataList\",\"URI\":\"GeometryMetadata.pf\"}," +
                    "{\"id\":\"Materials.json\",\"type\":\"ProteinMaterials\",\"URI\":\"Materials.json\"}," +
                    "{\"id\":\"0.pf\",\"type\":\"Autodesk.CloudPlatform.PackFile\",\"URI\":\"0.pf\"}]}");
                // The up vector is +z, and AssertModel expects the model turned so that +z points
                // along Unity's +y.
                Entry(a, "metadata.json", "{\"metadata\":{\"world bounding box\":{\"minXYZ\":[0,0,0],\"maxXYZ\":[2,1,5]}," +
                    "\"world up vector\":{\"XYZ\":[0,0,1]}}}");
            }
            files["0.svf"] = zip.ToArray();
            File.WriteAllBytes(Path.Combine(dir, "0.svf"), files["0.svf"]);
        }

        /// <summary>
        /// PackWriter.Save returns the path of the file it wrote, and that file is read back into
        /// the dictionary.
        /// </summary>
        void Add(string dir, PackWriter p, string name) => files[name] = File.ReadAllBytes(p.Save(dir, name));

        static void Entry(ZipArchive a, string name, string text)
        {
            using (var w = new StreamWriter(a.CreateEntry(name).Open())) w.Write(text);
        }

        static string Material(float r, float g, float b) =>
            "{\"userassets\":[\"m\"],\"materials\":{\"m\":{\"transparent\":false,\"textures\":{},\"properties\":{\"colors\":" +
            "{\"generic_diffuse\":{\"values\":[{\"r\":" + r + ",\"g\":" + g + ",\"b\":" + b + ",\"a\":1}]}}}}}}";

        static void Octm(BinaryWriter m, float[] vertices, uint[] indices)
        {
            // The method name "RAW" plus a zero byte fills four bytes before the counts.
            m.Write(Encoding.ASCII.GetBytes("OCTM")); m.Write(5); m.Write(Encoding.ASCII.GetBytes("RAW")); m.Write((byte)0);
            // The four zero ints follow the vertex and triangle counts.
            m.Write(vertices.Length / 3); m.Write(indices.Length / 3); m.Write(0); m.Write(0); m.Write(0); m.Write(0);
            m.Write(Encoding.ASCII.GetBytes("INDX")); foreach (var i in indices) m.Write(i);
            m.Write(Encoding.ASCII.GetBytes("VERT")); foreach (var v in vertices) m.Write(v);
        }
    }

    [Collection("StandIn")]
    public class SvfLoaderTests : IDisposable
    {
        readonly StandIn si;
        readonly Sdk sdk;
        readonly FileRegistry registry = new FileRegistry();
        /// <summary>
        /// Each test gets a fresh directory, deleted recursively in Dispose.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("svf").FullName;

        public SvfLoaderTests(StandIn si)
        {
            this.si = si;
            sdk = new Sdk(si);
            registry.Initialize(sdk.api);
            Wildspace.fileRegistry = registry;
        }

        public void Dispose()
        {
            sdk.Dispose();
            Directory.Delete(dir, true);
        }

        GameObjectStatus Load(Func<GameObjectStatus.Callback, GameObjectStatus.ListenerHandle> listen)
        {
            GameObjectStatus status = null;
            // The callback keeps only the latest status, and the wait stops at the first one
            // marked finished.
            var handle = listen(s => status = s);
            Assert.True(handle);
            Assert.True(sdk.Until(() => status != null && status.finished), "the SVF did not finish loading");
            return status;
        }

        static void AssertModel(GameObjectStatus status)
        {
            Assert.True(status.ok, status.errorMsg);
            // The sum of both meshes: the quad's 4 vertices and 2 triangles plus the triangle's 3
            // vertices and 1 triangle.
            Assert.Equal(4 + 3, status.RawVertexCount);
            Assert.Equal(1 + 2, status.RawTriangleCount);

            var go = status.ImmediateInstantiate(false);
            // The instantiated root holds the model as its first child, and the fragments sit
            // under the model.
            var model = go.transform.GetChild(0);
            // the model's up (z) is turned to Unity's up (y)
            Assert.True(Vector3Near(new UnityEngine.Vector3(0, 1, 0), model.rotation * new UnityEngine.Vector3(0, 0, 1)));
            Assert.Equal(2, model.childCount);

            var triangle = model.Find("10");
            Assert.Equal(3, triangle.GetComponent<UnityEngine.MeshFilter>().sharedMesh.vertexCount);
            Assert.True(Vector3Near(new UnityEngine.Vector3(1.5f, -2f, 3f), triangle.localPosition));
            Assert.True(Vector3Near(new UnityEngine.Vector3(2f, 2f, 2f), triangle.localScale));
            // Material "0" was written with r=1, g=0, b=0, so the triangle's material must equal
            // Unity's red.
            Assert.Equal(UnityEngine.Color.red, triangle.GetComponent<UnityEngine.MeshRenderer>().sharedMaterial.color);

            var quad = model.Find("11");
            Assert.Equal(4, quad.GetComponent<UnityEngine.MeshFilter>().sharedMesh.vertexCount);
            Assert.Equal(6, quad.GetComponent<UnityEngine.MeshFilter>().sharedMesh.triangles.Length);
            Assert.True(Vector3Near(new UnityEngine.Vector3(0, 0, 5f), quad.localPosition));
            Assert.Equal(UnityEngine.Color.blue, quad.GetComponent<UnityEngine.MeshRenderer>().sharedMaterial.color);
        }

        static bool Vector3Near(UnityEngine.Vector3 a, UnityEngine.Vector3 b) => (a - b).magnitude < 1e-4f;

        [Fact]
        public void ALocalSvfLoadsIntoNodesWithTheirMeshesAndTransforms()
        {
            new SvfModel(dir);
            var status = Load(cb => registry.AddGameObjectListener(Path.Combine(dir, "0.svf"), false, cb));
            AssertModel(status);
        }

        [Fact]
        public void AMissingPackIsReportedNotThrown()
        {
            // a file that isn't beside the .svf is asked of the server as an asset: that takes a signed-in SDK
            var user = si.NewUser("svf");
            sdk.SignIn(user.name, user.password);
            // 0.pf is missing from disk, so the load ends failed rather than throwing, and the
            // error must name that file.
            new SvfModel(dir, withPack: false);
            var status = Load(cb => registry.AddGameObjectListener(Path.Combine(dir, "0.svf"), false, cb));
            Assert.True(status.failed);
            Assert.Contains("0.pf", status.error.ToString());
        }
    }
}
