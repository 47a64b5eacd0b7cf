// Stand-in for UnityEngine.PlayerPrefs (a JSON file under Application.persistentDataPath), Resources and AssetBundle
// (no built assets here: what a host registers through UnityEngine.StandIn.Assets, null otherwise) and TextAsset.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static readonly object gate = new object();
        static Dictionary<string, object> values;
        static string loadedFrom;

        // Unity writes the prefs on quit as well as on Save
        static PlayerPrefs() { Application.quitting += Save; }

        internal static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, object> Values
        {
            get
            {
                if (values != null && loadedFrom == FilePath) return values;
                loadedFrom = FilePath;
                values = new Dictionary<string, object>();
                if (!File.Exists(loadedFrom)) return values;
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(loadedFrom));
                    foreach (var p in doc.RootElement.EnumerateObject())
                    {
                        if (p.Value.TryGetProperty("int", out var i)) values[p.Name] = i.GetInt32();
                        else if (p.Value.TryGetProperty("float", out var f)) values[p.Name] = f.GetSingle();
                        else if (p.Value.TryGetProperty("string", out var s)) values[p.Name] = s.GetString();
                    }
                }
                catch (Exception e) when (e is JsonException || e is IOException || e is InvalidOperationException) { Debug.LogWarning("PlayerPrefs: can't read " + loadedFrom + ": " + e.Message); }
                return values;
            }
        }

        public static void SetInt(string key, int value) { lock (gate) Values[key] = value; }
        public static void SetFloat(string key, float value) { lock (gate) Values[key] = value; }
        public static void SetString(string key, string value) { lock (gate) Values[key] = value ?? ""; }
        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) { lock (gate) return Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue; }
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue) { lock (gate) return Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue; }
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) { lock (gate) return Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue; }
        public static bool HasKey(string key) { lock (gate) return Values.ContainsKey(key); }
        public static void DeleteKey(string key) { lock (gate) Values.Remove(key); }

        public static void Save()
        {
            lock (gate)
            {
                if (values == null) return;
                var path = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using var stream = new MemoryStream();
                using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
                {
                    w.WriteStartObject();
                    foreach (var pair in values)
                    {
                        w.WriteStartObject(pair.Key);
                        switch (pair.Value)
                        {
                            case int i: w.WriteNumber("int", i); break;
                            case float f: w.WriteNumber("float", f); break;
                            default: w.WriteString("string", (string)pair.Value); break;
                        }
                        w.WriteEndObject();
                    }
                    w.WriteEndObject();
                }
                var tmp = path + ".tmp";
                File.WriteAllBytes(tmp, stream.ToArray());
                File.Move(tmp, path, true);
            }
        }
    }

    public class TextAsset : Object
    {
        public TextAsset() : this("") { }
        public TextAsset(string text) { this.text = text ?? ""; }
        public string text { get; }
        public override string ToString() => text;
    }

    public static class Resources
    {
        public static Object Load(string path) => Load(path, typeof(Object));
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path, Type systemTypeInstance) => StandIn.Assets.Find(path, systemTypeInstance);
    }

    // a bundle is a named set of assets that a host registered (StandIn.Assets.RegisterBundle)
    public sealed class AssetBundle : Object
    {
        internal readonly Dictionary<string, Object> assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        internal static readonly List<AssetBundle> loaded = new List<AssetBundle>();
        internal AssetBundle() { }

        static AssetBundle Open(AssetBundle b)
        {
            if (b == null) return null;
            if (loaded.Contains(b)) { Debug.LogError($"The AssetBundle '{b.name}' can't be loaded because another AssetBundle with the same files is already loaded."); return null; }
            loaded.Add(b);
            return b;
        }
        public static AssetBundle LoadFromFile(string path) => Open(StandIn.Assets.BundleAt(path));

        // assets are found by their name or their path in the bundle
        Object[] Matching(string name, Type type) => assets.Where(a => a.Value && type.IsInstanceOfType(a.Value)
            && (string.Equals(a.Key, name, StringComparison.OrdinalIgnoreCase) || string.Equals(Path.GetFileNameWithoutExtension(a.Key), name, StringComparison.OrdinalIgnoreCase)))
            .Select(a => a.Value).ToArray();
        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
        public Object LoadAsset(string name, Type type)
        {
            if (!loaded.Contains(this)) throw new InvalidOperationException("This AssetBundle has been unloaded.");
            return Matching(name, type).FirstOrDefault();
        }
    }
}

namespace UnityEngine.StandIn
{
    // What the built player would carry in its Resources folders and asset bundles: whatever the host registers.
    public static class Assets
    {
        static readonly Dictionary<string, Object> resources = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, AssetBundle> bundles = new Dictionary<string, AssetBundle>();

        static string Key(string path) => (path ?? "").Replace('\\', '/').Trim('/');

        // path as Resources.Load takes it: relative to a Resources folder, without extension
        public static void RegisterResource(string path, Object asset) => resources[Key(path)] = asset;
        public static void RegisterText(string path, string text) => RegisterResource(path, new TextAsset(text) { name = Path.GetFileName(Key(path)) });
        public static void RegisterBundle(string filePath, string bundleName, IDictionary<string, Object> assets)
        {
            var b = new AssetBundle { name = bundleName };
            foreach (var a in assets) b.assets[a.Key] = a.Value;
            bundles[Path.GetFullPath(filePath)] = b;
        }
        public static void Clear() { resources.Clear(); bundles.Clear(); AssetBundle.loaded.Clear(); }

        internal static Object Find(string path, Type type) => resources.TryGetValue(Key(path), out var o) && o && type.IsInstanceOfType(o) ? o : null;
        internal static AssetBundle BundleAt(string path) => path != null && bundles.TryGetValue(Path.GetFullPath(path), out var b) ? b : null;
    }
}
