// Stand-in for UnityEngine.Shader, Material, MaterialPropertyBlock, ComputeBuffer, Graphics, GL and RenderSettings:
// no GPU; property values, keywords and buffer contents are stored and read back. Shaders have no code here,
// so every shader the code names can be found, and a blit copies the pixels without running a shader.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Keeps shader state on the CPU: Material, MaterialPropertyBlock and the Shader globals each
    /// hold a Properties table keyed by the integer IDs from Shader.PropertyToID, so every name
    /// resolves to the same ID everywhere. Texture scale and offset share that table under the
    /// texture's name plus "_ST". Blit and DrawTexture hand the pixel work to RenderTexture, and
    /// DrawTexture passes along the single matrix GL keeps.
    /// </summary>
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> idNames = new List<string>();
        internal static readonly Properties globals = new Properties();

        Shader(string name) { this.name = name; }
        public int renderQueue { get; internal set; } = 2000;

        /// <summary>
        /// Any non-empty name yields a shader here, made on first use with queue 3000 if the name
        /// contains "Transparent" and 2000 otherwise; Unity returns null for a shader it cannot
        /// find and takes the queue from the shader's code.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (byName)
            {
                if (!byName.TryGetValue(name, out var s) || !s) byName[name] = s = new Shader(name) { renderQueue = name.Contains("Transparent") ? 3000 : 2000 };
                return s;
            }
        }
        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (ids.TryGetValue(name, out var id)) return id;
                idNames.Add(name);
                return ids[name] = idNames.Count;
            }
        }
        internal static string IDToName(int id) { lock (ids) return id > 0 && id <= idNames.Count ? idNames[id - 1] : null; }

        public static void SetGlobalMatrix(string name, Matrix4x4 value) => globals.Set(PropertyToID(name), value);
        public static void SetGlobalMatrix(int id, Matrix4x4 value) => globals.Set(id, value);
    }

    // named values of a material, property block or the shader globals
    internal sealed class Properties
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        internal readonly HashSet<string> keywords = new HashSet<string>();
        internal void Set(int id, object value) => values[id] = value;
        internal bool Has(int id) => values.ContainsKey(id);
        internal object Get(int id) => values.TryGetValue(id, out var v) ? v : null;
        internal float Float(int id) => Get(id) switch { float f => f, Vector4 v => v.x, _ => 0f };
        internal Vector4 Vector(int id) => Get(id) switch { Vector4 v => v, float f => new Vector4(f, f, f, f), _ => Vector4.zero };
        internal Texture Texture(int id) => Get(id) as Texture;
        internal void Clear() { values.Clear(); keywords.Clear(); }
        internal void CopyFrom(Properties other)
        {
            foreach (var pair in other.values) values[pair.Key] = pair.Value;
            keywords.UnionWith(other.keywords);
        }
    }

    public class Material : Object
    {
        internal readonly Properties properties = new Properties();
        Shader shaderValue;
        int renderQueueValue = -1;
        static readonly int colorId = Shader.PropertyToID("_Color"), mainTexId = Shader.PropertyToID("_MainTex");

        public Material(Shader shader)
        {
            if (ReferenceEquals(shader, null)) throw new ArgumentNullException(nameof(shader), "Creating a material requires a shader");
            shaderValue = shader;
            name = "";
            properties.Set(colorId, (Vector4)Color.white); // the shaders' default colour
        }
        public Material(Material source)
        {
            if (ReferenceEquals(source, null)) throw new ArgumentNullException(nameof(source));
            shaderValue = source.shaderValue;
            renderQueueValue = source.renderQueueValue;
            enableInstancing = source.enableInstancing;
            properties.CopyFrom(source.properties);
            foreach (var pair in source.tags) tags[pair.Key] = pair.Value;
            name = source.name;
        }

        internal override Object Copy() => new Material(this);
        public Shader shader { get => shaderValue; set => shaderValue = value; }
        public int renderQueue { get => renderQueueValue >= 0 ? renderQueueValue : shaderValue ? shaderValue.renderQueue : 2000; set => renderQueueValue = value; }
        public bool enableInstancing { get; set; }
        public Color color { get => GetColor(colorId); set => SetColor(colorId, value); }
        public Texture mainTexture { get => GetTexture(mainTexId); set => SetTexture(mainTexId, value); }
        public Vector2 mainTextureScale { get => GetTextureScale(mainTexId); set => SetTextureScale(mainTexId, value); }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>
        /// Reports whether a value has been stored under the ID, so a property set on any material
        /// counts and "_Color" is always present from the constructor; Unity answers from the
        /// properties the shader declares.
        /// </summary>
        public bool HasProperty(int nameID) => properties.Has(nameID);
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => properties.Set(nameID, value);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => properties.Float(nameID);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => (int)GetFloat(nameID);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => properties.Set(nameID, (Vector4)value);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => properties.Vector(nameID);
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => properties.Set(nameID, value);
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => properties.Vector(nameID);
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => properties.Set(nameID, value);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => properties.Texture(nameID);
        public void SetBuffer(string name, ComputeBuffer value) => properties.Set(Shader.PropertyToID(name), value);
        public void SetBuffer(int nameID, ComputeBuffer value) => properties.Set(nameID, value);

        // texture scale and offset live in the texture's "_ST" vector (xy scale, zw offset), as in Unity
        static int ST(int nameID) => Shader.PropertyToID(Shader.IDToName(nameID) + "_ST");
        Vector4 GetST(int nameID) => properties.Has(ST(nameID)) ? properties.Vector(ST(nameID)) : new Vector4(1, 1, 0, 0);
        public void SetTextureScale(string name, Vector2 value) => SetTextureScale(Shader.PropertyToID(name), value);
        public void SetTextureScale(int nameID, Vector2 value) { var st = GetST(nameID); properties.Set(ST(nameID), new Vector4(value.x, value.y, st.z, st.w)); }
        public Vector2 GetTextureScale(string name) => GetTextureScale(Shader.PropertyToID(name));
        public Vector2 GetTextureScale(int nameID) { var st = GetST(nameID); return new Vector2(st.x, st.y); }
        public void SetTextureOffset(string name, Vector2 value) => SetTextureOffset(Shader.PropertyToID(name), value);
        public void SetTextureOffset(int nameID, Vector2 value) { var st = GetST(nameID); properties.Set(ST(nameID), new Vector4(st.x, st.y, value.x, value.y)); }
        public Vector2 GetTextureOffset(string name) => GetTextureOffset(Shader.PropertyToID(name));
        public Vector2 GetTextureOffset(int nameID) { var st = GetST(nameID); return new Vector2(st.z, st.w); }

        public void EnableKeyword(string keyword) => properties.keywords.Add(keyword);
        public void DisableKeyword(string keyword) => properties.keywords.Remove(keyword);

        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        public void SetOverrideTag(string tag, string val) { if (string.IsNullOrEmpty(val)) tags.Remove(tag); else tags[tag] = val; }
        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (ReferenceEquals(mat, null)) throw new ArgumentNullException(nameof(mat));
            properties.Clear();
            properties.CopyFrom(mat.properties);
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Properties properties = new Properties();
        public void Clear() => properties.Clear();
        public void SetFloat(string name, float value) => properties.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => properties.Set(nameID, value);
        public float GetFloat(string name) => properties.Float(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => properties.Float(nameID);
        public void SetColor(string name, Color value) => properties.Set(Shader.PropertyToID(name), (Vector4)value);
        public void SetColor(int nameID, Color value) => properties.Set(nameID, (Vector4)value);
        public Color GetColor(string name) => properties.Vector(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => properties.Vector(nameID);
        public void SetBuffer(string name, ComputeBuffer value) => properties.Set(Shader.PropertyToID(name), value);
        internal MaterialPropertyBlock Copy() { var b = new MaterialPropertyBlock(); b.properties.CopyFrom(properties); return b; }
    }

    // a buffer of count * stride bytes, kept in memory
    public sealed class ComputeBuffer : IDisposable
    {
        byte[] data;
        readonly int stride;
        public ComputeBuffer(int count, int stride)
        {
            if (count <= 0) throw new ArgumentException("Attempting to create a zero length compute buffer", nameof(count));
            if (stride <= 0 || stride % 4 != 0) throw new ArgumentException("Stride must be a positive multiple of 4", nameof(stride));
            this.stride = stride;
            data = new byte[count * stride];
        }
        public void Dispose() => data = null;
        public void SetData(Array values) => SetData(values, 0, 0, values.Length);
        public void SetData(Array values, int managedBufferStartIndex, int computeBufferStartIndex, int count)
        {
            if (data == null) throw new ObjectDisposedException(nameof(ComputeBuffer));
            var size = System.Runtime.InteropServices.Marshal.SizeOf(values.GetType().GetElementType());
            if ((computeBufferStartIndex + count) * size > data.Length || managedBufferStartIndex + count > values.Length)
                throw new ArgumentException("ComputeBuffer.SetData() : Accessing more data than the buffer holds");
            var pin = System.Runtime.InteropServices.GCHandle.Alloc(values, System.Runtime.InteropServices.GCHandleType.Pinned);
            try { System.Runtime.InteropServices.Marshal.Copy(pin.AddrOfPinnedObject() + managedBufferStartIndex * size, data, computeBufferStartIndex * size, count * size); }
            finally { pin.Free(); }
        }
    }

    public static class Graphics
    {
        // copies the source's pixels (scaled to fit) into the destination; a material's shader is not run here
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, (Material)null);
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1)
        {
            var target = dest ?? RenderTexture.active;
            if (target == null || source == null) return;
            target.Fill(source);
        }
        public static void SetRenderTarget(RenderTexture rt) => RenderTexture.active = rt;
        public static void DrawTexture(Rect screenRect, Texture texture, Material mat = null, int pass = -1) => DrawTexture(screenRect, texture, new Rect(0, 0, 1, 1), 0, 0, 0, 0, Color.white, mat, pass);
        /// <summary>
        /// The four border arguments and the material are ignored here, so the whole source
        /// rectangle is stretched; Unity keeps those border pixels unscaled.
        /// </summary>
        public static void DrawTexture(Rect screenRect, Texture texture, Rect sourceRect, int leftBorder, int rightBorder, int topBorder, int bottomBorder, Color color, Material mat = null, int pass = -1)
        {
            var target = RenderTexture.active;
            if (target == null || texture == null) return;
            target.Draw(screenRect, texture, sourceRect, color, GL.matrix);
        }
    }

    // immediate-mode state: the matrices are kept (DrawTexture maps its rectangles through the projection)
    public static class GL
    {
        static readonly Stack<Matrix4x4> stack = new Stack<Matrix4x4>();
        internal static Matrix4x4 matrix = Matrix4x4.identity;
        public static bool sRGBWrite { get; set; }
        public static void PushMatrix() => stack.Push(matrix);
        public static void PopMatrix() => matrix = stack.Count > 0 ? stack.Pop() : Matrix4x4.identity;
        public static void LoadProjectionMatrix(Matrix4x4 mat) => matrix = mat;
    }

    // static batching merges meshes for drawing; there is no drawing here
    public static class StaticBatchingUtility
    {
        public static void Combine(GameObject staticBatchRoot) { }
    }

    // shader variants are compiled for a GPU; there is none here
    public sealed class ShaderVariantCollection : Object { }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
    }
}
