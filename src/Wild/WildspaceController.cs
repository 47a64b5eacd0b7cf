/*
 * Boots and runs the Unity client as a singleton component, tying XR, session, login and the
 * content services together. Before the first scene loads, a static hook preloads the screen and
 * platform bundles; Start then builds the services in a fixed order, starts a session and
 * subscribes to login, team-change and unauthorized events from the port. A successful login
 * creates the player controller and loads the initial space, and a logout destroys it and puts the
 * login notification back. Update and LateUpdate pump the XR manager, worker, navigation, file
 * registry, audio and UI each frame, and the static XR members only forward to the XR manager that
 * Start creates. The spawn helpers place new content just in front of the player's head in
 * space-local coordinates, and a string-keyed interface registry lets other code publish and look
 * up shared objects.
 */
using Jalvofen;
using Newtonsoft.Json;
using Port;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TMPro;
using UnityEngine;
using Report = Port.Report;
using UnityEngine.CrashReportHandler;
using UnityEngine.EventSystems;
using UnityEngine.Profiling;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.XR;
using Wild;
using Wild.Assets;
using Wild.Audio;
using Wild.Location;
using Wild.Native;
using Wild.Speech;
using Wild.Unity;
using Debug = UnityEngine.Debug;

namespace Wild
{
    public class WildspaceController : Singleton<WildspaceController>
    {
        /// <summary>
        /// The HMD device, the face mask, the cloud screen's space view and each player head are
        /// added here as they are created; only the player head is removed again, in
        /// DestroyPlayerController.
        /// </summary>
        internal readonly SharedService screenView = new SharedService();

        // Workers
        public readonly Worker worker = new Worker();

        // ConnectionMonitor
        internal readonly ConnectionMonitor connectionMonitor = new ConnectionMonitor();

        // ValueRegistry
        public readonly Utils.ValueRegistry valueRegistry = new Utils.ValueRegistry();

        /// <summary>
        /// Keys are unique: RegisterInterface uses Dictionary.Add, so a second registration under
        /// the same id is reported rather than replacing the first.
        /// </summary>
        private Dictionary<string, object> interfaceRegistry = new Dictionary<string, object>();

        public static readonly OsProfile osProfile = OsProfile.Make();

        /// <summary>
        /// Static, so it is shared by the whole process: Start hands it the port's message channel,
        /// Update ticks it every frame and OnDestroy tears it down.
        /// </summary>
        public static readonly NavManager navManager = new NavManager();

        private const string ScreenControllerAsset = "Assets/WILD/_Wildspace/Assets/UI/ScreenUI/ScreenController.prefab";
        /// <summary>
        /// Filled in by OnBeforeSceneLoad, so the screen prefab is already loaded by the time Start
        /// instantiates it.
        /// </summary>
        private static WildBundle screenBundle;

        private static GameObject screenControllerWebTemplate;
        public static WildBundle platformBundle;

        // Initiates XR logic
        private static XRManager xrManager;
        /// <summary>
        /// CreatePlayerController uses the AR template only for AR; VR, NONE and GHOST all fall
        /// through to the VR template, and the login text only checks for VR.
        /// </summary>
        public enum PlatformMode
        {
            VR,
            AR,
            NONE,
            GHOST
        }

        /// <summary>
        /// Raised with created true after the new player controller is initialised and its head
        /// registered, and with false before the head is removed and the object destroyed.
        /// </summary>
        public delegate void PlayerControllerLifecycleEvent(PlayerController playerController, bool created);

        [Obsolete("This is obsoleted by the XR plugin changes.  It should be removed when purging legacy XR code.")]
        public enum VRHardwareType
        {
            RIFT,
            VIVE,
            WMR,
            PICO,
            UNKNOWN,
            NONE
        };

        /// <summary>
        /// Unity runs this once before the first scene loads, so both bundles and the screen
        /// template are ready before any Awake or Start, and library load failures are routed to
        /// the error handler from the start.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void OnBeforeSceneLoad()
        {
            // Preload some bundles
            screenBundle = WildBundleManager.LoadBundle("screen");
            screenControllerWebTemplate = screenBundle.LoadAsset<GameObject>(ScreenControllerAsset);
            // Preload platform bundle
            platformBundle = WildBundleManager.LoadBundle(WildBundleManager.PlatformBundleName);
            Lib.OnLibraryLoadFailed += ErrorHandling.OnLibraryLoadFailed;
            Native.Log.Enabled = true;
            Debug.Log($"Rendering with pipeline: {GraphicsSettings.currentRenderPipeline.name}");
        }

        /// <summary>
        /// These static members read xrManager, which is only assigned in Start, so they can be
        /// used only after this component has started.
        /// </summary>
        internal static PlatformMode platformMode { get => xrManager.platformMode; }
        internal static VRHardwareType vrHardware { get => xrManager.vrHardwareType; }

        [Obsolete("Remove with legacy XR input code")]
        internal static XRManager.ControllerAxis primaryAxis { get => xrManager.primaryAxis; }

        // Presence
        internal static PlayerController.Presence presence
        {
            get => xrManager.presence;
            set => xrManager.SetPresence(value);
        }

        /// <summary>
        /// Subscriptions go straight to the XR manager's own event, so handlers are held by it
        /// rather than by this class and can only be attached once Start has created it.
        /// </summary>
        internal static event Action<PlayerController.Presence> OnPresenceUpdated
        {
            add { xrManager.OnPresenceUpdated += value; }
            remove { xrManager.OnPresenceUpdated -= value; }
        }

        internal static bool hmdPresence { get => xrManager.hmdPresence; }
        internal static event Action<bool> OnHMDPresence
        {
            add { xrManager.OnHMDPresence += value; }
            remove { xrManager.OnHMDPresence -= value; }
        }

        internal static void SetHeadTrackedDevice(ITrackedDevice dev) => xrManager.SetHeadTrackedDevice(dev);
        internal static bool TryGetHeadRelativeEyeTransforms(out TR leftEyeTransform, out TR rightEyeTransform)
            => xrManager.TryGetHeadRelativeEyeTransforms(out leftEyeTransform, out rightEyeTransform);

        [Header("Templates")]

        [SerializeField] private GameObject spacesControllerTemplate;
        [SerializeField] private GameObject playerControllerVRTemplate;
        [SerializeField] private GameObject playerControllerARTemplate;
        [SerializeField] private GameObject sessionManagersTemplate;
        [SerializeField] private GameObject faceMaskTemplate;
        [SerializeField] private GameObject[] deviceModelTemplates;

        [Header("References"), SerializeField]
        private GameObject workshop;
        /// <summary>
        /// Instantiated in Start from the template preloaded before scene load; until then it is
        /// null.
        /// </summary>
        private ScreenController screen;           // Not a template
        [Tooltip("Reference to PostProcessResources asset.  Needed to instantiate PostProcessLayers at runtime.")]
        public PostProcessResources postProcessResources;

        [Tooltip("Reference to WildAssets, which are shared by all builds")]
        public WildAssets globalAssets;

        [Tooltip("Reference to IxmeViaAssets, which are specific to VR or AR builds")]
        public IxmeViaAssets xrAssets;

        #region Public Properties
        /// <summary>
        /// Returns null until Start has created the screen controller.
        /// </summary>
        public WebScreen webScreen { get => screen?.webScreen; }
        public SpacesController spacesController { get; private set; }
        public PlayerController playerController { get; private set; }
        public event PlayerControllerLifecycleEvent OnPlayerControllerLifecycle;
        public LightingManager lightingManager { get; private set; }
        public IWindowManager windowManager { get; private set; }
        public Api port { get; private set; }
        public static Connection portConnection { get; private set; }

        public ToText speechToText
        {
            get;
            private set;
        }
        #endregion

        #region Private Properties
        /// <summary>
        /// Created at the very end of Start and released in OnDestroy.
        /// </summary>
        [NonSerialized] internal PlayerNotifications playerNotifications;

        #endregion

        #region Internal References

        private GameObject sessionManagers;
        private FaceMask faceMask;

        #endregion

        #region MessageText

        /// <summary>
        /// Title and subtitle of the disconnected notification shown while the connection monitor
        /// reports an error.
        /// </summary>
        const string cantConnectText = "WE CAN'T CONNECT TO BRILATO :(";
        const string checkNetworkText = "PLEASE CHECK YOUR NETWORK";

        #endregion

        #region File Handling

        FileRegistry fileRegistry;
        #endregion

        internal ColliderRegistry colliderRegistry;

        [SerializeField]
        private ShaderVariantCollection[] runtimeShaders;

        #region Helpers

        public WildIglooController iglooController { get; protected set; }

        /// <summary>
        /// Relays a ContentCreated message to its subscribers by passing on just the Content it
        /// carries.
        /// </summary>
        protected class ContentCreatedListener
        {
            public event Action<Content> action;

            public void Notify(ContentCreated contentCreated)
            {
                action.Invoke(contentCreated.content);
            }
        }

        #endregion // Helpers


        /// <summary>
        /// Awake runs before any Start, so the event system and input module are in place before
        /// Start builds UI such as the face mask and cloud screen.
        /// </summary>
        private void Awake()
        {
            // Create an event system so we can handle events coming from
            // hardware devices and input fields. Also sets up callbacks.
            CreateEventSystem();
        }

        /// <summary>
        /// The order of the steps below matters: the port must be fetched first because the speech,
        /// collider and file registries, the session and the event hooks all take it.
        /// </summary>
        private void Start()
        {
            // Set the channel for crash reports
            CrashReportHandler.SetUserMetadata("channel", "production");
            // Every later step that takes the port gets this instance.
            port = Wildspace.port;
            Application.lowMemory += OnLowMemory;

            // Initialize the value registry
            valueRegistry.RegisterProvider(new ConfigValueProvider());

            // Initialize the prefab registry
            InitPrefabRegistry();

            // Create window manager
            windowManager = WindowManagerFactory.AddComponent(gameObject);

            // Init Mixed Reality
            xrManager = XRManager.Create();

            // The HMD device is only looked at after Init has run.
            xrManager.Init();

            if (xrManager.hmdDev != null)
            {
                // Must notify style about the HMD device so it'll receive position updates
                screenView.AddClient(xrManager.hmdDev);
            }

            // Creates the face mask only once; it is then registered with the shared screen view.
            if(faceMask == null)
            {
                var faceMaskGo = CreateObj(faceMaskTemplate);
                faceMask = faceMaskGo.GetComponent<FaceMask>();
                screenView.AddComponent(faceMask);
            }

            // Init Speech
            this.speechToText = new ToText(port);

            // Needed to use Unity's main thread in a multithreaded environment
            UnityThread.initUnityThread(false);

            // Inits Language based on Operating System Culture
            Text.Initialize();

            // Initializes Collider Registry
            this.colliderRegistry = new ColliderRegistry(port);

            // Initialize file registry
            this.fileRegistry = Wildspace.fileRegistry = new FileRegistry();

            fileRegistry.Initialize(this.port);

            // Must come after the port is set, since the session starts the connection monitor on
            // it.
            StartSession();

            // Create cloud browser
            var cloudsObj = CreateObj(screenControllerWebTemplate);
            screen = cloudsObj.GetComponent<ScreenController>();
            screenView.AddClient(screen.ui.spaceView);

            SetupIgloo();

            //catch any Portfolio unauth response (even if Unity is not the top most Style)
            port.OnTeamChangeRequested += Port_OnTeamChangeRequested;
            port.OnLoginStateChanged += Port_LoginState;
            port.OnUnauthorizedError += OnUnauthorized;
            // A "ws_logout" message starts the delayed logout in OnRequestLogout.
            port.msg.Add("ws_logout", OnRequestLogout);
            this.lightingManager = GetComponent<LightingManager>();

            // Navigation manager.
            navManager.Start(port.msg);

            // The login prompt stays up until Port_OnLogin hides it.
            ShowFacemaskLoginMessage();
            playerNotifications = new PlayerNotifications(port, globalAssets);
        }

        /// <summary>
        /// Hooked to Application.lowMemory in Start; sends a warning report that carries the memory
        /// figures gathered by SendSystemReport.
        /// </summary>
        void OnLowMemory()
        {
            SendSystemReport("Low Memory Warning", Report.Level.Warning);
        }

        /// <summary>
        /// Stops the session first, so the player controller is gone before the navigation manager,
        /// notifications and worker are shut down.
        /// </summary>
        private void OnDestroy()
        {
            StopSession();
            navManager.OnDestroy();
            playerNotifications.OnDestroy();
            if (port != null)
            {
                port.OnUnauthorizedError -= OnUnauthorized;
                port.msg.Remove("ws_logout", OnRequestLogout);
            }
            worker.Stop();
        }

        private void OnApplicationQuit()
        {
            // Called only on a normal application quit, to shut down the native audio layer.
            Audio.Native.Shutdown();
        }

        /// <summary>
        /// Sets up the event system with a 5-pixel drag threshold and a standalone input module on
        /// the input manager's axes and buttons, repeating held navigation 10 times a second after
        /// a 0.5 second delay.
        /// </summary>
        private void CreateEventSystem()
        {
            var es = gameObject.AddComponent<EventSystem>();
            es.sendNavigationEvents = true;
            es.pixelDragThreshold = 5;

            var im = gameObject.AddComponent<StandaloneInputModule>();
            im.horizontalAxis = "Horizontal";
            im.verticalAxis = "Vertical";
            im.submitButton = "Submit";
            im.cancelButton = "Cancel";
            im.inputActionsPerSecond = 10;
            im.repeatDelay = 0.5f;
        }

        /// <summary>
        /// Catches any exception from login handling so it is logged and reported instead of
        /// escaping into the port's event dispatch.
        /// </summary>
        void Port_LoginState(LoginState loginState)
        {
            try
            {
                OnLoginState(loginState, loginState.Connection);
            }
            catch(Exception e)
            {
                Debug.LogException(e);
                port.Report(new Report(e, Report.Level.Error));
            }
        }

        /// <summary>
        /// Only LoginSuccess and LoggedOut lead to any action; every other state is just logged
        /// with the current time.
        /// </summary>
        void OnLoginState(LoginState loginState, Connection connection)
        {
            Debug.Log($"LOGINSTATE: {loginState.state} {Time.time}");
            if (loginState.state == LoginState.State.LoginSuccess)
            {
                // Do your Login thing here!
                Port_OnLogin(connection);
            }
            else if (loginState.state == LoginState.State.LoggedOut)
            {
                // Do logout menu stuff
                Port_OnLogout();
            }
        }

        /// <summary>
        /// The 3D browser hint is true only when a team is present and has the "f.use-webgl"
        /// feature; a response without a team resets it to false.
        /// </summary>
        void Port_OnTeamChangeRequested(TeamChangeResponse resp)
        {
            bool using3DBrowserHint = false;
            if (resp.team != null)
                using3DBrowserHint = resp.team.HasFeature("f.use-webgl");
            BrowserFactory.Set3DBrowserHint(using3DBrowserHint);
        }

        void OnKeyboardInput(InputEvent e)
        {
            if (e.GetKey() == InputKey.KEYBOARD)
            {
                KeyboardInputEvent kb = (KeyboardInputEvent)e;
                if(iglooController != null)
                {
                    if(kb.action == InputEvent.Action.Down && kb.keycode == KeyCode.I)
                    {
                        iglooController.enabled = !iglooController.enabled;
                    }
                }
            }
        }

        /// <summary>
        /// Ticks each per-frame service in a fixed order, with the XR manager first.
        /// </summary>
        private void Update()
        {
            xrManager.Update();
            worker.Update();
            navManager.Update();
            fileRegistry.Update();
            WildAudioWrapper.Update();
            UIViewController.Update();
        }

        /// <summary>
        /// The file registry gets a second pass after every Update has run.
        /// </summary>
        private void LateUpdate()
        {
            fileRegistry.LateUpdate();
        }

        /// <summary>
        /// Stops the port and then kills the process outright instead of going through a normal
        /// Unity quit.
        /// </summary>
        public void Shutdown()
        {
            port.Stop();
            Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// Sends "ws_portfolio" first and disconnects one second later; Invoke finds Logout by its
        /// name, so renaming that method breaks the delayed call.
        /// </summary>
        private void OnRequestLogout()
        {
            port.msg.Send("ws_portfolio");
            Invoke("Logout", 1);
        }

        private void Logout()
        {
            port.Disconnect();
        }

        #region Session Management

        /// <summary>
        /// Runs on LoginSuccess: tags crash reports with the username, then hides the login prompt
        /// before creating the player controller, which must exist before the initial space is
        /// loaded.
        /// </summary>
        void Port_OnLogin(Connection connection)
        {
            CrashReportHandler.SetUserMetadata("wild username", connection.user.username);
            port.OnDeviceCommand += Port_OnDeviceCommand;

            var user = port.GetMyPerson();
            // When a different user logs in, or on first run when no last user is stored yet, the
            // remembered last space is cleared so the new user does not reopen someone else's
            // space.
            if (PlayerPrefs.GetString("Wild_LastUser") != user.Id)
            {
                PlayerPrefs.SetString("Wild_LastSpace", "");
            }
            PlayerPrefs.SetString("Wild_LastUser", user.Id);

            if(iglooController != null)
            {
                port.msg.Add<InputEvent>("ws_inputK_", OnKeyboardInput);
            }

            HideFacemaskLoginMessage();
            CreatePlayerController();
            this.spacesController.LoadInitialSpace("");
        }

        /// <summary>
        /// Shows a goodbye notification, re-shows the login prompt five seconds later and destroys
        /// the player controller; a login within those five seconds cancels the delayed prompt.
        /// </summary>
        void Port_OnLogout()
        {
            port.OnDeviceCommand -= Port_OnDeviceCommand;
            if(this.iglooController != null)
            {
                this.iglooController.enabled = false;
                port.msg.Remove<InputEvent>("ws_inputK_", OnKeyboardInput);
            }

            // The username is appended only while the player controller still exists, e.g.
            // "Goodbye" plus a space and the name, or just "Goodbye".
            string goodbyeText = Text.At("Goodbye") + (playerController ? " " + playerController.username : "");
            goodbyeNotification = new Notification(goodbyeText, "", NotificationTargets.HMD, NotificationLevel.Critical, 0);
            Wildspace.Events.SendAddNotification(goodbyeNotification, false);

            Invoke("ShowFacemaskLoginMessage", 5f);
            DestroyPlayerController();
        }

        #endregion Session

        void Port_OnDeviceCommand(DeviceCommand cmd)
        {
        }

        #region Facemask

        /// <summary>
        /// Created on first use and then cached; its text is picked from the platform mode at that
        /// moment and never changes afterwards.
        /// </summary>
        static Notification loginNotification;
        static Notification LoginNotification
        {
            get
            {
                if (loginNotification == null)
                {
                    string loginText;
                    if(platformMode != PlatformMode.VR)
                    {
                        loginText = Text.At("Login");
                    }
                    else
                    {
                        loginText = Text.At("RemoveHeadsetAndLogin");
                    }
                    loginNotification = new Notification(loginText, "", NotificationTargets.HMD, NotificationLevel.Critical, 0);
                }
                return loginNotification;
            }
        }

        Notification goodbyeNotification;

        /// <summary>
        /// Removes the goodbye notification at most once; clearing the field makes any later call a
        /// no-op.
        /// </summary>
        void ClearGoodbyeNotification()
        {
            if (goodbyeNotification != null)
            {
                Wildspace.Events.SendRemoveNotification(goodbyeNotification, false);
                goodbyeNotification = null;
            }
        }

        /// <summary>
        /// Clears any goodbye message first so it does not stay up next to the login prompt.
        /// </summary>
        void ShowFacemaskLoginMessage()
        {
            ClearGoodbyeNotification();
            Wildspace.Events.SendAddNotification(LoginNotification, true);
        }

        /// <summary>
        /// Cancels a pending delayed prompt from Port_OnLogout, then removes both the goodbye and
        /// the login notifications.
        /// </summary>
        void HideFacemaskLoginMessage()
        {
            CancelInvoke("ShowFacemaskLoginMessage");
            ClearGoodbyeNotification();
            Wildspace.Events.SendRemoveNotification(LoginNotification, true);
        }

        static Notification exportNotification;
        /// <summary>
        /// Shared by every export and created lazily on first use.
        /// </summary>
        static Notification ExportNotification
        {
            get
            {
                if (exportNotification == null)
                {
                    exportNotification = new Notification("SPACE EXPORT IN PROGRESS", "", NotificationTargets.HMD, NotificationLevel.Critical, 0);
                }
                return exportNotification;
            }
        }

        /// <summary>
        /// Shows the export notification and asks the spaces controller to fetch the space; the
        /// callback receives the loaded space.
        /// </summary>
        public void BeginExport(string spaceID, Action<SpaceVC> spaceLoadedCallback)
        {
            Wildspace.Events.SendAddNotification(ExportNotification, false);
            Instance.spacesController.GetSpaceForExport(spaceID, spaceLoadedCallback);
        }

        /// <summary>
        /// Removes the export notification and requests a switch with an empty space id.
        /// </summary>
        public void EndExport()
        {
            Wildspace.Events.SendRemoveNotification(ExportNotification, false);
            Wildspace.Events.SendSpaceRequestSwitch("");
        }

        #endregion

        #region Connection Monitoring
        static Notification disconnectedNotification;
        /// <summary>
        /// Created lazily and shared, so the add and remove calls in OnConnectionStatusChanged
        /// always refer to the same notification object.
        /// </summary>
        static Notification DisconnectedNotification
        {
            get
            {
                if (disconnectedNotification == null) 
                    disconnectedNotification = new Notification(cantConnectText, checkNetworkText, NotificationTargets.HMD, NotificationLevel.Critical, 100);
                return disconnectedNotification;
            }
        }

        #endregion

        /// <summary>
        /// Any unauthorized response from the port ends the connection.
        /// </summary>
        void OnUnauthorized()
        {
            port.Disconnect();
        }

        /// <summary>
        /// Only Ok and Error change anything; any other status leaves the disconnected notification
        /// as it is.
        /// </summary>
        void OnConnectionStatusChanged(ConnectionMonitor.ConnectionStatus status)
        {
            switch (status)
            {
                case ConnectionMonitor.ConnectionStatus.Ok:
                    Wildspace.Events.SendRemoveNotification(DisconnectedNotification, false);
                    break;

                case ConnectionMonitor.ConnectionStatus.Error:
                    Wildspace.Events.SendAddNotification(DisconnectedNotification, true);
                    break;
            }
        }

        /// <summary>
        /// Refuses to start when session objects already exist, so a second call cannot create
        /// duplicates.
        /// </summary>
        void StartSession()
        {
            if (sessionManagers)
            {
                Debug.LogError("SessionManagers already exists.  Session already in progress.");
                return;
            }

            if (spacesController)
            {
                Debug.LogError("SpacesController already exists.  Session already in progress.");
                return;
            }

            connectionMonitor.Start(this.port);
             connectionMonitor.OnConnectionStatusChanged += this.OnConnectionStatusChanged;
            // Applies the monitor's current status right away, so the disconnected notification is
            // correct before the first status change arrives.
            OnConnectionStatusChanged(connectionMonitor.status);
            LayerManager.Reset();

            sessionManagers = sessionManagers = CreateObj(sessionManagersTemplate);
            spacesController = CreateObj(spacesControllerTemplate).GetComponent<SpacesController>();
        }

        /// <summary>
        /// Picks the template from the platform mode, initialises the player and registers its head
        /// before listeners hear about it; a listener exception is reported and logged but does not
        /// undo the creation.
        /// </summary>
        void CreatePlayerController()
        {
            if (playerController)
            {
                Debug.LogError("PlayerController already exsists.");
                return;
            }

            GameObject playerControllerTemplate;
            switch(platformMode)
            {
                case PlatformMode.AR:
                    playerControllerTemplate = this.playerControllerARTemplate;
                    break;
                default:
                    playerControllerTemplate = this.playerControllerVRTemplate;
                    break;
            }

            playerController = CreateObj(playerControllerTemplate).GetComponent<PlayerController>();
            playerController.Init();
            screenView.AddComponent(playerController.head);

            if(OnPlayerControllerLifecycle != null)
            {
                try
                {
                    OnPlayerControllerLifecycle(playerController, true);
                }
                catch (Exception e)
                {
                    this.port.Report(new Report(e, Report.Level.Error));
                    Debug.LogException(e);
                }
            }
        }

        /// <summary>
        /// Listeners are told while the player is still intact; DestroyImmediate removes it in this
        /// frame, so a CreatePlayerController called straight afterwards no longer finds the old
        /// one.
        /// </summary>
        void DestroyPlayerController()
        {
            if (playerController)
            {
                if(OnPlayerControllerLifecycle != null)
                {
                    try
                    {
                        OnPlayerControllerLifecycle(playerController, false);
                    }
                    catch (Exception e)
                    {
                        this.port.Report(new Report(e, Report.Level.Error));
                        Debug.LogException(e);
                    }
                }

                screenView.RemoveComponent(playerController.head);
                DestroyImmediate(playerController.gameObject);
                playerController = null;
            }
        }

        /// <summary>
        /// Destroy is deferred to the end of the frame, but the fields are cleared now, so a
        /// StartSession guard checked later in the same frame already passes.
        /// </summary>
        void StopSession()
        {
            if (port != null)
            {
                connectionMonitor.Stop(port);
            }

            DestroyPlayerController();

            if (spacesController)
            {
                Destroy(spacesController.gameObject);
                spacesController = null;
            }

            if (sessionManagers)
            {
                Destroy(sessionManagers);
                sessionManagers = null;
            }
        }

        /// <summary>
        /// Parents the copy under this object, keeping the template's local position, rotation and
        /// scale, and copies the template name so the instance name has no "(Clone)" suffix.
        /// </summary>
        GameObject CreateObj(GameObject tmpl)
        {
            var obj = Instantiate(tmpl, transform, false);
            obj.name = tmpl.name;
            return obj;
        }

        /// <summary>
        /// Get template GameObject for for controller model 
        /// </summary>
        public GameObject ControllerModelTemplate(VR.ControllerModel controllerModel)
        {
            // The enum value is used directly as the array index, so the order of the model
            // templates must match the ControllerModel enum.
            return this.globalAssets.deviceModelTemplates[(int)controllerModel];
        }

        /// <summary>
        /// Fills DynamicVC's static prefab registry with view-controller prefabs from the global
        /// assets under short keys; assigning through the indexer replaces an existing entry
        /// instead of throwing.
        /// </summary>
        private void InitPrefabRegistry()
        {
            DynamicVC.prefabRegistry["UIP"] = globalAssets.uiPanelVC;
            DynamicVC.prefabRegistry["UIPT"] = globalAssets.uiPanelToolVC;
            DynamicVC.prefabRegistry["MTS"] = globalAssets.measureToolSettingsVC;
            DynamicVC.prefabRegistry["AED"] = globalAssets.avatarCustomizationUIViewVC;
            DynamicVC.prefabRegistry["VRS"] = globalAssets.vrSettingsUIViewVC;
            DynamicVC.prefabRegistry["VRC"] = globalAssets.vrCollaboratorsUIViewVC;
            DynamicVC.prefabRegistry["CM"] = globalAssets.vrCentralMenuUIViewVC;
            DynamicVC.prefabRegistry["GS"] = globalAssets.vrGrabSettingsUIViewVC;
            DynamicVC.prefabRegistry["PA"] = globalAssets.vrPaintUIViewVC;
            DynamicVC.prefabRegistry["SK"] = globalAssets.vrSketchUIViewVC;
            DynamicVC.prefabRegistry["TO"] = globalAssets.vrToursUIViewVC;
        }

        /// <summary>
        /// Does nothing while no player controller exists.
        /// </summary>
        public void SpawnPortalDebug(string space)
        {
            if (playerController)
            {
                playerController.SpawnPortalDebug(space);
            }
        }

        /// <summary>Spawns an image or video with the given URI (same as you would pass to a <see cref="TextureAsset.SetUri"/>).</summary>
        public void SpawnValue(string uri)
        {
            var cs = playerController?.room?.space;
            if (cs)
            {
                var ws = cs as WorkspaceController;
                if (ws != null)
                {
                    var head = playerController.head.transform;

                    var spaceTransform = ws.spaceTransform;

                    // Place the value in the center of the screen
                    var posGlobal = Vector3.forward * 0.25f;
                    // Put in space space
                    var posLocal = spaceTransform.InverseTransformPoint(head.TransformPoint(posGlobal));

                    // Convert head rot to space space
                    var rotLocal = spaceTransform.InverseTransformRotation(head.rotation);

                    // Use head scale as space is uniform
                    var scale = head.lossyScale.x / spaceTransform.lossyScale.x;

                    var cu = new ValueUpdate();
                    cu.parentid = cs.id;
                    cu.position = PortSdk.PortVec(posLocal);
                    cu.rotation = PortSdk.PortVec(rotLocal);
                    cu.scale = PortSdk.PortVec(Vector3.one * scale);
                    var txs = new Ref("source");
                    txs.metadata.Set("uri", uri);
                    cu.SetRef(txs);

                    port.CreateContent(cu);
                }
            }
        }

        /// <summary>
        /// Like SpawnValue, but the browser is placed 1.5 units ahead and flipped 180 degrees about
        /// the up axis to face the head, at the given resolution, 800 by 600 by default.
        /// </summary>
        public void SpawnBrowser(string url, int width = 800, int height = 600)
        {
            var cs = playerController?.room?.space;
            if (cs)
            {
                var ws = cs as WorkspaceController;
                if (ws != null)
                {
                    var head = playerController.head.transform;

                    var spaceTransform = ws.spaceTransform;

                    // Place the value in the center of the screen
                    var posGlobal = Vector3.forward * 1.5f;
                    // Put in space space
                    var posLocal = spaceTransform.InverseTransformPoint(head.TransformPoint(posGlobal));

                    // Convert head rot to space space
                    var rotLocal = spaceTransform.InverseTransformRotation(head.rotation) * Quaternion.AngleAxis(180, Vector3.up);

                    // Use head scale as space is uniform
                    var scale = head.lossyScale.x / spaceTransform.lossyScale.x;

                    var cu = new BrowserUpdate();
                    cu.parentid = cs.id;
                    cu.position = PortSdk.PortVec(posLocal);
                    cu.rotation = PortSdk.PortVec(rotLocal);
                    cu.scale = PortSdk.PortVec(Vector3.one * scale);

                    cu.url = url;
                    cu.xres = width;
                    cu.yres = height;

                    port.CreateContent(cu);
                }
            }
        }

        /// <summary>Spawns a 3D model with the given site and file ID.</summary>
        public void SpawnLink(string uri)
        {
            var cs = playerController?.room?.space;
            if (cs)
            {
                var ws = cs as WorkspaceController;
                if (ws != null)
                {
                    var head = playerController.head.transform;

                    var spaceTransform = ws.spaceTransform;

                    // Place the value in the center of the screen
                    var posGlobal = Vector3.forward * 0.25f;
                    // Put in space space
                    var posLocal = spaceTransform.InverseTransformPoint(head.TransformPoint(posGlobal));

                    // Convert head rot to space space
                    var rotLocal = spaceTransform.InverseTransformRotation(head.rotation);

                    // Use head scale as space is uniform
                    var scale = head.lossyScale.x / spaceTransform.lossyScale.x;

                    var lu = new Link3dUpdate();
                    lu.parentid = cs.id;
                    lu.position = PortSdk.PortVec(posLocal);
                    lu.rotation = PortSdk.PortVec(rotLocal);
                    lu.scale = PortSdk.PortVec(Vector3.one * scale);

                    lu.srcid = uri;

                    port.CreateContent(lu);
                }
            }
        }

        /// <summary>Spawns a text comment in front of the player.</summary>
        public void SpawnComment(string text)
        {
            var cs = playerController?.room?.space;
            if (cs)
            {
                var ws = cs as WorkspaceController;
                if (ws != null)
                {
                    var head = playerController.head.transform;

                    var spaceTransform = ws.spaceTransform;

                    // Place the value in the center of the screen
                    var posGlobal = Vector3.forward * 0.25f;
                    // Put in space space
                    var posLocal = spaceTransform.InverseTransformPoint(head.TransformPoint(posGlobal));

                    // Convert head rot to space space
                    var rotLocal = spaceTransform.InverseTransformRotation(head.rotation);

                    // Use head scale as space is uniform
                    var scale = head.lossyScale.x / spaceTransform.lossyScale.x;

                    var cu = new AnnotationUpdate();
                    cu.userId = port.userid;
                    cu.parentid = port.spaceid;
                    cu.deviceId = playerController.Id;
                    cu.position = PortSdk.PortVec(posLocal);
                    cu.rotation = PortSdk.PortVec(rotLocal);
                    cu.scale = PortSdk.PortVec(Vector3.one * scale);
                    cu.text = text;
                    PortSdk.Instance.port.CreateContent(cu);
                }
            }
        }

        #region Diagnostics

        /// <summary>
        /// Because of the Conditional attribute, calls to this method and the evaluation of their
        /// arguments are removed from builds without WILDSPACE_CONTROLLER_LOG.
        /// </summary>
        [Conditional("WILDSPACE_CONTROLLER_LOG")]
        static void Log(object message)
        {
            Debug.Log(message);
        }

        [Conditional("WILDSPACE_CONTROLLER_LOG")]
        static void LogWarning(object message)
        {
            Debug.LogWarning(message);
        }

        [Conditional("DEV_COMMANDS")]
        void RegisterRemoteCommands()
        {
        }

        /// <summary>
        /// Built only with DEV_REPORT; logs the OS version, machine name, every environment
        /// variable as one key=value line each, the command-line arguments and the audio buffer and
        /// sample-rate settings.
        /// </summary>
        [Conditional("DEV_REPORT")]
        void LogDiagnosticsReport()
        {
            Debug.Log(Environment.OSVersion);
            Debug.Log(Environment.MachineName);
            Debug.Log(string.Join(
                Environment.NewLine,
                Environment.GetEnvironmentVariables().Cast<DictionaryEntry>()
                    .Select(kvp => string.Format("{0}={1}", kvp.Key, kvp.Value))
                    .ToArray()));
            Debug.Log(string.Join(
                Environment.NewLine,
                Environment.GetCommandLineArgs()));

            Debug.Log(string.Format("Audio Configuration: DSPBufferSize = {0}, SampleRate = {1}",
                AudioSettings.GetConfiguration().dspBufferSize, AudioSettings.outputSampleRate));
        }

        /// <summary>
        /// The igloo controller exists only when the WILD_IGLOO environment variable is set and
        /// non-empty; otherwise it stays null and the keyboard toggle is never hooked up at login.
        /// </summary>
        private void SetupIgloo()
        {
            if (String.IsNullOrEmpty(Environment.GetEnvironmentVariable("WILD_IGLOO")) == false)
            {
                this.iglooController = new WildIglooController();
                this.iglooController.Init(this);
            }
        }

        /// <summary>
        /// Adds system, video, texture, profiler and Mono heap memory figures to the report before
        /// sending it through the port.
        /// </summary>
        void SendSystemReport(string message, Report.Level level = Report.Level.Info)
        {
            var report = new Report(message, level);
            report.AddExtra("sysmem", SystemInfo.systemMemorySize);
            report.AddExtra("vidmem", SystemInfo.graphicsMemorySize);
            report.AddExtra("texmem", Texture.currentTextureMemory);

            report.AddExtra("reserved", Profiler.GetTotalReservedMemoryLong());
            report.AddExtra("used", Profiler.GetTotalAllocatedMemoryLong());
            report.AddExtra("monoheapsize", Profiler.GetMonoHeapSizeLong());
            report.AddExtra("monoheapused", Profiler.GetMonoUsedSizeLong());

            report.AddExtra("meshassetmem", WildProfile.GPUMeshMemoryEstimate);
            report.AddExtra("testureassetmem", WildProfile.GPUMeshMemoryEstimate);

            port.Report(report);
        }

        #endregion

        #region Interface Registry
        /// <summary>
        /// A duplicate id makes Dictionary.Add throw ArgumentException, which is logged and
        /// reported, so the first registration wins.
        /// </summary>
        public void RegisterInterface(string id, object obj)
        {
            try
            {
                this.interfaceRegistry.Add(id, obj);
            }
            catch (ArgumentException e)
            {
                Debug.LogException(e);
                this.port.Report(new Report(e, Report.Level.Error));
            }
        }

        public void UnregisterInterface(string id)
        {
            // Removing an id that is not registered does nothing.
            this.interfaceRegistry.Remove(id);
        }
        /// <summary>
        /// Registers the same object under a second key; when the id is unknown it only logs and
        /// reports, and an alias that is already taken is reported by RegisterInterface.
        /// </summary>
        public void RegisterInterfaceAlias(string alias, string id)
        {

            object obj;

            if (this.interfaceRegistry.TryGetValue(id, out obj))
            {
                RegisterInterface(alias, obj);
            } 
            else
            {
                // log an error
                string msg = "No interface registered for " + id;
                Debug.LogError(msg);
                this.port.Report(new Report(msg, Report.Level.Error));
            }
        }
        /// <summary>
        /// Returns false with the default of T when the id is missing or the stored object is not a
        /// T; a stored null also fails the type test and returns false.
        /// </summary>
        public bool TryGetInterface<T>(string id, out T obj)
        {
            if (this.interfaceRegistry.TryGetValue(id, out var objUntype))
            {
                if (objUntype is T objTyped)
                {
                    obj = objTyped;
                    return true;
                }
            }

            obj = default(T);
            return false;

        }
        #endregion
    }
}
