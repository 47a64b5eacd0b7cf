/*
 * Reads one Mesh per entry into an array indexed by entry number, leaving null where the entry's
 * type name differs from the single supported one. A supported entry carries a fixed header, then
 * data whose layout the header's three-character method selects. Only "RAW" is handled; any other
 * method throws NotSupportedException out of ParseMeshes. The RAW body consists of tagged sections
 * sized by the header's vertex, triangle and UV counts.
 */
using System;
using System.IO.Compression;

using System.Collections.Generic;

namespace pellalix
{
    public class Mesh
    {
        public string fourcc;
        public int version;
        public string method;
        public int vcount;
        public int tcount;
        public int uvcount;
        public int attrs;
        public int flags;
        public string comment = string.Empty;
        public int[] indices;
        public float[] vertices;
        public float[] normals;
        public List<UVMap> uvs = new List<UVMap>();
    }

    public class UVMap
    {
        public string name = string.Empty;
        public string file = string.Empty;
        public float[] uvs;
    }

    public class MeshReader : BaseReader
    {
        public MeshReader(string fileName) : base(fileName)
        {
        }

        public Mesh[] ParseMeshes()
        {
            int numEntries = entryCount();
            Mesh[] meshes = new Mesh[numEntries];

            for (int entryId = 0; entryId < numEntries; entryId++)
            {
                WType entry = seekEntry(entryId);

                Mesh mesh = null;

                // It seems this is the only type of mesh (OCTM) but we do this just to be safe
                if (entry.typename == "Autodesk.CloudPlatform.OpenCTM")
                {
                    mesh = parseMeshOCTM();
                }
                else
                {
                    Console.WriteLine($"Unsupported type: {entry.typename}");
                }

                // Unsupported entries leave a null slot here, so callers must skip nulls.
                meshes[entryId] = mesh;
            }

            reader.Close();

            return meshes;
        }

        private Mesh parseMeshOCTM()
        {
            Mesh mesh = new Mesh();

            mesh.fourcc = reader.ReadString(4);

            mesh.version = reader.ReadInt32();

            mesh.method = reader.ReadString(3);
            reader.ReadByte();// Skip to 4 byte align

            mesh.vcount = reader.ReadInt32();
            mesh.tcount = reader.ReadInt32();
            mesh.uvcount = reader.ReadInt32();
            mesh.attrs = reader.ReadInt32();
            mesh.flags = reader.ReadInt32();
            mesh.comment = reader.ReadString(reader.ReadInt32());

            // The comparison is exact and case-sensitive.
            if (mesh.method == "RAW")
            {
                parseMeshRAW(mesh);
            } else
            {
                throw new NotSupportedException($"Unsupported mesh method: {mesh.method}");
            }

            return mesh;
        }

        /// <summary>
        /// Each section begins with a 4-character tag that is read but not checked, then fixed-size
        /// data. That data is 3×tcount uint32 indices and 3×vcount vertex floats, optionally
        /// followed by 3×vcount normals. Then, per UV map, come two int32-length strings plus
        /// 2×vcount floats. For vcount 4 and tcount 2, that is 6 indices, 12 vertex floats and 8
        /// floats per UV map.
        /// </summary>
        private void parseMeshRAW(Mesh mesh)
        {
            string fourcc = reader.ReadString(4);

            mesh.indices = new int[mesh.tcount * 3];
            for (int i = 0; i < mesh.tcount * 3; i++)
            {
                mesh.indices[i] = (int)reader.ReadUInt32();
            }

            fourcc = reader.ReadString(4);
            mesh.vertices = new float[mesh.vcount * 3];
            // Coordinates are stored interleaved, x, y, z per vertex.
            for (int i = 0; i < mesh.vcount * 3; i += 3)
            {
                mesh.vertices[i] = reader.ReadSingle();
                mesh.vertices[i + 1] = reader.ReadSingle();
                mesh.vertices[i + 2] = reader.ReadSingle();
            }

            // Normals exist only when flag bit 0 is set; otherwise mesh.normals stays null, so
            // consumers must check before use.
            if ((mesh.flags & 0x00000001) == 0x00000001)
            {
                fourcc = reader.ReadString(4);
                mesh.normals = new float[mesh.vcount * 3];
                for (int i = 0; i < mesh.vcount * 3; i++)
                {
                    mesh.normals[i] = reader.ReadSingle();
                }
            }
            
            for (int i = 0; i < mesh.uvcount; i++)
            {
                fourcc = reader.ReadString(4);

                UVMap map = new UVMap();
                map.name = reader.ReadString(reader.ReadInt32());
                map.file = reader.ReadString(reader.ReadInt32());
                map.uvs = new float[mesh.vcount * 2];
                for (int j = 0; j < mesh.vcount * 2; j++)
                {
                    map.uvs[j] = reader.ReadSingle();
                }

                mesh.uvs.Add(map);
            }
        }
    }
}
