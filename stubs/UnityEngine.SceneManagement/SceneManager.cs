// Stand-in for UnityEngine.SceneManagement: no scene files exist, so a scene is a name. LoadScene makes the named
// scene the active one at the next frame (as Unity does) and raises sceneLoaded, where a host builds that scene's
// objects; nothing is destroyed.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly int handle; // 1-based index into SceneManager.names; 0 = no scene
        internal Scene(int handle) { this.handle = handle; }
        public bool IsValid() => handle > 0;
        public string name => handle > 0 ? SceneManager.names[handle - 1] : null;
        public bool isLoaded => handle > 0 && SceneManager.loaded.Contains(handle);
        public bool Equals(Scene o) => handle == o.handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
    }

    public static class SceneManager
    {
        internal static readonly List<string> names = new List<string> { "" }; // the untitled start scene
        internal static readonly HashSet<int> loaded = new HashSet<int> { 1 };
        static Scene active = new Scene(1);

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => active;

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            var index = names.IndexOf(sceneName);
            if (index < 0) { names.Add(sceneName); index = names.Count - 1; }
            var scene = new Scene(index + 1);
            UnityEngine.Scene.Delay(0f, () =>
            {
                if (mode == LoadSceneMode.Single) { loaded.Clear(); active = scene; }
                loaded.Add(scene.handle);
                sceneLoaded?.Invoke(scene, mode);
            });
        }
    }
}
