/*
 * Builds binary packs in memory and checks the readers that parse them: fragments with visibility,
 * ids and two transform encodings, geometry metadata that names a mesh pack, and OpenCTM meshes in
 * RAW form. PackWriter gives every test the same layout. Entry records an offset and starts one
 * entry, the test writes that entry's fields through the writer it returns, and Save appends the
 * entry offsets, the type table and their two positions before writing the file, gzipped if asked.
 * Each test instance works in its own temporary folder, which Dispose deletes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using pellalix;
using Xunit;

namespace Tests.Foundation
{
    // Writes SVF packs in the layout BaseReader reads: header, entries, then the entry and type tables.
    class PackWriter
    {
        /// <summary>
        /// Holds the whole pack until Save, because the tables at the end need every entry's
        /// offset.
        /// </summary>
        readonly MemoryStream body = new MemoryStream();
        readonly BinaryWriter w;
        /// <summary>
        /// The offset of each entry from the start of the pack, in the order Entry was called.
        /// </summary>
        readonly System.Collections.Generic.List<uint> entries = new System.Collections.Generic.List<uint>();
        /// <summary>
        /// Names for the type table; the uint passed to Entry is an index into this array.
        /// </summary>
        readonly string[] types;

        public PackWriter(string packType, params string[] typeNames)
        {
            w = new BinaryWriter(body, Encoding.ASCII);
            types = typeNames;
            // Header: the pack type's length as a 4-byte int, its ASCII bytes, then a 4-byte int
            // of 2.
            w.Write(packType.Length); w.Write(Encoding.ASCII.GetBytes(packType)); w.Write(2);
        }

        public BinaryWriter Entry(uint type)
        {
            // The offset is taken before the type is written, so it points at the entry's type
            // field.
            entries.Add((uint)body.Position);
            w.Write(type);
            return w;
        }

        /// <summary>
        /// These strings carry a 7-bit encoded length prefix, unlike the header's string, which has
        /// a fixed 4-byte length.
        /// </summary>
        public static void Str7(BinaryWriter w, string s) { w.Write7BitEncodedInt(s.Length); w.Write(Encoding.ASCII.GetBytes(s)); }

        public string Save(string dir, string name, bool gzip = false)
        {
            // The entry table starts right where the last entry ends.
            var entryPos = (uint)body.Position;
            w.Write7BitEncodedInt(entries.Count);
            foreach (var e in entries) w.Write(e);
            var typePos = (uint)body.Position;
            w.Write7BitEncodedInt(types.Length);
            // Each type row holds a class name built from a fixed prefix and the last dotted part
            // of t, then the full name t, then a 7-bit value of 1.
            foreach (var t in types) { Str7(w, "Autodesk.CloudPlatform." + t.Split('.').Last()); Str7(w, t); w.Write7BitEncodedInt(1); }
            // The two table offsets close the file as fixed 4-byte ints, so they sit at a known
            // distance from its end.
            w.Write(entryPos); w.Write(typePos);
            var path = Path.Combine(dir, name);
            using (var f = File.Create(path))
            {
                // With gzip the whole pack is compressed, trailer included.
                if (gzip) using (var z = new GZipStream(f, CompressionLevel.Fastest)) z.Write(body.ToArray());
                else f.Write(body.ToArray());
            }
            return path;
        }
    }

    public class PellaLixTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("pellalix").FullName;
        public void Dispose() => Directory.Delete(dir, true);

        [Fact]
        public void FragmentPackGivesVisibilityIdsAndEachTransformKind()
        {
            var pack = new PackWriter("Autodesk.CloudPlatform.FragmentList", "Autodesk.CloudPlatform.FragmentList");
            var e = pack.Entry(0);
            // A flag byte of 1 marks the fragment visible (the 0 below marks it hidden); material
            // 3 and geometry 7 follow as 7-bit ints.
            e.Write((byte)1); e.Write7BitEncodedInt(3); e.Write7BitEncodedInt(7);
            // Transform kind 2: a float scale of 2, quaternion floats ending in W = 1, then a
            // translation in doubles (1.5, -2, 3).
            e.Write((byte)2); e.Write(2f); e.Write(0f); e.Write(0f); e.Write(0f); e.Write(1f); e.Write(1.5); e.Write(-2.0); e.Write(3.0);
            // Six zero floats sit between the transform and the id, and the reader has to step
            // over them for the id to read as 300.
            for (var i = 0; i < 6; i++) e.Write(0f);
            // 300 needs two bytes in 7-bit form, so the id's variable-length read is covered too.
            e.Write7BitEncodedInt(300);
            e = pack.Entry(0);
            e.Write((byte)0); e.Write7BitEncodedInt(0); e.Write7BitEncodedInt(1);
            // Transform kind 3: nine floats of a 3×3 matrix, kept in the order they were written,
            // then a translation in doubles.
            e.Write((byte)3); for (var i = 0; i < 9; i++) e.Write((float)i); e.Write(1.0); e.Write(2.0); e.Write(3.0);
            for (var i = 0; i < 6; i++) e.Write(0f);
            e.Write7BitEncodedInt(5);

            // The pack is saved gzipped, and the reader, given only the path, still parses it.
            var frags = new FragmentReader(pack.Save(dir, "FragmentList.pack", gzip: true)).ParseFragments();

            Assert.Equal(2, frags.Count);
            Assert.True(frags[0].visible);
            Assert.Equal((3, 7, 300), (frags[0].materialId, frags[0].geometryId, frags[0].DbId));
            Assert.Equal(2f, frags[0].transform.scale.X);
            Assert.Equal(1f, frags[0].transform.quaternion.W);
            Assert.Equal((1.5, -2.0, 3.0), (frags[0].transform.translation.x, frags[0].transform.translation.y, frags[0].transform.translation.z));
            Assert.False(frags[1].visible);
            Assert.Equal(new float[] { 0, 1, 2, 3, 4, 5, 6, 7, 8 }, frags[1].transform.matrix);
            Assert.Equal(5, frags[1].DbId);
        }

        [Fact]
        public void GeometryAndMeshPacksGiveTheMeshOfEachFragment()
        {
            var geo = new PackWriter("Autodesk.CloudPlatform.GeometryMetadataList", "Autodesk.CloudPlatform.GeometryMetadata");
            var g = geo.Entry(0);
            // A zeroed 24-byte block, a primitive count of 1 as a ushort, the pack name "4.pf" and
            // the entity id 2; the pack id 4 appears only as the name's leading number.
            g.Write((byte)0); g.Write(new byte[24]); g.Write((ushort)1); PackWriter.Str7(g, "4.pf"); g.Write7BitEncodedInt(2);
            var geoms = new GeometryReader(geo.Save(dir, "GeometryMetadata.pf")).ParseGeometry();
            Assert.Equal((4, 2, 1, "4.pf"), (geoms[0].packId, geoms[0].entityId, geoms[0].primCount, geoms[0].packName));

            var mesh = new PackWriter("Autodesk.CloudPlatform.PackFile", "Autodesk.CloudPlatform.OpenCTM", "Autodesk.CloudPlatform.Lines");
            var m = mesh.Entry(0);
            m.Write(Encoding.ASCII.GetBytes("OCTM")); m.Write(5); m.Write(Encoding.ASCII.GetBytes("RAW")); m.Write((byte)0);
            // OpenCTM header after the magic, version 5 and "RAW" method: 3 vertices, 1 triangle,
            // 1 uv map, 0 attribute maps, flags 1, and an empty comment.
            m.Write(3); m.Write(1); m.Write(1); m.Write(0); m.Write(1); m.Write(0);
            // The RAW body: INDX with 3 indices, VERT with 9 floats, NORM with 9 floats, then TEXC
            // with its name, an empty file name and 6 uv floats.
            m.Write(Encoding.ASCII.GetBytes("INDX")); m.Write(0u); m.Write(1u); m.Write(2u);
            m.Write(Encoding.ASCII.GetBytes("VERT")); foreach (var v in new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }) m.Write(v);
            m.Write(Encoding.ASCII.GetBytes("NORM")); foreach (var v in new float[] { 0, 0, 1, 0, 0, 1, 0, 0, 1 }) m.Write(v);
            m.Write(Encoding.ASCII.GetBytes("TEXC")); m.Write(2); m.Write(Encoding.ASCII.GetBytes("uv")); m.Write(0);
            foreach (var v in new float[] { 0, 0, 1, 0, 0, 1 }) m.Write(v);
            // An entry of the second type with no body at all.
            mesh.Entry(1);
            var meshes = new MeshReader(mesh.Save(dir, "4.pf")).ParseMeshes();

            Assert.Equal(2, meshes.Length);
            Assert.Equal((3, 1), (meshes[0].vcount, meshes[0].tcount));
            Assert.Equal(new[] { 0, 1, 2 }, meshes[0].indices);
            Assert.Equal(1f, meshes[0].vertices[3]);
            Assert.Equal(1f, meshes[0].normals[2]);
            Assert.Equal("uv", meshes[0].uvs.Single().name);
            Assert.Equal(1f, meshes[0].uvs[0].uvs[2]);
            Assert.Null(meshes[1]); // a type other than OpenCTM is skipped
        }

        [Fact]
        public void AMeshPackWithAnotherMethodOrABadTableIsRefused()
        {
            var mesh = new PackWriter("Autodesk.CloudPlatform.PackFile", "Autodesk.CloudPlatform.OpenCTM");
            var m = mesh.Entry(0);
            // Method "MG1" in place of "RAW" is refused with NotSupportedException.
            m.Write(Encoding.ASCII.GetBytes("OCTM")); m.Write(5); m.Write(Encoding.ASCII.GetBytes("MG1")); m.Write((byte)0);
            for (var i = 0; i < 6; i++) m.Write(0);
            Assert.Throws<NotSupportedException>(() => new MeshReader(mesh.Save(dir, "1.pf")).ParseMeshes());

            var bad = Path.Combine(dir, "bad.pf");
            // An int of 4, "PACK" and an int of 1, then two trailing offsets of 65535 that point
            // far past the end of this 20-byte file, so the tables can't be read.
            File.WriteAllBytes(bad, new byte[] { 4, 0, 0, 0, (byte)'P', (byte)'A', (byte)'C', (byte)'K', 1, 0, 0, 0, 0xff, 0xff, 0, 0, 0xff, 0xff, 0, 0 });
            Assert.ThrowsAny<IOException>(() => new GeometryReader(bad));
        }
    }
}
