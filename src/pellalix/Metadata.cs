/*
 * Opens the svf stream as a zip archive and reads its metadata.json entry, returning three vectors
 * keyed "BoundsMin", "BoundsMax" and "WorldUpVector". The bounds come from the minXYZ and maxXYZ
 * arrays under "world bounding box", and the up vector from "world up vector"."XYZ". Each JSON
 * number is narrowed to float.
 */
using System.IO;
using System.IO.Compression;

using System.Collections.Generic;

using System.Numerics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace pellalix
{
    public static class Metadata
    {
        public static System.Collections.Generic.Dictionary<string, Vector3> ExtractMetadata(MemoryStream svf)
        {
            System.Collections.Generic.Dictionary<string, Vector3> items =
                new System.Collections.Generic.Dictionary<string, Vector3>();

            ZipArchive archive = new ZipArchive(svf);

            // A missing entry makes GetEntry return null, so Open throws.
            using (Stream stream = archive.GetEntry("metadata.json").Open())
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    JObject json = JObject.Parse(reader.ReadToEnd());

                    JObject boundingBox = (JObject)json["metadata"]["world bounding box"];

                    JArray minXYZ = (JArray)boundingBox["minXYZ"];
                    JArray maxXYZ = (JArray)boundingBox["maxXYZ"];
                    // Only the first three elements of each array are read.
                    items.Add("BoundsMin", new Vector3((float)minXYZ[0], (float)minXYZ[1], (float)minXYZ[2]));
                    items.Add("BoundsMax", new Vector3((float)maxXYZ[0], (float)maxXYZ[1], (float)maxXYZ[2]));

                    JArray worldUp = (JArray)json["metadata"]["world up vector"]["XYZ"];
                    items.Add("WorldUpVector", new Vector3((float)worldUp[0], (float)worldUp[1], (float)worldUp[2]));
                }
            }

            return items;
        }

    }
}
