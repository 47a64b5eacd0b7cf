/*
 * Loads five JSON files, each optionally gzip-compressed, that together describe per-object
 * properties, and answers lookups by integer id. Offsets gives, for each id, where its run of
 * pairs starts in Avs. Avs is a flat list of alternating attribute and value indexes into Attrs
 * and Vals. EnumerateProperties decodes one id's run into (category, name, value) items, and the
 * public getters filter that list.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace pellalix
{
    class Attributes
    {
        public string name { get; set; }
        public string category { get; set; }
        public int data_type { get; set; }
        public string data_type_context { get; set; }
        public string description { get; set; }
        public string display_name { get; set; }
        public int flags { get; set; }
        public int precision { get; set; }
    }

    public class PropertyReader
    {
        private List<string> Ids;
        /// <summary>
        /// Offsets[id] counts pairs rather than Avs elements, hence the doubling in
        /// EnumerateProperties; Offsets[id + 1] marks where the next id's run begins.
        /// </summary>
        private List<int> Offsets;
        private List<int> Avs;
        private List<Attributes> Attrs;
        private List<string> Vals;

        public PropertyReader(string ids, string offsets, string avs, string attrs, string vals)
        {
            Ids = JsonConvert.DeserializeObject<List<string>>(LoadFile(ids));
            Offsets = JsonConvert.DeserializeObject<List<int>>(LoadFile(offsets));
            Avs = JsonConvert.DeserializeObject<List<int>>(LoadFile(avs));

            Attrs = new List<Attributes>();
            JArray ja = JArray.Parse(LoadFile(attrs));
            foreach(var tok in ja)
            {
                // Non-array tokens still add a null, so list positions stay aligned with the
                // attribute indexes stored in Avs. An Avs pair that points at such a null slot
                // throws when its category is read.
                if (tok is JArray arr)
                {
                    // Numeric fields are read as strings and then parsed, so a numeric token and a
                    // numeric string both work, but a null or non-numeric value throws.
                    Attrs.Add(new Attributes
                    {
                        name = (string)arr[0],
                        category = (string)arr[1],
                        data_type = int.Parse((string)arr[2]),
                        data_type_context = (string)arr[3],
                        description = (string)arr[4],
                        display_name = (string)arr[5],
                        flags = int.Parse((string)arr[6]),
                        precision = int.Parse((string)arr[7]),
                    });
                }
                else
                {
                    Attrs.Add(null);
                }
            }

            Vals = JsonConvert.DeserializeObject<List<string>>(LoadFile(vals));
        }

        public string GetName(int id)
        {
            return GetProperty(id, "name");
        }

        public string GetCategory(int id)
        {
            // The lookup matches the attribute name "Category" case-sensitively. Every occurrence
            // of the literal substring is then removed and the result trimmed. An id without the
            // property gives an empty string.
            return GetProperty(id, "Category").Replace("Revit", "").Trim();
        }

        public List<System.Collections.Generic.KeyValuePair<string, string>> GetProperties(int id)
        {
            var properties = new List<System.Collections.Generic.KeyValuePair<string, string>>();
            // Skips items whose category, not name, looks like "__name__": two underscores, word
            // characters, then two underscores.
            Regex dunderReg = new Regex("^__\\w+__$");

            foreach (Tuple<string, System.Collections.Generic.KeyValuePair<string, string>> item in EnumerateProperties(id))
            {
                if (dunderReg.Match(item.Item1).Success)
                {
                    continue;
                }

                properties.Add(item.Item2);
            }

            return properties;
        }

        private string GetProperty(int id, string name)
        {
            foreach (Tuple<string, System.Collections.Generic.KeyValuePair<string, string>> item in EnumerateProperties(id))
            {
                if (item.Item2.Key == name)
                {
                    return item.Item2.Value;
                }
            }

            // Also returned for an out-of-range id, since its list is empty.
            return string.Empty;
        }

        private List<Tuple<string, System.Collections.Generic.KeyValuePair<string, string>>> EnumerateProperties(int id)
        {
            List<Tuple<string, System.Collections.Generic.KeyValuePair<string, string>>> properties =
                new List<Tuple<string, System.Collections.Generic.KeyValuePair<string, string>>>();

            // Valid ids run from 1 to Offsets.Count - 2; id 0, negative ids and the last index
            // give an empty list. For Offsets [0, 0, 3, 5] and id 2, the loop covers Avs[6] to
            // Avs[9], which is two pairs.
            if (id > 0 && id < Offsets.Count - 1)
            {
                int startOffset = 2 * Offsets[id + 0];
                int endOffset = 2 * Offsets[id + 1];

                for (int i = startOffset; i < endOffset; i += 2)
                {
                    int attrId = Avs[i + 0];
                    int valueId = Avs[i + 1];

                    Attributes attribute = Attrs[attrId];
                    string value = Vals[valueId];

                    properties.Add(new Tuple<string, System.Collections.Generic.KeyValuePair<string, string>>(attribute.category, new System.Collections.Generic.KeyValuePair<string, string>(attribute.name, value)));
                }
            }

            return properties;
        }

        /// <summary>
        /// Returns the whole text of the file, decompressed when it is gzip data and otherwise read
        /// raw from the start. Disposing the StreamReader closes the stream it wraps.
        /// </summary>
        private string LoadFile(string file)
        {
            FileStream fileStream = File.Open(file, FileMode.Open);

            // Attempt to decompress the file
            Stream stream;
            try
            {
                GZipStream decompressor = new GZipStream(fileStream, CompressionMode.Decompress);

                // Decompress into a buffer
                stream = new MemoryStream();
                decompressor.CopyTo(stream);
                stream.Seek(0, SeekOrigin.Begin);

                // Close the file and the decompressor
                decompressor.Close();
                fileStream.Close();
            }
            catch (Exception e)
            {
                stream = fileStream;
                stream.Seek(0, SeekOrigin.Begin);
            }

            using (StreamReader reader = new StreamReader(stream))
            {
                string contents = reader.ReadToEnd();
                return contents;
            }
        }
    }
}
