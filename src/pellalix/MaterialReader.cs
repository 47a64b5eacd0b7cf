/*
 * Turns a JSON material library, optionally gzip-compressed, into a dictionary keyed by the
 * integer form of each top-level "materials" key. Every such entry holds its own "materials"
 * object, and "userassets"[0] names the one member whose properties CreateBasicMaterial reads. A
 * diffuse texture is found by following that member's first connection name to a sibling member.
 * Small helpers read colors, flags, scalars and URIs under a member's "properties" object, falling
 * back to defaults where the code provides them.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Numerics;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace pellalix
{
    public enum Channel
    {
        Aldebo = 0,
    }

    public enum MaterialType
    {
        Color = 0,
        Diffuse = 1,
    }

    public class Material
    {
        public MaterialType MaterialType;
        /// <summary>
        /// Stays opaque white unless CreateBasicMaterial reads a generic_diffuse color; a textured
        /// material keeps this value.
        /// </summary>
        public Vector4 Color = new Vector4(1.0f, 1.0f, 1.0f, 1.0f);

        public float Transparency = 0.0f;
        public float Roughness = 1.0f;
        public bool Metallic = false;

        public bool DoubleSided = false;
        public bool Transparent = false;

        public Texture BaseTexture;
    }

    /// <summary>
    /// GetTexture sets only Path, the two scales and the two repeat flags; offsets, rotation and
    /// factor keep these defaults.
    /// </summary>
    public class Texture
    {
        public string Path = string.Empty;

        public float OffsetX = 0.0f;
        public float OffsetY = 0.0f;
        public float Rotation = 0.0f;

        public float Factor = 1.0f;
        public float ScaleX = 1.0f;
        public float ScaleY = 1.0f;

        public bool RepeatX = false;
        public bool RepeatY = false;
    }

    public static class MaterialReader
    {
        public static Dictionary<int, Material> ParseMaterials(String fileName)
        {
            Dictionary<int, Material> materials = new Dictionary<int, Material>();

            FileStream fileStream = File.Open(fileName, FileMode.Open);

            // Attempt to decompress the file
            Stream stream;
            // A non-gzip file fails inside CopyTo and is then read raw from its start.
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

            StreamReader reader = new StreamReader(stream, Encoding.UTF8);
            JObject definition = JObject.Parse(reader.ReadToEnd());
            reader.Close();

            // Get the materials
            foreach (var prop in definition["materials"])
            {
                var fieldProp = (JProperty)prop;
                // Keys must be integer strings. A non-numeric key throws FormatException, and two
                // keys that parse to the same number, such as "1" and "01", make Add throw
                // ArgumentException.
                materials.Add(int.Parse(fieldProp.Name), CreateBasicMaterial((JObject)fieldProp.Value));
            }

            return materials;
        }

        /// <summary>
        /// Returns a default Material when no member's name matches userassets[0]. The matched
        /// member must contain a "textures" object for the lookup below to succeed.
        /// </summary>
        private static Material CreateBasicMaterial(JObject definition)
        {
            Material mat = new Material();

            string which = (string)definition["userassets"][0];
            foreach (var prop in definition["materials"])
            {
                JProperty definitionProp = (JProperty)prop;
                if (definitionProp.Name == which)
                {
                    JObject materials = (JObject)definitionProp.Value;

                    if (materials["textures"]["generic_diffuse"] != null)
                    {
                        JObject diffuse = (JObject)materials["textures"]["generic_diffuse"];
                        mat.MaterialType = MaterialType.Diffuse;
                        // GetTexture returns null when no sibling member carries the connection's
                        // name.
                        mat.BaseTexture = GetTexture(definition, (string)diffuse["connections"][0]);
                    }
                    else
                    {
                        mat.Color = GetColor(materials, "generic_diffuse");
                    }

                    mat.Metallic = GetFlag(materials, "generic_is_metal");
                    // Culling off, or the flag missing, makes the material double sided.
                    mat.DoubleSided = !GetFlag(materials, "generic_backface_cull");

                    // Transparent ends true only when this flag is true and generic_transparency
                    // exceeds zero; with the flag true and no scalar, the 0.0 default yields
                    // false.
                    bool transparent = (bool?)materials["transparent"] ?? false;
                    if (transparent)
                    {
                        float transparency = GetScalar(materials, "generic_transparency", 0.0f);
                        mat.Transparency = transparency;
                        transparent = transparency > 0.0f;
                    }
                    mat.Transparent = transparent;
                }
            }

            return mat;
        }

        /// <summary>
        /// Reads the first entry of the color's values as r, g, b, a. A missing color returns
        /// opaque white, but properties.colors itself must exist.
        /// </summary>
        private static Vector4 GetColor(JObject from, string which)
        {
            if (from["properties"]["colors"][which] != null)
            {
                JObject colors = (JObject)from["properties"]["colors"][which]["values"][0];
                return new Vector4(
                    (float)colors["r"],
                    (float)colors["g"],
                    (float)colors["b"],
                    (float)colors["a"]
                );
            }
            else
            {
                return Vector4.One;
            }
        }

        private static bool GetFlag(JObject from, string which)
        {
            // Returns false when the booleans group is missing, or when the named flag is missing
            // or null.
            return from["properties"]["booleans"] != null && ((bool?)from["properties"]["booleans"][which] ?? false);
        }

        private static float GetScalar(JObject from, string which, float defaultVal)
        {
            if (from["properties"]["scalars"] != null)
            {
                var scalar = from["properties"]["scalars"][which];
                if (scalar != null)
                {
                    // Only the first value is used.
                    return (float)scalar["values"][0];
                }
                else
                {
                    return defaultVal;
                }
            }
            else
            {
                return defaultVal;
            }
        }

        /// <summary>
        /// There is no fallback here: every level down to values[0] must be present.
        /// </summary>
        private static string GetUri(JObject from, string which)
        {
            return (string)from["properties"]["uris"][which]["values"][0];
        }

        private static Texture GetTexture(JObject definition, string which)
        {
            foreach (var prop in definition["materials"])
            {
                JProperty fieldProp = (JProperty)prop;
                if (fieldProp.Name == which)
                {
                    JObject value = (JObject)fieldProp.Value;
                    Texture texture = new Texture();

                    texture.Path = GetUri(value, "unifiedbitmap_Bitmap");
                    texture.ScaleX = GetScalar(value, "texture_UScale", 1.0f);
                    texture.ScaleY = GetScalar(value, "texture_VScale", 1.0f);

                    texture.RepeatX = GetFlag(value, "texture_URepeat");
                    texture.RepeatY = GetFlag(value, "texture_VRepeat");

                    return texture;
                }
            }

            return null;
        }
    }
}
