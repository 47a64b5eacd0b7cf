/*
 * Hosts the embedded web app inside a Unity screen and passes messages both ways between the app
 * and the Port API. Init creates the browser, which loads the server URL while hidden. When the
 * page finishes loading, this class sends "appstarted", and it shows the browser only when the
 * page answers with "appstarted_resp" or "WebReady". Raw command text from the page goes to
 * port.RunCommands, and named commands arrive at OnRecievedJsonCommand through Port's
 * OnHandleJsonCommand event, which dispatches them to the import, export, login, team, URL and
 * analytics handlers. Port events and navigation events are pushed to the page as compact {key:
 * payload} commands, and OnDestroy unhooks the Port and navigation handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using SimpleJSON;
using UnityEngine;
using UnityEngine.UI;
using mixpanel;
using Object = UnityEngine.Object;

namespace Wild
{
    public class WebScreen : BaseScreen
    {
        /// <summary>
        /// When true, the open_import3d command uses the general StartImporting instead of
        /// StartImporting3d, so 2D asset types are offered as well (see ShowImportScreen).
        /// </summary>
        public static ConfigBool config2dIn3d = Config.RegisterBool("Config.Assets.2dIn3d", true, "Include the 2D asset types in the Load 3D Assets menu.");

        [Header("References")]


        RectTransform browserTransform;

        /// <summary>
        /// Parent under which InitWebView creates the browser.
        /// </summary>
        public RectTransform mainView;
        /// <summary>
        /// After the import screen is spawned, this is moved to the last sibling so that it still
        /// draws above it.
        /// </summary>
        public RectTransform modalPopup;

        [SerializeField]
        [Tooltip("Background graphic for when the browser is not visible.")]
        private Graphic background;

        [Header("Templates")]
        [SerializeField]
        GameObject importScreenTemplate;



        /// <summary>
        /// Set only in Init, and only when importScreenTemplate is assigned. The import, replace
        /// and filename handlers expect it to be set.
        /// </summary>
        ImporterScreen importScreen;
        /// <summary>
        /// Created in InitWebView, then disposed and cleared in OnDestroy.
        /// </summary>
        IWebLibraryBrowser webLibraryBrowser;

        private bool navListenerAdded;

        /// <summary>
        /// Readiness flags, all reset by LoadUrl. Loaded is set when the page finishes loading,
        /// started when the page answers the appstarted handshake, and error on a browser error.
        /// </summary>
        bool webAppLoaded;
        bool webAppStarted;
        bool webAppError;
        bool WebAppReady => webAppLoaded && webAppStarted && !webAppError;



        /// <summary>
        /// Hooks the Port events and the two message keys, plus the navigation listener used for
        /// sign-in. The general OnNav listener is attached only after a successful login (see
        /// Port_OnLoginStateChanged). OnDestroy removes every subscription made here.
        /// </summary>
        protected override void Awake()
        {
            port.OnUnauthorizedError += Port_OnUnauthorizedError;
            port.OnLoginStateChanged += Port_OnLoginStateChanged;
            port.OnConnectionQualityChanged += Port_OnConnectionQualityChanged;
            port.OnHandleJsonCommand += OnRecievedJsonCommand;
            port.msg.Add<Port.Team>("ws_sTeam", OnSelectingTeam);
            port.msg.Add<bool>("ws_ErrDisp", OnErrorDisplayed);
            WildspaceController.navManager.OnNav += OnSigninNav;
        }


        /// <summary>
        /// The background graphic shows exactly when the browser is hidden, and never at the same
        /// time as it.
        /// </summary>
        void SetBrowserVisible(bool visible)
        {
            background.enabled = !visible;
            webLibraryBrowser.Visible = visible;
        }
        /// <summary>
        /// Starts loading the server URL at once but keeps the browser hidden; it becomes visible
        /// only in OnAppStarted, once the page has answered the handshake.
        /// </summary>
        void InitWebView()
        {
            webLibraryBrowser = ZFBrowser.ZFLibraryBrowser.Create(mainView);
            webLibraryBrowser.OnPageLoadFinished += WebLibraryBrowser_OnPageLoadFinished;
            webLibraryBrowser.OnError += WebLibraryBrowser_OnError;
            // Raw command strings from the page are handed to port.RunCommands unchanged.
            webLibraryBrowser.OnReceiveCommands += (s) =>
            {
                port.RunCommands(s);
            };
            // Calls the browser directly instead of this class's LoadUrl; the readiness flags are
            // still false at this point anyway.
            webLibraryBrowser.LoadUrl(port.serverUrl);
            webLibraryBrowser.Zoom = GetZoom();
            SetBrowserVisible(false);
        }
        void SendCommandRaw(string json)
        {
            webLibraryBrowser.SendCommands(json);
        }


        /// <summary>
        /// Clears all three flags before loading, so the new page must finish loading and answer
        /// appstarted again before it counts as started.
        /// </summary>
        void LoadUrl(string url)
        {
            webAppError = false;
            webAppStarted = false;
            webAppLoaded = false;

            webLibraryBrowser.LoadUrl(url);
        }

        /// <summary>
        /// Last step of the handshake: the page has replied, so the browser is shown and given
        /// input focus.
        /// </summary>
        void OnAppStarted()
        {
            webAppStarted = true;
            SetBrowserVisible(true);
            webLibraryBrowser.Focus();
        }

        private void WebLibraryBrowser_OnError()
        {
            webAppError = true;
        }

        /// <summary>
        /// When the page finishes loading, the app version is announced to the page; the page's
        /// reply leads to OnAppStarted.
        /// </summary>
        private void WebLibraryBrowser_OnPageLoadFinished()
        {
            webAppLoaded = true;
            SendAppStarted();
        }


        #region Init
        /// <summary>
        /// Creates the browser first. Then, if a template is assigned, it spawns the import screen
        /// as a child of this screen, takes importScreen from its ImporterSystem, hides it, and
        /// only then initializes that system with the same ScreenUI.
        /// </summary>
        public override void Init(ScreenUI ui)
        {
            this.ui = ui;
            InitWebView();
            {
                if (importScreenTemplate)
                {
                    var spawnedScreen = Object.Instantiate(importScreenTemplate, transform);
                    // Keeps the template's name instead of the "(Clone)" suffix that Unity adds on
                    // Instantiate.
                    spawnedScreen.name = importScreenTemplate.name;

                    ImporterSystem importerSystem = spawnedScreen.GetComponent<ImporterSystem>();
                    importScreen = importerSystem.importerScreen;
                    importScreen.Hide(true);
                    importerSystem.Init(ui);

                    // The spawned screen is now a later sibling, so the popup is moved to the end
                    // to stay on top.
                    modalPopup?.transform.SetAsLastSibling();
                }
            }

        }
        #endregion


        /// <summary>
        /// Clearing the field after Dispose means a second call skips the disposal. Removing OnNav
        /// does nothing if a login never attached it.
        /// </summary>
        protected override void OnDestroy()
        {
            if (webLibraryBrowser != null)
            {
                webLibraryBrowser.Dispose();
                webLibraryBrowser = null;
            }
            WildspaceController.navManager.OnNav -= OnSigninNav;
            WildspaceController.navManager.OnNav -= OnNav; // added on sign-in
            port.OnUnauthorizedError -= Port_OnUnauthorizedError;
            port.OnLoginStateChanged -= Port_OnLoginStateChanged;
            port.OnConnectionQualityChanged -= Port_OnConnectionQualityChanged;
            port.OnHandleJsonCommand -= OnRecievedJsonCommand;
            port.msg.Remove<Port.Team>("ws_sTeam", OnSelectingTeam);
            port.msg.Remove<bool>("ws_ErrDisp", OnErrorDisplayed);
        }

        /// <summary>
        /// Hide and Show only toggle the GameObject; the animate argument is not used.
        /// </summary>
        public override void Hide(bool animate = true)
            => gameObject.SetActive(false);

        public override void Show(bool animate)
            => gameObject.SetActive(true);


        void Port_OnUnauthorizedError()
        {
            SendWebCommand("unauthorized");
        }

        /// <summary>
        /// Sends every state change to the page first. It then attaches OnNav on LoginSuccess and
        /// detaches it on LoginError, LoggedOut or RefreshError; any other state leaves the
        /// subscription as it is.
        /// </summary>
        void Port_OnLoginStateChanged(Port.LoginState state)
        {
            SendWebCommand("loginstate_change", state.SerializeToJson());
            switch (state.state)
            {
                case Port.LoginState.State.LoginSuccess:
                    WildspaceController.navManager.OnNav += OnNav;
                    break;
                case Port.LoginState.State.LoginError:
                case Port.LoginState.State.LoggedOut:
                case Port.LoginState.State.RefreshError:
                    WildspaceController.navManager.OnNav -= OnNav;
                    break;
            }
        }

        /// <summary>
        /// Sends both the old and the new quality, for example
        /// {"prev":{"rest_health":…,"mqtt_health":…},"next":{…}}, under con_quality_change.
        /// </summary>
        void Port_OnConnectionQualityChanged(Port.ConnectionQuality prev, Port.ConnectionQuality next)
        {
            var json = new JObject();
            json["prev"] = prev.SerializeToJson();
            json["next"] = next.SerializeToJson();
            SendWebCommand("con_quality_change", json);
        }

        /// <summary>
        /// Dispatches a named command from the page; unknown names are ignored. The three
        /// open_import variants differ only in the ImportMode they pass.
        /// </summary>
        void OnRecievedJsonCommand(string name, JSONNode data)
        {
            switch (name)
            {
                case "open_import":
                    ShowImportScreen(data, ImportMode.Local);
                    break;
                case "open_import2d":
                    ShowImportScreen(data, ImportMode.Cloud2d);
                    break;
                case "open_import3d":
                    ShowImportScreen(data, ImportMode.Local3d);
                    break;
                case "replace_asset":
                    ReplaceAssetCmd(data);
                    break;
                case "replace_space":
                    ReplaceSpaceCmd(data);
                    break;
                case "change_team":
                    // Any exception while reading the id or requesting the change is logged as a
                    // warning and not passed on.
                    try
                    {
                        string teamId = data["id"].Value;
                        port.RequestTeamChange(teamId, new Port.RequestTeamChangeOpts());
                    }
                    catch
                    {
                        Debug.LogWarning("Invalid team id selected");
                    }
                    break;
                case "open_space":
                    DoHandleOpenSpaceCmd(data);
                    break;
                case "open_url":
                    DoHandleOpenUrlCommand(data);
                    break;
                case "export2":
                    DoExportContentCmd(data);
                    break;
                case "export_comments":
                    DoExportCommentsCmd(data);
                    break;
                // Both names complete the startup handshake.
                case "WebReady":
                case "appstarted_resp":
                    OnAppStarted();
                    break;
                case "quit_req":
                    Application.Quit();
                    break;
                case "requestfilename":
                    DoRequestFilename(data);
                    break;
                case "login_req":
                    DoLoginRequest(data);
                    break;
                case "con_quality_req":
                    DoConnectionQualityRequest(data);
                    break;
                case "loginstate_req":
                    DoLoginStateRequest(data);
                    break;
                case "mixpanel_person":
                    DoMixpanelPeople(data);
                    break;
                case "mixpanel_track":
                    DoMixpanelTrack(data);
                    break;
            }
        }


        /// <summary>
        /// When the error display closes (visible is false), the page is reloaded from the server
        /// URL, which also resets the readiness flags.
        /// </summary>
        void OnErrorDisplayed(bool visible)
        {
            if (!visible) LoadUrl(port.serverUrl);
        }

        /// <summary>
        /// A team chosen through the ws_sTeam message is sent on to the page as a change_team
        /// command.
        /// </summary>
        void OnSelectingTeam(Port.Team newTeam)
        {
            SelectTeam(newTeam.id);
        }

        /// <summary>
        /// OnNav and OnSigninNav split navigation by action. OnSigninNav, attached in Awake, passes
        /// only "signin", while OnNav, attached after login, passes every other action, so one
        /// handler never sends a signin event on its own.
        /// </summary>
        void OnNav(Nav nav)
        {
            if (nav.action != "signin")
            {
                SendWebCommand("navigation", nav.AsJson());
            }
        }

        void OnSigninNav(Nav nav)
        {
            if (nav.action == "signin")
            {
                SendWebCommand("navigation", nav.AsJson());
            }
        }

        // ------------------------------------------------------------------------
        //  Commands
        // ------------------------------------------------------------------------

        public static string EncodeCommand(string key, JToken values)
        {
            // Wraps one command in a one-element array written without whitespace. For example,
            // key "unauthorized" with {} becomes [{"unauthorized":{}}].
            var array = new JArray();
            var semantic = new JObject();
            semantic[key] = values;
            array.Add(semantic);
            return array.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// A dictionary payload becomes a JSON object with string values.
        /// </summary>
        public static string EncodeCommand(string key, Dictionary<string, string> values)
        {
            return EncodeCommand(key, JObject.FromObject(values));
        }

        /// <summary>
        /// A command with no data still sends an empty object as its payload.
        /// </summary>
        public void SendWebCommand(string key)
        {
            SendWebCommand(key, new JObject());
        }

        public void SendWebCommand(string key, Dictionary<string, string> values)
        {
            SendWebCommand(key, JObject.FromObject(values));
        }


        /// <summary>
        /// Every outgoing command goes through here, so the browser must already exist, which means
        /// Init has run.
        /// </summary>
        public void SendWebCommand(string key, JToken values)
        {
            SendCommandRaw(EncodeCommand(key, values));
        }




        /// <summary>
        /// Reads the credentials from the page, connects through Port with basic credentials, and
        /// replies with login_resp, where result is the ToString text of whatever Connect returns.
        /// </summary>
        void DoLoginRequest(JSONNode data)
        {
            var reqId = data["req_id"];
            var username = (string)data["username"];
            var password = (string)data["password"];
            var rememberMe = data["remember_me"].AsBool;

            var opts = new Port.LoginOpts();
            opts.RememberMe = rememberMe;
            var result = port.Connect(
                Port.CredentialFactory.Basic(username, password),
                opts
            );

            var json = new JObject();
            // The req_id is echoed back so the page can match the reply to its request. It is
            // turned from SimpleJSON's text into a Newtonsoft token, and a missing req_id is
            // simply left out.
            if (reqId != null) json["req_id"] = JToken.Parse(reqId.ToString());
            json["result"] = result.ToString();
            SendWebCommand("login_resp", json);
        }

        /// <summary>
        /// Uses the same req_id echo as the login reply and answers with the current quality
        /// instead of waiting for a change event.
        /// </summary>
        void DoConnectionQualityRequest(JSONNode data)
        {
            var reqId = data["req_id"];

            var json = new JObject();
            if (reqId != null) json["req_id"] = JToken.Parse(reqId.ToString());
            json["result"] = port.connectionQuality.SerializeToJson();
            SendWebCommand("con_quality_resp", json);
        }

        /// <summary>
        /// Replies with the current login state, using the same req_id echo pattern.
        /// </summary>
        void DoLoginStateRequest(JSONNode data)
        {
            var reqId = data["req_id"];

            var json = new JObject();
            if (reqId != null) json["req_id"] = JToken.Parse(reqId.ToString());
            json["result"] = port.loginState.SerializeToJson();
            SendWebCommand("loginstate_resp", json);
        }

        /// <summary>
        /// Both export commands share one handler class and one event name and differ only in mode.
        /// </summary>
        void DoExportContentCmd(JSONNode data)
        {
            var handler = new ExportHandler(port);
            handler.Space(data, "ws_SpReqE", ExportRequestMode.Space);
        }

        void DoExportCommentsCmd(JSONNode data)
        {
            var handler = new ExportHandler(port);
            handler.Space(data, "ws_SpReqE", ExportRequestMode.Comments);
        }

        /// <summary>
        /// Checks an export request and forwards it as an ExportRequestParams message. Failures are
        /// logged and stored in exception instead of thrown, and id and name are set only once
        /// every check has passed.
        /// </summary>
        class ExportHandler
        {
            public string id { get; private set; }
            public string name { get; private set; }
            public Exception exception { get; private set; }

            readonly Port.Api port;

            public ExportHandler(Port.Api port)
            {
                this.port = port;
            }

            /// <summary>
            /// Accepts exactly one target whose "wid" starts with "s.". For example, ids
            /// [{"wid":"s.42"}] passes and its name falls back to "Space". Zero or several ids, a
            /// missing or empty wid, or any other prefix stops with a warning.
            /// </summary>
            public void Space(JSONNode data, string eventName, ExportRequestMode mode)
            {
                var ids = data["ids"];
                if (ids == null)
                {
                    HandleException("Export command missing 'ids'");
                    return;
                }
                if (ids.Count < 1)
                {
                    HandleException("Export 'ids' array is empty");
                    return;
                }
                if (ids.Count > 1)
                {
                    HandleException("Exporting multiple objects is not yet supported");
                    return;
                }

                var node = ids[0];

                string objId = null;
                string objName = null;
                JSONNode f;
                if ((f = node["wid"]) != null)
                {
                    objId = f.Value;
                }
                if ((f = node["wname"]) != null)
                {
                    objName = f.Value;
                }

                if (string.IsNullOrEmpty(objId))
                {
                    HandleException("Export command with id");
                    return;
                }

                if (!objId.StartsWith("s."))
                {
                    HandleException("Only spaces can be exported.");
                    return;
                }

                if (string.IsNullOrEmpty(objName))
                {
                    objName = "Space";
                }

                id = objId;
                name = objName;

                // Nothing is sent without a port or an event name, although id and name have
                // already been recorded.
                if (port != null && !string.IsNullOrEmpty(eventName))
                    switch (mode)
                    {
                        // Any mode other than Space is sent as Comments.
                        case ExportRequestMode.Space:
                            port.msg.Send(eventName, new ExportRequestParams() { id = objId, name = objName, mode = ExportRequestMode.Space });
                            break;
                        default:
                            port.msg.Send(eventName, new ExportRequestParams() { id = objId, name = objName, mode = ExportRequestMode.Comments });
                            break;
                    }
            }

            void HandleException(string msg)
            {
                Debug.LogWarning(msg);
                exception = new Exception(msg);
            }
        }


        /// <summary>
        /// Only fixed macro names are mapped to URLs, so a URL supplied by the page is never opened
        /// as given. An empty url is ignored, while an unknown non-empty one throws to the caller.
        /// </summary>
        void DoHandleOpenUrlCommand(JSONNode data)
        {
            var url = (string)data["url"];
            if (string.IsNullOrEmpty(url))
            {
                return;
            }

            string openUrl = null;
            switch (url)
            {
                case "macro/mailsupport":
                    openUrl = "mailto:support@brilato.example";
                    break;
                case "macro/mailsupportnewteam":
                    openUrl = "mailto:support@brilato.example?subject=New Team Request in BrilaTo";
                    break;
                case "macro/privacy":
                    openUrl = "https://brilato.example/privacy";
                    break;
                // SSO is the only macro whose URL is built from the current server URL.
                case "macro/sso":
                    openUrl = port.serverUrl + "/auth/sso/vr";
                    break;
                case "macro/terms":
                    openUrl = "https://brilato.example/terms";
                    break;
            }

            if (string.IsNullOrEmpty(openUrl))
            {
                throw new Exception($"OpenUrl on unknown macro ({url})");
            }

            Application.OpenURL(openUrl);
        }

        /// <summary>
        /// Asks for the space through ws_SpReqS only when logged in and Wildspace.spaces is set;
        /// otherwise it shows an error snackbar and sends a report to Port. The checks run in
        /// order, so a logged-out user gets "Not logged in" even if spaces is also null.
        /// </summary>
        void DoHandleOpenSpaceCmd(JSONNode data)
        {
            var id = (string)data["id"];
            if (string.IsNullOrEmpty(id))
            {
                return;
            }
            Debug.Log($"WebsScreen.{nameof(DoHandleOpenSpaceCmd)}() on {id}");

            var errOpts = (SnackbarOptions)null;

            // No connection/not logged in?
            if (port.loginState.state != Port.LoginState.State.LoginSuccess)
            {
                errOpts = new SnackbarOptions
                {
                    snackbarType = SnackbarOptions.SnackbarType.Error,
                    message = "Not logged in"
                };
            }

            if (errOpts == null && Wildspace.spaces == null)
            {
                errOpts = new SnackbarOptions
                {
                    snackbarType = SnackbarOptions.SnackbarType.Error,
                    message = "Can't enter space"
                };
            }

            if (errOpts == null) port.msg.Send("ws_SpReqS", id);

            if (errOpts != null)
            {
                port.msg.Send("WS_ShowSnackbar", errOpts);

                // An empty snackbar message is logged as "?".
                var msg = $"WebsScreen.{nameof(DoHandleOpenSpaceCmd)}() error {(string.IsNullOrEmpty(errOpts.message) ? "?" : errOpts.message)} (space {id})";
                Debug.Log(msg);
                port.Report(new Port.Report(msg, Port.Report.Level.Error));
            }
        }

        /// <summary>
        /// Builds the import target from the command. The "path" array is used if it is non-empty;
        /// otherwise a single {wid: id} entry is made from "id", and with neither the path stays
        /// null. Cloud2d goes to BulkImport with only the path and type, Local3d chooses its entry
        /// point by config2dIn3d, and Local always uses StartImporting.
        /// </summary>
        void ShowImportScreen(JSONNode n, ImportMode mode)
        {
            var importAs = (string)null;
            var filePath = (string)null;
            var suggestedName = (string)null;
            var pathArray = (JSONArray)null;
            {
                var obj = n?.AsObject;
                importAs = obj?["import_as"].Value;
                pathArray = obj?["path"].AsArray;
                if (pathArray == null || pathArray.Count < 1)
                {
                    var wid = obj?["id"];
                    if (wid != null)
                    {
                        var pathNode = new JSONClass();
                        pathNode["wid"] = wid;
                        // An empty but present path array is reused instead of being replaced.
                        pathArray = pathArray ?? new JSONArray();
                        pathArray.Add(pathNode);
                    }
                }
                JSONNode f;
                if ((f = obj?["filename"]) != null)
                {
                    filePath = f.Value;
                }
                if ((f = obj?["wname"]) != null)
                {
                    suggestedName = f.Value;
                }
            }

            if (mode == ImportMode.Cloud2d)
            {
                importScreen.BulkImport(pathArray, GetImportType(importAs));
            }
            else
            {
                var opts = new ImporterScreen.StartImportArgs
                {
                    pathArray = pathArray,
                    importType = GetImportType(importAs),
                    filename = filePath,
                    suggestedName = suggestedName,
                };
                if (mode == ImportMode.Local3d)
                {
                    if (config2dIn3d.Value)
                    {
                        importScreen.StartImporting(opts);
                    }
                    else
                    {
                        importScreen.StartImporting3d(opts);
                    }
                }
                else
                {
                    importScreen.StartImporting(opts);
                }
            }
        }

        /// <summary>
        /// Passes the page's path array straight through without checking it here.
        /// </summary>
        void ReplaceAssetCmd(JSONNode n)
        {
            importScreen.StartAssetReplacement(n["path"].AsArray);
        }

        /// <summary>
        /// Passes the page's path array straight through, the same as for asset replacement.
        /// </summary>
        void ReplaceSpaceCmd(JSONNode n)
        {
            importScreen.StartSpaceReplacement(n["path"].AsArray);
        }

        /// <summary>
        /// Needs both guid and import_as, or it logs and returns. This screen is passed along with
        /// the request; RequestFilenameResponse is the public method that sends a chosen file back
        /// to the page.
        /// </summary>
        void DoRequestFilename(JSONNode data)
        {
            var guid = (string)null;
            var importAs = (string)null;

            JSONNode f;
            if ((f = data["guid"]) != null)
            {
                guid = f.Value;
            }
            if ((f = data["import_as"]) != null)
            {
                importAs = f.Value;
            }

            if (string.IsNullOrEmpty(guid) || string.IsNullOrEmpty(importAs))
            {
                Debug.Log($"{nameof(DoRequestFilename)} missing input");
                return;
            }
            var type = GetImportType(importAs);
            importScreen.RequestFilename(guid, type, this);
        }

        /// <summary>
        /// Sends both the full path and its last segment under the request's guid. For example,
        /// "C:/in/room.glb" gives file_name "room.glb".
        /// </summary>
        public void RequestFilenameResponse(string guid, string filename)
        {
            var name = Path.GetFileName(filename);
            Debug.Log($"FILENAME {name}");
            var msg = new Dictionary<string, string> {
                { "guid", guid },
                { "file_path", filename },
                { "file_name", name }
            };
            SendWebCommand("filenameResponse", msg);
        }

        /// <summary>
        /// Sends the payload {"version": decorated version}, which the page answers with
        /// appstarted_resp.
        /// </summary>
        void SendAppStarted()
        {
            var version = DecorateVersion(Application.version);
            var data = new Dictionary<string, string> {
                { "version", version }
            };
            SendWebCommand("appstarted", data);
        }

        /// <summary>
        /// A production or unknown channel leaves the version unchanged; any other channel adds the
        /// channel and server URL. For example, "1.2.0" on channel "beta" becomes "1.2.0 beta "
        /// plus the server URL.
        /// </summary>
        static string DecorateVersion(string version)
        {
            var channel = GetAppChannel();
            if (string.IsNullOrEmpty(channel) || channel == "production")
            {
                return version;
            }
            version += $" {channel} {PortSdk.Instance.port.serverUrl}";
            return version;
        }

        /// <summary>
        /// Looks two folders above the Unity data folder for settings/update.json and returns its
        /// "channel" string. A missing parent or settings folder returns null quietly, while a
        /// missing file or bad JSON is caught, logged, and also returns null.
        /// </summary>
        static string GetAppChannel()
        {
            try
            {
                var appDataDir = Directory.GetParent(Application.dataPath);
                var launcherDir = appDataDir?.Parent;
                if (launcherDir == null)
                {
                    return null;
                }

                var settingsDir = Path.Combine(launcherDir.FullName, "settings");
                if (!Directory.Exists(settingsDir))
                {
                    return null;
                }

                var updateFile = Path.Combine(settingsDir, "update.json");
                var json = File.ReadAllText(updateFile);
                var ch = (string)JSONNode.Parse(json)["channel"];
                return ch;
            }
            catch (Exception e)
            {
                Debug.Log($"GetAppChannel err {e.Message}");
            }
            return null;
        }

        /// <summary>
        /// Events without a name are dropped. Each property is read as its string text and
        /// converted to a Mixpanel Value, so numbers and booleans are sent as strings.
        /// </summary>
        void DoMixpanelTrack(JSONNode data)
        {
            var evName = (string)data["name"];
            if (string.IsNullOrEmpty(evName)) return;

            // message body may have properties key/value pairs
            if (data["properties"] != null)
            {
                var props = new Value();
                foreach (var item in data["properties"].AsObject)
                {
                    props.Add(item.Key, (Value)item.Value.Value);
                }

                Mixpanel.Track(evName, props);
            }
            else
            {
                Mixpanel.Track(evName);
            }
        }

        /// <summary>
        /// Sets people properties using the same string conversion; without a properties object it
        /// does nothing.
        /// </summary>
        void DoMixpanelPeople(JSONNode data)
        {
            if (data["properties"] == null) return;

            var props = new Value();
            foreach (var item in data["properties"].AsObject)
            {
                props.Add(item.Key, (Value)item.Value.Value);
            }

            Mixpanel.People.Set(props);
        }

        /// <summary>
        /// Matching ignores case, so "Asset" maps to ASSET. Anything else, including null or empty,
        /// falls back to SPACE.
        /// </summary>
        static ImportType GetImportType(string importAs)
        {
            if (!string.IsNullOrEmpty(importAs))
            {
                switch (importAs.ToLower())
                {
                    case "asset":
                        return ImportType.ASSET;
                    case "space":
                        return ImportType.SPACE;
                }
            }
            return ImportType.SPACE;
        }


        /// <summary>
        /// Only sends close_import to the page; the import screen itself is left alone.
        /// </summary>
        public void HideImportScreen()
        {
            SendWebCommand("close_import");
        }

        /// <summary>
        /// The payload repeats the key. For example, team "t1" is encoded as
        /// [{"change_team":{"change_team":"t1"}}].
        /// </summary>
        public void SelectTeam(string teamId)
        {
            var change_command = new Dictionary<string, string>();
            change_command.Add("change_team", teamId);
            SendWebCommand("change_team", change_command);
        }

        /// <summary>
        /// Zero at or below 96 DPI, then rising by 4.25 for each 96 DPI above that. For example,
        /// 192 DPI gives (2 − 1) × 4.25 = 4.25, and 144 DPI gives 0.5 × 4.25 = 2.125.
        /// </summary>
        float GetZoom()
        {
            if (Screen.dpi <= 96) return 0f;
            return ((Screen.dpi / 96f) - 1) * 4.25f;
        }

        /// <summary>
        /// Chooses which importer entry point ShowImportScreen calls.
        /// </summary>
        enum ImportMode
        {
            Local, Cloud2d, Local3d
        }
    }
}
