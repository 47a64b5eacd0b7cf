/*
 * Acts as the single entry point of the client library, wiring one instance to a worker thread
 * pool, a logger, storage, an MQTT client and a set of logic objects that each receive this
 * instance in their constructor. Public calls either forward to one of those logic objects, run
 * synchronously against the content cache, or queue a work item on the worker pool that reports
 * back through a callback. Content edits are expressed as command builders that are rendered,
 * queued for sending and processed locally. Logic objects raise the public events through the
 * internal Send and error methods here. The host must call Update repeatedly to drive the
 * lifecycle updaters, and Stop or Dispose to close it; the serializer registry, logger and current
 * instance are static and shared.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Threading;
using Port;
using Port.HttpPrivate;
using Port.MqttPrivate;
using Port.Msg;
using Port.Reporting;
using Port.Rest;
using Port.Worker;
using Port.Microservices2;
using Port.Operations;
using Port.Work;
using Port.Lifecycle;
using Port.Mqtt;
//using Port.Validation;
using Port.IO;
using SimpleJSON;
using Port.Exp;
//using Port.Render;
using Port.Log;
using Port.Parse;
using Port.Security;
using System.Diagnostics;
using Port.Metrics;

namespace Port
{
  public class Api : IWorkRunner, IDisposable
  {
    /// <summary>
    /// Holds the instance whose constructor finished last, until Stop sets it back to null.
    /// </summary>
    internal static Api staticapi = null;
    internal static bool DebugEnabled = false;
    /// <summary>
    /// Stays None against a production server; otherwise it takes the value from the constructor
    /// arguments.
    /// </summary>
    static ProvokeError _provokeError = ProvokeError.None;
    /// <summary>
    /// Static and assigned in the constructor before any logic object is built, so the static Log
    /// and HasLogTarget check for null to work before then.
    /// </summary>
    internal static ModuleLogger Logger = null;
    private Msg.Router _router = new Msg.Router();

    public delegate void HandleDeviceCommand(DeviceCommand resp);
    public event HandleDeviceCommand OnDeviceCommand;
    /// <summary>
    /// The null-conditional invoke makes raising with no subscribers a no-op; the same holds for
    /// the other internal raise methods below.
    /// </summary>
    internal void SendDeviceCommand(DeviceCommand cmd)
    {
      OnDeviceCommand?.Invoke(cmd);
    }

    public event LoginStateChanged OnLoginStateChanged;
    internal void SendLoginStateChanged(LoginState s)
    {
      OnLoginStateChanged?.Invoke(s);
    }
    public event ConnectionQualityChanged OnConnectionQualityChanged;
    internal void SendConnectionQualityChanged(ConnectionQuality previous, ConnectionQuality current)
    {
      OnConnectionQualityChanged?.Invoke(previous, current);
    }

    public event SerializationFormatError OnSerializationFormatError;
    public event UnauthorizedError OnUnauthorizedError;
    public event BeginOperation OnBeginOperation;
    public event EndOperation OnEndOperation;

    public Audio audio { get { return _audio; } }

    public ConnectionQuality connectionQuality { get { return _connectionQualityLogic.q; } }

    public bool connected { get; internal set; }
    /// <summary>
    /// The connection comes from the login logic's current state, so deviceid, user, userid and
    /// HasFeature all read whatever login state is current at the time of the call.
    /// </summary>
    public Connection connection { get { return _loginLogic.loginState.Connection; } }
    public ContentOperations content { get { return _contentOperations; } }
    public string deviceid { get { return connection.deviceid; } }
    public LoginState loginState { get { return _loginLogic.loginState; } }
    /// <summary>
    /// Cancelled by Stop, before the lifecycle is closed.
    /// </summary>
    internal readonly CancellationTokenSource cancellation = new CancellationTokenSource();
    private readonly CommandProcessor _commandProcessor = new CommandProcessor();
    /// <summary>
    /// Keyed by caller-chosen strings; SetExtension replaces any object already stored under the
    /// same key.
    /// </summary>
    private readonly Dictionary<string, IExtension> _extensions = new Dictionary<string, IExtension>();
    internal readonly Lifecycle.Manager lifecycle = new Lifecycle.Manager();

    /// <summary>
    /// Maps the bridge handed to callers back to the client it wraps, so RemoveMqttClient can close
    /// the right client from the bridge alone.
    /// </summary>
    private readonly Dictionary<IMqttClient, Mqtt.Client> _mqttClients = new Dictionary<IMqttClient, Mqtt.Client>();

    public Msg.Router msg { get { return _router; } }

    public People people { get { return _peopleLogic.People; } }
    public ICredentials rememberedLogin { get { return _loginLogic.rememberedLogin; } }
    public User user { get { return connection.user; } }
    /// <summary>
    /// Returns null rather than throwing when the connection has no user.
    /// </summary>
    public string userid { get { if (user != null) return user.userId; else return null; } }
    public string teamid { get { return _spaceLogic.teamid; } }

    public string serverUrl { get; private set; }

    internal readonly Microservices2.Client _microservices;

    public Settings settings { get { return _settingsLogic.settings; } }
    public Content space { get { return _spaceLogic.space; } }
    public string spaceid { get { return space.id; } }
    public string spacename { get { return space.name; } }

    public Team team { get { return _teamLogic.team; } }
    public Teams teams { get { return _teamLogic.teams; } }

    /// <summary>
    /// Resolves the current team's content id against the content cache, so the result is whatever
    /// FindContent returns for it, including null when it is not cached.
    /// </summary>
    public Content teamContent {
      get {
        return _contentLogic.FindContent(_teamLogic.team.contentid);
      }
    }

    public IList<Content> contentRoots { get { return _contentLogic.roots; } }
    public IReadOnlyTypedDocument spaceSession { get { return _spaceLogic.session; } }
    public IList<Content> spaceParents { get { return _spaceLogic.path; } }

    public double PersonUpdateFps { get { return _peopleLogic.UpdateFps; } set { _peopleLogic.UpdateFps = value; } }

    public delegate void HandleJsonCommand(string name, JSONNode n);
    public event HandleJsonCommand OnHandleJsonCommand;

    /// <summary>
    /// Adding a handler immediately replays the last stored response to that handler, so late
    /// subscribers still see the current state; the replayed value may be TeamLogic's initial
    /// lastResponse if no response has arrived yet. The null check covers subscriptions made while
    /// the constructor has not yet created TeamLogic.
    /// </summary>
    public event Action<TeamChangeResponse> OnTeamChangeRequested {
      add {
        TeamChangeDelegate += value;
        if (_teamLogic != null)
        {
          value(_teamLogic.lastResponse);
        }
      }
      remove {
        TeamChangeDelegate -= value;
      }
    }
    Action<TeamChangeResponse> TeamChangeDelegate;

    /// <summary>
    /// Stores the response before raising it, so a handler added later is replayed this same
    /// response through the add accessor above.
    /// </summary>
    internal void SendTeamChangeResponse(TeamChangeResponse resp) {
      if (_teamLogic != null) {
        _teamLogic.lastResponse = resp;
      }
      TeamChangeDelegate?.Invoke(resp);
    }

    /// <summary>
    /// Like the team event, a new handler is called at once with the current space id and session,
    /// but only when a space id is set.
    /// </summary>
    public event Action<string, IReadOnlyTypedDocument> OnSpaceSessionChange {
      add {
        SpaceSessionChangeDelegate += value;
        if (_spaceLogic != null && !string.IsNullOrEmpty(_spaceLogic.id))
        {
          value(_spaceLogic.id, _spaceLogic.session);
        }
      }
      remove {
        SpaceSessionChangeDelegate -= value;
      }
    }
    Action<string, IReadOnlyTypedDocument> SpaceSessionChangeDelegate;

    internal void SendSpaceSessionChange(string spaceid, IReadOnlyTypedDocument session)
    {
      SpaceSessionChangeDelegate?.Invoke(spaceid, session);
    }

    internal bool isProduction { get; private set; }
    /// <summary>
    /// Outside production, space data such as voice is sent only when the people list reports
    /// friends; against production it is always sent.
    /// </summary>
    internal bool shouldSendSpaceData {
      get {
        return isProduction || _peopleLogic.People.HasFriends();
      }
    }

    internal readonly SettingsOld Cfg;
    internal readonly IStorage secureStorage;
    internal readonly Worker.ThreadPool _worker;
    internal readonly Mqtt.TwClient _mqtt;
    internal readonly Port.Microservices2.Speech _speech;
    internal readonly ConnectionQualityLogic _connectionQualityLogic;
    internal readonly ContentLogic _contentLogic;
    internal readonly DocumentLogic _documentLogic;
    internal readonly FilesLogic _filesLogic;
    internal readonly HttpLogic _httpLogic;
    internal readonly IntegrationLogic _integrationLogic;
    internal readonly LockLogic _lockLogic;
    internal readonly LoggerLogic _loggerLogic;
    internal readonly LoginLogic _loginLogic;
    internal readonly OperationLogic _operationLogic;
    internal readonly PeopleLogic _peopleLogic;
    internal readonly ProgressLogic _progressLogic;
    internal readonly SearchLogic _searchLogic;
    internal readonly SettingsLogic _settingsLogic;
    internal readonly SpaceLogic _spaceLogic;
    internal readonly TeamLogic _teamLogic;
    private readonly DelayLogic _delayLogic;
    internal readonly Audio _audio;
    internal readonly IStorage _storage;
    private readonly LocalSocketLogic _localSocketLogic;
    internal readonly UrlBuilder urlBuilder;
    private readonly ContentOperations _contentOperations;
    private readonly Msg.Router.Channel<CrowdNotified> _crowdNotifiedChan;
    private readonly IReporter reporter;
    private readonly Collector collector;
    internal readonly string ApiVersion;

    /// <summary>
    /// The three registries are static and shared by every instance. A name maps to a serializer
    /// factory, and the byte id maps both ways, filled by RegisterSerializer.
    /// </summary>
    internal static readonly Dictionary<string, Func<ISerializer>> _registered = new Dictionary<string, Func<ISerializer>>();
    internal static readonly Dictionary<byte, string> _registeredIntToString = new Dictionary<byte, string>();
    internal static readonly Dictionary<string, byte> _registeredStringToInt = new Dictionary<string, byte>();

    /// <summary>
    /// Construction order matters: the logger is built before anything that may log, urlBuilder
    /// before HttpLogic which takes a URL from it, and every logic object before the worker is
    /// started, staticapi is set and the lifecycle is opened.
    /// </summary>
    public Api(ApiArgs args)
    {
      ApiVersion = args.ApiVersion;
      // The pool is created here but only started further down, once every logic object has been
      // built.
      _worker = new Worker.ThreadPool(this);
      Experimental.Logid = UuidGenerator.GetBase32(10);
      Rest.Ssl.AllowTrustedCertifications();
      // logger must be setup first
      Logger = Port.Log.Setup.Make(args.Logger, args.loggerModules, args);
      Cfg = new SettingsOld(args.os, args.appFilesPath, args.appCachePath);
      _settingsLogic = new SettingsLogic(this, args);
      DebugEnabled = args.DebugEnabled;
      _contentOperations = new ContentOperations(this);
      _storage = Port.StorageFactory.Make(args, Cfg);
      secureStorage = Port.StorageFactory.MakeSecure(args, Cfg);
      // The verified server URL decides isProduction, which in turn decides whether error
      // provoking is allowed; for example, a production URL forces ProvokeError.None whatever
      // args.provokeError holds.
      serverUrl = HttpLogic.VerifyServer(args.Server);
      isProduction = Url.IsProduction(serverUrl);
      Experimental.Initialize(serverUrl, args.incrementalEdits);
      _provokeError = isProduction ? ProvokeError.None : args.provokeError;
      reporter = new SentryWrapper(this, args, serverUrl);
      collector = new Collector(this, args, serverUrl);

      _mqtt = new TwClient(this, args);
      _microservices = new Microservices2.Client(this);
      _speech = new Microservices2.Speech(this, _microservices);

      string pendingLogText = "";
      _audio = new Audio(this);
      connected = false;
      urlBuilder = new UrlBuilder(serverUrl, args.ApiVersion);

      // Crowd notifications, both own and from peers, are delivered through this channel, and only
      // when a handler is attached to it.
      _crowdNotifiedChan = msg.GetChannel<CrowdNotified>("_crowdnotified");

      if (!string.IsNullOrEmpty(pendingLogText))
      {
        Logger.Log("defined flags:" + pendingLogText, Modules.None);
      }

      _progressLogic = new ProgressLogic(this);
      _connectionQualityLogic = new ConnectionQualityLogic(this);
      _contentLogic = new ContentLogic(this);
      _documentLogic = new DocumentLogic(this);
      _filesLogic = new FilesLogic(this);
      // Passing null to urlBuilder.From gives HttpLogic its base URL builder, which is why
      // urlBuilder is assigned first.
      _httpLogic = new HttpLogic(this, urlBuilder.From(null));
      _integrationLogic = new IntegrationLogic(this);
      _lockLogic = new LockLogic(this);
      _loggerLogic = new LoggerLogic(this);
      _loginLogic = new LoginLogic(this, args);
      _operationLogic = new OperationLogic(this);
      _peopleLogic = new PeopleLogic(this);
      _searchLogic = new SearchLogic(this);
      _spaceLogic = new SpaceLogic(this);
      _teamLogic = new TeamLogic(this, args);
      _delayLogic = new DelayLogic(this);
      _localSocketLogic = new LocalSocketLogic(this, args);

      // Party notifications arriving over MQTT are routed to MqttPeopleNotified, which drops those
      // sent by this device.
      _mqtt.router.PartyNotifiedFn = MqttPeopleNotified;

      _worker.Start(args.workerProfHooks);

      // Reads the environment variable into the shared fingerprint field; it is null when the
      // variable is not set.
      Port.Security.Fingerprint.local = Environment.GetEnvironmentVariable("BRILATO_LOCAL_FINGERPRINT");

      staticapi = this;

      // Opened only after staticapi points at this instance.
      lifecycle.Open(this);

      // RegisterSerializer is static, so it has to be called before constructing the instance to
      // avoid this message.
      if (_registered.Count < 1) {
          Logger.Log("Note: You have not called RegisterSerializer(), so calls to UpdatePersonData() will not work.", Modules.None);
      }
    }

    internal static ProvokeError ProvokeError {
      get { return _provokeError; }
    }

    /// <summary>
    /// Returns false before the logger exists instead of throwing.
    /// </summary>
    public static bool HasLogTarget(LogTargets t) {
      if (Logger == null)
        return false;
      return Logger.HasTarget(t);
    }

    public static void Log(string message)
    {
      Logger?.Log(message);
    }

    public static ILogger RemoteLogger { get; internal set; }

    /// <summary>
    /// Every name in names is registered with the same factory and byte id. For example
    /// RegisterSerializer(fn, 3, "a", "b") maps both "a" and "b" to fn and to 3, while id 3 maps
    /// back only to "b" because later names overwrite earlier ones in _registeredIntToString.
    /// Registering an existing name again replaces its entry.
    /// </summary>
    public static void RegisterSerializer(Func<ISerializer> fn, byte byteId, params string[] names)
    {
      foreach (var name in names)
      {
        _registered[name] = fn;
        _registeredIntToString[byteId] = name;
        _registeredStringToInt[name] = byteId;
      }
    }

    /// <summary>
    /// Calls the registered factory on every request and returns its result only when it is a T; an
    /// unknown name or a result of another type gives default(T), which is null for reference
    /// types. The cast goes through object because T is unconstrained.
    /// </summary>
    public static T CreateSerializer<T>(string name)
    {
      Func<ISerializer> fn;
      if (_registered.TryGetValue(name, out fn))
      {
        var serializer = fn();
        if (serializer is T)
        {
          return (T)(object)serializer;
        }
      }
      return default(T);
    }

    /// <summary>
    /// Sets a static value on ByteSerializer, so it affects every serializer in the process, not
    /// just this instance.
    /// </summary>
    public static void RegisterSerializerMagic(int magic)
    {
      ByteSerializer.Magic = magic;
    }

    /// <summary>
    /// Cancels the shared token first so running work can observe it, then clears staticapi, closes
    /// the lifecycle, and closes the logger last so the lifecycle log lines are still written.
    /// </summary>
    public void Stop()
    {
      cancellation.Cancel();
      if (Port.Api.Logger.Accept(Modules.lifecycle))
        Port.Api.Logger.Log("Sdk.Stop() 1");
      staticapi = null;
      lifecycle.Close();
      if (Port.Api.Logger.Accept(Modules.lifecycle))
        Port.Api.Logger.Log("Sdk.Stop() 2 - finished");
      Logger?.Close();
    }

    /// <summary>
    /// Registers the updater with the lifecycle manager, passing 0 as the second argument; it is
    /// called from Update.
    /// </summary>
    public void AddUpdater(IUpdater updater)
    {
      lifecycle.AddUpdater(updater, 0);
    }

    public void RemoveUpdater(IUpdater updater)
    {
      lifecycle.RemoveUpdater(updater);
    }

    /// <summary>
    /// Drives all lifecycle updaters once; the host is expected to call this repeatedly from its
    /// own loop.
    /// </summary>
    public void Update()
    {
      lifecycle.Update();
    }
    
    /// <summary>
    /// Turns a relative delay into an absolute deadline measured from DateTime.Now; for example
    /// 1500 yields a deadline 1.5 seconds from the call. No token source is passed, so DelayLogic
    /// decides which one is returned.
    /// </summary>
    public CancellationTokenSource RunDelayed(double milliseconds, Action<DelayParams> fn)
    {
      return RunDelayed(DateTime.Now.AddMilliseconds(milliseconds), fn, null);
    }

    /// <summary>
    /// Passing an existing token source lets several delayed calls share one cancellation; the
    /// returned source is whatever DelayLogic.Add gives back.
    /// </summary>
    public CancellationTokenSource RunDelayed(DateTime deadline, Action<DelayParams> fn, CancellationTokenSource cts = null)
    {
      return _delayLogic.Add(deadline, fn, cts);
    }

    public void SetExtension(string key, IExtension obj)
    {
      _extensions[key] = obj;
    }

    /// <summary>
    /// Queues a Downloader work item, whose only action on success is logging the downloaded file
    /// name.
    /// </summary>
    internal void DownloadFile(string assetid, string query = "")
    {
      Port.Api.Logger.Log("DOWNLOAD " + assetid);
      RunWork(new Downloader(this, assetid, query));
    }

    /// <summary>
    /// Returns null for a key that was never set.
    /// </summary>
    public IExtension GetExtension(string key)
    {
      IExtension ret;
      if (_extensions.TryGetValue(key, out ret))
      {
        return ret;
      }
      else
      {
        return null;
      }
    }

    /// <summary>
    /// Check to see if you are allowed to use a feature
    /// </summary>
    /// <param name="feature">The feature you would like to check for</param>
    /// <returns>Returns true if feature is enabled</returns>
    public bool HasFeature(string feature) {
      return connection.HasFeature(feature);
    }

    // deviceid null -> self, empty -> all
    public string GetDeviceRoute(string deviceid = null)
    {
      if (string.IsNullOrEmpty(deviceid))
      {
        deviceid = connection.deviceid;
      }
      return _peopleLogic.GetDeviceRoute(deviceid);
    }

    public void WakeUp() {
    }
    
    /// <summary>
    /// Only queues the item on the worker pool and returns at once; results arrive through the
    /// item's own callback.
    /// </summary>
    public void RunWork(Port.Worker.Input input)
    {
      _worker.Push(input);
    }

    // Support for legacy SendHiro() command
    public void RunCommands(string cmds, CommandFormat fmt = CommandFormat.Json)
    {
      try
      {
        var root = JSON.Parse(cmds) as JSONArray;
        var a = root[0] as JSONArray;
        if (a != null) {
          root = a;
        }
        foreach (var it in root)
        {
          JSONClass o = it as JSONClass;
          if (o == null)
          {
            continue;
          }
          var en = o.GetEnumerator();
          while (en.MoveNext())
          {
            var kv = en.Current;
            DoHandleJsonCommand(kv.Key, kv.Value);
          }
        }
      }
      catch (Exception ex)
      {
        Port.Api.Logger.LogError("RunCommands() invalid data: " + ex.Message);
        Report(new Report(ex));
      }
    }

    /// <summary>
    /// Only "login" and "logout" are handled here; logout is ignored when the login logic says
    /// logging out is not allowed, and every other key is passed to OnHandleJsonCommand
    /// subscribers.
    /// </summary>
    internal void DoHandleJsonCommand(string key, JSONNode data)
    {
      switch (key)
      {
        case "login":
          _loginLogic.BackwardsCompatibleLoginSuccess(data);
          break;
        case "logout":
          if (_loginLogic.canLogout)
            Disconnect();
          break;
        default:
          OnHandleJsonCommand?.Invoke(key, data);
          break;
      }
    }

    /* connection */

    public RequestLoginResponse Connect(ICredentials credentials, LoginOpts opts = new LoginOpts(), bool force = false)
    {
      return _loginLogic.RequestLogin(credentials, opts, force);
    }

    public void GeneratePin(Action<GeneratePinResponse> respFn)
    {
      RunWork(new GetPinRequest(this, null, respFn));
    }

    /// <summary>
    /// The pin response goes to the GeneratePinAndLogin helper rather than straight to respFn, and
    /// the helper's cancel source is returned so the caller can stop the combined flow.
    /// </summary>
    public CancellationTokenSource GeneratePinAndLogin(Action<GeneratePinResponse> respFn) {
      var impl = new Operations.GeneratePinAndLogin(this, respFn);
      RunWork(new GetPinRequest(this, null, impl.OnPin));
      return impl.cancel;
    }

    /// <summary>
    /// The space is closed before logging out.
    /// </summary>
    public void Disconnect()
    {
      _spaceLogic.Close();
      _loginLogic.Logout();
    }

    public void UpdateUser(UserUpdate upd)
    {
      RunWork(new PostUserUpdate(this, null, upd));
    }
    
    /* settings */

    public void WriteUserSettings(TypedDocument doc) {
      RunWork(new PostUserSettings(this, null, doc));
    }

    public void ReadUserSettings(string[] keys, Action<UserSettingsResponse> a) {
      RunWork(new GetUserSettings(this, null, keys, a));
    }


    /// <summary>
    /// Returns without doing anything for an empty id or the id of the space already entered, so
    /// re-entering the current space is a no-op.
    /// </summary>
    public void EnterSpace(string id, EnterSpaceOpts opts = new EnterSpaceOpts())
    {
      // we have nuance to respect the same space
      if (string.IsNullOrEmpty(id) || id == _spaceLogic.id)
      {
        return;
      }
      _spaceLogic.RequestEnterSpace(id, opts);
    }

    public void LeaveSpace()
    {
      _spaceLogic.LeaveSpace();
    }

    /* session logic goes here */

    public void WriteSpaceSessionSettings(TypedDocument doc)
    {
      // Does nothing when no space is entered.
      if (string.IsNullOrEmpty(spaceid))
      {
        return;
      }
      RunWork(new PutSpaceSessionSettings(this, null, spaceid, doc));
    }

    public Content FindContent(string contentid)
    {
      return _contentLogic.FindContent(contentid);
    }

    // for a given contentid, walk up the tree and find first parent that is for a team
    public string FindTeamId(string contentid) {
      if (string.IsNullOrEmpty(contentid))
        return null;
      for (var it = FindContent(contentid); it != null; it = it.parent) {
        if (it.id.StartsWithFast("tf.")) {
          return Id.ReplaceType(it.id, "t");
        }
      }
      return null;
    }

    // query contentid, then each id the callback returns (its parent, say) until it returns none
    public void QueryContentAncestors(string contentid, Func<List<QueryContentResponse>, string> a)
    {
      var responses = new List<QueryContentResponse>();
      Action<QueryContentResponse> next = null;
      next = resp =>
      {
        responses.Add(resp);
        var id = a(responses);
        if (!string.IsNullOrEmpty(id))
          QueryContent(id, next);
      };
      QueryContent(contentid, next);
    }

    /// <summary>
    /// Ids starting with "uf." are looked up as virtual user folders first; when the folder is not
    /// found, a "filter=user" query is prepared. A cache hit answers synchronously unless the
    /// cacheless option is set, in which case the prepared query is not used. Otherwise a
    /// GetContent work item is queued with the query, which also carries "consistent=true" when
    /// that option is set.
    /// </summary>
    public void QueryContent(string contentid, Action<QueryContentResponse> a, QueryContentOpts opts = null)
    {
      Query query = null;
      bool cacheless = false;
      if (opts != null && opts.cacheless)
        cacheless = opts.cacheless;
      // Discover any virtual user folders
      if (contentid.StartsWithFast("uf."))
      {
        var folder = _contentLogic.userContent.UserFolder(contentid);
        if (folder != null)
        {
          if (a != null)
            a(new QueryContentResponse(folder.id, folder, Error.ok));
          return;
        }
        // the content specified is not actually in cache so get the coresponding content
        query = new Query();
        query.Add("filter", "user");
      }
      var v = FindContent(contentid);
      if (v != null && !cacheless)
      {
        if (a != null)
          a(new QueryContentResponse(v.id, v, Error.ok));
        return;
      }
      else
      {
        var link = opts?.link;
        if (opts != null && opts.consistent) {
          query = query ?? new Query();
          query.Add("consistent", "true");
        }
        RunWork(new GetContent(this, null, contentid, a, query, cacheless, link, false));
      }
    }

    /// <summary>
    /// Faulted content is answered at once with what is cached. Uncached content is queried first,
    /// and the callback is then called directly with that response rather than registered as a
    /// listener. For cached content, the callback is registered as a listener on the content query.
    /// In both cases, children are fetched for every non-faulted node of the tree, with results
    /// sent to the content logic's recurse channel.
    /// </summary>
    public void QueryContentTree(string contentid, ContentQueryFinished a)
    {
      var v = FindContent(contentid);
      if (v != null && v.IsFaulted())
      {
        if (a != null)
          a(new QueryContentResponse(v.id, v, Error.ok));
        return;
      }
      if (v == null)
      {
        QueryContent(contentid, (QueryContentResponse resp) => {
          if (a != null)
          {
            a(resp);
          }
          if(resp.content != null) {
            resp.content.WalkTree((Content child) => {
              if (child.fault == Fault.None)
              {
                RunWork(new GetContentChildren(this, null, child.id, _contentLogic.recurseChannel));
              }
            });
          }
        });
      }
      else
      {
        _contentLogic.query.AddListener(contentid, a);
        v.WalkTree((Content child) => {
          if (child.fault == Fault.None)
          {
            RunWork(new GetContentChildren(this, null, child.id, _contentLogic.recurseChannel));
          }
        });
      }
    }

    /// <summary>
    /// Removes a listener added by QueryContentTree for cached content; callbacks that were called
    /// directly on the uncached path were never registered.
    /// </summary>
    public void RemoveQueryContentTree(string contentid, ContentQueryFinished a)
    {
      _contentLogic.query.RemoveListener(contentid, a);
    }

    /// <summary>
    /// Throws for an empty id or a missing callback. A team id is looked up as its team folder, but
    /// the response still carries the id the caller passed in, because OnQueryContentChildren sets
    /// parentContentid from it.
    /// </summary>
    public void QueryContentChildren(string contentid, ContentChildrenQueryFinished a)
    {
      if (string.IsNullOrEmpty(contentid) || a == null)
      {
        throw new Exception("Bad request");
      }

      // For a team (t.abc) start the query at team folder (tf.abc)
      string findContentId = contentid;
      if (contentid.StartsWithFast("t.")) {
        findContentId = Id.ReplaceType(contentid, "tf");
      }

      var v = FindContent(findContentId);

      // If content is faulted then we have all the children available
      if (v != null && v.IsFaulted() && v.children.Count > 0)
      {
        a(new QueryContentChildrenResponse(contentid, v.children, Error.ok));
        return;
      }

      RunWork(new GetContentChildren(this, null, findContentId, null, false, (Port.Rest.GetContentChildrenOut resp) => OnQueryContentChildren(contentid, resp, a)));
    }

    /// <summary>
    /// A null response becomes a failed result with null children, so the callback is still called
    /// once.
    /// </summary>
    void OnQueryContentChildren(string parentid, Port.Rest.GetContentChildrenOut resp, ContentChildrenQueryFinished a)
    {
      if (a == null)
      {
        return;
      }

      if (resp == null)
      {
        a(new QueryContentChildrenResponse(parentid, null, Error.failed));
      }
      else
      {
        var result = resp.AsQueryContentChildrenResponse(this);
        result.parentContentid = parentid;
        a(result);
      }
    }

    public void LoadOnDemand(string contentid)
    {
      _contentLogic.LoadOnDemand(contentid);
    }

    /* mqtt notfications */

    public bool SubscribeToSpace(string spaceid)
    {
      if (string.IsNullOrEmpty(_mqtt.topicStart))
        return false;
      var start = _mqtt.topicStart;
      var subs = new Mqtt.Subscriptions();
      subs.Add(start + "content/" + spaceid + "{/#", 1);
      _mqtt.Subscribe(subs);
      return true;
    }

    /// <summary>
    /// Builds exactly the same topic string as SubscribeToSpace, so a subscription can only be
    /// removed with the same prefix and space id.
    /// </summary>
    public bool UnsubscribeToSpace(string spaceid)
    {
      if (string.IsNullOrEmpty(_mqtt.topicStart))
        return false;
      var start = _mqtt.topicStart;
      var subs = new Mqtt.Subscriptions();
      subs.Add(start + "content/" + spaceid + "{/#", 1);
      _mqtt.Unsubscribe(subs);
      return true;
    }

    public Content FindTeamContentHack(string contentid)
    {
      return _teamLogic.FindContentHack(contentid);
    }

    public RunningSearch StartSearch(SearchOpts opts, Action<SearchResultsArgs> resultFn)
    {
      return _searchLogic.StartSearch(opts, resultFn);
    }

    public void WalkContent(Func<Content, Flow> a)
    {
      _contentLogic.WalkContent(a);
    }

    /* Commands API */
    public void RunCommands(CommandBuilder commands, CommandsFinished finished = null)
    {
      if (commands == null)
      {
        return;
      }
      bool fail = false;
      Error err = Error.ok;
      try
      {
        var ss = _commandProcessor.Render(this, commands);
        if (ss != null && ss.Count > 0)
        {
          _worker.Push(new CommandsIn(this, null, CreateToken(), ss, commands.importTag, commands.disableCaches, finished));
          fail = true;
        }
        _commandProcessor.Process(this, commands);
      }
      catch (Exception ex)
      {
        Port.Api.Logger.LogError("Port.RunCommands(): " + ex.Message);
        Report(new Report(ex));
        if (!isProduction)
        {
          commands.LogCommands();
        }
        err = new Error(Error.Status.Failed, ex.Message);
      }
      if (!fail && finished != null)
      {
        finished(err);
      }
    }

    /// <summary>
    /// Returns whatever the content cache holds for the id the builder assigned, after RunCommands
    /// has rendered, queued and locally processed the create.
    /// </summary>
    public Content CreateContent(ContentUpdate update, string lockid = null)
    {
      if (update == null) {
        return null;
      }
      var cb = new CommandBuilder();
      var contentid = cb.AddCreateContent(update, lockid);
      RunCommands(cb);
      return FindContent(contentid);
    }

    /// <summary>
    /// Content whose id carries an integration key is copied remotely and this method then returns
    /// null; otherwise the clone's commands are run and the new id is looked up in the cache. A
    /// null clone builder also gives null.
    /// </summary>
    public Content CopyContent(Content v, string newParentid, bool locked, Action<int, Content, ContentUpdate> modifier = null, RemoteContentCreated rcc = null)
    {
      if (v == null) {
        return null;
      }

      var integrationKey = Id.ExtractIntegration(v.id);

      if (integrationKey != null) {
        return CopyIntegrationContent(integrationKey, v, newParentid, locked, modifier, rcc);
      }

      var cloner = new ContentCloner(this);
      CommandBuilder cb = cloner.Clone(v, newParentid, modifier);
      if (cb == null)
      {
        return null;
      }
      RunCommands(cb);
      return _contentLogic.FindContent(cloner.contentid);
    }

    /// <summary>
    /// Requires the clone to produce exactly one create, otherwise it logs and gives up. When rcc
    /// is given, a 12-character cookie ties it to the later creation notice in the remote registry.
    /// This path returns null, so callers learn the new content only through rcc.
    /// </summary>
    Content CopyIntegrationContent(string integrationKey, Content v, string newParentid, bool locked, Action<int, Content, ContentUpdate> modifier = null, RemoteContentCreated rcc = null) {
      var cloner = new ContentCloner(this);

      CommandBuilder cb = cloner.Clone(v, newParentid, modifier);
      if (cb == null)
      {
        return null;
      }

      var creates = cb.Creates();

      if (creates == null || creates.Count != 1 || creates[0] == null) {
        Port.Api.Logger.Log("CopyIntegrationContent on multiple or missing contents");
        return null;
      }

      string cookie = null;
      if (rcc != null) {
        cookie = UuidGenerator.GetBase32(12);
        _contentLogic.remoteRegistry.AddContentCreated(cookie, rcc);
      }

      RunWork(new CreateIntegrationContent(this, null, integrationKey, v.id, creates[0], cookie));
      return null;
    }

    public void UpdateContent(ContentUpdate update, string lockid = null, UpdateContentOpts opts = new UpdateContentOpts())
    {
      if (update == null) {
        return;
      }
      var cb = new CommandBuilder();
      cb.AddUpdateContent(update, lockid, opts);
      RunCommands(cb);
    }

    public void UpdateAtomicContent(ContentUpdate update, string lockid = null)
    {
      if (update == null)
      {
        return;
      }
      var cb = new CommandBuilder();
      cb.AddUpdateAtomicContent(update, lockid);
      RunCommands(cb);
    }

    /// <summary>
    /// Returns true as soon as the delete is issued through RunCommands, not when the server
    /// confirms it; false only for an empty id.
    /// </summary>
    public bool DeleteContent(string contentid)
    {
      if (string.IsNullOrEmpty(contentid)) {
        return false;
      }
      var cb = new CommandBuilder();
      cb.AddDeleteContent(contentid);
      RunCommands(cb);
      return true;
    }

    public bool UndeleteContent(string contentid)
    {
      if (string.IsNullOrEmpty(contentid))
      {
        return false;
      }
      var cb = new CommandBuilder();
      cb.AddUndeleteContent(contentid);
      RunCommands(cb);
      return true;
    }

    public LockState GetLockState(string lockid)
    {
      return _lockLogic.GetLockState(lockid);
    }

    /// <summary>
    /// Without a device id the call returns an unknown lock state instead of asking the lock logic;
    /// Lock passes null as the last argument where GenericLock passes true.
    /// </summary>
    public LockState Lock(string contentid, LockLevel level = LockLevel.Ownership)
    {
      // content locks only allowed on clients
      if (string.IsNullOrEmpty(connection.deviceid))
      {
        return LockState.NewUnknown();
      }
      return _lockLogic.RequestLock(contentid, level, null);
    }

    public LockState GenericLock(string id, LockLevel level = LockLevel.Ownership)
    {
      // content locks only allowed on clients
      if (string.IsNullOrEmpty(connection.deviceid))
      {
        return LockState.NewUnknown();
      }
      return _lockLogic.RequestLock(id, level, true);
    }

    public void Unlock(string contentid)
    {
      _lockLogic.RequestUnlock(contentid);
    }

    /// <summary>
    /// Get the document at your trail
    /// </summary>
    /// <param name="trail">The trail where your document grows</param>
    /// <param name="handler">A function to call when the document request returns</param>
    public void GetDocument(Trail trail, DocumentResponseHandler handler)
    {
      // A fetch is queued only when DocumentLogic.Handle returns false for this trail and handler.
      if (!_documentLogic.Handle(trail, handler))
      {
        _worker.Push(new GetDocument(this, null, trail));
      }
    }

    /// <summary>
    /// An empty trail or an invalid input throws synchronously, before anything is queued;
    /// otherwise the outcome is reported later through status.
    /// </summary>
    public void SetDocuments(Trail trail, SetDocumentsInput sdi, Action<Exception> status, ICancelable cancelable = null)
    {
      if (trail.Count < 1)
      {
        throw new Exception("Bad request");
      }
      Exception valid = sdi.Validate();
      if (valid != null)
      {
        throw valid;
      }
      _worker.Push(new PostDocuments(this, trail, sdi, status, new Input.ConstructArgs(cancelable)));
    }


    /// <summary>
    /// Throws for a missing or empty path list; the int returned is whatever
    /// OperationLogic.BeginOperation returns, and the factory builds the upload from the parameter
    /// cp it receives.
    /// </summary>
    public int BulkUpload(string parentid, string[] filepaths, OpCfgParams cfg = null)
    {
      if (filepaths == null || filepaths.Length < 1)
      {
        throw new Exception("Bad request");
      }
      return _operationLogic.BeginOperation((cp) => new BulkImageUpload(cp, parentid, filepaths), cfg);
    }

    internal void SerializationFormatError(string personid)
    {
      OnSerializationFormatError?.Invoke(personid);
    }

    internal void UnauthorizedError()
    {
      OnUnauthorizedError?.Invoke();
    }

    internal void BeginOperation(BeginOperationArgs args)
    {
      OnBeginOperation?.Invoke(args);
    }

    internal void EndOperation(EndOperationArgs args)
    {
      OnEndOperation?.Invoke(args);
    }


    /// <summary>
    /// The progress methods come in two pairs: one tracks a returned Progress object and the other
    /// a name, and each End call must use the same kind of handle as its Start call.
    /// </summary>
    public Progress StartProgress()
    {
      return _progressLogic.StartProgress();
    }

    public void EndProgress(Progress p, bool flush = true)
    {
      _progressLogic.EndProgress(p, flush);
    }

    public Progress StartProgress(string name)
    {
      return _progressLogic.StartProgress(name);
    }

    public void EndProgress(string name)
    {
      _progressLogic.EndProgress(name);
    }

    public void RequestTeamChange(string teamid, RequestTeamChangeOpts opts)
    {
      _teamLogic.RequestTeamChange(teamid, opts);
    }

    public void SetTeam(string teamid)
    {
      _teamLogic.DirectSetTeam(teamid, true);
    }

    public Team FindTeamForContent(string contentid)
    {
      return _teamLogic.FindTeamForContent(contentid);
    }

    /// <summary>
    /// Throws for an empty team id; a given token source is wrapped in an adapter so the work item
    /// can observe its cancellation, and null means no cancellation.
    /// </summary>
    public void GetTeamMembers(string teamId, Action<GetTeamMembersResponse> completedCallback, CancellationTokenSource cancellationTokenSource = null)
    {
      if (String.IsNullOrEmpty(teamId))
        throw new ArgumentException("teamId must not be empty");

      ICancelable cancelable = cancellationTokenSource != null ? new TAPCancelableAdapter(cancellationTokenSource) : null;
      _worker.Push(new GetMembers(this, teamId, completedCallback, cancelable));
    }

    public Person GetMyPerson()
    {
      return _peopleLogic.People.GetPerson("");
    }

    public Person GetPerson(string id)
    {
      return _peopleLogic.People.GetPerson(id);
    }

    /// <summary>
    /// A missing topic throws, while a missing space topic or device id makes the call return
    /// silently. The message is published at QoS 1 to prefix + "space1/" + spaceid + "/party/" +
    /// encoded meta + "/" + topic. It is also echoed locally as Mode Me, because MqttPeopleNotified
    /// drops messages from this device, so handlers see their own notification once through this
    /// path.
    /// </summary>
    public void NotifyCrowd(string topic, string message)
    {
      if (string.IsNullOrEmpty(topic))
      {
        throw new Exception("NotifyCrowd requires a topic");
      }
      if (string.IsNullOrEmpty(_spaceLogic.topicQ1) || string.IsNullOrEmpty(deviceid))
      {
        return;
      }
      var meta = new Meta(deviceid, "vr");
      var path = _mqtt.topicStart + "space1/" + spaceid + "/party/" + meta.Encode() + "/" + topic;
      _mqtt.PublishString(Qos.Qos1, path, message);
      if (_crowdNotifiedChan.handler != null)
        _crowdNotifiedChan.Send(new CrowdNotified(CrowdNotified.Modes.Me, topic, message));
    }

    /// <summary>
    /// Only the topic is checked; the message is published at QoS 1 to prefix + "devmsg/" +
    /// deviceid + "/" + topic.
    /// </summary>
    public void DirectMessage(string deviceid, string topic, string message)
    {
      if (string.IsNullOrEmpty(topic))
      {
        throw new Exception("DirectMessage requires a topic");
      }
      var path = _mqtt.topicStart + "devmsg/" + deviceid + "/" + topic;
      _mqtt.PublishString(Qos.Qos1, path, message);
    }

    /* Every widget that uses attachments should keep the token they get back from UploadFile */
    public void UploadFile(UploadFileInput args, FileUploaded uploaded = null)
    {
      // UploadFile and UploadData build the same input and differ only in the byte array passed,
      // which is null here.
      _filesLogic.uploads.Start(new UploadFileIn(this, null, args, null), uploaded);
    }

    public void UploadData(UploadFileInput args, byte[] data, FileUploaded uploaded = null)
    {
      _filesLogic.uploads.Start(new UploadFileIn(this, null, args, data), uploaded);
    }

    public void UploadRawFile(UploadRawFileInput args, RawFileUploaded uploaded = null) {
      _filesLogic.uploads.Start(new UploadRawFileIn(this, (ICancelable)null, args), uploaded);
    }

    /// <summary>
    /// Removes a callback registered through one of the upload calls above.
    /// </summary>
    public void RemoveUploadListener(FileUploaded uploaded)
    {
      _filesLogic.uploads.RemoveListener(uploaded);
    }

    /// <summary>
    /// Issues the metadata change as a command, so it follows the same render, queue and local
    /// processing path as content edits.
    /// </summary>
    public void SetMetadata(string id, Metadata md, bool atomic) {
      var cb = new CommandBuilder();
      cb.AddSetMetadata(id, md, atomic);
      RunCommands(cb);
    }

    // Callback for Screenshot component photos
    public void SavePicture(string name, string extension, byte[] data)
    {
      var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Studio Captures");
      _worker.Push(new WriteFileWork(path, name + extension, data, 0, 0));
    }

    /// <summary>
    /// Only ExportCommentsPayload is mapped to a script tag; any other payload type throws before
    /// anything is queued.
    /// </summary>
    public void PostJob(PostJobPayload payload, Action<PostJobOutput> callback = null)
    {
      string scriptTag = null;
      if (payload is ExportCommentsPayload)
      {
        scriptTag = "pipeline.import.exportcomments";
      }
      if (string.IsNullOrEmpty(scriptTag))
      {
        throw new Exception("Bad request");
      }
      _worker.Push(new PostJob(this, null, scriptTag, payload, callback));
    }

    /// <summary>
    /// Requires a space topic, a voice with an id, and shouldSendSpaceData; the data is published
    /// at QoS 0 to topicQ0 + "voice/" + id with the MergeTopic flag.
    /// </summary>
    public void SendVoice(Voice v)
    {
      string topicq0 = _spaceLogic.topicQ0;
      if (string.IsNullOrEmpty(topicq0) || v == null || string.IsNullOrEmpty(v.Id)) {
        return;
      }
      if (!shouldSendSpaceData) {
        return;
      }
      var topic = topicq0 + "voice/" + v.Id;
      _mqtt.PublishData(Qos.Qos0, topic, v.Data, PublishFlags.MergeTopic);
    }

    /// <summary>
    /// Handlers are stored on the MQTT client rather than here, so they are raised from wherever
    /// that client raises the event.
    /// </summary>
    public event Action<Voice> OnVoiceThreaded {
      add {
        _mqtt.OnVoiceThreaded += value;
      }
      remove {
        _mqtt.OnVoiceThreaded -= value;
      }
    }

    /// <summary>
    /// Throws when there is no current team or it has no id; the queued request uses the current
    /// team id.
    /// </summary>
    public void GetRecents(Action<GetRecentsResponses> cb, params GetRecentsInput[] reqs)
    {
      if (team == null || string.IsNullOrEmpty(team.id)) {
        throw new Exception("User must be in a team");
      }
      RunWork(new GetActivity(this, null, true, cb, team.id, reqs));
    }

    public void AnnouncePerson()
    {
      _peopleLogic.SendAnnounce();
    }

    /// <summary>
    /// Ignores messages from this device, which NotifyCrowd already echoes locally, and forwards
    /// the rest as Mode Peer only when a handler is attached.
    /// </summary>
    void MqttPeopleNotified(string deviceid, string topic, string message)
    {
      if (deviceid == connection.deviceid)
      {
        return;
      }
      if (_crowdNotifiedChan.handler != null)
        _crowdNotifiedChan.Send(new CrowdNotified(CrowdNotified.Modes.Peer, topic, message));
    }

    public void UpdatePersonData(string dataKey, ISerializer data) {
      _peopleLogic.UpdateMyPersonData(dataKey, data);
    }

    public void UpdateOtherPersonData(string personid, string dataKey, ISerializer data) {
      _peopleLogic.UpdateOtherPersonData(personid, dataKey, data);
    }

    public void UpdateSharing(string userid, string contentid, SharingRole role)
    {
      RunWork(new UpdateSharingIn(this, null, userid, contentid, role));
    }

    /// <summary>
    /// Removing sharing is the same update request with SharingRole.Empty as the role.
    /// </summary>
    public void RemoveSharing(string userid, string contentid)
    {
      RunWork(new UpdateSharingIn(this, null, userid, contentid, SharingRole.Empty));
    }

    string GetAccessToken(string userid) {
      return "brb";
    }

    public IMqttClient AddMqttClient(string host, string username, string password)
    {
      if (string.IsNullOrEmpty(host))
      {
        throw new BadRequestException("Missing host");
      }
      if (string.IsNullOrEmpty(username))
      {
        throw new BadRequestException("Missing username");
      }
      if (string.IsNullOrEmpty(password))
      {
        throw new BadRequestException("Missing password");
      }
      Report(new Report("AddMqttClient needs real API args"));
      var client = new Mqtt.Client(this, new Port.ApiArgs());
      var bridge = new Mqtt.Bridge(client);
      var cn = new Connection();
      cn.deviceid = "t";
      cn.mqtt.username = username;
      cn.mqtt.password = password;
      if (host.StartsWith("wss://")) {
        cn.mqtt.wss = host.Substring(6);
      } else {
        cn.mqtt.tcp = host;
      }
      client.Connect(ConnectIn.From(cn));
      _mqttClients[bridge] = client;
      return bridge;
    }

    /// <summary>
    /// A bridge that is not in the map is ignored; a known one has its client closed and is then
    /// dropped from the map.
    /// </summary>
    public void RemoveMqttClient(IMqttClient mc)
    {
      Mqtt.Client client;
      if (_mqttClients.TryGetValue(mc, out client))
      {
        client.Close();
        _mqttClients.Remove(mc);
      }
    }

    

    /// <summary>
    /// Because of the Conditional attribute, calls to this method are left out when the calling
    /// code is compiled without the DEBUG symbol.
    /// </summary>
    [Conditional("DEBUG")]
    public void SetLogModules(Modules m)
    {
    }

    public bool AcceptModule(Modules m)
    {
      return Port.Api.Logger.Accept(m);
    }

    public void LogM(Modules m, object obj1)
    {
      Port.Api.Logger.LogM(m, obj1);
    }

    public void StartRemoteLogging()
    {
      _loggerLogic.StartRemoteLogging();
    }
    public void StopRemoteLogging()
    {
      _loggerLogic.StopRemoteLogging();
    }

    public void EnableSpaceRemoteLogging()
    {
      _loggerLogic.EnableSpaceRemoteLogging();
    }

    public void DisableSpaceRemoteLogging()
    {
      _loggerLogic.DisableSpaceRemoteLogging();
    }

    /// <summary>
    /// Reports are dropped when no reporter exists.
    /// </summary>
    public void Report(Report report)
    {
      if (reporter != null)
        reporter.Report(report);
    }

    /// <summary>
    /// The metric methods below forward directly to the collector built in the constructor.
    /// </summary>
    public void Increment(string name, long value = 1L, IReadOnlyDictionary<string, string> tags = null) {
      collector.Increment(name, value, tags);
    }

    public void Measurement(string name, object value, IReadOnlyDictionary<string, string> tags = null) {
      collector.Measurement(name, value, tags);
    }

    public void Write(string name, IReadOnlyDictionary<string, object> fields, IReadOnlyDictionary<string, string> tags = null) {
      collector.Write(name, fields, tags);
    }

    public void TimedMeasurement(string name, int elapsed, IReadOnlyDictionary<string, string> tags = null) {
      collector.TimedMeasurement(name, elapsed, tags);
    }

    public void DebugCommand(string cmd)
    {
      RunWork(new DbgCommand(this, null, cmd));
    }

    /// <summary>
    /// Prefixes the generated base32 id with the type and a dot when a type is given, e.g.
    /// NewId("c") gives "c." followed by the generated id; returns null if the generator yields an
    /// empty string.
    /// </summary>
    public static string NewId(string idtype = null)
    {
      var id = UuidGenerator.GetBase32(18);
      if (string.IsNullOrEmpty(id))
      {
        return null;
      }
      if (!string.IsNullOrEmpty(idtype))
      {
        id = idtype + "." + id;
      }
      return id;
    }

    internal string NewContentId(string idtype)
    {
      return Api.NewId(idtype);
    }

    /// <summary>
    /// Uses the same generator without a type prefix; RunCommands uses it to tag each queued
    /// command batch.
    /// </summary>
    internal string CreateToken()
    {
      return UuidGenerator.GetBase32(18);
    }

    #region IDisposable Support
    private bool disposedValue = false; // To detect redundant calls

    /// <summary>
    /// disposedValue makes repeated calls harmless; unlike Stop, this only closes the lifecycle and
    /// does not cancel the token, clear staticapi or close the logger.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (!disposedValue)
      {
        if (disposing)
        {
          lifecycle.Close();
        }

        disposedValue = true;
      }
    }

    // This code added to correctly implement the disposable pattern.
    public void Dispose()
    {
      // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
      Dispose(true);
    }
    #endregion

    /// <summary>
    /// Runs on the download thread kind and, on success, only logs the file name it was given.
    /// </summary>
    private class Downloader : DownloadFile
    {
      public Downloader(Api api, string assetid, string query)
        : base(api, assetid, query, null, Work.Thread.Download)
      {
      }
      protected override void OnDownloadOk(string filename)
      {
        Port.Api.Logger.Log("DOWNLOADED " + filename);
      }
    }
  }
}
