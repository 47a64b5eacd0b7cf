/*
 * Collects the settings the SDK starts with into a mutable struct. The constructor gives every
 * member a default, detecting the OS and setting both app paths to empty strings rather than null.
 * Each Set method assigns one member and returns a copy of the struct. In a chain, later setters
 * change that copy and not the original variable, so the final returned value must be kept.
 * ReadCommandLine can then override Server from process arguments.
 */
using System;
using System.Collections.Concurrent;
using Port.Platform;
using Port.Worker;

namespace Port
{
  public struct ApiArgs
  {
    public Os os;
    public bool isEditor;
    public bool useLicensing;

    public ILogger Logger;
    public Modules loggerModules;
    public IStorage secureStorage;
    public string AuthKey;
    public bool DebugEnabled { get; set; }
    public IStorage SettingsStorage { get; set; }
    public string DeviceType { get; set; }
    public string Server { get; set; }
    public string cachePath { get; set; }
    public int websocketServerPort { get; set; }
    public string reportTo { get; set; }
    public string reportRelease { get; set; }
    public string reportEnvironment { get; set; }
    public bool reportDebug { get; set; }
    public string metricsTo { get; set; }
    public bool incrementalEdits { get; set; }
    public string appFilesPath;
    public string appCachePath;
    public ProvokeError provokeError { get; set; }
    public WorkerProfilingHooks workerProfHooks { get; set; }

    private const string API_VERSION_V1 = "v1";
    private const string API_VERSION_CURRENT = API_VERSION_V1;
    private string _apiVersion;
    /// <summary>
    /// Falls back to v1 whenever no version, or an empty one, is set, so a default struct still
    /// reports v1.
    /// </summary>
    public string ApiVersion {
      get { return string.IsNullOrEmpty(_apiVersion) ? API_VERSION_CURRENT : _apiVersion; }
      set { _apiVersion = value; }
    }

    /// <summary>
    /// Encodes the licensing flag as the string 1 or 0.
    /// </summary>
    internal string useLicensingChar { get { return useLicensing ? "1" : "0"; } }

    /// <summary>
    /// A struct constructor must assign every field, which is why members are listed even where the
    /// value equals the type default.
    /// </summary>
    public ApiArgs(ILogger logger) {
      os = Info.GetOs();
      isEditor = false;
      useLicensing = false;
      Logger = logger;
      loggerModules = Modules.None;
      secureStorage = null;
      _apiVersion = null;
      AuthKey = null;
      DebugEnabled = false;
      SettingsStorage = null;
      DeviceType = null;
      Server = null;
      cachePath = null;
      websocketServerPort = 0;
      reportTo = null;
      reportRelease = null;
      reportEnvironment = null;
      reportDebug = false;
      metricsTo = null;
      incrementalEdits = false;
      appCachePath = string.Empty;
      appFilesPath = string.Empty;
      provokeError = ProvokeError.None;
      workerProfHooks = null;
    }

    public ApiArgs SetOs(Os os) {
      this.os = os;
      return this;
    }

    public ApiArgs SetIsEditor(bool flag) {
      isEditor = flag;
      return this;
    }

    public ApiArgs SetLogger(ILogger logger) {
      Logger = logger;
      return this;
    }

    public ApiArgs SetSecureStorage(IStorage secureStorage) {
      this.secureStorage = secureStorage;
      return this;
    }

    public ApiArgs SetAuthKey(string authKey) {
      AuthKey = authKey;
      return this;
    }

    public ApiArgs SetDebugEnabled(bool on) {
      DebugEnabled = on;
      return this;
    }

    public ApiArgs SetStorage(IStorage storage) {
      SettingsStorage = storage;
      return this;
    }

    public ApiArgs SetDeviceType(string deviceType) {
      DeviceType = deviceType;
      return this;
    }

    public ApiArgs SetServer(string serverUrl) {
      Server = serverUrl;
      return this;
    }

    public ApiArgs SetWebsocketServerPort(int port) {
      websocketServerPort = port;
      return this;
    }

    /// <summary>
    /// Reads tokens until Next returns null and matches flags case-insensitively. -channel consumes
    /// and drops the token after it, -server takes the next token as Server, and any other token is
    /// ignored. Example: [-SERVER, host, -channel, x] sets Server to host and skips x.
    /// </summary>
    public ApiArgs ReadCommandLine(string[] args) {
      var reader = new Port.Parse.StringToken(args);
      var arg = reader.Next();
      while (arg != null) {
        switch (arg.ToLower()) {
          case "-channel":
            reader.Next(); // skip channel
            break;
          case "-server":
            Server = reader.Next();
            break;
        }
        arg = reader.Next();
      }
      return this;
    }
  }
}
