/*
 * Builds Settings from the configured cache path and creates a web subdirectory beneath it,
 * setting webCachePath only when creation does not throw.
 */
using System;
using System.IO;
using Port.Parse;
using SimpleJSON;

namespace Port {
  internal class SettingsLogic {
    public Settings settings { get; private set; }

    internal SettingsLogic(Api api, ApiArgs args) {
      settings = new Settings();
      settings.cachePath = api.Cfg.CachePath;

      try {
        var webDir = Path.Combine(settings.cachePath, "web");
        Directory.CreateDirectory(webDir);
        settings.webCachePath = webDir;
      } catch (Exception) {
        // ignore cache directory creation error
      }
    }
  }
}
