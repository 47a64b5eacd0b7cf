/*
 * Opens a file that may or may not be gzip-compressed, reads its header, then loads two tables
 * whose offsets sit in the file's last eight bytes: the absolute position of every entry and the
 * list of entry types. Subclasses walk the entries with entryCount and seekEntry, then read each
 * payload from the shared protected reader. All table parsing finishes in the constructor, before
 * any subclass method can run.
 */
using System;
using System.IO;
using System.IO.Compression;

using System.Numerics;
using System.Collections.Generic;

namespace pellalix
{
    public class BaseReader : IDisposable
    {
        private Stream stream;

        protected WBinaryReader reader;

        private List<uint> entries = new List<uint>();
        private List<WType> types = new List<WType>();

        public BaseReader(string fileName)
        {
            FileStream fileStream = File.Open(fileName, FileMode.Open);

            // Attempt to decompress the file
            try
            {
                // A non-gzip file fails inside CopyTo rather than here, and the catch then reads
                // the raw file instead.
                GZipStream decompressor = new GZipStream(fileStream, CompressionMode.Decompress);

                // Decompress into a buffer
                stream = new MemoryStream();
                decompressor.CopyTo(stream);

                // Close the file and the decompressor
                decompressor.Close();
                stream.Seek(0, SeekOrigin.Begin);
            } catch (Exception e)
            {
                // The seek is needed because the failed decompression attempt has already advanced
                // the file position.
                stream = fileStream;
                stream.Seek(0, SeekOrigin.Begin);
            }

            reader = new WBinaryReader(stream);

            // First are the type and version numbers
            int typeLength = reader.ReadInt32();
            string type = reader.ReadString(typeLength);
            int version = reader.ReadInt32();

            Console.WriteLine($"Type: {type}");
            Console.WriteLine($"Version: {version}");

            // Parse the entries
            ParseContent();
        }

        private void ParseContent()
        {
            // Saved so that the position just after the header is restored once both tables are
            // read.
            long saved = reader.BaseStream.Position;

            // The locations of the entries and types is at the end
            reader.BaseStream.Seek(reader.BaseStream.Length - 8, SeekOrigin.Begin);

            uint entryPos = reader.ReadUInt32();
            uint typePos = reader.ReadUInt32();

            // The entry table is a 7-bit count followed by that many uint32 absolute offsets; a
            // count of 3 takes one byte plus 12 bytes of offsets.
            reader.BaseStream.Seek(entryPos, SeekOrigin.Begin);

            // Get the entry contents
            int numEntries = reader.Read7BitEncodedInt();
            for (int i = 0; i < numEntries; i++)
            {
                entries.Add(reader.ReadUInt32());
            }

            // Seek to the types
            reader.BaseStream.Seek(typePos, SeekOrigin.Begin);

            // Get the type contents
            int numTypes = reader.Read7BitEncodedInt();
            for (int i = 0; i < numTypes; i++)
            {
                // The initializer runs its reads in textual order, which matches the file: two
                // strings, each prefixed by a 7-bit character count, then a 7-bit version.
                types.Add(new WType
                {
                    name = reader.ReadString(reader.Read7BitEncodedInt()),
                    typename = reader.ReadString(reader.Read7BitEncodedInt()),
                    version = reader.Read7BitEncodedInt()
                });
            }

            Console.WriteLine($"Entries: {entries.Count}");
            foreach (WType type in types)
            {
                Console.WriteLine($"Name: {type.name} Type: {type.typename} Version: {type.version}");
            }

            // Seek back to where we started
            reader.BaseStream.Seek(saved, SeekOrigin.Begin);
        }

        protected int entryCount()
        {
            return entries.Count;
        }

        /// <summary>
        /// Leaves the reader just after the entry's uint32 type index, so the next read is the
        /// payload's first byte. Returns null for an i past the end or for a type index outside the
        /// table; in the second case the stream has already moved four bytes into the entry.
        /// </summary>
        protected WType seekEntry(int i)
        {
            if (i >= entries.Count) return null;

            reader.BaseStream.Seek(entries[i], SeekOrigin.Begin);
            uint type = reader.ReadUInt32();
            if (type >= types.Count) return null;

            return types[(int)type];
        }

        private Vector3 getVector3D()
        {
            return new Vector3(
                (float)reader.ReadDouble(),
                (float)reader.ReadDouble(),
                (float)reader.ReadDouble());
        }

        private Quaternion getQuaternion()
        {
            return new Quaternion(
                reader.ReadSingle(),
                reader.ReadSingle(),
                reader.ReadSingle(),
                reader.ReadSingle());
        }

        private float[] getMatrix3x3()
        {
            List<float> values = new List<float>();
            for (int y = 0; y < 3; y++)
            {
                for (int x = 0; x < 3; x++)
                {
                    values.Add(reader.ReadSingle());
                }
            }
            return values.ToArray();
        }

        public void Close()
        {
            Dispose();
        }
        
        /// <summary>
        /// Closing the reader also closes the stream it wraps, so the stream is closed directly
        /// only when no reader exists. Clearing the tables makes entryCount return 0 afterwards.
        /// </summary>
        public void Dispose()
        {
            if (reader != null)
            {
                reader.Close();
                reader = null;
            }
            else if (stream != null)
            {
                stream.Close();
                stream = null;
            }

            entries.Clear();
            types.Clear();
        }
    }

    public class WBinaryReader : BinaryReader
    {
        public WBinaryReader(Stream baseStream) : base(baseStream) { }

        /// <summary>
        /// Each byte carries seven bits, and a set high bit means another byte follows; bytes 0x96
        /// 0x01 decode to 22 + 128 = 150.
        /// </summary>
        public new int Read7BitEncodedInt()
        {
            return base.Read7BitEncodedInt();
        }

        /// <summary>
        /// Reads len characters, not bytes, decoded with the reader's default UTF-8 encoding.
        /// </summary>
        public string ReadString(int len)
        {
            return new string(ReadChars(len));
        }
    }

    public class WType
    {
        public string name { get; set; }
        public string typename { get; set; }
        public int version { get; set; }
    }
}
