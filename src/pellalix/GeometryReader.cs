/*
 * Reads one Geometry per entry and closes the reader when done. Each payload is a type byte, a
 * skipped 24-byte block, a uint16 primitive count, a pack name prefixed by a 7-bit length and a
 * 7-bit entity id.
 */
using System;
using System.IO;
using System.IO.Compression;

using System.Collections.Generic;

namespace pellalix
{
    public class Geometry
    {
        public int fragType = -1;
        public int primCount;
        public int packId;
        public int entityId;
        public string packName;
    }

    public class GeometryReader : BaseReader
    {
        public GeometryReader(string fileName) : base(fileName)
        {
        }

        public List<Geometry> ParseGeometry()
        {
            List<Geometry> geoms = new List<Geometry>();

            for (int i = 0; i < entryCount(); i++)
            {
                // Read the entry
                WType node = seekEntry(i);

                Geometry g = new Geometry();
                
                g.fragType = reader.ReadByte();

                //Skip Bounding Box
                reader.BaseStream.Seek(24L, SeekOrigin.Current);

                g.primCount = reader.ReadUInt16();

                string packName = reader.ReadString(reader.Read7BitEncodedInt());
                g.packName = packName;
                // The pack id is the text before the first dot, parsed as an int; for example,
                // "12.pf" gives 12, and a non-numeric prefix throws FormatException.
                g.packId = int.Parse(packName.Split('.')[0]);
                g.entityId = reader.Read7BitEncodedInt();
                
                geoms.Add(g);
            }

            reader.Close();

            return geoms;
        }
    }
}
