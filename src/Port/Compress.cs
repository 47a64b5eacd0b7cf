/*
 * Wraps GZip for in-memory byte arrays, strings and files, and adds a ZipArchive extension that
 * copies a file into a new entry. Each method reads through a fixed buffer of 4096 or 8192 bytes
 * and keeps copying until the source returns no more bytes.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Port
{
    static class Compress {
        public static byte[] CompressData(byte[] data) {
            if (data == null)
                return null;

            var compressedStream = new MemoryStream();
            // leaveOpen is true so the memory stream survives disposal of the GZip stream. The
            // GZip stream must be disposed first so it flushes its last compressed block and
            // footer before ToArray reads the bytes.
            using (var zipStream = new GZipStream(compressedStream, CompressionMode.Compress, true)) {
                zipStream.Write(data, 0, data.Length);
            }

            return compressedStream.ToArray();
        }

        public static byte[] DecompressData(byte[] data) {
            using (var zipStream = new GZipStream(new MemoryStream(data), CompressionMode.Decompress)) {
                using (var output = new MemoryStream()) {
                    var buffer = new byte[4096];

                    int read;
                    while ((read = zipStream.Read(buffer, 0, buffer.Length)) != 0) {
                        output.Write(buffer, 0, read);
                    }

                    var d = output.ToArray();
                    return d;
                }
            }
        }

        public static string DecompressAsString(byte[] data) {
            var d = DecompressData(data);
            if (d == null)
                return null;

            // Encoding.Default depends on the runtime, so the same bytes can decode to different
            // text on different platforms.
            return Encoding.Default.GetString(d);
         }

        public static void DecompressFile(string src, string dst) {
            // leaveOpen is false, so disposing the GZip stream also closes the source file stream.
            using (var decompressionStream = new GZipStream(new FileStream(src, FileMode.Open), CompressionMode.Decompress, false)) {
                using (var fileStream = new FileStream(dst, FileMode.Create)) {
                    byte[] buffer = new byte[4096];
                    int read;
                    while ((read = decompressionStream.Read(buffer, 0, buffer.Length)) > 0) {
                        fileStream.Write(buffer, 0, read);
                    }
                }
            }
        }
    }

    static class CompressionExtensions {
        public static ZipArchiveEntry CreateEntryFromFile(this ZipArchive destination, string sourceFileName, string entryName) {
            var entry = destination.CreateEntry(entryName, CompressionLevel.Optimal);
            using (var stream = entry.Open()) {
                using (var fs = System.IO.File.OpenRead(sourceFileName)) {
                    int bytes;
                    // 0x2000 gives an 8192-byte copy buffer.
                    var buffer = new byte[0x2000];
                    var fi = new FileInfo(sourceFileName);
                    // The copy is bounded by the length measured here. A 10000-byte file reads
                    // 8192 and then 1808 bytes, after which bufWidth reaches 0 and the loop stops.
                    // Bytes added to the file after this point are not copied, and an empty file
                    // yields an empty entry.
                    long restBytes = fi.Length;
                    int bufWidth = buffer.Length;
                    if (bufWidth > restBytes)
                        bufWidth = (int)restBytes;

                    while (bufWidth > 0 && (bytes = fs.Read(buffer, 0, bufWidth)) > 0) {
                        stream.Write(buffer, 0, bytes);
                        restBytes -= bytes;
                        bufWidth = buffer.Length;
                        if (bufWidth > restBytes)
                            bufWidth = (int)restBytes;
                    }
                }
            }

            return entry;
        }
    }
}
