/*
 * Turns a .gltf file with external buffer and image files into one binary GLB file. ToGlb runs
 * ExportGlb in a fixed order. Validate checks the input path, and Import parses the JSON and
 * collects the referenced files. Convert lays images, then buffers, into one 4-byte-aligned binary
 * range and rewrites buffers, asset, accessors, images and bufferViews to point into it. Export
 * writes the 12-byte header, the JSON chunk and the BIN chunk to the output file. Each step reads
 * lists filled by earlier ones, so the order cannot change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SimpleJSON;

namespace Wild.Gltf
{
    public static class Export
    {
        /// <summary>
        /// A fresh ExportGlb per call keeps the accumulated path and layout lists from carrying
        /// over between exports.
        /// </summary>
        public static Output ToGlb(Input i)
        {
            var exporter = new ExportGlb(i);
            exporter.Validate();
            exporter.Import();
            exporter.Convert();
            exporter.Export();
            return new Output() { filename = exporter._outputFile };
        }


        private class ExportGlb
        {
            /// <summary>
            /// Set by Export; ToGlb returns it to the caller.
            /// </summary>
            internal string _outputFile;

            Input _input;
            JSONNode _doc;
            /// <summary>
            /// File paths of external buffers and images in document order; entries without a uri
            /// are skipped, so positions here follow only the uri-bearing entries.
            /// </summary>
            readonly List<string> _bufferPaths = new List<string>();
            readonly List<string> _imagePaths = new List<string>();
            /// <summary>
            /// Offset and length of each file inside the single packed buffer, filled by PackBuffer
            /// and read by ConvertBufferViews, ConvertImages and GetBufferChunk.
            /// </summary>
            readonly List<EmbeddedFileInfo> _packedBufferInfo = new List<EmbeddedFileInfo>();
            readonly List<EmbeddedFileInfo> _packedImageInfo = new List<EmbeddedFileInfo>();
            readonly List<Accessor> _accessors = new List<Accessor>();
            readonly List<BufferView> _bufferViews = new List<BufferView>();

            public ExportGlb(Input i)
            {
                _input = i;
            }

            public void Validate()
            {
                if (String.IsNullOrEmpty(_input.gltf_file))
                {
                    throw new Exception("GLB export requires a GLTF file");
                }
            }

            /// <summary>
            /// Must run before Convert, since it sets _doc and the path lists that PackBuffer
            /// measures.
            /// </summary>
            public void Import()
            {
                string json = File.ReadAllText(_input.gltf_file);
                _doc = JSONNode.Parse(json);
                if (_doc == null)
                { 
                   throw new Exception("GLTF file could not be read");
                }

                ImportBufferViews("buffers", _bufferPaths);
                ImportBufferViews("images", _imagePaths);
            }

            /// <summary>
            /// Resolves each uri against the .gltf folder after percent-decoding, e.g.
            /// "tex%20a.png" next to model/scene.gltf becomes model/tex a.png. Paths that leave the
            /// folder or do not exist throw.
            /// </summary>
            void ImportBufferViews(string key, List<string> views)
            {
                string directory = Path.GetDirectoryName(_input.gltf_file);
                JSONNode array = _doc[key];
                if (array == null)
                {
                    return;
                }

                var nodes = (array as JSONArray);
                foreach (var val in nodes)
                {
                    JSONClass node = val as JSONClass;
                    JSONNode uri = node["uri"];
                    if (uri == null)
                    {
                        continue;
                    }

                    string filepath = Path.Combine(directory, Uri.UnescapeDataString(uri));
                    if (!IsInsideDirectory(directory, filepath))
                    {
                        throw new Exception("File is outside the model folder: " + filepath);
                    }

                    if (!File.Exists(filepath))
                    {
                        throw new Exception("Missing file: " + filepath);
                    }

                    views.Add(filepath);
                }
            }

            /// <summary>
            /// The root gets a trailing separator before the prefix test, so a sibling such as
            /// /a/model2/x.bin does not count as inside /a/model; case is ignored.
            /// </summary>
            private static bool IsInsideDirectory(string directory, string filepath)
            {
                string root = Path.GetFullPath(String.IsNullOrEmpty(directory) ? "." : directory);
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()) && !root.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                {
                    root += Path.DirectorySeparatorChar;
                }

                string full = Path.GetFullPath(filepath);
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// PackBuffer must run first because ConvertImages and ConvertBufferViews read the
            /// offsets it computes, and ConvertBufferViews reads the source bufferViews before
            /// replacing them.
            /// </summary>
            public void Convert()
            {
                PackBuffer();
                ConvertAsset();
                ConvertAccessors();
                ConvertImages();
                ConvertBufferViews();
            }

            /// <summary>
            /// Image views are placed in front of the original bufferViews, so each accessor index
            /// is shifted by the image count. With 2 images, an accessor pointing at view 0 now
            /// points at view 2. _accessors keeps only view, component type and type.
            /// </summary>
            void ConvertAccessors()
            {
                _accessors.Clear();
                int accessorBufferOffset = _imagePaths.Count;
                JSONNode acc = _doc["accessors"];
                JSONArray array = acc == null ? null : acc as JSONArray;
                if (array == null)
                {
                    throw new Exception("Accessors is not a JSON array");
                }

                foreach (var val in array)
                {
                    JSONClass node = val != null ? val as JSONClass : null;
                    if (node == null)
                    { 
                        throw new Exception("Accessor is not a JSON object");
                    }

                    JSONNode view = node["bufferView"];
                    if (view == null)
                    {
                        throw new Exception("Accessor does not contain bufferView");
                    }

                    // Setting AsInt changes the node inside _doc, so the exported JSON carries the
                    // shifted index.
                    view.AsInt += accessorBufferOffset;
                    JSONNode componentType = node["componentType"];
                    JSONNode accessorType = node["type"];
                    if (componentType == null || accessorType == null)
                    {
                        throw new Exception("Accessor does not contain componentType or type");
                    }

                    // NOTE: skipping all the rest
                    Accessor a = new Accessor();
                    a.bufferView = view.AsInt;
                    a.componentType = componentType.AsInt;
                    a.type = accessorType;
                    _accessors.Add(a);
                }
            }

            /// <summary>
            /// Replaces the whole asset object, discarding whatever the source asset held.
            /// </summary>
            void ConvertAsset()
            {
                JSONClass asset = new JSONClass();
                asset["generator"] = "WILD Wildspace gltf to glb converter 1.1";
                asset["version"] = "2.0";
                _doc["asset"] = asset;
            }

            /// <summary>
            /// Builds the final list: first one view per packed image, with target -1, then each
            /// original view moved into buffer 0 by adding its buffer's packed offset. A view at
            /// byteOffset 64 in a buffer packed at 1000 ends up at 1064.
            /// </summary>
            void ConvertBufferViews()
            {
                List<BufferView> src = ReadBufferViews();

                // process images
                foreach (EmbeddedFileInfo i in _packedImageInfo)
                {
                    BufferView v = new BufferView();
                    v.buffer = 0;
                    v.byteLength = i.length;
                    v.byteOffset = i.offset;
                    v.target = -1;
                    v.srcPath = i.path;
                    _bufferViews.Add(v);
                }

                // process bufferViews, update offsets
                foreach (BufferView v in src)
                {
                    EmbeddedFileInfo info = _packedBufferInfo[v.buffer];
                    v.byteOffset = info.offset + v.byteOffset;
                    v.buffer = 0; // only one buffer
                    _bufferViews.Add(v);
                }

                _doc["bufferViews"] = BufferViewsToJson(_bufferViews);
            }

            /// <summary>
            /// Gives each file an offset in one contiguous range, images first and then buffers,
            /// moving each start up to a multiple of 4. Images of 10 and 7 bytes sit at 0 and 12,
            /// so a following buffer starts at 20 (19 rounded up). The buffers array is replaced by
            /// one buffer of the total length.
            /// </summary>
            void PackBuffer()
            {
                int offset = 0;

                // all images first
                foreach (string imagePath in _imagePaths)
                {
                    FileInfo info = new FileInfo(imagePath);
                    int length = (int)info.Length;

                    // (4 - offset % 4) % 4 is 0 for aligned offsets; 10 gives 2 and 19 gives 1.
                    int alignment = (4 - (offset % 4)) % 4;
                    offset += alignment;

                    _packedImageInfo.Add(new EmbeddedFileInfo() { offset = offset, length = length, path = imagePath });
                    offset += length;
                }

                // all buffers must be contiguous in, to fit in the BIN chunk
                // must be 4 byte aligned for BIN chunk - but also must be aligned for buffers!
                foreach (string bufferPath in _bufferPaths)
                {
                    FileInfo info = new FileInfo(bufferPath);
                    int length = (int)info.Length;

                    // need to align buffer, this time on 4 bytes for BIN chunk
                    int alignment = (4 - (offset % 4)) % 4;
                    offset += alignment;

                    _packedBufferInfo.Add(new EmbeddedFileInfo() { offset = offset, length = length, path = bufferPath });
                    offset += length;
                }

            // The total ends at the last file's last byte; no trailing padding is counted.
            int total = offset;
                JSONArray array = new JSONArray();
                JSONClass buffer = new JSONClass();
                buffer["byteLength"].AsInt = total;
                // Index -1 appends to a SimpleJSON array.
                array[-1] = buffer;
                _doc["buffers"] = array;
            }

            /// <summary>
            /// Rebuilds images so each refers to a packed bufferView instead of a uri; other fields
            /// of the source image objects are not carried over. Files with an unknown extension
            /// get no entry. If no entry is produced, the original images array stays in _doc.
            /// </summary>
            void ConvertImages()
            {
                JSONArray images = new JSONArray();
                int viewOffset = 0; // image only

                // modify or remove images to reference buffer views
                foreach (EmbeddedFileInfo info in _packedImageInfo)
                {
                    string mimeType = GetImageMimeType(info.path);
                    if (String.IsNullOrEmpty(mimeType))
                    {
                        continue;
                    }

                    JSONClass image = new JSONClass();
                    image["bufferView"].AsInt = viewOffset++;
                    image["mimeType"] = mimeType;
                    images[-1] = image;
                }

                if (images.Count > 0)
                {
                    _doc["images"] = images;
                }
            }

            /// <summary>
            /// Missing fields stay 0. The first view that uses each buffer index is then tagged
            /// with that buffer's file path; srcPath is kept in memory only and never written to
            /// JSON.
            /// </summary>
            List<BufferView> ReadBufferViews()
            {
                JSONNode views = _doc["bufferViews"];
                JSONArray array = views == null ? null : views as JSONArray;
                if (array == null)
                {
                    throw new Exception("bufferViews is not a JSON array");
                }

                List<BufferView> bufferViews = new List<BufferView>();
                JSONNode val = null;

                foreach (var n in array)
                {
                    JSONClass node = n != null ? n as JSONClass : null;
                    if (node == null)
                    {
                        throw new Exception("bufferView is not a JSON object");
                    }

                    BufferView bv = new BufferView();
                    if ((val = node["buffer"]) != null)
                    {
                        bv.buffer = val.AsInt;
                    }
                    if ((val = node["byteLength"]) != null)
                    {
                        bv.byteLength = val.AsInt;
                    }
                    if ((val = node["byteOffset"]) != null)
                    {
                        bv.byteOffset = val.AsInt;
                    }
                    if ((val = node["target"]) != null)
                    {
                        bv.target = val.AsInt;
                    }

                    bufferViews.Add(bv);
                }

                for (int i = 0; i < _bufferPaths.Count; ++i)
                {
                    foreach (BufferView b in bufferViews)
                    {
                        if (b.buffer == i)
                        {
                            b.srcPath = _bufferPaths[i];
                            break;
                        }
                    }
                }
                return bufferViews;
            }

            JSONArray BufferViewsToJson(List<BufferView> src)
            {
                JSONArray array = new JSONArray();
                foreach (BufferView v in src)
                {
                    JSONClass view = new JSONClass();
                    view["buffer"].AsInt = v.buffer;
                    view["byteLength"].AsInt = v.byteLength;
                    view["byteOffset"].AsInt = v.byteOffset;
                    // Target 0 (absent in the source) and -1 (image views) are both left out of
                    // the JSON.
                    if (v.target > 0)
                    {
                        view["target"].AsInt = v.target;
                    }
                    array[-1] = view;
                }
                return array;
            }

            /// <summary>
            /// First accessor whose shifted bufferView equals the id, or null.
            /// </summary>
            Accessor AccessorForBufferView(int bufferViewId)
            {
                foreach (Accessor a in _accessors)
                {
                    if (a.bufferView == bufferViewId)
                    {
                        return a;
                    }
                }

                return null;
            }

            /// <summary>
            /// End of the last view in list order (its byteOffset plus byteLength), not the largest
            /// end among all views; 0 when empty.
            /// </summary>
            int GetBufferViewLength()
            {
                int length = 0;
                if (_bufferViews.Count > 0)
                {
                    BufferView v = _bufferViews[_bufferViews.Count - 1];
                    length = v.byteOffset + v.byteLength;
                }

                return length;
            }

            /// <summary>
            /// Extension match ignores case; other extensions and a null or empty path give null,
            /// which makes ConvertImages skip that image.
            /// </summary>
            static string GetImageMimeType(string path)
            {
                if (String.IsNullOrEmpty(path))
                {
                    return null;
                }

                string ext = System.IO.Path.GetExtension(path).ToLower();
                if (ext == ".gif")
                {
                    return "image/gif";
                }

                if (ext == ".jpg" || ext == ".jpeg")
                {
                    return "image/jpeg";
                }

                if (ext == ".png")
                {
                    return "image/png";
                }

                if (ext == ".tif" || ext == ".tiff")
                {
                    return "image/tiff";
                }

                if (ext == ".webp")
                {
                    return "image/webp";
                }

                return null;
            }

            /// <summary>
            /// Both chunks are built in memory, each starting with its own 8-byte length and type
            /// header. The header length field counts 12 bytes plus both whole chunk streams,
            /// padding included. The assembled stream is then copied to the file.
            /// </summary>
            public void Export()
            {
                Stream jsonChunk = GetJsonChunk();
                if (jsonChunk == null)
                {
                    throw new Exception("GLB exporter missing JSON stream");
                }

                Stream binChunk = GetBufferChunk();
                if (binChunk == null)
                {
                    throw new Exception("GLB exporter missing buffer stream");
                }

                ByteStream output = new ByteStream();
                output.WriteUint32(0x46546C67); // magic "glTF"
                output.WriteUint32(2); // version is 2
                output.WriteUint32((int)(12 + jsonChunk.Length + binChunk.Length));

                // Writing leaves each MemoryStream at its end, so it is rewound before copying.
                jsonChunk.Position = 0;
                CopyStreamTo(jsonChunk, output.stream);

                Console.WriteLine($"Write json size {jsonChunk.Length} current length {output.stream.Length}");
                Console.WriteLine("Starting bin chunk at " + output.stream.Position);

                binChunk.Position = 0;
                CopyStreamTo(binChunk, output.stream);

                // With no output path given, a random temp-folder name with its dot removed, plus
                // .glb, is used.
                _outputFile = _input.outputFile;
                if (String.IsNullOrEmpty(_outputFile))
                {
                    string path = System.IO.Path.GetTempPath();
                    string file = System.IO.Path.GetRandomFileName().Replace(".", String.Empty) + ".glb";
                    _outputFile = System.IO.Path.Combine(path, file);
                }
                // FileMode.Create overwrites an existing file at that path.
                using (FileStream stream = new FileStream(_outputFile, FileMode.Create, FileAccess.Write))
                {
                    output.stream.Position = 0;
                    CopyStreamTo(output.stream, stream);
                }
                Console.WriteLine("calc file length " + (12 + jsonChunk.Length + binChunk.Length) + " actual " + output.stream.Length);
            }

            /// <summary>
            /// Layout: padded length, type, UTF-8 JSON, then spaces up to a 4-byte boundary. 1001
            /// encoded bytes need 3 pad bytes, so the length field reads 1004. Pad measures the
            /// whole stream, whose 8-byte header does not move that boundary.
            /// </summary>
            Stream GetJsonChunk()
            {
                ByteStream chunk = new ByteStream();

                string json = _doc.ToJSON(0);
                byte[] encoded = Encoding.UTF8.GetBytes(json);
                int pad = ByteStream.CalculatePad(encoded.Length);
                chunk.WriteUint32(encoded.Length + pad);
                chunk.Write((uint)ChunkFormat.JSON);
                chunk.Write(encoded);
                chunk.Pad((byte)Pad.JSON);
                return chunk.stream;
            }

            /// <summary>
            /// Needs at least one buffer. The length field uses the end of the last buffer, which
            /// also covers the images placed before it, rounded up to 4.
            /// </summary>
            Stream GetBufferChunk()
            {
                if (_packedBufferInfo.Count < 1)
                {
                    throw new Exception("GLB exporter requires buffers");
                }

                ByteStream chunk = new ByteStream();
                EmbeddedFileInfo lastBuffer = _packedBufferInfo[_packedBufferInfo.Count - 1];
                int expectedLength = lastBuffer.offset + lastBuffer.length;
                int pad = ByteStream.CalculatePad(expectedLength);
                // will write all the buffers and images, adjust for alignment

                chunk.WriteUint32(expectedLength + pad);
                chunk.Write((uint)ChunkFormat.BIN);
                int actualLength = 0;
                foreach (EmbeddedFileInfo info in _packedImageInfo)
                {
                    // The gap to the planned offset must be 0 to 3 bytes and is filled with zeros;
                    // anything else means the layout is inconsistent and throws. With the
                    // PackBuffer offsets 0, 12 and 20, gaps of 0, 2 and 1 bytes are written.
                    int preload = info.offset - actualLength;
                    if (preload > 3 || preload < 0)
                    {
                        throw new Exception("Error in packed image layout");
                    }
                    // pad
                    if (preload > 0)
                    {
                        chunk.WriteN((byte)0, preload);
                    }
                    AppendFile(info.path, chunk.stream);
                    actualLength += preload + info.length;
                }
                foreach (EmbeddedFileInfo info in _packedBufferInfo)
                {
                    int preload = info.offset - actualLength;
                    if (preload > 3 || preload < 0)
                    {
                        throw new Exception("Error in packed buffer layout");
                    }
                    // pad
                    if (preload > 0)
                    {
                        chunk.WriteN((byte)0, preload);
                    }
                    AppendFile(info.path, chunk.stream);
                    actualLength += preload + info.length;
                }
                // Zero bytes bring the chunk, header included, to a multiple of 4, matching the
                // pad already counted in the length field.
                chunk.Pad((byte)Pad.BIN);
                return chunk.stream;
            }

            private static void AppendFile(string filepath, Stream stream)
            {
                using (FileStream src = new FileStream(filepath, FileMode.Open, FileAccess.Read))
                {
                    CopyStreamTo(src, stream);
                }
            }

            /// <summary>
            /// Copies from the source's current position to its end in blocks of bufferSize bytes;
            /// callers rewind memory streams first.
            /// </summary>
            public static void CopyStreamTo(Stream src, Stream dst, int bufferSize = 81920)
            {
                byte[] buffer = new byte[bufferSize];
                int read;
                while ((read = src.Read(buffer, 0, buffer.Length)) != 0)
                {
                    dst.Write(buffer, 0, read);
                }
            }

            private struct EmbeddedFileInfo
            {
                public int offset;
                public int length;
                public string path;
            }
        }

        /// <summary>
        /// Stride multiplies the component count of type by the byte size of componentType, e.g.
        /// VEC3 of float gives 3*4 = 12; a value missing from either table throws
        /// KeyNotFoundException.
        /// </summary>
        private class Accessor
        {
            public int bufferView;
            public int componentType;
            public string type;

            public long Stride()
            {
                return AttributeComponents[type] * ComponentSizeInBytes[componentType];
            }
        }

        /// <summary>
        /// target -1 marks an image view and 0 means the source gave none.
        /// </summary>
        private class BufferView
        {
            public int buffer;
            public int byteLength;
            public int byteOffset;
            public int target;
            public string srcPath;
            public int leading;
        }

        /// <summary>
        /// Little-endian writer over a MemoryStream; WriteUint32 and Write(uint) emit the same four
        /// bytes, low byte first, so 0x0102 becomes 02 01 00 00.
        /// </summary>
        class ByteStream
        {
            public MemoryStream stream { get { return _stream; } }

            public void Write(byte v)
            {
                _stream.WriteByte(v);
            }

            public void WriteUint32(int v)
            {
                _buffer[0] = (byte)v;
                _buffer[1] = (byte)(v >> 8);
                _buffer[2] = (byte)(v >> 16);
                _buffer[3] = (byte)(v >> 24);
                _stream.Write(_buffer, 0, 4);
            }

            public void Write(uint v)
            {
                _buffer[0] = (byte)(v);
                _buffer[1] = (byte)(v >> 8);
                _buffer[2] = (byte)(v >> 16);
                _buffer[3] = (byte)(v >> 24);
                _stream.Write(_buffer, 0, 4);
            }

            public void Write(byte[] b)
            {
                if (b != null)
                {
                    _stream.Write(b, 0, b.Length);
                }
            }

            public void WriteN(byte b, int count)
            {
                for (int i = 0; i < count; i++)
                {
                    _stream.WriteByte(b);
                }
            }

            public static int CalculatePad(Stream s, long alignment = 4)
            {
                return CalculatePad((int)s.Length, alignment);
            }

            /// <summary>
            /// Counts the bytes needed to reach the next multiple of alignment, stepping one at a
            /// time; 1001 with alignment 4 gives 3, and a non-positive alignment gives 0.
            /// </summary>
            public static int CalculatePad(int length, long alignment = 4)
            {
                if (alignment <= 0)
                {
                    return 0;
                }

                int pad = 0;
                while ((length % alignment) != 0)
                {
                    length += 1;
                    pad += 1;
                }
                return pad;
            }

            /// <summary>
            /// Pads the whole stream, not just the last write, to a multiple of alignment.
            /// </summary>
            public void Pad(byte padding, long alignment = 4)
            {
                while (_stream.Length % alignment != 0)
                {
                    _stream.WriteByte(padding);
                }
            }

            readonly MemoryStream _stream = new MemoryStream();
            readonly byte[] _buffer = new byte[32];
        }

        /// <summary>
        /// Byte size for each glTF componentType code, read by Accessor.Stride.
        /// </summary>
        internal static Dictionary<int, int> ComponentSizeInBytes = new Dictionary<int, int>()
        {
            { ComponentTypeByte, 1 },
            { ComponentTypeUByte, 1 },
            { ComponentTypeShort, 2 },
            { ComponentTypeUShort, 2 },
            { ComponentTypeFloat, 4 },
        };

        /// <summary>
        /// Component count for each accessor type string; matrices count every element, so MAT3 is
        /// 9.
        /// </summary>
        internal static Dictionary<string, int> AttributeComponents = new Dictionary<string, int>()
        {
            { "SCALAR", 1 },
            { "VEC2", 2 },
            { "VEC3", 3 },
            { "VEC4", 4 },
            { "MAT2", 4 },
            { "MAT3", 9 },
            { "MAT4", 16 },
        };

        const int ComponentTypeByte = 5120;
        const int ComponentTypeUByte = 5121;
        const int ComponentTypeShort = 5122;
        const int ComponentTypeUShort = 5123;
        const int ComponentTypeFloat = 5126;

        enum ChunkFormat : uint { JSON = 0x4E4F534A, BIN = 0x004E4942 };
        /// <summary>
        /// Chunk fill bytes: spaces after JSON text keep it parseable, and zeros fill the binary
        /// chunk.
        /// </summary>
        enum Pad : byte { JSON = (byte)' ', BIN = 0x00 };
    }
}
