/*
 * A worker job that writes part of a byte array to a file. The constructor only stores the
 * arguments, and Run creates the folder, writes the bytes and always reports Finished.
 */
using System.IO;
using Port.Worker;

namespace Port.IO
{
    /// <summary>
    /// Worker job: writes bytes (count 0 = all from offset) to dir/filename, creating the folder.
    /// </summary>
    public class WriteFileWork : Input
    {
        private readonly string dir;
        private readonly string filename;
        private readonly byte[] data;
        private readonly int offset;
        private readonly int count;

        /// <summary>
        /// A count of 0 or less means from offset to the end of data.
        /// </summary>
        public WriteFileWork(string dir, string filename, byte[] data, int offset, int count) : base(new ConstructArgs(null))
        {
            this.dir = dir;
            this.filename = filename;
            this.data = data;
            this.offset = offset;
            this.count = count;
        }

        public override Running Run(RunArgs args)
        {
            try
            {
                // Creates every missing folder on the path and does nothing if it already exists.
                Directory.CreateDirectory(dir);
                // FileMode.Create replaces any existing file, which is truncated before writing.
                using (var f = new FileStream(Path.Combine(dir, filename), FileMode.Create, FileAccess.Write))
                    f.Write(data, offset, count > 0 ? count : data.Length - offset);
            }
            catch (IOException e)
            {
                // Only IOException is logged here; any other exception propagates out of Run.
                Api.Logger.LogError("WriteFileWork " + filename + " error=" + e.Message);
            }
            // Finished is returned after a logged IO error as well, so callers can't tell success
            // from failure by this result.
            return Running.Finished;
        }
    }
}
