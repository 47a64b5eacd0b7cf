/*
 * Mock Unity objects that hold texture and material data in memory and can later be turned into
 * real Unity objects. Texture2D keeps pixel arrays per mip level, with level 0 in one array and
 * the higher levels in a jagged array. Each level's size comes from halving the base size, down to
 * a minimum of 1. Material records properties, keywords and tags in dictionaries and replays them
 * onto a new UnityEngine.Material in Construct. Object provides a null-as-false conversion and
 * destroy entry points for Material and other derived mocks, and an extension method lets code
 * call SetPixels32Mock on a real texture too.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Wild.Mock.Unity
{
    public class Texture2D : Texture
    {
        /// <summary>
        /// Level 0 pixels in row-major order, width * height entries long; null until the level is
        /// first written.
        /// </summary>
        private Color32[] colors32;
        /// <summary>
        /// Slot i holds mip level i + 1, so the outer array has mipmapCount - 1 slots; the inner
        /// arrays are created as each level is first written.
        /// </summary>
        private Color32[][] colors32mips;
        
        /// <summary>
        /// Counts halvings until the size reaches 0, which gives the number of mip levels: 256
        /// yields 9 (256, 128, ..., 1) and 5 yields 3 (5, 2, 1).
        /// </summary>
        private static int MipCount(int resolution)
        {
            var mips = 0;
            while (resolution > 0)
            {
                mips++;
                resolution = resolution >> 1;
            }

            return mips;
        }

        /// <summary>
        /// Shifts right by the level and clamps at 1, so each axis shrinks on its own: for 256x64
        /// at level 7, the width is 2 and the height is max(0, 1) = 1.
        /// </summary>
        private static int MipLevelResolution(int baseResolution, int mipLevel)
        {
            return Math.Max(baseResolution >> mipLevel, 1);
        }

        /// <summary>
        /// The DefaultValue attributes only carry metadata and are not C# optional parameters, so
        /// callers must pass all five arguments.
        /// </summary>
        public Texture2D(int width, int height, 
            [System.ComponentModel.DefaultValue("TextureFormat.RGBA32")]
            TextureFormat textureFormat, 
            [System.ComponentModel.DefaultValue("true")]
            bool mipChain,
            [System.ComponentModel.DefaultValue("false")]
            bool linear)
        {
            format = textureFormat;
            if (width <= 0 || height <= 0)
            {
                throw new ArgumentException(string.Format("Texture dimensions must be greater than 0 : {0}x{1}", width, height));
            }

            this.width = width;
            this.height = height;
            this.mipChain = mipChain;
            this.linear = linear;
            // The chain length follows the longer side, so a 256x64 texture has 9 levels; without
            // a chain, only level 0 exists.
            mipmapCount = mipChain ? MipCount(Math.Max(width, height)) : 1;
        }

        /// <summary>
        /// Recomputes the mip count for the new size and drops all stored pixels, so every level
        /// has to be written again; it returns true in every case.
        /// </summary>
        public bool Resize(int width, int height)
        {
            this.width = width;
            this.height = height;
            mipmapCount = mipChain ? MipCount(Math.Max(width, height)) : 1;
            colors32 = null;
            colors32mips = null;
            return true;
        }

        public int mipmapCount { get; protected set; }
        public TextureFormat format { get; protected set; }

        /// <summary>
        /// Copies a blockWidth by blockHeight block, stored row-major in colors, into the given
        /// level at (x, y), and creates that level's array on first use. Only ARGB32 and RGBA32
        /// textures store pixels; for any other format the call checks the mip level and then
        /// returns.
        /// </summary>
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors, int mipLevel = 0)
        {
            if (mipLevel < 0 || mipLevel >= mipmapCount)
            {
                throw new ArgumentException(string.Format("Invalid mip level for {0}x{1} texture : {2}", width, height, mipLevel));
            }

            // ReSharper disable once ConvertIfStatementToSwitchStatement
            if (format == TextureFormat.ARGB32 || format == TextureFormat.RGBA32)
            {
                // Assign pixels
                var mipWidth = MipLevelResolution(width, mipLevel);
                var mipHeight = MipLevelResolution(height, mipLevel);

                // Bounds are checked against the level's own size: for an 8x8 base at level 1
                // (4x4), a 2-wide block at x = 3 is rejected because 3 + 2 > 4.
                if (x < 0 || x + blockWidth > mipWidth
                 || y < 0 || y + blockHeight > mipHeight)
                {
                    throw new ArgumentException(string.Format("Block ({0}, {1})x({2}, {3}) lies outside of image {4}x{5}",
                                                              x, blockWidth, y, blockHeight, mipWidth, mipHeight));
                }

                Color32[] colorTarget;
                if (mipLevel == 0)
                {
                    // Level 0 is sized from the full width and height, which are also its level
                    // resolution.
                    colorTarget = colors32 ?? (colors32 = new Color32[width * height]);
                }
                else
                {
                    if (colors32mips == null)
                    {
                        colors32mips = new Color32[mipmapCount - 1][];
                    }

                    colorTarget = colors32mips[mipLevel - 1];
                    colorTarget = colorTarget ?? (colors32mips[mipLevel - 1] = new Color32[mipWidth * mipHeight]);
                }

                for (var row = y; row < y + blockHeight; row++)
                {
                    // Block row r starts at r * blockWidth in colors and lands at (y + r) *
                    // mipWidth + x; with mipWidth 4, a block placed at (1, 2) writes its first row
                    // from index 9.
                    Array.Copy(colors, (row - y) * blockWidth, colorTarget, row * mipWidth + x, blockWidth);
                }
            }
        }

        public void SetPixels32(Color32[] colors, int mipLevel=0)
        {
            // Writes the whole level as one block, so colors must hold at least that level's width
            // times height pixels, or Array.Copy throws.
            SetPixels32(0, 0, MipLevelResolution(width, mipLevel), MipLevelResolution(height, mipLevel), colors, mipLevel);
        }

        public Color32[] GetPixels32(int mipLevel=0)
        {
            if (mipLevel < 0)
            {
                throw new ArgumentException("mipLevel < 0");
            }
            // Level 0 returns the stored array itself, not a copy; higher levels are read from the
            // jagged array at mipLevel - 1.
            return mipLevel == 0 ? colors32 : colors32mips[mipLevel - 1];
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }

        public void ReleasePixels()
        {
            colors32 = null;
            colors32mips = null;
        }

        /// <summary>
        /// Stores the given array itself as the level's pixels, without copying and whatever the
        /// format, and requires exactly that level's pixel count: a 4x2 level needs 8 entries.
        /// </summary>
        public void SetPixels32Mock(Color32[] colors, int mipLevel=0)
        {
            if (mipLevel >= mipmapCount)
            {
                throw new ArgumentException(String.Format("Invalid mipLevel : {0}>={1}", mipLevel, mipmapCount));
            }
            if (mipLevel < 0)
            {
                throw new ArgumentException(String.Format("Invalid mipLevel : {0}", mipLevel));
            }
            var pWidth = MipLevelResolution(width, mipLevel);
            var pHeight = MipLevelResolution(height, mipLevel);
            if (colors.Length != pWidth * pHeight)
            {
                throw new Exception(String.Format("Input array is not expected length {0}x{1}!={2}", pWidth, pHeight, colors.Length));
            }
            if (mipLevel == 0)
            {
                colors32 = colors;
            }
            else
            {
                if (colors32mips == null)
                {
                    colors32mips = new Color32[mipmapCount - 1][];
                }
                colors32mips[mipLevel - 1] = colors;
            }
        }
    }

    public class Material : Object
    {
        /// <summary>
        /// The fixed property names that color and mainTexture read and write in the colour and
        /// texture dictionaries.
        /// </summary>
        private const String ColorKey = "_Color";
        private const String MainTexKey = "_MainTex";
        /// <summary>
        /// SetInt and SetFloat share this dictionary, so a name stored either way can be read back
        /// through both getters.
        /// </summary>
        private Dictionary<String, float> floatDict = new Dictionary<string, float>();
        private Dictionary<String, Color> colorDict = new Dictionary<String, Color>();
        private Dictionary<String, Texture> textureDict = new Dictionary<String, Texture>();
        private Dictionary<String, Vector4> vec4Dict = new Dictionary<String, Vector4>();
        /// <summary>
        /// Override tags are kept in a StringDictionary, whose keys are case-insensitive.
        /// </summary>
        private System.Collections.Specialized.StringDictionary overrideTags = new System.Collections.Specialized.StringDictionary();
        private HashSet<String> keywordSet = new HashSet<string>();
        public override String name { get; set; }
        public Shader shader;
        public bool enableInstancing;
        /// <summary>
        /// Stays null until renderQueue is assigned; Construct copies the value only when it has
        /// been set.
        /// </summary>
        private int? renderQueueVal;
        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public void SetOverrideTag(String tag, String val)
        {
            overrideTags[tag] = val;

        }
        
        public void SetInt(string s, int val)
        {
            floatDict[s] = val;
        }

        public int GetInt(string s)
        {
            // Casts the stored float back, truncating toward zero: after SetFloat("x", 2.7f),
            // GetInt("x") returns 2. Like the other getters here, reading a name that was never
            // set throws KeyNotFoundException.
            return (int) floatDict[s];
        }

        public void SetFloat(string s, float val)
        {
            floatDict[s] = val;
        }
        public float GetFloat(string s)
        {
            return floatDict[s];
        }

        public void SetVector(string s, Vector4 val)
        {
            vec4Dict[s] = val;
        }

        public Vector4 GetVector(string s)
        {
            return vec4Dict[s];
        }

        public void EnableKeyword(string keyword)
        {
            keywordSet.Add(keyword);
        }
        
        public void DisableKeyword(string keyword)
        {
            keywordSet.Remove(keyword);
        }

        public bool HasProperty(String s)
        {
            // Keywords and override tags are not part of this check.
            return floatDict.ContainsKey(s) || colorDict.ContainsKey(s) || textureDict.ContainsKey(s) || vec4Dict.ContainsKey(s);
        }

        public Color color
        {
            // Reading color before it has been set throws KeyNotFoundException.
            get => colorDict[ColorKey];
            set => colorDict[ColorKey] = value;
        }
        public Texture mainTexture
        {
            get => textureDict[MainTexKey];
            set => textureDict[MainTexKey] = value;
        }

        public int renderQueue
        {
            get
            {
                if (!renderQueueVal.HasValue)
                {
                    throw new Exception("MockMaterial renderQueue has not been set.");
                }
                return renderQueueVal.Value;
            }
            set => renderQueueVal = value;
        }
        

        /// <summary>
        /// Builds a real material from the shader found by the mock shader's name. It then copies
        /// the name, instancing flag and any render queue, followed by the floats (ints included),
        /// colours, vectors, override tags and keywords. Finally it passes each texture entry to
        /// textureProvider, together with the material and the property name.
        /// </summary>
        public UnityEngine.Material Construct(ITextureProvider textureProvider)
        {
            var material = new UnityEngine.Material(UnityEngine.Shader.Find(shader.name));
            material.name = name;
            material.enableInstancing = enableInstancing;
            if (renderQueueVal.HasValue)
            {
                material.renderQueue = renderQueueVal.Value;
            }
            
            foreach (KeyValuePair<string,float> keyValuePair in floatDict)
            {
                material.SetFloat(keyValuePair.Key, keyValuePair.Value);
            }
            foreach (KeyValuePair<string,Color> keyValuePair in colorDict)
            {
                material.SetColor(keyValuePair.Key, keyValuePair.Value);
            }
            foreach (KeyValuePair<string,Vector4> keyValuePair in vec4Dict)
            {
                material.SetVector(keyValuePair.Key, keyValuePair.Value);
            }
            foreach (System.Collections.DictionaryEntry entry in overrideTags)
            {
                material.SetOverrideTag((String) entry.Key, (String) entry.Value);
            }
            foreach (string keyword in keywordSet)
            {
                material.EnableKeyword(keyword);
            }

            foreach (KeyValuePair<string,Texture> keyValuePair in textureDict)
            {
                textureProvider.SetTexture(material, keyValuePair.Key, keyValuePair.Value);
            }

            return material;
        }
    }

    public static class UnityMockMaterialExtensions
    {
        /// <summary>
        /// Gives a real UnityEngine.Texture2D the same SetPixels32Mock call, forwarding to its
        /// SetPixels32, so one calling code path works with both the mock and the real type.
        /// </summary>
        public static void SetPixels32Mock(this UnityEngine.Texture2D unityTex, UnityEngine.Color32[] colors, int mipLevel=0)
        {
            unityTex.SetPixels32(colors, mipLevel);
        }
        
    }
    

    public abstract class Object
    {
        public abstract string name { get; set; }
        
        /// <summary>
        /// Object overloads no ==, so the comparison inside is a reference check and does not
        /// recurse; a null mock converts to false.
        /// </summary>
        public static implicit operator bool(Object obj) => obj != null;

        /// <summary>
        /// Dispatches to the overridable DestroyObject, which does nothing in this base class; a
        /// null obj throws NullReferenceException.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            obj.DestroyObject();
        }

        public static void Destroy(Object obj)
        {
            // Has no delay of its own; it does exactly what DestroyImmediate does.
            DestroyImmediate(obj);
        }

        public int GetInstanceID()
        {
            // Returns 0 for every instance.
            return 0;
        }

        internal virtual void DestroyObject()
        {
        }
    }
}
