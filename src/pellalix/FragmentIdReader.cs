/*
 * Walks every entry and returns one integer per entry, in entry order, by skipping each payload's
 * leading fields and reading its trailing 7-bit value. The reader is closed when the walk ends, so
 * ParseFragmentIds works only once per instance.
 */
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;

namespace pellalix
{
    public class FragmentIdReader : BaseReader
    {
        public FragmentIdReader(string fileName) : base(fileName)
        {
        }

        public List<int> ParseFragmentIds()
        {
            List<int> ids = new List<int>();

            for (int i = 0; i < entryCount(); i++)
            {
                // Read the entry
                WType node = seekEntry(i);

                ids.Add(GetDbId());
            }

            reader.Close();

            return ids;
        }

        private int GetDbId()
        {
            byte tag = reader.ReadByte();
            int accelIndex = reader.Read7BitEncodedInt();
            int flags = reader.Read7BitEncodedInt();

            byte indexType = reader.ReadByte();
            // Type bytes 0 and 3 skip 24 bytes, 1 and 2 skip 40, and any other value skips
            // nothing.
            switch (indexType)
            {
                case 0:
                case 3:
                    reader.BaseStream.Seek(24, SeekOrigin.Current);
                    break;
                case 1:
                case 2:
                    reader.BaseStream.Seek(40, SeekOrigin.Current);
                    break;
            }

            // 24 bytes we don't need
            reader.BaseStream.Seek(24, SeekOrigin.Current);

            // Return the DbId
            return reader.Read7BitEncodedInt();
        }
    }
}
